/*
 * Holds Core Audio's stream-format and property-address records: a format factory for interleaved
 * packed 32-bit float PCM, and an address whose element is fixed to the main element.
 */
namespace VellaVia.Mac.Audio;

internal struct AudioStreamBasicDescription
{
    public double SampleRate;
    public uint FormatID;
    public uint FormatFlags;
    public uint BytesPerPacket;
    public uint FramesPerPacket;
    public uint BytesPerFrame;
    public uint ChannelsPerFrame;
    public uint BitsPerChannel;
    public uint Reserved;

    /// <summary>
    /// Each sample is 4 bytes and a packet holds one frame, so stereo gives BytesPerFrame =
    /// BytesPerPacket = 8.
    /// </summary>
    public static AudioStreamBasicDescription Float(double sampleRate, int channels) => new()
    {
        SampleRate = sampleRate,
        FormatID = CoreAudioNative.FourCC("lpcm"),
        FormatFlags = 9,   // kAudioFormatFlagIsFloat | kAudioFormatFlagIsPacked
        BytesPerPacket = (uint)(4 * channels),
        FramesPerPacket = 1,
        BytesPerFrame = (uint)(4 * channels),
        ChannelsPerFrame = (uint)channels,
        BitsPerChannel = 32,
        Reserved = 0,
    };
}

internal struct AudioObjectPropertyAddress
{
    public uint Selector;
    public uint Scope;
    public uint Element;

    /// <summary>
    /// Only the selector and scope vary.
    /// </summary>
    public AudioObjectPropertyAddress(uint selector, uint scope)
    {
        Selector = selector;
        Scope = scope;
        Element = 0;   // kAudioObjectPropertyElementMain
    }
}
