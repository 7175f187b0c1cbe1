/*
 * Maps a MIDI note number to a note name plus octave, so note 60 gives C4.
 */
namespace VellaVia
{
    /// <summary>MIDI note-number → name.</summary>
    public static class MidiNames
    {
        private static readonly string[] Names = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
        /// <summary>
        /// Notes outside 0–127 give "?", and note 0 gives C-1.
        /// </summary>
        public static string NoteName(int note) { return note < 0 || note > 127 ? "?" : Names[note % 12] + ((note / 12) - 1); }
    }
}
