using System.Diagnostics;

namespace VellaVia.Mac.Platform;

/// <summary>
/// Production timecode for the show: a free-running clock (24, 25, 29.97 DF or 30 fps) with
/// Locate / Start / Stop and Chase. It sends MTC (MIDI full frames and 8-piece quarter frames)
/// to a MIDI output and/or LTC audio on one channel of an output device, each of which can be
/// muted. Configuring the outputs never restarts the clock.
/// </summary>
public sealed class TimecodeGenerator : IDisposable
{
    private readonly object _lock = new object();
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    private bool _running;
    /// <summary>
    /// While stopped, _baseFrame alone is the time. While running, the time is _baseFrame plus the
    /// ticks elapsed since _baseTicks, converted to frames.
    /// </summary>
    private double _baseFrame;
    private long _baseTicks;

    /// <summary>The frame rate as an MTC rate code: 0 = 24, 1 = 25, 2 = 29.97 DF, 3 = 30.</summary>
    public int RateCode { get; set; } = 3;
    public TimecodeOutMode Mode { get; set; } = TimecodeOutMode.Off;

    /// <summary>The exact rate in frames per second.</summary>
    public double RealFps => RateCode switch { 0 => 24, 1 => 25, 2 => 30000.0 / 1001.0, _ => 30 };

    public event EventHandler? StateChanged;
    public bool Running => _running;

    private volatile bool _muted;

    /// <summary>Mute the timecode OUT (MTC and LTC) — sends nothing while muted. Unmuting resends
    /// a full frame so the receiver re-locks. The clock keeps running.</summary>
    public bool Muted
    {
        get => _muted;
        // Setting the same value returns early, so only a real unmute asks the MTC loop for a full
        // frame.
        set { if (_muted == value) return; _muted = value; if (!value) Interlocked.Exchange(ref _sendFullFrame, 1); }
    }

    /// <summary>The clock as an exact (fractional) frame number.</summary>
    public double FrameExact { get { lock (_lock) return FrameNow(); } }

    /// <summary>The generated timecode right now, as a whole frame number.</summary>
    public long CurrentFrame { get { lock (_lock) return (long)Math.Floor(FrameNow()); } }
    private double FrameNow()
    {
        if (!_running) return _baseFrame;
        // Example: 2 s after a base of frame 100 at 25 fps gives 100 + 2 × 25 = 150.
        var seconds = (double)(_clock.ElapsedTicks - _baseTicks) / Stopwatch.Frequency;
        return _baseFrame + seconds * RealFps;
    }

    public TimecodeValue CurrentValue => FrameToValue(CurrentFrame);

    /// <summary>Nudge the LTC OUT transmission (±ms, up to 500) while the clock runs. Applied on
    /// transmit only — the running clock, MTC OUT and every display stay exact.</summary>
    public int LtcOffsetMs { get; set; }

    /// <summary>The frame the LTC OUT transmission is for: the clock plus the LTC offset, floored
    /// at 0 (no negative timecode to transmit). Only the LTC generator reads this.</summary>
    public TimecodeValue LtcValue
    {
        get
        {
            long frame;
            lock (_lock)
            {
                // The offset is clamped to ±500 ms and applies only while running. Example: +40 ms
                // at 25 fps is 0.04 × 25 = 1 frame ahead.
                var offset = (_running ? Math.Max(-500, Math.Min(500, LtcOffsetMs)) / 1000.0 * RealFps : 0);
                frame = (long)Math.Floor(Math.Max(0, FrameNow() + offset));
            }
            return FrameToValue(frame);
        }
    }

    /// <summary>Start the clock; an MTC full frame follows on the next send.</summary>
    public void Start()
    {
        lock (_lock)
        {
            if (_running) return;
            // Rebasing the ticks to now keeps time spent stopped from counting. _baseFrame still
            // holds where Stop left the clock.
            _baseTicks = _clock.ElapsedTicks;
            _running = true;
        }
        Interlocked.Exchange(ref _sendFullFrame, 1);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Stop the clock.</summary>
    public void Stop()
    {
        lock (_lock)
        {
            if (!_running) return;
            // This must be read before _running is cleared, because FrameNow returns _baseFrame
            // once the clock is stopped.
            _baseFrame = FrameNow();
            _running = false;
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Set the time (stopped or running), no drop-out; an MTC full frame follows on the
    /// next send.</summary>
    public void Locate(TimecodeValue tc) => LocateFrame(ValueToFrame(tc));

    public void LocateFrame(double frame)
    {
        lock (_lock)
        {
            // Moving the tick base as well lets a running clock carry on from the new frame
            // without stopping. Negative frames clamp to 0.
            _baseFrame = Math.Max(0, frame);
            _baseTicks = _clock.ElapsedTicks;
        }
        Interlocked.Exchange(ref _sendFullFrame, 1);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Follow an incoming timecode: locate only when it is more than the tolerance away
    /// from the clock's exact frame, then start or stop to match.</summary>
    public void Chase(double targetFrame, bool run, double toleranceFrames = 2)
    {
        bool locate;
        lock (_lock)
            locate = Math.Abs(FrameNow() - targetFrame) > toleranceFrames;
        if (locate) LocateFrame(targetFrame);
        // Start and Stop return early when already in that state, so calling one of them every
        // chase raises no extra StateChanged.
        if (run) Start(); else Stop();
    }

    // --- Coding ---

    public long ValueToFrame(TimecodeValue tc)
    {
        // Drop-frame counts with the nominal 30 labels per second and then removes the skipped
        // ones.
        int ifps = (RateCode == 0 ? 24 : RateCode == 1 ? 25 : 30);
        long totalMins = tc.Hours * 60L + tc.Minutes;
        long frame = (totalMins * 60 + tc.Seconds) * ifps + tc.Frames;
        if (RateCode == 2)
            frame -= 2 * (totalMins - totalMins / 10);   // 2 dropped frames per minute, not on :X0
        return frame;
    }

    public TimecodeValue FrameToValue(long frame)
    {
        int ifps = (RateCode == 0 ? 24 : RateCode == 1 ? 25 : 30);
        long f = frame;
        if (RateCode == 2)
        {
            // This is the inverse of ValueToFrame. It adds back 18 labels per full 10-minute
            // block, plus 2 for each minute after that block's first. The m > 1 guard keeps (m −
            // 2) from going negative.
            long d = f / 17982;                // 10 minutes = 17982 real frames
            long m = f % 17982;
            // Example: frame 1800 has d = 0 and m = 1800, so it adds 2 × 1 = 2. The result, 1802,
            // shows as 00:01:00;02.
            f += 18 * d + (m > 1 ? 2 * ((m - 2) / 1798) : 0);
        }
        long day = 86400L * ifps;
        // The double modulo maps negative frames into range as well. Example: −1 becomes the last
        // frame of 23:59:59.
        f = ((f % day) + day) % day;           // wrap at 24h
        return new TimecodeValue
        {
            RateCode = RateCode,
            Frames = (int)(f % ifps),
            Seconds = (int)((f / ifps) % 60),
            Minutes = (int)((f / (ifps * 60)) % 60),
            Hours = (int)(f / (ifps * 3600))
        };
    }

    // --- Outputs ---

    private Action<byte[]>? _midiOut;            // sends one MTC message; null = no MTC OUT
    private Thread? _mtcThread;
    private bool _mtcRun;
    private int _sendFullFrame;
    private Audio.MacAudioBus? _ltcBus;
    private LtcGenerator? _ltc;

    /// <summary>Apply Timecode OUT settings. Returns warnings (for the "didn't do what you set up" log).</summary>
    public List<string> Configure(TimecodeOutMode mode, int rateCode, string? midiDevice,
        Action<string, byte[]>? midiSend, string? ltcDeviceUid, int ltcChannel, double ltcLevelDb)
    {
        var warnings = new List<string>();
        // The old MTC thread and LTC bus go first, so two senders never run at once. Clock state
        // is not touched.
        CloseOutputs();
        Mode = mode;
        // Out-of-range rate codes are clamped to 0..3 rather than rejected.
        RateCode = Math.Max(0, Math.Min(3, rateCode));

        if (mode is TimecodeOutMode.Mtc or TimecodeOutMode.Both)
        {
            if (string.IsNullOrWhiteSpace(midiDevice) || !MacMidi.OutputNames().Contains(midiDevice))
                warnings.Add(string.IsNullOrWhiteSpace(midiDevice)
                    ? "Timecode output: choose a MIDI output for MTC."
                    : $"Timecode output: MIDI output \"{midiDevice}\" isn't connected.");
            else
            {
                // The lambda captures this local, so MTC sends always go to the device chosen
                // here.
                var device = midiDevice;
                _midiOut = bytes => midiSend!(device, bytes);
                StartMtcThread();
            }
        }
        if (mode is TimecodeOutMode.Ltc or TimecodeOutMode.Both)
        {
            try
            {
                if ((ltcDeviceUid ?? "") == (Program.AudioBus?.DeviceUid ?? ""))
                    warnings.Add("Timecode output: LTC is on the same device as the show's sound, so it plays in with the show on that channel. Choose another output for LTC in Settings → Timecode.");
                _ltcBus = new Audio.MacAudioBus(ltcDeviceUid ?? "", 2);
                // The 1-based channel is clamped to 1..2 and turned into a 0-based index.
                _ltc = new LtcGenerator(this, _ltcBus.SampleRate, 2, Math.Max(1, Math.Min(2, ltcChannel)) - 1, ltcLevelDb);
                _ltcBus.AddInput(_ltc);
            }
            catch (Exception ex)
            {
                warnings.Add("Timecode output: couldn't start LTC: " + ex.Message);
                _ltcBus = null;
            }
        }
        Log.Info($"Timecode output: {mode}, {RateText}");
        return warnings;
    }

    public string RateText => new TimecodeValue { RateCode = RateCode }.RateText;

    private void CloseOutputs()
    {
        // The loop checks _mtcRun on every pass. The join is bounded at 300 ms so Configure cannot
        // hang on a stuck send.
        _mtcRun = false;
        var t = _mtcThread; _mtcThread = null;
        t?.Join(300);
        // Clearing the sender also ends the loop, which stops when it finds no sender.
        _midiOut = null;
        try { _ltcBus?.Dispose(); } catch { }
        _ltcBus = null;
        _ltc = null;
    }

    private void StartMtcThread()
    {
        _mtcRun = true;
        // Quarter frames are due every 1/(fps × 4) s, about 8.3 ms at 30 fps, so this thread runs
        // at the highest priority.
        _mtcThread = new Thread(MtcLoop) { IsBackground = true, Name = "VellaVia MTC out", Priority = ThreadPriority.Highest };
        _mtcThread.Start();
    }

    private void MtcLoop()
    {
        try
        {
            int piece = 0;
            var txTc = default(TimecodeValue);
            double nextDue = 0;
            var sw = Stopwatch.StartNew();
            while (_mtcRun)
            {
                var send = _midiOut;
                if (send is null) break;
                // While muted, the loop resets to piece 0 and the due time to now. Unmuting then
                // starts a fresh message instead of bursting to catch up.
                if (_muted) { Thread.Sleep(5); piece = 0; nextDue = sw.Elapsed.TotalSeconds; continue; }
                // Exchanging the flag to 0 consumes it, so each request sends exactly one full
                // frame.
                if (Interlocked.Exchange(ref _sendFullFrame, 0) == 1)
                {
                    SendFullFrame(send, CurrentValue);
                    piece = 0;
                    nextDue = sw.Elapsed.TotalSeconds;
                }
                // When stopped, a pending full frame is still sent above, but no quarter frames go
                // out.
                if (!_running) { Thread.Sleep(5); piece = 0; nextDue = sw.Elapsed.TotalSeconds; continue; }

                double now = sw.Elapsed.TotalSeconds;
                if (now >= nextDue)
                {
                    // The value is latched at piece 0 so all eight pieces describe the same
                    // timecode.
                    if (piece == 0) txTc = CurrentValue;
                    SendQuarterFrame(send, txTc, piece);
                    piece = (piece + 1) % 8;
                    // There are four quarter frames per frame, so one 8-piece message spans two
                    // frames. At 25 fps they go out every 10 ms.
                    nextDue += 1.0 / (RealFps * 4.0);
                    // After more than 0.1 s behind, missed pieces are skipped rather than sent
                    // back-to-back.
                    if (now - nextDue > 0.1) nextDue = now;   // fell far behind: resync, don't flood
                }
                else Thread.Sleep(1);
            }
        }
        catch (Exception ex) { Log.Warn("MTC output stopped.", ex); }
    }

    private int RateBits() => RateCode & 3;

    private void SendQuarterFrame(Action<byte[]> output, TimecodeValue tc, int piece)
    {
        // Pieces carry the low and high nibbles of frames, seconds, minutes and hours in that
        // order. Piece 7 packs hours bit 4 with the rate code in bits 1-2.
        int nibble = piece switch
        {
            0 => tc.Frames & 0x0F,
            1 => (tc.Frames >> 4) & 0x01,
            2 => tc.Seconds & 0x0F,
            3 => (tc.Seconds >> 4) & 0x03,
            4 => tc.Minutes & 0x0F,
            5 => (tc.Minutes >> 4) & 0x03,
            6 => tc.Hours & 0x0F,
            _ => ((tc.Hours >> 4) & 0x01) | (RateBits() << 1)
        };
        // The upper nibble holds the piece number and the lower nibble its data.
        int data = (piece << 4) | nibble;
        output(new byte[] { 0xF1, (byte)data });
    }

    private void SendFullFrame(Action<byte[]> output, TimecodeValue tc)
    {
        // F0 7F 7F 01 01 hr mn sc fr F7 — MTC full frame to all devices.
        byte[] msg = { 0xF0, 0x7F, 0x7F, 0x01, 0x01,
                       (byte)((RateBits() << 5) | tc.Hours), (byte)tc.Minutes, (byte)tc.Seconds, (byte)tc.Frames, 0xF7 };
        try { output(msg); } catch (Exception ex) { Log.Warn("MTC full-frame send failed.", ex); }
    }

    public void Dispose() => CloseOutputs();
}

/// <summary>
/// Timecode audio OUT (LTC): 80 biphase-mark bits per frame at the generator's frame rate, the
/// drop-frame flag at bit 10 and the sync word on bits 64-79, on one channel of the output at
/// the set level. Silent while the clock is stopped, LTC isn't selected, or the timecode OUT is
/// muted.
/// </summary>
public sealed class LtcGenerator : NAudio.Wave.ISampleProvider
{
    private readonly TimecodeGenerator _gen;
    private readonly NAudio.Wave.WaveFormat _format;
    private readonly int _channels;
    private readonly int _channel;
    private readonly float _amp;

    private double _phase;       // 0..1 per bit cell
    private bool _midDone;       // the mid-bit transition of a '1' already happened this cell
    private readonly bool[] _bits = new bool[80];
    private int _bitIndex = 80;  // bits consumed this frame
    private float _level = 1;    // current line polarity (toggles every transition)
    private int _silentLeft;
    private bool _silent = true;

    public LtcGenerator(TimecodeGenerator gen, int sampleRate, int channels, int channel, double levelDb)
    {
        _gen = gen; _channels = channels; _channel = channel;
        // Gain is clamped to −40..0 dB. Example: −6 dB gives 0.501 and −20 dB gives 0.1.
        _amp = (float)Math.Pow(10, Math.Max(-40, Math.Min(0, levelDb)) / 20.0);
        _format = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
    }
    public NAudio.Wave.WaveFormat WaveFormat => _format;

    public int Read(float[] buffer, int offset, int count)
    {
        int frames = count / _channels;
        // Example: at 25 fps and 48000 Hz, 2000 cells/s ÷ 48000 ≈ 0.0417 cells per sample, or 24
        // samples per bit.
        double bitStep = 80.0 * _gen.RealFps / _format.SampleRate;     // cells per sample
        for (int i = 0; i < frames; i++)
        {
            // _bitIndex starts at 80, so the first sample always runs StartFrame.
            if (_bitIndex >= 80) StartFrame();
            float sample = 0;
            if (_silent)
            {
                // Silent for one frame's length, then check again.
                _silentLeft--;
                // After one frame's worth of silent samples, the next sample re-runs StartFrame to
                // see whether to transmit.
                if (_silentLeft <= 0) _bitIndex = 80;     // force a fresh StartFrame() check
            }
            else
            {
                sample = _level * _amp;
                _phase += bitStep;
                if (!_midDone && _bits[_bitIndex] && _phase >= 0.5)
                {
                    // Biphase-mark: a '1' transitions mid-cell as well as at the cell edge.
                    _level = -_level;
                    _midDone = true;
                }
                if (_phase >= 1)
                {
                    _phase -= 1;
                    _bitIndex++;
                    _midDone = false;
                    _level = -_level;   // every cell edge toggles the line
                }
            }
            // Mute zeroes the output after the bit state has advanced, so the stream keeps its
            // timing through a mute.
            if (_gen.Muted) sample = 0;                // TC mute: silence the channel
            int o = offset + i * _channels;
            // Only the chosen channel carries LTC; every other channel is written as zero.
            for (int c = 0; c < _channels; c++) buffer[o + c] = c == _channel ? sample : 0f;
        }
        return frames * _channels;
    }

    private void StartFrame()
    {
        _bitIndex = 0;
        _phase = 0;
        _midDone = false;
        // Run, stop and mode changes take effect only at a frame boundary, never mid-frame.
        _silent = !_gen.Running || (_gen.Mode is not (TimecodeOutMode.Ltc or TimecodeOutMode.Both));
        if (_silent)
        {
            // Example: 48000 ÷ 25 = 1920 silent samples before checking again.
            _silentLeft = Math.Max(1, (int)Math.Round(_format.SampleRate / _gen.RealFps));
            return;
        }
        var tc = _gen.LtcValue;   // offset-adjusted; MTC stays exact
        Array.Clear(_bits, 0, 80);
        // Bits 0-3: frame units; 8-9: frame tens. Bit 10: drop-frame flag. 16-19 secs units, 24-26 tens,
        // 32-35 mins units, 40-42 mins tens, 48-51 hours units, 56-57 hours tens. 64-79 sync word.
        SetBcd(0, 4, tc.Frames % 10);
        SetBcd(8, 2, tc.Frames / 10);
        _bits[10] = _gen.RateCode == 2;   // bit 10: drop-frame flag
        SetBcd(16, 4, tc.Seconds % 10);
        SetBcd(24, 3, tc.Seconds / 10);
        SetBcd(32, 4, tc.Minutes % 10);
        SetBcd(40, 3, tc.Minutes / 10);
        SetBcd(48, 4, tc.Hours % 10);
        SetBcd(56, 2, tc.Hours / 10);
        // Sync word 0011 1111 1111 1101 transmitted on bits 64-79.
        bool[] sync = { false, false, true, true, true, true, true, true, true, true, true, true, true, true, false, true };
        for (int i = 0; i < 16; i++) _bits[64 + i] = sync[i];
        // Polarity correction: an even bit count across the whole frame, set at bit 27, or bit 59 at 25fps.
        int ones = _bits.Count(b => b);
        int parityBit = _gen.RateCode == 1 ? 59 : 27;
        if (ones % 2 == 1) _bits[parityBit] = true;
    }

    private void SetBcd(int start, int count, int value)
    {
        for (int i = 0; i < count; i++) _bits[start + i] = ((value >> i) & 1) == 1;
    }
}
