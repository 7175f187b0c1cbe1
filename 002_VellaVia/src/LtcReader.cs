using System;
using System.Windows.Forms;
using NAudio.Wave;

namespace VellaVia
{
    /// <summary>
    /// Linear/Longitudinal Timecode read from an audio input and decoded to SMPTE
    /// frames, for external sync.
    ///
    /// The input is captured as 16-bit samples at 48 kHz; the chosen channel is handed
    /// sample by sample to the decoder, and every frame it completes is raised on the
    /// owner window's thread.
    /// </summary>
    public class LtcReader : IDisposable
    {
        const int SampleRate = 48000;

        readonly Control _owner;
        WaveInEvent _waveIn;
        LtcDecoder _decoder;
        int _channel;       // which channel of the input is the LTC
        int _channels;      // channels actually open (1 or 2)
        /// <summary>
        /// Written on the capture thread and read and reset by TakePeak.
        /// </summary>
        float _peak;        // loudest sample since the last TakePeak — the dropout display

        /// <summary>A decoded frame, marshalled onto the window's own thread.</summary>
        public event Action<TimecodeValue> FrameDecoded;

        public LtcReader(Control owner)
        {
            _owner = owner;
        }

        public bool IsRunning
        {
            get { return _waveIn != null; }
        }

        /// <summary>Signal level since the last call, 0–1; reading resets it.</summary>
        public float TakePeak()
        {
            float p = _peak;
            _peak = 0f;
            return p;
        }

        /// <summary>
        /// Start reading the named input's `channel` (0 = left, 1 = right).
        /// Returns an error line when it can't open, null on success.
        /// </summary>
        public string Start(string deviceName, int channel)
        {
            Stop();
            if (string.IsNullOrWhiteSpace(deviceName))
            {
                return "Choose an audio input for LTC.";
            }
            int index = AudioDevices.FindInput(deviceName);
            if (index < 0)
            {
                return "LTC input \"" + deviceName + "\" isn't connected.";
            }

            // Clamped to 0 or 1. On a mono input it is ignored, because the offset is then 0.
            _channel = Math.Max(0, Math.Min(1, channel));
            // A new decoder per Start, so bit state from the previous stream does not carry over.
            _decoder = new LtcDecoder(SampleRate);
            // Stereo first, then mono: a mono interface has no second channel, and a
            // stereo-only request would leave every mono input refusing to start.
            string lastError = null;
            foreach (int tryChannels in new int[] { 2, 1 })
            {
                var waveIn = new WaveInEvent
                {
                    DeviceNumber = index,
                    WaveFormat = new WaveFormat(SampleRate, 16, tryChannels),
                    BufferMilliseconds = 20
                };
                try
                {
                    waveIn.DataAvailable += OnData;
                    // _channels is set before recording starts, because OnData reads it as soon as
                    // the first buffer arrives.
                    _channels = tryChannels;
                    waveIn.StartRecording();
                    _waveIn = waveIn;
                    return null;
                }
                catch (Exception ex)
                {
                    waveIn.DataAvailable -= OnData;
                    waveIn.Dispose();
                    // Only the mono attempt's error is reported; the stereo failure just leads to
                    // the mono try.
                    if (tryChannels == 1)
                    {
                        lastError = "Couldn't open LTC input \"" + deviceName + "\": " + ex.Message;
                    }
                    // else: fall back to mono and try again
                }
            }
            return lastError;
        }

        public void Stop()
        {
            WaveInEvent waveIn = _waveIn;
            // _waveIn is cleared first, so IsRunning turns false and a second Stop returns early.
            _waveIn = null;
            if (waveIn == null)
            {
                return;
            }
            // The handler is detached before stopping, so no further buffers reach the decoder.
            waveIn.DataAvailable -= OnData;
            try
            {
                waveIn.StopRecording();
            }
            catch
            {
                // device gone — nothing to stop
            }
            waveIn.Dispose();
        }

        void OnData(object sender, WaveInEventArgs e)
        {
            LtcDecoder decoder = _decoder;
            if (decoder == null)
            {
                return;
            }
            // Each sample frame is 16-bit per channel. Stereo is 4 bytes with the right channel at
            // offset 2; mono is 2 bytes at offset 0.
            int frameBytes = 2 * _channels;
            int offset = _channels == 2 ? _channel * 2 : 0;
            float peak = _peak;
            // A partial frame at the end of a buffer is skipped.
            for (int i = 0; i + frameBytes <= e.BytesRecorded; i += frameBytes)
            {
                // Scaled to about -1..1: -32768 gives -1.0, and 32767 gives just under 1.
                float sample = BitConverter.ToInt16(e.Buffer, i + offset) / 32768f;
                float amp = Math.Abs(sample);
                if (amp > peak)
                {
                    peak = amp;
                }
                TimecodeValue tc;
                if (decoder.Process(sample, out tc))
                {
                    Post(tc);
                }
            }
            // The peak carries across buffers, so it keeps growing until TakePeak resets it.
            _peak = peak;
        }

        void Post(TimecodeValue tc)
        {
            // BeginInvoke needs a live handle, so frames decoded before the window exists or after
            // it closes are dropped.
            if (_owner.IsDisposed || !_owner.IsHandleCreated)
            {
                return;
            }
            try
            {
                _owner.BeginInvoke(new Action(() =>
                {
                    Action<TimecodeValue> handler = FrameDecoded;
                    if (handler != null)
                    {
                        handler(tc);
                    }
                }));
            }
            catch (InvalidOperationException)
            {
                // window closing between the check and the marshal
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
