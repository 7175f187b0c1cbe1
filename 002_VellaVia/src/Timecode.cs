using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using NAudio.Midi;
using NAudio.Wave;

namespace VellaVia;

/// <summary>
/// The show's timecode clock, and the generator behind the MIDI Timecode / SMPTE LTC outputs.
/// </summary>
/// <remarks>
/// One master clock per show, fed to one MIDI port and/or LTC, which can chase an external
/// target:
/// <para><b>Clock core.</b> <c>baseFrame + elapsed * realFps</c>. The base is reset on
/// locate/start (and by a chase that is out of tolerance); <c>CurrentFrame</c> is the floor of
/// the exact frame.</para>
/// <para><b>Mixer</b>. <c>Muted</c> silences the output without stopping the thread:
/// the MTC send loop pauses (re-anchoring so it doesn't fire a catch-up burst of stale
/// quarter-frame ticks), and the LTC buffer keeps flowing as pure silence (keeping the device
/// open). Like all other mixing, this changes <b>nothing</b> about the running-state;
/// un-muting snaps the FULL TIMECODE to where the show is now rather than continuing from where
/// it muted.</para>
/// <para><b>MTC out</b>: a quarter-frame ticker (MIDI status 0xF1,
/// eight pieces per frame) plus a Full-Frame SysEx (F0 7F 7F 01 01 hh mm ss ff F7) on every
/// locate/start/un-mute. The rate bits in both carry the rate code. Drop-frame counts visible
/// numbers (the usual MTC convention), so the stream ticks at 29.97 there.</para>
/// <para><b>LTC out</b>: an IEEE-float ISampleProvider emitting the
/// standard biphase-mark frame, ALWAYS describing "now" — the bits are computed when each frame
/// starts playing, with an extra polarity toggle at a '1' bit's mid-period.
/// See <see cref="LtcGenerator"/>.
/// </para>
/// <para><b>The MIDI-out pool</b>: one <c>MidiOut</c> per port must be
/// shared by MTC and CUE FIRE — two instances on one port corrupt each other's event/sysex
/// stream — so both acquire the same instance from a shared, refcounted pool
/// (<see cref="MidiOutPool"/>).</para>
/// </remarks>
public sealed class TimecodeGenerator : IDisposable
{
    private readonly object _lock = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    private bool _running;
    private double _baseFrame;        // frames at _baseTicks (or while stopped: the frozen frame)
    private long _baseTicks;
    private MidiOut? _midiOut;           // borrowed from MidiOutPool (released in CloseOutputs)
    private string _midiOutName = "";
    private Thread? _mtcThread;
    private bool _mtcRun;
    /// <summary>
    /// Set from any caller thread and swapped back to 0 by the MTC thread, so each request sends
    /// exactly one full frame.
    /// </summary>
    private int _sendFullFrame;       // Interlocked 0/1 — consumed by the MTC thread

    private IPlaybackOutput? _ltcOutput;
    private LtcGenerator? _ltc;

    private volatile bool _muted;

    /// <summary>What goes on the wire: MIDI Timecode and/or SMPTE LTC.</summary>
    public TimecodeOutMode Mode { get; set; }
    /// <summary>Real frame rate: 0=24, 1=25, 2=29.97, 3=30.</summary>
    public int RateCode { get; set; } = 3;
    public double RealFps => RateCode switch { 0 => 24, 1 => 25, 2 => 29.97002997002997, _ => 30 };
    public bool Running => _running;

    /// <summary>"Mixer-muted." Output bits stop, running state doesn't. Un-muting re-sends the
    /// FULL TIMECODE like a start/locate, so the receiving gear snaps to wherever the show is NOW
    /// rather than resuming from where it muted.</summary>
    public bool Muted
    {
        get => _muted;
        set
        {
            if (_muted == value) return;
            _muted = value;
            // Only un-muting requests a full frame; muting just makes the MTC loop idle.
            if (!value) Interlocked.Exchange(ref _sendFullFrame, 1);
        }
    }

    /// <summary>Exact (fractional) frame, under the lock. <c>CurrentFrame</c> is this,
    /// floored.</summary>
    public double FrameExact { get { lock (_lock) return FrameNow(); } }
    /// <summary>Fires on start, stop and locate, from the caller's thread, after the lock is
    /// released.</summary>
    public event EventHandler? StateChanged;

    public long CurrentFrame { get { lock (_lock) return (long)Math.Floor(FrameNow()); } }
    private double FrameNow()
        => _running ? _baseFrame + (_clock.ElapsedTicks - _baseTicks) / (double)Stopwatch.Frequency * RealFps
                    : _baseFrame;

    /// <summary>The running clock decomposed by <see cref="RateCode"/> into HH MM SS FF. For
    /// LTC, see <see cref="LtcValue"/>, the same value shifted by <see cref="LtcOffsetMs"/>.</summary>
    public TimecodeValue CurrentValue => FrameToValue(CurrentFrame);

    /// <summary>LTC's timing offset in milliseconds. 0 = exactly the clock;
    /// clamped ±500.</summary>
    public int LtcOffsetMs { get; set; }
    /// <summary>The clock value for what LTC goes OUT as right now — <c>CurrentValue</c> plus the
    /// offset. The offset applies only while running, and the result is floored to a frame and
    /// never below zero.</summary>
    public TimecodeValue LtcValue
    {
        get
        {
            long f;
            lock (_lock)
            {
                // The offset is clamped to ±500 ms and converted to frames. For example, +200 ms
                // at 25 fps is +5 frames.
                double deltaFrames = _running ? Math.Max(-500, Math.Min(500, LtcOffsetMs)) / 1000.0 * RealFps : 0;
                f = (long)Math.Floor(Math.Max(0, FrameNow() + deltaFrames));
            }
            return FrameToValue(f);
        }
    }

    // --- transport -------------------------------------------------------------------------

    public void Start()
    {
        lock (_lock)
        {
            if (_running) return;
            // _baseFrame keeps the frozen frame and counting restarts from this tick, so a stopped
            // clock resumes exactly where it stopped.
            _baseTicks = _clock.ElapsedTicks;
            _running = true;
        }
        Interlocked.Exchange(ref _sendFullFrame, 1);   // let the receiver snap to where we are
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (!_running) return;
            // Must be read before _running is cleared, because FrameNow only adds elapsed time
            // while running.
            _baseFrame = FrameNow();   // freeze exactly where we are
            _running = false;
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Locate(TimecodeValue tc) => LocateFrame(ValueToFrame(tc));
    public void LocateFrame(double frame)
    {
        // Resetting _baseTicks makes the located frame correct both while running and while
        // stopped. Negative targets clamp to 0.
        lock (_lock) { _baseFrame = Math.Max(0, frame); _baseTicks = _clock.ElapsedTicks; }
        Interlocked.Exchange(ref _sendFullFrame, 1);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Chasing: locates to an external target when the clock
    /// is more than `toleranceFrames` away from it, then runs or stops the clock.
    /// The tolerance keeps per-packet jitter on a live timecode input from relocating on every
    /// packet.</summary>
    public void Chase(double targetFrame, bool run, double toleranceFrames = 2)
    {
        bool nudge;
        lock (_lock) nudge = Math.Abs(FrameNow() - targetFrame) > toleranceFrames;
        // The locate happens before Start/Stop. Start on an already running clock is then a no-op
        // that keeps the new base, and Stop freezes at the target.
        if (nudge) LocateFrame(targetFrame);
        if (run) Start(); else Stop();
    }

    public long ValueToFrame(TimecodeValue tc)
    {
        int fps = RateCode == 0 ? 24 : RateCode == 1 ? 25 : 30;
        long totalMin = tc.Hours * 60L + tc.Minutes;
        long f = ((totalMin * 60 + tc.Seconds) * fps) + tc.Frames;
        // This is the inverse of FrameToValue's drop-frame step. 00:01:00;02 gives 1802 − 2 =
        // 1800, and 00:10:00;00 gives 18000 − 18 = 17982.
        if (RateCode == 2) f -= 2L * (totalMin - totalMin / 10);   // drop 2 frames except every 10th minute
        return f;
    }
    public TimecodeValue FrameToValue(long frame)
    {
        int fps = RateCode == 0 ? 24 : RateCode == 1 ? 25 : 30;
        long f = frame;
        if (RateCode == 2)
        {
            // At 29.97 drop-frame a ten-minute block holds 17982 real frames (18000 minus 9
            // minutes × 2 dropped), and each dropped minute after the first holds 1798. For
            // example, frame 1800 becomes 1802, which displays as 00:01:00;02.
            long tenMin = f / 17982, inTen = f % 17982;
            f += 18 * tenMin + (inTen > 1 ? 2 * ((inTen - 2) / 1798) : 0);
        }
        long perDay = 86400L * fps;
        // Wraps on the nominal rate (30 for drop-frame), so negative frames land at the end of the
        // day. For example, frame −1 at 25 fps becomes 23:59:59:24.
        f = ((f % perDay) + perDay) % perDay;   // wrap into a day
        var tc = new TimecodeValue { RateCode = RateCode };
        tc.Frames  = (int)(f % fps); f /= fps;
        tc.Seconds = (int)(f % 60);  f /= 60;
        tc.Minutes = (int)(f % 60);
        tc.Hours   = (int)(f / 60);
        return tc;
    }

    /// <summary>Applies CueConfig's TimecodeOut block: closes whatever was open, then opens the
    /// MIDI out and/or LTC per `mode`. Returns human-readable problem strings (a missing or
    /// disconnected device is a warning, not an error).</summary>
    public List<string> Configure(TimecodeOutMode mode, int rateCode, string midiDevice,
                                  string ltcDevice, int ltcChannel, double ltcLevelDb,
                                  int mainLayoutChannels, int mainWaveOutDevice)
    {
        var warnings = new List<string>();
        CloseOutputs();
        Mode = mode;
        // RateCode is set after CloseOutputs, so no MTC thread or LTC reader sees it change
        // mid-frame.
        RateCode = Math.Max(0, Math.Min(3, rateCode));

        if (mode is TimecodeOutMode.Mtc or TimecodeOutMode.Both)
        {
            var names = MidiOutNames();
            if (names.IndexOf(midiDevice ?? "") < 0)
                warnings.Add(string.IsNullOrWhiteSpace(midiDevice)
                    ? "Timecode output: choose a MIDI output for MTC."
                    : $"Timecode output: MIDI output \"{midiDevice}\" isn't connected.");
            else
                try
                {
                    _midiOut = MidiOutPool.Acquire(midiDevice!);
                    // The name is recorded only after Acquire succeeds, so CloseOutputs releases
                    // only what was acquired.
                    _midiOutName = midiDevice!;
                    _mtcRun = true;
                    _mtcThread = new Thread(MtcLoop) { IsBackground = true, Name = "VellaVia MTC out",
                                                       Priority = ThreadPriority.Highest };
                    _mtcThread.Start();
                }
                catch (Exception ex)
                {
                    warnings.Add($"Timecode output: couldn't open \"{midiDevice}\": {ex.Message}");
                    _midiOut = null;
                }
        }

        if (mode is TimecodeOutMode.Ltc or TimecodeOutMode.Both)
        {
            try
            {
                // Empty sound card = the main output, with the main layout's channel count;
                // LTC goes on channel `ltcChannel` either way.
                bool toMain = string.IsNullOrWhiteSpace(ltcDevice);
                int idx = toMain ? mainWaveOutDevice
                                 : AudioDevices.FindOutput(ltcDevice, null, "Audio output");
                if (!toMain && idx < 0)
                    warnings.Add($"Timecode output: sound card \"{ltcDevice}\" isn't connected; using the Windows default.");
                int ch = toMain ? Math.Max(2, mainLayoutChannels) : Math.Max(2, ltcChannel);
                // The channel count is at least 2. The target channel is clamped to 1..ch and made
                // 0-based; for example, channel 3 on its own card gives 3 channels and index 2.
                _ltc = new LtcGenerator(this, 48000, ch, Math.Max(1, Math.Min(ch, ltcChannel)) - 1, ltcLevelDb);
                _ltcOutput = AudioSystem.OpenOutput(_ltc, idx, toMain, 60);
                _ltcOutput.Play();
            }
            catch (Exception ex)
            {
                warnings.Add($"Timecode output: couldn't start LTC: {ex.Message}");
                _ltcOutput = null;
            }
        }

        Log.Info($"Timecode output: {mode}, {RateText}");
        return warnings;
    }

    public string RateText
        => new TimecodeValue { RateCode = RateCode }.RateText;

    public static List<string> MidiOutNames()
    {
        var list = new List<string>();
        try { for (int i = 0; i < MidiOut.NumberOfDevices; i++) list.Add(MidiOut.DeviceInfo(i).ProductName); }
        catch { }
        return list;
    }

    private void CloseOutputs()
    {
        // Clearing the flag and _midOut lets the loop exit; the join waits at most 300 ms.
        _mtcRun = false;
        var thread = _mtcThread;
        _mtcThread = null;
        if (thread != null) thread.Join(300);
        _midiOut = null;
        if (_midiOutName.Length > 0) MidiOutPool.Release(_midiOutName);
        _midiOutName = "";
        try { _ltcOutput?.Stop(); (_ltcOutput as IDisposable)?.Dispose(); } catch { }
        _ltcOutput = null;
        _ltc = null;
    }

    // --- MTC master -------------------------------------------------------------------------

    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint period);
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint period);

    private void MtcLoop()
    {
        // Paired with timeEndPeriod in the finally block, so the timer resolution is restored
        // however the loop ends.
        timeBeginPeriod(1);   // ~1ms sleeps; the quarter-frame pacing wants more than 15.6ms granularity
        try
        {
            var sw = Stopwatch.StartNew();
            double next = 0;
            int piece = 0;
            TimecodeValue tc = default;
            while (_mtcRun)
            {
                var output = _midiOut;
                if (output == null) break;

                if (_muted)
                {
                    Thread.Sleep(5);
                    piece = 0;
                    // Parks the schedule at "now" and restarts the piece count at 0 so the next
                    // cycle begins cleanly.
                    next = sw.Elapsed.TotalSeconds;   // re-anchor: no catch-up burst on un-mute
                    continue;
                }

                // Checked before the running test, so a locate while stopped still sends the full
                // frame.
                if (Interlocked.Exchange(ref _sendFullFrame, 0) == 1)
                {
                    SendFullFrame(output, CurrentValue);
                    piece = 0;
                    next = sw.Elapsed.TotalSeconds;
                }
                if (!_running) { Thread.Sleep(5); piece = 0; next = sw.Elapsed.TotalSeconds; continue; }

                double now = sw.Elapsed.TotalSeconds;
                if (now >= next)
                {
                    // The value is latched at piece 0, so all eight pieces of one cycle describe
                    // the same timecode. A cycle spans two frames.
                    if (piece == 0) tc = CurrentValue;
                    SendQuarterFrame(output, tc, piece);
                    piece = (piece + 1) % 8;
                    // There are four quarter-frames per frame, so at 25 fps one goes out every 10
                    // ms.
                    next += 1.0 / (RealFps * 4);
                    // After a stall of more than 0.1 s the schedule jumps to now instead of
                    // sending a burst.
                    if (now - next > 0.1) next = now;   // don't ever try to catch up a long stall
                }
                else Thread.Sleep(1);
            }
        }
        catch (Exception ex) { Log.Warn("MTC output stopped.", ex); }
        finally { timeEndPeriod(1); }
    }

    /// <summary>
    /// RateCode order 0..3 matches the MTC rate field (24, 25, 30 drop, 30). Configure keeps
    /// RateCode in 0..3.
    /// </summary>
    private int RateBits() => RateCode & 3;   // 24/25/30df/30

    private void SendQuarterFrame(MidiOut output, TimecodeValue tc, int piece)
    {
        int nibble = piece switch
        {
            0 => tc.Frames & 0xF,
            1 => (tc.Frames >> 4) & 1,
            2 => tc.Seconds & 0xF,
            3 => (tc.Seconds >> 4) & 3,
            4 => tc.Minutes & 0xF,
            5 => (tc.Minutes >> 4) & 3,
            6 => tc.Hours & 0xF,
            _ => ((tc.Hours >> 4) & 1) | (RateBits() << 1)
        };
        int data = (piece << 4) | nibble;
        // The status byte goes in the low byte and the data byte in the next one. The data's high
        // nibble is the piece number.
        output.Send(0xF1 | (data << 8));
    }

    private void SendFullFrame(MidiOut output, TimecodeValue tc)
    {
        // The rate sits in bits 5–6 of the hours byte, above the 0..23 hour value.
        var msg = new byte[] { 0xF0, 0x7F, 0x7F, 0x01, 0x01,
                               (byte)((RateBits() << 5) | tc.Hours), (byte)tc.Minutes, (byte)tc.Seconds,
                               (byte)tc.Frames, 0xF7 };
        try { output.SendBuffer(msg); } catch (Exception ex) { Log.Warn("MTC full-frame send failed.", ex); }
    }

    public void Dispose() => CloseOutputs();
}

/// <summary>
/// The LTC path: an IEEE-float provider that's ALWAYS silent-or-playing — there's nothing
/// to "start" on this device, the stream just idles between frames.
/// Each 80-bit frame's bits are computed when the frame STARTS playing, so it's describing
/// "now", not when it was queued.
/// </summary>
public sealed class LtcGenerator : ISampleProvider
{
    private readonly TimecodeGenerator _gen;
    private readonly WaveFormat _format;
    private readonly int _channels;
    private readonly int _channel;      // the 0-based target channel
    private readonly float _amp;

    private readonly bool[] _bits = new bool[80];
    private double _phase;              // 0..1 within the current bit cell (0.5 is the mid-cell edge)
    private int _bitIndex = 80;         // 80 = start a new frame on the next sample
    private bool _midDone;              // the mid-bit edge has fired for the current '1' bit
    private int _silentLeft;            // samples remaining in a silent (non-playing) frame
    private float _level = 1f;          // current square-wave polarity (+1 / -1)
    private bool _silent = true;

    public LtcGenerator(TimecodeGenerator gen, int sampleRate, int channels, int channel, double levelDb)
    {
        _gen = gen;
        _channels = channels;
        _channel = channel;
        // The level is clamped to −40..0 dB before converting. For example, −6 dB gives about
        // 0.50.
        _amp = (float)Math.Pow(10.0, Math.Max(-40, Math.Min(0, levelDb)) / 20.0);
        // More than two channels needs the extensible header; 32-bit samples match the float
        // buffer.
        _format = channels <= 2
            ? WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels)
            : new WaveFormatExtensible(sampleRate, 32, channels);
    }

    public WaveFormat WaveFormat => _format;

    public int Read(float[] buffer, int offset, int count)
    {
        int frames = count / _channels;
        // At 25 fps and 48 kHz this is 2000 bits/s: about 0.0417 cells per sample, 24 samples per
        // bit and 1920 per frame.
        double baud = 80.0 * _gen.RealFps / _format.SampleRate;   // bit cells per sample

        for (int i = 0; i < frames; i++)
        {
            if (_bitIndex >= 80) StartFrame();

            float v = 0;
            if (_silent)
            {
                // A silent frame lasts one frame's worth of samples, so real frames still start on
                // frame-length boundaries.
                if (--_silentLeft <= 0) _bitIndex = 80;   // silent frame done; pick a fresh one
            }
            else
            {
                v = _level * _amp;
                _phase += baud;

                // A '1' bit gets an extra edge at mid-cell.
                if (!_midDone && _bits[_bitIndex] && _phase >= 0.5)
                {
                    _level = -_level; _midDone = true;
                }
                if (_phase >= 1)
                {
                    _phase -= 1;
                    _bitIndex++;
                    _midDone = false;
                    // Every cell boundary flips polarity. Together with the mid-cell flip for a
                    // '1', this is biphase-mark.
                    _level = -_level;
                }
            }

            // Mixer mute: silence, while the stream itself keeps running.
            if (_gen.Muted) v = 0;
            int o = offset + i * _channels;
            for (int c = 0; c < _channels; c++) buffer[o + c] = (c == _channel ? v : 0);
        }
        // Only whole sample frames are written; any leftover of count not divisible by _channels
        // is left untouched.
        return frames * _channels;
    }

    private void StartFrame()
    {
        _bitIndex = 0;
        _phase = 0;
        _midDone = false;
        _silent = !_gen.Running || _gen.Mode is not (TimecodeOutMode.Ltc or TimecodeOutMode.Both);
        if (_silent)
        {
            // 48000 / 25 gives 1920 samples. The minimum of 1 guarantees a silent frame always
            // ends.
            _silentLeft = Math.Max(1, (int)Math.Round(_format.SampleRate / _gen.RealFps));
            return;
        }

        // The frame carries what LTC goes out as right now: the clock plus the LTC offset.
        var tc = _gen.LtcValue;
        // The buffer is reused, so clearing it also resets the previous frame's polarity bit
        // before recounting.
        Array.Clear(_bits, 0, 80);

        void SetBcd(int start, int count, int value)
        {
            // Writes BCD least significant bit first, matching the frame's bit order.
            for (int i = 0; i < count; i++) _bits[start + i] = ((value >> i) & 1) == 1;
        }

        SetBcd(0, 4, tc.Frames % 10);
        SetBcd(8, 2, tc.Frames / 10);
        // Bit 10 is the drop-frame flag.
        _bits[10] = _gen.RateCode == 2;
        SetBcd(16, 4, tc.Seconds % 10);
        SetBcd(24, 3, tc.Seconds / 10);
        SetBcd(32, 4, tc.Minutes % 10);
        SetBcd(40, 3, tc.Minutes / 10);
        SetBcd(48, 4, tc.Hours % 10);
        SetBcd(56, 2, tc.Hours / 10);

        const int syncWord = 0b1011111111111100;
        // The sync word fills bits 64–79, least significant bit first.
        for (int i = 0; i <= 15; i++) _bits[64 + i] = ((syncWord >> i) & 1) == 1;

        // Polarity-correction bit (59 at 25 fps, 27 otherwise): set so the frame's bit counts
        // come out even.
        int ones = _bits.Count(b => b);
        int parityBitIndex = _gen.RateCode == 1 ? 59 : 27;
        if (ones % 2 == 1) _bits[parityBitIndex] = true;
    }
}

/// <summary>
/// Timecode helpers for cues: a cue's start and end points as frames on the
/// show's generator clock, and the indicative duration between two points.
/// </summary>
public static class TimecodeOutput
{
    public static readonly TimecodeGenerator Generator = new();

    /// <summary>The output end point as a frame on <see cref="Generator"/>'s own clock, read at
    /// the generator's rate. "" or unparseable means "not set", returns -1.</summary>
    public static long EndFrameOf(CueItem? cue)
    {
        if (cue == null || string.IsNullOrWhiteSpace(cue.TcOutEnd)
            || !TimecodeValue.TryParse(cue.TcOutEnd, out var tc))
            return -1;
        // The digits are reinterpreted at the generator's rate, not converted. For example,
        // 00:00:01:00 read at 30 fps becomes frame 30 whatever rate it was written at.
        if (tc.RateCode != Generator.RateCode)
            Log.Info($"\"{cue.DisplayName}\": end point is {tc.RateText} but the show's output clock is {Generator.RateText}; treating them the same.");
        tc.RateCode = Generator.RateCode;
        return Generator.ValueToFrame(tc);
    }

    /// <summary>Same idea as <see cref="EndFrameOf"/>, but for <see cref="CueItem.TcOutStart"/> —
    /// "" or unparseable means "not set", returns -1.</summary>
    public static long StartFrameOf(CueItem? cue)
    {
        // TryParse failing on empty text is what yields −1 here.
        if (cue == null || !TimecodeValue.TryParse(cue.TcOutStart, out var tc)) return -1;
        tc.RateCode = Generator.RateCode;
        return Generator.ValueToFrame(tc);
    }

    /// <summary>The INDICATIVE duration: the difference between the
    /// two points in seconds — NOT a timed auto-advance. Both ends are read at the generator's
    /// rate; returns -1 if either point's unparseable or the span isn't positive.</summary>
    public static double RangeSecondsOf(string? startText, string? endText)
    {
        if (!TimecodeValue.TryParse(startText, out var s) ||
            !TimecodeValue.TryParse(endText, out var e)) return -1;
        s.RateCode = Generator.RateCode;
        e.RateCode = Generator.RateCode;
        // Both values use the same rate. For example, at 25 fps, 00:00:10:00 to 00:00:12:12 is 62
        // frames, or 2.48 s.
        long frames = Generator.ValueToFrame(e) - Generator.ValueToFrame(s);
        return frames <= 0 ? -1 : frames / Generator.RealFps;
    }
}
