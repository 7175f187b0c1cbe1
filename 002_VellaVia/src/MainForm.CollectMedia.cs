/*
 * Copies every media file a show uses, its script and the script's mark files into one folder
 * named after the show, then writes a relinked copy of the show file and a cue list report there.
 * Other members handle keyboard routing and window closing. CollectMedia plans first: PlanCopy
 * picks each destination against a shared set of names already claimed and flags files already
 * present for reuse. Then CopyWithProgress copies on a worker thread, reporting through a Progress
 * callback that updates the busy bar and _collectStatus on the UI thread. ProcessCmdKey uses the
 * focus helpers to decide whether a keystroke is GO, a shortcut, a cue trigger or typing.
 * OnFormClosing guards the close and shuts the subsystems down in order.
 */
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace VellaVia
{
    public partial class MainForm : Form, IStageConsole
    {
        private async void CollectMedia()
        {
            // The guards run in order: the DesignerOnly gate, any collection already running, then
            // any other busy task named by _busyText. Each returns before a dialog is shown.
            if (!DesignerOnly()) return;
            if (_collectStatus != null) return;            // one collection at a time
            if (_busyText != null)
            {
                StageMessageBox.Show(this, "VellaVia is still busy (" + _busyText.TrimEnd('…') +
                    "). Try again when it's finished.", "Collect media", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Cue rows and quick-hit buttons are read once here, and that snapshot is what gets
            // collected.
            var cueRows = GetRows();
            var hitButtons = GetHitButtons();
            if (cueRows.Count == 0 && hitButtons.Count == 0)
            {
                StageMessageBox.Show(this, "There's nothing to collect yet: the cue list and quick hits are empty.",
                    "Collect media", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string folder;
            using (var fb = new FolderBrowserDialog
            {
                Description = "Choose where to collect the show. A folder named after the show is made there, holding the show file and its cue list report, with the media in " +
                    "\"Cues\" and \"Quick Hits\" folders and the script with its notes in \"Script\". Back up that one folder to take the whole show anywhere.",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true
            })
            {
                // Starts the folder browser in the last collect folder if it still exists,
                // otherwise in the shows folder.
                fb.InitialDirectory = !string.IsNullOrWhiteSpace(Settings.CollectFolder) && Directory.Exists(Settings.CollectFolder)
                    ? Settings.CollectFolder : ShowsFolder();
                if (fb.ShowDialog(this) != DialogResult.OK) return;
                folder = fb.SelectedPath;
            }
            // The choice is remembered as soon as it is made, even if a later check stops the
            // collection.
            Settings.CollectFolder = folder;
            Settings.Save();
            // The show gets its own folder, named after it, so collecting someone else's show into
            // your folder can't scatter their files among yours: the finished collection is one folder
            // you can take or delete whole. Picking (or creating) a folder that's already named after
            // the show collects straight into it, which is what a second collection wants.
            var showName = _currentFile != null
                ? Path.GetFileNameWithoutExtension(_currentFile) : SafeFileName(DisplayShowName(), "Untitled show");
            // Separators are trimmed so "D:\Shows\Gala\" compares as "Gala". For a show named
            // Gala, picking "D:\Shows" collects into "D:\Shows\Gala", while picking
            // "D:\Shows\gala" uses that folder as it is, because the comparison ignores case. The
            // name is the saved file's name, or the sanitized display name for an unsaved show.
            if (!string.Equals(Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
                showName, StringComparison.OrdinalIgnoreCase))
                folder = Path.Combine(folder, showName);
            var showPath = Path.Combine(folder, showName + ".vellavia");
            // The report is named after the show name set inside the show when there is one, and
            // otherwise after the folder name.
            var reportPath = Path.Combine(folder, ShowReport.FileNameFor(
                string.IsNullOrWhiteSpace(_showName) ? showName : _showName));
            // Full paths are compared, ignoring case, so the check catches the current file even
            // when the two paths are spelled differently.
            if (_currentFile != null && string.Equals(Path.GetFullPath(showPath), Path.GetFullPath(_currentFile),
                StringComparison.OrdinalIgnoreCase))
            {
                StageMessageBox.Show(this, "That's the folder this show is already saved in. Choose a different folder to collect into.",
                    "Collect media", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Declining the replace prompt ends the collection before anything is planned or
            // written.
            if (File.Exists(showPath) && StageMessageBox.Show(this, "\"" + Path.GetFileName(showPath) +
                "\" is already in that folder. Replace it?\r\n\r\nMedia already there with the same name, size and date is reused rather than copied again.",
                "Collect media", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            var cueDir = Path.Combine(folder, "Cues");
            var hitDir = Path.Combine(folder, "Quick Hits");
            // A fresh document is built from copies of the cue data, so relinking below changes
            // only the collected copy. The open show's items keep their original paths.
            var doc = new PlaylistDocument { ShowName = _showName, MasterDb = _master.MasterDb, DimDb = _master.DimDb, TransitionSec = _transitionSec };
            doc.QuickHitPages.AddRange(_hitPages);

            // Plan every copy up front (which file goes where, and which destinations are already
            // taken within this collection), then copy with progress and write back each media
            // item's new home.
            var copies = new List<CollectCopy>();
            // Keyed on the full source path, so a file used by several cues or quick hits is
            // copied once and all of them point at that one destination. Cues are planned before
            // quick hits, so a file used by both lands in "Cues".
            var bySource = new Dictionary<string, CollectCopy>(StringComparer.OrdinalIgnoreCase);
            // Every destination claimed in this collection, shared by all PlanCopy calls, so two
            // different sources never get the same name.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var missing = new List<string>();
            // Plans one item's copy and rewrites its saved paths. Missing files are listed for the
            // report, and empty items are skipped without a record.
            Action<CueItem, SoundData, string> plan = (item, data, intoDir) =>
            {
                if (item.IsMissing) { missing.Add(item.DisplayName); return; }
                if (item.IsEmpty) return;                       // nothing to relink
                var path = item.FilePath;
                // A path that is set but no longer exists on disk is treated like an item already
                // flagged missing.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) { missing.Add(item.DisplayName); return; }
                CollectCopy pc = null;
                if (!bySource.TryGetValue(Path.GetFullPath(path), out pc))
                {
                    pc = PlanCopy(path, intoDir, taken);
                    bySource[Path.GetFullPath(path)] = pc;
                    copies.Add(pc);
                }
                // The data is pointed at the destination now, at planning time, before any bytes
                // are copied.
                data.FilePath = pc.Dest;
                // Saved relative to the new show file, alongside the absolute path.
                data.RelativePath = PlaylistDocument.MakeRelative(pc.Dest, showPath);
            };
            try
            {
                foreach (var row in cueRows)
                {
                    var data = CueData.From(row.Cue, showPath);
                    plan(row.Cue, data, cueDir);
                    doc.Cues.Add(data);
                }
                foreach (var hb in hitButtons)
                {
                    var data = QuickHitData.From(hb.Item, showPath);
                    plan(hb.Item, data, hitDir);
                    doc.QuickHits.Add(data);
                }
                // Cue pages are written only when they differ from the default of a single
                // uncoloured page named "Page 1".
                if (_cuePages.Count > 1 || _cuePages[0].Color != 0 || _cuePages[0].Name != "Page 1")
                    doc.CuePages.AddRange(_cuePages.Select(cp => new CuePageData { Name = cp.Name, Color = cp.Color }));
                if (!string.IsNullOrWhiteSpace(_scriptFile))
                {
                    if (File.Exists(_scriptFile))
                    {
                        var scriptDir = Path.Combine(folder, "Script");
                        // The script shares the same taken set, so it can't collide with media
                        // names, and it goes into its own "Script" folder.
                        var pc = PlanCopy(_scriptFile, scriptDir, taken);
                        copies.Add(pc);
                        doc.ScriptFile = pc.Dest;
                        doc.ScriptRelativePath = PlaylistDocument.MakeRelative(pc.Dest, showPath);
                        doc.ScriptMasterSet = _scriptMasterSet;
                        // Hidden script pages are stored sorted, and only when there are any.
                        if (_scriptHiddenPages.Count > 0) doc.ScriptHiddenPages = _scriptHiddenPages.OrderBy(n => n).ToList();
                        // The script's "file beside it" notes travel too, saved beside the new copy so
                        // the next open finds them without being asked.
                        foreach (var set in ScriptMarks.SetNames(_scriptFile))
                        {
                            var markFile = ScriptMarks.FileBeside(_scriptFile, set);
                            // If no mark file sits beside the script, the fallback location is
                            // tried for that set.
                            if (!File.Exists(markFile)) markFile = ScriptMarks.FileFallback(_scriptFile, set);
                            if (File.Exists(markFile))
                            {
                                var markDest = ScriptMarks.FileBeside(pc.Dest, set);
                                // Mark files bypass PlanCopy: each is always copied to sit beside
                                // the new script copy under the name FileBeside gives it. They are
                                // never renamed or reused, and their size counts toward the space
                                // check.
                                copies.Add(new CollectCopy { Source = markFile, Dest = markDest, Bytes = new FileInfo(markFile).Length });
                            }
                        }
                    }
                    else missing.Add("Script: " + Path.GetFileName(_scriptFile));
                }
            }
            catch (Exception ex)
            {
                // Any failure while planning ends the collection before any folder or file is
                // created.
                StageMessageBox.Show(this, "Couldn't prepare the collection:\r\n" + ex.Message, "Collect media",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Reused files are neither copied nor counted in the space check or the progress
            // total.
            var toCopy = copies.Where(c => !c.Reuse).ToList();
            long totalBytes = toCopy.Sum(c => c.Bytes);
            // check there's room (best effort: no figure, no check)
            try
            {
                var root = Path.GetPathRoot(Path.GetFullPath(folder));
                if (!string.IsNullOrEmpty(root))
                {
                    var drive = new DriveInfo(root);
                    // A 10 MB margin is demanded on top of the bytes to copy. For example, 2 GB of
                    // media needs at least 2 GB plus 10 MB free.
                    if (drive.IsReady && drive.AvailableFreeSpace < totalBytes + 10L * 1024 * 1024)
                    {
                        StageMessageBox.Show(this, $"There isn't enough free space there: the media needs {FormatBytes(totalBytes)} and the drive has {FormatBytes(drive.AvailableFreeSpace)} free.",
                            "Collect media", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }
            }
            catch { }

            var failed = new List<string>();
            // From here until the finally block, the status line shows the collection and the
            // Collect button stays disabled, which also blocks a second start.
            _collectStatus = "COLLECTING MEDIA";
            btnCollect.Enabled = false;
            SetBusy($"Collecting media… 0 of {toCopy.Count}");
            if (_busyBar != null) _busyBar.Progress = 0;
            // Created on the UI thread, so Progress<T> runs this callback there, even though the
            // worker thread calls Report.
            IProgress<(int index, string file, double overall)> progress = new Progress<(int index, string file, double overall)>(p =>
            {
                SetBusy($"Collecting media… {p.index} of {toCopy.Count}  ·  {p.file}");
                if (_busyBar != null) _busyBar.Progress = p.overall;
                // The overall fraction becomes a percentage. With files of 100 MB and 300 MB, 200
                // MB into the second gives (100 + 200) / 400 = 0.75, which shows as 75%.
                _collectStatus = $"COLLECTING MEDIA {Convert.ToInt32(p.overall * 100)}%";
                UpdateStatusLine();
            });
            try
            {
                await Task.Run(() =>
                {
                    // The show folder is made even when every file is reused, so the show file
                    // below has somewhere to go.
                    Directory.CreateDirectory(folder);
                    long donePlanned = 0;
                    for (int i = 0; i < toCopy.Count; i++)
                    {
                        var copy = toCopy[i];
                        var fileName = Path.GetFileName(copy.Dest);
                        // Bytes of all earlier planned copies, so each file's progress starts
                        // where the previous one ended.
                        var startAt = donePlanned;
                        var index = i + 1;
                        try
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(copy.Dest));
                            // When the total is zero, progress falls back to the file count. For
                            // example, file 3 of 4 reports 0.75.
                            CopyWithProgress(copy.Source, copy.Dest, bytesSoFar =>
                                progress.Report((index, fileName,
                                    totalBytes > 0 ? (startAt + bytesSoFar) / Convert.ToDouble(totalBytes)
                                        : index / (double)toCopy.Count)));
                        }
                        catch (Exception ex)
                        {
                            // A failed copy is recorded and the loop moves on. The list is filled
                            // here on the worker thread and read on the UI thread after the await.
                            lock (failed) failed.Add(fileName + " — " + ex.Message);
                        }
                        // A failed file's planned size still counts, so the fractions for later
                        // files stay in place.
                        donePlanned += copy.Bytes;
                    }
                });
                // The show file is written after copying, even if some copies failed, with every
                // item already pointing at its planned destination. A save failure lands in the
                // outer catch.
                doc.Save(showPath);
                // The cue list report goes with the collection. Its own failure is noted without
                // losing the collection.
                SetBusy("Collecting media…  making the cue list report");
                if (_busyBar != null) _busyBar.Progress = -1;          // the report doesn't report progress of its own
                try
                {
                    await Task.Run(() => ShowReport.Write(doc, showPath, reportPath, null));
                }
                catch (Exception ex) { failed.Add(Path.GetFileName(reportPath) + " — " + ex.Message); }
            }
            catch (Exception ex)
            {
                // Catches a failure of the worker itself, such as creating the show folder, or of
                // saving the show file, and lists it under the show file's name.
                failed.Add(Path.GetFileName(showPath) + " — " + ex.Message);
            }
            finally
            {
                // The finally block always clears the busy state and re-enables the button,
                // whether the collection succeeded or failed.
                _collectStatus = null;
                if (_busyBar != null) _busyBar.Progress = -1;
                SetBusy(null);
                if (!btnCollect.IsDisposed) btnCollect.Enabled = true;
            }
            // If the form was disposed while the copy was awaited, no summary is shown.
            if (IsDisposed) return;

            // ----- the report -----
            var copied = toCopy.Count - failed.Count;
            var sb = new System.Text.StringBuilder();
            // The first line of the summary depends only on copy or save failures. Missing files
            // alone don't change it.
            if (failed.Count == 0) sb.AppendLine($"Collected the show into {folder}");
            else sb.AppendLine($"The show was collected into {folder}, but some things went wrong.");
            sb.AppendLine();
            sb.AppendLine($"Show file:  {Path.GetFileName(showPath)}");
            // The report is listed only if its file is actually there, since writing it can fail
            // on its own.
            if (File.Exists(reportPath)) sb.AppendLine($"Report:  {Path.GetFileName(reportPath)}");
            sb.AppendLine($"Copied:  {copied} file{(copied == 1 ? "" : "s")} ({FormatBytes(totalBytes)})");
            // Reused files are those PlanCopy found already in place with the same size and date.
            var reused = copies.Count - toCopy.Count;
            if (reused > 0) sb.AppendLine($"Already there:  {reused} file{(reused == 1 ? "" : "s")}");
            if (missing.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Not collected (file missing — relink and collect again):");
                // Names are de-duplicated because the same missing file can be listed by several
                // items. At most 12 are shown, then a count of the rest.
                foreach (var m in missing.Distinct().Take(12)) sb.AppendLine("   • " + m);
                if (missing.Distinct().Count() > 12) sb.AppendLine($"   … and {missing.Distinct().Count() - 12} more");
            }
            if (failed.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Couldn't copy:");
                // Only the first 12 failures are listed.
                foreach (var f in failed.Take(12)) sb.AppendLine("   • " + f);
            }
            sb.AppendLine();
            sb.AppendLine("You're still working on the original show. Open the collected copy to work from it.");
            sb.AppendLine();
            sb.Append("Open the folder now?");
            FlashStatus(failed.Count == 0 ? "Media collected" : "Media collected with problems");
            // A warning icon is used if anything failed or was missing, and the information icon
            // only for a clean collection.
            if (StageMessageBox.Show(this, sb.ToString(), "Collect media", MessageBoxButtons.YesNo,
                failed.Count == 0 && missing.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                // Opens the collected folder in Explorer. A failure to launch it is ignored.
                try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true }); }
                catch { }
            }
        }

        /// <summary>Where a source file will land, and whether it's already there exactly (same name, size
        /// and date, so a second collection reuses it).</summary>
        private static CollectCopy PlanCopy(string source, string intoDir, HashSet<string> taken)
        {
            // Works through "name.ext", then "name (2).ext", "name (3).ext" and so on. A name
            // already claimed in this collection is skipped. A free name not on disk is taken for
            // a fresh copy. A name on disk is reused if it is the source itself or matches in size
            // with write times under 2 seconds apart. An existing file that doesn't match moves on
            // to the next serial. For example, if "Cues\Intro.wav" holds a different recording,
            // the source goes to "Cues\Intro (2).wav".
            var srcInfo = new FileInfo(source);
            var ext = Path.GetExtension(source);
            var baseName = Path.GetFileNameWithoutExtension(source);
            int serial = 1;
            while (true)
            {
                var candidate = Path.Combine(intoDir, (serial == 1 ? baseName : $"{baseName} ({serial})") + ext);
                if (!taken.Contains(candidate))                       // two different files never share a destination
                {
                    if (!File.Exists(candidate))
                    {
                        taken.Add(candidate);
                        return new CollectCopy { Source = source, Dest = candidate, Bytes = srcInfo.Length };
                    }
                    var existing = new FileInfo(candidate);
                    // The 2-second window matches the write time that CopyWithProgress stamps on
                    // each copy, so a file copied by an earlier collection is recognized.
                    if (string.Equals(Path.GetFullPath(candidate), Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase)
                        || (existing.Length == srcInfo.Length
                            && Math.Abs((existing.LastWriteTimeUtc - srcInfo.LastWriteTimeUtc).TotalSeconds) < 2))
                    {
                        taken.Add(candidate);
                        return new CollectCopy { Source = source, Dest = candidate, Bytes = srcInfo.Length, Reuse = true };
                    }
                }
                serial++;
            }
        }

        /// <summary>Copies one file, reporting the bytes written so far, writing to a temp file first
        /// so an interrupted copy never leaves a half-file wearing the good name.</summary>
        private static void CopyWithProgress(string source, string dest, Action<long> onBytes)
        {
            // The copy is built under a ".partial" name and moved into place only once complete.
            var temp = dest + ".partial";
            // The source is opened to allow others to read, write or delete it at the same time,
            // so a file still open in another program can be collected. The destination is opened
            // exclusively.
            using (var from = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1024 * 1024))
            using (var to = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
            {
                var buffer = new byte[1024 * 1024];
                long done = 0;
                // Progress is reported at most about every 100 ms. One last report after the loop
                // always gives the final byte count.
                long lastReport = Environment.TickCount64;
                while (true)
                {
                    int n = from.Read(buffer, 0, buffer.Length);
                    if (n <= 0) break;
                    to.Write(buffer, 0, n);
                    done += n;
                    if (Environment.TickCount64 - lastReport > 100) { onBytes(done); lastReport = Environment.TickCount64; }
                }
                onBytes(done);
            }
            // Overwrites whatever is at the destination, including a stale file already there.
            File.Move(temp, dest, true);
            try { File.SetLastWriteTimeUtc(dest, File.GetLastWriteTimeUtc(source)); }   // so a second collection recognizes it
            catch { }
        }

        /// <summary>
        /// Uses binary units with one decimal for GB and MB and none for KB. For example, 5,000,000
        /// bytes gives "4.8 MB", 2048 gives "2 KB" and 900 gives "900 bytes".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):0.0} GB";
            if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024):0.0} MB";
            if (bytes >= 1024L) return $"{bytes / 1024.0:0} KB";
            return $"{bytes} bytes";
        }
        /// <summary>Is keyboard focus sitting in a text box? (Then the operator's keys must reach the box, not the show.)</summary>
        private bool IsTypingIntoControl()
        {
            // Walks down nested containers to the innermost focused control. The check that a
            // child differs from its container stops the walk if a container reports itself.
            Control c = ActiveControl;
            while (c is ContainerControl cc && cc.ActiveControl != null && cc.ActiveControl != c) c = cc.ActiveControl;
            return c is TextBoxBase || c is ComboBox;
        }
        /// <summary>Is focus anywhere in a text box (including up/down boxes)?</summary>
        private bool InAnyTextBox()
        {
            // Stops as soon as an up-down box is reached. Without that, the walk would descend
            // into the box's inner edit field and report a plain text box instead.
            Control c = ActiveControl;
            while (c is ContainerControl cc && cc.ActiveControl != null && cc.ActiveControl != c)
            {
                if (c is UpDownBase) return true;
                c = cc.ActiveControl;
            }
            return c is TextBoxBase || c is UpDownBase || c is ComboBox;
        }
        /// <summary>Is focus in a plain text box (not an up-down box's own field)? Then Ctrl+A/V/Z and the
        /// like belong to the box rather than the list.</summary>
        private bool IsTypingText()
        {
            // A text field whose parent is an up-down box doesn't count, so shortcuts like Ctrl+A
            // still reach the list from a numeric field.
            Control c = ActiveControl;
            while (c is ContainerControl cc && cc.ActiveControl != null && cc.ActiveControl != c) c = cc.ActiveControl;
            return c is TextBoxBase && !(c.Parent is UpDownBase);
        }
        /// <summary>Is this keystroke a GO, by the console setting? The extended-key bit from the message
        /// (set for the numpad's Enter, clear for the main Enter) is the only way the keyboard tells
        /// those two apart.</summary>
        internal static bool IsGoKey(ref Message msg, Keys keyData)
            => IsGoKeyCode(keyData, (msg.LParam.ToInt64() & 0x1000000) != 0);

        /// <summary>The GO decision proper, apart from the message that carries it.</summary>
        private static bool IsGoKeyCode(Keys keyData, bool extended)
        {
            // Each GO key is enabled separately in settings. Plain Enter and keypad Enter are the
            // same key code and differ only by the extended flag. Keys.Add is the keypad plus.
            var s = Settings;
            if (s.GoSpace && keyData == Keys.Space) return true;
            if (s.GoEnter && keyData == Keys.Enter && !extended) return true;
            if (s.GoNumpadEnter && keyData == Keys.Enter && extended) return true;      // the keypad's Enter sets the flag
            return s.GoNumpadPlus && keyData == Keys.Add;
        }

        /// <summary>Paste turns the clipboard into new cues at the end of the list. Returns false when
        /// the clipboard holds neither audio files nor YouTube links, so Ctrl+V goes on as usual.</summary>
        private bool PasteIntoPlaylist()
        {
            // Blocked by the DesignerOnly gate, which lets Ctrl+V fall through to normal handling.
            if (!DesignerOnly()) return false;
            try
            {
                var data = Clipboard.GetDataObject();
                if (data == null) return false;
                // A file drop takes priority. If it holds no audio files, the method returns false
                // without looking for links.
                if (data.GetDataPresent(DataFormats.FileDrop))
                {
                    var files = GetAudioFiles(data);
                    if (files.Count == 0) return false;
                    // The -1 passed here and to AddYouTubeCues adds the new cues at the end of the
                    // list.
                    AddFiles(files, -1);
                    return true;
                }
                var urls = YouTubeLinksIn(data);
                if (urls.Count == 0) return false;
                AddYouTubeCues(urls, -1);
                return true;
            }
            catch (ExternalException) { return false; }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // While locked, only Scroll Lock does anything, and it shows the lock screen. Every
            // other key is consumed here before any shortcut below can run.
            if (_consoleLocked)
            {
                if (keyData == Keys.Scroll) ShowLockScreen();
                return true;       // swallow everything else while the console is locked
            }
            if (keyData == Keys.Scroll) { LockConsole(); return true; }
            // GO, pause, stop and panic are checked before any test for focus in a text box, so
            // they act wherever focus is.
            if (IsGoKey(ref msg, keyData)) { PlayPressed(); return true; }
            if (Settings.PauseKey != KeyCode.None && keyData == KeyCodes.ToKeys(Settings.PauseKey))
            { TogglePause(); return true; }                        // pause, or resume a paused cue
            // Escape is consumed even when Esc-stop is disabled, so it never reaches the focused
            // control or closes a dialog-like default.
            if (keyData == Keys.Escape) { if (!Settings.DisableEscStop) StopEverything(); return true; }   // swallow Esc always
            if (keyData == (Keys)(Keys.Shift | Keys.Escape)) { PanicEverything(); return true; }
            if (keyData == Keys.D) { ToggleDim(); return true; }
            if (keyData == Keys.F1) { OpenHelp(); return true; }
            if (keyData == Keys.F4) { ShowSettings(btnSettings, EventArgs.Empty); return true; }
            if (keyData == Keys.F12) { OpenScriptView(); return true; }
            if (keyData == (Keys)(Keys.Control | Keys.N)) { NewPlaylist(); return true; }
            if (keyData == (Keys)(Keys.Control | Keys.O)) { OpenPlaylist(); return true; }
            if (keyData == (Keys)(Keys.Control | Keys.S)) { SavePlaylist(false); return true; }
            // Ctrl+V is consumed only when it pasted something. Otherwise it continues to the
            // trigger check and then the base handling, so text boxes still paste.
            if (keyData == (Keys)(Keys.Control | Keys.V)) { if (!IsTypingText() && PasteIntoPlaylist()) return true; }
            else if (keyData == (Keys)(Keys.Control | Keys.A)) { if (!IsTypingText()) { SelectAllCues(); return true; } }
            else if (keyData == (Keys)(Keys.Control | Keys.Shift | Keys.S)) { SavePlaylist(true); return true; }
            else if (keyData == (Keys)(Keys.Control | Keys.Z)) { if (!IsTypingText()) { Undo(); return true; } }
            else if (keyData == (Keys)(Keys.Control | Keys.Y)
                  || keyData == (Keys)(Keys.Control | Keys.Shift | Keys.Z)) { if (!IsTypingText()) { Redo(); return true; } }
            else if (keyData == (Keys)(Keys.Control | Keys.R)) { if (!IsTypingText()) { RehearseSelectedCue(); return true; } }
            else if (keyData == (Keys)(Keys.Control | Keys.E)) { if (!IsTypingText()) { EditSelectedCue(); return true; } }
            else if (keyData == (Keys)(Keys.Control | Keys.I)) { if (DesignerOnly()) btnAddFiles_Click(btnAddFiles, EventArgs.Empty); return true; }
            else if (keyData == (Keys)(Keys.Control | Keys.P)) { GenerateReport(this, true); return true; }   // cue list report: changes nothing
            else if (keyData == (Keys)(Keys.Control | Keys.D)) { if (!IsTypingText()) { ApplyDefaultsToSelected(); return true; } }
            else if (keyData == (Keys)(Keys.Control | Keys.Shift | Keys.D)) { if (!IsTypingText()) { DuplicateSelectedCues(); return true; } }
            // the cues' own trigger keys
            if (keyData != Keys.None && !KeyIsForTyping(keyData))
            {
                var pressed = keyData;
                // Cue trigger keys are tried after all built-in shortcuts, so a cue can't take
                // over a shortcut that is handled above.
                if (DispatchTriggers(c => TriggerRules.Key(c, KeyCodes.ToKeyCode(pressed)))) return true;
            }
            if (keyData == Keys.Delete && !InAnyTextBox() && Access.IsDesigner)
            {
                var rows = _selection.Where(r => !r.IsDisposed).ToList();
                // Deletion is posted with BeginInvoke so it runs after this key has been
                // processed. One row asks for confirmation first, and several go through
                // RemoveSelectedCues.
                if (rows.Count == 1) { var lone = rows[0]; BeginInvoke(new MethodInvoker(() => ConfirmRemoveRow(lone))); return true; }
                if (rows.Count > 1) { BeginInvoke(new MethodInvoker(RemoveSelectedCues)); return true; }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ----- closing -----
        private bool AnythingRunning() => _engine.IsPlaying || _hitEngine.IsPlaying || _pendingFollows.Count > 0;

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A locked console refuses to close, except for Task Manager or a Windows shutdown,
            // and shows the lock screen instead.
            if (_consoleLocked && e.CloseReason != CloseReason.TaskManagerClosing && e.CloseReason != CloseReason.WindowsShutDown)
            {
                e.Cancel = true;   // a show-control operator shouldn't be able to close VellaVia
                ShowLockScreen();
                return;
            }
            // A Task Manager close skips both the playing check and the confirmation and goes
            // straight to shutdown.
            if (e.CloseReason != CloseReason.TaskManagerClosing)
            {
                if (AnythingRunning())
                {
                    e.Cancel = true;
                    StageMessageBox.Show(this, "A cue is still playing (or paused, or waiting to play the next cue).\r\n\r\n" +
                        "Press STOP first, then close VellaVia.", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Closing with unsaved changes asks what to do with them: a "Save changes?" prompt
                // that settles it, the difference between an edit that's kept and one that quietly isn't.
                bool confirmed;
                // Unsaved changes are raised only for a designer. ConfirmDiscard decides whether
                // closing goes ahead.
                if (_dirty && Access.IsDesigner) confirmed = ConfirmDiscard(true);
                else
                {
                    // Otherwise close always asks: one stray click shouldn't be the end of the service.
                    confirmed = StageMessageBox.Show(this, "Close VellaVia?", AppTitle,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2) == DialogResult.Yes;
                }
                if (!confirmed) { e.Cancel = true; return; }
            }
            // Shutdown begins only after every check has passed. From here, event handlers and
            // timers are removed first so nothing fires into half-disposed parts.
            SaveWindowPlacement();
            CloseScriptViewForGood();
            _web?.Dispose();                                            // stop the web remote
            Voice.OutputProblem -= Voice_OutputProblem;
            AudioSystem.StatusChanged -= Audio_StatusChanged;
            Microsoft.Win32.SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
            tmrUi.Stop();
            _undoTimer.Stop();
            CloseAllEditors();
            RememberYouTubeBounds();
            SaveYouTubeBounds();
            if (_yt != null && !_yt.IsDisposed) _yt.CloseForGood();
            _osc.Dispose();
            _artNet.Dispose();   // stop listening before the playback engine goes
            _backupLink?.SendBye();      // tell the backup "closed on purpose" before letting go of the pipe
            _backupLink?.Dispose();
            _oscOut.Dispose();
            _showOut.Dispose();
            _dmxOut.Dispose();
            _ltc.Dispose();
            _midi.Dispose();
            // The sound engine is quit before the playback engines and the audio system are
            // disposed.
            _protected?.Quit();          // shut the sound engine down properly
            _engine.Dispose();
            _hitEngine.Dispose();
            TimecodeOutput.Generator.Dispose();
            AudioSystem.Shutdown();
            // Ending the recovery session comes after the whole shutdown, so a crash partway
            // through still leaves something to recover.
            Recovery.EndSession();       // closed normally: nothing to recover next time
            Log.Info("VellaVia closed normally.");
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // Disposes the designer's components, with base.Dispose in finally so it runs even
                // if that throws.
                if (disposing && components != null) components.Dispose();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
