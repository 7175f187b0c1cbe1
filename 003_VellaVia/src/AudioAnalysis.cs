namespace VellaVia;

/// <summary>Reads audio files for what the cue list shows and the peak match sets: loudest peak, waveform overview.</summary>
public static class AudioAnalysis
{
    /// <summary>
    /// The loudest sample between two file times, in dBFS; -∞ when that stretch is silent. A "to"
    /// at or before "from" reads to the end. Throws when the file can't be read.
    /// </summary>
    public static double PeakDb(string path, double fromSec, double toSec)
    {
        using var reader = new ExactAudioReader(path);
        var f = reader.WaveFormat;
        long frames = reader.Length / f.BlockAlign;
        long first = Math.Max(0, Math.Min(frames, (long)(fromSec * f.SampleRate)));
        long last = toSec > fromSec ? Math.Min(frames, (long)Math.Ceiling(toSec * f.SampleRate)) : frames;
        reader.Position = first * f.BlockAlign;
        var buf = new float[f.Channels * 16384];
        float peak = 0;
        for (long left = (last - first) * f.Channels; left > 0;)
        {
            int got = reader.Read(buf, 0, (int)Math.Min(buf.Length, left));
            if (got <= 0) break;
            for (int i = 0; i < got; i++) peak = Math.Max(peak, Math.Abs(buf[i]));
            left -= got;
        }
        return peak > 0 ? 20 * Math.Log10(peak) : double.NegativeInfinity;
    }

    /// <summary>The overview a cue row draws: 1000 peaks (0..1) across the whole file; null when it can't be read.</summary>
    public static float[]? Waveform(string path)
    {
        try { return WaveformPeaks.Compute(path, 1000); }
        catch (Exception ex)
        {
            Log.Warn("The waveform of " + Path.GetFileName(path) + " couldn't be read.", ex);
            return null;
        }
    }
}
