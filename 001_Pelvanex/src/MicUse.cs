namespace Pelvanex;

using System;
using System.Collections.Generic;
using System.Linq;

/// Which microphone holders are call software with a meeting of their own. Everything here is a
/// plain value over plain strings, so it needs no Windows.
public static class MicUse
{
    /// A trailing "_" marks a package-id prefix; a single conference process is matched whole.
    static readonly (string Id, string Label)[] Apps =
    [
        ("zoom.exe", "Zoom"), ("wemeetapp.exe", "腾讯会议"), ("feishu.exe", "飞书"), ("lark.exe", "Lark"),
        ("dingtalk.exe", "钉钉"), ("wxwork.exe", "企业微信"), ("teams.exe", "Teams"), ("ms-teams.exe", "Teams"),
        ("msteams_", "Teams"), ("ciscocollabhost.exe", "Webex"), ("webex.exe", "Webex"), ("cisco.webex", "Webex"),
    ];

    /// The app's display name for a program filename or package id, or null when it is not one of them.
    public static string? AppName(string program)
    {
        // Program names are matched case-insensitively: "Zoom.EXE" and "zoom.exe" give the same
        // label.
        var key = program.ToLowerInvariant();
        foreach (var (id, label) in Apps)
            if (id.EndsWith('_') ? key.StartsWith(id, StringComparison.Ordinal) : key == id) return label;
        return null;
    }

    /// A recorded stop time only counts as use when a nonzero start time was recorded with it.
    public static bool Used(long? lastUsedTimeStart, long? lastUsedTimeStop) =>
        lastUsedTimeStop is not null && lastUsedTimeStart is > 0;

    /// The calls held right now: entries whose stop time is still zero, one per app, keyed by the
    /// matched program id (without a trailing "_") with the app's display name as the value.
    public static Dictionary<string, string> Calls(IEnumerable<(string, long)> entries)
    {
        var map = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (program, stop) in entries)
        {
            if (stop != 0) continue;
            // Keeps only the part after the last '#' or '\', so a full path or a package entry
            // reduces to its filename or package id.
            var key = program.Split('#', '\\').Last().ToLowerInvariant();
            foreach (var (id, label) in Apps)
            {
                var match = id.EndsWith('_') ? key.StartsWith(id, StringComparison.Ordinal) : key == id;
                if (!match) continue;
                // One entry per label: two Teams programs holding the mic at once give a single
                // Teams call, keyed by the first id matched.
                if (!map.ContainsKey(label)) map[label] = id.TrimEnd('_');
                break;
            }
        }
        // Keys become the program ids and values the labels, the reverse of map; ids are unique
        // per label, so no key collides.
        return map.ToDictionary(p => p.Value, p => p.Key);
    }
}
