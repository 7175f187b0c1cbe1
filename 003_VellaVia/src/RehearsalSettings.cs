namespace VellaVia;

/// <summary>
/// One song's rehearsal settings, kept per file by RehearsalStore in rehearsal.json. The defaults are
/// those of a song opened for the first time: the whole file, looping, at normal speed.
/// </summary>
public class RehearsalSettings
{
    public double InSec { get; set; }
    /// <summary>Not after InSec means the end of the file.</summary>
    public double OutSec { get; set; }
    public bool LoopOn { get; set; } = true;
    public double SpeedPct { get; set; } = 100;
    public double PitchSemitones { get; set; }
    public double VolumeDb { get; set; }
    /// <summary>-1 left to 1 right.</summary>
    public double Pan { get; set; }
    /// <summary>The ramped loop reaches 100% in RampLoops loops, rather than RampStepPct a loop.</summary>
    public bool RampByLoops { get; set; }
    public int RampLoops { get; set; } = 6;
    public double RampStepPct { get; set; } = 10;
    public DateTime SavedAt { get; set; }
}
