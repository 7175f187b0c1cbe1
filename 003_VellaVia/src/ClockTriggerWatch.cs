namespace VellaVia;

/// <summary>
/// The time-of-day watch's state: where the clock was last tick. A clock
/// that moved on more than 5 seconds was changed, and fires nothing.
/// </summary>
public sealed class ClockTriggerWatch
{
    /// <summary>
    /// Seeded with the current time, so the first tick only covers the time since construction.
    /// </summary>
    private TimeSpan _last = DateTime.Now.TimeOfDay;

    /// <summary>This tick's rule, or null when the clock hasn't moved since
    /// the last tick or jumped by more than 5 seconds.</summary>
    public Func<CueItem, TriggerAction?>? Next(TimeSpan nowTod)
    {
        var prev = _last;
        if (nowTod == prev) return null;
        _last = nowTod;
        var step = (nowTod - prev).TotalSeconds;
        // From 23:59:59 to 00:00:02 the raw step is -86397 s. Adding a day gives 3 s, which still
        // fires.
        if (step < 0) step += 86400;      // across midnight
        return step > 5 ? null : TriggerRules.Clock(prev, nowTod);
    }
}
