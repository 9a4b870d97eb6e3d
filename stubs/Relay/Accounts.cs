// A stand-in for the relay service's accounts: no real sign-in, every account on the free plan,
// nothing that can be bought. State lives in memory and is gone when the process ends.
using System.Security.Cryptography;

namespace Pelvanex.Relay;

sealed class Accounts
{
    /// <summary>The free plan's translation minutes.</summary>
    public const double IncludedMinutes = 30;

    /// <summary>How long a live model token lasts.</summary>
    public static readonly TimeSpan LiveTokenLife = TimeSpan.FromMinutes(30);

    public sealed class User(string id, string email)
    {
        public string Id => id;
        public string Email => email;
        public readonly HashSet<string> Secrets = [];
        public double MinutesUsed;
        public double Remaining => Math.Max(0, IncludedMinutes - MinutesUsed);
    }

    readonly object gate = new();
    readonly Dictionary<string, User> byEmail = [];
    readonly Dictionary<string, User> byId = [];
    readonly Dictionary<string, User> signInTokens = [];
    readonly Dictionary<string, DateTimeOffset> liveTokens = [];

    /// <summary>The signed-in account of a request on an authed route.</summary>
    public static User Me(HttpContext c) => (User)c.Items["user"]!;

    public static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    User For(string email)
    {
        if (byEmail.TryGetValue(email, out var user)) return user;
        user = new User("u-" + NewId()[..12], email);
        byEmail[email] = byId[user.Id] = user;
        return user;
    }

    /// <summary>A one-time token that the sign-in link carries, for the account of that email.</summary>
    public string SignInToken(string email)
    {
        var token = NewId();
        lock (gate) signInTokens[token] = For(email);
        return token;
    }

    /// <summary>A new device credential for the token's account; null for a token unknown or already used.</summary>
    public (string UserId, string Secret)? Redeem(string token)
    {
        lock (gate) return signInTokens.Remove(token, out var user) ? Device(user) : null;
    }

    /// <summary>A new device credential for the account of that email.</summary>
    public (string UserId, string Secret) DevLogin(string email)
    {
        lock (gate) return Device(For(email));
    }

    static (string, string) Device(User user)
    {
        var secret = NewId();
        user.Secrets.Add(secret);
        return (user.Id, secret);
    }

    /// <summary>The account whose device credential this is, or null.</summary>
    public User? Find(string? userId, string? secret)
    {
        lock (gate)
            return userId is not null && secret is not null && byId.TryGetValue(userId, out var user) && user.Secrets.Contains(secret)
                ? user : null;
    }

    public void Use(User user, double minutes)
    {
        lock (gate) user.MinutesUsed += minutes;
    }

    /// <summary>A token for one live connection, with its expiry.</summary>
    public (string Token, DateTimeOffset ExpiresAt) LiveToken()
    {
        var token = NewId();
        var expires = DateTimeOffset.UtcNow + LiveTokenLife;
        lock (gate) liveTokens[token] = expires;
        return (token, expires);
    }

    public bool LiveTokenValid(string? token)
    {
        lock (gate) return token is not null && liveTokens.TryGetValue(token, out var expires) && expires > DateTimeOffset.UtcNow;
    }
}
