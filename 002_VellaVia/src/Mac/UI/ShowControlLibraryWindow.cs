/*
 * Builds an editable grid of show-control commands from ShowControlLibrary.All(), one Row of
 * controls per item, kept in _list and shown in _rows. Add and the per-row ✕ button change only
 * those two collections, and Clear removes every row whose ★ box is not ticked. Nothing reaches
 * the library until OK: ReadRows turns the rows back into items, ShowControlLibrary.ReplaceAll
 * stores them, AppSettings.Current.Save persists them, and only then is Applied set. Cancel or
 * closing the window leaves the library as it was.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace VellaVia.Mac.UI;

/// <summary>The show-control library — its own window. Saved (★) commands are kept by name;
/// the ad-hoc ones are the most recently used (the 40 most recent), kept by
/// themselves and not by name. Add a new command here (★ added); tick ★ on one to keep it; the
/// clear button drops just the ad-hoc ones.</summary>
public sealed class ShowControlLibraryWindow : Window
{
    /// <summary>True only when the user pressed OK and the list was saved.</summary>
    public bool Applied { get; private set; }

    public ShowControlLibraryWindow()
    {
        Title = "Show control library";
        Width = 980;
        Height = 520;
        MinWidth = 760;
        MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = UiTheme.PanelBack;
        Styles.Add(UiTheme.Compact());

        var blurb = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = UiTheme.TextDim, FontSize = 12,
            Text = "Commands for cues' show control keyframes and messages. ★ = saved (kept, by name). The others are the ones used lately, kept by themselves (the "
                   + 40.ToString() + " most recent); tick ★ to keep one. OSC goes to a destination from Settings → Show control; MIDI to an output (empty = the one in Settings). For DMX, the message is the channels (e.g. 1-4, 10).",
        };

        var header = HeaderRow();

        // Rows appear in the order All() returns them, and ReadRows writes them back in this
        // order, minus any that were dropped.
        foreach (var it in ShowControlLibrary.All())
            AddRow(it);

        var addBtn = new Button { Content = "Add", Background = UiTheme.ControlBack, Foreground = Brushes.White, MinWidth = 86 };
        // A new row starts ticked and with "/" as its message, so ReadRows will not skip it as
        // empty even if the user leaves it untouched.
        addBtn.Click += (_, _) => AddRow(new ShowControlLibraryItem { Saved = true, Kind = "osc", Message = "/" });
        var clearBtn = new Button { Content = "Clear the recent ones", Background = UiTheme.ControlBack, Foreground = Brushes.White };
        clearBtn.Click += (_, _) =>
        {
            // ToList takes a snapshot first because removing from _list while enumerating it would
            // throw. IsChecked != true treats a null (indeterminate) box as unsaved, so such rows
            // are cleared too.
            foreach (var r in _list.Where(r => r.Saved.IsChecked != true).ToList()) { _list.Remove(r); _rows.Children.Remove(r.Panel); }
        };

        var okBtn = new Button { Content = "OK", Background = UiTheme.OkGreen, Foreground = Brushes.White, MinWidth = 86, IsDefault = true };
        okBtn.Click += (_, _) =>
        {
            // The library is replaced in memory first, then settings are saved, so the saved file
            // includes the new list.
            ShowControlLibrary.ReplaceAll(ReadRows());
            AppSettings.Current.Save();
            Applied = true;
            Close();
        };
        var cancelBtn = new Button { Content = "Cancel", Background = UiTheme.ControlBack, Foreground = Brushes.White, MinWidth = 86, IsCancel = true };
        cancelBtn.Click += (_, _) => Close(); // nothing was applied to AppSettings, so nothing to revert

        var buttons = new DockPanel { LastChildFill = false, Margin = new Avalonia.Thickness(0, 10, 0, 0) };
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        left.Children.Add(addBtn);
        left.Children.Add(clearBtn);
        DockPanel.SetDock(left, Dock.Left);
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        right.Children.Add(okBtn);
        right.Children.Add(cancelBtn);
        DockPanel.SetDock(right, Dock.Right);
        buttons.Children.Add(left);
        buttons.Children.Add(right);

        var root = new DockPanel { Margin = new Avalonia.Thickness(14) };
        DockPanel.SetDock(blurb, Dock.Top);
        blurb.Margin = new Avalonia.Thickness(0, 0, 0, 10);
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(blurb);
        root.Children.Add(header);
        root.Children.Add(buttons);
        var scroll = new ScrollViewer { Content = _rows, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        root.Children.Add(scroll);

        Content = root;
    }

    /// <summary>
    /// The header and every row parse this same string, so their nine columns line up. The nine
    /// widths match the nine header names and the nine cells in AddRow, and the "*" message column
    /// takes whatever width is left.
    /// </summary>
    private static readonly string Columns = "34,150,80,140,*,90,90,50,34";
    private readonly StackPanel _rows = new() { Spacing = 4 };
    private readonly List<Row> _list = new();

    /// <summary>
    /// One editable line of the grid; the fields are filled in AddRow's initializer, which is why
    /// they are declared with null!.
    /// </summary>
    private sealed class Row
    {
        public CheckBox Saved = null!;
        public TextBox Name = null!;
        public ComboBox Kind = null!;
        public TextBox Target = null!;
        public TextBox Message = null!;
        public NumericUpDown Level = null!, Fade = null!;
        /// <summary>
        /// The item the row was built from; ReadRows takes Uses and LastUsedUtc from it, because
        /// the grid shows the use count but cannot edit it.
        /// </summary>
        public ShowControlLibraryItem? Was;
        /// <summary>
        /// The row's Grid, kept so Clear can remove it from _rows by reference.
        /// </summary>
        public Control Panel = null!;
    }

    private static Control HeaderRow()
    {
        var g = new Grid { ColumnDefinitions = ColumnDefinitions.Parse(Columns), ColumnSpacing = 6, Margin = new Avalonia.Thickness(0, 0, 0, 4) };
        string[] names = { "★", "Name", "Type", "Send to", "Message / DMX channels", "Level", "Fade (s)", "Used", "" };
        for (var i = 0; i < names.Length; i++)
        {
            var t = new TextBlock { Text = names[i], Foreground = UiTheme.TextDim, FontSize = 12, FontWeight = Avalonia.Media.FontWeight.SemiBold };
            Grid.SetColumn(t, i);
            g.Children.Add(t);
        }
        return g;
    }

    private void AddRow(ShowControlLibraryItem it)
    {
        // Stored values are clamped before display. For example, a Level of 300 shows as 255, and
        // a FadeSec of −2 shows as 0.
        var r = new Row
        {
            Saved = new CheckBox { IsChecked = it.Saved, HorizontalAlignment = HorizontalAlignment.Center },
            Name = new TextBox { Text = it.Name ?? "" },
            Kind = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch },
            Target = new TextBox { Text = it.Target ?? "" },
            Message = new TextBox { Text = it.Message ?? "" },
            Level = new NumericUpDown { Minimum = 0, Maximum = 255, Increment = 1, FormatString = "0", Value = Math.Max(0, Math.Min(255, it.Level)), ClipValueToMinMax = true },
            Fade = new NumericUpDown { Minimum = 0, Maximum = 3600, Increment = 0.5m, FormatString = "0.0#", Value = (decimal)Math.Max(0, Math.Min(3600, it.FadeSec)), ClipValueToMinMax = true },
            Was = it,
        };
        r.Kind.Items.Add("OSC");
        r.Kind.Items.Add("MIDI");
        r.Kind.Items.Add("DMX");
        // "midi" maps to 1 and "dmx" to 2. Any other value, including null or a differently cased
        // string, falls back to OSC; ReadRows maps the indexes back the same way.
        r.Kind.SelectedIndex = it.Kind == "midi" ? 1 : it.Kind == "dmx" ? 2 : 0;

        // The count is formatted with the invariant culture and only displayed.
        var uses = new TextBlock { Text = it.Uses.ToString(System.Globalization.CultureInfo.InvariantCulture), Foreground = UiTheme.TextDim, VerticalAlignment = VerticalAlignment.Center };
        var del = new Button { Content = "✕", Background = UiTheme.ControlBack, Foreground = Brushes.White };

        var g = new Grid { ColumnDefinitions = ColumnDefinitions.Parse(Columns), ColumnSpacing = 6 };
        // Sets each control's column and adds it to the row's grid, so the argument order decides
        // nothing; the column number does.
        void Cell(Control c, int col) { c.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(c, col); g.Children.Add(c); }
        Cell(r.Saved, 0); Cell(r.Name, 1); Cell(r.Kind, 2); Cell(r.Target, 3); Cell(r.Message, 4); Cell(r.Level, 5); Cell(r.Fade, 6); Cell(uses, 7); Cell(del, 8);
        r.Panel = g;

        // The closure captures this row's Row and grid, so ✕ removes exactly this line from both
        // _list and _rows.
        del.Click += (_, _) => { _list.Remove(r); _rows.Children.Remove(g); };
        _list.Add(r);
        _rows.Children.Add(g);
    }

    private List<ShowControlLibraryItem> ReadRows()
    {
        var result = new List<ShowControlLibraryItem>();
        foreach (var r in _list)
        {
            // A row whose message was emptied, or left as spaces only, is dropped when OK is
            // pressed.
            var message = (r.Message.Text ?? "").Trim();
            if (message.Length == 0) continue; // an empty row means "dropped"
            // Text fields are trimmed, and a null Level reads as 255 and a null Fade as 0. The
            // casts truncate, so a typed Level of 12.7 is stored as 12.
            result.Add(new ShowControlLibraryItem
            {
                Saved = r.Saved.IsChecked == true,
                Name = (r.Name.Text ?? "").Trim(),
                Kind = r.Kind.SelectedIndex == 1 ? "midi" : r.Kind.SelectedIndex == 2 ? "dmx" : "osc",
                Target = (r.Target.Text ?? "").Trim(),
                Message = message,
                Level = (int)(r.Level.Value ?? 255),
                FadeSec = (double)(r.Fade.Value ?? 0),
                Uses = r.Was?.Uses ?? 0,
                LastUsedUtc = r.Was?.LastUsedUtc ?? DateTime.UtcNow,
            });
        }
        return result;
    }
}
