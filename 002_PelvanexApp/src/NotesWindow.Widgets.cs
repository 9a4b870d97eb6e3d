/*
 * Holds the window's fixed colours and builds the waiting view shown before the first notes exist.
 * Listening registers the ScaleTransform of each level bar in soundBars, and Pulse changes them on
 * every tick. All skeleton bars are filled with the single `skeleton` brush, so Pulse flashes them
 * all by changing one colour. Transcript renders the whole session through Speakers and
 * TranscriptRow.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Pelvanex.App;

internal sealed partial class NotesWindow
{
    private static readonly SolidColorBrush NightAccent = new(Color.FromRgb(255, 138, 92));
    private static readonly SolidColorBrush NightBody = new(Color.FromRgb(217, 220, 225));
    private static readonly Color SkeletonBase = Color.FromRgb(238, 240, 243);
    private static readonly Color SkeletonLight = Color.FromRgb(247, 248, 250);
    /// <summary>
    /// Frozen brushes cannot change and can be shared by many elements; `skeleton` is left unfrozen
    /// because Pulse changes its Color.
    /// </summary>
    private static readonly SolidColorBrush Placeholder = Frozen(184, 189, 198);
    private static readonly SolidColorBrush ListeningRow = Frozen(254, 241, 236);
    private static readonly SolidColorBrush ChipFill = Frozen(242, 243, 245);
    /// <summary>
    /// Bar heights as fractions of the 22-high row, always indexed modulo the array length.
    /// </summary>
    private static readonly double[] levels = [0.35, 0.7, 1, 0.6, 0.3, 0.85, 0.5];

    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private FrameworkElement Listening(int heard)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        var level = new StackPanel { Orientation = Orientation.Horizontal, Height = 22, VerticalAlignment = VerticalAlignment.Center };
        for (var i = 0; i < 4; i++)
        {
            // The starting scale uses the current beat, so newly built bars match the phase Pulse
            // is already at.
            var height = new ScaleTransform(1, levels[(beat + i * 2) % levels.Length]);
            soundBars.Add(height);
            // A centre transform origin makes each bar grow and shrink around its middle.
            level.Children.Add(new Rectangle { Width = 3, Height = 22, RadiusX = 1.5, RadiusY = 1.5, Fill = Palette.Live,
                Margin = new Thickness(i == 0 ? 0 : 3, 0, 0, 0), RenderTransform = height, RenderTransformOrigin = new(0.5, 0.5) });
        }
        var row = new DockPanel();
        DockPanel.SetDock(level, Dock.Left);
        row.Children.Add(level);
        // The heard-lines counter appears on the right only once at least one line exists.
        if (heard > 0)
        {
            var counter = Ui.Text(Strings.LF("已听到 %lld 句", heard), 12, Palette.Tertiary);
            counter.VerticalAlignment = VerticalAlignment.Center;
            counter.Margin = new Thickness(12, 0, 0, 0);
            DockPanel.SetDock(counter, Dock.Right);
            row.Children.Add(counter);
        }
        var hint = Ui.Text(Strings.L("有人开口后，约半分钟出第一版"), 13, Palette.Ink, null, true);
        hint.VerticalAlignment = VerticalAlignment.Center;
        hint.Margin = new Thickness(12, 0, 0, 0);
        row.Children.Add(hint);
        stack.Children.Add(new Border { Background = ListeningRow, CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 12, 14, 12), Child = row });

        var summary = Ui.Stack(10, Ui.Text(Strings.L("总结")!, 15, Placeholder, FontWeights.Bold, true),
            SkeletonBar(0.94, 10), SkeletonBar(0.8, 10), SkeletonBar(0.56, 10));
        stack.Children.Add(Gap(summary, 22, top: true));

        // A second, faded slot with a blank time suggests later topics.
        var digest = TopicSlot("--:--", [0.4, 0.76]);
        digest.Opacity = 0.6;
        var topics = Ui.Stack(12, Ui.Text(Strings.L("议题")!, 15, Placeholder, FontWeights.Bold, true),
            TopicSlot("00:00", [0.52, 0.88, 0.7]), digest);
        stack.Children.Add(Gap(topics, 22, top: true));

        var chips = new WrapPanel { Margin = new Thickness(0, 26, 0, 0) };
        var tail = Ui.Text(Strings.L("会整理出"), 12, Palette.Tertiary);
        tail.Margin = new Thickness(0, 4, 6, 10);
        chips.Children.Add(tail);
        foreach (var item in new[] { Strings.L("结论"), Strings.L("待办"), Strings.L("人名和术语"), Strings.L("鱼骨图") })
            chips.Children.Add(new Border
            {
                Background = ChipFill, CornerRadius = new CornerRadius(11), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 6),
                Child = Ui.Text(item, 12, Palette.Secondary),
            });
        stack.Children.Add(chips);
        return stack;
    }

    private FrameworkElement SkeletonBar(double fraction, double height)
    {
        // Grid columns take width proportions stably, without having to measure the card
        var bar = new Grid { Height = height };
        // The star columns split the width by the fraction, so the bar needs no measuring.
        // Example: 0.8 gives 0.8* and 0.2*, and the Border in column 0 covers 80%. The corner
        // radius is half the height, at most 6.
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fraction, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - fraction, GridUnitType.Star) });
        bar.Children.Add(new Border { Background = skeleton, CornerRadius = new CornerRadius(Math.Min(6, height / 2)) });
        return bar;
    }

    private FrameworkElement TopicSlot(string time, double[] lines)
    {
        var panel = new StackPanel();
        for (int i = 0; i < lines.Length; i++)
        {
            // The first line is 11 tall, and each later line is 8 tall with a gap of 8.
            var bar = SkeletonBar(lines[i], i == 0 ? 11 : 8);
            panel.Children.Add(Gap(bar, i == 0 ? 0 : 8, top: true));
        }
        var label = Ui.Text(time, 12, Placeholder);
        label.VerticalAlignment = VerticalAlignment.Top;
        label.Margin = new Thickness(0, -2, 12, 0);
        // Tabular numerals keep the placeholder times the same width.
        label.Typography.NumeralAlignment = FontNumeralAlignment.Tabular;
        var content = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(label, Dock.Left);
        content.Children.Add(label);
        content.Children.Add(panel);

        var shape = new Grid();
        // Dash lengths are in stroke-thickness units: 10/3 times 1.5 is a 5-pixel dash, and 8/3
        // times 1.5 is a 4-pixel gap.
        shape.Children.Add(new Rectangle { Stroke = Palette.Line, StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 10.0 / 3, 8.0 / 3 }, RadiusX = 12, RadiusY = 12 });
        shape.Children.Add(content);
        return shape;
    }

    private FrameworkElement Transcript()
    {
        // No play callback or search terms are passed, so timestamps stay plain and nothing is
        // highlighted.
        var lines = app.Live.SessionId is { } id ? app.Store.Get(id)?.Lines ?? new() : new();
        var panel = new StackPanel();
        foreach (var (l, who, ink, place) in Speakers(lines, app.Settings.SpeakerVoices))
            panel.Children.Add(TranscriptRow(l, who, ink, place));
        return panel;
    }
}
