using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;

namespace VellaVia
{
    /// <summary>
    /// Listens for Art-Net lighting data and reports the levels per channel.
    ///
    /// Art-Net is DMX (the lighting cable standard) carried over a network: one Universe, identified by
    /// three numbers — Net, SubNet, Universe — and 512 channels in it, each 0–255. Lighting software with
    /// Art-Net output sends a packet per universe per lighting refresh whether or not anything has
    /// changed, so most packets carry no news — only the channels that actually changed level are
    /// passed on.
    ///
    /// The receive loop runs asynchronously on the ThreadPool and never touches the UI. Each new frame
    /// is handed to the owner's dispatcher, which applies it and raises <see cref="ChannelChanged"/>
    /// on the UI thread.
    /// </summary>
    public class ArtNetReceiver : IDisposable
    {
        /// <summary>
        /// Art-Net's UDP port; listening, poll replies and polls all use it.
        /// </summary>
        public const int ArtNetPort = 6454;
        public const int ChannelCount = 512;

        /// <summary>
        /// OpCodes as read from bytes 8–9, low byte first.
        /// </summary>
        private const int OpPoll = 0x2000;
        private const int OpPollReply = 0x2100;
        private const int OpDmx = 0x5000;

        private readonly IUiDispatcher _owner;

        private UdpClient? _client;
        private int _net;
        private int _subNet;
        private int _universe;

        /// <summary>The last full frame received — the baseline to compare the next one against.</summary>
        private readonly byte[] _levels = new byte[ChannelCount];
        /// <summary>
        /// False until the first frame is applied, and again after every Start.
        /// </summary>
        private bool _haveBaseline;

        private readonly Stopwatch _fpsClock = Stopwatch.StartNew();
        private int _framesThisSecond;

        private readonly Stopwatch _sinceFrame = new();
        private IPAddress _bindIp = IPAddress.Any;

        /// <summary>
        /// The newest frame that arrived but hasn't been applied yet. The socket listener overwrites it;
        /// the whole frame is applied together. Guarded by <see cref="_sync"/>, and <see cref="_postQueued"/>
        /// makes sure there's never more than one pending Post at a time.
        /// </summary>
        private readonly object _sync = new();
        private byte[]? _pending;
        private string? _pendingFrom;
        private bool _postQueued;
        private long _packetCount;

        // ---- What the whole network carries, not just our own universe. For the monitor window.
        // Everything below is guarded by _monitorLock. ----

        private sealed class UniverseData
        {
            public long Packets;
            public readonly byte[] Levels = new byte[ChannelCount];
            public string Source = "";
        }
        private readonly object _monitorLock = new();
        private readonly Dictionary<int, UniverseData> _monitor = new();
        private readonly Dictionary<string, string> _nodeNames = new();
        /// <summary>
        /// -1 means no frame for another universe yet; read and written through Volatile.
        /// </summary>
        private int _otherUniverse = -1;

        /// <summary>Which interface the socket is actually bound to — for the diagnostics line. All of them when listening to "any".</summary>
        public string ListeningOn { get; set; } = "";
        /// <summary>Where the most recently applied frame came from — helps when checking a controller is reaching us at all.</summary>
        public string LastSource { get; set; } = "";

        /// <summary>Called on the UI thread once per changed channel of a received universe: channel, old level, new level.</summary>
        public event Action<int, int, int>? ChannelChanged;

        public ArtNetReceiver(IUiDispatcher owner)
        {
            _owner = owner;
        }

        public bool IsListening => _client != null;
        /// <summary>Updated once a second. Art-Net sends a frame for every universe on every refresh even when nothing has changed — this is what tells you it is genuinely arriving.</summary>
        public int FramesPerSecond { get; set; }
        /// <summary>Every Art-Net packet picked up, of any universe. Rising while FramesPerSecond stays 0 means the data is reaching the PC but to somewhere this listener isn't looking.</summary>
        public long PacketCount => Interlocked.Read(ref _packetCount);
        /// <summary>True once a full frame has been seen — before then "everything is 0" is genuinely ambiguous, because 0 is what you get from levels that are off and from levels that haven't arrived yet.</summary>
        public bool HasData => _haveBaseline;

        /// <summary>
        /// Seconds since a frame for the chosen universe last arrived, or <c>double.PositiveInfinity</c>
        /// if none has yet this session. Art-Net re-sends every universe on every refresh whether
        /// anything changed or not, so silence here means the controller has stopped sending.
        /// </summary>
        public double SecondsSinceFrame =>
            _sinceFrame.IsRunning ? _sinceFrame.Elapsed.TotalSeconds : double.PositiveInfinity;

        /// <summary>
        /// The Port-Address of a frame that wasn't for the chosen universe — what the controller really
        /// sends us when nothing's lining up — or <c>-1</c> if that hasn't happened yet.
        /// </summary>
        public int OtherUniverseSeen => Volatile.Read(ref _otherUniverse);

        /// <summary>Value 1–512.</summary>
        public int Level(int channel)
        {
            // Channels outside 1–512 read as 0, the same as a level that is off.
            if (channel < 1 || channel > ChannelCount) return 0;
            return _levels[channel - 1];
        }

        /// <summary>The one number that names a universe: 7 bits of Net, 4 of SubNet and 4 of Universe.</summary>
        public static int PortAddress(int net, int subNet, int universe) =>
            ((net & 0x7F) << 8) | ((subNet & 0x0F) << 4) | (universe & 0x0F);

        /// <summary>"0:0:0" style name of a Port-Address: Net, SubNet, Universe.</summary>
        public static string DescribePortAddress(int address) =>
            $"{(address >> 8) & 0x7F}:{(address >> 4) & 0x0F}:{address & 0x0F}";

        /// <summary>
        /// Starts listening. <paramref name="bindAddress"/> is a local interface IP, or empty/null to
        /// listen on all of them. Returns an error message, or null on success.
        /// </summary>
        public string? Start(string? bindAddress, int net, int subNet, int universe)
        {
            // Stopping first makes the old ReceiveLoop quit, because _client no longer matches its
            // socket.
            Stop();

            IPAddress ip = IPAddress.Any;
            // After a bad address the method returns with nothing listening, since Stop has
            // already run.
            if (!string.IsNullOrWhiteSpace(bindAddress) && !IPAddress.TryParse(bindAddress, out ip))
                return $"Art-Net: \"{bindAddress}\" isn't a valid IP address.";
            _bindIp = ip;

            // Clamped to the field widths: Net 0–127, SubNet and Universe 0–15, so universe 20
            // becomes 15.
            _net = Math.Max(0, Math.Min(0x7F, net));
            _subNet = Math.Max(0, Math.Min(0x0F, subNet));
            _universe = Math.Max(0, Math.Min(0x0F, universe));

            // Everything from the previous session is cleared, so the first frame afterwards
            // becomes the baseline and fires no changes.
            Array.Clear(_levels, 0, _levels.Length);
            _haveBaseline = false;
            _sinceFrame.Reset();
            FramesPerSecond = 0;
            LastSource = "";
            Interlocked.Exchange(ref _packetCount, 0);
            lock (_monitorLock) _monitor.Clear();
            Volatile.Write(ref _otherUniverse, -1);

            UdpClient? client = null;
            try
            {
                client = new UdpClient(AddressFamily.InterNetwork);
                // Let other Art-Net software on this PC share the port.
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                client.EnableBroadcast = true;
                client.Client.Bind(new IPEndPoint(ip, ArtNetPort));
            }
            catch (SocketException e)
            {
                // Closes the half-built socket so a failed start doesn't keep the port.
                client?.Close();
                if (!ip.Equals(IPAddress.Any))
                    return $"Art-Net: couldn't listen on {ip} ({e.Message}). Is that network card connected?";
                return $"Art-Net: couldn't listen on port {ArtNetPort} ({e.Message}).";
            }

            // Set before the loop starts, because the loop's while condition checks it.
            _client = client;
            ListeningOn = (ip.Equals(IPAddress.Any) ? "all network cards" : ip.ToString())
                          + ", universe " + DescribePortAddress(PortAddress(_net, _subNet, _universe));
            // Not awaited: it runs until Stop or the next Start, and catches its own errors.
            ReceiveLoop(client);
            return null;
        }

        public void Stop()
        {
            var c = _client;
            _client = null;      // tells ReceiveLoop to stop on its next wake-up
            ListeningOn = "";
            c?.Close();          // also makes any in-flight ReceiveAsync complete immediately
        }

        // ------------------------------------------------------------------
        // Receiving (ThreadPool)
        // ------------------------------------------------------------------

        private async Task ReceiveLoop(UdpClient client)
        {
            // Each loop only serves its own socket; once _client is replaced or null, it ends.
            while (ReferenceEquals(_client, client))
            {
                UdpReceiveResult result;
                try
                {
                    result = await client.ReceiveAsync().ConfigureAwait(false);
                }
                catch (ObjectDisposedException) { break; }
                catch (SocketException)
                {
                    // A port unreachable for something we'd already sent, or an interface going away.
                    // Only stop if we've actually been told to — otherwise listening silently dies.
                    if (!ReferenceEquals(_client, client)) break;
                    continue;
                }

                try { HandlePacket(result.Buffer, result.RemoteEndPoint); }
                catch { /* one malformed packet must not take the listener down */ }
            }
        }

        private void HandlePacket(byte[] data, IPEndPoint from)
        {
            // 10 bytes is the smallest packet with the 8-byte header and the OpCode.
            if (data.Length < 10) return;
            for (int i = 0; i < Header.Length; i++)
                if (data[i] != Header[i]) return;
            // Counted before any OpCode or universe filtering, so polls, replies and other
            // universes all add to it.
            Interlocked.Increment(ref _packetCount);

            // Bytes 00 50 give 0x5000, an ArtDMX.
            int opCode = data[8] | (data[9] << 8);       // low byte first

            switch (opCode)
            {
                case OpPoll:
                    // Someone is looking for us: tell them who we are and which universe we listen to.
                    SendPollReply(from);
                    return;

                case OpPollReply:
                    // Another node on the network talking about itself — never about us.
                    if (data.Length < 44) return;

                    string ip = $"{data[10]}.{data[11]}.{data[12]}.{data[13]}";
                    // The node sets this itself — it's an arbitrary string, usually null-padded.
                    string shortName = ReadText(data, 26, 18);
                    // The long name is only read when the packet reaches its end at byte 108.
                    string longName = data.Length >= 108 ? ReadText(data, 44, 64) : "";
                    string name = longName.Length > 0 && longName != shortName
                                    ? shortName + "  (" + longName + ")" : shortName;
                    // Keyed by both the address the node reports and the address the packet actually
                    // came from — it's the same node either way.
                    lock (_monitorLock)
                    {
                        _nodeNames[ip] = name;
                        if (from.Address.ToString() != ip)
                            _nodeNames[from.Address.ToString()] = name;
                    }
                    return;

                case OpDmx:
                    if (data.Length < 18) return;

                    // 15-bit Port-Address: SubUni is the low byte, Net the top 7 bits.
                    int dmxAddress = ((data[15] & 0x7F) << 8) | data[14];
                    // Length is high byte first, unlike the OpCode. It is capped at 512 and at the
                    // bytes actually present: a header claiming 512 in a 118-byte packet gives
                    // 100.
                    int length = (data[16] << 8) | data[17];
                    length = Math.Min(length, Math.Min(ChannelCount, data.Length - 18));
                    // An empty or cut-off frame is dropped before it reaches the monitor or the
                    // levels.
                    if (length <= 0) return;

                    // Every universe, for the monitor window.
                    RecordForMonitor(dmxAddress, data, length, from);

                    // Checked after recording, so the monitor also shows our own universe.
                    if (dmxAddress != PortAddress(_net, _subNet, _universe))
                    {
                        Volatile.Write(ref _otherUniverse, dmxAddress);
                        return;
                    }

                    // A new array for every frame, so _pending is never written again after it has
                    // been handed over.
                    var levels = new byte[length];
                    Buffer.BlockCopy(data, 18, levels, 0, length);
                    // The whole frame, not just the channels that changed: the UI thread compares it
                    // against the last one it applied.
                    bool post;
                    lock (_sync)
                    {
                        _pending = levels;
                        _pendingFrom = from.Address.ToString();
                        // Only the first frame since the last apply posts. Later ones just replace
                        // _pending, so a slow UI thread skips frames instead of queueing them.
                        post = !_postQueued;
                        _postQueued = true;
                    }
                    if (post) PostToOwner(ApplyPending);
                    return;
            }
        }

        private void RecordForMonitor(int port, byte[] data, int length, IPEndPoint from)
        {
            lock (_monitorLock)
            {
                if (!_monitor.TryGetValue(port, out var u))
                    _monitor[port] = u = new UniverseData();
                // A short frame overwrites only its first channels; the rest keep their earlier
                // levels.
                Buffer.BlockCopy(data, 18, u.Levels, 0, length);
                u.Packets++;
                u.Source = from.Address.ToString();
            }
        }

        /// <summary>A frame's levels and counters by Port-Address, for the monitor window — or false if
        /// nothing has ever arrived for it this session. <paramref name="levels"/> is 512 bytes.</summary>
        public bool MonitorSnapshot(int port, byte[] levels, out long packets, out string? source)
        {
            lock (_monitorLock)
            {
                if (!_monitor.TryGetValue(port, out var u))
                {
                    // Cleared so the caller's buffer never shows levels from a different universe.
                    Array.Clear(levels, 0, levels.Length);
                    packets = 0;
                    source = "";
                    return false;
                }
                // Copies no more than the caller's buffer holds.
                Buffer.BlockCopy(u.Levels, 0, levels, 0, Math.Min(levels.Length, u.Levels.Length));
                packets = u.Packets;
                source = u.Source;
                return true;
            }
        }

        /// <summary>What a node has called itself, from its PollReply — or "" if nothing has answered from that address/IP.</summary>
        public string NodeName(string? ip)
        {
            if (string.IsNullOrEmpty(ip)) return "";
            lock (_monitorLock)
                return _nodeNames.TryGetValue(ip, out var name) ? name : "";
        }

        /// <summary>
        /// Sends an ArtPoll on every local interface's subnet broadcast — asking everything that
        /// speaks Art-Net to say who it is and which universes it can see. Having more than one
        /// network card is routine (infrastructure LAN plus an audio one, say), and a PC only
        /// gets packets addressed to its own address or to the subnet broadcast of a card
        /// that's actually on — "broadcast" only ever means one card's.
        /// </summary>
        public void SendPoll()
        {
            var c = _client;
            if (c == null) return;

            var packet = new byte[14];               // Art-Net ArtPoll is 14 bytes
            Header.CopyTo(packet, 0);
            packet[8] = 0x00; packet[9] = 0x20;      // OpCode, low byte first: ArtPoll
            packet[10] = 0x00; packet[11] = 14;      // Protocol version (Hi, Lo)
            packet[12] = 0x00; packet[13] = 0x00;    // Flags and DiagPriority: none

            foreach (var a in NetworkAdapterInfo.GetAll())
            {
                // Listening to "any" → broadcast wherever we are; bound to one card → only that card's subnet.
                if (!_bindIp.Equals(IPAddress.Any) && a.Address != _bindIp.ToString()) continue;
                // Entries with an empty mask fail to parse here and are skipped.
                if (!IPAddress.TryParse(a.Address, out var localIp)
                    || !IPAddress.TryParse(a.Mask, out var mask))
                    continue;

                var ipBytes = localIp.GetAddressBytes();
                var maskBytes = mask.GetAddressBytes();
                var broadcastBytes = new byte[4];
                for (int i = 0; i < 4; i++)
                    broadcastBytes[i] = (byte)(ipBytes[i] | (maskBytes[i] ^ 0xFF));

                try { c.Send(packet, packet.Length, new IPEndPoint(new IPAddress(broadcastBytes), ArtNetPort)); }
                catch (SocketException) { /* an interface that can't broadcast — skip it */ }
                catch (ObjectDisposedException) { return; }
            }
        }

        private static string ReadText(byte[] data, int offset, int size)
        {
            int len = 0;
            while (len < size && offset + len < data.Length && data[offset + len] != 0) len++;
            return System.Text.Encoding.ASCII.GetString(data, offset, len).Trim();
        }

        // ------------------------------------------------------------------
        // Delivering to the main thread
        // ------------------------------------------------------------------

        private void PostToOwner(Action work)
        {
            if (!_owner.IsAvailable) { lock (_sync) _postQueued = false; return; }
            try { _owner.Post(work); }
            catch (InvalidOperationException) { lock (_sync) _postQueued = false; /* UI thread already gone — nothing to update */ }
            catch { lock (_sync) _postQueued = false; throw; }
        }

        private void ApplyPending()
        {
            byte[]? levels;
            string? from;
            lock (_sync)
            {
                levels = _pending;
                from = _pendingFrom;
                // _postQueued is cleared before the frame is applied, so a frame that arrives
                // during the apply queues a new post.
                _pending = null;
                _postQueued = false;
            }
            // A post that arrives after Stop changes nothing.
            if (levels == null || _client == null) return;

            LastSource = from;
            _sinceFrame.Restart();
            _framesThisSecond++;
            // The rate is worked out once at least a second has passed: 44 frames in 1100 ms gives
            // 40.
            if (_fpsClock.ElapsedMilliseconds >= 1000)
            {
                FramesPerSecond = (int)Math.Round(_framesThisSecond * 1000.0 / _fpsClock.ElapsedMilliseconds);
                _framesThisSecond = 0;
                _fpsClock.Restart();
            }

            // Changes are collected first and the events raised afterwards, so a handler that
            // reads Level() sees the whole new frame.
            var changes = new List<int[]>();
            for (int i = 0; i < levels.Length; i++)
            {
                byte v = levels[i];
                byte prev = _levels[i];
                if (v == prev) continue;
                _levels[i] = v;
                // The first full frame is just the baseline — treating it as "everything changed"
                // would fire every trigger channel for no reason at all.
                if (_haveBaseline) changes.Add(new[] { i + 1, prev, v });
            }
            // Set even when the frame held nothing new; the first applied frame is the baseline
            // whatever it contains.
            _haveBaseline = true;
            foreach (var c in changes)
                ChannelChanged?.Invoke(c[0], c[1], c[2]);
        }

        private void SendPollReply(IPEndPoint controller)
        {
            var c = _client;
            if (c == null) return;

            // The reply must name an interface the controller can actually reach — never a guessed "any".
            IPAddress? local = _bindIp.Equals(IPAddress.Any)
                ? LocalAddressFacing(controller.Address)
                : _bindIp;
            // With no IPv4 address at all, no reply is sent.
            if (local == null) return;

            // 239 bytes; every field not written below stays zero.
            var reply = new byte[239];
            Header.CopyTo(reply, 0);
            reply[8] = 0x00; reply[9] = 0x21;                // OpPollReply, low byte first
            local.GetAddressBytes().CopyTo(reply, 10);       // our own IP
            // 0x1936 = 6454.
            reply[14] = 0x36; reply[15] = 0x19;              // Art-Net's own port (6454), low byte first
            reply[16] = 0x00; reply[17] = 0x01;              // Firmware version 1
            // NetSwitch and SubSwitch: the top bits of the Port-Address we listen to.
            reply[18] = (byte)_net;
            reply[19] = (byte)_subNet;
            reply[20] = 0x00;                                // OEM code, high byte
            reply[21] = 0xFF;                                // OEM code, low byte
            reply[23] = 0xD0;                                // Status1: indicators normal, Port-Address set over the network

            // Short name, long name and node report: ASCII, zero-padded.
            WriteText(reply, 26, 18, "VellaVia");
            WriteText(reply, 44, 64, "VellaVia show audio on " + Environment.MachineName);
            // The counter shows only the last four digits of PacketCount: 123456 appears as 3456.
            WriteText(reply, 108, 64, $"#0001 [{PacketCount % 10000:0000}] Listening to universe {DescribePortAddress(PortAddress(_net, _subNet, _universe))}");

            // One port, able to output DMX from Art-Net.
            reply[173] = 0x01; reply[174] = 0x80;
            reply[182] = 0x80;                               // GoodOutput: data is being received
            // Only the Universe nibble goes here; Net and SubNet are in bytes 18 and 19.
            reply[190] = (byte)_universe;                    // SwOut: Port 1's universe, the low nibble of its Port-Address
            reply[200] = 0x00;                               // Style: a plain node

            // MAC address of the card we're answering as, so the controller can refer to this node
            // the same way other Art-Net hardware identifies itself.
            var mac = MacFor(local);
            // Only a 6-byte MAC is copied; otherwise the field stays zero.
            if (mac != null && mac.Length == 6) mac.CopyTo(reply, 201);
            local.GetAddressBytes().CopyTo(reply, 207);      // BindIP
            reply[211] = 0x01; reply[212] = 0x08;            // BindIndex 1; Status2: 15-bit Port-Address supported

            try { c.Send(reply, reply.Length, new IPEndPoint(controller.Address, ArtNetPort)); }
            catch (SocketException) { /* can't reach that controller right now — try again on the next poll */ }
            catch (ObjectDisposedException) { }
        }

        private static void WriteText(byte[] buffer, int offset, int size, string text)
        {
            var b = System.Text.Encoding.ASCII.GetBytes(text);
            // At most size − 1 bytes are copied, so a zero terminator always remains: an 18-byte
            // field holds 17 characters.
            Array.Copy(b, 0, buffer, offset, Math.Min(b.Length, size - 1));
        }

        /// <summary>
        /// Which of our own addresses shares a subnet with <paramref name="remote"/> — falling back to
        /// the first address we have when none does.
        /// </summary>
        private static IPAddress? LocalAddressFacing(IPAddress remote)
        {
            IPAddress? fallback = null;
            var remoteBytes = remote.GetAddressBytes();
            foreach (var a in NetworkAdapterInfo.GetAll())
            {
                if (!IPAddress.TryParse(a.Address, out var ip)) continue;
                // The fallback is the first address that parses, even one with no mask.
                fallback ??= ip;
                if (!IPAddress.TryParse(a.Mask, out var mask)) continue;

                var local = ip.GetAddressBytes();
                var maskBytes = mask.GetAddressBytes();
                bool same = true;
                for (int i = 0; i < 4; i++)
                    if ((local[i] & maskBytes[i]) != (remoteBytes[i] & maskBytes[i])) { same = false; break; }
                if (same) return ip;
            }
            return fallback;
        }

        private static byte[]? MacFor(IPAddress ip)
        {
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                    foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                        if (unicast.Address.Equals(ip))
                            return nic.GetPhysicalAddress().GetAddressBytes();
            }
            catch { /* no MAC available — the reply goes out without one rather than not at all */ }
            return null;
        }

        private static readonly byte[] Header = Encoding.ASCII.GetBytes("Art-Net\0");

        public void Dispose() => Stop();
    }
}
