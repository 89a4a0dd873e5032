/*
 * Sends usage events for a linked account only: companion_opened once per process, and
 * companion_day once per UTC day, with the last day sent kept in a small file under the user's
 * application data folder. If that file cannot be read, the day event is sent again.
 */
using System.IO;
using System.Threading;

namespace LorlaLor.Companion;

/// <summary>
/// One open event per launch plus a lightweight daily-active ping.
/// </summary>
internal static class CompanionUsage
{
    private static int _opened;

    public static void Note(AccountStore account, string state)
    {
        if (!account.Linked) return;
        // Interlocked.Exchange lets only the first caller in the process see 0, even across
        // threads.
        if (Interlocked.Exchange(ref _opened, 1) == 0)
            TzApi.LogEventAsync(account, "companion_opened", state);

        // The UTC date as yyyy-MM-dd, compared as plain text with the stored value.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        if (string.Equals(ReadDay(), today, StringComparison.Ordinal)) return;
        WriteDay(today);
        TzApi.LogEventAsync(account, "companion_day", state);
    }

    private static string DayPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorlaLor", "Companion", "usage-day.txt");

    private static string ReadDay()
    {
        try
        {
            return File.Exists(DayPath) ? File.ReadAllText(DayPath).Trim() : "";
        }
        catch (IOException) { return ""; }
    }

    private static void WriteDay(string today)
    {
        try
        {
            var dir = Path.GetDirectoryName(DayPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(DayPath, today);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
