namespace Pelvanex;

/// <summary>
/// Small PCM helpers for the capture loop: resampling to a model's rate and
/// a level meter that every platform can reuse instead of re-deriving it.
/// </summary>
public static class Pcm
{
    /// <summary>Root mean square, the loudness measure the gates speak.</summary>
    public static float Rms(ReadOnlySpan<float> x)
    {
        if (x.IsEmpty) return 0f;
        double sum = 0;
        // Summing in double keeps precision on long chunks.
        foreach (float v in x) sum += v * v;
        return (float)Math.Sqrt(sum / x.Length);
    }

    /// <summary>
    /// A 0..1 meter for one captured chunk, 20 * log10(rms) scaled so that
    /// -60 dBFS reads 0 and 0 dBFS reads 1.
    /// </summary>
    public static float MeterLevel(ReadOnlySpan<float> samples)
    {
        float rms = Rms(samples);
        // Guards log10 of zero; an RMS of 0.001 is -60 dBFS and reads 0, and 0.1 is -20 dBFS and
        // reads about 0.67.
        return rms <= 0 ? 0 : Math.Clamp((20 * MathF.Log10(rms) + 60) / 60, 0f, 1f);
    }

    /// <summary>Scale signed 16-bit samples to float in [-1, 1).</summary>
    public static float[] FromInt16(ReadOnlySpan<short> s)
    {
        float[] r = new float[s.Length];
        // Dividing by 32768 maps -32768 to -1 and 32767 to just under 1.
        for (int i = 0; i < s.Length; i++) r[i] = s[i] / 32768f;
        return r;
    }

    /// <summary>
    /// Linear-interpolation resample; adequate for speech whose energy sits
    /// far below the target Nyquist.
    /// </summary>
    public static float[] Resample(ReadOnlySpan<float> x, int from, int to)
    {
        if (from == to || x.IsEmpty) return x.ToArray();
        // The long cast prevents overflow; 16000 samples from 48000 to 16000 Hz give 5333.
        int n = (int)((long)x.Length * to / from);
        float[] result = new float[n];
        double ratio = (double)from / to;
        for (int i = 0; i < n; i++)
        {
            double position = i * ratio;
            int source = (int)position;
            double fraction = position - source;
            // Indexes are clamped so the last output samples repeat the final input rather than
            // read past it.
            float a = x[Math.Min(source, x.Length - 1)];
            float b = x[Math.Min(source + 1, x.Length - 1)];
            result[i] = (float)(a + (b - a) * fraction);
        }
        return result;
    }
}
