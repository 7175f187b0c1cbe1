namespace VellaVia;

using System.ComponentModel;
using System.Drawing.Drawing2D;

/// <summary>
/// A slim scrollbar in the VellaVia palette: hidden until the list overflows,
/// then a pill thumb that brightens when hovered or grabbed. It is draggable,
/// passes the wheel through, and has arrow buttons above and below.
/// </summary>
[DesignerCategory("Code")]
public class SlimScrollBar : Control
{
    /// <summary>
    /// Starting at 1 keeps ThumbRect's view/content ratio finite before the first SetRange.
    /// </summary>
    int _content = 1, _view = 1, _value;
    public int SmallStep { get; set; } = 40;
    bool _hot, _dragging; int _dragOffset;
    int _arrowHeld;                 // sign (−1 up / 1 down) of the arrow being auto-repeated
    int _hotArrow;                  // sign under the pointer — highlights that arrow
    DateTime _repeatStartAt;        // earliest time an armed auto-repeat may fire
    readonly System.Windows.Forms.Timer _repeat = new() { Interval = 60 };
    /// <summary>
    /// Raised with a proposed value only; _value changes only through SetRange, so the owner must
    /// call it back for the thumb to move.
    /// </summary>
    public event Action<int>? Scrolled;   // user-driven scrolls only, never SetRange echoes
    public event Action<int>? Wheel;

    public SlimScrollBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        Cursor = Cursors.Hand;
        _repeat.Tick += (_, _) =>
        {
            // Ticks every 60 ms from the press; the timer stops itself once no arrow is held.
            if (_arrowHeld == 0) { _repeat.Stop(); return; }
            if (DateTime.Now >= _repeatStartAt) StepBy(_arrowHeld);   // repeat only once the initial delay has passed
        };
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _repeat.Dispose();
        base.Dispose(disposing);
    }

    // Square-ish, derived from the bar's width, floored for a comfortable touch
    // target and capped at a quarter of the bar's height so the track always
    // survives. Device units throughout, so the bar keeps its visual weight on
    // high-DPI displays.
    int ArrowHeight => Math.Min(ClientSize.Height / 4,
        Math.Max(LogicalToDeviceUnits(12), ClientSize.Width + LogicalToDeviceUnits(2)));

    void StepBy(int direction)
    {
        // A step of at least 1 means a zero or negative SmallStep still moves in the pressed
        // direction. The result stays within 0..MaxValue.
        int v = Math.Max(0, Math.Min(MaxValue, _value + direction * Math.Max(1, SmallStep)));
        // No event at either end of the range.
        if (v != _value) Scrolled?.Invoke(v);
    }

    /// <summary>Content/view/value in the same unit (device pixels of rows).</summary>
    public void SetRange(int content, int view, int value)
    {
        content = Math.Max(1, content); view = Math.Max(1, view);
        // For example, content 500, view 200 and value 400 give 300.
        value = Math.Max(0, Math.Min(Math.Max(0, content - view), value));
        // One unit of slack, so content exactly one larger than the view keeps the bar hidden.
        bool overflows = content > view + 1;
        // Visibility is applied before the no-change return, so it always tracks the latest range.
        if (Visible != overflows) Visible = overflows;      // hide while the whole cue fits
        if (content == _content && view == _view && value == _value) return;   // no-op scroll — skip the repaint
        _content = content; _view = view; _value = value;
        Invalidate();
    }

    int MaxValue => Math.Max(0, _content - _view);

    Rectangle ThumbRect()
    {
        int arrow = ArrowHeight, margin = LogicalToDeviceUnits(2), top = arrow + margin;
        int pool = Math.Max(1, ClientSize.Height - 2 * (arrow + margin));
        // Proportional to view/content with a 30-unit floor; pool 300, view 200 and content 1000
        // give 60.
        int h = Math.Max(LogicalToDeviceUnits(30), (int)Math.Round(pool * ((double)_view / _content)));
        // Even the floor can't exceed the track.
        h = Math.Min(pool, h);
        // With nothing to scroll, the thumb rests at the top instead of dividing by zero.
        int y = top + (MaxValue == 0 ? 0 : (int)Math.Round((pool - h) * ((double)_value / MaxValue)));
        // resting pill is slimmer (and centred); blooms to full width while
        // hovered or dragged
        bool wide = _hot || _dragging;
        int w = wide ? ClientSize.Width : Math.Max(3, (ClientSize.Width * 6) / 10);
        return new Rectangle((ClientSize.Width - w) / 2, y, w, h);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;       // pill thumb + arrow glyphs
        Rectangle t = ThumbRect();
        if (t.Height <= 0 || t.Width <= 0) return;
        using (var b = new SolidBrush(Color.FromArgb(
            _dragging ? 255 : _hot ? 230 : 150, ToolbarIcons.Cyan)))
        using (var gp = new GraphicsPath())
        {
            int d = Math.Max(1, t.Width);   // ends are semicircles, so it reads as a round pill
            gp.AddArc(t.Left, t.Top, d, d, 180, 180); gp.AddArc(t.Left, t.Bottom - d, d, d, 0, 180);
            gp.CloseFigure();
            g.FillPath(b, gp);
        }
        int arrow = ArrowHeight;
        float cx = ClientSize.Width / 2f, hw = Math.Max(3, ClientSize.Width / 2f - 0.5f);
        foreach (sbyte up in new sbyte[] { -1, 1 })
        {
            bool active = _arrowHeld == up || _hotArrow == up;   // held-repeat or hovered
            bool boost = up == -1;
            float cy = boost ? arrow / 2f : ClientSize.Height - arrow / 2f;
            // up-triangle on top, down below — apex away from the middle
            float tip = cy + (boost ? -hw * 0.55f : hw * 0.55f), bot = cy + (boost ? hw * 0.55f : -hw * 0.55f);
            // Full alpha while hovered or held, 170 while that direction can still scroll, and 70
            // at the end.
            int a = active ? 255 : ((boost ? _value > 0 : _value < MaxValue) ? 170 : 70);
            using (var b = new SolidBrush(Color.FromArgb(a, ToolbarIcons.Cyan)))
                g.FillPolygon(b, new[] { new PointF(cx, tip), new PointF(cx + hw, bot), new PointF(cx - hw, bot) });
        }
    }

    /// <summary>Which sign arrow (−1 up / 1 down) a client y lands on, or 0 for the track.</summary>
    int ArrowAt(int y) =>
        y < ArrowHeight ? -1 : y >= ClientSize.Height - ArrowHeight ? 1 : 0;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        int arrow = ArrowAt(e.Y);
        if (arrow != 0)
        {
            _arrowHeld = arrow;
            Capture = true;                              // keep tracking the arrow if the cue drains out from under the cursor
            StepBy(arrow);                               // first press jumps a step immediately…
            _repeatStartAt = System.DateTime.Now.AddMilliseconds(350);   // …then auto-repeats after a 350 ms delay
            _repeat.Start();
            Invalidate(); return;
        }
        Rectangle t = ThumbRect();
        // Only the vertical band is tested, so a click beside the narrow resting pill still grabs
        // it.
        if (t.Contains(new Point(t.Left, e.Y))) { _dragging = true; _dragOffset = e.Y - t.Top; Capture = true; }
        else                                                 // click the track → page towards the click
        {
            // A page is the view less 40 units, so rows near the edge stay visible across the
            // jump; it is at least 1.
            int page = Math.Max(1, _view - LogicalToDeviceUnits(40));
            Scrolled?.Invoke(Math.Max(0, Math.Min(MaxValue, _value + (e.Y < t.Top ? -page : page))));
        }
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragging)
        {
            Rectangle t = ThumbRect();
            int top = ArrowHeight + LogicalToDeviceUnits(2),
                pool = Math.Max(1, ClientSize.Height - 2 * top), room = Math.Max(1, pool - t.Height);
            // The thumb's offset within the free track, clamped; room 200, y 50 and MaxValue 800
            // give 200.
            int y = Math.Max(0, Math.Min(room, e.Y - _dragOffset - top));
            Scrolled?.Invoke((int)Math.Round(MaxValue * ((double)y / room)));
        }
        else
        {
            // a held arrow counts as hovered for highlight purposes
            int arrow = _arrowHeld != 0 ? _arrowHeld : ArrowAt(e.Y);
            // Repaints only when hover or the highlighted arrow changes.
            if (!_hot || arrow != _hotArrow) { _hot = true; _hotArrow = arrow; Invalidate(); }   // widen the pill / highlight the arrow under the cursor
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragging = false;
        // Any button release ends both dragging and auto-repeat.
        _arrowHeld = 0; _repeat.Stop();
        Capture = false; Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    { base.OnMouseLeave(e); _hot = false; _hotArrow = 0; Invalidate(); }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        Wheel?.Invoke(e.Delta);                          // owner decides how to interpret
    }
}
