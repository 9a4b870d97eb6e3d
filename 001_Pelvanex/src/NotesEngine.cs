using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pelvanex;

/// <summary>Live meeting notes: one compact JSON document per pass, topics tied to the transcript lines they cite.</summary>
public sealed partial class NotesEngine
{
    /// <summary>
    /// The check interval on the timer is 5 seconds, so a pass runs up to 5 seconds after this
    /// interval has elapsed since the last attempt.
    /// </summary>
    public const double Interval = 45; // seconds between partial passes while speech keeps coming
    public const int MaxTopics = 8;
    public const int LiveMaxTopics = 12;
    public const int TopicSummaryLimit = 160;
    /// <summary>
    /// The latest topics a partial pass may still change; the ones before them are frozen, and
    /// Merge receives that frozen count as a parameter.
    /// </summary>
    public const int EditableTopics = 2;
    /// <summary>
    /// Compared against the transcript span in minutes. A transcript of exactly 100 minutes is
    /// still noted in one pass.
    /// </summary>
    public const double SplitMinutes = 100; // a transcript this long is noted in parts, then merged
    /// <summary>
    /// Also the divisor that turns seconds into minutes in Parts. A 150-minute transcript gives
    /// ceil(150 / 60) = 3 parts of 50 minutes each.
    /// </summary>
    public const double PartMinutes = 60;

    public enum State { Idle, Updating, NoKey, InvalidKey, RateLimited, Unreachable, Failed }

    private readonly INotesModel model;
    private readonly SessionStore store;
    private readonly object gate = new();
    private string? sessionId;
    private bool inFlight;
    private DateTime lastAttempt = DateTime.MinValue;
    private string? pendingFinal;
    private string? finalId;
    private string? writtenIn;       // the language the current notes are written in
    private System.Threading.Timer? timer;

    public MeetingNotes Notes { get; private set; } = new();
    public State Status { get; private set; } = State.Idle;

    /// <summary>the language the notes are written in</summary>
    public Func<string> Language { get; set; } = () => "Simplified Chinese";

    /// <summary>
    /// An unrecognised name falls back to Idle instead of throwing. Subscribers are notified in
    /// either case.
    /// </summary>
    public void SimulateStatus(string state)
    {
        Status = Enum.TryParse<State>(state, ignoreCase: true, out var s) ? s : State.Idle;
        Changed?.Invoke();
    }

    /// <summary>when the next scheduled pass will run, or null when there is nothing scheduled</summary>
    public DateTime? NextUpdate
    {
        get
        {
            // No time is given before the first notes exist or while a pass is running, because
            // Tick then follows other rules.
            lock (gate) return sessionId is not null && store.Get(sessionId)?.Notes is { IsEmpty: false } && !inFlight
                ? lastAttempt.AddSeconds(Interval) : null;
        }
    }

    /// <summary>what the notes panel should display: the live session, or a stored one being reviewed</summary>
    public string? ShownId { get; private set; }
    public event Action? Changed;
    public string? GeneratingId { get; private set; }
    public event Action<string>? FinalDone;
    /// <summary>
    /// A session counts as settling from the moment its final pass is queued until it completes.
    /// </summary>
    public bool Settling(string id) { lock (gate) return finalId == id || pendingFinal == id; }

    public NotesEngine(INotesModel model, SessionStore store)
    {
        this.model = model; this.store = store;
    }

    /// <summary>the glossary that biases speech recognition for the current session</summary>
    public IReadOnlyList<string> Glossary() =>
        [.. Notes.Terms.Take(30).Select(t => t.Heard.Count == 0 ? $"{t.Name} ({t.Note})" :
            $"{t.Name} ({t.Note}; misheard as {string.Join(", ", t.Heard)})")];

    /// <summary>
    /// Resets the language and reloads stored notes, so a resumed session continues from its saved
    /// coverage. Setting lastAttempt to now delays the first pass.
    /// </summary>
    public void Begin(string id)
    {
        lock (gate)
        {
            sessionId = id;
            ShownId = id;
            writtenIn = null;
            Notes = store.Get(id)?.Notes ?? new();
            Status = model.Ready ? State.Idle : State.NoKey;
            lastAttempt = DateTime.UtcNow;
        }
        // Any earlier session's timer is dropped first, so only one timer ever calls Tick.
        timer?.Dispose();
        timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        Changed?.Invoke();
    }

    /// <summary>stop the session and bring the notes up to date with everything said</summary>
    public async Task Finish()
    {
        // The timer is stopped before sessionId is cleared, so a tick cannot start a partial pass
        // for a session that is ending.
        timer?.Dispose();
        timer = null;
        string? id;
        // The id is taken and cleared under the lock, so a second Finish call finds null and does
        // not run another final pass.
        lock (gate) { id = sessionId; sessionId = null; }
        if (id is not null) await Update(id, final: true);
    }

    /// <summary>show a stored session's notes in the notes panel</summary>
    public void Show(string id)
    {
        lock (gate)
        {
            ShownId = id;
            Notes = store.Get(id)?.Notes ?? new();
            // Errors left over from a finished live session are cleared when browsing stored
            // notes. They are kept while a session is live.
            if (sessionId is null && Status is State.RateLimited or State.Unreachable or State.Failed)
                Status = State.Idle;
        }
        Changed?.Invoke();
    }

    /// <summary>notes for a stored session: only when its speech has gone and the user asks</summary>
    public async Task Generate(string id)
    {
        // Only one stored session is generated at a time. A second request made meanwhile is
        // ignored, not queued.
        lock (gate) { if (GeneratingId is not null) return; GeneratingId = id; }
        Changed?.Invoke();
        // The finally block always clears GeneratingId, even when the pass throws, so Generate
        // becomes available again.
        try { await Update(id, final: true); }
        finally { lock (gate) GeneratingId = null; Changed?.Invoke(); }
    }

    private void Tick()
    {
        string id;
        lock (gate)
        {
            // A key added after NoKey was set is detected here without restarting the session.
            if (Status == State.NoKey && model.Ready) Status = State.Idle;
            if (sessionId is null || inFlight) return;
            var session = store.Get(sessionId);
            // The live session's own notes, since Notes may be a stored session's being browsed.
            var notes = session?.Notes ?? new MeetingNotes();
            // Nothing is done until there are transcript lines beyond the ones the notes already
            // cover.
            if (session is null || session.Lines.Count <= notes.Covered) return;
            // The first notes are written once there are 3 lines or once more than 20 seconds have
            // passed. Later passes wait the full Interval.
            var due = notes.IsEmpty ? session.Lines.Count >= 3 || (DateTime.UtcNow - lastAttempt).TotalSeconds > 20
                                    : (DateTime.UtcNow - lastAttempt).TotalSeconds >= Interval;
            if (!due) return;
            id = sessionId;
        }
        // The pass is started without waiting for it (fire and forget). The lock has already been
        // released, so Update can take it.
        _ = Update(id, final: false);
    }

    /// <summary>one pass over a session's transcript: a partial one adds the lines the notes do not cover yet, a final one
    /// rewrites the notes from the whole transcript. One pass runs at a time; a final asked for meanwhile runs after it.</summary>
    private async Task Update(string id, bool final)
    {
        lock (gate)
        {
            if (inFlight)
            {
                if (final) pendingFinal = id;
                return;
            }
            inFlight = true;
            if (final) finalId = id;
        }
        try
        {
            if (!model.Ready) { SetStatus(State.NoKey); return; }
            var session = store.Get(id);
            if (session is null || session.Lines.Count == 0) return;
            var lines = session.Lines.ToList();
            var old = session.Notes ?? new MeetingNotes();
            var from = final ? 0 : Math.Min(old.Covered, lines.Count);
            if (from >= lines.Count) return;
            var lang = Language();
            // Settled topics stay as they are, unless the notes were written in another language.
            var frozen = final || (writtenIn is not null && writtenIn != lang) ? 0 : Math.Max(0, old.Topics.Count - EditableTopics);
            var names = SpeakerLabels.Names(session);
            var times = lines.Select(l => l.T).ToList();
            SetStatus(State.Updating);
            var next = final ? await LongFinal(lines, names, lang, lines[0].T) : null;
            if (next is null)
            {
                var raw = await model.Chat(Prompt(old, lines, from, lang, final, names, frozen),
                    (final ? "Write the notes." : "Update the notes.") + " Write them in " + lang + ".",
                    6000, TimeSpan.FromSeconds(90));
                next = Parse(raw, times, lines[from].T);
                if (next is null) { Log.Debug($"notes: {(final ? "final" : "update")} reply unusable"); SetStatus(State.Failed); return; }
                if (!final) next.Topics = Merge(old.Topics, frozen, next.Topics);
            }
            if (!Written(next, lang)) { Log.Debug($"notes: reply not in {lang}, dropped"); SetStatus(State.Failed); return; }
            CarryTimes(old, next);
            next.Covered = lines.Count;
            next.Final = final;
            next.UpdatedAt = DateTimeOffset.Now;
            store.SetNotes(id, next);
            lock (gate)
            {
                writtenIn = lang;
                if (ShownId == id) Notes = next;
            }
            Log.Debug($"notes: {(final ? "final" : "update")} {next.Topics.Count} topics, {lines.Count} lines");
            SetStatus(State.Idle);
        }
        catch (RelayException e)
        {
            Log.Debug("notes: relay refused " + e.Why);
            SetStatus(e.Why switch
            {
                RelayException.Kind.NotSignedIn => State.NoKey,
                RelayException.Kind.RateLimited or RelayException.Kind.Unavailable => State.RateLimited,
                _ => State.Failed,
            });
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            Log.Debug("notes: relay unreachable " + e.GetType().Name);
            SetStatus(State.Unreachable);
        }
        catch (Exception e)
        {
            Log.Debug("notes: pass failed " + e.GetType().Name);
            SetStatus(State.Failed);
        }
        finally
        {
            string? queued;
            lock (gate)
            {
                inFlight = false;
                lastAttempt = DateTime.UtcNow;
                if (final) finalId = null;
                queued = pendingFinal;
                pendingFinal = null;
            }
            if (final) FinalDone?.Invoke(id);
            if (queued is not null) await Update(queued, final: true);
        }
    }

    private void SetStatus(State state)
    {
        Status = state;
        Changed?.Invoke();
    }

    /// <summary>the earliest times the old notes knew for the same points, conclusions and to-dos, kept in the new notes;
    /// a topic starts no later than its earliest point</summary>
    public static void CarryTimes(MeetingNotes old, MeetingNotes next)
    {
        // When two old points share the same text, TryAdd keeps the first time seen for that text.
        var known = new Dictionary<string, double>();
        foreach (var topic in old.Topics)
            for (var i = 0; i < topic.Points.Count; i++)
                if (topic.PointTime(i) is double at) known.TryAdd(topic.Points[i], at);
        foreach (var t in next.Topics)
        {
            // Each point keeps the earlier of its own time and the old time for the same text.
            // Points without either time stay null.
            var times = t.Points.Select((p, i) => Min(t.PointTime(i), known.TryGetValue(p, out var k) ? k : null)).ToList();
            t.PointTimes = times.Any(x => x.HasValue) ? times : null;
            // Min over an empty sequence of nullable doubles is null, so a topic with no timed
            // points keeps its start.
            if (times.Where(x => x.HasValue).Min() is double first && first < t.Start) t.Start = first;
        }
        var items = new Dictionary<string, double>();
        foreach (var item in old.Conclusions.Concat(old.Todos))
            if (item.T is double at) items.TryAdd(item.Text, at);
        foreach (var item in next.Conclusions.Concat(next.Todos))
            item.T = Min(item.T, items.TryGetValue(item.Text, out var k) ? k : null);
    }

    /// <summary>
    /// A null value counts as unknown, not as zero. Min(null, 30) is 30.
    /// </summary>
    private static double? Min(double? a, double? b) => a is null ? b : b is null ? a : Math.Min(a.Value, b.Value);

    /// <summary>whether the notes' summary and topic titles are written in the language</summary>
    public static bool Written(MeetingNotes notes, string language) =>
        Languages.WrittenIn(notes.Summary + string.Concat(notes.Topics.Select(t => t.Title)), language);

    /// <summary>notes for a transcript too long for one model reply: each part is a request small enough to finish,
    /// merged by one more. Null for a transcript a single pass handles.</summary>
    private async Task<MeetingNotes?> LongFinal(List<TranscriptLine> lines, IReadOnlyDictionary<int, string>? names, string lang, double startedAt)
    {
        // A transcript of SplitMinutes or less gives one range, and the caller then uses the
        // single pass.
        var parts = Parts(lines);
        if (parts.Count <= 1) return null;
        var started = DateTime.UtcNow;
        // Every part's prompt includes the earlier lines so its L-numbers are global, and only
        // lines from its range start onward are noted.
        var times = lines.Select(l => l.T).ToList(); // parts are time ranges of the whole transcript, so evidence ids stay global
        // The parts are requested in parallel. One failed part makes the whole method return null.
        var replies = await Task.WhenAll(parts.Select((r, i) =>
            Call(Prompt(new(), lines[..r.End.Value], r.Start.Value, lang, final: true, names,
                part: (i + 1, parts.Count)), "Write the notes for this part. Write them in " + lang + ".")));
        var sections = new List<string>();
        var topics = new List<NoteTopic>();
        for (var i = 0; i < replies.Length; i++)
        {
            var raw = replies[i];
            // A reply counts as unusable when it fails to parse or has no topics.
            var part = raw is null ? null : Parse(raw, times, startedAt);
            if (raw is null || part is null || part.Topics.Count == 0)
            {
                Log.Debug($"notes: final part {i + 1}/{parts.Count} failed, one pass instead");
                return null;
            }
            // Each part's topics stay with it; the rest of its notes goes to the merge.
            var body = JsonNode.Parse(raw[raw.IndexOf('{')..(raw.LastIndexOf('}') + 1)]) as JsonObject;
            if (body is null) return null;
            body.Remove("topics");
            sections.Add(body.ToJsonString(Json.Compact));
            // Each part is thinned to its share of topics, with the last line's time as the end of
            // its final topic.
            topics.AddRange(Thinned(part.Topics, PartTopics(parts.Count), lines[parts[i].End.Value - 1].T));
        }
        var numbered = SpeakerLabels.Voices && SpeakerLabels.Numbers(lines).Count > 0;
        var prompt = MergePrompt(sections, lines, lang, numbered);
        // Two attempts are made, and only the language check leads to a retry. An unparsable reply
        // ends the loop at once.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            var raw = await Call(prompt, "Merge the notes. Write them in " + lang + ".");
            var answer = raw is null ? null : Parse(raw, times, startedAt);
            if (answer is null) break;
            // The merge prompt asks for empty topics, so the topics from the parts replace
            // whatever the model returned.
            answer.Topics = topics; // the parts' wording and left-most anchors are kept exactly as each part wrote them
            if (!Written(answer, lang)) { Log.Debug($"notes: merged reply not in {lang} (attempt {attempt}), dropped"); continue; }
            Log.Debug($"notes: final in {parts.Count} parts -> {answer.Topics.Count} topics in {(int)(DateTime.UtcNow - started).TotalSeconds} s");
            return answer;
        }
        Log.Debug($"notes: merging {parts.Count} parts failed, one pass instead");
        return null;

        async Task<string?> Call(string request, string instruction)
        {
            // Each request allows 6000 of output and 90 seconds. Exceptions become null, so a
            // failure never reaches the caller.
            try { return await model.Chat(request, instruction, 6000, TimeSpan.FromSeconds(90)); }
            catch (Exception e) { Log.Debug("notes: long final call failed " + e.Message); return null; }
        }
    }

    /// <summary>the first frozen topics kept as they are, followed by the topics the model returned for the rest,
    /// within the live topic limit</summary>
    public static List<NoteTopic> Merge(IReadOnlyList<NoteTopic> old, int frozen, IReadOnlyList<NoteTopic> returned)
    {
        // When frozen is larger than the number of old topics, every old topic is kept.
        var keep = old.Take(frozen).ToList();
        // a returned topic titled like a kept one would be a second topic for a subject already on screen
        var fixedTitles = keep.Select(t => t.Title).ToHashSet();
        var fresh = returned.Where(t => !fixedTitles.Contains(t.Title)).ToList();
        // At most one more topic than the unfrozen old ones is taken, counted from the end, so
        // each update adds no more than one new topic.
        var rest = keep.Count == 0 ? fresh : fresh.TakeLast(old.Count - keep.Count + 1).ToList();
        // When everything returned duplicates kept titles, the old notes are returned unchanged.
        if (rest.Count == 0) return old.ToList();
        // while over the limit, the two adjacent kept topics with the smallest gap are joined
        foreach (var t in rest) t.Summary = Shortened(t.Summary);
        // When there are kept topics, one slot is held back for them. With 12 as the limit, rest
        // is capped at 11.
        rest = Capped(rest, LiveMaxTopics - Math.Min(keep.Count, 1));
        // Joining needs two kept topics. With only one kept, the final Capped call folds the
        // trailing rest topics instead.
        while (keep.Count + rest.Count > LiveMaxTopics && keep.Count >= 2)
        {
            // starts[i] is the start of the topic after keep[i], and rest[0] stands in after the
            // last kept topic. Each gap is the time a kept topic spans.
            var starts = keep.Skip(1).Select(t => t.Start).Append(rest[0].Start).ToList();
            var at = 0;
            // The loop starts at 1 because at starts at 0. A tie keeps the earlier pair.
            for (var i = 1; i < keep.Count - 1; i++)
                if (starts[i + 1] - keep[i].Start < starts[at + 1] - keep[at].Start) at = i;
            keep[at] = Joined(keep[at], keep[at + 1]);
            keep.RemoveAt(at + 1);
        }
        return Capped([.. keep, .. rest], LiveMaxTopics);
    }

    /// <summary>two topics of almost the same subject become one, keeping up to four points of both</summary>
    public static NoteTopic Joined(NoteTopic a, NoteTopic b)
    {
        // Takes at least 2 of a's points, and 4 points in total where both topics have enough. For
        // a = 4 and b = 3 this gives 2 + 2, and for a = 1 and b = 4 it gives 1 + 3.
        var take = Math.Min(a.Points.Count, Math.Max(2, 4 - b.Points.Count));
        var takeB = Math.Min(b.Points.Count, 4 - take);
        var times = Enumerable.Range(0, take).Select(a.PointTime).Concat(Enumerable.Range(0, takeB).Select(b.PointTime)).ToList();
        return new NoteTopic
        {
            Start = a.Start,
            Title = a.Title + " / " + b.Title,
            Summary = a.Summary + (a.Summary.Length > 0 && "。！？；".Contains(a.Summary[^1]) ? "" : " ") + b.Summary,
            Points = [.. a.Points.Take(take), .. b.Points.Take(takeB)], Fishbone = a.Fishbone ?? b.Fishbone,
            PointTimes = times.Any(x => x.HasValue) ? times : null
        };
    }

    public static string Shortened(string summary)
    {
        // The limit counts UTF-16 characters, not words.
        if (summary.Length <= TopicSummaryLimit) return summary;
        var cut = summary[..TopicSummaryLimit];
        // The search starts at index 10, so a sentence end earlier than that is skipped. Without a
        // sentence end the text is cut at 160 and gets an ellipsis.
        var at = cut.IndexOfAny("。！？；.!?;".ToCharArray(), 10);
        return at < 0 ? cut.Trim() + "…" : cut[..(at + 1)];
    }

    /// <summary>down to a topic count by folding the last topic into the one before it</summary>
    public static List<NoteTopic> Capped(List<NoteTopic> topics, int count)
    {
        // Works on a copy, so the caller's list is not changed.
        topics = [.. topics];
        // At least one topic always remains, even when count is zero or negative.
        while (topics.Count > Math.Max(1, count))
        {
            var last = topics[^1];
            topics.RemoveAt(topics.Count - 1);
            var second = topics[^1];
            topics.RemoveAt(topics.Count - 1);
            // Times are concatenated in point order, so they stay aligned with the folded points,
            // which have no limit of 4.
            var times = Enumerable.Range(0, second.Points.Count).Select(second.PointTime)
                .Concat(Enumerable.Range(0, last.Points.Count).Select(last.PointTime)).ToList();
            topics.Add(new() { Start = second.Start, Title = second.Title, Summary = second.Summary, Fishbone = second.Fishbone,
                Points = [.. second.Points, .. last.Points], PointTimes = times.Any(x => x.HasValue) ? times : null });
        }
        return topics;
    }

    /// <summary>the request for one pass: the current notes, the transcript lines it covers and the rules of the reply</summary>
    public static string Prompt(MeetingNotes notes, IReadOnlyList<TranscriptLine> lines, int from, string language, bool final,
        IReadOnlyDictionary<int, string>? names = null, int frozen = 0,
        (int Index, int Total)? part = null)
    {
        var numbers = SpeakerLabels.Voices ? SpeakerLabels.Numbers(lines) : new Dictionary<string, int>();
        // An empty notes object is sent as {}, which invites the model to start from nothing.
        var shape = notes.IsEmpty ? "{}" : CompactJson(notes, frozen);
        // Up to two earlier lines are shown as context, never before the first line.
        var context = Math.Max(0, from - 2);
        var when = part is not null ? $"that has just ended. It was long, so it is noted in parts: write the notes for part {part.Value.Index} of {part.Value.Total} only, from the lines below"
                 : final ? "that has just ended. Rewrite them from the whole transcript" : "that is still going on. Update them with the new lines";
        var sb = $"You keep notes for a meeting {when}.\n" +
            $"Write the notes in {language}. Return JSON only.\n";
        if (!final)
        {
            // Topics before the frozen boundary are settled and are not sent back as JSON.
            if (frozen > 0)
                sb += "Earlier topics (settled: kept as they are, do not return them):\n" +
                    string.Join("\n", notes.Topics.Take(frozen).Select(t => $"- {Languages.Clock(t.Start)} {t.Title}: {t.Summary}")) + "\n\n";
            sb += $"Current notes (JSON{(frozen > 0 ? ", latest topics only" : "")}):\n{shape}\n\n";
        }
        // Context lines keep their real L-numbers, so evidence ids stay consistent.
        if (context < from)
            sb += "Already covered (context only):\n" + string.Join("\n", Enumerable.Range(context, from - context).Select(Line)) + "\n\n";
        sb += (final ? "Transcript" : "New lines") + " (id, mm:ss, speaker 对方=the other side / 你=me / a name or 说话人N=one person on the other side, told apart by voice and possibly wrong / 未识别=someone on the other side not identified, text). Speech recognition makes mistakes, often in names: correct them from context, and write a public figure's name as the news spells it.\n";
        sb += string.Join("\n", Enumerable.Range(from, lines.Count - from).Select(Line));
        // The topic cap is one per 3 minutes plus one. A 5-minute span (300 s) gives 2, and 30
        // minutes gives 11, which is cut to 8.
        if (final && from < lines.Count)
        {
            var span = lines[^1].T - lines[from].T;
            var cap = part is not null ? Math.Max(1, Math.Min(PartTopics(part.Value.Total), (int)(span / 180) + 1))
                : Math.Max(1, Math.Min(MaxTopics, (int)(span / 180) + 1));
            sb += $"\n\nThis {(part is null ? "meeting" : "part")} ran {Languages.Clock(span)}: use at most {cap} topic{(cap == 1 ? "" : "s")}.";
        }
        else if (!final && notes.Topics.Count > 0 && lines.Count > 0 && lines[^1].T - notes.Topics[^1].Start < 120)
            sb += $"\n\nThe current topic \"{notes.Topics[^1].Title}\" started at {Languages.Clock(notes.Topics[^1].Start)}, under 2 minutes ago: do not start a new topic in this update; add the new lines to it.";
        else if (!final && notes.Topics.Count == 0)
            sb += "\n\nThese are the first lines: make one topic.";
        // The why flag switches the topic rule to returning only the sent topics plus one new
        // topic.
        return sb + "\n\n" + Format(language, voices: numbers.Count > 0, final, why: frozen > 0);

        string Line(int i)
        {
            var l = lines[i];
            // Numbered voices use the given name for the number, or 说话人N. When voices are numbered
            // but this line has none, the speaker is 未识别.
            var who = l.Speaker == "me" ? "你"
                : numbers.TryGetValue(l.Id, out var n) ? names?.GetValueOrDefault(n) ?? $"说话人{n}"
                : numbers.Count == 0 ? "对方" : "未识别";
            return $"[L{i + 1} {Languages.Clock(l.T)} {who}] {l.Src}";
        }
    }

    /// <summary>
    /// The owner wording differs when voices are numbered, so to-do owners match the labels used in
    /// the transcript.
    /// </summary>
    private static string Format(string language, bool voices, bool final, bool why) =>
        "Return the full notes as one JSON object with exactly these keys:\n" +
        "{\"title\": \"the meeting's name: what it is about, a few words\",\n" +
        " \"summary\": \"2-3 sentences on the whole meeting so far\",\n" +
        " \"topics\": [{\"start\": seconds, \"title\": \"short title\", \"summary\": \"one sentence on the whole topic\", \"points\": [{\"text\": \"key point\", \"evidence\": [\"L4\"]}], \"evidence\": [\"L3\"],\n" +
        "             \"fishbone\": null or {\"question\": \"the problem or question\", \"branches\": [{\"label\": \"2-6 words\", \"detail\": \"one short line\", \"t\": seconds, \"evidence\": [\"L5\"]}]}}],\n" +
        " \"conclusions\": [{\"text\": \"...\", \"evidence\": [\"L7\", \"L8\"]}],\n" +
        " \"todos\": [{\"text\": \"...\", \"owner\": " + (voices ? "the person's label from the transcript (a name like \"George\", or \"说话人2\"), \"你\", or null when unclear" : "\"对方\" or \"你\" or null") + ", \"evidence\": [\"L9\"]}],\n" +
        " \"terms\": [{\"name\": \"correct spelling\", \"note\": \"who or what, a few words\", \"heard\": [\"how it was misrecognised\"]}]}\n" +
        "Rules (be brief: these notes are read at a glance during the meeting):\n" +
        "- title: a name for the whole meeting, like a calendar entry (at most 12 Chinese characters or 6 words; no date, no quotes, not \"会议\" alone). Keep the current title unless the meeting's subject has clearly changed.\n" +
        "- summary: at most 3 short sentences.\n" +
        "- Topics in time order, " + (why ? "returning only the topics in the current notes and at most one new one after them" : $"at most {MaxTopics} in total") +
        ". A topic is a stretch of the meeting, usually 3-10 minutes, not a single remark: start a new one only when the subject clearly changes and the current topic started at least 2 minutes before the newest line" + (final ? "" : "; add at most one new topic per update") + ". Otherwise add to the current one, and merge small neighbouring topics. Keep earlier topics as they are unless new lines correct them. The last topic is the one being discussed now.\n" +
        "- A topic's summary is one sentence on the whole topic, at most 40 Chinese characters or 25 words: as the topic grows, rewrite it; never append to it or narrate what came next (\"最新\", \"又\", \"补充\", \"then\", \"later\").\n" +
        "- At most 4 points per topic, each one short phrase. Merge rather than repeat.\n" +
        "- At most 5 conclusions and only real to-dos (often none).\n" +
        "- Add a fishbone only to a topic that discusses causes, reasons or factors (3-5 branches); otherwise null.\n" +
        "- Every topic, point, branch, conclusion and to-do needs evidence: the ids of the lines that say it. Never state anything the transcript does not say.\n" +
        "- terms: at most 10 in total, replacing less useful ones rather than adding: first names the transcript misspells (heard), then the people, places and jargon a reader would not know. Leave out what everyone knows (a famous company, index or politician) unless it was misheard. name is the correct spelling in the transcript's language (no translation in brackets); heard lists only the wrong forms the transcript used; note is a few words.\n" +
        "- Write the meeting title and every summary, title, point, branch, conclusion and to-do in " + language + ", even when the transcript is in another language. Only term names keep the transcript's spelling.\n" +
        "- Write about what was said, never about the transcript or recognition quality.\n" +
        "- Use empty arrays when there is nothing. No markdown, no text outside the JSON.";

    /// <summary>
    /// Points, conclusions and to-dos are sent as plain text without evidence, so the prompt stays
    /// short. Only topics from the given index onward are included.
    /// </summary>
    private static string CompactJson(MeetingNotes n, int from = 0)
    {
        var root = new JsonObject();
        if (n.Title is not null) root["title"] = n.Title;
        root["summary"] = n.Summary;
        root["topics"] = new JsonArray([.. n.Topics.Skip(from).Select(t => (JsonNode)new JsonObject
        {
            ["start"] = t.Start, ["title"] = t.Title, ["summary"] = t.Summary,
            ["points"] = new JsonArray([.. t.Points.Select(p => (JsonNode)JsonValue.Create(p)!)]),
            ["fishbone"] = t.Fishbone is null ? null : JsonSerializer.SerializeToNode(t.Fishbone, Json.Compact)
        })]);
        root["conclusions"] = new JsonArray([.. n.Conclusions.Select(i => (JsonNode)JsonValue.Create(i.Text)!)]);
        root["todos"] = new JsonArray([.. n.Todos.Select(i => (JsonNode)JsonValue.Create(i.Text)!)]);
        root["terms"] = JsonSerializer.SerializeToNode(n.Terms, Json.Compact);
        return root.ToJsonString(Json.Compact);
    }

    /// <summary>time ranges of a transcript noted in one pass each, cut at even time marks, merged later;
    /// a transcript no longer than SplitMinutes is one range</summary>
    public static List<Range> Parts(IReadOnlyList<TranscriptLine> lines)
    {
        // No lines gives no parts, and the caller treats that like a single pass.
        if (lines.Count == 0) return [];
        var first = lines[0].T; var last = lines[^1].T;
        var minutes = (last - first) / PartMinutes;
        if (minutes <= SplitMinutes) return [new Range(0, lines.Count)];
        var count = (int)Math.Ceiling(minutes / PartMinutes);
        var cuts = new List<int> { 0 };
        var step = (last - first) / count;
        for (var i = 1; i < count; i++)
        {
            var mark = first + step * i;
            var at = -1;
            // Each cut is the first line at or after its time mark.
            for (var l = 0; l < lines.Count; l++) if (lines[l].T >= mark) { at = l; break; }
            // A cut that does not move past the previous one is skipped, so no range is empty. A
            // long silence can therefore produce fewer parts.
            if (at > cuts[^1]) cuts.Add(at);
        }
        cuts.Add(lines.Count);
        return cuts.Zip(cuts.Skip(1), (a, b) => new Range(a, b)).ToList();
    }

    /// <summary>topics a merge keeps per part: eight shared out among the parts, at least two each</summary>
    public static int PartTopics(int parts) => Math.Max(2, 8 / Math.Max(1, parts));

    /// <summary>topics joined at neighbouring boundaries while there are more than count: neighbours naming the same
    /// subject first, otherwise the pair spanning the shortest time</summary>
    public static List<NoteTopic> Thinned(IReadOnlyList<NoteTopic> topics, int count, double end)
    {
        var list = topics.ToList();
        while (list.Count > Math.Max(1, count))
        {
            // neighbours naming the same subject are joined first, keeping the earlier one's title and summary
            var same = Enumerable.Range(0, list.Count - 1).FirstOrDefault(i => Subject(list[i].Title) == Subject(list[i + 1].Title), -1);
            var boundary = same;
            // otherwise the pair spanning the shortest time is joined
            if (boundary < 0) { boundary = 0; for (var i = 1; i < list.Count - 1; i++) if (Score(i) < Score(boundary)) boundary = i; }
            var joined = Joined(list[boundary], list[boundary + 1]);
            // Same-subject joins keep the earlier title and summary instead of the " / " title
            // from Joined.
            if (same >= 0) { joined.Title = list[boundary].Title; joined.Summary = list[boundary].Summary; }
            list[boundary] = joined;
            list.RemoveAt(boundary + 1);
        }
        return list;
        double Score(int i) => (i + 2 < list.Count ? list[i + 2].Start : end) - list[i].Start;
    }

}
