using NAudio.Wave;

namespace Pelvanex.App;

/// Plays 16-bit mono PCM on one device, at the rate given to Begin, as it is written.
sealed class DeviceSpeaker(Func<Endpoints.Device?> device)
{
    WasapiPlayer? output;
    BufferedWaveProvider? buffer;
    volatile bool running;

    /// False once the device has stopped (unplugged, taken away) or was never found.
    public bool Running => running;

    public void Begin(int rate)
    {
        try
        {
            if (device() is not { } found || AudioDevices.Open(found.Id) is not { } target)
            {
                Log.Debug("speaker: device not found");
                return;
            }
            buffer = new BufferedWaveProvider(new WaveFormat(rate, 16, 1), TimeSpan.FromSeconds(10)) { DiscardOnBufferOverflow = true };
            // Shared mode: Windows converts the rate and channels to the device's own.
            output = new WasapiPlayerBuilder().WithDevice(target).WithSharedMode().WithLatency(100).Build();
            output.PlaybackStopped += (_, e) =>
            {
                running = false;
                if (e.Exception is { } x) Log.Debug("speaker: stopped " + x.GetType().Name);
            };
            output.Init(buffer);
            output.Play();
            running = true;
        }
        catch (Exception e)
        {
            Log.Debug($"speaker: not started {e.GetType().Name} 0x{e.HResult:X8}");
            End();
        }
    }

    public void Write(byte[] pcm16mono)
    {
        if (running) buffer?.AddSamples(pcm16mono, 0, pcm16mono.Length);
    }

    public void End()
    {
        running = false;
        var o = output;
        output = null;
        buffer = null;
        if (o is null) return;
        try { o.Stop(); }
        catch (Exception e) { Log.Debug("speaker: stop failed " + e.GetType().Name); }
        o.Dispose();
    }
}
