using System.Threading.Channels;

namespace Pelvanex;

/// <summary>
/// A caption-only leg. Folded audio is cut into sentences by the
/// <see cref="Segmenter"/>. Each finished sentence is sent as WAV to a
/// transcriber, and every caption heard raises <see cref="Heard"/>.
/// <para>Nothing is spoken back. The events for speech, transcript
/// text and turns are never raised.</para>
/// <para><see cref="Push"/> converts samples and feeds the segmenter
/// under a lock. A single loop sends the queued sentences one at a
/// time.</para>
/// <para>A rate limit gets one retry after <see cref="RateLimitWait"/>.
/// Any other failure drops the sentence and counts it.</para>
/// </summary>
public sealed class MingCaptionLeg : ILiveLeg
{
    /// <summary>How many sentences may wait to be sent.</summary>
    public const int MaxQueued = 6;

    /// <summary>Sends one WAV sentence and returns its caption.</summary>
    public delegate Task<RelayClient.CaptionTranscription> Transcribe(byte[] wav, CancellationToken ct);

    private readonly Transcribe transcribe;
    private readonly Channel<Segment> queue;
    private readonly Segmenter segmenter = new();
    private readonly object gate = new();

    private int segments;
    private int sent;
    private int silent;
    private int dropped;
    private int busy;
    private int ended;
    private volatile bool closed;

    /// <summary>The plan this leg was started with. Its model is
    /// logged on connect.</summary>
    public GeminiLiveLeg.Plan Settings { get; }

    /// <summary>Always false: this leg sends no speech back.</summary>
    public bool WantsAudio { get => false; set { } }

    /// <summary>Never raised.</summary>
    public event Action<GeminiLiveLeg.TextKind, string, bool>? Transcript { add { } remove { } }

    /// <summary>Never raised.</summary>
    public event Action<bool, string>? Caption { add { } remove { } }

    /// <summary>Never raised: nothing is sent back.</summary>
    public event Action<float[]>? Audio { add { } remove { } }

    /// <summary>Never raised.</summary>
    public event Action? TurnComplete { add { } remove { } }

    /// <summary>The link is gone for good, with why (raised at most
    /// once, and not for a cancelled call)</summary>
    public event Action<string>? Lost;

    /// <summary>A caption, naming its model and the wire time it
    /// took</summary>
    public event Action<RelayClient.CaptionTranscription>? Heard;

    /// <summary>The relay says the transcriber is not enabled for
    /// this account any more.</summary>
    public event Action? Disabled;

    // Counters, exposed for the log and the tests.
    public int Segments => segments;
    public int Sent => sent;
    public int Silent => silent;
    public int Dropped => dropped;

    /// <summary>True when no sentence is queued or on the wire.</summary>
    public bool Idle => System.Threading.Volatile.Read(in busy) == 0;

    /// <summary>How the wait before the one retry is taken. Tests can
    /// replace it.</summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = Task.Delay;

    /// <summary>How long to wait before retrying a rate-limited
    /// sentence.</summary>
    public static readonly TimeSpan RateLimitWait = TimeSpan.FromSeconds(1);

    /// <summary>How long one request is given before it is dropped.</summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

    /// <summary>Cancelled by <see cref="Close"/>. Stops the send loop.</summary>
    private readonly CancellationTokenSource life = new();

    public MingCaptionLeg(GeminiLiveLeg.Plan settings, Transcribe transcribe)
    {
        Settings = settings;
        this.transcribe = transcribe;

        // Bounded: when the queue is full, the oldest sentence is
        // dropped and counted.
        queue = Channel.CreateBounded<Segment>(new BoundedChannelOptions(MaxQueued)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        }, evicted => { Interlocked.Increment(ref dropped); Interlocked.Decrement(ref busy); Log.Debug($"ming: segment {evicted.Index} dropped, queue full"); });

        // busy counts every sentence emitted until it leaves the pipeline. The loop's finally
        // decrements it after sending, and the drop callback decrements it on eviction. The branch
        // below decrements it when the write is refused, so Idle returns to true.
        segmenter.Emitted += s =>
        {
            Interlocked.Increment(ref segments);
            Interlocked.Increment(ref busy);

            // Sentences are only emitted from Push and Flush, both
            // under the same gate, so the queue has one writer at a
            // time.
            if (!queue.Writer.TryWrite(s))
            {
                // TryWrite with DropOldest fails only once the writer is completed by Close. The
                // sentence is then never sent, so it must not stay counted as busy.
                Interlocked.Decrement(ref busy);
            }
        };
    }

    public Task Connect(CancellationToken ct = default)
    {
        // Nothing to connect to: start the loop that sends each
        // sentence as it is queued.
        Log.Debug("ming: captions on " + Settings.Model);
        // The loop runs detached with its own token. Only Close stops it, never the caller's
        // token.
        _ = Task.Run(RunAsync, CancellationToken.None);
        return Task.CompletedTask;
    }

    /// <summary>ILiveLeg: float audio from the tap, converted here.</summary>
    public void Push(ReadOnlySpan<float> samples)
    {
        if (closed) return;
        // Conversion happens outside the lock so the gate is held only while the segmenter is fed.
        short[] converted = new short[samples.Length];
        for (int i = 0; i < samples.Length; i++)
        {
            // Full scale maps to 16-bit PCM. For example, 1.0 gives 32768, which is clamped to
            // 32767, and -1.0 gives -32768. The cast drops the fraction toward zero.
            converted[i] = (short)Math.Clamp(samples[i] * 32768f, -32768, 32767);
        }

        lock (gate)
        {
            segmenter.Feed(converted);
        }
    }

    /// <summary>Ends the sentence in progress, even if it is still
    /// short.</summary>
    public void Flush()
    {
        if (closed) return;
        lock (gate)
        {
            segmenter.Flush();
        }
    }

    /// <summary>Idempotent: the first call stops the loop and completes
    /// the queue, the second returns at once.</summary>
    public void Close()
    {
        // closed is set before the cancel, so the OperationCanceledException filters in the loop
        // and in SendAsync see it as a close rather than a failure.
        if (closed) return;
        closed = true;
        life.Cancel();
        // Completing the writer lets ReadAllAsync finish, and it makes any later Emitted write
        // fail.
        queue.Writer.TryComplete();
    }

    private async Task RunAsync()
    {
        CancellationToken ct = life.Token;
        try
        {
            await foreach (Segment segment in queue.Reader.ReadAllAsync(ct))
            {
                try
                {
                    // A false return ends the loop for good. Sentences still queued stay there
                    // unsent.
                    if (!await SendAsync(segment, ct)) return;
                }
                finally
                {
                    // This runs whether the send succeeded, failed or ended the loop, so each
                    // dequeued sentence is released from busy exactly once.
                    Interlocked.Decrement(ref busy);
                }
            }
        }
        catch (OperationCanceledException) when (closed)
        {
        }
    }

    /// <summary>Returns false when the leg is closed or the link is
    /// gone, which ends the loop.</summary>
    private async Task<bool> SendAsync(Segment segment, CancellationToken ct)
    {
        byte[] wav = Wav.Bytes(segment.Samples);

        // Only one retry, and only on a rate limit, which is the
        // relay saying slow down rather than no.
        for (int attempt = 0; ; attempt++)
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(RequestTimeout);
            try
            {
                // Each attempt gets its own 20 s limit linked to the leg's life. A timeout is not
                // a close, so it lands in the general catch below and drops the sentence.
                RelayClient.CaptionTranscription reply = await transcribe(wav, timeout.Token);
                Interlocked.Increment(ref sent);
                // A reply that arrives after Close is counted as sent but raises no event.
                if (closed) return false;
                if (reply.Heard)
                {
                    Heard?.Invoke(reply);
                }
                else
                {
                    Interlocked.Increment(ref silent);
                }

                return true;
            }
            catch (OperationCanceledException) when (closed)
            {
                return false;
            }
            catch (RelayException gone) when (gone.Reason == "transcriber_not_enabled")
            {
                Log.Debug("ming: transcriber not enabled for this account any more");
                // Disabled and Lost share this flag, so at most one of them is ever raised, and
                // only once, even if later sentences fail the same way.
                if (Interlocked.Exchange(ref ended, 1) == 0)
                {
                    Disabled?.Invoke();
                }

                return false;
            }
            catch (RelayException required) when (required.Why is RelayException.Kind.NotSignedIn
                or RelayException.Kind.MinutesUsedUp)
            {
                // The link is gone for good: report it once and stop.
                if (Interlocked.Exchange(ref ended, 1) == 0)
                {
                    Lost?.Invoke(required.Message);
                }

                return false;
            }
            catch (RelayException wait) when (wait.Why == RelayException.Kind.RateLimited && attempt == 0)
            {
                Log.Debug($"ming: segment {segment.Index} rate limited, trying again");
                // The wait uses the leg's token, not the per-request one, so Close cuts it short
                // and ends the loop.
                try { await Delay(RateLimitWait, ct); }
                catch (OperationCanceledException) { return false; }
            }
            catch (Exception failure)
            {
                // A sentence that fails is dropped and counted; the
                // captions go on with the next one.
                Interlocked.Increment(ref dropped);
                Log.Debug($"ming: segment {segment.Index} ({segment.Seconds:F1} s) failed: {failure.GetType().Name} {(failure as RelayException)?.Reason ?? failure.Message}");
                return true;
            }
        }
    }
}
