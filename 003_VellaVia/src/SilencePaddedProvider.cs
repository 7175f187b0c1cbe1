using NAudio.Wave;

namespace VellaVia;

/// <summary>
/// Always returns the full <c>count</c> requested, padding with silence where its source runs
/// short — so the output reading it never sees end-of-stream.
/// </summary>
public sealed class SilencePaddedProvider : ISampleProvider
{
    private readonly ISampleProvider _source;

    public SilencePaddedProvider(ISampleProvider source)
    {
        _source = source;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        // A short read, including zero at the source's end, is topped up with silence.
        int read = _source.Read(buffer, offset, count);
        if (read < count)
        {
            Array.Clear(buffer, offset + read, count - read);
        }
        // Always the full count, so a reader of this never sees an end. Whatever owns it has to
        // stop it.
        return count;
    }
}
