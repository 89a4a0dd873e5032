// Stores and entitlement are process-wide statics: run tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorlaLor.Companion.Tests;

/// <summary>
/// Checks the trial-week progress toasts, the once-a-day claims, and how the mission day sets
/// DeskEntitlement's flags.
/// </summary>
public class TrialTests
{
    /// <summary>
    /// Expected toast texts, compared in order with what ProgressToast raises.
    /// </summary>
    private const string Fix = "UNLOCKED TRADE IN THE ZONE - audio designed to fix your trading issues";
    private const string Rewire = "UNLOCKED REWIRE - sharpen your mind while you trade";
    private const string Zone = "UNLOCKED ZONE - stay in the zone whatever happens";
    private const string Installed = "System installed on your chart";

    /// <summary>
    /// Starts from a fresh TrialWeekState and collects every toast raised while the steps run. The
    /// handler is removed in finally so a failing step does not leave it attached to the static
    /// event for later tests.
    /// </summary>
    private static List<string> Toasts(Action steps)
    {
        var seen = new List<string>();
        Action<string> add = seen.Add;
        TrialWeekStore.Save(new TrialWeekState());
        TrialWeekStore.ProgressToast += add;
        try { steps(); }
        finally { TrialWeekStore.ProgressToast -= add; }
        return seen;
    }

    /// <summary>
    /// A linked trial on mission day 2, inside the week.
    /// </summary>
    private static void Trial() => DeskEntitlement.Set(linked: true, isTrial: true, isZen: false, missionDay: 2);

    [Fact]
    public void EachUnlockToastsOnceWhenItsStepsAreDoneAndTheWeekCompletesOnce()
    {
        Trial();
        var toasts = Toasts(() =>
        {
            TrialWeekStore.MarkDock(null);
            TrialWeekStore.MarkRules(null);
            TrialWeekStore.MarkShot(null);
            TrialWeekStore.MarkLogTrade(null);
            // The second MarkLogTrade checks that a step already done raises nothing again.
            TrialWeekStore.MarkLogTrade(null);
        });
        // Four toasts in this order, with the week's completion message last and raised once.
        Assert.Equal(new[] { Fix, Rewire, Zone, Installed }, toasts);
        Assert.True(TrialWeekStore.Load().CelebratedComplete);
    }

    [Fact]
    public void PlayingFixUnlocksRewireAndPlayingRewireUnlocksZone()
    {
        Trial();
        var toasts = Toasts(() =>
        {
            TrialWeekStore.MarkPlay(null, ZoneKind.Primer);
            TrialWeekStore.MarkPlay(null, ZoneKind.Rewire);
        });
        // Two plays give two toasts, each the next unlock, with no toast for the first tier
        // itself.
        Assert.Equal(new[] { Rewire, Zone }, toasts);
    }

    [Fact]
    public void TheFullLibraryToastsNoUnlocks()
    {
        // Without a trial the full library is already open, so marking steps unlocks nothing.
        DeskEntitlement.Set(linked: true, isTrial: false, isZen: true);
        var toasts = Toasts(() =>
        {
            TrialWeekStore.MarkDock(null);
            TrialWeekStore.MarkRules(null);
        });
        Assert.Empty(toasts);
    }

    [Fact]
    public void EachDailyClaimIsGrantedOncePerDay()
    {
        // Yesterday's dates make the soft ask and the checklist claimable today, and the hard ask
        // starts unset. Each claim succeeds once and is refused on the second try the same day.
        var yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
        TrialWeekStore.Save(new TrialWeekState { SoftAskDay = yesterday, ChecklistShownDay = yesterday });
        Assert.True(TrialWeekStore.TryClaimSoftAsk());
        Assert.False(TrialWeekStore.TryClaimSoftAsk());
        Assert.True(TrialWeekStore.TryClaimHardAsk());
        Assert.False(TrialWeekStore.TryClaimHardAsk());
        Assert.True(TrialWeekStore.TryClaimChecklistShow());
        Assert.False(TrialWeekStore.TryClaimChecklistShow());
    }

    [Fact]
    public void ADismissedChecklistIsNeverClaimed()
    {
        TrialWeekStore.Save(new TrialWeekState());
        TrialWeekStore.DismissChecklist();
        // Dismissing the checklist blocks its daily claim even on a fresh state.
        Assert.False(TrialWeekStore.TryClaimChecklistShow());
    }

    [Fact]
    public void AMissionDayInsideTheWeekOpensItsWindow()
    {
        DeskEntitlement.Set(linked: true, isTrial: true, isZen: false, missionDay: 5);
        // Days left counts today: day 5 gives 3, since days 5, 6 and 7 remain.
        Assert.Equal((true, 3), (DeskEntitlement.WithinMissionWeek, DeskEntitlement.MissionDaysLeft));
        Assert.True(DeskEntitlement.LimitedLibrary && DeskEntitlement.CanPlayZone);
        Assert.False(DeskEntitlement.MissionOver);
    }

    [Fact]
    public void DayEightEndsTheMission()
    {
        // The -2 days left passed in is reported as 0 once the week is over.
        DeskEntitlement.Set(linked: true, isTrial: true, isZen: false, missionDay: 8, missionDaysLeft: -2);
        Assert.Equal((false, 0), (DeskEntitlement.WithinMissionWeek, DeskEntitlement.MissionDaysLeft));
        Assert.True(DeskEntitlement.MissionOver);
        Assert.False(DeskEntitlement.CanPlayZone);
    }
}
