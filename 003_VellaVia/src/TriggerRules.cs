namespace VellaVia;

/// <summary>
/// What counts as a message firing a cue. Each rule checks one incoming event
/// against a cue's triggers and answers with the cue's action, or null when
/// the cue doesn't match.
/// </summary>
public static class TriggerRules
{
    /// <summary>The action when the condition holds, otherwise null.</summary>
    public static TriggerAction? MatchIf(bool condition, TriggerAction action) =>
        condition ? action : null;

    /// <summary>
    /// A key only fires a cue whose key trigger is switched on.
    /// </summary>
    public static TriggerAction? Key(CueItem c, KeyCode pressed) =>
        MatchIf(c.Triggers.KeyEnabled && c.Triggers.Key == pressed, c.Triggers.KeyAction);

    /// <summary>Channel 0 in the cue fires from every channel.</summary>
    public static TriggerAction? MidiNote(CueItem c, int channel, int note)
    {
        var t = c.Triggers;
        return MatchIf(
            t.MidiEnabled && t.MidiNote == note && (t.MidiChannel == 0 || t.MidiChannel == channel),
            t.MidiAction);
    }

    /// <summary>
    /// One timecode event against a cue. A loopback cue (while loopback is
    /// allowed) only matches events that came from loopback; every other cue
    /// only matches events that didn't.
    /// </summary>
    public static Func<CueItem, TriggerAction?> Timecode(
        double fromSec, double toSec, int frameRateCode, bool fromLoopback, bool loopbackAllowed) =>
        c =>
        {
            var t = c.Triggers;
            if (!t.TimecodeEnabled) return null;
            // A loopback cue while loopback is off counts as an ordinary cue: (true && false) is
            // false, so it only matches events that didn't come from loopback.
            if ((t.TimecodeLoopback && loopbackAllowed) != fromLoopback) return null;
            if (!TimecodeValue.TryParse(t.Timecode, out var v)) return null;
            // the cue's label read at the event's frame rate
            v.RateCode = frameRateCode;
            var sec = v.LabelSeconds;
            // The span is open at the start and closed at the end, so a label that lands exactly
            // on one read fires in one span only, never in the next as well.
            return MatchIf(fromSec < sec && sec <= toSec, t.TimecodeAction);
        };

    public static Func<CueItem, TriggerAction?> Clock(TimeSpan prev, TimeSpan now) =>
        c =>
        {
            var t = c.Triggers;
            if (!t.ClockEnabled || !t.TryGetClockTime(out var tod)) return null;
            // Across midnight, from 23:59:58 to 00:00:01: tod 23:59:59 passes tod > prev and
            // 00:00:00 passes tod <= now.
            bool hit = now >= prev ? prev < tod && tod <= now   // same day
                       : tod > prev || tod <= now;              // across midnight
            return MatchIf(hit, t.ClockAction);
        };
}
