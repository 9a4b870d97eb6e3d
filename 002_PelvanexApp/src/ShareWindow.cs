using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Pelvanex;

namespace Pelvanex.App;

/// The share panel. A dialog that uploads the session and hands back a
/// link, optionally protected by a password, and later shows how often
/// that link was viewed or closes it again.
internal sealed class ShareWindow : Window
{
    private readonly Session session;
    private readonly ShareClient client;
    private readonly ContentControl body = new();
    private Step step;
    private ShareRecord? record;
    private string failure = "";
    private ShareScope scope;
    private int days = 7;
    private bool names;
    private bool usePassword = true;
    /// Generated once when the page opens. Switching back and forth
    /// keeps the same code, and cancel discards it.
    private string password = SharePassword.Make();
    /// Loaded when the panel opens on an existing share. Null stands
    /// for "shared, but can't say".
    private int? views;
    private bool confirmRevoke;
    private string? copied;
    /// Collapses the three options behind one summary line.
    private bool showOptions;

    private static readonly FontFamily Mono =
        new("Cascadia Mono, Consolas, Courier New");

    private bool HasNotes => session.Notes is { IsEmpty: false };
    private bool HasLines => session.Lines.Any(l => l.Src.Length > 0);

    public static void Open(Window owner, Session s, RelayClient relay) =>
        new ShareWindow(owner, s, new ShareClient(relay)).ShowDialog();

    private ShareWindow(Window owner, Session s, ShareClient client)
    {
        session = s;
        this.client = client;
        Owner = owner;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.Height;
        Width = 488;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = Palette.Font;
        Title = Strings.L("分享这场会议");

        // The card carries both rim and shadow.
        var card = new Border
        {
            Margin = new Thickness(16),
            Background = Palette.Surface,
            BorderBrush = Palette.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 32, ShadowDepth = 8, Opacity = 0.25
            },
            Padding = new Thickness(24),
            Child = body,
        };
        Content = card;

        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove throws if the button has already been released by the time it runs.
                // Swallowing the exception only loses that drag.
                try { DragMove(); }
                catch { }
            }
        };
        KeyDown += (_, e) =>
        {
            // Escape is ignored during the upload. If the dialog closed while the Share call was
            // pending, the await would come back and render into a window that is already gone.
            if (e.Key == Key.Escape && step != Step.Working) Close();
        };

        // A session with no transcript lines can only share notes, so the scope is forced to
        // Notes. In that case the scope choice is never shown.
        if (!HasLines) scope = ShareScope.Notes;
        // The default term depends on the plan at the moment the panel opens. PlanChanged corrects
        // it later if the plan changes while the panel is open.
        days = ShareClient.DefaultDays(client.Paid);

        // An existing share is looked up: the panel reopens on its state
        // while the link is still live.
        var existing = ShareStore.Read(s.Id);
        // A stored share that is no longer live is ignored, and the panel opens on the settings as
        // if nothing had been shared.
        if (existing is not null && existing.IsLive())
        {
            record = existing;
            step = Step.Done;
            LoadViews(existing);
        }

        // Sign-in or purchase while open enables "永久" in place. Loss of
        // the account falls back to a term that is still offered.
        client.Relay.Changed += PlanChanged;
        // The relay outlives this dialog. Unsubscribing on Closed keeps a closed window from being
        // held alive and re-rendered by later plan changes.
        Closed += (_, _) => client.Relay.Changed -= PlanChanged;

        client.Relay.RefreshAccount();
        Render();
    }

    /// <summary>
    /// Changed can fire off the UI thread, so the work is marshalled to the dispatcher before
    /// touching fields or controls.
    /// </summary>
    private void PlanChanged() => Dispatcher.BeginInvoke(() =>
    {
        // A sign-out that takes the chosen term away must not leave it
        // selected to be submitted: the server would refuse it.
        if (!ShareClient.Offered(days, client.Paid))
        {
            // One day is the fallback term, used because it stays offered after the plan is lost.
            days = 1;
            // Only the settings screen shows the term, so other steps keep their content.
            if (step == Step.Settings) Render();
            return;
        }
        // Paying enables the row, but a user who opened the panel
        // before signing in has an options row that never offered it.
        if (step == Step.Settings && showOptions) Render();
    });

    /// <summary>
    /// Done without a record falls through to Settings. That case arises when LoadViews drops an
    /// expired share.
    /// </summary>
    private void Render() => body.Content = step switch
    {
        Step.Working => Working(),
        Step.Done when record is { } r => Done(r),
        Step.Failed => Failed(),
        _ => Settings(),
    };

    // ---- steps ---------------------------------------------------------

    private FrameworkElement Settings()
    {
        var stack = new StackPanel();
        stack.Children.Add(Header(Strings.L("分享这场会议")));

        if (HasNotes && HasLines)
        {
            var heading = Ui.Text(Strings.L("分享内容"), 12, Palette.Secondary,
                FontWeights.Bold, wrap: true);
            heading.Margin = new Thickness(0, 16, 0, 8);
            stack.Children.Add(heading);
            stack.Children.Add(Ui.Segmented(
                new[]
                {
                    ("full", Strings.L("纪要和对话")),
                    ("notes", Strings.L("只分享纪要")),
                },
                ShareProjection.Name(scope),
                v => scope = v == "notes" ? ShareScope.Notes : ShareScope.Full));
        }

        // The three options cost a row apiece on every open of the
        // panel, and most opens ship the defaults unchanged, so they
        // collapse behind one summary line until asked for.
        Button? go = null;
        TextBlock? note = null;
        void Refresh()
        {
            // go and note are assigned further down this method, before any control can call
            // Refresh. The null-forgiving operators depend on that order.
            go!.IsEnabled = CanGo;
            note!.Text = Uploaded();
        }
        if (showOptions)
        {
            stack.Children.Add(Options(Refresh));
        }
        else
        {
            // The summary line reflects the current option values, so changes made before the
            // options were collapsed still show.
            var summary = Ui.Text(ShareText.Summary(usePassword, days, names), 13, Palette.Secondary);
            summary.VerticalAlignment = VerticalAlignment.Center;
            var change = Small(Ui.Button(Strings.L("更改"), () =>
            {
                showOptions = true;
                Render();
            }, Ui.Kind.Standard, null, 28));
            stack.Children.Add(new DockPanel
            {
                Margin = new Thickness(0, 16, 0, 0),
                Children = { change, summary },
            });
            DockPanel.SetDock(change, Dock.Right);
            change.Margin = new Thickness(8, 0, 0, 0);
        }
        note = Ui.Text(Uploaded(), 12, Palette.Tertiary,
            wrap: true);
        note.Margin = new Thickness(0, 16, 0, 0);
        stack.Children.Add(note);

        go = Ui.Button(Strings.L("生成并复制"), Go, Ui.Kind.Primary, null, 36);
        go.IsEnabled = CanGo;
        stack.Children.Add(Buttons(Ui.Button(Strings.L("取消"), Close, Ui.Kind.Standard, null, 36), go));
        return stack;
    }

    /// <summary>
    /// The length is measured after trimming, and Go sends the trimmed value, so padding spaces
    /// never count toward the six-character minimum. With the switch off, any password text is
    /// ignored.
    /// </summary>
    private bool CanGo => !usePassword || password.Trim().Length >= 6;

    private string Uploaded() => usePassword
        ? Strings.LF("内容会上传到 %@，拿到链接和密码的人都能看。", client.Host)
        : Strings.LF("内容会上传到 %@，拿到链接的人都能看。", client.Host);

    private FrameworkElement Options(Action changed)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        var field = new TextBox { Text = password, FontFamily = Mono };
        AutomationProperties.SetName(field, Strings.L("用密码保护"));
        // Each keystroke re-checks CanGo and rewrites the upload note, so the Go button turns off
        // as soon as the password drops below six characters.
        field.TextChanged += (_, _) => { password = field.Text; changed(); };

        // Setting field.Text raises TextChanged, so a new password also passes through the same
        // update path.
        var fresh = Small(Ui.Button(Strings.L("换一个"), () => field.Text = SharePassword.Make(),
            Ui.Kind.Standard, null, 32));
        fresh.Margin = new Thickness(8, 0, 0, 0);
        var pwRow = new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 10),
            Visibility = usePassword ? Visibility.Visible : Visibility.Collapsed,
            Children = { fresh, Ui.Field(field) },
        };
        DockPanel.SetDock(fresh, Dock.Right);
        stack.Children.Add(Row(Strings.L("用密码保护"), Ui.Switch(usePassword, on =>
        {
            usePassword = on;
            pwRow.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            changed();
        }, Strings.L("用密码保护"))));
        stack.Children.Add(pwRow);

        var paid = client.Paid;
        var choice = Ui.Choice(
            ShareClient.PaidDays.Select(d => (d.ToString(), ShareText.DaysOption(d, paid))),
            days.ToString(), v => days = int.Parse(v), width: 190,
            enabled: v => ShareClient.Offered(int.Parse(v), paid));
        stack.Children.Add(Row(Strings.L("有效期"), choice));

        stack.Children.Add(Row(
            Strings.L("显示说话人名字"),
            Ui.Switch(names, on => names = on, Strings.L("显示说话人名字"))));
        return stack;
    }

    private async void Go()
    {
        step = Step.Working;
        Render();
        var options = new ShareClient.Options
        {
            Scope = scope,
            Days = days,
            Names = names,
            Password = usePassword ? password.Trim() : null,
        };
        switch (await client.Share(session, options))
        {
            case ShareClient.Outcome.Shared s:
                record = s.Record;
                // A link just made starts at zero views, not null. Null would make the status read
                // as "shared, but can't say".
                views = 0;
                // A fresh share must not inherit a revoke confirmation left over from an earlier
                // record.
                confirmRevoke = false;
                step = Step.Done;
                // Copying is the flow's finish: a successful upload goes
                // straight to the clipboard.
                Copy(ShareText.Clipboard(s.Record, SessionStore.DisplayTitle(session)), "all");
                break;
            case ShareClient.Outcome.Failed f:
                failure = ShareText.Message(f.Code, client.Host);
                step = Step.Failed;
                break;
        }
        Render();
    }

    private FrameworkElement Working()
    {
        var stack = new StackPanel { Children = { Header(Strings.L("分享这场会议")) } };
        var text = Ui.Text(Strings.L("正在上传…"), 13, Palette.Secondary, wrap: true);
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.Margin = new Thickness(0, 36, 0, 36);
        stack.Children.Add(text);
        return stack;
    }

    private FrameworkElement Done(ShareRecord r)
    {
        var stack = new StackPanel();
        // Repeating the word the button already said would say it twice.
        stack.Children.Add(Header(copied == "all"
            ? (r.Password is null ? Strings.L("链接已复制") : Strings.L("链接和密码已复制"))
            : Strings.L("已分享")));
        // A monospace value on its own row beside a single Copy.
        var value = new TextBox
        {
            // Wrapped, because getting this code wrong is the one way a
            // protected link fails, and the address is long: wrapping
            // shows the whole of it without a scrollbar or a second
            // control.
            Text = r.Password is { } pw ? $"{r.Url}\n" + Strings.LF("密码：%@", pw) : r.Url,
            IsReadOnly = true, BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontFamily = Mono, FontSize = 12, Foreground = Palette.Ink,
            TextWrapping = TextWrapping.Wrap, Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var chip = new Border
        {
            Background = Palette.Mica, CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 6, 8, 6), Child = value,
        };
        var copy = CopyButton(r);
        copy.Margin = new Thickness(8, 0, 0, 0);
        copy.VerticalAlignment = VerticalAlignment.Center;
        var row = new DockPanel
        {
            Margin = new Thickness(0, 16, 0, 0),
            Children = { copy, chip },
        };
        DockPanel.SetDock(copy, Dock.Right);
        stack.Children.Add(row);
        // Own line: the value above can wrap to two lines, and the
        // baseline-centred row then strands this one beside the second.
        var status = Ui.Text(
            ShareText.Status(r, views), 12, Palette.Secondary,
            wrap: true);
        status.Margin = new Thickness(0, 10, 0, 0);
        stack.Children.Add(status);

        stack.Children.Add(new Border
        {
            Height = 1, Background = Palette.Line,
            Margin = new Thickness(0, 16, 0, 0),
        });
        if (confirmRevoke)
        {
            var warning = Ui.Text(Strings.L("关闭后链接立即失效"), 13, Palette.Ink,
                FontWeights.Bold, wrap: true);
            warning.Margin = new Thickness(0, 14, 0, 0);
            stack.Children.Add(warning);
            stack.Children.Add(Ui.Text(Strings.L("已经打开过的人可能留有副本。"), 12, Palette.Tertiary,
                wrap: true));
            stack.Children.Add(Buttons(
                Ui.Button(Strings.L("暂不关闭"), () => { confirmRevoke = false; Render(); }, Ui.Kind.Standard, null, 36),
                Ui.Button(Strings.L("关闭链接"), () => Revoke(r), Ui.Kind.Danger, null, 36)));
        }
        else
        {
            // The extra actions are secondary to copying.
            var revoke = Small(Ui.Button(Strings.L("关闭链接"), () =>
            {
                confirmRevoke = true; Render();
            }, Ui.Kind.Standard, null, 32));
            var open = Small(Ui.Button(Strings.L("在浏览器中打开"), () => OpenLink(r), Ui.Kind.Standard, null, 32));
            var done = Small(Ui.Button(Strings.L("完成"), Close, Ui.Kind.Primary, null, 32));
            done.IsDefault = true;
            open.Margin = new Thickness(0, 0, 8, 0);
            var right = Ui.Row(0, open, done);
            var actions = Ui.Spread(revoke, right);
            actions.Margin = new Thickness(0, 14, 0, 0);
            stack.Children.Add(actions);
        }
        return stack;
    }

    /// Copy takes the whole on-demand bundle. The More button is a
    /// peer in the same group, not a hidden second copy path:
    /// keyboard and assistive technologies can choose link or code
    /// separately.
    private FrameworkElement CopyButton(ShareRecord r)
    {
        var main = Small(Ui.Button(copied is null ? Strings.L("复制") : Strings.L("已复制"), () =>
        {
            Copy(ShareText.Clipboard(r, SessionStore.DisplayTitle(session)), "all");
            Render();
        }, Ui.Kind.Standard, null, 32));
        // Link-only copy with no code is plain Copy: offering the same
        // action again behind a chevron would be noise.
        if (r.Password is not { } pw) return main;
        Button? more = null;
        // The chevron button has an empty label. Its text block is collapsed below, leaving only
        // the icon, and its tooltip doubles as the accessible name.
        more = Ui.Button("", () =>
        {
            var menu = new ContextMenu
            {
                PlacementTarget = more, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                FontFamily = Palette.Font,
            };
            var linkOnly = new MenuItem { Header = Strings.L("只复制链接") };
            linkOnly.Click += (_, _) => { Copy(r.Url, "link"); Render(); };
            menu.Items.Add(linkOnly);
            var codeOnly = new MenuItem { Header = Strings.L("只复制密码") };
            codeOnly.Click += (_, _) => { Copy(pw, "password"); Render(); };
            menu.Items.Add(codeOnly);
            menu.IsOpen = true;
        }, Ui.Kind.Standard, "M6,8 L10,12 L14,8", 32);
        more.MinWidth = 0;
        more.Width = 32;
        more.Padding = new Thickness(0);
        // The cast assumes Ui.Button puts its content in a StackPanel. Any other layout would
        // throw here.
        foreach (var label in ((StackPanel)more.Content).Children.OfType<TextBlock>())
            label.Visibility = Visibility.Collapsed;
        more.ToolTip = Strings.L("只复制链接") + " / " + Strings.L("只复制密码");
        AutomationProperties.SetName(more, (string)more.ToolTip);
        more.Margin = new Thickness(4, 0, 0, 0);
        return Ui.Row(0, main, more);
    }

    private async void Revoke(ShareRecord r)
    {
        // The dialog closes only when the revoke succeeds. On failure the record and confirmRevoke
        // are both kept, and Retry in Failed relies on them to send the revoke again.
        if (await client.Revoke(r, session.Id)) Close();
        else
        {
            failure = Strings.L("没能关闭链接，请检查网络后再试。");
            step = Step.Failed;
            Render();
        }
    }

    /// A bare number. A share the server no longer calls live is
    /// trusted as final: the record goes, and the panel reopens on the
    /// offer rather than on a live link that no longer exists. Any
    /// other failure is "can't say", not "gone".
    private async void LoadViews(ShareRecord r)
    {
        var stats = await client.GetStats(r.Id);
        // GetStats runs without awaiting from the constructor, so by the time it returns the user
        // may have revoked the link or made a new share. The reference check drops a stale answer
        // for a record that is no longer the one shown. A null result leaves the view count
        // unknown rather than ending the share. A Working or Failed screen is left as it is, since
        // Retry in Failed still needs the record.
        if (stats is null || !ReferenceEquals(record, r) || step is Step.Working or Step.Failed) return;
        if (stats.State != "live")
        {
            // The server saying the share is not live is taken as final, so the stored record is
            // removed locally as well.
            ShareStore.Remove(session.Id);
            record = null;
            step = Step.Settings;
        }
        else
        {
            views = stats.Views;
        }
        // The step may have moved on while the stats were loading. Re-rendering only in Settings
        // or Done keeps a Working or Failed screen from being replaced under the user.
        if (step is Step.Settings or Step.Done) Render();
    }

    /// The link is opened through the relay. Only http and https
    /// addresses are ever opened that way.
    private void OpenLink(ShareRecord r)
    {
        // A URL that cannot be parsed, or has any other scheme, is silently not opened.
        if (Uri.TryCreate(r.Url, UriKind.Absolute, out var uri) &&
            uri.Scheme is "https" or "http")
            client.Relay.OpenUrl(uri);
    }

    private FrameworkElement Failed()
    {
        var stack = new StackPanel { Children = { Header(Strings.L("没有分享出去")) } };
        var message = Ui.Text(
            failure, 13, Palette.Ink, wrap: true);
        message.Margin = new Thickness(0, 14, 0, 0);
        stack.Children.Add(message);
        var retry = Ui.Button(Strings.L("重试"), () =>
        {
            // In Failed, Retry has to repeat whichever action failed. A kept record with
            // confirmRevoke still set means the revoke call failed, so the revoke runs again.
            // Anything else was an upload, and Go runs again with the current options.
            if (record is { } existing && confirmRevoke) Revoke(existing);
            else Go();
        }, Ui.Kind.Primary, null, 36);
        stack.Children.Add(Buttons(Ui.Button(Strings.L("关闭"), Close, Ui.Kind.Standard, null, 36), retry));
        return stack;
    }

    // ---- pieces --------------------------------------------------------

    private FrameworkElement Header(string title)
    {
        var stack = new StackPanel();
        stack.Children.Add(Ui.Text(title, 20, Palette.Ink, FontWeights.Bold, wrap: true));
        // The session's display title goes underneath.
        var subtitle = Ui.Text(SessionStore.DisplayTitle(session), 12, Palette.Secondary);
        subtitle.Margin = new Thickness(0, 4, 0, 0);
        stack.Children.Add(subtitle);
        return stack;
    }

    private static FrameworkElement Row(string title, FrameworkElement control)
    {
        var label = Ui.Text(title, 13, Palette.Ink);
        label.VerticalAlignment = VerticalAlignment.Center;
        control.VerticalAlignment = VerticalAlignment.Center;
        var row = new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 10),
            LastChildFill = true,
        };
        row.Children.Add(control);
        DockPanel.SetDock(control, Dock.Right);
        row.Children.Add(label);
        return row;
    }

    /// The same bottom bar as Settings, so the common first action does
    /// not move when the panel changes step. The primary one is the
    /// default button, so Enter acts on it.
    private static FrameworkElement Buttons(Button secondary, Button primary)
    {
        // Buttons sets IsDefault on the primary button, so Enter triggers it.
        primary.IsDefault = true;
        // Two equal columns with a fixed gap between them.
        var grid = new Grid { Margin = new Thickness(0, 20, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(primary, 2);
        grid.Children.Add(secondary);
        grid.Children.Add(primary);
        return grid;
    }

    /// Compact padding for the small secondary buttons.
    private static Button Small(Button b)
    {
        b.MinWidth = 0;
        b.Padding = new Thickness(12, 0, 12, 0);
        b.HorizontalAlignment = HorizontalAlignment.Left;
        return b;
    }

    // ---- copy ----------------------------------------------------------

    private void Copy(string text, string what)
    {
        // copied is set only after SetText succeeds, so the "copied" labels never claim a copy
        // that failed.
        try { Clipboard.SetText(text); copied = what; }
        // The clipboard is busy: the panel simply doesn't say "copied".
        catch (Exception e) { Pelvanex.Log.Debug($"share: copy failed {e.GetType().Name}"); }
    }

    private enum Step { Settings, Working, Done, Failed }
}
