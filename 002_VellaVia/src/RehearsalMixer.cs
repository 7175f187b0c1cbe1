/*
 * Wraps an audio source so that each Read first fills the buffer from that source, then optionally
 * pitch-shifts each stereo frame, applies decibel gain and pan, and clamps every sample. Rehearsal
 * settings live in one in-memory dictionary keyed by each song file's full path. That dictionary
 * is loaded from a JSON file in application data on first use, and every Save or successful Forget
 * writes the whole dictionary back.
 */
using NAudio.Dsp;
using NAudio.Wave;

namespace VellaVia;

/// <summary>Lays rehearsal settings over a track as it's read: gain and constant-power pan, plus a
/// semitone transpose.</summary>
public class RehearsalMixProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly PitchSettings _pitchSettings;
    private readonly PitchShiftEffect _pitch;

    public RehearsalMixProvider(ISampleProvider source)
    {
        _source = source;
        _pitchSettings = new PitchSettings { Enabled = true };
        _pitch = new PitchShiftEffect(_pitchSettings, source.WaveFormat.SampleRate);
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public double VolumeDb { get; set; }
    public double Pan { get; set; }

    public double PitchSemitones
    {
        get => _pitchSettings.Semitones;
        set
        {
            if (value == _pitchSettings.Semitones) return;
            _pitchSettings.Semitones = value;
            _pitchSettings.Version++;      // tell the shifter the key moved
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        _pitch.Refresh();

        // Anything at or below -60 dB is treated as silence; otherwise decibels become a linear
        // factor, e.g. -6 dB gives 10^(-0.3) ≈ 0.50.
        var gain = VolumeDb <= -60 ? 0d : Math.Pow(10, VolumeDb / 20);
        var angle = (Math.Max(-1, Math.Min(1, Pan)) + 1) * Math.PI / 4;    // 0 = hard left .. PI/2 = hard right
        // Constant power, scaled so the centre position stays at unity gain.
        var leftGain = gain * Math.Cos(angle) * Math.Sqrt(2);
        // Hard left (Pan -1) gives angle 0, so left = gain × 1.414 and right = 0; out-of-range Pan
        // is clamped first.
        var rightGain = gain * Math.Sin(angle) * Math.Sqrt(2);
        // Transposes under 0.001 semitones skip the shifter entirely.
        var pitching = Math.Abs(_pitchSettings.Semitones) > 0.001;

        // Samples are treated as interleaved left/right pairs; an odd trailing sample is passed
        // through unchanged.
        for (var i = 0; i < read / 2; i++)
        {
            double l = buffer[offset + i * 2], r = buffer[offset + i * 2 + 1];
            if (pitching) _pitch.ProcessFrame(ref l, ref r);
            // Clamping is needed because panning can boost one side by up to √2 and push samples
            // past ±1.
            buffer[offset + i * 2] = (float)Math.Max(-1, Math.Min(1, l * leftGain));
            buffer[offset + i * 2 + 1] = (float)Math.Max(-1, Math.Min(1, r * rightGain));
        }
        return read;
    }
}

/// <summary>Rehearsal settings remembered per song in the user's application data — so a song keeps its
/// pitch, volume and stereo position between visits.</summary>
public static class RehearsalStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VellaVia", "rehearsal.json");

    private static Dictionary<string, RehearsalSettings>? _all;

    private static Dictionary<string, RehearsalSettings> All()
    {
        if (_all == null)
        {
            try
            {
                if (File.Exists(FilePath))
                    _all = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, RehearsalSettings>>(File.ReadAllText(FilePath));
            }
            catch { }
            _all ??= new Dictionary<string, RehearsalSettings>(StringComparer.OrdinalIgnoreCase);
            // Deserialized dictionaries use the default case-sensitive comparer, so copying them
            // restores case-insensitive path lookup.
            _all = new Dictionary<string, RehearsalSettings>(_all, StringComparer.OrdinalIgnoreCase);
        }
        return _all;
    }

    /// <summary>
    /// Relative and absolute paths to the same file share one entry.
    /// </summary>
    private static string KeyFor(string audioFile) => Path.GetFullPath(audioFile);

    public static RehearsalSettings? Load(string audioFile)
        => All().TryGetValue(KeyFor(audioFile), out var s) ? s : null;

    public static void Save(string audioFile, RehearsalSettings settings)
    {
        // This stamps the caller's own object, which the dictionary then holds by reference.
        settings.SavedAt = DateTime.Now;
        All()[KeyFor(audioFile)] = settings;
        Persist(true);
    }

    public static void Forget(string audioFile)
    {
        // Nothing is written when the file had no entry.
        if (!All().Remove(KeyFor(audioFile))) return;
        Persist(false);
    }

    /// <summary>
    /// Write failures are swallowed, so the in-memory change stays even if the disk is not updated.
    /// </summary>
    private static void Persist(bool createFolder)
    {
        try
        {
            if (createFolder) Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(All(),
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
