using System.Globalization;

namespace VellaVia;

/// <summary>
/// The rehearsal player's side of OSC IN: addresses under /rehearsal become commands for
/// the rehearsal window.
///
/// The in/out and seek values are seconds of the file being rehearsed.
/// </summary>
public static class RehearsalOsc
{
    public const string Help =
        "REHEARSAL   (Pro; commands go to the rehearsal window used last)\r\n" +
        "  /rehearsal/open <n>            open cue n in rehearsal mode   (also /rehearsal/open/<n>)\r\n" +
        "  /rehearsal/open/hit/<n|name>   open a quick hit in rehearsal mode   ·   /rehearsal/close\r\n" +
        "  /rehearsal/play   /pause   /toggle   /stop      play, pause, play or pause, stop (back to IN)\r\n" +
        "  /rehearsal/in <sec>   /out <sec>               set IN / OUT, in seconds of the file\r\n" +
        "  /rehearsal/in   /out   (no value)              mark IN / OUT where it's playing   (also /markin  /markout)\r\n" +
        "  /rehearsal/whole                               IN and OUT back to the whole file\r\n" +
        "  /rehearsal/toin   /toout   /seek <sec>         move the playhead to IN, to OUT, or to a time\r\n" +
        "  /rehearsal/loop   on | off | toggle | <1|0>    loop between IN and OUT\r\n" +
        "  /rehearsal/speed <50–150>   /speed/up   /down  speed in %, pitch kept (up / down: 5% a step)\r\n" +
        "  /rehearsal/pitch <-12…12>   /volume <dB>   /pan <-100…100>    each also /up   /down\r\n" +
        "  /rehearsal/ramp   start | stop | toggle | <1|0>     ramped loop: faster each loop up to 100%, then once at 100%\r\n" +
        "  /rehearsal/ramp/step <%>       raise the speed by this much each loop\r\n" +
        "  /rehearsal/ramp/loops <n>      or reach 100% in this many loops (works out the step)\r\n" +
        "  /rehearsal/ramp/mode step | loops              which of the two the next ramp uses";

    /// <summary>
    /// Translates an OSC address meant for the rehearsal window into a command for it, or
    /// null when the address isn't one it knows.
    /// </summary>
    public static Command? Parse(string[] parts, OscMessage msg)
    {
        // parts[0] must be exactly "rehearsal"; every match in this parser is case-sensitive.
        if (parts is null || parts.Length < 2 || parts[0] != "rehearsal") return null;
        var action = parts[1];
        // Read for every action from the third part on, though only some cases use it.
        bool hasValue = TryValue(parts, 2, msg, out var value);
        switch (action)
        {
            case "open":
                if (parts.Length >= 3 && (parts[2] == "hit" || parts[2] == "quickhit"))
                {
                    // Rejoined with "/" so a name containing slashes survives the split. With no
                    // further parts, the first string argument is the name.
                    var name = parts.Length >= 4 ? string.Join("/", parts, 3, parts.Length - 3)
                                                 : msg.FirstString();
                    return string.IsNullOrWhiteSpace(name) ? null : new Command { Action = "openhit", Target = name };
                }
                // Rounded to a whole cue number. Math.Round rounds halves to even, so 2.5 opens
                // cue 2 and 3.5 opens cue 4.
                return hasValue ? new Command { Action = "open", Value = Math.Round(value) } : null;
            case "openhit":
            {
                var name = parts.Length >= 3 ? string.Join("/", parts, 2, parts.Length - 2)
                                             : msg.FirstString();
                return string.IsNullOrWhiteSpace(name) ? null : new Command { Action = "openhit", Target = name };
            }
            case "play": case "stop": case "markout": case "close":
            case "pause": case "whole": case "toout": case "toggle":
                return new Command { Action = action };
            case "toin": case "fromin":
                // "toin" and "fromin" give the same command.
                return new Command { Action = "fromin" };
            case "start": case "resume":
                return new Command { Action = "play" };
            case "markin":
                return new Command { Action = "markin" };
            case "in": case "out":
                // A value in the address sets the mark; none marks it where it is playing.
                return hasValue
                    ? new Command { Action = action, Value = Math.Max(0, value) }
                    : new Command { Action = "mark" + action };
            case "seek":
                // A negative time clamps to 0; a seek without a number is ignored.
                return hasValue ? new Command { Action = "seek", Value = Math.Max(0, value) } : null;
            case "loop":
                return OnOffToggle(parts, msg, "loop");
            case "speed":
                // "up" and "down" step the speed by five percent.
                return Level(parts, msg, "speed", 5);
            case "pitch":
                return Level(parts, msg, "pitch", 1);
            case "volume":
                return Level(parts, msg, "volume", 1);
            case "pan":
                // -100…100, or -1…1 when sent as a floating-point number.
                return Level(parts, msg, "pan", 5);
            case "ramp":
            case "rampedloop":
            {
                var how = parts.Length >= 3 ? parts[2] : "";
                switch (how)
                {
                    case "start": case "on": return new Command { Action = "rampstart" };
                    case "stop": case "off": return new Command { Action = "rampstop" };
                    case "toggle": return new Command { Action = "ramptoggle" };
                    case "step": case "percent":
                        // How much the speed goes up every loop, in percent.
                        return TryValue(parts, 3, msg, out var step)
                            ? new Command { Action = "rampstep", Value = step } : null;
                    case "loops":
                        // …or say how many loops 100% should be reached over instead.
                        return TryValue(parts, 3, msg, out var loops)
                            ? new Command { Action = "ramploops", Value = Math.Round(loops) } : null;
                    case "mode":
                        // A word in the address must match exactly, while a string argument is
                        // lowercased first. "1" picks loops and "0" picks step.
                        var m = parts.Length >= 4 ? parts[3] : msg.FirstString().ToLowerInvariant();
                        return m switch { "loops" or "1" => new Command { Action = "rampmode", Value = 1 },
                                          "step" or "percent" or "0" => new Command { Action = "rampmode", Value = 0 },
                                          _ => null };
                    case "":
                        // A bare /rehearsal/ramp with a number starts at 0.5 or above and stops
                        // below it; without a number it toggles.
                        return msg.TryGetNumber(out var on, out _)
                            ? new Command { Action = on >= 0.5 ? "rampstart" : "rampstop" }
                            : new Command { Action = "ramptoggle" };
                    default: return null;
                }
            }
            default:
                return null;
        }
    }

    static Command OnOffToggle(string[] parts, OscMessage msg, string name)
    {
        var how = parts.Length >= 3 ? parts[2] : "";
        if (how == "on") return new Command { Action = name, Value = 1 };
        if (how == "off") return new Command { Action = name, Value = 0 };
        // "toggle" always toggles, even with a numeric argument. Other numbers switch on at 0.5 or
        // above and off below; no value toggles.
        if (how != "toggle" && TryValue(parts, 2, msg, out var v))
            return new Command { Action = name, Value = v >= 0.5 ? 1 : 0 };
        return new Command { Action = name + "toggle" };
    }

    /// <summary>
    /// A setting: "up" and "down" step it, and a number sets it -- a pan number between
    /// -1 and 1 sent as a floating-point value is scaled to -100…100.
    /// </summary>
    static Command? Level(string[] parts, OscMessage msg, string name, double step)
    {
        var how = parts.Length >= 3 ? parts[2] : "";
        // Steps go out as "<name>by" with a signed Value; /rehearsal/speed/down gives speedby -5.
        if (how == "up" || how == "+" || how == "right") return new Command { Action = name + "by", Value = step };
        if (how == "down" || how == "-" || how == "left") return new Command { Action = name + "by", Value = -step };
        // With neither a step word nor a number, the address is ignored.
        if (!TryValue(parts, 2, msg, out var v)) return null;
        // Only a floating-point argument between -1 and 1 is scaled, so 0.5 becomes 50. An integer
        // 1, or "0.5" written in the address, is kept as it is.
        if (name == "pan" && Math.Abs(v) <= 1 && msg.TryGetNumber(out _, out var floating) && floating) v *= 100;
        return new Command { Action = name, Value = v };
    }

    /// <summary>First numeric argument, whether it came as an OSC number or as text in the
    /// address ("/rehearsal/speed/57").</summary>
    static bool TryValue(string[] parts, int index, OscMessage msg, out double value)
    {
        // Message arguments win over numbers in the address. The address is searched from its last
        // part back to index, so "/rehearsal/ramp/step/10" gives 10.
        if (msg is not null && msg.TryGetNumber(out value, out _)) return true;
        for (int i = parts.Length - 1; i >= index; i--)
            if (double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return true;
        value = 0;
        return false;
    }

    /// <summary>
    /// Value stays 0 for commands that carry no number, and Target is set only for openhit.
    /// </summary>
    public sealed class Command
    {
        public string Action = "";
        public double Value;
        /// <summary>The song or quick-hit name an openhit carries.</summary>
        public string Target = "";
    }
}
