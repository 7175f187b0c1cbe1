/*
 * Turns remote control input and local slider clicks into playback changes, and keeps the
 * playlist's rows, playhead and status output in step. OSC commands and Art-Net DMX channel
 * changes are routed to the transport, show timer, dim, mute, master volume and transition
 * controls. Volume and transition changes mostly go through the sliders, whose ValueChanged
 * handlers copy the value into _master or _transitionSec and mark the document dirty.
 * CurrentStatus builds a snapshot that PublishStatus sends over OSC, sending only the values that
 * changed. The row helpers read the playlist panel's child order as the cue order, and navigation,
 * the playhead, preparing upcoming cues, numbering and file import all build on that order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NAudio.CoreAudioApi;
using NAudio.Midi;
using NAudio.Wave;

namespace VellaVia
{
    public partial class MainForm : Form, IStageConsole
    {
        /// <summary>
        /// Dispatches one OSC command by its second path segment, so parts must hold at least two
        /// entries. Matching is case-sensitive, and unknown commands are ignored. Several commands
        /// accept aliases, such as start/go/play and prev/previous.
        /// </summary>
        private void HandlePlaylistOsc(string[] parts, OscMessage msg)
        {
            var command = parts[1];
            switch (command)
            {
                case "start":
                case "go":
                case "play":
                    PlayPressed();
                    break;

                case "stop":
                    StopEverything();
                    break;

                case "restart":
                    RestartPlaylist();
                    break;

                case "stophits":
                case "hitsstop":
                    StopAllHits();
                    break;

                case "undo":
                    Undo();
                    break;

                case "redo":
                    Redo();
                    break;

                case "transition":
                    {
                        // The OSC value is a fraction of MaxTransitionSec, not seconds. The
                        // current fraction is passed so that up/down move it by 0.05. Example: at
                        // half of the maximum, "up" gives 0.55, which is clamped to 0..1 and
                        // becomes 0.55 × MaxTransitionSec seconds.
                        double seconds = 0;
                        if (!TryStepOrValue(parts, 2, msg, _transitionSec / MaxTransitionSec, 0.05, ref seconds))
                        {
                            break;
                        }
                        SetTransition(Math.Max(0.0, Math.Min(1.0, seconds)) * MaxTransitionSec);
                        break;
                    }

                case "timer":
                    if (parts.Length >= 3)
                    {
                        // A timer command without a third segment does nothing. Unknown
                        // subcommands are also ignored.
                        switch (parts[2])
                        {
                            case "pause":
                                PauseShowTimer(true);
                                break;
                            case "start":
                            case "resume":
                                PauseShowTimer(false);
                                break;
                            case "toggle":
                                // Passing IsRunning pauses a running timer and resumes a stopped
                                // one.
                                PauseShowTimer(_showTimer.IsRunning);
                                break;
                            case "reset":
                                ResetShowTimer();
                                break;
                            case "resetcurrent":
                                ResetCurrentSegment();
                                break;
                            case "lap":
                                LapShowTimer();
                                break;
                            case "end":
                            case "endpart":
                                EndShowTimerPart();
                                break;
                        }
                    }
                    break;

                case "pause":
                    // The engine is paused only when something is playing and not already paused.
                    // The timecode hold is applied in every case, so the OSC "pause" also holds
                    // the timecode run when nothing is playing.
                    if (!_engine.IsPaused && _engine.IsPlaying)
                    {
                        _engine.PauseAll(_transitionSec);
                    }
                    HoldTimecodeRun(true);
                    break;

                case "resume":
                    if (_engine.IsPaused)
                    {
                        _engine.ResumeAll(_transitionSec);
                    }
                    HoldTimecodeRun(false);
                    break;

                case "panic":
                    PanicEverything();
                    break;

                case "next":
                    {
                        // A null or disposed playhead gives null here, so "next" then does
                        // nothing. When no enabled row follows, the playhead stays on the current
                        // enabled row.
                        var from = FirstEnabledFrom(_playheadRow);
                        if (from == null)
                        {
                            break;
                        }
                        SetPlayhead(NextEnabledRow(from) ?? from);
                        break;
                    }

                case "prev":
                case "previous":
                    if (_playheadRow == null)
                    {
                        // With no playhead, "prev" jumps to the last row whose cue is not
                        // disabled. In an empty list this passes null and clears the playhead.
                        SetPlayhead(GetRows().LastOrDefault(r => !r.Cue.Disabled));
                        break;
                    }
                    else
                    {
                        var prev = PreviousEnabledRow(_playheadRow);
                        if (prev == null)
                        {
                            break;
                        }
                        SetPlayhead(prev);
                        break;
                    }

                case "dim":
                    {
                        double dn = 0;
                        bool dnf = false;
                        // The value comes from the path word: "on" and "off" are explicit, a
                        // number of 0.5 or more means on, and "toggle" or a missing value flips
                        // the current state. ToggleDim is called only when the wanted state
                        // differs from the current one, because ToggleDim always flips.
                        var dv = parts.Length >= 3 ? parts[2] : "";
                        bool newDim;
                        if (dv == "on")
                        {
                            newDim = true;
                        }
                        else if (dv == "off")
                        {
                            newDim = false;
                        }
                        else if (dv != "toggle" && msg.TryGetNumber(out dn, out dnf))
                        {
                            newDim = dn >= 0.5;
                        }
                        else
                        {
                            newDim = !_master.DimActive;
                        }
                        if (newDim == _master.DimActive)
                        {
                            break;
                        }
                        ToggleDim();
                        break;
                    }

                case "page":
                    HandleCuePageOsc(parts, msg);
                    break;

                case "mute":
                    {
                        double mn = 0;
                        bool mnf = false;
                        // Uses the same on/off/number/toggle rules as dim. SetMuted ignores a
                        // request that matches the current state, so no comparison is needed here.
                        var mv = parts.Length >= 3 ? parts[2] : "";
                        bool newMute;
                        if (mv == "on")
                        {
                            newMute = true;
                        }
                        else if (mv == "off")
                        {
                            newMute = false;
                        }
                        else if (mv != "toggle" && msg.TryGetNumber(out mn, out mnf))
                        {
                            newMute = mn >= 0.5;
                        }
                        else
                        {
                            newMute = !_master.Muted;
                        }
                        SetMuted(newMute);
                        break;
                    }

                case "volume":
                    {
                        double vol = 0;
                        // Steps by 1 dB from the current master level, or takes an absolute dB
                        // value. Setting the slider fires trkMaster_ValueChanged, which updates
                        // _master.MasterDb. Example: "/…/volume/-6" rounds to -6 and is clamped to
                        // the slider's Minimum..Maximum.
                        if (TryStepOrValue(parts, 2, msg, _master.MasterDb, 1.0, ref vol))
                        {
                            trkMaster.Value = Math.Max(trkMaster.Minimum, Math.Min(trkMaster.Maximum, (int)Math.Round(vol)));
                        }
                        break;
                    }
            }
        }

        private static bool TryStepOrValue(string[] parts, int index, OscMessage msg,
            double current, double stepSize, ref double result)
        {
            // Checks in order: a step word at the given index, then a numeric OSC argument, then
            // the path segments from the last one back to the index. Because the scan runs
            // backwards, the last number in the path wins. Example: parts ending in "volume","-6"
            // gives -6, because "-6" is not the step word "-". Result is an out-style target that
            // gets overwritten even when false is returned, so callers must ignore it then.
            var word = parts.Length > index ? parts[index] : "";
            switch (word)
            {
                case "up":
                case "+":
                    result = current + stepSize;
                    return true;
                case "down":
                case "-":
                    result = current - stepSize;
                    return true;
            }

            bool found = false;
            if (msg.TryGetNumber(out result, out found))
            {
                return true;
            }
            for (int i = parts.Length - 1; i >= index; i--)
            {
                // Parsing uses the invariant culture, so "0.5" parses as a half whatever the
                // machine's locale.
                if (double.TryParse(parts[i], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out result))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>For pans: a value, up/down (or +/-, right/left), or plain numbers -100..100.</summary>
        private static bool TryStepOrPan(string[] parts, int index, OscMessage msg,
            double current, ref double result)
        {
            // Pan results are on the -1..1 scale. Step words move by 0.01, which is one unit on
            // the -100..100 scale.
            var word = parts.Length > index ? parts[index] : "";
            double value = 0;
            switch (word)
            {
                case "up": case "right": case "+": value = current + 0.01; break;
                case "down": case "left": case "-": value = current - 0.01; break;
                default:
                {
                    bool isInt = false;
                    bool found = msg.TryGetNumber(out value, out isInt);
                    if (found)
                    {
                        // A float argument, or an integer outside ±1, is read as -100..100 and
                        // divided by 100, so 50 becomes 0.5. An integer of -1, 0 or 1 is kept as
                        // it is, so an integer 1 means hard right, not 0.01.
                        if (!isInt || Math.Abs(value) > 1.0)
                        {
                            value /= 100.0;            // e.g. 100 → hard right
                        }
                    }
                    else
                    {
                        for (int i = parts.Length - 1; i >= index; i--)
                        {
                            if (double.TryParse(parts[i],
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out value))
                            {
                                found = true;
                                // A number found in the path is always treated as -100..100.
                                // Example: "-30" becomes -0.3.
                                value /= 100.0;
                                break;
                            }
                        }
                    }
                    if (!found)
                    {
                        return false;
                    }
                    break;
                }
            }
            // Clamps to -1..1, snaps values within 0.005 of zero to centre, and rounds to two
            // decimals. Example: 150 becomes 1.5, which is clamped to 1.
            value = Math.Max(-1, Math.Min(1, value));
            if (Math.Abs(value) < 0.005)
            {
                value = 0;
            }
            result = Math.Round(value, 2);
            return true;
        }

        private PlaybackStatus CurrentStatus()
        {
            var status = new PlaybackStatus();
            var active = _engine.ActiveVoices;
            // Counts distinct cues rather than voices, because one cue can have several active
            // voices.
            status.PlayingCount = active.Select(x => x.Cue).Distinct().Count();
            status.ShowTimeSec = _showTimer.Elapsed.TotalSeconds;
            // The state is "running" while the stopwatch runs, "paused" when it is held, and
            // "stopped" otherwise.
            status.ShowTimerState = _showTimer.IsRunning ? "running" : _showTimerHeld ? "paused" : "stopped";
            status.ShowTimerName = CurrentSegmentName();
            // The total show time is the sum of all completed laps plus the current segment's
            // elapsed time.
            status.ShowTotalSec = _laps.Sum(l => l.Duration.TotalSeconds) + _showTimer.Elapsed.TotalSeconds;
            status.ShowLapCount = _laps.Count;
            status.TransitionSec = _transitionSec;
            status.MasterDb = _master.MasterDb;
            status.DimOn = _master.DimActive;
            status.Muted = _master.Muted;
            // The page is reported 1-based, while _cuePage is 0-based.
            status.CuePage = _cuePage + 1;
            status.CuePageName = CuePageName(_cuePage);
            status.TcOutRunning = TcOutRunning;
            status.TcOutTime = TcOutText;
            status.TcOutMode = TcOutModeText;
            status.ScriptPage = _scriptPageNow;
            status.ScriptTab = _scriptTabNow;
            status.ScriptPages = _scriptPageCount;
            status.Locked = _consoleLocked;
            status.DimDb = _master.DimDb;
            status.Ducking = _master.IsDucking;
            // With a timecode received, the state shows running or stopped and the source text
            // includes the frame rate. Trim removes the leading space when the source name is
            // null. With a source set but no timecode yet, the state is "waiting". With neither,
            // the fields keep their defaults.
            if (_tc.HasTimecode)
            {
                status.Timecode = _tc.LastTimecode.ToString();
                status.TimecodeState = _tc.IsRunning ? "running" : "stopped";
                status.TimecodeSource = (_tc.SourceName + " " + _tc.LastTimecode.RateText).Trim();
            }
            else if (_tc.SourceName != null)
            {
                status.TimecodeState = "waiting";
                status.TimecodeSource = _tc.SourceName;
            }
            // The next cue is the playhead row itself if it is enabled, otherwise the first
            // enabled row after it.
            var next = FirstEnabledFrom(_playheadRow);
            if (next != null)
            {
                status.NextNumber = next.Number;
                status.NextName = next.Cue.DisplayName;
                status.NextNotes = OneLine(next.Cue.Notes);
                status.NextCue = next.Cue;
            }
            // The last active voice is the one reported as current. When nothing plays, the method
            // returns with only the general fields filled.
            var voice = active.LastOrDefault();
            if (voice == null)
            {
                return status;
            }
            var row = FindRow(voice.Cue);
            status.State = voice.IsPaused ? "paused" : "playing";
            status.CueNumber = row == null ? 0 : row.Number;
            status.CueName = voice.Cue.DisplayName;
            status.CueNotes = OneLine(voice.Cue.Notes);
            status.Cue = voice.Cue;
            // For the voice in _ytVoice, the loop pass comes from _ytPass instead of the voice.
            status.LoopPass = ReferenceEquals(voice, _ytVoice) ? _ytPass : voice.CurrentPass;
            status.LoopTotal = voice.TotalPasses;
            double elapsed = voice.TotalElapsedSeconds;
            double duration = voice.TotalLengthSeconds;
            // An infinite total length, as with endless looping, would make the percentage
            // meaningless. The report then falls back to the current pass's elapsed time and
            // length.
            if (double.IsInfinity(duration))
            {
                elapsed = voice.Elapsed.TotalSeconds;
                duration = voice.Length.TotalSeconds;
            }
            status.ElapsedSec = elapsed;
            status.DurationSec = duration;
            status.RemainingSec = Math.Max(0, duration - elapsed);
            // Percent is capped at 100, and it is 0 when the duration is zero or negative, which
            // avoids division by zero.
            status.Percent = duration > 0 ? Math.Min(100, elapsed / duration * 100) : 0;
            return status;
        }

        private static string OneLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }
            // Splits on any line-break style, drops empty lines and trims each line. Example:
            // "Intro\r\n\r\n  fade " becomes "Intro / fade".
            var lines = text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" / ", lines.Select(l => l.Trim()));
        }

        private void PublishStatus(bool force)
        {
            var settings = _outputSettings;
            // Nothing is sent while OSC output is off or inactive, or while BackupFollowing is
            // true.
            if (settings == null || !settings.OscOutEnabled || !_oscOut.IsActive)
            {
                return;
            }
            if (BackupFollowing)
            {
                return;
            }
            var values = CurrentStatus().Values();
            foreach (var pair in values)
            {
                var text = Convert.ToString(pair.Value, System.Globalization.CultureInfo.InvariantCulture);
                string last;
                // Only values whose invariant text changed since the last send go out, unless
                // force is set. The cache is updated before sending, so a failed send is not
                // retried until the value changes again or a forced publish runs.
                if (!force && _lastSentValues.TryGetValue(pair.Key, out last) && last == text)
                {
                    continue;
                }
                _lastSentValues[pair.Key] = text;
                var address = PlaybackStatus.AddressFor(pair.Key, settings.OscOutFormat, settings.OscOutPrefix);
                // The Strings format sends the formatted text. Every other format sends the raw
                // typed value.
                if (settings.OscOutFormat == OscOutputFormat.Strings)
                {
                    _oscOut.Send(address, text);
                }
                else
                {
                    _oscOut.Send(address, pair.Value);
                }
            }
        }

        /// <summary>
        /// Runs on each Art-Net channel change with the previous and new byte values (0..255). The
        /// mapping checks are independent ifs, so one channel can drive master, transition, dim and
        /// triggers at the same time.
        /// </summary>
        private void ArtNet_ChannelChanged(int channel, int oldValue, int newValue)
        {
            if (RemoteBlockedByLock)
            {
                return;
            }
            if (!Features.Dmx)
            {
                return;
            }
            var settings = _dmxSettings;
            if (settings == null)
            {
                return;
            }
            // Timecode output sees every change before any of the mappings are applied.
            TimecodeOutDmx(channel, oldValue, newValue);
            if (channel == settings.DmxMasterVolumeChannel)
            {
                // Setting the slider fires trkMaster_ValueChanged, which moves the master level
                // and marks the document dirty.
                trkMaster.Value = DmxMap.ToRange(newValue, trkMaster.Minimum, trkMaster.Maximum);
            }
            if (channel == settings.DmxTransitionChannel)
            {
                // Maps 0..255 linearly onto 0..MaxTransitionSec seconds, so 255 gives the full
                // maximum.
                SetTransition(newValue / 255.0 * MaxTransitionSec);
            }
            // Values of 128 and above mean dim on. ToggleDim is called only on a mismatch, so
            // holding a channel at one level does not flip dim on every frame.
            if (channel == settings.DmxDimChannel && (newValue >= 128) != _master.DimActive)
            {
                ToggleDim();
            }
            // Triggers fire only when the value crosses 128, not on every change. Example: 100 to
            // 200 is "on", 200 to 150 is neither, and 150 to 20 is "off".
            var wentOn = oldValue < 128 && newValue >= 128;
            var wentOff = oldValue >= 128 && newValue < 128;
            if (wentOn)
            {
                DispatchTriggers(c => MatchIf(c.Triggers.DmxEnabled && c.Triggers.DmxChannel == channel,
                    c.Triggers.DmxAction));
            }
            else if (wentOff)
            {
                // On release, only cues that have stop-on-release set and whose DMX action is
                // Start get a Stop.
                DispatchTriggers(c => MatchIf(c.Triggers.DmxEnabled && c.Triggers.DmxChannel == channel
                                              && c.Triggers.DmxStopOnRelease && c.Triggers.DmxAction == TriggerAction.Start,
                    TriggerAction.Stop));
            }
        }

        private void SetTransition(double seconds)
        {
            // The slider holds seconds × MaxTransitionSec steps, and ShowTransition divides by the
            // same factor to get seconds back. The input is clamped to 0..MaxTransitionSec first.
            var steps = (int)Math.Round(Math.Max(0, Math.Min(MaxTransitionSec, seconds))
                                        * MaxTransitionSec);
            if (trkTransition.Value != steps)
            {
                trkTransition.Value = steps;
            }
            else
            {
                // Assigning an unchanged value fires no ValueChanged. ShowTransition is then
                // called directly so that _transitionSec and the label still reflect the slider.
                ShowTransition();
            }
        }

        private void UpdateTransitionCaption()
        {
            var settings = _dmxSettings;
            // The DMX channel is shown only when Art-Net is enabled and a channel above zero is
            // set.
            var channel = settings != null && settings.ArtNetEnabled ? settings.DmxTransitionChannel : 0;
            lblTransitionCaption.Text = channel > 0 ? "TRANSITION\n" + "DMX " + channel : "TRANSITION";
        }

        private void ShowTransition()
        {
            // This is the only place in the code shown here that sets _transitionSec. A slider
            // value of 0 shows "CUT" in dim text.
            _transitionSec = trkTransition.Value / MaxTransitionSec;
            lblTransitionValue.Text = trkTransition.Value == 0
                ? "CUT"
                : _transitionSec.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s";
            lblTransitionValue.ForeColor = trkTransition.Value == 0 ? Theme.TextDim : Theme.TextBright;
        }

        private void trkTransition_ValueChanged(object sender, EventArgs e)
        {
            // Fires for user drags, for DMX and OSC input, and for the resets below, so all of
            // them mark the document dirty.
            ShowTransition();
            MarkDirty();
        }

        private void trkTransition_MouseUp(object sender, MouseEventArgs e)
        {
            // Right-clicking the slider resets it to 0, a cut.
            if (e.Button == MouseButtons.Right)
            {
                trkTransition.Value = 0;
            }
        }

        private void lblTransitionValue_Click(object sender, EventArgs e)
        {
            trkTransition.Value = 0;
        }

        private void ApplyTransition(double seconds)
        {
            // Keeps the previous _loading value and restores it in finally, so nested calls keep
            // an outer true and an exception cannot leave the flag set.
            var wasLoading = _loading;
            _loading = true;
            try
            {
                SetTransition(seconds);
            }
            finally
            {
                _loading = wasLoading;
            }
        }

        private void ApplyMasterControls(double masterDb, double dimDb)
        {
            var wasLoading = _loading;
            _loading = true;
            try
            {
                // Rounds and clamps each dB value to its slider's range. _master and the labels
                // are then set from the slider values, because the ValueChanged handlers do not
                // fire when a slider value is unchanged.
                trkMaster.Value = Math.Max(trkMaster.Minimum, Math.Min(trkMaster.Maximum, (int)Math.Round(masterDb)));
                trkDim.Value = Math.Max(trkDim.Minimum, Math.Min(trkDim.Maximum, (int)Math.Round(dimDb)));
                _master.MasterDb = trkMaster.Value;
                _master.DimDb = trkDim.Value;
                lblMasterDb.Text = AudioMath.FormatDb(_master.MasterDb);
                lblDimDb.Text = AudioMath.FormatDb(_master.DimDb);
            }
            finally
            {
                _loading = wasLoading;
            }
        }

        private void trkMaster_ValueChanged(object sender, EventArgs e)
        {
            // The slider is the source of the master level. Its integer value in dB is copied to
            // the mixer and the label.
            _master.MasterDb = trkMaster.Value;
            lblMasterDb.Text = AudioMath.FormatDb(_master.MasterDb);
            MarkDirty();
        }

        private void lblMasterDb_Click(object sender, EventArgs e)
        {
            // 0 dB: set the value, the slider follows.
            trkMaster.Value = 0;
        }

        private void trkMaster_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                trkMaster.Value = 0;
            }
        }

        private void trkDim_ValueChanged(object sender, EventArgs e)
        {
            _master.DimDb = trkDim.Value;
            lblDimDb.Text = AudioMath.FormatDb(_master.DimDb);
            MarkDirty();
        }

        private void lblDimDb_Click(object sender, EventArgs e)
        {
            // Clicking the dim label resets the dim level to -10 dB.
            trkDim.Value = (int)Math.Round(-10.0);
        }

        private void trkDim_MouseUp(object sender, MouseEventArgs e)
        {
            // Right-clicking the dim slider resets it to the same -10 dB.
            if (e.Button == MouseButtons.Right)
            {
                trkDim.Value = (int)Math.Round(-10.0);
            }
        }

        private void btnDim_Click(object sender, EventArgs e)
        {
            ToggleDim();
        }

        private void AddMuteButton()
        {
            // The mute button is built in code and placed on pnlMaster. BringToFront keeps it
            // above the panel's other controls.
            btnMute = new Button
            {
                Text = "MUTE",
                FlatStyle = FlatStyle.Flat,
                BackColor = Theme.DimOff,
                ForeColor = Theme.TextBright,
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                UseVisualStyleBackColor = false,
                TabStop = false,
                Cursor = Cursors.Hand
            };
            btnMute.FlatAppearance.BorderSize = 0;
            pnlMaster.Controls.Add(btnMute);
            btnMute.BringToFront();
            btnMute.Click += (s, e) =>
            {
                SetMuted(!_master.Muted);
            };
            // The button is laid out again on every panel resize, because its position depends on
            // the master label and slider.
            pnlMaster.Resize += (s, e) => LayoutMuteButton();
            LayoutMuteButton();
            UpdateMuteButton();
        }

        private void LayoutMuteButton()
        {
            if (btnMute == null)
            {
                return;
            }
            // Sizes are in logical units scaled for DPI. The button sits just right of the master
            // dB label and is centred vertically on the master slider. Example: a 40 px slider
            // with a 28 px button gives a top of slider top + 6.
            var margin = LogicalToDeviceUnits(6);
            var size = LogicalToDeviceUnits(28);
            btnMute.SetBounds(lblMasterDb.Right + margin,
                trkMaster.Top + (trkMaster.Height - size) / 2,
                LogicalToDeviceUnits(66), size);
        }

        private void SetMuted(bool wanted)
        {
            // A request that matches the current state returns before any logging or UI update.
            if (wanted == _master.Muted)
            {
                return;
            }
            // The DisableMute setting only blocks turning mute on. Turning it off is always
            // allowed, so a mute set earlier can still be cleared.
            if (wanted && Settings.DisableMute)
            {
                FlashStatus("MUTE is disabled (Settings → Keys)");
                return;
            }
            _master.Muted = wanted;
            Log.Info(wanted ? "MUTE on" : "MUTE off");
            UpdateMuteButton();
            UpdateStatusLine();
        }

        private void UpdateMuteButton()
        {
            if (btnMute == null)
            {
                return;
            }
            var muted = _master.Muted;
            btnMute.Text = muted ? "MUTED" : "MUTE";
            btnMute.BackColor = muted ? Color.FromArgb(200, 40, 40) : Theme.DimOff;
            // When mute is disabled and not active, the button text is dimmed and the tooltip
            // explains why.
            btnMute.ForeColor = muted ? Color.White : (Settings.DisableMute ? Theme.TextDim : Theme.TextBright);
            tipMain.SetToolTip(btnMute, Settings.DisableMute && !muted
                ? "MUTE is disabled in Settings → Keys"
                : "Silences the main outputs (cues, quick hits, YouTube); everything keeps running. OSC /playlist/mute");
        }

        private void ToggleDim()
        {
            // Flips the dim state unconditionally, so callers that want a specific state compare
            // with DimActive first.
            _master.DimActive = !_master.DimActive;
            UpdateDimButton();
        }

        private void UpdateDimButton()
        {
            btnDim.BackColor = _master.DimActive ? Theme.DimOn : Theme.DimOff;
            btnDim.ForeColor = _master.DimActive ? Color.Black : Theme.TextBright;
            btnDim.Text = _master.DimActive ? "DIMMED" : "DIM";
        }

        private List<CueRow> GetRows()
        {
            // Builds a new list each call, in the panel's child order, which is the playlist
            // order. Panel controls that are not CueRow are left out.
            return flpPlaylist.Controls.OfType<CueRow>().ToList();
        }

        private CueRow FindRow(CueItem item)
        {
            // Matches by reference to the exact CueItem instance, not by equal content.
            return GetRows().FirstOrDefault(r => ReferenceEquals(r.Cue, item));
        }

        private CueRow NextEnabledRow(CueRow row)
        {
            var rows = GetRows();
            // A row that is not in the list gives null, as does reaching the end without finding a
            // row that is not skipped.
            var idx = rows.IndexOf(row);
            if (idx < 0)
            {
                return null;
            }
            for (int i = idx + 1; i < rows.Count; i++)
            {
                if (!IsSkipped(rows[i]))
                {
                    return rows[i];
                }
            }
            return null;
        }

        private CueRow PreviousEnabledRow(CueRow row)
        {
            var rows = GetRows();
            // When the row is not found, idx is -1, the loop does not run and the result is null.
            var idx = rows.IndexOf(row);
            for (int i = idx - 1; i >= 0; i--)
            {
                if (!IsSkipped(rows[i]))
                {
                    return rows[i];
                }
            }
            return null;
        }

        private CueRow FirstEnabledFrom(CueRow row)
        {
            // A disposed row, such as one removed from the list, is treated like no playhead.
            if (row == null || row.IsDisposed)
            {
                return null;
            }
            return IsSkipped(row) ? NextEnabledRow(row) : row;
        }

        private void SetPlayhead(CueRow row)
        {
            _playheadRow = row;
            // Marks both the playhead row and the row VisibleRowFor returns for it. The list
            // scrolls only when that row is visible.
            var shown = VisibleRowFor(row);
            foreach (var r in GetRows())
            {
                r.IsPlayhead = ReferenceEquals(r, row) || ReferenceEquals(r, shown);
            }
            if (shown != null && shown.Visible)
            {
                flpPlaylist.ScrollControlIntoView(shown);
            }
            UpdateTransportState();
            PrepareAhead();
        }

        private void PrepareAhead()
        {
            try
            {
                var rows = GetRows();
                // Takes the playhead row and the two rows after it, skipping containers. KeepOnly
                // runs first so that sources outside this window are released before the new ones
                // are prepared.
                var idx = _playheadRow == null ? -1 : rows.IndexOf(_playheadRow);
                var ahead = idx < 0 ? new List<CueItem>() : rows.Skip(idx).Take(3)
                    .Select(r => r.Cue).Where(c => !c.IsContainer).ToList();
                PreparedSources.KeepOnly(ahead);
                PreparedSources.Prepare(ahead);
            }
            catch (Exception ex)
            {
                // A failure here is only logged, because cues that were not prepared are opened
                // when they are played.
                Log.Warn("Opening the next cues ahead failed (they open when they're played).", ex);
            }
        }

        private void RenumberRows()
        {
            // The order matters: rows are sorted by page, nesting is normalized, visibility is
            // applied, and only then are numbers given, so numbers follow the final order,
            // starting at 1.
            SortRowsByPage();
            NormalizeNesting(false);
            ApplyRowVisibility();
            var rows = GetRows();
            for (int i = 0; i < rows.Count; i++)
            {
                rows[i].Number = i + 1;
            }
            UpdateListEnd();
            UpdateTransportState();
        }

        private int RowWidth()
        {
            // Fit the list view: panel width minus a scrollbar's worth of room, so the
            // horizontal scrollbar never shows.
            var width = _listHost != null ? _listHost.ClientSize.Width : flpPlaylist.ClientSize.Width;
            // Enforces a minimum of 360 logical units. Example: a client width of 800 with 8 of
            // padding gives 800 − 8 − 14 scaled units.
            return Math.Max(LogicalToDeviceUnits(360),
                width - flpPlaylist.Padding.Horizontal - LogicalToDeviceUnits(14));
        }

        private void SizeRows()
        {
            ApplyRowVisibility();
            UpdateListEnd();
            flpPlaylist.Invalidate();
        }

        private void flpPlaylist_ClientSizeChanged(object sender, EventArgs e)
        {
            SizeRows();
        }

        private CueRow AddRow(CueItem item, int insertAt)
        {
            // While loading, restoring or keeping item pages, the cue keeps its stored page.
            // Otherwise it is moved to the page currently shown.
            if (!_loading && !_restoring && !_keepItemPage)
            {
                item.CuePage = _cuePage;
            }
            // Rows are locked for anyone without designer access.
            var row = new CueRow(item) { ContextMenuStrip = cmsCue, Locked = !Access.IsDesigner };
            row.ToggleCollapseRequested += (s, e) => ToggleCollapse((CueRow)s);
            row.RowClicked += (s, e) => Row_Clicked((CueRow)s);
            row.RowDoubleClicked += (s, e) =>
            {
                var r = (CueRow)s;
                // Double-click is ignored while BackupBlocks is true. A disabled cue only flashes
                // a message. Otherwise the playhead moves to the row before it fires, so the next
                // cue follows from there.
                if (BackupBlocks())
                {
                    return;
                }
                if (r.Cue.Disabled)
                {
                    FlashStatus("Cue " + r.Number + " is disabled");
                    return;
                }
                SetPlayhead(r);
                FireRow(r, true);
            };
            row.RemoveRequested += (s, e) =>
            {
                // BeginInvoke runs the confirmation after the row's event handler has returned, so
                // the row is not removed from inside its own event.
                BeginInvoke((MethodInvoker)(() => ConfirmRemoveRow((CueRow)s)));
            };
            row.SettingsChanged += (s, e) => MarkDirty();
            row.StopRequested += (s, e) =>
            {
                var r = (CueRow)s;
                if (BackupBlocks())
                {
                    return;
                }
                // Pending follow-ons from this row are cancelled before the cue stops, so stopping
                // the cue does not start the next one.
                CancelFollowsFrom(r);
                _engine.StopCue(r.Cue);
                UpdateTransportState();
            };
            row.EditRequested += (s, e) =>
            {
                var r = (CueRow)s;
                if (r.Cue.IsContainer)
                {
                    EditContainer(r);
                    return;
                }
                OpenRowEditor(r);
            };
            row.DuplicateRequested += (s, e) => DuplicateRow((CueRow)s);
            row.RelinkRequested += (s, e) => Relink(((CueRow)s).Cue);
            row.DragEnter += flpPlaylist_DragOver;
            row.DragOver += flpPlaylist_DragOver;
            row.DragDrop += flpPlaylist_DragDrop;
            row.DragLeave += flpPlaylist_DragLeave;
            row.DragStarting += Row_DragStarting;
            row.DragFinished += Row_DragFinished;
            flpPlaylist.Controls.Add(row);
            row.Width = RowWidth();
            if (insertAt >= 0)
            {
                // Add appends the row at the end. SetChildIndex then moves it, clamped to the new
                // last index. A negative insertAt leaves it at the end.
                flpPlaylist.Controls.SetChildIndex(row, Math.Min(insertAt, flpPlaylist.Controls.Count - 1));
            }
            UpdateListEnd();
            return row;
        }

        private async void AddFiles(IEnumerable<string> files, int insertAt)
        {
            // Import is allowed only for designers, and the user may cancel at the profile choice.
            if (!DesignerOnly())
            {
                return;
            }
            var list = files.ToList();
            AppSettings profile;
            if (!PickImportProfile(list.Count, out profile))
            {
                return;
            }
            var failed = new List<string>();
            CueRow firstAdded = null;
            // multiChoice is passed by ref for every file in the loop, so state from
            // HandleMultichannel carries over between files.
            bool? multiChoice = null;
            int total = list.Count;
            int done = 0;
            int batch = 0;
            if (_busyBar != null)
            {
                _busyBar.Progress = 0;
            }
            flpPlaylist.SuspendLayout();
            try
            {
                foreach (var file in list)
                {
                    done++;
                    SetBusy((MediaImport.IsVideo(file) ? "Extracting the audio from: " : "Importing file: ")
                        + Path.GetFileName(file) + (total > 1 ? "  (" + done + " of " + total + ")" : ""));
                    if (_busyBar != null)
                    {
                        // With several files, progress shows the fraction already finished.
                        // Example: the 3rd of 4 shows 0.5. A single file uses -1, the same value
                        // set when the import ends.
                        _busyBar.Progress = total > 1 ? (double)(done - 1) / total : -1;
                    }
                    CueItem item = null;
                    // Videos are skipped with a note when the video import feature is off. Each
                    // failing file is collected and the rest still import.
                    if (MediaImport.IsVideo(file) && !Features.VideoImport)
                    {
                        failed.Add(Path.GetFileName(file) + " — video import is part of VellaVia Pro");
                        continue;
                    }
                    try
                    {
                        var audioPath = await MediaImport.PrepareAsync(file);
                        var playable = audioPath;
                        // The cue is constructed on a worker thread, keeping the UI thread free
                        // while the file is opened.
                        item = await System.Threading.Tasks.Task.Run(() => new CueItem(playable));
                        if (MediaImport.IsVideo(file))
                        {
                            item.DisplayName = Path.GetFileNameWithoutExtension(file);
                        }
                        HandleMultichannel(item, list.Count > 1, ref multiChoice);
                        ApplyDefaults(item, false, profile);
                    }
                    catch (Exception ex)
                    {
                        failed.Add(Path.GetFileName(file) + " — " + ex.Message);
                        continue;
                    }
                    // The form may have been closed during the awaits. The method then returns;
                    // the finally block still runs but skips all UI work.
                    if (IsDisposed)
                    {
                        return;
                    }
                    var row = AddRow(item, insertAt);
                    if (insertAt >= 0)
                    {
                        // insertAt is advanced so that several files keep their order at the drop
                        // point.
                        insertAt++;
                    }
                    if (firstAdded == null)
                    {
                        firstAdded = row;
                    }
                    // Every 20 rows, layout is resumed, rows are renumbered and resized, and
                    // layout is suspended again.
                    if (++batch >= 20)
                    {
                        // Close the batch so the grid shows result per batch and the form
                        // stays responsive.
                        batch = 0;
                        flpPlaylist.ResumeLayout(true);
                        RenumberRows();
                        SizeRows();
                        flpPlaylist.SuspendLayout();
                    }
                }
            }
            finally
            {
                if (!IsDisposed)
                {
                    // Layout must always be resumed here, or the list would stay frozen after an
                    // error.
                    flpPlaylist.ResumeLayout(true);
                    RenumberRows();
                    SizeRows();
                    if (_busyBar != null)
                    {
                        _busyBar.Progress = -1;
                    }
                    SetBusy(null);
                }
            }
            if (firstAdded != null)
            {
                // The first imported row becomes the playhead only when there was none before.
                if (_playheadRow == null)
                {
                    SetPlayhead(firstAdded);
                }
                MarkDirty();
                UpdateTransportState();
            }
            ShowSkipped(failed);
        }

        private void SetBusy(string text)
        {
            _busyText = text;
            // The wait cursor is turned off each time. A null text hides the busy bar, and the
            // status line reads _busyText.
            UseWaitCursor = false; // the busy bar replaces the hourglass
            if (_busyBar != null)
            {
                _busyBar.Visible = text != null;
            }
            UpdateStatusLine();
        }
    }
}
