using NAudio.Wave;

namespace VellaVia;

/// <summary>
/// The speaker test: pink noise on the outputs of a speaker layout, played through the main output
/// (<see cref="AudioPlatform.Outputs"/>). One speaker sounds for four seconds; "all speakers" sounds every
/// output at once, then goes round them one at a time. The events come on the UI thread.
/// </summary>
public sealed class SpeakerTest : IDisposable
{
    /// <summary>How long "all speakers" sounds every output at once, before going round them.</summary>
    public const double AllOutputsSeconds = 2;
    private const double EachSeconds = 1.5, OneSeconds = 4;
    private IPlaybackOutput? _output;

    /// <summary>The output now sounding on its own.</summary>
    public event Action<int>? ChannelChanged;
    /// <summary>The test ended: ran out or was stopped.</summary>
    public event EventHandler? Finished;

    public bool IsRunning => _output != null;
    /// <summary>The noise level in dBFS; a change reaches a running test at once.</summary>
    public double LevelDb { get; set; } = -20;

    /// <summary>Starts the test in place of any running one: one channel, or -1 for all of them. Null when it
    /// started, else why not.</summary>
    public string? Start(int deviceNumber, SpeakerLayout layout, IUiDispatcher ui, int channel)
    {
        End();
        if (AudioPlatform.Outputs is not { } outputs) return "No audio output is set up.";
        int channels = Speakers.ChannelCount(layout);
        var steps = new List<(int Channel, double Seconds)>();
        if (channel >= 0) steps.Add((channel, OneSeconds));
        else
        {
            steps.Add((-1, AllOutputsSeconds));
            for (int ch = 0; ch < channels; ch++) steps.Add((ch, EachSeconds));
        }
        IPlaybackOutput output;
        try { output = outputs.Open(new Noise(this, ui, channels, steps), deviceNumber, true); }
        catch (Exception ex)
        {
            Log.Warn("The speaker test couldn't start.", ex);
            return "The speaker test couldn't start: " + ex.Message;
        }
        _output = output;
        output.Stopped += _ => ui.Post(() =>
        {
            if (!ReferenceEquals(_output, output)) return;
            End();
            Finished?.Invoke(this, EventArgs.Empty);
        });
        output.Play();
        return null;
    }

    public void Stop()
    {
        if (_output == null) return;
        End();
        Finished?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => End();

    private void End()
    {
        var output = _output;
        _output = null;
        if (output == null) return;
        try { output.Stop(); }
        catch (Exception ex) { Log.Warn("The speaker test didn't stop cleanly.", ex); }
        output.Dispose();
    }

    /// <summary>The test's noise: pink, on one output or all of them, step after step, at the test's level.</summary>
    private sealed class Noise : ISampleProvider
    {
        private const int Rate = 48000;
        private readonly SpeakerTest _test;
        private readonly IUiDispatcher _ui;
        private readonly int _channels;
        private readonly List<(int Channel, double Seconds)> _steps;
        private readonly Random _random = new();
        private int _step = -1;
        private long _left;
        private float _b0, _b1, _b2;

        public Noise(SpeakerTest test, IUiDispatcher ui, int channels, List<(int Channel, double Seconds)> steps)
        {
            _test = test;
            _ui = ui;
            _channels = channels;
            _steps = steps;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(Rate, channels);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            int frames = count / _channels, done = 0;
            Array.Clear(buffer, offset, frames * _channels);
            // 0.4 leaves headroom for the noise's peaks.
            float gain = (float)(Math.Pow(10, Math.Max(-60, Math.Min(0, _test.LevelDb)) / 20) * 0.4);
            while (done < frames)
            {
                if (_left <= 0)
                {
                    if (++_step >= _steps.Count) break;
                    _left = (long)(_steps[_step].Seconds * Rate);
                    int now = _steps[_step].Channel;
                    if (now >= 0) _ui.Post(() => _test.ChannelChanged?.Invoke(now));
                    continue;
                }
                int ch = _steps[_step].Channel;
                int n = (int)Math.Min(_left, frames - done);
                for (int i = 0; i < n; i++)
                {
                    // Three leaky sums of one white sample tilt it towards pink.
                    float white = (float)(_random.NextDouble() * 2 - 1);
                    _b0 = 0.99765f * _b0 + white * 0.099046f;
                    _b1 = 0.963f * _b1 + white * 0.2965164f;
                    _b2 = 0.57f * _b2 + white * 1.0526913f;
                    float v = (_b0 + _b1 + _b2 + white * 0.1848f) * gain;
                    int at = offset + (done + i) * _channels;
                    if (ch < 0) for (int c = 0; c < _channels; c++) buffer[at + c] = v;
                    else if (ch < _channels) buffer[at + ch] = v;
                }
                done += n;
                _left -= n;
            }
            return done * _channels;
        }
    }
}
