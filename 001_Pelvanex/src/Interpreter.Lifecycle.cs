using System.Threading.Channels;

namespace Pelvanex;

/// <summary>Start, stop, the worker queue, and the failures that decide whether to reconnect.</summary>
public sealed partial class Interpreter
{
    /// <summary>
    /// Unbounded, so Post never blocks or drops while the writer is open; any growth comes from
    /// callbacks outpacing the worker.
    /// </summary>
    private readonly Channel<Action> work = Channel.CreateUnbounded<Action>(
        new() { SingleReader = true });

    private async Task Worker()
    {
        await foreach (Action action in work.Reader.ReadAllAsync())
        {
            try
            {
                // One failing action is logged and skipped; the loop keeps serving later actions.
                action();
            }
            catch (Exception e)
            {
                Log.Debug("interpreter: " + e.GetType().Name + " " + e.Message);
            }
        }
    }

    /// <summary>
    ///     Run an action on the worker and wait for it (tests, and anything that must read the
    ///     result right away).
    /// </summary>
    public Task Settle()
    {
        return On(() => { });
    }

    private void Post(Action a)
    {
        work.Writer.TryWrite(a);
    }

    private Task On(Action a)
    {
        // Continuations run asynchronously, so an awaiting caller does not resume inside the
        // worker and hold up the queue.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try
            {
                a();
                done.SetResult();
            }
            catch (Exception e)
            {
                done.SetException(e);
            }
        });
        return done.Task;
    }

    private void Emit()
    {
        Changed?.Invoke();
    }

    /// <summary>
    ///     Go live, or go again if minting fails the way a network blip fails.
    ///     Safe to call more than once: a second Start while anything is running does nothing.
    /// </summary>
    public Task Start(Options options)
    {
        return On(() =>
        {
            // A second Start while running does nothing: the options passed are ignored, not
            // merged.
            if (IsRunning)
                return;

            Current = options;
            reconnects = 0;
            Drops = 0;
            Mints = 0;
            reportedMinutes = 0;
            Failure = null;
            State = Phase.Connecting;
            themTurn = new();
            meTurn = new();
            LiveThem = LiveMe = ("", "");
            captions = null;
            captionLive = null;
            captionPending.Clear();
            mingOff = false;
            themFeed.Reset();
            meFeed.Reset();
            life = new();
            CancellationToken ct = life.Token;
            // Connecting runs off the worker; its results come back by Post, checked against the
            // life token.
            _ = Task.Run(() => Connect(true, 0, ct));
            // Every 300 ms the worker checks for idle turns, so a turn ends between 2.5 s and
            // about 2.8 s after its last words.
            idleTimer = new Timer(_ => Post(() => FinalizeIdle(Now())), null,
                TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(300));
            Log.Debug($"interpreter: starting ({options.TheirLanguage} → {options.MyLanguage}, speak {options.Speak}, voice {options.RemoteVoice})");
            Emit();
        });
    }

    /// <summary>
    ///     Hang up: record what is still open, report the minutes, close the connections.
    /// </summary>
    public Task Stop()
    {
        return On(() =>
        {
            if (State == Phase.Idle)
                return;
            idleTimer?.Dispose();
            idleTimer = null;
            lastPiece.Clear();
            // Cancelled before the flushes so pending reconnect delays and connects stop instead
            // of reopening legs after the call.
            life?.Cancel();
            // Open turns and the showing caption are recorded before the legs close, so their last
            // words are kept.
            FlushTurn(GeminiLiveLeg.Direction.RemoteToUser);
            FlushTurn(GeminiLiveLeg.Direction.UserToRemote);
            RecordLiveCaption();
            captions?.Close();
            captions = null;
            captionPending.Clear();
            ReportSegment();
            CloseLegs();
            State = Phase.Idle;
            Current = null;
            MicMuted = false;
            ThemLevel = MeLevel = 0;
            Log.Debug("interpreter: stopped");
            Emit();
        });
    }

    /// <summary>Their voice played translated, or left as text only.</summary>
    public Task SetRemoteVoice(bool on)
    {
        return On(() =>
        {
            Options? options = Current;
            if (options is null || options.RemoteVoice == on)
                return;
            Current = options with { RemoteVoice = on };
            if (them is { } leg)
                leg.WantsAudio = on;
            Log.Debug("interpreter: their voice " + (on ? "translated" : "text only"));
            // Turning the voice back on when their leg was built caption-only needs a new leg that
            // carries audio.
            if (on && them?.Settings.Captions == true)
                RestartLegs();
            Emit();
        });
    }

    /// <summary>
    ///     A failure another attempt may fix: the network, a relay server error, or a socket
    ///     dropped with no close frame.
    /// </summary>
    public static bool IsTransient(Exception e)
    {
        // Cancellation counts as transient because timeouts surface as TaskCanceledException; a
        // real Stop is caught by the life token.
        if (e is HttpRequestException or TaskCanceledException or IOException)
            return true;

        if (e is RelayException r)
            return r.Why is RelayException.Kind.Server;

        return e is GeminiLiveLeg.GeminiException; // a socket dropped with no close frame
    }

    /// <summary>A failure another attempt would only repeat.</summary>
    private static bool IsFatal(Exception e)
    {
        return e is RelayException { Why: RelayException.Kind.NotSignedIn or RelayException.Kind.Malformed
            or RelayException.Kind.Unavailable };
    }

    private static string Message(Exception e)
    {
        return e is RelayException or GeminiLiveLeg.GeminiException ? e.Message : Strings.L("翻译连不上");
    }

    /// <summary>
    ///     Mints a plan for the call and opens its legs, off the worker. The first connect of a call
    ///     retries a transient failure after each of <see cref="StartRetryDelays" />; a reconnect that
    ///     fails transiently goes back to the backoff, and any other failure ends the call. The legs
    ///     are installed on the worker, only while <paramref name="ct" /> is live.
    /// </summary>
    private async Task Connect(bool first, int attempt, CancellationToken ct)
    {
        Options? options = Current;
        if (options is null || ct.IsCancellationRequested)
            return;
        ILiveLeg? theirs = null;
        ILiveLeg? mine = null;
        try
        {
            if (DebugFailConnects > 0)
            {
                DebugFailConnects--;
                throw new HttpRequestException("debug: connection failed on purpose");
            }

            Post(() => Mints++);
            RelayClient.TranslationPlan plan =
                await mint(options.MyLanguage, options.TheirLanguage, options.Speak ? 2 : 1, ct);
            // Their voice wanted: a translation leg that carries audio. Otherwise captions, from
            // the plan's transcriber while Ming is on, else from the plan's caption model.
            theirs = options.RemoteVoice
                ? Leg(GeminiLiveLeg.Plan.From(GeminiLiveLeg.Direction.RemoteToUser, plan, true))
                : plan.CaptionTranscriber is { } transcriber && !mingOff
                    ? MingLeg(plan, transcriber, options)
                    : Leg(GeminiLiveLeg.Plan.From(GeminiLiveLeg.Direction.RemoteToUser, plan, false, plan.CaptionModel));
            if (options.Speak)
                mine = Leg(GeminiLiveLeg.Plan.From(GeminiLiveLeg.Direction.UserToRemote, plan, true));
            await Task.WhenAll(theirs.Connect(ct), mine?.Connect(ct) ?? Task.CompletedTask);
        }
        catch (Exception e)
        {
            theirs?.Close();
            mine?.Close();
            if (ct.IsCancellationRequested)
                return;
            Log.Debug($"interpreter: connect failed {e.GetType().Name} (first {first}, try {attempt})");
            if (first && !IsFatal(e) && IsTransient(e) && attempt < StartRetryDelays.Length)
            {
                try
                {
                    await Delay(StartRetryDelays[attempt], ct);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                await Connect(true, attempt + 1, ct);
                return;
            }

            Post(() =>
            {
                if (ct.IsCancellationRequested)
                    return;
                if (first || !IsTransient(e))
                    Fail(Message(e));
                else
                    ScheduleReconnect();
            });
            return;
        }

        Post(() =>
        {
            if (ct.IsCancellationRequested)
            {
                theirs.Close();
                mine?.Close();
                return;
            }

            them = theirs;
            me = mine;
            if (theirs.Settings.Captions)
                captions ??= MakeCaptions(options.MyLanguage);
            State = Phase.Live;
            reconnects = 0;
            segmentStart = Now();
            Log.Debug($"interpreter: live ({(theirs.Settings.Captions ? "captions " + theirs.Settings.Model : "translation")}, speak {mine is not null})");
            Emit();
        });
    }

    private void Fail(string message)
    {
        // Failed is final: the idle timer stops here and nothing reconnects until Start.
        idleTimer?.Dispose();
        idleTimer = null;
        Failure = message;
        State = Phase.Failed;
        Emit();
    }

    private ILiveLeg Leg(GeminiLiveLeg.Plan plan)
    {
        return Wire(makeLeg(plan));
    }

    /// <summary>Routes a leg's events onto the worker, ignoring them once the leg is replaced.</summary>
    private ILiveLeg Wire(ILiveLeg l)
    {
        GeminiLiveLeg.Direction id = l.Settings.Leg;
        l.Transcript += (kind, text, _) => Post(() =>
        {
            // Each callback compares the leg with the current one for its direction, so a replaced
            // leg's late events are ignored.
            if (l == LegFor(id))
                Transcript(id, kind, text);
        });
        l.Caption += (final, text) => Post(() =>
        {
            if (l != them || captions is null)
                return;
            if (final)
                captions.Final(text);
            else
                captions.Interim(text);
        });
        l.TurnComplete += () => Post(() =>
        {
            if (l == LegFor(id))
                FlushTurn(id);
        });
        // Audio is not posted: it fires on the leg's thread so playback has no worker delay; only
        // the leg check and events run there.
        l.Audio += samples =>
        {
            if (l != LegFor(id))
                return;
            if (id == GeminiLiveLeg.Direction.RemoteToUser)
            {
                // the model's audio is 24 kHz
                if (Current is { RemoteVoice: true })
                    Echo?.Played(samples.Length, LiveProtocol.PlaybackRate);
                ThemAudio?.Invoke(samples);
                return;
            }

            MeAudio?.Invoke(samples);
        };
        l.Lost += _ => Post(() =>
        {
            if (l == LegFor(id))
                LegLost();
        });
        return l;
    }

    private ILiveLeg? LegFor(GeminiLiveLeg.Direction d)
    {
        return d == GeminiLiveLeg.Direction.RemoteToUser ? them : me;
    }

    private void CloseLegs()
    {
        them?.Close();
        me?.Close();
        them = me = null;
    }

    private void LegLost()
    {
        // Only a live connection counts as a drop; losses while connecting or reconnecting are
        // handled by the connect path.
        if (State != Phase.Live)
            return;
        Drops++;
        Cut();
        ScheduleReconnect();
    }

    /// <summary>Ends the current connection: records what is open, reports its minutes, closes the legs.</summary>
    private void Cut()
    {
        FlushTurn(GeminiLiveLeg.Direction.RemoteToUser);
        FlushTurn(GeminiLiveLeg.Direction.UserToRemote);
        captions?.Cut();
        RecordLiveCaption();
        ReportSegment();
        CloseLegs();
    }

    private void RestartLegs()
    {
        if (State != Phase.Live || life is null)
            return;
        Cut();
        // Unlike a drop, a planned restart does not add to reconnects, so it never uses up the
        // backoff.
        State = Phase.Reconnecting;
        CancellationToken ct = life.Token;
        _ = Task.Run(() => Connect(false, 0, ct));
        Emit();
    }

    private void ScheduleReconnect()
    {
        reconnects++;
        // Six delays give six attempts: on the seventh drop in a row the call fails.
        if (reconnects > ReconnectDelays.Length || life is null)
        {
            Fail(Strings.L("翻译连接一直断开，请检查网络后再开始"));
            return;
        }

        State = Phase.Reconnecting;
        TimeSpan delay = ReconnectDelays[reconnects - 1];
        CancellationToken ct = life.Token;
        Log.Debug($"interpreter: reconnecting in {delay.TotalSeconds} s (try {reconnects})");
        _ = Task.Run(async () =>
        {
            try
            {
                await Delay(delay, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            await Connect(false, 0, ct);
        });
        Emit();
    }

    /// <summary>Reports the minutes of the connection now ending.</summary>
    private void ReportSegment()
    {
        if (segmentStart is not { } start)
            return;
        segmentStart = null;
        double minutes = (Now() - start).TotalMinutes;
        reportedMinutes += minutes;
        // The report is not awaited; minutes still add to reportedMinutes if it fails.
        _ = reportUsage(minutes);
    }
}
