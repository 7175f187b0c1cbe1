using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace VellaVia.Mac.UI;

/// <summary>A button in a dialog. Key is what comes back. The primary button is highlighted and Return chooses it. Escape chooses the Cancel button.</summary>
public sealed class Choice
{
    public Choice(string key, string text, bool primary = false, bool cancel = false)
    {
        Key = key; Text = text; Primary = primary; Cancel = cancel;
    }
    public string Key { get; }
    public string Text { get; }
    public bool Primary { get; }
    public bool Cancel { get; }
}

/// <summary>
/// Choice, OK-message, one-line-entry and password dialogs. They are modal and centred on the owner window.
/// </summary>
public static class Dialogs
{
    private static readonly IBrush Back = new SolidColorBrush(Color.FromRgb(30, 30, 37));
    private static readonly IBrush PrimaryBack = new SolidColorBrush(Color.FromRgb(40, 110, 200));
    private static readonly IBrush OtherBack = new SolidColorBrush(Color.FromRgb(56, 56, 70));

    /// <summary>A dialog with any number of buttons. It resolves to the Key of the chosen button. Escape or closing the window gives the cancel choice's key, or the last choice's key if no choice is marked cancel.</summary>
    public static Task<string> Ask(Window owner, string title, string message, params Choice[] choices)
        => AskWithDetails(owner, title, message, null, choices);

    /// <summary>Like <see cref="Ask"/>, with an optional scrolling details panel between the message and the buttons.</summary>
    public static async Task<string> AskWithDetails(Window owner, string title, string message, string? details, params Choice[] choices)
    {
        // With no choices the dialog gets a single OK that is both primary and cancel, so Enter,
        // Escape and closing the window all give "ok".
        if (choices == null || choices.Length == 0)
            choices = new[] { new Choice("ok", "OK", primary: true, cancel: true) };
        // This is worked out after the fallback, so choices is never empty here. If several
        // choices are marked cancel, the first one wins.
        string cancelKey = choices.FirstOrDefault(c => c.Cancel)?.Key ?? choices.Last().Key;
        // This stays null when the window is closed from its title bar, and the return below then
        // gives cancelKey.
        string? result = null;
        var win = new Window
        {
            Title = title,
            Width = 480,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Back,
            ShowInTaskbar = false
        };

        var body = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            Foreground = Brushes.White
        };
        var heading = new TextBlock
        {
            Text = title,
            FontSize = 17,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White
        };
        // The buttons wrap onto another line when they don't fit the window's width, so each stays visible.
        var buttons = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = 8,
            LineSpacing = 8,
            ItemsAlignment = WrapPanelItemsAlignment.End,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        foreach (var c in choices)
        {
            var btn = new Button
            {
                Content = c.Text,
                Background = c.Primary ? PrimaryBack : OtherBack,
                Foreground = Brushes.White,
                Padding = new Thickness(16, 6),
                MinWidth = 80,
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            string key = c.Key;
            // result is set before Close, so it is already in place when ShowDialog completes.
            btn.Click += (s, e) => { result = key; win.Close(); };
            buttons.Children.Add(btn);
        }
        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 14 };
        panel.Children.Add(heading);
        panel.Children.Add(body);
        // Details that are only whitespace count as none: there is no panel and the window stays
        // narrower.
        if (!string.IsNullOrWhiteSpace(details))
        {
            win.Width = 560;   // the details lines read better on a wider window
            // The details text is selectable so it can be copied.
            var detailText = new SelectableTextBlock
            {
                Text = details!.Trim(), TextWrapping = TextWrapping.Wrap, FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(210, 210, 218)),
                Margin = new Thickness(12, 10, 16, 10),
            };
            // Long details scroll once they pass 300 high. With the horizontal bar disabled, the
            // text wraps to the window width.
            var scroll = new ScrollViewer
            {
                Content = detailText, MaxHeight = 300,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            };
            panel.Children.Add(new Border
            {
                Child = scroll, Background = new SolidColorBrush(Color.FromRgb(22, 22, 28)),
                BorderBrush = OtherBack, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            });
        }
        panel.Children.Add(buttons);
        win.Content = panel;
        win.KeyDown += (s, e) =>
        {
            string? hit = null;
            // Return picks the first primary choice, or the first choice if none is primary.
            if (e.Key == Key.Enter) hit = (choices.FirstOrDefault(c => c.Primary) ?? choices[0]).Key;
            else if (e.Key == Key.Escape) hit = cancelKey;
            else if (e.Key == Key.Y && choices.Any(c => c.Key == "yes")) hit = "yes";
            else if (e.Key == Key.N && choices.Any(c => c.Key == "no")) hit = "no";
            // Other keys are left unhandled and reach the focused control.
            if (hit == null) return;
            e.Handled = true;
            result = hit;
            win.Close();
        };
        await win.ShowDialog(owner);
        // Closing the window without a choice gives cancelKey.
        return result ?? cancelKey;
    }

    /// <summary>A message with a single OK, blocking until acknowledged.</summary>
    public static Task Tell(Window owner, string title, string message)
        => Ask(owner, title, message, new Choice("ok", "OK", primary: true, cancel: true));

    /// <summary>One line of text: returns the text, or null if cancelled. The text is selected when the dialog opens.</summary>
    public static async Task<string?> AskText(Window owner, string title, string prompt, string initial)
    {
        string? result = null;
        var win = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Back,
            ShowInTaskbar = false
        };
        // A null initial text shows as empty.
        var box = new TextBox { Text = initial ?? "" };
        // IsDefault makes Return press OK, and IsCancel on the Cancel button makes Escape press
        // it.
        var ok = new Button
        {
            Content = "OK",
            Background = PrimaryBack,
            Foreground = Brushes.White,
            Padding = new Thickness(16, 6),
            IsDefault = true
        };
        var cancel = new Button
        {
            Content = "Cancel",
            Background = OtherBack,
            Foreground = Brushes.White,
            Padding = new Thickness(16, 6),
            IsCancel = true
        };
        // OK always returns a string, possibly empty, so only Cancel or closing the window gives
        // null.
        ok.Click += (s, e) => { result = box.Text ?? ""; win.Close(); };
        cancel.Click += (s, e) => { win.Close(); };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Cancel is added first, so OK ends up rightmost.
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = prompt,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(box);
        panel.Children.Add(buttons);
        win.Content = panel;
        // The box is focused and selected once the window is shown, so typing replaces the initial
        // text.
        win.Opened += (s, e) =>
        {
            box.Focus();
            box.SelectAll();
        };
        await win.ShowDialog(owner);
        return result;
    }

    /// <summary>Sentinel returned by <see cref="AskPassword"/> when the user chose the forgot-it link.</summary>
    public const string Forgot = "\u0001forgot";

    /// <summary>
    /// A password entry. With confirm=true, the password must be typed twice and must have at least 4 characters. When check is given, it runs on the entered string before the string is accepted. A non-null answer is shown inside the dialog and the field is cleared. Returns null on cancel, or <see cref="Forgot"/> when the forgot-it link is chosen.
    /// </summary>
    public static async Task<string?> AskPassword(Window owner, string title, string prompt, bool confirm, bool forgotLink = false, Func<string, string?>? check = null)
    {
        string? result = null;
        var win = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Back,
            ShowInTaskbar = false
        };
        var first = new TextBox { PasswordChar = '•', Watermark = confirm ? "new password" : "password" };
        // The second box is always in the layout. Without confirm it stays hidden and its text is
        // never read.
        var second = new TextBox { PasswordChar = '•', Watermark = "the same again", IsVisible = confirm };
        var problem = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(240, 110, 110)),
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        };
        // Reports a problem inside the dialog and reselects the first box, so retyping replaces
        // it. The second box is left as it is.
        void Problem(string text)
        {
            problem.Text = text;
            problem.IsVisible = true;
            first.Focus();
            first.SelectAll();
        }
        var ok = new Button
        {
            Content = "OK",
            Background = PrimaryBack,
            Foreground = Brushes.White,
            Padding = new Thickness(16, 6),
            IsDefault = true
        };
        var cancel = new Button
        {
            Content = "Cancel",
            Background = OtherBack,
            Foreground = Brushes.White,
            Padding = new Thickness(16, 6),
            IsCancel = true
        };
        var forgot = new Button
        {
            Content = "Forgot it?",
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.FromRgb(80, 228, 255)),
            IsVisible = forgotLink,
        };
        ok.Click += (s, e) =>
        {
            string entered = first.Text ?? "";
            // Without confirm there is no length or match rule, so an empty entry passes unless
            // check rejects it.
            if (confirm)
            {
                // Length is checked before the match, so a short entry reports its length even
                // when the two boxes also differ.
                if (entered.Length < 4) { Problem("At least 4 characters."); return; }
                if (entered != (second.Text ?? "")) { Problem("The two don't match."); return; }
            }
            // check runs in both modes, after the confirm rules. A null answer accepts the entry.
            string? complaint = check?.Invoke(entered);
            if (complaint != null)
            {
                // Only a check failure clears the first box. A short or mismatched entry stays in
                // place, selected.
                first.Text = "";
                Problem(complaint);
                return;
            }
            result = entered;
            win.Close();
        };
        cancel.Click += (s, e) => win.Close();
        // The link returns Forgot whatever has been typed.
        forgot.Click += (s, e) => { result = Forgot; win.Close(); };
        // With LastChildFill off, the forgot link keeps its own width instead of stretching across
        // the free space.
        var actions = new DockPanel { LastChildFill = false };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        // Docked right and added before the link, the buttons claim the right edge first.
        DockPanel.SetDock(buttons, Dock.Right);
        actions.Children.Add(buttons);
        actions.Children.Add(forgot);   // DockPanel puts the link on the left and OK/Cancel on the right
        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = prompt,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(first);
        panel.Children.Add(second);
        panel.Children.Add(problem);
        panel.Children.Add(actions);
        win.Content = panel;
        // The window only sets focus here: the box starts empty, so there is nothing to select.
        win.Opened += (s, e) => first.Focus();
        await win.ShowDialog(owner);
        // Returns null on Cancel, Escape or closing the window; otherwise the accepted entry or
        // Forgot.
        return result;
    }
}
