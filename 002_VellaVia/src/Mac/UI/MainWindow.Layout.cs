/*
 * Builds the main window's whole control tree in code and returns its root, which is a DockPanel
 * with a toolbar at the top, the cue list and quick hits in the middle, and the status, transport
 * and backup strips along the bottom. Controls held in fields elsewhere in the partial class
 * (labels, sliders, scrollers, the cue list) get their styling, positions and event handlers here.
 * Events are routed to the window's other methods: size changes relayout the cue and hit pages and
 * refit the toolbar, slider value changes update transition, dim and master, and button clicks
 * start show actions. Several toolbar and quick-hit controls are also collected into
 * _designerTools.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using VellaVia;
using VellaVia.Mac.Platform;

namespace VellaVia.Mac.UI;

/// <summary>
/// The main window.
/// </summary>
public sealed partial class MainWindow : Window, IScriptViewApp
{
    /// <summary>
    /// Wires up and returns the root panel, setting _toolbar, _toolbarTools, _toolbarRight,
    /// _toolbarTimecode, _settingsTool, _scroll, _hitScroll, _btnArrange, _btnDim, _btnMute,
    /// _btnPause and _busyBox along the way. Those fields stay unset until this has run. Field
    /// controls such as _list, _timer and _masterFader are placed into containers created here, so
    /// a second call would try to give them a second parent.
    /// </summary>
    DockPanel BuildLayout()
    {
        // ─── Top toolbar ───
        var tools = _toolbarTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
                                     Margin = new Thickness(10, 0), VerticalAlignment = VerticalAlignment.Center };
        ToolButton("M6 3h8l4 4v14H6z M14 3v4h4 M12 11v6 M9 14h6", "New",
                   () => App.Show(new NewShowWindow()), "A new, empty show (⌘N)");
        // Unlike its neighbours, this call passes an explicit fifth argument of false.
        ToolButton("M3 6h6l2 2h10v11H3z", "Open", () => OpenShow(), "Open a show (⌘O)", false);
        ToolButton("M5 4h11l3 3v13H5z M8 4v5h8V4 M8 14h8v6H8z", "Save", () => SaveShow(), "Save the show (⌘S)");
        ToolButton("M5 4h11l3 3v13H5z M8 4v5h8V4 M9 19l1-3 5-5 2 2-5 5z", "Save As", () => SaveShowAs(),
                   "Save the show as a new file (⌘⇧S)");
        ToolButton("M3 6h6l2 2h10v11H3z M12 10v6 M9 13l3 3 3-3", "Collect Media", () => CollectMedia(),
                   "Copy the show, its media and its script into one folder");
        Separator();
        ToolButton("M9.6 17.4a3.4 2.7 0 1 1-6.8 0a3.4 2.7 0 1 1 6.8 0z M9.6 17.4V3.4 M9.6 3.4l4.8 3.8 M18.7 12v9.6 M13.9 16.8h9",
                   "Add Files", () => AddFilesPick(), "Add sound files as cues (or drop them from Finder, or ⌘V)");
        ToolButton("M4 4h4 M16 4h4v4 M20 16v4h-4 M8 20H4v-4 M4 8V4 M12 9v6 M9 12h6", "Empty Cue",
                   AddEmptyCue, "Add an empty cue (for timing or show control)");
        Separator();
        ToolButton("M9 6L4 11l5 5 M4 11h10a6 6 0 0 1 0 12", "Undo", Undo, "Undo (⌘Z)");
        ToolButton("M15 6l5 5-5 5 M20 11H10a6 6 0 0 0 0 12", "Redo", Redo, "Redo (⌘Y or ⌘⇧Z)");
        // The timecode value and its state line are stacked vertically, with the value on top.
        var timecode = new StackPanel { VerticalAlignment = VerticalAlignment.Center,
                                        Margin = new Thickness(0, 0, 18, 0) };
        timecode.Children.Add(_tcValue);
        timecode.Children.Add(_tcState);
        // Matches the timecode's 18 px right margin, so the readouts in the right cluster are
        // evenly spaced.
        _netStatus.Margin = new Thickness(0, 0, 18, 0);
        // Built directly with UiTheme rather than the local ToolButton helper, so it can be placed
        // in the right cluster and not in the left tool strip.
        var settingsTool = UiTheme.ToolButton("M9.93 4.27 L10.52 1.50 L13.48 1.50 L14.07 4.27 L16.00 5.07 L18.38 3.53 L20.47 5.62 L18.93 8.00 L19.73 9.93 L22.50 10.52 L22.50 13.48 L19.73 14.07 L18.93 16.00 L20.47 18.38 L18.38 20.47 L16.00 18.93 L14.07 19.73 L13.48 22.50 L10.52 22.50 L9.93 19.73 L8.00 18.93 L5.62 20.47 L3.53 18.38 L5.07 16.00 L4.27 14.07 L1.50 13.48 L1.50 10.52 L4.27 9.93 L5.07 8.00 L3.53 5.62 L5.62 3.53 L8.00 5.07z M15.2 12a3.2 3.2 0 1 1-6.4 0a3.2 3.2 0 1 1 6.4 0z",
                                              "Settings", () => ShowSettingsAsync(), "Settings (F4 or ⌘,)");
        // The cog also goes into _designerTools, alongside the quick-hit Add and Arrange buttons
        // and the drop hint.
        _designerTools.Add(settingsTool);
        // Timecode, the connection readouts and the Settings cog sit together on the right.
        var logicCluster = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                                            Margin = new Thickness(0, 0, 12, 0) };
        logicCluster.Children.Add(timecode);
        logicCluster.Children.Add(_netStatus);
        logicCluster.Children.Add(settingsTool);
        var toolbar = new DockPanel { Background = UiTheme.FormBack, Height = 52, LastChildFill = true };
        // DockPanel gives space in the order children are added, so the right cluster is added
        // first and is never squeezed; the tool strip is the last child and fills whatever width
        // is left.
        DockPanel.SetDock(logicCluster, Dock.Right);
        toolbar.Children.Add(logicCluster);
        toolbar.Children.Add(tools);
        // When the window is narrow, buttons that do not fit are clipped at the strip's edge
        // instead of drawing over the right cluster.
        tools.ClipToBounds = true;
        _toolbar = toolbar;
        _toolbarTools = tools;
        _toolbarRight = logicCluster;
        _toolbarTimecode = timecode;
        _settingsTool = settingsTool;
        // Each resize of the toolbar refits its icons, so the strip adapts as the window width
        // changes.
        toolbar.SizeChanged += (_, _) => FitToolbarIcons();

        // ─── Status bar ───
        _showName.FontSize = 20;
        _showName.FontWeight = FontWeight.SemiBold;
        _showName.Foreground = UiTheme.TextBright;
        // The show name sits beside a "SHOW" caption at the left of the status bar.
        var namePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12,
                                         Margin = new Thickness(12, 0), VerticalAlignment = VerticalAlignment.Center };
        namePanel.Children.Add(UiTheme.Caption("SHOW"));
        namePanel.Children.Add(_showName);

        // The operator's console (F12).
        var scriptButton = new Button
        {
            Content = new TextBlock { Text = "SCRIPT VIEW", FontSize = 12,
                                      FontWeight = FontWeight.Bold, Foreground = UiTheme.Cyan },
            Background = new SolidColorBrush(Color.FromRgb(32, 40, 48)), BorderBrush = UiTheme.Cyan,
            BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(13),
            Height = 26, Padding = new Thickness(14, 0),
            VerticalContentAlignment = VerticalAlignment.Center, Focusable = false,
        };
        // Opens the run log window, which the button labels as Script View.
        scriptButton.Click += (_, _) => App.ShowRunLog();
        ToolTip.SetTip(scriptButton, "Script View: the stage manager's console (F12)");
        // A padlock.
        var lockGlyph = UiTheme.Icon("M7 11V8a5 5 0 0 1 10 0v3 M5 11h14v10H5z", new SolidColorBrush(Color.FromRgb(170, 172, 184)), 14, 2);
        // HitCellH sets both the width and height, and with the 15 px corner radius this makes a
        // round button.
        var lockButton = new Button
        {
            Content = lockGlyph,
            Background = new SolidColorBrush(Color.FromRgb(48, 50, 58)),
            Width = HitCellH, Height = HitCellH, CornerRadius = new CornerRadius(15), Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Focusable = false,
        };
        // Click locks the window until the PIN is entered.
        lockButton.Click += (_, _) => LockUntilPin();
        ToolTip.SetTip(lockButton, "Lock VellaVia until the PIN is typed (F13 / Scroll Lock)");

        // A compact, clickable master level.
        var masterLevel = LevelButton();
        masterLevel.Height = 26;
        // Setting Width to NaN clears any fixed width, so Avalonia sizes the button to its content
        // plus the 16 px side padding.
        masterLevel.Width = double.NaN; masterLevel.Padding = new Thickness(16, 0);
        masterLevel.FontSize = 12; masterLevel.CornerRadius = new CornerRadius(13);

        // The clock, Script View button, level and lock form one right-docked row; the order they
        // are added in is their left-to-right order.
        _clock.FontSize = 18; _clock.Foreground = new SolidColorBrush(Color.FromRgb(140, 140, 152));
        var clockMaster = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
                                           Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        clockMaster.Children.Add(_clock);
        clockMaster.Children.Add(scriptButton);
        clockMaster.Children.Add(masterLevel);
        clockMaster.Children.Add(lockButton);
        var statusBar = new DockPanel { Background = new SolidColorBrush(Color.FromRgb(28, 28, 33)), Height = 46 };
        // As with the toolbar, the right cluster is added before the name panel, so the name panel
        // takes the remaining width.
        DockPanel.SetDock(clockMaster, Dock.Right);
        statusBar.Children.Add(clockMaster);
        statusBar.Children.Add(namePanel);

        // ─── Left: the cue list ───
        _output.SelectionChanged += Output_SelectionChanged;
        // The cue rows are stacked 3 px apart inside _list.
        _list.Spacing = 3;
        _list.Margin = new Thickness(8, 4, 8, 8);
        // The drop hint sits under the cue list.
        var hintText = new TextBlock { Text = "Drop audio files here (from Finder)\nor double-click here, or click  Add Files  or  Empty Cue",
                                       FontStyle = FontStyle.Italic, FontSize = 12, Foreground = UiTheme.TextDim,
                                       VerticalAlignment = VerticalAlignment.Center,
                                       TextWrapping = TextWrapping.Wrap };
        // A faint (24% opacity) logo drawn above the hint text.
        var mark = new Image { Opacity = 0.24, Stretch = Stretch.Uniform,
                               VerticalAlignment = VerticalAlignment.Center };
        // GetManifestResourceStream returns null when no resource has that name, and any exception
        // while decoding is swallowed. In either case the image stays without a source and the
        // layout carries on.
        try
        {
            using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("VellaViaMark.png");
            if (stream != null) mark.Source = new Bitmap(stream);
        }
        catch { }
        var hintPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        hintPanel.Children.Add(mark);
        hintPanel.Children.Add(hintText);
        var hint = new Border { Margin = new Thickness(8, 6, 8, 12), Height = 100,
                                BorderBrush = UiTheme.ControlBack, BorderThickness = new Thickness(1),
                                Background = new SolidColorBrush(Color.FromRgb(26, 26, 32)),
                                Child = hintPanel };
        // Adding or removing a cue refreshes the hint straight away, so its state follows the
        // list's contents.
        _list.Children.CollectionChanged += (_, _) => RefreshHint();
        // Double-clicking the hint box opens the file picker.
        hint.DoubleTapped += (_, _) => PickFiles();
        _designerTools.Add(hint);
        // The list sits in a scroller; the hint below it, so it's always under the cues.
        var cueHolder = new StackPanel();
        cueHolder.Children.Add(_list);
        cueHolder.Children.Add(hint);
        // Horizontal scrolling is disabled, so cue rows are laid out to the visible width and not
        // to their natural width.
        _scroll = new ScrollViewer { Content = cueHolder,
                                     HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                                     Background = UiTheme.FormBack };
        // A resize both relays out the cue page and refreshes the hint, because either one can
        // depend on the visible size.
        _scroll.SizeChanged += (_, _) => { RelayoutCuePage(); RefreshHint(); };
        // Applied once here, after _scroll exists.
        ApplyCueColumns();
        // Drop files anywhere over the cue area — the empty space counts as a target.
        DragDrop.SetAllowDrop(_scroll, true);
        // Direct routing catches drops on the scroller itself, and Bubble catches drops that land
        // on a cue row or on the hint and bubble up to it.
        _scroll.AddHandler(DragDrop.DropEvent, OnFilesDropped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The cue page tabs are docked on top, and the scroller fills the space below them.
        var cuePane = new DockPanel { LastChildFill = true, Background = UiTheme.FormBack };
        DockPanel.SetDock(_cuePageTabs, Dock.Top);
        cuePane.Children.Add(_cuePageTabs);
        cuePane.Children.Add(_scroll);
        // The quick-hit canvas scrolls vertically only, like the cue list.
        _hitScroll = new ScrollViewer { Content = _hitCanvas,
                                        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                                        Background = UiTheme.PanelBack };
        // Resizing the hit area relays out the hit page and updates the half-screen cap.
        _hitScroll.SizeChanged += (_, _) => { RelayoutHitPage(); UpdateHalfScreenCap(); };

        // ─── Right: the quick hits ───
        var addButton = UiTheme.Flat("+  Add", UiTheme.ToolBack, 74, 28, 12);
        addButton.Click += (_, _) => App.ShowAddHit();
        // Add and Arrange go into _designerTools; Stop does not.
        _designerTools.Add(addButton);
        _btnArrange = UiTheme.Flat("Arrange", UiTheme.ToolBack, 78, 28, 12);
        _btnArrange.Click += (_, _) => ToggleArrange();
        ToolTip.SetTip(_btnArrange, "Drag quick hits to new places (⌥-drag works any time)");
        _designerTools.Add(_btnArrange);
        var stopAll = UiTheme.Flat("Stop", UiTheme.StopRed, 70, 28, 12, "M6 6h12v12H6z");
        stopAll.Click += (_, _) => StopAllQuickHits();
        ToolTip.SetTip(stopAll, "Stop every quick hit");
        var tab = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        tab.Children.Add(addButton); tab.Children.Add(_btnArrange); tab.Children.Add(stopAll);
        // The button group is docked right and added before the QUICK caption, which fills the
        // rest of the 40 px header.
        var quickTop = new DockPanel { Height = 40, Margin = new Thickness(10, 6, 6, 0) };
        DockPanel.SetDock(tab, Dock.Right);
        quickTop.Children.Add(tab);
        quickTop.Children.Add(UiTheme.Caption("QUICK"));
        // The DIM button and the TRANSITION / DIM faders.
        _btnDim = UiTheme.Flat("DIM", UiTheme.ControlBack, 64, 34, 13);
        // The button's plain text label is replaced by whatever DimContent builds.
        _btnDim.Content = DimContent();
        _btnDim.Click += (_, _) => ToggleDim();
        // PropertyChanged fires for every property of the slider, so the handler only responds
        // when Value itself changes.
        _transitionSlider.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty) OnTransitionChanged(); };
        _dimSlider.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty) OnDimSliderChanged(); };
        ToolTip.SetTip(_transitionSlider, "How long STOP, PAUSE and cues that stop others take to fade (0 = cut)");
        ToolTip.SetTip(_dimSlider, "How far DIM lowers everything");
        // Column 0 (78 px) holds the TRANSITION caption and DIM button, column 1 the stretching
        // sliders, and column 2 their value texts. Row 0 is transition and row 1 is dim, and the
        // whole grid is capped at 300 px and right-aligned in its cell.
        var quickFades = new Grid { ColumnDefinitions = new ColumnDefinitions("78,*,Auto"),
                                    RowDefinitions = new RowDefinitions("Auto,Auto"), RowSpacing = 4,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Margin = new Thickness(10, 0, 6, 0),
                                    MaxWidth = 300, HorizontalAlignment = HorizontalAlignment.Right };
        var transitionLabel = UiTheme.Caption("TRANSITION");
        // The caption is left at the default row 0 and column 0, so only the cells that differ
        // from that default are set.
        Grid.SetRow(_btnDim, 1);
        Grid.SetColumn(_transitionSlider, 1); Grid.SetColumn(_transitionText, 2);
        Grid.SetRow(_dimSlider, 1); Grid.SetColumn(_dimSlider, 1); Grid.SetRow(_dimText, 1); Grid.SetColumn(_dimText, 2);
        // The 110 px minimum keeps each slider usable when the grid shrinks.
        _transitionSlider.Width = double.NaN; _dimSlider.Width = double.NaN;   // stretch with the panel
        _transitionSlider.MinWidth = 110; _dimSlider.MinWidth = 110;
        // Vertical centring is applied to all six cells in one pass, and they are added to the
        // grid in the same pass.
        foreach (Control c in new Control[] { transitionLabel, _transitionSlider, _transitionText, _btnDim, _dimSlider, _dimText })
        { c.VerticalAlignment = VerticalAlignment.Center; quickFades.Children.Add(c); }
        // The backup indicator is right-aligned in its own strip, with the same dark background as
        // the status bar.
        _backupIndicator.HorizontalAlignment = HorizontalAlignment.Right;
        _backupIndicator.Margin = new Thickness(10, 0, 12, 4);
        var backupRow = new Border { Child = _backupIndicator,
                                     Background = new SolidColorBrush(Color.FromRgb(28, 28, 33)) };

        // The show timer, its laps and its total.
        _timer.FontSize = 28;
        _timer.Foreground = UiTheme.TextDim;
        _timer.HorizontalAlignment = HorizontalAlignment.Center;
        // The timer's context menu holds the extra actions that the reset and email tooltips point
        // to.
        _timer.ContextMenu = TimerMenu();
        // The saved value is loaded before the handler below is attached, so setting the initial
        // state does not write the settings back.
        _keepRunning.IsChecked = AppSettings.Current.ShowTimerKeepsRunningOnStop;
        // Each toggle stores the choice and saves the settings at once. IsChecked is a nullable
        // bool, and comparing it with true turns the indeterminate state into false.
        _keepRunning.IsCheckedChanged += (_, _) =>
        {
            AppSettings.Current.ShowTimerKeepsRunningOnStop = _keepRunning.IsChecked == true;
            App.SaveSettings();
        };
        // LAP gets the accent colour.
        var timerBtn = TimerButton("M7 5l12 7-12 7z", null, ShowTimerToggle, "Start / pause the timer");
        var lapBtn = TimerButton(null, "LAP", ShowTimerLap, "Lap: file this part's time and start the next");
        lapBtn.Background = new SolidColorBrush(Color.FromRgb(28, 120, 128));
        var endBtn = TimerButton("M6 6h12v12H6z", null, ShowTimerEnd, "End this part: file its time and stop (the next cue starts the next part)");
        var resetBtn = TimerButton("M4 12a8 8 0 1 0 2.5-5.8 M4 4v4h4", null, () => ResetTimer(), "Reset this part to zero (right-click the time for more)");
        var emailBtn = TimerButton("M3 6h18v12H3z M3 6l9 7 9-7", null, () => TimerReport(), "Email the show times (right-click the time to copy or save them)");
        var timerButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4,
                                            Margin = new Thickness(10, 0, 10, 8) };
        foreach (var b in new[] { timerBtn, lapBtn, endBtn, resetBtn, emailBtn }) timerButtons.Children.Add(b);
        // Caption on top, the time in the middle, "keep running" at the bottom.
        var timerColumn = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                                     Margin = new Thickness(10, 8, 6, 2) };
        // The caption stays in the default row 0, above the time.
        timerColumn.Children.Add(_timerCaption);
        _timer.Margin = new Thickness(0);
        _timer.VerticalAlignment = VerticalAlignment.Center;
        _timer.HorizontalAlignment = HorizontalAlignment.Center;
        Grid.SetRow(_timer, 1);
        timerColumn.Children.Add(_timer);
        _keepRunning.MinHeight = 0; _keepRunning.Padding = new Thickness(4, 0, 0, 0);
        // A layout transform shrinks the checkbox's measured size as well as how it looks, so at
        // 0.78 scale it takes less room in the bottom row.
        var keepRunning = new LayoutTransformControl { Child = _keepRunning,
            LayoutTransform = new ScaleTransform(0.78, 0.78),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom };
        Grid.SetRow(keepRunning, 2);
        timerColumn.Children.Add(keepRunning);
        // TOTAL is docked right and added first, so the heading takes the rest of the row.
        var totals = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        var totalHeading = UiTheme.Caption("TOTAL");
        DockPanel.SetDock(_timerTotal, Dock.Right);
        totals.Children.Add(_timerTotal); totals.Children.Add(totalHeading);
        // LAPS is docked top and the total bottom, and the lap list's scroller fills between them;
        // ClipToBounds stops a long list from drawing outside the column.
        var rightColumn = new DockPanel { Margin = new Thickness(6, 8, 10, 6),
                                          LastChildFill = true, ClipToBounds = true };
        var lapHeading = UiTheme.Caption("LAPS");
        DockPanel.SetDock(lapHeading, Dock.Top);
        DockPanel.SetDock(totals, Dock.Bottom);
        rightColumn.Children.Add(lapHeading);
        rightColumn.Children.Add(totals);
        rightColumn.Children.Add(new ScrollViewer { Content = _laps,
                                                    Background = UiTheme.FormBack,
                                                    Margin = new Thickness(0, 4) });
        // No third row — TOTAL and LAPS both reach down to the buttons, so they read as one block.
        var logicBlock = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"),
                                    RowDefinitions = new RowDefinitions("*,Auto"), Height = 178 };
        // The timer column takes the default cell at row 0, column 0. The button row sits under
        // both columns, and the two star rows share the fixed 178 px height.
        Grid.SetColumn(rightColumn, 1);
        Grid.SetRow(timerButtons, 1); Grid.SetColumnSpan(timerButtons, 2);
        logicBlock.Children.Add(timerColumn); logicBlock.Children.Add(rightColumn); logicBlock.Children.Add(timerButtons);
        // The timer block sits under the quick hits.
        var hitSide = new Border { Child = logicBlock, BorderBrush = UiTheme.FormBack,
                                   BorderThickness = new Thickness(0, 2, 0, 0) };
        // The right side: the header on top, then the timer, the page tabs and the hits.
        var quickSide = new DockPanel { Background = UiTheme.PanelBack, LastChildFill = true };
        // hitSide is added before _hitPageTabs, so it is docked lowest and the page tabs sit
        // directly above it; _hitScroll is the last child and fills the middle.
        DockPanel.SetDock(quickTop, Dock.Top);
        DockPanel.SetDock(hitSide, Dock.Bottom);
        DockPanel.SetDock(_hitPageTabs, Dock.Bottom);
        quickSide.Children.Add(quickTop);
        quickSide.Children.Add(hitSide);
        quickSide.Children.Add(_hitPageTabs);
        quickSide.Children.Add(_hitScroll);
        // Cues and hits, with a splitter between them.
        var workSplit = new Grid { ColumnDefinitions = new ColumnDefinitions("*,4,320") };
        var workSplitBar = new GridSplitter { Background = UiTheme.FormBack, ResizeDirection = GridResizeDirection.Columns };
        Grid.SetColumn(workSplitBar, 1);
        Grid.SetColumn(quickSide, 2);
        workSplit.Children.Add(cuePane); workSplit.Children.Add(workSplitBar); workSplit.Children.Add(quickSide);
        // CURRENT / NEXT / MASTER lines and the meter.

        var nowNext = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // The 74 px label width is shared with NEXT and MASTER so their values start at the same x
        // position.
        nowNext.Children.Add(new TextBlock { Text = "CURRENT:", FontSize = 13, FontWeight = FontWeight.Bold, Foreground = UiTheme.Green, Width = 74 });
        _now.FontSize = 13; _now.Foreground = UiTheme.Green;
        nowNext.Children.Add(_now);
        var nextUp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        nextUp.Children.Add(new TextBlock { Text = "NEXT:", FontSize = 13, FontWeight = FontWeight.Bold, Foreground = UiTheme.NextBlue, Width = 74 });
        _next.FontSize = 13; _next.Foreground = UiTheme.NextBlue;
        nextUp.Children.Add(_next);
        nextUp.Children.Add(_nextWhen);

        // As with the other sliders, only Value changes reach MasterChanged.
        _masterFader.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty) MasterChanged(); };
        _btnMute = UiTheme.Flat("MUTE", UiTheme.ControlBack, 66, 24, 12);
        _btnMute.Click += (_, _) => ToggleMute();
        // A fixed 60 px width keeps the mute button from shifting as the level text changes
        // length.
        _masterText.Width = 60;
        _masterText.VerticalAlignment = VerticalAlignment.Center;
        _masterText.FontWeight = FontWeight.Bold;
        var masterLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var masterLabel = new TextBlock { Text = "MASTER", FontSize = 11, FontWeight = FontWeight.Bold,
                                          Foreground = UiTheme.TextDim, Width = 74,
                                          VerticalAlignment = VerticalAlignment.Center };
        masterLine.Children.Add(masterLabel);
        // MinHeight is cleared so the 26 px height takes effect, and the fader fits the line.
        _masterFader.Height = 26; _masterFader.MinHeight = 0;
        _masterFader.VerticalAlignment = VerticalAlignment.Center;
        masterLine.Children.Add(_masterFader);
        masterLine.Children.Add(_masterText);
        masterLine.Children.Add(_btnMute);

        // A left margin of 84 equals the 74 px label width plus the 10 px spacing, so the meter
        // lines up under the fader and not under the labels.
        _meter.Margin = new Thickness(84, 5, 0, 0); _meter.Width = 236;
        var lines = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center,
                                     Margin = new Thickness(6, 0, 10, 0) };
        // Clips the text lines when the leftmost grid column is narrower than they are.
        lines.ClipToBounds = true;
        lines.Children.Add(nowNext); lines.Children.Add(nextUp); lines.Children.Add(masterLine);
        lines.Children.Add(_meter);

        // ─── STOP / GO / PAUSE, with the TRANSITION and DIM controls beside them ───
        var stop = BigButton("STOP", "M6 6h12v12H6z", UiTheme.StopRed, _stopHint, Brushes.Black);
        stop.Click += (_, _) => StopAll();
        var go = BigButton("GO", "M7 5l12 7-12 7z", UiTheme.GoGreen, _goHint, Brushes.White);
        go.Click += (_, _) => Go();
        // PAUSE is the only big button built without a text label, so it shows just its icon.
        _btnPause = BigButton(null, "M7 5h3v14H7z M14 5h3v14h-3z", UiTheme.PauseAmber, _pauseHint, Brushes.Black);
        _btnPause.Click += (_, _) => TogglePause();

        // Both outer star columns share the spare width equally. The three buttons (144 + 254 +
        // 144 = 542 px) stay centred with GO the widest, the text lines go in column 0 and the
        // fade controls in column 4.
        var goStop = new Grid { ColumnDefinitions = new ColumnDefinitions("*,144,254,144,*"),
                                Margin = new Thickness(8, 4, 8, 8) };
        Grid.SetColumn(stop, 1);
        Grid.SetColumn(go, 2);
        Grid.SetColumn(_btnPause, 3);
        Grid.SetColumn(quickFades, 4);
        // lines stays in the default column 0.
        goStop.Children.Add(lines);
        goStop.Children.Add(stop); goStop.Children.Add(go); goStop.Children.Add(_btnPause); goStop.Children.Add(quickFades);
        // The 104 px strip has a 2 px top border that separates it from the area above.
        var buttonsStrip = new Border { Background = UiTheme.PanelBack, Height = 104,
                                        Child = goStop, BorderBrush = UiTheme.FormBack,
                                        BorderThickness = new Thickness(0, 2, 0, 0) };

        _status.Margin = new Thickness(12, 0); _status.VerticalAlignment = VerticalAlignment.Center;
        // The busy box is a fixed 420 px wide and docked right, so _status keeps the rest of the
        // row.
        var statusStack = new StackPanel { Width = 420, Spacing = 2, VerticalAlignment = VerticalAlignment.Center,
                                            Margin = new Thickness(0, 0, 10, 0) };
        statusStack.Children.Add(_busyText);
        statusStack.Children.Add(_busyBar);
        _busyBox = statusStack;
        _busyBox.IsVisible = false;   // nothing slow yet
        // The 28 px strip holds the status text and the busy box.
        var statusRow = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(statusStack, Dock.Right);
        statusRow.Children.Add(statusStack);
        statusRow.Children.Add(_status);
        var statusStrip = new Border { Background = UiTheme.FormBack, Height = 28, Child = statusRow };

        var root = new DockPanel { LastChildFill = true, Background = UiTheme.FormBack };
        // Bottom docking stacks upward in the order the children are added. statusStrip is lowest,
        // then buttonsStrip, then backupRow, then statusBar, and workSplit is added last so it
        // fills the centre.
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(statusBar, Dock.Bottom);
        DockPanel.SetDock(buttonsStrip, Dock.Bottom);
        DockPanel.SetDock(statusStrip, Dock.Bottom);
        root.Children.Add(toolbar);
        root.Children.Add(statusStrip);
        root.Children.Add(buttonsStrip);
        // The backup indicator and the status bar sit above the transport; the cues and hits fill the rest.
        DockPanel.SetDock(backupRow, Dock.Bottom);
        root.Children.Add(backupRow);
        root.Children.Add(statusBar);
        root.Children.Add(workSplit);

        // Runs once every control exists, so the GO hint can be filled in with the layout
        // complete.
        ShowGoHint();

        // The caller receives the root panel.
        return root;
    }
}
