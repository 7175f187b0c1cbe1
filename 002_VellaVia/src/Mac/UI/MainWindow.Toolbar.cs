using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace VellaVia.Mac.UI;

/// <summary>
/// The main window: the toolbar and menu helpers, the transport and fader handlers, and the
/// layout upkeep of the cue list and the quick-hit side.
/// </summary>
public sealed partial class MainWindow : Window, IScriptViewApp
{
    // ---- toolbar and menu bar ----

    /// <summary>
    /// A toolbar button (icon and name) added after the ones before it. Designer tools hide in
    /// SHOW RUNNER; the names fold away when the toolbar is narrow (see FitToolbar).
    /// </summary>
    private Button ToolButton(string svg, string label, Action click, string tip, bool designerOnly = true)
    {
        var button = UiTheme.ToolButton(svg, label, click, tip);
        _toolButtons.Add(button);
        if (designerOnly) _designerTools.Add(button);
        _toolbarTools!.Children.Add(button);
        return button;
    }

    /// <summary>A thin divider between groups of toolbar buttons (hidden with the designer tools).</summary>
    private void Separator()
    {
        var line = new Border { Width = 1, Height = 26, Background = UiTheme.ControlBack, Margin = new Thickness(8, 0),
                                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        _toolSeparators.Add(line);
        _designerTools.Add(line);
        _toolbarTools!.Children.Add(line);
    }

    /// <summary>A menu bar command with its optional shortcut.</summary>
    private static NativeMenuItem MenuItem(string header, Action run, KeyGesture? gesture = null)
    {
        var item = new NativeMenuItem(header) { Gesture = gesture };
        item.Click += (_, _) => run();
        return item;
    }

    /// <summary>A check mark for a menu choice that the views in use include, otherwise the same width of space.</summary>
    private static string Mark(IEnumerable<int> views, int view) => views.Contains(view) ? "✓  " : "     ";

    private void FitToolbarIcons() => FitToolbar();

    private void OpenShow() => _ = OpenShowAsync();
    private void SaveShow() => _ = SaveAsync(false);
    private void SaveShowAs() => _ = SaveAsync(true);
    private void CollectMedia() => _ = CollectMediaAsync();
    private void AddFilesPick() => _ = AddFilesAsync();
    /// <summary>A double-click on the drop hint under the list picks files, as Add Files does.</summary>
    private void PickFiles() => _ = AddFilesAsync();
    private void LockUntilPin() => _ = LockConsoleAsync();
    private void ToggleArrange() => ToggleArrangeHits();

    /// <summary>The toolbar's New: a new show under the name given in the New Show window.</summary>
    internal async Task NewShowNamedAsync(string name)
    {
        var before = _doc;
        await NewShowAsync();
        // NewShowAsync puts a new document in place only when the show was really replaced.
        if (ReferenceEquals(_doc, before) || _doc == null || string.IsNullOrWhiteSpace(name)) return;
        _doc.ShowName = name.Trim();
        _showName.Text = _doc.ShowName;
        UpdateTitle();
    }

    // ---- transport ----

    private void Go() => _runner.Go();
    private void StopAll() => _runner.Stop();
    private void TogglePause() => _runner.TogglePause();
    /// <summary>The quick hits' Stop: every hit fades out over the transition (0.05 s at least), as Script View's does.</summary>
    private void StopAllQuickHits() => _hitEngine.PanicAll(Math.Max(0.05, _show.TransitionSec));

    private void ToggleDim()
    {
        _master.DimActive = !_master.DimActive;
        _btnDim!.Background = _master.DimActive ? UiTheme.DimOn : UiTheme.ControlBack;
    }

    private void ToggleMute()
    {
        // With mute switched off in Settings, the button can still unmute, but not mute.
        if (AppSettings.Current.DisableMute && !_master.Muted) { _status.Text = "MUTE is switched off in Settings."; return; }
        _master.Muted = !_master.Muted;
        _btnMute!.Background = _master.Muted ? UiTheme.StopRed : UiTheme.ControlBack;
    }

    // ---- faders ----

    /// <summary>The master fader moved: the level follows it; a move by hand (or from Script View) edits the show.</summary>
    private void MasterChanged()
    {
        _master.MasterDb = Math.Round(_masterFader.Value, 1);
        UpdateMasterText();
        if (!_settingFader) MarkDirty();
    }

    /// <summary>The TRANSITION fader moved (not UpdatePanels following the show): the fade time is the show's.</summary>
    private void OnTransitionChanged()
    {
        if (_syncingSliders) return;
        _show.TransitionSec = Math.Round(_transitionSlider.Value, 1);
        ShowSliderTexts();
        MarkDirty();
    }

    /// <summary>The DIM fader moved: how far DIM lowers everything, in whole dB.</summary>
    private void OnDimSliderChanged()
    {
        if (_syncingSliders) return;
        _master.DimDb = Math.Round(_dimSlider.Value);
        ShowSliderTexts();
        MarkDirty();
    }

    // ---- show timer ----

    /// <summary>The timer's reset button: this part back to zero (the laps stay).</summary>
    private void ResetTimer() => _show.Timer.ResetCurrent();

    /// <summary>The timer's mail button: the show times by email.</summary>
    private void TimerReport() => _ = EmailShowTimesAsync();

    // ---- cue list and quick-hit layout ----

    /// <summary>Repaints every row, so the parts drawn from the right edge (time, mode, tools) follow the list's width.</summary>
    private void ApplyCueColumns()
    {
        foreach (var row in _rows) row.Refresh();
    }

    private void RelayoutCuePage() => ApplyCueColumns();

    private void RelayoutHitPage() => LayoutHits();

    /// <summary>
    /// The drop hint under the rows fills the space the rows leave free (never less than 100
    /// high), so all of the empty list is a place to drop or double-click. Measured after layout.
    /// </summary>
    private void RefreshHint()
    {
        if (_scroll == null || _list.Parent is not Panel holder || holder.Children.Count < 2) return;
        var hint = holder.Children[1];
        Dispatcher.UIThread.Post(() =>
        {
            // 12 is the list's own top and bottom margin, 18 the hint's.
            double free = _scroll.Bounds.Height - _list.Bounds.Height - 12 - 18;
            hint.Height = Math.Max(100, Math.Floor(free));
        }, DispatcherPriority.Background);
    }

    /// <summary>The quick-hit side can be dragged wider, but never past half the window's width.</summary>
    private void UpdateHalfScreenCap()
    {
        if (_hitScroll?.Parent?.Parent is Grid split && split.ColumnDefinitions.Count == 3)
            split.ColumnDefinitions[2].MaxWidth = Math.Max(320, split.Bounds.Width / 2);
    }

    /// <summary>Sound files dropped on the cue list (from Finder) are added as cues.</summary>
    private void OnFilesDropped(object? sender, DragEventArgs e)
    {
        if (e.Handled) return;
        e.Handled = true;
        var paths = e.DataTransfer.TryGetFiles()?.Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).ToList();
        if (paths is { Count: > 0 }) _ = AddFilePathsAsync(paths!);
    }

    /// <summary>Collect Media's progress: "42%" of the file being copied.</summary>
    private static string Pct(long done, long total) => total > 0 ? $"{Math.Min(100, done * 100 / total)}%" : "";

    // ---- page tabs ----

    /// <summary>The page tabs run along the list (cue pages above it, quick-hit pages below the hits).</summary>
    private readonly bool _horizontalTabs = true;
    /// <summary>The cue page tabs sit above the cue list.</summary>
    private readonly bool _pageTabsAboveList = true;
    /// <summary>The cue list: the scroller that holds the rows.</summary>
    private Control _cueList => _scroll!;
    /// <summary>Every page tab on both strips, so a finished drag can put them all back in place.</summary>
    private List<Control> _tabButtons => _cuePageTabs.Children.Concat(_hitPageTabs.Children).ToList();
    /// <summary>A tab drag starts only for a designer: rearranging pages is an edit.</summary>
    private bool Current => IsDesignerLevel;
    private Window? _listWindow;

    /// <summary>Tears the cue list out into a window of its own; closing that window puts the list back.</summary>
    private Task TearOutListAsync()
    {
        if (_listWindow != null || _scroll?.Parent is not Panel pane) return Task.CompletedTask;
        int at = pane.Children.IndexOf(_scroll);
        pane.Children.Remove(_scroll);
        _listWindow = new Window { Title = _showName.Text + " — cue list", Width = 720, Height = 640,
                                   Background = UiTheme.FormBack, Content = _scroll };
        _listWindow.Closed += (_, _) =>
        {
            _listWindow!.Content = null;
            pane.Children.Insert(at, _scroll);
            _listWindow = null;
        };
        _listWindow.Show(this);
        return Task.CompletedTask;
    }
}
