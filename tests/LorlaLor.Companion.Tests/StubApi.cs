using System.Text;
using System.Text.Json;

namespace LorlaLor.Companion.Tests;

/// <summary>
/// The journal API stand-in (stubs/api) that .ci/run starts and points LORLALOR_API_BASE at, and its
/// stub-only routes: fresh accounts, phone codes, time passing and partners.
/// </summary>
internal static class StubApi
{
    private static readonly HttpClient Http = new();

    /// <summary>The server's root, e.g. http://127.0.0.1:PORT/ (TzApi.BaseUrl less "api/app/").</summary>
    public static string Root =>
        Environment.GetEnvironmentVariable("LORLALOR_API_BASE") is { Length: > 0 } api
            ? api.Substring(0, api.Length - "api/app/".Length)
            : throw new InvalidOperationException("Start stubs/api and set LORLALOR_API_BASE (see README).");

    /// <summary>
    /// A new account on day <paramref name="missionDay"/> of its trial, with a partner from
    /// stubs/api/data.json when given, and a desk AccountStore linked to it (not saved).
    /// </summary>
    public static async Task<StubAccount> NewAccountAsync(int missionDay = 1, string? partner = null)
    {
        using JsonDocument doc = await PostAsync("stub/accounts", new Dictionary<string, object?> { ["missionDay"] = missionDay, ["partner"] = partner ?? "" });
        JsonElement r = doc.RootElement;
        string email = r.GetProperty("email").GetString()!;
        return new StubAccount(email, r.GetProperty("password").GetString()!, new AccountStore { Token = r.GetProperty("accessToken").GetString()! });
    }

    /// <summary>The 6-digit code the phone app shows to link a desk.</summary>
    public static async Task<string> PhoneCodeAsync(string email)
    {
        using JsonDocument doc = await PostAsync($"stub/accounts/{Uri.EscapeDataString(email)}/code", new { });
        return doc.RootElement.GetProperty("code").GetString()!;
    }

    /// <summary>Makes today day <paramref name="missionDay"/> of the trial (the live session's start moves with it).</summary>
    public static async Task SetMissionDayAsync(string email, int missionDay)
    {
        using JsonDocument _ = await PostAsync($"stub/accounts/{Uri.EscapeDataString(email)}", new { missionDay });
    }

    private static async Task<JsonDocument> PostAsync(string path, object body)
    {
        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await Http.PostAsync(Root + path, content);
        string json = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"{path}: {(int)response.StatusCode} {json}");
        return JsonDocument.Parse(json);
    }
}

internal sealed record StubAccount(string Email, string Password, AccountStore Store);

/// <summary>Tests that read or set DeskEntitlement and CompanionPolicyStore (process-wide) run one at a time.</summary>
[CollectionDefinition("StubApi")]
public sealed class StubApiCollection;
