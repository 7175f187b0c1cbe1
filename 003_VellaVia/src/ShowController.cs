namespace VellaVia;

/// <summary>A follow waiting to fire: the cue it comes from and the seconds left.
/// <c>WithStart</c> marks a start-next wait rather than a wait after the cue ends.</summary>
public sealed class PendingFollow
{
    public CueItem Source = null!;
    public double Remaining;
    public bool WithStart;
}

/// <summary>
/// The transport behind the main window: the two audio engines, the master bus, the
/// pending auto-follow waits and the show clock.
/// </summary>
public sealed class ShowController
{
    /// <summary>A GO arriving less than this soon after the previous one starts nothing —
    /// the second is a double click, not a decision. Shorter than any pause anyone takes
    /// between two cues, longer than what a mouse button or a deck can send twice.</summary>
    public const long GoBounceMs = 500;

    public MasterBus Master { get; set; } = null!;
    public AudioEngine Engine { get; set; } = null!;
    public AudioEngine HitEngine { get; set; } = null!;

    /// <summary>
    /// Half of MinValue keeps now minus this from overflowing, so the first GO is never taken as a
    /// bounce.
    /// </summary>
    private long _lastGoTick = long.MinValue / 2;

    /// <summary>Seconds for fades ended by the transport — 0 stops clean.</summary>
    public double TransitionSec { get; set; } = 0;
    public ShowTimer Timer { get; } = new();
    public bool StopTimerOnStop { get; set; } = true;
    public List<PendingFollow> PendingFollows { get; } = new();

    /// <summary>True while either engine is playing or a follow is still pending.</summary>
    public bool AnythingRunning => Engine.IsPlaying || HitEngine.IsPlaying || PendingFollows.Count > 0;

    // --- the GO guard ---

    /// <summary>True when this GO came too soon after the previous one; otherwise the GO is
    /// stamped as the latest and false is returned.</summary>
    public bool GoBounced()
    {
        long now = Environment.TickCount64;
        // A bounced GO does not restamp. With GOs at 0, 300 and 600 ms, only the first and the
        // last get through.
        if (now - _lastGoTick < GoBounceMs) return true;
        _lastGoTick = now;
        return false;
    }

    /// <summary>Releases every cue held in its devamp loop. Returns true when at least one
    /// was released.</summary>
    public bool ReleaseDevamp()
    {
        // Only the main engine's vamps.
        List<Voice> vamps = Engine.ActiveVoices.Where(x => x.IsVamping).ToList();
        if (vamps.Count == 0) return false;
        foreach (Voice v in vamps)
            v.ReleaseDevamp();
        return true;
    }

    /// <summary>True when a playing cue's own GO lock still covers the playhead, on either
    /// engine; reports the longest time left and the cue holding it.</summary>
    public bool IsGoLocked(out double remaining, out CueItem? lockedBy)
    {
        remaining = 0;
        lockedBy = null;
        foreach (Voice v in Engine.ActiveVoices.Concat(HitEngine.ActiveVoices))
        {
            // A panicked voice no longer holds the lock.
            if (v.Panicked) continue;
            double lockSec = v.Cue.GoLockSec;
            if (lockSec == 0) continue;
            // A positive lock counts from the start. A negative lock lasts until that many seconds
            // before the end: a 60 s cue with -10 at 20 s elapsed has 30 s left.
            double left = lockSec > 0
                ? lockSec - v.TotalElapsedSeconds
                : v.TotalLengthSeconds - v.TotalElapsedSeconds - Math.Abs(lockSec);
            // The longest lock left wins, and its cue is reported.
            if (left > remaining) { remaining = left; lockedBy = v.Cue; }
        }
        return remaining > 0;
    }

    // --- cue starting and following ---

    /// <summary>Starts a cue: applies its stop rules, drops its pending follows, fires it,
    /// sends its start messages, adds it as a ducker if asked, and counts it on the timer.</summary>
    public void StartCue(CueItem cue, CueItem? previous, Action<CueItem>? sendStartMessages)
    {
        if (cue.StopAllOthers)
        {
            // Stop-all drops every pending follow. Stop-previous below drops only the previous
            // cue's follows.
            PendingFollows.Clear();
            Engine.FadeOutAllExcept(cue, TransitionSec);
        }
        else if (cue.StopPrevious && previous != null)
        {
            CancelFollowsFrom(previous);
            Engine.FadeOutCue(previous, TransitionSec);
        }
        // A re-fired cue loses its older waits so they cannot fire a second time.
        CancelFollowsFrom(cue);
        Engine.Fire(cue);
        sendStartMessages?.Invoke(cue);
        if (cue.DuckOthers) Master.AddDucker(cue);
        Timer.CueStarted();
    }

    /// <summary>Drops every pending follow that comes from a cue.</summary>
    public void CancelFollowsFrom(CueItem cue) => PendingFollows.RemoveAll(p => ReferenceEquals(p.Source, cue));

    /// <summary>The pending follow-after-end of a cue, if one is ticking.</summary>
    public PendingFollow? PendingFollowAfter(CueItem cue)
        => PendingFollows.Find(p => ReferenceEquals(p.Source, cue) && !p.WithStart);

    /// <summary>The pending start-next of a cue, if one is ticking — the equivalent of
    /// <see cref="PendingFollowAfter"/> for <c>WithStart</c> pendings.</summary>
    public PendingFollow? PendingStartNextAfter(CueItem cue)
        => PendingFollows.Find(p => ReferenceEquals(p.Source, cue) && p.WithStart);

    /// <summary>Queues a start-next wait for a cue, counted down by
    /// <see cref="CountDownFollows"/>.</summary>
    public void QueueStartNext(CueItem cue, double delaySec)
    {
        // The delay is not checked here. A delay under 0.05 s is dropped as stale at the next
        // countdown.
        PendingFollows.Add(new PendingFollow { Source = cue, Remaining = delaySec, WithStart = true });
    }

    /// <summary>Stops everything, and the timer with it per the setting. With a transition
    /// time set, sound still playing is faded out; when all of it is already fading out it
    /// is cut. The pending follows are dropped either way.</summary>
    public void StopAllSound()
    {
        PendingFollows.Clear();
        // With neither engine playing this is also true, so the stop cuts. A second stop while
        // everything is already fading cuts it short.
        bool fadingOut = (!Engine.IsPlaying || Engine.AllFadingOut) && (!HitEngine.IsPlaying || HitEngine.AllFadingOut);
        if (TransitionSec > 0 && !fadingOut) { Engine.PanicAll(TransitionSec); HitEngine.PanicAll(TransitionSec); }
        else { Engine.StopAll(); HitEngine.StopAll(); }
        if (StopTimerOnStop) Timer.Stop();
    }

    /// <summary>Drops the follows and panics both engines.</summary>
    public void PanicAllSound(double panicFadeSec)
    {
        PendingFollows.Clear();
        Engine.PanicAll(panicFadeSec);
        HitEngine.PanicAll(panicFadeSec);
    }

    // --- endings and follows ---

    /// <summary>Reconciles a voice that ended: the ducker is withdrawn once the cue no longer
    /// sounds, and — unless the operator ended it or its follow already fired — its follow
    /// is queued after the post wait or reported as due now.</summary>
    public CueEndResult CueFinished(Voice v)
    {
        CueItem cue = v.Cue;
        // Only the main engine is asked. The ducker stays while another voice of the same cue
        // still plays there.
        var result = new CueEndResult { StillPlaying = Engine.GetVoice(cue) != null };
        if (!result.StillPlaying) Master.RemoveDucker(cue);

        // FollowFired stops a follow that already fired early from firing again at the end.
        if (!v.EndedByUser && !v.FollowFired && cue.PlaysNext && !cue.Disabled)
        {
            // A zero or negative post wait follows at once, even if the early check never fired.
            if (cue.PostWaitSec > 0)
            {
                PendingFollows.Add(new PendingFollow { Source = cue, Remaining = cue.PostWaitSec });
            }
            else result.FollowNow = true;
        }
        return result;
    }

    /// <summary>Asked once a tick while a cue plays: whether its follower is to start early —
    /// a negative post wait now within reach of the end, or the cue entering its tail.
    /// A tail with a positive post wait queues the follow instead.</summary>
    public bool CheckEarlyFollow(Voice v)
    {
        CueItem src = v.Cue;

        // A negative post wait fires the follower that many seconds before the end. With -2 on a
        // 30 s cue, it fires at 28 s. A looping cue only qualifies on its last counted pass.
        if (src.PlaysNext && (src.Mode == CueMode.AutoFollow
                || (v.TotalPasses > 0 && v.CurrentPass >= v.TotalPasses))
            && src.PostWaitSec < 0 && !src.Disabled && !v.FollowFired && !v.Panicked && !v.IsPaused
            && (v.Length - v.Elapsed).TotalSeconds <= -src.PostWaitSec)
        {
            v.FollowFired = true;
            return true;
        }

        if (src.PlaysNext && v.InTail && !v.FollowFired && !v.EndedByUser && !src.Disabled && !v.IsPaused)
        {
            // This is set even when the follow is only queued, so CueFinished cannot queue it a
            // second time.
            v.FollowFired = true;
            if (src.PostWaitSec > 0)
            {
                PendingFollows.Add(new PendingFollow { Source = src, Remaining = src.PostWaitSec });
                return false;
            }
            return true;
        }
        return false;
    }

    /// <summary>Counts every pending follow down by the tick and hands the due ones to the
    /// caller. Stale pendings are dropped first; nothing counts while the engine is paused.
    /// The list is walked by snapshot, so entries removed meanwhile are skipped.</summary>
    public void CountDownFollows(double dt, Action<PendingFollow> follow)
    {
        if (PendingFollows.Count == 0) return;
        // Stale pendings are dropped even while paused: a start-next under 0.05 s, or an after-end
        // wait no longer above 0.
        DropStaleFollows();
        // A paused main engine freezes every countdown.
        if (PendingFollows.Count == 0 || Engine.IsPaused) return;

        // The snapshot is needed because the callback may start cues that cancel or add follows.
        foreach (PendingFollow p in PendingFollows.ToList())
        {
            if (!PendingFollows.Contains(p)) continue;   // removed meanwhile
            p.Remaining -= dt;
            // Any overshoot below zero is discarded, not carried into the follower.
            if (p.Remaining > 0) continue;
            PendingFollows.Remove(p);
            follow(p);
        }
    }

    /// <summary>Drops pending follows whose cue was edited during their wait so that it no
    /// longer follows, or was disabled.</summary>
    public void DropStaleFollows()
        => PendingFollows.RemoveAll(p => p.Source == null || p.Source.Disabled
           || (p.WithStart ? !p.Source.StartNext || p.Source.StartNextDelaySec < 0.05
                           : !p.Source.PlaysNext || p.Source.PostWaitSec <= 0));
}
