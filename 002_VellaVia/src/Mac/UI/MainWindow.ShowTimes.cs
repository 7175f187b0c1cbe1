using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace VellaVia.Mac.UI;

/// <summary>
/// Cues, Quick Hits and Script on one screen.
/// </summary>
public sealed partial class MainWindow : Window, IScriptViewApp
{
    /// <summary>The show's running times as a plain-text report: one line per part (its length covers pauses,
    /// since the length is wall clock from start to stop) and a total, plus the show's timer log. The same report
    /// copies to the clipboard, saves as a text file and puts in an email.</summary>
    private string ShowTimesReport(bool csv = false) => _show.Timer.Report(ShowTitleForReport(), csv);

    /// <summary>A safe base name for a file made from the show title.</summary>
    private string TimesFileName()
    {
        // On macOS the invalid-file-name list holds only '/' and the null char, so ':' is swapped
        // by hand as well. A title "Act 1: Opening" gives "Act 1_ Opening times yyyy-MM-dd".
        var clean = new string(ShowTitleForReport().Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ':' ? '_' : c).ToArray());
        return clean + " times " + DateTime.Today.ToString("yyyy-MM-dd");
    }

    /// <summary>Copy the show's running times to the clipboard.</summary>
    private async Task CopyShowTimesAsync()
    {
        try
        {
            var cb = TopLevel.GetTopLevel(this)?.Clipboard;
            if (cb != null) await cb.SetTextAsync(ShowTimesReport());
            _status.Text = "Show times copied";
        }
        catch (Exception ex) { await Dialogs.Tell(this, "Show timer", "Couldn't copy: " + ex.Message); }
    }

    /// <summary>Save the show's running times as a file: a spreadsheet (CSV) opens in Numbers or Excel, and
    /// a text file opens anywhere.</summary>
    private async Task SaveShowTimesAsync()
    {
        var path = (await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the show times",
            SuggestedFileName = TimesFileName() + ".csv",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("CSV for Numbers or Excel") { Patterns = new[] { "*.csv" } },
                new FilePickerFileType("Text") { Patterns = new[] { "*.txt" } },
            },
        }))?.TryGetLocalPath();
        // An empty path means the picker was cancelled or gave no local file.
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            // Spreadsheet rows for a .csv, the gap-aligned text report for a .txt.
            var asCsv = !path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
            // UTF8Encoding(true) writes a byte-order mark, so spreadsheet apps read accented names
            // as UTF-8.
            File.WriteAllText(path, ShowTimesReport(csv: asCsv), new System.Text.UTF8Encoding(true));
            _status.Text = "Show times saved";
        }
        catch (Exception ex) { await Dialogs.Tell(this, "Show timer", "Couldn't save: " + ex.Message); }
    }

    /// <summary>Email the show's running times: the report in the message itself, with the spreadsheet attached
    /// so it opens in Numbers or Excel. Needs the email set up in Settings.</summary>
    private async Task EmailShowTimesAsync()
    {
        var s = AppSettings.Current;
        if (!Mailer.IsConfigured(s))
        {
            await Dialogs.Tell(this, "Email the show times",
                "Email isn't set up yet. A designer can set it up in Settings → Email.\n\n" +
                "Meanwhile you can copy the times or save them as a file (right-click the timer).");
            return;
        }
        // Starts filled with the last address that was sent to.
        var to = await Dialogs.AskText(this, "Email the show times", "Send the show times to (separate addresses with commas):", s.EmailTo);
        if (string.IsNullOrWhiteSpace(to)) return;
        _status.Text = "Sending the show times…";
        try
        {
            // The report is built twice: as text for the message body and as CSV for the
            // attachment.
            await Mailer.SendAsync(s, to, $"Show times: {ShowTitleForReport()} ({DateTime.Today:d})",
                ShowTimesReport(),
                attachmentName: TimesFileName() + ".csv", attachmentText: ShowTimesReport(csv: true));
            _status.Text = "Show times emailed to " + to.Trim();
            // The address is remembered only after a send succeeds.
            if (s.EmailTo != to.Trim()) { s.EmailTo = to.Trim(); s.Save(); }   // remember the address for next time
        }
        catch (Exception ex)
        {
            Log.Warn("Emailing the show times failed.", ex);
            _status.Text = "";
            // The explanation text names a PC, so it is reworded for the Mac.
            await Dialogs.Tell(this, "Email the show times", "The email couldn't be sent:\n\n" + Mailer.Explain(ex).Replace("this PC", "this Mac"));
        }
    }

    /// <summary>Every cue list item, the cues and quick hits together, for the file-checks.</summary>
    private IEnumerable<CueItem> AllItems() => _runner.Cues.Concat(_runner.Hits);

    // Roughly every five seconds, a background pass checks whether any audio file in the show has
    // changed on disk since it was loaded or checked, so an edit made in another program shows up.

    /// <summary>Kick off a background check of the not-yet-flagged files' stamps, a few seconds apart.</summary>
    private void ServiceFileChanges(double nowSec)
    {
        // Runs only when no pass is in flight and at least 5 s have passed since the last one. A
        // negative stamp means no pass has run yet.
        if (_fileCheckRunning || (_fileCheckAtSec >= 0 && nowSec - _fileCheckAtSec < 5)) return;
        // Stamped before the list is built, so an empty list also waits 5 s before it is built
        // again.
        _fileCheckAtSec = nowSec;
        // Cues already flagged, empty or missing are left out. The list is built on the UI thread
        // before the pool thread reads it.
        var toCheck = AllItems().Where(c => !c.FileChanged && !c.IsEmpty && !c.IsMissing).ToList();
        if (toCheck.Count == 0) return;
        // Cleared only in FileChangesFound on the UI thread, which the pass always posts to, even
        // with nothing found.
        _fileCheckRunning = true;
        Task.Run(() =>
        {
            var differs = new List<CueItem>();
            foreach (var c in toCheck)
            {
                // One failing file doesn't stop the rest of the pass.
                try { if (c.FileDiffersOnDisk()) differs.Add(c); }
                catch { /* a file that can't be checked now is checked again on the next pass */ }
            }
            Dispatcher.UIThread.Post(() => FileChangesFound(differs));
        });
    }

    /// <summary>Apply a change check: a changed file that isn't loaded or playing is reloaded, logged and
    /// reported in the status line.</summary>
    private void FileChangesFound(List<CueItem> differs)
    {
        _fileCheckRunning = false;
        var reloaded = new List<CueItem>();
        foreach (var c in differs)
        {
            // It may have been flagged between the background check and this call.
            if (c.FileChanged) continue;
            // Skipped cues keep FileChanged false, so the next pass checks them again once they're
            // unloaded.
            if (_engine.GetVoice(c) != null || _hitEngine.GetVoice(c) != null) continue; // still loaded or playing: left alone
            // Drop the prepared audio and cached peaks first, so the reload and waveform read the
            // new file and not the old data.
            PreparedSources.Forget(c);
            if (!string.IsNullOrEmpty(c.FilePath)) _peakCache.Remove(c.FilePath);
            if (c.ReloadChangedFile()) reloaded.Add(c);
        }
        // Nothing was reloaded, so the rows, hits and waveforms are left as they are.
        if (reloaded.Count == 0) return;
        foreach (var c in reloaded)
            Log.Warn("Audio file changed outside VellaVia: " + c.FilePath + ". " + c.FileChangedNote);
        foreach (var r in _rows) { r.Refresh(); r.InvalidateVisual(); }
        RebuildHits();
        LoadWaveforms();
        _status.Text = reloaded.Count == 1
            ? "⚠ \"" + reloaded[0].DisplayName + "\": its file was changed outside VellaVia. Check the trim (right-click → Keep the changed file when it's right)."
            : $"⚠ {reloaded.Count} audio files were changed outside VellaVia: check their cues (marked FILE CHANGED)";
    }

    /// <summary>Tell the operator which audio files changed since the show was saved, and remind them to
    /// check the trims.</summary>
    private async Task ReportChangedFilesAsync()
    {
        var changed = AllItems().Where(c => c.FileChanged).ToList();
        if (changed.Count == 0) return;
        foreach (var c in changed)
            Log.Warn("Audio file changed since the show was saved: " + c.FilePath + ". " + c.FileChangedNote);
        // Only the first 10 are listed. The note is shortened to "changed" and loses its trailing
        // period.
        var lines = string.Join("\n", changed.Take(10).Select(c =>
            $"• {c.DisplayName}  ({Path.GetFileName(c.FilePath)}): " + (c.FileChangedNote ?? "").Replace("The file was changed outside VellaVia", "changed").TrimEnd('.')));
        // 14 changed files give "… and 4 more".
        var more = changed.Count > 10 ? $"\n… and {changed.Count - 10} more (marked FILE CHANGED)." : "";
        await Dialogs.Tell(this, "Files changed",
            changed.Count + " audio file" + (changed.Count == 1 ? " was" : "s were") +
            " changed outside VellaVia since this show was saved:\n\n" +
            lines + more +
            "\n\nTheir trim points and fades may not fall where they did. They're marked FILE CHANGED: check each one (in the cue editor), then right-click → Keep the changed file.");
    }

    private MenuItem KeepChangedFileItem(CueItem item)
    {
        var keep = Item("Keep the changed file (the trim is checked)", () =>
        {
            // Checked when clicked, not when the menu is built, since the item may have changed in
            // between.
            if (!DesignerOnly() || item == null || !item.FileChanged) return;   // keeping is a designer's job
            item.StampFile();
            Log.Info("Changed file kept: " + item.FilePath);
            MarkDirty();         // the show has changes to save
            RebuildHits();
            _status.Text = "\"" + item.DisplayName + "\": the changed file is kept (save the show to remember it)";
        }, true);
        keep.FontWeight = FontWeight.Bold;
        // With no item the tip is null and none shows.
        ToolTip.SetTip(keep, item?.FileChangedNote);
        return keep;
    }

    /// <summary>Copy everything the show needs into one folder, created where the operator picks: the
    /// show file (cue paths rewritten to the copies), a cue list report, and a Cues, Quick Hits and
    /// Script folder. The original show and its files are never moved.</summary>
    private async Task CollectMediaAsync()
    {
        if (!DesignerOnly()) return;
        if (_runner.Cues.Count == 0 && _runner.Hits.Count == 0)
        {
            await Dialogs.Tell(this, "Collect media", "There's nothing to collect yet: the cue list and quick hits are empty.");
            return;
        }
        var folder = (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Collect the show here: a folder named after the show is made, with the show file, its report, and Cues, Quick Hits and Script folders",
            AllowMultiple = false,
        }))?.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrEmpty(folder)) return;
        // Remembered as soon as it is picked, even if the collect is then cancelled or fails.
        AppSettings.Current.CollectFolder = folder;     // the next collect suggests here
        AppSettings.Current.Save();

        // The show gets a folder of its own (named after the show), and its report and media go inside it.
        var showName = _showPath == null
            ? new string(ShowTitleForReport().Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ':' ? '_' : c).ToArray())
            : Path.GetFileNameWithoutExtension(_showPath);
        // Don't nest a second show folder when the operator already picked one named after the
        // show (any case). TrimEnd('/') keeps a trailing slash from making the name empty.
        if (!string.Equals(Path.GetFileName(folder.TrimEnd('/')), showName, StringComparison.OrdinalIgnoreCase))
            folder = Path.Combine(folder, showName);
        var dest = Path.Combine(folder, showName + ".vellavia");
        var report = Path.Combine(folder, ShowReport.FileNameFor(ShowTitleForReport()));
        // Never write the collected show over the file that is open now. Both paths are made full
        // first so relative and absolute forms match.
        if (_showPath != null && string.Equals(Path.GetFullPath(dest), Path.GetFullPath(_showPath), StringComparison.Ordinal))
        {
            await Dialogs.Tell(this, "Collect media", "That's the folder this show is already saved in. Choose a different folder to collect into.");
            return;
        }
        if (File.Exists(dest))
        {
            var c = await Dialogs.Ask(this, "Collect media",
                "\"" + Path.GetFileName(dest) + "\" is already in that folder. Replace it?\n\n" +
                "Media already there with the same name, size and date is reused rather than copied again.",
                new Choice("yes", "Replace", true), new Choice("no", "Cancel", false, cancel: true));
            if (c != "yes") return;
        }

        var doc = BuildDocument(dest);
        var copies = new List<CollectCopy>();
        var bySource = new Dictionary<string, CollectCopy>(StringComparer.Ordinal);
        // Destination names already used, compared without case, so two sources with the same file
        // name get separate copies.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var missing = new List<string>();
        // One cue's or hit's media: planned once per source file (a file shared by several items
        // is copied once), and the item's saved paths pointed at its copy, before anything is copied.
        void PlanCue(CueItem item, SoundData data, string intoDir)
        {
            if (item.IsMissing) { missing.Add(item.DisplayName); return; }
            if (item.IsEmpty) return;
            var path = item.FilePath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { missing.Add(item.DisplayName); return; }
            if (!bySource.TryGetValue(Path.GetFullPath(path), out var pc))
            {
                pc = PlanCopy(path, intoDir, taken);
                bySource[Path.GetFullPath(path)] = pc;
                copies.Add(pc);
            }
            data.FilePath = pc.Dest;
            data.RelativePath = PlaylistDocument.MakeRelative(pc.Dest, dest);
        }
        try
        {
            // The cue list report (beside the show) is made after copying: it lists the media's new paths.
            for (int i = 0; i < _runner.Cues.Count && i < doc.Cues.Count; i++)
                PlanCue(_runner.Cues[i], doc.Cues[i], Path.Combine(folder, "Cues"));
            for (int i = 0; i < _runner.Hits.Count && i < doc.QuickHits.Count; i++)
                PlanCue(_runner.Hits[i], doc.QuickHits[i], Path.Combine(folder, "Quick Hits"));
            if (!string.IsNullOrWhiteSpace(_scriptFile))
            {
                if (File.Exists(_scriptFile))
                {
                    var c = PlanCopy(_scriptFile, Path.Combine(folder, "Script"), taken);
                    copies.Add(c);
                    doc.ScriptFile = c.Dest;
                    doc.ScriptRelativePath = PlaylistDocument.MakeRelative(c.Dest, dest);
                    foreach (var set in ScriptMarks.SetNames(_scriptFile))
                    {
                        var mSrc = ScriptMarks.FileBeside(_scriptFile, set);
                        if (!File.Exists(mSrc)) mSrc = ScriptMarks.FileFallback(_scriptFile, set);
                        if (File.Exists(mSrc))
                            copies.Add(new CollectCopy { Source = mSrc, Dest = ScriptMarks.FileBeside(c.Dest, set), Bytes = new FileInfo(mSrc).Length });
                    }
                }
                else
                {
                    missing.Add("Script: " + Path.GetFileName(_scriptFile));
                }
            }
        }
        catch (Exception ex)
        {
            await Dialogs.Tell(this, "Collect media", "Couldn't prepare the collection:\n" + ex.Message);
            return;
        }

        // Reused copies are neither copied nor counted in the size.
        var toCopy = copies.Where(c => !c.Reuse).ToList();
        long totalBytes = toCopy.Sum(c => c.Bytes);
        try
        {
            var drive = new DriveInfo(folder);
            // Keep a 10 MB margin: 500 MB of media needs at least 510 MB free. Reused files aren't
            // counted.
            if (drive.IsReady && drive.AvailableFreeSpace < totalBytes + 10L * 1024 * 1024)
            {
                await Dialogs.Tell(this, "Collect media", $"There isn't enough free space there: the media needs {Bytes(totalBytes)} and the disk has {Bytes(drive.AvailableFreeSpace)} free.");
                return;
            }
        }
        catch { /* no free-space reading (an unusual folder type); copy and let an error say if it's the space */ }

        var failed = new List<string>();
        // Progress<T> made here on the UI thread posts each report back to it, so the copy loop on
        // the pool thread can update the status line.
        var progress = new Progress<string>(t => _status.Text = t);
        try
        {
            await Task.Run(() =>
            {
                Directory.CreateDirectory(folder);
                foreach (var c in copies)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(c.Dest)!);
                    if (!c.Reuse) Shows.CopyWithProgress(c.Source, c.Dest, (d, t) => ((IProgress<string>)progress).Report("Collecting media…  " + Pct(d, t)));
                    // Shows.StampLike runs on reused copies too, so a later collect with the same
                    // source matches them again.
                    Shows.StampLike(c.Source, c.Dest);      // a reused copy too, so a later collect reuses it again
                }
            });
            // Saved only after every copy succeeds. If a copy throws, the show file isn't written
            // and the error is listed under its name.
            doc.Save(dest);
            // The cue list report: after the files, because it lists where each one went.
            SetBusy("Collecting media…  making the cue list report");
            // A failed report is listed on its own and doesn't undo the collected show.
            try { await Task.Run(() => ShowReport.Write(doc, dest, report)); }
            catch (Exception ex) { failed.Add(Path.GetFileName(report) + ": " + ex.Message); }
            finally { SetBusy(null); }
        }
        catch (Exception ex) { failed.Add(Path.GetFileName(dest) + ": " + ex.Message); }

        _status.Text = failed.Count == 0 ? "Media collected" : "Media collected with problems";
        var msg = new System.Text.StringBuilder();
        msg.AppendLine(failed.Count == 0 ? "Collected the show into " + folder : "The show was collected into " + folder + ", but some things went wrong.");
        msg.AppendLine();
        msg.AppendLine($"Show file:  {Path.GetFileName(dest)}");
        if (File.Exists(report)) msg.AppendLine($"Report:  {Path.GetFileName(report)}");
        msg.AppendLine($"Copied:  {toCopy.Count - failed.Count} file{(toCopy.Count - failed.Count == 1 ? "" : "s")} ({Bytes(totalBytes)})");
        int reused = copies.Count - toCopy.Count;
        if (reused > 0) msg.AppendLine($"Already there:  {reused} file{(reused == 1 ? "" : "s")}");
        if (missing.Count > 0)
        {
            msg.AppendLine();
            msg.AppendLine("Not collected (file missing; find it and collect again):");
            // Duplicate entries collapse, and at most 12 are listed.
            foreach (var m in missing.Distinct().Take(12)) msg.AppendLine("   • " + m);
        }
        if (failed.Count > 0)
        {
            msg.AppendLine();
            msg.AppendLine("Couldn't copy:");
            foreach (var f in failed.Take(12)) msg.AppendLine("   • " + f);
        }
        msg.AppendLine();
        msg.Append("You're still working on the original show. Open the collected copy to work from it.");

        if (await Dialogs.Ask(this, "Collect media", msg.ToString(), new Choice("open", "Open the folder"), new Choice("ok", "OK", primary: true, cancel: true)) == "open")
            OpenInFinder(folder);
    }
}
