using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace VellaVia;

/// <summary>
/// The Script View <-> main console seam: the actions Script View's cue buttons fire
/// and the live state it mirrors, all in the console's own playback engine. Kept
/// separate so Script View never reaches into this form's internals.
/// </summary>
public partial class MainForm : Form, IStageConsole
{
    /// <summary>Writes the call sheet for this show: every script page with its cue buttons, and every cue's
    /// details under it. The pages come from Script View, which renders each page and measures where its
    /// buttons are; the file dialog runs here, with the console as the owner.</summary>
    private void MakeCallSheet(IWin32Window? owner)
    {
        if (!Features.Ultimate)
        {
            EditionUi.ShowLocked(this, "Call sheet", Edition.Ultimate);
            return;
        }
        if (_reportBusy)
            return;
        if (string.IsNullOrWhiteSpace(_scriptFile) || !File.Exists(_scriptFile))
        {
            StageMessageBox.Show(owner,
                "The call sheet is made from the script in Script View (F12), with the cue buttons placed on it. "
                + "This show has no script loaded" + (string.IsNullOrWhiteSpace(_scriptFile) ? "" : " (its script file is missing)") + ".",
                "Call sheet", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Script View (with the script and each page's button positions) feeds the report.
        ScriptViewForm? view = _scriptView;
        if (view == null || view.IsDisposed)
        {
            try
            {
                view = new ScriptViewForm(this);
                var wa = Screen.FromControl(this).WorkingArea;
                view.Bounds = wa;
                view.WindowState = FormWindowState.Maximized; // loaded in the background
                view.FormClosed += ScriptView_Closed;
                view.Exited += ScriptView_Exited;
                _scriptView = view;
                view.LoadInBackground();
                Log.Info("Script View loaded in the background for the call sheet.");
            }
            catch (Exception ex)
            {
                Log.Warn("Script View couldn't load for the call sheet.", ex);
                StageMessageBox.Show(owner, "Script View couldn't load the script: " + ex.Message, "Call sheet",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        // The show this call sheet is for: the one on screen now, which may differ from what's saved.
        string showName = DisplayShowName();
        using var sfd = new SaveFileDialog
        {
            Title = "Save the call sheet",
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = CallSheet.FileNameFor(showName),
            InitialDirectory = _currentFile != null ? (Path.GetDirectoryName(_currentFile) ?? "") : ShowsFolder(),
            OverwritePrompt = true
        };
        if (sfd.ShowDialog(owner) != DialogResult.OK)
            return;
        string file = sfd.FileName;
        _reportBusy = true;
        SetBusy("Making the call sheet…  reading the script");
        if (_busyBar != null) _busyBar.Progress = 0;
        // A fresh token marks this run. The watchdog below acts only while _callSheetToken still
        // holds it, so a later sheet replaces this one's watch.
        var token = new object();
        _callSheetToken = token;
        WatchCallSheet(view, token, owner);
        // Both callbacks are marshalled with BeginInvoke, so the busy bar and the finish run on
        // the console's UI thread.
        view.RequestCallSheet(
            (done, total) => BeginInvoke(() =>
            {
                // For example, done 2 of total 5 gives 0.4 and "script page 3 of 5". Math.Min
                // keeps the caption at "5 of 5" once done reaches total. A total of 0 sets the bar
                // to -1.
                if (_busyBar != null) _busyBar.Progress = total > 0 ? done / (double)total : -1;
                SetBusy(total > 0 ? $"Making the call sheet…  script page {Math.Min(done + 1, total)} of {total}" : "Making the call sheet…  reading the script");
            }),
            (JsonElement parts) => BeginInvoke(() => FinishCallSheet(showName, file, parts)));
    }

    /// <summary>The call sheet waits on Script View rendering pages - which can't be left waiting in silence
    /// if Script View got stuck. After a generous wait the sheet gives up cleanly and the buttons stay usable.</summary>
    private async void WatchCallSheet(ScriptViewForm view, object token, IWin32Window? owner)
    {
        await System.Threading.Tasks.Task.Delay(TimeSpan.FromMinutes(3));
        // The form may have been disposed during the three-minute wait, so this is checked after
        // the await.
        if (IsDisposed || _callSheetToken != token)
            return;                                     // the sheet finished, or a later one replaced it
        // The token is cleared first, so this run counts as ended before Script View is told to
        // cancel.
        _callSheetToken = null;
        if (!view.IsDisposed)
            view.CancelCallSheet();
        // Clearing _reportBusy lets the next call sheet start; MakeCallSheet returns early while
        // it is set.
        _reportBusy = false;
        if (_busyBar != null) _busyBar.Progress = -1;
        SetBusy(null);
        // ConsoleWindow is used rather than the original owner: Script View if it is showing,
        // otherwise the console.
        StageMessageBox.Show(ConsoleWindow(),
            "Script View didn't finish reading the script for the call sheet. Open Script View (F12) to "
            + "check the script is showing, then try again.",
            "Call sheet", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    void IStageConsole.MakeCallSheet(IWin32Window? owner) => MakeCallSheet(owner);

    /// <summary>
    /// The cues to act on from the cue list's own shortcuts: the selected rows still in the list,
    /// in list order.
    /// </summary>
    private List<CueRow> ShortcutRows()
    {
        var rows = GetRows();
        // Rows that were disposed or left the list are dropped, and the rest follow list order,
        // not the order they were selected in.
        return _selection.Where(r => !r.IsDisposed && rows.Contains(r)).OrderBy(r => rows.IndexOf(r)).ToList();
    }

    /// <summary>
    /// Duplicates the selected cues (groups left out): each copy lands at the end of the list.
    /// Several selected → each one, also at the end, in order.
    /// </summary>
    private void DuplicateSelectedCues()
    {
        if (!DesignerOnly())
            return;
        // Groups are skipped; only plain cues get duplicated.
        var rows = ShortcutRows().Where(r => !r.Cue.IsContainer).ToList();
        foreach (var r in rows)
            DuplicateRow(r);
        // Only a multi-cue duplicate gets a count here.
        if (rows.Count > 1)
            FlashStatus($"{rows.Count} cues duplicated at the end of the list");
    }

    /// <summary>Opens the editor for the first selected cue.</summary>
    private void EditSelectedCue()
    {
        var row = ShortcutRows().FirstOrDefault();
        if (row != null)
            OpenRowEditor(row);
    }

    /// <summary>Rehearses the first selected cue.</summary>
    private void RehearseSelectedCue()
    {
        var row = ShortcutRows().FirstOrDefault();
        if (row != null)
            OpenRehearsal(row.Cue);
    }

    /// <summary>Puts the selected cues (groups left out) back to the defaults - the app's own, or a saved
    /// default profile picked first. The file, trim, notes and name stay as they are.</summary>
    private void ApplyDefaultsToSelected()
    {
        if (!DesignerOnly())
            return;
        var rows = ShortcutRows().Where(r => !r.Cue.IsContainer).ToList();
        if (rows.Count == 0)
            return;
        // Which defaults to put back to: the app defaults, or one of the saved default profiles.
        AppSettings? overrides = null;
        var app = Settings;
        if (app.DefaultsProfiles != null && app.DefaultsProfiles.Count > 0)
        {
            using var form = new ImportProfileForm(app.DefaultsProfiles, rows.Count, _lastImportProfile);
            if (form.ShowDialog(this) != DialogResult.OK)
                return;
            // An empty string is remembered when the form closes with OK but no profile chosen.
            _lastImportProfile = form.Chosen?.Name ?? "";
            // With OK and no profile chosen, overrides stays null and the app defaults apply. This
            // path asks no further yes/no question.
            if (form.Chosen is not null)
                overrides = form.Chosen.Over(app);
        }
        else if (StageDialog.Ask(this, "Defaults",
                rows.Count == 1 ? $"Set cue {rows[0].Number} to the defaults?" : $"Set these {rows.Count} cues to the defaults?",
                "Play mode, fades, volume, start options, ducking, post-wait, GO lock and the MIDI / DMX triggers go back "
                + "to Settings → Defaults. The file, trim, notes and name stay. (Ctrl+Z undoes this.)",
                DialogTone.Question,
            [
                new DialogChoice("yes", "Set to defaults", ChoiceStyle.Primary) { IsDefault = true },
                new DialogChoice("cancel", "Cancel", ChoiceStyle.Cancel) { IsCancel = true },
            ]).Key != "yes")
        {
            return;
        }
        // d is the chosen profile laid over the app settings, or the app settings alone.
        var d = overrides ?? app;
        foreach (var r in rows)
        {
            // A MIDI or DMX trigger that was on is switched off when the defaults turn new
            // triggers on; otherwise the flag stays as it was. This runs before ApplyDefaults.
            r.Cue.Triggers.MidiEnabled = r.Cue.Triggers.MidiEnabled && !d.NewMidiOn;
            r.Cue.Triggers.DmxEnabled = r.Cue.Triggers.DmxEnabled && !d.NewDmxOn;
            ApplyDefaults(r.Cue, false, overrides);
            r.RefreshFromCue();
        }
        MarkDirty();
        // The transport is refreshed because the defaults include the GO lock and start options.
        UpdateTransportState();
        FlashStatus(rows.Count == 1 ? $"Cue {rows[0].Number} set to the defaults" : $"{rows.Count} cues set to the defaults");
    }

    private void OpenScriptView()
    {
        if (!Features.Ultimate)
        {
            EditionUi.ShowLocked(this, "Script View", Edition.Ultimate);
            return;
        }
        // A locked console opens nothing; the lock screen comes up instead.
        if (_consoleLocked)
        {
            ShowLockScreen();
            return;
        }
        // An existing view is reused. If it is hidden it is shown again as it was; if it is
        // showing it is only brought forward.
        if (_scriptView != null && !_scriptView.IsDisposed)
        {
            if (!_scriptView.Visible)
            {
                /* it was kept loaded - come back to it as it was */
                CloseAllEditors();
                _scriptView.ShowAgain();
                Hide();
                Log.Info("Script View opened (kept loaded).");
            }
            else
            {
                _scriptView.Activate();
            }
            return;
        }
        CloseAllEditors();
        _scriptView = new ScriptViewForm(this);
        // Bounds are set to the working area before maximizing, so the view maximizes on the
        // monitor this window is on.
        var wa = Screen.FromControl(this).WorkingArea;
        _scriptView.Bounds = wa;                      // exactly the monitor this window is on
        _scriptView.WindowState = FormWindowState.Maximized;
        _scriptView.FormClosed += ScriptView_Closed;
        _scriptView.Exited += ScriptView_Exited;      // back to the console - keep it loaded
        _scriptView.Show();
        Hide();                                       // the console comes back when the view closes
        Log.Info("Script View opened.");
    }

    /// <summary>Script View was left but stays loaded - bring the console back.</summary>
    private void ScriptView_Exited(object? sender, EventArgs e)
    {
        // forget the script page that was showing
        ((IStageConsole)this).ScriptPageShown(0, "", 0);
        Show();
        // Refresh repaints at once instead of waiting for the next paint.
        Refresh();
        Activate();
        FocusAfterScriptView();
        Log.Info("Script View closed (kept loaded).");
    }

    /// <summary>
    /// After leaving Script View the console is shown again; give it the keyboard focus back,
    /// at once and once more shortly after, so the console's keys reach it.
    /// </summary>
    private void FocusAfterScriptView()
    {
        // The first attempt is queued to run after the current message. The timer tries again 200
        // ms later.
        BeginInvoke(new Action(() => { if (Visible && !ContainsFocus) Focus(); }));
        // The timer is declared before it is assigned so the Tick lambda can stop and dispose it.
        // It fires only once.
        Timer? again = null;
        again = new Timer { Interval = 200 };
        again.Tick += (_, __) =>
        {
            again.Stop();
            again.Dispose();
            // No focus is taken if the console is hidden again or already holds focus.
            if (!Visible || ContainsFocus)
                return;
            Focus();
        };
        again.Start();
    }

    /// <summary>The app is closing: tear Script View down for good (it stays open only for switching).</summary>
    private void CloseScriptViewForGood()
    {
        var view = _scriptView;
        if (view == null || view.IsDisposed)
            return;
        // The handlers come off before closing, so the close does not run ScriptView_Closed and
        // show the console during app shutdown.
        view.FormClosed -= ScriptView_Closed;      /* we're closing it ourselves below */
        view.Exited -= ScriptView_Exited;
        _scriptView = null;
        view.CloseForGood();
        view.Dispose();
    }

    /// <summary>Runs when Script View is closed by any route — back to the console.</summary>
    private void ScriptView_Closed(object? sender, FormClosedEventArgs e)
    {
        // The field is cleared so the next OpenScriptView builds a new view.
        _scriptView = null;
        // forget the script page that was showing
        ((IStageConsole)this).ScriptPageShown(0, "", 0);
        Show();
        Activate();
        FocusAfterScriptView();
        Log.Info("Script View closed.");
    }

    /// <summary>
    /// The window owning dialogs and focus for actions fired from Script View's cue boxes:
    /// Script View while it's open, otherwise the console.
    /// </summary>
    private Form ConsoleWindow()
    {
        // A view kept loaded but hidden does not own dialogs; the console does.
        return _scriptView != null && !_scriptView.IsDisposed && _scriptView.Visible
            ? (Form)_scriptView
            : this;
    }

    // ---------- The Script View seam (IStageConsole) ----------

    string IStageConsole.ShowName => DisplayShowName();

    List<ConsoleCue> IStageConsole.GetCues()
    {
        var list = new List<ConsoleCue>();
        // The next cue is the first enabled row from the playhead, matched below by reference.
        var next = FirstEnabledFrom(_playheadRow);
        foreach (var r in GetRows())
        {
            var c = r.Cue;
            bool isGroup = c.IsContainer;
            list.Add(new ConsoleCue
            {
                Id = c.CueId,
                Number = r.Number,
                Name = c.DisplayName,
                Notes = c.Notes ?? "",
                TimeText = r.TimeTextNow,
                Flags = ConsoleFlags(c),
                IsContainer = isGroup,
                Nested = c.Nested,
                Disabled = IsSkipped(r),
                Missing = c.IsMissing,
                Playing = !isGroup && r.PlayingNow && !r.PausedNow,
                Paused = !isGroup && r.PausedNow,
                Progress = r.ProgressNow,
                IsNext = ReferenceEquals(r, next),
                // the colour of the cue page it's on, when cue pages are shown
                PageColor = CuePagesShown && c.CuePage >= 0 && c.CuePage < _cuePages.Count && _cuePages[c.CuePage].Color != 0
                    ? Color.FromArgb(_cuePages[c.CuePage].Color) : Color.Empty
            });
        }
        return list;
    }

    /// <summary>
    /// The little badges under a cue's name on a Script View button: missing / disabled, mode, wait,
    /// stop others, start-next, timecode and the like.
    /// </summary>
    private static List<string> ConsoleFlags(CueItem c)
    {
        var flags = new List<string>();
        if (c.IsMissing)
            flags.Add("MISSING");
        if (c.Disabled)
            flags.Add("DISABLED");
        // Groups show only MISSING, DISABLED and TC RUN; the mode and trigger badges are for plain
        // cues.
        if (c.IsContainer)
        {
            if (c.TcOutOn) flags.Add("TC RUN");
            return flags;
        }
        switch (c.Mode)
        {
            case CueMode.AutoFollow: flags.Add("NEXT ▸"); break;
            // The loop count shows at least 2. A LoopCount of 0 or 1 reads "LOOP ×2".
            case CueMode.PlayLoop: flags.Add($"LOOP ×{Math.Max(2, c.LoopCount)}"); break;
            case CueMode.LoopThenNext: flags.Add($"LOOP ×{Math.Max(2, c.LoopCount)} ▸"); break;
            case CueMode.LoopForever: flags.Add("LOOP ∞"); break;
            case CueMode.Devamp: flags.Add("DEVAMP"); break;
        }
        if (c.WaitFlag != null) flags.Add(c.WaitFlag);
        if (c.StopAllOthers) flags.Add("STOP ALL");
        if (c.StartNext) flags.Add(c.StartNextFlag);
        if (c.Triggers.TimecodeEnabled) flags.Add("TC " + c.Triggers.Timecode);
        if (c.TcOutOn) flags.Add("TC OUT");
        if (c.IsYouTube) flags.Add("YOUTUBE");
        return flags;
    }

    /// <summary>
    /// This is a copy, so Script View cannot change the console's list of hit pages.
    /// </summary>
    List<string> IStageConsole.GetHitPages() => [.. _hitPages];

    List<ConsoleHit> IStageConsole.GetHits()
    {
        var list = new List<ConsoleHit>();
        foreach (var h in hitGrid.Hits)
        {
            var c = h.Item;
            list.Add(new ConsoleHit
            {
                Id = c.CueId,
                Name = c.DisplayName,
                Page = c.HitPage,
                X = Math.Max(0, c.GridX), Y = Math.Max(0, c.GridY),
                W = Math.Max(1, c.GridW), H = Math.Max(1, c.GridH),
                Back = c.HitBackColor == 0 ? HitButton.DefaultBack : Color.FromArgb(c.HitBackColor),
                Fore = c.HitTextColor == 0 ? HitButton.DefaultText : Color.FromArgb(c.HitTextColor),
                Playing = h.IsPlaying,
                Progress = h.ProgressNow,
                Disabled = c.Disabled || c.IsMissing // a disabled / missing cue's hit shows dimmed
            });
        }
        return list;
    }

    void IStageConsole.Go() => PlayPressed();

    /// <summary>The GO button's caption as the console shows it - RESUME while paused or held.</summary>
    string IStageConsole.GoCaption => _engine.IsPaused || TimecodeRunHeld ? "▶  RESUME" : btnPlay.Text;

    Color IStageConsole.GoBackColor => btnPlay.BackColor;

    void IStageConsole.TogglePause() => TogglePause();

    bool IStageConsole.IsPaused => _engine.IsPaused || TimecodeRunHeld;

    /// <summary>The key shown on one of Script View's transport buttons.</summary>
    string IStageConsole.KeyHint(string button)
    {
        switch (button)
        {
            case "go":
                return _keyHints.TryGetValue(btnPlay, out var goKey) ? goKey : "";
            case "pause":
                return _keyHints.TryGetValue(btnPause, out var pauseKey) ? pauseKey : "";
            case "stop":
                return Settings.DisableEscStop ? "" : "Esc";
            case "panic":
                return "Shift+Esc";
            case "dim":
                return "D";
            default:
                return "";
        }
    }

    void IStageConsole.StopAll() => StopEverything();

    void IStageConsole.Panic() => PanicEverything();

    void IStageConsole.StopHits() => StopAllHits();

    void IStageConsole.ToggleDim() => ToggleDim();

    bool IStageConsole.IsDimmed => _master.DimActive;

    void IStageConsole.ToggleMute() => SetMuted(!_master.Muted);

    bool IStageConsole.IsMuted => _master.Muted;

    int IStageConsole.MasterDb
    {
        get => trkMaster.Value;
        // The value is clamped because TrackBar.Value throws when set outside Minimum..Maximum.
        // For example, a value above Maximum becomes Maximum.
        set => trkMaster.Value = Math.Max(trkMaster.Minimum, Math.Min(trkMaster.Maximum, value));
    }

    int IStageConsole.MasterMinDb => trkMaster.Minimum;

    int IStageConsole.MasterMaxDb => trkMaster.Maximum;

    int IStageConsole.TransitionTenths
    {
        get => trkTransition.Value;
        set => trkTransition.Value = Math.Max(trkTransition.Minimum, Math.Min(trkTransition.Maximum, value));
    }

    void IStageConsole.GetPeaks(ref float peakLeft, ref float peakRight)
    {
        peakLeft = _lastPeakL;
        peakRight = _lastPeakR;
    }

    string IStageConsole.ShowTimerText => PlaybackStatus.FormatHms(_showTimer.Elapsed.TotalSeconds);

    /// <summary>The console's own caption for its show timer - it mirrors the console rather than being
    /// worked out again.</summary>
    string IStageConsole.ShowTimerCaption => lblShowTimerCaption.Text;

    bool IStageConsole.ShowTimerRunning => _showTimer.IsRunning;

    /// <summary>
    /// Passing true while the timer runs pauses it, so this acts as a toggle.
    /// </summary>
    void IStageConsole.ShowTimerToggle() => PauseShowTimer(_showTimer.IsRunning);

    void IStageConsole.ShowTimerLap() => LapShowTimer();

    void IStageConsole.ShowTimerEnd() => EndShowTimerPart();

    void IStageConsole.ShowTimerReset() => AskResetShowTimer();

    /// <summary>The cue list's row for a cue id, or null.</summary>
    private CueRow? RowById(string? id)
        => string.IsNullOrEmpty(id) ? null : GetRows().FirstOrDefault(r => r.Cue.CueId == id);

    void IStageConsole.GoCue(string id)
    {
        if (_consoleLocked)               // the console is locked - nothing fires
            return;
        if (RowById(id) is { } row)
        {
            // A disabled cue neither fires nor moves the playhead.
            if (row.Cue.Disabled)
            {
                FlashStatus($"Cue {row.Number} is disabled");
                return;
            }
            // The playhead moves to the cue before it fires.
            SetPlayhead(row);
            FireRow(row, true);
        }
    }

    void IStageConsole.SetNextCue(string id) { if (!_consoleLocked) SetNextOnce(RowById(id)); }

    void IStageConsole.StopCue(string id)
    {
        if (RowById(id) is { } row)
        {
            CancelFollowsFrom(row);
            _engine.StopCue(row.Cue);
            UpdateTransportState();
        }
    }

    void IStageConsole.FireHit(string id)
    {
        if (_consoleLocked || string.IsNullOrEmpty(id))
            return;
        // An id with no hit does nothing.
        var hit = hitGrid.Hits.FirstOrDefault(h => h.Item.CueId == id);
        if (hit != null)
            FireHit(hit, false);
    }

    /// <summary>
    /// Stage keyboard work over Script View: lock, GO, pause, Esc, Shift+Esc, D and F12 act as on the
    /// console, and any other key goes through the cues' own key triggers.
    /// </summary>
    bool IStageConsole.HandleKey(Keys keyData, bool numpadEnter)
    {
        // While locked, every key is reported handled, so none reach Script View or the cue
        // triggers.
        if (_consoleLocked)
        {
            /* Script View has no lock screen of its own - Scroll Lock raises the console's,
               and nothing else gets through */
            if (keyData == Keys.Scroll)
                ShowLockScreen();
            return true;
        }
        if (keyData == Keys.Scroll)
        {
            LockConsole();
            return true;
        }
        // The GO key is checked before the pause key, so GO wins if both are set to the same key.
        if (IsGoKeyCode(keyData, numpadEnter))
        {
            PlayPressed();
            return true;
        }
        // KeyCode.None means no pause key is set.
        if (Settings.PauseKey != KeyCode.None && keyData == KeyCodes.ToKeys(Settings.PauseKey))
        {
            TogglePause();
            return true;
        }
        // Esc is always consumed, even with Esc stop turned off, so it never reaches the cue key
        // triggers.
        if (keyData == Keys.Escape)
        {
            if (!Settings.DisableEscStop)
                StopEverything();
            return true;
        }
        // keyData carries modifiers, so Shift+Esc does not match the plain Escape test above.
        if (keyData == (Keys.Shift | Keys.Escape))
        {
            PanicEverything();
            return true;
        }
        // Only a plain D dims; D with a modifier goes on to the cue triggers.
        if (keyData == Keys.D)
        {
            ToggleDim();
            return true;
        }
        if (keyData == Keys.F12)
        {
            /* keyboard parity - the same press takes Script View away */
            var view = _scriptView;
            if (view != null && !view.IsDisposed)
                view.BeginInvoke(new MethodInvoker(view.Close));
            return true;
        }
        if (keyData != Keys.None)
        {
            var pressed = keyData;
            // A key that fires no cue returns false, leaving it to Script View.
            if (DispatchTriggers(c => TriggerRules.Key(c, KeyCodes.ToKeyCode(pressed))))
                return true;                /* a cue's own key trigger fires it */
        }
        return false;
    }

    void IStageConsole.LockConsole() => LockConsole();

    bool IStageConsole.IsLocked => _consoleLocked;

    /// <summary>The loaded script - empty if none.</summary>
    string IStageConsole.ScriptFile => _scriptFile;

    /// <summary>Changing (or taking away) the script is a setup job - only the Designer turns it.</summary>
    bool IStageConsole.CanChangeScript => Access.IsDesigner && !_consoleLocked;

    private void SetScript(string? fileName)
    {
        _scriptFile = fileName ?? "";
        // Hidden pages are cleared for a new script. RelinkScript keeps them.
        _scriptHiddenPages.Clear();                   // the new script has its own pages
        MarkDirty();
        _scriptView?.ScriptChanged();                 // tells Script View - it reloads what it shows
        FlashStatus(_scriptFile.Length == 0 ? "Script removed" : "Script: " + Path.GetFileName(_scriptFile) + "  (save the show to keep it)");
    }

    void IStageConsole.ChooseScriptFile(IWin32Window? owner)
    {
        if (!((IStageConsole)this).CanChangeScript)
            return;
        using var dlg = new OpenFileDialog
        {
            Title = "Load the script",
            Filter = "Scripts (PDF, pictures, text)|*.pdf;*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.txt"
                   + "|PDF|*.pdf|All files|*.*"
        };
        if (dlg.ShowDialog(owner) != DialogResult.OK)
            return;
        var ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
        // Word and similar documents can still be picked through "All files"; they are refused
        // here with a hint to save a PDF.
        if (ext is ".doc" or ".docx" or ".rtf" or ".odt" or ".pages")
        {
            StageMessageBox.Show(owner,
                "Script View shows PDFs, pictures and text files.\r\n\r\nSave the script as a PDF first "
                + "(in Word: File → Save As → PDF), then load the PDF.",
                "Script View", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        SetScript(dlg.FileName);
    }

    /// <summary>Is a script set whose file can't be found?</summary>
    private bool ScriptMissing => !string.IsNullOrWhiteSpace(_scriptFile) && !File.Exists(_scriptFile);

    /// <summary>A web page as the script - saved as a PDF, and that PDF loaded.</summary>
    async void IStageConsole.ChooseScriptWebPage(IWin32Window? owner)
    {
        if (!((IStageConsole)this).CanChangeScript)
            return;
        var address = StageDialog.AskText(owner, "Web page as the script",
            "Address of the page (it's saved as a PDF)", "https://");
        if (address is null)
            return;
        address = address.Trim();
        if (!address.Contains("://"))
            address = "https://" + address;
        // Only http and https are accepted; any other scheme is refused.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            StageMessageBox.Show(owner, "That isn't a web address (it should start with https://).", "Script View",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Where it lands: the show's folder if it's saved, otherwise the Scripts folder in Documents - named
        // after the show (or the page's host), numbered rather than overwriting another file.
        string dir = !string.IsNullOrEmpty(_currentFile)
            ? (Path.GetDirectoryName(_currentFile) ?? "")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), AppTitle, "Scripts");
        // For example, a show named "Macbeth" gives "Macbeth (script).pdf", then "Macbeth (script)
        // 2.pdf", "Macbeth (script) 3.pdf" and so on. An unnamed show uses the page's host.
        string name = SafeFileName(DisplayShowName().Length > 0 ? DisplayShowName() : uri.Host, "Script") + " (script)";
        string dest = Path.Combine(dir, name + ".pdf");
        for (int n = 2; File.Exists(dest); n++)
            dest = Path.Combine(dir, $"{name} {n}.pdf");

        // The wait cursor is reset in finally, and only if the window wasn't disposed during the
        // await.
        if (owner is Form og) og.UseWaitCursor = true;          // a page load can take a few seconds
        FlashStatus("Saving the web page as a PDF…");
        bool ok;
        try
        {
            // The folder is created inside the try, so a failure there shows the same warning as a
            // failed save.
            Directory.CreateDirectory(dir);
            ok = await SaveWebPageAsPdfAsync(uri.AbsoluteUri, dest);
        }
        catch (Exception ex)
        {
            Log.Warn("Script View: the web page couldn't be saved as a PDF.", ex);
            ok = false;
        }
        finally
        {
            if (owner is Form ogf && !ogf.IsDisposed)
                ogf.UseWaitCursor = false;
        }
        // The script is set only when the save reports success and the file is really there.
        if (ok && File.Exists(dest))
        {
            SetScript(dest);   // same as picking a file
        }
        else
        {
            StageMessageBox.Show(owner, "The page couldn't be loaded or saved as a PDF. Check the address and the internet "
                + "connection, or save the page as a PDF from a browser and load that file.", "Script View",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    void IStageConsole.RelinkScript(IWin32Window? owner)
    {
        if (!((IStageConsole)this).CanChangeScript || string.IsNullOrWhiteSpace(_scriptFile))
            return;
        string oldName = Path.GetFileName(_scriptFile);
        // The search starts in the script's old folder if it still exists, else the show's folder,
        // else the shows folder.
        string oldDir = Path.GetDirectoryName(_scriptFile) is { Length: > 0 } d && Directory.Exists(d)
            ? d
            : (!string.IsNullOrEmpty(_currentFile) ? (Path.GetDirectoryName(_currentFile) ?? "") : ShowsFolder());
        string ext = Path.GetExtension(oldName);
        using var dlg = new OpenFileDialog
        {
            Title = "Find the script: " + oldName,
            InitialDirectory = oldDir,
            FileName = oldName,
            // Same-kind variants first - a PDF that's been re-exported or renamed slightly is still the
            // same script (its notes and removed pages stay), not a new one.
            Filter = (string.IsNullOrEmpty(ext) ? "" : $"{oldName}|{oldName}|Same kind (*{ext})|*{ext}|")
                   + "Scripts (PDF, pictures, text)|*.pdf;*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.txt|All files|*.*"
        };
        if (dlg.ShowDialog(owner) != DialogResult.OK)
            return;
        string chosen = dlg.FileName;
        // The names are compared without regard to case; a matching name is relinked without
        // asking.
        if (!string.Equals(Path.GetFileName(chosen), oldName, StringComparison.OrdinalIgnoreCase))
        {
            var a = StageDialog.Ask(owner, "Script View", "That's a different file name",
                $"The show's script was \"{oldName}\"; you chose \"{Path.GetFileName(chosen)}\". Use it as the same "
                + "script (its notes and removed pages stay with it), or load it as a new script?",
                DialogTone.Question,
                [
                    new DialogChoice("same", "Same script, new name", ChoiceStyle.Primary) { IsDefault = true },
                    new DialogChoice("new", "Load as a new script", ChoiceStyle.Normal),
                    new DialogChoice("cancel", "Cancel", ChoiceStyle.Cancel) { IsCancel = true },
                ]);
            if (a.Key == "cancel") return;
            if (a.Key == "new") { SetScript(chosen); return; }
        }
        // Unlike SetScript, this keeps _scriptHiddenPages, so the removed pages stay with the
        // script.
        _scriptFile = chosen;                          // same script, found again - the notes and removed pages come back with it
        MarkDirty();
        Log.Info("Script relinked: " + chosen);
        _scriptView?.ScriptChanged();
        FlashStatus("Script found: " + Path.GetFileName(chosen) + "  (save the show to keep it)");
    }
}
