using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Pelvanex.App;

/// A modal sheet that follows the product's rules: one primary action, the safe choice isn't
/// the default, and Cancel is obvious. System message boxes are not used.
internal static class Dialogs
{
    public static bool Confirm(Window owner, string title, string body, string ok, bool danger) {
        var text = Ui.Text(body, 14, Palette.Body, null, wrap: true);
        return Show(owner, title, text, ok, danger, field: null) is not null;
    }

    public static void Tell(Window owner, string title, string body) {
        var text = Ui.Text(body, 14, Palette.Body, null, wrap: true);
        Show(owner, title, text, Strings.L("知道了"), danger: false, field: null, single: true);
    }

    /// Up to three outcomes, the first one primary: <c>0</c> cancelled, <c>1</c> the default,
    /// <c>2</c> the other. <paramref name="primary"/> is null when only the other choice makes
    /// sense, leaving a single confirming button.
    public static int Choose(Window owner, string title, string body, string primary, string other,
                              Func<Task<string>>? retry = null) {
        var chosen = 0;
        var text = Ui.Text(body, 14, Palette.Body, null, wrap: true);
        // With no primary there is one confirming button labelled with the other choice, so any
        // confirmation maps to 2 and never to 1.
        if (primary is null) return Show(owner, title, text, other, danger: false, field: null) is not null ? 2 : 0;
        // The other button closes the sheet without setting the result, so Show returns null and
        // Choose falls back to chosen, which is 2 only when this button was pressed.
        var offer = Ui.Button(other, () => { chosen = 2; Window.GetWindow(text)?.Close(); });
        return Show(owner, title, text, primary, danger: false, field: null,
                     work: retry is null ? null : async () => {
            var again = await retry();
            // A null from retry means the check passed and the sheet may close as the default
            // answer; any text replaces the body and keeps the sheet open for another try.
            if (again is null) return true;
            text.Text = again;
            return false;
        }, secondary: offer) is not null ? 1 : chosen;
    }

    public static string? Prompt(Window owner, string title, string value, string? hint, string ok) {
        var box = new TextBox { Text = value };
        AutomationProperties.SetName(box, title);
        var content = new StackPanel { Children = { Ui.Field(box) } };
        if (hint is not null) {
            var helper = Ui.Helper(hint);
            helper.Margin = new Thickness(0, 8, 0, 0);
            content.Children.Add(helper);
        }
        return Show(owner, title, content, ok, danger: false, field: box);
    }

    /// A sheet of selectable rows. Returns the index of the chosen row, or null when cancelled.
    /// The primary action is Enter, like Prompt.
    public static int? Pick(Window owner, string title,
                             IReadOnlyList<(string Label, string? Note)> options, string ok) {
        // The first row starts selected, so confirming without a click returns 0; an empty list
        // would still return 0 and so needs at least one option.
        var pick = 0;
        var panel = new StackPanel();
        var rows = new List<Border>();

        void Refresh() {
            for (var i = 0; i < rows.Count; i++) {
                rows[i].BorderBrush = i == pick ? Palette.Ink : Palette.Line;
                rows[i].BorderThickness = new Thickness(i == pick ? 1.5 : 1);
            }
        }

        // Index is copied per pass so each handler keeps its own row number rather than the final
        // loop value.
        for (var i = 0; i < options.Count; i++) {
            var index = i;
            StackPanel body = options[i].Note is { } note
                ? Ui.Stack(2, Ui.Text(options[i].Label, 13, Palette.Ink, null, wrap: true), Ui.Helper(note))
                : Ui.Stack(2, Ui.Text(options[i].Label, 13, Palette.Ink, null, wrap: true));

            var row = new Border {
                CornerRadius = new CornerRadius(9), Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 8), Background = Palette.Surface,
                Cursor = Cursors.Hand, Child = body
            };
            // Handled stops the press from reaching the window's drag handler, so clicking a row
            // selects it instead of starting a move.
            row.MouseLeftButtonDown += (_, e) => { pick = index; Refresh(); e.Handled = true; };
            AutomationProperties.SetName(row, options[i].Label);
            rows.Add(row);
            panel.Children.Add(row);
        }

        Refresh();
        return Show(owner, title, panel, ok, danger: false, field: null) is null ? null : pick;
    }

    /// Modal sheet shown over <paramref name="owner"/>, or centred on the screen and kept on top
    /// when there is none. Cancelled returns null; <paramref name="secondary"/> takes the place
    /// of Cancel (used when two answers are both reasonable), and Escape still cancels.
    ///
    /// When <paramref name="work"/> is given, pressing the primary action runs it behind a busy
    /// state and keeps the sheet open until it returns <c>true</c>.
    private static string? Show(Window owner, string title, FrameworkElement content,
                                 string ok, bool danger, TextBox? field,
                                 bool single = false, Button? secondary = null,
                                 Func<Task<bool>>? work = null) {
        string? result = null;
        var dialog = new Window {
            Owner = owner, WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            SizeToContent = SizeToContent.Height, Width = 488,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Topmost = owner is null,
            FontFamily = Palette.Font, Title = title
        };

        Button? primary = null, cancel = null;
        primary = Ui.Button(ok, async () => {
            if (work is not null) {
                // Reads the label out of the button's content, so this relies on Ui.Button putting
                // a TextBlock inside a StackPanel; another content shape throws here.
                var label = ((StackPanel)primary!.Content).Children.OfType<TextBlock>().First();
                // Both buttons are disabled while work runs, so a second press can't start it
                // twice and Cancel can't close the sheet mid-check.
                primary!.IsEnabled = cancel!.IsEnabled = false;
                label.Text = Strings.L("正在检查…");
                var done = await work();
                label.Text = ok;
                primary!.IsEnabled = cancel!.IsEnabled = true;
                // A false result leaves result null and the sheet open, with focus back on the
                // primary button so Enter retries.
                if (!done) {
                    primary!.Focus();
                    return;
                }
            }
            // A sheet without a field returns an empty string rather than null, because callers
            // read null as cancelled.
            result = field?.Text.Trim() ?? "";
            dialog.Close();
        }, danger ? Ui.Kind.Danger : Ui.Kind.Primary);
        // The secondary button takes Cancel's place in the layout, so it is also what the busy
        // state disables.
        cancel = secondary ?? Ui.Button(Strings.L("取消"), dialog.Close);
        primary.IsDefault = true;
        // A secondary button must not act as Cancel, or Escape would count as choosing it; the
        // KeyDown handler below keeps Escape as a plain close that returns null.
        cancel.IsCancel = secondary is null;
        if (secondary is not null) dialog.KeyDown += (_, e) => { if (e.Key == Key.Escape) dialog.Close(); };

        var actions = new Grid();
        actions.ColumnDefinitions.Add(new ColumnDefinition()); // fills, so the two buttons share the width equally
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(primary, 2);
        actions.Children.Add(primary);
        if (single) {
            // With one button, Escape and Enter both land on it, so dismissing a notice always
            // runs the primary path.
            primary.IsCancel = true;
            Grid.SetColumn(primary, 0);
            Grid.SetColumnSpan(primary, 3);
        } else {
            actions.Children.Add(cancel);
        }

        var heading = Ui.Text(title, 20, Palette.Ink, FontWeights.Bold, wrap: true);
        content.Margin = new Thickness(0, 12, 0, 0);

        dialog.Content = new Border {
            Margin = new Thickness(16), Background = Palette.Surface, BorderBrush = Palette.Line,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16),
            Effect = new DropShadowEffect { BlurRadius = 32, ShadowDepth = 8, Opacity = 0.25 },
            Child = new StackPanel {
                Children = {
                    new Border { Padding = new Thickness(24, 24, 24, 24),
                                 Child = new StackPanel { Children = { heading, content } } },
                    new Border { Padding = new Thickness(24, 0, 24, 24), Child = actions }
                }
            }
        };

        dialog.MouseLeftButtonDown += (_, e) => {
            // DragMove throws unless the left button is still down, so the state is checked first
            // and a late release is swallowed.
            if (e.ButtonState != MouseButtonState.Pressed) return;
            try { dialog.DragMove(); } catch { /* fine when released */ }
        };
        dialog.Loaded += (_, _) => {
            if (field is not null) { field.Focus(); field.SelectAll(); }
            else primary.Focus();   // give the button the keyboard, mouse or not
        };

        dialog.ShowDialog();
        return result;
    }
}

/// Picking where to keep the Markdown copy: an Obsidian vault's `Pelvanex` folder, the Documents
/// folder, or anywhere the user points, and showing where a session's copy went.
internal static class FolderExportUi {
    public static string ShortPath(string folder) =>
        FolderExportFormat.ShortPath(folder, ShellName);

    public static void Open(string folder) {
        if (!Directory.Exists(folder)) return;
        // The folder is quoted so paths with spaces reach Explorer as one argument.
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
    }

    public static void Reveal(string file) {
        if (File.Exists(file)) {
            // Explorer's /select switch opens the parent folder with the file highlighted; a
            // missing file falls back to opening its folder if that still exists.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + file + "\"") { UseShellExecute = true });
            return;
        }
        var folder = Path.GetDirectoryName(file);
        if (folder is not null) Open(folder);
    }

    /// Opens the Windows Security page for ransomware protection, where controlled folder
    /// access is set.
    public static void OpenSecurity() {
        try {
            Process.Start(new ProcessStartInfo("windowsdefender://ransomwareprotection")
                { UseShellExecute = true });
        } catch (Exception e) {
            // Only the exception type is logged when the protocol can't be launched, and the
            // failure is otherwise ignored.
            Log.Debug("folder export: security page not opened " + e.GetType().Name);
        }
    }

    /// Offers up to three Obsidian vaults and the Documents folder before the folder picker.
    /// Returns the chosen folder, or null when cancelled.
    public static string? Choose(Window owner, string? current) {
        var rows = new List<(string Label, string? Note, string? Path)>();
        // Each vault offers its own Pelvanex subfolder rather than the vault root; at most three
        // vaults are listed.
        foreach (var vault in FolderExportFormat.ObsidianVaults().Take(3))
            rows.Add((Strings.LF("Obsidian 库「%@」", FolderExportFormat.LastName(vault)),
                      Strings.L("在库里新建 Pelvanex 文件夹"), Path.Combine(vault, "Pelvanex")));
        var docs = FolderExportFormat.DocumentsFolder;
        rows.Add((ShortPath(docs), null, docs));
        // A null path marks the row that opens the system folder picker instead of returning a
        // preset.
        rows.Add((Strings.L("其他文件夹…"), null, null));

        var pick = Dialogs.Pick(owner, Strings.L("存到哪里"),
            [.. rows.Select(o => (o.Label, o.Note))], Strings.L("存到这里"));
        if (pick is null) return null;
        // Rows and the list passed to Pick share order, so the picked index maps straight back to
        // a path.
        if (rows[pick.Value].Path is { } preset) return preset;

        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = Strings.L("会后把纪要和文字记录存成 Markdown 到这里") };
        // Falls back to Documents when there is no current folder or it no longer exists.
        var start = current is not null && Directory.Exists(current) ? current : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (Directory.Exists(start)) dialog.InitialDirectory = start;
        return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
    }

    /// One secondary line under a Result: where the Markdown was saved, with a way to see it, or
    /// why nothing was saved and where to look. Null when this session never reaches the folder.
    public static FrameworkElement? Line(Controller app, Session s) {
        FrameworkElement Grey(string text) => Ui.Text(text, 12, Palette.Tertiary);
        // Null whenever export is off, has no folder, or isn't ready for this session, so nothing
        // is shown.
        if (app.FolderExport is not { On: true, Folder: { } folder } export || !export.Ready(s)) return null;
        var pending = export.IsPending(s.Id);
        FrameworkElement? line = null;
        // A saved file is shown only once nothing is pending, so a rewrite in progress reads as
        // pending rather than done.
        if (export.FileFor(s.Id) is { } file && !pending)
            line = Ui.Row(4, Grey(Strings.LF("已存到 %@ ·", ShortPath(folder))),
                Ui.LinkText(Strings.L("在文件资源管理器中显示"), () => Reveal(file)));
        else if (pending && export.Trouble is not null)
            line = Ui.Row(4, Grey(Strings.L("没存到文件夹 ·")), Ui.LinkText(Strings.L("去设置"), app.ShowFolderSettings));
        else if (pending)
            line = Grey(Strings.LF("整理好后存到 %@", ShortPath(folder)));
        if (line is not null) line.Margin = new Thickness(0, 8, 0, 0);
        return line;
    }

    /// Fields that change `Line`'s output, for the caller's dirty check.
    public static string Key(Controller app, string id) =>
        $"{app.FolderExport.On}|{app.FolderExport.Folder}|{app.Store.Get(id) is { } s && app.FolderExport.Ready(s)}|{app.FolderExport.FileFor(id)}|{app.FolderExport.IsPending(id)}|{app.FolderExport.Trouble?.Kind}";

    /// Asks the shell for a folder's display name, so localized folders read as Explorer shows
    /// them; null when it gives none.
    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string path, uint attributes,
        ref FileInfo info, uint size, uint flags);

    /// <summary>
    /// Asks SHGetFileInfo to fill DisplayName.
    /// </summary>
    private const uint DisplayNameFlag = 0x200;

    /// <summary>
    /// Field order and the fixed 260 and 80 character buffers match the native SHFILEINFOW layout
    /// the call writes into.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct FileInfo
    {
        public IntPtr Icon;
        public int IconIndex;
        public uint Attributes;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 260)]
        public string DisplayName;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 80)]
        public string TypeName;
    }

    private static string? ShellName(string path) {
        var information = new FileInfo();
        // A zero return means the shell failed, and an empty name is treated the same, so
        // ShortPath gets null.
        return SHGetFileInfo(path, 0, ref information, (uint)System.Runtime.InteropServices.Marshal.SizeOf<FileInfo>(),
                              DisplayNameFlag) != IntPtr.Zero && information.DisplayName is { Length: > 0 } name
            ? name : null;
    }

}
