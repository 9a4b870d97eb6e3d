namespace Pelvanex;

using System.Text.Json.Serialization;

/// One line of a conversation's transcript, as stored in its session file.
public sealed class TranscriptLine
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    /// <summary>
    /// Any other string is stored as given; nothing here checks it.
    /// </summary>
    [JsonPropertyName("speaker")] public string Speaker { get; set; } = "them"; // "me" | "them" | "both"
    [JsonPropertyName("src")] public string Src { get; set; } = "";
    [JsonPropertyName("srcLang")] public string SrcLang { get; set; } = "";
    [JsonPropertyName("dst")] public string? Dst { get; set; }
    [JsonPropertyName("dstLang")] public string DstLang { get; set; } = "";
    /// <summary>
    /// Seconds from the start of the conversation, as with the other note times.
    /// </summary>
    [JsonPropertyName("t")] public double T { get; set; }
    [JsonPropertyName("via")] public string? Via { get; set; }
    /// The speaker's voice track index within the session. Null when it is not known — real
    /// indices start at 0, so null is simply "not known", never a speaker of its own.
    [JsonPropertyName("voice")] public int? Voice { get; set; }

    // A shallow copy: every field is a value or an immutable string.
    public TranscriptLine Copy() => (TranscriptLine)MemberwiseClone();
}
