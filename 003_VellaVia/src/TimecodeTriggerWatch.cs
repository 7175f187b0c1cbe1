namespace VellaVia;

/// <summary>
/// The timecode watch's per-source state: the last label read. Only a run
/// that moves forwards by at most a second puts the cues between the two
/// labels in range, so a rewind or a jump fires nothing.
/// </summary>
public sealed class TimecodeTriggerWatch
{
    /// <summary>
    /// NaN means there has been no read since construction or Reset.
    /// </summary>
    private double _prevSec = double.NaN;

    /// <summary>The rule for the span between the last read and this one, for
    /// the caller to test against its cue list - null when nothing was crossed
    /// (not continuous, no earlier read, a rewind, a repeat or a jump past a
    /// second). Every read becomes the next span's start.</summary>
    public Func<CueItem, TriggerAction?>? Next(
        TimecodeValue tc, bool continuous, bool fromLoopback, bool loopbackAllowed)
    {
        var now = tc.LabelSeconds;
        Func<CueItem, TriggerAction?>? hit = null;
        // The check runs before the fields update, so the first read after a reseed only sets the
        // start.
        if (continuous && !double.IsNaN(_prevSec) && now > _prevSec && now - _prevSec <= 1.0)
            hit = TriggerRules.Timecode(_prevSec, now, tc.RateCode, fromLoopback, loopbackAllowed);
        // Every read moves the start, even one that fired nothing, so after a jump the next
        // continuous step fires from the new place.
        _prevSec = now;
        return hit;
    }

    /// <summary>The next event reseeds.</summary>
    public void Reset() => _prevSec = double.NaN;
}
