using System.Drawing;
using System.Windows.Forms;

namespace LorlaLor.Companion;

// The shell of the panels beside the desk, one at a time (LOG TRADE, the candle alerts): docked by
// HudSideDock, the desk suspended while one is open and the panel gone when the desk hides; TzChrome
// corners with the accent rim, the title with its X, and Escape to close.
internal abstract class DeskSidePanel : Form
{
    /// <summary>The one side panel on screen; cleared on close only while it still points at the closing panel.</summary>
    private static DeskSidePanel? _open;

    private HudSideDock? _dock;

    protected DeskSidePanel(HudForm hud, string text, string title, int width)
    {
        Hud = hud;
        Text = text;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = false;
        BackColor = SpikeBrand.Bg;
        ForeColor = SpikeBrand.Text;
        Font = TzFonts.R;
        KeyPreview = true;
        DoubleBuffered = true;

        Controls.Add(new Label
        {
            Text = title,
            Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            ForeColor = SpikeBrand.Accent,
            BackColor = SpikeBrand.Bg,
            Bounds = new Rectangle(20, 14, 240, 28),
        });
        var close = new BrandButton("X", false) { Bounds = new Rectangle(width - 48, 16, 28, 24) };
        close.Click += (_, _) => Close();
        Controls.Add(close);
    }

    protected HudForm Hud { get; }

    protected Font CaptionFont { get; } = new("Segoe UI", 7f, FontStyle.Bold);

    /// <summary>True while a hide of the desk leaves the panel open.</summary>
    protected virtual bool StaysWhileDeskHidden => false;

    /// <summary>True only while the tracked panel is a T, undisposed and visible.</summary>
    protected static bool IsShowing<T>() where T : DeskSidePanel => _open is T { IsDisposed: false, Visible: true };

    /// <summary>Closes the panel on screen, whichever it is, so a new one takes its place.</summary>
    protected static void CloseActive()
    {
        var prior = _open;
        if (prior is null || prior.IsDisposed)
        {
            _open = null;
            return;
        }
        try { prior.Close(); }
        catch { _open = null; }
    }

    protected void ShowBesideDesk()
    {
        _open = this;
        Hud.SuspendForSidePanel();
        Hud.VisibleChanged += OnHudVisibleChanged;
        _dock = HudSideDock.Attach(this, Hud);
        Show(Hud);
    }

    private void OnHudVisibleChanged(object? sender, EventArgs e)
    {
        if (!Hud.Visible && !StaysWhileDeskHidden && !IsDisposed) Close();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _dock?.Dispose();
        _dock = null;
        Hud.VisibleChanged -= OnHudVisibleChanged;
        Hud.ResumeForSidePanel();
        if (ReferenceEquals(_open, this)) _open = null;
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) CaptionFont.Dispose();
        base.Dispose(disposing);
    }

    // The rounded shape follows the height, which a panel may change with what it shows.
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        if (IsHandleCreated) Shape();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Shape();
    }

    private void Shape()
    {
        using var path = TzChrome.Path(0, 0, Width, Height, 12);
        var old = Region;
        Region = new Region(path);
        old?.Dispose();
        Invalidate();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape)
        {
            Close();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var path = TzChrome.Path(1, 1, Width - 3, Height - 3, 12);
        using var pen = new Pen(SpikeBrand.Accent, 1.2f);
        e.Graphics.DrawPath(pen, path);
    }
}
