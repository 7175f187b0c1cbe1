/*
 * Handles the main window's keyboard shortcuts during a show, the audio output picker, the master
 * fader readout, and opening a show from the file picker or from Finder. Opening runs LoadShow,
 * then OpenDocument. OpenDocument rebuilds the cue and quick-hit lists and their page lists, and
 * resets undo, selection and dim state. It then reloads the runner with its events detached, and
 * refreshes rows, tabs and status. Waveform peaks load afterwards on a background task, and a
 * generation counter stops an older load from painting the rows of a newer show. Page tabs get
 * drag handlers that slide the other tabs aside and report the final index.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VellaVia.Mac.Audio;
using VellaVia.Mac.Platform;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
namespace VellaVia.Mac.UI;

/// <summary>
/// The main window.
/// </summary>
public sealed partial class MainWindow : Window, IScriptViewApp
{
    /// <summary>
    /// Checks run in a fixed order: lock, function keys, ⌘ shortcuts, user triggers, panic, dim and
    /// pause, then the Go keys and the plain-key switch. Each matched branch marks the key handled
    /// and returns, so no later check sees it.
    /// </summary>
    private void OnShowKey(object? sender, KeyEventArgs e)
    {
        // When this returns true, the key goes no further, not even to the lock toggle below.
        if (LockSwallowsKey(e)) return;

        // Scroll Lock or F13 toggles the console lock.
        if (e.Key is Key.Scroll or Key.F13) { LockConsoleAsync(); e.Handled = true; return; }

        // F1: the support page in the browser.
        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.F1)
        {
            OpenInBrowser("https://showplayer.example/support.html");
            e.Handled = true;
            return;
        }

        // F4: the settings panel.
        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.F4)
        {
            ShowSettingsAsync(null);
            e.Handled = true;
            return;
        }

        // F12 toggles the Script View.
        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.F12)
        {
            if (ScriptShowing) CloseScriptView(); else OpenScriptView();
            e.Handled = true;
            return;
        }

        // ⌘A selects all cues, ⌘V pastes files, ⌘Y redoes.
        if (e.KeyModifiers == KeyModifiers.Meta && e.Key == Key.A)
        {
            SelectAllCues(); e.Handled = true; return;
        }
        if (e.KeyModifiers == KeyModifiers.Meta && e.Key == Key.V)
        {
            PasteFilesAsync(); e.Handled = true; return;
        }
        if (e.KeyModifiers == KeyModifiers.Meta && e.Key == Key.Y)
        {
            Redo(); e.Handled = true; return;
        }

        // Runs before panic, dim, pause and Go, so a trigger that matches one of those keys takes
        // it first.
        if (KeyTrigger(e)) { e.Handled = true; return; }

        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.Shift)
        {
            // Only the Panic call depends on BackupBlocks. The key is marked handled and the
            // method returns either way.
            if (!BackupBlocks()) _runner.Panic(AppSettings.Current.PanicFadeSec); e.Handled = true; return;
        }
        if (e.Key == Key.D && e.KeyModifiers == KeyModifiers.None) { _master.DimActive = !_master.DimActive; e.Handled = true; return; }
        // The pause key chosen in the settings.
        KeyCode pause = AppSettings.Current.PauseKey;
        // MacKeys.From includes the modifiers, so a modified pause key works because this check
        // comes before the plain-key cut below. KeyCode.None turns the pause key off.
        if (pause != KeyCode.None && Platform.MacKeys.From(e.Key, e.KeyModifiers) == pause)
        {
            if (!BackupBlocks()) _runner.TogglePause(); e.Handled = true; return;
        }
        // From here on only unmodified keys count, so Shift+Space, for example, does not Go.
        if (e.KeyModifiers != KeyModifiers.None) return;
        var settings = AppSettings.Current;
        // Enter and Return both Go when either GoEnter or GoNumpadEnter is set. Key.Add needs
        // GoNumpadPlus.
        if ((e.Key == Key.Space && settings.GoSpace) || ((e.Key == Key.Enter || e.Key == Key.Return) && (settings.GoEnter || settings.GoNumpadEnter)) || (e.Key == Key.Add && settings.GoNumpadPlus)) { if (!BackupBlocks()) _runner.Go(); e.Handled = true; return; }   // Go keys
        switch (e.Key)
        {
            // Escape is marked handled even when the stop is turned off.
            case Key.Escape: if (!settings.DisableEscStop) _runner.Stop(); e.Handled = true; break;   // ⎋, if Setup hasn't turned it off
            case Key.Down: _runner.StepPlayhead(1); e.Handled = true; break;
            case Key.Up: _runner.StepPlayhead(-1); e.Handled = true; break;
            case Key.Delete: case Key.Back:
                if (e.Source is TextBox) break;   // an edit box keeps its own Backspace
                if (_selected.Count > 0) { RemoveSelectedAsync(); e.Handled = true; }
                break;
        }
    }

    /// <summary>
    /// _updatingOutputs tells Output_SelectionChanged to ignore the selection changes made here.
    /// The finally clears it even if the device query throws.
    /// </summary>
    private void FillOutputs()
    {
        _updatingOutputs = true;
        try
        {
            // The first entry, with an empty Uid, stands for the system default and is the
            // fallback selection.
            var choices = new List<OutputChoice> { new() { Uid = "", Text = "System default (" + MacAudioDevices.DefaultOutputName() + ")" } };
            // Devices with more than two channels show the count, for example "Name  (8 ch)".
            foreach (MacAudioDevice d in MacAudioDevices.Outputs())
                choices.Add(new OutputChoice { Uid = d.Uid, Text = d.OutputChannels > 2 ? $"{d.Name}  ({d.OutputChannels} ch)" : d.Name });
            string current = Program.AudioBus.DeviceUid;
            // A current device that is no longer listed is appended, so the selection still
            // matches the bus instead of falling back to the default.
            if (current != "" && choices.All(c => c.Uid != current))
                choices.Add(new OutputChoice { Uid = current, Text = "(not connected)" });   // never relabel what's playing
            _output.ItemsSource = choices;
            _output.SelectedItem = choices.FirstOrDefault(c => c.Uid == current) ?? choices[0];
        }
        finally { _updatingOutputs = false; }
    }

    private void Output_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made in code, items that are not OutputChoice, and reselecting the
        // device already in use.
        if (_updatingOutputs || _output.SelectedItem is not OutputChoice choice || choice.Uid == Program.AudioBus.DeviceUid) return;
        _runner.Stop();   // a move would visibly cut any tail through the old device
        _engine.StopAll();
        _hitEngine.StopAll();
        // The runner and both engines are stopped before the bus switches. Protection, speaker
        // layout and the status line are then refreshed for the new device.
        Program.SwitchOutput(choice.Uid);
        _protected?.Configure();
        ApplySpeakerLayout();
        _status.Text = Program.AudioBus.Description;
        Log.Info("Audio output changed: " + Program.AudioBus.Description);
    }

    /// <summary>
    /// Clamps to the fader's range, so 12 with a maximum of 6 becomes 6. _settingFader marks the
    /// assignment as coming from code. The text is built from _master.MasterDb, not from the
    /// clamped fader value.
    /// </summary>
    private void SetMasterFader(double db)
    {
        _settingFader = true;
        _masterFader.Value = Math.Max(_masterFader.Minimum, Math.Min(_masterFader.Maximum, db));
        _settingFader = false;
        UpdateMasterText();
    }

    /// <summary>
    /// At or below -59.95 the readout shows minus infinity. Otherwise it is signed with one
    /// decimal: 3 gives "+3.0 dB" and 0 gives "0.0 dB".
    /// </summary>
    private void UpdateMasterText() => _masterText.Text = _master.MasterDb <= -59.95 ? "-∞ dB" : $"{_master.MasterDb:+0.0;-0.0;0.0} dB";

    /// <summary>
    /// One file at a time is allowed. A pick with no local path does nothing.
    /// </summary>
    private async Task OpenShowAsync()
    {
        if (!await ConfirmDiscardAsync()) return;
        FilePickerFileType[] types = [new("VellaVia show") { Patterns = ["*.vellavia", "*.stagecue", "*.cueplaylist"] }, new("All files") { Patterns = ["*"] }];
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Open a show", AllowMultiple = false, FileTypeFilter = types });
        string? path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (!string.IsNullOrEmpty(path)) LoadShow(path);
    }

    /// <summary>Finder asked us to open a show. Until the window exists the path waits; after that we ask first.</summary>
    public async void OpenFromFinder(string path)
    {
        // Ignores missing files and the show already open, using a case-sensitive ordinal
        // comparison.
        if (!File.Exists(path) || string.Equals(path, _showPath, StringComparison.Ordinal)) return;
        if (!IsVisible) { Program.StartupFile = path; return; }   // too early for dialogs
        // Refuses while the engine is playing or paused, and explains in the status line.
        if (_engine.IsPlaying || _engine.IsPaused) { _status.Text = $"Stop the show to open {Path.GetFileName(path)}."; return; }
        // Asks only when there are unsaved changes.
        if (_dirty && !await ConfirmDiscardAsync()) return;
        LoadShow(path);
        Activate();
    }

    /// <summary>
    /// On a load failure the error is logged and shown, and the open show stays as it was. The path
    /// joins the recent list only on success.
    /// </summary>
    private void LoadShow(string path)
    {
        PlaylistDocument doc;
        try { doc = PlaylistDocument.Load(path); }
        catch (Exception ex) { Log.Warn("Couldn't open show " + path, ex); _status.Text = $"Couldn't open \"{Path.GetFileName(path)}\": {ex.Message}"; return; }
        OpenDocument(doc, path);
        AddRecent(path);
    }

    /// <summary>Put a document on the screen as the open show, whether it came from a file or was built here.</summary>
    private void OpenDocument(PlaylistDocument doc, string? path)
    {
        // Cues are grouped by cue page, keeping their order within each page.
        List<CueItem> items = doc.Cues.Select(c => PlaylistDocument.LoadItem(c, path)).ToList();
        // Sorts by cue page with the original index as tiebreaker. Pages [1,0,1,0] give the two
        // page-0 cues in their order, then the two page-1 cues.
        items = items.Select((c, i) => (Cue: c, Index: i)).OrderBy(x => x.Cue.CuePage).ThenBy(x => x.Index).Select(x => x.Cue).ToList();
        List<CueItem> hits = doc.QuickHits.Select(h => PlaylistDocument.LoadItem(h, path)).ToList();
        // Null pages are dropped, and at least one page always exists afterwards.
        _cuePages.Clear(); _cuePages.AddRange(doc.CuePages.Where(p => p != null));
        if (_cuePages.Count == 0) _cuePages.Add(new CuePageData { Name = "Page 1" });
        // Blank hit page names are dropped, and a single default page is added if none remain.
        _hitPages.Clear(); _hitPages.AddRange(doc.QuickHitPages.Where(p => !string.IsNullOrWhiteSpace(p)));
        if (_hitPages.Count == 0) _hitPages.Add("Page 1");
        // Clamps into the page range before placement, so grouping sees valid pages. Page 5 with
        // two pages becomes 1, and -1 becomes 0.
        foreach (CueItem h in hits) h.HitPage = Math.Max(0, Math.Min(_hitPages.Count - 1, h.HitPage));
        PlaceUnplacedHits(hits);
        // Sorted by page, then row, then column.
        hits = hits.OrderBy(h => h.HitPage).ThenBy(h => h.GridY).ThenBy(h => h.GridX).ToList();   // placement order
        _master.MasterDb = doc.MasterDb;
        _master.DimDb = doc.DimDb;
        _master.DimActive = false;
        _btnDim.Background = UiTheme.ControlBack;   // the dim is off again
        SetMasterFader(doc.MasterDb);
        // A negative transition time becomes 0.
        _show.TransitionSec = Math.Max(0, doc.TransitionSec);
        // The stored setting is inverted here.
        _show.StopTimerOnStop = !AppSettings.Current.ShowTimerKeepsRunningOnStop;
        // Undo, row lookup, selection and anchor all belong to the previous show.
        _undo.Clear();
        _rowOf.Clear();
        _selected.Clear();
        _anchor = null;
        // Detached so the runner's events don't rebuild rows during Load. They are reattached
        // after, and rows are rebuilt once explicitly.
        _runner.PlayheadChanged -= OnPlayheadChanged;
        _runner.ListChanged -= RebuildRows;
        // When _protected is null the using receives null and Load simply runs. Otherwise the
        // returned object is disposed right after Load.
        using (_protected?.KeepEngineSounds(_engine, _hitEngine))
            _runner.Load(items, hits);
        _runner.PlayheadChanged += OnPlayheadChanged;
        _runner.ListChanged += RebuildRows;
        RebuildRows();
        RebuildHits();
        _doc = doc;
        _showPath = path;
        _dirty = false;
        LoadScriptFields(doc, path);
        _cuePage = 0; _hitPage = 0;
        BuildPageTabs();
        ApplyRowVisibility();
        LayoutHits();
        // Called by hand because the handler was detached while Load ran.
        OnPlayheadChanged(_runner.Playhead);
        // Uses the document's trimmed name, else the file name without extension, else "Untitled".
        _showName.Text = string.IsNullOrWhiteSpace(doc.ShowName) ? path == null ? "Untitled" : Path.GetFileNameWithoutExtension(path) : doc.ShowName.Trim();
        UpdateTitle();
        // A new show stops here: it skips the last-show setting, waveforms and the changed-file
        // check.
        if (path == null)
        {
            _status.Text = "New show. Add sound files with ⌘I (or right-click the list).";
            return;
        }
        else
        {
            // A failed settings save is only logged.
            try { AppSettings.Current.LastPlaylist = path; AppSettings.Current.Save(); }
            catch (Exception ex) { Log.Warn("Couldn't remember the last show.", ex); }
            int missing = items.Count(c => c.IsMissing) + hits.Count(h => h.IsMissing);
            // For example, 1 gives "1 sound file is missing" and 3 gives "3 sound files are
            // missing".
            _status.Text = (missing > 0 ? $"⚠ {missing} sound file{(missing == 1 ? " is" : "s are")} missing (shown in red).   " : "") + Program.AudioBus.Description;
        }
        Log.Info("Show opened: " + path);
        LoadWaveforms();
        // Skipped while the console is locked.
        if (!_consoleLocked) ReportChangedFilesAsync();
    }

    /// <summary>Hits without a grid position get one here: a 2x2 square in the first open space.</summary>
    private static void PlaceUnplacedHits(List<CueItem> hits)
    {
        // Each page is placed separately. Placed hits mark their cells, counting width and height
        // as at least 1.
        foreach (IGrouping<int, CueItem> page in hits.GroupBy(h => h.HitPage))
        {
            var taken = new HashSet<(int x, int y)>();
            foreach (CueItem h in page.Where(h => h.GridW > 0)) for (int x = h.GridX; x < h.GridX + Math.Max(1, h.GridW); x++) for (int y = h.GridY; y < h.GridY + Math.Max(1, h.GridH); y++) taken.Add((x, y));
            // Unplaced hits become 2x2 and take the first free spot scanning rows from 0 and x
            // from 0 to 2, so columns 0 to 3. With (0,0) to (1,1) taken, x=0 and x=1 both hit
            // taken cells, so the hit lands at (2,0).
            foreach (CueItem h in page.Where(h => h.GridW <= 0))
            {
                h.GridW = 2; h.GridH = 2;
                for (int row = 0; ; row++)
                {
                    bool placed = false;
                    for (int x = 0; x <= 2 && !placed; x++)
                        if (!taken.Contains((x, row)) && !taken.Contains((x + 1, row)) && !taken.Contains((x, row + 1)) && !taken.Contains((x + 1, row + 1)))
                        { h.GridX = x; h.GridY = row; taken.Add((x, row)); taken.Add((x + 1, row)); taken.Add((x, row + 1)); taken.Add((x + 1, row + 1)); placed = true; }
                    if (placed) break;
                }
            }
        }
    }

    /// <summary>Fill in the rows' waveforms. Cached peaks are used at once; the rest are read off the main
    /// thread, each file once even when several rows share it, and appear when ready.</summary>
    private void LoadWaveforms()
    {
        // Each call gets a new generation, so results from an older call are dropped when they
        // arrive.
        int generation = ++_loadGeneration;
        List<CueRowView> rows = _rows.Where(r => !r.Cue.IsEmpty && !string.IsNullOrEmpty(r.Cue.FilePath)).ToList();
        foreach (CueRowView r in rows)
            if (_peakCache.TryGetValue(r.Cue.FilePath, out float[]? cached)) r.Peaks = cached;   // repaint: keep, don't blank
        // Distinct ensures each file is read once, however many rows share it.
        var files = rows.Where(r => r.Peaks == null).Select(r => r.Cue.FilePath!).Distinct().ToList();
        if (files.Count == 0) return;
        _ = Task.Run(() =>
        {
            var results = new Dictionary<string, float[]?>();
            // A null result is not cached, so that file is read again on the next call.
            foreach (string path in files) results[path] = AudioAnalysis.Waveform(path);
            Dispatcher.UIThread.Post(() =>
            {
                if (_loadGeneration != generation) return;
                foreach (CueRowView r in rows)
                {
                    // Fills only rows still blank. Rows that gained peaks meanwhile keep them.
                    if (r.Peaks == null && results.TryGetValue(r.Cue.FilePath!, out float[]? peaks)) { r.Peaks = peaks; if (peaks != null) _peakCache[r.Cue.FilePath!] = peaks; }
                }
            });
        });
    }

    /// <summary>Cue pages are shown when the page tabs are.</summary>
    private bool CuePagesShown => PageTabsShown;

    /// <summary>Lets a page tab be dragged along its strip to reorder the pages. A real drag distance is
    /// needed before the gesture starts, so plain clicks still behave.</summary>
    private void DraggableTab(StackPanel strip, Button tab, int index, Action<int, int> moved)
    {
        // Each tab keeps its own gesture state in these captured variables.
        Point start = default;
        bool pressed = false, dragging = false;
        int slot = -1;   // this tab's own spot, along its own axis
        double shift = 0;
        tab.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, (_, e) =>
        {
            // Does nothing unless Current is true.
            if (!Current) return;
            start = e.GetPosition(this);
            pressed = true;
            dragging = false;
            slot = _horizontalTabs ? (int)tab.Bounds.X : (int)tab.Bounds.Y;
            e.Pointer.Capture(tab);   // keeps the gesture with this tab once it starts sliding
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        tab.AddHandler(Avalonia.Input.InputElement.PointerMovedEvent, (_, e) =>
        {
            if (!pressed) return;
            Point p = e.GetPosition(this);
            // Dragging starts only after the pointer moves more than 4 pixels on either axis.
            if (!dragging && Math.Max(Math.Abs(p.X - start.X), Math.Abs(p.Y - start.Y)) <= 4) return;
            dragging = true;
            int count = _horizontalTabs ? strip.Children.Count : _cuePages.Count;
            double offset = _horizontalTabs ? p.X - start.X : p.Y - start.Y, stride = _horizontalTabs ? tab.Bounds.Width : tab.Bounds.Height;
            // With vertical tabs, dragging up near the bottom of the cue list ends the gesture and
            // tears the list out. The margin is 14 pixels when the tabs sit above the list,
            // otherwise 30.
            if (!_horizontalTabs && p.Y < _cueList.Bounds.Bottom + (_pageTabsAboveList ? 14 : 30))
            {
                pressed = false;
                tab.Classes.Remove("dragging");
                TearOutListAsync();
                return;
            }
            tab.Classes.Add("dragging");
            for (int i = 0; i < count; i++)   // every OTHER tab slides aside to where it would land
                (_horizontalTabs ? (Control)strip.Children[i] : _tabButtons[i]).RenderTransform = i == index ? null : new TranslateTransform(i > slot && offset > 0 ? -stride : i < slot && offset < 0 ? stride : 0, 0);
            shift = offset;
            tab.RenderTransform = _horizontalTabs ? new TranslateTransform(offset, 0) : new TranslateTransform(0, offset);
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        tab.AddHandler(Avalonia.Input.InputElement.PointerReleasedEvent, (_, _) =>
        {
            if (!pressed) return;
            pressed = false;
            tab.Classes.Remove("dragging");
            // All transforms are cleared on release, even for a plain click.
            for (int i = 0; i < _tabButtons.Count; i++) _tabButtons[i].RenderTransform = null;
            if (!dragging) return;
            double offset = shift, stride = _horizontalTabs ? tab.Bounds.Width : tab.Bounds.Height;
            int count = _horizontalTabs ? strip.Children.Count : _cuePages.Count;
            // The target is index plus offset over stride, rounded and clamped, with 84 used when
            // the stride is 0. Index 1, offset 130 and stride 80 give 2.625, which rounds to 3 and
            // is then capped at count minus 1.
            int over = Math.Min(count - 1, Math.Max(0, (int)Math.Round(index + offset / (stride == 0 ? 84 : stride))));
            // The callback runs only when the position actually changes.
            if (over != index) moved(index, over);
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
    }
}
