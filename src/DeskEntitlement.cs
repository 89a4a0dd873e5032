namespace LorlaLor.Companion;

/// <summary>
/// Operator tier eligibility (localStorage trader_info via overlay bootstrap).
/// </summary>
internal static class DeskEntitlement
{
    public static bool Linked { get; private set; }

    /// <summary>Active free-trial user (not paid Zen).</summary>
    public static bool IsTrial { get; private set; }

    /// <summary>Paid Zen plan.</summary>
    public static bool IsZen { get; private set; }

    /// <summary>
    /// Onboarding flow from trader_info (short-zen, immersive, …).
    /// </summary>
    public static string OnboardFlow { get; private set; } = "";

    public static string EffectiveOnboardFlow
    {
        get
        {
            var flow = (OnboardFlow ?? "").Trim().ToLowerInvariant();
            return flow.Length > 0 ? flow : "baseline";
        }
    }

    /// <summary>Mission day (1–7 inside the week).</summary>
    public static int MissionDay { get; private set; }

    /// <summary>Days left inclusive of today.</summary>
    public static int MissionDaysLeft { get; private set; }

    /// <summary>True while the mission trial window is open.</summary>
    public static bool WithinMissionWeek { get; private set; }

    /// <summary>
    /// Arcade play unlocked — Zen, or trial still inside its mission week.
    /// </summary>
    public static bool CanPlayZone => Linked && (IsZen || (IsTrial && WithinMissionWeek));

    /// <summary>Trial user without Zen, still inside the mission week.</summary>
    public static bool LimitedLibrary => Linked && IsTrial && !IsZen && WithinMissionWeek;

    /// <summary>Trial mission has ended without Zen.</summary>
    public static bool MissionOver =>
        Linked && !IsZen && (MissionDay >= 8 || (IsTrial && !WithinMissionWeek));

    /// <summary>
    /// Resets to the unlinked state; every derived flag then reads false.
    /// </summary>
    public static void Clear()
    {
        Linked = false;
        IsTrial = false;
        IsZen = false;
        OnboardFlow = "";
        MissionDay = 0;
        MissionDaysLeft = 0;
        WithinMissionWeek = false;
    }

    public static void Set(
        bool linked,
        bool isTrial,
        bool isZen,
        string? onboardFlow = null,
        int missionDay = 0,
        int missionDaysLeft = 0,
        bool withinMissionWeek = false)
    {
        Linked = linked;
        IsTrial = isTrial;
        IsZen = isZen;
        OnboardFlow = (onboardFlow ?? "").Trim();
        MissionDay = missionDay > 0 ? missionDay : 0;
        MissionDaysLeft = missionDaysLeft > 0 ? missionDaysLeft : 0;
        WithinMissionWeek = withinMissionWeek;

        // A mission day from 1 to 7 always means the window is open, whatever the caller passed.
        // Example: day 5 with no days left given gives 8 - 5 = 3 days left.
        if (!withinMissionWeek && MissionDay is >= 1 and <= 7)
        {
            WithinMissionWeek = true;
            if (MissionDaysLeft <= 0) MissionDaysLeft = 8 - MissionDay;
        }
    }
}
