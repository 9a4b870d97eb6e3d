/*
 * Talks to the relay over HTTP for device sign-in, account and usage, billing links, translation
 * session setup, caption transcription and translation, usage reports and notes. Every call goes
 * through Send, which adds the user agent, credential headers and a JSON body, and parses the
 * reply leniently. Request adds ErrorFor on top, so a non-2xx reply becomes a typed
 * RelayException. Sign-in is a browser round trip: SignIn stores a random state under a lock and
 * waits, HandleUrl takes the deep link and exchanges its token, and Adopt plus Finish end the
 * wait. CreateTranslationSession leaves a meter id that the next ReportUsage sends.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pelvanex;

/// <summary>Client for the relay service: device sign-in, account, billing, translation sessions and notes.</summary>
public sealed class RelayClient
{
    /// <summary>
    /// These are the two fixed origins that ResolveBaseUrl returns when no usable explicit URL is
    /// given.
    /// </summary>
    public static readonly Uri Production = new("https://relay.example");
    public static readonly Uri Local = new("http://localhost:4000");
    public Uri BaseUrl { get; }

    /// <summary>
    /// The device credential for BaseUrl. Restore loads it, Adopt replaces it and SignOut clears
    /// it. SignedIn reports whether it is set, and every authed request needs it.
    /// </summary>
    public AuthStore.DeviceAuth? Auth { get; private set; }
    public Account? CurrentAccount { get; private set; }
    public Usage? CurrentUsage { get; private set; }
    /// <summary>
    /// True from the start of SignIn until its wait ends, unless a newer SignIn has taken over the
    /// pending state by then.
    /// </summary>
    public bool SigningIn { get; private set; }
    /// <summary>
    /// RefreshAccount stores the message of its last failure here and clears it after a full
    /// success.
    /// </summary>
    public string? LastError { get; private set; }

    /// <summary>What the service allows, refreshed separately from the account.</summary>
    public Bootstrap CurrentBootstrap { get; private set; } = new(false, false, null, null);

    /// <summary>Opens a URL in the browser. Injected so the app does it instead of this class.</summary>
    public Action<Uri> OpenUrl { get; set; } = _ => { };

    /// <summary>The running build's version, sent to the service as client metadata.</summary>
    public string AppVersion { get; set; } = "dev";

    /// <summary>
    /// Sent to the service inside ClientMetadata.
    /// </summary>
    public string OsVersion { get; set; } = Environment.OSVersion.Version.ToString();

    public bool SignedIn => Auth is not null;

    /// <summary>
    /// Raised after observable properties change. It can fire off the caller's thread, for example
    /// from the background exchange in HandleUrl.
    /// </summary>
    public event Action? Changed;

    private readonly HttpClient http;
    private readonly AuthStore store;
    /// <summary>
    /// Guards pendingState and pendingSignIn, which SignIn, Finish, CancelSignIn and HandleUrl
    /// reach from different threads.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// The random state of the sign-in that is waiting, or null when none is. A deep link is
    /// exchanged only when it carries exactly this value.
    /// </summary>
    private string? pendingState;
    private TaskCompletionSource? pendingSignIn;
    /// <summary>
    /// The meter id of the latest translation session. It is attached to the next usage report and
    /// cleared once that report succeeds.
    /// </summary>
    private string? lastMeterSessionId;

    public RelayClient(Uri? baseUrl = null, AuthStore? store = null, HttpMessageHandler? handler = null)
    {
        // Environment variables are copied into a dictionary, with null values turned into "", and
        // passed with the process arguments to ResolveBaseUrl.
        BaseUrl = baseUrl ?? ResolveBaseUrl(
            Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
                .ToDictionary(e => (string)e.Key, e => (string?)e.Value ?? ""),
            Environment.GetCommandLineArgs());
        this.store = store ?? new AuthStore();
        // The HttpClient disposes the handler only when it built one itself; a handler passed in
        // by the caller is left to the caller.
        http = new HttpClient(handler ?? new SocketsHttpHandler(), disposeHandler: handler is null)
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        // Loads the saved credential straight away, so SignedIn is correct right after
        // construction.
        Restore();
    }

    /// <summary>Where the relay lives: an explicit URL first, then a named environment, else production.</summary>
    public static Uri ResolveBaseUrl(
        IReadOnlyDictionary<string, string> env, IReadOnlyList<string> args)
    {
        // Reads an option as "name=value" or as "name value". The inline form wins, and a name
        // that is the last argument yields null.
        string? Named(string name)
        {
            var inline = args.FirstOrDefault(a => a.StartsWith(name + "="));
            if (inline is not null) return inline[(name.Length + 1)..];
            for (int i = 0; i + 1 < args.Count; i++)
            {
                if (args[i] == name) return args[i + 1];
            }
            return null;
        }

        // Precedence is PELVANEX_API_BASE_URL, then PELVANEX_RELAY_BASE_URL, then --relay-url. An
        // empty variable counts as absent.
        var explicitUrl = env.GetValueOrDefault("PELVANEX_API_BASE_URL") is { Length: > 0 } api
            ? api
            : env.GetValueOrDefault("PELVANEX_RELAY_BASE_URL") is { Length: > 0 } relay
                ? relay
                : Named("--relay-url");
        // Trailing slashes are trimmed. A value that is not absolute, or whose scheme does not
        // start with "http", is ignored and resolution falls through to the named environment.
        if (explicitUrl is not null && Uri.TryCreate(explicitUrl.Trim().TrimEnd('/'), UriKind.Absolute, out var parsed)
            && parsed.Scheme.StartsWith("http"))
        {
            return parsed;
        }

        // The name comes from PELVANEX_API_ENV, else from --pelvanex-api, and is lowercased.
        // "local" or "localhost", or a bare --local-api flag, picks Local; for example,
        // "--pelvanex-api LOCAL" gives Local.
        var environment = (env.GetValueOrDefault("PELVANEX_API_ENV") is { Length: > 0 } envName
            ? envName : Named("--pelvanex-api") ?? "").ToLowerInvariant();
        return environment is "local" or "localhost" || args.Contains("--local-api") ? Local : Production;
    }

    /// <summary>Reload the saved device credential for the current relay origin.</summary>
    public void Restore() => Auth = store.Read(BaseUrl);

    /// <summary>
    /// Requires both userId and deviceSecret to be non-empty strings in the reply's auth object and
    /// throws before touching Auth otherwise. It saves the credential for BaseUrl but raises no
    /// Changed itself.
    /// </summary>
    private void Adopt(JsonNode? json)
    {
        var auth = json?["auth"];
        var userId = auth?["userId"]?.GetValue<string>();
        var secret = auth?["deviceSecret"]?.GetValue<string>();
        if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(secret))
        {
            throw new RelayException(RelayException.Kind.Server, Strings.L("登录没有返回设备凭证"));
        }
        Auth = new AuthStore.DeviceAuth(userId, secret);
        store.Write(BaseUrl, Auth);
    }

    /// <summary>Forget this device locally. Does not revoke it server-side.</summary>
    public void SignOut()
    {
        Auth = null;
        CurrentAccount = null;
        CurrentUsage = null;
        store.Delete();
        Changed?.Invoke();
    }

    /// <summary>
    /// Send plus the status check. Any status outside 200 to 299 becomes the exception from
    /// ErrorFor, so callers only ever get success bodies.
    /// </summary>
    private async Task<JsonNode> Request(string path, HttpMethod? method = null, object? body = null,
        bool authed = false, CancellationToken ct = default)
    {
        var (status, json) = await Send(path, method, body, authed, null, ct);
        if (status is < 200 or > 299) throw ErrorFor(status, json);
        return json;
    }

    /// <summary>Send one request and return its status with the parsed body, or an empty object when the
    /// body is empty or not JSON.</summary>
    public async Task<(int Status, JsonNode Json)> Send(string path,
        HttpMethod? method = null, object? body = null, bool authed = false,
        IReadOnlyDictionary<string, string>? headers = null,
        CancellationToken ct = default)
    {
        // The path is resolved against BaseUrl; a path with a leading slash replaces whatever path
        // BaseUrl has.
        using var request = new HttpRequestMessage(method ?? HttpMethod.Get, new Uri(BaseUrl, path));
        request.Headers.UserAgent.ParseAdd($"Pelvanex/{AppVersion} (Windows)");
        if (authed)
        {
            // An authed call without a credential fails here with NotSignedIn, before any network
            // traffic.
            var auth = Auth ?? throw new RelayException(RelayException.Kind.NotSignedIn, Strings.L("请先登录 Pelvanex"));
            request.Headers.Add("x-pelvanex-user-id", auth.UserId);
            request.Headers.Add("x-pelvanex-device-secret", auth.DeviceSecret);
        }
        // Extra headers skip format validation, and the result is ignored, so a header the request
        // collection refuses is simply not added.
        foreach (var (name, value) in headers ?? new Dictionary<string, string>())
        {
            request.Headers.TryAddWithoutValidation(name, value);
        }
        if (body is not null)
        {
            // A JsonNode is written with Json.Compact; any other object goes through
            // JsonSerializer with default options.
            request.Content = new StringContent(
                body is JsonNode node ? node.ToJsonString(Json.Compact) : JsonSerializer.Serialize(body),
                Encoding.UTF8, "application/json");
        }

        // The status is not checked here. HttpClient throws only for transport failures, for
        // cancellation, or for the 30-second timeout, which surfaces as TaskCanceledException.
        using var response = await http.SendAsync(request, ct);
        var raw = await response.Content.ReadAsStringAsync(ct);
        JsonNode parsed;
        // An empty body, a literal null or invalid JSON all become an empty JsonObject, so callers
        // can index the result without null checks.
        try { parsed = (raw.Length == 0 ? null : JsonNode.Parse(raw)) ?? new JsonObject(); }
        catch (JsonException) { parsed = new JsonObject(); }
        return ((int)response.StatusCode, parsed);
    }

    /// <summary>Turn an error reply into a typed exception, keeping the service's machine reason if it sent one.</summary>
    public static RelayException ErrorFor(int status, JsonNode? json)
    {
        // Returns a string-valued field, or null when the key holds a number, an object or
        // nothing.
        string? Str(string key) => json?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        var reason = Str("reason");
        var classified = Classify(status, json, Str, reason);
        return new RelayException(classified.Why, classified.Message) { Reason = reason };
    }

    private static RelayException Classify(int status, JsonNode? json, Func<string, string?> Str, string? reason)
    {
        // The checks run in order. 401 wins over any reason, then come the two known reasons, then
        // 429, so a 429 carrying included_minutes_exhausted becomes MinutesUsedUp.
        if (status == 401)
            return new RelayException(RelayException.Kind.NotSignedIn, Strings.L("请先登录 Pelvanex"));
        if (reason == "included_minutes_exhausted")
            return new RelayException(RelayException.Kind.MinutesUsedUp, Strings.L("本期的翻译时长已用完，升级套餐后继续"));
        if (reason == "notes_requires_pro")
            return new RelayException(RelayException.Kind.NotesRequirePro, Strings.L("会议纪要是 Pro 套餐的功能"));
        if (status == 429)
            return new RelayException(RelayException.Kind.RateLimited, Strings.L("请求太频繁，稍后再试"));
        var error = Str("error");
        var message = Str("message");
        // Joins error and message with ": ", dropping empty parts and a message equal to error.
        // Error "bad" with message "x" gives "bad: x"; both "bad" gives "bad".
        var text = string.Join(": ", new[] { error, message == error ? null : message }.Where(s => !string.IsNullOrEmpty(s)));
        // 503 maps to Unavailable. Every other status maps to Server, and with no text the message
        // falls back to a generic one naming the status code.
        return status == 503
            ? new RelayException(RelayException.Kind.Unavailable,
                text.Length > 0 ? text : Strings.L("翻译服务暂不可用"))
            : new RelayException(RelayException.Kind.Server, text.Length > 0 ? text : $"Relay request failed ({status})");
    }

    /// <summary>
    /// A new dictionary is built on each read and sent as the client field when a translation
    /// session is created.
    /// </summary>
    private object ClientMetadata => new Dictionary<string, object?>
    {
        ["platform"] = "Windows",
        ["appVersion"] = AppVersion,
        ["osVersion"] = OsVersion,
        ["deviceName"] = "Pelvanex",
    };

    // --- Account and billing -------------------------------------------------

    /// <summary>Open the browser to the service's sign-in page and wait for the deep link to come back.</summary>
    public async Task SignIn(TimeSpan? timeout = null)
    {
        TaskCompletionSource done;
        string state;
        lock (gate)
        {
            // A second click supersedes the first; the earlier wait fails.
            pendingSignIn?.TrySetException(new RelayException(RelayException.Kind.Server,
                Strings.L("已重新开始登录")));
            // 16 random bytes become 32 lowercase hex characters, which travel in the start URL
            // and must come back unchanged in the deep link.
            state = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
            pendingState = state;
            // Continuations run asynchronously because CancelSignIn completes this source while
            // holding gate; otherwise SignIn's continuation would run inline on that thread.
            pendingSignIn = done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            SigningIn = true;
        }
        // Raised outside the lock, after SigningIn has been set.
        Changed?.Invoke();

        try
        {
            // OpenUrl does nothing until the app assigns it, and then this wait can only end by
            // timeout or cancellation.
            OpenUrl(new Uri(BaseUrl, "device/start?state=" + state));
            // The timeout defaults to 180 seconds. Finish fails the wait only if this state is
            // still pending; if a link resolved it in the meantime, the await below sees that
            // result.
            if (await Task.WhenAny(done.Task, Task.Delay(timeout ?? TimeSpan.FromSeconds(180))) != done.Task)
            {
                Finish(state, new RelayException(RelayException.Kind.Server, Strings.L("登录超时，请再试一次")));
            }
            // Rethrows any failure: a timeout, a cancellation, a rejected or incomplete link, a
            // failed exchange, or being replaced by a newer SignIn.
            await done.Task;
        }
        finally
        {
            lock (gate)
            {
                // A call that a newer SignIn replaced leaves SigningIn for that newer call to
                // clear. A null state means the wait was resolved, so the flag can drop.
                if (pendingState == state || pendingState is null) SigningIn = false;
            }
            Changed?.Invoke();
        }

        // Reached only after the wait succeeded, since every failure throws above.
        await RefreshAccount();
    }

    /// <summary>Abandon a sign-in that is waiting for the browser. The pending task completes with a
    /// cancellation rather than hanging until the timeout.</summary>
    public void CancelSignIn()
    {
        lock (gate)
        {
            // Finish takes gate again, which is allowed because the lock is reentrant on the same
            // thread.
            if (pendingState is { } state) Finish(state, new OperationCanceledException());
        }
    }

    /// <summary>Resolve the waiting sign-in, ignoring a completion that belongs to one already replaced.</summary>
    private void Finish(string state, Exception? error)
    {
        TaskCompletionSource? w;
        lock (gate)
        {
            // A stale state returns without effect, so each wait is completed through here at most
            // once.
            if (pendingState != state) return;
            w = pendingSignIn;
            pendingSignIn = null;
            pendingState = null;
        }
        // The task is completed after the lock is released; Try* calls make a completion that
        // races with a supersede harmless.
        if (error is null)
            w?.TrySetResult();
        else
            w?.TrySetException(error);
    }

    /// <summary>Deep-link entry point, called by the app when the OS hands over a pelvanex:// URL.</summary>
    public bool HandleUrl(Uri url)
    {
        // Returns false only for other schemes. True means a pelvanex URL was consumed, whether or
        // not it led to a sign-in.
        if (!url.Scheme.Equals("pelvanex", StringComparison.OrdinalIgnoreCase)) return false;
        // Only the device-complete callback is for us; ignore other pelvanex:// pages.
        if (url.Host != "auth" || url.AbsolutePath != "/complete") return true;
        var query = ParseQuery(url.Query);
        query.TryGetValue("token", out var token);
        query.TryGetValue("state", out var state);
        string? pending;
        lock (gate) { pending = pendingState; }

        // A completion link without a token fails any pending sign-in; with nothing pending it is
        // dropped.
        if (string.IsNullOrEmpty(token))
        {
            if (pending is not null)
                Finish(pending, new RelayException(RelayException.Kind.Server, Strings.L("登录返回的信息不完整")));
            return true;
        }

        // A link is exchanged only for a sign-in started here: with none pending, or with another
        // state, it is rejected.
        if (pending is null || state != pending)
        {
            if (pending is not null)
                Finish(pending, new RelayException(RelayException.Kind.Server, Strings.L("这次登录已过期，请再试一次")));
            return true;
        }

        // The exchange runs in the background so the URL handler returns at once; its outcome
        // reaches SignIn through Finish.
        _ = Task.Run(async () =>
        {
            try
            {
                // The state goes into the body too when the link carried one.
                var payload = new Dictionary<string, string?> { ["token"] = token };
                if (state is not null) payload["state"] = state;
                var json = await Request("/api/desktop/auth/device/complete", HttpMethod.Post, payload);
                // Adopt stores the credential before the waiting SignIn is released, so the
                // RefreshAccount that SignIn runs next already sees Auth.
                Adopt(json);
                if (pending is not null)
                {
                    Finish(pending, null);
                    return;
                }
                Changed?.Invoke();
                await RefreshAccount();
            }
            catch (Exception ex)
            {
                if (pending is not null)
                {
                    Finish(pending, ex);
                    return;
                }
                Log.Debug("relay: sign-in link failed " + ex.GetType().Name);
            }
        });
        return true;
    }

    public static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>();
        // Drops a leading '?' and empty pairs, and reads '+' as a space before percent-decoding. A
        // key without '=' maps to "", and the first of duplicate keys wins: "?a=1&a=2&b" gives a=1
        // and b="".
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = pair.IndexOf('=');
            var key = Uri.UnescapeDataString((idx < 0 ? pair : pair[..idx]).Replace('+', ' '));
            var value = idx < 0 ? "" : Uri.UnescapeDataString(pair[(idx + 1)..].Replace('+', ' '));
            result.TryAdd(key, value);
        }
        return result;
    }

    /// <summary>Local-development sign-in. Only for <see cref="Local"/> or another non-production origin.</summary>
    public async Task DevLogin(string? email = null)
    {
        // The email is the argument, else PELVANEX_DEV_LOGIN_EMAIL when non-empty, else a fixed
        // placeholder address.
        email ??= Environment.GetEnvironmentVariable("PELVANEX_DEV_LOGIN_EMAIL") is { Length: > 0 } fromEnv
            ? fromEnv : "desktop@devlogin.example";
        var json = await Request("/api/desktop/auth/dev-login", HttpMethod.Post, new { email });
        Adopt(json);
        await RefreshAccount();
    }

    /// <summary>Ask the service what it allows. Never throws for network or service errors, so an older
    /// service without this route leaves the rest of the app alone.</summary>
    public async Task RefreshBootstrap()
    {
        try
        {
            // Only transport, relay and timeout errors are swallowed; in those cases
            // CurrentBootstrap and Changed stay untouched.
            var json = await Request("/api/desktop/bootstrap");
            CurrentBootstrap = ParseBootstrap(json);
            Changed?.Invoke();
        }
        catch (Exception ex) when (ex is HttpRequestException or RelayException or TaskCanceledException)
        {
            // Keep what we already know.
        }
    }

    public static Bootstrap ParseBootstrap(JsonNode json)
    {
        // Every field is optional. A missing plans array gives an empty list, and missing flags
        // read as false.
        var billing = json["billing"];
        var raw = billing?["plans"] as JsonArray ?? new JsonArray();
        var plans = raw.Select(p =>
            {
                var id = Str(p, "id");
                // Entries without a string id are dropped by the OfType filter below.
                if (id is null) return null;
                var label = Str(p, "label");
                if (label is null)
                {
                    // Without a label, the id's first character is upper-cased, so "pro" becomes
                    // "Pro".
                    var first = char.ToUpperInvariant(id[0]);
                    label = first + id[1..];
                }
                // The minute count is truncated by the int cast, so 120.9 becomes 120.
                return new Plan(id, label, (int)(Num(p, "includedMinutes") ?? 0), Bool(p, "checkoutAvailable") ?? false);
            })
            .OfType<Plan>()
            .ToList();
        return new Bootstrap(
            Bool(billing, "checkoutAvailable") ?? false,
            Bool(billing, "portalAvailable") ?? false,
            Str(billing, "defaultPlan"),
            plans,
            DevelopmentAccountLogin: (Bool(json, "developmentAccountLogin") ?? false)
                || (Bool(json["featureFlags"], "developmentAccountLogin") ?? false));
    }

    public async Task RefreshAccount()
    {
        var auth = Auth;
        // Auth is read once; with no credential nothing is requested.
        if (auth is null) return;
        try
        {
            // Account is fetched first, then usage. If the usage call fails, CurrentAccount has
            // already been replaced and LastError records the failure.
            var json = await Request("/api/desktop/account?userId=" + Uri.EscapeDataString(auth.UserId), authed: true);
            CurrentAccount = ParseAccount(json);
            json = await Request("/api/desktop/usage", authed: true);
            CurrentUsage = ParseUsage(json);
            LastError = null;
            Changed?.Invoke();
        }
        catch (RelayException ex) when (ex.Why == RelayException.Kind.NotSignedIn)
        {
            // ErrorFor maps 401 to NotSignedIn, so a credential the service no longer accepts is
            // removed from memory and from the store.
            SignOut();
        }
        catch (Exception ex) when (ex is HttpRequestException or RelayException or TaskCanceledException)
        {
            // Other failures keep the user signed in and expose the message through LastError.
            LastError = ex.Message;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Missing counters read as 0.
    /// </summary>
    public static Usage ParseUsage(JsonNode u) => new(
        Num(u, "minutesUsed") ?? 0, Num(u, "includedMinutes") ?? 0, Num(u, "remainingMinutes") ?? 0);

    public static Account ParseAccount(JsonNode json)
    {
        var account = json["account"];
        var entitlement = json["entitlement"];
        // Email, name and image can sit at the top level or inside account, and the top level
        // wins.
        var image = Str(json, "image") ?? Str(account, "image");
        return new Account(
            Str(json, "email") ?? Str(account, "email"),
            Str(json, "name") ?? Str(account, "name"),
            Str(entitlement, "plan") ?? "unknown",
            Str(entitlement, "subscriptionStatus") ?? "unknown",
            (int)(Num(entitlement, "includedMinutes") ?? 0),
            image is not null && Uri.TryCreate(image, UriKind.Absolute, out var u) && u.Scheme == "https" ? u : null);
    }

    /// <summary>Start checkout in the user's browser. The payment happens on the web, never here.</summary>
    public async Task Checkout(string? plan = null)
    {
        var auth = Auth ?? throw new RelayException(RelayException.Kind.NotSignedIn, Strings.L("请先登录 Pelvanex"));
        var body = new Dictionary<string, string?> { ["userId"] = auth.UserId };
        // Without a plan the body carries only userId, and the service chooses the plan.
        if (plan is not null) body["plan"] = plan;
        var json = await Request("/api/desktop/billing/checkout", HttpMethod.Post, body, authed: true);
        var url = Str(json, "checkoutUrl");
        // The reply must hold checkoutUrl as an absolute URI, or the browser is not opened.
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            throw new RelayException(RelayException.Kind.Server, "Relay did not return a checkout URL.");
        }
        OpenUrl(uri);
    }

    public async Task Portal()
    {
        var auth = Auth ?? throw new RelayException(RelayException.Kind.NotSignedIn, Strings.L("请先登录 Pelvanex"));
        var json = await Request("/api/desktop/billing/portal", HttpMethod.Post, new { userId = auth.UserId }, authed: true);
        var url = Str(json, "portalUrl");
        // Same pattern as Checkout, reading portalUrl instead.
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            throw new RelayException(RelayException.Kind.Server, "Relay did not return a billing portal URL.");
        }
        OpenUrl(uri);
    }

    /// <summary>Ask the relay for a Gemini Live session with a short-lived token for each direction.</summary>
    public async Task<TranslationPlan> CreateTranslationSession(string userLanguage, string remoteLanguage,
        int billableLegs, CancellationToken ct = default)
    {
        JsonNode json;
        try
        {
            // billableLegs is clamped to 1 or 2: 0 becomes 1 and 3 becomes 2. The authed flag
            // makes a signed-out call fail before userId is used.
            json = await Request("/api/desktop/translation-sessions", HttpMethod.Post,
                new Dictionary<string, object?>
                {
                    ["userId"] = Auth?.UserId ?? "",
                    ["userLanguage"] = userLanguage,
                    ["remoteLanguage"] = remoteLanguage,
                    ["provider"] = "gemini-live",
                    ["billableLegs"] = Math.Clamp(billableLegs, 1, 2),
                    ["client"] = ClientMetadata,
                }, authed: true, ct: ct);
        }
        catch (RelayException ex) when (ex.Why == RelayException.Kind.Unavailable)
        {
            // Log the service's own reason before swapping in the fixed string.
            Log.Debug("relay: translation session unavailable: " + ex.Message);
            // Unavailable and Server errors are logged with the service's text and then replaced
            // by fixed messages without the service's Reason. Other kinds, such as MinutesUsedUp
            // or RateLimited, pass through unchanged.
            throw new RelayException(RelayException.Kind.Unavailable, Strings.L("翻译服务暂不可用"));
        }
        catch (RelayException ex) when (ex.Why == RelayException.Kind.Server)
        {
            Log.Debug("relay: translation session failed: " + ex.Message);
            throw new RelayException(RelayException.Kind.Server, Strings.L("翻译连不上"));
        }
        var plan = ParseTranslationPlan(json);
        // Set only after the plan parses; an id still waiting for a usage report is replaced.
        lastMeterSessionId = plan.MeterSessionId;
        return plan;
    }

    public static TranslationPlan ParseTranslationPlan(JsonNode json)
    {
        // Any provider other than gemini-live is reported as Unavailable, not as Malformed.
        if (Str(json, "provider") != "gemini-live")
        {
            throw new RelayException(RelayException.Kind.Unavailable, Strings.L("翻译服务暂不可用"));
        }
        // One exception instance is shared by every missing-field check below.
        var incomplete = new RelayException(RelayException.Kind.Malformed, "Relay returned an incomplete translation session.");
        TranslationPlan.Leg Leg(string key)
        {
            // A leg needs ephemeralToken and targetLanguageCode. The display name falls back to
            // the code, and expiresAt is read as Unix milliseconds, or null when absent.
            var leg = json["sessions"]?[key];
            var token = Str(leg, "ephemeralToken");
            if (token is null) throw incomplete;
            var target = Str(leg, "targetLanguageCode") ?? throw incomplete;
            var expiresMs = Num(leg, "expiresAt");
            DateTimeOffset? expires = expiresMs is { } ms ? DateTimeOffset.FromUnixTimeMilliseconds((long)ms) : null;
            return new TranslationPlan.Leg(Str(leg, "targetLanguage") ?? target, target, token, expires);
        }
        // model and an absolute wsUrl are required; either missing throws Malformed.
        var model = Str(json, "model") ?? throw incomplete;
        var wsUrl = Str(json, "wsUrl") ?? throw incomplete;
        if (!Uri.TryCreate(wsUrl, UriKind.Absolute, out var wsUri)) throw incomplete;
        var transcriber = json["captions"]?["transcriber"];
        var provider = Str(transcriber, "provider");
        var path = Str(transcriber, "path");
        // The transcriber is kept only with a provider and a path starting with a single '/'. A
        // "//" path, resolved against BaseUrl, would name another host. Model falls back to the
        // provider, sample rate to 16000 and segment length to 8 seconds.
        TranslationPlan.Transcriber? captionTranscriber =
            provider is not null && path is { Length: > 0 } p && p.StartsWith('/') && !p.StartsWith("//")
                ? new TranslationPlan.Transcriber(provider, Str(transcriber, "model") ?? provider, p,
                    (int)(Num(transcriber, "sampleRate") ?? 16000), Num(transcriber, "maxSegmentSeconds") ?? 8)
                : null;
        return new TranslationPlan(model, wsUri, Str(json, "meterSessionId"),
            Leg("userToRemote"), Leg("remoteToUser"), Str(json["captions"], "model"), captionTranscriber);
    }

    /// <summary>Transcribe one captioned audio turn through the relay's transcriber path.</summary>
    public async Task<CaptionTranscription> TranscribeCaption(string path, byte[] wav, string targetLanguage,
        string? languageHint, IReadOnlyList<string>? glossary = null, CancellationToken ct = default)
    {
        // The WAV bytes travel base64-encoded. path is expected to be the relative
        // Transcriber.Path from the plan.
        var payload = new Dictionary<string, object?>
        {
            ["audio"] = Convert.ToBase64String(wav),
            ["targetLanguage"] = targetLanguage,
        };
        if (languageHint is not null) payload["languageHint"] = languageHint;
        if (glossary is { Count: > 0 }) payload["glossary"] = glossary;
        return ParseCaptionTranscription(await Request(path, HttpMethod.Post, payload, authed: true, ct: ct));
    }

    /// <summary>
    /// Heard only when "heard" is exactly true and original is non-empty; any other reply gives
    /// Heard false with an empty Original. An empty translation becomes null.
    /// </summary>
    public static CaptionTranscription ParseCaptionTranscription(JsonNode json) =>
        Bool(json, "heard") == true && Str(json, "original") is { Length: > 0 } original
            ? new CaptionTranscription(true, original,
                Str(json, "translation") is { Length: > 0 } t ? t : null,
                Str(json, "language"))
            : new CaptionTranscription(false, "", null, null);

    /// <summary>Translate one caption segment through the authenticated relay. Returns "" when the service
    /// sends no translation.</summary>
    public async Task<string> TranslateCaption(string text, string targetLanguage,
        IReadOnlyList<IReadOnlyDictionary<string, string>> context, CancellationToken ct = default)
    {
        // Each context entry is serialized as a JSON object of its string pairs.
        var json = await Request("/api/desktop/caption-translations", HttpMethod.Post, new
        {
            text,
            targetLanguage,
            context,
        }, authed: true, ct: ct);
        return Str(json, "translation") ?? "";
    }

    /// <summary>Report metered minutes. Never throws for network or service errors: a failed report is
    /// logged and dropped.</summary>
    public async Task ReportUsage(double minutes)
    {
        // Does nothing when signed out, or when minutes is NaN, infinite, zero or negative.
        if (Auth is null || !double.IsFinite(minutes) || minutes <= 0) return;
        // Rounded to two decimals with Math.Round's default to-even rule: 1.23456 gives 1.23, and
        // 0.125 gives 0.12.
        var body = new Dictionary<string, object?> { ["minutes"] = Math.Round(minutes * 100) / 100 };
        // Read once, so the same id is both sent and compared after the request.
        var meter = lastMeterSessionId;
        if (meter is not null) body["meterSessionId"] = meter;
        try
        {
            await Request("/api/desktop/usage", HttpMethod.Post, body, authed: true);
            // A session made while this report was under way keeps its own meter id.
            if (lastMeterSessionId == meter) lastMeterSessionId = null;
        }
        catch (Exception ex) when (ex is HttpRequestException or RelayException or TaskCanceledException)
        {
            Log.Debug("relay: usage report failed: " + ex.Message);
        }
    }

    /// <summary>Whether the relay reports the translation service as ready, with a line to show the user.</summary>
    public async Task<(bool Ok, string Detail)> Readiness()
    {
        try
        {
            var json = await Request("/api/relay/readiness");
            // Ready only when checks.geminiApiKey is exactly true; this route is not authed.
            var ok = Bool(json["checks"], "geminiApiKey") == true;
            return (ok, ok ? Strings.L("翻译服务正常") : Strings.L("翻译服务暂不可用"));
        }
        catch (Exception ex) when (ex is HttpRequestException or RelayException or TaskCanceledException)
        {
            // The exception message fills the %@ placeholder.
            return (false, Strings.LF("连不上 Pelvanex：%@", ex.Message));
        }
    }

    /// <summary>
    /// Ask the service for meeting notes from a system and a user prompt, and pick up the updated
    /// minute counter when the reply carries one.
    /// </summary>
    public async Task<string> NotesCompletion(string system, string user, int maxTokens = 2048,
        bool json = false, CancellationToken ct = default)
    {
        var node = await Request("/api/desktop/notes", HttpMethod.Post,
            new { system, user, maxTokens, json }, authed: true, ct: ct);
        // A reply without text throws Server, even with a success status.
        var text = Str(node, "text") ?? throw new RelayException(RelayException.Kind.Server, "Relay returned no notes.");
        // The minute counter is optional. When present it replaces CurrentUsage through
        // ParseUsage, with missing fields read as 0.
        if (node["minutes"] is JsonObject counter)
        {
            CurrentUsage = ParseUsage(counter);
            Changed?.Invoke();
        }
        // minutesCharged is only logged and does not change any state.
        if (Num(node, "minutesCharged") is { } charged)
        {
            Log.Debug($"relay notes: charged {charged:F3} min");
        }
        return text;
    }

    // --- Json helpers --------------------------------------------------------

    private static string? Str(JsonNode? n, string key) =>
        n?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    /// <summary>
    /// A value of another JSON type yields null rather than throwing, as in Str.
    /// </summary>
    private static bool? Bool(JsonNode? n, string key) =>
        n?[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
    private static double? Num(JsonNode? n, string key) =>
        n?[key] is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;

    /// <summary>The signed-in account, normalized from the service's account response.</summary>
    public sealed record Account(
        string? Email,
        string? Name,
        string Plan,
        string SubscriptionStatus,
        int IncludedMinutes,
        Uri? Image = null)
    {
        /// <summary>Active or in good standing.</summary>
        public bool IsActive => SubscriptionStatus is "active" or "trialing" or "past_due";
        /// <summary>
        /// Notes need the "pro" plan with a status IsActive accepts, which includes "past_due".
        /// </summary>
        public bool NotesPlan => Plan == "pro" && IsActive;
    }

    /// <summary>Minutes used, included and left in the current period.</summary>
    public sealed record Usage(double MinutesUsed, double IncludedMinutes, double RemainingMinutes);

    /// <summary>One purchasable package, as the service describes it.</summary>
    public sealed record Plan(string Id, string Label, int IncludedMinutes, bool CheckoutAvailable);

    /// <summary>What the service will do right now.</summary>
    public sealed record Bootstrap(
        bool CheckoutAvailable = false,
        bool PortalAvailable = false,
        string? DefaultPlan = null,
        IReadOnlyList<Plan>? Plans = null,
        bool DevelopmentAccountLogin = false);

    /// <summary>One Gemini Live session plan: a per-leg token and target language for each direction.</summary>
    public sealed record TranslationPlan(
        string Model,
        Uri WsUrl,
        string? MeterSessionId,
        TranslationPlan.Leg UserToRemote,
        TranslationPlan.Leg RemoteToUser,
        string? CaptionModel = null,
        TranslationPlan.Transcriber? CaptionTranscriber = null)
    {
        /// <summary>The caption transcriber the service offers, reached at a relative path on the relay.</summary>
        public sealed record Transcriber(string Provider, string Model, string Path, int SampleRate = 16000,
            double MaxSegmentSeconds = 8);
        /// <summary>
        /// One translation direction: the language name and code it targets, its own short-lived
        /// token, and when that token expires if the service said.
        /// </summary>
        public sealed record Leg(
            string TargetLanguage, string TargetLanguageCode,
            string EphemeralToken, DateTimeOffset? ExpiresAt);
    }

    /// <summary>Transcribed text from a caption turn, with a translation when the service provided one.</summary>
    public sealed record CaptionTranscription(bool Heard, string Original, string? Translation, string? Language);
}
