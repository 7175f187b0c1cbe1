using System.Net;
using System.Net.Sockets;

namespace VellaVia
{
    /// <summary>
    /// Sends lighting levels out as Art-Net, so cues can set or fade lights while a show is playing.
    ///
    /// Art-Net is level-based, not event-based: an ArtDMX packet carries the current level of all 512
    /// channels of one Universe. A packet goes out every 25 ms while something is changing, otherwise
    /// once a second to keep receivers that need the refresh happy.
    /// </summary>
    public class ArtNetSender : IDisposable
    {
        private const int ArtNetPort = 6454;

        private readonly object _gate = new();
        private readonly double[] _levels = new double[512];                // DMX 0–255 per channel, as doubles so fades can step
        private readonly List<ChannelFade> _fades = new();

        private sealed class ChannelFade
        {
            public int Channel;                                              // 0-based
            public double FromLevel, ToLevel;
            public DateTime StartedAt;
            public double Seconds;
        }

        private UdpClient? _udp;
        private IPEndPoint? _target;
        private int _portAddress;
        private Timer? _timer;
        private DateTime _lastSent = DateTime.MinValue;
        private bool _changed;
        private byte _sequence = 1;

        /// <summary>
        /// (Re)applies the settings. Returns null on success, or a message explaining what went
        /// wrong. <paramref name="host"/> is a hostname or IPv4 address to send to; empty broadcasts
        /// instead.
        /// </summary>
        public string? Configure(bool enabled, string? host, int net, int subnet, int universe)
        {
            lock (_gate)
            {
                // The old socket and timer are always closed first; when disabled, output stays
                // off.
                CloseCore();
                if (!enabled) return null;

                IPAddress? ip = IPAddress.Broadcast;
                if (!string.IsNullOrWhiteSpace(host))
                {
                    if (!IPAddress.TryParse(host.Trim(), out ip))
                    {
                        // Only an IPv4 result is taken, because the socket is IPv4.
                        try { ip = System.Net.Dns.GetHostAddresses(host.Trim()).FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork); }
                        catch { ip = null; }
                    }
                    if (ip == null) return $"DMX output: can't find \"{host}\" on the network.";
                }

                try
                {
                    _udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
                    _target = new IPEndPoint(ip, ArtNetPort);
                    _portAddress = (Math.Max(0, Math.Min(0x7F, net)) << 8)
                                 | (Math.Max(0, Math.Min(0x0F, subnet)) << 4)
                                 | Math.Max(0, Math.Min(0x0F, universe));
                    // Makes sure the first tick sends straight away.
                    _changed = true;
                    _timer = new Timer(Tick, null, 0, 25);
                    return null;
                }
                catch (Exception ex) { CloseCore(); return "DMX output: " + ex.Message; }
            }
        }

        public bool IsActive => _udp != null;

        /// <summary>Applies every instant send of a cue event (start/end) to the channel levels.</summary>
        public void CueEvent(IEnumerable<CueDmx>? sends, bool onStop)
        {
            if (sends == null) return;
            foreach (var s in sends)
                if (s != null && s.Enabled && !s.IsKeyframe && s.OnStop == onStop)
                    Apply(s);
        }

        public void Apply(CueDmx d)
        {
            List<int>? channels;
            string? err;
            // If the channel list doesn't parse, nothing is applied.
            if (d == null || !CueDmx.TryParseChannels(d.Channels, out channels, out err)) return;
            // Clamped to DMX range: 300 becomes 255.
            var target = Math.Max(0, Math.Min(255, d.Level));
            lock (_gate)
            {
                foreach (var ch in channels!)
                {
                    int i = ch - 1;
                    _fades.RemoveAll(f => f.Channel == i);              // a new instruction for this channel cancels an older one still running
                    // A fade of 0.01 s or less sets the level at once.
                    if (d.FadeSec > 0.01)
                        _fades.Add(new ChannelFade { Channel = i, FromLevel = _levels[i], ToLevel = target, StartedAt = DateTime.UtcNow, Seconds = d.FadeSec });
                    else
                        _levels[i] = target;
                }
                _changed = true;
            }
        }

        /// <summary>Current outgoing level for a 1-based channel, including any fade in progress.</summary>
        public int Level(int channel)
        {
            if (channel < 1 || channel > 512) return 0;
            lock (_gate) return (int)Math.Round(_levels[channel - 1]);
        }

        private void Tick(object? state)
        {
            byte[] packet;
            UdpClient? udp;
            IPEndPoint? target;
            lock (_gate)
            {
                if (_udp == null) return;

                var now = DateTime.UtcNow;
                for (int i = _fades.Count - 1; i >= 0; i--)
                {
                    var f = _fades[i];
                    // t is the completed fraction, 0 to 1. For a 2 s fade from 0 to 200, 0.5 s in
                    // gives 50. Math.Max keeps a zero length from dividing by zero.
                    double t = Math.Min(1.0, (now - f.StartedAt).TotalSeconds / Math.Max(0.001, f.Seconds));
                    _levels[f.Channel] = f.FromLevel + (f.ToLevel - f.FromLevel) * t;
                    // Removed only after its final step has set the level to ToLevel exactly.
                    if (t >= 1.0) _fades.RemoveAt(i);
                    _changed = true;                              // keep sending while a fade is running
                }

                // With nothing changing, one packet a second is still sent.
                if (!_changed && (now - _lastSent).TotalSeconds < 1.0) return;
                _changed = false;
                _lastSent = now;
                packet = BuildPacket();
                udp = _udp;
                target = _target;
            }
            // Sent outside the lock, so a slow send never holds up Apply or Level.
            try { udp.Send(packet, packet.Length, target); }
            catch { /* network down; the next tick retries */ }
        }

        private byte[] BuildPacket()
        {
            var p = new byte[18 + 512];
            var header = System.Text.Encoding.ASCII.GetBytes("Art-Net");
            // Only seven characters are copied; byte 7 is already zero from the new array.
            Array.Copy(header, p, header.Length);                      // "Art-Net" + terminating 0
            p[8] = 0x00; p[9] = 0x50;                                  // OpDmx (0x5000), low byte first
            p[10] = 0; p[11] = 14;                                     // Protocol version = 14
            p[12] = _sequence;                                         // 0 = disabled; otherwise 1..255 wrapping
            // Wraps from 255 back to 1, never to 0.
            _sequence = _sequence == 255 ? (byte)1 : (byte)(_sequence + 1);
            p[13] = 0;                                                 // Physical (informational, unused)
            // The low byte holds SubNet and Universe together.
            p[14] = (byte)(_portAddress & 0xFF);                       // Universe, low byte first
            p[15] = (byte)((_portAddress >> 8) & 0x7F);                // Net (7 bits)
            p[16] = 0x02; p[17] = 0x00;                                // Length = 512
            for (int i = 0; i < 512; i++)
                p[18 + i] = (byte)Math.Max(0, Math.Min(255, Math.Round(_levels[i])));
            return p;
        }

        private void CloseCore()
        {
            // Once _udp is null, a Tick that was already waiting on the gate returns without
            // sending.
            var t = _timer; _timer = null;
            t?.Dispose();
            var u = _udp; _udp = null;
            try { u?.Dispose(); } catch { }
        }

        public void Dispose() { lock (_gate) CloseCore(); }
    }
}
