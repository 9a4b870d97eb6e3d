using System.Net.WebSockets;

namespace Pelvanex;

/// <summary>One direction of a call's live translation, over a plain WebSocket. <c>UserToRemote</c> turns what the user said into the remote speaker's
/// language; <c>RemoteToUser</c> turns what the remote speaker said into the user's language.</summary>
public sealed class GeminiLiveLeg : IDisposable, ILiveLeg
{
    public enum Direction { UserToRemote, RemoteToUser }

    public enum TextKind { Source, Translation }

    public sealed class GeminiException : Exception
    {
        public GeminiException(string message) : base(message) { }
    }

    /// <summary>What to connect with, decided by the relay (<c>TranslationPlan</c>).</summary>
    public sealed record Plan(
        Direction Leg,
        Uri WsUrl,
        string Model,
        string TargetLanguageCode,
        string EphemeralToken,
        DateTimeOffset? ExpiresAt,
        bool WantsAudio,
        bool Captions = false)   // source-language transcription only instead of translation
    {
        /// <summary>Builds the plan for one leg from the relay's plan. <paramref name="captionModel"/> swaps the model for the spoken-subtitle
        /// surface, and the leg then transcribes instead of translating.</summary>
        public static Plan From(Direction leg, RelayClient.TranslationPlan p, bool wantsAudio, string captionModel = null)
        {
            // Captions never picks a per-leg model; the caption model, when given, overrides the
            // relay's model and switches the leg to transcription.
            var l = leg == Direction.RemoteToUser ? p.RemoteToUser : p.UserToRemote;
            return new Plan(leg, p.WsUrl, captionModel ?? p.Model, l.TargetLanguageCode, l.EphemeralToken, l.ExpiresAt, wantsAudio, Captions: captionModel != null);
        }
    }

    /// <summary>
    /// 1600 samples is one 100 ms chunk at 16 kHz, matching the 0.1 s passed to the speech-end
    /// detector.
    /// </summary>
    private const int ChunkSamples = 1600;

    // Connection state.
    private readonly object gate = new();
    private readonly Func<ClientWebSocket> makeSocket;
    private ClientWebSocket? socket;
    /// <summary>
    /// Volatile because Push, the loops, the expiry timer and Close read these from different
    /// threads; writes that must pair with pending or lostReported happen under gate.
    /// </summary>
    private volatile bool setupDone, closed, lostReported;
    /// <summary>
    /// Continuations run asynchronously so completing it from the receive loop never runs Connect's
    /// caller inline on that loop.
    /// </summary>
    private readonly TaskCompletionSource established = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Cancelled only by Close; every socket call and both loops observe it, so cancelling it is
    /// what ends them.
    /// </summary>
    private readonly CancellationTokenSource life = new();

    // Outbound. A channel, not one task per push — a queue keeps the receive loop and the mic path from ever waiting on each other.
    private readonly List<float> pending = [];
    /// <summary>
    /// One reader (SendLoop), so frames go out in the order Send queued them; unbounded so TryWrite
    /// never fails while the writer is open.
    /// </summary>
    private readonly System.Threading.Channels.Channel<string> outbox = System.Threading.Channels.Channel.CreateUnbounded<string>(new() { SingleReader = true });
    public int SentChunks { get; private set; }
    public int StreamEnds { get; private set; }

    // In captions mode the mic path uses the voice detector to tell the server when the speaker has stopped.
    private SpeechEndDetector speechEnd = new();

    public event Action<TextKind, string, bool>? Transcript;
    public event Action<bool, string>? Caption;
    public event Action<float[]>? Audio;
    public event Action? TurnComplete;
    public event Action<string>? Lost;
    public event Action<string>? Received;

    public Plan Settings { get; }
    public bool WantsAudio { get; set; }
    public bool IsSetUp => setupDone;

    public GeminiLiveLeg(Plan plan, Func<ClientWebSocket>? makeSocket = null)
    {
        Settings = plan;
        WantsAudio = plan.WantsAudio;
        this.makeSocket = makeSocket ?? (() => new ClientWebSocket());
    }

    private void Log_(string message) => Log.Debug($"gemini {Settings.Leg}: {message}");

    /// <summary>Opens the socket, runs the WebSocket handshake and the channel <c>setup</c> exchange to completion. Throws — after logging why — when any of
    /// it fails, so a caller that has already started handing it audio knows the leg is dead <i>before</i> any do.</summary>
    public async Task Connect(CancellationToken ct = default)
    {
        var ws = makeSocket();
        socket = ws;
        Log_($"connecting ({Settings.Model}, target {Settings.TargetLanguageCode}, audio {Settings.WantsAudio}, captions {Settings.Captions})");
        // Linked so either the caller's token, Close, or the establish timeout aborts the attempt.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct, life.Token);
        attempt.CancelAfter(LiveProtocol.EstablishTimeout);
        try
        {
            await ws.ConnectAsync(LiveProtocol.ConnectUrl(Settings.WsUrl, Settings.EphemeralToken), attempt.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && !closed)
        {
            // The filter tells the leg's own timeout apart from a caller cancel or a Close, which
            // propagate as OperationCanceledException.
            throw new GeminiException(Strings.L("翻译服务没有及时响应"));   // the leg's own clock ran out, not the caller's
        }
        catch (WebSocketException e)
        {
            Log_($"connect failed: {e.WebSocketErrorCode}");
            throw new GeminiException(Strings.LF("翻译服务断开了（%@）", e.WebSocketErrorCode.ToString()));
        }

        // Setup is queued before the send loop starts, so it is always the first frame on the
        // socket.
        Send(Settings.Captions ? LiveProtocol.CaptionSetupMessage(Settings.Model) : LiveProtocol.SetupMessage(Settings.Model, Settings.TargetLanguageCode));
        _ = Task.Run(SendLoop);
        _ = Task.Run(ReceiveLoop);
        ScheduleExpiry();

        // The same attempt token bounds the setup exchange: if setupComplete has not arrived by
        // the timeout, Connect fails with the timeout message; a caller cancel or Close yields
        // OperationCanceledException instead.
        using var timeout = attempt.Token.Register(() => established.TrySetException(
            ct.IsCancellationRequested is false && closed is false
                ? new GeminiException(Strings.L("翻译服务没有及时响应"))
                : new OperationCanceledException(ct)));
        await established.Task;
    }

    /// <summary>Queues mic audio, sent in 100 ms chunks once the session is set up; audio before that is dropped.</summary>
    public void Push(ReadOnlySpan<float> samples)
    {
        // Unlocked early exit; Close clears pending under the lock, so a push that slips past
        // still finds nothing to flush after close.
        if (closed) return;
        lock (gate)
        {
            // Audio that arrives before setup is discarded rather than buffered, so the first
            // chunk sent is fresh speech, not a backlog.
            if (setupDone is false)
            {
                pending.Clear();
                return;
            }
            foreach (var sample in samples) pending.Add(sample);
            // Any remainder under 1600 samples stays in pending until later pushes fill it.
            while (pending.Count >= ChunkSamples)
            {
                var chunk = pending.GetRange(0, ChunkSamples).ToArray();
                pending.RemoveRange(0, ChunkSamples);
                Send(LiveProtocol.AudioMessage(chunk));
                SentChunks++;
                // Only in captions mode; the detector is fed every chunk, and a true result sends
                // an audioStreamEnd right after that chunk.
                if (Settings.Captions && speechEnd.Push(chunk, 0.1))
                {
                    Send("{\"realtimeInput\":{\"audioStreamEnd\":true}}");
                    StreamEnds++;
                }
            }
        }
    }

    private void Send(string text)
    {
        // Once closed, or after the writer is completed, TryWrite drops the message silently.
        if (!closed) outbox.Writer.TryWrite(text);
    }

    private async Task SendLoop()
    {
        try
        {
            await foreach (var text in outbox.Reader.ReadAllAsync(life.Token))
            {
                var ws = socket;
                // A socket that is gone or not open ends the loop; queued messages are left
                // unsent.
                if (ws is not { State: WebSocketState.Open }) break;
                await ws.SendAsync(new ArraySegment<byte>(System.Text.Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, life.Token);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or WebSocketException or ObjectDisposedException)
        {
            // Errors after Close are expected teardown noise and are not logged.
            if (!closed) Log_("send failed: " + e.GetType().Name);
        }
    }

    private async Task ReceiveLoop()
    {
        // Frames larger than the buffer arrive in pieces; they are joined in message until
        // EndOfMessage.
        var buffer = new byte[65536];
        var message = new MemoryStream();
        try
        {
            while (!closed && socket is { } ws)
            {
                var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), life.Token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    SocketClosed((int?)ws.CloseStatus ?? 0, ws.CloseStatusDescription ?? "");
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    // GetBuffer avoids a copy; Length bounds the read because the buffer can be
                    // larger than the data.
                    var text = System.Text.Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    // Resetting the length reuses the same stream for the next message.
                    message.SetLength(0);
                    Handle(text);
                }
            }
        }
        catch (Exception e) when (e is OperationCanceledException or WebSocketException or ObjectDisposedException)
        {
            // Any receive failure is reported like a close, unless Close caused it.
            if (!closed) SocketClosed(0, e.Message);
        }
    }

    private void SocketClosed(int code, string reason)
    {
        Log_($"websocket closed (code {code}, {reason})");
        // Before setup the failure goes to Connect's caller; after it, to the Lost event, so it is
        // never reported both ways.
        if (setupDone is false)
        {
            established.TrySetException(new GeminiException(Strings.LF("翻译服务断开了（%@）", $"code {code}")));
        }
        else
        {
            ReportLost($"websocket closed (code {code}, {reason})");
        }
    }

    /// <summary>Exposed for tests: one server message, through the same path the receive loop uses.</summary>
    public void Handle(string text)
    {
        Received?.Invoke(text);
        var message = LiveProtocol.Parse(text, Settings.Captions, WantsAudio);
        if (message is null) return;
        if (message.SetupComplete)
        {
            // Set under gate so Push sees it together with its own pending buffer check.
            lock (gate) setupDone = true;
            Log_("setup complete");
            established.TrySetResult();
        }
        if (message.GoAway)
        {
            Log_("server goAway");
            if (setupDone is false)
            {
                established.TrySetException(new GeminiException(Strings.L("翻译服务暂时繁忙")));
            }
            else
            {
                ReportLost("server goAway");
            }
            // goAway stops handling of the rest of the message, even any text or audio it carried.
            return;
        }
        if (Settings.Captions)   // spoken subtitles: an interim for the live box, a final line for the log; no translation, no audio to speak.
        {
            if (message.Interim is { } interim) Caption?.Invoke(false, interim);
            if (message.Caption is { } caption) Caption?.Invoke(true, caption);
            return;
        }
        if (message.Source is { } source) Transcript?.Invoke(TextKind.Source, source.Text, source.Done);
        foreach (var (translated, isFinal) in message.Translation) Transcript?.Invoke(TextKind.Translation, translated, isFinal);
        if (WantsAudio)
        {
            if (message.AudioMime is { } mime && mime != lastMime) { lastMime = mime; Log_("audio " + mime); }
            foreach (var chunk in message.Audio) Audio?.Invoke(chunk);
        }
        if (message.Interrupted) Log_("server interrupted the turn");
        if (message.TurnComplete) TurnComplete?.Invoke();
    }
    private string? lastMime;
    private System.Threading.Timer? expiry;

    private void ScheduleExpiry()
    {
        if (Settings.ExpiresAt is not { } expires) return;
        // Fires ExpiryHeadroom before the token expires; no timer when that moment has already
        // passed.
        var lead = expires - DateTimeOffset.UtcNow - LiveProtocol.ExpiryHeadroom;
        if (lead <= TimeSpan.Zero) return;
        expiry = new System.Threading.Timer(_ => ReportLost("ephemeral token expiring"), null, lead, System.Threading.Timeout.InfiniteTimeSpan);
    }

    private void ReportLost(string reason)
    {
        // Lost fires at most once per leg and never after Close, even with expiry, goAway and
        // socket close racing.
        lock (gate) { if (closed || lostReported) return; lostReported = true; }
        Log_("lost: " + reason);
        Lost?.Invoke(reason);
    }

    /// <summary>Marks the leg usable without waiting for the channel <c>setup</c> exchange.</summary>
    public void AssumeSetUp()
    {
        lock (gate) setupDone = true;
        established.TrySetResult();
    }

    public void Dispose()
    {
        Close();
    }

    /// <summary>Closes politely: a normal close frame on the way out, and the receive/send loops wind down on their own.</summary>
    public void Close()
    {
        lock (gate)
        {
            if (closed) return;
            closed = true;
            pending.Clear();
        }
        expiry?.Dispose();
        // A Connect still waiting on setup ends with cancellation.
        established.TrySetCanceled();
        outbox.Writer.TryComplete();
        var ws = socket;
        socket = null;
        if (ws is { State: WebSocketState.Open })
            ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ContinueWith(_ => { life.Cancel(); ws.Dispose(); });
        else
        {
            life.Cancel();
            ws?.Dispose();
        }
    }
}
