using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Pelvanex;

/// <summary>
/// How this app finds out a new version exists: it reads a releases feed in the shape
/// of GitHub's releases API, offers the newest Windows build that is newer than the
/// running one, and downloads and verifies that build's installer on request.
/// </summary>
public sealed class UpdateChecker
{
    /// <summary>The checksum list a release publishes for its Windows files.</summary>
    public const string ChecksumsName = "checksums-windows.txt";

    public string Feed { get; set; } = "";
    public string Current { get; set; } = "";
    /// <summary>Newest Windows build, if it is newer than Current.</summary>
    public Update Available { get; private set; }
    /// <summary>Last good check, restored from [this] by the caller so a restart
    /// does not forget when it was last done.</summary>
    public DateTimeOffset? LastChecked { get; private set; }
    public event Action Changed;

    /// <summary>How long after the last good check the timer's next check comes due.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromHours(4);
    /// <summary>Past this the page says the last check was a while ago.</summary>
    public static readonly TimeSpan Stale = TimeSpan.FromHours(1);
    /// <summary>How long a feed read, or a download up to its response headers, may take.</summary>
    public static readonly TimeSpan Within = TimeSpan.FromSeconds(30);
    /// <summary>How long a transfer may go completely quiet before it is abandoned.
    /// A good address answers in a fraction of this.</summary>
    public TimeSpan Stall { get; set; } = TimeSpan.FromSeconds(30);
    readonly HttpClient http;
    readonly Action<DateTimeOffset> remember;
    Timer timer;
    int checking;

    /// <param name="lastChecked">When the last good check was, as the caller kept it.</param>
    /// <param name="remember">Told the time of each good check, to keep it across restarts.</param>
    public UpdateChecker(DateTimeOffset? lastChecked, Action<DateTimeOffset> remember)
    {
        LastChecked = lastChecked;
        this.remember = remember;
        http = new HttpClient(Handler());
        // Read from the environment when set (a dev build checks only then); no address is built in.
        Feed = Environment.GetEnvironmentVariable("PELVANEX_UPDATE_FEED") ?? "";
    }

    /// <summary>Checks now, then every fifteen minutes checks again once Every has
    /// passed since the last good check.</summary>
    public void Start()
    {
        Check();
        // The first tick comes fifteen minutes after Start. It does not repeat the check that
        // Start has just run.
        timer = new Timer(_ => CheckIfDue(Every), null,
            TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(15));
    }

    /// <summary>What opening the page does: check only when [age] has passed since
    /// the last good check, or when that check lies in the future.</summary>
    public Task CheckIfDue(TimeSpan age)
        => Due(LastChecked, DateTimeOffset.UtcNow, age) ? Check() : Task.CompletedTask;

    public static bool Due(DateTimeOffset? last, DateTimeOffset now, TimeSpan age)
        => last is not { } then || now - then >= age || then > now;

    /// <summary>Reads the feed, picks the newest Windows build and records when the
    /// check succeeded. A check that is already running answers true at once.</summary>
    public async Task<bool> Check()
    {
        // Only one check runs at a time. A caller that arrives during a check gets true without
        // waiting, even though that check may still fail.
        if (Interlocked.Exchange(ref checking, 1) == 1) return true;
        try
        {
            var releases = Decode(await Read(Feed));
            if (releases == null) { Log.Debug("update: feed unreadable"); return false; }
            var newest = NewestWindows(releases, Arch);
            // LastChecked and the remembered value only move after the feed decoded. A failed read
            // or a bad feed leaves the previous time in place, so Due keeps asking for another
            // check.
            LastChecked = DateTimeOffset.UtcNow;
            remember.Invoke(LastChecked.Value);
            // Available is cleared when the newest build is not newer than Current. A downgrade or
            // an equal version is never offered.
            Available = newest is { } u && IsNewer(u.Version, Current) ? u : null;
            Log.Debug($"update: checked, latest Windows {newest?.Version ?? "none"}, running {Current}");
            Changed?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            // The exception itself stays out: this log is never sent anywhere, but the
            // rest of this project speaks only in names and counts, so a surprise in
            // this path cannot become a habit of writing bodies down.
            Log.Debug($"update: check failed {ex.GetType().Name}");
            return false;
        }
        finally { Volatile.Write(ref checking, 0); }
    }

    /// <summary>A local feed file is read, not downloaded, so the checker can be
    /// pointed somewhere that is not the distribution point.</summary>
    async Task<string> Read(string feed)
    {
        // A file: URI is read from its local path. A string with no "://" is taken as a plain
        // path, relative to the working directory.
        if (Uri.TryCreate(feed, UriKind.Absolute, out var u) && u.IsFile)
            return await File.ReadAllTextAsync(u.LocalPath);
        // No scheme and no drive rooting, e.g. "./feed.json": relative to here.
        if (!feed.Contains("://")) return await File.ReadAllTextAsync(feed);
        // One token covers both the headers and the body, so the whole feed read is capped at
        // Within.
        using var cts = new CancellationTokenSource(Within);
        using var r = await http.GetAsync(feed, cts.Token);
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadAsStringAsync(cts.Token);
    }

    /// <summary>
    /// Opens each connection with Nagle off and a 4 MB receive buffer. Once the
    /// connection is made it is a stock HTTP GET; this only changes how the socket
    /// was opened. Applied per connection by the pool, so a reconnect inherits it
    /// like any other dial.
    /// </summary>
    static SocketsHttpHandler Handler() => new()
    {
        ConnectCallback = async (context, cancel) =>
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true,
                ReceiveBufferSize = 4 * 1024 * 1024,
            };
            try
            {
                await socket.ConnectAsync(context.DnsEndPoint, cancel);
                // ownsSocket passes disposal to the stream. The catch only disposes a socket that
                // never became a stream.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        },
    };

    /// <summary>Which Windows build this machine is: ARM64 on an ARM PC,
    /// x64 otherwise.</summary>
    public static string Arch
        => RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "ARM64" : "x64";

    public static List<Release> Decode(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.ValueKind switch
            {
                JsonValueKind.Array => JsonSerializer.Deserialize<List<Release>>(doc.RootElement),
                JsonValueKind.Object => JsonSerializer.Deserialize<Release>(doc.RootElement) is { TagName.Length: > 0 } r ? [r] : null,
                _ => null,
            };
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The newest published release that has a file this machine can run.
    /// Drafts and prereleases are never offered; a machine that is not x64 falls
    /// back to the x64 files when its own are missing.</summary>
    public static Update NewestWindows(IEnumerable<Release> releases, string arch)
    {
        Update best = null;
        foreach (var r in releases)
        {
            if (r.Draft || r.Prerelease || r.Assets is null) continue;
            var zip = r.Assets.FirstOrDefault(a => IsZip(a.Name, arch))
                      ?? (arch == "x64" ? null : r.Assets.FirstOrDefault(a => IsZip(a.Name, "x64")));
            var setup = r.Assets.FirstOrDefault(a => IsSetup(a.Name, arch))
                        ?? (arch == "x64" ? null : r.Assets.FirstOrDefault(a => IsSetup(a.Name, "x64")));
            if (zip == null && setup == null) continue;
            // The Windows-specific list is preferred over the generic one.
            var checksum = r.Assets.FirstOrDefault(a => a.Name == ChecksumsName)
                           ?? r.Assets.FirstOrDefault(a => a.Name == "checksums.txt");
            // A leading "v" is dropped from the tag, so "v0.3.1" compares as "0.3.1". The size
            // comes from the installer when there is one, otherwise from the zip.
            var u = new Update(r.TagName.TrimStart('v'), r.HtmlUrl, zip?.Url, (setup ?? zip).Size,
                                setup?.Url, checksum?.Url);
            // Feed order does not matter. The newest version wins, and on a tie the first release
            // seen is kept.
            if (best is null || IsNewer(u.Version, best.Version)) best = u;
        }
        return best;
    }

    /// <summary>An installer for this build, under the names this project publishes,
    /// current or legacy. The suffix pins the architecture.</summary>
    public static bool IsSetup(string name, string arch)
        => (name.StartsWith("Pelvanex-") && name.EndsWith("-Windows-" + arch + ".exe"))
            || name == LegacySetupName(arch);

    /// <summary>The installer name used before the current naming, so an installed
    /// build can still update across the rename.</summary>
    public static string LegacySetupName(string arch)
        => arch == "ARM64" ? "Pelvanex-Setup-arm64.exe" : "Pelvanex-Setup.exe";

    /// <summary>A zip of this build for the given architecture.</summary>
    internal static bool IsZip(string name, string arch)
        => name.StartsWith("Pelvanex-") && name.EndsWith("-Windows-" + arch + ".zip");

    public static bool ShouldNotify(string version, string notified, bool busy)
        => !busy && version != notified;

    /// <summary>The checksum entry for one asset name in this release's own list,
    /// written as "digest  name" or "digest *name".</summary>
    /// <param name="text">The release's checksums-windows.txt.</param>
    /// <param name="name">The asset being verified.</param>
    /// <returns>The lowercase hex digest, or null when this release does not list it.</returns>
    public static string ChecksumFor(string text, string name)
    {
        foreach (var raw in text.Split('\n'))
        {
            // Splitting on whitespace into at most two parts keeps a name that contains spaces
            // intact. Trim also strips the '\r' left by CRLF lines.
            var parts = raw.Trim().Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
            // A leading '*' marks binary mode in the digest line and is not part of the name.
            if (parts.Length == 2 && parts[1].TrimStart('*') == name)
                return parts[0].ToLowerInvariant();
        }
        return null;
    }

    /// <summary>The bytes that would replace this install land in their own folder, fetched
    /// whole and checked against the release's own list before they are returned.</summary>
    public async Task<string> Download(Update u, Action<double> progress = null)
    {
        if (u.Setup is null || u.Checksums is null)
            throw new Failure("这个版本没有可安装的文件");
        var name = Path.GetFileName(new Uri(u.Setup).LocalPath);
        var folder = Path.Combine(Path.GetTempPath(),
            $"PelvanexUpdate-{u.Version}-{Guid.NewGuid():N}"[..40]);
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, name);
        var stage = "checksums";
        string expected, actual;
        try
        {
            // The checksums are fetched before the installer. A release whose list lacks this name
            // still downloads, but it fails verification below because expected is null.
            expected = ChecksumFor(await Read(u.Checksums), name);
            stage = "installer";
            await Fetch(u.Setup, file, u.Size, progress);
        }
        // A timeout fails the same way as any other broken transfer: the half-finished
        // copy is deleted with its folder. The log names the stage, the exception's
        // type and message, and the inner exception's type and message.
        catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException)
        {
            // Only a cancellation during the installer that Fetch marked as stalled is reported as
            // a stall. Any other cancellation reads as "timed out".
            var why = e is not OperationCanceledException
                ? e.Message
                : stage == "installer" && e.Data["stalled"] is true
                    ? $"nothing arrived for {Stall.TotalSeconds:0} s"
                    : "timed out";
            Log.Debug($"update: download failed at {stage}: {e.GetType().Name}: {why}"
                      + (e.InnerException is { } inner ? $" ({inner.GetType().Name}: {inner.Message})" : ""));
            try { Directory.Delete(folder, true); } catch { }
            throw new Failure("下载失败");
        }
        using (var f = File.OpenRead(file))
            actual = Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(f));
        // A missing entry counts as a mismatch, so a file is never returned unverified.
        if (expected is null || actual != expected)
        {
            try { Directory.Delete(folder, true); } catch { }
            throw new Failure("下载的文件校验不通过");
        }
        // A verified copy is the only one handed back: an unconfirmed one is deleted
        // with its folder.
        Log.Debug($"update: downloaded {u.Version}, checksum ok");
        return file;
    }

    /// <summary>Where downloads land, cleared so that nothing stale is left behind and
    /// the next attempt gets a clean folder even if a previous one stopped working.
    /// [temp] is a seam for tests, nothing else reaches it.</summary>
    public static void CleanDownloads(string temp = null)
    {
        try
        {
            // Only folders matching the download prefix are removed. A folder that is still locked
            // is left for a later run.
            foreach (var folder in Directory.GetDirectories(temp ?? Path.GetTempPath(), "PelvanexUpdate-*"))
            {
                try { Directory.Delete(folder, true); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* a file is still moving */ }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* no temp left to clean */ }
    }

    /// <summary>Streamed to disk and checked against the server's own count of
    /// bytes, so a connection that quietly stops is an error rather than a
    /// truncated installer. A local URL is copied, never streamed over the
    /// network: there is no connection to be cut.</summary>
    async Task Fetch(string url, string to, long expected, Action<double> progress)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var u) && u.IsFile)
        {
            // A local source is copied in one step and reports completion at once.
            File.Copy(u.LocalPath, to, overwrite: true);
            progress?.Invoke(1);
            return;
        }
        var started = DateTime.UtcNow;
        // Every step is bounded, from the response headers to the last byte:
        // a connection that accepts and then stops must reach the same place a dead
        // one does, or the person waits for it by holding the window open.
        using var cts = new CancellationTokenSource(Within);
        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
        // instead of being buffered in memory.
        using var r = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
        r.EnsureSuccessStatusCode();
        // Without a Content-Length header, the size from the feed is used only for progress. The
        // length check after the loop then does not apply.
        var total = r.Content.Headers.ContentLength ?? expected;
        await using var src = await r.Content.ReadAsStreamAsync(cts.Token);
        await using var dst = File.Create(to);
        var buffer = new byte[1 << 17];
        long got = 0;
        int last = -1;
        while (true)
        {
            // Quiet time, not total time: each read arms a fresh Stall on the same
            // source, so a connection that stops is abandoned a stall after its last
            // byte while one that is still delivering at the bottom of the connection's
            // bandwidth is left alone however long its cap asked it to take.
            cts.CancelAfter(Stall);
            // CancelAfter resets the existing token's deadline. This replaces the Within limit
            // from the first read onward.
            int n;
            try { n = await src.ReadAsync(buffer, cts.Token); }
            catch (OperationCanceledException e)
            {
                e.Data["stalled"] = true;
                Log.Debug($"update: stalled after {got} of {total} bytes");
                throw;
            }
            if (n == 0) break;
            await dst.WriteAsync(buffer.AsMemory(0, n));
            got += n;
            // Progress is reported only when the whole percent changes, at most about 101 calls.
            // For example, at 52 MB of 100 MB it reports 0.52 once.
            if (total > 0 && (int)(got * 100 / total) != last)
            {
                last = (int)(got * 100 / total);
                progress?.Invoke(Math.Min(1, (double)got / total));
            }
        }
        // A body that ends early, or that carries extra bytes, is an error, not a short file.
        if (r.Content.Headers.ContentLength is { } declared && got != declared)
            throw new IOException($"the connection ended after {got} of {declared} bytes");
        // The floor avoids dividing by zero when a transfer completes instantly.
        var seconds = Math.Max(.001, (DateTime.UtcNow - started).TotalSeconds);
        Log.Debug($"update: fetched {got / 1e6:0.0} MB in {seconds:0.0} s ({got / 1e6 / seconds:0.0} MB/s)");
    }

    /// <summary>Numeric, part by part: 0.2.10 is not a downgrade to 0.2.9.</summary>
    public static bool IsNewer(string a, string b)
    {
        // Non-numeric parts count as 0, and missing parts are padded with 0. So "1.2" equals
        // "1.2.0", and "1.2-rc" compares as "1.0".
        var x = a.Split('.').Select(p => int.TryParse(p, out var v) ? v : 0).ToArray();
        var y = b.Split('.').Select(p => int.TryParse(p, out var v) ? v : 0).ToArray();
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var (u, v) = (i < x.Length ? x[i] : 0, i < y.Length ? y[i] : 0);
            if (u != v) return u > v;
        }
        return false;
    }

    public sealed record Update(string Version, string Page, string Zip, long Size,
                                string Setup = null, string Checksums = null)
    {
        /// <summary>The file to offer: the installer when there is one, the zip otherwise.</summary>
        public string Download => Setup ?? Zip;
    }

    /// <summary>The message is a translation KEY, set by the checker: the bubble
    /// decides that and says it, so this type needs nothing from Strings.</summary>
    public sealed class Failure(string key) : Exception(key)
    {
        /// <summary>
        /// The key is carried in Message, so it is the text that any catch of Exception sees.
        /// </summary>
        public string Key => Message;
    }

    public sealed class Release
    {
        [JsonPropertyName("tag_name")] public string TagName { get; set; } = "";
        [JsonPropertyName("html_url")] public string HtmlUrl { get; set; } = "";
        [JsonPropertyName("draft")] public bool Draft { get; set; }
        [JsonPropertyName("prerelease")] public bool Prerelease { get; set; }
        [JsonPropertyName("assets")] public List<Asset> Assets { get; set; }
    }

    public sealed class Asset
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("browser_download_url")] public string Url { get; set; }
        [JsonPropertyName("size")] public long Size { get; set; }
    }
}
