/*
 * Tests NotesEngine against a FakeRelay whose notes endpoint returns canned model text for
 * sessions seeded in a SessionStore. One test holds the live pass in flight while the meeting
 * finishes, to show the final pass is queued and runs afterwards. Another browses an older meeting
 * during a live pass. The last maps unusable replies, wrong-language replies, rate limits and a
 * signed-out client to engine states without storing notes.
 */
using System.Text.Json.Nodes;

namespace Pelvanex.Tests;

public class NotesTests
{
    /// <summary>
    /// A valid notes reply in Chinese. Its point and conclusion cite L2, the second transcript
    /// line, and its topic cites L1.
    /// </summary>
    const string Chinese = """
        {"title":"发布计划","summary":"Anna 和 Ben 讨论了 Pelvanex Desktop 新版本的发布时间。",
         "topics":[{"start":0,"title":"发布时间","summary":"下周发布。","points":[{"text":"下周二发布","evidence":["L2"]}],"evidence":["L1"]}],
         "conclusions":[{"text":"下周二发布","evidence":["L2"]}],"todos":[],"terms":[]}
        """;

    /// <summary>A relay whose notes endpoint replies with <paramref name="reply" /> as the model's text.</summary>
    static FakeRelay Notes(Func<string, (int Status, string Text)> reply) => new((method, path, body) =>
    {
        // Requests to other paths get an empty object. A 200 wraps the model text as {"text":
        // ...}, and any other status returns an error body.
        if (!path.StartsWith("/api/desktop/notes")) return (200, "{}");
        var (status, text) = reply(body);
        return (status, status == 200 ? new JsonObject { ["text"] = text }.ToJsonString() : """{"error":"no"}""");
    });

    /// <summary>
    /// Starts a session at the given minute and appends lines h1-g, h2-g and so on, at T = 0, 10,
    /// 20 and onward. For example, three lines sit at 0, 10 and 20.
    /// </summary>
    static (SessionStore Store, string Id) Meeting(int lines, int minute)
    {
        var store = new SessionStore();
        var id = store.Begin(new DateTimeOffset(2026, 1, 5, 10, minute, 0, TimeSpan.Zero)).Id;
        for (var i = 0; i < lines; i++)
            store.Append(id, new TranscriptLine { Id = $"h{i + 1}-g", Src = $"We ship the release next Tuesday, part {i + 1}.", T = i * 10 });
        return (store, id);
    }

    [Fact]
    public async Task Live_notes_come_while_the_meeting_runs_and_the_final_pass_asked_for_meanwhile_follows()
    {
        var (store, id) = Meeting(3, 1);
        using var firstReply = new SemaphoreSlim(0);
        var relay = Notes(body =>
        {
            // Only the live pass's prompt says the meeting is still going on. Its reply is blocked
            // until released (at most 20 s), so the test can add a line and finish while that pass
            // is pending.
            if (body.Contains("still going on")) firstReply.Wait(TimeSpan.FromSeconds(20));
            return (200, Chinese);
        });
        var notes = new NotesEngine(new RelayNotesModel(relay.Client()), store);
        var done = new List<string>();
        notes.FinalDone += done.Add;
        var shown = new List<int>();
        notes.Changed += () => { lock (shown) shown.Add(notes.Notes.Covered); };

        notes.Begin(id);
        await TestRoot.Eventually(() => relay.Requests.Count == 1, seconds: 15);
        Assert.Equal(NotesEngine.State.Updating, notes.Status);
        store.Append(id, new TranscriptLine { Id = "h4-g", Src = "Anna writes the announcement.", T = 40 });
        // Finish returns while the final pass is still owed: the session is settling and FinalDone
        // has not fired.
        await notes.Finish();
        Assert.True(notes.Settling(id));
        Assert.Empty(done);

        firstReply.Release();
        await TestRoot.Eventually(() => done.Count == 1);
        var final = store.Get(id)!.Notes!;
        Assert.True(final.Final);
        // The final pass covers four lines, including the one appended during the live pass. Its
        // point time, 10, is that of L2, the second line.
        Assert.Equal(4, final.Covered);
        Assert.Equal("发布时间", final.Topics[0].Title);
        Assert.Equal(10, final.Topics[0].PointTime(0));
        Assert.Contains("has just ended", relay.Requests[1].Body);
        Assert.Equal([id], done);
        Assert.False(notes.Settling(id));
        Assert.Equal(NotesEngine.State.Idle, notes.Status);
        // The live pass's notes were shown before the final ones replaced them.
        Assert.Equal([3, 4], shown.Where(c => c > 0).Distinct());
    }

    [Fact]
    public async Task Browsing_a_stored_meeting_holds_back_neither_the_live_notes_nor_what_is_shown()
    {
        // The stored meeting's notes say they cover 40 lines, so they can be told apart from the
        // live meeting's 3.
        var (store, id) = Meeting(3, 3);
        var stored = store.Begin(new DateTimeOffset(2025, 12, 1, 9, 0, 0, TimeSpan.Zero)).Id;
        store.SetNotes(stored, new MeetingNotes { Summary = "旧的纪要", Covered = 40 });
        var notes = new NotesEngine(new RelayNotesModel(Notes(_ => (200, Chinese)).Client()), store);

        notes.Begin(id);
        notes.Show(stored);
        await TestRoot.Eventually(() => store.Get(id)!.Notes is not null, seconds: 15);

        // The live pass still wrote notes for the running meeting, while the notes shown stayed
        // those of the browsed meeting.
        Assert.Equal(3, store.Get(id)!.Notes!.Covered);
        Assert.Equal("旧的纪要", notes.Notes.Summary);
    }

    [Fact]
    public async Task A_reply_that_is_unusable_or_in_the_wrong_language_is_not_kept_and_relay_errors_set_the_state()
    {
        var (store, id) = Meeting(2, 2);
        var reply = (200, "I cannot help with that.");
        var notes = new NotesEngine(new RelayNotesModel(Notes(_ => reply).Client()), store);

        await notes.Generate(id);
        Assert.Equal(NotesEngine.State.Failed, notes.Status);
        Assert.Null(store.Get(id)!.Notes);

        // A reply that parses but is in English is rejected like unusable text, so no notes are
        // stored.
        reply = (200, Chinese.Replace("发布计划", "Release plan").Replace("Anna 和 Ben 讨论了 Pelvanex Desktop 新版本的发布时间。", "They discussed the release date.")
            .Replace("发布时间", "Release date"));
        await notes.Generate(id);
        Assert.Equal(NotesEngine.State.Failed, notes.Status);
        Assert.Null(store.Get(id)!.Notes);

        reply = (429, "");
        await notes.Generate(id);
        Assert.Equal(NotesEngine.State.RateLimited, notes.Status);

        // A client that is not signed in gives the NoKey state, and still nothing is stored.
        var signedOut = new NotesEngine(new RelayNotesModel(Notes(_ => (200, Chinese)).Client(signedIn: false)), store);
        await signedOut.Generate(id);
        Assert.Equal(NotesEngine.State.NoKey, signedOut.Status);
        Assert.Null(store.Get(id)!.Notes);
    }
}
