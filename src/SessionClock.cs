using System;

namespace LorlaLor.Companion;

/// <summary>Pure math for the session timer and the chart clock cadence.</summary>
internal static class SessionClock
{
    public const int LeadSeconds = 30;

    /// <summary>Elapsed time since the session anchor, coarse:
    /// <1m, 3m, 1h 22m. Never negative.</summary>
    public static string Elapsed(DateTime startedUtc, DateTime nowUtc)
    {
        // A start time in the future is shown as "<1m" instead of a negative span.
        TimeSpan span = nowUtc - startedUtc;
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        // For example, 82 minutes gives "1h 22m" and 59 minutes gives "59m".
        if (span.TotalHours >= 1)
            return (int)span.TotalHours + "h " + span.Minutes.ToString("00") + "m";
        if (span.TotalMinutes >= 1)
            return (int)span.TotalMinutes + "m";
        return "<1m";
    }

    /// <summary>Next chart-clock close strictly after `localNow`: next
    /// interval boundary from local midnight, clamped to [1,1440] (daily max).</summary>
    public static DateTime NextClose(DateTime localNow, int intervalMinutes)
    {
        // Intervals are clamped to 1 to 1440 minutes, so zero or negative input acts as 1 and
        // anything above a day acts as a daily close.
        int i = Math.Clamp(intervalMinutes, 1, 1440);
        var minuteStart = new DateTime(localNow.Year, localNow.Month, localNow.Day,
            localNow.Hour, localNow.Minute, 0, DateTimeKind.Local);
        // Boundaries count from local midnight. For example, at 10:07:30 with 15 minutes, the
        // minute is 607, the offset is 7, and the next close is 10:15. At exactly 10:15:00 the
        // offset is 0, so it returns 10:30.
        int offset = (minuteStart.Hour * 60 + minuteStart.Minute) % i;
        DateTime next = minuteStart.AddMinutes(i - offset);
        if (next <= localNow) next = next.AddMinutes(i);
        return next;
    }

    public static DateTime NextCloseOnChart(int intervalMinutes,
        CandleAlertPrefs? prefs = null)
    {
        // With no prefs passed, the chart clock settings are loaded on every call.
        CandleAlertPrefs p = prefs ?? CandleAlertPrefs.Load();
        return NextClose(p.ChartNow(), intervalMinutes);
    }

    /// <summary>Remaining time to the next close, on the chart clock.</summary>
    public static TimeSpan RemainingOnChart(int intervalMinutes,
        CandleAlertPrefs? prefs = null)
    {
        CandleAlertPrefs p = prefs ?? CandleAlertPrefs.Load();
        DateTime now = p.ChartNow();
        return NextClose(now, intervalMinutes) - now;
    }

    /// <summary>"M:SS" while under an hour, else "H:MM". Never negative.</summary>
    public static string Remaining(TimeSpan left)
    {
        if (left < TimeSpan.Zero) left = TimeSpan.Zero;
        // For example, 75 seconds gives "1:15" and 3900 seconds gives "1:05".
        return left.TotalHours >= 1
            ? (int)left.TotalHours + ":" + left.Minutes.ToString("00")
            : (int)left.TotalMinutes + ":" + left.Seconds.ToString("00");
    }
}
