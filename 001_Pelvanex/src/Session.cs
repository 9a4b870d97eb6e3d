namespace Pelvanex;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// One AI guess of a voice's name with the reasoning behind it; keyed in Session by the voice index
/// as a string.
/// </summary>
public sealed class VoiceGuess
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("evidence")] public string Evidence { get; set; } = "";
}


/// One conversation as stored under the data directory, so a past meeting can be reopened in full.
public sealed class Session
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("startedAt")] public DateTimeOffset StartedAt { get; set; }
    [JsonPropertyName("endedAt")] public DateTimeOffset? EndedAt { get; set; }
    /// Rooms are open-air speech on the local mic with no remote side; optional so older session
    /// files parse unchanged.
    [JsonPropertyName("room")] public bool? Room { get; set; }
    /// AI-estimated speaker names for this conversation's voices, keyed by the voice track index.
    /// Optional so older session files — written before the field existed — parse unchanged.
    [JsonPropertyName("voiceNames")] public Dictionary<string, string>? VoiceNames { get; set; }
    /// The names' provenance alongside each name (names stay machine-estimates: bare strings).
    [JsonPropertyName("voiceGuesses")] public Dictionary<string, VoiceGuess>? VoiceGuesses { get; set; }
    [JsonPropertyName("lines")] public List<TranscriptLine> Lines { get; set; } = new();
    /// User renamed the title — treated as sticky. Optional, so older files parse unchanged.
    [JsonPropertyName("renamed")] public bool? Renamed { get; set; }
    /// The meeting notes generated for the session.
    [JsonPropertyName("notes")] public MeetingNotes? Notes { get; set; }
    /// The audio sidecar was present on disk when the catalog was written. Missing in older
    /// catalogs, which read as false.
    [JsonPropertyName("hasAudio")] public bool HasAudio { get; set; }
    /// Set on sessions made by importing a file; optional so older sessions read unchanged.
    [JsonPropertyName("importing")] public bool? Importing { get; set; }
    /// The file an imported session was made from.
    [JsonPropertyName("sourcePath")] public string? SourcePath { get; set; }
    [JsonPropertyName("sourceFile")] public string? SourceFile { get; set; }
    /// <summary>
    /// An open session, with EndedAt null, reports its duration up to the current moment, so the
    /// value changes between reads.
    /// </summary>
    [JsonIgnore] public TimeSpan Duration => (EndedAt ?? DateTimeOffset.Now) - StartedAt;

    /// Keys this build does not model, kept so that saving a session does not drop them
    /// (properties on the same keys take precedence).
    [JsonExtensionData] public Dictionary<string, JsonElement>? Unknown { get; set; }
}
