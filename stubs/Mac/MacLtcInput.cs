// Stand-in for LTC input from a Core Audio input device, which can't be opened here: the machine
// has no audio inputs, so Start reports the missing device and no frame is ever decoded.
namespace VellaVia.Mac.Platform;

/// <summary>LTC (timecode as audio) read from one channel of an input device.</summary>
public sealed class MacLtcInput : IDisposable
{
    public event Action<TimecodeValue>? FrameDecoded { add { } remove { } }

    public bool IsRunning => false;

    /// <summary>Starts listening; null when it started, else why not.</summary>
    public string? Start(string? deviceUid, int channel) => string.IsNullOrEmpty(deviceUid)
        ? "Timecode: choose an LTC input (Settings → Timecode)."
        : $"LTC input \"{deviceUid}\" isn't connected.";

    public void Stop() { }

    /// <summary>The input's peak level since the last call, 0..1.</summary>
    public float TakePeak() => 0f;

    public void Dispose() { }
}
