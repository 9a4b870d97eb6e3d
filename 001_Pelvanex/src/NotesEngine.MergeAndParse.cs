/*
 * Builds the request that merges the per-part notes of a long meeting, and turns the model's JSON
 * reply into a MeetingNotes. Parse maps each evidence id Ln to times[n-1], so times must hold the
 * transcript lines' times in line order. A topic's start, a point's time, a branch's time and an
 * item's T all come from the earliest line it cites. Fields that are missing, empty or of another
 * JSON type read as empty and drop their entry rather than failing the parse.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pelvanex;

public sealed partial class NotesEngine
{
    /// <summary>the request that merges the parts' notes, their topics left out, into the notes for the whole meeting;
    /// the parts' topics are kept as they are</summary>
    public static string MergePrompt(IReadOnlyList<string> parts, IReadOnlyList<TranscriptLine> lines, string language, bool voices)
    {
        var sb = "You keep notes for a meeting that has just ended. It was long, so each part was noted on its own; below are those notes, in time order (JSON; evidence ids are transcript lines, L1 the first). Merge them into the notes for the whole meeting.\n" +
            "Write the notes in " + language + ". Return JSON only.\n\n";
        // Parts are numbered from 1 and appended in the order given, which the request calls time
        // order.
        for (var i = 0; i < parts.Count; i++) sb += $"Part {i + 1} of {parts.Count}:\n{parts[i]}\n\n";
        // The duration is the last line's time minus the first's, e.g. 0 and 5400 give
        // Clock(5400); with no lines both the duration and the empty-topics instruction are left
        // out.
        if (lines.Count > 0) sb += "This meeting ran " + Languages.Clock(lines[^1].T - lines[0].T) + ". Return \"topics\": []: the parts' topics are kept as they are. Name and summarise the whole meeting, every part of it; keep each conclusion, to-do and term once, with the evidence ids it had (joined when you merge two).\n\n";
        // With why false, Format asks for at most MaxTopics topics in total.
        return sb + Format(language, voices, final: true, why: false);
    }

    /// <summary>the model's compact JSON as a MeetingNotes, absent on unusable output</summary>
    public static MeetingNotes? Parse(string raw, IReadOnlyList<double> times, double startedAt)
    {
        // The reply may wrap the JSON in other text, so only the span from the first '{' to the
        // last '}' is parsed.
        var from = raw.IndexOf('{'); var to = raw.LastIndexOf('}');
        if (from < 0 || to <= from) return null;
        JsonObject root;
        // A top-level array or scalar is handled like malformed JSON.
        try { root = JsonNode.Parse(raw[from..(to + 1)]) as JsonObject ?? throw new JsonException(); }
        catch (JsonException) { return null; }
        var notes = new MeetingNotes { Summary = Text(root["summary"]) };
        // Quote marks of several scripts are stripped from both ends; a title left empty becomes
        // null.
        var meetingTitle = Text(root["title"]).Trim('"', '“', '”', '「', '」', '《', '》');
        notes.Title = meetingTitle.Length == 0 ? null : meetingTitle;
        // every evidence id that names one transcript line; ranges and ids outside the transcript are dropped
        HashSet<int> Cited(JsonNode? v)
        {
            var ids = new HashSet<int>();
            if (v is not JsonArray pt) return ids;
            // Leading non-digits are skipped, so "L12" reads as 12, while "L3-L5" leaves "3-L5",
            // which fails to parse and is dropped; ids count from 1, so n must lie in
            // 1..times.Count.
            foreach (var node in pt)
                if (int.TryParse(new string(Text(node).SkipWhile(c => !char.IsDigit(c)).ToArray()), out var n)
                    && n >= 1 && n <= times.Count) ids.Add(n);
            return ids;
        }
        // Repeated ids count once, since Cited returns a set.
        int Support(JsonNode? v) => Cited(v).Count;
        // Example: evidence ["L7", "L3"] gives times[2], the third line's time.
        double? FirstCite(JsonNode? v) { var ids = Cited(v); return ids.Count == 0 ? null : times[ids.Min() - 1]; }
        // A branch's own "t" is used only when none of its evidence ids is valid.
        FishboneBranch Branch(JsonObject br) => new()
        {
            Label = Text(br["label"]), Detail = Text(br["detail"]),
            T = FirstCite(br["evidence"]) ?? Num(br["t"]), Support = Support(br["evidence"])
        };
        foreach (var t in Objects(root["topics"]))
        {
            var title = Text(t["title"]);
            if (title.Length == 0) continue;
            Fishbone? fishbone = null;
            if (t["fishbone"] is JsonObject fb)
            {
                var branches = Objects(fb["branches"]).Select(Branch).Where(br => br.Label.Length > 0).ToList();
                // A fishbone left with fewer than two labelled branches is dropped.
                if (branches.Count >= 2) fishbone = new() { Question = Text(fb["question"]), Branches = branches };
            }
            var points = new List<string>(); var pointTimes = new List<double?>();
            if (t["points"] is JsonArray pts)
                foreach (var p in pts)
                {
                    // A point may be an object with text and evidence or a bare string; a bare
                    // string gets no time.
                    var x = p is JsonObject o ? Text(o["text"]) : Text(p);
                    if (x.Length == 0) continue;
                    // pointTimes stays aligned index for index with points.
                    points.Add(x); pointTimes.Add(p is JsonObject o2 ? FirstCite(o2["evidence"]) : null);
                }
            // a topic starts at the earliest line it or its points cite; the start it gives is the fallback when it cites none
            var cites = new[] { FirstCite(t["evidence"]) }.Concat(pointTimes).Where(x => x.HasValue).Select(x => x!.Value).ToList();
            var start = cites.Count > 0 ? cites.Min() : (Num(t["start"]) ?? startedAt);
            // A start past the last transcript line is clamped to it: a start of 900 with the last
            // line at 840 becomes 840.
            if (times.Count > 0 && start > times[^1]) start = times[^1];
            notes.Topics.Add(new()
            {
                Start = start, Title = title, Summary = Text(t["summary"]),
                Points = points, Fishbone = fishbone, PointTimes = pointTimes.Any(x => x.HasValue) ? pointTimes : null
            });
        }
        notes.Conclusions = Items("conclusions"); notes.Todos = Items("todos");
        List<NoteItem> Items(string key) => [.. Objects(root[key]).Select(i => new NoteItem
        {
            Text = Text(i["text"]), Owner = Text(i["owner"]) is { Length: > 0 } o ? o : null, Support = Support(i["evidence"]),
            T = FirstCite(i["evidence"])
        }).Where(i => i.Text.Length > 0)];
        // Heard keeps only non-empty forms that differ from the term's name.
        notes.Terms = [.. Objects(root["terms"])
            .Select(t => new NoteTerm { Name = Text(t["name"]), Note = Text(t["note"]), Heard = t["heard"] is JsonArray h ? [.. h.Select(Text).Where(x => x.Length > 0 && x != Text(t["name"]))] : [] })
            .Where(t => t.Name.Length > 0)];
        // at most 20 terms, the most useful first by NoteTerm.Ordered
        if (notes.Terms.Count > 20)
            notes.Terms = [.. NoteTerm.Ordered(notes.Terms).Take(20)];
        // A result whose IsEmpty is true is returned as null, the same as unusable JSON.
        return notes.IsEmpty ? null : notes;

        // Only JSON strings count as text; numbers, objects and null read as empty.
        static string Text(JsonNode? v) => v is JsonValue val && val.TryGetValue<string>(out var s) ? s.Trim() : "";
        // Accepts a JSON number or a string parsed in the invariant culture; anything else is
        // null.
        static double? Num(JsonNode? v) => v is JsonValue val && val.TryGetValue<double>(out var d) ? d
            : v is JsonValue vs && vs.TryGetValue<string>(out var s) && double.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;
        // Array elements that are not objects are skipped, and a non-array yields nothing.
        static IEnumerable<JsonObject> Objects(JsonNode? v) => v is JsonArray a ? a.OfType<JsonObject>() : [];
    }
}
