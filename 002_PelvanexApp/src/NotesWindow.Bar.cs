using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Pelvanex.App;

internal sealed partial class NotesWindow
{
    private FrameworkElement SubtitleFrame()
    {
        // The star-sized first column takes the remaining width for the caption, so the header
        // buttons in the Auto column keep their natural width.
        var bar = new Grid();
        bar.ColumnDefinitions.Add(new ColumnDefinition());
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // header and live are fields that Render creates before calling this, so the frame only
        // positions them and their contents can be swapped without rebuilding the frame.
        Grid.SetColumn(header, 1);
        header.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(live);
        bar.Children.Add(header);
        var inner = new Border { Padding = new Thickness(22, 14, 14, 16), Child = bar };
        return Ui.Floating(inner, new SolidColorBrush(Color.FromArgb(0xF2, 0x1B, 0x1D, 0x22)), 16, true);
    }

    private FrameworkElement SubtitleLine()
    {
        // The session is null when nothing is being recorded or the store has no entry for the id;
        // `last` is then null and the placeholder branch runs.
        var session = app.Live.SessionId is { } id ? app.Store.Get(id) : null;
        var last = session?.Lines.LastOrDefault();
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        // The confirmation replaces the whole caption and returns early, so no subtitle text shows
        // while the user decides.
        if (app.Live.Listening && app.ConfirmingEnd)
        {
            // the button that ends the meeting has to say what it does, the same way it does in the Notes card
            panel.Children.Add(Ui.Text(Strings.L("结束这场会议？"), 15, Brushes.White, FontWeights.Bold, true));
            panel.Children.Add(Gap(Ui.Text(ConfirmEndDetail(), 12, Palette.NightText, null, true), 2, top: true));
            var buttons = Ui.Row(8, Ui.Button(Strings.L("继续记录"), app.CancelStop, Ui.Kind.Standard, null, 32), Ui.Button(Strings.L("结束会议"), () => app.StopListening(), Ui.Kind.Pale, "M6.5,4 H13.5 A2.5,2.5 0 0 1 16,6.5 V13.5 A2.5,2.5 0 0 1 13.5,16 H6.5 A2.5,2.5 0 0 1 4,13.5 V6.5 A2.5,2.5 0 0 1 6.5,4 Z", 32, true));
            buttons.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(buttons);
            return panel;
        }
        if (app.Live.Listening && app.Ending is not null)
        {
            // endingNotice is one TextBlock field reused across renders, and a WPF element can
            // have only one parent, so it is removed from the previous panel before being added
            // again.
            Detach(endingNotice);
            endingNotice.Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0xA5, 0x8C));
            endingNotice.Margin = new Thickness(0, 0, 0, 4);
            panel.Children.Add(endingNotice);
            // Tick writes the current seconds-left text into the notice now, instead of leaving it
            // stale until the next one-second tick.
            Tick();
        }
        if (last is null)
            panel.Children.Add(Ui.Text(app.Live.Listening ? Strings.L("等有人说话") : Strings.L("点“开始听”，电脑里播放的声音会变成双语字幕和纪要"), 15, Palette.NightText, null, true));
        else
        {
            // A speaker number is looked up only for "them" lines and only when speaker voices are
            // on; a line id missing from the map leaves `blue` null.
            var blue = session is not null && app.Settings.SpeakerVoices && last.Speaker == "them"
                && SpeakerLabels.Numbers(session.Lines).TryGetValue(last.Id, out var n) ? (int?)n : null;
            // Own lines get the "you" label, numbered remote lines get a numbered speaker label,
            // and every other line gets no label.
            string? who = last.Speaker == "me" ? Strings.L("你") : blue is int k ? Strings.LF("说话人 %lld", k) : null;
            var text = new TextBlock { FontFamily = Palette.Font, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Palette.NightText };
            if (who is not null) text.Inlines.Add(new System.Windows.Documents.Run(who + "  ") { Foreground = NightAccent });
            // The original text goes in the small line only when a translation exists and differs
            // from it, because otherwise the big line already shows that text.
            if (last.Dst is { } dst && dst != last.Src) text.Inlines.Add(new System.Windows.Documents.Run(last.Src));
            // The small line is skipped when it would be empty, for example for an unlabelled line
            // with no translation.
            if (text.Inlines.Count > 0) panel.Children.Add(text);
            // The big line shows the translation when there is one and the source text otherwise,
            // sized by the user's SubtitleSize setting.
            panel.Children.Add(Gap(Ui.Text(last.Dst ?? last.Src, app.Settings.SubtitleSize, Brushes.White, FontWeights.Bold, true), 4, top: true));
        }
        return panel;
    }

    /// <summary>
    /// Overwrites any existing margin with a single top or left offset and returns the element, so
    /// a call can be wrapped directly inside an Add.
    /// </summary>
    private static T Gap<T>(T e, double size, bool top = false) where T : FrameworkElement
    {
        e.Margin = top ? new Thickness(0, size, 0, 0) : new Thickness(size, 0, 0, 0);
        return e;
    }

    /// <summary>The pill view's usual buttons are sized for a window 52 tall, too round and tall for a 428-wide Notes panel at its own height.</summary>
    private static Button Snug(Button b)
    {
        b.Padding = new Thickness(10, 0, 10, 0);
        // Only buttons whose content is a StackPanel row are adjusted further; any other button
        // keeps just the tighter padding.
        if (b.Content is not StackPanel row) return b;
        UIElementCollection children = row.Children;
        foreach (var t in children.OfType<TextBlock>())
        {
            t.FontSize = 13;
            // A text that already has a left margin follows an icon, so it gets a fixed gap of 6;
            // a text with no left margin stays flush.
            t.Margin = new Thickness(t.Margin.Left > 0 ? 6 : 0, 0, 0, 0);
        }
        return b;
    }

    private static FrameworkElement Bullet(string text)
    {
        var row = new DockPanel();
        var dot = Ui.Text("·", 14, Palette.Body);
        // The fixed 12-wide dot column keeps wrapped bullet text aligned under its first line.
        dot.Width = 12;
        DockPanel.SetDock(dot, Dock.Left);
        row.Children.Add(dot);
        row.Children.Add(Ui.Text(text, 14, Palette.Body, null, true));
        return row;
    }

    internal static FrameworkElement Todo(NoteItem todo)
    {
        var row = new DockPanel();
        // A drawn square outline sits in front of the task text; top alignment plus a top margin
        // of 2 keep it on the first line when the text wraps.
        var box = new Border
        {
            Width = 16, Height = 16, BorderBrush = Palette.Secondary, BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 2, 10, 0), VerticalAlignment = VerticalAlignment.Top,
        };
        DockPanel.SetDock(box, Dock.Left);
        row.Children.Add(box);

        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14, FontFamily = Palette.Font, Foreground = Palette.Ink };
        text.Inlines.Add(new System.Windows.Documents.Run(todo.Text));
        // The owner is appended in the secondary colour only when it is non-empty; null or "" adds
        // nothing.
        if (todo.Owner is { Length: > 0 } o)
            text.Inlines.Add(new System.Windows.Documents.Run($" · {o}") { Foreground = Palette.Secondary });
        row.Children.Add(text);
        return row;
    }
}
