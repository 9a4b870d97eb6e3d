/*
 * Defines the JSON shape of a shared session: a header with title, start time, duration and
 * language pair, an optional notes part, and the transcript lines. ShareProjection.Doc fills these
 * types and ShareProjection.Encode serialises them, and the wire names come from the
 * JsonPropertyName attributes, so renaming a C# property leaves the JSON unchanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelvanex;

/// The canonical share document the viewer reads.
public sealed class ShareDoc
{
    /// <summary>
    /// ShareProjection.Doc never sets this, so every document it builds carries 1.
    /// </summary>
    [JsonPropertyName("v")] public int V { get; set; } = 1;
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("startedAt")] public string StartedAt { get; set; } = "";
    /// <summary>
    /// Whole seconds, rounded half away from zero and clamped to at least 0 by ShareProjection.Doc.
    /// </summary>
    [JsonPropertyName("duration")] public int Duration { get; set; }
    /// <summary>
    /// Either empty or two base language codes, source then target, as ShareProjection.Languages
    /// returns them.
    /// </summary>
    [JsonPropertyName("langs")] public List<string> Langs { get; set; } = new();
    [JsonPropertyName("notes")] public NotesPart? Notes { get; set; }
    [JsonPropertyName("lines")] public List<Line> Lines { get; set; } = new();

    public sealed class Line
    {
        [JsonPropertyName("t")] public double T { get; set; }
        [JsonPropertyName("who")] public string Who { get; set; } = "";
        /// <summary>
        /// ShareProjection sets true only on the sharer's own lines and null on everyone else's.
        /// </summary>
        [JsonPropertyName("me")] public bool? Me { get; set; }
        [JsonPropertyName("src")] public string Src { get; set; } = "";
        /// <summary>
        /// Null when the line has no translation or the translation equals Src.
        /// </summary>
        [JsonPropertyName("dst")] public string? Dst { get; set; }
    }

    public sealed class Topic
    {
        [JsonPropertyName("start")] public double Start { get; set; }
        [JsonPropertyName("title")] public string Title { get; set; } = "";
        [JsonPropertyName("summary")] public string Summary { get; set; } = "";
        [JsonPropertyName("points")] public List<string> Points { get; set; } = new();
    }

    public sealed class Item
    {
        [JsonPropertyName("text")] public string Text { get; set; } = "";
        [JsonPropertyName("owner")] public string? Owner { get; set; }
        [JsonPropertyName("t")] public double? T { get; set; }
    }

    public sealed class Term
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("note")] public string Note { get; set; } = "";
    }

    public sealed class NotesPart
    {
        [JsonPropertyName("summary")] public string Summary { get; set; } = "";
        [JsonPropertyName("topics")] public List<Topic> Topics { get; set; } = new();
        [JsonPropertyName("conclusions")] public List<Item> Conclusions { get; set; } = new();
        [JsonPropertyName("todos")] public List<Item> Todos { get; set; } = new();
        [JsonPropertyName("terms")] public List<Term> Terms { get; set; } = new();
    }
}
