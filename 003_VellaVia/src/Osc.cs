using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace VellaVia;

// Minimal OSC (OpenSoundControl, http://opensoundcontrol.stanford.edu/spec-1_0.html) — the control
// protocol of QLab, Isadora, MadMapper, TouchOSC and most lighting/media software, so the app can
// be driven from a show machine over the network without anything having to change on those sides.
// OSC rides on UDP: an address like /cue/q4/go, typed arguments (int32, float32, string, blob), and
// bundles that group messages under one timetag. This is the useful subset, no more.

/// <summary>One received OSC message.</summary>
public class OscMessage
{
    public string Address { get; set; } = "";
    public List<object> Args { get; set; } = new();

    /// <summary>Who sent it (set by the listener).</summary>
    public string From { get; set; } = "";

    /// <summary>The address split into its non-empty parts, lower case, e.g. "/Cue/q4/go" → [cue,q4,go].</summary>
    public string[] Parts() => Address.ToLowerInvariant().Split('/', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>First argument as text, or "" — the usual way a remote sends a cue number or value.</summary>
    public string FirstString()
    {
        if (Args.Count == 0 || Args[0] == null) return "";
        return Convert.ToString(Args[0], CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>First argument as a number when it is one (OSC senders may send ints or floats).</summary>
    public bool TryGetNumber(out double value, out bool isFloat)
    {
        value = 0; isFloat = false;
        if (Args.Count == 0) return false;
        switch (Args[0])
        {
            case int i: value = i; return true;
            case long l: value = l; return true;
            case float f: value = f; isFloat = true; return true;
            case double d: value = d; isFloat = true; return true;
            // T and F carry no bytes and arrive as bools, so they read as 1 and 0.
            case bool b: value = b ? 1 : 0; return true;
            case string s:
                // A numeric string is marked as float only when it contains '.', so "3" and "1e3"
                // both count as non-float.
                isFloat = s.Contains('.');
                return double.TryParse(s.Trim().ToLowerInvariant().Replace("db", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            default: return false;
        }
    }

    public override string ToString()
    {
        if (Args.Count == 0) return Address;
        return Address + "  " + string.Join("  ", Args.ConvertAll(FormatArg));
    }

    private static string FormatArg(object? a) => a switch
    {
        null => "nil",
        string s => "\"" + s + "\"",
        float f => f.ToString("0.###", CultureInfo.InvariantCulture),
        double d => d.ToString("0.###", CultureInfo.InvariantCulture),
        byte[] b => $"<{b.Length} bytes>",
        _ => a.ToString() ?? "",
    };

    /// <summary>Normalise an OSC path part for matching: lower case, letters and digits only
    /// ("q4", "4", "Q.4" all collapse usefully when compared through this).</summary>
    public static string Slug(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return new string(text.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>An OSC address in canonical form: trimmed, lower case, one leading slash and no
    /// trailing slash ("" for a blank address).</summary>
    public static string Normalize(string? address)
    {
        if (string.IsNullOrWhiteSpace(address)) return "";
        // For example, " /Cue/Q4/ " becomes "/cue/q4".
        return "/" + address.Trim().Trim('/').ToLowerInvariant();
    }
}

/// <summary>
/// Decodes OSC packets: single messages ("/path" + typed args) and bundles (groups of messages,
/// possibly nested bundles). An unknown type tag ends argument parsing for that message rather
/// than failing the whole packet.
/// </summary>
public static class OscParser
{
    /// <summary>Parse a packet, returning every message it contains (in order). Never throws — a
    /// malformed packet simply yields the messages that decoded cleanly.</summary>
    public static List<OscMessage> Parse(byte[] data, int length)
    {
        var list = new List<OscMessage>();
        // A truncated packet makes a read run off the array. Messages already added to the list
        // are kept.
        try { ParseElement(data, 0, length, list); } catch { /* malformed: keep what decoded */ }
        return list;
    }

    private static void ParseElement(byte[] data, int start, int length, List<OscMessage> list)
    {
        if (length <= 0) return;
        // bundle: "#bundle\0" + 8-byte timetag, then repeated [int32 size][element]
        if (length >= 16 && data[start] == (byte)'#' && Encoding.ASCII.GetString(data, start, 7) == "#bundle")
        {
            // The 8 bytes of "#bundle\0" plus the 8-byte timetag make 16. The timetag is ignored,
            // so bundled messages are delivered at once.
            int pos = start + 16; // skip header + timetag
            int end = start + length;
            while (pos + 4 <= end)
            {
                int size = ReadInt32(data, pos);
                pos += 4;
                // A size that isn't positive or that overruns the bundle stops the bundle, but
                // elements already read are kept. Nested bundles recurse through ParseElement.
                if (size <= 0 || pos + size > end) break;
                ParseElement(data, pos, size, list);
                pos += size;
            }
            return;
        }
        var msg = ParseMessage(data, start, start + length);
        if (msg != null) list.Add(msg);
    }

    private static OscMessage? ParseMessage(byte[] data, int start, int end)
    {
        int pos = start;
        string address = ReadString(data, ref pos, end);
        if (string.IsNullOrEmpty(address) || address[0] != '/') return null;
        var msg = new OscMessage { Address = address };
        // The type tag string is optional for some senders, so a message without one is kept with
        // no arguments.
        if (pos >= end || data[pos] != (byte)',') return msg; // no type tags: an argument-less message
        string tags = ReadString(data, ref pos, end);
        // Starting at 1 skips the leading ','.
        for (int i = 1; i < tags.Length; i++)
        {
            switch (tags[i])
            {
                case 'i': msg.Args.Add(ReadInt32(data, pos)); pos += 4; break;
                case 'f': msg.Args.Add(BitConverter.Int32BitsToSingle(ReadInt32(data, pos))); pos += 4; break;
                // Both 'h' (int64) and 't' (timetag) are stored as a raw long.
                case 'h': case 't': msg.Args.Add(ReadInt64(data, pos)); pos += 8; break;
                case 'd': msg.Args.Add(BitConverter.Int64BitsToDouble(ReadInt64(data, pos))); pos += 8; break;
                case 's': case 'S': msg.Args.Add(ReadString(data, ref pos, end)); break;
                case 'b':
                    int blen = ReadInt32(data, pos); pos += 4;
                    // A negative length passes this check and becomes an empty blob. A length of 5
                    // consumes 8 bytes after padding.
                    if (blen > end - pos) return null; // blob runs past the end of the element: malformed
                    var blob = new byte[Math.Max(0, blen)];
                    Array.Copy(data, pos, blob, 0, Math.Max(0, blen));
                    msg.Args.Add(blob);
                    pos += Align4(Math.Max(0, blen));
                    break;
                case 'T': msg.Args.Add(true); break;
                case 'F': msg.Args.Add(false); break;
                case 'N': case 'I': msg.Args.Add(null!); break;
                default: return msg; // unknown tag: stop argument parsing, keep what we have
            }
        }
        return msg;
    }

    private static string ReadString(byte[] data, ref int pos, int end)
    {
        int e = pos;
        while (e < end && data[e] != 0) e++;
        // Encoding.ASCII turns any byte above 0x7F into '?'.
        string s = Encoding.ASCII.GetString(data, pos, e - pos);
        // This skips the terminator and the padding. "q4" plus its null is 3 bytes, which rounds
        // up to 4; "/cue" plus its null is 5 bytes, which rounds up to 8.
        pos = pos + Align4(e - pos + 1);
        return s;
    }

    /// <summary>
    /// OSC numbers are big-endian.
    /// </summary>
    private static int ReadInt32(byte[] data, int pos) =>
        (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];

    private static long ReadInt64(byte[] data, int pos)
    {
        uint hi = (uint)ReadInt32(data, pos);
        // Without the mask, a low word such as 0xFFFFFFFF would read as -1 and sign-extend over
        // the high 32 bits.
        long lo = ReadInt32(data, pos + 4) & 0xFFFFFFFFL;
        return ((long)hi << 32) | lo;
    }

    /// <summary>
    /// Rounds up to a multiple of 4: 5 becomes 8, and 8 stays 8.
    /// </summary>
    private static int Align4(int n) => (n + 3) & ~3;
}

/// <summary>
/// Listens for OSC packets over UDP. Packets arrive on a network thread; they are marshalled to
/// the UI thread through an IUiDispatcher whose context comes from the app's platform startup —
/// this class knows nothing about any UI toolkit — so handlers can touch the window and playback
/// directly.
/// </summary>
public class OscServer : IDisposable
{
    private readonly IUiDispatcher _owner;
    private UdpClient? _client;
    public string ListeningOn { get; set; } = "";
    /// <summary>True when the listener is open.</summary>
    public bool IsListening => _client != null;

    /// <summary>This machine's own address — every listener also takes its own traffic on the loopback adapter.</summary>
    public const string Loopback = "127.0.0.1";

    public event Action<OscMessage>? MessageReceived;

    public OscServer(IUiDispatcher owner) => _owner = owner;

    /// <param name="bindAddress">Which network adapter's address to listen on (must be one of this
    /// machine's own); blank listens on all of them.</param>
    /// <returns>null on success, or a message to show the user.</returns>
    public string? Start(int port, string? bindAddress)
    {
        // A restart closes the old socket first. Its receive loop then sees that _client has
        // changed and exits.
        Stop();
        IPAddress bind = IPAddress.Any;
        if (!string.IsNullOrWhiteSpace(bindAddress) && !IPAddress.TryParse(bindAddress, out bind!))
        {
            return "OSC: \"" + bindAddress + "\" isn't a valid IP address.";
        }
        try
        {
            var client = new UdpClient(new IPEndPoint(bind, port));
            _client = client;
            ListeningOn = $"{(bind.Equals(IPAddress.Any) ? "all adapters" : bind.ToString())}, port {port}";
            // This is not awaited. The loop runs until _client no longer refers to this client.
            _ = ReceiveLoop(client);
            return null;
        }
        catch (SocketException ex)
        {
            return $"OSC: couldn't listen on port {port} ({ex.Message}). Is another program using it?";
        }
    }

    public void Stop()
    {
        var client = _client;
        _client = null;
        ListeningOn = "";
        // Closing makes a pending ReceiveAsync throw, which ends that loop.
        client?.Close();
    }

    private async Task ReceiveLoop(UdpClient client)
    {
        // The loop compares references so that a loop from before a restart stops even though a
        // new client is now set.
        while (ReferenceEquals(_client, client))
        {
            UdpReceiveResult result;
            try { result = await client.ReceiveAsync(); }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { if (!ReferenceEquals(_client, client)) break; continue; }
            var from = result.RemoteEndPoint.ToString();
            var messages = OscParser.Parse(result.Buffer, result.Buffer.Length);
            foreach (var m in messages)
            {
                m.From = from;
                var msg = m;
                // Once the dispatcher is unavailable the loop ends, and the rest of the packet is
                // dropped.
                if (!_owner.IsAvailable) return;
                try
                {
                    // MessageReceived is read when the posted action runs on the UI thread, not
                    // when it is posted.
                    _owner.Post(() => MessageReceived?.Invoke(msg));
                }
                // the window closed after the availability check above, so posting onto the
                // context is refused — the app is gone, so the loop has nothing left to do
                catch (System.InvalidOperationException) { return; }
            }
        }
    }

    /// <summary>The "connect to this address:port" lines for the sender's settings (one per network
    /// adapter when listening on all of them).</summary>
    public static List<string> ConnectTargets(int port, string? bindAddress)
    {
        // A given bind address is the only target. Otherwise there is one line per distinct local
        // address.
        var ips = !string.IsNullOrWhiteSpace(bindAddress)
            ? new List<string> { bindAddress! }
            : LocalAddresses();
        return ips.Select(ip => $"{ip} : {port}").ToList();
    }

    public static List<string> LocalAddresses() => NetworkAdapterInfo.GetAll()
        .Select(a => a.Address)
        .Distinct()
        .ToList();

    /// <summary>The choices for the listener's "listen on" selector: this machine's addresses, with
    /// loopback added when it isn't among them.</summary>
    public static List<string> BindChoices()
    {
        var list = LocalAddresses();
        if (!list.Contains(Loopback)) list.Add(Loopback);
        return list;
    }

    public void Dispose() => Stop();
}

/// <summary>Builds OSC packets (for test triggers, and for "send the current values out").</summary>
public static class OscWriter
{
    public static byte[] Encode(string address, IEnumerable<object?> args)
    {
        using var ms = new MemoryStream();
        WriteString(ms, address);
        // type tag string
        var tags = new StringBuilder(",");
        foreach (var a in args)
        {
            // long is tagged 'i' and clamped to int32 when written, so 5000000000 goes out as
            // 2147483647. double is tagged 'f' and narrowed to float32. null is tagged 's' and
            // written as "".
            if (a is int or long) tags.Append('i');
            else if (a is float or double) tags.Append('f');
            else if (a is bool) tags.Append((bool)a ? 'T' : 'F');
            else tags.Append('s');
        }
        // The tags and the values walk args separately and must line up, so args has to enumerate
        // the same way twice.
        WriteString(ms, tags.ToString());
        foreach (var a in args)
        {
            switch (a)
            {
                case int i: WriteInt32(ms, i); break;
                case long l: WriteInt32(ms, (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, l))); break;
                case float f: WriteInt32(ms, BitConverter.SingleToInt32Bits(f)); break;
                case double d: WriteInt32(ms, BitConverter.SingleToInt32Bits((float)d)); break;
                case bool: break; // T/F live in the tag string
                default: WriteString(ms, a?.ToString() ?? ""); break;
            }
        }
        return ms.ToArray();
    }

    private static void WriteString(MemoryStream ms, string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s ?? "");
        ms.Write(bytes, 0, bytes.Length);
        // The padding is always 1 to 4 bytes, so there is always a terminator: 3 bytes get 1 null
        // and 4 bytes get 4.
        int pad = 4 - (bytes.Length % 4); // OSC strings are null-terminated and padded to a 4-byte boundary
        for (int i = 0; i < pad; i++) ms.WriteByte(0);
    }

    private static void WriteInt32(MemoryStream ms, int v)
    {
        ms.WriteByte((byte)((v >> 24) & 0xFF));
        ms.WriteByte((byte)((v >> 16) & 0xFF));
        ms.WriteByte((byte)((v >> 8) & 0xFF));
        ms.WriteByte((byte)(v & 0xFF));
    }
}

/// <summary>Sends OSC packets to a fixed destination (for "current state" messages going out).</summary>
public class OscSender : IDisposable
{
    private UdpClient? _client;
    private List<IPEndPoint> _endpoints = new();
    private readonly Dictionary<string, string> _values = new();

    /// <summary>The latest value sent per address (e.g. /q4/rem = "12s"), for the values window.</summary>
    public List<KeyValuePair<string, string>> SnapshotValues() => _values.ToList();
    public string LastSent { get; set; } = "";
    public long SentCount { get; set; }
    public bool IsActive => _client != null;
    /// <summary>The resolved destination(s), shown in the UI ("X : port" for each address).</summary>
    public string Destination { get; set; } = "";

    /// <returns>null on success, else an error/warning for the UI. Accepts several addresses,
    /// comma-separated, each optionally with its own ":port" (falling back to the default port) —
    /// a host that can't be found is skipped (listed in the warning) but never breaks the others.</returns>
    public string? Configure(string host, int port)
    {
        // This runs first, so a failed configuration leaves the sender inactive and its values
        // cleared.
        Close();
        if (string.IsNullOrWhiteSpace(host)) return "OSC output: enter the IP address to send to.";
        var endpoints = new List<IPEndPoint>();
        var failed = new List<string>();
        foreach (var raw in host.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var addr = raw.Trim();
            if (addr.Length == 0) continue;
            int usePort = port;
            int colon = addr.LastIndexOf(':');
            // a bare IPv6 address would have several ':' — only a single trailing one means a port
            if (colon > 0 && addr.IndexOf(':') == colon && int.TryParse(addr.Substring(colon + 1), out int p) && p is >= 1 and <= 65535)
            {
                usePort = p;
                addr = addr.Substring(0, colon).Trim();
            }
            if (!IPAddress.TryParse(addr, out IPAddress? ip))
            {
                try
                {
                    // Only IPv4 answers are taken, because the sending socket is IPv4-only.
                    ip = Dns.GetHostAddresses(addr).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                }
                catch { ip = null; }
            }
            // An IPv6 literal parses but is rejected here for the same reason.
            if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork) { failed.Add(addr); continue; }
            endpoints.Add(new IPEndPoint(ip, usePort));
        }
        if (endpoints.Count == 0) return "OSC output: can't find \"" + host.Trim() + "\" on the network.";
        try
        {
            _client = new UdpClient(AddressFamily.InterNetwork);
            _endpoints = endpoints;
            Destination = string.Join(",  ", endpoints.Select(ep => $"{ep.Address} : {ep.Port}"));
            if (failed.Count == 0) return null;
            var names = string.Join(", ", failed.Select(m => "\"" + m + "\""));
            return "OSC output: can't find " + names + " on the network (sending to the others).";
        }
        catch (SocketException ex) { Close(); return "OSC output: " + ex.Message; }
    }

    public void Send(string address, params object[] args)
    {
        // Taking a local copy means a Close during the send only gives ObjectDisposedException,
        // which is caught below.
        var client = _client;
        if (client == null) return;
        var packet = OscWriter.Encode(address, args);
        try
        {
            foreach (var ep in _endpoints)
            {
                try { client.Send(packet, packet.Length, ep); }
                catch (SocketException) { /* this destination is unreachable right now: keep sending to the others */ }
            }
            // A message counts once no matter how many destinations it went to, even if every send
            // failed.
            SentCount++;
            string shown = string.Join("  ", args.Select(a => a is string ? "\"" + a + "\"" : Convert.ToString(a, CultureInfo.InvariantCulture)!));
            LastSent = address + (args.Length > 0 ? "  " + shown : "");
            _values[address] = shown; // latest value per address, for the values window
        }
        catch (SocketException) { /* UDP: a momentarily-unreachable destination is not worth interrupting playback */ }
        catch (ObjectDisposedException) { }
    }

    public void Close()
    {
        var client = _client;
        _client = null;
        Destination = "";
        // After a close or reconfigure, the values window shows only what has been sent since.
        _values.Clear();
        client?.Close();
    }

    public void Dispose() => Close();
}
