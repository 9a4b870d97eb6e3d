using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace Pelvanex.App;

/// The machine's audio endpoints and the sessions open on them, read through WASAPI.
static class AudioDevices
{
    /// Every active speaker and microphone, as the core's routing sees them.
    public static List<AudioDevice> List()
    {
        using var enumerator = new MMDeviceEnumerator();
        var list = new List<AudioDevice>();
        foreach (var flow in new[] { DataFlow.Render, DataFlow.Capture })
        {
            var defaultId = enumerator.TryGetDefaultAudioEndpoint(flow, Role.Console, out var d) ? d.ID : null;
            foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
                list.Add(new AudioDevice(device.ID, device.FriendlyName, Description(device), flow == DataFlow.Render,
                    device.ID == defaultId));
        }
        return list;
    }

    /// The audio sessions programs have open on those endpoints.
    public static IEnumerable<MeetingAudio.Session> Sessions()
    {
        using var enumerator = new MMDeviceEnumerator();
        var sessions = new List<MeetingAudio.Session>();
        foreach (var flow in new[] { DataFlow.Render, DataFlow.Capture })
            foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
            {
                var seen = new AudioDevice(device.ID, device.FriendlyName, Description(device), flow == DataFlow.Render);
                var all = device.AudioSessionManager.Sessions;
                for (var i = 0; i < all.Count; i++)
                {
                    var session = all[i];
                    if (session.IsSystemSoundsSession || Program((int)session.GetProcessID) is not { } program) continue;
                    sessions.Add(new MeetingAudio.Session(program, seen, session.State == AudioSessionState.AudioSessionStateActive));
                }
            }
        return sessions;
    }

    /// What the default speaker is called, or null when there is none.
    public static string? DefaultSpeakerName() => Endpoints.Default(Endpoints.Flow.Render)?.Name;

    /// Tells when endpoints come, go, change state or change default.
    public sealed class Watcher : IDisposable
    {
        readonly MMDeviceEnumerator enumerator = new();
        readonly MMDeviceNotificationClient client;

        public event Action? Changed;

        public Watcher()
        {
            client = enumerator.CreateNotificationClient(false);
            client.DeviceAdded += (_, _) => Changed?.Invoke();
            client.DeviceRemoved += (_, _) => Changed?.Invoke();
            client.DeviceStateChanged += (_, _) => Changed?.Invoke();
            client.DefaultDeviceChanged += (_, _) => Changed?.Invoke();
        }

        public void Dispose()
        {
            client.Dispose();
            enumerator.Dispose();
        }
    }

    /// The endpoint with this id, or null when it is gone.
    internal static MMDevice? Open(string id)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var device = enumerator.GetDevice(id);
            return device.State == DeviceState.Active ? device : null;
        }
        catch (Exception) { return null; }
    }

    /// Stops and releases a recorder; a stop that fails is logged under <paramref name="who" />.
    internal static void Close(WasapiRecorder recorder, string who)
    {
        try { recorder.StopRecording(); }
        catch (Exception e) { Log.Debug(who + ": stop failed " + e.GetType().Name); }
        recorder.Dispose();
    }

    /// The endpoint's own description ("Speakers", "CABLE Input"), empty when it has none.
    internal static string Description(MMDevice device)
    {
        try { return device.Properties[PropertyKeys.PKEY_Device_DeviceDesc].Value as string ?? ""; }
        catch (Exception) { return ""; }
    }

    /// The program's file name, or null when the process is gone or is the system.
    static string? Program(int pid)
    {
        if (pid == 0) return null;
        try
        {
            using var process = Process.GetProcessById(pid);
            return System.IO.Path.GetFileName(process.MainModule?.FileName) ?? process.ProcessName + ".exe";
        }
        catch (Exception) { return null; }
    }

    /// A captured block in the device's format as 16 kHz mono 16-bit samples, through the core's resampler.
    internal static short[] To16k(ReadOnlySpan<byte> data, WaveFormat format, AudioClientBufferFlags flags = AudioClientBufferFlags.None)
    {
        // A block Windows marks silent is silence, whatever its bytes say.
        if (flags.HasFlag(AudioClientBufferFlags.Silent)) data = new byte[data.Length];
        if (format is WaveFormatExtensible extensible) format = extensible.ToStandardWaveFormat();
        var channels = Math.Max(1, format.Channels);
        var isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat;
        var bytes = Math.Max(1, format.BitsPerSample / 8);
        var frames = data.Length / (bytes * channels);
        var mono = new double[frames];
        for (var f = 0; f < frames; f++)
        {
            double sum = 0;
            for (var c = 0; c < channels; c++)
            {
                var sample = data.Slice((f * channels + c) * bytes, bytes);
                sum += isFloat ? BitConverter.ToSingle(sample) * 32767.0
                    // Integer PCM of any width, scaled to 16 bits from its top two bytes.
                    : bytes == 1 ? (sample[0] - 128) << 8 : BitConverter.ToInt16(sample[(bytes - 2)..]);
            }
            mono[f] = sum / channels;
        }
        return Wav.Resample(mono, format.SampleRate);
    }
}
