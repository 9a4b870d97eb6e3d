// A stand-in for the relay service's shares, kept in memory: a share holds the document and the
// password fields the app sends, its link shows the document and counts the views, and a revoked
// share is gone. Every account is on the free plan, so a share lasts one day.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Pelvanex.Relay;

sealed class Shares
{
    sealed class Share
    {
        public required string Id, UserId;
        public required JsonNode Doc;
        public JsonNode? Password;
        public long? ExpiresAt;
        public bool Revoked;
        public int Views;

        public string State => Revoked ? "revoked" : ExpiresAt < DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? "expired" : "live";
    }

    readonly object gate = new();
    readonly Dictionary<string, Share> byId = [];
    readonly Dictionary<(string User, string Key), Share> byKey = [];

    public static void Map(WebApplication app, RouteGroupBuilder desktop, Shares shares)
    {
        desktop.MapPost("/shares", (HttpContext c, JsonObject body) => shares.Create(c, body));
        desktop.MapGet("/shares", (HttpContext c, string? ids) => shares.Stats(Accounts.Me(c), ids ?? ""));
        desktop.MapDelete("/shares/{id}", (HttpContext c, string id) => shares.Revoke(Accounts.Me(c), id));
        app.MapGet("/s/{id}", (string id, string? password) => shares.Show(id, password));
    }

    IResult Create(HttpContext c, JsonObject body)
    {
        var user = Accounts.Me(c);
        if (body["doc"] is not JsonObject doc)
            return Results.Json(new { error = "No document.", reason = "bad_document" }, statusCode: 400);
        if (body["days"] is not JsonValue days || !days.TryGetValue<int>(out var n) || n != 1)
            return Results.Json(new { error = "Longer links need a paid plan.", reason = "share_requires_plan" }, statusCode: 403);
        var key = c.Request.Headers["Idempotency-Key"].ToString();
        Share share;
        lock (gate)
        {
            if (key.Length == 0 || !byKey.TryGetValue((user.Id, key), out share!))
            {
                share = new Share
                {
                    Id = Accounts.NewId()[..10], UserId = user.Id, Doc = doc.DeepClone(), Password = body["password"]?.DeepClone(),
                    ExpiresAt = DateTimeOffset.UtcNow.AddDays(n).ToUnixTimeSeconds(),
                };
                byId[share.Id] = share;
                if (key.Length > 0) byKey[(user.Id, key)] = share;
            }
        }
        return Results.Json(new { id = share.Id, url = $"{c.Request.Scheme}://{c.Request.Host}/s/{share.Id}", expiresAt = share.ExpiresAt },
            statusCode: 201);
    }

    object Stats(Accounts.User user, string ids)
    {
        lock (gate)
            return new
            {
                shares = ids.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(id => byId.GetValueOrDefault(id)).OfType<Share>().Where(s => s.UserId == user.Id)
                    .Select(s => new { id = s.Id, state = s.State, views = s.Views, expiresAt = s.ExpiresAt }).ToList(),
            };
    }

    IResult Revoke(Accounts.User user, string id)
    {
        lock (gate)
        {
            if (!byId.TryGetValue(id, out var share) || share.UserId != user.Id || share.Revoked) return Results.NotFound();
            share.Revoked = true;
            return Results.NoContent();
        }
    }

    IResult Show(string id, string? password)
    {
        Share? share;
        lock (gate) share = byId.GetValueOrDefault(id);
        if (share is null || share.Revoked) return Page("Not found", "<p>This link does not exist, or was revoked.</p>", 404);
        if (share.State == "expired") return Page("Expired", "<p>This link has expired.</p>", 410);
        if (share.Password is { } fields && !Matches(fields, password))
            return Page("Password", "<form><input type=\"password\" name=\"password\" autofocus> <button>Open</button></form>", 401);
        lock (gate) share.Views++;
        return Page(share.Doc["title"]?.GetValue<string>() ?? "", Document(share.Doc), 200);
    }

    /// <summary>PBKDF2-SHA256 of the password over the salt, for the share's rounds; then SHA-256 of that verifier against the hash.</summary>
    static bool Matches(JsonNode fields, string? password)
    {
        if (password is null || fields["salt"]?.GetValue<string>() is not { } salt || fields["hash"]?.GetValue<string>() is not { } hash
            || fields["iter"]?.GetValue<int>() is not int rounds)
            return false;
        var verifier = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), Base64Url(salt), rounds, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(SHA256.HashData(verifier), Base64Url(hash));
    }

    static byte[] Base64Url(string s)
    {
        var b64 = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
    }

    /// <summary>The notes (summary, topics, conclusions, to-dos) and the lines, as plain HTML.</summary>
    static string Document(JsonNode doc)
    {
        static string E(JsonNode? n) => WebUtility.HtmlEncode(n?.GetValue<string>() ?? "");
        var html = new StringBuilder();
        if (doc["notes"] is JsonObject notes)
        {
            html.Append($"<p>{E(notes["summary"])}</p>");
            foreach (var topic in notes["topics"]?.AsArray() ?? [])
                html.Append($"<h2>{E(topic?["title"])}</h2><p>{E(topic?["summary"])}</p>");
            foreach (var item in (notes["conclusions"]?.AsArray() ?? []).Concat(notes["todos"]?.AsArray() ?? []))
                html.Append($"<li>{E(item?["text"])}</li>");
        }
        foreach (var line in doc["lines"]?.AsArray() ?? [])
            html.Append($"<p><b>{E(line?["who"])}</b> {E(line?["src"])}<br>{E(line?["dst"])}</p>");
        return html.ToString();
    }

    static IResult Page(string title, string body, int status) => Results.Content(
        $"<!doctype html><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title><h1>{WebUtility.HtmlEncode(title)}</h1>{body}",
        "text/html; charset=utf-8", Encoding.UTF8, status);
}
