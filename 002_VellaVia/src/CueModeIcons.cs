namespace VellaVia;

// Little glyphs for the cue End Action modes, drawn as single-stroke ink with
// GDI+ so they can be rendered in any colour at small sizes.
public static class CueModeIcons
{
    public static void Draw(Graphics g, CueMode mode, Rectangle r, Color color)
    {
        // Stroke scales with width but never drops below 1.4: 27 px wide gives 3, anything under
        // 13 px gives 1.4.
        float stroke = Math.Max(1.4f, r.Width / 9f);
        using Pen pen = new(color, stroke);
        using SolidBrush brush = new(color);
        pen.StartCap = pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
        pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
        switch (mode)
        {
            case CueMode.LoopThenNext:      // smaller cycle arrows with a head below: then onward
                // The cycle shrinks to the top-left 72% so the downward head fits in the free
                // bottom-right corner.
                DrawRepeat(g, new Rectangle(r.Left, r.Top,
                    (int)Math.Round(r.Width * 0.72), (int)Math.Round(r.Height * 0.72)), pen, brush);
                float infx = r.Right - r.Width * 0.14f;
                float infr = r.Width * 0.16f;
                g.FillPolygon(brush, new[] {
                    new PointF(infx - infr, r.Bottom - r.Height * 0.32f),
                    new PointF(infx + infr, r.Bottom - r.Height * 0.32f),
                    new PointF(infx, r.Bottom - 1) });
                break;
            case CueMode.Devamp:            // two cycles then a head
                DrawRepeat(g, new Rectangle(r.Left, r.Top,
                    (int)Math.Round(r.Width * 0.7), r.Height), pen, brush);
                // The shaft starts at 62% width, inside the 70% cycle box, so it joins the cycle's
                // right side.
                float hx = r.Left + r.Width * 0.62f;
                float hy = r.Top + r.Height / 2f;
                g.DrawLine(pen, hx, hy, r.Right - r.Width * 0.12f, hy);
                float h = r.Width * 0.16f;
                g.FillPolygon(brush, new[] {
                    new PointF(r.Right - 1, hy), new PointF(r.Right - h * 1.6f, hy - h),
                    new PointF(r.Right - h * 1.6f, hy + h) });
                break;
            case CueMode.PlayLoop:          // two-way arrows (the classic loop symbol)
            case CueMode.LoopForever:
                DrawRepeat(g, r, pen, brush);
                if (mode == CueMode.LoopForever)
                {
                    float d = Math.Max(2f, r.Width / 5f);   // a dot in the middle: no end
                    g.FillEllipse(brush, r.Left + r.Width / 2f - d / 2f, r.Top + r.Height / 2f - d / 2f, d, d);
                }
                break;
            case CueMode.AutoFollow:        // a single arrow into a bar
                g.DrawLine(pen, r.Left + r.Width / 2f, r.Top + 1, r.Left + r.Width / 2f, r.Bottom - r.Height * 0.35f);
                float w = r.Width * 0.28f;
                g.FillPolygon(brush, new[] {
                    new PointF(r.Left + r.Width / 2f - w, r.Bottom - r.Height * 0.42f),
                    new PointF(r.Left + r.Width / 2f + w, r.Bottom - r.Height * 0.42f),
                    new PointF(r.Left + r.Width / 2f, r.Bottom - r.Height * 0.15f) });
                g.DrawLine(pen, r.Left + 2, r.Bottom - 1, r.Right - 2, r.Bottom - 1);
                break;
            // OneShot and any mode not listed above get this glyph.
            default:                        // a play glyph then a bar
                float cy = r.Top + r.Height * 0.18f;
                float cby = r.Bottom - r.Height * 0.18f;
                g.FillPolygon(brush, new[] {
                    new PointF(r.Left + 1, cy), new PointF(r.Left + r.Width * 0.62f, r.Top + r.Height / 2f),
                    new PointF(r.Left + 1, cby) });
                // Inset by a full stroke so the round-capped bar stays inside r.
                g.DrawLine(pen, r.Right - stroke, cy, r.Right - stroke, cby);
                break;
        }
    }

    // An open circular two-way: a C going one way, a C going the other.
    static void DrawRepeat(Graphics g, Rectangle r, Pen pen, Brush brush)
    {
        float left = r.Left + 1, right = r.Right - 1;
        float top = r.Top + r.Height * 0.2f, bottom = r.Bottom - r.Height * 0.2f;
        float mid = (top + bottom) / 2;
        // Example: a 20 px high box spans 12 px between top and bottom, giving a radius of 5.4.
        float rad = Math.Max(2f, (bottom - top) * 0.45f);
        float d = rad * 2;
        float head = Math.Max(2.5f, r.Width * 0.2f);
        using (System.Drawing.Drawing2D.GraphicsPath top1 = new())
        {               // top half: up the left side, around and across to the right
            top1.AddLine(left, mid + 0.5f, left, top + rad);
            // GDI+ angles run clockwise with y pointing down, so 180° to 270° turns from the left
            // side up to the top.
            top1.AddArc(left, top, d, d, 180f, 90f);
            // Stops short by the head size so the line ends at the arrowhead's base, not past its
            // tip.
            top1.AddLine(left + rad, top, right - head, top);
            g.DrawPath(pen, top1);
        }
        g.FillPolygon(brush, new[] {
            new PointF(right + 0.5f, top), new PointF(right - head, top - head * 0.8f),
            new PointF(right - head, top + head * 0.8f) });
        using (System.Drawing.Drawing2D.GraphicsPath bot = new())
        {               // bottom half: down the right side, around and across to the left
            bot.AddLine(right, mid - 0.5f, right, bottom - rad);
            bot.AddArc(right - d, bottom - d, d, d, 0f, 90f);
            bot.AddLine(right - rad, bottom, left + head, bottom);
            g.DrawPath(pen, bot);
        }
        g.FillPolygon(brush, new[] {
            new PointF(left - 0.5f, bottom), new PointF(left + head, bottom - head * 0.8f),
            new PointF(left + head, bottom + head * 0.8f) });
    }
}
