/*
 * Talks to a license server over HTTP and reads offline activation files. ActivateAsync,
 * CheckAsync and DeactivateAsync each build a small string-to-string JSON object from the key,
 * this machine's id and (for some) its name and the app version, then post it to a path under
 * Licensing.ServerUrl through PostAsync. PostAsync turns an empty server address, a 429, a missing
 * status, and request, timeout and JSON failures into a LicenseReply with NetworkError set and a
 * readable Message. Otherwise Status carries the server's verdict. For machines with no network,
 * OfflineRequestText writes the request as indented JSON, and TokenFromActivationFile reads the
 * signed answer file back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace VellaVia;

public static class LicenseClient
{
    public static string AppVersion() => BuildInfo.Version;

    /// <summary>
    /// Activate is the only online call that also sends the computer name. Deactivate sends no app
    /// version.
    /// </summary>
    public static Task<LicenseReply> ActivateAsync(string key) =>
        PostAsync(Licensing.ServerUrl + "/api/v1/activate", new()
        {
            ["key"] = key,
            ["machineId"] = MachineIdentity.IdHex(),
            ["machineName"] = MachineIdentity.ComputerName(),
            ["appVersion"] = AppVersion(),
        });

    public static Task<LicenseReply> CheckAsync(string key) =>
        PostAsync(Licensing.ServerUrl + "/api/v1/check", new()
        {
            ["key"] = key,
            ["machineId"] = MachineIdentity.IdHex(),
            ["appVersion"] = AppVersion(),
        });

    public static Task<LicenseReply> DeactivateAsync(string key) =>
        PostAsync(Licensing.ServerUrl + "/api/v1/deactivate", new()
        {
            ["key"] = key,
            ["machineId"] = MachineIdentity.IdHex(),
        });

    /// <summary>
    /// One client is shared by every call. When the 15-second timeout runs out, it surfaces as a
    /// TaskCanceledException, which PostAsync reports as "didn't answer in time".
    /// </summary>
    static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    static async Task<LicenseReply> PostAsync(string url, Dictionary<string, string> body)
    {
        var reply = new LicenseReply { ManageUrl = Licensing.ManageUrl };
        // No server address set (AppSettings.LicenseServerUrl): answered as an unreachable server.
        if (Licensing.ServerUrl.Length == 0)
        {
            reply.NetworkError = true;
            reply.Message = "The license server couldn't be reached (no license server is set).";
            return reply;
        }
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(url, content).ConfigureAwait(false);
            // a 429 may come back as HTML or with an empty body, so the limit gets its own wording
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            {
                reply.NetworkError = true;
                reply.Message = "The license server is busy. Wait a few minutes and try again.";
                return reply;
            }

            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A body that isn't JSON, including an empty one, throws JsonException here, which is
            // caught below.
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            reply.Status = Str(root, "status");
            reply.Message = Str(root, "message");
            reply.Token = Str(root, "token");
            reply.Licensee = Str(root, "licensee");
            var mu = Str(root, "manageUrl");
            if (mu.Length > 0) reply.ManageUrl = mu;
            // An entry with a missing or unreadable lastSeen is still listed, with LastSeenUtc
            // null. A time without an offset is taken as UTC, and one with an offset is converted,
            // so 10:00+02:00 becomes 08:00 UTC.
            if (root.TryGetProperty("machines", out var machines) && machines.ValueKind == JsonValueKind.Array)
            {
                foreach (var m in machines.EnumerateArray())
                {
                    DateTime? lastSeen = null;
                    var ls = Str(m, "lastSeen");
                    if (DateTime.TryParse(ls, CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt)) lastSeen = dt;
                    reply.Machines.Add(new LicenseMachine { Name = Str(m, "name"), LastSeenUtc = lastSeen });
                }
            }

            // The JSON was read but had no status string, as in an error body. The server's
            // message is replaced with the HTTP code, for example "(500)".
            if (reply.Status.Length == 0)
            {
                reply.NetworkError = true;
                reply.Message = $"The license server answered with an error ({(int)response.StatusCode}).";
            }
        }
        catch (HttpRequestException ex)
        {
            reply.NetworkError = true;
            reply.Message = "The license server couldn't be reached (" + ex.Message + ").";
        }
        catch (TaskCanceledException)
        {
            reply.NetworkError = true;
            reply.Message = "The license server didn't answer in time.";
        }
        catch (JsonException)
        {
            reply.NetworkError = true;
            reply.Message = "The license server's answer couldn't be read.";
        }
        return reply;
    }

    /// <summary>
    /// Returns "" for a non-object element, an absent property or a non-string value (a number
    /// gives ""), so callers test Length rather than null.
    /// </summary>
    static string Str(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    // ---- offline (air-gapped) activation: request and signed-answer files ----

    public static string OfflineRequestText(string key) => JsonSerializer.Serialize(new Dictionary<string, string>
    {
        ["format"] = "vellavia-activation-request",
        ["key"] = key,
        ["machineId"] = MachineIdentity.IdHex(),
        ["machineName"] = MachineIdentity.ComputerName(),
        ["appVersion"] = AppVersion(),
        ["created"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
    }, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>
    /// Returns the token, or null with problem set; problem stays null only on success. Null text
    /// is parsed as "", which throws and so reads as "not an activation file". The format check is
    /// exact and case-sensitive, so a request file fed back in, whose format is
    /// "vellavia-activation-request", gets the first message.
    /// </summary>
    public static string? TokenFromActivationFile(string text, out string? problem)
    {
        problem = null;
        try
        {
            using var doc = JsonDocument.Parse(text ?? "");
            if (Str(doc.RootElement, "format") != "vellavia-activation")
            {
                problem = "That isn't a VellaVia activation file. Use the file the license website gave you (it ends in .vellavia-activation).";
                return null;
            }
            var token = Str(doc.RootElement, "token");
            if (token.Length == 0) problem = "The activation file is empty.";
            return token.Length == 0 ? null : token;
        }
        catch (JsonException)
        {
            problem = "That isn't a VellaVia activation file.";
            return null;
        }
    }
}
