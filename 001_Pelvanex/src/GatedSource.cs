namespace Pelvanex;

/// <summary>Switches a source's output off, keeping it running.</summary>
/// <remarks>
/// While muted, each buffer is replaced by silence of the same length rather than the inner source being
/// stopped, so whatever listens downstream keeps receiving a live stream.
/// <para>
/// <see cref="Heard"/> still reports the level beneath the gate, so a level meter keeps showing the input
/// while it is muted.
/// </para>
/// </remarks>
public sealed class GatedSource : IAudioSource
{
    private readonly IAudioSource inner;

    /// <summary>What it is called where its words arrive — the transcript badge.</summary>
    public required string Name { get; init; }

    public GatedSource(IAudioSource inner)
    {
        this.inner = inner;
        // Level is measured on the raw buffer before muting, so Heard sees input even while
        // silence goes downstream.
        inner.Samples += buf =>
        {
            if (Heard is { } heard && buf.Length > 0)
            {
                double sum = 0;
                foreach (var s in buf) sum += (double)s * s;
                // Divides by Audio.Rate, so the seconds are right only for a 16kHz mono stream.
                heard(Math.Sqrt(sum / buf.Length) / 32768.0, buf.Length / (double)Audio.Rate);   // seconds pace the caller's adaptivity
            }

            // A zeroed buffer of the same length keeps timing downstream intact; Silenced is
            // polled per buffer.
            Samples?.Invoke(Muted || Silenced?.Invoke() == true ? new short[buf.Length] : buf);
        };
        inner.Ended += why => Ended?.Invoke(why);
    }

    public event Action<short[]>? Samples;
    public event Action<string>?  Ended;

    public volatile bool Muted;

    /// <summary>Conditional muting for a decision the caller makes. It is a predicate rather than a bool
    /// because the caller holds the state and it is read afresh for every buffer.</summary>
    public Func<bool>? Silenced { get; set; }

    /// <summary>RMS (0..1) and the buffer's length in seconds — reported as the source arrives, muted or not.</summary>
    public Action<double, double>? Heard { get; set; }

    public void Start() => inner.Start();
    public void Stop()  => inner.Stop();
}
