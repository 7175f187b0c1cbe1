using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VellaVia;

/// <summary>
/// Prints script notes as a PDF: one or more sets of marks drawn over pages of the script.
/// Page pictures are rendered by the front end (so the PDF shows exactly what the grid
/// shows, column widths and hard returns included) and arrive as base64 JPEGs; the marks
/// come as JSON per set.
/// </summary>
public static class ScriptPrint
{
    /// <summary>Colours given to each owner's own set when everyone's notes are printed.</summary>
    private static readonly string[] OwnerColors =
    {
        "#1c64d8", "#d6336c", "#2f9e44", "#e8590c", "#7048e8",
        "#0c8599", "#c2255c", "#5c940d", "#9c36b5", "#b08900",
    };

    /// <summary>One set of marks to draw, in colour, with a tag letter per note.</summary>
    public sealed class Layer
    {
        public string Name = "";
        public string Color = "";
        public bool Tag;
        public JsonNode? Marks;
    }

    /// <summary>The layers to print for a chosen set. Null chosen set means everyone's notes,
    /// owners combined: every owner's notes drawn in their own colour, the master's first.
    /// Otherwise the chosen set is drawn over the master notes in grey; a set that is the
    /// master's own, or `ownOnly`, prints alone.</summary>
    public static List<Layer> Layers(string scriptFile, string masterSet, string? setName, bool ownOnly = false)
    {
        // Set names are compared case-insensitively everywhere below.
        var master = ScriptMarks.CleanName(masterSet);
        var layers = new List<Layer>();
        if (setName is null)
        {
            // Master first, so the other owners' ink sits on top of it.
            var owners = ScriptMarks.SetNames(scriptFile)
                .Where(n => ScriptMarks.Exists(scriptFile, n)).ToList()
                .OrderBy(n => string.Equals(n, master, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ToList();
            int i = 0;
            foreach (var owner in owners)
            {
                bool isMaster = string.Equals(owner, master, StringComparison.OrdinalIgnoreCase);
                layers.Add(new Layer
                {
                    Name = isMaster ? owner + " (master)" : owner,
                    Color = OwnerColors[i % OwnerColors.Length],
                    Tag = true,
                    Marks = Parse(ScriptMarks.Load(scriptFile, owner)),
                });
                i++;
            }
            return layers;
        }
        var set = ScriptMarks.CleanName(setName);
        // A lone set gets no colour or tags. Its empty Color is never parsed, because the key is
        // drawn only for several layers.
        if (string.Equals(set, master, StringComparison.OrdinalIgnoreCase) || ownOnly)
        {
            layers.Add(new Layer { Name = set, Marks = Parse(ScriptMarks.Load(scriptFile, set)) });
            return layers;
        }
        // Master goes first and in grey, so the chosen set's ink lands on top of it.
        layers.Add(new Layer { Name = "Master: " + master, Color = "#8a8f98", Marks = Parse(ScriptMarks.Load(scriptFile, master)) });
        layers.Add(new Layer { Name = set, Color = OwnerColors[1], Tag = true, Marks = Parse(ScriptMarks.Load(scriptFile, set)) });
        return layers;
    }

    /// <summary>The request body sent to the front end to render the layers over pages.</summary>
    public static JsonObject Request(List<Layer> layers)
    {
        var arr = new JsonArray();
        foreach (var l in layers)
            arr.Add(new JsonObject { ["name"] = l.Name, ["color"] = l.Color, ["tag"] = l.Tag, ["marks"] = l.Marks?.DeepClone() });
        return new JsonObject { ["type"] = "printscript", ["layers"] = arr };
    }

    public static string Heading(string masterSet, string? setName, bool ownOnly)
    {
        if (setName is null) return "Everyone's notes combined";
        var set = ScriptMarks.CleanName(setName);
        if (string.Equals(set, ScriptMarks.CleanName(masterSet), StringComparison.OrdinalIgnoreCase)) return set + ": the master notes";
        if (ownOnly) return set + "'s notes only, (no master notes)";
        return set + "'s notes, with the master notes (" + ScriptMarks.CleanName(masterSet) + ")";
    }

    /// <summary>The suggested file name for printed notes: the script's own name followed by
    /// the person whose notes these are, or "Everyone's notes" for the combined printing.</summary>
    public static string FileNameFor(string scriptFile, string? setName, bool ownOnly = false)
    {
        // A null path gives an empty stem. SafeName is then passed "Script" as the fallback.
        string stem = Path.GetFileNameWithoutExtension(scriptFile ?? "");
        string who = setName is null ? "Everyone's notes" : ScriptMarks.CleanName(setName) + (ownOnly ? " (notes only)" : "");
        return ShowReport.SafeName(stem, "Script") + " - " + ShowReport.SafeName(who, "Notes") + ".pdf";
    }

    /// <summary>Assemble the given page pictures (JPEG bytes) into a PDF, one script page each,
    /// with the coloured key at the top when several sets are printed.</summary>
    public static void Write(string scriptFile, string heading, List<Layer> layers, List<byte[]> pages, string outFile)
    {
        var pdf = new PdfWriter { FooterText = $"{Path.GetFileName(scriptFile)}  ·  {heading}  ·  printed {DateTime.Now:MMMM d, yyyy h:mm tt}  ·  VellaVia {BuildInfo.Version}" };
        for (int p = 0; p < pages.Count; p++)
        {
            // The writer starts with a page already, so only later pictures open a new one.
            if (p > 0) pdf.NewPage();
            double top = 26;
            pdf.DrawText(heading, pdf.Left, top + 8, 8.5, bold: true, PdfColor.Grey);
            double imgTop = top + 16;
            if (layers.Count > 1)
            {
                double x = pdf.Left, y = top + 22;
                foreach (var l in layers)
                {
                    double w = PdfWriter.Measure(l.Name, 8, true);
                    // Wraps the key onto a new row 12 lower when this entry would run past the
                    // right edge.
                    if (x + w + 22 > pdf.Right) { x = pdf.Left; y += 12; }
                    // The 9-point swatch spans y - 7.5 to y + 1.5, beside the 8-point name.
                    pdf.FillRect(x, y - 7.5, 9, 9, Hex(l.Color));
                    pdf.DrawText(l.Name, x + 12, y, 8, bold: true, PdfColor.Black);
                    x += w + 26;
                }
                // The picture starts 8 below the last key row, however many rows wrapped.
                imgTop = y + 8;
            }
            // The heading is already drawn, so a picture of unreadable size leaves the page with
            // the heading only.
            if (!PdfWriter.JpegSize(pages[p], out int pw, out int ph)) continue;
            // The picture may reach no lower than y = 734.
            double availW = pdf.ContentW, availH = 734 - imgTop;
            // Fits the whole picture without distortion. For example, 1200x1600 into 500x692 gives
            // min(0.417, 0.433) = 0.417, drawn 500x667.
            double scale = Math.Min(availW / pw, availH / ph);
            double w2 = pw * scale, h2 = ph * scale;
            // Centred across the content width, since height usually limits the scale.
            double x0 = pdf.Left + (availW - w2) / 2;
            pdf.DrawImage(pages[p], pw, ph, x0, imgTop, w2, h2);
            pdf.StrokeRect(x0, imgTop, w2, h2, PdfColor.Rule, 0.5);
        }
        pdf.Save(outFile);
    }

    /// <summary>Decode a base64 (or data: URL) JPEG body from the renderer.</summary>
    public static byte[]? Picture(JsonElement msg)
    {
        try
        {
            if (!msg.TryGetProperty("img", out var p) || p.ValueKind != JsonValueKind.String) return null;
            string s = p.GetString() ?? "";
            // A data: URL carries its base64 after the first comma. Plain base64 has no comma.
            int comma = s.IndexOf(',');
            return Convert.FromBase64String(comma >= 0 ? s[(comma + 1)..] : s);
        }
        catch { return null; }
    }

    /// <summary>Parse a saved marks file; null when the file can't be read, which is fine:
    /// a set missing or unreadable just prints with nothing.</summary>
    private static JsonNode? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonNode.Parse(json); }
        catch (Exception e) { Log.Warn("Script print: a set of notes couldn't be read.", e); return null; }
    }

    private static PdfColor Hex(string hex)
    {
        try
        {
            // Anything shorter than six hex digits, or not hex, falls back to grey.
            string h = (hex ?? "").TrimStart('#');
            return PdfColor.FromRgb(Convert.ToInt32(h.Substring(0, 2), 16), Convert.ToInt32(h.Substring(2, 2), 16), Convert.ToInt32(h.Substring(4, 2), 16));
        }
        catch { return PdfColor.Grey; }
    }
}
