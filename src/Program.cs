/*
 * Entry point that dispatches on the first command-line word. encode runs the encoder, progress
 * shows a progress window, status prints the registration state, and activate tries an unlock
 * code. Any other word, or no arguments at all, opens the license dialog. Exit codes are 0 on
 * success, 1 when a command reports a failure itself, and 2 when an exception escapes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        Dictionary<string, string> a = Args(args);
        string cmd = args.Length > 0 ? args[0].ToLowerInvariant() : "license";
        try
        {
            if (cmd == "encode")
                return Encoder.Run(a);
            if (cmd == "progress") { Application.Run(new ProgressForm(a["dir"], a.ContainsKey("out") ? a["out"] : "")); return 0; }
            if (cmd == "status") { Console.WriteLine(Lic.IsRegistered() ? "registered" : "unregistered"); return Lic.IsRegistered() ? 0 : 1; }
            if (cmd == "activate")
            {
                string msg = Lic.Activate(a.ContainsKey("code") ? a["code"] : "");
                if (!a.ContainsKey("quiet"))
                    MessageBox.Show(msg ?? "tallaVex is registered.", "tallaVex", MessageBoxButtons.OK,
                        msg == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                return msg == null ? 0 : 1;
            }
            using (LicenseForm f = new LicenseForm()) f.ShowDialog();
            return 0;
        }
        catch (Exception ex)
        {
            // For encode, errors go to the log in the frame folder instead of a message box, with
            // the current folder used when frames was not given.
            if (cmd == "encode") { Encoder.Log(a.ContainsKey("frames") ? a["frames"] : ".", "failed: " + ex.Message); return 2; }
            MessageBox.Show(ex.Message, "tallaVex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }
    }

    /// <summary>
    /// Skips args[0], the command word, and turns --name value pairs into a case-insensitive
    /// dictionary. E.g. encode --frames C:\f --keep gives frames=C:\f and keep=1.
    /// </summary>
    static Dictionary<string, string> Args(string[] args)
    {
        Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 1; i < args.Length; i++)
            if (args[i].StartsWith("--"))
            {
                string k = args[i].Substring(2);
                // A value is taken only when the next argument does not start with --, and a
                // repeated key keeps its last value.
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--")) d[k] = args[++i];
                else d[k] = "1";
            }
        return d;
    }

    /// <summary>
    /// Folder of the executable, where ffmpeg, the images and the help page are looked up.
    /// </summary>
    public static string Home { get { return AppDomain.CurrentDomain.BaseDirectory; } }

    public static Image Img(string name)
    {
        string f = Path.Combine(Home, name);
        // Returns null when the file is absent. Image.FromFile keeps the file open until the image
        // is disposed, so callers must dispose it.
        return File.Exists(f) ? Image.FromFile(f) : null;
    }
}
