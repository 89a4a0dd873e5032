using System.Drawing;
using System.Globalization;
using System.Text.Json;
using System.Windows.Forms;

namespace LorlaLor.Companion;

// LOG TRADE beside the desk: one trade into the live session — outcome, rules kept or broken and what
// broke, market, direction, tags, R, notes, the strategy and the rules ticked on the desk, and a chart
// shot taken from the screen.
internal sealed class LogTradeForm : DeskSidePanel
{
    /// <summary>What broke when the rules did: the leaks the zone's FIX tab answers.</summary>
    private static readonly string[] Leaks = { "FOMO", "REVENGE", "HESITATION", "OVERTRADING", "TILT" };

    /// <summary>Width of every row inside the 20 px margins.</summary>
    private const int RowW = 300;

    private readonly AccountStore _account;
    private readonly IReadOnlyList<StrategyOption> _strategies;
    private readonly int _deskStrategyId;
    private readonly IReadOnlyList<string> _confirmed;
    private readonly IReadOnlyList<string> _skipped;
    private readonly Action _onLogged;
    private readonly List<Panel> _rows = new();
    private readonly Panel _leakRow;
    private readonly Panel _tagRow;
    private readonly BrandButton _strategy;
    private readonly BrandButton _attach;
    private readonly BrandButton _log;
    private readonly Label _ticks;
    private readonly Label _status;
    private readonly ComboBox _market;
    private readonly TextBox _leakLabel;
    private readonly TextBox _r;
    private readonly TextBox _notes;
    private readonly ChartSlotPick _slot = new();
    private readonly HashSet<string> _tags = new(StringComparer.OrdinalIgnoreCase);
    private ContextMenuStrip? _strategyMenu;
    private int _strategyId;
    private string _outcome = "", _direction = "", _leak = "";
    private bool _followed;
    private byte[]? _chart;
    private bool _busy;

    private LogTradeForm(HudForm hud, AccountStore account, IReadOnlyList<StrategyOption> strategies, int strategyId,
        IReadOnlyList<string> confirmedRules, IReadOnlyList<string> skippedRules, Action onLogged)
        : base(hud, "Log trade", "LOG TRADE", 340)
    {
        _account = account;
        _strategies = strategies ?? Array.Empty<StrategyOption>();
        _strategyId = _deskStrategyId = strategyId;
        _confirmed = confirmedRules ?? Array.Empty<string>();
        _skipped = skippedRules ?? Array.Empty<string>();
        _onLogged = onLogged;
        // A rule ticked as broken on the desk starts the form on BROKE.
        _followed = _skipped.Count == 0;

        _strategy = new BrandButton("", false) { Size = new Size(RowW, 26) };
        _strategy.Click += (_, _) => ShowStrategyMenu();
        _ticks = new Label { ForeColor = SpikeBrand.Muted, BackColor = SpikeBrand.Bg, Size = new Size(RowW, 16), AutoEllipsis = true };
        Row("STRATEGY", _strategy, _ticks);
        PaintStrategy();

        Row("OUTCOME", Pick(new[] { "WIN", "LOSS", "BREAKEVEN" }, "", false, o => _outcome = o.ToLowerInvariant()));
        Row("RULES", Pick(new[] { "FOLLOWED", "BROKE" }, _followed ? "FOLLOWED" : "BROKE", false, r =>
        {
            _followed = r == "FOLLOWED";
            Stack();
        }));
        _leakLabel = Field(new Size(RowW, 24), "Or say what broke");
        _leakRow = Row("WHAT BROKE", [.. Pick(Leaks, "", true, l => _leak = l), _leakLabel]);

        _market = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDown,
            FlatStyle = FlatStyle.Flat,
            BackColor = SpikeBrand.Panel,
            ForeColor = SpikeBrand.Text,
            Size = new Size(160, 26),
        };
        // The last market traded comes first, the rest of the remembered ones to pick from.
        foreach (var m in MarketHistoryStore.Load()) _market.Items.Add(m);
        _market.Text = MarketHistoryStore.Last;
        Row("MARKET · DIRECTION", [_market, .. Pick(new[] { "LONG", "SHORT" }, "", true, d => _direction = d.ToLowerInvariant())]);

        _tagRow = Row("TAGS", TagChips(DeskTagDefaults.All));

        _r = Field(new Size(60, 24), "R");
        _notes = Field(new Size(RowW - 66, 48), "Notes");
        _notes.Multiline = true;
        Row("R (OPTIONAL) · NOTES", _r, _notes);

        _attach = new BrandButton("ATTACH CHART", false) { Size = new Size(RowW - _slot.Width - 6, 26) };
        _attach.Click += (_, _) => SnipController.BeginForTradeAfter(Hud, this, AttachChart);
        Row("CHART", _slot, _attach);

        _log = new BrandButton("LOG", true) { Size = new Size(140, 34) };
        _log.Click += async (_, _) => await LogAsync();
        var cancel = new BrandButton("CANCEL", false) { Size = new Size(90, 34) };
        cancel.Click += (_, _) => Close();
        _status = new Label { ForeColor = SpikeBrand.Muted, BackColor = SpikeBrand.Bg, Size = new Size(RowW, 30) };
        Row(null, _log, cancel, _status);
        Stack();
    }

    public static bool IsActive => IsShowing<LogTradeForm>();

    public static void ShowNear(HudForm hud, AccountStore account, IReadOnlyList<StrategyOption> strategies, int strategyId,
        IReadOnlyList<string> confirmedRules, IReadOnlyList<string> skippedRules, Action onLogged)
    {
        // One side panel at a time: an open candle form or an earlier log gives way.
        CloseActive();
        var form = new LogTradeForm(hud, account, strategies, strategyId, confirmedRules, skippedRules, onLogged);
        form.ShowBesideDesk();
        _ = form.LoadTagsAsync();
    }

    /// <summary>The markup hands the marked-up chart back here; it goes up with the trade.</summary>
    internal void AttachChart(byte[] png)
    {
        if (IsDisposed) return;
        _chart = png;
        _attach.SetLabel("CHART ATTACHED ✓");
    }

    // A snip hides the desk and this form and brings both back; any other hide closes it.
    protected override bool StaysWhileDeskHidden => SnipController.IsSnipping;

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _strategyMenu?.Dispose();
        base.OnFormClosed(e);
    }

    private async Task LoadTagsAsync()
    {
        // The server's tags first, then the desk's own; FetchTradeTagsAsync falls back to the desk's.
        var names = await TzApi.FetchTradeTagsAsync(_account);
        if (IsDisposed) return;
        Fill(_tagRow, "TAGS", TagChips(names));
        Stack();
    }

    private async Task LogAsync()
    {
        if (_busy) return;
        double? r = null;
        if (_r.Text.Trim().Length > 0)
        {
            if (!double.TryParse(_r.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                Say("R is a number, like 1.5 or -1.");
                return;
            }
            r = value;
        }

        // The desk's ticks belong to the desk's strategy; another pick here goes without them.
        var ticked = _strategyId == _deskStrategyId;
        var draft = new DeskSessionTradeDraft
        {
            Outcome = _outcome,
            Followed = _followed,
            LeakCategoryKey = _leak,
            LeakLabel = _leakLabel.Text,
            Market = _market.Text,
            Direction = _direction,
            Tags = string.Join(", ", _tags),
            Notes = _notes.Text,
            RResult = r,
            StrategyId = _strategyId > 0 ? _strategyId : null,
            ConfirmedRules = ticked ? _confirmed : null,
            SkippedRules = ticked ? _skipped : null,
        };

        _busy = true;
        _log.Enabled = false;
        Say("Logging…", SpikeBrand.Muted);
        try
        {
            TzApi.CheckSessionTradeDraft(draft);
            await TzApi.EnsureDeskSessionAsync(_account, _strategyId);
            var tradeId = await TzApi.LogSessionTradeAsync(_account, draft);
            string? chartFault = null;
            if (_chart is not null)
            {
                // The trade is in by now: a chart the journal refuses is told on the desk, not by
                // keeping the form open to log the trade twice.
                try { await TzApi.SendTradeChartAsync(_account, tradeId, _chart, _slot.After ? "after" : "before"); }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException) { chartFault = ex.Message; }
            }

            MarketHistoryStore.Remember(draft.Market);
            TrialWeekStore.MarkLogTrade(_account);
            // Closed first, so the desk is resumed when it tells the trade.
            Close();
            _onLogged?.Invoke();
            if (chartFault is not null) Hud.SetStatus(chartFault, 5000, SpikeBrand.Danger);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            // The form stays open with what was picked, so the trader mends the one thing and logs again.
            if (IsDisposed) return;
            Say(ex.Message);
            _busy = false;
            _log.Enabled = true;
        }
    }

    private void Say(string text, Color? ink = null)
    {
        _status.ForeColor = ink ?? SpikeBrand.Danger;
        _status.Text = text;
    }

    private void PaintStrategy()
    {
        var pick = _strategies.FirstOrDefault(s => s.Id == _strategyId);
        var name = pick is null ? (_strategyId > 0 ? "Rules" : "No strategy") : string.IsNullOrWhiteSpace(pick.Name) ? "Rules" : pick.Name.Trim();
        _strategy.SetLabel(_strategies.Count > 1 ? name + "  ▾" : name);
        _ticks.Text = _strategyId != _deskStrategyId ? "The desk's ticked rules stay with its own strategy."
            : _confirmed.Count + _skipped.Count == 0 ? "No rules ticked on the desk."
            : "Ticked on the desk: " + _confirmed.Count + " kept · " + _skipped.Count + " broken";
    }

    private void ShowStrategyMenu()
    {
        if (_strategies.Count == 0) return;
        _strategyMenu?.Dispose();
        _strategyMenu = new ContextMenuStrip { Renderer = new DarkMenuRenderer() };
        foreach (var s in _strategies)
        {
            var id = s.Id;
            var item = new ToolStripMenuItem(string.IsNullOrWhiteSpace(s.Name) ? "Rules" : s.Name.Trim()) { Checked = id == _strategyId };
            item.Click += (_, _) =>
            {
                _strategyId = id;
                PaintStrategy();
            };
            _strategyMenu.Items.Add(item);
        }
        _strategyMenu.Show(_strategy, new Point(0, _strategy.Height));
    }

    /// <summary>Chips of which one is picked; with canClear a second click on the picked one picks none.</summary>
    private static BrandButton[] Pick(IEnumerable<string> labels, string picked, bool canClear, Action<string> onPick)
    {
        var chips = labels.Select(l => Chip(l, l == picked)).ToArray();
        foreach (var chip in chips)
        {
            chip.Click += (_, _) =>
            {
                var now = canClear && chip.Primary ? "" : chip.Label;
                foreach (var c in chips) c.Primary = c.Label == now;
                onPick(now);
            };
        }
        return chips;
    }

    /// <summary>Tags are picked any number at a time.</summary>
    private BrandButton[] TagChips(IEnumerable<string> names)
    {
        var chips = names.Select(n => Chip(n, _tags.Contains(n))).ToArray();
        foreach (var chip in chips)
        {
            chip.Click += (_, _) =>
            {
                chip.Primary = !chip.Primary;
                if (chip.Primary) _tags.Add(chip.Label);
                else _tags.Remove(chip.Label);
            };
        }
        return chips;
    }

    private static BrandButton Chip(string label, bool picked) =>
        new(label, picked) { Size = new Size(Math.Max(44, TextRenderer.MeasureText(label, TzFonts.R).Width + 18), 26) };

    private static TextBox Field(Size size, string cue)
    {
        var box = new TextBox { BorderStyle = BorderStyle.FixedSingle, BackColor = SpikeBrand.Panel, ForeColor = SpikeBrand.Text, Size = size };
        box.PlaceholderText = cue;
        return box;
    }

    private Panel Row(string? caption, params Control[] content)
    {
        var row = new Panel { BackColor = SpikeBrand.Bg, Width = RowW };
        Fill(row, caption, content);
        _rows.Add(row);
        Controls.Add(row);
        return row;
    }

    /// <summary>Lays a row out under its caption, left to right, wrapping at the row's width.</summary>
    private void Fill(Panel row, string? caption, Control[] content)
    {
        while (row.Controls.Count > 0) { var old = row.Controls[0]; row.Controls.RemoveAt(0); old.Dispose(); }
        if (caption is not null)
            row.Controls.Add(new Label { Text = caption, Font = CaptionFont, ForeColor = SpikeBrand.Muted, BackColor = SpikeBrand.Bg, Bounds = new Rectangle(0, 0, RowW, 14) });
        int x = 0, y = caption is null ? 0 : 16, line = 0;
        foreach (var c in content)
        {
            if (x > 0 && x + c.Width > RowW)
            {
                x = 0;
                y += line + 6;
                line = 0;
            }
            c.Location = new Point(x, y);
            x += c.Width + 6;
            line = Math.Max(line, c.Height);
            row.Controls.Add(c);
        }
        row.Height = y + line + 10;
    }

    /// <summary>Stacks the rows under the title; WHAT BROKE only while the rules were broken.</summary>
    private void Stack()
    {
        var y = 50;
        foreach (var row in _rows)
        {
            var show = row != _leakRow || !_followed;
            row.Visible = show;
            if (!show) continue;
            row.Location = new Point(20, y);
            y += row.Height;
        }
        ClientSize = new Size(340, y + 6);
    }
}
