using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;

namespace VellaVia;

/// <summary>What the server said about this copy and what is on offer.</summary>
public sealed class UpdateCheckResult
{
    /// <summary>
    /// True only for exactly "update_available", compared with case, and only when a release came
    /// with it.
    /// </summary>
    public bool UpdateAvailable => Status == "update_available" && Latest != null;
    public string Status { get; set; } = "";
    public string Coverage { get; set; } = "";
    public string Message { get; set; } = "";
    public string Notes { get; set; } = "";
    public DateTime? UpdatesUntil { get; set; }
    public string RenewUrl { get; set; } = "";
    public ReleaseInfo? Latest { get; set; }
    /// <summary>The newest download this licence covers.</summary>
    public ReleaseInfo? LatestCovered { get; set; }
    public bool NetworkError { get; set; }
}
