/*
 * Per-cue stereo effects that work on one left/right pair of doubles at a time, changed in place.
 * Biquad is the shared filter stage: both EQs are built from it, and it also filters the delay
 * repeats and gives the reverb its low cut. Each effect derives from StereoEffect and reads its
 * settings object only in Configure. Refresh re-runs Configure when the settings' Version changes,
 * so it should come before ProcessFrame to pick up edits. The compressor is the one effect that
 * writes back into its settings, to report gain reduction.
 */
using System;

namespace VellaVia
{
    // The cue effects: EQ, compressor, delay, pitch shift and reverb, each processing a stereo (left/right) pair
    // frame by frame.

    /// <summary>Second-order IIR section (RBJ biquad), process single samples; coefficients normalized with a0 = 1.</summary>
    public class Biquad
    {
        /// <summary>
        /// Coefficients after dividing by a0, so Process needs no division per sample.
        /// </summary>
        private double _b0, _b1, _b2, _a1, _a2;
        /// <summary>
        /// Previous two inputs and outputs. Each instance keeps its own history, so every channel
        /// needs its own Biquad.
        /// </summary>
        private double _x1, _x2, _y1, _y2;

        /// <summary>
        /// A new filter starts as an identity, passing input through unchanged.
        /// </summary>
        public Biquad() => SetBypass();

        public void SetBypass()
        {
            // With b0 = 1 and the rest 0, Process returns x exactly. The history is not cleared,
            // so it still holds recent samples if a real curve is loaded later.
            _b0 = 1; _b1 = 0; _b2 = 0; _a1 = 0; _a2 = 0;
        }

        private void SetNormalized(double b0, double b1, double b2, double a0, double a1, double a2)
        {
            // The divide by a0 lets Process run the difference equation as if a0 were 1.
            _b0 = b0 / a0; _b1 = b1 / a0; _b2 = b2 / a0; _a1 = a1 / a0; _a2 = a2 / a0;
        }

        /// <summary>
        /// The frequency is clamped to 10 Hz..0.45·fs, then turned into radians per sample. For
        /// example, fs 48000 with f 30000 clamps to 21600 Hz, so w = 2π·0.45 ≈ 2.83.
        /// </summary>
        private static double Omega(double fs, double f) => 2 * Math.PI * Math.Max(10, Math.Min(f, fs * 0.45)) / fs;

        /// <summary>Peaking EQ bell (frequency clamped to 10 Hz..0.45 fs, Q at least 0.05; a gain near 0 dB bypasses).</summary>
        public void SetPeaking(double fs, double f, double q, double gainDb)
        {
            if (Math.Abs(gainDb) < 0.01) { SetBypass(); return; }
            // A is 10^(dB/40). The bell's gain at its centre is A², so +6 dB gives A ≈ 1.41 and a
            // centre gain of about 2.0.
            double A = Math.Pow(10, gainDb / 40);
            // The Q floor of 0.05 keeps alpha finite when Q is 0.
            double w = Omega(fs, f), alpha = Math.Sin(w) / (2 * Math.Max(0.05, q)), cos = Math.Cos(w);
            SetNormalized(1 + alpha * A, -2 * cos, 1 - alpha * A, 1 + alpha / A, -2 * cos, 1 - alpha / A);
        }

        /// <summary>Low shelf (RBJ, shelf slope 1; a gain near 0 dB bypasses).</summary>
        public void SetLowShelf(double fs, double f, double gainDb)
        {
            // Below 0.01 dB the shelf is skipped entirely, the same as with the peaking bells.
            if (Math.Abs(gainDb) < 0.01) { SetBypass(); return; }
            double A = Math.Pow(10, gainDb / 40);
            // With a shelf slope of 1, the RBJ alpha term reduces to sin(w)/2·√2. Beta is 2·√A
            // times that.
            double w = Omega(fs, f), cos = Math.Cos(w), s = Math.Sin(w) / 2 * Math.Sqrt(2);
            double beta = 2 * Math.Sqrt(A) * s;
            SetNormalized(
                A * ((A + 1) - (A - 1) * cos + beta),
                2 * A * ((A - 1) - (A + 1) * cos),
                A * ((A + 1) - (A - 1) * cos - beta),
                (A + 1) + (A - 1) * cos + beta,
                -2 * ((A - 1) + (A + 1) * cos),
                (A + 1) + (A - 1) * cos - beta);
        }

        /// <summary>High shelf (RBJ, same slope as the low shelf).</summary>
        public void SetHighShelf(double fs, double f, double gainDb)
        {
            // The high shelf uses the low shelf's formulas with the sign of the (A−1)·cos terms
            // flipped.
            if (Math.Abs(gainDb) < 0.01) { SetBypass(); return; }
            double A = Math.Pow(10, gainDb / 40);
            double w = Omega(fs, f), cos = Math.Cos(w), s = Math.Sin(w) / 2 * Math.Sqrt(2);
            double beta = 2 * Math.Sqrt(A) * s;
            SetNormalized(
                A * ((A + 1) + (A - 1) * cos + beta),
                -2 * A * ((A - 1) + (A + 1) * cos),
                A * ((A + 1) + (A - 1) * cos - beta),
                (A + 1) - (A - 1) * cos + beta,
                2 * ((A - 1) - (A + 1) * cos),
                (A + 1) - (A - 1) * cos - beta);
        }

        /// <summary>Second-order high-pass, Butterworth Q 0.7071 by default.</summary>
        public void SetHighPass(double fs, double f, double q = 0.7071)
        {
            double w = Omega(fs, f), cos = Math.Cos(w), alpha = Math.Sin(w) / (2 * q);
            // The numerator coefficients sum to (1+cos) − (1+cos) = 0, so DC is fully blocked.
            SetNormalized((1 + cos) / 2, -(1 + cos), (1 + cos) / 2, 1 + alpha, -2 * cos, 1 - alpha);
        }

        /// <summary>Second-order low-pass, Butterworth Q 0.7071 by default.</summary>
        public void SetLowPass(double fs, double f, double q = 0.7071)
        {
            double w = Omega(fs, f), cos = Math.Cos(w), alpha = Math.Sin(w) / (2 * q);
            // At Nyquist (z = −1), b0 − b1 + b2 = (1−cos) − (1−cos) = 0, so the top of the band is
            // fully removed.
            SetNormalized((1 - cos) / 2, 1 - cos, (1 - cos) / 2, 1 + alpha, -2 * cos, 1 - alpha);
        }

        public double Process(double x)
        {
            // Direct form I: this input, the two past inputs and the two past outputs.
            double y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
            _x2 = _x1; _x1 = x; _y2 = _y1; _y1 = y;
            return y;
        }

        /// <summary>
        /// Clears only the history and keeps the curve, for example to silence a ringing tail
        /// without reconfiguring.
        /// </summary>
        public void Reset() => _x1 = _x2 = _y1 = _y2 = 0;

        /// <summary>Magnitude response in dB at a frequency (for the EQ analyzer curve).</summary>
        public double ResponseDb(double fs, double f)
        {
            // The frequency is not clamped here as it is in Omega. The method evaluates H(e^{jw})
            // with the current coefficients.
            double w = 2 * Math.PI * f / fs;
            double cos1 = Math.Cos(w), sin1 = Math.Sin(w), cos2 = Math.Cos(2 * w), sin2 = Math.Sin(2 * w);
            // e^{-jw} = cos w − j·sin w, which gives these real and imaginary parts for the
            // numerator and denominator polynomials.
            double num_re = _b0 + _b1 * cos1 + _b2 * cos2, num_im = -(_b1 * sin1 + _b2 * sin2);
            double den_re = 1 + _a1 * cos1 + _a2 * cos2, den_im = -(_a1 * sin1 + _a2 * sin2);
            // Floors keep the division and the log finite. The lowest value this can report is
            // −180 dB.
            double mag = Math.Sqrt((num_re * num_re + num_im * num_im) / Math.Max(1e-12, den_re * den_re + den_im * den_im));
            return 20 * Math.Log10(Math.Max(1e-9, mag));
        }
    }

    /// <summary>A stereo effect transforms a left/right pair in place.</summary>
    public abstract class StereoEffect
    {
        protected readonly double Fs;
        /// <summary>
        /// Starts at −1, so the first Refresh configures unless the settings' version is itself −1.
        /// </summary>
        private int _version = -1;

        protected StereoEffect(int sampleRate) => Fs = sampleRate;

        /// <summary>Re-reads the settings when their version changed.</summary>
        public void Refresh()
        {
            var v = Settings.Version;
            // When the version is unchanged, Refresh costs one read and one compare.
            if (v != _version) { _version = v; Configure(); }
        }

        protected abstract EffectSettings Settings { get; }
        protected abstract void Configure();
        public abstract void ProcessFrame(ref double left, ref double right);

        /// <summary>Seconds of output the engine keeps running after the source ends (delay/reverb tails).</summary>
        public abstract double TailSeconds { get; }
    }

    /// <summary>Parametric EQ: high-pass, low shelf, 3 peaking bands, high shelf, low-pass, output gain.</summary>
    public class ParamEqEffect : StereoEffect
    {
        private readonly ParamEqSettings _s;
        /// <summary>
        /// One row per channel, so left and right keep separate filter histories.
        /// </summary>
        private readonly Biquad[,] _filters = new Biquad[2, 7];   // channel x {hpf, lowShelf, b1, b2, b3, highShelf, lpf}
        private bool _hpOn, _lpOn;
        private double _outGain = 1;

        public ParamEqEffect(ParamEqSettings settings, int sampleRate) : base(sampleRate)
        {
            _s = settings;
            // Every stage starts bypassed until Configure loads it.
            for (int ch = 0; ch <= 1; ch++) for (int i = 0; i <= 6; i++) _filters[ch, i] = new Biquad();
            // Refresh is called here rather than from the base constructor, because Settings
            // returns _s, which is only assigned on the line above.
            Refresh();
        }

        protected override EffectSettings Settings => _s;

        protected override void Configure()
        {
            for (int ch = 0; ch <= 1; ch++)
            {
                int channel = ch;
                // The lambda picks this channel's row, so each ConfigureFilters call loads seven
                // filters of one channel.
                ConfigureFilters(_s, Fs, i => _filters[channel, i]);
            }
            // Numeric settings act as switches at 0.5.
            _hpOn = _s.HpOn >= 0.5; _lpOn = _s.LpOn >= 0.5;
            // dB to linear amplitude: −6 dB gives about 0.501.
            _outGain = Math.Pow(10, _s.OutputDb / 20);
        }

        /// <summary>Loads the parametric chain into seven filters in stage order (hpf, low shelf, b1..b3, high shelf,
        /// lpf).</summary>
        public static void ConfigureFilters(ParamEqSettings s, double fs, Func<int, Biquad> filter)
        {
            // A switched-off high-pass or low-pass becomes an identity. The shelves and bells
            // bypass themselves when their gain is near 0 dB.
            if (s.HpOn >= 0.5) filter(0).SetHighPass(fs, s.HpHz); else filter(0).SetBypass();
            filter(1).SetLowShelf(fs, s.LowShelfHz, s.LowShelfDb);
            filter(2).SetPeaking(fs, s.Band1Hz, s.Band1Q, s.Band1Db);
            filter(3).SetPeaking(fs, s.Band2Hz, s.Band2Q, s.Band2Db);
            filter(4).SetPeaking(fs, s.Band3Hz, s.Band3Q, s.Band3Db);
            filter(5).SetHighShelf(fs, s.HighShelfHz, s.HighShelfDb);
            if (s.LpOn >= 0.5) filter(6).SetLowPass(fs, s.LpHz); else filter(6).SetBypass();
        }

        public override void ProcessFrame(ref double left, ref double right)
        {
            double l = left, r = right;
            // The seven stages run in series, in the same order on both channels.
            for (int i = 0; i <= 6; i++) { l = _filters[0, i].Process(l); r = _filters[1, i].Process(r); }
            left = l * _outGain; right = r * _outGain;
        }

        public override double TailSeconds => 0.05;
    }

    /// <summary>Graphic EQ: 10 peaking bands at the settings' band frequencies, constant Q 1.41, output gain.</summary>
    public class GraphicEqEffect : StereoEffect
    {
        public const double BandQ = 1.41;
        private readonly GraphicEqSettings _s;
        private readonly Biquad[,] _filters = new Biquad[2, 10];
        private double _outGain = 1;

        public GraphicEqEffect(GraphicEqSettings settings, int sampleRate) : base(sampleRate)
        {
            _s = settings;
            for (int ch = 0; ch <= 1; ch++) for (int i = 0; i <= 9; i++) _filters[ch, i] = new Biquad();
            Refresh();
        }

        protected override EffectSettings Settings => _s;

        protected override void Configure()
        {
            // Null gains act as ten 0 dB bands. A shorter array leaves the missing bands at 0 dB,
            // so those bands bypass.
            var g = _s.Gains ?? new double[10];
            for (int ch = 0; ch <= 1; ch++)
                for (int i = 0; i <= 9; i++)
                    _filters[ch, i].SetPeaking(Fs, GraphicEqSettings.BandHz[i], BandQ, i < g.Length ? g[i] : 0);
            _outGain = Math.Pow(10, _s.OutputDb / 20);
        }

        public override void ProcessFrame(ref double left, ref double right)
        {
            double l = left, r = right;
            for (int i = 0; i <= 9; i++) { l = _filters[0, i].Process(l); r = _filters[1, i].Process(r); }
            left = l * _outGain; right = r * _outGain;
        }

        public override double TailSeconds => 0.05;
    }

    /// <summary>Compressor: linked peak level smoothed in dB, soft knee, the same gain on both sides, makeup gain.</summary>
    public class CompressorEffect : StereoEffect
    {
        private readonly CompressorSettings _s;
        /// <summary>
        /// The envelope starts at the same −120 dB floor used for silence in ProcessFrame.
        /// </summary>
        private double _envDb = -120;
        private double _threshold, _ratio, _knee, _attack, _release, _makeup, _maxReduction;
        /// <summary>
        /// Starts at 0, so the first processed frame publishes a reading.
        /// </summary>
        private int _reportCountdown;

        public CompressorEffect(CompressorSettings settings, int sampleRate) : base(sampleRate)
        {
            _s = settings;
            Refresh();
        }

        protected override EffectSettings Settings => _s;

        protected override void Configure()
        {
            _threshold = _s.ThresholdDb;
            // A ratio of at least 1 keeps the slope 1 − 1/ratio in 0..1, so the compressor never
            // expands.
            _ratio = Math.Max(1, _s.Ratio);
            _knee = Math.Max(0, _s.KneeDb);
            // One-pole coefficient exp(−1/(time·fs)). For 10 ms at 48 kHz that is exp(−1/480) ≈
            // 0.9979; nearer 1 means slower. Attack has a floor of 0.05 ms and release a floor of
            // 1 ms.
            _attack = Math.Exp(-1 / (Math.Max(0.05, _s.AttackMs) / 1000 * Fs));
            _release = Math.Exp(-1 / (Math.Max(1, _s.ReleaseMs) / 1000 * Fs));
            _makeup = Math.Pow(10, _s.MakeupDb / 20);
        }

        /// <summary>Gain reduction in dB: a quadratic soft knee around the threshold, the ratio slope above it.</summary>
        private double ReductionFor(double levelDb)
        {
            double over = levelDb - _threshold;
            double slope = 1 - 1 / _ratio;
            if (_knee > 0 && Math.Abs(over) <= _knee / 2)
            {
                double x = over + _knee / 2;
                return slope * x * x / (2 * _knee);
            }
            return over > 0 ? slope * over : 0;
        }

        public override void ProcessFrame(ref double left, ref double right)
        {
            // The louder side drives the detector and both sides get one gain, so the stereo image
            // does not shift.
            double level = Math.Max(Math.Abs(left), Math.Abs(right));
            double levelDb = level > 1e-6 ? 20 * Math.Log10(level) : -120;
            // A rising level follows the attack coefficient, a falling one the release.
            double coef = levelDb > _envDb ? _attack : _release;
            // The envelope moves from its old value toward the new level by (1 − coef) of the gap
            // each frame.
            _envDb = levelDb + coef * (_envDb - levelDb);
            double reduction = ReductionFor(_envDb);
            // Reduction in dB becomes a linear gain below 1, and makeup is applied after it.
            double gain = Math.Pow(10, -reduction / 20) * _makeup;
            left *= gain; right *= gain;

            // Gain-reduction meter at ~30 Hz, peak-held between updates.
            if (reduction > _maxReduction) _maxReduction = reduction;
            if (--_reportCountdown <= 0)
            {
                _s.CurrentReductionDb = _maxReduction;
                _maxReduction = 0;
                // About 30 reports a second: at 48 kHz that is every 1600 frames. The value
                // written is the largest reduction since the last report.
                _reportCountdown = (int)Math.Round(Fs / 30.0);
            }
        }

        public override double TailSeconds => 0.05;
    }

    /// <summary>Delay: two ring-buffered delay lines with high-pass, low-pass and feedback.</summary>
    public class DelayEffect : StereoEffect
    {
        private readonly DelaySettings _s;
        private readonly double[] _bufL, _bufR;
        /// <summary>
        /// One write index serves both lines. _dL and _dR are delays in samples.
        /// </summary>
        private int _pos, _dL, _dR;
        private double _fb, _wet, _dry;
        private bool _ping;
        private readonly Biquad _hpL = new Biquad(), _hpR = new Biquad(), _lpL = new Biquad(), _lpR = new Biquad();

        public DelayEffect(DelaySettings settings, int sampleRate) : base(sampleRate)
        {
            _s = settings;
            // 2.1 s at 48 kHz gives 100802 samples per line.
            int len = (int)Math.Round(sampleRate * 2.1) + 2;     // 2.1 s of history
            _bufL = new double[len]; _bufR = new double[len];
            Refresh();
        }

        protected override EffectSettings Settings => _s;

        protected override void Configure()
        {
            // Delays are kept to 1..len−1. At 1, the read gets the previous frame. At len−1, it
            // gets the oldest slot. Neither reads the slot written this frame.
            int max = _bufL.Length - 1;
            // For example, 375 ms at 48 kHz is 18000 samples.
            _dL = Math.Max(1, Math.Min(max, (int)Math.Round(_s.TimeLeftMs / 1000 * Fs)));
            _dR = Math.Max(1, Math.Min(max, (int)Math.Round(_s.TimeRightMs / 1000 * Fs)));
            // Feedback is capped at 0.95, so each pass loses level and the repeats die out.
            _fb = Math.Max(0, Math.Min(0.95, _s.FeedbackPct / 100));
            double mix = Math.Max(0, Math.Min(1, _s.MixPct / 100));
            // At 100% mix, wet is 1 and dry 0.5. At 40%, wet is 0.4 and dry 0.8.
            _wet = mix; _dry = 1 - mix * 0.5;                    // dry falls to half at full mix
            _ping = _s.PingPong >= 0.5;
            // The filters act on what is read back, and that filtered signal is also fed back.
            // Each repeat is therefore filtered once more than the one before.
            _hpL.SetHighPass(Fs, _s.LowCutHz); _hpR.SetHighPass(Fs, _s.LowCutHz);
            _lpL.SetLowPass(Fs, _s.HighCutHz); _lpR.SetLowPass(Fs, _s.HighCutHz);
        }

        public override void ProcessFrame(ref double left, ref double right)
        {
            int len = _bufL.Length;
            // Read positions wrap backward around the ring.
            int rl = _pos - _dL; if (rl < 0) rl += len;
            int rr = _pos - _dR; if (rr < 0) rr += len;
            double wetL = _lpL.Process(_hpL.Process(_bufL[rl]));
            double wetR = _lpR.Process(_hpR.Process(_bufR[rr]));

            if (_ping)
            {
                // Ping-pong: the mono input enters the left line, and each line feeds back into the other.
                _bufL[_pos] = (left + right) * 0.5 + wetR * _fb;
                // The right line gets only the left line's filtered output, so successive echoes
                // alternate sides.
                _bufR[_pos] = wetL * _fb;
            }
            else
            {
                // Without ping-pong, each side feeds back into its own line.
                _bufL[_pos] = left + wetL * _fb;
                _bufR[_pos] = right + wetR * _fb;
            }

            // The index advances only after both lines are read and written for this frame.
            _pos++;
            if (_pos >= len) _pos = 0;

            left = left * _dry + wetL * _wet;
            right = right * _dry + wetR * _wet;
        }

        public override double TailSeconds
        {
            get
            {
                // For example, 500 ms with feedback 0.5 needs ln(0.001)/ln(0.5) ≈ 9.97 repeats, so
                // 0.5·9.97 + 0.1 ≈ 5.1 s. The times come from the live settings, while _fb is the
                // value from the last Configure.
                double longest = Math.Max(_s.TimeLeftMs, _s.TimeRightMs) / 1000;
                // With almost no feedback, the tail is one echo plus 0.1 s.
                if (_fb < 0.01) return longest + 0.1;
                return Math.Min(20, longest * Math.Log(0.001) / Math.Log(_fb) + 0.1);  // feedback 60 dB decay
            }
        }
    }

    /// <summary>Granular pitch shifter: two taps half a window apart, crossfaded with a sine-squared window.</summary>
    public class PitchShiftEffect : StereoEffect
    {
        private readonly PitchSettings _s;
        private readonly double[] _bufL, _bufR;
        private int _pos;
        /// <summary>
        /// _phase runs over 0..1 and sets the first tap's delay as 1 + phase·window samples. _step
        /// is its change per frame.
        /// </summary>
        private double _phase, _window, _step, _wet, _dry;
        private bool _active;

        public PitchShiftEffect(PitchSettings settings, int sampleRate) : base(sampleRate)
        {
            _s = settings;
            // 130 ms at 48 kHz gives 6244 samples.
            int len = (int)Math.Round(sampleRate * 0.13) + 4;    // 130 ms plus guard samples
            _bufL = new double[len]; _bufR = new double[len];
            Refresh();
        }

        protected override EffectSettings Settings => _s;

        protected override void Configure()
        {
            // The window is limited to 16..len−3 samples, so the longest tap (just under 1 +
            // window) and its interpolation neighbour stay within the ring.
            _window = Math.Max(16, Math.Min(_bufL.Length - 3, _s.WindowMs / 1000 * Fs));
            double ratio = _s.Ratio;
            // A ratio within 0.0001 of 1 leaves the frame untouched. The ring is still written, so
            // history is current when shifting resumes.
            _active = Math.Abs(ratio - 1) > 0.0001;
            // The delay changes by step·window = 1 − ratio samples per frame, so each read point
            // moves at the ratio's speed. With ratio 2, the delay shrinks one sample per frame and
            // playback runs twice as fast.
            _step = (1 - ratio) / _window;
            double mix = Math.Max(0, Math.Min(1, _s.MixPct / 100));
            _wet = mix; _dry = 1 - mix;
        }

        /// <summary>
        /// Reads a fractional delay with linear interpolation between the two neighbouring ring
        /// samples.
        /// </summary>
        private double Tap(double[] buf, double delay)
        {
            int len = buf.Length;
            double read = _pos - delay;
            while (read < 0) read += len;
            int i1 = (int)Math.Floor(read), i2 = i1 + 1;
            double frac = read - i1;
            // The upper neighbour can fall one past the end, so both indices wrap.
            if (i1 >= len) i1 -= len;
            if (i2 >= len) i2 -= len;
            return buf[i1] + (buf[i2] - buf[i1]) * frac;
        }

        public override void ProcessFrame(ref double left, ref double right)
        {
            int len = _bufL.Length;
            // The current frame is written first. A delay of 1 therefore reads the previous frame.
            _bufL[_pos] = left; _bufR[_pos] = right;

            if (_active)
            {
                // The second tap runs half a window behind the first.
                double phase2 = _phase + 0.5; if (phase2 >= 1) phase2 -= 1;
                double t1 = 1 + _phase * _window, t2 = 1 + phase2 * _window;
                // s is 0 when the first tap's delay jumps as its phase wraps, and 1 − s is 0 when
                // the second tap wraps at phase 0.5. Each jump is silent, and the two weights
                // always sum to 1.
                double s = Math.Sin(Math.PI * _phase); s *= s;   // sine-squared crossfade
                double invS = 1 - s;
                double outL = Tap(_bufL, t1) * s + Tap(_bufL, t2) * invS;
                double outR = Tap(_bufR, t1) * s + Tap(_bufR, t2) * invS;
                left = left * _dry + outL * _wet;
                right = right * _dry + outR * _wet;
                // Phase wraps both ways, because step is negative for an upward shift.
                _phase += _step; if (_phase >= 1) _phase -= 1; if (_phase < 0) _phase += 1;
            }

            _pos++;
            if (_pos >= len) _pos = 0;
        }

        public override double TailSeconds => 0.15;
    }

    /// <summary>Freeverb-style reverb: pre-delay, then 8 parallel damped combs per side into a 4-stage allpass chain and a
    /// low cut, output Wet1/Wet2 width with dry pass-through.</summary>
    public class ReverbEffect : StereoEffect
    {
        // Comb and allpass lengths in samples at 44.1 kHz.
        private static readonly int[] CombTuning = { 1116, 1188, 1277, 1356, 1422, 1491, 1557, 1617 };
        /// <summary>
        /// Allpass lengths, on the same 44.1 kHz basis as the comb lengths.
        /// </summary>
        private static readonly int[] AllpassTuning = { 556, 441, 341, 225 };
        private const int StereoSpread = 23;                  // right-side lines are 23 samples longer
        // Input gain into the comb bank.
        private const double FixedGain = 0.015;

        private readonly ReverbSettings _s;
        /// <summary>
        /// Eight combs and four allpasses per side. Right-side buffers are longer by StereoSpread,
        /// which decorrelates the two sides.
        /// </summary>
        private readonly Comb[] _combL = new Comb[8], _combR = new Comb[8];
        private readonly Allpass[] _apL = new Allpass[4], _apR = new Allpass[4];
        private readonly double[] _preBuf;
        private int _prePos, _preLen;
        private double _feedback, _damp1, _damp2, _wet1, _wet2, _dry;
        private readonly Biquad _lowCutL = new Biquad(), _lowCutR = new Biquad();

        public ReverbEffect(ReverbSettings settings, int sampleRate) : base(sampleRate)
        {
            _s = settings;
            // The tunings are written for 44100 Hz; scale them to this rate so the space size is rate-independent.
            double scale = sampleRate / 44100.0;
            for (int i = 0; i <= 7; i++)
            {
                _combL[i] = new Comb { Buffer = new double[Math.Max(1, (int)Math.Round(CombTuning[i] * scale))] };
                _combR[i] = new Comb { Buffer = new double[Math.Max(1, (int)Math.Round((CombTuning[i] + StereoSpread) * scale))] };
            }
            for (int i = 0; i <= 3; i++)
            {
                _apL[i] = new Allpass { Buffer = new double[Math.Max(1, (int)Math.Round(AllpassTuning[i] * scale))] };
                _apR[i] = new Allpass { Buffer = new double[Math.Max(1, (int)Math.Round((AllpassTuning[i] + StereoSpread) * scale))] };
            }
            // At 48 kHz this is 10080·2 + 3 = 20163 slots. Positions are counted in frames and
            // doubled to index the buffer.
            _preBuf = new double[(int)Math.Round(sampleRate * 0.21) * 2 + 3];   // 210 ms of pre-delay, interleaved for two channels
            Refresh();
        }

        protected override EffectSettings Settings => _s;

        protected override void Configure()
        {
            // A room size of 0..100 gives comb feedback of 0.70..0.98. For example, 50 gives 0.84.
            _feedback = _s.RoomSize / 100 * 0.28 + 0.7;
            // Damping of 0..100 weights the comb's stored sample by 0..0.4. damp2 is the rest.
            _damp1 = _s.Damping / 100 * 0.4;
            _damp2 = 1 - _damp1;
            double wet = _s.WetPct / 100 * 3;                    // wet level, scaled 3x
            double width = _s.Width / 100;
            // Width 100 gives wet1 = wet and wet2 = 0, with no crossfeed. Width 0 splits the wet
            // level evenly, which makes the output mono. A wet setting of 33% gives 0.99 before
            // the split.
            _wet1 = wet * (width / 2 + 0.5);
            _wet2 = wet * ((1 - width) / 2);
            _dry = _s.DryPct / 100;
            // Pre-delay in frames, kept below the number of frame slots in the buffer.
            _preLen = Math.Max(0, Math.Min(_preBuf.Length / 2 - 1, (int)Math.Round(_s.PreDelayMs / 1000 * Fs)));
            _lowCutL.SetHighPass(Fs, _s.LowCutHz);
            _lowCutR.SetHighPass(Fs, _s.LowCutHz);
        }

        public override void ProcessFrame(ref double left, ref double right)
        {
            int preLen2 = _preBuf.Length / 2;
            // Both comb banks are fed the same scaled mono sum.
            double inL = (left + right) * FixedGain;
            double inR = inL;
            if (_preLen > 0)
            {
                _preBuf[_prePos * 2] = inL;
                // The read trails the write by _preLen frames and wraps within the frame count.
                int p = _prePos - _preLen; if (p < 0) p += preLen2;
                inL = _preBuf[p * 2]; inR = inL;                 // both sides read the left line
                if (++_prePos >= preLen2) _prePos = 0;
            }

            double accL = 0, accR = 0;
            // Parallel combs are summed per side.
            for (int i = 0; i <= 7; i++)
            {
                accL += _combL[i].Process(inL, _feedback, _damp1, _damp2);
                accR += _combR[i].Process(inR, _feedback, _damp1, _damp2);
            }
            // The sum then passes through the allpasses in series, and the low cut comes after.
            for (int i = 0; i <= 3; i++) { accL = _apL[i].Process(accL); accR = _apR[i].Process(accR); }
            accL = _lowCutL.Process(accL);
            accR = _lowCutR.Process(accR);

            double dryL = left, dryR = right;
            // Each output takes its own side at wet1, the other side at wet2, and the untouched
            // input at the dry level.
            left = accL * _wet1 + accR * _wet2 + dryL * _dry;
            right = accR * _wet1 + accL * _wet2 + dryR * _dry;
        }

        public override double TailSeconds
        {
            get
            {
                // 60 dB decay at the comb feedback, one loop taken as 1400 samples at 44.1 kHz.
                double loop = 1400.0 / 44100 * Math.Log(0.001) / Math.Log(Math.Max(0.01, _feedback));
                return Math.Min(15, loop + _s.PreDelayMs / 1000 + 0.2);
            }
        }

        // Freeverb filtered comb: buffer[index] is the output; the stored sample is damp2*out + damp1*store.
        private class Comb
        {
            public double[] Buffer;
            public int Index;
            public double Store;
            public double Process(double input, double feedback, double damp1, double damp2)
            {
                // The output is the sample written one buffer length ago.
                double output = Buffer[Index];
                // A one-pole low-pass inside the loop. With damp1 = 0, no high frequencies are
                // lost per pass.
                Store = output * damp2 + Store * damp1;
                Buffer[Index] = input + Store * feedback;
                if (++Index >= Buffer.Length) Index = 0;
                return output;
            }
        }

        /// <summary>
        /// Freeverb allpass with a fixed feedback of 0.5. It smears the comb output in time without
        /// shaping its overall level.
        /// </summary>
        private class Allpass
        {
            public double[] Buffer;
            public int Index;
            public double Process(double input)
            {
                double buf = Buffer[Index];
                double output = -input + buf;
                // The buffer keeps the input plus half of the delayed sample, and the output is
                // the delayed sample minus the input.
                Buffer[Index] = input + buf * 0.5;
                if (++Index >= Buffer.Length) Index = 0;
                return output;
            }
        }
    }
}
