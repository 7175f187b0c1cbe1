using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace VellaVia.Mac.UI;

/// <summary>
/// The app's shared look: its colours, the styles App and the dialogs add, the icon and button
/// makers, and the mouse habits every window shares (right-click or ⌃-click a fader to reset it,
/// ⌘-click one to type a figure).
/// </summary>
public static class UiTheme
{
    // Backgrounds, from the window down to a control.
    public static readonly IBrush FormBack = Rgb(28, 28, 34);
    public static readonly IBrush PanelBack = Rgb(34, 34, 42);
    public static readonly IBrush ToolBack = Rgb(44, 44, 54);
    public static readonly IBrush ControlBack = Rgb(56, 56, 70);
    public static readonly IBrush TextBright = Rgb(236, 236, 242);
    public static readonly IBrush TextDim = Rgb(150, 150, 162);
    // Signal colours.
    public static readonly IBrush GoGreen = Rgb(30, 150, 75);
    public static readonly IBrush OkGreen = Rgb(36, 135, 78);
    public static readonly IBrush Green = Rgb(60, 210, 110);
    public static readonly IBrush StopRed = Rgb(205, 50, 50);
    public static readonly IBrush PauseAmber = Rgb(235, 175, 50);
    public static readonly IBrush Amber = Rgb(235, 175, 50);
    public static readonly IBrush Cyan = Rgb(80, 228, 255);
    public static readonly IBrush NextBlue = Rgb(40, 110, 200);
    public static readonly IBrush RenderBlue = Rgb(48, 96, 170);
    public static readonly IBrush DimOn = Rgb(150, 105, 20);
    public static readonly IBrush Playhead = Rgb(0, 170, 255);
    // Cue rows.
    public static readonly IBrush RowBack = Rgb(30, 30, 37);
    public static readonly IBrush RowSelectedBack = Rgb(40, 60, 96);
    public static readonly IBrush RowPlayheadBack = Rgb(26, 50, 64);
    public static readonly IBrush DisabledBack = Rgb(38, 38, 42);
    public static readonly IBrush MissingBack = Rgb(72, 30, 34);
    public static readonly IBrush MissingEdge = Rgb(230, 70, 70);
    public static readonly IBrush PlayingFill = Rgb(24, 82, 46);
    public static readonly IBrush PlayingEdge = Rgb(60, 210, 110);
    public static readonly IBrush PausedFill = Rgb(92, 70, 20);
    public static readonly IBrush PausedEdge = Rgb(235, 175, 50);
    // The badges on a cue row, by kind.
    public static readonly IBrush BadgeStatus = Rgb(170, 50, 50);
    public static readonly IBrush BadgeOutput = Rgb(60, 90, 150);
    public static readonly IBrush BadgeWaiting = Rgb(180, 120, 20);
    public static readonly IBrush BadgeBehaviour = Rgb(80, 80, 100);
    public static readonly IBrush BadgeTrigger = Rgb(110, 70, 150);
    public static readonly IBrush BadgeFx = Rgb(28, 120, 128);
    public static readonly IBrush BadgeAudio = Rgb(50, 110, 70);
    public static readonly IBrush BadgeBack = Rgb(64, 64, 76);

    private static readonly ConditionalWeakTable<Control, StrongBox<double>> Resets = new();

    /// <summary>A secondary press (right-click, or ⌃-click) in a window, with the visual pressed;
    /// raised before any context menu opens.</summary>
    public static event Action<Window, Visual?>? SecondaryClickStarting;

    private static IBrush Rgb(byte r, byte g, byte b) => new ImmutableSolidColorBrush(Color.FromRgb(r, g, b));

    /// <summary>Buttons keep their own background, border and text colours when hovered or
    /// pressed (Fluent would paint its own over them); they only fade a little.</summary>
    public static IStyle KeepButtonColors()
    {
        var styles = new Styles();
        foreach (var (state, opacity) in new[] { (":pointerover", 0.85), (":pressed", 0.7) })
            styles.Add(new Style(x => x.OfType<Button>().Class(state).Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Parent(TemplatedControl.BackgroundProperty)),
                    new Setter(ContentPresenter.BorderBrushProperty, Parent(TemplatedControl.BorderBrushProperty)),
                    new Setter(ContentPresenter.ForegroundProperty, Parent(TemplatedControl.ForegroundProperty)),
                    new Setter(Visual.OpacityProperty, opacity),
                },
            });
        return styles;
    }

    /// <summary>Fader thumbs: small light blocks, easy to grab on a narrow mixer strip.</summary>
    public static IStyle FaderThumbs()
    {
        // Fluent draws the thumb from these resources, in every state.
        var styles = new Styles();
        foreach (var key in new[] { "SliderThumbBackground", "SliderThumbBackgroundPointerOver", "SliderThumbBackgroundPressed" })
            styles.Resources[key] = Rgb(220, 220, 228);
        styles.Resources["SliderThumbCornerRadius"] = new CornerRadius(2);
        return styles;
    }

    /// <summary>Smaller fields and buttons, for the dense editor and settings windows.</summary>
    public static IStyle Compact()
    {
        var styles = new Styles();
        foreach (var type in new[] { typeof(TextBox), typeof(ComboBox), typeof(NumericUpDown), typeof(Button) })
            styles.Add(new Style(x => x.OfType(type))
            {
                Setters = { new Setter(Layoutable.MinHeightProperty, 26.0), new Setter(TemplatedControl.FontSizeProperty, 13.0) },
            });
        styles.Add(new Style(x => x.OfType<TextBox>()) { Setters = { new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 3)) } });
        styles.Add(new Style(x => x.OfType<Button>()) { Setters = { new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 3)) } });
        return styles;
    }

    /// <summary>Button content centred both ways.</summary>
    public static IStyle CenteredButtons() => new Style(x => x.OfType<Button>())
    {
        Setters =
        {
            new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
        },
    };

    /// <summary>A right-click (or ⌃-click) on a slider or number box set up with
    /// <see cref="ResetTo"/> returns it to its value; every secondary press in a window is announced
    /// through <see cref="SecondaryClickStarting"/>.</summary>
    public static void EnableRightClickReset()
    {
        InputElement.PointerPressedEvent.AddClassHandler<Window>((w, e) =>
        {
            if (IsSecondaryClick(e, w)) SecondaryClickStarting?.Invoke(w, e.Source as Visual);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        InputElement.PointerPressedEvent.AddClassHandler<Control>((c, e) =>
        {
            if ((c is not Slider && c is not NumericUpDown) || !Resets.TryGetValue(c, out var value) || !IsSecondaryClick(e, c)) return;
            if (c is Slider slider) slider.Value = value.Value;
            else ((NumericUpDown)c).Value = (decimal)value.Value;
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>A ⌘-click on a slider opens a box to type its exact value.</summary>
    public static void EnableControlClick()
    {
        InputElement.PointerPressedEvent.AddClassHandler<Slider>((slider, e) =>
        {
            if (!e.GetCurrentPoint(slider).Properties.IsLeftButtonPressed || !e.KeyModifiers.HasFlag(KeyModifiers.Meta)) return;
            e.Handled = true;
            var box = new TextBox { Text = slider.Value.ToString("0.##", CultureInfo.CurrentCulture), Width = 90 };
            var flyout = new Flyout { Content = box };
            box.KeyDown += (_, k) =>
            {
                if (k.Key == Key.Escape) flyout.Hide();
                if (k.Key != Key.Enter) return;
                // The figure is clamped to the slider's range; text that isn't a number changes nothing.
                if (double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var v)
                    || double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, v));
                flyout.Hide();
            };
            flyout.Opened += (_, _) => { box.Focus(); box.SelectAll(); };
            flyout.ShowAt(slider);
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>The value a right-click returns the control to (see <see cref="EnableRightClickReset"/>).</summary>
    public static T ResetTo<T>(T control, double value) where T : Control
    {
        Resets.AddOrUpdate(control, new StrongBox<double>(value));
        return control;
    }

    /// <summary>The right button, or the left with ⌃ (the Mac's secondary click).</summary>
    public static bool IsSecondaryClick(PointerPressedEventArgs e, Visual relativeTo)
    {
        var p = e.GetCurrentPoint(relativeTo).Properties;
        return p.IsRightButtonPressed || (p.IsLeftButtonPressed && e.KeyModifiers.HasFlag(KeyModifiers.Control));
    }

    /// <summary>An icon from an SVG path on a 24 × 24 grid, <paramref name="size"/> pixels square:
    /// stroked <paramref name="thickness"/> pixels wide, and filled when <paramref name="solid"/>.</summary>
    public static Control Icon(string svgPath, IBrush brush, double size, double thickness, bool solid = false) => new Viewbox
    {
        Width = size,
        Height = size,
        IsHitTestVisible = false,
        Child = new Canvas
        {
            Width = 24,
            Height = 24,
            Children =
            {
                new Avalonia.Controls.Shapes.Path
                {
                    Data = Geometry.Parse(svgPath), Stroke = brush, Fill = solid ? brush : null,
                    StrokeThickness = thickness * 24 / size, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
                },
            },
        },
    };

    /// <summary>A toolbar button: an icon over its name.</summary>
    public static Button ToolButton(string svgPath, string label, Action click, string tip)
    {
        var content = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center };
        content.Children.Add(Icon(svgPath, TextBright, 20, 1.6));
        content.Children.Add(new TextBlock { Text = label, FontSize = 10, Foreground = TextDim, HorizontalAlignment = HorizontalAlignment.Center });
        var button = new Button
        {
            Content = content, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 4), MinWidth = 48, Focusable = false, VerticalAlignment = VerticalAlignment.Center,
        };
        button.Click += (_, _) => click();
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>A flat coloured button with a caption, and an icon before it when given.</summary>
    public static Button Flat(string text, IBrush back, double width, double height, double fontSize, string? icon = null)
    {
        object content = text;
        if (icon != null)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(Icon(icon, Brushes.White, fontSize, 1.4, true));
            if (text.Length > 0) row.Children.Add(new TextBlock { Text = text, FontSize = fontSize, VerticalAlignment = VerticalAlignment.Center });
            content = row;
        }
        return new Button
        {
            Content = content, Background = back, Foreground = Brushes.White, Width = width, Height = height,
            FontSize = fontSize, Padding = new Thickness(0), CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            Focusable = false,
        };
    }

    /// <summary>A small dim heading over a group of controls ("SHOW", "QUICK").</summary>
    public static TextBlock Caption(string text) => new()
    {
        Text = text, FontSize = 10.5, FontWeight = FontWeight.SemiBold, Foreground = TextDim,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private static IBinding Parent(AvaloniaProperty property) =>
        new Binding(property.Name) { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) };
}

/// <summary>The cue editor's field colours: a field at rest, and one being edited.</summary>
public static class CueRow
{
    public static readonly IBrush Field = new ImmutableSolidColorBrush(Color.FromRgb(56, 56, 70));
    public static readonly IBrush Dirty = new ImmutableSolidColorBrush(Color.FromRgb(74, 62, 30));
}
