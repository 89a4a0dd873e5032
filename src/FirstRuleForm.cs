/*
 * Borderless modal dialog that collects a strategy name and a block of entry rules, one per line.
 * The caller reads DialogResult and, on OK, the StrategyName and EntryRules properties. SAVE RULES
 * sets OK only once ParseRules yields at least one line, while LATER, X and Escape all set Cancel.
 * ParseRules is the one place rule text is cleaned, so the save check and EntryRules agree. The
 * form paints its own rounded rim, applies a matching clip region once shown, and lets the title
 * label start a drag.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorlaLor.Companion;

/// <summary>Prompt to pin your entry rules.</summary>
internal sealed class FirstRuleForm : Form
{
    /// <summary>
    /// Fonts created by this form and released in Dispose; TzFonts.R is only borrowed for its
    /// family and is never disposed here.
    /// </summary>
    private readonly Font _titleFont;
    private readonly Font _labelFont;
    private readonly TextBox _name = new();
    private readonly TextBox _rules = new();

    public FirstRuleForm()
    {
        _titleFont = new Font(TzFonts.R.FontFamily, 13f, FontStyle.Regular, GraphicsUnit.Point);
        _labelFont = new Font(TzFonts.R.FontFamily, 8f, FontStyle.Regular, GraphicsUnit.Point);
        Text = "Add rules";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        TopMost = true;
        ClientSize = new Size(440, 340);
        BackColor = SpikeBrand.Bg;
        ForeColor = SpikeBrand.Text;
        Font = TzFonts.R;
        KeyPreview = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);

        var titleLabel = new Label
        {
            Text = "ADD YOUR RULES",
            Font = _titleFont,
            ForeColor = SpikeBrand.Accent,
            BackColor = SpikeBrand.Bg,
            Bounds = new Rectangle(24, 16, 360, 26)
        };
        // A press on the title goes to DragWindow, because the form has no system border or title
        // bar.
        titleLabel.MouseDown += DragWindow;

        var sub = new Label
        {
            Text = "One rule per line. They stay on the chart with Companion.",
            Font = _labelFont,
            ForeColor = SpikeBrand.Muted,
            BackColor = SpikeBrand.Bg,
            Bounds = new Rectangle(24, 48, 390, 32)
        };

        var nameLabel = new Label
        {
            Text = "NAME",
            Font = _labelFont,
            ForeColor = SpikeBrand.Muted,
            BackColor = SpikeBrand.Bg,
            Bounds = new Rectangle(24, 88, 200, 16)
        };
        _name.PlaceholderText = "My rules";
        // The name is prefilled as well as given a placeholder, so an untouched field already
        // passes the StrategyName length check.
        _name.Text = "My rules";
        var nameBox = PaddedField(_name, new Rectangle(24, 108, 392, 36));

        var rulesLabel = new Label
        {
            Text = "ENTRY RULES",
            Font = _labelFont,
            ForeColor = SpikeBrand.Muted,
            BackColor = SpikeBrand.Bg,
            Bounds = new Rectangle(24, 156, 200, 16)
        };
        _rules.Multiline = true;
        _rules.AcceptsReturn = true;
        _rules.ScrollBars = ScrollBars.Vertical;
        _rules.PlaceholderText = "Wait for the pullback\nNo chase";
        var rulesBox = PaddedField(_rules, new Rectangle(24, 176, 392, 100));

        var save = new BrandButton("SAVE RULES", primary: true)
        {
            Bounds = new Rectangle(24, 290, 180, 36)
        };
        save.Click += (_, _) =>
        {
            // If no usable rule is entered, the dialog simply stays open with no result;
            // ParseRules runs here and again when EntryRules is read.
            if (ParseRules().Length == 0) return;
            DialogResult = DialogResult.OK;
        };

        var skip = new BrandButton("LATER", false)
        {
            Bounds = new Rectangle(214, 290, 120, 36)
        };
        skip.Click += (_, _) => DialogResult = DialogResult.Cancel;

        var close = new BrandButton("X", false)
        {
            Bounds = new Rectangle(388, 14, 28, 24)
        };
        close.Click += (_, _) => DialogResult = DialogResult.Cancel;

        Controls.Add(titleLabel);
        Controls.Add(sub);
        Controls.Add(nameLabel);
        Controls.Add(nameBox);
        Controls.Add(rulesLabel);
        Controls.Add(rulesBox);
        Controls.Add(save);
        Controls.Add(skip);
        Controls.Add(close);

        // KeyPreview lets this handler see Escape even while a text box has focus.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel;
        };
    }

    public string StrategyName
    {
        get
        {
            // A name shorter than two characters after trimming falls back to the default, so " A
            // " becomes "My rules".
            var raw = _name.Text.Trim();
            return raw.Length >= 2 ? raw : "My rules";
        }
    }

    public string[] EntryRules => ParseRules();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _titleFont.Dispose();
            _labelFont.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override void OnShown(EventArgs e)
    {
        // The clip region is built here, once the size is final, and focus goes to the rules box
        // because the name already holds a value.
        ApplyChrome();
        _rules.Focus();
        base.OnShown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(SpikeBrand.Bg);
        // The path is inset by 1 and shrunk by 3 so the 1.5 px pen stays inside the rounded region
        // from ApplyChrome.
        using (var rim = TzChrome.Path(1, 1, Width - 3, Height - 3, 10))
        using (var pen = new Pen(SpikeBrand.Accent, 1.5f))
            g.DrawPath(pen, rim);
    }

    private string[] ParseRules()
    {
        // Each line is normalised to LF, trimmed and upper-cased. Blank lines, lines over 100
        // characters and repeats are then dropped, and at most 20 lines are kept in first-seen
        // order. For example, "no chase\r\nNo Chase\n\n wait " gives ["NO CHASE", "WAIT"].
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();
        foreach (var lineRaw in _rules.Text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = lineRaw.Trim().ToUpperInvariant();
            if (line.Length == 0 || line.Length > 100 || !seen.Add(line)) continue;
            list.Add(line);
            if (list.Count >= 20) break;
        }
        return list.ToArray();
    }

    private static Panel PaddedField(TextBox box, Rectangle bounds)
    {
        // The box loses its own border and fills the host panel, whose padding insets the text 12
        // px at the sides and 8 px top and bottom.
        box.BorderStyle = BorderStyle.None;
        box.Dock = DockStyle.Fill;
        box.BackColor = SpikeBrand.Panel;
        box.ForeColor = SpikeBrand.Text;
        box.Font = TzFonts.R;

        var host = new Panel
        {
            Bounds = bounds,
            BackColor = SpikeBrand.Panel,
            Padding = new Padding(12, 8, 12, 8)
        };
        host.Controls.Add(box);
        host.Paint += (_, e) =>
        {
            // The border uses the accent colour while the box has focus and a fixed grey
            // otherwise; the focus handlers below invalidate the host so it repaints on each
            // change.
            using var pen = new Pen(box.Focused ? SpikeBrand.Accent : Color.FromArgb(58, 74, 88));
            e.Graphics.DrawRectangle(pen, 0, 0, host.Width - 1, host.Height - 1);
        };
        box.GotFocus += (_, _) => host.Invalidate();
        box.LostFocus += (_, _) => host.Invalidate();
        // Clicks on the padding around the box move focus into it.
        host.MouseDown += (_, _) => box.Focus();
        return host;
    }

    private void ApplyChrome()
    {
        using var path = TzChrome.Path(0, 0, Width, Height, 10);
        // The new region is assigned before the old one is disposed, so Region never refers to a
        // disposed object.
        var region = new Region(path);
        var old = Region;
        Region = region;
        old?.Dispose();
    }

    private void DragWindow(object? sender, MouseEventArgs e)
    {
        // Only the left button acts; mouse capture is released before the message is sent to the
        // form's own handle.
        if (e.Button != MouseButtons.Left) return;
        ReleaseCapture();
        SendMessage(Handle, 0xA1, 0x2, 0);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, int wParam, int lParam);
}
