/*
 * Asks for an optional show name in a small dialog, then passes it to the main window to start a
 * new show. Create, the Return key, Cancel and the Escape key each lead to one of two paths:
 * making the show, or just closing the dialog. Create looks for the main window first as the
 * dialog's owner, then as the application's main window. If neither is found, the dialog closes
 * and nothing else happens.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace VellaVia.Mac.UI;

/// <summary>
/// The toolbar's New: asks for the new show's name, then the main window empties the show (asking
/// about unsaved changes first, as File → New Show does) and starts the untitled one.
/// </summary>
public sealed class NewShowWindow : Window
{
    /// <summary>
    /// Left blank or all whitespace, the new show keeps its default name, because NewShowNamedAsync
    /// ignores a blank name.
    /// </summary>
    private readonly TextBox _name = new() { Watermark = "Show name (optional)", FontSize = 14 };

    public NewShowWindow()
    {
        Title = "New show";
        Width = 420;
        // The width is fixed and the height follows the content, so the wrapped explanation below
        // is never clipped.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 37));
        ShowInTaskbar = false;

        var create = new Button { Content = "Create", Background = new SolidColorBrush(Color.FromRgb(40, 110, 200)),
                                  Foreground = Brushes.White, Padding = new Thickness(16, 6), MinWidth = 80 };
        var cancel = new Button { Content = "Cancel", Background = new SolidColorBrush(Color.FromRgb(56, 56, 70)),
                                  Foreground = Brushes.White, Padding = new Thickness(16, 6), MinWidth = 80 };
        create.Click += (_, _) => Create();
        cancel.Click += (_, _) => Close();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(cancel);
        // Cancel is added first, so Create sits at the right end of the row.
        buttons.Children.Add(create);
        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 14 };
        panel.Children.Add(new TextBlock { Text = "New show", FontSize = 17, FontWeight = FontWeight.Bold, Foreground = Brushes.White });
        panel.Children.Add(new TextBlock { Text = "A new, empty show. The one open now closes (you're asked about unsaved changes).",
                                           TextWrapping = TextWrapping.Wrap, FontSize = 14, Foreground = Brushes.White });
        panel.Children.Add(_name);
        panel.Children.Add(buttons);
        Content = panel;
        // Return creates, Escape cancels.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; Create(); }
            else if (e.Key == Key.Escape) { e.Handled = true; Close(); }
        };
        // Focus is set once the window has opened, so typing goes straight into the name field.
        Opened += (_, _) => _name.Focus();
    }

    /// <summary>The show window: the owner, or else the application's main window.</summary>
    private MainWindow? Main => Owner as MainWindow
        ?? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow as MainWindow;

    private void Create()
    {
        // The main window and the name are read before Close. The new show then starts after the
        // dialog is gone, and the returned task is not awaited.
        var main = Main;
        string name = _name.Text ?? "";
        Close();
        main?.NewShowNamedAsync(name);
    }
}
