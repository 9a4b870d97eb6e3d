using System.Globalization;
using System.Text;

namespace Pelvanex;

/// Folder export — the meeting Markdown with frontmatter, named by its
/// content, where the user asked to keep it.
///
/// Pure functions and item lists, same split as the engine: filenames and
/// Obsidian vault discovery are testable here; the side-effecting chooser
/// lives in the frontend. The export has exactly the shape of Pelvanex/1,
/// so anything reading the Archive reads a user's folder unchanged, and
/// archiving (local, atomic) stays the floor a failed export falls back to
/// (provider copy-on-write sync: the note says it is being written before
/// it is).
public static class FolderExportFormat
{
    /// One name for the row, the `<title>` and the file (the file, the row
    /// and the title once disagreed, and the only honest name is one that
    /// is all three): when the user named the
    /// meeting, their title; otherwise the organizer's notes title; otherwise
    /// the imported file; otherwise the meeting itself.
    public static string Name(Session s)
    {
        // An explicit Renamed flag wins; when it is null, a title not starting with the default
        // prefix counts as user-given.
        if (s.Renamed ?? !s.Title.StartsWith("会议 ", StringComparison.Ordinal)) return s.Title;
        if (s.Notes?.Title is { Length: > 0 } t) return t;
        // The final fallback is the empty string, which `Stem` turns into a date-only file name.
        return s.SourceFile is { } f ? Path.GetFileNameWithoutExtension(f) : "";
    }

    /// Cross-platform safe, human readable names (a `:` does not save on
    /// NTFS): nothing Windows, macOS or a Markdown link chokes on — nor the
    /// quote that would corrupt the `title:` frontmatter that now carries
    /// these names — words kept, whitespace collapsed, Windows' reserved
    /// trailing dot trimmed, capped on whole names. Empty when no name is
    /// worth the words — the file then carries the date alone, which
    /// collides with nothing.
    public static string SafeName(string name)
    {
        var bad = new StringBuilder();
        foreach (var r in name.EnumerateRunes())                // [ ]: a bracket ends a Markdown link
            bad.Append(r.Value < 32 || r.IsAscii && "/\\:*?\"<>|#^[]".Contains((char)r.Value) ? " " : r.ToString());
        var kept = new StringBuilder();                         // words, not the leaves: ` - `, the em
        var gap = false;                                        // dash, the `·` — four spaces where one
        foreach (var r in bad.ToString().EnumerateRunes())      // rule said one
        {
            // Runs of whitespace become a single space, and leading whitespace is dropped because
            // a space is only written once something has been kept.
            if (Rune.IsWhiteSpace(r)) gap = true;
            else { if (gap && kept.Length > 0) kept.Append(' '); gap = false; kept.Append(r.ToString()); }
        }
        var safe = Trim(kept.ToString());
        // The cap counts UTF-8 bytes, not characters: 120 bytes is 120 ASCII letters but only 40
        // CJK characters, leaving room in a 255-byte component for the date, a clash suffix and
        // ".md".
        if (Encoding.UTF8.GetByteCount(safe) > 120)             // 240 filled a whole component with a
        {                                                       // CJK name
            var cut = new StringBuilder(); var n = 0;
            // The cut happens between whole runes, so a surrogate pair or multi-byte character is
            // never split.
            foreach (var r in safe.EnumerateRunes()) { if ((n += r.Utf8SequenceLength) > 120) break; cut.Append(r.ToString()); }
            // Trimming again removes a space or dot that the cut may have left at the end.
            safe = Trim(cut.ToString());
        }
        return safe;
    }

    /// <summary>
    /// Only spaces and dots are trimmed; Windows drops a trailing dot silently, so the name on disk
    /// would no longer match the one written in the frontmatter.
    /// </summary>
    static string Trim(string s) => s.Trim(' ', '.');

    /// A meeting's filename stem, in its own wall clock: the
    /// fixed date Finder-sorts into chronological order, then — when there
    /// IS a name — the name, so the folder answers "what happened, on
    /// which day" without opening a file. `zone` injects the clock for the
    /// year-boundary test, exactly as Timeline does.
    public static string Stem(Session s, TimeZoneInfo? zone = null)
    {
        // The format is fixed and culture-invariant, so names sort by time; the colon is left out
        // of the time because it is illegal on NTFS. Example: "2024-03-05 0930".
        var date = Local(s.StartedAt, zone).ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture);
        var name = SafeName(Name(s));
        return name.Length == 0 ? date : $"{date} {name}";
    }

    /// The filename a meeting takes among names already taken: `stem.md`,
    /// then ` 2`, ` 3` — macOS' own convention (re-exports meet EXISTING
    /// files, so a differently-named re-author left two files carrying
    /// the same id).
    public static string FileName(string stem, Func<string, bool> taken)
    {
        // This never ends unless `taken` eventually returns false; the first free name wins, for
        // example "x.md", then "x 2.md", then "x 3.md". There is never a " 1".
        for (var n = 1; ; n++)
        {
            var name = n == 1 ? $"{stem}.md" : $"{stem} {n}.md";
            if (!taken(name)) return name;
        }
    }

    /// A value as a YAML double-quoted scalar — names carry quotes,
    /// colons, every language the meetings were spoken in, and a pasted
    /// CR or tab broke the escape grammar just as a raw one.
    public static string Quote(string s)
    {
        var q = new StringBuilder("\"");
        // This walks UTF-16 code units; surrogate pairs go through unchanged, which is valid
        // inside a YAML double-quoted scalar.
        foreach (var c in s)
            switch (c)
            {
                case '"': q.Append("\\\""); break;
                case '\\': q.Append("\\\\"); break;
                case '\n': q.Append("\\n"); break;
                case '\r': q.Append("\\r"); break;
                case '\t': q.Append("\\t"); break;
                default:
                    if (c < 32) q.Append($"\\u{(int)c:x4}");    // every other control: YAML's grammar
                    else q.Append(c);                           // owns these escapes, automergers do not
                    break;
            }
        return q.Append('"').ToString();
    }

    /// The facts, at the top of the file: the same identity the Pelvanex/1
    /// frontmatter carries, plus what a document reader wants first — its
    /// length and the languages spoken in it.
    public static string Frontmatter(Session s, TimeZoneInfo? zone = null)
    {
        // A meeting still running takes its start as its end, giving zero minutes.
        var ended = s.EndedAt ?? s.StartedAt;
        // Languages are deduplicated and sorted ordinally, so re-exporting the same meeting yields
        // byte-identical frontmatter.
        var languages = string.Join(", ", s.Lines.Select(l => l.SrcLang).Distinct()
                                         .OrderBy(x => x, StringComparer.Ordinal).Select(Quote));
        var notes = s.Notes is { IsEmpty: false } n
            ? (n.Final ? "final" : "draft") : "none";
        return string.Join('\n',
            "---",
            "pelvanex: 1",
            "id: " + Quote(s.Id),
            // Name(s), not s.Title: the SAME single source the file is stemmed from,
            // so the heading can never name a meeting the file does not carry.
            "title: " + Quote(Name(s)),
            "started: " + Quote(Time(s.StartedAt, zone)),
            "ended: " + Quote(Time(ended, zone)),
            $"minutes: {Math.Max(0, (long)Math.Floor((ended - s.StartedAt).TotalSeconds / 60))}",
            "languages: [" + languages + "]",
            "source: " + Quote(s.SourceFile == null ? "meeting" : "file"),
            "notes: " + Quote(notes),
            "tags: [\"pelvanex\"]",
            "---") + "\n";
    }

    /// The native folder's whole file: frontmatter, then the meeting itself
    /// — the organizer's document when there is one, the transcript
    /// alongside. Markdown is the authoring format:
    /// what leaves is a document that opens anywhere.
    public static string Document(Session s)
        => Frontmatter(s) + SessionStore.Markdown(s);

    static DateTimeOffset Local(DateTimeOffset at, TimeZoneInfo? zone)
        => TimeZoneInfo.ConvertTime(at, zone ?? TimeZoneInfo.Local);

    static string Time(DateTimeOffset at, TimeZoneInfo? zone)
        => Local(at, zone).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

    static readonly char[] Separators = { '\\', '/' };

    /// `path` is `root` or below it, case-insensitively — trailing slash
    /// tolerated. Path arithmetic is textual, never the filesystem's:
    /// the file the watcher clobbers may not exist yet when a settings
    /// change re-homes the folder under the refusals of `Protected`.
    public static bool Under(string path, string root)
    {
        // Separators are trimmed from both ends so "C:\A\" and "C:\A" compare equal.
        var p = path.TrimEnd(Separators);
        var r = root.TrimEnd(Separators);
        // An empty root, or one made only of separators, matches nothing; otherwise every path
        // would count as under it and `Protected` would refuse everything.
        if (r.Length == 0) return false;
        if (string.Equals(p, r, StringComparison.OrdinalIgnoreCase)) return true;
        // The character right after the root must be a separator, so "C:\Docs2" is not under
        // "C:\Docs" though it starts with it.
        return p.Length > r.Length && p.StartsWith(r, StringComparison.OrdinalIgnoreCase)
            && Separators.Contains(p[r.Length]);
    }

    /// The container a path sits in, or null when it has none — the
    /// volume's own root on Windows (`C:\`), `/` on POSIX.
    public static string? Parent(string path)
    {
        var p = path.TrimEnd(Separators);
        var cut = p.LastIndexOfAny(Separators);
        // A path with no separator, or whose only separator is the leading one (`/x` or `/`), has
        // no parent here; "/x" gives null rather than "/", so a POSIX top-level folder shows
        // alone.
        if (cut <= 0) return null;                      // `/` keeps the slash; OS roots are their own parent
        var up = p[..cut];
        // Cutting "C:\x" at its backslash leaves "C:", which names the drive's current directory,
        // not its root; the separator is put back so the parent reads "C:\".
        return up.EndsWith(':') ? up + p[cut] : up;     // `C:` is not a volume root; `C:\x` says back up to `C:\`
    }

    /// The last component, whichever separator it arrived with.
    public static string LastName(string path)
    {
        var p = path.TrimEnd(Separators);
        var cut = p.LastIndexOfAny(Separators);
        return cut < 0 ? p : p[(cut + 1)..];
    }

    /// `Up > Notes` — where the folder of meetings sits and what it is
    /// called, beside the full path a hover or select shows (the truth
    /// stays reachable, welcome and picker agree on what EMPTY means).
    public static string ShortPath(string folder, Func<string, string?>? name = null)
    {
        // A name is chosen in order: the injected lookup's non-empty answer, then the last
        // component, then the whole path, as for a root like "C:\" whose last component is empty.
        string Named(string p) => name?.Invoke(p) is { Length: > 0 } n ? n : LastName(p) is { Length: > 0 } l ? l : p;
        return Parent(folder) is { } parent ? Named(parent) + " › " + Named(folder) : Named(folder);
    }

    /// Obsidian's vault list from its own file (`%APPDATA%\obsidian\
    /// obsidian.json` — the real one is a hundred lines of its resources
    /// and clipboard): only vaults that still exist, most recently open
    /// first.
    public static List<string> ObsidianVaults(string json, Func<string, bool>? exists = null)
    {
        exists ??= Directory.Exists;
        try
        {
            // A missing or non-object "vaults" key yields no vaults instead of an exception.
            var vaults = System.Text.Json.Nodes.JsonNode.Parse(json)?["vaults"] as System.Text.Json.Nodes.JsonObject;
            if (vaults == null) return new();
            // Entries without a string path are skipped; a missing or non-numeric timestamp sorts
            // as 0, that is, last.
            return vaults.Select(v => (path: v.Value?["path"]?.GetValueKind() == System.Text.Json.JsonValueKind.String
                                             ? (string?)v.Value["path"] : null,
                                      ts: v.Value?["ts"]?.GetValueKind() == System.Text.Json.JsonValueKind.Number
                                             ? (double)v.Value["ts"]! : 0))
                .Where(v => v.path != null && exists(v.path!))
                .OrderByDescending(v => v.ts).Select(v => v.path!).ToList();
        }
        catch (Exception) { return new(); }
    }

    public static List<string> ObsidianVaults()
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                "obsidian", "obsidian.json");
        // Read errors are swallowed too, for example when the file is locked or deleted between
        // the existence check and the read.
        try { return File.Exists(file) ? ObsidianVaults(File.ReadAllText(file)) : new(); }
        catch (Exception) { return new(); }
    }

    /// The vault a folder sits in, if any (case-insensitively — Windows).
    public static string? Vault(string folder, IEnumerable<string>? vaults = null)
        => (vaults ?? ObsidianVaults()).FirstOrDefault(v => Under(folder, v));

    public static string DocumentsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Pelvanex");

    /// The most recently opened vault's own Pelvanex folder when Obsidian is
    /// installed, Documents otherwise.
    public static string DefaultFolder()
    {
        // The first entry is the most recently opened existing vault, because of the ordering in
        // `ObsidianVaults`.
        var vault = ObsidianVaults().FirstOrDefault();
        return vault == null ? DocumentsFolder : Path.Combine(vault, "Pelvanex");
    }

    /// The storage homes a write must never touch — every well-known folder
    /// that is somebody's data, whatever volume Windows moved it to.
    /// Resolved live — Windows can move a folder anywhere, and a path named
    /// here once is the hole.
    public static List<string> ProtectedRoots()
        => new[] { Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.MyPictures,
                   Environment.SpecialFolder.MyVideos, Environment.SpecialFolder.MyMusic,
                   Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Favorites,
                   Environment.SpecialFolder.CommonDocuments, Environment.SpecialFolder.CommonPictures,
                   Environment.SpecialFolder.CommonVideos, Environment.SpecialFolder.CommonMusic,
                   Environment.SpecialFolder.CommonDesktopDirectory }
            .Select(Environment.GetFolderPath).Where(p => p.Length > 0).Distinct().ToList();

    /// Under any of them? Under whose tree the Pelvanex folder grows is a
    /// match, deeper or as-is, different case included.
    public static bool Protected(string folder, IEnumerable<string>? roots = null)
        => (roots ?? ProtectedRoots()).Any(r => Under(folder, r));
}
