using System.Diagnostics;

namespace VellaVia;

/// <summary>
/// The master output: its gain, dim, and which cues are ducking the music.
/// </summary>
public class MasterBus
{
    /// <summary>What dim moves the master output by · unless the operator changes it.</summary>
    public const double DefaultDimDb = -10;

    private readonly List<CueItem> _duckers = new();
    private readonly object _duckLock = new();

    public double MasterDb { get; set; }
    public bool DimActive { get; set; }

    /// <summary>How far dim moves the master output, in dB.</summary>
    public double DimDb { get; set; } = DefaultDimDb;

    /// <summary>
    /// Each reporting source's latest post-gain peak · one slot per source, summed
    /// across slots for the bus level.
    /// </summary>
    private readonly Dictionary<object, MeterSlot> _meterSlots = new();
    private readonly object _meterLock = new();

    /// <summary>
    /// Reports a voice's post-gain peak for the current window. Called from the audio
    /// threads that read this bus.
    /// </summary>
    public void ReportPeak(object source, float left, float right)
    {
        // Audio threads write here while the meter reads on another thread. Both sides hold
        // _meterLock.
        lock (_meterLock)
        {
            // One slot per source, overwritten on each report, never added to. A source's peak
            // counts once however often it reports.
            if (!_meterSlots.TryGetValue(source, out var slot))
            {
                slot = new MeterSlot();
                _meterSlots[source] = slot;
            }
            slot.Left = left;
            slot.Right = right;
            slot.Stamp = Stopwatch.GetTimestamp();
        }
    }

    /// <summary>
    /// The left and right peaks summed across every source reporting in the recent
    /// window · a source that has stopped reporting drops out on its own.
    /// </summary>
    public void GetOutputPeak(out float left, out float right)
    {
        left = 0f;
        right = 0f;
        long now = Stopwatch.GetTimestamp();
        // A quarter second · long enough to keep spanning the meter UI's poll,
        // short enough that a voice that has stopped drops out promptly.
        long window = Stopwatch.Frequency / 4;
        lock (_meterLock)
        {
            // A copy of the keys, because stale slots are removed inside the loop.
            foreach (object key in _meterSlots.Keys.ToList())
            {
                MeterSlot slot = _meterSlots[key];
                // Stale slots are pruned only here, when the bus level is read.
                if (now - slot.Stamp > window)
                {
                    _meterSlots.Remove(key);
                    continue;
                }
                // Peaks are summed, not maxed. Two voices at 0.6 read 1.2, so the bus level can
                // exceed 1.
                left += slot.Left;
                right += slot.Right;
            }
        }
    }

    private sealed class MeterSlot
    {
        public float Left;
        public float Right;
        public long Stamp;
    }

    /// <summary>Mute holds the bus at silence, without forgetting the fader.</summary>
    public bool Muted { get; set; }

    /// <summary>
    /// Gain applied to every engine's output — the master fader, with dim attenuating it
    /// further by <see cref="DimDb"/>; mute silences it.
    /// </summary>
    public float Gain
    {
        get
        {
            if (Muted) return 0f;
            float gain = AudioMath.DbToGain(MasterDb);
            // Dim multiplies the fader. Master −6 dB with dim −10 dB gives 0.501 × 0.316 ≈ 0.158
            // (−16 dB). DbToGain snaps at −60, so a DimDb at or below that makes dim silence the
            // bus.
            if (DimActive) gain *= AudioMath.DbToGain(DimDb);
            return gain;
        }
    }

    /// <summary>Puts a cue in the ducking roster · music sitting under it plays quieter.</summary>
    public void AddDucker(CueItem cue)
    {
        lock (_duckLock)
            if (!_duckers.Contains(cue)) _duckers.Add(cue);
    }

    /// <summary>Takes a cue out of the ducking roster · the music comes back up.</summary>
    public void RemoveDucker(CueItem cue)
    {
        lock (_duckLock) _duckers.Remove(cue);
    }

    /// <summary>Empties the roster.</summary>
    public void ClearDuckers()
    {
        lock (_duckLock) _duckers.Clear();
    }

    /// <summary>The ducking cues, as a snapshot.</summary>
    public List<CueItem> Duckers()
    {
        lock (_duckLock)
            return _duckers.ToList();
    }

    public bool IsDucking
    {
        get
        {
            lock (_duckLock)
                return _duckers.Count > 0;
        }
    }

    /// <summary>
    /// How much a voice's output is cut while cues are ducking. Each ducking cue cuts
    /// its own DuckPercent of the level, so levels multiply: two cues at 50% leave 25%.
    /// A ducking cue doesn't duck itself, quick hits are only ducked by cues set to duck
    /// hits, and preview voices are never ducked at all.
    /// </summary>
    public float DuckGain(CueItem? target, DuckRole role)
    {
        // Preview voices return before the lock is taken.
        if (role == DuckRole.Preview) return 1f;
        double combined = 1.0;
        lock (_duckLock)
        {
            foreach (var dipping in _duckers)
            {
                // Matched by reference: only this very cue object is skipped.
                if (ReferenceEquals(dipping, target)) continue;
                if (role == DuckRole.QuickHit && !dipping.DuckHits) continue;
                // Clamped so a percent out of range can't boost or invert: 150 acts as 100
                // (silence), −20 as 0. Cues at 50% and 20% leave 0.5 × 0.8 = 0.4.
                double t = Math.Max(0, Math.Min(100, dipping.DuckPercent)) / 100.0;
                combined *= 1.0 - t;
            }
        }
        return (float)combined;
    }
}
