/*
 * Sends a cue's outside-control messages as OSC datagrams over one IPv4 UDP socket or as MIDI
 * bytes through the shared MidiOutPool. Configure builds the name-to-endpoint map and the default
 * MIDI output name. CueEvent picks the matching sends and fires them at once, or after a delay
 * tied to the current cancellation token and posted back to the caller's synchronization context.
 * SendNow checks the send's own switch, SendCore parses and transmits, and the outcome goes to Log
 * and Problem on failure, or to Sent on success. Each instance holds at most one pool use per MIDI
 * device name, given back by Configure or Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using NAudio.Midi;

namespace VellaVia
{
    /// <summary>
    /// Sends what a cue firing asks of an outside machine — OSC over UDP, or a MIDI
    /// message out a device — per the cues' message lists.
    ///
    /// Destinations are configured by NAME: a cue stores only the name, and Configure
    /// binds it to an address (OSC) or a physical MIDI port (resolved at send time, so
    /// a reshuffled USB port still matches).
    /// </summary>
    public class ShowControlOut : IDisposable
    {
        readonly UdpClient _osc = new UdpClient(AddressFamily.InterNetwork);
        /// <summary>
        /// Configure replaces this map as a whole rather than editing it, so a send reads either
        /// the old bindings or the new ones.
        /// </summary>
        Dictionary<string, IPEndPoint> _destinations = new Dictionary<string, IPEndPoint>(StringComparer.OrdinalIgnoreCase);
        string _defaultMidi = "";
        /// <summary>
        /// Each device name appears once here, and each entry stands for exactly one use counted in
        /// MidiOutPool.
        /// </summary>
        readonly List<string> _midiHeld = new List<string>(); // ports this instance holds open, goes with us
        /// <summary>
        /// CancelWaiting swaps this for a new source; a delayed send keeps the token that was
        /// current when CueEvent scheduled it.
        /// </summary>
        CancellationTokenSource _cancel = new CancellationTokenSource();

        /// <summary>A failed send, as a line for the thing that shows status.</summary>
        public event Action<string> Problem;
        /// <summary>
        /// Raised after a successful send with a one-line summary, on whichever thread called
        /// SendNow.
        /// </summary>
        public event Action<string> Sent;

        /// <summary>(Re)bind the named destinations. Returns lines for any that don't resolve.</summary>
        public List<string> Configure(IEnumerable<OscDestination> destinations, string defaultMidiOutput)
        {
            var errors = new List<string>();
            var map = new Dictionary<string, IPEndPoint>(StringComparer.OrdinalIgnoreCase);
            // A null list binds nothing, so every OSC target then fails to resolve.
            foreach (OscDestination d in destinations ?? Enumerable.Empty<OscDestination>())
            {
                if (d == null || string.IsNullOrWhiteSpace(d.Name))
                {
                    continue;
                }
                IPEndPoint ep = Resolve(d.Host, d.Port);
                if (ep == null)
                {
                    errors.Add("Show control out: can't find \"" + d.Host + "\" for \"" + d.Name + "\".");
                    continue;
                }
                // The key is trimmed because SendCore trims the target before looking it up; a
                // repeated name keeps the last endpoint.
                map[d.Name.Trim()] = ep;
            }
            _destinations = map;
            _defaultMidi = defaultMidiOutput ?? "";
            // The next MIDI send acquires the port again by name; the pool looks up its index anew
            // only if no other user still holds it open.
            ReleaseMidi(); // the device list may have changed Windows' port numbering
            return errors;
        }

        static IPEndPoint Resolve(string host, int port)
        {
            if (string.IsNullOrWhiteSpace(host) || port < 1 || port > 65535)
            {
                return null;
            }
            IPAddress ip;
            if (!IPAddress.TryParse(host.Trim(), out ip))
            {
                try
                {
                    // Only an IPv4 address is taken, since the socket was created for
                    // InterNetwork; a name with only IPv6 addresses yields null.
                    ip = Dns.GetHostAddresses(host.Trim()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                }
                catch
                {
                    ip = null;
                }
            }
            return ip == null ? null : new IPEndPoint(ip, port);
        }

        /// <summary>Fire the enabled sends for a cue event (onStop = the Stop list, else Start).</summary>
        public void CueEvent(IEnumerable<CueSend> sends, string cueName, bool onStop)
        {
            if (sends == null)
            {
                return;
            }
            // The token is read once, before the loop, so one CancelWaiting drops every delay
            // scheduled here.
            CancellationToken ct = _cancel.Token;
            // Delayed sends are posted back through this context; when it is null they run on a
            // thread-pool thread.
            SynchronizationContext ui = SynchronizationContext.Current;
            foreach (CueSend s in sends)
            {
                // Keyframe sends are skipped here, and only the Start or Stop list, matching
                // onStop, fires.
                if (s == null || !s.Enabled || s.IsKeyframe || s.OnStop != onStop)
                {
                    continue;
                }
                // A copy, so an edit to the cue while a delay is pending doesn't change what is
                // sent.
                CueSend snap = s.Clone();
                if (snap.DelaySec <= 0)
                {
                    SendNow(snap, cueName);
                    continue;
                }
                // Capped at one hour: DelaySec 2.5 gives 2500 ms, and 5000 gives 3600000.
                int ms = (int)Math.Round(Math.Min(3600000, snap.DelaySec * 1000.0));
                Task.Delay(ms, ct).ContinueWith(t =>
                {
                    if (t.IsCanceled)
                    {
                        return;
                    }
                    ShowControlOut owner = this;
                    // The switch is checked when the delay ends, not when it was scheduled, so
                    // switching output off drops a pending send.
                    Post(ui, () => owner.SendNow(snap, cueName, false));
                }, TaskScheduler.Default);
            }
        }

        /// <summary>Drop pending delayed sends (cue stopped before they fired).</summary>
        public void CancelWaiting()
        {
            // The new source is in place before the old one is cancelled, so a cue event arriving
            // now gets a live token.
            CancellationTokenSource old = _cancel;
            _cancel = new CancellationTokenSource();
            try
            {
                old.Cancel();
                old.Dispose();
            }
            catch
            {
                // already gone
            }
        }

        /// <summary>Send one message now (shared by the send buttons). Returns "" on success.</summary>
        public string SendNow(CueSend s, string cueName = "", bool ignoreSwitch = false)
        {
            // A switched-off send returns its reason without logging or raising Problem; a null
            // send goes on to SendCore and fails there.
            string v = ignoreSwitch ? "" : (s == null ? "" : s.OutputSwitchedOff() ?? "");
            if (v.Length > 0)
            {
                return v;
            }
            string error = SendCore(s);
            if (error.Length > 0)
            {
                // For example, a failed MIDI parse on cue Intro gives: Cue "Intro": MIDI "..." and
                // the parser's reason.
                string line = (string.IsNullOrEmpty(cueName) ? "" : "Cue \"" + cueName + "\": ") + error;
                Log.Warn("Show control out: " + line);
                var handler = Problem;
                if (handler != null)
                {
                    handler(line);
                }
            }
            return error;
        }

        string SendCore(CueSend s)
        {
            if (s == null)
            {
                return "nothing to send";
            }
            try
            {
                if (s.IsMidi)
                {
                    byte[] bytes; string reason;
                    if (!MidiText.TryParse(s.Message, out bytes, out reason))
                    {
                        return "MIDI \"" + s.Message + "\": " + reason;
                    }
                    // A blank target falls back to the output chosen in Configure.
                    string device = string.IsNullOrWhiteSpace(s.Target) ? _defaultMidi : s.Target;
                    if (string.IsNullOrWhiteSpace(device))
                    {
                        return "choose a MIDI output (Settings → Show control out)";
                    }
                    MidiOutPool.Send(HoldMidi(device), bytes);
                    var handler = Sent;
                    if (handler != null)
                    {
                        handler("MIDI → " + device + "  " + s.Message + "  (" + MidiText.ToHex(bytes) + ")");
                    }
                    return "";
                }
                string address; List<object> args; string oscError;
                if (!OscText.TryParse(s.Message, out address, out args, out oscError))
                {
                    return "OSC \"" + s.Message + "\": " + oscError;
                }
                IPEndPoint target;
                // A null target becomes an empty name and so misses the map, which skips blank
                // names.
                if (!_destinations.TryGetValue((s.Target ?? "").Trim(), out target))
                {
                    return string.IsNullOrWhiteSpace(s.Target)
                        ? "choose where the OSC message goes"
                        : "no OSC destination called \"" + s.Target + "\" (Settings → Show control out)";
                }
                byte[] agram = OscWriter.Encode(address, args.ToArray());
                _osc.Send(agram, agram.Length, target);
                var sentHandler = Sent;
                if (sentHandler != null)
                {
                    sentHandler("OSC → " + s.Target + "  " + s.Message);
                }
                return "";
            }
            catch (Exception ex)
            {
                // Any exception during a send becomes an error line instead of leaving SendCore.
                return (s.IsMidi ? "MIDI: " : "OSC: ") + ex.Message;
            }
        }

        MidiOut HoldMidi(string device)
        {
            lock (_midiHeld)
            {
                // For a device already held, Acquire and Release cancel out in the count; they
                // only fetch the pool's open port by name.
                if (_midiHeld.Contains(device, StringComparer.OrdinalIgnoreCase))
                {
                    MidiOut held = MidiOutPool.Acquire(device);
                    MidiOutPool.Release(device); // this instance already holds its one use
                    return held;
                }
                MidiOut port = MidiOutPool.Acquire(device);
                _midiHeld.Add(device);
                return port;
            }
        }

        void ReleaseMidi()
        {
            lock (_midiHeld)
            {
                foreach (string device in _midiHeld)
                {
                    MidiOutPool.Release(device);
                }
                _midiHeld.Clear();
            }
        }

        /// <summary>
        /// Runs the action through the captured context, or inline when there is none.
        /// </summary>
        static void Post(SynchronizationContext ui, Action action)
        {
            if (ui != null)
            {
                ui.Post(_ => action(), null);
            }
            else
            {
                action();
            }
        }

        public void Dispose()
        {
            // Pending delays are cancelled first, then this instance's port uses are given back
            // and the socket is closed.
            CancelWaiting();
            ReleaseMidi();
            try
            {
                _osc.Dispose();
            }
            catch
            {
                // already gone
            }
        }
    }
}
