/*
 * Builds the app's WPF visuals entirely in code. Static factory methods return ready-made text
 * blocks, path icons, buttons, fields, toggles, cards and a frameless window frame, all painted
 * from the Palette brushes and font. Most clickable controls share one private ControlTemplate
 * builder: a rounded Border bound to the control's own Background, BorderBrush, BorderThickness
 * and Padding, plus hover, press and disabled triggers. Stateful widgets keep their look in a
 * local Render closure that runs once at construction and again on each click, before the caller's
 * callback. The only shared mutable state is the set of loaded live dots and the one-second timer
 * that blinks them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Pelvanex.App;

// The whole design language in one file: text, icons, buttons, fields and
// window chrome, all built in code.
internal static class Ui
{
    public const double ShadowRoom = 14;

    /// <summary>
    /// Chooses a button's background and foreground pair in Button, and whether it gets the plain
    /// template. Standard and Subtle change background on hover; the other kinds fade.
    /// </summary>
    public enum Kind { Standard, Primary, Accent, Subtle, Danger, Pale }
    /// <summary>
    /// Error paints the InfoBar red with a cross mark; any other value gets the warning colours and
    /// mark.
    /// </summary>
    public enum Severity { Error, Warning }
    /// <summary>
    /// Waiting gives an amber dot, NeedsYou a danger-red one; Info and any other value fall to the
    /// tertiary grey.
    /// </summary>
    public enum Tone { Waiting, NeedsYou, Info }

    // ── Text ──

    public static TextBlock Text(string text, double size = 14, Brush? color = null,
        FontWeight? weight = null, bool wrap = true)
        => new()
        {
            Text = text, FontSize = size, Foreground = color ?? Palette.Ink,
            FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            FontFamily = Palette.Font,
        };

    /// <summary>
    /// Colour and bold weight are fixed; only the size can change.
    /// </summary>
    public static TextBlock Heading(string text, double size = 15)
        => Text(text, size, Palette.Ink, FontWeights.Bold);

    /// <summary>
    /// Small wrapping secondary text: 12pt in Palette.Secondary.
    /// </summary>
    public static TextBlock Helper(string text) => Text(text, 12, Palette.Secondary);

    // ── Icons: line art recoloured through Fill/Stroke ──
    // Every glyph is a path in the same 20-pixel space, stroked or filled.

    public static FrameworkElement Icon(string data, double size = 16, Brush? color = null,
        bool fill = false, double stroke = 1.5)
    {
        // Round joins and caps soften the ends of line-art strokes. Geometry.Parse throws on
        // malformed path data.
        var path = new System.Windows.Shapes.Path { Data = Geometry.Parse(data), StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        // Fill and stroke are exclusive: a filled glyph gets no outline, and a stroked one gets no
        // fill. The thickness is in the 20-unit space, so it scales with the icon. For example,
        // 1.5 at size 16 renders about 1.2px.
        if (fill) path.Fill = color ?? Palette.Ink; else { path.Stroke = color ?? Palette.Ink; path.StrokeThickness = stroke; }
        // The fixed 20x20 canvas gives the Viewbox a known extent. A glyph that covers only part
        // of the space keeps its place instead of being stretched to fill.
        var canvas = new Canvas { Width = 20, Height = 20 };
        canvas.Children.Add(path);
        // The Viewbox scales the 20-unit canvas to the requested size. At size 16, everything
        // shrinks by a factor of 0.8.
        return new Viewbox { Width = size, Height = size, Child = canvas, VerticalAlignment = VerticalAlignment.Center };
    }

    // ── Layout helpers: stack with the same gap everywhere ──

    public static StackPanel Stack(double gap, params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (var child in children)
        {
            // Every child after the first gets the gap added on top of its existing top margin;
            // the first child is left untouched. The child's own Margin is mutated, so passing one
            // element through two stacks adds the gap twice.
            if (child is FrameworkElement fe && panel.Children.Count > 0)
                fe.Margin = new(fe.Margin.Left, fe.Margin.Top + gap, fe.Margin.Right, fe.Margin.Bottom);
            panel.Children.Add(child);
        }
        return panel;
    }

    public static StackPanel Row(double gap, params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children)
        {
            // Same rule as Stack, but the gap goes on the left margin.
            if (child is FrameworkElement fe && panel.Children.Count > 0)
                fe.Margin = new(fe.Margin.Left + gap, fe.Margin.Top, fe.Margin.Right, fe.Margin.Bottom);
            // Every FrameworkElement child is centred vertically, overriding any alignment it
            // already had.
            if (child is FrameworkElement element) element.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(child);
        }
        return panel;
    }

    public static DockPanel Spread(UIElement left, UIElement right)
    {
        // With LastChildFill off, the right element docks at the far edge instead of stretching,
        // and the space between the two stays empty.
        var d = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(left, Dock.Left);
        DockPanel.SetDock(right, Dock.Right);
        d.Children.Add(left); d.Children.Add(right);
        return d;
    }

    // ── Buttons ──

    public static Button Button(string label, Action onClick, Kind kind = Kind.Standard,
        string? icon = null, double height = 36, bool iconFill = false, bool iconAfter = false)
    {
        // Standard, and any value not listed, falls to the Mica background with ink text.
        var (bg, fg) = kind switch
        {
            Kind.Primary => (Palette.Ink, Brushes.White),
            Kind.Accent => (Palette.AccentFill, Brushes.White),
            Kind.Danger => (Palette.Danger, Brushes.White),
            Kind.Pale => (Palette.AccentPale, Palette.AccentText),
            Kind.Subtle => (Brushes.Transparent, Palette.Ink),
            _ => (Palette.Mica, Palette.Ink),
        };

        var stack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        // The icon is 20px on tall buttons (height 48 or more); otherwise it is 14px when trailing
        // and 16px when leading. Trailing icons use a heavier 1.8 stroke. At the default height of
        // 36 with iconAfter, this gives a 14px icon with a 1.8 stroke.
        var glyph = icon is not null
            ? Icon(icon, height >= 48 ? 20 : (iconAfter ? 14 : 16), fg, iconFill, iconAfter ? 1.8 : 1.5)
            : null;
        // A leading icon goes before the label, and the 8px gap sits on the label's left margin. A
        // trailing icon carries that gap on its own margin instead.
        if (glyph is not null && !iconAfter) stack.Children.Add(glyph);
        // The filled kinds (Primary, Accent and Danger) get bold text, and buttons 48 or taller
        // use 16pt.
        var text = new TextBlock
        {
            Text = label, FontSize = height >= 48 ? 16 : 14,
            FontWeight = kind == Kind.Primary || kind == Kind.Accent || kind == Kind.Danger ? FontWeights.Bold : FontWeights.Normal,
            FontFamily = Palette.Font, VerticalAlignment = VerticalAlignment.Center, Foreground = fg,
        };
        if (glyph is not null && !iconAfter) text.Margin = new(8, 0, 0, 0);
        stack.Children.Add(text);
        if (glyph is not null && iconAfter)
        {
            glyph.Margin = new(8, 0, 0, 0);
            stack.Children.Add(glyph);
        }

        // MinWidth is 72 unless the height is below 36, so compact buttons can shrink to their
        // content.
        var button = new System.Windows.Controls.Button
        {
            Content = stack, Foreground = fg, Background = bg, BorderThickness = new(0),
            Height = height, Padding = new(16, 0, 16, 0), Cursor = System.Windows.Input.Cursors.Hand,
            MinWidth = height < 36 ? 0 : 72,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        // Standard and Subtle use the plain template. Only Standard is soft, so its hover colour
        // is Line rather than Mica, which is already its resting background. The corner radius
        // grows to 12 from a height of 44.
        button.Template = Template(plain: kind == Kind.Standard || kind == Kind.Subtle,
            radius: height >= 44 ? 12 : 10, soft: kind == Kind.Standard);
        button.Click += (_, _) => onClick();
        // The label doubles as the UI Automation name, so screen readers announce the button's
        // text.
        AutomationName(button, label);
        return button;
    }

    // Square icon button, 40px by default.
    public static Button IconButton(string icon, string name, Action onClick,
        Brush? color = null, double size = 40, double iconSize = 16, bool fill = false,
        bool onDark = false)
    {
        // Without visible text, the name is used as both the tooltip and the automation name. The
        // icon defaults to the Body colour.
        var b = new System.Windows.Controls.Button
        {
            Content = Icon(icon, iconSize, color ?? Palette.Body, fill, 1.5),
            Width = size, Height = size, Background = Brushes.Transparent, BorderThickness = new(0),
            Cursor = System.Windows.Input.Cursors.Hand, ToolTip = name, Padding = new(0),
        };
        // Uses the plain template; onDark switches hover and press to translucent white.
        b.Template = Template(plain: true, onDark: onDark, radius: 10);
        b.Click += (_, _) => onClick();
        AutomationName(b, name);
        return b;
    }

    private static void AutomationName(UIElement e, string name)
        => System.Windows.Automation.AutomationProperties.SetName(e, name);

    // The shared button template: plain buttons change their background on
    // hover and press, the others fade; disabled buttons fade further.
    private static ControlTemplate Template(bool plain, bool onDark = false, Type? target = null,
        double radius = 10, bool soft = false)
    {
        // target lets the ToggleButton in Switch reuse this template. The IsPressed trigger comes
        // from ButtonBase, so it applies to both button types.
        var t = new ControlTemplate(target ?? typeof(System.Windows.Controls.Button));
        // The Border is named "bg" so the trigger setters below can reach it by target name.
        var bd = new FrameworkElementFactory(typeof(Border), "bg");
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        // These TemplatedParent bindings make Background, BorderBrush, BorderThickness and Padding
        // set on the control show through the border. Segmented depends on this when it repaints
        // selection by changing Background and BorderBrush after creation.
        bd.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        bd.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        bd.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        bd.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        // The content presenter is centred in both directions inside the padded border.
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        t.VisualTree = bd;

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        var press = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        if (plain)
        {
            // The plain hover colour is white at alpha 0x26 on dark surfaces. Otherwise it is Line
            // for soft buttons and Mica for the rest.
            var sep = onDark
                ? new SolidColorBrush(Color.FromArgb(0x26, 255, 255, 255))
                : (soft ? Palette.Line : Palette.Mica);
            hover.Setters.Add(new Setter(Border.BackgroundProperty, sep, "bg"));
            // Pressing darkens further: white at alpha 0x40 on dark surfaces, Line otherwise. Soft
            // buttons therefore show Line for both hover and press.
            press.Setters.Add(new Setter(Border.BackgroundProperty,
                onDark ? new SolidColorBrush(Color.FromArgb(0x40, 255, 255, 255)) : Palette.Line, "bg"));
        }
        else
        {
            // Non-plain buttons keep their background and fade the whole control instead: to 0.9
            // on hover and 0.8 while pressed.
            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.9));
            press.Setters.Add(new Setter(UIElement.OpacityProperty, 0.8));
        }
        // Disabled buttons drop to 0.45 opacity whatever their kind.
        var off = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        off.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
        // When several triggers set the same property, the later one in the collection wins. This
        // order lets pressed override hover, and disabled override both.
        t.Triggers.Add(hover); t.Triggers.Add(press); t.Triggers.Add(off);
        return t;
    }

    // A text link, underlined on hover.
    public static TextBlock LinkText(string label, Action onClick, double size = 13)
    {
        // A link never wraps; long text trims with an ellipsis instead.
        var t = Text(label, size, Palette.AccentText, wrap: false);
        t.Cursor = System.Windows.Input.Cursors.Hand;
        // The action runs on mouse press, not release. Marking the event handled keeps ancestors
        // with their own mouse handlers from reacting too.
        t.MouseLeftButtonDown += (_, e) => { e.Handled = true; onClick(); };
        // The underline exists only while the pointer is over the text and is cleared on leave.
        t.MouseEnter += (_, _) => t.TextDecorations = TextDecorations.Underline;
        t.MouseLeave += (_, _) => t.TextDecorations = null;
        return t;
    }

    // ── Atoms ──

    public static FrameworkElement Dot(Brush color, double size = 8)
        => new Ellipse { Width = size, Height = size, Fill = color, VerticalAlignment = VerticalAlignment.Center };

    // Live dots blink together, dimming and brightening every second while
    // any of them is loaded.
    private static readonly HashSet<Ellipse> liveDots = new();
    /// <summary>
    /// The timer is built once when the class first initialises. DispatcherTimer binds to the
    /// dispatcher of the thread that creates it.
    /// </summary>
    private static readonly System.Windows.Threading.DispatcherTimer blink = MakeBlink();
    /// <summary>
    /// A frozen brush cannot be modified, so one amber instance can be shared by every waiting dot.
    /// </summary>
    private static readonly SolidColorBrush waitingDot = Frozen(Color.FromRgb(0xC9, 0x8A, 0x00));
    /// <summary>
    /// One shared phase, so all live dots dim and brighten in step.
    /// </summary>
    private static bool dim;

    public static FrameworkElement LiveDot(double size = 8)
    {
        var dot = new Ellipse { Width = size, Height = size, Fill = Palette.Live, VerticalAlignment = VerticalAlignment.Center };
        // The timer runs only while at least one live dot is in the visual tree. The HashSet
        // ignores a dot whose Loaded event fires twice.
        dot.Loaded += (_, _) => { liveDots.Add(dot); blink.Start(); };
        // Removing the last dot stops the timer. dim keeps its value, so the next start resumes
        // from whichever phase it stopped on.
        dot.Unloaded += (_, _) => { liveDots.Remove(dot); if (liveDots.Count == 0) blink.Stop(); };
        return dot;
    }

    private static System.Windows.Threading.DispatcherTimer MakeBlink()
    {
        // Each tick flips the phase, so one full dim-and-bright cycle takes two seconds.
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        t.Tick += (_, _) =>
        {
            dim = !dim;
            // A dot added mid-cycle stays at opacity 1 until the next tick sets it.
            foreach (var d in liveDots) d.Opacity = dim ? 0.4 : 1.0;
        };
        return t;
    }

    /// <summary>
    /// A pill label with a radius of 9, filled with the pale accent by default.
    /// </summary>
    public static Border Badge(string text, Brush? bg = null, Brush? fg = null)
        => new()
        {
            Background = bg ?? Palette.AccentPale, CornerRadius = new(9),
            Padding = new(9, 3, 9, 4), VerticalAlignment = VerticalAlignment.Center,
            Child = Text(text, 12, fg ?? Palette.AccentText, wrap: false),
        };

    // A floating card: a soft shadow drawn in concentric low-opacity rings
    // beneath a bordered surface.
    public static FrameworkElement Floating(UIElement content, Brush background, double radius = 16, bool dark = false,
        bool dropShadow = true)
    {
        // The outer grid's margin leaves room for the shadow rings, which spread beyond the
        // surface.
        var canvas = new Grid { Margin = new(8, 10, 8, 6) };
        // Ring opacities run from faint to strong and are stronger on dark surfaces. With
        // dropShadow false, the array is empty and only the surface is drawn.
        double[] rings = !dropShadow ? [] : dark ? [0.05, 0.07, 0.10, 0.14] : [0.015, 0.025, 0.04, 0.06];
        for (var i = 0; i < rings.Length; i++)
        {
            // d counts down from 4 to 1, so the first and faintest ring is the largest. For d=4
            // (light): margins are (2,1,2,1), the radius grows by 4, and alpha is 0.015*255
            // truncated to 3. For d=1: margins are (5,4,5,4) and alpha is 15. The surface's bottom
            // margin is 8, so the shadow reaches further below than above.
            var d = rings.Length - i;
            canvas.Children.Add(new Border
            {
                CornerRadius = new(radius + d),
                Margin = new(-d + 6, -d + 4 + 1, -d + 6, -d + 8 - 3),
                Background = new SolidColorBrush(Color.FromArgb((byte)(rings[i] * 255), 0, 0, 0)),
            });
        }
        // The surface is added last so it draws over the rings. On dark surfaces the hairline is
        // translucent white; otherwise it is Palette.Line.
        canvas.Children.Add(new Border
        {
            Background = background, CornerRadius = new(radius),
            Margin = new(6, 4, 6, 8), BorderBrush = dark ? new SolidColorBrush(Color.FromArgb(0x14, 255, 255, 255)) : Palette.Line,
            BorderThickness = new(1),
            Child = content,
        });
        return canvas;
    }

    /// <summary>
    /// A bordered panel with a 16 radius, 20 padding and the Surface background, unless overridden.
    /// </summary>
    public static Border Card(UIElement child, Thickness? padding = null, Brush? bg = null)
        => new()
        {
            Background = bg ?? Palette.Surface, BorderBrush = Palette.Line, BorderThickness = new(1),
            CornerRadius = new(16), Padding = padding ?? new(20),
            Child = child,
        };

    // A checkbox whose checked state paints an ink square with a check.
    public static CheckBox Check(string label, bool on, Action<bool> changed)
    {
        var box = new Border { Width = 18, Height = 18, CornerRadius = new(4) };
        // Checked shows an ink square with a white check and no border. Unchecked shows a surface
        // square with a 1.5 secondary outline.
        void Render(bool v)
        {
            box.Background = v ? Palette.Ink : Palette.Surface;
            box.BorderBrush = v ? Palette.Ink : Palette.Secondary;
            box.BorderThickness = new(v ? 0 : 1.5);
            box.Child = v ? Icon("M4.5,10.5 L8,14 L15.5,6", 14, Brushes.White, stroke: 2.2) : null;
        }
        Render(on);
        // The template is reduced to a bare ContentPresenter, so the stock box and focus visuals
        // disappear and only the custom row shows. The CheckBox still toggles IsChecked on click.
        var c = new CheckBox
        {
            IsChecked = on,
            Content = Row(10, box, Text(label, 14, weight: FontWeights.Normal, wrap: false)),
            Template = new(typeof(CheckBox)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) },
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        AutomationName(c, label);
        // Click fires after IsChecked has toggled, so v is the new state. Only Click repaints;
        // setting IsChecked from code leaves the box as it was.
        c.Click += (_, _) => { var v = c.IsChecked == true; Render(v); changed(v); };
        return c;
    }

    // The info bar a notice is built from: a filled round mark (red for
    // errors, amber for warnings), bold title, wrapping body, and an optional
    // link under the text or button at the side.
    public static Border InfoBar(Severity severity, string? title, string body, UIElement? action = null)
    {
        var error = severity == Severity.Error;
        // The mark stays at the top next to the title when the body wraps, nudged down by 1px.
        var mark = new Grid { Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 1, 0, 0) };
        mark.Children.Add(new Ellipse { Fill = error ? Palette.Danger : Palette.WarnIcon });
        // The white glyph is a cross for errors and, for warnings, a vertical stroke with a short
        // dot below.
        mark.Children.Add(Icon(
            error ? "M7,7 L13,13 M13,7 L7,13" : "M10,5.5 V11 M10,14 V14.5",
            18, Brushes.White, stroke: 1.8));

        var texts = new StackPanel { Margin = new(10, 0, 8, 0) };
        // The title is optional. The body only gets its 2px top margin when a title sits above it.
        if (title is not null)
            texts.Children.Add(Text(title, 14, Palette.Ink, FontWeights.Bold));
        var line = Text(body, 13, Palette.Body);
        if (title is not null) line.Margin = new(0, 2, 0, 0);
        texts.Children.Add(line);

        var row = new DockPanel();
        DockPanel.SetDock(mark, Dock.Left);
        row.Children.Add(mark);
        // A TextBlock such as LinkText goes under the body text. This check comes first because a
        // TextBlock is also a FrameworkElement. Any other FrameworkElement docks at the right, and
        // an action that is not a FrameworkElement is not shown.
        if (action is TextBlock link)
        {
            link.Margin = new(0, 6, 0, 0);
            link.HorizontalAlignment = HorizontalAlignment.Left;
            texts.Children.Add(link);
        }
        else if (action is FrameworkElement button)
        {
            // The button is docked before the texts are added. The DockPanel's last child fills
            // whatever space remains.
            DockPanel.SetDock(button, Dock.Right);
            button.VerticalAlignment = VerticalAlignment.Top;
            row.Children.Add(button);
        }
        // Added last, so the text column takes the width between the mark and any right-hand
        // button.
        row.Children.Add(texts);

        return new Border
        {
            Background = error ? Palette.ErrorBg : Palette.WarnBg,
            BorderThickness = new(0), CornerRadius = new(12), Padding = new(14, 12, 12, 12),
            Child = row,
        };
    }

    private static System.Windows.Media.SolidColorBrush Frozen(Color c)
    {
        var b = new System.Windows.Media.SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    // The notice under a section (the quiet neutral card): a state dot
    // (amber when waiting, red when attention is needed, grey otherwise),
    // the sentence, and an optional action button.
    public static Border StatusLine(Tone tone, string text, (string Title, Action Act)? action = null)
    {
        // The amber brush is the shared frozen one; the other tones use Palette brushes.
        Brush dotBrush = tone switch
        {
            Tone.Waiting => waitingDot,
            Tone.NeedsYou => Palette.Danger,
            _ => Palette.Tertiary,
        };
        var dot = Dot(dotBrush, 6);
        dot.Margin = new(0, 0, 8, 0);

        var row = new DockPanel();
        DockPanel.SetDock(dot, Dock.Left);
        row.Children.Add(dot);
        // The optional action is a title and callback pair that becomes a small text button.
        if (action is { } a)
        {
            // The button's right padding is 6 and its right margin is -6, which cancel out. Its
            // text therefore ends exactly at the card's 12px padding edge.
            var button = new System.Windows.Controls.Button
            {
                Content = Text(a.Title, 12, Palette.Ink, FontWeights.SemiBold, wrap: false),
                Background = Brushes.Transparent, BorderThickness = new(0),
                Cursor = System.Windows.Input.Cursors.Hand, Padding = new(6, 4, 6, 4),
                Margin = new(8, 0, -6, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            // A plain template with a tight radius of 6, so hover fills a Mica patch behind the
            // text.
            button.Template = Template(plain: true, radius: 6);
            button.Click += (_, _) => a.Act();
            AutomationName(button, a.Title);
            DockPanel.SetDock(button, Dock.Right);
            row.Children.Add(button);
        }
        var label = Text(text, 12, Palette.Secondary);
        label.VerticalAlignment = VerticalAlignment.Center;
        // The sentence is added last so it fills the space between the dot and any button.
        row.Children.Add(label);

        // MinHeight keeps the line at 36 even when there is no button.
        return new()
        {
            Background = Palette.Subtle, CornerRadius = new(10),
            Padding = new(12, 7, 12, 7), MinHeight = 36,
            Child = row,
        };
    }

    // ── Toggle ──
    // The 22px round toggle: toggle grey when off, ink when on, the knob moving across.
    public static FrameworkElement Switch(bool on, Action<bool> changed, string name)
    {
        // The knob is 18px inside a 22px track with 2px padding, so it fits exactly. The 38px
        // track leaves 16px of travel.
        var knob = new Ellipse { Width = 18, Height = 18, Fill = Brushes.White, Stroke = new SolidColorBrush(Color.FromArgb(0x1A, 0, 0, 0)), StrokeThickness = 0.5 };
        var track = new Border { Width = 38, Height = 22, CornerRadius = new(11), Child = knob, Padding = new(2) };
        void Render(bool v)
        {
            track.Background = v ? Palette.Ink : Palette.Toggle;
            // The knob jumps by switching alignment; there is no animation.
            knob.HorizontalAlignment = v ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        }
        Render(on);

        var toggle = new System.Windows.Controls.Primitives.ToggleButton
        {
            IsChecked = on, Content = track,
            Background = Brushes.Transparent, BorderThickness = new(0),
            Cursor = System.Windows.Input.Cursors.Hand, Padding = new(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The template's target type must match the ToggleButton. The non-plain variant fades on
        // hover and press rather than changing colour.
        toggle.Template = Template(plain: false, target: typeof(System.Windows.Controls.Primitives.ToggleButton), radius: 11);
        // The state is read after the ToggleButton flips it. As with Check, only clicks repaint.
        toggle.Click += (_, _) => { var v = toggle.IsChecked == true; Render(v); changed(v); };
        AutomationName(toggle, name);
        return toggle;
    }

    // ── Segmented control ──

    public static FrameworkElement Segmented(IEnumerable<(string value, string label)> options,
        string selected, Action<string> changed, bool fill = false, double height = 30)
    {
        // A Mica tray with 3px padding holds the options.
        var wrap = new Border { Background = Palette.Mica, CornerRadius = new(10), Padding = new(3) };
        // With fill, a one-row UniformGrid gives every option an equal width; otherwise each
        // option sizes to its label.
        Panel panel = fill ? new System.Windows.Controls.Primitives.UniformGrid { Rows = 1 } : new StackPanel { Orientation = Orientation.Horizontal };
        wrap.Child = panel;

        // Render reads this list, so it can only paint once the loop below has filled it.
        var buttons = new List<(System.Windows.Controls.Button button, string value)>();
        void Render(string v)
        {
            foreach (var (b, option) in buttons)
            {
                // Every button keeps a 1px border, so the selected one gains its Line border
                // without shifting the layout. A selected value that matches no option leaves
                // every option unselected.
                var s = option == v;
                b.Background = s ? Palette.Surface : Brushes.Transparent;
                b.BorderBrush = s ? Palette.Line : Brushes.Transparent;
                ((TextBlock)b.Content).Foreground = s ? Palette.Ink : Palette.Secondary;
            }
        }
        foreach (var (value, label) in options)
        {
            var b = new System.Windows.Controls.Button
            {
                Content = Text(label, 13, Palette.Body, wrap: false),
                Height = height, HorizontalAlignment = fill ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
                Padding = new(14, 0, 14, 0), BorderThickness = new(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            b.Template = Template(plain: false, radius: 8);
            // The new selection is painted before the caller hears about it.
            b.Click += (_, _) => { Render(value); changed(value); };
            buttons.Add((b, value));
            panel.Children.Add(b);
        }
        // The initial paint happens after every button exists.
        Render(selected);
        return wrap;
    }

    // Tabs without a frame: the active one in ink with a 2px ink bar underneath.
    public static FrameworkElement Tabs(IEnumerable<(string value, string label)> options,
        string selected, Action<string> changed, double size = 14)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (value, label) in options)
        {
            // The active look is fixed at build time. A click only reports the value, so the
            // highlight moves only when Tabs is built again with a new selection.
            var active = value == selected;
            var text = Text(label, size, active ? Palette.Ink : Palette.Secondary, wrap: false);
            // Inactive tabs keep a transparent 2px bar so every tab has the same height.
            var bar = new Border { Height = 2, CornerRadius = new(1), Background = active ? Palette.Ink : Brushes.Transparent, Margin = new(0, 8, 0, 0) };
            var tabStack = new StackPanel { Children = { text, bar } };
            // The 24px right margin spaces the tabs and also follows the last one.
            var b = new System.Windows.Controls.Button
            {
                Content = tabStack,
                Padding = new(0, 8, 0, 0), Margin = new(0, 0, 24, 0),
                Background = Brushes.Transparent, BorderThickness = new(0),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            // Square corners with the fading template, so hover dims the tab instead of filling
            // it.
            b.Template = Template(plain: false, radius: 0);
            b.Click += (_, _) => changed(value);
            panel.Children.Add(b);
        }
        return panel;
    }

    // Compact dropdown for short lists: one button showing the current
    // choice, opening a menu at least as wide as the button.
    public static System.Windows.Controls.Button Choice(
        IEnumerable<(string value, string label)> options, string selected,
        Action<string> changed, double width = 200, Func<string, bool>? enabled = null)
    {
        // The options are materialised once, and every menu opening rebuilds from this same list.
        var list = options.ToList();
        // An unknown selected value finds the default tuple, whose label is null, so the button
        // shows an empty label.
        var label = Text(list.FirstOrDefault(o => o.value == selected).label ?? "", 14, wrap: false);
        var chevron = Icon("M6,8 L10,12 L14,8", 14, Palette.Secondary, stroke: 1.8);
        // The chevron docks right first, so the label fills the rest.
        var content = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(chevron, Dock.Right);
        chevron.Margin = new(8, 0, 0, 0);
        label.HorizontalAlignment = HorizontalAlignment.Left;
        content.Children.Add(chevron); content.Children.Add(label);

        var button = new System.Windows.Controls.Button
        {
            Content = content, Width = width, Height = 34,
            Padding = new(12, 0, 10, 0), Background = Palette.Mica, BorderThickness = new(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Plain and soft: the Mica button turns to Line on hover and press.
        button.Template = Template(plain: true, radius: 10, soft: true);
        // current follows the latest pick, so the check mark moves in menus opened later.
        var current = selected;
        button.Click += (_, _) =>
        {
            // A new ContextMenu is built on each click, below the button and at least as wide as
            // it.
            var menu = new ContextMenu
            {
                PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                FontFamily = Palette.Font, MinWidth = width,
            };
            foreach (var (value, text) in list)
            {
                // The current value shows a check. A null enabled predicate leaves every item
                // enabled.
                var item = new MenuItem
                {
                    Header = text, IsCheckable = true, IsChecked = value == current,
                    IsEnabled = enabled?.Invoke(value) ?? true,
                };
                // Picking the already-selected item still calls changed.
                item.Click += (_, _) => { current = value; label.Text = text; changed(value); };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        };
        // The automation name comes from the label text at build time.
        AutomationName(button, label.Text);
        return button;
    }

    // ── Text field ──
    // The box loses its own chrome and sits in a white rounded frame whose
    // hairline turns ink while the box has keyboard focus.
    public static Border Field(System.Windows.Controls.Control box)
        => FieldFrame(StyleField(box), box);

    // The hairline surface around a composed field (path picker, filter box).
    public static Border FieldFrame(UIElement child, System.Windows.Controls.Control? focus = null)
    {
        // A fixed 40px-high white frame with a FieldLine hairline and 12px side padding.
        var border = new Border
        {
            Background = Brushes.White, BorderBrush = Palette.FieldLine, BorderThickness = new(1),
            CornerRadius = new(10), Height = 40, Padding = new(12, 0, 12, 0),
            Child = child,
        };
        // Without a focus control, the hairline never turns ink.
        if (focus is not null)
        {
            focus.GotKeyboardFocus += (_, _) => border.BorderBrush = Palette.Ink;
            focus.LostKeyboardFocus += (_, _) => border.BorderBrush = Palette.FieldLine;
        }
        return border;
    }

    /// <summary>
    /// Strips the control's own chrome so FieldFrame supplies the border and background.
    /// </summary>
    public static System.Windows.Controls.Control StyleField(System.Windows.Controls.Control box)
    {
        box.BorderThickness = new(0);
        box.Background = Brushes.Transparent;
        box.FontSize = 14; box.FontFamily = Palette.Font; box.Padding = new(0);
        box.VerticalContentAlignment = VerticalAlignment.Center;
        // Removing the dashed focus rectangle leaves the frame's ink hairline as the only focus
        // cue.
        box.FocusVisualStyle = null;
        // The stock template paints a background and border of its own, so the
        // whole template goes and only the text host stays.
        var host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        host.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // TextBox and PasswordBox host their text in the element named PART_ContentHost. Using
        // box.GetType() as the target lets one template serve either.
        box.Template = new ControlTemplate(box.GetType()) { VisualTree = host };
        return box;
    }

    // Keycaps: a white surface with a heavier bottom edge.
    public static Border Keycap(string label, bool big = false) => new()
    {
        Background = Brushes.White, BorderBrush = Palette.ControlStroke,
        BorderThickness = new(1, 1, 1, big ? 3 : 2),
        CornerRadius = new(big ? 9 : 6),
        Padding = big ? new(18, 8, 18, 7) : new(7, 2, 7, 2),
        VerticalAlignment = VerticalAlignment.Center,
        Child = Text(label, big ? 15 : 12, Palette.Ink, big ? FontWeights.Bold : FontWeights.Normal, wrap: false),
    };

    // Shortcuts: the whole combination in one keycap, the plus signs shown as
    // spaces ("Win+Shift+Z" as "Win Shift Z").
    public static Border Shortcut(string keys) => Keycap(keys.Replace('+', ' '));

    // ── Frameless title bar ──
    // Window chrome: our own minimize, maximize and close buttons over a drag
    // bar, with the WindowChrome hit-testing them as caption buttons so
    // double-click and drag behave natively.
    public static FrameworkElement Frameless(Window w, FrameworkElement content,
        bool resizable = true, double captionHeight = 44, Action? close = null, double radius = 0, double padding = 0)
    {
        // The padding becomes a uniform margin on the content.
        if (padding > 0) content.Margin = new(padding);
        // CaptionHeight is the draggable strip at the top. The resize border is 6px, or 0 when not
        // resizable. UseAeroCaptionButtons off hides the system buttons in favour of the ones
        // below.
        System.Windows.Shell.WindowChrome.SetWindowChrome(w, new System.Windows.Shell.WindowChrome
        {
            CaptionHeight = captionHeight,
            ResizeBorderThickness = new(resizable ? 6 : 0),
            GlassFrameThickness = new(0, 0, 0, 1),
            CornerRadius = new(radius),
            UseAeroCaptionButtons = false,
        });

        // The buttons sit top-right in the same grid cell as the content, overlapping it.
        var caps = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
        // Minimize is always present; the maximize button exists only for resizable windows.
        caps.Children.Add(Cap("M5,10 H15", Strings.L("最小化"), () => w.WindowState = WindowState.Minimized));
        if (resizable)
        {
            // The maximize button toggles between Maximized and Normal.
            caps.Children.Add(Cap("M5.5,5.5 H14.5 V14.5 H5.5 Z", Strings.L("最大化"),
                () => w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized));
        }
        // Close runs the given action, or the window's Close when none is given. It hovers red.
        caps.Children.Add(Cap("M5,5 L15,15 M15,5 L5,15", Strings.L("关闭"), close ?? w.Close, danger: true));

        // The buttons come after the content so they draw on top of it.
        var root = new Grid { Children = { content, caps } };
        // Layout runs now and whenever the state changes, so a window that is already maximized
        // when this is built gets its inset too.
        void Layout() => root.Margin = w.WindowState == WindowState.Maximized
            ? new(7) // maximized windows stick out past the screen by the border inset
            : new(0);
        Layout();
        // The handler keeps the layout in step on every state change.
        w.StateChanged += (_, _) => Layout();
        return root;

        // 46px-wide caption button with a line glyph.
        static System.Windows.Controls.Button Cap(string glyph, string name, Action act, bool danger = false)
        {
            // Not focusable, so clicking a caption button leaves keyboard focus where it was.
            var b = new System.Windows.Controls.Button
            {
                Content = Icon(glyph, 16, Palette.Body, stroke: 1),
                Width = 46, Height = 36, Background = Brushes.Transparent, BorderThickness = new(0), ToolTip = name, Focusable = false,
            };
            // A separate template with a hover trigger only; unlike the shared one, it has no
            // pressed or disabled look.
            var t = new ControlTemplate(typeof(System.Windows.Controls.Button));
            var bd = new FrameworkElementFactory(typeof(Border), "bg");
            bd.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(cp);
            t.VisualTree = bd;
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // Hover turns the close button danger red; the others get black at alpha 0x0F.
            hover.Setters.Add(new Setter(Border.BackgroundProperty,
                danger ? Palette.Danger : new SolidColorBrush(Color.FromArgb(0x0F, 0, 0, 0)), "bg"));
            t.Triggers.Add(hover);
            b.Template = t;
            if (danger)
            {
                // The close glyph is rebuilt in white while hovered so it reads on red, then in
                // Body colour again on leave.
                b.MouseEnter += (_, _) => b.Content = Icon(glyph, 16, Brushes.White, stroke: 1);
                b.MouseLeave += (_, _) => b.Content = Icon(glyph, 16, Palette.Body, stroke: 1);
            }
            b.Click += (_, _) => act();
            // Without this, clicks inside the caption strip would be taken by WindowChrome as
            // caption hits and never reach the button.
            System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(b, true);
            AutomationName(b, name);
            return b;
        }
    }

    // ── Language lists ──

    // The translation targets: follow the system at the top, then the curated
    // list.
    public static IEnumerable<(string value, string label)> TargetOptions()
    {
        // The first entry has the value "system". Its label names the target matching the current
        // UI culture, as mapped by Languages.FromSystem, or is empty when no target matches.
        var list = new List<(string, string)>
        {
            ("system", Strings.LF("跟随系统（%@）",
                Languages.Targets.FirstOrDefault(t => t.Code == Languages.FromSystem(System.Globalization.CultureInfo.CurrentUICulture.Name))?.Name ?? "")),
        };
        // The system entry is followed by every target, in the order Languages.Targets lists them.
        list.AddRange(Languages.Targets.Select(t => (t.Code, t.Name)));
        // Wrapped read-only, so callers cannot add to the list.
        return list.AsReadOnly();
    }

    /// <summary>
    /// An unknown code comes back unchanged as its own name.
    /// </summary>
    public static string TargetName(string code)
        => Languages.Targets.FirstOrDefault(t => t.Code == code)?.Name ?? code;

    // The name a language's own speech goes by: regional codes resolve to the
    // base language by bare name.
    public static string SpokenName(string? code)
    {
        // A null code gives an empty name.
        if (code == null) return "";
        // Only the part before the first hyphen is compared, case-sensitively. For example,
        // "pt-BR" and "pt" both match the first source whose code starts with "pt". A code with no
        // hyphen compares whole, and an unmatched code is returned in full.
        var head = code.Split('-')[0];
        return Languages.Sources.FirstOrDefault(s => s.Code.Split('-')[0] == head)?.Name ?? code;
    }
}
