using System.Text.Json;

namespace VellaVia;

/// <summary>
/// The call sheet: the cue buttons placed on the script, in script order, each with its page, the
/// script line beside it and the cue's notes; and the cues that have no button on the script yet.
/// Script View answers the "callsheet" request with the placings it read off the script:
/// {"type":"callsheet","buttons":[{"id": cue id, "page": 1-based script page, "text": the line beside it}, …]}
/// in reading order (or {"error": "…"}).
/// </summary>
public static class CallSheet
{
    /// <summary>One line of the call sheet.</summary>
    public sealed class Entry
    {
        /// <summary>The script page, 1-based; 0 for a cue not on the script.</summary>
        public int Page { get; set; }
        /// <summary>The cue's number in the cue list, or the hit's in the quick hits.</summary>
        public int Number { get; set; }
        public bool IsHit { get; set; }
        public string Name { get; set; } = "";
        /// <summary>The script line the button sits by.</summary>
        public string Line { get; set; } = "";
        public string Notes { get; set; } = "";
    }

    public static string FileNameFor(string showName) => ShowReport.SafeName(showName, "Show") + " - Call Sheet.pdf";

    /// <summary>The placed buttons of a show's cues and hits, by page; notPlaced gets the cue list's cues with no button.
    /// A button whose cue is no longer in the show is left out.</summary>
    public static List<Entry> FromMessage(JsonElement message, PlaylistDocument doc, out List<Entry> notPlaced)
    {
        var entries = new List<Entry>();
        var placed = new HashSet<string>();
        if (message.ValueKind == JsonValueKind.Object && message.TryGetProperty("buttons", out var buttons) && buttons.ValueKind == JsonValueKind.Array)
            foreach (var b in buttons.EnumerateArray())
            {
                string id = Str(b, "id");
                int page = b.TryGetProperty("page", out var p) && p.TryGetInt32(out int pg) ? pg : 0;
                int cue = doc.Cues.FindIndex(c => c.CueId == id), hit = doc.QuickHits.FindIndex(h => h.CueId == id);
                CueData? data = cue >= 0 ? doc.Cues[cue] : hit >= 0 ? doc.QuickHits[hit] : null;
                if (data == null) continue;
                placed.Add(id);
                entries.Add(Make(data, cue >= 0 ? cue + 1 : hit + 1, cue < 0, page, Str(b, "text")));
            }
        notPlaced = doc.Cues.Select((c, i) => (c, i)).Where(x => !placed.Contains(x.c.CueId ?? ""))
            .Select(x => Make(x.c, x.i + 1, false, 0, "")).ToList();
        return entries.OrderBy(e => e.Page).ToList();
    }

    private static Entry Make(CueData c, int number, bool hit, int page, string line) => new()
    {
        Page = page, Number = number, IsHit = hit, Name = c.Name ?? "", Line = line.Trim(), Notes = c.Notes ?? "",
    };

    private static string Str(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
}
