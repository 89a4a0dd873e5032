using System.Windows.Forms;

namespace LorlaLor.Companion;

/// <summary>
/// Decides when the trial week's checklist and asks open beside the desk. It only shows prompts;
/// access still comes from DeskEntitlement alone.
/// </summary>
internal static class TrialAskController
{
    public static void ShowPain(Control host, AccountStore account) =>
        ResetYourselfForm.ShowNear(host, account, TrialAskKind.Pain);

    /// <summary>
    /// After a poll: the checklist opens by itself at most once a local day, while the mission chip
    /// shows and no checklist is already open.
    /// </summary>
    public static void MaybeShowChecklist(Control hud, AccountStore account, Action openZone, Action openRules,
        Action openShots, Action openLog, Action onLater)
    {
        if (!TrialWeekStore.ShouldShowMissionChip() || Week1ChecklistForm.IsActive) return;
        // Claimed only once the other checks pass, so a skipped poll does not use up the day.
        if (!TrialWeekStore.TryClaimChecklistShow()) return;
        Week1ChecklistForm.ShowNear(hud, account, openZone, openRules, openShots, openLog, onLater);
    }

    /// <summary>The mission chip was tapped: the same checklist, without the daily claim.</summary>
    public static void OpenChecklist(Control hud, AccountStore account, Action openZone, Action openRules,
        Action openShots, Action openLog, Action onLater)
    {
        if (!TrialWeekStore.ShouldShowMissionChip() || Week1ChecklistForm.IsActive) return;
        Week1ChecklistForm.ShowNear(hud, account, openZone, openRules, openShots, openLog, onLater);
    }

    /// <summary>
    /// After a poll: the hard ask on mission day 7 and once the mission is over, else the soft ask
    /// from day 5 while the ask gate is open; each at most once a local day. Zen users get
    /// neither, and nothing opens over the checklist or another prompt.
    /// </summary>
    public static void MaybeScheduledAsk(Control hud, AccountStore account)
    {
        if (DeskEntitlement.IsZen || Week1ChecklistForm.IsActive || ResetYourselfForm.IsActive) return;
        var day = DeskEntitlement.MissionDay;
        if (day == 7 || DeskEntitlement.MissionOver)
        {
            if (TrialWeekStore.TryClaimHardAsk()) ResetYourselfForm.ShowNear(hud, account, TrialAskKind.Hard);
        }
        else if (day >= 5 && TrialWeekStore.AskGateOpen(TrialWeekStore.Load()) && TrialWeekStore.TryClaimSoftAsk())
            ResetYourselfForm.ShowNear(hud, account, TrialAskKind.Soft);
    }
}
