// Stand-in for the macOS Core Audio device list, which can't be read here: one default output
// device (the silent bus of MacAudioBus.cs) and no input devices.
namespace VellaVia.Mac.Audio;

/// <summary>An audio device: its Core Audio UID, name and channel counts.</summary>
public sealed class MacAudioDevice
{
    public string Uid { get; init; } = "";
    public string Name { get; init; } = "";
    public int OutputChannels { get; init; }
    public int InputChannels { get; init; }
}

/// <summary>The audio devices of this computer.</summary>
public static class MacAudioDevices
{
    public static string DefaultOutputName() => "Silent output (no audio device)";

    public static List<MacAudioDevice> Outputs() =>
        new() { new MacAudioDevice { Uid = "silent", Name = DefaultOutputName(), OutputChannels = 8 } };

    public static List<MacAudioDevice> Inputs() => new();
}
