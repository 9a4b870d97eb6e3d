namespace Pelvanex;

/// <summary>
/// End-of-utterance segmentation for pseudostreaming recognition: the
/// utterance is cut once it has carried real speech and then been quiet for
/// the whole trailing window.  Quietness is judged against an adaptive
/// noise floor — the quietest level heard lately, relaxed so a new steady
/// noise cannot hold the pauses open forever — because an absolute level
/// tuned on clean audio over-splits badly once ambience sits near it.
///
/// Plain struct state, one per stream; the owning stream decides
/// what accumulating means and clears itself when the detector returns
/// true, so the gap that triggered the cut begins the next utterance.
/// </summary>
public struct SpeechEndDetector
{
    /// <summary>
    /// Trailing quiet, in seconds, needed to end an utterance.
    /// </summary>
    public double Silence = 0.4;
    public float MinRms = 0.004f;
    public float FloorFactor = 1.5f;

    private double speech, quiet;
    private bool armed = false;
    private float floor = 0.004f;

    public SpeechEndDetector()
    {
    }

    /// <summary>
    /// Feed one chunk's samples and length; returns true once, when an
    /// utterance that carried real speech has just fallen silent.
    /// </summary>
    public bool Push(ReadOnlySpan<float> samples, double duration)
    {
        float rms = Pcm.Rms(samples);
        // Descend instantly to a new low; otherwise relax slowly so a
        // steady noise stops registering as speech within a second or two.
        // Below MinRms / FloorFactor the threshold is MinRms whatever the
        // floor, so it stops there and digital silence cannot pin it at zero.
        floor = Math.Max(MinRms / FloorFactor, rms < floor ? rms : Math.Min(rms, floor * 1.01f));
        // The threshold never drops below MinRms; with floor 0.01 and factor 1.5, only an RMS of
        // 0.015 or more counts as speech.
        if (rms >= Math.Max(MinRms, floor * FloorFactor))
        {
            speech += duration;
            quiet = 0;
            // Needs 0.2 s of speech in total; the epsilon absorbs rounding when chunk durations
            // are summed.
            if (speech >= 0.2 - 1e-9) armed = true;
            return false;
        }
        quiet += duration;
        bool quietLongEnough = quiet >= Silence - 1e-9;
        // A long enough pause drops any short burst, so isolated clicks under 0.2 s never arm a
        // cut.
        if (quietLongEnough) speech = 0;
        if (armed && quietLongEnough)
        {
            // Disarming makes the detector return true only once per utterance, however long the
            // silence lasts.
            armed = false;
            return true;
        }
        return false;
    }
}
