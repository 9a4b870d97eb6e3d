/*
 * Shows the setup window for installing, upgrading or uninstalling, and also serves an older
 * updater that may skip the window entirely. Each change of state sets fields (phase, done, error,
 * busy) and calls Render, which discards the page and rebuilds it from those fields, so the user's
 * checkbox choices must live in fields rather than in controls. A two-second timer checks whether
 * the app is listening and changes what the main button offers. Start does the real work on a pool
 * thread and hands progress and the outcome back through the dispatcher.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Pelvanex.App;

// Installing is a decision the user should own.
sealed class SetupWindow : Window
{
    public enum Mode { Install, Upgrade, Uninstall }
    readonly Mode mode;
    readonly string? from;

    /// <summary>
    /// The phase picks which page is built and decides whether the close button works; done is the
    /// count of finished install steps reported by Install.Run.
    /// </summary>
    Phase phase = Phase.Ask;
    int done;
    string? error;
    /// <summary>
    /// Backing values for the checkboxes. They keep the user's choices across the full rebuild that
    /// Render does on every change.
    /// </summary>
    bool startMenu = true, autoStart = true, keepRecords = true;
    /// <summary>
    /// Last result of Poll: true while the app reports it is listening.
    /// </summary>
    bool busy;

    enum Phase { Ask, Working, Failed, Done }

    public static int Run(Mode mode)
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose, ThemeMode = ThemeMode.Light };
        // Marking the exception handled keeps the setup process alive; the error is only logged.
        app.DispatcherUnhandledException += (_, e) =>
        {
            Log.Debug("setup: unhandled " + e.Exception.GetType().Name + ": " + e.Exception.Message);
            e.Handled = true;
        };
        // A saved value of "system" is passed on as null rather than as a language name.
        var setLang = AppSettings.Load().UiLanguage;
        Strings.Load(Bundled.Strings, setLang == "system" ? null : setLang);
        Log.Debug($"setup: {mode} {Controller.Version} from {Environment.ProcessPath}");
        return app.Run(new SetupWindow(mode, Install.InstalledVersion()));
    }

    // A 1.x updater runs this instead: install over the old copy, then open
    // it if asked. Silent runs skip the window entirely.
    public static int RunFrom1x(LegacyUpgrade.Args args)
    {
        Log.Debug($"setup: from 1.x updater, silent {args.Silent}, open after {args.RunAfter}");
        var from = Install.InstalledVersion();
        // Skips the install when the installed copy is the same version or newer, and only opens
        // it if the updater asked.
        if (from != null && !UpdateChecker.IsNewer(Controller.Version, from))
        {
            if (args.RunAfter) Install.Launch("--opened");
            return 0;
        }
        // A fresh install gets a Start menu entry and no autostart. An upgrade passes null and
        // leaves the existing setup to Install.Run.
        var choices = from == null ? (true, false) : ((bool, bool)?)null;

        if (args.Silent)
        {
            // With no window there is no progress to show, so the callback does nothing. A failure
            // becomes exit code 1.
            try { Install.Run(choices, _ => { }); }
            catch (Exception e)
            {
                Log.Debug("setup: silent install failed " + e.GetType().Name + ": " + e.Message);
                return 1;
            }
            if (args.RunAfter) Install.Launch("--installed");
            return 0;
        }

        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose, ThemeMode = ThemeMode.Light };
        Strings.Load(Bundled.Strings);
        // Setting autoGo makes the Loaded handler call Start at once, so the user sees progress
        // instead of the question page.
        return app.Run(new SetupWindow(from == null ? Mode.Install : Mode.Upgrade, from) { autoGo = true });
    }

    readonly ContentControl body = new();
    readonly System.Windows.Threading.DispatcherTimer poll =
        new() { Interval = TimeSpan.FromSeconds(2) };

    bool autoGo;

    SetupWindow(Mode mode, string? from)
    {
        this.mode = mode;
        this.from = from;
        Title = mode == Mode.Uninstall ? Strings.L("卸载Retalk") : Strings.L("安装Retalk");
        Width = mode == Mode.Uninstall ? 520 : 600;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.CanMinimize;
        Background = Palette.Page;
        FontFamily = Palette.Font;
        Icon = AppIcon.Image;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The close button does nothing while Working, so the window can't go away in the middle
        // of an install or uninstall.
        Content = Ui.Frameless(this, body, resizable: false, radius: 24,
                               close: () => { if (phase != Phase.Working) Close(); });

        // Whether Pelvanex is listening decides what the buttons offer, so it is
        // checked every two seconds.
        poll.Tick += (_, _) => Poll();
        // Poll also runs once at load, so the first page reflects the listening state without
        // waiting two seconds.
        Loaded += (_, _) => { Poll(); poll.Start(); if (autoGo) Start(); };
        Closed += (_, _) =>
        {
            poll.Stop();
            // The folder is removed only after a successful uninstall, and only once the window
            // has closed.
            if (mode == Mode.Uninstall && phase == Phase.Done)
                Install.RemoveFolderLater();
        };
        Render();
    }

    void Poll()
    {
        // Fresh installs and every phase except Ask ignore the poll. A null from Listening counts
        // as not listening.
        if (phase != Phase.Ask || mode == Mode.Install) return;
        var now = Install.Listening() ?? false;
        // The page is rebuilt only when the state flips, so a steady state doesn't redraw every
        // two seconds.
        if (now == busy) return;
        busy = now;
        Render();
    }

    void Render() => body.Content = mode == Mode.Uninstall ? UninstallPage() : InstallPage();

    FrameworkElement InstallPage()
    {
        var isUpdate = mode == Mode.Upgrade;
        if (phase == Phase.Working)
            return Page(isUpdate ? Strings.L("正在更新…") : Strings.L("正在装…"), Strings.L("马上就好。"),
                        Card(Progress()), null);
        if (phase == Phase.Failed)
            return Page(isUpdate ? Strings.L("没更新成功") : Strings.L("没装好"), Strings.L("Retalk没有改动，可以再试一次。"),
                        Ui.InfoBar(Ui.Severity.Error, null, error ?? ""),
                        Footer(null, Ui.Button(Strings.L("再试一次"), Start, Ui.Kind.Primary)));

        if (isUpdate)
        {
            var later = Ui.Button(Strings.L("以后再说"), Close);
            var go = Ui.Button(busy ? Strings.L("开完会再更新") : Strings.L("更新"), Start, Ui.Kind.Primary);
            // While the app is listening, the update button is disabled and its label and the
            // footer explain why.
            go.IsEnabled = !busy;
            return Page(Strings.L("更新Retalk"),
                        Strings.LF("从 %@ 更新到 %@。会议记录、设置和登录都不动。", from ?? "", Controller.Version),
                        null,
                        Footer(Ui.Text(busy ? Strings.L("Retalk正在听，这场会议结束后再更新") : Strings.L("Retalk会先退出，更新完自己再打开"),
                                      13, Palette.Secondary, wrap: true),
                               later, go));
        }

        var helper = Ui.Helper(Strings.L("开会前不用再找它"));
        helper.Margin = new Thickness(28, 4, 0, 0);
        // A long install path is cut with an ellipsis; the tooltip holds the full path.
        var folder = Ui.Text(Strings.LF("装在 %@", Install.Folder), 13, Palette.Secondary, wrap: false);
        folder.TextTrimming = TextTrimming.CharacterEllipsis;
        folder.ToolTip = Install.Folder;
        return Page(Strings.L("把Retalk装到这台电脑"),
                    Strings.L("装好后在开始菜单和任务栏右下角找到它。不需要管理员权限。"),
                    Card(Ui.Stack(16,
                        Ui.Check(Strings.L("在开始菜单里放一个入口"), startMenu, v => startMenu = v),
                        Ui.Stack(0,
                            Ui.Check(Strings.L("开机时启动Retalk"), autoStart, v => autoStart = v),
                            helper))),
                    Footer(Ui.Row(8, Ui.Icon("M5.5,9 H14.5 V16.5 H5.5 Z M7.5,9 V6.5 A2.5,2.5 0 0 1 12.5,6.5 V9", 14, Palette.Secondary, fill: false),
                                     folder),
                           Ui.Button(Strings.L("安装"), Start, Ui.Kind.Primary)));
    }

    FrameworkElement UninstallPage()
    {
        if (phase == Phase.Done)
            return Page(Strings.L("Retalk已经卸载"),
                        keepRecords ? Strings.LF("会议记录留在 %@。", Paths.Root)
                                    : Strings.L("会议记录和设置也删掉了。"),
                        null, Footer(null, Ui.Button(Strings.L("知道了"), Close, Ui.Kind.Primary)));
        if (phase == Phase.Working)
            return Page(Strings.L("正在卸载…"), Strings.L("马上就好。"), null, null);

        int sessions = 0;
        // If the sessions folder can't be read, the count stays 0.
        try { if (Directory.Exists(Paths.Sessions)) sessions = Directory.GetDirectories(Paths.Sessions).Length; }
        catch { }

        var helper = Ui.Helper(Strings.L("以后再装Retalk还能看到；也能拷给 Mac 版"));
        helper.Margin = new Thickness(28, 4, 0, 0);
        var keep = Card(Ui.Stack(0,
            Ui.Check(Strings.LF("留下会议记录（%@ 场）", sessions), keepRecords, v => keepRecords = v),
            helper));

        var cancel = Ui.Button(Strings.L("取消"), Close);
        // Unlike the update button, this one stays enabled while the app is listening; only its
        // label and the footer note change.
        var go = Ui.Button(busy ? Strings.L("结束会议并卸载") : Strings.L("卸载"), Start, Ui.Kind.Danger);

        return Page(
            Strings.L("卸载Retalk？"),
            Strings.L("开始菜单入口、开机启动和Retalk本身都会删掉。"),
            phase == Phase.Failed
                ? Ui.Stack(12, Ui.InfoBar(Ui.Severity.Error, null, error ?? ""), keep)
                : keep,
            Footer(busy ? Ui.Text(Strings.L("Retalk正在听：先存好这场会议再卸载"), 13, Palette.Secondary, wrap: true) : null, cancel, go),
            logo: false);
    }

    // Installing and uninstalling run off the UI thread, so the window keeps
    // drawing progress while they work.
    void Start()
    {
        phase = Phase.Working;
        error = null;
        done = 0;
        Render();
        // The choices are copied before Task.Run so the worker reads fixed values, not fields the
        // UI thread can still change. Anything other than a fresh install passes null choices.
        var choices = mode == Mode.Install ? ((bool, bool)?)(startMenu, autoStart) : null;
        var keep = keepRecords;
        Task.Run(() =>
        {
            if (mode == Mode.Uninstall)
                Install.Uninstall(keep);
            else
                Install.Run(choices, n => Dispatcher.BeginInvoke(() => { done = n; Render(); }));
        }).ContinueWith(t => Dispatcher.BeginInvoke(async () =>
        {
            // A faulted task wraps the thrown exception in an AggregateException; InnerException
            // is the one that was actually thrown.
            var bad = t.Exception?.InnerException;
            if (bad != null)
            {
                Log.Debug("setup: failed " + bad.GetType().Name + ": " + bad.Message);
                error = Reason(bad);
                phase = Phase.Failed;
                Render();
                return;
            }
            if (mode == Mode.Uninstall)
            {
                phase = Phase.Done;
                Render();
                return;
            }
            // Let the last row tick before handing over.
            await Task.Delay(500);
            // The flag passed tells the launched copy whether this was a fresh install or an
            // update.
            Install.Launch(mode == Mode.Install ? "--installed" : "--updated");
            Close();
        }));
    }

    /// <summary>
    /// Masks the HResult to its low 16 bits and treats codes 39 and 112 as out of disk space. For
    /// example, 0x80070070 &amp; 0xFFFF is 0x70, which is 112. Any other IO or access error gets
    /// the locked-file message; everything else shows the raw message.
    /// </summary>
    static string Reason(Exception e) =>
        e is IOException io && (io.HResult & 0xFFFF) is 39 or 112
            ? Strings.L("磁盘空间不够。腾出一些空间后再试。")
            : e is IOException or UnauthorizedAccessException
                ? Strings.L("文件被占用或被杀毒软件拦住了。过一会儿再试。")
                : e.Message;

    FrameworkElement Progress()
    {
        var steps = new[] { Strings.L("复制Retalk"), Strings.L("在开始菜单里放入口"), Strings.L("登记到“设置 › 应用”，以后从那里卸载") };
        var bar = new Grid { Height = 4, Margin = new Thickness(0, 0, 0, 18) };
        // Two star columns split the bar into filled and unfilled parts. With three steps: done=1
        // gives 1* and 2*, so a third is filled; done=3 gives 3* and 0*, a full bar. done=0 gives
        // 0.15* against 3*, a sliver of about 5%.
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(done, 0.15), GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(steps.Length - Math.Min(done, steps.Length), GridUnitType.Star) });
        var track = new Border { Background = Palette.Line, CornerRadius = new CornerRadius(2) };
        Grid.SetColumnSpan(track, 2);
        bar.Children.Add(track);
        // The ink border sits in column 0 by default, so it covers only the filled share while the
        // track spans both columns.
        bar.Children.Add(new Border { Background = Palette.Ink, CornerRadius = new CornerRadius(2) });

        var stack = new StackPanel();
        stack.Children.Add(bar);
        for (var i = 0; i < steps.Length; i++)
        {
            // Finished steps get a check mark, the current step a dark dot, and later steps a
            // faint dot. The text is dark up to and including the current step.
            FrameworkElement mark = i < done
                ? Ui.Icon("M4.5,10.5 L8,14 L15.5,6", 14, Palette.Success, fill: false, stroke: 1.8)
                : new Ellipse { Width = 8, Height = 8, Fill = i == done ? Palette.Ink : Palette.Line, Margin = new Thickness(3), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            var row = Ui.Row(10, mark,
                             Ui.Text(steps[i], 14, i <= done ? Palette.Ink : Palette.Secondary));
            row.Margin = new Thickness(0, i == 0 ? 0 : 10, 0, 0);
            stack.Children.Add(row);
        }
        return stack;
    }

    static Border Card(UIElement child) => new()
    {
        Background = Brushes.White,
        CornerRadius = new CornerRadius(18),
        Padding = new Thickness(22, 20, 22, 20),
        Child = child
    };

    static FrameworkElement Footer(UIElement? left, params Button[] buttons)
    {
        // The buttons sit in a right-aligned row, each with the same minimum width and left
        // spacing.
        var right = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        foreach (var b in buttons)
        {
            b.MinWidth = 96;
            b.Margin = new Thickness(8, 0, 0, 0);
            right.Children.Add(b);
        }
        var row = new DockPanel { LastChildFill = true };
        // The button row is added first and docked right, so LastChildFill gives the optional left
        // element all the remaining width.
        DockPanel.SetDock(right, Dock.Right);
        row.Children.Add(right);
        if (left is FrameworkElement fe)
        {
            fe.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            fe.Margin = new Thickness(0, 0, 16, 0);
            row.Children.Add(fe);
        }
        return row;
    }

    static FrameworkElement Page(string title, string text, UIElement? card, FrameworkElement? footer, bool logo = true)
    {
        // Stacks the optional logo, title, text, card and footer top to bottom with fixed gaps.
        // The card gets its top margin only if it is a FrameworkElement.
        var stack = new StackPanel { Margin = new Thickness(40, 36, 40, 32) };
        if (logo)
        {
            var icon = AppIcon.Small(48);
            icon.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            icon.Margin = new Thickness(0, 0, 0, 18);
            stack.Children.Add(icon);
        }
        stack.Children.Add(Ui.Text(title, 26, Palette.Ink, FontWeights.Bold, wrap: true));
        var body = Ui.Text(text, 14, Palette.Secondary, wrap: true);
        body.Margin = new Thickness(0, 8, 0, 0);
        body.LineHeight = 22;
        stack.Children.Add(body);
        if (card is FrameworkElement c)
        {
            c.Margin = new Thickness(0, 22, 0, 0);
            stack.Children.Add(c);
        }
        if (footer is not null)
        {
            footer.Margin = new Thickness(0, 26, 0, 0);
            stack.Children.Add(footer);
        }
        return stack;
    }
}
