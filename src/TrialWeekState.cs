/*
 * Tracks first-week onboarding progress in a JSON file that is cached in memory once loaded. Load
 * returns the same cached instance each time, so callers change its flags and pass it back to
 * Save. Each Mark method snapshots the three content unlocks, sets its step flag, saves and logs
 * the step, then calls AfterProgress. AfterProgress compares the new unlocks with the snapshot to
 * toast and log each newly opened item and the one-time completion. The TryClaim methods are
 * persisted gates that return true at most once per local day, or once ever for finalize.
 */
using System.IO;
using System.Text.Json;

namespace LorlaLor.Companion;

internal sealed class TrialWeekState
{
    public bool DockDone { get; set; }
    public bool RulesDone { get; set; }
    public bool ZoneDone { get; set; }
    public bool ShotDone { get; set; }
    public bool LogTradeDone { get; set; }
    public bool FixPlayed { get; set; }
    public bool NeuralPlayed { get; set; }
    /// <summary>
    /// The day fields hold "yyyy-MM-dd" strings, and the empty default means no claim has been
    /// recorded yet.
    /// </summary>
    public string SoftAskDay { get; set; } = "";
    public string HardAskDay { get; set; } = "";
    public string ChecklistShownDay { get; set; } = "";
    public bool FinalizeAttempted { get; set; }
    public bool ChecklistDismissed { get; set; }
    public bool CelebratedComplete { get; set; }
    public string MissionDayLogged { get; set; } = "";
}

internal static class TrialWeekStore
{
    /// <summary>
    /// Load and Save take this lock around the cache and the file.
    /// </summary>
    private static readonly object Gate = new();
    private static TrialWeekState? _cache;

    public static event Action<string>? ProgressToast;

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "LorlaLor", "Companion", "trial-week.json");

    public static TrialWeekState Load()
    {
        lock (Gate)
        {
            // After the first call the file is not read again, so edits to it on disk are not seen
            // until the process restarts.
            if (_cache != null) return _cache;
            try
            {
                if (File.Exists(FilePath))
                    _cache = JsonSerializer.Deserialize<TrialWeekState>(File.ReadAllText(FilePath)) ?? new TrialWeekState();
                else
                    _cache = new TrialWeekState();
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                // A read or parse failure yields a fresh state, and that state is cached, so later
                // loads do not retry the file.
                _cache = new TrialWeekState();
            }
            return _cache;
        }
    }

    public static void Save(TrialWeekState state)
    {
        lock (Gate)
        {
            // The cache is updated before the write, so progress holds in memory for the session
            // even if the write fails.
            _cache = state;
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(state));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Counts dock, rules, shot and log-trade; ZoneDone is not part of the count. For example, dock
    /// and shot done gives 2.
    /// </summary>
    public static int CompletedCount(TrialWeekState s) =>
        (s.DockDone ? 1 : 0) + (s.RulesDone ? 1 : 0) + (s.ShotDone ? 1 : 0) + (s.LogTradeDone ? 1 : 0);

    public static bool IsComplete(TrialWeekState s) => CompletedCount(s) >= 4;

    public static bool AskGateOpen(TrialWeekState s)
    {
        // Opens after two steps, or from mission day 3 onward even with no steps done.
        return CompletedCount(s) >= 2 || DeskEntitlement.MissionDay >= 3;
    }

    public static bool ShouldShowMissionChip()
    {
        // The chip needs a linked, non-zen account on the limited library.
        if (!DeskEntitlement.Linked || DeskEntitlement.IsZen || !DeskEntitlement.LimitedLibrary) return false;
        var v = DeskEntitlement.MissionDay;
        // It shows only on mission days 1 to 4, and not once the checklist is dismissed or all
        // four steps are done.
        if (v < 1 || v > 4) return false;
        var s = Load();
        return !s.ChecklistDismissed && !IsComplete(s);
    }

    public static string MissionChipLabel()
    {
        var s = Load();
        // For example, three steps done gives "MISSION  3/4".
        return $"MISSION  {CompletedCount(s)}/4";
    }

    public static bool UnlockFix(TrialWeekState? s = null)
    {
        // Without the limited library every item counts as unlocked, so AfterProgress finds no
        // transitions to announce.
        if (!DeskEntitlement.LimitedLibrary) return true;
        s ??= Load();
        return s.DockDone && s.RulesDone;
    }

    public static bool UnlockNeural(TrialWeekState? s = null)
    {
        if (!DeskEntitlement.LimitedLibrary) return true;
        s ??= Load();
        // Playing FIX is enough to open REWIRE, and playing REWIRE (NeuralPlayed) opens ZONE
        // audio, so the unlocks can cascade.
        return s.ShotDone || s.FixPlayed;
    }

    public static bool UnlockZoneAudio(TrialWeekState? s = null)
    {
        if (!DeskEntitlement.LimitedLibrary) return true;
        s ??= Load();
        return s.NeuralPlayed || s.LogTradeDone;
    }

    /// <summary>
    /// Any kind other than Rewire and Primer gets the ZONE hint.
    /// </summary>
    public static string UnlockHint(ZoneKind kind) => kind switch
    {
        ZoneKind.Rewire => "Take a chart shot or play FIX to unlock REWIRE.",
        ZoneKind.Primer => "Open your chart and add a rule to unlock TRADE IN THE ZONE.",
        _ => "Log a trade or play REWIRE to unlock ZONE.",
    };

    private static void Toast(string message) => ProgressToast?.Invoke(message);

    private static void AfterProgress(AccountStore? account, bool fixWas, bool neuralWas, bool zoneWas)
    {
        var s = Load();
        var fix = UnlockFix(s);
        var neural = UnlockNeural(s);
        var audio = UnlockZoneAudio(s);
        // Each toast fires only on a false-to-true change against the snapshot taken before the
        // step was recorded.
        if (!fixWas && fix)
        {
            Toast("UNLOCKED TRADE IN THE ZONE - audio designed to fix your trading issues");
            if (account is { Linked: true })
                TzApi.LogEventAsync(account, "companion_week1_unlock", "trade_in_the_zone");
        }
        if (!neuralWas && neural)
        {
            Toast("UNLOCKED REWIRE - sharpen your mind while you trade");
            if (account is { Linked: true })
                TzApi.LogEventAsync(account, "companion_week1_unlock", "rewire");
        }
        if (!zoneWas && audio)
        {
            Toast("UNLOCKED ZONE - stay in the zone whatever happens");
            if (account is { Linked: true })
                TzApi.LogEventAsync(account, "companion_week1_unlock", "zone");
        }
        if (IsComplete(s) && !s.CelebratedComplete)
        {
            // The flag is saved before the toast, so the completion message and event happen once
            // across runs.
            s.CelebratedComplete = true;
            Save(s);
            Toast("System installed on your chart");
            if (account is { Linked: true })
                TzApi.LogEventAsync(account, "companion_week1_complete", "done");
        }
        // The checklist form is notified on every call, including when nothing newly unlocked.
        Week1ChecklistForm.NotifyProgress();
    }

    public static void MarkDock(AccountStore? account)
    {
        // The snapshot must come before the flag is set; taken afterward, AfterProgress would see
        // no change and announce nothing.
        var (fix, neural, audio) = SnapshotUnlocks();
        var s = Load();
        // A step already done returns before saving or logging, so repeated calls are no-ops.
        if (s.DockDone) return;
        s.DockDone = true;
        Save(s);
        TzApi.LogEventAsync(account, "companion_week1_step", "dock");
        AfterProgress(account, fix, neural, audio);
    }

    public static void MarkRules(AccountStore? account)
    {
        var (fix, neural, audio) = SnapshotUnlocks();
        var s = Load();
        if (s.RulesDone) return;
        s.RulesDone = true;
        Save(s);
        TzApi.LogEventAsync(account, "companion_week1_step", "rules");
        AfterProgress(account, fix, neural, audio);
    }

    public static void MarkZone(AccountStore? account)
    {
        var (fix, neural, audio) = SnapshotUnlocks();
        var s = Load();
        if (s.ZoneDone) return;
        s.ZoneDone = true;
        Save(s);
        TzApi.LogEventAsync(account, "companion_week1_step", "zone");
        AfterProgress(account, fix, neural, audio);
    }

    public static void MarkShot(AccountStore? account)
    {
        var (fix, neural, audio) = SnapshotUnlocks();
        var s = Load();
        if (s.ShotDone) return;
        s.ShotDone = true;
        Save(s);
        TzApi.LogEventAsync(account, "companion_week1_step", "chart_shot");
        AfterProgress(account, fix, neural, audio);
    }

    public static void MarkLogTrade(AccountStore? account)
    {
        var (fix, neural, audio) = SnapshotUnlocks();
        var s = Load();
        if (s.LogTradeDone) return;
        s.LogTradeDone = true;
        Save(s);
        TzApi.LogEventAsync(account, "companion_week1_step", "log_trade");
        AfterProgress(account, fix, neural, audio);
    }

    /// <summary>
    /// Same as MarkShot, except the account may be omitted and the step event is sent only for a
    /// linked account.
    /// </summary>
    public static void MarkShotLocal(AccountStore? account = null)
    {
        var (fix, neural, audio) = SnapshotUnlocks();
        var s = Load();
        if (s.ShotDone) return;
        s.ShotDone = true;
        Save(s);
        if (account is { Linked: true })
            TzApi.LogEventAsync(account, "companion_week1_step", "chart_shot");
        AfterProgress(account, fix, neural, audio);
    }

    public static void MarkPlay(AccountStore? account, ZoneKind kind)
    {
        var (fix, neural, audio) = SnapshotUnlocks();
        var s = Load();
        var changed = false;
        switch (kind)
        {
            // The when guards make a replay fall through with changed still false, so nothing is
            // saved or logged again.
            case ZoneKind.Primer when !s.FixPlayed:
                s.FixPlayed = true;
                changed = true;
                TzApi.LogEventAsync(account, "companion_week1_step", "fix_play");
                break;
            case ZoneKind.Rewire when !s.NeuralPlayed:
                s.NeuralPlayed = true;
                changed = true;
                TzApi.LogEventAsync(account, "companion_week1_step", "neural_play");
                break;
            case ZoneKind.Beat:
                // Beat delegates to MarkZone, which takes its own snapshot and calls
                // AfterProgress, so this method returns at once to avoid a second pass.
                MarkZone(account);
                return;
        }
        if (!changed) return;
        Save(s);
        AfterProgress(account, fix, neural, audio);
    }

    private static (bool Fix, bool Neural, bool Audio) SnapshotUnlocks()
    {
        var s = Load();
        return (UnlockFix(s), UnlockNeural(s), UnlockZoneAudio(s));
    }

    public static void NoteMissionDay(AccountStore account, int missionDay)
    {
        if (!account.Linked || missionDay <= 0) return;
        // Uses the UTC day, unlike the local day the ask and checklist gates use, so this event is
        // sent at most once per UTC calendar day.
        var day = DateTime.UtcNow.ToString("yyyy-MM-dd");
        var s = Load();
        if (string.Equals(s.MissionDayLogged, day, StringComparison.Ordinal)) return;
        s.MissionDayLogged = day;
        Save(s);
        // For example, mission day 3 logs "day_3".
        TzApi.LogEventAsync(account, "companion_mission_day", "day_" + missionDay);
    }

    /// <summary>
    /// Local time, so the daily gates below reset at local midnight.
    /// </summary>
    private static string LocalDay() => DateTime.Now.ToString("yyyy-MM-dd");

    public static bool TryClaimSoftAsk()
    {
        var s = Load();
        var day = LocalDay();
        if (string.Equals(s.SoftAskDay, day, StringComparison.Ordinal)) return false;
        s.SoftAskDay = day;
        Save(s);
        return true;
    }

    public static bool TryClaimHardAsk()
    {
        var s = Load();
        var day = LocalDay();
        if (string.Equals(s.HardAskDay, day, StringComparison.Ordinal)) return false;
        s.HardAskDay = day;
        Save(s);
        return true;
    }

    public static bool TryClaimChecklistShow()
    {
        var s = Load();
        // A dismissed or completed checklist is never claimed again, whatever the day.
        if (s.ChecklistDismissed || IsComplete(s)) return false;
        var day = LocalDay();
        if (string.Equals(s.ChecklistShownDay, day, StringComparison.Ordinal)) return false;
        s.ChecklistShownDay = day;
        Save(s);
        return true;
    }

    public static void DismissChecklist()
    {
        var s = Load();
        s.ChecklistDismissed = true;
        Save(s);
    }

    public static bool TryClaimFinalize()
    {
        var s = Load();
        // Persisted, so finalize can be claimed once across all runs.
        if (s.FinalizeAttempted) return false;
        s.FinalizeAttempted = true;
        Save(s);
        return true;
    }
}
