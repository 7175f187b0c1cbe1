using NAudio.Wave;

namespace VellaVia;

/// <summary>
/// Reads an audio file as 32-bit float, frame-exact: <see cref="WaveStream.Length"/> and
/// <see cref="Position"/> count float bytes, so Length / BlockAlign is the file's frame count and
/// a position set there is the frame read next. WAV, AIFF and MP3 are read by NAudio (MP3 frames
/// decoded by the managed NLayer decoder), anything else by the host's <see cref="AudioPlatform.OpenOtherFormat"/>.
/// </summary>
public class ExactAudioReader : WaveStream, ISampleProvider
{
    private readonly WaveStream _stream;       // converted to float below
    private readonly WaveFormat _format;
    private readonly int _bytes;               // bytes per sample in _stream
    private readonly bool _float;              // _stream holds float samples
    private bool _atEnd;                       // set to the end, which NAudio's MP3 reader can't seek to
    private byte[] _raw = Array.Empty<byte>();
    private float[] _floats = Array.Empty<float>();

    public ExactAudioReader(string file)
    {
        string ext = Path.GetExtension(file).ToLowerInvariant();
        WaveStream? own = ext is ".wav" or ".wave" or ".bwf" ? new WaveFileReader(file)
                : ext is ".aif" or ".aiff" or ".aifc" ? new AiffFileReader(file)
                : ext == ".mp3" ? new Mp3FileReaderBase(file, mp3 => new Mp3Decoder(mp3))
                : null;
        // A WAV holding compressed audio goes to the host's reader as well.
        if (own != null && Kind(own.WaveFormat) == null) { own.Dispose(); own = null; }
        _stream = own ?? AudioPlatform.OpenOtherFormat?.Invoke(file)
                    ?? throw new NotSupportedException("This kind of audio file can't be read here: " + Path.GetFileName(file));
        var f = _stream.WaveFormat;
        if (Kind(f) is not { } isFloat)
        {
            _stream.Dispose();
            throw new NotSupportedException("This audio file's encoding can't be read: " + f.Encoding);
        }
        _float = isFloat;
        _bytes = f.BitsPerSample / 8;
        _format = WaveFormat.CreateIeeeFloatWaveFormat(f.SampleRate, f.Channels);
    }

    /// <summary>True for float samples, false for integer PCM, null for anything else.</summary>
    private static bool? Kind(WaveFormat f)
    {
        var enc = f.Encoding;
        if (enc == WaveFormatEncoding.Extensible)
        {
            // A WAV file's extensible format arrives as extra bytes, the sub-format GUID at 6.
            Guid sub = f is WaveFormatExtensible x ? x.SubFormat
                : f is WaveFormatExtraData d && d.ExtraData.Length >= 22 ? new Guid(d.ExtraData.Skip(6).Take(16).ToArray()) : Guid.Empty;
            enc = sub == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT ? WaveFormatEncoding.IeeeFloat
                : sub == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_PCM ? WaveFormatEncoding.Pcm : enc;
        }
        if (enc == WaveFormatEncoding.IeeeFloat && f.BitsPerSample is 32 or 64) return true;
        if (enc == WaveFormatEncoding.Pcm && f.BitsPerSample is 8 or 16 or 24 or 32) return false;
        return null;
    }

    public override WaveFormat WaveFormat => _format;

    public override long Length => _stream.Length / _stream.WaveFormat.BlockAlign * _format.BlockAlign;

    public override long Position
    {
        get => _atEnd ? Length : _stream.Position / _stream.WaveFormat.BlockAlign * _format.BlockAlign;
        set
        {
            // Always on a frame boundary.
            long frame = Math.Max(0, value / _format.BlockAlign);
            if (!(_atEnd = frame * _format.BlockAlign >= Length)) _stream.Position = frame * _stream.WaveFormat.BlockAlign;
        }
    }

    /// <summary>Reads float samples; fewer than asked only at the end of the file.</summary>
    public int Read(float[] buffer, int offset, int count)
    {
        count -= count % _format.Channels;
        if (_atEnd) return 0;
        int done = 0;
        while (done < count)
        {
            int got = ReadStream(buffer, offset + done, count - done);
            if (got <= 0) break;
            done += got;
        }
        return done;
    }

    private int ReadStream(float[] buffer, int offset, int count)
    {
        int need = count * _bytes;
        if (_raw.Length < need) _raw = new byte[need];
        int got = _stream.Read(_raw, 0, need);
        // Whole samples only.
        int n = got / _bytes;
        for (int i = 0, b = 0; i < n; i++, b += _bytes)
            buffer[offset + i] = _float
                ? (_bytes == 4 ? BitConverter.ToSingle(_raw, b) : (float)BitConverter.ToDouble(_raw, b))
                : _bytes switch
                {
                    1 => (_raw[b] - 128) / 128f,
                    2 => BitConverter.ToInt16(_raw, b) / 32768f,
                    3 => ((_raw[b] << 8) | (_raw[b + 1] << 16) | (_raw[b + 2] << 24)) / 2147483648f,
                    _ => BitConverter.ToInt32(_raw, b) / 2147483648f,
                };
        return n;
    }

    /// <summary>The same float samples as bytes, for WaveStream readers.</summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
        int samples = count / 4;
        if (_floats.Length < samples) _floats = new float[samples];
        int got = Read(_floats, 0, samples);
        Buffer.BlockCopy(_floats, 0, buffer, offset, got * 4);
        return got * 4;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _stream.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>Decodes NAudio's MP3 frames with NLayer, to float.</summary>
    private sealed class Mp3Decoder : IMp3FrameDecompressor
    {
        private readonly NLayer.MpegFrameDecoder _decoder = new();
        private readonly Frame _frame = new();

        public Mp3Decoder(WaveFormat mp3) => OutputFormat = WaveFormat.CreateIeeeFloatWaveFormat(mp3.SampleRate, mp3.Channels);

        public WaveFormat OutputFormat { get; }
        public int DecompressFrame(Mp3Frame frame, byte[] dest, int destOffset) => _decoder.DecodeFrame(_frame.Of(frame), dest, destOffset);
        public void Reset() => _decoder.Reset();
        public void Dispose() { }
    }

    /// <summary>An NAudio MP3 frame as NLayer reads it: its header fields, then its bits after the header.</summary>
    private sealed class Frame : NLayer.IMpegFrame
    {
        private Mp3Frame _f = null!;
        private int _bit;

        public Frame Of(Mp3Frame f) { _f = f; Reset(); return this; }

        public int SampleRate => _f.SampleRate;
        public int SampleRateIndex => _f.SampleRate switch { 44100 or 22050 or 11025 => 0, 48000 or 24000 or 12000 => 1, _ => 2 };
        public int FrameLength => _f.FrameLength;
        public int BitRate => _f.BitRate;
        public NLayer.MpegVersion Version => _f.MpegVersion switch
        {
            MpegVersion.Version1 => NLayer.MpegVersion.Version1,
            MpegVersion.Version2 => NLayer.MpegVersion.Version2,
            _ => NLayer.MpegVersion.Version25,
        };
        // NAudio numbers the layers backwards (Layer3 = 1).
        public NLayer.MpegLayer Layer => (NLayer.MpegLayer)(4 - (int)_f.MpegLayer);
        public NLayer.MpegChannelMode ChannelMode => (NLayer.MpegChannelMode)(int)_f.ChannelMode;
        public int ChannelModeExtension => _f.ChannelExtension;
        public int SampleCount => _f.SampleCount;
        public int BitRateIndex => _f.BitRateIndex;
        public bool IsCopyrighted => _f.Copyright;
        public bool HasCrc => _f.CrcPresent;
        public bool IsCorrupted => false;

        // The data starts after the 4-byte header and its 2-byte CRC, if any.
        public void Reset() => _bit = _f.CrcPresent ? 48 : 32;

        public int ReadBits(int count)
        {
            int v = 0;
            var data = _f.RawData;
            for (int i = 0; i < count; i++, _bit++)
            {
                int at = _bit >> 3;
                v = (v << 1) | (at < data.Length ? (data[at] >> (7 - (_bit & 7))) & 1 : 0);
            }
            return v;
        }
    }
}
