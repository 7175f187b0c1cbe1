using System.Linq;

namespace VellaVia;

/// <summary>
/// Settings → Timecode's transport for the timecode output (start, stop, locate) and its LTC offset suggestion. Each
/// transport call answers with the line the page shows.
/// </summary>
public partial class MainForm
{
    /// <summary>The latency the LTC output asks of a sound card of its own (TimecodeGenerator.Configure).</summary>
    private const int LtcOwnCardLatencyMs = 60;

    /// <summary>Why the transport can't run the timecode output now; null when it can.</summary>
    private string? TimecodeTransportProblem() =>
        !Features.Ultimate ? Features.LockedText("Timecode output", Edition.Ultimate)
        : !TcOutActive ? "Timecode output is off: choose what to send (MTC, LTC or internal) above."
        : BackupFollowing ? "This computer is the backup: its timecode follows the main's."
        : null;

    internal string StartTimecodeTransport()
    {
        if (TimecodeTransportProblem() is { } problem) return problem;
        TcOut.Start();
        return $"Timecode running from {TcOut.CurrentValue}.";
    }

    internal string StopTimecodeTransport()
    {
        if (TimecodeTransportProblem() is { } problem) return problem;
        TcOut.Stop();
        return $"Timecode stopped at {TcOut.CurrentValue}.";
    }

    /// <summary>Moves the timecode output to the typed time (HH:MM:SS:FF, read at the output's frame rate).</summary>
    internal string LocateTimecodeTransport(string text)
    {
        if (TimecodeTransportProblem() is { } problem) return problem;
        if (!TimecodeValue.TryParse((text ?? "").Trim(), out var tc)) return $"\"{text}\" isn't a timecode: type it as HH:MM:SS:FF.";
        tc.RateCode = TcOut.RateCode;
        TcOut.Locate(tc);
        return $"Timecode at {TcOut.CurrentValue}" + (TcOut.Running ? " (running)." : " (stopped).");
    }

    /// <summary>Puts the suggested LTC offset in the open Settings window: LTC leaves as early as its output's buffer
    /// holds it back (the main output's buffer, or a sound card's own).</summary>
    internal void SuggestTimecodeOffsets()
    {
        var form = OwnedForms.OfType<SettingsForm>().FirstOrDefault();
        if (form == null) return;
        bool toMain = form.tcoCboLtc.SelectedIndex <= 0 && AudioSystem.MainBus != null;
        int ms = toMain ? AudioSystem.MainBus!.BufferMs : LtcOwnCardLatencyMs;
        form.tcoNudOffset.Value = Math.Max(form.tcoNudOffset.Minimum, Math.Min(form.tcoNudOffset.Maximum, ms));
    }
}
