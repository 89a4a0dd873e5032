/*
 * Draws a 44-pixel update banner with a GET chip and, unless Forced, a LATER chip. OnPaint
 * computes the chip rectangles that the mouse handlers hit-test for hover and clicks, so the hit
 * areas follow the last paint. Before the first paint both rectangles are empty and no click
 * matches.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorlaLor.Companion;

internal sealed class UpdateBanner : Control
{
    private bool _hotGet;
    private bool _hotLater;
    private Rectangle _getRect;
    private Rectangle _laterRect;

    public UpdateBanner()
    {
        // Double-buffered user painting avoids flicker, and ResizeRedraw repaints on resize so the
        // chips stay anchored to the card's bottom.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Height = 44;
        Visible = false;
        Cursor = Cursors.Hand;
        Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
        BackColor = SpikeBrand.Bg;
    }

    public bool Forced { get; set; }
    public event EventHandler? GetClicked;
    public event EventHandler? LaterClicked;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var hotGet = _getRect.Contains(e.Location);
        var hotLater = _laterRect.Contains(e.Location);
        // Repaints only when a chip's hover state changes, not on every mouse move.
        if (hotGet != _hotGet || hotLater != _hotLater)
        {
            _hotGet = hotGet;
            _hotLater = hotLater;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hotGet = false;
        _hotLater = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            if (_getRect.Contains(e.Location)) GetClicked?.Invoke(this, EventArgs.Empty);
            else if (!Forced && _laterRect.Contains(e.Location)) LaterClicked?.Invoke(this, EventArgs.Empty);
        }
        base.OnMouseDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(SpikeBrand.Bg);

        var pad = 6;
        // The card is inset 6 px at the sides and 2 px at top and bottom, so a 300x44 banner gives
        // a card of (6, 2, 288, 40).
        var card = new Rectangle(pad, 2, Width - pad * 2, Height - 4);
        using (var path = TzChrome.Path(card.X, card.Y, card.Width, card.Height, 6))
        {
            // Forced changes the card fill and draws the outline and label in the danger color
            // instead of the accent color.
            using (var fill = new SolidBrush(Color.FromArgb(24, Forced ? 42 : 34, Forced ? 24 : 44)))
                g.FillPath(fill, path);
            using (var pen = new Pen(Forced ? SpikeBrand.Danger : SpikeBrand.Accent))
                g.DrawPath(pen, path);

            var label = Forced ? "UPDATE REQUIRED" : "UPDATE AVAILABLE";
            TextRenderer.DrawText(g, label, Font, new Rectangle(card.X + 6, card.Y + 4, card.Width - 12, 14),
                Forced ? SpikeBrand.Danger : SpikeBrand.Accent, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            var chipH = 16;
            // Chips sit 4 px above the card bottom, so with a card bottom of 42, chipY is 42 - 16
            // - 4 = 22.
            var chipY = card.Bottom - chipH - 4;
            var getW = 44;
            _getRect = new Rectangle(card.X + 6, chipY, getW, chipH);
            DrawChip(g, _getRect, "GET", _hotGet, primary: true);

            if (!Forced)
            {
                _laterRect = new Rectangle(_getRect.Right + 6, chipY, 48, chipH);
                DrawChip(g, _laterRect, "LATER", _hotLater, primary: false);
            }
            else
            {
                // An empty rectangle never contains a point, so hover and click tests cannot match
                // LATER while Forced.
                _laterRect = Rectangle.Empty;
            }
        }
    }

    private static void DrawChip(Graphics g, Rectangle rect, string label, bool hot, bool primary)
    {
        using var path = TzChrome.Path(rect.X, rect.Y, rect.Width, rect.Height, 4);
        // When hot, the primary chip is solid accent with OnAccent text; otherwise it is accent at
        // alpha 20. The secondary chip gets a hover fill or the background.
        var fill = primary ? (hot ? SpikeBrand.Accent : Color.FromArgb(20, SpikeBrand.Accent)) : (hot ? Color.FromArgb(34, 44, 52) : SpikeBrand.Bg);
        var fg = primary && hot ? SpikeBrand.OnAccent : SpikeBrand.Text;
        using (var fb = new SolidBrush(fill))
            g.FillPath(fb, path);
        // A font is created for each chip and disposed after drawing.
        using var font = new Font("Segoe UI", 7f, FontStyle.Bold);
        TextRenderer.DrawText(g, label, font, rect, fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
