/*
 * Holds the app's current ad and update policy and raises Changed whenever the policy, the ad-free
 * flag or the partner creative changes. RefreshAsync fetches a JSON snapshot, at most once per ten
 * minutes unless forced, and reads fields under camelCase or PascalCase names with tolerant typed
 * readers. It then swaps in a new CompanionPolicy as a whole, so readers of Current see either the
 * old or the new snapshot. AdsVisible and ActiveCreatives let a partner creative override the
 * policy list, PickCreative chooses by weight, and the version checks compare major.minor.patch
 * only.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;

namespace LorlaLor.Companion;

/// <summary>
/// One ad creative served by the policy snapshot.
/// </summary>
internal sealed class CompanionAdCreative
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string Sublabel { get; init; } = "";
    public string ImageUrl { get; init; } = "";
    /// <summary>
    /// Default target for a creative without a click URL; ParseCreatives applies the same fallback.
    /// </summary>
    public string ClickUrl { get; init; } = "https://desk.example/";
    /// <summary>
    /// Relative weight for PickCreative; ParseCreatives replaces values at or below zero with 1.
    /// </summary>
    public double Weight { get; init; } = 1;
}

internal sealed class CompanionPolicy
{
    /// <summary>
    /// Shared instance in use before any snapshot loads; its bar heights also serve as fallbacks
    /// while parsing.
    /// </summary>
    public static CompanionPolicy Empty { get; } = new();

    /// <summary>
    /// True only when the snapshot has an ad section, at least one usable creative and an enabled
    /// flag set.
    /// </summary>
    public bool AdsEnabled { get; init; }

    /// <summary>Seconds between ad creative rotations.</summary>
    public int AdRotateSeconds { get; init; }
    /// <summary>
    /// Empty means no update is offered, and NeedsSoftUpdate then returns false.
    /// </summary>
    public string LatestVersion { get; init; } = "";
    /// <summary>
    /// Empty turns the hard-update check off.
    /// </summary>
    public string MinVersion { get; init; } = "";
    public string DownloadUrl { get; init; } = "";
    public string Message { get; init; } = "";

    /// <summary>Desktop-ad chrome metrics (strip + markup).</summary>
    public int AdBarHeight { get; init; } = 48;
    public int AdMarkupHeight { get; init; } = 40;

    public IReadOnlyList<CompanionAdCreative> AdCreatives { get; init; } = Array.Empty<CompanionAdCreative>();
}

/// <summary>Local ad/update policy with optional cloud snapshot from /policy/snapshot.</summary>
internal static class CompanionPolicyStore
{
    private static readonly object Gate = new();
    /// <summary>
    /// Replaced as a whole under Gate and never changed in place, since every CompanionPolicy
    /// property is init-only.
    /// </summary>
    private static CompanionPolicy _current = CompanionPolicy.Empty;
    /// <summary>
    /// Time of the last fetch attempt, successful or not; MinValue makes the first RefreshAsync
    /// run.
    /// </summary>
    private static DateTime _checkedUtc = DateTime.MinValue;
    private static bool _adFree;
    public static bool AdFree
    {
        get { lock (Gate) return _adFree; }
        set
        {
            lock (Gate)
            {
                if (_adFree == value) return;
                _adFree = value;
            }
            // Changed fires outside the lock and only when the value actually changes.
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Installed version as major.minor.patch, from the executable's version info
    /// or, failing that, the assembly version.
    /// </summary>
    public static string InstalledVersion
    {
        get
        {
            var file = Application.ExecutablePath;
            var info = FileVersionInfo.GetVersionInfo(file);
            var v = info.ProductVersion;
            if (string.IsNullOrWhiteSpace(v)) v = info.FileVersion;
            if (!string.IsNullOrWhiteSpace(v))
            {
                // Parts drops a suffix after + or - and pads missing parts with zero, so 1.4-beta
                // becomes 1.4.0.
                var p = Parts(v);
                return $"{p[0]}.{p[1]}.{p[2]}";
            }

            var fallback = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // A null assembly version yields 0.0.0.
            return fallback is null ? "0.0.0" : $"{fallback.Major}.{fallback.Minor}.{fallback.Build}";
        }
    }

    public static event EventHandler? Changed;

    /// <summary>
    /// Account-specific creative that, when set, replaces the policy's creatives and shows even
    /// when the account is ad-free.
    /// </summary>
    private static CompanionAdCreative? _partnerCreative;

    public static CompanionPolicy Current { get { lock (Gate) return _current; } }

    public static CompanionAdCreative? PartnerCreative { get { lock (Gate) return _partnerCreative; } }

    public static void SetPartnerCreative(CompanionAdCreative? creative)
    {
        lock (Gate)
        {
            // Two nulls, or two creatives equal in Id, Label, Sublabel and ClickUrl, count as no
            // change and raise no event; ImageUrl and Weight are not compared.
            if (_partnerCreative == null && creative == null) return;
            if (_partnerCreative != null && creative != null
                && string.Equals(_partnerCreative.Id, creative.Id, StringComparison.Ordinal)
                && string.Equals(_partnerCreative.Label, creative.Label, StringComparison.Ordinal)
                && string.Equals(_partnerCreative.Sublabel, creative.Sublabel, StringComparison.Ordinal)
                && string.Equals(_partnerCreative.ClickUrl, creative.ClickUrl, StringComparison.Ordinal)) return;
            _partnerCreative = creative;
        }
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>A partner creative always shows; otherwise policy ads unless ad-free.</summary>
    public static bool AdsVisible
    {
        get
        {
            if (PartnerCreative != null) return true;
            return Current.AdsEnabled && !AdFree;
        }
    }

    /// <summary>Creative(s) governed by the active policy snapshot. A partner creative overrides rotation.</summary>
    public static IReadOnlyList<CompanionAdCreative> ActiveCreatives
    {
        get
        {
            var p = PartnerCreative;
            // Wrapped in a one-element array so callers such as PickCreative always choose it.
            if (p != null) return new[] { p };
            return Current.AdCreatives;
        }
    }

    /// <summary>
    /// Example: installed 1.2.0, latest 1.3.0, no minimum, dismissed 1.3.0 gives false; with
    /// minimum 1.3.0 the hard check returns true despite the dismissal.
    /// </summary>
    public static bool NeedsSoftUpdate(AccountStore account)
    {
        var p = Current;
        if (string.IsNullOrWhiteSpace(p.LatestVersion)) return false;
        if (Compare(InstalledVersion, p.LatestVersion) >= 0) return false;
        // A required update cannot be dismissed.
        if (NeedsHardUpdate) return true;
        var dismissed = account.DismissedUpdateVersion?.Trim() ?? "";
        // Dismissal is kept per version, so a newer latest version brings the prompt back.
        return !string.Equals(dismissed, p.LatestVersion.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static bool NeedsHardUpdate
    {
        get
        {
            var p = Current;
            if (string.IsNullOrWhiteSpace(p.MinVersion)) return false;
            // Example: installed 1.2.9 against minimum 1.3 compares as 1.2.9 below 1.3.0, so the
            // update is required.
            return Compare(InstalledVersion, p.MinVersion) < 0;
        }
    }

    public static async Task RefreshAsync(bool force = false)
    {
        lock (Gate)
        {
            // Skips the fetch if the last attempt was less than ten minutes ago; force bypasses
            // this window.
            if (_checkedUtc > DateTime.UtcNow.AddMinutes(-10) && !force) return;
        }

        try
        {
            // A new client per refresh with an eight-second timeout; a timeout surfaces as
            // TaskCanceledException, which is caught below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            // ApiBase is used directly as a prefix, so it has to end with a slash.
            var url = $"{TzConfig.ApiBase}policy/snapshot?app={Uri.EscapeDataString(TzConfig.AppName)}&current={Uri.EscapeDataString(InstalledVersion)}";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);

            // When the desktop is linked, send the overlay token so the snapshot can
            // include this account's partner ad. The token is only read here.
            if (TzConfig.Linked)
            {
                var token = TzConfig.OverlayToken;
                // Only a value that looks like a JWT is sent, as a bearer header.
                if (!string.IsNullOrWhiteSpace(token) && TzApi.IsProbablyJwt(token))
                    request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            }

            using var res = await http.SendAsync(request);
            // A non-success status returns without touching the policy or the check time, so the
            // next call tries again.
            if (!res.IsSuccessStatusCode) return;
            var json = await res.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Snapshot nesting is adSurface then companionAd, with an optional companion object
            // inside it, plus a top-level update object; any missing level reads as null.
            var ad = Child(root, "adSurface", "AdSurface");
            var ads = ad.HasValue ? Child(ad.Value, "companionAd", "CompanionAd") : null;
            var update = Child(root, "update", "Update");
            var companion = (ads.HasValue ? Child(ads.Value, "companion", "Companion") : null);
            var creatives = ads.HasValue ? ParseCreatives(ads.Value) : Array.Empty<CompanionAdCreative>();

            // When a companion object exists its enabled flag decides, otherwise companionAd's own
            // flag does; rotation defaults to 25 seconds and bar heights to the Empty values.
            var policy = new CompanionPolicy
            {
                AdsEnabled = ads.HasValue
                    && creatives.Count > 0
                    && (
                        (companion.HasValue && BoolOf(companion.Value, "enabled", "Enabled"))
                        || (!companion.HasValue && ads.HasValue && BoolOf(ads.Value, "enabled", "Enabled"))
                    ),
                AdRotateSeconds = ads.HasValue ? IntOf(ads.Value, "rotateSeconds", "RotateSeconds", 25) : 25,
                LatestVersion = update.HasValue ? TextOf(update.Value, "latestVersion", "LatestVersion") : "",
                MinVersion = update.HasValue ? TextOf(update.Value, "minVersion", "MinVersion") : "",
                DownloadUrl = update.HasValue ? TextOf(update.Value, "downloadUrl", "DownloadUrl") : "",
                Message = update.HasValue ? TextOf(update.Value, "message", "Message") : "",
                AdBarHeight = companion.HasValue ? IntOf(companion.Value, "adBarHeight", "AdBarHeight", CompanionPolicy.Empty.AdBarHeight) : CompanionPolicy.Empty.AdBarHeight,
                AdMarkupHeight = companion.HasValue ? IntOf(companion.Value, "adMarkupHeight", "AdMarkupHeight", CompanionPolicy.Empty.AdMarkupHeight) : CompanionPolicy.Empty.AdMarkupHeight,
                AdCreatives = creatives,
            };

            lock (Gate)
            {
                _current = policy;
                _checkedUtc = DateTime.UtcNow;
            }
            Changed?.Invoke(null, EventArgs.Empty);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or UriFormatException)
        {
            // A failed attempt still stamps the check time, so errors are retried only after ten
            // minutes or on force.
            lock (Gate) _checkedUtc = DateTime.UtcNow;
        }
    }

    public static void OpenDownload()
    {
        var url = Current.DownloadUrl;
        // Falls back to a fixed download page when the snapshot gives none.
        if (string.IsNullOrWhiteSpace(url)) url = "https://desk.example/overlay/";
        try
        {
            // UseShellExecute opens the URL with the system's default handler; a Win32Exception
            // from the launch is ignored.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// Saves the current latest version as dismissed and notifies listeners; does nothing when no
    /// update is offered.
    /// </summary>
    public static void DismissSoft(AccountStore account)
    {
        var p = Current;
        if (string.IsNullOrWhiteSpace(p.LatestVersion)) return;
        account.DismissedUpdateVersion = p.LatestVersion;
        account.Save();
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Compares the first three numeric parts only: 1.10 against 1.9.5 is 1.10.0 against 1.9.5, so
    /// positive, and 2.0.0-rc equals 2.0.0.
    /// </summary>
    public static int Compare(string a, string b)
    {
        var pa = Parts(a);
        var pb = Parts(b);
        for (var i = 0; i < 3; i++)
        {
            if (pa[i] != pb[i]) return pa[i].CompareTo(pb[i]);
        }
        return 0;
    }

    /// <summary>
    /// Picks one creative by weight across the whole active list.
    /// A null/empty input returns null.
    /// </summary>
    public static CompanionAdCreative? PickCreative(
        IReadOnlyList<CompanionAdCreative>? creatives,
        Random? rng = null)
    {
        if (creatives is null || creatives.Count == 0) return null;
        double sum = 0;
        // Each weight is floored at 0.0001, so a non-empty list never sums to zero.
        for (var i = 0; i < creatives.Count; i++) sum += Math.Max(0.0001, creatives[i].Weight);
        // Example: weights 3 and 1 give a sum of 4; r up to 3 picks the first, above 3 the second.
        var r = (rng ?? Random.Shared).NextDouble() * sum;
        double acc = 0;
        for (var i = 0; i < creatives.Count; i++)
        {
            acc += Math.Max(0.0001, creatives[i].Weight);
            if (r <= acc) return creatives[i];
        }
        // Reached only if rounding leaves r above the final running total.
        return creatives[^1];
    }

    private static IReadOnlyList<CompanionAdCreative> ParseCreatives(JsonElement ads)
    {
        var creativesEl = Child(ads, "creatives", "Creatives");
        if (!creativesEl.HasValue || creativesEl.Value.ValueKind != JsonValueKind.Array) return Array.Empty<CompanionAdCreative>();
        var creatives = new List<CompanionAdCreative>();
        foreach (var item in creativesEl.Value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            var label = TextOf(item, "label", "Label").Trim();
            var clickUrl = TextOf(item, "clickUrl", "ClickUrl").Trim();
            // An item with neither label nor click URL is skipped; other fields may stay empty.
            if (string.IsNullOrWhiteSpace(label) && string.IsNullOrWhiteSpace(clickUrl)) continue;
            var weight = DoubleOf(item, "weight", "Weight", 1);
            // Labels are cut to 80 characters, and a weight at or below zero becomes 1.
            creatives.Add(new CompanionAdCreative
            {
                Id = TextOf(item, "id", "Id").Trim(),
                Label = label.Length > 80 ? label[..80] : label,
                Sublabel = TextOf(item, "sublabel", "Sublabel").Trim(),
                ImageUrl = TextOf(item, "imageUrl", "ImageUrl").Trim(),
                ClickUrl = string.IsNullOrWhiteSpace(clickUrl) ? "https://desk.example/" : clickUrl,
                Weight = weight > 0 ? weight : 1,
            });
        }

        return creatives;
    }

    /// <summary>
    /// Always returns three values; missing, non-numeric or negative parts become 0, so 3.x gives
    /// 3.0.0.
    /// </summary>
    private static int[] Parts(string version)
    {
        var clean = TrimBuild(version);
        var raw = clean.Split('.', StringSplitOptions.RemoveEmptyEntries);
        var values = new int[3];
        for (var i = 0; i < 3; i++)
        {
            if (i < raw.Length && int.TryParse(raw[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                values[i] = Math.Max(0, parsed);
        }
        return values;
    }

    /// <summary>
    /// Cuts at the first + and then at the first -, so 1.2.3-beta+7 becomes 1.2.3.
    /// </summary>
    private static string TrimBuild(string version)
    {
        var cleaned = (version ?? "").Trim();
        var plus = cleaned.IndexOf('+');
        if (plus >= 0) cleaned = cleaned[..plus];
        var dash = cleaned.IndexOf('-');
        if (dash >= 0) cleaned = cleaned[..dash];
        return cleaned;
    }

    /// <summary>
    /// Tries the camelCase name first, then PascalCase; a non-object element gives null rather than
    /// throwing.
    /// </summary>
    private static JsonElement? Child(JsonElement element, string camel, string pascal)
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        if (element.TryGetProperty(camel, out var child)) return child;
        if (element.TryGetProperty(pascal, out child)) return child;
        return null;
    }

    private static string TextOf(JsonElement element, string camel, string pascal)
    {
        var child = Child(element, camel, pascal);
        // Non-string values, such as numbers, read as empty.
        return child?.ValueKind == JsonValueKind.String ? child.Value.GetString() ?? "" : "";
    }

    private static bool BoolOf(JsonElement element, string camel, string pascal)
    {
        var child = Child(element, camel, pascal);
        if (!child.HasValue) return false;
        // Accepts JSON booleans, nonzero integers and the strings true or false in any case;
        // anything else is false.
        return child.Value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => child.Value.TryGetInt32(out var n) && n != 0,
            JsonValueKind.String => bool.TryParse(child.Value.GetString(), out var parsed) && parsed,
            _ => false,
        };
    }

    private static int IntOf(JsonElement element, string camel, string pascal, int fallback)
    {
        var child = Child(element, camel, pascal);
        if (!child.HasValue) return fallback;
        // Fractions, numbers outside the int range and unparsable strings all return the fallback.
        if (child.Value.ValueKind == JsonValueKind.Number && child.Value.TryGetInt32(out var n)) return n;
        if (child.Value.ValueKind == JsonValueKind.String && int.TryParse(child.Value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)) return parsed;
        return fallback;
    }

    private static double DoubleOf(JsonElement element, string camel, string pascal, double fallback)
    {
        var child = Child(element, camel, pascal);
        if (!child.HasValue) return fallback;
        if (child.Value.ValueKind == JsonValueKind.Number && child.Value.TryGetDouble(out var n)) return n;
        // Strings parse with the invariant culture, so a dot is always the decimal separator.
        if (child.Value.ValueKind == JsonValueKind.String && double.TryParse(child.Value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) return parsed;
        return fallback;
    }
}
