/*
 * Their leg's captions reach a CaptionTracker either from the leg's own caption events or from a
 * MingCaptionLeg that posts transcribed segments, some already translated. Tracker events return
 * through the worker queue into Caption, which keeps one showing line in captionLive and records
 * finished lines through Lined. A line recorded before its translation arrives is kept in
 * captionPending, so a late translation surfaces through LineTranslated under its CaptionKey.
 * MingLeg and MakeCaptions read the delegates stored by WithTranscriber and WithCaptions with a
 * null-forgiving read, so those delegates are expected to be set first.
 */
namespace Pelvanex;

/// <summary>
///     Captions of their voice: a caption tracker fed either by the model leg's own captions or by
///     the plan's Ming transcriber, with translations arriving per line.
/// </summary>
public sealed partial class Interpreter
{
    public Interpreter WithTranscriber(TranscribeSegment transcribe)
    {
        transcribeSegment = transcribe;
        return this;
    }

    public Interpreter WithCaptions(
        Func<string, IReadOnlyList<IReadOnlyDictionary<string, string>>, string, Task<string>> translate)
    {
        captionTranslator = translate;
        return this;
    }

    /// <summary>
    ///     Their leg when captions come from the Ming transcriber. If the relay turns Ming off, the
    ///     legs restart without it.
    /// </summary>
    private ILiveLeg MingLeg(
        RelayClient.TranslationPlan plan, RelayClient.TranslationPlan.Transcriber transcriber, Options options)
    {
        // Copied to a local so the leg's callback keeps using the delegate that was set when the
        // leg was built.
        TranscribeSegment transcribe = transcribeSegment!;
        var leg = new MingCaptionLeg(
            GeminiLiveLeg.Plan.From(GeminiLiveLeg.Direction.RemoteToUser, plan, false, transcriber.Model),
            (wav, ct) => transcribe(transcriber, wav, options.MyLanguage, options.TheirLanguage, ct))
        {
            Delay = Delay,
        };
        leg.Heard += h => Post(() =>
        {
            // Events from a leg that has since been replaced are dropped.
            if (ReferenceEquals(leg, them))
                MingHeard(h);
        });
        leg.Disabled += () => Post(() =>
        {
            if (!ReferenceEquals(leg, them))
                return;
            Log.Debug("interpreter: Ming captions turned off by the relay, back to transcribe-live");
            // With mingOff set, the next Connect builds a caption-model leg instead; Start clears
            // it.
            mingOff = true;
            RestartLegs();
        });
        return Wire(leg);
    }

    private void MingHeard(RelayClient.CaptionTranscription h)
    {
        if (captions is null)
            return;
        // A segment that already carries a translation goes in as a pair; otherwise only the
        // source text is passed on, as final.
        if (h.Translation is { } translation)
            captions.Heard(h.Original, translation);
        else
            captions.Final(h.Original);
    }

    private CaptionTracker MakeCaptions(string target)
    {
        var translate = captionTranslator!;
        var tracker = new CaptionTracker((text, context) => translate(text, context, target));
        tracker.Changed += e => Post(() => Caption(e));
        tracker.Logged += m => Log.Debug("captions: " + m);
        return tracker;
    }

    public static string CaptionKey(int id)
    {
        // For example, id 7 gives "c7", the key shared by Lined and LineTranslated.
        return $"c{id}";
    }

    private void Caption(CaptionTracker.Event e)
    {
        Options? options = Current;
        if (options is null)
            return;

        switch (e)
        {
            case CaptionTracker.Event.Source source:
                // A new id means the previous line is done, so it is recorded first, untranslated
                // if it has to be.
                if (captionLive?.Id != source.Id)
                {
                    RecordLiveCaption();
                    captionLive = (source.Id, source.Text, Now(), false);
                }
                else
                {
                    captionLive = captionLive.Value with { Text = source.Text };
                }

                // Noise shows as an empty live line but is still tracked.
                LiveThem = HeardNoise.Is(source.Text) ? ("", "") : (source.Text.Trim(), "");
                Words?.Invoke();
                break;

            case CaptionTracker.Event.Translation translation:
                if (captionLive is { } live && live.Id == translation.Id)
                {
                    RecordCaption(translation.Id, live.Text, translation.Text, live.StartedAt);
                    // Marked as recorded so that RecordLiveCaption does not record it a second
                    // time.
                    captionLive = live with { Recorded = true };
                    LiveThem = HeardNoise.Is(live.Text)
                        ? ("", "")
                        : (live.Text.Trim(), (translation.Text ?? "").Trim());
                }
                else if (captionPending.Remove(translation.Id) && translation.Text is { Length: > 0 } text)
                {
                    LineTranslated?.Invoke(CaptionKey(translation.Id),
                        HeardText.FullWidthPunctuation(text.Trim(), options.MyLanguage));
                }

                break;
        }

        Emit();
    }

    /// <summary>Records the caption line still showing, untranslated, if it was not recorded yet;
    ///     its translation may follow through <see cref="LineTranslated" />.</summary>
    private void RecordLiveCaption()
    {
        if (captionLive is not { } live)
            return;
        captionLive = null;
        // Clearing captionLive first means that a second call does nothing.
        if (live.Recorded || HeardNoise.Is(live.Text))
            return;
        captionPending.Add(live.Id);
        // The id is pending before the line goes out, so a translation posted afterwards finds it.
        RecordCaption(live.Id, live.Text, null, live.StartedAt);
    }

    private void RecordCaption(int id, string src, string? dst, DateTimeOffset startedAt)
    {
        Options? options = Current;
        if (options is null)
            return;
        if (HeardNoise.Is(src))
        {
            Log.Debug("interpreter: a caption was only noise, left out");
            return;
        }

        if (dst is not null)
        {
            var (s, d, srcLang, dstLang) = Recorded(src.Trim(), dst.Trim(), options.TheirLanguage, options.MyLanguage);
            Lined?.Invoke(new Line("them", s, d, srcLang, dstLang, startedAt, CaptionKey(id)));
            return;
        }

        // No translation: Dst is null and the source is punctuated for their language.
        Lined?.Invoke(new Line("them", HeardText.FullWidthPunctuation(src.Trim(), options.TheirLanguage), null,
            options.TheirLanguage, options.MyLanguage, startedAt, CaptionKey(id)));
    }
}
