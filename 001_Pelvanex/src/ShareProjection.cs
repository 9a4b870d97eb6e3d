/*
 * Turns a Session into a ShareDoc and then into compact JSON. Doc labels speakers through
 * SpeakerLabels, copies transcript lines only for the full scope, copies notes only when they are
 * non-empty, and strips owners and terms unless names are shared. Languages picks the header
 * language pair, and Round trims every time value to one decimal.
 */
using System.Globalization;
using System.Text.Json;

namespace Pelvanex;

/// Builds the share document from a Session: `startedAt` is the UTC ISO-8601 Z form, `t` values are rounded to one decimal,
/// and the labels follow the speaker rules.
public static class ShareProjection
{
    private const int MaxTitle = 200;

    /// The name of a share's scope.
    public static string Name(this ShareScope s) => s == ShareScope.Notes ? "notes" : "full";

    public static ShareDoc Doc(Session s, ShareScope scope, bool names) {
        // Maps each line id to a speaker number, and is left empty when voice numbering is off.
        var numbers = SpeakerLabels.Voices ? SpeakerLabels.Numbers(s.Lines) : new Dictionary<string, int>();
        var nameMap = names ? SpeakerLabels.Names(s) : new Dictionary<int, string>();

        // The sharer always gets the sharer label. Any other line whose id has a number gets that
        // number's name when names are shared, otherwise the numbered speaker label. Lines without
        // a number fall back to the generic other-party label.
        string all(TranscriptLine l) {
            if (l.Speaker == "me") return Strings.L("分享者");
            return numbers.TryGetValue(l.Id, out var n) ? nameMap.GetValueOrDefault(n) ?? Strings.LF("说话人 %lld", n) : Strings.L("对方");
        }

        // Owners are dropped unless names are shared, while Conclusions below drop them in every
        // case.
        ShareDoc.Item tidy(NoteItem c) => new() { Text = c.Text, Owner = names ? c.Owner : null, T = c.T.HasValue ? Round(c.T.Value) : null };

        var lines = new List<ShareDoc.Line>();
        // The notes scope leaves Lines as an empty list, and lines with empty Src are skipped.
        if (scope == ShareScope.Full)
            foreach (var l in s.Lines)
                if (l.Src.Length > 0) {
                    var dst = string.IsNullOrEmpty(l.Dst) || l.Dst == l.Src ? null : l.Dst;
                    lines.Add(new ShareDoc.Line { T = Round(l.T), Who = all(l), Me = l.Speaker == "me" ? true : null, Src = l.Src, Dst = dst });
                }

        ShareDoc.NotesPart? notes = null;
        // Null or empty notes leave Notes null. When names are shared, the names in the notes are
        // first replaced through nameMap.
        if (s.Notes is { IsEmpty: false } source) {
            var n = names ? SpeakerLabels.Named(source, nameMap) : source;
            notes = new ShareDoc.NotesPart {
                Summary = n.Summary,
                Topics = n.Topics.Select(t => new ShareDoc.Topic { Start = Round(t.Start), Title = t.Title, Summary = t.Summary, Points = t.Points.ToList() }).ToList(),
                Conclusions = n.Conclusions.Select(c => new ShareDoc.Item { Text = c.Text, T = c.T.HasValue ? Round(c.T.Value) : null }).ToList(),
                Todos = n.Todos.Select(tidy).ToList(),
                Terms = names ? n.Terms.Select(t => new ShareDoc.Term { Name = t.Name, Note = t.Note }).ToList() : new()
            };
        }

        // Cut to the first 200 characters.
        var title = SessionStore.DisplayTitle(s);
        return new ShareDoc {
            Title = title.Length > MaxTitle ? title[..MaxTitle] : title,
            StartedAt = s.StartedAt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            Duration = Math.Max(0, (int)Math.Round(s.Duration.TotalSeconds, MidpointRounding.AwayFromZero)),
            Langs = Languages(s.Lines),
            Notes = notes,
            Lines = lines
        };
    }

    /// [src, dst] of the most common translated pair among the other side's lines, empty if there are none.
    public static List<string> Languages(IReadOnlyList<TranscriptLine> lines) {
        var count = new Dictionary<string, int>();
        var first = new Dictionary<string, int>();
        for (var i = 0; i < lines.Count; i++) {
            var l = lines[i];
            if (string.IsNullOrEmpty(l.Dst) || l.Speaker == "me") continue;
            // Regional parts are dropped, so "en-US" to "zh-Hans" becomes the key "en>zh".
            var key = Base(l.SrcLang) + ">" + Base(l.DstLang);
            count[key] = count.GetValueOrDefault(key) + 1;
            first.TryAdd(key, i);
        }

        // Ties on count go to the pair seen first. If en>zh first appears at index 1 and ja>zh at
        // index 4, each three times, the result is ["en", "zh"].
        return count.Count == 0 ? new() : count.Keys.OrderByDescending(k => count[k]).ThenBy(k => first[k]).First().Split('>').ToList();
    }

    private static string Base(string code) => code.Split('-')[0].ToLowerInvariant();
    /// <summary>
    /// 12.25 becomes 122.5, rounds to 123 and returns 12.3.
    /// </summary>
    private static double Round(double t) => Math.Round(t * 10, MidpointRounding.AwayFromZero) / 10;

    public static string Encode(ShareDoc d) => JsonSerializer.Serialize(d, Json.Compact);

}
