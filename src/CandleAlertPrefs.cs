/*
 * Holds and persists the settings for candle-close alert toasts: on or off, paused, candle length,
 * how many seconds before close to alert, and an offset between the PC clock and the chart clock.
 * Load reads the JSON file under the user's application-data folder and Save writes it back, and
 * both run Normalize so only listed timeframes, valid leads and an in-range offset survive.
 * SyncToChartClose and NudgeOffset set the offset that ChartNow subtracts from PC time.
 */
using System.Text.Json;

namespace LorlaLor.Companion;

/// CandleAlert toasts. File: %APPDATA%\LorlaLor\Companion\candle-alerts.json.
internal sealed class CandleAlertPrefs
{
    public bool Enabled { get; set; }
    public bool Paused { get; set; }
    /// Candle length in minutes. Default 15.
    public int CandleMinutes { get; set; } = 15;
    /// Seconds before close. Default 30.
    public int LeadSeconds { get; set; } = 30;
    /// Seconds the chart clock is behind the PC clock. Range −1800…1800.
    public int ChartOffsetSeconds { get; set; }
    /// True once the offset was matched or nudged by the user.
    public bool ChartSynced { get; set; }
    public const int MaxOffsetSeconds = 1800;

    /// <summary>
    /// Only these candle lengths survive Normalize; any other CandleMinutes becomes 15.
    /// </summary>
    private static readonly int[] Timeframes = { 5, 15, 30, 60, 240 };
    /// <summary>
    /// Lead times in seconds; IsLeadValid filters them further for each candle length.
    /// </summary>
    private static readonly int[] Leads = { 15, 30, 60, 300, 900 };

    public static IReadOnlyList<int> AllowedTimeframes => Timeframes;

    public static IReadOnlyList<int> ValidLeadsFor(int candleMinutes) =>
        Leads.Where(lead => IsLeadValid(candleMinutes, lead)).ToArray();

    public static bool IsLeadValid(int candleMinutes, int leadSeconds)
    {
        // A lead must be shorter than the candle: for 5-minute candles 300 >= 300 fails, leaving
        // 15, 30 and 60.
        if (leadSeconds >= candleMinutes * 60) return false;
        // The 900-second lead is kept only for 60 and 240, so 30-minute candles lose it although
        // 900 < 1800.
        if (leadSeconds == 900 && candleMinutes != 60 && candleMinutes != 240) return false;
        return Leads.Contains(leadSeconds);
    }

    public static int DefaultLead(int candleMinutes)
    {
        var valid = ValidLeadsFor(candleMinutes);
        // 30 is valid for every allowed timeframe; the fallback 15 covers an empty list, such as a
        // candle length of 0.
        return valid.Contains(30) ? 30 : valid.FirstOrDefault(15);
    }

    public static string TimeframeLabel(int minutes) => minutes switch
    {
        5 => "5M",
        15 => "15M",
        30 => "30M",
        60 => "1H",
        240 => "4H",
        _ => $"{minutes}M",
    };

    public static string LeadLabel(int seconds) => seconds switch
    {
        15 => "15S",
        30 => "30S",
        60 => "1M",
        300 => "5M",
        900 => "15M",
        _ => $"{seconds}S",
    };

    public static CandleAlertPrefs Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding JSON null deserializes to null, so defaults replace it; loaded
                // values are normalized just like saved ones.
                var p = JsonSerializer.Deserialize<CandleAlertPrefs>(File.ReadAllText(FilePath)) ?? new CandleAlertPrefs();
                p.Normalize();
                return p;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        // Reached when the file is missing or on read, access or parse failure; other exceptions
        // propagate.
        return new CandleAlertPrefs();
    }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "LorlaLor", "Companion", "candle-alerts.json");

    /// <summary>
    /// Normalizes before writing; IO errors are not caught here and reach the caller.
    /// </summary>
    public void Save()
    {
        Normalize();
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    public void Normalize()
    {
        if (!Timeframes.Contains(CandleMinutes))
            CandleMinutes = 15;
        if (!Leads.Contains(LeadSeconds) || !IsLeadValid(CandleMinutes, LeadSeconds))
            LeadSeconds = DefaultLead(CandleMinutes);
        // Disabling also clears Paused.
        if (!Enabled)
            Paused = false;
        ChartOffsetSeconds = Math.Clamp(ChartOffsetSeconds, -MaxOffsetSeconds, MaxOffsetSeconds);
    }

    /// PC clock shifted by the synced offset. Alerts fire at the same offset.
    public DateTime ChartNow(DateTime? pcNow = null)
    {
        var pc = pcNow ?? DateTime.Now;
        // A positive offset means the chart lags: with 30, PC 10:00:30 reads as chart 10:00:00.
        return pc - TimeSpan.FromSeconds(ChartOffsetSeconds);
    }

    /// Call once when the visible chart's newest bar *closes*. Sets offset so chart time = nearest grid close.
    public void SyncToChartClose(DateTime? pcNow = null)
    {
        var pc = pcNow ?? DateTime.Now;
        var next = SessionClock.NextClose(pc, CandleMinutes);
        var prev = next.AddMinutes(-CandleMinutes);
        // Picks the nearer of the two closes, ties going to the earlier: 15-minute candles at PC
        // 10:14:50 give prev 10:00, next 10:15; 14:50 > 0:10, so the slot is 10:15 and the offset
        // becomes −10.
        var closeSlot = pc - prev <= next - pc ? prev : next;
        ChartOffsetSeconds = (int)Math.Round((pc - closeSlot).TotalSeconds);
        ChartSynced = true;
        // Clamps the offset to ±1800 s, though half a 4H candle could reach 7200 s.
        Normalize();
    }

    public void NudgeOffset(int deltaSeconds)
    {
        // Clamps without calling Normalize, so the other fields stay as they are until Save.
        ChartOffsetSeconds = Math.Clamp(ChartOffsetSeconds + deltaSeconds, -MaxOffsetSeconds, MaxOffsetSeconds);
        ChartSynced = true;
    }

    public string MatchStatusLine()
    {
        if (!ChartSynced)
            return "Not matched yet — do this once at candle close.";
        return "Matched. Nudge only if toasts feel early or late.";
    }
}
