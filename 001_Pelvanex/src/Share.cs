/*
 * Creates, revokes and reports on share links for a meeting session over the relay's authenticated
 * HTTP calls, and builds the text the interface shows for them. Share encodes the session
 * projection, optionally adds salted password fields, posts with an idempotency key and parses the
 * reply into a record. It then revokes any different link stored for the session and saves the new
 * one. Every request goes through Send, where a not-signed-in error becomes a 401 and network
 * failure or cancellation becomes null, which callers map to "network" or false. ShareText turns
 * records, day counts and error codes into localized labels.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Threading.Tasks;
using System.Net; using System.Net.Http; using System.Security.Cryptography;
using System.Text; using System.Text.Json; using System.Text.Json.Nodes;
namespace Pelvanex;
/// <summary>创建、撤销、查看一场会议链接。</summary>
public sealed class ShareClient(RelayClient relay) {
    public RelayClient Relay => relay;

    /// <summary>有效期，单位是天，<c>Never</c> 是永不过期。付费套餐比免费版多 7/30/永不三项。</summary>
    public const int Never = 0;
    /// <summary>
    /// Never is 0, so a Days value of 0 goes to the server as the string "never" instead of a
    /// number.
    /// </summary>
    public static readonly int[] PaidDays = [1, 7, 30, Never];
    public bool Paid => IsPaid(relay.CurrentAccount);

    /// <summary>
    /// A null account, an inactive one or the "free" plan all count as unpaid.
    /// </summary>
    public static bool IsPaid(RelayClient.Account? a) => a is { IsActive: true, Plan: not "free" };
    public static int DefaultDays(bool paid) => paid ? 7 : 1;
    /// <summary>
    /// Free accounts get only the 1-day option, so Offered(30, false) is false and Offered(30,
    /// true) is true.
    /// </summary>
    public static bool Offered(int days, bool paid) => days == 1 || paid;

    public record Stats(string Id, double? ExpiresAt, string State, int Views);

    /// <summary>
    /// Falls back to a fixed name when the base URL has an empty host; the name appears in the
    /// network error message.
    /// </summary>
    public string Host => relay.BaseUrl.Host is { Length: > 0 } h ? h : "pelvanex.example";

    /// <summary>显式写清 method 与 body。<c>null</c> 表示没发出去。</summary>
    private async Task<(int status, JsonNode json)?> Send(HttpMethod method, string path,
                                                          JsonNode? body = null,
                                                          Dictionary<string, string>? headers = null) {
        // Other exceptions, including other RelayException kinds, reach the caller unchanged.
        try { return await relay.Send(path, method: method, body: body, authed: true, headers: headers); }
        catch (RelayException e) when (e.Why == RelayException.Kind.NotSignedIn)
            { return (401, new JsonObject()); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return null; }
    }

    /// <summary>分享。密码绝不碰日志。</summary>
    public async Task<Outcome> Share(Session s, Options o) {
        // Checked before encoding and password hashing, so a signed-out user fails without that
        // work.
        if (!relay.SignedIn) return new Outcome.Failed("unauthorized");
        string encoded = ShareProjection.Encode(ShareProjection.Doc(s, o.Scope, o.Names));
        var body = new JsonObject {
            ["doc"] = JsonNode.Parse(encoded),
            ["days"] = o.Days == Never ? JsonValue.Create("never") : JsonValue.Create(o.Days),
        };
        if (o.Password is { } pw) {
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            // The 210000-round derivation runs on the thread pool so the calling thread is not
            // held up.
            body["password"] = await Task.Run(() => SharePassword.Fields(pw, salt, 210000));
        }

        // The key is the session id, a dash and 16 hex characters from the first 8 bytes of a
        // SHA-256 over the encoded doc, scope, days, names flag and password, so a retry of the
        // same content reuses it while any change gives a new one.
        string key = IdempotencyKey(s.Id, encoded, o);
        if (await Send(HttpMethod.Post, "/api/desktop/shares", body,
                       new() { ["Idempotency-Key"] = key }) is not (var status, var json))
            return new Outcome.Failed("network");
        if (status != 200 && status != 201) {
            // The server's reason code wins; without one, 401 gives "unauthorized" and any other
            // status "server_error", which ShareText.Message turns into text.
            string code = Str(json, "reason") ?? (status == 401 ? "unauthorized" : "server_error");
            Log.Debug($"share: {s.Id} failed {status} {code}");
            return new Outcome.Failed(code);
        }
        // A success status whose body lacks a usable id or url still fails as "server_error".
        var record = ParseCreated(json, o, DateTimeOffset.Now);
        if (record == null) return new Outcome.Failed("server_error");

        // 一场会议只保存一个链接：重新分享会撤销旧的。
        var previous = ShareStore.Read(s.Id);
        // The old link is revoked without a session id, so its store entry is not removed here,
        // and the revoke result is ignored.
        if (previous != null && previous.Id != record.Id)
            await Revoke(previous, null);
        ShareStore.Save(record, s.Id);
        // Only scope, days and whether a password exists are logged.
        Log.Debug($"share: {s.Id} shared ({ShareProjection.Name(o.Scope)}, " +
                  $"{(o.Days == Never ? "never expires" : $"{o.Days} days")}" +
                  $"{(o.Password == null ? "" : ", password")})");
        return new Outcome.Shared(record);
    }

    /// <summary>连点会生成两个链接：请求没到服务器就重发，会分享出两条。</summary>
    public static string IdempotencyKey(string sessionId, string encodedDoc, Options o)
        => sessionId + "-" + Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(
                encodedDoc + $"{ShareProjection.Name(o.Scope)}|{o.Days}|" +
                $"{(o.Names ? "true" : "false")}|{o.Password ?? ""}")), 0, 8);

    /// <summary>
    /// Both id and url must be non-empty strings; expiresAt is Unix seconds with any fraction cut
    /// off, and a missing value gives a record with no expiry, while the password comes from the
    /// options, not the reply.
    /// </summary>
    public static ShareRecord? ParseCreated(JsonNode json, Options o, DateTimeOffset now) {
        if (Str(json, "id") is not { Length: > 0 } id || Str(json, "url") is not { Length: > 0 } url)
            return null;
        double? e = Num(json, "expiresAt");
        return new ShareRecord {
            Id = id, Url = url,
            ExpiresAt = e is { } secs ? DateTimeOffset.FromUnixTimeSeconds((long)secs) : null,
            Scope = ShareProjection.Name(o.Scope), Password = o.Password,
            CreatedAt = now,
        };
    }

    /// <summary>撤销。404 照样算成功：链接已经不存在，一样达到了目的。</summary>
    public async Task<bool> Revoke(ShareRecord r, string? sessionId) {
        if (await Send(HttpMethod.Delete, "/api/desktop/shares/" + Uri.EscapeDataString(r.Id))
            is not (var status, _)) return false;
        // Any status other than 204 or 404, such as 401, counts as not revoked.
        bool ok = status == 204 || status == 404;
        // The stored link is dropped only when the caller passes a session id.
        if (ok && sessionId != null) ShareStore.Remove(sessionId);
        return ok;
    }

    /// <summary>这个链接被打开了几次。失败与"还没有人打开"都返回 null，界面不区分。</summary>
    public async Task<Stats?> GetStats(string id) {
        // Only a 200 reply is parsed; any other status or a network failure gives null.
        if (await Send(HttpMethod.Get, "/api/desktop/shares?ids=" + Uri.EscapeDataString(id))
            is not (200, var json)) return null;
        // The reply is a list, so the entry whose id matches is picked, and null is returned when
        // none does.
        return ParseStats(json).FirstOrDefault(x => x.Id == id);
    }

    /// <summary>
    /// Entries without a string id and state are dropped; a missing views value counts as 0 and a
    /// fractional one is truncated.
    /// </summary>
    public static List<Stats> ParseStats(JsonNode json)
        => ((json["shares"] as JsonArray) ?? []).Select(n => Str(n, "id") is { } id && Str(n, "state") is { } st
            ? new Stats(id, Num(n, "expiresAt"), st, (int)(Num(n, "views") ?? 0)) : null).OfType<Stats>().ToList();

    /// <summary>
    /// Both return null for a missing key or a value of another type, so Num does not read a number
    /// written as a string.
    /// </summary>
    private static string? Str(JsonNode? n, string key) => n?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    private static double? Num(JsonNode? n, string key) => n?[key] is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;

    /// <summary>
    /// Share's result: Shared carries the saved record, Failed a code for ShareText.Message.
    /// </summary>
    public abstract record Outcome {
        public sealed record Shared(ShareRecord Record) : Outcome;
        public sealed record Failed(string Code) : Outcome;
    }

    public sealed record Options {
        public ShareScope Scope { get; init; }
        public int Days { get; init; } = 7;
        public bool Names { get; init; }
        public string? Password { get; init; }
    }
}

/// <summary>分享按钮状态与分享内容字符串。留在核心里，界面层不重算。</summary>
public static class ShareText {
    public static string DaysLabel(int d) => d switch {
        ShareClient.Never => Strings.L("永不过期"), 1 => Strings.L("1 天"),
        30 => Strings.L("30 天"), _ => Strings.L("7 天") };
    /// <summary>
    /// An option the plan does not cover keeps its label with a paid-plan suffix added.
    /// </summary>
    public static string DaysOption(int d, bool paid)
        => ShareClient.Offered(d, paid) ? DaysLabel(d) : Strings.LF("%@ · 付费套餐", DaysLabel(d));
    public static string Summary(bool password, int days, bool names)
        => string.Join(" · ", [
            password ? Strings.L("有密码") : Strings.L("无密码"),
            days switch { 1 => Strings.L("1 天有效"), ShareClient.Never => Strings.L("永不过期"),
                          var n => Strings.LF("%lld 天有效", n) },
            names ? Strings.L("显示名字") : Strings.L("不显示名字")]);

    public static string Clipboard(ShareRecord r, string title, DateTimeOffset? now = null) {
        // A null DaysLeft means no expiry; the copied text is a title line, the URL, then the
        // expiry, with the password in front when one was set.
        var expires = r.DaysLeft(now) is not { } n ? Strings.L("永不过期")
            : n == 1 ? Strings.L("1 天内有效") : Strings.LF("%lld 天内有效", n);
        string pw = r.Password is { } p ? Strings.LF("密码：%@（%@）", p, expires) : expires;
        return string.Join("\n", [Strings.LF("「%@」会议记录", title), r.Url, pw]);
    }
    public static string Status(ShareRecord r, int? views, DateTimeOffset? now = null) {
        string expiry = r.DaysLeft(now) is not { } n ? Strings.L("永不过期")
            : n == 1 ? Strings.L("1 天后失效") : Strings.LF("%lld 天后失效", n);
        if (views is not { } v) return expiry;     // 还没拿到浏览次数
        return expiry + " · " + (v switch {
            1 => Strings.L("打开过 1 次"),
            0 => Strings.L("还没有人打开"),
            _ => Strings.LF("打开过 %lld 次", v) });
    }

    /// <summary>
    /// Unknown codes, including "server_error", fall through to the generic server message.
    /// </summary>
    public static string Message(string code, string host) => code switch {
        "unauthorized" => Strings.L("请先登录 Pelvanex"),
        "share_requires_plan" => Strings.L("更长的有效期需要付费套餐。"),
        "rate_limited" or "too_many_shares" => Strings.L("分享得太频繁了，请稍后再试。"),
        "too_large" => Strings.L("这场会议太长，可以只分享纪要。"),
        "bad_document" => Strings.L("这场会议没有可分享的内容。"),
        "network" => Strings.LF("连不上 %@，请检查网络。", host),
        _ => Strings.L("服务器出了问题，请稍后再试。"),
    };

    /// <summary>转写中或没有可读的内容时按钮不可用。</summary>
    public static bool CanShare(Session s, bool live)
        => !live && (s.Lines.Count > 0 || s.Notes is { IsEmpty: false });
}
