/*
 * Turns the player's live state into named values for OSC output, and turns cues into short text.
 * PlaybackStatus holds one snapshot. Values flattens it into ordered name/value pairs of int,
 * float and string, and it calls CueSummary to describe the current and next cue. AddressFor and
 * VariableName build the address each pair goes to in the chosen output format, and Describe
 * prints the matching list of names for the user. The Redundancy classes at the end are plain
 * property holders with defaults and no behaviour of their own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace VellaVia;
/// <summary>
/// One snapshot of what is playing, timers, timecode and console state. The caller fills its
/// properties, then calls Values to get the list that is sent.
/// </summary>
public class PlaybackStatus
{
    /// <summary>
    /// Defaults describe an idle console: "stopped", empty names, and a timecode placeholder, so an
    /// unfilled snapshot still gives readable values.
    /// </summary>
    public string State { get; set; } = "stopped";
    public int CueNumber { get; set; }
    public string CueName { get; set; } = "";
    public double ElapsedSec { get; set; }
    public double RemainingSec { get; set; }
    public double DurationSec { get; set; }
    public double Percent { get; set; }

    public int PlayingCount { get; set; }
    public int NextNumber { get; set; }
    public string NextName { get; set; } = "";

    public string CueNotes { get; set; } = "";
    public string NextNotes { get; set; } = "";

    public double ShowTimeSec { get; set; }
    public string ShowTimerState { get; set; } = "stopped";
    public string ShowTimerName { get; set; } = "";
    public double ShowTotalSec { get; set; }
    public int ShowLapCount { get; set; }

    public double TransitionSec { get; set; }

    public string Timecode { get; set; } = "--:--:--:--";
    public string TimecodeState { get; set; } = "off";
    public string TimecodeSource { get; set; } = "";

    public double MasterDb { get; set; }
    public bool DimOn { get; set; }
    public bool Muted { get; set; }

    /// <summary>
    /// Cue pages count from 1, so the default is the first page.
    /// </summary>
    public int CuePage { get; set; } = 1;
    public string CuePageName { get; set; } = "";

    public bool TcOutRunning { get; set; }
    public string TcOutTime { get; set; } = "";
    public string TcOutMode { get; set; } = "off";

    /// <summary>
    /// 0 here stands for Script View being closed, as Describe tells the user, not for a page.
    /// </summary>
    public int ScriptPage { get; set; } = 0;
    public string ScriptTab { get; set; } = "";
    public int ScriptPages { get; set; } = 0;

    public bool Locked { get; set; }

    public double DimDb { get; set; }

    public bool Ducking { get; set; }

    public int LoopPass { get; set; }
    /// <summary>
    /// 1 means no loop and 0 means forever; LoopText relies on both.
    /// </summary>
    public int LoopTotal { get; set; } = 1;

    public CueItem? Cue { get; set; }
    public CueItem? NextCue { get; set; }

    /// <summary>
    /// Builds the pairs with the same names in the same order as the table in Describe, so adding
    /// or renaming a value means editing both. Times go out twice, as clock text and as a float
    /// rounded to one decimal. For example, ElapsedSec 83.46 gives "1:23" and 83.5f. The .NET types
    /// chosen here (int, float, string) match the i/f/s type letters listed in Describe.
    /// </summary>
    public List<KeyValuePair<string, object>> Values()
    {
        var values = new List<KeyValuePair<string, object>>
            {
                Pair("state", State),
                Pair("cue_number", CueNumber),
                Pair("cue_name", CueName),
                Pair("elapsed", FormatClock(ElapsedSec)),
                Pair("remaining", FormatClock(RemainingSec)),
                Pair("duration", FormatClock(DurationSec)),
                Pair("elapsed_sec", (float)Math.Round(ElapsedSec, 1)),
                Pair("remaining_sec", (float)Math.Round(RemainingSec, 1)),
                Pair("duration_sec", (float)Math.Round(DurationSec, 1)),
                Pair("percent", (float)Math.Round(Percent, 1)),
                Pair("playing_count", PlayingCount),
                Pair("next_number", NextNumber),
                Pair("next_name", NextName),

                Pair("cue_notes", CueNotes),
                Pair("next_notes", NextNotes),

                Pair("show_time", FormatHms(ShowTimeSec)),
                Pair("show_time_sec", (int)Math.Floor(ShowTimeSec)),
                Pair("show_timer", ShowTimerState),
                Pair("show_timer_name", ShowTimerName),
                Pair("show_total", FormatHms(ShowTotalSec)),
                Pair("show_total_sec", (int)Math.Floor(ShowTotalSec)),
                Pair("show_laps", ShowLapCount),
                Pair("transition_sec", (float)Math.Round(TransitionSec, 1)),

                Pair("timecode", Timecode),
                Pair("timecode_state", TimecodeState),
                Pair("timecode_source", TimecodeSource),

                Pair("master_db", (float)Math.Round(MasterDb, 1)),
                Pair("master_volume", AudioMath.FormatDb(MasterDb)),
            };
        // Each on/off state goes out both as a word and as 1/0. The words suit text displays and
        // the numbers suit logic and graphs.
        values.Add(Pair("dim", DimOn ? "on" : "off"));
        values.Add(Pair("dim_on", DimOn ? 1 : 0));
        values.Add(Pair("dim_db", (float)Math.Round(DimDb, 1)));
        values.Add(Pair("mute", Muted ? "on" : "off"));

        values.Add(Pair("cue_page", CuePage));
        values.Add(Pair("cue_page_name", CuePageName));
        values.Add(Pair("tc_out", TcOutRunning ? "running" : "stopped"));
        values.Add(Pair("tc_out_running", TcOutRunning ? 1 : 0));
        values.Add(Pair("tc_out_time", TcOutTime));
        values.Add(Pair("tc_out_mode", TcOutMode));
        values.Add(Pair("script_page", ScriptPage));
        values.Add(Pair("script_tab", ScriptTab));
        values.Add(Pair("script_pages", ScriptPages));
        values.Add(Pair("locked", Locked ? "locked" : "unlocked"));
        values.Add(Pair("locked_on", Locked ? 1 : 0));
        values.Add(Pair("mute_on", Muted ? 1 : 0));
        values.Add(Pair("ducking", Ducking ? "on" : "off"));
        values.Add(Pair("loop", LoopPass));
        values.Add(Pair("loop_total", LoopTotal));
        values.Add(Pair("loop_text", LoopText()));
        values.Add(Pair("cue_type", CueSummary.TypeText(Cue)));
        values.Add(Pair("cue_file", CueSummary.SourceText(Cue)));
        values.Add(Pair("cue_mode", CueSummary.ModeText(Cue)));
        // When there is no current cue, its numeric fields send 0 and its text fields send "".
        // Every name is therefore present in every list, whatever is playing.
        values.Add(Pair("cue_volume_db", (float)Math.Round(Cue is null ? 0 : Cue.VolumeDb, 1)));
        values.Add(Pair("cue_pan", (float)Math.Round(Cue is null ? 0 : Cue.Pan, 2)));
        values.Add(Pair("cue_pan_text", Cue is null ? "" : AudioMath.FormatPan(Cue.Pan)));
        values.Add(Pair("cue_fade_in", (float)Math.Round(Cue is null ? 0 : Cue.FadeInSec, 2)));
        values.Add(Pair("cue_fade_out", (float)Math.Round(Cue is null ? 0 : Cue.FadeOutSec, 2)));
        values.Add(Pair("cue_trim_start", Cue is null ? "" : FormatClock(Cue.StartSec)));
        values.Add(Pair("cue_trim_end", Cue is null ? "" : FormatClock(Cue.EndSec)));
        values.Add(Pair("cue_post_wait", (float)Math.Round(Cue is null ? 0 : Cue.PostWaitSec, 1)));
        values.Add(Pair("cue_go_lock", (float)Math.Round(Cue is null ? 0 : Cue.GoLockSec, 1)));
        values.Add(Pair("cue_duck", CueSummary.DuckText(Cue)));
        values.Add(Pair("cue_stop_others", CueSummary.StopOthersText(Cue)));
        values.Add(Pair("cue_start_next", (Cue != null && Cue.StartNext) ? 1 : 0));
        values.Add(Pair("cue_effects", CueSummary.EffectsText(Cue)));
        values.Add(Pair("cue_keyframes", CueSummary.KeyframesText(Cue)));
        values.Add(Pair("cue_triggers", CueSummary.TriggersText(Cue)));
        values.Add(Pair("cue_output", CueSummary.OutputText(Cue)));
        values.Add(Pair("next_type", CueSummary.TypeText(NextCue)));
        values.Add(Pair("next_mode", CueSummary.ModeText(NextCue)));
        // The next cue's length comes from its own IdleTimeText rather than from FormatClock.
        values.Add(Pair("next_duration", NextCue is null ? "" : NextCue.IdleTimeText));
        values.Add(Pair("next_effects", CueSummary.EffectsText(NextCue)));
        values.Add(Pair("next_triggers", CueSummary.TriggersText(NextCue)));
        return values;
    }

    /// <summary>
    /// Gives the "pass / total" text. It is empty with no cue, before the first pass, or when the
    /// cue is set to play once. For example, pass 2 of 4 gives "2 / 4", and pass 3 with LoopTotal 0
    /// gives "3 / ∞".
    /// </summary>
    public string LoopText()
    {
        if (Cue is null || LoopPass <= 0) return "";
        if (LoopTotal == 1) return "";
        return LoopPass + " / " + (LoopTotal == 0 ? "∞" : LoopTotal.ToString());
    }

    static KeyValuePair<string, object> Pair(string name, object value)
        => new KeyValuePair<string, object>(name, value);

    /// <summary>
    /// Formats a duration as m:ss, or h:mm:ss from one hour up. Infinity and NaN show as "∞",
    /// negatives clamp to 0 and fractions are floored. So 59.9 gives "0:59", 127 gives "2:07"
    /// (minutes not padded) and 3725 gives "1:02:05".
    /// </summary>
    public static string FormatClock(double seconds)
    {
        if (double.IsInfinity(seconds) || double.IsNaN(seconds))
        {
            return "∞";
        }

        var value = TimeSpan.FromSeconds(Math.Max(0, Math.Floor(seconds)));
        return value.TotalHours >= 1
            ? (int)Math.Floor(value.TotalHours) + ":" + value.Minutes.ToString("00") + ":" + value.Seconds.ToString("00")
            : value.Minutes + ":" + value.Seconds.ToString("00");
    }

    /// <summary>
    /// Always shows hours, unlike FormatClock, so show timers keep a steady width. For example, 59
    /// gives "0:00:59". Negatives clamp to 0 and fractions are floored.
    /// </summary>
    public static string FormatHms(double seconds)
    {
        var value = TimeSpan.FromSeconds(Math.Max(0, Math.Floor(seconds)));
        return (int)Math.Floor(value.TotalHours) + ":" + value.Minutes.ToString("00") + ":" + value.Seconds.ToString("00");
    }

    /// <summary>
    /// Only the Companion format uses the prefix. The plain format is always
    /// /vellavia/&lt;name&gt;.
    /// </summary>
    public static string AddressFor(string name, OscOutputFormat format, string prefix)
    {
        // For example, name "state" with prefix "vv" gives "/custom-variable/vv_state/value" in
        // Companion format and "/vellavia/state" otherwise.
        return format == OscOutputFormat.CompanionCustomVariable
            ? "/custom-variable/" + VariableName(name, prefix) + "/value"
            : "/vellavia/" + name;
    }

    /// <summary>
    /// Only the prefix is trimmed. A blank or whitespace-only prefix leaves the name bare, while "
    /// vv " with "state" gives "vv_state".
    /// </summary>
    public static string VariableName(string name, string prefix)
    {
        return string.IsNullOrWhiteSpace(prefix) ? name : prefix.Trim() + "_" + name;
    }

    /// <summary>
    /// Produces the help text the user sees for the chosen format. The table it prints must track
    /// the pairs that Values sends.
    /// </summary>
    public static string Describe(OscOutputFormat format, string prefix)
    {
        // Each entry holds the value name, its OSC type letter (i, f or s) and the explanation
        // shown to the user.
        var names = new List<Tuple<string, string, string>>
        {
            Tuple.Create("state", "s", "playing / paused / stopped"),
            Tuple.Create("cue_number", "i", "row number of the cue that's playing (0 = none)"),
            Tuple.Create("cue_name", "s", "its name"),
            Tuple.Create("elapsed", "s", "time played, e.g. 1:23"),
            Tuple.Create("remaining", "s", "time left, e.g. 2:07"),
            Tuple.Create("duration", "s", "total length, e.g. 3:30"),
            Tuple.Create("elapsed_sec", "f", "time played in seconds"),
            Tuple.Create("remaining_sec", "f", "time left in seconds"),
            Tuple.Create("duration_sec", "f", "total length in seconds"),
            Tuple.Create("percent", "f", "how much has played, 0–100 (for graphs)"),
            Tuple.Create("playing_count", "i", "how many playlist cues are playing"),
            Tuple.Create("next_number", "i", "the cue GO will fire next"),
            Tuple.Create("next_name", "s", "its name"),
            Tuple.Create("cue_notes", "s", "notes of the cue that's playing"),
            Tuple.Create("next_notes", "s", "notes of the next cue"),
            Tuple.Create("show_time", "s", "time of the current part, e.g. 0:42:17"),
            Tuple.Create("show_time_sec", "i", "show run time in whole seconds"),
            Tuple.Create("show_timer", "s", "running / paused / stopped"),
            Tuple.Create("show_timer_name", "s", "name of the part being timed now, e.g. ACT 1"),
            Tuple.Create("show_total", "s", "all the timed parts added up, e.g. 2:14:05"),
            Tuple.Create("show_total_sec", "i", "the total in whole seconds"),
            Tuple.Create("show_laps", "i", "how many parts have been filed with LAP"),
            Tuple.Create("transition_sec", "f", "transition (crossfade) time, 0–10 s"),
            Tuple.Create("timecode", "s", "incoming MTC/LTC timecode, e.g. 01:02:03:04"),
            Tuple.Create("timecode_state", "s", "running / stopped / waiting / off"),
            Tuple.Create("timecode_source", "s", "MTC, LTC or LOOPBACK and its frame rate, e.g. LTC 25 fps"),
            Tuple.Create("master_db", "f", "master volume in dB, e.g. -6.0"),
            Tuple.Create("master_volume", "s", "master volume as text, e.g. -6 dB"),
            Tuple.Create("dim", "s", "on / off"),
            Tuple.Create("dim_on", "i", "1 = dimmed, 0 = not"),
            Tuple.Create("dim_db", "f", "how much DIM turns everything down, e.g. -20.0"),
            Tuple.Create("mute", "s", "on / off (MUTE silences the main outputs)"),
            Tuple.Create("cue_page", "i", "the cue page shown (1 = first) — Ultimate"),
            Tuple.Create("cue_page_name", "s", "its name — Ultimate"),
            Tuple.Create("tc_out", "s", "timecode output: running / stopped — Ultimate"),
            Tuple.Create("tc_out_running", "i", "1 = timecode output running"),
            Tuple.Create("tc_out_time", "s", "timecode being sent now, e.g. 01:00:12:05"),
            Tuple.Create("tc_out_mode", "s", "MTC / LTC / MTC + LTC / internal / off"),
            Tuple.Create("script_page", "i", "Script View: the page being read (0 = Script View closed) — Ultimate"),
            Tuple.Create("script_tab", "s", "Script View: the tab that page is under, e.g. Act 2 — Ultimate"),
            Tuple.Create("script_pages", "i", "Script View: how many pages the script has (removed pages not counted)"),
            Tuple.Create("locked", "s", "console lock: locked / unlocked"),
            Tuple.Create("locked_on", "i", "1 = the console is locked"),

            Tuple.Create("mute_on", "i", "1 = muted, 0 = not"),
            Tuple.Create("ducking", "s", "on while a cue is ducking the others"),
            Tuple.Create("loop", "i", "which play of the cue this is (1 = first)"),
            Tuple.Create("loop_total", "i", "how many plays it's set to (0 = forever, 1 = no loop)"),
            Tuple.Create("loop_text", "s", "e.g. 2 / 4 or 3 / ∞ (empty when the cue doesn't loop)"),
            Tuple.Create("cue_type", "s", "audio / youtube / empty / missing"),
            Tuple.Create("cue_file", "s", "the audio file's name, or the YouTube link"),
            Tuple.Create("cue_mode", "s", "play once / loop x3 / loop x3, then play next / loop forever / play next"),
            Tuple.Create("cue_volume_db", "f", "the cue's own volume, dB"),
            Tuple.Create("cue_pan", "f", "the cue's pan, -1.0 (left) … 1.0 (right)"),
            Tuple.Create("cue_pan_text", "s", "e.g. L 30, C, R 15"),
            Tuple.Create("cue_fade_in", "f", "fade-in, seconds"),
            Tuple.Create("cue_fade_out", "f", "fade-out, seconds"),
            Tuple.Create("cue_trim_start", "s", "where it starts in the file, e.g. 0:04"),
            Tuple.Create("cue_trim_end", "s", "where it ends in the file"),
            Tuple.Create("cue_post_wait", "f", "auto-follow post-wait, seconds"),
            Tuple.Create("cue_go_lock", "f", "GO lockout, seconds"),
            Tuple.Create("cue_duck", "s", "how much it ducks other cues, e.g. 50%, or off"),
            Tuple.Create("cue_stop_others", "s", "all / previous / none (what it stops when it starts)"),
            Tuple.Create("cue_start_next", "i", "1 = it starts the next cue with it"),
            Tuple.Create("cue_effects", "s", "effects in use, e.g. EQ · COMP · REV (or none / bypassed)"),
            Tuple.Create("cue_keyframes", "s", "volume, pan (keyframes in use) or none"),
            Tuple.Create("cue_triggers", "s", "e.g. KEY F1 · MIDI C4 · OSC /sfx/door (or none)"),
            Tuple.Create("cue_output", "s", "surround outputs, e.g. 1/2 · L / R, 3 · Center, surround x 0.4 y -0.8"),
            Tuple.Create("next_type", "s", "the next cue's type"),
            Tuple.Create("next_mode", "s", "the next cue's mode"),
            Tuple.Create("next_duration", "s", "the next cue's length, e.g. 2:15"),
            Tuple.Create("next_effects", "s", "the next cue's effects"),
            Tuple.Create("next_triggers", "s", "the next cue's triggers"),
        };

        var text = new StringBuilder();
        // The Companion listing shows the prefixed variable names and no type letter, because in
        // this format every value is described as arriving as text. Names are padded to 22 columns
        // so the explanations line up.
        if (format == OscOutputFormat.CompanionCustomVariable)
        {
            text.AppendLine("In Companion, create these custom variables (Variables → Custom Variables),");
            text.AppendLine("make sure Companion's OSC listener is on and its port matches, then use the");
            text.AppendLine("variables in buttons and graphs. Every value arrives as text.");
            text.AppendLine();
            foreach (var item in names)
            {
                var variableName = VariableName(item.Item1, prefix);
                text.AppendLine("  " + variableName.PadRight(22) + item.Item3);
            }
            text.AppendLine();
            text.AppendLine("Each is sent as  /custom-variable/<name>/value \"<text>\"");
        }
        else
        {
            // The plain listing shows the full address padded to 28 columns, then the type letter,
            // then the explanation.
            text.AppendLine("Messages sent (type: i = int, f = float, s = string):");
            text.AppendLine();
            foreach (var item in names)
            {
                var address = "/vellavia/" + item.Item1;
                text.AppendLine("  " + address.PadRight(28) + item.Item2 + "   " + item.Item3);
            }
        }

        // Both formats end with the same footer. The last line uses Append, so the text has no
        // trailing newline.
        text.AppendLine();
        text.AppendLine("\"The cue that's playing\" is the most recently started playlist cue still running.");
        text.Append("Values are sent when they change, and all of them once a second.");
        return text.ToString();
    }
}
/// <summary>
/// Short text descriptions of a cue, shared by Values for both the current and the next cue. Every
/// method returns "" for a null cue, so an absent cue leaves fields blank. Where the cue exists but
/// has nothing set, methods that list features say "none" instead.
/// </summary>
public static class CueSummary
{
    /// <summary>
    /// The order of checks decides which label wins when several flags are set: YouTube first, then
    /// missing, then empty, and "audio" otherwise.
    /// </summary>
    public static string TypeText(CueItem? cue)
    {
        if (cue is null) return "";
        if (cue.IsYouTube) return "youtube";
        if (cue.IsMissing) return "missing";
        if (cue.IsEmpty) return "empty";
        return "audio";
    }

    /// <summary>
    /// Gives the link for YouTube cues and the recorded name for missing files. For normal audio it
    /// gives only the file name; Path.GetFileName drops the directory.
    /// </summary>
    public static string SourceText(CueItem? cue)
    {
        if (cue is null) return "";
        if (cue.IsYouTube) return cue.YouTubeUrl ?? "";
        if (cue.IsMissing) return cue.MissingFileName;
        if (cue.IsEmpty) return "";
        return Path.GetFileName(cue.FilePath);
    }

    /// <summary>
    /// Loop counts show as at least 2, so a LoopCount of 1 or 0 still reads "loop x2". Any mode not
    /// listed falls through to "play once".
    /// </summary>
    public static string ModeText(CueItem? cue)
    {
        if (cue is null) return "";
        return cue.Mode switch
        {
            CueMode.PlayLoop => "loop x" + Math.Max(2, cue.LoopCount),
            CueMode.LoopThenNext => "loop x" + Math.Max(2, cue.LoopCount) + ", then play next",
            CueMode.AutoFollow => "play next",
            CueMode.LoopForever => "loop forever",
            CueMode.Devamp => "devamp",
            _ => "play once",
        };
    }

    /// <summary>
    /// StopAllOthers is checked first, so a cue with both flags reads "all".
    /// </summary>
    public static string StopOthersText(CueItem? cue)
    {
        if (cue is null) return "";
        if (cue.StopAllOthers) return "all";
        if (cue.StopPrevious) return "previous";
        return "none";
    }

    /// <summary>
    /// The percent is rounded to a whole number, so 49.6 shows as "50%". A cue that doesn't duck
    /// shows "off".
    /// </summary>
    public static string DuckText(CueItem? cue)
    {
        if (cue is null) return "";
        return cue.DuckOthers ? cue.DuckPercent.ToString("0") + "%" : "off";
    }

    /// <summary>
    /// A lane counts only if it is switched on and has at least one point. Both lanes together read
    /// "volume, pan".
    /// </summary>
    public static string KeyframesText(CueItem? cue)
    {
        if (cue is null) return "";
        var parts = new List<string>();
        if (cue.VolumeEnvelopeOn && cue.VolumeEnvelope.Length > 0) parts.Add("volume");
        if (cue.PanEnvelopeOn && cue.PanEnvelope.Length > 0) parts.Add("pan");
        return parts.Count > 0 ? string.Join(", ", parts) : "none";
    }

    /// <summary>
    /// Maps known effect kinds to short labels. Unknown kinds are upper-cased as they are, and a
    /// null kind gives "".
    /// </summary>
    public static string FxShortName(string kind)
    {
        return kind switch
        {
            "parametric" => "EQ",
            "graphic" => "GEQ",
            "compressor" => "COMP",
            "delay" => "DLY",
            "reverb" => "REV",
            _ => (kind ?? "").ToUpperInvariant(),
        };
    }

    /// <summary>
    /// YouTube cues and cues without an effects object read "none". An effect counts as used if it
    /// is enabled or has automation points, so an automated but disabled effect is still listed.
    /// With BypassAll the list is wrapped, for example "bypassed (EQ · REV)".
    /// </summary>
    public static string EffectsText(CueItem? cue)
    {
        if (cue is null) return "";
        var effects = cue.Effects;

        if (effects is null || cue.IsYouTube) return "none";

        var used = effects.All.Where(x => x.Enabled || (x.Automation != null && x.Automation.Length > 0))
            .Select(x => FxShortName(x.Kind)).ToList();

        if (used.Count == 0) return "none";

        return effects.BypassAll ? "bypassed (" + string.Join(" · ", used) + ")" : string.Join(" · ", used);
    }

    /// <summary>
    /// The result depends on the globally active speaker layout as well as the cue. With a stereo
    /// layout every cue reads "stereo" whatever its routing. A cue with no routing object is
    /// described as a new default CueRouting.
    /// </summary>
    public static string OutputText(CueItem? cue)
    {
        if (cue is null) return "";

        var layout = Speakers.ActiveLayout;
        if (layout == SpeakerLayout.Stereo) return "stereo";

        var names = Speakers.ShortNames(layout);
        var routing = cue.Routing ?? new CueRouting();

        switch (routing.Mode)
        {
            case RoutingMode.Native:
                // Mono and stereo files always read "1/2 · L / R". Files with more channels are
                // named by their channel layout.
                return cue.Channels <= 2 ? "1/2 · L / R" : ChannelLayouts.FormatName(cue.Channels) + " as recorded";

            case RoutingMode.Panner:
                // Invariant culture keeps a dot as the decimal mark, and "0.##" drops trailing
                // zeros, giving for example "surround x 0.4 y -0.8".
                return "surround x " + routing.X.ToString("0.##", CultureInfo.InvariantCulture)
                    + " y " + routing.Y.ToString("0.##", CultureInfo.InvariantCulture);

            case RoutingMode.SingleOutput:
                return Speakers.LongName(layout, routing.Channel);

            default:
                // Describes an output pair starting at routing.Channel. If the pair would run past
                // the layout's names, it falls back to the first pair. With six names, Channel 2
                // gives "3/4" with names 2 and 3, while Channel 5 falls back to "1/2".
                var pair = routing.Channel + 1 < names.Length ? routing.Channel : 0;
                return (pair + 1) + "/" + (pair + 2) + " · " + names[pair] + " / " + names[pair + 1];
        }
    }

    /// <summary>
    /// Lists the enabled triggers in a fixed order (KEY, MIDI, AT, TC, OSC, DMX), joined with " ·
    /// ". A key trigger needs a real key and an OSC trigger needs a non-blank address, which is
    /// trimmed. Other triggers are listed whenever they are enabled.
    /// </summary>
    public static string TriggersText(CueItem? cue)
    {
        if (cue is null) return "";
        var triggers = cue.Triggers;
        var parts = new List<string>();

        if (triggers.KeyEnabled && triggers.Key != KeyCode.None) parts.Add("KEY " + KeyText.Describe(triggers.Key));
        if (triggers.MidiEnabled) parts.Add("MIDI " + MidiNames.NoteName(triggers.MidiNote));
        if (triggers.ClockEnabled) parts.Add("AT " + triggers.ClockTime);
        if (triggers.TimecodeEnabled) parts.Add("TC " + triggers.Timecode);
        if (triggers.OscEnabled && !string.IsNullOrWhiteSpace(triggers.OscAddress)) parts.Add("OSC " + triggers.OscAddress.Trim());
        if (triggers.DmxEnabled) parts.Add("DMX " + triggers.DmxChannel);

        return parts.Count > 0 ? string.Join(" · ", parts) : "none";
    }
}
/// <summary>
/// Property holder with no behaviour; Pass starts at 1 and the other members keep their type
/// defaults.
/// </summary>
public sealed class RedundancyVoice
{
    public string Id { get; set; }
    public bool Hit { get; set; }

    public double Pos { get; set; }

    public bool Paused { get; set; }

    public bool Fading { get; set; }

    public bool Devamp { get; set; }
    public int Pass { get; set; } = 1;

    public bool Follow { get; set; }
}
/// <summary>
/// Property holder with no behaviour; every member keeps its type default.
/// </summary>
public sealed class RedundancyFollow
{
    public string Id { get; set; }

    public double Rem { get; set; }

    public bool WithStart { get; set; }
}
/// <summary>
/// Property holder whose defaults keep Content, Show, ShowName and TimerPart as "" and the three
/// lists empty rather than null. AudioOk starts true and TcRunEnd starts at -1.
/// </summary>
public sealed class RedundancyState
{
    public string Playhead { get; set; }

    public double MasterDb { get; set; }

    public double DimDb { get; set; }
    public bool DimOn { get; set; }
    public bool Muted { get; set; }

    public double TransitionSec { get; set; }

    public bool Promoted { get; set; }
    public long PromotedAt { get; set; }
    public bool Busy { get; set; }

    public string Content { get; set; } = "";

    public string Show { get; set; } = "";
    public string ShowName { get; set; } = "";
    public bool AudioOk { get; set; } = true;
    public bool TcOn { get; set; }
    public bool TcRun { get; set; }
    public double TcFrame { get; set; }

    public int TcRate { get; set; }

    public string TcDriver { get; set; }

    public string TcRunCue { get; set; }
    public bool TcHeld { get; set; }
    public double TimerSec { get; set; }
    public bool TimerRun { get; set; }
    public bool TimerHeld { get; set; }

    public List<RedundancyVoice> Voices { get; set; } = new List<RedundancyVoice>();
    public List<RedundancyFollow> Follows { get; set; } = new List<RedundancyFollow>();
    /// <summary>
    /// -1 is the starting value, distinct from any count that starts at zero.
    /// </summary>
    public long TcRunEnd { get; set; } = -1;
    public string TimerPart { get; set; } = "";
    public List<RedundancyLap> TimerLaps { get; set; } = new List<RedundancyLap>();
}
/// <summary>
/// Start is nullable while End is not, so a lap can hold an end time without a start time.
/// </summary>
public sealed class RedundancyLap
{
    public string Name { get; set; } = "";
    public double Sec { get; set; }
    public DateTime? Start { get; set; }
    public DateTime End { get; set; }
}
/// <summary>
/// Property holder with no behaviour. Its reference members are nullable and have no defaults, so
/// readers must allow for them being absent. Rtt alone starts at -1 rather than 0.
/// </summary>
public sealed class RedundancyPacket
{
    public string? T { get; set; }

    public string? Sid { get; set; }

    public long Seq { get; set; }

    public RedundancyState? St { get; set; }

    public string? Status { get; set; }

    public double Rtt { get; set; } = -1;

    public double Ping { get; set; }

    public double UiAge { get; set; }

    public string? Reason { get; set; }

    public string? Req { get; set; }
    public int Part { get; set; }
    public int Parts { get; set; }

    public string? Data { get; set; }
    public string? Name { get; set; }
    public List<int>? Missing { get; set; }

    public string? Machine { get; set; }
}
