/*
 * Drives the LOG TRADE and candle-alert windows as a user would, on the UI thread, then checks
 * what reached the journal API and the local stores. Each test creates an account through StubApi
 * off the UI thread with Net. It then opens a desk with OnDesk, which always exits it afterwards,
 * and clicks BrandButtons found by their label. Once the form closes, results are read back: the
 * open trade through LastTradeAsync, the session through TzApi.FetchAsync, and saved preferences
 * from their files.
 */
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using static LorlaLor.Companion.Tests.Ui;

namespace LorlaLor.Companion.Tests;

// LOG TRADE and candle alerts, the side panels beside the desk, clicked through against the journal
// API stand-in.
public class SidePanelTests
{
    /// <summary>
    /// Finds a button by its exact label. A missing button yields null, which the PumpUntil waits
    /// below rely on.
    /// </summary>
    private static BrandButton Button(Control root, string label) => Find<BrandButton>(root, b => b.Label == label);

    // Calls to the stand-in made off the UI thread, so their awaits don't wait on it.
    private static T Net<T>(Func<Task<T>> call) => Task.Run(call).GetAwaiter().GetResult();

    // A desk as Main starts it, on the UI thread.
    private static void OnDesk(Action<HudForm> body) => On(() =>
    {
        var hud = Desk();
        try { body(hud); }
        finally { Exit(hud); }
    });

    /// <summary>
    /// Reads the open trades with the account's bearer token and returns the first. A fresh account
    /// per test makes that the one just logged.
    /// </summary>
    private static async Task<JsonElement> LastTradeAsync(AccountStore account)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", account.Token);
        using var doc = JsonDocument.Parse(await http.GetStringAsync(TzApi.BaseUrl + "pvt/sessionControl/trades/open"));
        // Clone is needed because the element would be invalid once the JsonDocument is disposed
        // at the end of the method.
        return doc.RootElement.GetProperty("data").GetProperty("trades")[0].Clone();
    }

    [Fact]
    public void LoggedTradeLandsOnTheSessionWithItsRulesTagsAndChart()
    {
        var account = Net(() => StubApi.NewAccountAsync()).Store;
        var live = Net(async () =>
        {
            // A strategy with one rule is saved first, so FetchAsync returns a strategy id; the
            // session check below expects that same id.
            await TzApi.SaveStrategyAsync(account, "Breakout", new[] { "Wait for the close" });
            return await TzApi.FetchAsync(account);
        });
        var logged = 0;
        OnDesk(hud =>
        {
            // The two arrays are the rules confirmed and the rules skipped on the desk, in
            // category|text form. The trade stores them as confirmedRules and skippedRules, and
            // the callback counts successful logs.
            LogTradeForm.ShowNear(hud, account, live.Strategies, live.StrategyId, new[] { "ENTRY|WAIT FOR THE CLOSE" }, new[] { "STOP|STOP IS PLACED" }, () => logged++);
            var form = Application.OpenForms.OfType<LogTradeForm>().Single();
            // BROKE is already picked: a rule was ticked broken on the desk.
            Click(Button(form, "LOSS"));
            Click(Button(form, "FOMO"));
            // The form's only ComboBox holds the market, so setting its Text picks XAUUSD.
            Find<ComboBox>(form, _ => true).Text = "XAUUSD";
            Click(Button(form, "SHORT"));
            // The tag buttons are not there at once, so messages are pumped until A+ SETUP exists.
            Assert.True(PumpUntil(() => Button(form, "A+ SETUP") != null));
            Click(Button(form, "A+ SETUP"));
            // The 60-pixel-wide TextBox is the R field. R of 2 with outcome LOSS gives the -2.0
            // cumulative R checked below.
            Find<TextBox>(form, t => t.Width == 60).Text = "2";
            var slot = Find<ChartSlotPick>(form, _ => true);
            // OnMouseDown is protected, so reflection raises it. A left press 4 pixels in from the
            // right edge picks the slot the trade records as after.
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(slot, new object[] { new MouseEventArgs(MouseButtons.Left, 1, slot.Width - 4, 4, 0) });
            // What the markup hands back after a snip.
            using (var png = new MemoryStream())
            using (var shot = new Bitmap(8, 8))
            {
                shot.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                form.AttachChart(png.ToArray());
            }

            Click(Button(form, "LOG"));
            // The form closes only after a log goes through, so waiting for disposal also waits
            // for the API call.
            Assert.True(PumpUntil(() => form.IsDisposed));
        });

        Assert.Equal(1, logged);
        var trade = Net(() => LastTradeAsync(account));
        // LOSS with a broken rule is stored as outcome loss and compliance deviated, and FOMO
        // becomes the leak category.
        Assert.Equal(("XAUUSD", "loss", "deviated", "fomo", "short"),
            (trade.GetProperty("market").GetString(), trade.GetProperty("outcome").GetString(), trade.GetProperty("compliance").GetString(),
             trade.GetProperty("leakCategoryKey").GetString(), trade.GetProperty("direction").GetString()));
        Assert.Equal("A+ SETUP", trade.GetProperty("tags")[0].GetString());
        Assert.Equal("ENTRY|WAIT FOR THE CLOSE", trade.GetProperty("confirmedRules")[0].GetString());
        Assert.Equal("STOP|STOP IS PLACED", trade.GetProperty("skippedRules")[0].GetString());
        Assert.Equal("after", trade.GetProperty("charts")[0].GetProperty("slot").GetString());
        var session = Net(() => TzApi.FetchAsync(account));
        // One trade at -2R, on the strategy the form was given.
        Assert.Equal((1, -2.0, live.StrategyId), (session.TradeCount, session.CumulativeR, session.StrategyId));
        // Logging also records the last market used and ticks the trial week's log-trade step.
        Assert.Equal("XAUUSD", MarketHistoryStore.Last);
        Assert.True(TrialWeekStore.Load().LogTradeDone);
    }

    [Fact]
    public void RefusedTradeShowsWhyAndTheFormStaysOpen()
    {
        var account = Net(() => StubApi.NewAccountAsync()).Store;
        OnDesk(hud =>
        {
            // The callback throws, so a log that got through would fail the test; only validation
            // messages are expected here.
            LogTradeForm.ShowNear(hud, account, Array.Empty<StrategyOption>(), 0, Array.Empty<string>(), new[] { "STOP|STOP IS PLACED" }, () => throw new InvalidOperationException("not logged"));
            var form = Application.OpenForms.OfType<LogTradeForm>().Single();
            // Typing in the log form keeps the desk from moving or hiding under it.
            Assert.True(FocusGuard.TypingElsewhere);

            Click(Button(form, "LOG"));
            // Validation stops at the first problem: outcome first, then what broke because a rule
            // was skipped, then R as a number. Each LOG press shows the next message.
            Assert.True(PumpUntil(() => Find<Label>(form, l => l.Text == "Pick win, loss, or breakeven.") != null));
            Click(Button(form, "WIN"));
            Click(Button(form, "LOG"));
            Assert.True(PumpUntil(() => Find<Label>(form, l => l.Text == "Pick what broke when you broke rules.") != null));
            // The text two is not a number, so this LOG is refused with the R message.
            Find<TextBox>(form, t => t.Width == 60).Text = "two";
            Click(Button(form, "LOG"));
            Assert.NotNull(Find<Label>(form, l => l.Text == "R is a number, like 1.5 or -1."));
            Assert.True(LogTradeForm.IsActive);
            // The refused logs started no session.
            Assert.Null(Net(() => TzApi.FetchAsync(account)).SessionId);

            // CANCEL closes the form and clears both the active flag and the focus guard.
            Click(Button(form, "CANCEL"));
            Assert.False(LogTradeForm.IsActive);
            Assert.False(FocusGuard.TypingElsewhere);
        });
    }

    [Fact]
    public void SavedCandleAlertsAreWrittenAndPublishedToTheLiveSession()
    {
        var account = Net(() => StubApi.NewAccountAsync()).Store;
        // A live desk session is started first so the saved preferences have a session to be
        // published to.
        var sessionId = Net(() => TzApi.StartDeskSessionAsync(account));
        CandleAlertPrefs saved = null;
        OnDesk(hud =>
        {
            CandleAlertForm.ShowNear(hud, account, sessionId, p => saved = p);
            var form = Application.OpenForms.OfType<CandleAlertForm>().Single();
            Click(Button(form, "ON"));
            // Labels such as 15M appear in two button groups. The first 1H sets the candle
            // timeframe, and the 15M with a different parent is the lead, giving 900 seconds.
            var hour = Button(form, "1H");
            Click(hour);
            Click(Find<BrandButton>(form, b => b.Label == "15M" && b.Parent != hour.Parent));
            Click(Button(form, "MATCH AT CLOSE"));
            // The expected status line comes from CandleAlertPrefs itself for a chart-synced
            // setting, so the test does not hard-code its wording.
            Assert.NotNull(Find<Label>(form, l => l.Text == new CandleAlertPrefs { ChartSynced = true }.MatchStatusLine()));
            // The plus glyph changes the chart offset; the test checks only that the callback and
            // the saved file agree on it.
            Click(Find<GlyphButton>(form, g => g.Icon == GlyphIcon.Plus));
            Click(Button(form, "SAVE"));
            Assert.True(PumpUntil(() => form.IsDisposed));
        });

        var file = CandleAlertPrefs.Load();
        // 60 minutes and 900 seconds come from the 1H and 15M clicks.
        Assert.Equal((true, 60, 900, true), (file.Enabled, file.CandleMinutes, file.LeadSeconds, file.ChartSynced));
        Assert.Equal(file.ChartOffsetSeconds, saved.ChartOffsetSeconds);
        var live = Net(() => TzApi.FetchAsync(account));
        Assert.Equal((60, 900), (live.CandleMinutes, live.LeadSeconds));
    }

    [Fact]
    public void LeadTheTimeframeCannotTakeIsNotOffered()
    {
        CandleAlertPrefs saved = null;
        OnDesk(hud =>
        {
            // A null session id and a new AccountStore: the result is read only from the callback.
            CandleAlertForm.ShowNear(hud, new AccountStore(), null, p => saved = p);
            var form = Application.OpenForms.OfType<CandleAlertForm>().Single();
            var hour = Button(form, "1H");
            Click(hour);
            Click(Find<BrandButton>(form, b => b.Label == "15M" && b.Parent != hour.Parent));
            // The timeframe drops to 5M after a 15M lead was chosen, so a 15M lead no longer fits.
            Click(Find<BrandButton>(form, b => b.Label == "5M" && b.Parent == hour.Parent));

            // All BrandButtons sharing 15S's parent are the lead options on offer.
            var leads = All(Button(form, "15S").Parent).OfType<BrandButton>().ToList();
            Assert.Equal(new[] { "15S", "30S", "1M" }, leads.Select(b => b.Label));
            // The chosen lead falls back to 30S, which is then saved.
            Assert.Equal("30S", leads.Single(b => b.Primary).Label);
            Click(Button(form, "SAVE"));
            Assert.True(PumpUntil(() => form.IsDisposed));
        });
        Assert.Equal((5, 30), (saved.CandleMinutes, saved.LeadSeconds));
    }
}
