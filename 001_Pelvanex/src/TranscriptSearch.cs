using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelvanex;

/// <summary>The same term list the note filter uses — everything the query
/// literally contains, plus the note names it hits — drives all three
/// surfaces: which lines show, which words light up, and how far gaps shrink.
/// Deriving them at three call sites let them drift; one list can't.</summary>
public static class TranscriptSearch
{
    const StringComparison Fold = StringComparison.OrdinalIgnoreCase;

    public static List<string> Terms(string query, IEnumerable<NoteTerm> notes)
    {
        var q = query.Trim();
        // A blank query yields no terms, and with no terms the list form of Matches returns no
        // lines.
        if (q.Length == 0) return new List<string>();
        var output = new List<string> { q };
        // A null notes sequence is treated as no notes, so the result is just the trimmed query.
        foreach (var n in notes ?? Array.Empty<NoteTerm>())
        {
            var family = new[] { n.Name }.Concat(n.Heard).ToList();
            // A note joins when any of its names contains the query or the query contains it, in
            // either case. For example, query "ann" pulls in a note named "Anna" with all the
            // names it was heard as.
            if (family.Any(f => f.Length > 0 && (f.Contains(q, Fold) || q.Contains(f, Fold))))
                output.AddRange(family.Where(f => f.Length > 0 && !output.Contains(f)).Distinct());
        }
        return output;
    }

    public static bool Matches(TranscriptLine l, IReadOnlyList<string> terms)
        => terms.Any(t => l.Src.Contains(t, Fold) || (l.Dst?.Contains(t, Fold) ?? false));

    /// <summary>
    /// An empty term list answers with no ids at all, not every line.
    /// </summary>
    public static List<string> Matches(IEnumerable<TranscriptLine> lines, IReadOnlyList<string> terms)
        => terms.Count == 0 ? new List<string>()
            : lines.Where(l => Matches(l, terms)).Select(l => l.Id).ToList();

    /// Character ranges covered by the matches. Overlapping terms merge in a
    /// mask so a name inside a typed term never produces two nested spans.
    /// Offsets are indices into the string as .NET stores it.
    public static List<(int At, int Len)> Spans(string text, IReadOnlyList<string> terms)
    {
        var hit = new bool[text.Length];
        foreach (var term in terms)
        {
            if (term.Length == 0) continue;
            var i = 0;
            while (i < text.Length)
            {
                var at = text.IndexOf(term, i, Fold);
                if (at < 0) break;
                // Marking a mask instead of emitting spans directly lets overlapping and adjacent
                // hits collapse into one range. For example, "Anna" and "Ann" in "Annabel" give
                // the single span (0, 4).
                for (var k = at; k < at + term.Length && k < hit.Length; k++) hit[k] = true;
                // The search restarts after the whole term, so repeated hits of one term never
                // overlap each other. Overlaps between different terms are still caught because
                // each term scans the full text.
                i = at + Math.Max(1, term.Length);
            }
        }
        var output = new List<(int, int)>();
        // The outer i++ runs after the inner loop has already stepped past the run, which skips
        // the unmarked character that ended it.
        for (var i = 0; i < hit.Length; i++)
        {
            if (!hit[i]) continue;
            var start = i;
            while (i < hit.Length && hit[i]) i++;
            output.Add((start, i - start));
        }
        return output;
    }
}
