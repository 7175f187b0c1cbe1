using NAudio.Wave;

namespace VellaVia;

/// <summary>
/// The chain a cue plays through, the same for a voice and for a render: its source (the file,
/// or silence for an empty or YouTube cue), the trimmed region with its passes and fades, the
/// keyframes and effects, then its level, pan, ducking and transport (<see cref="Level"/>).
/// </summary>
public sealed class CueChain
{
    private CueChain(ICueSource source, CuePlaybackProvider playback, CueFxProvider fx, CueOutputProvider level)
    {
        Source = source;
        Playback = playback;
        Fx = fx;
        Level = level;
    }

    /// <summary>The file or silence read · disposed by whoever built the chain.</summary>
    public ICueSource Source { get; }
    public CuePlaybackProvider Playback { get; }
    public CueFxProvider Fx { get; }
    public CueOutputProvider Level { get; }
    /// <summary>The finished cue: stereo, or the file's own channels when it plays as recorded.</summary>
    public ISampleProvider Output => Level;

    /// <param name="startOffsetSec">Where in the pass to start, seconds.</param>
    /// <param name="passes">How many passes to play; 0 loops forever.</param>
    /// <param name="multichannel">Keep a multichannel file's channels (as recorded) instead of folding it to stereo.</param>
    public static CueChain Build(CueItem item, MasterBus master, DuckRole role, double startOffsetSec, int passes, bool multichannel)
    {
        ICueSource source = item.IsEmpty ? new SilenceSource(item.Duration.TotalSeconds) : PreparedSources.Take(item) ?? new FileSource(item.FilePath!);
        // A plain empty cue has no trim: it holds for its whole length.
        double start = item.IsEmpty && !item.IsYouTube ? 0 : item.StartSec;
        var play = new CuePlaybackProvider(source, start, item.EffectiveEndSec, item.FadeInSec, item.FadeOutSec, passes, startOffsetSec);
        bool native = multichannel && source.WaveFormat.Channels > 2;
        var fx = new CueFxProvider(play, item, native);
        return new CueChain(source, play, fx, new CueOutputProvider(fx, item, master, role, native));
    }
}

/// <summary>
/// A cue's keyframes and effects, by file time. The volume and pan keyframes replace the cue's own
/// level and pan, which <see cref="CueOutputProvider"/> applies after this, so they act here as the
/// difference from them. Output is stereo (mono doubled, wider files folded down) unless the cue
/// plays as recorded: then its channels stay and only the volume keyframes apply. Once the source
/// ends, the effects still switched on ring out their tails.
/// </summary>
public sealed class CueFxProvider : ISampleProvider
{
    private readonly CuePlaybackProvider _source;
    private readonly CueItem _cue;
    private readonly int _inCh, _outCh;
    private readonly WaveFormat _format;
    private readonly List<(EffectSettings Settings, StereoEffect Effect)> _effects = new();
    private float[] _in = Array.Empty<float>();
    private long _tailLeft = -1;    // frames of tail still to play; -1 while the source runs
    private double _lastTime;       // file time of the last source frame, for the tail's automation

    public CueFxProvider(CuePlaybackProvider source, CueItem cue, bool native)
    {
        _source = source;
        _cue = cue;
        _inCh = source.WaveFormat.Channels;
        _outCh = native ? _inCh : 2;
        int rate = source.WaveFormat.SampleRate;
        _format = WaveFormat.CreateIeeeFloatWaveFormat(rate, _outCh);
        var fx = cue.Effects;
        if (native || fx == null) return;
        // Only effects switched on at some point are built. Speed is for renders only; pitch goes
        // first and the time effects last, so their tails carry the rest.
        void Add(EffectSettings s, Func<StereoEffect> make) { if (s != null && s.IsEverOn) _effects.Add((s, make())); }
        Add(fx.Pitch, () => new PitchShiftEffect(fx.Pitch, rate));
        Add(fx.ParametricEq, () => new ParamEqEffect(fx.ParametricEq, rate));
        Add(fx.GraphicEq, () => new GraphicEqEffect(fx.GraphicEq, rate));
        Add(fx.Compressor, () => new CompressorEffect(fx.Compressor, rate));
        Add(fx.Delay, () => new DelayEffect(fx.Delay, rate));
        Add(fx.Reverb, () => new ReverbEffect(fx.Reverb, rate));
    }

    public WaveFormat WaveFormat => _format;

    /// <summary>The audio has ended and effect tails are still ringing.</summary>
    public bool InTail => _tailLeft > 0;

    /// <summary>The source has run out (any tail may still be playing).</summary>
    internal bool SourceEnded => _tailLeft >= 0;

    public int Read(float[] buffer, int offset, int count)
    {
        int frames = count / _outCh, done = 0;
        bool bypass = _cue.Effects?.BypassAll ?? true;
        foreach (var e in _effects) e.Effect.Refresh();
        if (_tailLeft < 0)
        {
            int want = frames * _inCh;
            if (_in.Length < want) _in = new float[want];
            done = _source.Read(_in, 0, want) / _inCh;
            Process(buffer, offset, done, bypass);
            if (done < frames)
            {
                // The source has ended: the tail is as long as the longest effect still on.
                double tail = bypass ? 0 : _effects.Where(e => e.Settings.IsOnAt(_lastTime)).Select(e => e.Effect.TailSeconds).DefaultIfEmpty(0).Max();
                _tailLeft = (long)(tail * _format.SampleRate);
            }
        }
        // The tail feeds silence through the effects.
        for (; done < frames && _tailLeft > 0; done++, _tailLeft--)
        {
            double l = 0, r = 0;
            foreach (var e in _effects)
                if (e.Settings.IsOnAt(_lastTime)) e.Effect.ProcessFrame(ref l, ref r);
            buffer[offset + done * 2] = (float)l;
            buffer[offset + done * 2 + 1] = (float)r;
        }
        return done * _outCh;
    }

    private void Process(float[] buffer, int offset, int frames, bool bypass)
    {
        double vol = _cue.VolumeDb, pan = Math.Max(-1, Math.Min(1, _cue.Pan));
        var volKeys = _cue.VolumeEnvelopeOn && _cue.VolumeEnvelope is { Length: > 0 } v ? v : null;
        var panKeys = _outCh == 2 && _cue.PanEnvelopeOn && _cue.PanEnvelope is { Length: > 0 } p ? p : null;
        double[] times = _source.FrameTimes;
        for (int i = 0; i < frames; i++)
        {
            double t = _lastTime = times[i];
            double g = 1;
            if (volKeys != null)
            {
                double db = Envelopes.ValueAt(volKeys, t, vol);
                g = db <= AudioMath.SilenceDb ? 0 : Math.Pow(10, (db - vol) / 20);
            }
            int s = i * _inCh, o = offset + i * _outCh;
            if (_outCh != 2)
            {
                // As recorded: every channel at the keyframe level, nothing else.
                for (int ch = 0; ch < _outCh; ch++) buffer[o + ch] = (float)(_in[s + ch] * g);
                continue;
            }
            double l, r;
            switch (_inCh)
            {
                case 1: l = r = _in[s]; break;
                case 2: l = _in[s]; r = _in[s + 1]; break;
                default:
                    // Folded down as Playback Studio does: centre and surrounds into both sides.
                    l = _in[s] + 0.707 * _in[s + 2];
                    r = _in[s + 1] + 0.707 * _in[s + 2];
                    if (_inCh >= 6) { l += 0.707 * _in[s + 4]; r += 0.707 * _in[s + 5]; }
                    if (_inCh >= 8) { l += 0.5 * _in[s + 6]; r += 0.5 * _in[s + 7]; }
                    l *= 0.6; r *= 0.6;
                    break;
            }
            double gl = g, gr = g;
            if (panKeys != null)
            {
                double k = Math.Max(-1, Math.Min(1, Envelopes.ValueAt(panKeys, t, pan)));
                gl *= Balance(k, -1) / Math.Max(1e-6, Balance(pan, -1));
                gr *= Balance(k, 1) / Math.Max(1e-6, Balance(pan, 1));
            }
            l *= gl;
            r *= gr;
            if (!bypass)
                foreach (var e in _effects)
                    if (e.Settings.IsOnAt(t)) e.Effect.ProcessFrame(ref l, ref r);
            buffer[o] = (float)l;
            buffer[o + 1] = (float)r;
        }
    }

    // The balance law of CueOutputProvider: the side panned toward stays at full level.
    private static double Balance(double pan, int side) => Math.Min(1, 1 + side * pan);
}
