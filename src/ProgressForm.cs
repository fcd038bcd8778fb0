/*
 * Polls a render's working directory every 500 ms on the UI thread and reflects the first line of
 * progress.txt in a progress bar and a status label. Control flows back to the renderer only
 * through the file system: Stop creates a STOP file in the same directory. A first line of
 * "stopped" halts polling at once. A first line of "finished" makes each tick check encode.log,
 * and polling continues until the log contains "done in" or "failed". A licence footer shows
 * registration state and is refreshed after the licence dialog closes. The window stays topmost in
 * the bottom-right corner of the primary screen's working area.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

// Watches the render's progress file and lets the user stop it or open the video.
class ProgressForm : Form {
    readonly string dir;
    readonly string output;
    readonly Label label;
    readonly Label lic;
    readonly ProgressBar bar;
    readonly Button stop;
    readonly Button open;
    readonly Button buy;
    readonly System.Windows.Forms.Timer timer;

    public ProgressForm(string dir, string output) {
        this.dir = dir;
        this.output = output;
        Text = "tallaVex";
        Look.Icon(this);
        TopMost = true;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        ClientSize = new Size(460, 250);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9f);
        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        StartPosition = FormStartPosition.Manual;
        // Width and Height include the border, so the whole frame sits 16 pixels inside the corner
        // of the working area.
        Location = new Point(wa.Right - Width - 16, wa.Bottom - Height - 16);

        Controls.Add(Look.Header(460));
        label = new Label {
            Location = new Point(16, 88), Size = new Size(428, 36), Text = "Starting..." };
        bar = new ProgressBar { Location = new Point(16, 126), Size = new Size(428, 18) };
        stop = new Button { Text = "Stop",
            Location = new Point(16, 154), Size = new Size(100, 28) };
        open = new Button { Text = "Open video", Location = new Point(124, 154),
            Size = new Size(100, 28), Visible = false };

        // --- Licence footer ---
        Panel foot = new Panel { Location = new Point(0, 196), Size = new Size(460, 54),
            BackColor = Look.Band };
        lic = new Label { Location = new Point(16, 8), Size = new Size(292, 40),
            ForeColor = Look.Text };
        buy = new Button { Text = "Buy / enter code", Location = new Point(316, 12),
            Size = new Size(130, 28) };
        foot.Controls.AddRange(new Control[] { lic, buy });

        Controls.AddRange(new Control[] { label, bar, stop, open, foot,
            Look.HelpLink(new Point(404, 160)) });

        stop.Click += delegate {
            // Only the presence of the file is created here; its text is just "stop".
            File.WriteAllText(Path.Combine(dir, "STOP"), "stop");
            stop.Enabled = false;
            label.Text = "Stopping within the next 10 frames...";
        };
        open.Click += delegate {
            // A file opens with its associated program; a directory opens in Explorer, quoted so
            // paths with spaces stay one argument.
            if (File.Exists(output)) Process.Start(
                new ProcessStartInfo(output) { UseShellExecute = true });
            else if (Directory.Exists(output))
                Process.Start("explorer.exe", "\"" + output + "\"");
        };
        buy.Click += delegate {
            // Modal with this form as owner; the footer is refreshed afterwards because
            // registration may have changed inside the dialog.
            using (LicenseForm f = new LicenseForm()) f.ShowDialog(this);
            ShowLicense();
        };
        ShowLicense();

        timer = new System.Windows.Forms.Timer { Interval = 500 };
        timer.Tick += delegate { Tick(); };
        timer.Start();
    }

    void ShowLicense() {
        bool ok = Lic.IsRegistered();
        lic.Text = ok ? "tallaVex is registered. Thank you!"
            : "Unregistered: videos get a Northwind Design watermark.";
        buy.Visible = !ok;
    }

    // The writer may hold the progress file open at the instant we read it;
    // open with a stream that shares writers and deleters, and return null on
    // a read error so that tick is skipped.
    static string ReadShared(string path) {
        try {
            // A missing file gives "" rather than null, so the tick continues, matches nothing and
            // leaves the display unchanged.
            if (!File.Exists(path)) return "";
            using (FileStream fs = new FileStream(path, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader r = new StreamReader(fs)) return r.ReadToEnd();
        } catch (IOException) { return null; }
          catch (UnauthorizedAccessException) { return null; }
    }

    void Tick() {
        string prog = Path.Combine(dir, "progress.txt");
        string log = Path.Combine(dir, "encode.log");
        string content = ReadShared(prog);
        if (content == null) return;
        // Trim removes the '\r' that CRLF line endings leave after splitting on '\n'.
        string first = content.Split('\n')[0].Trim();

        if (first == "stopped") {
            label.Text = "Stopped. View and settings restored. "
                + "Run tallaVex again with the same output to resume.";
            stop.Enabled = false;
            timer.Stop();
            return;
        }
        if (first == "finished") {
            stop.Enabled = false;
            bar.Value = bar.Maximum;
            // An unreadable log is treated as empty, so the tick shows "Encoding the video..." and
            // retries on the next tick.
            string l = ReadShared(log) ?? "";
            if (l.Contains("done in")) {
                label.Text = "Video ready: " + output;
                open.Visible = true;
                timer.Stop();
            } else if (l.Contains("failed")) {
                label.Text = "Encoding failed - see " + log;
                timer.Stop();
            } else {
                // The timer keeps running here, so the log is checked again every 500 ms.
                label.Text = "Frames done. Encoding the video...";
            }
            return;
        }
        // With no end anchor, extra fields are ignored; for example "120 480 95.7" gives Frame 120
        // of 480 (25%) - about 1:35 left.
        Match m = Regex.Match(first, @"^(\d+) (\d+) ([\d.]+)");
        if (m.Success) {
            int done = int.Parse(m.Groups[1].Value);
            // A floor of 1 prevents division by zero in the percentage and keeps the bar's maximum
            // positive.
            int total = Math.Max(1, int.Parse(m.Groups[2].Value));
            // Invariant culture makes "." the decimal separator whatever the user's locale; the
            // cast truncates the seconds, so 95.7 becomes 95.
            int eta = (int)double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            // Maximum is set before Value because ProgressBar rejects a Value outside its range;
            // Min also clamps a done count that runs past total.
            bar.Maximum = total;
            bar.Value = Math.Min(done, total);
            label.Text = string.Format("Frame {0} of {1} ({2}%) - about {3}:{4:D2} left",
                done, total, 100 * done / total, eta / 60, eta % 60);
        }
    }
}
