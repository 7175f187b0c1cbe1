/*
 * Builds and drives the cue list side of the main window: the cue-page and quick-hit page tab
 * strips, the row views for each cue, their visibility, and the pointer gestures that select,
 * drag, edit and import cues. RebuildRows keeps `_rows` in the same order as `_runner.Cues`, so a
 * row's Index is also its cue's position; shift-selection and drop targeting rely on this. A
 * press, move and release on a row share `_pressRow`, `_pressPoint`, `_dragging`,
 * `_selectOnRelease` and `_dropIndex`, so those three handlers must run in that order. Edits go
 * through Checkpoint or an undo snapshot, and MarkDirty flags the show and repaints the rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using VellaVia.Mac.Platform;

namespace VellaVia.Mac.UI;

/// <summary>
/// The main cue list window. Laid out to the Windows build's two-zone look: cue pages tabs, the main cue list with a
/// sticky hit-button grid, hit-page tabs, action and playback bars, and the status bar. Editing gestures include
/// drag-and-drop reordering, the trailing ×-circle and + column buttons, the mode menu, extend selection, and the
/// group-row toggle.
/// </summary>
public sealed partial class MainWindow : Window, IScriptViewApp
{
    /// <summary>
    /// Clears and rebuilds both tab strips on every call, so each page switch calls it again to
    /// move the bold text and underline to the new active tab.
    /// </summary>
    private void BuildPageTabs()
    {
        _cuePageTabs.Children.Clear();
        _cuePageTabs.IsVisible = CuePagesShown;
        // Testing CuePagesShown in the loop condition leaves the strip empty while pages are
        // hidden.
        for (int i = 0; i < _cuePages.Count && CuePagesShown; i++)
        {
            // Each closure needs its own copy of the index, because the loop variable `i` ends at
            // the page count.
            int index = i;
            CuePageData page = _cuePages[i];
            bool active = i == _cuePage;
            // A Color of 0 means the page has no colour of its own, so the tab uses the theme
            // colour, lighter when active. Any other value is read as a packed 32-bit colour.
            IBrush back = page.Color == 0 ? (active ? UiTheme.ControlBack : UiTheme.ToolBack)
                                          : new SolidColorBrush(Color.FromUInt32((uint)page.Color));
            Button item = new()
            {
                Content = page.Name,
                Background = back,
                Foreground = active ? Brushes.White : new SolidColorBrush(Color.FromArgb(190, 255, 255, 255)),
                FontSize = 12, FontWeight = active ? FontWeight.Bold : FontWeight.Normal,
                Height = 24, Padding = new Thickness(10, 0), CornerRadius = new CornerRadius(0),
                VerticalContentAlignment = VerticalAlignment.Center,
                BorderBrush = Brushes.White, BorderThickness = new Thickness(0, 0, 0, active ? 2 : 0),
                Focusable = false,
            };
            item.Click += (_, _) => ShowCuePage(index);
            item.DoubleTapped += (_, _) => RenamePageAsync(index);
            item.ContextMenu = PageTabMenu(index);
            item.Tag = "page-tab";
            // A tab dragged from `from` to `to` moves by adjacent swaps. From 1 to 4, it swaps
            // (1,2), (2,3) and (3,4), so page 1 ends at 4 and pages 2–4 each shift down one place.
            DraggableTab(_cuePageTabs, item, index, (from, to) =>
            {
                // When UltimatePages returns false, the drag changes nothing.
                if (!UltimatePages()) return;
                int step = to > from ? 1 : -1;
                for (int pos = from; pos != to; pos += step) SwapPages(pos, pos + step);
            });
            ToolTip.SetTip(item, "Double-click to rename; right-click to rename, color, move or delete the page");
            _cuePageTabs.Children.Add(item);
        }

        // The + button is only added for designer-level users. It is shown in both editions, and
        // only its tooltip changes.
        if (CuePagesShown && IsDesignerLevel)
        {
            Button add = new()
            {
                Content = "+", Background = Brushes.Transparent, Foreground = UiTheme.TextBright, FontSize = 15,
                Height = 24, Width = 28, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center,
                Focusable = false,
            };
            add.Click += async (_, _) => await AddPageAsync();
            ToolTip.SetTip(add, Features.Ultimate ? "New cue page" : "Cue pages are part of VellaVia Ultimate");
            _cuePageTabs.Children.Add(add);
        }

        _hitPageTabs.Children.Clear();
        // In runner mode the quick-hit strip appears only when there is more than one hit page to
        // choose between.
        _hitPageTabs.IsVisible = _hitPages.Count > 1 || IsDesignerLevel;
        for (int i = 0; i < _hitPages.Count; i++)
        {
            int index = i;
            Button item = new()
            {
                Content = _hitPages[i],
                Background = i == _hitPage ? UiTheme.ControlBack : UiTheme.ToolBack,
                Foreground = i == _hitPage ? Brushes.White : UiTheme.TextDim,
                FontSize = 12, FontWeight = i == _hitPage ? FontWeight.Bold : FontWeight.Normal,
                Height = 24, Padding = new Thickness(10, 0), CornerRadius = new CornerRadius(0),
                VerticalContentAlignment = VerticalAlignment.Center, Focusable = false,
            };
            // Changing the hit page rebuilds the tabs to restyle them and re-lays the hit grid.
            item.Click += (_, _) => { _hitPage = index; BuildPageTabs(); LayoutHits(); };
            item.DoubleTapped += (_, _) => RenameHitPageAsync(index);
            item.ContextMenu = HitPageMenu(index);
            item.Tag = "page-tab";
            DraggableTab(_hitPageTabs, item, index, (from, to) =>
            {
                if (!DesignerOnly()) return;
                int step = to > from ? 1 : -1;
                // Uses the same one-step walk as the cue pages, calling MoveHitPage with the
                // direction for each step.
                for (int pos = from; pos != to; pos += step) MoveHitPage(pos, step);
            });
            ToolTip.SetTip(item, "Double-click to rename; right-click for the page menu");
            _hitPageTabs.Children.Add(item);
        }

        if (IsDesignerLevel)
        {
            Button add = new()
            {
                Content = "+", Background = Brushes.Transparent, Foreground = UiTheme.TextBright, FontSize = 15,
                Height = 24, Width = 28, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center,
                Focusable = false,
            };
            add.Click += (_, _) => AddHitPageAsync();
            ToolTip.SetTip(add, "New quick-hit page");
            _hitPageTabs.Children.Add(add);
        }
    }

    /// <summary>Switches the visible page, and with it the cue list rows and the displayed hit grid page.</summary>
    private void ShowCuePage(int index)
    {
        // The index is clamped to a real page, so −3 becomes 0 and 9 with five pages becomes 4.
        // With no pages, Min gives −1 and Max lifts it to 0.
        _cuePage = Math.Max(0, Math.Min(_cuePages.Count - 1, index));
        BuildPageTabs();
        ApplyRowVisibility();
        // The list scrolls back to the top, since the new page's rows replace the old ones.
        _scroll.Offset = new Vector(0, 0);
    }

    /// <summary>Shows the rows for the current cue page; child rows follow their group's own visibility.</summary>
    private void ApplyRowVisibility()
    {
        // `owner` holds the most recent group row as rows are walked in list order, so each nested
        // row is judged by the group above it.
        CueRowView owner = null;
        foreach (CueRowView v in _rows)
        {
            CueItem c = v.Cue;
            // A row that is neither a group nor nested ends the current group.
            if (c.IsContainer) owner = v;
            else if (!c.Nested) owner = null;
            // A child row is hidden inside a collapsed group.
            bool hidden = c.Nested && owner != null && owner.Cue.Collapsed;
            // With pages hidden, the page test is skipped and every row not inside a collapsed
            // group shows.
            v.IsVisible = (!CuePagesShown || c.CuePage == _cuePage) && !hidden;
            // Carry the page's own colour to its row as a quiet tint, so a glance tells which page a cue is on.
            CuePageData page = c.CuePage >= 0 && c.CuePage < _cuePages.Count ? _cuePages[c.CuePage] : null;
            v.PageColor = page != null && page.Color != 0 ? new SolidColorBrush(Color.FromUInt32((uint)page.Color)) : null;
            // The row repaints so a changed tint shows at once.
            v.InvalidateVisual();
        }
    }

    /// <summary>
    /// Rebuilds the list in runner order and reuses the row view already made for each cue, which
    /// keeps its waveform and handlers. Only cues new to the list get a NewRow. Rows of cues that
    /// left the runner are dropped, and so are their selection entries.
    /// </summary>
    private void RebuildRows()
    {
        // A copy is taken because `_rowOf` is cleared on the next line and refilled as rows are
        // placed.
        Dictionary<CueItem, CueRowView> keep = new(_rowOf);
        _rowOf.Clear();
        _rows.Clear();
        _list.Children.Clear();
        for (int i = 0; i < _runner.Cues.Count; i++)
        {
            CueItem cue = _runner.Cues[i];
            if (!keep.TryGetValue(cue, out CueRowView row))
            {
                row = NewRow(cue);
            }
            row.Index = i;
            // Index is zero-based and matches the cue's position in `_runner.Cues`. Number is the
            // one-based figure shown on the row.
            row.Number = i + 1;
            row.IsPlayhead = ReferenceEquals(cue, _runner.Playhead);
            row.IsSelected = _selected.Contains(cue);
            // Clears any drop indicator left over from an earlier drag.
            row.DropLine = 0;
            _rows.Add(row);
            _rowOf[cue] = row;
            _list.Children.Add(row);
        }
        _selected.RemoveWhere(c => !_rowOf.ContainsKey(c));
        ApplyRowVisibility();
    }

    private CueRowView NewRow(CueItem c)
    {
        CueRowView row = new(c) { TimeText = c.IdleTimeText };
        // A waveform is attached only if the cache already holds peaks for that file path.
        if (!c.IsEmpty && c.FilePath != null && _peakCache.TryGetValue(c.FilePath, out float[] peaks)) row.Peaks = peaks;
        row.PointerPressed += Row_PointerPressed;
        row.PointerMoved += Row_PointerMoved;
        row.PointerReleased += Row_PointerReleased;
        // Double-clicking a cue moves the playhead there and fires the cue. Group rows ignore
        // double-clicks.
        row.DoubleTapped += (s, _) =>
        {
            CueRowView r = (CueRowView)s;
            if (r.Cue.IsContainer) return;
            _runner.Playhead = r.Cue;
            _runner.Fire(r.Cue, true);
        };
        return row;
    }

    // ---- selection -------------------------------------------------------------------------------------------

    private void RefreshSelection()
    {
        // Copies membership in `_selected` onto each row's highlight.
        foreach (CueRowView row in _rows) row.IsSelected = _selected.Contains(row.Cue);
    }

    /// <summary>
    /// Passing null clears both the selection and the shift-click anchor.
    /// </summary>
    private void SelectOnly(CueItem c) { _selected.Clear(); if (c != null) _selected.Add(c); _anchor = c; RefreshSelection(); }

    /// <summary>
    /// Filtering runner order returns the selection in list order, not the order it was clicked.
    /// </summary>
    private List<CueItem> SelectedCues() => _runner.Cues.Where(_selected.Contains).ToList();

    /// <summary>
    /// Shows the little mode menu at the pointer. Each mode has its own icon.
    /// </summary>
    private void ShowModeMenu(CueRowView row)
    {
        if (!DesignerOnly()) return;
        CueItem cue = row.Cue;
        // One menu is made and reused. Pressing the mode zone while it is open closes it instead
        // of opening it again.
        _modeMenu ??= new ContextMenu { Placement = PlacementMode.Pointer };
        ContextMenu menu = _modeMenu;
        if (menu.IsOpen) { menu.Close(); return; }
        var items = new List<Control>();
        foreach (CueMode m in new[] { CueMode.PlayOnce, CueMode.AutoFollow, CueMode.LoopForever, CueMode.PlayLoop,
                                      CueMode.LoopThenNext, CueMode.Devamp })
        {
            CueMode mode = m;
            // Devamp is locked outside Ultimate, unless this cue already uses it, so an existing
            // setting is never shown disabled.
            bool locked = mode == CueMode.Devamp && !Features.Ultimate && cue.Mode != CueMode.Devamp;
            MenuItem item = new()
            {
                Header = CueRowView.ModeCaption(mode) + (locked ? "  (Ultimate)" : ""),
                Icon = new CueModeIconView(mode, null),
                IsEnabled = !locked,
                FontWeight = cue.Mode == mode ? FontWeight.Bold : FontWeight.Normal,
            };
            item.Click += (_, _) =>
            {
                // Choosing the mode the cue already has does nothing and adds no undo step.
                if (cue.Mode == mode) return;
                Checkpoint("Play mode");
                // The checkpoint comes before the change. NormalizeLoop then runs against the new
                // mode before the rows repaint.
                cue.Mode = mode; cue.NormalizeLoop(); MarkDirty(); row.Refresh();
            };
            items.Add(item);
        }
        menu.ItemsSource = items;
        menu.Open(row);
    }

    // ---- mouse on the list -----------------------------------------------------------------------------------

    private void Row_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        CueRowView row = (CueRowView)sender;
        PointerPoint pt = e.GetCurrentPoint(row);
        // A right press records the cue for the context menu. A row that is already part of a
        // multi-selection keeps that selection, so the menu acts on all of it.
        if (pt.Properties.IsRightButtonPressed)
        {
            _menuCue = row.Cue;
            if (!_selected.Contains(row.Cue)) SelectOnly(row.Cue);
            return;
        }
        if (!pt.Properties.IsLeftButtonPressed) return;

        // Each control zone acts on this single row and returns before `_pressRow` is set, so
        // these presses never start a drag.
        switch (row.ZoneAt(e.GetPosition(row).X))
        {
            case CueRowView.Zone.Mode:
                ShowModeMenu(row);
                e.Handled = true;
                return;
            case CueRowView.Zone.Edit:
                SelectOnly(row.Cue);
                EditCueAsync(row.Cue);
                e.Handled = true;
                return;
            case CueRowView.Zone.Duplicate:
                SelectOnly(row.Cue);
                DuplicateSelected();
                e.Handled = true;
                return;
            case CueRowView.Zone.Remove:
                SelectOnly(row.Cue);
                RemoveSelectedAsync();
                e.Handled = true;
                return;
        }

        // The gutter: a group row's toggle expands or collapses the group behind it.
        if (row.Cue.IsContainer && e.GetPosition(row).X < 48 + (row.Cue.Nested ? 18 : 0))
        {
            row.Cue.Collapsed = !row.Cue.Collapsed;
            ApplyRowVisibility();
            return;
        }

        KeyModifiers mods = e.KeyModifiers;
        _selectOnRelease = false;
        // Meta toggles the row in or out. Remove returns false when the cue was absent, and then
        // it is added.
        if (mods.HasFlag(KeyModifiers.Meta))
        {
            if (!_selected.Remove(row.Cue)) _selected.Add(row.Cue);
            _anchor = row.Cue;
            RefreshSelection();
        }
        else if (mods.HasFlag(KeyModifiers.Shift) && _anchor != null && _runner.IndexOf(_anchor) >= 0)
        {
            int a = _runner.IndexOf(_anchor), b = row.Index;
            _selected.Clear();
            for (int i = Math.Min(a, b); i <= Math.Max(a, b); i++)
                if (_rows[i].IsVisible) _selected.Add(_runner.Cues[i]);
            RefreshSelection();
        }
        else if (_selected.Contains(row.Cue) && _selected.Count > 1)
        {
            // Deferring the choice until release lets a drag that starts on a selected row carry
            // the whole selection.
            _selectOnRelease = true;   // a press that does not drag collapses the selection down to this row
        }
        else
        {
            SelectOnly(row.Cue);
        }

        // Stores the press so Row_PointerMoved can measure drag distance from it.
        _pressRow = row;
        _pressPoint = e.GetPosition(_list);
        _dragging = false;
    }

    private void Row_PointerMoved(object sender, PointerEventArgs e)
    {
        // Moves count only after a recorded press and while the left button is still held.
        if (_pressRow == null || !e.GetCurrentPoint(_list).Properties.IsLeftButtonPressed) return;
        Point p = e.GetPosition(_list);
        if (!_dragging)
        {
            // A drag begins after 6 px of vertical travel, and only at designer level.
            if (Math.Abs(p.Y - _pressPoint.Y) < 6 || !IsDesignerLevel) return;
            _dragging = true;
            _selectOnRelease = false;
            // If the pressed row is not selected, for example after a Meta toggle took it out, it
            // is dragged alone.
            if (!_selected.Contains(_pressRow.Cue)) SelectOnly(_pressRow.Cue);
        }

        // Near the scroller's top or bottom edge, within HitCellH, each move scrolls 12 px.
        // Scrolling up stops at 0.
        double sy = e.GetPosition(_scroll).Y;
        if (sy < HitCellH) _scroll.Offset = new Vector(0, Math.Max(0, _scroll.Offset.Y - 12));
        else if (sy > _scroll.Bounds.Height - HitCellH) _scroll.Offset = new Vector(0, _scroll.Offset.Y + 12);

        UpdateDropLine(p.Y);
    }

    /// <summary>
    /// The target is the first visible row whose bottom lies below the pointer, and its lower half
    /// means "after". A pointer past the last visible row drops after that row. DropLine 1 draws
    /// above the row and 2 below.
    /// </summary>
    private void UpdateDropLine(double y)
    {
        CueRowView target = null, lastVisible = null;
        bool below = false;
        foreach (CueRowView row in _rows)
        {
            if (!row.IsVisible) continue;
            lastVisible = row;
            if (y < row.Bounds.Bottom)
            {
                target = row;
                below = y > row.Bounds.Y + row.Bounds.Height / 2;
                break;
            }
        }
        if (target == null && lastVisible != null) { target = lastVisible; below = true; }

        foreach (CueRowView row in _rows)
        {
            row.DropLine = ReferenceEquals(row, target) ? (below ? 2 : 1) : 0;
            row.Refresh();
        }

        // With no visible rows there is no target, and −1 cancels the drop on release.
        if (target == null) { _dropIndex = -1; return; }
        // A target at index 4 with the pointer in its lower half gives a drop index of 5.
        int index = target.Index + (below ? 1 : 0);
        // Dropping onto a collapsed group's header lands after the group's last hidden child, not beside the header.
        if (below && target.Cue.IsContainer && target.Cue.Collapsed)
        {
            List<CueItem> kids = _runner.ChildrenOf(target.Cue);
            // The drop index is placed after the last child, so hidden children are never
            // separated from their group.
            if (kids.Count > 0) index = _runner.IndexOf(kids[^1]) + 1;
        }
        _dropIndex = index;
    }

    private void Row_PointerReleased(object sender, PointerReleasedEventArgs e)
    {
        // `_pressRow` is cleared first so stray moves after release are ignored.
        CueRowView pressed = _pressRow;
        _pressRow = null;
        if (_dragging)
        {
            _dragging = false;
            foreach (CueRowView row in _rows) { row.DropLine = 0; row.Refresh(); }
            List<CueItem> items = SelectedCues();
            // Nothing moves unless cues are selected and the last move found a target.
            if (items.Count > 0 && _dropIndex >= 0)
            {
                // A moved cue lands on the page it was dropped in, and so does whatever group it carries with it.
                Checkpoint("Move cues");
                // WithChildren includes the children a group carries, so they move to the drop
                // page along with it.
                if (CuePagesShown) foreach (CueItem moved in _runner.WithChildren(items)) moved.CuePage = _cuePage;
                _runner.Move(items, _dropIndex);
                MarkDirty();
            }
        }
        else if (_selectOnRelease && pressed != null)
        {
            SelectOnly(pressed.Cue);
        }
        // Always reset, whether the gesture ended as a drag, a click or neither.
        _selectOnRelease = false;
    }

    /// <summary>
    /// Marks the playhead row. If the cue sits on another page, it switches to that page, clamped
    /// like ShowCuePage. It expands the group of a nested cue, then scrolls the row into view.
    /// </summary>
    private void OnPlayheadChanged(CueItem cue)
    {
        CueRowView target = null;
        foreach (CueRowView row in _rows)
        {
            row.IsPlayhead = ReferenceEquals(row.Cue, cue);
            if (row.IsPlayhead) target = row;
        }
        if (target == null) return;
        // A triggered cue lives on its own page, so moving the playhead to it moves the page too, and a child cue
        // reveals its own group first so there is something visible to bring into view.
        if (CuePagesShown && target.Cue.CuePage != _cuePage)
        {
            _cuePage = Math.Max(0, Math.Min(_cuePages.Count - 1, target.Cue.CuePage));
            BuildPageTabs();
        }
        if (target.Cue.Nested) { CueItem owner = _runner.ContainerOf(target.Cue); if (owner != null) owner.Collapsed = false; }
        ApplyRowVisibility();
        target.BringIntoView();
    }

    private void MarkDirty()
    {
        // The title is rebuilt only on the first change after a clean state. Every call still
        // repaints all rows.
        if (!_dirty) { _dirty = true; UpdateTitle(); }
        foreach (CueRowView row in _rows) row.Refresh();
    }

    private void UpdateTitle()
    {
        // "Untitled" is used when the show has no file path yet.
        string name = _showPath == null ? "Untitled" : _showName.Text;
        // The title is the edition name and show name, with "(edited)" while dirty and a SHOW
        // RUNNER suffix for non-designers.
        Title = $"{Licensing.EditionName()} — {name}{(_dirty ? " (edited)" : "")}{(Access.IsDesigner ? "" : "  ·  SHOW RUNNER")}";
    }

    // ---- the burger menu and the rest ------------------------------------------------------------------------

    private static MenuItem Item(string header, Action run, bool enabled = true)
    {
        MenuItem item = new() { Header = header, IsEnabled = enabled };
        // Small helper: the menu item runs the given action on click.
        item.Click += (_, _) => run();
        return item;
    }

    private async Task EditCueAsync(CueItem cue)
    {
        if (!DesignerOnly()) return;
        if (cue == null) return;
        // The snapshot is taken before the dialog opens but pushed only if the dialog saves, so a
        // cancel leaves the undo stack untouched.
        ShowSnapshot before = UndoStack.Take(_runner, "Edit cue");
        float[] peaks = !cue.IsEmpty && cue.FilePath != null && _peakCache.TryGetValue(cue.FilePath, out float[] p) ? p : null;
        CueEditorWindow editor = new(cue, isHit: false, _master, peaks);
        // The editor's test sends, DMX tests and exports are wired back to this window's own
        // senders and ExportAsync.
        editor.TestSend = s => _sender.SendNow(s, "Test", false);
        editor.TestDmx = TestDmxNow;
        editor.Export = (owner, copy, format, convert) => ExportAsync(copy, false, format, convert, owner, cue);
        await editor.ShowDialog(this);
        if (!editor.Saved) { return; }

        _undo.Push(before);
        // The cue is stamped only when the editor flagged its file as changed.
        if (cue.FileChanged) cue.StampFile();
        if (_rowOf.TryGetValue(cue, out CueRowView row))
        {
            row.TimeText = cue.IdleTimeText;
            // Cached peaks for the new file are attached. Otherwise a non-empty cue's old waveform
            // is cleared, and an empty cue's row is left as it was.
            if (!cue.IsEmpty && cue.FilePath != null && _peakCache.TryGetValue(cue.FilePath, out float[] reloaded)) row.Peaks = reloaded;
            else if (!cue.IsEmpty) row.Peaks = null;
        }
        MarkDirty();
        LoadWaveforms();
    }

    /// <summary>The index a new cue goes in at: just after the rows the operator has selected, and last of all
    /// when nothing is selected.</summary>
    private int InsertIndex()
    {
        List<CueItem> sel = SelectedCues();
        // Returns −1 when nothing is selected. Otherwise it returns one past the last cue that
        // WithChildren yields, so a selected group's children stay ahead of the new cues.
        return sel.Count == 0 ? -1 : _runner.IndexOf(_runner.WithChildren(sel).Last()) + 1;
    }

    private async Task AddFilesAsync()
    {
        if (!DesignerOnly()) return;
        // Several files can be picked. Entries with no local path are dropped before import.
        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add sound files", AllowMultiple = true,
            FileTypeFilter = new[] { AudioFiles.PickerType,
                new FilePickerFileType("All files") { Patterns = new[] { "*" } } },
        });

        await AddFilePathsAsync(files.Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).ToList());
    }

    /// <summary>
    /// Imports a set of files as cues.
    /// Asks whether to import each file's own details or to use the current default set.
    /// </summary>
    private async Task AddFilePathsAsync(List<string> paths)
    {
        // A non-designer or an empty path list returns at once, before any profile prompt.
        if (!DesignerOnly() || paths.Count == 0) return;
        (bool proceed, AppSettings details) = await PickImportProfileAsync(paths.Count);
        if (!proceed) { return; }

        List<CueItem> added = new();
        List<string> failed = new();
        int done = 0;
        try
        {
            foreach (string path in paths)
            {
                done++;
                // Progress is (done − 1) / count: the second of three files shows one third. A
                // single file passes −1.
                SetBusy("Importing file: " + Path.GetFileName(path) + (paths.Count > 1 ? $"  ({done} of {paths.Count})" : ""),
                    paths.Count > 1 ? (double)(done - 1) / paths.Count : -1);
                try
                {
                    string file = path;
                    // Reading the file for its length and waveform is the slow part, so it runs off the UI thread and
                    // the busy overlay above stays up and keeps painting until every file is in.
                    CueItem cue = await Task.Run(() => new CueItem(file));
                    // New cues join the page currently shown.
                    cue.CuePage = _cuePage;
                    ApplyDefaults(cue, false, details);
                    added.Add(cue);
                }
                catch (Exception ex)
                {
                    // A failed file is logged and listed, and the loop goes on with the others.
                    Log.Warn("Couldn't add " + path, ex);
                    failed.Add(Path.GetFileName(path));
                }
            }
        }
        finally
        {
            // The busy overlay is cleared even if an exception escapes the loop.
            SetBusy(null, -1);
        }
        if (added.Count > 0)
        {
            Checkpoint(added.Count == 1 ? "Add cue" : "Add cues");
            // Successful cues go in as one block at InsertIndex and replace the current selection.
            _runner.Insert(InsertIndex(), added);
            _selected.Clear();
            foreach (CueItem c in added) _selected.Add(c);
            RefreshSelection();
            MarkDirty();
            LoadWaveforms();
        }
        // Failures are reported only after the successful cues are already in the list.
        if (failed.Count > 0) await Dialogs.Tell(this, "Add sound files", "These couldn't be opened:\n" + string.Join("\n", failed));
    }
}
