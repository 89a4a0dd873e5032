/*
 * A side panel that edits one CandleAlertPrefs in memory and writes it only on SAVE. Chip clicks,
 * the lead chips and the match and nudge buttons change _prefs directly; most then call ShowPicks
 * to rebuild the lead row and refresh the labels. A one-second timer redraws the countdown from
 * SessionClock against those same prefs, so a pick that is not yet saved shows its effect at once.
 * SaveAsync stores the prefs, publishes them to the session when the id is positive, then closes
 * the form and hands the prefs to the caller.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace LorlaLor.Companion;

// Candle-close alerts beside the desk: on or off, the timeframe, how long before the close to warn,
// and the chart's clock matched at a candle close, with the countdown to the next close on that clock.
internal sealed class CandleAlertForm : DeskSidePanel
{
    private readonly AccountStore _account;
    private readonly int? _sessionId;
    private readonly Action<CandleAlertPrefs> _onSaved;
    /// <summary>
    /// Loaded once when the form is built; CANCEL and X close without Save or the callback.
    /// </summary>
    private readonly CandleAlertPrefs _prefs = CandleAlertPrefs.Load();
    private readonly BrandButton[] _onOff;
    private readonly BrandButton[] _timeframes;
    private readonly Panel _leads;
    private readonly Label _countdown;
    private readonly Label _next;
    private readonly Label _match;
    private readonly Label _status;
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 1000 };
    /// <summary>
    /// Stops a second SAVE click while the publish is awaited; it is reset only on failure, because
    /// success closes the form.
    /// </summary>
    private bool _busy;

    private CandleAlertForm(HudForm hud, AccountStore account, int? sessionId, Action<CandleAlertPrefs> onSaved)
        : base(hud, "Candle alerts", "CANDLE ALERTS", 320)
    {
        _account = account;
        _sessionId = sessionId;
        _onSaved = onSaved;

        ClientSize = new Size(320, 400);

        Caption("ALERTS", 50);
        // The ON/OFF chips do nothing when picked; SaveAsync reads the picked state off chip 0 to
        // decide Enabled.
        _onOff = Chips(new[] { "ON", "OFF" }, 66, 60, _ => { });
        _onOff[_prefs.Enabled ? 0 : 1].Primary = true;

        Caption("TIMEFRAME", 100);
        // The chips follow AllowedTimeframes in order, so chip i maps back to AllowedTimeframes[i]
        // both here and in ShowPicks.
        _timeframes = Chips(CandleAlertPrefs.AllowedTimeframes.Select(CandleAlertPrefs.TimeframeLabel), 116, 50, i =>
        {
            _prefs.CandleMinutes = CandleAlertPrefs.AllowedTimeframes[i];
            // A lead this timeframe can't take falls back to its default.
            if (!CandleAlertPrefs.IsLeadValid(_prefs.CandleMinutes, _prefs.LeadSeconds))
                _prefs.LeadSeconds = CandleAlertPrefs.DefaultLead(_prefs.CandleMinutes);
            ShowPicks();
        });

        Caption("WARN BEFORE THE CLOSE", 150);
        // Holds only the lead chips, which ShowPicks rebuilds each time because the valid leads
        // depend on the timeframe.
        _leads = new Panel { BackColor = SpikeBrand.Bg, Bounds = new Rectangle(0, 166, 320, 26) };
        Controls.Add(_leads);

        Caption("CHART CLOCK", 200);
        _countdown = new Label { Font = new Font("Segoe UI", 16f, FontStyle.Bold), ForeColor = SpikeBrand.Text, BackColor = SpikeBrand.Bg, Bounds = new Rectangle(20, 214, 90, 30) };
        _next = new Label { ForeColor = SpikeBrand.Muted, BackColor = SpikeBrand.Bg, Bounds = new Rectangle(110, 222, 190, 16), AutoEllipsis = true };
        var match = new BrandButton("MATCH AT CLOSE", false) { Bounds = new Rectangle(20, 250, 150, 26) };
        match.Click += (_, _) =>
        {
            _prefs.SyncToChartClose();
            ShowPicks();
        };
        // A second at a time: minus makes the alerts come sooner, plus later.
        var sooner = new GlyphButton(GlyphIcon.Minus, "Alerts a second sooner") { Location = new Point(176, 250) };
        sooner.Click += (_, _) =>
        {
            _prefs.NudgeOffset(-1);
            ShowPicks();
        };
        var later = new GlyphButton(GlyphIcon.Plus, "Alerts a second later") { Location = new Point(206, 250) };
        later.Click += (_, _) =>
        {
            _prefs.NudgeOffset(1);
            ShowPicks();
        };
        _match = new Label { ForeColor = SpikeBrand.Muted, BackColor = SpikeBrand.Bg, Bounds = new Rectangle(20, 282, 280, 30) };
        Controls.AddRange(new Control[] { _countdown, _next, match, sooner, later, _match });

        var save = new BrandButton("SAVE", true) { Bounds = new Rectangle(20, 320, 120, 34) };
        save.Click += async (_, _) => await SaveAsync();
        var cancel = new BrandButton("CANCEL", false) { Bounds = new Rectangle(146, 320, 90, 34) };
        cancel.Click += (_, _) => Close();
        _status = new Label { ForeColor = SpikeBrand.Muted, BackColor = SpikeBrand.Bg, Bounds = new Rectangle(20, 362, 280, 30) };
        Controls.AddRange(new Control[] { save, cancel, _status });

        _tick.Tick += (_, _) => PaintClock();
        _tick.Start();
        ShowPicks();
    }

    public static bool IsActive => IsShowing<CandleAlertForm>();

    public static void ShowNear(HudForm hud, AccountStore account, int? sessionId, Action<CandleAlertPrefs> onSaved)
    {
        // One side panel at a time: an open log form or an earlier alert form gives way.
        CloseActive();
        new CandleAlertForm(hud, account, sessionId, onSaved).ShowBesideDesk();
    }

    private async Task SaveAsync()
    {
        if (_busy) return;
        _busy = true;
        _prefs.Enabled = _onOff[0].Primary;
        // Saving here sets the alerts running again; the pause lives on the desk's menu.
        _prefs.Paused = false;
        // Stored locally before the network call, so a failed publish still leaves the prefs saved
        // and the form open with the error.
        _prefs.Save();
        try
        {
            // A null or non-positive session id skips the publish, and the form closes straight
            // away.
            if (_sessionId is { } sid && sid > 0)
            {
                Say("Saving to the session…", SpikeBrand.Muted);
                await TzApi.PublishCandleAlertPrefsAsync(_account, sid, force: true);
            }
            // Closed before the callback runs, so the desk has already been resumed by the base
            // OnFormClosed when it hears of the save.
            Close();
            _onSaved?.Invoke(_prefs);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            // The form may have closed while the publish was awaited; its disposed status label is
            // then left alone.
            if (IsDisposed) return;
            Say(ex.Message, SpikeBrand.Danger);
            _busy = false;
        }
    }

    private void Say(string text, Color ink)
    {
        _status.ForeColor = ink;
        _status.Text = text;
    }

    /// <summary>Shows the picks: the timeframe, the leads it can take, and the chart clock.</summary>
    private void ShowPicks()
    {
        for (var i = 0; i < _timeframes.Length; i++)
            _timeframes[i].Primary = CandleAlertPrefs.AllowedTimeframes[i] == _prefs.CandleMinutes;

        // Each old chip is removed and disposed one at a time, because clearing the collection
        // would leave the chips undisposed.
        while (_leads.Controls.Count > 0) { var old = _leads.Controls[0]; _leads.Controls.RemoveAt(0); old.Dispose(); }
        var leads = CandleAlertPrefs.ValidLeadsFor(_prefs.CandleMinutes);
        for (var i = 0; i < leads.Count; i++)
        {
            var lead = leads[i];
            // Chips sit 56 px apart (50 wide plus a 6 px gap), so the fifth lead starts at 20 + 4
            // × 56 = 244.
            var chip = new BrandButton(CandleAlertPrefs.LeadLabel(lead), lead == _prefs.LeadSeconds) { Bounds = new Rectangle(20 + i * 56, 0, 50, 26) };
            // lead and chip are fresh variables on each pass, so each handler sets its own lead
            // and marks only its own chip.
            chip.Click += (_, _) =>
            {
                _prefs.LeadSeconds = lead;
                foreach (BrandButton c in _leads.Controls) c.Primary = c == chip;
            };
            _leads.Controls.Add(chip);
        }

        _match.Text = _prefs.MatchStatusLine();
        PaintClock();
    }

    private void PaintClock()
    {
        // Both labels are recomputed from _prefs on every tick, so a nudge or a match shows on the
        // next second with no other call.
        _countdown.Text = SessionClock.Remaining(SessionClock.RemainingOnChart(_prefs.CandleMinutes, _prefs));
        _next.Text = "to the " + CandleAlertPrefs.TimeframeLabel(_prefs.CandleMinutes) + " close · chart "
            + SessionClock.NextCloseOnChart(_prefs.CandleMinutes, _prefs).ToString("HH:mm:ss");
    }

    private void Caption(string text, int y) =>
        Controls.Add(new Label { Text = text, Font = CaptionFont, ForeColor = SpikeBrand.Muted, BackColor = SpikeBrand.Bg, Bounds = new Rectangle(20, y, 280, 14) });

    /// <summary>A row of chips at y of which one is picked at a time.</summary>
    private BrandButton[] Chips(IEnumerable<string> labels, int y, int width, Action<int> onPick)
    {
        // Chip i starts at x = 20 + i × (width + 6); timeframe chips 50 wide start at 20, 76, 132
        // and so on.
        var chips = labels.Select((l, i) => new BrandButton(l, false) { Bounds = new Rectangle(20 + i * (width + 6), y, width, 26) }).ToArray();
        for (var i = 0; i < chips.Length; i++)
        {
            // A copy of the loop counter, since the handlers run after the loop and would
            // otherwise all see its final value.
            var index = i;
            chips[i].Click += (_, _) =>
            {
                // Marks only the clicked chip before the callback runs; for timeframes, ShowPicks
                // then marks the same chip again from _prefs.
                foreach (var c in chips) c.Primary = c == chips[index];
                onPick(index);
            };
        }
        Controls.AddRange(chips);
        return chips;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stops the countdown once the form is closed; the timer itself is released in Dispose.
        _tick.Stop();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _tick.Dispose();
        base.Dispose(disposing);
    }
}
