namespace VellaVia.Mac.Platform;

/// <summary>
/// The show's timecode generator and the frame arithmetic for a cue's timecode OUT range.
/// </summary>
public static class TimecodeOutput
{
    public static readonly TimecodeGenerator Generator = new TimecodeGenerator();

    /// <summary>The frame the cue's timecode OUT ends on, or -1 when it has no valid end.</summary>
    public static long EndFrameOf(CueItem? cue)
    {
        // An end must be non-blank as well as parse.
        if (cue is null || string.IsNullOrWhiteSpace(cue.TcOutEnd) || !TimecodeValue.TryParse(cue.TcOutEnd, out var tc))
            return -1;
        // The cue's own rate is overridden so frames count at the generator's current rate.
        tc.RateCode = Generator.RateCode;
        return Generator.ValueToFrame(tc);
    }

    /// <summary>The frame the cue's timecode OUT starts on, or -1 when it has no valid start.</summary>
    public static long StartFrameOf(CueItem? cue)
    {
        if (cue is null || !TimecodeValue.TryParse(cue.TcOutStart, out var tc))
            return -1;
        tc.RateCode = Generator.RateCode;
        return Generator.ValueToFrame(tc);
    }

    /// <summary>The length of a start-end range in seconds, or -1 when either end is invalid or
    /// the range is empty.</summary>
    public static double RangeSecondsOf(string startText, string endText)
    {
        if (!TimecodeValue.TryParse(startText, out var start) || !TimecodeValue.TryParse(endText, out var end))
            return -1;
        start.RateCode = Generator.RateCode;
        end.RateCode = Generator.RateCode;
        long frames = Generator.ValueToFrame(end) - Generator.ValueToFrame(start);
        // An end equal to or before the start gives −1.
        if (frames <= 0) return -1;
        // Example: 00:00:10:00 to 00:00:20:00 at 25 fps is 250 frames, or 10 s.
        return frames / Generator.RealFps;
    }
}
