using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VellaVia
{
    /// <summary>
    /// Talks to the VellaVia license server.
    ///
    /// Each call states the machine id. Every answer either grants or refuses: a valid licence
    /// bound to this machine, or an error with a reason. A network failure never grants access
    /// by itself — the caller decides what an unreachable server means in its own state.
    /// </summary>
    public static class LicenseClient
    {
        /// <summary>
        /// One client is shared by every call. A request running past 15 s ends in
        /// TaskCanceledException, which PostAsync reports as "didn't answer in time".
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>This build's version as plain "1.0.0" (ProductVersion carries a "+commit" suffix).</summary>
        public static string AppVersion() =>
            Application.ProductVersion.Split('+')[0];

        /// <summary>
        /// Bind this machine to a key (first activation). On success the reply's Token is
        /// the licence document.
        /// </summary>
        public static System.Threading.Tasks.Task<LicenseReply> ActivateAsync(string key) =>
            PostAsync("/api/v1/activate", new Dictionary<string, string>
            {
                { "key", key },
                { "machineId", MachineIdentity.IdHex() },
                { "machineName", MachineIdentity.ComputerName() },
                { "appVersion", AppVersion() }
            });

        /// <summary>
        /// Re-check a bound key for this machine and this version. On success the reply
        /// carries a fresh Token.
        /// </summary>
        public static System.Threading.Tasks.Task<LicenseReply> CheckAsync(string key) =>
            PostAsync("/api/v1/check", new Dictionary<string, string>
            {
                { "key", key },
                { "machineId", MachineIdentity.IdHex() },
                { "appVersion", AppVersion() }
            });

        /// <summary>Free this machine's seat so the key can be used elsewhere.</summary>
        public static System.Threading.Tasks.Task<LicenseReply> DeactivateAsync(string key) =>
            PostAsync("/api/v1/deactivate", new Dictionary<string, string>
            {
                { "key", key },
                { "machineId", MachineIdentity.IdHex() }
            });

        static async System.Threading.Tasks.Task<LicenseReply> PostAsync(string path, Dictionary<string, string> body)
        {
            // ManageUrl starts from the built-in value, so every failure path still carries one.
            // The server's value replaces it only when it is non-empty.
            var reply = new LicenseReply { ManageUrl = Licensing.ManageUrl };
            try
            {
                string json = JsonSerializer.Serialize(body);
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await Http.PostAsync(Licensing.ServerUrl + path, content).ConfigureAwait(false))
                {
                    // A 429 is answered before the body is read. It is flagged as a network error,
                    // so the caller treats it like an unreachable server, not a refusal.
                    if (response.StatusCode == HttpStatusCode.TooManyRequests)
                    {
                        reply.NetworkError = true;
                        reply.Message = "The license server is busy. Wait a few minutes and try again.";
                        return reply;
                    }

                    // The body is parsed whatever the HTTP status, so a refusal sent with a 4xx
                    // code still yields its status and message.
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    using (JsonDocument doc = JsonDocument.Parse(text))
                    {
                        JsonElement root = doc.RootElement;
                        reply.Status = Str(root, "status");
                        reply.Message = Str(root, "message");
                        reply.Token = Str(root, "token");
                        reply.Licensee = Str(root, "licensee");
                        string manage = Str(root, "manageUrl");
                        if (manage.Length > 0)
                        {
                            reply.ManageUrl = manage;
                        }
                        JsonElement machines;
                        if (root.TryGetProperty("machines", out machines) && machines.ValueKind == JsonValueKind.Array)
                        {
                            foreach (JsonElement m in machines.EnumerateArray())
                            {
                                string stamp = Str(m, "lastSeen");
                                DateTime? seen = null;
                                DateTime parsed;
                                // lastSeen is read as UTC, and a stamp with no offset is assumed
                                // to be UTC. A missing or unparseable stamp leaves LastSeenUtc
                                // null; the machine is still listed.
                                if (DateTime.TryParse(stamp, CultureInfo.InvariantCulture,
                                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
                                {
                                    seen = parsed;
                                }
                                reply.Machines.Add(new LicenseMachine { Name = Str(m, "name"), LastSeenUtc = seen });
                            }
                        }
                        // An answer with no status is a server that isn't ours (or a proxy page) — treat it as unusable.
                        if (reply.Status.Length == 0)
                        {
                            reply.NetworkError = true;
                            reply.Message = "The license server answered with an error (" + (int)response.StatusCode + ").";
                        }
                    }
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
        /// Returns "" for a missing property, a non-string value (e.g. "status": 5), or an element
        /// that isn't an object. Callers therefore test Length and never see null.
        /// </summary>
        static string Str(JsonElement el, string name)
        {
            JsonElement v;
            return el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out v) && v.ValueKind == JsonValueKind.String
                ? (v.GetString() ?? "")
                : "";
        }

        // ── Offline: a request -> activation file round trip ──────────────────────
        //
        // For a machine with no route to the server. The request file carries the same
        // {key, machineId, machineName, appVersion} the HTTP calls send; the answer is a
        // file whose Token grants the licence exactly as an HTTP activation would.

        /// <summary>
        /// The request file for offline activation: everything the HTTP call would send,
        /// in a file the email/upload path can carry. It is an activation REQUEST, not a
        /// licence — it grants nothing by itself.
        /// </summary>
        public static string OfflineRequestText(string key)
        {
            // The "format" marker tells this request apart from an activation file. "created" is
            // an ISO 8601 round-trip UTC stamp.
            return JsonSerializer.Serialize(new Dictionary<string, string>
            {
                { "format", "vellavia-activation-request" },
                { "key", key },
                { "machineId", MachineIdentity.IdHex() },
                { "machineName", MachineIdentity.ComputerName() },
                { "appVersion", AppVersion() },
                { "created", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) }
            }, new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Lift the licence document out of an activation file the server produced.
        /// Returns null with `problem` set when the file is not one of ours.
        /// </summary>
        public static string TokenFromActivationFile(string text, out string problem)
        {
            problem = null;
            try
            {
                // Null text is parsed as "", which throws JsonException and is reported below as
                // not an activation file.
                using (JsonDocument doc = JsonDocument.Parse(text ?? ""))
                {
                    // The format must match exactly, so a request file
                    // ("vellavia-activation-request") fed back in is refused here.
                    if (Str(doc.RootElement, "format") != "vellavia-activation")
                    {
                        problem = "That isn't a VellaVia activation file. Use the file the license website gave you (it ends in .vellavia-activation).";
                        return null;
                    }
                    string token = Str(doc.RootElement, "token");
                    // A token that is missing or not a string also lands here, because Str returns
                    // "" for both.
                    if (token.Length == 0)
                    {
                        problem = "The activation file is empty.";
                        return null;
                    }
                    return token;
                }
            }
            catch (JsonException)
            {
                problem = "That isn't a VellaVia activation file.";
                return null;
            }
        }
    }
}
