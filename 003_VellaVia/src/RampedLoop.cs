namespace VellaVia;

/// <summary>
/// The speed schedule of a rehearsal "ramped loop": IN to OUT again and again, each pass StepPct
/// faster than the one before, up to 100%, then one last pass at 100% (Final) that plays through
/// once. From 40% at 10% a loop the passes are 40, 50, 60, 70, 80, 90 and 100: seven in all.
/// </summary>
public sealed class RampedLoop
{
    /// <summary>The source's wrap count at the start of the current pass.</summary>
    private int _wraps;

    /// <param name="fromPct">The speed of the first pass.</param>
    /// <param name="stepPct">The rise a loop, used when loops is 0.</param>
    /// <param name="loops">Reach 100% in this many loops (the step is worked out from fromPct); 0
    /// steps by stepPct.</param>
    /// <param name="wraps">The source's wrap count now: only later wraps start new passes.</param>
    public RampedLoop(double fromPct, double stepPct, int loops, int wraps)
    {
        StartPct = fromPct;
        SpeedPct = Math.Min(100, fromPct);
        StepPct = loops > 0 ? StepForLoops(fromPct, loops) : stepPct;
        _wraps = wraps;
        Pass = 1;
        TotalPasses = PassesFor(SpeedPct, StepPct);
    }

    /// <summary>The speed the ramp started from, which ending it puts back.</summary>
    public double StartPct { get; }
    /// <summary>The rise in speed each time round, in percent.</summary>
    public double StepPct { get; }
    /// <summary>The speed of the current pass.</summary>
    public double SpeedPct { get; private set; }
    /// <summary>The current pass, from 1.</summary>
    public int Pass { get; private set; }
    public int TotalPasses { get; private set; }
    /// <summary>The pass at 100%, played once with the loop off.</summary>
    public bool Final => SpeedPct >= 100;

    /// <summary>The step that reaches 100% in the given loops: from 40% in 6 loops is 10% a loop.</summary>
    public static double StepForLoops(double fromPct, int loops) => (100 - fromPct) / Math.Max(1, loops);

    /// <summary>The passes from fromPct to 100%, the last one at 100% included: 40% at 10% is 7.</summary>
    public static int PassesFor(double fromPct, double stepPct) =>
        fromPct >= 100 || stepPct <= 0 ? 1 : (int)Math.Ceiling((100 - fromPct) / stepPct - 1e-9) + 1;

    /// <summary>Given the source's running wrap count; true when a new pass has begun, with SpeedPct
    /// raised by a step (to 100% at most) for each wrap since the last call.</summary>
    public bool Advance(int wraps)
    {
        if (wraps <= _wraps || Final) return false;
        for (int n = wraps - _wraps; n > 0 && !Final; n--)
        {
            Pass++;
            // A step that lands within a hair of 100 (e.g. 60 / 7 seven times) counts as 100.
            SpeedPct = SpeedPct + StepPct >= 100 - 1e-6 ? 100 : SpeedPct + StepPct;
        }
        _wraps = wraps;
        return true;
    }

    /// <summary>SPEED was moved by hand: the current pass goes on from pct, up to 100% in the same
    /// steps, and the total follows.</summary>
    public void Retarget(double pct)
    {
        SpeedPct = Math.Min(100, pct);
        TotalPasses = Pass - 1 + PassesFor(SpeedPct, StepPct);
    }
}
