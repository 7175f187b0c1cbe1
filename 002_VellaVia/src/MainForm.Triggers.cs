/*
 * Runs the console's live operation: a UI timer tick polls the playback engine, redraws each row's
 * progress, fires follows and clock triggers, publishes OSC status and refreshes the status strip,
 * GO button and network and timecode displays. MIDI notes, timecode (MTC, LTC and a loopback
 * receiver), wall-clock time and OSC messages each produce a matcher function. DispatchTriggers
 * runs that matcher against every playlist row and every hit button, and hands each match to
 * RunTrigger or RunHitTrigger. OSC messages first try the custom addresses stored on cues, then
 * fall back to routing by their first path segment. Backup following and the stage lock keep
 * remote sources from firing anything.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NAudio.Wave;
using NAudio.Midi;

namespace VellaVia
{
    public partial class MainForm : Form, IStageConsole
    {
        // ---------------- transport state and buttons ----------------

        private void UpdateTransportState()
        {
            // Recomputes the transport buttons from engine state, then refreshes the status strip
            // and the GO button, so callers that change playback end with a consistent toolbar.
            var playing = _engine.IsPlaying;
            btnStop.Enabled = playing || _hitEngine.IsPlaying || _pendingFollows.Count > 0; // pending follows count too
            btnPause.Enabled = playing;
            // One button serves as both pause and resume: its caption follows the engine's paused
            // flag.
            btnPause.Text = _engine.IsPaused ? "▶  RESUME" : "❚❚  PAUSE";
            // GO is available while there is a next cue, or to resume a paused engine
            btnPlay.Enabled = FirstEnabledFrom(_playheadRow) != null || _engine.IsPaused;
            UpdateStatusLine();
            UpdateGoButton();
        }

        /// <summary>
        /// Turns the one-line status label into a two-line strip by growing the transport row and
        /// embedding a StatusLines control inside lblStatus.
        /// </summary>
        private void AddStatusLines()
        {
            // transport and status strip grows to two lines — everything below moves down
            var extra = LogicalToDeviceUnits(44);
            // The old row height is read before it is overwritten, so the table grows only by the
            // difference. For example, an old row of 30 px and a new one of 44 px adds 14 px, and
            // an old row already taller than the new height adds nothing because of Math.Max.
            var originalRow = Convert.ToInt32(tlpTransport.RowStyles[0].Height);
            tlpTransport.RowStyles[0].Height = extra;
            tlpTransport.Height += Math.Max(0, extra - originalRow);

            lblStatus.Text = ""; // the new two-line strip replaces the old one-line text
            _statusLines = new StatusLines { Dock = DockStyle.Fill };
            // The strip is a filling child of lblStatus, so it takes the label's place without
            // changing the table layout; BringToFront keeps it above any other child of the label.
            lblStatus.Controls.Add(_statusLines);
            _statusLines.BringToFront();
            UpdateStatusLine(); // fill the strip right away
        }

        private void UpdateStatusLine()
        {
            // the busy text goes to the busy bar
            if (_busyBar != null) _busyBar.Caption = _busyText ?? "";
            // Until AddStatusLines has created the strip, only the busy bar caption is kept
            // current.
            if (_statusLines == null) return;
            var active = GetRows();
            // The now-playing line names the last row in playlist order that has a live voice, so
            // when two cues overlap the lower one is shown.
            var runner = active.LastOrDefault(pr => _engine.GetVoice(pr.Cue) != null);
            var nowLine = runner == null ? "" : $"{runner.Number}  ·  {runner.Cue.DisplayName}" + (_engine.IsPaused ? "     PAUSED" : "");

            // A null target means FirstEnabledFrom found nothing from the playhead onward, which
            // becomes either "Playlist empty" or the end-of-playlist hint depending on the row
            // count.
            var target = FirstEnabledFrom(_playheadRow);
            string nextLine = null;
            var nextCountdown = "";
            if (target == null)
            {
                nextLine = active.Count == 0 ? "Playlist empty" : "End of playlist — double-click a cue to play it, or right-click → Set as next cue";
            }
            else
            {
                nextLine = $"{target.Number}  ·  {target.Cue.DisplayName}";
                var until = SecondsUntilAutoStart(target);
                // A null countdown means nothing will start the next cue automatically, shown as
                // MANUAL START; a vamping voice overrides both because it waits for GO.
                nextCountdown = until.HasValue ? "in " + FormatCountdown(until.Value) : "MANUAL START";
                if (_engine.ActiveVoices.Any(x => x.IsVamping)) nextCountdown = "AFTER THE VAMP (GO)";
            }

            // Warnings that are Insert-ed at index 0 read first: with mute and a lost device both
            // active, the device warning ends up ahead of MUTED.
            var lower = new List<string>();
            if (_master.Muted) lower.Insert(0, "🔇 MUTED");
            if (_master.IsDucking) lower.Add("DUCKING");
            if (_collectStatus != null) lower.Add(_collectStatus);              // the Collect recorder's own state
            // The message is shown until its expiry time and is cleared here the first time a
            // refresh finds it expired.
            if (_ytMessage != null) { if (DateTime.Now < _ytMessageUntil) lower.Add(_ytMessage); else _ytMessage = null; } // YouTube status messages show until they expire
            var missing = MissingCount();
            // One missing file reads "1 MISSING FILE", three read "3 MISSING FILES".
            if (missing > 0) lower.Add($"⚠ {missing} MISSING FILE{(missing == 1 ? "" : "S")} — RELINK");
            // the main output bus lost its device - the status strip is where the operator sees it
            var busSelf = AudioSystem.MainBus;
            // The lost-device warning is left out for the ASIO backend.
            if (busSelf != null && busSelf.IsLost && busSelf.Backend != AudioBackend.Asio) lower.Insert(0, "⚠ AUDIO DEVICE LOST — show still running, reconnecting…");
            // The last argument flags the strip as a warning whenever files are missing or the
            // non-ASIO main bus is lost.
            _statusLines.SetLines(nowLine, nextLine, nextCountdown, string.Join("     ·     ", lower), missing > 0 || (busSelf != null && busSelf.IsLost && busSelf.Backend != AudioBackend.Asio));
        }

        /// <summary>
        /// Returns seconds until the target starts by itself, or null if it will not start
        /// automatically. A pending follow or start-next counter on the previous enabled cue takes
        /// precedence; otherwise the time comes from the previous cue's voice.
        /// </summary>
        private double? SecondsUntilAutoStart(CueRow target)
        {
            var prev = PreviousEnabledRow(target);
            if (prev == null) return null;
            var pending = _show.PendingFollowAfter(prev.Cue) ?? _show.PendingStartNextAfter(prev.Cue);
            if (pending != null) return Math.Max(0, pending.Remaining);
            if (!prev.Cue.PlaysNext) return null;
            var v = _engine.GetVoice(prev.Cue);
            // no countdown for a paused, already followed or endlessly looping previous cue
            if (v == null || v.IsPaused || v.FollowFired || v.TotalPasses == 0) return null;
            var single = v.Length.TotalSeconds;
            // Full passes still to come plus the rest of the current pass. Example: length 10 s, 3
            // passes, on pass 2 with 4 s elapsed gives (3−2)·10 + (10−4) = 16 s; a post-wait of 2
            // s then makes 18 s.
            var remaining = Math.Max(0, v.TotalPasses - v.CurrentPass) * single + Math.Max(0.0, single - v.Elapsed.TotalSeconds);
            return Math.Max(0.0, remaining + prev.Cue.PostWaitSec);
        }

        private static string FormatCountdown(double seconds)
        {
            // Rounds up so a countdown never shows 0:00 while time remains: 0.2 s shows 0:01, 59.1
            // s shows 1:00, and 3725.3 s becomes 3726 s, shown as 1:02:06.
            var t = TimeSpan.FromSeconds(Math.Ceiling(Math.Max(0, seconds)));
            return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
        }

        // GO button: locked while something is preparing, shows the time left
        private void UpdateGoButton()
        {
            // BACKUP is active: the green GO becomes a clearly marked BACKUP button
            if (BackupFollowing)
            {
                // In backup mode the button only shows BACKUP, and the lock state is not evaluated
                // at all.
                var blue = Color.FromArgb(40, 70, 130);
                // Each property is written only when it differs, because this runs on every timer
                // tick.
                if (btnPlay.Text != "BACKUP") btnPlay.Text = "BACKUP";
                if (btnPlay.BackColor != blue) btnPlay.BackColor = blue;
                return;
            }
            double eta = 0;
            CueItem etaCue = null;
            // The lock is never applied while the engine is paused, so GO stays usable for
            // resuming. IsGoLocked fills in the time left and the cue responsible by ref.
            var locked = !_engine.IsPaused && IsGoLocked(ref eta, ref etaCue);

            var vamping = _engine.ActiveVoices.Any(x => x.IsVamping);
            // Order of choice: a vamp gives END VAMP, no lock gives GO, an infinite wait gives a
            // bare LOCKED, and otherwise the time left is shown with one decimal, so an eta of
            // 2.34 reads "LOCKED  2.3".
            var text = vamping ? "⏭  END VAMP" : !locked ? "▶  GO" : double.IsInfinity(eta) ? "LOCKED" : $"LOCKED  {eta:0.0}";
            if (vamping) locked = false; // the vamp end is the release, it is not locked

            var color = locked ? Theme.GoLocked : Color.FromArgb(32, 150, 72);
            if (btnPlay.Text != text) btnPlay.Text = text;
            if (btnPlay.BackColor != color) btnPlay.BackColor = color;
        }

        // ---------------- UI timer ----------------

        private void tmrUi_Tick(object sender, EventArgs e)
        {
            // The engine is serviced first, ahead of everything below that reads voice state.
            _engine.Service();
            // The protected-mode tick and the engine reattach run only while a protection object
            // exists.
            if (_protected != null)
            {
                _protected.Tick(_master, _engine, _hitEngine);
                ServiceEngineReattach();
            }
            ServiceRecovery(); // a lost main bus reconnects in the background
            // _statusTick counts timer ticks. It drives the work that runs every fourth tick here
            // and in the wait-countdown refresh further down.
            _statusTick++;
            if (_statusTick % 4 == 0) UpdateStatusLine();
            SyncListScroll();
            ServiceYouTube();                 // keep the YouTube window in step with the playing cue
            PreloadNextYouTube();             // the next YouTube cue is pre-loaded while the current one plays
            CloseIdleYouTubeWindow();         // an idle YouTube window is released
            // the YouTube window must not keep the focus: hand it back to the console once no mouse button is held
            if (_yt != null && Form.ActiveForm == _yt && Control.MouseButtons == MouseButtons.None) ConsoleWindow().Activate();

            // dt is the measured time since the previous tick from _clock, not an assumed timer
            // interval. Ticks at 10.00 s and 10.05 s give the follow counters 0.05 s.
            var now = _clock.Elapsed.TotalSeconds;
            var dt = now - _lastTickSec;
            _lastTickSec = now;

            ServiceBackup();                  // backup reception

            ServiceShowControlKeyframes();    // the show-control automation lane
            ServiceFileChanges(now);          // cue files changed on disk

            // re-prepare the hit buttons every 1.5 s
            if (now - _hitsPreparedAtSec >= 1.5) { _hitsPreparedAtSec = now; PrepareHits(); }

            // the name bar clock
            if (_nameBar != null) _nameBar.ClockText = DateTime.Now.ToString("T");

            // While Backup is running the console only mirrors the active console: displays, no own
            // follows, no own countdowns
            var backupDisplayOnly = BackupFollowing;
            var earlyFollows = new List<CueRow>(); // fire OUTSIDE the enumeration: firing another cue removes the previous voice from the collection

            // playback progress of every row
            foreach (var row in GetRows())
            {
                var cue = row.Cue;
                var v = _engine.GetVoice(cue);
                // A row without a voice shows as stopped, with the cue's idle time text instead of
                // a countdown.
                if (v == null)
                {
                    row.SetPlayState(false, false, 0, IdleTimeText(cue));
                    continue;
                }
                var len = v.Length.TotalSeconds;
                // Progress is a fraction of the pass: 30 s elapsed of 120 s gives 0.25. A zero
                // length gives 0 instead of dividing by zero.
                var pos = len > 0 ? v.Elapsed.TotalSeconds / len : 0;
                // Endless loops show "∞" and the pass count, multi-pass cues show "current/total"
                // with the current pass capped at the total, single passes show nothing extra; the
                // remaining time of the pass follows after a minus sign.
                var time = (v.TotalPasses == 0 ? "∞ " + v.CurrentPass + "   " : v.TotalPasses > 1 ? Math.Min(v.CurrentPass, v.TotalPasses) + "/" + v.TotalPasses + "   " : "") + "-" + Theme.FormatTime(v.Length - v.Elapsed);
                // Rows for that cue type may replace the position and time text through the ref
                // arguments.
                if (cue.IsYouTube) YouTubeRowProgress(v, ref pos, ref time);
                row.SetPlayState(true, v.IsPaused, pos, time);

                // collect early follows to fire OUTSIDE the enumeration: firing another cue removes the previous
                // voice from the collection. During backup the shadow voice does not fire.
                if (!backupDisplayOnly && _show.CheckEarlyFollow(v))
                    earlyFollows.Add(row);
            }
            // Early follows collected in the loop fire only now, after the enumeration of rows has
            // finished.
            foreach (var row in earlyFollows) FireFollow(row);
            UpdateContainerRows();

            // the timecode generator runs independently of the show
            ServiceTimecodeOutput();
            ServiceTimecodeLoopback(); // what we emit, we receive on the input

            // follow counters: count down and fire afterwards, skipped during backup
            if (!backupDisplayOnly) _show.CountDownFollows(dt, p =>
            {
                var cue = p.Source;
                if (p.WithStart) Log.Info($"\"{cue.DisplayName}\" started {cue.StartNextDelaySec:0.0#} s ago: \"Start the next cue as well\" starts the next cue.");
                else Log.Info($"Post-wait done after \"{cue.DisplayName}\": the next cue starts.");
                FireFollow(FindRow(cue));
            });
            if (_statusTick % 4 == 0) UpdateWaitCountdowns();

            // clock-time and date triggers
            CheckClockTriggers();

            // OSC status output at the configured rate, a full frame every second
            if (_oscOut.IsActive && _outputSettings != null && (now - _lastOutputSec) >= 1.0 / Math.Max(1, _outputSettings.OscOutRate))
            {
                _lastOutputSec = now;
                var full = now - _lastFullOutputSec >= 1.0;
                if (full) _lastFullOutputSec = now;
                PublishStatus(full);
            }

            UpdateTimecodeDisplay();
            UpdateShowTimerDisplay();
            UpdateHitPlayStates();

            // The output peaks drive the meter and are also kept in the _lastPeak fields.
            float pl = 0, pr = 0;
            _master.GetOutputPeak(out pl, out pr);
            meterOutput.SetPeaks(pl, pr);
            _lastPeakL = pl;
            _lastPeakR = pr;

            btnStop.Enabled = _engine.IsPlaying || _hitEngine.IsPlaying || _pendingFollows.Count > 0; // pending follows count too
            UpdateStatusLine();
            UpdateGoButton();
        }

        // ---------------- triggers ----------------

        // Running a trigger: play, stop or panic-stop the cue. Disabled cues ignore triggers.
        private void RunTrigger(CueRow row, TriggerAction action)
        {
            // Dispatches one action to a playlist row. Both Stop and Panic cancel the follows
            // pending from this row before stopping the cue.
            if (row == null || row.IsDisposed || row.Cue.Disabled) return; // remote sources may fire cues — trigger actions refuse on disabled cues
            switch (action)
            {
                case TriggerAction.Start: FireRow(row, false); break;
                case TriggerAction.Stop: CancelFollowsFrom(row); _engine.StopCue(row.Cue); break;
                // Panic uses the fade time from settings rather than a hard stop.
                case TriggerAction.Panic: CancelFollowsFrom(row); _engine.PanicCue(row.Cue, Settings.PanicFadeSec); break;
            }
            UpdateTransportState();
        }

        private void RunHitTrigger(HitButton b, TriggerAction action)
        {
            // Hit buttons carry their cue in Tag. Unlike playlist rows, hits with a missing file
            // are also refused here.
            if (b == null || b.IsDisposed) return;
            var cue = (CueItem)b.Tag;
            if (cue.Disabled || cue.IsMissing) return; // trigger paths may fire remotely, not blocked via the UI
            switch (action)
            {
                case TriggerAction.Start: FireHit(b, false); break;
                case TriggerAction.Stop: StopHit(cue); break;
                case TriggerAction.Panic: _hitEngine.PanicCue(cue, Settings.PanicFadeSec); break;
            }
            UpdateTransportState();
        }

        // runs EVERY match, rows and hit buttons alike
        private bool DispatchTriggers(Func<CueItem, TriggerAction?> test)
        {
            // Tests every row and then every hit button against the matcher, and runs all matches
            // rather than stopping at the first. The return value tells the caller whether
            // anything matched.
            if (BackupFollowing) return false; // Backup mirrors the active console
            var matched = false;
            foreach (var row in GetRows())
            {
                var action = test(row.Cue);
                if (action == null) continue;
                // A row counts as matched even when RunTrigger then refuses it as disabled, so a
                // match on a disabled cue still returns true.
                RunTrigger(row, action.Value);
                matched = true;
            }
            foreach (var b in GetHitButtons())
            {
                var action = test((CueItem)b.Tag);
                if (action == null) continue;
                RunHitTrigger(b, action.Value);
                matched = true;
            }
            return matched;
        }

        /// <summary>
        /// Thin wrapper so trigger lambdas can call TriggerRules.MatchIf directly.
        /// </summary>
        private static TriggerAction? MatchIf(bool condition, TriggerAction action) => TriggerRules.MatchIf(condition, action);

        private void Midi_NoteOn(int channel, int note, int velocity)
        {
            if (RemoteBlockedByLock) return; // remote cannot trigger while Stage is locked
            // The note also goes to the timecode output path after the lock check; only the
            // trigger dispatch is blocked while backup is following.
            TimecodeOutMidiNote(note);
            DispatchTriggers(c => TriggerRules.MidiNote(c, channel, note));
        }

        // MTC/LTC reception forward only when it is the SELECTED timecode source at the moment
        private void Midi_MtcReceived(TimecodeValue tc, bool continuous)
        {
            // MTC passes its own continuity flag through, while LTC frames below are always
            // delivered as continuous.
            if (Settings.TimecodeSource == TimecodeSource.Mtc) _tc.Deliver(tc, continuous);
        }

        private void Ltc_FrameDecoded(TimecodeValue tc)
        {
            if (Settings.TimecodeSource == TimecodeSource.Ltc) _tc.Deliver(tc, true);
        }

        // Incoming timecode: evaluate the timecode triggers of the rows
        private void Timecode_Received(TimecodeValue tc, bool continuous)
        {
            // _tcWatch.Next returns a matcher when the new timecode crosses trigger points, or
            // null when nothing is due.
            if (!Features.Timecode) return; // no receiver, no triggers
            var matcher = _tcWatch.Next(tc, continuous, false, Features.Ultimate);
            if (matcher != null) DispatchTriggers(matcher);
            UpdateTimecodeDisplay();
        }

        // Incoming LOOP timecode: a second receiver with its own watch list, ULTIMATE only
        private void TimecodeLoop_Received(TimecodeValue tc, bool continuous)
        {
            // The loop receiver uses its own watch list, with different flags passed to Next than
            // the main receiver.
            if (!Features.Ultimate) return;
            var matcher = _tcLoopWatch.Next(tc, continuous, true, true);
            if (matcher != null) DispatchTriggers(matcher);
        }

        private void CheckClockTriggers()
        {
            // The wall-clock watch is polled on every UI tick with the current time of day, and
            // dispatches whatever matcher it returns.
            if (!Features.WallClock) return;
            var matcher = _clockWatch.Next(DateTime.Now.TimeOfDay);
            if (matcher != null) DispatchTriggers(matcher);
        }

        // ---------------- stage displays (only for operation, not editing) ----------------

        private void UpdateTimecodeDisplay()
        {
            // Display priority: live timecode, then an input problem, then waiting for a named
            // source, then no source at all.
            string tcText = "--:--:--:--", stateText = null;
            var tcColor = Theme.TextDim;
            if (_tc.HasTimecode)
            {
                var tc = _tc.LastTimecode;
                var running = _tc.IsRunning;
                tcText = tc.ToString();
                tcColor = running ? Theme.TcRunning : Theme.TcStopped;
                stateText = $"{_tc.SourceName} {tc.RateText.ToUpperInvariant()}  ·  {(running ? "RUNNING" : "STOPPED")}";
            }
            else if (_inputProblems.Length > 0)
            {
                stateText = "INPUT PROBLEM — SEE SETTINGS…"; tcColor = Theme.TcStopped;
            }
            else if (_tc.SourceName != null) stateText = "WAITING FOR " + _tc.SourceName;
            else stateText = "NO TIMECODE SOURCE";

            // Labels are written only on change, since this runs on every tick and on every
            // timecode delivery.
            if (lblTimecode.Text != tcText) lblTimecode.Text = tcText;
            if (lblTimecode.ForeColor != tcColor) lblTimecode.ForeColor = tcColor;
            if (lblTimecodeState.Text != stateText) lblTimecodeState.Text = stateText;
            UpdateNetworkStatus();
        }

        // Network status: OSC in and out, Art-Net DMX with universe and frame rate
        private void UpdateNetworkStatus()
        {
            // OSC IN flashes white briefly after a received message
            var s = Settings;
            // The OSC IN lamp shows white for 400 ms after the last received message, then returns
            // to the running color.
            var inActive = (DateTime.UtcNow - _lastOscInUtc).TotalMilliseconds < 400;
            if (_osc.IsListening) SetStatusLine(lblNetOscIn, $"●  OSC IN    :{s.OscPort}", inActive ? Color.White : Theme.TcRunning);
            else SetStatusLine(lblNetOscIn, "○  OSC IN    off", Theme.TextDim);

            if (_oscOut.IsActive) SetStatusLine(lblNetOscOut, "●  OSC OUT  → " + _oscOut.Destination, Theme.TcRunning);
            else SetStatusLine(lblNetOscOut, "○  OSC OUT  off", Theme.TextDim);

            if (_artNet.IsListening)
            {
                // DMX counts as live only with data and a frame within the last 2 s. The universe
                // reads net:subnet:universe, for example 0:0:1.
                var live = _artNet.HasData && _artNet.SecondsSinceFrame < 2.0;
                var uni = $"{s.ArtNetNet}:{s.ArtNetSubnet}:{s.ArtNetUniverse}";
                SetStatusLine(lblNetDmx, live ? $"●  DMX         {uni}  ·  {_artNet.FramesPerSecond} fps" : "●  DMX         " + uni + "  ·  no data", live ? Theme.TcRunning : Theme.TcStopped);
            }
            else SetStatusLine(lblNetDmx, "○  DMX         off", Theme.TextDim);
        }

        private static void SetStatusLine(Label lbl, string text, Color color)
        {
            if (lbl.Text != text) lbl.Text = text;
            if (lbl.ForeColor != color) lbl.ForeColor = color;
        }

        private void Osc_MessageReceived(OscMessage msg)
        {
            // The timestamp is taken before the lock and backup checks, so the IN lamp flashes
            // even for messages that are then refused.
            _lastOscInUtc = DateTime.UtcNow; // OSC IN lamp after a received message
            if (RemoteBlockedByLock) return; // Stage-Lock refuses remote
            if (BackupFollowing) return; // Backup mirrors the active console

            // custom osc address of a cue (normalised: a leading / does not matter)
            var address = OscMessage.Normalize(msg.Address);
            if (DispatchTriggers(c => MatchIf(c.Triggers.OscEnabled && !string.IsNullOrEmpty(c.Triggers.OscAddress)
                                              && OscMessage.Normalize(c.Triggers.OscAddress) == address, c.Triggers.OscAction)))
                return;

            // A message with no path segments is dropped without touching the transport state.
            var parts = msg.Parts();
            if (parts.Length == 0) return;
            // Routing goes by the first path segment; an unknown first segment does nothing beyond
            // the transport refresh.
            switch (parts[0])
            {
                case "cue":            // /cue/<n>[/play|start|restart|pause|resume|stop|panic|disable|enable|toggle|select|go|volume|pan|surround]
                    { if (parts.Length >= 2) HandleCueOsc(parts, msg); break; }
                case "hit":
                case "quickhit":       // /quickhit/<number | button name>[/play|start|restart|pause|resume|stop|panic|disable|enable|toggle|volume|pan]
                    { if (parts.Length >= 2) HandleHitOsc(parts, msg); break; }
                case "playlist":       // /playlist/<name>/select
                    { if (parts.Length >= 2) HandlePlaylistOsc(parts, msg); break; }
                case "timecode":       // /timecode/… console transport
                    HandleTimecodeOsc(parts, msg); break;
                case "script":         // /script/open|show|close|hide|exit|toggle|next|prev|previous|first|last|page/…|tab/…|shortcut/…|scroll/<direction>(/<amount>)
                    HandleScriptOsc(parts, msg); break;
                case "rehearsal":      // /rehearsal/…
                    HandleRehearsalOsc(parts, msg); break;
            }
            UpdateTransportState();
        }

        private void HandleScriptOsc(string[] parts, OscMessage msg)
        {
            // With no command segment the command is empty and matches no case.
            var command = parts.Length >= 2 ? parts[1] : "";
            var open = _scriptView != null && !_scriptView.IsDisposed && _scriptView.Visible;
            // Toggle becomes open or close depending on whether the script view is visible now.
            if (command == "toggle") command = open ? "close" : "open";
            if (command == "open" || command == "show")
            {
                if (open) _scriptView.Activate();
                else if (!_consoleLocked && Features.Ultimate) OpenScriptView();
                return;
            }
            if (command == "close" || command == "hide" || command == "exit")
            {
                if (open) _scriptView.ExitToMain();
                return;
            }
            // Navigation and scrolling need an open, visible view.
            if (!open) return;

            // An argument can come from three places: the first string argument, a numeric
            // argument (integral or not), or later path segments.
            var text = msg.FirstString();
            double number = 0;
            var integral = false;
            var hasNumber = msg.TryGetNumber(out number, out integral);
            var arg = parts.Length >= 3 ? parts[2] : "";
            switch (command)
            {
                case "next":
                case "prev":
                case "previous":
                case "first":
                case "last":
                    _scriptView.Navigate(command, "");
                    break;
                case "page":
                    switch (arg)
                    {
                        case "next":
                        case "prev":
                        case "previous":
                        case "first":
                        case "last":
                            _scriptView.Navigate(arg, "");
                            break;
                        case "tab":
                        case "shortcut":
                            {
                                // Tab name precedence: path segments after the fourth joined with
                                // spaces (/script/page/tab/act/two gives "act two"), else the
                                // rounded number (2.6 gives "3"), else the string argument.
                                var tab = parts.Length >= 4 ? string.Join(" ", parts.Skip(3)) : hasNumber ? ((int)Math.Round(number)).ToString() : text;
                                _scriptView.Navigate("tab", tab);
                                break;
                            }
                        case "":
                            // A bare /script/page acts only on a numeric argument and is ignored
                            // without one.
                            if (hasNumber) _scriptView.Navigate("page", ((int)Math.Round(number)).ToString());
                            break;
                        default:
                            // Any other segment is passed on as the page: /script/page/12
                            // navigates to page "12".
                            _scriptView.Navigate("page", arg);
                            break;
                    }
                    break;
                case "tab":
                case "shortcut":
                    {
                        // Same precedence as the page form, but segments start at index 2; a blank
                        // result is refused here.
                        var tab = parts.Length >= 3 ? string.Join(" ", parts.Skip(2)) : hasNumber ? ((int)Math.Round(number)).ToString() : text;
                        if (string.IsNullOrWhiteSpace(tab)) return;
                        _scriptView.Navigate("tab", tab);
                        break;
                    }
                case "scroll":
                    {
                        // The amount comes from the fourth path segment, else a number printed in
                        // invariant culture (0.5 stays "0.5"), else the string argument. A null
                        // amount is passed as an empty string, and a direction segment is
                        // required.
                        var amount = parts.Length >= 4 ? parts[3] : hasNumber ? number.ToString(CultureInfo.InvariantCulture) : text;
                        if (arg.Length > 0) _scriptView.ScrollCommand(arg, amount ?? "");
                        break;
                    }
            }
        }

        private void HandleHitOsc(string[] parts, OscMessage msg)
        {
            var buttons = GetHitButtons();
            // Every button whose display name slugs to the key is a target, so buttons with
            // duplicate names all act together.
            var key = OscMessage.Slug(parts[1]);
            var targets = buttons.Where(b => OscMessage.Slug(((CueItem)b.Tag).DisplayName) == key).ToList();
            // The 1-based index is used only when no name matched, so a matching name wins over
            // the position; /quickhit/3 otherwise means the third button.
            if (targets.Count == 0 && int.TryParse(parts[1], out var index) && index >= 1 && index <= buttons.Count)
                targets.Add(buttons[index - 1]);

            // A bare /quickhit/<key> defaults to play.
            var command = parts.Length >= 3 ? parts[2] : "play";
            foreach (var b in targets)
            {
                var cue = (CueItem)b.Tag;
                switch (command)
                {
                    case "play":
                    case "start":
                        {
                            // Play resumes a paused voice, starts an idle hit and leaves a running
                            // one alone; restart always fires anew.
                            var v = _hitEngine.GetVoice(cue);
                            if (v != null && v.IsPaused) _hitEngine.ResumeCue(cue);
                            else if (v == null) FireHit(b, false);
                            break;
                        }
                    case "restart": FireHit(b, false); break;
                    case "pause": _hitEngine.PauseCue(cue); break;
                    case "resume": _hitEngine.ResumeCue(cue); break;
                    case "stop": RunHitTrigger(b, TriggerAction.Stop); break;
                    case "panic": RunHitTrigger(b, TriggerAction.Panic); break;
                    case "disable":
                    case "enable":
                    case "toggle":
                        {
                            // Toggle flips the current state. An unchanged state breaks out early,
                            // so the button is not redrawn or marked dirty.
                            var disable = command == "toggle" ? !cue.Disabled : command == "disable";
                            if (cue.Disabled == disable) break;
                            cue.Disabled = disable;
                            UpdateHitButtonText(b);
                            MarkDirty();
                            break;
                        }
                    case "volume":
                        {
                            double db = 0;
                            // Steps of 1 dB or an absolute value, clamped to −60…+12 dB, so a
                            // request for 15 becomes 12.
                            if (!TryStepOrValue(parts, 3, msg, cue.VolumeDb, 1.0, ref db)) break;
                            cue.VolumeDb = Math.Max(-60.0, Math.Min(12.0, db));
                            MarkDirty();
                            break;
                        }
                    case "pan":
                        {
                            double pan = 0;
                            if (TryStepOrPan(parts, 3, msg, cue.Pan, ref pan))
                            {
                                cue.Pan = pan;
                                MarkDirty();
                            }
                            break;
                        }
                }
            }
        }

        private void HandleCueOsc(string[] parts, OscMessage msg)
        {
            // Cues are addressed only by their 1-based position in the current row list.
            // Non-numeric keys, 0 and numbers past the end are ignored, with no lookup by name.
            if (!int.TryParse(parts[1], out var number)) return;
            var rows = GetRows();
            if (number < 1 || number > rows.Count) return;
            var row = rows[number - 1];
            var cue = row.Cue;
            var command = parts.Length >= 3 ? parts[2] : "play";
            switch (command)
            {
                case "play":
                case "start":
                    {
                        // Play refuses disabled cues, resumes a paused voice, starts an idle cue
                        // and ignores one that is already running.
                        if (cue.Disabled) return;
                        var v = _engine.GetVoice(cue);
                        if (v != null && v.IsPaused) _engine.ResumeCue(cue);
                        else if (v == null) FireRow(row, false);
                        break;
                    }
                case "restart":
                    if (!cue.Disabled) FireRow(row, false);
                    break;
                // Pause and resume act on the voice without checking whether the cue is disabled.
                case "pause": _engine.PauseCue(cue); break;
                case "resume": _engine.ResumeCue(cue); break;
                case "stop": RunTrigger(row, TriggerAction.Stop); break;
                case "panic": RunTrigger(row, TriggerAction.Panic); break;
                case "disable":
                case "enable":
                case "toggle":
                    {
                        var disable = command == "toggle" ? !cue.Disabled : command == "disable";
                        if (cue.Disabled == disable) break;
                        cue.Disabled = disable;
                        // Disabling also cancels follows pending from this row before the row
                        // redraws from the cue.
                        if (disable) CancelFollowsFrom(row);
                        row.RefreshFromCue();
                        MarkDirty();
                        break;
                    }
                case "select":
                    SetPlayhead(row);
                    break;
                case "go":
                    // GO moves the playhead to the row first and then runs the same path as
                    // pressing GO.
                    SetPlayhead(row);
                    PlayPressed();
                    break;
                case "volume":
                    {
                        double db = 0;
                        if (!TryStepOrValue(parts, 3, msg, cue.VolumeDb, 1.0, ref db)) break;
                        // Same 1 dB step and −60…+12 dB clamp as for hits; the row is redrawn so
                        // the new level shows.
                        cue.VolumeDb = Math.Max(-60.0, Math.Min(12.0, db));
                        row.RefreshFromCue();
                        MarkDirty();
                        break;
                    }
                case "pan":
                    {
                        double pan = 0;
                        if (!TryStepOrPan(parts, 3, msg, cue.Pan, ref pan)) break;
                        cue.Pan = pan;
                        row.RefreshFromCue();
                        MarkDirty();
                        break;
                    }
                case "surround":
                    // The row is refreshed and marked dirty only when the surround change was
                    // applied.
                    if (ApplySurroundOsc(cue, parts, msg))
                    {
                        row.RefreshFromCue();
                        MarkDirty();
                    }
                    break;
            }
        }

        // /cue/<n>/surround[/x|y|width|lfe|front|middle|center|off] — values from the arguments or the path
        private static bool ApplySurroundOsc(CueItem cue, string[] parts, OscMessage msg)
        {
            // Routing is created on demand, so even a call that then returns false leaves a new
            // CueRouting on the cue.
            if (cue.Routing == null) cue.Routing = new CueRouting();
            var routing = cue.Routing;
            var values = new List<double>();
            // Accepts every numeric argument type and numeric strings parsed in invariant culture;
            // other argument types are skipped.
            foreach (var arg in msg.Args)
            {
                if (arg is int || arg is long || arg is float || arg is double)
                    values.Add(Convert.ToDouble(arg, CultureInfo.InvariantCulture));
                else if (arg is string && double.TryParse(Convert.ToString(arg), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                    values.Add(parsed);
            }
            // A value in the path is used only when there are no usable arguments:
            // /cue/4/surround/x/0.5 gives 0.5.
            if (values.Count == 0 && parts.Length >= 5 && double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var fromPath))
                values.Add(fromPath);

            var what = parts.Length >= 4 ? parts[3] : "";
            switch (what)
            {
                // The bare form needs two values, X then Y, each clamped to −1…1: arguments (0.5,
                // −2) give X 0.5 and Y −1.
                case "":
                    if (values.Count < 2) return false;
                    routing.X = Math.Max(-1.0, Math.Min(1.0, values[0]));
                    routing.Y = Math.Max(-1.0, Math.Min(1.0, values[1]));
                    break;
                case "x":
                    if (values.Count == 0) return false;
                    routing.X = Math.Max(-1.0, Math.Min(1.0, values[0]));
                    break;
                case "y":
                    if (values.Count == 0) return false;
                    routing.Y = Math.Max(-1.0, Math.Min(1.0, values[0]));
                    break;
                // Width and LFE return directly and leave the routing mode unchanged. The position
                // cases break out to the end, which switches the mode to Panner.
                case "width":
                    if (values.Count == 0) return false;
                    routing.Width = Math.Max(0.0, Math.Min(1.0, values[0]));
                    return true;
                case "lfe":
                    if (values.Count == 0) return false;
                    routing.LfeLevel = Math.Max(0.0, Math.Min(1.0, values[0]));
                    return true;
                case "front":
                    routing.X = 0;
                    routing.Y = 1;
                    break;
                case "middle":
                case "center":
                    routing.X = 0;
                    routing.Y = 0;
                    break;
                // Off returns routing to pair mode on channel 0.
                case "off":
                    routing.Mode = RoutingMode.Pair;
                    routing.Channel = 0;
                    return true;
                // An unknown sub-command changes nothing apart from the on-demand routing and
                // reports false.
                default:
                    return false;
            }
            routing.Mode = RoutingMode.Panner;
            return true;
        }
    }
}
