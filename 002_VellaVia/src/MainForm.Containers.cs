/*
 * Manages container cues: grouping chosen cues under a new container, moving cues into or out of
 * one, and ungrouping, each by rebuilding the row order and then renumbering, resizing and marking
 * the show dirty. It also builds the Cue Organization context menu that drives these actions,
 * exports and imports cues as exchange files, and sets each cue's volume so its loudest peak meets
 * a target, keeping one undo set in _peakUndo. Update checks end in InstallAndExit, which stores
 * the installer path in _pendingInstaller before closing. The FormClosed handler registered by
 * SetUpUpdates starts that installer, so SetUpUpdates must have run for it to launch.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace VellaVia;

public partial class MainForm : Form, IStageConsole
{
    /// <summary>Ultimate cue organization: put the chosen cues (containers left out) into a new container,
    /// placed where the first of them was.</summary>
    void GroupIntoContainer(List<CueRow> targets)
    {
        if (!UltimateOnly("Container cues"))
            return;
        // Snapshot taken before NewContainer adds its row, so the IndexOf calls below compare the
        // cues' original positions.
        var rows = GetRows();
        // Sorted into playlist order, so members[0] is the topmost chosen cue and gives the
        // container its place and page.
        var members = targets.Where(r => !r.Cue.IsContainer).OrderBy(r => rows.IndexOf(r)).ToList();
        if (members.Count == 0) { FlashStatus("Containers can't go inside containers"); return; }
        var name = StageDialog.AskText(this, "Group into a container", "Container name", "Group");
        // Null means the name dialog was cancelled; nothing has been created or changed yet.
        if (name == null) return;
        var container = NewContainer(members[0], name);
        container.Cue.CuePage = members[0].Cue.CuePage;
        // Order: the children, where the first member used to be; members move under the container.
        var others = GetRows().Where(r => r != container && !members.Contains(r)).ToList();
        // Find where the group goes: the first remaining top-level row that sat below the topmost member.
        // For example, with rows A B C D and members B and D, others is A C, at is 1, and the new
        // order is A, container, B, D, C.
        int at = others.FindIndex(r => rows.IndexOf(r) > rows.IndexOf(members[0]) && !r.Cue.Nested);
        // Skipping nested rows keeps the group from landing among another container's children;
        // with no top-level row below the topmost member, the group goes at the end.
        if (at < 0) at = others.Count;
        var order = others.Take(at).Concat(new[] { container }).Concat(members).Concat(others.Skip(at)).ToList();
        // Members take the container's page so they are shown together with it.
        foreach (var r in members) { r.Cue.Nested = true; r.Cue.CuePage = container.Cue.CuePage; }
        ApplyOrder(order);
        // Numbers and sizes are refreshed only after the final order is applied.
        RenumberRows();
        SizeRows();
        ClearSelection();
        MarkDirty();
        FlashStatus($"{members.Count} cue{(members.Count == 1 ? "" : "s")} put into \"{name}\"");
    }

    void RemoveFromContainer(List<CueRow> targets)          // take cues out; one from the middle moves to just after its old group
    {
        if (!UltimateOnly("Container cues")) return;
        // Only nested targets count; if none are nested, nothing changes and nothing is marked
        // dirty.
        List<CueRow> inside = targets.Where(r => r.Cue.Nested).ToList();
        if (inside.Count == 0) return;
        foreach (var r in inside)
        {
            var c = ContainerOf(r);
            // With no container found, the cue is skipped and stays nested.
            if (c == null) continue;
            // Children are read before Nested is cleared, so r is still among them and the last
            // child can be compared with it.
            var kids = ChildrenOf(c);
            var lastOfContainer = kids[kids.Count - 1];
            r.Cue.Nested = false;
            // If r was the last child, clearing Nested is enough: it already sits right after the
            // group and simply becomes top-level there.
            if (lastOfContainer != r)                  // it was in the middle: it now follows its old group
            {
                // The order is rebuilt from the current rows on each pass, so moves made for
                // earlier targets are kept. For example, container K with children a b c, taking
                // out a: without a the order is K b c, at is after c, and the result is K b c a.
                var order = GetRows().Where(x => x != r).ToList();
                int at = order.IndexOf(lastOfContainer) + 1;
                ApplyOrder(order.Take(at).Concat(new[] { r }).Concat(order.Skip(at)).ToList());
            }
        }
        // Renumbering and sizing run once, after all targets are handled.
        RenumberRows();
        SizeRows();
        MarkDirty();
    }

    void Ungroup(CueRow container)              // just the container's own cue — its children stay where they are
    {
        if (container == null || !container.Cue.IsContainer || !UltimateOnly("Container cues")) return;
        // Children are un-nested before the container's row goes, so they stay in place as
        // top-level cues.
        foreach (var k in ChildrenOf(container))
            k.Cue.Nested = false;
        RemoveRowNoRenumber(container);
        RenumberRows();
        SizeRows();
        // The playhead stays where it was unless its row has been disposed; then it moves to the
        // first row, or to null on an empty list.
        SetPlayhead(_playheadRow != null && !_playheadRow.IsDisposed ? _playheadRow : GetRows().FirstOrDefault());
        MarkDirty();
    }

    void EditContainer(CueRow row)          // the container's own Edit: name, notes and timecode output
    {
        if (!DesignerOnly())
            return;
        using var f = new ContainerEditForm(row.Cue);
        // The cue is changed only when the dialog ends with OK.
        if (f.ShowDialog(this) != DialogResult.OK)
            return;
        row.Cue.DisplayName = f.CueName;
        row.Cue.Notes = f.CueNotes;
        row.Cue.TcOutOn = f.TcRunOn;
        row.Cue.TcOutStart = f.TcRunStart;
        row.Cue.TcOutEnd = f.TcRunEnd;
        // Redraws the row from the updated cue.
        row.RefreshFromCue();
        MarkDirty();
    }

    /// <summary>A timer tick: the container card shows what's playing inside it.</summary>
    void UpdateContainerRows()
    {
        foreach (var r in GetRows())
        {
            if (!r.Cue.IsContainer)
                continue;
            CueRow? playing = null;
            Voice? voice = null;
            // The loop has no break, so when several children play at once, the last one in list
            // order is shown.
            foreach (var k in ChildrenOf(r))
            {
                var v = _engine.GetVoice(k.Cue);
                if (v != null)
                {
                    playing = k;
                    voice = v;
                }
            }
            if (voice == null)
                r.SetPlayState(false, false, 0, "");
            else
            {
                var total = voice.Length.TotalSeconds;
                // Fraction of the voice played, 0 to 1; a zero length gives 0 instead of dividing
                // by zero. For example, a 120 s voice 30 s in gives 0.25 and shows 90 s remaining.
                var prog = total > 0 ? voice.Elapsed.TotalSeconds / total : 0;
                r.SetPlayState(true, voice.IsPaused, prog,
                    $"{playing!.Number}  -{Theme.FormatTime(voice.Length - voice.Elapsed)}");
            }
        }
    }

    void BuildUltimateMenus()
    {
        var mark = Features.Ultimate ? "" : "  (Ultimate)";
        mnuMoveToPage = new System.Windows.Forms.ToolStripMenuItem("Move to page");
        mnuCopyToPage = new System.Windows.Forms.ToolStripMenuItem("Copy to page");
        // A placeholder item makes these show as submenus, so DropDownOpening fires and the real
        // page entries are filled in then.
        mnuMoveToPage.DropDownItems.Add("(pages)");
        mnuCopyToPage.DropDownItems.Add("(pages)");
        mnuMoveToPage.DropDownOpening += (_, _) => FillPageMenu(mnuMoveToPage, false);
        mnuCopyToPage.DropDownOpening += (_, _) => FillPageMenu(mnuCopyToPage, true);
        mnuGroup = new System.Windows.Forms.ToolStripMenuItem("Put into a container");
        mnuGroup.DropDownItems.Add("(containers)");
        mnuGroup.DropDownOpening += (_, _) => FillContainerMenu();
        mnuUnnest = new System.Windows.Forms.ToolStripMenuItem("Take out of the container");
        mnuUnnest.Click += (_, _) => RemoveFromContainer(MenuTargets(MenuRow()));
        mnuUngroup = new System.Windows.Forms.ToolStripMenuItem("Ungroup (remove the container, keep its cues)");
        // Ungroup also returns on a null row.
        mnuUngroup.Click += (_, _) => Ungroup(MenuRow()!);
        mnuExportCues = new System.Windows.Forms.ToolStripMenuItem("Export cues…");
        mnuExportCues.ToolTipText = "Save this cue (or every selected cue) with all its settings, to import into another show";
        mnuExportCues.Click += (_, _) => ExportCues(MenuTargets(MenuRow()));
        // The enabled state and text set here are recomputed each time the menu opens, so a
        // licence change shows up without rebuilding the menu.
        var ultimateMenu = new System.Windows.Forms.ToolStripMenuItem("Cue Organization" + mark)
        {
            Enabled = Features.Ultimate
        };
        ultimateMenu.DropDownItems.AddRange(new ToolStripItem[]
        {
            mnuMoveToPage, mnuCopyToPage, new ToolStripSeparator(), mnuGroup, mnuUnnest, mnuUngroup,
            new ToolStripSeparator(), mnuExportCues
        });
        // IndexOf gives -1 when the entry is absent; Math.Max then inserts the menu at the top.
        int cueAt = cmsCue.Items.IndexOf(mnuCueToggleEnabled);
        cmsCue.Items.Insert(Math.Max(0, cueAt), ultimateMenu);       // just above the enable/disable entry
        cmsCue.Opening += (_, e) => {
            var r = MenuRow();
            // The whole menu is hidden unless a cue was right-clicked and the user is a designer.
            ultimateMenu.Visible = r != null && Access.IsDesigner;  // it's designer work
            ultimateMenu.Enabled = Features.Ultimate;
            ultimateMenu.Text = "Cue Organization" + (Features.Ultimate ? "" : "  (Ultimate)");
            if (r == null) return;
            var targets = MenuTargets(r);
            // Grouping needs at least one non-container target; taking out is offered only if some
            // target is nested; ungrouping only on a container.
            mnuGroup.Enabled = targets.Any(t => !t.Cue.IsContainer);
            mnuUnnest.Visible = targets.Any(t => t.Cue.Nested);
            mnuUngroup.Visible = r.Cue.IsContainer;
        };
        // The playlist's empty-area menu gets an Ultimate entry, selections or not.
        cmsPlaylist.Items.Insert(2, new System.Windows.Forms.ToolStripMenuItem("Add container cue" + mark, null, (_, _) => AddEmptyContainer()));
    }

    void FillContainerMenu()
    {
        // Rebuilt each time the submenu opens, so it lists the containers as they are now.
        mnuGroup.DropDownItems.Clear();
        var targets = MenuTargets(MenuRow());
        var containers = GetRows().Where(r => r.Cue.IsContainer).ToList();
        foreach (var c in containers)
        {
            var target = c;
            // The page name is added only when pages are shown and the container's page index lies
            // within the page list.
            var where = CuePagesShown && c.Cue.CuePage >= 0 && c.Cue.CuePage < _cuePages.Count ? "   (" + _cuePages[c.Cue.CuePage].Name + ")" : "";
            var item = new System.Windows.Forms.ToolStripMenuItem($"{c.Number}   {c.Cue.DisplayName}{where}", null,
                (_, _) => MoveIntoContainer(MenuTargets(MenuRow()), target));
            // Disabled when every target is a container or already inside this container, since
            // nothing would move. For example, one cue already in K disables K's entry.
            item.Enabled = !targets.All(t => t.Cue.IsContainer || ContainerOf(t) == target);
            mnuGroup.DropDownItems.Add(item);
        }
        if (containers.Count > 0)
            mnuGroup.DropDownItems.Add(new ToolStripSeparator());
        // The New container entry always comes last, in bold, after a separator if any containers
        // are listed.
        mnuGroup.DropDownItems.Add(new System.Windows.Forms.ToolStripMenuItem("New container…", null, (_, _) => GroupIntoContainer(MenuTargets(MenuRow())))
        {
            Font = new Font(mnuGroup.Font, FontStyle.Bold)
        });
    }

    void MoveIntoContainer(List<CueRow> targets, CueRow? container)      // append in playlist order, right under the container's last cue
    {
        if (!UltimateOnly("Container cues")) return;
        if (container == null || container.IsDisposed || !container.Cue.IsContainer) return;
        var rows = GetRows();
        // Containers and cues already in this container are dropped; cues from another container
        // are kept and moved here.
        var members = targets.Where(r => !r.Cue.IsContainer && ContainerOf(r) != container)
            .OrderBy(r => rows.IndexOf(r)).ToList();
        if (members.Count == 0) { FlashStatus("Containers can't go inside containers"); return; }
        var kids = ChildrenOf(container);
        // An empty container takes the members right after its own row.
        var last = kids.Count > 0 ? kids[kids.Count - 1] : container;
        foreach (var r in members)
        {
            r.Cue.Nested = true;
            r.Cue.CuePage = container.Cue.CuePage;
        }
        // The anchor stays in this list, because neither the container nor its existing children
        // can be members. For example, rows K x y with K empty and member y: order is K x, at is
        // 1, and the result is K y x.
        var order = rows.Where(r => !members.Contains(r)).ToList();
        int at = order.IndexOf(last) + 1;
        ApplyOrder(order.Take(at).Concat(members).Concat(order.Skip(at)).ToList());
        NormalizeNesting(true);
        // Layout is suspended so the visibility changes cause one relayout instead of one per row.
        flpPlaylist.SuspendLayout();
        ApplyRowVisibility();
        flpPlaylist.ResumeLayout();
        RenumberRows();
        SizeRows();
        UpdateListEnd();
        ClearSelection();
        MarkDirty();
        FlashStatus($"{members.Count} cue{(members.Count == 1 ? "" : "s")} moved into \"{container.Cue.DisplayName}\"");
    }

    /// <summary>Ultimate: export cues with all their settings and notes, to import into any other show.</summary>
    void ExportCues(List<CueRow> targets)
    {
        if (!UltimateOnly("Cue export")) return;
        // What is written is the list WithChildren builds from the targets; an empty result shows
        // the help message instead.
        var cues = WithChildren(targets);
        if (cues.Count == 0)
        {
            StageMessageBox.Show(DialogOwner, "Select the cues to export first (click, Ctrl+click or Shift+click), or right-click a cue → Ultimate → Export cues.",
                "Export cues", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dlg = new SaveFileDialog
        {
            Filter = "VellaVia cues (*.vellavias)|*.vellavias",
            DefaultExt = "vellavias",
            FileName = SafeFileName(cues.Count == 1 ? cues[0].Cue.DisplayName : DisplayShowName() + " cues", "cues") + ".vellavias"
        };
        if (dlg.ShowDialog(DialogOwner) != DialogResult.OK) return;
        // Any failure while building or saving the file is shown in a warning box, and no status
        // is flashed.
        try
        {
            var file = new CueExchangeFile { ExportedFrom = string.IsNullOrEmpty(DisplayShowName()) ? "Untitled show" : DisplayShowName() };
            foreach (var r in cues)
                file.Cues.Add(CueData.From(r.Cue, dlg.FileName));
            file.Save(dlg.FileName);
            Log.Info($"Exported {cues.Count} cues to {dlg.FileName}");
            FlashStatus($"{cues.Count} cue{(cues.Count == 1 ? "" : "s")} exported");
        }
        catch (Exception ex)
        {
            StageMessageBox.Show(DialogOwner, "Couldn't export the cues:\r\n" + ex.Message, "Export cues", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// With no selection an empty list is passed, so ExportCues shows its how-to message.
    /// </summary>
    void ExportSelectedCues() => ExportCues(_selection.Count > 0 ? _selection.ToList() : new List<CueRow>());

    /// <summary>Where the cue export and import dialogs open: the active window, else this one.</summary>
    System.Windows.Forms.IWin32Window DialogOwner
    {
        get
        {
            var a = Form.ActiveForm;
            // The pattern is false for a null or disposed active window, so dialogs then fall back
            // to this form.
            return a is { IsDisposed: false } ? a : this;
        }
    }

    /// <summary>
    /// Entry points for other windows to start export and import.
    /// </summary>
    internal void ExportCuesFromTools() => ExportSelectedCues();
    internal void ImportCuesFromTools() => ImportCues();

    void ImportCues()
    {
        if (!UltimateOnly("Cue import")) return;
        // The extension list offers both cue file extensions, plus all files.
        using var dlg = new OpenFileDialog { Filter = "VellaVia cues (*.vellavias; *.stagecues)|*.vellavias;*.stagecues|All files|*.*" };
        if (dlg.ShowDialog(DialogOwner) != DialogResult.OK) return;
        CueExchangeFile file;
        // A file that can't be read is reported and nothing is added.
        try { file = CueExchangeFile.Load(dlg.FileName); }
        catch (Exception ex) { StageMessageBox.Show(DialogOwner, "Couldn't read that file:\r\n" + ex.Message, "Import cues", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        int added = 0, missing = 0;
        // The flag holds for the whole loop and is reset in finally even if loading a cue throws.
        _keepItemPage = true;              // imported cues land on the page on screen
        try
        {
            foreach (var d in file.Cues)
            {
                var cue = LoadSound(d, dlg.FileName);
                cue.CueId = Guid.NewGuid().ToString("N");            // imported cues don't inherit the exporter's ID
                cue.CuePage = _cuePage;
                // Counted for the summary, which tells the user how many audio files need
                // relinking.
                if (cue.IsMissing) missing++;
                AddRow(cue, -1);
                added++;
            }
        }
        finally { _keepItemPage = false; }
        // Renumbering and sizing happen once, after all cues are added.
        RenumberRows();
        SizeRows();
        MarkDirty();
        Log.Info($"Imported {added} cues from {dlg.FileName}");
        StageMessageBox.Show(DialogOwner,
            $"{added} cue{(added == 1 ? "" : "s")} imported onto \"{CuePageName(_cuePage)}\"" +
            (missing > 0 ? $".\r\n\r\n{missing} audio file{(missing == 1 ? " wasn't" : "s weren't")} found: they're shown in red — click RELINK." : "."),
            "Import cues", MessageBoxButtons.OK, missing > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    /// <summary>Ultimate: match the loudest peak of the cues to a target, the mixer being left as it is.
    /// Returns one line per cue (peak, what it was, what it is) so the screen can show them.</summary>
    internal async Task<List<PeakMatchResult>> MatchPeaksAsync(double targetDb, bool selectedOnly, IProgress<string>? progress)
    {
        var results = new List<PeakMatchResult>();
        // Without Ultimate or designer access, an empty list is returned and nothing changes.
        if (!Features.Ultimate || !Access.IsDesigner)
            return results;
        // Selected-only with an empty selection falls back to every row.
        var rows = selectedOnly && _selection.Count > 0
            ? GetRows().Where(r => _selection.Contains(r)).ToList()
            : GetRows();
        var work = rows.Where(r => !r.Cue.IsEmpty && !r.Cue.IsYouTube && !r.Cue.IsContainer).ToList();   // a container isn't a sound: it has no peak
        var undo = new Dictionary<CueItem, double>();
        // The lowest gain used is -60 dB, or the master fader's minimum if that is higher.
        int minDb = Math.Max(-60, trkMaster.Minimum);
        const double maxDb = 12;      // never assume a cue can shout louder than a +12 dB digital level
        for (int i = 0; i < work.Count; i++)
        {
            var r = work[i];
            var cue = r.Cue;
            progress?.Report($"Reading {i + 1} of {work.Count}: {cue.DisplayName}");
            double peak;
            var path = cue.FilePath;
            // Path and range are copied into locals before the background read, so the worker
            // thread doesn't read the cue object.
            double from = cue.StartSec, to = cue.EffectiveEndSec;
            // The file is read off the UI thread; the await resumes on the form's thread, where
            // the cue and row can be changed.
            try { peak = await Task.Run(() => AudioAnalysis.PeakDb(path, from, to)); }
            catch (Exception ex)
            {
                results.Add(new PeakMatchResult { Number = r.Number, Name = cue.DisplayName, Note = "couldn't read: " + ex.Message });
                continue;
            }
            // The form may have closed during the read; the loop stops and no undo set is stored.
            if (IsDisposed)
                return results;
            var line = new PeakMatchResult { Number = r.Number, Name = cue.DisplayName, PeakDb = peak, OldDb = cue.VolumeDb };
            // A silent cue has a peak of negative infinity, so no gain can reach the target; it is
            // reported, left unchanged and not added to the undo set.
            if (double.IsNegativeInfinity(peak))
            {
                line.NewDb = cue.VolumeDb;
                line.Note = "silent — not changed";
                results.Add(line);
                continue;
            }
            double wanted = targetDb - peak;
            // Gain is clamped between minDb and maxDb. For example, target -1 dB: a -7 dB peak
            // wants +6.0, set as is; a -20 dB peak wants +19.0 and is limited to +12.0, with a
            // note.
            double wantedAtOnce = Math.Max(minDb, Math.Min(maxDb, wanted));
            line.NewDb = Math.Round(wantedAtOnce, 1);
            // The note appears only when clamping moved the value by more than 0.05 dB.
            if (Math.Abs(wantedAtOnce - wanted) > 0.05)
                line.Note = $"limited to {line.NewDb:+0.0;-0.0} dB (wanted {wanted:+0.0;-0.0})";
            // The old volume is saved before it is overwritten, so undo restores the value from
            // before this match.
            undo[cue] = cue.VolumeDb;
            cue.VolumeDb = line.NewDb;
            r.RefreshFromCue();
            results.Add(line);
        }
        if (undo.Count > 0)
        {
            // Replaces any earlier undo set: only the latest match can be undone.
            _peakUndo = undo;
            MarkDirty();
            Log.Info($"Matched loudest peaks to {targetDb:0.0} dBFS on {undo.Count} cues");
        }
        progress?.Report($"Done: {undo.Count} cue{(undo.Count == 1 ? "" : "s")} adjusted.");
        return results;
    }

    internal bool CanUndoPeakMatch => _peakUndo is { Count: > 0 };

    internal int UndoPeakMatch()
    {
        if (_peakUndo == null)
            return 0;
        int n = 0;
        foreach (var kv in _peakUndo)
        {
            kv.Key.VolumeDb = kv.Value;
            // A cue whose row is gone still gets its volume back; only the redraw is skipped.
            var row = FindRow(kv.Key);
            row?.RefreshFromCue();
            n++;
        }
        // Cleared so a second undo returns 0 and changes nothing.
        _peakUndo = null;
        MarkDirty();
        Log.Info($"Undid the peak match ({n} cues)");
        return n;
    }

    internal int SelectedCueCount => _selection.Count;

    void SetUpUpdates()
    {
        // Starts the installer only after the form has closed, and only if InstallAndExit left a
        // path behind; a failure to start is only logged.
        FormClosed += (_, _) =>
        {
            if (string.IsNullOrEmpty(_pendingInstaller))
                return;
            try
            {
                Log.Info("Starting the installer: " + _pendingInstaller);
                // UseShellExecute lets the shell open the installer path.
                Process.Start(new ProcessStartInfo(_pendingInstaller!) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.Error("The installer couldn't be started.", ex);
            }
        };
    }

    /// <summary>A quiet look at startup for a new version — at most every 20 hours, unless it's turned off.</summary>
    void StartupUpdateCheck()
    {
        if (!Settings.CheckUpdatesAtStartup)
            return;
        // A missing timestamp means a check runs. For example, a check 15 hours ago skips this
        // one; one 21 hours ago allows it.
        if (Settings.LastUpdateCheckUtc is { } last && (DateTime.UtcNow - last).TotalHours < 20)
            return;
        CheckForUpdates(this, manual: false);
    }

    /// <summary>Look for a newer version: in the background at startup, and on demand. If there is one and the
    /// operator accepts it, a small window downloads the installer; this closes the show and starts it.</summary>
    internal async void CheckForUpdates(Form owner, bool manual)
    {
        // Keeps checks from overlapping, such as a manual check during the startup one.
        if (_updateCheckRunning)
            return;
        _updateCheckRunning = true;
        UpdateCheckResult? result = null;
        try
        {
            result = await UpdateClient.CheckAsync();
        }
        catch (Exception ex)       // the background call mustn't ever bring the application down
        {
            Log.Warn("Update check failed.", ex);
            // Returning from catch still runs finally, so the flag is always cleared.
            return;
        }
        finally
        {
            _updateCheckRunning = false;
        }
        // The main form or the owner window may have closed during the await.
        if (IsDisposed || owner.IsDisposed)
            return;

        // The time is stored for any completed check, network errors included, so the 20-hour wait
        // counts from it.
        Settings.LastUpdateCheckUtc = DateTime.UtcNow;
        Settings.Save();
        if (result.NetworkError)
        {
            Log.Info("Update check: " + result.Message);
            // Network errors are shown only for manual checks; background checks just log them.
            if (manual)
                StageMessageBox.Show(owner, result.Message, "Check for updates",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!result.UpdateAvailable)
        {
            if (manual)
                StageMessageBox.Show(owner, "You have the newest version of VellaVia (" + BuildInfo.Version + ").",
                    "Check for updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        Log.Info($"Update available: {result.Latest!.Version} ({result.Coverage}).");
        if (!manual)
        {
            // A skipped version is honoured only in background checks; a manual check always
            // offers it.
            if (string.Equals(result.Latest.Version, Settings.SkippedUpdateVersion, StringComparison.OrdinalIgnoreCase))
                return;
            // During playback or while the console is locked, a background check shows only a
            // status hint instead of a dialog.
            if (AnythingRunning() || _consoleLocked)
            {
                FlashStatus("VellaVia " + result.Latest.Version + " is available: Settings → License → Check for updates");
                return;
            }
        }

        string? installer = null, installedVersion = null;
        using (var dlg = new UpdateForm(result))
        {
            if (dlg.ShowDialog(owner) == DialogResult.OK)
            {
                installer = dlg.InstallerPath;
                installedVersion = dlg.InstallerVersion;
            }
        }
        // Called whether or not an installer was chosen.
        if (owner is SettingsForm sf)
            sf.KeepUpdateSettings();
        if (string.IsNullOrEmpty(installer))
            return;                        // Skip / Later / an aborted download — nothing opened
        if (AnythingRunning())
        {
            // Playback started while the operator was reading the notes: installing mid-show is never right.
            StageMessageBox.Show(owner, "Stop playback first, then install the update with Check for updates (it's already downloaded).",
                "Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (StageMessageBox.Show(owner, "VellaVia will close and the installer for version " + installedVersion + " will start.\r\n\r\n" +
                "If the show has unsaved changes, you'll be asked about them first.", "Install update",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
            return;
        // Another owner window, such as settings, is closed first.
        if (!ReferenceEquals(owner, this))
            owner.Close();
        // Posted through BeginInvoke so the main form closes from the message loop after this
        // handler has finished, not inside its call stack.
        BeginInvoke(new MethodInvoker(() => InstallAndExit(installer)));
    }

    /// <summary>Close the application gracefully (the show is saved through the normal OnFormClosing) and
    /// make sure the installer runs after it's gone.</summary>
    void InstallAndExit(string installer)
    {
        // Set before Close so the FormClosed handler registered in SetUpUpdates finds the path.
        _pendingInstaller = installer;
        Close();
        if (!IsDisposed && Visible)     // the operator clicked Cancel on the saving prompt
        {
            // Cleared so a later ordinary close doesn't start the installer.
            _pendingInstaller = null;
            StageMessageBox.Show(this, "The update wasn't installed because VellaVia stayed open. " +
                "The installer is saved here, to run any time:\r\n" + installer, "Update",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
