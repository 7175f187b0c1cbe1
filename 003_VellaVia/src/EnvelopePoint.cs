using System;
using System.Linq;

namespace VellaVia
{
    /// <summary>One point of a time/value curve over cue time.</summary>
    public class EnvelopePoint
    {
        public double TimeSec { get; set; }
        public double Value { get; set; }

        public EnvelopePoint() { }

        public EnvelopePoint(double timeSec, double value)
        {
            TimeSec = timeSec;
            Value = value;
        }

        public EnvelopePoint Clone() => new EnvelopePoint(TimeSec, Value);
    }

    /// <summary>Helpers for reading and copying envelope curves.</summary>
    public static class Envelopes
    {
        public const double VolumeMinDb = -40;
        public const double VolumeMaxDb = 12;

        /// <summary>The curve's value at <paramref name="timeSec"/>, linear between points and
        /// held flat before the first and after the last; <paramref name="defaultValue"/> when
        /// there are no points.</summary>
        public static double ValueAt(EnvelopePoint[]? points, double timeSec, double defaultValue)
        {
            // Points must be sorted by TimeSec, ascending, because the search below relies on it.
            if (points == null || points.Length == 0) return defaultValue;
            if (timeSec <= points[0].TimeSec) return points[0].Value;
            var last = points[^1];
            if (timeSec >= last.TimeSec) return last.Value;

            // Invariant: points[lo].TimeSec ≤ timeSec < points[hi].TimeSec, narrowing until the
            // two are neighbours.
            int lo = 0, hi = points.Length - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (points[mid].TimeSec <= timeSec) lo = mid;
                else hi = mid;
            }

            var left = points[lo];
            var right = points[hi];
            var span = right.TimeSec - left.TimeSec;
            // Guards the division. With sorted points and the bounds above, span is positive.
            if (span <= 0) return right.Value;
            // Example: points (0 s, −10) and (4 s, −2) at 1 s give −10 + 8 × 1/4 = −8.
            return left.Value + (right.Value - left.Value) * (timeSec - left.TimeSec) / span;
        }

        /// <summary>
        /// Never returns null; a null curve comes back as an empty array.
        /// </summary>
        public static EnvelopePoint[] CloneAll(EnvelopePoint[]? points)
            => points == null ? Array.Empty<EnvelopePoint>() : points.Select(p => p.Clone()).ToArray();
    }
}
