/*
 * Turns a folder of numbered f_*.bmp frames into one video file or a folder of PNGs, and appends
 * each stage to a log beside the frames. Run reads options from the argument dictionary and takes
 * its default size from the first frame. It rounds width and height down to even numbers, then
 * calls Png for the png format and Ffmpeg for every other format. Both paths draw the same tile
 * from Watermark when the registration check fails. Ffmpeg has the external tool move the tile,
 * while Png moves it itself with Bounce, so the two must use matching speeds. After a successful
 * encode the frames are deleted unless keep is given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

// Frames-to-video encoding. Progress and errors go to encode.log next to
// the frames.
static class Encoder
{
    /// <summary>
    /// Appends one line stamped with the time of day. Any I/O failure is swallowed, so logging can
    /// never abort an encode.
    /// </summary>
    public static void Log(string dir, string m)
    {
        try { File.AppendAllText(Path.Combine(dir, "encode.log"),
            DateTime.Now.ToString("HH:mm:ss") + " " + m + Environment.NewLine); } catch { }
    }

    /// <summary>
    /// Returns 1 when the folder holds no frames and 0 on success. Exceptions from either encoder
    /// reach the caller. The frames and out keys are required, and a missing one throws
    /// KeyNotFoundException.
    /// </summary>
    public static int Run(Dictionary<string, string> a)
    {
        string dir = a["frames"], outp = a["out"];
        string format = a.ContainsKey("format") ? a["format"].ToLowerInvariant() : "mp4";
        int fps = a.ContainsKey("fps") ? int.Parse(a["fps"]) : 24;
        // The ordinal sort keeps frame order only while the numbers are zero-padded to the same
        // width, e.g. f_00009 before f_00010. The ffmpeg input pattern f_%05d relies on that same
        // padding.
        string[] frames = Directory.GetFiles(dir, "f_*.bmp").OrderBy(f => f, StringComparer.Ordinal).ToArray();
        if (frames.Length == 0) { Log(dir, "failed: no frames in " + dir); return 1; }
        int fw, fh;
        // Only the first frame is opened, and its size becomes the default output size.
        using (Image probe = Image.FromFile(frames[0])) { fw = probe.Width; fh = probe.Height; }
        int w = a.ContainsKey("width") ? int.Parse(a["width"]) : fw;
        int h = a.ContainsKey("height") ? int.Parse(a["height"]) : fh;
        // Rounds down to even sizes, as 4:2:0 output such as nv12 needs; e.g. 1281x721 becomes
        // 1280x720.
        w -= w % 2; h -= h % 2;
        bool mark = !Lic.IsRegistered();   // watermark when unregistered
        Log(dir, string.Format("encode {0} frames {1}x{2} -> {3} ({4}, {5} fps, {6}x{7}){8}",
            frames.Length, fw, fh, outp, format, fps, w, h, mark ? ", unregistered: watermark" : ""));
        Stopwatch sw = Stopwatch.StartNew();
        if (format == "png")
            Png(frames, outp, w, h, fps, mark);
        else
            Ffmpeg(dir, outp, format, fps, w, h, mark);
        // For png the output is a directory, so File.Exists is false and the size is reported as a
        // file count instead of megabytes.
        string size = File.Exists(outp) ? string.Format("{0:N1} MB", new FileInfo(outp).Length / 1048576.0)
                                        : Directory.GetFiles(outp).Length + " files";
        Log(dir, string.Format("done in {0:N1} s: {1} ({2})", sw.Elapsed.TotalSeconds, outp, size));
        // Deletion is reached only when the encoder returned without throwing, so a failed encode
        // leaves the frames in place.
        if (!a.ContainsKey("keep"))
        {
            foreach (string f in frames) File.Delete(f);
            Log(dir, "frames deleted");
        }
        return 0;
    }

    // Watermark tile: a translucent rounded white field with the logo art
    // on top, drawn 92% opaque. The tile keeps its alpha.
    static Bitmap Watermark(int frameW)
    {
        // Img returns null when the logo file is absent, and the tile is then just the white
        // field. The logo is disposed here, while the caller owns the returned tile.
        using (Image logo = Program.Img("pelvodexusa.png"))
        {
            // The tile is 45% of the frame width, at least 160 and even. E.g. a 1280-wide frame
            // gives 576, and a height of 576*176/568 = 178.
            int bw = Math.Max(160, (int)(frameW * 0.45)); bw -= bw % 2;
            int bh = (int)(bw * 176.0 / 568.0); bh -= bh % 2;   // 568:176, the tile's own shape
            Bitmap tile = new Bitmap(bw, bh, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(tile))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.Clear(Color.Transparent);
                // The corner radius is a fifth of the tile height. The right and bottom arcs are
                // placed from bw-1 and bh-1, so the outline ends on the last pixel column and row.
                int r = bh / 5;
                using (GraphicsPath p = new GraphicsPath())
                {
                    p.AddArc(0, 0, r * 2, r * 2, 180, 90);
                    p.AddArc(bw - 1 - r * 2, 0, r * 2, r * 2, 270, 90);
                    p.AddArc(bw - 1 - r * 2, bh - 1 - r * 2, r * 2, r * 2, 0, 90);
                    p.AddArc(0, bh - 1 - r * 2, r * 2, r * 2, 90, 90);
                    p.CloseFigure();
                    using (SolidBrush field = new SolidBrush(Color.FromArgb(185, 255, 255, 255)))
                        g.FillPath(field, p);
                }
                if (logo != null) using (ImageAttributes ia = new ImageAttributes())
                {
                    ColorMatrix cm = new ColorMatrix();
                    cm.Matrix33 = 0.92f;   // keeps the art's own transparency, adds 8%
                    ia.SetColorMatrix(cm);
                    // The logo is drawn centred at 520/568 of the tile width with a 520:144 shape.
                    // For a 576x178 tile that is 527x145 at (24,16).
                    int lw = (int)(bw * 520.0 / 568.0);
                    int lh = (int)(lw * 144.0 / 520.0);
                    g.DrawImage(logo, new Rectangle((bw - lw) / 2, (bh - lh) / 2, lw, lh),
                                0, 0, logo.Width, logo.Height, GraphicsUnit.Pixel, ia);
                }
            }
            return tile;
        }
    }

    /// <summary>
    /// Maps time t to a position that moves at speed pixels per second, from range down to 0 and
    /// back, with a period of 2*range/speed. E.g. with range 100 and speed 50, t=0 gives 100, t=2
    /// gives 0 and t=3 gives 50. A range of zero or less pins the tile at 0.
    /// </summary>
    static int Bounce(double t, double speed, int range)
    {
        if (range <= 0) return 0;
        double p = (t * speed) % (2.0 * range);
        return (int)Math.Abs(p - range);   // triangle wave between 0 and range
    }

    /// <summary>
    /// Builds one ffmpeg command whose filter graph scales and pads to w x h, can overlay the
    /// looping tile, and ends in a tail for the chosen format. The command runs synchronously.
    /// Throws when the executable is missing, the format is unknown or ffmpeg exits with a non-zero
    /// code.
    /// </summary>
    static void Ffmpeg(string frames, string output, string format, int fps, int w, int h, bool mark)
    {
        string exe = Path.Combine(Program.Home, "ffmpeg.exe");
        if (!File.Exists(exe)) throw new Exception("ffmpeg.exe is missing from the tallaVex folder; please reinstall tallaVex");
        // -y overwrites an existing output, and loglevel error limits stderr to errors, which are
        // copied into the log below.
        List<string> args = new List<string> { "-y", "-loglevel", "error", "-framerate", fps.ToString(),
                             "-i", Path.Combine(frames, "f_%05d.bmp") };
        // scale to the size asked for (aspect kept, padded to fit)
        string vf = string.Format("[0]scale={0}:{1}:flags=lanczos:force_original_aspect_ratio=decrease,pad={0}:{1}:(ow-iw)/2:(oh-ih)/2[base]", w, h);
        string fc;
        // top names the label that the format tail reads from: [base] without a watermark and [v]
        // with one.
        string top = "[base]";
        if (mark)
        {
            // the watermark as a second input: raw BGRA, looped forever,
            // hence 'shortest'
            string tilePath = Path.Combine(frames, "watermark.bgra");
            int tw, th;
            using (Bitmap tile = Watermark(w))
            {
                tw = tile.Width; th = tile.Height;
                // Rows are copied one at a time because Stride may include padding. The file then
                // holds tightly packed rows of tw*4 bytes, as the rawvideo input with -s tw x th
                // expects. In memory, Format32bppArgb stores pixels in the B, G, R, A order that
                // bgra names.
                BitmapData d = tile.LockBits(new Rectangle(0, 0, tw, th), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                byte[] px = new byte[tw * th * 4];
                for (int row = 0; row < th; row++)
                    Marshal.Copy(IntPtr.Add(d.Scan0, row * d.Stride), px, row * tw * 4, tw * 4);
                tile.UnlockBits(d);
                File.WriteAllBytes(tilePath, px);
            }
            args.AddRange(new[] { "-f", "rawvideo", "-pix_fmt", "bgra", "-s", tw + "x" + th, "-i", tilePath });
            // Speeds in pixels per second, the same w*0.18 and h*0.24 that Png passes to Bounce.
            string dx = (w * 0.18).ToString("0");
            string dy = (h * 0.24).ToString("0");
            // The x and y expressions are Bounce in ffmpeg syntax, abs(mod(t*speed, 2*(W-w)) -
            // (W-w)), with the comma escaped so the filter parser does not split there. A loop
            // with size=1 repeats the single tile frame.
            fc = vf + ";[1]loop=loop=-1:size=1:start=0[wm]" +
                 ";[base][wm]overlay=x='abs(mod(t*" + dx + "\\,2*(W-w))-(W-w))':y='abs(mod(t*" + dy + "\\,2*(H-h))-(H-h))':shortest=1[v]";
            top = "[v]";
        }
        else
        {
            fc = vf;
        }
        switch (format)
        {
            case "mp4":   // H.264 through Media Foundation
                // Converts to nv12 before the Media Foundation encoder. The bitrate is 0.15 bits
                // per pixel per frame, e.g. 1280x720 at 24 fps gives 3,317,760 b/s.
                fc += ";" + top + "format=nv12[o]";
                args.AddRange(new[] { "-filter_complex", fc, "-map", "[o]", "-c:v", "h264_mf",
                    "-b:v", ((long)(w * h * fps * 0.15)).ToString(), "-movflags", "+faststart" });
                break;
            case "webm":
                // null passes frames through unchanged, so every branch ends at the [o] label that
                // -map selects.
                fc += ";" + top + "null[o]";
                // -b:v 0 together with -crf 32 asks VP9 for constant quality instead of a target
                // bitrate.
                args.AddRange(new[] { "-filter_complex", fc, "-map", "[o]", "-c:v", "libvpx-vp9", "-b:v", "0", "-crf", "32", "-row-mt", "1" });
                break;
            case "gif":
                // The stream is split so that palettegen builds a palette from one copy while
                // paletteuse maps the other copy through it. stats_mode=diff weights the colours
                // that change between frames.
                fc += ";" + top + "split[a][b];[a]palettegen=stats_mode=diff[p];[b][p]paletteuse=dither=bayer:bayer_scale=4[o]";
                args.AddRange(new[] { "-filter_complex", fc, "-map", "[o]" });
                break;
            case "avi":
                fc += ";" + top + "null[o]";
                args.AddRange(new[] { "-filter_complex", fc, "-map", "[o]", "-c:v", "mjpeg", "-q:v", "3" });
                break;
            case "wmv":
                fc += ";" + top + "null[o]";
                // wmv2 gets 0.25 bits per pixel per frame, e.g. 640x480 at 24 fps is 1,843,200
                // b/s.
                args.AddRange(new[] { "-filter_complex", fc, "-map", "[o]", "-c:v", "wmv2", "-b:v", ((long)(w * h * fps * 0.25)).ToString() });
                break;
            default:
                throw new Exception("unknown format " + format);
        }
        args.Add(output);
        // All arguments are joined into one command string. Quote therefore wraps any argument
        // that holds a space, quote, semicolon or apostrophe, such as the filter graph.
        ProcessStartInfo si = new ProcessStartInfo(exe, string.Join(" ", args.Select(Quote))) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        using (Process p = Process.Start(si))
        {
            // stderr is read to the end before WaitForExit, so a full pipe buffer cannot stall
            // ffmpeg while this process waits for it to exit.
            string err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            foreach (string l in err.Split('\n').Where(l => l.Trim().Length > 0))
                Log(frames, "ffmpeg: " + l.Trim());
            if (p.ExitCode != 0) throw new Exception("ffmpeg failed (" + p.ExitCode + ")");
        }
        // The raw tile is removed only after ffmpeg succeeded, because a failure throws above.
        if (mark) File.Delete(Path.Combine(frames, "watermark.bgra"));
    }

    /// <summary>
    /// Wraps the argument in double quotes and backslash-escapes any inner quotes when one of four
    /// special characters appears. E.g. C:\My Frames\out.mp4 gets quoted, while -y stays bare.
    /// </summary>
    static string Quote(string s)
    {
        return s.IndexOfAny(new[] { ' ', '"', ';', '\'' }) >= 0 ? "\"" + s.Replace("\"", "\\\"") + "\"" : s;
    }

    /// <summary>
    /// Writes one PNG per frame into outDir under the frame's base name, so f_00001.bmp becomes
    /// f_00001.png. Each frame is fitted inside w x h with its aspect kept and centred on black,
    /// like the scale-and-pad graph of the ffmpeg path. The tile is built once and reused for every
    /// frame.
    /// </summary>
    static void Png(string[] files, string outDir, int w, int h, int fps, bool mark)
    {
        Directory.CreateDirectory(outDir);
        Bitmap tile = mark ? Watermark(w) : null;
        for (int i = 0; i < files.Length; i++) using (Image src = Image.FromFile(files[i]))
        using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.Black);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // E.g. a 2000x1000 frame into 1000x1000 gives s = min(0.5, 1.0) = 0.5, so it is drawn
            // at 1000x500 at y offset 250.
            double s = Math.Min(w / (double)src.Width, h / (double)src.Height);
            int dw = (int)(src.Width * s), dh = (int)(src.Height * s);
            g.DrawImage(src, (w - dw) / 2, (h - dh) / 2, dw, dh);
            if (tile != null)   // movie frame i lands at second i/fps
            {
                double t = i / (double)fps;
                // This uses the ffmpeg overlay's speeds, with the tile's free travel as range, so
                // PNG and video output place the watermark alike.
                g.DrawImage(tile, Bounce(t, w * 0.18, w - tile.Width), Bounce(t, h * 0.24, h - tile.Height),
                            tile.Width, tile.Height);
            }
            bmp.Save(Path.Combine(outDir, Path.GetFileNameWithoutExtension(files[i]) + ".png"), ImageFormat.Png);
        }
        if (tile != null) tile.Dispose();
    }
}
