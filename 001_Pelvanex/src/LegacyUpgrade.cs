namespace Pelvanex;

/// Recognises a 1.x install and the updater's arguments so 2.0 can take its place.
public static class LegacyUpgrade
{
    public sealed record Args(bool FromUpdater, bool Silent, bool RunAfter);

    public static Args Parse(IReadOnlyList<string> args, bool runningInstalled)
    {
        // Only a copy started outside the installed location with an exact-case "--updated" counts
        // as launched by the updater.
        var fromUpdater = !runningInstalled && args.Contains("--updated");
        var silent = args.Any(a => a.Equals("/S", StringComparison.OrdinalIgnoreCase));
        // Silent and RunAfter are always false unless FromUpdater; a silent update runs the app
        // afterwards only with "--force-run".
        return new Args(fromUpdater, fromUpdater && silent,
                        fromUpdater && (!silent || args.Contains("--force-run")));
    }

    public sealed record Entry(string Key, string Name, string? Version, string? Location);

    /// <summary>
    /// First match wins: skips the "Pelvanex" key and needs a Pelvanex name, a version below 2.0.0 or
    /// none, and a folder ending in \Programs\Pelvanex.
    /// </summary>
    public static Entry? Find1x(IEnumerable<Entry> entries) =>
        entries.FirstOrDefault(e => e.Key != "Pelvanex"
            && e.Name?.StartsWith("Pelvanex", StringComparison.OrdinalIgnoreCase) == true
            && (e.Version == null || UpdateChecker.IsNewer("2.0.0", e.Version))
            && (e.Location?.TrimEnd('\\').EndsWith(@"\Programs\Pelvanex", StringComparison.OrdinalIgnoreCase) == true));

    public static bool PointsAt1x(string? target, string legacyFolder)
    {
        if (target == null) return false;
        var t = target.Replace('/', '\\');
        var slash = t.LastIndexOf('\\');
        // A bare file name or a path whose only separator is at the front fails here; both sides
        // are compared with '/' as '\' and trailing separators trimmed.
        return slash > 0
            && t[(slash + 1)..].Equals("Pelvanex.exe", StringComparison.OrdinalIgnoreCase)
            && t[..slash].TrimEnd('\\').Equals(legacyFolder.Replace('/', '\\').TrimEnd('\\'),
                                               StringComparison.OrdinalIgnoreCase);
    }
}
