using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using VellaVia.Mac.Audio;
using VellaVia.Mac.Platform;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace VellaVia.Mac.UI
{
    public sealed partial class MainWindow : Window, IScriptViewApp
    {
        private double _followsBuiltAtMs = -1;

        private void ServiceBackupFollower(RedundancyLink link, double now)
        {
            // Runs on the backup each time it checks the link.
            var s = AppSettings.Current;
            // Handover that didn't take (the switch was lost, the other computer wasn't running): resume.
            if (_handoverRevertAtMs > 0 && now > _handoverRevertAtMs && link.LastStateAtMs < 0)
            {
                _handoverRevertAtMs = -1;
                BecomeMain("the other computer didn't take the handover", sendSwitch: false);
                return;
            }
            var st = _backupState;
            double silence = link.LastStateAtMs >= 0 ? now - link.LastStateAtMs : double.PositiveInfinity;
            if (_backupArmed)
            {
                // Promote on SILENCE, not on a transition, so any failure shows up: VellaVia closed without saying (crash, force quit),
                // the computer stopped running, the network is gone. A window that's still there is not enough (it can stop responding
                // while the audio goes on), and audio that's fine is not enough either.
                double enginesUp = link.LastAliveAtMs >= 0 ? now - link.LastAliveAtMs : silence;
                // The window-silence limit is never below 5 s, while engine silence uses the
                // setting directly. With BackupTakeoverMs 1500, no engine sign for 1.5 s promotes,
                // but a missing window state needs more than 5 s. When nothing alive was ever
                // heard, engine silence is the state silence.
                int deadMs = Math.Max(5000, s.BackupTakeoverMs);
                if (enginesUp > s.BackupTakeoverMs)
                { BecomeMain("nothing heard from the main computer for " + (enginesUp / 1000).ToString("0.0")
                             + " s (VellaVia closed unexpectedly, the computer stopped, or the network was lost)", true, BackupDetail(link, now)); return; }
                if (silence > deadMs)
                { BecomeMain("the main's window stopped responding for " + (silence / 1000).ToString("0.0") + " s", true, BackupDetail(link, now)); return; }
                // Audio failure counts only while this computer's own audio bus is open. It must
                // last over 300 ms without a break, because any state with audio OK resets the
                // clock below.
                if (st != null && !st.AudioOk && Program.AudioBus.IsOpen)
                {
                    if (_backupAudioBadSince < 0) _backupAudioBadSince = now;
                    if (now - _backupAudioBadSince > 300) { BecomeMain("the main's audio device failed", true, BackupDetail(link, now)); return; }
                }
                else _backupAudioBadSince = -1;
            }
            // The watchdog above runs first, so a main that went quiet still gets replaced. Only a
            // state fresher than 2 s is followed.
            if (st == null || silence > 2000) return;
            // A backup follows the show only when its own copy is the same show: while the two are running different shows it never
            // adopts the other's state.
            if (st.Show != _myFingerprint) return;
            // Arming happens only after a fresh state of the same show, so a backup that never
            // followed a matching show never promotes on silence.
            _backupArmed = true;
            // An unmeasured RTT counts as zero delay.
            double rtt = double.IsNaN(link.RttMs) ? 0 : link.RttMs;
            // Half the round trip estimates the one-way delay. Example: state arrived 40 ms ago,
            // RTT 10 ms, so elapsed = 0.045 s.
            double elapsed = (now - link.StateArrivedMs + rtt / 2) / 1000.0;   // playhead moment at "now"
            _backupSync.Apply(st, elapsed, s.BackupOffsetMs / 1000.0, now / 1000.0, FindBackupItem, _engine, _hitEngine, _master);
            var ph = FindBackupItem(st.Playhead);
            if (!ReferenceEquals(ph, _runner.Playhead)) _runner.Playhead = ph;
            // Rebuilt from scratch on every state. Each time left is shortened by elapsed and
            // clamped at zero, and follows whose source isn't found here are dropped.
            _show.PendingFollows.Clear();
            _followsBuiltAtMs = now;
            foreach (var f in st.Follows)
            {
                var src = FindBackupItem(f.Id);
                if (src != null) _show.PendingFollows.Add(new PendingFollow { Source = src, Remaining = Math.Max(0, f.Rem - elapsed), WithStart = f.WithStart });
            }
            // Controller state (sent only when changed), so the console and the backup's Go show the same.
            if (Math.Abs(_master.MasterDb - st.MasterDb) > 0.01) { _master.MasterDb = st.MasterDb; SetMasterFader(st.MasterDb); }
            _master.DimDb = st.DimDb;
            if (_master.DimActive != st.DimOn) { _master.DimActive = st.DimOn; _btnDim.Background = st.DimOn ? DimOn : TabBack; }
            _master.Muted = st.Muted;
            _show.TransitionSec = st.TransitionSec;
            // Timecode output: the doc's mode is already synced; carry the driver and the running state so external mode keeps working
            // here, and arm the local timecode to follow when this backup promotes.
            _tcDriver = FindBackupItem(st.TcDriver);
            _tcRunCue = FindBackupItem(st.TcRunCue);
            _tcRunEndFrame = st.TcRunEnd;
            _tcRunHeld = st.TcHeld;
            // External timecode chases the main's on the backup too, so a takeover keeps the generator going with no flicker.
            if (TcOutActive)
            {
                // The generator chases only when the main's frame rate matches this one's. Target
                // frame = main frame, plus elapsed × fps while running, plus offset. Example:
                // frame 1000, running, 0.05 s elapsed at 25 fps with no offset gives 1001.25.
                if (!st.TcOn) { if (TcOut.Running) TcOut.Stop(); }
                else if (st.TcRate == TcOut.RateCode)
                    TcOut.Chase(st.TcFrame + (st.TcRun ? elapsed * TcOut.RealFps : 0) + s.BackupOffsetMs / 1000.0 * TcOut.RealFps, st.TcRun, 0.5);
            }
            // The timer, measured against the same moment, with the same offset, as the clock and the transport above.
            var laps = st.TimerLaps.Select(l => new TimerLap { Name = l.Name, Duration = TimeSpan.FromSeconds(l.Sec), StartedAt = l.Start, EndedAt = l.End }).ToList();
            _show.Timer.Mirror(st.TimerSec + (st.TimerRun ? elapsed : 0), st.TimerRun, st.TimerHeld, st.TimerPart, laps);
        }
        /// <summary>The main has fallen silent: this computer takes over and keeps the show going.</summary>
        private void BecomeMain(string reason, bool sendSwitch = true, string detail = null)
        {
            var link = _backupLink;
            // The role check makes a second call harmless, whichever path reached it first.
            if (link == null || BackupRole != RedundancyRole.Backup) return;   // already promoted (e.g. the interface beat the watchdog)

            // Timers decrease in real time, even on a backup that's been following the main from the start: take what's left to now.
            if (link.StateArrivedMs >= 0 && _followsBuiltAtMs >= 0)
            {
                // Age is measured from when the follows were last rebuilt. Time left never goes below
                // zero.
                double ageS = (link.NowMs - _followsBuiltAtMs) / 1000.0;
                foreach (var pf in _show.PendingFollows) pf.Remaining = Math.Max(0, pf.Remaining - ageS);
            }
            link.SwitchRole(RedundancyRole.Main);
            _promoted = true;
            _promotedAtUtc = DateTime.UtcNow.Ticks;
            _roleReason = reason;
            _backupArmed = false;
            _backupAudioBadSince = -1;
            // Cleared so the failed-handover check can't promote again.
            _handoverRevertAtMs = -1;
            ApplyTimecodeMute();
            Log.Warn("THIS COMPUTER IS NOW THE MAIN: " + reason + "." + (string.IsNullOrEmpty(detail) ? "" : (" " + detail)));
            // False on the failed-handover path.
            if (sendSwitch) SendConsoleSwitch();
            link.SendTakeover(reason);   // so the other (when it comes back) yields instead of also taking over
            _status.Text = "NOW THE MAIN: " + reason;
            UpdateBackupIndicator();
        }

        /// <summary>The other computer took over: this one yields and follows it.</summary>
        private void StepDown(string reason)
        {
            var link = _backupLink;
            // Only a main steps down.
            if (link == null || BackupRole != RedundancyRole.Main) return;
            link.SwitchRole(RedundancyRole.Backup);
            _promoted = false;
            _roleReason = reason;
            _backupArmed = false;           // re-arm from the other's first state
            // With no state, following stops until the other computer sends a new one, so nothing
            // from before the step-down is replayed.
            _backupState = null;
            _backupAudioBadSince = -1;
            // Drops sync state from the other computer's earlier run.
            _backupSync.Reset();
            // No timecode while this one is only watching: the other computer is driving the output.
            ApplyTimecodeMute();            // stop + mute, before the chase timer touches anything
            Log.Warn("This computer is now the BACKUP: " + reason + ".");
            _status.Text = "NOW THE BACKUP: " + reason;
            UpdateBackupIndicator();
        }

        private void SendConsoleSwitch()
        {
            var s = AppSettings.Current;
            // A blank message means no console switch is configured.
            if (string.IsNullOrWhiteSpace(s.BackupSwitchMessage)) return;
            // Kind defaults to "osc" and the target to empty when unset.
            var send = new CueSend
            {
                Kind = s.BackupSwitchKind ?? "osc",
                Target = s.BackupSwitchTarget ?? "",
                Message = s.BackupSwitchMessage
            };
            var err = _sender.SendNow(send, "Backup takeover", false);
            // Logged only when SendNow returns an empty error.
            if (err.Length == 0) Log.Info("Backup: console switch sent (" + send.Message + ").");
        }
        private void UpdateBackupIndicator()
        {
            var link = _backupLink;
            var role = BackupRole;
            if (role == RedundancyRole.Off) { _backupIndicator.IsVisible = false; _backupBanner.IsVisible = false; return; }
            // Dot colour: green = healthy, amber = a warning, red = a problem.
            double now = link.NowMs;
            string text, dot, sync;
            IBrush col;
            bool ok;
            string reason;
            if (role == RedundancyRole.Main)
            {
                dot = _promoted ? "MAIN (was backup)" : "MAIN";
                // The backup counts as present only if heard within 2 s. Otherwise its last status
                // is ignored.
                ok = link.LastBackupAtMs >= 0 && now - link.LastBackupAtMs < 2000;
                string rtt = ok && !double.IsNaN(link.RttMs) ? " · " + link.RttMs.ToString("0.0") + " ms" : "";
                // The comparison happens on the backup's machine and arrives here with its messages: running a different show, not
                // got the main's show, can't perform, or following. Heard within two seconds = OK to act on.
                switch (ok ? link.BackupStatus : null)
                {
                    case "show differs": text = dot + " · backup has another show" + rtt; col = BackupAmber; break;
                    case "audio problem": text = dot + " · backup audio problem" + rtt; col = BackupRed; break;
                    case "show changed": text = dot + " · backup's show not the same" + rtt; col = BackupAmber; break;
                    case "following": text = dot + " · backup ready" + rtt; col = BackupGreen; break;
                    default:
                        // A promoted main with no backup is red, because nothing covers it any
                        // more.
                        if (!ok || link.BackupStatus == null) { text = dot + " · NO BACKUP"; col = _promoted ? BackupRed : BackupAmber; }
                        else { text = dot + " · backup not following yet" + rtt; col = BackupAmber; }
                        break;
                }
            }
            else
            {
                // Either a state or an alive message within 2 s is enough.
                ok = (link.LastStateAtMs >= 0 && now - link.LastStateAtMs < 2000)
                     || (link.LastAliveAtMs >= 0 && now - link.LastAliveAtMs < 2000);
                string rtt = double.IsNaN(link.RttMs) ? "" : " · " + link.RttMs.ToString("0.0") + " ms";
                switch (sync = BackupStatusWord())
                {
                    case "audio problem": text = "BACKUP · AUDIO PROBLEM"; col = BackupRed; break;
                    case "show changed": text = "BACKUP · show not the same" + rtt; col = BackupAmber; break;
                    case "following": text = "BACKUP · following the main" + rtt; col = BackupGreen; break;
                    case "show differs": text = "BACKUP · different show!"; col = BackupAmber; break;
                    default:
                        text = "BACKUP · waiting for the main"; col = BackupAmber;
                        break;
                }
            }
            // Can't even send to the other computer: the dot says so in red and points at the cause (a macOS setting on this machine).
            reason = link.SendProblem;
            // Shown only while the link isn't OK, so a send error that passed doesn't override a
            // healthy link.
            if (!ok && reason != null)
            {
                text += " · CAN'T SEND";
                col = BackupRed;
                ToolTip.SetTip(_backupIndicator, "Packets to the other computer fail (" + reason + "). On this Mac: System Settings → Privacy & Security → Local Network, " +
                    "and turn VellaVia on (or Terminal, when running from Terminal). Then check both computers' firewalls allow UDP port " + AppSettings.Current.BackupPort + ".");
            }
            else ToolTip.SetTip(_backupIndicator, "Main and backup. Click for options.");
            // Two active mains on the network (a conflict): the dot goes red.
            if (_otherMainWarning != null && now - _otherMainAtMs < 5000) { text = "TWO MAINS ON THE NETWORK"; col = BackupRed; }
            string pad2 = role == RedundancyRole.Backup ? "●" : "○";
            // When OK, the dot blinks once a second, on for 500 ms. When not OK, it stays steady.
            // Example: now % 1000 = 700 shows a blank.
            string pulse = !ok || (now % 1000) < 500 ? pad2 : " ";
            var content = pulse + "  " + text;
            if (!object.Equals(_backupIndicator.Content, content)) _backupIndicator.Content = content;   // don't reset the tooltip by re-setting the same text
            // Red whenever the link isn't OK, whatever colour the status chose.
            _backupIndicator.Foreground = ok ? col : BackupRed;
            _backupIndicator.IsVisible = true;
            // Banner on the backup while it's not driving the show: tells the operator who is, and lets them take over with one click.
            bool backupShown = role == RedundancyRole.Backup;
            _backupBanner.IsVisible = backupShown;
            if (!backupShown) return;
            string them = string.IsNullOrEmpty(link.MainMachine) ? "the other computer" : link.MainMachine;
            bool differs = BackupShowDiffers;
            string banner;
            if (link.FetchingShow) banner = "THIS COMPUTER IS THE BACKUP  ·  getting the main's show…";
            else if (differs) banner = "THIS COMPUTER IS THE BACKUP  ·  its show isn't the same as the main's.  Click here to compare and update.";
            else if (link.LastStateAtMs >= 0) banner = "THIS COMPUTER IS THE BACKUP  ·  the show runs on " + them + ": GO there.  Click here to take over.";
            else banner = "THIS COMPUTER IS THE BACKUP  ·  waiting for the main.  Click here to take over.";
            if (_backupBannerText.Text != banner) _backupBannerText.Text = banner;
            // A red flash while the flash time runs, to catch the eye.
            bool flash = now < _bannerFlashUntilMs && (now % 400) < 200;
            // The flash cycles every 400 ms, red for the first 200 ms.
            _backupBanner.Background = flash ? BackupRed : (differs ? new SolidColorBrush(Color.FromRgb(150, 100, 20)) : new SolidColorBrush(Color.FromRgb(40, 70, 130)));
        }

        /// <summary>Does the backup's recorded show file differ from the one this computer has open?</summary>
        private bool BackupShowDiffers
        {
            get
            {
                var st = _backupState;
                // Nothing counts as different until the main has been heard.
                if (BackupRole != RedundancyRole.Backup || st == null || _backupLink.LastStateAtMs < 0) return false;   // never heard from the main
                return st.Show != _myFingerprint || BackupShowChanged;
            }
        }

        /// <summary>Do the main's show content and this computer's differ (when both are known)?</summary>
        private bool BackupShowChanged
        {
            get
            {
                var st = _backupState;
                // An empty content value on either side never counts as a difference.
                return st != null && !string.IsNullOrEmpty(st.Content) && !string.IsNullOrEmpty(_myContent) && st.Content != _myContent;
            }
        }

        /// <summary>Ask the main for its show so this computer's copy can be compared. Automatic = a difference is applied without
        /// asking; otherwise the operator gets the report and the choice.</summary>
        private void FetchMainShow(bool automatic)
        {
            var link = _backupLink;
            // Only one fetch at a time. A second request while one is running is dropped.
            if (link == null || BackupRole != RedundancyRole.Backup || link.FetchingShow) return;   // only the backup asks
            _fetchAutomatic = automatic;
            if (!automatic) _status.Text = "Getting the main's show…";
            link.RequestShow();
        }

        /// <summary>The backup asked for this computer's show: build it once per request and send it.</summary>
        private void Backup_ShowRequested(string req, List<int> missing, IPEndPoint to)
        {
            if (BackupRole != RedundancyRole.Main) return;
            // The document is built once per request id. Later calls with the same id, carrying a
            // list of missing chunks, resend from this same JSON, so every chunk of one transfer
            // comes from the same snapshot even if the show is edited meanwhile.
            if (req != _showSendReq)
            {
                // Every request carries a fresh id, so this is one document, not one CHUNK of a document: the copy that gets sent is
                // built here, at the moment the main agrees to send.
                string path = _showPath ?? Path.Combine(Path.GetTempPath(), "Show.vellavia");
                // An untitled show gets a temp path, used only for building and naming the copy.
                _showSendReq = req;
                _showSendJson = BuildDocument(path).ToJson();
                _showSendName = Path.GetFileName(path);
                Log.Info($"Backup link: sending this show to the backup ({to.Address}, {_showSendJson.Length / 1024} KB).");
            }
            _backupLink.SendShow(req, _showSendName, _showSendJson, missing, to);
        }

        private async Task Backup_ShowReceivedAsync(string fileName, string json)
        {
            if (BackupRole != RedundancyRole.Backup) return;
            PlaylistDocument theirs;
            try { theirs = PlaylistDocument.FromJson(json); }
            catch (Exception ex) { Log.Warn("Backup: the main's show couldn't be read.", ex); return; }
            string path = _showPath ?? Path.Combine(Path.GetTempPath(), "Untitled.vellavia");
            var diffs = ShowCompare.Differences(BuildDocument(path), theirs);
            if (diffs.Count == 0)
            {
                Log.Info("Backup: compared with the main's show: the same.");
                if (!_fetchAutomatic) await Dialogs.Tell(this, "Backup", "This computer's show is the same as the main's.");
                // Same reset as after an update.
                _contentAtMs = -1;
                return;
            }
            Log.Info($"Backup: the main's show differs in {diffs.Count} way{(diffs.Count == 1 ? "" : "s")}: " + string.Join(" | ", diffs.Take(30)));
            if (_fetchAutomatic)
            {
                // An automatic update is skipped while either computer is busy. The difference
                // stays and nothing is retried here.
                if (BackupBusy() || (_backupState?.Busy ?? false))
                {
                    return;
                }
                ApplyMainShow(theirs, fileName, quiet: true, changes: diffs.Count);
                return;
            }
            // At most 14 lines go in the dialog plus one summary line. The log gets the first 30.
            var shown = diffs.Take(14).ToList();
            if (diffs.Count > shown.Count) shown.Add($"… and {diffs.Count - shown.Count} more (all of them are in the log).");
            string choice = await Dialogs.Ask(this, $"The main's show is different ({diffs.Count})",
                "• " + string.Join("\n• ", shown) + "\n\nUpdate copies the main's show to this computer" +
                (_showPath != null ? $" (\"{Path.GetFileName(_showPath)}\" is replaced; the old one is kept as .before-update)" : "") +
                " and opens it. The sound files must be on this computer too.",
                new[] { new Choice("update", "Update this computer", true, false), new Choice("cancel", "Not now", false, true) });
            if (choice == "update") ApplyMainShow(theirs, fileName, false, diffs.Count);
        }

        /// <summary>Save the main's show on this computer and open it (keeping the old one as .before-update).</summary>
        private void ApplyMainShow(PlaylistDocument theirs, string fileName, bool quiet, int changes)
        {
            string path;
            try
            {
                string dir = _showPath != null ? Path.GetDirectoryName(_showPath) : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                path = _showPath ?? Path.Combine(dir, string.IsNullOrWhiteSpace(fileName) ? "Main show.vellavia" : Path.GetFileName(fileName));
                // Overwrites any earlier .before-update, so only the version just replaced is
                // kept.
                if (File.Exists(path)) File.Copy(path, path + ".before-update", true);
                // Runs before saving, so the saved file points at sound files on this computer
                // where they are found.
                int found = ShowCompare.UseLocalFiles(theirs, BuildDocument(path), path, out int missing);
                Log.Info($"Backup: {found} sound file{(found == 1 ? "" : "s")} found on this computer" + (missing > 0 ? $", {missing} not found." : "."));
                if (missing > 0 && !quiet)
                    _ = Dialogs.Tell(this, "Backup", $"{missing} sound file{(missing == 1 ? " isn't" : "s aren't")} on this computer (or not near the show). " +
                          "Use File → Find Missing Files… and choose the folder they're in.");
                theirs.Save(path);
            }
            catch (Exception ex) { Log.Warn("Backup: the main's show couldn't be saved here.", ex); if (!quiet) _ = Dialogs.Tell(this, "Backup", "The main's show couldn't be saved on this computer: " + ex.Message); return; }
            // Outside the try: a show is opened only after it saved.
            LoadShow(path);
            // Sync state from the previous show must not carry into the new one.
            _backupSync.Reset();
            _fingerprintAtMs = -1;       // look again soon to confirm this computer's show now matches
            _contentAtMs = -1;
            Log.Info($"Backup: updated from the main's show ({changes} difference{(changes == 1 ? "" : "s")}), saved as {path}.");
            _status.Text = "Show updated from the main" + (quiet ? " (automatically)" : "");
        }


        private void SetBusy(string text, double progress = -1)
        {
            if (_busyBox == null) return;
            _busyBox.IsVisible = text != null;
            _busyText.Text = text ?? "";
            // A negative progress means indeterminate. Values above 1 are capped.
            _busyBar.IsIndeterminate = progress < 0;
            if (progress >= 0) _busyBar.Value = Math.Min(1, progress);
        }
    }
}
