/*
 * Builds a fixed-size registration dialog whose layout is chosen once, from Lic.IsRegistered, when
 * the dialog is constructed. While unregistered it offers a Buy button, a reseller link and an
 * unlock-code box. Pressing Register, or Enter through AcceptButton, passes the typed code to
 * Lic.Activate, which returns null on success or an error message to display. After a successful
 * activation the purchase and code controls are hidden in the open dialog, and only the thank-you
 * text and the Close button remain.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

// Registration window: buy, find a reseller, or enter an unlock code.
class LicenseForm : Form {
    public LicenseForm() {
        Text = "tallaVex registration";
        Look.Icon(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 350);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9f);

        Controls.Add(Look.Header(460));

        // Registration is read only here; after this the layout changes only through the Register
        // handler below.
        bool reg = Lic.IsRegistered();
        Label info = new Label {
            Location = new Point(16, 84), Size = new Size(428, 34), ForeColor = Look.Text,
            Text = reg
                ? "tallaVex is registered on this computer. Your videos have no"
                  + " watermark. Thank you for choosing tallaVex."
                : "Until tallaVex is registered, every video gets a Northwind Design"
                  + " watermark.\r\nRegistering needs an internet connection once.",
        };

        // Buy row - hidden once registered.
        Button buy = new Button { Text = "Buy now", Location = new Point(16, 122),
            Size = new Size(110, 28) };
        Label orReseller = new Label { Text = "Or buy from your progeCAD reseller.",
            Location = new Point(136, 128), AutoSize = true, ForeColor = Look.Text };
        LinkLabel findReseller = new LinkLabel { Text = "Find a reseller",
            Location = new Point(338, 128), AutoSize = true };

        // Code entry - gone once registered.
        Label codeLabel = new Label { Text = "Unlock code from your purchase email:",
            Location = new Point(16, 166), Size = new Size(428, 20), ForeColor = Look.Text };
        // Upper casing converts letters as they are typed, so Lic.Activate always receives an
        // upper-case code.
        TextBox code = new TextBox { Location = new Point(16, 190),
            Size = new Size(428, 26), Font = new Font("Consolas", 11f),
            CharacterCasing = CharacterCasing.Upper };
        Label status = new Label { Location = new Point(16, 222), Size = new Size(428, 66),
            ForeColor = Look.Blue };

        Panel buttons = new Panel { Location = new Point(0, 296),
            Size = new Size(460, 54), BackColor = Look.Band };
        Button act = new Button { Text = "Register",
            Location = new Point(262, 12), Size = new Size(88, 28) };
        Button close = new Button { Text = "Close", DialogResult = DialogResult.Cancel,
            Location = new Point(356, 12), Size = new Size(88, 28) };
        buttons.Controls.AddRange(new Control[] { act, close });
        buttons.Controls.Add(Look.HelpLink(new Point(16, 18)));

        Controls.AddRange(new Control[] { info, buy, orReseller, findReseller,
            codeLabel, code, status, buttons });
        // Close carries DialogResult.Cancel, so Escape or Close ends ShowDialog with Cancel
        // without any handler.
        CancelButton = close;
        // Enter in the code box triggers Register, just as clicking it does.
        AcceptButton = act;

        if (reg) {
            // An already registered copy keeps only the info text, status line and Close.
            code.Visible = codeLabel.Visible = act.Visible = buy.Visible =
                orReseller.Visible = findReseller.Visible = false;
        }

        buy.Click += delegate { Look.Buy(); };
        findReseller.LinkClicked += delegate {
            // UseShellExecute is needed to open a URL in the default browser; any failure is
            // swallowed so the dialog stays open.
            try { Process.Start(new ProcessStartInfo(
                "https://www.northwind-design.example/resellers.html") { UseShellExecute = true }); }
            catch { }
        };

        act.Click += delegate {
            // Lic.Activate runs synchronously on the UI thread, so the button is disabled to block
            // a second click while it works.
            act.Enabled = false;
            // Resets the colour in case a previous attempt left the status red.
            status.ForeColor = Look.Blue;
            status.Text = "Registering...";
            // Forces "Registering..." to paint now, because the message loop is blocked until
            // Activate returns.
            Refresh();
            string err = Lic.Activate(code.Text);
            // Re-enabled before the result is checked, so a failed code can be corrected and
            // retried.
            act.Enabled = true;
            if (err == null) {
                status.Text = "tallaVex is registered. Your videos have no watermark"
                    + " from now on.";
                // Hides the same controls as the constructor's registered branch, leaving the
                // success message visible.
                code.Visible = codeLabel.Visible = act.Visible = buy.Visible =
                    orReseller.Visible = findReseller.Visible = false;
                info.Text = "Thank you for choosing tallaVex.";
            } else {
                status.ForeColor = Color.FromArgb(180, 30, 30);
                status.Text = err;
            }
        };
    }
}
