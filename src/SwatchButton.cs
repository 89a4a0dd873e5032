/*
 * Round colour-sample button that paints its Color as a filled circle with a white rim, on a panel
 * background that lightens while the mouse is over it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorlaLor.Companion;

/// <summary>Bubble swatch — colour mark button.</summary>
internal sealed class SwatchButton : Control
{
    private bool _hot;

    public SwatchButton()
    {
        Size = new Size(26, 26);
        Cursor = Cursors.Hand;
        Color = Color.White;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    public Color Color { get; set; }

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
        g.Clear(_hot ? Color.FromArgb(34, 44, 52) : SpikeBrand.Panel);
        // The circle is inset 5 px on each side, with one extra pixel for the rim, so the default
        // 26x26 button gives a 15x15 circle at (5, 5).
        var rect = new Rectangle(5, 5, Width - 11, Height - 11);
        using var fill = new SolidBrush(Color);
        // The rim is white whatever the fill, so a white swatch shows as a plain disc.
        using var rim = new Pen(Color.White, 1.2f);
        g.FillEllipse(fill, rect);
        g.DrawEllipse(rim, rect);
    }
}
