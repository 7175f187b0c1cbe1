namespace VellaVia;

public partial class MainForm
{
    /// <summary>Applies the remote's settings to its server, made the first time with this window's handlers. A missing or
    /// malformed PIN is replaced and saved. Returns the problem, or null.</summary>
    private string? ConfigureWebRemote(AppSettings s)
    {
        _web ??= new WebRemoteServer(new ControlDispatcher(this))
        {
            GetState = RemoteStateJson,
            RunCommand = RemoteCommandJson,
            GetPeaks = RemotePeaksJson,
            GetScriptInfo = RemoteScriptInfoJson,
            GetScriptPath = RemoteScriptPath,
            GetScriptState = RemoteScriptStateJson,
            ScriptFire = RemoteScriptFire,
        };
        // Off stops the server but keeps it for when it is turned on again.
        if (!s.WebRemoteEnabled) { _web.Stop(); return null; }
        if (!WebRemoteServer.IsValidPin((s.WebRemotePin ?? "").Trim())) { s.WebRemotePin = WebRemoteServer.NewPin(); s.Save(); }
        _web.Pin = s.WebRemotePin!.Trim();
        // Running on the same port: only the PIN changes, without a restart.
        if (_web.IsRunning && _web.Port == s.WebRemotePort) return null;
        try
        {
            _web.Start(s.WebRemotePort);
            Log.Info($"Web remote on port {s.WebRemotePort}.");
            return null;
        }
        catch (Exception ex)
        {
            Log.Warn("Web remote couldn't start.", ex);
            return $"Web remote: port {s.WebRemotePort} is in use by another program (choose another in Settings → Remote).";
        }
    }
}
