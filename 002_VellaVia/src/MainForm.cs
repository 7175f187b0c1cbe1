/*
 * Runs two-computer redundancy for the show: one computer is the main and runs the cues, while the
 * backup mirrors it and takes over when the main goes silent, freezes or loses audio. The
 * properties at the top swap the engines, inputs and show output, moving the event handlers from
 * the old object to the new one, and pass show-owned state through to `_show`. On the backup,
 * `ServiceBackupFollower` is called with the link and the link's current time. It first checks the
 * takeover conditions, then copies the main's latest state into this window: playhead, pending
 * follows, master controls, transition, timecode and show timer. `BecomeMain` and `StepDown`
 * switch roles and clear the follow state, while `UpdateBackupIndicator` and `UpdateBackupBanner`
 * show the result. Show documents are kept the same through `FetchMainShow` and `ServiceShowSync`
 * on the backup, `Backup_ShowRequested` on the main, and `Backup_ShowReceived` then
 * `ApplyMainShow` on the backup.
 */
using NAudio.Wave;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Net;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace VellaVia;

public partial class MainForm : Form, IStageConsole
{
    /// <summary>
    /// Setting the engine detaches `CueFinished` from the old instance before attaching it to the
    /// new one, so only the current engine reaches this form. Setting the same instance again
    /// leaves exactly one subscription, and setting null just detaches.
    /// </summary>
    AudioEngine _engine
    {
        get { return __engine; }
        set
        {
            if (__engine != null) __engine.CueFinished -= Engine_CueFinished;
            __engine = value;
            if (__engine != null) __engine.CueFinished += Engine_CueFinished;
        }
    }
    /// <summary>
    /// Same swap pattern for the engine that plays hits, with its own finish handler.
    /// </summary>
    AudioEngine _hitEngine
    {
        get { return __hitEngine; }
        set
        {
            if (__hitEngine != null) __hitEngine.CueFinished -= HitEngine_CueFinished;
            __hitEngine = value;
            if (__hitEngine != null) __hitEngine.CueFinished += HitEngine_CueFinished;
        }
    }

    /// <summary>
    /// Both MIDI events, note-on and MTC, are moved together, so the form never listens to an old
    /// MIDI service.
    /// </summary>
    MidiService? _midi
    {
        get { return __midi; }
        set
        {
            if (__midi != null) { __midi.NoteOn -= Midi_NoteOn; __midi.MtcReceived -= Midi_MtcReceived; }
            __midi = value;
            if (__midi != null) { __midi.NoteOn += Midi_NoteOn; __midi.MtcReceived += Midi_MtcReceived; }
        }
    }
    LtcReader? _ltc
    {
        get { return __ltc; }
        set
        {
            if (__ltc != null) __ltc.FrameDecoded -= Ltc_FrameDecoded;
            __ltc = value;
            if (__ltc != null) __ltc.FrameDecoded += Ltc_FrameDecoded;
        }
    }
    OscServer? _osc
    {
        get { return __osc; }
        set
        {
            if (__osc != null) __osc.MessageReceived -= Osc_MessageReceived;
            __osc = value;
            if (__osc != null) __osc.MessageReceived += Osc_MessageReceived;
        }
    }
    ArtNetReceiver? _artNet
    {
        get { return __artNet; }
        set
        {
            if (__artNet != null) __artNet.ChannelChanged -= ArtNet_ChannelChanged;
            __artNet = value;
            if (__artNet != null) __artNet.ChannelChanged += ArtNet_ChannelChanged;
        }
    }
    TimecodeInput? _tc
    {
        get { return __tc; }
        set
        {
            if (__tc != null) __tc.TimecodeReceived -= Timecode_Received;
            __tc = value;
            if (__tc != null) __tc.TimecodeReceived += Timecode_Received;
        }
    }
    /// <summary>
    /// A second timecode input with its own handler, swapped the same way as `_tc`.
    /// </summary>
    TimecodeInput? _tcLoop
    {
        get { return __tcLoop; }
        set
        {
            if (__tcLoop != null) __tcLoop.TimecodeReceived -= TimecodeLoop_Received;
            __tcLoop = value;
            if (__tcLoop != null) __tcLoop.TimecodeReceived += TimecodeLoop_Received;
        }
    }
    /// <summary>
    /// A live view of the show's list, not a copy: `ServiceBackupFollower` clears and refills
    /// `_show.PendingFollows` directly, and `BecomeMain` ages the same entries through this
    /// property.
    /// </summary>
    List<PendingFollow> _pendingFollows { get { return _show.PendingFollows; } }
    /// <summary>
    /// Both `Problem` and `Sent` are moved to the new output object, so failures and confirmations
    /// always come from the one in use.
    /// </summary>
    ShowControlOut? _showOut
    {
        get { return __showOut; }
        set
        {
            if (__showOut != null)
            {
                __showOut.Problem -= ShowOut_Problem;
                __showOut.Sent -= ShowOut_Sent;
            }
            __showOut = value;
            if (__showOut != null)
            {
                __showOut.Problem += ShowOut_Problem;
                __showOut.Sent += ShowOut_Sent;
            }
        }
    }
    /// <summary>
    /// The timer, its held flag and the transition time live on the show object, and these
    /// properties only forward to it.
    /// </summary>
    ShowClock _showTimer { get { return _show.Timer.Clock; } }
    bool _showTimerHeld
    {
        get { return _show.Timer.Held; }
        set { _show.Timer.Held = value; }
    }
    double _transitionSec
    {
        get { return _show.TransitionSec; }
        set { _show.TransitionSec = value; }
    }

    /// <summary>
    /// Reads `AppSettings.Current` on every access, so a settings object replaced elsewhere is seen
    /// on the next read.
    /// </summary>
    static AppSettings Settings { get { return AppSettings.Current; } }

    /// <summary>
    /// Builds the bracketed diagnostic appended to the takeover log line. Timestamps are link
    /// milliseconds, and a negative one means never received. Example: now 12000 and
    /// `LastStateAtMs` 10500 gives "1.50 s ago".
    /// </summary>
    string BackupDetail(RedundancyLink link, double now)
    {
        string Age(double at) { return at < 0 ? "never" : $"{(now - at) / 1000:0.00} s ago"; }
                                var st = _backupState;
        return $"[Last state from the main {Age(link.LastStateAtMs)}, last heartbeat {Age(link.LastAliveAtMs)}, " +
               $"main's window busy {link.MainUiAgeMs / 1000:0.00} s at that heartbeat, round trip " +
               $"{(double.IsNaN(link.RttMs) ? "unknown" : $"{link.RttMs:0.0} ms")}, main's audio {(st == null ? "unknown" : st.AudioOk ? "OK" : "FAILED")}, " +
               $"take over after {Settings.BackupTakeoverMs} ms.]";
    }

    // the word used for the backup computer's state right now
    string BackupStatusWord()
    {
        // Checks run in priority order: no state yet, then a different show, then this computer's
        // own audio, then differing cue content. The main-side branch of `UpdateBackupIndicator`
        // compares `link.BackupStatus` against these same words, so renaming one breaks that
        // match.
        var st = _backupState;
        if (st == null || _backupLink!.LastStateAtMs < 0) return "waiting";
        if (st.Show != _myFingerprint) return "show differs";
        if (_audioProblem) return "audio problem";
        if (BackupShowChanged) return "show changed";
        return "following";
    }

    /// <summary>
    /// Called repeatedly with the link's current time. Every path that promotes this computer
    /// returns at once, so nothing is mirrored in the tick that takes over.
    /// </summary>
    void ServiceBackupFollower(RedundancyLink link, double now)
    {
        // A handover sets a deadline. If it passes and no state has ever come from the other
        // computer, this one takes the main role back without sending the console switch.
        if (_handoverRevertAtMs > 0 && now > _handoverRevertAtMs && link.LastStateAtMs < 0)
        {
            _handoverRevertAtMs = -1;
            BecomeMain("the other computer didn't take the handover", sendSwitch: false);
            return;
        }
        var st = _backupState;
        // Infinite when no state has ever arrived, so every timeout comparison below counts it as
        // expired.
        double sinceState = link.LastStateAtMs >= 0 ? now - link.LastStateAtMs : double.PositiveInfinity;
        if (_backupArmed)
        {
            // A main is gone if no packet of any kind has been heard for the takeover time
            double sinceAlive = link.LastAliveAtMs >= 0 ? now - link.LastAliveAtMs : sinceState;
            // The frozen-window limit is never below 5000 ms or below the takeover time. Example:
            // a takeover time of 1500 gives 5000, and 8000 gives 8000.
            int softTimeout = Math.Max(5000, Settings.BackupTakeoverMs);
            if (sinceAlive > Settings.BackupTakeoverMs)
            {
                BecomeMain($"nothing heard from the main computer for {sinceAlive / 1000.0:0.0} s " +
                           "(VellaVia closed unexpectedly, the computer stopped, or the network was lost)",
                           detail: BackupDetail(link, now));
                return;
            }
            // No state from the running show for a long time = the main is still alive but its window is frozen
            else if (sinceState > softTimeout)
            {
                // Heartbeats still arrive here, but show state has stopped, so the main is treated
                // as frozen.
                BecomeMain($"the main's window stopped responding for {sinceState / 1000.0:0.0} s",
                           detail: BackupDetail(link, now));
                return;
            }
            else if (st != null && !st.AudioOk && !_audioProblem)
            {
                // The main's audio must stay failed for more than 300 ms before takeover: first
                // seen at 1000, takeover happens once now passes 1300. This branch is skipped
                // while this computer's own audio is also failing, and the `else` below clears the
                // timer once the main reports audio OK.
                if (_backupAudioBadSince < 0) _backupAudioBadSince = now;
                if (now - _backupAudioBadSince > 300.0)
                {
                    BecomeMain("the main's audio device failed", detail: BackupDetail(link, now));
                    return;
                }
            }
            else _backupAudioBadSince = -1;
        }
        // State older than 2000 ms is not mirrored, and the takeover checks above keep running
        // without it.
        if (st == null || sinceState > 2000) return;  // not following a live main right now
        if (st.Show != _myFingerprint) return;        // following, but the show isn't the same: not safe to mirror
        // From here on this computer may take over automatically.
        _backupArmed = true;
        // `ageSec` estimates how old the state is now: the time since it arrived plus half the
        // round trip. Example: now 5000, arrived at 4980, round trip 8 ms gives (20 + 4) / 1000 =
        // 0.024 s. An unknown round trip counts as 0.
        double rtt = double.IsNaN(link.RttMs) ? 0.0 : link.RttMs;
        double ageSec = (now - link.StateArrivedMs + rtt / 2) / 1000.0;
        // The configured offset and the current time are converted from ms to seconds, and
        // `FindBackupItem` is passed in so items can be looked up by the main's ids.
        _backupSync.Apply(st, ageSec, Settings.BackupOffsetMs / 1000.0, now / 1000.0, FindBackupItem, _engine, _hitEngine,
                          _master);
        // the playhead follows the main's
        var playRow = string.IsNullOrEmpty(st.Playhead) ? null : FindRow(FindBackupItem(st.Playhead, false));
        // An empty playhead id gives a null row. `SetPlayhead` is called only when the row
        // changes, not on every tick.
        if (!ReferenceEquals(playRow, _playheadRow)) SetPlayhead(playRow);
        // Pending follows of continue cues: re-arm with the main's remaining time
        _show.PendingFollows.Clear();
        // The rebuild time is kept so `BecomeMain` can age these remaining times by how long ago
        // they were built.
        _followsBuiltAtMs = now;
        // Follows whose source id isn't found in this show are dropped. Remaining time is reduced
        // by the state's age and clamped at zero. Example: 1.0 s with an age of 0.024 gives 0.976.
        foreach (var f in st.Follows)
        {
            var src = FindBackupItem(f.Id, false);
            if (src != null) _show.PendingFollows.Add(new PendingFollow { Source = src, Remaining = Math.Max(0, f.Rem - ageSec), WithStart = f.WithStart });
        }
        // Show-level controls
        if (Math.Abs(_master.MasterDb - st.MasterDb) > 0.01 || Math.Abs(_master.DimDb - st.DimDb) > 0.01) ApplyMasterControls(st.MasterDb, st.DimDb);
        // Levels are copied only when they differ by more than 0.01 dB, and dim and mute only when
        // they change, so the buttons are redrawn only on a real change.
        if (_master.DimActive != st.DimOn) { _master.DimActive = st.DimOn; UpdateDimButton(); }
        if (_master.Muted != st.Muted) { _master.Muted = st.Muted; UpdateMuteButton(); }
        // The transition follows when it differs by more than 1 ms.
        if (Math.Abs(_transitionSec - st.TransitionSec) > 0.001)
        {
            // `SetTransition` runs with `_loading` set, and the finally block restores the
            // previous value even if it throws.
            var save = _loading; _loading = true;
            try { SetTransition(st.TransitionSec); }
            finally { _loading = save; }
        }
        // Timecode: rate and phase follow the main; the cue whose end frames drive it follows too
        FollowMainTimecode(st, ageSec);
        // The main's show timer: times and (re)starts follow his, laps are his finished ones
        FollowMainShowTimer(st, ageSec);
    }

    // The main's show timer, seen here: running or paused at his clock's reading (advanced by the message's age), his
    // finished laps in his own terms: times and (re)starts follow his, so engaging the backup later carries on seamlessly
    void FollowMainShowTimer(RedundancyState st, double ageSec)
    {
        // The main's laps are rebuilt as local `TimerLap` objects, with durations given in
        // seconds.
        var mine = st.TimerLaps.Select(l => new TimerLap { Name = l.Name, Duration = TimeSpan.FromSeconds(l.Sec), StartedAt = l.Start, EndedAt = l.End }).ToList();
        // The main's reading is advanced by the state's age only while his timer runs, and a
        // paused reading is taken as is.
        if (_show.Timer.Mirror(st.TimerSec + (st.TimerRun ? ageSec : 0), st.TimerRun, st.TimerHeld, st.TimerPart, mine))
            RefreshLaps();                                       // adopted the main's finished-laps list: keep the window's in step
    }

    // The show timecode on the backup, identical to the main's: the cue that owns it, the end frame that drives it,
    // and rate+phase following the main's sender
    void FollowMainTimecode(RedundancyState st, double ageSec)
    {
        // Driver, run cue, end frame and held flag are copied before the sender checks, so they
        // track the main even when this computer sends no timecode.
        _tcDriver = FindBackupItem(st.TcDriver, false);
        _tcRunCue = FindBackupItem(st.TcRunCue, false);
        _tcRunEndFrame = st.TcRunEnd;
        _tcRunHeld = st.TcHeld;
        if (!TcOutActive) return;               // this computer doesn't send timecode
        // When the main's timecode is off, this computer's sender stops as well.
        if (!st.TcOn) { if (TcOut.Running) TcOut.Stop(); return; }
        if (st.TcRate != TcOut.RateCode) return; // different frame rates can't follow each other
        // The configured offset, converted to frames. Example: 40 ms at 25 fps gives 1 frame.
        double offsetFrames = Settings.BackupOffsetMs / 1000.0 * TcOut.RealFps;
        // Example: main at frame 1000, running, age 0.024 s, 25 fps and a 1-frame offset gives
        // 1000 + 0.6 + 1 = 1001.6. A stopped main is not advanced.
        double frame = st.TcFrame + (st.TcRun ? ageSec * TcOut.RealFps : 0) + offsetFrames;
        TcOut.Chase(frame, st.TcRun, 0.5);
    }

    // The main stopped (or handed over): this computer becomes the main. Pending follows are advanced by the age of the
    // last state, the console is told (if set up), and the other computer hears of the takeover.
    void BecomeMain(string reason, bool sendSwitch = true, string? detail = null)
    {
        // Acts only on a backup with a link, so calling it twice promotes only once.
        var link = _backupLink;
        if (link == null || BackupRole != RedundancyRole.Backup) return;
        // Pending follows hold the main's remaining time as of their last rebuild. Advance them by
        // the time since then. Example: 2.0 s remaining, rebuilt 0.6 s ago, gives 1.4 s.
        if (link.StateArrivedMs >= 0 && _followsBuiltAtMs >= 0)
        {
            // The shift is measured on the link clock, the same clock `_followsBuiltAtMs` was
            // taken from.
            double shift = (link.NowMs - _followsBuiltAtMs) / 1000.0;
            foreach (var f in _pendingFollows) f.Remaining = Math.Max(0, f.Remaining - shift);
        }
        // Switches the link's role first, then records why and when this computer was promoted for
        // the indicator.
        link.SwitchRole(RedundancyRole.Main);
        _promoted = true; _promotedAtUtc = DateTime.UtcNow.Ticks; _roleReason = reason;
        // The follow flags are cleared, so a later step down starts arming again from scratch.
        _backupArmed = false; _backupAudioBadSince = -1; _handoverRevertAtMs = -1;
        // The timecode mute is recomputed for the new role.
        ApplyTimecodeMute();
        Log.Warn("THIS COMPUTER IS NOW THE MAIN: " + reason + "." + (string.IsNullOrEmpty(detail) ? "" : " " + detail));
        // The revert after an untaken handover passes `sendSwitch: false`, and the other computer
        // is told of the takeover in every case.
        if (sendSwitch) SendConsoleSwitch();
        link.SendTakeover(reason);
        FlashStatus("NOW THE MAIN: " + reason);
        UpdateBackupIndicator();
        UpdateTransportState();
    }
    // This main goes back to being the backup: the follow state starts over.
    void StepDown(string reason)
    {
        // Acts only on a main with a link.
        var link = _backupLink;
        if (link == null || BackupRole != RedundancyRole.Main) return;
        link.SwitchRole(RedundancyRole.Backup);
        // Dropping the state makes the indicator read "waiting", and arming needs fresh state from
        // a main.
        _promoted = false; _roleReason = reason; _backupArmed = false; _backupState = null; _backupAudioBadSince = -1;
        _backupSync.Reset();
        ApplyTimecodeMute();
        Log.Warn("This computer is now the BACKUP: " + reason + ".");
        FlashStatus("NOW THE BACKUP: " + reason);
        UpdateBackupIndicator();
        UpdateTransportState();
    }

    /// <summary>
    /// Sends the configured console switch message on takeover. A blank message sends nothing, the
    /// kind defaults to "osc", and an empty string back from `SendNow` is taken as sent.
    /// </summary>
    void SendConsoleSwitch()
    {
        AppSettings s = Settings;
        if (string.IsNullOrWhiteSpace(s.BackupSwitchMessage)) return;
        try
        {
            var send = new CueSend { Kind = s.BackupSwitchKind ?? "osc", Target = s.BackupSwitchTarget ?? "", Message = s.BackupSwitchMessage };
            string why = _showOut.SendNow(send, "Backup takeover", false);
            if (why.Length == 0) Log.Info($"Backup: console switch sent ({send.Message}).");
        }
        catch (Exception ex) { Log.Warn("Backup: the console switch message couldn't be sent.", ex); }
    }

    /// <summary>
    /// Builds text, color and tooltip for the current role, then applies later overrides: " · CAN'T
    /// SEND" is appended when nothing is heard, and a second main on the network replaces
    /// everything. The banner is updated from here as well.
    /// </summary>
    void UpdateBackupIndicator()
    {
        if (_lblBackup == null) return;
        var link = _backupLink;
        var role = BackupRole;
        // With redundancy off, all three controls are hidden and nothing else is computed.
        if (role == RedundancyRole.Off)
        {
            if (_lblBackup.Visible) _lblBackup.Visible = false;
            if (_backupDot.Visible) _backupDot.Visible = false;
            if (_backupBanner.Visible) _backupBanner.Visible = false;
            return;
        }
        bool heardOther = false;
        double now = link.NowMs;
        string text, tip;
        Color color;
        Color bad = Color.FromArgb(235, 70, 70);
        string rea = string.IsNullOrEmpty(_roleReason) ? "" : " (" + _roleReason + ")";
        if (role == RedundancyRole.Main)
        {
            string headLabel = _promoted ? "MAIN (was backup)" : "MAIN";
            string bm = string.IsNullOrEmpty(link.BackupMachine) ? "the other computer" : link.BackupMachine;
            // The backup counts as present if it was heard within the last 2000 ms.
            bool seen = link.LastBackupAtMs >= 0 && now - link.LastBackupAtMs < 2000;
            string status = link.BackupStatus;                 // what the backup computer says about itself
            heardOther = seen;
            string rttText = seen && !double.IsNaN(link.RttMs) ? $"  ·  {link.RttMs:0.0} ms" : "";
            if (!seen)
            {
                text = headLabel + " · NO BACKUP";
                // A promoted main with no backup is shown red, because nothing is left to take
                // over from it.
                color = _promoted ? bad : Theme.TcStopped;
                tip = "This computer runs the show" + rea + ". No other computer is answering as its backup (Settings → Backup), " +
                      "so a failure here would stop the show." +
                      (_promoted ? " When the other computer is running again, it joins as the backup by itself." : "");
            }
            else if (status == "show differs")
            {
                text = headLabel + " · backup has another show" + rttText; color = Theme.TcStopped;
                tip = "The backup computer's (" + bm + ") show isn't the same as this one. Save the show here and open that file on the backup.";
            }
            else if (status == "audio problem")
            {
                text = headLabel + " · backup audio problem" + rttText; color = bad;
                tip = "The backup computer (" + bm + ") is following, but its audio output isn't working, so a takeover would be silent. " +
                      "Check its audio device (Settings → Audio on that computer).";
            }
            else if (status == "show changed")
            {
                text = headLabel + " · backup's show not the same" + rttText; color = Theme.TcStopped;
                tip = "The backup computer (" + bm + ") is following, but some cue settings are different there (a change made " +
                      "here, or there). On the backup: click its blue bar → Compare with the main's show.";
            }
            else if (status == "following")
            {
                text = headLabel + " · backup ready" + rttText; color = Theme.TcRunning;
                tip = "This computer runs the show" + rea + ". The other computer (" + bm + ") is its backup, " +
                      "following in step and ready to take over. Right-click to swap.";
            }
            else
            {
                text = headLabel + " · backup not following yet" + rttText; color = Theme.TcStopped;
                tip = "The backup computer can hear this one but isn't following yet.";
            }
        }
        else
        {
            string s = BackupStatusWord();                     // the backup computer's status word
            // The main counts as heard if either a state or a heartbeat arrived within 2000 ms.
            heardOther = (link.LastStateAtMs >= 0 && now - link.LastStateAtMs < 2000) || (link.LastAliveAtMs >= 0 && now - link.LastAliveAtMs < 2000);
            string rttText = double.IsNaN(link.RttMs) ? "" : $"  ·  {link.RttMs:0.0} ms";
            // The same rate mismatch makes `FollowMainTimecode` stop following, so the tooltip
            // says so.
            string fpsNote = _backupState is { TcOn: true } && TcOutActive && _backupState.TcRate != TcOut.RateCode
                ? " The two computers have different timecode frame rates set: set them the same." : "";
            switch (s)
            {
                case "audio problem":
                    text = "BACKUP · AUDIO PROBLEM"; color = bad;
                    tip = "This computer is following the main, but its own audio output isn't working, so a takeover would be silent. Check Settings → Audio." + fpsNote; break;
                case "show changed":
                    text = "BACKUP · show not the same" + rttText; color = Theme.TcStopped;
                    tip = "Following the main, but some cue settings are different from the main's. Click the bar at the top → Compare with the main's show." + fpsNote; break;
                case "following":
                    text = "BACKUP · following the main" + rttText; color = Theme.TcRunning;
                    tip = $"Following the main ({link.MainMachine}, {link.MainAddress}){rea}. Takes over if the main is silent for " +
                          $"{Settings.BackupTakeoverMs} ms. Re-alignments so far: {_backupSync.Corrections}." + fpsNote; break;
                case "show differs":
                    text = "BACKUP · different show!"; color = Theme.TcStopped;
                    tip = "The main has another show (or an unsaved change). Save the show on the main and open that file here."; break;
                default:
                    text = "BACKUP · waiting for the main"; color = Theme.TcStopped;
                    tip = "Nothing heard from a main with this pair name and password yet (Settings → Backup)" + rea + "."; break;
            }
        }
        // Shown only when nothing has been heard from the other computer and sending to it reports
        // a problem.
        if (!heardOther && link.SendProblem != null)            // nothing heard from the other computer and packets to it fail
        {
            text += " · CAN'T SEND"; color = bad;
            tip = "Packets to the other computer fail (" + link.SendProblem + "). Check that Windows Firewall allows VellaVia " +
                  "(UDP port " + AppSettings.Current.BackupPort + ") on this network, and that both computers are on the same network.";
        }
        // Another computer acting as the MAIN with the same pair name is flagged right away
        if (_otherMainWarning != null && now - _otherMainAtMs < 5000)
        {
            // The warning lasts 5000 ms after the last report of another main and overrides every
            // other text.
            text = "TWO MAINS ON THE NETWORK";
            color = Color.FromArgb(235, 70, 70);
            tip = "Another computer is acting as the MAIN with the same pair name (" + _otherMainWarning + ") and neither gives way. " +
                  "Right-click → Settings, and set one of them as the BACKUP.";
        }
        if (!_lblBackup.Visible) _lblBackup.Visible = true;
        if (!_backupDot.Visible) _backupDot.Visible = true;
        // The dot blinks while the other computer is unheard: the last argument is true during the
        // first 500 ms of each second, so now 12300 gives true. It stays steady once heard.
        _backupDot.SetState(role == RedundancyRole.Backup, heardOther, !heardOther || now % 1000 < 500);
        // Tooltips, text and color are assigned only when they change, which keeps repeated calls
        // cheap.
        if (tipMain.GetToolTip(_backupDot) != tip) tipMain.SetToolTip(_backupDot, tip);
        UpdateBackupBanner(role, now);
        if (_lblBackup.Text != text) _lblBackup.Text = text;
        if (_lblBackup.ForeColor != color) _lblBackup.ForeColor = color;
        if (tipMain.GetToolTip(_lblBackup) != tip) tipMain.SetToolTip(_lblBackup, tip);
    }

    // the backup's show isn't the main's (built differently, or a cue setting differs)
    bool BackupShowDiffers
    {
        get
        {
            var st = _backupState;
            // False unless this computer is the backup and has received state from a main.
            if (BackupRole != RedundancyRole.Backup || st == null || _backupLink!.LastStateAtMs < 0) return false;
            return st.Show != _myFingerprint || BackupShowChanged;
        }
    }
    // the content fingerprints of the two shows differ (a cue setting isn't the same)
    bool BackupShowChanged
    {
        get
        {
            var st = _backupState;
            // A difference is claimed only when both content fingerprints are non-empty, so a
            // fingerprint not yet computed on either side never counts as a change.
            return st != null && !string.IsNullOrEmpty(st.Content) && !string.IsNullOrEmpty(_myContent) && st.Content != _myContent;
        }
    }

    // Asks the main for its open show
    void FetchMainShow(bool automatic)
    {
        var link = _backupLink;
        // Ignored while a fetch is already running.
        if (link == null || BackupRole != RedundancyRole.Backup || link.FetchingShow) return;
        // The received and failed handlers read this flag to decide between dialogs and quiet
        // logging.
        _fetchAutomatic = automatic;
        if (!automatic) FlashStatus("Getting the main's show…");
        link.RequestShow();
        UpdateBackupIndicator();
    }

    void ServiceShowSync(RedundancyLink link, double now)
    {
        // The pending request is serviced on every call, before any of the checks below.
        link.ServiceShowRequest();
        if (!Settings.BackupAutoUpdateShow || !BackupShowDiffers || link.FetchingShow) return;
        // Example: last fetch at 30000 and now 45000 gives 15000 < 20000, so no fetch.
        if (_lastAutoFetchMs >= 0 && now - _lastAutoFetchMs < 20000) return;     // at most one automatic fetch every 20 s
        // No fetch while either computer reports being busy.
        if (BackupBusy() || _backupState == null || _backupState.Busy) return;
        // The time is stamped before fetching, so a failed fetch also counts toward the 20 s
        // limit.
        _lastAutoFetchMs = now;
        Log.Info("Backup: the main's show is different; getting it (Settings → Backup: keep the show the same).");
        FetchMainShow(true);
    }

    // a backup wants the show: this main's show as a document, built once per request
    void Backup_ShowRequested(string req, List<int> missing, IPEndPoint to)
    {
        // Only a main answers show requests.
        if (BackupRole != RedundancyRole.Main) return;
        // The document is built and serialized once per request id, and later calls with the same
        // id reuse the cached JSON, passing only the `missing` list on to `SendShow`.
        if (req != _showSendReq)
        {
            // An unsaved show is named after its display name in the shows folder.
            var path = _currentFile ?? Path.Combine(ShowsFolder(), SafeFileName(DisplayShowName(), "Show") + ".vellavia");
            _showSendReq = req;
            _showSendJson = BuildDocument(path).ToJson();
            _showSendName = Path.GetFileName(path);
            Log.Info($"Backup link: sending this show to the backup ({to.Address}, {_showSendJson.Length / 1024} KB).");
        }
        _backupLink!.SendShow(req, _showSendName!, _showSendJson!, missing, to);
    }

    void Backup_ShowRequestFailed(string why)
    {
        Log.Warn("Backup: the main's show couldn't be fetched: " + why + ".");
        if (!_fetchAutomatic) StageMessageBox.Show(this, "The main's show couldn't be fetched: " + why + ".", "Backup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        UpdateBackupIndicator();
    }

    // The main's show arrived: compare cue by cue and offer the update (by hand: with a question; automatic: quietly)
    void Backup_ShowReceived(string fileName, string json)
    {
        // Ignored if this computer is no longer the backup when the show arrives.
        if (BackupRole != RedundancyRole.Backup) return;
        PlaylistDocument theirs;
        // A document that can't be parsed is reported through the failure handler and not
        // compared.
        try { theirs = PlaylistDocument.FromJson(json); }
        catch (Exception ex) { Backup_ShowRequestFailed("it couldn't be read (" + ex.Message + ")"); return; }
        var myPath = _currentFile ?? Path.Combine(ShowsFolder(), "Untitled.vellavia");
        // Compares against a document built from this computer's current show.
        var mine = BuildDocument(myPath);
        var diffs = ShowCompare.Differences(mine, theirs);
        if (diffs.Count == 0)
        {
            Log.Info("Backup: compared with the main's show: the same.");
            if (!_fetchAutomatic) StageMessageBox.Show(this, "This computer's show is the same as the main's.", "Backup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Forces this show's content fingerprint to be computed again, so a stale "show
            // changed" clears.
            _contentAtMs = -1;                              // recompute this show's content fingerprint
            return;
        }
        // The log lists at most 30 differences.
        Log.Info($"Backup: the main's show differs in {diffs.Count} way{(diffs.Count == 1 ? "" : "s")}: " + string.Join(" | ", diffs.Take(30)));
        if (_fetchAutomatic)
        {
            // An automatic update is dropped, not queued, while something plays, and a later
            // automatic fetch after the 20 s limit tries again.
            if (BackupBusy() || _backupState is { Busy: true }) return;   // don't slip a document in while something is playing
            ApplyMainShow(theirs, fileName, quiet: true, changes: diffs.Count);
            return;
        }
        // The dialog lists 14 differences at most. Example: 20 differences show 14 plus "… and 6
        // more".
        var list = diffs.Take(14).ToList();
        if (diffs.Count > list.Count) list.Add($"… and {diffs.Count - list.Count} more (all of them are in the log).");
        // While busy, the tone becomes a warning and "Not now" becomes the default button.
        bool busy = BackupBusy() || _backupState is { Busy: true };
        var answer = StageDialog.Ask(this, "Backup",
            $"The main's show is different ({diffs.Count})",
            "• " + string.Join("\r\n• ", list) + "\r\n\r\n" +
            "Update copies the main's show to this computer" + (_currentFile != null ? " (\"" + Path.GetFileName(_currentFile) + "\" is replaced; the old one is kept as .before-update)" : "") +
            " and opens it. The sound files must be on this computer too: if any are missing, use Collect Media on the main and copy the folder here." +
            (busy ? "\r\n\r\nSomething is playing: this computer's sound stops while the show opens, then it picks up with the main again." : ""),
            busy ? DialogTone.Warning : DialogTone.Info,
            new[] { new DialogChoice("update", "Update this computer", ChoiceStyle.Primary) { IsDefault = !busy },
                    new DialogChoice("cancel", "Not now", ChoiceStyle.Cancel) { IsCancel = true, IsDefault = busy } });
        if (answer.Key == "update") ApplyMainShow(theirs, fileName, quiet: false, changes: diffs.Count);
    }

    // saves the main's show over this computer's document (the old one kept as .before-update), material from here if missing,
    // and reloads; backup state is reset afterwards (same ids, but new items)
    void ApplyMainShow(PlaylistDocument theirs, string fileName, bool quiet, int changes)
    {
        string path;
        try
        {
            // Writes to the current file if there is one, otherwise to the shows folder under the
            // main's file name, or "Main show.vellavia" if that is blank.
            path = _currentFile ?? Path.Combine(ShowsFolder(), string.IsNullOrWhiteSpace(fileName) ? "Main show.vellavia" : Path.GetFileName(fileName));
            // The previous file is copied to `.before-update`, overwriting any earlier copy.
            if (File.Exists(path)) File.Copy(path, path + ".before-update", overwrite: true);
            // `UseLocalFiles` gets this computer's document so it can point sound files to copies
            // found here, and it reports how many weren't found.
            int found = ShowCompare.UseLocalFiles(theirs, BuildDocument(path), path, out int missingFile);
            Log.Info($"Backup: {found} sound file{(found == 1 ? "" : "s")} found on this computer" + (missingFile > 0 ? $", {missingFile} not found." : "."));
            theirs.Save(path);
        }
        catch (Exception ex)
        {
            Log.Warn("Backup: the main's show couldn't be saved here.", ex);
            if (!quiet) StageMessageBox.Show(this, "The main's show couldn't be saved on this computer: " + ex.Message, "Backup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // If loading fails, the sync state is left as it was.
        if (!LoadPlaylist(path, treatAs: null, quietMissing: true)) return;
        // After the reload the items are new objects, so sync and both fingerprints are reset.
        _backupSync.Reset();
        _fingerprintAtMs = -1;
        _contentAtMs = -1;
        // Counted after loading, so it reflects the new show's files.
        int missing = MissingCount();          // after LoadPlaylist
        Log.Info($"Backup: updated from the main's show ({changes} difference{(changes == 1 ? "" : "s")}), saved as {path}." +
                 (missing > 0 ? $" {missing} sound file(s) aren't on this computer." : ""));
        if (missing > 0)
        {
            string msg = $"{missing} sound file{(missing == 1 ? " isn't" : "s aren't")} on this computer (shown in red). " +
                         "On the main computer, use Collect Media to put the show and all its sounds in one folder, " +
                         "then copy that folder to this computer and open the show from there.";
            if (quiet) FlashStatus($"Show updated from the main: {missing} sound file{(missing == 1 ? "" : "s")} missing here");
            else StageMessageBox.Show(this, "The show was updated from the main.\r\n\r\n" + msg, "Backup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        else FlashStatus("Show updated from the main" + (quiet ? " (automatically)" : ""));
    }

    // band at the top of the window while this computer is the backup, with the words for the state, so it's obvious
    // which computer the show is on
    void UpdateBackupBanner(RedundancyRole role, double now)
    {
        bool wanted = role == RedundancyRole.Backup;
        // The GO button is refreshed whenever the banner appears or hides.
        if (_backupBanner!.Visible != wanted) { _backupBanner.Visible = wanted; UpdateGoButton(); }
        if (!wanted) return;
        var link = _backupLink!;
        string main = string.IsNullOrEmpty(link.MainMachine) ? "the other computer" : link.MainMachine;
        bool differs = BackupShowDiffers;
        // Text priority: fetching, then a different show, then whether any state has arrived from
        // a main, then waiting.
        string text = link.FetchingShow
            ? "THIS COMPUTER IS THE BACKUP  ·  getting the main's show…"
            : differs
                ? "THIS COMPUTER IS THE BACKUP  ·  its show isn't the same as the main's.  Click here to compare and update."
                : link.LastStateAtMs >= 0
                    ? "THIS COMPUTER IS THE BACKUP  ·  the show runs on " + main + ": GO there.  Click here to take over."
                    : "THIS COMPUTER IS THE BACKUP  ·  waiting for the main.  Click here to take over.";
        if (_backupBanner.Text != text) _backupBanner.Text = text;
        // Until `_bannerFlashUntilMs` the banner is red during the first 200 ms of every 400 ms:
        // now % 400 = 150 gives red. After that it is amber when the shows differ and blue
        // otherwise.
        Color c = now < _bannerFlashUntilMs && now % 400 < 200
            ? Color.FromArgb(235, 70, 70)                     // flash briefly so the eye finds it
            : differs
                ? Color.FromArgb(150, 100, 20)                // amber: agrees on the state, not on the show (hint to click)
                : Color.FromArgb(40, 70, 130);                // quiet: this is the normal mode
        if (_backupBanner.BackColor != c) _backupBanner.BackColor = c;
    }
}
