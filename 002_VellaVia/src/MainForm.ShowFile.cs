/*
 * Manages the show's editable content: quick-hit pages, turning cues and dropped audio files into
 * quick hits, undoing a cue drag that didn't end in a move, the new/open/save/auto-save/recovery
 * cycle, and capturing undo states. Edits go through MarkDirty, which schedules an undo snapshot
 * and flags unsaved changes in the window title. LoadPlaylist empties the show with ClearShow,
 * rebuilds cues and quick hits from a PlaylistDocument while _loading is set, then clears the
 * dirty flag and resets undo. SavePlaylist and ServiceAutoSave both write a document from
 * BuildDocument after ShowBackups.BeforeSave. ServiceRecovery runs every two seconds, drives
 * auto-save and feeds Recovery snapshots, which OfferRecovery reads back. Each hit stores its page
 * as an index in Item.HitPage, so moving or deleting a page re-points the hits.
 */
using System.Text.Json;
using System.Windows.Forms;

namespace VellaVia;

public partial class MainForm : Form, IStageConsole
{
    // ---------------------------------------------------------------------
    // Quick-hit pages (v0.4.6)
    // ---------------------------------------------------------------------

    private int AddPage()
    {
        // Returns -1 when the user isn't a designer or cancels the name prompt; otherwise it
        // returns the new page's index.
        if (!DesignerOnly()) return -1;
        // The suggested name is one past the current count, so with 2 pages the prompt offers
        // "Page 3".
        string? name = AskPageName("New quick-hit page", $"Page {_hitPages.Count + 1}");
        if (name == null) return -1;

        _hitPages.Add(name);
        // The new page is always appended at the end, and the grid switches to it.
        int index = _hitPages.Count - 1;
        hitGrid.CurrentPage = index;
        RefreshPageTabs();
        MarkDirty();
        return index;
    }

    private void RenamePage(int index)
    {
        if (!DesignerOnly()) return;
        if (index < 0 || index >= _hitPages.Count) return;
        string? name = AskPageName("Rename page", _hitPages[index]);
        // Cancelling or keeping the same name returns here, so MarkDirty only runs on a real
        // rename.
        if (name == null || name == _hitPages[index]) return;
        _hitPages[index] = name;
        RefreshPageTabs();
        MarkDirty();
    }

    private void MovePage(int index, int direction)
    {
        if (!DesignerOnly()) return;
        // The target is index plus direction. For example, index 2 with direction -1 gives 1. Both
        // ends are checked, so moving the first page up or the last page down does nothing.
        int to = index + direction;
        if (index < 0 || to < 0 || index >= _hitPages.Count || to >= _hitPages.Count) return;

        // Swap the page names and re-point every hit's HitPage.
        (_hitPages[index], _hitPages[to]) = (_hitPages[to], _hitPages[index]);
        // Hits point at pages by index, so hits on the two swapped pages trade indices. With index
        // 2 and to 1, hits on page 2 become page 1 and hits on page 1 become page 2. Hits on other
        // pages keep their index.
        foreach (HitButton hit in hitGrid.Hits)
        {
            if (hit.Item.HitPage == index) hit.Item.HitPage = to;
            else if (hit.Item.HitPage == to) hit.Item.HitPage = index;
        }

        // The grid follows the page to its new position.
        hitGrid.CurrentPage = to;
        RefreshPageTabs();
        MarkDirty();
    }

    private void DeletePage(int index)
    {
        if (!DesignerOnly()) return;
        // The last remaining page can never be deleted, and an out-of-range index does nothing.
        if (_hitPages.Count <= 1 || index < 0 || index >= _hitPages.Count) return;

        // The hits to delete are gathered into a list first, so the set is fixed before any of
        // them are removed.
        List<HitButton> onPage = hitGrid.Hits.Where(h => h.Item.HitPage == index).ToList();
        // The confirmation only appears when the page holds hits, and No is the default button. An
        // empty page is deleted without asking.
        if (onPage.Count > 0)
        {
            var ask = StageMessageBox.Show(this,
                $"Delete the page \"{_hitPages[index]}\" and its {onPage.Count} quick hit{(onPage.Count == 1 ? "" : "s")}?",
                "Delete page", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (ask != DialogResult.Yes) return;
        }

        foreach (HitButton hit in onPage) RemoveHit(hit);
        // Hits on later pages move down one index so they still match _hitPages after RemoveAt.
        // Deleting page 1 of pages 0–2 moves page-2 hits to page 1.
        foreach (HitButton hit in hitGrid.Hits)
            if (hit.Item.HitPage > index) hit.Item.HitPage--;

        _hitPages.RemoveAt(index);
        // Shows the page that now sits at the deleted index, or the new last page. Deleting index
        // 2 of 3 pages shows index 1.
        hitGrid.CurrentPage = Math.Min(index, _hitPages.Count - 1);
        RefreshPageTabs();
        MarkDirty();
    }

    // ---------------------------------------------------------------------
    // Adding quick hits to the quick-hit grid
    // ---------------------------------------------------------------------

    // "Add hits" button — opens the file picker.
    private void btnAddHits_Click(object? sender, EventArgs e) => AddHitsDialog();

    // Drag onto the quick-hit grid: accept dragged cues and audio files.
    private void hitGrid_DragOver(object? sender, DragEventArgs e)
    {
        // Only designers can drop anything here; everyone else sees the no-drop effect.
        if (!Access.IsDesigner) { e.Effect = DragDropEffects.None; return; }
        if (e.Data!.GetDataPresent(typeof(CueRow)))
        {
            var row = (CueRow)e.Data.GetData(typeof(CueRow))!;
            // Cue rows dragged from the list are offered as a copy unless the cue is empty or
            // YouTube, the same filter AddHitsFromCues applies.
            e.Effect = row.Cue.IsEmpty || row.Cue.IsYouTube ? DragDropEffects.None : DragDropEffects.Copy;
        }
        else
            e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private void hitGrid_DragDrop(object? sender, DragEventArgs e)
    {
        if (!Access.IsDesigner) return;
        // Repeats the designer check on drop. A dragged cue row takes precedence over a file list
        // if both are present.
        if (e.Data!.GetDataPresent(typeof(CueRow)))
            AddHitFromCue((CueRow)e.Data.GetData(typeof(CueRow))!);
        else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            AddHits(GetAudioFiles(e.Data));
    }

    // Add a copy of one cue as a quick hit on the page showing — copies, so the
    // cue keeps its place in the list.
    private void AddHitFromCue(CueRow row)
    {
        if (!DesignerOnly()) return;
        if (row == null) return;
        AddHitsFromCues(new() { row });
    }

    // Add copies of several cues as quick hits on the page showing, packed in
    // order.
    private void AddHitsFromCues(List<CueRow> rows)
    {
        if (!DesignerOnly()) return;
        // Empty and YouTube cues are dropped from the batch without comment; the status message
        // only appears when nothing usable is left.
        var files = rows.Where(r => !r.Cue.IsEmpty && !r.Cue.IsYouTube).ToList();
        if (files.Count == 0)
        {
            FlashStatus("Only cues with an audio file can be quick hits");
            return;
        }

        // Clamps the current page into the range of _hitPages. With 3 pages, CurrentPage 5 becomes
        // 2 and a negative value becomes 0.
        int page = Math.Max(0, Math.Min(_hitPages.Count - 1, hitGrid.CurrentPage));
        foreach (CueRow r in files) AddOneHitFromCue(r.Cue, page);
        // Lays out the grid once, after all the new hits are in, rather than once per hit.
        hitGrid.LayoutHits();
        MarkDirty();
        FlashStatus(files.Count == 1
            ? $"{files[0].Cue.DisplayName} added to the quick hits"
            : $"{files.Count} cues added to the quick hits");
    }

    // Add a copy of one cue as a quick hit — it plays for the button and keeps
    // its place in the list, no pre-wait, no triggers.
    private void AddOneHitFromCue(CueItem cue, int page)
    {
        // The clone gets a fresh id, 32 hex digits in "N" format, so the hit never shares an id
        // with the cue it came from.
        CueItem copy = cue.Clone();
        copy.CueId = Guid.NewGuid().ToString("N");
        // Every copied hit plays once, has no post-wait or triggers, and takes a 2×2 cell area on
        // the grid.
        copy.Mode = CueMode.PlayOnce;
        copy.PostWaitSec = 0;
        copy.Triggers = new CueTriggers();
        copy.GridW = 2;
        copy.GridH = 2;
        AddHitButton(copy, page);
    }

    // ---------------------------------------------------------------------
    // Drag to reorder (v0.4.8)
    // ---------------------------------------------------------------------

    // Capture the order when a row's drag starts, so a drag that doesn't end in
    // a move can put the rows back as they were.
    private void Row_DragStarting(object? sender, EventArgs e)
    {
        // Keeps the row order and the dirty flag as they were at drag start, so Row_DragFinished
        // can restore both.
        _orderBeforeDrag = GetRows();
        _dirtyBeforeDrag = _dirty;
    }

    private void Row_DragFinished(CueRow row, DragDropEffects result)
    {
        // The saved order is taken and cleared before any early return, so a later drag can't
        // reuse a stale order.
        var before = _orderBeforeDrag;
        _orderBeforeDrag = null;
        HideDropBar();
        // A Move result means the new order stands. Without a captured order there is nothing to
        // restore.
        if (result == DragDropEffects.Move) return;
        if (before == null) return;

        var after = GetRows();
        // Restores only when the row count is unchanged and the order differs. If rows were added
        // or removed meanwhile, old positions can't be reapplied index by index.
        if (before.Count == after.Count && !before.SequenceEqual(after))
        {
            // The drag didn't end in a move: put the rows back in their old order.
            flpPlaylist.SuspendLayout();
            // Puts each surviving row back at its old child index while layout is suspended, then
            // lays the panel out once and renumbers the rows.
            for (int i = 0; i < before.Count; i++)
                if (!before[i].IsDisposed)
                    flpPlaylist.Controls.SetChildIndex(before[i], i);
            flpPlaylist.ResumeLayout(true);
            RenumberRows();
            UpdateListEnd();
            // If the show was clean before the drag, it is made clean again, so the undone reorder
            // leaves no unsaved marker.
            if (!_dirtyBeforeDrag) { _dirty = false; UpdateTitle(); }
        }
    }

    // ---------------------------------------------------------------------
    // Playlist / file handling
    // ---------------------------------------------------------------------

    private void btnNew_Click(object? sender, EventArgs e) => NewPlaylist();

    private void btnOpen_Click(object? sender, EventArgs e) => ShowOpenMenu();

    private void btnSave_Click(object? sender, EventArgs e) => SavePlaylist(false);

    private void btnSaveAs_Click(object? sender, EventArgs e) => SavePlaylist(true);

    private void MarkDirty()
    {
        if (_loading) return;          // nothing done while LoadPlaylist is still loading counts as an edit
        // Non-designers never schedule undo snapshots or mark the show dirty.
        if (!Access.IsDesigner) return;
        // An undo snapshot is scheduled on every edit, even when the show is already dirty; the
        // title only changes on the first edit after a clean state.
        ScheduleUndoSnapshot();
        if (_dirty) return;
        _dirty = true;
        UpdateTitle();
    }

    private void UpdateTitle()
    {
        // Builds a title such as "My Show *  —  edition  —  Licensed to name  —  level". The
        // licensee part only appears for non-Free editions with a non-blank licensee.
        var parts = new List<string>
        {
            (string.IsNullOrEmpty(DisplayShowName()) ? "Untitled show" : DisplayShowName()) + (_dirty ? " *" : "") };
        parts.Add(Licensing.EditionName());
        var info = Licensing.Current;
        if (info != null && Licensing.CurrentEdition != Edition.Free
            && !string.IsNullOrWhiteSpace(info.Licensee))
            parts.Add("Licensed to " + info.Licensee);
        parts.Add(Access.LevelName(Access.Level));
        Text = string.Join("  —  ", parts);
        // The name bar is updated only when it exists.
        if (_nameBar != null)
        {
            _nameBar.ShowName = DisplayShowName();
            _nameBar.Level = Access.Level;
        }
    }

    // Asks to save unsaved changes. Returns false if the user cancels.
    private bool ConfirmDiscard(bool closing = false)
    {
        // A clean show never prompts.
        if (!_dirty) return true;
        // People need to be able to leave the app even when they can't save
        // anything. The changes are gone either way — say so, and let them go.
        if (!Access.IsDesigner)
            return StageMessageBox.Show(this,
                "This show has designer changes that were never saved. They'll be lost.\r\n\r\nCarry on?",
                AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        // The prompt names the file without its extension, or "Untitled" for a show that was never
        // saved.
        string name = _currentFile == null ? "Untitled" : Path.GetFileNameWithoutExtension(_currentFile);
        string prompt = closing
            ? "Close VellaVia?\r\n\r\nSave changes to \"" + name + "\" first?\r\nYes = save and close     No = close without saving     Cancel = keep working"
            : "Save changes to \"" + name + "\"?";
        // When closing, Cancel is the default button, so pressing Enter keeps working; otherwise
        // Yes is the default.
        var r = StageMessageBox.Show(this, prompt, AppTitle,
            MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question,
            closing ? MessageBoxDefaultButton.Button3 : MessageBoxDefaultButton.Button1);
        switch (r)
        {
            // Yes returns the save's own result, so a cancelled or failed save also stops the
            // caller from discarding the show.
            case DialogResult.Yes: return SavePlaylist(false);
            case DialogResult.No:  return true;
            default:               return false;
        }
    }

    private void NewPlaylist()
    {
        // New is designer-only. It asks about unsaved changes before anything is cleared.
        if (!DesignerOnly()) return;
        if (!ConfirmDiscard(false)) return;
        ClearShow();
        // A new show starts the console where we start — not wherever the last
        // one happened to leave the sliders.
        ApplyMasterControls(0, -10);
        // Master and dim go back to 0 and -10, the same two values LoadPlaylist takes from
        // MasterDb and DimDb, and the transition goes to 0.
        ApplyTransition(0);
        // The file, the name and the dirty flag are reset here because ClearShow leaves them
        // alone. Undo is reset last, after the show is empty.
        _currentFile = null;
        _showName = "";
        _dirty = false;
        UpdateTitle();
        ResetUndo();
    }

    private void OpenPlaylist()
    {
        // Unlike New, Open is available at any access level; it still asks about unsaved changes
        // first.
        if (!ConfirmDiscard(false)) return;
        dlgOpenPlaylist.InitialDirectory = ShowsFolder();
        // Clears the file name so the dialog doesn't prefill the last choice.
        dlgOpenPlaylist.FileName = "";
        if (dlgOpenPlaylist.ShowDialog(this) != DialogResult.OK) return;
        LoadPlaylist(dlgOpenPlaylist.FileName);
    }

    private void ClearShow()
    {
        // Empties the show but leaves one "Page 1" on both the quick-hit and the cue page lists,
        // so later code can rely on at least one page of each. _currentFile, _showName and _dirty
        // are left to the callers.
        _pendingFollows.Clear();
        PreparedSources.Clear();
        _scriptFile = "";
        _scriptMasterSet = "Main";
        _scriptHiddenPages.Clear();
        if (_scriptView != null) _scriptView.ScriptChanged();
        // Sounds the engine client keeps going are left alone; the rest of both
        // engines' sounds stop.
        using (_protected?.KeepEngineSounds(_engine, _hitEngine))
        { _engine.StopAll(); _hitEngine.StopAll(); }
        _master.ClearDuckers();
        CloseAllEditors();
        ResetShowTimer();

        flpPlaylist.SuspendLayout();
        // Each cue row is taken off the panel and disposed while layout is suspended.
        foreach (CueRow row in GetRows())
        {
            flpPlaylist.Controls.Remove(row);
            row.Dispose();
        }
        flpPlaylist.ResumeLayout(true);
        UpdateListEnd();

        foreach (HitButton hit in hitGrid.Hits)
        {
            hitGrid.Controls.Remove(hit);
            hit.Dispose();
        }
        _hitPages.Clear();
        _hitPages.Add("Page 1");
        hitGrid.CurrentPage = 0;
        RefreshPageTabs();
        _cuePages.Clear();
        _cuePages.Add(new CuePageData { Name = "Page 1" });
        _cuePage = 0;
        RefreshCuePageTabs();

        // The playhead is cleared because its row is gone.
        SetPlayhead(null);
        flpPlaylist.Invalidate();
    }

    // treatAs — the file the show counts as, and is saved back to
    // quietMissing — skip the "files are missing" dialog
    private bool LoadPlaylist(string fileName, string? treatAs = null,
                              bool quietMissing = false)
    {
        PlaylistDocument doc;
        // A load failure is logged and shown, and false is returned before ClearShow runs, so the
        // current show stays as it was.
        try { doc = PlaylistDocument.Load(fileName); }
        catch (Exception ex)
        {
            Log.Warn("Couldn't open show " + fileName, ex);
            StageMessageBox.Show(this,
                $"Couldn't open \"{Path.GetFileName(fileName)}\":{"\r\n"}{ex.Message}",
                "Open playlist", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // Relative paths resolve against treatAs when it is given. A recovery copy loaded as its
        // original show therefore finds files next to the original.
        string? base_ = treatAs ?? fileName;

        ClearShow();

        // While _loading is set, MarkDirty ignores every change made during the rebuild. The
        // finally block clears it and resumes both layouts even if the rebuild throws.
        _loading = true;
        flpPlaylist.SuspendLayout();
        hitGrid.SuspendLayout();
        try
        {
            ApplyMasterControls(doc.MasterDb, doc.DimDb);
            ApplyTransition(doc.TransitionSec);
            _showName = (doc.ShowName ?? "").Trim();
            _cuePages.Clear();
            // Null cue pages are skipped and blank names become "Page". An empty list gets the
            // default "Page 1".
            _cuePages.AddRange(doc.CuePages.Where(cp=>cp!=null).Select(cp=>new CuePageData { Name = string.IsNullOrWhiteSpace(cp.Name) ? "Page" : cp.Name, Color = cp.Color }));
            if (_cuePages.Count == 0) _cuePages.Add(new CuePageData { Name = "Page 1" });
            _cuePage = 0;
            // Uses the resolved script path, else the stored absolute path, else an empty string.
            _scriptFile = PlaylistDocument.ResolvePath(
                              doc.ScriptFile, doc.ScriptRelativePath, base_) ?? doc.ScriptFile ?? "";
            _scriptMasterSet = ScriptMarks.CleanName(doc.ScriptMasterSet);
            _scriptHiddenPages.Clear();
            if (doc.ScriptHiddenPages != null)
                _scriptHiddenPages.AddRange(doc.ScriptHiddenPages.Where(n => n > 0).Distinct());

            // The cues.
            foreach (CueData sd in doc.Cues)
                AddRow(LoadSound(sd, base_), -1);

            // The quick hits.
            _hitPages.Clear();
            // Blank quick-hit page names are skipped, and at least one page is guaranteed.
            _hitPages.AddRange(doc.QuickHitPages.Where(p => !string.IsNullOrWhiteSpace(p)));
            if (_hitPages.Count == 0) _hitPages.Add("Page 1");
            foreach (QuickHitData hd in doc.QuickHits)
            {
                CueItem cue = LoadSound(hd, base_);
                // The saved page is clamped into range. HitPage 4 with 2 pages becomes 1.
                int page = Math.Max(0, Math.Min(_hitPages.Count - 1, cue.HitPage));
                // A hit fits when it was saved with a width, its page didn't need clamping, and
                // its saved rectangle (at least 1×1) is free on the grid. AddHitButton then gets
                // -1; otherwise it gets the clamped page.
                bool fits = hd.GridW > 0
                            && page == cue.HitPage
                            && hitGrid.IsFree(cue, new Rectangle(cue.GridX, cue.GridY,
                                 Math.Max(1, cue.GridW), Math.Max(1, cue.GridH)));
                AddHitButton(cue, fits ? -1 : page);
            }
        }
        finally
        {
            flpPlaylist.ResumeLayout(true);
            hitGrid.ResumeLayout(true);
            _loading = false;
        }

        // Rows are numbered and sized only after layout resumes. The first quick-hit page is
        // shown.
        RenumberRows();
        SizeRows();
        RefreshCuePageTabs();
        hitGrid.CurrentPage = 0;
        RefreshPageTabs();

        // The playhead goes to the first cue, or to none in an empty show.
        SetPlayhead(GetRows().FirstOrDefault());

        // The show's file is treatAs when given; otherwise it is fileName unless that file is
        // inside Recovery.Folder (case-insensitive), so a recovery copy is never used as the save
        // target.
        _currentFile = treatAs;
        if (treatAs == null
            && !fileName.StartsWith(Recovery.Folder, StringComparison.OrdinalIgnoreCase))
            _currentFile = fileName;
        if (_currentFile != null) RememberLastPlaylist(_currentFile);

        Log.Info("Show opened: " + fileName + (treatAs == null ? "" : " (as " + treatAs + ")"));

        // A fresh load is clean with an empty undo history. OfferRecovery sets the dirty flag
        // again afterwards when the loaded show held unsaved changes.
        _dirty = false;
        UpdateTitle();
        ResetUndo();

        int missing = MissingCount();
        if (missing > 0 && !quietMissing)
        {
            // Scrolls the list to the first missing cue row before the message. Missing quick hits
            // are counted but not scrolled to.
            CueRow? first = GetRows().FirstOrDefault(r => r.Cue.IsMissing);
            if (first != null) flpPlaylist.ScrollControlIntoView(first);
            StageMessageBox.Show(this,
                $"{missing} sound file{(missing == 1 ? " is" : "s are")} missing." +
                "\r\n\r\nThey're highlighted in red. Click RELINK on a cue " +
                "(or click a red quick hit) to find the file — any other missing files " +
                "in the same folder are relinked automatically.",
                "Missing files", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        ReportChangedFiles(quietMissing);
        // The missing-script warning only appears with the Ultimate feature, and not in quiet
        // mode.
        if (ScriptMissing && !quietMissing && Features.Ultimate)
        {
            Log.Warn($"The show's script is missing: {_scriptFile}");
            StageMessageBox.Show(this,
                "The show's script isn't where it was:\r\n" + _scriptFile +
                "\r\n\r\nOpen Script View (F12) and click \"Find the script file…\" (or 📄 Script ▾ → " +
                "Find the missing script). Its notes come with it if they were moved together.",
                "Script missing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        return true;
    }

    // Build a cue from a saved one — by file when it has one and the file is there,
    // otherwise as a named gap.
    private static CueItem LoadSound(SoundData data, string? playlistPath)
    {
        CueItem? item = null;
        // Three outcomes: a saved cue without a file becomes an empty cue; a resolvable file that
        // opens becomes a normal cue; otherwise the cue becomes a missing placeholder that keeps
        // the name and both paths for relinking.
        if (!data.HasFile)
            item = CueItem.CreateEmpty("Empty cue");
        else
        {
            string? resolved = PlaylistDocument.ResolvePath(data.FilePath, data.RelativePath, playlistPath);
            if (resolved != null)
                try { item = new CueItem(resolved); } catch { item = null; }
            item ??= CueItem.CreateMissing(data.Name, data.FilePath, data.RelativePath);
        }
        // The saved settings are applied on top of whichever of the three cues was built.
        data.ApplyTo(item);
        return item;
    }

    private bool SavePlaylist(bool saveAs)
    {
        // Non-designers get false, which ConfirmDiscard also treats as a save that didn't happen.
        if (!DesignerOnly()) return false;

        string? dest = _currentFile;
        // The dialog appears for Save As or a never-saved show. It suggests a file name made from
        // the show name, falling back to "Untitled", or the current file name, and opens in the
        // current file's folder if it exists, else ShowsFolder.
        if (saveAs || dest == null)
        {
            dlgSavePlaylist.FileName = _currentFile == null
                ? SafeFileName(DisplayShowName(), "Untitled")
                : Path.GetFileName(_currentFile);
            string? folder = _currentFile == null ? null : Path.GetDirectoryName(_currentFile);
            dlgSavePlaylist.InitialDirectory =
                folder != null && Directory.Exists(folder) ? folder : ShowsFolder();
            if (dlgSavePlaylist.ShowDialog(this) != DialogResult.OK) return false;
            dest = dlgSavePlaylist.FileName;
        }

        // The document is built against the destination, so relative paths are relative to where
        // the file is written.
        PlaylistDocument doc = BuildDocument(dest);
        try
        {
            // The backup runs before the write. If either throws, the error is shown and the
            // current file and dirty flag are left unchanged.
            ShowBackups.BeforeSave(dest, Settings.BackupCopies);
            doc.Save(dest);
        }
        catch (Exception ex)
        {
            StageMessageBox.Show(this,
                $"Couldn't save \"{Path.GetFileName(dest)}\":{"\r\n"}{ex.Message}",
                "Save playlist", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        _currentFile = dest;
        RememberLastPlaylist(dest);
        _dirty = false;
        UpdateTitle();
        // Clearing _nextAutosave lets the next recovery tick take a snapshot as soon as the show
        // is dirty again.
        _nextAutosave = DateTime.MinValue;
        Log.Info("Show saved: " + dest);
        return true;
    }

    // Snapshot the current show as a PlaylistDocument. target tells us which
    // folder to write paths relative to.
    private PlaylistDocument BuildDocument(string target)
    {
        var doc = new PlaylistDocument
            { ShowName = _showName, MasterDb = _master.MasterDb, DimDb = _master.DimDb, TransitionSec = _transitionSec };
        foreach (CueRow row in GetRows()) doc.Cues.Add(CueData.From(row.Cue, target));
        doc.QuickHitPages.AddRange(_hitPages);
        // Cue pages are only written when they differ from a single "Page 1" with colour 0. A
        // default show saves an empty list, which LoadPlaylist turns back into "Page 1".
        if (_cuePages.Count > 1 || _cuePages[0].Color != 0 || _cuePages[0].Name != "Page 1")
            doc.CuePages.AddRange(
                _cuePages.Select(cp => new CuePageData
                    { Name = cp.Name, Color = cp.Color }));
        foreach (HitButton hit in GetHitButtons()) doc.QuickHits.Add(QuickHitData.From(hit.Item, target));
        if (!string.IsNullOrWhiteSpace(_scriptFile))
        {
            doc.ScriptFile = _scriptFile;
            try
            {
                // The script path is stored relative to the target's folder. If anything in this
                // block throws, ScriptFile is still written but the relative path, master set or
                // hidden pages may be left out.
                doc.ScriptRelativePath = Path.GetRelativePath(
                    Path.GetDirectoryName(Path.GetFullPath(target))!, _scriptFile);
                doc.ScriptMasterSet = _scriptMasterSet;
                if (_scriptHiddenPages.Count > 0)
                    doc.ScriptHiddenPages = _scriptHiddenPages.OrderBy(n=>n).ToList();
            }
            catch { }
        }
        return doc;
    }

    // Save the show on a timer while it's open and the designer has left
    // unsaved changes — so a crash loses seconds, not the build-up.
    private void ServiceAutoSave(DateTime now)
    {
        // DateTime.MaxValue in _autoSaveDue means no countdown is running. Any failed condition
        // disarms it, and the next qualifying call starts a fresh interval.
        int minutes = Settings.AutoSaveMinutes;
        if (!_dirty || minutes <= 0 || _currentFile == null || !Access.IsDesigner)
        { _autoSaveDue = DateTime.MaxValue; return; }
        // With 5 minutes set, a show found dirty at 10:00 gets a due time of 10:05 and saves on
        // the first call at or after then.
        if (_autoSaveDue == DateTime.MaxValue) _autoSaveDue = now.AddMinutes(minutes);
        if (now < _autoSaveDue) return;
        // The next due time is set before the attempt, so a failed save is retried one interval
        // later.
        _autoSaveDue = now.AddMinutes(minutes);

        string target = _currentFile!;
        try
        {
            PlaylistDocument doc = BuildDocument(target);
            ShowBackups.BeforeSave(target, Settings.BackupCopies);
            // Writes over the show's own file, after a backup. On success the show is clean,
            // exactly as after a manual save.
            doc.Save(target);
            _dirty = false;
            UpdateTitle();
            _nextAutosave = DateTime.MinValue;
            _autoSaveDue = DateTime.MaxValue;
            Log.Info("Show auto-saved: " + target);
            FlashStatus($"Auto-saved {Path.GetFileName(target)} at {now:t}");
        }
        catch (Exception ex)
        {
            Log.Warn("Auto-save failed: " + target, ex);
            FlashStatus("Auto-save failed: " + ex.Message);   // retried next interval
        }
    }

    // Keep the recovery note up to date: checked every couple of seconds, with
    // a full show snapshot at most every 20s while it's dirty.
    private void ServiceRecovery()
    {
        // Runs at most once every two seconds. Auto-save goes first, so a successful auto-save
        // makes the show clean before the recovery note is written.
        DateTime now = DateTime.Now;
        if (now < _nextRecoveryNote) return;
        _nextRecoveryNote = now.AddSeconds(2);
        ServiceAutoSave(now);

        try
        {
            PlaylistDocument? snapshot = null;
            // A dirty show gets a fresh snapshot at most every 20 seconds. An untitled show builds
            // its paths against recovery.vellavia inside the recovery folder.
            if (_dirty && now >= _nextAutosave)
            {
                _nextAutosave = now.AddSeconds(20);
                snapshot = BuildDocument(_currentFile ?? Path.Combine(Recovery.Folder, "recovery.vellavia"));
            }
            else if (_dirty) return;   // dirty but not due — keep the note's own last snapshot, don't contradict it

            // Reaching here means either a new snapshot or a clean show, which passes a null
            // snapshot. The playhead is sent as its row index, or -1 when there is none.
            var rows = GetRows();
            Recovery.Update(_currentFile, _showName,
                _playheadRow == null ? -1 : rows.IndexOf(_playheadRow), snapshot);
        }
        catch (Exception ex) { Log.Warn("Recovery note failed.", ex); }
    }

    private void OfferRecovery(RecoveryInfo info)
    {
        // The name shown falls back from the saved show name, to the original file's name, to "an
        // untitled show".
        string show = !string.IsNullOrEmpty(info.ShowName) ? info.ShowName
                    : !string.IsNullOrEmpty(info.OriginalFile) ? Path.GetFileNameWithoutExtension(info.OriginalFile)
                    : "an untitled show";
        bool reopenable = !string.IsNullOrEmpty(info.OriginalFile) && File.Exists(info.OriginalFile);
        // The playhead index is 0-based, so a saved 4 reads "with cue 5 next".
        string next = info.PlayheadIndex >= 0 ? $" with cue {info.PlayheadIndex + 1} next" : "";

        if (info.HasUnsavedChanges)
        {
            var ask = StageMessageBox.Show(this,
                $"{AppTitle} closed unexpectedly ({info.SavedAt:t}) while \"{show}\" had unsaved changes." +
                "\r\n\r\nYes = bring back the unsaved changes\r\n" +
                (reopenable ? "No = open the show as it was last saved" : "No = start with an empty show") +
                "\r\nCancel = do nothing now",
                "VellaVia — recovery", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            switch (ask)
            {
                case DialogResult.Yes:
                    // Loads the recovery copy as the original file, so Save writes back to the
                    // original. The dirty flag is set again afterwards because LoadPlaylist clears
                    // it.
                    if (LoadPlaylist(Recovery.ShowFile, treatAs: !string.IsNullOrEmpty(info.OriginalFile) ? info.OriginalFile : null))
                    {
                        _dirty = true;     // the restored show holds unsaved changes
                        UpdateTitle();
                        RestorePlayhead(info.PlayheadIndex);
                        Log.Info("Unsaved changes recovered.");
                    }
                    break;
                case DialogResult.No:
                    // Without a reopenable file, No loads nothing and the current show stays.
                    if (reopenable) { LoadPlaylist(info.OriginalFile!); RestorePlayhead(info.PlayheadIndex); }
                    break;
                // Cancel returns before Discard, so the recovery note stays for the next start.
                default: return;   // Cancel — leave the note for next time
            }
        }
        else if (reopenable)
        {
            // A show that was clean when the app stopped only gets a prompt if its file still
            // exists. The file isn't reloaded when it is already open (case-insensitive compare).
            var ask = StageMessageBox.Show(this,
                $"{AppTitle} closed unexpectedly ({info.SavedAt:t})." +
                "\r\n\r\n" + $"Reopen \"{show}\"{next}?",
                "VellaVia — recovery", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (ask == DialogResult.Yes)
            {
                if (_currentFile == null || !string.Equals(_currentFile, info.OriginalFile, StringComparison.OrdinalIgnoreCase))
                    LoadPlaylist(info.OriginalFile!);
                RestorePlayhead(info.PlayheadIndex);
            }
        }

        // Every path except Cancel ends here, including the case where nothing was offered.
        Recovery.Discard();
    }

    private void RestorePlayhead(int index)
    {
        var rows = GetRows();
        // A saved index beyond the current rows, such as 7 with 5 cues, is ignored.
        if (index < 0 || index >= rows.Count) return;
        SetPlayhead(rows[index]);
        flpPlaylist.ScrollControlIntoView(rows[index]);
    }

    // A failure out in the timer or a click handler has already been logged;
    // say so, once, where the operator will see it.
    public void ReportUnexpectedError(Exception ex)
    {
        if (IsDisposed) return;
        // At most one report every 5 seconds; errors in between are dropped, not queued.
        if (DateTime.Now < _lastErrorShown.AddSeconds(5)) return;   // one per spell
        _lastErrorShown = DateTime.Now;
        // Shown for 15 seconds in the status line's YouTube message slot.
        _ytMessage = "⚠ An internal error was caught and logged (" + ex.GetType().Name + ": " + ex.Message + "). The show carries on.";
        _ytMessageUntil = DateTime.Now.AddSeconds(15);
        UpdateStatusLine();
    }

    private void ShowSkipped(List<string> failed)
    {
        // Nothing is shown for an empty list; otherwise each failed path gets its own line.
        if (failed.Count == 0) return;
        StageMessageBox.Show(this,
            "These files couldn't be opened:\r\n\r\n" + string.Join("\r\n", failed),
            "Some files skipped", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private System.Windows.Forms.Timer _undoTimer
    {
        get { return __undoTimer; }
        // Moves the Tick handler from the old timer to the new one, so only the current timer is
        // subscribed. Null is accepted on either side.
        set
        {
            if (__undoTimer != null)
                __undoTimer.Tick -= new System.EventHandler(this._undoTimer_Tick);
            __undoTimer = value;
            if (__undoTimer != null)
                __undoTimer.Tick += new System.EventHandler(this._undoTimer_Tick);
        }
    }

    // ---------------------------------------------------------------------
    // Undo / redo (v0.7.31)
    // ---------------------------------------------------------------------

    // The whole editable state: the cues, the quick hits and both page lists,
    // with a copy of each cue as it stands now and a key to compare states by.
    private UndoState CaptureState()
    {
        // Cues and Hits hold the live cue objects in order. Copies maps each of them to a Clone
        // taken now, so later edits to the live cues don't change what was captured.
        var state = new UndoState
        {
            Cues = GetRows().Select(r => r.Cue).ToList(),
            Hits = hitGrid.Hits.Select(b => b.Item).ToList(),
            Pages = new List<string>(_hitPages),
            CuePages = _cuePages.Select(cp => new CuePageData { Name = cp.Name, Color = cp.Color }).ToList(),
            Copies = new Dictionary<CueItem, CueItem>(),
        };
        // A cue found in both lists is cloned once more and simply replaces the earlier entry.
        foreach (CueItem cue in state.Cues.Concat(state.Hits)) state.Copies[cue] = cue.Clone();

        // Two states are "the same" only if they serialise the same — which covers
        // trims, gain, loop and so on without writing them all out by hand.
        string dummy = Path.Combine(Path.GetTempPath(), "vellavia-undo.vellavia");
        var sb = new System.Text.StringBuilder();
        foreach (CueItem cue in state.Cues)
            sb.Append(JsonSerializer.Serialize(CueData.From(cue, dummy))).Append('\n');
        // Section markers keep cues, hits and pages apart in the key, so moving content between
        // sections changes the key. Cue pages add up as "name#colour".
        sb.Append("|hits|");
        foreach (CueItem hit in state.Hits)
            sb.Append(JsonSerializer.Serialize(QuickHitData.From(hit, dummy))).Append('\n');
        sb.Append("|pages|").Append(string.Join("\n", state.Pages));
        sb.Append("|cuepages|").Append(string.Join("\n",
            state.CuePages.Select(cp => cp.Name + "#" + cp.Color)));
        state.Key = sb.ToString();

        return state;
    }

    // Everything undo and redo move between.
    internal class UndoState
    {
        /// <summary>
        /// Cues and Hits are the live objects in list and grid order; Pages and CuePages are copies
        /// of the page lists.
        /// </summary>
        public List<CueItem> Cues = new();
        public List<CueItem> Hits = new();
        public List<string> Pages = new();
        public List<CuePageData> CuePages = new();

        // A copy of each cue as it was when the state was taken, keyed by the cue.
        public Dictionary<CueItem, CueItem> Copies = new();

        // Stands for everything that serialises to the same show, for comparing.
        public string Key = "";
    }
}
