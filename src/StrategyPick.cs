/*
 * Keeps one strategy id in a JSON file under the user's application data folder. Load returns 0
 * when the file is missing, unreadable or not valid JSON, has no "id", or holds a number that is
 * not a positive Int32; Save creates the folder and overwrites the file, ignoring I/O and
 * permission errors.
 */
using System;
using System.IO;
using System.Text.Json;

namespace LorlaLor.Companion;

/// <summary>Persists the chart's strategy id so the watch windows
/// keep the last chart's strategy across launches.</summary>
internal static class StrategyPick
{
    static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "LorlaLor", "Companion", "strategy.json");

    public static int Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return 0;
            using JsonDocument d = JsonDocument.Parse(File.ReadAllText(FilePath));
            // For example, {"id":7} gives 7, while {"id":-2} or {"id":1.5} gives 0.
            return d.RootElement.TryGetProperty("id", out JsonElement id)
                   && id.TryGetInt32(out int v) && v > 0 ? v : 0;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        { return 0; }
    }

    public static void Save(int id)
    {
        try
        {
            string? dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Serializes as {"id":N}, the property Load reads back.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new { id }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
