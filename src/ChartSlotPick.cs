/*
 * A two-state toggle drawn as BEFORE and AFTER halves. A left click on either half sets After and
 * raises SlotChanged only when the value changes, while hovering highlights the half under the
 * pointer.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorlaLor.Companion;

// Before | After partition switch.
internal sealed class ChartSlotPick : Control
{
    /// <summary>
    /// Records which half is under the pointer: -1 for none, 0 for left, 1 for right. It is reset
    /// on mouse leave and used only for painting.
    /// </summary>
    private int _hot = -1;

    public ChartSlotPick()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Size = new Size(148, 26);
        Cursor = Cursors.Hand;
        Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
        BackColor = SpikeBrand.Panel;
    }

    public bool After { get; private set; }

    public event EventHandler? SlotChanged;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // The right half starts at Width / 2, matching the split in OnPaint, and the control
        // repaints only when the hovered half changes.
        var hot = e.X >= Width / 2 ? 1 : 0;
        if (hot != _hot) { _hot = hot; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hot = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            // Clicking the half that is already selected fires no event but still repaints.
            var after = e.X >= Width / 2;
            if (after != After)
            {
                After = after;
                SlotChanged?.Invoke(this, EventArgs.Empty);
            }
            Invalidate();
        }
        base.OnMouseDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(SpikeBrand.Panel);
        // With an odd width the right half gets the extra pixel; for example, Width 149 gives
        // halves of 74 and 75.
        int split = Width / 2;
        DrawHalf(g, 0, split, !After, _hot == 0, "BEFORE");
        DrawHalf(g, split, Width - split, After, _hot == 1, "AFTER");
    }

    private void DrawHalf(Graphics g, int x, int width, bool selected, bool hot, string label)
    {
        var rect = new Rectangle(x, 0, Math.Max(1, width - 1), Height - 1);
        using var path = TzChrome.Path(rect.X, rect.Y, rect.Width, rect.Height, 5);
        // Selection takes priority over hover, so a hovered half that is also selected keeps the
        // accent fill.
        var fill = selected ? SpikeBrand.Accent
            : hot ? Color.FromArgb(34, 44, 52) : SpikeBrand.Bg;
        var text = selected ? SpikeBrand.OnAccent : SpikeBrand.Text;
        using (var b = new SolidBrush(fill)) g.FillPath(b, path);
        TextRenderer.DrawText(g, label, Font, rect, text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
