/*
 * Checks what becomes of an ended session record: transcript search widened by misheard names in
 * its notes, markdown export into a folder, and sharing through a relay answered in-process. Ended
 * builds the same bilingual two-line session with notes in the given store, then ends it. Each
 * test passes its own minute, so the start times differ.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Pelvanex.Tests;

public class RecordsTests
{
    static Session Ended(SessionStore store, int minute)
    {
        var s = store.Begin(new DateTimeOffset(2026, 2, 3, 9, minute, 0, TimeSpan.Zero));
        store.Append(s.Id, new TranscriptLine { Id = "h1-g", Src = "Hello, this is Anna from sales.", Dst = "你好，我是销售部的安娜。", T = 3 });
        // T is seconds from the start, so 3 and 65 later show as 00:03 and 01:05; this line has
        // speaker "me" and Chinese source text.
        store.Append(s.Id, new TranscriptLine { Id = "m2-g", Speaker = "me", Src = "我们下周二发布。", Dst = "We ship next Tuesday.", T = 65 });
        // The term Anna lists Ana as a way it was heard, which the search test relies on.
        store.SetNotes(s.Id, new MeetingNotes
        {
            Summary = "确定了发布日期。", Title = "发布会",
            Topics = [new NoteTopic { Title = "发布日期", Start = 3, Points = ["下周二"] }],
            Terms = [new NoteTerm { Name = "Anna", Heard = ["Ana"] }],
        });
        store.End(s.Id, s.StartedAt.AddMinutes(2));
        return store.Get(s.Id)!;
    }

    [Fact]
    public void A_record_is_found_by_a_name_it_was_misheard_as()
    {
        var s = Ended(new SessionStore(), 10);
        // "ana" is not a substring of "Anna", so the match on h1-g comes only through the Heard
        // list expanding the query.
        var terms = TranscriptSearch.Terms("ana", s.Notes!.Terms);
        Assert.Equal(["h1-g"], TranscriptSearch.Matches(s.Lines, terms));
        // "tuesday" matches the translation "We ship next Tuesday.", so search covers Dst and
        // ignores case; a blank query matches nothing.
        Assert.Equal(["m2-g"], TranscriptSearch.Matches(s.Lines, TranscriptSearch.Terms("tuesday", s.Notes.Terms)));
        Assert.Empty(TranscriptSearch.Matches(s.Lines, TranscriptSearch.Terms("  ", s.Notes.Terms)));
    }

    [Fact]
    public async Task An_ended_record_is_kept_as_markdown_in_the_export_folder()
    {
        var store = new SessionStore();
        var s = Ended(store, 11);
        // The Meetings folder does not exist yet but its parent does, and the export still
        // succeeds.
        var folder = Path.Combine(TestRoot.Folder("export"), "Meetings");
        var settings = new AppSettings { ExportOn = true, ExportFolder = folder };
        var export = new FolderExporter(store, settings, Path.Combine(TestRoot.Folder("index"), "FolderExport.json"));

        export.WriteAll();
        // Idle is awaited so the writes have settled before the file and the state are read.
        await export.Idle();

        var file = export.FileFor(s.Id);
        Assert.NotNull(file);
        var text = File.ReadAllText(file!);
        Assert.Contains("## 纪要", text);
        // The topic starting at 3 s shows as 00:03, and the "me" line at 65 s shows as 01:05
        // labelled 你 with its source text.
        Assert.Contains("### 00:03 发布日期", text);
        Assert.Contains("**01:05** 你： 我们下周二发布。", text);
        Assert.Null(export.Trouble);
        Assert.Empty(export.State.Pending);
    }

    [Fact]
    public async Task An_export_folder_whose_parent_is_gone_stays_pending_as_missing()
    {
        var store = new SessionStore();
        var s = Ended(store, 12);
        // Two levels are missing here, so the exporter reports Missing and keeps the session
        // pending.
        var folder = Path.Combine(TestRoot.Folder("export"), "no-such-parent", "Meetings");
        var export = new FolderExporter(store, new AppSettings { ExportOn = true, ExportFolder = folder },
            Path.Combine(TestRoot.Folder("index"), "FolderExport.json"));

        export.WriteAll();
        await export.Idle();

        Assert.Equal(FolderExporter.Kind.Missing, export.Trouble?.Kind);
        Assert.Contains(s.Id, export.State.Pending);
    }

    [Fact]
    public async Task A_share_is_created_with_a_password_read_back_and_revoked()
    {
        var store = new SessionStore();
        var s = Ended(store, 13);
        // Requests are routed by method and path with query; anything else gets 404, so an
        // unexpected call breaks the share steps.
        var relay = new FakeRelay((method, path, body) => (method, path) switch
        {
            ("POST", "/api/desktop/shares") => (201, """{"id":"sh1","url":"https://share.test/sh1","expiresAt":1893456000}"""),
            ("GET", _) when path.StartsWith("/api/desktop/shares?ids=sh1") => (200, """{"shares":[{"id":"sh1","state":"live","views":4}]}"""),
            ("DELETE", "/api/desktop/shares/sh1") => (204, ""),
            _ => (404, "{}"),
        });
        var shares = new ShareClient(relay.Client());

        var outcome = await shares.Share(s, new ShareClient.Options { Scope = ShareScope.Full, Days = 7, Password = "amber-42-lake" });

        var shared = Assert.IsType<ShareClient.Outcome.Shared>(outcome);
        var sent = JsonNode.Parse(relay.Requests[0].Body)!;
        // The password itself never appears in the request body.
        Assert.DoesNotContain("amber-42-lake", relay.Requests[0].Body);
        // The salt is sent as base64url without padding. Swapping - and _ back and adding ==
        // restores standard base64, which fits a salt whose encoding needs two pad characters,
        // such as 16 bytes in 22 characters.
        var salt = Convert.FromBase64String(sent["password"]!["salt"]!.GetValue<string>().Replace('-', '+').Replace('_', '/') + "==");
        // The relay receives the base64url SHA-256 of the verifier built from password and salt,
        // not the verifier itself.
        Assert.Equal(SharePassword.B64Url(SHA256.HashData(SharePassword.Verifier("amber-42-lake", salt))),
            sent["password"]!["hash"]!.GetValue<string>());
        // The create request carries exactly one Idempotency-Key value.
        Assert.NotNull(relay.Requests[0].Request.Headers.GetValues("Idempotency-Key").Single());

        // The share URL and the plain password are kept locally under the session id.
        var kept = ShareStore.Read(s.Id);
        Assert.Equal("https://share.test/sh1", kept?.Url);
        Assert.Equal("amber-42-lake", kept?.Password);
        Assert.Equal(4, (await shares.GetStats("sh1"))?.Views);

        // Revoke sends DELETE for sh1; the 204 reply yields true and removes the local record.
        Assert.True(await shares.Revoke(shared.Record, s.Id));
        Assert.Null(ShareStore.Read(s.Id));
    }
}
