using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VellaVia;

/// <summary>
/// Asks the update server (AppSettings.UpdateServerUrl) whether a newer VellaVia is on offer for this
/// copy, and downloads a release, checked against its SHA-256. The check never throws for an
/// unreachable server, a timeout or an unreadable answer: each sets NetworkError and a message.
/// </summary>
public static class UpdateClient
{
    static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The update server's address; empty means none.</summary>
    static string ServerUrl => (AppSettings.Current?.UpdateServerUrl ?? "").Trim().TrimEnd('/');

    /// <summary>
    /// POSTs {key, machineId, appVersion, platform} to /api/v1/update; the answer is an
    /// <see cref="UpdateCheckResult"/> in JSON (status "update_available" or "up_to_date", coverage, message,
    /// notes, updatesUntil, renewUrl, latest and latestCovered releases).
    /// </summary>
    public static async Task<UpdateCheckResult> CheckAsync()
    {
        if (ServerUrl.Length == 0)
            return new UpdateCheckResult { NetworkError = true, Message = "The update server couldn't be reached (no update server is set)." };
        var body = new Dictionary<string, string>
        {
            ["key"] = AppSettings.Current?.LicenseKey ?? "",
            ["machineId"] = MachineIdentity.IdHex(),
            ["appVersion"] = BuildInfo.Version,
            // The Windows program runs on .NET Framework, the Mac program on .NET.
#if NETFRAMEWORK
            ["platform"] = "windows",
#else
            ["platform"] = "mac",
#endif
        };
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(ServerUrl + "/api/v1/update", content, cts.Token).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var result = JsonSerializer.Deserialize<UpdateCheckResult>(text, Json);
            if (result != null && result.Status.Length > 0) return result;
            return new UpdateCheckResult { NetworkError = true, Message = $"The update server answered with an error ({(int)response.StatusCode})." };
        }
        catch (HttpRequestException ex)
        {
            return new UpdateCheckResult { NetworkError = true, Message = "The update server couldn't be reached (" + ex.Message + ")." };
        }
        catch (OperationCanceledException)
        {
            return new UpdateCheckResult { NetworkError = true, Message = "The update server didn't answer in time." };
        }
        catch (JsonException)
        {
            return new UpdateCheckResult { NetworkError = true, Message = "The update server's answer couldn't be read." };
        }
    }

    /// <summary>
    /// Downloads a release into the temp folder's "VellaVia updates", reporting the fraction done, and
    /// returns its path once its SHA-256 matches the release's. Throws when it can't be downloaded or doesn't match.
    /// </summary>
    public static async Task<string> DownloadAsync(ReleaseInfo release, IProgress<double>? progress, CancellationToken cancel)
    {
        var folder = Path.Combine(Path.GetTempPath(), "VellaVia updates");
        Directory.CreateDirectory(folder);
        var name = ShowReport.SafeName(Path.GetFileName(new Uri(release.DownloadUrl).AbsolutePath), "VellaVia " + release.Version);
        var file = Path.Combine(folder, name);
        var temp = file + ".partial";
        using (var response = await Http.GetAsync(release.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            long total = response.Content.Headers.ContentLength ?? release.SizeBytes, done = 0;
            using var from = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var to = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            int n;
            while ((n = await from.ReadAsync(buffer, 0, buffer.Length, cancel).ConfigureAwait(false)) > 0)
            {
                await to.WriteAsync(buffer, 0, n, cancel).ConfigureAwait(false);
                done += n;
                if (total > 0) progress?.Report(Math.Min(1, done / (double)total));
            }
        }
        string hash;
        using (var sha = SHA256.Create())
        using (var read = File.OpenRead(temp))
            hash = Convert.ToHexString(sha.ComputeHash(read));
        if (!string.Equals(hash, release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(temp);
            throw new InvalidDataException("The download didn't match its checksum, so it was deleted.");
        }
        if (File.Exists(file)) File.Delete(file);
        File.Move(temp, file);
        return file;
    }
}
