using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace VellaVia;

/// <summary>A float sample stream presented to a wave player as 32-bit IEEE float bytes.</summary>
public sealed class FloatWaveProvider : SampleToWaveProvider
{
    public FloatWaveProvider(ISampleProvider source) : base(source) { }
}
