/*
 * Holds the settings for each per-cue audio effect kind and the container that groups them. Each
 * settings class exposes plain numeric properties, which the JSON serializer reads and writes, and
 * a parameter list from BuildParameters whose getter and setter lambdas read and write those same
 * properties. Clone copies each settings class with MemberwiseClone, then resets the copy's
 * parameter cache and copies base state from the source. CueEffects ties the seven kinds together,
 * and Repair normalises data after loading so the other members can assume non-null objects,
 * sorted automation and a ten-entry graphic EQ gain array.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace VellaVia;

/// <summary>
/// The default passed to each Param call matches the property's initial value (375, 35, 30, 100,
/// 8000), so change both together to keep fresh objects and parameter resets in agreement.
/// </summary>
public class DelaySettings : EffectSettings
{
    public double TimeLeftMs { get; set; } = 375;
    public double TimeRightMs { get; set; } = 375;
    public double FeedbackPct { get; set; } = 35;
    public double MixPct { get; set; } = 30;
    public double PingPong { get; set; } // 0 or 1
    public double LowCutHz { get; set; } = 100;
    public double HighCutHz { get; set; } = 8000;

    public override string Kind => "delay";
    public override string Title => "Delay";

    /// <summary>
    /// The ping-pong setter snaps any value to 0 or 1 at 0.5: 0.49 stores 0 and 0.5 stores 1, so
    /// the stored value stays a flag even when a continuous control sends it.
    /// </summary>
    protected override List<EffectParameter> BuildParameters() =>
    [
        Param("timeL", "Time left", 1, 2000, 375, "ms", 0, () => TimeLeftMs, v => TimeLeftMs = v, true),
        Param("timeR", "Time right", 1, 2000, 375, "ms", 0, () => TimeRightMs, v => TimeRightMs = v, true),
        Param("feedback", "Feedback", 0, 95, 35, "%", 0, () => FeedbackPct, v => FeedbackPct = v),
        Param("mix", "Mix", 0, 100, 30, "%", 0, () => MixPct, v => MixPct = v),
        Param("pingpong", "Ping-pong", 0, 1, 0, "", 0, () => PingPong, v => PingPong = v >= 0.5 ? 1 : 0, false, true),
        Param("lowcut", "Low cut", 20, 2000, 100, "Hz", 0, () => LowCutHz, v => LowCutHz = v, true),
        Param("highcut", "High cut", 1000, 20000, 8000, "Hz", 0, () => HighCutHz, v => HighCutHz = v, true)
    ];

    /// <summary>
    /// The parameter lambdas close over the instance that built them, so the copy's parameter cache
    /// is reset to rebuild them against the copy. CopyBaseFrom then brings over the base class
    /// state.
    /// </summary>
    public DelaySettings Clone()
    {
        var c = (DelaySettings)MemberwiseClone();
        c.ResetParameterCache();
        c.CopyBaseFrom(this);
        return c;
    }
}

public class ParamEqSettings : EffectSettings
{
    public double HpOn { get; set; }
    public double HpHz { get; set; } = 80;
    public double LowShelfHz { get; set; } = 120;
    public double LowShelfDb { get; set; }
    public double Band1Hz { get; set; } = 400;
    public double Band1Db { get; set; }
    public double Band1Q { get; set; } = 1;
    public double Band2Hz { get; set; } = 1500;
    public double Band2Db { get; set; }
    public double Band2Q { get; set; } = 1;
    public double Band3Hz { get; set; } = 5000;
    public double Band3Db { get; set; }
    public double Band3Q { get; set; } = 1;
    public double HighShelfHz { get; set; } = 8000;
    public double HighShelfDb { get; set; }
    public double LpOn { get; set; }
    public double LpHz { get; set; } = 16000;
    public double OutputDb { get; set; }

    public override string Kind => "parametric";
    public override string Title => "Parametric EQ";

    /// <summary>
    /// The hpOn and lpOn setters use the same 0.5 threshold as the delay's ping-pong, so these
    /// switches always hold exactly 0 or 1.
    /// </summary>
    protected override List<EffectParameter> BuildParameters() =>
    [
        Param("hpOn", "High-pass", 0, 1, 0, "", 0, () => HpOn, v => HpOn = v >= 0.5 ? 1 : 0, false, true),
        Param("hpHz", "HP freq", 20, 1000, 80, "Hz", 0, () => HpHz, v => HpHz = v, true),
        Param("lsHz", "Low shelf", 20, 1000, 120, "Hz", 0, () => LowShelfHz, v => LowShelfHz = v, true),
        Param("lsDb", "Low shelf gain", -18, 18, 0, "dB", 1, () => LowShelfDb, v => LowShelfDb = v),
        Param("b1Hz", "Band 1 freq", 20, 20000, 400, "Hz", 0, () => Band1Hz, v => Band1Hz = v, true),
        Param("b1Db", "Band 1 gain", -18, 18, 0, "dB", 1, () => Band1Db, v => Band1Db = v),
        Param("b1Q", "Band 1 Q", 0.1, 10, 1, "", 2, () => Band1Q, v => Band1Q = v, true),
        Param("b2Hz", "Band 2 freq", 20, 20000, 1500, "Hz", 0, () => Band2Hz, v => Band2Hz = v, true),
        Param("b2Db", "Band 2 gain", -18, 18, 0, "dB", 1, () => Band2Db, v => Band2Db = v),
        Param("b2Q", "Band 2 Q", 0.1, 10, 1, "", 2, () => Band2Q, v => Band2Q = v, true),
        Param("b3Hz", "Band 3 freq", 20, 20000, 5000, "Hz", 0, () => Band3Hz, v => Band3Hz = v, true),
        Param("b3Db", "Band 3 gain", -18, 18, 0, "dB", 1, () => Band3Db, v => Band3Db = v),
        Param("b3Q", "Band 3 Q", 0.1, 10, 1, "", 2, () => Band3Q, v => Band3Q = v, true),
        Param("hsHz", "High shelf", 1000, 20000, 8000, "Hz", 0, () => HighShelfHz, v => HighShelfHz = v, true),
        Param("hsDb", "High shelf gain", -18, 18, 0, "dB", 1, () => HighShelfDb, v => HighShelfDb = v),
        Param("lpOn", "Low-pass", 0, 1, 0, "", 0, () => LpOn, v => LpOn = v >= 0.5 ? 1 : 0, false, true),
        Param("lpHz", "LP freq", 1000, 20000, 16000, "Hz", 0, () => LpHz, v => LpHz = v, true),
        Param("out", "Output", -18, 18, 0, "dB", 1, () => OutputDb, v => OutputDb = v)
    ];

    public ParamEqSettings Clone()
    {
        var c = (ParamEqSettings)MemberwiseClone();
        c.ResetParameterCache();
        c.CopyBaseFrom(this);
        return c;
    }
}

public class GraphicEqSettings : EffectSettings
{
    /// <summary>
    /// BandHz and BandNames are parallel arrays indexed by band number, and BuildParameters,
    /// SetGain and Repair all assume exactly ten entries.
    /// </summary>
    public static readonly double[] BandHz = [31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000];
    public static readonly string[] BandNames = ["31 Hz", "62 Hz", "125 Hz", "250 Hz", "500 Hz", "1 kHz", "2 kHz", "4 kHz", "8 kHz", "16 kHz"];

    public double[] Gains { get; set; } = new double[10];
    public double OutputDb { get; set; }

    public override string Kind => "graphic";
    public override string Title => "10-band EQ";

    /// <summary>
    /// Builds keys "g0" to "g9" followed by "out". The per-iteration copy into band is needed
    /// because a for-loop variable is shared across iterations. Without it, every lambda would see
    /// the final value 10.
    /// </summary>
    protected override List<EffectParameter> BuildParameters()
    {
        var list = new List<EffectParameter>();
        for (var b = 0; b < 10; b++)
        {
            var band = b;
            list.Add(Param("g" + band, BandNames[band], -12, 12, 0, "dB", 1,
                () => GainOf(band), v => SetGain(band, v)));
        }

        list.Add(Param("out", "Output", -18, 18, 0, "dB", 1, () => OutputDb, v => OutputDb = v));
        return list;
    }

    /// <summary>
    /// Reads as 0 rather than throwing when Gains is null or shorter than the band index, so data
    /// loaded without Gains still shows flat bands.
    /// </summary>
    private double GainOf(int band) => Gains != null && band < Gains.Length ? Gains[band] : 0;

    /// <summary>
    /// Grows a null or short array to ten entries and keeps the existing values. For example, with
    /// six stored gains, SetGain(8, 3) copies those six into a new array and sets index 8 to 3. An
    /// array longer than ten is left as is.
    /// </summary>
    private void SetGain(int band, double value)
    {
        if (Gains == null || Gains.Length < 10)
        {
            var fresh = new double[10];
            if (Gains != null) Array.Copy(Gains, fresh, Math.Min(10, Gains.Length));
            Gains = fresh;
        }

        Gains[band] = value;
    }

    /// <summary>
    /// MemberwiseClone alone would share the Gains array, so editing one copy's bands would change
    /// the other. ToArray gives the copy its own array, and a null array becomes ten zeros.
    /// </summary>
    public GraphicEqSettings Clone()
    {
        var c = (GraphicEqSettings)MemberwiseClone();
        c.Gains = (Gains ?? new double[10]).ToArray();
        c.ResetParameterCache();
        c.CopyBaseFrom(this);
        return c;
    }
}

public class CompressorSettings : EffectSettings
{
    public double ThresholdDb { get; set; } = -18;
    public double Ratio { get; set; } = 3;
    public double KneeDb { get; set; } = 6;
    public double AttackMs { get; set; } = 10;
    public double ReleaseMs { get; set; } = 150;
    public double MakeupDb { get; set; } // "Gain"

    /// <summary>Display-only: gain reduction currently applied, for the meter.</summary>
    [JsonIgnore]
    public double CurrentReductionDb { get; set; }

    public override string Kind => "compressor";
    public override string Title => "Compressor";

    protected override List<EffectParameter> BuildParameters() =>
    [
        Param("threshold", "Threshold", -60, 0, -18, "dB", 1, () => ThresholdDb, v => ThresholdDb = v),
        Param("ratio", "Ratio", 1, 20, 3, ": 1", 1, () => Ratio, v => Ratio = v, true),
        Param("knee", "Knee", 0, 12, 6, "dB", 1, () => KneeDb, v => KneeDb = v),
        Param("attack", "Attack", 0.1, 200, 10, "ms", 1, () => AttackMs, v => AttackMs = v, true),
        Param("release", "Release", 5, 2000, 150, "ms", 0, () => ReleaseMs, v => ReleaseMs = v, true),
        Param("makeup", "Gain (make-up)", -12, 24, 0, "dB", 1, () => MakeupDb, v => MakeupDb = v)
    ];

    public CompressorSettings Clone()
    {
        var c = (CompressorSettings)MemberwiseClone();
        c.ResetParameterCache();
        c.CopyBaseFrom(this);
        return c;
    }
}

public class PitchSettings : EffectSettings
{
    public double Semitones { get; set; } // whole semitones
    public double Cents { get; set; } // fine tune
    public double WindowMs { get; set; } = 60; // grain
    public double MixPct { get; set; } = 100;

    public override string Kind => "pitch";
    public override string Title => "Pitch shift";

    /// <summary>Pitch ratio from the semitone and cent settings.</summary>
    [JsonIgnore]
    public double Ratio => Math.Pow(2, (Semitones + Cents / 100.0) / 12.0);

    /// <summary>
    /// The semitone setter rounds, so 3.6 is stored as 4. Math.Round uses banker's rounding by
    /// default, so 2.5 is stored as 2.
    /// </summary>
    protected override List<EffectParameter> BuildParameters() =>
    [
        Param("semitones", "Pitch", -12, 12, 0, "semitones", 0, () => Semitones, v => Semitones = Math.Round(v)),
        Param("cents", "Fine tune", -100, 100, 0, "cents", 0, () => Cents, v => Cents = v),
        Param("window", "Grain", 20, 120, 60, "ms", 0, () => WindowMs, v => WindowMs = v),
        Param("mix", "Mix", 0, 100, 100, "%", 0, () => MixPct, v => MixPct = v)
    ];

    public PitchSettings Clone()
    {
        var c = (PitchSettings)MemberwiseClone();
        c.ResetParameterCache();
        c.CopyBaseFrom(this);
        return c;
    }
}

/// <summary>
/// Speed is not a live effect — it changes the tempo, so it is only applied
/// when rendering to a new cue. This just carries the setting for that.
/// </summary>
public class SpeedSettings : EffectSettings
{
    public double SpeedPct { get; set; } = 100; // 50–200

    public override string Kind => "speed";
    public override string Title => "Speed (render only)";

    /// <summary>
    /// The speed setter rounds to a whole percent with the same banker's rounding, so 100.5 becomes
    /// 100.
    /// </summary>
    protected override List<EffectParameter> BuildParameters() =>
    [
        Param("speed", "Speed \u2014 used when rendering to a new cue", 50, 200, 100, "%", 0,
            () => SpeedPct, v => SpeedPct = Math.Round(v))
    ];

    public SpeedSettings Clone()
    {
        var c = (SpeedSettings)MemberwiseClone();
        c.ResetParameterCache();
        c.CopyBaseFrom(this);
        return c;
    }
}

public class CueEffects
{
    public PitchSettings Pitch { get; set; } = new();
    public SpeedSettings Speed { get; set; } = new();
    public ParamEqSettings ParametricEq { get; set; } = new();
    public GraphicEqSettings GraphicEq { get; set; } = new();
    public CompressorSettings Compressor { get; set; } = new();
    public DelaySettings Delay { get; set; } = new();
    public ReverbSettings Reverb { get; set; } = new();

    /// <summary>Global bypass: every effect off, but settings are kept.</summary>
    public bool BypassAll { get; set; }

    /// <summary>
    /// Builds a new seven-element array on every read, in a fixed order with the EQs first and
    /// pitch and speed last. A null member shows up as a null entry.
    /// </summary>
    [JsonIgnore]
    public EffectSettings[] All =>
        [ParametricEq, GraphicEq, Compressor, Delay, Reverb, Pitch, Speed];

    /// <summary>Any effect will act on playback at some point.</summary>
    [JsonIgnore]
    public bool AnyInUse => !BypassAll && All.Any(e => e.IsEverOn);

    /// <summary>
    /// A null member is replaced by a default object before cloning, so the result never has null
    /// settings even when the source does.
    /// </summary>
    public CueEffects Clone()
    {
        return new CueEffects
        {
            Pitch = (Pitch ?? new PitchSettings()).Clone(),
            Speed = (Speed ?? new SpeedSettings()).Clone(),
            ParametricEq = (ParametricEq ?? new ParamEqSettings()).Clone(),
            GraphicEq = (GraphicEq ?? new GraphicEqSettings()).Clone(),
            Compressor = (Compressor ?? new CompressorSettings()).Clone(),
            Delay = (Delay ?? new DelaySettings()).Clone(),
            Reverb = (Reverb ?? new ReverbSettings()).Clone(),
            BypassAll = BypassAll
        };
    }

    /// <summary>Fills in missing settings objects and keeps automation ordered.</summary>
    public void Repair()
    {
        // Deserialised data can leave members null, so each one gets a default object before the
        // loop reads All.
        Pitch ??= new PitchSettings();
        Speed ??= new SpeedSettings();
        ParametricEq ??= new ParamEqSettings();
        GraphicEq ??= new GraphicEqSettings();
        Compressor ??= new CompressorSettings();
        Delay ??= new DelaySettings();
        Reverb ??= new ReverbSettings();
        foreach (var e in All)
        {
            e.Automation ??= [];
            // OrderBy is a stable sort, so automation points with equal TimeSec keep their
            // original relative order.
            e.Automation = e.Automation.OrderBy(t => t.TimeSec).ToArray();
        }

        // Unlike SetGain, this forces exactly ten entries. A longer array is cut to its first ten
        // gains, and a shorter one is padded with zeros.
        if (GraphicEq.Gains == null || GraphicEq.Gains.Length != 10)
        {
            var fresh = new double[10];
            if (GraphicEq.Gains != null) Array.Copy(GraphicEq.Gains, fresh, Math.Min(10, GraphicEq.Gains.Length));
            GraphicEq.Gains = fresh;
        }
    }
}

/// <summary>
/// Values maps string keys to numbers. IsUser is excluded from JSON, so whatever sets it has to do
/// so again after each load.
/// </summary>
public class EffectPreset
{
    public string Name { get; set; }
    public Dictionary<string, double> Values { get; set; } = new();
    [JsonIgnore]
    public bool IsUser { get; set; }
}
