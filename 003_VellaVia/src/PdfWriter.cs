using System.Globalization;
using System.Text;

namespace VellaVia;

/// <summary>
/// A small PDF writer for the reports: US-letter pages, the built-in Helvetica and Helvetica-Bold
/// fonts with WinAnsi text, filled and stroked shapes, JPEG pictures, and a footer on every page.
/// Positions are points from the top-left corner of the page, y growing down, and text sits on its
/// baseline. Y is the layout cursor, from the top margin down to the footer.
/// </summary>
public sealed class PdfWriter
{
    private const double PageW = 612, PageH = 792, Margin = 36, Bottom = 744;

    /// <summary>Character widths in 1/1000 em for WinAnsi codes 32 to 255 (from the fonts' AFM metrics).</summary>
    private static readonly int[] Regular = Widths("278,278,355,556,556,889,667,191,333,333,389,584,278,333,278,278,556,556,556,556,556,556,556,556,556,556,278,278,584,584,584,556,1015,667,667,722,722,667,611,778,722,278,500,667,556,833,722,778,667,778,722,667,611,722,667,944,667,667,611,278,278,278,469,556,333,556,556,500,556,556,278,556,556,222,222,500,222,833,556,556,556,556,333,500,278,556,500,722,500,500,500,334,260,334,584,0,556,0,222,556,333,1000,556,556,333,1000,667,333,1000,0,611,0,0,222,222,333,333,350,556,1000,333,1000,500,333,944,0,500,667,278,333,556,556,556,556,260,556,333,737,370,556,584,333,737,333,400,584,333,333,333,578,537,278,333,333,365,556,834,834,834,611,667,667,667,667,667,667,1000,722,667,667,667,667,278,278,278,278,722,722,778,778,778,778,778,584,778,722,722,722,722,667,667,611,556,556,556,556,556,556,889,500,556,556,556,556,278,278,278,278,556,556,556,556,556,556,556,584,611,556,556,556,556,500,556,500");
    private static readonly int[] Bold = Widths("278,333,474,556,556,889,722,238,333,333,389,584,278,333,278,278,556,556,556,556,556,556,556,556,556,556,333,333,584,584,584,611,975,722,722,722,722,667,611,778,722,278,556,722,611,833,722,778,667,778,722,667,611,722,667,944,667,667,611,333,278,333,584,556,333,556,611,556,611,556,333,611,611,278,278,556,278,889,611,611,611,611,389,556,333,611,556,778,556,556,500,389,280,389,584,0,556,0,278,556,500,1000,556,556,333,1000,667,333,1000,0,611,0,0,278,278,500,500,350,556,1000,333,1000,556,333,944,0,500,667,278,333,556,556,556,556,280,556,333,737,370,556,584,333,737,333,400,584,333,333,333,611,556,278,333,333,365,556,834,834,834,611,722,722,722,722,722,722,1000,722,667,667,667,667,278,278,278,278,722,722,778,778,778,778,778,584,778,722,722,722,722,667,667,611,556,556,556,556,556,556,889,556,556,556,556,556,278,278,278,278,611,611,611,611,611,611,611,584,611,611,611,611,611,556,611,556");
    /// <summary>The characters of WinAnsi codes 0x80 to 0x9F; the other codes are Latin-1's.</summary>
    private const string Ansi80 = "€\u0081‚ƒ„…†‡ˆ‰Š‹Œ\u008DŽ\u008F\u0090‘’“”•–—˜™š›œ\u009DžŸ";

    private readonly List<StringBuilder> _pages = new();
    private readonly List<(byte[] Jpeg, int W, int H, int Components)> _images = new();
    private StringBuilder _page = null!;

    /// <summary>The writer starts with one empty page.</summary>
    public PdfWriter() => NewPage();

    /// <summary>The line at the foot of every page, beside its page number.</summary>
    public string FooterText { get; set; } = "";
    public double Left => Margin;
    public double Right => PageW - Margin;
    public double ContentW => Right - Left;
    /// <summary>The layout cursor: points from the top of the page.</summary>
    public double Y { get; private set; }
    /// <summary>The space left on the page below Y.</summary>
    public double Room => Bottom - Y;

    public void NewPage()
    {
        _page = new StringBuilder();
        _pages.Add(_page);
        Y = Margin;
    }

    /// <summary>Starts a new page when less than this is left on the current one.</summary>
    public void Need(double height)
    {
        if (Room < height) NewPage();
    }

    public void Space(double height) => Y += height;

    /// <summary>Flowing text at the cursor, wrapped to the content width, 1.3 lines apart; each line
    /// goes on the next page when it doesn't fit.</summary>
    public void Text(string text, double size, bool bold = false, PdfColor? color = null)
    {
        foreach (var line in Wrap(text, size, bold, ContentW))
        {
            Need(size * 1.3);
            DrawText(line, Left, Y + size, size, bold, color);
            Space(size * 1.3);
        }
    }

    public void DrawText(string text, double x, double y, double size, bool bold = false, PdfColor? color = null)
    {
        if (string.IsNullOrEmpty(text)) return;
        var c = color ?? PdfColor.Black;
        _page.Append("BT /").Append(bold ? "F2 " : "F1 ").Append(N(size)).Append(" Tf ")
            .Append(Rgb(c)).Append(" rg ").Append(N(x)).Append(' ').Append(N(PageH - y)).Append(" Td (");
        foreach (char ch in text)
        {
            int b = Code(ch);
            if (b == '(' || b == ')' || b == '\\') _page.Append('\\').Append((char)b);
            else if (b < 32 || b > 126) _page.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
            else _page.Append((char)b);
        }
        _page.Append(") Tj ET\n");
    }

    /// <summary>Text whose right end is at x.</summary>
    public void DrawTextRight(string text, double x, double y, double size, bool bold = false, PdfColor? color = null) =>
        DrawText(text, x - Measure(text, size, bold), y, size, bold, color);

    public void FillRect(double x, double y, double w, double h, PdfColor color) =>
        _page.Append(Rgb(color)).Append(" rg ").Append(Box(x, y, w, h)).Append(" re f\n");

    public void StrokeRect(double x, double y, double w, double h, PdfColor color, double width) =>
        _page.Append(Rgb(color)).Append(" RG ").Append(N(width)).Append(" w ").Append(Box(x, y, w, h)).Append(" re S\n");

    public void Line(double x1, double y1, double x2, double y2, PdfColor color, double width) =>
        _page.Append(Rgb(color)).Append(" RG ").Append(N(width)).Append(" w ").Append(N(x1)).Append(' ').Append(N(PageH - y1))
            .Append(" m ").Append(N(x2)).Append(' ').Append(N(PageH - y2)).Append(" l S\n");

    /// <summary>A JPEG of pw x ph pixels, drawn into the box at x, y (its top left), w x h points.</summary>
    public void DrawImage(byte[] jpeg, int pw, int ph, double x, double y, double w, double h)
    {
        ReadJpeg(jpeg, out _, out _, out int components);
        _images.Add((jpeg, pw, ph, components));
        _page.Append("q ").Append(N(w)).Append(" 0 0 ").Append(N(h)).Append(' ').Append(N(x)).Append(' ').Append(N(PageH - y - h))
            .Append(" cm /Im").Append(_images.Count).Append(" Do Q\n");
    }

    /// <summary>The width of text in points.</summary>
    public static double Measure(string text, double size, bool bold)
    {
        var widths = bold ? Bold : Regular;
        double units = 0;
        foreach (char ch in text ?? "")
        {
            int b = Code(ch);
            if (b >= 32) units += widths[b - 32];
        }
        return units * size / 1000;
    }

    /// <summary>Breaks text into lines no wider than width: at the line breaks it holds, then between
    /// words, and inside a word too long for a line. Empty text gives one empty line.</summary>
    public static List<string> Wrap(string text, double size, bool bold, double width)
    {
        var lines = new List<string>();
        foreach (var para in (text ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            string line = "";
            foreach (var word in para.Split(' '))
            {
                string next = line.Length == 0 ? word : line + " " + word;
                if (Measure(next, size, bold) <= width) { line = next; continue; }
                if (line.Length > 0) lines.Add(line);
                string rest = word;
                while (rest.Length > 1 && Measure(rest, size, bold) > width)
                {
                    int n = 1;
                    while (n < rest.Length - 1 && Measure(rest.Substring(0, n + 1), size, bold) <= width) n++;
                    lines.Add(rest.Substring(0, n));
                    rest = rest.Substring(n);
                }
                line = rest;
            }
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>The pixel size from a JPEG's frame header; false when there is none.</summary>
    public static bool JpegSize(byte[] jpeg, out int width, out int height) => ReadJpeg(jpeg, out width, out height, out _);

    /// <summary>Writes the pages, each with its footer, as a PDF file.</summary>
    public void Save(string path)
    {
        for (int i = 0; i < _pages.Count; i++)
        {
            var keep = _page;
            _page = _pages[i];
            Line(Left, Bottom + 8, Right, Bottom + 8, PdfColor.Rule, 0.5);
            string number = $"Page {i + 1} of {_pages.Count}";
            DrawText(Wrap(FooterText, 7, false, ContentW - Measure(number, 7, false) - 16)[0], Left, Bottom + 20, 7, false, PdfColor.Grey);
            DrawTextRight(number, Right, Bottom + 20, 7, false, PdfColor.Grey);
            _page = keep;
        }

        // Objects: 1 catalog, 2 page tree, 3 and 4 fonts, then the pictures, the shared resources,
        // and a page and its content for each page.
        int resources = 5 + _images.Count, firstPage = resources + 1;
        var offsets = new List<long>();
        using var file = new MemoryStream();
        void Raw(string s) { var bytes = Encoding.ASCII.GetBytes(s); file.Write(bytes, 0, bytes.Length); }
        void Obj(string body) { offsets.Add(file.Position); Raw($"{offsets.Count} 0 obj\n{body}\nendobj\n"); }
        void Stream(string dict, byte[] data)
        {
            offsets.Add(file.Position);
            Raw($"{offsets.Count} 0 obj\n<< {dict}/Length {data.Length} >>\nstream\n");
            file.Write(data, 0, data.Length);
            Raw("\nendstream\nendobj\n");
        }

        Raw("%PDF-1.4\n");
        // A comment of four high bytes marks the file as binary.
        file.Write(new byte[] { (byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n' }, 0, 6);
        Obj("<< /Type /Catalog /Pages 2 0 R >>");
        var kids = string.Join(" ", Enumerable.Range(0, _pages.Count).Select(i => $"{firstPage + i * 2} 0 R"));
        Obj($"<< /Type /Pages /Kids [{kids}] /Count {_pages.Count} >>");
        Obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        Obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
        foreach (var im in _images)
        {
            string space = im.Components == 1 ? "/DeviceGray" : im.Components == 4 ? "/DeviceCMYK" : "/DeviceRGB";
            Stream($"/Type /XObject /Subtype /Image /Width {im.W} /Height {im.H} /ColorSpace {space} /BitsPerComponent 8 /Filter /DCTDecode ", im.Jpeg);
        }
        var names = string.Concat(Enumerable.Range(1, _images.Count).Select(i => $"/Im{i} {4 + i} 0 R "));
        Obj($"<< /Font << /F1 3 0 R /F2 4 0 R >> /XObject << {names}>> >>");
        foreach (var page in _pages)
        {
            Obj($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources {resources} 0 R /Contents {offsets.Count + 2} 0 R >>");
            Stream("", Encoding.ASCII.GetBytes(page.ToString()));
        }

        long xref = file.Position;
        var sb = new StringBuilder($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) sb.Append(o.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        sb.Append($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        Raw(sb.ToString());
        File.WriteAllBytes(path, file.ToArray());
    }

    /// <summary>The WinAnsi code of a character; '?' when it has none.</summary>
    private static int Code(char ch)
    {
        if (ch == '\t' || ch == '\u00A0') return ' ';
        if (ch < 0x80 || (ch >= 0xA0 && ch <= 0xFF)) return ch;
        int i = Ansi80.IndexOf(ch);
        return i >= 0 && ch > 0xFF ? 0x80 + i : '?';
    }

    private static bool ReadJpeg(byte[] jpeg, out int width, out int height, out int components)
    {
        width = height = 0;
        components = 3;
        if (jpeg == null || jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) return false;
        int i = 2;
        while (i + 3 < jpeg.Length)
        {
            if (jpeg[i] != 0xFF) return false;
            int marker = jpeg[i + 1];
            // Fill bytes, and markers that carry no length.
            if (marker == 0xFF) { i++; continue; }
            if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD8)) { i += 2; continue; }
            int length = (jpeg[i + 2] << 8) | jpeg[i + 3];
            // Start of frame: any SOFn except DHT (C4), JPG (C8) and DAC (CC).
            if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
            {
                if (i + 9 >= jpeg.Length) return false;
                height = (jpeg[i + 5] << 8) | jpeg[i + 6];
                width = (jpeg[i + 7] << 8) | jpeg[i + 8];
                components = jpeg[i + 9];
                return width > 0 && height > 0;
            }
            if (marker == 0xDA || marker == 0xD9) return false;
            i += 2 + length;
        }
        return false;
    }

    private static int[] Widths(string list) => list.Split(',').Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
    private static string N(double v) => Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);
    private static string Rgb(PdfColor c) => $"{N(c.R)} {N(c.G)} {N(c.B)}";
    private static string Box(double x, double y, double w, double h) => $"{N(x)} {N(PageH - y - h)} {N(w)} {N(h)}";
}
