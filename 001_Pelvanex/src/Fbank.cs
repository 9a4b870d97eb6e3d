namespace Pelvanex;

/// <summary>
/// Kaldi-style fbank features for the voiceprint model.
/// 80 mel bins, 25 ms frames, 10 ms hop, Hann window raised to 0.85, preemphasis 0.97,
/// log mel energies, DC offset removed from each frame, mean removed across the snippet.</summary>
public static class Fbank
{
    public const int Bins = 80;
    public const int FrameLength = 400;      // 25 ms at 16 kHz
    public const int Shift = 160;            // 10 ms
    public const int FftSize = 512;          // next power of two, 257 bins

    /// <summary>Seconds. Shorter snippets give no features.</summary>
    public const double MinSeconds = 0.5;
    /// <summary>Seconds. Longer snippets are cut here.</summary>
    public const double MaxSeconds = 20;

    public static float[]? Features(short[] samples)
    {
        // At 16 kHz this is 8000 samples; anything shorter gives null.
        if (samples.Length < MinSeconds * Audio.Rate) return null;
        // only the first MaxSeconds are used
        samples = samples[..Math.Min(samples.Length, (int)(MaxSeconds * Audio.Rate))];
        // 16 kHz and 20 s: 320000 samples give 1 + 319600 / 160 = 1998 frames.
        int frames = 1 + (samples.Length - FrameLength) / Shift;
        // Fifty frames need 400 + 49 × 160 = 8240 samples, a little over the half-second minimum.
        if (frames < 50) return null;

        int bins = FftSize / 2 + 1;
        var feats = new float[frames * Bins];
        var re = new double[FftSize];
        var im = new double[FftSize];
        var power = new double[bins];
        for (int f = 0; f < frames; f++)
        {
            int at = f * Shift;
            double mean = 0;
            for (int i = 0; i < FrameLength; i++) mean += samples[at + i];
            mean /= FrameLength;
            var frame = new double[FrameLength];
            for (int i = 0; i < FrameLength; i++) frame[i] = samples[at + i] - mean;
            // preemphasis runs backwards so each x[i−1] is still unfiltered when x[i] reads it
            for (int i = FrameLength - 1; i > 0; i--) frame[i] -= 0.97 * frame[i - 1];
            // The first sample has no predecessor, so it is scaled by itself, leaving 0.03 of it.
            frame[0] -= 0.97 * frame[0];

            Array.Clear(im);
            for (int i = 0; i < FftSize; i++) re[i] = i < FrameLength ? frame[i] * window[i] : 0;
            Fft(re, im);
            for (int i = 0; i < bins; i++) power[i] = re[i] * re[i] + im[i] * im[i];

            for (int b = 0; b < Bins; b++)
            {
                double sum = 0;
                for (int i = 0; i < bins; i++) sum += banks[b, i] * power[i];
                // The floor keeps a silent frame from giving log 0 = −∞.
                feats[f * Bins + b] = (float)Math.Log(Math.Max(sum, 1.1920929e-7));
            }
        }

        // Each bin's mean across the whole snippet is removed
        for (int b = 0; b < Bins; b++)
        {
            double sum = 0;
            for (int f = 0; f < frames; f++) sum += feats[f * Bins + b];
            float mean = (float)(sum / frames);
            for (int f = 0; f < frames; f++) feats[f * Bins + b] -= mean;
        }
        return feats;
    }

    // Hann window raised to the power 0.85
    private static readonly double[] window = Enumerable.Range(0, FrameLength)
        .Select(i => Math.Pow(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (FrameLength - 1)), 0.85)).ToArray();

    private static readonly double[,] banks = MakeBanks();

    private static double[,] MakeBanks()
    {
        // low_freq 20, high_freq 0, so high = 8000 + 0 = 8000
        static double Mel(double m) => 1127.0 * Math.Log(1 + m / 700);
        int bins = FftSize / 2 + 1;
        double high = Mel(8000), step = (high - Mel(20)) / (Bins + 1);

        var banks = new double[Bins, bins];
        for (int b = 0; b < Bins; b++)
        {
            double left = Mel(20) + b * step, center = left + step, right = center + step;
            // The Nyquist bin 256 is never weighted, so it stays zero in every bank.
            for (int i = 0; i < FftSize / 2; i++)
            {
                // Bin i sits at i × 16000 / 512 Hz, 31.25 Hz per bin.
                double m = Mel(i * (double)Audio.Rate / FftSize);
                double weight = Math.Min((m - left) / (center - left), (right - m) / (right - center));
                // Weights outside the triangle are negative and are left at zero.
                if (weight > 0) banks[b, i] = weight;
            }
        }
        return banks;
    }

    /// <summary>
    /// In place, radix 2: the length must be a power of two. This reorders by bit reversal, then
    /// runs the butterflies.
    /// </summary>
    private static void Fft(double[] re, double[] im)
    {
        int n = re.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; j ^= bit, bit >>= 1) ;
            j ^= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            double ang = -2 * Math.PI / len, wr = Math.Cos(ang), wi = Math.Sin(ang);
            for (int start = 0; start < n; start += len)
            {
                double cr = 1, ci = 0;
                for (int k = 0; k < len / 2; k++)
                {
                    int i = start + k, j = i + len / 2;
                    double tr = re[j] * cr - im[j] * ci, ti = re[j] * ci + im[j] * cr;
                    re[j] = re[i] - tr; im[j] = im[i] - ti;
                    re[i] += tr; im[i] += ti;
                    (cr, ci) = (cr * wr - ci * wi, cr * wi + ci * wr);
                }
            }
        }
    }
}
