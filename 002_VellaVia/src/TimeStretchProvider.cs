using System;
using NAudio.Wave;

namespace VellaVia
{
    /// <summary>WSOLA time-stretch: changes playback rate while keeping pitch the same, entirely
    /// in software. Frame-counting based (never byte-length based), so the offline renderer and
    /// the real-time mixer produce the same stretch for the same file and speed.
    /// <para/>How it works: audio is cut into short overlapping frames. To speed up, frames are
    /// taken further apart in the source than they're laid down in the output, then stitched
    /// with a small search that aligns each new frame to the previous one — so the waveform
    /// shape is preserved while its rate changes.
    /// Stereo, any sample rate. Call <see cref="Reset"/> after seeking the source.</summary>
    public class TimeStretchProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly int _n;          // frame length
        private readonly int _hop;        // frame spacing in the output
        private readonly int _tol;        // alignment search radius
        private readonly float[] _window; // frame window: one fade down, one up over the overlap

        /// <summary>1.0 = normal speed; 0.9 = 90% speed (pitch kept at original). 0.25–4 allowed.</summary>
        public double Speed { get => _speed; set => _speed = Math.Max(0.25, Math.Min(4.0, value)); }
        private double _speed = 1.0;

        // --- Input side: a buffer of source samples starting at 'base', read sequentially ---
        private float[] _in = new float[1 << 16];
        private int _inCount;        // frames currently held, starting at frame 'base'
        private long _inBase;        // absolute frame number held at index 0
        private bool _sourceDone;

        // --- Overlap-add state ---
        private readonly float[] _tail;   // the half-frame still to be mixed into the next output frame
        private double _readPos = 0;      // absolute source frame where the next frame begins, before tolerance
        private long _prevPos = -1;       // absolute source frame the last output frame's left edge came from

        // --- Output side: stretched frames waiting to be read (interleaved floats, offset-indexed) ---
        private float[] _out = new float[1 << 14];
        private int _outStart, _outCount; // region [_outStart, _outStart+_outCount) is valid

        private readonly object _lock = new object();

        // Reset() can be called from another thread while Read() runs on the audio thread, so
        // every public method that touches the state above holds _lock.

        public TimeStretchProvider(ISampleProvider source)
        {
            if (source.WaveFormat.Channels != 2) throw new ArgumentException("Stereo only.");
            _source = source;
            int sr = source.WaveFormat.SampleRate;
            // 48000 Hz gives a 1920-frame frame, 960-frame hop and 576-frame tolerance. 44100 Hz
            // gives 1764, 882 and 529. The 256 floor only matters at very low rates.
            _n = Math.Max(256, (int)Math.Round(sr * 0.04) & ~1);       // ~40 ms, even
            _hop = _n / 2;                                            // 50% overlap (standard for clean stitching)
            _tol = (int)Math.Round(sr * 0.012);                        // ±12 ms alignment search
            _window = new float[_n];
            for (int i = 0; i < _n; i++)
                _window[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / _n)); // Hann: matches the 50% crossfade
            _tail = new float[_hop * 2];
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        /// <summary>Source audio held ahead of what has been read out, in seconds: unconsumed input
        /// plus the source-time equivalent of the queued output.</summary>
        public double BufferedSourceSeconds
        {
            get
            {
                lock (_lock)
                {
                    int sr = _source.WaveFormat.SampleRate;
                    double unconsumedInput = Math.Max(0, (_inBase + _inCount) - _readPos);
                    // Queued output is scaled back to source time by speed, and _hop covers the
                    // tail not yet output. Example: 9600 queued floats with a 960-frame hop at
                    // speed 1.0 is 5760 frames, 0.12 s at 48 kHz.
                    double queuedSource = (_outCount / 2.0 + _hop) * _speed;
                    return (unconsumedInput + queuedSource) / sr;
                }
            }
        }

        /// <summary>Discard buffered state and resync at the source's current position. Call after
        /// seeking the source so stale output and the alignment pointer don't play out or stitch
        /// against the wrong place.</summary>
        public void Reset()
        {
            lock (_lock)
            {
                _inCount = 0;
                // After a reset, frame numbering restarts at 0 from wherever the source now
                // stands.
                _inBase = 0;
                _readPos = 0;
                _prevPos = -1;
                _outStart = 0;
                _outCount = 0;
                _sourceDone = false;
                Array.Clear(_tail, 0, _tail.Length);
            }
        }

        private void FillInput(long untilFrame)
        {
            while (!_sourceDone && _inBase + _inCount < untilFrame)
            {
                // At most 4096 frames per read, asking up to 1024 frames past the requested one.
                int need = (int)Math.Min(4096, untilFrame - (_inBase + _inCount) + 1024);
                if ((_inCount + need) * 2 > _in.Length) Array.Resize(ref _in, Math.Max(_in.Length * 2, (_inCount + need) * 2));
                // The source returns floats; halving gives whole stereo frames.
                int got = _source.Read(_in, _inCount * 2, need * 2) / 2;
                if (got <= 0) { _sourceDone = true; break; }
                _inCount += got;
            }
        }

        private float InSample(long absFrame, int ch)
        {
            long rel = absFrame - _inBase;
            // Frames outside the buffer read as silence, so file edges and trimmed lookbehind give
            // zeros, not an index error.
            if (rel < 0 || rel >= _inCount) return 0f; // beyond the buffered region (or before start)
            return _in[(int)rel * 2 + ch];
        }

        /// <summary>Produce one output frame (_hop new source frames) into _out and advance the state.
        /// Returns false when the source is exhausted and nothing more can be produced.</summary>
        private bool ProduceHop()
        {
            long anchor = (long)Math.Round(_readPos);
            // Fill far enough for the furthest search candidate plus a whole frame after it.
            FillInput(anchor + _tol + _n + 1);
            // Production stops only when the anchor itself is past the last buffered frame. A
            // partly filled last frame is still produced, padded with silence.
            if (_sourceDone && anchor >= _inBase + _inCount) return false;

            long start = anchor;
            if (_prevPos >= 0)
            {
                // Frames that naturally follow the previous hop in the source, before alignment.
                long intendedContinuation = _prevPos + _hop;
                double best = double.NegativeInfinity;
                // Search every 2nd offset within the tolerance, preferring smaller displacement on near-ties.
                for (long off = Math.Max(_inBase - anchor, -_tol); off <= _tol; off += 2)
                {
                    long cand = anchor + off;
                    // Cross-correlation over the overlap region (the tail already holds the first half of the output).
                    double sx = 0, se = 0;
                    // Every 4th frame: alignment doesn't need sample-counting precision, and correlation
                    // dominates the cost of this provider.
                    for (int j = 0; j < _hop; j += 4)
                    {
                        // a is the mono sum at the point where the previous frame would naturally
                        // continue, and b is the candidate. The score is normalised by the
                        // candidate's energy only; 1e-6 avoids dividing by zero on silence.
                        float a = InSample(intendedContinuation + j, 0) + InSample(intendedContinuation + j, 1);
                        float b = InSample(cand + j, 0) + InSample(cand + j, 1);
                        sx += a * b;
                        se += b * b;
                    }
                    double score = sx / Math.Sqrt(se + 1e-6);
                    score -= Math.Abs(off) * 1e-7;  // prefer less displacement on near-ties
                    if (score > best) { best = score; start = cand; }
                }
            }

            // Mix into the output buffer: frame = tail (fades out over _hop frames) + source window (fades in, offset by +_hop in the same overlap region).
            if ((_outStart + _outCount + _hop) * 2 > _out.Length)
            {
                // Compact first, and grow only if the queued output still doesn't fit.
                if (_outStart > 0) { Array.Copy(_out, _outStart * 2, _out, 0, _outCount * 2); _outStart = 0; }
                if ((_outCount + _hop) * 2 > _out.Length) Array.Resize(ref _out, (_outCount + _hop) * 4);
            }
            int w = (_outStart + _outCount) * 2;
            for (int i = 0; i < _hop; i++)
            {
                float win = _window[i];
                // Each output frame adds the previous frame's falling half-window to this frame's
                // rising half. A periodic Hann window at 50% overlap sums to exactly 1, so the
                // level doesn't change.
                _out[w + i * 2]     = _tail[i * 2]     + InSample(start + i, 0) * win;
                _out[w + i * 2 + 1] = _tail[i * 2 + 1] + InSample(start + i, 1) * win;
            }
            // Stash the second half of this frame (plus its remaining half-window portion) into the tail for the next hop.
            for (int i = 0; i < _hop; i++)
            {
                float win = _window[_hop + i];
                _tail[i * 2]     = InSample(start + _hop + i, 0) * win;
                _tail[i * 2 + 1] = InSample(start + _hop + i, 1) * win;
            }
            _outCount += _hop;
            _prevPos = start;
            // The output advances one hop while the source advances hop × speed. At 1.5 and 48 kHz
            // that is 1440 source frames per 960 output frames.
            _readPos += _hop * _speed;

            // Trim consumed input, keeping enough lookbehind for the next alignment search and the
            // continuation of the frame just used.
            long keepFrom = Math.Min((long)Math.Floor(_readPos) - _tol - 2, _prevPos + _hop);
            int drop = (int)Math.Max(0, Math.Min(_inCount, keepFrom - _inBase));
            // Compaction waits for more than 8192 droppable frames, so the copy isn't repeated
            // every hop.
            if (drop > 8192)
            {
                Array.Copy(_in, drop * 2, _in, 0, (_inCount - drop) * 2);
                _inCount -= drop;
                _inBase += drop;
            }
            return true;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            lock (_lock)
            {
                // An odd count is rounded down to whole stereo frames.
                count -= count % 2; // whole stereo frames
                int written = 0;
                while (written < count)
                {
                    if (_outCount == 0)
                    {
                        // When the source is exhausted the read returns short, or 0 once nothing
                        // is queued.
                        if (!ProduceHop()) break;
                        continue;
                    }
                    int n = Math.Min(_outCount * 2, count - written);
                    Array.Copy(_out, _outStart * 2, buffer, offset + written, n);
                    _outStart += n / 2;
                    _outCount -= n / 2;
                    written += n;
                    if (_outCount == 0) _outStart = 0; // compaction point
                }
                return written;
            }
        }
    }
}
