using System.Runtime.InteropServices;

namespace NAudio.Wave;

/// <summary>
/// The device queries of NAudio's window-callback WaveOut class, which ships only in the NAudio
/// assemblies not used here: the winmm waveOut device count and capabilities.
/// </summary>
internal static class WaveOut
{
    public static int DeviceCount => WaveInterop.waveOutGetNumDevs();

    /// <summary>Device -1 is the wave mapper (the Windows default output).</summary>
    public static WaveOutCapabilities GetCapabilities(int devNumber)
    {
        var caps = new WaveOutCapabilities();
        MmException.Try(WaveInterop.waveOutGetDevCaps((IntPtr)devNumber, out caps, Marshal.SizeOf(caps)), "waveOutGetDevCaps");
        return caps;
    }
}

/// <summary>The device queries of NAudio's window-callback WaveIn class, answered by <see cref="WaveInEvent"/>.</summary>
internal static class WaveIn
{
    public static int DeviceCount => WaveInEvent.DeviceCount;

    public static WaveInCapabilities GetCapabilities(int devNumber) => WaveInEvent.GetCapabilities(devNumber);
}
