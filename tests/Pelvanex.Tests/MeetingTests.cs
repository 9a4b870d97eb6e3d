/*
 * Tests the Interpreter and the meeting pipeline without a network: FakeRelay answers HTTP calls
 * from the relay client, and every live leg the Interpreter asks for is a FakeLeg that answers
 * once with a canned turn. The Engine helper records each leg it builds, so a test can inspect a
 * leg's plan or drop it to force a reconnect. The Relay helper lets a test change the
 * translation-session status between calls, which is how start retries, malformed plans and a
 * refused reconnect are reached. Stop and Delay hooks keep the tests from waiting on real backoff
 * timers.
 */
namespace Pelvanex.Tests;

/// <summary>A live leg standing in for the model's websocket: what it hears, it answers with one finished turn.</summary>
sealed class FakeLeg(GeminiLiveLeg.Plan plan) : ILiveLeg
{
    /// <summary>
    /// heard is the running total of samples pushed to this leg, and said makes sure the leg
    /// answers at most once.
    /// </summary>
    private int heard;
    private bool said;

    public GeminiLiveLeg.Plan Settings => plan;
    /// <summary>
    /// Settable and seeded from the plan, so the Interpreter can switch audio on or off after the
    /// leg is built.
    /// </summary>
    public bool WantsAudio { get; set; } = plan.WantsAudio;
    public event Action<GeminiLiveLeg.TextKind, string, bool>? Transcript;
    public event Action<bool, string>? Caption;
    /// <summary>
    /// Adding or removing a handler does nothing, so this leg never plays model audio and tests
    /// only see text.
    /// </summary>
    public event Action<float[]>? Audio { add { } remove { } }
    public event Action? TurnComplete;
    public event Action<string>? Lost;

    public Task Connect(CancellationToken ct = default) => Task.CompletedTask;

    public void Push(ReadOnlySpan<float> samples)
    {
        heard += samples.Length;
        // The answer comes once at least 16000 samples have arrived in total, across any number of
        // pushes: Tone(1.2) gives 19200 samples and Tone(2) gives 32000, so both pass, while 0.5 s
        // of audio at 16000 a second would not.
        if (said || heard < 16000) return;
        said = true;
        // A caption leg raises a single finished caption. A translation leg raises an unfinished
        // source text, then a finished translation, then turn-complete, in the order the
        // Interpreter needs to assemble one line.
        if (plan.Captions)
        {
            Caption?.Invoke(true, "Hello everyone");
            return;
        }
        Transcript?.Invoke(GeminiLiveLeg.TextKind.Source, "Hello everyone", false);
        Transcript?.Invoke(GeminiLiveLeg.TextKind.Translation, "大家好", true);
        TurnComplete?.Invoke();
    }

    /// <summary>
    /// Raises Lost the way a closed socket would, which sends the Interpreter into its reconnect
    /// path.
    /// </summary>
    public void Drop() => Lost?.Invoke("socket closed");

    public void Close() { }
}

public class MeetingTests
{
    /// <summary>
    /// A complete session plan. userToRemote targets en and remoteToUser targets zh, and the
    /// captions model is the one the caption test checks for.
    /// </summary>
    const string PlanJson = """
        {"provider":"gemini-live","model":"live-model","wsUrl":"wss://live.test/ws","meterSessionId":"m1",
         "captions":{"model":"caption-model"},
         "sessions":{"userToRemote":{"ephemeralToken":"t1","targetLanguageCode":"en"},
                     "remoteToUser":{"ephemeralToken":"t2","targetLanguageCode":"zh"}}}
        """;

    /// <summary>
    /// RemoteVoice is on and Speak is off. The caption test makes a copy with RemoteVoice off.
    /// </summary>
    static readonly Interpreter.Options TheirVoice = new("zh-Hans", "en", RemoteVoice: true, Speak: false);

    /// <summary>
    /// A 440 Hz sine wave at amplitude 9000, with 16000 samples per second of audio. For example,
    /// Tone(2) is 32000 samples.
    /// </summary>
    static short[] Tone(double seconds) =>
        Enumerable.Range(0, (int)(seconds * 16000)).Select(i => (short)(9000 * Math.Sin(i * 2 * Math.PI * 440 / 16000))).ToArray();

    /// <summary>
    /// Wires the Interpreter to the relay for minting sessions and reporting usage. The leg factory
    /// adds each new FakeLeg under a lock on the list, because legs can be created while a test is
    /// reading it.
    /// </summary>
    static (Interpreter Engine, List<FakeLeg> Legs) Engine(RelayClient relay)
    {
        var legs = new List<FakeLeg>();
        var engine = new Interpreter((u, r, n, ct) => relay.CreateTranslationSession(u, r, n, ct), relay.ReportUsage,
            p => { var leg = new FakeLeg(p); lock (legs) legs.Add(leg); return leg; })
        {
            // Every backoff delay completes at once, so retries and reconnects run without
            // waiting.
            Delay = (_, _) => Task.CompletedTask,
        };
        return (engine, legs);
    }

    /// <summary>
    /// Any path other than translation-sessions gets 200 with an empty object. Translation-sessions
    /// returns PlanJson unless status gives a code other than 200. A 402 carries the
    /// included_minutes_exhausted reason, and any other refused code carries a plain error.
    /// </summary>
    static FakeRelay Relay(Func<int>? status = null) => new((method, path, body) =>
        !path.StartsWith("/api/desktop/translation-sessions") ? (200, "{}")
        : status?.Invoke() is { } refused and not 200
            ? (refused, refused == 402 ? """{"reason":"included_minutes_exhausted"}""" : """{"error":"relay down"}""")
            : (200, PlanJson));

    [Fact]
    public async Task A_meeting_heard_from_a_wav_file_is_written_to_its_session_file()
    {
        var wav = Path.Combine(TestRoot.Folder("wav"), "meeting.wav");
        File.WriteAllBytes(wav, Wav.Bytes(Tone(2)));
        var relay = Relay().Client();
        var store = new SessionStore();
        // RecordAudio is off, so the meeting writes lines and notes but no audio.
        var live = new LiveMeeting(store, new NotesEngine(new RelayNotesModel(relay), store), new AppSettings { RecordAudio = false });
        var (engine, _) = Engine(relay);
        // Joined as Controller.StartInterpreting and Interpretation join them.
        engine.Lined += line => live.AddLine(line.Speaker, line.Src, line.Dst, line.SrcLang, line.DstLang,
            live.At(line.StartedAt), line.Key);
        live.Heard += engine.HearThem;
        // A listener that fails keeps neither the others from hearing nor the meeting from ending.
        live.Heard += _ => throw new InvalidOperationException("listener");

        // The engine must be live before the WAV source starts; otherwise early samples could
        // reach the engine before any leg exists.
        await engine.Start(TheirVoice);
        await TestRoot.Eventually(() => engine.State == Interpreter.Phase.Live);
        live.Start(new FileAudioSource(wav, speed: 0));
        var id = live.SessionId;
        await TestRoot.Eventually(() => store.Get(id)?.Lines.Count > 0);
        // The engine stops before the meeting does, so its last line is added while the session is
        // still open.
        await engine.Stop();
        await live.Stop();

        // Reads session.json from disk to show the line was saved to the file, not only held in
        // the store.
        var saved = Json.Read<Session>(File.ReadAllText(Path.Combine(Paths.Sessions, id, "session.json")))!;
        var line = Assert.Single(saved.Lines);
        Assert.Equal("them", line.Speaker);
        Assert.Contains("Hello everyone", line.Src);
        Assert.Contains("大家好", line.Dst);
        // One mint covers the whole meeting, because nothing dropped or retried.
        Assert.Equal(1, engine.Mints);
    }

    [Fact]
    public async Task A_wav_stream_whose_listener_fails_ends_and_says_why()
    {
        var wav = Path.Combine(TestRoot.Folder("wav"), "meeting.wav");
        File.WriteAllBytes(wav, Wav.Bytes(Tone(1)));
        var source = new FileAudioSource(wav, speed: 0);
        var ended = new TaskCompletionSource<string?>();
        source.Ended += why => ended.TrySetResult(why);
        // A Samples listener that throws must end the source with the reason "lost" rather than
        // leaving it running. The ten-second cap keeps a hang from stalling the test run.
        source.Samples += _ => throw new InvalidOperationException("listener");

        source.Start();

        Assert.Equal("lost", await ended.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void A_no_speech_marker_is_noise_only_when_it_is_all_that_was_heard()
    {
        // A bare no-speech marker counts as noise. Sentences that merely mention not speaking, in
        // English or Chinese, do not.
        Assert.True(HeardNoise.Is("No speech."));
        Assert.False(HeardNoise.Is("We had no dialogue with them before the launch."));
        Assert.False(HeardNoise.Is("他一直没有说话。"));
    }

    [Fact]
    public void An_utterance_ends_in_steady_noise_even_after_digital_silence()
    {
        static float[] Level(float rms) => Enumerable.Repeat(rms, 320).ToArray();   // 20 ms
        var end = new SpeechEndDetector();
        // One frame of digital silence, then 25 frames at 0.2 (0.5 s of speech). No push up to
        // this point ends the utterance.
        Assert.False(end.Push(Level(0), 0.02));
        for (var i = 0; i < 25; i++) Assert.False(end.Push(Level(0.2f), 0.02));

        // Six seconds of a steady hum at 0.01: the floor rises to it, and the pause ends the utterance.
        var cut = Enumerable.Range(0, 300).Any(_ => end.Push(Level(0.01f), 0.02));

        Assert.True(cut);
    }

    [Fact]
    public async Task Their_voice_off_builds_a_caption_leg_whose_lines_come_translated()
    {
        var relay = Relay().Client();
        var (engine, legs) = Engine(relay);
        engine.WithCaptions((text, context, target) => Task.FromResult(target + ":" + text));
        var lines = new List<Interpreter.Line>();
        engine.Lined += lines.Add;

        await engine.Start(TheirVoice with { RemoteVoice = false });
        await TestRoot.Eventually(() => engine.State == Interpreter.Phase.Live);
        // With RemoteVoice off, the first leg is a caption leg on the plan's caption model rather
        // than the live model.
        Assert.True(legs[0].Settings.Captions);
        Assert.Equal("caption-model", legs[0].Settings.Model);
        engine.HearThem(Tone(1.2));
        await TestRoot.Eventually(() => lines.Count > 0);

        // Caption lines are keyed c1, c2, and so on. The target passed to the translator is
        // "zh-Hans", taken from the options, not from the plan's "zh".
        Assert.Equal("c1", lines[0].Key);
        Assert.Equal("zh-Hans:Hello everyone", lines[0].Dst);
    }

    [Fact]
    public async Task A_first_connect_retries_a_relay_blip_and_fails_at_once_on_a_malformed_plan()
    {
        // The relay always returns 500, so the engine mints once, then once more after each start
        // retry delay, and then fails with its failure text.
        var (down, _) = Engine(Relay(() => 500).Client());
        await down.Start(TheirVoice);
        await TestRoot.Eventually(() => down.State == Interpreter.Phase.Failed);
        Assert.Equal(1 + Interpreter.StartRetryDelays.Length, down.Mints);
        Assert.Equal("翻译连不上", down.Failure);

        // A plan with no sessions fails on the first mint and never retries, and no leg is built.
        var incomplete = new FakeRelay((_, _, _) => (200, """{"provider":"gemini-live","model":"m","wsUrl":"wss://live.test/ws"}"""));
        var (malformed, legs) = Engine(incomplete.Client());
        await malformed.Start(TheirVoice);
        await TestRoot.Eventually(() => malformed.State == Interpreter.Phase.Failed);
        Assert.Equal(1, malformed.Mints);
        Assert.Empty(legs);
    }

    [Fact]
    public async Task Dropped_legs_reconnect_however_often_and_a_reconnect_the_relay_refuses_ends_the_call_with_its_reason()
    {
        var status = 200;
        var (engine, legs) = Engine(Relay(() => status).Client());
        await engine.Start(TheirVoice);
        await TestRoot.Eventually(() => engine.State == Interpreter.Phase.Live);

        // More drops than the backoff has delays, each reconnected before the next.
        var drops = Interpreter.ReconnectDelays.Length + 1;
        for (var i = 0; i < drops; i++)
        {
            legs[i].Drop();
            // legs[i] is the live leg at that moment, and each reconnect builds exactly one new
            // leg, so after drop i there are i+2 legs.
            await TestRoot.Eventually(() => legs.Count == i + 2 && engine.State == Interpreter.Phase.Live);
        }
        Assert.Equal(drops, engine.Drops);

        status = 402;
        legs[^1].Drop();
        await TestRoot.Eventually(() => engine.State == Interpreter.Phase.Failed);
        Assert.Equal("本期的翻译时长已用完，升级套餐后继续", engine.Failure);
        // Mints counts the first start, one per reconnect, and the refused reconnect: drops + 2,
        // which is 6 for four drops.
        Assert.Equal(drops + 2, engine.Mints);
    }
}
