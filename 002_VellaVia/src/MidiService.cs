/*
 * MidiService opens up to two MIDI inputs by product name: one for note triggers and one for MTC
 * timecode, and both roles may share one device. Configure must be called to open them; it closes
 * whatever was open first and returns readable problem strings. Incoming short and sysex messages
 * are decoded per device index, and results reach subscribers only through Post on the owner
 * control. KeyMap builds the reserved shortcut list from fixed app keys plus the GO and pause keys
 * enabled in AppSettings.Current, and offers pause-key choices with display names in matching
 * order.
 */
using NAudio.Midi;

namespace VellaVia;

/// <summary>
/// Listens to MIDI input (cue triggering) and MTC (timecode).
/// Events arrive on NAudio's midi thread, marshalled to the UI thread.
/// </summary>
public class MidiService : IDisposable
{
    private readonly Control _owner;
    public event Action<int, int, int>? NoteOn;        // channel 1-based, note, velocity
    public event Action<TimecodeValue, bool>? MtcReceived;
    public event Action<string>? MessageSeen;          // for the setup log

    /// <summary>
    /// One MidiIn per device index, so a device serving both roles appears once here.
    /// </summary>
    private readonly Dictionary<int, MidiIn> _open = new();
    private readonly MtcDecoder _mtc = new();
    /// <summary>
    /// -1 means no device for that role; the handlers compare the arriving index against these to
    /// decide what a message may do.
    /// </summary>
    private int _noteDevice = -1, _tcDevice = -1;

    public MidiService(Control owner) { _owner = owner; }

    public static List<string> GetDeviceNames()
    {
        List<string> names = new();
        // Names are added in device order, so list positions are MidiIn device numbers; if
        // enumeration throws, the names gathered so far are kept.
        try { for (int i = 0; i < MidiIn.NumberOfDevices; i++) names.Add(MidiIn.DeviceInfo(i).ProductName); }
        catch { }
        return names;
    }

    public bool IsNoteInputOpen => _noteDevice >= 0;
    public bool IsTimecodeInputOpen => _tcDevice >= 0;

    public List<string> Configure(string noteDevice, string timecodeDevice)
    {
        // CloseAll resets both roles to -1, so a role whose device isn't found or won't open stays
        // closed.
        CloseAll();
        List<string> problems = new();
        List<string> names = GetDeviceNames();

        _noteDevice = FindDevice(names, noteDevice, "MIDI input", problems);
        _tcDevice = FindDevice(names, timecodeDevice, "MTC input", problems);

        // Distinct opens a shared device only once, e.g. note device 2 and timecode device 2 give
        // a single Open(2).
        foreach (int idx in new[] { _noteDevice, _tcDevice }.Where(i => i >= 0).Distinct().ToList())
        {
            try { Open(idx); }
            catch (Exception ex)
            {
                problems.Add($"Couldn't open \"{names[idx]}\": {ex.Message}");
                // A device that fails to open clears every role that pointed at it.
                if (_noteDevice == idx) _noteDevice = -1;
                if (_tcDevice == idx) _tcDevice = -1;
            }
        }
        return problems;
    }

    private static int FindDevice(List<string> names, string wanted, string label, List<string> problems)
    {
        if (string.IsNullOrWhiteSpace(wanted)) return -1;
        // Exact, case-sensitive match on the product name; a blank setting returns -1 without
        // reporting a problem.
        int i = names.IndexOf(wanted);
        if (i < 0) problems.Add($"{label} \"{wanted}\" isn't connected.");
        return i;
    }

    private void Open(int index)
    {
        MidiIn input = new(index);
        input.MessageReceived += (_, e) => OnShortMessage(index, e.RawMessage);
        input.SysexMessageReceived += (_, e) => OnSysex(index, e.SysexBytes);
        // Eight 256-byte sysex buffers are created before Start so full-frame MTC sysex can be
        // received.
        input.CreateSysexBuffers(256, 8);
        input.Start();
        _open[index] = input;
    }

    private void OnShortMessage(int index, int raw)
    {
        // The status byte is the low byte and the two data bytes follow; e.g. raw 0x403C90 gives
        // status 0x90, note 60, velocity 64.
        int status = raw & 0xFF, d1 = (raw >> 8) & 0x7F, d2 = (raw >> 16) & 0x7F;

        // MTC quarter frames surface as message 0xF1
        if (status == 0xF1)
        {
            // The bool passed with tc is true for quarter-frame timecode and false for full-frame
            // sysex.
            if (index == _tcDevice && _mtc.QuarterFrame(d1, out TimecodeValue tc))
                Post(() => MtcReceived?.Invoke(tc, true));
            return;
        }
        // These are dropped before logging, so they never flood the setup log.
        if (status == 0xF8 || status == 0xFE) return; // clock / active sensing noise

        // A note-on with velocity 0 acts as a note off and never triggers; status 0x93 gives
        // channel 4.
        if ((status & 0xF0) == 0x90 && d2 > 0 && index == _noteDevice)
        {
            int channel = (status & 0x0F) + 1;
            Post(() => NoteOn?.Invoke(channel, d1, d2));
        }

        // Every other message from any open device, including notes, still goes to the log.
        string text = Describe(status, d1, d2);
        Post(() => MessageSeen?.Invoke(text));
    }

    private void OnSysex(int index, byte[] bytes)
    {
        // Full-frame MTC arrives as a sysex
        if (index != _tcDevice) return;
        if (MtcDecoder.FullFrame(bytes, out TimecodeValue tc))
            Post(() => MtcReceived?.Invoke(tc, false));
    }

    private void Post(Action action)
    {
        // Events are dropped once the window is gone or has no handle; BeginInvoke queues the
        // action without blocking the MIDI thread.
        if (_owner.IsDisposed || !_owner.IsHandleCreated) return;
        try { _owner.BeginInvoke(action); } catch (InvalidOperationException) { }
    }

    private static string Describe(int status, int d1, int d2)
    {
        int ch = (status & 0x0F) + 1;
        // The velocity-0 arm must come before the plain 0x90 arm to be reached.
        return (status & 0xF0) switch
        {
            0x90 when d2 == 0 => $"Note off  ch {ch}  {MidiNames.NoteName(d1)} ({d1})",
            0x90 => $"Note on  ch {ch}  {MidiNames.NoteName(d1)} ({d1})  vel {d2}",
            0x80 => $"Note off  ch {ch}  {MidiNames.NoteName(d1)} ({d1})",
            0xB0 => $"Control change  ch {ch}  #{d1} = {d2}",
            0xC0 => $"Program change  ch {ch}  {d1 + 1}",
            _ => $"MIDI {status:X2} {d1:X2} {d2:X2}",
        };
    }

    private void CloseAll()
    {
        foreach (MidiIn m in _open.Values)
        {
            // Each device is closed in its own try, so one failing device doesn't stop the rest.
            try { m.Stop(); m.Dispose(); } catch { }
        }
        _open.Clear();
        _noteDevice = _tcDevice = -1;
    }

    public void Dispose() => CloseAll();
}
/// <summary>
/// All the shortcut-key logic: which keys are reserved, how to describe a key,
/// and the pause-key options.
/// </summary>
public static class KeyMap
{
    /// <summary>Keys that can't be used as shortcuts — the app already uses them itself (Esc, Ctrl+S, Ctrl+Z, …),
    /// plus the GO and pause keys currently enabled.</summary>
    public static List<Keys> ReservedKeys()
    {
        // The list is rebuilt on each call, so it follows the current settings.
        List<Keys> r = new()
        {
            Keys.Escape, Keys.Shift | Keys.Escape, Keys.D, Keys.F4, Keys.F12, Keys.Scroll, Keys.NumPad0,
            Keys.Control | Keys.A, Keys.Control | Keys.F, Keys.Control | Keys.N, Keys.Control | Keys.O,
            Keys.Control | Keys.S, Keys.Control | Keys.Shift | Keys.S, Keys.Control | Keys.V, Keys.Control | Keys.Z,
            Keys.Control | Keys.Y, Keys.Control | Keys.Shift | Keys.Z,
        };
        AppSettings s = AppSettings.Current;
        if (s.GoSpace) r.Add(Keys.Space);
        // Both Enter options reserve the same Keys.Enter value.
        if (s.GoEnter || s.GoNumpadEnter) r.Add(Keys.Enter);
        if (s.GoNumpadPlus) r.Add(Keys.Add);
        if (s.PauseKey != KeyCode.None) r.Add(KeyCodes.ToKeys(s.PauseKey));
        return r;
    }

    /// <summary>
    /// Keys.None is never reserved, so an unset shortcut is always allowed.
    /// </summary>
    public static bool IsReserved(Keys k) => k != Keys.None && ReservedKeys().Contains(k);

    /// <summary>Human-readable name for a key (e.g. "Ctrl+Z").</summary>
    public static string Describe(Keys k)
    {
        if (k == Keys.None) return "";
        // If the converter throws, the enum name is used instead.
        try { return new KeysConverter().ConvertToString(k)!; } catch { return k.ToString(); }
    }

    /// <summary>Choices for the "pause / break all sounds" key combo.</summary>
    public static readonly Keys[] PauseKeyChoices =
    {
        Keys.P, Keys.Subtract, Keys.Multiply, Keys.Divide, Keys.Pause, Keys.Back, Keys.None,
    };
    /// <summary>
    /// Matched to PauseKeyChoices by index; both hold seven entries and must stay in the same
    /// order.
    /// </summary>
    public static readonly string[] PauseKeyNames =
    {
        "P", "Numpad −", "Numpad *", "Numpad /", "Pause/Break", "Backspace", "None",
    };
}
