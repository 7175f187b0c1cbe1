/*
 * Editing commands for the main window's cue list and quick-hit grid: adding, duplicating,
 * grouping, moving and removing cues, dragging, resizing and swapping quick hits, undo and redo,
 * applying settings, and importing hits. The editing commands return early unless DesignerOnly()
 * allows them. They take an undo snapshot through Checkpoint (or UndoStack.Take) before changing
 * _runner, and call MarkDirty afterwards. Quick-hit dragging runs across three pointer handlers
 * that share state in fields: press records the start, move changes cells live, and release
 * finishes a swap and re-sorts the list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VellaVia.Mac.Platform;

namespace VellaVia.Mac.UI;

// The cue list and the quick-hit panel share these parts of the window.
public sealed partial class MainWindow : Window, IScriptViewApp
{
    /// <summary>
    /// Inserts one blank cue at InsertIndex() on the current cue page and makes it the only
    /// selection. Checkpoint runs before Insert, so undo returns the list without the new cue.
    /// </summary>
    private void AddEmptyCue()
    {
        if (!DesignerOnly()) return;
        var cue = CueItem.CreateEmpty("Empty cue");
        ApplyDefaults(cue, false);
        cue.CuePage = _cuePage;
        Checkpoint("Add empty cue");
        _runner.Insert(InsertIndex(), new[] { cue });
        SelectOnly(cue);
        MarkDirty();
    }

    // Duplicates copy the cue down the list; with a container selected they
    // copy the whole container, children and all.
    private void DuplicateSelected()
    {
        if (!DesignerOnly()) return;
        var sel = _runner.WithChildren(SelectedCues());
        if (sel.Count == 0) return;
        // The copies go directly after the last cue in the expanded selection: a selection at
        // indices 3 to 5 gives at = 6.
        int at = _runner.IndexOf(sel.Last()) + 1;
        var copies = sel.Select(c =>
        {
            var copy = c.Clone();
            // The "N" format gives 32 hex digits with no dashes, so no copy shares its original's
            // CueId.
            copy.CueId = Guid.NewGuid().ToString("N");
            // Only a single plain cue gets the " (copy)" suffix; copies of several cues or of a
            // container keep their names.
            if (sel.Count == 1 && !c.IsContainer) copy.DisplayName = c.DisplayName + " (copy)";
            return copy;
        }).ToList();
        Checkpoint("Duplicate");
        _runner.Insert(at, copies);
        // The selection moves from the originals to the new copies.
        _selected.Clear();
        foreach (var c in copies) _selected.Add(c);
        RefreshSelection();
        MarkDirty();
    }

    // Put the selected cues in a container.
    private async Task GroupSelectedAsync()
    {
        if (!DesignerOnly()) return;
        // Containers are filtered out before grouping, so only plain cues are put into the new
        // container.
        var sel = SelectedCues().Where(c => !c.IsContainer).ToList();
        if (sel.Count == 0) return;
        var name = await Dialogs.AskText(this, "Container", "Name of the container:",
            sel.Count == 1 ? sel[0].DisplayName : "Group");
        // A null name means the dialog was dismissed; nothing changes and no checkpoint is pushed.
        if (name == null) return;
        Checkpoint("Put in a container");
        var container = _runner.Group(sel, name.Trim());
        // If Group returns null, the selection is left as it was.
        if (container != null) SelectOnly(container);
        MarkDirty();
    }

    /// <summary>
    /// Only the sign of step matters: the block moves one place up, or down past the next cue or
    /// past that cue's whole container.
    /// </summary>
    private void MoveSelected(int step)
    {
        if (!DesignerOnly()) return;
        var sel = _runner.WithChildren(SelectedCues());
        if (sel.Count == 0) return;
        int first = _runner.IndexOf(sel[0]), last = _runner.IndexOf(sel[^1]);
        // Moving up at the top or down at the bottom returns before Checkpoint, so no empty undo
        // step is recorded.
        if ((step < 0 && first <= 0) || (step > 0 && last >= _runner.Cues.Count - 1)) return;
        Checkpoint(step < 0 ? "Move up" : "Move down");
        if (step < 0) { int f = _runner.IndexOf(sel[0]); if (f <= 0) return; _runner.Move(sel, f - 1); }
        else
        {
            int l = _runner.IndexOf(sel[^1]);
            if (l >= _runner.Cues.Count - 1) return;
            var after = _runner.Cues[l + 1];
            // When the next cue is a container, the anchor becomes its last child so the block
            // jumps past the container instead of landing inside it. Example: block at 2,
            // container at 3 with children at 4 and 5, anchor is index 5 and the target is 6.
            var anchor = after.IsContainer ? _runner.WithChildren(new[] { after }).Last() : after;
            _runner.Move(sel, _runner.IndexOf(anchor) + 1);
        }
        MarkDirty();
    }

    // Removing a container keeps its cues; they stay where they are.
    private async Task RemoveSelectedAsync()
    {
        if (!DesignerOnly()) return;
        var sel = SelectedCues();
        if (sel.Count == 0) return;
        var remove = new List<CueItem>();
        for (int i = 0; i < sel.Count; i++)
        {
            var c = sel[i];
            var what = c.IsContainer ? $"the container \"{c.DisplayName}\" (its cues stay in the list)" : $"\"{c.DisplayName}\"";
            // While more cues follow this one, four choices are offered; for the last or only cue
            // there are just Remove and Keep, and Keep acts as cancel.
            var choices = sel.Count - i > 1
                ? new[] { new Choice("yes", "Remove", true), new Choice("all", "Remove all"), new Choice("no", "Keep"), new Choice("cancel", "Cancel", cancel: true) }
                : new[] { new Choice("yes", "Remove", true), new Choice("no", "Keep", cancel: true) };
            var answer = await Dialogs.Ask(this, "Remove cue",
                $"Remove {what} from the show?" + (sel.Count > 1 ? $"\n\n({i + 1} of {sel.Count})" : ""), choices);
            // Cancel drops earlier "Remove" answers too, because nothing has been removed yet.
            if (answer == "cancel") return;
            // "Remove all" takes this cue and every later one without further prompts.
            if (answer == "all") { remove.AddRange(sel.Skip(i)); break; }
            if (answer == "yes") remove.Add(c);
        }
        // If every answer was Keep, nothing is checkpointed or marked dirty.
        if (remove.Count == 0) return;
        Checkpoint(remove.Count == 1 ? "Remove cue" : "Remove cues");
        _runner.Remove(remove);
        _selected.Clear();
        MarkDirty();
    }

    // Quick hits are free placed buttons: any size, any cell.
    private void RebuildHits()
    {
        // Every hit view is thrown away and rebuilt from _runner.Hits, and each new view gets the
        // press, move and release handlers. LayoutHits then places them.
        _hitViews.Clear();
        _hitCanvas.Children.Clear();
        foreach (var hit in _runner.Hits)
        {
            var hv = new HitButtonView(hit);
            hv.PointerPressed += (s, e) =>
            {
                var box = (HitButtonView)s;
                var props = e.GetCurrentPoint(box).Properties;
                // A right-click only records which hit the context menu is for.
                if (props.IsRightButtonPressed) { _menuHit = box.Hit; return; }
                _menuHit = null;
                if (!props.IsLeftButtonPressed) return;
                // Option-drag or Arrange layout moves the hit.
                if (e.KeyModifiers.HasFlag(KeyModifiers.Alt) || _arrangeHits)
                {
                    // Without designer level, an Option-click or arrange-mode click falls through
                    // and plays the hit like a normal click.
                    if (IsDesignerLevel)
                    {
                        _hitDrag = box;
                        _hitDragStart = e.GetPosition(_hitCanvas);
                        // A press inside the 14 px bottom-right grip starts a resize; anywhere
                        // else starts a move.
                        _hitDragResize = InHitGrip(box, e.GetPosition(box));
                        // Width and height are clamped to at least 1 because a stored size of 0
                        // means automatic size.
                        _hitStartCell = (box.Hit.GridX, box.Hit.GridY,
                            Math.Max(1, box.Hit.GridW), Math.Max(1, box.Hit.GridH));
                        _hitDragChanged = false;
                        // Capturing the pointer keeps move and release events coming to this view
                        // after the pointer leaves it. ZIndex 10 draws it above the other hits.
                        e.Pointer.Capture(box);
                        box.ZIndex = 10;
                        return;
                    }
                }
                // With restart-on-click turned off, a click on a hit that has a playing voice
                // fades it out instead of firing it again.
                if (!AppSettings.Current.HitClickRestarts && _hitEngine.GetVoice(box.Hit) != null)
                {
                    _hitEngine.FadeOutCue(box.Hit, _show.TransitionSec);   // a click on a playing hit fades it out
                    return;
                }
                _runner.FireHit(box.Hit);
            };
            hv.PointerMoved += (s, e) =>
            {
                var box = (HitButtonView)s;
                if (_hitDrag != box)
                {
                    // When no drag is running, only the cursor changes: in arrange mode at
                    // designer level it shows the corner cursor over the grip and the move cursor
                    // elsewhere.
                    box.Cursor = _arrangeHits && IsDesignerLevel
                        ? new Cursor(InHitGrip(box, e.GetPosition(box)) ? StandardCursorType.BottomRightCorner : StandardCursorType.SizeAll)
                        : Cursor.Default;
                    return;
                }
                HitDragMoved(e.GetPosition(_hitCanvas));
            };
            hv.PointerReleased += (s, e) =>
            {
                // A release on a view that didn't start the drag is ignored.
                if (_hitDrag != s) return;
                var drag = _hitDrag;
                // _hitDrag is cleared before HitDragEnded, so later move events are no longer
                // treated as a drag.
                _hitDrag = null;
                e.Pointer.Capture(null);
                drag.ZIndex = 0;
                HitDragEnded(drag);
            };
            _hitViews.Add(hv);
            _hitCanvas.Children.Add(hv);
        }
        LayoutHits();
    }

    private double HitPitchX
    {
        get
        {
            // Before layout gives the scroller a width, 380 px is used.
            double width = _hitScroll.Bounds.Width > 0 ? _hitScroll.Bounds.Width : 380;
            // One column's width plus its 4 px gap, with a 20 px minimum column. Example: 380 wide
            // with four columns gives (380-8-12)/4 + 4 = 94.
            return Math.Max(20.0, (width - 8 - 3 * 4) / HitColumns) + 4;
        }
    }

    /// <summary>
    /// Checks a cell against the hit's own stored size. Only the left, top and right edges are
    /// bounded, so the grid can grow downward. Overlap is tested with half-open ranges, so a hit at
    /// x 0 with width 2 does not collide with one at x 2. Hits on other pages are ignored.
    /// </summary>
    private bool HitFits(CueItem hit, int x, int y)
    {
        int w = Math.Max(1, hit.GridW), h = Math.Max(1, hit.GridH);
        if (x < 0 || y < 0 || x + w > HitColumns) return false;   // four cells across
        foreach (var other in _runner.Hits)
        {
            if (other == hit || other.HitPage != hit.HitPage) continue;
            int ow = Math.Max(1, other.GridW), oh = Math.Max(1, other.GridH);
            if (x < other.GridX + ow && other.GridX < x + w && y < other.GridY + oh && other.GridY < y + h) return false;
        }
        return true;
    }

    // The resize grip: the hit's bottom right corner. Dragging from anywhere
    // else moves the hit.
    private static bool InHitGrip(HitButtonView hv, Point p) =>
        p.X >= hv.Bounds.Width - 14 && p.Y >= hv.Bounds.Height - 14;

    /// <summary>
    /// Same test as HitFits, but with a proposed width and height instead of the stored ones;
    /// resizing and swapping use this form.
    /// </summary>
    private bool HitFitsSize(CueItem hit, int x, int y, int w, int h)
    {
        if (x < 0 || y < 0 || x + w > HitColumns) return false;
        foreach (var other in _runner.Hits)
        {
            if (other == hit || other.HitPage != hit.HitPage) continue;
            int ow = Math.Max(1, other.GridW), oh = Math.Max(1, other.GridH);
            if (x < other.GridX + ow && other.GridX < x + w && y < other.GridY + oh && other.GridY < y + h) return false;
        }
        return true;
    }

    private void HitDragMoved(Point p)
    {
        var hv = _hitDrag!;
        var hit = hv.Hit;
        // Pointer travel since the press is rounded to whole cells: columns of HitPitchX, rows of
        // 34 px. Example: 140 px right with a 94 px pitch gives 1.49, so one column.
        int dx = (int)Math.Round((p.X - _hitDragStart.X) / HitPitchX);
        int dy = (int)Math.Round((p.Y - _hitDragStart.Y) / 34);
        var b = _hitStartCell;
        int x, y, w, h;
        if (!_hitDragResize)
        {
            // X is clamped so the hit stays inside the columns. Y is clamped only at 0.
            x = Math.Max(0, Math.Min(HitColumns - b.w, b.x + dx));
            y = Math.Max(0, b.y + dy);
            w = b.w; h = b.h;
            // Onto another hit? Swap the two when both fit where the other was.
            var onto = _hitViews.FirstOrDefault(v2 => v2 != hv && v2.Bounds.Contains(p));
            if (onto != _hitSwapWith)
            {
                if (_hitSwapWith != null) _hitSwapWith.Opacity = 1;
                _hitSwapWith = onto;
                if (onto != null) onto.Opacity = 0.55;
            }
            if (onto != null) return;        // swap happens on release
        }
        else
        {
            x = b.x; y = b.y;
            // A resize keeps the top-left cell. Width is limited to the columns right of x, and
            // height to between 1 and 8 rows.
            w = Math.Max(1, Math.Min(HitColumns - b.x, b.w + dx));
            h = Math.Max(1, Math.Min(8, b.h + dy));
        }
        // If the target matches where the hit already is, nothing happens, so small moves within
        // one cell do no work.
        if (x == hit.GridX && y == hit.GridY
            && w == Math.Max(1, hit.GridW) && h == Math.Max(1, hit.GridH)) return;
        // A blocked target leaves the hit at the last place it fitted.
        if (!HitFitsSize(hit, x, y, w, h)) return;
        // Checkpoint runs only on the first real change, so a whole drag is a single undo step.
        if (!_hitDragChanged)
            Checkpoint(_hitDragResize ? "Resize quick hit" : "Move quick hit");
        _hitDragChanged = true;
        hit.GridX = x; hit.GridY = y;
        hit.GridW = w; hit.GridH = h;
        LayoutHits();
    }

    private void HitDragEnded(HitButtonView hv)
    {
        if (_hitSwapWith != null)
        {
            var target = _hitSwapWith;
            _hitSwapWith = null;
            target.Opacity = 1;
            // Swaps apply only to moves; a resize that ends over another hit just clears the
            // highlight.
            if (!_hitDragResize && TrySwapHits(hv.Hit, target.Hit)) _hitDragChanged = true;
        }
        if (_hitDragChanged)
        {
            // Changed cells (or sizes) mean a different order: keep the
            // list in top-left to bottom-right order.
            var sorted = _runner.Hits.OrderBy(h => h.HitPage).ThenBy(h => h.GridY).ThenBy(h => h.GridX).ToList();
            _runner.Hits.Clear();
            _runner.Hits.AddRange(sorted);
            MarkDirty();
        }
        LayoutHits();
    }

    // Exchange two quick hits' footprints when both fit each other's space.
    private bool TrySwapHits(CueItem a, CueItem b)
    {
        // Hits on different pages are never swapped.
        if (a.HitPage != b.HitPage) return false;
        int aw = Math.Max(1, a.GridW), ah = Math.Max(1, a.GridH);
        int bw = Math.Max(1, b.GridW), bh = Math.Max(1, b.GridH);
        var posA = (a.GridX, a.GridY);
        var posB = (b.GridX, b.GridY);
        // The dragged hit may already have moved during the drag, so b goes to a's cell from the
        // drag start, not to a's current cell.
        var startA = _hitStartCell;
        // The swap gets its own undo step only if the drag has not already pushed one.
        if (!_hitDragChanged) Checkpoint("Swap quick hits");
        // X is clamped so a wide hit moved into a narrower slot near the right edge stays inside
        // the columns.
        a.GridX = Math.Min(posB.Item1, HitColumns - aw); a.GridY = posB.Item2;
        b.GridX = Math.Min(startA.x, HitColumns - bw); b.GridY = startA.y;
        if (HitFitsSize(a, a.GridX, a.GridY, aw, ah)
            && HitFitsSize(b, b.GridX, b.GridY, bw, bh)) return true;
        // If either hit collides, both go back to the positions they had when this method was
        // called, and the method returns false.
        a.GridX = posA.Item1; a.GridY = posA.Item2;
        b.GridX = posB.Item1; b.GridY = posB.Item2;
        return false;
    }

    // ---------- Undo / Redo ----------

    private void Checkpoint(string what) => _undo.Push(UndoStack.Take(_runner, what));

    private void Undo()
    {
        if (!DesignerOnly()) return;
        // Undo returns false when there is nothing to undo; the displays are then left as they
        // are.
        if (!_undo.Undo(_runner)) return;
        AfterUndoRedo();
    }

    private void Redo()
    {
        if (!DesignerOnly()) return;
        if (!_undo.Redo(_runner)) return;
        AfterUndoRedo();
    }

    // Restored snapshots replaced the cue objects; rebuild the displays and
    // drop the selection that no longer matches the list.
    private void AfterUndoRedo()
    {
        _selected.Clear();
        RebuildRows();
        RebuildHits();
        // Time labels are reset to their idle text.
        foreach (var row in _rows) row.TimeText = row.Cue.IdleTimeText;
        MarkDirty();
        LoadWaveforms();
    }

    // ---------- Settings ----------

    private async Task ShowSettingsAsync(string? page = null)
    {
        if (!DesignerOnly()) return;
        // Show-level values are copied into a ShowSettings object for the window to edit.
        // UseSettings later compares it with the live values.
        var show = new ShowSettings
        {
            ShowName = _doc?.ShowName ?? "",
            TransitionSec = _show.TransitionSec,
            DimDb = _master.DimDb
        };
        var win = new SettingsWindow(show)
        {
            CheckUpdatesNow = owner => CheckForUpdatesAsync(owner, true),
            TestSpeakers = TestSpeakersAsync,
            Host = MakeSettingsHost()
        };
        if (page != null) win.ShowPage(page);
        // Applied lets the Apply button update the running window while the dialog is still open.
        win.Applied += () => UseSettings(win, show);
        await win.ShowDialog(this);
        if (!win.Saved)
        {
            // Even when the dialog is cancelled, a changed license is applied.
            if (win.LicenseChanged) ApplyEdition();      // keys applied from the license pane aren't undone
            return;
        }
        UseSettings(win, show);
    }

    // The settings window pushed its values into AppSettings; apply them to the
    // running window and remember them. OK and Apply share this.
    private void UseSettings(SettingsWindow win, ShowSettings show)
    {
        // The stored setting is the opposite of this flag.
        _show.StopTimerOnStop = !AppSettings.Current.ShowTimerKeepsRunningOnStop;
        // The output picker changes only when a different device was chosen and that device is in
        // the picker's list.
        if (win.OutputUid != null && win.OutputUid != Program.AudioBus.DeviceUid)
        {
            if (_output.ItemsSource is List<OutputChoice> list)
            {
                var pick = list.FirstOrDefault(c => c.Uid == win.OutputUid);
                if (pick != null) _output.SelectedItem = pick;
            }
        }
        if (win.LicenseChanged) ApplyEdition();
        else ApplyShowControlSettings();
        ApplySpeakerLayout();
        foreach (var row in _rows) row.InvalidateVisual();
        ShowGoHint();
        // Computed before the live values are overwritten below. The doubles are compared with a
        // 0.0001 tolerance, so rounding noise doesn't mark the show dirty.
        bool nameChanged = Math.Abs(show.TransitionSec - _show.TransitionSec) > 0.0001
            || Math.Abs(show.DimDb - _master.DimDb) > 0.0001 || (show.ShowName ?? "") != (_doc?.ShowName ?? "");
        _show.TransitionSec = show.TransitionSec;
        _master.DimDb = show.DimDb;
        // A document is created if none exists, so the name has somewhere to live.
        _doc ??= new PlaylistDocument();
        _doc.ShowName = show.ShowName;
        // A blank name falls back to the show file's name without extension, or to "Untitled" for
        // an unsaved show.
        _showName.Text = string.IsNullOrWhiteSpace(show.ShowName)
            ? (_showPath == null ? "Untitled" : Path.GetFileNameWithoutExtension(_showPath))
            : show.ShowName;
        if (nameChanged) MarkDirty();
    }

    private async Task EditHitAsync(CueItem hit)
    {
        if (!DesignerOnly()) return;
        // The snapshot is taken before the editor opens but pushed only after Save, so a cancelled
        // edit leaves no undo step.
        var before = UndoStack.Take(_runner, "Edit quick hit");
        int oldX = hit.GridX, oldW = hit.GridW, oldH = hit.GridH;   // GridX/GridY don't move in the editor
        var editor = new CueEditorWindow(hit, isHit: true, _master, null)
        {
            TestSend = s => _sender.SendNow(s, "Test"),
            TestDmx = TestDmxNow,
            Export = (owner, copy, format, convert) =>
                ExportAsync(copy, isHit: true, format, convert, owner, hit)
        };
        await editor.ShowDialog(this);
        if (!editor.Saved) return;
        _undo.Push(before);
        // If the editor widened the hit, x is pulled left so the hit still fits inside the
        // columns.
        hit.GridX = Math.Min(hit.GridX, HitColumns - Math.Max(1, hit.GridW));
        // Only the size and the cell it started in are put back; every other edit stays.
        if (!HitFits(hit, hit.GridX, hit.GridY))
        {
            // Only the column and size are restored; the row is left as it is.
            hit.GridX = oldX;
            hit.GridW = oldW;
            hit.GridH = oldH;
            await Dialogs.Tell(this, "Quick hit size", "The new size would cover another quick hit, so the size wasn't changed. Move one of them first (⌥-drag).");
        }
        MarkDirty();
        RebuildHits();
    }

    private async Task RemoveHitAsync(CueItem hit)
    {
        if (!DesignerOnly()) return;
        // Any answer other than "yes", including closing the dialog, keeps the hit.
        if (await Dialogs.Ask(this, "Remove quick hit", $"Remove the quick hit \"{hit.DisplayName}\"?",
            new[] { new Choice("yes", "Remove", true), new Choice("no", "Keep", cancel: true) }) != "yes") return;
        Checkpoint("Remove quick hit");
        // The hit stops playing before it leaves the list.
        _hitEngine.StopCue(hit);
        _runner.Hits.Remove(hit);
        MarkDirty();
        RebuildHits();
    }

    internal async Task AddHitsAsync()
    {
        if (!DesignerOnly()) return;
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add quick hits",
            AllowMultiple = true,
            FileTypeFilter = new[] { AudioFiles.PickerType, new FilePickerFileType("All files") { Patterns = new[] { "*" } } }
        });
        // Picked files without a local path are dropped before import.
        await AddHitPathsAsync(picked.Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).ToList());
    }

    private async Task AddHitPathsAsync(List<string> hitPaths)
    {
        if (!DesignerOnly() || hitPaths.Count == 0) return;
        // One import profile is chosen for the whole batch.
        var (ok, profile) = await PickImportProfileAsync(hitPaths.Count);
        if (!ok) return;
        var added = new List<CueItem>();
        int done = 0;
        try
        {
            foreach (var path in hitPaths)
            {
                done++;
                SetBusy("Importing file: " + Path.GetFileName(path)
                    + (hitPaths.Count > 1 ? $"  ({done} of {hitPaths.Count})" : ""),
                    hitPaths.Count > 1 ? (double)(done - 1) / hitPaths.Count : -1);
                try
                {
                    // Off the UI thread: a slow drive must not freeze it.
                    var file = path;
                    // A file that fails is logged and skipped; the rest of the batch carries on.
                    var hit = await Task.Run(() => new CueItem(file));
                    hit.HitPage = _hitPage;
                    hit.GridW = 0;   // auto
                    ApplyDefaults(hit, true, profile);
                    hit.Mode = CueMode.PlayOnce;
                    added.Add(hit);
                }
                catch (Exception ex) { Log.Warn("Couldn't add " + path, ex); }
            }
        }
        finally { SetBusy(null); }
        if (added.Count == 0) return;
        // One checkpoint covers the whole batch, so a single undo removes every hit that was
        // added.
        Checkpoint(added.Count == 1 ? "Add quick hit" : "Add quick hits");
        _runner.Hits.AddRange(added);
        PlaceUnplacedHits(_runner.Hits);
        MarkDirty();
        RebuildHits();
    }
}
