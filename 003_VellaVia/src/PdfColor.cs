/*
 * Holds an immutable RGB colour as three fractions, plus the named colours the printing code draws
 * with.
 */
namespace VellaVia;

public readonly struct PdfColor
{
    public readonly double R, G, B;

    public PdfColor(double r, double g, double b)
    {
        R = r;
        G = g;
        B = b;
    }

    /// <summary>
    /// Scales 0–255 channel values to fractions, e.g. 0x96 (150) becomes 150/255 ≈ 0.588; nothing
    /// clamps inputs outside 0–255.
    /// </summary>
    public static PdfColor FromRgb(int r, int g, int b) => new(r / 255.0, g / 255.0, b / 255.0);

    /// <summary>
    /// These shades are given directly as fractions, so Black is a slightly bluish near-black
    /// rather than 0, 0, 0.
    /// </summary>
    public static readonly PdfColor Black = new(0.08, 0.08, 0.1);
    public static readonly PdfColor Grey = new(0.42, 0.42, 0.46);
    public static readonly PdfColor Rule = new(0.78, 0.78, 0.82);
    public static readonly PdfColor Band = new(0.93, 0.94, 0.96);
    public static readonly PdfColor Header = new(0.13, 0.14, 0.18);
    public static readonly PdfColor White = new(1, 1, 1);
    public static readonly PdfColor Accent = FromRgb(0x00, 0x96, 0xBE);
    public static readonly PdfColor Amber = FromRgb(0xD6, 0x8C, 0x00);
    public static readonly PdfColor Red = FromRgb(0xC8, 0x28, 0x28);
}
