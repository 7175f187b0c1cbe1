using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace VellaVia.Mac.Platform;

/// <summary>
/// Serves the vendored Script View web page (VellaVia/wwwroot) over a loopback HTTP port to a
/// native WebKit view, and bridges its postMessage traffic: the page's webview.postMessage(...)
/// calls are POSTed to /host/msg (shaped exactly like the Windows WebView2 messages:
/// {type:'DISPLAY_MSG', command, data} or {type:'DISPLAY_DATA'|'DISPLAY_REGISTER',
/// object_id?, data}) and pushed to the page back over a server-sent-events stream the page
/// reads through a window.chrome.webview shim — so the page code needs no platform knowledge.
/// Loopback only; a per-run token in the URL gates the message bridge.
/// </summary>
public sealed class ScriptPageServer : IDisposable
{
    private readonly HttpListener _http;
    private readonly string _folder;
    private readonly string _token;
    /// <summary>
    /// The queue is unbounded, and Post may be called from any thread. Pump is the only reader.
    /// </summary>
    private readonly BlockingCollection<string> _outbox = new BlockingCollection<string>(new ConcurrentQueue<string>());
    private HttpListenerResponse? _events;
    private readonly object _eventsLock = new object();
    private bool _running;

    public event Action<string>? MessageReceived;     // raw JSON text from the page
    public event Action? PageConnected;              // the page opened its event stream (it's up)
    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}/index.html?t={_token}";

    public ScriptPageServer(string folder)
    {
        // A normalized folder path makes the prefix check in ServeFile compare like with like.
        _folder = Path.GetFullPath(folder);
        // A per-run token in the URL gates the message bridge.
        _token = Guid.NewGuid().ToString("N");
        // Pick a free port, then release and rebind (small race window on loopback is acceptable).
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _http = new HttpListener();
        _http.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _http.Start();
        _running = true;
        new Thread(Listen) { IsBackground = true, Name = "VellaVia Script View server" }.Start();
        new Thread(Pump) { IsBackground = true, Name = "VellaVia Script View events" }.Start();
        // The token is masked so it never reaches the log.
        Log.Info($"Script View page on {Url.Replace(_token, "…")}");
    }

    /// <summary>Push one event to the Script View page (webview.addEventListener('message', …)).</summary>
    public void Post(string json)
    {
        // After Dispose, messages are dropped, because adding after CompleteAdding would throw.
        if (_running) _outbox.Add(json);
    }

    private void Listen()
    {
        while (_running)
        {
            HttpListenerContext ctx;
            try { ctx = _http.GetContext(); }
            catch { if (!_running) break; continue; }
            // Each request gets a pool thread, so the open event stream never blocks other
            // requests.
            ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
        }
    }

    private void Serve(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        try
        {
            var path = Uri.UnescapeDataString(req.Url!.AbsolutePath);
            // Only the /host routes check the token; static files are served without it.
            bool tokenOk = req.QueryString["t"] == _token;
            if (path == "/host/events" && tokenOk)
            {
                // Server-sent events: the page's webview.postMessage replies.
                res.ContentType = "text/event-stream";
                res.Headers["Cache-Control"] = "no-cache";
                res.SendChunked = true;
                HttpListenerResponse? old;
                // The newest event stream replaces the previous one, which is aborted, so a
                // reloaded page takes over delivery.
                lock (_eventsLock) { old = _events; _events = res; }
                try { old?.Abort(); } catch { }
                // This SSE comment line is sent and flushed so the stream opens at once.
                var hello = Encoding.UTF8.GetBytes(": connected\n\n");
                res.OutputStream.Write(hello, 0, hello.Length);
                res.OutputStream.Flush();
                Avalonia.Threading.Dispatcher.UIThread.Post(() => PageConnected?.Invoke());
                // The response stays open with no Close, because Pump writes to it later.
                return;
            }
            if (path == "/host/msg" && tokenOk && req.HttpMethod == "POST")
            {
                string body;
                // The body is read here on the request thread, before the UI thread sees the
                // message.
                using (var sr = new StreamReader(req.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
                Avalonia.Threading.Dispatcher.UIThread.Post(() => MessageReceived?.Invoke(body));
                res.StatusCode = 204;
                res.Close();
                return;
            }
            // Static files from VellaVia/wwwroot.
            ServeFile(path == "/" ? "/index.html" : path, res);
        }
        catch (Exception)
        {
            try { res.Abort(); } catch { }
        }
    }

    private void ServeFile(string path, HttpListenerResponse res)
    {
        var local = Path.GetFullPath(Path.Combine(_folder, path.TrimStart('/')));
        // Appending the separator rejects sibling folders that share the folder's name as a
        // prefix, as well as paths that escape through "..".
        if (!local.StartsWith(_folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(local))
        {
            res.StatusCode = 404;
            res.Close();
            return;
        }
        byte[] bytes;
        if (path == "/index.html")
        {
            // Inject the host bridge shim as the first script in <head>.
            var html = File.ReadAllText(local);
            int head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
            // The shim goes right after "<head>" (6 characters), or at the very start when there
            // is no head tag.
            html = html.Insert(head >= 0 ? head + 6 : 0, Bridge());
            bytes = Encoding.UTF8.GetBytes(html);
        }
        else
        {
            bytes = File.ReadAllBytes(local);
        }
        res.ContentType = ContentType(local);
        res.Headers["Cache-Control"] = "no-cache";
        // The length is taken from the bytes after injection, not from the file size.
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes, 0, bytes.Length);
        res.Close();
    }

    /// <summary>The page-side shim: makes window.chrome.webview behave like the WebView2
    /// bridge the page was written against (postMessage out, message events in).</summary>
    private string Bridge() =>
        "<script>(function(){" +
        "var t=" + JsonSerializer.Serialize(_token) + ";var ls=[];var chain=Promise.resolve();" +
        "var es=new EventSource('/host/events?t='+t);" +
        "es.onmessage=function(e){var d;try{d=JSON.parse(e.data);}catch(x){return;}" +
        "ls.forEach(function(f){f({data:d});});};" +
        "window.chrome=window.chrome||{};" +
        // Posts go out one at a time in order: DISPLAY_DATA must reach the host before the
        // DISPLAY_MSG(Preview) that follows it (as it does over WebView2's ordered pipe).
        "window.chrome.webview={postMessage:function(m){var b=JSON.stringify(m);" +
        "chain=chain.then(function(){return fetch('/host/msg?t='+t,{method:'POST',headers:{'Content-Type':'application/json'},body:b});}).catch(function(){});},addEventListener:function(k,f){if(k==='message')ls.push(f);},removeEventListener:function(){}};" +
        "window.SONUS_MAC=true;})();</script>";

    private static string ContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json",
        ".png" => "image/png",
        ".svg" => "image/svg+xml",
        ".wasm" => "application/wasm",
        ".txt" => "text/plain; charset=utf-8",
        _ => "application/octet-stream",
    };

    private void Pump()
    {
        // Messages queue until the page's event stream is up, then drain in order.
        foreach (var msg in _outbox.GetConsumingEnumerable())
        {
            while (_running)
            {
                HttpListenerResponse? res;
                lock (_eventsLock) res = _events;
                // With no stream yet, the message is held and the loop polls every 50 ms.
                if (res is null) { Thread.Sleep(50); continue; }
                try
                {
                    // A raw newline would end the SSE data field early.
                    var bytes = Encoding.UTF8.GetBytes("data: " + msg.Replace("\n", "\\n") + "\n\n");
                    res.OutputStream.Write(bytes, 0, bytes.Length);
                    res.OutputStream.Flush();
                    break;
                }
                catch { lock (_eventsLock) { if (ReferenceEquals(_events, res)) _events = null; } }
            }
            if (!_running) return;
        }
    }

    public void Dispose()
    {
        _running = false;
        // This ends Pump's consuming loop.
        _outbox.CompleteAdding();
        try { _http.Stop(); _http.Close(); } catch { }
    }
}
