using NAudio.Wave;

namespace VellaVia;

/// <summary>
/// Wraps a cue's source · a failure inside it stops that cue and nothing else.
/// The error is logged once and the source reads as ended from then on.
/// </summary>
public sealed class SafeSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly string _name;
    private bool _failed;

    public SafeSampleProvider(ISampleProvider source, string name)
    {
        _source = source;
        _name = name;
    }

    /// <summary>The exception behind the cue's failure · null while it's healthy.</summary>
    public Exception? Failure { get; private set; }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        // Once failed, the source is never read again, so the error is logged only once.
        if (_failed) return 0;
        try { return _source.Read(buffer, offset, count); }
        catch (Exception ex)
        {
            _failed = true;
            Failure = ex;
            Log.Error($"Playback of \"{_name}\" failed and was stopped (other cues carry on).", ex);
            // Zero reads as end-of-stream to whatever pulls this, which ends this cue alone.
            return 0;
        }
    }
}
