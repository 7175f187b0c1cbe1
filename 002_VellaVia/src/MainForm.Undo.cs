/*
 * Keeps a debounced undo history for the cue list and quick hits, and builds the toolbar and
 * playlist-menu controls that drive it. It also relays audio, power and show-control status to a
 * timed status line, restores and saves the window placement, fills new cues from default
 * settings, and tracks the multi-row selection. Edits call ScheduleUndoSnapshot, which restarts
 * _undoTimer so that a burst of changes becomes one stroke. When the timer fires,
 * CommitUndoSnapshot captures the state onto _undo. Undo and Redo move states between the _undo
 * list and the _redo stack and apply them through RestoreState. RestoreState sets _restoring so
 * that its own edits don't schedule further snapshots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace VellaVia
{
    public partial class MainForm
    {
        #region Undo and redo
/// <summary>
/// Seeds the history with the current state as its base entry. Undo needs at least two entries, so
/// a fresh history has nothing to take back.
/// </summary>
private void ResetUndo()
{
    _undoTimer.Stop();
    _undo.Clear();
    _redo.Clear();
    _undo.Add(CaptureState());
    UpdateUndoButtons();
}

/// <summary>
/// Restarting the timer on every edit pushes the snapshot back until edits pause. Changes made
/// while a file loads or a state is restored are ignored, so they never create history entries.
/// </summary>
private void ScheduleUndoSnapshot()
{
    if (_loading || _restoring) return;
    _undoTimer.Stop();
    _undoTimer.Start();
    UpdateUndoButtons();
}

/// <summary>
/// Stopping first makes the timer one-shot: each burst of edits is committed exactly once.
/// </summary>
void _undoTimer_Tick(object sender, EventArgs e)
{ _undoTimer.Stop(); CommitUndoSnapshot(); }

private void CommitUndoSnapshot()
{
    _undoTimer.Stop();
    UndoState after = null;
    try { after = CaptureState(); }
    catch (Exception ex)
    {
        // A faulted capture files nothing — the last good state stays on top.
        FlashStatus("Undo couldn't record that change: " + ex.Message);
        return;
    }
    // A capture whose Key matches the top entry is a no-op edit; it is skipped and the redo stack
    // is left intact.
    if (_undo.Count > 0 && _undo[_undo.Count - 1].Key == after.Key) return;
    _undo.Add(after);
    // A genuinely new change branches the history, so states that were undone can no longer be
    // redone.
    _redo.Clear();
    while (_undo.Count > 51) _undo.RemoveAt(0);
    UpdateUndoButtons();
}

/// <summary>
/// The top of _undo is always the state on screen. Undoing moves it to _redo and shows the entry
/// beneath it.
/// </summary>
private void Undo()
{
    if (!DesignerOnly()) return;
    // Commits a stroke that is still waiting on the timer, so that Undo takes back the latest edit
    // and not the one before it.
    if (_undoTimer.Enabled) CommitUndoSnapshot();                   // flush a pending stroke
    if (_undo.Count < 2) { FlashStatus("Nothing to undo"); return; }
    _redo.Push(_undo[_undo.Count - 1]);
    _undo.RemoveAt(_undo.Count - 1);
    RestoreState(_undo[_undo.Count - 1]);
    UpdateUndoButtons();
    // The count excludes the base entry. With three states left after undoing, the status reads "2
    // more".
    FlashStatus("Undone  (" + (_undo.Count - 1) + " more)");
}

/// <summary>
/// Moves the newest undone state back onto _undo and shows it; the redo stack is not cleared here.
/// </summary>
private void Redo()
{
    if (!DesignerOnly()) return;
    // A pending stroke that differs from the top state commits as a new change and empties _redo,
    // so Redo then reports nothing to redo.
    if (_undoTimer.Enabled) CommitUndoSnapshot();
    if (_redo.Count == 0) { FlashStatus("Nothing to redo"); return; }
    var st = _redo.Pop();
    _undo.Add(st);
    RestoreState(st);
    UpdateUndoButtons();
    FlashStatus("Redone  (" + _redo.Count + " more)");
}

/// Make the list match a state the user asked to see. Cues are matched by identity: a
/// row for a cue still in the state keeps its button and moves to its position in that state; a cue
/// the state doesn't hold — one the user deleted — is dropped, a cue the state holds
/// that's missing is rebuilt from its record.
private void RestoreState(UndoState st)
{
    // While set, ScheduleUndoSnapshot ignores the change events that the rebuild below raises. The
    // finally block clears it even if the restore throws.
    _restoring = true;
    try
    {
        // Puts each cue's recorded field values back into the same cue object, so rows that are
        // kept show the old settings.
        foreach (var p in st.Copies) p.Key.RestoreFrom(p.Value);

        // Rows: drop what the state doesn't hold, then add and order the rest.
        flpPlaylist.SuspendLayout();
        foreach (CueRow row in GetRows())
        {
            // A row whose cue the state holds is kept. Any other row is torn down: follow-ons are
            // cancelled, playback stopped and its editor closed before the control is disposed.
            if (st.Cues.Contains(row.Cue)) continue;
            CancelFollowsFrom(row);
            _engine.StopCue(row.Cue);
            CloseEditor(row.Cue);
            // Clears the playhead reference so it doesn't point at a disposed row; the playhead is
            // re-set after the rebuild.
            if (_playheadRow == row) _playheadRow = null;
            flpPlaylist.Controls.Remove(row);
            row.Dispose();
        }
        for (int i = 0; i < st.Cues.Count; i++)
        {
            // Reuses the existing row for a surviving cue, or builds a new one for a cue that was
            // deleted since. SetChildIndex then puts it at position i, so the panel's order
            // matches the state.
            CueRow row = FindRow(st.Cues[i]) ?? AddRow(st.Cues[i], -1);
            flpPlaylist.Controls.SetChildIndex(row, i);
            row.RefreshFromCue();
        }
        flpPlaylist.ResumeLayout(true);

        // Cue pages - replace the set, then rebuild the tabs.
        if (st.CuePages != null && st.CuePages.Count > 0)
        {
            // The cue pages are copied into new objects, so later edits to the tabs don't change
            // the stored state. A state with no cue pages leaves the current set alone.
            _cuePages.Clear();
            _cuePages.AddRange(st.CuePages.Select(cp => new CuePageData { Name = cp.Name, Color = cp.Color }));
            RefreshCuePageTabs();
        }

        // Hits: same rule as rows.
        _hitPages.Clear();
        _hitPages.AddRange(st.Pages);
        // Falls back to a single page, so there is always a page to show.
        if (_hitPages.Count == 0) _hitPages.Add("Page 1");
        // ToList takes a copy, because RemoveHit changes hitGrid.Hits during the loop.
        foreach (HitButton hit in hitGrid.Hits.ToList())
            if (!st.Hits.Contains(hit.Item)) RemoveHit(hit);
        foreach (CueItem item in st.Hits)
        {
            HitButton hit = hitGrid.Hits.FirstOrDefault(x => x.Item == item) ?? AddHitButton(item, -1);
            UpdateHitButtonText(hit);
            hit.Invalidate();
        }
        // Clamps the visible page when the restored state has fewer pages. For example, viewing
        // page index 3 of a state with 2 pages shows index 1.
        if (hitGrid.CurrentPage >= _hitPages.Count) hitGrid.CurrentPage = _hitPages.Count - 1;
        hitGrid.LayoutHits();
        RefreshPageTabs();
    }
    finally { _restoring = false; }
    // Renumbering and sizing run after _restoring is cleared, once the row set is final.
    RenumberRows();
    SizeRows();
    // Keeps the playhead row if it survived; otherwise it moves to the first row, or to none when
    // the list is empty.
    SetPlayhead(_playheadRow != null && !_playheadRow.IsDisposed ? _playheadRow : GetRows().FirstOrDefault());
    flpPlaylist.Invalidate();
    // Restoring a state counts as an unsaved change, even when it lands back on the saved content.
    _dirty = true;
    UpdateTitle();
    UpdateTransportState();
}
#endregion

        /// <summary>
        /// Shows the output warning for 12 seconds, but only the first time; later reports are
        /// dropped while _surroundWarned stays set.
        /// </summary>
        private void Voice_OutputProblem(string message)
        {
            if (_surroundWarned) return;
            _surroundWarned = true;
            _ytMessage = "⚠ " + message;
            _ytMessageUntil = DateTime.Now.AddSeconds(12);
            UpdateStatusLine();
        }
        /// <summary>
        /// Acts only on resume. BeginInvoke moves the work onto the form's UI thread, where the
        /// WinForms timer can run.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            if (e.Mode != Microsoft.Win32.PowerModes.Resume) return;
            Log.Info("Woke from sleep.");
            // Don't touch the device the instant of waking — USB audio needs a few seconds.
            try
            {
                BeginInvoke(new Action(() =>
                {
                    // A one-shot timer waits 3 seconds before the devices are looked up again. It
                    // checks IsDisposed in case the form closed in the meantime.
                    var t = new System.Windows.Forms.Timer { Interval = 3000 };
                    t.Tick += (s, a) =>
                    {
                        t.Stop(); t.Dispose();
                        if (IsDisposed) return;
                        AudioSystem.AfterWake();
                        var problems = new List<string>();
                        // Both engines get the same main output device. Lookup problems for both
                        // outputs go into one list and are logged, not shown.
                        int dev = AudioDevices.FindOutput(Settings.OutputDevice, problems, "Main output");
                        _engine.DeviceNumber = dev;
                        _hitEngine.DeviceNumber = dev;
                        _previewDevice = AudioDevices.FindOutput(Settings.PreviewDevice, problems, "Preview output");
                        foreach (string p in problems) Log.Warn("After waking: " + p);
                    };
                    t.Start();
                }));
            }
            catch (InvalidOperationException) { }
        }
        /// <summary>
        /// Only recoveries put a message on screen, for 6 seconds. A problem just sets
        /// _audioProblem, which UpdateStatusLine reads.
        /// </summary>
        private void Audio_StatusChanged(string message, bool isProblem)
        {
            _audioProblem = isProblem;                          // cleared by the next working stretch
            if (!isProblem)
            {
                _ytMessage = "✔ " + message;
                _ytMessageUntil = DateTime.Now.AddSeconds(6);
            }
            UpdateStatusLine();
        }
        private void ServiceShowControlKeyframes()
        {
            // When output is off, or the backup is following, null callbacks are passed in place
            // of the network and DMX senders, so _scKeyframes.Tick still runs over every active
            // voice without sending.
            bool show = Features.ShowControlOut && !BackupFollowing;
            _scKeyframes.Tick(_engine.ActiveVoices.Concat(_hitEngine.ActiveVoices),
                show ? (c, s) => _showOut.SendNow(s, c.DisplayName, false) : (System.Action<CueItem, CueSend>)null,
                show ? (c, d) => { if (_dmxOut.IsActive) _dmxOut.Apply(d); } : (System.Action<CueItem, CueDmx>)null);
        }
        /// A cue's own show-control messages (network sends and DMX) for its start or stop.
        /// The backup sends nothing while following.
        private void CueSendsNow(CueItem item, bool onStop)
        {
            if (item == null || !Features.ShowControlOut) return;
            if (BackupFollowing) return;
            // A failed send is logged and swallowed, so a show-control fault never stops the cue's
            // own start or stop.
            try
            {
                if (item.Sends != null && item.Sends.Count > 0)
                    _showOut.CueEvent(item.Sends, item.DisplayName, onStop);
                if (item.DmxSends != null && item.DmxSends.Count > 0 && _dmxOut.IsActive)
                    _dmxOut.CueEvent(item.DmxSends, onStop);
            }
            catch (Exception ex)
            {
                Log.Warn("Show control out failed for " + item.DisplayName, ex);
            }
        }

        /// <summary>
        /// Returns null on success, or a message for the caller to show when DMX output is
        /// inactive.
        /// </summary>
        internal string TestDmx(CueDmx row)
        {
            if (!_dmxOut.IsActive) return "Turn on DMX output in Settings → Show control first.";
            _dmxOut.Apply(row);
            return null;
        }

        private void ShowOut_Problem(string message) { FlashStatus("⚠ " + message); }
        private void ShowOut_Sent(string description) { Log.Info("Sent: " + description); }

        /// <summary>
        /// Every status flash lasts 3 seconds, and a newer one replaces it.
        /// </summary>
        private void FlashStatus(string message)
        {
            _ytMessage = message; _ytMessageUntil = DateTime.Now.AddSeconds(3);
            UpdateStatusLine();
        }
        private void BuildPlaylistMenu()
        {
            cmsPlaylist.Items.Add("Add audio cue(s)…", null, (s, e) => AddAudioCues());
            cmsPlaylist.Items.Add("Add empty cue", null, (s, e) => InsertEmptyCue(-1));
            mnuPlPaste = new ToolStripMenuItem("Paste YouTube link / files  (Ctrl+V)", null, (s, e) => PasteIntoPlaylist());
            cmsPlaylist.Items.Add(mnuPlPaste);
            cmsPlaylist.Items.Add(new ToolStripSeparator());
            cmsPlaylist.Items.Add("Add quick hit(s)…", null, (s, e) => btnAddHits.PerformClick());
            cmsPlaylist.Items.Add(new ToolStripSeparator());
            mnuPlUndo = new ToolStripMenuItem("Undo", null, (s, e) => Undo()) { ShortcutKeyDisplayString = "Ctrl+Z" };
            mnuPlRedo = new ToolStripMenuItem("Redo", null, (s, e) => Redo()) { ShortcutKeyDisplayString = "Ctrl+Y" };
            cmsPlaylist.Items.Add(mnuPlUndo);
            cmsPlaylist.Items.Add(mnuPlRedo);

            // Runs each time the menu opens, so Undo, Redo and Paste reflect the current history
            // and clipboard.
            cmsPlaylist.Opening += (s, e) =>
            {
                // Commit a pending stroke so the menu's Undo reflects it.
                if (_undoTimer.Enabled) CommitUndoSnapshot();
                mnuPlUndo.Enabled = _undo.Count > 1;
                mnuPlRedo.Enabled = _redo.Count > 0;
                bool canPaste = false;
                // Reading the clipboard can throw, for example while another program holds it.
                // Paste then stays disabled.
                try
                {
                    IDataObject d = Clipboard.GetDataObject();
                    canPaste = d != null && (d.GetDataPresent(DataFormats.FileDrop) || YouTubeLinksIn(d).Count > 0);
                }
                catch { }
                mnuPlPaste.Enabled = canPaste;
            };
            flpPlaylist.ContextMenuStrip = cmsPlaylist;
        }
        /// <summary>
        /// Order is worked out from btnAddEmpty's index k. Undo and Redo go to k+1 and k+2. The
        /// divider inserted at k+1 shifts them to k+2 and k+3. The help divider and Help then
        /// follow Redo at k+4 and k+5.
        /// </summary>
        private void AddUndoButtons()
        {
            btnUndo = MakeToolbarButton("Undo", "Undo the last change to the cue list or quick hits (Ctrl+Z)");
            btnRedo = MakeToolbarButton("Redo", "Redo (Ctrl+Y)");
            btnUndo.Click += (s, e) => Undo();
            btnRedo.Click += (s, e) => Redo();
            // Right after Add empty cue, with a divider before them.
            int pos = flpTop.Controls.GetChildIndex(btnAddEmpty) + 1;
            flpTop.Controls.Add(btnUndo);
            flpTop.Controls.Add(btnRedo);
            flpTop.Controls.SetChildIndex(btnUndo, pos);
            flpTop.Controls.SetChildIndex(btnRedo, pos + 1);
            btnUndo.Margin = new Padding(0, btnAddEmpty.Margin.Top, 6, btnAddEmpty.Margin.Bottom);

            lblSeparatorUndo = ToolbarSeparator();
            flpTop.Controls.Add(lblSeparatorUndo);
            flpTop.Controls.SetChildIndex(lblSeparatorUndo, pos);

            // Help opens the website's support page in the browser. It follows Redo,
            // behind a divider of its own.
            lblSeparatorHelp = ToolbarSeparator();
            btnHelp = MakeToolbarButton("Help", "Help (F1): VellaVia support and the user manual, on the website");
            btnHelp.Click += (s, e) => OpenHelp();
            btnHelp.Margin = new Padding(0, btnAddEmpty.Margin.Top, 6, btnAddEmpty.Margin.Bottom);
            flpTop.Controls.Add(lblSeparatorHelp);
            flpTop.Controls.Add(btnHelp);
            flpTop.Controls.SetChildIndex(lblSeparatorHelp, flpTop.Controls.GetChildIndex(btnRedo) + 1);
            flpTop.Controls.SetChildIndex(btnHelp, flpTop.Controls.GetChildIndex(lblSeparatorHelp) + 1);

            UpdateUndoButtons();
        }
        /// A 1‑px divider shaped like the designer's own.
        Label ToolbarSeparator()
        {
            // Copies the colour, margin and size of the designer's lblSeparator. AutoSize is off
            // so the empty label keeps that size.
            return new Label { BackColor = lblSeparator.BackColor, Margin = lblSeparator.Margin, Size = lblSeparator.Size, AutoSize = false, Text = "" };
        }
        private void ApplyToolbarIcons()
        {
            // Icon size in device pixels: 16 at 100% scaling, 24 at 150%.
            int s = LogicalToDeviceUnits(16);        // 16 px at 100%, scales up with the monitor
            foreach (var it in new (Button B, string K)[] {
                (btnNew,"new"), (btnOpen,"open"), (btnSave,"save"), (btnSaveAs,"saveas"),
                (btnCollect,"collect"), (btnAddFiles,"addfiles"), (btnAddEmpty,"empty"),
                (btnUndo,"undo"), (btnRedo,"redo"), (btnHelp,"help"), (btnSettings,"settings") })
            {
                // Skips buttons that don't exist yet, so the method can run before AddUndoButtons.
                if (it.B == null) continue;
                it.B.Image = ToolbarIcons.Make(it.K, s, ToolbarIcons.Cyan);
                // Trims first, so calling this again doesn't pile up leading spaces.
                it.B.Text = "  " + it.B.Text.Trim();
                it.B.ImageAlign = ContentAlignment.MiddleCenter;
                it.B.TextAlign = ContentAlignment.MiddleCenter;
                it.B.TextImageRelation = TextImageRelation.ImageBeforeText;
                it.B.Padding = new Padding(LogicalToDeviceUnits(6), 0, LogicalToDeviceUnits(8), 0);
                int textW = TextRenderer.MeasureText(it.B.Text, it.B.Font).Width;
                // Width is the text plus the icon plus 26 logical units of padding. At 100%, 40 px
                // of text gives 40 + 16 + 26 = 82.
                it.B.Width = textW + s + LogicalToDeviceUnits(26);
            }
            // Keeps the Settings button's right edge where it was after its width changed.
            if (btnSettings != null) { int right = btnSettings.Right; btnSettings.Left = right - btnSettings.Width; }
        }
        /// Opens the website's support page — the help and the user manual — in the browser.
        /// UseShellExecute so it goes to the default browser rather than trying to launch
        /// the URL as an executable.
        private void OpenHelp()
        {
            // Any failure to launch is logged and flashed in the status line instead of being
            // thrown.
            try { Process.Start(new ProcessStartInfo("https://help.example/support.html") { UseShellExecute = true }); }
            catch (Exception ex)
            {
                Log.Warn("Couldn't open the support page.", ex);
                FlashStatus("Couldn't open https://help.example/support.html");
            }
        }
        /// The undo/redo/help buttons — sized, coloured and spaced like the rest of the toolbar.
        Button MakeToolbarButton(string caption, string tip)
        {
            var b = new Button
            {
                Text = caption,
                BackColor = btnAddEmpty.BackColor, ForeColor = btnAddEmpty.ForeColor, Font = btnAddEmpty.Font,
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
                Margin = btnAddEmpty.Margin, Size = new Size(LogicalToDeviceUnits(84), btnAddEmpty.Height),
                TabStop = false, UseVisualStyleBackColor = false
            };
            b.FlatAppearance.BorderSize = 0;
            tipMain.SetToolTip(b, tip);
            return b;
        }
        /// <summary>
        /// Returns early if the buttons haven't been built yet.
        /// </summary>
        private void UpdateUndoButtons()
        {
            if (btnUndo == null) return;
            // An uncommitted stroke is something Undo can take back too.
            btnUndo.Enabled = _undo.Count > 1 || _undoTimer.Enabled;
            btnRedo.Enabled = _redo.Count > 0;
        }
        /// <summary>
        /// Cancelling the dialog adds nothing. The -1 index is passed to AddFiles.
        /// </summary>
        private void AddAudioCues()
        {
            if (!DesignerOnly()) return;
            dlgAddAudio.Multiselect = true;
            if (dlgAddAudio.ShowDialog(this) == DialogResult.OK) AddFiles(dlgAddAudio.FileNames, -1);
        }

        private void flpPlaylist_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (!DesignerOnly()) return;
            if (e.Button == MouseButtons.Left) AddAudioCues();
        }
        /// <summary>
        /// Returns false when no usable size was saved, or when no screen shows the title bar, so
        /// the caller keeps its default placement.
        /// </summary>
        private bool RestoreWindowPlacement()
        {
            var s = Settings;
            if (s.WindowWidth < 200 || s.WindowHeight < 150) return false;
            var wanted = new Rectangle(s.WindowLeft, s.WindowTop, s.WindowWidth, s.WindowHeight);
            // Must OVERLAP a screen's working area, not merely touch its edge. The
            // title bar is the part that has to be reachable.
            var titleBar = new Rectangle(wanted.Left + 40, wanted.Top, Math.Max(1, wanted.Width - 80), 30);
            // The strip is inset 40 px on each side and is 30 px tall. A window whose only overlap
            // is its outer corner therefore doesn't count as reachable.
            var scr = Screen.AllScreens.FirstOrDefault(sc => sc.WorkingArea.IntersectsWith(titleBar));
            if (scr == null) return false;                      // that screen's gone
            var wa = scr.WorkingArea;
            // Shrinks the window to fit the working area, then slides it inside. On a 1920×1040
            // area, a saved 1200×800 window at (-500, 100) lands at (0, 100).
            int w = Math.Min(wanted.Width, wa.Width), h = Math.Min(wanted.Height, wa.Height);
            int x = Math.Max(wa.Left, Math.Min(wanted.Left, wa.Right - w));
            int y = Math.Max(wa.Top,  Math.Min(wanted.Top,  wa.Bottom - h));
            StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(x, y, w, h);
            if (s.WindowMaximized) WindowState = FormWindowState.Maximized;
            return true;
        }
        private void SaveWindowPlacement()
        {
            try
            {
                // While minimized Bounds is the iconised rectangle — restore via RestoreBounds.
                var r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                var s = Settings;
                s.WindowLeft = r.Left; s.WindowTop = r.Top; s.WindowWidth = r.Width; s.WindowHeight = r.Height;
                s.WindowMaximized = WindowState == FormWindowState.Maximized;
                s.Save();
            }
            catch { }
        }
        #region New cue defaults
        /// Fills a new cue from the defaults in Settings, or from the profile the import chose.
        private void ApplyDefaults(CueItem item, bool isHit, AppSettings from = null)
        {
            // from, when given, replaces Settings entirely for this cue.
            var s = from ?? Settings;
            // Quick hits take no defaults unless NewDefaultsForHits is on. Even then, they skip
            // the mode, loop and wait fields that only list cues use.
            if (isHit && !s.NewDefaultsForHits) return;
            if (!isHit)
            {
                item.Mode = s.NewMode;
                // The loop count is clamped to 2–999, so a setting of 1 gives 2.
                item.LoopCount = Math.Max(2, Math.Min(999, s.NewLoopCount));
                item.NormalizeLoop();
                item.PostWaitSec = s.NewPostWaitSec;
                item.GoLockSec = s.NewGoLockSec;
            }
            item.FadeInSec = Math.Max(0.0, s.NewFadeInSec);
            item.FadeOutSec = Math.Max(0.0, s.NewFadeOutSec);
            // Fades can't go negative, and volume is clamped to -60 to +12 dB.
            item.VolumeDb = Math.Max(-60.0, Math.Min(12.0, s.NewVolumeDb));
            item.StopAllOthers = s.NewStopAllOthers;
            item.StopPrevious = s.NewStopPrevious;
            item.StartNext = s.NewStartNext;
            item.DuckOthers = s.NewDuckOthers;
            item.DuckPercent = s.NewDuckPercent;
            item.DuckHits = s.NewDuckHits;
            var t = item.Triggers;
            if (s.NewMidiOn)
            {
                t.MidiEnabled = true;
                t.MidiChannel = Math.Max(0, Math.Min(16, s.NewMidiChannel));
                // Each new cue gets the next note above the highest in use, so a batch import
                // numbers its notes in sequence.
                t.MidiNote = NextFreeMidiNote(s.NewMidiStart);
                t.MidiAction = s.NewMidiAction;
            }
            // DMX triggers are assigned only when the DMX feature is available as well as switched
            // on.
            if (s.NewDmxOn && Features.Dmx)
            {
                t.DmxEnabled = true;
                t.DmxChannel = NextFreeDmxChannel(s.NewDmxStart);
                t.DmxAction = s.NewDmxAction;
            }
        }

        /// Asks which defaults profile an import uses, when that's switched on and profiles
        /// exist. False means the user cancelled; from stays null for the plain defaults.
        private bool PickImportProfile(int fileCount, out AppSettings from)
        {
            from = null;
            var s = Settings;
            // Skips the dialog and returns true for the plain defaults when there are no files,
            // the option is off or no profiles exist.
            if (fileCount <= 0 || !s.AskProfileOnImport || s.DefaultsProfiles == null || s.DefaultsProfiles.Count == 0) return true;
            using (var dlg = new ImportProfileForm(s.DefaultsProfiles, fileCount, _lastImportProfile))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                // Remembers the choice for the next import's dialog.
                _lastImportProfile = dlg.Chosen?.Name ?? "";
                if (dlg.Chosen != null) from = dlg.Chosen.Over(s);
                return true;
            }
        }

        /// Every cue in the list and every quick hit.
        private List<CueItem> AllItems()
        {
            // List cues come first, then quick hits, in the order of their controls.
            return GetRows().Select(r => r.Cue).Concat(hitGrid.Hits.Select(b => b.Item)).ToList();
        }

        private int NextFreeMidiNote(int start)
        {
            var used = AllItems().Where(c => c.Triggers.MidiEnabled).Select(c => c.Triggers.MidiNote).ToList();
            // Starts at start, or one above the highest note used, whichever is larger. With notes
            // 60, 61 and 70 used and a start of 60, this gives 71. The result is clamped to MIDI's
            // 0–127.
            int note = used.Count == 0 ? start : Math.Max(start, used.Max() + 1);
            return Math.Max(0, Math.Min(127, note));
        }

        private int NextFreeDmxChannel(int start)
        {
            var used = AllItems().Where(c => c.Triggers.DmxEnabled).Select(c => c.Triggers.DmxChannel).ToList();
            // Same rule as for MIDI notes, clamped to the 1–512 DMX channel range.
            int channel = used.Count == 0 ? start : Math.Max(start, used.Max() + 1);
            return Math.Max(1, Math.Min(512, channel));
        }
        #endregion
        // Selection

        private void Row_Clicked(CueRow row)
        {
            Keys mods = ModifierKeys;
            // Shift and Ctrl count only for designers, so other users always make a single
            // selection.
            bool shift = (mods & Keys.Shift) == Keys.Shift && Access.IsDesigner;
            bool ctrl = (mods & Keys.Control) == Keys.Control && Access.IsDesigner;
            if (!shift && !ctrl) { _selection.Clear(); _selection.Add(row); _selectionAnchor = row; }
            else if (shift)
            {
                var visible = GetRows();
                // The range runs from the anchor, or from the playhead once the anchor is
                // disposed, to the clicked row. With the anchor at index 2 and a click on 5, rows
                // 2–5 are selected. The anchor itself doesn't move.
                var anchor = _selectionAnchor != null && !((Control)_selectionAnchor).IsDisposed ? _selectionAnchor : _playheadRow;
                if (anchor == null || !visible.Contains(anchor)) anchor = row;
                int i0 = visible.IndexOf(anchor), i1 = visible.IndexOf(row);
                // Ctrl+Shift adds the range to the selection; plain Shift replaces it. Hidden rows
                // inside the range are skipped.
                if (!ctrl) _selection.Clear();                         // same reset as plain clicks
                for (int i = Math.Min(i0, i1); i <= Math.Max(i0, i1); i++)
                    if (((Control)visible[i]).Visible && !_selection.Contains(visible[i])) _selection.Add(visible[i]);
            }
            else
            {
                // Ctrl toggles a single row and makes it the anchor for the next Shift-click.
                if (_selection.Contains(row)) _selection.Remove(row); else _selection.Add(row);
                _selectionAnchor = row;
            }
            UpdateSelectionMarks();
            if (_selection.Count > 1 && Access.IsDesigner)
                FlashStatus(_selection.Count + " cues selected · right-click → Number triggers…");
        }

        private void SelectAllCues()
        {
            var rows = GetRows();
            if (rows.Count == 0) return;
            _selection.Clear();
            // Selects visible rows only. If none are visible, it selects every row.
            _selection.AddRange(rows.Where(r => ((Control)r).Visible));
            if (_selection.Count == 0) _selection.AddRange(rows);
            _selectionAnchor = _selection.FirstOrDefault();
            UpdateSelectionMarks();
            FlashStatus(_selection.Count + " cues selected");
        }

        private void ClearSelection()
        {
            if (_selection.Count == 0) return;
            _selection.Clear();
            UpdateSelectionMarks();
        }

        /// Refresh the numbered badges. Several selected shows 1…n; a single selection
        /// (or none) shows no number.
        private void UpdateSelectionMarks()
        {
            var rows = GetRows();
            // Drops rows that were disposed or removed before numbering.
            _selection.RemoveAll(sr => ((Control)sr).IsDisposed || !rows.Contains(sr));
            foreach (var rw in rows)
            {
                int o = _selection.IndexOf(rw) + 1;
                // The badge shows click order, starting at 1. For a selection of [B, A], B shows 1
                // and A shows 2, and unselected rows get 0. A lone selected row gets -1.
                rw.SelectionOrder = o > 0 && _selection.Count == 1 ? -1 : o;
            }
        }
    }
}
