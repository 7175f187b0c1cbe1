namespace VellaVia;

/// <summary>
/// Turns MIDI Time Code into timecode. Full Frame messages give an exact
/// time anywhere in the stream; quarter frames (8 per frame) follow the
/// time while it runs.
/// </summary>
public class MtcDecoder
{
    private readonly int[] _pieces = new int[8];
    private int _lastPiece = -1;
    private int _run;

    /// <summary>Feed one quarter-frame message byte. Returns true once a frame
    /// has been completed (every 2 frames) with that time.</summary>
    public bool QuarterFrame(int data, out TimecodeValue result)
    {
        result = default;
        // Bits 4–6 name the piece, 0 to 7; the low four bits carry its value.
        int idx = (data >> 4) & 0x7;
        int nib = data & 0xF;
        // The run counts pieces in order from piece 0; any gap sets it to 0.
        if (idx == 0) _run = 1;
        else if (idx == _lastPiece + 1) _run++;
        else _run = 0;
        _pieces[idx] = nib;
        _lastPiece = idx;

        // A time is built only from all eight pieces of one sequence, so two frames' pieces are
        // never mixed.
        if (idx != 7 || _run < 8) return false;

        var tc = new TimecodeValue
        {
            Frames = _pieces[0] | ((_pieces[1] & 0x1) << 4),
            Seconds = _pieces[2] | ((_pieces[3] & 0x3) << 4),
            Minutes = _pieces[4] | ((_pieces[5] & 0x3) << 4),
            Hours = _pieces[6] | ((_pieces[7] & 0x1) << 4),
            RateCode = (_pieces[7] >> 1) & 0x3,
        };
        // The piece carries the time of frame n-2; the message arrives after.
        result = tc.AddFrames(2);
        return true;
    }

    /// <summary>Decode a Full Frame sysex: F0 7F &lt;dev&gt; 01 01 hr mn sc fr F7.</summary>
    public static bool FullFrame(byte[] bytes, out TimecodeValue result)
    {
        result = default;
        if (bytes == null) return false;
        for (int i = 0; i + 8 <= bytes.Length; i++)
        {
            // The leading F0 may be there or not, and the device byte can be anything.
            if (bytes[i] != 0x7F || bytes[i + 2] != 0x01 || bytes[i + 3] != 0x01) continue;
            // Bits 5–6 hold the rate and the low five the hour; no field is range-checked.
            int hrb = bytes[i + 4];
            result = new TimecodeValue
            {
                RateCode = (hrb >> 5) & 0x3,
                Hours = hrb & 0x1F,
                Minutes = bytes[i + 5] & 0x3F,
                Seconds = bytes[i + 6] & 0x3F,
                Frames = bytes[i + 7] & 0x1F,
            };
            return true;
        }
        return false;
    }
}
