namespace Pelvanex;

/// <summary>
/// Which of the voices already heard a snippet sounds like, keeping a running sum of the
/// voiceprints of each voice.</summary>
public sealed class VoiceClusterer
{
    /// <summary>
    /// Short snippets may still join a known voice; they are only barred from founding one.
    /// </summary>
    public const double NewSeconds = 2;   // a snippet shorter than this never starts a new voice
    public const float Join = 0.50f;      // only what sounds clearly like a known voice joins it
    public const float StartNew = 0.50f;  // a new voice starts only from a snippet unlike every known one

    private readonly List<float[]> sums = new();

    /// <summary>Voice number this snippet belongs to, creating one if long enough. Null: too short
    /// to say.</summary>
    public int? Label(float[] v, double seconds)
    {
        int best = -1; float bestCos = -1;
        for (int i = 0; i < sums.Count; i++)
        {
            // similarity against the running sum of each voice
            float dot = 0, n = 0;
            for (int k = 0; k < v.Length; k++) { dot += v[k] * sums[i][k]; n += sums[i][k] * sums[i][k]; }
            // Only the sum is normalised, not the snippet, so the score assumes voiceprints of
            // unit length; Epsilon keeps an all-zero sum from dividing by zero.
            float cos = dot / Math.Max(float.Epsilon, MathF.Sqrt(n));
            if (cos > bestCos) { bestCos = cos; best = i; }
        }
        if (best >= 0 && bestCos >= Join)
        {
            // Adding to the sum lets the voice's centre drift toward its recent snippets; its
            // length grows but cosine ignores that.
            for (int k = 0; k < v.Length; k++) sums[best][k] += v[k];
            return best;
        }
        if (seconds < NewSeconds) return null;
        // With both thresholds at 0.50, a snippet reaching here already scored below Join, so this
        // only bites if the two are set apart.
        if (sums.Count != 0 && bestCos >= StartNew) return null;
        // Cloned so a caller reusing its buffer cannot change the stored sum.
        sums.Add((float[])v.Clone());
        return sums.Count - 1;
    }
}
