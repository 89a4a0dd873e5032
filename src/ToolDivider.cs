/*
 * A fixed-size control whose only drawing is a vertical line down its centre, inset 4 pixels from
 * the top and bottom, over the panel colour.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LorlaLor.Companion;

// Hairline between MORE-sheet groups — quiet structure, no faux-3D.
internal sealed class ToolDivider : Control
{
    public ToolDivider()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint, true);
        Size = new Size(10, 26);
        Margin = new Padding(2, 0, 6, 0);
        BackColor = SpikeBrand.Panel;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(SpikeBrand.Panel);
        using var pen = new Pen(Color.FromArgb(58, 74, 86));
        // The default width of 10 places the line at x = 5.
        int x = Width / 2;
        e.Graphics.DrawLine(pen, x, 4, x, Height - 4);
    }
}
