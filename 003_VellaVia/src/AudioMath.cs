namespace VellaVia;

/// <summary>
/// The dB ↔ gain and display helpers applied to audio controls.
/// </summary>
public static class AudioMath
{
    /// <summary>Below this a gain is treated as silence and snaps to −∞ dB.</summary>
    public const double SilenceDb = -60;

    /// <summary>dB → linear gain · −∞ (or below the silence threshold) maps to 0, everything else to Math.Pow(10, dB/20).</summary>
    public static float DbToGain(double db) =>
        db <= SilenceDb ? 0f : (float)Math.Pow(10.0, db / 20.0);

    /// <summary>A gain in dB as display text · "−∞ dB" below the silence threshold, "0 dB" near zero, else a signed "+x.y dB".</summary>
    public static string FormatDb(double db)
    {
        // The threshold itself is included: −60 dB already shows as "−∞ dB".
        if (db <= SilenceDb) return "-∞ dB";
        if (Math.Abs(db) < 0.05) return "0 dB";
        // Positive values get an explicit plus, with at most one decimal: 3.14 becomes "+3.1 dB".
        // The check above keeps tiny values from showing as "+0" or "−0".
        return db.ToString("+0.#;-0.#") + " dB";
    }

    /// <summary>A pan position as display text · "C" at centre, "L n" / "R n" (to −100 … 100) otherwise.</summary>
    public static string FormatPan(double pan)
    {
        // Pan runs −1 … 1 and shows as −100 … 100. Anything rounding to 0, such as −0.004, shows
        // as "C".
        int value = (int)Math.Round(pan * 100);
        if (value == 0) return "C";
        return (value < 0 ? "L " : "R ") + Math.Abs(value);
    }

    /// <summary>A duck percentage as display text · the dB cut it produces, or "−∞ dB" at 100%.</summary>
    public static string DuckPercentToDb(double percent)
    {
        // The percent is clamped to 0 … 100. 50% gives gain 0.5, and 20·log10(0.5) ≈ −6.02, shown
        // as "-6 dB".
        double gain = 1 - Math.Max(0, Math.Min(100, percent)) / 100;
        // A gain of 0.001 is −60 dB, the point where FormatDb shows "−∞" anyway. The cutoff also
        // keeps Log10 away from zero.
        if (gain <= 0.001) return "-∞ dB";
        return FormatDb(20 * Math.Log10(gain));
    }
}
