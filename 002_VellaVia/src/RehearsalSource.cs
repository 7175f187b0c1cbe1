using System;
using NAudio.Wave;

namespace VellaVia
{
    /// <summary>Feeds a cue's audio into Playback Studio: the chosen region only, optionally
    /// looped, downmixed to stereo.
    /// <para/>Seek runs on the UI thread while Read runs on the audio thread, so every method
    /// here is lock-serialised — coarse, cheap, and out of the cue playback path entirely.</summary>
    public class RehearsalSource : ISampleProvider, IDisposable
    {
        private readonly ExactAudioReader _reader;
        private readonly int _channels;
        private readonly WaveFormat _format;
        private double _inSec;
        private double _outSec;
        private bool _ended;
        private int _wraps;
        private double _wrapFromSec, _wrapToSec;
        private readonly object _lock = new object();
        private float[] _scratch = Array.Empty<float>();

        public RehearsalSource(string fileName)
        {
            _reader = new ExactAudioReader(fileName);
            _channels = _reader.WaveFormat.Channels;
            // Output is always stereo float at the file's own sample rate, whatever the source's
            // channel count.
            _format = WaveFormat.CreateIeeeFloatWaveFormat(_reader.WaveFormat.SampleRate, 2);
            _outSec = DurationSec;
        }

        public WaveFormat WaveFormat => _format;
        public double DurationSec => _reader.TotalTime.TotalSeconds;
        public bool LoopOn { get; set; }

        /// <summary>True once playback reaches the end of the region with looping off (or the file
        /// runs out) — the host's signal to set the transport back to stopped. Reset by any
        /// explicit seek.</summary>
        public bool Ended => _ended;

        /// <summary>The region to play, in the file's own seconds, clamped to the file.</summary>
        public void SetRegion(double inSec, double outSec)
        {
            lock (_lock)
            {
                _inSec = Math.Max(0, Math.Min(DurationSec, inSec));
                // The region is at least 50 ms, so out is always greater than in. When in is
                // within 50 ms of the end, out can go past DurationSec.
                _outSec = Math.Max(_inSec + 0.05, Math.Min(DurationSec, outSec));
            }
        }

        /// <summary>Where the file reader is, in the file's own seconds — for keyframe animation,
        /// which is authored against the file timeline.</summary>
        public double PositionSec { get { lock (_lock) return _reader.CurrentTime.TotalSeconds; } }

        /// <summary>How many times playback has wrapped back to the region's start since the last seek.</summary>
        public int Wraps => _wraps;

        /// <summary>The file-time span of the most recent wrap, (from → to). Only meaningful once
        /// Wraps has advanced.</summary>
        public void LastWrap(out double fromSec, out double toSec) { lock (_lock) { fromSec = _wrapFromSec; toSec = _wrapToSec; } }

        public void Seek(double sec)
        {
            // A seek clears Ended and restarts the wrap count.
            lock (_lock) { _reader.CurrentTime = TimeSpan.FromSeconds(Math.Max(0, Math.Min(DurationSec, sec))); _ended = false; _wraps = 0; }
        }

        public int Read(float[] buffer, int offset, int count)
        {
            lock (_lock)
            {
            // With an odd count, the last float in the buffer is left unwritten.
            var want = count / 2;                 // stereo frames with a 2-channel target
            var written = 0;
            var spins = 0;

            // spins limits consecutive wraps that produce no audio to 4. A region that reads
            // nothing then returns a short buffer instead of looping forever. Any successful read
            // resets the count.
            while (written < want && spins < 4)
            {
                var pos = _reader.CurrentTime.TotalSeconds;
                // A half-millisecond tolerance, so a reader that stops just short of the out point
                // because of rounding still wraps or ends.
                if (pos >= _outSec - 0.0005)
                {
                    if (LoopOn)
                    {
                        // The jump is recorded so the host can map keyframe time across the wrap.
                        _wrapFromSec = _reader.CurrentTime.TotalSeconds; _wrapToSec = _inSec;
                        _reader.CurrentTime = TimeSpan.FromSeconds(_inSec);
                        _wraps++;
                        spins++;                  // a region shorter than one buffer wraps repeatedly
                        continue;
                    }
                    _ended = true;
                    break;
                }

                // Never read past the out point, even in large chunks.
                var framesLeft = (int)Math.Round(Math.Max(1, Math.Floor((_outSec - pos) * _format.SampleRate)));
                var wantFrames = Math.Min(want - written, framesLeft);
                var needSrc = wantFrames * _channels;
                if (_scratch.Length < needSrc) _scratch = new float[needSrc];
                var srcRead = _reader.Read(_scratch, 0, needSrc);
                var frames = srcRead / _channels;
                // The file ran out before the out point; this is handled the same as reaching the
                // out point.
                if (frames <= 0)
                {
                    if (LoopOn)
                    {
                        _wrapFromSec = _reader.CurrentTime.TotalSeconds; _wrapToSec = _inSec;
                        _reader.CurrentTime = TimeSpan.FromSeconds(_inSec);
                        _wraps++;
                        spins++;
                        continue;
                    }
                    _ended = true;
                    break;
                }
                spins = 0;

                for (var f = 0; f < frames; f++)
                {
                    var s = f * _channels;
                    float l, r;
                    switch (_channels)
                    {
                        case 1: l = r = _scratch[s]; break;
                        case 2: l = _scratch[s]; r = _scratch[s + 1]; break;
                        default:
                            // With 3 or more channels, index 2 goes into both sides at 0.707,
                            // indices 4/5 at 0.707 from 6 channels, and 6/7 at 0.5 from 8
                            // channels. Other indices are left out.
                            l = _scratch[s] + 0.707f * _scratch[s + 2];
                            r = _scratch[s + 1] + 0.707f * _scratch[s + 2];
                            if (_channels >= 6) { l += 0.707f * _scratch[s + 4]; r += 0.707f * _scratch[s + 5]; }
                            if (_channels >= 8) { l += 0.5f * _scratch[s + 6]; r += 0.5f * _scratch[s + 7]; }
                            l *= 0.6f; r *= 0.6f; // nominal downmix gain
                            break;
                    }
                    buffer[offset + (written + f) * 2] = l;
                    buffer[offset + (written + f) * 2 + 1] = r;
                }
                written += frames;
            }

            // The return counts floats, not frames. Less than count means the region ended or the
            // spin limit was hit.
            return written * 2;
            }
        }

        public void Dispose() => _reader.Dispose();
    }
}
