using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VellaVia;

/// <summary>Reads a pasted YouTube link back into the bits VellaVia needs: the video's canonical address —
/// ready to hand to a WebView2 browser or hold as a setlist cue — and, best-effort, its title via YouTube's
/// public oEmbed endpoint so the cue card can show something better than a raw ID.</summary>
public static class YouTubeLinks
{
    // Every flavour YouTube hands out: watch?v=, youtu.be/, shorts/, embed/, live/, /v/.
    private static readonly Regex IdPattern = new(
        @"(?:youtube\.com/(?:watch\?(?:[^#\s]*&)?v=|shorts/|embed/|live/|v/)|youtu\.be/|youtube-nocookie\.com/embed/)([A-Za-z0-9_-]{11})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// One shared client. After 8 seconds the request is abandoned and FetchTitleAsync returns
    /// null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>The video's own 11-character id, or null if the text isn't a YouTube video at all.</summary>
    public static string? VideoIdOf(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var m = IdPattern.Match(text);
        // Only the first link in the text counts.
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>Every distinct YouTube link pasted into a block of text — a whole setlist's worth, as a
    /// Facebook post or an email pastes it — in the order they appear, each normalised, without repeats.</summary>
    public static List<string> FindLinks(string? text)
    {
        var links = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return links;
        foreach (Match m in IdPattern.Matches(text))
        {
            // Rebuilding the watch address lets the short, embed and watch forms of one video
            // collapse into one entry.
            var url = "https://www.youtube.com/watch?v=" + m.Groups[1].Value;
            if (!links.Contains(url)) links.Add(url);
        }
        return links;
    }

    /// <summary>The video's title, or null if it can't be fetched (offline, unlisted, age-gated).</summary>
    public static async Task<string?> FetchTitleAsync(string url)
    {
        try
        {
            // Escaped because the link rides inside the query string.
            var resp = $"https://www.youtube.com/oembed?format=json&url={Uri.EscapeDataString(url)}";
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(resp));
            return doc.RootElement.TryGetProperty("title", out var t) ? t.GetString() : null;
        }
        catch { return null; }
    }
}
