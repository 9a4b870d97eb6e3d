namespace Pelvanex;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

/// Structured meeting notes: terms (canonical names with the variants heard), a top-down outline
/// with per-point times, a summary, and the decided conclusions / to-dos. `covered` marks how much
/// of the transcript the notes cover; `final` marks notes generated at meeting end.
public sealed class MeetingNotes
{
    [JsonPropertyName("updatedAt")] public DateTimeOffset? UpdatedAt { get; set; }
    /// <summary>
    /// A count of transcript lines, compared against Lines to tell whether the notes lag behind.
    /// </summary>
    [JsonPropertyName("covered")] public int Covered { get; set; }
    [JsonPropertyName("final")] public bool Final { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("summary")] public string Summary { get; set; } = "";
    [JsonPropertyName("topics")] public List<NoteTopic> Topics { get; set; } = new();
    [JsonPropertyName("conclusions")] public List<NoteItem> Conclusions { get; set; } = new();
    [JsonPropertyName("todos")] public List<NoteItem> Todos { get; set; } = new();
    [JsonPropertyName("terms")] public List<NoteTerm> Terms { get; set; } = new();

    /// Neither a summary nor a single topic (extraction can fail wholesale).
    [JsonIgnore] public bool IsEmpty => Summary.Length == 0 && Topics.Count == 0;
}

public sealed class NoteTopic
{
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("start")] public double Start { get; set; }
    /// <summary>
    /// Parallel to Points by index and may be shorter; PointTime guards the length.
    /// </summary>
    [JsonPropertyName("pointTimes")] public List<double?>? PointTimes { get; set; }
    [JsonPropertyName("points")] public List<string> Points { get; set; } = new();
    [JsonPropertyName("summary")] public string Summary { get; set; } = "";
    /// The argument map for the topic's key question, present only on topics that have one.
    [JsonPropertyName("fishbone")] public Fishbone? Fishbone { get; set; }

    /// Point i's transcript time; null for unanchored points — and for every note recorded
    /// before per-point times.
    public double? PointTime(int i) => PointTimes is { } ts && i < ts.Count ? ts[i] : null;
}

/// An Ishikawa diagram in words: a key question and the causes that led to its answer.
public sealed class Fishbone
{
    /// The conversation's key question — not a topic title, but the one thing the discussion
    /// resolved the answer to.
    [JsonPropertyName("question")] public string Question { get; set; } = "";
    [JsonPropertyName("branches")] public List<FishboneBranch> Branches { get; set; } = new();
}

public sealed class FishboneBranch
{
    /// A short label for the cause: "值得做", "现在?", "钱".
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    /// What happened there, with the reasoning.
    [JsonPropertyName("detail")] public string Detail { get; set; } = "";
    /// Where in the conversation this step happened, seconds from its start.
    /// Null for notes recorded before branches carried times.
    [JsonPropertyName("t")] public double? T { get; set; }
    /// <summary>
    /// As on NoteItem: how many extraction runs produced this branch.
    /// </summary>
    [JsonPropertyName("support")] public int Support { get; set; }
}

public sealed class NoteItem
{
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    [JsonPropertyName("owner")] public string? Owner { get; set; }
    [JsonPropertyName("t")] public double? T { get; set; }
    /// Ensemble support: how many extraction runs produced this outcome; used to rank/filter to-dos.
    [JsonPropertyName("support")] public int Support { get; set; }
}

public sealed class NoteTerm
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("heard")] public List<string> Heard { get; set; } = new();
    [JsonPropertyName("note")] public string Note { get; set; } = "";

    /// Terms with heard variants first, the rest after, each group in its original order.
    public static List<NoteTerm> Ordered(IEnumerable<NoteTerm> terms)
    {
        var list = terms.ToList();
        // Both passes come from one materialised list, so a one-shot sequence is enumerated only
        // once.
        return list.Where(t => t.Heard.Count > 0).Concat(list.Where(t => t.Heard.Count == 0)).ToList();
    }
}
