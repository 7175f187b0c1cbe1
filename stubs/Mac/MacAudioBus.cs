// Stand-in for the macOS Core Audio (AUHAL) output bus, which can't run here: no audio device is
// opened. The bus mixes its inputs and pulls them at the real-time pace of its sample rate, as the
// Windows bus's dummy pump does (Playback.cs), so every cue keeps its timing, silently.
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace VellaVia.Mac.Audio;

/// <summary>The show's one output: every playing sound is an input of its mixer.</summary>
public sealed class MacAudioBus : IDisposable
{
    private readonly MixingSampleProvider _mixer;
    private readonly SpeakerTest _test = new();
    private Thread? _pump;
    private volatile bool _run;

    public MacAudioBus(string? deviceUid, int channels)
    {
        DeviceUid = deviceUid ?? "";
        RequestedChannels = channels;
        // The stand-in device has as many outputs as are asked for.
        Channels = Math.Max(1, channels);
        _mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels)) { ReadFully = true };
        _run = true;
        _pump = new Thread(Pump) { IsBackground = true, Name = "VellaVia silent clock", Priority = ThreadPriority.AboveNormal };
        _pump.Start();
        Log.Info("Audio output opened: " + Description);
    }

    /// <summary>The device asked for; "" is the system default.</summary>
    public string DeviceUid { get; }
    public int RequestedChannels { get; }
    public int Channels { get; }
    public int SampleRate => 48000;
    public bool IsOpen => _run;
    public string Description => $"{(DeviceUid.Length == 0 ? MacAudioDevices.DefaultOutputName() : DeviceUid)} · {SampleRate / 1000.0:0.#} kHz · {Channels} ch";
    /// <summary>Why the layout doesn't fit the device; null when it does.</summary>
    public string? LayoutProblem => Channels < RequestedChannels
        ? $"The output has {Channels} channels; the speaker layout needs {RequestedChannels}." : null;

    /// <summary>The bus is being replaced or closed: its sounds finish.</summary>
    internal event Action? Closing;

    /// <summary>Mixes a source in, adapted to the bus's channels and rate; returns what was added.</summary>
    public ISampleProvider AddInput(ISampleProvider input)
    {
        ISampleProvider s = input;
        if (s.WaveFormat.Channels != Channels || s.WaveFormat.Encoding != WaveFormatEncoding.IeeeFloat)
            s = new ChannelMap(s, Channels, -1);
        if (s.WaveFormat.SampleRate != SampleRate) s = new WdlResamplingSampleProvider(s, SampleRate);
        _mixer.AddMixerInput(s);
        return s;
    }

    public void RemoveInput(ISampleProvider? input)
    {
        if (input != null) _mixer.RemoveMixerInput(input);
    }

    /// <summary>Plays a (mono) source on one output of the layout.</summary>
    public void PlayPreview(ISampleProvider source, SpeakerLayout layout, int channel)
    {
        if (channel < 0 || channel >= Math.Min(Channels, Speakers.ChannelCount(layout))) return;
        AddInput(new ChannelMap(source, Channels, channel));
    }

    /// <summary>Sounds every output of the layout, then each in turn. Null when it started, else why not.</summary>
    public string? TestSpeakers(SpeakerLayout layout, float levelDb)
    {
        _test.LevelDb = levelDb;
        return _test.Start(-1, layout, new AvaloniaDispatcher(), -1);
    }

    private void Pump()
    {
        // Whole 10 ms chunks, paced by the stopwatch so sleep jitter doesn't drift.
        int chunk = SampleRate / 100;
        var buf = new float[chunk * Channels];
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long done = 0;
        while (_run)
        {
            long want = (long)(sw.Elapsed.TotalSeconds * SampleRate);
            while (done + chunk <= want && _run)
            {
                try { _mixer.Read(buf, 0, buf.Length); }
                catch (Exception ex) { Log.Warn("Silent clock: a sound failed.", ex); }
                done += chunk;
            }
            Thread.Sleep(4);
        }
    }

    public void Dispose()
    {
        if (!_run) return;
        _run = false;
        _test.Dispose();
        try { Closing?.Invoke(); } catch (Exception ex) { Log.Warn("Ending sounds on the old output failed.", ex); }
        _pump?.Join(500);
        _pump = null;
        Log.Info("Audio output closed.");
    }

    /// <summary>Any channel count to the bus's width: mono on the first two outputs (or on one
    /// chosen output), wider sources channel by channel.</summary>
    private sealed class ChannelMap : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly int _in, _out, _only;
        private float[] _buf = Array.Empty<float>();

        public ChannelMap(ISampleProvider source, int channels, int only)
        {
            _source = source;
            _in = source.WaveFormat.Channels;
            _out = channels;
            _only = only;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, channels);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            int frames = count / _out;
            if (_buf.Length < frames * _in) _buf = new float[frames * _in];
            int got = _source.Read(_buf, 0, frames * _in) / _in;
            Array.Clear(buffer, offset, got * _out);
            for (int f = 0; f < got; f++)
            {
                int o = offset + f * _out;
                if (_only >= 0) buffer[o + _only] = _buf[f * _in];
                else if (_in == 1) { buffer[o] = _buf[f]; if (_out > 1) buffer[o + 1] = _buf[f]; }
                else for (int c = 0; c < Math.Min(_in, _out); c++) buffer[o + c] = _buf[f * _in + c];
            }
            return got * _out;
        }
    }
}
