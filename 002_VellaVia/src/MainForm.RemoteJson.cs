/*
 * Builds the JSON the web remote reads and obeys. One snapshot method gathers playback,
 * show-timer, cue-list and quick-hit state for the browser, and another serves waveform peaks from
 * the open rehearsal window. Posted commands go through a lock check and an address gate, then
 * into the same Osc_MessageReceived handler that network OSC uses, or into rehearsal control.
 * Rehearsal control is shared between the remote and OSC: both resolve an item by cue or hit
 * number, or steer the window held in _lastRehearsal, which is checked for null and disposal
 * before each use. It also adds the Collect Media toolbar button and menu item.
 */
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;
using NAudio.Midi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace VellaVia;

public partial class MainForm : Form, IStageConsole
{
    // ---- web remote ----------------------------------------------------

    /// <summary>The browser's own state, in the same shapes the desktop keeps.</summary>
    private string RemoteStateJson()
    {
        // Playback fields come from this one status snapshot; the engine and other fields are read
        // live alongside it.
        var st = CurrentStatus();
        var root = new Dictionary<string, object>();
        // Falls back to "Untitled show" when the display name is null or empty.
        root["show"] = string.IsNullOrEmpty(DisplayShowName()) ? "Untitled show" : DisplayShowName();
        root["level"] = Access.LevelName(Access.Level);
        root["edition"] = Licensing.EditionName();
        root["rehearsalAllowed"] = Features.Rehearsal;
        // True only on the Ultimate edition with a script file path that is not blank.
        root["script"] = Features.Ultimate && !string.IsNullOrWhiteSpace(_scriptFile);
        // Paused is tested before playing, so a paused engine reports "paused" whatever IsPlaying
        // says.
        root["state"] = _engine.IsPaused ? "paused" : _engine.IsPlaying ? "playing" : "stopped";
        root["master"] = Math.Round(st.MasterDb, 1);
        root["dim"] = st.DimOn;
        root["mute"] = st.Muted;
        root["muteDisabled"] = Settings.DisableMute;   // so the remote greys Mute out, too
        root["transition"] = Math.Round(_transitionSec, 1);
        root["ducking"] = st.Ducking;
        double _r = 0; CueItem _rc = null;   // a paused playback relaxes the lock — you can stop it
        // When paused, goLocked is false without calling IsGoLocked; otherwise the values it
        // writes into _r and _rc are not used here.
        root["goLocked"] = _engine.IsPaused ? false : IsGoLocked(ref _r, ref _rc);

        // With neither a cue number nor a name, the "current" key is left out entirely.
        if (st.CueNumber > 0 || !string.IsNullOrEmpty(st.CueName))
        {
            root["current"] = new Dictionary<string, object>
            {
                ["n"] = st.CueNumber, ["name"] = st.CueName,
                ["elapsed"] = Math.Round(st.ElapsedSec, 1), ["remaining"] = Math.Round(st.RemainingSec, 1),
                ["percent"] = Math.Round(st.Percent, 1),
                ["pass"] = st.LoopPass, ["passes"] = st.LoopTotal,
                ["paused"] = st.State == "paused",
            };
        }

        // The same row object flags the matching entry in the cue list below through row == next.
        var next = FirstEnabledFrom(_playheadRow);
        if (next != null)
        {
            // A null countdown means the cue waits for a manual GO; otherwise "when" reads "in "
            // plus the formatted countdown.
            var d = SecondsUntilAutoStart(next);
            root["next"] = new Dictionary<string, object>
            {
                ["n"] = next.Number, ["name"] = next.Cue.DisplayName,
                ["notes"] = OneLine(next.Cue.Notes),
                ["when"] = d.HasValue ? "in " + FormatCountdown(d.Value) : "MANUAL START",
            };
        }

        root["timer"] = new Dictionary<string, object>
        {
            ["name"] = CurrentSegmentName(),
            ["time"] = PlaybackStatus.FormatHms(_showTimer.Elapsed.TotalSeconds),
            ["total"] = PlaybackStatus.FormatHms(st.ShowTotalSec),
            ["state"] = st.ShowTimerState,
            ["laps"] = _laps.Select(l => (object)new Dictionary<string, object>
            {
                ["name"] = l.Name, ["time"] = PlaybackStatus.FormatHms(l.Duration.TotalSeconds),
            }).ToList(),
        };

        var cues = new List<object>();
        foreach (var row in GetRows())
        {
            // No voice means the cue is not sounding, so its state is the empty string.
            var c = row.Cue; var v = _engine.GetVoice(c);
            string state = v == null ? "" : v.IsPaused ? "paused" : "playing";
            double progress = 0;
            // A zero-length voice keeps progress at 0 rather than dividing by zero; the clamp
            // keeps an overrun such as 12.5 s of 10 s at 1.0.
            if (v != null && v.Length.TotalSeconds > 0)
                progress = Math.Min(1.0, v.Elapsed.TotalSeconds / v.Length.TotalSeconds);
            cues.Add(new Dictionary<string, object>
            {
                ["n"] = row.Number, ["name"] = c.DisplayName, ["mode"] = CueModeNames.Caption(c.Mode),
                ["dur"] = Math.Round(c.Duration.TotalSeconds, 1), ["state"] = state,
                ["progress"] = Math.Round(progress, 3), ["disabled"] = c.Disabled, ["next"] = row == next,
                ["notes"] = OneLine(c.Notes),
                ["rehearsable"] = !c.IsEmpty && !c.IsMissing && !c.IsYouTube,
                ["page"] = c.CuePage,
            });
        }
        root["cues"] = cues;
        // the remote follows the desktop's visible pages
        root["cuePages"] = CuePagesShown
            ? (object)_cuePages.Select(p => (object)new Dictionary<string, object>
              {
                  // A color of 0 sends ""; otherwise only the low 24 bits go out, so 0xFF336699
                  // becomes "#336699" and the alpha byte is dropped.
                  ["name"] = p.Name,
                  ["color"] = p.Color == 0 ? "" : $"#{p.Color & 0xFFFFFF:X6}",
              }).ToList()
            : new List<object>();
        root["cuePage"] = _cuePage;
        // the hit pages' names, not only this one's
        root["pages"] = _hitPages.ToList();

        // Hit numbers are 1-based positions in GetHitButtons order, the same numbering
        // RemoteRehearsal uses for "hit".
        var hits = new List<object>();
        var hitButtons = GetHitButtons();
        for (int i = 0; i < hitButtons.Count; i++)
        {
            var item = hitButtons[i].Item;
            var v = _hitEngine.GetVoice(item);
            string backHex = item.HitBackColor == 0 ? "" : $"#{item.HitBackColor & 0xFFFFFF:X6}";
            double progress = 0;
            if (v != null && v.Length.TotalSeconds > 0)
                progress = Math.Min(1.0, v.Elapsed.TotalSeconds / v.Length.TotalSeconds);
            hits.Add(new Dictionary<string, object>
            {
                ["i"] = i + 1, ["name"] = item.DisplayName, ["page"] = item.HitPage,
                ["color"] = backHex,
                ["playing"] = v != null, ["progress"] = Math.Round(progress, 3),
                ["disabled"] = item.Disabled,
            });
        }
        root["hits"] = hits;
        // Rehearsal state is included only while a rehearsal window exists and is not disposed.
        if (_lastRehearsal != null && !_lastRehearsal.IsDisposed)
            root["rehearsal"] = _lastRehearsal.RemoteState();
        return JsonSerializer.Serialize(root);
    }

    private string RemotePeaksJson(string query)
    {
        // With no open rehearsal window the reply is an empty peak list and no name.
        if (_lastRehearsal == null || _lastRehearsal.IsDisposed) return "{\"peaks\":[]}";
        var q = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Keys match case-insensitively and a repeated key keeps its last value; parts without
        // "=", with "=" first, or with a value that is not an invariant-culture number are
        // skipped.
        foreach (var part in (query ?? "").Split('&'))
        {
            int eq = part.IndexOf('=');
            if (eq > 0 && double.TryParse(Uri.UnescapeDataString(part.Substring(eq + 1)),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double v))
                q[part.Substring(0, eq)] = v;
        }
        // Resolution defaults to 400 and is clamped to 50–4000, then rounded: n=10 gives 50,
        // n=9999 gives 4000, n=123.6 gives 124.
        int res = (int)Math.Round(Math.Max(50, Math.Min(4000, q.ContainsKey("n") ? q["n"] : 400)));
        // from and to default to 0; RemotePeaks receives them by ref as well, so the range sent
        // back is whatever it writes there.
        double from = q.ContainsKey("from") ? q["from"] : 0;
        double to   = q.ContainsKey("to")   ? q["to"]   : 0;
        bool detail = false;
        var peaks = _lastRehearsal.RemotePeaks(res, from, to, ref detail, ref from, ref to);
        return JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["name"] = _lastRehearsal.CueName,
            ["from"] = Math.Round(from, 4), ["to"] = Math.Round(to, 4),
            ["detail"] = detail,
            ["peaks"] = peaks.Select(p => (object)Math.Round(Convert.ToDouble(p), 3)).ToList(),
        });
    }

    private string RemoteCommandJson(string body)
    {
        // A console lock refuses every command before the body is parsed.
        if (RemoteBlockedByLock)
            return "{\"ok\":false,\"error\":\"VellaVia is locked at the console\"}";
        try
        {
            // An empty body parses as {} and falls through to the plain {"ok":false} reply.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = doc.RootElement;
            // If a body has both "osc" and "rh", only "osc" is acted on.
            if (root.TryGetProperty("osc", out var oscEl))
            {
                string address = oscEl.GetString();
                if (!RemoteOscAllowed(address))
                    return "{\"ok\":false,\"error\":\"not allowed from the remote\"}";
                var msg = new OscMessage { Address = address, From = "web remote" };
                // Only numeric arguments are kept, as floats; strings and other kinds are dropped
                // without an error.
                if (root.TryGetProperty("args", out var argsEl) && argsEl.ValueKind == JsonValueKind.Array)
                    foreach (var a in argsEl.EnumerateArray())
                        if (a.ValueKind == JsonValueKind.Number) msg.Args.Add((float)a.GetDouble());
                // Tagged as coming from the web remote so the shared OSC handler can tell it apart
                // from network input.
                Osc_MessageReceived(msg);
                return "{\"ok\":true}";
            }
            if (root.TryGetProperty("rh", out var rhEl))
            {
                string action = rhEl.GetString();
                double value = 0;
                // value stays 0 when it is absent or not a number.
                if (root.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.Number) value = v.GetDouble();
                return RemoteRehearsal(action, value, root);
            }
        }
        catch (Exception ex)
        {
            // Malformed JSON, or a property of the wrong kind for GetString or GetInt32, lands
            // here; serializing the message escapes any quotes in it.
            return "{\"ok\":false,\"error\":" + JsonSerializer.Serialize(ex.Message) + "}";
        }
        return "{\"ok\":false}";
    }

    /// <summary>The remote's command gate.</summary>
    private static bool RemoteOscAllowed(string address) => ShowCommands.IsRemoteAllowed(address);

    private void AddCollectButton()
    {
        btnCollect = MakeToolbarButton("Collect Media", "Copy the media of every cue and quick hit (and the script with its notes) into one folder, with a copy of the show");
        btnCollect.Width = LogicalToDeviceUnits(124);
        btnCollect.Click += (s, e) => CollectMedia();
        // The index is taken before Add, because Add appends at the end; SetChildIndex then moves
        // the button to just after Save As.
        int i = flpTop.Controls.GetChildIndex(btnSaveAs) + 1;
        flpTop.Controls.Add(btnCollect);
        flpTop.Controls.SetChildIndex(btnCollect, i);
        // The context-menu entry calls the same CollectMedia as the toolbar button.
        cmsPlaylist.Items.Add(new ToolStripSeparator());
        cmsPlaylist.Items.Add("Collect media into a folder…", null, (s, e) => CollectMedia());
    }

    // ---- remote control of rehearsal mode ----

    /// <summary>The remote surface of rehearsal. The item resolves from a
    /// cue number or a hit number, so both the cue list and the quick-hit
    /// pages can offer Rehearse from a tablet.</summary>
    private string RemoteRehearsal(string action, double value, JsonElement root)
    {
        // The edition check comes before any action, including close.
        if (!Features.Rehearsal)
            return "{\"ok\":false,\"error\":\"Rehearsal mode is part of VellaVia Pro\"}";
        switch (action)
        {
            case "open":
            {
                CueItem item = null;
                if (root.TryGetProperty("cue", out var c))
                {
                    // "cue" takes precedence over "hit"; a number not in the list leaves item
                    // null.
                    var row = GetRows().FirstOrDefault(r => r.Number == c.GetInt32());
                    if (row != null) item = row.Cue;
                }
                else if (root.TryGetProperty("hit", out var h))
                {
                    var hits = GetHitButtons();
                    // Hit numbers are 1-based, so hit 1 is index 0; out-of-range numbers leave
                    // item null.
                    int i = h.GetInt32() - 1;
                    if (i >= 0 && i < hits.Count) item = hits[i].Item;
                }
                if (item == null) return "{\"ok\":false,\"error\":\"no such cue\"}";
                OpenRehearsal(item);
                return "{\"ok\":true}";
            }
            case "close":
                // Close reports success even when no window is open.
                if (_lastRehearsal != null && !_lastRehearsal.IsDisposed) _lastRehearsal.Close();
                return "{\"ok\":true}";
        }
        // Every other action needs an open window and is passed on with its value.
        if (_lastRehearsal == null || _lastRehearsal.IsDisposed)
            return "{\"ok\":false,\"error\":\"no rehearsal open\"}";
        _lastRehearsal.RemoteCommand(action, value);
        return "{\"ok\":true}";
    }

    /// <summary>OSC's share of rehearsal-mode control. open and openhit
    /// resolve a playable item and raise the window; close closes it.
    /// Every other action steers the open window, which must exist.</summary>
    private void HandleRehearsalOsc(string[] parts, OscMessage msg)
    {
        // A null parse means the message is not a rehearsal command; without the Rehearsal feature
        // it is ignored too, and OSC sends no reply either way.
        var cmd = RehearsalOsc.Parse(parts, msg);
        if (cmd == null || !Features.Rehearsal) return;
        switch (cmd.Action)
        {
            case "open":
            {
                // The cue number is truncated from the float value, so 3.9 targets cue 3.
                var row = GetRows().FirstOrDefault(r => r.Number == (int)cmd.Value);
                if (row != null && OscRehearsable(row.Cue)) OpenRehearsal(row.Cue);
                break;
            }
            case "openhit":
            {
                var hits = GetHitButtons();
                // Name matching on slugs is tried first; the numeric position is used only when no
                // hit's slug equals the target's.
                string key = OscMessage.Slug(cmd.Target);
                var h = hits.FirstOrDefault(x => x.Item != null && OscMessage.Slug(x.Item.DisplayName) == key);
                if (h == null && int.TryParse(cmd.Target, out int n) && n >= 1 && n <= hits.Count)
                    h = hits[n - 1];
                if (h != null && OscRehearsable(h.Item)) OpenRehearsal(h.Item);
                break;
            }
            case "close":
                // With no window open, close does nothing.
                if (_lastRehearsal != null && !_lastRehearsal.IsDisposed)
                    _lastRehearsal.Close();
                break;
            default:
                // Any other action is dropped when no rehearsal window is open.
                if (_lastRehearsal != null && !_lastRehearsal.IsDisposed)
                    _lastRehearsal.RemoteCommand(cmd.Action, cmd.Value);
                break;
        }
    }

    /// <summary>What rehearsal mode can open — the same screen OpenRehearsal
    /// enforces, so OSC never raises a window that would instantly refuse.</summary>
    private static bool OscRehearsable(CueItem item) =>
        item != null && !item.IsMissing && !item.IsEmpty && !item.IsYouTube &&
        !item.IsContainer && !string.IsNullOrEmpty(item.FilePath) && File.Exists(item.FilePath);
}
