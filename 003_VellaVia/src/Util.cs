/*
 * Turns the text typed into a cue into what goes on the wire. OscText splits a line into words,
 * keeping double-quoted runs whole, then takes the first word as the address and turns each later
 * word into an int, a float or a string. MidiText dispatches on the first word to build note,
 * program change, controller, MSC SysEx or raw hex bytes. Its helpers report bad input by throwing
 * FormatException, which TryParse catches and hands back as the problem text; ToHex shows the
 * result as hex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VellaVia;

/// <summary>
/// The OSC command parser and the hex/MIDI cue parser.
/// </summary>
public static class OscText
{
    /// <summary>
    /// An OSC message written out as a line: the address, then the arguments -
    /// whole numbers become ints, numbers with a point become floats, and
    /// double-quoted words stay the text they are (cue "1.5" sends "1.5").
    /// </summary>
    public static bool TryParse(string text, out string address, out List<object> args, out string problem)
    {
        address = "";
        args = new List<object>();
        problem = "";
        // A null text is read as empty, so the caller gets the "type an OSC address" problem
        // rather than an exception.
        var words = Tokenize((text ?? "").Trim());
        if (words.Count == 0) { problem = "type an OSC address, e.g. /eos/cue/1/5/fire"; return false; }
        address = words[0].Text;
        // A quoted first word is refused even when it starts with /, and "/" on its own is too
        // short to be an address.
        if (words[0].Quoted || !address.StartsWith("/", StringComparison.Ordinal) || address.Length < 2)
        { problem = "the address must start with /"; return false; }
        if (address.Contains(' ')) { problem = "no spaces in the address"; return false; }
        // Every word after the address becomes one argument, in order; a line holding only an
        // address has no arguments.
        for (var i = 1; i < words.Count; i++) args.Add(ArgValue(words[i]));
        return true;
    }

    private static object ArgValue(Token t)
    {
        // A quoted word is never converted, so "5" in quotes stays the string 5.
        if (t.Quoted) return t.Text;     // words stay words - "01.1.1" is a timecode
        // Whole numbers are tried first so that 5 sends an int, and -3 works because a leading
        // sign is allowed; the invariant culture keeps the point as the decimal mark in every
        // locale.
        if (int.TryParse(t.Text, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var i)) return i;
        // Only a word with a point becomes a float: 1.5 is a float, but 1e3 has no point and is
        // sent as the text 1e3.
        if (t.Text.Contains('.') && float.TryParse(t.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)) return d;
        return t.Text;
    }

    // words, with double-quoted runs kept whole; "" is an empty word

    internal struct Token { public string Text; public bool Quoted; }

    /// <summary>
    /// Spaces inside a quoted run stay in the word, and the quote marks themselves are dropped:
    /// ab"c d" gives one quoted word abc d, and an unclosed quote runs to the end of the line.
    /// </summary>
    internal static List<Token> Tokenize(string text)
    {
        var words = new List<Token>();
        var cur = new StringBuilder();
        var quoted = false;
        // any lets an empty pair of quotes count as a word, so "" becomes an empty quoted word
        // instead of vanishing.
        var any = false;      // quotes typed since the word began
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // Any quote in a word marks the whole word as quoted.
            if (c == '"') { quoted = !quoted; any = true; }
            else if (char.IsWhiteSpace(c) && !quoted)
            {
                if (cur.Length > 0 || any) words.Add(new Token { Text = cur.ToString(), Quoted = any });
                cur.Clear();
                any = false;
            }
            else cur.Append(c);
        }
        // The last word has no whitespace after it, so it is added here.
        if (cur.Length > 0 || any) words.Add(new Token { Text = cur.ToString(), Quoted = any });
        return words;
    }
}

public static class MidiText
{
    // MSC command words → command byte
    private static readonly Dictionary<string, byte> MscCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        {"GO", 0x01}, {"STOP", 0x02}, {"RESUME", 0x03}, {"LOAD", 0x05}, {"FIRE", 0x07},
        {"ALL_OFF", 0x08}, {"ALLOFF", 0x08}, {"RESTORE", 0x09}, {"RESET", 0x0A}, {"GO_OFF", 0x0B}, {"GOOFF", 0x0B}
    };

    private static readonly Dictionary<string, byte> MscFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        {"lighting", 0x01}, {"light", 0x01}, {"sound", 0x10}, {"machinery", 0x20}, {"video", 0x30},
        {"projection", 0x40}, {"pyro", 0x61}, {"all", 0x7F}
    };

    /// <summary>
    /// Type MIDI into a cue the way you'd say it:
    /// "NOTE 1 36 100" · "NOTEOFF 1 36" · "PC 1 5" · "CC 1 7 127" · "MSC GO 1.5.2" · "HEX 90 24 64".
    /// Channels are 1–16; notes take 0–127 or a name like C4 ("60" and "C4" are the same note).
    /// </summary>
    public static bool TryParse(string text, out byte[] bytes, out string problem)
    {
        // Every failing path returns false with bytes null and problem set.
        bytes = null;
        problem = "";
        var words = (text ?? "").Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) { problem = "type a MIDI message, e.g. PC 1 5"; return false; }
        try
        {
            // The case labels are matched in upper case, so note, Note and NOTE pick the same
            // branch.
            switch (words[0].ToUpperInvariant())
            {
                case "NOTE": case "NOTEON": case "ON":
                    // Need throws when words are missing, so the indexes below are safe; the
                    // velocity is optional and defaults to 127 when left out.
                    Need(words, 3, "NOTE channel note [velocity]");
                    var velocity = words.Length >= 4 ? Number(words[3], 0, 127, "velocity") : 127;
                    // The channel is ORed into the low four bits of the status byte: NOTE 10 36
                    // gives 0x99 0x24 0x7F.
                    bytes = new[] { (byte)(0x90 | Channel(words[1])), (byte)Note(words[2]), (byte)velocity };
                    break;
                case "NOTEOFF": case "OFF":
                    Need(words, 3, "NOTEOFF channel note");
                    bytes = new[] { (byte)(0x80 | Channel(words[1])), (byte)Note(words[2]), (byte)0 };
                    break;
                case "PC": case "PROGRAM":
                    Need(words, 3, "PC channel program (1–128)");
                    // Programs are typed 1–128 and sent one lower, so PC 1 5 gives 0xC0 0x04.
                    bytes = new[] { (byte)(0xC0 | Channel(words[1])), (byte)(Number(words[2], 1, 128, "program") - 1) };
                    break;
                case "CC": case "CONTROL":
                    Need(words, 4, "CC channel controller value");
                    bytes = new[] { (byte)(0xB0 | Channel(words[1])), (byte)Number(words[2], 0, 127, "controller"), (byte)Number(words[3], 0, 127, "value") };
                    break;
                case "MSC":
                    bytes = Msc(words);
                    break;
                case "HEX": case "RAW": case "SYSEX":
                    bytes = Hex(words);
                    break;
                default:
                    problem = "start with NOTE, NOTEOFF, PC, CC, MSC or HEX";
                    return false;
            }
            return true;
        }
        catch (FormatException e) { problem = e.Message; bytes = null; return false; }
    }

    private static void Need(string[] words, int count, string form)
    {
        if (words.Length < count) throw new FormatException("use: " + form);
    }

    private static int Number(string word, int low, int high, string what)
    {
        int n;
        // NumberStyles.None refuses signs and spaces, so -1 fails here like any other value out of
        // range.
        if (!int.TryParse(word, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out n) || n < low || n > high) throw new FormatException($"{what} must be {low}–{high}");
        return n;
    }

    /// <summary>1–16 typed, 0–15 on the wire.</summary>
    private static int Channel(string word) => Number(word, 1, 16, "the channel") - 1;

    /// <summary>0–127, or a named note (C4, C#4, Db4, B3…) - A4 = 440 Hz, so C4 = 60.</summary>
    internal static int Note(string word)
    {
        // A plain number is taken first; a signed word fails this parse and goes on to the name
        // path, where it is refused.
        if (int.TryParse(word, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var asNumber))
        {
            if (asNumber > 127) throw new FormatException("the note must be 0–127 or a name like C4");
            return asNumber;
        }
        var name = word.Trim().ToUpperInvariant();
        // The letter's index in this string is its semitone above C: C=0, D=2, E=4, F=5, G=7, A=9,
        // B=11.
        int semitone = "C D EF G A B".IndexOf(name.Length > 0 ? name[0] : '?');
        if (name.Length < 2 || semitone < 0 || name[0] == ' ') throw new FormatException("the note must be 0–127 or a name like C4");
        var rest = name.Substring(1);
        // A # raises the note one semitone. A B that follows the letter lowers it one, but only
        // when more text follows, so B7 is the note B and not a flat.
        if (rest.StartsWith("#", StringComparison.Ordinal)) { semitone++; rest = rest.Substring(1); }
        else if (rest.StartsWith("B", StringComparison.Ordinal) && rest.Length > 1) { semitone--; rest = rest.Substring(1); }   // Db, not B7
        if (!int.TryParse(rest, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var octave)) throw new FormatException("the note must be 0–127 or a name like C4");
        // Worked example: C#4 gives semitone 1 and octave 4, so (4+1)*12+1 = 61; Db4 is also 61,
        // B3 is 59 and C-1 is 0.
        var n = (octave + 1) * 12 + semitone;   // MIDI note 0 is C-1
        if (n < 0 || n > 127) throw new FormatException("that note is out of the MIDI range");
        return n;
    }

    /// <summary>MSC into bytes: GO [cue [list]], STOP, RESUME, LOAD cue, FIRE macro,
    /// ALL_OFF, RESTORE, RESET, GO_OFF, with dev= (0–127, 127 = all) and fmt= (lighting, sound, …).
    /// Cue and list numbers are ASCII text on the wire, the way the numbers come.</summary>
    private static byte[] Msc(string[] words)
    {
        if (words.Length < 2) throw new FormatException("use: MSC GO cue [list]  (or STOP, RESUME, FIRE macro, ALL_OFF, RESET…)");
        if (!MscCommands.TryGetValue(words[1], out var command)) throw new FormatException("MSC command: GO, STOP, RESUME, LOAD, FIRE, ALL_OFF, RESTORE, RESET or GO_OFF");
        int device = 127, format = 0x01;
        var numbers = new List<string>();
        // dev= and fmt= may come in any order among the numbers, and every other word counts as a
        // cue, list or path number.
        foreach (var word in words.Skip(2))
        {
            if (word.StartsWith("dev=", StringComparison.OrdinalIgnoreCase))
                device = Number(word.Substring(4), 0, 127, "dev");
            else if (word.StartsWith("fmt=", StringComparison.OrdinalIgnoreCase))
            {
                var what = word.Substring(4);
                if (MscFormats.TryGetValue(what, out var named)) format = named;
                else if (!what.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ||
                         !int.TryParse(what.Substring(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out format) ||
                         format < 0 || format > 127) throw new FormatException("fmt = lighting, sound, machinery, video, projection, pyro, all or 0x01…0x7F");
            }
            else numbers.Add(word);
        }
        var data = new List<byte>();
        // FIRE reads only its first number; any more are ignored.
        if (command == 0x07)     // FIRE: the one number is the macro
        {
            if (numbers.Count < 1) throw new FormatException("use: MSC FIRE macro (0–127)");
            data.Add((byte)Number(numbers[0], 0, 127, "the macro"));
        }
        else
        {
            // At most three numbers are sent and the rest are dropped: MSC GO 1.5 2 gives the
            // ASCII text 1.5, a zero byte, then 2.
            for (var i = 0; i < Math.Min(numbers.Count, 3); i++)
            {
                var word = numbers[i];
                if (word.Length == 0 || word.Any(c => !char.IsDigit(c) && c != '.'))
                    throw new FormatException("cue and list numbers: digits and . only");
                if (i > 0) data.Add(0);   // NULL separates the numbers
                data.AddRange(System.Text.Encoding.ASCII.GetBytes(word));
            }
            // LOAD needs a cue number, while GO, STOP and the other commands may come with none.
            if (command == 0x05 && numbers.Count == 0) throw new FormatException("use: MSC LOAD cue");
        }
        // Unless overridden, dev is 127 and fmt is 0x01; the command's data goes after the command
        // byte, and F7 closes the message.
        var all = new List<byte> { 0xF0, 0x7F, (byte)device, 0x02, (byte)format, command };
        all.AddRange(data);
        all.Add(0xF7);
        return all.ToArray();
    }

    /// <summary>Hex words into the message: "90 24 64", "0xB0 07 7F", with F0…F7 for SysEx.</summary>
    private static byte[] Hex(string[] words)
    {
        if (words.Length < 2) throw new FormatException("use: HEX 90 3C 7F");
        var bytes = new List<byte>();
        for (var i = 1; i < words.Length; i++)
        {
            var word = words[i];
            // An optional 0x prefix is stripped first, so each word must then be one or two hex
            // digits: 0xB0, B0 and 7 all work.
            if (word.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) word = word.Substring(2);
            if (word.Length < 1 || word.Length > 2 || !int.TryParse(word, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var b))
                throw new FormatException($"\"{words[i]}\" isn't a hex byte (00–FF)");
            bytes.Add((byte)b);
        }
        // what can't even start a message is refused before it can be fired
        if (bytes[0] < 0x80) throw new FormatException("the first byte must be a status byte (80–FF)");
        if (bytes[0] == 0xF0 && bytes[bytes.Count - 1] != 0xF7) throw new FormatException("a SysEx must end with F7");
        // A message that doesn't start with F0 can hold at most three bytes, while an F0 message
        // may be any length as long as it ends in F7.
        if (bytes[0] != 0xF0 && bytes.Count > 3) throw new FormatException("a short message is at most 3 bytes (SysEx starts with F0)");
        return bytes.ToArray();
    }

    /// <summary>The wire bytes as hex - "90 24 64".</summary>
    public static string ToHex(byte[] bytes) =>
        bytes == null ? "" : string.Join(" ", bytes.Select(b => b.ToString("X2")));
}
