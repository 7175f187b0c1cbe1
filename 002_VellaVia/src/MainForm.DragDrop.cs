using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;
using NAudio.Midi;
using NAudio.Wave;

namespace VellaVia
{
    public partial class MainForm
    {
        private void Relink(CueItem item)
        {
            if (!DesignerOnly()) return;
            if (!item.IsMissing) return;
            string file = null;
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "Find \"" + item.MissingFileName + "\"";
                dlg.Filter = dlgAddAudio.Filter;
                dlg.FileName = item.MissingFileName;
                // A missing path yields no folder, and the dialog then opens in its default place.
                string oldDir = Path.GetDirectoryName(item.MissingPath ?? "");
                if (!string.IsNullOrEmpty(oldDir) && Directory.Exists(oldDir)) dlg.InitialDirectory = oldDir;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                file = dlg.FileName;
            }
            // The cue's editor is closed before its file changes, so no editor keeps showing the
            // cue as it was.
            CloseEditor(item);
            // On failure, nothing else is relinked and the show isn't marked as changed.
            try { item.AssignFile(file, keepTrim: true); }
            catch (Exception ex) { StageMessageBox.Show(this, "Couldn't open \"" + Path.GetFileName(file) + "\":" + "\r\n" + ex.Message, "Relink", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            string dir = Path.GetDirectoryName(file);
            int moved = 0;
            // Other missing cues are matched by file name in the folder just chosen. One that
            // fails to open is skipped silently and isn't counted.
            foreach (var other in AllCueItems().Where(c => c.IsMissing).ToList())
            {
                string cand = Path.Combine(dir, other.MissingFileName);
                if (!File.Exists(cand)) continue;
                try { CloseEditor(other); other.AssignFile(cand, keepTrim: true); moved++; } catch { }
            }
            if (ScriptMissing)
            {
                // A missing script is matched the same way, by its file name in that folder.
                string cand = Path.Combine(dir, Path.GetFileName(_scriptFile));
                if (File.Exists(cand))
                {
                    _scriptFile = cand; _scriptView?.ScriptChanged(); Log.Info("Script relinked with the sound files: " + cand);
                    FlashStatus("The script was found in that folder too");
                }
            }
            RefreshAllCues();
            MarkDirty();
            // The remaining count is taken after all the relinking above.
            if (moved > 0) { int still = MissingCount(); StageMessageBox.Show(this, "Also relinked " + moved + " other missing file" + (moved == 1 ? "" : "s") + " found in that folder." + (still > 0 ? "\r\n" + still + " still missing." : ""), "Relink", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }

        /// Opens the quick hits' audio files ahead so the first time each is pressed it starts straight away instead of stopping to open the file.
        private void PrepareHits() { try { PreparedSources.SetHits(hitGrid.Hits.Select(b => b.Item)); } catch (Exception ex) { Log.Warn("Opening the quick hits ahead failed (they open when they're pressed).", ex); } }

        /// Re-renders every cue row and quick hit from its cue.
        private void RefreshAllCues()
        {
            foreach (var row in GetRows()) row.RefreshFromCue();
            foreach (var hb in GetHitButtons()) UpdateHitButtonText(hb);
            UpdateTransportState();
        }

        /// Opens one cue's fields in the cue editor.
        private void OpenRowEditor(CueRow row)
        {
            OpenEditor(row.Cue, false, "/cue/" + row.Number, () => RowEdited(row));
        }

        private void RowEdited(CueRow row)
        {
            // An editor can apply after its row has been disposed, and then nothing is refreshed.
            if (row.IsDisposed) return;
            AcceptChangedFileAfterEdit(row.Cue);
            // A disabled cue doesn't play, so nothing follows from it any more.
            if (row.Cue.Disabled) CancelFollowsFrom(row);
            row.RefreshFromCue(); UpdateTransportState();
        }

        private void OpenEditor(CueItem item, bool isQuickHit, string oscBase, Action onApplied)
        {
            if (!DesignerOnly()) return;
            // There is one editor per cue, and a second open brings the existing one forward.
            if (_editors.TryGetValue(item, out var existing) && !existing.IsDisposed) { existing.Activate(); return; }
            var form = new CueEditorForm(item, _master, _midi, _tc, _artNet, isQuickHit, oscBase, _previewDevice);
            form.AddRendered = (file, newName) => AddRenderedCue(item, newName, file);
            form.Applied += (s, e) => { onApplied?.Invoke(); MarkDirty(); };
            // Live changes refresh the row without marking the show as changed.
            form.LiveChanged += (s, e) => onApplied?.Invoke();
            // Removing the entry on close lets the cue get a new editor. CloseEditor and
            // CloseAllEditors rely on this.
            form.FormClosed += (s, e) => _editors.Remove(item);
            _editors[item] = form;
            form.Show(this);
        }

        private void CloseEditor(CueItem item)
        {
            if (_editors.TryGetValue(item, out var form)) form.Close();
        }

        private void CloseAllEditors()
        {
            // Copied first, because each Close removes its entry from _editors through FormClosed.
            foreach (var form in _editors.Values.ToList()) form.Close();
        }

        /// <summary>Any format the media import supports.</summary>
        private static bool IsAudioFile(string f) => MediaImport.IsSupported(f);

        /// <summary>
        /// Audio files behind a drop: a folder contributes every audio file underneath it (subfolders included, ordered
        /// by path).
        /// </summary>
        private static List<string> GetAudioFiles(IDataObject data)
        {
            var files = new List<string>();
            // A drop without files gives an empty list.
            if (!(data.GetData(DataFormats.FileDrop) is string[] dropped)) return files;
            foreach (var item in dropped)
            {
                if (Directory.Exists(item))
                {
                    // Each folder's files are sorted by path. Files dropped directly keep their
                    // drop order.
                    files.AddRange(Directory.EnumerateFiles(item, "*.*", SearchOption.AllDirectories).Where(IsAudioFile)
                        .OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
                }
                else if (IsAudioFile(item)) files.Add(item);
            }
            return files;
        }


        /// The visible row that contains a screen point, if any.
        private CueRow RowAtScreenPoint(Point screenPt)
        {
            var pt = flpPlaylist.PointToClient(screenPt);             // valid at any scroll position
            // Hidden rows (collapsed children) never match.
            return GetRows().FirstOrDefault(r => r.Visible && r.Bounds.Contains(pt));
        }

        private void flpPlaylist_DragOver(object sender, DragEventArgs e)
        {
            if (!Access.IsDesigner) { e.Effect = DragDropEffects.None; return; }   // a watcher drags nothing
            var pt = new Point(e.X, e.Y);
            // Cues dragged within the list are moved; audio files and video links are copied in;
            // anything else isn't accepted.
            if (e.Data.GetDataPresent(typeof(CueRow)))
            {
                e.Effect = DragDropEffects.Move;
                var block = DragBlock((CueRow)e.Data.GetData(typeof(CueRow)));
                var plan = PlanCueDrop(pt, block);
                if (plan.Valid) ShowCueDropBar(plan); else HideDropBar();
                AutoScrollDuringDrag(pt);
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop) || YouTubeLinksIn(e.Data).Count > 0)
            {
                // Copy is offered when the source allows it, otherwise Link.
                e.Effect = (e.AllowedEffect & DragDropEffects.Copy) != 0 ? DragDropEffects.Copy : DragDropEffects.Link;
                AutoScrollDuringDrag(pt);
                ShowDropBar(pt, e.Data);
            }
            else
            {
                e.Effect = DragDropEffects.None;
                HideDropBar();
            }
        }

        /// <summary>The rows a reorder drag carries: the selected block when the grabbed row is part of it, else just that row.
        /// Always with the block's children.</summary>
        private List<CueRow> DragBlock(CueRow dragged)
        {
            // A multi-row selection moves only when the grabbed row is in it, and it moves in list
            // order.
            var start = (_selection.Count > 1 && _selection.Contains(dragged))
                ? GetRows().Where(sr => _selection.Contains(sr)).ToList()
                : new List<CueRow> { dragged };
            return WithChildren(start);
        }

        /// <summary>The left edge of a top-level (not nested) cue — the drop bar's left end and the threshold for un-nesting.
        /// When every visible row is nested, it is the topmost row's left edge less one nesting step.</summary>
        private int UnnestedLeft(List<CueRow> visibleRows)
        {
            var unnested = visibleRows.FirstOrDefault(r => !r.Cue.Nested);
            // If every visible row is nested, the top-level edge is one indent left of the first
            // row. The caller must pass at least one row.
            if (unnested == null) return visibleRows[0].Left - NestIndent;
            return unnested.Left;
        }

        /// <summary>Where a dragged cue would land wherever it is over the playlist: inside a group (after its last child),
        /// or as a top-level cue before or after a cue.
        /// The cursor's offset from the unnested left edge tells which level it means: far enough right beside a group it
        /// nests, otherwise it makes a top-level cue — which is how a child is taken out of a group again.</summary>
        private CueDropPlan PlanCueDrop(Point screenPt, List<CueRow> block)
        {
            var plan = new CueDropPlan();
            var pt = flpPlaylist.PointToClient(screenPt);
            var rows = GetRows().Where(r => r.Visible).ToList();
            if (rows.Count == 0 || block.Count == 0) return plan;
            int rowGap = Math.Max(2, rows[0].Margin.Bottom);
            bool canGroup = Features.Ultimate && !block.Any(b => b.Cue.IsContainer);
            int unnestedLeft = UnnestedLeft(rows);
            bool leftOfContainer = pt.X < unnestedLeft + NestIndent;
            CueRow overAfter = null, overBefore = null, overGroup = null;
            bool found = false;
            for (int ri = 0; ri < rows.Count; ri++)
            {
                var row = rows[ri];
                if (pt.Y >= row.Bottom + rowGap) continue;
                // The middle half of a container means "into it".
                int quarter = row.Height / 4;
                // Dropping into a group needs grouping allowed and the cursor in the middle half
                // of a group that isn't being dragged. For a 40-pixel row, quarter is 10, so Y
                // from Top+10 to Bottom-10 nests. The top half otherwise means "before this row"
                // and the bottom half "after it".
                if (canGroup && row.Cue.IsContainer && !block.Contains(row) && pt.Y >= row.Top + quarter && pt.Y <= row.Bottom - quarter) overGroup = row;
                else if (pt.Y < row.Top + row.Height / 2) { overAfter = ri > 0 ? rows[ri - 1] : null; overBefore = row; }
                else { overAfter = row; overBefore = ri + 1 < rows.Count ? rows[ri + 1] : null; }
                found = true;
                break;
            }
            // Below every row, the drop goes after the last visible row.
            if (!found) overAfter = rows[rows.Count - 1];

            if (overGroup != null)
            {
                var gc = ChildrenOf(overGroup);
                plan.Anchor = gc.Count > 0 ? gc[gc.Count - 1] : overGroup;   // after the group's last child
                plan.Nested = true;
                var gEnd = overGroup.Cue.Collapsed ? overGroup : (gc.LastOrDefault(k => k.Visible) ?? overGroup);
                plan.BarY = gEnd.Bottom + rowGap / 2;
                plan.BarIndent = NestIndent;
                plan.Valid = true;
                return plan;
            }

            plan.Anchor = overAfter;
            // BeforeRow is only set for a drop above the first row, where there is no row to
            // anchor after.
            plan.BeforeRow = overAfter == null ? overBefore : null;
            plan.BarY = overAfter != null ? overAfter.Bottom + rowGap / 2 : overBefore.Top - rowGap / 2;

            var container = overAfter == null ? null : (overAfter.Cue.IsContainer ? overAfter : ContainerOf(overAfter));
            if (container != null)
            {
                var children = ChildrenOf(container);
                var end = children.Count > 0 ? children[children.Count - 1] : container;
                var endTall = container.Cue.Collapsed ? container : (children.LastOrDefault(k => k.Visible) ?? container);
                bool leftEdge = !container.Cue.Collapsed && overBefore != null && overBefore.Cue.Nested && ContainerOf(overBefore) == container;
                bool sameGroup = block.Count == 1 && block[0].Cue.Nested && ContainerOf(block[0]) == container;  // un-nest ≠ identity
                // Without grouping (e.g. a group is in the block), the drop always lands after the
                // group's last child, never inside the group. A single child of this group held
                // left of the indent between its siblings is taken out of the group and placed
                // after it, since dropping it in place would change nothing.
                if (!canGroup || (leftEdge && leftOfContainer && sameGroup))
                {
                    plan.Anchor = end;
                    plan.BeforeRow = null;
                    plan.Nested = false;
                    plan.BarY = endTall.Bottom + rowGap / 2;
                }
                else if (leftEdge)                                  // between two children: nested there
                {
                    plan.Nested = true;
                }
                else
                {
                    plan.Anchor = end;                              // after its last child
                    // After a group's header or last child, the cursor's X decides: right of the
                    // indent nests at the group's end, left of it makes a top-level cue after the
                    // group.
                    plan.Nested = !leftOfContainer;
                    plan.BarY = endTall.Bottom + rowGap / 2;
                }
            }
            plan.BarIndent = plan.Nested ? NestIndent : 0;
            plan.Valid = true;
            return plan;
        }

        private void ShowCueDropBar(CueDropPlan plan)
        {
            if (_listHost == null) return;
            var rows = GetRows().Where(r => r.Visible).ToList();
            if (rows.Count == 0) return;
            if (_dropBar == null || _dropBar.IsDisposed)
            {
                _dropBar = new Panel { BackColor = ToolbarIcons.Cyan, Visible = false, Enabled = false };
                _listHost.Controls.Add(_dropBar);
            }
            int nestLeft = UnnestedLeft(rows);
            int barW = rows.Max(r => r.Right) - nestLeft;
            int h = LogicalToDeviceUnits(4);
            // The bar spans from its indent to the rightmost row edge, with a minimum of 40
            // logical units. Example: top-level left 10, right edge 510, indent 20 gives a bar 480
            // wide starting at 30.
            _dropBar.Bounds = new Rectangle(flpPlaylist.Left + nestLeft + plan.BarIndent, flpPlaylist.Top + plan.BarY - h / 2, Math.Max(LogicalToDeviceUnits(40), barW - plan.BarIndent), h);
            _dropBar.BringToFront();
            _dropBar.Visible = true;
        }

        /// <summary>Moves the dragged block per a plan and re-renders.</summary>
        private void ApplyCueDrop(CueDropPlan plan, List<CueRow> block)
        {
            if (!plan.Valid || block.Count == 0) return;
            var rows = GetRows();
            var blockChildren = new HashSet<CueRow>();
            foreach (var b in block.Where(x => x.Cue.IsContainer)) foreach (var k in ChildrenOf(b)) blockChildren.Add(k);
            var others = rows.Where(r => !block.Contains(r)).ToList();        // the cut block's own children travel with it
            int insertAt = 0;
            if (plan.Anchor != null)
            {
                int a = rows.IndexOf(plan.Anchor);
                while (a >= 0 && block.Contains(rows[a])) a--;                // skip the dragged block (and its children)
                // insertAt indexes the list without the block, which is the list MoveRowsTo
                // inserts into.
                insertAt = a < 0 ? 0 : others.IndexOf(rows[a]) + 1;
            }
            else if (plan.BeforeRow != null)
            {
                int b = rows.IndexOf(plan.BeforeRow);
                while (b < rows.Count && block.Contains(rows[b])) b++;        // skip the dragged block (and its children)
                // Walking past the block's end means insert at the end.
                insertAt = b >= rows.Count ? others.Count : others.IndexOf(rows[b]);
            }
            else insertAt = others.Count;

            var oldFlags = block.Select(b => b.Cue.Nested).ToList();
            foreach (var cr in block)
            {
                if (cr.Cue.IsContainer || blockChildren.Contains(cr)) continue;   // containers and their carried children keep their nesting
                cr.Cue.Nested = plan.Nested && Features.Ultimate;
                if (CuePagesShown) cr.Cue.CuePage = _cuePage;                     // joins the page it's dropped on
            }
            // A move that changes neither the order nor the nesting leaves the playlist exactly as it was: no renumber, and the show isn't marked as changed.
            bool flagsChanged = !block.Select(b => b.Cue.Nested).SequenceEqual(oldFlags);
            var marksBefore = GetRows();
            MoveRowsTo(block, insertAt);
            // Both lists are compared row by row, so an unchanged order and unchanged nesting
            // return here before the renumber and the changed mark.
            if (marksBefore.SequenceEqual(GetRows()) && !flagsChanged) return;
            NormalizeNesting(true);
            flpPlaylist.SuspendLayout();
            ApplyRowVisibility();                                             // the changed nesting has to settle in the layout first
            flpPlaylist.ResumeLayout(true);
            RenumberRows();
            SizeRows();
            UpdateListEnd();
            MarkDirty();
        }

        /// <summary>
        /// The slot a file drop is headed for: the control index to insert at (-1 = append) and the Y where the drop bar
        /// is drawn.
        /// </summary>
        private (int index, int y) DropSlot(Point screenPt)
        {
            var pt = flpPlaylist.PointToClient(screenPt);
            var rows = GetRows().Where(r => r.Visible).ToList();   // hidden children don't count
            if (rows.Count == 0) return (-1, -1);
            int gap = Math.Max(1, rows[0].Margin.Bottom / 2);
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                // A row's full bottom margin counts as its lower half, so the gap between rows
                // never falls through to the next row.
                if (pt.Y >= r.Bottom + rows[0].Margin.Bottom) continue;     // below this cue
                if (pt.Y < r.Top + r.Height / 2) return (flpPlaylist.Controls.GetChildIndex(r), r.Top - gap);   // insert before this cue
                // A drop after the last row returns -1 (append) only when cue pages are hidden.
                if (i == rows.Count - 1 && !CuePagesShown) return (-1, r.Bottom + gap);                    // after the last cue -> append; with pages shown it takes the real slot
                return (flpPlaylist.Controls.GetChildIndex(r) + 1, r.Bottom + gap);                         // insert right after this cue
            }
            var last = rows[rows.Count - 1];                                                               // below the last cue
            if (CuePagesShown) return (flpPlaylist.Controls.GetChildIndex(last) + 1, last.Bottom + gap);
            return (-1, last.Bottom + gap);
        }

        /// <summary>Does this drop onto an empty cue fill it (instead of inserting a new cue)?</summary>
        private bool DropFillsCue(Point screenPt, IDataObject data)
        {
            // A single folder also counts as one dropped item here.
            if (!data.GetDataPresent(DataFormats.FileDrop)) return false;           // only one file assigns; several → insert
            var row = RowAtScreenPoint(screenPt);
            if (row == null || !row.Cue.IsEmpty || row.Cue.IsYouTube) return false; // YouTube cues don't take a file
            return data.GetData(DataFormats.FileDrop) is string[] s && s.Length == 1;
        }

        private void ShowDropBar(Point screenPt, IDataObject data)
        {
            var (index, y) = DropSlot(screenPt);
            if (y < 0 || _listHost == null || DropFillsCue(screenPt, data)) { HideDropBar(); return; }
            if (_dropBar == null || _dropBar.IsDisposed)
            {
                _dropBar = new Panel { BackColor = ToolbarIcons.Cyan, Visible = false, Enabled = false };
                _listHost.Controls.Add(_dropBar);                       // a sibling of flpPlaylist, so it never disturbs the row list
            }
            // Only reached with visible rows, because y is -1 when there are none. The bar takes
            // the width of a top-level row when there is one.
            var model = GetRows().FirstOrDefault(r => r.Visible && !r.Cue.Nested) ?? GetRows().First(r => r.Visible);
            int h = LogicalToDeviceUnits(4);
            _dropBar.Bounds = new Rectangle(flpPlaylist.Left + model.Left, flpPlaylist.Top + y - h / 2, model.Width, h);
            _dropBar.BringToFront();                                    // above the rows
            _dropBar.Visible = true;
        }

        private void HideDropBar()
        {
            if (_dropBar != null && !_dropBar.IsDisposed) _dropBar.Visible = false;
        }

        private void flpPlaylist_DragLeave(object sender, EventArgs e)
        {
            var pt = flpPlaylist.PointToClient(Control.MousePosition);
            if (!flpPlaylist.ClientRectangle.Contains(pt)) HideDropBar(); // dragging over the bar itself (a child of the host) doesn't leave
        }

        private void flpPlaylist_DragDrop(object sender, DragEventArgs e)
        {
            HideDropBar();
            if (!Access.IsDesigner) return;   // a watcher's drop lands nowhere
            if (e.Data.GetDataPresent(typeof(CueRow)))
            {
                // Rearrange: move the dragged block to where its drop bar showed.
                var block = DragBlock((CueRow)e.Data.GetData(typeof(CueRow)));
                ApplyCueDrop(PlanCueDrop(new Point(e.X, e.Y), block), block);
                return;
            }
            // The row and the slot are read from the drop point before any cue is added, because
            // adding cues moves the rows.
            var rowUnderDrop = RowAtScreenPoint(new Point(e.X, e.Y));
            var (index, _) = DropSlot(new Point(e.X, e.Y));   // inserts at the drop point, not at the end
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var ytLinks = YouTubeLinksIn(e.Data);
                if (ytLinks.Count > 0) AddYouTubeCues(ytLinks, index);
                return;
            }
            var audio = GetAudioFiles(e.Data);
            // A cue is filled only when the drop resolves to exactly one audio file. Anything else
            // inserts new cues at the drop slot.
            if (rowUnderDrop != null && rowUnderDrop.Cue.IsEmpty && !rowUnderDrop.Cue.IsYouTube && audio.Count == 1)
                AssignFileToRow(rowUnderDrop, audio[0]);     // onto an empty cue: fill it (YouTube cues take links, not files)
            else AddFiles(audio, index);
        }

        /// Edge auto-scroll while dragging over the playlist.
        private void AutoScrollDuringDrag(Point screenPt)
        {
            var pt = flpPlaylist.PointToClient(screenPt);
            // AutoScrollPosition reads back negative, so it is negated before use. Within 32
            // logical units of the top or bottom, each DragOver scrolls 16 units, and scrolling
            // stops at the top.
            int y = -flpPlaylist.AutoScrollPosition.Y, edge = LogicalToDeviceUnits(32), step = LogicalToDeviceUnits(16);
            if (pt.Y < edge) flpPlaylist.AutoScrollPosition = new Point(0, Math.Max(0, y - step));
            else if (pt.Y > flpPlaylist.ClientSize.Height - edge) flpPlaylist.AutoScrollPosition = new Point(0, y + step);
        }

        /// <summary>
        /// The player window; setting it moves the event subscriptions from the old window to the new one.
        /// </summary>
        private YouTubePlayerForm _yt
        {
            get => __yt;
            set
            {
                // The old window is unhooked before the new one is hooked. Events from a replaced
                // window never reach the handlers, and setting the same window again leaves one
                // subscription, not two.
                if (__yt != null) { __yt.PreloadReady -= Yt_PreloadReady; __yt.VideoEnded -= Yt_VideoEnded; __yt.DurationKnown -= Yt_DurationKnown; __yt.PlayerError -= Yt_PlayerError; __yt.HiddenByUser -= Yt_HiddenByUser; }
                __yt = value;
                if (__yt != null) { __yt.PreloadReady += Yt_PreloadReady; __yt.VideoEnded += Yt_VideoEnded; __yt.DurationKnown += Yt_DurationKnown; __yt.PlayerError += Yt_PlayerError; __yt.HiddenByUser += Yt_HiddenByUser; }
            }
        }

        /// <summary>The player window, created on first use and kept alive across hides.</summary>
        private YouTubePlayerForm YouTubeWindow()
        {
            if (_yt == null || _yt.IsDisposed)
            {
                _yt = new YouTubePlayerForm { ReturnFocusTo = this, StartPosition = FormStartPosition.Manual };   // placed below
                // Saved settings are read only while nothing is remembered in memory, so bounds
                // remembered this session win.
                if (_ytBounds.IsEmpty) _ytBounds = TextToRect(Settings.YouTubeWindowBounds);
                // Restore the remembered size and position — as long as it still sits on a screen (a player saved
                // on a monitor that's since been unplugged would open off-screen); otherwise it goes top-right, out of the way.
                if (!_ytBounds.IsEmpty && Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(_ytBounds))) _yt.Bounds = _ytBounds;
                else
                {
                    var wa = Screen.FromControl(this).WorkingArea;
                    // Placed 40 pixels in from the main form's right edge and 80 below its top,
                    // clamped to the working area. Example: area 0–1920, form Right 1600, width
                    // 640 gives X = min(1280, 920) = 920.
                    _yt.Location = new Point(Math.Max(wa.Left, Math.Min(wa.Right - _yt.Width, Right - _yt.Width - 40)), Math.Max(wa.Top, Top + 80));
                }
                _yt.ResizeEnd += (sender, e) => RememberYouTubeBounds();   // user resizes -> the new size sticks
                // RememberYouTubeBounds ignores hidden, minimized and maximized states, so those
                // positions are never kept.
                _yt.Move += (sender, e) => RememberYouTubeBounds();        // ...and the new position
            }
            _yt.TopMost = Settings.YouTubeOnTop;
            return _yt;
        }

        /// <summary>Remembers the player window's size and position while it is shown in its normal state.</summary>
        private void RememberYouTubeBounds()
        {
            if (_yt == null || _yt.IsDisposed || _yt.WindowState != FormWindowState.Normal || !_yt.Visible) return;
            _ytBounds = _yt.Bounds;
        }

        private static Rectangle TextToRect(string text)
        {
            var t = (text ?? "").Split(',');
            var v = new int[4];
            if (t.Length != 4) return Rectangle.Empty;
            for (int i = 0; i <= 3; i++) if (!int.TryParse(t[i], out v[i])) return Rectangle.Empty;
            // The text must be four integers, "x,y,w,h", e.g. "100,50,800,450". A width under 200
            // or a height under 120 counts as nothing saved.
            if (v[2] < 200 || v[3] < 120) return Rectangle.Empty;      // garbage small isn't a restorable window
            return new Rectangle(v[0], v[1], v[2], v[3]);
        }

        private void ShowYouTubeWindow()
        {
            // Set before the window is created or shown.
            _ytOpenedByUser = true;
            var w = YouTubeWindow();
            w.ShowNormalQuietly(this);
            w.EnsureReadyAsync();
        }
    }
}
