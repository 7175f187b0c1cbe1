/*
 * Builds the data and handles the commands that connect this window to a web remote and to Script
 * View, and makes PDF files from the cue list and the script. The remote side has two parts: one
 * serializes the show, transport, timer, cue and hit state into a JSON snapshot, and the other
 * parses JSON commands and sends them through the OSC command handler or the rehearsal handler.
 * Script View runs in its own window, served by a local page server that is created lazily. Its
 * messages go to a host object, and that host calls back through IScriptViewApp to fire cues,
 * forward keys, track hidden pages and change the master set. Keyboard handling from both windows
 * meets in HandleKeyCode, and most transport actions there first check BackupBlocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using VellaVia.Mac.Platform;

namespace VellaVia.Mac.UI
{
    public sealed partial class MainWindow : Window, IScriptViewApp
    {
        // ---- Remote support --------------------------------------------------

        string RemoteStateJson()
        {
            // Out targets for IsGoLocked; only its boolean result goes into the snapshot.
            double goTrim;
            CueItem locked;
            // Every value here is a primitive, string or nested dictionary or list, so the whole
            // snapshot serializes directly to plain JSON. Because of the && short-circuit,
            // IsGoLocked is never called while the engine is paused, and goLocked is then false.
            // ducking is always reported as false.
            var state = new Dictionary<string, object?>
            {
                ["show"] = _showName.Text ?? "Untitled show",
                ["level"] = Access.LevelName(Access.Level),
                ["edition"] = Licensing.EditionName(),
                ["rehearsalAllowed"] = Features.Rehearsal,
                ["script"] = Features.Ultimate && !string.IsNullOrWhiteSpace(_scriptFile),
                ["state"] = _engine.IsPaused ? "paused" : _engine.IsPlaying ? "playing" : "stopped",
                ["master"] = Math.Round(_master.MasterDb, 1),
                ["dim"] = _master.DimActive,
                ["mute"] = _master.Muted,
                ["muteDisabled"] = AppSettings.Current.DisableMute,
                ["transition"] = Math.Round(_show.TransitionSec, 1),
                ["ducking"] = false,
                ["goLocked"] = !_engine.IsPaused && _show.IsGoLocked(out goTrim, out locked),
            };
            // The entry for the cue now playing is added only when there is one, so the remote
            // must treat a missing "current" key as nothing playing.
            var current = _runner.NowPlaying;
            if (current != null)
                state["current"] = new Dictionary<string, object?>
                {
                    ["n"] = _runner.IndexOf(current) + 1,
                    ["name"] = current.DisplayName,
                    ["elapsed"] = Math.Round(_engine.GetVoice(current)?.TotalElapsedSeconds ?? 0, 1),
                    ["remaining"] = Math.Round(Math.Max(0, (_engine.GetVoice(current)?.TotalLengthSeconds ?? 0) - (_engine.GetVoice(current)?.TotalElapsedSeconds ?? 0)), 1),
                    ["percent"] = (_engine.GetVoice(current)?.TotalLengthSeconds ?? 0) > 0
                        ? Math.Round(100 * _engine.GetVoice(current)!.TotalElapsedSeconds / _engine.GetVoice(current)!.TotalLengthSeconds, 1) : 0,
                    ["pass"] = _engine.GetVoice(current)?.CurrentPass ?? 0,
                    ["passes"] = _engine.GetVoice(current)?.TotalPasses ?? 0,
                    ["paused"] = _engine.GetVoice(current)?.IsPaused == true,
                };
            // The next cue is the first enabled cue from the playhead onward, so disabled cues at
            // the playhead are skipped.
            var next = _runner.FirstEnabledFrom(_runner.Playhead);
            if (next != null)
                state["next"] = new Dictionary<string, object?>
                {
                    ["n"] = _runner.IndexOf(next) + 1,
                    ["name"] = next.DisplayName,
                    ["notes"] = OneLine(next.Notes),
                    ["when"] = next is null ? null : _runner.WaitCountdown(_runner.Cues.ElementAtOrDefault(_runner.IndexOf(next) - 1) ?? next)?.Replace("\n", " ") ?? "MANUAL START",
                };
            // The total is the sum of all finished laps plus the running segment. Laps of 60 s and
            // 90 s with 15 s elapsed give 165 s, formatted by FormatHms.
            var timer = _show.Timer;
            state["timer"] = new Dictionary<string, object?>
            {
                ["name"] = timer.CurrentSegmentName,
                ["time"] = PlaybackStatus.FormatHms(timer.ElapsedSeconds),
                ["total"] = PlaybackStatus.FormatHms(timer.Laps.Sum(l => l.Duration.TotalSeconds) + timer.ElapsedSeconds),
                ["state"] = timer.IsRunning ? "running" : timer.ElapsedSeconds > 0 ? "paused" : "stopped",
                ["laps"] = timer.Laps.Select(l => new Dictionary<string, object?>
                    { ["name"] = l.Name, ["time"] = PlaybackStatus.FormatHms(l.Duration.TotalSeconds) }).ToList(),
            };
            // The n field is the 1-based list position, not an ID. Cues with no voice in the main
            // engine get an empty state and zero progress.
            state["cues"] = _runner.Cues.Select((c, i) =>
            {
                var v = _engine.GetVoice(c);
                // Progress is clamped to 1.0, so a voice at 35 s of a 30 s cue still reports 1.0
                // and never goes over.
                var prog = v != null && v.TotalLengthSeconds > 0
                    ? Math.Min(1.0, v.TotalElapsedSeconds / v.TotalLengthSeconds) : 0;
                return new Dictionary<string, object?>
                {
                    ["n"] = i + 1,
                    ["name"] = c.DisplayName,
                    ["mode"] = ModeCaption(c.Mode),
                    ["dur"] = Math.Round(c.Duration.TotalSeconds, 1),
                    ["state"] = v == null ? "" : (v.IsPaused ? "paused" : "playing"),
                    ["progress"] = Math.Round(prog, 3),
                    ["disabled"] = c.Disabled,
                    ["next"] = c == next,
                    ["notes"] = OneLine(c.Notes),
                    ["rehearsable"] = Rehearsable(c),
                    ["page"] = c.CuePage,
                };
            }).ToList();
            // Page colours use only the low 24 bits as six hex digits, so 0xFF3366CC becomes
            // #3366CC and 0 means no colour. When pages are not shown, an empty list is sent
            // instead of leaving the key out.
            state["cuePages"] = CuePagesShown
                ? _cuePages.Select(p => (object?)new Dictionary<string, object?>
                    { ["name"] = p.Name, ["color"] = p.Color == 0 ? "" : "#" + (p.Color & 0xFFFFFF).ToString("X6") }).ToList()
                : new List<object?>();
            state["cuePage"] = _cuePage;
            state["pages"] = _hitPages.ToList();
            // Hits are read from the separate hit engine, and playing simply means a voice exists
            // there. A paused hit therefore still counts as playing.
            state["hits"] = _runner.Hits.Select((c, i) =>
            {
                var v = _hitEngine.GetVoice(c);
                var prog = v != null && v.TotalLengthSeconds > 0
                    ? Math.Min(1.0, v.TotalElapsedSeconds / v.TotalLengthSeconds) : 0;
                return new Dictionary<string, object?>
                {
                    ["i"] = i + 1,
                    ["name"] = c.DisplayName,
                    ["page"] = c.HitPage,
                    ["color"] = c.HitBackColor == 0 ? "" : "#" + (c.HitBackColor & 0xFFFFFF).ToString("X6"),
                    ["playing"] = v != null,
                    ["progress"] = Math.Round(prog, 3),
                    ["disabled"] = c.Disabled,
                };
            }).ToList();
            // The rehearsal block is included only after a rehearsal window has been opened.
            if (_lastRehearsal != null)
                state["rehearsal"] = _lastRehearsal.RemoteState();
            return System.Text.Json.JsonSerializer.Serialize(state);
        }

        /// <summary>
        /// Always returns a small JSON object with ok set to true or false, so the remote can tell
        /// success from failure without catching errors.
        /// </summary>
        string RemoteCommandJson(string body)
        {
            // While the console is locked, every command is refused before the body is even
            // parsed.
            if (RemoteLocked)
                return "{\"ok\":false,\"error\":\"VellaVia is locked at the console\"}";
            try
            {
                // An empty or whitespace-only body is parsed as {}. It then matches neither key
                // and falls through to the bare ok:false.
                using var doc = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                var root = doc.RootElement;
                if (root.TryGetProperty("osc", out var addr))
                {
                    var osc = addr.GetString();
                    // The address must pass the remote allow check before any message is built, so
                    // a disallowed or missing address never reaches the command handler.
                    if (!ShowCommands.IsRemoteAllowed(osc))
                        return "{\"ok\":false,\"error\":\"not allowed from the remote\"}";
                    var msg = new OscMessage { Address = osc!, From = "web remote" };
                    // Only numeric array items become float arguments; strings, booleans and
                    // nested values are dropped without an error.
                    if (root.TryGetProperty("args", out var args) && args.ValueKind == System.Text.Json.JsonValueKind.Array)
                        foreach (var a in args.EnumerateArray())
                            if (a.ValueKind == System.Text.Json.JsonValueKind.Number)
                                msg.Args.Add(Convert.ToSingle(a.GetDouble()));
                    // The reply is ok:true once the address is allowed, whether or not a handler
                    // accepted it; the UI refresh runs only when one did.
                    var handled = _commands.Handle(msg);
                    if (handled)
                        UpdateAfterRemote();
                    return "{\"ok\":true}";
                }
                if (root.TryGetProperty("rh", out var rhAct))
                {
                    // A missing or non-numeric value field is passed on as 0.
                    var value = root.TryGetProperty("value", out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number
                        ? v.GetDouble() : 0.0;
                    return RemoteRehearsal(rhAct.GetString() ?? "", value, root);
                }
            }
            catch (Exception ex)
            {
                // The exception text is run through the JSON serializer so that quotes or line
                // breaks in it cannot break the reply.
                return "{\"ok\":false,\"error\":" + System.Text.Json.JsonSerializer.Serialize(ex.Message) + "}";
            }
            return "{\"ok\":false}";
        }

        /// <summary>
        /// Quick mode writes next to the saved show, or into a temp folder when there is none, and
        /// opens the result. Otherwise the user is asked where to save it. The _reportBusy flag
        /// ignores a second request while one is running.
        /// </summary>
        public async System.Threading.Tasks.Task GenerateReportAsync(Window? owner, bool quick)
        {
            if (_reportBusy) return;
            owner ??= this;
            if (_runner.Cues.Count == 0 && _runner.Hits.Count == 0)
            { await Dialogs.Tell(owner, "Cue list report", "There's nothing to report yet: the cue list and quick hits are empty."); return; }
            var title = ShowTitleForReport();

            string file;
            if (quick)
            {
                // An unsaved show has no folder of its own, so quick reports go to a shared temp
                // folder named VellaVia reports.
                var dir = _showPath != null
                    ? Path.GetDirectoryName(_showPath)!
                    : Path.Combine(Path.GetTempPath(), "VellaVia reports");
                file = Path.Combine(dir, ShowReport.FileNameFor(title));
            }
            else
            {
                var options = new FilePickerSaveOptions
                {
                    Title = "Save the cue list report",
                    SuggestedFileName = ShowReport.FileNameFor(title),
                    DefaultExtension = "pdf",
                    FileTypeChoices = new[] { new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } } },
                };
                if (_showPath != null)
                    options.SuggestedStartLocation = await owner.StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(_showPath));
                var picked = await owner.StorageProvider.SaveFilePickerAsync(options);
                // If the picker is cancelled, or the choice has no local path, file is empty and
                // the method returns before anything is built.
                file = picked?.TryGetLocalPath() ?? "";
                if (string.IsNullOrEmpty(file)) return;
            }
            // An unsaved show still needs a show path for the report, so one is made up next to
            // the PDF from the sanitised title with the .vellavia extension.
            var showPath = _showPath ?? Path.Combine(Path.GetDirectoryName(file)!, ShowReport.SafeName(title, "Show") + ".vellavia");
            // The document is built here on the UI thread, before the background write starts.
            var doc = BuildDocument(showPath);

            _reportBusy = true;
            SetBusy("Making the cue list report…", 0);
            string? error = null;
            try
            {
                // Progress<T> is created on the UI thread, so reports from the background writer
                // are posted back there before SetBusy updates the bar.
                var progress = new Progress<double>(f => SetBusy("Making the cue list report…", f));
                // The PDF is written on a thread-pool thread to keep the window responsive while
                // it renders.
                await Task.Run(() => ShowReport.Write(doc, showPath, file, f => ((IProgress<double>)progress).Report(f)));
                Log.Info("Cue list report made: " + file);
            }
            catch (Exception ex)
            {
                Log.Warn("Cue list report: couldn't make " + file, ex);
                error = ex.Message;
            }
            finally
            {
                // The busy flag and the busy bar are cleared in finally, so a failed write does
                // not block later reports.
                _reportBusy = false;
                SetBusy(null, -1);
            }
            if (error != null)
            { await Dialogs.Tell(owner, "Cue list report", "The report couldn't be made:\n" + error); return; }

            if (quick)
            {
                _status.Text = "Cue list report opened: print it from Preview (⌘P)";
                OpenInFinder(file);
            }
            else
                await OfferToOpenAsync(owner, "Cue list report", "The cue list report is ready.", file);
        }

        // "Open it / Show in Finder / Close" once a PDF is written.
        async System.Threading.Tasks.Task OfferToOpenAsync(Window owner, string title, string heading, string file)
        {
            _status.Text = heading;
            // Only open and folder lead to an action; Close or dismissing the dialog leaves the
            // file alone.
            var answer = await Dialogs.Ask(owner, title, heading + "\n\n" + file,
                new Choice("open", "Open it", primary: true),
                new Choice("folder", "Show in Finder"),
                new Choice("close", "Close", cancel: true));
            if (answer == "open") OpenInFinder(file);
            else if (answer == "folder") RevealInFinder(file);
        }

        // Script View print: one PDF of the script's marks layers (Core/ScriptPrint).
        async System.Threading.Tasks.Task PrintScriptAsync(string? setName, bool ownOnly = false)
        {
            // Nothing happens while another script print is running, when no script is loaded, or
            // when its file is gone from disk.
            var host = _scriptHost;
            var script = host?.LoadedScript;
            if (_printingScript || string.IsNullOrEmpty(script) || !File.Exists(script)) return;
            // Dialogs attach to Script View when it is visible, so they appear over the window the
            // operator is using.
            var owner = _scriptWindow is { IsVisible: true } ? (Window)_scriptWindow : this;

            var masterSet = host!.MasterSet;
            var layers = ScriptPrint.Layers(script, masterSet, setName, ownOnly);
            var heading = ScriptPrint.Heading(masterSet, setName, ownOnly);

            var options = new FilePickerSaveOptions
            {
                Title = "Save the printed script",
                SuggestedFileName = ScriptPrint.FileNameFor(script, setName, ownOnly),
                DefaultExtension = "pdf",
                FileTypeChoices = new[] { new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } } },
                SuggestedStartLocation = await owner.StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(script)),
            };
            var picked = await owner.StorageProvider.SaveFilePickerAsync(options);
            var file = picked?.TryGetLocalPath();
            if (string.IsNullOrEmpty(file)) return;

            _printingScript = true;
            // The pages come back through a callback. RunContinuationsAsynchronously keeps the
            // code after the await from running inside that callback.
            var answer = new TaskCompletionSource<(List<byte[]> pages, string? error)>(TaskCreationOptions.RunContinuationsAsynchronously);
            host.RequestPrint(ScriptPrint.Request(layers), null,
                (pages, error) => answer.TrySetResult((pages, error)));
            string? problem;
            try
            {
                // Waits up to ten minutes for the pages. On timeout, the host's pending requests
                // are cancelled and the print is reported as failed.
                var timeout = await Task.WhenAny(answer.Task, Task.Delay(TimeSpan.FromMinutes(10)));
                if (timeout != answer.Task)
                { host.CancelRequests(); problem = "Script View didn't finish drawing the pages."; }
                else
                {
                    // Result does not block here, because WhenAny has already shown that this task
                    // completed.
                    var (pages, error) = answer.Task.Result;
                    problem = error;
                    // Pages that came back null are dropped. An error reported by the view takes
                    // priority, and getting no pages at all counts as a failure too.
                    var good = pages.Where(p => p != null).ToList();
                    if (problem is null && good.Count == 0) problem = "No pages were drawn.";
                    if (problem is null)
                        await Task.Run(() => ScriptPrint.Write(script!, heading, layers, good!, file));
                }
            }
            catch (Exception ex)
            {
                problem = ex.Message;
            }
            finally
            {
                // The flag is cleared in finally so that a timeout or an exception still allows a
                // later print.
                _printingScript = false;
            }
            if (problem != null)
            {
                Log.Warn("Script print failed: " + problem);
                await Dialogs.Tell(owner, "Print the script", "The script couldn't be printed:\n" + problem);
                return;
            }
            Log.Info("Script printed: " + file);
            await OfferToOpenAsync(owner, "Print the script", "The printed script is ready.", file);
        }

        // The cue-list shortcuts work on the selection.
        List<CueItem> ShortcutCues() => SelectedCues();

        void EditSelectedCue()
        {
            // Only the first selected cue is edited; with nothing selected, nothing happens.
            var cue = ShortcutCues().FirstOrDefault();
            if (cue != null) EditCueAsync(cue);
        }

        void RehearseSelectedCue() { var cue = ShortcutCues().FirstOrDefault(); if (cue != null) OpenRehearsal(cue); }

        // Sets the selected cues (not containers) back to the defaults, or to a chosen defaults profile.
        async System.Threading.Tasks.Task ApplyDefaultsToSelectedAsync()
        {
            // Containers are left out, and the method stops at once if the user is not a designer
            // or no plain cues are selected.
            if (!DesignerOnly()) return;
            var cues = ShortcutCues().Where(c => !c.IsContainer).ToList();
            if (cues.Count == 0) return;

            var s = AppSettings.Current;
            AppSettings? from = null;
            // When defaults profiles exist, a picker chooses one; the chosen profile is applied
            // over the current settings, and the name is remembered as the next preselection.
            // Without profiles, the user just confirms a reset to the current defaults.
            if (s.DefaultsProfiles != null && s.DefaultsProfiles.Count > 0)
            {
                var win = new ImportProfileWindow(s.DefaultsProfiles, cues.Count, _lastImportProfile);
                await win.ShowDialog(this);
                if (!win.Picked) return;
                _lastImportProfile = win.Chosen?.Name ?? "";
                from = win.Chosen?.Over(s);
            }
            else
            {
                var what = cues.Count == 1 ? "\"" + cues[0].DisplayName + "\"" : $"these {cues.Count} cues";
                var answer = await Dialogs.Ask(this, "Defaults",
                    "Set " + what + " to the defaults?\n\nPlay mode, fades, volume, start options, ducking, post-wait, GO lock and the MIDI / DMX triggers go back to Settings → Defaults. The file, trim, notes and name stay. (⌘Z undoes this.)",
                    new Choice("yes", "Set to defaults", primary: true),
                    new Choice("no", "Cancel", cancel: true));
                if (answer != "yes") return;
            }

            // The undo checkpoint is taken before any cue changes, so one undo step restores every
            // cue in the batch.
            Checkpoint(cues.Count == 1 ? "Set to defaults" : "Set cues to defaults");
            var source = from ?? s;
            foreach (var cue in cues)
            {
                // When the source's NewMidiOn or NewDmxOn is set, the cue's trigger is switched
                // off before ApplyDefaults runs.
                if (source.NewMidiOn) cue.Triggers.MidiEnabled = false;
                if (source.NewDmxOn) cue.Triggers.DmxEnabled = false;
                ApplyDefaults(cue, false, from);
            }
            // The rows are rebuilt, then each row's time text is reset to the cue's idle text, so
            // no stale running time stays on screen.
            RebuildRows();
            foreach (var row in _rows)
                row.TimeText = row.Cue.IdleTimeText;
            MarkDirty();
            _status.Text = cues.Count == 1 ? "Cue set to the defaults" : $"{cues.Count} cues set to the defaults";
        }

        public bool IsClosing { get; private set; }

        bool ScriptShowing => _scriptWindow is { IsVisible: true };

        // A document's script fields, after a load or an import: clears the page
        // to nothing if it has no script. Relative path is the portable one,
        // so a loaded show finds its script again on another machine.
        void LoadScriptFields(PlaylistDocument doc, string showPath)
        {
            // Every script field is reset first, so a show without a script does not keep the
            // previous show's file, hidden pages or set.
            _scriptFile = null;
            _scriptHidden.Clear();
            // A blank master set name becomes Main.
            _scriptMasterSet = string.IsNullOrWhiteSpace(doc.ScriptMasterSet) ? "Main" : doc.ScriptMasterSet;
            if (!string.IsNullOrWhiteSpace(doc.ScriptFile) || !string.IsNullOrWhiteSpace(doc.ScriptRelativePath))
                _scriptFile = PlaylistDocument.ResolvePath(doc.ScriptFile, doc.ScriptRelativePath, showPath) ?? doc.ScriptFile;
            if (doc.ScriptHiddenPages is { Count: > 0 }) _scriptHidden.AddRange(doc.ScriptHiddenPages);
            // The host is notified last, after all the fields are consistent.
            _scriptHost?.ScriptChanged();
        }

        // The view stays closed until the operator asks, so nothing runs until then.
        void SetUpScriptView()
        {
            // Only the host is created here; the page server and the window wait until
            // OpenScriptView.
            _scriptHost = new ScriptViewHost(this, _runner);
        }

        public void OpenScriptView()
        {
            // Without the Ultimate edition, only a locked-feature message appears in the status
            // bar.
            if (!Features.Ultimate)
            { _status.Text = Features.LockedText("Script View", Edition.Ultimate); return; }
            try
            {
                // The page server is created once. Its incoming messages go to the host, and the
                // host's Post is wired back to the server so both directions use the same server.
                if (_scriptServer is null)
                {
                    var dir = Path.Combine(AppContext.BaseDirectory, "ScriptViewer");
                    _scriptServer = new Platform.ScriptPageServer(dir);
                    _scriptServer.MessageReceived += json => _scriptHost!.Handle(json);
                    _scriptHost!.Post = _scriptServer.Post;
                }
                // The window is created once and reused, since CloseScriptView only hides it.
                _scriptWindow ??= new ScriptViewWindow(this, _scriptServer.Url);
                _scriptWindow.Show();
                _scriptWindow.Activate();
                Log.Info("Script View opened.");
            }
            catch (Exception ex)
            {
                Log.Warn("Script View couldn't open.", ex);
                _status.Text = "Script View couldn't open: " + ex.Message;
            }
        }

        public void CloseScriptView()
        {
            if (_scriptWindow is null) return;
            // Hiding instead of closing keeps the window and its page loaded for the next open.
            _scriptWindow.Hide();
            Activate();                               // back to the cue list, not a blank desktop
        }

        void DisposeScriptView()
        {
            // IsClosing is set before shutdown starts so code that reads it can tell the app is
            // closing. Any exception during the close is swallowed so shutdown goes on.
            IsClosing = true;
            try
            {
                _scriptWindow?.StopTicking();
                _scriptWindow?.Close();
                _scriptServer?.Dispose();
            }
            catch { }
        }

        void ServiceScriptView()
        {
            // The host is ticked only once the server exists, which means the view has been opened
            // at least once.
            if (_scriptHost != null && _scriptServer != null)
                _scriptHost.Tick();      // also while the window is hidden
        }

        // ---- IScriptViewApp ------------------------------------------------
        string? IScriptViewApp.ScriptFile => _scriptFile;
        public bool IsDesigner => Access.IsDesigner;
        public string ScriptMasterSet
        {
            get => _scriptMasterSet;
            // The name is cleaned before it is stored.
            set { _scriptMasterSet = ScriptMarks.CleanName(value); MarkDirty(); }   // a set change is document data: dirty, like adding a note
        }
        List<int> IScriptViewApp.ScriptHiddenPages => _scriptHidden;

        public void HideScriptPage(int pageNumber)
        {
            // Duplicates are ignored and the list is kept sorted, so hiding 7 and then 3 gives [3,
            // 7].
            if (_scriptHidden.Contains(pageNumber)) return;
            _scriptHidden.Add(pageNumber); _scriptHidden.Sort();
            MarkDirty();
        }

        public void RestoreScriptPages()
        {
            // Restoring an empty list does nothing, so the document is not marked changed.
            if (_scriptHidden.Count == 0) return;
            _scriptHidden.Clear();
            MarkDirty();
        }

        public void MarksNotSaved()
            => _status.Text = "⚠ The script notes couldn't be saved (check that the script's folder can be written to).";

        // The marks page on screen.
        public void ScriptPageShown(int pageNumber, string tabName, int pageCount) { _scriptPage = pageNumber; _scriptTab = tabName ?? ""; }

        public void ScriptFire(string action, string? id = null)
        {
            // Every action is refused while BackupBlocks is true. Unknown action names fall
            // through the switch and do nothing.
            if (BackupBlocks()) return;
            switch (action)
            {
                case "cue": {
                        var cue = _runner.Cues.FirstOrDefault(c => c.CueId == id);
                        // The cue is looked up by ID each time, so a cue deleted since the view
                        // drew it is ignored.
                        if (cue is null) return;                 // deleted under us
                        // The playhead moves to the cue before it fires, so the following GO
                        // continues from there.
                        _runner.Playhead = cue;
                        _runner.Fire(cue, true);
                        break;
                    }
                case "hit": {
                        var hit = _runner.Hits.FirstOrDefault(h => h.CueId == id);
                        if (hit is null) return;
                        _runner.FireHit(hit);
                        break;
                    }
                case "go": _runner.Go(); break;
                case "stop": _runner.Stop(); break;
                case "pause": _runner.TogglePause(); break;
                case "panic": _runner.Panic(AppSettings.Current.PanicFadeSec); break;
                case "dim":
                    _master.DimActive = !_master.DimActive;
                    // The dim button's colour is set here by hand.
                    _btnDim.Background = _master.DimActive ? DimOn : TabBack;
                    break;
                case "mute":
                    // With mute disabled in settings, this can still unmute but can never mute.
                    if (AppSettings.Current.DisableMute && !_master.Muted) break;
                    _master.Muted = !_master.Muted;
                    break;
                // Hits are faded out over the show transition time, but never faster than 0.05 s,
                // so a zero transition still fades briefly.
                case "stophits": _hitEngine.PanicAll(Math.Max(0.05, _show.TransitionSec)); break;
            }
        }

        void IScriptViewApp.Fire(string action, string id) => ScriptFire(action, id);
        void IScriptViewApp.Key(string code, bool shift, bool ctrl, bool alt)
            => HandleKeyCode(Platform.MacKeys.FromBrowserCode(code, shift, ctrl, alt));

        public bool HandleShowKey(Key key, KeyModifiers mods)
        {
            // F12 with no modifiers closes the view before any key translation.
            if (key == Key.F12 && mods == KeyModifiers.None) { CloseScriptView(); return true; }
            if (mods.HasFlag(KeyModifiers.Meta))
            {
                // With ⌘ held only ⌘J is handled here: it closes the view.
                if (key == Key.J) { CloseScriptView(); return true; }
                return false;
            }
            return HandleKeyCode(Platform.MacKeys.From(key, mods));
        }

        /// <summary>
        /// Keyboard triggers on cues are checked first and take any key they match. After that the
        /// custom pause key is checked, then the fixed keys.
        /// </summary>
        bool HandleKeyCode(KeyCode code)
        {
            if (code == KeyCode.None) return false;

            if (_runner.DispatchTriggers(c => TriggerRules.Key(c, code))) return true;   // keyboard triggers

            var s = AppSettings.Current;
            // A configured pause key is used up even when BackupBlocks stops it from pausing.
            if (s.PauseKey != KeyCode.None && code == s.PauseKey)
            { if (!BackupBlocks()) _runner.TogglePause(); return true; }

            switch (code)
            {
                case KeyCode.Space:   if (!s.GoSpace) break;        if (BackupBlocks()) return true; _runner.Go(); return true;
                // Enter and numpad Enter arrive as the same code here, so either setting turns on
                // GO for it.
                case KeyCode.Enter:   if (!s.GoEnter && !s.GoNumpadEnter) break; if (BackupBlocks()) return true; _runner.Go(); return true;
                case KeyCode.Add:     if (!s.GoNumpadPlus) break;   if (BackupBlocks()) return true; _runner.Go(); return true;
                // Escape is always used up, even when Escape-stop is disabled or blocked.
                case KeyCode.Escape:  if (!s.DisableEscStop && !BackupBlocks()) _runner.Stop(); return true;
                case KeyCode.F12:     CloseScriptView(); return true;
                // The arrow keys move the playhead without checking BackupBlocks.
                case KeyCode.Up:      _runner.StepPlayhead(-1); return true;
                case KeyCode.Down:    _runner.StepPlayhead(1); return true;
            }
            return false;
        }

        // ---- Script View ⇄ timer panel --------------------------------------

        public void ShowTimerToggle() => _show.Timer.Pause(_show.Timer.IsRunning);   // the panel's Pause toggles
        public void ShowTimerLap() => _show.Timer.Lap();
        public void ShowTimerEnd() => _show.Timer.EndPart();

        public void ScriptSetMaster(double db)
        {
            if (BackupBlocks()) return;
            // The level is clamped to the fader's range before it is set; with a range of -60 to
            // +10, a request of 20 dB becomes 10.
            _masterFader.Value = Math.Max(_masterFader.Minimum, Math.Min(_masterFader.Maximum, db));
        }

        public void ScriptSetTransition(double sec)
        {
            // Seconds are clamped to the slider's range in the same way as the master level.
            _transitionSlider.Value = Math.Max(_transitionSlider.Minimum, Math.Min(_transitionSlider.Maximum, sec));
        }

        public double MasterMinDb => _masterFader.Minimum;
    }
}
