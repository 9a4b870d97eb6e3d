/*
 * Builds the notes panel's bottom bar. The left side shows an eye icon and a sentence about
 * screen-share visibility. The right side shows the shared countdown text, or a badge when the
 * user chose to appear in capture.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Pelvanex.App;

internal sealed partial class NotesWindow
{
    private FrameworkElement Footer()
    {
        // `hidden` is true when the window does show in sharing, either by setting or because
        // hiding it failed.
        bool hidden = app.Settings.ShowInCapture || !hiddenFromCapture;
        var left = Ui.Row(6, Ui.Icon(hidden
            ? "M2.5,10 C2.5,10 5.3,5 10,5 C14.7,5 17.5,10 17.5,10 C17.5,10 14.7,15 10,15 C5.3,15 2.5,10 2.5,10 Z M12.2,10 A2.2,2.2 0 1 1 7.8,10 A2.2,2.2 0 1 1 12.2,10 Z"
            : "M3,3 L17,17 M6.5,6.6 C4.6,7.8 3,10 3,10 C3,10 5.8,15 10,15 C11.3,15 12.5,14.6 13.5,14 M9,5.1 C9.3,5.1 9.7,5 10,5 C14.2,5 17,10 17,10 C17,10 16.4,11.1 15.3,12.3",
            15, Palette.Secondary, false, 1.5), Ui.Text(hidden ? Strings.L("共享屏幕时对方看得到") : Strings.L("屏幕共享里看不到"), 12, Palette.Secondary));
        // dueText is a reused field that Tick updates, so it is removed from the previous footer
        // before being placed again.
        Detach(dueText);
        dueText.FontSize = 12;
        dueText.Foreground = Palette.Secondary;
        dueText.VerticalAlignment = VerticalAlignment.Center;
        FrameworkElement right = !app.Settings.ShowInCapture
            ? dueText
            : Ui.Badge(Strings.L("对方可见"), null, null);
        var bar = Ui.Spread(left, right);
        bar.Height = 40;
        bar.Margin = new Thickness(18, 0, 14, 2);
        return bar;
    }
}
