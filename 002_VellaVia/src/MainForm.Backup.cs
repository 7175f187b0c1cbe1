using System.Linq;

namespace VellaVia;

/// <summary>
/// The main/backup pair on this console: the link's set-up from the settings, the state the main sends each tick,
/// what a following backup refuses to do, and the indicator, banner and menu that show which computer runs the show.
/// </summary>
public partial class MainForm
{
    /// <summary>The role chosen in the settings the last time the link was set up.</summary>
    private RedundancyRole _configuredRole;

    /// <summary>This computer's part in the pair now; a link that isn't running counts as Off.</summary>
    private RedundancyRole BackupRole => _backupLink == null || !_backupLink.IsRunning ? RedundancyRole.Off : _backupLink.Role;

    /// <summary>This computer follows a main: it shows and mirrors, but plays nothing of its own.</summary>
    private bool BackupFollowing => BackupRole == RedundancyRole.Backup;

    /// <summary>Refuses an action on a following backup: the banner flashes and the status line says how to take over.</summary>
    private bool BackupBlocks()
    {
        if (!BackupFollowing) return false;
        _bannerFlashUntilMs = _backupLink!.NowMs + 1600;
        FlashStatus("BACKUP: it follows the main. Click the blue bar (or BACKUP at the top right) → Take over now, to run it here.");
        return true;
    }

    /// <summary>Sounding, fading, waiting to fire, or counting timecode.</summary>
    private bool BackupBusy() =>
        _engine.IsPlaying || _hitEngine.IsPlaying || _show.PendingFollows.Count > 0 || TcOutRunning;

    /// <summary>The cue (or, with hit, the quick hit) with this id in this show; null when there is none.</summary>
    private CueItem? FindBackupItem(string? id, bool hit)
    {
        if (string.IsNullOrEmpty(id)) return null;
        return (hit ? _hitsById : _cuesById).TryGetValue(id!, out var item) ? item : null;
    }

    /// <summary>A following backup sends no timecode unless the settings allow it.</summary>
    private void ApplyTimecodeMute() =>
        TcOut.Muted = BackupFollowing && !Settings.BackupSendTimecodeWhileFollowing;

    /// <summary>Sets the link up from the settings (restarting it, so a new port, peer or key takes effect). A role taken
    /// over or handed over while running is kept while the configured role stays the same. Returns the problem, or null.</summary>
    private string? ConfigureBackup(AppSettings s)
    {
        var wanted = Features.BackupSystems ? s.BackupRole : RedundancyRole.Off;
        if (_backupLink == null)
        {
            var link = _backupLink = new RedundancyLink(new ControlDispatcher(this));
            link.StateReceived += st => { _backupState = st; _handoverRevertAtMs = -1; };
            link.OtherMainHeard += who => { _otherMainWarning = who; _otherMainAtMs = link.NowMs; };
            link.MainClosed += Backup_MainClosed;
            // Only a backup ready to go live takes a handover; otherwise its own timeouts decide.
            link.HandoverReceived += () => { if (BackupFollowing && _backupArmed) BecomeMain("the main handed over"); };
            link.TakeoverReceived += (who, reason) =>
            {
                if (BackupRole == RedundancyRole.Main)
                    StepDown($"the other computer ({who}) became the main" + (string.IsNullOrEmpty(reason) ? "" : ": " + reason));
            };
            link.OtherMainState += Backup_OtherMainState;
            link.ShowRequested += Backup_ShowRequested;
            link.ShowReceived += Backup_ShowReceived;
            link.ShowRequestFailed += Backup_ShowRequestFailed;
        }
        var role = _backupLink.IsRunning && wanted != RedundancyRole.Off && wanted == _configuredRole ? _backupLink.Role : wanted;
        _configuredRole = wanted;
        if (role != _backupLink.Role) _promoted = false;
        _backupLink.Stop();
        _backupState = null;
        _backupArmed = false;
        _handoverRevertAtMs = -1;
        _backupSync.Reset();
        string? problem = null;
        if (role != RedundancyRole.Off
            && !_backupLink.Start(role, RedundancyLink.KeyFor(s.BackupPairName, s.BackupSecret), s.BackupPort, s.BackupPeer, out problem))
            Log.Warn(problem);
        ApplyTimecodeMute();
        UpdateBackupIndicator();
        return problem;
    }

    /// <summary>Each tick: the main sends its state (at once on a change, else every 100 ms); a backup follows, keeps its
    /// show in step and reports its status word every 250 ms.</summary>
    private void ServiceBackup()
    {
        var link = _backupLink;
        if (link == null || !link.IsRunning)
        {
            if (_lblBackup != null && _lblBackup.Visible) UpdateBackupIndicator();
            return;
        }
        double now = link.NowMs;
        if (_fingerprintAtMs < 0 || now - _fingerprintAtMs > 1000) RefreshFingerprint(now);
        if (link.Role == RedundancyRole.Main)
        {
            var state = BuildBackupState();
            string sig = BackupSignature(state);
            if (sig != _backupLastSignature || now - _backupLastSendMs >= 100)
            {
                _backupLastSignature = sig;
                _backupLastSendMs = now;
                link.SendState(state);
            }
        }
        else
        {
            ServiceBackupFollower(link, now);
            if (BackupFollowing)
            {
                ServiceShowSync(link, now);
                if (now - _backupLastStatusMs >= 250)
                {
                    _backupLastStatusMs = now;
                    link.SendStatus(BackupStatusWord());
                }
            }
        }
        // The indicator is redrawn ten times a second, not on every tick.
        if (now - _backupLastTickMs >= 100)
        {
            _backupLastTickMs = now;
            UpdateBackupIndicator();
        }
    }

    /// <summary>This show's fingerprints (order of ids, and content) and the id maps the follower looks cues up in.</summary>
    private void RefreshFingerprint(double now)
    {
        _fingerprintAtMs = now;
        var cues = GetRows().Select(r => r.Cue).ToList();
        var hits = GetHitButtons().Select(b => b.Item).ToList();
        _myFingerprint = RedundancySync.Fingerprint(cues, hits);
        // The content hash costs more, so it is worked out every few seconds only.
        if (_contentAtMs < 0 || now - _contentAtMs > 3000)
        {
            _contentAtMs = now;
            try { _myContent = ShowCompare.ContentHash(cues, hits); }
            catch (Exception) { }
        }
        _cuesById = cues.Where(c => !string.IsNullOrEmpty(c.CueId)).GroupBy(c => c.CueId).ToDictionary(g => g.Key, g => g.First());
        _hitsById = hits.Where(c => !string.IsNullOrEmpty(c.CueId)).GroupBy(c => c.CueId).ToDictionary(g => g.Key, g => g.First());
    }

    /// <summary>What the main is doing now, for the backup.</summary>
    private RedundancyState BuildBackupState()
    {
        var timer = _show.Timer;
        var st = new RedundancyState
        {
            Show = _myFingerprint, Content = _myContent, ShowName = DisplayShowName(),
            AudioOk = !_audioProblem,
            Playhead = _playheadRow?.Cue.CueId,
            MasterDb = _master.MasterDb, DimDb = _master.DimDb, DimOn = _master.DimActive, Muted = _master.Muted,
            TransitionSec = _transitionSec,
            Promoted = _promoted, PromotedAt = _promotedAtUtc, Busy = BackupBusy(),
            TcOn = TcOutActive, TcRun = TcOutRunning, TcFrame = TcOutActive ? TcOut.FrameExact : 0, TcRate = TcOut.RateCode,
            TcDriver = _tcDriver?.CueId, TcRunCue = _tcRunCue?.CueId, TcRunEnd = _tcRunEndFrame, TcHeld = _tcRunHeld,
            TimerSec = timer.ElapsedSeconds, TimerRun = timer.IsRunning, TimerHeld = timer.Held, TimerPart = timer.SegmentName ?? "",
        };
        foreach (var lap in timer.Laps)
            st.TimerLaps.Add(new RedundancyLap { Name = lap.Name, Sec = lap.Duration.TotalSeconds, Start = lap.StartedAt, End = lap.EndedAt });
        foreach (var v in _engine.ActiveVoices) st.Voices.Add(BackupVoice(v, false));
        foreach (var v in _hitEngine.ActiveVoices) st.Voices.Add(BackupVoice(v, true));
        foreach (var f in _show.PendingFollows)
            if (f.Source != null) st.Follows.Add(new RedundancyFollow { Id = f.Source.CueId, Rem = f.Remaining, WithStart = f.WithStart });
        return st;
    }

    private static RedundancyVoice BackupVoice(Voice v, bool hit) => new RedundancyVoice
    {
        Id = v.Cue.CueId, Hit = hit, Pos = v.Elapsed.TotalSeconds, Pass = v.CurrentPass, Paused = v.IsPaused,
        Fading = v.Panicked, Devamp = v.DevampReleased, Follow = v.FollowFired,
    };

    /// <summary>What changes when something audible changes; positions ticking on are left out (the 100 ms
    /// heartbeat carries them). A timer near zero is marked, so a reset goes out at once.</summary>
    private static string BackupSignature(RedundancyState st) =>
        string.Join(",", st.Voices.Select(v => v.Id + (v.Hit ? "h" : "") + v.Pass + (v.Paused ? "p" : "") + (v.Fading ? "f" : "") + (v.Devamp ? "d" : "")))
        + "|" + st.Playhead + "|" + st.Follows.Count + "|" + st.DimOn + st.Muted + st.MasterDb + st.AudioOk
        + "|" + st.TcRun + st.TcRunCue + st.TcHeld + st.Promoted
        + "|" + st.TimerRun + st.TimerHeld + st.TimerLaps.Count + st.TimerPart + (st.TimerSec < 0.5 ? "0" : "");

    /// <summary>The main closed on purpose: the backup stops everything and waits (no takeover).</summary>
    private void Backup_MainClosed()
    {
        if (!BackupFollowing) return;
        _backupArmed = false;
        _backupState = null;
        _show.PendingFollows.Clear();
        _engine.StopAll();
        _hitEngine.StopAll();
        if (TcOutActive) TcOut.Stop();
        Log.Info("Backup: the main was closed, so this backup stands by (no takeover).");
        FlashStatus("Backup: the main was closed (no takeover)");
        UpdateTransportState();
    }

    /// <summary>Another computer also acts as the main: the later takeover wins, else the one playing a show; when
    /// neither gives way, the indicator warns.</summary>
    private void Backup_OtherMainState(RedundancyState other, string who)
    {
        if (BackupRole != RedundancyRole.Main) return;
        bool busy = BackupBusy();
        bool otherWins = other.Promoted || _promoted
            ? other.Promoted && (!_promoted || other.PromotedAt > _promotedAtUtc)
            : other.Busy && !busy;
        if (otherWins) { StepDown("joined the show running on " + who); return; }
        if (!other.Promoted && !_promoted && other.Busy == busy)
        {
            _otherMainWarning = who;
            _otherMainAtMs = _backupLink!.NowMs;
        }
    }

    /// <summary>The main hands the show to its backup and follows; if the backup doesn't take it within 1.5 s, this
    /// computer takes the main role back.</summary>
    private void HandOver()
    {
        var link = _backupLink;
        if (link == null || BackupRole != RedundancyRole.Main) return;
        link.SendHandover();
        StepDown("handed the show to the other computer");
        _handoverRevertAtMs = link.NowMs + 1500;
    }

    private void AskTakeOver()
    {
        if (!BackupFollowing) return;
        var answer = StageDialog.Ask(this, "Backup", "Take over?",
            "Run the show on this computer? The other computer becomes the backup and follows this one.",
            DialogTone.Question,
            new[] { new DialogChoice("yes", "Take over", ChoiceStyle.Primary) { IsDefault = true },
                    new DialogChoice("no", "Cancel", ChoiceStyle.Cancel) { IsCancel = true } });
        if (answer.Key == "yes") BecomeMain("taken over by hand on this computer");
    }

    /// <summary>The backup's indicator (a heartbeat dot and a label, top right, with the pair's menu) and the banner
    /// under the toolbar that shows while this computer is the backup.</summary>
    private void AddBackupIndicator()
    {
        _backupDot = new HeartbeatDot { Dock = DockStyle.Right, Width = LogicalToDeviceUnits(22), Visible = false, Cursor = Cursors.Hand };
        _lblBackup = new Label
        {
            Dock = DockStyle.Right, Width = LogicalToDeviceUnits(300), Visible = false, Cursor = Cursors.Hand,
            Font = new Font("Segoe UI", 8.25F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true, UseMnemonic = false,
        };
        pnlTopBar.Controls.Add(_backupDot);
        pnlTopBar.Controls.Add(_lblBackup);
        // Docking runs from the back: the timecode panel stays rightmost, then the label, then the dot.
        pnlTopBar.Controls.SetChildIndex(_lblBackup, pnlTopBar.Controls.GetChildIndex(pnlTimecode));
        pnlTopBar.Controls.SetChildIndex(_backupDot, pnlTopBar.Controls.GetChildIndex(_lblBackup));
        foreach (Control c in new Control[] { _lblBackup, _backupDot })
        {
            c.ContextMenuStrip = cmsBackup;
            c.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) cmsBackup.Show(_lblBackup, new Point(0, _lblBackup.Height)); };
        }
        _backupBanner = new Label
        {
            Dock = DockStyle.Top, Height = LogicalToDeviceUnits(26), Visible = false, Cursor = Cursors.Hand,
            ForeColor = Color.White, BackColor = Color.FromArgb(40, 70, 130), Font = new Font("Segoe UI", 9.75F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false, ContextMenuStrip = cmsBackup,
        };
        // The banner does one job: fetch the main's show when it differs, otherwise offer the takeover.
        _backupBanner.MouseClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            if (BackupShowDiffers) FetchMainShow(false); else AskTakeOver();
        };
        Controls.Add(_backupBanner);
        Controls.SetChildIndex(_backupBanner, Controls.GetChildIndex(pnlTopBar));   // docks just under the toolbar
        cmsBackup.Opening += (_, e) =>
        {
            cmsBackup.Items.Clear();
            var role = BackupRole;
            var link = _backupLink;
            if (role == RedundancyRole.Off || link == null) { e.Cancel = true; return; }
            if (role == RedundancyRole.Backup)
            {
                cmsBackup.Items.Add("Take over now (run the show here)", null, (_, _) => AskTakeOver());
                cmsBackup.Items.Add("Compare with the main's show…", null, (_, _) => FetchMainShow(false)).Enabled = link.LastStateAtMs >= 0;
            }
            else
            {
                cmsBackup.Items.Add("Hand over to the backup (planned swap)", null, (_, _) => HandOver()).Enabled =
                    link.LastBackupAtMs >= 0 && link.NowMs - link.LastBackupAtMs < 2000;
            }
            cmsBackup.Items.Add(new ToolStripSeparator());
            cmsBackup.Items.Add("Settings → Backup…", null, (_, _) => ShowSettings(this, EventArgs.Empty));
        };
    }
}
