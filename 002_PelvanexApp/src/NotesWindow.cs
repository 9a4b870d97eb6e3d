/*
 * Sets up a borderless, transparent, topmost window that does not take focus, and keeps its shared
 * state. The constructor wires events, positions the window with Place and draws it with Render. A
 * one-second clock runs only while the window is visible and updates the time texts and the
 * placeholder pulse. Refresh collapses bursts of requests into one background Render. The
 * TextBlocks clockText, dueText, endingDetail and endingNotice are created once, rewritten by Tick
 * and moved between rebuilt regions with Detach.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Pelvanex.App;

internal sealed partial class NotesWindow : Window
{
    private readonly Controller app;
    private string? builtFor;
    private bool hiddenFromCapture;
    private string? headerKey;
    private string? tabsKey;
    private string? barsKey;
    private string? endingKey;
    private int beat;
    private readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(1) };
    private ContentControl header = new();
    private ContentControl bars = new();
    private ContentControl live = new();
    private ContentControl tabs = new();
    private ContentControl footer = new();
    private ScrollViewer scroll = new();
    private string tab = "notes";
    private ContentControl ending = new();
    private readonly TextBlock endingDetail = Ui.Text("", 12, Palette.Secondary, null, true);
    private readonly TextBlock endingNotice = Ui.Text("", 13, Brushes.White, FontWeights.SemiBold);
    private readonly List<ScaleTransform> soundBars = [];
    private readonly SolidColorBrush skeleton = new(SkeletonBase);

    public NotesWindow(Controller app)
    {
        this.app = app;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        FontFamily = Palette.Font;
        Title = Strings.L("Pelvanex");
        SourceInitialized += (_, _) =>
        {
            // The non-activating style and the capture setting both need the native window, which
            // exists only from SourceInitialized onward.
            Native.MakeNonActivating(this);
            ApplyCaptureSetting();
        };
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                // DragMove throws if the button is no longer pressed when it runs; that exception
                // is ignored.
                try { DragMove(); } catch { }
            }
        };
        clock.Tick += (_, _) => { Tick(); Pulse(); };
        IsVisibleChanged += (_, _) => { if (IsVisible) clock.Start(); else clock.Stop(); };
        SizeChanged += (_, e) =>
        {
            // Subtitle windows size to their content height, so the bottom edge is kept fixed
            // here. The first time, or before Place has seen a real height, the window is set from
            // the work-area bottom; after that Top shifts by the height change. Example: a height
            // going from 80 to 120 moves Top up by 40.
            if (!Subtitles || !e.HeightChanged) return;
            if (e.PreviousSize.Height <= 0 || !placedSubtitles)
            {
                Top = SystemParameters.WorkArea.Bottom - e.NewSize.Height - 16 + 14;
                placedSubtitles = true;
            }
            else Top -= e.NewSize.Height - e.PreviousSize.Height;
        };
        Place();
        Render();
    }

    private bool Subtitles => app.Settings.View == "subtitles";

    /// <summary>The bottom of a subtitles window is fixed, which it can only be known after it has been laid out.</summary>
    private bool placedSubtitles;

    public void Place()
    {
        var area = SystemParameters.WorkArea;
        if (Subtitles)
        {
            SizeToContent = SizeToContent.Height;
            MinHeight = 80;
            MinWidth = 480;
            // The width is the smaller of 900 and the work-area width minus 48, plus 28, centred.
            // Example: a 1920-wide area gives 928.
            Width = Math.Min(900, area.Width - 48) + 28;
            Left = area.Left + (area.Width - Width) / 2;
            // Before the first layout ActualHeight is 0, so MinHeight is used and placedSubtitles
            // stays false, which lets SizeChanged place the window again once it has been laid
            // out.
            Top = area.Bottom - Math.Max(ActualHeight, MinHeight) - 16 + 14;
            placedSubtitles = ActualHeight > 0;
        }
        else
        {
            SizeToContent = SizeToContent.Manual;
            MinHeight = 360;
            MinWidth = 340;
            Width = 428;
            // Example: a 1040-high work area gives min(820, 1008) plus 28, which is 848, with the
            // window pinned near the top-right.
            Height = Math.Min(820, area.Height - 32) + 28;
            Left = area.Right - Width - 16 + 14;
            Top = area.Top + 16 - 14;
        }
    }

    public void ApplyCaptureSetting()
    {
        var hidden = Native.SetCaptureVisible(this, app.Settings.ShowInCapture);
        // hiddenFromCapture is true only when hiding was requested and the native call reported
        // that it worked.
        hiddenFromCapture = hidden && !app.Settings.ShowInCapture;
        if (!hidden && !app.Settings.ShowInCapture)
            Log.Debug("notes window: could not hide from capture, shown as visible");
        Render();
    }

    /// <summary>Coalesce the many UI events that each want a re-render.</summary>
    private bool renderQueued;
    public void Refresh()
    {
        // Extra calls made before the dispatch runs return here; the flag is cleared before
        // Render, so a request raised during Render queues another pass.
        if (renderQueued) return;
        renderQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            renderQueued = false;
            Render();
        });
    }

    private void Collapse()
    {
        Hide();
        app.CollapsedWhileListening();
    }

    private void Tick()
    {
        var s = app.Live.SessionId is { } id ? app.Store.Get(id) : null;
        // The clock shows time since the session started, and is empty when not listening or when
        // there is no session.
        clockText.Text = app.Live.Listening && s is not null ? Languages.Clock((DateTimeOffset.Now - s.StartedAt).TotalSeconds) : "";
        dueText.Text = Due() ?? "";
        if (app.Ending is { } e)
        {
            // Both texts are updated so whichever is on screen, the strip in the panel or the
            // notice in subtitles, shows the current seconds.
            endingDetail.Text = Strings.LF("%lld 秒后结束会议并整理纪要", Controller.EndingLeft(e));
            endingNotice.Text = app.EndingTitle(e) + " · " + Strings.LF("%lld 秒后结束", Controller.EndingLeft(e));
        }
    }

    private string? Due()
    {
        // The due text says notes are being organised while existing notes are updated. Otherwise
        // it shows the seconds until the next update rounded up, at least 1. Example: 2.3 s gives
        // 3, and an overdue time gives 1.
        if (app.Notes.Status == NotesEngine.State.Updating && !app.Notes.Notes.IsEmpty)
            return Strings.L("正在整理纪要…");
        if (app.Notes.NextUpdate is { } next && app.Live.Listening)
            return Strings.LF("%@ 秒后更新", Math.Max(1, (int)Math.Ceiling((next - DateTime.UtcNow).TotalSeconds)));
        return null;
    }

    private readonly TextBlock clockText = Ui.Text("", 13, Palette.Secondary, null);
    private readonly TextBlock dueText = Ui.Text("", 12, Palette.Tertiary);

    private FrameworkElement EndingStrip()
    {
        // An empty Border rather than null keeps the ending region present with nothing visible.
        if (!app.Live.Listening) return new Border();
        if (app.ConfirmingEnd) return ConfirmEnd();
        var pending = app.Ending;
        if (pending is null) return new Border();
        Detach(endingDetail);
        var buttons = Ui.Row(8, Ui.Button(Strings.L("继续记录"), app.KeepRecording, Ui.Kind.Primary, null, 32),
            Ui.Button(Strings.L("现在结束"), () => app.StopListening(), Ui.Kind.Standard, null, 32));
        var text = Ui.Stack(3, Ui.Text(app.EndingTitle(pending), 14, Palette.Ink, FontWeights.Bold, true), endingDetail);
        buttons.Margin = new Thickness(0, 10, 0, 0);
        text.Children.Add(buttons);
        Tick();
        return new Border { Background = Palette.AccentPale, CornerRadius = new CornerRadius(12), Padding = new Thickness(14), Margin = new Thickness(12, 0, 12, 8), Child = text };
    }

    private FrameworkElement ConfirmEnd()
    {
        var text = Ui.Stack(3, Ui.Text(Strings.L("结束这场会议？"), 14, Palette.Ink, FontWeights.Bold, true),
            Ui.Text(ConfirmEndDetail(), 12, Palette.Secondary, null, true));
        var buttons = Ui.Row(8, Ui.Button(Strings.L("继续记录"), app.CancelStop, Ui.Kind.Standard, null, 32), Ui.Button(Strings.L("结束会议"), () => app.StopListening(), Ui.Kind.Primary, null, 32));
        buttons.Margin = new Thickness(0, 10, 0, 0);
        text.Children.Add(buttons);
        return new Border { Background = Palette.AccentPale, CornerRadius = new CornerRadius(12), Padding = new Thickness(14), Margin = new Thickness(12, 0, 12, 8), Child = text };
    }

    private string ConfirmEndDetail()
    {
        var s = app.Live.SessionId is { } id ? app.Store.Get(id) : null;
        // Elapsed time and line count both fall back to 0 when there is no session.
        return Strings.LF("已记录 %@ · %lld 句。结束后停止收听，并整理一份完整版纪要。",
            Languages.Clock(s is null ? 0 : (DateTimeOffset.Now - s.StartedAt).TotalSeconds), s?.Lines.Count ?? 0);
    }

    private static void Detach(FrameworkElement e)
    {
        // Only Panel parents are handled; an element whose parent is another kind of element stays
        // attached.
        if (e.Parent is Panel panel) panel.Children.Remove(e);
    }
}
