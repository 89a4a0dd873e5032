/*
 * Draws a rounded, owner-painted button whose fill is chosen at each paint. Primary always wins
 * and gives the accent fill. Otherwise the accent fill shows during the on-phase of a pulse, then
 * a hover shade, then the panel color. A WinForms timer flips the pulse phase every 420 ms between
 * BeginPulse and EndPulse. Every setter and state change calls Invalidate so the next paint shows
 * it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorlaLor.Companion;

/// <summary>
/// Owner-drawn button. Primary may change after construction (a picked chip is primary); pulse and
/// hover change only non-primary buttons.
/// </summary>
internal class BrandButton : Control
{
    public BrandButton(string label, bool primary)
    {
        Label = label;
        Primary = primary;
        Cursor = Cursors.Hand;
        Font = TzFonts.R;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
        _pulseTick.Tick += (_, _) =>
        {
            // The timer ticks on the UI thread, so flipping _pulse and invalidating here needs no
            // locking.
            _pulse = !_pulse;
            Invalidate();
        };
    }

    private bool _hot;
    private bool _pulse;
    private bool _pulseForcePrimary;
    private bool _primary;
    private readonly System.Windows.Forms.Timer _pulseTick = new() { Interval = 420 };
    public string Label { get; private set; }
    public bool Primary
    {
        get => _primary;
        set { _primary = value; Invalidate(); }
    }

    public void SetLabel(string label)
    {
        Label = label;
        Invalidate();
    }

    public void BeginPulse()
    {
        // _pulse starts true, so the accent shows at once instead of after the first 420 ms tick.
        // The full cycle, on and off, is 840 ms.
        _pulseForcePrimary = true;
        _pulse = true;
        _pulseTick.Start();
        Invalidate();
    }

    public void EndPulse()
    {
        _pulseTick.Stop();
        _pulse = false;
        _pulseForcePrimary = false;
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _pulseTick.Stop();
            _pulseTick.Dispose();
        }

        base.Dispose(disposing);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hot = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hot = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing to Bg fills the corners that lie outside the rounded path.
        g.Clear(SpikeBrand.Bg);

        // Integer division keeps small buttons from looking pill-shaped. A 28×24 button gets 24/4
        // = 6, and a 20-pixel-high button gets 5.
        var radius = Math.Min(6, Math.Min(Width, Height) / 4);
        using var path = TzChrome.Path(0, 0, Width - 1, Height - 1, radius);
        var fill = Primary
            ? SpikeBrand.Accent
            : (_pulseForcePrimary && _pulse)
                ? SpikeBrand.Accent
                : _hot
                ? Color.FromArgb(34, 44, 52)
                : SpikeBrand.Panel;
        var textColor = Primary
            ? SpikeBrand.OnAccent
            : (_pulseForcePrimary && _pulse)
                ? SpikeBrand.OnAccent
                : SpikeBrand.Text;
        using var brush = new SolidBrush(fill);
        g.FillPath(brush, path);

        var rect = new Rectangle(0, 0, Width, Height);
        // EndEllipsis cuts a label that is too wide and adds "..." instead of letting it wrap or
        // overflow.
        TextRenderer.DrawText(g, Label, Font, rect, textColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}
