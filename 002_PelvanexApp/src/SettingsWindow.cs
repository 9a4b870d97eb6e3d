/*
 * Builds the settings window: a fixed navigation column on the left and a scrolling page on the
 * right that shows one section at a time. Render rebuilds the whole page from the controller's
 * current settings whenever something changes. Each Section call drops its content unless its id
 * matches current, so only the chosen page gets added. Control handlers write to app.Settings,
 * then Save persists and notifies the controller; some also call Render again so that dependent
 * cards appear or disappear. Talk-key choosing, cable installing and folder export keep small
 * pieces of window state that Render reads back.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Pelvanex.App;

internal sealed class SettingsWindow : Window
{
    /// <summary>
    /// The controller every card reads from and writes to; its Relay.Changed event is subscribed
    /// for as long as the window is open.
    /// </summary>
    readonly Controller app;
    readonly ScrollViewer scroll;
    readonly StackPanel nav;
    /// <summary>
    /// Maps a rendered section id to its heading element; cleared on each Render, so it holds at
    /// most the current section.
    /// </summary>
    readonly Dictionary<string, FrameworkElement> sections = new();
    /// <summary>
    /// Id of the section on screen. Nav clicks and Show change it, and every Section call compares
    /// against it.
    /// </summary>
    string current = "account";
    /// <summary>
    /// The section the previous Render showed, so the next Render can tell a redraw of the same
    /// page (keep the scroll position) from a switch to another page (go to the top).
    /// </summary>
    string? shownPage;
    public SettingsWindow(Controller app)
    {
        this.app = app;
        Title = Strings.L("设置") + " · " + Strings.L("Pelvanex");
        // Height is 780 at most but stays 24 pixels short of the work area; a 700-pixel work area
        // gives 676.
        Width = 1000; Height = Math.Min(780, SystemParameters.WorkArea.Height - 24); MinWidth = 760; MinHeight = 480;
        Background = Palette.Page;
        FontFamily = Palette.Font;
        Icon = AppIcon.Image;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var shell = new Grid();
        // The navigation column is a fixed 200 pixels; the second column takes the remaining
        // width.
        shell.ColumnDefinitions.Add(new() { Width = new GridLength(200) });
        shell.ColumnDefinitions.Add(new());
        scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new(40, 44, 40, 40) };
        nav = new() { Margin = new(12, 52, 12, 12) };
        Grid.SetColumn(scroll, 1);
        shell.Children.Add(nav);
        shell.Children.Add(scroll);
        Content = Ui.Frameless(this, shell);
        // The page keeps its width while this pane narrows, so narrowing loses
        // the right of every label instead of wrapping it.
        scroll.ScrollChanged += (_, e) =>
        {
            // Acts only on a width change, not on vertical scrolling, and resizes the current page
            // to the new PageWidth.
            if (e.ViewportWidthChange != 0 && scroll.Content is FrameworkElement f) f.Width = PageWidth();
        };
        // Account changes redraw the window; the Closed handler below unsubscribes so the relay
        // stops calling Render once the window is gone.
        app.Relay.Changed += OnAccountChanged;
        Closed += (_, _) => app.Relay.Changed -= OnAccountChanged;
        // Losing focus ends key choosing, so the controller stops capturing keys once the user is
        // in another window.
        Deactivated += (_, _) => StopChoosingKey();
        // On close only the controller is told to stop; StopChoosingKey would also Render a window
        // that is already closed.
        Closed += (_, _) => { if (choosingKey) app.StopChoosingTalkKey(); };
        Render();
    }
    /// <summary>
    /// Queues Render on the window's dispatcher, so the page is rebuilt on the UI thread whichever
    /// thread raised Changed.
    /// </summary>
    void OnAccountChanged() => Dispatcher.BeginInvoke(Render);

    void Render()
    {
        // Read before the content is replaced, because a new page starts at the top.
        var offset = scroll.VerticalOffset;
        sections.Clear();
        // A fresh page every time; all Section calls below run, but only the one matching current
        // adds anything.
        var page = new StackPanel { Width = PageWidth(), HorizontalAlignment = HorizontalAlignment.Left };
        // The spread turns the AccountCards iterator into the params array Section takes.
        Section(page, "account", Strings.L("账号"), [.. AccountCards()]);
        // Changing either subtitle language calls Render so the other cards pick up the new value;
        // the notes and interface language choices only save.
        Section(page, "lang", Strings.L("语言"),
            Group(Card("M17,10 A7,7 0 1 1 3,10 A7,7 0 1 1 17,10 Z M3,10 H17 M10,3 C12,5 12.8,7.5 12.8,10 C12.8,12.5 12,15 10,17 C8,15 7.2,12.5 7.2,10 C7.2,7.5 8,5 10,3 Z", Strings.L("对方说的语言"), null,
                    Ui.Choice(PelvanexLanguages.All.Select(l => (l.Code, l.Label)), app.TheirLanguage, v => { app.SetTheirs(v); Render(); }, 200), null),
                Card(null, Strings.L("你听到"), null,
                    Ui.Choice(new[] { ("system", Strings.L("跟随系统")) }.Concat(PelvanexLanguages.All.Select(l => (l.Code, l.Label))), app.Settings.Mine, v => { app.SetMine(v); Render(); }, 200), null),
                Card(null, Strings.L("纪要语言"), null,
                    Ui.Choice(new[] { ("system", Strings.L("和字幕一样")) }.Concat(Languages.Targets.Select(t => (t.Code, t.Name))), app.Settings.NotesLanguage, v => { app.Settings.NotesLanguage = v; Save(); }, 200), null),
                Card(null, Strings.L("界面语言"), Strings.L("重新打开Retalk后生效"),
                    Ui.Choice(new[] { ("system", Strings.L("跟随系统")) }.Concat(Strings.UiLanguages), app.Settings.UiLanguage,
                        v => { app.Settings.UiLanguage = v; Save(); }, 200), null)));
        // Whole font sizes from 18 to 32, because snapping to ticks of 1 keeps the value integral
        // before the cast below.
        var size = new Slider { Minimum = 18, Maximum = 32, Value = app.Settings.SubtitleSize, Width = 200, IsSnapToTickEnabled = true, TickFrequency = 1, VerticalAlignment = VerticalAlignment.Center };
        System.Windows.Automation.AutomationProperties.SetName(size, Strings.L("字幕文字大小"));
        // Every step of the slider saves immediately, and SettingsChanged lets the controller
        // react.
        size.ValueChanged += (_, e) => { app.Settings.SubtitleSize = (int)e.NewValue; Save(); };
        // The hotkey card's description depends on whether the controller managed to register the
        // global shortcut.
        Section(page, "listen", Strings.L("听的时候"),
            Group(Card("M4.5,4.5 H15.5 A2,2 0 0 1 17.5,6.5 V13.5 A2,2 0 0 1 15.5,15.5 H4.5 A2,2 0 0 1 2.5,13.5 V6.5 A2,2 0 0 1 4.5,4.5 Z M6,11.5 H9 M11,11.5 H14 M6,8.5 H14", Strings.L("听的时候显示"), null,
                                    Ui.Segmented([("notes", Strings.L("纪要")), ("subtitles", Strings.L("字幕条"))], app.Settings.View, app.SetView), null),
                  Card(null, Strings.L("字幕文字大小"), null, size, null),
                  Card("M4,5.5 H16 A1.5,1.5 0 0 1 17.5,7 V13 A1.5,1.5 0 0 1 16,14.5 H4 A1.5,1.5 0 0 1 2.5,13 V7 A1.5,1.5 0 0 1 4,5.5 Z M5.5,8.5 H6.5 M8.5,8.5 H9.5 M11.5,8.5 H12.5 M6.5,11.5 H13.5",
                                    Strings.L("开始或结束"),
                                    app.HotkeyRegistered ? Strings.L("在任何程序里都能按") : Strings.L("这个快捷键被别的程序占用了"),
                                    Keys("Ctrl+Alt+L"), null)));
        Section(page, "speak", Strings.L("同声传译"), [.. SpeakCards()]);
        Section(page, "end", Strings.L("结束会议"), EndCards());
        // Per-meeting Markdown, written to a folder the user picked; the folder
        // only changes when someone chooses another one.
        Section(page, "privacy", Strings.L("隐私与启动"), [
            Group([Card(
                "M2.5,10 C2.5,10 5.3,5 10,5 C14.7,5 17.5,10 17.5,10 C17.5,10 14.7,15 10,15 C5.3,15 2.5,10 2.5,10 Z M12.2,10 A2.2,2.2 0 1 1 7.8,10 A2.2,2.2 0 1 1 12.2,10 Z",
                Strings.L("共享屏幕时让对方看到"), Strings.L("关着时，截图和屏幕共享里看不到纪要和字幕"),
                Ui.Switch(app.Settings.ShowInCapture, app.SetShowInCapture, Strings.L("共享屏幕时让对方看到")), null),
            Card("M3,10 H4 M6,7 V13 M9,4.5 V15.5 M12,7 V13 M15,8.5 V11.5 M17,10 H17.5", Strings.L("保存会议录音"), Strings.L("只存在这台电脑上"),
                Ui.Switch(app.Settings.RecordAudio, v => { app.Settings.RecordAudio = v; Save(); }, Strings.L("保存会议录音")), null),
            Card("M10,3 V10 M6,5.5 A6,6 0 1 0 14,5.5", Strings.L("开机时启动Retalk"), null,
                Ui.Switch(AutoStart.Enabled, v => AutoStart.Enabled = v, Strings.L("开机时启动Retalk")), null),
            Card("M2.5,5.5 H7.5 L9,7.5 H17.5 V16 H2.5 Z", Strings.L("会议记录存放位置"), Paths.Sessions + " · " + Strings.L("和 Mac 版格式相同"),
                Ui.Button(Strings.L("打开文件夹"), () => OpenFolder(Paths.Sessions)), null)]),
            .. ExportCards(),
        ]);
        // The version card; its description and buttons come from the update state via
        // UpdateDetail and UpdateControl.
        var about = Card(null, Strings.LF("Pelvanex %@", Controller.Version), UpdateDetail(), UpdateControl(), AppIcon.Small(24));
        var log = Card(null, Strings.L("日志"), null, Ui.LinkText(Strings.L("打开日志"), () => OpenFolder(Path.GetDirectoryName(Paths.Log)!), 13), null);
        // The uninstall card appears only outside dev mode and only when the installed executable
        // exists.
        var extra = Paths.Dev || !File.Exists(Install.Exe) ? Array.Empty<FrameworkElement>()
            : [Card(null, Strings.L("卸载Retalk"), Strings.L("会议记录默认留着"), Ui.LinkText(Strings.L("卸载…"), () => Install.Launch("--uninstall"), 13), null)];
        Section(page, "about", Strings.L("关于"), Group([about, log, .. extra]));
        // The route is refreshed before Diagnostics is read, and only when the diagnostics page is
        // the one being shown.
        if (current == "diag") app.RefreshRoute();
        // The diagnostic rows use an empty Border as their control, so they show only a name and a
        // value. Clipboard errors are ignored, and the button then does nothing.
        Section(page, "diag", Strings.L("诊断"), Group([.. app.Diagnostics().Select(d => Card(null, d.Name, d.Value, new Border())), Card(null, Strings.L("复制诊断信息"), null, Ui.Button(Strings.L("复制诊断信息"), () => { try { Clipboard.SetText(app.DiagnosticsText()); } catch { } }), null)]));
        scroll.Content = page;
        // The same page keeps its offset across redraws; a page switch starts at the top.
        scroll.ScrollToVerticalOffset(shownPage == current ? offset : 0);
        shownPage = current;
        // The navigation is rebuilt as well, so the highlight follows current.
        Nav();
    }

    // The reading column, at its measure.
    double PageWidth() => scroll.ViewportWidth > 0 ? Math.Min(640, scroll.ViewportWidth) : 640;
    /// <summary>
    /// A null Setup means the update is a download to unpack by hand; otherwise an installer runs
    /// and reopens the app.
    /// </summary>
    public static string UpdateHint(UpdateChecker.Update u) => u.Setup == null ? Strings.L("下载后解压，替换旧的Retalk") : Strings.L("安装后自动重新打开");

    /// <summary>
    /// Only the first space-separated word is the section id, so "about extra" shows "about".
    /// </summary>
    public void Show(string id) { current = id.Split(' ')[0]; Render(); }

    /// <summary>
    /// Redraws only when the About page is visible, since no other page shows update state.
    /// </summary>
    public void UpdatesChanged() { if (current == "about") Render(); }

    // What the About card says about updates, in order of what the user can do.
    string? UpdateDetail()
    {
        // The checks run from most to least actionable: download progress, failure, available
        // version, check note, then last-checked time.
        var u = app.Updates.Available;
        if (u != null)
        {
            // Progress is a fraction turned into a percentage; the cast truncates, so 0.379 shows
            // as 37.
            if (app.UpdateProgress is { } p) return Strings.LF("正在下载 %@：%lld%%", u.Version, (long)(p * 100));
            // Both halves: the auto-update that went wrong and the page Pelvanex
            // fell back to, so "it just opened a browser" is not the whole story.
            if (app.UpdateFailure is { } why) return app.UpdatePageOpened
                ? Strings.LF("没能自动更新：%@。已打开下载页", why)
                : Strings.LF("没能自动更新：%@", why);
            return Strings.LF("有新版本 %@", u.Version) + " · " + UpdateHint(u);
        }
        if (app.UpdateCheck is { } note) return note;
        // Never checked and nothing to report gives null, and the card then has no description
        // line.
        if (app.Updates.LastChecked is not { } last) return null;
        var at = last.ToLocalTime();
        // A check made today shows only the time; an earlier one shows the date as well, both in
        // the UI culture.
        return Strings.LF("上次检查 %@", at.ToString(at.Date == DateTime.Today ? "HH:mm" : Strings.L("M月d日 HH:mm"), Strings.Culture));
    }

    // The buttons for it: update when there is something to install, check
    // again otherwise.
    FrameworkElement UpdateControl()
    {
        if (app.Updates.Available != null)
        {
            var go = Ui.Button(app.Updates.Available.Setup == null ? Strings.L("下载") : Strings.L("安装并重新打开"), app.InstallUpdate, Ui.Kind.Primary);
            // The install button is disabled while a download is in progress.
            go.IsEnabled = app.UpdateProgress == null;
            return Ui.Row(12, Ui.LinkText(Strings.L("更新说明"), app.OpenReleaseNotes, 13), go);
        }
        var button = Ui.Button(Strings.L("检查更新"), () => app.CheckForUpdates());
        // A check is running when the note equals the localized checking text, so the comparison
        // depends on that exact string.
        button.IsEnabled = app.UpdateCheck != Strings.L("正在检查…");
        return button;
    }

    void Nav()
    {
        nav.Children.Clear();
        // Sets the navigation order. Each id must match a Section id in Render, or the button
        // selects a page that shows nothing.
        foreach (var (id, icon, name) in new[]
        {
            ("account", "M10.5,12 A3.5,3.5 0 1 1 3.5,12 A3.5,3.5 0 1 1 10.5,12 Z M9.5,9.5 L16,3 M13.5,5.5 L15.5,7.5", Strings.L("账号")),
            ("lang", "M17,10 A7,7 0 1 1 3,10 A7,7 0 1 1 17,10 Z M3,10 H17 M10,3 C12,5 12.8,7.5 12.8,10 C12.8,12.5 12,15 10,17 C8,15 7.2,12.5 7.2,10 C7.2,7.5 8,5 10,3 Z", Strings.L("语言")),
            ("listen", "M3,10 H4 M6,7 V13 M9,4.5 V15.5 M12,7 V13 M15,8.5 V11.5 M17,10 H17.5", Strings.L("听的时候")),
            ("speak", "M10,2.5 A2.5,2.5 0 0 1 12.5,5 V10 A2.5,2.5 0 0 1 7.5,10 V5 A2.5,2.5 0 0 1 10,2.5 Z M5,9.5 A5,5 0 0 0 15,9.5 M10,14.5 V17.5", Strings.L("同声传译")),
            ("end", "M6.5,4 H13.5 A2.5,2.5 0 0 1 16,6.5 V13.5 A2.5,2.5 0 0 1 13.5,16 H6.5 A2.5,2.5 0 0 1 4,13.5 V6.5 A2.5,2.5 0 0 1 6.5,4 Z", Strings.L("结束会议")),
            ("privacy", "M10,2.5 L16,5 V9.5 C16,13.5 13.3,16.2 10,17.5 C6.7,16.2 4,13.5 4,9.5 V5 Z", Strings.L("隐私与启动")),
            ("about", "M17,10 A7,7 0 1 1 3,10 A7,7 0 1 1 17,10 Z M10,9 V14 M10,6.5 V7", Strings.L("关于")),
            ("diag", "M17,10 A7,7 0 1 1 3,10 A7,7 0 1 1 17,10 Z M10,9 V14 M10,6.5 V7", Strings.L("诊断")),
        })
        {
            // The selected item gets bold text and the surface background; the others stay
            // transparent.
            var selected = id == current;
            Grid content = new();
            content.Children.Add(Ui.Text(name, 14, Palette.Ink, selected ? FontWeights.Bold : FontWeights.Normal));
            Button item = new()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch, Content = content, Height = 38, Padding = new(12, 0, 12, 0),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = selected ? Palette.Surface : Brushes.Transparent,
                BorderThickness = new(0), Cursor = Cursors.Hand, Margin = new(0, 0, 0, 2),
            };
            item.Template = NavTemplate();
            // A click sets current and rebuilds everything, including this list.
            item.Click += (_, _) => { current = id; Render(); };
            System.Windows.Automation.AutomationProperties.SetName(item, name);
            nav.Children.Add(item);
        }
    }


    /// <summary>
    /// The template is a rounded Border named bg whose background and padding are bound to the
    /// button's own, with the content centred vertically.
    /// </summary>
    static ControlTemplate NavTemplate()
    {
        ControlTemplate t = new(typeof(Button));
        var bg = new FrameworkElementFactory(typeof(Border), "bg");
        bg.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        bg.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        bg.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var p = new FrameworkElementFactory(typeof(ContentPresenter));
        p.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        bg.AppendChild(p);
        t.VisualTree = bg;
        var trigger = new MultiTrigger();
        trigger.Conditions.Add(new Condition(IsMouseOverProperty, true));
        // Hover tints only items whose background is transparent, so the selected item keeps its
        // surface colour under the pointer.
        trigger.Conditions.Add(new Condition(Button.BackgroundProperty, Brushes.Transparent));
        trigger.Setters.Add(new Setter(Border.BackgroundProperty, Palette.Selected, "bg"));
        t.Triggers.Add(trigger);
        return t;
    }

    void Section(StackPanel page, string id, string title, params FrameworkElement[] groups)
    {
        // This early return is what limits the page to a single section.
        if (id != current) return;
        FrameworkElement heading = Ui.Text(title, 28, Palette.Ink, FontWeights.Bold, true);
        // The speak section puts its master on/off switch beside the heading rather than inside a
        // card.
        if (id == "speak")
            heading = Ui.Spread(heading, Ui.Switch(app.Settings.Speak, v => { app.Settings.Speak = v; Save(); }, Strings.L("同声传译")));
        heading.Margin = new(0, 0, 0, 20);
        sections[id] = heading;
        page.Children.Add(heading);
        // Each group gets a 12-pixel gap below it; the margin is set on the element passed in.
        foreach (var group in groups) { group.Margin = new(0, 0, 0, 12); page.Children.Add(group); }
    }


    /// <summary>
    /// A small secondary caption placed above a group, for example "说话" above the talk cards.
    /// </summary>
    static FrameworkElement Label(string text) =>
        Ui.Text(text, 13, Palette.Secondary, wrap: true).With(m => m.Margin = new Thickness(6, 8, 0, 0));

    /// <summary>
    /// Hands KeyPressed to the controller as the key callback, and redraws so the keycap is
    /// replaced by ChoosingKeyBox.
    /// </summary>
    public void StartChoosingKey()
    {
        choosingKey = true;
        keyRefused = null;
        app.ChooseTalkKey(KeyPressed);
        Render();
    }

    void StopChoosingKey()
    {
        // Returns at once when nothing is being chosen, so Deactivated and the switch handler can
        // call it freely without extra redraws.
        if (!choosingKey) return;
        choosingKey = false;
        keyRefused = null;
        app.StopChoosingTalkKey();
        Render();
    }

    void KeyPressed(int vk)
    {
        // Ignores a callback that arrives after choosing has ended.
        if (!choosingKey) return;
        if (vk == 27) { StopChoosingKey(); return; } // Esc
        // TalkKey.Choose gives either a key, or null with a note explaining the refusal.
        var (key, note) = TalkKey.Choose(vk);
        // A refused key leaves choosing on, shows the note and registers KeyPressed with the
        // controller again to wait for the next key.
        if (key == null) { keyRefused = note; app.ChooseTalkKey(KeyPressed); Render(); return; }
        // An accepted key ends choosing before it is stored, so the redraw shows the new keycap.
        choosingKey = false;
        keyRefused = null;
        app.SetTalkKey(key);
        Render();
    }

    // The key being chosen, shown in place of the key while one is pressed.
    static FrameworkElement ChoosingKeyBox()
    {
        // Fixed to 176 by 36 pixels, so the row does not jump when it replaces the keycap.
        var box = new Grid { Width = 176, Height = 36 };
        box.Children.Add(new System.Windows.Shapes.Rectangle
        {
            Fill = Palette.AccentPale, Stroke = Palette.AccentFill, StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 4, 3 },
            RadiusX = 8, RadiusY = 8,
        });
        box.Children.Add(Ui.Text(Strings.L("按下想用的键…"), 13, Palette.AccentText)
            .With(t => { t.HorizontalAlignment = HorizontalAlignment.Center; t.VerticalAlignment = VerticalAlignment.Center; }));
        System.Windows.Automation.AutomationProperties.SetName(box, Strings.L("按下想用的键…"));
        return box;
    }

    IEnumerable<FrameworkElement> SpeakCards()
    {
        // The cable counts as installed when any virtual cable is among the listed audio devices.
        bool cable = VirtualCables.Find(AudioDevices.List()).Count > 0;
        // Installing drives Windows's own installer; what it shows is the result,
        // not a progress bar of ours, because there is nothing measurable in it.
        FrameworkElement cableControl = cable
            ? new Border
            {
                Background = Palette.Mica, CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 7, 12, 8),
                Child = Ui.Row(8, Ui.Dot(Palette.Success), Ui.Text(Strings.L("VB-Cable 已装好"), 13, Palette.Ink)),
            }
            : cableProgress is { } step ? Ui.Text(step, 13, Palette.Secondary)
            : Ui.Button(Strings.L("安装"), () => InstallCable(), Ui.Kind.Primary);
        // Yields labels and groups in display order: speaking, microphone, then the other side's
        // voice.
        yield return Label(Strings.L("说话"));
        // Off, the key stands for nothing; on, it can be chosen here.
        var talk = Card(null, Strings.L("按住说话"), Strings.LF("只在按住%@时把我的话翻给对方；关着时一直翻译", PushToTalk.Label),
            Ui.Switch(app.Settings.PushToTalk, v => { app.Settings.PushToTalk = v; if (!v) StopChoosingKey(); Save(); Render(); }, Strings.L("按住说话")));
        // The talk-key card exists only while push-to-talk is on; turning it off also ends any key
        // choosing.
        if (app.Settings.PushToTalk)
        {
            FrameworkElement key = choosingKey
                ? ChoosingKeyBox()
                : Ui.Row(10, Ui.Keycap(PushToTalk.Label, true), Ui.Button(Strings.L("更改"), StartChoosingKey));
            // While choosing, the note is the refusal or the Esc hint; otherwise it is
            // TalkKey.Note's remark on the current key, or null when there is none.
            var note = choosingKey ? Strings.L(keyRefused ?? "Esc 取消") : TalkKey.Note(PushToTalk.Current) is { } reserved ? Strings.L(reserved) : null;
            yield return Group(talk, Card(null, Strings.L("说话键"), note, key));
        }
        else
        {
            yield return Group(talk);
        }
        var route = app.Route;
        yield return Label(Strings.L("麦克风"));
        // The microphone hint goes from most to least specific: the routed cable's output name, a
        // generic cable name, or install instructions.
        var mic = Card(null, Strings.L("译文送进会议"), route.MeCable is { } inMic ? Strings.LF("在会议软件里把麦克风选成 %@", inMic.OutputName) :
               cable ? Strings.L("在会议软件里把麦克风选成 CABLE Output") :
               Strings.L("需要装免费的 VB-Cable：下载后打开它的安装程序，点 Install Driver"), cableControl);
        // When the speaker is also a cable, an extra strip is added and given Render so it can
        // redraw the page after it acts.
        if (cable && Endpoints.SpeakerIsCable()) yield return Group(mic, CableInstaller.SpeakerStrip(this, Render).With(m => m.Margin = new Thickness(0, 4, 0, 12)));
        else yield return Group(mic);
        yield return Label(Strings.L("对方的话"));
        // With translated voice off, the original audio plays. With it on, the hint names the
        // routed cable's input, falls back to the controller's route note, or says the original is
        // muted.
        yield return Group(Card(null, Strings.L("对方的话"), !app.Settings.RemoteVoice ? Strings.L("照常听原声，看翻译文字")
            : route.ThemCable is { } outMic ? Strings.LF("会议软件的扬声器选 %@，原声就只经过Retalk", outMic.InputName)
            : Controller.RouteNote(route) ?? Strings.L("原声静音，只听翻译"),
            Ui.Segmented([("voice", Strings.L("译音")), ("text", Strings.L("文字"))], app.Settings.RemoteVoice ? "voice" : "text", v => { app.SetRemoteVoice(v == "voice"); Render(); })));
    }

    /// <summary>
    /// Window state for key choosing, the cable-install step text and the last refused-key note;
    /// Render reads all three.
    /// </summary>
    bool choosingKey;
    string? cableProgress, keyRefused;

    async Task InstallCable()
    {
        // Shown at once, before the installer reports its first step.
        cableProgress = Strings.L("正在下载…");
        Render();
        // Each step the installer reports is marshalled to the UI thread and redrawn as the card's
        // text.
        var result = await CableInstaller.Install(p => Dispatcher.BeginInvoke(() => { cableProgress = p; Render(); }));
        // Cleared whatever the outcome; the following Render lists the devices again, so a
        // successful install shows the installed badge.
        cableProgress = null;
        Render();
        // Every result other than Installed ends in a dialog; unlisted results get the generic
        // retry message.
        if (result != CableInstaller.Result.Installed) Dialogs.Tell(this, Strings.L("虚拟麦克风没装上"), result switch
        {
            CableInstaller.Result.DownloadFailed => Strings.L("下载失败，检查网络后再试。"),
            CableInstaller.Result.BadPackage => Strings.L("下载到的安装包和预期的不一样，为了安全没有安装。"),
            CableInstaller.Result.Declined => Strings.L("需要你在 Windows 的提示里点“是”才能安装。"),
            _ => Strings.L("安装没有完成，可以重启电脑后再试。"),
        });
    }

    IEnumerable<FrameworkElement> AccountCards()
    {
        var relay = app.Relay;
        // While signing in, the card shows a browser hint and a cancel button in place of the
        // sign-in button.
        if (!relay.SignedIn)
        {
            yield return Group(Card(
                "M10.5,12 A3.5,3.5 0 1 1 3.5,12 A3.5,3.5 0 1 1 10.5,12 Z M9.5,9.5 L16,3 M13.5,5.5 L15.5,7.5",
                Strings.L("登录 Pelvanex"),
                relay.SigningIn ? Strings.L("在浏览器里完成登录…") : Strings.L("翻译按分钟计费，登录后开始"),
                relay.SigningIn
                    ? Ui.Button(Strings.L("取消"), relay.CancelSignIn)
                    : Ui.Button(Strings.L("登录"), () => app.SignIn(), Ui.Kind.Primary)));
            // A second sign-in card is offered when the bootstrap allows development accounts, and
            // shows the relay address.
            if (relay.CurrentBootstrap.DevelopmentAccountLogin)
                yield return Group(Card(null, Strings.L("开发账号"), relay.BaseUrl.ToString(),
                    Ui.Button(Strings.L("登录"), () => relay.DevLogin(), Ui.Kind.Standard)));
            // Signed out stops here; the account, usage and billing cards need a signed-in relay.
            yield break;
        }
        var account = relay.CurrentAccount;
        var usage = relay.CurrentUsage;
        // Capitalises the plan's first letter, so "pro" and an active account give "Pro · " plus
        // the active text; a null account gives no description.
        var plan = account == null ? null : $"{char.ToUpperInvariant(account.Plan[0])}{account.Plan[1..]} · {(account.IsActive ? Strings.L("有效") : Strings.L("未订阅"))}";
        yield return Group(Card("M10.5,12 A3.5,3.5 0 1 1 3.5,12 A3.5,3.5 0 1 1 10.5,12 Z M9.5,9.5 L16,3 M13.5,5.5 L15.5,7.5",
            account?.Email ?? account?.Name ?? Strings.L("已登录"), plan, Ui.LinkText(Strings.L("退出登录"), relay.SignOut)),
            Card(null, Strings.L("本期剩余"), usage == null ? relay.LastError : Strings.LF("已用 %@ / %@ 分钟", Math.Round(usage.MinutesUsed).ToString(), Math.Round(usage.IncludedMinutes).ToString()),
                Ui.Text(usage == null ? "—" : Strings.LF("%@ 分钟", Math.Round(usage.RemainingMinutes).ToString()), 14, Palette.Ink)),
            Card(null, account?.IsActive == true ? Strings.L("管理订阅") : Strings.L("订阅"), null, account?.IsActive == true && relay.CurrentBootstrap.PortalAvailable
                ? Ui.Button(Strings.L("打开"), () => Billing(relay.Portal))
                : Ui.Button(Strings.L("选择套餐"), () => Billing(() => relay.Checkout()), Ui.Kind.Primary)));
        // The service address card appears only when the relay is not pointed at production.
        if (relay.BaseUrl != RelayClient.Production) yield return Group(Card(null, Strings.L("服务地址"), relay.BaseUrl.ToString(), Ui.Text("", 12, Palette.Secondary, wrap: true)));
    }

    // A failure here is shown, not thrown: say what happened.
    async Task Billing(Func<Task> open)
    {
        // Errors from the portal or checkout call show as a dialog with the exception message
        // instead of escaping the click handler.
        try { await open(); }
        catch (Exception e) { Dialogs.Tell(this, Strings.L("打不开"), e.Message); }
    }

    FrameworkElement EndCards()
    {
        // The silence-mode handler calls Render because the minutes card below depends on it; the
        // app-hang-up switch only saves.
        var s = app.Settings;
        List<FrameworkElement> cards =
        [
            Card("M6.5,4 H13.5 A2.5,2.5 0 0 1 16,6.5 V13.5 A2.5,2.5 0 0 1 13.5,16 H6.5 A2.5,2.5 0 0 1 4,13.5 V6.5 A2.5,2.5 0 0 1 6.5,4 Z", Strings.L("会议应用挂断后结束"), Strings.L("Zoom、腾讯会议、飞书、Teams 等"),
                Ui.Switch(s.EndWithApp, v => { s.EndWithApp = v; Save(); }, Strings.L("会议应用挂断后结束"))),
            Card(null, Strings.L("没人说话时"), Strings.L("按识别出的话算，背景音乐不算"),
                Ui.Segmented([("prompt", Strings.L("提醒后结束")), ("end", Strings.L("直接结束")), ("off", Strings.L("一直记录"))], s.SilenceEnd, v => { s.SilenceEnd = v; Save(); Render(); }, false)),
        ];
        // With silence handling off there is no duration to choose, so the card is left out.
        if (s.SilenceEnd != "off") cards.Add(Card(null, Strings.L("多久算没人说话"), null,
            Ui.Segmented(new[] { 5, 10, 15, 30 }.Select(m => (m.ToString(), Strings.LF("%lld 分钟", m))), ((int)s.SilenceMinutes).ToString(),
                v => { s.SilenceMinutes = double.Parse(v); Save(); })));
        return Group([.. cards]);
    }

    // The hotkey card's shortcut, drawn as keys.
    static FrameworkElement Keys(string combo) => Ui.Shortcut(combo);
    /// <summary>
    /// Stacks cards on one rounded surface, with a divider line above every card except the first
    /// and 20-pixel side insets.
    /// </summary>
    static FrameworkElement Group(params FrameworkElement[] cards)
    {
        Border card = new()
        {
            Background = Palette.Surface, CornerRadius = new CornerRadius(16), Padding = new Thickness(0, 2, 0, 2),
            Child = new StackPanel().With(p =>
            {
                for (int i = 0; i < cards.Length; i++)
                    p.Children.Add(new Border
                    {
                        BorderBrush = Palette.Line, BorderThickness = new Thickness(0, i == 0 ? 0 : 1, 0, 0),
                        Margin = new Thickness(20, 0, 20, 0), Child = cards[i],
                    });
            }),
        };
        return card;
    }

    /// <summary>
    /// Lays out one row: an optional image on the left, the control on the right, and the title
    /// with an optional description filling the space between.
    /// </summary>
    static FrameworkElement Card(string? icon, string title, string? description, FrameworkElement control, FrameworkElement? image = null)
    {
        var grid = new DockPanel { MinHeight = 40, Margin = new Thickness(0, 10, 0, 10) };
        if (image is not null) { image.Margin = new Thickness(0, 0, 14, 0); DockPanel.SetDock(image, Dock.Left); grid.Children.Add(image); }
        // The control is docked before the text is added, so the text, as the last child, fills
        // what remains and wraps instead of pushing the control off.
        control.VerticalAlignment = VerticalAlignment.Center; control.Margin = new Thickness(16, 0, 0, 0); DockPanel.SetDock(control, Dock.Right); grid.Children.Add(control);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Ui.Text(title, 14, Palette.Ink, wrap: true));
        if (description is not null) text.Children.Add(Ui.Helper(description).With(h => h.Margin = new Thickness(0, 2, 0, 0)));
        grid.Children.Add(text);
        return grid;
    }

    /// <summary>
    /// Persists first, then tells the controller, so anything it reloads sees the saved values.
    /// </summary>
    void Save()
    {
        app.Settings.Save();
        app.SettingsChanged();
    }

    /// <summary>
    /// Creates the folder first so Explorer has something to open, and quotes the path so spaces
    /// survive as one argument.
    /// </summary>
    static void OpenFolder(string path) { Directory.CreateDirectory(path); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true }); }

    // Export: where each meeting is saved as Markdown, and what to do about one
    // that did not make it.
    IEnumerable<FrameworkElement> ExportCards()
    {
        // Returns the section label, the group of export cards and, when there is one, a line
        // about the last file saved.
        var exporter = app.FolderExport;
        yield return Label(Strings.L("会后存一份"));
        var cards = new List<FrameworkElement>
        {
            Card(null, Strings.L("存到文件夹"), Strings.L("纪要和文字记录存成 Markdown；文件夹同步到哪，内容就到哪"),
                 Ui.Switch(exporter.On, ToggleExport, Strings.L("存到文件夹"))),
        };
        if (exporter.On)
        {
            var folder = exporter.Folder;
            if (folder != null)
            {
                var shown = FolderExportUi.ShortPath(folder);
                // A running write check takes precedence; a reported problem is shown only when no
                // check is running.
                if (exporter.Checking) cards.Add(Card(null, Strings.LF("正在确认能写入 %@…", shown), null, new Border()));
                else if (exporter.Trouble is { } problem) cards.Add(ProblemRow(problem, folder, shown));

                var actions = new List<UIElement>();
                // The badge appears when FolderExportFormat.Vault recognises the folder.
                if (FolderExportFormat.Vault(folder) != null) actions.Add(Ui.Badge(Strings.L("Obsidian 库")));
                actions.Add(Ui.Button(Strings.L("打开"), () => FolderExportUi.Open(folder)));
                actions.Add(Ui.Button(Strings.L("更改…"), ChooseExportFolder));
                cards.Add(Card(null, Strings.L("位置"), shown, Ui.Row(8, actions.ToArray())));

                // Meetings not yet written get their own card with a button to write them all;
                // none left means no card.
                var unwritten = exporter.Unwritten.Count;
                if (unwritten > 0) cards.Add(Card(null, Strings.L("以前的会议"), Strings.LF("还有 %lld 场没存", unwritten),
                    Ui.Button(Strings.L("也存一份"), exporter.WriteAll)));
            }
        }
        yield return Group([.. cards]);
        // What happened last, and where it is: the proof that it ran, not a flag.
        if (exporter.On && exporter.State.LastFile is { } file && exporter.State.LastAt is { } at)
            yield return new Border
            {
                Padding = new Thickness(6, 0, 0, 0),
                Child = Ui.Text(Strings.LF("上次存于 %@ · %@", at.ToLocalTime().ToString(Strings.L("M月d日 HH:mm"), Strings.Culture), file),
                    12, Palette.Tertiary).With(t => t.TextTrimming = TextTrimming.CharacterEllipsis),
            };
    }

    /// A problem the user can act on: it says what to do, not what failed.
    FrameworkElement ProblemRow(FolderExporter.Problem problem, string folder, string shortPath)
    {
        // How many meetings are waiting to be written, used to tell the user they will be saved
        // later.
        var waiting = app.FolderExport.State.Pending.Count;
        // Protected has to be known before the message is written, because the
        // advice to allow Pelvanex in Windows Security is only true when the
        // folder is actually one Windows protects.
        var defended = FolderExportFormat.Protected(folder);
        // Denied and Missing get tailored advice; any other kind shows the problem's own message,
        // or an empty string when it has none.
        var (headline, detail) = problem.Kind switch
        {
            FolderExporter.Kind.Denied => (Strings.LF("没有权限写入 %@", shortPath),
                waiting > 0 ? Strings.LF("%lld 场会议没存上，允许后自动补存", waiting)
                    : defended ? Strings.L("在 Windows 安全中心里允许Retalk，或换个文件夹") : Strings.L("换个文件夹，或在它的属性里允许写入")),
            FolderExporter.Kind.Missing => (Strings.LF("找不到 %@", shortPath),
                Strings.L("接上或换个文件夹后自动补存")),
            _ => (Strings.L("没存上"), problem.Message ?? ""),
        };
        var text = Ui.Stack(2,
            Ui.Text(headline, 13, Palette.Ink, weight: FontWeights.SemiBold, wrap: true),
            Ui.Helper(detail));
        DockPanel row = new();
        // The Windows Security button appears only for a denied write to a protected folder, and
        // is docked right before the text so the text fills the rest.
        if (problem.Kind == FolderExporter.Kind.Denied && defended)
        {
            var security = Ui.Button(Strings.L("打开 Windows 安全中心"), FolderExportUi.OpenSecurity);
            security.Margin = new(12, 0, 0, 0);
            security.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(security, Dock.Right);
            row.Children.Add(security);
        }
        row.Children.Add(text);
        return new Border
        {
            Background = problem.Kind == FolderExporter.Kind.Denied ? Palette.AccentPale : Palette.Mica,
            CornerRadius = new CornerRadius(9), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 8, 0, 8),
            Child = row,
        };
    }

    void ChooseExportFolder()
    {
        // A cancelled picker leaves the folder as it was; Render runs either way so the cards
        // match the exporter.
        if (FolderExportUi.Choose(this, app.FolderExport.Folder) is { } picked) app.FolderExport.Choose(picked);
        Render();
    }

    void ToggleExport(bool on)
    {
        var exporter = app.FolderExport;
        // Off turns export off. On reuses a folder already held, and opens the picker only when
        // there is none.
        if (!on) exporter.TurnOff();
        else if (exporter.Folder is { } held) exporter.Choose(held); // back on at the same place
        else ChooseExportFolder();
        Render();
    }

    /// <summary>
    /// Redraws only when the privacy page, which holds the export cards, is visible.
    /// </summary>
    public void ExportChanged() { if (current == "privacy") Render(); }
}
