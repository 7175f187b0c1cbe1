using System.Globalization;
using System.Text;

namespace VellaVia;

/// <summary>Visual Basic's lenient conversions.</summary>
public static class Vb
{
    /// <summary>
    /// The number at the start of the text, like VB's Val: blanks, tabs and line breaks are
    /// skipped, reading stops at the first character that can't continue the number, and text
    /// with no number gives 0. "  12 34abc" gives 1234, "-1.5e2x" gives -150, "&amp;H1F" gives 31.
    /// </summary>
    public static double Val(string text)
    {
        var chars = (text ?? "").Where(c => c != ' ' && c != '\t' && c != '\r' && c != '\n').ToArray();
        string s = new string(chars);
        // &H hex and &O octal.
        if (s.Length > 2 && s[0] == '&' && (s[1] == 'H' || s[1] == 'h' || s[1] == 'O' || s[1] == 'o'))
        {
            int radix = s[1] == 'H' || s[1] == 'h' ? 16 : 8;
            long n = 0;
            foreach (char c in s.Substring(2))
            {
                int d = Uri.IsHexDigit(c) ? Convert.ToInt32(c.ToString(), 16) : 99;
                if (d >= radix) break;
                n = n * radix + d;
            }
            return n;
        }
        var sb = new StringBuilder();
        bool dot = false, exp = false, digits = false;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (char.IsDigit(c) && c < 128) { sb.Append(c); digits = true; }
            else if ((c == '+' || c == '-') && (i == 0 || sb.Length > 0 && sb[sb.Length - 1] == 'E')) sb.Append(c);
            else if (c == '.' && !dot && !exp) { sb.Append(c); dot = true; }
            else if ((c == 'e' || c == 'E' || c == 'd' || c == 'D') && digits && !exp) { sb.Append('E'); exp = true; }
            else break;
        }
        // Trailing pieces that don't finish a number ("1e", "-", ".") are dropped before parsing.
        string num = sb.ToString().TrimEnd('E', '+', '-');
        return double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
    }
}
