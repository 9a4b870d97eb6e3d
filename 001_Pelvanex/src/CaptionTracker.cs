/*
 * Gives each caption utterance an id, reports its text as it is recognised and when it is
 * committed, then translates committed text in the background using recent cues as context and
 * reports the result under the same id. The id counter, the id of the utterance in progress and
 * the history list are shared state guarded by one lock. Interim calls reuse one id until Final,
 * Heard or Cut clears it, and Close stops further events.
 */
namespace Pelvanex;

/// <summary>
/// Caption protocol: a stable id, mutable Source while it is still
/// recognised, a final Source when it is committed, and a translation
/// appended later once it arrives.
/// </summary>
public sealed class CaptionTracker
{
    public abstract record Event
    {
        public sealed record Source(int Id, string Text, bool Final) : Event;
        /// <summary>
        /// Text is null when both translation attempts fail, and empty when the translation only
        /// echoes the source.
        /// </summary>
        public sealed record Translation(int Id, string? Text) : Event;
    }

    /// <summary>Text plus up to six committed cues of context, oldest first.</summary>
    public delegate Task<string> Translate(string text,
        IReadOnlyList<IReadOnlyDictionary<string, string>> context);

    /// <summary>
    /// Context takes the last six cues, while history keeps up to twelve entries.
    /// </summary>
    public const int ContextLines = 6;

    private readonly object gate = new();
    private readonly Translate translator;
    private int seq;
    /// <summary>
    /// Id of the utterance still being recognised; null between utterances.
    /// </summary>
    private int? current;
    private readonly List<(int Id, string Source, string? Translation)> history = [];
    private bool closed;

    public CaptionTracker(Translate translate) => translator = translate;

    public event Action<Event>? Changed;
    public event Action<string>? Logged;

    public static TimeSpan RetryDelay { get; set; } = TimeSpan.FromMilliseconds(300);

    public void Interim(string text)
    {
        string source = text.Trim();
        Event? notice = null;
        lock (gate)
        {
            if (closed || source.Length == 0) return;
            // The first interim allocates an id and later interims reuse it.
            current ??= ++seq;
            notice = new Event.Source(current.Value, source, false);
        }
        if (notice is not null) Changed?.Invoke(notice);
    }

    public Task Final(string text)
    {
        string source = text.Trim();
        if (source.Length == 0) return Task.CompletedTask;
        int id;
        var context = new List<IReadOnlyDictionary<string, string>>();
        lock (gate)
        {
            if (closed) return Task.CompletedTask;
            // A Final with no preceding interim gets a fresh id.
            id = current ?? ++seq;
            current = null;
            // The snapshot is taken before this cue is added, so it holds only earlier cues, and
            // pending translations read as "".
            context = history.TakeLast(ContextLines)
                .Select(h => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>
                {
                    ["source"] = h.Source,
                    ["translation"] = h.Translation ?? "",
                }).ToList();
            history.Add((id, source, null));
            // If an entry is dropped before its translation lands, FindIndex returns -1 and only
            // the event is sent.
            if (history.Count > ContextLines * 2) history.RemoveAt(0);
        }
        Changed?.Invoke(new Event.Source(id, source, true));
        return Task.Run(async () =>
        {
            string? output = null;
            // Two attempts with a delay only after the first failure; if both fail, output stays
            // null.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (closed) return;
                try { output = (await translator(source, context)).Trim(); break; }
                catch (Exception e)
                {
                    Logged?.Invoke("caption translation failed: " + e.Message);
                    if (attempt == 0) await Task.Delay(RetryDelay);
                }
            }
            if (closed) return;
            // An echoed translation becomes "", so "Hello!" against "hello" yields "".
            if (output is not null && SameText(output, source)) output = "";
            lock (gate)
            {
                int index = history.FindIndex(h => h.Id == id);
                if (index >= 0)
                    history[index] = (id, source, string.IsNullOrEmpty(output) ? null : output);
            }
            Changed?.Invoke(new Event.Translation(id, output));
        });
    }

    public void Heard(string text, string translation)
    {
        string source = text.Trim();
        string output = translation.Trim();
        int id;
        lock (gate)
        {
            if (closed || source.Length == 0) return;
            id = current ?? ++seq;
            current = null;
            if (SameText(output, source)) output = "";
            history.Add((id, source, output.Length == 0 ? null : output));
            if (history.Count > ContextLines * 2) history.RemoveAt(0);
        }
        Changed?.Invoke(new Event.Source(id, source, true));
        Changed?.Invoke(new Event.Translation(id, output));
    }

    public void Cut()
    {
        // The next Interim then starts a new id.
        lock (gate) current = null;
    }

    public void Close()
    {
        lock (gate) closed = true;
    }

    public static bool SameText(string a, string b)
    {
        static string Norm(string s) =>
            new(s.ToLowerInvariant().Where(c => !char.IsWhiteSpace(c) && !char.IsPunctuation(c)).ToArray());
        string left = Norm(a);
        return left.Length > 0 && left == Norm(b);
    }
}
