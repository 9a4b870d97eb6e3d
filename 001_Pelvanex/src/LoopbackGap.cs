namespace Pelvanex;

using System;

public static class LoopbackGap
{
    /// A lull between packets longer than this counts as a gap in service, not jitter.
    public const double Late = 1.0;

    /// Samples of silence owed for a gap: 0 unless the last packet is at least `Late`
    /// seconds old, otherwise `sinceFed` seconds at 16 kHz.
    public static int Silence(double sinceLastPacket, double sinceFed)
        => !(sinceLastPacket >= Late)
            ? 0
            : (int)(Math.Max(0, sinceFed) * Audio.Rate);
}
