// Stand-in for the Core Audio P/Invoke bindings (AudioObjectGetPropertyData and the rest), which
// can't run here: only FourCC, which is plain arithmetic, is needed by the code that compiles.
namespace VellaVia.Mac.Audio;

/// <summary>Core Audio's four-character codes.</summary>
internal static class CoreAudioNative
{
    /// <summary>"lpcm" as the big-endian number Core Audio uses.</summary>
    public static uint FourCC(string code) => (uint)(code[0] << 24 | code[1] << 16 | code[2] << 8 | code[3]);
}
