using System.Globalization;

namespace VellaVia;

/// <summary>
/// Clock text in one layout for every place that shows a time.
///
/// No hours while there are none: 1:05, and h:mm:ss the moment they exist.
/// </summary>
public static class TimeText
{
    public static string Format(TimeSpan t)
    {
        // A negative span shows as 0:00.
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        // 65 s reads 1:05 and 3725 s reads 1:02:05.
        return t.TotalHours >= 1
            ? t.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
            : t.ToString(@"m\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// With hundredths of a second - the same hours rule; negative input
    /// reads as zero.
    /// </summary>
    public static string FormatPrecise(double seconds)
    {
        // The hundredths are cut off, not rounded: 65.678 s reads 1:05.67.
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return t.TotalHours >= 1
            ? t.ToString(@"h\:mm\:ss\.ff", CultureInfo.InvariantCulture)
            : t.ToString(@"m\:ss\.ff", CultureInfo.InvariantCulture);
    }
}
