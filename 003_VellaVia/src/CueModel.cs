using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaVia;

/// <summary>A network message a cue sends when it fires - OSC or MIDI. The
/// message parsers are OscText and MidiText.</summary>
public class CueSend
{
    public bool Enabled { get; set; } = true;

    /// <summary>"osc" or "midi".</summary>
    public string Kind { get; set; } = "osc";

    /// <summary>A destination's name, or empty for the default OSC destination.</summary>
    public string Target { get; set; } = "";

    /// <summary>The message text, interpreted per Kind - an OSC command line or
    /// a MIDI message.</summary>
    public string Message { get; set; } = "";

    /// <summary>When this send goes out as the cue stops rather than as it
    /// fires.</summary>
    public bool OnStop { get; set; }

    /// <summary>Seconds to wait before sending.</summary>
    public double DelaySec { get; set; }

    /// <summary>A keyframe send's stamp: seconds into the cue.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? AtSec { get; set; }

    /// <summary>
    /// AtSec is left out of the JSON while null, so a file without it loads as a send that isn't a
    /// keyframe.
    /// </summary>
    [JsonIgnore] public bool IsKeyframe => AtSec != null;
    /// <summary>
    /// The kind is matched ignoring case, and anything other than "midi" is treated as OSC.
    /// </summary>
    [JsonIgnore] public bool IsMidi => string.Equals(Kind, "midi", StringComparison.OrdinalIgnoreCase);

    /// <summary>Why this message's output is switched off in the settings -
    /// empty while it is on. MIDI and OSC have separate switches.</summary>
    public string OutputSwitchedOff()
    {
        // The settings are read at every call, so a change there takes effect on the next check.
        var s = AppSettings.Current;
        if (IsMidi) return s.CueMidiOutEnabled ? "" : "MIDI output from cues is off (Settings → MIDI)";
        return s.CueOscOutEnabled ? "" : "OSC output from cues is off (Settings → Show control)";
    }

    /// <summary>
    /// Every member is a value or a string, so the shallow copy shares nothing that can be changed.
    /// </summary>
    public CueSend Clone() => (CueSend)MemberwiseClone();

    /// <summary>Copies of every send in the list, nulls left out.</summary>
    public static List<CueSend> CloneAll(List<CueSend>? list) =>
        list == null ? new List<CueSend>() : list.Where(x => x != null).Select(x => x.Clone()).ToList();

    /// <summary>Why the message can't go out, or "" when it checks out.</summary>
    public string Problem()
    {
        if (string.IsNullOrWhiteSpace(Message)) return "type a message";
        if (IsMidi)
        {
            // The parser's own message becomes the problem shown.
            return MidiText.TryParse(Message, out _, out var midiOne) ? "" : midiOne;
        }
        return OscText.TryParse(Message, out _, out _, out var oscOne) ? "" : oscOne;
    }
}

/// <summary>A named OSC send target - a show can name several and cues pick
/// by name.</summary>
public class OscDestination
{
    /// <summary>
    /// Every member is a value or a string, so the shallow copy is independent of the original.
    /// </summary>
    public OscDestination Clone() => (OscDestination)MemberwiseClone();
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 8000;
}

/// <summary>A DMX cue action: set channels to a level, with an optional fade.</summary>
public class CueDmx
{
    public bool Enabled { get; set; } = true;
    /// <summary>Channel numbers and ranges - "1-4, 10, 12".</summary>
    public string Channels { get; set; } = "";
    /// <summary>
    /// The 0–255 range is checked by Problem, not by the setter.
    /// </summary>
    public int Level { get; set; } = 255;
    public double FadeSec { get; set; }

    /// <summary>When this level write goes out as the cue stops rather than as
    /// it fires.</summary>
    public bool OnStop { get; set; }

    /// <summary>A keyframe level's stamp: seconds into the cue. Same as
    /// CueSend.AtSec.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? AtSec { get; set; }
    [JsonIgnore] public bool IsKeyframe => AtSec != null;

    public CueDmx Clone() => (CueDmx)MemberwiseClone();

    /// <summary>Copies of every DMX action in the list - see CueSend.CloneAll.</summary>
    public static List<CueDmx> CloneAll(List<CueDmx>? list) =>
        list == null ? new List<CueDmx>() : list.Where(x => x != null).Select(x => x.Clone()).ToList();

    /// <summary>Why the text can't be a channel set, or "" when it checks out:
    /// numbers and a-b ranges over 1-512, at least one channel.</summary>
    public string Problem()
    {
        // The level is only checked once the channels parse, so a bad channel list is reported
        // first.
        return TryParseChannels(Channels, out _, out var why) ? (Level < 0 || Level > 255 ? "level 0–255" : "") : why;
    }

    public static bool TryParseChannels(string text, out List<int> channels, out string problem)
    {
        channels = new List<int>();
        problem = "";
        if (string.IsNullOrWhiteSpace(text)) { problem = "type the channels, e.g. 1-4, 10"; return false; }
        // numbers and a-b ranges; anything else is reported as the problem
        var seen = new HashSet<int>();   // overlapping ranges must not hold a channel twice
        // Commas, semicolons and spaces all separate parts: "1-4, 10" gives 1, 2, 3, 4, 10.
        foreach (var part in text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Since '-' splits the part, a negative number can't be typed.
            var bounds = part.Split(new[] { '-', '–' }, StringSplitOptions.RemoveEmptyEntries);   // a typed en dash works too
            int lo, hi;
            if (bounds.Length == 1 && int.TryParse(bounds[0], out lo)) { hi = lo; }
            else if (bounds.Length == 2 && int.TryParse(bounds[0], out lo) && int.TryParse(bounds[1], out hi))
            {
                if (hi < lo) (lo, hi) = (hi, lo);   // a backwards range means the same stretch
            }
            else { problem = $"\"{part}\" isn't a channel or a range (e.g. 1-4)"; return false; }
            // The bounds are checked for each part before any of its channels are added.
            if (lo < 1 || hi > 512) { problem = "channels are 1–512"; return false; }
            // Channels keep the order they were first typed: "3, 1-4" gives 3, 1, 2, 4.
            for (var c = lo; c <= hi; c++) if (seen.Add(c)) channels.Add(c);
        }
        return channels.Count > 0;
    }
}
