/*
 * Serves a single named pipe from a background thread: each connection carries one text line,
 * which is run as a command on the WPF dispatcher thread, and one JSON line comes back. Start owns
 * the server loop, and when Paths.Dev is false it lets only a fixed allow-list through. Run splits
 * the line into a command word and an argument and acts on the Controller. Most cases then jump to
 * the shared "state" case, so the reply is the app's state snapshot. Send is the matching client,
 * and both sides take the pipe name from the same Pipe property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;

namespace Pelvanex.App;

/// <summary>The app's control pipe, so a script can drive a running notes
/// view, state, and meeting; release builds accept only the setup, records and link commands.</summary>
static class DebugServer
{
    /// <summary>
    /// The dev and non-dev builds listen on different pipe names, so one build's Send never reaches
    /// the other build's server.
    /// </summary>
    static string Pipe => Paths.Dev ? "pelvanex-dev" : "pelvanex";

    /// <summary>
    /// Each loop iteration serves exactly one client and then disposes the pipe. The next iteration
    /// creates a fresh server, so every request needs its own connection. IsBackground keeps the
    /// thread from holding the process open.
    /// </summary>
    public static void Start(Controller app) => new Thread(() =>
    {
        while (true)
        {
            try
            {
                // A maximum of one instance means only one process can own this pipe name. A
                // second server with the same name throws, and the catch below then logs it and
                // retries every 200 ms.
                using var server = new NamedPipeServerStream(Pipe, PipeDirection.InOut, 1);
                server.WaitForConnection();
                using var reader = new StreamReader(server);
                using var writer = new StreamWriter(server) { AutoFlush = true };
                // ReadLine returns null when the client disconnects without sending anything, and
                // that null becomes the empty command.
                var line = reader.ReadLine() ?? "";
                // When the line is rejected, continue leaves the using scope, so the error reply
                // is written and the pipe is disposed before the next wait.
                if (!Paths.Dev && line is not ("show records" or "setup status" or "setup quit" or "setup opened")
                    && !line.StartsWith("url ")) { writer.WriteLine("{\"error\":\"dev builds only\"}"); continue; }
                // Invoke runs Run synchronously on the UI thread and blocks this thread until it
                // finishes. An exception thrown inside Run comes back out here, and the loop's
                // catch ends that connection without a reply.
                var response = app.Dispatcher().Invoke(() => Run(app, line));
                writer.WriteLine(response.ToJsonString());
            }
            catch (Exception ex) { Log.Debug("debug: " + ex.GetType().Name); Thread.Sleep(200); }
        }
    })
    { IsBackground = true, Name = "DebugServer" }.Start();

    /// <summary>
    /// The Controller argument is ignored; the result is always the current WPF application's
    /// dispatcher.
    /// </summary>
    static System.Windows.Threading.Dispatcher Dispatcher(this Controller a) => System.Windows.Application.Current.Dispatcher;

    static JsonObject Quitting(Controller app) { app.Quit(); return new JsonObject { ["ok"] = true }; }

    static JsonObject Opened(Controller app) { app.FromInstaller(); return new JsonObject { ["ok"] = true }; }

    static JsonObject Run(Controller app, string line)
    {
        // The split is on the first space only, so the argument keeps its inner spaces. For
        // example, "export folder C:\My Notes" gives the command "export" and the argument "folder
        // C:\My Notes".
        var parts = line.Trim().Split(' ', 2);
        var (command, arg) = (parts[0], parts.Length > 1 ? parts[1].Trim() : "");
        // Status polls are not logged. Every other line logs only its command word, never its
        // argument.
        if (line != "setup status") Log.Debug("debug: " + command);
        switch (command)
        {
            case "setup":
                switch (arg)
                {
                    case "status": return new JsonObject { ["listening"] = app.Live.Listening };
                    case "quit": return Quitting(app);
                    // Any setup argument other than status or quit, including an empty one, is
                    // treated as the installer having opened the app.
                    default: return Opened(app);
                }
            // From here on, cases that end in goto case "state" perform their action and then
            // reply with app.State().
            case "start": app.StartChecked(() => app.NewSource()); goto case "state";
            case "stop": app.StopListening(); goto case "state";
            case "end": app.RequestStop(); goto case "state";
            case "notesproblem": app.Notes.SimulateStatus(arg); goto case "state";
            case "feed": app.StartChecked(() => new FileAudioSource(arg)); goto case "state";
            case "sample": app.PlaySample(); goto case "state";
            // Every argument except "subtitles" selects the notes view.
            case "view": app.SetView(arg == "subtitles" ? "subtitles" : "notes"); goto case "state";
            // The setting is saved before the change notification, so handlers read the persisted
            // value.
            case "capture": app.Settings.ShowInCapture = arg == "on"; app.Settings.Save(); app.CaptureSettingChanged(); goto case "state";
            case "show":
                if (arg == "records") { app.ShowRecords(); goto case "state"; }
                if (arg.StartsWith("settings"))
                {
                    app.ShowSettings();
                    // "settings" is eight characters plus a space, so arg[9..] is the page name;
                    // "settings speak" opens the "speak" page.
                    if (arg.Length > 9) app.SettingsPage(arg[9..]);
                    goto case "state";
                }
                if (arg == "flyout") { app.ShowFlyout(); goto case "state"; }
                if (arg == "menu") { app.ShowMenu(); goto case "state"; }
                if (arg.StartsWith("onboarding"))
                {
                    // "onboarding" is ten characters. "onboarding 3" passes 3, and a missing or
                    // non-numeric value passes null.
                    app.ShowOnboarding(int.TryParse(arg[10..].Trim(), out var skip) ? skip : null);
                    goto case "state";
                }
                // Any other argument to show, including an empty one, opens the notes window.
                app.ShowNotes(); goto case "state";
            case "hide": if (arg == "notes") app.HideNotes(); goto case "state";
            case "toast": app.Toast(Strings.L("纪要整理好了"), Strings.LF("%@ · 点这里打开", "Test"), () => app.ShowRecords()); goto case "state";
            // Either "" or "off" clears the problem; any other text becomes the problem value.
            case "problem": app.Live.SetProblem(arg is "" or "off" ? null : arg); goto case "state";
            case "speak": app.SetMic(arg == "on"); goto case "state";
            case "voice": app.SetRemoteVoice(arg == "on"); goto case "state";
            case "langs":
            {
                // "langs en,zh" sets theirs to en and mine to zh. A single value changes only
                // theirs.
                var langs = arg.Split(',');
                app.SetTheirs(langs[0]);
                if (langs.Length > 1) app.SetMine(langs[1]);
                goto case "state";
            }
            case "route":
                app.RefreshRoute();
                goto case "state";
            case "connectfail":
                // The value is applied only while an interpreting session exists. int.Parse throws
                // on a non-numeric argument.
                if (app.Interpreting is { } ic) ic.DebugFailConnects = int.Parse(arg);
                goto case "state";
            case "signin": app.SignIn(); goto case "state";
            case "devlogin": app.Relay.DevLogin(arg.Length > 0 ? arg : null); goto case "state";
            case "signout": app.Relay.SignOut(); goto case "state";
            // This replies with the account state rather than the general state snapshot.
            case "account": app.Relay.RefreshAccount(); return app.AccountState();
            case "url": app.HandleLink(arg); return new JsonObject { ["ok"] = true };
            case "talkkey":
                // "choose" opens the speak settings page and starts key capture if a settings
                // window is open. Any other argument is matched against TalkKey names, and an
                // unknown name changes nothing. Either way, the reply reports the current key.
                if (arg == "choose") { app.ShowSettings(); app.SettingsPage("speak"); app.OpenSettings?.StartChoosingKey(); }
                else if (TalkKey.All.FirstOrDefault(k => k.Name == arg) is { } key) app.SetTalkKey(key);
                return new JsonObject { ["talkKey"] = PushToTalk.Current.Name };
            case "speakers": app.Settings.SpeakerVoices = arg == "on"; app.Settings.Save(); app.SettingsChanged(); goto case "state";
            case "record": app.RecordCable(arg); goto case "state";
            case "speaker":
                // The defaults are captured before the cable is made the default for flows 0, 1
                // and 2. For "install", those captured defaults are then handed to
                // GiveBackDefaults.
                if (arg is "cable" or "install" && Endpoints.Cable() is { } c)
                {
                    var w = Endpoints.Defaults();
                    for (var flow = 0; flow < 3; flow++) Endpoints.SetDefault(c.Id, flow);
                    if (arg == "install") CableInstaller.GiveBackDefaults(w);
                }
                else if (arg == "restore") Endpoints.RestoreSpeaker();
                else if (arg == "notify") { app.Settings.CableSpeakerNotified = false; app.NotifyCableSpeaker(); }
                // The defaults string lists the flows in key order, each marked cable or real, for
                // example "0=cable 1=real 2=real".
                return new JsonObject
                {
                    ["onCable"] = Endpoints.SpeakerIsCable(),
                    ["speaker"] = Endpoints.Default(Endpoints.Flow.Render)?.Name,
                    ["notified"] = app.Settings.CableSpeakerNotified,
                    ["defaults"] = string.Join(" ", Endpoints.Defaults().OrderBy(d => d.Key)
                        .Select(d => d.Key + "=" + (Endpoints.CableIds().Contains(d.Value) ? "cable" : "real"))),
                };
            // "open ID transcript" opens that view of the record; without a second word, the notes
            // view is used.
            case "open": { var p = arg.Split(' '); app.OpenRecord(p[0], p.Length > 1 ? p[1] : "notes"); goto case "state"; }
            case "play": app.Play(arg); goto case "state";
            case "search": return app.DebugSearch(arg);
            // This calls DebugSearch with a null query and a step parsed from the argument,
            // falling back to 1 when it does not parse.
            case "searchstep": return app.DebugSearch(null, int.TryParse(arg, out var step) ? step : 1);
            case "export":
            {
                // Paths may be quoted: folder "C:\Notes" becomes C:\Notes once the outer quotes
                // are trimmed. Unknown subcommands change nothing and still return the export
                // state.
                var w = arg.Split(' ', 2);
                switch (w[0])
                {
                    // The settings question, answered: on writes the files where it always did.
                    case "on" when app.FolderExport.Folder is { } f: app.FolderExport.Choose(f); break;
                    case "on": app.FolderExport.Choose(FolderExportFormat.DefaultFolder()); break;
                    case "off": app.FolderExport.TurnOff(); break;
                    case "folder" when w.Length > 1: app.FolderExport.Choose(w[1].Trim().Trim('"')); break;
                    // BeginInvoke queues the folder dialog behind the current dispatch, so
                    // ExportState is returned and written to the pipe without waiting for the
                    // user.
                    case "choose": app.ShowFolderSettings(); app.Dispatcher().BeginInvoke(() =>
                    {
                        if (FolderExportUi.Choose(app.OpenSettings, app.FolderExport.Folder) is { } folder) app.FolderExport.Choose(folder);
                    }); break;
                    case "all": app.FolderExport.WriteAll(); break;
                    case "retry": app.FolderExport.Retry(); break;
                }
                return app.ExportState();
            }
            case "rename": var rn = arg.Split(' ', 2); app.Store.Rename(rn[0], rn.Length > 1 ? rn[1] : ""); goto case "state";
            case "recordaudio": app.Settings.RecordAudio = arg == "on"; app.Settings.Save(); app.SettingsChanged(); goto case "state";
            case "aacencode":
            {
                // The argument format is "input.wav|output". The WAV file is read only after the
                // encoder has opened successfully.
                var p = arg.Split('|');
                if (app.Store.Audio?.Open(p[1]) is not { } enc) return new JsonObject { ["error"] = "no encoder" };
                try
                {
                    var pcm = Wav.Read(p[0]);
                    // Samples are written in chunks of at most 1600 elements, so 4000 elements go
                    // out as 1600, 1600 and 800.
                    for (var i = 0; i < pcm.Length; i += 1600) enc.Write(pcm.AsSpan(i, Math.Min(1600, pcm.Length - i)));
                }
                finally { enc.Close(); }
                return new JsonObject { ["ok"] = true };
            }
            case "aacrewrap":
            {
                var p = arg.Split('|');
                // The optional third field is parsed with the invariant culture, so "1.5" means
                // one and a half everywhere. A missing Audio store yields false.
                return new JsonObject { ["ok"] = app.Store.Audio?.Rewrap(p[0], p[1],
                        p.Length > 2 ? double.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture) : null) == true };
            }
            case "calls":
                // "real" clears the override, "" or "none" sets an empty map, and "a=1,b=2" builds
                // pairs. Because the value is p[^1], an entry with no '=' maps to itself.
                // Repeating a key throws from ToDictionary.
                app.FakeCalls = arg switch
                {
                    "real" => null,
                    "" or "none" => new Dictionary<string, string>(),
                    _ => arg.Split(',').Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p[^1]),
                };
                goto case "state";
            case "realcalls":
                // The reply uses the same key=value, comma-separated form that the calls command
                // accepts.
                return new JsonObject { ["calls"] = string.Join(",", MicReaders.Calls().Select(p => $"{p.Key}={p.Value}")) };
            case "endtimes":
                // Exactly three space-separated numbers set the tuple, for example "30 60 90". Any
                // other count, "" or "off" clears it.
                app.EndTimes = arg is "" or "off" ? null
                    : arg.Split(' ') is [var qu, var qo, var qa]
                    ? (double.Parse(qu, System.Globalization.CultureInfo.InvariantCulture),
                        double.Parse(qo, System.Globalization.CultureInfo.InvariantCulture),
                        double.Parse(qa, System.Globalization.CultureInfo.InvariantCulture)) : null;
                goto case "state";
            case "endkeep": app.KeepRecording(); goto case "state";
            // Unlike "setup quit", which replies only ok, this path replies with the state.
            case "quit": app.Quit(); goto case "state";
            case "updatefeed": app.Updates.Feed = arg; app.CheckForUpdates(); goto case "state";
            case "updateinstall": app.InstallUpdate(); goto case "state";
            case "checkupdate": app.CheckForUpdates(); goto case "state";
            case "share":
            {
                // For example, "abc,notes,7" shares record abc with notes scope, a generated
                // password and 7 days. "never" sets days to 0. Without a number,
                // DefaultDays(client.Paid) is used, and "open" leaves the password null.
                var words = arg.Split(',');
                var session = app.Store.Get(words[0]);
                if (session is null) return new JsonObject { ["error"] = "no record " + words[0] };
                var client = new ShareClient(app.Relay);
                var options = new ShareClient.Options
                {
                    Scope = words.Contains("notes") ? ShareScope.Notes : ShareScope.Full,
                    Names = words.Contains("names"),
                    Password = words.Contains("open") ? null : SharePassword.Make(),
                    Days = !words.Contains("never")
                        ? words.Skip(1).Select(x => int.TryParse(x, out var d) ? (int?)d : null).FirstOrDefault(d => d is not null)
                            ?? ShareClient.DefaultDays(client.Paid)
                        : 0,
                };
                // The share runs on the thread pool and its outcome is only logged. The pipe reply
                // is the state taken before the share completes.
                _ = Task.Run(async () =>
                {
                    var outcome = await client.Share(session, options);
                    Log.Debug(outcome is ShareClient.Outcome.Shared ok
                        ? $"share: {ok.Record.Url} ({ShareText.Status(ok.Record, null)})"
                        : outcome is ShareClient.Outcome.Failed f ? "share: failed " + f.Code
                        : "share: ?");
                });
                goto case "state";
            }
            case "shareoff":
                // Only a record that ShareStore can read is revoked; the revoke runs in the
                // background and logs its result.
                if (ShareStore.Read(arg) is not { } record) return new JsonObject { ["error"] = arg + " not shared" };
                _ = Task.Run(async () => Log.Debug($"share: off {await new ShareClient(app.Relay).Revoke(record, arg)}"));
                goto case "state";
            default:
                return new JsonObject { ["error"] = "unknown command " + command };
            // This is the shared exit that most commands jump to. Its place after default has no
            // effect on matching.
            case "state":
                return app.State();
        }
    }

    /// <summary>Send one command to the running app, or null when none runs.</summary>
    public static string? Send(string command)
    {
        // Connect waits at most 2000 ms. A missing server, a timeout or any other failure returns
        // null, and a server that closes without replying gives a null line too.
        try
        {
            using var client = new NamedPipeClientStream(".", Pipe, PipeDirection.InOut);
            client.Connect(2000);
            using var writer = new StreamWriter(client) { AutoFlush = true };
            using var reader = new StreamReader(client);
            writer.WriteLine(command);
            return reader.ReadLine();
        }
        catch { return null; }
    }
}
