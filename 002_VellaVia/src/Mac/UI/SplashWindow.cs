/*
 * Builds a fixed-size, borderless, topmost window showing a logo, the app name, the version, the
 * licence edition and licensee, and a status line. The constructor reads the logo from an embedded
 * resource and the licence details from Licensing, each inside a try, so a failure only removes
 * that piece of the display. Callers update the bottom status text through the Status property
 * while the window is open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace VellaVia.Mac.UI;

/// <summary>A plain splash window shown as soon as the app starts, with its own "starting up"
/// status line down at the bottom.</summary>
public sealed class SplashWindow : Window
{
    /// <summary>
    /// Backs the Status property. It can use Dim here because that static brush is initialised
    /// before any instance exists.
    /// </summary>
    private readonly TextBlock _status = new() { Text = "Starting…", FontSize = 12, Foreground = Dim };

    public SplashWindow()
    {
        Title = "VellaVia";
        Width = 640;
        Height = 320;
        CanResize = false;
        // With no system decorations there is no title bar or frame, so the outer Border built at
        // the end draws the window's edge.
        SystemDecorations = SystemDecorations.None;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = true;
        Topmost = true;
        Background = Back;
        Bitmap? logo = null;
        // Any failure here leaves logo null, so the window keeps its default icon and the top row
        // shows no image.
        try
        {
            var asm = typeof(SplashWindow).Assembly;
            // GetManifestResourceStream returns null when no resource has this name, which the
            // null check below handles.
            using var s = asm.GetManifestResourceStream("VellaVia.png");
            if (s is not null)
            {
                logo = new Bitmap(s);
                Icon = new WindowIcon(logo);
            }
        }
        catch { }

        // No progress bar and no spinner: the version + status lines alone are enough.
        var info = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // DownOnly lets the Viewbox shrink the title to fit the column, but never enlarge it.
        info.Children.Add(new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = "VellaVia",
                FontSize = 44,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White,
            },
        });
        info.Children.Add(new TextBlock
        {
            Text = "Version " + BuildInfo.Version + " for Mac",
            FontSize = 14,
            Foreground = Cyan,
            Margin = new Thickness(0, 6, 0, 0),
        });

        // Who this licence belongs to is worth a line, under the edition.
        string edition = "";
        string licensee = "";
        try
        {
            // If anything in this block throws, the edition is blanked. The licensee stays empty,
            // because its assignment is the last step.
            edition = Licensing.EditionName();
            var lic = Licensing.Current;
            // The licensee line is only added for non-Free editions that have a non-blank licensee
            // name.
            if (lic is not null && Licensing.CurrentEdition != Edition.Free && !string.IsNullOrWhiteSpace(lic.Licensee))
                licensee = "Licensed to " + lic.Licensee;
        }
        catch { edition = ""; }

        info.Children.Add(new TextBlock { Text = edition, FontSize = 14, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis });
        if (licensee.Length > 0)
            info.Children.Add(new TextBlock { Text = licensee, FontSize = 12, Foreground = Dim, TextTrimming = TextTrimming.CharacterEllipsis });

        // The info panel is always placed in column 1, so the text sits at the same position
        // whether or not the logo is added to column 0.
        var topRow = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("150,*"), ColumnSpacing = 28, Margin = new Thickness(36, 40, 28, 0) };
        if (logo is not null)
        {
            topRow.Children.Add(new Image
            {
                Source = logo,
                Width = 150,
                Height = 150,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        Grid.SetColumn(info, 1);
        topRow.Children.Add(info);

        var statusRow = new DockPanel { Margin = new Thickness(36, 0, 28, 22) };
        var copyright = new TextBlock { Text = "© Harbor Lane Audio", FontSize = 12, Foreground = Dim };
        DockPanel.SetDock(copyright, Dock.Right);
        statusRow.Children.Add(copyright);
        statusRow.Children.Add(_status);

        // Order matters here: the stripe and status row are docked first, so topRow, as the last
        // child, fills the space between them.
        var content = new DockPanel { LastChildFill = true };
        var stripe = new Border { Height = 4, Background = Cyan };
        DockPanel.SetDock(stripe, Dock.Top);
        DockPanel.SetDock(statusRow, Dock.Bottom);
        content.Children.Add(stripe);
        content.Children.Add(statusRow);
        content.Children.Add(topRow);
        // The outline uses the accent cyan at alpha 70 of 255.
        Content = new Border { BorderBrush = new SolidColorBrush(Color.FromArgb(70, 80, 228, 255)), BorderThickness = new Thickness(1), Child = content };
    }

    /// <summary>
    /// Null is stored as "". Because the setter writes to a TextBlock, it has to be called on the
    /// UI thread.
    /// </summary>
    public string Status
    {
        get => _status.Text ?? "";
        set => _status.Text = value ?? "";
    }

    // Literal colours rather than theme tokens, so the splash paints the same whatever theme is loaded.
    private static readonly IBrush Back = new SolidColorBrush(Color.FromRgb(28, 28, 33));
    private static readonly IBrush Cyan = new SolidColorBrush(Color.FromRgb(80, 228, 255));
    private static readonly IBrush Dim = new SolidColorBrush(Color.FromRgb(140, 140, 152));
}
