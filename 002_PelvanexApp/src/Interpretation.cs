/*
 * Connects a live interpretation session: audio heard from the meeting goes to the engine and,
 * when no translation is being sent, straight on to the speakers; the engine's output for the
 * other side goes to the speakers and its output for you goes into a cable input. The constructor
 * builds players and the mic from the route plan and subscribes to engine and meeting events.
 * Start opens outputs, then the mic, then the engine, and Stop undoes this in order. One
 * EchoGuard, when needed, is shared with the engine.
 */
namespace Pelvanex.App;

// 两路同传的接线：引擎要什么、麦进来什么、放到哪儿去，都在这儿。
// 系统输出那一路怎么进 Pelvanex：
//   - 有 CABLE：读它的 Output，就是对方声音的精确副本；
//   - 没有：WASAPI loopback（SystemAudioTap）。
//   - 「讲给对方听」的麦也可以走 CABLE（放进去，别人在自己的程序里把它当麦）。
// 出口：译文播到扬声器那台设备；不送译文时原声由它另送一路。

internal sealed class Interpretation : IDisposable
{
    public AudioRoute.Plan Plan { get; }
    public Interpreter Engine { get; }

    /// <summary>
    /// Source of the heard 16 kHz PCM; only its Heard event is used.
    /// </summary>
    readonly LiveMeeting live;
    readonly DevicePlayer? themPlayer;     // 播对方那一路的译文
    readonly DevicePlayer? passthrough;    // 送原声
    readonly DevicePlayer? mePlayer;       // 放「讲给对方听」的麦（走 CABLE）
    readonly MicSource? mic;               // 你的麦
    readonly EchoGuard? echo;              // 回声防护

    public event Action<string>? MicEnded;

    /// <summary>
    /// True only while a guard exists and the mic's own echo cancellation has made it step aside.
    /// </summary>
    public bool EchoCancelled => echo?.Bypass ?? false;

    public Interpretation(Interpreter engine, LiveMeeting live, AudioRoute.Plan plan)
    {
        Engine = engine;
        this.live = live;
        Plan = plan;
        if (plan.Speakers is { } speakers)
        {
            // Translation plays at the model voice rate while passthrough uses the 16 kHz capture
            // rate, so the same device can carry two players at different rates.
            themPlayer = new DevicePlayer(speakers, TtsPlayer.OutRate);
            // Passthrough exists only for cable capture: the meeting plays into the cable and is
            // heard only through it. With loopback it already plays on the speaker the tap records.
            if (plan.ThemSource == AudioRoute.Them.Cable)
                passthrough = new DevicePlayer(speakers, AudioConvert.Rate16k);
        }
        // The same instance is handed to the engine, so what OnHeard reports via Played is seen on
        // the engine side too.
        if (EchoGuard.Needed(plan)) echo = engine.Echo = new EchoGuard();
        // Speaking to the other side needs both a cable and a microphone; otherwise mic and
        // mePlayer stay null and OnMyVoice drops audio.
        if (plan.MeCable is { } me && plan.Microphone is { } mine)
        {
            mePlayer = new DevicePlayer(me.Input, TtsPlayer.OutRate);
            // The device is looked up again by id whenever the mic opens; a speaker id goes along
            // as echo reference only when a guard exists.
            mic = new MicSource(() => Find(mine.Id)) { EchoReference = echo is null ? null : plan.Speakers?.Id };
            // 麦自己在做回声消除时，回声防护就让开
            mic.EchoCancelling += on => { if (echo is not null) echo.Bypass = on; };
            mic.Samples += engine.HearMe;
            mic.Ended += (reason) =>
            {
                Log.Debug("interpretation: mic ended " + reason);
                // A null reason is a normal end and is logged but not raised.
                if (reason is not null) MicEnded?.Invoke(reason);
            };
        }
        engine.ThemAudio += OnThemVoice;
        engine.MeAudio += OnMyVoice;
        live.Heard += OnHeard;
    }

    /// 对方这一路从哪儿来：有 CABLE 就读它的 Output（精确副本），没有就 loopback。
    public static IAudioSource SourceFor(AudioRoute.Plan plan)
    {
        // With a cable, its output endpoint is read like a microphone.
        if (plan.ThemCable is { } cable) return new MicSource(() => Find(cable.Output.Id));
        return new SystemAudioTap();
    }

    /// 按 id 找设备；找不到（拔了、换了）就是 null。
    static Endpoints.Device? Find(string id)
    {
        // Matched by id against the current list, so an unplugged device gives null.
        var d = AudioDevices.List().FirstOrDefault(x => x.Id == id);
        return d is null ? null : new Endpoints.Device(d.Id, d.Name, d.Description);
    }

    public void Start(Interpreter.Options options)
    {
        // Outputs open before the engine starts, so its first audio has an open device to land in.
        themPlayer?.Start();
        passthrough?.Start();
        mePlayer?.Start();
        mic?.Start();
        Engine.Start(options);
        Log.Debug($"interpretation: them via {Plan.ThemSource}{(Plan.ThemCable is { } cb ? $" ({cb.OutputName})" : "")}, " +
                  $"voice {Plan.ThemVoice} on {Plan.Speakers?.Description ?? "none"}, " +
                  $"speak {(Plan.MeCable is { } mcb ? $"into {mcb.InputName} from {Plan.Microphone?.Description}" : "off")}, " +
                  $"notes {string.Join(",", Plan.Notes)}");
    }

    void OnHeard(short[] pcm)
    {
        Engine.HearThem(pcm);
        // A null Current fails the pattern, so nothing is passed through before the engine reports
        // a mode.
        if (passthrough is not null && Engine.Current is { RemoteVoice: false })
        {
            // 不送译文时，原声照样送出去
            passthrough.Write(pcm);
            // 不是静音的才记进回声防护
            if (echo is not null && Pcm.Rms(Pcm.FromInt16(pcm)) >= 0.004f)
                echo.Played(pcm.Length, AudioConvert.Rate16k);
        }
    }

    /// <summary>
    /// Translation is dropped whenever the other side is set to hear the original voice.
    /// </summary>
    void OnThemVoice(float[] samples)
    {
        // 只有要送译文时才放出去
        if (Engine.Current is { RemoteVoice: true }) themPlayer?.Write(samples);
    }

    void OnMyVoice(float[] samples) => mePlayer?.Write(samples);

    /// 只在「确实有另一台设备在等原声」时才允许切到译文 —— 否则没声音。
    public bool SetRemoteVoice(bool on)
    {
        // Turning off is always allowed; turning on is refused without any change when the plan
        // cannot carry the original voice elsewhere.
        if (on && !AudioRoute.CanSwitchToVoice(Plan)) return false;
        Engine.SetRemoteVoice(on);
        return true;
    }

    public async Task Stop()
    {
        // Input is cut first; the output handlers stay attached through Stop and Settle so the
        // tail of the translation is still played.
        live.Heard -= OnHeard;
        await Engine.Stop();
        // 尾巴放完，别在还响的时候就切走
        await Engine.Settle();
        Engine.ThemAudio -= OnThemVoice;
        Engine.MeAudio -= OnMyVoice;
        // Dispose alone stops devices but does not detach any event handlers.
        Dispose();
    }

    public void Dispose()
    {
        mic?.Stop();
        themPlayer?.Stop();
        passthrough?.Stop();
        mePlayer?.Stop();
    }
}

/// 一台输出设备的播放器：译文和原声都用 Write 写进去；设备停了就重开。
internal sealed class DevicePlayer(AudioDevice device, int rate)
{
    /// <summary>
    /// Falls back to the device name when the description is empty.
    /// </summary>
    public string Name => device.Description.Length > 0 ? device.Description : device.Name;

    public void Start() => Open();

    DeviceSpeaker? speaker;
    DateTime lastOpen;
    bool stopped;

    void Open()
    {
        // Recorded so reopen attempts happen at most once per second.
        lastOpen = DateTime.UtcNow;
        // 每次打开都按 id 重找设备
        speaker = new DeviceSpeaker(() => new Endpoints.Device(device.Id, device.Name, device.Description));
        speaker.Begin(rate);
    }

    /// 浮点样本转成 16 位 PCM 写进去。
    public void Write(float[] samples)
    {
        var bytes = new byte[samples.Length * 2];
        for (var i = 0; i < samples.Length; i++)
            BitConverter.TryWriteBytes(bytes.AsSpan(i * 2), (short)Math.Clamp(samples[i] * 32767f, short.MinValue, short.MaxValue));
        Write(bytes);
    }

    /// 16 位 PCM 原样写进去。
    public void Write(short[] pcm)
    {
        var bytes = new byte[pcm.Length * 2];
        Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
        Write(bytes);
    }

    void Write(byte[] bytes)
    {
        // After Stop, writes are dropped rather than reopening the device.
        if (stopped) return;
        // 设备停了（拔插）就重开 —— 它自己写不会恢复
        if (speaker is { Running: false } && DateTime.UtcNow - lastOpen > TimeSpan.FromSeconds(1))
        {
            Log.Debug("player: " + Name + " reopened");
            Open();
        }
        speaker?.Write(bytes);
    }

    public void Stop()
    {
        // Set before End so a write racing with Stop does not reopen the speaker.
        stopped = true;
        speaker?.End();
    }
}

/// What the model's voice is played at: 24 kHz mono.
internal static class TtsPlayer
{
    public const int OutRate = LiveProtocol.PlaybackRate;
}

/// What the capture path hands on: 16 kHz mono.
internal static class AudioConvert
{
    public const int Rate16k = Audio.Rate;
}
