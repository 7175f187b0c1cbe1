using System.Windows.Forms;
using NAudio.Wave;

namespace VellaVia
{
    // The waveform editor's edit modes.
    public enum WaveEditMode { Trim, Volume, Pan, Osc, Midi, Dmx }

} // namespace VellaVia
