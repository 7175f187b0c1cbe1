using System.Text.Json.Nodes;
using NAudio.Wave;

namespace VellaVia;

/// <summary>
/// Plays cues — once or on a loop — all at the same time, with per-cue level and fade controls.
/// </summary>
public class AudioEngine : IDisposable
{
    private readonly MasterBus _master;
    private readonly DuckRole _role;
    private bool _paused;

    /// <summary>Raised when a cue's playback has ended and its voice removed.</summary>
    public event Action<Voice>? CueFinished;

    public AudioEngine(MasterBus master, DuckRole role)
    {
        _master = master;
        _role = role;
    }

    // ---- cross-process mirroring (protected playback) ------------------------------------

    /// <summary>The machine's playback endpoints, handed to each voice this engine starts.</summary>
    public IAudioOutputs? Outputs { get; set; }

    /// <summary>The change link to the guard, if this app asked for protection. Null when unprotected.</summary>
    public IEngineMirror? Mirror { get; set; }

    /// <summary>
    /// Stops the operator's commands from also being sent to the other process · set only while
    /// the guard is telling this one what to do, so the two can't loop back on each other.
    /// </summary>
    public IDisposable WithoutMirror()
    {
        // The previous value is restored rather than false, so nested scopes work: an inner
        // using-block that ends leaves mirroring off while an outer one is still open.
        bool was = _mirrorOff;
        _mirrorOff = true;
        return new Restore(() => _mirrorOff = was);
    }

    /// <summary>Names this engine in the commands it sends to the mirror.</summary>
    public string MirrorName { get; set; } = "cues";

    /// <summary>The output endpoint · sent so the guard checks the cue plays on the device the operator sees.</summary>
    public int DeviceNumber { get; set; } = -1;

    /// <summary>
    /// The speaker field's recorded position · part of what makes a cue sound the way the operator
    /// set it, so it rides the fire command to the guard like every other setting does.
    /// </summary>
    public SpeakerLayout Layout { get; set; }

    /// <summary>Sends a command to the mirror · skipped when there's none, or while mirroring is off.</summary>
    private void MirrorSend(string op, CueItem? item = null, double sec = 0, Action<JsonObject>? more = null)
    {
        // _mirrorOff is set while the guard drives this engine; _mirrorDepth is raised while a
        // command is applied here. Either one keeps calls made inside that work (StopCue inside
        // Fire, for instance) from going out as commands of their own.
        if (Mirror is not { } link || _mirrorOff || _mirrorDepth > 0) return;
        // A failed send is only logged. The local command still runs, because Mirrored calls the
        // body whatever the send did.
        try
        {
            var cmd = new JsonObject { ["op"] = op, ["engine"] = MirrorName, ["sec"] = sec };
            if (item is not null) cmd["cue"] = item.CueId;
            more?.Invoke(cmd);
            link.Send(cmd);
        }
        catch (Exception ex) { Log.Warn("Protected playback: a command couldn't be sent to the engine.", ex); }
    }

    /// <summary>Sends a command about one cue's voice to the mirror.</summary>
    internal void MirrorVoice(string op, CueItem item, double sec = 0) => MirrorSend(op, item, sec);

    /// <summary>
    /// Sends the command to the mirror, then applies it here with mirroring off, so nothing the
    /// work does on the way sends it again.
    /// </summary>
    private void Mirrored(string op, CueItem? item, double sec, Action body, Action<JsonObject>? more = null)
    {
        // The command goes out before the body runs. The body then runs at depth above zero, so
        // engine calls it makes stay local.
        MirrorSend(op, item, sec, more);
        _mirrorDepth++;
        // finally keeps the depth balanced when the body throws. Otherwise mirroring would stay
        // suppressed for the rest of the engine's life.
        try { body(); }
        finally { _mirrorDepth--; }
    }

    public bool IsPaused => _paused;

    /// <summary>
    /// Paused voices, and voices still winding down after a panic, count as playing. Only
    /// StoppedByUser ones are left out.
    /// </summary>
    public bool IsPlaying => _voices.Any(v => !v.StoppedByUser);

    public List<Voice> ActiveVoices => _voices.Where(v => !v.StoppedByUser).ToList();

    // ---- firing ---------------------------------------------------------------------------

    /// <summary>Starts a cue right away, playing over whatever's already going · any copy of it
    /// that is still running stops first. A cue that can't be opened is logged and the error
    /// passed on to the caller.</summary>
    public void Fire(CueItem item, double startOffsetSec = 0, int startPass = 1)
    {
        // Fire raises the depth by hand instead of using Mirrored, because "fire" must go out only
        // after the voice has started. A cue that fails to open throws before the guard hears
        // anything, and the ResumeAll and StopCue inside send nothing.
        _mirrorDepth++;
        try
        {
            if (_paused) ResumeAll();
            StopCue(item); // never doubles up on a cue that's firing again

            Voice voice;
            // On failure the voice is never added or played, so _voices needs no cleanup before
            // the rethrow.
            try { voice = new Voice(item, _master, _role, startOffsetSec, DeviceNumber, Layout, Outputs); }
            catch (Exception ex) { Log.Error($"Couldn't start cue \"{item.DisplayName}\".", ex); throw; }
            if (startPass > 1) voice.StartAtPass(startPass);
            voice.Owner = this;
            // Detached again in OnVoiceFinished and in Dispose.
            voice.Finished += OnVoiceFinished;
            _voices.Add(voice);
            voice.Play();
        }
        finally { _mirrorDepth--; }
        // Sent after the depth drops back, so it does go out unless _mirrorOff is set. Device,
        // layout and the cue's data ride along so the guard plays the same thing on the same
        // endpoint.
        MirrorSend("fire", item, startOffsetSec, cmd =>
        {
            cmd["pass"] = startPass;
            cmd["device"] = DeviceNumber;
            cmd["layout"] = (int)Layout;
            cmd["data"] = EngineMirrorData.Of(item);
        });
    }

    /// <summary>
    /// Starts the running copy of a cue again · every other copy of it stops. Returns false when
    /// the engine is paused or the cue isn't playing at all — there's nothing to restart.
    /// </summary>
    public bool Restart(CueItem item)
    {
        // Checked before looking up the voice, so a paused engine never restarts anything or sends
        // "restart".
        if (_paused) return false;
        Voice? voice = GetVoice(item);
        if (voice is null) return false;

        bool done = false;
        Mirrored("restart", item, 0, () =>
        {
            // Anything else still running the cue (e.g. a preview taking it over) goes too — so
            // this is the cue firing fresh, not two copies of it playing.
            foreach (var other in _voices.Where(x => x.Cue == item && x != voice).ToList())
                other.StopPlayback();
            done = voice.Restart();
        });
        return done;
    }

    /// <summary>
    /// The copy of a cue a control should work on · the newest one not stopped. A cue that overlaps
    /// itself has a finished copy somewhere behind one that's still running, and a pause, volume or
    /// fade aimed at it has to find the running one.
    /// </summary>
    public Voice? GetVoice(CueItem item) => _voices.LastOrDefault(v => v.Cue == item && !v.StoppedByUser);

    // ---- live control (own cue only) ------------------------------------------------------

    /// <summary>Stops every running copy of a cue.</summary>
    public void StopCue(CueItem item)
    {
        // Returns early so no "stop" command is sent for a cue with no voices.
        if (!_voices.Any(x => x.Cue == item)) return;
        Mirrored("stop", item, 0, () =>
        {
            foreach (var voice in _voices.Where(x => x.Cue == item).ToList())
                voice.StopPlayback();
        });
    }

    /// <summary>Stops every running cue except one.</summary>
    public void StopAllExcept(CueItem keep)
    {
        Mirrored("stopAllExcept", keep, 0, () =>
        {
            foreach (var voice in _voices.Where(x => x.Cue != keep).ToList())
                voice.StopPlayback();
        });
    }

    /// <summary>Lets a cue finish fading from its current level, then stops it.</summary>
    public void FadeOutCue(CueItem item, double fadeSeconds)
    {
        // FadeOutCue has no command of its own. A positive fade goes out as "panic", and zero or
        // less as "stop".
        if (fadeSeconds <= 0) StopCue(item);
        else PanicCue(item, fadeSeconds);
    }

    /// <summary>Lets every other cue fade out from where it is, then stops it.</summary>
    public void FadeOutAllExcept(CueItem keep, double fadeSeconds)
    {
        if (fadeSeconds <= 0) { StopAllExcept(keep); return; }
        Mirrored("fadeAllExcept", keep, fadeSeconds, () =>
        {
            foreach (var voice in _voices.Where(x => x.Cue != keep).ToList()) voice.Panic(fadeSeconds);
        });
    }

    /// <summary>Fades a cue's volume down to silence and stops it.</summary>
    public void PanicCue(CueItem item, double fadeSeconds)
    {
        Mirrored("panic", item, fadeSeconds, () =>
        {
            foreach (var voice in _voices.Where(x => x.Cue == item).ToList()) voice.Panic(fadeSeconds);
        });
    }

    /// <summary>Fades every running cue down to silence and stops it.</summary>
    public void PanicAll(double fadeSeconds)
    {
        Mirrored("panicAll", null, fadeSeconds, () =>
        {
            foreach (var voice in _voices.ToList())
                voice.Panic(fadeSeconds);
        });
    }

    /// <summary>Pauses a running cue at its current point, leaving the rest playing.</summary>
    public void PauseCue(CueItem item)
    {
        Mirrored("pause", item, 0, () =>
        {
            foreach (var voice in _voices.Where(x => x.Cue == item).ToList()) voice.Pause();
        });
    }

    /// <summary>Resumes a paused cue.</summary>
    public void ResumeCue(CueItem item)
    {
        Mirrored("resume", item, 0, () =>
        {
            foreach (var voice in _voices.Where(x => x.Cue == item).ToList()) voice.ResumePlayback();
            // Cleared only once no voice is paused. Resuming one cue after PauseAll leaves
            // IsPaused true while others are still held.
            if (_voices.All(v => !v.IsPaused)) _paused = false;
        });
    }

    /// <summary>Pauses everything, remembering where each cue was so it can carry on.</summary>
    public void PauseAll(double fadeSeconds = 0)
    {
        Mirrored("pauseAll", null, fadeSeconds, () =>
        {
            foreach (var voice in _voices) voice.Pause(fadeSeconds);
            // An empty engine never counts as paused, so a later Fire doesn't resume nothing.
            _paused = _voices.Count > 0;
        });
    }

    /// <summary>Resumes everything together.</summary>
    public void ResumeAll(double fadeSeconds = 0)
    {
        Mirrored("resumeAll", null, fadeSeconds, () =>
        {
            foreach (var voice in _voices) voice.ResumePlayback(fadeSeconds);
            _paused = false;
        });
    }

    /// <summary>Per-tick housekeeping · services every voice.</summary>
    public void Service()
    {
        // OnVoiceFinished removes a voice from _voices, so loops that can end voices walk a copy.
        foreach (var voice in _voices.ToList())
            voice.Service();
    }

    /// <summary>Every running cue is fading out · so a "stop everything" key can reset to idle instead of stopping again.</summary>
    public bool AllFadingOut {
        // False when nothing is active, so an idle engine never reads as "all fading out".
        get { var active = ActiveVoices; return active.Count > 0 && active.All(v => v.Panicked); }
    }

    public void StopAll()
    {
        Mirrored("stopAll", null, 0, () =>
        {
            foreach (var voice in _voices.ToList()) voice.StopPlayback();
            _paused = false;
        });
    }

    // ---- internals ------------------------------------------------------------------------

    /// <summary>Restores a flag on dispose · lets a using-block set it for its scope.</summary>
    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    private void OnVoiceFinished(object? sender, EventArgs e)
    {
        Voice voice = (Voice)sender!;
        voice.Finished -= OnVoiceFinished;
        // Removed before CueFinished is raised, so its handlers see the engine without this voice.
        _voices.Remove(voice);
        // Its streams aren't freed by GC.
        voice.Dispose();
        if (_voices.Count == 0) _paused = false;
        // Handlers receive a voice that has already been disposed.
        CueFinished?.Invoke(voice);
    }

    public void Dispose()
    {
        foreach (var voice in _voices.ToList())
        {
            // Detached before disposing, so nothing from a voice reaches OnVoiceFinished during
            // teardown. No CueFinished is raised here.
            voice.Finished -= OnVoiceFinished;
            voice.Dispose();
        }
        _voices.Clear();
    }

    // ---- cross-process mirroring ----------------------------------------------------------

    private int _mirrorDepth;          // applying a command here · mirroring is off for the scope
    private bool _mirrorOff;           // the guard itself is sending commands · forwarding to it would echo
    private readonly List<Voice> _voices = [];
}
