namespace Pelvanex;

/// <summary>Writes PCM samples to an audio file.</summary>
public interface IAudioWriter
{
    /// <summary>
    /// Samples are 16-bit signed PCM.
    /// </summary>
    void Write(ReadOnlySpan<short> pcm);

    /// <summary>Finish the file.</summary>
    void Close();
}

/// <summary>
/// Audio files: opening a writer for a new recording, and rewrapping an existing one.
/// </summary>
public interface IAudioFiles
{
    IAudioWriter Open(string path);

    /// <summary>
    /// Until, when given, is a time bound on what is rewrapped; null puts no bound. The result
    /// tells whether it succeeded.
    /// </summary>
    bool Rewrap(string from, string to, double? until);
}

/// <summary>A source of captured audio samples.</summary>
public interface IAudioSource
{
    /// <summary>
    /// Each event hands over a fresh block of captured samples.
    /// </summary>
    event Action<short[]>? Samples;
    /// <summary>
    /// The text says why capture ended.
    /// </summary>
    event Action<string>? Ended;

    void Start();
    void Stop();
}

/// <summary>
/// A live model session: audio in; transcripts, captions and audio out.
/// </summary>
public interface ILiveLeg
{
    GeminiLiveLeg.Plan Settings { get; }
    bool WantsAudio { get; set; }

    /// <summary>
    /// The flag tells whether this text is the last of its piece.
    /// </summary>
    event Action<GeminiLiveLeg.TextKind, string, bool>? Transcript;
    event Action<bool, string>? Caption;
    event Action<float[]>? Audio;
    event Action? TurnComplete;
    event Action<string>? Lost;

    Task Connect(CancellationToken ct = default);
    /// <summary>
    /// Samples go in as floats here, though capture gives shorts.
    /// </summary>
    void Push(ReadOnlySpan<float> samples);
    void Close();
}

/// <summary>
/// The model that writes meeting notes.
/// </summary>
public interface INotesModel
{
    /// <summary>Whether the model can take a request now.</summary>
    bool Ready { get; }
    /// <summary>Chat with the model and return its reply, giving up after the timeout.</summary>
    Task<string> Chat(string system, string user, int maxTokens, TimeSpan timeout);
}

/// <summary>
/// Turns a snippet of samples into a voiceprint, or null.
/// </summary>
public interface IVoiceprint
{
    /// <summary>
    /// Null when the snippet gives no voiceprint, as when it is too short.
    /// </summary>
    float[]? Embed(short[] samples);
}

/// <summary>What a share includes: everything, or the notes only.</summary>
public enum ShareScope { Full, Notes }
