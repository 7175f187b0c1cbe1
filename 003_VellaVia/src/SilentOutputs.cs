using System.Diagnostics;
using NAudio.Wave;

namespace VellaVia;

/// <summary>
/// The ears off: an engine given these outputs plays every voice silently, so the whole
/// show — levels, timing, Fade and Panic — runs with no audio device at all. A single
/// clock thread, owned by the output, advances every playback.
/// </summary>
public sealed class SilentOutputs : IAudioOutputs
	{
	readonly object _lock = new();
	readonly List<SilentPlayback> _playing = new();
	Thread? _thread;

	public bool HasMainBus => true;

	public IPlaybackOutput Open(ISampleProvider source, int deviceNumber,
		bool useMain, int latencyMs = 100)
		{
		EnsureThread();
		return new SilentPlayback(this, source);
		}

	/// <summary>
	/// The Contains check keeps a second Play from ticking a playback twice per run.
	/// </summary>
	internal void Add(SilentPlayback p) { lock (_lock) { if (!_playing.Contains(p)) _playing.Add(p); } }
	internal void Remove(SilentPlayback p) { lock (_lock) _playing.Remove(p); }

	void EnsureThread()
		{
		// Started on the first Open. It never exits and ends with the process as a background
		// thread.
		if (_thread != null) return;
		_thread = new Thread(Run) { IsBackground = true, Name = "VellaVia silent show clock", Priority = ThreadPriority.AboveNormal };
		_thread.Start();
		}

	void Run()
		{
		long prev = Stopwatch.GetTimestamp();
		while (true)
			{
			// The elapsed time is measured, not assumed, so sleep jitter doesn't change the pace.
			Thread.Sleep(5);
			long now = Stopwatch.GetTimestamp();
			double dt = (now - prev) / (double)Stopwatch.Frequency;
			prev = now;
			SilentPlayback[] snapshot;
			// A snapshot, so Advance can remove its own playback without the list changing
			// mid-iteration.
			lock (_lock) snapshot = _playing.ToArray();
			foreach (var p in snapshot) p.Advance(dt);
			}
		}
	}

/// <summary>
/// One silent playback. The shared tick turns elapsed wall-clock time into a credit of
/// frames; the source is read in 10 ms windows while the credit lasts, and at most 200 ms
/// of credit is carried over, so a stalled clock never catches up in one burst.
/// </summary>
internal sealed class SilentPlayback : IPlaybackOutput
	{
	readonly SilentOutputs _owner;
	readonly ISampleProvider _source;
	readonly System.Threading.SynchronizationContext? _ui;
	readonly int _frameRate, _channels;
	double _credit;
	volatile PlaybackState _state;
	int _raised;

	public SilentPlayback(SilentOutputs owner, ISampleProvider source)
		{
		_owner = owner;
		_source = source;
		_ui = System.Threading.SynchronizationContext.Current;
		_frameRate = Math.Max(1, source.WaveFormat.SampleRate);
		_channels = Math.Max(1, source.WaveFormat.Channels);
		}

	public event Action<Exception?>? Stopped;

	public PlaybackState State => _state;
	/// <summary>
	/// Once Stopped has been raised, Play does nothing; a finished playback never restarts.
	/// </summary>
	public void Play() { if (_raised != 0) return; _state = PlaybackState.Playing; _owner.Add(this); }
	public void Pause() { if (_state == PlaybackState.Playing) _state = PlaybackState.Paused; }
	public void Stop() { _state = PlaybackState.Stopped; _owner.Remove(this); End(null); }

	float[] _buf = new float[4096];

	internal void Advance(double seconds)
		{
		if (_state != PlaybackState.Playing) return;
		_credit += seconds * _frameRate;
		// At 48000 Hz a window is 480 frames and at 44100 it is 441; below 6400 Hz the 64-frame
		// floor holds.
		int window = Math.Max(64, _frameRate / 100);      // 10 ms at a time
		while (_credit >= window && _state == PlaybackState.Playing)
			{
			int n = window * _channels;
			if (_buf.Length < n) _buf = new float[n];
			int got;
			try { got = _source.Read(_buf, 0, n); }
			catch (Exception ex) { _state = PlaybackState.Stopped; _owner.Remove(this); End(ex); return; }
			_credit -= window;
			// A short read means the source has ended.
			if (got < n) { _state = PlaybackState.Stopped; _owner.Remove(this); End(null); return; } // ran out
			}
		// At 48000 Hz the cap is 9600 frames.
		if (_credit > _frameRate * 0.2) _credit = _frameRate * 0.2;    // 200 ms max catch-up per run
		}

	void End(Exception? ex)
		{
		// Stopped is raised at most once, whether from Stop, a read error or the source ending.
		if (Interlocked.Exchange(ref _raised, 1) != 0) return;
		// Posted to the context captured when the playback was made, if there was one.
		if (_ui != null) _ui.Post(_ => Stopped?.Invoke(ex), null);
		else Stopped?.Invoke(ex);
		}

	/// <summary>
	/// Unlike Stop, Dispose never raises Stopped.
	/// </summary>
	public void Dispose() { _state = PlaybackState.Stopped; _owner.Remove(this); }
	}
