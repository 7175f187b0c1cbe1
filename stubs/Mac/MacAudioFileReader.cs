// Stand-in for the macOS AudioToolbox file decoder (AAC/.m4a, ALAC, CAF… through ExtAudioFile),
// which can't run here: it hands on to NAudio's own readers, which read WAV and AIFF.
using NAudio.Wave;

namespace VellaVia.Mac.Audio;

/// <summary>Opens an audio file the shared readers don't take themselves.</summary>
public sealed class MacAudioFileReader : WaveStream
{
    private readonly WaveStream _reader;

    public MacAudioFileReader(string fileName)
    {
        string ext = Path.GetExtension(fileName).ToLowerInvariant();
        _reader = ext is ".aif" or ".aiff" or ".aifc" ? new AiffFileReader(fileName)
            : ext is ".wav" or ".wave" or ".bwf" ? new WaveFileReader(fileName)
            : throw new NotSupportedException("This kind of audio file can't be decoded here (no macOS audio decoder): " + Path.GetFileName(fileName));
    }

    public override WaveFormat WaveFormat => _reader.WaveFormat;
    public override long Length => _reader.Length;
    public override long Position { get => _reader.Position; set => _reader.Position = value; }
    public override int Read(byte[] buffer, int offset, int count) => _reader.Read(buffer, offset, count);

    protected override void Dispose(bool disposing)
    {
        if (disposing) _reader.Dispose();
        base.Dispose(disposing);
    }
}
