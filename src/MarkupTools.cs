using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace LorlaLor.Companion;

/// <summary>The shared ink: one preset color and thickness applies to the active tool.</summary>
internal sealed class MarkupStyle
{
    public static Color[] Presets => new[]
    {
        Color.White,
        SpikeBrand.Secondary,
        SpikeBrand.Accent,
        Color.FromArgb(0xFF, 0x2D, 0x2D),
        Color.FromArgb(0x2E, 0xCC, 0x71),
        Color.FromArgb(0xFF, 0xE1, 0x4D),
    };

    /// <summary>Which preset is inked next (highlights take its hue at <see cref="HighlightAlpha"/>).</summary>
    public Color Color { get; set; } = Color.White;
    /// <summary>Pen, line/arrow, and rect-border weight in source pixels.</summary>
    public float Stroke { get; set; } = 3f;
    /// <summary>Text size in source pixels.</summary>
    public float TextSize { get; set; } = 28f;
    /// <summary>Highlighter washes; low so chart detail shows through.</summary>
    public int HighlightAlpha { get; set; } = 110;

    /// <summary>Scales the on-screen-relative defaults to the image being annotated.</summary>
    public void FitToImage(int imageWidth)
    {
        // A 1920-pixel-wide image gives a stroke of about 5.05 and text of about 73.8, clamped to
        // 42; images narrower than 760 pixels get the 2-pixel minimum stroke.
        Stroke = Math.Clamp(imageWidth / 380f, 2f, 10f);
        TextSize = Math.Clamp(imageWidth / 26f, 16f, 42f);
    }

    /// <summary>Keyboard thickness/size/opacity nudge for the active tool.</summary>
    public void Nudge(MarkupTool tool, int direction)
    {
        switch (tool)
        {
            case MarkupTool.Highlight:
                // Each step moves alpha by 18 within 28 to 220, so the default 110 reaches the
                // ceiling after 6 steps up.
                HighlightAlpha = Math.Clamp(HighlightAlpha + direction * 18, 28, 220);
                break;
            case MarkupTool.Text:
                TextSize = Math.Clamp(TextSize + direction * 2f, 12f, 96f);
                break;
            default:
                // Stroke moves one pixel per step, so a fitted fractional width such as 5.05 stays
                // fractional and Readout rounds it for display.
                Stroke = Math.Clamp(Stroke + direction, 1f, 32f);
                break;
        }
    }

    /// <summary>Human-readable current value for the active tool's control.</summary>
    public string Readout(MarkupTool tool) => tool switch
    {
        MarkupTool.Highlight => $"{HighlightAlpha}",
        MarkupTool.Text => $"{(int)TextSize}",
        _ => $"{(int)Math.Round(Stroke)}px",
    };

    /// <summary>Stamps the current ink onto a freshly created/edited mark.</summary>
    public void Stamp(Mark mark)
    {
        switch (mark)
        {
            case HighlightMark h:
                // A highlight carries its alpha both in Weight and in the color's alpha channel,
                // and both are set here so they agree.
                h.Weight = HighlightAlpha;
                h.Color = Color.FromArgb(
                    HighlightAlpha, Color.R, Color.G, Color.B);
                break;
            case TextMark t:
                t.Weight = TextSize;
                t.Color = Color;
                break;
            default:
                mark.Weight = Stroke;
                mark.Color = Color;
                break;
        }
    }
}

/// <summary>
/// Remembers the last ink the user chose, across screenshots and app restarts. Only a
/// deliberate color/stroke/size/opacity choice is stored; a fresh install has no file
/// and falls back to <see cref="MarkupStyle"/>'s readable white.
/// </summary>
internal static class MarkupMemory
{
    private static string Path => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "LorlaLor", "Companion", "markup.json");

    /// <summary>Loads the remembered ink into <paramref name="style"/>; false when fresh.</summary>
    public static bool Apply(MarkupStyle style)
    {
        try
        {
            if (!File.Exists(Path))
            {
                return false;
            }

            var saved = System.Text.Json.JsonSerializer
                .Deserialize<Saved>(File.ReadAllText(Path));
            // A file without SavedOnce set, or one whose JSON is "null", counts as fresh and
            // leaves the style untouched.
            if (saved is not { SavedOnce: true })
            {
                return false;
            }

            // Alpha is forced opaque so a stored color can never make stroke or text ink
            // translucent; only highlights apply HighlightAlpha.
            style.Color = Color.FromArgb(saved.ColorArgb | unchecked((int)0xFF000000));
            // These clamps match the ranges in MarkupStyle.Nudge, so an edited file cannot restore
            // values the keys could not reach.
            style.Stroke = Math.Clamp(saved.Stroke, 1f, 32f);
            style.TextSize = Math.Clamp(saved.TextSize, 12f, 96f);
            style.HighlightAlpha = Math.Clamp(saved.HighlightAlpha, 28, 220);
            return true;
        }
        catch (Exception ex) when (ex is IOException
            or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Persists the current ink so the next screenshot opens looking the same.</summary>
    public static void Save(MarkupStyle style)
    {
        try
        {
            var dir = System.IO.Path.GetDirectoryName(Path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var saved = new Saved
            {
                SavedOnce = true,
                ColorArgb = style.Color.ToArgb(),
                Stroke = style.Stroke,
                TextSize = style.TextSize,
                HighlightAlpha = style.HighlightAlpha,
            };
            File.WriteAllText(Path, System.Text.Json.JsonSerializer.Serialize(saved));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best-effort: a read-only profile just doesn't remember; the markup stays.
        }
    }

    private sealed class Saved
    {
        public bool SavedOnce { get; set; }
        public int ColorArgb { get; set; }
        public float Stroke { get; set; }
        public float TextSize { get; set; }
        public int HighlightAlpha { get; set; }
    }
}

/// <summary>One placed annotation. Geometry is in source-image pixel space.</summary>
internal abstract class Mark
{
    public Color Color { get; set; } = Color.White;
    /// <summary>Stroke width for ink, text scale for text, alpha for highlights.</summary>
    public float Weight { get; set; } = 3f;

    public abstract MarkupTool Tool { get; }

    /// <summary>Draws in source-pixel coordinates; the caller owns the transform.</summary>
    public abstract void Draw(Graphics g);
}

/// <summary>Freehand stroke: consecutive samples joined by round joins and caps.</summary>
internal sealed class PenMark : Mark
{
    public List<PointF> Points { get; } = new();

    public override MarkupTool Tool => MarkupTool.Pen;

    public override void Draw(Graphics g)
    {
        if (Points.Count < 2)
        {
            return;
        }

        using var pen = InkPen(Color, Weight);
        g.DrawLines(pen, Points.ToArray());
    }

    /// <summary>
    /// The one ink pen the stroke tools draw with, so a line, a pen stroke, and a
    /// rectangle of the same stroke read as the same weight. Round joins and caps avoid
    /// hard corners and square stubs where segments meet.
    /// </summary>
    internal static Pen InkPen(Color color, float stroke) => new(color, Math.Max(1f, stroke))
    {
        StartCap = LineCap.Round,
        EndCap = LineCap.Round,
        LineJoin = LineJoin.Round,
    };
}

/// <summary>A straight segment between two drag points.</summary>
internal class LineMark : Mark
{
    public PointF Start { get; set; }
    public PointF End { get; set; }

    public override MarkupTool Tool => MarkupTool.Line;

    public override void Draw(Graphics g)
    {
        using var pen = PenMark.InkPen(Color, Weight);
        g.DrawLine(pen, Start, End);
    }
}

/// <summary>A segment ending in a filled head. The shaft stops short of the tip so a
/// thick stroke's round cap never pokes an overshoot beyond the arrowhead.</summary>
internal sealed class ArrowMark : LineMark
{
    public override MarkupTool Tool => MarkupTool.Arrow;

    public override void Draw(Graphics g)
    {
        var dx = End.X - Start.X;
        var dy = End.Y - Start.Y;
        var length = MathF.Sqrt((dx * dx) + (dy * dy));
        // An arrow under one pixel long has no direction and is not drawn, which also avoids
        // dividing by zero.
        if (length < 1f)
        {
            return;
        }

        var ux = dx / length;
        var uy = dy / length;
        var stroke = Math.Max(1f, Weight);
        // The head is 3.4 times the stroke with a 12-pixel minimum, but never more than 72% of the
        // length; for example, stroke 3 on a 100-pixel arrow gives a 12-pixel head and about
        // 5.04-pixel wings.
        var head = Math.Min(Math.Max(stroke * 3.4f, 12f), length * 0.72f);
        var wing = Math.Max(stroke * 1.15f, head * 0.42f);
        var tip = End;
        var baseCenter = new PointF(End.X - (ux * head), End.Y - (uy * head));
        var left = new PointF(baseCenter.X - (uy * wing), baseCenter.Y + (ux * wing));
        var right = new PointF(baseCenter.X + (uy * wing), baseCenter.Y - (ux * wing));
        // The flat-capped shaft runs past the head's base by up to one stroke width, or 45% of the
        // head if that is smaller, so no gap shows between shaft and head.
        var shaftEnd = new PointF(
            baseCenter.X + (ux * Math.Min(stroke, head * 0.45f)),
            baseCenter.Y + (uy * Math.Min(stroke, head * 0.45f)));

        using (var shaft = new Pen(Color, stroke)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Flat,
            LineJoin = LineJoin.Round,
        })
        {
            g.DrawLine(shaft, Start, shaftEnd);
        }

        using var fill = new SolidBrush(Color);
        g.FillPolygon(fill, new[] { tip, left, right });
    }
}

/// <summary>An unfilled rectangle stroked at <see cref="Mark.Weight"/>.</summary>
internal sealed class RectMark : Mark
{
    public RectangleF Bounds { get; set; }

    public override MarkupTool Tool => MarkupTool.Rect;

    public override void Draw(Graphics g)
    {
        // A rectangle with a negative width or height is skipped as well, so callers must pass
        // normalized bounds.
        if (Bounds.Width < 1f || Bounds.Height < 1f)
        {
            return;
        }

        using var pen = PenMark.InkPen(Color, Weight);
        g.DrawRectangle(pen, Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height);
    }
}

/// <summary>
/// A translucent rectangle that tints the pixels beneath it without hiding them.
/// New washes default to amber at alpha 110; <c>Weight</c> carries the current
/// alpha for the shared nudge path.
/// </summary>
internal sealed class HighlightMark : Mark
{
    public RectangleF Bounds { get; set; }

    public HighlightMark()
    {
        Weight = 110f;
        Color = Color.FromArgb(110, 0xFF, 0xE1, 0x46);
    }

    public override MarkupTool Tool => MarkupTool.Highlight;

    public override void Draw(Graphics g)
    {
        if (Bounds.Width < 1f || Bounds.Height < 1f)
        {
            return;
        }

        using var fill = new SolidBrush(Color);
        g.FillRectangle(fill, Bounds);
    }
}

/// <summary>
/// Text anchored at its top-left origin. While <see cref="Caret"/> is set (the mark
/// is being typed) a caret is drawn after the last line.
/// </summary>
internal sealed class TextMark : Mark
{
    public string Text { get; set; } = "";
    public PointF Origin { get; set; }
    public bool Caret { get; set; }

    public TextMark()
    {
        Weight = 28f;
    }

    /// <summary>
    /// The laid-out text rectangle in the same source pixels <see cref="Origin"/>
    /// lives in, measured with <see cref="TextRenderer"/> as the text is drawn.
    /// Blank text still returns a glyph-height rect at the origin.
    /// </summary>
    public RectangleF MeasureBounds()
    {
        // The weight is rounded to a whole pixel size of at least 11, and Draw uses the same rule
        // so the measured bounds match the drawn glyphs.
        var size = Math.Max(11, (int)Math.Round(Weight));
        using var font = TzFonts.Pixel(size);
        if (string.IsNullOrEmpty(Text))
        {
            // A blank mark gets a 12-pixel-wide, font-size-tall box so an empty text mark can
            // still be hit and its caret has somewhere to go.
            return new RectangleF(Origin.X, Origin.Y, 12f, size);
        }

        var lines = SplitLines(Text);
        var leading = LineHeight(font);
        var width = 12;
        foreach (var line in lines)
        {
            // Empty lines add no width but still count in the height below.
            if (line.Length == 0)
            {
                continue;
            }

            var measured = TextRenderer.MeasureText(
                line,
                font,
                new Size(4096, leading * 2),
                LayoutFlags);
            width = Math.Max(width, measured.Width);
        }

        return new RectangleF(
            Origin.X,
            Origin.Y,
            width,
            Math.Max(size, leading * Math.Max(1, lines.Length)));
    }

    public override MarkupTool Tool => MarkupTool.Text;

    /// <summary>Top-left aligned, unpadded, honoring the graphics clip and transform.</summary>
    public const TextFormatFlags LayoutFlags =
        TextFormatFlags.NoPadding
        | TextFormatFlags.NoPrefix
        | TextFormatFlags.PreserveGraphicsClipping
        | TextFormatFlags.PreserveGraphicsTranslateTransform;

    public override void Draw(Graphics g)
    {
        if (string.IsNullOrEmpty(Text) && !Caret)
        {
            return;
        }

        using var font = TzFonts.Pixel(Math.Max(11, (int)Math.Round(Weight)));
        // TextRenderer takes integer points, so the origin is rounded here and every line and the
        // caret use this rounded point.
        var origin = new Point((int)Math.Round(Origin.X), (int)Math.Round(Origin.Y));

        // Glyphs go through TextRenderer's top-aligned text model so the origin is the
        // top-left corner, the same point the bounds and the caret reason about.
        var lines = SplitLines(Text ?? "");
        var leading = LineHeight(g, font);
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            if (line.Length == 0)
            {
                continue;
            }

            TextRenderer.DrawText(
                g,
                line,
                font,
                new Point(origin.X, origin.Y + (leading * i)),
                Color,
                LayoutFlags);
        }

        if (!Caret)
        {
            return;
        }

        var last = lines.Length == 0 ? "" : lines[^1];
        var lastWidth = last.Length == 0
            ? Size.Empty
            : TextRenderer.MeasureText(
                g,
                last,
                font,
                new Size(4096, leading * 2),
                LayoutFlags);
        var x = origin.X + lastWidth.Width;
        // The caret sits on the last line, even when that line is empty after a trailing newline.
        var yTop = origin.Y + (leading * Math.Max(0, lines.Length - 1));
        using var caret = new Pen(Color, 1f);
        g.DrawLine(caret, x, yTop + 1, x, yTop + Math.Max(2, leading - 2));
    }

    private static string[] SplitLines(string text)
        => text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

    /// <summary>
    /// The one leading both measuring and drawing share: every line advances by this
    /// much, so caret position, the ink's bottom edge, and the bounds stay on what
    /// TextRenderer actually drew.
    /// </summary>
    private static int LineHeight(Font font)
        => Math.Max(
            font.Height,
            TextRenderer.MeasureText("Mg", font, new Size(64, 128), LayoutFlags).Height);

    /// <inheritdoc cref="LineHeight(System.Drawing.Font)"/>
    private static int LineHeight(Graphics g, Font font)
        => Math.Max(
            font.Height,
            TextRenderer.MeasureText(g, "Mg", font, new Size(64, 128), LayoutFlags).Height);
}

/// <summary>Paints a whole mark stack in order — one draw algorithm for every consumer.</summary>
internal static class MarkRenderer
{
    public static void DrawAll(Graphics g, IEnumerable<Mark> marks)
    {
        // Anti-aliased, high-quality rendering for every consumer of the mark stack.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.CompositingQuality = CompositingQuality.HighQuality;
        // SourceOver blends translucent highlights over the pixels beneath; SourceCopy would
        // replace those pixels with the wash.
        g.CompositingMode = CompositingMode.SourceOver;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        foreach (var mark in marks)
        {
            mark.Draw(g);
        }
    }

    /// <summary>Flattens the marks onto a copy of the source: source pixels first, marks over them.</summary>
    public static Bitmap Render(Bitmap source, IReadOnlyList<Mark> marks)
    {
        // The output is always 32-bit ARGB whatever the source format, so translucent marks blend
        // instead of being dropped.
        var output = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(output);
        // Source pixels must be drawn before the marks so that highlights tint the image rather
        // than being painted over.
        g.DrawImage(source, 0, 0);
        DrawAll(g, marks);
        return output;
    }
}
