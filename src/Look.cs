/*
 * Builds shared interface pieces for the forms. The header is a 76-pixel white panel with up to
 * two logos, a title and a one-pixel divider line. The file also holds the shared colours, the
 * window icon helper and actions that open the purchase page or help in the system's default
 * handler.
 */
using System.Drawing;
using System.Windows.Forms;

// House look: white header with the logos loaded from beside the exe,
// shared colours, buy and help links.
static class Look
{
    public static readonly Color Blue = Color.FromArgb(24, 95, 165);
    public static readonly Color Text = Color.FromArgb(10, 15, 30);
    public static readonly Color Line = Color.FromArgb(220, 224, 230);
    public static readonly Color Band = Color.FromArgb(244, 246, 251);

    public static Panel Header(int width)
    {
        Panel p = new Panel { Location = new Point(0, 0), Size = new Size(width, 76), BackColor = Color.White };
        // Either image is null when its file is absent beside the executable, and the header then
        // leaves that logo out.
        Image co = Program.Img("pelvodexusa.png"), prog = Program.Img("tallavex-logo.png");
        if (co != null) p.Controls.Add(new PictureBox { Image = co, SizeMode = PictureBoxSizeMode.Zoom,
            Location = new Point(14, 12), Size = new Size(188, 52) });
        // The product logo sits 70 pixels from the right edge, so the width passed in decides
        // where it appears.
        if (prog != null) p.Controls.Add(new PictureBox { Image = prog, SizeMode = PictureBoxSizeMode.Zoom,
            Location = new Point(width - 70, 10), Size = new Size(56, 56) });
        // A PictureBox does not dispose its image, so the header frees both logos and their files.
        p.Disposed += delegate { if (co != null) co.Dispose(); if (prog != null) prog.Dispose(); };
        // The title spans from x 210 to 80 pixels short of the right edge and is right-aligned, so
        // it ends just left of the product logo.
        p.Controls.Add(new Label { Text = "tallaVex", Font = new Font("Segoe UI", 15, FontStyle.Bold),
            ForeColor = Text, AutoSize = false, TextAlign = ContentAlignment.MiddleRight,
            Location = new Point(210, 22), Size = new Size(width - 290, 32) });
        p.Controls.Add(new Panel { Location = new Point(0, 75), Size = new Size(width, 1), BackColor = Line });
        return p;
    }

    public static void Icon(Form f)
    {
        // On any failure the form keeps its default icon.
        try { f.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
    }

    public static void Buy()
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Lic.BuyUrl) { UseShellExecute = true }); } catch { }
    }

    public static void Help()
    {
        // Prefers the help page installed beside the executable and falls back to the online page.
        // A failure to launch either is ignored.
        string local = System.IO.Path.Combine(Program.Home, "tallavex-help.html");
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            System.IO.File.Exists(local) ? local : "https://vendor.example/tallavex-help") { UseShellExecute = true }); } catch { }
    }

    public static LinkLabel HelpLink(Point at)
    {
        LinkLabel l = new LinkLabel { Text = "Help", Location = at, AutoSize = true };
        l.LinkClicked += delegate { Help(); };
        return l;
    }
}
