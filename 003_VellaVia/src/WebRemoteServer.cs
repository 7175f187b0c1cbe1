/*
 * Runs a small HTTP/1.1 server straight on a TCP listener, one request per connection. A
 * background thread accepts connections and hands each to the thread pool, where Serve reads the
 * request line, headers and body and Answer routes it. The page at "/" is served openly, while
 * every /api/ call must carry the current PIN. The script file is streamed from disk, and every
 * other call goes through a host delegate run on the UI thread by OnUi, with a 5-second wait. The
 * _listener field is the shared state: Start and Stop replace or clear it, and each accept loop
 * runs only while its own listener is still the one stored there.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace VellaVia;

/// <summary>
/// The phone and tablet remote: a small HTTP server on a port of every address of this computer. It
/// serves the remote's page at "/" and answers the page's calls through the host's handlers, each
/// run on the UI thread. Every call under /api/ needs the PIN in an X-Pin header:
/// GET /api/state, POST /api/command (body to RunCommand), GET /api/peaks?… (query to GetPeaks),
/// GET /api/script, GET /api/script/state, GET /api/script/file, POST /api/script/fire.
/// </summary>
public sealed class WebRemoteServer : IDisposable
{
    /// <summary>
    /// Every host delegate runs through this dispatcher; OnUi checks IsAvailable before posting to
    /// it.
    /// </summary>
    private readonly IUiDispatcher _ui;
    /// <summary>
    /// Null while stopped. Each Listen loop compares its own listener with this field to know
    /// whether it is still the live one.
    /// </summary>
    private TcpListener? _listener;

    public WebRemoteServer(IUiDispatcher ui) => _ui = ui;

    /// <summary>The show's state as JSON.</summary>
    public Func<string>? GetState { get; set; }
    /// <summary>A command body ({"osc": address, "args": […]} or {"rh": action, "value": n}) → the JSON answer.</summary>
    public Func<string, string>? RunCommand { get; set; }
    /// <summary>A query string (n, from, to) → the open rehearsal's waveform as JSON.</summary>
    public Func<string, string>? GetPeaks { get; set; }
    /// <summary>
    /// The page reads kind, title, text, fileId, marks and hiddenPages from this JSON; kind "none"
    /// hides the script section.
    /// </summary>
    public Func<string>? GetScriptInfo { get; set; }
    /// <summary>The script file the remote may download; "" for none.</summary>
    public Func<string>? GetScriptPath { get; set; }
    /// <summary>
    /// The JSON the page's marks() reads: cues, hits, next, playing and paused, the last three
    /// holding cue ids.
    /// </summary>
    public Func<string>? GetScriptState { get; set; }
    /// <summary>
    /// Takes the POST body, such as {"action":"cue","id":…} from the page, and returns the JSON
    /// answer.
    /// </summary>
    public Func<string, string>? ScriptFire { get; set; }

    /// <summary>The PIN a call must carry; changing it logs out every phone.</summary>
    public string Pin { get; set; } = "";
    /// <summary>
    /// The port last passed to Start; Stop leaves it as it was.
    /// </summary>
    public int Port { get; private set; }
    public bool IsRunning => _listener != null;

    /// <summary>Listens on the port, in place of any earlier one. Throws when the port can't be had.</summary>
    public void Start(int port)
    {
        // Stopping first clears _listener, so an earlier loop's identity check fails and that loop
        // ends.
        Stop();
        var listener = new TcpListener(IPAddress.Any, port);
        // When the port can't be bound this throws, after the old listener is already stopped, and
        // leaves _listener null.
        listener.Start();
        _listener = listener;
        Port = port;
        // A background thread doesn't keep the process alive. It is given its own listener so it
        // can tell when it has been replaced.
        new Thread(() => Listen(listener)) { IsBackground = true, Name = "VellaVia web remote" }.Start();
    }

    public void Stop()
    {
        // Clearing the field before stopping means the loop, woken by the failing accept, finds
        // itself replaced and exits.
        var listener = _listener;
        _listener = null;
        listener?.Stop();
    }

    public void Dispose() => Stop();

    /// <summary>Six digits.</summary>
    public static bool IsValidPin(string pin) => pin != null && pin.Length == 6 && pin.All(c => c >= '0' && c <= '9');

    public static string NewPin()
    {
        // Four random bytes read as an unsigned int, then taken modulo 1,000,000 and zero-padded:
        // 42 gives "000042", so the result always passes IsValidPin.
        var bytes = new byte[4];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        return (BitConverter.ToUInt32(bytes, 0) % 1000000).ToString("D6");
    }

    /// <summary>The addresses a phone on the same network opens, one per network address of this computer.</summary>
    public static List<string> Addresses(int port) =>
        NetworkAdapterInfo.GetAll().Select(a => $"http://{a.Address}:{port}").ToList();

    private void Listen(TcpListener listener)
    {
        // Loops only while this listener is the stored one, so a restart or Stop ends it.
        while (ReferenceEquals(_listener, listener))
        {
            TcpClient client;
            // Any accept failure goes back to the check, which after Stop ends the loop rather
            // than retrying forever.
            try { client = listener.AcceptTcpClient(); }
            catch { continue; }
            // Each connection gets a pool thread, so a slow phone doesn't hold up the next accept.
            ThreadPool.QueueUserWorkItem(_ => Serve(client));
        }
    }

    private void Serve(TcpClient client)
    {
        // Disposing the client on every return path closes the connection, which the Connection:
        // close header promises.
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                // A read that stalls for 10 s throws IOException, which the first catch below
                // drops without an answer.
                stream.ReadTimeout = 10000;
                // "GET /api/state HTTP/1.1" splits into method, target and version; a line with
                // fewer than two parts closes without a reply.
                string[] request = ReadLine(stream).Split(' ');
                if (request.Length < 2) return;
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Reads header lines until the blank one. ReadLine also gives "" at end of stream,
                // which ends the loop too; a repeated header keeps its last value.
                for (string line; (line = ReadLine(stream)).Length > 0;)
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
                // A missing or unparsable Content-Length counts as 0, and the Math.Max below turns
                // a negative one into an empty body.
                int length = headers.TryGetValue("Content-Length", out var cl) && int.TryParse(cl, out int n) ? n : 0;
                // A body over 1 << 20 (1,048,576 bytes) is refused with 413 before any of it is
                // read.
                if (length > 1 << 20) { Send(stream, 413, Error("too big")); return; }
                var body = new byte[Math.Max(0, length)];
                // Reads until the body is full. If the stream ends early, the method returns
                // without answering.
                for (int got = 0, r; got < body.Length; got += r)
                    if ((r = stream.Read(body, got, body.Length - got)) <= 0) return;
                // The method is upper-cased so "get" still matches the route table, and the body
                // is decoded as UTF-8.
                Answer(stream, request[0].ToUpperInvariant(), request[1], headers, Encoding.UTF8.GetString(body));
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException) { }
            catch (Exception ex) { Log.Warn("Web remote: a request failed.", ex); }
        }
    }

    private void Answer(Stream stream, string method, string target, Dictionary<string, string> headers, string body)
    {
        // "/api/peaks?n=300" gives path "/api/peaks" and query "n=300"; with no '?' the query is
        // "".
        int q = target.IndexOf('?');
        string path = q >= 0 ? target.Substring(0, q) : target, query = q >= 0 ? target.Substring(q + 1) : "";
        // The page needs no PIN, so a phone can load the login form.
        if (method == "GET" && (path == "/" || path == "/index.html")) { Send(stream, 200, Page, "text/html; charset=utf-8"); return; }
        if (!path.StartsWith("/api/")) { Send(stream, 404, Error("not found")); return; }
        // A Pin that isn't six digits, the empty default included, refuses every call. Otherwise
        // the header must equal it exactly.
        if (!IsValidPin(Pin) || !headers.TryGetValue("X-Pin", out var pin) || pin != Pin) { Send(stream, 401, Error("wrong PIN")); return; }
        // The script file bypasses the JSON path and is streamed straight from disk; only its path
        // is fetched on the UI thread.
        if (method == "GET" && path == "/api/script/file")
        {
            string? file = OnUi(GetScriptPath);
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) { Send(stream, 404, Error("no script")); return; }
            using var from = File.OpenRead(file);
            // The content type is "application/pdf" only for a .pdf extension and octet-stream
            // otherwise; the length is the file's size.
            WriteHead(stream, 200, Path.GetExtension(file).ToLowerInvariant() == ".pdf" ? "application/pdf" : "application/octet-stream", from.Length);
            from.CopyTo(stream);
            return;
        }
        // The closures capture the body or query so that every handler takes no arguments. A
        // delegate the host hasn't set gives null, and so a 404.
        Func<string>? handler = (method, path) switch
        {
            ("GET", "/api/state") => GetState,
            ("POST", "/api/command") => RunCommand == null ? null : () => RunCommand(body),
            ("GET", "/api/peaks") => GetPeaks == null ? null : () => GetPeaks(query),
            ("GET", "/api/script") => GetScriptInfo,
            ("GET", "/api/script/state") => GetScriptState,
            ("POST", "/api/script/fire") => ScriptFire == null ? null : () => ScriptFire(body),
            _ => null,
        };
        if (handler == null) { Send(stream, 404, Error("not found")); return; }
        string? json = OnUi(handler);
        // OnUi returns null when the UI is gone, the handler threw or 5 s passed; each of these
        // becomes 503.
        if (json == null) Send(stream, 503, Error("VellaVia didn't answer"));
        else Send(stream, 200, json);
    }

    /// <summary>Runs a handler on the UI thread and waits for it; null when the UI is gone, the handler failed or took over 5 s.</summary>
    private string? OnUi(Func<string>? handler)
    {
        // With no handler or no UI, nothing is posted and the caller answers 503.
        if (handler == null || !_ui.IsAvailable) return null;
        // Bridges the UI thread's result back to this pool thread, which blocks on it below.
        var done = new TaskCompletionSource<string?>();
        _ui.Post(() =>
        {
            try { done.TrySetResult(handler()); }
            catch (Exception ex) { Log.Warn("Web remote: a request failed.", ex); done.TrySetResult(null); }
        });
        // On timeout the posted handler may still run later; its result is set on a task nobody
        // reads.
        return done.Task.Wait(5000) ? done.Task.Result : null;
    }

    /// <summary>
    /// Error("too big") gives {"ok":false,"error":"too big"}, the shape the page's r.ok and r.error
    /// checks read.
    /// </summary>
    private static string Error(string text) => "{\"ok\":false,\"error\":\"" + text + "\"}";

    private static void Send(Stream stream, int status, string text, string type = "application/json; charset=utf-8")
    {
        // Content-Length has to count UTF-8 bytes, not characters, so the text is encoded before
        // the head is written.
        var bytes = Encoding.UTF8.GetBytes(text);
        WriteHead(stream, status, type, bytes.Length);
        stream.Write(bytes, 0, bytes.Length);
    }

    private static void WriteHead(Stream stream, int status, string type, long length)
    {
        // The reason phrase is "OK" for 200 and "Error" for anything else. The no-store header
        // makes the 700 ms state polling fetch fresh data each time.
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status == 200 ? "OK" : "Error")}\r\nContent-Type: {type}\r\n" +
            $"Content-Length: {length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
        stream.Write(head, 0, head.Length);
    }

    /// <summary>One header line, without its line end.</summary>
    private static string ReadLine(Stream stream)
    {
        var line = new StringBuilder();
        // Reads byte by byte up to '\n', dropping every '\r'. Each byte becomes one char, and end
        // of stream ends the line.
        for (int b; (b = stream.ReadByte()) >= 0 && b != '\n';)
        {
            // A line over 8192 characters throws IOException, which Serve drops without a reply.
            if (line.Length > 8192) throw new IOException("Header line too long.");
            if (b != '\r') line.Append((char)b);
        }
        return line.ToString();
    }

    /// <summary>The remote's page: the PIN, then the show's state with GO, PAUSE, STOP, DIM, PANIC, the cues and the quick hits;
    /// the rehearsal (its actions, and the waveform from /api/peaks) and the script (its file, and its cue buttons fired through
    /// /api/script/fire, lit from /api/script/state), each showing the program's own answer where the state doesn't allow it.</summary>
    private const string Page = """
<!doctype html><html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<title>VellaVia remote</title><style>
body{font:16px system-ui,sans-serif;background:#16161a;color:#eee;margin:0;padding:10px}
button{font:inherit;padding:14px 10px;margin:3px 0;border:0;border-radius:6px;background:#34343c;color:#eee}
#go{background:#2a8a3e;font-size:32px;width:100%}#go:disabled{opacity:.4}.row{display:flex;gap:6px}.row button{flex:1}
#out{float:right;padding:6px 10px}.list button{display:block;width:100%;text-align:left}.next{outline:2px solid #3a7bd5}
.playing{background:#2a5a3e}.paused{background:#7a5a1a}.off{opacity:.4}#msg,#rhmsg,#scmsg{color:#f77}input{font:inherit;padding:10px}
.wrap{display:flex;flex-wrap:wrap;gap:6px}canvas,iframe,img{width:100%;background:#222;border:0}iframe{height:70vh;background:#fff}pre{white-space:pre-wrap}
</style></head><body>
<div id="login"><h2>VellaVia remote</h2><input id="pin" inputmode="numeric" placeholder="PIN" size="8">
<label><input type="checkbox" id="keep" checked> Remember on this device</label><p><button onclick="login()">Log in</button></p><p id="lmsg"></p></div>
<div id="main" hidden><button id="out" onclick="logout()">Log out</button><b id="show"></b> <span id="state"></span>
<p id="now"></p><p id="next"></p><button id="go" onclick="cmd('/playlist/go')">GO</button>
<div class="row"><button id="pause" onclick="cmd(st.state=='paused'?'/playlist/resume':'/playlist/pause')">PAUSE</button>
<button onclick="cmd('/playlist/stop')">STOP</button><button id="dim" onclick="cmd('/playlist/dim')">DIM</button>
<button onclick="cmd('/playlist/panic')">PANIC</button></div><p id="msg"></p>
<h3>Cues</h3><div id="cues" class="list"></div><h3>Quick hits</h3><div id="hits" class="list"></div>
<h3>Rehearsal</h3><p id="rhmsg"></p><div id="rhon" hidden><p id="rhnow"></p><canvas id="wave" width="600" height="80"></canvas>
<div id="rhb" class="wrap"></div><p><input id="rhv" inputmode="decimal" size="6" value="0"></p><div id="rhvb" class="wrap"></div></div>
<h3>Script</h3><p id="scmsg"></p><div id="scon" hidden><div id="doc"></div><div id="marks" class="list"></div></div></div>
<script>
var pin=localStorage.pin||sessionStorage.pin||'',st={},shown='',timer=null,rhOn,scOn,tick=0,peaks=[],pkey='',sinfo={},sfile='',url,sshown='';
function $(i){return document.getElementById(i)}
function api(p,b){return fetch('/api/'+p,{method:b?'POST':'GET',headers:{'X-Pin':pin},body:b?JSON.stringify(b):undefined})
 .then(function(r){if(r.status==401){logout('Wrong PIN, or it was changed.');throw 0}return r.json()})}
function cmd(a){api('command',{osc:a}).then(function(r){$('msg').textContent=r.ok?'':(r.error||'Not done');refresh()}).catch(function(){})}
function login(){pin=$('pin').value.trim();(($('keep').checked)?localStorage:sessionStorage).pin=pin;start()}
function logout(why){pin='';delete localStorage.pin;delete sessionStorage.pin;clearInterval(timer);$('main').hidden=true;$('login').hidden=false;$('lmsg').textContent=why||''}
function start(){api('state').then(function(s){$('login').hidden=true;$('main').hidden=false;show(s);clearInterval(timer);timer=setInterval(refresh,700)}).catch(function(){})}
function refresh(){api('state').then(show).catch(function(){})}
function t(s){s=Math.max(0,Math.round(s||0));return Math.floor(s/60)+':'+('0'+s%60).slice(-2)}
function btn(p,text,f){var b=document.createElement('button');b.textContent=text;b.onclick=f;$(p).appendChild(b);return b}
function said(p){return function(r){$(p).textContent=r.ok?'':(r.error||'Not done')}}
function rh(a,x){x=x||{};x.rh=a;api('command',x).then(said('rhmsg')).then(refresh).catch(function(){})}
'play pause toggle stop fromin toout markin markout looptoggle whole rampstart rampstop ramptoggle close'.split(' ').forEach(function(a){btn('rhb',a,function(){rh(a)})});
'open cue,open hit,seek,in,out,loop,speed,pitch,volume,pan,speedby,pitchby,volumeby,panby,rampstep,ramploops,rampmode'.split(',').forEach(function(a){
 btn('rhvb',a,function(){var v=+$('rhv').value,p=a.split(' '),x={value:v};if(p[1]){x={};x[p[1]]=Math.round(v)}rh(p[0],x)})});
function wave(){var c=$('wave'),x=c.getContext('2d'),r=st.rehearsal||{},w=c.width,h=c.height,d=r.dur||1;x.clearRect(0,0,w,h);if(!r.ready)return;
 x.fillStyle='#2a3a5a';x.fillRect(r.in/d*w,0,(r.out-r.in)/d*w,h);x.fillStyle='#9ab';
 peaks.forEach(function(p,i){x.fillRect(i*w/peaks.length,h/2*(1-p),Math.max(1,w/peaks.length),h*p)});x.fillStyle='#f44';x.fillRect(r.pos/d*w,0,2,h)}
function script(){api('script').then(function(i){var none=i.kind=='none';sinfo=i;$('scon').hidden=none;$('scmsg').textContent=none?i.title+(i.text?' — '+i.text:''):'';
 if(none)sfile='';if(none||i.fileId==sfile)return;sfile=i.fileId;
 fetch('/api/script/file',{headers:{'X-Pin':pin}}).then(function(r){if(!r.ok){sfile='';return r.json().then(said('scmsg'))}return r.blob().then(function(b){
  var d=$('doc'),e=document.createElement(i.kind=='text'?'pre':i.kind=='image'?'img':'iframe');d.innerHTML='';d.appendChild(e);if(url)URL.revokeObjectURL(url);
  if(i.kind=='text')b.text().then(function(x){e.textContent=x});else e.src=url=URL.createObjectURL(b)})})}).catch(function(){})}
function marks(ss){var cs={},key,items=((sinfo.marks||{}).items||[]).filter(function(m){return m&&m.type=='cue'&&(sinfo.hiddenPages||[]).indexOf(m.page|0)<0})
 .sort(function(a,b){return (a.page|0)-(b.page|0)||a.y-b.y||a.x-b.x});(ss.cues||[]).forEach(function(c){cs[c.id]=c});(ss.hits||[]).forEach(function(h){h.hit=1;cs[h.id]=h});
 key=JSON.stringify([items,ss]);if(key==sshown)return;sshown=key;$('marks').innerHTML='';
 items.forEach(function(m){var c=cs[m.id];if(!c)return;btn('marks','p.'+(m.page|0)+'  '+(c.hit?'⚡ '+c.name:(c.container?'':c.num+'. ')+c.name),function(){
  api('script/fire',{action:c.hit?'hit':'cue',id:m.id}).then(said('scmsg')).catch(function(){})})
  .className=(m.id==ss.next?'next':'')+((ss.playing||[]).indexOf(m.id)>=0?' playing':'')+((ss.paused||[]).indexOf(m.id)>=0?' paused':'')})}
function item(text,cls,a){var b=document.createElement('button');b.textContent=text;b.className=cls;b.onclick=function(){cmd(a)};return b}
function show(s){st=s;$('show').textContent=s.show;$('state').textContent=s.state+(s.dim?' · dim':'');$('go').disabled=!!s.goLocked;
 $('pause').textContent=s.state=='paused'?'RESUME':'PAUSE';$('dim').className=s.dim?'paused':'';
 $('now').textContent=s.current?'Now: '+s.current.n+'. '+s.current.name+'  '+t(s.current.elapsed)+' / -'+t(s.current.remaining):'';
 $('next').textContent=s.next?'Next: '+s.next.n+'. '+s.next.name:'';
 if(s.rehearsalAllowed!==rhOn){rhOn=s.rehearsalAllowed;$('rhon').hidden=!rhOn;$('rhmsg').textContent='';if(!rhOn)rh('close')}
 var r=s.rehearsal||{};$('rhnow').textContent=r.ready?r.name+'  '+t(r.pos)+' / '+t(r.dur)+'  in '+t(r.in)+' out '+t(r.out)+(r.loop?' · loop':'')+
  '  speed '+r.speed+' pitch '+r.pitch+' volume '+r.volume+' pan '+r.pan:(r.name||'No rehearsal open');if(!r.ready)pkey='';
 if(r.ready&&r.name+r.dur!=pkey)api('peaks?n=300').then(function(p){peaks=p.peaks||[];pkey=peaks.length?r.name+r.dur:'';wave()}).catch(function(){});wave();
 if(s.script!==scOn||(s.script&&++tick%15==0)){scOn=s.script;script()}if(s.script)api('script/state').then(marks).catch(function(){});
 var key=JSON.stringify([s.cues,s.hits]);if(key==shown)return;shown=key;$('cues').innerHTML='';$('hits').innerHTML='';
 (s.cues||[]).forEach(function(c){$('cues').appendChild(item(c.n+'. '+c.name,(c.state||'')+(c.next?' next':'')+(c.disabled?' off':''),'/cue/'+c.n+'/go'))});
 (s.hits||[]).forEach(function(h){$('hits').appendChild(item(h.name,(h.playing?'playing':'')+(h.disabled?' off':''),'/hit/'+h.i))})}
if(pin)start();
</script></body></html>
""";
}
