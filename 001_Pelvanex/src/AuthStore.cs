using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelvanex;

public sealed class AuthStore /* 注册之后落地一次就不用再来的那份身份(状态文件，不是设置) */
{
    /* 文件放哪用传进来的目录，不传就放 Paths.Root */
    public AuthStore(string? folder = null) => home = folder;

    private readonly string? home;

    public string File => Path.Combine(home ?? Paths.Root, "pelvanex-auth.json");

    /// <summary>
    /// The trailing '/' is trimmed so a relay base written with or without it maps to the same key.
    /// </summary>
    public static string RelayKey(Uri relay) => relay.ToString().TrimEnd('/');

    /* 文件不读得成、结构坏了、已经不是同一个 relay 的，一律按「没有」处理 */
    public DeviceAuth? Read(Uri relay)
    {
        try
        {
            if (!System.IO.File.Exists(File)) return null;

            var x = JsonSerializer.Deserialize<Stored>(System.IO.File.ReadAllText(File));

            // The stored URL is trimmed the same way before comparing. An empty user id or secret
            // counts as no sign-in.
            return x is { UserId.Length: > 0, DeviceSecret.Length: > 0 } && x.RelayBaseUrl?.TrimEnd('/') == RelayKey(relay)
                ? new DeviceAuth(x.UserId, x.DeviceSecret)
                : null;
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            // Only the exception type is logged, so file contents and the secret never reach the
            // log.
            Log.Debug("auth: unreadable (" + e.GetType().Name + ")");
            return null;
        }
    }

    public void Write(Uri relay, DeviceAuth auth)
    {
        // File always has a parent folder because it is built with Path.Combine, which makes the
        // null-forgiving operator hold.
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);

        var json = JsonSerializer.Serialize(new Stored
        {
            UserId = auth.UserId,
            DeviceSecret = auth.DeviceSecret,
            RelayBaseUrl = RelayKey(relay)
        });

        var temp = File + ".tmp";

        /* 先收好权限再把密钥写进去：裸 WriteAllText 的一瞬会按继承的默认 ACL 落盘 */
        using (System.IO.File.Create(temp)) { }

        // The file is locked down while still empty, so the secret is never written into a file
        // with looser access.
        Restrict(temp);

        System.IO.File.WriteAllText(temp, json);
        /* 原子一步换上去，不留半截文件 */
        System.IO.File.Move(temp, File, overwrite: true);
        // Access is applied again on the final name so it holds whatever the move carries over.
        Restrict(File);
    }

    public void Delete()
    {
        // Only IOException is swallowed, so a missing file or a locked one still counts as
        // deleted. An access-denied error is still thrown.
        try { System.IO.File.Delete(File); } catch (IOException) { }
    }

    /* 密钥文件只给本人读写：Unix 套 0600，Windows 抹掉继承来的 ACE 只留当前用户 */
    internal static void Restrict(string path)
    {
        if (OperatingSystem.IsWindows()) { RestrictWindows(path); return; }

        System.IO.File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void RestrictWindows(string path)
    {
        var me = System.Security.Principal.WindowsIdentity.GetCurrent().User!;

        var acl = new System.Security.AccessControl.FileSecurity();

        /* 不继承目录 ACL，只留一条仅本人的 */
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // Setting the owner to the current user lets that user keep managing the file's access
        // after other entries are removed.
        acl.SetOwner(me);
        acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            me, System.Security.AccessControl.FileSystemRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));

        new FileInfo(path).SetAccessControl(acl);
    }

    public sealed record DeviceAuth(string UserId, string DeviceSecret);

    /* 落盘的 JSON 形状 */
    private sealed class Stored
    {
        [JsonPropertyName("userId")] public string UserId { get; set; } = "";
        [JsonPropertyName("deviceSecret")] public string DeviceSecret { get; set; } = "";
        [JsonPropertyName("relayBaseUrl")] public string RelayBaseUrl { get; set; } = "";
    }
}

/* 额度/权限这类带着状态码的错误：调用的人要能接住它来引导购买、重连，
   而不只是在日志里看到一行失败 */
public sealed class RelayException(RelayException.Kind kind, string message) : Exception(message)
{
    public enum Kind
    {
        NotSignedIn,
        MinutesUsedUp,
        NotesRequirePro,
        RateLimited,
        Unavailable,
        Server,
        /// <summary>A reply the relay should not have sent, such as an incomplete translation session.</summary>
        Malformed
    }
    /// <summary>
    /// Why carries the kind so callers can branch on it instead of parsing the message text.
    /// </summary>
    public Kind Why => kind;

    /// <summary>
    /// Reason is optional extra detail, set only at construction.
    /// </summary>
    public string? Reason { get; init; }
}
