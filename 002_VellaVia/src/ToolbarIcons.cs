using System.Drawing.Drawing2D;

namespace VellaVia;

/// <summary>
/// The toolbar's line glyphs, drawn with GDI+ on a 24-unit grid and scaled to the size asked for,
/// so they stay sharp at any DPI and take any colour.
/// </summary>
public static class ToolbarIcons
{
    /// <summary>The app's accent cyan.</summary>
    public static readonly Color Cyan = Color.FromArgb(80, 228, 255);

    /// <summary>The glyph named <paramref name="key"/> (new, open, save, saveas, collect, addfiles,
    /// empty, undo, redo, help, settings, play, pause, reset, mail) as a square transparent image;
    /// an unknown name gives an empty one.</summary>
    public static Image Make(string key, int size, Color color)
    {
        var bmp = new Bitmap(Math.Max(1, size), Math.Max(1, size));
        using Graphics g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.ScaleTransform(size / 24f, size / 24f);
        using var pen = new Pen(color, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var brush = new SolidBrush(color);
        void Lines(params float[] xy)
        {
            var pts = new PointF[xy.Length / 2];
            for (int i = 0; i < pts.Length; i++) pts[i] = new PointF(xy[2 * i], xy[2 * i + 1]);
            g.DrawLines(pen, pts);
        }
        void Shape(params float[] xy)
        {
            var pts = new PointF[xy.Length / 2];
            for (int i = 0; i < pts.Length; i++) pts[i] = new PointF(xy[2 * i], xy[2 * i + 1]);
            g.DrawPolygon(pen, pts);
        }
        void Folder() => Shape(3, 6, 9, 6, 11, 8, 21, 8, 21, 19, 3, 19);
        void Disk() { Shape(5, 4, 16, 4, 19, 7, 19, 20, 5, 20); Lines(8, 4, 8, 9, 16, 9, 16, 4); }
        void Turn(bool back)
        {
            // An arrow head, then a line that bends round into a U.
            float s = back ? 1 : -1, x0 = 12 - 8 * s;
            Lines(x0 + 5 * s, 5, x0, 10, x0 + 5 * s, 15);
            using var path = new GraphicsPath();
            path.AddLine(x0, 10, 14 - 2 * s, 10);
            path.AddArc(back ? 7.5f : 2.5f, 10, 9, 9, -90, back ? 180 : -180);
            path.AddLine(14 - 2 * s, 19, 10 - 2 * s, 19);
            g.DrawPath(pen, path);
        }
        switch (key)
        {
            case "new": Shape(6, 3, 14, 3, 18, 7, 18, 21, 6, 21); Lines(14, 3, 14, 7, 18, 7); Lines(12, 11, 12, 17); Lines(9, 14, 15, 14); break;
            case "open": Folder(); break;
            case "save": Disk(); g.DrawRectangle(pen, 8, 14, 8, 6); break;
            case "saveas": Disk(); Shape(9, 19, 10, 16, 15, 11, 17, 13, 12, 18); break;
            case "collect": Folder(); Lines(12, 10, 12, 16); Lines(9, 13, 12, 16, 15, 13); break;
            case "addfiles":
                g.DrawEllipse(pen, 2.8f, 14.7f, 6.8f, 5.4f);
                Lines(9.6f, 17.4f, 9.6f, 3.4f, 14.4f, 7.2f);
                Lines(18.5f, 12, 18.5f, 21); Lines(14, 16.5f, 23, 16.5f);
                break;
            case "empty":
                Lines(4, 8, 4, 4, 8, 4); Lines(16, 4, 20, 4, 20, 8); Lines(20, 16, 20, 20, 16, 20); Lines(8, 20, 4, 20, 4, 16);
                Lines(12, 9, 12, 15); Lines(9, 12, 15, 12);
                break;
            case "undo": Turn(true); break;
            case "redo": Turn(false); break;
            case "help":
                g.DrawEllipse(pen, 3, 3, 18, 18);
                using (var q = new GraphicsPath())
                {
                    q.AddArc(9, 7, 6, 6, 180, 270);
                    q.AddLine(12, 13, 12, 14.5f);
                    g.DrawPath(pen, q);
                }
                g.FillEllipse(brush, 10.8f, 16.3f, 2.4f, 2.4f);
                break;
            case "settings":
                // A cog: eight teeth round a ring, and the hole in the middle.
                Shape(9.93f, 4.27f, 10.52f, 1.5f, 13.48f, 1.5f, 14.07f, 4.27f, 16f, 5.07f, 18.38f, 3.53f, 20.47f, 5.62f,
                      18.93f, 8f, 19.73f, 9.93f, 22.5f, 10.52f, 22.5f, 13.48f, 19.73f, 14.07f, 18.93f, 16f, 20.47f, 18.38f,
                      18.38f, 20.47f, 16f, 18.93f, 14.07f, 19.73f, 13.48f, 22.5f, 10.52f, 22.5f, 9.93f, 19.73f, 8f, 18.93f,
                      5.62f, 20.47f, 3.53f, 18.38f, 5.07f, 16f, 4.27f, 14.07f, 1.5f, 13.48f, 1.5f, 10.52f, 4.27f, 9.93f,
                      5.07f, 8f, 3.53f, 5.62f, 5.62f, 3.53f, 8f, 5.07f);
                g.DrawEllipse(pen, 8.8f, 8.8f, 6.4f, 6.4f);
                break;
            case "play": g.FillPolygon(brush, new[] { new PointF(7, 4.5f), new PointF(19.5f, 12), new PointF(7, 19.5f) }); break;
            case "pause": g.FillRectangle(brush, 6.5f, 5, 4, 14); g.FillRectangle(brush, 13.5f, 5, 4, 14); break;
            case "reset":
                g.DrawArc(pen, 4.5f, 4.5f, 15, 15, -60, 300);
                g.FillPolygon(brush, new[] { new PointF(15.8f, 1.8f), new PointF(20.2f, 7.6f), new PointF(13.2f, 8.4f) });
                break;
            case "mail": g.DrawRectangle(pen, 3, 6, 18, 12); Lines(3, 6, 12, 13, 21, 6); break;
        }
        return bmp;
    }
}
