/*
 * Tests for the program's background services and file helpers, run without a window: the
 * redundancy pair over loopback UDP, the web remote over HTTP, mail through a small in-process
 * SMTP server, show backups, crash recovery, show comparison, script notes and their PDF print,
 * defaults profiles, the update client, cue rendering and the password, recovery-code and
 * console-lock checks. Three shared helpers carry most of the plumbing. ServiceUi stands in for
 * the UI dispatcher the services post to. Loopback finds free ports and polls a condition until it
 * holds. LocalDataTest points the per-user data folder at a test folder for as long as one test
 * object lives.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MimeKit;
using NAudio.Wave;
using VellaVia;
using VellaVia.Mac.Platform;

namespace VellaVia.Tests;

/// <summary>A UI thread for the services: runs what they post at once, or, pumped, when the test's loop runs it.</summary>
internal sealed class ServiceUi : IUiDispatcher
{
    /// <summary>
    /// When false, Post runs each action at once on whatever thread calls it. When true, actions
    /// wait in the queue until the test's thread calls Run, as a real message loop would.
    /// </summary>
    private readonly bool _pumped;
    /// <summary>
    /// A concurrent queue because the services post from their own threads while the test's thread
    /// drains it in Run.
    /// </summary>
    private readonly ConcurrentQueue<Action> _posted = new();
    public ServiceUi(bool pumped = false) => _pumped = pumped;
    /// <summary>
    /// Tests set this to false to act as if the UI were gone; the web remote is expected to answer
    /// 503 then.
    /// </summary>
    public bool IsAvailable { get; set; } = true;
    public void Post(Action action) { if (_pumped) _posted.Enqueue(action); else action(); }
    /// <summary>
    /// Drains until the queue is empty, so an action posted while Run is going also runs in the
    /// same call; on an unpumped instance nothing is ever queued and this does nothing.
    /// </summary>
    public void Run() { while (_posted.TryDequeue(out var a)) a(); }
}

/// <summary>
/// Port finding and polling shared by every network test in this file.
/// </summary>
internal static class Loopback
{
    public static int FreeTcpPort()
    {
        // Port 0 makes the OS pick a free port; the listener is stopped again at once so the
        // caller can bind that port itself.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static int FreeUdpPort()
    {
        // The socket is disposed when the method returns, which frees the port it reports.
        using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)u.Client.LocalEndPoint!).Port;
    }

    /// <summary>Runs step until it says done, for at most ms milliseconds.</summary>
    public static bool WaitFor(Func<bool> step, int ms = 3000)
    {
        // The deadline is in UTC so local clock changes during the wait don't stretch or cut it.
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        // The step runs again every 20 ms, so a step that sends as well as checks resends on each
        // round; several tests rely on that to repeat a UDP packet until it is heard.
        while (DateTime.UtcNow < end) { if (step()) return true; Thread.Sleep(20); }
        // One last try after the deadline, so a condition that becomes true during the final sleep
        // still counts.
        return step();
    }
}

/// <summary>Points the per-user local data folder (crash recovery, script-notes fallback) at a temp folder while a test runs.</summary>
public abstract class LocalDataTest : IDisposable
{
    /// <summary>
    /// Read by the field initializer before the constructor changes the variable, so Dispose puts
    /// back the value the process had, or removes the variable again when it was unset.
    /// </summary>
    private readonly string? _old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    protected LocalDataTest()
    {
        // A folder named "local" under the test files, which the script-notes test later checks
        // its fallback path against.
        string local = Path.Combine(TestFiles.Dir, "local");
        Directory.CreateDirectory(local);   // as on a real machine, where the folder is always there
        // Only this process's environment changes, so services that read the variable while the
        // test runs find the test folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
    }
    public void Dispose() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _old);
}

/// <summary>
/// Both ends of each pair run in this one process, on the same loopback port.
/// </summary>
public class BackupPairTests
{
    /// <summary>
    /// One end's settings: the password becomes a secret through SecretFor and the peer is the
    /// loopback address, so main and backup point at each other on the same port.
    /// </summary>
    private static AppSettings Pair(string name, string password, int port) => new()
    {
        BackupPairName = name, BackupSecret = RedundancyLink.SecretFor(password), BackupPort = port, BackupPeer = "127.0.0.1",
    };

    /// <summary>
    /// The key both ends sign with comes from the pair name and the secret; ends whose keys differ
    /// are expected to hear nothing (see the test with another secret).
    /// </summary>
    private static byte[] Key(AppSettings s) => RedundancyLink.KeyFor(s.BackupPairName, s.BackupSecret);

    private static RedundancyLink Start(RedundancyRole role, AppSettings s)
    {
        var link = new RedundancyLink(new ServiceUi());
        // Start reports why it failed through problem, which becomes the assertion message.
        Assert.True(link.Start(role, Key(s), s.BackupPort, s.BackupPeer, out var problem), problem);
        return link;
    }

    /// <summary>
    /// Both ends listen on one UDP port of this one host, and the kernel hands every packet for
    /// 127.0.0.1 to one of the two sockets: the one bound last, or one picked by a hash of the
    /// addresses. Binding a socket again moves it in that choice, so the listener, then the other
    /// end, is bound again until the listener is the one that hears.
    /// </summary>
    private static void UntilHeard(RedundancyLink listener, RedundancyLink other, AppSettings s, Func<bool> sendAndHeard)
    {
        // The first round binds nothing again; then the listener is bound again, then the other
        // end. Each round waits up to 800 ms, so this takes about 2.4 s at most before failing.
        foreach (var again in new[] { null, listener, other })
        {
            // Start called again on a running link with its own current role; this rebinds its
            // socket, which can change which of the two sockets the kernel picks.
            if (again != null) Assert.True(again.Start(again.Role, Key(s), s.BackupPort, s.BackupPeer, out _));
            if (Loopback.WaitFor(sendAndHeard, 800)) return;
        }
        Assert.Fail("nothing was heard");
    }

    /// <summary>
    /// Both engines share one silent output set and one master bus, one in the playlist role and
    /// one in the quick-hit role, as the sync expects.
    /// </summary>
    private static (AudioEngine playlist, AudioEngine hits, MasterBus master) Engines()
    {
        var outputs = new SilentOutputs();
        var master = new MasterBus();
        return (new AudioEngine(master, DuckRole.Playlist) { Outputs = outputs }, new AudioEngine(master, DuckRole.QuickHit) { Outputs = outputs }, master);
    }

    [Fact]
    public void BackupFollowsTheMainsStateAndTheMainHearsItsStatus()
    {
        // A free UDP port, so parallel runs of other programs on this host don't collide with the
        // pair.
        var s = Pair("Stage Left", "tech rehearsal", Loopback.FreeUdpPort());
        var cue = new CueItem(TestFiles.Wav("pair.wav", 3));
        using var main = Start(RedundancyRole.Main, s);
        // The pair name is matched without case or edge spaces.
        using var backup = Start(RedundancyRole.Backup, Pair(" stage left ", "tech rehearsal", s.BackupPort));
        RedundancyState? heard = null;
        // Keeps the last state the backup received; null means nothing was heard yet.
        backup.StateReceived += st => heard = st;

        // The fingerprint covers the playlist cues and an empty hit list; MasterDb of -6 is
        // checked on arrival.
        var state = new RedundancyState { Show = RedundancySync.Fingerprint(new[] { cue }, Array.Empty<CueItem>()), Playhead = cue.CueId, MasterDb = -6 };
        state.Voices.Add(new RedundancyVoice { Id = cue.CueId, Pos = 1.0 });
        // The backup is the one that must hear, so it is the listener that UntilHeard rebinds
        // first.
        UntilHeard(backup, main, s, () => { main.SendState(state); return heard != null; });
        Assert.Equal(cue.CueId, heard!.Playhead);
        Assert.Equal(-6, heard.MasterDb);
        // LastAliveAtMs stays negative until a heartbeat arrives, so a value of zero or more means
        // one was heard.
        Assert.True(Loopback.WaitFor(() => backup.LastAliveAtMs >= 0), "no heartbeat");

        // The backup plays what the main plays, where the main is.
        var (playlist, hits, master) = Engines();
        var sync = new RedundancySync();
        // The second argument is added to the voice position: a voice the main has at 1.0 s, with
        // 0.05 passed here, starts at 1.05 s on the backup. The 10 is the clock time of this
        // update.
        sync.Apply(heard, 0.05, 0, 10, (id, hit) => id == cue.CueId ? cue : null!, playlist, hits, master);
        Assert.Equal(1.05, playlist.GetVoice(cue)!.Elapsed.TotalSeconds, 1);
        // Same show fingerprint but no voices, a tenth of a second later: the backup stops the
        // voice it started.
        sync.Apply(new RedundancyState { Show = heard.Show }, 0, 0, 10.1, (id, hit) => cue, playlist, hits, master);
        Assert.Null(playlist.GetVoice(cue));

        // Status goes the other way.
        UntilHeard(main, backup, s, () => { backup.SendStatus("following"); return main.BackupStatus == "following"; });
        // Both ends run on this host, so the name the backup reports is this machine's own.
        Assert.Equal(Environment.MachineName, main.BackupMachine);
    }

    [Fact]
    public void EndsWithAnotherSecretHearNothingFromEachOther()
    {
        var s = Pair("Stage Left", "tech rehearsal", Loopback.FreeUdpPort());
        using var main = Start(RedundancyRole.Main, s);
        using var intruder = Start(RedundancyRole.Backup, Pair("Stage Left", "a guess", s.BackupPort));
        bool heard = false;
        intruder.StateReceived += _ => heard = true;
        // Whichever end the kernel hands the packets to, it gets the other's: neither may take them.
        Loopback.WaitFor(() => { main.SendState(new RedundancyState()); intruder.SendStatus("following"); return false; }, 700);
        Assert.False(heard);
        // A negative value means no heartbeat was accepted from the end with the other key.
        Assert.True(intruder.LastAliveAtMs < 0, "a heartbeat signed with another key was taken");
        // The main's status stays null because nothing from the other end was taken.
        Assert.Null(main.BackupStatus);
    }

    [Fact]
    public void MainGoingQuietLeavesTheBackupToTakeOverAndLead()
    {
        var s = Pair("Stage Left", "tech rehearsal", Loopback.FreeUdpPort());
        // 400 ms of silence from the main is the takeover threshold.
        s.BackupTakeoverMs = 400;
        var main = Start(RedundancyRole.Main, s);
        using var backup = Start(RedundancyRole.Backup, s);
        // Waits for a state and a heartbeat, so both clocks the next checks read are set.
        UntilHeard(backup, main, s, () => { main.SendState(new RedundancyState()); return backup.LastStateAtMs >= 0 && backup.LastAliveAtMs >= 0; });
        // While the main runs, its heartbeat keeps the silence under the takeover time.
        Assert.False(Loopback.WaitFor(() => backup.NowMs - backup.LastAliveAtMs > s.BackupTakeoverMs, 600));

        // Dispose with no goodbye, so the backup only sees silence.
        main.Dispose();   // gone without a word: a crash, a pulled cable
        // NowMs minus LastAliveAtMs is the silence so far; it must pass the 400 ms threshold once
        // the heartbeats stop.
        Assert.True(Loopback.WaitFor(() => backup.NowMs - backup.LastAliveAtMs > s.BackupTakeoverMs), "the silence never reached the takeover time");
        // The link changes role in place, keeping its socket and key.
        backup.SwitchRole(RedundancyRole.Main);
        Assert.Equal(RedundancyRole.Main, backup.Role);

        // The old main comes back as the backup: the pair runs again the other way round (either
        // end may be the one the kernel hands the packets to).
        using var rejoined = Start(RedundancyRole.Backup, s);
        RedundancyState? heard = null;
        rejoined.StateReceived += st => heard = st;
        // Either direction counts, as the kernel may give the shared port's packets to either
        // socket.
        Assert.True(Loopback.WaitFor(() =>
        {
            backup.SendState(new RedundancyState { Playhead = "after" });
            rejoined.SendStatus("following");
            return heard?.Playhead == "after" || backup.BackupStatus == "following";
        }), "the pair didn't run again with the backup as the main");
    }

    [Fact]
    public void MainClosingOnPurposeSaysGoodbyeInsteadOfFallingSilent()
    {
        var s = Pair("Stage Left", "tech rehearsal", Loopback.FreeUdpPort());
        using var main = Start(RedundancyRole.Main, s);
        using var backup = Start(RedundancyRole.Backup, s);
        bool closed = false;
        backup.MainClosed += () => closed = true;
        // LastStateAtMs becomes zero or more once a state has arrived.
        UntilHeard(backup, main, s, () => { main.SendState(new RedundancyState()); return backup.LastStateAtMs >= 0; });
        // The goodbye the main sends when closing on purpose, as opposed to the silence of the
        // takeover test.
        main.SendBye();
        Assert.True(Loopback.WaitFor(() => closed));
        // After the goodbye the backup reads as having no state from the main, its negative "none
        // yet" value.
        Assert.True(backup.LastStateAtMs < 0);
    }

    [Fact]
    public void BackupCorrectsDriftOnlyAfterARestartHasSettledAndPausesWithTheMain()
    {
        var cue = new CueItem(TestFiles.Wav("drift.wav", 5));
        var (playlist, hits, master) = Engines();
        var sync = new RedundancySync();
        // Unknown ids map to null; only the one cue exists in these states.
        CueItem Find(string id, bool hit) => id == cue.CueId ? cue : null!;
        // A state holding just the one voice at the given position, paused or not.
        RedundancyState At(double pos, bool paused = false)
        {
            var st = new RedundancyState();
            st.Voices.Add(new RedundancyVoice { Id = cue.CueId, Pos = pos, Paused = paused });
            return st;
        }

        // First sight of the voice at 10.0 s of clock time starts it at 1.0 s; a start is not
        // counted as a correction.
        sync.Apply(At(1.0), 0, 0, 10.0, Find, playlist, hits, master);
        // At 10.2 s the state says 2.0 s, but 0.2 s after a start is too soon, so nothing is
        // corrected.
        sync.Apply(At(2.0), 0, 0, 10.2, Find, playlist, hits, master);   // still settling: left alone
        Assert.Equal(0, sync.Corrections);
        // At 11.0 s the restart has settled; the jump to 3.0 s is applied as the first correction.
        sync.Apply(At(3.0), 0, 0, 11.0, Find, playlist, hits, master);
        Assert.Equal(1, sync.Corrections);
        Assert.Equal(3.0, playlist.GetVoice(cue)!.Elapsed.TotalSeconds, 1);
        // A state with the same position marked paused pauses the local voice instead of stopping
        // it.
        sync.Apply(At(3.0, paused: true), 0, 0, 11.1, Find, playlist, hits, master);
        Assert.True(playlist.GetVoice(cue)!.IsPaused);
        // Stops the voice so the engine holds nothing past this test.
        playlist.StopAll();
    }

    [Fact]
    public void PeerThatIsNotAnAddressIsRefused()
    {
        using var link = new RedundancyLink(new ServiceUi());
        // A host name where an IP address is needed; Start refuses it instead of resolving it.
        Assert.False(link.Start(RedundancyRole.Backup, new byte[32], Loopback.FreeUdpPort(), "stage-left.local", out var problem));
        Assert.Contains("isn't an IP address", problem);
        // A refused start leaves the link off, not half running.
        Assert.Equal(RedundancyRole.Off, link.Role);
        Assert.False(link.IsRunning);
    }
}

public class WebRemoteTests
{
    /// <summary>
    /// The PIN goes in an X-Pin header only when given, so a request without the header can be
    /// tested apart from one with a wrong or empty PIN.
    /// </summary>
    private static HttpRequestMessage Call(HttpMethod method, string path, string? pin, string? body = null)
    {
        var req = new HttpRequestMessage(method, path);
        if (pin != null) req.Headers.Add("X-Pin", pin);
        if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        return req;
    }

    /// <summary>Sends while the test's thread pumps the UI, as the window's message loop would.</summary>
    private static (HttpStatusCode, string) Send(HttpClient http, ServiceUi ui, HttpRequestMessage req)
    {
        // The request runs on the client while this thread pumps the pumped ServiceUi; the
        // server's work posted to the UI runs only in ui.Run, so without this loop a request would
        // wait until the 8 s timeout.
        var task = http.SendAsync(req);
        var end = DateTime.UtcNow.AddSeconds(8);
        while (!task.IsCompleted && DateTime.UtcNow < end) { ui.Run(); Thread.Sleep(5); }
        // Result blocks only on an already finished task, or on the client's own timeout when the
        // 8 s ran out.
        var response = task.Result;
        return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
    }

    [Fact]
    public void RemoteWithThePinSeesTheShowAndItsGoStartsTheCue()
    {
        SynchronizationContext.SetSynchronizationContext(new PumpContext());
        var outputs = new SilentOutputs();
        var master = new MasterBus();
        // A show controller with two engines on one master bus and silent outputs, so a GO plays
        // without sound hardware.
        var show = new ShowController
        {
            Master = master,
            Engine = new AudioEngine(master, DuckRole.Playlist) { Outputs = outputs },
            HitEngine = new AudioEngine(master, DuckRole.QuickHit) { Outputs = outputs },
        };
        var runner = new ShowRunner(show);
        var cue = new CueItem(TestFiles.Wav("remote.wav", 2));
        // One playlist cue and no hit cues, with the playhead on that cue so a GO starts it.
        runner.Load(new[] { cue }, Array.Empty<CueItem>());
        runner.Playhead = cue;
        var commands = new ShowCommands(runner, new ShowCommandHost());

        // Pumped, so the server's calls into the show run on this test's thread inside Send.
        var ui = new ServiceUi(pumped: true);
        using var web = new WebRemoteServer(ui)
        {
            Pin = "482913",
            GetState = () => "{\"show\":\"Act 1\",\"playing\":" + (show.Engine.IsPlaying ? "true" : "false") + "}",
            // As the programs join it: an allowed OSC address goes to the show's commands.
            RunCommand = body =>
            {
                // The command body is JSON with an "osc" field naming the OSC address to run.
                string osc = JsonDocument.Parse(body).RootElement.GetProperty("osc").GetString()!;
                // Addresses the remote may not use are answered with ok false, not run.
                if (!ShowCommands.IsRemoteAllowed(osc)) return "{\"ok\":false,\"error\":\"not allowed from the remote\"}";
                // The message is marked as from the web remote, as the program passes it on.
                commands.Handle(new OscMessage { Address = osc, From = "web remote" });
                return "{\"ok\":true}";
            },
        };
        int port = Loopback.FreeTcpPort();
        web.Start(port);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromSeconds(8) };

        // The page itself needs no PIN; only the API paths do.
        var (status, page) = Send(http, ui, Call(HttpMethod.Get, "/", null));
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("VellaVia remote", page);
        // No header, then a wrong PIN: both get 401.
        Assert.Equal(HttpStatusCode.Unauthorized, Send(http, ui, Call(HttpMethod.Get, "/api/state", null)).Item1);
        Assert.Equal(HttpStatusCode.Unauthorized, Send(http, ui, Call(HttpMethod.Get, "/api/state", "000000")).Item1);
        // A GO with the wrong PIN is refused, and the engine stays idle, as the next line checks.
        Assert.Equal(HttpStatusCode.Unauthorized, Send(http, ui, Call(HttpMethod.Post, "/api/command", "000000", "{\"osc\":\"/playlist/go\"}")).Item1);
        Assert.False(show.Engine.IsPlaying);

        var (ok, json) = Send(http, ui, Call(HttpMethod.Get, "/api/state", "482913"));
        Assert.Equal(HttpStatusCode.OK, ok);
        Assert.Contains("\"show\":\"Act 1\"", json);

        // Editing the show is not the remote's to do.
        Assert.Contains("not allowed", Send(http, ui, Call(HttpMethod.Post, "/api/command", "482913", "{\"osc\":\"/playlist/undo\"}")).Item2);
        var (goStatus, goReply) = Send(http, ui, Call(HttpMethod.Post, "/api/command", "482913", "{\"osc\":\"/playlist/go\"}"));
        Assert.Equal(HttpStatusCode.OK, goStatus);
        Assert.Contains("\"ok\":true", goReply);
        // The engine now has a voice for the cue, so the GO reached the runner.
        Assert.NotNull(show.Engine.GetVoice(cue));
        Assert.Contains("\"playing\":true", Send(http, ui, Call(HttpMethod.Get, "/api/state", "482913")).Item2);
        // Stops the cue so no voice stays playing past the test.
        runner.Stop();
    }

    [Fact]
    public void RemoteRefusesEveryCallWhileNoValidPinIsSetAndAnswers503WhenTheUiIsGone()
    {
        // Unpumped: posted actions run at once on the server's thread, so Send needs no pumping
        // here.
        var ui = new ServiceUi();
        // An empty PIN counts as no valid PIN; RunCommand throws to show how a failing command is
        // answered.
        using var web = new WebRemoteServer(ui) { Pin = "", GetState = () => "{}", RunCommand = _ => throw new InvalidOperationException("boom") };
        int port = Loopback.FreeTcpPort();
        web.Start(port);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromSeconds(8) };
        // An empty X-Pin header matching the empty PIN is still refused.
        Assert.Equal(HttpStatusCode.Unauthorized, Send(http, ui, Call(HttpMethod.Get, "/api/state", "")).Item1);

        web.Pin = "135790";
        // With a valid PIN the command reaches RunCommand, which throws; the server answers 503.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, Send(http, ui, Call(HttpMethod.Post, "/api/command", "135790", "{}")).Item1);
        // With the UI marked unavailable, a state request that would need it also gets 503.
        ui.IsAvailable = false;
        Assert.Equal(HttpStatusCode.ServiceUnavailable, Send(http, ui, Call(HttpMethod.Get, "/api/state", "135790")).Item1);
        // An unknown path under the API gets 404 even with a valid PIN.
        Assert.Equal(HttpStatusCode.NotFound, Send(http, ui, Call(HttpMethod.Get, "/api/nothing", "135790")).Item1);
    }
}

public class MailTests
{
    /// <summary>A minimal SMTP server on 127.0.0.1 that takes one message and keeps what it was told.</summary>
    private sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, read back through Port.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Written by the serving task and read by the test only after Served has finished.
        /// </summary>
        public readonly List<string> Commands = new();
        public string Data = "";
        /// <summary>
        /// Completes when the one connection ends, after QUIT or when the client disconnects.
        /// </summary>
        public readonly Task Served;
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public SmtpSink()
        {
            _listener.Start();
            // Serves at once in the background; only the first connection is accepted.
            Served = Task.Run(Serve);
        }

        private async Task Serve()
        {
            using var client = await _listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            // The greeting an SMTP client waits for before it sends EHLO.
            await writer.WriteLineAsync("220 sink ESMTP");
            for (string? line; (line = await reader.ReadLineAsync()) != null;)
            {
                Commands.Add(line);
                string verb = line.Split(' ')[0].ToUpperInvariant();
                if (verb == "EHLO") await writer.WriteAsync("250-sink\r\n250 AUTH PLAIN\r\n");
                else if (verb == "AUTH")
                {
                    // "AUTH PLAIN" with the credentials on the same line has three words; without
                    // them the sink sends an empty 334 challenge and keeps the reply line. Any
                    // credentials are accepted.
                    if (line.Split(' ').Length < 3) { await writer.WriteLineAsync("334 "); Commands.Add(await reader.ReadLineAsync() ?? ""); }
                    await writer.WriteLineAsync("235 2.7.0 Accepted");
                }
                else if (verb == "DATA")
                {
                    await writer.WriteLineAsync("354 go on");
                    var sb = new StringBuilder();
                    // Reads until a line holding a lone dot; a line starting with a dot loses its
                    // first dot, undoing the sender's dot-stuffing, and lines are rejoined with
                    // CRLF.
                    for (string? d; (d = await reader.ReadLineAsync()) != null && d != ".";) sb.Append(d.StartsWith('.') ? d[1..] : d).Append("\r\n");
                    Data = sb.ToString();
                    await writer.WriteLineAsync("250 2.0.0 queued");
                }
                else if (verb == "QUIT") { await writer.WriteLineAsync("221 bye"); return; }
                else await writer.WriteLineAsync("250 ok");
            }
        }

        /// <summary>
        /// Stopping the listener also ends a wait for a connection that never came.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }

    /// <summary>
    /// SSL is off because the sink speaks plain SMTP; the user name makes the client log in, and
    /// doubles as the sender address checked below.
    /// </summary>
    private static AppSettings Account(int port) => new()
    {
        SmtpHost = "127.0.0.1", SmtpPort = port, SmtpSsl = false, SmtpUser = "sm@example.org", EmailFromName = "Stage Manager",
    };

    [Fact]
    public async Task ShowTimesGoOutAsAMessageWithTheCsvAttached()
    {
        using var sink = new SmtpSink();
        var s = Account(sink.Port);
        Assert.True(Mailer.IsConfigured(s));
        string csv = "Show,Date,Part,Started,Ended,Length,Seconds\r\n\"Act 1\",\"2024-05-01\",\"Part 1\",\"\",\"\",\"0:45:00\",2700\r\n";
        // Recipients separated by both ';' and ',' with a trailing separator: two addresses, so
        // two RCPT TO commands are expected.
        await Mailer.SendAsync(s, "director@example.org; producer@example.org,", "Show times: Act 1", "PART   LENGTH\r\nPart 1  0:45:00",
            attachmentName: "Act 1 times.csv", attachmentText: csv);
        // The sink must have seen QUIT within 5 s, so all its commands and the message data are
        // in.
        await sink.Served.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Contains(sink.Commands, c => c.StartsWith("MAIL FROM:<sm@example.org>"));
        Assert.Equal(2, sink.Commands.Count(c => c.StartsWith("RCPT TO:")));
        Assert.Contains(sink.Commands, c => c.StartsWith("AUTH"));
        // The DATA text is parsed back as a MIME message to check subject, sender name, body and
        // attachment.
        var message = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(sink.Data)));
        Assert.Equal("Show times: Act 1", message.Subject);
        Assert.Equal("Stage Manager", message.From.Mailboxes.Single().Name);
        Assert.Contains("Part 1  0:45:00", message.TextBody);
        var part = Assert.IsAssignableFrom<MimePart>(message.Attachments.Single());
        Assert.Equal("Act 1 times.csv", part.FileName);
        using var content = new MemoryStream();
        part.Content.DecodeTo(content);
        // The decoded attachment may start with a byte-order mark, which the comparison ignores.
        Assert.Equal(csv, Encoding.UTF8.GetString(content.ToArray()).TrimStart('\uFEFF'));
    }

    [Fact]
    public async Task MailWithNoServerOrNoAddressFailsWithAReasonAPersonCanActOn()
    {
        // A free port with nothing listening on it.
        var s = Account(Loopback.FreeTcpPort());   // nothing listens there
        // Only separators and spaces: no recipient is left, so sending fails before any connection
        // with a message about no address.
        var none = await Assert.ThrowsAsync<InvalidOperationException>(() => Mailer.SendAsync(s, " ; ,", "x", "y"));
        Assert.Contains("no address", none.Message);
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => Mailer.SendAsync(s, "director@example.org", "x", "y"));
        // Explain turns the connection failure into a message a person can act on.
        Assert.Contains("couldn't be reached", Mailer.Explain(ex));
        // A host alone is not enough for IsConfigured; the account above also had a port and a
        // user.
        Assert.False(Mailer.IsConfigured(new AppSettings { SmtpHost = "127.0.0.1" }));
    }
}

public class ShowSafetyTests : LocalDataTest
{
    /// <summary>
    /// Saves a show of empty cues named after the file and returns its path.
    /// </summary>
    private static string SaveShow(string path, params string[] cueNames)
    {
        var doc = new PlaylistDocument { ShowName = Path.GetFileNameWithoutExtension(path) };
        foreach (var n in cueNames) doc.Cues.Add(CueData.From(CueItem.CreateEmpty(n), path));
        doc.Save(path);
        return path;
    }

    [Fact]
    public void BackupSlotsAreFiveMinutesApartAndPrunedToTheNewest()
    {
        string dir = Path.Combine(TestFiles.Dir, "slots");
        // Starts from an empty folder, so slots from an earlier run don't count.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        string show = SaveShow(Path.Combine(dir, "Gala.vellavia"), "Overture");
        // The slot is named from the show's last write time: 19:00 gives a name ending in 1900.
        File.SetLastWriteTime(show, new DateTime(2024, 5, 1, 19, 0, 0));
        string folder = ShowBackups.FolderFor(show);
        Directory.CreateDirectory(folder);
        // A file in the backups folder whose name doesn't follow the slot pattern.
        File.WriteAllText(Path.Combine(folder, "Gala notes.vellavia"), "{}");   // not a slot: never listed or pruned

        // Copies the show as it is before a save into a new slot, keeping at most two slots.
        ShowBackups.BeforeSave(show, 2);
        var first = Assert.Single(ShowBackups.List(show));
        Assert.Equal("Gala 2024-05-01 1900.vellavia", Path.GetFileName(first.File));
        // The slot holds the show as it was: only the first cue.
        Assert.Equal(new[] { "Overture" }, PlaylistDocument.Load(first.File).Cues.Select(c => c.Name));

        SaveShow(show, "Overture", "Storm");
        File.SetLastWriteTime(show, new DateTime(2024, 5, 1, 19, 30, 0));
        // The slot file was written moments ago, so a new slot is skipped, even though the show's
        // own time moved by half an hour.
        ShowBackups.BeforeSave(show, 2);   // within five minutes of the last slot
        Assert.Single(ShowBackups.List(show));

        foreach (var hour in new[] { 20, 21 })
        {
            // Moves every slot's write time ten minutes back, so the next BeforeSave is past the
            // five-minute spacing and makes a new slot; the spacing is measured on the slots' file
            // times.
            foreach (var (file, _) in ShowBackups.List(show)) File.SetLastWriteTime(file, File.GetLastWriteTime(file).AddMinutes(-10));
            File.SetLastWriteTime(show, new DateTime(2024, 5, 1, hour, 0, 0));
            ShowBackups.BeforeSave(show, 2);
        }
        // Newest first; with three slots made and two kept, the 19:00 slot was pruned.
        Assert.Equal(new[] { "Gala 2024-05-01 2100.vellavia", "Gala 2024-05-01 2000.vellavia" },
            ShowBackups.List(show).Select(x => Path.GetFileName(x.File)));
        Assert.True(File.Exists(Path.Combine(folder, "Gala notes.vellavia")));
        // A count of 0 makes no slot and prunes nothing: both slots remain.
        ShowBackups.BeforeSave(show, 0);   // backups off
        Assert.Equal(2, ShowBackups.List(show).Count);
    }

    [Fact]
    public void SessionThatDidNotCloseCleanlyIsFoundAndItsUnsavedShowRestored()
    {
        // Starts with no recovery folder, so no earlier session is found.
        if (Directory.Exists(Recovery.Folder)) Directory.Delete(Recovery.Folder, true);
        string original = SaveShow(Path.Combine(TestFiles.Dir, "recover.vellavia"), "Overture");
        // BeginSession returns null when the previous session ended cleanly or there was none.
        Assert.Null(Recovery.BeginSession());

        var unsaved = new PlaylistDocument { ShowName = "recover" };
        foreach (var n in new[] { "Overture", "Storm" }) unsaved.Cues.Add(CueData.From(CueItem.CreateEmpty(n), original));
        // Records the open file, its name, playhead index 1 and the unsaved document, which is
        // written to Recovery.ShowFile.
        Recovery.Update(original, "recover", 1, unsaved);
        // The program dies here: no EndSession. The next start finds the session.
        var crashed = Recovery.BeginSession();
        Assert.NotNull(crashed);
        Assert.True(crashed!.HasUnsavedChanges);
        Assert.Equal(original, crashed.OriginalFile);
        Assert.Equal(1, crashed.PlayheadIndex);
        Assert.Equal(new[] { "Overture", "Storm" }, PlaylistDocument.Load(Recovery.ShowFile).Cues.Select(c => c.Name));
        // Discards the recovered copy before the second case.
        Recovery.Discard();

        // Saved since the last snapshot: a crash now only offers to reopen the file.
        Recovery.Update(original, "recover", 0, unsaved);
        // A null document marks the show as saved, so the recovered copy written just before goes
        // away.
        Recovery.Update(original, "recover", 0, null);
        var again = Recovery.BeginSession();
        Assert.False(again!.HasUnsavedChanges);
        Assert.False(File.Exists(Recovery.ShowFile));

        Recovery.EndSession();   // a clean close
        // After EndSession the next start finds no unfinished session.
        Assert.Null(Recovery.BeginSession());
        // Closes the session this check just opened.
        Recovery.EndSession();
    }
}

public class ShowCompareTests
{
    [Fact]
    public void SameShowInAnotherFolderMatchesAndChangesAreNamed()
    {
        string here = Path.Combine(TestFiles.Dir, "cmp-here"), there = Path.Combine(TestFiles.Dir, "cmp-there");
        Directory.CreateDirectory(here);
        Directory.CreateDirectory(there);
        var storm = new CueItem(TestFiles.Wav("storm.wav", 0.2)) { DisplayName = "Storm" };
        var bows = CueItem.CreateEmpty("Bows");
        PlaylistDocument Doc(string folder, params CueItem[] cues)
        {
            var doc = new PlaylistDocument { ShowName = "Gala" };
            // Each copy's paths are made relative to its own folder, yet the two copies compare
            // with no differences.
            foreach (var c in cues) doc.Cues.Add(CueData.From(c, Path.Combine(folder, "Gala.vellavia")));
            return doc;
        }

        Assert.Empty(ShowCompare.Differences(Doc(here, storm, bows), Doc(there, storm, bows)));
        // The hash of the same cues in the same order is the same on each call.
        Assert.Equal(ShowCompare.ContentHash(new[] { storm, bows }, Array.Empty<CueItem>()),
                     ShowCompare.ContentHash(new[] { storm, bows }, Array.Empty<CueItem>()));

        var mine = Doc(here, storm, bows);
        var changed = storm.Clone();
        changed.FadeInSec = 2;
        var encore = CueItem.CreateEmpty("Encore");
        // The main's copy has a new order, a changed fade-in and an extra cue at the end.
        var theirs = Doc(there, bows, changed, encore);
        theirs.ShowName = "Gala (final)";
        var diffs = ShowCompare.Differences(mine, theirs);
        Assert.Contains("Show name: \"Gala (final)\" on the main, \"Gala\" here.", diffs);
        // Cues are numbered from 1 in the main's list: with Bows, Storm, Encore, the changed Storm
        // is cue 2 and Encore is cue 3.
        Assert.Contains("Cue 2 \"Storm\": fade in different.", diffs);
        Assert.Contains("Cue 3 \"Encore\": on the main, not here.", diffs);
        Assert.Contains("The cues are in a different order.", diffs);
        // Order is part of the hash: the same two cues swapped hash differently.
        Assert.NotEqual(ShowCompare.ContentHash(new[] { storm, bows }, Array.Empty<CueItem>()),
                        ShowCompare.ContentHash(new[] { bows, storm }, Array.Empty<CueItem>()));
    }

    [Fact]
    public void MainsCopyWithWindowsPathsIsPointedAtFilesOfTheSameNameHere()
    {
        string folder = Path.Combine(TestFiles.Dir, "cmp-local");
        Directory.CreateDirectory(Path.Combine(folder, "Sounds"));
        string rain = Path.Combine(folder, "Sounds", "Rain.wav");
        // The local copy is named Rain.wav in a Sounds folder beside the show.
        File.Copy(TestFiles.Wav("rain-src.wav", 0.2), rain, true);
        string show = Path.Combine(folder, "Gala.vellavia");
        var theirs = new PlaylistDocument();
        // A Windows path whose file name differs from the local file only in case.
        theirs.Cues.Add(new CueData { Name = "Rain", CueId = "a", FilePath = @"C:\Shows\Gala\Sounds\rain.WAV" });
        theirs.Cues.Add(new CueData { Name = "Gone", CueId = "b", FilePath = @"D:\Old\gone.wav" });

        // One cue is pointed at a local file; the other, with no file of that name here, is
        // counted in missing.
        Assert.Equal(1, ShowCompare.UseLocalFiles(theirs, new PlaylistDocument(), show, out int missing));
        Assert.Equal(1, missing);
        Assert.Equal(rain, theirs.Cues[0].FilePath);
        // ResolvePath on the new path and the show's location gives back the same local file.
        Assert.Equal(rain, PlaylistDocument.ResolvePath(theirs.Cues[0].FilePath, theirs.Cues[0].RelativePath, show));
    }
}

public class ScriptNotesTests : LocalDataTest
{
    [Fact]
    public void MarksAreSavedBesideTheScriptOrElsewhereWhenItsFolderCantTakeThem()
    {
        // A folder new to each run, so notes left by an earlier run don't show up in the set
        // lists.
        string dir = Path.Combine(TestFiles.Dir, "script-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(dir);
        string script = Path.Combine(dir, "Holy.pdf");
        Assert.True(ScriptMarks.Save(script, "main", "{\"marks\":[1]}"));
        Assert.True(ScriptMarks.Save(script, "Anna B.", "{\"marks\":[2]}"));
        // The set named "main" is saved as the script's path plus ".sonusnotes"; other sets put
        // their name between the two.
        Assert.True(File.Exists(script + ".sonusnotes"));
        Assert.True(File.Exists(script + ".Anna B.sonusnotes"));
        // Main comes first, written with a capital; the other set's trailing dot is gone.
        Assert.Equal(new[] { "Main", "Anna B" }, ScriptMarks.SetNames(script));
        Assert.Equal("{\"marks\":[2]}", ScriptMarks.Load(script, "Anna B"));
        // A set never saved loads as null.
        Assert.Null(ScriptMarks.Load(script, "Ben"));
        // An older copy beside the script that can no longer be replaced: the newer marks saved
        // elsewhere are the ones that load.
        File.SetLastWriteTimeUtc(script + ".Anna B.sonusnotes", DateTime.UtcNow.AddMinutes(-1));
        // A folder with the name of the temporary file keeps Save from writing beside the script,
        // so the newer marks go to the fallback folder.
        Directory.CreateDirectory(script + ".Anna B.sonusnotes.tmp");
        // Save still reports success after falling back.
        Assert.True(ScriptMarks.Save(script, "Anna B", "{\"marks\":[4]}"));
        // With two copies, the newer one, in the fallback folder, is the one that loads.
        Assert.Equal("{\"marks\":[4]}", ScriptMarks.Load(script, "Anna B"));

        // A folder that can't be written to (here: a file stands where the folder should be).
        string blocked = Path.Combine(dir, "readonly");
        // A plain file where the script's folder would be, so nothing can be created inside it.
        File.WriteAllText(blocked, "");
        string far = Path.Combine(blocked, "Holy.pdf");
        Assert.True(ScriptMarks.Save(far, "Ben", "{\"marks\":[3]}"));
        // The fallback lies under the test folder that LocalDataTest set as the data home.
        Assert.StartsWith(Path.Combine(TestFiles.Dir, "local"), ScriptMarks.FileFallback(far, "Ben"));
        Assert.Equal("{\"marks\":[3]}", ScriptMarks.Load(far, "Ben"));
        // The fallback copy is found by SetNames too, after Main.
        Assert.Equal(new[] { "Main", "Ben" }, ScriptMarks.SetNames(far));
        ScriptMarks.Delete(far, "Ben");
        // Delete removes the fallback copy, so the set no longer exists.
        Assert.False(ScriptMarks.Exists(far, "Ben"));
    }

    /// <summary>The head of a JPEG: enough for the PDF writer, which embeds the picture as it is.</summary>
    private static byte[] Jpeg(int width, int height) => new byte[]
    {
        0xFF, 0xD8, 0xFF, 0xC0, 0x00, 0x11, 0x08, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width,
        0x03, 0x01, 0x22, 0x00, 0x02, 0x11, 0x01, 0x03, 0x11, 0x01, 0xFF, 0xD9,
    };

    [Fact]
    public void EveryonesNotesPrintAsAPdfWithTheMasterFirstAndAKey()
    {
        string dir = Path.Combine(TestFiles.Dir, "print-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(dir);
        string script = Path.Combine(dir, "Holy.pdf");
        ScriptMarks.Save(script, "Zoe", "{\"marks\":[1]}");
        ScriptMarks.Save(script, "Director", "{\"marks\":[2]}");
        // Notes that aren't JSON, to check how unreadable notes are printed.
        ScriptMarks.Save(script, "Anna", "not json");

        // With no second set named, the master's layer comes first and every other set follows.
        var layers = ScriptPrint.Layers(script, "Director", null);
        Assert.Equal("Director (master)", layers[0].Name);
        Assert.Equal(new[] { "Anna", "Zoe" }, layers.Skip(1).Select(l => l.Name).OrderBy(n => n));
        Assert.Null(layers.Single(l => l.Name == "Anna").Marks);   // unreadable notes print as none
        // Each layer gets a colour of its own.
        Assert.Equal(layers.Count, layers.Select(l => l.Color).Distinct().Count());
        // Naming a second set prints only the master and that set, with the master's name in
        // another form.
        var over = ScriptPrint.Layers(script, "Director", "Zoe");
        Assert.Equal(new[] { "Master: Director", "Zoe" }, over.Select(l => l.Name));

        // A null second set names the combined print.
        string pdf = Path.Combine(dir, ScriptPrint.FileNameFor(script, null));
        string heading = ScriptPrint.Heading("Director", null, false);
        // Two page images of 1200 by 1600, so the PDF has two pages.
        ScriptPrint.Write(script, heading, layers, new List<byte[]> { Jpeg(1200, 1600), Jpeg(1200, 1600) }, pdf);
        // Latin-1 maps each byte to one character, so the PDF's text can be searched without
        // decoding it.
        string text = Encoding.Latin1.GetString(File.ReadAllBytes(pdf));
        Assert.StartsWith("%PDF-", text);
        Assert.Contains("Everyone's notes combined", text);
        // Parentheses in the layer name are escaped inside a PDF string literal.
        Assert.Contains(@"(Director \(master\)) Tj", text);
        // The pictures are embedded as JPEG data, marked with this filter.
        Assert.Contains("/DCTDecode", text);
        Assert.Contains("Page 2 of 2", text);
    }
}

public class DefaultsProfileTests
{
    [Fact]
    public void ProfileCapturedFromTheDefaultsIsKeptInTheSettingsAndAppliedOverThem()
    {
        var s = new AppSettings
        {
            NewMode = CueMode.LoopThenNext, NewLoopCount = 3, NewPostWaitSec = 2, NewStopPrevious = true,
            NewFadeInSec = 0.5, NewFadeOutSec = 1, NewVolumeDb = -3,
        };
        // The name is trimmed of its edge spaces.
        var profile = DefaultsProfile.Capture(s, "  Sound effects ");
        Assert.Equal("Sound effects", profile.Name);
        // The summary reads mode, loop count, wait, stop previous, fades and volume in that order.
        Assert.Equal("Loop ×3, then next, 2 s wait · stop previous · fades 0.5/1 s · -3 dB", profile.Summary());

        var current = new AppSettings { NewMode = CueMode.PlayOnce, NewDuckOthers = true, NewFadeInSec = 0.25 };
        current.DefaultsProfiles.Add(profile);
        // Writes the settings file, so the profile is read back from disk on the next line.
        current.Save();
        var kept = AppSettings.Load().DefaultsProfiles.Single();
        // Over returns new settings with the profile's values laid over the current ones; current
        // itself is not changed.
        var applied = kept.Over(current);
        Assert.Equal(CueMode.LoopThenNext, applied.NewMode);
        Assert.Equal(3, applied.NewLoopCount);
        Assert.Equal(-3, applied.NewVolumeDb);
        // The profile holds every default it captured, including ducking, which was off when
        // captured, so it turns ducking off over settings where it was on.
        Assert.False(applied.NewDuckOthers);   // the profile recorded it off
        Assert.Equal(CueMode.PlayOnce, current.NewMode);   // Over leaves the settings alone

        // A profile holding only some defaults leaves the rest as they are.
        var partial = kept.Clone();
        // Drops one value, so that default stays as the current settings have it.
        partial.Values.Remove(nameof(AppSettings.NewDuckOthers));
        // A value of the wrong kind, to check that one bad value is skipped.
        partial.Values[nameof(AppSettings.NewFadeInSec)] = JsonSerializer.SerializeToElement("not a number");
        // ApplyTo changes the given settings in place, unlike Over.
        partial.ApplyTo(current);
        Assert.True(current.NewDuckOthers);
        Assert.Equal(0.25, current.NewFadeInSec);   // an unreadable value is skipped, the rest still apply
        Assert.Equal(CueMode.LoopThenNext, current.NewMode);
        Assert.Equal(-3, current.NewVolumeDb);
    }
}

public class UpdateTests
{
    [Fact]
    public async Task CheckWithNoServerSetAnswersOffline()
    {
        // Fresh settings with no update server set.
        AppSettings.Current = new AppSettings();
        var result = await UpdateClient.CheckAsync();
        Assert.True(result.NetworkError);
        Assert.False(result.UpdateAvailable);
        // With no server the check reports a network error and no update.
        Assert.Contains("couldn't be reached", result.Message);
    }

    [Fact]
    public async Task OfferedReleaseIsDownloadedOnlyWhenItsChecksumMatches()
    {
        byte[] release = Encoding.ASCII.GetBytes("the new VellaVia");
        int port = Loopback.FreeTcpPort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        string url = $"http://127.0.0.1:{port}/";
        // Uppercase hex of the release's SHA-256; the offer's checksum must match the file
        // downloaded.
        string sha = Convert.ToHexString(SHA256.HashData(release));
        var serving = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener stops, which ends the serving loop.
                try { ctx = await server.GetContextAsync(); } catch { return; }
                // The update path answers with an offer pointing back to this server; any other
                // path is the download and gets the release bytes.
                byte[] body = ctx.Request.Url!.AbsolutePath == "/api/v1/update"
                    ? Encoding.UTF8.GetBytes("{\"status\":\"update_available\",\"message\":\"2.0 is out\",\"latest\":{\"version\":\"2.0\",\"downloadUrl\":\"" + url + "dl/VellaVia-2.0.zip\",\"sha256\":\"" + sha + "\"}}")
                    : release;
                ctx.Response.ContentLength64 = body.Length;
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        AppSettings.Current = new AppSettings { UpdateServerUrl = url };

        var result = await UpdateClient.CheckAsync();
        Assert.False(result.NetworkError);
        Assert.True(result.UpdateAvailable);
        // Downloads the offered file to a local path and checks its checksum before returning it.
        string file = await UpdateClient.DownloadAsync(result.Latest!, null, CancellationToken.None);
        Assert.Equal(release, File.ReadAllBytes(file));

        // A checksum that doesn't match the file served.
        result.Latest!.Sha256 = new string('0', 64);
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateClient.DownloadAsync(result.Latest, null, CancellationToken.None));
        // A failed download leaves no partial file behind.
        Assert.False(File.Exists(file + ".partial"));
        server.Stop();
        // Restores settings with no update server for the tests that follow.
        AppSettings.Current = new AppSettings();
    }
}

public class RenderTests
{
    [Fact]
    public void CueRendersThroughItsChainToAWavOfItsTrimmedRegionWithItsFade()
    {
        // A 2 s source trimmed to 0.5–1.5 s gives 1.0 s of output, and its first 0.2 s fades in.
        var cue = new CueItem(TestFiles.Wav("render-src.wav", 2)) { StartSec = 0.5, EndSec = 1.5, FadeInSec = 0.2 };
        // The chain adds the cue's trim, fade and level through the master bus in preview role.
        var chain = CueChain.Build(cue, new MasterBus(), DuckRole.Preview, 0, 1, false);
        string wav = Path.Combine(TestFiles.Dir, "render.wav");
        // Writes the chain's output to a 16-bit WAV until the chain ends; the source is disposed
        // even if writing fails.
        try { WaveFileWriter.CreateWaveFile16(wav, chain.Output); }
        finally { (chain.Source as IDisposable)?.Dispose(); }

        using var back = new WaveFileReader(wav);
        Assert.Equal(1.0, back.TotalTime.TotalSeconds, 2);
        // One second of two interleaved channels.
        var samples = new float[back.WaveFormat.SampleRate * 2];
        back.ToSampleProvider().Read(samples, 0, samples.Length);
        // Index math assumes two interleaved channels: frame n starts at sample 2n.
        float Peak(int fromFrame, int frames) => Enumerable.Range(fromFrame * 2, frames * 2).Max(i => Math.Abs(samples[i]));
        // The first 48 frames stay near silence because of the fade-in.
        Assert.True(Peak(0, 48) < 0.05, "no fade-in at the start");
        // Past the fade, the level is expected between 0.45 and 0.55.
        Assert.InRange(Peak(24000, 4800), 0.45, 0.55);
    }

    [Fact]
    public async Task RenderIsRefusedInTheFreeEdition()
    {
        AppSettings.Current = new AppSettings();
        // Applying an empty licence puts the program in the free edition.
        Licensing.Apply(AppSettings.Current.LicenseKey, AppSettings.Current.LicenseActivation);
        // Rendering is refused before any work, with a message mentioning Pro.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => MacCueExport.RenderAsync(new CueItem(TestFiles.Wav("render-free.wav", 0.2)), MacExportFormat.Wav16));
        Assert.Contains("Pro", ex.Message);
    }
}

public class AccessTests
{
    [Fact]
    public void DesignerPasswordAndTheOneUseRecoveryCode()
    {
        var s = AppSettings.Current = new AppSettings();
        s.DesignerPassword = Access.MakeHash("opensesame");
        // The stored value is a hash, not the password.
        Assert.DoesNotContain("opensesame", s.DesignerPassword);
        Assert.True(Access.Verify("opensesame", s.DesignerPassword));
        // Verification is case-sensitive.
        Assert.False(Access.Verify("OpenSesame", s.DesignerPassword));
        // An empty value, the plain password and malformed hash strings all fail to verify instead
        // of throwing.
        foreach (var bad in new[] { "", "opensesame", "pbkdf2$x$AA==$AA==", "pbkdf2$10$not base64$AA==" })
            Assert.False(Access.Verify("opensesame", bad));

        string code = RecoveryCodes.NewCode();
        // Four groups of five characters joined by dashes, from capitals and digits with I, O, 0
        // and 1 left out.
        Assert.Matches("^[A-HJ-NP-Z2-9]{5}(-[A-HJ-NP-Z2-9]{5}){3}$", code);
        RecoveryCodes.Store(s, code);
        // Store saves the settings, and the settings file holds no copy of the code.
        Assert.DoesNotContain(code.Replace("-", ""), File.ReadAllText(AppSettings.FilePath));
        // A code missing its last character fails.
        Assert.False(RecoveryCodes.Verify(s, code[..^1]));
        // Lower case and spaces in place of dashes are accepted.
        Assert.True(RecoveryCodes.Verify(s, code.ToLowerInvariant().Replace("-", " ")));
        // Using the code up removes it, and the change is saved to the settings file.
        RecoveryCodes.UseUp(s, "designer password");
        Assert.False(RecoveryCodes.Has(s));
        Assert.False(RecoveryCodes.Verify(s, code));
        // Reloaded settings hold an empty recovery-code hash.
        Assert.Equal("", AppSettings.Load().RecoveryCodeHash);
    }

    [Fact]
    public void ConsoleLockLiftsOnlyWithItsPinOrTheRecoveryCode()
    {
        var s = AppSettings.Current = new AppSettings();
        // Engaging the lock leaves a marker that persists across restarts.
        ConsoleLock.Engage();
        // With no PIN set, nothing unlocks, not even an empty entry.
        Assert.False(ConsoleLock.TryUnlock("", out _));   // no PIN set: nothing unlocks
        s.LockPinHash = Access.MakeHash("246810");
        Assert.False(ConsoleLock.TryUnlock("123456", out string problem));
        // A wrong PIN leaves the console locked with this message.
        Assert.Equal("That isn't the PIN.", problem);
        Assert.True(ConsoleLock.IsLocked);
        Assert.True(ConsoleLock.TryUnlock("246810", out _));
        Assert.False(ConsoleLock.IsLocked);

        ConsoleLock.Engage();
        // Engaging again reads as locked, as a relaunch would.
        Assert.True(ConsoleLock.IsLocked);   // a relaunch reads the same marker
        // The recovery-code path unlocks and also clears the PIN, as the next check shows on
        // reloaded settings.
        ConsoleLock.UnlockWithRecoveryCode();
        Assert.False(ConsoleLock.IsLocked);
        Assert.False(ConsoleLock.HasPin(AppSettings.Load()));
        // A PIN must be digits only.
        Assert.False(ConsoleLock.IsValidPin("12345a"));
    }
}
