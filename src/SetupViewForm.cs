using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorlaLor.Companion;

/// Setup-image viewer for the RIGHT-CLICK preview. It opens much BIGGER than the HUD panel.
/// The frame is the actual image size (×100%) when it fits, with a title bar above so the
/// picture isn't flush with the edge. Only one preview is open at a time: right-clicking another
/// screenshot replaces it; right-clicking the same screenshot again closes it. A fresh paste
/// replaces the open image live.
///
/// On open the preview shows the screenshot AT ITS REAL SIZE when it fits the work area, so a chart
/// image isn't blown up past its native resolution. A FIT button (also F) restores the
/// whole-image-in-the-window view; double-clicking the image toggles between 100% and fit.
internal sealed class SetupViewForm : Form
{
    /// <summary>
    /// Height of the title strip above the image. Fit zoom subtracts it from the usable height, and
    /// LayoutChrome starts the stage below it.
    /// </summary>
    private const int Chrome       = 36;   // title bar height above the image
    /// <summary>
    /// SetZoom clamps every zoom to 25%–400%, so repeated nudges stop at these bounds.
    /// </summary>
    private const float MinZoom = 0.25f;
    private const float MaxZoom = 4.00f;

    private readonly Form _owner;
    private readonly Label _title;
    private readonly Label _zoomLabel;
    private readonly GlyphButton _zoomOut;
    private readonly GlyphButton _zoomIn;
    private readonly Label _fit;
    private readonly Label _close;
    private readonly Panel _stage;
    private readonly PictureBox _picture;

    private Bitmap _image;
    /// <summary>
    /// Set in OpenLarge as the stage size plus Chrome. Zooming later resizes only the picture, so
    /// the stage scrolls instead of the window growing.
    /// </summary>
    private Size   _frame;        // intended client size (image×zoom + chrome, window max)
    private float  _zoom = 1f;
    private float  _fitZoom = 1f;

    public int StrategyId { get; }

    private SetupViewForm(Form owner, int strategyId, string name, Bitmap image)
    {
        _owner = owner;
        StrategyId = strategyId;
        _image = image;
        string label = string.IsNullOrWhiteSpace(name) ? "SETUP" : name.Trim();

        FormBorderStyle = FormBorderStyle.None;   // borderless; the frame is rounded by ApplyRegion
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = SpikeBrand.Bg;
        ForeColor = SpikeBrand.Text;
        Font = TzFonts.R;
        KeyPreview = true;
        Text = label;
        DoubleBuffered = true;

        _title = new Label
        {
            Text = label, ForeColor = SpikeBrand.Accent, BackColor = SpikeBrand.Bg,
            Font = new Font(TzFonts.R.FontFamily, 9f, FontStyle.Regular, GraphicsUnit.Point),
            AutoEllipsis = true
        };

        var tips = new ToolTip();
        _zoomOut = new GlyphButton(GlyphIcon.Minus, "Zoom out") { IconOnly = true, Bare = true, Size = new Size(22, 22) };
        _zoomOut.BindTip(tips);
        _zoomOut.Click += (_, _) => NudgeZoom(0.8f);
        _zoomLabel = new Label
        {
            Text = "100%", ForeColor = SpikeBrand.Muted, BackColor = SpikeBrand.Bg,
            Font = new Font(TzFonts.R.FontFamily, 8f, FontStyle.Regular, GraphicsUnit.Point),
            TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand
        };
        tips.SetToolTip(_zoomLabel, "100%");
        _zoomLabel.Click += (_, _) => SetZoom(1f);
        _zoomIn = new GlyphButton(GlyphIcon.Plus, "Zoom in") { IconOnly = true, Bare = true, Size = new Size(22, 22) };
        _zoomIn.BindTip(tips);
        _zoomIn.Click += (_, _) => NudgeZoom(1.25f);
        _fit = new Label
        {
            Text = "FIT", ForeColor = SpikeBrand.Muted, BackColor = SpikeBrand.Bg,
            Font = new Font(TzFonts.R.FontFamily, 8f, FontStyle.Bold, GraphicsUnit.Point),
            TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand
        };
        _fit.MouseEnter += (_, _) => _fit.ForeColor = SpikeBrand.Accent;
        _fit.MouseLeave += (_, _) => _fit.ForeColor = SpikeBrand.Muted;
        _fit.Click += (_, _) => SetZoom(_fitZoom);
        _close = new Label
        {
            Text = "×", ForeColor = SpikeBrand.Muted, BackColor = SpikeBrand.Bg,
            Font = new Font(TzFonts.R.FontFamily, 14f, FontStyle.Regular, GraphicsUnit.Point),
            TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand
        };
        _close.Click += (_, _) => Close();
        // The tip window and the four label fonts belong to this form and go with it.
        Disposed += (_, _) => { tips.Dispose(); _title.Font.Dispose(); _zoomLabel.Font.Dispose(); _fit.Font.Dispose(); _close.Font.Dispose(); };

        _stage = new Panel { BackColor = Color.Black, AutoScroll = true };
        _picture = new PictureBox
        {
            BackColor = Color.Black, SizeMode = PictureBoxSizeMode.StretchImage, Image = image, Cursor = Cursors.Hand
        };
        // A 0.02 tolerance treats a zoom within 2% of the fit level as already fitted, because the
        // nudge factors rarely land exactly on it. Double-clicking there goes to 100%, anywhere
        // else to fit.
        _picture.DoubleClick += (_, _) => SetZoom(Math.Abs(_zoom - _fitZoom) < 0.02f ? 1f : _fitZoom);

        _stage.Controls.Add(_picture);
        Controls.Add(_title);
        Controls.Add(_zoomOut);
        Controls.Add(_zoomLabel);
        Controls.Add(_zoomIn);
        Controls.Add(_fit);
        Controls.Add(_close);
        Controls.Add(_stage);

        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) Close();
            else if (e.KeyCode == Keys.Oemplus || e.KeyCode == Keys.Add) NudgeZoom(1.25f);
            else if (e.KeyCode == Keys.OemMinus || e.KeyCode == Keys.Subtract) NudgeZoom(0.8f);
            else if (e.KeyCode == Keys.D0 || e.KeyCode == Keys.NumPad0) SetZoom(1f);
            else if (e.KeyCode == Keys.F) SetZoom(_fitZoom);
        };
        MouseWheel += OnWheel;
        _stage.MouseWheel += OnWheel;
        _picture.MouseWheel += OnWheel;

        // The bitmap must be assigned before this runs, because the sizing reads _image.
        OpenLarge();   // open bigger — image at real size when it fits the work area
    }

    /// Toggle the preview near the source view: the same screenshot closes; another one replaces it.
    public static void ToggleNear(Form owner, int strategyId, string name)
    {
        // At most one preview exists at a time. The first live one found is closed. If it showed
        // this same strategy, that close is the whole toggle. Otherwise a new preview opens in its
        // place.
        foreach (Form f in Application.OpenForms)
            if (f is SetupViewForm v && !v.IsDisposed)
            {
                bool same = v.StrategyId == strategyId;
                v.Close();
                if (!same) break;
                return;
            }

        // The loaded bitmap belongs to the new form, which disposes it when closed. If loading
        // fails, nothing opens.
        if (SetupShots.TryLoad(strategyId, out Bitmap img) && img != null)
            new SetupViewForm(owner, strategyId, name, img).Show(owner);
    }

    /// Replace the open preview if it shows this screenshot (live update on a new paste).
    public static void RefreshOpen(int strategyId)
    {
        if (!SetupShots.TryLoad(strategyId, out Bitmap img) || img == null)
            return;

        foreach (Form f in Application.OpenForms)
            if (f is SetupViewForm v && !v.IsDisposed && v.StrategyId == strategyId)
            {
                v.Replace(img);
                return;
            }

        // This copy was loaded before checking for an open preview. With no matching form it has
        // no owner, so it is disposed here.
        img.Dispose();   // nothing open — discard the freshly loaded copy
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The PictureBox is detached before the bitmap is disposed, so no later paint touches a
        // disposed image.
        _picture.Image = null;
        _image.Dispose();
        base.OnFormClosed(e);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The form's Width and Height are only final once it is shown, so the rounded region is
        // applied again here.
        ApplyRegion();
    }

    // ---------------- Size & zoom ----------------

    private void Replace(Bitmap image)
    {
        Bitmap old = _image;
        _image = image;
        // The PictureBox is pointed at the new bitmap first. Disposing the old one while it is
        // still displayed could fail on the next paint.
        _picture.Image = image;     // swap the bitmap, then dispose the stale copy
        old.Dispose();
        OpenLarge();                // refit to the new shot
    }

    /// On open: a BIGGER default than the HUD panel, capped by the work area (with margin).
    private void OpenLarge()
    {
        Screen screen = Screen.FromControl(_owner);
        Rectangle wa = screen.WorkingArea;
        // A 24px margin on each side, with floors of 320×240 for very small work areas.
        int maxW = Math.Max(320, wa.Width - 48);
        int maxH = Math.Max(240, wa.Height - 48);

        // Example: a 2400×1400 image in a 1872×1032 usable area gives min(1872/2400, 996/1400) =
        // min(0.78, 0.711) = 0.711. Math.Max(1, …) guards against a zero-sized image.
        _fitZoom = Math.Min((float)maxW / Math.Max(1, _image.Width),
                            (float)(maxH - Chrome) / Math.Max(1, _image.Height));
        if (_fitZoom <= 0f) _fitZoom = 1f;
        // Never above 1 on open, so a small image is shown at native size and not enlarged to fill
        // the window.
        _zoom = Math.Min(1f, _fitZoom);     // open true-size whenever it fits

        // The floors keep the window wide enough for the title and buttons, whose offsets reach
        // 192px from the right edge.
        int stageW = Math.Max(320, (int)Math.Round(_image.Width * _zoom));
        int stageH = Math.Max(200, (int)Math.Round(_image.Height * _zoom));

        _frame = new Size(stageW, stageH + Chrome);
        ClientSize = _frame;
        LayoutChrome();
        ApplyZoom();
        Place();
        // The client size changed, so the rounded outline is rebuilt to match.
        ApplyRegion();
    }

    private void NudgeZoom(float factor)
    {
        SetZoom(_zoom * factor);
    }

    private void SetZoom(float zoom)
    {
        _zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        ApplyZoom();
    }

    private void ApplyZoom()
    {
        int pictureW = Math.Max(1, (int)Math.Round(_image.Width * _zoom));
        int pictureH = Math.Max(1, (int)Math.Round(_image.Height * _zoom));
        _picture.Size = new Size(pictureW, pictureH);
        _picture.Location = Point.Empty;
        // Invariant culture keeps the digits plain whatever the user's locale.
        _zoomLabel.Text = ((int)Math.Round(_zoom * 100)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
        LayoutChrome();
    }

    private void LayoutChrome()
    {
        int w = ClientSize.Width;
        int h = ClientSize.Height;
        // The buttons are anchored to the right edge by fixed offsets. The title gets what
        // remains, with at least 40px.
        _stage.Bounds = new Rectangle(0, Chrome, w, Math.Max(1, h - Chrome));
        _close.Bounds = new Rectangle(w - 32, 4, 28, 24);
        _fit.Bounds = new Rectangle(w - 72, 6, 36, 20);
        _zoomIn.Bounds = new Rectangle(w - 98, 6, 22, 22);
        _zoomLabel.Bounds = new Rectangle(w - 146, 6, 44, 22);
        _zoomOut.Bounds = new Rectangle(w - 172, 6, 22, 22);
        _title.Bounds = new Rectangle(12, 8, Math.Max(40, w - 192), 20);
    }

    private void OnWheel(object? sender, MouseEventArgs e)
    {
        if (e.Delta == 0) return;
        NudgeZoom(e.Delta > 0 ? 1.15f : 1f / 1.15f);
        // Marking the wheel event handled stops the stage's AutoScroll from also scrolling on the
        // same notch.
        if (e is HandledMouseEventArgs h) h.Handled = true;
    }

    private void Place()
    {
        Screen screen = Screen.FromControl(_owner);
        Rectangle wa = screen.WorkingArea;
        int x = wa.Left + Math.Max(0, (wa.Width - Width) / 2);
        int y = wa.Top + Math.Max(0, (wa.Height - Height) / 2);
        Location = new Point(x, y);
    }

    /// Rounded frame (10px corners).
    private void ApplyRegion()
    {
        using GraphicsPath gp = TzChrome.Path(0, 0, Width, Height, 10);
        var region = new Region(gp);
        Region old = Region;
        // The previous Region is disposed only after the new one is assigned, so the form is never
        // left with a disposed region.
        Region = region;
        old?.Dispose();
    }
}
