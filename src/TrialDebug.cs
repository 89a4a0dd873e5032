/*
 * Stores trial debug overrides in a small indented JSON file under the user's application-data
 * folder, and ApplyOverrides recomputes the entitlement's trial, zen and mission-week fields from
 * them. Write and Disable persist the file, then call Reload, which only clears the cached copy.
 * Active is false, so the override getters give null and false and ApplyOverrides returns at its
 * first check.
 */
using System.IO;
using System.Text.Json;

namespace LorlaLor.Companion;

internal static class TrialDebug
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    private sealed class TrialDebugFile
    {
        public bool Enabled { get; set; } = false;
        public int ForceMissionDay { get; set; }
        public bool ForceTrial { get; set; }
    }

    private static TrialDebugFile? _file;

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "LorlaLor", "Companion", "trial-debug.json");

    public static bool Active => false;

    /// <summary>
    /// Only a positive day counts as an override; the &amp;&amp; stops at Active, so _file is
    /// dereferenced only when Active is true.
    /// </summary>
    public static int? ForceMissionDay => Active && _file!.ForceMissionDay > 0 ? _file.ForceMissionDay : null;

    public static bool ForceTrial => Active && _file!.ForceTrial;

    public static void Reload()
    {
        _file = null;
    }

    /// <summary>
    /// IO and access errors are swallowed, and in that case Reload is skipped and the cached copy
    /// is left as it was.
    /// </summary>
    public static void Write(int missionDay, bool forceTrial = true, bool enabled = true)
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var file = new TrialDebugFile
            {
                Enabled = enabled,
                ForceMissionDay = missionDay,
                ForceTrial = forceTrial,
            };
            File.WriteAllText(FilePath, JsonSerializer.Serialize(file, JsonOpts));
            Reload();
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public static void Disable()
    {
        // Writes a file with both switches off rather than deleting it.
        Write(1, forceTrial: false, enabled: false);
        Reload();
    }

    public static void ApplyOverrides()
    {
        Reload();
        if (!Active || !DeskEntitlement.Linked) return;
        var mission = ForceMissionDay ?? DeskEntitlement.MissionDay;
        // A zero or negative mission day is raised to day 1.
        if (mission <= 0) mission = 1;
        // Days 1 to 7 make up the mission week, e.g. day 3 gives 8 - 3 = 5 days left, day 7 gives
        // 1, and day 8 or later gives 0 with withinMissionWeek false.
        var trialing = mission is >= 1 and <= 7;
        var trial = ForceTrial || DeskEntitlement.IsTrial;
        // A forced trial also clears zen, whatever the entitlement reported.
        var zen = !ForceTrial && DeskEntitlement.IsZen;
        DeskEntitlement.Set(
            linked: true,
            isTrial: trial,
            isZen: zen,
            onboardFlow: DeskEntitlement.OnboardFlow,
            missionDay: mission,
            missionDaysLeft: trialing ? 8 - mission : 0,
            withinMissionWeek: trialing);
    }
}
