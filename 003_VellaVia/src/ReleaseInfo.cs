namespace VellaVia;

/// <summary>
/// One release on offer: its version, date, download address, checksum and size.
/// </summary>
public sealed class ReleaseInfo
{
    /// <summary>
    /// Text starts empty rather than null, so it can be read without a null check.
    /// </summary>
    public string Version { get; set; } = "";
    public DateTime ReleasedOn { get; set; }
    public string DownloadUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long SizeBytes { get; set; }
}
