namespace Pelvanex;

/// <summary>Where a floor lies when nothing lower recurs.</summary>
/// <remarks>
/// The gate exists to keep a fan and an air vent out of the room's ears, and the source already knows how
/// loudly it hisses — read that. One floor will not do: the microphone's sits near the top of its own
/// range and the loopback's is barely above silence, so the same constant that cuts the first off lets
/// every ordinary breath of the second through.
/// </remarks>
public sealed class VoiceGate
{
    public const double Fixed  = 0.01;     // the ear's tuning, and the highest the gate goes
    public const double Lowest = 0.0015;   // never below this: a source that went fully silent cannot start

    private readonly List<double> quietest = [];
    private double second      = double.PositiveInfinity;
    private double elapsed;

    /// <summary>
    /// Doubling the 20th percentile of the last thirty per-second minimums; e.g. a floor of 0.003
    /// gives 0.006, clamped to 0.0015..0.01.
    /// </summary>
    public double Threshold =>
        quietest.Count < 3
            ? 0.004                                            // not enough history yet
            : Math.Min(Fixed, Math.Max(Lowest, quietest.Order().ElementAt(quietest.Count / 5) * 2));

    public bool Voiced(double rms, double seconds)
    {
        // Judged before this frame's level enters the history, so a loud frame cannot raise the
        // bar it is measured against.
        var voiced = rms >= Threshold;

        second  = Math.Min(second, rms);     // judged against the floor it was compared to — one that moved would accuse itself
        elapsed += seconds;

        // Thirty-three 30ms frames sum to 0.99 and a thirty-fourth passes one second; the
        // tolerance absorbs rounding when lengths add to exactly one.
        if (elapsed >= 0.999999999)          // summed frame lengths fall just short of a whole second
        {
            quietest.Add(second);
            if (quietest.Count > 30) quietest.RemoveAt(0);   // recent history: the room does not stay doing what it did when you sat down
            second  = double.PositiveInfinity;
            elapsed = 0;
        }

        return voiced;
    }
}
