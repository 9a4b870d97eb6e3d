using System.Globalization;

namespace Pelvanex;

/// <summary>
/// Display numbers and names for the other voices in a meeting, and notes rewritten in
/// terms of those names.
/// </summary>
public static class SpeakerLabels
{
    /// <summary>
    /// Whether voices are labelled. On by default.
    /// </summary>
    public static bool Voices { get; set; } = true;

    /// <summary>Substantive remarks a voice must make before it gets a number.</summary>
    public const int ShownAfter = 5;

    /// <summary>Display number to name for each numbered voice: the name the person gave, else a
    /// guess. Nothing when there are neither names nor guesses.</summary>
    public static Dictionary<int, string> Names(Session s)
    {
        var names = new Dictionary<int, string>();
        // Without given names or guesses there is nothing to show, so the voice numbering is never
        // computed.
        if (s.VoiceNames == null && s.VoiceGuesses == null) return names;
        foreach (var (id, n) in VoiceNumbers(s.Lines))
        {
            // Names and guesses are keyed by the voice id as invariant-culture text, so this key
            // must match how those tables were written.
            var key = id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A name the person gave always applies before a guess is looked at:
            // a number they named is theirs.
            if (s.VoiceNames?.TryGetValue(key, out var given) == true)
            {
                // They deleted what they typed: the voice goes unnamed, and no guess
                // takes its place.
                if (given.Length > 0) names[n] = given;
                // An empty given name still skips the guess: the person's choice to leave it blank
                // wins.
                continue;
            }
            if (s.VoiceGuesses?.TryGetValue(key, out var g) != true) continue;
            names[n] = g.Name;
        }
        return names;
    }

    /// <summary>Rewrite a note in terms of the names. "说话人 1" in prose is how a machine
    /// writes; a name is how a person writes. The title and the terms are left as they are.</summary>
    public static MeetingNotes Named(MeetingNotes notes, IReadOnlyDictionary<int, string> names)
    {
        if (names.Count == 0) return notes;
        string Relabel(string text)
        {
            // Text that mentions neither label form is returned as is, skipping every replace.
            if (!text.Contains("说话人") && !text.Contains("Speaker")) return text;
            // Highest number first, so "说话人 1" never takes the head off "说话人 10".
            foreach (var (n, name) in names.OrderByDescending(kv => kv.Key))
                foreach (var label in new[] { $"说话人 {n}", $"说话人{n}", $"Speaker {n}" })
                    text = text.Replace(label, name);
            return text;
        }
        // Each note item is copied, never edited in place, so the caller's notes keep their
        // machine labels.
        NoteItem Item(NoteItem i) => new()
        {
            Text = Relabel(i.Text),
            Owner = i.Owner is { } o ? Relabel(o) : null,
            Support = i.Support,
            T = i.T,
        };
        NoteTopic Topic(NoteTopic t) => new()
        {
            Start = t.Start, Title = Relabel(t.Title), Summary = Relabel(t.Summary),
            Points = t.Points.Select(Relabel).ToList(), PointTimes = t.PointTimes, Fishbone = t.Fishbone,
        };
        return new MeetingNotes
        {
            Summary = Relabel(notes.Summary), Title = notes.Title,
            Covered = notes.Covered, Final = notes.Final, UpdatedAt = notes.UpdatedAt,
            Terms = notes.Terms,  // terms are not about voices: they survive the labels untouched
            Topics = notes.Topics.Select(Topic).ToList(),
            Conclusions = notes.Conclusions.Select(Item).ToList(),
            Todos = notes.Todos.Select(Item).ToList(),
        };
    }

    /// <summary>Three words or more, or four CJK characters or more. Roughly; exactness is past
    /// what a displayed name deserves.</summary>
    public static bool Substantive(string text)
    {
        // A word counts only if it holds a letter, so "42" or "--" add nothing; "ok sure fine"
        // makes three and passes.
        int words = text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)
                        .Count(w => w.Any(char.IsLetter));
        if (words >= 3) return true;
        // Unified CJK, extension A, Hangul syllables and kana are counted per character, since
        // such text has no spaces to split on.
        int cjk = text.Count(c => c is >= '一' and <= '鿿' or >= '㐀' and <= '䶿'
                                  or >= '가' and <= '힣' or >= '぀' and <= 'ヿ');
        return cjk >= 4;
    }

    /// <summary>Voice id to its display number, or nothing at all.
    /// A voice gets a number once it has made <see cref="ShownAfter"/> substantive remarks; numbers
    /// 1, 2, 3 … follow the order in which voices reached that point. Fewer than two such voices
    /// shows no numbers at all.</summary>
    public static Dictionary<int, int> VoiceNumbers(IReadOnlyList<TranscriptLine> lines)
    {
        var words = new Dictionary<int, int>();   // how much each voice has actually said
        var first = new Dictionary<int, int>();   // when it crossed the line
        for (int i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            // Only lines from the other side that carry a voice id are counted; local speech never
            // gets a number.
            if (l.Speaker != "them" || l.Voice is not { } v) continue;
            if (!Substantive(l.Src)) continue;    // grunts count for nothing
            words[v] = words.GetValueOrDefault(v) + 1;
            // The index is recorded once, at exactly the fifth substantive remark, so later
            // remarks never move a voice's place in the order.
            if (words[v] == ShownAfter) first[v] = i;
        }
        // One numbered voice alone would be "Speaker 1" with nobody to tell apart, so fewer than
        // two shows nothing.
        if (first.Count < 2) return new();
        // Earliest crossing gets 1: voices crossing at lines 40 and 12 become 2 and 1.
        return first.OrderBy(kv => kv.Value).Select((kv, n) => (kv.Key, n + 1))
                    .ToDictionary(x => x.Item1, x => x.Item2);
    }

    /// <summary>Line id to display number, for the lines spoken by numbered voices.</summary>
    public static Dictionary<string, int> Numbers(IReadOnlyList<TranscriptLine> lines)
    {
        var numberOf = VoiceNumbers(lines);
        var map = new Dictionary<string, int>();
        foreach (var l in lines)
            if (l.Speaker == "them" && l.Voice is { } v && numberOf.TryGetValue(v, out int n))
                map[l.Id] = n;
        return map;
    }

}
