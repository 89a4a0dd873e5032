/*
 * Runs the desk's account linking, snapshot fetches, session lifecycle, trade logging, entitlement
 * and catalog reads, audio caching, checkout and policy refresh end to end against StubApi. Each
 * test creates its own account through StubApi.NewAccountAsync, so no test depends on another
 * test's AccountStore. The collection attribute makes tests in the StubApi collection run one at a
 * time. Several assertions read static state on DeskEntitlement and CompanionPolicyStore that
 * TzApi.FetchBrandAsync fills in, so in those tests the fetch must come before the checks.
 */
namespace LorlaLor.Companion.Tests;

// TzApi and CompanionPolicyStore against the journal API stand-in, as the desk calls them.
[Collection("StubApi")]
public class ApiTests
{
    [Fact]
    public async Task LinksByPhoneCodePasswordAndSignUp()
    {
        StubAccount phone = await StubApi.NewAccountAsync();
        string code = await StubApi.PhoneCodeAsync(phone.Email);
        var byCode = new AccountStore();
        // The code is split by a space after its third character, so this passes only if
        // LinkCodeAsync accepts a code with whitespace inside it.
        await TzApi.LinkCodeAsync(byCode, code.Substring(0, 3) + " " + code.Substring(3));
        Assert.True((await TzApi.FetchAsync(byCode)).Linked);

        var byPassword = new AccountStore();
        // The email is padded with spaces, so linking succeeds only if it is trimmed before the
        // lookup.
        await TzApi.LinkPasswordAsync(byPassword, " " + phone.Email + " ", phone.Password);
        Assert.True((await TzApi.FetchAsync(byPassword)).Linked);

        string email = $"new{Guid.NewGuid():N}@stub.example";
        var bySignUp = new AccountStore();
        await TzApi.LinkSignUpAsync(bySignUp, email, "pass-1", "");
        Assert.True((await TzApi.FetchAsync(bySignUp)).Linked);
        // Signing in with the new credentials on a fresh store proves the sign-up created a real
        // account; a refusal would throw and fail the test.
        await TzApi.LinkPasswordAsync(new AccountStore(), email, "pass-1");
    }

    [Fact]
    public async Task RefusedLinksShowTheServersMessageAndKeepTheEarlierToken()
    {
        StubAccount phone = await StubApi.NewAccountAsync();
        // The desk starts out holding the phone account's token, so the last assertion can check
        // that no refused link replaced it.
        var desk = new AccountStore { Token = phone.Store.Token };

        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => TzApi.LinkPasswordAsync(desk, phone.Email, "wrong"));
        Assert.Contains("don't match", wrong.Message);
        string code = await StubApi.PhoneCodeAsync(phone.Email);
        // Redeeming the code once on a separate store makes the desk's attempt take the
        // already-used path.
        await TzApi.LinkCodeAsync(new AccountStore(), code);
        var used = await Assert.ThrowsAsync<InvalidOperationException>(() => TzApi.LinkCodeAsync(desk, code));
        Assert.Contains("already used", used.Message);
        var taken = await Assert.ThrowsAsync<InvalidOperationException>(() => TzApi.LinkSignUpAsync(desk, phone.Email, "x", "Ann"));
        Assert.Contains("already exists", taken.Message);
        Assert.Equal(phone.Store.Token, desk.Token);
    }

    [Fact]
    public async Task FetchShowsThePickedStrategyAloneThenTheLiveSessionsNumbers()
    {
        AccountStore account = (await StubApi.NewAccountAsync()).Store;
        // The three rules come back as two: text is trimmed and upper-cased, and "retest" is
        // dropped as a case-insensitive duplicate of "Retest", with every rule filed under ENTRY.
        await TzApi.SaveStrategyAsync(account, "Breakout", new[] { " wait for the close ", "Retest", "retest" });

        LiveSnapshot idle = await TzApi.FetchAsync(account);
        Assert.Null(idle.SessionId);
        Assert.Equal("Breakout", idle.StrategyName);
        Assert.Equal(new[] { "ENTRY|WAIT FOR THE CLOSE", "ENTRY|RETEST" }, idle.Rules.Select(r => r.Section + "|" + r.Text));

        int sessionId = await TzApi.StartDeskSessionAsync(account, idle.StrategyId, "short");
        // The 15 and 30 reappear in the snapshot as CandleMinutes and LeadSeconds.
        await TzApi.UpdateSessionDeskAsync(account, sessionId, 15, 30);
        LiveSnapshot live = await TzApi.FetchAsync(account);
        Assert.Equal(sessionId, live.SessionId);
        Assert.Equal("DESK JOURNAL SESSION", live.Keystone);
        Assert.Equal(idle.StrategyId, live.StrategyId);
        Assert.Equal(idle.Rules, live.Rules);
        // MaxLoss is never set in this test, so the 20 is the account's own value.
        Assert.Equal((20, 15, 30), (live.MaxLoss, live.CandleMinutes, live.LeadSeconds));

        // A token the journal no longer knows signs the desk out.
        var stale = new AccountStore { Token = "eyJ.gone.token" };
        Assert.False((await TzApi.FetchAsync(stale)).Linked);
        // The fetch unlinks the store itself, not only the snapshot it returns.
        Assert.False(stale.Linked);
    }

    [Fact]
    public async Task StartKeepsTheLiveSessionAndCloseEndsIt()
    {
        AccountStore account = (await StubApi.NewAccountAsync()).Store;
        int first = await TzApi.StartDeskSessionAsync(account);
        // A second start while a session is live returns the same id and opens no new session.
        Assert.Equal(first, await TzApi.StartDeskSessionAsync(account));

        await TzApi.CloseSessionAsync(account);
        Assert.Null((await TzApi.FetchAsync(account)).SessionId);
        // Closing when no session is live throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => TzApi.CloseSessionAsync(account));
        Assert.NotEqual(first, await TzApi.StartDeskSessionAsync(account));
    }

    [Fact]
    public async Task EnsureKeepsTodaysSessionAndReplacesYesterdays()
    {
        StubAccount trader = await StubApi.NewAccountAsync();
        int today = await TzApi.EnsureDeskSessionAsync(trader.Store);
        Assert.Equal(today, await TzApi.EnsureDeskSessionAsync(trader.Store));

        // Moving the account to mission day 2 turns the existing session into yesterday's, so
        // Ensure replaces it, and the new session becomes the live one.
        await StubApi.SetMissionDayAsync(trader.Email, 2);
        int next = await TzApi.EnsureDeskSessionAsync(trader.Store);
        Assert.NotEqual(today, next);
        Assert.Equal(next, (await TzApi.FetchAsync(trader.Store)).SessionId);
    }

    [Fact]
    public async Task LoggedTradesCarryTheirOutcomeRAndLeak()
    {
        AccountStore account = (await StubApi.NewAccountAsync()).Store;
        await TzApi.StartDeskSessionAsync(account);

        // "Win " is accepted despite its case and trailing space.
        long win = await TzApi.LogSessionTradeAsync(account, new DeskSessionTradeDraft { Outcome = "Win ", Followed = true, Tags = "London open" });
        long loss = await TzApi.LogSessionTradeAsync(account, new DeskSessionTradeDraft { Outcome = "loss", RResult = 2.5, LeakCategoryKey = "FOMO" });
        await TzApi.LogSessionTradeAsync(account, new DeskSessionTradeDraft { Outcome = "breakeven", RResult = 3, Followed = true });
        // Ids grow with each trade logged.
        Assert.True(win > 0 && loss > win);

        LiveSnapshot live = await TzApi.FetchAsync(account);
        // The total is only -1.5 if the loss's positive 2.5 counts against it, so the outcome
        // decides the direction, not the sign entered.
        Assert.Equal(-1.5, live.CumulativeR, 6);
        // Two drafts set Followed; the loss, which doesn't, is the one deviated trade.
        Assert.Equal((3, 2, 1, 1), (live.TradeCount, live.FollowedCount, live.DeviatedCount, live.LossCount));
        // The tag entered on the win comes back first in the tag list.
        Assert.Equal("London open", (await TzApi.FetchTradeTagsAsync(account))[0]);

        var draw = await Assert.ThrowsAsync<InvalidOperationException>(() => TzApi.LogSessionTradeAsync(account, new DeskSessionTradeDraft { Outcome = "draw", Followed = true }));
        Assert.Contains("Pick win", draw.Message);
        var noLeak = await Assert.ThrowsAsync<InvalidOperationException>(() => TzApi.LogSessionTradeAsync(account, new DeskSessionTradeDraft { Outcome = "loss" }));
        Assert.Contains("what broke", noLeak.Message);
        // Neither refused draft was stored, so the count is still 3.
        Assert.Equal(3, (await TzApi.FetchAsync(account)).TradeCount);
    }

    [Fact]
    public async Task BrandSetsTheTrialWeekAndAPartnersMark()
    {
        AccountStore trial = (await StubApi.NewAccountAsync()).Store;
        // A new account with no partner gets the default mark by reference, and the fetch fills
        // DeskEntitlement for a day-1 trial with seven days left.
        Assert.Same(BrandMark.LorlaLor, await TzApi.FetchBrandAsync(trial));
        Assert.Equal((true, false, 1, 7), (DeskEntitlement.IsTrial, DeskEntitlement.IsZen, DeskEntitlement.MissionDay, DeskEntitlement.MissionDaysLeft));
        Assert.True(DeskEntitlement.LimitedLibrary);

        // Day 9 is past the seven-day trial, so MissionOver is true and the zone can't be played;
        // the partner's mark and creative replace the defaults.
        AccountStore partnered = (await StubApi.NewAccountAsync(missionDay: 9, partner: "northdesk")).Store;
        BrandMark brand = await TzApi.FetchBrandAsync(partnered);
        Assert.Equal(("North Desk", "#2EC4B6"), (brand.Name, brand.AccentHex));
        Assert.NotNull(await TzApi.DownloadIconAsync(new Uri(brand.IconUrl!)));
        Assert.Equal("North Desk live room", CompanionPolicyStore.PartnerCreative?.Label);
        Assert.False(CompanionPolicyStore.AdFree);
        Assert.True(DeskEntitlement.MissionOver);
        Assert.False(DeskEntitlement.CanPlayZone);

        // Fetching the brand for an unlinked store resets the static entitlement and clears the
        // partner creative, so later tests don't inherit this partner.
        await TzApi.FetchBrandAsync(new AccountStore());
        Assert.False(DeskEntitlement.Linked);
        Assert.Null(CompanionPolicyStore.PartnerCreative);
    }

    [Fact]
    public async Task TheTrialWeekOpensOnlyTheTrialSetOfEachCatalog()
    {
        AccountStore account = (await StubApi.NewAccountAsync()).Store;
        await TzApi.FetchBrandAsync(account);

        var beats = await TzApi.FetchBeatsAsync(account);
        Assert.Equal(new[] { "WAR ROOM", "LASER FOCUS", "FLOW SYNC", "TILT BREAKER", "DEEP WORK", "CORE REWIRE", "NEURAL RECOVERY" }, beats.Select(t => t.Title));
        // All seven beats are listed in order, but the trial opens only three of them.
        Assert.Equal(new[] { "WAR ROOM", "LASER FOCUS", "TILT BREAKER" }, beats.Where(t => !t.Locked).Select(t => t.Title));
        // With headphones off, the first track comes back under a different id.
        Assert.Equal("s-war-room", (await TzApi.FetchBeatsAsync(account, headphones: false))[0].Id);

        var rewire = await TzApi.FetchRewireAsync(account, audible: true);
        // Rewire lists three tracks, and only DISCIPLINE is open.
        Assert.Equal(new[] { "DISCIPLINE" }, rewire.Where(t => !t.Locked).Select(t => t.Title));
        Assert.Equal(3, rewire.Count);

        var primers = await TzApi.FetchPrimersAsync(account);
        Assert.Equal(new[] { "FOMO", "HESITATION", "REVENGE" }, primers.Where(t => !t.Locked).Select(t => t.Title));
        Assert.Equal("Trust the plan", primers.Single(t => t.Title == "HESITATION").Subtitle);
    }

    [Fact]
    public async Task ZoneAudioIsCachedOnceForTheTrackAndVersion()
    {
        AccountStore account = (await StubApi.NewAccountAsync()).Store;
        ZoneTrack track = (await TzApi.FetchBeatsAsync(account))[0];

        string path = await TzApi.CacheZoneAudioAsync(account, track);
        // The file name carries the track and a version number, so a changed version gets a file
        // of its own.
        Assert.Equal("Beat_b_war_room_3.mp3", Path.GetFileName(path));
        byte[] bytes = File.ReadAllBytes(path);
        Assert.True(bytes.Length > 1024);
        // The download is a real audio file over 1 KB that starts with a RIFF header, not an error
        // body.
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        // The cached file answers without asking the server, even for a token it would refuse.
        Assert.Equal(path, await TzApi.CacheZoneAudioAsync(new AccountStore { Token = "refused" }, track));
    }

    [Fact]
    public async Task CheckoutOpensAPageAndTheAccountStaysOnItsTrial()
    {
        AccountStore account = (await StubApi.NewAccountAsync()).Store;
        // The plan name is trimmed and matched regardless of case.
        string url = await TzApi.CreateBillingCheckoutAsync(account, " Zen_Monthly ");
        Assert.StartsWith(StubApi.Root, url);
        // The checkout page is served from StubApi.Root and says it takes no payment.
        using (var http = new HttpClient()) Assert.Contains("no payment", await http.GetStringAsync(url));

        await TzApi.FetchBrandAsync(account);
        // Opening a checkout does not upgrade the account; after a brand refresh it is still on
        // its trial.
        Assert.True(DeskEntitlement.IsTrial);
        Assert.False(DeskEntitlement.IsZen);
        // An unknown plan name is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => TzApi.CreateBillingCheckoutAsync(account, "lifetime"));
    }

    [Fact]
    public async Task RefreshReadsTheUpdateAndAdPolicy()
    {
        await CompanionPolicyStore.RefreshAsync(force: true);
        CompanionPolicy policy = CompanionPolicyStore.Current;
        Assert.Equal(("0.2.0", "0.1.0", "https://desk.example/overlay/"), (policy.LatestVersion, policy.MinVersion, policy.DownloadUrl));
        Assert.True(policy.AdsEnabled);
        // The creatives keep the server's order, the weight-3 one first.
        Assert.Equal(new[] { 3d, 1d }, policy.AdCreatives.Select(c => c.Weight));
        Assert.Equal((25, 48, 40), (policy.AdRotateSeconds, policy.AdBarHeight, policy.AdMarkupHeight));
    }
}
