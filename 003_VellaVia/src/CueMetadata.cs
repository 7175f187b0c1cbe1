using System;
using System.Text.Json.Serialization;

namespace VellaVia
{
    /// <summary>
    /// A resumable stopwatch: time carried over from a saved session plus the running stopwatch.
    /// </summary>
    public sealed class ShowClock
    {
        readonly System.Diagnostics.Stopwatch _watch = new System.Diagnostics.Stopwatch();
        TimeSpan _base = TimeSpan.Zero;

        /// <summary>Elapsed since the session began (carried-over time included).</summary>
        public TimeSpan Elapsed => _base + _watch.Elapsed;
        /// <summary>
        /// Ticks include the carried-over time.
        /// </summary>
        public long ElapsedTicks => Elapsed.Ticks;
        public bool IsRunning => _watch.IsRunning;

        /// <summary>
        /// Start after Stop continues from the stopped reading; only Reset or Set go back.
        /// </summary>
        public void Start() => _watch.Start();
        public void Stop() => _watch.Stop();

        /// <summary>A fresh start: zero, stopped.</summary>
        public void Reset()
        {
            _watch.Reset();
            _base = TimeSpan.Zero;
        }

        /// <summary>Takes over a saved elapsed time (negative counts as zero), running again
        /// when <paramref name="running"/> is set.</summary>
        public void Set(TimeSpan elapsed, bool running)
        {
            // Set(5 min, true) followed by 10 s of running reads 5:10.
            _base = elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
            // The watch is zeroed so its old run isn't added to the new base.
            _watch.Reset();
            if (running)
                _watch.Start();
        }
    }

    /// <summary>
    /// One lap of a stopwatch timer.
    /// </summary>
    public sealed class TimerLap
    {
        public string Name;
        public TimeSpan Duration;
        /// <summary>When the lap began, when known.</summary>
        public DateTime? StartedAt;
        /// <summary>When the lap closed.</summary>
        public DateTime EndedAt;
    }

    public sealed class TimerEvent
    {
        /// <summary>
        /// Wall-clock time, unlike Reading, which is the stopwatch value.
        /// </summary>
        public DateTime At;              // real time of day
        public TimeSpan Reading;         // the stopwatch reading then
        public string What = "";
        public string Part = "";
    }

}
