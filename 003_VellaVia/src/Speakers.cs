using System.Reflection;
using NAudio.Wave;

namespace VellaVia;

/// <summary>The speaker layout of the main output: its channel count and the speaker on each channel.
/// Stored as a number, so the order is fixed (and is the order of <see cref="Speakers.LayoutNames"/>).</summary>
public enum SpeakerLayout { Stereo, Quad, Surround5_1, Surround7_1, Surround7_2 }

/// <summary>How a cue reaches the outputs of a surround layout. Stored as a number, in this order.</summary>
public enum RoutingMode
{
    /// <summary>A pair of outputs, from <see cref="CueRouting.Channel"/> on (the default: 1/2).</summary>
    Pair,
    /// <summary>One output, both sides summed.</summary>
    SingleOutput,
    /// <summary>A place in the room, spread over the speakers around it.</summary>
    Panner,
    /// <summary>A multichannel file as recorded: each channel on its own output.</summary>
    Native,
}

/// <summary>A cue's own output routing · only looked at when the layout isn't stereo.</summary>
public class CueRouting
{
    public RoutingMode Mode { get; set; } = RoutingMode.Pair;
    /// <summary>The first output of the pair, or the single output (0-based).</summary>
    public int Channel { get; set; }
    /// <summary>Panner position across the room, −1 (left) … +1 (right).</summary>
    public double X { get; set; }
    /// <summary>Panner position, −1 (back) … +1 (front, the stage).</summary>
    public double Y { get; set; } = 1;
    /// <summary>How far apart the left and right sides sit, 0 (mono) … 1 (the whole stage).</summary>
    public double Width { get; set; } = 0.5;
    /// <summary>How much of the panned sound goes to the sub, 0 … 1.</summary>
    public double LfeLevel { get; set; }
    /// <summary>Whether the panner may use the centre speaker.</summary>
    public bool UseCenter { get; set; } = true;

    /// <summary>Nothing differs from a new routing · such a routing is saved as none.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsDefault => Mode == RoutingMode.Pair && Channel == 0 && X == 0 && Y == 1 && Width == 0.5
                             && LfeLevel == 0 && UseCenter;

    public CueRouting Clone() => (CueRouting)MemberwiseClone();

    /// <summary>Brings values read from a file back into range.</summary>
    public void Repair()
    {
        if (!Enum.IsDefined(typeof(RoutingMode), Mode)) Mode = RoutingMode.Pair;
        Channel = Math.Max(0, Channel);
        X = Clamp(X, -1, 1);
        Y = Clamp(Y, -1, 1);
        Width = Clamp(Width, 0, 1);
        LfeLevel = Clamp(LfeLevel, 0, 1);
    }

    // NaN (a damaged file) lands on the low end.
    private static double Clamp(double v, double lo, double hi) => double.IsNaN(v) ? lo : Math.Max(lo, Math.Min(hi, v));
}

/// <summary>The speaker layouts: names, channel order (as Windows orders them: L R C LFE …) and where
/// each speaker stands, plus the panner's gains.</summary>
public static class Speakers
{
    /// <summary>The layout the main output runs in now · set by the host when it configures audio.</summary>
    public static SpeakerLayout ActiveLayout { get; set; } = SpeakerLayout.Stereo;

    /// <summary>One entry per layout, in enum order; the part before "(" is the layout's short name.</summary>
    public static readonly string[] LayoutNames =
    [
        "Stereo (L R)",
        "Quad (L R Ls Rs)",
        "5.1 surround (L R C LFE Ls Rs)",
        "7.1 surround (L R C LFE Lb Rb Ls Rs)",
        "7.2 surround (L R C LFE Lb Rb Ls Rs LFE2)",
    ];

    // Short name, long name, angle (degrees clockwise from the front; NaN for a sub) of each channel.
    private static readonly (string Short, string Long, double Angle)[][] Layouts =
    [
        [("L", "Front left", -30), ("R", "Front right", 30)],
        [("L", "Front left", -45), ("R", "Front right", 45), ("Ls", "Rear left", -135), ("Rs", "Rear right", 135)],
        [("L", "Front left", -30), ("R", "Front right", 30), ("C", "Center", 0), ("LFE", "LFE (sub)", double.NaN),
         ("Ls", "Surround left", -110), ("Rs", "Surround right", 110)],
        [("L", "Front left", -30), ("R", "Front right", 30), ("C", "Center", 0), ("LFE", "LFE (sub)", double.NaN),
         ("Lb", "Back left", -150), ("Rb", "Back right", 150), ("Ls", "Side left", -90), ("Rs", "Side right", 90)],
        [("L", "Front left", -30), ("R", "Front right", 30), ("C", "Center", 0), ("LFE", "LFE (sub)", double.NaN),
         ("Lb", "Back left", -150), ("Rb", "Back right", 150), ("Ls", "Side left", -90), ("Rs", "Side right", 90),
         ("LFE2", "LFE 2 (sub)", double.NaN)],
    ];

    // The Windows speaker mask of each layout (front L/R 0x3, C 0x4, LFE 0x8, back 0x30, side 0x600).
    private static readonly int[] Masks = [0x3, 0x33, 0x3F, 0x63F, 0x63F];

    // An unknown value reads as stereo.
    private static (string Short, string Long, double Angle)[] Of(SpeakerLayout layout)
        => (int)layout >= 0 && (int)layout < Layouts.Length ? Layouts[(int)layout] : Layouts[0];

    public static int ChannelCount(SpeakerLayout layout) => Of(layout).Length;

    public static string[] ShortNames(SpeakerLayout layout) => Of(layout).Select(s => s.Short).ToArray();

    /// <summary>The speaker on a channel, e.g. "Front left"; "Output n" past the layout's channels.</summary>
    public static string LongName(SpeakerLayout layout, int channel)
        => channel >= 0 && channel < Of(layout).Length ? Of(layout)[channel].Long : "Output " + (channel + 1);

    public static bool IsLfe(SpeakerLayout layout, int channel)
        => channel >= 0 && channel < Of(layout).Length && double.IsNaN(Of(layout)[channel].Angle);

    /// <summary>Channel → angle in degrees clockwise from the front, for every speaker but the subs.</summary>
    public static Dictionary<int, double> SpeakerAngles(SpeakerLayout layout)
    {
        var angles = new Dictionary<int, double>();
        var spk = Of(layout);
        for (int i = 0; i < spk.Length; i++)
            if (!double.IsNaN(spk[i].Angle)) angles[i] = spk[i].Angle;
        return angles;
    }

    /// <summary>The pairs a cue can play on: first channel → "1/2 · L / R".</summary>
    public static List<KeyValuePair<int, string>> PairChoices(SpeakerLayout layout)
    {
        var names = ShortNames(layout);
        var pairs = new List<KeyValuePair<int, string>>();
        for (int ch = 0; ch + 1 < names.Length; ch += 2)
            pairs.Add(new(ch, $"{ch + 1}/{ch + 2} · {names[ch]} / {names[ch + 1]}"));
        return pairs;
    }

    /// <summary>The device format of a layout: 32-bit float carrying the layout's speaker mask.</summary>
    public static WaveFormat OutputFormat(int sampleRate, SpeakerLayout layout)
    {
        var format = new WaveFormatExtensible(sampleRate, 32, ChannelCount(layout));
        // NAudio fills the mask with the first n speaker bits, which is wrong for quad and 7.1; it
        // offers no setter, so the field is written directly.
        typeof(WaveFormatExtensible).GetField("dwChannelMask", BindingFlags.NonPublic | BindingFlags.Instance)
            ?.SetValue(format, Masks[Math.Max(0, Math.Min(Masks.Length - 1, (int)layout))]);
        return format;
    }

    /// <summary>The room positions (x) of a panned cue's left and right sides: its width spread
    /// around X, kept inside the room.</summary>
    public static void StereoPoints(CueRouting routing, ref double lx, ref double rx)
    {
        double half = routing.Width * 0.5;
        lx = Math.Max(-1, routing.X - half);
        rx = Math.Min(1, routing.X + half);
    }

    /// <summary>Per-channel gains for a point in the room (x right, y front, −1 … +1): constant
    /// power between the two speakers either side of its direction, spreading evenly over all of
    /// them as the point nears the middle. Subs get 0; the centre only when it may be used.</summary>
    public static double[] PointGains(SpeakerLayout layout, double x, double y, bool useCenter)
    {
        var spk = Of(layout);
        var gains = new double[spk.Length];
        var ring = SpeakerAngles(layout).Where(kv => useCenter || spk[kv.Key].Short != "C")
            .Select(kv => (Ch: kv.Key, Deg: (kv.Value + 360) % 360)).OrderBy(s => s.Deg).ToList();
        if (ring.Count == 0) return gains;

        double r = Math.Min(1, Math.Sqrt(x * x + y * y));
        double az = (Math.Atan2(x, y) * 180 / Math.PI + 360) % 360;
        // The speaker at or before the direction, going clockwise; the next one closes the arc.
        int at = ring.FindLastIndex(s => s.Deg <= az);
        if (at < 0) at = ring.Count - 1;
        var a = ring[at];
        var b = ring[(at + 1) % ring.Count];
        double span = ring.Count == 1 ? 360 : (b.Deg - a.Deg + 360) % 360;
        double t = ((az - a.Deg + 360) % 360) / span;
        var dir = new double[spk.Length];
        dir[a.Ch] = Math.Cos(t * Math.PI / 2);
        dir[b.Ch] += Math.Sin(t * Math.PI / 2);
        // r blends the direction's power with an even spread, so the total power stays 1.
        double even = 1.0 / ring.Count;
        foreach (var s in ring)
            gains[s.Ch] = Math.Sqrt(r * dir[s.Ch] * dir[s.Ch] + (1 - r) * even);
        return gains;
    }

    /// <summary>Where a cue plays, in a word or two for its row · empty in stereo or on the default pair.</summary>
    public static string RoutingText(CueRouting? routing, SpeakerLayout layout)
    {
        if (layout == SpeakerLayout.Stereo || routing == null || routing.IsDefault) return "";
        var names = ShortNames(layout);
        return routing.Mode switch
        {
            RoutingMode.SingleOutput => "OUT " + (routing.Channel + 1) + (routing.Channel < names.Length ? " · " + names[routing.Channel] : ""),
            RoutingMode.Panner => "SURROUND",
            RoutingMode.Native => "AS RECORDED",
            _ => "OUT " + (routing.Channel + 1) + "/" + (routing.Channel + 2),
        };
    }
}

/// <summary>Names for a file's channel count, and whether a cue plays its channels as recorded.</summary>
public static class ChannelLayouts
{
    /// <summary>"mono", "stereo", "quad", "5.1", "7.1", else "n-channel".</summary>
    public static string FormatName(int channels) => channels switch
    {
        1 => "mono",
        2 => "stereo",
        4 => "quad",
        6 => "5.1",
        8 => "7.1",
        _ => channels + "-channel",
    };

    /// <summary>A multichannel file cue routed to play as recorded (each channel on its own output).</summary>
    public static bool PlaysNative(CueItem cue)
        => !cue.IsEmpty && !cue.IsYouTube && cue.Channels > 2 && cue.Routing?.Mode == RoutingMode.Native;
}
