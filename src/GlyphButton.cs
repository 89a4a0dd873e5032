/*
 * Small owner-drawn icon button whose look depends on hover, the Selected flag and a blinking
 * pulse phase. BeginPulse and EndPulse start and stop a 420 ms timer that flips the pulse phase
 * and repaints. IconOnly and Bare drop the rounded background except while the pulse is in its on
 * phase. Tooltips belong to a ToolTip supplied by the caller and are attached through BindTip or
 * SetTip.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorlaLor.Companion;

/// <summary>Glyph button — hover, pulse (armed/live), optional accent highlight when engaged.</summary>
internal sealed class GlyphButton : Control
{
    private bool _hot;
    private bool _pulse;
    /// <summary>
    /// Each tick toggles _pulse, so the highlight blinks on and off every 420 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer _pulseTick = new() { Interval = 420 };

    public GlyphButton(GlyphIcon icon, string tip)
    {
        Icon = icon;
        Tip = tip;
        Size = new Size(26, 26);
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        _pulseTick.Tick += (_, _) =>
        {
            _pulse = !_pulse;
            Invalidate();
        };
    }

    public GlyphIcon Icon { get; set; }
    public string Tip { get; private set; }
    public bool Selected { get; set; }
    public Color Ink { get; set; } = SpikeBrand.Text;
    /// <summary>Flat glyph, no fill unless pulsing.</summary>
    public bool IconOnly { get; set; }
    /// <summary>Inline icon — no field unless pulsing.</summary>
    public bool Bare { get; set; }

    public void BeginPulse()
    {
        // The flag is set before the timer starts, so the first highlighted frame appears without
        // waiting for a tick.
        _pulse = true;
        _pulseTick.Start();
        Invalidate();
    }

    public void EndPulse()
    {
        _pulseTick.Stop();
        _pulse = false;
        Invalidate();
    }

    public void BindTip(ToolTip tips) => tips.SetToolTip(this, Tip);

    public void SetTip(ToolTip tips, string tip)
    {
        Tip = tip;
        tips.SetToolTip(this, tip);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hot = true; Invalidate(); base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hot = false; Invalidate(); base.OnMouseLeave(e);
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

    protected override void OnPaint(PaintEventArgs e)
    {
        // Selected and the on phase of a pulse draw the same way, so a selected button shows no
        // visible blink.
        bool engaged = Selected || _pulse;
        var fill = engaged ? SpikeBrand.Accent
                 : _hot ? Color.FromArgb(34, 44, 52)
                 : SpikeBrand.Panel;
        // Engaged glyphs use the on-accent colour; an IconOnly button still at the default Ink is
        // drawn in the accent colour instead.
        var ink = engaged ? SpikeBrand.OnAccent
                : IconOnly && Ink == SpikeBrand.Text ? SpikeBrand.Accent
                : Ink;
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(SpikeBrand.Bg);

        if (IconOnly || Bare)
        {
            if (_pulse)
            {
                int pr = Math.Min(6, Math.Min(Width, Height) / 4);
                using var pp = TzChrome.Path(0, 0, Width - 1, Height - 1, pr);
                using var br = new SolidBrush(fill);
                g.FillPath(br, pp);
            }
        }
        else
        {
            int radius = Math.Min(6, Math.Min(Width, Height) / 4);
            using var path = TzChrome.Path(0, 0, Width - 1, Height - 1, radius);
            using var brush = new SolidBrush(fill);
            g.FillPath(brush, path);
        }

        // Buttons wider than 60 px get icons up to 22 px, smaller ones up to 15 px, and none go
        // below 12 px. The default 26x26 button gives min(15, 18) = 15, centred at (5, 5).
        int iconSize = Width > 60 ? Math.Min(22, Height - 6) : Math.Min(15, Math.Min(Width, Height) - 8);
        iconSize = Math.Max(12, iconSize);
        var iconBox = new Rectangle((Width - iconSize) / 2, (Height - iconSize) / 2, iconSize, iconSize);
        GlyphArt.Draw(g, Icon, iconBox, ink);
    }
}
