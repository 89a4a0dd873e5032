using System.Drawing;
using System.Globalization;

namespace LorlaLor.Companion;

// Trader-uploaded setup screenshots. Disk cache under
// %AppData%\LorlaLor\Companion\setups\{id}.png + {id}.png.at.
internal static class SetupShots
{
    // Marker written before the upload reaches the server. Stops a pull-back
    // from overwriting a fresh local capture with the stale one the server is
    // about to be told to replace.
    private const string Pending = "pending";

    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorlaLor", "Companion", "setups");

    public static bool Exists(int strategyId) => File.Exists(PathFor(strategyId));

    /// <summary>
    /// The image is written before the marker. The marker stays until RememberCloud replaces it,
    /// blocking every pull for this id until then.
    /// </summary>
    public static void SaveLocal(int strategyId, byte[] png)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllBytes(PathFor(strategyId), png);
        File.WriteAllText(StampPath(strategyId), Pending);
    }

    // Known good on the server: make the next pull skip.
    public static void RememberCloud(int strategyId, string? at)
    {
        // A blank server stamp is ignored, so a pending marker stays in place.
        if (string.IsNullOrWhiteSpace(at))
            return;
        Directory.CreateDirectory(Dir);
        File.WriteAllText(StampPath(strategyId), Canon(at));
    }

    // A GDI+-safe copy so the caller owns its bitmap.
    public static bool TryLoad(int strategyId, out Bitmap? image)
    {
        // The copy is taken from a memory stream, so the file is never held open. A corrupt image
        // surfaces as ArgumentException and returns false.
        image = null;
        var path = PathFor(strategyId);
        if (!File.Exists(path))
            return false;
        try
        {
            using var stream = new MemoryStream(File.ReadAllBytes(path));
            using var probe = new Bitmap(stream);
            image = new Bitmap(probe);
            return true;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            image = null;
            return false;
        }
    }

    // The account cache carries the server's updated_at stamp. Re-download only
    // when it moved; equal stamp + file present is the ~zero-cost common path.
    public static async Task PullAsync(StrategyOption strategy)
    {
        // Non-positive ids all share local.png, so they are never pulled.
        if (strategy.Id <= 0 || string.IsNullOrWhiteSpace(strategy.SetupChartUrl))
            return;
        var localStamp = ReadStamp(strategy.Id);
        if (string.Equals(localStamp, Pending, StringComparison.Ordinal))
            return;
        // Canonical form lets the same instant compare equal whatever format the server sent.
        var serverAt = Canon(strategy.SetupChartAt);
        // With no server stamp this check never passes, so the image is downloaded on every pull.
        if (File.Exists(PathFor(strategy.Id))
            && !string.IsNullOrWhiteSpace(serverAt)
            && string.Equals(localStamp, serverAt, StringComparison.Ordinal))
            return;
        var bytes = await TzApi.DownloadPngAsync(strategy.SetupChartUrl);
        if (bytes is null || bytes.Length == 0)
            return;
        // An upload may have started while this request was in flight.
        if (string.Equals(ReadStamp(strategy.Id), Pending, StringComparison.Ordinal))
            return;
        Directory.CreateDirectory(Dir);
        File.WriteAllBytes(PathFor(strategy.Id), bytes);
        if (!string.IsNullOrWhiteSpace(serverAt))
            File.WriteAllText(StampPath(strategy.Id), serverAt);
    }

    private static string PathFor(int strategyId)
    {
        // Every id of 0 or below maps to the same file, local.png.
        var key = strategyId > 0 ? strategyId.ToString(CultureInfo.InvariantCulture) : "local";
        return System.IO.Path.Combine(Dir, key + ".png");
    }

    private static string StampPath(int strategyId) => PathFor(strategyId) + ".at";

    private static string ReadStamp(int strategyId)
    {
        var path = StampPath(strategyId);
        if (!File.Exists(path))
            return "";
        try
        {
            return File.ReadAllText(path).Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    private static string Canon(string? at)
    {
        // Parsed stamps become UTC round-trip text, so +02:00 and Z forms of one instant match.
        // Unparseable text is kept trimmed, as is.
        if (DateTime.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
            return parsed.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        return at?.Trim() ?? "";
    }
}
