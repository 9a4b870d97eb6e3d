using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Pelvanex.App;

/// What the computer plays, heard through WASAPI loopback of the default speaker (or, with
/// OnlySelf, of this process's own sound only), as 16 kHz mono blocks. Windows sends nothing while
/// nothing plays; that stretch is filled with silence as LoopbackGap says, so the recording keeps
/// the meeting's clock.
sealed class SystemAudioTap : IAudioSource
{
    WasapiRecorder? recorder;
    Timer? gaps;
    readonly object gate = new();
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
        try
        {
            var builder = new WasapiRecorderBuilder().WithSharedMode().WithFormat(new WaveFormat(Audio.Rate, 16, 1));
            if (OnlySelf)
            {
                // Process loopback is activated asynchronously by Windows, off this thread.
                builder = builder.WithProcessLoopback((uint)Environment.ProcessId, ProcessLoopbackMode.IncludeTargetProcessTree);
                recorder = Task.Run(() => builder.BuildAsync()).GetAwaiter().GetResult();
            }
            else
            {
                using var enumerator = new MMDeviceEnumerator();
                recorder = builder.WithDevice(enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console)).WithLoopbackCapture().Build();
            }
            var format = recorder.WaveFormat;
            recorder.DataAvailable += (buffer, flags, _, _) =>
            {
                var pcm = AudioDevices.To16k(buffer, format, flags);
                lock (gate) lastPacket = fedUntil = clock.Elapsed;
                Samples?.Invoke(pcm);
            };
            recorder.RecordingStopped += (_, e) =>
            {
                if (stopping) return;
                Log.Debug("tap: stopped " + e.Exception?.GetType().Name);
                Ended?.Invoke("lost");
            };
            clock.Restart();
            lastPacket = fedUntil = TimeSpan.Zero;
            recorder.StartRecording();
            gaps = new Timer(_ => FillGap(), null, 250, 250);
            Log.Debug($"tap: {(OnlySelf ? "own sound" : "default speaker")}, {format.SampleRate} Hz");
        }
        catch (Exception e)
        {
            Log.Debug($"tap: not started {e.GetType().Name} 0x{e.HResult:X8}");
            recorder?.Dispose();
            recorder = null;
            Ended?.Invoke("none");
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
        var r = recorder;
        recorder = null;
        if (r is null) return;
        AudioDevices.Close(r, "tap");
        Ended?.Invoke(null);
    }
}
