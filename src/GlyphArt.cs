/*
 * Draws small line-art icons into a caller-supplied rectangle in a single colour. Draw is the only
 * public entry point. It switches Graphics to antialiasing, builds one round-capped pen and one
 * solid brush from the colour, and picks the strokes by GlyphIcon value. Most cases draw directly
 * from the box edges with that pen and brush, while Pen and Undo hand off to private helpers. Pen
 * and Pin draw in a saved, transformed space and restore it, so the caller's transform is
 * unchanged afterwards. An icon value with no matching case draws nothing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace LorlaLor.Companion;

// Line-art "glyphs" — hairline strokes drawn in the colour passed in.
// Used by the drawing toolbar (desktop overlay) and the title bar / edge-FAB glyphs.
static class GlyphArt
{
    // Pen, drawn via a world transform so the same strokes render at any size.
    private static void DrawPen(Graphics g, Color color, int x, int y, int w, int h)
    {
        // Save captures the caller's transform so Restore at the end can undo the translate, scale
        // and rotate below.
        var state = g.Save();
        g.TranslateTransform(x + w / 2f, y + h / 2f);
        // The pen is designed on a 16-unit grid centred on the origin, so the shorter box side
        // sets the scale. For example, a 24x20 box gives a scale of 1.25.
        float scale = Math.Min(w, h) / 16f;
        g.ScaleTransform(scale, scale);
        // The pen is tilted 36 degrees anticlockwise about the box centre. All the coordinates
        // below are in the unrotated grid.
        g.RotateTransform(-36f);
        // The width 1.35 is in grid units, so it thickens with the box; at scale 1.25 it is about
        // 1.7 pixels.
        using (var stroke = new Pen(color, 1.35f) { StartCap = LineCap.Flat, EndCap = LineCap.Flat, LineJoin = LineJoin.Miter, MiterLimit = 2.2f })
        {
            // The cap is a half circle of diameter 3.1 centred at (0, -6.15), drawn from 180 to
            // 360 degrees over the top, so its ends meet the two short side lines that follow.
            g.DrawArc(stroke, -1.55f, -7.7f, 3.1f, 3.1f, 180f, 180f);
            g.DrawLine(stroke, -1.55f, -6.15f, -1.55f, -4.7f);
            g.DrawLine(stroke, 1.55f, -6.15f, 1.55f, -4.7f);
            // This closes the cap at y -4.7, leaving an open band up to the body's top edge at y
            // -2.55.
            g.DrawLine(stroke, -1.55f, -4.7f, 1.55f, -4.7f);
            g.DrawLine(stroke, -1.55f, -2.55f, 1.55f, -2.55f);
            g.DrawLine(stroke, -1.55f, -2.55f, -1.55f, 1.7f);
            g.DrawLine(stroke, 1.55f, -2.55f, 1.55f, 1.7f);
            g.DrawLine(stroke, -1.55f, 1.7f, 1.55f, 1.7f);
            // Both cone edges run from the body's bottom corners to the point at y 7.55.
            g.DrawLine(stroke, -1.55f, 1.7f, 0f, 7.55f);
            g.DrawLine(stroke, 1.55f, 1.7f, 0f, 7.55f);

            // This is the cone's half-width at y 5.15: 1.55 × (7.55 − 5.15) / (7.55 − 1.7) = 1.55
            // × 2.4 / 5.85 ≈ 0.6359, so the cross line ends exactly on both edges.
            float tipHalfWidth = 0.6358974f;
            g.DrawLine(stroke, -tipHalfWidth, 5.15f, tipHalfWidth, 5.15f);
            g.Restore(state);
        }
    }

    // UNDO: an arc with a ↻-style arrowhead at its open (text-start) end
    private static void DrawUndo(Graphics g, Pen pen, Brush brush, int x, int y, int w, int h)
    {
        // Only the colour of the shared pen is used, with a thicker stroke; this local pen is
        // disposed here, while Draw keeps ownership of the passed pen and brush.
        using var p = new Pen(pen.Color, 1.7f)
        {
            StartCap = LineCap.Round,
            EndCap   = LineCap.Round
        };
        // start and end are fixed offsets from the box's top-left corner, so only the curve's
        // middle control points follow w and h.
        var start = new PointF(x + 6.4f, y + 4.4f);
        var end   = new PointF(x + 1.4f, y + 4.8f);
        // For a 16x16 box the curve runs from (x+6.0, y+4.4) through controls at (x+14, y+2.2) and
        // (x+14, y+13.8) to (x+5.2, y+12.4), bulging right.
        g.DrawBezier(p,
            new PointF(start.X - 0.4f, start.Y),
            new PointF(x + w - 2f, y + 2.2f),
            new PointF(x + w - 2f, y + h - 2.2f),
            new PointF(x + 5.2f, y + h - 3.6f));
        // The arrowhead points left to end, with its base upright at start.X + 0.4, from 3.5 above
        // start.Y to 3.3 below it.
        g.FillPolygon(brush, new[]
        {
            end,
            new PointF(start.X + 0.4f, start.Y - 3.5f),
            new PointF(start.X + 0.4f, start.Y + 3.3f)
        });
    }

    public static void Draw(Graphics g, GlyphIcon icon, Rectangle box, Color color)
    {
        // The mode is set on the caller's Graphics and is not reset afterwards.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The using blocks dispose the shared pen and brush on every early return inside the
        // switch.
        using (var pen = new Pen(color, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
        using (var brush = new SolidBrush(color))
        {
            int bx = box.X, by = box.Y, bw = box.Width, bh = box.Height;
            switch (icon)
            {
                case GlyphIcon.Pen:
                    // Pen ignores the shared pen and builds its own stroke scaled to the box.
                    DrawPen(g, color, bx, by, bw, bh);
                    return;
                case GlyphIcon.Line:
                    g.DrawLine(pen, bx + 2, by + bh - 3, bx + bw - 3, by + 2);
                    return;
                case GlyphIcon.Arrow:
                    g.DrawLine(pen, bx + 2, by + bh - 3, bx + bw - 3, by + 3);
                    // The two 5-pixel strokes along the top and right edges form the head at the
                    // shaft's upper-right end.
                    g.DrawLine(pen, bx + bw - 3, by + 3, bx + bw - 8, by + 3);
                    g.DrawLine(pen, bx + bw - 3, by + 3, bx + bw - 3, by + 8);
                    return;
                case GlyphIcon.Box:
                    // A width of bw - 5 puts the right edge at bx + bw - 3, the same inset the
                    // line glyphs use.
                    g.DrawRectangle(pen, bx + 2, by + 2, bw - 5, bh - 5);
                    return;
                case GlyphIcon.Highlight:
                    // Alpha 150 of 255 gives a translucent band inset 5 pixels top and bottom,
                    // underlined at the bottom.
                    using (var wash = new SolidBrush(Color.FromArgb(150, color)))
                        g.FillRectangle(wash, bx + 2, by + 5, bw - 4, bh - 10);
                    g.DrawLine(pen, bx + 2, by + bh - 3, bx + bw - 3, by + bh - 3);
                    return;
                case GlyphIcon.Text:
                    // The font is created and disposed per call, and the letter sits at a fixed
                    // offset, so it does not scale with the box.
                    using (var font = new Font("Segoe UI", 9.0f, FontStyle.Bold))
                        g.DrawString("T", font, brush, bx + 3, by);
                    return;
                case GlyphIcon.Undo:
                    DrawUndo(g, pen, brush, bx, by, bw, bh);
                    return;
                case GlyphIcon.Copy:
                    // Two equal rectangles offset 3 pixels diagonally.
                    g.DrawRectangle(pen, bx + 5, by + 2, bw - 8, bh - 8);
                    g.DrawRectangle(pen, bx + 2, by + 5, bw - 8, bh - 8);
                    return;
                case GlyphIcon.Save:
                    g.DrawRectangle(pen, bx + 2, by + 2, bw - 5, bh - 5);
                    g.DrawLine(pen, bx + 4, by + 2, bx + 4, by + 6);
                    g.DrawLine(pen, bx + bw - 5, by + 2, bx + bw - 5, by + 6);
                    g.DrawLine(pen, bx + 4, by + 6, bx + bw - 5, by + 6);
                    // Math.Max keeps the label bar at least 3 pixels wide; a 16-pixel box gives 5.
                    g.FillRectangle(brush, bx + 5, by + bh - 7, Math.Max(3, bw - 11), 3);
                    return;
                case GlyphIcon.ToSession:
                    // send arrow: a right bracket with an arrow leaving it
                    g.DrawLines(pen, new[]
                    {
                        new Point(bx + bw - 4, by + 3), new Point(bx + bw - 2, by + 3),
                        new Point(bx + bw - 2, by + bh - 3), new Point(bx + bw - 4, by + bh - 3)
                    });
                    // The shaft stops at bx + bw - 6, where the two head strokes meet it from 3
                    // pixels back.
                    int midY = by + bh / 2;
                    g.DrawLine(pen, bx + 2, midY, bx + bw - 6, midY);
                    g.DrawLine(pen, bx + bw - 9, midY - 3, bx + bw - 6, midY);
                    g.DrawLine(pen, bx + bw - 9, midY + 3, bx + bw - 6, midY);
                    return;
                case GlyphIcon.Close:
                {
                    // The inset is a quarter of the shorter side, clamped to 2..4: a 10-pixel box
                    // gives 2, 12 gives 3, 24 gives 6, clamped to 4.
                    int inset = Math.Max(2, Math.Min(4, Math.Min(bw, bh) / 4));
                    g.DrawLine(pen, bx + inset, by + inset, bx + bw - inset, by + bh - inset);
                    g.DrawLine(pen, bx + bw - inset, by + inset, bx + inset, by + bh - inset);
                    return;
                }
                case GlyphIcon.Minimize:
                    g.DrawLine(pen, bx + 3, by + bh - 5, bx + bw - 3, by + bh - 5);
                    return;
                case GlyphIcon.Setup:
                    // chart glyph: framed panel with a tick chart
                    g.DrawRectangle(pen, bx + 2, by + 3, bw - 6, bh - 7);
                    // Both chart strokes meet at a peak at the horizontal middle, 7 pixels below
                    // the top.
                    g.DrawLine(pen, bx + 4, by + bh - 7, bx + bw / 2, by + 7);
                    g.DrawLine(pen, bx + bw / 2, by + 7, bx + bw - 6, by + bh - 7);
                    return;
                case GlyphIcon.Snip:
                    using (var snip = new Pen(color, 2.0f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    {
                        // The arm is a third of the shorter side, at least 4: an 18-pixel box
                        // gives 6, so each of the four corner brackets has 6-pixel legs.
                        int arm = Math.Max(4, Math.Min(bw, bh) / 3);
                        g.DrawLines(snip, new[] { new Point(bx + 1, by + 1 + arm), new Point(bx + 1, by + 1), new Point(bx + 1 + arm, by + 1) });
                        g.DrawLines(snip, new[] { new Point(bx + bw - 2 - arm, by + 1), new Point(bx + bw - 2, by + 1), new Point(bx + bw - 2, by + 1 + arm) });
                        g.DrawLines(snip, new[] { new Point(bx + 1, by + bh - 2 - arm), new Point(bx + 1, by + bh - 2), new Point(bx + 1 + arm, by + bh - 2) });
                        g.DrawLines(snip, new[] { new Point(bx + bw - 2 - arm, by + bh - 2), new Point(bx + bw - 2, by + bh - 2), new Point(bx + bw - 2, by + bh - 2 - arm) });
                    }
                    return;
                case GlyphIcon.Chevron:
                    // The two strokes meet at the bottom middle, forming a downward-pointing
                    // chevron.
                    g.DrawLine(pen, bx + 3, by + 5, bx + bw / 2, by + bh - 4);
                    g.DrawLine(pen, bx + bw - 3, by + 5, bx + bw / 2, by + bh - 4);
                    return;
                case GlyphIcon.Primer:
                    g.DrawEllipse(pen, bx + 2, by + 2, bw - 5, bh - 5);
                    // The triangle's left edge is fixed at bx + 7 and its tip is 4 pixels from the
                    // right edge.
                    g.FillPolygon(brush, new[]
                    {
                        new Point(bx + 7, by + 5),
                        new Point(bx + 7, by + bh - 5),
                        new Point(bx + bw - 4, by + bh / 2)
                    });
                    return;
                case GlyphIcon.Minus:
                    g.DrawLine(pen, bx + 4, by + bh / 2, bx + bw - 4, by + bh / 2);
                    return;
                case GlyphIcon.Plus:
                    g.DrawLine(pen, bx + 4, by + bh / 2, bx + bw - 4, by + bh / 2);
                    g.DrawLine(pen, bx + bw / 2, by + 4, bx + bw / 2, by + bh - 4);
                    return;
                case GlyphIcon.Pin:
                    // a drawing pin, angled: round head + pointed needle, both anchored
                    // to the centre so the tilt survives any size
                    {
                        // The anchor sits slightly left of and above the centre, so the head leans
                        // up and left after rotation.
                        float cx = bx + bw * 0.48f, cy = by + bh * 0.42f;
                        // The pin is drawn in a translated and rotated space. Restore afterwards
                        // returns to whatever transform the caller had set.
                        var state = g.Save();
                        g.TranslateTransform(cx, cy);
                        g.RotateTransform(-28f);
                        // The fills build the pin top to bottom: a flat cap bar, a tapered body,
                        // then a needle ending at y 8.2.
                        g.FillRectangle(brush, -3.2f, -7.2f, 6.4f, 2.2f);
                        g.FillPolygon(brush, new PointF[]
                        {
                            new(-1.4f, -5.2f), new(1.4f, -5.2f), new(2.6f, -1.2f),
                            new(3.6f, 2.4f), new(-3.6f, 2.4f), new(-2.6f, -1.2f)
                        });
                        g.FillPolygon(brush, new PointF[] { new(-0.7f, 2.2f), new(0.7f, 2.2f), new(0f, 8.2f) });
                        g.Restore(state);
                    }
                    return;
                case GlyphIcon.Lock:
                {
                    // closed padlock
                    int px = bx + 2, py = by + 2, pw = bw - 4, ph = bh - 4;
                    // The shackle fills the top half of the inner area, at least 4 pixels each
                    // way, and the arc from 200 to 340 degrees curves over its top.
                    var shackle = new Rectangle(px + 2, py, Math.Max(4, pw - 4), Math.Max(4, ph / 2));
                    g.DrawArc(pen, shackle, 200f, 140f);
                    var body = new Rectangle(px, py + ph / 2 - 1, pw, Math.Max(5, ph / 2 + 1));
                    g.FillRectangle(brush, body);
                    // keyhole punched out of the body via the panel colour
                    float keyholeRadius = Math.Max(1.5f, pw * 0.16f);
                    using (var hole = new SolidBrush(SpikeBrand.Panel))
                        g.FillEllipse(hole, px + pw / 2f - keyholeRadius, py + ph * 0.62f - keyholeRadius, keyholeRadius * 2f, keyholeRadius * 2f);
                    return;
                }
                case GlyphIcon.Settings:
                {
                    // outlined cog
                    float cx = bx + bw / 2f, cy = by + bh / 2f;
                    // For a 20-pixel box the hub radius is 4.4 and the teeth are 3.2 long.
                    float r = Math.Min(bw, bh) * 0.22f;          // hub
                    g.DrawEllipse(pen, cx - r, cy - r, r * 2f, r * 2f);
                    float rt = Math.Min(bw, bh) * 0.16f;          // tooth length
                    // Six teeth sit 60 degrees apart, each starting 0.6 outside the hub outline,
                    // so they don't overlap its stroke.
                    for (int i = 0; i < 6; i++)
                    {
                        double a = i * Math.PI / 3.0;
                        float x0 = cx + (float)(Math.Cos(a) * (r + 0.6f)), y0 = cy + (float)(Math.Sin(a) * (r + 0.6f));
                        float x1 = cx + (float)(Math.Cos(a) * (r + rt)),   y1 = cy + (float)(Math.Sin(a) * (r + rt));
                        g.DrawLine(pen, x0, y0, x1, y1);
                    }
                    return;
                }
                case GlyphIcon.Journal:
                {
                    // three ascending bars
                    int ix = bx + 2, iy = by + 2, iw = Math.Max(6, bw - 4), ih = Math.Max(6, bh - 4);
                    // For bw 20: iw is 16, gap 1.92 and barW (16 − 3.84) / 3 ≈ 4.05, so the bars
                    // start at about ix, ix+5.97 and ix+11.95.
                    float gap = Math.Max(1.5f, iw * 0.12f);
                    float barW = Math.Max(2f, (iw - gap * 2f) / 3f);
                    void Bar(int index, float heightFrac)
                    {
                        float hPx = Math.Max(2f, ih * heightFrac);
                        float x = ix + index * (barW + gap);
                        // Each bar is bottom-aligned: its top is the inner height minus its own
                        // height below iy.
                        float y = iy + (ih - hPx);
                        g.FillRectangle(brush, x, y, barW, hPx);
                    }
                    Bar(0, 0.45f);
                    Bar(1, 0.72f);
                    Bar(2, 1.0f);
                    return;
                }
            }
        }
    }
}
