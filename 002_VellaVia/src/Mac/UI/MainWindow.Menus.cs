/*
 * Builds the window's native menu bar and holds the show-file commands behind it: saving, the
 * unsaved-changes prompt, building the document that gets written, and relinking missing sound
 * files by name. BuildMenuBar wires each item and its keyboard gesture to a method in this class,
 * and keeps the Open Recent submenu and the level item in fields so other code can change them
 * later. ConfirmDiscardAsync relies on SaveAsync, which calls BuildDocument and marks the show
 * clean only once the file is written. Tick is the periodic heartbeat: it advances the runner,
 * services outputs, and refreshes rows, hit buttons, meters and the now/next labels, with slower
 * work on every fourth call. LayoutHits places the quick-hit buttons on a canvas grid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using NAudio.Wave;

namespace VellaVia.Mac.UI;


public sealed partial class MainWindow : Window, IScriptViewApp
{
    /// <summary>
    /// Five top-level menus are attached, in insertion order: File, Edit, View, Cue and Help.
    /// </summary>
    void BuildMenuBar()
    {
        var menu = new NativeMenu();

        menu.Items.Add(MenuItem("New Show", () => NewShowAsync(),
            new KeyGesture(Key.N, KeyModifiers.Meta)));
        menu.Items.Add(MenuItem("Open Show…", () => OpenShowAsync(),
            new KeyGesture(Key.O, KeyModifiers.Meta)));

        // The Open Recent submenu is kept in a field so it can be refilled outside this method,
        // and FillRecentMenu populates it right away.
        _recentMenu = new NativeMenu();
        menu.Items.Add(new NativeMenuItem("Open Recent") { Menu = _recentMenu });
        FillRecentMenu();

        menu.Items.Add(MenuItem("Save", () => SaveAsync(false),
            new KeyGesture(Key.S, KeyModifiers.Meta)));
        menu.Items.Add(MenuItem("Save As…", () => SaveAsync(true),
            new KeyGesture(Key.S, KeyModifiers.Meta | KeyModifiers.Shift)));
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(MenuItem("Settings…  (F4)", () => ShowSettingsAsync(),
            new KeyGesture(Key.OemComma, KeyModifiers.Meta)));

        menu.Items.Add(MenuItem("Collect Media…", () => CollectMediaAsync()));
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(MenuItem("Generate Cue List Report…", () =>
        {
            // Report items act only while this window is the active one. The only difference
            // between the two report items is the second argument, false here and true for Print.
            if (IsActive) GenerateReportAsync(this, false);
        }));
        menu.Items.Add(MenuItem("Print Cue List Report", () =>
        {
            if (IsActive) GenerateReportAsync(this, true);
        }, new KeyGesture(Key.P, KeyModifiers.Meta)));
        // The call sheet is owned by the script window while Script View is showing, and by this
        // window otherwise. The ! relies on _scriptWindow being set whenever ScriptShowing is
        // true.
        menu.Items.Add(MenuItem("Make a Call Sheet…",
            () => MakeCallSheetAsync(ScriptShowing ? _scriptWindow! : this)));
        menu.Items.Add(MenuItem("Find Missing Files…", () => FindMissingFilesAsync()));

        var editMenu = new NativeMenu();
        editMenu.Items.Add(MenuItem("Undo", Undo, new KeyGesture(Key.Z, KeyModifiers.Meta)));
        editMenu.Items.Add(MenuItem("Redo", Redo, new KeyGesture(Key.Z, KeyModifiers.Meta | KeyModifiers.Shift)));
        editMenu.Items.Add(new NativeMenuItemSeparator());
        editMenu.Items.Add(MenuItem("Paste Sound Files", () => PasteFilesAsync(),
            new KeyGesture(Key.V, KeyModifiers.Meta)));
        editMenu.Items.Add(MenuItem("Select All Cues", SelectAllCues,
            new KeyGesture(Key.A, KeyModifiers.Meta)));

        var cueMenu = new NativeMenu();
        // Items with an IsActive guard do nothing when their shortcut arrives while another window
        // is active. Add Empty Cue, Duplicate, Put in a Container, the moves and Remove have no
        // such guard.
        cueMenu.Items.Add(MenuItem("Edit Cue…", () => { if (IsActive) EditSelectedCue(); },
            new KeyGesture(Key.E, KeyModifiers.Meta)));
        cueMenu.Items.Add(MenuItem("Rehearsal Mode", () => { if (IsActive) RehearseSelectedCue(); },
            new KeyGesture(Key.R, KeyModifiers.Meta)));
        cueMenu.Items.Add(MenuItem("Add Sound Files…", () => { if (IsActive) AddFilesAsync(); },
            new KeyGesture(Key.I, KeyModifiers.Meta)));
        cueMenu.Items.Add(MenuItem("Add Empty Cue", AddEmptyCue));
        cueMenu.Items.Add(MenuItem("Set to Defaults…", () => { if (IsActive) ApplyDefaultsToSelectedAsync(); },
            new KeyGesture(Key.D, KeyModifiers.Meta)));
        cueMenu.Items.Add(MenuItem("Duplicate", DuplicateSelected,
            new KeyGesture(Key.D, KeyModifiers.Meta | KeyModifiers.Shift)));
        cueMenu.Items.Add(MenuItem("Put in a Container…", () => GroupSelectedAsync(),
            new KeyGesture(Key.G, KeyModifiers.Meta)));
        // Move Up and Move Down pass a step of -1 and 1 to MoveSelected.
        cueMenu.Items.Add(MenuItem("Move Up", () => MoveSelected(-1),
            new KeyGesture(Key.Up, KeyModifiers.Meta)));
        cueMenu.Items.Add(MenuItem("Move Down", () => MoveSelected(1),
            new KeyGesture(Key.Down, KeyModifiers.Meta)));
        cueMenu.Items.Add(MenuItem("Remove…", () => RemoveSelectedAsync()));

        var topLevel = new NativeMenu();
        topLevel.Items.Add(new NativeMenuItem("File") { Menu = menu });
        topLevel.Items.Add(new NativeMenuItem("Edit") { Menu = editMenu });

        var viewMenu = new NativeMenu();
        // One F12 item toggles Script View, checking ScriptShowing at the moment it's chosen.
        viewMenu.Items.Add(MenuItem("Script View",
            () => { if (ScriptShowing) CloseScriptView(); else OpenScriptView(); },
            new KeyGesture(Key.F12)));
        viewMenu.Items.Add(new NativeMenuItemSeparator());
        viewMenu.Items.Add(MenuItem("Lock Console  (F13 / Scroll Lock)", () => LockConsoleAsync(),
            new KeyGesture(Key.K, KeyModifiers.Meta | KeyModifiers.Shift)));
        // Named for what choosing it switches TO, so it never lies.
        _levelMenuItem = MenuItem("Lock for SHOW RUNNER", () => SwitchLevelAsync(),
            new KeyGesture(Key.L, KeyModifiers.Meta | KeyModifiers.Shift));
        viewMenu.Items.Add(_levelMenuItem);
        // ShowLevel is called only after _levelMenuItem has been assigned and added, so anything
        // it does with that item sees the new instance.
        ShowLevel();
        topLevel.Items.Add(new NativeMenuItem("View") { Menu = viewMenu });

        topLevel.Items.Add(new NativeMenuItem("Cue") { Menu = cueMenu });

        // Help: links to the manual and the support desk.
        var helpMenu = new NativeMenu();
        helpMenu.Items.Add(MenuItem("VellaVia Manual",
            () => OpenInBrowser("https://vendor.example/manual.html")));
        helpMenu.Items.Add(MenuItem("VellaVia Support  (F1)",
            () => OpenInBrowser("https://vendor.example/support.html")));
        helpMenu.Items.Add(new NativeMenuItemSeparator());
        helpMenu.Items.Add(MenuItem("License…", () => ShowSettingsAsync("License")));
        helpMenu.Items.Add(MenuItem("Buy or Upgrade a License", () => OpenInBrowser("https://vendor.example/buy.html")));
        helpMenu.Items.Add(new NativeMenuItemSeparator());
        helpMenu.Items.Add(MenuItem("Check for Updates…", () => CheckForUpdatesAsync(this, manual: true)));
        topLevel.Items.Add(new NativeMenuItem("Help") { Menu = helpMenu });

        // The finished tree becomes this window's native menu, which on macOS is shown in the
        // system menu bar.
        NativeMenu.SetMenu(this, topLevel);
    }

    // Used by Help; a link that can't be opened is logged.
    static void OpenInBrowser(string url)
    {
        try
        {
            // The URL is handed to the macOS open command without a shell. If Process.Start can't
            // launch it, it throws, and the catch turns that into a warning so the menu handler
            // doesn't fail.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "open", url) { UseShellExecute = false });
        }
        catch (Exception ex)
        {
            Log.Warn("Couldn't open " + url, ex);
        }
    }

    // Find Missing Files… asks for one folder, and matches every missing file against it by
    // file name.
    async Task FindMissingFilesAsync()
    {
        // Nothing happens unless DesignerOnly() returns true.
        if (!DesignerOnly()) return;
        // Both the cue list and the quick hits are searched. Containers are excluded.
        var missing = _runner.Cues.Concat(_runner.Hits).Where(c => c.IsMissing && !c.IsContainer).ToList();
        if (missing.Count == 0)
        {
            await Dialogs.Tell(this, "Find missing files", "No sound files are missing.");
            return;
        }
        // With AllowMultiple off, at most one folder comes back. A cancelled picker gives an empty
        // list, which becomes a null folder and an early return.
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = $"Find {missing.Count} missing sound file{(missing.Count == 1 ? "" : "s")}: "
                  + "choose the folder they're in",
            AllowMultiple = false,
        });
        var folder = folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        if (string.IsNullOrEmpty(folder)) return;

        _status.Text = "Looking for the missing files…";
        // The folder is indexed off the UI thread: every file in it and all its subfolders, keyed
        // by file name with case ignored, so a cue missing "kick.wav" matches "Kick.WAV". Folders
        // that can't be read are skipped instead of throwing.
        var index = await Task.Run(() =>
        {
            var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            // scanned is incremented after each TryAdd. The file that takes it to 100001 is still
            // added before the break, so at most 100,001 files are indexed.
            int scanned = 0;
            foreach (var p in Directory.EnumerateFiles(folder, "*", opts))
            {
                byName.TryAdd(Path.GetFileName(p), p); // the first wins if there are two of a name
                if (++scanned > 100000) break; // enough; this is only a convenience
            }
            return byName;
        });
        // The checkpoint is taken after the scan and before any cue is changed.
        Checkpoint("Find missing files");
        int fixedUp = 0;
        // A null MissingFileName is looked up as an empty key instead of throwing.
        foreach (var c in missing)
            if (index.TryGetValue(c.MissingFileName ?? "", out var found))
            {
                try
                {
                    // A match that fails to assign is logged and skipped, so one bad file doesn't
                    // stop the rest. fixedUp counts only the successes.
                    c.AssignFile(found, true);
                    fixedUp++;
                }
                catch (Exception ex) { Log.Warn("Couldn't open " + found, ex); }
            }
        // The show is marked dirty and the rows, hits and waveforms are rebuilt only when at least
        // one file was relinked.
        if (fixedUp > 0)
        {
            MarkDirty();
            RebuildRows();
            RebuildHits();
            LoadWaveforms();
        }
        // With 5 missing and 3 found, the status reads "Found 3 of 5 missing files. 2 still
        // missing." and the dialog says the other 2 aren't in that folder.
        int still = missing.Count - fixedUp;
        _status.Text = $"Found {fixedUp} of {missing.Count} missing file{(missing.Count == 1 ? "" : "s")}." +
                       (still > 0 ? $" {still} still missing." : "");
        await Dialogs.Tell(this, "Find missing files",
            $"Found {fixedUp} of {missing.Count}." + (still <= 0 ? "" : $" {still} " +
            $"{(still == 1 ? "isn't" : "aren't")} in that folder: try another one."));
    }

    /// <summary>
    /// Returns true when the current show may be dropped: at once if nothing is unsaved, after a
    /// successful save if the user picks Save, or when they pick any answer other than save or
    /// cancel. Cancel, or a save that fails or is abandoned in the picker, gives false.
    /// </summary>
    async Task<bool> ConfirmDiscardAsync()
    {
        if (!_dirty) return true;
        var answer = await Dialogs.Ask(this, "Unsaved changes",
            "Save the changes to \"" + _showName.Text + "\"?",
            new Choice("save", "Save", primary: true),
            new Choice("discard", "Don't save"),
            new Choice("cancel", "Cancel", cancel: true));

        return answer switch
        {
            "cancel" => false,
            "save" => await SaveAsync(false),
            _ => true,
        };
    }

    /// <summary>
    /// Writes the show to its current path, or asks for a path first when saveAs is set or the show
    /// has never been saved. Returns whether the file was written.
    /// </summary>
    async Task<bool> SaveAsync(bool saveAs)
    {
        string? target = _showPath;

        if (saveAs || target == null)
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save the show",
                SuggestedFileName = (_showPath != null
                    ? Path.GetFileNameWithoutExtension(_showPath)
                    : "Untitled") + ".vellavia",
                DefaultExtension = "vellavia",
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("VellaVia show") { Patterns = new[] { "*.vellavia" } },
                },
            });

            target = file?.TryGetLocalPath();
            if (string.IsNullOrEmpty(target)) return false;
            // A name typed without the extension has it appended, so "Act1" becomes
            // "Act1.vellavia".
            if (!target.EndsWith(".vellavia", StringComparison.OrdinalIgnoreCase)) target += ".vellavia";
        }

        try
        {
            // The document is built and backups are handled before the write. The state fields are
            // updated only after doc.Save returns, so a failed write leaves the show dirty and on
            // its old path.
            var doc = BuildDocument(target!);
            ShowBackups.BeforeSave(target!, AppSettings.Current.BackupCopies);
            doc.Save(target!);
            _doc = doc;
            _showPath = target;
            _dirty = false;
            RecoveryAfterSave();
            // A show with no name of its own takes the file's name for the name field.
            if (string.IsNullOrWhiteSpace(_doc.ShowName))
                _showName.Text = Path.GetFileNameWithoutExtension(target);
            UpdateTitle();
            // The path is recorded as the last show and added to the recent list before the
            // settings are persisted.
            AppSettings.Current.LastPlaylist = target;
            AddRecent(target!);
            AppSettings.Current.Save();
            Log.Info("Show saved: " + target);
            _status.Text = "Saved " + Path.GetFileName(target);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("Couldn't save the show " + target, ex);
            await Dialogs.Tell(this, "Save", "The show couldn't be saved:\n" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Builds a fresh PlaylistDocument from the live state. The show name carries over from the
    /// previous document, or is empty if there is none. target is passed to every CueData and
    /// QuickHitData and is used below for the script's relative path.
    /// </summary>
    PlaylistDocument BuildDocument(string target)
    {
        var doc = new PlaylistDocument
        {
            ShowName = _doc?.ShowName ?? "",
            MasterDb = _master.MasterDb,
            DimDb = _master.DimDb,
            TransitionSec = _show.TransitionSec,
        };
        foreach (var c in _runner.Cues)
            doc.Cues.Add(CueData.From(c, target));
        foreach (var c in _runner.Hits)
            doc.QuickHits.Add(QuickHitData.From(c, target));
        // Quick-hit pages are copied whole. The check below reads _cuePages[0] whenever there is
        // at most one page, so the list must hold at least one page.
        doc.QuickHitPages.AddRange(_hitPages);
        // Saved only when the pages differ from a single plain "Page 1", so a simple show's file
        // doesn't grow a stranger in it.
        if (_cuePages.Count > 1 || _cuePages[0].Color != 0 || _cuePages[0].Name != "Page 1")
            doc.CuePages.AddRange(_cuePages);
        // The script and what Script View shows are the show's too.
        if (!string.IsNullOrWhiteSpace(_scriptFile))
        {
            doc.ScriptFile = _scriptFile;
            doc.ScriptMasterSet = _scriptMasterSet;
            doc.ScriptHiddenPages = _scriptHidden.Count > 0 ? _scriptHidden.ToList() : null;
            // The script's path is stored relative to the show's folder: for /a/show.vellavia and
            // /a/scripts/s.pdf it is "scripts/s.pdf". If that can't be worked out, the previously
            // saved relative path is kept.
            try { doc.ScriptRelativePath = Path.GetRelativePath(Path.GetDirectoryName(Path.GetFullPath(target))!, _scriptFile); }
            catch { doc.ScriptRelativePath = _doc?.ScriptRelativePath; }
        }
        return doc;
    }

    void LayoutHits()
    {
        // Before the scroll viewer has been laid out its width is 0, so 380 is assumed.
        double width = _hitScroll.Bounds.Width;
        if (width <= 0) width = 380;
        // With width 380 and 4 columns, unit is (380-20)/4+4 = 94. A button two columns wide is
        // then 2*94-4 = 184 px.
        double unit = Math.Max(20, (width - 8 - 12) / HitColumns) + 4; // column width + the 4px margin
        const double row = 34, pad = 4;

        double bottom = 0;
        foreach (var b in _hitViews)
        {
            var h = b.Hit;
            // Buttons on other pages are hidden and take no part in the layout.
            b.IsVisible = h.HitPage == _hitPage;
            if (!b.IsVisible) continue;
            int w = Math.Max(1, Math.Min(HitColumns, h.GridW));
            int hh = Math.Max(1, h.GridH);
            // GridX is clamped so the button ends inside the grid. In 4 columns, a 2-wide button
            // at GridX 3 is placed at column 2, which is x = 4+2*94 = 192.
            double x = pad + Math.Min(HitColumns - w, h.GridX) * unit;
            double y = pad + h.GridY * row;
            b.Width = w * unit - 4;
            b.Height = hh * row - 4;
            Canvas.SetLeft(b, x);
            Canvas.SetTop(b, y);
            bottom = Math.Max(bottom, y + b.Height);
        }
        _hitCanvas.Width = width;
        // The canvas is at least as tall as the scroll viewer, so it always fills the view.
        _hitCanvas.Height = Math.Max(bottom + 4, _hitScroll.Bounds.Height);
    }

    void Tick()
    {
        ServiceRecovery();
        if (_protected != null)
        {
            // When _protected is set, it is ticked with the master and both engines, and
            // ServiceEngineReattach follows.
            _protected.Tick(_master, _engine, _hitEngine);
            ServiceEngineReattach();
        }
        double now = _clockWatch.Elapsed.TotalSeconds;
        // dt is clamped to the range 0 to 1 second, so a 3-second stall advances the runner by
        // only 1 second.
        double dt = Math.Max(0, Math.Min(1.0, now - _lastTickSec));
        _lastTickSec = now;
        _tickCount++;
        ServiceBackup();
        _runner.Tick(dt);
        ServiceShowControlKeyframes();
        ServiceTimecodeOutput();
        ServiceStatusOut(now);
        ServiceFileChanges(now);

        foreach (var row in _rows)
        {
            var v = _engine.GetVoice(row.Cue);
            row.IsPlaying = v != null && !v.IsPaused;
            row.IsPaused = v != null && v.IsPaused;
            // "Time remaining" counts down from the total length; without a length it
            // just counts up.
            if (v != null)
            {
                double len = v.TotalLengthSeconds;
                // For a 120 s voice at 30 s, Progress is 0.25 and the text shows minus 90 s. An
                // infinite length leaves Progress at 0 and counts up from Elapsed.
                row.Progress = len > 0 ? v.TotalElapsedSeconds / len : 0;
                row.TimeText = len > 0 && !double.IsInfinity(len)
                    ? "-" + TimeText.Format(TimeSpan.FromSeconds(Math.Max(0, len - v.TotalElapsedSeconds)))
                    : TimeText.Format(v.Elapsed);
            }
            else
            {
                // A row with no voice shows the cue's own idle text and no progress.
                row.Progress = 0;
                row.TimeText = row.Cue.IdleTimeText;
            }
            row.WaitCountdown = _runner.WaitCountdown(row.Cue);
            row.Refresh();
        }
        foreach (var view in _hitViews)
        {
            // Buttons on hidden pages skip the voice lookup entirely.
            if (!view.IsVisible) continue;
            var v = _hitEngine.GetVoice(view.Hit);
            view.IsPlaying = v != null;
            view.Progress = v != null && v.TotalLengthSeconds > 0 ? v.TotalElapsedSeconds / v.TotalLengthSeconds : 0;
            view.Refresh();
        }

        // The output peak is read once per tick and feeds both this window's meter and Script
        // View's copy.
        _master.GetOutputPeak(out float peakL, out float peakR);
        _meter.Update(peakL, peakR, dt);

        // Kept for Script View's meter.
        _scriptPeakL = peakL;
        _scriptPeakR = peakR;

        var current = _runner.NowPlaying;
        // Cue numbers are shown 1-based, so the cue at index 0 reads "1".
        _now.Text = current == null ? "—" : $"{_runner.IndexOf(current) + 1}  {current.DisplayName}";
        // Next is the first enabled cue from the playhead on, not simply the following row.
        var next = _runner.FirstEnabledFrom(_runner.Playhead);
        _next.Text = next == null ? "—" : $"{_runner.IndexOf(next) + 1}  {next.DisplayName}";

        // The slower updates run on every fourth tick: show control, Script View, the wall clock,
        // the show timer and the panels.
        if (_tickCount % 4 == 0)
        {
            ServiceShowControl();
            ServiceScriptView();
            _clock.Text = DateTime.Now.ToString("T");
            _timer.Text = TimeText.Format(TimeSpan.FromSeconds(_show.Timer.ElapsedSeconds));
            UpdatePanels();
        }
    }

    void FillCueMenu(ContextMenu menu, System.ComponentModel.CancelEventArgs e)
    {
        // Act on the last right-clicked cue only while the list still holds it.
        var targetCue = _menuCue is { } tc && _runner.IndexOf(tc) >= 0 ? tc : null;
        // With no valid target, the list-wide items are shown, so right-clicking a cue that has
        // since been removed falls back to them.
        var items = targetCue == null ? ListMenuItems() : CueMenuItems(targetCue);
        // Cancelling the opening event keeps an empty menu from appearing.
        if (items.Count == 0) { e.Cancel = true; return; }
        menu.ItemsSource = items;
    }

    // The move/copy commands act on the row clicked unless the click was part of a selection.
    List<CueItem> MenuTargets(CueItem row)
    {
        var selected = SelectedCues();
        // A row outside the selection is returned on its own, and the selection is left unchanged.
        return selected.Contains(row) ? selected : new List<CueItem> { row };
    }

    /// <summary>
    /// Makes a submenu header. Bold is the only styling it offers.
    /// </summary>
    static MenuItem Sub(string header, bool enabled = true, bool bold = false) => new()
    {
        Header = header, IsEnabled = enabled,
        FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
    };
}
