/*
 * Drives the notes window's content. Render rebuilds the whole frame only when the view switches
 * between subtitles and notes. After that it refreshes regions through string keys, rebuilding a
 * keyed region only when the values it depends on change; the live card, footer and scroll body
 * are rebuilt on every pass. Header, Bars, LiveCard, TabRow and NotesBody each build one region
 * from the controller's current state. Pulse animates the placeholder that NotesBody shows while
 * waiting for the first notes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Pelvanex.App;

internal sealed partial class NotesWindow
{
    private void Render()
    {
        var mode = Subtitles ? "subtitles" : "notes";
        // On a mode change every container is recreated so none of them stays attached to the old
        // frame. The keys are reset to null so each keyed region below is rebuilt.
        if (builtFor != mode)
        {
            builtFor = mode;
            headerKey = tabsKey = barsKey = null;
            header = new();
            bars = new();
            ending = new();
            endingKey = null;
            live = new();
            tabs = new();
            footer = new();
            scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new(20, 16, 16, 12) };
            // The frame methods only position the container fields, so they must run after the
            // containers above exist.
            Content = Subtitles ? SubtitleFrame() : PanelFrame();
        }

        // The header is rebuilt only when one of these four values changes; its running clock is
        // updated by Tick without a rebuild.
        var same = $"{app.Live.Listening}|{app.MicOn}|{app.Settings.ShowInCapture}|{hiddenFromCapture}";
        if (same != headerKey)
        {
            headerKey = same;
            header.Content = Header();
        }
        // Tick fills the shared clock, countdown and ending texts, which Header may have just
        // placed.
        Tick();

        // Subtitle mode has only the header and the caption, and the caption is rebuilt on every
        // pass.
        if (Subtitles)
        {
            live.Content = SubtitleLine();
            return;
        }

        // The key is null when not listening, "confirm" during confirmation, and otherwise the
        // pending ending's reason name or null. Example: when the pending ending clears, the key
        // becomes null and the strip is rebuilt as an empty Border.
        var whatIsOnScreen = app.Live.Listening
            ? (app.ConfirmingEnd ? "confirm" : app.Ending?.Reason.ToString())
            : null;
        if (whatIsOnScreen != endingKey)
        {
            endingKey = whatIsOnScreen;
            ending.Content = EndingStrip();
        }

        // The notes status enters the key only while listening and only for the three states that
        // produce a bar, so changes between other states do not rebuild the bars.
        var notesKey = $"{app.Live.Problem}|{(app.Live.Listening && app.Notes.Status is NotesEngine.State.RateLimited or NotesEngine.State.Unreachable or NotesEngine.State.Failed ? app.Notes.Status : null)}|{app.Settings.ShowInCapture}|{hiddenFromCapture}";
        if (notesKey != barsKey)
        {
            barsKey = notesKey;
            bars.Content = Bars();
        }
        live.Content = LiveCard();
        // The transcript tab label shows the line count, so the row is rebuilt when either the
        // selected tab or the count changes.
        var tabKey = $"{tab}|{(app.Live.SessionId is { } id ? app.Store.Get(id)?.Lines.Count ?? 0 : 0)}";
        if (tabKey != tabsKey) { tabsKey = tabKey; tabs.Content = TabRow(); }
        footer.Content = Footer();

        // `atBottom` uses a 4-pixel tolerance and is read before the content is replaced. The
        // transcript keeps following new lines when the user was at the bottom; otherwise the old
        // offset is restored so the reading position survives the rebuild.
        var atBottom = scroll.VerticalOffset >= scroll.ScrollableHeight - 4;
        var offset = scroll.VerticalOffset;
        // Listening registers fresh transforms on each build, so the old ones are dropped here and
        // Pulse animates only bars that are on screen.
        soundBars.Clear();
        scroll.Content = tab == "transcript" ? Transcript() : NotesBody();

        if (tab == "transcript" && atBottom)
            scroll.ScrollToEnd();
        else
            scroll.ScrollToVerticalOffset(offset);
    }

    private FrameworkElement PanelFrame()
    {

        var children = new List<UIElement>();
        // Top-docked children stack downward in insertion order: header, ending strip, status
        // bars, tabs.
        void Top(UIElement e) { children.Add(e); DockPanel.SetDock(e, Dock.Top); }
        Top(header);
        Top(ending);
        Top(bars);
        tabs.Margin = new Thickness(12, 0, 12, 0);
        Top(tabs);
        var dock = new DockPanel();
        foreach (var c in children) dock.Children.Add(c);
        // The footer is docked before the live card, so the footer sits at the very bottom with
        // the card above it. The scroll viewer, added last, fills the space that is left.
        DockPanel.SetDock(footer, Dock.Bottom);
        dock.Children.Add(footer);
        live.Margin = new Thickness(12, 8, 12, 0);
        DockPanel.SetDock(live, Dock.Bottom);
        dock.Children.Add(live);
        dock.Children.Add(scroll);
        return Ui.Floating(dock, Palette.Surface, 16, false);
    }

    private FrameworkElement Header()
    {
        var live = app.Live;
        var session = live.SessionId is { } id ? app.Store.Get(id) : null;
        if (Subtitles)
        {
            // the one control that turns subtitles off, reachable from the thing that is otherwise a caption you cannot click
            var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
            // In subtitles the header is a row of icon buttons on the dark strip: switch to notes,
            // then either mic and end while listening, or collapse.
            row.Children.Add(Ui.IconButton("M5.5,2.5 H11.5 L15,6 V17.5 H5.5 Z M11.5,2.5 V6 H15 M8,10 H13 M8,13 H13", Strings.L("换成纪要"), () => app.SetView("notes"), Palette.NightText, 32, 16, false, true));
            if (live.Listening)
            {
                var mic = Ui.IconButton("M10,2.5 A2.5,2.5 0 0 1 12.5,5 V10 A2.5,2.5 0 0 1 7.5,10 V5 A2.5,2.5 0 0 1 10,2.5 Z M5,9.5 A5,5 0 0 0 15,9.5 M10,14.5 V17.5",
                    app.MicOn ? Strings.L("关闭麦克风") : Strings.L("打开麦克风"),
                    () => app.SetMic(!app.MicOn), app.MicOn ? NightAccent : Palette.NightText, 32, 15, false, true);
                // A translucent warm background marks the mic button while the mic is on.
                if (app.MicOn) mic.Background = new SolidColorBrush(Color.FromArgb(0x33, 0xE8, 0x55, 0x2B));
                row.Children.Add(Gap(mic, 6));
                var stop = Ui.IconButton("M7,7 H13 V13 H7 Z", Strings.L("结束"), app.RequestStop, NightAccent, 32, 14, true, true);
                stop.Background = new SolidColorBrush(Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF));
                row.Children.Add(Gap(stop, 6));
            }
            else row.Children.Add(Gap(Ui.IconButton("M5,5 L15,15 M15,5 L5,15", Strings.L("收起（继续听）"), Collapse, Palette.NightText, 32, 14, false, true), 6));
            return row;
        }
        var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        FrameworkElement? listening = null;
        // While listening, the left side shows a live dot, a word and the shared clockText, which
        // must be removed from any earlier header first.
        if (live.Listening && session is not null)
        {
            left.Children.Add(Ui.LiveDot(8));
            var word = listening = Gap(Ui.Text(Strings.L("正在听"), 14, Palette.Ink, FontWeights.Bold), 8);
            left.Children.Add(word);
            Detach(clockText);
            clockText.FontSize = 13;
            clockText.Foreground = Palette.Secondary;
            clockText.HorizontalAlignment = HorizontalAlignment.Left;
            left.Children.Add(Gap(clockText, 8));
        }
        else
        {
            left.Children.Add(AppIcon.Small(18));
            left.Children.Add(Gap(Ui.Text(Strings.L("Pelvanex"), 14, Palette.Ink, FontWeights.Bold), 8));
        }

        var right = new StackPanel { Orientation = Orientation.Horizontal };
        right.Children.Add(Ui.IconButton("M4.5,4.5 H15.5 A2,2 0 0 1 17.5,6.5 V13.5 A2,2 0 0 1 15.5,15.5 H4.5 A2,2 0 0 1 2.5,13.5 V6.5 A2,2 0 0 1 4.5,4.5 Z M6,11.5 H9 M11,11.5 H14 M6,8.5 H14", Strings.L("换成字幕条"), () => app.SetView("subtitles"), Palette.Body, 34, 16, false, false));
        var action = live.Listening
            ? Ui.Button(Strings.L("结束"), app.RequestStop, Ui.Kind.Pale, "M6.5,4 H13.5 A2.5,2.5 0 0 1 16,6.5 V13.5 A2.5,2.5 0 0 1 13.5,16 H6.5 A2.5,2.5 0 0 1 4,13.5 V6.5 A2.5,2.5 0 0 1 6.5,4 Z", 32, true)
            : Ui.Button(Strings.L("开始听"), () => app.ToggleListening(), Ui.Kind.Accent, "M3,10 H4 M6,7 V13 M9,4.5 V15.5 M12,7 V13 M15,8.5 V11.5 M17,10 H17.5", 32);
        action.MinWidth = 0;
        action.Padding = new Thickness(12, 0, 12, 0);
        if (live.Listening)
        {
            // Snug only applies while listening, when the mic button shares the row and the
            // 428-wide panel needs tighter buttons.
            Snug(action);
            // a meeting has two channels, and you need to reach the other one mid-flow
            right.Children.Add(Gap(Snug(TrayFlyout.MicButton(app, false)), 8));
        }
        right.Children.Add(Gap(action, 8));
        right.Children.Add(Gap(Ui.IconButton("M5,10 H15", Strings.L("收起（继续听）"), Collapse, Palette.Body, 34, 16, false, false), 4));

        // With LastChildFill off, `left` does not stretch; `right` is docked first, so it gets its
        // width before `left`.
        var dock = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(right, Dock.Right);
        DockPanel.SetDock(left, Dock.Left);
        dock.Children.Add(right);
        dock.Children.Add(left);
        left.ClipToBounds = true;
        // On each resize the word is made visible again before measuring, so its width counts. If
        // the two sides' natural widths exceed the bar, the word is collapsed. Example: left 180
        // plus right 160 is 340, which is more than a 300-wide bar, so the word hides.
        if (listening is not null) dock.SizeChanged += (_, e) =>
        {
            listening.Visibility = Visibility.Visible;
            left.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            right.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            if (left.DesiredSize.Width + right.DesiredSize.Width > e.NewSize.Width)
                listening.Visibility = Visibility.Collapsed;
        };
        dock.Height = 56;
        dock.Margin = new Thickness(18, 0, 10, 0);
        return dock;
    }

    private FrameworkElement Bars()
    {
        var stack = new StackPanel { Margin = new Thickness(12, 0, 12, 0) };
        void Bar(FrameworkElement bar) { bar.Margin = new Thickness(0, 0, 0, 8); stack.Children.Add(bar); }

        // Trailing full stops, both Chinese and ASCII, are trimmed from the problem text before it
        // is shown with a settings action.
        if (app.Live.Problem is { } problem)
            Bar(Ui.StatusLine(Ui.Tone.NeedsYou, problem.TrimEnd('。', '.'), (Strings.L("设置"), app.ShowAccountSettings)));

        if (app.Live.Listening)
        {
            // not needs-you: it comes back or it does not, the subtitles have the words
            var state = app.Notes.Status;
            // Only these three statuses add a bar; every other status adds nothing.
            if (state == NotesEngine.State.RateLimited)
                Bar(Ui.StatusLine(Ui.Tone.Waiting, Strings.L("纪要稍后补上，字幕照常")));
            else if (state == NotesEngine.State.Unreachable)
                Bar(Ui.StatusLine(Ui.Tone.Waiting, Strings.L("纪要等网络恢复 · 字幕照常")));
            else if (state == NotesEngine.State.Failed)
                Bar(Ui.StatusLine(Ui.Tone.Info, Strings.L("这轮纪要没写好 · 下轮自动补上")));
        }

        // This warning appears only when the user asked to be hidden and Windows could not do it.
        if (!app.Settings.ShowInCapture && !hiddenFromCapture)
            Bar(Ui.InfoBar(Ui.Severity.Warning, null, Strings.L("Windows 没能把这个窗口从屏幕共享里藏起来，对方可能看得到。")!, null));

        return stack;
    }

    private double NotesCoveredUntil()
    {
        var lines = app.Live.SessionId is { } id ? app.Store.Get(id)?.Lines : null;
        var covered = app.Notes.Notes.Covered;
        // Covered counts transcript lines the notes already account for, and the result is the
        // time of the last such line. Example: Covered 3 with 5 lines gives lines[2].T. It returns
        // 0 when there is no session, Covered is 0, or Covered exceeds the line count.
        return lines is not null && covered > 0 && covered <= lines.Count ? lines[covered - 1].T : 0;
    }

    private FrameworkElement LiveCard()
    {
        var live = app.Live;
        var last = live.SessionId is { } id ? app.Store.Get(id)?.Lines.LastOrDefault() : null;
        var stack = new StackPanel();
        if (last is null)
        {
            stack.Children.Add(Ui.Text(live.Listening ? Strings.L("等有人说话") : Strings.L("点“开始听”，电脑里播放的声音会变成双语字幕和纪要"), 14, Brushes.White, live.Listening ? FontWeights.Bold : FontWeights.Normal, true));
            if (live.Listening) stack.Children.Add(Gap(Ui.Text(Strings.L("电脑里一有人声，字幕就出来"), 12, Palette.NightText, null, true), 4, top: true));
        }
        else
        {
            // The session id is non-null here because `last` was found through it; the lines are
            // fetched again for speaker numbering.
            var lines = app.Store.Get(live.SessionId!)?.Lines ?? new();
            var speaker = app.Settings.SpeakerVoices && last.Speaker == "them"
                && SpeakerLabels.Numbers(lines).TryGetValue(last.Id, out var n) ? (int?)n : null;
            // An unnumbered remote line falls back to a name for its source language, whereas the
            // subtitle caption shows no label in that case.
            string who = last.Speaker == "me" ? Strings.L("你") : speaker is int k ? Strings.LF("说话人 %lld", k) : Ui.SpokenName(last.SrcLang);
            var meta = Ui.Row(8, Ui.Text(who, 12, NightAccent));
            meta.Children.Add(Gap(Ui.Text(Languages.Clock(last.T), 12, Palette.NightText), 8));
            stack.Children.Add(meta);
            if (last.Dst is { } dst && dst != last.Src)
                stack.Children.Add(Gap(Ui.Text(last.Src, 13, NightBody, null, true), 6, top: true));
            stack.Children.Add(Gap(Ui.Text(last.Dst ?? last.Src, 16, Brushes.White, FontWeights.Bold, true), 6, top: true));
        }
        // MinHeight keeps the card from jumping in height between the placeholder and line states.
        return new Border { Background = Palette.Night, CornerRadius = new CornerRadius(14), Padding = new Thickness(16, 14, 16, 14), Child = stack, MinHeight = 96 };
    }

    private FrameworkElement TabRow()
    {
        var count = app.Live.SessionId is { } id ? app.Store.Get(id)?.Lines.Count ?? 0 : 0;
        return Ui.Segmented([("notes", Strings.L("纪要")), ("transcript", count > 0 ? $"{Strings.L("文字记录")} {count}" : Strings.L("文字记录"))],
            tab, t => { tab = t; Render(); }, true, 30);
    }

    private FrameworkElement NotesBody()
    {
        var notes = app.Notes.Notes;
        var stack = new StackPanel();
        if (notes.IsEmpty)
        {
            var heard = app.Live.SessionId is { } id ? app.Store.Get(id)?.Lines.Count ?? 0 : 0;
            var state = app.Notes.Status;
            var blocked = state is NotesEngine.State.NoKey or NotesEngine.State.InvalidKey;
            // With empty notes while listening and not blocked by a missing or invalid key, the
            // animated placeholder shows. The only exception is an update running after lines were
            // heard, which shows the message instead. Example: Updating with 0 heard shows the
            // placeholder; Updating with 12 heard shows the message.
            if (app.Live.Listening && !blocked && (state != NotesEngine.State.Updating || heard <= 0))
                return Listening(heard);

            // Any other status leaves the message empty, which gives a blank area with just the
            // top margin.
            var (message, detail) = state switch
            {
                NotesEngine.State.Updating => (Strings.L("正在整理纪要…"), ""),
                NotesEngine.State.NoKey => (Strings.L("生成纪要需要登录 Pelvanex"), ""),
                NotesEngine.State.InvalidKey => (Strings.L("这个 key 无效，请检查是否复制完整，或重新创建一个"), ""),
                _ => ("", ""),
            };
            var empty = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 48, 0, 0) };
            if (message.Length > 0)
            {
                var text = Ui.Text(message, 14, Palette.Body, null, true);
                text.TextAlignment = TextAlignment.Center;
                empty.Children.Add(text);
            }
            if (detail.Length > 0)
            {
                var text = Ui.Text(detail, 13, Palette.Secondary, null, true);
                text.TextAlignment = TextAlignment.Center;
                empty.Children.Add(Gap(text, 4, top: true));
            }
            stack.Children.Add(empty);
            return stack;
        }

        if (notes.Title is { Length: > 0 } heading)
            stack.Children.Add(Ui.Text(heading, 18, Palette.Ink, FontWeights.Bold, true));
        if (notes.Summary.Length > 0)
        {
            var summary = Ui.Text(notes.Summary, 14, Palette.Body, null, true);
            summary.LineHeight = 24;
            stack.Children.Add(Gap(summary, 8, top: true));
        }
        for (var i = 0; i < notes.Topics.Count; i++)
        {
            var topic = notes.Topics[i];
            var time = Ui.Text(Languages.Clock(topic.Start), 12, Palette.AccentText);
            time.Width = 40;
            time.Margin = new Thickness(0, 2, 0, 0);
            time.VerticalAlignment = VerticalAlignment.Top;
            var title = Ui.Row(8, Ui.Text(topic.Title, 15, Palette.Ink, null, true));
            // While listening, the last topic gets a "being discussed" badge.
            if (app.Live.Listening && i == notes.Topics.Count - 1)
                title.Children.Add(Gap(Ui.Badge(Strings.L("正在讲"), null, null), 8));
            var body = new StackPanel { Children = { title } };
            foreach (var point in topic.Points)
                body.Children.Add(Gap(Ui.Text(point, 13, Palette.Secondary, null, true), 4, top: true));
            var row = new DockPanel();
            DockPanel.SetDock(time, Dock.Left);
            row.Children.Add(time);
            row.Children.Add(body);
            // Each topic row has a 40-wide time column docked left, with the title and points
            // beside it.
            stack.Children.Add(Gap(row, 18, top: true));
        }
        if (notes.Conclusions.Count > 0)
        {
            stack.Children.Add(Gap(Ui.Text(Strings.L("结论"), 13, Palette.Secondary, null, true), 18, top: true));
            foreach (var conclusion in notes.Conclusions)
                stack.Children.Add(Gap(Bullet(conclusion.Text), 4, top: true));
        }
        if (notes.Todos.Count > 0)
        {
            stack.Children.Add(Gap(Ui.Text(Strings.L("待办"), 13, Palette.Secondary, null, true), 18, top: true));
            foreach (var todo in notes.Todos)
                stack.Children.Add(Gap(Todo(todo), 6, top: true));
        }
        return stack;
    }

    private void Pulse()
    {
        // Pulse runs on every clock tick, but does nothing unless the placeholder bars are on
        // screen.
        if (soundBars.Count == 0) return;
        beat++;
        for (var i = 0; i < soundBars.Count; i++)
            soundBars[i].ScaleY = levels[(beat + i * 2) % levels.Length];
        // Every skeleton bar shares this one brush, so changing its colour makes them all flash
        // together.
        skeleton.Color = beat % 2 == 0 ? SkeletonBase : SkeletonLight;
    }
}
