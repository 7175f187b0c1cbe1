/*
 * Sets up the main window: two audio engines share one master, one for the playlist and one for
 * quick hits, and the show, the engines and the speakers all get the same layout. The show
 * runner's events drive the status text, the playhead and the row list. Right-clicks resolve which
 * cue or hit was clicked before the menu opens. A 25 ms timer drives the clock and meters. Opening
 * loads a file, and closing may be cancelled before everything shuts down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace VellaVia.Mac.UI;

public sealed partial class MainWindow : Window, IScriptViewApp
{
    public MainWindow()
    {
        Title = "VellaVia";
        Width = 1280;
        Height = 820;
        MinWidth = 900;
        MinHeight = 560;
        Background = UiTheme.FormBack;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        try
        {
            // Any failure loading the embedded icon is swallowed, so the window still opens
            // without it.
            using var ico = typeof(MainWindow).Assembly.GetManifestResourceStream("VellaVia.png");
            if (ico != null)
                Icon = new WindowIcon(ico);
        }
        catch { }

        // Both engines share _master but get different DuckRole values.
        _engine = new AudioEngine(_master, DuckRole.Playlist);
        _hitEngine = new AudioEngine(_master, DuckRole.QuickHit);
        _show.Master = _master;
        _show.Engine = _engine;
        _show.HitEngine = _hitEngine;
        _engine.Layout = ActiveLayout;
        _hitEngine.Layout = ActiveLayout;
        Speakers.ActiveLayout = ActiveLayout;

        // Before any audio moves.
        if (AppSettings.Current.ProtectedPlayback && Features.ProtectedPlayback)
            StartProtectedPlayback();

        _runner = new ShowRunner(_show);
        _runner.Status += text => _status.Text = text;
        _runner.PlayheadChanged += OnPlayheadChanged;
        _runner.ListChanged += RebuildRows;

        Styles.Add(UiTheme.CenteredButtons());
        var root = BuildLayout();
        Content = root;
        InstallLockLayer();
        SetUpBackup(root);
        _scroll.Background = UiTheme.FormBack;

        // Cue list and hit pad each get their own right-click menu.
        var cueMenu = new ContextMenu { Placement = PlacementMode.Pointer };
        cueMenu.Opening += (s, e) => FillCueMenu(cueMenu, e);
        _scroll.ContextMenu = cueMenu;
        // A secondary press on the list forgets the remembered cue; the row
        // under the pointer sets it again below.
        _scroll.AddHandler(InputElement.PointerPressedEvent, (s, e) =>
        {
            // A tunnel handler with handledEventsToo runs even when a child has already handled
            // the press, so the old cue is always cleared first.
            if (UiTheme.IsSecondaryClick(e, _scroll)) _menuCue = null;
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        // The window handles the secondary press once and resolves the visual
        // under the pointer, before the menu opens.
        UiTheme.SecondaryClickStarting += (window, source) =>
        {
            if (!ReferenceEquals(window, this)) return;
            // Walks from the pressed visual up through its parents, and the first match wins. A
            // press on text inside a row reaches the CueRowView before _scroll, so it sets
            // _menuCue instead of clearing it.
            for (Visual? v = source; v != null; v = v.GetVisualParent())
                switch (v)
                {
                    case CueRowView row:
                        _menuCue = row.Cue;
                        // A row outside the selection replaces the selection. A row already
                        // selected keeps the whole multi-selection.
                        if (!_selected.Contains(row.Cue)) SelectOnly(row.Cue);
                        return;
                    case HitButtonView hviewForMenu:
                        _menuHit = hviewForMenu.Hit;
                        return;
                    case not null when ReferenceEquals(v, _scroll):
                        // The list panel itself: empty area below the rows.
                        _menuCue = null;
                        return;
                    case not null when ReferenceEquals(v, _hitScroll):
                        // The pad panel, including the margin around its page.
                        _menuHit = null;
                        return;
                }
        };

        var hitMenu = new ContextMenu { Placement = PlacementMode.Pointer };
        hitMenu.Opening += (s, e) => FillHitMenu(hitMenu, e);
        _hitScroll.ContextMenu = hitMenu;
        _hitScroll.Background = UiTheme.PanelBack;

        SetUpScriptView();
        BuildMenuBar();
        SetUpShowControl();
        // As a tunnel handler it sees key presses before the focused control does.
        AddHandler(KeyDownEvent, OnShowKey, RoutingStrategies.Tunnel, handledEventsToo: false);

        // One tick drives the playhead clock + engine meters.
        _tick = new DispatcherTimer(TimeSpan.FromMilliseconds(25), DispatcherPriority.Normal, (_, _) => Tick());
        _tick.Start();

        _showName.Text = "No show open";
        _status.Text = Program.AudioBus.Description;
        SetMasterFader(0);
        FillOutputs();
        BeginRecovery();

        Opened += async (_, _) =>
        {
            // The && short-circuits, so recovery is offered only when no startup file was given.
            var recovered = Program.StartupFile == null && await OfferRecoveryAsync();
            var open = Program.StartupFile;
            // Fresh start: reopen the last playlist.
            var last = AppSettings.Current.LastPlaylist;
            // The last playlist is used only if nothing was recovered, no startup file was given
            // and the file still exists.
            if (!recovered && open == null && !string.IsNullOrWhiteSpace(last)
                && File.Exists(last))
                open = last;
            if (!recovered && open != null) LoadShow(open);
            // A locked console shows the lock instead of the license check.
            if (_consoleLocked) ShowLock();
            else StartupLicense();
            StartupUpdateCheck();
        };

        Closing += async (_, e) =>
        {
            if (_consoleLocked)
            {
                // Cancel must be set before any await, because the close is decided when the
                // handler reaches its first await.
                e.Cancel = true;
                ShowLock();
                return;
            }
            if (_dirty && !_closeConfirmed)
            {
                e.Cancel = true;
                if (await ConfirmDiscardAsync())
                {
                    // The flag lets the second Close() pass the dirty check and reach the shutdown
                    // steps below.
                    _closeConfirmed = true;
                    Close();
                }
                return;
            }
            // Shutdown runs only when the close goes ahead: not locked, and either clean or
            // confirmed.
            _tick.Stop();
            Recovery.EndSession();
            _protected?.Quit();
            _engine.StopAll();
            _hitEngine.StopAll();
            CloseRehearsals();
            DisposeShowControl();
            DisposeScriptView();
        };
    }

    /// <summary>
    /// Focusable is false, so clicking these buttons does not take keyboard focus. MinHeight 0 lets
    /// the given height go below any theme minimum.
    /// </summary>
    static Button MakeButton(string text, IBrush back, double fontSize, double width, double height)
    {
        return new Button
        {
            Content = text,
            Background = back,
            Foreground = Brushes.White,
            FontSize = fontSize,
            FontWeight = FontWeight.Bold,
            Width = width,
            Height = height,
            MinHeight = 0,
            Padding = new Thickness(8, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(8),
            Focusable = false
        };
    }

    void SelectAllCues()
    {
        if (_rows.Count == 0) return;
        _selected.Clear();
        // Rows and cues are matched by index, up to the shorter list. Hidden rows are skipped.
        for (int i = 0; i < _rows.Count && i < _runner.Cues.Count; i++)
            if (_rows[i].IsVisible)
                _selected.Add(_runner.Cues[i]);
        // If no row is visible, every cue is selected instead.
        if (_selected.Count == 0)
            foreach (var cue in _runner.Cues)
                _selected.Add(cue);
        // The anchor is the first selected cue in list order.
        _anchor = _selected.Count > 0 ? _runner.Cues.FirstOrDefault(c => _selected.Contains(c)) : null;
        RefreshSelection();
        _status.Text = $"{_selected.Count} cues selected";
    }

    async Task PasteFilesAsync()
    {
        // Returns silently unless DesignerOnly() is true and a clipboard exists.
        if (!DesignerOnly() || Clipboard == null) return;
        try
        {
            var data = await Clipboard.GetDataAsync(DataFormats.Files);
            // Only items with a local path are kept. Clipboard data that is not storage items
            // gives null and the same hint.
            var paths = data is IEnumerable<IStorageItem> items
                ? items.Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).ToList()
                : null;
            if (paths is null || paths.Count == 0)
            {
                _status.Text = "Nothing to paste: copy sound files in Finder first (⌘C), then ⌘V here.";
                return;
            }
            await AddFilePathsAsync(paths!);
        }
        catch (Exception ex)
        {
            // A failed paste is logged but not shown in the status bar.
            Log.Warn("Paste failed.", ex);
        }
    }
}
