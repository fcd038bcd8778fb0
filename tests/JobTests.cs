/*
 * Drives the program end to end: each test clears the registry key or makes a fresh temp folder,
 * calls the program's Main or builds its forms directly, then checks exit codes, files, log text
 * and control state. Frames feeds the encoder, Log and Stored read results back, Activate swaps
 * the ini for a one-shot local HTTP reply, and Pump with Find drive forms without a user. Parallel
 * runs are turned off, since the tests share the registry key, the ini beside the program and the
 * open forms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Shared by the tests: runs the program's own Main, makes frames and folders, serves activation
// replies on 127.0.0.1, and cleans what the tests write.
static class Harness
{
    /// <summary>
    /// Key under the current user's hive where the activation is kept; RuleTests writes Activation
    /// and Signature values here by hand and the program then reads them.
    /// </summary>
    public const string RegKey = @"Software\pelvoDex USA\tallaVex";

    public static int Main(params string[] args)
    {
        // Program.Main is non-public, so it is found by reflection and given args as its single
        // string[] argument; the cast needs Main to return int, and an exception inside Main
        // arrives wrapped in TargetInvocationException.
        MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        return (int)main.Invoke(null, new object[] { args });
    }

    public static string TempDir()
    {
        // A GUID in N format gives a new folder on each call, so tests don't share frames or logs.
        string d = Path.Combine(Path.GetTempPath(), "tallavex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    // Frames of an odd size in one dark blue, as the renderer names them.
    public static void Frames(string dir, int n)
    {
        // Frames are numbered from 1 with five digits, so n = 3 gives f_00001.bmp to f_00003.bmp;
        // the odd size lets the encode test see even output, and red 0 lets it find the watermark
        // by its red.
        for (int i = 1; i <= n; i++)
            using (Bitmap b = new Bitmap(321, 241))
            {
                using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.FromArgb(0, 0, 128));
                b.Save(Path.Combine(dir, string.Format("f_{0:D5}.bmp", i)), ImageFormat.Bmp);
            }
    }

    public static string Log(string dir)
    {
        string f = Path.Combine(dir, "encode.log");
        // A missing log reads as empty, so a Contains check fails on the text instead of throwing.
        return File.Exists(f) ? File.ReadAllText(f) : "";
    }

    public static bool Stored()
    {
        // OpenSubKey returns null when the key is absent, which is the unregistered case.
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey)) return k != null;
    }

    /// <summary>
    /// The false flag makes deleting an absent key a no-op, so any test can start with it whatever
    /// the last test left.
    /// </summary>
    public static void Unregister() { Registry.CurrentUser.DeleteSubKeyTree(RegKey, false); }

    // Points tallavex.ini beside the program at a listener that answers once with the given
    // status and body (none when status is 0), runs Lic.Activate and restores the ini.
    public static string Activate(string code, int status, string reply, List<string> requests = null)
    {
        // Binding to port 0 lets the OS pick a free port; the probe is stopped so HttpListener can
        // take that port.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string ini = Path.Combine(Program.Home, "tallavex.ini");
        // The existing ini is held in memory and written back in finally, or the file is deleted
        // if there was none.
        string saved = File.Exists(ini) ? File.ReadAllText(ini) : null;
        File.WriteAllText(ini, "ActivateUrl=http://127.0.0.1:" + port + "/activate\n");
        HttpListener server = new HttpListener();
        try
        {
            // With status 0 nothing listens on the port, so the program's request cannot connect.
            if (status != 0)
            {
                server.Prefixes.Add("http://127.0.0.1:" + port + "/");
                server.Start();
                // Only one context is accepted, so a second request gets no answer; the body is
                // read before replying so tests can check what was sent.
                server.BeginGetContext(r =>
                {
                    HttpListenerContext c = server.EndGetContext(r);
                    using (StreamReader sr = new StreamReader(c.Request.InputStream))
                        if (requests != null) requests.Add(sr.ReadToEnd());
                    byte[] b = Encoding.UTF8.GetBytes(reply);
                    c.Response.StatusCode = status;
                    c.Response.ContentType = "application/json";
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }, null);
            }
            // Lic.Activate runs on this thread while the listener callback answers on a pool
            // thread.
            return Lic.Activate(code);
        }
        finally
        {
            if (status != 0) server.Close();
            if (saved == null) File.Delete(ini); else File.WriteAllText(ini, saved);
        }
    }

    // Shows the form and runs its message loop until the condition holds or 10 s pass; says
    // whether it held.
    public static bool Pump(Form f, Func<bool> done)
    {
        if (!f.Visible) f.Show();
        DateTime end = DateTime.Now.AddSeconds(10);
        // DoEvents lets timers and clicks run while the test thread waits; done is checked once
        // more after the loop so a condition that turns true at the deadline still counts.
        while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
        return done();
    }

    public static T Find<T>(Control root, Func<T, bool> match) where T : Control
    {
        // Depth-first in control order: a child's subtree is searched before the next sibling, and
        // the first match wins.
        foreach (Control c in root.Controls)
        {
            if (c is T && match((T)c)) return (T)c;
            T inner = Find(c, match);
            if (inner != null) return inner;
        }
        return null;
    }
}

// One test for each job, through the program's own commands and forms.
public class JobTests
{
    [Fact]
    public void EncodeToPngScalesToEvenSizeWatermarksAndDeletesFramesUnlessKept()
    {
        // Run unregistered, the output is expected to carry the watermark the pixel check looks
        // for.
        Harness.Unregister();
        string dir = Harness.TempDir(), png = Path.Combine(dir, "png");
        try
        {
            Harness.Frames(dir, 3);
            // --keep leaves the three source frames in place; the second run below omits it and
            // they are removed.
            Assert.Equal(0, Harness.Main("encode", "--frames", dir, "--out", png, "--format", "png", "--keep"));
            Assert.Equal(3, Directory.GetFiles(dir, "f_*.bmp").Length);
            string[] outs = Directory.GetFiles(png, "f_*.png");
            Assert.Equal(3, outs.Length);
            using (Bitmap b = new Bitmap(outs[0]))
            {
                // The 321 x 241 frames must come out at the even 320 x 240; p then runs over every
                // pixel with x = p % 320 and y = p / 320, so p = 321 is (1, 1).
                Assert.Equal(new Size(320, 240), b.Size);
                // The frames are dark blue; only the white watermark field brings red in.
                Assert.Contains(Enumerable.Range(0, 320 * 240), p => b.GetPixel(p % 320, p / 320).R > 100);
            }
            // The same png folder is reused; without --keep the frames go after encoding and the
            // log says so.
            Assert.Equal(0, Harness.Main("encode", "--frames", dir, "--out", png, "--format", "png"));
            Assert.Empty(Directory.GetFiles(dir, "f_*.bmp"));
            Assert.Contains("frames deleted", Harness.Log(dir));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void EncodeToVideoRunsFfmpegBesideTheExe()
    {
        string dir = Harness.TempDir(), mp4 = Path.Combine(dir, "out.mp4");
        try
        {
            Harness.Frames(dir, 3);
            // No --format, so the .mp4 path gets the default video output; exit 0, a non-empty
            // file and a done line in the log mark success.
            Assert.Equal(0, Harness.Main("encode", "--frames", dir, "--out", mp4));
            Assert.True(new FileInfo(mp4).Length > 0);
            Assert.Contains("done in", Harness.Log(dir));
            Assert.False(File.Exists(Path.Combine(dir, "watermark.bgra")));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void ProgressWindowShowsTheRenderersProgressAndStopWritesStop()
    {
        string dir = Harness.TempDir();
        try
        {
            // The line holds frame, total and seconds left: 45 of 180 is 25%, and 125 s shows as
            // 2:05.
            File.WriteAllText(Path.Combine(dir, "progress.txt"), "45 180 125\n");
            using (ProgressForm f = new ProgressForm(dir, Path.Combine(dir, "out.mp4")))
            {
                const string text = "Frame 45 of 180 (25%) - about 2:05 left";
                // Pump waits up to 10 s for the form to pick the line up and show it.
                Assert.True(Harness.Pump(f, () => Harness.Find<Label>(f, l => l.Text == text) != null));
                Harness.Find<Button>(f, b => b.Text == "Stop").PerformClick();
                // The click is expected to have written the word stop into a STOP file in the
                // folder by the time it returns.
                Assert.Equal("stop", File.ReadAllText(Path.Combine(dir, "STOP")));
            }
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void StatusIsUnregisteredWithNoActivation()
    {
        Harness.Unregister();
        TextWriter console = Console.Out;
        StringWriter sw = new StringWriter();
        Console.SetOut(sw);
        // Exit code 1 is the unregistered status; Console.Out is restored in finally so later
        // tests write to the real console.
        try { Assert.Equal(1, Harness.Main("status")); }
        finally { Console.SetOut(console); }
        // Trim drops any newline around the printed word.
        Assert.Equal("unregistered", sw.ToString().Trim());
    }

    [Fact]
    public void ActivateSendsTheCodeAndShowsTheRefusal()
    {
        Harness.Unregister();
        List<string> requests = new List<string>();
        // The spaces and lower case are expected to be cleaned: " abcde-12345 " must go out as
        // ABCDE-12345.
        string msg = Harness.Activate(" abcde-12345 ", 200,
            "{\"status\":\"refused\",\"message\":\"The code ABCDE-12345 is not known.\"}", requests);
        Assert.Equal("The code ABCDE-12345 is not known.", msg);
        // Single requires exactly one request to have reached the listener; its body must hold
        // product, code and machine as adjacent JSON fields in that order.
        Assert.Contains("\"product\":\"tallavex\",\"code\":\"ABCDE-12345\",\"machine\":\"" + Lic.MachineId() + "\"", requests.Single());
        // A refusal must not write the registry key.
        Assert.False(Harness.Stored());
    }

    [Fact]
    public void NoCommandOpensTheRegistrationWindowAndCloseEndsIt()
    {
        Harness.Unregister();
        int clicks = 0;
        // A WinForms timer ticks on the test thread inside the message loop Main runs, which is
        // how the test reaches the window while Main blocks.
        using (System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 200 })
        {
            // Clicks Close once; a window still open on a later tick is closed so the test ends.
            t.Tick += delegate {
                LicenseForm f = Application.OpenForms.OfType<LicenseForm>().FirstOrDefault();
                if (f == null) return;
                if (clicks++ == 0) Harness.Find<Button>(f, b => b.Text == "Close").PerformClick();
                else f.Close();
            };
            t.Start();
            Assert.Equal(0, Harness.Main());
        }
        // One click means the Close click alone ended Main before a later tick found the window
        // still open.
        Assert.Equal(1, clicks);
    }

    [Fact]
    public void RegisterWithAnEmptyCodeAsksForTheCode()
    {
        Harness.Unregister();
        using (LicenseForm f = new LicenseForm())
        {
            // done is already true, so Pump only shows the form without running its loop.
            Harness.Pump(f, () => true);
            Harness.Find<Button>(f, b => b.Text == "Register").PerformClick();
            // The label is found by its text prefix; the dark red colour marks an error.
            Label status = Harness.Find<Label>(f, l => l.Text.StartsWith("Please enter the unlock code"));
            Assert.NotNull(status);
            Assert.Equal(Color.FromArgb(180, 30, 30), status.ForeColor);
            // An always-true match returns the first TextBox in depth-first order, the one that
            // must stay visible.
            Assert.True(Harness.Find<TextBox>(f, t => true).Visible);
        }
    }
}
