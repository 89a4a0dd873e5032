/*
 * Borderless onboarding walkthrough that shows one entry of the fixed Steps table at a time, with
 * a drawn mark, kicker, title, body and a row of pips. _step is the only state. Next and Back move
 * it within bounds and call ApplyStep, which updates the buttons and asks for a repaint, and
 * OnPaint draws everything from _step. Next on the last step closes the form, and so does Escape.
 * ProcessCmdKey takes the arrow, Enter and Escape keys before the buttons see them.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorlaLor.Companion;

/// <summary>Walkthrough — pips + one short step at a time.</summary>
internal sealed class HowItWorksForm : Form
{
    /// <summary>
    /// Order matters here: DrawMark picks its picture by index, with index 3 and beyond sharing the
    /// last picture, and the last index turns NEXT into GOT IT.
    /// </summary>
    private static readonly Step[] Steps =
    {
        new(
            "DAY 0",
            "Seven days on the chart",
            "This week installs the system where you trade — not in another app. Dock Companion, then run the loop."),
        new(
            "CHART",
            "Open your chart",
            "Companion stays in view after install. Open your trading platform - it meets you on the chart, then only shows when charts are open."),
        new(
            "ZONE",
            "Audio when tilt hits",
            "Trade in the Zone plays beats and Reset on the desk. Free week unlocks the starter set — Zen keeps the library."),
        new(
            "SHOTS",
            "Before and after go home",
            "Chart shots land in the journal with your trade. Pin a rules reminder on the strategy when you need it."),
    };

    private readonly Font _kicker;
    private readonly Font _title;
    private readonly Font _body;
    private readonly BrandButton _back;
    private readonly BrandButton _next;
    /// <summary>
    /// Index into Steps, kept between 0 and Steps.Length - 1 by Next and Back.
    /// </summary>
    private int _step;

    public HowItWorksForm()
    {
        _kicker = new Font(TzFonts.R.FontFamily, 8f, FontStyle.Regular, GraphicsUnit.Point);
        _title = new Font("Segoe UI", 18f, FontStyle.Bold, GraphicsUnit.Point);
        _body = new Font("Segoe UI", 10.5f, FontStyle.Regular, GraphicsUnit.Point);

        Text = "How it works";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        TopMost = true;
        ClientSize = new Size(440, 340);
        BackColor = SpikeBrand.Bg;
        ForeColor = SpikeBrand.Text;
        KeyPreview = true;
        DoubleBuffered = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);

        _back = new BrandButton("BACK", false) { Bounds = new Rectangle(28, 284, 140, 34) };
        _next = new BrandButton("NEXT", true) { Bounds = new Rectangle(272, 284, 140, 34) };
        _back.Click += (_, _) => Back();
        _next.Click += (_, _) => Next();
        Controls.Add(_back);
        Controls.Add(_next);

        // Called once here so the BACK button starts hidden and the label is correct before the
        // first paint.
        ApplyStep();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _kicker.Dispose();
            _title.Dispose();
            _body.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        using var path = TzChrome.Path(0, 0, Width, Height, 12);
        // The clip region is built from the size at handle creation and is not rebuilt anywhere
        // else in this class.
        Region = new Region(path);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape)
        {
            Close();
            return true;
        }
        // Enter and Right both advance, so Enter on the last step closes the form just as GOT IT
        // does.
        if (keyData is Keys.Enter or Keys.Right)
        {
            Next();
            return true;
        }
        if (keyData == Keys.Left)
        {
            Back();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(SpikeBrand.Bg);
        // The 1.2 px rim is inset so it stays inside the 12 px rounded region.
        using (var rim = TzChrome.Path(1, 1, Width - 3, Height - 3, 12))
        using (var pen = new Pen(SpikeBrand.Accent, 1.2f))
            g.DrawPath(pen, rim);

        var step = Steps[_step];
        DrawMark(g, new Rectangle(28, 28, 72, 72), _step);

        TextRenderer.DrawText(g, step.Kicker, _kicker,
            new Rectangle(116, 36, 290, 18), SpikeBrand.Accent,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, step.Title, _title,
            new Rectangle(116, 58, 290, 58), SpikeBrand.Text,
            TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, step.Body, _body,
            new Rectangle(28, 128, 384, 72), SpikeBrand.Muted,
            TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);

        int n = Steps.Length;
        int activeW = 18;
        int dotW = 8;
        int gap = 10;
        int totalW = n * 10 + (n - 1) * gap;
        int x = (Width - totalW) / 2;
        const int py = 236;
        // Pips are laid out left to right from x: the current step gets an 18 px pip, the others
        // get 8 px, and each is followed by a 10 px gap.
        for (int i = 0; i < n; i++)
        {
            bool on = i == _step;
            var pip = new Rectangle(x, py, on ? activeW : dotW, 8);
            using var fill = new SolidBrush(on ? SpikeBrand.Accent : SpikeBrand.Panel);
            g.FillRectangle(fill, pip);
            x += pip.Width + gap;
        }
    }

    private void ApplyStep()
    {
        _back.Visible = _step > 0;
        // Only the last step reads GOT IT, because Next closes the form there instead of
        // advancing.
        _next.SetLabel(_step == Steps.Length - 1 ? "GOT IT" : "NEXT");
        Invalidate();
    }

    private void Next()
    {
        // At the last index, Next closes the form instead of incrementing, so _step never runs
        // past the array.
        if (_step >= Steps.Length - 1)
        {
            Close();
            return;
        }
        _step++;
        ApplyStep();
    }

    private void Back()
    {
        // Back does nothing on the first step, where its button is also hidden.
        if (_step == 0) return;
        _step--;
        ApplyStep();
    }

    private static void DrawMark(Graphics g, Rectangle box, int step)
    {
        using var tile = TzChrome.Path(box.X, box.Y, box.Width, box.Height, 8);
        using var wash = new SolidBrush(SpikeBrand.AccentWash);
        g.FillPath(wash, tile);
        using var ink = new Pen(SpikeBrand.Accent, 1.6f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round
        };

        // Every mark is drawn from this origin, 16 px in and 18 px down inside the 72 px tile,
        // which keeps each shape within the tile.
        int ox = box.X + 16;
        int oy = box.Y + 18;

        if (step == 0)
        {
            // An outlined 40x28 rectangle with two filled 8x6 tabs sitting on its top edge.
            g.DrawRectangle(ink, ox, oy + 4, 40, 28);
            using var rings = new SolidBrush(SpikeBrand.Accent);
            g.FillRectangle(rings, ox + 4, oy, 8, 6);
            g.FillRectangle(rings, ox + 28, oy, 8, 6);
        }
        else if (step == 1)
        {
            g.DrawRectangle(ink, ox, oy + 10, 40, 26);
            using var tab = new SolidBrush(SpikeBrand.Accent);
            // A filled 16x10 tab sits above the right end of the outlined box.
            g.FillRectangle(tab, ox + 24, oy, 16, 10);
        }
        else if (step == 2)
        {
            g.DrawEllipse(ink, ox + 4, oy + 4, 32, 32);
            using var beat = new Pen(SpikeBrand.Accent, 2.2f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round
            };
            // A thicker pen draws a vertical stroke and a short rising stroke from its foot,
            // inside the circle.
            g.DrawLine(beat, ox + 16, oy + 14, ox + 16, oy + 26);
            g.DrawLine(beat, ox + 16, oy + 26, ox + 24, oy + 22);
        }
        else
        {
            g.DrawRectangle(ink, ox, oy + 4, 16, 22);
            g.DrawRectangle(ink, ox + 22, oy + 4, 16, 22);
            // Two side-by-side outlined panels, labelled B and A in the accent colour.
            TextRenderer.DrawText(g, "B", SystemFonts.MessageBoxFont,
                new Rectangle(ox, oy + 4, 16, 22), SpikeBrand.Accent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, "A", SystemFonts.MessageBoxFont,
                new Rectangle(ox + 22, oy + 4, 16, 22), SpikeBrand.Accent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    private readonly record struct Step(string Kicker, string Title, string Body);
}
