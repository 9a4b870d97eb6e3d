/*
 * Runs the whole tray app from one object, connecting the WinForms tray icon, the WPF windows, the
 * relay client, the session store, the notes engine, the live meeting and the folder exporter
 * through their change events. Events can arrive on capture, device or network threads, so they
 * are posted to the UI dispatcher before any window or tray state is touched. A call runs on a
 * path: StartChecked or StartListening starts the live meeting, StartInterpreting attaches a
 * translation built on the current audio route, and Reroute rebuilds that translation when devices
 * or settings change. StopListening tears all of this down. A two-second timer drives
 * MeetingEndWatch, which ends the call when the meeting app leaves or nobody speaks. Settings are
 * saved right after each setter changes them.
 */
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using VirtualCables = Pelvanex.VirtualCables;
using Control = System.Windows.Controls.Control;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;

namespace Pelvanex.App;

/// One instance for the whole app: the tray icon, the panel, the windows, and the logic.
sealed class Controller
{
    readonly System.Windows.Application application;
    /// <summary>
    /// Loaded once when the controller is built. The setters and handlers below write to it on the
    /// UI thread and call Save themselves.
    /// </summary>
    public readonly AppSettings Settings = AppSettings.Load();
    public readonly RelayClient Relay;
    public readonly SessionStore Store = new();
    public readonly NotesEngine Notes;
    public readonly FolderExporter FolderExport;
    public readonly LiveMeeting Live;
    public Interpreter? Interpreting => interp?.Engine;
    /// <summary>
    /// The running translation together with the plan it was built on, or null when none runs.
    /// StartInterpreting sets it. Reroute and Stopping clear it before they await the old one's
    /// stop, so late events from that instance find it gone.
    /// </summary>
    Interpretation? interp;
    /// Where the two sides come from right now.
    public AudioRoute.Plan Route { get; private set; } = AudioRoute.Decide([], false, false);
    public List<AudioDevice> Devices { get; private set; } = [];
    /// Meeting apps making sound now, with what to change in each.
    public List<(MeetingAudio.App App, List<MeetingAudio.Advice> Advice)> MeetingApps { get; private set; } = [];
    AudioDevices.Watcher? deviceWatch;

    /// Push-to-talk, and whether the key is held right now.
    PushToTalk? talkKey;
    /// <summary>
    /// Written by the push-to-talk key events and read through the engine's TalkHeld callback. It
    /// is volatile, so a read on another thread sees the latest write.
    /// </summary>
    volatile bool talkHeld;
    public readonly UpdateChecker Updates;
    /// Started at login.
    public bool Background { get; init; }
    Onboarding? onboarding;
    /// <summary>
    /// Set only when Launch starts update checks. While it is false, PanelOpened does nothing.
    /// </summary>
    bool checksUpdates;
    /// <summary>
    /// Status text for a manual check. CheckForUpdates also uses the "checking" text as its busy
    /// marker.
    /// </summary>
    public string? UpdateCheck { get; private set; }

    /// Checks for an update when the panel is opened, if one is due.
    public void PanelOpened()
    {
        if (checksUpdates) Updates.CheckIfDue(UpdateChecker.Stale);
    }
    public static string Version => typeof(Controller).Assembly.GetName().Version?.ToString(3) ?? "0";
    /// <summary>
    /// Startup argument: "--updated" shows the updated toast, "--installed" is passed to
    /// onboarding, and any other non-null value leads to FromInstaller.
    /// </summary>
    public static string? Arrived;
    /// A link the app was started with.
    public static string? Link;
    public string? Problem { get; private set; }
    /// <summary>
    /// Non-null while an installer download runs, holding its progress. InstallUpdate refuses a
    /// second start while it is set.
    /// </summary>
    public double? UpdateProgress { get; private set; }
    public string? UpdateFailure { get; private set; }
    public bool UpdatePageOpened { get; private set; }
    readonly NotifyIcon tray = new();
    /// <summary>
    /// Built once in SetUpTray: the plain 32-pixel icon, and two copies with a coloured dot.
    /// </summary>
    Icon? idleIcon, liveIcon, updateIcon;
    /// <summary>
    /// Reset when a call starts, so the problem toast appears at most once per call.
    /// </summary>
    bool problemNotified;
    /// <summary>
    /// A single slot, so a newer toast replaces the click action of an older one that is still
    /// showing.
    /// </summary>
    Action? balloonClicked;
    Hotkey? hotkey;
    TrayFlyout? flyout;
    Window? menuHost;
    NotesWindow? notesWindow;
    MainWindow? mainWindow;
    SettingsWindow? settingsWindow;
    MeetingEndWatch? endWatch;
    /// Tests only: fake window titles instead of reading them: process name → title.
    public Dictionary<string, string>? FakeCalls;
    /// Tests only: how long nobody must speak, the countdown, and how long a call may be gone, in seconds.
    public (double SilenceAfter, double Countdown, double AppGrace)? EndTimes;
    /// <summary>
    /// Blocks overlapping WatchEnd runs. The timer ticks every two seconds, and reading window
    /// titles off the UI thread can take longer than that.
    /// </summary>
    bool readingCalls;
    /// <summary>
    /// Set for the duration of StartChecked, so a second toggle during the sign-in check does not
    /// start a second call.
    /// </summary>
    bool starting;
    /// <summary>
    /// The phase last reported to the live meeting. StartInterpreting sets it to null so the first
    /// state of a new engine is always reported.
    /// </summary>
    Interpreter.Phase? lastPhase;
    /// <summary>
    /// The most recent stop that was still running when StopListening returned. Quit awaits it
    /// before the final flush.
    /// </summary>
    Task? stopping;
    public MeetingEndWatch.Pending? Ending { get; private set; }
    public bool AutoEnded { get; private set; }
    /// Asking before ending. It stays until somebody answers.
    public bool ConfirmingEnd { get; private set; }
    Dispatcher Dispatch => application.Dispatcher;

    /// <summary>
    /// Gives "Ctrl Alt L", as shown next to menu items and in the tray hint.
    /// </summary>
    static string Shortcut => "Ctrl+Alt+L".Replace('+', ' ');

    public Controller(System.Windows.Application application)
    {
        this.application = application;
        // The "system" choice becomes null, so Strings.Load gets no explicit language.
        var choice = Settings.UiLanguage == "system" ? null : Settings.UiLanguage;
        Strings.Load(Bundled.Strings, choice);
        Relay = new RelayClient
        {
            OpenUrl = u => Open(u.ToString()),
            AppVersion = Version,
        };
        // Each subsystem's Changed is routed to Changed below, which may be called from any thread
        // because it posts to the dispatcher.
        Relay.Changed += Changed;
        SpeakerLabels.Voices = Settings.SpeakerVoices;
        Notes = new NotesEngine(new RelayNotesModel(Relay), Store);
        Live = new LiveMeeting(Store, Notes, Settings);
        Live.Changed += Changed;
        Notes.Changed += Changed;
        Store.Changed += _ => Changed();
        // Off the capture thread, onto the UI thread.
        Store.Words += id => Dispatch.BeginInvoke(() => HeardWords(id));
        // The exporter posts its work to the UI thread, sees the live session id only while
        // listening, and shares the notes engine's Settling.
        FolderExport = new FolderExporter(Store, Settings, null)
        {
            Post = a => Dispatch.BeginInvoke(a),
            LiveId = () => Live.Listening ? Live.SessionId : null,
            Settling = Notes.Settling,
            NotifyDenied = NotifyFolderDenied,
        };
        FolderExport.Changed += () =>
        {
            Changed();
            Dispatch.BeginInvoke(() => settingsWindow?.ExportChanged());
        };
        // Store saves and final notes are both handed to the exporter on the UI thread, in the
        // order their events are posted.
        Store.Saved += id => Dispatch.BeginInvoke(() => FolderExport.Saved(id));
        Notes.FinalDone += id => Dispatch.BeginInvoke(() => FolderExport.Settled(id));
        // The checker starts from the stored last-check time. Each new time it reports is written
        // back to settings on the UI thread.
        Updates = new UpdateChecker(Settings.UpdateLastChecked, at => Dispatch.BeginInvoke(() =>
        {
            Settings.UpdateLastChecked = at;
            Settings.Save();
        }))
        { Current = Version };
        Updates.Changed += UpdatesChanged;
    }

    public void Launch()
    {
        // Compares the OS build number with 19041. Below it, a message is shown and the app shuts
        // down before the tray, the hotkey or any store exists.
        if (Environment.OSVersion.Version.Build < 19041)
        {
            MessageBox.Show(Strings.L("Retalk需要 Windows 10 2004 或更新的版本。"), Strings.L("Pelvanex"));
            application.Shutdown();
            return;
        }
        Log.Debug($"app: launch {(Paths.Dev ? "dev" : "release")} {Environment.OSVersion.Version}");
        SetUpTray();
        Store.Audio = new MediaFoundationAudio();
        Store.FinishLeftovers();
        // The hotkey callback is posted to the dispatcher, where ToggleListening either starts a
        // call or asks to stop one.
        hotkey = new Hotkey(() => Dispatch.BeginInvoke((Func<Task>)(() => ToggleListening())));
        Protocol.Register();
        Install.Heal();
        RefreshRoute();
        try
        {
            // If the device watcher cannot be created, the error is only logged. Routes are then
            // re-read only when something calls RefreshRoute.
            deviceWatch = new AudioDevices.Watcher();
            deviceWatch.Changed += () => Dispatch.BeginInvoke(DevicesChanged);
        }
        catch (Exception e) { Log.Debug("devices: watcher failed " + e.GetType().Name); }
        // The saved key name sets the shared key before the listener is created. The listener's
        // predicate keeps it active only while speaking, push-to-talk and listening are all on.
        PushToTalk.Current = TalkKey.Named(Settings.TalkKey);
        talkKey = new PushToTalk(() => Settings.Speak && Settings.PushToTalk && Live.Listening);
        talkKey.Pressed += () => talkHeld = true;
        talkKey.Released += () => talkHeld = false;
        talkKey.Interrupted += () => { talkHeld = false; Log.Debug("talk: interrupted by another key"); };
        DebugServer.Start(this);
        FolderExport.Retry();
        // Folder export is retried at launch and again every time the application is activated.
        application.Activated += (_, _) => FolderExport.Retry();
        Relay.RefreshBootstrap();
        Relay.RefreshAccount();
        if (Link is { } carried) HandleLink(carried);
        UpdateChecker.CleanDownloads();
        // A release build checks; a dev build only when a feed is set.
        if (!Paths.Dev || Environment.GetEnvironmentVariable("PELVANEX_UPDATE_FEED") is { Length: > 0 })
        {
            checksUpdates = true;
            Updates.Start();
        }
        // WatchEnd runs every two seconds for the app's whole lifetime. It returns at once when no
        // call is live.
        var watcher = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        watcher.Tick += (_, _) => WatchEnd();
        watcher.Start();
        if (AutoStart.Enabled) AutoStart.Refresh();
        // A login start with setup finished stays in the tray. Any other start opens the records
        // window.
        if (!Background || !Settings.Onboarded) ShowRecords();
        if (!Settings.Onboarded)
        {
            // Onboarding opens half a second later, and Launch returns early. On this run the
            // cable-speaker check and the updated or installer toasts are skipped.
            var later = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            later.Tick += (_, _) => { later.Stop(); ShowOnboarding(); };
            later.Start();
            return;
        }
        NotifyCableSpeaker();
        if (Arrived == "--updated")
            Toast(Strings.LF("Retalk已更新到 %@", Version), Strings.L("会议记录、设置和登录都在。"));
        else if (Arrived is not null) FromInstaller();
    }

    /// When Windows has made the cable the speaker, offer to put the real one back. Once per change.
    public void NotifyCableSpeaker()
    {
        var isCable = Endpoints.SpeakerIsCable();
        // ShouldNotify compares the current state with the stored one. The stored flag is then
        // brought in line, so an unchanged state does not toast again on the next run.
        if (CableDefaults.ShouldNotify(isCable, Settings.CableSpeakerNotified))
        {
            Toast(Strings.L("听不到电脑声音了？"), Strings.L("Windows 把输出改成了 CABLE Input，点此恢复"), () =>
            {
                // If automatic restoring fails, a second toast offers the Windows sound settings
                // page.
                if (!Endpoints.RestoreSpeaker())
                    Toast(Strings.L("自动恢复失败"), Strings.L("请去 Windows 声音设置，把输出设备改回你的耳机或扬声器"),
                        () => Open("ms-settings:sound"));
            });
            Log.Debug("cable: speaker notified");
        }
        if (Settings.CableSpeakerNotified == isCable) return;
        Settings.CableSpeakerNotified = isCable;
        Settings.Save();
    }

    public void FromInstaller()
    {
        ShowRecords();
        Toast(Strings.L("Retalk已经装好了"), Strings.L("下载的安装包可以删掉。"), () => ShowRecords());
    }

    /// <summary>
    /// Safe to call from any thread: the refresh of the windows and the tray always runs on the
    /// dispatcher. The flyout is refreshed only while it is visible.
    /// </summary>
    void Changed() => Dispatch.BeginInvoke(() =>
    {
        notesWindow?.Refresh();
        mainWindow?.Refresh();
        if (flyout?.IsVisible == true) flyout.Refresh();
        UpdateTray();
    });

    /// <summary>
    /// Posted as well, so the settings window and the update toast read the checker's state on the
    /// UI thread.
    /// </summary>
    void UpdatesChanged() => Dispatch.BeginInvoke(() =>
    {
        Changed();
        settingsWindow?.UpdatesChanged();
        NotifyUpdate();
    });

    /// Once per version, and never mid-call.
    void NotifyUpdate()
    {
        if (Updates.Available is not { } u) return;
        // ShouldNotify gets the offered version, the last version notified and whether a call is
        // live. The version is saved before the toast, so later checks do not repeat it.
        if (!UpdateChecker.ShouldNotify(u.Version, Settings.UpdateNotified, Live.Listening)) return;
        Settings.UpdateNotified = u.Version;
        Settings.Save();
        Toast(Strings.LF("Retalk有新版本 %@", u.Version),
            u.Setup is not null ? Strings.L("点按安装，完成后自动重新打开") : Strings.L("点按下载"),
            () => InstallUpdate());
        Log.Debug("update: notified " + u.Version);
    }

    void SetUpTray()
    {
        idleIcon = LoadIcon();
        // The blue dot marks listening or a problem; the grey dot marks an available update.
        liveIcon = WithDot(idleIcon, System.Drawing.Color.FromArgb(0x23, 0x49, 0xF4));
        updateIcon = WithDot(idleIcon, System.Drawing.Color.FromArgb(0x6B, 0x70, 0x80));
        tray.Icon = idleIcon;
        tray.Text = Strings.L("Pelvanex");
        tray.Visible = true;
        // A left click during a call in notes view shows or hides the notes window; any other left
        // click toggles the flyout. A right click opens the menu. Both actions go through the
        // dispatcher.
        tray.MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                Dispatch.BeginInvoke(() =>
                {
                    if (Live.Listening && Settings.View == "notes") ToggleNotes(); else ShowFlyout();
                });
            else if (e.Button == MouseButtons.Right)
                Dispatch.BeginInvoke(ShowMenu);
        };
        tray.BalloonTipClicked += (_, _) =>
            Dispatch.BeginInvoke(() => { var a = balloonClicked; balloonClicked = null; a?.Invoke(); });
        UpdateTray();
    }

    static Icon LoadIcon()
    {
        try
        {
            // Loads the bundled icon at 32 by 32. Any failure falls back to the system application
            // icon.
            return new Icon(System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/pelvanex.ico"))!.Stream, 32, 32);
        }
        catch { return SystemIcons.Application!; }
    }

    static Icon WithDot(Icon icon, System.Drawing.Color colour)
    {
        // Worked geometry: the white 16-pixel circle covers the bottom-right quarter (16 to 32)
        // and rings the 10-pixel dot drawn from 19 to 29. Both are centred on (24, 24).
        using var bmp = new System.Drawing.Bitmap(32, 32);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.DrawIcon(icon, new System.Drawing.Rectangle(0, 0, 32, 32));
            using var cut = new System.Drawing.SolidBrush(System.Drawing.Color.White);
            using var dot = new System.Drawing.SolidBrush(colour);
            g.FillEllipse(cut, 16, 16, 16, 16);
            g.FillEllipse(dot, 19, 19, 10, 10);
        }
        var handle = bmp.GetHicon();
        return System.Drawing.Icon.FromHandle(handle);
    }

    void UpdateTray()
    {
        CheckProblem();
        // Icon priority: listening or a problem gives the blue dot, otherwise an available update
        // gives the grey dot, otherwise the plain icon. The tooltip puts the problem first, then
        // listening, then the update.
        tray.Icon = Live.Listening || Problem is not null ? liveIcon
            : Updates.Available is not null ? updateIcon
            : idleIcon;
        var tip = Problem is not null ? Strings.L("Pelvanex") + " · " + Problem
            : Live.Listening ? Strings.L("Pelvanex") + " · " + Strings.L("正在听")
            : Updates.Available is { } u ? Strings.L("Pelvanex") + " · " + Strings.LF("有新版本 %@", u.Version)
            : Strings.L("Pelvanex");
        // Holds the tooltip to 127 characters. A longer tip keeps its first 126 characters plus an
        // ellipsis, so 200 characters become 127.
        tray.Text = tip.Length > 127 ? tip[..126] + "…" : tip;
    }

    void CheckProblem()
    {
        // Being signed out after setup outranks everything. During a call, the live meeting's
        // problem is used. Otherwise there is no problem.
        var p = Settings.Onboarded && !Relay.SignedIn ? Strings.L("请先登录 Pelvanex")
            : Live.Listening ? Live.Problem
            : null;
        if (p != Problem)
        {
            Problem = p;
            Log.Debug("tray: problem " + (p is null ? "-" : "set"));
        }
        // The toast fires only during a call, once per call, and not while the notes window is
        // showing in notes view, where the problem is already visible. The && binds before the ||.
        if (p is null || problemNotified || !Live.Listening || NotesVisible && Settings.View == "notes") return;
        problemNotified = true;
        Toast(p, Strings.L("点按去设置"), () => ShowAccountSettings());
        Log.Debug("tray: notified problem");
    }

    public void ShowFlyout()
    {
        // Created on first use and kept for later toggles.
        flyout ??= new TrayFlyout(this);
        flyout.Toggle();
    }
    public void ShowMenu()
    {
        // An invisible topmost host, so the menu can take focus and stays out of the taskbar.
        menuHost ??= new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent,
            ShowInTaskbar = false, Width = 1, Height = 1, Left = -10000, Top = -10000, Topmost = true,
        };
        // The host window is shown and activated before the menu opens, so the menu can take
        // focus. The Closed handler below hides the host again.
        menuHost.Show();
        menuHost.Activate();
        var menu = new ContextMenu
        {
            Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse,
            FontFamily = Palette.Font, MinWidth = 260,
        };
        // A current problem comes first, as a two-line item that opens the account settings.
        if (Problem is { } issue)
        {
            var warn = new MenuItem
            {
                Header = Ui.Stack(1, Ui.Text(issue, 13, Palette.AccentText, Palette.Strong),
                    Ui.Text(Strings.L("打开设置"), 12, Palette.Secondary)),
            };
            warn.Click += (_, _) => ShowAccountSettings();
            menu.Items.Add(warn);
            menu.Items.Add(new Separator());
        }
        // During a call with a stored session, a disabled item shows the time since the session
        // started. The stop item follows, and in notes view a show or hide notes item.
        if (Live.Listening && Live.SessionId is { } id && Store.Get(id) is { } at)
        {
            menu.Items.Add(new MenuItem
            {
                Header = Ui.Row(8, Ui.Dot(Palette.Live, 6),
                    Ui.Text(Strings.L("正在听") + " · " + Languages.Clock((DateTimeOffset.Now - at.StartedAt).TotalSeconds),
                        13, Palette.Secondary)),
                IsEnabled = false,
            });
            menu.Items.Add(Item(Strings.L("结束"), RequestStop, Shortcut, Palette.AccentText));
            if (Settings.View == "notes")
                menu.Items.Add(NotesVisible ? Item(Strings.L("隐藏纪要窗"), ToggleNotes) : Item(Strings.L("显示纪要"), ShowNotes));
        }
        else menu.Items.Add(Item(Strings.L("开始听"), () => _ = ToggleListening(), Shortcut));
        // The check mark mirrors Settings.Speak. Clicking it flips the value through SetMic.
        var mute = Item(Strings.L("翻译我说的话"), () => SetMic(!MicOn));
        mute.IsCheckable = true; mute.IsChecked = MicOn;
        menu.Items.Add(mute);
        menu.Items.Add(Settings.View == "subtitles"
            ? Item(Strings.L("换成纪要"), () => SetView("notes"))
            : Item(Strings.L("换成字幕条"), () => SetView("subtitles")));
        menu.Items.Add(new Separator());
        if (Updates.Available is { } update)
            menu.Items.Add(Item(Strings.LF("有新版本 %@", update.Version), InstallUpdate, ink: Palette.AccentText));
        menu.Items.Add(Item(Strings.L("会议记录"), () => ShowRecords()));
        menu.Items.Add(Item(Strings.L("设置"), ShowSettings));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Strings.L("退出Retalk"), () => Quit()));
        menu.Closed += (_, _) => menuHost!.Hide();
        menu.IsOpen = true;
    }

    void NotifyFolderDenied()
    {
        // No toast when no export folder is set.
        if (FolderExport.Folder is not { } folder) return;
        Toast(Strings.L("纪要没存到文件夹"),
            Strings.LF("Retalk没有权限写入 %@。点按去设置", FolderExportUi.ShortPath(folder)),
            () => ShowFolderSettings());
    }

    /// Open Settings on Privacy.
    public void ShowFolderSettings()
    {
        ShowSettings();
        SettingsPage("privacy");
    }

    public void Toast(string title, string body, Action? clicked = null)
    {
        balloonClicked = clicked;
        tray.ShowBalloonTip(6000, title, body, ToolTipIcon.None);
        Log.Debug("toast: shown");
    }

    /// <summary>
    /// A live call goes through RequestStop, which may ask for confirmation first. Otherwise a
    /// sign-in-checked start builds its source fresh.
    /// </summary>
    public async Task ToggleListening()
    {
        if (Live.Listening) RequestStop();
        else await StartChecked(NewSource);
    }

    /// Read the routing fresh for this call.
    public IAudioSource NewSource()
    {
        RefreshRoute();
        return Interpretation.SourceFor(Route);
    }

    public void RefreshRoute()
    {
        // Re-lists the devices and decides the route from the two voice settings. It then checks
        // each meeting app that is making sound against the running plan, or against the new route
        // when nothing runs. A failure reading the sessions only empties that list.
        Devices = AudioDevices.List();
        Route = AudioRoute.Decide(Devices, Settings.RemoteVoice, Settings.Speak);
        try
        {
            MeetingApps = MeetingAudio.Apps(AudioDevices.Sessions(), "Pelvanex.exe")
                .Select(a => (a, MeetingAudio.Check(a, interp?.Plan ?? Route))).ToList();
        }
        catch (Exception e) { Log.Debug("devices: sessions failed " + e.GetType().Name); MeetingApps = []; }
        Log.Debug($"route: them {Route.ThemSource}{(Route.ThemCable is {} want ? " " + want.Key : "")}, speak {Route.MeCable?.Key ?? "-"}, "
            + $"{Devices.Count(d => d.Render)} out / {Devices.Count(d => !d.Render)} in, "
            + $"cables {string.Join(",", VirtualCables.Find(Devices).Select(c => c.Key))}, notes {string.Join(",", Route.Notes)}");
    }

    public bool MicOn => Settings.Speak;
    public void SetMic(bool on)
    {
        // An unchanged value returns early, with no save, no reroute and no refresh.
        if (Settings.Speak == on) return;
        Settings.Speak = on;
        Settings.Save();
        Log.Debug("speak " + (on ? "on" : "off"));
        RefreshRoute();
        if (interp is { } live)
        {
            // If the devices and the speaking flag match the running plan, only the engine's
            // microphone is muted or unmuted. Otherwise the translation is rebuilt through
            // Reroute.
            if (AudioRoute.SameDevices(live.Plan, Route) && live.Plan.Speaks == Route.Speaks)
                live.Engine.MicMuted = !on;
            else Reroute();
        }
        Changed();
    }
    void DevicesChanged()
    {
        RefreshRoute();
        // A device change restarts the translation only when it changes the devices of the running
        // plan.
        if (interp is { } live && Live.Listening && !AudioRoute.SameDevices(live.Plan, Route)) Reroute();
        Changed();
    }

    /// The call keeps running; only the audio path and the translation are started again.
    async Task Reroute()
    {
        // interp is cleared before the await, so handlers from the old translation see it gone and
        // a second Reroute finds nothing to do.
        if (interp is not {} old || !Live.Listening) return;
        interp = null;
        Log.Debug("route: changing mid-call");
        await old.Stop();
        RefreshRoute();
        var next = Route;
        // The capture source is swapped only when the other side's source kind or its cable key
        // changed. Otherwise the call keeps its current source.
        if (old.Plan.ThemSource != next.ThemSource || old.Plan.ThemCable?.Key != next.ThemCable?.Key)
            Live.SwapSource(Watch(Interpretation.SourceFor(next)));
        // Checked again after the awaits, because the call may have stopped in the meantime.
        if (Live.Listening) StartInterpreting();
    }

    public void SetRemoteVoice(bool on)
    {
        Settings.RemoteVoice = on;
        Settings.Save();
        RefreshRoute();
        if (interp is { } live)
        {
            // Different devices lead to Reroute. Otherwise the running translation is told
            // directly; if it refuses, the problem line shows the route's first note or a general
            // hint about the cable.
            if (!AudioRoute.SameDevices(live.Plan, Route)) _ = Reroute();
            else if (!live.SetRemoteVoice(on)) Live.SetProblem(RouteNote(Route) ?? Strings.L("要听译音，先把会议软件的扬声器选成 CABLE Input，再重新开始"));
        }
        Changed();
    }

    public void SetTheirs(string code)
    {
        Settings.Theirs = code;
        // Remember receives the old recent list, the new code and 4, and its result replaces the
        // list.
        Settings.RecentTheirs = PelvanexLanguages.Remember(Settings.RecentTheirs, code, 4);
        Settings.Save();
        Changed();
    }
    public void SetMine(string code) { Settings.Mine = code; Settings.Save(); Changed(); }
    public string MyLanguage => PelvanexLanguages.Resolve(Settings.Mine);
    /// <summary>
    /// The other side's language is resolved using the user's own resolved language.
    /// </summary>
    public string TheirLanguage => PelvanexLanguages.ResolveTheirs(Settings.Theirs, MyLanguage);

    /// The one sentence a capture problem looks like.
    public static string? RouteNote(AudioRoute.Plan plan) => plan.Notes.FirstOrDefault() switch
    {
        AudioRoute.Note.NoCableForVoice => Strings.L("听译音要先装 VB-CABLE，现在只显示文字"),
        AudioRoute.Note.SecondCableForVoice => Strings.L("说话已占用唯一一条虚拟线，再装一条才能听译音"),
        AudioRoute.Note.NoSpeakers => Strings.L("没有找到扬声器或耳机，现在只显示文字"),
        AudioRoute.Note.NoCableForSpeaking => Strings.L("翻译我说的话要先装 VB-CABLE"),
        AudioRoute.Note.NoMicrophone => Strings.L("没有找到麦克风"),
        _ => null,
    };

    /// <summary>
    /// Hooks the source's end and returns the same source. A null reason is ignored. The handler
    /// also ignores a source that is no longer the call's, such as one replaced in Reroute, so only
    /// the current source can stop the call.
    /// </summary>
    IAudioSource Watch(IAudioSource source)
    {
        source.Ended += reason =>
        {
            if (reason is null) return;
            Log.Debug("live: source ended " + reason);
            Dispatch.BeginInvoke(() =>
            {
                if (!Live.Listening || Live.Source != source) return;
                // A system audio tap, a denied microphone and any other ending each get their own
                // toast, then the call stops.
                if (source is SystemAudioTap)
                    Toast(Strings.L("听不到电脑的声音了"), Strings.L("已停止记录；稍后再开始听，或重启电脑后再试。"));
                else if (reason == "denied")
                    Toast(Strings.L("听不到会议的声音了"), Strings.L("Windows 不让Retalk用麦克风：设置 › 隐私和安全性 › 麦克风"),
                        () => Open("ms-settings:privacy-microphone"));
                else Toast(Strings.L("听不到会议的声音了"), Strings.L("已停止记录；稍后再开始听，或重启电脑后再试。"));
                StopListening();
            });
        };
        return source;
    }

    /// The microphone of a running translation stopped: switch to another one, or turn speaking off and say why.
    void MicEnded(Interpretation from, string reason)
    {
        // Events from an older Interpretation, or arriving after the call stopped, are dropped.
        if (!ReferenceEquals(interp, from) || !Live.Listening) return;
        RefreshRoute();
        // Example: when the microphone is unplugged and the fresh route picks a microphone with a
        // different id, Reroute moves speaking to it. Denied access never switches.
        if (reason != "denied" && Route.Microphone is { } mic && mic.Id != from.Plan.Microphone?.Id)
        {
            Log.Debug("speak: another microphone takes over");
            _ = Reroute();
            return;
        }
        if (reason == "denied")
            Toast(Strings.L("翻译我说的话要先允许麦克风"), Strings.L("Windows 不让Retalk用麦克风：设置 › 隐私和安全性 › 麦克风"),
                () => Open("ms-settings:privacy-microphone"));
        else Toast(reason == "none" ? Strings.L("没有可用的麦克风") : Strings.L("麦克风断开了"), Strings.L("插好麦克风后，再打开“翻译我说的话”"));
        // Speaking is turned off through SetMic, which saves it and updates the running
        // translation.
        SetMic(false);
    }

    public async Task StartChecked(Func<IAudioSource> source)
    {
        // starting refuses a second start while this one is in progress. The finally clears it,
        // including on the onboarding path.
        if (Live.Listening || starting) return;
        starting = true;
        try
        {
            // When signed out, onboarding opens at step 2, the sign-in page in ShowOnboarding's
            // order, and nothing starts.
            if (!Relay.SignedIn)
            {
                await Task.Yield();
                ShowOnboarding(2);
                return;
            }
            // The source factory is called only after the sign-in check has passed.
            StartListening(source());
        }
        finally { starting = false; }
    }

    /// <summary>
    /// The first of the settings, records and onboarding windows that is visible and not minimised.
    /// </summary>
    Window? VisibleWindow() => new Window?[] { settingsWindow, mainWindow, onboarding }
        .FirstOrDefault(w => w?.IsVisible == true && w.WindowState != WindowState.Minimized);
    public void RequestStop()
    {
        if (!Live.Listening) return;
        // A call with no lines stops at once. With lines, notes are shown with ConfirmingEnd set,
        // and it stays set until CancelStop or a stop.
        var session = Live.SessionId is { } id ? Store.Get(id) : null;
        if (session?.Lines is not { Count: > 0 }) { StopListening(); return; }
        ConfirmingEnd = true;
        ShowNotes();
        Changed();
    }

    public void CancelStop()
    {
        ConfirmingEnd = false;
        Changed();
    }

    public void StartListening(IAudioSource source, bool interpret = true)
    {
        if (Live.Listening) return;
        // With interpret false no sign-in is needed; PlaySample starts this way when signed out.
        if (interpret && !Relay.SignedIn) { ShowOnboarding(2); return; }
        // The end is hooked before the meeting starts, so an early end of the source is caught.
        Watch(source);
        // Resets per-call state: the auto-end flag, the pending end, the problem toast, and a new
        // end watch timed from now.
        AutoEnded = false;
        Ending = null;
        problemNotified = false;
        endWatch = new(EndConfig(), DateTimeOffset.Now);
        Live.Start(source);
        if (interpret) StartInterpreting();
        ShowNotes();
    }

    void StartInterpreting()
    {
        var plan = Route;
        var engine = Interpreter.For(Relay);
        // With push-to-talk off, audio always counts as held. With it on, audio counts only while
        // the key is down.
        engine.TalkHeld = () => !Settings.PushToTalk || talkHeld;
        // Lines and translations from the engine go into the live meeting. Engine state changes
        // are posted to the UI thread.
        engine.Lined += line => Live.AddLine(line.Speaker, line.Src, line.Dst, line.SrcLang, line.DstLang,
            Live.At(line.StartedAt), line.Key);
        engine.LineTranslated += (key, dst) => Live.SetTranslation(key, dst);
        engine.Changed += () => Dispatch.BeginInvoke(InterpreterChanged);
        // made keeps this exact instance, so MicEnded can recognise an event from a translation
        // that has since been replaced.
        var made = interp = new Interpretation(engine, Live, plan);
        made.MicEnded += reason => Dispatch.BeginInvoke(() => MicEnded(made, reason));
        interp.Start(new(MyLanguage, TheirLanguage, plan.ThemVoice, plan.Speaks));
        // Cleared so that the InterpreterChanged call that follows reports the new engine's first
        // phase.
        lastPhase = null;
        InterpreterChanged();
    }

    void InterpreterChanged()
    {
        var engine = interp?.Engine;
        if (engine is null || !Live.Listening) return;
        // A repeated failure is still reported.
        if (engine.State == lastPhase && engine.State != Interpreter.Phase.Failed) { Changed(); return; }
        lastPhase = engine.State;
        // Failed shows the engine's failure or a generic text. Reconnecting shows a network text.
        // Live clears the problem. Any other phase shows the plan's first route note, but only
        // when a voice option is on.
        Live.SetProblem(engine.State switch
        {
            Interpreter.Phase.Failed => engine.Failure ?? Strings.L("翻译连不上"),
            Interpreter.Phase.Reconnecting => Strings.L("网络波动，正在重新连接…"),
            Interpreter.Phase.Live => null,
            _ => Settings.RemoteVoice || Settings.Speak ? RouteNote(interp!.Plan) : null,
        });
        // A failure triggers a refresh of the account state.
        if (engine.State == Interpreter.Phase.Failed) Relay.RefreshAccount();
        Changed();
    }

    public List<(string Name, string Value)> Diagnostics()
    {
        // The running plan is preferred over the freshly decided route, because the running plan
        // is the one in use.
        var plan = interp?.Plan ?? Route;
        return [
            ("Pelvanex", $"{Version} ({(Paths.Dev ? "dev" : "release")}, {RuntimeInformation.ProcessArchitecture})"),
            ("Windows", $"{Environment.OSVersion.Version} ({RuntimeInformation.OSArchitecture})"),
            ("Relay", Relay.BaseUrl.Host + ", " + (Relay.SignedIn ? $"signed in, plan {Relay.CurrentAccount?.Plan ?? "?"}, {Relay.CurrentUsage?.RemainingMinutes:F0} min left" : "signed out")),
            ("Languages", $"{TheirLanguage} → {MyLanguage}, voice {Settings.RemoteVoice}, speak {Settings.Speak}, push-to-talk {Settings.PushToTalk}"),
            ("Route", $"them {plan.ThemSource}{(plan.ThemCable is {} a ? " (" + a.OutputName + ")" : "")}, voice {plan.ThemVoice} on {plan.Speakers?.Description ?? "-"}, speak {(plan.MeCable is {} b ? $"{plan.Microphone?.Description} → {b.InputName}" : "-")}{(plan.Notes.Count > 0 ? ", " + string.Join(",", plan.Notes) : "")}"),
            ("Cables", VirtualCables.Find(Devices) is { Count: > 0 } cables ? string.Join(", ", cables.Select(c => $"{c.InputName} → {c.OutputName}")) : "none"),
            ("Devices", string.Join("; ", Devices.Select(d => (d.Render ? "out" : "in") + (d.IsDefault ? "*" : "") + " " + d.Description))),
            ("Meeting apps", MeetingApps.Count == 0 ? "none making sound now"
                : string.Join("; ", MeetingApps.Select(m => $"{m.App.Name}: out {string.Join("/", m.App.Speakers.Select(d => d.Description))}, in {string.Join("/", m.App.Mics.Select(d => d.Description))} ({string.Join(",", m.Advice)})"))),
            ("Interpretation", interp?.Engine is { } i ? $"{i.State}, {i.Drops} drops, {i.Mints} mints, {i.BilledMinutes:F1} min billed, echo {(!EchoGuard.Needed(interp.Plan) ? "not needed" : interp.EchoCancelled ? "system AEC" : "half duplex")}" : "not running"),
            ("Records", $"{Store.All().Count} in {Paths.Sessions}"),
            ("Log", Paths.Log),
        ];
    }
    /// <summary>
    /// One "Name: Value" line per entry, joined with newlines.
    /// </summary>
    public string DiagnosticsText() => string.Join("\n", Diagnostics().Select(d => d.Name + ": " + d.Value));

    public void SaveNow(string why)
    {
        // Each step swallows its own errors, so the engine stop is still tried after a failed
        // flush. That stop is waited on for at most two seconds.
        try { Store.Flush(); Log.Debug("app: saved (" + why + ")"); }
        catch { }
        try { interp?.Engine.Stop().Wait(TimeSpan.FromSeconds(2)); }
        catch { }
    }

    /// Stops the call; a stop still running is remembered so quitting can wait for it.
    public Task StopListening(DateTimeOffset? endedAt = null, bool auto = false)
    {
        // A task that already finished is not stored, so Quit only waits on a stop that is still
        // running.
        var task = Stopping(endedAt, auto);
        if (!task.IsCompleted) stopping = task;
        return task;
    }

    async Task Stopping(DateTimeOffset? endedAt, bool auto)
    {
        var id = Live.SessionId;
        // Captured before anything stops, so the export and notes steps at the end know whether a
        // real call ended.
        var was = Live.Listening;
        endWatch = null;
        Ending = null;
        ConfirmingEnd = false;
        AutoEnded = auto;
        // interp is cleared before the awaits, so MicEnded and InterpreterChanged ignore the
        // stopping engine.
        var engine = interp;
        interp = null;
        // Order: the engine stops first, then the live meeting. The exporter then learns of the
        // end, the account is refreshed if a translation ran, and the update toast may show now
        // that no call is live.
        if (engine is not null) await engine.Stop();
        await Live.Stop(endedAt);
        if (was && id is not null) FolderExport.Ended(id);
        if (engine is not null) Relay.RefreshAccount();
        Changed();
        NotifyUpdate();
        // Started without awaiting. It watches for the final notes in the background.
        if (was && id is not null) TellWhenNotesReady(id);
    }

    MeetingEndWatch.Config EndConfig()
    {
        // The silence setting in minutes becomes seconds, so 20 gives 1200. A test's EndTimes
        // replaces the silence, countdown and grace values.
        var config = new MeetingEndWatch.Config(Settings.EndWithApp, MeetingEndWatch.ParseSilence(Settings.SilenceEnd),
            Settings.SilenceMinutes * 60d, 60, 30);
        if (EndTimes is not { } times) return config;
        return config with { SilenceAfter = times.SilenceAfter, Countdown = times.Countdown, AppGrace = times.AppGrace };
    }

    void HeardWords(string id)
    {
        // Words from another session, or arriving without an end watch, are ignored. Otherwise the
        // watch records speech heard now, and the pending end is refreshed from it.
        if (endWatch is null || !Live.Listening || id != Live.SessionId) return;
        endWatch.Heard(DateTimeOffset.Now);
        SetEnding(endWatch.Waiting);
    }

    async Task WatchEnd()
    {
        if (readingCalls || !Live.Listening || endWatch is null) return;
        readingCalls = true;
        // Window titles are read off the UI thread unless a test supplies FakeCalls. With the
        // option off, an empty map is used.
        var calls = Settings.EndWithApp
            ? FakeCalls ?? await Task.Run(() => MicReaders.Calls())
            : new Dictionary<string, string>();
        readingCalls = false;
        var noticed = Settings.EndWithApp ? calls : new Dictionary<string, string>();
        // Checked again after the await, because the call may have ended while the titles were
        // read.
        if (!Live.Listening || endWatch is not { } watch) return;
        // The config is rebuilt on every tick, so changed options apply during a call.
        watch.Settings = EndConfig();
        // spoke is true once the current session has at least one line.
        var spoke = Live.SessionId is { } id && Store.Get(id)?.Lines is { Count: > 0 };
        var reason = watch.Tick(DateTimeOffset.Now, noticed, spoke);
        SetEnding(watch.Waiting);
        if (reason is not null) await AutoEnd(reason, watch);
    }

    void SetEnding(MeetingEndWatch.Pending? p)
    {
        // An unchanged pending end returns without logging or refreshing.
        if (p == Ending) return;
        if (p is not null) Log.Debug($"meeting end: pending {p.Reason}, ends in {(int)(p.Deadline - DateTimeOffset.Now).TotalSeconds} s");
        else if (Ending is not null) Log.Debug("meeting end: pending cleared");
        Ending = p;
        Changed();
    }

    async Task AutoEnd(MeetingEndWatch.Reason reason, MeetingEndWatch w)
    {
        // "nobody" stops with the current time as the end and does not mark the call as ended
        // automatically.
        if (reason.Kind == "nobody")
        {
            Log.Debug($"meeting end: nobody spoke for {(int)w.Settings.SilenceAfter} s, stopped");
            await StopListening();
            return;
        }
        // The end time: five seconds after the last speech, or when the app left, never later than now.
        var now = DateTimeOffset.Now;
        // Example: last speech at 10:00:00, grace 30 s, and the app noticed gone at 10:02:00. The
        // end starts at 10:00:05; 10:01:30 is later, so it becomes the end. For any other kind the
        // end stays at 10:00:05, and in every case it is capped at now.
        var end = w.LastSpeech.AddSeconds(5);
        if (reason.Kind == "app" && now.AddSeconds(-w.Settings.AppGrace) > end) end = now.AddSeconds(-w.Settings.AppGrace);
        if (end > now) end = now;
        Log.Debug($"meeting end: ended by itself ({reason}), end time {(int)(now - end).TotalSeconds} s ago");
        await StopListening(endedAt: end, auto: true);
    }

    public void KeepRecording()
    {
        // The watch is told to keep going from now, and the pending end is cleared.
        endWatch?.KeepGoing(DateTimeOffset.Now);
        SetEnding(null);
        Log.Debug("meeting end: kept going");
    }

    /// <summary>
    /// For an app end, the title names the app. Otherwise it gives the silence in whole minutes, at
    /// least 1: 1200 s gives 20, and a 20-second test value gives 1.
    /// </summary>
    public string EndingTitle(MeetingEndWatch.Pending p) => p.Reason.Kind == "app"
        ? Strings.LF("%@ 已挂断", p.Reason.Name)
        : Strings.LF("已经 %lld 分钟没人说话", Math.Max(1, (int)Math.Round(EndConfig().SilenceAfter / 60d)));

    /// <summary>
    /// Seconds left until the deadline, rounded. It stays at 0 once the deadline has passed.
    /// </summary>
    public static int EndingLeft(MeetingEndWatch.Pending p) =>
        Math.Max(0, (int)Math.Round((p.Deadline - DateTimeOffset.Now).TotalSeconds));

    async Task TellWhenNotesReady(string id)
    {
        // Polls once a second for up to 120 seconds. It stops early if the session is gone or
        // being listened to again, and toasts once final notes with content exist.
        for (var i = 0; i < 120; i++)
        {
            await Task.Delay(1000);
            if (Store.Get(id) is not { } session || Live.SessionId == id && Live.Listening) return;
            if (session.Notes is { Final: true, IsEmpty: false })
            {
                // Invoke runs the toast on the UI thread.
                Dispatch.Invoke(() => Toast(Strings.L("纪要整理好了"),
                    Strings.LF("%@ · 点这里打开", SessionStore.DisplayTitle(session)),
                    () => ShowRecords(id)));
                return;
            }
        }
    }

    /// Once, when the notes are put away while still listening.
    public void CollapsedWhileListening()
    {
        if (!Live.Listening || Settings.ToldStillListening) return;
        Settings.ToldStillListening = true;
        Settings.Save();
        Toast(Strings.L("Retalk还在听"), Strings.L("点任务栏右下角的Retalk图标再打开纪要。"), () => ShowNotes());
    }

    /// Plays the bundled sample through the capture. Returns when it has played out.
    public async Task PlaySample()
    {
        var sample = Bundled.Sample();
        if (sample is null || Live.Listening) return;
        // The file feeds the capture while SoundPlayer plays it aloud. The source's end completes
        // the wait.
        var source = new FileAudioSource(sample, 1);
        var done = new TaskCompletionSource();
        source.Ended += _ => done.TrySetResult();
        // Translated live when signed in; signed out it only plays.
        StartListening(source, Relay.SignedIn);
        // If the start was refused, nothing plays.
        if (!Live.Listening) return;
        try { new System.Media.SoundPlayer(sample).Play(); }
        catch (Exception e) { Log.Debug("sample: play failed " + e.GetType().Name); }
        await done.Task;
        // After the source ends, it waits three more seconds and then stops the call.
        await Task.Delay(3000);
        await StopListening();
    }

    public void ChooseTalkKey(Action<int> chosen)
    {
        if (talkKey is null) return;
        // Captured keys are posted to the UI thread. Capturing goes on until StopChoosingTalkKey
        // clears it.
        talkKey.Capture = vk => Dispatch.BeginInvoke(() => chosen(vk));
    }
    public void StopChoosingTalkKey() { if (talkKey is not null) talkKey.Capture = null; }

    public void SetTalkKey(TalkKey.Key key)
    {
        PushToTalk.Current = key;
        Settings.TalkKey = key.Name;
        Settings.Save();
        // Otherwise whatever was left held with the old key stays held.
        talkHeld = false;
        Log.Debug("talk: key " + key.Name);
        Changed();
    }
    public bool NotesVisible => notesWindow?.IsVisible == true;

    /// Records `seconds` of whatever goes out to a meeting, straight from the cable's output: "seconds path".
    public async Task RecordCable(string arg)
    {
        // Example: "5 out.wav" splits at the first space into 5 seconds and the path. A missing
        // part, an unparsable number or no cable output only logs.
        var parts = arg.Split(' ', 2);
        if (parts.Length < 2 || !double.TryParse(parts[0], out var seconds) || Endpoints.CableOutput() is not { } device)
        {
            Log.Debug("record: no cable output");
            return;
        }
        var recorder = new DeviceRecorder(device.Id);
        recorder.Start();
        await Task.Delay(TimeSpan.FromSeconds(seconds));
        var samples = recorder.Stop();
        File.WriteAllBytes(parts[1], Wav.Bytes(samples, Audio.Rate));
        // The logged level is the RMS scaled to 16-bit full scale, so samples that are all 16384
        // log 0.5. Max(1, …) avoids dividing by zero for an empty recording.
        double sum = 0;
        foreach (var s in samples) sum += (double)s * s;
        Log.Debug($"record: {samples.Length / (double)Audio.Rate:F1} s from {device.Name}, rms {Math.Sqrt(sum / Math.Max(1, samples.Length)) / 32768d:F4}");
    }

    public void HideNotes() { if (NotesVisible) ToggleNotes(); }
    public void ToggleNotes()
    {
        if (NotesVisible) notesWindow!.Hide();
        else ShowNotes();
        Changed();
    }

    /// Once, the first time a window is closed.
    public void WindowClosed()
    {
        // The flag is saved before the toast, so the hint appears only once.
        if (Settings.TrayHintShown) return;
        Settings.TrayHintShown = true;
        Settings.Save();
        Toast(Strings.L("Retalk还在任务栏右下角"), Strings.LF("关掉窗口不会退出，按 %@ 随时开始听。", Shortcut));
    }

    public void ShowNotes()
    {
        // Created on first use and kept. Hiding the window does not release it.
        notesWindow ??= new NotesWindow(this);
        notesWindow.Show();
        notesWindow.Refresh();
    }

    /// <summary>
    /// Being onboarded counts as hearing and the sample already done. Sign-in is always read live
    /// from the relay.
    /// </summary>
    public (bool Account, bool Hear, bool Try) SetupDone => (Relay.SignedIn, Settings.HeardSystemAudio || Settings.Onboarded, Settings.SampleSeen || Settings.Onboarded);
    /// <summary>
    /// Examples: onboarded but signed out gives 1. Not onboarded, signed in, heard but not tried
    /// also gives 1.
    /// </summary>
    public int SetupLeft => SetupDone switch
    {
        _ when Settings.Onboarded && Relay.SignedIn => 0,
        _ when Settings.Onboarded => 1,
        var (a, h, t) => (a ? 0 : 1) + (h ? 0 : 1) + (t ? 0 : 1),
    };
    public void ShowOnboarding(int? step = null)
    {
        // Re-open at the first thing that is not done.
        var (account, hear, tried) = SetupDone;
        // With no step given, it opens at the first step not done in the pages' order: hearing,
        // the sample, sign-in; 3 once those are done.
        var at = step ?? (!hear ? 0 : !tried ? 1 : !account ? 2 : 3);
        // A new window is made whenever none is open; its Closed handler clears the field and
        // refreshes.
        if (onboarding is null)
        {
            onboarding = new Onboarding(this, Arrived == "--installed");
            onboarding.Closed += (_, _) => { onboarding = null; Changed(); };
            // Over the records window when that is open.
            if (mainWindow?.IsVisible == true)
            {
                onboarding.Owner = mainWindow;
                onboarding.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }
        onboarding.At(at);
        onboarding.Show();
        onboarding.Activate();
    }
    public void SetupChanged() => Changed();

    public void ShowRecords() => ShowRecords(null);
    public void OpenRecord(string id, string tab)
    {
        ShowRecords(id);
        mainWindow?.Select(id, tab);
    }
    public void Play(string arg) => mainWindow?.DebugPlay(arg);
    /// <summary>
    /// Opens the records window first when it does not exist, because the search runs inside it.
    /// </summary>
    public JsonObject DebugSearch(string? text, int step = 0)
    {
        if (mainWindow is null) ShowRecords();
        return mainWindow!.DebugSearch(text, step);
    }
    public void ShowRecords(string? id)
    {
        // Closing releases the window and may show the one-time tray hint.
        if (mainWindow is null)
        {
            mainWindow = new MainWindow(this, id);
            mainWindow.Closed += (_, _) => { mainWindow = null; WindowClosed(); };
        }
        else if (id is not null) mainWindow.Select(id, "notes");
        // A minimised window is restored before it is shown and activated.
        if (mainWindow.WindowState == WindowState.Minimized) mainWindow.WindowState = WindowState.Normal;
        mainWindow.Show();
        mainWindow.Activate();
    }
    public void ShowSettings()
    {
        if (settingsWindow is null)
        {
            settingsWindow = new SettingsWindow(this);
            settingsWindow.Closed += (_, _) => { settingsWindow = null; WindowClosed(); };
        }
        settingsWindow.Show();
        settingsWindow.Activate();
    }

    /// <summary>
    /// Does nothing unless the settings window exists, so callers open it first.
    /// </summary>
    public void SettingsPage(string id) => settingsWindow?.Show(id);
    public SettingsWindow? OpenSettings => settingsWindow;

    public void ShowAccountSettings()
    {
        ShowSettings();
        SettingsPage("account");
    }
    public async Task SignIn()
    {
        try
        {
            // Cancellation is silent. Any other error is logged and toasted with its message. The
            // refresh runs in every case.
            await Relay.SignIn(default);
            Log.Debug("account: signed in");
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            Log.Debug("account: sign-in failed " + e.GetType().Name);
            Toast(Strings.L("登录没有完成"), e.Message);
        }
        Changed();
    }
    public void HandleLink(string link)
    {
        // A link that is not an absolute URI, or that the relay does not handle, is logged and
        // dropped.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var url) || !Relay.HandleUrl(url))
        {
            Log.Debug("link: not ours");
            return;
        }
        Log.Debug("link: " + url.Host + url.AbsolutePath);
        Native.LetOthersTakeForeground();
    }
    public JsonObject AccountState() => new()
    {
        ["relay"] = Relay.BaseUrl.ToString(), ["signedIn"] = Relay.SignedIn, ["signingIn"] = Relay.SigningIn,
        ["plan"] = Relay.CurrentAccount?.Plan, ["status"] = Relay.CurrentAccount?.SubscriptionStatus,
        ["remaining"] = Relay.CurrentUsage?.RemainingMinutes, ["error"] = Relay.LastError,
        ["problem"] = Problem, ["notified"] = problemNotified,
    };

    /// <summary>
    /// Saved first. The notes window, if it exists, is then repositioned and refreshed for the new
    /// view.
    /// </summary>
    public void SetView(string view)
    {
        Settings.View = view;
        Settings.Save();
        if (notesWindow is null) return;
        notesWindow.Place();
        notesWindow.Refresh();
    }
    public void CaptureSettingChanged() => notesWindow?.ApplyCaptureSetting();
    public void SetShowInCapture(bool on)
    {
        Settings.ShowInCapture = on;
        Settings.Save();
        CaptureSettingChanged();
        Changed();
    }
    public void SetTarget(string target)
    {
        Settings.Target = target;
        Settings.Save();
        Changed();
    }

    /// Downloads the installer and opens it; when that fails, opens the download page instead.
    public async void InstallUpdate()
    {
        // Returns when no update is offered or a download already runs. Without an installer, the
        // download page opens instead.
        if (Updates.Available is not { } u || UpdateProgress is not null) return;
        if (u.Setup is null) { DownloadUpdate(); return; }
        // Progress starts at 0, and the previous failure and page flag are cleared before the
        // first refresh.
        UpdateProgress = 0;
        UpdateFailure = null;
        UpdatePageOpened = false;
        UpdatesChanged();
        try
        {
            // Progress reports are posted to the UI thread, and each one refreshes the update
            // views.
            var installer = await Updates.Download(u, p => Dispatch.BeginInvoke(() =>
            {
                UpdateProgress = p;
                UpdatesChanged();
            }));
            UpdateProgress = null;
            UpdatesChanged();
            Log.Debug("update: opening the installer for " + u.Version);
            // The downloaded installer is opened through the shell.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installer) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            UpdateProgress = null;
            // A checker Failure provides its own text key. Any other error shows a generic
            // invalid-package text. The download page is then opened, and whether that worked is
            // kept.
            UpdateFailure = e is UpdateChecker.Failure failure ? Strings.L(failure.Key) : Strings.L("更新包无效");
            Log.Debug("update: in-app install failed (" + e.GetType().Name + "), opening the download");
            UpdatePageOpened = DownloadUpdate();
            UpdatesChanged();
        }
    }

    public bool DownloadUpdate()
    {
        if (Updates.Available is not { } u) return false;
        Log.Debug("update: download " + u.Version);
        // Opens the direct download link when there is one, otherwise the release page.
        return Open(u.Download ?? u.Page);
    }

    public void OpenReleaseNotes()
    {
        if (Updates.Available is { } u) Open(u.Page);
    }

    /// <summary>
    /// Opens through the shell and returns true. A failure is logged and returns false.
    /// </summary>
    public static bool Open(string url)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception e)
        {
            Log.Debug("update: open failed " + e.GetType().Name + ": " + e.Message);
            return false;
        }
    }

    public async Task CheckForUpdates()
    {
        // The "checking" text doubles as a busy flag against overlapping checks.
        if (UpdateCheck == Strings.L("正在检查…")) return;
        UpdateCheck = Strings.L("正在检查…");
        UpdatesChanged();
        var reached = await Updates.Check();
        // A found update leaves no status text, because the update itself is shown. A reached
        // server shows "up to date", and anything else shows "cannot connect".
        UpdateCheck = Updates.Available is not null ? null
            : reached ? Strings.L("已是最新版本")
            : Strings.L("连不上 GitHub，请稍后再试");
        UpdatesChanged();
        // The result stays for four seconds and is then cleared, unless a newer check has started.
        await Task.Delay(4000);
        if (UpdateCheck != Strings.L("正在检查…"))
        {
            UpdateCheck = null;
            UpdatesChanged();
        }
    }

    public bool HotkeyRegistered => hotkey?.Registered == true;

    public void SettingsChanged()
    {
        SpeakerLabels.Voices = Settings.SpeakerVoices;
        Changed();
    }

    /// <summary>
    /// Stops or waits out any call, flushes the store, releases the hotkey and the tray icon, then
    /// shuts the application down.
    /// </summary>
    public async Task Quit()
    {
        // Wait out a stop already underway before the final save.
        if (Live.Listening) await StopListening();
        else if (stopping is not null) await stopping;
        // The flush comes after the stop, so an ended session is included.
        Store.Flush();
        hotkey?.Dispose();
        tray.Visible = false;
        tray.Dispose();
        application.Shutdown();
    }

    /// <summary>
    /// A JSON snapshot of the folder exporter. Pending ids become string nodes, and a missing
    /// folder gives null paths.
    /// </summary>
    public JsonObject ExportState()
    {
        var e = FolderExport;
        return new()
        {
            ["on"] = e.On,
            ["folder"] = e.Folder,
            ["short"] = e.Folder is { } folder ? FolderExportUi.ShortPath(folder) : null,
            ["checking"] = e.Checking,
            ["problem"] = e.Trouble?.Kind.ToString(),
            ["message"] = e.Trouble?.Message,
            ["protected"] = e.Folder is { } dir && FolderExportFormat.Protected(dir),
            ["vault"] = e.Folder is { } where ? FolderExportFormat.Vault(where) : null,
            ["files"] = new JsonObject(e.State.Files.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))),
            ["pending"] = new JsonArray([.. e.State.Pending.Select(JsonNode? (id) => id)]),
            ["unwritten"] = e.Unwritten.Count,
            ["lastFile"] = e.State.LastFile,
            ["lastAt"] = e.State.LastAt?.ToString("o"),
        };
    }

    /// <summary>
    /// A JSON snapshot of the call, account, settings, route, translation, end watch, update and
    /// export state, all read at call time.
    /// </summary>
    public JsonObject State() => new()
    {
        ["listening"] = Live.Listening,
        ["session"] = Live.SessionId,
        ["lines"] = Live.SessionId is { } id && Store.Get(id) is { } s ? s.Lines.Count : 0,
        ["level"] = Math.Round(Live.Level, 4),
        ["problem"] = Live.Problem,
        ["notes"] = Notes.Status.ToString(),
        ["topics"] = Notes.Notes.Topics.Count,
        ["account"] = AccountState(),
        ["mine"] = Settings.Mine,
        ["theirs"] = Settings.Theirs,
        ["remoteVoice"] = Settings.RemoteVoice,
        ["speak"] = Settings.Speak,
        ["view"] = Settings.View,
        ["showInCapture"] = Settings.ShowInCapture,
        ["sessions"] = Store.All().Count,
        ["hotkey"] = HotkeyRegistered,
        ["confirmingEnd"] = ConfirmingEnd,
        ["cable"] = Endpoints.Cable() is not null, ["cables"] = string.Join(",", VirtualCables.Find(Devices).Select(c => c.Key)),
        ["route"] = $"them {Route.ThemSource}{(Route.ThemCable is {} cable ? " " + cable.Key : "")}, voice {Route.ThemVoice}, speak {Route.MeCable?.Key ?? "-"}, speakers {Route.Speakers?.Description}, mic {Route.Microphone?.Description}",
        ["routeNotes"] = string.Join(",", Route.Notes),
        ["meetingApps"] = string.Join("; ", MeetingApps.Select(m => $"{m.App.Name}: out {string.Join("/", m.App.Speakers.Select(d => d.Description))} in {string.Join("/", m.App.Mics.Select(d => d.Description))} → {string.Join(",", m.Advice)}")),
        ["interp"] = interp?.Engine is { } n ? $"{n.State} drops {n.Drops} mints {n.Mints} billed {n.BilledMinutes:F2}" : null,
        ["liveThem"] = interp?.Engine.LiveThem.Dst, ["echo"] = interp is null ? null : !EchoGuard.Needed(interp.Plan) ? "not needed" : interp.EchoCancelled ? "system aec" : "half duplex", ["liveMe"] = interp?.Engine.LiveMe.Dst,
        ["autostart"] = AutoStart.Enabled,
        ["ending"] = Ending is { } e ? $"{EndingTitle(e)} · {EndingLeft(e)}" : null,
        ["autoEnded"] = AutoEnded,
        ["update"] = Updates.Available?.Version,
        ["updateChecked"] = Updates.LastChecked?.ToString("o"),
        ["inCall"] = endWatch is { } w ? string.Join(",", w.InCall.Values) : null,
        ["recordAudio"] = Settings.RecordAudio,
        ["export"] = ExportState(),
        ["hasAudio"] = Live.SessionId is { } current && Store.Get(current) is { } heard ? heard.HasAudio : null,
        ["player"] = mainWindow?.PlayerState(),
    };

    /// <summary>
    /// Builds a menu item that runs act when clicked. It shows keys as its gesture text, or none,
    /// and uses ink as its text colour when given.
    /// </summary>
    internal static MenuItem Item(string label, Action act, string? keys = null, System.Windows.Media.Brush? ink = null)
    {
        var item = new MenuItem { Header = label, InputGestureText = keys ?? "" };
        if (ink is not null) item.Foreground = ink;
        item.Click += (_, _) => act();
        return item;
    }
}
