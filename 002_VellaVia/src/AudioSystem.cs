using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace VellaVia;

/// <summary>
/// The application's output stage: one audio ENGINE instance that every sound on the Main output
/// can target, in any of the backends the settings offer (classic WaveOut, WASAPI shared, WASAPI
/// exclusive, ASIO, or the silent "no audio" dummy device).
///
/// All sounds on the Main output are ONE mix on this engine and its device. The engine is
/// replaced when its configuration changes and closed at shutdown or with the classic backend.
/// </summary>
public static class AudioSystem
{
    private static AudioOutputBus? _bus;
    public const int PreviewOnMain = -2;

    /// <summary>The configured output device (null for the classic engine).</summary>
    public static AudioOutputBus? MainBus => _bus;

    /// <summary>Status lines of the configured engine (device lost, reconnected, fallback).</summary>
    public static event Action<string, bool>? StatusChanged;

    public static string BackendName(AudioBackend b) => b switch
    {
        AudioBackend.WasapiShared => "WASAPI shared",
        AudioBackend.WasapiExclusive => "WASAPI exclusive",
        AudioBackend.Asio => "ASIO",
        AudioBackend.Dummy => "No audio (dummy)",
        _ => "WaveOut (classic)",
    };

    /// <summary>
    /// (Re)applies the engine selection. Applying the same configuration again keeps the engine
    /// (reopening it only when it's on the fallback device); a lost device stays and recovers by
    /// itself.
    /// </summary>
    /// <param name="layout">The speaker layout; the engine's channel count follows it.</param>
    /// <returns>A status line for the window (null when everything is online).</returns>
    public static string? Configure(AudioBackend backend, string? deviceKey, int bufferMs, SpeakerLayout layout)
    {
        // Normalised like the bus's own DeviceKey, so a null and an empty key compare equal below.
        deviceKey ??= "";
        // The classic engine has no bus. With MainBus null, every sound opens its own WaveOut
        // output.
        if (backend is AudioBackend.WaveOut or AudioBackend.Engine)
        {
            CloseBus();
            return null;
        }

        if (_bus is { } cur && cur.Backend == backend && cur.DeviceKey == deviceKey && cur.BufferMs == bufferMs
            && cur.Channels == Speakers.ChannelCount(layout))
        {
            // Re-applying settings while on the fallback device tries the chosen device again at
            // once.
            if (cur.OnFallback) cur.Reopen("Settings applied");
            return cur.IsLost && backend != AudioBackend.Dummy ? cur.Description : null;
        }

        // The old bus is disposed before the new one opens, so its device (an exclusive endpoint
        // or an ASIO driver) is released first.
        CloseBus();
        try
        {
            _bus = new AudioOutputBus(backend, deviceKey, bufferMs, layout);
            // The subscription starts after construction, so a loss during the constructor is not
            // forwarded. The returned line reports it instead.
            _bus.StatusChanged += OnBusStatus;
            Log.Info("Audio engine: " + _bus.Description);
            return _bus.IsLost && backend != AudioBackend.Dummy
                ? "Audio: the " + BackendName(backend) + " device couldn't be opened. The show runs silently until it can (VellaVia keeps trying). Check Settings → Engine."
                : null;
        }
        catch (Exception ex)
        {
            Log.Error("Couldn't start the audio engine; using classic WaveOut.", ex);
            // When construction throws, MainBus stays null and sounds play on WaveOut.
            _bus = null;
            return "Audio: couldn't start " + BackendName(backend) + " (" + ex.Message + "); using the classic WaveOut engine.";
        }
    }

    private static void CloseBus()
    {
        var b = _bus;
        // _bus is cleared before Dispose, so sounds opened while the old bus is closing don't join
        // it.
        _bus = null;
        if (b == null) return;
        // Detach first: the old bus must not report status while being replaced.
        b.StatusChanged -= OnBusStatus;
        b.Dispose();
    }

    private static void OnBusStatus(string message, bool isProblem) => StatusChanged?.Invoke(message, isProblem);

    /// <summary>Dispose the engine here (app shutdown).</summary>
    public static void Shutdown() => CloseBus();

    /// <summary>The application's one way to turn a source into a player output: with
    /// <paramref name="useMain"/> and a configured engine the sound joins the shared engine;
    /// otherwise it plays on its own WaveOut device.</summary>
    public static IPlaybackOutput OpenOutput(ISampleProvider source, int waveOutDevice, bool useMain, int latencyMs = 100)
        => useMain && _bus != null
            ? new BusPlayback(_bus, source)
            : new WaveOutPlayback(source, waveOutDevice, latencyMs);

    /// <summary>Active WASAPI output endpoints as (id, friendly name) pairs; empty on failure.
    /// Cached for two seconds.</summary>
    public static List<(string Id, string Name)> WasapiDevices()
    {
        lock (WasapiCacheLock)
        {
            // The list is re-read at most every two seconds. A copy is returned so callers can't
            // change the cache.
            if (_wasapiCache == null || (DateTime.UtcNow - _wasapiCachedAt).TotalSeconds > 2)
            {
                _wasapiCache = ReadWasapiDevices();
                _wasapiCachedAt = DateTime.UtcNow;
            }
            return new List<(string, string)>(_wasapiCache);
        }
    }

    private static readonly object WasapiCacheLock = new();
    private static List<(string Id, string Name)>? _wasapiCache;
    private static DateTime _wasapiCachedAt;

    private static List<(string Id, string Name)> ReadWasapiDevices()
    {
        var result = new List<(string, string)>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (MMDevice d in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                result.Add((d.ID, d.FriendlyName));
        }
        catch (Exception ex) { Log.Warn("Couldn't list WASAPI devices.", ex); }
        return result;
    }

    /// <summary>Is a saved endpoint id/name currently active? ("" — the default — always.)</summary>
    public static bool IsEndpointActive(string? key)
    {
        // An empty key means the Windows default, so it always counts as active.
        if (string.IsNullOrEmpty(key)) return true;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (MMDevice d in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                if (d.ID == key || d.FriendlyName == key) return true;
        }
        catch { /* enumeration failed: report not active */ }
        return false;
    }

    /// <summary>The machine woke up: reopen the output now rather than waiting for a failure
    /// to be noticed.</summary>
    public static void AfterWake()
    {
        var bus = _bus;
        if (bus == null || bus.Backend == AudioBackend.Dummy) return;
        Log.Info("The computer woke up: reopening the audio output.");
        bus.Reopen("the computer woke up");
    }

    public static MMDevice? FindEndpoint(string? key)
    {
        try
        {
            var enumerator = new MMDeviceEnumerator();
            if (!string.IsNullOrEmpty(key))
            {
                foreach (MMDevice d in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                {
                    if (d.ID == key || d.FriendlyName == key) return d;
                }
                Log.Warn("Audio device \"" + key + "\" isn't connected; using the Windows default.", null);
            }
            // The default render endpoint for the Multimedia role, used both for an empty key and
            // for a key that isn't connected.
            return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        }
        catch (Exception ex) { Log.Warn("Couldn't find a WASAPI device.", ex); return null; }
    }

    public static string[] AsioDrivers()
    {
        try { return AsioOut.GetDriverNames(); }
        catch (Exception ex) { Log.Warn("Couldn't list ASIO drivers.", ex); return Array.Empty<string>(); }
    }

    /// <summary>A saved driver name, or the first installed one.</summary>
    public static string? FindAsioDriver(string? name)
    {
        string[] drivers = AsioDrivers();
        // A saved name that isn't installed falls back to the first installed driver. With none
        // installed, the result is null.
        if (!string.IsNullOrEmpty(name) && drivers.Contains(name)) return name;
        return drivers.FirstOrDefault();
    }

}

/// <summary>
/// The application's implementation of the platform's Windows audio outputs, through
/// <see cref="AudioSystem"/>.
/// </summary>
public sealed class WindowsAudioOutputs : IAudioOutputs
{
    public bool HasMainBus => AudioSystem.MainBus != null;

    public IPlaybackOutput Open(ISampleProvider source, int deviceNumber, bool useMain, int latencyMs = 100)
        => AudioSystem.OpenOutput(source, deviceNumber, useMain, latencyMs);
}
