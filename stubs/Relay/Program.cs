// A stand-in for the relay service, at http://localhost:4000 (RelayClient.Local): device sign-in
// with no real accounts, a free plan that nothing can upgrade, translation sessions on the live
// model stand-in (Live.cs), caption translations that only mark the text, and shares (Shares.cs).
// It recognises, translates and writes nothing; state lives in memory.
using System.Text.Json.Nodes;
using Pelvanex.Relay;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://localhost:4000");
var app = builder.Build();
app.UseWebSockets();

var accounts = new Accounts();
const string signInEmail = "desktop@localhost";

// The page SignIn opens in the browser: no form, it hands a one-time token straight back to the app.
app.MapGet("/device/start", (string? state) =>
    Results.Redirect($"pelvanex://auth/complete?token={accounts.SignInToken(signInEmail)}&state={Uri.EscapeDataString(state ?? "")}"));

app.MapPost("/api/desktop/auth/device/complete", (JsonObject body) =>
    accounts.Redeem(body["token"]?.GetValue<string>() ?? "") is { } device
        ? Auth(device)
        : Results.Json(new { error = "invalid_token", message = "This sign-in link is unknown or was already used." }, statusCode: 400));

app.MapPost("/api/desktop/auth/dev-login", (JsonObject body) =>
    Auth(accounts.DevLogin(body["email"]?.GetValue<string>() is { Length: > 0 } email ? email : signInEmail)));

app.MapGet("/api/desktop/bootstrap", () => new
{
    billing = new { checkoutAvailable = false, portalAvailable = false, plans = Array.Empty<object>() },
    developmentAccountLogin = true,
});

// Every other route is for a signed-in device.
var desktop = app.MapGroup("/api/desktop").AddEndpointFilter(async (context, next) =>
{
    var headers = context.HttpContext.Request.Headers;
    if (accounts.Find(headers["x-pelvanex-user-id"], headers["x-pelvanex-device-secret"]) is not { } user)
        return Results.Json(new { error = "unauthorized" }, statusCode: 401);
    context.HttpContext.Items["user"] = user;
    return await next(context);
});

desktop.MapGet("/account", (HttpContext c) => new
{
    email = Accounts.Me(c).Email,
    entitlement = new { plan = "free", subscriptionStatus = "none", includedMinutes = Accounts.IncludedMinutes },
});

desktop.MapGet("/usage", (HttpContext c) => Usage(Accounts.Me(c)));

desktop.MapPost("/usage", (HttpContext c, JsonObject body) =>
{
    var minutes = body["minutes"]?.GetValue<double>() ?? 0;
    if (minutes > 0) accounts.Use(Accounts.Me(c), minutes);
    return Usage(Accounts.Me(c));
});

desktop.MapPost("/billing/checkout", NothingToBuy);
desktop.MapPost("/billing/portal", NothingToBuy);

desktop.MapPost("/notes", () =>
    Results.Json(new { error = "Notes need the Pro plan.", reason = "notes_requires_pro" }, statusCode: 403));

desktop.MapPost("/translation-sessions", (HttpContext c, JsonObject body) =>
{
    if (Accounts.Me(c).Remaining <= 0)
        return Results.Json(new { error = "No translation minutes left.", reason = "included_minutes_exhausted" }, statusCode: 402);
    object Leg(string? target)
    {
        var (token, expires) = accounts.LiveToken();
        return new { ephemeralToken = token, targetLanguageCode = target ?? "en", expiresAt = expires.ToUnixTimeMilliseconds() };
    }
    return Results.Json(new
    {
        provider = "gemini-live",
        model = "stand-in-live",
        wsUrl = $"ws://{c.Request.Host}/live",
        meterSessionId = "m-" + Accounts.NewId(),
        captions = new { model = "stand-in-captions" },
        sessions = new
        {
            remoteToUser = Leg(body["userLanguage"]?.GetValue<string>()),
            userToRemote = Leg(body["remoteLanguage"]?.GetValue<string>()),
        },
    });
});

desktop.MapPost("/caption-translations", (JsonObject body) => new
{
    translation = Live.Marked(body["targetLanguage"]?.GetValue<string>() ?? "", body["text"]?.GetValue<string>() ?? ""),
});

app.Map("/live", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest || !accounts.LiveTokenValid(context.Request.Query["access_token"]))
    {
        context.Response.StatusCode = 401;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    await new Live(socket).Run(context.RequestAborted);
});

Shares.Map(app, desktop, new Shares());

app.Run();

static IResult Auth((string UserId, string Secret) device) =>
    Results.Json(new { auth = new { userId = device.UserId, deviceSecret = device.Secret } });

static object Usage(Accounts.User user) => new
{
    minutesUsed = Math.Round(user.MinutesUsed, 2),
    includedMinutes = Accounts.IncludedMinutes,
    remainingMinutes = Math.Round(user.Remaining, 2),
};

static IResult NothingToBuy() =>
    Results.Json(new { error = "Nothing can be bought from the stand-in relay." }, statusCode: 503);
