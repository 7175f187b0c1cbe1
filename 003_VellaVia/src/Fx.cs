using System.IO;
using System.Text.Json;

namespace VellaVia;

// ─────────────────────────────────────────────────────────────────────────────
// Presets for the effects — built in plus saved by the user. Each preset
// records, for its pedal, the values to put the knobs at.
// ─────────────────────────────────────────────────────────────────────────────
public static class EffectPresets
{
    /// <summary>
    /// Null until the first LoadUser. After that it stays loaded for the process, even if reading
    /// failed.
    /// </summary>
    private static Dictionary<string, List<EffectPreset>>? _user;
    // True when the stored file exists but could not be read; it is then never overwritten.
    private static bool _readFailed;

    // Knob values always read as the same kind of thing — a plain table.
    private static Dictionary<string, double> V(params object[] pairs)
    {
        // Arguments alternate name, value. A trailing odd item is ignored, a repeated name keeps
        // its last value, and a non-string name throws. Ints and doubles both convert. V() gives
        // an empty table: the preset changes no knobs.
        var d = new Dictionary<string, double>();
        for (int i = 0; i + 1 < pairs.Length; i += 2)
            d[(string)pairs[i]] = Convert.ToDouble(pairs[i + 1]);
        return d;
    }

    private static EffectPreset Preset(string name, Dictionary<string, double> values)
        => new() { Name = name, Values = values };

    // Built-in presets, one list per effect. They are written in plain
    // language on purpose — the list is how someone new to effects LEARNS
    // what the pedal does. Each one only sets the knobs its own pedal has.
    public static List<EffectPreset> BuiltIn(string kind) => kind switch
    {
        "speed" => new()
        {
            Preset("Normal (100%)", V()),
            Preset("50% (half speed)", V("speed", 50)),
            Preset("75%", V("speed", 75)),
            Preset("80%", V("speed", 80)),
            Preset("90%", V("speed", 90)),
            Preset("110%", V("speed", 110)),
            Preset("125%", V("speed", 125)),
            Preset("150%", V("speed", 150)),
        },

        "pitch" => new()
        {
            Preset("No change", V()),
            Preset("Down an octave", V("semitones", -12)),
            Preset("Down a fifth", V("semitones", -7)),
            Preset("Down a whole step", V("semitones", -2)),
            Preset("Down a half step", V("semitones", -1)),
            Preset("Up a half step", V("semitones", 1)),
            Preset("Up a whole step", V("semitones", 2)),
            Preset("Up a fifth", V("semitones", 7)),
            Preset("Up an octave", V("semitones", 12)),
            Preset("Giant / monster voice", V("semitones", -6, "window", 80)),
            Preset("Chipmunk", V("semitones", 9, "window", 40)),
            Preset("Detune / chorus", V("cents", 15, "window", 40, "mix", 50)),
        },

        "reverb" => new()
        {
            Preset("Default", V()),
            // Every preset closes the low end (High-pass) and backs off the
            // Wet: a wide-open wash all by itself turns any sound to sludge.
            Preset("Small room", V("room", 30, "damping", 60, "predelay", 5, "width", 80, "lowcut", 150, "wet", 18, "dry", 100)),
            Preset("Medium room", V("room", 50, "damping", 50, "predelay", 10, "width", 100, "lowcut", 120, "wet", 22, "dry", 100)),
            Preset("Large hall", V("room", 82, "damping", 35, "predelay", 30, "width", 100, "lowcut", 100, "wet", 30, "dry", 90)),
            Preset("Cathedral", V("room", 96, "damping", 20, "predelay", 60, "width", 100, "lowcut", 80, "wet", 40, "dry", 80)),
            Preset("Bright plate", V("room", 65, "damping", 10, "predelay", 0, "width", 100, "lowcut", 200, "wet", 28, "dry", 100)),
            Preset("Vocal ambience", V("room", 40, "damping", 55, "predelay", 20, "width", 70, "lowcut", 250, "wet", 15, "dry", 100)),
            Preset("Bathroom", V("room", 35, "damping", 5, "predelay", 2, "width", 60, "lowcut", 120, "wet", 35, "dry", 100)),
            Preset("Distant / offstage", V("room", 75, "damping", 70, "predelay", 40, "width", 100, "lowcut", 300, "wet", 60, "dry", 35)),
        },

        "delay" => new()
        {
            Preset("Default", V()),
            Preset("Slapback", V("timeL", 90, "timeR", 90, "feedback", 0, "mix", 25, "pingpong", 0, "lowcut", 150, "highcut", 6000)),
            Preset("Doubler", V("timeL", 18, "timeR", 26, "feedback", 0, "mix", 35, "pingpong", 0, "lowcut", 100, "highcut", 12000)),
            Preset("Short echo", V("timeL", 180, "timeR", 180, "feedback", 25, "mix", 25, "pingpong", 0, "lowcut", 150, "highcut", 7000)),
            Preset("Long echo", V("timeL", 600, "timeR", 600, "feedback", 45, "mix", 30, "pingpong", 0, "lowcut", 150, "highcut", 5000)),
            Preset("Ping-pong 1/8 @ 120 BPM", V("timeL", 250, "timeR", 250, "feedback", 45, "mix", 30, "pingpong", 1, "lowcut", 120, "highcut", 8000)),
            Preset("Ping-pong 1/4 @ 120 BPM", V("timeL", 500, "timeR", 500, "feedback", 40, "mix", 30, "pingpong", 1, "lowcut", 120, "highcut", 8000)),
            Preset("Dub", V("timeL", 375, "timeR", 500, "feedback", 70, "mix", 40, "pingpong", 0, "lowcut", 300, "highcut", 2500)),
            Preset("Canyon", V("timeL", 1200, "timeR", 1350, "feedback", 50, "mix", 35, "pingpong", 0, "lowcut", 200, "highcut", 4000)),
        },

        "parametric" => new()
        {
            Preset("Flat", V()),
            Preset("Rumble cut (80 Hz high-pass)", V("hpOn", 1, "hpHz", 80)),
            Preset("Voice clarity", V("hpOn", 1, "hpHz", 100, "b1Hz", 300, "b1Db", -3, "b1Q", 1.0, "b2Hz", 3000, "b2Db", 3, "b2Q", 1.0, "hsHz", 10000, "hsDb", 2)),
            Preset("Warmth", V("lsHz", 150, "lsDb", 3, "b2Hz", 3500, "b2Db", -2, "b2Q", 0.8, "hsHz", 9000, "hsDb", -2)),
            Preset("De-mud", V("b1Hz", 350, "b1Db", -5, "b1Q", 1.4)),
            Preset("Presence", V("b2Hz", 4000, "b2Db", 4, "b2Q", 1.2)),
            Preset("Telephone", V("hpOn", 1, "hpHz", 400, "lpOn", 1, "lpHz", 3200, "b2Hz", 1500, "b2Db", 5, "b2Q", 1.0)),
            Preset("Old radio", V("hpOn", 1, "hpHz", 250, "lpOn", 1, "lpHz", 5000, "b2Hz", 1000, "b2Db", 6, "b2Q", 0.8, "out", -2)),
            Preset("Bass boost", V("lsHz", 100, "lsDb", 6)),
            Preset("Treble boost", V("hsHz", 6000, "hsDb", 5)),
        },

        "compressor" => new()
        {
            Preset("Default", V()),
            Preset("Gentle (2:1)", V("threshold", -18, "ratio", 2, "knee", 8, "attack", 20, "release", 250, "makeup", 2)),
            Preset("Vocal", V("threshold", -20, "ratio", 3.5, "knee", 6, "attack", 5, "release", 120, "makeup", 4)),
            Preset("Dialogue leveller", V("threshold", -24, "ratio", 4, "knee", 10, "attack", 10, "release", 300, "makeup", 6)),
            Preset("Music glue", V("threshold", -14, "ratio", 2, "knee", 6, "attack", 30, "release", 200, "makeup", 2)),
            Preset("Drum punch", V("threshold", -16, "ratio", 4, "knee", 3, "attack", 25, "release", 80, "makeup", 3)),
            Preset("Heavy squash", V("threshold", -30, "ratio", 10, "knee", 2, "attack", 1, "release", 60, "makeup", 10)),
            Preset("Limiter (-1 dB)", V("threshold", -1, "ratio", 20, "knee", 0, "attack", 0.1, "release", 50, "makeup", 0)),
            Preset("Broadcast", V("threshold", -22, "ratio", 5, "knee", 8, "attack", 3, "release", 200, "makeup", 7)),
        },

        "graphic" => new()
        {
            Preset("Flat", V()),
            Preset("Bass boost", V("g0", 6, "g1", 5, "g2", 3, "g3", 1)),
            Preset("Treble boost", V("g6", 1, "g7", 3, "g8", 5, "g9", 6)),
            Preset("Loudness (smile)", V("g0", 6, "g1", 4, "g2", 2, "g4", -1, "g5", -2, "g6", -1, "g7", 2, "g8", 4, "g9", 5)),
            Preset("Vocal presence", V("g0", -4, "g1", -3, "g2", -1, "g5", 2, "g6", 3, "g7", 3, "g8", 1)),
            Preset("Rock", V("g0", 4, "g1", 3, "g2", 1, "g4", -1, "g5", -1, "g7", 2, "g8", 3, "g9", 3)),
            Preset("Acoustic", V("g1", 2, "g2", 1, "g4", 1, "g6", 2, "g7", 2, "g8", 1)),
            Preset("Telephone", V("g0", -12, "g1", -12, "g2", -8, "g3", -2, "g5", 4, "g6", 3, "g8", -10, "g9", -12)),
            Preset("Small speaker", V("g0", -12, "g1", -9, "g2", -4, "g5", 2, "g6", 2)),
        },

        _ => new(),
    };

    // ── The user's own presets ─────────────────────────────────
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "VellaVia", "effect-presets.json");

    private static void LoadUser()
    {
        if (_user != null) return;
        // Set before reading, so a missing, unreadable or malformed file leaves an empty set
        // rather than null. Any read failure is never retried.
        _user = new Dictionary<string, List<EffectPreset>>();
        try
        {
            if (File.Exists(FilePath))
            {
                var read = JsonSerializer.Deserialize<Dictionary<string, List<EffectPreset>>>(
                    File.ReadAllText(FilePath));
                // A file holding JSON null deserializes to null; the empty set is kept then.
                if (read != null) _user = read;
            }
        }
        catch { _readFailed = true; }
        // Every preset that comes from the file counts as the user's, whatever the file says.
        foreach (var list in _user.Values)
            foreach (var p in list) p.IsUser = true;
    }

    private static void SaveUser()
    {
        // Presets saved after a failed read stay in memory only, so the stored ones survive.
        if (_readFailed) return;
        try
        {
            // Creating a folder that already exists does nothing. The whole dictionary is
            // rewritten on every save.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_user,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public static List<EffectPreset> User(string kind)
    {
        LoadUser();
        // Returns a sorted copy; the stored list keeps insertion order.
        return _user!.TryGetValue(kind, out var list)
            ? list.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList()
            : new List<EffectPreset>();
    }

    public static void SaveUserPreset(string kind, string name, Dictionary<string, double> values)
    {
        LoadUser();
        if (!_user!.TryGetValue(kind, out var list))
        {
            list = new List<EffectPreset>();
            _user[kind] = list;
        }
        // Names match ignoring case, so saving "Warm" replaces "warm" and the new spelling is
        // kept.
        list.RemoveAll(p => string.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase));
        // Values are copied, so later edits to the caller's dictionary don't change the saved
        // preset.
        list.Add(new EffectPreset { Name = name, Values = new Dictionary<string, double>(values), IsUser = true });
        SaveUser();
    }

    public static void DeleteUserPreset(string kind, string name)
    {
        LoadUser();
        // A kind with no presets writes nothing. A name that isn't found still rewrites the file.
        if (_user!.TryGetValue(kind, out var list))
        {
            list.RemoveAll(p => string.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase));
            SaveUser();
        }
    }
}

// ─────────────────────────────────────────────────────────────────────────────
// VellaVia.exe holds the connection to the playback engine (EngineLink.cs explains what
// that is and why it exists). EngineClient is that end of it:
//
//   - It STARTS the engine if there is none running, so nobody has to
//     remember to open a process.
//   - When it connects it asks the engine for its state; the engine answers
//     with the sounds it is still playing, and EngineClient hands them to the
//     app, which rebuilds the mixer around voices that never stopped.
//   - If the link drops it reconnects quietly every few seconds and sends the
//     engine the sounds the app is playing.
// ─────────────────────────────────────────────────────────────────────────────
public sealed class EngineVoiceState
{
    /// <summary>
    /// Defaults for a voice the engine reports without those fields.
    /// </summary>
    public string Engine = "cues";
    public string CueId = "";
    public double Elapsed;
    public int Pass = 1;
    public bool Paused;
    public bool Panicked;
    public bool Released;
}

public sealed class EngineClient : IEngineMirror, IDisposable
{
    private readonly string _exePath;
    private readonly System.Threading.SynchronizationContext? _ui;

    private System.IO.Pipes.NamedPipeClientStream? _pipe;
    private volatile bool _closing;
    private volatile bool _reconnecting;
    private DateTime _nextCheck;
    private DateTime _nextDataCheck;
    private bool _reattachDone; // handed back (or collected) during re-attach

    public bool Connected
    {
        get { return _pipe != null && _pipe.IsConnected; }
    }

    // Sounds the engine said it was still playing when VellaVia.exe connected.
    // Only the startup code reads this, once, and hands it to the app.
    public List<EngineVoiceState>? PendingVoices { get; private set; }

    public void ClearPending()
    {
        // Settles the re-attach question early, so AwaitingReattach turns false before its 30
        // seconds run out.
        PendingVoices = null; _reattachDone = true;
    }

    // True while no one has decided what to do with recovered sounds yet. The
    // app must not mirror its (nearly empty) state at the engine first — that
    // would destroy exactly what re-attach protects. The window is bounded:
    // 30s after this client started, the question counts as settled.
    private readonly DateTime _startedUtc = DateTime.UtcNow;
    public bool AwaitingReattach
    { get { return !_reattachDone && (DateTime.UtcNow - _startedUtc) < TimeSpan.FromSeconds(30); } }

    // Make BOTH engines' mirroring go away until the recovery is resolved:
    // without this a newly swapped-in AudioEngine would mirror its few sounds
    // OVER the recovered ones on the way in. Disposing the result restores it.
    public IDisposable? KeepEngineSounds(AudioEngine cues, AudioEngine hits)
    {
        // Null outside the re-attach window; callers must allow for it.
        if (!AwaitingReattach) return null;
        var a = cues.WithoutMirror();
        var b = hits.WithoutMirror();
        return new BothRestore(a, b);
    }
    private sealed class BothRestore : IDisposable
    {
        private readonly IDisposable _a, _b;
        public BothRestore(IDisposable a, IDisposable b) { _a = a; _b = b; }
        /// <summary>
        /// Restores in the reverse order of acquisition.
        /// </summary>
        public void Dispose() { _b.Dispose(); _a.Dispose(); }
    }

    public event Action<string>? Problem;
    public event Action? Reconnected;

    // D17 — the mirror is W5's single outbound choke point; writing its
    // commands happens on ONE dedicated thread. Everything EngineClient sends
    // is built on the UI thread (JSON, string work, field snapshots) and
    // ENQUEUED — the producer side is non-blocking; the consumer thread does the
    // write, so a stalled pipe can never freeze the board's timer. The pipe is
    // bound to each queued item, so a command built for a dead pipe dies with
    // it instead of landing on the next engine's stream.
    private readonly System.Collections.Concurrent.BlockingCollection<(System.IO.Pipes.NamedPipeClientStream pipe, byte[] bytes)> _outbox
        = new System.Collections.Concurrent.BlockingCollection<(System.IO.Pipes.NamedPipeClientStream, byte[])>();

    /// <summary>
    /// An empty string never equals a serialized object, so the first master message is always
    /// sent. Resetting it to empty forces a full resend.
    /// </summary>
    private string _lastMaster = "";
    /// <summary>
    /// Keyed by cue id alone, across both engines. A "fire" records its data here too, so the next
    /// update tick doesn't resend material the engine already holds.
    /// </summary>
    private readonly Dictionary<string, string> _lastData = new Dictionary<string, string>(StringComparer.Ordinal);
    private DateTime _nextReconnect = DateTime.MinValue;

    private EngineClient(string exePath)
    {
        _exePath = exePath;
        // Captures the constructing thread's context. Build this on the UI thread, or Post runs
        // handlers inline on the reader thread.
        _ui = System.Threading.SynchronizationContext.Current;
        // Background, so it never keeps the process alive. It blocks on the queue, and nothing
        // here completes adding, so it lives as long as the process.
        var writer = new System.Threading.Thread(WriteLoop) { IsBackground = true, Name = "VellaVia engine send", Priority = System.Threading.ThreadPriority.AboveNormal };
        writer.Start();
    }

    private void WriteLoop()
    {
        foreach (var item in _outbox.GetConsumingEnumerable())
        {
            try
            {
                // Items bound to a pipe that has since disconnected are dropped, not written to a
                // newer one.
                if (item.pipe.IsConnected)
                    item.pipe.Write(item.bytes, 0, item.bytes.Length);
            }
            catch (Exception ex)
            {
                // The engine pipe going away is routine (crash / restart).
                // The mirror cannot make noise either way.
                if (!_closing) Log.Warn("Protected playback: a command couldn't reach the engine.", ex);
            }
        }
    }

    // Quit's one synchronous moment: give the consumer a bounded window to push
    // the "quit" out. Commands still queued after it are moot — the engine is
    // exiting.
    private void DrainOutbox(int maxMs)
    {
        var until = DateTime.UtcNow.AddMilliseconds(maxMs);
        while (_outbox.Count > 0 && DateTime.UtcNow < until)
            System.Threading.Thread.Sleep(10);
    }

    // Returns null when the engine is out of reach. Eight seconds gives a
    // machine that has just come off booting room for the engine to finish
    // opening; after that the app simply plays for itself.
    public static EngineClient Start(string exePath)
    {
        var client = new EngineClient(exePath);
        return client.Connect(launch: true, waitMs: 8000) ? client : null;
    }

    private bool Connect(bool launch, int waitMs)
    {
        try
        {
            // A running engine gets 400 ms to answer before a new one is launched.
            if (TryConnect(timeoutMs: 400)) return true;
            if (!launch) return false;

            LaunchEngine();

            // Total wait is about waitMs plus one last connect attempt of up to 500 ms. Every
            // failed attempt disposes its own pipe.
            var deadline = DateTime.UtcNow.AddMilliseconds(waitMs);
            while (DateTime.UtcNow < deadline)
            {
                if (TryConnect(timeoutMs: 500)) return true;
                System.Threading.Thread.Sleep(150);
            }
            Log.Warn("Protected playback: the playback engine didn't answer; the app plays the show itself.");
            return false;
        }
        catch (Exception ex)
        {
            Log.Warn("Protected playback: the playback engine couldn't be reached.", ex);
            return false;
        }
    }

    private bool TryConnect(int timeoutMs)
    {
        var pipe = new System.IO.Pipes.NamedPipeClientStream(".", EngineLink.PipeName,
            System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.Asynchronous);
        try { pipe.Connect(timeoutMs); }
        catch { pipe.Dispose(); return false; }

        // Every connected pipe gets its own reader thread. The "state" request is the first
        // command queued for it, and its reply fills PendingVoices.
        _pipe = pipe;
        new System.Threading.Thread(() => ReadLoop(pipe)) { IsBackground = true, Name = "VellaVia engine link" }.Start();
        Send(new System.Text.Json.Nodes.JsonObject { ["type"] = "state" });
        Log.Info("Protected playback: connected to the playback engine.");
        return true;
    }

    private void LaunchEngine()
    {
        var psi = new System.Diagnostics.ProcessStartInfo(EngineLink.EngineExe(_exePath), "--engine")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // The engine runs from the folder holding the exe; with no folder part, the current
        // directory is used.
        psi.WorkingDirectory = System.IO.Path.GetDirectoryName(_exePath) ?? "";
        // The process handle is released at once; the engine is not tracked from here and runs on
        // its own.
        System.Diagnostics.Process.Start(psi)?.Dispose();
        Log.Info("Protected playback: started the playback engine.");
    }

    private void ReadLoop(System.IO.Pipes.NamedPipeClientStream pipe)
    {
        try
        {
            EngineLink.ReadMessages(pipe, msg => Post(() => Handle(msg)));
        }
        catch (Exception ex)
        {
            if (!_closing) Log.Warn("Protected playback: the link to the engine failed.", ex);
        }
        if (!_closing)
        {
            Log.Warn("Protected playback: the playback engine went away; starting it again.");
            // Drop the dead pipe on the UI thread; the next tick reconnects.
            Post(() => { if (ReferenceEquals(_pipe, pipe)) _pipe = null; _nextReconnect = DateTime.MinValue; });
        }
    }

    private void Post(Action a)
    {
        // Without a captured context the action runs right away on the calling thread.
        if (_ui != null) _ui.Post(_ => a(), null);
        else a();
    }

    // ── The engine talks back ─────────────────────────────────
    private void Handle(System.Text.Json.JsonElement msg)
    {
        switch (EngineLink.Str(msg, "type"))
        {
            case "hello":
                // Any version other than 1 is only reported; the link stays open.
                if ((int)EngineLink.Num(msg, "version") != 1)
                {
                    Problem?.Invoke("The playback engine running is another version of VellaVia. "
                        + "Close everything and start VellaVia again.");
                    return;
                }
                break;

            case "state":
                // The reply to "state": the sounds the engine is still playing.
                var voices = new List<EngineVoiceState>();
                // A missing or non-array "voices" still replaces PendingVoices with an empty list:
                // the engine answered and plays nothing. Null means no answer yet.
                if (msg.TryGetProperty("voices", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
                    foreach (var v in arr.EnumerateArray())
                        voices.Add(new EngineVoiceState
                        {
                            Engine = EngineLink.Str(v, "engine"),
                            CueId = EngineLink.Str(v, "cue"),
                            Elapsed = EngineLink.Num(v, "elapsed"),
                            Pass = Math.Max(1, (int)EngineLink.Num(v, "pass", 1)),
                            Paused = EngineLink.Bool(v, "paused"),
                            Panicked = EngineLink.Bool(v, "panicked"),
                            Released = EngineLink.Bool(v, "released"),
                        });
                PendingVoices = voices; // the startup code decides whether these are ours
                break;

            case "error":
                var text = EngineLink.Str(msg, "text");
                Log.Warn("Playback engine: " + text);
                Problem?.Invoke(text);
                break;
        }
    }

    // Sends are only enqueued here; the writer thread does the pipe write.
    public void Send(System.Text.Json.Nodes.JsonObject command)
    {
        // Reads _pipe once, so a concurrent reset can't change the pipe between the check and the
        // enqueue. While disconnected, commands are dropped silently.
        var pipe = _pipe;
        if (pipe == null || !pipe.IsConnected) return;
        try
        {
            if (!_outbox.IsAddingCompleted)
                _outbox.Add((pipe, EngineLink.Encode(command)));
            // Once the engine holds a voice's material, the periodic updates
            // carry only what changed — resending a large sample block every
            // few tenths of a second would swamp the very pipe it rides in on.
            // Any byte difference re-sends; identical data costs one string
            // compare.
            if (command["op"]?.GetValue<string>() == "fire" && command["cue"] != null && command["data"] != null)
                _lastData[command["cue"]!.GetValue<string>()] = command["data"]!.ToJsonString();
        }
        catch (Exception ex)
        {
            Log.Warn("Protected playback: a command couldn't reach the engine.", ex);
        }
    }

    // Called on every tick of the board's own timer while the operator holds
    // Protected Cart Playback. Sends only what changed.
    public void Tick(MasterBus master, AudioEngine cues, AudioEngine hits)
    {
        if (!Connected)
        {
            Reconnect(cues, hits);
            return;
        }

        var now = DateTime.UtcNow;
        // Master levels are compared at most every 100 ms, and voice data at most every 300 ms,
        // however fast the board's timer runs. The two gates are independent.
        if (now < _nextCheck) return;
        _nextCheck = now.AddMilliseconds(100);

        var ids = new System.Text.Json.Nodes.JsonArray();
        foreach (var c in master.Duckers()) ids.Add(c.CueId);

        var msg = new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "master",
            ["masterDb"] = master.MasterDb,
            ["dimDb"] = master.DimDb,
            ["dim"] = master.DimActive,
            ["mute"] = master.Muted,
            ["duckers"] = ids,
        };
        // The whole message is compared. Any change, including the set or order of duckers,
        // resends all of it.
        string sig = msg.ToJsonString();
        if (sig != _lastMaster)
        {
            _lastMaster = sig;
            Send(msg);
        }

        // Voice data: voices that disappear are simply not mentioned. These
        // sends can carry sample blocks, so they are checked less often.
        if (now < _nextDataCheck) return;
        _nextDataCheck = now.AddMilliseconds(300);

        // Both engines' voices — the Hit Board's, too (D19).
        foreach (var (engine, ae) in new[] { ("cues", cues), ("hits", hits) })
        {
            foreach (var v in ae.ActiveVoices)
            {
                string cueId = v.Cue.CueId;
                System.Text.Json.Nodes.JsonNode data = EngineMirrorData.Of(v.Cue);
                string dataSig = data.ToJsonString();
                if (_lastData.TryGetValue(cueId, out var prev) && prev == dataSig) continue;
                _lastData[cueId] = dataSig;
                Send(new System.Text.Json.Nodes.JsonObject
                {
                    ["op"] = "update",
                    ["engine"] = engine,
                    ["cue"] = cueId,
                    ["data"] = data,
                });
            }
        }
    }

    // ── Reconnecting after the link dropped ───────────────────
    private void Reconnect(AudioEngine cues, AudioEngine hits)
    {
        // _reconnecting stops overlapping attempts. _nextReconnect spaces attempts at least 3
        // seconds apart, counted from when each one starts.
        if (_closing || _reconnecting || DateTime.UtcNow < _nextReconnect) return;
        _reconnecting = true;
        _nextReconnect = DateTime.UtcNow.AddSeconds(3);

        // Runs off the UI thread, because Connect may launch the engine and poll for up to 4
        // seconds.
        System.Threading.Tasks.Task.Run(() =>
        {
            bool ok = false;
            try { ok = Connect(launch: true, waitMs: 4000); } catch { }

            Post(() =>
            {
                // Cleared on the UI thread whether or not the attempt worked, so a failure is
                // simply retried on a later Tick.
                _reconnecting = false;
                if (!ok) return;

                // Send the engine every voice the app is playing, at its
                // current position, paused or panicked as it is.
                PendingVoices = null;
                _lastMaster = "";
                _lastData.Clear();
                foreach (var (engine, ae) in new[] { ("cues", cues), ("hits", hits) })
                {
                    foreach (var v in ae.ActiveVoices)
                    {
                        Send(new System.Text.Json.Nodes.JsonObject
                        {
                            ["op"] = "fire",
                            ["engine"] = engine,
                            ["cue"] = v.Cue.CueId,
                            ["sec"] = v.Elapsed.TotalSeconds,
                            ["pass"] = v.CurrentPass,
                            ["device"] = ae.DeviceNumber,
                            ["layout"] = (int)ae.Layout,
                            ["data"] = EngineMirrorData.Of(v.Cue),
                        });
                        // Pause and panic are queued after the fire for the same voice, so the
                        // engine already has the voice when they arrive.
                        if (v.IsPaused)
                            Send(new System.Text.Json.Nodes.JsonObject
                                { ["op"] = "voicePause", ["engine"] = engine, ["cue"] = v.Cue.CueId, ["sec"] = 0 });
                        if (v.Panicked)
                            Send(new System.Text.Json.Nodes.JsonObject
                                { ["op"] = "voicePanic", ["engine"] = engine, ["cue"] = v.Cue.CueId, ["sec"] = 1.0 });
                    }
                }
                Log.Info("Protected playback: the engine is back and has the sounds that were playing.");
                Reconnected?.Invoke();
            });
        });
    }

    // The engine's settings live in its own process, so they are resent
    // whenever the audio setup changes.
    public void Configure()
    {
        Send(new System.Text.Json.Nodes.JsonObject { ["type"] = "configure" });
    }

    // Asking the engine to quit, then closing the link.
    public void Quit()
    {
        var pipe = _pipe;
        if (pipe != null && pipe.IsConnected)
            _outbox.Add((pipe, EngineLink.Encode(new System.Text.Json.Nodes.JsonObject { ["type"] = "quit" })));
        // The one deliberately blocking moment: give the consumer a bounded
        // window to push the queue out before VellaVia.exe stops talking.
        DrainOutbox(1000);
        // Set only after the drain, so write failures during the drain are still logged. From here
        // on, the reader ending doesn't log or schedule a reconnect.
        _closing = true;
        // DrainOutbox returns once the queue is empty, and an item leaves the queue before the
        // writer thread has finished writing it. This pause gives that last write, normally the
        // "quit", time to land before the pipe is disposed under it.
        try { System.Threading.Thread.Sleep(100); _pipe?.Dispose(); } catch { }
        _pipe = null;
    }

    public void Dispose()
    {
        _closing = true;
        // Sends no "quit"; only the link is closed.
        try { _pipe?.Dispose(); } catch { }
        _pipe = null;
    }
}
