using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorlaLor.Companion;

/// <summary>
/// The live session in three cells — R, CANDLE, TIME or TRADES — each a caption over its value.
/// Signed out, the whole strip is one prompt to connect instead. The host sets the values and
/// invalidates.
/// </summary>
internal sealed class SessionStrip : Control
{
    private readonly Font _captionFont = new("Segoe UI", 7f, FontStyle.Bold);
    private readonly Font _valueFont = new("Segoe UI", 9.75f, FontStyle.Bold);

    public SessionStrip()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Font = new Font("Segoe UI", 8f, FontStyle.Bold);
        BackColor = SpikeBrand.Bg;
    }

    public string LeftCaption { get; set; } = "R";
    public string MiddleCaption { get; set; } = "CANDLE";
    public string RightCaption { get; set; } = "TRADES";
    public string LeftValueText { get; set; } = "—";
    public Color LeftValueColor { get; set; } = SpikeBrand.Text;
    public string CandleText { get; set; } = "—";
    public SessionCandleCue CandleCue { get; set; }
    /// <summary>The candle is inside its warn window: the middle value turns amber.</summary>
    public bool CandleDue { get; set; }
    public string DisciplineText { get; set; } = "—";
    /// <summary>The planned end is near: the right value turns amber.</summary>
    public bool TimeDue { get; set; }
    /// <summary>Signed out: paint the prompt to connect instead of the cells.</summary>
    public bool ConnectPrompt { get; set; }

    /// <summary>Set on each press, before the host's own MouseDown and click handlers run.</summary>
    public bool LastClickInCandleColumn { get; private set; }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        LastClickInCandleColumn = !ConnectPrompt && e.X >= Cell(1).X && e.X < Cell(2).X;
        base.OnMouseDown(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _captionFont.Dispose();
            _valueFont.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(SpikeBrand.Bg);
        // Card inset 8 px each side and 2 px top and bottom, like the ad below it.
        using (var card = TzChrome.Path(8, 2, Width - 17, Height - 5, 6))
        using (var fill = new SolidBrush(SpikeBrand.Panel))
            g.FillPath(fill, card);

        if (ConnectPrompt)
        {
            var all = new Rectangle(8, 2, Width - 16, Height - 4);
            TextRenderer.DrawText(g, "NOT CONNECTED", _captionFont, new Rectangle(all.X, all.Y + 3, all.Width, 12), SpikeBrand.Muted, Centre);
            TextRenderer.DrawText(g, "TAP TO ADD YOUR RULES", Font, new Rectangle(all.X, all.Y + 14, all.Width, 17), SpikeBrand.Accent, Centre);
            return;
        }

        var cells = new[] { Cell(0), Cell(1), Cell(2) };
        using (var seam = new Pen(Color.FromArgb(58, 74, 86)))
        {
            g.DrawLine(seam, cells[1].X, 9, cells[1].X, Height - 9);
            g.DrawLine(seam, cells[2].X, 9, cells[2].X, Height - 9);
        }

        DrawCaption(g, cells[0], LeftCaption);
        DrawCaption(g, cells[1], MiddleCaption);
        DrawCaption(g, cells[2], RightCaption);
        DrawValue(g, cells[0], LeftValueText, LeftValueColor);
        DrawValue(g, cells[2], DisciplineText, TimeDue ? SpikeBrand.Amber : SpikeBrand.Text);

        // The candle value sits beside its cue mark; the pair is centred in the cell.
        var ink = CandleDue ? SpikeBrand.Amber : SpikeBrand.Text;
        var text = TextRenderer.MeasureText(g, CandleText, _valueFont, Size.Empty, TextFormatFlags.NoPadding);
        int cue = CandleCue == SessionCandleCue.None ? 0 : 11;
        int x = cells[1].X + (cells[1].Width - text.Width - cue) / 2;
        if (cue > 0) DrawCue(g, new Rectangle(x, cells[1].Y + 17, 8, 12), CandleDue ? SpikeBrand.Amber : SpikeBrand.Muted);
        TextRenderer.DrawText(g, CandleText, _valueFont, new Rectangle(x + cue, cells[1].Y + 14, text.Width + 2, 18), ink,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    /// <summary>Thirds of the card: on 204 px the middle cell is x 70 to 133.</summary>
    private Rectangle Cell(int i)
    {
        int left = 8 + (Width - 16) * i / 3;
        return new Rectangle(left, 2, 8 + (Width - 16) * (i + 1) / 3 - left, Height - 4);
    }

    private const TextFormatFlags Centre = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis;

    private void DrawCaption(Graphics g, Rectangle cell, string caption) =>
        TextRenderer.DrawText(g, caption, _captionFont, new Rectangle(cell.X, cell.Y + 3, cell.Width, 11), SpikeBrand.Muted, Centre);

    private void DrawValue(Graphics g, Rectangle cell, string value, Color ink) =>
        TextRenderer.DrawText(g, value, _valueFont, new Rectangle(cell.X + 2, cell.Y + 14, cell.Width - 4, 18), ink, Centre);

    /// <summary>Set: a candle body with its wick. Paused: two bars.</summary>
    private void DrawCue(Graphics g, Rectangle box, Color ink)
    {
        using var brush = new SolidBrush(ink);
        using var pen = new Pen(ink, 1.2f);
        if (CandleCue == SessionCandleCue.Paused)
        {
            g.FillRectangle(brush, box.X, box.Y + 2, 3, box.Height - 4);
            g.FillRectangle(brush, box.X + 5, box.Y + 2, 3, box.Height - 4);
            return;
        }
        int mid = box.X + box.Width / 2;
        g.DrawLine(pen, mid, box.Y, mid, box.Bottom);
        g.FillRectangle(brush, box.X + 1, box.Y + 3, box.Width - 2, box.Height - 6);
    }
}

/// <summary>One line of warning or prompt under the session strip: Message on Fill in Ink.</summary>
internal sealed class AlertBanner : Control
{
    public AlertBanner()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Font = new Font("Segoe UI", 8f, FontStyle.Bold);
        BackColor = SpikeBrand.Bg;
    }

    public string Message { get; set; } = "";
    public Color Ink { get; set; } = SpikeBrand.Accent;
    public Color Fill { get; set; } = SpikeBrand.AccentWash;
    /// <summary>What a click does is the host's; these say which one it is.</summary>
    public bool OpensPhone { get; set; }
    public bool OpensSignIn { get; set; }
    public bool OpensReset { get; set; }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(SpikeBrand.Bg);
        var band = new Rectangle(8, 2, Width - 17, Height - 5);
        using (var path = TzChrome.Path(band.X, band.Y, band.Width, band.Height, 5))
        using (var fill = new SolidBrush(Fill))
            g.FillPath(fill, path);
        TextRenderer.DrawText(g, Message, Font, band, Ink,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
    }
}
