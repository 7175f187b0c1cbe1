using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using NAudio.Wave;
using NAudio.Midi;
using Microsoft.Web.WebView2.WinForms;

namespace VellaVia;

public partial class MainForm : Form, IStageConsole
{
    // Loads a web page in a hidden window and prints it to a pdf; false when
    // the page didn't load within 30 seconds.
    private static async Task<bool> SaveWebPageAsPdfAsync(string url, string dest)
    {
        // Shown off screen and fully transparent, so the page gets a real window without appearing
        // to the operator.
        using var hostForm = new Form
        {
            ShowInTaskbar = false,
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-32000, -32000),
            Size = new Size(1100, 1400),
            Opacity = 0d,
        };
        var web = new WebView2 { Dock = DockStyle.Fill };
        hostForm.Controls.Add(web);
        hostForm.Show();
        var env = await YouTubeWeb.GetEnvironmentAsync();
        await web.EnsureCoreWebView2Async(env);
        var loaded = new TaskCompletionSource<bool>();
        // Subscribed before navigating so a fast completion isn't missed.
        web.CoreWebView2.NavigationCompleted += (s, e) => loaded.TrySetResult(e.IsSuccess);
        web.CoreWebView2.Navigate(url);
        // A timeout and a failed navigation both return false. Result is only read once the task
        // has completed.
        if (await Task.WhenAny(loaded.Task, Task.Delay(30000)) != loaded.Task || !loaded.Task.Result)
            return false;
        await Task.Delay(1500);   // let the page settle before printing
        var printSettings = web.CoreWebView2.Environment.CreatePrintSettings();
        printSettings.ShouldPrintBackgrounds = true;
        return await web.CoreWebView2.PrintToPdfAsync(dest, printSettings);
    }

    // ---------- scripts ----------

    // the stage console's script-view members (see IStageConsole): the
    // master notes, the hidden pages (saved in the show), and what the
    // display reports about itself.
    void IStageConsole.RemoveScript(IWin32Window? owner)
    {
        if (!((IStageConsole)this).CanChangeScript || string.IsNullOrWhiteSpace(_scriptFile)) return;
        var ack = StageDialog.Ask(owner, "Script View", "Remove the script from the show?",
            "The file itself stays where it is, and so do its marks (they come back if it's loaded again).",
            DialogTone.Question,
            new[] {
            new DialogChoice("remove", "Remove", ChoiceStyle.Danger),
            new DialogChoice("cancel", "Cancel", ChoiceStyle.Cancel) { IsCancel = true, IsDefault = true } });
        if (ack.Key == "remove") SetScript("");
    }
    string IStageConsole.ScriptMasterSet
    {
        // An empty stored name reads as "Main".
        get => string.IsNullOrWhiteSpace(_scriptMasterSet) ? "Main" : _scriptMasterSet;
        set
        {
            if (!Access.IsDesigner) return;
            var name = ScriptMarks.CleanName(value);
            // Names are compared after cleaning and ignoring case, so a change of case alone isn't
            // stored.
            if (string.Equals(name, _scriptMasterSet, StringComparison.OrdinalIgnoreCase)) return;
            _scriptMasterSet = name;
            MarkDirty();
            FlashStatus("\"" + name + "\" are now the master notes (save the show to keep it)");
        }
    }
    /// <summary>
    /// A copy is returned, so callers can't alter the hidden pages.
    /// </summary>
    List<int> IStageConsole.ScriptHiddenPages => _scriptHiddenPages.ToList();
    void IStageConsole.HideScriptPage(int pageNumber)
    {
        // Pages count from 1. Invalid and already hidden pages change nothing and don't mark the
        // show dirty.
        if (!Access.IsDesigner || pageNumber < 1 || _scriptHiddenPages.Contains(pageNumber)) return;
        _scriptHiddenPages.Add(pageNumber);
        MarkDirty();
        FlashStatus($"Page {pageNumber} removed from the script (save the show to keep it)");
    }
    void IStageConsole.RestoreScriptPages()
    {
        // With nothing hidden, the show isn't marked dirty.
        if (!Access.IsDesigner || _scriptHiddenPages.Count == 0) return;
        _scriptHiddenPages.Clear();
        MarkDirty();
        FlashStatus("Removed script pages restored");
    }
    void IStageConsole.ScriptPageShown(int pageNumber, string tabName, int pageCount)
    {
        // Negative page numbers and counts are reported as 0.
        _scriptPageNow = Math.Max(0, pageNumber);
        _scriptTabNow = tabName ?? "";
        _scriptPageCount = Math.Max(0, pageCount);
        PublishStatus(false);
    }

    // ---- the web remote's view of Script View ----

    // Who's at this console…
    bool IStageConsole.IsDesigner => Access.IsDesigner;

    // …its script…
    private string RemoteScriptInfoJson()
    {
        var o = new JsonObject();
        // Checked in this order, so without Ultimate nothing about the script file is revealed.
        if (!Features.Ultimate) { o["kind"] = "none"; o["title"] = "Script View needs VellaVia Ultimate"; return o.ToJsonString(); }
        if (string.IsNullOrWhiteSpace(_scriptFile)) { o["kind"] = "none"; o["title"] = "No script loaded"; o["text"] = "Load the script in Script View on the VellaVia computer."; return o.ToJsonString(); }
        if (!File.Exists(_scriptFile)) { o["kind"] = "none"; o["title"] = "The script file is missing"; o["text"] = Path.GetFileName(_scriptFile); return o.ToJsonString(); }
        // cache keys: the file's identity, and the marks' content
        // (without the scroll field)
        var inf = new FileInfo(_scriptFile);
        var masterName = ((IStageConsole)this).ScriptMasterSet;
        o["kind"] = ScriptViewForm.ScriptKind(_scriptFile);
        o["title"] = Path.GetFileNameWithoutExtension(_scriptFile);
        var marksJson = ScriptMarks.Load(_scriptFile, masterName);
        // Changes whenever the file's path, size or last write time changes, so a replaced script
        // gets a new key.
        o["fileId"] = _scriptFile + "|" + inf.Length + "|" + inf.LastWriteTimeUtc.Ticks;
        // Hidden pages are part of the key, so hiding or restoring a page invalidates the remote's
        // cached marks.
        o["marksId"] = MarksIdWithoutScroll(marksJson) + "|" + string.Join(",", _scriptHiddenPages);
        o["masterName"] = masterName;
        var hidden = new JsonArray(); foreach (var h in _scriptHiddenPages) hidden.Add(h);
        o["hiddenPages"] = hidden;
        // The remote gets null marks both when there are none and when they can't be parsed.
        try { o["marks"] = string.IsNullOrWhiteSpace(marksJson) ? null : JsonNode.Parse(marksJson); }
        catch (Exception ex) { Log.Warn("Web remote: the script notes couldn't be read.", ex); o["marks"] = null; }
        return o.ToJsonString();
    }
    private static string MarksIdWithoutScroll(string marksJson)
    {
        // No marks at all get the fixed key "0".
        if (string.IsNullOrWhiteSpace(marksJson)) return "0";
        try
        {
            var node = JsonNode.Parse(marksJson) as JsonObject;
            node?.Remove("scroll");
            // JSON that isn't an object is hashed as it stands.
            var s = node == null ? marksJson : node.ToJsonString();
            // Only the first 8 bytes of the hash are used, giving 16 hex characters.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(s)), 0, 8);
        }
        catch (Exception) { return marksJson.Length.ToString(); }
    }

    // …the script file itself…
    private string RemoteScriptPath()
    {
        // An empty string means there is no script file to serve.
        if (!Features.Ultimate || string.IsNullOrWhiteSpace(_scriptFile) || !File.Exists(_scriptFile)) return "";
        return _scriptFile;
    }

    // …the buttons this console fires from a script…
    private string RemoteScriptStateJson()
    {
        IStageConsole s = this;
        var cues = s.GetCues();
        var hits = s.GetHits();
        var cuesArr = new JsonArray(); foreach (var c in cues) cuesArr.Add(new JsonObject { ["id"] = c.Id, ["num"] = c.Number, ["name"] = c.Name, ["container"] = c.IsContainer, ["nested"] = c.Nested });
        var hitsArr = new JsonArray(); foreach (var h in hits) hitsArr.Add(new JsonObject { ["id"] = h.Id, ["name"] = h.Name });
        // One list holds playing cues and playing hits alike, distinguished only by id.
        var playing = new JsonArray(); foreach (var id in cues.Where(c => c.Playing).Select(c => c.Id).Concat(hits.Where(h => h.Playing).Select(h => h.Id))) playing.Add(id);
        var paused = new JsonArray(); foreach (var id in cues.Where(c => c.Paused).Select(c => c.Id)) paused.Add(id);
        var next = cues.FirstOrDefault(c => c.IsNext);
        return new JsonObject
        {
            ["show"] = DisplayShowName(),
            ["cues"] = cuesArr, ["hits"] = hitsArr,
            ["next"] = next?.Id,
            ["playing"] = playing, ["paused"] = paused,
            ["locked"] = RemoteBlockedByLock,
            ["backup"] = BackupFollowing,
        }.ToJsonString();
    }

    // …and what the remote can do from the script.
    private string RemoteScriptFire(string body)
    {
        // The lock is checked first, so a locked console reports the lock even without Ultimate.
        if (RemoteBlockedByLock) return "{\"ok\":false,\"error\":\"VellaVia is locked at the console\"}";
        if (!Features.Ultimate) return "{\"ok\":false,\"error\":\"Script View needs VellaVia Ultimate\"}";
        try
        {
            // An empty body parses as {}, giving an empty action and so "unknown button".
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = doc.RootElement;
            var action = root.TryGetProperty("action", out var a) ? a.GetString() ?? "" : "";
            var id = root.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "";
            IStageConsole s = this;
            switch (action)
            {
                case "cue": s.GoCue(id); break;
                case "hit": s.FireHit(id); break;
                case "go": s.Go(); break;
                case "stop": s.StopAll(); break;
                case "pause": s.TogglePause(); break;
                case "panic": s.Panic(); break;
                case "dim": s.ToggleDim(); break;
                case "stophits": s.StopHits(); break;
                default: return "{\"ok\":false,\"error\":\"unknown button\"}";
            }
            // TrimEnd drops the trailing space when the action carries no id.
            Log.Info(("Web remote script: " + action + " " + id).TrimEnd());
            return "{\"ok\":true}";
        }
        catch (Exception ex) { return "{\"ok\":false,\"error\":" + JsonSerializer.Serialize(ex.Message) + "}"; }
    }

    void IStageConsole.MarksNotSaved() => FlashStatus("The script notes couldn't be saved (see the log)");

    // ---------- File menu: Recent shows (+ the shows folder) ----------

    // The folder shows open from and save into: the setting, else
    // Documents\VellaVia\Shows (created on demand).
    internal static string DefaultShowsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), AppTitle, "Shows");
    private static string ShowsFolder()
    {
        var folder = string.IsNullOrWhiteSpace(Settings.ShowsFolder) ? DefaultShowsFolder : Settings.ShowsFolder;
        try { Directory.CreateDirectory(folder); }
        catch (Exception ex)
        {
            Log.Warn("Couldn't make the shows folder " + folder, ex);
            // a misconfigured folder must not strand the operator with no
            // way to Open or Save: fall back to the default
            if (!string.Equals(folder, DefaultShowsFolder, StringComparison.OrdinalIgnoreCase))
            {
                folder = DefaultShowsFolder;
                try { Directory.CreateDirectory(folder); }
                catch (Exception ex2) { Log.Warn("Couldn't make the shows folder " + folder, ex2); }
            }
        }
        return folder;
    }

    private static void RememberRecentShow(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return;
        // a copy in %TEMP% is not a place to come back to
        if (fileName.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase)) return;
        var list = Settings.RecentPlaylists ?? new();
        // Removing any earlier copy first keeps each show once, moved to the top.
        list.RemoveAll(x => string.Equals(x, fileName, StringComparison.OrdinalIgnoreCase));
        list.Insert(0, fileName);   // most recent first
        // Anything beyond MaxRecentShows falls off the end.
        if (list.Count > MaxRecentShows) list.RemoveRange(MaxRecentShows, list.Count - MaxRecentShows);
        Settings.RecentPlaylists = list;
    }

    // The Open control's menu, rebuilt each time (so missing files and
    // the shows folder are current): "Open a show…", the recent list
    // (access keys 1..9), Open / Change the shows folder, Clear.
    private void ShowOpenMenu()
    {
        _cmsOpen.Items.Clear();
        _cmsOpen.ShowItemToolTips = true;
        var open = new ToolStripMenuItem("Open a show…", null, (s, e) => OpenPlaylist()) { ShortcutKeyDisplayString = "Ctrl+O" };
        open.Font = new Font(_cmsOpen.Font, FontStyle.Bold);   // the usual first choice
        _cmsOpen.Items.Add(open);
        _cmsOpen.Items.Add(new ToolStripSeparator());
        _cmsOpen.Items.Add(new ToolStripMenuItem("RECENT SHOWS") { Enabled = false });   // a header
        var shows = Settings.RecentPlaylists ?? new List<string>();
        if (shows.Count == 0)
            _cmsOpen.Items.Add(new ToolStripMenuItem("(none yet — shows appear here once opened or saved)") { Enabled = false });
        int n = 0;
        foreach (var show in shows)
        {
            var path = show;
            n++;
            var exists = File.Exists(path);
            // For a file in a drive root the parent name is empty and no folder is shown.
            var folder = Path.GetFileName(Path.GetDirectoryName(path));
            var item = new ToolStripMenuItem(
                (n < 10 ? "&" + n : n.ToString()) + "   " + Path.GetFileNameWithoutExtension(path)
                + (string.IsNullOrEmpty(folder) ? "" : "     ·  " + folder)
                + (exists ? "" : "   (missing)"), null, (s, e) => OpenRecentShow(path))
            { Enabled = exists, Checked = string.Equals(path, _currentFile, StringComparison.OrdinalIgnoreCase), ToolTipText = path };
            _cmsOpen.Items.Add(item);
        }
        _cmsOpen.Items.Add(new ToolStripSeparator());
        _cmsOpen.Items.Add(new ToolStripMenuItem("Open the shows folder", null, (s, e) => OpenShowsFolderInExplorer()) { ToolTipText = ShowsFolder() });
        _cmsOpen.Items.Add(new ToolStripMenuItem("Change the shows folder…", null, (s, e) => ChangeShowsFolder()) { Enabled = Access.IsDesigner, ToolTipText = "Where Open and Save start. Now: " + ShowsFolder() });
        _cmsOpen.Items.Add(new ToolStripMenuItem("Clear the recent list", null, (s, e) => ClearRecentShows()) { Enabled = shows.Count > 0 });
        _cmsOpen.Show(btnOpen, new Point(0, btnOpen.Height));
    }

    private void OpenRecentShow(string path)
    {
        if (!File.Exists(path))
        {
            StageMessageBox.Show(this, $"\"{Path.GetFileName(path)}\" isn't there any more:{Environment.NewLine}{path}", "Open show", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Reopening the current show unchanged does nothing. With unsaved changes it asks, then
        // reloads from disk.
        if (string.Equals(path, _currentFile, StringComparison.OrdinalIgnoreCase) && !_dirty) return;
        if (!ConfirmDiscard(false)) return;
        LoadPlaylist(path);
    }

    private void OpenShowsFolderInExplorer()
    {
        // Quoted so folder paths with spaces reach Explorer as one argument.
        try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + ShowsFolder() + "\"") { UseShellExecute = true }); }
        catch (Exception ex) { Log.Warn("Couldn't open the shows folder.", ex); }
    }

    // Picks the shows folder; choosing the default stores it as "no setting".
    private void ChangeShowsFolder()
    {
        if (!DesignerOnly()) return;
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose the folder for shows: Open and Save start there (each show can still be saved anywhere).",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
            InitialDirectory = ShowsFolder(),
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // A trailing backslash is ignored in the comparison. Picking the default stores "", so the
        // setting keeps following Documents.
        Settings.ShowsFolder = string.Equals(dialog.SelectedPath.TrimEnd('\\'), DefaultShowsFolder, StringComparison.OrdinalIgnoreCase) ? "" : dialog.SelectedPath;
        Settings.Save();
        FlashStatus("Shows folder: " + ShowsFolder());
    }

    private void ClearRecentShows()
    {
        Settings.RecentPlaylists = new List<string>();
        Settings.Save();
    }

    // Timecode output (MTC / LTC / internal). Without VellaVia Ultimate
    // everything here stays off: the mode is forced to None.

    // The process-wide generator (TimecodeOutput.Generator).
    private TimecodeGenerator TcOut => TimecodeOutput.Generator;

    private bool TcOutActive => Features.Ultimate && TcOut.Mode != TimecodeOutMode.Off;
    private bool TcOutRunning => TcOutActive && TcOut.Running;
    private string TcOutText => TcOutActive ? TcOut.CurrentValue.ToString() : "";
    private string TcOutModeText => !TcOutActive ? "off" : TcOut.Mode switch {
        TimecodeOutMode.Mtc => "MTC", TimecodeOutMode.Ltc => "LTC",
        TimecodeOutMode.Internal => "internal", _ => "MTC + LTC" };

    // (Re)configures the generator from the output settings and the current
    // speaker layout; returns the generator's confirmations and warnings.
    private List<string> ConfigureTimecodeOut(AppSettings s, SpeakerLayout layout, int mainDevice)
    {
        // Stored modes outside 0..4 are clamped into range. Without Ultimate the mode is always
        // None.
        var mode = Features.Ultimate ? (TimecodeOutMode)Math.Clamp(s.TcOutMode, 0, 4) : TimecodeOutMode.Off;
        // The LTC offset is limited to ±500 ms whatever the settings hold.
        TcOut.LtcOffsetMs = Math.Clamp(s.TcOutLtcOffsetMs, -500, 500);
        return TcOut.Configure(mode, s.TcOutRate, s.TcOutMidiDevice,
            s.TcOutLtcDevice, s.TcOutLtcChannel, s.TcOutLtcLevelDb,
            Speakers.ChannelCount(layout), mainDevice);
    }

    // "Run on timecode": a container with timecode output on locates the
    // generator to its start frame and starts it; the run ends at the
    // container's END (if it has one). Returns whether the run was started.
    private bool StartTimecodeRun(CueItem container)
    {
        if (!TcOutActive || container is null || !container.TcOutOn) return false;
        long start = TimecodeOutput.StartFrameOf(container);
        // A negative start frame means the container has no usable start, and nothing is changed.
        if (start < 0) return false;
        _tcRunCue = container; _tcRunHeld = false;
        _tcRunEndFrame = TimecodeOutput.EndFrameOf(container);
        _tcDriver = container;
        // Locating before starting makes the first frame sent the start frame.
        TcOut.LocateFrame(start); TcOut.Start();
        Log.Info("Timecode run started by container \"" + container.DisplayName +
                 "\" at " + container.TcOutStart + (_tcRunEndFrame >= 0 ? ", ends " + container.TcOutEnd : ""));
        return true;
    }

    // A "Run on timecode" run is under way.
    private bool TimecodeRunActive => _tcRunCue is not null && TcOutActive;

    // The run is under way but held (its cue is paused).
    private bool TimecodeRunHeld => TimecodeRunActive && _tcRunHeld;

    // Follows the run's cue while it's paused: holding stops the generator,
    // resuming starts it again.
    private void HoldTimecodeRun(bool hold)
    {
        // With no active run there is nothing to hold, and a stale held flag is cleared.
        if (!TimecodeRunActive) { _tcRunHeld = false; return; }
        // Repeated calls with the same state don't restart or re-stop the generator.
        if (hold == _tcRunHeld) return;
        _tcRunHeld = hold;
        if (hold) TcOut.Stop(); else TcOut.Start();
    }

    // Stops the run's generation without touching anything playing.
    private void CancelTimecodeRun()
    {
        _tcRunHeld = false;
        if (_tcRunCue is null) return;
        _tcRunCue = null; _tcRunEndFrame = -1;
        // When output is off the generator is left alone.
        if (TcOutActive) TcOut.Stop();
    }

    // Per tick: a playing cue with timecode output drives the generator (the
    // most recently started one), else a "Run on timecode" run; the row of
    // the driving cue shows the live value.
    private void ServiceTimecodeOutput()
    {
        // With output off, any run and driver are forgotten and the rows blanked, so nothing
        // carries over when it is turned back on.
        if (!TcOutActive) { _tcRunCue = null; if (_tcDriver != null) { _tcDriver = null; ClearTcRowText(); } return; }
        if (BackupFollowing)
        {
            // While following as backup, this console only shows the value on the driving row. It
            // doesn't chase or stop the generator.
            var backupText = (TcOut.Running || _tcDriver != null) ? TcOut.CurrentValue.ToString() : "";
            foreach (var cr in GetRows()) cr.TcLiveText = cr.Cue == _tcDriver ? backupText : "";
            return;
        }
        Voice? cueDriver = null;
        if (Settings.TcOutFollowCues)
            cueDriver = _engine.ActiveVoices.LastOrDefault(v => v.Cue.TcOutOn && !v.Panicked);
        if (cueDriver is not null)
        {
            // a running cue's generation owns the generator
            _tcRunCue = null;
            long spanFrames = TimecodeOutput.StartFrameOf(cueDriver.Cue);
            if (spanFrames >= 0)
            {
                // Frame the cue should be at: its start frame plus elapsed time in frames. For
                // example, start frame 1000 after 4 s at a RealFps of 25 gives 1100.
                double f = spanFrames + cueDriver.TotalElapsedSeconds * TcOut.RealFps;
                long endFrames = TimecodeOutput.EndFrameOf(cueDriver.Cue);
                // A cue only counts as done when its END lies after its start. A missing END
                // (negative) or one at or before the start lets the cue run on.
                bool done = endFrames > spanFrames && f >= endFrames;
                if (done) f = endFrames;   // hold at the END, don't run past it
                // The generator keeps running only while the cue plays and hasn't reached its END.
                // Paused or done, it holds at f.
                TcOut.Chase(f, !cueDriver.IsPaused && !done, 2.0);
            }
            _tcDriver = cueDriver.Cue;
        }
        else if (_tcRunCue is not null)
        {
            // a "Run on timecode" run: stops at its timecode END
            if (_tcRunEndFrame >= 0 && TcOut.Running && TcOut.CurrentFrame >= _tcRunEndFrame)
            {
                // Stop first, then locate, so the output rests exactly on the END frame even if a
                // tick overshot it.
                TcOut.Stop(); TcOut.LocateFrame(_tcRunEndFrame);
                Log.Info($"Timecode run of \"{_tcRunCue.DisplayName}\" reached its end ({_tcRunCue.TcOutEnd}).");
                _tcRunCue = null; _tcRunHeld = false; _tcRunEndFrame = -1; _tcDriver = null;
            }
            else _tcDriver = _tcRunCue;
        }
        else if (_tcDriver != null) { TcOut.Stop(); _tcDriver = null; }
        var text = (TcOut.Running || _tcDriver != null) ? TcOut.CurrentValue.ToString() : "";
        foreach (var cr in GetRows()) cr.TcLiveText = cr.Cue == _tcDriver ? text : "";
    }

    // Feeds the generator's frame back into the loopback input whenever it
    // changes; a small forward step counts as a steady advance. With the
    // loopback as the timecode source the main input gets the frame too.
    private void ServiceTimecodeLoopback()
    {
        if (!TcOutActive) return;
        long frame = TcOut.CurrentFrame;
        // An unchanged frame delivers nothing, so consumers only see changes.
        if (frame == _loopbackFrame) return;
        // The first delivery (_loopbackFrame still long.MinValue) never counts as an advance, and
        // that check also keeps the subtraction from overflowing. A step of 1..10 frames counts as
        // steady: 995 to 1000 advances, 980 to 1000 doesn't.
        bool advances = TcOut.Running && _loopbackFrame != long.MinValue && frame > _loopbackFrame && frame - _loopbackFrame <= 10;
        _loopbackFrame = frame;
        var value = TcOut.FrameToValue(frame);
        _tcLoop.Deliver(value, advances);
        if (Settings.TimecodeSource == TimecodeSource.Loopback && Features.Timecode)
            _tc.Deliver(value, advances);
    }

    // Blanks the live timecode on every cue row.
    private void ClearTcRowText()
    {
        foreach (var cr in GetRows())
            cr.TcLiveText = "";
    }
}
