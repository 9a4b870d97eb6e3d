using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Pelvanex.App;

/// What the computer plays, heard through WASAPI loopback of the default speaker, followed when it
/// changes (or, with OnlySelf, of this process's own sound only), as 16 kHz mono blocks. Windows
/// sends nothing while nothing plays; that stretch is filled with silence as LoopbackGap says, so
/// the recording keeps the meeting's clock.
sealed class SystemAudioTap : IAudioSource
{
    WasapiRecorder? recorder;
    AudioDevices.Watcher? speakers;
    string? speakerId;
    Timer? gaps;
    readonly object gate = new(), follow = new();
    readonly Stopwatch clock = new();
    TimeSpan lastPacket, fedUntil;
    volatile bool stopping;

    public event Action<short[]>? Samples;
    public event Action<string?>? Ended;

    /// Only this process's own sound, not the rest of the computer's.
    public bool OnlySelf { get; init; }

    public void Start()
    {
        stopping = false;
        clock.Restart();
        lastPacket = fedUntil = TimeSpan.Zero;
        try
        {
            if (OnlySelf)
            {
                // Process loopback is activated asynchronously by Windows, off this thread.
                var builder = Builder().WithProcessLoopback((uint)Environment.ProcessId, ProcessLoopbackMode.IncludeTargetProcessTree);
                Listen(Task.Run(() => builder.BuildAsync()).GetAwaiter().GetResult());
            }
            else
            {
                using (var enumerator = new MMDeviceEnumerator())
                    Listen(enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console));
                // When the default speaker changes (headphones plugged in, a headset connecting), the
                // loopback moves to it. Notifications come on Windows' audio thread, which must not wait.
                speakers = new AudioDevices.Watcher();
                speakers.Changed += () => Task.Run(() => Follow(null));
            }
            gaps = new Timer(_ => FillGap(), null, 250, 250);
        }
        catch (Exception e)
        {
            Log.Debug($"tap: not started {e.GetType().Name} 0x{e.HResult:X8}");
            speakers?.Dispose();
            speakers = null;
            recorder?.Dispose();
            recorder = null;
            Ended?.Invoke("none");
        }
    }

    static WasapiRecorderBuilder Builder() =>
        new WasapiRecorderBuilder().WithSharedMode().WithFormat(new WaveFormat(Audio.Rate, 16, 1));

    /// Loopback of this speaker.
    void Listen(MMDevice speaker)
    {
        speakerId = speaker.ID;
        Listen(Builder().WithDevice(speaker).WithLoopbackCapture().Build());
    }

    void Listen(WasapiRecorder r)
    {
        var format = r.WaveFormat;
        r.DataAvailable += (buffer, flags, _, _) =>
        {
            var pcm = AudioDevices.To16k(buffer, format, flags);
            lock (gate) lastPacket = fedUntil = clock.Elapsed;
            Samples?.Invoke(pcm);
        };
        r.RecordingStopped += (_, e) =>
        {
            // A recorder already replaced or closed here says nothing.
            if (stopping || r != recorder) return;
            Log.Debug("tap: stopped " + e.Exception?.GetType().Name);
            // The speaker went away: the loopback moves to the default one, if any is left.
            if (OnlySelf) Ended?.Invoke("lost");
            else Task.Run(() => Follow(r));
        };
        recorder = r;
        r.StartRecording();
        Log.Debug($"tap: {(OnlySelf ? "own sound" : "default speaker")}, {format.SampleRate} Hz");
    }

    /// Rebuilds the loopback on the default speaker when that is another one, or when
    /// <paramref name="stopped" /> (the running recorder) stopped by itself. The clock and the gap
    /// filling go on, so the silence between the two recorders is filled. With no default speaker
    /// left, the tap is lost.
    void Follow(WasapiRecorder? stopped)
    {
        lock (follow)
        {
            if (stopping || (stopped is not null && stopped != recorder)) return;
            MMDevice? speaker = null;
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                speaker = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
            }
            catch (Exception e) { Log.Debug("tap: no default speaker " + e.GetType().Name); }
            if (stopped is null && speaker?.ID == speakerId) return;
            var old = recorder;
            recorder = null;
            if (old is not null) AudioDevices.Close(old, "tap");
            if (speaker is not null)
            {
                try
                {
                    Listen(speaker);
                    return;
                }
                catch (Exception e)
                {
                    Log.Debug($"tap: not moved {e.GetType().Name} 0x{e.HResult:X8}");
                    recorder?.Dispose();
                    recorder = null;
                }
            }
            Ended?.Invoke("lost");
        }
    }

    /// Silence for the time Windows sent nothing, once the last packet is late.
    void FillGap()
    {
        int owed;
        lock (gate)
        {
            var now = clock.Elapsed;
            owed = LoopbackGap.Silence((now - lastPacket).TotalSeconds, (now - fedUntil).TotalSeconds);
            if (owed > 0) fedUntil = now;
        }
        if (owed > 0 && !stopping) Samples?.Invoke(new short[owed]);
    }

    public void Stop()
    {
        stopping = true;
        gaps?.Dispose();
        gaps = null;
        speakers?.Dispose();
        speakers = null;
        WasapiRecorder? r;
        // A move under way finishes first, so the recorder it opens is the one closed here.
        lock (follow)
        {
            r = recorder;
            recorder = null;
        }
        if (r is null) return;
        AudioDevices.Close(r, "tap");
        Ended?.Invoke(null);
    }
}
