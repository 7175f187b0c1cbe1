/*
 * Builds the extra cue, playlist and quick-hit context-menu entries, switches the console between
 * DESIGNER and SHOW RUNNER, and moves or flags cues from those menus. Menu handlers resolve their
 * rows through MenuRow and MenuTargets, so a right-click on a selected row acts on the whole
 * selection. Editing paths go through DesignerOnly, then change CueItem data, refresh the rows,
 * call MarkDirty and report through FlashStatus. The access level lives in Settings.UserLevel, and
 * ApplyAccessLevel pushes it onto buttons, rows and drop targets. New items are inserted next to
 * existing cmsCue items (mnuCueSeparator, mnuCueToggleEnabled), so those must already be in the
 * menu.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace VellaVia;

public partial class MainForm
{
    /// <summary>
    /// Each item is inserted at the same index before mnuCueSeparator, so the last one inserted
    /// comes first: separator, Number triggers, Clear selection, then the existing separator.
    /// </summary>
    private void BuildNumberingMenus()
    {
        mnuCueNumber = new ToolStripMenuItem("Number triggers (MIDI / DMX)…");
        // With a selection the dialog opens on the selected-cues scope, otherwise on every cue;
        // page -1 lets OpenNumberTriggers fall back to the grid's current page.
        mnuCueNumber.Click += (_, _) => OpenNumberTriggers(_selection.Count > 0 ? 1 : 0, -1);

        mnuCueClearSelection = new ToolStripMenuItem("Clear selection");
        mnuCueClearSelection.Click += (_, _) => ClearSelection();

        int i = cmsCue.Items.IndexOf(mnuCueSeparator);
        cmsCue.Items.Insert(i, mnuCueClearSelection);
        cmsCue.Items.Insert(i, mnuCueNumber);
        cmsCue.Items.Insert(i, new ToolStripSeparator());
        // Re-evaluated each time the menu opens, so Clear selection shows only for a designer who
        // has something selected.
        cmsCue.Opening += (_, _) => mnuCueClearSelection.Visible = _selection.Count > 0 && Access.IsDesigner;
        flpPlaylist.MouseClick += (_, e) =>
        {
            // This handler is on the playlist panel, not on the rows, so a right click on the
            // panel clears the selection.
            if (e.Button == MouseButtons.Right) ClearSelection();
        };

        cmsPlaylist.Items.Add(new ToolStripSeparator());
        cmsPlaylist.Items.Add("Number triggers (MIDI / DMX)…", null!, (_, _) => OpenNumberTriggers(_selection.Count > 0 ? 1 : 0, -1));

        var mnuPageHits = new ToolStripMenuItem("Number triggers on this page…");
        // This entry opens on the page-hits scope for the page the quick-hit menu was opened on
        // (_menuPage).
        mnuPageHits.Click += (_, _) => OpenNumberTriggers(2, _menuPage);
        cmsHitPage.Items.Add(new ToolStripSeparator());
        cmsHitPage.Items.Add(mnuPageHits);
    }

    /// <summary>
    /// Number triggers from here — wraps <see cref="NumberTriggersForm"/> with the three scopes the
    /// designer can ask for: every cue (any page), the selected cues (cue list), and the quick hits
    /// on one page or on them all. preferred: 0 = every cue, 1 = the selection, 2 = the quick hits.
    /// </summary>
    private void OpenNumberTriggers(int preferred, int page)
    {
        if (!DesignerOnly()) return;
        // An out-of-range page, such as the -1 passed from the cue menus, becomes the grid's
        // current page.
        if (page < 0 || page >= _hitPages.Count) page = hitGrid.CurrentPage;
        UpdateSelectionMarks();
        var scopes = new List<TriggerScope>();
        // initial is the index in scopes of the scope shown first; it stays 0 (every cue) unless
        // the preferred scope is added. For example, with preferred 2 and a selection it becomes
        // 2, and without a selection it becomes 1.
        int initial = 0;

        var allCues = new TriggerScope { Name = "All cues in the list" };
        foreach (var row in GetRows())
        {
            allCues.Items.Add(row.Cue);
            allCues.Labels.Add($"{row.Number}   {row.Cue.DisplayName}");
        }
        scopes.Add(allCues);

        // The selection scope is added only when something is selected, which shifts the index of
        // every later scope by one.
        if (_selection.Count > 0)
        {
            var selected = new TriggerScope { Name = "Selected cues, in the order picked" };
            foreach (var row in _selection)
            {
                selected.Items.Add(row.Cue);
                selected.Labels.Add($"{row.Number}   {row.Cue.DisplayName}");
            }
            if (preferred == 1) initial = scopes.Count;
            scopes.Add(selected);
        }

        // The hits on this page are ordered row by row (GridY), then left to right (GridX).
        var pageHits = hitGrid.Hits.Where(ph => ph.Item.HitPage == page)
            .OrderBy(ph => ph.Item.GridY).ThenBy(ph => ph.Item.GridX).ToList();
        var thisPage = new TriggerScope { Name = "Quick hits on \"" + _hitPages[page] + "\"" };
        foreach (var ph in pageHits)
        {
            thisPage.Items.Add(ph.Item);
            thisPage.Labels.Add("Hit   " + ph.Item.DisplayName);
        }
        if (preferred == 2) initial = scopes.Count;
        scopes.Add(thisPage);

        var allHits = new TriggerScope { Name = "All quick hits (page by page)" };
        foreach (var ph in hitGrid.Hits.OrderBy(h2 => h2.Item.HitPage).ThenBy(h2 => h2.Item.GridY).ThenBy(h2 => h2.Item.GridX))
        {
            allHits.Items.Add(ph.Item);
            // The page index is clamped for the label only; with three pages, a HitPage of 7 shows
            // page 2's name and -1 shows page 0's.
            allHits.Labels.Add("Hit   " + _hitPages[Math.Max(0, Math.Min(_hitPages.Count - 1, ph.Item.HitPage))] + " · " + ph.Item.DisplayName);
        }
        scopes.Add(allHits);

        using var form = new NumberTriggersForm(scopes, initial);
        // Cancelling, or confirming without changing anything, leaves the rows untouched and the
        // show clean.
        if (form.ShowDialog(this) != DialogResult.OK || form.ChangedCount == 0)
            return;

        // The rows and hit buttons are re-read from their cue data so the new trigger numbers
        // show.
        foreach (var row in GetRows()) row.RefreshFromCue();
        foreach (var ph in hitGrid.Hits) UpdateHitButtonText(ph);
        MarkDirty();
        FlashStatus($"Triggers numbered on {form.ChangedCount} cue{(form.ChangedCount == 1 ? "" : "s")} (Ctrl+Z to undo)");
    }

    /// <summary>
    /// Returns true in designer mode; otherwise it shows the lock message and returns false, and
    /// callers stop early.
    /// </summary>
    private bool DesignerOnly()
    {
        if (Access.IsDesigner) return true;
        FlashStatus("SHOW RUNNER — the show is locked. Click SHOW RUNNER (bottom right) to unlock.");
        return false;
    }

    /// <summary>
    /// The saved show name wins; after it comes the file name without its extension, and an empty
    /// string if neither exists.
    /// </summary>
    private string DisplayShowName()
    {
        if (!string.IsNullOrWhiteSpace(_showName)) return _showName;
        return _currentFile != null ? Path.GetFileNameWithoutExtension(_currentFile) : "";
    }

    /// <summary>
    /// Each character invalid in a file name becomes '-', then spaces and trailing dots are
    /// trimmed, and an empty result uses the fallback. For example, "Act 1: Storm." becomes "Act 1-
    /// Storm" on Windows.
    /// </summary>
    private static string SafeFileName(string name, string fallback)
    {
        if (string.IsNullOrWhiteSpace(name)) return fallback;
        char[] bad = Path.GetInvalidFileNameChars();
        string s = new(name.Select(ch => bad.Contains(ch) ? '-' : ch).ToArray());
        s = s.Trim().TrimEnd('.');
        return s.Length == 0 ? fallback : s;
    }

    private void SetUpAccess()
    {
        // The bar is docked at the bottom, with its height scaled from 46 logical units to the
        // current DPI.
        _nameBar = new ShowNameBar { Dock = DockStyle.Bottom, Height = LogicalToDeviceUnits(46) };
        _nameBar.NameClicked += (_, _) => RenameShow();
        _nameBar.LevelClicked += (_, _) => SwitchLevel();
        _nameBar.LockClicked += (_, _) => LockConsole();
        _nameBar.ScriptViewClicked += (_, _) => OpenScriptView();
        Controls.Add(_nameBar);
        // Gives the name bar the transport panel's place in the z-order, which decides how the two
        // bottom-docked controls stack.
        Controls.SetChildIndex(_nameBar, Controls.GetChildIndex(tlpTransport));

        mnuSetNextOnce = new ToolStripMenuItem("Once — it plays on the next GO, then the list carries on from it");
        mnuSetNextOnce.Click += (_, _) => SetNextOnce(MenuRow());
        mnuSetNextPermanent = new ToolStripMenuItem("Permanently — move it (or all the selected cues) to just after the cue that's playing");
        mnuSetNextPermanent.Click += (_, _) => SetNextPermanently(MenuRow());
        mnuCueSetNext = new ToolStripMenuItem("SET AS NEXT CUE")
        {
            Font = new Font(cmsCue.Font, FontStyle.Bold)
        };
        mnuCueSetNext.DropDownItems.Add(mnuSetNextOnce);
        mnuCueSetNext.DropDownItems.Add(mnuSetNextPermanent);
        // Both inserts use index 0, so the SET AS NEXT CUE submenu ends up at the top with the
        // separator under it.
        cmsCue.Items.Insert(0, new ToolStripSeparator());
        cmsCue.Items.Insert(0, mnuCueSetNext);

        // For a show runner the playlist's background menu never opens.
        cmsPlaylist.Opening += (_, e) => { if (!Access.IsDesigner) e.Cancel = true; };

        ApplyAccessLevel();
    }

    private void ApplyAccessLevel()
    {
        bool designer = Access.IsDesigner;

        // Designer-only buttons simply don't appear on the show runner's console.
        foreach (Control c in new Control[] { btnNew, btnSave, btnSaveAs, btnCollect, lblSeparator, btnAddFiles, btnAddEmpty,
                                               lblSeparatorUndo, btnUndo, btnRedo, btnSettings, btnAddHits, btnArrangeHits })
        {
            // The null check skips any control in this list that hasn't been created.
            if (c != null) c.Visible = designer;
        }

        // Locking the console while arranging ends arrange mode and restores the button's normal
        // caption and colours.
        if (!designer && hitGrid.ArrangeMode)
        {
            hitGrid.ArrangeMode = false;
            btnArrangeHits.Text = "Arrange";
            btnArrangeHits.BackColor = Theme.ControlBack;
            btnArrangeHits.ForeColor = Theme.TextBright;
        }

        // Cue rows: only the designer can edit. The show page is no longer a drag target.
        foreach (var row in GetRows()) row.Locked = !designer;
        flpPlaylist.AllowDrop = designer;
        hitGrid.AllowDrop = designer;

        // Open editors are closed on lock so a show runner can't keep editing through them.
        if (!designer) CloseAllEditors();
        UpdateTitle();
    }

    private void SwitchLevel()
    {
        // Designer → Show runner: warn if there are unsaved changes (Yes = save the show first).
        if (Access.IsDesigner)
        {
            if (_dirty)
            {
                // Yes saves first and cancels the lock if the save fails; No locks with the
                // unsaved changes still held in memory.
                var ans = StageMessageBox.Show(this,
                    "Save the show before locking it for the show runner?\r\n\r\nYes = save, then lock\r\nNo = lock without saving (the changes are lost if VellaVia closes before a designer saves)\r\nCancel = stay in DESIGNER",
                    "Lock for SHOW RUNNER", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (ans == DialogResult.Cancel) return;
                if (ans == DialogResult.Yes && !SavePlaylist(false)) return;
            }

            // Without a password the lock is still allowed; Yes only adds a password and recovery
            // code on the way, and cancelling the password dialog cancels the lock.
            if (!Access.HasPassword(Settings))
            {
                var ask = StageMessageBox.Show(this,
                    "There's no designer password yet, so anyone could unlock the show again.\r\n\r\nSet one now? (You can also set or change it in Settings → Access.)",
                    "Lock for SHOW RUNNER", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                if (ask == DialogResult.Cancel) return;
                if (ask == DialogResult.Yes)
                {
                    using var pf = new PasswordForm("Designer password", "Choose the password needed to switch back to DESIGNER.", confirm: true);
                    if (pf.ShowDialog(this) != DialogResult.OK) return;
                    // Only the hash is stored; the settings are saved at once, before EnsureIssued
                    // handles the recovery code.
                    Settings.DesignerPassword = Access.MakeHash(pf.Password);
                    Settings.Save();
                    RecoveryCode.EnsureIssued(this, Settings);
                }
            }

            Settings.UserLevel = UserLevel.ShowRunner;
            // The selection is cleared on lock because the selection-based menu items are
            // designer-only.
            ClearSelection();
        }
        // Show runner → Designer: ask for the password (designer or recovery code — no hint is given).
        else
        {
            // With no password stored, the switch back to DESIGNER needs no prompt.
            if (Access.HasPassword(Settings))
            {
                using var pf = new PasswordForm("Unlock DESIGNER", "Enter the designer password to unlock the show for editing.", recovery: true);
                // The same dialog is shown again after a wrong password, with the problem message.
                // Retry takes the recovery-code route, and any other non-OK result leaves the
                // console locked.
                while (true)
                {
                    var result = pf.ShowDialog(this);
                    if (result == DialogResult.Retry)
                    {
                        if (UnlockDesignerWithRecoveryCode()) break;
                        return;
                    }
                    if (result != DialogResult.OK) return;
                    if (Access.Verify(pf.Password, Settings.DesignerPassword)) break;
                    pf.ShowProblem("That isn't the designer password.");
                }
            }
            Settings.UserLevel = UserLevel.Designer;
        }

        // The settings are saved in both directions so the level persists, and then the controls
        // are updated to match it.
        Settings.Save();
        ApplyAccessLevel();
        FlashStatus(Access.IsDesigner
            ? "DESIGNER — the show is unlocked for editing"
            : "SHOW RUNNER — playback only: GO, PAUSE, STOP, DIM, faders, quick hits, Set as next cue (once)");
        PublishStatus(true);
    }

    /// <summary>Unlock with the recovery code, then offer designer-password reset.</summary>
    private bool UnlockDesignerWithRecoveryCode()
    {
        // A failed or cancelled recovery code returns false, and the caller leaves the console
        // locked.
        if (!RecoveryCode.AskAndUse(this, Settings, "designer password")) return false;

        // The old password is dropped and saved before the offer, so choosing Later leaves the
        // designer with no password set.
        Settings.DesignerPassword = "";
        Settings.Save();
        var next = StageDialog.Ask(this, "Designer password", "Unlocked with the recovery code",
            "The old designer password is gone. Set a new one now? (A new recovery code is made with it; the one just used no longer works.)",
            DialogTone.Info,
            new[] { new DialogChoice("set", "Set a new password", ChoiceStyle.Primary) { IsDefault = true },
            new DialogChoice("later", "Later (Settings → Access)", ChoiceStyle.Cancel) { IsCancel = true } });
        if (next.Key == "set")
        {
            using var pf = new PasswordForm("Designer password", "Choose the new password needed to switch back to DESIGNER.", confirm: true);
            if (pf.ShowDialog(this) == DialogResult.OK)
            {
                Settings.DesignerPassword = Access.MakeHash(pf.Password);
                Settings.Save();
                // A password set here is followed by a new recovery code, since the one just used
                // no longer works.
                RecoveryCode.Issue(this, Settings, replacing: false);
            }
        }
        // Returns true even when no new password was chosen; the unlock itself has already
        // succeeded.
        return true;
    }

    /// <summary>Edit the show's name — the label at the bottom of the shell, the window title, every window's title bar.</summary>
    private void RenameShow()
    {
        if (!DesignerOnly()) return;
        // Null means the dialog was cancelled; a blank or unchanged name is ignored after
        // trimming.
        string? ans = InputDialog.Show("Show name (for example \"HARBOR STAGE - WIZARD OF OZ 2026\"):", "Name the show", DisplayShowName());
        if (ans == null) return;
        ans = ans.Trim();
        if (ans.Length == 0 || ans == _showName) return;
        _showName = ans;
        MarkDirty();
        UpdateTitle();
    }

    /// <summary>SET AS NEXT CUE → Once: the clicked cue plays on the next GO, then the list carries on from it.</summary>
    private void SetNextOnce(CueRow? row)
    {
        // There is no DesignerOnly check, so a show runner can use this. Only the playhead moves,
        // and the list order stays the same.
        if (row == null || row.IsDisposed) return;
        if (row.Cue.Disabled) { FlashStatus($"Cue {row.Number} is disabled, so it can't be the next cue"); return; }
        SetPlayhead(row);
        FlashStatus($"Next cue: {row.Number} · {row.Cue.DisplayName}");
    }

    /// <summary>SET AS NEXT CUE → Permanently: the cue — or every selected cue, kept together and in
    /// order — moves to the spot right after whatever's playing (or after the current next cue).</summary>
    private void SetNextPermanently(CueRow? row)
    {
        if (!DesignerOnly()) return;
        if (row == null || row.IsDisposed) return;
        // The targets may be the whole selection; disabled cues are dropped, and the rest move as
        // one block in list order.
        var block = MenuTargets(row).Where(br => !br.Cue.Disabled).ToList();
        if (block.Count == 0) { FlashStatus($"Cue {row.Number} is disabled, so it can't be the next cue"); return; }

        var rows = GetRows();
        var rest = rows.Where(rr => !block.Contains(rr)).ToList();
        var playing = rest.Where(rr => _engine.GetVoice(rr.Cue) != null).ToList();
        int at;
        // The insert position is counted in rest, the list without the block. For example, with A
        // B C D E, block [D] and B playing, rest is A B C E, at is 2, and the result is A B D C E.
        if (playing.Count > 0) at = rest.IndexOf(playing.Last()) + 1;        // right after the latest cue playing
        else if (_playheadRow != null && rest.Contains(_playheadRow)) at = rest.IndexOf(_playheadRow);
        else
        {
            // Otherwise the block gathers at the position of its first row. For example, with A B
            // C D E and block [C, E], firstIndex is 2, at is 2, and the result is A B C E D.
            int firstIndex = block.Min(br => rows.IndexOf(br));              // first spot that isn't above the block
            at = rest.Count(rr => rows.IndexOf(rr) < firstIndex);
        }
        MoveRowsTo(block, at);
        // The playhead is set after the move and renumbering, on the block's first row.
        SetPlayhead(block[0]);
        MarkDirty();
        FlashStatus(block.Count == 1
            ? $"Cue moved to {block[0].Number} and set as next: {block[0].Cue.DisplayName}"
            : $"{block.Count} cues moved to {block[0].Number}–{block[0].Number + block.Count - 1}; next: {block[0].Cue.DisplayName}");
    }

    /// <summary>Move rows (keeping their own order) to index <paramref name="at"/> among the others, and renumber.</summary>
    private void MoveRowsTo(List<CueRow> block, int at)
    {
        var rest = GetRows().Where(rr => !block.Contains(rr)).ToList();
        // at is clamped into 0..rest.Count, so an out-of-range value puts the block at the start
        // or the end.
        at = Math.Max(0, Math.Min(rest.Count, at));
        var newOrder = rest.Take(at).Concat(block).Concat(rest.Skip(at)).ToList();
        flpPlaylist.SuspendLayout();
        // Only controls whose child index differs are moved, with layout suspended, so one
        // relayout runs at the end, before renumbering.
        for (int i = 0; i < newOrder.Count; i++)
            if (flpPlaylist.Controls.GetChildIndex(newOrder[i]) != i)
                flpPlaylist.Controls.SetChildIndex(newOrder[i], i);
        flpPlaylist.ResumeLayout(true);
        RenumberRows();
    }

    /// <summary>The cue-right-click menu acts on <em>every selected cue</em> when the right-clicked row is part of the selection.</summary>
    private List<CueRow> MenuTargets(CueRow? row)
    {
        UpdateSelectionMarks();
        // The whole selection (a copy, in its stored order) is returned only when the clicked row
        // is one of two or more selected rows; otherwise just the row, and an empty list for null.
        if (row != null && _selection.Count > 1 && _selection.Contains(row)) return _selection.ToList();
        return row != null ? new List<CueRow> { row } : new List<CueRow>();
    }

    /// <summary>One toggle in the "When this cue starts" submenu: checked when ALL the targets have
    /// the flag, click sets it on all of them.</summary>
    private void AddBehaviorItem(ref ToolStripMenuItem item, string caption,
        Func<CueItem, bool> getter, Action<CueItem, bool> setter)
    {
        // The getter is kept in Tag so ShowBehaviorTicks can find these toggles; the created item
        // is also written back through ref into the caller's field.
        var mi = new ToolStripMenuItem(caption) { Tag = getter };
        mi.Click += (_, _) =>
        {
            var targets = MenuTargets(MenuRow());
            if (!DesignerOnly() || targets.Count == 0) return;
            // For example, with 3 targets and 2 already on, value is true and all three are turned
            // on; only all-on turns them off.
            bool value = !targets.All(tc => getter(tc.Cue));        // all on → off; otherwise → on
            foreach (var tc in targets)
            {
                setter(tc.Cue, value);
                tc.RefreshFromCue();
            }
            MarkDirty();
            FlashStatus($"{caption}: {(value ? "on" : "off")} for {targets.Count} cue{(targets.Count == 1 ? "" : "s")}");
        };
        mnuCueBehavior.DropDownItems.Add(mi);
        item = mi;
    }

    /// <summary>Checked = on for all the targets, ☑ (indeterminate) = on for some.</summary>
    private void ShowBehaviorTicks(List<CueRow> targets)
    {
        // Only items tagged with a getter are updated, so the separator and the reset item are
        // skipped. For example, 1 of 3 on gives Indeterminate, and no targets gives Unchecked.
        foreach (ToolStripItem it in mnuCueBehavior.DropDownItems)
            if (it is ToolStripMenuItem mi && mi.Tag is Func<CueItem, bool> getter)
            {
                int on = targets.Count(tc => getter(tc.Cue));
                mi.CheckState = on == 0 ? CheckState.Unchecked : (on == targets.Count ? CheckState.Checked : CheckState.Indeterminate);
            }
    }

    private void BuildMultiCueMenus()
    {
        mnuCueMode = new ToolStripMenuItem("Play mode");
        for (int i = 0; i < CueModeNames.Captions().Length; i++)
        {
            // chosen is declared inside the loop, so each menu handler captures its own mode.
            var chosen = CueModeNames.ModeAt(i);
            mnuCueMode.DropDownItems.Add(CueModeNames.Caption(chosen), null,
                (_, _) => SetModeFor(MenuTargets(MenuRow()), chosen));
        }

        // Per-cue "when this cue starts" behaviour (which other cues it stops / starts).
        mnuCueResetBehavior = new ToolStripMenuItem("Reset all to the defaults")
        {
            ToolTipText = "Stop others, stop previous, start next, ducking, post-wait and GO lock — as set in Settings → Defaults"
        };
        mnuCueResetBehavior.Click += (_, _) => ResetBehaviorFor(MenuTargets(MenuRow()));
        mnuCueBehavior = new ToolStripMenuItem("When this cue starts");
        AddBehaviorItem(ref mnuBehStopAll, "Stop all other cues", c => c.StopAllOthers, (c, v) => c.StopAllOthers = v);
        AddBehaviorItem(ref mnuBehStopPrevious, "Stop the previous cue", c => c.StopPrevious, (c, v) => c.StopPrevious = v);
        AddBehaviorItem(ref mnuBehStartNext, "Start the next cue too", c => c.StartNext, (c, v) => c.StartNext = v);
        mnuCueBehavior.DropDownItems.Add(new ToolStripSeparator());
        mnuCueBehavior.DropDownItems.Add(mnuCueResetBehavior);

        // All four items are inserted at the same index before mnuCueToggleEnabled, so they end in
        // the order Play mode, When this cue starts, ADD TO QUICK-HITS, waveform menu.
        int at = cmsCue.Items.IndexOf(mnuCueToggleEnabled);
        cmsCue.Items.Insert(at, BuildWaveformMenu());
        var mnuToHits = new ToolStripMenuItem("ADD TO QUICK-HITS")
        {
            ToolTipText = "A quick-hit copy of this cue (or of every selected cue) in the next free spot on the current page"
        };
        mnuToHits.Click += (_, _) => AddHitsFromCues(MenuTargets(MenuRow()));
        cmsCue.Opening += (_, _) =>
        {
            var row = MenuRow();
            // Shown only to a designer when at least one target is neither empty nor a YouTube
            // cue.
            mnuToHits.Visible = row != null && Access.IsDesigner && MenuTargets(row).Any(t => !t.Cue.IsEmpty && !t.Cue.IsYouTube);
        };
        cmsCue.Items.Insert(at, mnuToHits);
        cmsCue.Items.Insert(at, mnuCueBehavior);
        cmsCue.Items.Insert(at, mnuCueMode);
    }
}
