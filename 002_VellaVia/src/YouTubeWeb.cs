using System.IO;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace VellaVia;

/// <summary>The YouTube IFrame player, driven over messages: every cue is a videoId plus a start and
/// end time, so YouTube plays the clip itself — Chromium's own decoder, resampler and clock — and
/// VellaVia commands play/pause/position/volume. The player runs with the page's own <c>origin</c>
/// parameter.</summary>
public sealed class YouTubeWeb
{
    /// <summary>
    /// Must be the host mapped onto PageFolder, since PreparePlayerPage builds the page address
    /// from it.
    /// </summary>
    public const string HostName = "vellavia.local";

    /// <summary>
    /// Shared by every control, so all of them use one profile in DataFolder and the same browser
    /// arguments.
    /// </summary>
    private static Task<CoreWebView2Environment>? _environment;

    private YouTubeWeb() { }

    public static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VellaVia", "WebView2");

    public static string PageFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VellaVia", "web");

    public static Task<CoreWebView2Environment> GetEnvironmentAsync()
    {
        // A faulted start is retried on the next call. Any other task is reused.
        if (_environment == null || _environment.IsFaulted)
        {
            Directory.CreateDirectory(DataFolder);
            // Autoplay without a user gesture, and no occlusion or background throttling, so the player
            // keeps buffering and playing while its window isn't on top.
            var options = new CoreWebView2EnvironmentOptions(
                "--autoplay-policy=no-user-gesture-required --disable-features=CalculateNativeWinOcclusion " +
                "--disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows");
            // A null browser folder uses the installed WebView2 runtime.
            _environment = CoreWebView2Environment.CreateAsync(null, DataFolder, options);
        }
        return _environment;
    }

    public static async Task<bool> IsSignedInAsync(CoreWebView2 core)
    {
        var cookies = await core.CookieManager.GetCookiesAsync("https://www.youtube.com");
        // Any one of these cookies counts as a signed-in YouTube session in this profile.
        return cookies.Any(c => c.Name == "SAPISID" || c.Name == "__Secure-3PAPISID" || c.Name == "LOGIN_INFO");
    }

    // The controller page: one player in front, a second one behind pre-loading the next YouTube cue
    // muted — it pauses once buffered and posts a "preloaded" message, so GO can swap it to the front at once.
    private const string PlayerHtml = @"<!doctype html>
<html><head><meta charset=""utf-8""><title>VellaVia YouTube</title>
<style>html,body{margin:0;height:100%;background:#000;overflow:hidden}.w{position:absolute;left:0;top:0;width:100%;height:100%;background:#000}</style></head>
<body><div id=""w0"" class=""w"" style=""z-index:2""><div id=""p0""></div></div><div id=""w1"" class=""w"" style=""z-index:1""><div id=""p1""></div></div>
<script>
// Two players: the one in front plays; the one behind pre-loads the next YouTube cue (muted, paused once
// it has buffered) so GO can start it at once by swapping them over.
var P = [null, null], ok = [false, false], active = 0, pending = null, pre = null, readySent = false;
function post(o) { window.chrome.webview.postMessage(JSON.stringify(o)); }
function opts(id, start, end) { var o = { videoId: id, startSeconds: start }; if (end > 0) o.endSeconds = end; return o; }
function show(i) { document.getElementById('w' + i).style.zIndex = 2; document.getElementById('w' + (1 - i)).style.zIndex = 1; }
function make(i) {
  P[i] = new YT.Player('p' + i, {
    width: '100%', height: '100%',
    playerVars: { autoplay: 0, controls: 1, disablekb: 1, rel: 0, playsinline: 1, origin: location.origin },
    events: {
      onReady: function () {
        ok[i] = true;
        if (ok[0] && ok[1] && !readySent) {
          readySent = true; post({ type: 'ready' });
          if (pending) { var q = pending; pending = null; cpLoad(q.id, q.start, q.end, q.vol); }
        }
      },
      onStateChange: function (e) {
        if (pre && pre.idx === i) {
          // Pre-loading: as soon as it starts playing (muted) it has buffered enough, so hold it at the start.
          if (e.data === 1 && !pre.ready) {
            P[i].pauseVideo(); P[i].seekTo(pre.start, true); pre.ready = true;
            post({ type: 'preloaded', id: pre.id });
          }
          return;
        }
        if (i === active) post({ type: 'state', state: e.data, duration: P[i].getDuration() || 0 });
      },
      onError: function (e) {
        if (pre && pre.idx === i) { post({ type: 'preloadfailed', id: pre.id, code: e.data }); pre = null; return; }
        if (i === active) post({ type: 'error', code: e.data });
      }
    }
  });
}
function onYouTubeIframeAPIReady() { make(0); make(1); }
function cpPreload(id, start, end) {
  if (!readySent) return;
  if (pre && pre.id === id && Math.abs(pre.start - start) < 0.05 && pre.end === end) return;
  var s = 1 - active;
  pre = { id: id, start: start, end: end, idx: s, ready: false };
  P[s].mute();
  P[s].loadVideoById(opts(id, start, end));
}
function cpCancelPreload() { if (pre) { var s = pre.idx; pre = null; P[s].stopVideo(); } }
function cpLoad(id, start, end, vol) {
  if (!readySent) { pending = { id: id, start: start, end: end, vol: vol }; return; }
  if (pre && pre.id === id && Math.abs(pre.start - start) < 0.75) {
    // Pre-loaded: swap it to the front and play it straight away.
    var s = pre.idx; pre = null;
    P[active].stopVideo();
    active = s; show(s);
    P[s].unMute(); P[s].setVolume(vol); P[s].playVideo();
    post({ type: 'state', state: 1, duration: P[s].getDuration() || 0 });
    return;
  }
  var a = P[active];
  a.unMute(); a.setVolume(vol);
  a.loadVideoById(opts(id, start, end));
}
function cpPause() { if (readySent) P[active].pauseVideo(); }
function cpPlay() { if (readySent) P[active].playVideo(); }
function cpStop() { if (readySent) P[active].stopVideo(); }
function cpVolume(v) { if (readySent) P[active].setVolume(v); }
function cpSeek(s) { if (readySent) P[active].seekTo(s, true); }
setInterval(function () {
  var a = P[active];
  if (readySent && a && a.getCurrentTime) post({ type: 'time', time: a.getCurrentTime() || 0, duration: a.getDuration() || 0, state: a.getPlayerState() });
}, 250);
</script>
<script src=""https://www.youtube.com/iframe_api""></script>
</body></html>";

    /// <summary>Writes the player page into <see cref="PageFolder"/> and returns its address on the
    /// virtual host. Mapping that host onto the folder gives the player a real origin instead of file://
    /// or data:, which is what YouTube needs to accept the load at all. Writing the page fresh each call
    /// also picks up upgrades.</summary>
    public static string PreparePlayerPage()
    {
        // The page posts JSON text messages. It sends ready once both players have loaded, then
        // state, time every 250 ms, error, preloaded and preloadfailed. Play, pause, stop, seek,
        // volume and preload calls made before ready are dropped. Only the last load is held, and
        // it runs at ready.
        Directory.CreateDirectory(PageFolder);
        // Overwritten on every call.
        File.WriteAllText(Path.Combine(PageFolder, "player.html"), PlayerHtml);
        // A load swaps in the pre-loaded player only when its id matches and its start is within
        // 0.75 s. Otherwise the front player reloads.
        return "https://" + HostName + "/player.html";
    }
}
