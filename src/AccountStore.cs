/*
 * Persists the local account link as JSON in the roaming AppData folder. Load returns an empty
 * store when the file is missing, holds JSON null, or fails with an I/O, access or JSON error.
 * Save creates the folder, assigns a DeviceId the first time one is blank, and overwrites the
 * whole file. Linked means the token is not blank. SignOut clears only the token, so DeviceId and
 * the other fields survive.
 */
using System.IO;
using System.Text.Json;

namespace LorlaLor.Companion;

/// <summary>Local account link — token session and optional device id.</summary>
internal sealed class AccountStore
{
    public string DeviceId { get; set; } = "";
    public string Token { get; set; } = "";
    public string InstalledUtc { get; set; } = "";
    public string DismissedUpdateVersion { get; set; } = "";

    public bool Linked => !string.IsNullOrWhiteSpace(Token);

    public static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorlaLor", "Companion", "account.json");

    public static AccountStore Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new AccountStore();
            // A file containing JSON null deserializes to null, and the ?? turns that into an
            // empty store.
            return JsonSerializer.Deserialize<AccountStore>(File.ReadAllText(FilePath)) ?? new AccountStore();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Corrupt or unreadable local state — start clean rather than blocking the HUD from launching.
            return new AccountStore();
        }
    }

    /// <summary>
    /// Errors from creating the folder or writing the file are not caught and reach the caller.
    /// </summary>
    public void Save()
    {
        var dir = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        if (string.IsNullOrWhiteSpace(DeviceId))
        {
            // Format "N" gives 32 hex digits with no hyphens; once saved, the id is kept across
            // later saves and sign-outs.
            DeviceId = Guid.NewGuid().ToString("N");
        }
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }

    public void SignOut()
    {
        Token = "";
        Save();
    }
}
