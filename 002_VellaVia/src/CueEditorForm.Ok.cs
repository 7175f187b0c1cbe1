/*
 * Commits the editor when OK is pressed. It first checks the trigger and show control inputs; on
 * the first error it switches to the tab at fault and returns. It then resolves a clash between
 * starting the next cue alongside this one and this cue also playing next. Only then are the send
 * lists stored on the working copy, which is cloned, filled from the remaining controls and copied
 * onto Target. Finally _committed is set and Applied is raised before the form closes.
 */
namespace VellaVia;

public partial class CueEditorForm
{
    private void btnOK_Click(object sender, EventArgs e)
    {
        // bind any pending numeric edits (NumericUpDowns validate on focus loss)
        foreach (NumericUpDown nud in new[] { nudStart, nudEnd, nudFadeIn, nudFadeOut, nudEmptyLength,
                                              nudDuckPct, nudPostWait, nudStartNextDelay, nudGoLock,
                                              nudMidiCh, nudMidiNote })
        {
            _ = nud.Value; // forces a value-changed commit
        }

        // 1) validate + harvest trigger UI (all error paths before any mutation)
        var tc = default(TimecodeValue);
        // The parse runs only when the timecode trigger is ticked. Otherwise tc keeps its default
        // value, and the typed text is stored unchanged further down.
        if (chkTc.Checked && !TimecodeValue.TryParse(mtbTc.Text, out tc))
        {
            tabs.SelectedTab = tabTriggers;
            StageMessageBox.Show(this, "The timecode trigger isn't a valid time. Use HH:MM:SS:FF, e.g. 01:00:30:00.",
                "Timecode", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        string oscAddress = OscMessage.Normalize(txtOscAddress.Text);
        if (chkOsc.Checked && oscAddress.Length < 2)
        {
            tabs.SelectedTab = tabTriggers;
            StageMessageBox.Show(this, "Enter an OSC address for the trigger, e.g. /sfx/thunder.",
                "OSC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The built-in prefixes are refused only while the OSC trigger is ticked.
        if (chkOsc.Checked && (oscAddress.StartsWith("/cue/") || oscAddress.StartsWith("/playlist/")
                               || oscAddress.StartsWith("/quickhit/")))
        {
            tabs.SelectedTab = tabTriggers;
            StageMessageBox.Show(this, "Addresses starting with /cue/, /quickhit/ or /playlist/ are built in. Pick a different custom address.",
                "OSC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (chkKey.Checked && KeyMap.IsReserved(_key))
        {
            tabs.SelectedTab = tabTriggers;
            StageMessageBox.Show(this, "That keyboard shortcut is already used by the main screen or Script View. Pick another key.",
                "Keyboard shortcut", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // A null result from either grid means one row failed its own check.
        List<CueSend>? sends = ReadSendGrid();
        if (sends == null)
        {
            tabs.SelectedTab = tabShowControl;
            StageMessageBox.Show(this, "One of the Show control messages isn't right yet (see the ✗ next to it). Fix it, untick it, or remove it.",
                "Show control", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        List<CueDmx>? dmxSends = ReadDmxGrid();
        if (dmxSends == null)
        {
            tabs.SelectedTab = tabShowControl;
            StageMessageBox.Show(this, "One of the DMX rows isn't right yet (see the ✗ next to it). Fix it, untick it, or remove it.",
                "DMX out", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // starting the next cue together with this one clashes with this cue also playing next. Offer the fix
        if (!_isQuickHit && chkStartNext.Checked && _working.PlaysNext)
        {
            decimal postWait = nudPostWait.Value, followDelay = nudStartNextDelay.Value;
            string wait = Math.Abs((double)postWait) >= 0.05 ? $" after a {(double)postWait:0.0#} s post-wait" : "";
            string delay = (double)followDelay >= 0.05 ? $"{(double)followDelay:0.0#} s after this one starts"
                : "at the same time as this one";
            var ask = StageDialog.Ask(this, "Start the next cue", "The next cue would start right away",
                $"\"Start the next cue as well\" (Behavior tab) starts the next cue {delay}" +
                $". This cue is also set to play next{wait}, which can't happen if it's already playing.\r\n\r\n" +
                $"To have the next cue follow this one (after the post-wait), untick \"Start the next cue as well\".",
                DialogTone.Question,
                new[]
                {
                    new DialogChoice("untick", "Untick it (follow after the post-wait)", ChoiceStyle.Primary) { IsDefault = true },
                    new DialogChoice("keep", "Keep both", ChoiceStyle.Normal),
                    new DialogChoice("cancel", "Cancel", ChoiceStyle.Cancel) { IsCancel = true }
                });
            // Cancel keeps the form open with nothing changed. "Untick" changes only the checkbox,
            // which is read again below for StartNext and its delay.
            if (ask.Key == "cancel") return;
            if (ask.Key == "untick") chkStartNext.Checked = false;
        }

        // 2) apply UI to working copy
        _working.Sends = sends;
        _working.DmxSends = dmxSends;
        // Library use is recorded, and settings saved, only when there is at least one row; only
        // enabled rows are passed.
        if (sends.Count > 0 || dmxSends.Count > 0)
        {
            ShowControlLibrary.RecordUse(sends.Where(x => x.Enabled), dmxSends.Where(x => x.Enabled));
            AppSettings.Current.Save();
        }
        // A blank name box leaves the clone's display name as it was.
        CueItem clone = _working.Clone();
        if (txtName.Text.Trim().Length > 0) clone.DisplayName = txtName.Text.Trim();

        // This applies to cues with audio and to YouTube cues. For example, with a duration of
        // 93.2 s, an end of 93.198 is stored as 0.
        if (!clone.IsEmpty || clone.IsYouTube)
        {
            // if "end" sits (within display rounding) at the file's own end, store 0 (natural end)
            if (clone.EndSec >= DurationSec - 0.005) clone.EndSec = 0;
        }

        clone.StopAllOthers = chkStopAll.Checked;
        // Stop all wins, so stop previous is stored only when stop all is off.
        clone.StopPrevious = chkStopPrevious.Checked && !chkStopAll.Checked;
        clone.StartNext = chkStartNext.Checked;
        // The delay is kept only when start-next is on and the cue is not a quick hit; otherwise
        // it is stored as 0.
        clone.StartNextDelaySec = chkStartNext.Checked && !_isQuickHit ? (double)nudStartNextDelay.Value : 0d;
        clone.DuckOthers = chkDuck.Checked;
        clone.DuckPercent = (double)nudDuckPct.Value;
        clone.DuckHits = chkDuckHits.Checked;
        clone.PostWaitSec = _isQuickHit ? 0d : (double)nudPostWait.Value;   // post wait is meaningless on a quick hit
        clone.GoLockSec = (double)nudGoLock.Value;
        clone.Disabled = chkDisabled.Checked;
        // Each action cast turns an unselected combo (-1) into the first action. The key trigger
        // counts as enabled only if a key is assigned. The timecode is stored in the parsed form
        // when enabled and as raw text otherwise. An OSC address of one character or fewer is
        // stored empty.
        clone.Triggers = new CueTriggers
        {
            KeyEnabled = chkKey.Checked && _key != Keys.None,
            Key = KeyCodes.ToKeyCode(_key),
            KeyAction = (TriggerAction)Math.Max(0, cboKeyAction.SelectedIndex),
            MidiEnabled = chkMidi.Checked,
            MidiChannel = (int)Math.Round(nudMidiCh.Value),
            MidiNote = (int)Math.Round(nudMidiNote.Value),
            MidiAction = (TriggerAction)Math.Max(0, cboMidiAction.SelectedIndex),
            ClockEnabled = chkClock.Checked,
            ClockTime = dtpClock.Value.ToString("HH:mm:ss"),
            ClockAction = (TriggerAction)Math.Max(0, cboClockAction.SelectedIndex),
            TimecodeEnabled = chkTc.Checked,
            Timecode = chkTc.Checked ? tc.ToString() : mtbTc.Text,
            TimecodeAction = (TriggerAction)Math.Max(0, cboTcAction.SelectedIndex),
            TimecodeLoopback = TcListensToLoopback,
            OscEnabled = chkOsc.Checked,
            OscAddress = oscAddress.Length > 1 ? oscAddress : "",
            OscAction = (TriggerAction)Math.Max(0, cboOscAction.SelectedIndex),
            DmxEnabled = chkDmx.Checked,
            DmxChannel = (int)Math.Round(nudDmxChannel.Value),
            DmxAction = (TriggerAction)Math.Max(0, cboDmxAction.SelectedIndex),
            DmxStopOnRelease = chkDmxRelease.Checked,
        };

        // 3) blit
        Target.CopyEditorSettingsFrom(clone);
        // The edit is marked committed before Applied handlers run and the form closes.
        _committed = true;
        Applied?.Invoke(this, EventArgs.Empty);
        Close();
    }
}
