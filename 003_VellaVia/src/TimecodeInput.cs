namespace VellaVia;

/// <summary>An SMPTE timecode as it is measured and written.</summary>
public struct TimecodeValue
{
    public int Hours, Minutes, Seconds, Frames;

    /// <summary>0 = 24fps, 1 = 25fps, 2 = 29.97 drop, 3 = 30.</summary>
    public int RateCode;

    /// <summary>
    /// 29.97 drop counts as 30 frames a second, as does any code other than 0 or 1.
    /// </summary>
    public int NominalFps => RateCode switch { 0 => 24, 1 => 25, _ => 30 };

    public string RateText => RateCode switch
    { 0 => "24 fps", 1 => "25 fps", 2 => "29.97 DF", _ => "30 fps" };

    /// <summary>Seconds since midnight, with the frames as a fraction.</summary>
    public double LabelSeconds => Hours * 3600d + Minutes * 60 + Seconds + (double)Frames / NominalFps;

    /// <summary>This timecode with some frames added, rolling over at midnight.</summary>
    public TimecodeValue AddFrames(int count)
    {
        int nominal = NominalFps;
        // Frames in a day, e.g. 2,160,000 at 25 fps; counting is at the nominal rate with no frame
        // numbers skipped.
        long day = 24L * 3600 * nominal;
        long total = ((Hours * 60L + Minutes) * 60 + Seconds) * nominal + Frames + count;
        total %= day;
        // C# keeps the dividend's sign on %, so going back past midnight wraps: 00:00:00:00 less
        // one frame at 25 fps gives 23:59:59:24.
        if (total < 0) total += day;
        var tc = new TimecodeValue { RateCode = RateCode };
        tc.Frames = (int)(total % nominal);
        total /= nominal;
        tc.Seconds = (int)(total % 60);
        total /= 60;
        tc.Minutes = (int)(total % 60);
        tc.Hours = (int)(total / 60);
        return tc;
    }

    public override string ToString() =>
        $"{Hours:00}:{Minutes:00}:{Seconds:00}{(RateCode == 2 ? ";" : ":")}{Frames:00}";

    public static bool TryParse(string text, out TimecodeValue value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Trim().Split(new[] { ':', ';' });
        if (parts.Length != 4) return false;
        int[] v = new int[4];
        for (int i = 0; i < 4; i++)
            if (!int.TryParse(parts[i].Trim(), out v[i])) return false;
        // Frames may reach 29 at any rate; the result is always 30 fps, even when ';' was used.
        if (v[0] < 0 || v[0] > 23 || v[1] < 0 || v[1] > 59 || v[2] < 0 || v[2] > 59 || v[3] < 0 || v[3] > 29)
            return false;
        value = new TimecodeValue { Hours = v[0], Minutes = v[1], Seconds = v[2], Frames = v[3], RateCode = 3 };
        return true;
    }

    /// <summary>The typed timecode, or null when the text isn't one.</summary>
    public static TimecodeValue? Parse(string text) => TryParse(text, out var tc) ? tc : null;

    public static bool IsOk(string text) => TryParse(text, out _);

    /// <summary>The typed timecode written out in full, some seconds later; "--:--:--:--" when the text isn't one.</summary>
    public static string Ok(string text, double plusSeconds = 0) => TryParse(text, out var tc)
        ? tc.AddFrames((int)Math.Round(plusSeconds * tc.NominalFps)).ToString() : "--:--:--:--";
}

/// <summary>
/// Where timecode comes in from. The values arrive on whatever thread the port uses.
/// </summary>
public class TimecodeInput
{
    /// <summary>
    /// Raised with each timecode delivered; the flag says whether it follows on from the one
    /// before.
    /// </summary>
    public event Action<TimecodeValue, bool>? TimecodeReceived;

    /// <summary>Last value seen (for the panel to show).</summary>
    public TimecodeValue LastTimecode { get; set; }
    public bool HasTimecode { get; set; }
    /// <summary>
    /// Freshness is 300 ms from this time, about 7 frames at 24 fps and 9 at 30.
    /// </summary>
    public DateTime LastAtUtc { get; set; }
    public string SourceName { get; set; } = "";

    /// <summary>Whether timecode has been seen with reasonable freshness.</summary>
    public bool IsRunning =>
        HasTimecode && (DateTime.UtcNow - LastAtUtc).TotalMilliseconds < 300;

    /// <summary>
    /// The last value and time are kept; IsRunning stays false until the next delivery.
    /// </summary>
    public void Reset(string source) { SourceName = source; HasTimecode = false; }

    /// <summary>Called by a port with a decoded timecode. <paramref name="continuous"/>
    /// is false on the first frames after the source appears (it may have jumped).</summary>
    public void Deliver(TimecodeValue tc, bool continuous)
    {
        // State is set before the event so a handler sees the new value, on the port's thread.
        LastTimecode = tc;
        HasTimecode = true;
        LastAtUtc = DateTime.UtcNow;
        TimecodeReceived?.Invoke(tc, continuous);
    }
}
