/*
 * Connects the show's control inputs and outputs to the main window. DMX channel changes, key
 * presses and wall-clock times become master, dim and transition changes or cue triggers. Per-tick
 * service methods refresh the network readout, send the playback status over OSC and drive the
 * timecode generator. The generator follows a playing cue, a container run or manual commands, and
 * its frames are fed back through a loopback source. The fields _tcRunCue, _tcRunHeld,
 * _tcRunEndFrame, _tcDriver and _loopbackFrame carry that state from tick to tick. The rest
 * handles speaker layout, speaker tests, rendering and converting cues to files, and the
 * show-timer menu.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using NAudio.Wave;

namespace VellaVia.Mac.UI
{
    public sealed partial class MainWindow : Window, IScriptViewApp
    {
        /// <summary>
        /// Each mapped setting is checked on its own, so one DMX channel assigned to several
        /// functions drives all of them. The value is then passed on to the timecode start/stop
        /// check and the cue runner in every case. Nothing here runs while the DMX feature is off
        /// or the remote is locked.
        /// </summary>
        private void ArtNet_ChannelChanged(int channel, int oldValue, int newValue)
        {
            if (!Features.Dmx || RemoteLocked) return;
            var a = AppSettings.Current;
            if (channel == a.DmxMasterVolumeChannel)
            {
                // DmxMap.ToRange turns the 0–255 value into a level between -60 and +10 dB, which
                // goes to both the audio master and the on-screen fader.
                var db = DmxMap.ToRange(newValue, -60, 10);
                _master.MasterDb = db;
                SetMasterFader(db);
            }
            // This maps 0–255 onto 0–10 seconds. For example, a value of 128 gives 128 / 255 × 10
            // ≈ 5.02 s.
            if (channel == a.DmxTransitionChannel) _show.TransitionSec = newValue / 255.0 * 10.0;
            if (channel == a.DmxDimChannel)
            {
                // The channel acts as a switch at half scale: 127 turns dim off and 128 turns it
                // on.
                var on = newValue >= 128;
                _master.DimActive = on;
                _btnDim.Background = on ? DimOn : TabBack;
            }
            TimecodeOutDmx(channel, oldValue, newValue);
            _runner.DmxChanged(channel, oldValue, newValue);
        }

        /// <summary>Key presses for “when this key is pressed” cues.</summary>
        private bool KeyTrigger(KeyEventArgs e)
        {
            var key = Platform.MacKeys.From(e.Key, e.KeyModifiers);
            // A zero key code means the key has no mapping, so no trigger is tried and the press
            // is reported as not handled.
            if (key == (KeyCode)0) return false;
            return _runner.DispatchTriggers(c => TriggerRules.Key(c, key));
        }

        /// <summary>Every tick: wall-clock triggers and the network readout.</summary>
        private void ServiceShowControl()
        {
            // While the wall-clock feature is off no rule is looked up. Otherwise _clockTriggers
            // supplies the rule due at the current time of day, if there is one.
            var rule = Features.WallClock ? _clockTriggers.Next(DateTime.Now.TimeOfDay) : null;
            if (rule != null) _runner.DispatchTriggers(rule);
            UpdateNetStatus();
        }

        /// <summary>After a requested cue action, so the rows show the difference at once.</summary>
        private void UpdateAfterRemote()
        {
            foreach (var r in _rows) r.Refresh();
        }

        // ---------- network status ----------

        private void UpdateNetStatus()
        {
            var s = AppSettings.Current;
            // The three status lines are added to the panel on the first call only, and later
            // calls just update their text.
            if (_netStatus.Children.Count == 0)
            {
                _netStatus.Children.Add(_netOscIn);
                _netStatus.Children.Add(_netOscOut);
                _netStatus.Children.Add(_netDmx);
            }
            // The OSC IN line flashes white for 400 ms after each incoming message and then
            // returns to the running colour.
            var activeOsc = (DateTime.UtcNow - _lastOscInUtc).TotalMilliseconds < 400;
            if (_oscIn != null && _oscIn.IsListening)
                SetNetLine(_netOscIn, $"●  OSC IN    :{s.OscPort}", activeOsc ? (IBrush)Brushes.White : NetRunning);
            else
                SetNetLine(_netOscIn, "○  OSC IN    off", CueRowView.Dim);

            if (_statusOut.IsActive)
                SetNetLine(_netOscOut, "●  OSC OUT  → " + _statusOut.Destination, NetRunning);
            else
                SetNetLine(_netOscOut, "○  OSC OUT  off", CueRowView.Dim);

            if (_artNetIn != null && _artNetIn.IsListening)
            {
                // DMX counts as receiving only while frames have arrived and the last one is under
                // two seconds old. Otherwise the line shows the universe address, for example
                // "0:0:1", with "no data" in the stopped colour.
                var receiving = _artNetIn.HasData && _artNetIn.SecondsSinceFrame < 2.0;
                var addr = $"{s.ArtNetNet}:{s.ArtNetSubnet}:{s.ArtNetUniverse}";
                SetNetLine(_netDmx, receiving ? $"●  DMX         {addr}  ·  {_artNetIn.FramesPerSecond} fps"
                                              : $"●  DMX         {addr}  ·  no data",
                           receiving ? NetRunning : NetStopped);
            }
            else
                SetNetLine(_netDmx, "○  DMX         off", CueRowView.Dim);
        }

        /// <summary>Set a line of text and its colour only when they've changed — the same readout every tick would set every TextBlock every tick for nothing.</summary>
        private static void SetNetLine(TextBlock line, string text, IBrush brush)
        {
            // The brush is compared by reference, so a new brush instance with the same colour is
            // still assigned.
            if (line.Text != text) line.Text = text;
            if (line.Foreground != brush) line.Foreground = brush;
        }

        // ---------- running / shutting down ----------

        private void DisposeShowControl()
        {
            try
            {
                // The goodbye goes out before the link is disposed, and only when this machine is
                // running as the main side of a redundancy pair.
                if (_backupLink != null && _backupLink.IsRunning && _backupLink.Role == RedundancyRole.Main)
                    _backupLink.SendBye();
                _backupLink?.Dispose();
                _oscIn?.Dispose();
                _web?.Dispose();
                _statusOut.Dispose();
                Platform.TimecodeOutput.Generator.Dispose();
                _artNetIn?.Dispose();
                _dmxOut.Dispose();
                _sender.Dispose();
                _midi?.Dispose();
                _ltcIn.Dispose();
            }
            catch { }
        }

        // ---------- OSC status output ----------

        private string ConfigureStatusOut()
        {
            var s = AppSettings.Current;
            // Clearing the sent-value cache makes the next publish send every value again to the
            // new destination.
            _lastSentStatus.Clear();
            // While OSC output is disabled the sender is closed and null is returned. Otherwise
            // the result of Configure with the host and port is returned.
            if (!s.OscOutEnabled) { _statusOut.Close(); return null; }
            return _statusOut.Configure(s.OscOutHost, s.OscOutPort);
        }

        private void ServiceStatusOut(double nowSec)
        {
            var s = AppSettings.Current;
            if (!_statusOut.IsActive || !s.OscOutEnabled) return;
            // This throttles sending to OscOutRate times a second. A rate of 10 allows one send
            // per 0.1 s, and a rate of 0 or less is treated as 1 per second, which also avoids
            // dividing by zero.
            if (nowSec - _lastStatusSec < 1.0 / System.Math.Max(1, s.OscOutRate)) return;
            _lastStatusSec = nowSec;

            // Changed values go every tick; the whole set also repeats periodically so a
            // listener that connected late (or missed a packet) still gets the full picture.
            var keepalive = nowSec - _lastFullStatusSec >= 1.0;
            // At most once a second the publish is forced, so unchanged values are re-sent as
            // well.
            if (keepalive) _lastFullStatusSec = nowSec;
            PublishStatus(keepalive);
        }

        /// <summary>
        /// Send the current status over OSC now (changed values only unless forced).
        /// </summary>
        public void PublishStatus(bool force)
        {
            var s = AppSettings.Current;
            if (!_statusOut.IsActive) return;
            // A backup following the primary leaves the talking to the primary.
            if (BackupFollowing) return;
            // Each value is compared as invariant-culture text, so a number formats the same
            // whatever the machine's locale.
            var snapshot = CurrentStatus().Values();
            for (int i = 0; i < snapshot.Count; i++)
            {
                var kv = snapshot[i];
                var text = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                // A value is skipped when its text matches the last one sent for that key, unless
                // the send is forced.
                if (!force && _lastSentStatus.TryGetValue(kv.Key, out var last) && last == text) continue;
                // The cache is updated before the send. A value whose send throws therefore counts
                // as sent and only goes out again when it changes or on the next forced send.
                _lastSentStatus[kv.Key] = text;
                var addr = PlaybackStatus.AddressFor(kv.Key, s.OscOutFormat, s.OscOutPrefix);
                try
                {
                    // In the Strings format every value goes out as its text. Other formats send
                    // the raw value.
                    if (s.OscOutFormat == OscOutputFormat.Strings) _statusOut.Send(addr, text);
                    else _statusOut.Send(addr, kv.Value);
                }
                catch (Exception ex)
                {
                    Log.Warn("OSC status output failed.", ex);
                    // The first failed send ends this publish, so the remaining values wait for
                    // the next tick.
                    return;
                }
            }
        }

        private PlaybackStatus CurrentStatus()
        {
            // Builds a fresh snapshot on each call from the engine, show timer, master, cue pages,
            // timecode output and input, and the runner.
            var st = new PlaybackStatus();
            var voices = _engine.ActiveVoices;
            var t = _show.Timer;
            // Two voices of the same cue count as one playing cue.
            st.PlayingCount = voices.Select(v => v.Cue).Distinct().Count();
            st.ShowTimeSec = t.ElapsedSeconds;
            st.ShowTimerState = t.IsRunning ? "running" : (t.Held ? "paused" : "stopped");
            st.ShowTimerName = t.CurrentSegmentName;
            // Gives the whole show length so far: finished laps plus the current part. For
            // example, laps of 60 s and 90 s with 30 s running give 180 s.
            st.ShowTotalSec = t.Laps.Sum(l => l.Duration.TotalSeconds) + t.ElapsedSeconds;
            st.ShowLapCount = t.Laps.Count;
            st.TransitionSec = _show.TransitionSec;
            st.MasterDb = _master.MasterDb;
            st.DimOn = _master.DimActive;
            st.Muted = _master.Muted;
            st.DimDb = _master.DimDb;
            st.Ducking = _master.IsDucking;
            // Page numbers are reported from 1, and the name is empty when the page index is
            // beyond the list.
            st.CuePage = _cuePage + 1;
            st.CuePageName = _cuePage < _cuePages.Count ? _cuePages[_cuePage].Name : "";
            st.TcOutRunning = TcOutActive && TcOut.Running;
            st.TcOutTime = TcOutActive ? TcOut.CurrentValue.ToString() : "";
            // Any active mode other than MTC, LTC or internal is reported as "MTC + LTC".
            st.TcOutMode = !TcOutActive ? "off" : TcOut.Mode == Platform.TimecodeOutMode.Mtc ? "MTC"
                : TcOut.Mode == Platform.TimecodeOutMode.Ltc ? "LTC" : TcOut.Mode == Platform.TimecodeOutMode.Internal ? "internal" : "MTC + LTC";
            if (_tc.HasTimecode)
            {
                st.Timecode = _tc.LastTimecode.ToString();
                st.TimecodeState = _tc.IsRunning ? "running" : "stopped";
                // Trim removes the leading space when there is no source name, because
                // concatenating null gives an empty string.
                st.TimecodeSource = (_tc.SourceName + " " + _tc.LastTimecode.RateText).Trim();
            }
            else if (_tc.SourceName != null)
            {
                // A source that is chosen but has produced no timecode yet reports as waiting,
                // with no timecode value.
                st.TimecodeState = "waiting";
                st.TimecodeSource = _tc.SourceName;
            }
            // The next cue is the first enabled one from the playhead onward, numbered from 1 like
            // the current cue.
            var next = _runner.FirstEnabledFrom(_runner.Playhead);
            if (next != null) { st.NextNumber = _runner.IndexOf(next) + 1; st.NextName = next.DisplayName; st.NextNotes = OneLine(next.Notes); st.NextCue = next; }
            // The most recent voice in the active list counts as the main cue. With no voices the
            // snapshot carries only the general and next-cue values.
            var main = voices.LastOrDefault();
            if (main == null) return st;
            st.State = main.IsPaused ? "paused" : "playing";
            st.CueNumber = _runner.IndexOf(main.Cue) + 1;
            st.CueName = main.Cue.DisplayName;
            st.CueNotes = OneLine(main.Cue.Notes);
            st.Cue = main.Cue;
            st.LoopPass = main.CurrentPass;
            st.LoopTotal = main.TotalPasses;
            // One run of a container: drive its row like an ordinary cue — its own length,
            // not the endless container.
            var te = main.TotalElapsedSeconds;
            var tl = main.TotalLengthSeconds;
            // An infinite total length marks an endless container, so the row shows the current
            // run's own elapsed time and length instead.
            if (double.IsInfinity(tl)) { te = main.Elapsed.TotalSeconds; tl = main.Length.TotalSeconds; }
            st.ElapsedSec = te;
            st.DurationSec = tl;
            st.RemainingSec = Math.Max(0, tl - te);
            // For example, 30 s into a 120 s cue gives 25%. The result is capped at 100, remaining
            // time never goes below zero, and a zero length gives 0%.
            st.Percent = tl > 0 ? Math.Min(100, te / tl * 100.0) : 0;
            return st;
        }

        private SpeakerLayout ActiveLayout
        {
            get
            {
                var wanted = Program.OutputLayout();
                // The wanted layout is used only when the opened bus has exactly the channel count
                // it needs. For example, a six-channel layout on a two-channel bus falls back to
                // stereo.
                return Program.AudioBus.Channels == Speakers.ChannelCount(wanted) ? wanted : SpeakerLayout.Stereo;
            }
        }

        /// <summary>After changing the speaker layout: move the output, then tell the cues how they'll be heard from now on.</summary>
        private void ApplySpeakerLayout()
        {
            var wantedCh = Program.OutputChannels();
            // The output is reopened only when the wanted channel count differs, and only while
            // neither engine is playing or paused.
            if (Program.AudioBus.RequestedChannels != wantedCh)
            {
                if (_engine.IsPlaying || _engine.IsPaused || _hitEngine.IsPlaying)
                {
                    _status.Text = "The speaker layout changes when nothing is playing: stop, then open Settings and press OK again.";
                }
                else
                {
                    _engine.StopAll();
                    _hitEngine.StopAll();
                    Program.SwitchOutput(Program.AudioBus.DeviceUid);
                    _protected?.Configure();
                    _status.Text = Program.AudioBus.LayoutProblem ?? Program.AudioBus.Description;
                }
            }
            // The layout is applied to the engines and rows even when the output could not be
            // moved. In that case ActiveLayout falls back to stereo unless the bus already
            // matches.
            var layout = ActiveLayout;
            _engine.Layout = layout;
            _hitEngine.Layout = layout;
            Speakers.ActiveLayout = layout;
            foreach (var row in _rows) row.Refresh();
        }

        public async Task TestSpeakersAsync(Action<string> say)
        {
            var bus = Program.AudioBus;
            var layout = ActiveLayout;
            var names = Speakers.ShortNames(layout);
            // Noise plays on one output channel at a time, each for 1.2 s in turn, so eight
            // outputs take about 9.6 s. The callback may be null.
            for (int ch = 0; ch < bus.Channels; ch++)
            {
                say?.Invoke($"Output {ch + 1}: {Speakers.LongName(layout, ch)}");
                var noise = new ChannelNoiseProvider(bus.SampleRate, bus.Channels, ch, 1.0, AppSettings.Current.SpeakerTestDb);
                IPlaybackOutput output = AudioPlatform.Outputs.Open(noise, -1, true, 100);
                output.Play();
                await Task.Delay(1200);
                output.Stop();
                output.Dispose();
            }
            // The final message lists the short channel names only for buses with more than two
            // outputs.
            say?.Invoke(bus.Channels > 2 ? $"Done: {bus.Channels} outputs ({string.Join(" ", names)})." : "Done: stereo (left, then right).");
        }

        /// <summary>
        /// The generator is one shared static instance, so every window method here works on the
        /// same timecode output.
        /// </summary>
        private static Platform.TimecodeGenerator TcOut => Platform.TimecodeOutput.Generator;
        private bool TcOutActive => TcOut.Mode != Platform.TimecodeOutMode.Off;

        private void SetUpTimecodeOut()
        {
            // Container cues drive the generator: each run starts it at the cue's own
            // start stamp, pause/resume holds and continues it, and a run that reaches
            // its end timecode stops it right there.
            _runner.StartContainerRun = StartTimecodeRun;
            // Stop All ends any container run, and pausing the runner holds or resumes it.
            _runner.Stopping += CancelTimecodeRun;
            _runner.PauseChanged += HoldTimecodeRun;

            // The loopback source is reset and named before the handler below is attached.
            _tcLoop.Reset("Loopback");
            // The loopback double is fed from this same tick after the output has advanced,
            // so containers can chase it like any timecode source.
            _tcLoop.TimecodeReceived += (tc, continuous) =>
            {
                if (!Features.Ultimate) return;
                // Only Ultimate uses loopback timecode for triggers. _tcLoopWatch returns the rule
                // due for this frame, if any.
                var rule = _tcLoopWatch.Next(tc, continuous, true, true);
                if (rule != null) _runner.DispatchTriggers(rule);
            };
            _midi.NoteOn += (channel, note, velocity) =>
            {
                if (!TcOutActive) return;
                // Both note checks run in turn, so if the start and stop notes are the same, one
                // note starts and then stops the generator.
                if (note == AppSettings.Current.TcOutMidiStartNote) TcOut.Start();
                if (note == AppSettings.Current.TcOutMidiStopNote) TcOut.Stop();
            };
        }

        private List<string> ConfigureTimecodeOut()
        {
            var s = AppSettings.Current;
            // Without Ultimate the mode is always 0. With Ultimate the setting is clamped to 0–4
            // before it is cast.
            var mode = (Platform.TimecodeOutMode)(Features.Ultimate ? Math.Max(0, Math.Min(4, s.TcOutMode)) : 0);
            // The LTC offset is held within ±500 ms. For example, a setting of 750 becomes 500.
            TcOut.LtcOffsetMs = Math.Max(-500, Math.Min(500, s.TcOutLtcOffsetMs));
            var warnings = TcOut.Configure(mode, s.TcOutRate, s.TcOutMidiDevice,
                (device, bytes) => _midi.Send(device, bytes),
                s.TcOutLtcDevice, s.TcOutLtcChannel, s.TcOutLtcLevelDb);
            // After reconfiguring, the next frame delivered to loopback counts as a jump, not
            // continuous, and the trigger watcher starts fresh.
            _loopbackFrame = long.MinValue;
            _tcLoopWatch.Reset();
            return warnings;
        }

        /// <summary>
        /// Remote commands are ignored while the output is off, and unknown command names do
        /// nothing.
        /// </summary>
        private void TimecodeCommand(string what, string value)
        {
            if (!TcOutActive) return;
            switch (what)
            {
                case "start": TcOut.Start(); break;
                case "stop": TcOut.Stop(); break;
                case "toggle": if (TcOut.Running) TcOut.Stop(); else TcOut.Start(); break;
                case "run":
                    // Only the exact value "1" starts the generator, and any other value stops it.
                    if (value == "1") TcOut.Start(); else TcOut.Stop();
                    break;
                case "locate":
                    // The parsed time takes the generator's own rate code before locating. Text
                    // that does not parse is ignored.
                    if (TimecodeValue.TryParse(value, out var tc)) { tc.RateCode = TcOut.RateCode; TcOut.Locate(tc); }
                    break;
            }
        }

        private void TimecodeOutDmx(int channel, int oldValue, int newValue)
        {
            var ch = AppSettings.Current.TcOutDmxChannel;
            // A channel setting of 0 or less turns DMX control off.
            if (!TcOutActive || ch <= 0 || channel != ch) return;
            var was = oldValue >= 128;
            var now = newValue >= 128;
            // Only a crossing of the 128 threshold acts. For example, 100→200 starts, 200→150 does
            // nothing, and 150→50 stops.
            if (now == was) return;
            if (now) TcOut.Start(); else TcOut.Stop();
        }

        // --- Container timecode runs ---

        /// <summary>Starts the generator at the container's start stamp, if it has timecode output on.</summary>
        private bool StartTimecodeRun(CueItem container)
        {
            // Returns false and leaves all run state untouched when the output is off or the
            // container has timecode output switched off.
            if (!TcOutActive || container == null || !container.TcOutOn) return false;
            var frame = Platform.TimecodeOutput.StartFrameOf(container);
            // A negative start frame means the container has no usable start stamp.
            if (frame < 0) return false;
            _tcRunCue = container;
            _tcRunHeld = false;
            // A negative end frame means the run has no end and keeps going until it is stopped or
            // cancelled.
            _tcRunEndFrame = Platform.TimecodeOutput.EndFrameOf(container);
            _tcDriver = container;
            TcOut.LocateFrame(frame);
            TcOut.Start();
            Log.Info("Timecode run started by container \"" + container.DisplayName + "\" at " + container.TcOutStart
                + (_tcRunEndFrame >= 0 ? ", ends " + container.TcOutEnd : ""));
            return true;
        }

        /// <summary>Pausing the container holds the stamp; resuming continues from it exactly.</summary>
        private void HoldTimecodeRun(bool hold)
        {
            // With no run in progress the held flag is just cleared, so a later run starts unheld.
            if (_tcRunCue == null || !TcOutActive) { _tcRunHeld = false; return; }
            // Repeated pause or resume notices for the same state are ignored, so the generator is
            // not restarted twice.
            if (hold == _tcRunHeld) return;
            _tcRunHeld = hold;
            if (hold) TcOut.Stop();
            else TcOut.Start();
        }

        /// <summary>Stop All (or end of run): the running container is over.</summary>
        private void CancelTimecodeRun()
        {
            _tcRunHeld = false;
            // Without a run the generator is left alone, so Stop All does not stop timecode that
            // was started by hand.
            if (_tcRunCue == null) return;
            _tcRunCue = null;
            _tcRunEndFrame = -1;
            if (TcOutActive) TcOut.Stop();
        }

        private void ServiceTimecodeOutput()
        {
            // While the output is off, any run or driver is dropped, so re-enabling does not pick
            // up a stale run.
            if (!TcOutActive)
            {
                _tcRunCue = null;
                _tcDriver = null;
                return;
            }
            Voice chaser = null;
            // When following cues, the most recent non-panicked voice with timecode output on
            // takes priority over any container run.
            if (AppSettings.Current.TcOutFollowCues)
                chaser = _engine.ActiveVoices.LastOrDefault(v => v.Cue.TcOutOn && !v.Panicked);
            if (chaser != null)
            {
                _tcRunCue = null;
                var frame0 = Platform.TimecodeOutput.StartFrameOf(chaser.Cue);
                if (frame0 >= 0)
                {
                    // For example, a start frame of 90000 and 10 s elapsed at 25 fps give a target
                    // of 90250. Past a later end frame the target is pinned to that end.
                    var target = frame0 + chaser.TotalElapsedSeconds * TcOut.RealFps;
                    var end = Platform.TimecodeOutput.EndFrameOf(chaser.Cue);
                    var atEnd = end > frame0 && target >= end;
                    if (atEnd) target = end;
                    // The generator keeps running toward the target only while the voice is
                    // playing and before the end. Otherwise it holds at the target.
                    TcOut.Chase(target, !chaser.IsPaused && !atEnd, 2.0);
                }
                _tcDriver = chaser.Cue;
            }
            else if (_tcRunCue != null)
            {
                // The stop is checked once per tick, so the generator may pass the end frame
                // slightly. Locating back to the exact end frame removes that overshoot.
                if (_tcRunEndFrame >= 0 && TcOut.Running && TcOut.CurrentFrame >= _tcRunEndFrame)
                {
                    TcOut.Stop();
                    TcOut.LocateFrame(_tcRunEndFrame);
                    Log.Info($"Timecode run of \"{_tcRunCue.DisplayName}\" reached its end ({_tcRunCue.TcOutEnd}).");
                    _tcRunCue = null;
                    _tcRunHeld = false;
                    _tcRunEndFrame = -1;
                    _tcDriver = null;
                }
                else
                {
                    _tcDriver = _tcRunCue;
                }
            }
            else if (_tcDriver != null)
            {
                // Once nothing drives the output any more, the generator is stopped once and the
                // driver is cleared. Later manual starts are then left running.
                TcOut.Stop();
                _tcDriver = null;
            }
            var frame = TcOut.CurrentFrame;
            // Loopback receives a value only when the frame has changed since the last delivery.
            if (frame == _loopbackFrame) return;
            // A step counts as continuous only while running and when it moves forward by 1–10
            // frames. For example, 1000→1002 is continuous, while 1000→1020 or a backward move is
            // a jump.
            var continuous = TcOut.Running && _loopbackFrame != long.MinValue && frame > _loopbackFrame && frame - _loopbackFrame <= 10;
            _loopbackFrame = frame;
            var value = TcOut.FrameToValue(frame);
            _tcLoop.Deliver(value, continuous);
            // The main timecode reader gets the same value only when Loopback is the chosen
            // timecode source.
            if (AppSettings.Current.TimecodeSource == TimecodeSource.Loopback) _tc.Deliver(value, continuous);
        }

        private string TimecodeOutStatus()
        {
            // Returns null while the output is off, and otherwise the run state with the current
            // value.
            if (!TcOutActive) return null;
            return $"TC OUT {(TcOut.Running ? "▶" : "■")} {TcOut.CurrentValue}";
        }

        // ---------- Render / Convert — export formats and the file menu itself ----------

        private MenuItem ExportMenu(CueItem item, bool isHit)
        {
            // Export is offered only for a real, present, non-container, non-YouTube file cue, and
            // the menu stays disabled without the Export feature.
            var enabled = item != null && !item.IsEmpty && !item.IsMissing && !item.IsContainer && !item.IsYouTube;
            var menu = new MenuItem { Header = "Render / Convert" + (Features.Export ? "" : "  (Pro)"), IsEnabled = enabled && Features.Export };
            var renderMenu = new MenuItem { Header = "Render (as it sounds: trim, fades, keyframes, effects)" };
            var convertMenu = new MenuItem { Header = "Convert (the whole file, untouched)" };
            // Every format gets two entries: one that renders the cue with its settings and one
            // that converts the whole file.
            foreach (var format in Platform.MacCueExport.All)
            {
                var f = format;
                renderMenu.Items.Add(Item(Platform.MacCueExport.Describe(f), () => ExportAsync(item, isHit, f, false), true));
                convertMenu.Items.Add(Item(Platform.MacCueExport.Describe(f), () => ExportAsync(item, isHit, f, true), true));
            }
            menu.Items.Add(renderMenu);
            menu.Items.Add(convertMenu);
            return menu;
        }

        /// <summary>
        /// Export one cue to <paramref name="format"/>, report where it went, and offer the result
        /// as a new cue (or button). <paramref name="owner"/> is the window to attach the prompts
        /// to, and <paramref name="original"/> is the clip to place the new one next to.
        /// </summary>
        private async Task ExportAsync(CueItem item, bool isHit, Platform.MacExportFormat format, bool convert,
                                       Avalonia.Controls.Window owner = null, CueItem original = null)
        {
            if (item == null) return;
            owner ??= this;
            original ??= item;

            var speedPct = CueExportNames.SpeedPctFor(item);
            // Only a render at a speed other than 100% asks first. A convert ignores the speed
            // setting.
            if (!convert && speedPct != 100)
            {
                var doIt = await Dialogs.Ask(owner, "Render with speed",
                    $"Render \"{item.DisplayName}\" at {speedPct:0}% speed? This makes a new audio file, {(speedPct < 100 ? "slower" : "faster")} than the original (same pitch), with all of this cue's trims, fades, volume, pan, keyframes and effects built in. The original isn't changed.",
                    new Choice("go", $"Render at {speedPct:0}%", true), new Choice("cancel", "Cancel", cancel: true));
                if (doIt != "go") return;
            }

            _status.Text = (convert ? "Converting " : "Rendering ") + item.DisplayName + "…";
            string saved;
            try
            {
                // Any failure is logged and shown in a dialog, and the status text is cleared
                // before the dialog appears.
                saved = convert ? await Platform.MacCueExport.ConvertAsync(item, format)
                                : await Platform.MacCueExport.RenderAsync(item, format);
            }
            catch (Exception ex)
            {
                Log.Warn((convert ? "Convert" : "Render") + " failed for " + item.DisplayName, ex);
                _status.Text = "";
                await Dialogs.Tell(owner, convert ? "Convert" : "Render", "It couldn't be made:\n\n" + ex.Message);
                return;
            }

            _status.Text = (convert ? "Converted: " : "Rendered: ") + Path.GetFileName(saved);
            Log.Info((convert ? "Converted " : "Rendered ") + item.DisplayName + " → " + saved);

            var listName = isHit ? "quick hits" : "cue list";
            // "Show in Finder" reveals the file and asks again, so the file can still be added
            // afterwards. Adding also requires DesignerOnly() to return true.
            while (true)
            {
                var show = await Dialogs.Ask(owner, convert ? "Convert" : "Render",
                    $"Saved \"{Path.GetFileName(saved)}\" in {Path.GetDirectoryName(saved)}\n\nAdd it to the {listName} as a new {(isHit ? "button" : "cue")}? " +
                    (convert ? "It's the whole original audio in the new format, so the new one starts with default settings."
                             : "The trim, fades, keyframes and effects are built into the file, so the new one starts with those reset."),
                    new Choice("show", "Show in Finder"),
                    new Choice("skip", "Don't add", cancel: true),
                    new Choice("add", "Add to the " + listName, true));
                if (show == "show") { RevealInFinder(saved); continue; }
                if (show == "add" && DesignerOnly()) AddExported(original, saved, isHit);
                break;
            }
        }

        /// <summary>Make a cue (or button) from a just-exported file, next to where the original sits.</summary>
        private void AddExported(CueItem original, string file, bool isHit)
        {
            CueItem made;
            // The file is opened as a new cue here. If that throws, nothing is checkpointed or
            // changed.
            try { made = new CueItem(file); }
            catch (Exception ex) { _status.Text = "Couldn't add it: " + ex.Message; return; }
            made.DisplayName = Path.GetFileNameWithoutExtension(file);

            // The checkpoint is taken before any list is changed.
            Checkpoint("Add rendered file");
            if (isHit)
            {
                // A new button stays on the original's hit page, and zero grid width leaves it to
                // PlaceUnplacedHits.
                made.HitPage = original.HitPage;
                made.GridW = 0;
                _runner.Hits.Add(made);
                PlaceUnplacedHits(_runner.Hits);
                RebuildHits();
            }
            else
            {
                made.CuePage = original.CuePage;
                made.Mode = original.IsContainer ? original.Mode : CueMode.PlayOnce;
                // A new cue goes directly after the original, on the original's cue page, and
                // becomes the only selection.
                _runner.Insert(_runner.IndexOf(original) + 1, new[] { made });
                SelectOnly(made);
            }
            MarkDirty();
        }

        private static void RevealInFinder(string path)
        {
            try
            {
                // The macOS open tool with -R reveals the file in Finder. Using ArgumentList
                // passes paths with spaces without quoting, and a null path becomes an empty
                // argument.
                var psi = new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false };
                psi.ArgumentList.Add("-R");
                psi.ArgumentList.Add(path ?? "");
                // A failure to launch the tool is logged and not shown to the user.
                Process.Start(psi);
            }
            catch (Exception e) { Log.Warn("Couldn't show " + path, e); }
        }

        private static void OpenInFinder(string folder)
        {
            try
            {
                // Without -R, open shows the folder itself in Finder.
                var psi = new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false };
                psi.ArgumentList.Add(folder ?? "");
                Process.Start(psi);
            }
            catch (Exception e) { Log.Warn("Couldn't open " + folder, e); }
        }
        private ContextMenu TimerMenu()
        {
            var menu = new ContextMenu();
            // The items are rebuilt each time the menu opens, so the first entry matches whether
            // the timer is running at that moment.
            menu.Opening += (s, e) =>
            {
                var running = _show.Timer.IsRunning;
                ((ItemsControl)menu).ItemsSource = new List<Control>
                {
                    Item(running ? "Pause the timer" : "Start the timer", ShowTimerToggle, true),
                    Item("Lap (start the next part)", ShowTimerLap, true),
                    Item("End this part", ShowTimerEnd, true),
                    Item("Reset this part to zero", () => _show.Timer.ResetCurrent(), true),
                    Item("Reset all the times…", () => _ = ResetTimerAsync(), true),
                    new Separator(),
                    Item("Copy the show times", () => _ = CopyShowTimesAsync(), true),
                    Item("Save the show times…", () => _ = SaveShowTimesAsync(), true),
                    Item("Email the show times…", () => _ = EmailShowTimesAsync(), true)
                };
            };
            return menu;
        }

        private async Task ResetTimerAsync()
        {
            // Only the "Reset" choice resets. Cancel, or closing the dialog, leaves the timer as
            // it is.
            if (await Dialogs.Ask(this, "Show timer", "Reset the show timer, its parts and its log to zero?",
                new Choice("reset", "Reset"), new Choice("cancel", "Cancel", true, cancel: true)) == "reset")
                _show.Timer.Reset();
        }

        private string ShowTitleForReport()
        {
            var n = (_showName.Text ?? "").Trim();
            // Blank names and the "No show open" placeholder both report as "Untitled show". For
            // example, "  " becomes "Untitled show".
            return n.Length == 0 || n == "No show open" ? "Untitled show" : n;
        }
    }
}
