using NAudio.Wave;

namespace VellaVia;

/// <summary>
/// One playing cue — the heart of playback. It runs the cue's <see cref="CueChain"/> (region,
/// passes, fades, keyframes, effects, level), routes it to the speaker layout and plays it on an
/// output opened through <see cref="IAudioOutputs"/>. <see cref="Finished"/> is raised once, when
/// the output has ended (run out, stopped or panicked), on the thread the output reports on.
/// </summary>
public sealed class Voice : IDisposable
{
    private readonly CueChain _chain;
    private readonly Router _router;
    private readonly IPlaybackOutput _output;
    private int _totalPasses;
    private double _panicEnd = double.PositiveInfinity;   // total seconds at which a panic's fade ends
    private int _finished;
    private bool _disposed;

    /// <summary>Raised when a cue's routing asks for outputs the speaker layout doesn't have.</summary>
    public static event Action<string>? OutputProblem;

    /// <summary>Raised once when the voice has ended: ran out, stopped or panicked.</summary>
    public event EventHandler? Finished;

    /// <param name="startOffsetSec">Where in the pass to start, seconds.</param>
    /// <param name="deviceNumber">The output device; <see cref="AudioPlatform.PreviewOnMain"/> puts a preview on the main output.</param>
    /// <param name="outputs">The outputs to play on; null takes <see cref="AudioPlatform.Outputs"/>.</param>
    public Voice(CueItem cue, MasterBus master, DuckRole role, double startOffsetSec, int deviceNumber,
        SpeakerLayout layout, IAudioOutputs? outputs)
    {
        Cue = cue;
        _totalPasses = cue.Passes;
        // As recorded only where there are speakers for it: on stereo the file is folded down.
        bool native = Speakers.ChannelCount(layout) > 2 && ChannelLayouts.PlaysNative(cue) && Features.Multichannel;
        _chain = CueChain.Build(cue, master, role, startOffsetSec, _totalPasses, native);
        try
        {
            _router = new Router(this, layout, native);
            var outs = outputs ?? AudioPlatform.Outputs ?? throw new InvalidOperationException("No audio output is set up.");
            // Show cues play on the main output; a preview on its own device, unless sent to the main one.
            bool main = role != DuckRole.Preview || deviceNumber == AudioPlatform.PreviewOnMain;
            _output = outs.Open(_router, deviceNumber == AudioPlatform.PreviewOnMain ? -1 : deviceNumber, main);
        }
        catch
        {
            (_chain.Source as IDisposable)?.Dispose();
            throw;
        }
        _output.Stopped += OnOutputStopped;
        if (Problem(cue, layout, native) is { } problem) OutputProblem?.Invoke(problem);
    }

    public CueItem Cue { get; }
    /// <summary>The engine playing this voice · its mirror hears the voice's own commands.</summary>
    public AudioEngine? Owner { get; set; }

    /// <summary>Which pass is playing, 1-based.</summary>
    public int CurrentPass => _chain.Playback.CurrentPass;
    /// <summary>How many passes the cue plays; 0 loops forever (until a devamp is released).</summary>
    public int TotalPasses => _totalPasses;
    public bool DevampReleased { get; private set; }
    /// <summary>Stopped or panicked by the operator · its follow doesn't fire.</summary>
    public bool EndedByUser { get; private set; }
    /// <summary>Stopped outright · no longer counts as playing.</summary>
    public bool StoppedByUser { get; private set; }
    /// <summary>The follow already fired (early, or from the tail), so the end doesn't fire it again.</summary>
    public bool FollowFired { get; set; }
    /// <summary>The audio has ended and effect tails are still ringing.</summary>
    public bool InTail => _chain.Fx.InTail;
    public bool IsPaused { get; private set; }
    /// <summary>A devamp holding in its loop until released.</summary>
    public bool IsVamping => Cue.Mode == CueMode.Devamp && !DevampReleased && !StoppedByUser && _finished == 0;
    /// <summary>Fading out to its end after a panic.</summary>
    public bool Panicked { get; private set; }

    /// <summary>Position within the current pass.</summary>
    public TimeSpan Elapsed => TimeSpan.FromSeconds(_chain.Playback.ElapsedSeconds);
    /// <summary>Length of one pass.</summary>
    public TimeSpan Length => TimeSpan.FromSeconds(_chain.Playback.PassSeconds);
    /// <summary>The playhead in the file's own time.</summary>
    public double FilePositionSeconds => _chain.Playback.FileStartSeconds;
    /// <summary>Time played across all passes (from the start point of the first).</summary>
    public double TotalElapsedSeconds => (CurrentPass - 1) * _chain.Playback.PassSeconds + _chain.Playback.ElapsedSeconds;
    /// <summary>Where the voice ends: every pass, or the end of a panic's fade; infinite for a loop with no end yet.</summary>
    public double TotalLengthSeconds
        => Math.Min(_panicEnd, _totalPasses == 0 ? double.PositiveInfinity : _totalPasses * _chain.Playback.PassSeconds);
    /// <summary>The transport and panic fades as a gain right now (1 when neither runs).</summary>
    public float FadeGain => _chain.Level.CurrentFadeGain;

    public void Play() => _output.Play();

    /// <summary>Starts the cue over from its first pass, gapless. False when it has ended, is
    /// ending, or was released · there's nothing running to restart.</summary>
    public bool Restart()
    {
        if (_finished != 0 || StoppedByUser || Panicked || DevampReleased || _chain.Fx.SourceEnded) return false;
        Owner?.MirrorVoice("voiceRestart", Cue);
        if (IsPaused) Resume(0);
        _chain.Playback.Restart();
        FollowFired = false;
        return true;
    }

    /// <summary>Starts on a later pass · before <see cref="Play"/>.</summary>
    public void StartAtPass(int pass) => _chain.Playback.StartAtPass(pass);

    /// <summary>Fades the cue down and holds it where it is.</summary>
    public void Pause(double fade = 0)
    {
        if (IsPaused || _finished != 0) return;
        Owner?.MirrorVoice("voicePause", Cue, fade);
        IsPaused = true;
        _router.Pause(fade);
        if (fade <= 0) _output.Pause();
    }

    /// <summary>Carries on from where the cue was held, fading back up.</summary>
    public void ResumePlayback(double fade = 0)
    {
        if (!IsPaused || _finished != 0) return;
        Owner?.MirrorVoice("voiceResume", Cue, fade);
        Resume(fade);
    }

    private void Resume(double fade)
    {
        IsPaused = false;
        _router.Resume(fade);
        if (_output.State == PlaybackState.Paused) _output.Play();
    }

    /// <summary>Fades the cue to silence and ends it; a paused cue, already silent, ends at once.</summary>
    public void Panic(double fadeSec)
    {
        if (_finished != 0) return;
        Owner?.MirrorVoice("voicePanic", Cue, fadeSec);
        if (!Panicked)
        {
            Panicked = true;
            EndedByUser = true;
            _panicEnd = TotalElapsedSeconds + Math.Max(0, fadeSec);
        }
        if (IsPaused) _output.Stop();
        else _chain.Level.BeginFadeOut(fadeSec);
    }

    /// <summary>Stops the cue now.</summary>
    public void StopPlayback()
    {
        if (StoppedByUser || _finished != 0) return;
        Owner?.MirrorVoice("voiceStop", Cue);
        StoppedByUser = true;
        EndedByUser = true;
        _output.Stop();
    }

    /// <summary>Ends the cue as if its audio had run out · its follow fires as usual.</summary>
    public void EndNaturally()
    {
        if (_finished != 0) return;
        Owner?.MirrorVoice("voiceEnd", Cue);
        _output.Stop();
    }

    /// <summary>Lets a devamp (or any endless loop) finish the pass it's on, then end.</summary>
    public void ReleaseDevamp()
    {
        if (DevampReleased || _finished != 0) return;
        Owner?.MirrorVoice("releaseDevamp", Cue);
        DevampReleased = true;
        int last = _chain.Playback.ReleaseLoop();
        if (last > 0) _totalPasses = last;
    }

    /// <summary>Per-tick housekeeping: a voice held silent by a pause fade lets its output rest.</summary>
    public void Service()
    {
        if (_router.Holding && _output.State == PlaybackState.Playing) _output.Pause();
    }

    private void OnOutputStopped(Exception? error)
    {
        if (error != null) Log.Error($"Playback of \"{Cue.DisplayName}\" stopped with an error.", error);
        if (Interlocked.Exchange(ref _finished, 1) == 0) Finished?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>What the layout can't play of this cue's routing, or null.</summary>
    private static string? Problem(CueItem cue, SpeakerLayout layout, bool native)
    {
        int width = Speakers.ChannelCount(layout);
        if (width <= 2) return null;
        string name = Speakers.LayoutNames[(int)layout].Split('(')[0].Trim();
        if (native)
            return cue.Channels > width ? $"\"{cue.DisplayName}\" has {cue.Channels} channels and {name} has {width}: the others aren't heard." : null;
        var r = cue.Routing ?? new CueRouting();
        int need = r.Mode == RoutingMode.SingleOutput ? r.Channel + 1 : r.Mode == RoutingMode.Panner ? 0 : r.Channel + 2;
        return need > width ? $"\"{cue.DisplayName}\" is routed to output {need}, which {name} doesn't have: it plays on the first outputs instead." : null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _output.Stopped -= OnOutputStopped;
        _output.Dispose();
        (_chain.Source as IDisposable)?.Dispose();
    }

    /// <summary>
    /// The voice's last stage: spreads the cue over the layout's outputs by its routing (read
    /// live, gliding across each block when it changes) and holds silent while paused. On a stereo
    /// layout the cue passes through as it is.
    /// </summary>
    private sealed class Router : ISampleProvider
    {
        private readonly Voice _voice;
        private readonly SpeakerLayout _layout;
        private readonly bool _native;
        private readonly int _in, _out;
        private readonly object _gate = new();
        private float[] _buf = Array.Empty<float>();
        private double[] _gains, _target;      // [output * _in + input]
        private object? _key;                  // the routing the target was made for
        private bool _pauseAsked;
        private volatile bool _holding;

        public Router(Voice voice, SpeakerLayout layout, bool native)
        {
            _voice = voice;
            _layout = layout;
            _native = native;
            _in = voice._chain.Output.WaveFormat.Channels;
            _out = Speakers.ChannelCount(layout);
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(voice._chain.Output.WaveFormat.SampleRate, _out);
            _gains = new double[_out * _in];
            _target = new double[_out * _in];
            // As recorded: each channel on its own output, for as many as there are.
            if (native) for (int ch = 0; ch < Math.Min(_in, _out); ch++) _gains[ch * _in + ch] = _target[ch * _in + ch] = 1;
        }

        public WaveFormat WaveFormat { get; }
        public bool Holding => _holding;

        public void Pause(double fade)
        {
            lock (_gate)
            {
                _pauseAsked = true;
                _voice._chain.Level.RampTransport(0, fade);
                if (fade <= 0) _holding = true;
            }
        }

        public void Resume(double fade)
        {
            lock (_gate)
            {
                _pauseAsked = false;
                _holding = false;
                _voice._chain.Level.RampTransport(1, fade);
            }
        }

        public int Read(float[] buffer, int offset, int count)
        {
            if (_holding) { Array.Clear(buffer, offset, count); return count; }
            int got;
            if (_in == _out && !_native) got = _voice._chain.Output.Read(buffer, offset, count);
            else
            {
                int frames = count / _out;
                if (_buf.Length < frames * _in) _buf = new float[frames * _in];
                frames = _voice._chain.Output.Read(_buf, 0, frames * _in) / _in;
                if (!_native) Retarget();
                for (int i = 0; i < frames; i++)
                {
                    double t = (i + 1) / (double)frames;
                    for (int o = 0; o < _out; o++)
                    {
                        double v = 0;
                        for (int c = 0; c < _in; c++)
                        {
                            int k = o * _in + c;
                            v += (_gains[k] + (_target[k] - _gains[k]) * t) * _buf[i * _in + c];
                        }
                        buffer[offset + i * _out + o] = (float)v;
                    }
                }
                Array.Copy(_target, _gains, _gains.Length);
                got = frames * _out;
            }
            // A pause fade that has reached silence holds from the next block on.
            lock (_gate) if (_pauseAsked && _voice._chain.Level.TransportGain <= 0) _holding = true;
            return got;
        }

        /// <summary>Remakes the target gains when the cue's routing has changed.</summary>
        private void Retarget()
        {
            var r = _voice.Cue.Routing ?? new CueRouting();
            object key = (r.Mode, r.Channel, r.X, r.Y, r.Width, r.LfeLevel, r.UseCenter);
            if (key.Equals(_key)) return;
            bool first = _key == null;
            _key = key;
            Array.Clear(_target, 0, _target.Length);
            if (r.Mode == RoutingMode.Panner)
            {
                double lx = 0, rx = 0;
                Speakers.StereoPoints(r, ref lx, ref rx);
                var gl = Speakers.PointGains(_layout, lx, r.Y, r.UseCenter);
                var gr = Speakers.PointGains(_layout, rx, r.Y, r.UseCenter);
                for (int o = 0; o < _out; o++)
                {
                    bool lfe = Speakers.IsLfe(_layout, o);
                    _target[o * 2] = lfe ? 0.5 * r.LfeLevel : gl[o];
                    _target[o * 2 + 1] = lfe ? 0.5 * r.LfeLevel : gr[o];
                }
            }
            else if (r.Mode == RoutingMode.SingleOutput)
            {
                // Both sides summed onto one output; one the layout lacks falls back to the first.
                int c = r.Channel >= 0 && r.Channel < _out ? r.Channel : 0;
                _target[c * 2] = _target[c * 2 + 1] = 0.5;
            }
            else
            {
                // A pair (and "as recorded" for a cue that can't play so here): left, then right.
                int c = r.Channel >= 0 && r.Channel + 1 < _out ? r.Channel : 0;
                _target[c * 2] = 1;
                _target[(c + 1) * 2 + 1] = 1;
            }
            // The first block starts on its gains rather than gliding up from silence.
            if (first) Array.Copy(_target, _gains, _gains.Length);
        }
    }
}
