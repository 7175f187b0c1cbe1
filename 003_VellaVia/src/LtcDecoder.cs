namespace VellaVia;

/// <summary>
/// A biphase-mark timecode reader — it watches a stream of audio samples and turns the
/// bits in it back into timecode. A zero-crossing is a bit boundary; a crossing halfway
/// through a bit makes it a one. Frames arrive with a clock of their own, their bytes run
/// least significant first and end on a sync word.
/// </summary>
public class LtcDecoder
{
    private readonly int _sampleRate;
    private readonly double _minPeriod, _maxPeriod;

    private int _validBits;
    private double _period;        // samples per bit, as currently measured
    private int _lastSign;
    private int _samplesSinceEdge;
    private bool _halfBit;

    private readonly byte[] _bits = new byte[80];

    public LtcDecoder(int sampleRate)
    {
        _sampleRate = sampleRate;
        // 80 bits a frame: 1920 bits per second at 24 fps, 2400 at 30; the limits leave room either side.
        _minPeriod = sampleRate / 2800.0;
        _maxPeriod = sampleRate / 1600.0;
        _period = sampleRate / 2160.0;
    }

    /// <summary>
    /// How far past zero the wave has to go before it counts as having changed sign — a dead
    /// input must not show as timecode.
    /// </summary>
    private const float Hysteresis = 0.02f;

    /// <summary>Feed one sample. Returns true with the timecode when a frame is complete.</summary>
    public bool Process(float sample, out TimecodeValue result)
    {
        result = default;
        _samplesSinceEdge++;
        int sign = _lastSign;
        // Between ±0.02 the last sign holds, so noise around zero makes no edges.
        if (sample > Hysteresis) sign = 1;
        else if (sample < -Hysteresis) sign = -1;
        if (sign == _lastSign) return false;
        // The first crossing only sets the sign; the time before it is not a bit.
        if (_lastSign == 0) { _lastSign = sign; _samplesSinceEdge = 0; return false; }

        _lastSign = sign;
        int interval = _samplesSinceEdge;
        _samplesSinceEdge = 0;
        return OnEdge(interval, out result);
    }

    private bool OnEdge(int interval, out TimecodeValue result)
    {
        result = default;
        // An interval outside 0.3 to 1.6 periods drops the partial frame; one inside the limits
        // retunes the period, so a new speed can be picked up.
        if (interval > _period * 1.6 || interval < _period * 0.3)   // noise or dropout
        {
            _halfBit = false;
            _validBits = 0;
            if (interval >= _minPeriod && interval <= _maxPeriod) _period = interval;
            return false;
        }
        // 0.75 lies between a half-bit (0.5) and a whole bit (1.0).
        if (interval > _period * 0.75)   // a whole bit
        {
            // A whole bit after a lone half means the halves were paired wrongly, so the count
            // starts again.
            if (_halfBit) { _halfBit = false; _validBits = 0; }
            // One-tenth weight: a period of 20 and an interval of 22 give 20.2.
            _period = _period * 0.9 + interval * 0.1;
            return PushBit(0, out result);
        }
        // A half-bit.
        _period = _period * 0.9 + interval * 2 * 0.1;
        // A one needs two half-bits in a row.
        if (_halfBit)
        {
            _halfBit = false;
            return PushBit(1, out result);
        }
        _halfBit = true;
        return false;
    }

    /// <summary>The 16-bit sync word that ends every frame — the pattern no other position in the
    /// frame produces, used to find the frame boundary.</summary>
    private static readonly byte[] SyncWord =
        { 0,0,1,1,1,1,1,1, 1,1,1,1,1,1,0,1 };

    private bool PushBit(byte bit, out TimecodeValue result)
    {
        result = default;
        Array.Copy(_bits, 1, _bits, 0, 79);
        _bits[79] = bit;
        _validBits++;
        if (_validBits < 80) return false;

        for (int i = 0; i < 16; i++)
            if (_bits[64 + i] != SyncWord[i]) return false;

        int frames = Bcd(0, 4) + 10 * Bcd(8, 2);
        bool dropFrame = _bits[10] == 1;
        int seconds = Bcd(16, 4) + 10 * Bcd(24, 3);
        int minutes = Bcd(32, 4) + 10 * Bcd(40, 3);
        int hours = Bcd(48, 4) + 10 * Bcd(56, 2);
        // Reset before the range check, so a frame that fails it is dropped as well.
        _validBits = 0;   // hunt for the next frame boundary

        if (frames > 29 || seconds > 59 || minutes > 59 || hours > 23) return false;

        // The rate is read from the bit period: at 48 kHz, 20 samples a bit is 30 fps and 25 is 24
        // fps.
        double framesPerSec = _sampleRate / (_period * 80);
        int rate = dropFrame ? 2
            : framesPerSec < 24.5 ? 0
            : framesPerSec < 27.5 ? 1 : 3;

        var tc = new TimecodeValue
        {
            Hours = hours,
            Minutes = minutes,
            Seconds = seconds,
            Frames = frames,
            RateCode = rate,
        };
        // The frame is known only once its last bit is in, so one frame is added.
        result = tc.AddFrames(1);
        return true;
    }

    private int Bcd(int start, int count)
    {
        int v = 0;
        // Bits come least significant first, so bit i weighs 2^i.
        for (int i = 0; i < count; i++) v |= _bits[start + i] << i;
        return v;
    }
}
