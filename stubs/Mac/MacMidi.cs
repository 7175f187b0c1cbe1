// Stand-in for the macOS CoreMIDI ports, which can't be opened here: the machine has no MIDI
// inputs or outputs, so nothing is received and a send reports the missing port.
namespace VellaVia.Mac.Platform;

/// <summary>MIDI in (notes, MTC) and out, by port name.</summary>
public sealed class MacMidi : IDisposable
{
    public static List<string> InputNames() => new();
    public static List<string> OutputNames() => new();

    /// <summary>A note-on: channel (1-16), note, velocity.</summary>
    public event Action<int, int, int>? NoteOn { add { } remove { } }
    /// <summary>MIDI timecode: the time, and whether it came as running quarter frames.</summary>
    public event Action<TimecodeValue, bool>? MtcReceived { add { } remove { } }

    /// <summary>Listens on the named inputs ("" = none); returns what couldn't be opened.</summary>
    public List<string> Configure(string midiInput, string mtcInput)
    {
        var problems = new List<string>();
        foreach (var name in new[] { midiInput, mtcInput }.Where(n => !string.IsNullOrEmpty(n)).Distinct())
            problems.Add($"MIDI input \"{name}\" isn't connected.");
        return problems;
    }

    public void Send(string device, byte[] bytes) =>
        throw new InvalidOperationException($"MIDI output \"{device}\" isn't connected.");

    public void Dispose() { }
}
