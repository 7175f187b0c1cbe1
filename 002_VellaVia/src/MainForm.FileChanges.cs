using System.Diagnostics;
using System.Runtime.InteropServices;

namespace VellaVia;

public partial class MainForm : Form, IStageConsole
{
    /// <summary>Protected playback: the engine process started and connected.</summary>
    internal bool ProtectedPlaybackRunning => _protected != null && _protected.Connected;
    /// <summary>Starts the engine process and diverts this window's engines onto it. No-op if it won't start.</summary>
    private void StartProtectedPlayback()
    {
        // The engine is this same executable. ProcessPath can be null, hence the fallback.
        var engineExe = Environment.ProcessPath ?? Application.ExecutablePath;
        _protected = EngineClient.Start(engineExe);
        // Null means no engine: nothing is diverted, and this window's engines play the show
        // themselves.
        if (_protected == null)
        {
            Log.Warn("Protected playback is on, but the playback engine couldn't start: this window plays the show.");
            // Deferred to Shown so the message lands once the window is up.
            Shown += (_, _) => FlashStatus("Protected playback couldn't start its engine: VellaVia is playing the show itself (see the log)");
            return;
        }

        // Both local engines keep their voices but play into silent outputs. The show is heard
        // from the engine process they mirror to.
        var silent = new SilentOutputs();
        _engine.Outputs = silent;
        _hitEngine.Outputs = silent;
        _engine.Mirror = _protected;
        // These names come back on each pending voice: "hits" picks the quick-hit engine in
        // ServiceEngineReattach, anything else the cue engine.
        _engine.MirrorName = "cues";
        _hitEngine.Mirror = _protected;
        _hitEngine.MirrorName = "hits";
        _protected.Problem += text => FlashStatus("Playback engine: " + text);
        _protected.Reconnected += () => FlashStatus("The playback engine restarted and carried on with the sounds that were playing");
        // Starts the 1.5-second hold in ServiceEngineReattach: voices are adopted no sooner than
        // 1.5 s after the window first shows.
        Shown += (_, _) => _shownAtUtc = DateTime.UtcNow;
        Log.Info("Protected playback on: the show plays from the playback engine.");
    }
    /// <summary>Once this window is back on the desktop, adopts the voices the engine kept alive: the show
    /// never stopped, and now it's drawn again.</summary>
    private void ServiceEngineReattach()
    {
        // A null report means nothing to adopt yet. _protected is expected to be set whenever this
        // runs.
        var pending = _protected!.PendingVoices;
        if (pending == null) return;
        // While the window is still being built (or on another virtual desktop), hold the voices
        // until it's actually shown.
        if (!Visible || !Enabled || DateTime.UtcNow - _shownAtUtc < TimeSpan.FromSeconds(1.5)) return;
        // Cleared only once the window can take the voices. The early returns above keep the
        // report for a later pass. An empty report is cleared too, so it isn't looked at again.
        _protected.ClearPending();
        if (pending.Count == 0)
            return;

        var cues = GetRows().Select(r => r.Cue).ToList();
        var hits = GetHitButtons().Select(b => b.Item).Where(i => i != null).ToList();
        int adopted = 0, unknown = 0;
        foreach (var v in pending)
        {
            var isHit = v.Engine == "hits";
            var engine = isHit ? _hitEngine : _engine;
            // Hits are looked for only among the quick-hit buttons, cues only among the rows. The
            // first match on CueId wins.
            var cue = (isHit ? hits.Select(i => (CueItem)i!) : cues).FirstOrDefault(c => c.CueId == v.CueId);
            if (cue == null)
            {
                unknown++;
                continue;
            }
            if (engine.GetVoice(cue) != null)
                continue; // already adopted (a repeat of the same report)
            try
            {
                // Fired with the mirror off, so this local start isn't passed on to the engine
                // process, which is still playing the voice. Only the local, silent copy is
                // started.
                using (engine.WithoutMirror())
                {
                    // Restarted at the elapsed time and pass the engine reported, so the local
                    // voice lines up with what's heard.
                    engine.Fire(cue, v.Elapsed, v.Pass);
                    var voice = engine.GetVoice(cue);
                    if (voice != null)
                    {
                        // The in-between states it was in when the window went away.
                        if (v.Released) voice.ReleaseDevamp();
                        if (v.Paused) voice.Pause(0); // instant: it's holding exactly this point
                        if (v.Panicked) voice.Panic(1);
                    }
                }
                if (cue.DuckOthers) _master.AddDucker(cue);
                // Counted as adopted once Fire returns, even if no voice came back.
                adopted++;
            }
            catch (Exception ex)
            {
                Log.Warn("Protected playback: \"" + cue.DisplayName + "\" couldn't be picked up.", ex);
            }
        }
        Log.Info($"Protected playback: picked up {adopted} sound{(adopted == 1 ? "" : "s")} still playing in the engine" +
                 (unknown > 0 ? $"; {unknown} not in this show" : "") + ".");
        // Nothing is flashed when the report held only repeats.
        if (adopted > 0 || unknown > 0)
            FlashStatus(unknown > 0
                ? $"Picked up {adopted}; {unknown} sound{(unknown == 1 ? " is" : "s are")} still playing that aren't in this show (STOP stops them)"
                : $"Picked up {adopted} sound{(adopted == 1 ? "" : "s")} still playing from before");
        UpdateTransportState();
    }

    /// <summary>The red "file changed" menu entry on both right-click menus, shown only on a changed item.</summary>
    private void BuildFileChangedMenus()
    {
        // Inserted at the top of the menu and hidden until Opening finds a changed item for a
        // designer.
        _mnuCueFileChanged = new ToolStripMenuItem("Keep the changed file (the trim is checked)")
        {
            Visible = false,
            Font = new Font(cmsCue.Font, FontStyle.Bold),
        };
        _mnuCueFileChanged.Click += (_, _) => { var r = MenuRow(); if (r != null) AcceptChangedFile(r.Cue); };
        cmsCue.Items.Insert(0, _mnuCueFileChanged);
        cmsCue.Opening += (_, _) =>
        {
            var row = MenuRow();
            // Decided on every opening, so it follows the row under the menu and the current
            // access level.
            var show = row != null && row.Cue.FileChanged && Access.IsDesigner;
            _mnuCueFileChanged.Visible = show;
            if (show) _mnuCueFileChanged.ToolTipText = row!.Cue.FileChangedNote;
        };

        _mnuHitFileChanged = new ToolStripMenuItem("Keep the changed file (the trim is checked)")
        {
            Visible = false,
            Font = new Font(cmsQuickHit.Font, FontStyle.Bold),
        };
        _mnuHitFileChanged.Click += (_, _) => { var h = MenuHit(); if (h != null) AcceptChangedFile(h.Item); };
        cmsQuickHit.Items.Insert(0, _mnuHitFileChanged);
        cmsQuickHit.Opening += (_, _) =>
        {
            var hit = MenuHit();
            var show = hit != null && hit.Item.FileChanged && Access.IsDesigner;
            _mnuHitFileChanged.Visible = show;
            if (show) _mnuHitFileChanged.ToolTipText = hit!.Item.FileChangedNote;
        };
    }

    /// <summary>The designer accepts a changed file: the item keeps every setting it had and plays the
    /// new file with it.</summary>
    private void AcceptChangedFile(CueItem? item)
    {
        // A null item or one not marked changed is left alone.
        if (!DesignerOnly() || item is not { FileChanged: true }) return;
        item.StampFile();
        Log.Info("Changed file kept: " + item.FilePath);
        // Accepting lives only in memory until the show is saved, hence the dirty mark and the
        // status hint.
        MarkDirty();
        RefreshAllCues();
        FlashStatus($"\"{item.DisplayName}\": the changed file is kept (save the show to remember it)");
    }

    /// <summary>The edit dialog already asks this as its OK is clicked, but the one on screen has to agree
    /// for PLAY and the green marks to go away.</summary>
    private void AcceptChangedFileAfterEdit(CueItem? item)
    {
        // Checks the access level without DesignerOnly() and adds no log or status: the edit
        // dialog already asked.
        if (item is not { FileChanged: true } || !Access.IsDesigner) return;
        item.StampFile();
        MarkDirty();
    }

    /// <summary>On the timer, every few seconds: did an opened show's files change on disk since they were
    /// read? The check touches the disk, so it runs off this thread; a change found says so once, inviting
    /// a review, and the cue carries a note and the FILE CHANGED gate from then on.</summary>
    private void ServiceFileChanges(double nowSec)
    {
        // One check at a time, at least 5 s apart, timed from the start of the last one. With a
        // check started at 12.0 s, the next can start at 17.0 s. A negative stamp means no check
        // yet, so the first call runs at once.
        if (_fileCheckRunning || (_fileCheckAtSec >= 0 && nowSec - _fileCheckAtSec < 5)) return;
        _fileCheckAtSec = nowSec;

        // Only the ones not already caught: a cue marked changed is saying what needs doing about it.
        var toCheck = AllCueItems().Where(c => !c.FileChanged).ToList();
        // Nothing to check: no flag is set and no task starts.
        if (toCheck.Count == 0) return;
        // Set before the task starts. It is cleared by FileChangesFound, or below when the window
        // can't take the result.
        _fileCheckRunning = true;
        Task.Run(() =>
        {
            var differs = new List<CueItem>();
            foreach (var cue in toCheck)
            {
                try { if (cue.FileDiffersOnDisk()) differs.Add(cue); }
                catch (Exception) { } // a missing/locked file: the offline banner already speaks for it
            }
            try
            {
                // FileChangesFound runs on the window's thread, where the cues, caches and engines
                // are handled.
                BeginInvoke(new MethodInvoker(() => FileChangesFound(differs)));
            }
            catch (Exception)
            {
                // BeginInvoke throws once the window's handle is gone. Without this reset no later
                // check would start.
                _fileCheckRunning = false; // window closing
            }
        });
    }
    private void FileChangesFound(List<CueItem> differs)
    {
        _fileCheckRunning = false;
        var found = new List<CueItem>();
        foreach (var cue in differs)
        {
            if (cue.FileChanged) continue; // someone flagged it meanwhile
            // Skipped without flagging it, so the next check sees it again once the take has
            // stopped.
            if (_engine.GetVoice(cue) != null || _hitEngine.GetVoice(cue) != null)
                continue; // a take of it is playing: finish the take, then the next check reloads it
            // The cached peaks and prepared audio belong to the old file. They're dropped before
            // the reload so neither is reused for the new one.
            RowPeaks.Forget(cue.FilePath);
            PreparedSources.Forget(cue);
            // A false return leaves the cue unreported and unflagged.
            if (cue.ReloadChangedFile())
                found.Add(cue);
        }
        if (found.Count == 0) return; // vanished since the check started, or only media info changed
        foreach (var cue in found)
        {
            Log.Warn("Audio file changed outside VellaVia: " + cue.FilePath + ". " + cue.FileChangedNote);
        }
        RefreshAllCues();   // the rows turn green here already
        PrepareAhead();     // the engine decodes the new file, not the one it had prepared
        FlashStatus(found.Count == 1
            ? $"⚠ \"{found[0].DisplayName}\": its file was changed outside VellaVia. Check the trim (hover the cue)"
            : $"⚠ {found.Count} audio files were changed outside VellaVia: check their cues (marked FILE CHANGED)");
    }

    /// <summary>Show opened: does anything point at files that changed on disk since the show was saved?</summary>
    private void ReportChangedFiles(bool quiet)
    {
        var changed = AllCueItems().Where(c => c.FileChanged).ToList();
        if (changed.Count == 0) return;
        foreach (var cue in changed)
            Log.Warn("Audio file changed since the show was saved: " + cue.FilePath + ". " + cue.FileChangedNote);
        // Quiet opens get a status line only; otherwise a warning box lists them.
        if (quiet)
        {
            FlashStatus($"⚠ {changed.Count} audio file{(changed.Count == 1 ? " was" : "s were")} changed since the show was saved");
            return;
        }
        // At most 10 are listed. With 13 changed: 10 lines and "… and 3 more".
        var lines = changed.Take(10).Select(c => $"• {c.DisplayName}  ({Path.GetFileName(c.FilePath)}): " +
            c.FileChangedNote.Replace("The file was changed outside VellaVia", "changed").TrimEnd('.')).ToList();
        if (changed.Count > 10) lines.Add($"… and {changed.Count - 10} more (marked FILE CHANGED).");
        StageMessageBox.Show(this,
            $"{changed.Count} audio file{(changed.Count == 1 ? " was" : "s were")} changed outside VellaVia since this show was saved:\r\n\r\n" +
            string.Join("\r\n", lines) +
            "\r\n\r\nTheir trim points and fades may not fall where they did. They're marked FILE CHANGED: " +
            "check each one (open it in the cue editor), then right-click → Keep the changed file.",
            "Files changed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>Tells the operator, at startup, what state the license is in.</summary>
    private void StartupLicense()
    {
        var info = Licensing.Current;
        // An expired license is told about first and ends here, whatever State says.
        if (info != null && info.IsExpired)
        {
            StageMessageBox.Show(this,
                $"Your {Licensing.EditionName(info.Level)} license ended on {info.Expires!.Value:d}, so VellaVia is running as " +
                "the free edition. Enter a new key in Settings → License to unlock it again.",
                Licensing.EditionName(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return; // there's nothing left to check in
        }
        switch (Licensing.State)
        {
            case ActivationState.NoLicense:
                if (Licensing.Problem != null) // a license was saved, and it's been refused
                    StageMessageBox.Show(this, "The saved license key wasn't accepted: " + Licensing.Problem +
                        "\r\nVellaVia is running as the free edition. Check Settings → License.",
                        Licensing.EditionName(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                break;
            case ActivationState.Unactivated:
                StageMessageBox.Show(this, "Your " + Licensing.EditionName(info!.Level) +
                    " key is saved, but it isn't activated on this computer, so VellaVia is running as the free edition.\r\n\r\n" +
                    Licensing.Problem, Licensing.EditionName(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                break;
            default:
                // Licensed (or in the offline grace window): check in only when the last check-in is
                // missing or older than 20 hours.
                var last = Settings.LicenseLastCheckUtc;
                // Only a Licensed state with a check-in under 20 hours old skips it; the grace
                // window always checks in. Last check-in at 08:00, now 03:59 the next day (19.98
                // h): skipped. At 04:00 (20 h): checks in.
                if (Licensing.State == ActivationState.Activated && last.HasValue &&
                    (DateTime.UtcNow - last.Value).TotalHours < 20)
                    break;
                LicenseCheckIn(); // sends the stored key and heartbeat itself
                break;
        }
    }

    /// <summary>The update check's "this version is past your free updates period": bought facts, not a fault.</summary>
    private string UpdatesExpiredMessage() =>
        Licensing.Problem + " So this version runs as the free edition.\r\n\r\n" +
        "To unlock it, renew your updates (Settings → License → RENEW UPDATES). " +
        "Or install a version released before your free updates ended: your license keeps unlocking those.";

    /// <summary>News from the check-in: once, and out of the way of a show that's running.</summary>
    private void TellLicense(string message)
    {
        Log.Info("License: " + message);
        // While anything plays or the console is locked, the news goes to the status line instead
        // of a modal box.
        if (AnythingRunning() || _consoleLocked)
            FlashStatus("License: " + message);
        else
            StageMessageBox.Show(this, message, "License", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private bool RemoteBlockedByLock => _consoleLocked && Settings.LockBlocksRemote;

    private void LockConsole()
    {
        // Locking twice only re-raises the screen; PIN and lock state stay as they are.
        if (_consoleLocked)
        {
            ShowLockScreen(); // raise a screen that went missing behind another window
            return;
        }
        // The lock isn't engaged without a PIN to undo it. Backing out of either step leaves the
        // console unlocked.
        if (!ConsoleLock.HasPin(Settings))
        {
            if (StageDialog.Ask(this, "Lock VellaVia", "Set a lock PIN first",
                    "Locking needs a 6-digit PIN to unlock again. Set one now? (It can be changed later in Settings → Access.)",
                    DialogTone.Info, new[]
                    {
                        new DialogChoice("set", "Set PIN and lock", ChoiceStyle.Go) { IsDefault = true },
                        new DialogChoice("cancel", "Cancel", ChoiceStyle.Cancel) { IsCancel = true },
                    }).Key != "set")
                return;
            var pin = AskNewLockPin(this);
            if (pin == null) return;
            // Only the hash is stored, and it's saved before the lock engages.
            Settings.LockPinHash = Access.MakeHash(pin);
            Settings.Save();
            RecoveryCode.EnsureIssued(this, Settings);
        }
        cmsCue.Close();
        cmsPlaylist.Close();
        ConsoleLock.Engage();
        ShowLockScreen();
    }

    /// <summary>Asks twice and returns the 6-digit PIN, or null if the operator backed out.</summary>
    internal static string? AskNewLockPin(IWin32Window owner)
    {
        using var form = new PasswordForm("Lock PIN", "Choose a 6-digit PIN for unlocking VellaVia.", confirm: true);
        // The same dialog comes back with the problem until a valid PIN or a cancel.
        while (true)
        {
            if (form.ShowDialog(owner) != DialogResult.OK)
                return null;
            if (ConsoleLock.IsValidPin(form.Password))
                return form.Password;
            form.ShowProblem("The PIN must be exactly 6 digits (0–9).");
        }
    }

    /// <summary>Raises the lock screen over the current console window, rebuilding it when the console was
    /// switched (the playlist presents in place of the main window).</summary>
    private void ShowLockScreen()
    {
        _consoleLocked = true;
        var host = ConsoleWindow();
        // The console window changed since the screen was built. The old screen is unhooked before
        // disposal so it can't raise Unlocked again, then a new one is built over the current
        // host.
        if (_lockScreen != null && !ReferenceEquals(_lockHost, host))
        {
            _lockScreen.Unlocked -= ConsoleUnlocked;
            if (_lockScreen.IsShowing) _lockScreen.Hide();
            _lockScreen.Dispose();
            _lockScreen = null;
        }
        if (_lockScreen == null)
        {
            _lockScreen = new LockScreen(host);
            _lockHost = host;
            _lockScreen.Unlocked += ConsoleUnlocked;
        }
        if (_nameBar != null) _nameBar.ConsoleLocked = true;
        // Restored so the lock screen shows over a console that's on screen.
        if (host.WindowState == FormWindowState.Minimized)
            host.WindowState = FormWindowState.Normal;
        _lockScreen.Show(DisplayShowName());
        PublishStatus(force: true); // remote consoles see the locked state straight away
    }

    private void ConsoleUnlocked(object? sender, EventArgs e)
    {
        _consoleLocked = false;
        if (_nameBar != null) _nameBar.ConsoleLocked = false;
        FlashStatus("Unlocked");
        PublishStatus(force: true);
        // Taken and cleared before it runs, so a recovery is offered at most once, even if it
        // throws.
        var recovery = _recoveryAfterUnlock;
        _recoveryAfterUnlock = null;
        if (recovery != null)
        {
            try { OfferRecovery(recovery); }
            catch (Exception ex) { Log.Error("Crash recovery failed.", ex); }
        }
    }

    // --- Quick hits: right-click menu on the pad grid ---

    private void BuildHitGridMenu()
    {
        cmsHitGrid.Items.Add("Add quick hit(s)…", null, (_, _) => AddHitsDialog());
        mnuHitPaste = new ToolStripMenuItem("Paste audio files", null, (_, _) => PasteHits());
        cmsHitGrid.Items.Add(mnuHitPaste);
        mnuHitFromCues = new ToolStripMenuItem("Add the selected cue(s) as quick hits", null,
            (_, _) => AddHitsFromCues(_selection.ToList()));
        cmsHitGrid.Items.Add(mnuHitFromCues);
        cmsHitGrid.Items.Add(new ToolStripSeparator());
        cmsHitGrid.Items.Add("New page", null, (_, _) => pageTabs_AddClicked(pageTabs, EventArgs.Empty));
        mnuHitArrange = new ToolStripMenuItem("Arrange buttons", null, (_, _) => btnArrangeHits.PerformClick());
        cmsHitGrid.Items.Add(mnuHitArrange);
        cmsHitGrid.Opening += (_, e) =>
        {
            // Non-designers get no menu at all, not a greyed one.
            if (!Access.IsDesigner) { e.Cancel = true; return; }
            var canPaste = false;
            // Reading the clipboard can throw, for example when another program holds it. Paste
            // then stays disabled.
            try
            {
                var data = Clipboard.GetDataObject();
                canPaste = data != null && data.GetDataPresent(DataFormats.FileDrop) && GetAudioFiles(data).Count > 0;
            }
            catch { }
            mnuHitPaste.Enabled = canPaste;
            // Enabled when at least one selected cue is neither empty nor YouTube.
            mnuHitFromCues.Enabled = _selection.Any(r => !r.Cue.IsEmpty && !r.Cue.IsYouTube);
            mnuHitArrange.Checked = hitGrid.ArrangeMode;
        };
        hitGrid.ContextMenuStrip = cmsHitGrid;
        hitGrid.MouseDoubleClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left && Access.IsDesigner)
                AddHitsDialog();
        };
        hitGrid.EmptyText = "Drop sound effects here, or double-click to add them\r\nClick a button to play it once";
    }

    private void AddHitsDialog()
    {
        if (!DesignerOnly()) return;
        dlgAddAudio.Multiselect = true;
        if (dlgAddAudio.ShowDialog(this) == DialogResult.OK)
            AddHits(dlgAddAudio.FileNames);
    }

    private void PasteHits()
    {
        if (!DesignerOnly()) return;
        try
        {
            var data = Clipboard.GetDataObject();
            if (data == null || !data.GetDataPresent(DataFormats.FileDrop)) return;
            var files = GetAudioFiles(data);
            if (files.Count > 0) AddHits(files);
        }
        catch (ExternalException) { }
    }

    internal void GenerateReportFromTools(Form owner)
    {
        GenerateReport(owner, quick: false);
    }

    internal void MakeCallSheetFromTools(Form owner)
    {
        MakeCallSheet(owner);
    }

    /// <summary>Makes the cue list report as a PDF: quick writes it next to the show (or to a temp folder)
    /// and opens it; otherwise it asks where to save it.</summary>
    private async void GenerateReport(IWin32Window owner, bool quick)
    {
        // One report at a time: a second request while one is writing is dropped.
        if (_reportBusy) return;
        if (GetRows().Count == 0 && GetHitButtons().Count == 0)
        {
            StageMessageBox.Show(owner, "There's nothing to report yet: the cue list and quick hits are empty.",
                "Cue list report", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var showName = DisplayShowName();
        string file;
        if (quick)
        {
            var folder = _currentFile != null
                ? Path.GetDirectoryName(_currentFile)
                : Path.Combine(Path.GetTempPath(), "VellaVia reports");
            // Quick reports go beside the saved show, or into a "VellaVia reports" folder under
            // temp for an unsaved one.
            file = Path.Combine(folder!, ShowReport.FileNameFor(showName));
        }
        else
        {
            using var dialog = new SaveFileDialog
            {
                Title = "Save the cue list report",
                Filter = "PDF (*.pdf)|*.pdf",
                FileName = ShowReport.FileNameFor(showName),
                InitialDirectory = _currentFile != null ? Path.GetDirectoryName(_currentFile)! : ShowsFolder(),
                OverwritePrompt = true,
            };
            if (dialog.ShowDialog(owner) != DialogResult.OK)
                return;
            file = dialog.FileName;
        }
        // An unsaved show still needs a path for the report. It gets one beside the report file,
        // named from SafeFileName(showName, "Show") plus .vellavia.
        var showPath = _currentFile ?? Path.Combine(Path.GetDirectoryName(file)!, SafeFileName(showName, "Show") + ".vellavia");
        // Built here on the window's thread; only the writing moves off it.
        var doc = BuildDocument(showPath);
        var problem = await WriteReportAsync(doc, showPath, file);
        // The window may have closed during the write; nothing more is shown then.
        if (IsDisposed) return;
        if (problem != null)
        {
            StageMessageBox.Show(owner, "The report couldn't be made:\r\n" + problem,
                "Cue list report", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (quick)
        {
            FlashStatus("Cue list report opened: print it from the PDF viewer");
            OpenFile(file);
            return;
        }
        OfferToOpen(owner, "Cue list report", "The cue list report is ready.", file);
    }

    /// <summary>Writes the report off this thread, with the busy bar showing progress. Returns the problem, or null.</summary>
    private async Task<string?> WriteReportAsync(PlaylistDocument doc, string showPath, string file)
    {
        _reportBusy = true;
        SetBusy("Making the cue list report…");
        if (_busyBar != null) _busyBar.Progress = 0;
        // A Progress<T> made here posts each report back to this thread, so the busy bar is only
        // touched from the UI.
        IProgress<double> reporter = new Progress<double>(f =>
        {
            if (_busyBar != null) _busyBar.Progress = f;
        });
        try
        {
            await Task.Run(() => ShowReport.Write(doc, showPath, file, f => reporter.Report(f)));
            Log.Info("Cue list report made: " + file);
            return null;
        }
        catch (Exception ex)
        {
            Log.Warn("Cue list report: couldn't make " + file, ex);
            return ex.Message;
        }
        finally
        {
            // Cleared on success and failure alike, or no further report could start.
            _reportBusy = false;
            if (!IsDisposed)
            {
                if (_busyBar != null) _busyBar.Progress = -1;
                SetBusy(null);
            }
        }
    }

    private void OfferToOpen(IWin32Window owner, string title, string heading, string file)
    {
        FlashStatus(heading);
        var answer = StageDialog.Ask(owner, title, heading, file, DialogTone.Info, new[]
        {
            new DialogChoice("open", "Open it", ChoiceStyle.Primary) { IsDefault = true },
            new DialogChoice("folder", "Show in folder", ChoiceStyle.Normal),
            new DialogChoice("close", "Close", ChoiceStyle.Cancel) { IsCancel = true },
        });
        if (answer.Key == "open")
            OpenFile(file);
        else if (answer.Key == "folder")
            ShowInFolder(file);
    }

    private static void OpenFile(string file)
    {
        try
        {
            // UseShellExecute is false by default on .NET, and a document path won't start without
            // it. With it, the PDF opens in its associated viewer.
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warn("Couldn't open " + file, ex);
        }
    }

    private static void ShowInFolder(string file)
    {
        try
        {
            // The path is quoted after /select, so paths with spaces still highlight the file in
            // its folder.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + file + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warn("Couldn't show " + file, ex);
        }
    }
}
