using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorlaLor.Companion;

/// <summary>
/// One rule on the desk's checklist: a tick box and the rule's wrapped text. A left click ticks
/// it met, a right click marks it broke; the two exclude each other.
/// </summary>
internal sealed class RuleToggle : Control
{
    /// <summary>Text starts right of the 12 px box; longer rules wrap to at most three lines.</summary>
    private const int TextLeft = 20, MaxLines = 3;
    private const TextFormatFlags Wrap = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
    private bool _hot;

    public RuleToggle(string text)
    {
        Text = text;
        Font = TzFonts.R;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
    }

    public bool Met { get; set; }
    public bool Broke { get; set; }
    /// <summary>The text did not fit (Measure said so): it ends in an ellipsis.</summary>
    public bool Clipped { get; set; }

    /// <summary>Raised by a click with the new Met; a tick also clears Broke.</summary>
    public event EventHandler<bool>? MetChanged;
    /// <summary>Raised by a right click with the new Broke; marking it also clears Met.</summary>
    public event EventHandler<bool>? BrokeChanged;

    /// <summary>
    /// The row height the text needs at this width, and whether it had to be cut: past three
    /// lines, or a word wider than the row.
    /// </summary>
    public static (int Height, bool Clipped) Measure(string text, int width)
    {
        int room = Math.Max(1, width - TextLeft - 2);
        int line = TextRenderer.MeasureText("Ag", TzFonts.R, new Size(room, int.MaxValue), Wrap).Height;
        var size = TextRenderer.MeasureText(text ?? "", TzFonts.R, new Size(room, int.MaxValue), Wrap);
        bool clipped = size.Height > line * MaxLines || size.Width > room;
        return (Math.Max(18, Math.Min(size.Height, line * MaxLines) + 4), clipped);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            Met = !Met;
            if (Met) Broke = false;
            Invalidate();
            MetChanged?.Invoke(this, Met);
        }
        else if (e.Button == MouseButtons.Right)
        {
            Broke = !Broke;
            if (Broke) Met = false;
            Invalidate();
            BrokeChanged?.Invoke(this, Broke);
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hot = true; Invalidate(); base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hot = false; Invalidate(); base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(_hot ? SpikeBrand.Panel : SpikeBrand.Bg);

        var box = new Rectangle(2, 3, 12, 12);
        using (var path = TzChrome.Path(box.X, box.Y, box.Width, box.Height, 3))
        {
            if (Met || Broke)
            {
                using var fill = new SolidBrush(Met ? SpikeBrand.Accent : SpikeBrand.Danger);
                g.FillPath(fill, path);
                using var pen = new Pen(Met ? SpikeBrand.OnAccent : Color.White, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                if (Met)
                    g.DrawLines(pen, new[] { new Point(box.X + 3, box.Y + 6), new Point(box.X + 5, box.Y + 9), new Point(box.X + 9, box.Y + 3) });
                else
                {
                    g.DrawLine(pen, box.X + 3, box.Y + 3, box.Right - 3, box.Bottom - 3);
                    g.DrawLine(pen, box.Right - 3, box.Y + 3, box.X + 3, box.Bottom - 3);
                }
            }
            else
            {
                using var rim = new Pen(SpikeBrand.Muted);
                g.DrawPath(rim, path);
            }
        }

        // A broken rule greys out; a clipped one ends in an ellipsis on its last line.
        var flags = Wrap | (Clipped ? TextFormatFlags.TextBoxControl | TextFormatFlags.EndEllipsis : 0);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(TextLeft, 2, Width - TextLeft - 2, Height - 4),
            Broke ? SpikeBrand.Muted : SpikeBrand.Text, flags);
    }
}

/// <summary>A rule group's heading (ENTRY, STOP, EXIT) with its fold caret; the host folds it on click.</summary>
internal sealed class RuleSectionLabel : Control
{
    private readonly bool _open;
    private bool _hot;

    public RuleSectionLabel(string caption, bool open)
    {
        Text = caption;
        _open = open;
        Font = new Font("Segoe UI", 7f, FontStyle.Bold);
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hot = true; Invalidate(); base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hot = false; Invalidate(); base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(SpikeBrand.Bg);
        var ink = _hot ? SpikeBrand.Accent : SpikeBrand.Muted;
        using var pen = new Pen(ink, 1.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        int cy = Height / 2;
        // Open points down, folded points right.
        if (_open)
            g.DrawLines(pen, new[] { new Point(3, cy - 2), new Point(6, cy + 2), new Point(9, cy - 2) });
        else
            g.DrawLines(pen, new[] { new Point(4, cy - 4), new Point(8, cy), new Point(4, cy + 4) });
        TextRenderer.DrawText(g, Text, Font, new Rectangle(14, 0, Width - 14, Height), ink,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
    }
}
