using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VellaVia;

// Talks to the Script View web page with JSON messages and does everything for it:
// hands it the script and its notes, reports the running cues, passes on pressed keys
// and buttons, and turns the page's messages into the right run actions. Also answers
// the web remote's questions about the script.
public sealed class ScriptViewHost
{
    private readonly IScriptViewApp _app;
    private readonly ShowRunner _runner;
    private string? _loadedScript;
    // Work (call sheet reading / printing the pages) which may be in flight when
    // the Script View window restarts. Requests not sent yet go out once it's ready;
    // ones already sent are reported as failed.
    private Action<int, int>? _callSheetProgress;
    private Action<JsonElement>? _callSheetDone;
    private JsonObject? _printRequest;
    private Action<int, int>? _printProgress;
    private Action<List<byte[]>, string?>? _printDone;
    private List<byte[]>? _printPages;
    private bool _callSheetSent;
    private bool _printSent;

    public ScriptViewHost(IScriptViewApp app, ShowRunner runner)
    {
        _app = app;
        _runner = runner;
    }

    /// <summary>
    /// Runs on every "ready", after the script and cue state have gone out. A request whose Send
    /// never reached a page is sent now. One already sent was lost with the old page, so it is
    /// reported as failed instead of being sent again.
    /// </summary>
    private void ResumeRequests()
    {
        if (_callSheetDone is not null)
        {
            if (!_callSheetSent) { _callSheetSent = true; Send(new JsonObject { ["type"] = "callsheet" }); }
            else
            {
                // Keep the callback first: only the call-sheet fields are cleared here, so a
                // print request still waiting is left for the block below.
                var done = _callSheetDone;
                _callSheetDone = null; _callSheetProgress = null; _callSheetSent = false;
                // Clone gives an element that does not depend on the parsed document's lifetime.
                done(JsonDocument.Parse("{\"error\":\"Script View restarted while reading the script. Try again; if it keeps happening, the script may be too big to read at once.\"}").RootElement.Clone());
            }
        }
        if (_printDone is not null)
        {
            // The request was kept whole in RequestPrint so that it can be sent again here.
            if (!_printSent) { _printSent = true; Send(_printRequest!); }
            else
            {
                var done = _printDone;
                _printRequest = null; _printDone = null; _printProgress = null; _printPages = null; _printSent = false;
                done(new List<byte[]>(), "Script View restarted while drawing the pages. Try again; if it keeps happening, the script may be too big to print at once.");
            }
        }
    }

    public void CancelRequests()
    {
        _callSheetSent = _printSent = false;
        _callSheetDone = null; _callSheetProgress = null;
        _printRequest = null; _printDone = null; _printProgress = null; _printPages = null;
    }

    // Ask the page to draw the script's pages as pictures (to print); they come back one message per page.
    public void RequestPrint(JsonObject request, Action<int, int> progress, Action<List<byte[]>, string?> done)
    {
        _printRequest = request; _printProgress = progress; _printDone = done;
        // While the page is not ready, Send drops the message. The flag then stays false, so
        // ResumeRequests sends the request once the page says "ready".
        _printPages = []; _printSent = Ready;
        if (Ready) Send(request);
    }

    // The call-sheet text: the page reads the script and answers over several
    // messages (progress, then the result).
    public void RequestCallSheet(Action<int, int> progress, Action<JsonElement> done)
    {
        _callSheetProgress = progress; _callSheetDone = done;
        // Same rule as RequestPrint: unsent until the page is ready, then sent by ResumeRequests.
        _callSheetSent = Ready;
        if (Ready) Send(new JsonObject { ["type"] = "callsheet" });
    }

    // How to send a message into the page (null while it's closed).
    public Action<string>? Post { get; set; }

    // Has the page said it's ready?
    public bool Ready { get; private set; }

    // The page's scroll mode, mirrored here (the page says "scrollState" on changes).
    public bool AutoScrollOn { get; private set; }

    // Forget that the page is ready (its browser has just closed; its last state is
    // gone, so the next window starts clean).
    public void Reset() { Ready = false; _loadedScript = null; }

    private void Send(JsonObject msg)
    {
        // Messages are dropped, not queued, while the page isn't ready or has no Post. The "ready"
        // handler resends everything the page needs.
        if (!Ready || Post is null) return;
        try { Post(msg.ToJsonString()); }
        catch (Exception ex) { Log.Warn("Script View: couldn't talk to the script viewer.", ex); }
    }

    // The notes-set this show is showing. Switching the set reloads the file.
    public string CurrentSet => ScriptMarks.CleanName(AppSettings.Current.ScriptMarkSet);
    // The set which is everyone's: read-only outside DESIGNER.
    public string MasterSet => ScriptMarks.CleanName(_app.ScriptMasterSet);
    /// <summary>
    /// Set names are compared ignoring case throughout, so "Main" and "main" are the same set.
    /// </summary>
    public bool IsMasterCurrent => string.Equals(CurrentSet, MasterSet, StringComparison.OrdinalIgnoreCase);
    public bool CanEditCurrent => !IsMasterCurrent || _app.IsDesigner;

    public string? LoadedScript => _loadedScript;

    private const string MasterLockedText =
        "These are the show's master notes: only a designer can change them. Choose or create your own set (🖊 Notes ▾) to add notes and cue buttons.";

    // The current set's name and permissions, kept up to date on every "load" and "markSet".
    private void AddSetInfo(JsonObject msg)
    {
        msg["designer"] = _app.IsDesigner;
        msg["markSet"] = CurrentSet;
        msg["isMaster"] = IsMasterCurrent;
        msg["masterName"] = MasterSet;
        msg["canEdit"] = CanEditCurrent;
        msg["lockedReason"] = MasterLockedText;
        // The master notes, sent along while another set is current.
        if (IsMasterCurrent || string.IsNullOrEmpty(_loadedScript))
            msg["master"] = null;
        else
            msg["master"] = ParseOrNull(ScriptMarks.Load(_loadedScript!, MasterSet), "the master notes");
    }

    private static JsonNode? ParseOrNull(string? json, string what)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonNode.Parse(json); }
        catch (Exception ex) { Log.Warn("Script notes: " + what + " couldn't be read.", ex); return null; }
    }

    // Switch to another set of notes (remembered in the settings) and send it to the page.
    public void SwitchSet(string setName)
    {
        string name = ScriptMarks.CleanName(setName);
        AppSettings.Current.ScriptMarkSet = name;
        AppSettings.Current.Save();
        var msg = new JsonObject { ["type"] = "markSet", ["name"] = name };
        AddSetInfo(msg);
        msg["marks"] = ParseOrNull(ScriptMarks.Load(_loadedScript!, name), "the set \"" + name + "\"");
        Send(msg);
    }

    // A new set for the open script. copyCurrent copies the set which is on
    // screen (from the master without its tab items).
    // Returns false if no script is open or a set of that name already exists.
    public bool NewSet(string setName, bool copyCurrent)
    {
        string clean = ScriptMarks.CleanName(setName);
        if (string.IsNullOrEmpty(_loadedScript)) return false;
        if (ScriptMarks.SetNames(_loadedScript!).Any(n => string.Equals(n, clean, StringComparison.OrdinalIgnoreCase))) return false;
        string? json = copyCurrent ? ScriptMarks.Load(_loadedScript!, CurrentSet) : null;
        // A copy of the master leaves out its "tab" items. A copy of any other set is taken whole.
        if (copyCurrent && IsMasterCurrent && !string.IsNullOrWhiteSpace(json)) json = WithoutTabs(json!);
        // A set with nothing to copy starts as an empty version-1 set.
        ScriptMarks.Save(_loadedScript!, clean, json ?? "{\"version\":1,\"items\":[]}");
        SwitchSet(clean);
        return true;
    }

    // DESIGNER names a new master: the named set becomes the script's master.
    public void MakeMaster(string setName)
    {
        if (!_app.IsDesigner) return;
        _app.ScriptMasterSet = ScriptMarks.CleanName(setName);
        SwitchSet(setName);
    }

    // Rename the current set (the master for DESIGNER). "Main" stays as it is.
    public bool RenameSet(string newName)
    {
        string oldName = CurrentSet;
        string name = ScriptMarks.CleanName(newName);
        // "Main" can never be renamed.
        if (string.IsNullOrEmpty(_loadedScript) || string.Equals(oldName, "Main", StringComparison.OrdinalIgnoreCase)) return false;
        if (IsMasterCurrent && !_app.IsDesigner) return false;
        // Renaming to the same name, ignoring case, counts as done and touches no files.
        if (string.Equals(name, oldName, StringComparison.OrdinalIgnoreCase)) return true;
        if (ScriptMarks.SetNames(_loadedScript!).Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))) return false;
        string json = ScriptMarks.Load(_loadedScript!, oldName) ?? "{\"version\":1,\"items\":[]}";
        bool wasMaster = IsMasterCurrent;
        // The old file is deleted only once the new one has been written.
        if (ScriptMarks.Save(_loadedScript!, name, json)) ScriptMarks.Delete(_loadedScript!, oldName);
        // The master name follows the rename, so the renamed set stays the master.
        if (wasMaster) _app.ScriptMasterSet = name;
        SwitchSet(name);
        return true;
    }

    // Delete the current set: "Main" and the master stay.
    public void DeleteCurrentSet()
    {
        string name = CurrentSet;
        if (string.IsNullOrEmpty(_loadedScript) || IsMasterCurrent || string.Equals(name, "Main", StringComparison.OrdinalIgnoreCase)) return;
        ScriptMarks.Delete(_loadedScript!, name);
        // After a delete the page always falls back to "Main", which cannot itself be deleted.
        SwitchSet("Main");
    }

    // The current set as JSON (for export to a file to hand on).
    public string CurrentSetJson() => ScriptMarks.Load(_loadedScript!, CurrentSet) ?? "{\"version\":1,\"items\":[]}";

    // The current set's file on disk (for "show in Explorer"): the file beside the
    // script, else the fallback file, else the script's folder.
    public string? CurrentSetFile()
    {
        if (string.IsNullOrEmpty(_loadedScript)) return null;
        string f = ScriptMarks.FileBeside(_loadedScript!, CurrentSet);
        if (!File.Exists(f)) f = ScriptMarks.FileFallback(_loadedScript!, CurrentSet);
        return File.Exists(f) ? f : Path.GetDirectoryName(_loadedScript!);
    }

    // Bring a set in from a file (a designer's, if it is the master). Returns null
    // if it worked, otherwise why not: "master" or "save".
    public string? ImportSet(string setName, string json)
    {
        string name = ScriptMarks.CleanName(setName);
        if (string.IsNullOrEmpty(_loadedScript)) return "save";
        if (string.Equals(name, MasterSet, StringComparison.OrdinalIgnoreCase) && !_app.IsDesigner) return "master";
        // A failed write is reported to the app and returns "save", like a missing script.
        if (!ScriptMarks.Save(_loadedScript!, name, json)) { _app.MarksNotSaved(); return "save"; }
        SwitchSet(name);
        return null;
    }

    public List<string> SetNames()
        => string.IsNullOrEmpty(_loadedScript) || !File.Exists(_loadedScript!) ? [] : ScriptMarks.SetNames(_loadedScript!);

    // The same set without its "tab" items.
    private static string WithoutTabs(string json)
    {
        try
        {
            var root = JsonNode.Parse(json);
            var items = root?["items"]?.AsArray();
            if (items is null) return json;
            // Walk backwards so RemoveAt doesn't shift the next item past the loop. Going forwards
            // over [tab, tab, note], the second tab would be skipped.
            for (int i = items.Count - 1; i >= 0; i--)
                if ((string?)items[i]?["type"] == "tab") items.RemoveAt(i);
            return root!.ToJsonString();
        }
        catch { return json; }
    }

    // The kind of script a file is.
    public static string ScriptKind(string fileName)
        => Path.GetExtension(fileName ?? "").ToLowerInvariant() switch
        {
            ".png" or ".jpg" or ".gif" or ".bmp" or ".jpeg" or ".webp" => "image",
            ".txt" or ".text" or ".md" or ".fountain" => "text",
            _ => "pdf",
        };
    /// <summary>
    /// Only used for non-text kinds. Unlisted extensions, such as .png, fall back to image/png.
    /// </summary>
    private static string Mime(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".bmp" => "image/bmp",
        ".webp" => "image/webp",
        ".pdf" => "application/pdf",
        _ => "image/png",
    };

    // The script is worth sending the window again.
    public void ScriptChanged()
    {
        // Clearing the path also makes the next Tick see a mismatch and send the script again.
        _loadedScript = null;
        if (Ready) SendScript();
    }

    // Send the current script (file + notes) to the viewer: the "load" message.
    public void SendScript()
    {
        string? path = _app.ScriptFile;
        // Recorded before the file is read, and as "" when there is none. Tick compares this with
        // ScriptFile ?? "", so a missing, too-big or unreadable file is not sent again on every
        // tick.
        _loadedScript = path ?? "";
        var msg = new JsonObject {{"type", "load"}, {"canChange", _app.IsDesigner}, {"dark", AppSettings.Current.ScriptDarkPages}};
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            msg["kind"] = "none";
            msg["title"] = string.IsNullOrWhiteSpace(path) ? "No script loaded" : "The script file is missing";
            msg["missing"] = !string.IsNullOrWhiteSpace(path);
            msg["text"] = string.IsNullOrWhiteSpace(path) ? (_app.IsDesigner
                ? "Load a PDF, a picture or a text file (📄 Script ▾ above, or the button below)."
                : "A DESIGNER can load the script (📄 Script ▾ above).")
                : path!;
            Send(msg);
            return;
        }
        try
        {
            var fi = new FileInfo(path!);
            // 300 × 1024 × 1024 = 314,572,800 bytes. The message rounds down to whole MB, so
            // 350,000,000 bytes shows as 333 MB.
            const long maxScriptBytes = 300L * 1024 * 1024;
            if (fi.Length > maxScriptBytes) { msg["kind"] = "none"; msg["title"] = "The script file is too big"; msg["text"] = $"{Path.GetFileName(path)} is {fi.Length / (1024 * 1024)} MB; Script View opens files up to 300 MB."; Send(msg); return; }
            // Tell the page what's coming before the large read/base64 work starts.
            Send(new JsonObject { ["type"] = "loading", ["title"] = Path.GetFileName(path!) });
            string kind = ScriptKind(path!);
            msg["kind"] = kind;
            msg["title"] = Path.GetFileNameWithoutExtension(path);
            if (kind == "text") msg["text"] = File.ReadAllText(path!);
            else
            {
                // Pictures and PDFs travel inside the JSON as base64, about 4/3 of the file's
                // size.
                msg["data"] = Convert.ToBase64String(File.ReadAllBytes(path!));
                msg["mime"] = Mime(path!);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Script View: couldn't read the script " + path, ex);
            msg["kind"] = "none"; msg["title"] = "The script couldn't be read"; msg["text"] = ex.Message;
            Send(msg);
            return;
        }
        // Only a script that was read gets set info, hidden pages and notes. The "none" replies
        // above carry none of these.
        AddSetInfo(msg);
        msg["hiddenPages"] = HiddenPagesJson();
        msg["marks"] = ParseOrNull(ScriptMarks.Load(path!, CurrentSet), "the saved notes");
        Send(msg);
    }

    private JsonArray HiddenPagesJson()
    {
        var arr = new JsonArray();
        foreach (int p in _app.ScriptHiddenPages ?? []) arr.Add(p);
        return arr;
    }

    // Send the pages a designer has hidden.
    public void SendHiddenPages()
        => Send(new JsonObject { ["type"] = "hiddenPages", ["pages"] = HiddenPagesJson() });

    // Say what to jump to (page number, or a tab's id).
    public void Navigate(string action, string? value)
    {
        var msg = new JsonObject { ["type"] = "nav", ["action"] = action };
        if (action == "page") msg["page"] = value;
        if (action == "tab") msg["tab"] = value;
        Send(msg);
    }

    // A scroll command for the page.
    public void ScrollCommand(string what, string value)
        => Send(new JsonObject { ["type"] = "nav", ["action"] = "scroll", ["what"] = what, ["value"] = value });

    private static string StringProp(JsonElement root, string name)
        => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
    private static bool BoolProp(JsonElement root, string name)
        => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    // The page sends a message: it becomes an action here.
    public void Handle(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Messages without a "type" are ignored. A "type" that isn't a string throws and is
            // logged at the catch below.
            if (!root.TryGetProperty("type", out var type)) return;
            switch (type.GetString())
            {
                case "ready":
                    Ready = true;
                    // Clearing both signatures makes the Tick below send the full cue list and
                    // state to the new page.
                    _cueSignature = "";
                    _stateSignature = "";
                    // Order matters: script first, then cues and state, then any print or
                    // call-sheet request left over from before.
                    SendScript();
                    Tick();
                    ResumeRequests();
                    break;
                case "printProgress":
                {
                    // A missing or non-integer count is reported as 0.
                    int done = root.TryGetProperty("done", out var d) && d.TryGetInt32(out int dn) ? dn : 0;
                    int total = root.TryGetProperty("total", out var t) && t.TryGetInt32(out int tn) ? tn : 0;
                    _printProgress?.Invoke(done, total);
                    break;
                }
                case "printPage":
                    // Pages are kept in the order they arrive. They are dropped when no print is
                    // waiting.
                    _printPages?.Add(ScriptPrint.Picture(root));
                    break;
                case "printDone":
                {
                    var done = _printDone;
                    var pages = _printPages;
                    string? error = root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
                    // Cleared before the callback runs, so the callback can start a new print
                    // without it being wiped.
                    _printDone = null; _printProgress = null; _printPages = null; _printRequest = null;
                    _printSent = false;
                    // A finished print with no page list still hands over an empty list, never
                    // null.
                    done?.Invoke(pages ?? new List<byte[]>(), error);
                    break;
                }
                case "callsheetProgress":
                {
                    int done = root.TryGetProperty("done", out var d) && d.TryGetInt32(out int dn) ? dn : 0;
                    int total = root.TryGetProperty("total", out var t) && t.TryGetInt32(out int tn) ? tn : 0;
                    _callSheetProgress?.Invoke(done, total);
                    break;
                }
                case "callsheet":
                {
                    var done = _callSheetDone;
                    _callSheetDone = null; _callSheetProgress = null;
                    _callSheetSent = false;
                    // Clone, because the document is disposed when this handler returns.
                    done?.Invoke(root.Clone());
                    break;
                }
                case "marks":
                {
                    if (!root.TryGetProperty("data", out var data) || string.IsNullOrEmpty(_loadedScript)) break;
                    // Edits to the master from outside DESIGNER are refused here as well as on the
                    // page.
                    if (!CanEditCurrent)
                    {
                        Log.Warn("Script notes: the master notes can't be changed outside DESIGNER; change ignored.", null);
                        break;
                    }
                    // The page's JSON is stored exactly as received.
                    if (!ScriptMarks.Save(_loadedScript!, CurrentSet, data.GetRawText())) _app.MarksNotSaved();
                    break;
                }
                case "fire":
                    _app.Fire(StringProp(root, "action"), StringProp(root, "id"));
                    break;
                case "key":
                    _app.Key(StringProp(root, "code"), BoolProp(root, "shift"), BoolProp(root, "ctrl"), BoolProp(root, "alt"));
                    break;
                case "scriptMenu":
                    _app.ScriptMenu();
                    break;
                case "setMenu":
                    _app.SetMenu();
                    break;
                case "scriptLoad":
                    // Designer-only actions are checked again here, whatever the page allows.
                    if (_app.IsDesigner) _app.ScriptLoad();
                    break;
                case "scriptRelink":
                    if (_app.IsDesigner) _app.ScriptRelink();
                    break;
                case "hidePage":
                {
                    // A "page" that is missing or not a number is ignored.
                    if (!_app.IsDesigner || !root.TryGetProperty("page", out var page) || page.ValueKind != JsonValueKind.Number) break;
                    _app.HideScriptPage(page.GetInt32());
                    SendHiddenPages();
                    break;
                }
                case "restorePages":
                    if (!_app.IsDesigner) break;
                    _app.RestoreScriptPages();
                    SendHiddenPages();
                    break;
                case "copyToMaster":
                {
                    if (root.TryGetProperty("item", out var item)) CopyToMaster(item.GetRawText());
                    break;
                }
                case "page":
                {
                    // A missing page or page count becomes 0.
                    int page = root.TryGetProperty("page", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : 0;
                    int pages = root.TryGetProperty("pages", out var ps) && ps.ValueKind == JsonValueKind.Number ? ps.GetInt32() : 0;
                    _app.ScriptPageShown(page, StringProp(root, "tab"), pages);
                    break;
                }
                case "scrollState":
                    AutoScrollOn = BoolProp(root, "auto");
                    break;
                case "dark":
                    AppSettings.Current.ScriptDarkPages = BoolProp(root, "value");
                    AppSettings.Current.Save();
                    break;
                case "error":
                    Log.Warn("Script View: " + StringProp(root, "text"), null);
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Script View: a message from the script viewer couldn't be handled.", ex);
        }
    }

    // A designer copies one mark from their own set into the master notes.
    private void CopyToMaster(string itemJson)
    {
        // Only a designer copies, and only from a set other than the master.
        if (!_app.IsDesigner || IsMasterCurrent || string.IsNullOrEmpty(_loadedScript)) return;
        try
        {
            var item = JsonNode.Parse(itemJson);
            var master = ParseOrNull(ScriptMarks.Load(_loadedScript!, MasterSet), "the master notes");
            // A master that can't be loaded or has no "items" is replaced with an empty version-1
            // set before the mark is added.
            if (master is null || master["items"] is null)
                master = new JsonObject { ["version"] = 1, ["items"] = new JsonArray() };
            master["items"]!.AsArray().Add(item);
            if (!ScriptMarks.Save(_loadedScript!, MasterSet, master.ToJsonString())) { _app.MarksNotSaved(); return; }
            // Carries no "marks". It only refreshes the set info and the master copy that
            // AddSetInfo attaches.
            var msg = new JsonObject { ["type"] = "markSet", ["name"] = CurrentSet };
            AddSetInfo(msg);
            Send(msg);
        }
        catch (Exception ex)
        {
            Log.Warn("Script notes: couldn't copy a mark to the master notes.", ex);
        }
    }

    // What the web remote needs to know about the script: its kind, ids to tell
    // when it or its master notes changed, the hidden pages and the master notes.
    public string RemoteInfoJson(bool allowed)
    {
        var info = new JsonObject();
        string? path = _app.ScriptFile;
        // Without permission, the reply holds only the kind and the title.
        if (!allowed)
        {
            info["kind"] = "none";
            info["title"] = "Script View needs VellaVia Ultimate";
            return info.ToJsonString();
        }
        if (string.IsNullOrWhiteSpace(path))
        {
            info["kind"] = "none";
            info["title"] = "No script loaded";
            info["text"] = "Load the script in Script View on the VellaVia computer.";
            return info.ToJsonString();
        }
        if (!File.Exists(path))
        {
            info["kind"] = "none";
            info["title"] = "The script file is missing";
            info["text"] = Path.GetFileName(path);
            return info.ToJsonString();
        }
        var fi = new FileInfo(path);
        string? masterName = _app.ScriptMasterSet;
        string? marks = ScriptMarks.Load(path, masterName);
        List<int> hidden = _app.ScriptHiddenPages ?? [];
        info["kind"] = ScriptKind(path);
        info["title"] = Path.GetFileNameWithoutExtension(path);
        // Changes when the path, the size or the last write time changes, so the remote knows when
        // to fetch the file again.
        info["fileId"] = $"{path}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
        // Hidden pages are part of the id, so hiding a page also counts as a change. Null notes
        // hash to "0".
        info["marksId"] = MarksIdWithoutScroll(marks!) + "|" + string.Join(",", hidden);
        info["masterName"] = masterName;
        var hiddenArr = new JsonArray();
        foreach (int p in hidden) hiddenArr.Add(p);
        info["hiddenPages"] = hiddenArr;
        try
        {
            info["marks"] = string.IsNullOrWhiteSpace(marks) ? null : JsonNode.Parse(marks);
        }
        catch (Exception ex)
        {
            Log.Warn("Web remote: the script notes couldn't be read.", ex);
            info["marks"] = null;
        }
        return info.ToJsonString();
    }

    // The script file the web remote may download ("" if none).
    public string RemotePath(bool allowed)
    {
        string? path = _app.ScriptFile;
        // "" means there is nothing to download.
        if (!allowed || string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return "";
        return path;
    }

    // The cues and what's running, for the web remote's script page.
    public string RemoteStateJson(string showName, bool locked, bool backupFollowing)
    {
        var engine = _runner.Show.Engine;
        var hitEngine = _runner.Show.HitEngine;
        var cues = _runner.Cues;
        var hits = _runner.Hits;
        var cueArr = new JsonArray();
        for (int i = 0; i < cues.Count; i++)
        {
            var o = cues[i];
            cueArr.Add(new JsonObject { ["id"] = o.CueId, ["num"] = i + 1, ["name"] = o.DisplayName,
                                        ["container"] = o.IsContainer, ["nested"] = o.Nested });
        }
        var hitArr = new JsonArray();
        foreach (var o in hits) hitArr.Add(new JsonObject { ["id"] = o.CueId, ["name"] = o.DisplayName });
        var playing = new JsonArray();
        // Playing cues exclude paused ones. Hits are only checked for a voice, with no paused
        // state.
        foreach (var o in cues.Where(c => { var v = engine.GetVoice(c); return v is not null && !v.IsPaused; })) playing.Add(o.CueId);
        foreach (var o in hits.Where(h => hitEngine.GetVoice(h) is not null)) playing.Add(o.CueId);
        var paused = new JsonArray();
        foreach (var o in cues.Where(c => { var v = engine.GetVoice(c); return v is not null && v.IsPaused; })) paused.Add(o.CueId);
        var next = _runner.FirstEnabledFrom(_runner.Playhead);
        return new JsonObject
        {
            ["show"] = showName ?? "", ["cues"] = cueArr, ["hits"] = hitArr,
            ["next"] = next is null ? null : next.CueId,
            ["playing"] = playing, ["paused"] = paused, ["locked"] = locked, ["backup"] = backupFollowing,
        }.ToJsonString();
    }

    // A button pressed on the web remote's script page.
    public string RemoteFire(string body, bool allowed, bool locked)
    {
        // Locked is checked before permission, so a locked console is reported first.
        if (locked) return "{\"ok\":false,\"error\":\"VellaVia is locked at the console\"}";
        if (!allowed) return "{\"ok\":false,\"error\":\"Script View needs VellaVia Ultimate\"}";
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            string action = StringProp(doc.RootElement, "action");
            string id = StringProp(doc.RootElement, "id");
            // Only these buttons reach Fire. Any other action is refused.
            switch (action)
            {
                case "cue":
                case "hit":
                case "dim":
                case "go":
                case "stop":
                case "pause":
                case "panic":
                case "stophits":
                    _app.Fire(action, id);
                    // TrimEnd removes the trailing space when there is no id, as with "go".
                    Log.Info(("Web remote script: " + action + " " + id).TrimEnd());
                    return "{\"ok\":true}";
                default:
                    return "{\"ok\":false,\"error\":\"unknown button\"}";
            }
        }
        catch (Exception ex)
        {
            // Serialize quotes and escapes the message so the reply stays valid JSON.
            return "{\"ok\":false,\"error\":" + JsonSerializer.Serialize(ex.Message) + "}";
        }
    }

    // An id for the notes that doesn't change when only their scroll position does.
    public static string MarksIdWithoutScroll(string marksJson)
    {
        // Empty or blank notes all share the id "0".
        if (string.IsNullOrWhiteSpace(marksJson)) return "0";
        try
        {
            var node = JsonNode.Parse(marksJson) as JsonObject;
            // Scroll is removed before hashing, so scrolling alone never changes the id. JSON that
            // isn't an object is hashed unchanged.
            node?.Remove("scroll");
            string text = node is null ? marksJson : node.ToJsonString();
            // Only the first 8 bytes of the hash are used, giving 16 hex characters.
            return System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(text)), 0, 8);
        }
        catch (Exception) { return marksJson.Length.ToString(); }
    }

    // Look at the running cues (once a tick): light up / unlight the matching button on the script. Only when something has changed.
    private string _cueSignature = "";
    private string _stateSignature = "";
    public void Tick()
    {
        if (!Ready) return;
        // A change of script file, ignoring case, is picked up here and the script is sent again.
        if (!string.Equals(_loadedScript, _app.ScriptFile ?? "", StringComparison.OrdinalIgnoreCase))
            SendScript();
        var engine = _runner.Show.Engine; // the engine playing the SHOW'S cues
        var hitEngine = _runner.Show.HitEngine;
        var cues = _runner.Cues;
        var hits = _runner.Hits;
        // Id, position and name of every cue, then every hit, for example
        // "a:1:Intro|b:2:Storm#h:Thunder". Any reorder, rename, add or remove resends the whole
        // list.
        string order = string.Join("|", cues.Select((c, i) => c.CueId + ":" + (i + 1) + ":" + c.DisplayName))
                     + "#" + string.Join("|", hits.Select(h => h.CueId + ":" + h.DisplayName));
        if (order != _cueSignature)
        {
            _cueSignature = order;
            var c = new JsonArray();
            for (int i = 0; i < cues.Count; i++)
            {
                var o = cues[i];
                c.Add(new JsonObject { ["id"] = o.CueId, ["num"] = i + 1, ["name"] = o.DisplayName,
                                       ["container"] = o.IsContainer, ["nested"] = o.Nested });
            }
            var h = new JsonArray();
            foreach (var o in hits) h.Add(new JsonObject { ["id"] = o.CueId, ["name"] = o.DisplayName });
            Send(new JsonObject { ["type"] = "cues", ["cues"] = c, ["hits"] = h });
        }
        // The next cue (the first enabled one at or after the playhead).
        var next = _runner.FirstEnabledFrom(_runner.Playhead);
        var list = cues.Where(c => { var v = engine.GetVoice(c); return v is not null && !v.IsPaused; }).Select(c => c.CueId)
            .Concat(hits.Where(h => hitEngine.GetVoice(h) is not null).Select(h => h.CueId)).ToList();
        var paused = cues.Where(c => { var v = engine.GetVoice(c); return v is not null && v.IsPaused; }).Select(c => c.CueId).ToList();
        string nextId = next?.CueId ?? "";
        // The next cue, the playing cues and the paused cues together. Their "state" message is
        // sent only when one of them changes.
        string sig = nextId + "#" + string.Join(",", list) + "#" + string.Join(",", paused);
        if (sig == _stateSignature) return;
        _stateSignature = sig;
        var playing = new JsonArray();
        foreach (var id in list) playing.Add(id);
        var stoppedArr = new JsonArray();
        foreach (var id in paused) stoppedArr.Add(id);
        Send(new JsonObject { ["type"] = "state", ["next"] = next is null ? null : nextId,
                              ["playing"] = playing, ["paused"] = stoppedArr });
    }
}
