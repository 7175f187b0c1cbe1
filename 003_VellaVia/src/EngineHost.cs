using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VellaVia;

/// <summary>
/// The playback engine: sounds play here, in a process of their own, so the editing app
/// can be closed — or have crashed — without any of them stopping. It holds the two
/// Audio‑Engines (cues and quick hits) and the Master‑Bus, and talks to the app over a
/// pipe. It quits on the app's command, or — being told nothing — quits itself once idle
/// a minute.
/// </summary>
public sealed class EngineHost
	{
	/// <summary>
	/// Everything below that isn't readonly is only touched by work posted to this context. The
	/// pipe thread and the idle timer post to it and never act directly.
	/// </summary>
	private readonly SynchronizationContext _loop;
	private readonly Func<string?> _configureAudio;
	private readonly Action _exit;

	private readonly AudioEngine _cues;
	private readonly AudioEngine _hits;
	private readonly MasterBus _master = new();
	/// <summary>
	/// Keyed by cue id, compared ordinally. Raw is the exact settings text last seen, so an
	/// identical resend reuses the same CueItem.
	/// </summary>
	private readonly Dictionary<string, (string Raw, CueItem Item)> _items =
		new(StringComparer.Ordinal);
	/// <summary>
	/// Send may be called from the pipe thread and from the loop. The lock keeps two messages'
	/// bytes from interleaving.
	/// </summary>
	private readonly object _writeLock = new();

	/// <summary>
	/// Set by the pipe thread and read on the loop. Null means no app is connected, which counts
	/// toward idling.
	/// </summary>
	private NamedPipeServerStream? _client;
	private System.Threading.Timer? _idleTimer;
	private bool _configurePending;
	/// <summary>
	/// Written on the loop by Shutdown and read by the pipe thread's loop.
	/// </summary>
	private volatile bool _running = true;
	private DateTime _idleSince = DateTime.UtcNow;

	public EngineHost(SynchronizationContext loop, Func<string?> configureAudio, Action exit)
		{
		_loop = loop;
		_configureAudio = configureAudio;
		_exit = exit;
		_cues = new AudioEngine(_master, DuckRole.Playlist);
		_hits = new AudioEngine(_master, DuckRole.QuickHit);
		}

	/// <summary>True when this process should carry on as the engine.</summary>
	public bool Start()
		{
		// One engine at a time: another is running? Step back — its sounds are still there.
		int existing = EngineLink.EnginePid();
		// Our own id is excluded, so a file left naming this process never makes it step back. A
		// recorded id whose process has exited counts as no engine.
		if (existing != 0 && existing != Environment.ProcessId && ProcessAlive(existing))
			{
			Log.Info($"Playback engine: one is already running ({existing}); this one closes.");
			return false;
			}

		// A failed write only costs the next starter its one-engine check, so start-up carries on.
		try { File.WriteAllText(EngineLink.PidFile, Environment.ProcessId.ToString()); }
		catch (Exception ex) { Log.Warn("Playback engine: its process id couldn't be written.", ex); }

		// A socket file left behind by an engine that crashed would block the pipe.
		if (!OperatingSystem.IsWindows())
			{
			try
				{
				// This is the socket path the pipe uses outside Windows. It has to be gone before
				// the new server can bind.
				string socket = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + EngineLink.PipeName);
				if (File.Exists(socket)) File.Delete(socket);
				}
			catch { }
			}

		// A configure problem is only logged; the engine starts regardless.
		string? problem = _configureAudio?.Invoke();
		if (problem != null) Log.Warn("Playback engine: " + problem, null);

		new Thread(Listen) { IsBackground = true, Name = "VellaVia engine pipe" }.Start();
		// The timer fires on a pool thread, so CheckIdle is posted to run alongside the message
		// handlers. Ticks come every 5 s, so the one-minute close can land up to about 5 s late.
		_idleTimer = new System.Threading.Timer(
			_ => _loop.Post(_ => CheckIdle(), null), null, 5000, 5000);
		Log.Info("Playback engine started.");
		return true;
		}

	static bool ProcessAlive(int pid)
		{
		try
			{
			using var p = System.Diagnostics.Process.GetProcessById(pid);
			return !p.HasExited;
			}
		catch { return false; }
		}

	void Listen()
		{
		while (_running)
			{
			NamedPipeServerStream? pipe = null;
			try
				{
				// One instance: a single app connection at a time. The next server is made only
				// after this one is disposed.
				pipe = new NamedPipeServerStream(EngineLink.PipeName, PipeDirection.InOut, 1,
					PipeTransmissionMode.Byte, EngineLink.PipeOptions);
				pipe.WaitForConnection();
				_client = pipe;
				Log.Info("Playback engine: the app connected.");
				Send(new JsonObject
					{ ["type"] = "hello", ["version"] = EngineLink.ProtocolVersion, ["build"] = BuildInfo.Version });
				// Returns when the app closes its end. Messages are handled on the loop in arrival
				// order.
				EngineLink.ReadMessages(pipe, msg => _loop.Post(_ => Handle(msg), null));
				}
			catch (Exception ex)
				{
				if (_running) Log.Warn("Playback engine: the connection failed.", ex);
				// The pause keeps a failing create or connect from spinning.
				Thread.Sleep(500);
				}
			finally
				{
				_client = null;
				try { pipe?.Dispose(); } catch { }
				// Posted so _idleSince is only written on the loop. The idle minute counts from
				// the disconnect.
				_loop.Post(_ => { _idleSince = DateTime.UtcNow; }, null);
				if (_running) Log.Info("Playback engine: the app went away; sounds playing carry on.");
				}
			}
		}

	void Send(JsonObject msg)
		{
		// Copied once, because the pipe thread can null _client between the check and the write.
		NamedPipeServerStream? pipe = _client;
		if (pipe == null || !pipe.IsConnected) return;
		// Failures are logged, not thrown, so an app that vanished never breaks a handler.
		try { EngineLink.WriteMessage(pipe, msg, _writeLock); }
		catch (Exception ex) { Log.Warn("Playback engine: a message to the app couldn't be sent.", ex); }
		}

	// === grace ===
	/// <summary>An audio device is configured once no sound is playing — a device change
	/// never moves a sound that is already sounding.</summary>
	void ConfigureNow()
		{
		_configurePending = false;
		string? problem = _configureAudio?.Invoke();   // app settings are already applied
		if (problem != null)
			Send(new JsonObject { ["type"] = "error", ["text"] = problem });
		}

	void CheckIdle()
		{
		bool playing = _cues.IsPlaying || _hits.IsPlaying;
		// A held-back device change is applied at the first tick where neither engine plays.
		if (_configurePending && !playing) ConfigureNow();
		// Either condition resets the clock. Example: the app leaves while a 30 s cue still has 30
		// s to run; the engine closes roughly 90–95 s after the disconnect.
		if (_client != null || playing) { _idleSince = DateTime.UtcNow; return; }
		// No app, and nothing of its going — after a minute there is nothing left to do.
		if ((DateTime.UtcNow - _idleSince).TotalSeconds >= 60)
			{
			Log.Info("Playback engine: no app and nothing playing for a minute; closing.");
			Shutdown();
			}
		}

	void Shutdown()
		{
		// Cleared first so the pipe thread stops looping and stops logging disconnects.
		_running = false;
		_idleTimer?.Dispose();
		try { _cues.StopAll(); _hits.StopAll(); _cues.Dispose(); _hits.Dispose(); }
		catch { }
		// The pid file is removed only while it still names this process, so another engine's
		// record is left alone.
		try { if (EngineLink.EnginePid() == Environment.ProcessId) File.Delete(EngineLink.PidFile); }
		catch { }
		_exit();
		}

	AudioEngine EngineFor(JsonElement msg)
		=> EngineLink.Str(msg, "engine") == "hits" ? _hits : _cues;

	CueItem? ItemFor(JsonElement msg)
		{
		string id = EngineLink.Str(msg, "cue");
		return id.Length > 0 && _items.TryGetValue(id, out var rec) ? rec.Item : null;
		}

	// === messages ===
	void Handle(JsonElement msg)
		{
		string type = EngineLink.Str(msg, "type");
		// A message with "type" is a control message. Play operations carry "op" instead, and an
		// unknown or empty op matches no case.
		if (type.Length > 0) { HandleControl(type, msg); return; }

		AudioEngine engine = EngineFor(msg);
		string op = EngineLink.Str(msg, "op");
		double sec = EngineLink.Num(msg, "sec");
		try
			{
			// These two build the cue from the message themselves, so they run before the id
			// lookup.
			if (op == "fire") { Fire(engine, msg, sec); return; }
			if (op == "update") { Update(msg); return; }

			CueItem? item = ItemFor(msg);          // unknown ids are ignored
			Voice? voice = item == null ? null : engine.GetVoice(item);
			switch (op)
				{
				case "restart": if (item != null) engine.Restart(item); break;
				case "stop": if (item != null) engine.StopCue(item); break;
				case "stopAllExcept": engine.StopAllExcept(item); break;
				case "fadeAllExcept": engine.FadeOutAllExcept(item, sec); break;
				case "panic": if (item != null) engine.PanicCue(item, sec); break;
				case "panicAll": engine.PanicAll(sec); break;
				case "pause": if (item != null) engine.PauseCue(item); break;
				case "resume": if (item != null) engine.ResumeCue(item); break;
				case "pauseAll": engine.PauseAll(sec); break;
				case "resumeAll": engine.ResumeAll(sec); break;
				case "stopAll": engine.StopAll(); break;
				case "releaseDevamp": voice?.ReleaseDevamp(); break;
				case "voiceRestart": voice?.Restart(); break;
				case "voicePause": voice?.Pause(sec); break;
				case "voiceResume": voice?.ResumePlayback(sec); break;
				case "voiceStop": voice?.StopPlayback(); break;
				case "voiceEnd": voice?.EndNaturally(); break;
				case "voicePanic": voice?.Panic(sec); break;
				}
			}
		catch (Exception ex)
			{
			// The failing op is logged and reported with its cue id. The loop goes on with the
			// next message.
			Log.Warn($"Playback engine: \"{op}\" failed.", ex);
			Send(new JsonObject
				{ ["type"] = "error", ["text"] = ex.Message, ["cue"] = EngineLink.Str(msg, "cue") });
			}
		}

	void Fire(AudioEngine engine, JsonElement msg, double sec)
		{
		if (!msg.TryGetProperty("data", out var data)) return;
		string id = EngineLink.Str(msg, "cue");
		CueItem? item = ItemFromData(id, data, engine);
		if (item == null) return;

		// Device and layout are engine-wide and stay set for later fires on this engine. Missing
		// fields give device -1 and layout 0.
		engine.DeviceNumber = (int)EngineLink.Num(msg, "device", -1);
		engine.Layout = (SpeakerLayout)(int)EngineLink.Num(msg, "layout", 0);
		// A pass is truncated and at least 1: 2.7 gives 2, and 0 or a negative gives 1.
		engine.Fire(item, sec, Math.Max(1, (int)EngineLink.Num(msg, "pass", 1)));
		}

	/// <summary>"update" carries freshly saved settings for a cue: they are adopted in place
	/// when the file didn't change; otherwise any playback of the old cue stops and the cue
	/// is built fresh.</summary>
	void Update(JsonElement msg)
		{
		if (!msg.TryGetProperty("data", out var data)) return;
		// With no engine passed, this only records or refreshes the cue; nothing plays.
		ItemFromData(EngineLink.Str(msg, "cue"), data, null);
		}

	/// <summary>The cue a message carries, built once per distinct settings text and kept by
	/// id. A changed file stops any voice still playing that cue before it is built fresh.</summary>
	CueItem? ItemFromData(string id, JsonElement dataEl, AudioEngine? engine)
		{
		// Compared verbatim, so reordered keys or different whitespace count as a change.
		string raw = dataEl.GetRawText();
		if (id.Length > 0 && _items.TryGetValue(id, out var rec))
			{
			if (rec.Raw == raw) return rec.Item;
			var fresh = EngineMirrorData.Read(dataEl);
			// Edited in place only when the path matches (null counts as empty) and the old cue's
			// file wasn't missing. A cue with a missing file is always rebuilt.
			if (fresh != null
				&& string.Equals(fresh.FilePath ?? "", rec.Item.FilePath ?? "", StringComparison.Ordinal)
				&& !rec.Item.IsMissing)
				{
				// Same id, same file: adopt the edit in place.
				fresh.ApplyTo(rec.Item);
				_items[id] = (raw, rec.Item);
				return rec.Item;
				}
			// The file — or the cue — changed: playback from the old settings stops now;
			// the edited cue is fresh.
			_cues.StopCue(rec.Item);
			_hits.StopCue(rec.Item);
			}
		var data = EngineMirrorData.Read(dataEl);
		// Unreadable settings return null and leave the old record in place, though its playback
		// has already stopped.
		if (data == null) return null;
		var item = EngineMirrorData.Load(data);
		// Without an id, the cue is stored under whatever CueId Load gave it.
		if (id.Length > 0) item.CueId = id;
		_items[item.CueId] = (raw, item);
		return item;
		}

	void HandleControl(string type, JsonElement msg)
		{
		switch (type)
			{
			case "master":
				_master.MasterDb = EngineLink.Num(msg, "masterDb");
				// Missing fields give 0 dB master and -10 dB dim.
				_master.DimDb = EngineLink.Num(msg, "dimDb", -10);
				_master.DimActive = EngineLink.Bool(msg, "dim");
				_master.Muted = EngineLink.Bool(msg, "mute");
				// The ducker list is replaced whole on each message. Ids not yet known are
				// dropped, not remembered for later.
				_master.ClearDuckers();
				if (msg.TryGetProperty("duckers", out var list) && list.ValueKind == JsonValueKind.Array)
					foreach (var d in list.EnumerateArray())
						{
						string? id = d.ValueKind == JsonValueKind.String ? d.GetString() : null;
						if (id != null && _items.TryGetValue(id, out var rec)) _master.AddDucker(rec.Item);
						}
				break;

			case "configure":
				// Settings are reloaded now; a change while a sound plays is held back
				// to the end of that sound.
				AppSettings.Current = AppSettings.Load();
				// Settings are reloaded either way; only the device step waits for silence.
				if (_cues.IsPlaying || _hits.IsPlaying) { _configurePending = true; break; }
				ConfigureNow();
				break;

			case "state":
				Send(State());
				break;

			case "quit":
				Log.Info("Playback engine: the app closed; closing too.");
				Shutdown();
				break;
			}
		}

	JsonObject State()
		{
		var voices = new JsonArray();
		// Voices of both engines go in one list, each tagged with its engine's name.
		foreach (var (engineName, engine) in new[] { ("cues", _cues), ("hits", _hits) })
			foreach (var v in engine.ActiveVoices)
				voices.Add(new JsonObject
					{
					["engine"] = engineName,
					["cue"] = v.Cue.CueId,
					["elapsed"] = v.Elapsed.TotalSeconds,
					["pass"] = v.CurrentPass,
					["paused"] = v.IsPaused,
					["panicked"] = v.Panicked,
					["released"] = v.DevampReleased,
					});
		return new JsonObject
			{
			["type"] = "state",
			["voices"] = voices,
			["masterDb"] = _master.MasterDb,
			["dim"] = _master.DimActive,
			["mute"] = _master.Muted,
			};
		}
	}

/// <summary>A cue's own settings as a Pipe message — the same shape the app keeps on disk
/// (<see cref="CueData"/>), so nothing translates between the two.</summary>
public static class EngineMirrorData
	{
	static readonly string Anchor = Path.Combine(Path.GetTempPath(), "engine.vellavia");

	public static JsonNode? Of(CueItem item)
		=> JsonSerializer.SerializeToNode(CueData.From(item, Anchor));

	public static CueData? Read(JsonElement data)
		=> JsonSerializer.Deserialize<CueData>(data);

	public static CueItem Load(CueData data) => PlaylistDocument.LoadItem(data, Anchor);
	}
