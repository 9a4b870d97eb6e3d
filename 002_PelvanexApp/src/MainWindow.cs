using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Pelvanex;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Pelvanex.App;

// The meetings window: the list of meetings on the left, the one picked
// beside it, and the small live pill floating above both.
internal sealed class MainWindow : Window
{
    private readonly Controller app;
    private readonly TextBox search = new();
    private readonly StackPanel list = new();
    private readonly ContentControl detail = new();
    private readonly ContentControl pill = new()
    {
        VerticalAlignment = VerticalAlignment.Top,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 8, 0, 0),
    };
    private readonly ColumnDefinition listColumn;
    private string? selected;
    private string tab = "notes";
    private double? jumpTo;                      // seconds, from a note's time
    private string? shownKey;                    // what detail currently shows
    private bool refreshQueued;
    private readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromMilliseconds(120) };
    private readonly double[] levels = new double[8];
    private FrameworkElement? left;
    private string? pillKey;
    private readonly List<Rectangle> bars = new();
    private TextBlock? clock;

    public MainWindow(Controller app, string? select = null)
    {
        this.app = app;
        selected = select;
        Title = Strings.L("会议记录") + " · " + Strings.L("Pelvanex");
        Width = 1180;
        // Without this the window is as tall as the screen and the capsule
        // below the titlebar runs off its bottom edge.
        Height = Math.Min(780, SystemParameters.WorkArea.Height - 24);
        MinWidth = 860;
        MinHeight = 520;
        Background = Palette.Surface;
        FontFamily = Palette.Font;
        Icon = AppIcon.Image;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var grid = new Grid();
        listColumn = new ColumnDefinition { Width = new GridLength(260) };
        grid.ColumnDefinitions.Add(listColumn);
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var placeholder = Ui.Text(Strings.L("搜索标题、纪要和原话"), 13, Palette.Secondary);
        placeholder.IsHitTestVisible = false;
        placeholder.Margin = new Thickness(31, 0, 0, 0);   // magnifier + gap
        placeholder.VerticalAlignment = VerticalAlignment.Center;

        var glass = Ui.Icon("M14.5,9 A5.5,5.5 0 1 1 3.5,9 A5.5,5.5 0 1 1 14.5,9 Z M13,13 L17,17", 16,
            Palette.Secondary);
        glass.HorizontalAlignment = HorizontalAlignment.Left;
        glass.Margin = new Thickness(10, 0, 0, 0);
        glass.IsHitTestVisible = false;
        AutomationProperties.SetName(search, Strings.L("搜索标题、纪要和原话"));
        search.TextChanged += (_, _) =>
        {
            // Both the placeholder and the Ctrl F keycap hide while the field has text.
            placeholder.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            searchMoved = true;
            Fill();
        };
        Ui.StyleField(search);
        search.Margin = new Thickness(22, 0, 0, 0);      // past the magnifier
        placeholder.Margin = new Thickness(22, 0, 0, 0);
        glass.Margin = new Thickness(0);                 // the field's own padding lines it up with the field
        var ctrlF = Ui.Keycap("Ctrl F");
        ctrlF.HorizontalAlignment = HorizontalAlignment.Right;
        ctrlF.IsHitTestVisible = false;
        search.Margin = new Thickness(22, 0, 52, 0);

        var searchContent = new Grid();
        searchContent.Children.Add(glass);
        searchContent.Children.Add(search);
        searchContent.Children.Add(placeholder);
        searchContent.Children.Add(ctrlF);
        search.TextChanged += (_, _) => ctrlF.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var searchBox = Ui.FieldFrame(searchContent, search);
        searchBox.Background = Palette.Selected;   // the same fill as the row picked from it
        searchBox.BorderThickness = new Thickness(0);
        searchBox.Height = 36;
        searchBox.Padding = new Thickness(12, 0, 6, 0);
        searchBox.Margin = new Thickness(10, 6, 10, 8);
        // The search field sits in the titlebar's area, so it has to take clicks.
        WindowChrome.SetIsHitTestVisibleInChrome(searchBox, true);
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                search.Focus();
                search.SelectAll();
                e.Handled = true;
            }                     // Esc clears the search
            else if (e.Key == Key.Escape && search.IsKeyboardFocused)
            {
                search.Text = "";
                e.Handled = true;
            }                     // Enter / Shift+Enter step through the matches
            else if (e.Key == Key.Enter && search.IsKeyboardFocused)
            {
                // Shift+Enter steps backward through the matches; Enter alone steps forward.
                Step(Keyboard.Modifiers == ModifierKeys.Shift ? -1 : 1);
                e.Handled = true;
            }
        };
        // One bar under the search field: where the find is among this
        // meeting's matches, and arrows to step between them.
        matchText.VerticalAlignment = VerticalAlignment.Center;
        matchText.Typography.NumeralAlignment = FontNumeralAlignment.Tabular;   // so the count doesn't shift as it changes
        var up = Ui.IconButton("M6,12 L10,8 L14,12", Strings.L("上一个"), () => Step(-1), Palette.Secondary, 26, 14);
        var down = Ui.IconButton("M6,8 L10,12 L14,8", Strings.L("下一个"), () => Step(1), Palette.Secondary, 26, 14);
        up.Focusable = false;
        down.Focusable = false;
        var arrows = Ui.Row(0, up, down);
        DockPanel.SetDock(arrows, Dock.Right);
        matchBar.Children.Add(arrows);
        matchBar.Children.Add(matchText);
        matchBar.Margin = new Thickness(22, -4, 14, 6);
        matchBar.Visibility = Visibility.Collapsed;
        DockPanel.SetDock(matchBar, Dock.Top);

        var brand = AppIcon.Small(20);
        brand.HorizontalAlignment = HorizontalAlignment.Left;
        brand.Margin = new Thickness(18, 14, 0, 6);
        var leftPanel = new DockPanel { Background = Palette.Mica };
        left = leftPanel;
        DockPanel.SetDock(brand, Dock.Top);
        DockPanel.SetDock(searchBox, Dock.Top);
        leftPanel.Children.Add(brand);
        leftPanel.Children.Add(searchBox);
        leftPanel.Children.Add(matchBar);
        leftPanel.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(10, 0, 10, 12) });
        grid.Children.Add(leftPanel);

        var rightPanel = new Border { Background = Palette.Surface, Child = detail };
        Grid.SetColumn(rightPanel, 1);
        grid.Children.Add(rightPanel);
        // The pill sits in the titlebar's area too.
        WindowChrome.SetIsHitTestVisibleInChrome(pill, true);
        Grid.SetColumnSpan(pill, 2);
        grid.Children.Add(pill);
        Content = Ui.Frameless(this, grid, true, 44);

        // The tick stops once listening ends. It paints one more time so the pill switches back to
        // idle.
        tick.Tick += (_, _) => { if (app.Live.Listening) Pill(); else { tick.Stop(); Pill(); } };
        // Closing releases the media file and stops the pill timer.
        Closed += (_, _) => { tick.Stop(); ClosePlayer(); };
        playTick.Tick += (_, _) => UpdatePlayer();
        barTick.Tick += (_, _) => Bounce();
        Refresh();
    }

    public void Select(string id, string page = "notes")
    {
        selected = id;
        tab = page;
        shownKey = null;
        Fill();
    }

    public void Refresh()
    {
        // Multiple Refresh calls before the dispatcher runs collapse into a single Fill.
        if (refreshQueued) return;
        refreshQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            // The flag is cleared before Fill, so a Refresh raised during Fill queues another pass
            // instead of being lost.
            refreshQueued = false;
            Fill();
        });
    }

    private static bool Matches(Session s, string q)
    {
        if (q.Length == 0) return true;
        // An empty query matches everything. The title and summary are checked first, since they
        // are cheap, before the transcript lines.
        if (SessionStore.DisplayTitle(s).Contains(q, StringComparison.OrdinalIgnoreCase)
            || (s.Notes?.Summary.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)) return true;
        var terms = TranscriptSearch.Terms(q, s.Notes?.Terms);
        return s.Lines.Any(l => TranscriptSearch.Matches(l, terms));
    }

    /// The shown session's search terms, names known, or none.
    private List<string> SearchTerms(Session? s)
        => s is null ? [] : TranscriptSearch.Terms(search.Text, s.Notes?.Terms);

    private List<string> Found(Session? s)
        => s is null ? [] : TranscriptSearch.Matches(s.Lines, SearchTerms(s));

    /// Which match the bar is on, clamped to what's there: a match goes away
    /// when its line is renamed or its meeting is, and an index that runs off
    /// the end would say "4 of 3".
    private string? CurrentMatch(Session? s)
    {
        var found = Found(s);
        // The index is clamped here rather than stored clamped. Example: index 3 with 2 matches
        // gives match 1, the last one.
        return found.Count > 0 ? found[Math.Min(matchIndex, found.Count - 1)] : null;
    }

    private Session? Shown => selected is null ? null : app.Store.Get(selected);

    /// A new find goes to its first match, on the Transcript tab, where the
    /// matches are.
    private void ShowMatches()
    {
        searchMoved = false;
        matchIndex = 0;
        if (Found(Shown).Count > 0) tab = "transcript";
    }

    /// Enter and Shift+Enter in the search field: step between a find's
    /// occurrences, wrapping at the ends and opening the tab they're on.
    private void Step(int d)
    {
        var n = Found(Shown).Count;
        if (n == 0) return;
        // `matchIndex` is clamped rather than reset: stepping from the second
        // of two is a step, not the start of a find.
        matchIndex = (Math.Min(matchIndex, n - 1) + d + n) % n;
        centredFound = null;      // stepping onto the same match still means bring it into view
        tab = "transcript";
        UpdateMatchBar();
        ShowDetail();
    }

    /// Where the find is among this meeting's matches; hidden when there are
    /// none.
    private void UpdateMatchBar()
    {
        // A blank search never shows the bar, even if the terms still match something.
        var n = search.Text.Trim().Length == 0 ? 0 : Found(Shown).Count;
        matchBar.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (n > 0) matchText.Text = Strings.LF("本场 %lld / %lld", Math.Min(matchIndex, n - 1) + 1, n);
    }

    /// Drives the search from outside, for testing: typing and keystrokes
    /// don't fire through the accessibility API. `step` jumps ±1.
    public JsonObject DebugSearch(string? text, int step)
    {
        if (text is not null) search.Text = text;
        else Step(step);
        // The search text is trimmed here just as Fill trims it, so the count matches the list
        // shown.
        var hits = app.Store.All().Count(s => Matches(s, search.Text.Trim()));
        var found = Found(Shown);
        var at = CurrentMatch(Shown);
        Log.Debug($"main search: {hits} meetings, shown {selected ?? "-"} tab={tab} matches={found.Count} at={at ?? "-"}");
        return new JsonObject
        {
            ["meetings"] = hits,
            ["shown"] = selected,
            ["tab"] = tab,
            ["matches"] = found.Count,
            ["index"] = found.Count == 0 ? 0 : Math.Min(matchIndex, found.Count - 1) + 1,
            ["at"] = at,
        };
    }

    // ---- The list -------------------------------------------------------

    private void Fill()
    {
        Pill();
        var all = app.Store.All();
        // Without any meeting there is nothing to choose, so the list column
        // stays out of the way until the first one exists.
        listColumn.Width = new GridLength(all.Count == 0 ? 0 : 260);
        if (left is not null) left.Visibility = all.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        var q = search.Text.Trim();
        var shown = all.Where(s => Matches(s, q)).ToList();
        list.Children.Clear();

        string? lastGroup = null;
        foreach (var s in shown)
        {
            var group = Records.Group(s);
            if (group != lastGroup)
            {
                lastGroup = group;
                var header = Ui.Text(group, 12, Palette.Secondary);
                // The first header gets a smaller top gap than the headers that follow.
                header.Margin = new Thickness(12, list.Children.Count == 0 ? 8 : 18, 0, 6);
                list.Children.Add(header);
            }
            list.Children.Add(Item(s));
        }

        if (all.Count == 0)
        {
            selected = null;
            shownKey = null;
            detail.Content = Welcome();
            UpdateMatchBar();   // hides the find bar
            return;
        }
        if (shown.Count == 0)
        {
            shownKey = null;
            detail.Content = Empty(Strings.L("没有找到"), "");
            matchBar.Visibility = Visibility.Collapsed;
            return;
        }
        // This runs after the list is built, so shown[0] is the first row on screen.
        if (selected is null || shown.All(s => s.Id != selected))
        {
            selected = shown[0].Id;
            // A search that leaves out the shown meeting moves to the first one
            // it found, and to its matches.
            if (q.Length > 0) searchMoved = true;
        }
        if (searchMoved) ShowMatches();
        UpdateMatchBar();
        foreach (var b in list.Children.OfType<Button>()) Paint(b);
        // An unchanged page key skips the rebuild, keeping scroll and hover intact.
        if (PageKey() == shownKey) return;
        ShowDetail();
    }

    private Button Item(Session s)
    {
        var active = app.Live.Listening && app.Live.SessionId == s.Id;
        var row = new Button
        {
            // Tag, not the click handler: the row needs fixing up whenever
            // anything else repaints the list, and a lambda can't be found again.
            Tag = s.Id,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(12, 11, 12, 11),
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(0, 0, 0, 2),
            Background = Brushes.Transparent,
            Content = active ? Ui.Row(8, Ui.LiveDot(6), Ui.Text(SessionStore.DisplayTitle(s), 14, Palette.Ink)) : Ui.Text(SessionStore.DisplayTitle(s), 14, Palette.Ink),
            // When, how long and where, on hover.
            ToolTip = Records.Meta(s, app),
            Template = RowTemplate(),
        };
        row.Click += (_, _) =>
        {
            selected = s.Id;
            // A row is a meeting, not one of its tabs, so it opens with Notes.
            tab = "notes";
            // Picking a row during a search resets the match index and, if there are matches,
            // switches to the transcript tab.
            if (search.Text.Trim().Length > 0) ShowMatches();   // the bar counts this page, so it must move with it
            UpdateMatchBar();
            foreach (var b in list.Children.OfType<Button>()) Paint(b);
            ShowDetail();
        };
        AutomationProperties.SetName(row, SessionStore.DisplayTitle(s));
        return row;
    }

    private void Paint(Button b)
    {
        // Rows are matched to the selection by the session id in Tag.
        var on = (string?)b.Tag == selected;
        b.Background = on ? Palette.Surface : Brushes.Transparent;
        // Bold marks the meeting being shown, together with its fill.
        var label = b.Content as TextBlock ?? (b.Content as Panel)?.Children.OfType<TextBlock>().FirstOrDefault();
        if (label is not null) label.FontWeight = on ? FontWeights.Bold : FontWeights.Normal;
    }

    /// The background is drawn by the template rather than set on Background,
    /// so it can fill the whole row (not just the text's own box) and so it can
    /// change on hover without the click handler having to know about it.
    private static ControlTemplate RowTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border), "bg");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
        {
            RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
        });
        border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding")
        {
            RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
        });
        border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        template.VisualTree = border;
        // Hover fills the row only when it isn't the one being shown.
        var hover = new MultiTrigger();
        hover.Conditions.Add(new System.Windows.Condition(UIElement.IsMouseOverProperty, true));
        // The hover trigger only fires while Background is Transparent, so the selected row's fill
        // isn't overridden on hover.
        hover.Conditions.Add(new System.Windows.Condition(Control.BackgroundProperty, Brushes.Transparent));
        hover.Setters.Add(new Setter(Border.BackgroundProperty, Palette.Selected, "bg"));
        template.Triggers.Add(hover);
        return template;
    }

    private FrameworkElement Welcome()
    {
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 480, Margin = new Thickness(24, 40, 24, 60) };
        var mark = AppIcon.Small(72);
        mark.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = System.Windows.Media.Color.FromRgb(0xe8, 0x55, 0x2b),
            Opacity = 0.25,
            BlurRadius = 26,
            ShadowDepth = 8,
            Direction = 270,
        };
        stack.Children.Add(mark);

        var left = app.SetupLeft;
        var heading = Ui.Text(left > 0 ? Strings.LF("还差 %@ 步就能用", left) : Strings.L("还没有会议"), 26, Palette.Ink, FontWeights.Bold);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        heading.Margin = new Thickness(0, 26, 0, 8);
        stack.Children.Add(heading);
        var intro = Ui.Text(left > 0
                ? Strings.L("Retalk把电脑里放出来的会议声音变成字幕和纪要。")
                : Strings.L("打开会议或视频，开始听后，每一场都会存在这里。"),
            15, Palette.Secondary, null, true);
        intro.TextAlignment = TextAlignment.Center;
        stack.Children.Add(intro);
        if (left > 0)
        {
            stack.Children.Add(Checklist());
            return stack;
        }

        var hotkey = Ui.Text("Ctrl+Alt+L".Replace('+', ' '), 12, Palette.NightText);
        // A keycap outline, tight around the shortcut.
        var keycap = new Border
        {
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(85, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 0, 6, 1),
            Child = hotkey,
        };
        var start = Capsule(
            Ui.Row(10, Ui.Dot(Palette.Live, 9), Ui.Text(Strings.L("开始听"), 15, Brushes.White, Palette.Strong), keycap),
            Palette.Ink, null, 44, new Thickness(22, 0, 22, 0), () => app.ToggleListening(), Strings.L("开始听"));
        start.HorizontalAlignment = HorizontalAlignment.Center;
        start.Margin = new Thickness(0, 30, 0, 0);
        stack.Children.Add(start);

        var sample = Ui.LinkText(Strings.L("先听一段示例"), () => app.PlaySample(), 13);
        sample.Foreground = Palette.Secondary;
        sample.HorizontalAlignment = HorizontalAlignment.Center;
        sample.Margin = new Thickness(0, 16, 0, 0);
        stack.Children.Add(sample);

        return stack;
    }

    /// The set-up steps still to go, with the next one's button beside it.
    private FrameworkElement Checklist()
    {
        static FrameworkElement Centered(FrameworkElement x)
        {
            x.HorizontalAlignment = HorizontalAlignment.Center;
            x.VerticalAlignment = VerticalAlignment.Center;
            return x;
        }

        var (signedIn, heard, tried) = app.SetupDone;
        // The current step is the first unfinished one, in the order heard, tried, signed in. 3
        // means only the optional step remains.
        var current = !heard ? 0 : !tried ? 1 : !signedIn ? 2 : 3;
        var steps = new (string Title, string Hint, bool Done)[]
        {
            (Strings.L("听一下电脑里的声音"), Strings.L("放一段测试声音，看音量条动起来"), heard),
            (Strings.L("看看效果"), Strings.L("一段 9 秒的英文会议，字幕和纪要一句句出来"), tried),
            (Strings.L("登录 Pelvanex"), signedIn ? app.Relay.CurrentAccount?.Email ?? Strings.L("已登录") : Strings.L("翻译按分钟计费，登录后开始"), signedIn),
            (Strings.L("翻译我说的话"), Strings.L("对方听到翻译后的声音，需要 VB-Cable"), false),
        };
        var list = new StackPanel();
        for (var i = 0; i < steps.Length; i++)
        {
            var (title, hint, done) = steps[i];
            var now = i == current;
            // This is a per-iteration copy, so each button's lambda captures its own step index.
            var step = i;
            var badge = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0),
                Background = done ? Palette.Ink : now ? Palette.Live : Palette.Surface,
                BorderBrush = done ? Palette.Ink : now ? Palette.Live : Palette.Line,
                BorderThickness = new Thickness(1),
                Child = done
                    ? Ui.Icon("M4.5,10.5 L8,14 L15.5,6", 13, Brushes.White, false, 2)
                    : Centered(Ui.Text((i + 1).ToString(), 12, now ? Brushes.White : Palette.Body, FontWeights.Bold)),
            };
            var head = Ui.Row(8, Ui.Text(title, 14, done ? Palette.Secondary : Palette.Ink, done ? FontWeights.Normal : Palette.Strong));
            if (i == 3) head.Children.Add(Ui.Badge(Strings.L("可选"), Palette.Surface, Palette.Secondary));
            var text = Ui.Stack(1, head, Ui.Helper(hint));
            // The current step gets the primary button. The optional fourth step gets a button
            // only once the others are done.
            FrameworkElement? action = now
                ? Ui.Button(Strings.L("继续设置"), () => app.ShowOnboarding(step), Ui.Kind.Primary)
                : i == 3 && current == 3 ? Ui.Button(Strings.L("去设置"), () => app.ShowOnboarding(3)) : null;

            var row = new DockPanel { Margin = new Thickness(0, 14, 0, 14) };
            DockPanel.SetDock(badge, Dock.Left);
            row.Children.Add(badge);
            if (action is not null)
            {
                action.Margin = new Thickness(12, 0, 0, 0);
                DockPanel.SetDock(action, Dock.Right);
                row.Children.Add(action);
            }
            row.Children.Add(text);
            list.Children.Add(new Border { BorderBrush = Palette.Line, BorderThickness = new Thickness(0, i == 0 ? 0 : 1, 0, 0), Child = row });
        }
        return new Border
        {
            Background = Palette.Page,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(18, 2, 18, 2),
            Margin = new Thickness(0, 28, 0, 0),
            MinWidth = 440,
            Child = list,
        };
    }

    // ---- Detail ---------------------------------------------------------

    private void Pill()
    {
        var live = app.Live;
        var ending = live.Listening && live.SessionId is { } id ? app.Store.Get(id) : null;
        var left = app.SetupLeft;
        // The key captures everything the pill's layout depends on. The pill is rebuilt only when
        // the key changes, so the 120 ms tick does not recreate controls; it only resizes the
        // bars.
        var key = ending is null
            ? left > 0 ? $"setup|{left}" : $"idle|{app.AutoEnded}"
            : app.Ending is { } pending ? $"ending|{app.EndingTitle(pending)}|{Controller.EndingLeft(pending)}" : "live";

        if (ending is not null)
        {
            if (!tick.IsEnabled) tick.Start();
            // This shifts the history left by one, so the newest level always sits in the last
            // slot and the bars scroll from right to left.
            Array.Copy(levels, 1, levels, 0, levels.Length - 1);
            // Decibels mapped onto 0–1, with silence as zero rather than the
            // log of it; a bar falls back slowly rather than at once.
            levels[^1] = Math.Max(
                live.Level <= 0 ? 0 : Math.Clamp((20 * Math.Log10(live.Level) + 50) / 50, 0, 1),
                levels[^2] * 0.7);
        }

        // The pill only changes when it's idle/live, so build the content once
        // and let the tick repaint the bar heights in place below.
        if (key != pillKey)
        {
            pillKey = key;
            pill.Content = ending is not null ? LivePill() : IdlePill(left);
        }
        for (var i = 0; i < bars.Count && i < levels.Length; i++)
            bars[i].Height = 3 + levels[i] * 12;   // never below 3, so silence still shows
        if (clock is not null && ending is not null) clock.Text = Languages.Clock((DateTimeOffset.Now - ending.StartedAt).TotalSeconds);
    }

    private FrameworkElement IdlePill(int left)
    {
        bars.Clear();
        clock = null;
        var divider = new Border { Width = 1, Height = 14, Background = Palette.Line, VerticalAlignment = VerticalAlignment.Center };
        return Capsule(
            left > 0
                ? Ui.Row(9, AppIcon.Small(22),
                    Ui.Text(Strings.L("Pelvanex"), 13, Palette.Ink, FontWeights.Heavy), divider,
                    Ui.Text(Strings.LF("还差 %@ 步", left), 13, Palette.AccentText, Palette.Strong),
                    Ui.Text(Strings.L("继续设置"), 11, Palette.Secondary))
                : Ui.Row(9, AppIcon.Small(22),
                    Ui.Text(Strings.L("Pelvanex"), 13, Palette.Ink, FontWeights.Heavy), divider,
                    Ui.Text(app.AutoEnded ? Strings.L("会议已自动结束") : Strings.L("开始听"), 13, Palette.Ink, Palette.Strong),
                    Ui.Text("Ctrl+Alt+L".Replace('+', ' '), 11, Palette.Secondary)),
            Palette.Surface, Palette.Line, 32, new Thickness(5, 0, 12, 0),
            left > 0
                ? new Action(() => { if (app.Settings.Onboarded) app.ShowAccountSettings(); else app.ShowOnboarding(null); })
                : new Action(() => app.ToggleListening()),
            left > 0 ? Strings.L("继续设置") : Strings.L("开始听"));
    }

    private FrameworkElement LivePill()
    {
        bars.Clear();
        var dot = AppIcon.Small(22);
        FrameworkElement left;
        if (app.Ending is { } ending)
        {
            clock = null;
            left = Ui.Row(10, dot,
                Ui.Text(app.EndingTitle(ending), 13, Brushes.White, Palette.Strong),
                Ui.Text(Strings.LF("%lld 秒后结束", Controller.EndingLeft(ending)), 13, new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xf4, 0xa5, 0x8c))));
        }
        else
        {
            var wave = new StackPanel { Orientation = Orientation.Horizontal, Height = 15, VerticalAlignment = VerticalAlignment.Center };
            for (var i = 0; i < levels.Length; i++)
            {
                var b = new Rectangle { Width = 3, Height = 3, RadiusX = 1, RadiusY = 1, Margin = new Thickness(0, 0, 2, 0), VerticalAlignment = VerticalAlignment.Bottom, Fill = Palette.Live };
                bars.Add(b);
                wave.Children.Add(b);
            }
            clock = Ui.Text("00:00", 13, Brushes.White);
            left = Ui.Row(10, dot, Ui.Text(Strings.L("正在听"), 13, Brushes.White, Palette.Strong), wave, clock);
        }

        var open = Capsule(left, Brushes.Transparent, null, 32, new Thickness(0), app.ShowNotes, Strings.L("显示纪要"));
        var stop = app.Ending is not null
            ? Capsule(Ui.Text(Strings.L("继续记录"), 12, Palette.Ink, Palette.Strong), Brushes.White, null, 24,
                new Thickness(12, 0, 12, 0), app.KeepRecording, Strings.L("继续记录"))
            : Capsule(Ui.Text(Strings.L("结束"), 12, Brushes.White, Palette.Strong),
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2f, 0x32, 0x3a)),
                null, 24, new Thickness(12, 0, 12, 0), app.RequestStop, Strings.L("结束会议"));
        stop.Margin = new Thickness(10, 0, 0, 0);

        return new Border
        {
            Background = Palette.Ink,
            CornerRadius = new CornerRadius(16),
            Height = 32,
            Padding = new Thickness(5, 0, 4, 0),
            Child = Ui.Row(0, open, stop),
        };
    }

    /// A pill-shaped button, rounded to half its height.
    private static Button Capsule(UIElement content, System.Windows.Media.Brush background,
        System.Windows.Media.Brush? border, double height, Thickness padding,
        Action click, string name)
    {
        var b = new Button
        {
            Content = content,
            Height = height,
            Padding = padding,
            Background = background,
            BorderBrush = border ?? Brushes.Transparent,
            BorderThickness = new Thickness(border is null ? 0 : 1),
            Cursor = System.Windows.Input.Cursors.Hand,
            Focusable = false,   // pills show no focus ring
            Template = new ControlTemplate(typeof(Button)),
        };
        var t = new FrameworkElementFactory(typeof(Border), "bg");
        t.SetValue(Border.CornerRadiusProperty, new CornerRadius(height / 2));
        foreach (var (p, name_) in new[] { (Border.BackgroundProperty, "Background"), (Border.BorderBrushProperty, "BorderBrush"), (Border.BorderThicknessProperty, "BorderThickness"), (Border.PaddingProperty, "Padding") })
            t.SetBinding(p, new System.Windows.Data.Binding(name_) { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var inner = new FrameworkElementFactory(typeof(ContentPresenter));
        inner.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        t.AppendChild(inner);
        b.Template.VisualTree = t;
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.9));
        b.Template.Triggers.Add(hover);
        b.Click += (_, _) => click();
        AutomationProperties.SetName(b, name);
        return b;
    }

    private static FrameworkElement Empty(string title, string hint)
    {
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var heading = Ui.Text(title, 16, Palette.Ink, null, true);
        heading.TextAlignment = TextAlignment.Center;
        stack.Children.Add(heading);
        if (hint.Length > 0)
        {
            var note = Ui.Text(hint, 13, Palette.Secondary, null, true);
            note.TextAlignment = TextAlignment.Center;
            note.Margin = new Thickness(0, 6, 0, 0);
            stack.Children.Add(note);
        }
        return stack;
    }

    private string? PageKey()
    {
        if (selected is null) return null;
        var s = app.Store.Get(selected);
        if (s is null) return null;
        var done = s.Lines.Sum(l => l.Dst?.Length ?? 0);
        // This key captures everything the detail page shows. Fill skips ShowDetail when the key
        // is unchanged. Anything new that the page renders must be added here, or the page will go
        // stale.
        return $"{selected}|{tab}|{SessionStore.DisplayTitle(s)}|{s.Lines.Count}|{s.Notes?.Covered}|{s.Notes?.Final}|{app.Live.Listening}|{app.Notes.GeneratingId == selected}|{s.HasAudio}|{Recording.Playable(s)}|{app.Settings.RecordAudio}|{done}|{search.Text.Trim()}|{matchIndex}|{FolderExportUi.Key(app, selected)}";
    }

    private void ShowDetail()
    {
        shownKey = PageKey();
        if (selected is null || app.Store.Get(selected) is not { } s)
        {
            detail.Content = Empty(Strings.L("还没有会议记录"), "");
            return;
        }
        var active = app.Live.Listening && app.Live.SessionId == s.Id;
        // The same meeting on the same tab is the same page: a redraw of it
        // (a search keystroke, a new line) comes back where the reader was.
        var pageKey = s.Id + "|" + tab;
        // The old offset is reused only for the same meeting on the same tab. A different page
        // starts at the top.
        double? keepOffset = pageScroll is not null && pageScrollKey == pageKey ? pageScroll.VerticalOffset : null;
        redrawing = keepOffset.HasValue;
        var top = new StackPanel();

        // The first line that has a language decides the pair shown. Lines with no language are
        // skipped.
        var source = s.Lines.Select(l => l.SrcLang).FirstOrDefault(x => x is not null);
        var target = s.Lines.Select(l => l.DstLang).FirstOrDefault(x => x is not null);
        // What the recording is, under the title: when, how long, and which
        // languages went in and came out.
        var when = s.StartedAt.ToLocalTime();
        var facts = new List<string> { when.ToString(Strings.L("M月d日"), Strings.Culture) + " " + when.ToString("HH:mm", Strings.Culture) };
        // The duration is rounded to whole minutes with a minimum of 1, so a 20-second meeting
        // reads as 1 minute.
        facts.Add(active ? Strings.L("正在听") : Strings.LF("%@ 分钟", Math.Max(1, (int)Math.Round(s.Duration.TotalMinutes))));
        if (s.Room == true) facts.Add(Places.HeardBoth(s.Lines) ? Strings.L("电脑和会议室") : Strings.L("会议室"));
        if (source is not null && target is not null) facts.Add(Ui.SpokenName(source) + " → " + Ui.TargetName(target));
        top.Children.Add(Ui.Text(string.Join(" · ", facts), 13, active ? Palette.AccentText : Palette.Secondary, null, true));

        var titleText = Ui.Text(SessionStore.DisplayTitle(s), 28, Palette.Ink, FontWeights.Bold, true);
        var rename = Ui.IconButton("M13.5,3.5 L16.5,6.5 L7,16 H4 V13 Z", Strings.L("重命名"), () => Rename(s), Palette.Tertiary, 30, 15);
        var titleRow = Ui.Row(6, titleText, rename);
        titleRow.Margin = new Thickness(0, 6, 0, 0);
        // A title set by hand can go back to the one the notes gave it.
        if (s.Renamed ?? !s.Title.StartsWith("会议 "))
        {
            if (!string.IsNullOrEmpty(s.Notes?.Title))
            {
                var give = Ui.LinkText(Strings.L("恢复自动标题"), () => app.Store.ResetTitle(s.Id), 13);
                give.VerticalAlignment = VerticalAlignment.Center;
                give.Margin = new Thickness(6, 0, 0, 0);
                titleRow.Children.Add(give);
            }
        }
        top.Children.Add(titleRow);

        // Where this meeting is saved to, if it is; not while it's live.
        if (!active)
            if (FolderExportUi.Line(app, s) is { } folderLine) top.Children.Add(folderLine);

        if (PlayerArea(s, active) is { } area) top.Children.Add(area);

        // The player is pinned under the page rather than scrolled with it, so
        // it is in reach from anywhere on it.
        UIElement? playerFooter = player is null ? null : PlayerFooter();

        var toolbar = Ui.Spread(Tabs(s, 15), Tools(s, active));
        toolbar.Margin = new Thickness(0, 18, 0, 0);
        top.Children.Add(toolbar);
        top.Children.Add(new Border { Height = 1, Background = Palette.Line });

        var stack = new StackPanel { MaxWidth = 700, Margin = new Thickness(48, 56, 48, 48) };
        stack.Children.Add(top);
        // Leaving the transcript drops its rows, so the player's lit index and hover don't point
        // at cards that aren't shown.
        if (tab != "transcript") { rows.Clear(); lit = -1; hovered = null; barTick.Stop(); }
        var body = tab == "transcript" ? Transcript(s) : Notes(s, active);
        body.Margin = new Thickness(0, 28, 0, 0);
        stack.Children.Add(body);
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack };
        pageScroll = scroll;
        pageScrollKey = pageKey;
        // A bar pinned over the top of the page, shown once the title and tabs
        // have scrolled off: the title (which goes back to the top), the tabs
        // and the tools.
        var stickyTitle = Ui.Text(SessionStore.DisplayTitle(s), 14, Palette.Ink, FontWeights.Bold);
        stickyTitle.TextTrimming = TextTrimming.CharacterEllipsis;
        stickyTitle.VerticalAlignment = VerticalAlignment.Center;
        stickyTitle.Cursor = System.Windows.Input.Cursors.Hand;
        stickyTitle.ToolTip = Strings.L("回到顶部");
        stickyTitle.MouseLeftButtonUp += (_, _) => scroll.ScrollToTop();
        var stickyTabs = Tabs(s, 14);
        stickyTabs.Margin = new Thickness(18, -6, 0, 0);
        stickyTabs.VerticalAlignment = VerticalAlignment.Center;
        var stickyTools = Tools(s, active);
        stickyTools.VerticalAlignment = VerticalAlignment.Center;
        var stickyRow = new DockPanel { MaxWidth = 700, Margin = new Thickness(48, 0, 48, 0), LastChildFill = true, Height = 48 };
        DockPanel.SetDock(stickyTools, Dock.Right);
        DockPanel.SetDock(stickyTabs, Dock.Right);
        stickyRow.Children.Add(stickyTools);
        stickyRow.Children.Add(stickyTabs);
        // A DockPanel fills its last child, so the title gets whatever width the tools and tabs
        // leave.
        stickyRow.Children.Add(stickyTitle);   // last, so the title takes what's left and is elided

        var pinned = new Border
        {
            Background = Palette.Surface,
            BorderBrush = Palette.Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
            VerticalAlignment = VerticalAlignment.Top,
            Child = stickyRow,
            Padding = new Thickness(0, 44, 0, 0),
            Margin = new Thickness(0, 0, SystemParameters.VerticalScrollBarWidth, 0),   // the column is centred, the bar spans the window: without this it reaches under the scrollbar
            Visibility = Visibility.Collapsed,
        };
        scroll.ScrollChanged += (_, _) =>
        {
            // The pinned bar shows once the bottom of the header block is above the scroll
            // viewer's top edge.
            var titleBottom = top.TranslatePoint(new Point(0, top.ActualHeight), scroll).Y;
            pinned.Visibility = titleBottom < 0 ? Visibility.Visible : Visibility.Collapsed;
        };
        // A pending jump wins over restoring the old offset. It is consumed here, so it runs once.
        var pendingScroll = pendingJump;
        if (pendingScroll is not null)
        {
            pendingJump = null;
            pendingScroll(scroll);
        }
        else if (keepOffset is { } y)
        {
            // The offset is applied on Loaded, because before layout the extent is zero and the
            // scroll would clamp to 0.
            void Restore(object? _, RoutedEventArgs __)
            {
                scroll.Loaded -= Restore;
                scroll.ScrollToVerticalOffset(y);   // clamped, so a shorter page lands on its end
            }
            scroll.Loaded += Restore;
        }

        // Any scroll the reader makes stops the page following playback.
        scroll.PreviewMouseWheel += (_, _) => UserScrolled();
        // handledEventsToo is true, because the ScrollBar marks its Scroll event handled.
        scroll.AddHandler(ScrollBar.ScrollEvent, new ScrollEventHandler((_, _) => UserScrolled()), true);
        scroll.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.Up or Key.Down or Key.PageUp or Key.PageDown or Key.Home or Key.End) UserScrolled();
        };
        scroll.ManipulationStarted += (_, _) => UserScrolled();

        var page = new Grid { Children = { scroll, pinned } };
        // The back button exists only alongside a player. Otherwise the old reference is cleared
        // so UpdateBack does nothing.
        if (playerFooter is not null) page.Children.Add(BackToPlaying());
        else backButton = null;
        var dock = new Grid();
        dock.RowDefinitions.Add(new RowDefinition());
        dock.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        dock.Children.Add(page);
        if (playerFooter is not null)
        {
            Grid.SetRow(playerFooter, 1);
            dock.Children.Add(playerFooter);
        }
        detail.Content = dock;
    }

    private FrameworkElement Tabs(Session s, double size)
        => Ui.Tabs(
            [
                ("notes", Strings.L("纪要")),
                ("transcript", s.Lines.Count > 0 ? $"{Strings.L("文字记录")} {s.Lines.Count}" : Strings.L("文字记录")),
            ],
            tab, t =>
            {
                tab = t;
                ShowDetail();
            }, size);

    private StackPanel Tools(Session s, bool live)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        var hasNotes = s.Notes is { IsEmpty: false };
        if (!hasNotes && !live)
        {
            var busy = app.Notes.GeneratingId == s.Id;
            var make = Small(Ui.Button(busy ? Strings.L("正在生成…") : Strings.L("生成纪要"), () => app.Notes.Generate(s.Id), Ui.Kind.Primary));
            make.IsEnabled = !busy;
            row.Children.Add(make);
        }
        else
        {
            Button? copy = null;
            copy = Small(Ui.Button(Strings.L("复制纪要"), () =>
            {
                // The clipboard can be held by another process, and then the
                // write fails: no feedback beats saying "已复制" for nothing.
                try { System.Windows.Clipboard.SetText(SessionStore.NotesMarkdown(s)); }
                catch (Exception e) { Log.Debug("copy: failed " + e.GetType().Name); return; }
                Flash(copy, Strings.L("已复制"));
            }));
            copy.IsEnabled = hasNotes;
            row.Children.Add(copy);
        }
        var share = Spaced(Small(Ui.Button(Strings.L("分享…"), () => ShareWindow.Open(this, s, app.Relay))), 8);
        share.IsEnabled = ShareText.CanShare(s, live);
        row.Children.Add(share);
        row.Children.Add(Spaced(Small(Ui.Button(Strings.L("导出…"), () => Export(s))), 8));

        // The rest in a menu under the button.
        Button? more = null;
        more = Ui.Button("···", () =>
        {
            var menu = new ContextMenu { PlacementTarget = more, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, FontFamily = Palette.Font };
            var rename = new MenuItem { Header = Strings.L("重命名") };
            rename.Click += (_, _) => Rename(s);
            menu.Items.Add(rename);
            var delete = new MenuItem
            {
                Header = Strings.L("删除"),
                IsEnabled = !live,   // stop first
                Foreground = Palette.Danger,
            };
            delete.Click += (_, _) => Delete(s);
            menu.Items.Add(delete);
            menu.IsOpen = true;
        }, Ui.Kind.Standard);
        more.MinWidth = 0;
        more.Width = 36;
        more.Padding = new Thickness(0);
        row.Children.Add(Spaced(more, 8));
        return row;
    }

    private static Button Small(Button b)
    {
        b.MinWidth = 0;
        b.Padding = new Thickness(12, 0, 12, 0);
        return b;
    }

    private static T Spaced<T>(T e, double left) where T : FrameworkElement
    {
        e.Margin = new Thickness(left, 0, 0, 0);
        return e;
    }

    // ---- Notes tab --------------------------------------------------------

    private FrameworkElement Notes(Session s, bool live)
    {
        var notes = s.Notes;
        if (notes is null || notes.IsEmpty)
            return Empty(app.Notes.GeneratingId == s.Id ? Strings.L("正在整理纪要…") : live ? Strings.L("纪要会在会议进行中自动生成") : Strings.L("这场会议还没有纪要"), "");

        var stack = new StackPanel();
        // What was decided, and then what is still open, in one box: the dot
        // tells what's settled from what isn't.
        var actions = notes.Conclusions.Select(c => (item: c, todo: false))
            .Concat(notes.Todos.Select(t => (item: t, todo: true))).ToList();
        if (actions.Count > 0)
        {
            var list = new StackPanel();
            list.Children.Add(Ui.Text(notes.Todos.Count == 0 ? Strings.L("结论") : Strings.L("结论和待办"), 13, Palette.Secondary, null, true));
            foreach (var (item, todo) in actions)
            {
                // Filled where it was settled, hollow where it's still to come.
                var dot = new System.Windows.Shapes.Ellipse
                {
                    Width = todo ? 11 : 5, Height = todo ? 11 : 5,
                    Fill = todo ? null : Palette.Body,
                    Stroke = todo ? Palette.Live : null,
                    StrokeThickness = todo ? 1.5 : 0,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // A fixed marker column, so every text starts at the same left edge.
                var marker = new Border
                {
                    Width = 26, Height = 20,
                    Child = dot,
                    VerticalAlignment = VerticalAlignment.Top,
                };
                var row = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
                DockPanel.SetDock(marker, Dock.Left);
                row.Children.Add(marker);
                if (item.T is { } at)
                {
                    var stamp = Ui.LinkText(Languages.Clock(at), () => JumpTo(at), 13);
                    stamp.VerticalAlignment = VerticalAlignment.Top;
                    stamp.Margin = new Thickness(16, 1, 0, 0);
                    DockPanel.SetDock(stamp, Dock.Right);
                    row.Children.Add(stamp);
                }
                // Owner is appended only when non-empty.
                row.Children.Add(Ui.Text(item.Text + (item.Owner is { Length: > 0 } o ? "（" + o + "）" : ""), 15,
                    item.Support == 0 ? Palette.Tertiary : Palette.Ink, null, true));
                list.Children.Add(row);
            }
            stack.Children.Add(new Border { Background = Palette.Mica, CornerRadius = new CornerRadius(16), Padding = new Thickness(26, 22, 26, 22), Margin = new Thickness(0, 0, 0, 32), Child = list });
        }
        if (notes.Summary.Length > 0)
        {
            var summary = Ui.Text(notes.Summary, 15, Palette.Body, null, true);
            summary.LineHeight = 28;
            stack.Children.Add(summary);
        }

        if (notes.Topics.Count > 0)
        {
            var topicsHeader = Ui.Text(Strings.L("议题"), 13, Palette.Secondary, null, true);
            topicsHeader.Margin = new Thickness(0, 36, 0, 10);
            stack.Children.Add(topicsHeader);
            for (var i = 0; i < notes.Topics.Count; i++)
            {
                var topic = notes.Topics[i];
                stack.Children.Add(new Border { Height = 1, Background = Palette.Line });
                var number = Ui.Text($"{i + 1:00}", 14, Palette.AccentText);
                number.Width = 40;
                number.VerticalAlignment = VerticalAlignment.Top;
                number.Margin = new Thickness(0, 2, 0, 0);
                // Where this topic's discussion started, so it can be heard again.
                var start = topic.Start;
                var time = Ui.LinkText(Languages.Clock(start), () => JumpTo(start), 13);
                time.VerticalAlignment = VerticalAlignment.Top;
                time.Margin = new Thickness(16, 2, 0, 0);
                var text = new StackPanel();
                var head = Ui.Row(8, Ui.Text(topic.Title, 17, Palette.Ink, FontWeights.Bold, true));
                // Only the topic that just arrived is still being discussed.
                // Calling every topic "正在讲" becomes a lie the moment a
                // second one opens.
                if (live && i == notes.Topics.Count - 1)
                    head.Children.Add(Spaced(Ui.Badge(Strings.L("正在讲")), 8));
                text.Children.Add(head);
                if (topic.Summary.Length > 0)
                    text.Children.Add(Gap(Ui.Text(topic.Summary, 14, Palette.Body, null, true), 8));
                foreach (var point in topic.Points)
                    text.Children.Add(Gap(Ui.Text("· " + point, 14, Palette.Secondary, null, true), 4));
                var row = new DockPanel { Margin = new Thickness(0, 18, 0, 20) };
                DockPanel.SetDock(number, Dock.Left);
                DockPanel.SetDock(time, Dock.Right);   // last, so the text column takes the room between number and stamp
                row.Children.Add(number);
                row.Children.Add(time);
                row.Children.Add(text);
                stack.Children.Add(row);
            }
            stack.Children.Add(new Border { Height = 1, Background = Palette.Line });
        }

        // At most 12 terms are shown, in NoteTerm.Ordered's order.
        var terms = NoteTerm.Ordered(notes.Terms).Take(12).ToList();
        if (terms.Count > 0)
        {
            var termsHeader = Ui.Text(Strings.L("人名和术语"), 13, Palette.Secondary, null, true);
            termsHeader.Margin = new Thickness(0, 36, 0, 10);
            stack.Children.Add(termsHeader);
            var wrap = new WrapPanel();
            foreach (var t in terms)
                wrap.Children.Add(new Border
                {
                    Background = Palette.Mica,
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 5, 10, 6),
                    Margin = new Thickness(0, 0, 8, 8),
                    Child = Ui.Text(t.Note.Length > 0 ? $"{t.Name} · {t.Note}" : t.Name, 13, Palette.Body),
                });
            stack.Children.Add(wrap);
        }
        return stack;
    }

    // ---- Transcript tab ---------------------------------------------------

    private FrameworkElement Transcript(Session s)
    {
        var stack = new StackPanel();
        PlayRow? landingRow = null;
        rows.Clear();
        lit = -1;
        hovered = null;
        // Without a player, rows get no play callback and aren't playable.
        Action<double>? playFrom = player is null ? null : PlayFrom;

        var t0 = jumpTo;
        var landing = t0 is { } t && s.Lines.Count > 0 ? s.Lines.MinBy(l => Math.Abs(l.T - t)) : null;
        // A jump or a find takes the view, so playback stops following.
        var foundTerms = SearchTerms(s);
        var found = CurrentMatch(s);
        PlayRow? foundRow = null;
        // An explicit jump or find takes over the view, so following is turned off while playback
        // runs.
        if ((landing is not null || found is not null) && playing) following = false;

        foreach (var (l, who, color, split) in NotesWindow.Speakers(s.Lines, app.Settings.SpeakerVoices))
        {
            var line = NotesWindow.TranscriptRow(l, who, color, split, playFrom, foundTerms, l.Id == found);
            var r = Row(l, (Panel)line, playFrom is not null);
            if (ReferenceEquals(l, landing)) landingRow = r;
            if (l.Id == found) foundRow = r;
            stack.Children.Add(r.Card);
        }
        // One bring-into-view per match, when the match changes. Typing must
        // not pull the view away once the reader has scrolled on from it;
        // stepping to the next match is asking for it, so it comes back in.
        var foundKey = found is null ? null : $"{s.Id}|{search.Text.Trim()}|{found}";
        // A redraw of the same page keeps its scroll unless the match itself changed. A fresh
        // page, or a page switch, always brings the match in. Example: typing "ab" then "abc"
        // moves the key from "id|ab|x" to "id|abc|x", so the view moves; a new transcript line
        // redraws with the same key and leaves the scroll alone.
        var moved = foundKey != centredFound || !redrawing;
        centredFound = foundKey;
        // A note-time jump takes precedence over a search match. When both exist, only the landing
        // is scheduled.
        if (landingRow is null && moved && foundRow is not null)
        {
            var card = foundRow.Card;
            pendingJump = scroll =>
            {
                // Centring needs the card laid out inside the scroll viewer, so it waits for the
                // card's Loaded event. The handler removes itself so it runs only once.
                void Land(object? _, RoutedEventArgs __)
                {
                    card.Loaded -= Land;
                    Center(card);
                }
                card.Loaded += Land;
            };
        }
        if (landingRow is not null)
        {
            var marked = landingRow;
            marked.Marked = true;
            Paint(marked);
            var card = marked.Card;
            // Once laid out, the line lands just under the top of the page,
            // and stays lit for two seconds.
            pendingJump = scroll =>
            {
                void Land(object? _, RoutedEventArgs __)
                {
                    card.Loaded -= Land;
                    var y = card.TransformToAncestor(scroll).Transform(new Point(0, 0)).Y;
                    // This puts the landed line 24 px below the viewport's top, never scrolling
                    // above 0.
                    scroll.ScrollToVerticalOffset(Math.Max(0, scroll.VerticalOffset + y - 24));
                }
                card.Loaded += Land;
            };
            // Each jump creates its own timer. It unmarks that row after 2 s, even if the
            // transcript has been rebuilt by then.
            var fade = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            fade.Tick += (_, _) => { marked.Marked = false; Paint(marked); fade.Stop(); };
            fade.Start();
        }
        // The jump is used once. Later redraws of the transcript won't land on it again.
        jumpTo = null;
        if (player is not null) Dispatcher.BeginInvoke(UpdatePlayer, DispatcherPriority.Loaded);
        return stack;
    }

    /// <summary>The time on one line, found among its children: the meta
    /// column first, then under the text column it moved into.</summary>
    private static TextBlock? FindTime(System.Windows.Controls.Panel row)
    {
        var meta = row.Children.OfType<System.Windows.Controls.Panel>().FirstOrDefault();
        return meta?.Children.OfType<TextBlock>().FirstOrDefault(t => t.Tag as string == "time");
    }

    /// <summary>One line of the transcript: a time you can press and an
    /// equaliser where a voice goes, or none of that in a live meeting.</summary>
    private PlayRow Row(TranscriptLine l, System.Windows.Controls.Panel line, bool playable)
    {
        // Half of the gap below stays with the line; the card pads its top
        // with the same amount.
        line.Margin = new Thickness(0, line.Margin.Top, 0, line.Margin.Bottom / 2);
        // The wave that shows which line is playing, level with the line's
        // first row of text.
        var bars = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Height = 12, Width = 13,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, line.Margin.Top + 3, 0, 0),
            Visibility = Visibility.Hidden,
        };
        for (var i = 0; i < 3; i++)
            bars.Children.Add(new Rectangle
            {
                Width = 3, Height = 8, RadiusX = 1.5, RadiusY = 1.5,
                Fill = Palette.Live,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(i == 0 ? 0 : 2, 0, 0, 0),
            });

        // Two columns: the text, then the wave beside the card's right edge,
        // so the text keeps the full width.
        var inner = new Grid();
        inner.ColumnDefinitions.Add(new ColumnDefinition());
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(bars, 1);
        inner.Children.Add(line);
        inner.Children.Add(bars);

        var card = new Border
        {
            CornerRadius = new CornerRadius(10),
            Background = Brushes.Transparent,
            Child = inner,
            Margin = new Thickness(-10, 0, -10, 0),
            Padding = new Thickness(10, line.Margin.Bottom, 10, 0),
        };
        var row = new PlayRow(l.T, card, FindTime(line), bars, playable);
        rows.Add(row);
        if (!playable)
        {
            // Rows without a recording take no hover or click, and their wave takes no space.
            bars.Visibility = Visibility.Collapsed;   // in a live meeting, or a file that's gone
            return row;
        }
        card.MouseEnter += (_, _) => { hovered = row; Paint(row); };
        card.MouseLeave += (_, _) => { if (hovered == row) hovered = null; Paint(row); };
        // Dragging across the text selects it for copying, so only a release
        // without movement reads as "play from here".
        Point? down = null;
        // A press on a link or button inside the card leaves `down` null. The release then doesn't
        // also play from the line.
        card.PreviewMouseLeftButtonDown += (_, e) => down = OnLink(e.OriginalSource as DependencyObject, card)
            ? null : e.GetPosition(card);
        card.MouseLeftButtonUp += (_, e) =>
        {
            if (down is not { } p) return;
            down = null;
            var q = e.GetPosition(card);
            // A release farther than the system drag distance is treated as a text selection, not
            // a click.
            if (Math.Abs(q.X - p.X) > SystemParameters.MinimumHorizontalDragDistance
                || Math.Abs(q.Y - p.Y) > SystemParameters.MinimumVerticalDragDistance) return;
            PlayFrom(row.T);
        };
        return row;
    }

    /// <summary>Whether a press was on a button or a link inside the card,
    /// which handles it itself, rather than on the card.</summary>
    private static bool OnLink(DependencyObject? d, FrameworkElement stop)
    {
        // Content elements such as Run are not Visuals, so the walk falls back to the logical
        // parent for them.
        for (; d is not null && d != stop; d = d is Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d))
        {
            if (d is System.Windows.Controls.Primitives.ButtonBase
                || (d is FrameworkElement { Cursor: var c } && c == System.Windows.Input.Cursors.Hand)
                || (d is FrameworkContentElement fe && fe.Cursor == System.Windows.Input.Cursors.Hand))
                return true;
        }
        return false;
    }

    private void Paint(PlayRow r)
    {
        // `lit` can point past the list after rows are cleared, so it is bounds-checked before
        // indexing.
        var on = lit >= 0 && lit < rows.Count && rows[lit] == r;
        var hot = r.Playable && hovered == r;
        r.Card.Background = on ? Palette.Playing : r.Marked ? Palette.AccentPale : hot ? Palette.Raised : Brushes.Transparent;
        // The wave shows only on the line that is playing.
        r.Bars.Visibility = on && playing ? Visibility.Visible : r.Playable ? Visibility.Hidden : Visibility.Collapsed;

        // The timestamp becomes the play control, marked on hover.
        if (r.Time is not { } time) return;
        time.Foreground = on || hot ? Palette.Live : time.Tag as string == "time" ? Palette.TimeLink : Palette.Tertiary;
        time.FontWeight = on || hot ? FontWeights.SemiBold : FontWeights.Normal;
        var showPlay = hot;
        // The Runs are rebuilt only when the play marker toggles, so a repaint during the playback
        // tick doesn't churn the inlines.
        if (r.ShowsPlay == showPlay) return;
        r.ShowsPlay = showPlay;
        var clock = Languages.Clock(r.T);
        time.Inlines.Clear();
        if (showPlay) time.Inlines.Add(new System.Windows.Documents.Run("▶ ") { FontSize = 8, BaselineAlignment = System.Windows.BaselineAlignment.Center });
        time.Inlines.Add(new System.Windows.Documents.Run(clock));
    }

    /// <summary>Moves the playing line's wave; held still when the system
    /// turns animation off.</summary>
    private void Bounce()
    {
        if (lit < 0 || lit >= rows.Count) return;
        var clock = Environment.TickCount64 / 1000.0;
        var still = !SystemParameters.ClientAreaAnimation;
        var i = 0;
        foreach (var bar in rows[lit].Bars.Children.OfType<Rectangle>())
            bar.Height = 12 * (still ? 0.7 : 0.35 + 0.65 * Math.Abs(Math.Sin(clock * 3.5 + i++ * 0.9)));
    }

    /// <summary>Playback speed, kept across files.</summary>
    private double speed = 1;
    /// <summary>A seek to do once the file is open: before that, there is no
    /// position to set.</summary>
    private double? pendingSeek;
    private readonly DispatcherTimer playTick = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private readonly List<PlayRow> rows = new();
    private int lit = -1;
    private PlayRow? hovered;
    private string? playerPath;          // whose file is loaded, so a redo keeps its place
    private bool playing;
    private bool opened;
    private bool following = true;
    /// <summary>Where the user left the page when the app redrew it, so a
    /// search keystroke doesn't throw away a reader's scroll position too.</summary>
    private ScrollViewer? pageScroll;
    private string? pageScrollKey;
    /// <summary>The scroll that lands this page's card, called after the
    /// detail has been laid out: once per switch, not once per redraw.</summary>
    private Action<ScrollViewer>? pendingJump;
    /// <summary>Which match the centring last happened for, so a redraw for an
    /// unrelated reason doesn't yank the scroll back to a match on every one.</summary>
    private string? centredFound;

    /// <summary>Which match the find bar is on. Kept across the detail being
    /// rebuilt, and clamped where it's used rather than where it's moved, so a
    /// match that goes away doesn't take it with it.</summary>
    private int matchIndex;
    private readonly DockPanel matchBar = new();
    private readonly TextBlock matchText = Ui.Text("", 12, Palette.Secondary);
    /// <summary>Set when typing changed the search, so the next fill goes to
    /// its matches.</summary>
    private bool searchMoved;
    private bool redrawing;                      // the same page is being drawn again
    private readonly DispatcherTimer barTick = new() { Interval = TimeSpan.FromMilliseconds(50) };

    private void UserScrolled()
    {
        // Only a reader scroll during transcript playback ends following. Scrolls at other times
        // are ignored.
        if (!following || !playing || player is null || tab != "transcript") return;
        following = false;
        Log.Debug($"player: stopped following at line {lit}");
        UpdateBack();
    }

    private void Follow()
    {
        var was = following;
        following = true;
        UpdateBack();
        // Turning following back on re-centres on the playing line only if following had been off.
        if (!was && lit >= 0 && lit < rows.Count) Center(rows[lit].Card);
    }

    private MediaPlayer? player;
    private System.Windows.Controls.Button? playButton;
    private System.Windows.Controls.TextBlock? nowText, lengthText, speedText;
    private Grid? track;
    private System.Windows.Controls.Border? played;   // fill width
    private FrameworkElement? thumb;
    private System.Windows.Controls.Button? backButton;
    private System.Windows.Controls.TextBlock? backText;
    private double fallbackLength;      // the file knows better once it opens

    private FrameworkElement? PlayerArea(Session s, bool live)
    {
        FrameworkElement note(FrameworkElement e) { e.Margin = new Thickness(0, 12, 0, 0); return e; }
        if (live)
        {
            ClosePlayer();
            return app.Settings.RecordAudio ? note(Ui.Text(Strings.L("会议结束后可以回放录音"), 12, Palette.Secondary, null, true)) : null;
        }
        var path = Recording.Playable(s);
        if (path is null)
        {
            ClosePlayer();
            // A recording in progress has no whole file to open yet.
            if (File.Exists(Recording.Partial(Recording.SystemAudio(s.Id)))) return null;
            // The meeting says it had audio but no playable file exists.
            if (s.HasAudio || s.SourcePath is not null) return note(Ui.Text(Strings.L("找不到录音，没法播放"), 12, Palette.Secondary, null, true));
            // A meeting with no text either (an empty one) has nothing to
            // recover, so nothing's offered either.
            if (s.Lines.Count == 0) return null;
            var save = Ui.LinkText(Strings.L("保存会议录音"), () =>
            {
                app.ShowSettings();
                app.SettingsPage("privacy");
            }, 12);
            return note(Ui.Row(4, Ui.Text(Strings.L("这场会议没存录音 ·"), 12, Palette.Secondary, null, false), save));
        }
        // The player is recreated only when the recording path changes. A redraw of the same
        // meeting keeps position and play state.
        if (playerPath != path)
        {
            ClosePlayer();
            playerPath = path;
            opened = false;
            player = new MediaPlayer();
            player.MediaOpened += (_, _) =>
            {
                opened = true;
                // Opening can start playback, so the player is paused again unless the user has
                // already pressed play.
                if (!playing) player.Pause();
                // A seek requested before the file opened is applied here, once, and then cleared.
                if (pendingSeek is { } t) { pendingSeek = null; player.Position = TimeSpan.FromSeconds(t); }
                UpdatePlayer();
            };
            player.MediaEnded += (_, _) => Ended();
            player.MediaFailed += (_, e) =>
                Log.Debug($"player: failed {e.ErrorException?.GetType().Name} 0x{e.ErrorException?.HResult:X8}");
            player.Open(new Uri(path));
            player.Pause();
            player.SpeedRatio = speed;
        }
        // What the bar shows until the file says how long it is.
        fallbackLength = s.Duration.TotalSeconds;
        return null;   // the bar lives at the window's bottom now
    }

    /// <summary>The player sits at the window's bottom and doesn't scroll with
    /// the page, so it's reachable from any tab and from any scroll position.</summary>
    private FrameworkElement PlayerFooter()
    {
        var bar = PlayerBar();
        bar.MaxWidth = 700;
        bar.Margin = new Thickness(48, 10, 48, 10);
        var footer = new Border
        {
            Background = Palette.Surface,
            BorderBrush = Palette.Line,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = bar,
        };
        return footer;
    }

    /// <summary>Scrolling the page stops it following playback, and this is
    /// the way back, saying where it would go.</summary>
    private FrameworkElement BackToPlaying()
    {
        backText = Ui.Text("", 13, Brushes.White, FontWeights.SemiBold);
        backText.Typography.NumeralAlignment = FontNumeralAlignment.Tabular;
        var content = Ui.Row(6,
            Ui.Icon("M3,10 H4 M6,7 V13 M9,4.5 V15.5 M12,7 V13 M15,8.5 V11.5 M17,10 H17.5", 13, Brushes.White, false, 1.8),
            backText);
        // Over the bottom of the page, just above the player.
        backButton = Capsule(content, Palette.Ink, null, 34, new Thickness(16, 0, 16, 0), Follow, Strings.L("回到正在播放"));
        backButton.VerticalAlignment = VerticalAlignment.Bottom;
        backButton.HorizontalAlignment = HorizontalAlignment.Center;
        backButton.Margin = new Thickness(0, 0, 0, 16);
        backButton.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = System.Windows.Media.Color.FromRgb(0x15, 0x17, 0x1c), Opacity = 0.18, BlurRadius = 20, ShadowDepth = 4, Direction = 270,
        };
        UpdateBack();
        return backButton;
    }

    private void UpdateBack()
    {
        if (backButton is null || backText is null) return;
        var show = !following && player is not null && lit >= 0 && lit < rows.Count;
        backButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show) backText.Text = Strings.L("回到正在播放") + " · " + Languages.Clock(rows[lit].T);
    }

    /// <summary>The player: play, how far in, a bar to scrub, the length, and
    /// the speed.</summary>
    private Border PlayerBar()
    {
        playButton = Capsule(Ui.Icon(playing ? "M6,4.5 H8.8 V15.5 H6 Z M11.2,4.5 H14 V15.5 H11.2 Z" : "M6.5,4.5 L15.5,10 L6.5,15.5 Z", 14, Brushes.White, true, 1.5),
            Palette.Ink, null, 36, new Thickness(0), () => TogglePlay(), playing ? Strings.L("暂停") : Strings.L("播放"));
        playButton.Width = 36;
        playButton.ToolTip = playing ? Strings.L("暂停") : Strings.L("播放");

        nowText = TimeText("00:00");
        lengthText = TimeText(Languages.Clock(fallbackLength));
        speedText = Ui.Text(SpeedLabel(), 12, Palette.Body, Palette.Strong);
        var slower = Capsule(speedText, Palette.Surface, Palette.Line, 26, new Thickness(9, 0, 9, 0), () => CycleSpeed(), Strings.L("播放速度"));
        slower.ToolTip = Strings.L("播放速度");

        var rail = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = Palette.Line, VerticalAlignment = VerticalAlignment.Center };
        played = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = Palette.Live, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
        thumb = new System.Windows.Shapes.Ellipse { Width = 12, Height = 12, Fill = Palette.Live, Stroke = Brushes.White, StrokeThickness = 2, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
        track = new Grid
        {
            Height = 24, Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(12, 0, 12, 0),
            Children = { rail, played, thumb },
        };
        AutomationProperties.SetName(track, Strings.L("播放"));
        track.MouseLeftButtonDown += (_, e) =>
        {
            // Capturing the mouse keeps MouseMove coming while dragging beyond the track. The seek
            // fraction is clamped to 0–1.
            track.CaptureMouse();         // a drag keeps going off the bar's edges
            Seek(e);
            e.Handled = true;
        };
        track.MouseMove += (_, e) => { if (track.IsMouseCaptured) Seek(e); };
        track.MouseLeftButtonUp += (_, _) => track.ReleaseMouseCapture();
        // The layout pass after the width is known, not a retry while waiting for it.
        track.SizeChanged += (_, _) => UpdatePlayer();
        var row = new DockPanel { LastChildFill = true };
        foreach (var (e, dock, left) in new (FrameworkElement, Dock, double)[]
        {
            (playButton, Dock.Left, 0), (nowText, Dock.Left, 12), (slower, Dock.Right, 12), (lengthText, Dock.Right, 0),
        })
        {
            e.VerticalAlignment = VerticalAlignment.Center;
            e.Margin = new Thickness(left, 0, 0, 0);
            DockPanel.SetDock(e, dock);
            row.Children.Add(e);
        }
        row.Children.Add(track);
        // After construction, not from it: track.ActualWidth is set by then, and
        // at construction time it wasn't, so the thumb was rendered at its
        // left edge with no further event coming to fix it.
        Dispatcher.BeginInvoke(UpdatePlayer, DispatcherPriority.Loaded);
        return new Border
        {
            Background = Palette.PlayerFill,
            BorderBrush = Palette.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(8, 8, 10, 8),
            Child = row,
        };
    }

    /// <summary>A time beside the player's bar, in digits of one width.</summary>
    internal static TextBlock TimeText(string text)
    {
        var block = Ui.Text(text, 12, Palette.Secondary);
        block.Typography.NumeralAlignment = FontNumeralAlignment.Tabular;
        return block;
    }

    private string SpeedLabel() => speed switch { 1.5 => "1.5×", 2 => "2×", _ => "1×" };

    /// <summary>
    /// The media's own duration is used once it is known; until then, the session's stored duration
    /// stands in.
    /// </summary>
    private double Length() => player is { NaturalDuration: { HasTimeSpan: true } d } ? d.TimeSpan.TotalSeconds : fallbackLength;
    /// <summary>
    /// A pending seek is reported as the position, so the bar and lit line show the target before
    /// the file opens.
    /// </summary>
    private double Now() => pendingSeek ?? player?.Position.TotalSeconds ?? 0;

    private void TogglePlay()
    {
        if (player is null) return;
        if (playing) { player.Pause(); playing = false; playTick.Stop(); }
        else { player.Play(); playing = true; playTick.Start(); }
        // Logged, with where it happened, so playback can be followed in the log.
        Log.Debug($"player: {(playing ? "play" : "pause")} at {Now():F1}");
        UpdatePlayer(playing);
    }

    private void PlayFrom(double t)
    {
        if (player is null) return;
        Seek(t);
        player.Play();
        playing = true;
        playTick.Start();
        Log.Debug($"player: play from {t:F1}");
        UpdatePlayer(true);
    }

    private void Seek(double t)
    {
        if (player is null) return;
        // The seek is clamped to the known length. Before opening, that length is the session's
        // stored duration.
        t = Math.Clamp(t, 0, Math.Max(0, Length()));
        // Before the file has opened there's nowhere to seek to: the position
        // is stored and applied the moment it does open.
        if (opened) player.Position = TimeSpan.FromSeconds(t);
        else pendingSeek = t;
        var wasNot = !following;
        following = true;           // seeking is the user asking to follow there
        UpdatePlayer();
        // Seeking turns following on. If it was off, the playing line is brought back into view.
        if (wasNot && lit >= 0 && lit < rows.Count) Center(rows[lit].Card);
    }

    private void Ended()
    {
        if (player is null) return;
        player.Pause();
        player.Position = TimeSpan.Zero;
        playing = false;
        playTick.Stop();
        UpdatePlayer();
    }

    private void CycleSpeed()
    {
        // The speed cycles 1 → 1.5 → 2 → 1. Any other value also returns to 1.
        speed = speed == 1 ? 1.5 : speed == 1.5 ? 2 : 1;
        if (player is not null) player.SpeedRatio = speed;
        if (speedText is not null) speedText.Text = SpeedLabel();
    }

    private void UpdatePlayer() => UpdatePlayer(false);

    /// <summary>Repaints the controls and works out which line is playing;
    /// `reveal` brings that line into view even when it hasn't changed.</summary>
    private void UpdatePlayer(bool reveal)
    {
        if (player is null) return;
        // MediaEnded doesn't fire when the player is told to play from a
        // position past the end.
        var now = Now();
        var duration = Length();
        // This catches a position that has run past the end, where MediaEnded never fires. Without
        // it, the player would stay "playing" at the end.
        if (playing && opened && duration > 0 && now >= duration) { Ended(); return; }

        if (nowText is not null) nowText.Text = Languages.Clock(now);
        if (lengthText is not null) lengthText.Text = Languages.Clock(duration);
        if (playButton is not null)
        {
            // The glyph is rebuilt only when it changes.
            var glyph = playing ? "M6,4.5 H8.8 V15.5 H6 Z M11.2,4.5 H14 V15.5 H11.2 Z" : "M6.5,4.5 L15.5,10 L6.5,15.5 Z";
            // The current glyph is kept in Tag, so this comparison avoids rebuilding the icon on
            // every 200 ms tick.
            if ((playButton.Tag as string) != glyph)
            {
                playButton.Tag = glyph;
                playButton.Content = Ui.Icon(glyph, 14, Brushes.White, true, 1.5);
                playButton.ToolTip = playing ? Strings.L("暂停") : Strings.L("播放");
                AutomationProperties.SetName(playButton, playing ? Strings.L("暂停") : Strings.L("播放"));
            }
        }
        if (track is not null && played is not null && thumb is not null && track.ActualWidth > 0)
        {
            // The fill width is a fraction of the track's width. The thumb is centred on that
            // point but kept inside the track. Example: a 300 px track at 50% puts the fill at 150
            // px and the thumb's left edge at 144.
            var x = track.ActualWidth * (duration > 0 ? Math.Clamp(now / duration, 0, 1) : 0);
            played.Width = x;
            thumb.Margin = new Thickness(Math.Max(0, Math.Min(track.ActualWidth - thumb.Width, x - thumb.Width / 2)), 0, 0, 0);
        }
        // A line counts as playing from 0.2 s before its start, so a seek to a line's exact time
        // lights that line even if the position lands a little short. A stopped player at 0 lights
        // nothing. Example: rows at 0, 4.0 and 9.5 with now = 9.35 give index 2.
        var current = playing || now > 0 ? rows.FindLastIndex(r => r.T <= now + 0.2) : -1;
        var was = lit;
        lit = current;
        if (was != current && was >= 0 && was < rows.Count) Paint(rows[was]);
        if (current >= 0)
        {
            Paint(rows[current]);
            if (playing && following && (current != was || reveal))
                Center(rows[current].Card);
        }
        // The wave only moves while a line plays.
        barTick.IsEnabled = playing && current >= 0;
        UpdateBack();
    }

    private void Center(FrameworkElement row)
    {
        var scroll = pageScroll;
        // An unloaded row has no position relative to the scroll viewer yet, so nothing is done.
        if (scroll is null || !row.IsLoaded) return;
        var y = row.TransformToAncestor(scroll).Transform(new Point(0, 0)).Y;
        // This scrolls so the row's centre sits at the viewport's centre, never above the top.
        // Example: viewport 600, row 40, row at y = 900 from the top gives an offset of +900 −
        // 280.
        scroll.ScrollToVerticalOffset(Math.Max(0, scroll.VerticalOffset + y - (scroll.ViewportHeight - row.ActualHeight) / 2));
    }

    private void ClosePlayer()
    {
        playTick.Stop();
        playing = false;
        pendingSeek = null;
        // The player is stopped and closed before being dropped, which releases the file.
        if (player is not null) { player.Stop(); player.Close(); player = null; }
        playerPath = null;
        lit = -1;
        barTick.Stop();
        // The next file starts out following its playback.
        following = true;
    }

    /// <summary>What the player is doing, for testing: where it is, what is
    /// lit and whether the view is following it.</summary>
    public string PlayerState() => player is null ? "none"
        : $"{(playing ? "playing" : "paused")} {Now():F1}/{Length():F1} x{speed} line {lit}{(lit >= 0 && lit < rows.Count ? $"@{rows[lit].T:F1}" : "")} following {(following ? "yes" : "no")} back {(backButton is { Visibility: Visibility.Visible } ? "shown" : "hidden")} hover {(hovered is null ? -1 : rows.IndexOf(hovered))} offset {pageScroll?.VerticalOffset:F0}";

    /// <summary>Test hook: play / seek without clicking, since the accessibility
    /// API has no way to move the bar by value.</summary>
    public void DebugPlay(string arg)
    {
        if (arg == "toggle") { TogglePlay(); return; }
        if (arg == "speed") { CycleSpeed(); return; }
        if (arg == "follow") { Follow(); return; }
        // "row N" plays from row N only if N is in range and that row is playable.
        if (arg.StartsWith("row ") && int.TryParse(arg[4..], out var n) && n >= 0 && n < rows.Count && rows[n].Playable) { PlayFrom(rows[n].T); return; }
        // The number is parsed with the invariant culture, so "12.5" means seconds regardless of
        // locale.
        if (double.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var t)) PlayFrom(t);
    }

    /// <summary>Puts a gap above an element.</summary>
    private static FrameworkElement Gap(FrameworkElement e, double top)
    {
        e.Margin = new Thickness(0, top, 0, 0);
        return e;
    }

    private static void Flash(Button b, string text)
    {
        // This assumes the button's content is a StackPanel with its label as the last TextBlock.
        var label = ((StackPanel)b.Content).Children.OfType<TextBlock>().Last();
        var was = label.Text;
        label.Text = text;
        // The label reverts after 1.5 s to the text it had when the flash began.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        timer.Tick += (_, _) => { label.Text = was; timer.Stop(); };
        timer.Start();
    }

    private void Export(Session s)
    {
        var dialog = new SaveFileDialog
        {
            FileName = SafeName(SessionStore.DisplayTitle(s)) + ".md",
            Filter = "Markdown (*.md)|*.md",
            DefaultExt = ".md",
        };
        if (dialog.ShowDialog(this) != true) return;
        try { File.WriteAllText(dialog.FileName, SessionStore.Markdown(s)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Dialogs.Tell(this, Strings.L("没有导出"), e.Message); }
    }

    private static string SafeName(string name)
        => string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c)).Trim();

    private void Rename(Session s)
    {
        var hint = s.Notes?.Title is { Length: > 0 } t ? Strings.LF("清空就用纪要起的名字：%@", t) : null;
        var title = Dialogs.Prompt(this, Strings.L("重命名"), SessionStore.DisplayTitle(s), hint, Strings.L("保存"));
        // A null result means the dialog was cancelled; an empty string is a real answer.
        if (title is null) return;                             // cancelled
        if (title.Length == 0) app.Store.ResetTitle(s.Id);      // empty: auto again
        else app.Store.Rename(s.Id, title);
    }

    private void Delete(Session s)
    {
        if (!Dialogs.Confirm(this, Strings.L("删除这次会议？"), Strings.LF("“%@”的纪要和文字记录都会删掉，没法恢复。", SessionStore.DisplayTitle(s)), Strings.L("删除"), true)) return;
        // The player is closed before the store deletes the session, since that may remove the
        // file it has open.
        ClosePlayer();        // the file's about to go under the player, and playerPath too
        app.Store.Delete(s.Id);
        app.FolderExport.Deleted(s.Id);
    }

    private void JumpTo(double t)
    {
        tab = "transcript";
        jumpTo = t;
        ShowDetail();
    }

    private void Seek(System.Windows.Input.MouseEventArgs e)
    {
        if (track is null || track.ActualWidth <= 0) return;
        var x = Math.Clamp(e.GetPosition(track).X / track.ActualWidth, 0, 1);
        Seek(x * Length());
    }

    /// <summary>One line of the transcript as the player sees it: where it
    /// starts, its card, its time, its wave, and how it's painted.</summary>
    private sealed class PlayRow
    {
        public double T;
        public Border Card;
        public TextBlock? Time;
        public StackPanel Bars;
        public bool Playable;
        public bool Marked;
        public bool ShowsPlay;

        public PlayRow(double t, Border card, TextBlock? time, StackPanel bars, bool playable)
        {
            T = t;
            Card = card;
            Time = time;
            Bars = bars;
            Playable = playable;
        }
    }
}
