/*
 * Runs one meeting from Start to Stop. Start opens a session in the store, may open a partial
 * recording, creates a single-reader channel with a worker task that drains it, and then attaches
 * the audio source. The source callback only queues each buffer with its Elapsed stamp. The worker
 * pads gaps with silence, records each buffer, updates Level and raises Heard. AddLine appends
 * transcript lines, and SetTranslation later fills the lines it left keyed. Stop drains the worker
 * before it closes the recording and ends the session.
 */
namespace Pelvanex;

using System.Linq;

/// <summary>
/// One live meeting: capture, the recording worker, the notes engine and the session that records it.
/// </summary>
public sealed class LiveMeeting
{
    private readonly SessionStore store;
    private readonly NotesEngine notes;
    private readonly AppSettings settings;

    public LiveMeeting(SessionStore store, NotesEngine notes, AppSettings settings)
    {
        this.store = store;
        this.notes = notes;
        this.settings = settings;
        // The lambda reads settings.NotesCode on each call, so a later change to the setting
        // reaches the notes engine.
        notes.Language = () => PelvanexLanguages.EnglishName(settings.NotesCode);
        captionLines = new Dictionary<string, string>();
    }

    public bool Listening
    {
        get;
        private set;
    }

    public string SessionId
    {
        get;
        private set;
    }

    public double Level
    {
        get;
        private set;
    }
    
    private IAudioSource source;
    /// <summary>
    /// Null when not recording; Record then skips every buffer.
    /// </summary>
    private IAudioWriter recorder;

    // A single reader, so no capture callback blocks on the disk.
    private System.Threading.Channels.Channel<(short[] Buf, double At)> audio;

    private Task worker;
    /// <summary>
    /// A Stopwatch timestamp that Elapsed measures from, so buffer stamps and line times are
    /// seconds since Start.
    /// </summary>
    private long began;
    /// <summary>
    /// Counts the lines of the open session and numbers their ids.
    /// </summary>
    private int lines;

    /// <summary>
    /// Lines of the open session that were added without a translation, by the caller's key,
    /// for SetTranslation to fill in.
    /// </summary>
    private readonly Dictionary<string, string> captionLines;

    /// <summary>
    /// Every captured buffer, after it has been recorded.
    /// </summary>
    public event Action<short[]> Heard;

    public event Action Changed;

    public IAudioSource Source => source;

    public void Start(IAudioSource from)
    {
        // A second Start while listening leaves the running meeting untouched.
        if (Listening)
        {
            return;
        }

        var session = store.Begin();
        began = System.Diagnostics.Stopwatch.GetTimestamp();
        SessionId = session.Id;
        lines = 0;
        lock (captionLines)
        {
            captionLines.Clear();
        }

        // Cleared without an event of its own; the Changed at the end of Start covers it.
        Problem = null;
        if (settings.RecordAudio)
        {
            var files = this.store.Audio;
            if (files != null)
            {
                var path = Recording.Partial(Recording.SystemAudio(session.Id));
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    recorder = files.Open(path);
                }
                catch (Exception exc)
                {
                    Log.Debug("live: recording not started " + exc.GetType().Name);
                }

                // A thrown Open and a refused one both leave recorder null, so the meeting runs
                // without a recording.
                if (recorder == null)
                {
                    Log.Debug("live: no recording, the encoder refused");
                }
            }
        }

        audio = System.Threading.Channels.Channel.CreateUnbounded<(short[] Buf, double At)>(
            new System.Threading.Channels.UnboundedChannelOptions
            {
                SingleReader = true
            });

        var reader = audio.Reader;
        // Samples written to the recording so far, padding included; only the worker reads or
        // changes it.
        long fed = 0;
        worker = Task.Run(async () =>
        {
            await foreach (var (buf, at) in reader.ReadAllAsync())
            {
                // Pad the recording with silence for the gap between the buffer's moment and what was written.
                var gap = Recording.Behind(at, fed, buf.Length);
                if (gap > 0)
                {
                    // A new short array is zero-filled, which is silence, and fed grows by the
                    // same amount to stay in step.
                    Record(new short[gap]);
                    fed += gap;
                }

                Record(buf);
                fed += buf.Length;
                // The RMS of the latest buffer only, on a 0 to 1 scale.
                Level = Rms(buf);
                // A listener that throws is logged, so the worker goes on and Stop can end the meeting.
                try
                {
                    Heard?.Invoke(buf);
                }
                catch (Exception exc)
                {
                    Log.Debug("live: a listener failed " + exc.GetType().Name);
                }
            }
        });

        // The source is attached after the channel and worker exist, so its first buffer already
        // has somewhere to go.
        source = from;
        source.Samples += OnSamples;
        source.Start();
        Listening = true;

        notes.Begin(session.Id);

        Log.Debug("live: started " + session.Id);
        Changed?.Invoke();
    }

    /// <summary>
    /// The channel, clock and recording carry on, so the new source's buffers join the same
    /// timeline.
    /// </summary>
    public void SwapSource(IAudioSource next)
    {
        if (!Listening)
        {
            return;
        }

        if (source != null)
        {
            source.Samples -= OnSamples;
            source.Stop();
        }

        source = next;
        source.Samples += OnSamples;
        source.Start();
        Log.Debug("live: source switched");
    }

    private void OnSamples(short[] buf)
    {
        // TryWrite on an unbounded channel does not block the capture thread. The stamp is taken
        // on arrival, so queueing delay does not shift the recording.
        audio?.Writer.TryWrite((buf, Elapsed));
    }
    
    public double Elapsed => System.Diagnostics.Stopwatch.GetElapsedTime(began).TotalSeconds;

    public string AddLine(
        string speaker,
        string src,
        string dst,
        string srcLang,
        string dstLang,
        double? startedAt = null,
        string key = null)
    {
        var caption = HeardText.Clean(src);
        if (!Listening || SessionId is not { } id || caption.Length == 0)
        {
            return null;
        }

        var n = Interlocked.Increment(ref lines);
        // For example, the third line by "me" gets "m3-g"; any other speaker gets an "h" prefix.
        var lineId = $"{(speaker == "me" ? 'm' : 'h')}{n}-g";

        var translation = dst?.Trim();
        var hasDst = translation?.Length > 0;
        // Only untranslated lines are keyed. Reusing a key overwrites the earlier id, so that
        // earlier line can no longer be filled.
        if (key != null && !hasDst)
        {
            lock (captionLines)
            {
                captionLines[key] = lineId;
            }
        }

        store.Append(id, new TranscriptLine
        {
            Id = lineId,
            Speaker = speaker,
            Src = caption,
            Dst = hasDst ? translation : null,
            SrcLang = srcLang,
            DstLang = dstLang,
            T = Math.Round(Math.Max(0, startedAt ?? Elapsed), 2)
        });

        Changed?.Invoke();
        return lineId;
    }

    /// <summary>The translation for a line AddLine left without one.</summary>
    public void SetTranslation(string key, string dst)
    {
        string lineId;
        lock (captionLines)
        {
            // Removing the key under the lock applies a translation at most once per key. An
            // unknown key is ignored.
            if (!captionLines.Remove(key, out lineId))
            {
                return;
            }
        }

        if (SessionId is not { } id || (store.Get(id)?.Lines.FirstOrDefault(l => l.Id == lineId)) is not { } held)
        {
            return;
        }

        // The stored line is copied and the copy is passed to Replace, so the held line is left as
        // it was.
        var line = held.Copy();
        line.Dst = dst.Trim();
        store.Replace(id, line);
        Changed?.Invoke();
    }

    /// <summary>A stamp in the same frame as Elapsed, for work that finished after its moment.</summary>
    public double At(DateTimeOffset t) => Math.Max(0, Elapsed - (DateTimeOffset.Now - t).TotalSeconds);

    /// <summary>Sets the current problem and tells listeners when it changes.</summary>
    public void SetProblem(string problem)
    {
        // Setting the same problem again raises no event.
        if (Problem == problem)
        {
            return;
        }

        Problem = problem;
        Log.Debug("live: problem " + (problem == null ? "cleared" : "set"));
        Changed?.Invoke();
    }

    public void ClearProblem() => SetProblem(null);

    /// <summary>
    /// Best effort. A recording that cannot be written is closed and the meeting goes on.
    /// </summary>
    private void Record(short[] pcm)
    {
        if (recorder == null)
        {
            return;
        }

        try
        {
            recorder.Write(pcm);
        }
        catch (Exception exc)
        {
            Log.Debug($"live: recording failed {exc.GetType().Name} 0x{exc.HResult:X8}, stopped");
            // After a failed write the recording stays closed for the rest of the meeting.
            CloseRecording();
        }
    }

    private void CloseRecording()
    {
        var writer = recorder;
        // The field is cleared before Close, so nothing writes to the writer again even if Close
        // throws.
        recorder = null;
        try
        {
            writer?.Close();
        }
        catch (Exception exc)
        {
            Log.Debug("live: recording close failed " + exc.GetType().Name);
        }
    }

    private static double Rms(short[] buf)
    {
        if (buf.Length == 0)
        {
            return 0;
        }

        double sum = 0;
        foreach (var s in buf)
        {
            sum += s * (double)s;
        }

        // Dividing by 32768 scales full scale to about 1; for example, a buffer of all 16384 gives
        // 0.5.
        return Math.Sqrt(sum / buf.Length) / 32768.0;
    }

    /// <param name="endedAt">When the meeting actually ended, stamped on the session.</param>
    public async Task Stop(DateTimeOffset? endedAt = null)
    {
        if (!Listening)
        {
            return;
        }

        // Cleared first, so AddLine refuses new lines and a second Stop returns at once.
        Listening = false;
        if (source != null)
        {
            source.Samples -= OnSamples;
            source.Stop();
        }

        // Completing the writer lets ReadAllAsync end once the queued buffers are drained.
        // Awaiting the worker means no write can race CloseRecording.
        audio?.Writer.TryComplete();
        if (worker != null)
        {
            await worker;
        }

        CloseRecording();

        var id = SessionId;
        store.End(id, endedAt);

        // Reset because no further buffers will arrive to update it.
        Level = 0;
        Log.Debug($"live: stopped {id}, {lines} lines");
        Changed?.Invoke();

        // The notes engine is finished after the session has been ended in the store.
        notes.Finish();
    }

    /// <summary>Why a connection went away.</summary>
    public string Problem
    {
        get;
        private set;
    }
}
