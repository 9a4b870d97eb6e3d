using System;
using System.Diagnostics;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Pelvanex.App;

/// <summary>
/// First run. Five pages: each has a heading above its paragraph, and the thing the user
/// can actually do sits on the right with the same weight as the words.</summary>
sealed class Onboarding : Window
{
    readonly Controller app;
    readonly ContentControl stepper = new(), page = new(), footer = new();
    int step;
    /// <summary>
    /// Counts the four numbered steps (0 to 3). Index 4 is the closing page, and Go(Steps + 1)
    /// finishes setup.
    /// </summary>
    const int Steps = 4;
    SystemAudioTap? tap;
    /// <summary>
    /// level is the loudest RMS heard since the last meter tick and is reset every tick. peak is
    /// the loudest RMS ever heard and is never reset, so once "heard" it stays heard.
    /// </summary>
    double level, peak;
    /// <summary>
    /// Ticks every 80 ms, but only repaints the meter while the first page (step 0) is showing.
    /// </summary>
    readonly DispatcherTimer meter = new() { Interval = TimeSpan.FromMilliseconds(80) };
    readonly DispatcherTimer cableCheck = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Holds nine meter bars, oldest first, each 0..1 as returned by Loudness.
    /// </summary>
    readonly double[] levels = new double[9];
    bool playing, autoStart = true;
    /// <summary>
    /// Null whenever Step 4 is not active. It holds the user's own Speak setting, captured once on
    /// entry, never the value Step 4 forced on.
    /// </summary>
    bool? speakBefore;            // whether Speak was switched on for Step 4, so it can be put back
    string? signInError;
    readonly ContentControl meterHost = new(), heardHost = new();
    readonly bool installed;
    readonly int badgeStep;
    bool testing;                 // playing the test over our own stream right now
    /// <summary>Shown over the Install button while the cable is fetched and unpacked.</summary>
    string? cableProgress;

    public Onboarding(Controller app, bool installed = false)
    {
        this.app = app;
        this.installed = installed;   // launched by the installer: show the "installed" badge
        // What the installer already did is on: leaving it off here would undo it.
        if (installed) autoStart = AutoStart.Enabled;
        Title = Strings.L("设置Retalk"); Width = 860; Height = 640;
        ResizeMode = ResizeMode.NoResize;
        Background = Palette.Page; FontFamily = Palette.Font;
        Icon = AppIcon.Image;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var shell = new DockPanel();
        DockPanel.SetDock(stepper, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        shell.Children.Add(stepper);
        shell.Children.Add(footer);
        shell.Children.Add(new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = Ui.Frameless(this, shell, padding: 24);

        meter.Tick += (_, _) => { if (step == 0) Meter(); };
        // Step 4 has to find out when the cable comes up while the user clicks about the
        // sound control panel; polling is the one thing every Windows build does.
        cableCheck.Tick += (_, _) => { if (step == 3 && IsLoaded) { app.RefreshRoute(); Render(); } };
        app.Relay.Changed += AccountChanged;
        Closed += (_, _) => { cableCheck.Stop(); StopTap(); app.Relay.Changed -= AccountChanged; LeaveSpeak(false); };
        step = 0;
        // The badge shows only on the page whose index equals badgeStep. Here that is 0 after an
        // install. -1 matches no page, so the badge never appears.
        badgeStep = installed ? step : -1;
        Render();
    }

    public Onboarding At(int to) { Go(to); return this; }

    void Go(int to)
    {
        StopTap();
        // Leaving Step 4 keeps Speak on only when moving forward and a virtual cable is present.
        // Going back, or going on without a cable, restores the saved value.
        if (step == 3 && to != 3) LeaveSpeak(to > 3 && VirtualCables.Find(AudioDevices.List()).Count > 0);
        if (to > Steps)
        {
            AutoStart.Enabled = autoStart;
            app.Settings.Onboarded = true;
            app.Settings.Save();
            Close();
            app.ShowFlyout();
            return;
        }
        // Negative targets clamp to 0, so Back on the first page stays there.
        step = Math.Max(0, to);
        // Speak is captured only on the first entry into Step 4. Re-rendering or re-entering does
        // not overwrite the saved value with the forced "true".
        if (step == 3 && speakBefore is null)
        {
            speakBefore = app.Settings.Speak;
            app.Settings.Speak = true;
        }
        // The cable poll runs only while Step 4 shows. Its tick also checks step and IsLoaded in
        // case a tick is already queued.
        if (step == 3) cableCheck.Start(); else cableCheck.Stop();
        Render();
    }

    // Step 4 switches Speak on; leaving it puts back what was there, unless the user
    // went forward with a cable in place.
    void LeaveSpeak(bool keep)
    {
        if (speakBefore is not { } was) return;
        // Speak ends up on if the user had it on before or chose to keep it. It is never switched
        // off when it was on before Step 4.
        app.Settings.Speak = keep || was;
        app.Settings.Save();
        speakBefore = null;
    }

    void Render()
    {
        stepper.Content = Stepper();
        page.Content = step switch
        {
            0 => AudioStep(),
            1 => SampleStep(),
            2 => SignInStep(),
            3 => SpeakStep(),
            _ => DoneStep()
        };
        footer.Content = Footer();
    }

    /// <summary>The four steps, in order, each labelled.</summary>
    FrameworkElement Stepper()
    {
        var row = new Grid { Margin = new Thickness(64, 36, 64, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The logo: the product wears its own icon
        var mark = AppIcon.Small(34.0); mark.Margin = new Thickness(0, 0, 14, 0); mark.VerticalAlignment = VerticalAlignment.Top;
        row.Children.Add(mark);
        // The last page shows only the logo
        if (step >= Steps) return row;
        string[] names = [Strings.L("听声音"), Strings.L("看效果"), Strings.L("登录"), Strings.L("同声传译")];
        // Column 0 holds the logo (Auto width). The four steps share the remaining width equally
        // in columns 1 to 4.
        for (int i = 0; i < names.Length; i++) row.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < names.Length; i++)
        {
            // Bars up to and including the current step are filled, so progress reads left to
            // right.
            var bar = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = i <= step ? Palette.Ink : Palette.Line };
            var label = Ui.Text(names[i], 13, i == step ? Palette.Ink : Palette.Secondary);
            label.Margin = new Thickness(0, 9, 0, 0);
            var cell = new StackPanel { Margin = new Thickness(i == 0 ? 0 : 6, 8, 0, 0), Children = { bar, label } };
            Grid.SetColumn(cell, i + 1);
            row.Children.Add(cell);
        }
        return row;
    }

    /// <summary>A step: the heading, then the explanation under it, then whatever the step
    /// needs.</summary>
    FrameworkElement Page(string title, string text, params UIElement[] body)
    {
        var stack = new StackPanel { Margin = new Thickness(64, 30, 64, 0) };
        // On the window that follows an install, say it happened
        if (step == badgeStep)
        {
            var badge = Ui.Row(10, Ui.Badge(Strings.L("已装好"), new SolidColorBrush(Color.FromRgb(227, 241, 232)), Palette.Success),
                Ui.Text(Strings.L("开始菜单里有Retalk了，安装包可以删掉"), 12, Palette.Secondary));
            badge.Margin = new Thickness(0, 0, 0, 14);
            stack.Children.Add(badge);
        }
        stack.Children.Add(Ui.Text(title, 30, Palette.Ink, FontWeights.Bold, true));
        var sub = Ui.Text(text, 14, Palette.Secondary, null, true);
        sub.Margin = new Thickness(0, 8, 0, 0); sub.LineHeight = 22;
        stack.Children.Add(sub);
        // The first body element gets 24 px of extra top spacing to separate it from the
        // paragraph. Each later one gets 16. Any margin the caller set is kept and added to.
        int first = stack.Children.Count;
        foreach (var c in body)
        {
            if (c is FrameworkElement f)
                f.Margin = new Thickness(f.Margin.Left, f.Margin.Top + (stack.Children.Count == first ? 24 : 16), f.Margin.Right, f.Margin.Bottom);
            stack.Children.Add(c);
        }
        return stack;
    }

    /// <summary>The rounded surface every step draws into: white on the grey page.</summary>
    static Border StepCard(UIElement child, Thickness? padding = null) => new()
    {
        Background = Brushes.White, CornerRadius = new CornerRadius(18),
        Padding = padding ?? new Thickness(22, 20, 22, 20), Child = child
    };

    /// <summary>The two-column step: the description and the control that acts on it.</summary>
    static Grid Columns(UIElement main, UIElement side, double sideWidth = 236)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        // Layout: the main column takes all remaining width, then a 16 px gap, then the side
        // column at a fixed width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(sideWidth) });
        Grid.SetColumn(side, 2);
        grid.Children.Add(main); grid.Children.Add(side);
        return grid;
    }

    /// <summary>A quiet number, or a check once the step is done.</summary>
    static FrameworkElement Disc(int n, bool done = false)
    {
        var grid = new Grid { Width = 26, Height = 26,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 14, 0) };
        grid.Children.Add(new Ellipse
        {
            Fill = done ? new SolidColorBrush(Color.FromRgb(227, 241, 232)) : Palette.Mica
        });
        if (done) grid.Children.Add(Ui.Icon("M4.5,10.5 L8,14 L15.5,6", 14, Palette.Success, stroke: 1.8));
        else
        {
            var number = Ui.Text($"{n}", 13, Palette.Ink);
            number.HorizontalAlignment = HorizontalAlignment.Center;
            number.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(number);
        }
        return grid;
    }

    /// <summary>Number, title and what to do, with the control on the right and anything
    /// else under the words.</summary>
    static FrameworkElement Numbered(FrameworkElement lead, string title, string? detail,
        UIElement? right = null, UIElement? below = null)
    {
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(Ui.Text(title, 16, Palette.Ink, null, true));
        if (detail is not null)
        {
            var d = Ui.Text(detail, 13, Palette.Secondary, null, true);
            d.Margin = new Thickness(0, 3, 0, 0);
            words.Children.Add(d);
        }
        if (below is FrameworkElement under)
        {
            under.Margin = new Thickness(0, 14, 0, 0);
            words.Children.Add(under);
        }
        // A DockPanel gives the last child the leftover space. So the lead and the right-hand
        // control are docked first and the words are added last.
        var row = new DockPanel();
        DockPanel.SetDock(lead, Dock.Left);
        row.Children.Add(lead);
        if (right is FrameworkElement control)
        {
            DockPanel.SetDock(control, Dock.Right);
            // With extra content under the words, the control aligns to the top so it stays level
            // with the title instead of floating to the middle of the taller row.
            control.VerticalAlignment = below is null ? VerticalAlignment.Center : VerticalAlignment.Top;
            control.HorizontalAlignment = HorizontalAlignment.Right;
            control.Margin = new Thickness(16, 0, 0, 0);
            row.Children.Add(control);
        }
        row.Children.Add(words);
        return row;
    }

    static FrameworkElement Divider(double gap = 20) => new Border
        { Height = 1, Background = Palette.Line, Margin = new Thickness(0, gap, 0, gap) };

    /// <summary>Green and written, not green and empty: the same confirmation on every step.</summary>
    static FrameworkElement Tick(string text) => Ui.Row(6,
        Ui.Icon("M4.5,10.5 L8,14 L15.5,6", 14, Palette.Success, stroke: 1.8),
        Ui.Text(text, 14, Palette.Success));

    FrameworkElement Footer()
    {
        var back = Ui.Button(Strings.L("上一步"), () => Go(step - 1), Ui.Kind.Subtle);
        back.MinWidth = 0; back.HorizontalAlignment = HorizontalAlignment.Left; back.Padding = new Thickness(0);
        ((TextBlock)((StackPanel)back.Content).Children[0]).Foreground = Palette.Secondary;
        UIElement left = back;
        if (step == 2)
            left = Ui.Row(8,
                Ui.Icon("M5.5,9 H14.5 V16.5 H5.5 Z M7.5,9 V6.5 A2.5,2.5 0 0 1 12.5,6.5 V9", 14, Palette.Secondary, stroke: 1.5),
                Ui.Text(Strings.L("这台电脑上不存任何 API key，翻译按分钟计费"), 13, Palette.Secondary));
        // The arms are tried in order, so both step-0 arms must stay above "< Steps". Step 2
        // offers Skip only when not signed in. Step 4 (the closing page) falls through to the
        // finishing button.
        Button forward = step switch
        {
            // Continue turns primary once the meter has heard something
            0 when peak >= 0.01 => Ui.Button(Strings.L("继续"), () => Go(1), Ui.Kind.Primary, icon: "M4,10 H15.5 M11,5.5 L15.5,10 L11,14.5"),
            0 => Ui.Button(Strings.L("继续"), () => Go(1), icon: "M4,10 H15.5 M11,5.5 L15.5,10 L11,14.5"),
            2 when !app.Relay.SignedIn => Ui.Button(Strings.L("跳过"), () => Go(3)),
            < Steps => Ui.Button(Strings.L("继续"), () => Go(step + 1), Ui.Kind.Primary, icon: "M4,10 H15.5 M11,5.5 L15.5,10 L11,14.5"),
            _ => Ui.Button(Strings.L("开始用"), () => Go(Steps + 1), Ui.Kind.Primary)
        };
        forward.MinWidth = 108; forward.HorizontalAlignment = HorizontalAlignment.Right;
        var right = new StackPanel { Orientation = Orientation.Horizontal };
        if (step == 3)
        {
            // This jumps straight to the closing page without calling Go, so Speak is restored
            // here first. Clearing speakBefore afterwards ensures no later exit restores it a
            // second time.
            var later = Ui.Button(Strings.L("以后再说"), () => { LeaveSpeak(false); speakBefore = null; step = Steps; Render(); });
            later.Margin = new Thickness(0, 0, 12, 0); later.MinWidth = 100;
            later.Background = Palette.Selected;
            right.Children.Add(later);
        }
        right.Children.Add(forward);
        var row = (FrameworkElement)Ui.Spread(left, right);
        row.Margin = new Thickness(64, 16, 64, 36);
        return row;
    }

    // Sign-in is its own step: this opens the browser and the user signs in there.
    FrameworkElement SignInStep()
    {
        var relay = app.Relay;
        FrameworkElement action;
        if (!relay.SignedIn && !relay.SigningIn)
            action = Ui.Button(Strings.L("登录"), () => SignIn(), Ui.Kind.Primary,
                "M8,4 H4.5 V15.5 H16 V12 M11,3.5 H16.5 V9 M16.5,3.5 L9,11");
        else if (!relay.SignedIn)
            action = Ui.Row(12, Ui.Text(Strings.L("在浏览器里完成登录…"), 13, Palette.Secondary),
                Ui.Button(Strings.L("取消"), relay.CancelSignIn));
        else
            action = Tick(relay.CurrentAccount?.Email ?? Strings.L("已登录"));

        var lead = Disc(1, relay.SignedIn);
        var column = new StackPanel { Children =
        {
            Numbered(lead, Strings.L("用 Google 或邮箱登录 Pelvanex"), Strings.L("在浏览器里打开 pelvanex.app，登录后自动回到这里"), action)
        }};
        if (signInError is not null)
            column.Children.Add(Gap(Ui.Text(signInError, 13, Palette.Danger, null, true), 12));
        // The development account, only where the service offers it.
        if (!relay.SignedIn && relay.CurrentBootstrap.DevelopmentAccountLogin)
            column.Children.Add(Gap(Ui.LinkText(Strings.L("开发账号登录"),
                () => relay.DevLogin()), 12));
        return Page(Strings.L("登录 Pelvanex"),
            Strings.L("翻译按分钟计费，登录后才能开始。也可以先跳过，看看怎么用。"),
            StepCard(column));
    }

    async Task SignIn()
    {
        signInError = null;
        // A cancelled sign-in is not an error and shows no message. Any other failure's message is
        // shown under the button.
        try { await app.Relay.SignIn(); }
        catch (OperationCanceledException) { }
        catch (Exception e) { signInError = e.Message; }
        // The await may finish after the user has left Step 2, so the page repaints and advances
        // only if it is still showing.
        if (step == 2) Render();
        if (app.Relay.SignedIn && step == 2)
        {
            // Leaves the signed-in tick visible briefly before moving on to Step 4.
            await Task.Delay(600);
            // Back or closing the window during the pause leaves the page where the user put it.
            if (step == 2 && IsLoaded) Go(3);
        }
    }

    static FrameworkElement Gap(FrameworkElement e, double top) { e.Margin = new Thickness(0, top, 0, 0); return e; }

    static void Detach(FrameworkElement e)
    {
        // meterHost and heardHost are reused across renders. A WPF element can have only one
        // parent, so it must be removed from the previous tree before the new page adds it.
        if (e.Parent is Panel p) p.Children.Remove(e);
        else if (e.Parent is ContentControl cc) cc.Content = null;
        else if (e.Parent is Decorator d) d.Child = null;
    }

    // Signing in and out is nobody's job in particular, so the step repaints itself.
    // Without this, signing in from Settings left Step 2 still saying "Sign in".
    void AccountChanged() =>
        Dispatcher.BeginInvoke(() => { if (step == 2 && IsLoaded) Render(); });

    FrameworkElement AudioStep()
    {
        // One tap lives while the page shows. StopTap clears it on every Go, so coming back to
        // step 0 starts a fresh capture.
        if (tap is null)
        {
            tap = new SystemAudioTap();
            tap.Samples += Heard;
            tap.Start();
            meter.Start();
        }
        Detach(meterHost); Detach(heardHost);
        // Clearing the Tag makes Meter rebuild the heard/not-heard text for the freshly detached
        // host.
        heardHost.Tag = null;
        Meter();

        // An icon beside the device, its meter and whether anything was heard.
        var iconBg = new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(12),
            Background = Palette.AccentPale, Margin = new Thickness(0, 0, 16, 0) };
        iconBg.Child = Ui.Icon("M3.5,8 H6.5 L10.5,4.5 V15.5 L6.5,12 H3.5 Z M13.5,7.5 A3.5,3.5 0 0 1 13.5,12.5 M15.5,5.5 A6,6 0 0 1 15.5,14.5", 20, Palette.AccentText);

        var levelRow = Ui.Row(18, meterHost, heardHost);

        var device = AudioDevices.DefaultSpeakerName() ?? Strings.L("默认扬声器");
        var test = Ui.Button(testing ? Strings.L("正在播放…") : Strings.L("放一段测试声音"), () => PlayTest(), Ui.Kind.Accent,
            "M6.5,4.5 L15.5,10 L6.5,15.5 Z");
        test.IsEnabled = !testing;

        var card = StepCard(new StackPanel { Children =
        {
            Numbered(iconBg, Strings.L("电脑播放的声音"),
                Strings.LF("%@ · 只听声音，不录屏幕", device), levelRow),
            Divider(16),
            Ui.Spread(
                Ui.Stack(2,
                    Ui.Text(Strings.L("没有声音在放？"), 14, Palette.Ink),
                    Ui.Helper(Strings.L("放 3 秒测试声音，从默认扬声器出来"))),
                test)
        }});

        var flow = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        flow.ColumnDefinitions.Add(new ColumnDefinition());
        flow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        flow.ColumnDefinitions.Add(new ColumnDefinition());
        var heard = Source(Strings.L("对方的声音"), Ui.Badge(Strings.L("这一步")),
            [Strings.L("会议软件"), Strings.L("扬声器"), Strings.L("Pelvanex：字幕和纪要")], on: true);
        var yours = Source(Strings.L("你的声音 · 麦克风"), Ui.Badge(Strings.L("第 4 步再用"), Palette.Mica, Palette.Secondary),
            [Strings.L("麦克风"), Strings.L("同声传译"), Strings.L("对方听到译文")], on: false);
        Grid.SetColumn(yours, 2);
        flow.Children.Add(heard); flow.Children.Add(yours);

        return Page(Strings.L("让Retalk听到电脑里的声音"),
            Strings.L("会议里对方说的话从电脑扬声器放出来，字幕和纪要都从这里来。Windows 上不用授权。"),
            card, flow);
    }

    // One row of a signal flow: pills joined by thin arrows, the last one dark when the
    // row is the one this step sets up
    static FrameworkElement Source(string title, FrameworkElement badge, string[] flow, bool on)
    {
        var wrap = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        for (int i = 0; i < flow.Length; i++)
        {
            bool last = on && i == flow.Length - 1;
            wrap.Children.Add(new Border
            {
                Background = last ? Palette.Ink : Palette.Mica,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(7, 1, 7, 2),
                Margin = new Thickness(0, 0, 0, 4),
                Child = Ui.Text(flow[i], 12, last ? Brushes.White : Palette.Ink)
            });
            if (i < flow.Length - 1)
                wrap.Children.Add(new TextBlock { Text = "→", FontSize = 12, Foreground = Palette.Secondary,
                    Margin = new Thickness(6, 1, 6, 0) });
        }
        var label = Ui.Row(8, Ui.Text(title, 14, Palette.Ink, Palette.Strong), badge);
        return new Border
        {
            Background = Palette.Surface, CornerRadius = new CornerRadius(14),
            BorderBrush = on ? Palette.Ink : Palette.Line,
            BorderThickness = new Thickness(on ? 2 : 1),
            Padding = new Thickness(16, 12, 16, 10),
            Child = new StackPanel { Children = { label, wrap } }
        };
    }

    void Heard(short[] buf)
    {
        double s = 0;
        foreach (var v in buf) s += (double)v * v;
        // Dividing by 32768 scales 16-bit samples to 0..1, where full-scale -32768 gives 1. An
        // empty buffer counts as silence instead of dividing by zero.
        double rms = buf.Length == 0 ? 0 : Math.Sqrt(s / buf.Length) / 32768.0;
        // Several buffers can arrive between two meter ticks. Keeping the maximum means a short
        // burst still shows.
        level = Math.Max(level, rms);
        peak = Math.Max(peak, rms);
    }

    // The one sound the onboarding owns: the bundled sample, played for about three
    // seconds so the meter has something to hear.
    async Task PlayTest()
    {
        // Re-entry is blocked while a test plays. No bundled sample means nothing happens.
        if (testing || Bundled.Sample() is not { } file) return;
        testing = true;
        Render();
        // A tap on our own playback, so the meter moves with the test sound
        var mine = new SystemAudioTap { OnlySelf = true };
        mine.Samples += Heard;
        mine.Start();
        var player = new SoundPlayer(file);
        try
        {
            player.Play();
            Log.Debug("onboarding: test sound");
            // Waits about 3 s for the clip plus a small margin before stopping.
            await Task.Delay(3_200);
        }
        catch (Exception e) { Log.Debug("onboarding: test sound failed " + e.GetType().Name); }
        finally
        {
            player.Stop();
            // Keeps the self-tap running briefly after Stop, so the last buffers of the clip still
            // reach the meter.
            await Task.Delay(300);
            mine.Stop();
            testing = false;
            // The window may have closed or moved to another step during the delays. Repaint only
            // when the first page still shows.
            if (IsLoaded && step == 0) Render();
        }
    }

    // A row of nine bars, the newest on the right, each falling off slowly
    void Meter()
    {
        // Shifts every bar one place left. The newest value is written at the right end.
        Array.Copy(levels, 1, levels, 0, levels.Length - 1);
        // A new bar is at least 70% of its neighbour, so a sound fades over several 80 ms ticks
        // instead of vanishing.
        levels[^1] = Math.Max(Loudness(level), levels[^2] * 0.7);
        level = 0;

        var bars = new StackPanel { Orientation = Orientation.Horizontal, Height = 22, VerticalAlignment = VerticalAlignment.Center };
        foreach (var v in levels)
            bars.Children.Add(new Rectangle { Width = 3, Height = 3 + v * 19,
                RadiusX = 1, RadiusY = 1, Fill = v > 0.08 ? Palette.Live : Palette.Toggle,
                Margin = new Thickness(0, 0, 3, 0), VerticalAlignment = VerticalAlignment.Bottom });
        // The bars are pictures of a signal level; say what they mean once instead
        // of marking every bar separately
        AutomationProperties.SetName(bars, Strings.L("系统声音"));
        meterHost.Content = bars;

        // 0.01 RMS is -40 dBFS, or 0.2 on the Loudness scale. Reaching it once counts as heard,
        // since peak never resets.
        bool heard = peak >= 0.01;
        // Finding the audio changes what Home asks for, but only the first time.
        if (heard && !app.Settings.HeardSystemAudio)
        {
            app.Settings.HeardSystemAudio = true;
            app.Settings.Save();
            app.SetupChanged();
        }
        // After the first paint, the text and footer are rebuilt only when heard/not-heard flips,
        // not every 80 ms.
        if (heardHost.Tag is bool was && was == heard) return;
        heardHost.Tag = heard;
        heardHost.Content = heard
            ? Ui.Row(6, Ui.Icon("M4.5,10.5 L8,14 L15.5,6", 14, Palette.Ink, stroke: 1.8), Ui.Text(Strings.L("已收到声音"), 14, Palette.Ink))
            : (UIElement)Ui.Text(Strings.L("还没听到声音"), 14, Palette.Secondary);
        // The footer's Continue turns primary once the meter has moved
        footer.Content = Footer();
    }

    /// <summary>
    /// Maps -50..0 dBFS onto 0..1. Worked values: RMS 0.01 gives (-40 + 50) / 50 = 0.2, and RMS 0.1
    /// gives 0.6. Anything below about 0.00316 (-50 dB) clamps to 0.
    /// </summary>
    static double Loudness(double rms) => rms <= 0 ? 0 : Math.Clamp((20 * Math.Log10(rms) + 50) / 50, 0, 1);

    // The sample clip, translated live
    FrameworkElement SampleStep()
    {
        var play = Ui.Button(playing ? Strings.L("正在播放…") : Strings.L("播放示例"), () => PlaySample(), Ui.Kind.Accent,
            "M6.5,4.5 L15.5,10 L6.5,15.5 Z");
        play.IsEnabled = !playing;
        play.MinWidth = 132;

        var lead1 = Disc(1);
        var lead2 = Disc(2);
        var numbers = new StackPanel { Children =
        {
            Numbered(lead1, Strings.L("播放示例"), Strings.L("一段 9 秒的英文会议"), play),
            Divider(),
            Numbered(lead2, Strings.L("看右边的纪要窗"), Strings.L("字幕和纪要一句句出来；点它不会抢走你正在用的窗口"))
        }};
        var story = StepCard(numbers);
        return Page(Strings.L("看看效果"),
            Strings.L("看字幕和纪要怎么出现。纪要窗口不会抢走焦点，也不会出现在屏幕共享里。"),
            story);
    }

    async Task PlaySample()
    {
        // Clear the right edge the window it is about to open occupies: PlaySample opens
        // the Meetings flyout at 440 px, and without this it covers the step's own text
        var work = SystemParameters.WorkArea;
        // Example: a work area from 0 to 1920 gives limit = 1480. The window's Left is then capped
        // at 1480 - 860 = 620, but never below work.Left + 8.
        double limit = work.Right - 440;
        Left = Math.Max(work.Left + 8, Math.Min(Left, limit - Width));
        playing = true; Render();
        try { await app.PlaySample(); }
        finally
        {
            // Runs even when PlaySample throws, so the button is re-enabled and the clip counts as
            // seen.
            playing = false;
            // Playing the clip once counts as having seen it
            if (!app.Settings.SampleSeen) { app.Settings.SampleSeen = true; app.Settings.Save(); app.SetupChanged(); }
            // The window may have been closed while the sample played.
            if (IsLoaded) Render();
        }
    }

    /// <summary>The virtual cable that carries the translated voice into the meeting, and
    /// which of its ends the meeting app should pick.</summary>
    FrameworkElement SpeakStep()
    {
        // Reads app.Devices, which the 2 s poll refreshes through RefreshRoute. The page therefore
        // flips to "installed" once the driver appears.
        var cables = VirtualCables.Find(app.Devices);
        var cable = cables.Count > 0;
        FrameworkElement status = cable
            ? Ui.Text(Strings.L("已装好"), 14, Palette.Success)
            : cableProgress is not { } p ? Ui.Button(Strings.L("安装"), () => InstallCable(), Ui.Kind.Primary)
            : Ui.Text(p, 13, Palette.Secondary);

        // The cable ends the meeting app should use: the microphone side for Speak, the
        // speaker side for hearing the other side translated.
        var speak = AudioRoute.Decide(app.Devices, wantVoice: false, wantSpeak: true);
        var voice = AudioRoute.Decide(app.Devices, wantVoice: true, wantSpeak: false);
        // These fallback names are used when no matching cable end is found.
        string mine = speak.MeCable?.OutputName ?? VirtualCable.OutputName;
        string theirs = voice.ThemCable?.InputName ?? VirtualCable.InputName;

        // Every row reports which meeting apps are already pointed at the route that row
        // needs: a green tick when one is, otherwise which of them still use another device.
        var apps = app.MeetingApps.Select(m => m.App).ToList();
        FrameworkElement Where(Func<MeetingAudio.App, bool> ok, Func<MeetingAudio.App, bool> seen)
        {
            var seenApps = apps.Where(seen).ToList();
            // Shows the neutral placeholder until a cable exists and at least one meeting app is
            // using a device of the relevant kind.
            if (!cable || seenApps.Count == 0)
                return Ui.Text(Strings.L("开会时这里会打勾"), 13, Palette.Secondary);
            var right = seenApps.Where(ok).Select(a => a.Name).ToList();
            if (right.Count > 0) return Tick(string.Join(", ", right));
            return Ui.Text(Strings.LF("%@ 还没选", string.Join(", ", seenApps.Select(a => a.Name))), 13, Palette.AccentText);
        }

        // An app counts as ready when any of its microphones is the cable end chosen for Speak.
        // speakerRoute below does the same for the speaker end chosen for translated listening.
        var sameRoute = (MeetingAudio.App a) => speak.MeCable is { } c && a.Mics.Any(d => d.CableKey == c.Key);
        var themRoute = (MeetingAudio.App a) => voice.ThemCable is { } c && a.Speakers.Any(d => d.CableKey == c.Key);

        var step1 = Numbered(Disc(1, cable), Strings.L("装一个虚拟麦克风"),
                Strings.L("VB-Cable，免费：下载后打开它的安装程序，点 Install Driver"),
                status, cable ? SpeakerNote() : null);
        var step2 = Numbered(Disc(2), Strings.LF("会议软件里，麦克风选 %@", mine),
                Strings.L("对方听到的是你说的话翻译后的声音。Teams、Zoom、Meet 都在“音频设置”里"),
                Where(sameRoute, a => a.Mics.Count > 0));
        var step3 = Numbered(Disc(3), Strings.LF("想听对方的译音：扬声器选 %@", theirs),
                cables.Count < 2 && app.Settings.Speak
                    ? Strings.L("两个方向都要译音需要第二条虚拟线（VB-CABLE A+B）；只有一条时说话优先，对方的话显示字幕")
                    : Strings.L("原声只经过Retalk，你听到的是翻译后的声音；不选就照常听原声、看字幕"),
                Where(themRoute, a => a.Speakers.Count > 0));

        // Three numbered lines, in the same dialect as the steps around it: a disc, a
        // heading, what to do, and the control on the right.
        var card = StepCard(new StackPanel { Children =
        {
            step1, Divider(), step2, Divider(), step3
        }});
        return Page(Strings.L("要让对方听懂你说的话吗？"),
            Strings.L("你说的话翻译后从虚拟麦克风进会议。不需要可以跳过。"), card);
    }

    /// <summary>Where the computer's own sound plays once the cable is in: the real speaker,
    /// or, when the default speaker is the cable, the strip that moves it back.</summary>
    FrameworkElement? SpeakerNote()
    {
        if (!Endpoints.SpeakerIsCable())
        {
            var real = Endpoints.Default(Endpoints.Flow.Render);
            return real is null
                ? null
                : Ui.Text(Strings.LF("电脑声音照常从 %@ 播放", real.Name), 13, Palette.Secondary, null, true);
        }
        return CableInstaller.SpeakerStrip(this, Render);
    }


    async Task InstallCable()
    {
        cableProgress = Strings.L("正在下载…");
        Render();
        // Progress can be reported off the UI thread, so each update is marshalled back through
        // the dispatcher before repainting.
        var r = await CableInstaller.Install(p => Dispatcher.BeginInvoke(() => { cableProgress = p; Render(); }));
        // The progress text is cleared on every outcome, so the Install button (or the installed
        // label) returns.
        cableProgress = null;
        Render();
        // Done needs no message. The page will show the cable once the poll finds it.
        if (r != CableInstaller.Result.Installed)
            Dialogs.Tell(this, Strings.L("虚拟麦克风没装上"), r switch
            {
                CableInstaller.Result.DownloadFailed => Strings.L("下载失败，检查网络后再试。"),
                CableInstaller.Result.BadPackage => Strings.L("下载到的安装包和预期的不一样，为了安全没有安装。"),
                CableInstaller.Result.Declined => Strings.L("需要你在 Windows 的提示里点“是”才能安装。"),
                _ => Strings.L("安装没有完成，可以重启电脑后再试。")
            });
    }

    /// <summary>A short sentence on the left with the button it is about on the right,
    /// at the same height.</summary>
    static FrameworkElement Beside(FrameworkElement text, FrameworkElement button)
    {
        var row = new DockPanel();
        DockPanel.SetDock(button, Dock.Right);
        button.Margin = new Thickness(12, 0, 0, 0);
        button.VerticalAlignment = VerticalAlignment.Center;
        text.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(button);
        row.Children.Add(text);
        return row;
    }

    // The last page: where the tray icon lives, and the shortcuts.
    FrameworkElement DoneStep()
    {
        // On means Pelvanex is already there when the meeting app opens.
        var autoStartRow = Ui.Check(Strings.L("开机时启动Retalk"), autoStart, v => autoStart = v);
        autoStartRow.Margin = new Thickness(0, 28, 0, 0);

        // Drag the icon out of the Windows 11 drawer: notification-area management is per
        // user on Windows 11, so inserting it from the installer cannot be made to stick.
        static FrameworkElement Key(string what, string keys) =>
            Gap(Ui.Spread(Ui.Text(what, 14, Palette.Ink), Ui.Keycap(keys)), 14);
        var taskbarSettings = Ui.Button(Strings.L("打开任务栏设置"), () =>
        {
            // Opening the settings page is best effort. A failure to launch leaves the window as
            // it was.
            try { Process.Start(new ProcessStartInfo(@"ms-settings:taskbar") { UseShellExecute = true }); }
            catch { }
        });
        taskbarSettings.MinWidth = 0;
        var tray = StepCard(new StackPanel
        {
            Children =
            {
                TrayPicture(),
                Gap(Beside(Ui.Text(Strings.L("拖不动？在任务栏设置里打开“Pelvanex”"), 13, Palette.Body, null, true),
                    taskbarSettings), 16)
            }
        }, new Thickness(22, 20, 22, 20));
        // Two cards: the tray picture, and the shortcuts with the start-up choice
        var hotkeys = StepCard(new StackPanel { Children =
        {
            Ui.Text(Strings.L("在哪儿都能用"), 16, Palette.Ink, FontWeights.Bold, true),
            // Keyboard shortcuts are fixed control syntax: the written spellings stay as
            // they are in every language
            Key(Strings.L("开始 / 结束听"), "Ctrl+Alt+L".Replace('+', ' ')),
            Key(Strings.L("按住说话"), PushToTalk.Label),
            autoStartRow
        }});
        return Page(Strings.L("好了，Retalk住在任务栏右下角"),
            Strings.L("Windows 会先把新图标收进 ^ 里。拖出来放在时钟旁边，开会时一眼就能看到。"),
            Columns(tray, hotkeys, sideWidth: 260));
    }

    static FrameworkElement TrayPicture()
    {
        // Fixed drawing size. The taskbar at top 110 with height 40 ends exactly at h = 150.
        const double w = 412, h = 150;
        FrameworkElement Plain() => new Border { Width = 32, Height = 32, Child = new Border
            { Width = 14, Height = 14, CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(Color.FromRgb(174, 179, 191)) } };
        FrameworkElement Gap(FrameworkElement e) { e.Margin = new Thickness(8, 0, 0, 0); return e; }

        var canvas = new Canvas { Height = h, ClipToBounds = true };
        canvas.Children.Add(new Border { Width = w, Height = h, CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Color.FromRgb(225, 228, 234)) });
        var taskbar = new Border { Width = w, Height = 40, CornerRadius = new CornerRadius(0, 0, 12, 12),
            Background = new SolidColorBrush(Color.FromRgb(238, 240, 243)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(211, 215, 222)), BorderThickness = new Thickness(0, 1, 0, 0) };
        Canvas.SetTop(taskbar, 110);
        canvas.Children.Add(taskbar);

        // The native tray squircle with the Pelvanex logo in it, highlighted with a ring
        var drawer = new Border { CornerRadius = new CornerRadius(12), Background = Brushes.White,
            Padding = new Thickness(10, 8, 10, 8), Child =
            new StackPanel { Orientation = Orientation.Horizontal, Children =
                { Plain(), Gap(Well(true, true)), Gap(Plain()) } } };
        Canvas.SetLeft(drawer, 176); Canvas.SetTop(drawer, 48);
        canvas.Children.Add(drawer);

        var chevron = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(6),
            Background = Brushes.White, Child = Ui.Icon("M6,12 L10,8 L14,12", 12, Palette.Body, stroke: 1.6) };
        Canvas.SetLeft(chevron, 292); Canvas.SetTop(chevron, 116);
        canvas.Children.Add(chevron);

        var tray = Well(true, true);
        Canvas.SetLeft(tray, 326); Canvas.SetTop(tray, 114);
        canvas.Children.Add(tray);

        var clock = Ui.Text("14:30", 13, Palette.Ink);
        Canvas.SetLeft(clock, 368); Canvas.SetTop(clock, 121);
        canvas.Children.Add(clock);

        // The drag, dashed so it reads as a gesture rather than a state
        var arrow = new Path
        {
            Data = Geometry.Parse("M272,72 C312,64 340,70 352,98 M345,92 L352,100 L358,91"),
            Stroke = Palette.Live, StrokeThickness = 1.6, StrokeDashArray = [3, 2.5],
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round
        };
        canvas.Children.Add(arrow);
        // Scaled down uniformly when the column is narrower than the picture
        var artwork = new Border { CornerRadius = new CornerRadius(12), ClipToBounds = true };
        // DownOnly shrinks the picture to fit a narrow column but never enlarges it past 412×150.
        artwork.Child = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
            Child = new Grid { Width = w, Height = h, Children = { canvas } } };
        return artwork;
    }

    internal static FrameworkElement Well(bool ours, bool ring) => new Border
    {
        Width = 32, Height = 32, CornerRadius = new CornerRadius(7), Background = Brushes.White,
        BorderBrush = ring ? Palette.Live : Brushes.Transparent, BorderThickness = new Thickness(ring ? 1.5 : 0),
        Child = ours ? AppIcon.Small(22.0) : new Border { Width = 14, Height = 14,
            CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(Color.FromRgb(174, 179, 191)) }
    };

    void StopTap()
    {
        // Stopping the timer before the tap means no tick reads a tap that is going away. Setting
        // tap to null lets AudioStep create a new one later.
        meter.Stop();
        tap?.Stop();
        tap = null;
    }
}
