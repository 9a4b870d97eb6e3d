/*
 * Turns transcript lines into labelled rows. Speakers walks the lines in time order and yields,
 * for each one, the speaker label, colour and place flag to show. It sets them only when the
 * speaker identity differs from the previous line's, so consecutive lines read as one block.
 * TranscriptRow renders a single line with that heading, an optional clickable timestamp, the
 * source text and any translation. PlaceTag draws the room or computer tag, and Mark highlights
 * search terms inside a text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Pelvanex.App;

internal sealed partial class NotesWindow
{
    internal static IEnumerable<(TranscriptLine Line, string? Speaker, Brush? Ink, bool Place)> Speakers(IReadOnlyList<TranscriptLine> lines, bool voices)
    {
        // With voices off the map is empty, so every remote line keys as "them" and a new label
        // starts only when the speaker switches between you and the other side.
        var numbers = voices ? SpeakerLabels.Numbers(lines) : [];
        var both = Places.HeardBoth(lines);
        string? last = null;
        foreach (var l in lines.OrderBy(x => x.T))
        {
            // The identity key combines the speaker number and, when both places were heard, the
            // route. Example: a line numbered 2 heard via "room" keys as "n2|room", so a later
            // line with the same number from another route starts a new labelled block. Own lines
            // are always "me", whatever their route.
            var who = l.Speaker == "me" ? "me" : (numbers.TryGetValue(l.Id, out var n) ? $"n{n}" : "them") + (both ? "|" + l.Via : "");
            string? label = null;
            Brush? ink = null;
            // restating the place at every paragraph is a sidebar, not a mark - only where who is speaking changed
            var place = false;
            if (who != last)
            {
                // The place tag appears only on remote lines, and only in sessions where both
                // places occur.
                place = both && l.Speaker != "me";
                // Label priority: own lines, then numbered speakers with their palette colour,
                // then an "unidentified" label. That last label is used only when some numbering
                // exists and the line is not from the room; an unnumbered room line gets no label.
                if (who == "me") { label = Strings.L("你"); ink = Palette.AccentText; }
                else if (numbers.TryGetValue(l.Id, out var k)) { label = Strings.LF("说话人 %lld", k); ink = Palette.Speaker(k); }
                else if (numbers.Count > 0 && l.Via != "room") { label = Strings.L("未识别"); ink = Palette.Tertiary; }
            }
            // `last` is updated on every line, so a label reappears only where the identity
            // changes.
            last = who;
            yield return (l, label, ink, place);
        }
    }

    internal static FrameworkElement TranscriptRow(TranscriptLine l, string? who = null, Brush? ink = null, bool place = false, Action<double>? play = null, IReadOnlyList<string>? terms = null, bool found = false)
    {
        // A row that starts a labelled or tagged block gets a top margin of 6, separating it from
        // the previous speaker's rows.
        var row = new StackPanel { Margin = new Thickness(0, who is null && !place ? 0 : 6, 0, 12) };
        var time = Ui.Text(Languages.Clock(l.T), 12, play is null ? Palette.Tertiary : Palette.TimeLink);
        // With a play callback the timestamp becomes a link that plays from l.T; Transcript in
        // this window passes none, so its timestamps are plain.
        if (play is not null)
        {
            time.Tag = "time";
            time.Cursor = Cursors.Hand;
            time.ToolTip = Strings.L("从这里播放");
            // Marking the event handled keeps the click from reaching ancestor handlers, such as
            // this window's drag handler on the same button.
            time.MouseLeftButtonDown += (_, e) => { e.Handled = true; play(l.T); };
            time.MouseEnter += (_, _) => time.TextDecorations = TextDecorations.Underline;
            time.MouseLeave += (_, _) => time.TextDecorations = null;
            // Screen readers get a name that combines the action and the time shown.
            System.Windows.Automation.AutomationProperties.SetName(time, Strings.L("从这里播放") + " " + time.Text);
        }
        var heading = Ui.Row(8, time);
        // Each insert goes to index 0 in turn, so the final order is label, place tag, time.
        if (place) heading.Children.Insert(0, PlaceTag(l));
        if (who is not null) heading.Children.Insert(0, Ui.Text(who, 12, ink ?? Palette.Secondary));
        // Every child after the first gets a left margin of 8, except a place tag right after a
        // label, which gets 6. Example: label, tag and time give the tag 6 and the time 8.
        for (int i = 1; i < heading.Children.Count; i++)
            ((FrameworkElement)heading.Children[i]).Margin = new Thickness(i == 1 && place && who is not null ? 6 : 8, 0, 0, 0);
        row.Children.Add(heading);
        // A differing, non-empty translation becomes the main 15-size line, and the source shrinks
        // to 13 in the secondary colour above it.
        var translated = !string.IsNullOrEmpty(l.Dst) && l.Dst != l.Src;
        row.Children.Add(Gap(Mark(Ui.Text(l.Src, translated ? 13 : 15, translated ? Palette.Secondary : Palette.Ink, null, true), terms ?? [], found), 3, top: true));
        if (translated)
            row.Children.Add(Gap(Mark(Ui.Text(l.Dst!, 15, Palette.Ink, null, true), terms ?? [], found), 2, top: true));
        return row;
    }

    internal static FrameworkElement PlaceTag(TranscriptLine l)
    {
        var room = l.Via == "room";
        var tag = new Border
        {
            Background = room ? Palette.Mica : Brushes.Transparent,
            BorderBrush = room ? Brushes.Transparent : Palette.Line,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 0, 5, 1), VerticalAlignment = VerticalAlignment.Center,
        };
        tag.Child = Ui.Text(Places.Place(l), 11, Palette.Secondary);
        tag.ToolTip = room ? Strings.L("会议室的麦克风听到的") : Strings.L("电脑里放出来的");
        return tag;
    }

    /// <summary>Highlights every occurrence of <paramref name="terms"/> in <paramref name="t"/>.</summary>
    internal static TextBlock Mark(TextBlock t, IReadOnlyList<string> terms, bool current)
    {
        // With no terms or no matches the TextBlock is returned untouched, keeping its plain Text.
        if (terms.Count == 0) return t;
        var text = t.Text;
        var spans = TranscriptSearch.Spans(text, terms);
        if (spans.Count == 0) return t;
        // The text is rebuilt as runs: plain text between matches and a highlighted run per match,
        // with stronger colours when `current` is set. Example: "abcdef" with span (1,2) becomes
        // "a", a marked "bc", then "def".
        t.Inlines.Clear();
        int last = 0;
        foreach (var (at, length) in spans)
        {
            if (at > last) t.Inlines.Add(new System.Windows.Documents.Run(text[last..at]));
            t.Inlines.Add(new System.Windows.Documents.Run(text.Substring(at, length)) { Background = current ? Palette.Live : Palette.AccentPale, Foreground = current ? Brushes.White : Palette.AccentText });
            last = at + length;
        }
        if (last < text.Length) t.Inlines.Add(new System.Windows.Documents.Run(text[last..]));
        return t;
    }
}
