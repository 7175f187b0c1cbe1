/*
 * Draws the stage as a dotted disc with one box per speaker of the current layout and lets the
 * user click a box to ask for that channel's test. SpeakerBoxes does the geometry: ring speakers
 * go on the disc at their compass angle, and LFE channels go in a row along the bottom edge.
 * OnPaint and HitSpeaker both call SpeakerBoxes, so what is drawn and what is clickable always
 * match. Mouse movement tracks the hovered box in _hot, and ActiveChannel marks the lit box. A
 * left click on a box raises SpeakerClicked with its channel index.
 */
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace VellaVia;

/// <summary>
/// A stage disc with each speaker on the compass, lit while its output test is running.
/// Click a speaker to solo-test it.
/// </summary>
public class SpeakerMapView : Control
{
    /// <summary>
    /// Channel index of the lit box, or -1 for none.
    /// </summary>
    private SpeakerLayout _layout;
    private int _active = -1;
    /// <summary>
    /// Channel index under the mouse, or -1 when the pointer is over no box or has left the
    /// control.
    /// </summary>
    private int _hot = -1;
    private static readonly Color Idle    = Color.FromArgb(60, 60, 72);
    private static readonly Color Hot     = Color.FromArgb(80, 90, 110);
    private static readonly Color Playing = Color.FromArgb(60, 210, 110);
    private static readonly Color Lfe     = Color.FromArgb(235, 175, 50);

    public event Action<int>? SpeakerClicked;

    public SpeakerMapView()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.FromArgb(0x12, 0x12, 0x16);
        ForeColor = Color.FromArgb(0x8c, 0x8c, 0x98);
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public SpeakerLayout Layout
    {
        get => _layout;
        // Clears the lit channel so an index from the previous layout is not lit on the new one.
        set { _layout = value; _active = -1; Invalidate(); }
    }

    // The channel whose output test is running; it is lit on the map.
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int ActiveChannel
    {
        get => _active;
        // Setting the same channel again skips the repaint, so a caller can set this on every
        // tick.
        set { if (value == _active) return; _active = value; Invalidate(); }
    }

    /// <summary>
    /// Returns each channel's box in device pixels, keyed by channel index, and is rebuilt on every
    /// call so it follows the current size and layout.
    /// </summary>
    private Dictionary<int, RectangleF> SpeakerBoxes()
    {
        var boxes = new Dictionary<int, RectangleF>();
        int pad = LogicalToDeviceUnits(34);
        // This matches the diameter used in OnPaint, so the ring passes through the box centres.
        // At 96 DPI, 300 by 200 pixels gives (200 - 68) / 2 = 66, and cy = 20 + 66 = 86.
        float radius = Math.Max(20, Math.Min(Width, Height) - pad * 2) / 2f;
        float cx = Width / 2f;
        float cy = LogicalToDeviceUnits(20) + radius;
        int cellW = LogicalToDeviceUnits(44);
        int cellH = LogicalToDeviceUnits(26);

        foreach (var kv in Speakers.SpeakerAngles(_layout))
        {
            // Angles are degrees clockwise from the top: 0 gives (cx, cy - radius) at the top of
            // the disc, and 90 gives (cx + radius, cy) on the right.
            double a = kv.Value * Math.PI / 180d;
            float sx = (float)(cx + Math.Sin(a) * radius);
            float sy = (float)(cy - Math.Cos(a) * radius);
            boxes[kv.Key] = new RectangleF(sx - cellW / 2f, sy - cellH / 2f, cellW, cellH);
        }

        // LFE sits to one side, off the ring — it is not a positional speaker.
        int step = LogicalToDeviceUnits(6);
        // Each LFE channel gets a box further right along the bottom. If SpeakerAngles also placed
        // it, this assignment replaces the ring box.
        for (int i = 0; i < Speakers.ChannelCount(_layout); i++)
        {
            if (!Speakers.IsLfe(_layout, i)) continue;
            boxes[i] = new RectangleF(step, Height - cellH - LogicalToDeviceUnits(6),
                                      cellW + LogicalToDeviceUnits(8), cellH);
            step += cellW + LogicalToDeviceUnits(16);
        }
        return boxes;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        int pad = LogicalToDeviceUnits(34);
        int diameter = Math.Max(20, Math.Min(Width, Height) - pad * 2);
        var disc = new RectangleF(Width / 2f - diameter / 2f, LogicalToDeviceUnits(20), diameter, diameter);
        var ring = new Pen(Color.FromArgb(55, 55, 66)) { DashStyle = DashStyle.Dot };
        using (ring) g.DrawEllipse(ring, disc);

        using var smallFont = new Font("Segoe UI", 7.5f, FontStyle.Bold);
        using var nameFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        TextRenderer.DrawText(g, "STAGE", smallFont, new Rectangle(0, 2, Width, LogicalToDeviceUnits(14)),
                              ForeColor, TextFormatFlags.HorizontalCenter);

        var boxes = SpeakerBoxes();
        var names = Speakers.ShortNames(_layout);
        foreach (var kv in boxes)
        {
            bool lfe = Speakers.IsLfe(_layout, kv.Key);
            // The active channel wins over hover: amber for LFE, green otherwise. Hover shading
            // shows only while enabled.
            var fill = kv.Key == _active ? (lfe ? Lfe : Playing)
                     : kv.Key == _hot    && Enabled ? Hot : Idle;
            // When disabled, one grey fill replaces every state colour.
            using (var b = new SolidBrush(Enabled ? fill : Color.FromArgb(40, 40, 48)))
            using (var edge = new Pen(Color.FromArgb(20, 20, 24)))
            {
                g.FillRectangle(b, kv.Value);
                g.DrawRectangle(edge, kv.Value.X, kv.Value.Y, kv.Value.Width, kv.Value.Height);
            }
            // The active box is prefixed with a play mark, and labels come from ShortNames by
            // channel index.
            string label = (kv.Key == _active ? "▶ " : "") + names[kv.Key];
            TextRenderer.DrawText(g, label, nameFont, Rectangle.Round(kv.Value),
                                  Enabled ? Color.White : ForeColor,
                                  TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        TextRenderer.DrawText(g, "Click a speaker to test it", smallFont,
                              new Rectangle(0, Height - LogicalToDeviceUnits(16), Width - LogicalToDeviceUnits(6),
                                            LogicalToDeviceUnits(14)),
                              ForeColor, TextFormatFlags.Right);
    }

    /// <summary>
    /// Returns the first box containing the point, or -1 when none does.
    /// </summary>
    private int HitSpeaker(Point p)
    {
        foreach (var kv in SpeakerBoxes())
            if (kv.Value.Contains(p)) return kv.Key;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int h = HitSpeaker(e.Location);
        // Repaints only when the hovered box changes, not on every pixel of movement.
        if (h != _hot)
        {
            _hot = h;
            Cursor = h >= 0 && Enabled ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hot = -1; Invalidate(); }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Clicks while disabled and clicks with any button other than the left one are ignored.
        if (!Enabled || e.Button != MouseButtons.Left) return;
        int h = HitSpeaker(e.Location);
        if (h >= 0) SpeakerClicked?.Invoke(h);
    }
}
