using System.Globalization;
using System.Text.Json.Serialization;

namespace VellaVia;

/// <summary>
/// What fires a cue from outside: a key, a MIDI note, a time of day, a timecode, an OSC address or a
/// DMX channel, each switched on by itself and each with its own action. Saved with the cue, so the
/// JSON keys are the property names.
/// </summary>
public class CueTriggers
{
    public bool KeyEnabled { get; set; }
    public KeyCode Key { get; set; } = KeyCode.None;
    public TriggerAction KeyAction { get; set; }

    public bool MidiEnabled { get; set; }
    public int MidiNote { get; set; } = 60;
    /// <summary>1–16; 0 answers on every channel.</summary>
    public int MidiChannel { get; set; }
    public TriggerAction MidiAction { get; set; }

    public bool ClockEnabled { get; set; }
    /// <summary>Time of day as typed, e.g. "20:30:00" (see TryGetClockTime).</summary>
    public string? ClockTime { get; set; }
    public TriggerAction ClockAction { get; set; }

    public bool TimecodeEnabled { get; set; }
    /// <summary>HH:MM:SS:FF.</summary>
    public string? Timecode { get; set; }
    public TriggerAction TimecodeAction { get; set; }
    /// <summary>Listens to the program's own timecode output rather than the input.</summary>
    public bool TimecodeLoopback { get; set; }

    public bool OscEnabled { get; set; }
    public string? OscAddress { get; set; }
    public TriggerAction OscAction { get; set; }

    public bool DmxEnabled { get; set; }
    /// <summary>1–512 in the Art-Net universe chosen in the settings.</summary>
    public int DmxChannel { get; set; } = 1;
    public TriggerAction DmxAction { get; set; }
    /// <summary>Stops the cue when the channel drops back to zero.</summary>
    public bool DmxStopOnRelease { get; set; }

    /// <summary>True when any one of the sources is switched on.</summary>
    [JsonIgnore]
    public bool AnyEnabled => KeyEnabled || MidiEnabled || ClockEnabled || TimecodeEnabled || OscEnabled || DmxEnabled;

    public CueTriggers Clone() => (CueTriggers)MemberwiseClone();

    /// <summary>Switches every source off and keeps their settings, e.g. on a copied cue, which must
    /// not answer to the original's keys.</summary>
    public void DisableAll()
    {
        KeyEnabled = MidiEnabled = ClockEnabled = TimecodeEnabled = OscEnabled = DmxEnabled = false;
    }

    /// <summary>ClockTime as a time of day ("20:30", "20:30:00", "8:05:30.5"); false when it is empty,
    /// unreadable, or not within one day.</summary>
    public bool TryGetClockTime(out TimeSpan time)
    {
        if (TimeSpan.TryParse((ClockTime ?? "").Trim(), CultureInfo.InvariantCulture, out time)
            && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1)) return true;
        time = TimeSpan.Zero;
        return false;
    }
}
