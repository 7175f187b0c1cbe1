using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace VellaVia;

/// <summary>One machine seat on a buyer's Pro licence.</summary>
public sealed class LicenseMachine
{
    public string Name { get; set; } = "";
    public DateTime? LastSeenUtc { get; set; }
}

/// <summary>The server's answer to an activation, deactivation or reset request.</summary>
public sealed class LicenseReply
{
    /// <summary>"ok" on success.</summary>
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    public string? Token { get; set; }
    public string? Licensee { get; set; }
    public string ManageUrl { get; set; } = "";
    public List<LicenseMachine> Machines { get; set; } = new();
    /// <summary>True when the server couldn't be reached at all (as opposed to an answer).</summary>
    public bool NetworkError { get; set; }

    /// <summary>
    /// Case-sensitive compare. A reply with Status left at its default, such as a network error, is
    /// not ok.
    /// </summary>
    public bool IsOk => Status == "ok";
}
