using System.Threading.Channels;

namespace Pelvanex;

/// <summary>
///     The translator itself: two live legs and the conversation held between them. Their leg
///     carries the remote voice into my language, my leg carries my voice into theirs.
///     \note Every mutation runs on a single worker task, so the legs, the turns, and the captions
///     never race. Leg callbacks (and anything from the microphone) marshal onto it.
/// </summary>
public sealed partial class Interpreter
{
    /// <summary>Asks the relay for a translation session covering the given number of legs.</summary>
    public delegate Task<RelayClient.TranslationPlan> Mint(
        string userLanguage, string remoteLanguage, int billableLegs, CancellationToken ct);

    /// <summary>One caption segment through the transcriber the plan named.</summary>
    public delegate Task<RelayClient.CaptionTranscription?> TranscribeSegment(
        RelayClient.TranslationPlan.Transcriber transcriber, byte[] wav, string target, string? hint,
        CancellationToken ct);

    /// <summary>
    ///     A turn whose last words came this long ago is finished and recorded.
    /// </summary>
    public static readonly TimeSpan IdleFinalize = TimeSpan.FromSeconds(2.5);

    /// <summary>Flop the first N connections, for debug harnesses.</summary>
    public int DebugFailConnects { get; set; }
}

/// <summary>The translator itself: two live legs and the conversation held
///     between them, one worker task per interpreter.</summary>
public sealed partial class Interpreter
{
    /// <summary>Every function measures elapsed time from this seam; tests override it.</summary>
    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.Now;

    /// <summary>Every Interpreter delay goes through this seam; tests substitute instant delays.</summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = Task.Delay;

    public enum Phase
    {
        Idle,
        Connecting,
        Live,
        Reconnecting,
        Failed,
    }

    private readonly Mint mint;
    private readonly Func<double, Task> reportUsage;
    private readonly Func<GeminiLiveLeg.Plan, ILiveLeg> makeLeg;

    private readonly Feed themFeed = new();
    /// <summary>
    /// My microphone gets a higher gate and a one-second tail, so room noise and pauses are cut
    /// sooner than on their feed, which keeps the defaults (0.004 gate, two-second tail).
    /// </summary>
    private readonly Feed meFeed = new() { Gate = 0.01f, QuietTail = 1 };
    /// <summary>
    /// Keyed by direction, holds when each open turn last got words; FinalizeIdle scans it, and
    /// FlushTurn removes the entry so a flushed turn is not flushed again.
    /// </summary>
    private readonly Dictionary<GeminiLiveLeg.Direction, DateTimeOffset> lastPiece = new();
    /// <summary>
    /// Caption ids recorded without a translation; a late translation for one of these is sent
    /// through LineTranslated exactly once, then the id is dropped.
    /// </summary>
    private readonly HashSet<int> captionPending = new();

    private ILiveLeg? them;
    private ILiveLeg? me;
    private CancellationTokenSource? life;
    private DateTimeOffset? segmentStart;
    /// <summary>
    /// Minutes of connections already closed and reported; the open connection's minutes are added
    /// by BilledMinutes until ReportSegment folds them in.
    /// </summary>
    private double reportedMinutes;
    private int reconnects;
    private Timer? idleTimer;
    private CaptionTracker? captions;
    /// <summary>
    /// Set when the relay disables Ming; it is cleared only by Start, so restarts within one call
    /// keep Ming off.
    /// </summary>
    private bool mingOff;
    /// <summary>
    /// The caption line now showing: its tracker id, text, when it began, and whether it was
    /// already recorded with its translation.
    /// </summary>
    private (int Id, string Text, DateTimeOffset StartedAt, bool Recorded)? captionLive;
    private TranscribeSegment? transcribeSegment;
    private Func<string, IReadOnlyList<IReadOnlyDictionary<string, string>>, string,
        Task<string>>? captionTranslator;
    private Turn themTurn = new();
    private Turn meTurn = new();

    public Interpreter(
        Mint mint,
        Func<double, Task> reportUsage,
        Func<GeminiLiveLeg.Plan, ILiveLeg>? makeLeg = null)
    {
        this.mint = mint;
        this.reportUsage = reportUsage;
        // Tests pass their own factory; without one, each plan becomes a live Gemini leg.
        this.makeLeg = makeLeg ?? (p => new GeminiLiveLeg(p));
        // The constructor starts the single worker that drains the queue; every later Post lands
        // on it, so it must run before any leg or microphone callback can arrive.
        _ = Task.Run(Worker);
    }

    /// <summary>An interpreter that mints, bills, captions and transcribes through one relay.</summary>
    public static Interpreter For(RelayClient relay)
    {
        // Caption translations run with no cancellation token, so one already under way finishes
        // even after Stop; late results for unknown ids are dropped by Caption.
        return new Interpreter(
                (u, r, legs, ct) => relay.CreateTranslationSession(u, r, legs, ct),
                relay.ReportUsage)
            .WithCaptions((text, context, target) =>
                relay.TranslateCaption(text, target, context, CancellationToken.None))
            .WithTranscriber((t, wav, target, hint, ct) =>
                relay.TranscribeCaption(t.Path, wav, target, hint, null, ct));
    }

    /// <summary>
    /// Every property below is written only on the worker; reads from other threads may see a value
    /// one step old.
    /// </summary>
    public Phase State { get; private set; } = Phase.Idle;
    public string? Failure { get; private set; }
    public Options? Current { get; private set; }
    public (string Src, string Dst) LiveThem { get; private set; } = ("", "");
    public (string Src, string Dst) LiveMe { get; private set; } = ("", "");

    // LEVELS, for the window's own bars: their level as heard, mine as sent (0 while silenced).
    public float ThemLevel { get; private set; }
    /// <summary>
    /// Meter level of the last chunk sent on my leg; zero while silenced, so the bar shows what the
    /// far side gets.
    /// </summary>
    public float MeLevel { get; private set; }

    /// <summary>Mute: while true, my leg is sent silence. Stop clears it.</summary>
    public bool MicMuted { get; set; }

    /// <summary>Read per outgoing frame: hold-to-talk in force while this says false. Null = hands-free,
    ///     which is what any door lacking a knob means.</summary>
    public Func<bool>? TalkHeld { get; set; }

    /// <summary>Told how much of their voice was played; while it is busy my microphone is sent
    ///     silence. Null = no guard.</summary>
    public EchoGuard? Echo { get; set; }

    // COUNTERS, for the debug harness to report as one line (a drop is a leg lost while Live).
    public int Drops { get; private set; }
    /// <summary>
    /// Counts relay mints for this call; Start resets it with Drops.
    /// </summary>
    public int Mints { get; private set; }

    /// <summary>
    ///     Minutes owed this call so far: completed connections plus the one now open,
    ///     doubled while my leg speaks too.
    /// </summary>
    public double BilledMinutes =>
        (reportedMinutes + ((segmentStart is { } t ? (Now() - t).TotalMinutes : 0) )) *
        (Current?.Speak == true ? 2 : 1);

    /// <summary>True while anything is live or on the way back; start/stop come from outside.</summary>
    public bool IsRunning => State is not (Phase.Idle or Phase.Failed);

    /// <summary>
    /// Raised on the worker after each state change; handlers run on the worker's thread and hold
    /// up the queue while they run.
    /// </summary>
    public event Action? Changed;
    /// <summary>
    /// One finished line, raised once per turn or caption; noise-only lines never raise it.
    /// </summary>
    public event Action<Line>? Lined;

    /// <summary>A caption line's translation landed after its source line was recorded; keyed by
    ///     <see cref="CaptionKey" />.</summary>
    public event Action<string, string>? LineTranslated;

    /// <summary>The live turn's words moved (either leg, or the captions).</summary>
    public event Action? Words;

    /// <summary>Their translated audio, decoded. Fires on the leg's thread.</summary>
    public event Action<float[]>? ThemAudio;

    /// <summary>My translated audio, decoded. Fires on the leg's thread.</summary>
    public event Action<float[]>? MeAudio;
}
