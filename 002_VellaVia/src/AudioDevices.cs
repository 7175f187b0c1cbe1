using NAudio.Wave;

namespace VellaVia;

/// <summary>Friendly enumeration + resolution of audio devices.</summary>
public static class AudioDevices
{
    /// <summary>Active devices as (key, current Windows name). The key is the wave API's
    /// product name; the value is the full endpoint name matched to it where one is found.</summary>
    private static List<KeyValuePair<string, string>> Devices(bool output)
    {
        lock (DeviceCacheLock)
        {
            // Slot 1 holds outputs, slot 0 inputs.
            int slot = output ? 1 : 0;
            // A slot is refilled when it is empty or older than DeviceCacheSeconds.
            if (_deviceCache[slot] is null
                || (DateTime.UtcNow - _deviceCachedAt[slot]).TotalSeconds > DeviceCacheSeconds)
            {
                _deviceCache[slot] = ReadDevices(output);
                _deviceCachedAt[slot] = DateTime.UtcNow;
            }
            // A copy is returned, so callers can't change the cached list. The lock also
            // serializes the two WarmUp tasks.
            return new List<KeyValuePair<string, string>>(_deviceCache[slot]!);
        }
    }

    /// <summary>Enumerates both device lists on background threads, off the UI thread,
    /// so the first look at the devices doesn't stall the window.</summary>
    public static Task WarmUp() => Task.WhenAll(
        Task.Run(() => Devices(true)),
        Task.Run(() => Devices(false)));

    // Settings re-fills the lists on every visit, so hold the result briefly. Two
    // seconds is short enough that a USB device plugged or unplugged is still picked up.
    private const double DeviceCacheSeconds = 2;
    private static readonly object DeviceCacheLock = new();
    private static readonly List<KeyValuePair<string, string>>?[] _deviceCache = new List<KeyValuePair<string, string>>?[2];
    private static readonly DateTime[] _deviceCachedAt = new DateTime[2];

    private static List<KeyValuePair<string, string>> ReadDevices(bool output)
    {
        // wave devices (WDM) — 31-char truncated names with a numeric suffix
        List<string> waveNames = new();
        // If the wave API fails, the list stays empty or partial, and so does the result.
        try
        {
            if (output)
                for (int i = 0; i < NAudio.Wave.WaveOut.DeviceCount; i++)
                    waveNames.Add(NAudio.Wave.WaveOut.GetCapabilities(i).ProductName);
            else
                for (int i = 0; i < NAudio.Wave.WaveIn.DeviceCount; i++)
                    waveNames.Add(NAudio.Wave.WaveIn.GetCapabilities(i).ProductName);
        }
        catch { }

        // Full MMDevice names: same order and devices as the wave API, but the complete friendly name.
        List<string> mmNames = new();
        try
        {
            using NAudio.CoreAudioApi.MMDeviceEnumerator en = new();
            NAudio.CoreAudioApi.DataFlow flow = output ? NAudio.CoreAudioApi.DataFlow.Render : NAudio.CoreAudioApi.DataFlow.Capture;
            foreach (NAudio.CoreAudioApi.MMDevice dev in en.EnumerateAudioEndPoints(flow, NAudio.CoreAudioApi.DeviceState.Active))
                try { mmNames.Add(dev.FriendlyName); } catch { }
        }
        catch { }

        List<KeyValuePair<string, string>> result = new();
        // Each endpoint name is used at most once. Two devices with the same truncated prefix
        // therefore take successive endpoints in order.
        var usedMm = new HashSet<int>();
        foreach (string wave in waveNames)
        {
            string current = wave;
            // Empty names are kept as they are; an empty prefix would match any endpoint.
            if (!string.IsNullOrEmpty(wave))
            {
                int idx = -1;
                for (int i = 0; i < mmNames.Count; i++) // exact
                    if (!usedMm.Contains(i) && string.Equals(mmNames[i], wave, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
                if (idx < 0)
                    for (int i = 0; i < mmNames.Count; i++) // wave name truncated to 31 chars + numeric suffix, e.g. "MacBook Pro Speakers (4 - MacB"
                        if (!usedMm.Contains(i) && mmNames[i].StartsWith(wave.TrimEnd(), StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
                if (idx >= 0) { usedMm.Add(idx); current = mmNames[idx]; }
            }
            // One entry per wave device, in order, so a list index is the wave device number.
            result.Add(new KeyValuePair<string, string>(wave, current));
        }
        return result;
    }

    /// <summary>Device display names by current Windows name (settings list, status lights).</summary>
    public static List<string> OutputNames() => Devices(true).Select(d => d.Value).ToList();
    public static List<string> InputNames() => Devices(false).Select(d => d.Value).ToList();

    /// <summary>Resolves a saved device value: the current Windows name first (exact), then the
    /// wave-truncated name, then a Windows name that starts with the value.</summary>
    private static int FindAudioDevice(bool output, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return -1;
        List<KeyValuePair<string, string>> devices = Devices(output);
        // Order matters: current name, then wave name, then the first current name that starts
        // with the saved value.
        int found = devices.FindIndex(d => string.Equals(d.Value, name, StringComparison.OrdinalIgnoreCase));
        if (found < 0) found = devices.FindIndex(d => string.Equals(d.Key, name, StringComparison.OrdinalIgnoreCase));
        if (found < 0) found = devices.FindIndex(d => d.Value.StartsWith(name.TrimEnd(), StringComparison.OrdinalIgnoreCase));
        return found;
    }

    /// <summary>Resolves an output device, reporting a clean "using default" when it's absent or blank.</summary>
    public static int FindOutput(string name, List<string>? problems = null, string label = "Audio output")
    {
        // -1 selects the Windows default output.
        if (string.IsNullOrWhiteSpace(name)) return -1; // not selected: honour "Windows default", no alarm
        int i = FindAudioDevice(true, name);
        if (i < 0) problems?.Add($"{label} \"{name}\" isn't connected; using the Windows default.");
        return i;
    }
    /// <summary>Channel count of an output device (-1 = Windows default output).</summary>
    public static int OutputChannels(int deviceNumber)
    {
        // Returns 0 when the capabilities can't be read.
        try { return NAudio.Wave.WaveOut.GetCapabilities(deviceNumber).Channels; }
        catch { return 0; }
    }

    public static int FindInput(string name) => FindAudioDevice(false, name);
}
