using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace LorlaLor.Companion;

/// <summary>
/// The markup window after a snip, on the snipped screen: ink over the image, then copy it, save it
/// on this PC, send it to the journal (the open trade, else the live session) or pin it as the
/// strategy's rules reminder. With attachAfter set (a trade being logged) the image goes back to
/// that trade instead of the journal. The form owns the cropped bitmap.
/// </summary>
internal sealed class MarkupForm : Form
{
    private const int BarHeight = 34;

    private readonly Bitmap _cropped;
    private readonly Action<byte[]>? _attachAfter;
    /// <summary>The canvas adds to this list in place; undo takes from its end.</summary>
    private readonly List<Mark> _marks = new();
    private readonly MarkupStyle _style = new();
    private readonly MarkupCanvas _canvas;
    private readonly Dictionary<MarkupTool, GlyphButton> _tools = new();
    private readonly Label _weight;
    private readonly Label _status;
    private readonly ChartSlotPick _slot = new() { Margin = new Padding(0, 0, 8, 0) };
    private readonly AdSlot _ad = new("markup") { Dock = DockStyle.Bottom };
    private readonly ToolTip _tips = new();
    /// <summary>Never assigned until a tool is picked, so the window opens on Pen.</summary>
    private MarkupTool _tool;

    public MarkupForm(Bitmap cropped, Screen screen, Action<byte[]>? attachAfter)
    {
        _cropped = cropped;
        _attachAfter = attachAfter;
        // The fitted defaults first; a remembered ink choice wins over them.
        _style.FitToImage(cropped.Width);
        MarkupMemory.Apply(_style);

        Text = "LorlaLor markup";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        // The accent shows only in the 1px padding around the docked parts: the window's frame.
        BackColor = SpikeBrand.Accent;
        ForeColor = SpikeBrand.Text;
        Font = TzFonts.R;
        Padding = new Padding(1);

        _canvas = new MarkupCanvas(cropped, _marks, _style) { Dock = DockStyle.Fill, BackColor = SpikeBrand.Bg, ToolProvider = () => _tool };
        _canvas.WeightChanged += (_, _) => InkChosen();

        var tools = Row(DockStyle.Fill);
        foreach (var (tool, icon, tip) in new[]
        {
            (MarkupTool.Pen, GlyphIcon.Pen, "Pen"),
            (MarkupTool.Line, GlyphIcon.Line, "Line    Shift keeps it straight"),
            (MarkupTool.Arrow, GlyphIcon.Arrow, "Arrow"),
            (MarkupTool.Rect, GlyphIcon.Box, "Box"),
            (MarkupTool.Highlight, GlyphIcon.Highlight, "Highlight"),
            (MarkupTool.Text, GlyphIcon.Text, "Text"),
        })
            tools.Controls.Add(_tools[tool] = Glyph(icon, tip, () => PickTool(tool)));
        tools.Controls.Add(new ToolDivider());
        foreach (var color in MarkupStyle.Presets)
        {
            var swatch = new SwatchButton { Color = color, Margin = new Padding(1, 0, 1, 0) };
            swatch.Click += (_, _) =>
            {
                _style.Color = color;
                InkChosen();
            };
            tools.Controls.Add(swatch);
        }
        tools.Controls.Add(new ToolDivider());
        tools.Controls.Add(Glyph(GlyphIcon.Minus, "Thinner    wheel down", () => Nudge(-1)));
        _weight = new Label { AutoSize = false, Size = new Size(40, 26), Margin = Padding.Empty, TextAlign = ContentAlignment.MiddleCenter, BackColor = SpikeBrand.Panel };
        tools.Controls.Add(_weight);
        tools.Controls.Add(Glyph(GlyphIcon.Plus, "Thicker    wheel up", () => Nudge(1)));
        tools.Controls.Add(new ToolDivider());
        tools.Controls.Add(Glyph(GlyphIcon.Undo, "Undo    Ctrl+Z", Undo));
        var top = Bar(DockStyle.Top);
        top.Controls.Add(tools);
        top.Controls.Add(Glyph(GlyphIcon.Close, "Close    Esc", Close, DockStyle.Right));

        _status = new Label { Dock = DockStyle.Fill, ForeColor = SpikeBrand.Muted, BackColor = SpikeBrand.Panel, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Padding = new Padding(8, 0, 0, 0) };
        var actions = Row(DockStyle.Right);
        actions.AutoSize = true;
        actions.Controls.Add(_slot);
        actions.Controls.Add(Glyph(GlyphIcon.Copy, "Copy    Ctrl+C", Copy));
        actions.Controls.Add(Glyph(GlyphIcon.Save, "Save on this PC", SaveOnThisPc));
        actions.Controls.Add(Glyph(GlyphIcon.ToSession, attachAfter is null ? "Send to the journal" : "Attach to the trade", () => _ = ToSessionAsync()));
        actions.Controls.Add(Glyph(GlyphIcon.Setup, "Pin as the rules reminder", () => _ = PinSetupAsync()));
        var bottom = Bar(DockStyle.Bottom);
        bottom.Controls.Add(_status);
        bottom.Controls.Add(actions);

        // Docking runs from the last control added to the first, so the canvas takes what is left.
        Controls.Add(_canvas);
        Controls.Add(top);
        Controls.Add(bottom);
        Controls.Add(_ad);
        _ad.ApplyPolicy();
        PickTool(_tool);

        // The image at its own size where the screen's work area allows, centred on that screen.
        var area = screen.WorkingArea;
        ClientSize = new Size(
            Math.Min(Math.Max(cropped.Width + 2, 640), area.Width - 48),
            Math.Min(Math.Max(cropped.Height + 2 * BarHeight + _ad.Height + 2, 320), area.Height - 48));
        Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
    }

    /// <summary>True once a mark is placed; a fresh snip asks before it throws them away.</summary>
    public bool HasMarks => _marks.Count > 0;

    /// <summary>A label is being typed: the desk keeps its hands off the keyboard.</summary>
    public bool IsEditingText => _canvas.IsEditingText;

    /// <summary>The text being typed goes first, then a stroke under way, then the newest mark.</summary>
    internal void Undo()
    {
        if (_canvas.CancelTextEntry() || _canvas.CancelDraft() || _marks.Count == 0) return;
        _marks.RemoveAt(_marks.Count - 1);
        _canvas.NoteMarksChanged();
    }

    internal void Copy()
    {
        _canvas.CommitTextEntry();
        try
        {
            using var flat = MarkRenderer.Render(_cropped, _marks);
            ImageClipboard.SetPng(flat);
            SetStatus("Copied. Paste it anywhere.");
        }
        catch (System.Runtime.InteropServices.ExternalException ex) { SetStatus(ex.Message); }
    }

    /// <summary>
    /// Into this PC's gallery, which then opens. Past its grace days an unlinked install saves no
    /// more here and is sent to link the phone instead.
    /// </summary>
    internal void SaveOnThisPc()
    {
        var account = AccountStore.Load();
        if (CloudShots.CloudOnly(account))
        {
            SetStatus("Saving on this PC has ended. Link the phone first.");
            SnipController.Hud?.ShowLink();
            return;
        }
        try
        {
            CloudShots.SaveAndOpen(Png(), _slot.After ? "AFTER" : "BEFORE");
        }
        catch (Win32Exception) { /* saved; no browser to show the gallery */ }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus(ex.Message);
            return;
        }
        Done(account.Linked ? "Saved on this PC." : $"Saved on this PC. {CloudShots.DaysLeft(account)} days left to link the phone.");
    }

    /// <summary>
    /// The trade being logged takes the image when there is one; else the journal: the open trade,
    /// or the live session. BEFORE there is the setup of the trade to come; AFTER with no trade
    /// yet follows none, so the session keeps it unassigned.
    /// </summary>
    internal async Task ToSessionAsync()
    {
        var png = Png();
        if (_attachAfter is not null)
        {
            _attachAfter(png);
            Close();
            return;
        }
        var account = AccountStore.Load();
        if (!account.Linked)
        {
            SetStatus("Link the phone to send chart shots to the journal.");
            SnipController.Hud?.ShowLink();
            return;
        }
        string slot = _slot.After ? "after" : "before";
        SetStatus("Sending…");
        try
        {
            if (await TzApi.FetchActiveTradeAsync(account) is { } trade)
            {
                await TzApi.SendTradeChartAsync(account, trade.TradeId, png, slot);
                Done("Chart shot is on the trade.");
            }
            else if (HudForm.ActiveSessionId is not { } session || session <= 0)
                SetStatus("Start a session on the desk first.");
            else
            {
                if (_slot.After) await TzApi.SendUnassignedChartAsync(account, session, png);
                else await TzApi.SendChartAsync(account, session, png, slot);
                Done("Chart shot is in the session.");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException) { SetStatus(ex.Message); }
    }

    /// <summary>
    /// The rules reminder of the desk's strategy: on this PC at once, then on the account when
    /// linked and a strategy is picked, and the desk redraws its cue either way.
    /// </summary>
    internal async Task PinSetupAsync()
    {
        var png = Png();
        int strategyId = SnipController.Hud?.CurrentStrategyId ?? 0;
        string? fault = null;
        try
        {
            SetupShots.SaveLocal(strategyId, png);
            var account = AccountStore.Load();
            if (account.Linked && strategyId > 0)
            {
                SetStatus("Pinning…");
                SetupShots.RememberCloud(strategyId, await TzApi.SendStrategySetupAsync(account, strategyId, png));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            fault = ex.Message;
        }
        SnipController.Hud?.NoteSetupSaved();
        if (fault is null) Done("Pinned as the rules reminder.");
        else SetStatus(fault);
    }

    /// <summary>The image that leaves the window: the snip with its marks on it, as PNG.</summary>
    private byte[] Png()
    {
        _canvas.CommitTextEntry();
        using var flat = MarkRenderer.Render(_cropped, _marks);
        using var ms = new MemoryStream();
        flat.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }

    /// <summary>The job is done: the desk says so, and the window closes.</summary>
    private void Done(string message)
    {
        SnipController.Hud?.SetStatus(message);
        Close();
    }

    private void SetStatus(string text)
    {
        if (!IsDisposed) _status.Text = text;
    }

    private void PickTool(MarkupTool tool)
    {
        _canvas.CommitTextEntry();
        _tool = tool;
        foreach (var pair in _tools)
        {
            pair.Value.Selected = pair.Key == tool;
            pair.Value.Invalidate();
        }
        ShowInk();
    }

    private void Nudge(int direction)
    {
        _style.Nudge(_tool, direction);
        InkChosen();
    }

    /// <summary>A deliberate ink change: the next snip opens with it.</summary>
    private void InkChosen()
    {
        MarkupMemory.Save(_style);
        ShowInk();
    }

    private void ShowInk()
    {
        _weight.Text = _style.Readout(_tool);
        _weight.ForeColor = _style.Color;
    }

    private GlyphButton Glyph(GlyphIcon icon, string tip, Action onClick, DockStyle dock = DockStyle.None)
    {
        var button = new GlyphButton(icon, tip) { Margin = new Padding(1, 0, 1, 0), Dock = dock };
        button.BindTip(_tips);
        button.Click += (_, _) => onClick();
        return button;
    }

    private static FlowLayoutPanel Row(DockStyle dock) => new()
    {
        Dock = dock, WrapContents = false, BackColor = SpikeBrand.Panel, Margin = Padding.Empty, Padding = Padding.Empty,
    };

    private static Panel Bar(DockStyle dock) => new()
    {
        Dock = dock, Height = BarHeight, BackColor = SpikeBrand.Panel, Padding = new Padding(6, 4, 6, 4),
    };

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Control && e.KeyCode is Keys.Z or Keys.C)
        {
            if (e.KeyCode == Keys.Z) Undo();
            else Copy();
            e.Handled = e.SuppressKeyPress = true;
        }
        // Backspace and Escape belong to the label while one is being typed.
        else if (_canvas.HandleTextKeyDown(e.KeyCode)) e.Handled = e.SuppressKeyPress = true;
        else if (e.KeyCode == Keys.Escape)
        {
            if (!_canvas.CancelDraft()) Close();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.ShiftKey) _canvas.RefreshAxisLock();
        base.OnKeyDown(e);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.ShiftKey) _canvas.RefreshAxisLock();
        base.OnKeyUp(e);
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        if (_canvas.HandleTextKeyPress(e.KeyChar)) e.Handled = true;
        base.OnKeyPress(e);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The corners are cut once the size is final.
        using var path = TzChrome.Path(0, 0, Width, Height, 10);
        Region = new Region(path);
        _canvas.Focus();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _tips.Dispose();
        _cropped.Dispose();
        base.OnFormClosed(e);
    }
}
