using System.Globalization;

namespace VellaVia;

/// <summary>
/// The call sheet as a PDF, laid out like the cue list report (core ShowReport): a title band, then
/// the cue buttons placed on the script page by page, each with its number, name, the script line
/// beside it and its notes, and last the cues that have no button on the script yet.
/// </summary>
public static class PdfReport
{
    public static void WriteCallSheet(string file, string title, string scriptName,
                                      List<CallSheet.Entry> entries, List<CallSheet.Entry> notPlaced)
    {
        var pdf = new PdfWriter
        {
            FooterText = $"{title}  ·  Call sheet  ·  {scriptName}  ·  {DateTime.Now:MMMM d, yyyy h:mm tt}  ·  VellaVia {BuildInfo.Version}",
        };
        pdf.FillRect(0, 0, 612, 86, PdfColor.Header);
        pdf.DrawText(title, pdf.Left, 44, 22, true, PdfColor.White);
        pdf.DrawText("CALL SHEET", pdf.Left, 66, 9, true, PdfColor.FromRgb(120, 220, 255));
        pdf.DrawTextRight(scriptName, pdf.Right, 66, 9, false, PdfColor.FromRgb(200, 200, 210));
        pdf.Space(86 - pdf.Y + 16);

        if (entries.Count == 0) pdf.Text("No cue buttons are placed on the script yet.", 10, false, PdfColor.Grey);
        foreach (var page in entries.GroupBy(e => e.Page))
        {
            Heading(pdf, page.Key > 0 ? "SCRIPT PAGE " + page.Key.ToString(CultureInfo.InvariantCulture) : "NOT ON A PAGE");
            foreach (var e in page) Row(pdf, e);
        }
        if (notPlaced.Count > 0)
        {
            Heading(pdf, "CUES NOT ON THE SCRIPT");
            foreach (var e in notPlaced) Row(pdf, e);
        }
        pdf.Save(file);
    }

    private static void Heading(PdfWriter w, string text)
    {
        w.Need(50);
        w.Space(8);
        w.Text(text, 11, true, PdfColor.Header);
        w.Line(w.Left, w.Y + 1, w.Right, w.Y + 1, PdfColor.Accent, 1);
        w.Space(6);
    }

    /// <summary>One cue: its number (Q for a cue, H for a quick hit) and name, then the script line and the notes.</summary>
    private static void Row(PdfWriter w, CallSheet.Entry e)
    {
        const double indent = 56, size = 9, step = 11.7;
        double width = w.ContentW - indent;
        var line = string.IsNullOrWhiteSpace(e.Line) ? new List<string>() : PdfWriter.Wrap("“" + e.Line + "”", size, false, width);
        var notes = string.IsNullOrWhiteSpace(e.Notes) ? new List<string>() : PdfWriter.Wrap(e.Notes.Trim(), size, false, width);
        w.Need(step * (1 + Math.Min(3, line.Count + notes.Count)) + 4);
        w.DrawText((e.IsHit ? "H" : "Q") + e.Number.ToString(CultureInfo.InvariantCulture), w.Left, w.Y + size, 10, true, e.IsHit ? PdfColor.Amber : PdfColor.Accent);
        w.DrawText(PdfWriter.Wrap(e.Name, 10, true, width)[0], w.Left + indent, w.Y + size, 10, true);
        w.Space(step + 1);
        foreach (var l in line)
        {
            w.Need(step);
            w.DrawText(l, w.Left + indent, w.Y + size, size, false);
            w.Space(step);
        }
        foreach (var l in notes)
        {
            w.Need(step);
            w.DrawText(l, w.Left + indent, w.Y + size, size, false, PdfColor.Grey);
            w.Space(step);
        }
        w.Line(w.Left, w.Y + 2, w.Right, w.Y + 2, PdfColor.Rule, 0.5);
        w.Space(5);
    }
}
