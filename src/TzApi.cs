/*
 * Connects the desktop tray to the journal's HTTP API and turns its JSON replies into the tray's
 * own models. Any of the three link methods stores a bearer token on AccountStore, and the later
 * authenticated calls read it back. Those calls start, keep and close desk sessions, log trades,
 * upload chart images, and build the live snapshot from the active session plus the account's
 * strategies. Other calls refresh entitlement and ad policy, fetch the audio catalogs, order and
 * lock them, and cache audio on disk. All requests share one HttpClient. Replies go through
 * lenient helpers that unwrap an optional Data envelope, accept camel- or Pascal-case keys, and
 * coerce numbers and strings. A 401 is handled per call: GetAsync returns null and lets the caller
 * decide, while PostJsonAsync and the chart uploads sign out and throw.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace LorlaLor.Companion;

/// <summary>Token exchange and the live-session read model.</summary>
internal static class TzApi
{
    /// <summary>
    /// Resolved once, when the type is first used, so a later change to the environment variable is
    /// not seen. Request paths are added straight onto this string, so any override must end with a
    /// slash, as the default does.
    /// </summary>
    public static readonly string BaseUrl = ResolveBaseUrl();

    /// <summary>
    /// One client serves every call, including icon and PNG downloads from outside URLs. The
    /// 15-second timeout covers the whole transfer, audio downloads included. A timeout surfaces as
    /// TaskCanceledException, which is why several callers list that type in their catch filters.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static string ResolveBaseUrl()
    {
        return Environment.GetEnvironmentVariable("LORLALOR_API_BASE") ?? "https://api.journal.example/api/app/";
    }

    /// <summary>Three non-empty base64url segments joined by dots.</summary>
    public static bool IsProbablyJwt(string token)
    {
        // Split keeps empty segments, so "a..b" gives three parts and fails on the empty middle
        // one. Each character must be an ASCII letter or digit, '-' or '_', so padded or standard
        // base64 ('=', '+', '/') is rejected. "ab.c-d.e_f" passes and "ab.cd" fails. The signature
        // and payload are never decoded or checked.
        string[] parts = token.Split('.');
        return parts.Length == 3 && parts.All(p => p.Length > 0
            && p.All(ch => char.IsLetterOrDigit(ch) && ch < 128 || ch is '-' or '_'));
    }

    /// <summary>
    /// Sets both the order and the full set of labels FetchBeatsAsync can return: a catalog beat
    /// that matches none of these labels is dropped. Returned tracks carry these strings as their
    /// Title, which is what TrialFreeBeats and FindTiltBreakerAsync compare against.
    /// </summary>
    private static readonly string[] BeatOrder =
    {
        "WAR ROOM",
        "LASER FOCUS",
        "FLOW SYNC",
        "TILT BREAKER",
        "DEEP WORK",
        "CORE REWIRE",
        "NEURAL RECOVERY",
    };

    // Beats that stay open on the limited (trial) library.
    private static readonly HashSet<string> TrialFreeBeats = new(StringComparer.OrdinalIgnoreCase)
    {
        "WAR ROOM",
        "LASER FOCUS",
        "TILT BREAKER",
    };

    /// <summary>Redeems the phone's 6-digit code for a device JWT and stores it.</summary>
    public static async Task LinkCodeAsync(AccountStore account, string code)
    {
        // Drops every non-digit character first, so a code typed with a space or dash between
        // groups is accepted. For example, "12 34-56" becomes "123456".
        string digits = new string(code.Where(char.IsDigit).ToArray());
        if (digits.Length != 6)
        {
            throw new InvalidOperationException("Enter the 6-digit code from the phone.");
        }

        // This request carries no Authorization header because the account has no token yet. The
        // token arrives in the reply body.
        using var body = Json(new { code = digits });
        using HttpResponseMessage response =
            await Http.PostAsync(BaseUrl + "pub/journalConnectClaim", body);
        // The body is read before the status is checked so that a failed reply's Message can be
        // shown to the user.
        string json = await response.Content.ReadAsStringAsync();
        // ReadToken returns null for a body that is not JSON, and the check below treats that the
        // same as a missing token.
        string token = ReadToken(json);
        // A success status alone is not enough. A 200 reply without a non-blank AccessToken still
        // throws, so the account is never left holding an empty token.
        if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException(ReadMessage(json) ?? "That code was not accepted.");
        }

        // The token is stored only after both checks pass. Save follows it, so a failed attempt
        // leaves the previous token in place.
        account.Token = token;
        account.Save();
    }

    /// <summary>
    /// Signs in with email and password through <c>pub/authenticate</c> and stores the
    /// returned token for this device.
    /// </summary>
    public static async Task LinkPasswordAsync(AccountStore account, string email, string password)
    {
        // Both fields are checked before any network call, and whitespace-only counts as missing.
        // The email is trimmed before sending, but the password is sent exactly as typed.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            throw new InvalidOperationException("Email and password are both required.");
        }

        // The first sign-in creates a 32-character hex id ("N" format has no dashes), and later
        // sign-ins reuse it. Save runs only after a successful reply, so the new id reaches it
        // only on that path.
        if (string.IsNullOrWhiteSpace(account.DeviceId))
        {
            account.DeviceId = Guid.NewGuid().ToString("N");
        }

        using var body = Json(
            new { email = email.Trim(), password, deviceId = account.DeviceId });
        using HttpResponseMessage response =
            await Http.PostAsync(BaseUrl + "pub/authenticate", body);
        string json = await response.Content.ReadAsStringAsync();
        string token = ReadToken(json);
        if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException(ReadMessage(json) ?? "Sign-in failed.");
        }

        account.Token = token;
        account.Save();
    }

    /// <summary>
    /// Creates a new account from the tray and stores the returned token.
    /// </summary>
    public static async Task LinkSignUpAsync(
        AccountStore account,
        string email,
        string password,
        string firstName)
    {
        // Same up-front checks as LinkPasswordAsync. A blank first name is sent as "Trader" rather
        // than rejected.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            throw new InvalidOperationException("Email and password are both required.");
        }

        // Reuses the device id an earlier sign-in created, or creates one on the same terms as
        // LinkPasswordAsync.
        if (string.IsNullOrWhiteSpace(account.DeviceId))
        {
            account.DeviceId = Guid.NewGuid().ToString("N");
        }

        using var body = Json(new
        {
            email = email.Trim(),
            password,
            firstName = string.IsNullOrWhiteSpace(firstName) ? "Trader" : firstName.Trim(),
            deviceId = account.DeviceId,
        });

        using HttpResponseMessage response =
            await Http.PostAsync(BaseUrl + "pub/desktopSignUp", body);
        string json = await response.Content.ReadAsStringAsync();
        string token = ReadToken(json);
        if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException(
                ReadMessage(json) ?? "Could not create account.");
        }

        account.Token = token;
        account.Save();
    }

    /// <summary>
    /// Companion launch: keep today's desk session, or start one. A session started
    /// on a previous day is closed first.
    /// </summary>
    public static async Task<int> EnsureDeskSessionAsync(
        AccountStore account,
        int preferredStrategyId = 0,
        string? keystoneRule = null)
    {
        // Every branch below makes authenticated calls, so an unlinked account is refused before
        // any of them.
        if (!account.Linked)
        {
            throw new InvalidOperationException("Connect an account first.");
        }

        (int SessionId, DateTime? StartedAtUtc)? active = await TryReadActiveSessionAsync(account);
        // A 401, a missing session, or a session without a positive id all come back as null, and
        // a new session is then started.
        if (active is { } existing)
        {
            // The server start time is turned into a local calendar date. A session with no start
            // time counts as today's and is kept. For example, a session started at 23:30 local
            // yesterday has yesterday's Date, so it is closed and a new one is opened.
            DateTime? startedLocal = existing.StartedAtUtc?.ToLocalTime().Date;
            if (startedLocal is null || startedLocal == DateTime.Today)
            {
                var prefs = CandleAlertPrefs.Load();
                if (prefs.Enabled)
                {
                    // This is an auto-sync (force: false), so the PATCH is sent only when the
                    // server session has no candle cadence yet.
                    await PublishCandleAlertPrefsAsync(account, existing.SessionId, force: false);
                }

                return existing.SessionId;
            }

            // The stale session is closed first. If it stayed open, StartDeskSessionAsync would
            // hit the "active session" refusal and its catch would hand back that same old
            // session.
            await CloseSessionAsync(account);
        }

        // A new session gets the same optional strategy id and keystone rule as a direct start.
        int sessionId = await StartDeskSessionAsync(account, preferredStrategyId, keystoneRule);
        var currentPrefs = CandleAlertPrefs.Load();
        if (currentPrefs.Enabled)
        {
            // force: true skips the extra getActiveSession read and always sends the stored
            // preferences to the new session.
            await PublishCandleAlertPrefsAsync(account, sessionId, force: true);
        }

        return sessionId;
    }

    /// <summary>
    /// Pushes candle-alert preferences to the session's workbench. Skips the PATCH when the session
    /// already carries cadence and this is an auto-sync (launch/open); force=true publishes now.
    /// </summary>
    public static async Task PublishCandleAlertPrefsAsync(
        AccountStore account,
        int sessionId,
        bool force)
    {
        // Returns silently on an unlinked account or a non-positive id. UpdateSessionDeskAsync
        // throws for the same two conditions.
        if (!account.Linked || sessionId <= 0)
        {
            return;
        }

        var prefs = CandleAlertPrefs.Load();
        // With force: true and alerts disabled, the method carries on and sends null for both
        // candleMinutes and leadSeconds.
        if (!force && !prefs.Enabled)
        {
            return;
        }

        if (!force)
        {
            using JsonDocument? session = await GetAsync(account, "pvt/sessionControl/getActiveSession");
            JsonElement? active = session is null ? null : Child(RootData(session.RootElement), "session", "Session");
            if (active is { } row && row.ValueKind != JsonValueKind.Null && row.ValueKind != JsonValueKind.Undefined)
            {
                // A positive cadence means the server session already has alert settings, so an
                // auto-sync leaves them untouched.
                if (IntOf(row, "candleMinutes", "CandleMinutes") > 0)
                {
                    return;
                }
            }

            if (!prefs.Enabled)
            {
                return;
            }
        }

        await UpdateSessionDeskAsync(
            account,
            sessionId,
            candleMinutes: prefs.Enabled ? prefs.CandleMinutes : null,
            leadSeconds: prefs.Enabled ? prefs.LeadSeconds : null);
    }

    /// <summary>
    /// Sends the alert cadence and, when given, a planned end time to one session's desk endpoint.
    /// Both alert keys are always present in the body, even as JSON null, while plannedEndUtc is
    /// added only when supplied.
    /// </summary>
    public static async Task UpdateSessionDeskAsync(
        AccountStore account,
        int sessionId,
        int? candleMinutes,
        int? leadSeconds,
        DateTime? plannedEndUtc = null)
    {
        if (!account.Linked)
        {
            throw new InvalidOperationException("Connect an account first.");
        }

        if (sessionId <= 0)
        {
            throw new InvalidOperationException("No live session.");
        }

        var body = new Dictionary<string, object?>
        {
            ["candleMinutes"] = candleMinutes,
            ["leadSeconds"] = leadSeconds,
        };
        if (plannedEndUtc is { } utc)
        {
            // ToUniversalTime treats an Unspecified-kind value as local time. The "o" format
            // writes ISO 8601 with fractional seconds and a trailing Z for UTC values.
            body["plannedEndUtc"] = utc.ToUniversalTime().ToString("o");
        }

        using JsonDocument result = await PostJsonAsync(
            account,
            $"pvt/sessionControl/sessions/{sessionId}/desk",
            body,
            "Could not save candle alerts.");
    }

    /// <summary>
    /// The body is an empty JSON object with no session id, so the endpoint acts on whatever
    /// session the server considers active for this token.
    /// </summary>
    public static async Task CloseSessionAsync(AccountStore account)
    {
        if (!account.Linked)
        {
            throw new InvalidOperationException("Connect an account first.");
        }

        using JsonDocument result = await PostJsonAsync(
            account,
            "pvt/sessionControl/closeSession",
            new { },
            "Could not close the prior session.");
    }

    /// <summary>
    /// Opens a desk session from the tray. If the server reports one already active,
    /// that session is returned instead.
    /// </summary>
    public static async Task<int> StartDeskSessionAsync(
        AccountStore account,
        int preferredStrategyId = 0,
        string? keystoneRule = null)
    {
        if (!account.Linked)
        {
            throw new InvalidOperationException("Connect an account first.");
        }

        // A null, empty or short keystone is replaced. Anything under 8 characters after trimming,
        // such as "focus" with 5, becomes the default text.
        string keystone = (keystoneRule ?? "").Trim();
        if (keystone.Length < 8)
        {
            keystone = "DESK JOURNAL SESSION";
        }

        // A desk session starts with fixed settings: 1R risk per trade, a 20-loss cap, and
        // review-only logging and tracking modes.
        var body = new Dictionary<string, object?>
        {
            ["keystoneRule"] = keystone,
            ["riskRPerTrade"] = 1,
            ["maxLossCount"] = 20,
            ["logMode"] = "review_only",
            ["trackingMode"] = "quick_review",
        };
        // A strategy id of 0 or less is left out of the body, so the session starts with no
        // strategy bound.
        if (preferredStrategyId > 0)
        {
            body["strategyId"] = preferredStrategyId;
        }

        try
        {
            using JsonDocument doc = await PostJsonAsync(
                account,
                "pvt/sessionControl/startSession",
                body,
                "Could not start a desk session.");

            // The id is read from a nested session object when the reply has one. Otherwise it is
            // read from the unwrapped data itself, which covers both reply shapes.
            JsonElement data = RootData(doc.RootElement);
            JsonElement? sessionData = Child(data, "session", "Session");
            int? sessionId = SessionIdOf(sessionData ?? data);
            if (sessionId is null)
            {
                throw new InvalidOperationException("Could not start a desk session.");
            }

            // The catch below handles the server's refusal when a session is already open. The
            // filter matches the text PostJsonAsync copied from the reply's Message, ignoring
            // case.
            return sessionId.Value;
        }
        catch (InvalidOperationException ex)
            when (ex.Message.Contains("active session", StringComparison.OrdinalIgnoreCase))
        {
            (int sessionId, DateTime? startedAtUtc)? existing = await TryReadActiveSessionAsync(account);
            // The already-open session is returned in place of a new one. If it cannot be read
            // back (a 401, or no positive id), the original refusal is rethrown.
            if (existing is { } session)
            {
                return session.sessionId;
            }

            // A bare throw rethrows the original exception with its stack trace.
            throw;
        }
    }

    /// <summary>
    /// The draft's outcome, lower-cased, once the draft passes the checks made before any request;
    /// LOG TRADE makes them before it starts a session, so a refused draft leaves none behind.
    /// </summary>
    public static string CheckSessionTradeDraft(DeskSessionTradeDraft draft)
    {
        // Makes no request, so callers can check a draft before opening a session. The outcome is
        // trimmed and lower-cased, so " Win " is accepted as "win".
        string outcome = draft.Outcome.Trim().ToLowerInvariant();
        if (outcome is not ("win" or "loss" or "breakeven"))
        {
            throw new InvalidOperationException("Pick win, loss, or breakeven.");
        }

        // A trade that broke the rules needs a reason: either a category key or a free-text label
        // is enough.
        if (!draft.Followed
            && string.IsNullOrWhiteSpace(draft.LeakCategoryKey) && string.IsNullOrWhiteSpace(draft.LeakLabel))
        {
            throw new InvalidOperationException("Pick what broke when you broke rules.");
        }

        return outcome;
    }

    /// <summary>
    /// Logs one trade into the live session; strategy is optional.
    /// </summary>
    public static async Task<long> LogSessionTradeAsync(
        AccountStore account,
        DeskSessionTradeDraft draft)
    {
        if (!account.Linked)
        {
            throw new InvalidOperationException("Connect an account first.");
        }

        // Compliance comes straight from Followed. The validation on the next line throws before
        // any request is built.
        string compliance = draft.Followed ? "followed" : "deviated";
        string outcome = CheckSessionTradeDraft(draft);

        double? inferredR = draft.RResult;
        // With no R given, one is filled in from the outcome: win → 1, loss → -1, breakeven → 0.
        if (inferredR is null)
        {
            inferredR = outcome switch
            {
                "win" => 1d,
                "loss" => -1d,
                _ => 0d,
            };
        }
        else if (outcome == "loss" && inferredR > 0)
        {
            // A loss entered as a positive R is flipped, so 2.5 becomes -2.5. A win keeps whatever
            // value was given.
            inferredR = -inferredR;
        }
        else if (outcome == "breakeven")
        {
            // Breakeven is forced to 0 even when an R was entered.
            inferredR = 0d;
        }

        // A blank market is sent as "LEGACY". The clientMutationId is "cc-" plus 32 hex
        // characters, made fresh on each call, so calling this method again sends a different id.
        var body = new Dictionary<string, object?>
        {
            ["compliance"] = compliance,
            ["outcome"] = outcome,
            ["market"] = string.IsNullOrWhiteSpace(draft.Market)
                ? "LEGACY"
                : draft.Market.Trim(),
            ["rResult"] = inferredR,
            ["clientMutationId"] = "cc-" + Guid.NewGuid().ToString("N"),
        };
        // Leak fields are sent only for a deviated trade. A followed trade drops them even if they
        // were filled in.
        if (!draft.Followed)
        {
            if (!string.IsNullOrWhiteSpace(draft.LeakCategoryKey))
            {
                // The category key is lower-cased as well as trimmed. The free-text label below is
                // only trimmed.
                body["leakCategoryKey"] = draft.LeakCategoryKey.Trim().ToLowerInvariant();
            }

            if (!string.IsNullOrWhiteSpace(draft.LeakLabel))
            {
                body["leakLabel"] = draft.LeakLabel.Trim();
            }
        }

        if (!string.IsNullOrWhiteSpace(draft.Direction))
        {
            body["direction"] = draft.Direction.Trim().ToLowerInvariant();
        }

        if (!string.IsNullOrWhiteSpace(draft.Tags))
        {
            body["tags"] = draft.Tags.Trim();
        }

        if (!string.IsNullOrWhiteSpace(draft.Notes))
        {
            body["notes"] = draft.Notes.Trim();
        }

        // The pattern is false for a null StrategyId as well as for zero or negative ids.
        if (draft.StrategyId is > 0)
        {
            body["strategyId"] = draft.StrategyId.Value;
        }

        // A null or empty rule list leaves its key out of the body.
        if (draft.ConfirmedRules is { Count: > 0 })
        {
            body["confirmedRules"] = draft.ConfirmedRules.ToArray();
        }

        if (draft.SkippedRules is { Count: > 0 })
        {
            body["skippedRules"] = draft.SkippedRules.ToArray();
        }

        using JsonDocument doc = await PostJsonAsync(
            account,
            "pvt/sessionControl/logSessionTrade",
            body,
            "Could not log the trade.");

        // Fire-and-forget. The task is discarded, and LogEventAsync catches its own network
        // errors. It runs only after the trade post has succeeded.
        _ = LogEventAsync(account, "companion_log_trade", outcome);

        JsonElement data = RootData(doc.RootElement);
        // LongOf gives 0 when the reply has no trade id, so callers can receive 0.
        long tradeId = LongOf(data, "tradeId", "TradeId");
        if (tradeId <= 0)
        {
            tradeId = LongOf(data, "TradeId", "tradeId");
        }

        return tradeId;
    }

    /// <summary>Curated chips plus every tag this journal has already used.</summary>
    public static async Task<IReadOnlyList<string>> FetchTradeTagsAsync(AccountStore account)
    {
        // An unlinked account, a 401 (null document) and any of the caught errors all fall back to
        // the built-in default tags.
        if (!account.Linked)
        {
            return DeskTagDefaults.All;
        }

        try
        {
            using JsonDocument? doc = await GetAsync(account, "pvt/sessionControl/trades/tags");
            if (doc is null)
            {
                return DeskTagDefaults.All;
            }

            JsonElement? arr = Child(RootData(doc.RootElement), "tags", "Tags");
            var fromCloud = new List<string>();
            if (arr is { ValueKind: JsonValueKind.Array } tags)
            {
                foreach (JsonElement item in tags.EnumerateArray())
                {
                    // Tags may arrive as plain strings or as objects with a name. An item that is
                    // neither a string nor an object makes GetString throw
                    // InvalidOperationException, and the catch below then returns only the
                    // defaults.
                    string name = item.ValueKind == JsonValueKind.Object
                        ? TextOf(item, "name", "Name").Trim()
                        : (item.GetString() ?? "").Trim();
                    if (name.Length > 0)
                    {
                        fromCloud.Add(name);
                    }
                }
            }

            return DeskTagDefaults.Merge(fromCloud);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or InvalidOperationException or JsonException)
        {
            // Only these four exception types fall back to the defaults. Any other exception type
            // propagates to the caller.
            return DeskTagDefaults.All;
        }
    }

    /// <summary>
    /// Reads the active session's id and start time. It returns null on a 401, on a missing or null
    /// session, or when the id is not positive. Any other failure status throws from GetAsync.
    /// </summary>
    private static async Task<(int SessionId, DateTime? StartedAtUtc)?> TryReadActiveSessionAsync(AccountStore account)
    {
        using JsonDocument? doc = await GetAsync(account, "pvt/sessionControl/getActiveSession");
        if (doc is null)
        {
            return null;
        }

        JsonElement? session = Child(RootData(doc.RootElement), "session", "Session");
        if (session is null || session.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }

        int? sessionId = SessionIdOf(session.Value);
        if (sessionId is null)
        {
            return null;
        }

        // The start time is optional and comes back null when it is absent or unparseable.
        return (sessionId.Value, TimeOf(session.Value, "startedAtUtc", "StartedAtUtc"));
    }

    private static async Task<JsonDocument> PostJsonAsync(
        AccountStore account,
        string path,
        object body,
        string failure)
    {
        // The shared path for authenticated JSON posts. The body is serialized with default
        // options, so property names go out exactly as written in the anonymous types and
        // dictionaries.
        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path) { Content = Json(body) };
        request.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", account.Token);

        using HttpResponseMessage response = await Http.SendAsync(request);
        string json = await response.Content.ReadAsStringAsync();
        // A 401 signs the account out before throwing, so Linked is false afterward and callers
        // must link again.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            account.SignOut();
            throw new InvalidOperationException("Sign-in expired. Link the phone again.");
        }

        if (!response.IsSuccessStatusCode)
        {
            // The server's Message is shown when the reply has one. Otherwise the caller's failure
            // text is used.
            throw new InvalidOperationException(ReadMessage(json) ?? failure);
        }

        // An empty success body is parsed as {}, so callers see an empty object rather than a
        // parse error. A non-empty body that is not JSON still throws JsonException.
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
    }

    /// <summary>Saves an entry checklist (up to 20 rules) as an account strategy.</summary>
    public static async Task SaveStrategyAsync(AccountStore account, string name, IReadOnlyList<string> entryRules)
    {
        if (!account.Linked)
        {
            throw new InvalidOperationException("Connect an account first.");
        }

        // Each rule is trimmed and upper-cased, blanks are dropped, and duplicates are removed
        // before the first 20 are kept, so up to 20 distinct rules survive. For example, [" a ",
        // "A", ""] becomes ["A"].
        string[] rules = entryRules
            .Select(r => (r ?? "").Trim().ToUpperInvariant())
            .Where(r => r.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(20)
            .ToArray();
        if (rules.Length == 0)
        {
            throw new InvalidOperationException("Add at least one rule.");
        }

        // A blank name is saved as "My rules".
        string title = string.IsNullOrWhiteSpace(name) ? "My rules" : name.Trim();
        // Only the name and entry rules come from the caller. Stop, take-profit and partial
        // tracking are off, and the risk and loss settings are fixed values.
        using var body = Json(new
        {
            name = title,
            intent = "intraday",
            entryRules = rules,
            stopRules = Array.Empty<string>(),
            tpRules = Array.Empty<string>(),
            trackTp = false,
            trackSl = false,
            trackBe = false,
            partialMode = "multiple",
            trackPartial = Array.Empty<string>(),
            riskModel = "percent",
            rValue = 1,
            customRValue = "",
            maxLossMode = "persession",
            maxLossCount = 3,
            logMode = "review_only",
            trackingMode = "quick_review",
        });
        // This request is built by hand rather than through PostJsonAsync, so a 401 here does not
        // sign out and ends in the generic failure message. The reply body is used only for that
        // message.
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            BaseUrl + "pvt/sessionControl/saveStrategy") { Content = body };
        request.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", account.Token);
        using HttpResponseMessage response = await Http.SendAsync(request);
        string json = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ReadMessage(json) ?? "Could not save rules.");
        }
    }

    /// <summary>The read model behind the ambient strip: the live session plus the account's strategies. A picked strategy's rules win over the session's stored rules unless the pick is the session's own strategy.</summary>
    public static async Task<LiveSnapshot> FetchAsync(AccountStore account, int preferredStrategyId = 0)
    {
        if (!account.Linked)
        {
            // An unlinked account gets a default snapshot with no request made.
            return new LiveSnapshot();
        }

        using JsonDocument? sessionDoc = await GetAsync(account, "pvt/sessionControl/getActiveSession");
        // GetAsync returns null only for a 401 here, so the account is signed out as the comment
        // below says.
        if (sessionDoc is null)
        {
            // A rejected token signs the tray out.
            account.SignOut();
            return new LiveSnapshot();
        }

        JsonElement? sessionElement = Child(RootData(sessionDoc.RootElement), "session", "Session");
        // With no live session, the snapshot carries only the strategy list and the picked
        // strategy's rules. The session fields keep their defaults.
        if (sessionElement is null || sessionElement.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            var all = await LoadStrategiesAsync(account);
            StrategyOption? picked = PickStrategy(all, preferredStrategyId, sessionStrategyId: 0);
            return new LiveSnapshot
            {
                Linked = true,
                Rules = picked?.Rules ?? Array.Empty<FocusRule>(),
                StrategyId = picked?.Id ?? 0,
                StrategyName = picked?.Name ?? "",
                Strategies = all,
            };
        }

        JsonElement row = sessionElement.Value;
        var strategies = await LoadStrategiesAsync(account);
        // A missing strategy id reads as 0, which PickStrategy treats as no bound strategy.
        int sessionStrategyId = IntOf(row, "strategyId", "StrategyId");
        StrategyOption? selected = PickStrategy(strategies, preferredStrategyId, sessionStrategyId);
        IReadOnlyList<FocusRule> sessionRules = RulesOf(row);
        IReadOnlyList<FocusRule> rules;
        // How the rules are chosen, in an example where the session is bound to strategy 5 and has
        // stored rules. With preferred 0, strategy 5 is picked and the session's stored rules are
        // shown. With preferred 7 present, strategy 7's rules are shown. With preferred 7 missing,
        // PickStrategy falls back to 5, but 7 ≠ 5, so strategy 5's list rules are used, not the
        // session's. If the session stored no rules, the picked strategy's rules are used whenever
        // one is picked.
        if (selected is null)
        {
            rules = sessionRules;
        }
        else if (sessionRules.Count > 0 && selected.Id == sessionStrategyId
            && (preferredStrategyId <= 0 || preferredStrategyId == sessionStrategyId))
        {
            // The session's own strategy keeps the session's stored rules.
            rules = sessionRules;
        }
        else
        {
            rules = selected.Rules;
        }

        return new LiveSnapshot
        {
            Linked = true,
            SessionId = SessionIdOf(row),
            State = TextOf(row, "state", "State"),
            StartedAtUtc = TimeOf(row, "startedAtUtc", "StartedAtUtc"),
            CumulativeR = DoubleOf(row, "cumulativeR", "CumulativeR"),
            TradeCount = IntOf(row, "tradeCount", "TradeCount"),
            FollowedCount = IntOf(row, "followedCount", "FollowedCount"),
            DeviatedCount = IntOf(row, "deviatedCount", "DeviatedCount"),
            LossCount = IntOf(row, "lossCount", "LossCount"),
            MaxLoss = (int)Math.Round(DoubleOf(row, "maxDrawdownR", "MaxDrawdownR")),
            CandleMinutes = IntOf(row, "candleMinutes", "CandleMinutes"),
            LeadSeconds = IntOf(row, "leadSeconds", "LeadSeconds"),
            PlannedEndUtc = TimeOf(row, "plannedEndUtc", "PlannedEndUtc"),
            Keystone = TextOf(row, "keystoneRule", "KeystoneRule"),
            Rules = rules,
            StrategyId = selected?.Id ?? 0,
            StrategyName = selected?.Name ?? "",
            Strategies = strategies,
        };
    }

    /// <summary>Partner branding for the account, or the stock mark. Also refreshes the entitlement and the ad policy.</summary>
    public static async Task<BrandMark> FetchBrandAsync(AccountStore account)
    {
        // When unlinked, all derived state is reset: entitlement cleared, partner creative
        // removed, ads not suppressed, and the stock mark returned.
        if (!account.Linked)
        {
            DeskEntitlement.Clear();
            CompanionPolicyStore.SetPartnerCreative(null);
            CompanionPolicyStore.AdFree = false;
            return BrandMark.LorlaLor;
        }

        using JsonDocument? doc = await GetAsync(account, "pvt/getStreakInfo");
        // On a 401, entitlement is set to linked with no trial or Zen flags. The ad policy is left
        // as it was, and the account is not signed out here.
        if (doc is null)
        {
            DeskEntitlement.Set(linked: true, isTrial: false, isZen: false);
            return BrandMark.LorlaLor;
        }

        JsonElement data = RootData(doc.RootElement);
        bool partnerActive = BoolOf(data, "partnerAccessActive", "PartnerAccessActive");
        bool isZenPerformance = BoolOf(data, "isZenPerformance", "IsZenPerformance");
        bool isTrial = BoolOf(data, "isTrial", "IsTrial");
        string onboardFlow = TextOf(data, "onboardFlow", "OnboardFlow").Trim();
        int missionDay = IntOf(data, "missionDay", "MissionDay");
        int missionDaysLeft = IntOf(data, "missionDaysLeft", "MissionDaysLeft");
        bool withinMissionWeek = BoolOf(data, "withinMissionWeek", "WithinMissionWeek");
        // A mission day from 1 to 7 forces the mission-week flag on even when the server sent
        // false or nothing. Day 3 becomes true, while days 0 and 8 keep the server's value.
        if (!withinMissionWeek && missionDay is >= 1 and <= 7)
        {
            withinMissionWeek = true;
        }

        // A blank onboarding flow is stored as null, not as an empty string.
        DeskEntitlement.Set(
            linked: true,
            isTrial: isTrial,
            isZen: isZenPerformance,
            onboardFlow: string.IsNullOrWhiteSpace(onboardFlow) ? null : onboardFlow,
            missionDay: missionDay,
            missionDaysLeft: missionDaysLeft,
            withinMissionWeek: withinMissionWeek);
        // ApplyOverrides runs after Set, and MissionDay is read back only after that.
        // NoteMissionDay therefore receives the value as it stands after both calls.
        TrialDebug.ApplyOverrides();
        TrialWeekStore.NoteMissionDay(account, DeskEntitlement.MissionDay);

        JsonElement? partner = Child(data, "partner", "Partner");
        // A partner ad is parsed only while partner access is active. Otherwise the creative is
        // cleared to null.
        var companionAd = partnerActive ? ParsePartnerCompanionAd(partner) : null;
        CompanionPolicyStore.SetPartnerCreative(companionAd);
        // Ads are suppressed only for partner or Zen accounts that have no partner creative. A Zen
        // account with no partner is ad-free, while an active partner with a valid creative is
        // not.
        CompanionPolicyStore.AdFree = (partnerActive || isZenPerformance) && companionAd is null;
        // Partner access without a partner object still falls back to the stock mark.
        if (!partnerActive || partner is null)
        {
            return BrandMark.LorlaLor;
        }

        string name = TextOf(partner.Value, "displayName", "DisplayName").Trim();
        string icon = TextOf(partner.Value, "iconUrl", "IconUrl").Trim();
        string accent = TextOf(partner.Value, "accentColorHex", "AccentColorHex").Trim();
        string secondaryAccent = TextOf(partner.Value, "secondaryAccentColorHex", "SecondaryAccentColorHex").Trim();
        // A blank display name falls back to the stock name. Blank icon and accent values become
        // null.
        return new BrandMark(
            string.IsNullOrWhiteSpace(name) ? "LorlaLor" : name,
            string.IsNullOrWhiteSpace(icon) ? null : icon,
            string.IsNullOrWhiteSpace(accent) ? null : accent,
            string.IsNullOrWhiteSpace(secondaryAccent) ? null : secondaryAccent);
    }

    /// <summary>
    /// Beat rows for the selected output type (default headphones), in the fixed label order.
    /// Rows carry <c>useHeadphones</c> or <c>useHeadphone</c>; for the computer list a label
    /// with no matching row falls back to the full catalog.
    /// </summary>
    public static async Task<IReadOnlyList<ZoneTrack>> FetchBeatsAsync(
        AccountStore account,
        bool headphones = true)
    {
        using JsonDocument? doc = await GetAsync(account, "pvt/getBeats");
        // A 401 throws here, but unlike PostJsonAsync it does not sign the account out.
        if (doc is null)
        {
            throw new InvalidOperationException("Sign-in expired. Link again.");
        }

        // Materialized once because CatalogArray is a lazy iterator, and the fallback below may
        // walk the catalog again for each missing label.
        List<JsonElement> catalog = CatalogArray(doc.RootElement).ToList();
        var candidates = new List<(string Name, ZoneTrack Track)>();
        foreach (JsonElement item in catalog)
        {
            string name = TextOf(item, "name", "Name").Trim();
            // Rows without a name, or whose headphone flag does not match the wanted output, are
            // skipped. A row with no flag matches both outputs.
            if (name.Length == 0 || !BeatMatchesOutput(item, headphones))
            {
                continue;
            }

            // TextOf reads only string values, so a beat id sent as a JSON number reads as empty
            // and the row is skipped.
            string id = TextOf(item, "beatId", "BeatId").Trim();
            if (id.Length == 0)
            {
                continue;
            }

            string version = TextOf(item, "audioVersion", "AudioVersion").Trim();
            candidates.Add((
                name,
                new ZoneTrack(
                    ZoneKind.Beat,
                    id,
                    name.ToUpperInvariant(),
                    null,
                    string.IsNullOrWhiteSpace(version) ? null : version,
                    null)));
        }

        var ordered = new List<ZoneTrack>();
        // Emits at most one track per canonical label, in BeatOrder. A label with no match is left
        // out, so the list can be shorter than BeatOrder.
        foreach (string label in BeatOrder)
        {
            ZoneTrack? track = PickBeatForLabel(candidates, label);
            // Only the computer list gets this fallback. It rebuilds candidates from every named
            // row with an id, whatever its headphone flag, once per label that had no match.
            if (track is null && !headphones)
            {
                // Computer list still uses canonical labels; fall back to full catalog rows.
                var allCandidates = new List<(string Name, ZoneTrack Track)>();
                foreach (JsonElement item in catalog)
                {
                    string name = TextOf(item, "name", "Name").Trim();
                    string id = TextOf(item, "beatId", "BeatId").Trim();
                    if (name.Length == 0 || id.Length == 0)
                    {
                        continue;
                    }

                    string version = TextOf(item, "audioVersion", "AudioVersion").Trim();
                    allCandidates.Add((
                        name,
                        new ZoneTrack(
                            ZoneKind.Beat,
                            id,
                            name.ToUpperInvariant(),
                            null,
                            string.IsNullOrWhiteSpace(version) ? null : version,
                            null)));
                }

                track = PickBeatForLabel(allCandidates, label);
            }

            if (track is not null)
            {
                // The catalog name is replaced by the canonical label. For example, a row named
                // "Laser Focus v2" that matched on "laser" is titled "LASER FOCUS".
                ordered.Add(track.Value with { Title = label });
            }
        }

        // Locks are applied last, after titles are canonical, because the trial check compares
        // titles.
        return ApplyTrialBeatLocks(ordered);
    }

    private static IReadOnlyList<ZoneTrack> ApplyTrialBeatLocks(List<ZoneTrack> ordered)
    {
        // The full library returns the list exactly as built, with no Locked changes.
        if (!DeskEntitlement.LimitedLibrary)
        {
            return ordered;
        }

        // On the limited library, each title outside the trial-free set is locked. The set ignores
        // case.
        return ordered
            .Select(t => t with { Locked = !TrialFreeBeats.Contains(t.Title) })
            .ToList();
    }

    private static ZoneTrack? PickBeatForLabel(
        IReadOnlyList<(string Name, ZoneTrack Track)> candidates,
        string label)
    {
        // Two passes. First, a case-insensitive exact match on the whole label. Failing that, the
        // label's first whitespace-separated word is looked for as a substring of each name, in
        // catalog order.
        string wanted = label.Trim();
        foreach ((string name, ZoneTrack track) in candidates)
        {
            if (name.Equals(wanted, StringComparison.OrdinalIgnoreCase))
            {
                return track;
            }
        }

        // A null separator array makes Split break on any whitespace. "TILT BREAKER" gives "tilt",
        // so the first name containing "tilt" anywhere wins.
        string token = wanted.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault()?.ToLowerInvariant() ?? "";
        if (token.Length == 0)
        {
            return null;
        }

        foreach ((string name, ZoneTrack track) in candidates)
        {
            if (name.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                return track;
            }
        }

        return null;
    }

    /// <summary>REWIRE rows for the selected audio mode.</summary>
    public static async Task<IReadOnlyList<ZoneTrack>> FetchRewireAsync(
        AccountStore account,
        bool audible)
    {
        using JsonDocument? doc = await GetAsync(account, "pvt/getSubliminalTracks");
        if (doc is null)
        {
            throw new InvalidOperationException("Sign-in expired. Link again.");
        }

        var candidates = new List<ZoneTrack>();
        foreach (JsonElement item in CatalogArray(doc.RootElement))
        {
            // A row without the flag reads as false, so it counts as silent and appears only when
            // audible is false.
            bool isAudible = BoolOf(item, "isAudible", "IsAudible");
            if (isAudible != audible)
            {
                continue;
            }

            // LongOf accepts a numeric id or a numeric string. Rows without a positive id are
            // skipped.
            long id = LongOf(item, "subliminalTrackId", "SubliminalTrackId");
            if (id <= 0)
            {
                continue;
            }

            string title = TextOf(item, "title", "Title").Trim();
            string trackKey = TextOf(item, "trackKey", "TrackKey").Trim();
            if (title.Length == 0)
            {
                // With no title, the upper-cased trackKey is used, and "REWIRE" when that is blank
                // too.
                title = trackKey.Length > 0 ? trackKey.ToUpperInvariant() : "REWIRE";
            }

            candidates.Add(new ZoneTrack(
                ZoneKind.Rewire,
                id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                title.ToUpperInvariant(),
                trackKey,
                null,
                string.IsNullOrWhiteSpace(trackKey) ? null : trackKey,
                isAudible));
        }

        // The discipline track leads; the rest follow by title. On the limited library only the first stays open.
        var ordered = candidates
            .OrderBy(t => t.TrackKey == "discipline" ? 0 : 1)
            .ThenBy(t => t.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The "discipline" key is compared case-sensitively when sorting. On the limited library
        // only index 0 stays unlocked, which is the discipline track when one exists and otherwise
        // the first by title.
        if (!DeskEntitlement.LimitedLibrary || ordered.Count == 0)
        {
            return ordered;
        }

        return ordered.Select((t, i) => t with { Locked = i != 0 }).ToList();
    }

    /// <summary>Symptom rescue tiles: one per symptom, preferring a primer that fits the onboarding goal.</summary>
    public static async Task<IReadOnlyList<ZoneTrack>> FetchPrimersAsync(AccountStore account)
    {
        using JsonDocument? doc = await GetAsync(account, "pvt/getPrimers");
        if (doc is null)
        {
            throw new InvalidOperationException("Sign-in expired. Link again.");
        }

        // The onboarding goal is used only on the limited library. Otherwise goal is null, every
        // primer counts as a fit with order 0, and nothing is locked below.
        string? goal = DeskEntitlement.LimitedLibrary ? DeskEntitlement.EffectiveOnboardFlow : null;
        var bySymptom = new Dictionary<string, (ZoneTrack Track, bool Preferred, int Order)>(
            StringComparer.OrdinalIgnoreCase);
        foreach (JsonElement item in CatalogArray(doc.RootElement))
        {
            string id = TextOf(item, "primerId", "PrimerId").Trim();
            if (id.Length == 0)
            {
                continue;
            }

            string flow = TextOf(item, "onboardFlowKey", "OnboardFlowKey").Trim();
            bool tagged = flow.Length > 0;
            bool fitsGoal = false;
            int fitOrder = 2;
            // Each primer is ranked against the goal: order 0 means its flow matches the goal
            // (ignoring case), order 1 means it has no flow, and order 2 means it is tagged for
            // another flow. Only order 2 counts as not fitting.
            if (goal is not null)
            {
                if (tagged && flow.Equals(goal, StringComparison.OrdinalIgnoreCase))
                {
                    fitsGoal = true;
                    fitOrder = 0;
                }
                else if (!tagged)
                {
                    fitsGoal = true;
                    fitOrder = 1;
                }
                else
                {
                    fitsGoal = false;
                    fitOrder = 2;
                }
            }
            else
            {
                fitsGoal = true;
                fitOrder = 0;
            }

            // The symptom is the grouping key, compared ignoring case, and it becomes the tile's
            // title. Rows without one are dropped.
            string symptom = TextOf(item, "symptomLabel", "SymptomLabel").Trim();
            if (symptom.Length == 0)
            {
                continue;
            }

            // The first row for a symptom claims it, and a later row replaces it only when the
            // holder does not fit and the newcomer does. With goal "focus", rows A (flow "sleep"),
            // B (untagged) and C (flow "focus") for one symptom resolve to B: B replaces A, and C
            // cannot replace B because B already fits. An earlier fit is never displaced by a
            // better match.
            if (!bySymptom.TryGetValue(symptom, out (ZoneTrack Track, bool Preferred, int Order) current)
                || (!current.Preferred && fitsGoal))
            {
                // The display name falls back to the title field, and to null when both are blank.
                string name = TextOf(item, "name", "Name").Trim();
                if (name.Length == 0)
                {
                    name = TextOf(item, "title", "Title").Trim();
                }

                string version = TextOf(item, "audioVersion", "AudioVersion").Trim();
                bySymptom[symptom] = (
                    new ZoneTrack(
                        ZoneKind.Primer,
                        id,
                        symptom,
                        string.IsNullOrWhiteSpace(name) ? null : name,
                        string.IsNullOrWhiteSpace(version) ? null : version,
                        null),
                    fitsGoal,
                    fitOrder);
            }
        }

        // Goal-matching primers first, then untagged, then the rest; by title within each.
        var ordered = bySymptom.Values
            .OrderBy(t => t.Order)
            .ThenBy(t => t.Track.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (goal is null)
        {
            // With no goal, tiles are returned sorted but with Locked left as constructed.
            return ordered.Select(t => t.Track).ToList();
        }

        // On the limited library, up to three fitting tiles are unlocked in sorted order and the
        // rest are locked. For five tiles whose first four fit, the first three open and the
        // fourth and fifth are locked.
        int openSlots = 3;
        var tracks = new List<ZoneTrack>(ordered.Count);
        foreach ((ZoneTrack Track, bool Preferred, int Order) in ordered)
        {
            bool unlocked = Preferred && openSlots > 0;
            if (unlocked)
            {
                openSlots--;
            }

            tracks.Add(Track with { Locked = !unlocked });
        }

        return tracks;
    }

    /// <summary>The TILT BREAKER beat, found by name in the catalog rather than by a hardcoded ID.</summary>
    public static async Task<ZoneTrack?> FindTiltBreakerAsync(AccountStore account)
    {
        // Uses the default headphone list, so it throws on a 401 just as FetchBeatsAsync does.
        // TILT BREAKER is in the trial-free set, so the track comes back unlocked on the limited
        // library too.
        IReadOnlyList<ZoneTrack> beats = await FetchBeatsAsync(account);
        foreach (ZoneTrack track in beats)
        {
            if (track.Title.Equals("TILT BREAKER", StringComparison.OrdinalIgnoreCase))
            {
                return track;
            }
        }

        return null;
    }

    /// <summary>
    /// Downloads a zone track's audio into the local cache and returns the file path.
    /// A cached file for the same track and audio version is reused.
    /// </summary>
    public static async Task<string> CacheZoneAudioAsync(
        AccountStore account,
        ZoneTrack track,
        CancellationToken ct = default)
    {
        if (!account.Linked || string.IsNullOrWhiteSpace(account.Token))
        {
            throw new InvalidOperationException("Link an account first.");
        }

        // Each track kind uses its own query key. The id is escaped before it goes into the URL.
        string idParam = track.Kind switch
        {
            ZoneKind.Beat => "bId=" + Uri.EscapeDataString(track.Id),
            ZoneKind.Rewire => "sId=" + Uri.EscapeDataString(track.Id),
            ZoneKind.Primer => "pId=" + Uri.EscapeDataString(track.Id),
            _ => throw new InvalidOperationException("Unknown track kind."),
        };

        // Audio is cached per user under the roaming application-data folder. CreateDirectory does
        // nothing if the folder already exists.
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LorlaLor", "Companion", "zone-cache");
        Directory.CreateDirectory(dir);
        // The file name combines kind, sanitized id and sanitized version, so a new audio version
        // gets a new file. An id of "ab/12" with no version gives "Beat_ab_12_v0.mp3".
        string fileToken = FileToken(track.Id);
        string versionToken = FileToken(string.IsNullOrWhiteSpace(track.AudioVersion) ? "v0" : track.AudioVersion);
        if (versionToken.Length > 48)
        {
            versionToken = versionToken[..48];
        }

        string path = Path.Combine(dir, $"{track.Kind}_{fileToken}_{versionToken}.mp3");
        // A cached file is reused only when it is larger than 1024 bytes. Anything smaller is
        // downloaded again.
        if (File.Exists(path) && new FileInfo(path).Length > 1024)
        {
            return path;
        }

        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            BaseUrl + "pvt/getAudioFiles?" + idParam);
        request.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", account.Token);
        request.Headers.Accept.ParseAdd("audio/mpeg");

        using HttpResponseMessage response = await Http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            ct);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // An expired token throws here without signing the account out.
            throw new InvalidOperationException("Sign-in expired. Link again.");
        }

        if (!response.IsSuccessStatusCode)
        {
            string err = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException(ReadMessage(err) ?? "Could not download audio.");
        }

        string mediaType = response.Content.Headers.ContentType?.MediaType ?? "";
        byte[] bytes = await response.Content.ReadAsByteArrayAsync(ct);
        // The download is rejected when it is under 256 bytes, when its content type mentions
        // json, or when its first non-whitespace byte opens a JSON value, so an error body is
        // never cached as audio.
        if (bytes.Length < 256
            || mediaType.Contains("json", StringComparison.OrdinalIgnoreCase)
            || LooksLikeJson(bytes))
        {
            throw new InvalidOperationException("Audio file was empty or invalid.");
        }

        // Bytes are written to a .partial file first, so the final path appears only once the
        // write is complete. An existing target is deleted first because File.Move without the
        // overwrite flag throws when the destination exists.
        string tmp = path + ".partial";
        await File.WriteAllBytesAsync(tmp, bytes, ct);
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        File.Move(tmp, path);
        return path;
    }

    private static string FileToken(string? raw)
    {
        // Every character that is not an ASCII letter or digit becomes '_'. Runs of underscores
        // then collapse, the ends are trimmed, and an empty result becomes "x". For example, "
        // a--b " gives "a__b", then "a_b".
        string safe = new((raw ?? "").Trim().Select(ch =>
            char.IsAsciiLetterOrDigit(ch) ? ch : '_').ToArray());
        while (safe.Contains("__", StringComparison.Ordinal))
        {
            safe = safe.Replace("__", "_");
        }

        safe = safe.Trim('_');
        return safe.Length > 0 ? safe : "x";
    }

    private static bool LooksLikeJson(byte[] bytes)
    {
        if (bytes.Length == 0)
        {
            return false;
        }

        // Leading ASCII whitespace then '{' or '[' — a server error body, not MP3.
        int i = 0;
        // Every byte up to 32 is skipped, which covers the space and the control characters, tab
        // and newlines included.
        while (i < bytes.Length && bytes[i] <= 32)
        {
            i++;
        }

        return i < bytes.Length && (bytes[i] == (byte)'{' || bytes[i] == (byte)'[');
    }

    /// <summary>
    /// Starts a server-side checkout for the 7-Day Reset or Zen offer and returns its URL.
    /// </summary>
    public static async Task<string> CreateBillingCheckoutAsync(AccountStore account, string offer)
    {
        if (!account.Linked || string.IsNullOrWhiteSpace(account.Token))
        {
            throw new InvalidOperationException("Link an account first.");
        }

        string normalized = (offer ?? "").Trim().ToLowerInvariant();
        // Only these two offers are accepted, after trimming and lower-casing. Anything else is
        // refused before a request is made.
        if (normalized is not ("reset_week" or "zen_monthly"))
        {
            throw new InvalidOperationException("Pick 7-Day Reset or Zen.");
        }

        using var body = Json(new { offer = normalized });
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            BaseUrl + "pvt/billing/createCheckout")
        {
            Content = body,
        };
        request.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", account.Token);

        using HttpResponseMessage response = await Http.SendAsync(request);
        string json = await response.Content.ReadAsStringAsync();
        // An expired token throws here without signing out.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new InvalidOperationException("Sign-in expired. Link again.");
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ReadMessage(json) ?? "Could not start checkout.");
        }

        using JsonDocument doc = JsonDocument.Parse(json);
        // A success reply that is not JSON throws JsonException from the parse above. A reply
        // without a url gets the message below.
        string url = TextOf(RootData(doc.RootElement), "url", "Url").Trim();
        if (url.Length == 0)
        {
            throw new InvalidOperationException("No checkout URL returned.");
        }

        return url;
    }

    private static bool BeatMatchesOutput(JsonElement item, bool wantHeadphones)
    {
        // The plural key is tried first, then the singular, each in camel or Pascal case. A
        // missing or null flag counts as a match for either output.
        JsonElement? raw = Child(item, "useHeadphones", "UseHeadphones")
            ?? Child(item, "useHeadphone", "UseHeadphone");
        if (raw is null || raw.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return true;
        }

        // Flag values are coerced as follows: a non-zero number means headphones, and a string
        // means headphones only when it is "true" (any case) or "1", so "yes" means computer.
        // Arrays and objects count as headphones.
        bool headphonesFlag = raw.Value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => raw.Value.TryGetInt32(out int i)
                ? i != 0
                : Math.Abs(raw.Value.GetDouble()) > double.Epsilon,
            JsonValueKind.String => raw.Value.GetString()?.Trim() is var s
                && s is not null
                && s.Length > 0
                && (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1"),
            _ => true,
        };
        return wantHeadphones ? headphonesFlag : !headphonesFlag;
    }

    private static IEnumerable<JsonElement> CatalogArray(JsonElement root)
    {
        // A bare array is used directly. Otherwise the first listed key that holds an array is
        // used, which also covers a second nested "data" wrapper. When none of them matches,
        // nothing is yielded.
        JsonElement data = RootData(root);
        if (data.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in data.EnumerateArray())
            {
                yield return item;
            }

            yield break;
        }

        foreach (string key in new[] { "beats", "Beats", "tracks", "Tracks", "primers", "Primers", "data", "Data" })
        {
            if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty(key, out JsonElement arr)
                && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in arr.EnumerateArray())
                {
                    yield return item;
                }

                yield break;
            }
        }
    }

    /// <summary>Partner-owned companion slot, read from the streak info payload.</summary>
    private static CompanionAdCreative? ParsePartnerCompanionAd(JsonElement? partner)
    {
        if (partner is null)
        {
            return null;
        }

        JsonElement? ad = Child(partner.Value, "companionAd", "CompanionAd");
        if (ad is null)
        {
            return null;
        }

        string label = TextOf(ad.Value, "label", "Label").Trim();
        string clickUrl = TextOf(ad.Value, "clickUrl", "ClickUrl").Trim();
        if (string.IsNullOrWhiteSpace(label) || string.IsNullOrWhiteSpace(clickUrl))
        {
            return null;
        }

        if (!clickUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The label is cut to 40 characters. The id is "partner:" followed by the partner code,
        // which may be empty.
        return new CompanionAdCreative
        {
            Id = "partner:" + TextOf(partner.Value, "partnerCode", "PartnerCode").Trim(),
            Label = label.Length > 40 ? label[..40] : label,
            Sublabel = TextOf(ad.Value, "sublabel", "Sublabel").Trim(),
            ImageUrl = "",
            ClickUrl = clickUrl,
            Weight = 1,
        };
    }

    /// <summary>Fetches a partner icon by URL; returns null on any failure (tray keeps the wordmark).</summary>
    public static async Task<byte[]?> DownloadIconAsync(Uri uri)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // No Authorization header is sent, so the account token does not go to the icon's host.
        request.Headers.UserAgent.ParseAdd("LorlaLorCompanion/0.1");

        try
        {
            using HttpResponseMessage response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            byte[] data = await response.Content.ReadAsByteArrayAsync();
            // Empty replies and anything over 2,000,000 bytes come back as null, just like a
            // failed request.
            return data.Length == 0 || data.Length > 2_000_000 ? null : data;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>The desk's open trade for chart control.</summary>
    public readonly record struct ActiveTrade(long TradeId, string Market);

    /// <summary>
    /// Picks the desk's open trade for chart control. It returns null when unlinked, when the
    /// trades array is missing, or when no row has a positive id.
    /// </summary>
    public static async Task<ActiveTrade?> FetchActiveTradeAsync(AccountStore account)
    {
        if (!account.Linked)
        {
            return null;
        }

        using JsonDocument? doc = await GetAsync(account, "pvt/sessionControl/trades/open");
        // A 401 signs the account out here.
        if (doc is null)
        {
            account.SignOut();
            return null;
        }

        JsonElement? trades = Child(RootData(doc.RootElement), "trades", "Trades");
        if (trades is null || trades.Value.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        ActiveTrade? fallback = null;
        // The first row whose lifecycle state is "open" (any case) wins. Otherwise the first valid
        // row is used. For example, [4 "closed", 9 "open"] gives 9, and [4 "pending"] gives 4.
        foreach (JsonElement row in trades.Value.EnumerateArray())
        {
            long id = LongOf(row, "tradeId", "TradeId");
            if (id <= 0)
            {
                continue;
            }

            var candidate = new ActiveTrade(
                id,
                TextOf(row, "market", "Market").Trim());
            if (TextOf(row, "lifecycleState", "LifecycleState")
                .Equals("open", StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }

            fallback ??= candidate;
        }

        return fallback;
    }

    /// <summary>
    /// The id is formatted with the invariant culture so the URL path stays plain digits. The slot
    /// is normalized in PostChartAsync.
    /// </summary>
    public static Task SendTradeChartAsync(AccountStore account, long tradeId, byte[] png, string slot)
    {
        return PostChartAsync(
            account,
            $"pvt/sessionControl/trades/{tradeId.ToString(System.Globalization.CultureInfo.InvariantCulture)}/chart-upload",
            png,
            slot,
            "The trade did not take the chart shot.");
    }

    /// <summary>Uploads a setup chart to the account strategy and returns its timestamp.</summary>
    public static async Task<string> SendStrategySetupAsync(
        AccountStore account, int strategyId, byte[] png)
    {
        // Both an unlinked account and a non-positive strategy id get the same message.
        if (!account.Linked || strategyId <= 0)
        {
            throw new InvalidOperationException("Link the phone first.");
        }

        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            BaseUrl + $"pvt/sessionControl/strategies/{strategyId.ToString(System.Globalization.CultureInfo.InvariantCulture)}/setup-chart");
        request.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", account.Token);
        // The image goes up as multipart form data in a field named "image", with the file name
        // setup.png.
        using var form = new MultipartFormDataContent();
        using var file = new ByteArrayContent(png);
        file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
        form.Add(file, "image", "setup.png");
        request.Content = form;

        using HttpResponseMessage response = await Http.SendAsync(request);
        string json = await response.Content.ReadAsStringAsync();
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            account.SignOut();
            throw new InvalidOperationException("Sign-in expired. Link the phone again.");
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ReadMessage(json) ?? "The account did not take the setup.");
        }

        // The event is logged only after the upload succeeded, and fire-and-forget as in
        // LogSessionTradeAsync.
        _ = LogEventAsync(account, "companion_setup_shot", "setup");

        using JsonDocument doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        // Returns the server's setupChartAt string as sent, or an empty string when it is absent
        // or not a string.
        return TextOf(RootData(doc.RootElement), "setupChartAt", "SetupChartAt");
    }

    /// <summary>Pulls a setup image by URL and returns the raw bytes; null when the URL is invalid or the transfer fails.</summary>
    public static async Task<byte[]?> DownloadPngAsync(string url)
    {
        // Only absolute URLs are accepted. A relative or malformed string returns null with no
        // request made.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            return null;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.UserAgent.ParseAdd("LorlaLorCompanion/0.1");

        using HttpResponseMessage response = await Http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        byte[] data = await response.Content.ReadAsByteArrayAsync();
        // The size cap here is 3,500,000 bytes, larger than the icon cap. Empty or oversized
        // downloads give null.
        return data.Length == 0 || data.Length > 3_500_000 ? null : data;
    }

    /// <summary>
    /// Session charts go to the session's upload endpoint with the caller's slot, normalized by
    /// PostChartAsync.
    /// </summary>
    public static Task SendChartAsync(AccountStore account, int sessionId, byte[] png, string slot)
    {
        return PostChartAsync(
            account,
            $"pvt/sessionControl/sessions/{sessionId}/chart-upload",
            png,
            slot,
            "The session did not take the snip.");
    }

    /// <summary>
    /// The same endpoint as SendChartAsync, but the slot is always "unassigned" and the failure
    /// text differs.
    /// </summary>
    public static Task SendUnassignedChartAsync(AccountStore account, int sessionId, byte[] png)
    {
        return PostChartAsync(
            account,
            $"pvt/sessionControl/sessions/{sessionId}/chart-upload",
            png,
            "unassigned",
            "The journal did not take the chart shot.");
    }

    private static async Task PostChartAsync(
        AccountStore account,
        string path,
        byte[] png,
        string slot,
        string failure)
    {
        if (!account.Linked)
        {
            throw new InvalidOperationException("Link the phone first.");
        }

        // Slots are matched ignoring case against "after", "unassigned" and "before". Anything
        // else, null included, becomes "unassigned". So "BEFORE" becomes "before" and "during"
        // becomes "unassigned".
        string chartSlot = string.Equals(slot, "after", StringComparison.OrdinalIgnoreCase)
            ? "after"
            : string.Equals(slot, "unassigned", StringComparison.OrdinalIgnoreCase)
                ? "unassigned"
                : string.Equals(slot, "before", StringComparison.OrdinalIgnoreCase)
                    ? "before"
                    : "unassigned";

        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path);
        request.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", account.Token);
        using var form = new MultipartFormDataContent();
        using var file = new ByteArrayContent(png);
        file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
        form.Add(file, "image", "snip.png");
        // The normalized slot travels as its own form field next to the image.
        form.Add(new StringContent(chartSlot), "slot");
        request.Content = form;

        using HttpResponseMessage response = await Http.SendAsync(request);
        string json = await response.Content.ReadAsStringAsync();
        // A 401 signs the account out, as PostJsonAsync does.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            account.SignOut();
            throw new InvalidOperationException("Sign-in expired. Link the phone again.");
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ReadMessage(json) ?? failure);
        }

        // The analytics event and the shot mark happen only after a successful upload.
        _ = LogEventAsync(account, "companion_chart_shot", chartSlot);
        TrialWeekStore.MarkShot(account);
    }

    /// <summary>
    /// Asks the server to finalize the trial transition and, on success, drops the
    /// local trial flag. Claimed at most once per local calendar day.
    /// </summary>
    public static async Task FinalizeTrialTransitionAsync(AccountStore account)
    {
        if (!account.Linked || string.IsNullOrWhiteSpace(account.Token))
        {
            return;
        }

        // Nothing is sent while the trial debug mode is active.
        if (TrialDebug.Active)
        {
            return;
        }

        // The daily claim is taken before the request. Nothing here gives it back if the request
        // fails or returns an error status.
        if (!TrialWeekStore.TryClaimFinalize())
        {
            return;
        }

        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                BaseUrl + "pvt/finalizeTrialTransition");
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", account.Token);
            request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await Http.SendAsync(request);
            // On success, the trial flag is dropped and the mission week ends, while the Zen flag,
            // onboarding flow and mission day are kept. A non-success status changes nothing.
            if (response.IsSuccessStatusCode)
            {
                DeskEntitlement.Set(
                    linked: true,
                    isTrial: false,
                    isZen: DeskEntitlement.IsZen,
                    onboardFlow: DeskEntitlement.OnboardFlow,
                    missionDay: DeskEntitlement.MissionDay,
                    missionDaysLeft: 0,
                    withinMissionWeek: false);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or InvalidOperationException)
        {
            // Best effort; never block the tray on this call.
        }
    }

    /// <summary>
    /// Desk funnel events. Fire-and-forget: a failed ping must never show the trader
    /// an error for something that already happened.
    /// </summary>
    public static async Task LogEventAsync(AccountStore account, string eventName, string state)
    {
        // Skipped when unlinked or when the event name is blank, so no unauthenticated request is
        // sent.
        if (!account.Linked || string.IsNullOrWhiteSpace(eventName))
        {
            return;
        }

        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                BaseUrl + "pvt/analytics/event");
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", account.Token);
            // Every event carries the caller's state and a fixed app version string. The reply
            // status is never checked.
            request.Content = Json(new
            {
                name = eventName,
                properties = new
                {
                    state,
                    appVersion = "0.1.0",
                },
            });
            using HttpResponseMessage _ = await Http.SendAsync(request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or InvalidOperationException)
        {
            // Telemetry is best-effort.
        }
    }

    /// <summary>
    /// The account's strategies; each setup shot is pulled alongside. Returns empty
    /// rather than throwing, so a failure here degrades the ambient strip instead of blanking it.
    /// </summary>
    private static async Task<IReadOnlyList<StrategyOption>> LoadStrategiesAsync(AccountStore account)
    {
        try
        {
            using JsonDocument? doc = await GetAsync(account, "pvt/sessionControl/getStrategies");
            // A 401 gives an empty list here without signing out. FetchAsync has already handled
            // that case for the session read.
            if (doc is null)
            {
                return Array.Empty<StrategyOption>();
            }

            IReadOnlyList<StrategyOption> all = StrategiesOf(doc.RootElement);
            foreach (StrategyOption option in all)
            {
                try
                {
                    // Setup shots are pulled one strategy at a time, in list order. A failure in
                    // one is swallowed so the others still load.
                    await SetupShots.PullAsync(option);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                    or InvalidOperationException)
                {
                    // One missing image must not drop the rest of the list.
                }
            }

            return all;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or InvalidOperationException or JsonException)
        {
            return Array.Empty<StrategyOption>();
        }
    }

    /// <summary>The strategy the selector starts on: the preferred one if it still exists, else the session's bound strategy, else the first.</summary>
    private static StrategyOption? PickStrategy(
        IReadOnlyList<StrategyOption> all, int preferredId, int sessionStrategyId)
    {
        // The preferred id wins only when it is positive and present in the list. Then the
        // session's bound strategy is tried on the same terms.
        if (preferredId > 0)
        {
            foreach (StrategyOption option in all)
            {
                if (option.Id == preferredId)
                {
                    return option;
                }
            }
        }

        if (sessionStrategyId > 0)
        {
            foreach (StrategyOption option in all)
            {
                if (option.Id == sessionStrategyId)
                {
                    return option;
                }
            }
        }

        // With neither found, the first strategy is used, and null when the list is empty.
        return all.Count > 0 ? all[0] : null;
    }

    private static IReadOnlyList<StrategyOption> StrategiesOf(JsonElement root)
    {
        JsonElement data = RootData(root);
        JsonElement? list = Child(data, "strategies", "Strategies");
        if (list is null || list.Value.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<StrategyOption>();
        }

        var strategies = new List<StrategyOption>();
        foreach (JsonElement item in list.Value.EnumerateArray())
        {
            // Strategies without a positive id are skipped.
            int id = IntOf(item, "strategyId", "StrategyId");
            if (id <= 0)
            {
                continue;
            }

            var rules = new List<FocusRule>();
            // Rules are flattened in a fixed section order: entry, then stop, then take-profit,
            // which is labelled "EXIT".
            AddSection(rules, item, "entryRules", "EntryRules", "ENTRY");
            AddSection(rules, item, "stopRules", "StopRules", "STOP");
            AddSection(rules, item, "tpRules", "TpRules", "EXIT");
            strategies.Add(new StrategyOption
            {
                Id = id,
                Name = TextOf(item, "name", "Name").Trim(),
                SetupChartUrl = TextOf(item, "setupChartUrl", "SetupChartUrl").Trim(),
                SetupChartAt = TextOf(item, "setupChartAt", "SetupChartAt").Trim(),
                Rules = rules,
            });
        }

        return strategies;
    }

    private static async Task<JsonDocument?> GetAsync(AccountStore account, string path)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + path);
        request.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", account.Token);

        using HttpResponseMessage response = await Http.SendAsync(request);
        string json = await response.Content.ReadAsStringAsync();
        // A 401 returns null instead of throwing. Each caller decides what that means: some sign
        // out, some throw, some fall back to defaults.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            return null;
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ReadMessage(json) ?? "Session request failed.");
        }

        // Unlike PostJsonAsync, an empty success body is not replaced with {} here, so it makes
        // Parse throw JsonException.
        return JsonDocument.Parse(json);
    }

    /// <summary>Session focus rules, stored as "SECTION|text" strings.</summary>
    private static IReadOnlyList<FocusRule> RulesOf(JsonElement row)
    {
        JsonElement? rules = Child(row, "sessionFocusRules", "SessionFocusRules");
        if (rules is null || rules.Value.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<FocusRule>();
        }

        var list = new List<FocusRule>();
        foreach (JsonElement item in rules.Value.EnumerateArray())
        {
            // Non-string items are kept as their raw JSON text.
            string raw = item.ValueKind == JsonValueKind.String ? item.GetString() ?? "" : item.ToString();
            // Splits at the first pipe only, trimming both parts. "ENTRY|Wait for close|x" gives
            // section "ENTRY" and text "Wait for close|x".
            string[] pair = raw.Split('|', 2).Select(p => p.Trim()).ToArray();
            if (pair.Length == 2)
            {
                list.Add(new FocusRule(pair[0], pair[1]));
            }
            else if (!string.IsNullOrWhiteSpace(raw))
            {
                // A rule with no pipe keeps an empty section, and its text is the raw string, not
                // trimmed.
                list.Add(new FocusRule("", raw));
            }
        }

        return list;
    }

    private static void AddSection(
        List<FocusRule> rules,
        JsonElement strategy,
        string camel,
        string pascal,
        string section)
    {
        JsonElement? arr = Child(strategy, camel, pascal);
        if (arr is null || arr.Value.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (JsonElement item in arr.Value.EnumerateArray())
        {
            // Non-string items are turned into their raw JSON text. Each kept line is trimmed and
            // upper-cased under the given section label.
            string line = (item.ValueKind == JsonValueKind.String ? item.GetString() : item.ToString()) ?? "";
            line = line.Trim();
            if (line.Length != 0)
            {
                rules.Add(new FocusRule(section, line.ToUpperInvariant()));
            }
        }
    }

    /// <summary>Payloads come wrapped in Data/Success/Message. Unwrap Data when present.</summary>
    private static JsonElement RootData(JsonElement root)
    {
        // "Data" is tried before "data". A root that is not an object, or that has neither key, is
        // returned unchanged.
        return Child(root, "Data", "data") ?? root;
    }

    /// <summary>
    /// Reads an object property by its camel-case or Pascal-case name.
    /// </summary>
    private static JsonElement? Child(JsonElement element, string camel, string pascal)
    {
        // Anything that is not an object yields null. Property lookup is case-sensitive, so only
        // these two exact spellings are found, with the first argument tried first.
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        if (element.TryGetProperty(camel, out JsonElement value))
        {
            return value;
        }

        if (element.TryGetProperty(pascal, out JsonElement upper))
        {
            return upper;
        }

        return null;
    }

    private static StringContent Json(object body)
    {
        // Default serializer options are used, so property and dictionary key names go out exactly
        // as written.
        return new StringContent(
            JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
    }

    private static int? SessionIdOf(JsonElement row)
    {
        // A missing, zero or negative id becomes null, so callers can test for a real session with
        // a single null check.
        int id = IntOf(row, "sessionId", "SessionId");
        return id > 0 ? id : null;
    }

    private static int IntOf(JsonElement element, string camel, string pascal)
    {
        long v = LongOf(element, camel, pascal);
        // Values above int.MaxValue are clamped to int.MaxValue.
        return v > int.MaxValue ? int.MaxValue : (int)v;
    }

    private static long LongOf(JsonElement element, string camel, string pascal)
    {
        JsonElement? value = Child(element, camel, pascal);
        if (value is null)
        {
            return 0;
        }

        // A whole number is read directly. A fractional number is rounded, so 12.6 becomes 13. A
        // numeric string is parsed, so "42" becomes 42, while "4.2" or any other value becomes 0.
        return value.Value.ValueKind switch
        {
            JsonValueKind.Number => value.Value.TryGetInt64(out long l) ? l : (long)Math.Round(value.Value.GetDouble()),
            JsonValueKind.String => long.TryParse(value.Value.GetString(), out long s) ? s : 0L,
            _ => 0L,
        };
    }

    private static double DoubleOf(JsonElement element, string camel, string pascal)
    {
        JsonElement? value = Child(element, camel, pascal);
        if (value is null)
        {
            return 0;
        }

        // Numbers and parseable numeric strings are read as doubles. A missing key or any other
        // kind becomes 0.
        return value.Value.ValueKind switch
        {
            JsonValueKind.Number => value.Value.GetDouble(),
            JsonValueKind.String => double.TryParse(value.Value.GetString(), out double s) ? s : 0,
            _ => 0,
        };
    }

    private static bool BoolOf(JsonElement element, string camel, string pascal)
    {
        JsonElement? value = Child(element, camel, pascal);
        if (value is null)
        {
            return false;
        }

        // Only a whole 32-bit number counts as numeric here, so 1 is true and both 0.5 and 0 are
        // false. Strings must be "true" or "false" in any case, so "1" is false.
        return value.Value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => value.Value.TryGetInt32(out int i) && i != 0,
            JsonValueKind.String => bool.TryParse(value.Value.GetString(), out bool b) && b,
            _ => false,
        };
    }

    private static string TextOf(JsonElement element, string camel, string pascal)
    {
        JsonElement? value = Child(element, camel, pascal);
        // Only JSON strings are read. Numbers, booleans and nulls all come back as an empty
        // string.
        return value is { ValueKind: JsonValueKind.String } ? value.Value.GetString() ?? "" : "";
    }

    private static DateTime? TimeOf(JsonElement element, string camel, string pascal)
    {
        string raw = TextOf(element, camel, pascal);
        // A time without an offset is taken as UTC, and one with an offset is converted to UTC, so
        // the result has Utc kind. Text that cannot be parsed gives null.
        return string.IsNullOrWhiteSpace(raw)
            ? null
            : DateTime.TryParse(raw, null,
                  System.Globalization.DateTimeStyles.AdjustToUniversal
                  | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime value)
              ? value
              : null;
    }

    private static string? ReadToken(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // The token is read only at the top level (AccessToken or accessToken), never inside a
            // Data wrapper.
            return TextOf(doc.RootElement, "AccessToken", "accessToken");
        }
        catch (JsonException)
        {
            // A body that is not JSON, including an empty one, gives null.
            return null;
        }
    }

    private static string? ReadMessage(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // Only a top-level Message or message is read. A blank value becomes null so callers
            // fall back to their own text.
            string message = TextOf(doc.RootElement, "Message", "message");
            return string.IsNullOrWhiteSpace(message) ? null : message;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
