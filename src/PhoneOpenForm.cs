/*
 * Toggles a small, non-modal, top-most panel that shows the app-install QR code and a sign-in
 * hint. ToggleNear is the only way to create one because the constructor is private. A call closes
 * any open instance; otherwise it builds a new one and attaches a HudSideDock to the owner. The
 * dock object lives as long as the form and is disposed in FormClosed. Escape, via KeyPreview, and
 * the X button both close the panel.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorlaLor.Companion;

/// <summary>
/// Independent panel for scanning the app download page — never tied to a specific trade.
/// </summary>
internal sealed class PhoneOpenForm : Form
{
    private HudSideDock? _dock;

    /// <summary>
    /// The method returns right after calling Close, so the loop never continues over
    /// Application.OpenForms after that collection has changed.
    /// </summary>
    public static void ToggleNear(Form owner)
    {
        foreach (Form open in Application.OpenForms)
        {
            if (open is PhoneOpenForm same && !same.IsDisposed)
            {
                same.Close();
                return;
            }
        }

        var form = new PhoneOpenForm();
        form._dock = HudSideDock.Attach(form, owner);
        form.Show(owner);
    }

    private PhoneOpenForm()
    {
        Text = "Open the app";
        FormBorderStyle = FormBorderStyle.None;
        // Manual placement means the constructor sets no position; the Location comes from
        // whatever runs after construction.
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        ClientSize = new Size(222, 292);
        BackColor = SpikeBrand.Bg;
        KeyPreview = true;
        FormClosed += (_, _) =>
        {
            _dock?.Dispose();
            _dock = null;
        };

        const int labelY = 12;
        const int imageY = 44;
        // With no border, Width equals the 222-pixel client width. That puts the QR at x = (222 −
        // 174) / 2 = 24, the close button at x = 186, and the hint at width 190. The vertical
        // stack is title at 12, QR from 44 to 218, and hint from 228 to 280, all inside a height
        // of 292.
        const int imageSize = 174;
        const int hintY = 228;

        var title = new Label
        {
            Text = "PHONE",
            Font = new Font(TzFonts.R.FontFamily, 11, FontStyle.Regular, GraphicsUnit.Pixel),
            ForeColor = SpikeBrand.Accent,
            BackColor = SpikeBrand.Bg,
            Bounds = new Rectangle(16, labelY, 140, 22),
        };
        var qr = new AppGetQr
        {
            Bounds = new Rectangle((Width - imageSize) / 2, imageY, imageSize, imageSize),
        };
        var hint = new Label
        {
            Text = "Scan to install.\nSign in with the same\nemail and password.",
            Font = new Font(TzFonts.R.FontFamily, 8, FontStyle.Regular, GraphicsUnit.Pixel),
            ForeColor = SpikeBrand.Muted,
            BackColor = SpikeBrand.Bg,
            AutoSize = false,
            Bounds = new Rectangle(16, hintY, Width - 32, 52),
            TextAlign = ContentAlignment.TopCenter,
        };
        var close = new BrandButton("X", primary: false) { Bounds = new Rectangle(Width - 36, 10, 28, 24) };
        close.Click += (_, _) => Close();

        Controls.Add(title);
        Controls.Add(qr);
        Controls.Add(hint);
        Controls.Add(close);
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) Close();
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(SpikeBrand.Bg);
        // This draws the same inset accent outline as AccountLinkForm.OnPaint, with no region
        // applied here, so the window corners stay square.
        using var path = TzChrome.Path(1, 1, Width - 3, Height - 3, 10);
        using var pen = new Pen(SpikeBrand.Accent, 1.5f);
        g.DrawPath(pen, path);
    }
}
