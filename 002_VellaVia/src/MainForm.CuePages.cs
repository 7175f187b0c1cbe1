using System.Collections;
using System.Drawing.Drawing2D;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using NAudio.Midi;
using NAudio.Wave;

namespace VellaVia;

/// <summary>
/// The main window.
/// </summary>
public partial class MainForm : Form, IStageConsole
{
    // ---- timecode out ------------------------------------------------------

    private void HandleTimecodeOsc(string[] parts, OscMessage msg)
    {
        if (!Features.Ultimate || parts.Length < 2) return;
        var action = parts[1];
        switch (action)
        {
            case "start": case "play": TcOut.Start(); break;
            case "stop": TcOut.Stop(); break;
            case "toggle": if (TcOut.Running) TcOut.Stop(); else TcOut.Start(); break;
            case "run":
                // A value of 0.5 or more starts and anything lower stops, so 1 starts and 0 stops.
                if (msg.TryGetNumber(out var run, out _)) { if (run >= .5) TcOut.Start(); else TcOut.Stop(); }
                break;
            case "goto": case "locate":
                // Extra address parts are joined with colons, so ".../goto/01/02/03/04" reads as
                // "01:02:03:04". With no extra parts, the first string argument is used.
                string timecode = parts.Length >= 3 ? string.Join(":", parts.Skip(2)) : msg.FirstString();
                if (TimecodeValue.TryParse(timecode, out var tv))
                {
                    // The locate always runs at the output's current rate, whatever rate the
                    // parsed text carried.
                    tv.RateCode = TcOut.RateCode;
                    TcOut.Locate(tv);
                }
                break;
        }
    }

    /// <summary>Start/stop from MIDI notes.</summary>
    private void TimecodeOutMidiNote(int note)
    {
        if (!TcOutActive) return;
        // These are two separate checks, so a note set as both the start and the stop note starts
        // and then stops.
        if (note == Settings.TcOutMidiStartNote) TcOut.Start();
        if (note == Settings.TcOutMidiStopNote) TcOut.Stop();
    }

    /// <summary>Start/stop from an incoming DMX channel crossing the on threshold.</summary>
    private void TimecodeOutDmx(int channel, int oldValue, int newValue)
    {
        // A channel of zero or below turns DMX control off.
        if (!TcOutActive || Settings.TcOutDmxChannel <= 0 || channel != Settings.TcOutDmxChannel) return;
        // 128 is the on threshold, and only a crossing acts. For example, 100→200 starts, 200→150
        // does nothing and 150→90 stops, so a held level never restarts the clock.
        bool was = oldValue >= 128, now = newValue >= 128;
        if (now == was) return;
        if (now) TcOut.Start(); else TcOut.Stop();
    }

    /// <summary>
    /// The strip also shows in other editions when a show already has more than one page.
    /// </summary>
    private bool CuePagesShown => Features.Ultimate || _cuePages.Count > 1;

    /// <summary>
    /// 26 logical pixels, scaled for the current DPI.
    /// </summary>
    private int CuePageTabsHeight => CuePagesShown ? LogicalToDeviceUnits(26) : 0;

    private void SetUpCuePages()
    {
        cuePageTabs = new PageTabStrip { Visible = false };
        _listHost.Controls.Add(cuePageTabs);
        cuePageTabs.BringToFront();
        cuePageTabs.SelectedIndexChanged += (_, _) => ShowCuePage(cuePageTabs.SelectedIndex);
        cuePageTabs.AddClicked += (_, _) => AddCuePage();
        cuePageTabs.TabDoubleClicked += i => RenameCuePage(i);
        cuePageTabs.TabRightClicked += (i, p) => ShowCuePageMenu(i, p);
        cuePageTabs.TabMoved += MoveCuePage;
        RefreshCuePageTabs();
    }

    private void MoveCuePage(int from, int to)
    {
        if (!UltimateOnly("Cue pages")) return;
        // Page indices are positional, so swap one step at a time keeping
        // every cue attached to the page it was on.
        var step = to > from ? 1 : -1;
        // Moving page 0 to 3 swaps (0,1), (1,2) and (2,3). The page ends at 3 and the pages
        // between move down one.
        for (int i = from; i != to; i += step)
            SwapCuePages(i, i + step);
    }

    /// <summary>Push page names, colours and the selected tab onto the tab strip.</summary>
    private void RefreshCuePageTabs()
    {
        if (cuePageTabs == null) return;
        // This clamps the viewed page into range. With no pages it becomes 0.
        _cuePage = Math.Max(0, Math.Min(_cuePages.Count - 1, _cuePage));
        cuePageTabs.SetPages(_cuePages.Select(p => p.Name), _cuePage);
        // A stored colour of 0 means no colour.
        cuePageTabs.SetColors(_cuePages.Select(p => p.Color == 0 ? Color.Empty : Color.FromArgb(p.Color)));
        var shown = CuePagesShown;
        if (cuePageTabs.Visible != shown)
        {
            cuePageTabs.Visible = shown;
            LayoutListHost();   // the strip takes its space off the top
        }
    }

    private void ShowCuePage(int index)
    {
        index = Math.Max(0, Math.Min(_cuePages.Count - 1, index));
        // Reselecting the page already shown only re-applies visibility. It keeps the selection
        // and the scroll position.
        if (index == _cuePage && cuePageTabs != null && cuePageTabs.SelectedIndex == index)
        {
            ApplyRowVisibility();
            return;
        }
        _cuePage = index;
        ClearSelection();     // a hidden cue must not stay selected behind another page
        flpPlaylist.SuspendLayout();
        ApplyRowVisibility();
        flpPlaylist.ResumeLayout(true);
        // Scroll to the top first, then bring the playhead into view if it is on this page.
        flpPlaylist.AutoScrollPosition = new Point(0, 0);
        if (_playheadRow != null && _playheadRow.Visible) flpPlaylist.ScrollControlIntoView(_playheadRow);
        RefreshCuePageTabs();
        UpdateListEnd();
        SyncListScroll();
    }

    private string CuePageName(int index) =>
        index >= 0 && index < _cuePages.Count ? _cuePages[index].Name : "";

    private bool UltimateOnly(string feature)
    {
        // The designer check runs before the edition check, so non-designers get no locked-feature
        // prompt.
        if (!DesignerOnly()) return false;
        if (Features.Ultimate) return true;
        EditionUi.ShowLocked(this, feature, Edition.Ultimate);
        return false;
    }

    private void AddCuePage()
    {
        if (!UltimateOnly("Cue pages")) return;
        var name = AskPageName("New cue page", $"Page {_cuePages.Count + 1}");
        if (name == null) return;
        _cuePages.Add(new CuePageData { Name = name });
        RefreshCuePageTabs();
        ShowCuePage(_cuePages.Count - 1);
        MarkDirty();
    }

    private void RenameCuePage(int index)
    {
        if (index < 0 || index >= _cuePages.Count || !UltimateOnly("Cue pages")) return;
        var name = AskPageName("Rename cue page", _cuePages[index].Name);
        if (name == null || name == _cuePages[index].Name) return;
        _cuePages[index].Name = name;
        RefreshCuePageTabs();
        MarkDirty();
    }

    private void ShowCuePageMenu(int index, Point screenLocation)
    {
        if (!Access.IsDesigner) return;
        cmsCuePage.Items.Clear();
        cmsCuePage.Items.Add("Rename…", null, (_, _) => RenameCuePage(index));
        var color = new ToolStripMenuItem("Color");
        color.DropDownItems.Add("Standard", null, (_, _) => SetCuePageColor(index, Color.Empty));
        foreach (var c in ColorSwatches.Palette.Skip(2))   // the no-color entries head the list
        {
            var chosen = c;
            var bmp = new Bitmap(LogicalToDeviceUnits(16), LogicalToDeviceUnits(16));
            using (var g = Graphics.FromImage(bmp))
            using (var b = new SolidBrush(chosen))
                g.FillRectangle(b, 0, 0, bmp.Width, bmp.Height);
            color.DropDownItems.Add(new ToolStripMenuItem("", bmp, (_, _) => SetCuePageColor(index, chosen)) { AutoSize = true });
        }
        cmsCuePage.Items.Add(color);
        cmsCuePage.Items.Add(new ToolStripSeparator());
        cmsCuePage.Items.Add("◀  Move left", null, (_, _) => SwapCuePages(index, index - 1));
        // Items[^1] is the item just added.
        cmsCuePage.Items[^1].Enabled = index > 0;
        cmsCuePage.Items.Add("Move right  ▶", null, (_, _) => SwapCuePages(index, index + 1));
        cmsCuePage.Items[^1].Enabled = index < _cuePages.Count - 1;
        cmsCuePage.Items.Add(new ToolStripSeparator());
        cmsCuePage.Items.Add("Delete page…", null, (_, _) => DeleteCuePage(index));
        // The last remaining page can't be deleted. DeleteCuePage checks this as well.
        cmsCuePage.Items[^1].Enabled = _cuePages.Count > 1;
        cmsCuePage.Show(screenLocation);
    }

    private void SetCuePageColor(int index, Color c)
    {
        if (index < 0 || index >= _cuePages.Count || !UltimateOnly("Cue pages")) return;
        // Color.Empty is stored as 0, which is read everywhere as "no page colour".
        _cuePages[index].Color = c == Color.Empty ? 0 : c.ToArgb();
        RefreshCuePageTabs();
        ApplyRowVisibility();            // recolour the rows / their tints
        MarkDirty();
    }

    private void SwapCuePages(int a, int b)
    {
        if (a < 0 || b < 0 || a >= _cuePages.Count || b >= _cuePages.Count || !UltimateOnly("Cue pages")) return;
        (_cuePages[a], _cuePages[b]) = (_cuePages[b], _cuePages[a]);
        foreach (var r in GetRows())
            if (r.Cue.CuePage == a) r.Cue.CuePage = b; else if (r.Cue.CuePage == b) r.Cue.CuePage = a;
        // The viewed page follows the swap, so the same page stays on screen.
        if (_cuePage == a) _cuePage = b; else if (_cuePage == b) _cuePage = a;
        RenumberRows();
        RefreshCuePageTabs();
        MarkDirty();
    }

    /// <summary>Remove a page; its cues move to a neighbouring page (or go, if you say so).</summary>
    private void DeleteCuePage(int index)
    {
        if (_cuePages.Count <= 1 || index < 0 || index >= _cuePages.Count || !UltimateOnly("Cue pages")) return;
        var doomed = GetRows().Where(r => r.Cue.CuePage == index).ToList();
        // Deleting page 0 sends its cues to page 1. The shift loop below then turns that into page
        // 0, the page's new index.
        int target = index > 0 ? index - 1 : 1;
        var choices = new List<DialogChoice>();
        if (doomed.Count > 0)
        {
            choices.Add(new($"move", $"Move its {doomed.Count} cue{(doomed.Count == 1 ? "" : "s")} to \"{_cuePages[target].Name}\"", ChoiceStyle.Go));
            choices.Add(new("delete", "Delete them too", ChoiceStyle.Danger));
        }
        else choices.Add(new("delete", "Delete", ChoiceStyle.Danger));
        // Cancel is both the default and the cancel answer, so Enter or Esc deletes nothing.
        choices.Add(new("cancel", "Cancel", ChoiceStyle.Cancel) { IsCancel = true, IsDefault = true });
        var answer = StageDialog.Ask(this, "Cue pages", $"Delete the page \"{_cuePages[index].Name}\"?",
            doomed.Count == 0 ? "It has no cues." : "(Ctrl+Z undoes this.)", DialogTone.Warning, choices);
        // Only "cancel" stops here. Any key other than "delete" moves the cues.
        if (answer.Key == "cancel") return;
        if (answer.Key == "delete")
            foreach (var r in doomed) RemoveRowNoRenumber(r);
        else
            foreach (var r in doomed) r.Cue.CuePage = target;

        // Everything after it shifts down one to stay where it was.
        foreach (var r in GetRows())
            if (r.Cue.CuePage > index) r.Cue.CuePage--;
        _cuePages.RemoveAt(index);
        // If the viewed page was deleted, the same index now shows the next page, clamped to the
        // end. Viewing page 2 of 3 and deleting it leaves page 1 shown.
        _cuePage = Math.Max(0, Math.Min(_cuePages.Count - 1, _cuePage > index ? _cuePage - 1 : _cuePage));
        RenumberRows();
        RefreshCuePageTabs();
        // A removed playhead row has been disposed or cleared to null, so the playhead falls back
        // to the first row.
        SetPlayhead((_playheadRow != null && !_playheadRow.IsDisposed) ? _playheadRow : GetRows().FirstOrDefault());
        MarkDirty();
    }

    /// <summary>Dispose a row without renumbering (the caller does a batch later).</summary>
    private void RemoveRowNoRenumber(CueRow row)
    {
        // A row that is already disposed is ignored, so removing it twice does nothing.
        if (row.IsDisposed) return;
        // Follows, audio and the editor are dealt with before the row is disposed. Clearing the
        // playhead and the selection keeps no reference to a disposed row.
        CancelFollowsFrom(row);               // a cued next must not fire from a Follow of a cue that is gone
        _engine.StopCue(row.Cue);
        CloseEditor(row.Cue);
        if (_playheadRow == row) _playheadRow = null;
        flpPlaylist.Controls.Remove(row);
        _selection.Remove(row);
        row.Dispose();
    }

    /// <summary>Move cues to a page's end. The order list stays one story, so
    /// the cues are placed right after the last cue of that page.</summary>
    private void MoveCuesToPage(List<CueRow> targets, int page)
    {
        if (targets.Count == 0 || !UltimateOnly("Cue pages")) return;
        var moving = WithChildren(targets);
        var rest = GetRows().Where(r => !moving.Contains(r)).ToList();
        // The story is sorted by page, so the last remaining row on this page or an earlier one
        // marks the page's end. With pages [0,0,1,2] and a move to page 1, this finds index 2 and
        // the moved rows go right after it.
        int lastOfPage = rest.FindLastIndex(r => r.Cue.CuePage <= page);   // -1 = put them first

        var order = rest.Take(lastOfPage + 1).Concat(moving).Concat(rest.Skip(lastOfPage + 1)).ToList();
        foreach (var r in moving)
        {
            r.Cue.CuePage = page;
            // A nested cue only belongs to a floor above it: if the container is
            // staying behind (or the page was chosen per cue), the child becomes
            // a normal cue instead of a dangling piece of someone else's floor.
            if (r.Cue.Nested && !moving.Contains(ContainerOf(r))) r.Cue.Nested = false;
        }
        ApplyOrder(order);
        RenumberRows();
        // The count covers only the chosen cues, not the children pulled in with them.
        FlashStatus($"{targets.Count} cue{(targets.Count == 1 ? "" : "s")} moved to \"{CuePageName(page)}\"");
        MarkDirty();
    }

    /// <summary>Copy cues (and their whole nested block, when a container is
    /// copied) onto another page. The copies go to that page's end like moves do.</summary>
    private void CopyCuesToPage(List<CueRow> targets, int page)
    {
        if (targets.Count == 0 || !UltimateOnly("Cue pages")) return;
        var sources = WithChildren(targets);
        // The finally block resets the flag even if a copy fails partway through.
        _keepItemPage = true;   // keep the page set on the copies while adding them
        try
        {
            foreach (var r in sources)
            {
                var copy = r.Cue.Clone();
                copy.CuePage = page;
                copy.Triggers.DisableAll();   // a copied cue must not answer to the source's keys
                // A child copied without its container starts unnested, like a move.
                if (copy.Nested && !sources.Contains(ContainerOf(r))) copy.Nested = false;
                // -1 adds the row at the end, as in NewContainer.
                AddRow(copy, -1);
            }
        }
        finally { _keepItemPage = false; }
        RenumberRows();
        SizeRows();
        FlashStatus($"{targets.Count} cue{(targets.Count == 1 ? "" : "s")} copied to \"{CuePageName(page)}\"");
        MarkDirty();
    }

    /// <summary>Fill a submenu with the pages to move/copy to. Moving to the
    /// current page is disabled.</summary>
    private void FillPageMenu(ToolStripMenuItem menu, bool copy)
    {
        menu.DropDownItems.Clear();
        for (int i = 0; i < _cuePages.Count; i++)
        {
            int page = i;
            var item = new ToolStripMenuItem(_cuePages[i].Name);
            if (_cuePages[i].Color != 0)
            {
                var bmp = new Bitmap(LogicalToDeviceUnits(12), LogicalToDeviceUnits(12));
                using (var g = Graphics.FromImage(bmp))
                using (var b = new SolidBrush(Color.FromArgb(_cuePages[i].Color)))
                    g.FillRectangle(b, 0, 0, bmp.Width, bmp.Height);
                item.Image = bmp;
            }
            // Copying onto the current page is allowed, but moving there is not.
            item.Enabled = copy || i != _cuePage;
            item.Click += (_, _) =>
            {
                // Targets are worked out when the item is clicked, not when the menu is built.
                var rows = MenuTargets(MenuRow());
                if (copy) CopyCuesToPage(rows, page);
                else MoveCuesToPage(rows, page);
            };
            menu.DropDownItems.Add(item);
        }
        menu.DropDownItems.Add(new ToolStripSeparator());
        menu.DropDownItems.Add("New page…", null, (_, _) =>
        {
            // Targets are taken before the name dialog opens.
            var rows = MenuTargets(MenuRow());
            if (!UltimateOnly("Cue pages")) return;
            var name = AskPageName("New cue page", $"Page {_cuePages.Count + 1}");
            if (name == null) return;
            _cuePages.Add(new CuePageData { Name = name });
            RefreshCuePageTabs();
            if (copy) CopyCuesToPage(rows, _cuePages.Count - 1);
            else MoveCuesToPage(rows, _cuePages.Count - 1);
        });
    }

    /// <summary>OSC: page/N (1-based), page/next, page/previous, page/<name>.</summary>
    private void HandleCuePageOsc(string[] parts, OscMessage msg)
    {
        string word = parts.Length >= 3 ? parts[2] : "";
        // "next" stops at the last page and "previous" stops at the first.
        if (word == "next") { ShowCuePage(Math.Min(_cuePages.Count - 1, _cuePage + 1)); return; }
        if (word == "previous" || word == "prev") { ShowCuePage(Math.Max(0, _cuePage - 1)); return; }
        // A bare page address takes a 1-based number argument, rounded to the nearest whole
        // number.
        if (word == "") { if (msg.TryGetNumber(out var n, out _)) ShowCuePage((int)Math.Round(n) - 1); return; }
        // The number is 1-based and ShowCuePage clamps it, so page/0 gives the first page and
        // page/99 the last.
        if (int.TryParse(word, out var num)) { ShowCuePage(num - 1); return; }
        // Names match ignoring case, with or without spaces, so "acttwo" finds "Act Two". The
        // first match wins.
        int byName = _cuePages.FindIndex(p => string.Equals(p.Name.Replace(" ", ""), word, StringComparison.OrdinalIgnoreCase)
            || string.Equals(p.Name, word, StringComparison.OrdinalIgnoreCase));
        if (byName >= 0) ShowCuePage(byName);
    }

    /// <summary>Reorder the story only where it changes: each index that is
    /// already in place costs nothing, so short lists settle quickly.</summary>
    private void ApplyOrder(List<CueRow> order)
    {
        flpPlaylist.SuspendLayout();
        for (int i = 0; i < order.Count; i++)
        {
            // Only rows out of place are moved.
            if (flpPlaylist.Controls.GetChildIndex(order[i]) != i)
                flpPlaylist.Controls.SetChildIndex(order[i], i);
        }
        flpPlaylist.ResumeLayout(false);
    }

    /// <summary>Pages rule the order of the story: a stable sort that keeps the
    /// list order inside each page.</summary>
    private void SortRowsByPage()
    {
        var all = GetRows();
        foreach (var r in all)
        {
            // Out-of-range pages are clamped before sorting, so a cue on page 5 of 3 goes to the
            // last page.
            if (r.Cue.CuePage >= _cuePages.Count) r.Cue.CuePage = _cuePages.Count - 1;
            if (r.Cue.CuePage < 0) r.Cue.CuePage = 0;
        }
        // Sorting by page and then by original position keeps the list order within each page.
        // Pages [1,0,1,0] keep their rows in the same relative order.
        var ordered = all.Select((r, i) => (r, i)).OrderBy(x => x.r.Cue.CuePage).ThenBy(x => x.i).Select(x => x.r).ToList();
        // The list is only reordered when the order actually changes.
        if (!ordered.SequenceEqual(all)) ApplyOrder(ordered);
    }

    // ---- container cues -----------------------------------------------------

    /// <summary>Clean up the story's nesting after rows moved around: a
    /// container cue is never nested, and nested cues ride on the floor they
    /// sit on (the nearest container above). No-op while a row drag is mid-air.</summary>
    private void NormalizeNesting(bool force = false)
    {
        if (_orderBeforeDrag != null && !force) return;   // let the drop land first
        CueItem floor = null;
        foreach (var row in GetRows())
        {
            var cue = row.Cue;
            // A container starts a new floor. An unnested cue ends the floor, and a nested cue
            // with no container above becomes a normal cue.
            if (cue.IsContainer) { cue.Nested = false; floor = cue; continue; }
            if (!cue.Nested) { floor = null; continue; }
            if (floor == null) cue.Nested = false;         // no container above: a normal cue
            else cue.CuePage = floor.CuePage;              // a floor belongs to one page
        }
    }

    /// <summary>The container a nested cue floor rides on, or null.</summary>
    private CueRow ContainerOf(CueRow row)
    {
        if (row == null || !row.Cue.Nested) return null;
        var rows = GetRows();
        // This walks upward and stops at the first row that is neither nested nor a container.
        for (int i = rows.IndexOf(row) - 1; i >= 0; i--)
        {
            if (rows[i].Cue.IsContainer) return rows[i];
            if (!rows[i].Cue.Nested) return null;
        }
        return null;
    }

    /// <summary>The cues directly under a container (its nested block).</summary>
    private List<CueRow> ChildrenOf(CueRow container)
    {
        var list = new List<CueRow>();
        if (container == null || !container.Cue.IsContainer) return list;
        var rows = GetRows();
        for (int i = rows.IndexOf(container) + 1; i < rows.Count; i++)
        {
            // The block ends at the first unnested row. Containers are never nested, so the next
            // container ends it too.
            if (!rows[i].Cue.Nested) break;
            list.Add(rows[i]);
        }
        return list;
    }

    /// <summary>Targets plus the children of any container among them (a copied
    /// container comes with its floor). In story order, like MenuTargets.</summary>
    private List<CueRow> WithChildren(IEnumerable<CueRow> rows)
    {
        var wanted = new HashSet<CueRow>();
        foreach (var r in rows)
        {
            wanted.Add(r);
            if (r.Cue.IsContainer) foreach (var c in ChildrenOf(r)) wanted.Add(c);
        }
        // Results come back in story order with no duplicates, whatever order the input had.
        return GetRows().Where(r => wanted.Contains(r)).ToList();
    }

    /// <summary>A cue is skipped on the way through when it, or the container
    /// it rides on, is disabled (the container's whole floor goes with it).</summary>
    private bool IsSkipped(CueRow row)
    {
        if (row.Cue.Disabled) return true;
        if (row.Cue.Nested)
        {
            var container = ContainerOf(row);
            if (container != null && container.Cue.Disabled) return true;
        }
        return false;
    }

    private int NestIndent => LogicalToDeviceUnits(28);

    /// <summary>Show/hide/indent rows for the current page and collapsed
    /// containers, recolour every row from its page, and refresh the
    /// containers' child counts. Cheap: run it after any list edit before the
    /// tile layout runs.</summary>
    private void ApplyRowVisibility()
    {
        var shown = CuePagesShown;
        int rowWidth = RowWidth();
        CueRow floor = null;                 // the container the nested cue below rides on
        var counts = new Dictionary<CueRow, int>();
        foreach (var r in GetRows())
        {
            var cue = r.Cue;
            if (cue.IsContainer)
            {
                floor = r;
                counts[r] = 0;
            }
            else if (!cue.Nested)
                floor = null;
            else if (floor != null)
                counts[floor]++;

            // Children of a collapsed container stay hidden even on their own page.
            bool insideCollapsed = cue.Nested && floor != null && floor.Cue.Collapsed;
            // Without the page strip, every page's cues show.
            bool visible = (!shown || cue.CuePage == _cuePage) && !insideCollapsed;
            if (r.Visible != visible) r.Visible = visible;
            int indent = cue.Nested ? NestIndent : 0;
            if (r.Margin.Left != indent) r.Margin = new Padding(indent, 0, 0, 3);
            // The width shrinks by the indent, so indented rows end at the same right edge.
            int width = rowWidth - indent;
            if (r.Width != width) r.Width = width;
            // A page index out of range gives no tint.
            var tint = cue.CuePage >= 0 && cue.CuePage < _cuePages.Count && _cuePages[cue.CuePage].Color != 0
                ? Color.FromArgb(_cuePages[cue.CuePage].Color) : Color.Empty;
            if (r.PageColor != tint) { r.PageColor = tint; r.Invalidate(); }
        }
        foreach (var kv in counts)
            if (kv.Key.ChildCount != kv.Value)
            {
                kv.Key.ChildCount = kv.Value;
                kv.Key.RefreshFromCue();
            }
    }

    /// <summary>The story cue an OSC command should act on: its own row, or the
    /// container above it while it sits inside a collapsed container.</summary>
    private CueRow VisibleRowFor(CueRow row)
    {
        // A row hidden only because it is on another page is returned as it is.
        if (row != null && !row.Visible && row.Cue.Nested)
        {
            var container = ContainerOf(row);
            if (container != null && container.Cue.Collapsed) return container;
        }
        return row;
    }

    /// <summary>Open/close a container: its nested cues hide or show.</summary>
    private void ToggleCollapse(CueRow container)
    {
        if (container == null || !container.Cue.IsContainer) return;
        container.Cue.Collapsed = !container.Cue.Collapsed;
        container.Invalidate();          // the expander triangle turns
        flpPlaylist.SuspendLayout();
        ApplyRowVisibility();
        flpPlaylist.ResumeLayout(true);
        SetPlayhead(_playheadRow);       // the marker may have been on a child below
        UpdateListEnd();
        // Only designers mark the show as changed here. The title is updated just on the first
        // change.
        if (Access.IsDesigner && !_dirty) { _dirty = true; UpdateTitle(); }
    }

    /// <summary>Make a container cue, inserted before the given row (or at the
    /// end); the caller names it.</summary>
    private CueRow NewContainer(CueRow insertBefore, string name)
    {
        var cue = CueItem.CreateContainer(name);
        // -1 adds the container at the end.
        int position = insertBefore == null ? -1 : flpPlaylist.Controls.GetChildIndex(insertBefore);
        return AddRow(cue, position);
    }

    /// <summary>The Cue menu's "New Container": a container with no cues yet —
    /// drag cues in (they land after it) or wrap a selection afterwards.</summary>
    private void AddEmptyContainer()
    {
        if (!UltimateOnly("Container cues")) return;
        var name = StageDialog.AskText(this, "New container cue", "Name", "Group");
        if (name == null) return;
        var row = NewContainer(null, name);
        RenumberRows();
        SizeRows();
        flpPlaylist.ScrollControlIntoView(row);
        MarkDirty();
    }
}
