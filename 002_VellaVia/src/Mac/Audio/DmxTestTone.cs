using NAudio.Wave;

namespace VellaVia.Mac.Audio;

/// <summary>
/// The speaker test's sound for one output: four seconds of mono pink noise at the test level
/// (Settings → Audio).
/// </summary>
public sealed class DmxTestTone : ISampleProvider
{
    private const int Rate = 48000;
    private readonly Random _random = new();
    private readonly float _gain;
    private long _left = 4 * Rate;
    private float _b0, _b1, _b2;

    public DmxTestTone()
    {
        // 0.4 leaves headroom for the noise's peaks.
        _gain = (float)(Math.Pow(10, Math.Max(-60, Math.Min(0, AppSettings.Current.SpeakerTestDb)) / 20) * 0.4);
    }

    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 1);

    public int Read(float[] buffer, int offset, int count)
    {
        int n = (int)Math.Min(_left, count);
        for (int i = 0; i < n; i++)
        {
            // Three leaky sums of one white sample tilt it towards pink.
            float white = (float)(_random.NextDouble() * 2 - 1);
            _b0 = 0.99765f * _b0 + white * 0.099046f;
            _b1 = 0.963f * _b1 + white * 0.2965164f;
            _b2 = 0.57f * _b2 + white * 1.0526913f;
            buffer[offset + i] = (_b0 + _b1 + _b2 + white * 0.1848f) * _gain;
        }
        _left -= n;
        return n;
    }
}
