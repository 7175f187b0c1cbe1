using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace VellaVia;

/// <summary>
/// A cue source that reads an audio file.
/// </summary>
public class FileSource : ICueSource, IDisposable
{
    private readonly ExactAudioReader _reader;

    public FileSource(string fileName)
    {
        _reader = new ExactAudioReader(fileName);
    }

    public WaveFormat WaveFormat => _reader.WaveFormat;
    /// <summary>
    /// Byte length divided by BlockAlign gives whole frames.
    /// </summary>
    public long TotalFrames => _reader.Length / _reader.WaveFormat.BlockAlign;
    /// <summary>
    /// Seeking by frames keeps the reader's position on a block boundary.
    /// </summary>
    public void SeekToFrame(long frame) => _reader.Position = frame * _reader.WaveFormat.BlockAlign;
    public int Read(float[] buffer, int offset, int count) => _reader.Read(buffer, offset, count);
    public void Dispose() => _reader.Dispose();
}

/// <summary>
/// A cue source of silence, of a given length, in 44.1 kHz stereo float.
/// </summary>
public class SilenceSource : ICueSource, IDisposable
{
    private const int Rate = 44100;

    private readonly WaveFormat _format =
        WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);

    private readonly long _totalFrames;
    private long _position;

    public SilenceSource(double seconds)
    {
        // 2.5 s gives 110250 frames. A negative length clamps to zero, which reads as already
        // ended.
        _totalFrames = (long)Math.Round(Math.Max(0, seconds) * Rate);
    }

    public WaveFormat WaveFormat => _format;
    public long TotalFrames => _totalFrames;

    public void SeekToFrame(long frame) => _position = Math.Max(0, Math.Min(_totalFrames, frame));

    public int Read(float[] buffer, int offset, int count)
    {
        // count is in samples, and two make a stereo frame. An odd count leaves its last sample
        // unwritten.
        int want = (int)Math.Min(count / 2, _totalFrames - _position);
        if (want <= 0) return 0;
        Array.Clear(buffer, offset, want * 2);
        _position += want;
        // Returns samples, not frames.
        return want * 2;
    }

    public void Dispose() { }
}

/// <summary>
/// Plays a cue's region from its start to its end, for the requested number of passes
/// (0 loops forever), with an optional fade-in on the first pass and fade-out on the last.
/// The fades are offset-invariant: every frame's gain is a pure function of its position
/// within the pass, so starting partway in lands at exactly the same gain as the running
/// cue would.
/// </summary>
public class CuePlaybackProvider : ISampleProvider
{
    private readonly ICueSource _source;
    private readonly int _channels;
    private readonly int _sampleRate;

    private readonly long _startFrame;   // first frame of the region, in source frames
    private readonly long _passFrames;   // frames per pass
    private readonly long _fadeInFrames;
    private readonly long _fadeOutFrames;
    private int _totalPasses;            // 0 loops forever · ReleaseLoop can end a loop on its current pass

    private long _framePos;   // position within the current pass, 0 .. _passFrames
    private int _pass = 1;    // 1-based while playing; stays _totalPasses after the end

    private int _restartRequested;   // set by Restart() · read+cleared by Read() on the audio thread

    // 128 frames (3 ms at 44.1 kHz) of ramp either side of a restart, so the jump back
    // to the start doesn't click. Both ramps run inside Read().
    private const int DeclickFrames = 128;
    private int _declickOutLeft;   // > 0 while fading to silence after a restart request
    private int _declickInLeft;    // > 0 while ramping back up at the start of a restart
    private bool _restartPending;  // fade-out finished mid-buffer · rewind as soon as the ramp-in is armed

    private double[] _times = Array.Empty<double>();

    /// <param name="startSec">Region start within the source file, seconds.</param>
    /// <param name="endSec">Region end within the source file, seconds.</param>
    /// <param name="fadeInSec">Fade-in length within the first pass, seconds.</param>
    /// <param name="fadeOutSec">Fade-out length within the last pass, seconds.</param>
    /// <param name="totalPasses">A 0 loops forever · >= 1: the cue plays exactly that many passes, 1 meaning once.</param>
    /// <param name="offsetSec">Pass-relative start position — the cue resumes here instead of at the start.</param>
    public CuePlaybackProvider(ICueSource source, double startSec, double endSec,
        double fadeInSec, double fadeOutSec, int totalPasses, double offsetSec)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
        _sampleRate = source.WaveFormat.SampleRate;
        _totalPasses = Math.Max(0, totalPasses);

        long totalFrames = source.TotalFrames;
        // Start and end are clamped to the source. An end before the start gives a zero-length
        // pass.
        _startFrame = Math.Max(0, Math.Min(totalFrames, (long)Math.Round(startSec * _sampleRate)));
        long endFrame = Math.Max(_startFrame,
            Math.Min(totalFrames, (long)Math.Round(endSec * _sampleRate)));
        _passFrames = endFrame - _startFrame;

        long fadeIn = (long)Math.Round(Math.Max(0, fadeInSec) * _sampleRate);
        long fadeOut = (long)Math.Round(Math.Max(0, fadeOutSec) * _sampleRate);
        // If the two fades would overlap, scale them down together so each keeps its proportion.
        if (fadeIn + fadeOut > _passFrames && fadeIn + fadeOut > 0)
        {
            double scale = (double)_passFrames / (fadeIn + fadeOut);
            fadeIn = (long)Math.Round(fadeIn * scale);
            fadeOut = (long)Math.Round(fadeOut * scale);
        }
        _fadeInFrames = fadeIn;
        _fadeOutFrames = fadeOut;

        // The offset is clamped into the pass, and the source is seeked to match, so the first
        // read starts there.
        _framePos = Math.Max(0, Math.Min(_passFrames, (long)Math.Round(offsetSec * _sampleRate)));
        _source.SeekToFrame(_startFrame + _framePos);
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>Elapsed position within the current pass, in seconds.</summary>
    public double ElapsedSeconds => (double)_framePos / _sampleRate;

    /// <summary>Length of one pass, in seconds.</summary>
    public double PassSeconds => (double)_passFrames / _sampleRate;

    /// <summary>Which pass is playing now, 1-based.</summary>
    public int CurrentPass => _pass;

    /// <summary>
    /// Source-file time, in seconds, of each frame just returned by <see cref="Read"/>.
    /// Entries past the frames of the last read still hold earlier times.
    /// </summary>
    public double[] FrameTimes => _times;

    /// <summary>Where the cue's region starts in its source · in seconds, fixed for the cue's lifetime.</summary>
    public double RegionStartSeconds => (double)_startFrame / _sampleRate;

    /// <summary>Absolute position in the source file · the playhead sits here · advances continuously across passes.</summary>
    public double FileStartSeconds => (double)(_startFrame + _framePos) / _sampleRate;

    /// <summary>On the final pass of a counted cue · never while looping forever.</summary>
    private bool IsLastPass => _totalPasses != 0 && _pass >= _totalPasses;

    /// <summary>Fades to silence, rewinds to the start, and fades back in · gapless.</summary>
    public void Restart()
    {
        // Only a flag is set. Read does the rewind on the audio thread, so positions are never
        // touched from the calling thread.
        Interlocked.Exchange(ref _restartRequested, 1);
    }

    private void DoRestart()
    {
        _pass = 1;
        _framePos = 0;
        _source.SeekToFrame(_startFrame);
        _declickInLeft = DeclickFrames;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        // Trimmed to whole frames, so every write is complete frames.
        count -= count % _channels;
        int written = 0;
        int totalFrames = count / _channels;
        // The buffer only grows. It is reallocated only when a larger request arrives.
        if (_times.Length < totalFrames) _times = new double[totalFrames];

        // A request while a fade-out is already running is absorbed by it, not restarted.
        if (Interlocked.Exchange(ref _restartRequested, 0) == 1 && _declickOutLeft == 0)
            _declickOutLeft = DeclickFrames;

        while (written < count)
        {
            long passLeft = _passFrames - _framePos;
            // If the pass ends during the fade-out, rewind at once instead of advancing or
            // finishing. A restart on the last pass still restarts.
            if (_declickOutLeft > 0 && passLeft <= 0) { _declickOutLeft = 0; DoRestart(); continue; }
            if (passLeft <= 0)
            {
                // A zero-length pass must stop here. Otherwise a looping cue would spin through
                // empty passes forever.
                if ((_totalPasses != 0 && _pass >= _totalPasses) || _passFrames == 0) break; // done
                _pass++;
                _framePos = 0;
                _source.SeekToFrame(_startFrame);
                continue;
            }

            // Capped at the pass end, so one read never crosses into the next pass. The rewind
            // happens at the top of the loop.
            int want = (int)Math.Min(count - written, passLeft * _channels);
            // While fading out before a restart, cap each read at what's left of the
            // fade so the rewind always lands on a ramp boundary, never mid-buffer.
            if (_declickOutLeft > 0) want = Math.Min(want, _declickOutLeft * _channels);
            int read = _source.Read(buffer, offset + written, want);
            read -= read % _channels;
            if (read <= 0)
            {
                // upstream end-of-stream ahead of the computed pass end (metadata/truncation drift)
                if (_framePos == 0) break;   // no progress possible
                _framePos = _passFrames;     // treat this pass as complete; next iteration advances or finishes
                continue;
            }

            // Both run before _framePos advances, since ApplyFades takes each frame's gain from
            // _framePos + i.
            ApplyFades(buffer, offset + written, read / _channels);
            ApplyDeclick(buffer, offset + written, read / _channels);

            int firstFrame = written / _channels;
            for (int i = 0; i < read / _channels; i++)
                _times[firstFrame + i] = (double)(_startFrame + _framePos + i) / _sampleRate;

            _framePos += read / _channels;
            written += read;

            // The fade-out cap means the ramp ended exactly at this chunk's end. Rewinding now
            // makes the next read start at the region start under the ramp-in.
            if (_declickOutLeft == 0 && _restartPending)
            {
                _restartPending = false;
                DoRestart();
            }
        }
        return written;
    }

    // Linear ramps: down to silence before a restart's rewind, back up to full level after it.
    private void ApplyDeclick(float[] buffer, int offset, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            double x;
            if (_declickOutLeft > 0)
            {
                _declickOutLeft--;
                // Runs 127/128 down to 0, so the last frame before the rewind is silent.
                x = _declickOutLeft / (double)DeclickFrames;
                if (_declickOutLeft == 0) _restartPending = true;
            }
            else if (_declickInLeft > 0)
            {
                // Runs 0 up to 127/128, so the first frame after the rewind is silent.
                x = (DeclickFrames - _declickInLeft) / (double)DeclickFrames;
                _declickInLeft--;
            }
            else
            {
                // With neither ramp running, the rest of the chunk is left as it is.
                break;
            }
            float gain = (float)x;
            int at = offset + i * _channels;
            for (int ch = 0; ch < _channels; ch++)
                buffer[at + ch] *= gain;
        }
    }

    private void ApplyFades(float[] buffer, int offset, int frames)
    {
        // Fade-in applies only on pass 1, fade-out only on the last pass. Middle passes of a loop
        // play at full level.
        bool needsFadeIn = _fadeInFrames > 0 && _pass == 1 && _framePos < _fadeInFrames;
        bool needsFadeOut = _fadeOutFrames > 0 && IsLastPass
                            && _framePos + frames > _passFrames - _fadeOutFrames;
        if (!needsFadeIn && !needsFadeOut) return;

        for (int i = 0; i < frames; i++)
        {
            long framePosNow = _framePos + i;
            double gain = 1.0;
            if (needsFadeIn && framePosNow < _fadeInFrames)
            {
                double x = (double)framePosNow / _fadeInFrames;   // 0 → 1 across the fade-in
                // Squared curve: halfway through the fade the gain is 0.25 (about −12 dB).
                gain *= x * x;
            }
            if (needsFadeOut)
            {
                long framesLeft = _passFrames - framePosNow;
                if (framesLeft < _fadeOutFrames)
                {
                    double x = (double)framesLeft / _fadeOutFrames;   // 1 → 0 across the fade-out
                    gain *= x * x;
                }
            }
            // Frames at full level are not touched.
            if (gain < 1.0)
            {
                float g = (float)gain;
                int at = offset + i * _channels;
                for (int ch = 0; ch < _channels; ch++)
                    buffer[at + ch] *= g;
            }
        }
    }

    /// <summary>
    /// Ends a forever loop · the cue stops at the end of the pass it's on instead of
    /// rewinding. Returns that last pass, or 0 when the cue was already counted and
    /// nothing needs to change.
    /// </summary>
    public int ReleaseLoop()
    {
        // Volatile because Read runs on the audio thread. Once set, IsLastPass holds for the
        // current pass, so its fade-out also applies to the frames still ahead of it.
        if (Volatile.Read(ref _totalPasses) != 0) return 0;
        int backstop = Math.Max(1, _pass);
        Volatile.Write(ref _totalPasses, backstop);
        return backstop;
    }

    /// <summary>
    /// Starts on a later pass · capped at the last pass of a counted cue.
    /// </summary>
    public void StartAtPass(int pass)
    {
        if (pass <= 1) return;
        // A forever loop takes any pass number. A counted cue is capped: pass 5 of 3 starts on
        // pass 3, with its fade-out and no fade-in.
        _pass = _totalPasses == 0 ? pass : Math.Min(pass, _totalPasses);
    }
}
