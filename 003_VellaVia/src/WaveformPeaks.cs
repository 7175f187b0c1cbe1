/*
 * Reduces a whole audio file to a fixed number of bins for the waveform display. The file is read
 * in blocks, and each bin holds the largest absolute sample value of the frames mapped to it,
 * across all channels. The result has bins entries, all zero for an empty file.
 */
using System;
using NAudio.Wave;

namespace VellaVia
{
    /// <summary>Computes a peak-amplitude overview of an audio file for the waveform display.</summary>
    public static class WaveformPeaks
    {
        public static float[] Compute(string fileName, int bins)
        {
            using var reader = new ExactAudioReader(fileName);
            int ch = reader.WaveFormat.Channels;
            long frames = reader.Length / reader.WaveFormat.BlockAlign;
            var peaks = new float[bins];
            if (frames <= 0) return peaks;

            // At least one frame per bin. A file shorter than bins frames fills only its leading
            // bins.
            double secondsPerBin = Math.Max(1.0, frames / (double)bins);
            var buf = new float[ch * 16384];
            long frame = 0;
            while (true)
            {
                int got = reader.Read(buf, 0, buf.Length);
                if (got <= 0) break;
                for (int i = 0; i < got; i++)
                {
                    long f = frame + i / ch;
                    // The frame maps to its nearest bin, clamped to the last. For 1000 frames in
                    // 10 bins, frame 140 goes to bin 1 and frame 960 rounds to 10, which is
                    // clamped to 9.
                    int b = (int)Math.Round(Math.Min(bins - 1, f / secondsPerBin));
                    float a = Math.Abs(buf[i]);
                    if (a > peaks[b]) peaks[b] = a;
                }
                frame += got / ch;
            }
            return peaks;
        }
    }
}
