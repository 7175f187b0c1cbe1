/*
 * Shows a square room spanning -1 to +1 on both axes with the layout's speakers on a ring, and
 * lets the user drag a puck that writes the pan position into the shared CueRouting. Mouse down
 * starts a drag and captures the mouse, each move turns the point into room coordinates with
 * FromScreen, and SetPosition stores the rounded X and Y on the routing and raises
 * PositionChanged. The view writes to the same CueRouting instance it was handed, so the caller
 * sees every change. OnPaint maps room coordinates back with ToScreen and shades each speaker from
 * SpeakerLevels. Those levels combine the gains of the left and right endpoints that
 * Speakers.StereoPoints derives from the routing.
 */
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace VellaVia;

/// <summary>
/// Surround pan field: a square room spanning -1..+1 on both axes with (0,0) at the
/// centre, the layout's speakers on a ring, and a draggable puck. Speakers light by the
/// gain the current pan gives them; the centre speaker is shown dimmed when the route
/// does not use it.
/// </summary>
public class SurroundPanView : Control
{
    public event EventHandler? PositionChanged;

    public SurroundPanView()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.FromArgb(0x12, 0x12, 0x16);
        ForeColor = Color.FromArgb(0x8c, 0x8c, 0x98);
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// A Stereo layout is replaced by 5.1 in the setter, so the field never holds Stereo.
    /// </summary>
    private SpeakerLayout _layout = SpeakerLayout.Surround5_1;

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public SpeakerLayout Layout
    {
        get => _layout;
        set { _layout = value == SpeakerLayout.Stereo ? SpeakerLayout.Surround5_1 : value; Invalidate(); }
    }

    private CueRouting _routing = new CueRouting();

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public CueRouting Routing { get => _routing; set { _routing = value ?? new CueRouting(); Invalidate(); } }

    private static readonly Color RoomBack   = Color.FromArgb(26, 26, 32);
    private static readonly Color RingColor  = Color.FromArgb(70, 70, 84);
    private static readonly Color SpeakerOff = Color.FromArgb(60, 60, 72);
    private static readonly Color SpeakerOn  = Color.FromArgb(60, 210, 110);
    private static readonly Color PuckColor  = Color.FromArgb(90, 170, 255);

    /// <summary>
    /// The largest centred square that leaves a 30-logical-pixel margin, with a side of at least
    /// 10. It is recomputed on every use, so it follows resizes.
    /// </summary>
    private RectangleF Room
    {
        get
        {
            int pad = LogicalToDeviceUnits(30);
            int side = Math.Max(10, Math.Min(Width, Height) - pad * 2);
            return new RectangleF((Width - side) / 2f, (Height - side) / 2f, side, side);
        }
    }

    // x = -1 is the left edge of the room, y = +1 the front (top) edge.
    private PointF ToScreen(double x, double y)
    {
        var r = Room;
        // With a 200 by 200 control at 96 DPI the room is 140 square at (30, 30). Then (0, 1) maps
        // to (100, 30), the top centre, and (-1, -1) maps to (30, 170), the bottom left.
        return new PointF((float)(r.Left + ((x + 1) / 2d) * r.Width),
                          (float)(r.Top + ((1 - y) / 2d) * r.Height));
    }

    /// <summary>
    /// Inverse of ToScreen, clamped to the room, so a drag outside the control still gives edge
    /// values.
    /// </summary>
    private void FromScreen(Point p, ref double x, ref double y)
    {
        var r = Room;
        x = Math.Max(-1, Math.Min(1, ((p.X - r.Left) / r.Width) * 2 - 1));
        // Example: in the 140-pixel room, a click at X = 102 gives (72 / 140) * 2 - 1 ≈ 0.029,
        // which the snap below turns into 0.
        y = Math.Max(-1, Math.Min(1, 1 - ((p.Y - r.Top) / r.Height) * 2));
        // Snap to the centre lines when close, so dead centre is reachable by hand.
        if (Math.Abs(x) < 0.04) x = 0; if (Math.Abs(y) < 0.04) y = 0;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        var r = Room;
        bool armed = Enabled;

        using (var back = new SolidBrush(RoomBack)) g.FillRectangle(back, r);
        using (var ring = new Pen(RingColor))
        {
            g.DrawRectangle(ring, r.X, r.Y, r.Width, r.Height);
            ring.DashStyle = DashStyle.Dot;
            g.DrawEllipse(ring, r);
            g.DrawLine(ring, r.Left + r.Width / 2, r.Top, r.Left + r.Width / 2, r.Bottom);
            g.DrawLine(ring, r.Left, r.Top + r.Height / 2, r.Right, r.Top + r.Height / 2);
        }

        // Created on each paint and disposed at the end of OnPaint.
        var tiny = new Font("Segoe UI", 7.5f, FontStyle.Bold);
        TextRenderer.DrawText(g, "STAGE / FRONT", tiny,
            new Rectangle((int)Math.Round(r.Left), (int)Math.Round(r.Top) - LogicalToDeviceUnits(28),
                          (int)Math.Round(r.Width), LogicalToDeviceUnits(14)), ForeColor, TextFormatFlags.HorizontalCenter);
        TextRenderer.DrawText(g, "BACK", tiny,
            new Rectangle((int)Math.Round(r.Left), (int)Math.Round(r.Bottom) + LogicalToDeviceUnits(14),
                          (int)Math.Round(r.Width), LogicalToDeviceUnits(14)), ForeColor, TextFormatFlags.HorizontalCenter);

        // Speakers lit by where the pan puts them.
        float[] on = SpeakerLevels();
        var angles = Speakers.SpeakerAngles(_layout);
        var names = Speakers.ShortNames(_layout);
        float radius = r.Width / 2f, cx = r.Left + radius, cy = r.Top + radius;
        int box = LogicalToDeviceUnits(30);
        int boxH = LogicalToDeviceUnits(18);

        foreach (var kv in angles)
        {
            double a = kv.Value * Math.PI / 180d;
            float sx = (float)(cx + Math.Sin(a) * radius);
            float sy = (float)(cy - Math.Cos(a) * radius);
            var rect = new RectangleF(sx - box / 2f, sy - boxH / 2f, box, boxH);
            // Channel index 2 is treated as the centre speaker. It is drawn dark when the routing
            // leaves it out.
            bool bypassed = kv.Key == 2 && !_routing.UseCenter;   // centre speaker not in the route

            // Brightness blends from off to on by that channel's level. A disabled view passes 0,
            // so every ring speaker shows as off.
            using (var b = new SolidBrush(bypassed ? Color.FromArgb(36, 36, 44) : Mix(SpeakerOff, SpeakerOn, armed ? on[kv.Key] : 0)))
            using (var edge = new Pen(Color.FromArgb(20, 20, 24)))
            {
                g.FillRectangle(b, rect);
                g.DrawRectangle(edge, rect.X, rect.Y, rect.Width, rect.Height);
            }
            TextRenderer.DrawText(g, names[kv.Key], tiny, Rectangle.Round(rect),
                                  bypassed ? ForeColor : Color.White,
                                  TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        // LFE sits off the pan field — it is omni.
        int step = LogicalToDeviceUnits(4);
        for (int i = 0; i < names.Length; i++)
        {
            if (!Speakers.IsLfe(_layout, i)) continue;
            var rect = new RectangleF(step, Height - boxH - LogicalToDeviceUnits(4), box + LogicalToDeviceUnits(10), boxH);
            // LFE brightness follows the routing's LfeLevel rather than the pan position. Mix
            // clamps it to the range 0 to 1.
            using (var b = new SolidBrush(Mix(SpeakerOff, Color.FromArgb(235, 175, 50), armed ? (float)_routing.LfeLevel : 0)))
                g.FillRectangle(b, rect);
            TextRenderer.DrawText(g, names[i], tiny, Rectangle.Round(rect), Color.White,
                                  TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            step += (int)Math.Round(rect.Width) + LogicalToDeviceUnits(4);
        }

        // Stereo endpoints, then the puck at the pan position.
        if (armed)
        {
            double lx = 0, rx = 0;
            Speakers.StereoPoints(_routing, ref lx, ref rx);
            var lp = ToScreen(lx, _routing.Y); var rp = ToScreen(rx, _routing.Y);
            var o = ToScreen(_routing.X, _routing.Y);
            int e2 = LogicalToDeviceUnits(7);
            using (var line = new Pen(Color.FromArgb(140, PuckColor), 2))
            using (var end = new SolidBrush(PuckColor))
            {
                // The L/R line and endpoints appear only when the stereo width is above 0.01.
                // Otherwise only the puck is drawn.
                if (_routing.Width > 0.01) // only draw the L/R spread when there is one
                {
                    g.DrawLine(line, lp, rp);
                    g.FillEllipse(end, lp.X - e2 / 2f, lp.Y - e2 / 2f, e2, e2);
                    g.FillEllipse(end, rp.X - e2 / 2f, rp.Y - e2 / 2f, e2, e2);
                    TextRenderer.DrawText(g, "L", tiny, new Point((int)Math.Round(lp.X) - e2, (int)Math.Round(lp.Y) + e2 / 2), PuckColor);
                    TextRenderer.DrawText(g, "R", tiny, new Point((int)Math.Round(rp.X), (int)Math.Round(rp.Y) + e2 / 2), PuckColor);
                }
            }
            int dot = LogicalToDeviceUnits(18);
            // The puck is fully opaque while being dragged and slightly translucent otherwise. The
            // repaint in OnMouseUp restores it.
            using (var fill = new SolidBrush(Color.FromArgb(_dragging ? 255 : 220, PuckColor)))
            using (var ring = new Pen(Color.White, 2))
            {
                g.FillEllipse(fill, o.X - dot / 2f, o.Y - dot / 2f, dot, dot);
                g.DrawEllipse(ring, o.X - dot / 2f, o.Y - dot / 2f, dot, dot);
            }
        }

        tiny.Dispose();
    }

    // Nominal per-speaker level for the current pan, from both stereo endpoints.
    private float[] SpeakerLevels()
    {
        // Each channel's level is sqrt((l² + r²) / 2) * 1.4, capped at 1. For example, l = 1 and r
        // = 0 gives about 0.99, and l = r = 0.5 gives 0.7.
        int n = Speakers.ChannelCount(_layout);
        double lx = 0, rx = 0;
        Speakers.StereoPoints(_routing, ref lx, ref rx);
        var l = Speakers.PointGains(_layout, lx, _routing.Y, _routing.UseCenter);
        var rr = Speakers.PointGains(_layout, rx, _routing.Y, _routing.UseCenter);

        var v = new float[n];
        for (int i = 0; i < n; i++)
            v[i] = (float)Math.Min(1d, Math.Sqrt((l[i] * l[i] + rr[i] * rr[i]) / 2f) * 1.4);
        return v;
    }

    /// <summary>
    /// Per-channel linear blend with t clamped to 0 to 1. Alpha is dropped, so the result is
    /// opaque. For example, Mix(SpeakerOff, SpeakerOn, 0.5) gives (60, 135, 91).
    /// </summary>
    private static Color Mix(Color a, Color b, float t)
    {
        t = Math.Max(0, Math.Min(1, t));
        return Color.FromArgb((int)Math.Round(a.R + (b.R - a.R) * t),
                              (int)Math.Round(a.G + (b.G - a.G) * t),
                              (int)Math.Round(a.B + (b.B - a.B) * t));
    }

    private bool _dragging;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (!Enabled || e.Button != MouseButtons.Left) return;
        // Capturing the mouse keeps move and up events coming to this control when the pointer
        // leaves it mid-drag.
        _dragging = true; Capture = true; MoveTo(e.Location);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragging) MoveTo(e.Location);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Ends any drag and releases capture whichever button was released.
        _dragging = false; Capture = false; Invalidate();
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (!Enabled) return;
        // The first click of the double-click has already moved the puck. This then puts it at
        // front centre.
        SetPosition(0, 1); // reset to front centre
    }

    private void MoveTo(Point p)
    {
        double x = 0, y = 0;
        FromScreen(p, ref x, ref y);
        SetPosition(x, y);
    }

    public void SetPosition(double x, double y)
    {
        // Positions are rounded to two decimals. PositionChanged fires on every call, including
        // each drag step, even when the value is unchanged.
        _routing.X = Math.Round(x, 2);
        _routing.Y = Math.Round(y, 2);
        Invalidate();
        PositionChanged?.Invoke(this, EventArgs.Empty);
    }
}
