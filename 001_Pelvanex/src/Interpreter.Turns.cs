using System.Text;

namespace Pelvanex;

/// <summary>Turns, lines, the microphone feeds, and the live turn's words.</summary>
public sealed partial class Interpreter
{
    /// <summary>A finished line: who spoke, what was heard, its translation (null when none).</summary>
    public sealed record Line(
        string Speaker, string Src, string? Dst, string SrcLang, string DstLang, DateTimeOffset StartedAt,
        string? Key);

    /// <summary>The line being assembled for one direction.</summary>
    private sealed class Turn
    {
        /// <summary>When the line's first words arrived: what the finished line is dated.</summary>
        public DateTimeOffset? StartedAt;

        /// <summary>
        /// A turn with only whitespace counts as empty and is dropped without clearing the live
        /// words.
        /// </summary>
        public bool IsEmpty => Src.ToString().Trim().Length == 0 && Dst.ToString().Trim().Length == 0;

        /// <summary>A line that is only noise never prints.</summary>
        public bool Noise => HeardNoise.Is(Src.ToString().Trim() is { Length: > 0 } s ? s : Dst.ToString());

        public StringBuilder Src { get; } = new();

        public StringBuilder Dst { get; } = new();
    }

    /// <summary>
    ///     Gate and a tail on one microphone's read: 16 kHz samples are cut into 100 ms chunks, and a
    ///     chunk is kept while sound above the gate was heard within the quiet tail.
    ///     <see cref="Heard" /> and <see cref="Loud" /> count the chunks seen and the chunks over the gate.
    /// </summary>
    public sealed class Feed
    {
        private readonly List<float> pending = new();
        private double quietFor = double.PositiveInfinity;

        public int Heard { get; private set; }
        public int Loud { get; private set; }

        public float Gate { get; init; } = 0.004f;

        /// <summary>Seconds to keep sending after the gate closes.</summary>
        public double QuietTail { get; init; } = 2;

        public void Reset()
        {
            pending.Clear();
            quietFor = double.PositiveInfinity;
            Heard = Loud = 0;
        }

        public List<(float[] Samples, bool Loud)> Push(ReadOnlySpan<short> pcm)
        {
            foreach (short s in pcm)
                pending.Add(s / 32768f);

            var chunks = new List<(float[] Samples, bool Loud)>();
            // 1600 samples is 100 ms at 16 kHz; a remainder under that waits for the next push.
            while (pending.Count >= LiveProtocol.ChunkSamples)
            {
                float[] chunk = pending.GetRange(0, LiveProtocol.ChunkSamples).ToArray();
                pending.RemoveRange(0, LiveProtocol.ChunkSamples);
                bool loud = Pcm.Rms(chunk) >= Gate;
                Heard++;
                if (loud)
                    Loud++;
                // A loud chunk resets the quiet clock; with a 2 s tail, 20 quiet chunks in a row
                // still send and the 21st is dropped. Before any sound the clock is infinite, so
                // leading silence is never sent.
                quietFor = loud ? 0 : quietFor + chunk.Length / (double)LiveProtocol.CaptureRate;
                if (quietFor <= QuietTail)
                    chunks.Add((chunk, loud));
            }

            return chunks;
        }
    }

    /// <summary>Their voice, 16 kHz PCM, into their leg.</summary>
    public void HearThem(short[] pcm)
    {
        Post(() =>
        {
            foreach ((float[] samples, _) in themFeed.Push(pcm))
            {
                ThemLevel = Pcm.MeterLevel(samples);
                them?.Push(samples);
            }
        });
    }

    /// <summary>My microphone, 16 kHz PCM, into my leg; sent as silence while muted, not held, or
    ///     while the echo guard is busy.</summary>
    public void HearMe(short[] pcm)
    {
        Post(() =>
        {
            foreach ((float[] samples, _) in meFeed.Push(pcm))
            {
                bool silenced = MicMuted || (TalkHeld is { } held && !held()) || Echo?.Busy == true;
                MeLevel = silenced ? 0 : Pcm.MeterLevel(samples);
                // Silence keeps the same length, so the leg's audio timing stays continuous while
                // silenced.
                me?.Push(silenced ? new float[samples.Length] : samples);
            }
        });
    }

    private void Transcript(GeminiLiveLeg.Direction leg, GeminiLiveLeg.TextKind kind, string text)
    {
        DateTimeOffset now = Now();
        lastPiece[leg] = now;
        Turn turn = leg == GeminiLiveLeg.Direction.RemoteToUser ? themTurn : meTurn;
        // The first piece dates the line; later pieces leave it as is.
        turn.StartedAt ??= now;
        (kind == GeminiLiveLeg.TextKind.Source ? turn.Src : turn.Dst).Append(text);
        (string, string) live = turn.Noise
            ? ("", "")
            : (turn.Src.ToString().Trim(), turn.Dst.ToString().Trim());
        if (leg == GeminiLiveLeg.Direction.RemoteToUser)
            LiveThem = live;
        else
            LiveMe = live;
        Words?.Invoke();
        Emit();
    }

    /// <summary>Finishes every turn whose last words came <see cref="IdleFinalize" /> or more ago.</summary>
    public void FinalizeIdle(DateTimeOffset now)
    {
        foreach ((GeminiLiveLeg.Direction leg, DateTimeOffset last) in lastPiece.ToList())
        {
            if (now - last >= IdleFinalize)
                FlushTurn(leg);
        }
    }

    private void FlushTurn(GeminiLiveLeg.Direction leg)
    {
        Options? options = Current;
        if (options is null)
            return;
        bool theirs = leg == GeminiLiveLeg.Direction.RemoteToUser;
        Turn turn = theirs ? themTurn : meTurn;
        // The turn is swapped out first, so text arriving during the Lined handlers starts a new
        // turn.
        lastPiece.Remove(leg);
        if (theirs)
            themTurn = new();
        else
            meTurn = new();
        if (turn.IsEmpty)
            return;

        if (theirs)
            LiveThem = ("", "");
        else
            LiveMe = ("", "");

        if (turn.Noise)
        {
            Log.Debug("interpreter: " + (theirs ? "their" : "my") + " line was only noise, left out");
            Emit();
            return;
        }

        var (src, dst, srcLang, dstLang) = Recorded(turn.Src.ToString().Trim(), turn.Dst.ToString().Trim(),
            theirs ? options.TheirLanguage : options.MyLanguage,
            theirs ? options.MyLanguage : options.TheirLanguage);
        Lined?.Invoke(new Line(theirs ? "them" : "me", src, dst, srcLang, dstLang, turn.StartedAt ?? Now(), null));
        Emit();
    }

    /// <summary>
    ///     A line as recorded: punctuation per language, no translation when there is none. A line
    ///     with words but no translation is labelled as the target language.
    /// </summary>
    public static (string Src, string? Dst, string SrcLang, string DstLang) Recorded(
        string src, string dst, string from, string to)
    {
        // Words with no translation are labelled as the target language, e.g. from "en" to "zh"
        // with dst empty gives srcLang "zh".
        string srcLang = dst.Length == 0 && src.Length > 0 ? to : from;
        return (HeardText.FullWidthPunctuation(src, srcLang),
            dst.Length == 0 ? null : HeardText.FullWidthPunctuation(dst, to), srcLang, to);
    }
}
