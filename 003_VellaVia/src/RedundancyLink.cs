using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;

namespace VellaVia
{
    /// <summary>
    /// Talks to the other VellaVia of a backup pair over UDP. The main sends its state and heartbeats. The backup sends
    /// status the main can show, and it can ask the main for the show file.
    ///
    /// Each packet is signed with HMAC-SHA256. The key comes from the pair's name and password, so a stray packet can't
    /// move the cue list.
    /// </summary>
    public sealed class RedundancyLink : IDisposable
    {
        /// <summary>
        /// Every packet is this 4-byte tag, then the signature, then the JSON. Anything not
        /// starting with the tag is dropped before any hashing.
        /// </summary>
        static readonly byte[] Tag = Encoding.ASCII.GetBytes("SCR1");
        /// <summary>
        /// Only the first 16 of the 32 HMAC-SHA256 bytes are sent and checked.
        /// </summary>
        const int SigLength = 16;
        /// <summary>
        /// This is the gzip payload per part. Base64 turns 16384 bytes into 21848 characters, which
        /// with the JSON around it stays under the UDP payload limit.
        /// </summary>
        const int ShowPartBytes = 16384;

        public RedundancyLink(IUiDispatcher ui) { _ui = ui; }

        readonly IUiDispatcher _ui;
        /// <summary>
        /// This id is fresh for each instance and goes in every packet. Packets carrying it are our
        /// own broadcasts coming back, and they are dropped.
        /// </summary>
        readonly string _sid = Guid.NewGuid().ToString("N")[..12];
        readonly Stopwatch _clock = Stopwatch.StartNew();

        UdpClient _udp;
        CancellationTokenSource _cts;
        byte[] _key = new byte[32];
        int _port;
        IPEndPoint _fixedPeer;          // set when Options names the other machine; otherwise found by broadcast
        /// <summary>
        /// One counter serves every packet type. It is bumped with Interlocked because the UI
        /// thread, the heartbeat thread and the show worker all send.
        /// </summary>
        long _seq;
        IPEndPoint _mainEndPoint;
        IPEndPoint _backupEndPoint;
        string _mainSid;
        readonly Dictionary<string, long> _lastSeq = new();   // UDP reorders; never act on an older packet than one we've seen
        readonly object _lock = new object();

        public RedundancyRole Role { get; private set; }
        public bool IsRunning => _udp != null;

        /// <summary>State arrived from the main (always on the UI thread).</summary>
        public event Action<RedundancyState> StateReceived;
        /// <summary>Status arrived from the backup (on the UI thread).</summary>
        public event Action<string> BackupStatusReceived;
        /// <summary>The main said goodbye (on the UI thread).</summary>
        public event Action MainClosed;
        /// <summary>The main sent a handover (on the UI thread).</summary>
        public event Action HandoverReceived;
        /// <summary>Another system announced a takeover: who it was and the reason it gave (on the UI thread).</summary>
        public event Action<string, string> TakeoverReceived;

        /// <summary>
        /// A signed state packet has come from someone other than the main this backup follows, while that main is still
        /// heard: a second main on the network. The argument names where from.
        /// </summary>
        public event Action<string> OtherMainHeard;

        /// <summary>The backup asked for the show file: the request id, which parts it still needs (null: all), and where to send
        /// the answer.</summary>
        public event Action<string, List<int>, IPEndPoint> ShowRequested;
        /// <summary>The main's show file has arrived whole (file name and the JSON), on the UI thread.</summary>
        public event Action<string, string> ShowReceived;
        /// <summary>Fetching the show file failed; the argument says why.</summary>
        public event Action<string> ShowRequestFailed;
        /// <summary>State heard from another main, and who it came from (main only, on the UI thread).</summary>
        public event Action<RedundancyState, string> OtherMainState;

        /// <summary>Clock for the heartbeat, in ms since this link started.</summary>
        public double NowMs => _clock.Elapsed.TotalMilliseconds;

        /// <summary>The main's last state arrived, by this machine's clock.</summary>
        public double LastStateAtMs { get; private set; } = -1;
        /// <summary>
        /// This is set together with LastStateAtMs, but a bye and Stop leave it as it is; only
        /// SwitchRole resets it.
        /// </summary>
        public double StateArrivedMs { get; private set; } = -1;
        /// <summary>When the backup's last status arrived, by this machine's clock (main only).</summary>
        public double LastBackupAtMs { get; private set; } = -1;
        /// <summary>The backup's latest status (main only).</summary>
        public string BackupStatus { get; private set; }
        public string BackupMachine { get; private set; }
        public string MainMachine { get; private set; }
        public string MainAddress => _mainEndPoint?.Address.ToString();
        /// <summary>Round trip to the other side in ms, NaN until one has been measured.</summary>
        public double RttMs { get; private set; } = double.NaN;
        /// <summary>When the main's last heartbeat arrived, by this machine's clock (backup only).</summary>
        public double LastAliveAtMs { get; private set; } = -1;
        /// <summary>How long the main's UI had been idle at its last heartbeat (backup only).</summary>
        public double MainUiAgeMs { get; private set; }

        /// <summary>
        /// The result is 64 uppercase hex characters, which is the form IsSavedSecret accepts.
        /// </summary>
        public static string SecretFor(string password) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("VellaVia backup secret\n" + password)));

        /// <summary>
        /// This accepts the 64-hex-digit form that SecretFor produces.
        /// </summary>
        public static bool IsSavedSecret(string value) => value != null && value.Length == 64 && value.All(Uri.IsHexDigit);

        /// <summary>
        /// The pair name is trimmed and lowercased, and null counts as empty, so both machines get
        /// the same key despite case or spacing. The password is used exactly as given.
        /// </summary>
        public static byte[] KeyFor(string pairName, string password) =>
            SHA256.HashData(Encoding.UTF8.GetBytes("VellaVia backup pair\n" + (pairName ?? "").Trim().ToLowerInvariant() + "\n" + password));

        public bool Start(RedundancyRole role, byte[] key, int port, string peer, out string problem)
        {
            // Stopping first releases the old socket and cancels the old loops, so the same port
            // can be bound again.
            Stop();
            problem = null;
            // Off is not a failure: it returns true with nothing open.
            if (role == RedundancyRole.Off) return true;

            Role = role;
            _key = key ?? new byte[32];
            _port = port;
            _fixedPeer = null;
            if (!string.IsNullOrWhiteSpace(peer))
            {
                if (!IPAddress.TryParse(peer.Trim(), out var addr))
                {
                    problem = $"Backup: \"{peer}\" isn't an IP address (leave it empty to find the other system automatically).";
                    Role = RedundancyRole.Off;
                    return false;
                }
                // The peer is addressed on our own port, so both machines must use the same port.
                _fixedPeer = new IPEndPoint(addr, port);
            }

            try
            {
                var udp = new UdpClient(AddressFamily.InterNetwork);
                // ReuseAddress only takes effect if it is set before Bind.
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udp.EnableBroadcast = true;
                // The 1 MiB buffer lets a burst of show parts queue up while the receive loop
                // handles earlier packets.
                udp.Client.ReceiveBufferSize = 1 << 20;
                // Replies always go to the sender's address at _port, so each side must listen on
                // the same port it sends to.
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
                _udp = udp;
            }
            catch (Exception ex)
            {
                problem = $"Backup: UDP port {port} couldn't be opened ({ex.Message}). Another program may be using it.";
                Role = RedundancyRole.Off;
                return false;
            }

            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // The loop keeps the socket it was started with. After Stop it ends on cancellation or
            // ObjectDisposedException and never reads a later socket.
            var udpRef = _udp;
            _ = Task.Run(() => ReceiveLoop(udpRef, token));
            // Without this, the first heartbeat's UiAge would count from the construction of the
            // link.
            _lastUiMs = NowMs;
            // A dedicated thread keeps the 100 ms heartbeat off the thread pool.
            new Thread(() => HeartbeatLoop(token)) { IsBackground = true, Name = "VellaVia backup heartbeat", Priority = ThreadPriority.AboveNormal }.Start();

            Log.Info($"Backup link started as {(role == RedundancyRole.Main ? "MAIN" : "BACKUP")} on UDP {port}" +
                     (_fixedPeer != null ? $", other system {_fixedPeer.Address}" : ", finding the other system by broadcast") + ".");
            return true;
        }

        /// <summary>Changes role without reopening the port: the system we knew becomes the peer of the new role.</summary>
        public void SwitchRole(RedundancyRole role)
        {
            // This does nothing when the link is stopped, when asked for Off, or when the role is
            // already the requested one.
            if (_udp == null || role == RedundancyRole.Off || role == Role) return;
            if (role == RedundancyRole.Main)
            {
                // The machine we followed as main is now the backup we address. If no main was
                // known, the old value stays.
                _backupEndPoint = _mainEndPoint ?? _backupEndPoint;
                LastBackupAtMs = -1;
                BackupStatus = null;
            }
            else
            {
                _mainEndPoint = _backupEndPoint ?? _mainEndPoint;
                _mainSid = null;
                LastStateAtMs = -1;
                StateArrivedMs = -1;
            }
            // Round trip and heartbeat readings belonged to the old direction.
            RttMs = double.NaN;
            LastAliveAtMs = -1;
            MainUiAgeMs = 0;
            Role = role;
            Log.Info("Backup link: this system is now the " + (role == RedundancyRole.Main ? "MAIN." : "BACKUP."));
        }

        public void Stop()
        {
            // Each step is guarded so that a failing cancel or dispose still lets the state below
            // be reset.
            try { _cts?.Cancel(); } catch { }
            try { _udp?.Dispose(); } catch { }
            _udp = null;
            _cts = null;
            Role = RedundancyRole.Off;
            LastStateAtMs = LastBackupAtMs = -1;
            BackupStatus = null;
            RttMs = double.NaN;
            LastAliveAtMs = -1;
            _mainEndPoint = null;
            _backupEndPoint = null;
            _mainSid = null;
            // Clearing the sequence numbers means packets after a restart are not compared against
            // numbers seen by the old session.
            lock (_lock) _lastSeq.Clear();
        }

        public void Dispose() => Stop();

        // ------------------------------------------------------------ main side

        /// <summary>From the UI thread: the main saying what it's doing; also marks the UI as alive for the heartbeat.</summary>
        public void SendState(RedundancyState state)
        {
            // This is updated even when the role is not Main, so the heartbeat's UiAge always
            // measures from the UI's last call.
            _lastUiMs = NowMs;
            if (Role != RedundancyRole.Main || _udp == null) return;
            var p = new RedundancyPacket
            {
                T = "state",
                Sid = _sid,
                Seq = Interlocked.Increment(ref _seq),
                St = state,
                Machine = Environment.MachineName,
            };
            // With no fixed or known backup, the target is null and the state goes to every
            // broadcast address.
            SendOrBroadcast(p, _fixedPeer ?? _backupEndPoint);
            // Now and then broadcast as well, even though the backup is known.
            if (_fixedPeer == null && _backupEndPoint != null && _seq % 20 == 0) SendOrBroadcast(p, null);
        }

        /// <summary>Tells the backup this main has stopped (main only); repeated for loss.</summary>
        public void SendBye()
        {
            if (Role != RedundancyRole.Main || _udp == null) return;
            var to = _fixedPeer ?? _backupEndPoint;
            // Each copy gets its own sequence number, so the receiver's per-type check lets a
            // later copy through when earlier ones were lost.
            for (int i = 0; i < 3; i++)
                SendOrBroadcast(new RedundancyPacket { T = "bye", Sid = _sid, Seq = Interlocked.Increment(ref _seq), Machine = Environment.MachineName }, to);
        }

        /// <summary>Hands the show over (main only); repeated for loss.</summary>
        public void SendHandover()
        {
            if (Role != RedundancyRole.Main || _udp == null) return;
            var to = _fixedPeer ?? _backupEndPoint;
            for (int i = 0; i < 3; i++)
                SendOrBroadcast(new RedundancyPacket { T = "handover", Sid = _sid, Seq = Interlocked.Increment(ref _seq), Machine = Environment.MachineName }, to);
        }

        void HeartbeatLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The role is read every round, so SwitchRole takes effect without restarting
                    // this thread.
                    if (Role == RedundancyRole.Main && _udp != null)
                    {
                        var to = _fixedPeer ?? _backupEndPoint;
                        SendOrBroadcast(new RedundancyPacket
                        {
                            T = "alive",
                            Sid = _sid,
                            Seq = Interlocked.Increment(ref _seq),
                            UiAge = NowMs - _lastUiMs,
                            Machine = Environment.MachineName,
                        }, to);
                    }
                }
                catch (Exception) { }
                // Waiting on the token's handle ends the wait as soon as Stop cancels, rather than
                // after the full 100 ms.
                token.WaitHandle.WaitOne(100);
            }
        }

        /// <summary>Announces a takeover (main only) to the fixed peer, the known backup and every broadcast address, three times over for lost packets.</summary>
        public void SendTakeover(string reason = null)
        {
            // Send is called directly rather than SendOrBroadcast, so the broadcast happens even
            // when a peer is known.
            if (Role != RedundancyRole.Main || _udp == null) return;
            var targets = new List<IPEndPoint>();
            if (_fixedPeer != null) targets.Add(_fixedPeer);
            if (_backupEndPoint != null) targets.Add(_backupEndPoint);
            targets.AddRange(BroadcastTargets());
            for (int i = 0; i < 3; i++)
                foreach (var to in targets)
                    Send(new RedundancyPacket { T = "takeover", Sid = _sid, Seq = Interlocked.Increment(ref _seq), Reason = reason, Machine = Environment.MachineName }, to);
        }

        // ----------------------------------------------------------- backup side

        /// <summary>From the UI thread: how the backup's own system is.</summary>
        public void SendStatus(string status)
        {
            if (Role != RedundancyRole.Backup || _udp == null) return;
            var to = _fixedPeer ?? _mainEndPoint;
            // Status is never broadcast; it waits until a main has been heard or fixed.
            if (to == null) return;
            Send(new RedundancyPacket
            {
                T = "status",
                Sid = _sid,
                Seq = Interlocked.Increment(ref _seq),
                Status = status,
                Ping = NowMs,
                Rtt = double.IsNaN(RttMs) ? -1 : RttMs,
                Machine = Environment.MachineName,
            }, to);
        }


        /// <summary>The broadcast addresses of every LAN this machine is on right now (cached for ten seconds).</summary>
        List<IPEndPoint> BroadcastTargets()
        {
            // The interface scan is repeated at most every 10 s. A list built before an exception
            // is cached as well.
            double now = NowMs;
            var cached = _broadcasts;
            if (cached != null && now - _broadcastsAtMs < 10_000) return cached;
            // The limited broadcast address is always the first target.
            var list = new List<IPEndPoint> { new IPEndPoint(IPAddress.Broadcast, _port) };
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask == null) continue;
                        var ip = ua.Address.GetAddressBytes();
                        var mask = ua.IPv4Mask.GetAddressBytes();
                        if (mask.All(x => x == 0) || mask.All(x => x == 255) || ip[0] == 169) continue;   // ignore degenerate masks and link-local addresses
                        var bc = new byte[4];
                        for (int i = 0; i < 4; i++) bc[i] = (byte)(ip[i] | ~mask[i]);
                        var ep = new IPEndPoint(new IPAddress(bc), _port);
                        // Two addresses on one subnet give the same broadcast target, which is
                        // added only once.
                        if (!list.Any(x => x.Equals(ep))) list.Add(ep);
                    }
                }
            }
            catch (Exception) { }   // status broadcasting is best-effort; subnet-directed is only a bonus
            _broadcasts = list;
            _broadcastsAtMs = now;
            return list;
        }

        void SendOrBroadcast(RedundancyPacket p, IPEndPoint to)
        {
            if (to != null) { Send(p, to); return; }
            foreach (var ep in BroadcastTargets()) Send(p, ep);
        }

        /// <summary>
        /// A send error counts only while it is newer than the last successful send and under 5 s
        /// old.
        /// </summary>
        public string SendProblem { get { var at = _sendErrorAtMs; return at > _sendOkAtMs && NowMs - at < 5000 ? _sendError : null; } }

        void Send(RedundancyPacket p, IPEndPoint to)
        {
            try
            {
                // The signature covers only the JSON; the tag is checked by plain comparison.
                var json = JsonSerializer.SerializeToUtf8Bytes(p);
                var mac = Sign(json);
                var bytes = new byte[Tag.Length + SigLength + json.Length];
                Buffer.BlockCopy(Tag, 0, bytes, 0, Tag.Length);
                Buffer.BlockCopy(mac, 0, bytes, Tag.Length, SigLength);
                Buffer.BlockCopy(json, 0, bytes, Tag.Length + SigLength, json.Length);
                _udp?.Send(bytes, bytes.Length, to);
                _sendOkAtMs = NowMs;
            }
            catch (Exception ex)
            {
                _sendError = $"{to.Address}: {ex.Message}";
                _sendErrorAtMs = NowMs;
                // Each distinct message is logged once, so a failure that repeats every heartbeat
                // does not flood the log.
                if (_sendErrorLogged != ex.Message) { _sendErrorLogged = ex.Message; Log.Warn($"Backup link: couldn't send to {to}: {ex.Message}"); }
            }
        }

        string _sendError, _sendErrorLogged;
        double _sendErrorAtMs = -1, _sendOkAtMs = -1;   // both on the monotonic heartbeat clock; a problem only counts while no send has worked since it was seen
        List<IPEndPoint> _broadcasts;
        /// <summary>
        /// Starting far in the past makes the first BroadcastTargets call always scan the
        /// interfaces.
        /// </summary>
        double _broadcastsAtMs = -1e9;

        byte[] Sign(byte[] json) => HMACSHA256.HashData(_key, json);

        async Task ReceiveLoop(UdpClient udp, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                UdpReceiveResult r;
                try { r = await udp.ReceiveAsync(token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) { continue; } // ICMP port-unreachable echoes on some Windows stacks
                // One malformed packet must not end the loop.
                try { Handle(r.Buffer, r.RemoteEndPoint); }
                catch (Exception) { }
            }
        }

        void Handle(byte[] data, IPEndPoint from)
        {
            // A packet needs at least one JSON byte after the 4-byte tag and the 16-byte
            // signature.
            if (data.Length <= Tag.Length + SigLength) return;
            for (int i = 0; i < Tag.Length; i++) if (data[i] != Tag[i]) return;

            var json = new byte[data.Length - Tag.Length - SigLength];
            Buffer.BlockCopy(data, Tag.Length + SigLength, json, 0, json.Length);
            var mac = Sign(json);
            var got = new byte[SigLength];
            Buffer.BlockCopy(data, Tag.Length, got, 0, SigLength);
            // FixedTimeEquals takes the same time wherever the bytes differ. It is checked before
            // the JSON is parsed.
            if (!CryptographicOperations.FixedTimeEquals(got, new ReadOnlySpan<byte>(mac, 0, SigLength))) return;

            var p = JsonSerializer.Deserialize<RedundancyPacket>(json);
            // Because we listen with broadcast on the port we send to, our own packets come back
            // here.
            if (p == null || string.IsNullOrEmpty(p.Sid) || p.Sid == _sid) return;

            lock (_lock)
            {
                // Sequences are kept per sender and per type. A number equal to or older than the
                // last one seen for that pair is dropped.
                var k = p.Sid + "/" + p.T;
                if (_lastSeq.TryGetValue(k, out var last) && p.Seq <= last) return;
                _lastSeq[k] = p.Seq;
            }

            // The arrival time is taken on the receive thread, so the time spent queued for the UI
            // is not counted as network age.
            double arrivedMs = NowMs;

            if (Role == RedundancyRole.Main)
            {
                if (p.T == "showreq" && !string.IsNullOrEmpty(p.Req))
                {
                    var toBackup = new IPEndPoint(from.Address, _port);
                    Post(() => ShowRequested?.Invoke(p.Req, p.Missing, toBackup));
                    return;
                }
                // The pong is sent from the receive thread, not through Post, to keep UI queue
                // delay out of the backup's round-trip measurement.
                if (p.T == "status")
                {
                    // Answer first, so the backup can measure the round trip.
                    Send(new RedundancyPacket { T = "pong", Sid = _sid, Seq = Interlocked.Increment(ref _seq), Ping = p.Ping, Machine = Environment.MachineName }, from);
                    Post(() =>
                    {
                        // The main learns where the backup is from its status packets.
                        _backupEndPoint = new IPEndPoint(from.Address, _port);
                        LastBackupAtMs = arrivedMs;
                        BackupStatus = p.Status;
                        BackupMachine = p.Machine;
                        // The backup sends -1 until it has measured, and the old value is kept
                        // then.
                        if (p.Rtt >= 0) RttMs = p.Rtt;
                        BackupStatusReceived?.Invoke(p.Status);
                    });
                    return;
                }
                if (p.T == "state" && p.St != null)
                {
                    var who = from.Address + (string.IsNullOrEmpty(p.Machine) ? "" : $" ({p.Machine})");
                    Post(() =>
                    {
                        // The role is checked again on the UI thread because SwitchRole may have
                        // run between receipt and this callback.
                        if (Role != RedundancyRole.Main) return;
                        _backupEndPoint = new IPEndPoint(from.Address, _port);
                        OtherMainState?.Invoke(p.St, who);
                    });
                    return;
                }
                if (p.T == "takeover")
                {
                    var who = from.Address + (string.IsNullOrEmpty(p.Machine) ? "" : $" ({p.Machine})");
                    Post(() =>
                    {
                        if (Role != RedundancyRole.Main) return;
                        _backupEndPoint = new IPEndPoint(from.Address, _port);
                        TakeoverReceived?.Invoke(who, p.Reason);
                    });
                }
                return;
            }

            if (Role == RedundancyRole.Backup)
            {
                // Show parts are handled on the receive thread under _showLock, without going
                // through the UI.
                if (p.T == "showpart") { ShowPartArrived(p); return; }
                if (p.T == "alive")
                {
                    // Before any state has been adopted, heartbeats from any sender count.
                    if (p.Sid == _mainSid || _mainSid == null) { LastAliveAtMs = arrivedMs; MainUiAgeMs = p.UiAge; }
                    return;
                }
                if (p.T == "state" && p.St != null)
                {
                    Post(() =>
                    {
                        // One main per event: a state packet from someone else while ours is heard is handled the way OtherMainHeard describes.
                        if (_mainSid != null && _mainSid != p.Sid && LastStateAtMs >= 0 && NowMs - LastStateAtMs < 2000)
                        { OtherMainHeard?.Invoke(from.Address + (string.IsNullOrEmpty(p.Machine) ? "" : $" ({p.Machine})")); return; }
                        // Another main's state is adopted only once ours has sent no state for 2
                        // s, or none has been adopted yet.
                        _mainSid = p.Sid;
                        _mainEndPoint = new IPEndPoint(from.Address, _port);
                        MainMachine = p.Machine;
                        LastStateAtMs = arrivedMs;
                        StateArrivedMs = arrivedMs;
                        StateReceived?.Invoke(p.St);
                    });
                    return;
                }
                if (p.T == "handover")
                {
                    Post(() =>
                    {
                        // A handover counts only from the main this backup follows.
                        if (Role != RedundancyRole.Backup || p.Sid != _mainSid) return;
                        HandoverReceived?.Invoke();
                    });
                    return;
                }
                // _mainSid is read here on the receive thread; a bye from any other sender is
                // ignored.
                if (p.T == "bye" && p.Sid == _mainSid)
                {
                    Post(() => { LastStateAtMs = LastAliveAtMs = -1; _mainSid = null; MainClosed?.Invoke(); });
                    return;
                }
                if (p.T == "pong")
                {
                    // Ping is this machine's own clock value echoed back by the main, so the round
                    // trip uses one clock. Values below 0 or at 2 s and above are discarded.
                    double rtt = arrivedMs - p.Ping;
                    if (rtt >= 0 && rtt < 2000)
                        Post(() => RttMs = double.IsNaN(RttMs) ? rtt : RttMs * 0.8 + rtt * 0.2);
                }
            }
        }

        // --------------------------------------------------- the show file fetch

        /// <summary>Backup: ask the main for its show file.</summary>
        public void RequestShow()
        {
            if (Role != RedundancyRole.Backup) return;
            var to = _fixedPeer ?? _mainEndPoint;
            // This event is raised on the caller's thread, not posted.
            if (to == null) { ShowRequestFailed?.Invoke("the main hasn't been heard yet"); return; }
            lock (_showLock)
            {
                // A new id makes parts still arriving for an older request fail the Req check in
                // ShowPartArrived.
                _showReq = Guid.NewGuid().ToString("N")[..10];
                _showParts = null; _showName = null;
                _showLastPartMs = NowMs;
                // The send below is the first try.
                _showTries = 1;
            }
            Send(new RedundancyPacket { T = "showreq", Sid = _sid, Seq = Interlocked.Increment(ref _seq), Req = _showReq, Machine = Environment.MachineName }, to);
        }

        public bool FetchingShow { get { lock (_showLock) return _showReq != null; } }

        /// <summary>Backup: call now and then; asks again when no part has arrived for a second, up to six tries.</summary>
        public void ServiceShowRequest()
        {
            List<int> missing; string req;
            lock (_showLock)
            {
                // It waits until a full second has passed since the last part or request.
                if (_showReq == null || NowMs - _showLastPartMs < 1000) return;
                // After six sends (the first and five repeats) the fetch is given up. The failure
                // event is raised inside the lock on the caller's thread.
                if (_showTries >= 6) { _showReq = null; _showParts = null; ShowRequestFailed?.Invoke("the main didn't send it (is it running this version of VellaVia?)"); return; }
                _showTries++; _showLastPartMs = NowMs;
                req = _showReq;
                // Null means no part has arrived yet, and the main then sends them all.
                missing = _showParts == null ? null : Enumerable.Range(0, _showParts.Length).Where(i => _showParts[i] == null).ToList();
            }
            var to = _fixedPeer ?? _mainEndPoint;
            if (to != null) Send(new RedundancyPacket { T = "showreq", Sid = _sid, Seq = Interlocked.Increment(ref _seq), Req = req, Missing = missing, Machine = Environment.MachineName }, to);
        }

        /// <summary>Main: sends the show file to the backup that asked, gzipped and cut into parts (only the listed ones when given), from a worker thread.</summary>
        public void SendShow(string req, string fileName, string showJson, List<int> only, IPEndPoint to)
        {
            if (Role != RedundancyRole.Main || _udp == null) return;
            byte[] packed;
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable. The gzip stream must be disposed before ToArray so
                // its final block and trailer are written.
                using (var zip = new GZipStream(ms, CompressionLevel.Optimal, true))
                {
                    var raw = Encoding.UTF8.GetBytes(showJson);
                    zip.Write(raw, 0, raw.Length);
                }
                packed = ms.ToArray();
            }
            // This is rounded-up division, with at least one part. For example, 40000 packed bytes
            // make 3 parts: 16384, 16384 and 7232 bytes.
            int parts = Math.Max(1, (packed.Length + ShowPartBytes - 1) / ShowPartBytes);
            // Indices out of range are ignored, and an empty or null list means every part.
            var which = only != null && only.Count > 0
                ? only.Where(i => i >= 0 && i < parts).ToList()
                : Enumerable.Range(0, parts).ToList();
            // Sending runs on a worker thread so the pauses do not block the caller.
            _ = Task.Run(() =>
            {
                foreach (int i in which)
                {
                    int len = Math.Min(ShowPartBytes, packed.Length - i * ShowPartBytes);
                    string part = Convert.ToBase64String(packed, i * ShowPartBytes, Math.Max(0, len));
                    Send(new RedundancyPacket { T = "showpart", Sid = _sid, Seq = Interlocked.Increment(ref _seq), Req = req, Part = i, Parts = parts, Data = part, Name = fileName, Machine = Environment.MachineName }, to);
                    // The 4 ms gap paces the burst: 100 parts take about 0.4 s.
                    Thread.Sleep(4);
                }
            });
        }

        readonly object _showLock = new object();
        string _showReq;
        string[] _showParts;
        string _showName;
        double _showLastPartMs;
        int _showTries;

        void ShowPartArrived(RedundancyPacket p)
        {
            string name = null; byte[] gz = null;
            lock (_showLock)
            {
                // The part count is capped at 4096, which is 64 MiB of gzip, and the index must
                // lie within it.
                if (_showReq == null || p.Req != _showReq || p.Parts <= 0 || p.Parts > 4096 || p.Part < 0 || p.Part >= p.Parts) return;
                // A different part count starts a new array and discards the parts collected so
                // far.
                if (_showParts == null || _showParts.Length != p.Parts) _showParts = new string[p.Parts];
                // Null data is stored as an empty string so the slot still counts as received.
                _showParts[p.Part] = p.Data ?? "";
                _showName = p.Name;
                _showLastPartMs = NowMs;
                if (_showParts.Any(x => x == null)) return;
                // Parts are joined in index order. Bad base64 leaves gz null, and an empty stream
                // is decompressed instead.
                try { gz = _showParts.SelectMany(Convert.FromBase64String).ToArray(); }
                catch (FormatException) { gz = null; }
                // The request is cleared inside the lock, so duplicate parts that arrive
                // afterwards are dropped.
                name = _showName; _showReq = null; _showParts = null;
            }

            string json = null;
            string problem = null;
            try
            {
                // Decompression runs outside the lock so incoming parts are not held up.
                using var ms = new MemoryStream(gz ?? Array.Empty<byte>());
                using var unzip = new GZipStream(ms, CompressionMode.Decompress);
                using var reader = new StreamReader(unzip, Encoding.UTF8);
                json = reader.ReadToEnd();
            }
            catch (Exception ex) { problem = "it arrived damaged (" + ex.Message + ")"; }
            Post(() => { if (problem != null) ShowRequestFailed?.Invoke(problem); else ShowReceived?.Invoke(name, json); });
        }

        /// <summary>
        /// When no UI dispatcher is available the action is dropped, and the event does not fire.
        /// </summary>
        void Post(System.Action a) { try { if (_ui != null && _ui.IsAvailable) _ui.Post(a); } catch (InvalidOperationException) { } }
        double _lastUiMs;

    }
}
