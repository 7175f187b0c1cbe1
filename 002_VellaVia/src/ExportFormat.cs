namespace VellaVia
{
    // The audio formats an export can write.
    public enum ExportFormat { Wav16, Wav24, Mp3, M4a, Wma, Flac }
}
