using System.Text.Json.Serialization;

namespace VellaVia;

/// <summary>
/// The show's stopwatch: start, pause and hold, the parts of the show as laps,
/// and the operator's log of what happened when.
/// </summary>
public sealed class ShowTimer
{
    /// <summary>The running clock of the current part.</summary>
    public ShowClock Clock { get; } = new();

    /// <summary>
    /// The finished parts in order. TotalSeconds adds up their durations, and Mirror may replace
    /// the whole list.
    /// </summary>
    public List<TimerLap> Laps { get; } = new();
    public List<TimerEvent> Events { get; } = new();
    public string SegmentName { get; set; } = "";
    /// <summary>A pause while nothing was running - the clock waits for Start.</summary>
    public bool Held { get; set; }

    /// <summary>
    /// The reading and the part's name are taken at the moment of the call, so callers must note
    /// before they reset the clock or clear SegmentName.
    /// </summary>
    private void Note(string what)
    {
        Events.Add(new TimerEvent
        {
            At = DateTime.Now, What = what,
            Part = CurrentSegmentName, Reading = Clock.Elapsed
        });
        if (Events.Count > 2000) Events.RemoveAt(0);   // the log keeps the latest 2000
    }
    public DateTime? SegmentStartedAt { get; set; }

    /// <summary>The timer is running.</summary>
    public bool IsRunning => Clock.IsRunning;

    /// <summary>The timer has been started since the last reset (running or paused).</summary>
    public bool Started => Clock.ElapsedTicks > 0;

    /// <summary>Seconds on the current part.</summary>
    public double ElapsedSeconds => Clock.Elapsed.TotalSeconds;

    /// <summary>Seconds across the whole show - prior laps plus the current one.</summary>
    public double TotalSeconds =>
        Laps.Sum(l => l.Duration.TotalSeconds) + Clock.Elapsed.TotalSeconds;

    /// <summary>running / paused / stopped.</summary>
    public string State => Clock.IsRunning ? "running" : (Held ? "paused" : "stopped");

    /// <summary>
    /// Unnamed parts are numbered by laps so far: after two laps the current part reads "Part 3".
    /// </summary>
    public string CurrentSegmentName =>
        string.IsNullOrWhiteSpace(SegmentName) ? $"Part {Laps.Count + 1}" : SegmentName;

    /// <summary>Start, or resume after a stop. False while running or held.</summary>
    public bool CueStarted()
    {
        // The only way out of a hold is Pause(false), which starts the clock even from zero.
        if (Clock.IsRunning || Held) return false;   // a held timer waits for Start
        var first = Clock.ElapsedTicks == 0;
        if (first) SegmentStartedAt = DateTime.Now;
        Note(first ? "Started" : "Resumed");
        Clock.Start();
        return true;
    }

    /// <summary>
    /// Pause(true) holds even a stopped clock, and only a running one gets a log line. Pause(false)
    /// starts the clock, held or not.
    /// </summary>
    public void Pause(bool pause)
    {
        if (pause)
        {
            if (Clock.IsRunning) Note("Paused");
            Clock.Stop();
            Held = true;
            return;
        }
        Held = false;
        var first = Clock.ElapsedTicks == 0;
        if (first) SegmentStartedAt = DateTime.Now;
        if (!Clock.IsRunning) Note(first ? "Started" : "Resumed");
        Clock.Start();
    }

    public bool Stop()
    {
        // A paused or already stopped clock has nothing to stop, and leaves Held as it was.
        if (!Clock.IsRunning) return false;
        Clock.Stop();
        Note("Stopped");
        return true;
    }

    /// <summary>Back to the start - the laps and the log wiped too.</summary>
    public void Reset()
    {
        Clock.Reset();
        Held = false;
        Laps.Clear();
        SegmentName = "";
        SegmentStartedAt = null;
        Events.Clear();
    }

    /// <summary>Record the part as a lap and begin the next one. False when
    /// there's nothing to record yet.</summary>
    public bool Lap()
    {
        // Zero ticks means never started, or reset with nothing run since.
        if (Clock.ElapsedTicks == 0) return false;
        // A lap taken while paused begins the next part paused at zero, with no start time.
        var wasRunning = Clock.IsRunning;
        Note("Lap");
        Laps.Add(new TimerLap
        {
            Name = CurrentSegmentName, Duration = Clock.Elapsed,
            StartedAt = SegmentStartedAt, EndedAt = DateTime.Now
        });
        SegmentName = "";
        Clock.Reset();
        SegmentStartedAt = null;
        if (wasRunning)
        {
            Clock.Start();
            SegmentStartedAt = DateTime.Now;
            Note("Started");
        }
        return true;
    }

    /// <summary>Record the current part and stop there. False when nothing has
    /// been timed yet.</summary>
    public bool EndPart()
    {
        if (Clock.ElapsedTicks == 0) return false;
        // The clock stops before the log line and the lap, so both carry the same final reading.
        Clock.Stop();
        Note("Ended");
        Laps.Add(new TimerLap
        {
            Name = CurrentSegmentName, Duration = Clock.Elapsed,
            StartedAt = SegmentStartedAt, EndedAt = DateTime.Now
        });
        SegmentName = "";
        Clock.Reset();
        SegmentStartedAt = null;
        // Clearing the hold lets the next CueStarted begin the next part.
        Held = false;
        return true;
    }

    /// <summary>When this part last stopped or paused.</summary>
    public DateTime? LastStoppedAt(string part)
    {
        // Only the part's latest event counts: a "Resumed" after a pause gives null.
        var last = Events.LastOrDefault(e => e.Part == part);
        return last is { What: "Stopped" or "Paused" } ? last.At : null;
    }

    /// <summary>Start the current part over - the laps and the log stay.</summary>
    public void ResetCurrent()
    {
        // SegmentName is kept, so the part restarts under the same name.
        var running = Clock.IsRunning;
        Note("Part reset");
        Clock.Reset();
        SegmentStartedAt = null;
        if (running)
        {
            Clock.Start();
            SegmentStartedAt = DateTime.Now;
        }
    }

    /// <summary>
    /// Bring this timer's clock and parts in line with another's. The clock is
    /// only set when the running state differs or it is off by more than a
    /// quarter second. Returns true when the laps changed, so the caller knows
    /// to refresh the lap list.
    /// </summary>
    public bool Mirror(double elapsedSec, bool running, bool held, string segmentName,
                       List<TimerLap> laps)
    {
        // A negative reading is clamped to zero.
        var e = TimeSpan.FromSeconds(Math.Max(0, elapsedSec));
        // Drift within a quarter second is left alone, so the clock doesn't jump on every update:
        // 10.1 s against 10.3 s stays, against 10.6 s it is set.
        if (running != Clock.IsRunning || Math.Abs((Clock.Elapsed - e).TotalSeconds) > 0.25)
        {
            Clock.Set(e, running);
        }

        Held = held;
        SegmentName = segmentName ?? "";
        // Null laps leaves the lap list untouched.
        if (laps == null) return false;

        // Only names and durations are compared; differing start or end times don't count as a
        // change.
        var same = laps.Count == Laps.Count;
        for (var i = 0; same && i < laps.Count; i++)
            same = laps[i].Name == Laps[i].Name && laps[i].Duration == Laps[i].Duration;
        if (same) return false;
        Laps.Clear();
        // The caller's lap objects go into the list as they are, not as copies.
        Laps.AddRange(laps);
        return true;
    }

    /// <summary>The show's running times as a plain-text report: one line per part (its length covers pauses,
    /// since the length is wall clock from start to stop) and a total, plus the show's timer log. The same report
    /// copies to the clipboard, saves as a text file and puts in an email; with csv, as rows for a spreadsheet.</summary>
    public string Report(string title, bool csv = false)
    {
        var t = this;
        var parts = new List<(string Part, DateTime? Started, DateTime? Ended, TimeSpan Length)>();
        foreach (var lap in t.Laps)
            parts.Add((lap.Name, lap.StartedAt, (DateTime?)lap.EndedAt, lap.Duration));
        // The current part is listed only once the timer has counted time. A running part has no
        // end yet; a stopped one ends when it last stopped.
        if (t.ElapsedSeconds > 0)
            parts.Add((t.CurrentSegmentName + (t.IsRunning ? " (still running)" : ""), t.SegmentStartedAt,
                       t.IsRunning ? (DateTime?)null : t.LastStoppedAt(t.CurrentSegmentName), TimeSpan.FromSeconds(t.ElapsedSeconds)));
        // The total is the sum of the listed rows, including the part still running.
        var total = TimeSpan.FromTicks(parts.Sum(r => r.Length.Ticks));
        // A missing time gives an empty cell, so a running part's Ended column stays blank.
        string Clock(DateTime? ch) => ch is { } d ? d.ToString("h:mm:ss tt", System.Globalization.CultureInfo.CurrentCulture) : "";
        string Q(string cell) => "\"" + (cell ?? "").Replace("\"", "\"\"") + "\"";   // quoted so a comma in a name doesn't break a column

        var sb = new System.Text.StringBuilder();
        if (csv)
        {
            // Straight into a spreadsheet: one part per row, the length as a number of seconds too.
            var day = DateTime.Today.ToString("yyyy-MM-dd");
            sb.AppendLine("Show,Date,Part,Started,Ended,Length,Seconds");
            foreach (var r in parts)
                sb.AppendLine(string.Join(",", Q(title), Q(day), Q(r.Part), Q(Clock(r.Started)), Q(Clock(r.Ended)), Q(PlaybackStatus.FormatHms(r.Length.TotalSeconds)),
                    ((int)Math.Round(r.Length.TotalSeconds)).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            sb.AppendLine(string.Join(",", Q(title), Q(day), Q("TOTAL"), Q(""), Q(""), Q(PlaybackStatus.FormatHms(total.TotalSeconds)),
                ((int)Math.Round(total.TotalSeconds)).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // The log is a second table after a blank line, with its own header row.
            if (t.Events.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Show,Date,Time,Event,Part,Timer");
                foreach (var ev in t.Events)
                    sb.AppendLine(string.Join(",", Q(title), Q(ev.At.ToString("yyyy-MM-dd")), Q(Clock(ev.At)), Q(ev.What), Q(ev.Part),
                        Q(PlaybackStatus.FormatHms(ev.Reading.TotalSeconds))));
            }
            return sb.ToString();
        }
        sb.AppendLine($"Show times: {title}");
        sb.AppendLine(DateTime.Now.ToString("dddd, MMMM d, yyyy  ·  h:mm tt", System.Globalization.CultureInfo.CurrentCulture));
        sb.AppendLine();
        // Max throws on an empty sequence, so the width is worked out only when there are parts.
        if (parts.Count == 0) sb.AppendLine("(No times yet.)");
        else
        {
            // Column width is the longest part name, at least 6. Names of 3 letters still pad to
            // 6.
            var w = Math.Max(6, parts.Max(r => r.Part.Length));
            sb.AppendLine("PART".PadRight(w) + "   LENGTH     STARTED       ENDED (LAP / STOP)");
            foreach (var r in parts)
                sb.AppendLine(r.Part.PadRight(w) + "   " + PlaybackStatus.FormatHms(r.Length.TotalSeconds).PadLeft(8) + "   " + Clock(r.Started).PadRight(12) + "  " + Clock(r.Ended));
            // The rule spans the name column plus the fixed width of the other columns.
            sb.AppendLine(new string('-', w + 40));
            sb.AppendLine("TOTAL".PadRight(w) + "   " + PlaybackStatus.FormatHms(total.TotalSeconds).PadLeft(8));
        }
        // The timer log is printed even when there are no parts yet.
        if (t.Events.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("TIMER LOG");
            var w = Math.Max(4, t.Events.Max(ev => ev.Part.Length));
            foreach (var ev in t.Events)
                sb.AppendLine(Clock(ev.At).PadLeft(11) + "   " + ev.What.PadRight(10) + "  " + ev.Part.PadRight(w) +
                    "   at " + PlaybackStatus.FormatHms(ev.Reading.TotalSeconds));
        }
        sb.AppendLine();
        sb.AppendLine("Sent from VellaVia");
        return sb.ToString();
    }
}
