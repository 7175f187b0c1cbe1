namespace VellaVia
{
    // Which timecode goes out.
    public enum TimecodeOutMode { Off, Mtc, Ltc, Both, Internal }
}
