namespace Pelvanex;

/// <summary>A finished utterance: the samples and where it began on the source's timeline.</summary>
/// <remarks>
/// The index is the order on the wire, and the only order a caller can rely on: it counts from one in the
/// order segments are emitted. <see cref="Start"/> is in seconds from the first sample fed, to the millisecond.
/// </remarks>
public sealed record Segment(int Index, double Start, short[] Samples)
{
    /// <summary>
    /// Length in seconds at 16kHz; 8000 samples give 0.5.
    /// </summary>
    public double Seconds => Samples.Length / (double)Segmenter.Rate;
}

/// <summary>Cuts a continuous 16kHz mono stream into the utterances worth sending.</summary>
/// <remarks>
/// Pure — samples in, <see cref="Segment"/> out through <see cref="Emitted"/> — so it can be tested without
/// any audio hardware.
/// <para>
/// Given a <see cref="VoiceGate"/>, the gate's adaptive threshold decides per frame what is voiced; without
/// one, the fixed <see cref="Threshold"/> and a vote over 10ms spans decide.
/// </para>
/// </remarks>
public sealed class Segmenter
{
    public const int Rate = Audio.Rate;
    const    int Frame  = 480;    // 30ms — the onset vote below is counted in these
    const    int Step10 = Rate / 100;
    const    int Onset  = 3;      // consecutive voiced 10ms spans before a frame is judged speech
    const    double PreRoll = 0.15;
    const    double Tail    = 0.15;   // appended past the line the cutter drew
    const    double CutWindow = 2.0;  // how far back an over-long utterance looks for its quietest frame

    /// <summary>The level a 10ms span must reach to count as voiced when no gate is given.</summary>
    public static double Threshold = 0.01;

    /// <summary>How long a pause must be before the utterance ends, and where one ends early instead.</summary>
    public static double Pause     = 0.6;
    public static double MaxLength = 8.0;

    /// <summary>How much voiced time an utterance needs to be kept, and — for what may be a single short
    /// word — how much time it must spend above a quarter of the line.</summary>
    public static double MinSpeech = 0.25;
    public static double MinWord   = 0.2;

    /// <summary>A ringing line sits at a near-identical level frame after frame: when the 90th percentile of
    /// the frame levels stays under this multiple of the 10th, the run reads as steady rather than voice.</summary>
    public static double Steady = 2.0;

    /// <summary>A steady run must also lack dips: its median stays under this multiple of its 10th percentile.</summary>
    public static double Dips = 2.5;

    /// <summary>The longest loud span, in seconds, that is judged as a possible single word.</summary>
    public static double Short = 2.0;

    /// <summary>How far a word's loud 10ms spans must rise above its quiet ones (10 dB).</summary>
    public static double Swell = Math.Pow(10, 0.5);

    /// <summary>How far below its peak a word's edges are taken from (30 dB).</summary>
    public static double Fade = Math.Pow(10, 1.5);

    /// <summary>The zero-crossing rate per sample under which a loud frame counts as voiced.</summary>
    public static double Voiced = 0.15;

    /// <summary>The share of its energy an utterance must keep above the high-pass; less is rumble.</summary>
    public static double Above = 0.25;

    // one-pole high-pass, corner at 100Hz for 16kHz
    private static readonly double HighPass = 0.9622139466743286;

    private double hx;
    private double hy;
    private double? lead;
    private long consumed;
    private double currentStart;
    private int quietFrames;
    private int loudFrames;
    private int index;
    private int sounding;
    private bool carried;
    /// <summary>
    /// Volatile because Gate may be swapped from another thread; Step reads it once per frame.
    /// </summary>
    private volatile VoiceGate? gate;

    private readonly List<short>  pending = [];
    private readonly List<short>  current = [];
    private readonly List<double> levels  = [];
    private readonly List<double> highs   = [];
    private readonly List<bool>   speech  = [];
    private readonly Queue<(short[] Frame, double Level, double High)> before = new();
    private readonly Queue<double> idle = new();
    /// <summary>
    /// The line a frame was judged against is kept so Close judges the whole utterance by the same
    /// level.
    /// </summary>
    private double line = Threshold;

    public Segmenter(VoiceGate? gate = null)
    {
        this.gate = gate;
    }

    public VoiceGate? Gate
    {
        get => gate;
        set => gate = value;
    }

    /// <summary>The level the last frame was judged against.</summary>
    public double Line => line;

    public event Action<Segment>? Emitted;

    public void Feed(ReadOnlySpan<short> samples)
    {
        foreach (var s in samples) pending.Add(s);

        // Only whole 480-sample frames are stepped; the remainder waits in pending for the next
        // Feed.
        var whole = pending.Count / Frame * Frame;
        for (var at = 0; at < whole; at += Frame) Step(pending.GetRange(at, Frame).ToArray());
        pending.RemoveRange(0, whole);
    }

    public void Flush()
    {
        // Trailing quiet frames are dropped and 2400 samples of tail restored; Close clamps this
        // to what was captured.
        if (current.Count > 0) Close(current.Count - quietFrames * Frame + (int)(Tail * Rate));
    }

    static double Rms(short[] frame)
    {
        double sum = 0;
        foreach (var s in frame) sum += (double)s * s;
        return Math.Sqrt(sum / frame.Length) / 32768.0;
    }

    bool IsSpeech(short[] frame, double level, VoiceGate? voiceGate)
    {
        if (voiceGate is not null)
        {
            var voiced = voiceGate.Voiced(level, Frame / (double)Rate);
            // With a gate, sounding counts in Onset steps so a following frame without a gate does
            // not need to rebuild the run.
            sounding = voiced ? sounding + Onset : 0;
            carried  = false;
            return voiced;
        }

        var heard   = false;
        // If the run began in the previous frame, the onset here started earlier and pre-roll
        // keeps one more frame.
        var running = sounding > 0;   // a run of voiced spans carried over from the last frame
        for (var at = 0; at < frame.Length; at += Step10)
        {
            var end = Math.Min(frame.Length, at + Step10);
            double sum = 0;
            for (var i = at; i < end; i++) sum += (double)frame[i] * frame[i];

            if (Math.Sqrt(sum / (end - at)) / 32768.0 >= line)
            {
                // Three consecutive 10ms spans at or above the line, possibly spanning frames,
                // make the frame speech.
                if (++sounding >= Onset && !heard)
                {
                    heard   = true;
                    carried = running;
                }
            }
            else
            {
                sounding = 0;
                running  = false;
            }
        }
        return heard;
    }

    void Step(short[] frame)
    {
        var level     = Rms(frame);
        var high      = High(frame);
        var voiceGate = gate;
        // The gate's threshold is read fresh each frame; without a gate the static Threshold
        // applies.
        line = voiceGate?.Threshold ?? Threshold;
        var voiced = IsSpeech(frame, level, voiceGate);
        var at     = consumed / (double)Rate;
        consumed += frame.Length;

        if (current.Count == 0)
        {
            if (!voiced)
            {
                idle.Enqueue(level);
                while (idle.Count > (int)(Pause * Rate / Frame)) idle.Dequeue();
                before.Enqueue((frame, level, high));
                while (before.Count > PreRoll * Rate / Frame + 1) before.Dequeue();
                return;
            }

            // the pre-roll keeps one frame more when the onset began in the frame before
            while (before.Count > PreRoll * Rate / Frame + (carried ? 1 : 0)) before.Dequeue();

            // Start moves back by the pre-roll length; five frames move it 0.15s earlier.
            currentStart = at - before.Count * Frame / (double)Rate;
            lead = idle.Count > 0 ? idle.Min() : null;
            idle.Clear();

            foreach (var (f, l, h) in before)
            {
                current.AddRange(f);
                levels.Add(l);
                highs.Add(h);
                // Pre-roll frames are marked not speech so they never count toward loudFrames or
                // carry an utterance on.
                speech.Add(false);
            }
            before.Clear();
            quietFrames = 0;
            loudFrames  = 0;
        }

        current.AddRange(frame);
        levels.Add(level);
        highs.Add(high);
        speech.Add(voiced);

        if (voiced)
        {
            quietFrames = 0;
            loudFrames++;
        }
        else
        {
            quietFrames++;
        }

        // Twenty quiet 30ms frames (0.6s) end the utterance.
        if (quietFrames * Frame >= Pause * Rate)
        {
            Close(current.Count - quietFrames * Frame + (int)(Tail * Rate));
            return;
        }

        if (current.Count >= MaxLength * Rate)
        {
            // too long: cut at the quietest frame of the last stretch
            var cut = Math.Max(1, levels.Count - (int)(CutWindow * Rate / Frame));
            for (var i = cut; i < levels.Count; i++)
                if (levels[i] < levels[cut]) cut = i;
            // Cutting at the quietest frame of the last two seconds; frames after it carry over if
            // they hold speech.
            Close(cut * Frame);
        }
    }

    /// <summary>Whether the loud part of a run of frame levels is near-constant — a ringing line rather
    /// than a voice.</summary>
    internal static bool IsSteady(IEnumerable<double> frameLevels, double? gate = null)
    {
        var all       = frameLevels.ToList();
        var threshold = gate ?? Threshold;
        var first     = all.FindIndex(l => l >= threshold);
        var last      = all.FindLastIndex(l => l >= threshold);
        // Needs two or more loud frames; a single loud frame or none is never steady.
        if (first < 0 || last <= first) return false;

        var span    = all.GetRange(first, last - first + 1);
        var floored = span.Select(l => Math.Max(l, threshold)).Order().ToList();
        // Flooring at the threshold makes quiet gaps read as the threshold, so only the loud
        // part's spread counts.
        if (floored[(int)(0.9 * (floored.Count - 1))] >= Steady * floored[(int)(0.1 * (floored.Count - 1))]) return false;

        var deep = span.Select(l => Math.Max(l, threshold / 8)).Order().ToList();
        // A deeper floor of an eighth of the threshold lets real dips show; a median over 2.5
        // times the 10th percentile means dips.
        return deep[(int)(0.5 * (deep.Count - 1))] < Dips * deep[(int)(0.1 * (deep.Count - 1))];
    }

    /// <summary>Whether the utterance is a single short word: a brief loud span with quiet on both sides,
    /// whose 10ms levels swell well above their quiet ones, and which is voiced.</summary>
    internal bool IsWord(List<double> frameLevels, double gate)
    {
        var first = frameLevels.FindIndex(l => l >= gate);
        var last  = frameLevels.FindLastIndex(l => l >= gate);
        // Loud spans over two seconds (about 66 frames) are not judged as single words.
        if (first < 0 || (last - first + 1) * Frame > Short * Rate) return false;

        var quiet = gate / 4;
        // Quiet before and after is required: the idle minimum and the post-word minimum must sit
        // under a quarter of the gate.
        if (lead is not { } leading || leading > quiet
            || last + 1 >= frameLevels.Count || frameLevels.Skip(last + 1).Min() > quiet) return false;

        var spans = new List<double>();
        for (var at = 0; at + Step10 <= current.Count; at += Step10)
        {
            double sum = 0;
            for (var i = at; i < at + Step10; i++) sum += (double)current[i] * current[i];
            spans.Add(Math.Sqrt(sum / Step10) / 32768.0);
        }

        // Edges are taken 30dB below the peak, but never above the quiet level.
        var rise   = Math.Min(quiet, spans.Max() / Fade);
        var from   = spans.FindIndex(l => l >= rise);
        var until  = spans.FindLastIndex(l => l >= rise);
        var sorted = spans.GetRange(from, until - from + 1).Select(l => Math.Max(l, gate / 8)).Order().ToList();
        // At least index 2 is used so one or two silent spans cannot fake a large swell.
        var low    = Math.Max(2, (int)(0.05 * (sorted.Count - 1)));

        return low < sorted.Count
            && sorted[(int)(0.9 * (sorted.Count - 1))] >= Swell * sorted[low]
            && IsVoiced(frameLevels);
    }

    /// <summary>At least two of the loudest frames cross zero rarely enough to be voiced.</summary>
    bool IsVoiced(List<double> frameLevels)
    {
        // Frames within 3dB of the 90th percentile level count as the loudest.
        var loud         = frameLevels.Order().ElementAt((int)(0.9 * (frameLevels.Count - 1))) / Math.Sqrt(2);
        var voicedFrames = 0;

        for (var f = 0; f < frameLevels.Count; f++)
        {
            if (frameLevels[f] < loud) continue;

            var start     = f * Frame;
            var end       = Math.Min(current.Count, start + Frame);
            var crossings = 0;
            for (var i = start + 1; i < end; i++)
                if (current[i] >= 0 != current[i - 1] >= 0) crossings++;

            if (crossings < Voiced * (end - start - 1)) voicedFrames++;
        }

        return voicedFrames >= 2;
    }

    /// <summary>The RMS of the frame after the high-pass, the filter's state carried from frame to frame.</summary>
    double High(short[] frame)
    {
        var a = HighPass;
        double x = hx, y = hy, sum = 0;

        foreach (var s in frame)
        {
            double v = s;
            // One-pole high-pass; state carries across frames so frame edges add no clicks.
            y = a * (y + v - x);
            x = v;
            sum += y * y;
        }

        hx = x;
        hy = y;
        return frame.Length != 0 ? Math.Sqrt(sum / frame.Length) / 32768.0 : 0;
    }

    /// <summary>Whether the loud frames carry too little energy above the high-pass to be speech.</summary>
    internal static bool IsRumble(List<double> frameLevels, List<double> frameHighs, double gate)
    {
        double all = 0, high = 0;
        for (var i = 0; i < frameLevels.Count && i < frameHighs.Count; i++)
        {
            if (frameLevels[i] < gate) continue;
            all  += frameLevels[i] * frameLevels[i];
            high += frameHighs[i] * frameHighs[i];
        }
        return high < Above * all;
    }

    void Close(int end)
    {
        // Clamped because Flush and pause cuts add tail that may run past what was captured.
        end = Math.Clamp(end, 0, current.Count);

        var samples    = current.GetRange(0, end).ToArray();
        var restAudio  = current.GetRange(end, current.Count - end);
        var restLevels = levels.GetRange(end / Frame, levels.Count - end / Frame);
        var restHighs  = highs.GetRange(end / Frame, highs.Count - end / Frame);
        var restSpeech = speech.GetRange(end / Frame, speech.Count - end / Frame);
        var start      = currentStart;
        var kept       = levels.GetRange(0, Math.Min(levels.Count, end / Frame));

        // A word is judged on time above a quarter of the line; longer speech needs 0.25s voiced
        // and must not be steady; both must not be rumble.
        var keep = (IsWord(levels, line)
                ? kept.Count(l => l >= line / 4) * Frame >= MinWord * Rate
                : loudFrames * Frame >= MinSpeech * Rate && !IsSteady(kept, line))
            && !IsRumble(kept, highs.GetRange(0, kept.Count), line);

        current.Clear();
        levels.Clear();
        highs.Clear();
        speech.Clear();
        quietFrames = 0;
        loudFrames  = 0;

        // The index rises only for kept segments, so emitted indexes have no gaps.
        if (keep && Emitted is { } emitted)
            emitted(new Segment(++index, Math.Round(start, 3), samples));

        if (restSpeech.Contains(true))
        {
            // speech past the cut starts the next utterance
            currentStart = start + end / (double)Rate;
            // A carried-over start has no idle stretch before it, so it can never pass the word
            // test.
            lead = null;
            current.AddRange(restAudio);
            levels.AddRange(restLevels);
            highs.AddRange(restHighs);
            speech.AddRange(restSpeech);

            var trailing = 0;
            for (var i = speech.Count - 1; i >= 0 && !speech[i]; i--) trailing++;
            // Rebuilding the counters from the carried frames keeps pause and length checks
            // consistent.
            quietFrames = trailing;
            loudFrames  = speech.Count(v => v);
        }
    }
}
