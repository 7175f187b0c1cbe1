using System.Net;
using System.Net.Sockets;

namespace VellaVia;

/// <summary>
/// Sends the messages each cue is set to send, when the cue runs.
///
/// A send names its destination; where that destination actually is (host and port for
/// OSC) comes from the settings, looked up by name when the message goes out.
/// </summary>
public sealed class CueMessageSender : IDisposable
{
    readonly UdpClient _osc = new(AddressFamily.InterNetwork);
    Dictionary<string, IPEndPoint> _destinations = new(StringComparer.OrdinalIgnoreCase);
    string _defaultMidi = "";
    CancellationTokenSource _cancel = new();

    /// <summary>
    /// Turns the settings' destination list into endpoints. Host names are resolved here,
    /// so nothing about a destination is looked up on the network while a cue runs.
    /// </summary>
    public List<string> Configure(IEnumerable<OscDestination> destinations, string defaultMidiOutput)
    {
        var problems = new List<string>();
        var map = new Dictionary<string, IPEndPoint>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in destinations ?? [])
        {
            if (d is null || string.IsNullOrWhiteSpace(d.Name)) continue;
            var end = Resolve(d.Host, d.Port);
            if (end is null)
                problems.Add($"Show control out: can't find \"{d.Host}\" for \"{d.Name}\".");
            else
                map[d.Name.Trim()] = end;
        }
        // The new map is built aside and swapped in whole. A send looking up a destination
        // meanwhile sees either the old set or the new one, not a half-filled map.
        _destinations = map;
        _defaultMidi = defaultMidiOutput ?? "";
        return problems;
    }

    static IPEndPoint? Resolve(string host, int port)
    {
        if (string.IsNullOrWhiteSpace(host) || port is < 1 or > 65535) return null;
        if (!IPAddress.TryParse(host.Trim(), out var ip))
        {
            try
            {
                // Only IPv4 addresses are taken because the socket is IPv4-only. A name that
                // resolves only to IPv6 counts as not found.
                ip = Dns.GetHostAddresses(host.Trim())
                        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            }
            catch { ip = null; }
        }
        return ip is null ? null : new IPEndPoint(ip, port);
    }

    public CueMessageSender() { }

    /// <summary>Sends MIDI bytes to the named output; set by whoever owns the MIDI ports.</summary>
    public Action<string, byte[]>? MidiSend { get; set; }

    /// <summary>Raised with a description, in words, when a message can't be sent.</summary>
    public event Action<string>? Problem;
    /// <summary>Raised for every message put on the wire, delayed sends included, as they
    /// happen.</summary>
    public event Action<string>? Sent;

    /// <summary>
    /// Sends a cue's enabled sends whose OnStop matches; those with a delay are queued.
    /// The cue's name is used in problem reports.
    /// </summary>
    public void CueEvent(IEnumerable<CueSend> sends, string cueName, bool onStop)
    {
        if (sends is null) return;
        // The token is taken now, so CancelWaiting cancels only sends queued before it was called.
        var ct = _cancel.Token;
        var ui = System.Threading.SynchronizationContext.Current;
        foreach (var s in sends)
        {
            if (s is null || !s.Enabled || s.IsKeyframe || s.OnStop != onStop) continue;
            // Copied so that edits made to the cue after it ran don't change a send still waiting.
            var send = s.Clone();
            if (send.DelaySec <= 0)
                SendNow(send, cueName);
            else
                Task.Delay((int)Math.Round(Math.Min(3_600_000d, send.DelaySec * 1000)), ct)
                    .ContinueWith(t =>
                    {
                        if (t.IsCanceled) return;
                        // Runs on the caller's synchronization context when there was one, so Sent
                        // and Problem fire there, as they do for immediate sends.
                        if (ui is not null) ui.Post(_ => SendNow(send, cueName), null);
                        else SendNow(send, cueName);
                    }, TaskScheduler.Default);
        }
    }

    /// <summary>Stops every send that hasn't gone yet.</summary>
    public void CancelWaiting()
    {
        // Swapped before cancelling, so sends queued from here on get the new token.
        var old = _cancel; _cancel = new CancellationTokenSource();
        try { old.Cancel(); old.Dispose(); } catch { }
    }

    /// <summary>Sends one message now. A failure is logged, reported through
    /// <see cref="Problem"/> and returned in words; it is never thrown.</summary>
    public string SendNow(CueSend s, string cueName = "", bool ignoreSwitch = false)
    {
        var off = ignoreSwitch ? "" : s?.OutputSwitchedOff() ?? "";
        // A switched-off output returns its text without a log entry or a Problem event.
        if (off.Length > 0) return off;
        var why = SendCore(s);
        if (why.Length > 0)
        {
            var detail = (string.IsNullOrEmpty(cueName) ? "" : "Cue \"" + cueName + "\": ") + why;
            Log.Warn("Show control out: " + detail);
            Problem?.Invoke(detail);
        }
        return why;
    }

    string SendCore(CueSend s)
    {
        if (s is null) return "nothing to send";
        try
        {
            if (s.IsMidi)
            {
                if (!MidiText.TryParse(s.Message, out var bytes, out var why))
                    return "MIDI \"" + s.Message + "\": " + why;
                // An empty target uses the default MIDI output given to Configure.
                var midiOut = string.IsNullOrWhiteSpace(s.Target) ? _defaultMidi : s.Target;
                if (string.IsNullOrWhiteSpace(midiOut)) return "choose a MIDI output (Settings → MIDI)";
                if (MidiSend is null) return "MIDI output isn't available here";
                MidiSend(midiOut, bytes);
                Sent?.Invoke($"MIDI → {midiOut}  {s.Message}  ({MidiText.ToHex(bytes)})");
            }
            else
            {
                if (!OscText.TryParse(s.Message, out var address, out var argTags, out var why))
                    return "OSC \"" + s.Message + "\": " + why;
                if (!_destinations.TryGetValue((s.Target ?? "").Trim(), out var end))
                    return string.IsNullOrWhiteSpace(s.Target)
                        ? "choose where the OSC message goes"
                        : "no OSC destination called \"" + s.Target + "\" (Settings → OSC)";
                var datagram = OscWriter.Encode(address, argTags.ToArray());
                _osc.Send(datagram, datagram.Length, end);
                Sent?.Invoke("OSC → " + s.Target + "  " + s.Message);
            }
            return "";
        }
        catch (Exception ex) { return (s.IsMidi ? "MIDI: " : "OSC: ") + ex.Message; }
    }

    public void Dispose()
    {
        // Queued sends are cancelled before the socket is closed.
        CancelWaiting();
        try { _osc.Dispose(); } catch { }
    }
}
