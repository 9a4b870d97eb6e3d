namespace Pelvanex;

// Streams a WAV file in 100 ms chunks, paced at `speed` times real time
// (0 or less: as fast as possible), from a single Task.Run loop.
using System;
using System.Threading;
using System.Threading.Tasks;

public sealed class FileAudioSource : IAudioSource
{
    private readonly string path;
    private readonly double speed;
    private CancellationTokenSource? cts;

    public FileAudioSource(string path, double speed = 1.0)
    { this.path = path; this.speed = speed; }

    public event Action<short[]>? Samples;
    public event Action<string?>? Ended;

    public void Start()
    {
        cts = new CancellationTokenSource();
        var token = cts.Token;
        // The file is read before the task starts, so read errors reach the caller of Start.
        var pcm = Wav.Read(path);
        _ = Task.Run(async () =>
        {
            var t0 = DateTime.UtcNow;
            // Wav.Read always returns 16 kHz mono, so 1600 samples is 100 ms.
            const int chunk = Audio.Rate / 10; // 100 ms
            for (int off = 0; off < pcm.Length && !token.IsCancellationRequested; off += chunk)
            {
                var n = Math.Min(chunk, pcm.Length - off);
                Samples?.Invoke(pcm[off..(off + n)]);
                if (speed > 0)
                {
                    // Deadlines are measured from t0, not from the last wait, so a late chunk
                    // doesn't delay the rest.
                    var due = t0 + TimeSpan.FromSeconds((double)(off + chunk) / Audio.Rate / speed);
                    var wait = due - DateTime.UtcNow;
                    if (wait > TimeSpan.Zero) await Task.Delay(wait);
                }
            }
            // One second of zeros (16000 samples), sent even after Stop.
            Samples?.Invoke(new short[chunk * 10]); // trailing silence for endpointing
            Ended?.Invoke(null);
        }).ContinueWith(t =>
        {
            // A listener that throws ends the stream, and the ended event says so.
            Log.Debug("file: stream failed " + t.Exception!.InnerException!.GetType().Name);
            Ended?.Invoke("lost");
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    public void Stop() => cts?.Cancel();
}
