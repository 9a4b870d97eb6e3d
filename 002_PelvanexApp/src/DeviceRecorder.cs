using NAudio.Wave;

namespace Pelvanex.App;

/// Records one device until Stop, and hands back what it heard as 16 kHz mono samples.
sealed class DeviceRecorder(string deviceId)
{
    /// <summary>
    /// Filled by the capture callback and copied by Stop, possibly at once, so every access takes
    /// the lock on this list.
    /// </summary>
    readonly List<short> heard = [];
    WasapiRecorder? recorder;

    public void Start()
    {
        try
        {
            if (AudioDevices.Open(deviceId) is not { } device) { Log.Debug("recorder: device not found"); return; }
            recorder = new WasapiRecorderBuilder().WithDevice(device).WithSharedMode().WithFormat(new WaveFormat(Audio.Rate, 16, 1)).Build();
            var format = recorder.WaveFormat;
            recorder.DataAvailable += (buffer, flags, _, _) =>
            {
                var pcm = AudioDevices.To16k(buffer, format, flags);
                lock (heard) heard.AddRange(pcm);
            };
            recorder.StartRecording();
        }
        catch (Exception e)
        {
            Log.Debug($"recorder: not started {e.GetType().Name} 0x{e.HResult:X8}");
            // A failure after Build leaves a recorder behind; clearing it means Stop has nothing
            // to close.
            recorder?.Dispose();
            recorder = null;
        }
    }

    public short[] Stop()
    {
        // Taking the recorder out before closing it means a second Stop closes nothing twice.
        var r = recorder;
        recorder = null;
        if (r is not null) AudioDevices.Close(r, "recorder");
        lock (heard) return [.. heard];
    }
}
