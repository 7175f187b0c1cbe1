using System;
using NAudio.Wave;

namespace VellaVia
{
    /// <summary>
    /// Per-cue processing between the decoder and the mixer: cue volume and balance, the transport ramp and the
    /// fade-out envelope, plus peak metering. <see cref="BeginFadeOut(double)"/> is safe to call from another
    /// thread (panic, duck).
    /// </summary>
    public class CueOutputProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly CueItem _cue;
        private readonly MasterBus _master;
        private readonly DuckRole _role;
        private readonly WaveFormat _format;
        private float _lastL, _lastR;
        private int _fadeTotal, _fadeLeft;
        private bool _fading;
        private readonly int _channels;                               // 2, or more for a multichannel routed tagged file
        private float[] _srcBuffer = Array.Empty<float>();
        private bool _first = true;
        private readonly object _rampLock = new object();                 // guards the transport-ramp state
        private float _transportGain = 1f;
        private float _transportTarget = 1f;
        private float _transportStep = 1f;                                // per-frame move toward the target

        public CueOutputProvider(ISampleProvider source, CueItem cue, MasterBus master, DuckRole role, bool multichannel = false)
        {
            _source = source;
            _cue = cue;
            _master = master;
            _role = role;
            // Only a multichannel provider keeps the source's channel count, never fewer than 2;
            // otherwise the output is always stereo and a mono source feeds both sides.
            _channels = multichannel ? Math.Max(2, source.WaveFormat.Channels) : 2;
            _format = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, _channels);
        }

        public WaveFormat WaveFormat => _format;

        public void BeginFadeOut(double seconds)
        {
            // A second call while a fade runs is ignored, so an envelope in progress is never
            // restarted or lengthened.
            if (System.Threading.Volatile.Read(ref _fading)) return;
            // Fade length in frames, at least one: 0.5 s at 48000 Hz gives 24000 frames, and zero
            // or negative seconds still gives a one-frame fade.
            _fadeTotal = Math.Max(1, (int)Math.Round(seconds * _format.SampleRate));
            _fadeLeft = _fadeTotal;
            // The flag is written last, after both counts, so a Read that sees fading also sees
            // the new counts.
            System.Threading.Volatile.Write(ref _fading, true);
        }

        /// <summary>The transport gain squared, times the squared fade-out envelope while fading, for the waveform's
        /// live envelope.</summary>
        public float CurrentFadeGain
        {
            get
            {
                float rel;
                lock (_rampLock) rel = _transportGain;
                float g = rel * rel;
                if (System.Threading.Volatile.Read(ref _fading))
                {
                    // The clamps keep the ratio non-negative and avoid dividing by zero. With
                    // 12000 of 24000 frames left, f is 0.5 and the gain factor is 0.25.
                    var f = (float)Math.Max(0, _fadeLeft) / Math.Max(1, _fadeTotal);
                    g *= f * f;
                }
                return g;
            }
        }

        /// <summary>The cue's transport gain as drawn right now, including any ramp in progress.</summary>
        public float TransportGain { get { lock (_rampLock) return _transportGain; } }

        /// <summary>Glides the transport gain to <paramref name="target"/> over <paramref name="seconds"/>; 0 jumps
        /// there at once.</summary>
        public void RampTransport(float target, double seconds)
        {
            lock (_rampLock)
            {
                _transportTarget = target;
                if (seconds <= 0)
                {
                    _transportGain = target;
                    // A step of 1 covers any move between 0 and 1 in a single frame.
                    _transportStep = 1f;
                    return;
                }
                // A linear step per frame, so a full-scale move takes the given time.
                _transportStep = (float)(1.0 / Math.Max(1, seconds * _format.SampleRate));
            }
        }

        /// <summary>Sets the gain with no ramp, cancelling any in progress - the "force" paths.</summary>
        public void SetTransportNow(float level)
        {
            lock (_rampLock)
            {
                // The step is left as it was. Because the target changes, a Read already in
                // progress keeps its own end gain instead of writing it back.
                _transportGain = level;
                _transportTarget = level;
            }
        }

        public int Read(float[] buffer, int offset, int count)
        {
            var fading = System.Threading.Volatile.Read(ref _fading);
            float rg; float trgTarget; float rstep;
            // A snapshot is taken once per block. The block runs on these copies and stores the
            // result only at the end.
            lock (_rampLock) { rg = _transportGain; trgTarget = _transportTarget; rstep = _transportStep; }
            // Once the fade has run out, the source is no longer read and 0 ends the stream for
            // the mixer.
            if (fading && _fadeLeft <= 0) return 0;
            int srcCh = _source.WaveFormat.Channels;
            // Output samples are converted to source samples: 1024 stereo samples from a mono
            // source asks for 512.
            int srcFrames = (count / _channels) * srcCh;
            if (_srcBuffer.Length < srcFrames) _srcBuffer = new float[srcFrames];
            // Integer division drops a partial trailing frame.
            int frames = _source.Read(_srcBuffer, 0, srcFrames) / srcCh;
            if (frames <= 0) return 0;

            // Volume, master gain and duck gain are read once per block. Changes land at block
            // boundaries and are smoothed across the block below.
            float db = AudioMath.DbToGain(_cue.VolumeDb) * _master.Gain * _master.DuckGain(_cue, _role);
            double pan = _channels > 2 ? 0 : Math.Max(-1, Math.Min(1, _cue.Pan));
            // Balance pan on the 2-channel program: the side panned toward stays at full gain, the other drops.
            // A multichannel routed tagged file is not panned.
            float gL = (float)(db * Math.Min(1, 1 - pan)), gR = (float)(db * Math.Min(1, 1 + pan));
            // The first block starts from its own gains; otherwise it would glide up from the
            // zero-initialized last gains.
            if (_first) { _lastL = gL; _lastR = gR; _first = false; }

            // This is shortened when the fade runs out mid-block, so only the frames written are
            // counted.
            int end = frames;
            float pkL = 0, pkR = 0;
            for (int i = 0; i < frames; i++)
            {
                // The smoothing bridges the previous block's end gain to this one across the block, so a cue's
                // volume and pan glide instead of landing a step at each block boundary.
                float t = (i + 1) / (float)frames;
                float gl = _lastL + (gL - _lastL) * t;
                float gr = _lastR + (gR - _lastR) * t;
                // The transport ramp, stepped per frame; below full level it scales the amplitude by its square.
                if (rg != trgTarget) rg = rg < trgTarget ? Math.Min(trgTarget, rg + rstep) : Math.Max(trgTarget, rg - rstep);
                // A gain of 0.5 gives an amplitude of 0.25, which is -12 dB.
                if (rg < 1f) { gl *= rg * rg; gr *= rg * rg; }
                if (fading)
                {
                    // The frame where the count reaches zero is left unwritten, and the block
                    // stops there.
                    if (_fadeLeft <= 0) { end = i; break; }
                    // The envelope is quadratic: halfway through the fade, f is 0.5 and the gain
                    // is 0.25.
                    float f = (float)_fadeLeft / _fadeTotal;
                    gl *= f * f; gr *= f * f;
                    _fadeLeft--;
                }

                if (_channels > 2)
                {
                    // Multichannel routed tagged file: every channel passes through at the fader gain (no balance).
                    int o = offset + i * _channels;
                    int s = i * srcCh;
                    for (int ch = 0; ch < _channels; ch++)
                    {
                        // Pan is forced to 0 on this path, so gl carries the full fader gain and
                        // gr goes unused.
                        float v = _srcBuffer[s + ch] * gl;
                        buffer[o + ch] = v;
                        float av = Math.Abs(v);
                        // ch2 = C meters on both sides, ch3 = LFE is not metered; otherwise even index = left, odd = right.
                        if (ch == 2) { if (av > pkL) pkL = av; if (av > pkR) pkR = av; continue; }
                        if (ch == 3) continue;
                        if ((ch & 1) == 0) { if (av > pkL) pkL = av; }
                        else { if (av > pkR) pkR = av; }
                    }
                }
                else
                {
                    int o = offset + i * 2;
                    if (srcCh == 1)
                    {
                        // The mono sample goes to both sides with their own gains, so balance
                        // still applies.
                        float s = _srcBuffer[i]; buffer[o] = s * gl; buffer[o + 1] = s * gr;
                    }
                    else
                    {
                        buffer[o] = _srcBuffer[i * srcCh] * gl;
                        buffer[o + 1] = _srcBuffer[i * srcCh + 1] * gr;
                    }
                    float pl = Math.Abs(buffer[o]), pr = Math.Abs(buffer[o + 1]);
                    if (pl > pkL) pkL = pl;
                    if (pr > pkR) pkR = pr;
                }
            }
            // Preview stays off the master meter.
            if (_role != DuckRole.Preview) _master.ReportPeak(this, pkL, pkR);
            // The next block glides from these gains.
            _lastL = gL; _lastR = gR;
            // Store the gain this block ended on, unless SetTransportNow or a new ramp changed the target during the block.
            lock (_rampLock) { if (_transportTarget == trgTarget) _transportGain = rg; }
            // The return value is in samples, not frames.
            return end * _channels;
        }
    }
}
