/*
 * A borderless, topmost panel whose content is rebuilt from the Controller's current state every
 * time Refresh runs. Toggle opens it: it tells the controller, builds the content, shows the
 * window, places it in the work-area corner and activates it. Losing activation or pressing Escape
 * hides it, and a deactivation hide records its time so the tray click that caused it cannot
 * reopen the panel at once. While the panel is visible, a one-second timer rebuilds it during
 * listening so the elapsed time and countdown keep moving. Most buttons that open another window
 * or end something hide the panel first through Do, while the in-panel switches call the
 * controller and then Refresh.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Pelvanex.App;

/// <summary>
/// The panel that opens from the tray icon: the state of the meeting and the
/// few switches worth reaching without the settings window.
/// </summary>
internal sealed class TrayFlyout : Window
{
    /// <summary>
    /// Every value shown is read from here on each rebuild, and every button acts through it, so
    /// the panel keeps no copy of the meeting state.
    /// </summary>
    private readonly Controller app;

    // Our own clock, ticking only while the panel is open.
    private readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// The single slot inside the floating surface. Refresh swaps its Content wholesale, while the
    /// outer frame from Ui.Floating is built once in the constructor.
    /// </summary>
    private readonly ContentControl body = new();
    /// <summary>
    /// Set only by the Deactivated handler. Hides from Escape or Toggle leave it unchanged. It
    /// stays at DateTime.MinValue until the first deactivation, so the first Toggle always passes
    /// the 300 ms check.
    /// </summary>
    private DateTime hiddenAt;

    public TrayFlyout(Controller app)
    {
        this.app = app;
        // The transparent, chrome-free window lets the rounded floating surface show its own
        // corners. Width is fixed and height follows content, so a rebuild that adds or drops a
        // section changes the height and fires SizeChanged.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        Width = 388;
        SizeToContent = SizeToContent.Height;
        FontFamily = Palette.Font;
        Title = Strings.L("Pelvanex");
        // Set once here. Later rebuilds replace only body's content.
        Content = Ui.Floating(body, Palette.Surface, 16, dropShadow: false);

        // Clicking anywhere else closes it, and remembers when.
        Deactivated += (_, _) => { Hide(); hiddenAt = DateTime.UtcNow; };
        // An Escape hide does not stamp hiddenAt, so a tray click after it reopens the panel at
        // once.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Hide(); };

        // Size known only once laid out, so place it from there, and again
        // when it changes height.
        SizeChanged += (_, _) => Anchor();
        // The whole panel is rebuilt each second during listening, so the header's elapsed time
        // and the pending-end countdown advance. When not listening, the ticks do nothing.
        clock.Tick += (_, _) => { if (app.Live.Listening) Refresh(); };
        // The timer runs only while the window is visible: Show starts it and any Hide stops it,
        // including the Hide inside Do.
        IsVisibleChanged += (_, _) => { if (IsVisible) clock.Start(); else clock.Stop(); };
    }

    /// <summary>
    /// A click on the tray icon while we're open deactivates us first, hiding
    /// the panel, so a second attempt right after can only be that same click:
    /// ignore it, so the panel stays closed.
    /// </summary>
    public void Toggle()
    {
        // Example: the panel is open and the user clicks the tray icon. The click first
        // deactivates the window, so the handler hides it and stamps hiddenAt. When Toggle then
        // runs, IsVisible is false but fewer than 300 ms have passed, so it returns and the panel
        // stays closed.
        if (IsVisible) { Hide(); return; }
        if ((DateTime.UtcNow - hiddenAt).TotalMilliseconds < 300) return;
        // This runs before Refresh, so the first build reads the state after the controller has
        // been told the panel is opening.
        app.PanelOpened();
        Refresh();
        Show();
        // Anchor runs after Show because ActualWidth and ActualHeight are meaningful only once the
        // window is laid out. Later height changes re-anchor through SizeChanged.
        Anchor();
        // Activation lets a click elsewhere raise Deactivated and lets Escape reach KeyDown.
        Activate();
    }

    /// <summary>
    /// In the corner of the work area on the taskbar's side.
    /// </summary>
    private void Anchor()
    {
        // The work area excludes the taskbar, so a positive Left or Top means the taskbar sits on
        // that side. Otherwise the panel goes to the right or bottom edge. Example: a 1920×1080
        // screen with the taskbar at the bottom has a work area of 0,0 to 1920,1040. With a
        // 388×600 panel, Left = 1920 − 388 − 12 + 14 = 1534 and Top = 1040 − 600 − 12 + 14 = 442.
        var w = SystemParameters.WorkArea;
        // 12 + 14 = the pane's own margin and its shadow blur.
        Left = w.Left > 0 ? w.Left + 12 - 14 : w.Right - ActualWidth - 12 + 14;
        Top = w.Top > 0 ? w.Top + 12 - 14 : w.Bottom - ActualHeight - 12 + 14;
    }

    /// <summary>
    /// The whole visual tree is discarded and rebuilt. Every in-panel switch calls this after
    /// changing a setting, so the highlighted choice follows the new state.
    /// </summary>
    public void Refresh() => body.Content = Build();

    /// <summary>Close first, then do: the settings window shouldn't open under us.</summary>
    private void Do(Action act)
    {
        // Hiding first also stops the clock, so no rebuild runs while the action opens its window.
        Hide();
        act();
    }

    /// <summary>
    /// The controller and settings are read once at the top of each build. Sections are stacked top
    /// to bottom, and each optional one appears only when its condition holds at build time.
    /// </summary>
    private FrameworkElement Build()
    {
        var live = app.Live;
        var s = app.Settings;
        // The status line below takes the first case that holds. When listening and the session is
        // found in the store, it shows a live dot and the seconds since the session started.
        // Otherwise it shows an auto-ended note, then a not-signed-in note, then the remaining
        // minutes rounded, or a not-listening label when no usage is known. A listening session
        // missing from the store falls through to these later cases.
        var content = new StackPanel { Margin = new Thickness(18, 18, 18, 18) };

        // ---- State.
        var state = live.Listening && live.SessionId != null
            && app.Store.Get(live.SessionId) is { } session
            ? Ui.Row(6, Ui.LiveDot(6), Ui.Text(Strings.L("正在听") + " " +
                Languages.Clock((DateTimeOffset.Now - session.StartedAt).TotalSeconds),
                13, Palette.Secondary))
            : app.AutoEnded
                ? Ui.Row(6, Ui.Dot(Palette.Tertiary, 6), Ui.Text(Strings.L("会议已自动结束"), 13, Palette.Secondary))
            : !app.Relay.SignedIn
                ? Ui.Row(6, Ui.Dot(Palette.Tertiary, 6), Ui.Text(Strings.L("还没登录"), 13, Palette.Secondary))
            : Ui.Row(6, Ui.Dot(Palette.Toggle, 6),
                Ui.Text(app.Relay.CurrentUsage is { } u
                    ? Strings.LF("剩 %@ 分钟", Math.Round(u.RemainingMinutes).ToString())
                    : Strings.L("没在听"), 13, Palette.Secondary));

        // The header's settings button goes through Do, so the panel hides before the settings
        // window opens.
        var header = Ui.Spread(
            Ui.Row(12, AppIcon.Small(40),
                Ui.Stack(1, Ui.Text(Strings.L("Pelvanex"), 17, Palette.Ink, Palette.Strong), state)),
            Ui.IconButton("M12.5,10 A2.5,2.5 0 1 1 7.5,10 A2.5,2.5 0 1 1 12.5,10 Z M10,2.5 V4.5 M10,15.5 V17.5 M2.5,10 H4.5 M15.5,10 H17.5 M4.7,4.7 L6.1,6.1 M13.9,13.9 L15.3,15.3 M4.7,15.3 L6.1,13.9 M13.9,6.1 L15.3,4.7",
                Strings.L("打开设置"), () => Do(app.ShowSettings)));
        content.Children.Add(header);

        // ---- Update, when there is one.
        if (app.Updates.Available is { } fresh)
        {
            // While it downloads the row reports the progress instead.
            var bytes = fresh.Size > 0 ? $"{fresh.Size / 1048576.0:0} MB · " : "";
            // The detail text takes download progress first, then a failure message with a variant
            // for when the download page was opened, and otherwise the size plus the update hint.
            // Progress 0.427 becomes 42 because the cast truncates. For size, 52428800 bytes gives
            // "50 MB · ", and a zero size omits the size part.
            var detail = app.UpdateProgress is { } part ? Strings.LF("正在下载 %@：%lld%%", fresh.Version, (long)(part * 100))
                : app.UpdateFailure is { } failure
                    ? app.UpdatePageOpened
                        ? Strings.LF("没能自动更新：%@。已打开下载页", failure)
                        : Strings.LF("没能自动更新：%@", failure)
                : bytes + SettingsWindow.UpdateHint(fresh);
            var update = Ui.Stack(2,
                Ui.Text(Strings.LF("新版本 %@", fresh.Version), 13, Palette.Ink, Palette.Strong),
                Ui.Text(detail, 11, Palette.Secondary, wrap: true),
                Ui.LinkText(Strings.L("更新说明"), () => Do(app.OpenReleaseNotes), 11));
            // With no Setup the label offers a download, with a Setup and no failure it offers
            // install, and after a failure it offers retry. InstallUpdate is called directly,
            // without hiding the panel.
            var download = Ui.Button(fresh.Setup == null ? Strings.L("下载")
                : app.UpdateFailure == null ? Strings.L("安装") : Strings.L("重试"),
                app.InstallUpdate, Ui.Kind.Primary, height: 30);
            // Not while it downloads, or a second click would run a second copy.
            download.IsEnabled = app.UpdateProgress == null;
            var row = new DockPanel();
            DockPanel.SetDock(download, Dock.Right);
            download.VerticalAlignment = VerticalAlignment.Center;
            download.Margin = new Thickness(10, 0, 0, 0);
            // A dot beside the text, aligned with its first line.
            var dot = Ui.Dot(Palette.Live, 7);
            dot.Margin = new Thickness(0, 5, 8, 0);
            dot.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(dot, Dock.Left);
            // In a DockPanel the last child fills the remaining space. The button and dot must be
            // added before the text, so the text takes the middle width and wraps there.
            row.Children.Add(download);
            row.Children.Add(dot);
            row.Children.Add(update);
            content.Children.Add(new Border
            {
                Background = Palette.AccentPale, CornerRadius = new CornerRadius(9),
                Padding = new Thickness(10), Margin = new Thickness(0, 14, 0, 0), Child = row
            });
        }

        // ---- Problem, mirrored into the panel so it's never only a window away.
        if (app.Problem is { } problem)
        {
            // The problem text wraps beside a button that hides the panel and opens the account
            // settings.
            var row = Ui.Stack(2, Ui.Text(problem, 13, Palette.AccentText, Palette.Strong, wrap: true));
            var fix = Ui.Button(Strings.L("打开设置"), () => Do(app.ShowAccountSettings), Ui.Kind.Primary, height: 30);
            fix.VerticalAlignment = VerticalAlignment.Center;
            fix.Margin = new Thickness(10, 0, 0, 0);
            var problemBar = new DockPanel();
            DockPanel.SetDock(fix, Dock.Right);
            // The same docking order applies: the fix button is docked first, and the text, added
            // last, fills the rest.
            problemBar.Children.Add(fix);
            problemBar.Children.Add(row);
            content.Children.Add(new Border
            {
                Background = Palette.AccentPale, CornerRadius = new CornerRadius(9),
                Padding = new Thickness(10), Margin = new Thickness(0, 14, 0, 0), Child = problemBar
            });
        }

        // This stack holds the optional pending-end banner above the main action row, with 10
        // pixels between them.
        var actions = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };

        // A pending automatic stop, with the choice to keep going or end now.
        if (live.Listening && app.Ending is { } pending)
        {
            // The banner appears only while listening with a pending end. Because the clock
            // rebuilds every second during listening, the seconds from EndingLeft count down on
            // screen.
            var banner = Ui.Stack(3,
                Ui.Text(app.EndingTitle(pending), 13, Palette.Ink, System.Windows.FontWeights.Bold, wrap: true),
                Ui.Text(Strings.LF("%lld 秒后结束会议并整理纪要", Controller.EndingLeft(pending)), 12, Palette.Secondary, wrap: true));
            var choices = Ui.Row(8,
                Ui.Button(Strings.L("继续记录"), app.KeepRecording, Ui.Kind.Primary, height: 32),
                Ui.Button(Strings.L("现在结束"), () => { Hide(); app.StopListening(); }, height: 32));
            choices.Margin = new Thickness(0, 8, 0, 0);
            banner.Children.Add(choices);
            actions.Children.Add(new Border
            {
                Background = Palette.AccentPale, CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 10), Child = banner
            });
        }

        // ---- The main action: start, or while listening Stop and Notes
        // sharing the row.
        if (live.Listening)
        {
            // Two equal star columns with an 8-pixel gap column between them. Stop stays in column
            // 0 by default and notes is moved to column 2.
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            var stop = Ui.Button(Strings.L("结束"), () => Do(() => app.RequestStop()),
                Ui.Kind.Pale, "M6.5,4 H13.5 A2.5,2.5 0 0 1 16,6.5 V13.5 A2.5,2.5 0 0 1 13.5,16 H6.5 A2.5,2.5 0 0 1 4,13.5 V6.5 A2.5,2.5 0 0 1 6.5,4 Z", 48, iconFill: true);
            // The label reflects NotesVisible at build time. The panel hides on click, so it is
            // rebuilt fresh the next time it opens.
            var notes = Ui.Button(app.NotesVisible ? Strings.L("隐藏纪要窗") : Strings.L("显示纪要"),
                () => Do(app.ToggleNotes), Ui.Kind.Standard, "M5.5,2.5 H11.5 L15,6 V17.5 H5.5 Z M11.5,2.5 V6 H15 M8,10 H13 M8,13 H13", 48);
            Grid.SetColumn(notes, 2);
            row.Children.Add(stop);
            row.Children.Add(notes);
            actions.Children.Add(row);
        }
        else
        {
            // The shortcut is shown with its plus signs replaced by spaces, so each word reads as
            // one key.
            var label = Ui.Row(10, Ui.Dot(Palette.Live, 8),
                Ui.Text(Strings.L("开始听"), 15, System.Windows.Media.Brushes.White, Palette.Strong),
                DarkKey("Ctrl+Alt+L".Replace('+', ' ')));
            // A hand-built button so it keeps the dark Ink background. The Surface template with
            // dim: true only lowers opacity on hover instead of swapping that background.
            var start = new Button
            {
                Content = label, Height = 48, HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = Palette.Ink, BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            start.Template = Surface(12, dim: true);
            start.Click += (_, _) => Do(() => app.ToggleListening());
            // The content is a composite row, so the accessible name is set explicitly to the
            // button's text.
            AutomationProperties.SetName(start, Strings.L("开始听"));
            actions.Children.Add(start);
        }

        content.Children.Add(actions);

        // All languages as (Code, Label) pairs. Label falls back to the raw code when Named finds
        // nothing.
        var names = PelvanexLanguages.All.Select(l => (l.Code, l.Label)).ToList();
        string Label(string code) => PelvanexLanguages.Named(code)?.Label ?? code;

        // The far-side language list puts recent picks first and shows no badge.
        content.Children.Add(Gap(ChoiceRow(Strings.L("对方说"), Label(app.TheirLanguage), null,
            Suggested(names), app.TheirLanguage, app.SetTheirs), 12));
        // The shown value is the resolved MyLanguage, but the check mark compares against the raw
        // setting. With "system" chosen, the prepended system entry is the checked one and the row
        // also shows a badge.
        content.Children.Add(Gap(ChoiceRow(Strings.L("你听到"), Label(app.MyLanguage),
            s.Mine == "system" ? Strings.L("跟随系统") : null,
            new[] { ("system", Strings.L("跟随系统")) }.Concat(names).ToList(),
            s.Mine, app.SetMine), 8));

        // ---- Your own words: translated aloud to the far side, or not.
        var plan = app.Interpreting == null ? app.Route : null;
        // plan is null while Interpreting is set, so the cable lookups below fall back to
        // app.Route. A route note replaces the normal text only when speaking is enabled and the
        // plan says it cannot speak.
        var outNote = s.Speak && plan is { Speaks: false } ? Controller.RouteNote(plan) : null;
        // The text is chosen in order: the route note in accent colour, then, with the mic on, the
        // mic cable's output name or a generic line, and with the mic off, an off label.
        var outBits = Ui.Stack(2,
            Ui.Text(Strings.L("翻译我说的话"), 14, Palette.Ink, Palette.Strong),
            Ui.Text(outNote ?? (app.MicOn
                    ? (plan ?? app.Route).MeCable is { } meCable
                        ? Strings.LF("会议软件的麦克风选 %@", meCable.OutputName)
                        : Strings.L("对方听到翻译后的声音")
                    : Strings.L("关着 · 只翻译对方")), 12,
                outNote != null ? Palette.AccentText : Palette.Secondary, wrap: true));
        // The description sits on the left and the shared mic switch on the right, with panel
        // styling selected by passing true.
        content.Children.Add(Gap(Ui.Spread(outBits, MicButton(app, true)), 14));

        // With no virtual cable installed, a link to the settings page for it.
        if (s.Speak || s.RemoteVoice)
        {
            // The install link is offered only when a voiced direction is on and no virtual cable
            // is found among the devices. Settings is shown first, then asked for its speak page.
            if (VirtualCables.Find(app.Devices).Count == 0)
                content.Children.Add(Gap(Ui.LinkText(Strings.L("装 VB-Cable"), () => Do(() =>
                {
                    app.ShowSettings();
                    app.SettingsPage("speak");
                }), 12), 8));
        }

        // ---- Where each meeting app's audio should go, one hint per app.
        foreach (var (proc, all) in app.MeetingApps)
        {
            // Only the first advice for each meeting app is looked at. The two "not cable" hints
            // need the route to have the matching cable; otherwise the switch yields null and no
            // line is added for that app.
            var one = all.FirstOrDefault() switch
            {
                MeetingAudio.Advice.SpeakerIsMyCable => Strings.LF("%@ 的扬声器不能选翻译麦克风那条线", proc.Name),
                MeetingAudio.Advice.SpeakerNotCable when (plan ?? app.Route).ThemCable is { } front =>
                    Strings.LF("%@ 的扬声器还没选 %@", proc.Name, front.InputName),
                MeetingAudio.Advice.MicNotCable when (plan ?? app.Route).MeCable is { } mine =>
                    Strings.LF("%@ 的麦克风还没选 %@", proc.Name, mine.OutputName),
                _ => null
            };
            // Each hint is added with its own 6-pixel top gap, in the order MeetingApps returns
            // the apps.
            if (one is { } advice)
                content.Children.Add(Gap(Ui.Text(advice, 12, Palette.AccentText, wrap: true), 6));
        }

        // ---- The far side's words: translated speech, or text only.
        var pin = s.RemoteVoice ? Strings.L("原声静音，只听翻译") : Strings.L("照常听原声，看翻译文字");
        // When remote voice is on but the plan cannot carry their voice, the route note shows in
        // accent colour. When it is on and there is a listener cable, its input name shows.
        // Otherwise the plain text for the current mode shows. While interpreting, plan is null,
        // so only that plain text shows.
        var inBits = Ui.Stack(2,
            Ui.Text(Strings.L("对方的话"), 14, Palette.Ink, Palette.Strong),
            Ui.Text(s.RemoteVoice && plan is { ThemVoice: false } ? Controller.RouteNote(plan)
                : s.RemoteVoice && plan?.ThemCable is { } themCable
                    ? Strings.LF("会议软件的扬声器选 %@", themCable.InputName)
                    : pin, 12,
                plan is { ThemVoice: false } && s.RemoteVoice ? Palette.AccentText : Palette.Secondary, wrap: true));
        // A two-way switch: the active mode uses the Pale kind, and each click sets the mode and
        // rebuilds immediately.
        var inSeg = Ui.Row(4,
            Ui.Button(Strings.L("译音"), () => { app.SetRemoteVoice(true); Refresh(); },
                s.RemoteVoice ? Ui.Kind.Pale : Ui.Kind.Standard, height: 30),
            Ui.Button(Strings.L("文字"), () => { app.SetRemoteVoice(false); Refresh(); },
                s.RemoteVoice ? Ui.Kind.Standard : Ui.Kind.Pale, height: 30));
        content.Children.Add(Gap(Ui.Spread(inBits, inSeg), 14));
        // This note appears only when both directions are voiced.
        if (s.RemoteVoice && s.Speak)
            content.Children.Add(Gap(Ui.Text(Strings.L("建议戴耳机，免得对方的译音被麦克风收进去"),
                12, Palette.Secondary, wrap: true), 6));

        // ---- Where the text goes, as pictures.
        content.Children.Add(Rule());
        content.Children.Add(Ui.Text(Strings.L("听的时候显示"), 14, Palette.Ink, Palette.Strong));
        // One row of equal cells, so the two tiles split the width evenly.
        var tiles = new UniformGrid { Rows = 1, Margin = new Thickness(0, 10, 0, 0) };
        tiles.Children.Add(Tile("notes", Strings.L("纪要"), NotesPicture()));
        tiles.Children.Add(Tile("subtitles", Strings.L("字幕条"), BarPicture()));
        content.Children.Add(tiles);

        // ---- Sessions, and out.
        content.Children.Add(Rule());
        // The same three-column layout as the stop and notes row: two equal halves around an
        // 8-pixel gap.
        var bottom = new Grid();
        bottom.ColumnDefinitions.Add(new ColumnDefinition());
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        bottom.ColumnDefinitions.Add(new ColumnDefinition());
        var records = Ui.Button(Strings.L("会议记录"),
            () => Do(app.ShowRecords), Ui.Kind.Standard, "M5.5,2.5 H11.5 L15,6 V17.5 H5.5 Z M11.5,2.5 V6 H15 M8,10 H13 M8,13 H13", 42);
        // Quitting also goes through Do, so the panel hides before Quit runs.
        var quit = Ui.Button(Strings.L("退出"),
            () => Do(() => app.Quit()), Ui.Kind.Standard, "M10,3 V10 M6,5.5 A6,6 0 1 0 14,5.5", 42);
        Grid.SetColumn(quit, 2);
        bottom.Children.Add(records);
        bottom.Children.Add(quit);
        content.Children.Add(bottom);
        return content;
    }

    /// <summary>
    /// The microphone switch. Public so the meeting window can put the same
    /// switch in its own toolbar.
    /// </summary>
    public static Button MicButton(Controller app, bool panel)
    {
        // on is captured when the button is built. The click asks for the opposite of that value,
        // and the label and style match that same snapshot.
        var on = app.MicOn;
        var button = Ui.Button(on ? Strings.L("关闭麦克风") : Strings.L("打开麦克风"),
            () => app.SetMic(!on),
            on ? (panel ? Ui.Kind.Standard : Ui.Kind.Danger) : panel ? Ui.Kind.Pale : Ui.Kind.Standard,
            "M10,2.5 A2.5,2.5 0 0 1 12.5,5 V10 A2.5,2.5 0 0 1 7.5,10 V5 A2.5,2.5 0 0 1 10,2.5 Z M5,9.5 A5,5 0 0 0 15,9.5 M10,14.5 V17.5", 32);
        // Clearing MinWidth and setting side padding let the button shrink to its label beside the
        // description text.
        button.MinWidth = 0;
        button.Padding = new Thickness(12, 0, 12, 0);
        button.VerticalAlignment = VerticalAlignment.Center;
        return button;
    }

    private static FrameworkElement Gap(FrameworkElement e, double top)
    {
        // Only the top margin is replaced and the other three sides are kept. The same element is
        // returned so calls can wrap inline.
        e.Margin = new Thickness(e.Margin.Left, top, e.Margin.Right, e.Margin.Bottom);
        return e;
    }

    /// <summary>
    /// A one-pixel divider with 16 pixels of space above and below.
    /// </summary>
    private static FrameworkElement Rule() => new Border
    {
        Height = 1, Background = Palette.Line,
        Margin = new Thickness(0, 16, 0, 16)
    };

    /// <summary>A key on the button it labels.</summary>
    private static FrameworkElement DarkKey(string keys) => new Border
    {
        BorderBrush = new SolidColorBrush(Color.FromArgb(85, 255, 255, 255)),
        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5),
        Padding = new Thickness(6, 1, 6, 2),
        Child = Ui.Text(keys, 12, Palette.NightText)
    };

    /// <summary>
    /// One setting on this panel: the name in front, the value beside it with
    /// an optional badge, and a chevron opening a list of the choices. The
    /// name and value are its accessible name.
    /// </summary>
    private FrameworkElement ChoiceRow(string label, string value, string? tag,
                                       IEnumerable<(string Code, string Label)> options,
                                       string selected, Action<string> changed)
    {
        // A minimum caption width keeps the values of the stacked choice rows starting at the same
        // x position.
        var caption = Ui.Text(label, 13, Palette.Secondary);
        caption.MinWidth = 76;
        caption.Margin = new Thickness(0, 0, 12, 0);
        var valueRow = Ui.Row(8, Ui.Text(value, 15, Palette.Ink));
        if (tag != null) valueRow.Children.Add(Beside(Ui.Badge(tag)));
        var chevron = Ui.Icon("M6,8 L10,12 L14,8", 14, Palette.Secondary, stroke: 1.6);
        var content = new DockPanel();
        DockPanel.SetDock(caption, Dock.Left);
        DockPanel.SetDock(chevron, Dock.Right);
        content.Children.Add(caption);
        content.Children.Add(chevron);
        // Caption and chevron are docked first so the value row, added last, fills the space
        // between them.
        content.Children.Add(valueRow);
        caption.VerticalAlignment = VerticalAlignment.Center;

        var button = new Button
        {
            Content = content, Height = 52, HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(14, 0, 14, 0), Background = Palette.Mica,
            BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        button.Template = Surface(12, dim: false);
        button.Click += (_, _) =>
        {
            // A fresh menu is built on each click, placed under the button and at least as wide as
            // it.
            var menu = new ContextMenu
            {
                PlacementTarget = button, Placement = PlacementMode.Bottom,
                FontFamily = Palette.Font, MinWidth = button.ActualWidth
            };
            foreach (var (code, name) in options)
            {
                // The entry whose code equals selected is checked. Picking one passes its code to
                // changed and rebuilds the panel so the row shows the new value.
                var item = new MenuItem { Header = name, IsCheckable = true, IsChecked = code == selected };
                item.Click += (_, _) => { changed(code); Refresh(); };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        };
        // This adds the left gap before the optional badge.
        FrameworkElement Beside(FrameworkElement q) { q.Margin = new Thickness(8, 0, 0, 0); return q; }
        // The accessible name joins the row's label and value, for example the caption followed by
        // the current language label.
        AutomationProperties.SetName(button, label + " " + value);
        return button;
    }

    /// <summary>Recently picked languages first, then everything else.</summary>
    private List<(string Code, string Label)> Suggested(
        IEnumerable<(string Code, string Label)> all)
    {
        // Recent codes come first, in their stored order and each mapped to its entry. A code not
        // in all maps to the default tuple, whose Code is null, and is dropped. Then every entry
        // not in the recent list follows. Example: recents [fr, xx] over [en, fr, de] give fr, en,
        // de.
        var rest = new List<(string, string)>();
        rest.AddRange(app.Settings.RecentTheirs.Select(
            c => all.FirstOrDefault(x => x.Code == c)).Where(x => x.Code != null));
        rest.AddRange(all.Where(x => !app.Settings.RecentTheirs.Contains(x.Code)));
        return rest;
    }

    /// <summary>One way of showing the text while listening, as a picture.</summary>
    private FrameworkElement Tile(string view, string label, FrameworkElement picture)
    {
        // A tile is selected when the view setting equals its key. It then gets the surface
        // background and a 2-pixel ink border.
        var on = app.Settings.View == view;
        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Children = { picture, Gap(Ui.Text(label, 13, Palette.Ink), 8) }
        };
        ((FrameworkElement)stack.Children[1]).HorizontalAlignment = HorizontalAlignment.Center;
        var tile = new Button
        {
            Content = stack, Height = 76, HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(view == "notes" ? 0 : 4, 0, view == "notes" ? 4 : 0, 0),
            Background = on ? Palette.Surface : Palette.Mica,
            BorderBrush = on ? Palette.Ink : Brushes.Transparent,
            BorderThickness = new Thickness(on ? 2 : 0),
            Cursor = Cursors.Hand
        };
        tile.Template = Surface(12, dim: false);
        // Clicking switches the view and rebuilds, moving the selected border to this tile.
        tile.Click += (_, _) => { app.SetView(view); Refresh(); };
        AutomationProperties.SetName(tile, label);
        return tile;
    }

    /// <summary>
    /// A small framed page of three short lines of different widths.
    /// </summary>
    private static FrameworkElement NotesPicture() => Frame(new StackPanel
    {
        Margin = new Thickness(5, 5, 5, 0),
        Children = { Bar(16), Bar(12), Bar(14) }
    });

    /// <summary>
    /// A small frame with one short bar near its bottom edge.
    /// </summary>
    private static FrameworkElement BarPicture() => Frame(new Border
    {
        Height = 4, Width = 16, CornerRadius = new CornerRadius(1),
        Background = Palette.Body, VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(0, 0, 0, 4)
    });

    private static FrameworkElement Bar(double w) => new Border
    {
        Height = 1.5, Width = w, Background = Palette.Body,
        HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 3)
    };

    /// <summary>
    /// The shared 30×22 white outline that both pictures sit in.
    /// </summary>
    private static FrameworkElement Frame(UIElement inside) => new Border
    {
        Width = 30, Height = 22, CornerRadius = new CornerRadius(3),
        BorderBrush = Palette.Secondary, BorderThickness = new Thickness(1.2),
        Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
        Child = inside
    };

    /// <summary>
    /// A plain rounded button surface; on hover it either dims or takes the
    /// selected background.
    /// </summary>
    private static ControlTemplate Surface(double radius, bool dim)
    {
        // The template's Border is named "bg" so the hover trigger can target it. Its Background,
        // BorderBrush, BorderThickness and Padding are bound to the button, so each button's own
        // values show through.
        var template = new ControlTemplate(typeof(Button));
        var frame = new FrameworkElementFactory(typeof(Border), "bg");
        frame.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        foreach (var (property, name) in new (DependencyProperty, string)[]
        {
            (Border.BackgroundProperty, "Background"), (Border.BorderBrushProperty, "BorderBrush"),
            (Border.BorderThicknessProperty, "BorderThickness"), (Border.PaddingProperty, "Padding")
        })
            frame.SetBinding(property, new System.Windows.Data.Binding(name)
                { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        // The content follows the button's HorizontalContentAlignment and is always centred
        // vertically.
        content.SetBinding(FrameworkElement.HorizontalAlignmentProperty,
            new System.Windows.Data.Binding("HorizontalContentAlignment")
                { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        frame.AppendChild(content);

        template.VisualTree = frame;

        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        // With dim, hovering sets the button's opacity to 0.9.
        if (dim) hover.Setters.Add(new Setter(OpacityProperty, 0.9));
        else hover.Setters.Add(new Setter(Border.BackgroundProperty, Palette.Selected, "bg"));
        template.Triggers.Add(hover);
        return template;
    }
}
