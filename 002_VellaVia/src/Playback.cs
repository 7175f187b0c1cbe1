using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace VellaVia;

/// <summary>
/// The application's output stage, in two layers.
///
/// Layer one (per sound, <see cref="IPlaybackOutput"/>): a sound plays either on its
/// <see cref="WaveOutPlayback"/> device or contributes to the shared <see cref="BusPlayback"/> output
/// selected in Settings → Engine. Both expose what the engine needs: play, pause, stop, and the
/// NAudio state.
///
/// Layer two (<see cref="AudioOutputBus"/>): ONE output device — WASAPI shared, WASAPI exclusive or
/// ASIO (or a silent "dummy" device) — and one mixer with every sound on the Main output
/// mixed into it. The bus NEVER dies of the device: when the device disappears (cable unplugged,
/// amp off, driver gone) it keeps pumping its silent clock so sounds keep their timing, and keeps
/// trying to reopen the SAME device until it's back. When a chosen device is MISSING it plays on
/// the Windows default and moves back the moment the chosen device reappears.
/// </summary>
public sealed class WaveOutPlayback : IPlaybackOutput
{
    /// <summary>
    /// Stopped is raised at most once per output. Dispose also sets this flag, so a stop that
    /// arrives after disposal is dropped.
    /// </summary>
    private readonly NAudio.Wave.WaveOutEvent _out;
    private int _raised;

    public event Action<Exception?>? Stopped;

    public WaveOutPlayback(ISampleProvider source, int deviceNumber, int latencyMs)
    {
        _out = new NAudio.Wave.WaveOutEvent { DeviceNumber = deviceNumber, DesiredLatency = latencyMs };
        // The handler is attached before Init. If Init throws, the catch detaches it and disposes
        // the device, so a failed constructor leaves no open output or subscription behind.
        _out.PlaybackStopped += OnStopped;
        try
        {
            _out.Init(new FloatWaveProvider(source));
        }
        catch
        {
            _out.PlaybackStopped -= OnStopped;
            _out.Dispose();
            throw;
        }
    }

    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        // PlaybackStopped may arrive more than once, or after Dispose. The exchange lets only the
        // first one through.
        if (Interlocked.Exchange(ref _raised, 1) == 0)
            Stopped?.Invoke(e.Exception);
    }

    public PlaybackState State => _out.PlaybackState;
    public void Play() => _out.Play();
    public void Pause() => _out.Pause();
    public void Stop() => _out.Stop();

    public void Dispose()
    {
        // Detach first so a late PlaybackStopped from the disposal doesn't reach the engine.
        Interlocked.Exchange(ref _raised, 1);
        _out.PlaybackStopped -= OnStopped;
        try { _out.Dispose(); }
        catch (Exception ex) { Log.Warn("Closing a WaveOut output failed.", ex); }
    }
}

/// <summary>
/// A sound's contribution as an input stream of the shared bus. Paused contributions emit
/// silence, finished ones end their input, and the end is signalled at most once per sound.
/// </summary>
public sealed class BusPlayback : IPlaybackOutput
{
    private sealed class BusStream : ISampleProvider
    {
        /// <summary>
        /// Once ModeFinished is set, nothing in this class sets the mode back to playing or paused.
        /// </summary>
        public const int ModePlaying = 0, ModePaused = 1, ModeFinished = 2;
        private readonly ISampleProvider _source;
        private int _mode;        // volatile: control thread writes, audio thread reads
        private int _signalled;   // the Ended event fires at most once
        public event Action<Exception?>? Ended;

        public BusStream(ISampleProvider source) => _source = source;
        public int Mode { get => Volatile.Read(ref _mode); set => Volatile.Write(ref _mode, value); }
        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            switch (Mode)
            {
                case ModePaused:
                    // A paused stream still returns the full count, as zeros. A short read would
                    // make the mixer drop the input, and the paused sound could not resume.
                    Array.Clear(buffer, offset, count);
                    return count;
                case ModeFinished:
                    Signal(null);
                    // Returning 0 makes the mixer remove this input. Signal is a no-op if the end
                    // was already reported.
                    return 0;
            }

            int read;
            // A failing source must not throw into the mixer's reader (the device thread or the
            // silent clock). It is marked finished and reported with its exception instead.
            try { read = _source.Read(buffer, offset, count); }
            catch (Exception ex)
            {
                Log.Error("A sound on the main output failed and was stopped.", ex);
                Mode = ModeFinished;
                Signal(ex);
                return 0;
            }

            // A short read is taken as the clip's end. The partial data is still returned, and
            // later reads return 0 from the ModeFinished branch.
            if (read < count)   // the clip ended: end of this contribution
            {
                Mode = ModeFinished;
                Signal(null);
            }
            return read;
        }

        private void Signal(Exception? ex)
        {
            // The end can be reached from the audio thread and from Closing. Only the first caller
            // raises Ended.
            if (Interlocked.Exchange(ref _signalled, 1) == 0)
                Ended?.Invoke(ex);
        }
    }

    private readonly AudioOutputBus _bus;
    private readonly BusStream _stream;
    private readonly System.Threading.SynchronizationContext? _ui;
    private bool _added;
    private int _raised;

    public event Action<Exception?>? Stopped;

    public BusPlayback(AudioOutputBus bus, ISampleProvider source)
    {
        _bus = bus;
        // Captured so that Stopped reaches the engine on the creating (UI) thread. Ended fires on
        // the audio thread inside the mixer's Read.
        _ui = System.Threading.SynchronizationContext.Current;
        _stream = new BusStream(bus.Adapt(source));
        _stream.Ended += OnEnded;
        bus.Closing += OnBusClosing;
    }

    /// <summary>
    /// The bus is being rebuilt (the Engine setting changed, shutdown): finish now, without
    /// blocking on the reconfiguration.
    /// </summary>
    private void OnBusClosing()
    {
        // The mode is set first, so the mixer's next read returns 0 and the input leaves the mix.
        _stream.Mode = BusStream.ModeFinished;
        OnEnded(null);
    }

    private void OnEnded(Exception? ex)
    {
        if (_ui == null)
            RaiseOnce(ex);
        else
            _ui.Post(_ => RaiseOnce(ex), null);
    }

    private void RaiseOnce(Exception? ex)
    {
        // Stop, Ended and Closing can each try to raise Stopped, possibly via posted callbacks.
        // Only the first one does.
        if (Interlocked.Exchange(ref _raised, 1) == 0)
            Stopped?.Invoke(ex);
    }

    /// <summary>
    /// Before the first Play the input isn't in the mixer, so the state reads Stopped even though
    /// the mode is ModePlaying.
    /// </summary>
    public PlaybackState State => _stream.Mode switch
    {
        BusStream.ModePaused => PlaybackState.Paused,
        BusStream.ModeFinished => PlaybackState.Stopped,
        _ => _added ? PlaybackState.Playing : PlaybackState.Stopped,
    };

    public void Play()
    {
        // A finished contribution is never restarted. Replaying a sound needs a new BusPlayback.
        if (_stream.Mode == BusStream.ModeFinished)
            return;
        _stream.Mode = BusStream.ModePlaying;         // unpause flips the flag
        // The input is added to the mixer only once. Later Play calls only clear a pause.
        if (!_added)
        {
            _added = true;
            _bus.AddInput(_stream);
        }
    }

    public void Pause()
    {
        // Only a playing stream can pause, so pausing after the end does not bring a finished
        // stream back.
        if (_stream.Mode == BusStream.ModePlaying)
            _stream.Mode = BusStream.ModePaused;
    }

    public void Stop()
    {
        _stream.Mode = BusStream.ModeFinished;
        _bus.RemoveInput(_stream);
        OnEnded(null);
    }

    public void Dispose()
    {
        // No Stopped after disposal.
        Interlocked.Exchange(ref _raised, 1);
        _stream.Mode = BusStream.ModeFinished;
        _bus.RemoveInput(_stream);
        _stream.Ended -= OnEnded;
        _bus.Closing -= OnBusClosing;
    }
}

/// <summary>
/// THE single output device of the engine: WASAPI shared, WASAPI exclusive, ASIO or a silent dummy
/// one. One mixer; every sound on the Main output is its input (see <see cref="BusPlayback"/>).
///
/// It never dies: a lost device is detected (playback stopped or an ASIO driver reset), sounds
/// keep playing SILENTLY with an honest status line, and the bus tries to reopen the same device
/// every couple of seconds until it's back. <see cref="Reopen"/> applies a reopen without
/// rebuilding the engine (sounds keep playing through it).
/// </summary>
public sealed class AudioOutputBus : IDisposable
{
    private readonly MixingSampleProvider _mixer;
    private readonly System.Threading.SynchronizationContext? _ui;  // null off the GUI thread
    private readonly SpeakerLayout _layout;
    // Everything below is read and written on the GUI thread only.
    private NAudio.Wave.IWavePlayer? _player;
    private System.Threading.Thread? _pump;
    private volatile bool _pumpRun;
    private System.Threading.Timer? _reconnect;
    private bool _closing;
    private bool _lost;
    private DateTime _lostSince;
    private int _openFailures;
    private bool _onFallback;          // running on the Windows default, moving back when the chosen device returns
    private System.Threading.Timer? _fallbackWatch;
    private DateTime _openedAt;
    private int _quickAsioResets;      // reset requests right after opening; see OnAsioReset

    public AudioBackend Backend { get; private set; }
    public string DeviceKey { get; private set; }        // requested device: WASAPI endpoint id/name or ASIO driver name
    public string DeviceName { get; private set; } = ""; // the device actually in use ("" = silent)
    public int BufferMs { get; private set; }
    public int SampleRate { get; private set; }
    public int Channels { get; private set; }
    public bool OnFallback => _onFallback;
    public bool IsLost => _lost;

    /// <summary>Online/lost/reconnected/fallback lines for the status area.</summary>
    public event Action<string, bool>? StatusChanged;

    /// <summary>The bus is being replaced (settings rebuild, shutdown): clients finish.</summary>
    public event Action? Closing;

    public AudioOutputBus(AudioBackend backend, string? deviceKey, int bufferMs, SpeakerLayout layout)
    {
        Backend = backend;
        DeviceKey = deviceKey ?? "";
        // Clamped to 3–500 ms. For example, 1000 becomes 500 and 0 becomes 3.
        BufferMs = Math.Max(3, Math.Min(500, bufferMs));
        _layout = layout;
        // Device events and timer callbacks are posted to this context. When it is null, they run
        // inline on the raising thread.
        _ui = System.Threading.SynchronizationContext.Current;
        Channels = Speakers.ChannelCount(layout);
        SampleRate = ChooseSampleRate();
        // ReadFully makes the mixer always return the requested count, padding with silence. The
        // device never sees an end of stream, even with no sounds playing.
        _mixer = new MixingSampleProvider(NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels)) { ReadFully = true };

        // The dummy device has no player. The pump is its permanent clock, and _lost stays false,
        // so no reconnect ever runs.
        if (backend == AudioBackend.Dummy)
        {
            DeviceName = "No audio device";
            StartPump();
            return;
        }
        // A failed open does not throw. The bus starts in the lost state with the silent clock
        // running, and retries every 2 s.
        if (!TryOpenDevice())
            BeginLost("The audio device couldn't be opened.");
    }

    /// <summary>What the audio clock looks like: device name, sample rate, channels, buffer.</summary>
    public string Description => DescriptionText(true);

    private string DescriptionText(bool includeLost)
    {
        // For example: "ASIO · MyDriver · 44.1 kHz · 2 ch". 48000 Hz prints as "48 kHz". The
        // buffer length is added only for WASAPI.
        string b = $"{AudioSystem.BackendName(Backend)} · {(DeviceName == "" ? "default device" : DeviceName)} · {SampleRate / 1000.0:0.#} kHz · {Channels} ch";
        if (Backend is AudioBackend.WasapiShared or AudioBackend.WasapiExclusive)
            b += $" · {BufferMs} ms";
        if (includeLost && _lost && Backend != AudioBackend.Dummy)
            b += "  ·  DEVICE NOT AVAILABLE — reconnecting…";
        else if (_onFallback)
            b += "  ·  the chosen device isn't available: on the default for now";
        return b;
    }

    /// <summary>Channel adapter when the source's channel count or encoding differs from the bus
    /// (mono goes to Front Left and Right), then a resampler to the bus's sample rate.</summary>
    public ISampleProvider Adapt(ISampleProvider source)
    {
        ISampleProvider s = source;
        NAudio.Wave.WaveFormat f = s.WaveFormat;
        // The adapter also declares IEEE float at the bus width. Channels are remapped before
        // resampling, so the resampler works at the bus width.
        if (f.Channels != Channels || f.Encoding != NAudio.Wave.WaveFormatEncoding.IeeeFloat)
            s = new ChannelAdapter(s, Channels);
        if (s.WaveFormat.SampleRate != SampleRate)
            s = new WdlResamplingSampleProvider(s, SampleRate);
        return s;
    }

    public void AddInput(ISampleProvider input) => _mixer.AddMixerInput(input);

    public void RemoveInput(ISampleProvider input)
    {
        try { _mixer.RemoveMixerInput(input); }
        catch { /* already out (double stop) */ }
    }

    private int ChooseSampleRate()
    {
        try
        {
            switch (Backend)
            {
                case AudioBackend.WasapiShared:
                case AudioBackend.WasapiExclusive:
                    NAudio.CoreAudioApi.MMDevice? dev = AudioSystem.FindEndpoint(DeviceKey);
                    if (dev != null) return dev.AudioClient.MixFormat.SampleRate;
                    break;
                case AudioBackend.Asio:
                    // Rates are tried in this order. If the driver accepts none of them, the
                    // method falls through to 48 kHz.
                    using (var asio = new NAudio.Wave.AsioOut(AudioSystem.FindAsioDriver(DeviceKey)))
                        foreach (int r in new[] { 48000, 44100, 96000 })
                            if (asio.IsSampleRateSupported(r)) return r;
                    break;
            }
        }
        catch (Exception ex) { Log.Warn("Couldn't ask the audio device for its sample rate; using 48 kHz.", ex); }
        // This is also the rate when no endpoint or driver is found, so the mixer always has a
        // format.
        return 48000;
    }

    /// <summary>
    /// Opens and starts the requested output. The engine mixes at the device's own rate. For
    /// WASAPI exclusive, the formats are tried in turn: 32-bit float, then 24- and 16-bit integer;
    /// shared mode tries only the first.
    /// </summary>
    private bool TryOpenDevice()
    {
        NAudio.Wave.IWavePlayer? opened = null;
        try
        {
            switch (Backend)
            {
                case AudioBackend.WasapiShared:
                case AudioBackend.WasapiExclusive:
                    // FindEndpoint returns the Windows default when the key isn't connected. Null
                    // only comes from a failed enumeration.
                    NAudio.CoreAudioApi.MMDevice? dev = AudioSystem.FindEndpoint(DeviceKey) ?? throw new InvalidOperationException("No playback device found.");
                    DeviceName = dev.FriendlyName;
                    // A non-empty key that matches neither the ID nor the name of the device
                    // returned means the default was substituted. That is fallback. An empty key
                    // asks for the default, so it is never fallback.
                    SetFallback(DeviceKey.Length > 0 && dev.ID != DeviceKey && dev.FriendlyName != DeviceKey);
                    NAudio.CoreAudioApi.AudioClientShareMode mode = Backend == AudioBackend.WasapiExclusive
                        ? NAudio.CoreAudioApi.AudioClientShareMode.Exclusive : NAudio.CoreAudioApi.AudioClientShareMode.Shared;
                    Exception? last = null;
                    foreach (int bits in new[] { 32, 24, 16 })
                    {
                        var w = new NAudio.Wave.WasapiOut(dev, mode, true, BufferMs);
                        try { w.Init(DeviceProvider(bits)); opened = w; break; }
                        catch (Exception ex) { last = ex; w.Dispose(); if (mode == NAudio.CoreAudioApi.AudioClientShareMode.Shared) break; }
                    }
                    if (opened == null) throw last ?? new InvalidOperationException("The device refused every format.");
                    break;

                case AudioBackend.Asio:
                    string? drv = AudioSystem.FindAsioDriver(DeviceKey);
                    if (string.IsNullOrEmpty(drv)) throw new InvalidOperationException("No ASIO driver is installed.");
                    DeviceName = drv;
                    var asio = new NAudio.Wave.AsioOut(drv);
                    try
                    {
                        // The handler is attached before Init so resets raised during Init are
                        // seen. The catch undoes it if Init fails.
                        asio.DriverResetRequest += OnAsioReset;  // settings changed in the driver
                        asio.Init(DeviceProvider(32));
                    }
                    catch
                    {
                        asio.DriverResetRequest -= OnAsioReset;
                        asio.Dispose();
                        throw;
                    }
                    opened = asio;
                    break;

                default:
                    return false;
            }

            // _player is set before Play, so a stop raised during start passes the sender check in
            // OnPlayerStopped.
            opened.PlaybackStopped += OnPlayerStopped;
            _player = opened;
            opened.Play();
            // OnAsioReset uses this time to spot reset requests that come right after opening.
            _openedAt = DateTime.Now;
            Log.Info("Audio output opened: " + DescriptionText(false));
            return true;
        }
        catch (Exception ex)
        {
            _openFailures++;
            // Retries come every 2 s, so 30 failures are about a minute. While lost, attempts 1,
            // 31, 61… are logged. Outside the lost state every failure is logged.
            if (!_lost || _openFailures % 30 == 1)   // first attempt and then roughly once a minute
                Log.Warn($"Couldn't open the audio output ({AudioSystem.BackendName(Backend)} · {(DeviceKey == "" ? "default" : DeviceKey)}; attempt {_openFailures}).", ex);
            if (opened != null)
                try { opened.PlaybackStopped -= OnPlayerStopped; opened.Dispose(); }
                catch { }
            _player = null;
            return false;
        }
    }

    /// <summary>The mixer as the device's wave format: 16/24-bit integer, or 32-bit float
    /// (with the layout's speaker format when there are more than two channels).</summary>
    private NAudio.Wave.IWaveProvider DeviceProvider(int bits) => bits switch
    {
        16 => new SampleToWaveProvider16(_mixer),
        24 => new SampleToWaveProvider24(_mixer),
        _ when Channels > 2 => new FormattedFloatProvider(_mixer, Speakers.OutputFormat(SampleRate, _layout)),
        _ => new FormattedFloatProvider(_mixer, _mixer.WaveFormat),
    };

    /// <summary>
    /// The ASIO driver asks to be restarted (e.g. its settings changed): the device is reopened
    /// like a lost one. When it asks again within a few seconds of opening, that's the driver's
    /// nature: the request is ignored (the log says so once, with the rate to set it to).
    /// </summary>
    private void OnAsioReset(object? sender, EventArgs e) => Post(() =>
    {
        if (_closing) return;
        // A request within 4 s of opening increments the count, and a later one resets it to 0. So
        // the first quick reset still reopens, the second in a row is ignored and logged, and
        // further ones are ignored silently. Ignored requests don't move _openedAt.
        if ((DateTime.Now - _openedAt).TotalSeconds < 4) _quickAsioResets++; else _quickAsioResets = 0;
        if (_quickAsioResets > 1)
        {
            if (_quickAsioResets == 2)
                Log.Info("The ASIO driver asks to be restarted every time it's opened; ignoring that (the output is playing). " +
                         "If there's no sound, set the driver's sample rate to " + (SampleRate / 1000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " kHz in its control panel.");
            return;
        }
        DeviceFailed("The ASIO driver asked to be restarted (its settings changed).");
    });

    private void OnPlayerStopped(object? sender, NAudio.Wave.StoppedEventArgs e)
    {
        // Stops from a player that was already replaced, or from closing, are ignored. The handler
        // can run on any thread, so the work is posted.
        if (_closing || sender != _player) return;
        string why = e.Exception == null ? "The audio device stopped." : "The audio device stopped: " + e.Exception.Message;
        Post(() => DeviceFailed(why));
    }

    /// <summary>The device is gone (or misbehaving): keep the show running silently and reconnect.</summary>
    private void DeviceFailed(string why)
    {
        // Once lost, further failures do nothing until a reopen clears _lost.
        if (_closing || _lost) return;
        var dead = _player;
        _player = null;
        if (dead != null)
            try { dead.PlaybackStopped -= OnPlayerStopped; dead.Dispose(); } catch { }
        BeginLost(why);
    }

    private void BeginLost(string why)
    {
        _lost = true;
        _lostSince = DateTime.Now;
        StartPump();
        Log.Warn("Audio device lost: " + why + " The show carries on silently; reconnecting.", null);
        RaiseStatus("⚠ AUDIO DEVICE LOST (" + (DeviceName == "" ? AudioSystem.BackendName(Backend) : DeviceName) + ") — the show is still running; reconnecting…", true);
        // Only one reconnect timer exists. Its pool-thread callback posts TryReconnect to the UI
        // context.
        if (_reconnect == null)
            _reconnect = new System.Threading.Timer(_ => Post(TryReconnect), null, 2000, 2000);
    }

    /// <summary>Running on the Windows default after the chosen device was missing: poll for it
    /// and move back as soon as it's connected again.</summary>
    private void SetFallback(bool on)
    {
        _onFallback = on;
        // The watch timer and the warning happen once per fallback. Repeated SetFallback(true)
        // calls change nothing.
        if (on && _fallbackWatch == null)
        {
            Log.Warn("The chosen audio device isn't available; playing on \"" + DeviceName + "\" (the Windows default) until it is.", null);
            RaiseStatus("Playing on " + DeviceName + " for now: the chosen audio device isn't available (it moves back when it is)", false);
            _fallbackWatch = new System.Threading.Timer(_ => Post(CheckChosenDevice), null, 2000, 2000);
        }
        else if (!on && _fallbackWatch != null)
        {
            _fallbackWatch.Dispose();
            _fallbackWatch = null;
        }
    }

    private void CheckChosenDevice()
    {
        if (_closing || _lost || !_onFallback) return;
        if (!AudioSystem.IsEndpointActive(DeviceKey)) return;
        Log.Info("The chosen audio device is back; moving the output to it.");
        // Reopen runs FindEndpoint again. It now finds the chosen device, and SetFallback(false)
        // disposes the watch.
        Reopen("moving back to the chosen device");
    }

    /// <summary>
    /// Rebuilds the output with the current settings (a settings apply, a wake-up, or moving back to
    /// the chosen device after a fallback) without rebuilding the engine: sounds keep playing
    /// through it.
    /// </summary>
    public void Reopen(string why)
    {
        if (_closing || Backend == AudioBackend.Dummy) return;
        var old = _player;
        _player = null;
        if (old != null)
            try { old.PlaybackStopped -= OnPlayerStopped; old.Stop(); old.Dispose(); }
            catch (Exception ex) { Log.Warn("Closing the audio device to reopen it failed.", ex); }
        // The silent clock must stop before a device opens, so the mixer isn't pulled by two
        // readers at once.
        StopPump();
        if (TryOpenDevice())
        {
            bool wasLost = _lost;
            _lost = false;
            _openFailures = 0;
            _reconnect?.Dispose(); _reconnect = null;
            Log.Info("Audio output reopened (" + why + "): " + Description);
            if (!_onFallback)
                RaiseStatus("Audio output: " + DeviceName + (wasLost ? " (reconnected)" : ""), false);
        }
        else
            BeginLost("It couldn't be reopened (" + why + ").");   // keeps retrying the configured device
    }

    private void TryReconnect()
    {
        if (_closing || !_lost) return;
        StopPump();
        if (TryOpenDevice())
        {
            _lost = false;
            _openFailures = 0;
            _reconnect?.Dispose(); _reconnect = null;
            Log.Info($"Audio device back after {(DateTime.Now - _lostSince).TotalSeconds:0} s.");
            RaiseStatus("Audio device reconnected (" + DeviceName + ").", false);
        }
        else
            StartPump();
    }

    // While there's no device, nothing pulls the mixer: this thread IS the silent clock,
    // reading in 10 ms chunks (at least 64 frames) at real-time pace.
    private void StartPump()
    {
        if (_pump != null) return;
        _pumpRun = true;
        _pump = new System.Threading.Thread(PumpLoop) { IsBackground = true, Name = "VellaVia silent clock", Priority = System.Threading.ThreadPriority.AboveNormal };
        _pump.Start();
    }

    private void StopPump()
    {
        var t = _pump;
        if (t == null) return;
        _pumpRun = false;
        // The loop checks _pumpRun every 4 ms, so the join normally ends quickly. It waits at most
        // 500 ms.
        t.Join(500);
        _pump = null;
    }

    private void PumpLoop()
    {
        // The chunk is 10 ms of frames. At 48000 Hz that is 480 frames, at 44100 Hz 441. The
        // 64-frame floor only applies below 6400 Hz.
        int chunkFrames = Math.Max(64, SampleRate / 100);
        // The buffer is counted in samples, not frames. For example, 480 frames × 2 channels = 960
        // floats.
        var buf = new float[chunkFrames * Channels];
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long elapsedFrames = 0;
        while (_pumpRun)
        {
            // The target comes from the stopwatch, not from counting sleeps, so sleep jitter
            // doesn't build up into drift. After a stall, several chunks are read in one pass to
            // catch up.
            long want = (long)Math.Round(sw.Elapsed.TotalSeconds * SampleRate);
            while (elapsedFrames + chunkFrames <= want && _pumpRun)   // only whole chunks: frame exact
            {
                try { _mixer.Read(buf, 0, buf.Length); }
                catch (Exception ex) { Log.Warn("Silent clock: a sound failed.", ex); }
                elapsedFrames += chunkFrames;
            }
            Thread.Sleep(4);
        }
    }

    private void Post(Action action)
    {
        if (_ui == null) action();
        else _ui.Post(_ => action(), null);
    }

    private void RaiseStatus(string message, bool isProblem) => StatusChanged?.Invoke(message, isProblem);

    /// <summary>The ASIO driver's own control panel; does nothing when this bus isn't running on ASIO.</summary>
    public void ShowAsioControlPanel()
    {
        if (_player is NAudio.Wave.AsioOut asio)
            try { asio.ShowControlPanel(); } catch (Exception ex) { Log.Warn("ASIO control panel failed.", ex); }
    }

    public void Dispose()
    {
        if (_closing) return;
        // Closing is raised first, so every BusPlayback finishes before the device and the clock
        // go away. Posted callbacks that arrive later see _closing and return.
        _closing = true;
        try { Closing?.Invoke(); } catch (Exception ex) { Log.Warn("Ending sounds on the old audio engine failed.", ex); }
        _reconnect?.Dispose(); _reconnect = null;
        _fallbackWatch?.Dispose(); _fallbackWatch = null;
        StopPump();
        var p = _player;
        _player = null;
        if (p != null)
            try { p.PlaybackStopped -= OnPlayerStopped; p.Stop(); p.Dispose(); }
            catch (Exception ex) { Log.Warn("Closing the audio device failed.", ex); }
        Log.Info("Audio output closed.");
    }

    // ---- format helpers

    /// <summary>Routes any channel count to this layout's width: mono to the first two outputs
    /// (Front Left/Right), other sources channel by channel, with unused outputs silent.</summary>
    private sealed class ChannelAdapter : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly int _inCh, _outCh;
        private readonly NAudio.Wave.WaveFormat _format;
        private float[] _buf = Array.Empty<float>();

        public ChannelAdapter(ISampleProvider source, int channels)
        {
            _source = source;
            _inCh = source.WaveFormat.Channels;
            _outCh = channels;
            _format = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, channels);
        }

        public NAudio.Wave.WaveFormat WaveFormat => _format;

        public int Read(float[] buffer, int offset, int count)
        {
            // Input samples are the whole output frames times the input width. For example, count
            // 960 with 2 outputs and mono input asks for 480. With 6 outputs and stereo input it
            // asks for 960 / 6 × 2 = 320.
            int inNeeded = count / _outCh * _inCh;
            if (_buf.Length < inNeeded) _buf = new float[inNeeded];
            int got = _source.Read(_buf, 0, inNeeded) / _inCh;
            for (int i = 0; i < got; i++)
            {
                int o = offset + i * _outCh;
                for (int c = 0; c < _outCh; c++)
                {
                    if (_inCh == 1)
                        buffer[o + c] = c < 2 ? _buf[i] : 0f;   // mono: Left + Right only, never the extras
                    else
                        buffer[o + c] = c < _inCh ? _buf[i * _inCh + c] : 0f;
                }
            }
            // Only whole frames are returned, as many as the source delivered.
            return got * _outCh;
        }
    }

    /// <summary>Presents the float mix as bytes in the given wave format (e.g. one carrying the
    /// speaker layout). The float buffer is reused.</summary>
    private sealed class FormattedFloatProvider : NAudio.Wave.IWaveProvider
    {
        private readonly ISampleProvider _source;
        private readonly NAudio.Wave.WaveFormat _format;
        private float[] _floats = Array.Empty<float>();

        public FormattedFloatProvider(ISampleProvider source, NAudio.Wave.WaveFormat format)
        { _source = source; _format = format; }

        public NAudio.Wave.WaveFormat WaveFormat => _format;

        public int Read(byte[] buffer, int offset, int count)
        {
            // Four bytes per float sample. For example, 3840 bytes is 960 floats, which is all
            // channels, not frames.
            int frames = count / 4;
            if (_floats.Length < frames) _floats = new float[frames];
            int got = _source.Read(_floats, 0, frames);
            Buffer.BlockCopy(_floats, 0, buffer, offset, got * 4);
            return got * 4;
        }
    }
}
