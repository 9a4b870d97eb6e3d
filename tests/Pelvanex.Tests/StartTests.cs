/*
 * Covers start-up decisions and helpers: which setup step the exe takes, recognising a copy
 * launched by the 1.x updater, UI string loading and fallback, and persisted settings. It also
 * covers the meeting-end watcher's timing and the update checker against a local file feed.
 * Release writes an installer, a checksum list and a releases JSON into a folder, then returns the
 * feed's file URI. UpdateChecker reads that feed and downloads from it.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Pelvanex.Tests;

public class StartTests
{
    [Fact]
    public void The_exe_runs_installs_upgrades_or_opens_the_installed_copy()
    {
        var installed = Path.Combine(Path.GetTempPath(), "Programs", "Pelvanex", "Pelvanex.exe");
        var download = Path.Combine(Path.GetTempPath(), "Downloads", "Pelvanex.exe");
        // With the first argument true, the step is Run even from a download with the same version
        // installed.
        Assert.Equal(SetupPlan.Step.Run, SetupPlan.Decide(true, download, installed, "2.0.0", "2.0.0"));
        // The running path matches the installed one despite upper case and a trailing slash, so
        // the step is Run though the versions differ.
        Assert.Equal(SetupPlan.Step.Run, SetupPlan.Decide(false, installed.ToUpperInvariant() + "/", installed, "1.0.0", "2.0.0"));
        Assert.Equal(SetupPlan.Step.Install, SetupPlan.Decide(false, download, null, null, "2.0.0"));
        // Versions compare by number: 2.0.10 is newer than 2.0.9, though it sorts first as text,
        // so this is Upgrade; with 2.1.0 installed the next line gives Open.
        Assert.Equal(SetupPlan.Step.Upgrade, SetupPlan.Decide(false, download, installed, "2.0.9", "2.0.10"));
        Assert.Equal(SetupPlan.Step.Open, SetupPlan.Decide(false, download, installed, "2.1.0", "2.0.10"));
    }

    [Fact]
    public void A_copy_started_by_the_1x_updater_takes_its_place()
    {
        // With --updated alone, the second flag is false and the third true; /s in either case
        // sets the second flag and clears the third unless --force-run is also given.
        Assert.Equal(new LegacyUpgrade.Args(true, false, true), LegacyUpgrade.Parse(["--updated"], runningInstalled: false));
        Assert.Equal(new LegacyUpgrade.Args(true, true, false), LegacyUpgrade.Parse(["--updated", "/s"], runningInstalled: false));
        Assert.Equal(new LegacyUpgrade.Args(true, true, true), LegacyUpgrade.Parse(["--updated", "/S", "--force-run"], runningInstalled: false));
        // When running from the installed copy, --updated is not taken as a launch by the updater.
        Assert.False(LegacyUpgrade.Parse(["--updated"], runningInstalled: true).FromUpdater);

        var entries = new[]
        {
            new LegacyUpgrade.Entry("Pelvanex", "Pelvanex", "2.0.0", @"C:\Users\a\AppData\Local\Programs\Pelvanex"),
            new LegacyUpgrade.Entry("{old}", "Pelvanex 1.4", "1.4.2", @"C:\Users\a\AppData\Local\Programs\Pelvanex\"),
        };
        // Both entries point at one folder, one with a trailing backslash, and the 1.4.2 entry is
        // the one found.
        Assert.Equal("{old}", LegacyUpgrade.Find1x(entries)?.Key);
        // An exe in that folder counts even with its name in lower case.
        Assert.True(LegacyUpgrade.PointsAt1x(@"C:\Users\a\AppData\Local\Programs\Pelvanex\pelvanex.exe", @"C:\Users\a\AppData\Local\Programs\Pelvanex"));
    }

    [Fact]
    public void The_ui_speaks_a_loaded_translation_and_its_source_language_otherwise()
    {
        var bundle = new Dictionary<string, IReadOnlyDictionary<string, string>>
        {
            ["en"] = new Dictionary<string, string> { ["上次检查 %@"] = "Last checked %@", ["已用 %lld%%"] = "%lld%% used" },
        };
        // Strings is static state shared across tests, so the finally block reloads an empty
        // bundle in the source language for the tests that follow.
        try
        {
            Strings.Load(bundle, "en");
            Assert.Equal("en", Strings.Language);
            // %@ takes the string argument; in the next key %lld takes 42 and %% becomes a literal
            // %.
            Assert.Equal("Last checked 09:30", Strings.LF("上次检查 %@", "09:30"));
            Assert.Equal("42% used", Strings.LF("已用 %lld%%", 42));
            // A key with no entry in the loaded translation comes back unchanged.
            Assert.Equal("纪要", Strings.L("纪要"));
            // The source language zh-Hans is listed first, then the loaded en.
            Assert.Equal([("zh-Hans", "中文（简体）"), ("en", "English")], Strings.UiLanguages);

            // fr is not in the bundle, so the language falls back to the source and keys are
            // returned as written.
            Strings.Load(bundle, "fr");
            Assert.Equal("zh-Hans", Strings.Language);
            Assert.Equal("上次检查 09:30", Strings.LF("上次检查 %@", "09:30"));
        }
        finally { Strings.Load(new Dictionary<string, IReadOnlyDictionary<string, string>>(), Strings.SourceLanguage); }
    }

    [Fact]
    public void What_the_app_listens_to_is_kept_for_the_next_start()
    {
        // Save writes under Paths.Root, which TestRoot points at a temporary folder, so Load reads
        // back the same settings.
        new AppSettings { ListenSourceValue = ListenSource.Both }.Save();

        Assert.True(AppSettings.Load().HearsBoth);
    }

    [Fact]
    public void A_silent_meeting_is_ended_after_its_countdown_and_speech_cancels_the_countdown()
    {
        var t0 = new DateTimeOffset(2026, 3, 1, 10, 0, 0, TimeSpan.Zero);
        var none = new Dictionary<string, string>();
        // 600 s of silence starts a 60 s countdown; speech at 10 s restarts the silence clock.
        var watch = new MeetingEndWatch(new MeetingEndWatch.Config(SilenceAfter: 600, Countdown: 60), t0);
        watch.Heard(t0.AddSeconds(10));

        // At 609 s only 599 s have passed since speech at 10 s, so no countdown starts; at 610 s
        // the 600 s are reached and Waiting gets deadline 610 + 60 = 670.
        Assert.Null(watch.Tick(t0.AddSeconds(609), none, said: true));
        Assert.Null(watch.Tick(t0.AddSeconds(610), none, said: true));
        Assert.Equal(t0.AddSeconds(670), watch.Waiting?.Deadline);
        // Speech during the countdown cancels it.
        watch.Heard(t0.AddSeconds(630));
        Assert.Null(watch.Waiting);

        // Silence now counts from 630 s: a new countdown starts at 1230 s, and at its deadline,
        // 1290 s, the meeting ends with SilenceEnd and Waiting clears.
        Assert.Null(watch.Tick(t0.AddSeconds(1230), none, said: true));
        Assert.Equal(MeetingEndWatch.Reason.SilenceEnd, watch.Tick(t0.AddSeconds(1290), none, said: true));
        Assert.Null(watch.Waiting);

        // With Silence set to End and nothing said, a tick at 600 s ends the meeting with Nobody.
        var ending = new MeetingEndWatch(new MeetingEndWatch.Config(Silence: MeetingEndWatch.Silence.End), t0);
        Assert.Equal(MeetingEndWatch.Reason.Nobody, ending.Tick(t0.AddSeconds(600), none, said: false));
    }

    [Fact]
    public void A_meeting_ends_once_the_call_app_has_left_for_its_grace_time()
    {
        var t0 = new DateTimeOffset(2026, 3, 1, 10, 0, 0, TimeSpan.Zero);
        // A call app that was seen and then gone ends the meeting after 30 s of absence.
        var watch = new MeetingEndWatch(new MeetingEndWatch.Config(AppGrace: 30), t0);
        var inCall = new Dictionary<string, string> { ["zoom"] = "Zoom" };
        var none = new Dictionary<string, string>();

        // The dictionary value, not its key, is the name AppLeft later carries.
        watch.Tick(t0.AddSeconds(5), inCall, said: true);
        Assert.Null(watch.Tick(t0.AddSeconds(10), none, said: true));
        // The app's return within the grace time clears any wait.
        Assert.Null(watch.Tick(t0.AddSeconds(20), inCall, said: true));
        Assert.Null(watch.Waiting);
        Assert.Null(watch.Tick(t0.AddSeconds(25), none, said: true));
        // Gone again at 25 s, the meeting ends at 25 + 30 = 55 s with the app's display name.
        Assert.Equal(MeetingEndWatch.Reason.AppLeft("Zoom"), watch.Tick(t0.AddSeconds(55), none, said: true));
    }

    static string Release(string folder, string installer, string listed)
    {
        var name = $"Pelvanex-9.1.0-Windows-{UpdateChecker.Arch}.exe";
        File.WriteAllText(Path.Combine(folder, name), installer);
        // The digest is of listed, not of installer, so when the two differ the download cannot
        // match its listed SHA-256; each line is the hex digest, two spaces, then the asset name.
        var digest = Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(listed)));
        File.WriteAllText(Path.Combine(folder, UpdateChecker.ChecksumsName), $"{digest}  {name}\n");
        var feed = Path.Combine(folder, "releases.json");
        // A draft 9.2.0 comes first in the feed, but the checker reports 9.1.0, so drafts are
        // passed over; assets use file URIs, so nothing goes over the network.
        File.WriteAllText(feed, new JsonArray(
            new JsonObject { ["tag_name"] = "v9.2.0", ["draft"] = true, ["assets"] = new JsonArray() },
            new JsonObject
            {
                ["tag_name"] = "v9.1.0", ["html_url"] = "https://example.test/9.1.0",
                ["assets"] = new JsonArray(
                    new JsonObject { ["name"] = name, ["browser_download_url"] = new Uri(Path.Combine(folder, name)).AbsoluteUri, ["size"] = installer.Length },
                    new JsonObject { ["name"] = UpdateChecker.ChecksumsName, ["browser_download_url"] = new Uri(Path.Combine(folder, UpdateChecker.ChecksumsName)).AbsoluteUri }),
            }).ToJsonString());
        return new Uri(feed).AbsoluteUri;
    }

    [Fact]
    public async Task An_update_is_found_in_a_file_feed_and_its_download_verified()
    {
        var folder = TestRoot.Folder("feed");
        DateTimeOffset? remembered = null;
        // The callback receives the time of the check, which must equal LastChecked.
        var updates = new UpdateChecker(null, at => remembered = at) { Feed = Release(folder, "installer", "installer"), Current = "2.0.0" };

        Assert.True(await updates.Check());

        // The tag's leading v is dropped from the reported version.
        Assert.Equal("9.1.0", updates.Available?.Version);
        Assert.Equal(updates.LastChecked, remembered);
        var file = await updates.Download(updates.Available!);
        Assert.Equal("installer", File.ReadAllText(file));
    }

    [Fact]
    public async Task A_download_whose_checksum_does_not_match_is_deleted_and_refused()
    {
        var updates = new UpdateChecker(null, _ => { }) { Feed = Release(TestRoot.Folder("feed"), "tampered", "installer"), Current = "2.0.0" };
        await updates.Check();
        // Counts the PelvanexUpdate-* folders in the temp directory beforehand, so the test can
        // show the refused download leaves no extra folder.
        var downloads = Directory.GetDirectories(Path.GetTempPath(), "PelvanexUpdate-*").Length;

        var refused = await Assert.ThrowsAsync<UpdateChecker.Failure>(() => updates.Download(updates.Available!));

        // The refusal is identified by its Key string.
        Assert.Equal("下载的文件校验不通过", refused.Key);
        Assert.Equal(downloads, Directory.GetDirectories(Path.GetTempPath(), "PelvanexUpdate-*").Length);
    }
}
