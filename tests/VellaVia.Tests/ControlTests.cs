/*
 * Drives a ShowRunner through each of its control inputs and checks which cues get voices, where
 * the playhead sits and what status goes out. The inputs covered are keys, MIDI notes, the wall
 * clock, MTC and LTC timecode, OSC over loopback UDP, and Art-Net DMX in and out. Rig builds the
 * show with one PumpContext installed as the test thread's synchronization context, so anything
 * posted to the UI waits until Step pumps it; Step then ticks the runner 0.01 s, as a window timer
 * would. Make builds cues, trigger-only rules and raw wire data: MTC quarter frames, biphase LTC
 * audio and ArtDMX packets. Every wait pumps against a wall-clock limit, so a lost packet fails
 * the test instead of hanging it.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using VellaVia;

namespace VellaVia.Tests;

/// <summary>The receivers' UI thread: what they post waits in the test's PumpContext until the test pumps it.</summary>
file sealed class PumpDispatcher(PumpContext ui) : IUiDispatcher
{
    /// <summary>
    /// Settable so a test can act as a window that isn't ready yet; the Art-Net test expects a
    /// frame arriving while this is false to be dropped.
    /// </summary>
    public bool IsAvailable { get; set; } = true;
    /// <summary>
    /// The action is queued on the PumpContext and runs only when the test calls Run on it, so
    /// handlers fire on the test thread at a known point.
    /// </summary>
    public void Post(Action action) => ui.Post(_ => action(), null);
}

/// <summary>A show on silent outputs, built as the programs build it, with the test thread as its UI thread.</summary>
file sealed class Rig
{
    public readonly PumpContext Ui = new();
    public readonly ShowRunner Runner;
    /// <summary>
    /// Every message the runner raises through Status, in order; tests look for prefixes such as
    /// "Devamp" and "GO is locked".
    /// </summary>
    public readonly List<string> Status = new();

    public Rig(params CueItem[] cues) : this(cues, Array.Empty<CueItem>()) { }

    public Rig(CueItem[] cues, CueItem[] hits)
    {
        // Set before anything is built, so a part that captures the current context while being
        // built posts to this one, and such posts run only inside Step.
        SynchronizationContext.SetSynchronizationContext(Ui);
        // Both engines share one outputs object and one master bus; they differ only in DuckRole,
        // Playlist for the cue list and QuickHit for the hits.
        var outputs = new SilentOutputs();
        var master = new MasterBus();
        Runner = new ShowRunner(new ShowController
        {
            Master = master,
            Engine = new AudioEngine(master, DuckRole.Playlist) { Outputs = outputs },
            HitEngine = new AudioEngine(master, DuckRole.QuickHit) { Outputs = outputs },
        });
        Runner.Status += Status.Add;
        Runner.Load(cues, hits);
    }

    public ShowController Show => Runner.Show;
    /// <summary>
    /// Null when the engine holds no voice for the cue; the tests read null as "not playing".
    /// </summary>
    public Voice? Voice(CueItem cue) => Show.Engine.GetVoice(cue);
    public Voice? HitVoice(CueItem hit) => Show.HitEngine.GetVoice(hit);

    /// <summary>Pumps and ticks, as the window's timer does, until done (or fails after maxSec).</summary>
    public void RunUntil(Func<bool> done, double maxSec = 5)
    {
        var start = DateTime.UtcNow;
        while (!done() && (DateTime.UtcNow - start).TotalSeconds < maxSec) Step();
        Assert.True(done(), "timed out");
    }

    /// <summary>
    /// Steps until the wall-clock time has passed; each tick reports 0.01 s whatever the sleep
    /// really took, so the show's time can lag wall time a little.
    /// </summary>
    public void RunFor(double sec)
    {
        var end = DateTime.UtcNow.AddSeconds(sec);
        while (DateTime.UtcNow < end) Step();
    }

    private void Step()
    {
        // Order matters: sleep, then run what was posted (network handlers, Stopped events), then
        // tick, so a tick sees the effect of anything that arrived during the sleep.
        Thread.Sleep(10);
        Ui.Run();
        Runner.Tick(0.01);
    }
}

file static class Make
{
    public static CueItem Cue(string name, double sec, Action<CueItem>? set = null)
    {
        // Each cue plays its own WAV of the given length, named "ctl-" plus the name; set adjusts
        // the cue after it is made.
        var cue = new CueItem(TestFiles.Wav("ctl-" + name + ".wav", sec));
        set?.Invoke(cue);
        return cue;
    }

    /// <summary>
    /// An empty cue with only its triggers set, for calling TriggerRules and the watches directly
    /// without a Rig.
    /// </summary>
    public static CueItem Rule(Action<CueTriggers> set)
    {
        var cue = CueItem.CreateEmpty();
        set(cue.Triggers);
        return cue;
    }

    /// <summary>
    /// RateCode defaults to 1; the LTC theory pairs codes with rates as 0 = 24 fps, 1 = 25, 2 = 30
    /// drop-frame, 3 = 30.
    /// </summary>
    public static TimecodeValue Tc(int h, int m, int s, int f, int rate = 1) =>
        new() { Hours = h, Minutes = m, Seconds = s, Frames = f, RateCode = rate };

    public static int FreeUdpPort()
    {
        // Binding to port 0 lets the system pick a free port; the probe is disposed on return,
        // freeing the port, and the test binds it straight after.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>The eight MTC quarter-frame data bytes that carry one time.</summary>
    public static IEnumerable<int> QuarterFrames(TimecodeValue tc)
    {
        // Piece order: frame units and tens, then the same for seconds, minutes and hours, with
        // the rate code in bits 1-2 of the last. For Tc(1, 2, 3, 4, rate: 3) the pieces are 4, 0,
        // 3, 0, 2, 0, 1, 6.
        int[] piece = { tc.Frames & 0xF, tc.Frames >> 4, tc.Seconds & 0xF, tc.Seconds >> 4,
                        tc.Minutes & 0xF, tc.Minutes >> 4, tc.Hours & 0xF, (tc.Hours >> 4) | (tc.RateCode << 1) };
        // Each data byte carries its piece number in the high nibble, so piece 7 with value 6
        // becomes 0x76.
        return piece.Select((value, i) => (i << 4) | value);
    }

    /// <summary>LTC audio of consecutive frames: 80 bits each, BCD least significant bit first, the
    /// sync word last, written biphase-mark (a flip at every bit start, another mid-bit for a one).</summary>
    public static float[] Ltc(int sampleRate, int fps, bool dropFrame, IEnumerable<TimecodeValue> frames)
    {
        var bits = new List<bool>();
        foreach (var tc in frames)
        {
            // LTC bit layout: 0-3 frame units, 8-9 frame tens, 10 the drop-frame flag, 16-19 and
            // 24-26 seconds, 32-35 and 40-42 minutes, 48-51 and 56-57 hours. Every other bit below
            // 64 stays zero.
            var f = new bool[80];
            void Bcd(int at, int count, int value) { for (int i = 0; i < count; i++) f[at + i] = ((value >> i) & 1) == 1; }
            Bcd(0, 4, tc.Frames % 10); Bcd(8, 2, tc.Frames / 10); f[10] = dropFrame;
            Bcd(16, 4, tc.Seconds % 10); Bcd(24, 3, tc.Seconds / 10);
            Bcd(32, 4, tc.Minutes % 10); Bcd(40, 3, tc.Minutes / 10);
            Bcd(48, 4, tc.Hours % 10); Bcd(56, 2, tc.Hours / 10);
            // Bcd writes least significant bit first, so bits 64-79 come out as 00, twelve ones,
            // then 01: the sync word that marks the frame's end.
            Bcd(64, 16, 0b1011111111111100);
            bits.AddRange(f);
        }
        // Samples per bit; at 48000 Hz and 25 fps this is 48000 / 2000 = 24.
        double perBit = sampleRate / (80.0 * fps);
        var samples = new float[(int)(bits.Count * perBit)];
        // onesBefore counts the ones among the bits before the current one, each of which added a
        // mid-bit flip.
        int onesBefore = 0, bit = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            double pos = i / perBit;
            while (bit < (int)pos) onesBefore += bits[bit++] ? 1 : 0;
            // The output level is the parity of all flips so far: one at the start of every bit up
            // to and including this one, one per earlier one bit, and one more in the second half
            // of a one. At 24 samples per bit, a one's samples 0-11 and 12-23 have opposite signs.
            int flips = bit + 1 + onesBefore + (bits[bit] && pos - bit >= 0.5 ? 1 : 0);
            // An even count is +0.5 and an odd count -0.5, so the very first sample, after one
            // flip, is -0.5.
            samples[i] = flips % 2 == 0 ? 0.5f : -0.5f;
        }
        return samples;
    }

    /// <summary>An ArtDMX packet: 512 channels for one Port-Address, one channel set.</summary>
    public static byte[] ArtDmx(int portAddress, int channel, int level)
    {
        // An 18-byte header and 512 channels. Byte 7 stays zero and ends the ID; bytes 8-9 hold
        // OpDmx low byte first and 10-11 protocol 14; sequence and physical stay zero.
        var p = new byte[18 + 512];
        Encoding.ASCII.GetBytes("Art-Net").CopyTo(p, 0);
        p[9] = 0x50; p[11] = 14;
        p[14] = (byte)(portAddress & 0xFF); p[15] = (byte)(portAddress >> 8);
        // The length 512 high byte first: 0x02 then 0x00 in byte 17.
        p[16] = 0x02;
        // Channels count from 1: channel 1 lands in byte 18, the first data byte, and channel 7 in
        // byte 24.
        p[17 + channel] = (byte)level;
        return p;
    }
}

/// <summary>Key, MIDI and clock triggers through ShowRunner.DispatchTriggers, as both programs join them.</summary>
public class TriggerControlTests
{
    [Fact]
    public void KeyTriggerStartsItsCueAndHitWithoutMovingThePlayhead()
    {
        var first = Make.Cue("key1", 1);
        var onF5 = Make.Cue("key2", 1, c => { c.Triggers.KeyEnabled = true; c.Triggers.Key = KeyCode.F5; });
        // A key is set but KeyEnabled is left off, so F5 must not start this cue.
        var switchedOff = Make.Cue("key3", 1, c => c.Triggers.Key = KeyCode.F5);
        var hit = Make.Cue("keyhit", 1, c => { c.Triggers.KeyEnabled = true; c.Triggers.Key = KeyCode.F5; });
        var rig = new Rig(new[] { first, onF5, switchedOff }, new[] { hit });

        // One F5 rule starts the matching cue in the list and the matching hit together.
        Assert.True(rig.Runner.DispatchTriggers(c => TriggerRules.Key(c, KeyCode.F5)));
        Assert.NotNull(rig.Voice(onF5));
        Assert.NotNull(rig.HitVoice(hit));
        Assert.Null(rig.Voice(switchedOff));
        Assert.Null(rig.Voice(first));
        // A trigger plays its cue where it stands; the playhead stays on the first cue.
        Assert.Same(first, rig.Runner.Playhead);
        // No cue or hit answers F6, so DispatchTriggers returns false.
        Assert.False(rig.Runner.DispatchTriggers(c => TriggerRules.Key(c, KeyCode.F6)));
    }

    [Fact]
    public void StopAndPanicTriggersEndTheirCueAndItsFollow()
    {
        // Note 60 is mapped to Stop on a cue whose start-next waits 0.4 s, so stopping it must
        // also cancel that wait.
        var a = Make.Cue("stopA", 2, c =>
        {
            c.StartNext = true; c.StartNextDelaySec = 0.4;
            c.Triggers.MidiEnabled = true; c.Triggers.MidiNote = 60; c.Triggers.MidiAction = TriggerAction.Stop;
        });
        var b = Make.Cue("stopB", 1);
        var c = Make.Cue("panicC", 2, x =>
        {
            x.Mode = CueMode.AutoFollow;
            x.Triggers.MidiEnabled = true; x.Triggers.MidiNote = 62; x.Triggers.MidiAction = TriggerAction.Panic;
        });
        var d = Make.Cue("panicD", 1);
        var rig = new Rig(a, b, c, d);
        // Short enough for the panic fade to end within RunUntil's five seconds.
        rig.Runner.PanicFadeSec = 0.1;

        rig.Runner.Go();
        rig.Runner.DispatchTriggers(x => TriggerRules.MidiNote(x, 1, 60));
        Assert.Null(rig.Voice(a));
        Assert.Empty(rig.Show.PendingFollows);   // the start-next wait went with it

        rig.Runner.Fire(c, false);
        rig.Runner.DispatchTriggers(x => TriggerRules.MidiNote(x, 1, 62));
        // Panic leaves the voice in place, marked, while it fades; RunUntil then waits for it to
        // go.
        Assert.True(rig.Voice(c)!.Panicked);
        rig.RunUntil(() => rig.Voice(c) == null);
        // Longer than the 0.4 s start-next delay, so b would have started by now had the wait
        // survived, and d would have followed c.
        rig.RunFor(0.6);
        Assert.Null(rig.Voice(b));
        Assert.Null(rig.Voice(d));
    }

    [Fact]
    public void MidiChannelZeroAnswersEveryChannelOtherwiseOnlyItsOwn()
    {
        var any = Make.Rule(t => { t.MidiEnabled = true; t.MidiNote = 60; });
        var onTwo = Make.Rule(t => { t.MidiEnabled = true; t.MidiNote = 60; t.MidiChannel = 2; });
        Assert.Equal(TriggerAction.Start, TriggerRules.MidiNote(any, 9, 60));
        Assert.Equal(TriggerAction.Start, TriggerRules.MidiNote(onTwo, 2, 60));
        Assert.Null(TriggerRules.MidiNote(onTwo, 3, 60));
        // A matching channel is not enough: the note must match as well.
        Assert.Null(TriggerRules.MidiNote(any, 9, 61));
    }

    [Fact]
    public void ClockWatchFiresTimesPassedAcrossMidnightAndNothingAfterAJump()
    {
        // Builds a rule cue whose clock trigger is at the given time, optionally switched off.
        CueItem At(string time, bool on = true) => Make.Rule(t => { t.ClockEnabled = on; t.ClockTime = time; });
        var beforeMidnight = At("23:59:59");
        var atMidnight = At("0:00:00");
        var notYet = At("00:00:02");
        var switchedOff = At("23:59:59", on: false);
        var watch = new ClockTriggerWatch();
        // The first reading only sets where the watch starts; what it returns is ignored.
        watch.Next(new TimeSpan(23, 59, 58));

        // From 23:59:58 to 00:00:01 the watch wraps through midnight, so times in that span fire
        // and 00:00:02 doesn't. The single-digit hour "0:00:00" is read as midnight.
        var rule = watch.Next(new TimeSpan(0, 0, 1))!;
        Assert.Equal(TriggerAction.Start, rule(beforeMidnight));
        Assert.Equal(TriggerAction.Start, rule(atMidnight));
        Assert.Null(rule(notYet));
        Assert.Null(rule(switchedOff));
        // A clock set forwards fires nothing; the next second on fires from the new time.
        Assert.Null(watch.Next(new TimeSpan(0, 0, 30)));
        // The same time again has nothing new in it.
        Assert.Null(watch.Next(new TimeSpan(0, 0, 30)));
        Assert.Equal(TriggerAction.Start, watch.Next(new TimeSpan(0, 0, 31))!(At("00:00:31")));
    }
}

/// <summary>MTC and LTC decoding and timecode triggers.</summary>
public class TimecodeControlTests
{
    [Fact]
    public void MtcRunningPastACueLabelStartsTheCue()
    {
        var at10 = Make.Cue("tc10", 1, c => { c.Triggers.TimecodeEnabled = true; c.Triggers.Timecode = "00:00:10:00"; });
        var at12 = Make.Cue("tc12", 1, c => { c.Triggers.TimecodeEnabled = true; c.Triggers.Timecode = "00:00:12:00"; });
        var rig = new Rig(at10, at12);
        // As the programs join it: quarter frames → MtcDecoder → TimecodeInput → TimecodeTriggerWatch → DispatchTriggers.
        var mtc = new MtcDecoder();
        var input = new TimecodeInput();
        var watch = new TimecodeTriggerWatch();
        input.TimecodeReceived += (tc, continuous) =>
        {
            var due = watch.Next(tc, continuous, false, false);
            if (due != null) rig.Runner.DispatchTriggers(due);
        };

        var start = Make.Tc(0, 0, 9, 0);
        // Every second frame for 50 frames: the last one encoded is 00:00:09:00 plus 48 frames.
        for (int frame = 0; frame < 50; frame += 2)
            foreach (int piece in Make.QuarterFrames(start.AddFrames(frame)))
                if (mtc.QuarterFrame(piece, out var tc)) input.Deliver(tc, true);

        // At 25 fps the last encoded time is 00:00:10:23, and the test expects it read two frames
        // later as 00:00:11:00. That is past the 10 s label and short of the 12 s one.
        Assert.Equal("00:00:11:00", input.LastTimecode.ToString());
        Assert.Equal(1, input.LastTimecode.RateCode);
        Assert.NotNull(rig.Voice(at10));
        Assert.Null(rig.Voice(at12));
    }

    [Fact]
    public void MtcTimeComesOnlyFromAWholeRunOfPiecesOrAFullFrame()
    {
        var mtc = new MtcDecoder();
        var pieces = Make.QuarterFrames(Make.Tc(1, 2, 3, 4, rate: 3)).ToArray();
        // A run begun mid-time, and one with a gap (pieces of two times), give nothing.
        Assert.DoesNotContain(pieces[4..].Concat(pieces[..7]).Concat(pieces[3..]), p => mtc.QuarterFrame(p, out _));
        // The decoder keeps state between calls: pieces 0-6 alone give nothing, and piece 7 then
        // completes the time.
        Assert.DoesNotContain(pieces[..7], p => mtc.QuarterFrame(p, out _));
        Assert.True(mtc.QuarterFrame(pieces[7], out var tc));
        // Encoded with frames 4, the time is expected two frames on, as 06.
        Assert.Equal("01:02:03:06", tc.ToString());
        Assert.Equal(3, tc.RateCode);

        // A full-frame SysEx F0 7F 7F 01 01, then hours with the rate in bits 5-6 (0x20 | 23 is
        // rate 1, hour 23), minutes, seconds, frames, F7.
        Assert.True(MtcDecoder.FullFrame(new byte[] { 0xF0, 0x7F, 0x7F, 0x01, 0x01, 0x20 | 23, 59, 58, 24, 0xF7 }, out var full));
        Assert.Equal("23:59:58:24", full.ToString());
        Assert.Equal(1, full.RateCode);
        // A universal non-real-time message (7E) is not a timecode message, so it is refused.
        Assert.False(MtcDecoder.FullFrame(new byte[] { 0xF0, 0x7E, 0x7F, 0x06, 0x01, 0xF7 }, out _));
    }

    [Fact]
    public void TimecodeWatchFiresOnlyOnAShortRunForwards()
    {
        var cue = Make.Rule(t => { t.TimecodeEnabled = true; t.Timecode = "00:00:10:00"; });
        var loopback = Make.Rule(t => { t.TimecodeEnabled = true; t.Timecode = "00:00:10:00"; t.TimecodeLoopback = true; });
        var watch = new TimecodeTriggerWatch();
        // Reads default to continuous, as from a source that has kept running.
        Func<CueItem, TriggerAction?>? Read(TimecodeValue tc, bool continuous = true) => watch.Next(tc, continuous, false, true);

        Assert.Null(Read(Make.Tc(0, 0, 9, 20)));                    // the first read only sets the start
        var rule = Read(Make.Tc(0, 0, 10, 0))!;
        Assert.Equal(TriggerAction.Start, rule(cue));
        Assert.Null(rule(loopback));                                // listens to the program's own output only
        Assert.Null(Read(Make.Tc(0, 0, 10, 1))!(cue));              // the label is behind
        Assert.Null(Read(Make.Tc(0, 0, 9, 0)));                     // rewind
        Assert.Null(Read(Make.Tc(0, 0, 10, 2)));                    // a jump of more than a second
        Assert.Null(Read(Make.Tc(0, 0, 9, 20), continuous: false)); // a source that just appeared
        Assert.Equal(TriggerAction.Start, Read(Make.Tc(0, 0, 10, 0))!(cue));
        Assert.Equal(TriggerAction.Start, TriggerRules.Timecode(9.5, 10, 1, true, true)(loopback));
    }

    [Theory]
    [InlineData(24, false, 0)]
    [InlineData(25, false, 1)]
    [InlineData(30, true, 2)]
    [InlineData(30, false, 3)]
    public void LtcAudioDecodesToItsTimecodeAndRate(int fps, bool dropFrame, int rateCode)
    {
        // The InlineData rate code goes into every frame, so decoding must report it back.
        var start = Make.Tc(10, 20, 30, 0, rateCode);
        // Six frames: the last one's closing bit ends on no edge, so it stays unread.
        var audio = Make.Ltc(48000, fps, dropFrame, Enumerable.Range(0, 6).Select(start.AddFrames));
        var decoder = new LtcDecoder(48000);
        var got = new List<TimecodeValue>();
        // Samples are fed one at a time; Process returns true only on a sample that completes a
        // frame.
        foreach (float s in audio)
            if (decoder.Process(s, out var tc)) got.Add(tc);

        // Each frame is read once its last bit is in: one frame on from its label.
        Assert.Equal(Enumerable.Range(1, 5).Select(n => start.AddFrames(n).ToString()), got.Select(t => t.ToString()));
        Assert.All(got, t => Assert.Equal(rateCode, t.RateCode));
    }

    [Fact]
    public void LtcFrameWithAnImpossibleValueIsDropped()
    {
        var decoder = new LtcDecoder(48000);
        // Frame 35 is over the 0-24 range at 25 fps, so all three frames must be rejected.
        var frames = Make.Ltc(48000, 25, false, Enumerable.Repeat(Make.Tc(10, 20, 30, 35), 3));
        Assert.DoesNotContain(frames, s => decoder.Process(s, out _));
    }
}

/// <summary>The OSC command surface (ShowCommands) and the OSC status output.</summary>
public class OscControlTests
{
    /// <summary>
    /// Builds a message from the address and arguments and returns what Handle returns, true when a
    /// cue or command took it.
    /// </summary>
    private static bool Send(ShowCommands commands, string address, params object[] args)
    {
        var msg = new OscMessage { Address = address };
        msg.Args.AddRange(args);
        return commands.Handle(msg);
    }

    [Fact]
    public void OscFromTheNetworkDrivesTheShow()
    {
        var cues = new[] { Make.Cue("osc1", 2), Make.Cue("osc2", 2), Make.Cue("osc3", 2) };
        var rig = new Rig(cues);
        // As the Mac program joins them: OscServer → MessageReceived → ShowCommands.Handle.
        var commands = new ShowCommands(rig.Runner, new ShowCommandHost());
        // The server hands messages over through the PumpDispatcher, so Handle runs on the test
        // thread inside Step, and handled grows only while the rig is pumping.
        using var server = new OscServer(new PumpDispatcher(rig.Ui));
        var handled = new List<bool>();
        server.MessageReceived += msg => handled.Add(commands.Handle(msg));
        int port = Make.FreeUdpPort();
        // Start and Configure return null on success, otherwise why they failed.
        Assert.Null(server.Start(port, OscServer.Loopback));
        using var sender = new OscSender();
        Assert.Null(sender.Configure(OscServer.Loopback, port));

        // Cue numbers count from 1: this starts cues[1] alone and moves the playhead past it to
        // cues[2].
        sender.Send("/cue/2/go");
        rig.RunUntil(() => handled.Count == 1);
        Assert.NotNull(rig.Voice(cues[1]));
        Assert.Null(rig.Voice(cues[0]));
        Assert.Same(cues[2], rig.Runner.Playhead);

        sender.Send("/playlist/pause");
        rig.RunUntil(() => handled.Count == 2);
        Assert.True(rig.Show.Engine.IsPaused);

        sender.Send("/playlist/stop");
        rig.RunUntil(() => handled.Count == 3);
        Assert.False(rig.Show.Engine.IsPlaying);
        Assert.Equal(new[] { true, true, true }, handled);
    }

    [Fact]
    public void MasterDimAndMuteFollowTheirArguments()
    {
        var rig = new Rig();
        var master = rig.Show.Master;
        // The host's setters write straight through to the master bus, so the asserts read what
        // each command set.
        var commands = new ShowCommands(rig.Runner, new ShowCommandHost
        {
            SetMasterDb = db => master.MasterDb = db,
            SetDim = on => master.DimActive = on,
            SetMute = on => master.Muted = on,
        });

        Send(commands, "/playlist/dim");
        Assert.True(master.DimActive);                     // no argument toggles
        Send(commands, "/playlist/dim/on");
        Assert.True(master.DimActive);
        Send(commands, "/playlist/dim", 0.7f);             // 0.5 and up is on
        Assert.True(master.DimActive);
        // Sent twice: an explicit 0 turns dim off rather than toggling it, so the second 0 leaves
        // it off.
        Send(commands, "/playlist/dim", 0);
        Send(commands, "/playlist/dim", 0);
        Assert.False(master.DimActive);
        Send(commands, "/playlist/mute/on");
        Assert.True(master.Muted);

        Send(commands, "/playlist/volume", -6);
        Assert.Equal(-6, master.MasterDb);
        Send(commands, "/playlist/volume/up", 3);          // a step word wins over the argument
        // From -6, "up" moves 1 dB to -5; the argument 3 is ignored.
        Assert.Equal(-5, master.MasterDb);
        Send(commands, "/playlist/volume/-12");
        Assert.Equal(-12, master.MasterDb);
        Send(commands, "/playlist/volume", "-1.5dB");       // dB-labelled text, as an argument or in the path
        Assert.Equal(-1.5, master.MasterDb);
        Send(commands, "/playlist/volume/+3db");
        Assert.Equal(3, master.MasterDb);
        Send(commands, "/playlist/volume", 40);
        // 40 is held at 10.
        Assert.Equal(10, master.MasterDb);                 // the master fader's top
    }

    [Fact]
    public void ACuesOwnOscAddressFiresItAheadOfTheBuiltInCommand()
    {
        var first = Make.Cue("oscA", 1);
        // The address is stored with spaces and capitals, yet the trimmed, lower-case
        // "/sfx/thunder" at 814 must still match it.
        var thunder = Make.Cue("oscT", 1, c => { c.Triggers.OscEnabled = true; c.Triggers.OscAddress = " /SFX/Thunder/ "; });
        var onGo = Make.Cue("oscG", 1, c => { c.Triggers.OscEnabled = true; c.Triggers.OscAddress = "/playlist/go"; });
        var rig = new Rig(first, thunder, onGo);
        // A null host: only the cue addresses and the built-in playlist and cue commands are used.
        var commands = new ShowCommands(rig.Runner, null);

        Assert.True(Send(commands, "/sfx/thunder"));
        Assert.NotNull(rig.Voice(thunder));
        // A cue that claims a built-in address takes the message, and the built-in GO doesn't run
        // as well.
        Assert.True(Send(commands, "/playlist/go"));
        Assert.NotNull(rig.Voice(onGo));
        Assert.Null(rig.Voice(first));                     // the built-in GO did not run
        Assert.Same(first, rig.Runner.Playhead);
    }

    [Fact]
    public void CommandsForNoCueOrABlockedOutputDoNothing()
    {
        var cue = Make.Cue("blk", 1, c => { c.Triggers.KeyEnabled = true; c.Triggers.Key = KeyCode.F5; });
        var hit = Make.Cue("blkhit", 1);
        var rig = new Rig(new[] { cue }, new[] { hit });
        var commands = new ShowCommands(rig.Runner, null);
        // Refused: cue 0 (numbering starts at 1), cue 2 of a one-cue list, a non-number, an
        // unknown hit name and the bare "/playlist".
        Assert.False(Send(commands, "/cue/0/go"));
        Assert.False(Send(commands, "/cue/2/go"));
        Assert.False(Send(commands, "/cue/one/go"));
        Assert.False(Send(commands, "/hit/nothere"));
        Assert.False(Send(commands, "/playlist"));

        int refused = 0;
        // With Blocked returning true, four attempts follow and none starts anything; the test
        // expects BlockedAttempt twice among them.
        rig.Runner.Blocked = () => true;
        rig.Runner.BlockedAttempt += () => refused++;
        Assert.False(Send(commands, "/cue/1/go"));
        Assert.False(rig.Runner.DispatchTriggers(c => TriggerRules.Key(c, KeyCode.F5)));
        rig.Runner.Go();
        rig.Runner.FireHit(hit);
        Assert.Equal(2, refused);
        Assert.False(rig.Show.AnythingRunning);
    }

    [Fact]
    public void StatusGoesOutAsCompanionVariablesOrPlainTypedValues()
    {
        // No Rig here: a context of its own lets the receiving server hand messages to the test
        // thread.
        var ui = new PumpContext();
        SynchronizationContext.SetSynchronizationContext(ui);
        using var desk = new OscServer(new PumpDispatcher(ui));
        var got = new Dictionary<string, object>();
        // Keeps the first argument per address; a later message to the same address overwrites it.
        desk.MessageReceived += msg => got[msg.Address] = msg.Args[0];
        int port = Make.FreeUdpPort();
        Assert.Null(desk.Start(port, OscServer.Loopback));
        using var statusOut = new OscSender();
        Assert.Null(statusOut.Configure(OscServer.Loopback, port));
        var status = new PlaybackStatus { State = "playing", CueNumber = 2, MasterDb = -6.04 };
        var values = status.Values();

        void Publish(OscOutputFormat format, string prefix)
        {
            // As the programs' PublishStatus: the Companion format (Strings) sends text, the plain one typed values.
            foreach (var kv in values)
            {
                var address = PlaybackStatus.AddressFor(kv.Key, format, prefix);
                if (format == OscOutputFormat.Strings) statusOut.Send(address, Convert.ToString(kv.Value, CultureInfo.InvariantCulture)!);
                else statusOut.Send(address, kv.Value);
            }
            // Waits, pumping, until the last value's address has arrived, up to 5 s.
            var end = DateTime.UtcNow.AddSeconds(5);
            var last = PlaybackStatus.AddressFor(values[^1].Key, format, prefix);
            while (!got.ContainsKey(last) && DateTime.UtcNow < end)
            {
                Thread.Sleep(10);
                ui.Run();
            }
        }

        // The prefix " sc " is trimmed and becomes the "sc_" in each variable name. In text, -6.04
        // goes out as "-6".
        Publish(OscOutputFormat.CompanionCustomVariable, " sc ");
        Assert.Equal("playing", got["/custom-variable/sc_state/value"]);
        Assert.Equal("2", got["/custom-variable/sc_cue_number/value"]);
        Assert.Equal("-6", got["/custom-variable/sc_master_db/value"]);
        Publish(OscOutputFormat.SplitAddress, "sc");
        // The split-address format uses the /vellavia/ root, and the "sc" prefix does not appear.
        Assert.Equal("playing", got["/vellavia/state"]);
        Assert.Equal(2, got["/vellavia/cue_number"]);
        Assert.Equal(-6f, got["/vellavia/master_db"]);
        // The two formats' addresses never overlap, so each value is counted once per format.
        Assert.Equal(2 * values.Count, got.Count);
    }
}

/// <summary>Art-Net in (DMX triggers) and out (a cue's DMX sends).</summary>
public class ArtNetControlTests
{
    [Fact]
    public void ArtDmxOnLoopbackStartsTheChannelsCuesAndReleaseStopsOne()
    {
        // Two cues on channel 7: only the first stops when the channel is released.
        var release = Make.Cue("dmx1", 3, c => { c.Triggers.DmxEnabled = true; c.Triggers.DmxChannel = 7; c.Triggers.DmxStopOnRelease = true; });
        var latch = Make.Cue("dmx2", 3, c => { c.Triggers.DmxEnabled = true; c.Triggers.DmxChannel = 7; });
        var rig = new Rig(release, latch);
        // As the programs join it: ArtNetReceiver.ChannelChanged → ShowRunner.DmxChanged.
        var ui = new PumpDispatcher(rig.Ui) { IsAvailable = false };
        using var receiver = new ArtNetReceiver(ui);
        receiver.ChannelChanged += rig.Runner.DmxChanged;
        // Start returns null when listening began.
        Assert.Null(receiver.Start("127.0.0.1", 0, 0, 1));
        using var desk = new UdpClient(AddressFamily.InterNetwork);
        // Sends one ArtDMX packet setting channel 7 to the loopback Art-Net port, then pumps until
        // the receiver shows it.
        void Frame(int portAddress, int level, Func<bool> applied)
        {
            var p = Make.ArtDmx(portAddress, 7, level);
            desk.Send(p, p.Length, new IPEndPoint(IPAddress.Loopback, ArtNetReceiver.ArtNetPort));
            rig.RunUntil(applied);
        }

        // A frame that comes before the window can take it is dropped; the next ones still get through.
        Frame(1, 200, () => receiver.MonitorSnapshot(1, new byte[512], out var packets, out _) && packets > 0);
        ui.IsAvailable = true;
        Frame(1, 200, () => receiver.HasData);
        Assert.False(rig.Show.Engine.IsPlaying);           // the first frame is only the baseline
        Frame(1, 0, () => receiver.Level(7) == 0);
        // A rise from 0 to 255 starts both cues on channel 7.
        Frame(1, 255, () => receiver.Level(7) == 255);
        Assert.NotNull(rig.Voice(release));
        Assert.NotNull(rig.Voice(latch));
        Frame(2, 0, () => receiver.OtherUniverseSeen == 2); // another universe changes nothing
        Assert.Equal(255, receiver.Level(7));
        // Falling back to 0 stops only the cue set to stop on release; the other plays on.
        Frame(1, 0, () => receiver.Level(7) == 0);
        Assert.Null(rig.Voice(release));
        Assert.NotNull(rig.Voice(latch));
    }

    [Fact]
    public void CueDmxSendsGoOutAsArtDmxPackets()
    {
        using var node = new UdpClient(AddressFamily.InterNetwork);
        // The test acts as the node on the Art-Net port. ReuseAddress lets it share the port, and
        // the 3 s timeout makes Receive throw instead of blocking for ever.
        node.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        node.Client.Bind(new IPEndPoint(IPAddress.Loopback, ArtNetReceiver.ArtNetPort));
        node.Client.ReceiveTimeout = 3000;
        // Skips packets until one passes want, giving up after 3 s.
        byte[] Next(Func<byte[], bool> want)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            for (var end = DateTime.UtcNow.AddSeconds(3); DateTime.UtcNow < end;)
            {
                var p = node.Receive(ref from);
                if (want(p)) return p;
            }
            throw new TimeoutException();
        }
        using var dmxOut = new ArtNetSender();
        // The asserts at 962 read 1, 2, 3 as net 1, subnet 2 and universe 3, with SubUni = 2 << 4
        // | 3 = 0x23.
        Assert.Null(dmxOut.Configure(true, "127.0.0.1", 1, 2, 3));
        var sends = new List<CueDmx>
        {
            new() { Channels = "1-3, 10", Level = 300 },
            new() { Channels = "1-3", Level = 0, OnStop = true },
            new() { Channels = "20", Level = 99, AtSec = 1 },
        };

        // As the programs send a cue's DMX when it starts and when it stops.
        dmxOut.CueEvent(sends, onStop: false);
        // Keeps reading until a packet with channel 1 at full arrives.
        var p = Next(q => q[18] == 255);
        Assert.Equal(530, p.Length);
        Assert.Equal("Art-Net\0", Encoding.ASCII.GetString(p, 0, 8));
        Assert.Equal(new byte[] { 0x00, 0x50, 0, 14 }, p[8..12]);   // OpDmx low byte first, protocol 14
        Assert.NotEqual(0, p[12]);                                     // sequence on
        Assert.Equal(new byte[] { 0x23, 0x01, 0x02, 0x00 }, p[14..18]); // SubUni, Net, length 512 high byte first
        Assert.Equal(new byte[] { 255, 255, 255 }, p[18..21]);
        Assert.Equal(255, p[17 + 10]);
        Assert.Equal(0, p[17 + 20]);                                   // a keyframe waits for its time

        dmxOut.CueEvent(sends, onStop: true);
        // On stop, only the OnStop send applies: channels 1-3 go to 0 and channel 10 keeps its
        // 255.
        p = Next(q => q[18] == 0);
        Assert.Equal(255, p[17 + 10]);
    }
}

/// <summary>ShowRunner.Go's rules, start-next and post-wait follows, and quick hits.</summary>
public class GoControlTests
{
    [Fact]
    public void GoReleasesAVampingDevampAndTheNextCueFollowsItsLastPass()
    {
        // A 0.3 s cue in devamp mode loops until released.
        var vamp = Make.Cue("vamp", 0.3, c => c.Mode = CueMode.Devamp);
        var next = Make.Cue("vampnext", 1);
        var rig = new Rig(vamp, next);
        rig.Runner.Go();
        rig.RunFor(0.7);
        Assert.True(rig.Voice(vamp)!.IsVamping);           // still looping past its first pass

        // A GO on a vamping devamp releases it: the loop ends after its current pass, and the next
        // cue starts only then.
        rig.Runner.Go();
        Assert.Contains(rig.Status, s => s.StartsWith("Devamp"));
        Assert.Null(rig.Voice(next));
        rig.RunUntil(() => rig.Voice(next) != null);
        Assert.Null(rig.Voice(vamp));
    }

    [Fact]
    public void GoLockHoldsTheNextCueAndAQuickSecondPressIsABounce()
    {
        // GO stays locked for 1.2 s after this cue starts.
        var locking = Make.Cue("lock", 3, c => c.GoLockSec = 1.2);
        var next = Make.Cue("locknext", 1);
        var rig = new Rig(locking, next);
        rig.Runner.Go();
        // A second GO straight after the first counts as a bounce and is ignored.
        rig.Runner.Go();
        Assert.Null(rig.Voice(next));
        Assert.Empty(rig.Status);                          // a bounce says nothing

        rig.RunFor(0.6);
        // Later in the lock, GO is refused with a message.
        rig.Runner.Go();
        Assert.Null(rig.Voice(next));
        Assert.Contains(rig.Status, s => s.StartsWith("GO is locked"));
        // Waits until the cue has run past the 1.2 s lock before pressing GO again.
        rig.RunUntil(() => rig.Voice(locking)!.TotalElapsedSeconds > 1.3);
        rig.RunFor(0.1);
        rig.Runner.Go();
        Assert.NotNull(rig.Voice(next));
    }

    [Fact]
    public void GoWhilePausedOnlyResumes()
    {
        var first = Make.Cue("pause1", 3);
        var second = Make.Cue("pause2", 1);
        var rig = new Rig(first, second);
        var paused = new List<bool>();
        rig.Runner.PauseChanged += paused.Add;
        rig.Runner.Go();
        rig.Runner.TogglePause();
        Assert.True(rig.Show.Engine.IsPaused);
        rig.RunFor(0.6);

        // GO while paused resumes the paused cue and does not move on to the next one.
        rig.Runner.Go();
        Assert.False(rig.Show.Engine.IsPaused);
        Assert.Null(rig.Voice(second));
        Assert.Equal(new[] { true, false }, paused);
    }

    [Fact]
    public void StartNextStartsTheNextCueWithItOrAfterItsDelayUnlessGoGetsThereFirst()
    {
        // a has start-next with no delay, so b starts with it. b waits 0.8 s before c.
        var a = Make.Cue("snA", 3, c => c.StartNext = true);
        var b = Make.Cue("snB", 3, c => { c.StartNext = true; c.StartNextDelaySec = 0.8; });
        var c = Make.Cue("snC", 3);
        var rig = new Rig(a, b, c);
        rig.Runner.Go();
        Assert.NotNull(rig.Voice(a));
        Assert.NotNull(rig.Voice(b));
        Assert.Null(rig.Voice(c));
        Assert.StartsWith("NEXT IN", rig.Runner.WaitCountdown(b));
        rig.RunUntil(() => rig.Voice(c) != null);

        // A manual GO on the cue a start-next is counting down to takes its place: one start.
        rig.Runner.Playhead = a;
        rig.RunFor(0.5);
        rig.Runner.Go();
        Assert.Same(c, rig.Runner.Playhead);
        rig.RunFor(0.55);
        // A manual GO on c, 1.05 s after a restarted, takes the place of b's pending follow.
        rig.Runner.Go();
        var manual = rig.Voice(c);
        Assert.Empty(rig.Show.PendingFollows);
        rig.RunFor(0.5);
        // After the wait's end has passed, c still has the voice the manual GO gave it, so c
        // started once.
        Assert.Same(manual, rig.Voice(c));
    }

    [Fact]
    public void PostWaitHoldsTheFollowAndStopDropsIt()
    {
        // a lasts 0.2 s, then waits 0.4 s before following on to b.
        var a = Make.Cue("pwA", 0.2, c => { c.Mode = CueMode.AutoFollow; c.PostWaitSec = 0.4; });
        var b = Make.Cue("pwB", 1);
        var rig = new Rig(a, b);
        rig.Runner.Go();
        rig.RunUntil(() => rig.Show.PendingFollowAfter(a) != null);
        Assert.Null(rig.Voice(b));
        Assert.StartsWith("POST-WAIT", rig.Runner.WaitCountdown(a));
        // Stop drops the pending post-wait; 0.6 s covers the 0.4 s wait, so b would have started
        // had it survived.
        rig.Runner.Stop();
        rig.RunFor(0.6);
        Assert.Null(rig.Voice(b));

        rig.Runner.Playhead = a;
        rig.Runner.Go();
        rig.RunUntil(() => rig.Show.PendingFollowAfter(a) != null);
        rig.RunUntil(() => rig.Voice(b) != null);
    }

    [Fact]
    public void AHitStillPlayingRestartsButAFadingOneGetsAFreshVoice()
    {
        var hit = Make.Cue("hit", 2);
        var rig = new Rig(Array.Empty<CueItem>(), new[] { hit });
        // A 1 s fade keeps a panicked hit fading long enough for the refire at 1097 to find it.
        rig.Runner.PanicFadeSec = 1;
        rig.Runner.FireHit(hit);
        var first = rig.HitVoice(hit)!;
        rig.RunUntil(() => first.Elapsed.TotalSeconds > 0.3);

        // A refire while the hit still plays rewinds its own voice rather than adding one.
        rig.Runner.FireHit(hit);
        Assert.Same(first, rig.HitVoice(hit));
        rig.RunFor(0.05);                                  // the rewind happens on the next audio read
        Assert.True(first.Elapsed.TotalSeconds < 0.2);
        Assert.Single(rig.Show.HitEngine.ActiveVoices);

        rig.Runner.RunHitTrigger(hit, TriggerAction.Panic);
        // A hit fading out after a panic gets a fresh voice, which is not panicked.
        rig.Runner.FireHit(hit);
        Assert.NotSame(first, rig.HitVoice(hit));
        Assert.False(rig.HitVoice(hit)!.Panicked);
    }

    [Fact]
    public void AHitCanStartTheNextHitOrStopEverythingElse()
    {
        var song = Make.Cue("hitsong", 3);
        // A hit with start-next starts the hit after it in the hit list.
        var one = Make.Cue("hit1", 3, c => c.StartNext = true);
        var two = Make.Cue("hit2", 3);
        // This hit stops everything else when fired: the playlist cue and the other hits.
        var all = Make.Cue("hit3", 3, c => c.StopAllOthers = true);
        var rig = new Rig(new[] { song }, new[] { one, two, all });
        rig.Runner.Go();
        rig.Runner.FireHit(one);
        Assert.NotNull(rig.HitVoice(two));
        Assert.Null(rig.HitVoice(all));

        rig.Runner.FireHit(all);
        Assert.NotNull(rig.HitVoice(all));
        Assert.Null(rig.Voice(song));
        Assert.Null(rig.HitVoice(one));
        Assert.Null(rig.HitVoice(two));
    }
}
