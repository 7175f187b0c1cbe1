/*
 * Maps cue End Action modes to list positions and captions through two parallel arrays, so list
 * indexes and modes convert both ways.
 */
namespace VellaVia;

// Everything about how a cue's End Action is worded, in one place.
public static class CueModeNames
{
    /// <summary>
    /// Entry i here matches entry i of Names, so reordering one array needs the same change in the
    /// other.
    /// </summary>
    static readonly CueMode[] Order = { CueMode.PlayOnce, CueMode.PlayLoop, CueMode.LoopThenNext,
                                        CueMode.AutoFollow, CueMode.LoopForever, CueMode.Devamp };
    static readonly string[] Names = { "Play once", "Loop", "Loop, then next",
                                       "Play next", "Loop forever", "Devamp" };

    public static object[] Captions() => Names.Cast<object>().ToArray();
    /// <summary>
    /// Out-of-range indexes are clamped: -1 gives PlayOnce, 9 gives Devamp.
    /// </summary>
    public static CueMode ModeAt(int index) =>
        Order[Math.Max(0, Math.Min(Order.Length - 1, index))];
    /// <summary>
    /// A mode missing from Order makes Array.IndexOf return -1, which is clamped to 0, so Caption
    /// shows "Play once".
    /// </summary>
    public static int IndexOf(CueMode mode) => Math.Max(0, Array.IndexOf(Order, mode));
    public static string Caption(CueMode mode) => Names[IndexOf(mode)];
    public static bool HasCount(CueMode mode) =>
        mode == CueMode.PlayLoop || mode == CueMode.LoopThenNext;
}
