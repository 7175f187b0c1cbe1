using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VellaVia.Mac.Platform;

namespace VellaVia.Mac.UI
{
    /// <summary>
    /// The main window: cue pages, quick hits, recent shows, crash recovery, rehearsal windows
    /// and the web remote.
    /// </summary>
    public sealed partial class MainWindow : Window, IScriptViewApp
    {
        /// <summary>The name of the cue page with this number, or "Page n" for a page that
        /// doesn't exist.</summary>
        private string PageName(int index)
        {
            // Numbers shown to the operator are 1-based, so index 4 with no such page reads "Page
            // 5".
            return index >= 0 && index < _cuePages.Count
                ? _cuePages[index].Name
                : "Page " + (index + 1);
        }

        /// <summary>The right-click menu of a cue page's tab.</summary>
        private ContextMenu PageTabMenu(int index)
        {
            var menu = new ContextMenu();
            // The menu is built on every opening so the enabled states follow the current page
            // count and access level.
            menu.Opening += (s, e) =>
            {
                var items = new List<Control>();
                // Operators don't get to rearrange the pages.
                bool designer = IsDesignerLevel && Features.Ultimate;
                items.Add((Control)Item("Rename…", () => RenamePageAsync(index), designer));
                var colourMenu = new MenuItem { Header = "Color", IsEnabled = designer };
                colourMenu.Items.Add((Control)Item("Standard", () => SetPageColor(index, 0), true));
                foreach (uint c in PageColors)
                {
                    uint chosen = c;
                    var item = new MenuItem { Header = "■■■■■■", Foreground = new SolidColorBrush(Color.FromUInt32(c)) };
                    // The cast keeps the ARGB bits, so an opaque colour such as 0xFF336699 is
                    // stored as a negative int. Standard stores 0.
                    item.Click += (o, a) => SetPageColor(index, (int)chosen);
                    colourMenu.Items.Add(item);
                }
                items.Add((Control)colourMenu);
                items.Add(new Separator());
                // The first page can't move left and the last page can't move right.
                items.Add((Control)Item("◀  Move left", () => SwapPages(index, index - 1), designer && index > 0));
                items.Add((Control)Item("Move right  ▶", () => SwapPages(index, index + 1), designer && index < _cuePages.Count - 1));
                items.Add(new Separator());
                items.Add((Control)Item("New page…", () => AddPageAsync(), designer));
                // The only page can't be deleted; DeletePageAsync checks the same rule.
                items.Add((Control)Item("Delete page…", () => DeletePageAsync(index), designer && _cuePages.Count > 1));
                menu.ItemsSource = items;
            };
            return menu;
        }

        /// <summary>New page: built empty, ready for cues. Right-click the tab to rename or delete it.</summary>
        private async Task AddPageAsync()
        {
            if (!UltimatePages()) return;
            // The default name suggests the next number: with three pages it is "Page 4".
            string name = await Dialogs.AskText(this, "New cue page", "Name of the page:", "Page " + (_cuePages.Count + 1));
            if (string.IsNullOrWhiteSpace(name)) return;
            _cuePages.Add(new CuePageData { Name = name.Trim() });
            ShowCuePage(_cuePages.Count - 1);
            MarkDirty();
        }

        private async Task RenamePageAsync(int index)
        {
            if (index < 0 || index >= _cuePages.Count || !UltimatePages()) return;
            string name = await Dialogs.AskText(this, "Rename cue page", "Name of the page:", _cuePages[index].Name);
            // A name that is unchanged apart from surrounding spaces leaves the show clean.
            if (string.IsNullOrWhiteSpace(name) || name.Trim() == _cuePages[index].Name) return;
            _cuePages[index].Name = name.Trim(); // the tab itself and the Move/Copy menus
            BuildPageTabs();
            MarkDirty();
        }

        private void SetPageColor(int index, int argb)
        {
            if (index < 0 || index >= _cuePages.Count || !UltimatePages()) return;
            _cuePages[index].Color = argb; // applied to the cue list right away
            BuildPageTabs();
            ApplyRowVisibility();
            MarkDirty();
        }

        /// <summary>Swaps two pages in the tab row; the cues (and wherever the operator is) follow.</summary>
        private void SwapPages(int a, int b)
        {
            if (a < 0 || b < 0 || a >= _cuePages.Count || b >= _cuePages.Count || !UltimatePages()) return;
            Checkpoint("Move page");
            (_cuePages[a], _cuePages[b]) = (_cuePages[b], _cuePages[a]);
            // Cues hold their page by index, so every cue on a or b is renumbered after the two
            // pages change places. Otherwise the tabs would move and the cues would stay put.
            foreach (CueItem c in _runner.Cues)
                if (c.CuePage == a) c.CuePage = b;
                else if (c.CuePage == b) c.CuePage = a;
            if (_cuePage == a) _cuePage = b;
            else if (_cuePage == b) _cuePage = a;
            // The sort comes after the renumbering so the cue list is grouped by the new page
            // numbers.
            _runner.SortByPage(_cuePages.Count);
            BuildPageTabs();
            MarkDirty();
        }

        private async Task DeletePageAsync(int index)
        {
            if (_cuePages.Count <= 1 || index < 0 || index >= _cuePages.Count || !UltimatePages()) return;
            var onPage = _runner.Cues.Where(c => c.CuePage == index).ToList();
            // Deleting the first page sends its cues to page 1, which always exists because there
            // are at least two pages. After the renumbering below, that page becomes page 0.
            int into = index > 0 ? index - 1 : 1;
            // The page's cues either move to a neighbouring page or go with it.
            var buttons = new List<Choice>();
            if (onPage.Count > 0)
            {
                buttons.Add(new Choice("move", "Move its " + onPage.Count + " cue" + (onPage.Count == 1 ? "" : "s")
                                               + " to \"" + PageName(into) + "\"", primary: true));
                buttons.Add(new Choice("delete", "Delete them too"));
            }
            else
                buttons.Add(new Choice("delete", "Delete", primary: true));
            buttons.Add(new Choice("cancel", "Cancel", cancel: true));
            string action = await Dialogs.Ask(this, "Cue pages",
                "Delete the page \"" + PageName(index) + "\"?"
                + (onPage.Count == 0 ? " It has no cues." : " (⌘Z undoes it.)"),
                buttons.ToArray());
            if (action == "cancel") return;
            // The checkpoint is taken after the operator answers, so cancelling leaves no undo
            // step.
            Checkpoint("Delete page");
            if (action == "delete") _runner.Remove(onPage);
            else foreach (CueItem c in onPage) c.CuePage = into;
            // This runs after the cues were moved or removed, so cues sent to "into" shift as
            // well. For example, deleting page 0 of three sends its cues to page 1; every page
            // above 0 then drops by one, so they end up on the new page 0.
            foreach (CueItem c in _runner.Cues)
                if (c.CuePage > index) c.CuePage--;
            _cuePages.RemoveAt(index);
            // The view follows its page. Deleting page 1 while on page 3 leaves the operator on
            // page 2. Deleting the page being shown keeps the same index, clamped to the last
            // page.
            _cuePage = Math.Max(0, Math.Min(_cuePages.Count - 1, _cuePage > index ? _cuePage - 1 : _cuePage));
            _runner.SortByPage(_cuePages.Count);
            BuildPageTabs();
            ApplyRowVisibility();
            MarkDirty();
        }

        /// <summary>The cue menu's "Move to page" / "Copy to page" submenu: every page.</summary>
        private MenuItem PageMenu(List<CueItem> sel, bool copy)
        {
            // Every edition sees this menu, marked "(Ultimate)" where needed, but it only works
            // with Ultimate and a non-empty selection.
            var menu = new MenuItem { Header = (copy ? "Copy to page" : "Move to page") + (Features.Ultimate ? "" : "  (Ultimate)"), IsEnabled = sel.Count > 0 && Features.Ultimate };
            for (int p = 0; p < _cuePages.Count; p++)
            {
                int page = p;
                menu.Items.Add((Control)Item(_cuePages[p].Name, () =>
                {
                    if (copy) CopyToPage(sel, page); else MoveToPage(sel, page);
                }, copy || page != _cuePage)); // the page it is already on offers nothing
            }
            menu.Items.Add(new Separator());
            menu.Items.Add((Control)Item("New page…", async () =>
            {
                int before = _cuePages.Count;
                await AddPageAsync();
                // AddPageAsync returns without adding a page on cancel or without Ultimate. A
                // larger count means the new page exists and is the last one.
                if (_cuePages.Count > before)
                {
                    if (copy) CopyToPage(sel, _cuePages.Count - 1);
                    else MoveToPage(sel, _cuePages.Count - 1);
                }
            }, true));
            return menu;
        }

        private void MoveToPage(List<CueItem> sel, int page)
        {
            if (sel.Count == 0 || !UltimatePages()) return;
            Checkpoint("Move to page");
            // A container carries the cues it holds.
            List<CueItem> moving = _runner.WithChildren(sel);
            foreach (CueItem c in moving)
            {
                c.CuePage = page;
                // A child moving without its container is un-nested, since its container stays on
                // the other page.
                if (c.Nested && !moving.Contains(_runner.ContainerOf(c))) c.Nested = false;
            }

            // The cues stay grouped by page but keep their order within it.
            List<CueItem> rest = _runner.Cues.Where(c => !moving.Contains(c)).ToList();
            _runner.Cues.Clear();
            _runner.Cues.AddRange(rest.Concat(moving));
            _runner.SortByPage(_cuePages.Count);
            // The count covers only the selection; children carried along with a container aren't
            // included.
            _status.Text = sel.Count + " cue" + (sel.Count == 1 ? "" : "s") + " moved to \"" + PageName(page) + "\"";
            MarkDirty();
        }

        /// <summary>Copies the selection (and any children) onto a page, leaving the originals where they are.</summary>
        private void CopyToPage(List<CueItem> sel, int page)
        {
            if (sel.Count == 0 || !UltimatePages()) return;
            Checkpoint("Copy to page");
            List<CueItem> source = _runner.WithChildren(sel);
            var clones = new List<CueItem>();
            foreach (CueItem c in source)
            {
                CueItem copy = c.Clone();
                copy.CuePage = page;
                // Copies start with every trigger off; the originals keep theirs.
                copy.Triggers.DisableAll();
                // The check uses the original cue's container, since the copy isn't in the cue
                // list yet. A copied child whose container isn't copied becomes a top-level cue.
                if (copy.Nested && !source.Contains(_runner.ContainerOf(c))) copy.Nested = false;
                clones.Add(copy);
            }

            _runner.Cues.AddRange(clones);
            _runner.SortByPage(_cuePages.Count);
            _status.Text = sel.Count + " cue" + (sel.Count == 1 ? "" : "s") + " copied to \"" + PageName(page) + "\"";
            MarkDirty();
        }

        /// <summary>Copies cues (clips, never containers) into the quick hits, landing wherever there
        /// is a free spot on the current hit page. Linked cues come along as ordinary, free clips.</summary>
        private void AddToQuickHits(List<CueItem> sel)
        {
            if (!DesignerOnly()) return;
            // Only clips qualify. A selection of only containers, empty cues or YouTube links adds
            // nothing and sets no checkpoint.
            List<CueItem> picked = sel.Where(c => !c.IsContainer && !c.IsEmpty && !c.IsYouTube).ToList();
            if (picked.Count == 0) return;
            Checkpoint(picked.Count == 1 ? "Add quick hit" : "Add quick hits");
            foreach (CueItem c in picked)
            {
                CueItem copy = c.Clone();
                copy.HitPage = _hitPage;
                copy.GridW = 0;
                // Quick hits sit in no container.
                copy.Nested = false;
                // Every quick hit plays once, whatever mode its source cue had.
                copy.Mode = CueMode.PlayOnce;
                copy.Triggers.DisableAll();
                _runner.Hits.Add(copy);
            }

            // Placement runs once, after all the copies are in the list.
            PlaceUnplacedHits(_runner.Hits);
            MarkDirty();
            RebuildHits();
            _status.Text = picked.Count + " cue" + (picked.Count == 1 ? "" : "s") + " added to the quick hits";
        }

        /// <summary>Empties the show and starts an untitled one. Asks about unsaved changes first.</summary>
        private async Task NewShowAsync()
        {
            if (!DesignerOnly()) return;
            // A playing or paused show is never replaced here.
            if (_engine.IsPlaying || _engine.IsPaused) { _status.Text = "Stop the show before starting a new one."; return; }
            if (!await ConfirmDiscardAsync()) return;
            OpenDocument(new PlaylistDocument(), null);
            _doc = new PlaylistDocument();  // the state "Save changes" checks against; OpenDocument baked it from the form
            Log.Info("New show.");
        }

        /// <summary>Puts a file at the top of the recent list (ten at most).</summary>
        private void AddRecent(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            var settings = AppSettings.Current;
            var list = (settings.RecentPlaylists ?? new List<string>())
                .Where(p => !string.Equals(p, path, StringComparison.Ordinal)).ToList();
            list.Insert(0, path);
            // With ten entries already listed, a new path pushes the oldest one off the end.
            settings.RecentPlaylists = list.Take(10).ToList();
            // A failed save is only logged; the menu is still rebuilt from the list in memory.
            try { settings.Save(); } catch (Exception ex) { Log.Warn("Couldn't save the recent shows.", ex); }
            FillRecentMenu();
        }

        /// <summary>Rebuilds the File menu's "Open Recent" submenu from the saved list, with the
        /// item that clears it last. Does nothing before the menu exists.</summary>
        private void FillRecentMenu()
        {
            if (_recentMenu == null) return;
            _recentMenu.Items.Clear();
            var files = AppSettings.Current.RecentPlaylists ?? new List<string>();
            foreach (string file in files)
            {
                string captured = file;
                var item = new NativeMenuItem(Path.GetFileNameWithoutExtension(captured) + "   ("
                                              + Path.GetDirectoryName(captured) + ")");
                item.Click += async (s, e) =>
                {
                    // Existence is checked at click time, because the file may have gone since the
                    // menu was built.
                    if (!File.Exists(captured))
                    {
                        await Dialogs.Tell(this, "Open Recent", "That show isn't there any more:\n" + captured);
                        return;
                    }
                    if (_engine.IsPlaying || _engine.IsPaused) { _status.Text = "Stop the show to open another."; return; }
                    if (await ConfirmDiscardAsync()) LoadShow(captured);
                };
                _recentMenu.Items.Add((NativeMenuItemBase)item);
            }
            if (files.Count == 0)
                _recentMenu.Items.Add((NativeMenuItemBase)new NativeMenuItem(
                    "(none yet: shows appear here once opened or saved)") { IsEnabled = false });
            _recentMenu.Items.Add((NativeMenuItemBase)new NativeMenuItemSeparator());
            var clear = new NativeMenuItem("Clear the recent list");
            clear.Click += (s, e) =>
            {
                AppSettings.Current.RecentPlaylists = new List<string>();
                AppSettings.Current.Save();
                FillRecentMenu();
            };
            _recentMenu.Items.Add((NativeMenuItemBase)clear);
        }

        // Crash recovery: a note about the running session and, every so often, a copy of the
        // unsaved changes.

        private void BeginRecovery()
        {
            _crashed = Recovery.BeginSession();
        }

        /// <summary>Called regularly: every two seconds it runs the auto-save and keeps the note
        /// current, and every twenty seconds while there are unsaved changes it writes a copy of them.</summary>
        private void ServiceRecovery()
        {
            DateTime now = DateTime.Now;
            // This throttles the work to at most once every two seconds, however often it is
            // called.
            if (now < _nextRecoveryNote) return;
            _nextRecoveryNote = now.AddSeconds(2);
            // The auto-save runs first. When it succeeds it clears _dirty, and this same tick then
            // writes the note without a recovery copy.
            ServiceAutoSave(now);
            try
            {
                PlaylistDocument draft = null;
                // While the show is dirty, the note is only rewritten on copy ticks, every twenty
                // seconds. A clean show refreshes it every two seconds.
                if (_dirty && now >= _nextRecoveryCopy)
                {
                    _nextRecoveryCopy = now.AddSeconds(20);
                    // Built against the show's own file, or the recovery file for an untitled show.
                    draft = BuildDocument(_showPath ?? Recovery.ShowFile);
                }
                else if (_dirty)
                    return;
                // A value of -1 stands for no playhead; OfferRecoveryAsync only restores indexes
                // of 0 or more.
                Recovery.Update(_showPath, _doc == null ? "" : _showName.Text ?? "",
                    _runner.Playhead == null ? -1 : _runner.IndexOf(_runner.Playhead), draft);
            }
            catch (Exception ex)
            {
                Log.Warn("Recovery note failed.", ex);
            }
        }

        /// <summary>The unsaved changes are on disk now (or were dealt with): the copy is spent.</summary>
        private void RecoveryAfterSave()
        {
            // MinValue puts both deadlines in the past, so the next ServiceRecovery call acts at
            // once.
            _nextRecoveryNote = DateTime.MinValue; // write the note (changed or not) on the next tick
            _nextRecoveryCopy = DateTime.MinValue;
            // The auto-save timer starts again with the next change.
            _autoSaveDue = DateTime.MaxValue;
        }

        /// <summary>Saves a dirty show again every so often (AutoSaveMinutes), only ever to its
        /// current file and only for designers. The timer is (re)set here: off when the setting is
        /// off, the show is clean or untitled, or this isn't a designer.</summary>
        private void ServiceAutoSave(DateTime now)
        {
            int minutes = AppSettings.Current.AutoSaveMinutes;
            if (!_dirty || minutes <= 0 || _showPath == null || !Access.IsDesigner)
            {
                _autoSaveDue = DateTime.MaxValue;
                return;
            }
            // DateTime.MaxValue means the timer is stopped, so the first dirty tick starts a full
            // period. With AutoSaveMinutes at 5, a change at 10:00:00 saves at about 10:05, within
            // the two-second tick.
            if (_autoSaveDue == DateTime.MaxValue)
                _autoSaveDue = now.AddMinutes(minutes); // the timer wasn't running yet
            if (now < _autoSaveDue) return;
            // The next save is scheduled before this one is tried, so a save that throws is
            // retried after another full period rather than on every tick.
            _autoSaveDue = now.AddMinutes(minutes);

            string path = _showPath;
            try
            {
                var doc = BuildDocument(path);
                ShowBackups.BeforeSave(path, AppSettings.Current.BackupCopies);
                doc.Save(path);
                // The saved document becomes the baseline that the "Save changes" check compares
                // against.
                _doc = doc;
                _dirty = false;
                UpdateTitle();
                RecoveryAfterSave();
                Log.Info("Show auto-saved: " + path);
                _status.Text = "Auto-saved " + Path.GetFileName(path) + " at " + now.ToShortTimeString();
            }
            catch (Exception ex)
            {
                Log.Warn("Auto-save failed: " + path, ex);
                _status.Text = "Auto-save failed: " + ex.Message;
            }
        }

        /// <summary>Startup: if the last run ended badly, puts the two versions of the show to the
        /// operator and opens the one they pick. Returns whether a show was opened (or a new empty
        /// one started), so the caller knows not to start another.</summary>
        private async Task<bool> OfferRecoveryAsync()
        {
            RecoveryInfo info = _crashed;
            // Cleared first so the offer is made only once per run, even if this is called again.
            _crashed = null;
            if (info == null) return false;

            string name = !string.IsNullOrEmpty(info.ShowName) ? info.ShowName
                        : !string.IsNullOrEmpty(info.OriginalFile) ? Path.GetFileNameWithoutExtension(info.OriginalFile)
                        : "an untitled show";
            bool haveFile = !string.IsNullOrEmpty(info.OriginalFile) && File.Exists(info.OriginalFile);
            // PlayheadIndex is 0-based but shown 1-based, so index 4 reads "cue 5". A value of -1
            // means no playhead was noted.
            string where = info.PlayheadIndex >= 0 ? $" with cue {info.PlayheadIndex + 1} next" : "";
            bool opened = false;

            if (info.HasUnsavedChanges)
            {
                string choice = await Dialogs.Ask(this, "Recovery",
                    $"VellaVia closed unexpectedly ({info.SavedAt:t}) while \"{name}\" had unsaved changes.",
                    new Choice("back", "Bring back the unsaved changes", primary: true),
                    new Choice("saved", haveFile ? "Open it as last saved" : "Start with an empty show"),
                    new Choice("later", "Not now", cancel: true));
                // This returns before Recovery.Discard, so the same session is offered again on
                // the next start.
                if (choice == "later") return false;

                // The recovered changes open under the last-saved file's name, if it's still there.
                if (choice == "back")
                {
                    try
                    {
                        var doc = PlaylistDocument.Load(Recovery.ShowFile);
                        // Opening under the original path lets a plain Save write back to that
                        // file. When the file is gone, the recovered show opens untitled.
                        OpenDocument(doc, haveFile ? info.OriginalFile : null);
                        // Set after OpenDocument so the recovered show counts as unsaved.
                        _dirty = true; // still needs saving
                        UpdateTitle();
                        RestorePlayhead(info.PlayheadIndex);
                        Log.Info("Unsaved changes recovered.");
                        opened = true;
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("The recovered show couldn't be opened.", ex);
                        await Dialogs.Tell(this, "Recovery", "The recovered changes couldn't be opened:\n" + ex.Message);
                    }
                }
                else if (haveFile)
                {
                    LoadShow(info.OriginalFile);
                    RestorePlayhead(info.PlayheadIndex);
                    opened = true;
                }
                else
                    opened = true; // an empty show; nothing more to do
            }
            else if (haveFile)
            {
                string answer = await Dialogs.Ask(this, "Recovery",
                    $"VellaVia closed unexpectedly ({info.SavedAt:t}).\n\nReopen \"{name}\"{where}?",
                    new Choice("yes", "Reopen it", primary: true),
                    new Choice("no", "No", cancel: true));
                if (answer == "yes")
                {
                    // The reload is skipped when that show is already open; only the playhead is
                    // put back.
                    if (_showPath == null || !string.Equals(_showPath, info.OriginalFile, StringComparison.Ordinal))
                        LoadShow(info.OriginalFile);
                    RestorePlayhead(info.PlayheadIndex);
                    opened = true;
                }
            }

            Recovery.Discard(); // seen and dealt with, whatever the answer
            return opened;
        }

        private void RestorePlayhead(int index)
        {
            // The noted index can lie past the end of the cue list. In that case it is ignored.
            if (index < 0 || index >= _runner.Cues.Count) return;
            _runner.Playhead = _runner.Cues[index];
        }

        // --- Rehearsal mode (Pro): one window per cue with audio.

        /// <summary>Whether this cue can be open in a rehearsal window: it has an audio file that
        /// exists, and isn't an empty cue, a container, a YouTube link or a missing clip.</summary>
        private static bool Rehearsable(CueItem c)
        {
            // The file is checked on disk at every call, so a clip whose file has gone stops
            // qualifying.
            return c != null && !c.IsEmpty && !c.IsMissing && !c.IsYouTube && !c.IsContainer
                   && !string.IsNullOrEmpty(c.FilePath) && System.IO.File.Exists(c.FilePath);
        }

        /// <summary>Opens (or focuses) the rehearsal window for a cue. Pro-locked: the status line
        /// names Pro instead of opening a window.</summary>
        private void OpenRehearsal(CueItem item)
        {
            if (item == null) return;
            if (!Features.Rehearsal) { _status.Text = Features.LockedText("Rehearsal mode", Edition.Pro); return; }
            if (!Rehearsable(item))
            {
                Dialogs.Tell(this, "Rehearsal mode", "Rehearsal mode needs a cue with an audio file (not an empty cue, a container, a YouTube link or a missing file).");
                return;
            }
            // There is one window per cue object. Asking again brings that window to the front and
            // makes it the remote's target.
            if (_rehearsals.TryGetValue(item, out RehearsalWindow existing))
            {
                _lastRehearsal = existing;
                existing.Activate();
                return;
            }
            var win = new RehearsalWindow(item.DisplayName, item.FilePath);
            // When the remote's target closes, the target falls back to another open window, or to
            // null when none is left.
            win.Closed += (s, e) =>
            {
                _rehearsals.Remove(item);
                if (ReferenceEquals(_lastRehearsal, win))
                    _lastRehearsal = _rehearsals.Values.LastOrDefault();
            };
            // The window activated last is the one the remote's transport verbs drive.
            win.Activated += (s, e) => _lastRehearsal = win;
            _rehearsals[item] = win;
            _lastRehearsal = win;
            win.Show(this);
        }

        /// <summary>Closes every open rehearsal window (at quit).</summary>
        private void CloseRehearsals()
        {
            // The values are copied to a list first because each window's Closed handler removes
            // it from _rehearsals.
            foreach (var win in _rehearsals.Values.ToList()) win.Close();
        }

        private MenuItem RehearsalItem(CueItem item)
        {
            return Item("REHEARSAL MODE" + (Features.Rehearsal ? "" : "  (Pro)"), () => OpenRehearsal(item), Rehearsable(item));
        }

        /// <summary>Waveform detail for the last active rehearsal window, as the web remote asks for it.</summary>
        private string RemotePeaksJson(string query)
        {
            RehearsalWindow win = _lastRehearsal;
            if (win == null) return "{\"peaks\":[]}";
            var args = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in (query ?? "").Split('&'))
            {
                int eq = pair.IndexOf('=');
                // A key needs at least one character before '='. Values that don't parse as
                // invariant-culture numbers are dropped, and keys match regardless of case.
                if (eq > 0 && double.TryParse(Uri.UnescapeDataString(pair.Substring(eq + 1)),
                                              System.Globalization.NumberStyles.Float,
                                              System.Globalization.CultureInfo.InvariantCulture, out double v))
                    args[pair.Substring(0, eq)] = v;
            }
            // n is clamped to 50–4000 points, with 400 when absent. For example, n=10 gives 50,
            // n=10000 gives 4000, and n=123.6 gives 124.
            int n = (int)Math.Round(Math.Max(50, Math.Min(4000, args.TryGetValue("n", out double nv) ? nv : 400)));
            double from = args.TryGetValue("from", out double f) ? f : 0, to = args.TryGetValue("to", out double t) ? t : 0;
            // from and to are passed by reference, and the values reported back are whatever the
            // window leaves in them.
            var peaks = win.RemotePeaks(n, ref from, ref to, out bool detailed);
            return System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object>
            {
                { "name", win.CueName },
                { "from", Math.Round(from, 4) },
                { "to", Math.Round(to, 4) },
                { "detail", detailed },
                { "peaks", peaks.Select(p => Math.Round(p, 3)).ToList() }
            });
        }

        /// <summary>Remote rehearsal commands (OSC): open and openhit always; close and the
        /// transport verbs need a rehearsal window to already be open.</summary>
        private bool RehearsalOscCommand(RehearsalOsc.Command cmd)
        {
            if (!Features.Rehearsal) return false;
            switch (cmd.Action)
            {
                case "open":
                    {
                        // Value is a 1-based row number, truncated, so 3 picks the third row. Zero
                        // or a row past the end gives null, which Rehearsable rejects.
                        CueItem c = _runner.Cues.ElementAtOrDefault((int)cmd.Value - 1); // any row type
                        if (!Rehearsable(c)) return false;
                        OpenRehearsal(c);
                        return true;
                    }
                case "openhit":
                    {
                        // Quick hits: matched on their label, else a 1-based position.
                        string key = OscMessage.Slug(cmd.Target);
                        // A label match wins over a position, so a hit labelled "2" is picked
                        // before the second hit.
                        CueItem c = _runner.Hits.FirstOrDefault(h => OscMessage.Slug(h.DisplayName) == key);
                        if (c == null && int.TryParse(cmd.Target, out int n)) c = _runner.Hits.ElementAtOrDefault(n - 1);
                        if (!Rehearsable(c)) return false;
                        OpenRehearsal(c);
                        return true;
                    }
                case "close":
                    if (_lastRehearsal == null) return false;
                    _lastRehearsal.Close();
                    return true;
                default:
                    // Any other action is passed to the window unchanged.
                    if (_lastRehearsal == null) return false;
                    _lastRehearsal.RemoteCommand(cmd.Action, cmd.Value);
                    return true;
            }
        }

        /// <summary>The web remote's rehearsal routes: open (body {"cue": n} or {"hit": n}), close,
        /// and the transport verbs of the open rehearsal window.</summary>
        private string RemoteRehearsal(string action, double value, System.Text.Json.JsonElement root)
        {
            if (!Features.Rehearsal) return "{\"ok\":false,\"error\":\"Rehearsal mode is part of VellaVia Pro\"}";
            switch (action)
            {
                case "open":
                {
                    CueItem c = null;
                    // Cue rows (any type), or quick hits by their 1-based position.
                    if (root.TryGetProperty("cue", out var cueEl) && cueEl.TryGetInt32(out int cue))
                        c = _runner.Cues.ElementAtOrDefault(cue - 1);
                    else if (root.TryGetProperty("hit", out var hitEl) && hitEl.TryGetInt32(out int hit))
                        c = _runner.Hits.ElementAtOrDefault(hit - 1);
                    // A body with neither key, or with a value that isn't an integer, ends up
                    // here.
                    if (c == null) return "{\"ok\":false,\"error\":\"no such cue\"}";
                    if (!Rehearsable(c)) return "{\"ok\":false,\"error\":\"that cue has no audio file to rehearse\"}";
                    OpenRehearsal(c);
                    return "{\"ok\":true}";
                }
                case "close":
                    // This answers ok even when no window is open, unlike the OSC close.
                    _lastRehearsal?.Close();
                    return "{\"ok\":true}";
                default:
                    if (_lastRehearsal == null) return "{\"ok\":false,\"error\":\"no rehearsal open\"}";
                    _lastRehearsal.RemoteCommand(action, value);
                    return "{\"ok\":true}";
            }
        }

        /// <summary>Applies the remote's saved settings to the server, creating it the first time.
        /// Returns an error line, or null when everything's as asked.</summary>
        private string ConfigureWebRemote()
        {
            var s = AppSettings.Current;
            // The server and its handlers are created only once; later calls change just the pin,
            // the port and whether it runs.
            if (_web == null)
            {
                _web = new WebRemoteServer(new AvaloniaDispatcher())
                {
                    GetState = RemoteStateJson,
                    RunCommand = RemoteCommandJson,
                    GetPeaks = RemotePeaksJson,
                    GetScriptInfo = () => _scriptHost.RemoteInfoJson(Features.Ultimate),
                    GetScriptPath = () => _scriptHost.RemotePath(Features.Ultimate),
                    GetScriptState = () => _scriptHost.RemoteStateJson(_showName.Text, RemoteLocked, BackupFollowing),
                    ScriptFire = body => _scriptHost.RemoteFire(body, Features.Ultimate, RemoteLocked)
                };
            }
            // Turning the remote off stops the server but keeps it for when it is turned back on.
            if (!s.WebRemoteEnabled) { _web.Stop(); return null; }
            // A missing or malformed pin is replaced with a new one and saved at once.
            if (!WebRemoteServer.IsValidPin((s.WebRemotePin ?? "").Trim()))
            { s.WebRemotePin = WebRemoteServer.NewPin(); s.Save(); } // every install gets its own
            _web.Pin = s.WebRemotePin.Trim();
            // When the server is already running on the same port, only the pin is updated,
            // without a restart.
            if (_web.IsRunning && _web.Port == s.WebRemotePort) return null;
            try { _web.Start(s.WebRemotePort); Log.Info($"Web remote on port {s.WebRemotePort}."); return null; }
            catch (Exception ex)
            {
                Log.Warn("Web remote couldn't start.", ex);
                return $"Web remote: port {s.WebRemotePort} is in use by another program (choose another in Settings → Remote).";
            }
        }

        private static string ModeCaption(CueMode mode)
        {
            switch (mode)
            {
                case CueMode.AutoFollow:
                    return "Play next";
                case CueMode.PlayLoop:
                    return "Loop";
                case CueMode.LoopThenNext:
                    return "Loop, then next";
                case CueMode.LoopForever:
                    return "Loop forever";
                case CueMode.Devamp:
                    return "Devamp";
                case CueMode.PlayOnce:
                // Any mode not listed above reads as "Play once".
                default:
                    return "Play once";
            }
        }

        private static string OneLine(string s)
        {
            // Line breaks become single spaces and blank lines disappear, so "a\r\n\r\nb" gives "a
            // b". Null or blank input gives "".
            return string.IsNullOrWhiteSpace(s)
                ? ""
                : string.Join(" ", s.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
        }
    }
}
