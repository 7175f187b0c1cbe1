/*
 * Tests for saving and reopening shows, cue playback, OSC parsing, the PDF report, licence checks
 * and settings persistence. TestFiles creates a per-process temp folder and points the settings
 * variables there before any test runs, so every file a test writes lands in that folder. The
 * playback tests install a PumpContext as the thread's synchronization context and then drive the
 * ShowRunner from RunUntil. Each pass of that loop sleeps briefly, runs the callbacks posted to
 * the context, and ticks the runner.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text;
using NAudio.Wave;
using VellaVia;

namespace VellaVia.Tests;

/// <summary>Files the tests make, and a settings folder of their own so no test touches the user's.</summary>
internal static class TestFiles
{
    /// <summary>
    /// The process id in the folder name keeps separate test processes from sharing WAVs, shows,
    /// PDFs or settings.
    /// </summary>
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "vellavia-tests-" + Environment.ProcessId);

    /// <summary>
    /// A module initializer runs once when the assembly loads and before any test code, so anything
    /// reading these variables sees the test folders.
    /// </summary>
    [ModuleInitializer]
    internal static void UseOwnSettingsFolder()
    {
        Directory.CreateDirectory(Dir);
        // Both variables point inside Dir, so settings saved by SettingsTests and LicenceTests
        // stay in the temp folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "data"));
    }

    /// <summary>A 16-bit stereo WAV of a 440 Hz tone.</summary>
    public static string Wav(string name, double seconds, int rate = 48000)
    {
        string path = Path.Combine(Dir, name);
        // Disposing the writer at the end of the method finishes the WAV header before the path is
        // used.
        using var w = new WaveFileWriter(path, new WaveFormat(rate, 16, 2));
        // The cast truncates. For example, 0.5 s at 48000 Hz gives 24000 frames, and 0.15 s gives
        // 7200.
        int frames = (int)(seconds * rate);
        for (int i = 0; i < frames; i++)
        {
            // The 0.5 amplitude is half of full scale. Each call to WriteSample writes one
            // channel, so writing the same sample twice fills left and right.
            float s = 0.5f * (float)Math.Sin(2 * Math.PI * 440 * i / rate);
            w.WriteSample(s); w.WriteSample(s);
        }
        return path;
    }
}

/// <summary>Holds posted callbacks until the test's own loop runs them, as a UI thread would.</summary>
internal sealed class PumpContext : SynchronizationContext
{
    /// <summary>
    /// A concurrent queue lets Post be called from any thread while Run drains the queue on the
    /// test thread.
    /// </summary>
    private readonly ConcurrentQueue<(SendOrPostCallback, object?)> _posted = new();
    /// <summary>
    /// Only Post is overridden, so Send keeps its base behaviour.
    /// </summary>
    public override void Post(SendOrPostCallback d, object? state) => _posted.Enqueue((d, state));
    /// <summary>
    /// The loop runs until TryDequeue fails, so callbacks posted while it runs are handled in the
    /// same call.
    /// </summary>
    public void Run() { while (_posted.TryDequeue(out var p)) p.Item1(p.Item2); }
}

public class ShowDocumentTests
{
    [Fact]
    public void SavedShowOpensWithItsCues()
    {
        string wav = TestFiles.Wav("doc.wav", 0.5);
        string show = Path.Combine(TestFiles.Dir, "doc" + PlaylistDocument.FileExtension);
        // Non-default mode, loop count and post-wait values make the round trip a real check.
        var cue = new CueItem(wav) { Mode = CueMode.LoopThenNext, LoopCount = 3, PostWaitSec = 1.5 };
        cue.Triggers.KeyEnabled = true;
        cue.Triggers.Key = KeyCode.F5;
        cue.Triggers.KeyAction = TriggerAction.Stop;
        var doc = new PlaylistDocument { ShowName = "Act 1" };
        doc.Cues.Add(CueData.From(cue, show));
        doc.Cues.Add(CueData.From(CueItem.CreateEmpty("Gap"), show));
        doc.Save(show);

        var back = PlaylistDocument.Load(show);
        Assert.Equal("Act 1", back.ShowName);
        var items = back.Cues.Select(c => PlaylistDocument.LoadItem(c, show)).ToList();
        // The first name comes from the file name doc.wav without its extension, and "Gap" comes
        // from CreateEmpty.
        Assert.Equal(new[] { "doc", "Gap" }, items.Select(i => i.DisplayName));
        Assert.Equal(CueMode.LoopThenNext, items[0].Mode);
        Assert.Equal(3, items[0].LoopCount);
        Assert.Equal(1.5, items[0].PostWaitSec);
        Assert.Equal(KeyCode.F5, items[0].Triggers.Key);
        Assert.Equal(TriggerAction.Stop, items[0].Triggers.KeyAction);
        // Duration is read from the 0.5 s WAV and compared to two decimal places.
        Assert.Equal(0.5, items[0].Duration.TotalSeconds, 2);
        Assert.False(items[0].IsMissing);
    }

    [Fact]
    public void ShowWhoseAudioIsGoneOpensWithTheCueMissing()
    {
        string wav = TestFiles.Wav("gone.wav", 0.2);
        string show = Path.Combine(TestFiles.Dir, "gone" + PlaylistDocument.FileExtension);
        var doc = new PlaylistDocument();
        doc.Cues.Add(CueData.From(new CueItem(wav), show));
        doc.Save(show);
        // The audio is deleted only after saving, so the document still refers to its path.
        File.Delete(wav);

        var item = PlaylistDocument.LoadItem(PlaylistDocument.Load(show).Cues[0], show);
        Assert.True(item.IsMissing);
        // The display name is still derived from the missing file's name.
        Assert.Equal("gone", item.DisplayName);
    }
}

public class PlaybackTests
{
    private static (ShowRunner runner, PumpContext ui) NewShow()
    {
        var ui = new PumpContext();
        SynchronizationContext.SetSynchronizationContext(ui);
        var outputs = new SilentOutputs();
        var master = new MasterBus();
        // Both engines share one MasterBus and one SilentOutputs and differ only in their
        // DuckRole.
        var show = new ShowController
        {
            Master = master,
            Engine = new AudioEngine(master, DuckRole.Playlist) { Outputs = outputs },
            HitEngine = new AudioEngine(master, DuckRole.QuickHit) { Outputs = outputs },
        };
        return (new ShowRunner(show), ui);
    }

    /// <summary>
    /// The condition is checked before each pass, and the loop gives up after maxSec seconds of
    /// wall time. The final assert then fails with "timed out".
    /// </summary>
    private static void RunUntil(ShowRunner runner, PumpContext ui, Func<bool> done, double maxSec = 5)
    {
        var start = DateTime.UtcNow;
        while (!done() && (DateTime.UtcNow - start).TotalSeconds < maxSec)
        {
            Thread.Sleep(10);
            ui.Run();
            // The runner always advances by a fixed 0.01 s, whatever the real time since the last
            // pass.
            runner.Tick(0.01);
        }
        Assert.True(done(), "timed out");
    }

    [Fact]
    public void GoPlaysWavCueReportsPositionEndsAndFiresFollow()
    {
        var (runner, ui) = NewShow();
        var first = new CueItem(TestFiles.Wav("go1.wav", 0.4)) { Mode = CueMode.AutoFollow };
        var second = new CueItem(TestFiles.Wav("go2.wav", 0.3));
        runner.Load(new[] { first, second }, Array.Empty<CueItem>());
        runner.Playhead = first;

        runner.Go();
        var voice = runner.Show.Engine.GetVoice(first);
        Assert.NotNull(voice);
        // Elapsed passing 0.1 s shows the reported position moving forward.
        RunUntil(runner, ui, () => voice!.Elapsed.TotalSeconds > 0.1);
        Assert.Equal(0.4, voice!.Length.TotalSeconds, 2);

        RunUntil(runner, ui, () => runner.Show.Engine.GetVoice(second) != null);
        // Once the second cue has a voice, the first has none, which shows that AutoFollow started
        // the next cue when the first ended.
        Assert.Null(runner.Show.Engine.GetVoice(first));
        RunUntil(runner, ui, () => !runner.Show.Engine.IsPlaying);
    }

    [Fact]
    public void LoopThenNextPlaysItsPassesBeforeTheNextCue()
    {
        var (runner, ui) = NewShow();
        var loop = new CueItem(TestFiles.Wav("loop.wav", 0.15)) { Mode = CueMode.LoopThenNext, LoopCount = 3 };
        var next = new CueItem(TestFiles.Wav("next.wav", 0.2));
        runner.Load(new[] { loop, next }, Array.Empty<CueItem>());
        runner.Playhead = loop;
        runner.Go();
        var voice = runner.Show.Engine.GetVoice(loop)!;
        // The pass count equals LoopCount as soon as Go returns.
        Assert.Equal(3, voice.TotalPasses);
        int highestPass = 0;
        RunUntil(runner, ui, () =>
        {
            // The voice was captured earlier. CurrentPass is sampled only while the engine still
            // returns that voice, so a value read after the cue ends is not counted.
            if (runner.Show.Engine.GetVoice(loop) != null) highestPass = Math.Max(highestPass, voice.CurrentPass);
            return runner.Show.Engine.GetVoice(next) != null;
        });
        Assert.Equal(3, highestPass);
    }

    [Fact]
    public void StopEndsEverythingAndFiresNoFollow()
    {
        var (runner, ui) = NewShow();
        // The 2-second length keeps the cue playing when Stop is called, so any follow could only
        // come from Stop.
        var first = new CueItem(TestFiles.Wav("stop1.wav", 2)) { Mode = CueMode.AutoFollow };
        var second = new CueItem(TestFiles.Wav("stop2.wav", 0.3));
        runner.Load(new[] { first, second }, Array.Empty<CueItem>());
        runner.Playhead = first;
        runner.Go();
        RunUntil(runner, ui, () => runner.Show.Engine.GetVoice(first)!.Elapsed.TotalSeconds > 0.05);
        runner.Stop();
        RunUntil(runner, ui, () => !runner.Show.Engine.IsPlaying);
        // About 0.2 s of extra passes after the engine goes quiet gives a pending follow time to
        // appear before the final assertion.
        for (int i = 0; i < 20; i++) { Thread.Sleep(10); ui.Run(); runner.Tick(0.01); }
        Assert.Null(runner.Show.Engine.GetVoice(second));
    }
}

public class OscTests
{
    [Fact]
    public void MessageParsedFromBytesKeepsAddressAndArguments()
    {
        // The arguments mix an int, a float and a string to check that each type survives the
        // trip.
        byte[] packet = OscWriter.Encode("/cue/4/go", new object?[] { 7, 2.5f, "next" });
        var msg = Assert.Single(OscParser.Parse(packet, packet.Length));
        Assert.Equal("/cue/4/go", msg.Address);
        Assert.Equal(new[] { "cue", "4", "go" }, msg.Parts());
        // The first argument, 7, is an int, so isFloat comes back false.
        Assert.True(msg.TryGetNumber(out double n, out bool isFloat));
        Assert.Equal(7, n);
        Assert.False(isFloat);
        Assert.Equal("next", msg.Args[2]);
    }

    [Fact]
    public void BundleGivesEachOfItsMessagesInOrder()
    {
        byte[] a = OscWriter.Encode("/go", Array.Empty<object?>()), b = OscWriter.Encode("/stop", new object?[] { 1 });
        // An OSC bundle starts with the 8-byte "#bundle\0" marker, then an 8-byte time tag (zeros
        // here), then each element prefixed by its 4-byte big-endian size.
        var packet = new List<byte>(Encoding.ASCII.GetBytes("#bundle\0"));
        packet.AddRange(new byte[8]);
        foreach (var m in new[] { a, b })
        {
            // Only the low byte of the size is set, which holds because both encoded messages are
            // shorter than 256 bytes.
            packet.AddRange(new byte[] { 0, 0, 0, (byte)m.Length });
            packet.AddRange(m);
        }
        var msgs = OscParser.Parse(packet.ToArray(), packet.Count);
        Assert.Equal(new[] { "/go", "/stop" }, msgs.Select(m => m.Address));
    }
}

public class ReportTests
{
    [Fact]
    public void ShowReportWritesAPdfWithItsCues()
    {
        string show = Path.Combine(TestFiles.Dir, "report" + PlaylistDocument.FileExtension);
        var doc = new PlaylistDocument { ShowName = "Report Show" };
        doc.Cues.Add(CueData.From(new CueItem(TestFiles.Wav("rep.wav", 0.3)) { DisplayName = "Thunder roll" }, show));
        string pdf = Path.Combine(TestFiles.Dir, "report.pdf");
        ShowReport.Write(doc, show, pdf);

        // Latin1 maps each byte to one character, so string indexes equal byte offsets, which the
        // xref offset check relies on.
        string text = Encoding.Latin1.GetString(File.ReadAllBytes(pdf));
        Assert.StartsWith("%PDF-", text);
        Assert.Contains("Thunder roll", text);
        Assert.EndsWith("%%EOF", text.TrimEnd());
        // The cross-reference table must point at the objects it lists.
        int xref = int.Parse(text[(text.LastIndexOf("startxref") + 9)..].Trim().Split('\n')[0]);
        // The number after "startxref" (9 characters) is a byte offset. Slicing from it must land
        // on the "xref" keyword.
        Assert.StartsWith("xref", text[xref..]);
    }
}

public class LicenceTests
{
    [Fact]
    public void KeyIsRefusedAndTheProgramRunsAsFree()
    {
        string? error = null;
        // Check returns null for the refused key and sets the error text.
        Assert.Null(Licensing.Check("ABCD-EFGH-IJKL-MNOP", ref error));
        Assert.False(string.IsNullOrEmpty(error));
        Assert.Null(Licensing.CheckActivation("ABCD-EFGH-IJKL-MNOP", "token", out string reason));
        Assert.False(string.IsNullOrEmpty(reason));

        // Applying a refused key leaves the edition at Free with both gated features off.
        Licensing.Apply("ABCD-EFGH-IJKL-MNOP", "token");
        Assert.Equal(Edition.Free, Licensing.CurrentEdition);
        Assert.False(Features.Effects);
        Assert.False(Features.Ultimate);
    }

    [Fact]
    public async Task CheckInWithNoServerSetAnswersOffline()
    {
        // Settings are replaced with a fresh instance holding only the key, so every other field,
        // including any server setting, is at its default.
        AppSettings.Current = new AppSettings { LicenseKey = "ABCD-EFGH-IJKL-MNOP" };
        var reply = await LicenseClient.CheckAsync("ABCD-EFGH-IJKL-MNOP");
        // The reply is expected to be flagged as a network error rather than the call throwing.
        Assert.True(reply.NetworkError);
    }
}

public class SettingsTests
{
    [Fact]
    public void SavedSettingsLoadAgain()
    {
        // Values of several types, each different from the default, check that the round trip
        // keeps every one.
        var s = new AppSettings { OscPort = 9123, NewMode = CueMode.Devamp, PauseKey = KeyCode.F9, EmailTo = "sm@example.org" };
        s.RecentPlaylists.Add("/shows/a.vellavia");
        s.Save();
        var back = AppSettings.Load();
        Assert.Equal(9123, back.OscPort);
        Assert.Equal(CueMode.Devamp, back.NewMode);
        Assert.Equal(KeyCode.F9, back.PauseKey);
        Assert.Equal("sm@example.org", back.EmailTo);
        Assert.Equal(new[] { "/shows/a.vellavia" }, back.RecentPlaylists);
        // SameAs compares the whole loaded object against the saved one.
        Assert.True(back.SameAs(s));
    }

    [Fact]
    public void CorruptSettingsFileGivesDefaults()
    {
        // The folder is created first because no earlier test may have written settings yet.
        Directory.CreateDirectory(AppSettings.Folder);
        File.WriteAllText(AppSettings.FilePath, "{ not json");
        var s = AppSettings.Load();
        // The default is taken from a new instance rather than a fixed number.
        Assert.Equal(new AppSettings().OscPort, s.OscPort);
    }
}
