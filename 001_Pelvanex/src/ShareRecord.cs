using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Pelvanex;

/// A published share's own file, `<Data>/Shares/<session id>.json`.
public sealed class ShareRecord
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("scope")] public string Scope { get; set; } = "full";
    [JsonPropertyName("createdAt")] public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// Null never expires. With 49 hours left, DaysLeft gives ceil(48/24) = 2; an expired link
    /// still gives 1.
    /// </summary>
    [JsonPropertyName("expiresAt")] public DateTimeOffset? ExpiresAt { get; set; }
    [JsonPropertyName("password")] public string? Password { get; set; }

    /// Whole days the link has left (rounded up, with an hour's grace, at least 1), null for ones that never expire.
    public int? DaysLeft(DateTimeOffset? now = null) => ExpiresAt is { } e
        ? Math.Max(1, (int)Math.Ceiling(((e - (now ?? DateTimeOffset.Now)).TotalSeconds - 3600) / 86400))
        : null;

    /// <summary>
    /// Without an expiry the link is always live; at the exact expiry instant it is not.
    /// </summary>
    public bool IsLive(DateTimeOffset? now = null) => ExpiresAt is not { } e || e > (now ?? DateTimeOffset.Now);
}
