namespace Pelvanex;

/// <summary>Keeps Pelvanex's own playback out of its microphone capture.</summary>
/// <remarks>
/// The capture might be carrying the voice we just played, so the capture is suppressed for the
/// duration of the playback plus a short tail.
/// </remarks>
public sealed class EchoGuard
{
    /// <summary>How long after the last queued frame the sink is still audible: the render buffer and
    /// the room's tail. Errs long, because a clipped tail lets the feedback through at the end.</summary>
    public static readonly TimeSpan Tail = TimeSpan.FromMilliseconds(300);

    private readonly Func<DateTimeOffset> now;
    private readonly object gate = new();
    private DateTimeOffset until = DateTimeOffset.MinValue;

    /// <summary>
    /// The clock can be injected so tests can control time; it defaults to the wall clock.
    /// </summary>
    public EchoGuard(Func<DateTimeOffset>? now = null) => this.now = now ?? (() => DateTimeOffset.Now);

    /// <summary>Whether the setup needs a guard at all: you speak, there are speakers, and a voice
    /// comes back over a cable.</summary>
    public static bool Needed(AudioRoute.Plan plan)
        => plan.Speaks && plan.Speakers is not null && (plan.ThemVoice || plan.ThemSource == AudioRoute.Them.Cable);

    /// <summary>Turns the guard off.</summary>
    public bool Bypass { get; set; }

    /// <summary>A frame of our own voice just went to the speakers.</summary>
    public void Played(int samples, int rate)
    {
        // Played and Busy can run on different threads, so until is read and written under the
        // lock.
        lock (gate)
        {
            var now = this.now();
            // A late or idle stream does not inherit the silence time of the last one.
            var start = until > now ? until : now;
            // Playback queues back to back: 4,800 samples at 48,000 Hz add 100 ms after the later
            // of now and the previous end.
            until = start + TimeSpan.FromSeconds((double)samples / rate);
        }
    }

    /// <summary>Whether capture is to be suppressed now: our voice is still playing or in its tail.</summary>
    public bool Busy
    {
        get
        {
            // Capture stays muted for Tail after the last frame ends; before any playback until is
            // MinValue, so this is false.
            lock (gate) return !Bypass && now() < until + Tail;
        }
    }
}
