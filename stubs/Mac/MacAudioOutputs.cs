// Stand-in for the macOS playback outputs over the Core Audio bus (see MacAudioBus.cs): every
// sound is an input of the one bus, which here runs on its silent real-time clock.
using NAudio.Wave;

namespace VellaVia.Mac.Audio;

/// <summary>The Mac's outputs: every voice, previews included, plays on the bus.</summary>
public sealed class MacAudioOutputs : IAudioOutputs
{
    private readonly MacAudioBus _bus;

    public MacAudioOutputs(MacAudioBus bus) => _bus = bus;

    public bool HasMainBus => true;

    public IPlaybackOutput Open(ISampleProvider source, int deviceNumber, bool useMain, int latencyMs = 100)
        => new BusVoice(_bus, source);

    /// <summary>One sound on the bus: paused it gives silence, and its end is reported once.</summary>
    private sealed class BusVoice : IPlaybackOutput, ISampleProvider
    {
        private const int Playing = 0, Paused = 1, Finished = 2;
        private readonly MacAudioBus _bus;
        private readonly ISampleProvider _source;
        private readonly SynchronizationContext? _ui;
        private ISampleProvider? _input;
        private int _mode, _raised;

        public BusVoice(MacAudioBus bus, ISampleProvider source)
        {
            _bus = bus;
            _source = source;
            // Stopped is raised on the thread that made the voice.
            _ui = SynchronizationContext.Current;
            bus.Closing += OnClosing;
        }

        public event Action<Exception?>? Stopped;
        public WaveFormat WaveFormat => _source.WaveFormat;

        public PlaybackState State => Volatile.Read(ref _mode) switch
        {
            Paused => PlaybackState.Paused,
            Finished => PlaybackState.Stopped,
            _ => _input != null ? PlaybackState.Playing : PlaybackState.Stopped,
        };

        public void Play()
        {
            if (Volatile.Read(ref _mode) == Finished) return;
            Volatile.Write(ref _mode, Playing);
            _input ??= _bus.AddInput(this);
        }

        public void Pause()
        {
            if (Volatile.Read(ref _mode) == Playing) Volatile.Write(ref _mode, Paused);
        }

        public void Stop()
        {
            Volatile.Write(ref _mode, Finished);
            _bus.RemoveInput(_input);
            End(null);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            switch (Volatile.Read(ref _mode))
            {
                case Paused: Array.Clear(buffer, offset, count); return count;
                case Finished: End(null); return 0;
            }
            int read;
            try { read = _source.Read(buffer, offset, count); }
            catch (Exception ex)
            {
                Log.Error("A sound on the output failed and was stopped.", ex);
                Volatile.Write(ref _mode, Finished);
                End(ex);
                return 0;
            }
            if (read < count) { Volatile.Write(ref _mode, Finished); End(null); }
            return read;
        }

        private void OnClosing() { Volatile.Write(ref _mode, Finished); End(null); }

        private void End(Exception? ex)
        {
            if (Interlocked.Exchange(ref _raised, 1) != 0) return;
            _bus.Closing -= OnClosing;
            if (_ui != null) _ui.Post(_ => Stopped?.Invoke(ex), null);
            else Stopped?.Invoke(ex);
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _raised, 1);
            Volatile.Write(ref _mode, Finished);
            _bus.RemoveInput(_input);
            _bus.Closing -= OnClosing;
        }
    }
}
