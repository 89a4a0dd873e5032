namespace LorlaLor.Companion;

// The desk's built-in tags, merged after the names the server knows.
// Kept in a type of its own so the merge is testable without the WinForms desk.
internal static class DeskTagDefaults
{
    public static readonly string[] All =
    {
        "A+ SETUP", "B SETUP", "REVERSAL", "RANGE", "WITH TREND", "RE-ENTRY", "1ST TRADE"
    };

    /// <summary>Server names first, so a canonical name keeps its own casing.</summary>
    public static IReadOnlyList<string> Merge(IEnumerable<string> server)
    {
        // Case-insensitive, so "a+ setup" from the server hides the built-in "A+ SETUP" and keeps
        // the server's casing.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var merged = new List<string>();
        foreach (var name in server)
        {
            var trimmed = name.Trim();
            // Blank or whitespace-only names are dropped, and later duplicates after trimming are
            // skipped.
            if (trimmed.Length == 0 || !seen.Add(trimmed)) continue;
            merged.Add(trimmed);
        }

        foreach (var name in All)
        {
            // Built-ins are appended in their listed order after all server names.
            if (seen.Add(name)) merged.Add(name);
        }

        return merged;
    }
}
