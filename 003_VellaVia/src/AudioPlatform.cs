using NAudio.Wave;

namespace VellaVia;

/// <summary>
/// Where audio code reaches the platform. Set once by the host before audio runs · kept static
/// so deep helpers don't need it threaded through every signature.
/// </summary>
public static class AudioPlatform
{
    public const int PreviewOnMain = -2;

    /// <summary>
    /// Audio outputs · set once by the host; kept static so no code has to thread it
    /// through every signature.
    /// </summary>
    public static IAudioOutputs? Outputs { get; set; }

    /// <summary>Opens an audio file of another format · supplied by the host.</summary>
    public static Func<string, WaveStream>? OpenOtherFormat { get; set; }
}
