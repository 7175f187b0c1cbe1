using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace VellaVia;

/// <summary>
/// Reads any audio file Windows can decode as 32-bit float samples, with a volume: WAV (compressed
/// WAV through the ACM codecs), AIFF and MP3 by NAudio's readers, everything else (m4a, aac, wma,
/// flac…) by Media Foundation. Positions and lengths count the float bytes.
/// </summary>
public sealed class AudioFileReader : WaveStream, ISampleProvider
{
    private readonly WaveStream _reader;
    private readonly SampleChannel _channel;
    private readonly int _sourceBlock, _destBlock;
    private readonly object _lock = new();

    public AudioFileReader(string fileName)
    {
        FileName = fileName;
        _reader = Open(fileName);
        _sourceBlock = _reader.WaveFormat.BlockAlign;
        _channel = new SampleChannel(_reader, false);
        _destBlock = _channel.WaveFormat.BlockAlign;
        Length = _reader.Length / _sourceBlock * _destBlock;
    }

    private static WaveStream Open(string fileName)
    {
        string ext = Path.GetExtension(fileName).ToLowerInvariant();
        if (ext is ".wav" or ".wave")
        {
            var wav = new WaveFileReader(fileName);
            // A compressed WAV (ADPCM, µ-law…) is decoded to PCM first.
            if (wav.WaveFormat.Encoding is WaveFormatEncoding.Pcm or WaveFormatEncoding.IeeeFloat or WaveFormatEncoding.Extensible)
                return wav;
            return new BlockAlignReductionStream(WaveFormatConversionStream.CreatePcmStream(wav));
        }
        if (ext is ".aif" or ".aiff" or ".aifc") return new AiffFileReader(fileName);
        if (ext == ".mp3") return new Mp3FileReaderBase(fileName, f => new AcmMp3FrameDecompressor(f));
        return new MediaFoundationReader(fileName);
    }

    public string FileName { get; }

    /// <summary>Gain applied to the samples (1 = unchanged).</summary>
    public float Volume
    {
        get => _channel.Volume;
        set => _channel.Volume = value;
    }

    public override WaveFormat WaveFormat => _channel.WaveFormat;

    public override long Length { get; }

    public override long Position
    {
        get => _reader.Position / _sourceBlock * _destBlock;
        set { lock (_lock) _reader.Position = value / _destBlock * _sourceBlock; }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var wave = new WaveBuffer(buffer);
        return Read(wave.FloatBuffer, offset / 4, count / 4) * 4;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        lock (_lock) return _channel.Read(buffer, offset, count);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _reader.Dispose();
        base.Dispose(disposing);
    }
}
