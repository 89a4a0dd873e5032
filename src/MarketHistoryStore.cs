/*
 * Keeps a recent-first list of market names in a JSON file under the user's application data
 * folder, deduplicated case-insensitively and capped at 24. Load reads the file once into a shared
 * cache, and later calls return that cache. Remember builds a new list with the chosen name in
 * front, swaps it into the cache, then writes it back. One lock guards the cache, and the caught
 * read and write errors are swallowed.
 */
using System.IO;
using System.Text.Json;

namespace LorlaLor.Companion;

/// <summary>
/// Remembers the markets the user has actually watched (most recent first), so symbol
/// search can recall them without a network call.
/// </summary>
internal static class MarketHistoryStore
{
    /// <summary>Bounded so search stays fast.</summary>
    private const int MaxItems = 24;
    private static readonly object Gate = new();
    /// <summary>
    /// Null until the first Load. Remember replaces it with a new list and never mutates an
    /// existing one, so lists already handed out stay unchanged.
    /// </summary>
    private static List<string>? _cache;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "LorlaLor", "Companion", "markets.json");

    /// <summary>The most recently chosen market, or "" when none has been chosen yet.</summary>
    public static string Last
    {
        get
        {
            var all = Load();
            return all.Count > 0 ? all[0] : "";
        }
    }

    /// <summary>All remembered markets, most recent first.</summary>
    public static IReadOnlyList<string> Load()
    {
        lock (Gate)
        {
            if (_cache != null)
            {
                return _cache;
            }

            try
            {
                if (File.Exists(FilePath))
                {
                    // A file containing JSON null deserializes to null, which Normalize turns into
                    // an empty list.
                    var raw = JsonSerializer.Deserialize<List<string>>(
                        File.ReadAllText(FilePath));
                    _cache = Normalize(raw);
                    return _cache;
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
            }

            // A missing or unreadable file caches an empty list, so the file is not read again.
            _cache = new List<string>();
            return _cache;
        }
    }

    /// <summary>Records a chosen market, bubbling it to the front and persisting at once.</summary>
    public static void Remember(string market)
    {
        var key = (market ?? "").Trim();
        if (key.Length == 0)
        {
            return;
        }

        lock (Gate)
        {
            var next = new List<string> { key };
            // Load takes the same lock again, which is allowed because C# locks are reentrant.
            foreach (var seen in Load())
            {
                // For example, with ["BTC", "eth"] stored, Remember("ETH") yields ["ETH", "BTC"].
                if (!string.Equals(seen, key, StringComparison.OrdinalIgnoreCase))
                {
                    next.Add(seen);
                    if (next.Count >= MaxItems)
                    {
                        break;
                    }
                }
            }

            // The cache is set before the write, so a failed write still keeps the choice for this
            // session.
            _cache = next;
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                File.WriteAllText(FilePath, JsonSerializer.Serialize(_cache));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private static List<string> Normalize(List<string>? raw)
    {
        var clean = new List<string>();
        if (raw == null)
        {
            return clean;
        }

        foreach (var item in raw)
        {
            var s = (item ?? "").Trim();
            // For example, [" a ", "A", ""] normalizes to ["a"].
            if (s.Length == 0 || clean.Any(x => string.Equals(x, s, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            clean.Add(s);
            if (clean.Count >= MaxItems)
            {
                break;
            }
        }

        return clean;
    }
}
