using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VellaVia
{
    /// <summary>
    /// The callbacks the OSC command surface needs from the owner (MainWindow) — the pieces it
    /// doesn't own alone: the cue list/workspace (window), master/transition controls (which live
    /// on the window's own fields), the script viewer, and the Timecode generator. The core
    /// transport state — Master, Timer, Playlist — is read straight off the ShowRunner, so there are
    /// no duplicated copies to drift stale.
    /// </summary>
    public sealed class ShowCommandHost
    {
        /// <summary>State changed that the window should refresh for (cue list, window title).</summary>
        public Action  Changed;
        /// <summary>
        /// Any of these may be left null. A null ScriptNavigate or Timecode makes that whole
        /// address tree unhandled; the others just make their command do nothing.
        /// </summary>
        public Action<double> SetMasterDb;
        public Action<bool>   SetDim;
        public Action<bool>   SetMute;
        public Action  Undo;
        public Action  Redo;
        public Action<double> SetTransition;
        public Func<bool>     ScriptShowing;
        public Action<bool>   ScriptOpen;
        /// <summary>next|prev|last|previous|first|page|tab with the stringified argument.</summary>
        public Action<string, string> ScriptNavigate;
        public Action<string, string> ScriptScroll;
        /// <summary>Timecode sub-command (start|stop|toggle|run|locate) and its argument.</summary>
        public Action<string, string> Timecode;
        /// <summary>The /vellavia/rehearsal commands; see RehearsalOsc.Command.</summary>
        public Func<RehearsalOsc.Command, bool> Rehearsal;
    }

    /// <summary>
    /// The whole OSC command surface — the /vellavia/… address tree external tools drive the show
    /// with, and the /vellavia/script page viewer. The window's own invariants (the safety block,
    /// the OSC trigger table) stay at this boundary; the actions are the shared cue-control
    /// methods, so an OSC command does exactly what the same button does. UI access goes through
    /// the ShowCommandHost delegates.
    /// </summary>
    public sealed class ShowCommands
    {
        private const double MaxTransitionSec = 10.0;

        private readonly ShowRunner           _runner;
        private readonly ShowCommandHost      _host;

        public ShowCommands(ShowRunner runner, ShowCommandHost host)
        {
            _runner = runner;
            // A null host becomes an empty one, so every delegate below is simply null. Each
            // command then checks for null or uses ?.Invoke instead of checking the host.
            _host = host ?? new ShowCommandHost();
        }

        private ShowController Show => _runner.Show;      // the window's handle onto this show's engines

        /// <summary>
        /// Driving a show over OSC. Commands are message-first (any address under /vellavia/…) with
        /// lenient argument handling, so Bitfocus Companion, QLab, TouchOSC, web clients, stream
        /// decks and MIDI bridges all work:
        ///   /vellavia/cue/{number}/go|stop|pause|resume|panic|restart|select|enable|disable|toggle|volume|pan
        ///   /vellavia/hit/{name|number}/play|restart|stop|pause|resume|panic|enable|disable|toggle|volume|pan
        ///   /vellavia/playlist/go|stop|restart|stophits|hitsstop|pause|resume|panic|next|previous|
        ///                       dim|mute|volume|transition|undo|redo|timer/pause|start|toggle|reset|lap|end
        /// Volume/pan accept absolute values (number or "+3db"/"-1.5db", or for pan a number read
        /// as a percentage) or a bare "up"/"right" and "down"/"left" nudge meaning a fine-tune step
        /// (1 dB / 0.01). Returns true if it did something. The core
        /// transport state the OSC acts on is read off the ShowRunner — there are no duplicated
        /// copies to re-sync.
        /// </summary>
        public bool Handle(OscMessage msg)
        {
            if (msg == null) return false;
            // Checked before the user triggers, so while Blocked reports true even a user-defined
            // OSC trigger is ignored.
            if (_runner.Blocked != null && _runner.Blocked()) return false;       // no cue control while the safety page is up
            string addr = OscMessage.Normalize(msg.Address);

            // User-defined OSC→action triggers ride free alongside whatever the address does.
            if (_runner.DispatchTriggers(c => TriggerRules.MatchIf(c.Triggers.OscEnabled && !string.IsNullOrEmpty(c.Triggers.OscAddress) && OscMessage.Normalize(c.Triggers.OscAddress) == addr, c.Triggers.OscAction))) return true;

            // Reached only when DispatchTriggers claimed nothing. At least a root and a command
            // segment are needed, which is why the handlers below can read parts[1] without a
            // length check.
            var parts = msg.Parts();
            if (parts.Length < 2) return false;
            var root = parts[0];              // "cue" | "hit" | "playlist"

            // /vellavia/script/… drives the script page viewer (the GUI scripts system).
            if (root == "script") return HandleScript(parts, msg);

            // /vellavia/timecode/{start,stop,toggle,run,locate …} drives the Timecode generator.
            if (root == "timecode") return HandleTimecode(parts, msg);

            // /vellavia/rehearsal/… drives the full GUI-rehearsal session surface.
            if (root == "rehearsal")
            {
                var rehearsalCommand = RehearsalOsc.Parse(parts, msg);
                // Handled only when the address parses to a command and a host callback exists to
                // run it; the callback's own result is returned.
                return rehearsalCommand != null && _host.Rehearsal != null && _host.Rehearsal(rehearsalCommand);
            }

            if (root == "cue")
            {
                return HandleCue(parts, msg);
            }

            if (root == "hit" || root == "quickhit")     // both spellings are accepted
            {
                return HandleHit(parts, msg);
            }

            if (root == "playlist") return HandlePlaylist(parts, msg);
            return false;
        }

        /// <summary>
        /// /vellavia/timecode/{start,stop,toggle,run,locate …} — start/stop/toggle (and the mapping
        /// /play→start), run with 0/1, locate to a position (the arguments typed as the H:M:S:F are
        /// joined back with ':' so OSC's colon-splitting doesn't break the time). Returns whether
        /// the address was handled.
        /// </summary>
        private bool HandleTimecode(string[] parts, OscMessage msg)
        {
            if (_host.Timecode == null || parts.Length < 2) return false;
            switch (parts[1])
            {
                case "start":
                case "play":
                    _host.Timecode("start", "");
                    return true;
                case "stop":
                case "toggle":
                    _host.Timecode(parts[1], "");
                    return true;
                case "run":
                    var on = 0.0; bool wasText;
                    // Any number at or above 0.5 means run, so 1, 0.7 and 0.5 start it and 0 or
                    // 0.4 stop it. Without a numeric argument nothing is sent, but the address
                    // still counts as handled.
                    if (msg.TryGetNumber(out on, out wasText)) _host.Timecode("run", on >= 0.5 ? "1" : "0");
                    return true;
                case "goto":
                case "locate":
                    // The time may come as path segments or as the first string argument. For
                    // example, /timecode/locate/1/02/03/04 becomes "1:02:03:04".
                    var at = parts.Length >= 3 ? string.Join(":", parts.Skip(2)) : msg.FirstString();
                    _host.Timecode("locate", at);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// /vellavia/script/… drives the script page viewer (the GUI scripts system).
        ///   open | close | toggle                       overlay control (title-row button/shortcut)
        ///   next | prev | last | first                   step one page
        ///   page           next|prev|last|first|&lt;n&gt;     page within the active tab (n is 1-based)
        ///   tab | shortcut next|prev|last|first|&lt;n|name&gt; switch tab; name = case-insensitive shortcut
        ///   scroll         up|down &lt;amount&gt;            nudge the reading scroll (wheel/arrow step)
        /// Navigation only acts while the overlay is open (like the Esc/arrow keys); open/close/exit
        /// work either way. Returns whether the address was handled.
        /// </summary>
        private bool HandleScript(string[] parts, OscMessage msg)
        {
            if (_host.ScriptNavigate == null) return false;
            var sub = parts.Length >= 2 ? parts[1] : "";
            var showing = _host.ScriptShowing != null && _host.ScriptShowing();
            // Toggle is resolved against the overlay's current state first, then handled as a
            // plain open or close.
            if (sub == "toggle") sub = showing ? "close" : "open";
            if (sub == "open" || sub == "show") { _host.ScriptOpen?.Invoke(true); return true; }
            if (sub == "close" || sub == "hide" || sub == "exit")
            {
                if (showing) _host.ScriptOpen?.Invoke(false);
                return true;
            }
            // While the overlay is hidden, navigation returns false, so the message counts as
            // unhandled rather than swallowed.
            if (!showing) return false;     // navigate only on a visible overlay
            var argText = msg.FirstString();
            bool hasNumber; double argNumber;
            hasNumber = msg.TryGetNumber(out argNumber, out _);
            // A numeric argument is rounded to a whole page or tab number in invariant culture, so
            // 2.6 becomes "3". Otherwise the first string argument is passed as it stands.
            string NumberOrText() => hasNumber ? ((int)Math.Round(argNumber)).ToString(CultureInfo.InvariantCulture) : argText;
            var what = parts.Length >= 3 ? parts[2] : "";
            switch (sub)
            {
                case "next": case "prev": case "last": case "previous": case "first":
                    _host.ScriptNavigate(sub, "");
                    return true;
                case "page":
                    switch (what)
                    {
                        case "next": case "prev": case "last": case "previous": case "first":
                            _host.ScriptNavigate(what, "");
                            break;
                        case "shortcut": case "tab":
                            // "/page/shortcut/minha" is the documented page→tab switch; the shortcut
                            // is the remainder, which sent as "page" would mis-index.
                            _host.ScriptNavigate("tab", parts.Length >= 4 ? string.Join(" ", parts.Skip(3)) : NumberOrText());
                            break;
                        // A bare /script/page with no numeric argument does nothing, yet it still
                        // reports handled.
                        case "": if (hasNumber) _host.ScriptNavigate("page", NumberOrText()); break;
                        default: _host.ScriptNavigate("page", what); break;   // <n> (1-based) or a stringified argument
                    }
                    return true;
                case "shortcut": case "tab":
                    var tab = parts.Length >= 3 ? string.Join(" ", parts.Skip(2)) : NumberOrText();
                    // A blank or whitespace tab name is dropped rather than sent as an empty
                    // switch.
                    if (!string.IsNullOrWhiteSpace(tab)) _host.ScriptNavigate("tab", tab);
                    return true;
                case "scroll":
                    var amount = parts.Length >= 4 ? parts[3] : (hasNumber ? argNumber.ToString(CultureInfo.InvariantCulture) : argText);
                    // Scrolling needs a direction segment. The amount may be an empty string when
                    // neither a path segment nor an argument supplies one.
                    if (what.Length > 0) _host.ScriptScroll?.Invoke(what, amount ?? "");   // up|down
                    return true;
                default:
                    return false;
            }
        }

        private bool HandleCue(string[] parts, OscMessage msg)
        {
            // Cue numbers are 1-based positions in the cue list. A non-number, zero or anything
            // past the end is unhandled.
            if (!int.TryParse(parts[1], out var idx) || idx < 1 || idx > _runner.Cues.Count) return false;
            var cue = _runner.Cues[idx - 1];
            // A bare /cue/{n} plays the cue.
            var act = parts.Length >= 3 ? parts[2] : "play";
            var engine = Show.Engine;
            switch (act)
            {
                case "play":
                case "start":
                    // A disabled cue refuses play and reports unhandled. Restart on a disabled cue
                    // reports handled without firing.
                    if (cue.Disabled) return false;
                    var v = engine.GetVoice(cue);
                    // Play resumes a paused voice and leaves a running one alone; only a cue with
                    // no voice is fired.
                    if (v != null && v.IsPaused) engine.ResumeCue(cue);
                    else if (v == null) _runner.Fire(cue, false);
                    return true;
                case "restart":
                    if (!cue.Disabled) _runner.Fire(cue, false);   // re-fire replaces the running voice (restartable)
                    return true;
                case "pause": engine.PauseCue(cue); return true;
                case "resume": engine.ResumeCue(cue); return true;
                case "stop": _runner.RunTrigger(cue, TriggerAction.Stop); return true;   // the trigger Stop verb, fades from the cue's own curve
                case "panic": _runner.RunTrigger(cue, TriggerAction.Panic); return true;
                case "disable":
                case "enable":
                case "toggle":
                    var nowDis = act == "toggle" ? !cue.Disabled : act == "disable";
                    // Nothing changes and no refresh happens when the cue is already in the
                    // requested state. Disabling also cancels the follows that started from this
                    // cue.
                    if (cue.Disabled != nowDis) { cue.Disabled = nowDis; if (nowDis) Show.CancelFollowsFrom(cue); _host.Changed?.Invoke(); }
                    return true;
                case "select":
                    _runner.Playhead = cue;
                    return true;
                case "go":      // move the playhead onto this cue, then GO — "jump to cue X"
                    _runner.Playhead = cue;
                    _runner.Go();
                    return true;
                case "volume":
                    // Cue volume is kept within -60..+12 dB whatever the step or the absolute
                    // value asks for, so "+" at 12 dB stays at 12.
                    if (TryStepOrValue(parts, 3, msg, cue.VolumeDb, 1.0, out var d)) { cue.VolumeDb = Math.Max(-60, Math.Min(12, d)); _host.Changed?.Invoke(); }
                    return true;
                case "pan":
                    if (TryStepOrPan(parts, 3, msg, cue.Pan, out var p)) { cue.Pan = p; _host.Changed?.Invoke(); }
                    return true;
            }
            return false;
        }

        private bool HandleHit(string[] parts, OscMessage msg)
        {
            var hits = _runner.Hits;
            // Every hit whose slug matches receives the action, so two hits with the same display
            // slug act together. The index fallback applies only when no name matches, which means
            // a hit named "2" takes precedence over the second hit.
            var key = OscMessage.Slug(parts[1]);
            // Match by normalized slug — emitters differ (Companion keeps the spaces in "river watch"),
            // and a by-number fallback covers controllers that only know the index.
            var targets = hits.Where(h => OscMessage.Slug(h.DisplayName) == key).ToList();
            if (targets.Count == 0 && int.TryParse(parts[1], out var n) && n >= 1 && n <= hits.Count) targets.Add(hits[n - 1]);
            if (targets.Count == 0) return false;
            var act = parts.Length >= 3 ? parts[2] : "play";
            var engine = Show.HitEngine;
            foreach (var cue in targets)
            {
                switch (act)
                {
                    case "play":
                    case "start":
                        var v = engine.GetVoice(cue);
                        if (v != null && v.IsPaused) engine.ResumeCue(cue);         // a paused hit resumes, like a cue
                        else if (v == null) _runner.FireHit(cue);                   // already playing → leave it
                        break;
                    case "restart":
                        _runner.FireHit(cue);                                    // fresh fade (crossfades out any playing copy)
                        break;
                    case "pause": engine.PauseCue(cue); break;
                    case "resume": engine.ResumeCue(cue); break;
                    case "stop": _runner.RunHitTrigger(cue, TriggerAction.Stop); break;   // the trigger Stop verb, fades from the hit's own curve
                    case "panic": _runner.RunHitTrigger(cue, TriggerAction.Panic); break;
                    case "disable":
                    case "enable":
                    case "toggle":
                        var nowDis = act == "toggle" ? !cue.Disabled : act == "disable";
                        if (cue.Disabled != nowDis) { cue.Disabled = nowDis; _host.Changed?.Invoke(); }
                        break;
                    case "volume":
                        if (TryStepOrValue(parts, 3, msg, cue.VolumeDb, 1.0, out var d)) { cue.VolumeDb = Math.Max(-60, Math.Min(12, d)); _host.Changed?.Invoke(); }
                        break;
                    case "pan":
                        if (TryStepOrPan(parts, 3, msg, cue.Pan, out var pn)) { cue.Pan = pn; _host.Changed?.Invoke(); }
                        break;
                }
            }
            // Once a target is found, the address is reported handled even when the action word is
            // unknown.
            return true;
        }

        private bool HandlePlaylist(string[] parts, OscMessage msg)
        {
            var engine = Show.Engine;
            var act = parts[1];
            switch (act)
            {
                case "start":
                case "go":
                case "play":
                    _runner.Go();
                    return true;
                case "stop":
                    _runner.Stop();
                    return true;
                case "restart":
                    _runner.Stop();
                    // Restart only stops and rewinds the playhead; the next GO plays from there.
                    // With an empty list or no enabled cue, the playhead takes whatever
                    // FirstEnabledFrom returns.
                    _runner.Playhead = _runner.FirstEnabledFrom(_runner.Cues.FirstOrDefault());   // GO then starts at the first enabled cue
                    return true;
                case "stophits":
                case "hitsstop":
                    // The first stophits fades every hit over the transition time. A second
                    // stophits while they are all still fading, or any stophits with a zero
                    // transition, stops them at once.
                    if (Show.TransitionSec > 0 && !Show.HitEngine.AllFadingOut) Show.HitEngine.PanicAll(Show.TransitionSec);
                    else Show.HitEngine.StopAll();
                    return true;
                case "pause":
                    // Pause acts only on a playing, unpaused engine, and resume only on a paused
                    // one, so repeats are harmless.
                    if (!engine.IsPaused && engine.IsPlaying) engine.PauseAll(Show.TransitionSec);
                    return true;
                case "resume":
                    if (engine.IsPaused) engine.ResumeAll(Show.TransitionSec);
                    return true;
                case "panic":
                    _runner.Panic(_runner.PanicFadeSec);
                    return true;
                case "next":
                    // Same topology as NextCue: skipping forward never lands on a Stop.
                    var cur = _runner.FirstEnabledFrom(_runner.Playhead);
                    // When there is no later enabled cue, the playhead stays on the current one.
                    // With no enabled cue from the playhead onward, it is left untouched.
                    if (cur != null) _runner.Playhead = _runner.NextEnabled(cur) ?? cur;
                    return true;
                case "prev":
                case "previous":
                    // With no playhead, previous jumps to the last enabled cue. At the first
                    // enabled cue, it stays put.
                    if (_runner.Playhead == null) _runner.Playhead = _runner.Cues.LastOrDefault(c => !c.Disabled);
                    else { var p = _runner.PreviousEnabled(_runner.Playhead); if (p != null) _runner.Playhead = p; }
                    return true;
                case "dim":
                    _host.SetDim?.Invoke(OnOff(parts, msg, Show.Master.DimActive));
                    return true;
                case "mute":
                    _host.SetMute?.Invoke(OnOff(parts, msg, Show.Master.Muted));
                    return true;
                case "volume":
                    if (TryStepOrValue(parts, 2, msg, Show.Master.MasterDb, 1.0, out var d)) _host.SetMasterDb?.Invoke(Math.Max(-60, Math.Min(MaxTransitionSec, d)));
                    return true;
                case "transition":
                    // 0..MaxTransitionSec s in practice; shown on the GUI as 0-100%.
                    if (TryStepOrValue(parts, 2, msg, Show.TransitionSec / MaxTransitionSec, 0.05, out var t)) _host.SetTransition?.Invoke(Math.Max(0, Math.Min(1, t)) * MaxTransitionSec);
                    return true;
                case "undo":
                    _host.Undo?.Invoke();
                    return true;
                case "redo":
                    _host.Redo?.Invoke();
                    return true;
                case "timer":
                    // A bare /timer is unhandled. An unknown timer word is still reported handled.
                    if (parts.Length < 3) return false;
                    switch (parts[2])
                    {
                        case "pause": Show.Timer.Pause(true); break;
                        case "start":
                        case "resume": Show.Timer.Pause(false); break;
                        // Pause receives IsRunning, so a running timer pauses and a paused one
                        // resumes.
                        case "toggle": Show.Timer.Pause(Show.Timer.IsRunning); break;
                        case "reset": Show.Timer.Reset(); break;
                        case "lap": Show.Timer.Lap(); break;          // drop a split
                        case "end": case "endpart": Show.Timer.EndPart(); break;   // hold the finish time at curtain
                    }
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The commands the web remote may drive, per address root: the playlist transport and
        /// state, the cue/hit triggering sub-addresses and the page viewer.
        /// </summary>
        private static readonly string[] PlaylistRemoteCommands = { "start", "go", "play", "stop", "pause", "resume", "panic", "stophits", "next", "previous", "prev", "dim", "mute", "volume", "transition", "timer", "page" };
        private static readonly string[] CueRemoteCommands = { "go", "select", "stop", "play", "start", "pause", "resume", "panic", "restart" };
        private static readonly string[] HitRemoteCommands = { "play", "start", "stop", "restart", "pause", "resume", "panic" };
        private static readonly string[] ScriptRemoteCommands = { "page", "tab", "shortcut", "next", "previous", "prev", "first", "last", "scroll", "open", "show", "close", "hide", "exit", "toggle" };

        /// <summary>
        /// The allow-list behind the web remote's command channel. Everything structural (labels,
        /// deleting cues, moving them, settings, save/open/new, updates) is deliberately absent: the
        /// remote is an operations surface, and changing the show on stage isn't one of them.
        /// </summary>
        public static bool IsRemoteAllowed(string address)
        {
            if (string.IsNullOrWhiteSpace(address)) return false;
            string[] segments = address.ToLowerInvariant().Split('/', StringSplitOptions.RemoveEmptyEntries);
            // The address is matched without the /vellavia prefix, case-insensitively, with empty
            // segments dropped. Cue commands need the action segment, so a bare /cue/{n} is not on
            // the list, while a bare /hit/{name} is.
            return segments.Length >= 2 && segments[0] switch
            {
                "playlist" => PlaylistRemoteCommands.Contains(segments[1]),     // top-level transport/state commands
                "timecode" => segments.Length >= 2 && new[] { "start", "stop", "toggle", "locate", "run" }.Contains(segments[1]),
                "cue" => segments.Length >= 3 && CueRemoteCommands.Contains(segments[2]),   // volume/pan → the CUE tab; only triggering commands allowed
                "quickhit" or "hit" => segments.Length == 2 || (segments.Length >= 3 && HitRemoteCommands.Contains(segments[2])),  // bare /hit/{name} plays it
                "script" => ScriptRemoteCommands.Contains(segments[1]),
                "rehearsal" => true,
                _ => false,
            };
        }

        private static bool OnOff(string[] parts, OscMessage msg, bool current)
        {
            var arg = parts.Length >= 3 ? parts[2] : "";
            if (arg == "on") return true;
            if (arg == "off") return false;
            // Explicit "on"/"off" win. Any number of 0.5 or above means on. "toggle", or no usable
            // argument, flips the current state.
            if (arg != "toggle" && msg.TryGetNumber(out var num, out _)) return num >= 0.5;
            return !current;
        }

        /// <summary>
        /// Reads a volume/transition argument: "up"/"+" and "down"/"-" nudge the value by
        /// stepSize, anything else is taken as an absolute number (dB-labelled text like "+3db" parses
        /// fine). Walks back from the last argument so a steering word that names this (or a nearby)
        /// control — "master_faderDown_gain" style — never reads as the argument itself. Returns
        /// false when there's no usable argument at all.
        /// </summary>
        public static bool TryStepOrValue(string[] parts, int index, OscMessage msg, double current, double stepSize, out double result)
        {
            var arg = parts.Length > index ? parts[index] : "";
            switch (arg)
            {
                // These nudges ignore any numeric argument. For a cue at -6 dB with a step of 1,
                // "down" gives -7.
                case "up": case "+": result = current + stepSize; return true;
                case "down": case "-": result = current - stepSize; return true;
            }
            // A numeric message argument is preferred. Only when there is none is the path scanned
            // from its end back to index, so in /cue/3/volume/-6 the value comes from "-6".
            if (msg.TryGetNumber(out result, out _)) return true;
            for (var i = parts.Length - 1; i >= index; i--)
            {
                if (double.TryParse(parts[i].Replace("db", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out result)) return true;
            }
            result = current;
            return false;
        }

        /// <summary>
        /// Reads a pan argument onto the -1..1 scale used internally: a number read as a percentage
        /// (text already within -1..1 passes through), 'up'/'+' / 'right' and 'down'/'-' / 'left' nudges,
        /// walking back from the last argument so a steering word that names the control never
        /// reads as the argument itself. Returns false when there's no usable argument at all.
        /// </summary>
        public static bool TryStepOrPan(string[] parts, int index, OscMessage msg, double current, out double result)
        {
            var arg = parts.Length > index ? parts[index] : "";
            double value;
            switch (arg)
            {
                case "up": case "right": case "+": value = current + 0.01; break;
                case "down": case "left": case "-": value = current - 0.01; break;
                default:
                    var got = msg.TryGetNumber(out value, out bool wasText);
                    // A binary number is always a percentage, so 30 becomes 0.3. Text is a
                    // percentage only outside -1..1, so "50" becomes 0.5 while "0.3" stays 0.3.
                    if (got && (!wasText || Math.Abs(value) > 1.0)) value /= 100.0;     // "50" → 50% → 0.5; text within -1..1 passes through
                    if (!got)
                    {
                        for (var i = parts.Length - 1; i >= index; i--)
                        {
                            // A number found in the path is always read as a percentage, so
                            // /pan/25 gives 0.25 and /pan/0.5 gives 0.005, which then snaps to
                            // centre.
                            if (double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out value)) { got = true; value /= 100.0; break; }
                        }
                    }
                    if (!got) { result = current; return false; }
                    break;
            }
            value = Math.Max(-1, Math.Min(1, value));
            // Anything under half a step from centre becomes exactly 0. The result is then kept to
            // two decimals, so 0.004 becomes 0 and 0.236 becomes 0.24.
            if (Math.Abs(value) < 0.005) value = 0;     // land exactly on centre
            result = Math.Round(value, 2);
            return true;
        }
    }

    /// <summary>
    /// Show control by cue time: a cue's timed sends (OSC + DMX) fire as ITS OWN playback plays
    /// past their chosen time. Keyed to cue time, not tick luck — the position of every playing
    /// cue file (re-read per pass for a looping file) is crossed against the timed sends, so a
    /// send time is crossed exactly once per pass whatever the frame time. A pause holds the
    /// playhead, a seek or re-fire restarts detection, and a loop's seam fires only the sends
    /// after the seam once.
    /// </summary>
    public sealed class ShowControlKeyframes
    {
        private const double Margin = 0.0005;

        /// <summary>
        /// True when the cue has at least one enabled send carrying a timecode — the HasKeyframes
        /// notion: a send keyframe (timed sends) or a DMX keyframe (timed DMX sends).
        /// </summary>
        public static bool HasKeyframes(CueItem cue)
        {
            if (cue == null) return false;
            if (cue.Sends != null && cue.Sends.Any(s => s != null && s.Enabled && s.IsKeyframe)) return true;
            return cue.DmxSends != null && cue.DmxSends.Any(d => d != null && d.Enabled && d.IsKeyframe);
        }

        /// <summary>
        /// Detects cue-time crossings on the playing cues and fires the matching sends. send /
        /// dmx replay the mapped UI callbacks; either delegate may be null (no callback mapped yet).
        /// </summary>
        public void Tick(IEnumerable<Voice> voices, System.Action<CueItem, CueSend> send, System.Action<CueItem, CueDmx> dmx)
        {
            var alive = new HashSet<Voice>();
            foreach (var voice in voices ?? Enumerable.Empty<Voice>())
            {
                // Stopped, panicked and keyframe-less voices are left out of alive, so their
                // memory is dropped below. If they play again, they start with a fresh first
                // sighting.
                if (voice == null || voice.StoppedByUser || voice.Panicked || !HasKeyframes(voice.Cue)) continue;
                alive.Add(voice);
                var pos = voice.FilePositionSeconds;                 // file-time head — for a loop, the position inside the current pass
                var pass = voice.CurrentPass;
                // Elapsed is the cue's own playing time. At file position 12 s after 2 s of play,
                // the cue's audio started at file time 10 s.
                var cueStart = pos - voice.Elapsed.TotalSeconds;     // file position the cue's own audio started at (0 for a fresh fire, non-zero after a seek)
                var cueEnd = cueStart + voice.Length.TotalSeconds;   // file position past which the cue's own audio has ended
                if (!_seen.TryGetValue(voice, out var last))
                {
                    // First sighting: look back at most a quarter second, so a mid-play subscribe
                    // doesn't fire the whole backlog.
                    last = new Seen { Pass = pass, Pos = Math.Max(cueStart - Margin, pos - 0.25) };
                    _seen[voice] = last;
                }
                // After a wrap, the old pass is finished up to just past cueEnd and the new pass
                // runs from just before cueStart. Each send therefore fires once per pass, even if
                // the check lands after the seam.
                if (pass != last.Pass)
                {
                    // The looping file wrapped between checks: the rest of the old pass, then the new one.
                    Fire(voice.Cue, last.Pos, cueEnd + Margin, send, dmx);
                    Fire(voice.Cue, cueStart - Margin, pos, send, dmx);
                }
                else if (pos > last.Pos && pos - last.Pos < 1.5)     // a pause holds the playhead; a big jump is a seek and skips
                {
                    Fire(voice.Cue, last.Pos, pos, send, dmx);
                }
                last.Pass = pass;
                last.Pos = pos;
            }
            // Keys are copied to a list before removal so the dictionary isn't changed while it is
            // being enumerated.
            foreach (var gone in _seen.Keys.Where(k => !alive.Contains(k)).ToList()) _seen.Remove(gone);
        }

        /// <summary>A new show or a revert kills the voices; their keyframe memory must not leak into the next one.</summary>
        public void Reset()
        {
            _seen.Clear();
        }

        /// <summary>
        /// Crossings in (from, to] in time order, each through the given callbacks; a failing
        /// send is logged against its cue and the rest still fire.
        /// </summary>
        private static void Fire(CueItem cue, double from, double to, System.Action<CueItem, CueSend> send, System.Action<CueItem, CueDmx> dmx)
        {
            // An empty or backward window fires nothing. This covers a paused voice and a wrap
            // that landed exactly on cueStart.
            if (to <= from) return;
            var stamps = new List<(double t, CueSend s, CueDmx d)>();
            foreach (var s in cue.Sends ?? new List<CueSend>())
                if (s != null && s.Enabled)
                    if (s.AtSec.HasValue && s.AtSec.Value > from && s.AtSec.Value <= to) stamps.Add((s.AtSec.Value, s, null));
            foreach (var d in cue.DmxSends ?? new List<CueDmx>())
                if (d != null && d.Enabled)
                    if (d.AtSec.HasValue && d.AtSec.Value > from && d.AtSec.Value <= to) stamps.Add((d.AtSec.Value, null, d));
            // OrderBy keeps input order for equal times, and OSC/MIDI sends are collected before
            // DMX sends. A send and a DMX look at the same second therefore go send first.
            foreach (var st in stamps.OrderBy(x => x.t))
            {
                try
                {
                    if (st.s != null) send?.Invoke(cue, st.s);
                    else dmx?.Invoke(cue, st.d);
                }
                catch (Exception ex) { Log.Warn("A show control keyframe on " + cue.DisplayName + " failed.", ex); }
            }
        }

        private readonly Dictionary<Voice, Seen> _seen = new Dictionary<Voice, Seen>();

        private sealed class Seen
        {
            public int Pass;
            public double Pos;
        }
    }

    /// <summary>
    /// One entry in the cross-show library — a labelled, reusable action (OSC / MIDI send, or a
    /// DMX look). The DMX fields ride along on a look.
    /// </summary>
    public class ShowControlLibraryItem
    {
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "osc";        // "osc" | "midi" | "dmx"
        public string Target { get; set; } = "";         // OSC target | MIDI output device name (empty = any)
        public string Message { get; set; } = "";        // OSC address | MIDI event | DMX channels
        public int Level { get; set; } = 255;            // DMX only: the look's level
        public double FadeSec { get; set; }              // DMX only: the look's fade seconds
        public bool Saved { get; set; }                  // in the library
        public int Uses { get; set; }                    // how often it's been applied (for sorting by use)
        public System.DateTime LastUsedUtc { get; set; }

        /// <summary>True when another item is the same action (names and use stats don't take part).</summary>
        public bool Same(ShowControlLibraryItem other)
        {
            // Kind and Target compare case-insensitively, while Message is trimmed and compared
            // case-sensitively.
            if (other == null || !string.Equals(Kind, other.Kind, System.StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals((Message ?? "").Trim(), (other.Message ?? "").Trim(), System.StringComparison.Ordinal)) return false;
            // A DMX look is the same when channels, level and fade match (fade to within a
            // millisecond); its Target takes no part. OSC/MIDI entries ignore Level and FadeSec.
            if (string.Equals(Kind, "dmx", System.StringComparison.OrdinalIgnoreCase))
                return Level == other.Level && System.Math.Abs(FadeSec - other.FadeSec) < 0.001;
            return string.Equals(Target ?? "", other.Target ?? "", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>How a library entry reads in the panel and the picker.</summary>
        public string Caption()
        {
            var act = string.Equals(Kind, "dmx", System.StringComparison.OrdinalIgnoreCase)
                ? "DMX " + Message + " → " + Level + (FadeSec > 0.005 ? ", fade " + FadeSec.ToString("0.##") + " s" : "")
                : Message;
            var tgt = string.Equals(Kind, "osc", System.StringComparison.OrdinalIgnoreCase) ? "  (OSC → " + Target + ")"
                   : string.Equals(Kind, "midi", System.StringComparison.OrdinalIgnoreCase) ? (string.IsNullOrWhiteSpace(Target) ? "  (MIDI)" : "  (MIDI → " + Target + ")") : "";
            // The starred name prefix appears only for a saved entry that has a non-blank name.
            return (Saved && !string.IsNullOrWhiteSpace(Name) ? "★ " + Name + ": " : "") + act + tgt;
        }

        /// <summary>Library form of a cue/GUI send.</summary>
        public static ShowControlLibraryItem From(CueSend s) => new ShowControlLibraryItem
        {
            Kind = s.IsMidi ? "midi" : "osc",
            Target = s.Target ?? "",
            Message = (s.Message ?? "").Trim()
        };

        /// <summary>Library form of a DMX look.</summary>
        public static ShowControlLibraryItem From(CueDmx d) => new ShowControlLibraryItem
        {
            Kind = "dmx",
            Message = (d.Channels ?? "").Trim(),
            Level = d.Level,
            FadeSec = d.FadeSec
        };

        /// <summary>The same action, copied clear of the show (library ⇄ sketch never alias).</summary>
        public ShowControlLibraryItem Clone() => (ShowControlLibraryItem)MemberwiseClone();
    }
}
