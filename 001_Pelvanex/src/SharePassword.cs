using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Pelvanex;

/// The password lock: PBKDF2(SHA-256, 32 bytes, 210 000 rounds) over the password and a salt;
/// only the salt and a hash of that verifier are kept.
public static class SharePassword
{
    /// <summary>
    /// Fields writes this into "iter", so the count used must travel with the hash.
    /// </summary>
    public const int Iterations = 210000;
    /// <summary>
    /// Split on single spaces: a doubled space would add an empty word. 65 words give 65 × 90 × 65
    /// = 380 250 passwords.
    /// </summary>
    private const string Words = "amber apple arrow aspen basil beach birch bloom brook cedar cherry cloud coral comet dawn delta dune ember fern field flint frost grove harbor hazel honey iris island jade lake lark lemon lily linen maple meadow mint moss olive orbit pearl pine plum pond quartz rain reed river ruby sage sand shell silk sky slate snow spruce stone storm sun tide tulip velvet willow wind";

    /// The salted verifier the viewer computes.
    public static byte[] Verifier(string password, byte[] salt, int iterations = Iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, 32);

    /// `word-NN-word`, the random kind of password.
    public static string Make() {
        var w = Words.Split(' ');
        // The upper bound is exclusive, so the number is always two digits, 10 to 99; both words
        // may be the same.
        return $"{w[RandomNumberGenerator.GetInt32(w.Length)]}-{RandomNumberGenerator.GetInt32(10, 100)}-{w[RandomNumberGenerator.GetInt32(w.Length)]}";
    }

    /// `salt`, `iter` and `hash` (SHA-256 of the verifier) as the record carries them.
    public static JsonObject Fields(string password, byte[] salt, int iterations = Iterations) => new() {
        ["salt"] = B64Url(salt), ["iter"] = iterations, ["hash"] = B64Url(SHA256.HashData(Verifier(password, salt, iterations)))
    };

    /// <summary>
    /// Base64url without padding: a 16-byte salt gives 22 characters.
    /// </summary>
    public static string B64Url(byte[] d) => Convert.ToBase64String(d).Replace('+', '-').Replace('/', '_').TrimEnd('=');

}
