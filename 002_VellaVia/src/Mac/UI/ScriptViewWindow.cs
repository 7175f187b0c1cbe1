/*
 * Builds a single maximised window that pairs a web view of the show's script page with a control
 * side panel, and keeps that panel in step with the main window. Every button, slider and list
 * double-click sends its action to the main window through its Script* and ShowTimer* methods;
 * nothing here changes show state directly. A 100 ms timer pulls a snapshot from ScriptPanelInfo
 * and repaints labels, button states, slider positions and the meter. It rebuilds the cue list and
 * hit buttons only when their text signatures change. The split between the two sides and which
 * side holds the script are read from and written back to AppSettings.Current.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using VellaVia.Mac.Audio;
using VellaVia.Mac.Platform;

namespace VellaVia.Mac.UI;

// The whole show on one screen — shows with a script only. One side: the script page
// (system WebKit, loaded from the local web server). The other side: live transport,
// the show timer, the master and transition levels, the hit buttons, GO / PAUSE / STOP /
// PANIC and the cue list (double-click a cue to fire it). The sides can be swapped;
// "Open in browser" is the escape hatch for anything WebKit can't do.
public sealed class ScriptViewWindow : Window
{
    private readonly MainWindow _main;
    private readonly WebKitView _web;
    private readonly TextBlock _showName, _clock, _timerCaption, _timer, _now, _next,
        _masterText, _transitionText;
    private readonly ListBox _cues;
    private readonly WrapPanel _hits;
    private readonly Button _go, _pause, _dim, _mute;
    private readonly Slider _master, _transition;
    private readonly LevelMeter _meter;
    /// <summary>
    /// True only while Tick writes the slider values itself, so the sliders' change handlers don't
    /// echo the main window's own values back to it as user changes.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Time of the last meter update; Tick uses it to pass the meter the elapsed time between
    /// updates.
    /// </summary>
    private DateTime _lastTickUtc = DateTime.UtcNow;

    public ScriptViewWindow(MainWindow main, string pageUrl)
    {
        _main = main;
        Title = "VellaVia — Script View";
        Width = 1400;
        Height = 900;
        MinWidth = 900;
        MinHeight = 560;
        Background = Back;
        WindowState = WindowState.Maximized;

        // The page starts loading before the rest of the window is built; if WebKit can't be used,
        // the Opened handler later reveals _fallback, which sits in the same grid cell.
        _web = new WebKitView();
        _fallback = new StackPanel { Spacing = 12, Margin = new Thickness(30), IsVisible = false,
            Children =
            {
                new TextBlock { Text = "The script can't be shown in this window on this Mac.",
                    FontSize = 16, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap },
                Make("Open in browser", Button, 13, double.NaN, 32, (_, _) => OpenInBrowser(pageUrl)),
            },
        };
        var scriptArea = new Grid { Children = { _web, _fallback } };
        _web.Load(pageUrl);

        _showName = new TextBlock { FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis };
        _clock = new TextBlock { FontSize = 14, FontFamily = new FontFamily("Menlo"), FontWeight = FontWeight.Bold,
            Foreground = CueRowView.Dim };
        _timerCaption = new TextBlock { FontSize = 12, FontWeight = FontWeight.Bold, Foreground = CueRowView.Dim };
        _timer = new TextBlock { FontSize = 30, FontFamily = new FontFamily("Menlo"), FontWeight = FontWeight.Bold };
        _now = new TextBlock { FontSize = 15, FontWeight = FontWeight.Bold, Foreground = CueRowView.Green,
            TextWrapping = TextWrapping.Wrap };
        _next = new TextBlock { FontSize = 15, FontWeight = FontWeight.Bold, Foreground = CueRowView.Amber,
            TextWrapping = TextWrapping.Wrap };
        _cues = new ListBox { Background = Back };
        _master = new Slider { Maximum = 10, MinHeight = 0, Height = 30,
            VerticalAlignment = VerticalAlignment.Center };
        _transition = new Slider { Minimum = 0, Maximum = 10, SmallChange = 0.1, LargeChange = 1,
            MinHeight = 0, Height = 30, VerticalAlignment = VerticalAlignment.Center };
        _masterText = ValueText();
        _transitionText = ValueText();
        _meter = new LevelMeter { Horizontal = true, Height = 16 };
        // The top row: back to the cue list, swap sides, reload, open in the browser.
        _root = new Grid();
        // Saves the split before hiding so the layout chosen in this session is restored next
        // time.
        var backButton = Make("◀  Cue list", Button, 13, double.NaN, 32, (_, _) =>
        {
            SaveSplit();
            Hide();
        });
        var swapButton = Make("⇄", Button, 13, 36, 32, (_, _) => SwapSides());
        ToolTip.SetTip(swapButton, "Put the script on the other side");
        var openButton = Make("⧉", Button, 13, 36, 32, (_, _) => OpenInBrowser(pageUrl));
        var reloadButton = Make("⟳", Button, 13, 36, 32, (_, _) => _web.Reload());
        ToolTip.SetTip(reloadButton, "Reload the script page");
        ToolTip.SetTip(openButton, "Open the script in Safari (the same page, for a second screen)");
        var bottomRow = new DockPanel { LastChildFill = true };
        var navGroup = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        navGroup.Children.Add(swapButton);
        navGroup.Children.Add(reloadButton);
        navGroup.Children.Add(openButton);
        navGroup.Children.Add(backButton);
        DockPanel.SetDock(navGroup, Dock.Right);
        bottomRow.Children.Add(navGroup);
        bottomRow.Children.Add(_showName);

        // The same timer button set as the main window's, at remote size.
        var playButton = Make("⏯", Button, 15, 44, 36, (_, _) => _main.ShowTimerToggle());
        var lapButton = Make("LAP", Button, 12, 52, 36, (_, _) => _main.ShowTimerLap());
        var endButton = Make("■", Button, 14, 40, 36, (_, _) => _main.ShowTimerEnd());
        ToolTip.SetTip(endButton, "End this part: file its time and stop (the next cue starts the next part)");
        var timerRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        timerRow.Children.Add(_timer);
        timerRow.Children.Add(playButton);
        timerRow.Children.Add(lapButton);
        timerRow.Children.Add(endButton);
        // The master and transition levels and the level meter.
        _master.Minimum = _main.MasterMinDb;
        _mute = Make("MUTE", Button, 12, 92, 30, (_, _) => _main.ScriptFire("mute"));
        _dim = Make("DIM", Button, 12, 92, 30, (_, _) => _main.ScriptFire("dim"));
        _master.PropertyChanged += (_, e) =>
        {
            // Only value changes made by the user pass; other property changes and Tick's own
            // writes (_syncing) are ignored. Values are rounded to one decimal, e.g. 3.4671 is
            // sent as 3.5.
            if (e.Property != RangeBase.ValueProperty || _syncing) return;
            _main.ScriptSetMaster(Math.Round(_master.Value, 1));
        };
        // Double-clicking the master slider resets it to 0 dB through the main window; the slider
        // moves on the next tick.
        _master.DoubleTapped += (_, _) => _main.ScriptSetMaster(0);
        _transition.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty || _syncing) return;
            _main.ScriptSetTransition(Math.Round(_transition.Value, 1));
        };
        ToolTip.SetTip(_master, "Master volume (double-click for 0 dB)");
        ToolTip.SetTip(_transition, "Transition: how long STOP, PAUSE and cues that stop others take to fade");
        var levels = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("82,*,62,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            RowSpacing = 6, ColumnSpacing = 6,
        };
        // Places a control in a cell of the levels grid and centres it vertically; the meter then
        // gets a span of all four columns.
        void Q(Control c, int row, int col) { Grid.SetRow(c, row); Grid.SetColumn(c, col);
            c.VerticalAlignment = VerticalAlignment.Center; levels.Children.Add(c); }
        Q(Caption("MASTER"), 0, 0); Q(_master, 0, 1); Q(_masterText, 0, 2); Q(_mute, 0, 3);
        Q(Caption("TRANSITION"), 1, 0); Q(_transition, 1, 1); Q(_transitionText, 1, 2); Q(_dim, 1, 3);
        Grid.SetColumnSpan(_meter, 4);
        Q(_meter, 2, 0);
        _meter.Margin = new Thickness(0, 4, 0, 2);
        var levelsFrame = new Border { Background = Back, CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8), Child = levels };
        _go = Make("GO", GoGreen, 22, double.NaN, 62, (_, _) => _main.ScriptFire("go"));
        _pause = Make("PAUSE", Button, 14, double.NaN, 62, (_, _) => _main.ScriptFire("pause"));
        var stopButton = Make("STOP", StopRed, 14, double.NaN, 62, (_, _) => _main.ScriptFire("stop"));
        var panicButton = Make("PANIC", new SolidColorBrush(Color.FromRgb(110, 30, 30)),
            13, double.NaN, 62, (_, _) => _main.ScriptFire("panic"));
        // The transport buttons span the full width out to the levels block's frame.
        var transportCells = new Grid { ColumnDefinitions = new ColumnDefinitions("*,1.6*,*,*"), ColumnSpacing = 6 };
        foreach (var (btn, col) in new[]
                 {
                     (stopButton, 0), (_go, 1), (_pause, 2), (panicButton, 3),
                 })
        {
            btn.HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetColumn(btn, col);
            transportCells.Children.Add(btn);
        }
        var transportRow = new Border { Background = Back, CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8), Child = transportCells };
        _cues.DoubleTapped += (_, _) =>
        {
            // Only a selected row whose Tag holds a cue id fires; a double-click with nothing
            // selected does nothing.
            if (_cues.SelectedItem is ListBoxItem { Tag: string id }) _main.ScriptFire("cue", id);
        };
        _hits = new WrapPanel();
        var hitsScroll = new ScrollViewer { Content = _hits, MaxHeight = 220 };

        var side = new DockPanel { Background = Side, LastChildFill = true };
        var header = new StackPanel { Margin = new Thickness(12, 10, 12, 6), Spacing = 8,
            Children = { bottomRow, _clock, _timerCaption, timerRow, _now, _next } };
        var footer = new StackPanel { Margin = new Thickness(12, 6, 12, 12), Spacing = 8,
            Children = { hitsScroll, levelsFrame, transportRow } };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        side.Children.Add(header);
        side.Children.Add(footer);
        side.Children.Add(_cues);
        var splitter = new GridSplitter { Background = Back, ResizeDirection = GridResizeDirection.Columns };
        Grid.SetColumn(splitter, 1);
        _scriptArea = scriptArea;
        _side = side;
        _root.Children.Add(scriptArea);
        _root.Children.Add(splitter);
        _root.Children.Add(side);
        // The saved split is clamped to 0.4–0.85 before use, so a stored 0.95 opens at 0.85.
        PlaceSides(Math.Max(0.4, Math.Min(0.85, AppSettings.Current.ScriptSplit)));
        Content = _root;
        // The show keys work here too.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (_main.HandleShowKey(e.Key, e.KeyModifiers)) e.Handled = true;
        }, RoutingStrategies.Tunnel);
        // Closing this window just hides it for next time, unless the main window is closing.
        Closing += (_, e) =>
        {
            // When the main window is closing, the close goes ahead; otherwise it is cancelled and
            // the window is hidden, so the same instance and its web view are reused.
            if (_main.IsClosing) return;
            e.Cancel = true;
            SaveSplit();
            Hide();
        };
        // No WebKit here (not in this build, or the page wouldn't load): show the way back.
        Opened += (_, _) => { if (_web.Problem != null) _fallback.IsVisible = true; };
        _tick = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Normal,
            (_, _) => Tick());
        _tick.Start();
    }

    // ---- The layout: the script and everything else, side by side, either way round ---

    private readonly Panel _fallback;
    private readonly DispatcherTimer _tick;
    private readonly Grid _root;
    private Control _scriptArea, _side;
    private string _cueSig = "", _hitSig = "";
    private DateTime _lastSwap = DateTime.MinValue;

    /// <summary>
    /// Gives the script `split` of the width and the panel the rest, with a 5-pixel splitter
    /// between. For example, split 0.7 with the script on the left gives "0.7*,5,0.3*" and puts the
    /// script in column 0; on the right it gives "0.3*,5,0.7*" and puts the script in column 2. The
    /// invariant culture keeps the decimal point a dot on any locale.
    /// </summary>
    private void PlaceSides(double split)
    {
        var scriptOnLeft = AppSettings.Current.ScriptOnLeft;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        _root.ColumnDefinitions = new ColumnDefinitions(string.Format(inv, "{0:0.###}*,5,{1:0.###}*",
            scriptOnLeft ? split : 1 - split, scriptOnLeft ? 1 - split : split));
        Grid.SetColumn(_scriptArea, scriptOnLeft ? 0 : 2);
        Grid.SetColumn(_side, scriptOnLeft ? 2 : 0);
    }

    /// <summary>
    /// Measures the script's share of the laid-out width, e.g. script 900 px and panel 400 px gives
    /// 900/1300 ≈ 0.69. Because it reads ScriptOnLeft to tell which column holds the script, it
    /// must run before that setting is flipped.
    /// </summary>
    private double CurrentSplit()
    {
        var scriptWidth = _root.ColumnDefinitions[0].ActualWidth;
        var sideWidth = _root.ColumnDefinitions[2].ActualWidth;
        // Under 10 px in total means the columns haven't been laid out yet (e.g. while hidden), so
        // the saved setting is used instead of a meaningless ratio.
        if (scriptWidth + sideWidth < 10) return Math.Max(0.4, Math.Min(0.85, AppSettings.Current.ScriptSplit));
        var scriptSide = AppSettings.Current.ScriptOnLeft ? scriptWidth : sideWidth;
        return Math.Max(0.4, Math.Min(0.85, scriptSide / (scriptWidth + sideWidth)));
    }

    private void SwapSides()
    {
        // A double-fire (the button and its tooltip can both deliver a tap) would swap
        // twice and undo itself — ignore taps that close together.
        if ((DateTime.Now - _lastSwap).TotalMilliseconds < 400) return;
        _lastSwap = DateTime.Now;
        // Order matters: the split is measured with the old side setting, then the setting flips
        // and the same script share is reapplied on the other side.
        var split = CurrentSplit();
        AppSettings.Current.ScriptOnLeft = !AppSettings.Current.ScriptOnLeft;
        PlaceSides(split);
        SaveSplit();
    }

    /// <summary>
    /// Persists the current share and settings together; a failure is only logged, so closing or
    /// swapping still goes ahead.
    /// </summary>
    private void SaveSplit()
    {
        try
        {
            AppSettings.Current.ScriptSplit = CurrentSplit();
            AppSettings.Current.Save();
        }
        catch (Exception e) { Log.Warn("Couldn't save Script View's layout.", e); }
    }

    // ---- Widgets ---------------------------------------------------------------------

    private static readonly IBrush Back = new SolidColorBrush(Color.FromRgb(18, 18, 22));
    private static readonly IBrush Side = new SolidColorBrush(Color.FromRgb(30, 30, 36));
    private static readonly IBrush Button = new SolidColorBrush(Color.FromRgb(54, 54, 64));
    private static readonly IBrush GoGreen = new SolidColorBrush(Color.FromRgb(40, 160, 80));
    private static readonly IBrush GoBlue = new SolidColorBrush(Color.FromRgb(40, 90, 170));
    private static readonly IBrush StopRed = new SolidColorBrush(Color.FromRgb(180, 50, 50));
    private static readonly IBrush DimOn = new SolidColorBrush(Color.FromRgb(200, 140, 30));

    private static TextBlock Caption(string text) => new()
    { Text = text, FontSize = 11, FontWeight = FontWeight.Bold, Foreground = CueRowView.Dim };

    private static TextBlock ValueText() => new()
    {
        FontSize = 12, FontFamily = new FontFamily("Menlo"), FontWeight = FontWeight.Bold,
        Foreground = Brushes.White, TextAlignment = TextAlignment.Right,
    };

    /// <summary>
    /// A width of double.NaN leaves the button auto-sized; every button is made non-focusable so
    /// clicking one doesn't take keyboard focus and key presses still reach the show-key handler.
    /// </summary>
    private static Button Make(string text, IBrush back, double size, double width, double height,
        EventHandler<RoutedEventArgs>? action)
    {
        var b = new Button
        {
            Content = text,
            Background = back,
            Foreground = Brushes.White,
            FontSize = size,
            FontWeight = FontWeight.Bold,
            Width = width,
            Height = height,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            MinHeight = 0,
            Padding = new Thickness(6, 0),
            CornerRadius = new CornerRadius(6),
            Focusable = false,
        };
        if (action != null) b.Click += action;
        return b;
    }

    /// <summary>
    /// Hands the URL to the macOS `open` command, which opens it in the default browser; if
    /// starting the process fails, a warning is logged and nothing else happens.
    /// </summary>
    private static void OpenInBrowser(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo("open", url) { UseShellExecute = false });
        }
        catch (Exception e)
        {
            Log.Warn("Couldn't open the browser.", e);
        }
    }

    // ---- The tick: the same snapshot the remote sees, on screen ----------------------

    private void Tick()
    {
        // Nothing is refreshed while the window is hidden, which also leaves _lastTickUtc stale
        // until it is shown again.
        if (!IsVisible) return;
        var info = _main.ScriptPanelInfo();
        _showName.Text = info.ShowName;
        _clock.Text = DateTime.Now.ToString("T");
        _timerCaption.Text = info.TimerCaption;
        _timer.Text = info.TimerText;
        _timer.Foreground = info.TimerRunning ? CueRowView.Green : Brushes.White;
        _now.Text = "NOW   " + info.Now;
        _next.Text = "NEXT   " + info.Next;
        // In backup state the GO button turns blue and reads BACKUP; the click still sends "go".
        _go.Background = info.Backup ? GoBlue : GoGreen;
        _go.Content = info.Backup ? "BACKUP" : "GO";
        _pause.Content = info.Paused ? "RESUME" : "PAUSE";
        _dim.Background = info.Dimmed ? DimOn : Button;
        _dim.Foreground = info.Dimmed ? Brushes.Black : Brushes.White;
        _dim.Content = info.Dimmed ? "DIMMED" : "DIM";
        _mute.Background = info.Muted ? StopRed : Button;
        _mute.Content = info.Muted ? "MUTED" : "MUTE";
        // A slider is moved only when the pointer isn't over it, so a drag in progress isn't
        // pulled back, and only when it differs by more than 0.05, so rounding noise doesn't nudge
        // it. The value is clamped to the slider's range, e.g. 12 dB shows as 10.
        _syncing = true;
        if (!_master.IsPointerOver && Math.Abs(_master.Value - info.MasterDb) > 0.05)
            _master.Value = Math.Max(_master.Minimum, Math.Min(_master.Maximum, info.MasterDb));
        if (!_transition.IsPointerOver && Math.Abs(_transition.Value - info.TransitionSec) > 0.05)
            _transition.Value = Math.Max(_transition.Minimum, Math.Min(_transition.Maximum, info.TransitionSec));
        _syncing = false;
        // At or within 0.05 of the minimum it shows "-∞ dB"; otherwise with an explicit sign, e.g.
        // 3 gives "+3.0 dB", -6.45 gives "-6.5 dB" and 0 gives "0.0 dB".
        _masterText.Text = info.MasterDb <= _master.Minimum + 0.05 ? "-∞ dB" : $"{info.MasterDb:+0.0;-0.0;0.0} dB";
        _transitionText.Text = $"{info.TransitionSec:0.0} s";
        var nowUtc = DateTime.UtcNow;
        // The elapsed time is capped at 0.5 s, so the first tick after the window has been hidden
        // for minutes doesn't make the meter jump.
        _meter.Update(info.PeakL, info.PeakR, Math.Min(0.5, (nowUtc - _lastTickUtc).TotalSeconds));
        _lastTickUtc = nowUtc;
        // Lists rebuild only when something changed.
        var cueSig = string.Join("|", info.Cues.Select(c => c.Num + c.Name + c.Time));
        if (cueSig != _cueSig)
        {
            _cueSig = cueSig;
            // The selected cue id is kept so the selection can be restored by id after the items
            // are replaced.
            var selected = (_cues.SelectedItem as ListBoxItem)?.Tag as string;
            var items = new List<ListBoxItem>();
            foreach (var (id, name, state, grey) in info.Cues)
            {
                // Playing cues are green, paused cues blue, the next cue amber; other cues are
                // white, or the disabled colour when flagged. Cues with any state are bold, those
                // with an empty state normal weight.
                IBrush dim = state switch { "playing" => CueRowView.Green,
                    "paused" => new SolidColorBrush(Color.FromRgb(120, 160, 255)),
                    "next" => CueRowView.Amber, _ => grey ? CueRowView.Disabled : Brushes.White };
                items.Add(new ListBoxItem
                {
                    Content = new TextBlock { Text = name, Foreground = dim,
                        FontWeight = state == "" ? FontWeight.Normal : FontWeight.Bold,
                        TextTrimming = TextTrimming.CharacterEllipsis },
                    Tag = id,
                });
            }
            _cues.ItemsSource = items;
            _cues.SelectedItem = items.FirstOrDefault(i => (string?)i.Tag == selected);
            // After a rebuild, the row whose cue has the state "next" is scrolled into view; if no
            // cue has it, the scroll position stays put.
            var nextItem = items.FirstOrDefault(i =>
                info.Cues.Any(c => c.Num == (string?)i.Tag && c.Time == "next"));
            if (nextItem != null) _cues.ScrollIntoView(nextItem);
        }
        // A change in any listed field of any hit rebuilds every hit button; otherwise the
        // existing buttons stay in place.
        var hitSig = string.Join("|", info.Hits.Select(h => h.Label + h.Tag + h.On + h.X + "/" + h.W));
        if (hitSig != _hitSig)
        {
            _hitSig = hitSig;
            _hits.Children.Clear();
            foreach (var (id, label, selected, back, text) in info.Hits)
            {
                // A zero colour means the default: the standard button brush for the background
                // and white for the text. Any other value is used as a packed 32-bit colour at
                // full brush opacity.
                IBrush backBrush = back == 0
                    ? Button : new SolidColorBrush(Color.FromUInt32((uint)back), 1);
                IBrush textBrush = text == 0
                    ? Brushes.White : new SolidColorBrush(Color.FromUInt32((uint)text), 1);
                // A selected hit shows green with white text and gets a 3-pixel border in its own
                // background colour, so its colour stays visible.
                var b = Make(label, selected ? GoGreen : backBrush, 12, 104, 40, (_, _) => _main.ScriptFire("hit", id));
                b.Margin = new Thickness(0, 0, 6, 6);
                // The text label replaces the plain string set by Make so long labels wrap inside
                // the fixed 104-pixel width.
                b.Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    Foreground = selected ? Brushes.White : textBrush };
                if (selected) { b.BorderBrush = backBrush; b.BorderThickness = new Thickness(3); }
                _hits.Children.Add(b);
            }
        }
    }

    /// <summary>
    /// Stops the refresh timer for good; nothing here restarts it, so the window stops updating
    /// after this call even if shown again.
    /// </summary>
    public void StopTicking()
    {
        _tick.Stop();
    }
}
