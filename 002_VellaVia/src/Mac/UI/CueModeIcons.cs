using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace VellaVia.Mac.UI;

/// <summary>
/// Playback-mode icons, drawn as vectors. The normal mode is an arrow into a bar. Other modes use a repeat glyph: plain, with a centre dot, with a downward arrow, or with a horizontal arrow. The pause mode is a downward arrow onto a base line. Normal cues are grey and all other modes are green.
/// </summary>
public static class CueModeIcons
{
    private static readonly IBrush Green = new SolidColorBrush(Color.FromRgb(0x3C, 0xD2, 0x6E));
    private static readonly IBrush Grey = new SolidColorBrush(Color.FromRgb(140, 140, 152));

    /// <summary>
    /// Only Normal is grey; every other value, including any mode added later, comes out green.
    /// </summary>
    public static IBrush ColorFor(CueMode mode)
        => mode == CueMode.PlayOnce ? Grey : Green;

    /// <summary>Strokes the glyph for one cue mode into the rectangle r.</summary>
    public static void Draw(DrawingContext g, CueMode mode, Rect r, IBrush color)
    {
        // The stroke width follows the box: a 14-wide rect gives 14/9 ≈ 1.56, and small rects
        // never go below 1.4.
        double w = Math.Max(1.4, r.Width / 9);
        var pen = new Pen(color, w, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        switch (mode)
        {
            // Normal, and any mode without its own case, draws the arrow-into-bar glyph.
            default:
                double my = r.Y + r.Height * 0.18;
                double ly = r.Bottom - r.Height * 0.18;
                Fill(g, color, new Point(r.X + 1, my), new Point(r.X + r.Width * 0.62, r.Y + r.Height / 2), new Point(r.X + 1, ly));
                // The bar sits one stroke width in from the right edge, so its stroke stays inside
                // r.
                g.DrawLine(pen, new Point(r.Right - w, my), new Point(r.Right - w, ly));
                break;
            case CueMode.PlayLoop:
            case CueMode.LoopForever:
                DrawRepeat(g, r, pen, color);
                if (mode == CueMode.LoopForever)
                {
                    // The dot's diameter is a fifth of the width with a floor of 2, so it is 2.8
                    // at 14 wide.
                    double d = Math.Max(2, r.Width / 5);
                    g.DrawEllipse(color, null, new Point(r.X + r.Width / 2, r.Y + r.Height / 2), d / 2, d / 2);
                }
                break;
            case CueMode.AutoFollow:
                double x = r.X + r.Width / 2;
                // The shaft ends 35% above the bottom, inside the arrowhead whose base is at 42%,
                // so the shaft and head join without a gap.
                g.DrawLine(pen, new Point(x, r.Y + 1), new Point(x, r.Bottom - r.Height * 0.35));
                double a = r.Width * 0.28;
                Fill(g, color, new Point(x - a, r.Bottom - r.Height * 0.42), new Point(x + a, r.Bottom - r.Height * 0.42), new Point(x, r.Bottom - r.Height * 0.15));
                g.DrawLine(pen, new Point(r.X + 2, r.Bottom - 1), new Point(r.Right - 2, r.Bottom - 1));
                break;
            case CueMode.LoopThenNext:
                // The repeat glyph shrinks to the upper-left 72%, leaving the lower-right corner
                // for the downward arrow.
                DrawRepeat(g, new Rect(r.X, r.Y, r.Width * 0.72, r.Height * 0.72), pen, color);
                double ax = r.Right - r.Width * 0.14;
                double ah = r.Width * 0.16;
                Fill(g, color, new Point(ax - ah, r.Bottom - r.Height * 0.32), new Point(ax + ah, r.Bottom - r.Height * 0.32), new Point(ax, r.Bottom - 1));
                break;
            case CueMode.Devamp:
                // The repeat glyph keeps the left 70%. The arrow shaft starts at 62%, overlapping
                // its right leg, and runs under the head, whose base is 1.6 × hr (about 0.26 of
                // the width) in from the right.
                DrawRepeat(g, new Rect(r.X, r.Y, r.Width * 0.7, r.Height), pen, color);
                double hy = r.Y + r.Height / 2;
                double hx = r.X + r.Width * 0.62;
                g.DrawLine(pen, new Point(hx, hy), new Point(r.Right - r.Width * 0.12, hy));
                double hr = r.Width * 0.16;
                Fill(g, color, new Point(r.Right - 1, hy), new Point(r.Right - hr * 1.6, hy - hr), new Point(r.Right - hr * 1.6, hy + hr));
                break;
        }
    }

    /// <summary>
    /// Fills a closed polygon with no outline. It needs at least one point, because points[0] is
    /// always read.
    /// </summary>
    private static void Fill(DrawingContext g, IBrush brush, params Point[] points)
    {
        var geo = new StreamGeometry();
        using (StreamGeometryContext sg = geo.Open())
        {
            sg.BeginFigure(points[0], true);
            for (int i = 1; i < points.Length; i++) sg.LineTo(points[i]);
            sg.EndFigure(true);
        }
        g.DrawGeometry(brush, null, geo);
    }

    /// <summary>The repeat glyph: an upper path that rises on the left and bends into a rightward arrowhead, and a lower path that falls on the right and bends back into a leftward arrowhead. Both paths are stroked with the same pen.</summary>
    private static void DrawRepeat(DrawingContext g, Rect r, Pen pen, IBrush brush)
    {
        // top and bot are inset by 20% of the height. The corner radius is 45% of the gap between
        // them, at least 2, and the arrowhead length is at least 2.5.
        double x = r.X + 1, right = r.Right - 1, top = r.Y + r.Height * 0.2, bot = r.Bottom - r.Height * 0.2;
        double my = (top + bot) / 2;
        double rr = Math.Max(2, (bot - top) * 0.45), head = Math.Max(2.5, r.Width * 0.2);
        var ring = new StreamGeometry();
        using (StreamGeometryContext c = ring.Open())
        {
            c.BeginFigure(new Point(x, my + 0.5), false);      // a hair below centre
            c.LineTo(new Point(x, top + rr));
            // The clockwise arc rounds the top-left corner from the left leg into the top edge.
            c.ArcTo(new Point(x + rr, top), new Size(rr, rr), 0, false, SweepDirection.Clockwise);
            c.LineTo(new Point(right - head, top));
            c.EndFigure(false);
        }
        g.DrawGeometry(null, pen, ring);
        // The tip sits half a pixel past right, and the base reaches head*0.8 above and below the
        // top line.
        Fill(g, brush, new Point(right + 0.5, top), new Point(right - head, top - head * 0.8), new Point(right - head, top + head * 0.8));
        // the return leg, stroked with the same pen as the upper path
        var shaft = new StreamGeometry();
        using (StreamGeometryContext c = shaft.Open())
        {
            c.BeginFigure(new Point(right, my - 0.5), false);  // the mirrored half-gap
            c.LineTo(new Point(right, bot - rr));
            // The same turn, mirrored, rounds the bottom-right corner into the bottom edge.
            c.ArcTo(new Point(right - rr, bot), new Size(rr, rr), 0, false, SweepDirection.Clockwise);
            c.LineTo(new Point(x + head, bot));
            c.EndFigure(false);
        }
        g.DrawGeometry(null, pen, shaft);
        Fill(g, brush, new Point(x - 0.5, bot), new Point(x + head, bot - head * 0.8), new Point(x + head, bot + head * 0.8));
    }
}

/// <summary>The mode read-out of a cue line: a 14x14 control that draws the icon for its mode.</summary>
public sealed class CueModeIconView : Control
{
    /// <summary>
    /// A null brush falls back to the mode's own colour.
    /// </summary>
    public CueModeIconView(CueMode mode, IBrush? brush = null)
    {
        Mode = mode;
        Brush = brush ?? CueModeIcons.ColorFor(mode);
        Width = Height = 14;
    }
    public CueMode Mode { get; }
    public IBrush Brush { get; }

    /// <summary>
    /// This always draws into a fixed 14x14 rect, whatever size layout gives the control.
    /// </summary>
    public override void Render(DrawingContext g)
        => CueModeIcons.Draw(g, Mode, new Rect(0, 0, 14, 14), Brush);
}
