using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VellaVia;

/// <summary>
/// A custom-drawn strip of tabs (pages) that the Windows stock TabControl can't make: tabs shrink
/// evenly to fit however many pages fit in the window (down to a floor), the selected one is
/// marked with the colour bar, a small green lamp leads the title while that page runs anything,
/// and a "+" part comes right after the last tab and makes a new page.
/// </summary>
public class PageTabStrip : Control
{
    private readonly List<string> _pages = new();
    private readonly HashSet<int> _playing = new();
    private readonly List<Color> _colors = new();
    private int _selected;

    public event EventHandler? SelectedIndexChanged;
    public event EventHandler? AddClicked;
    public event Action<int>? TabDoubleClicked;
    public event Action<int, Point>? TabRightClicked;          // (page, screen point)
    public event Action<int, int>? TabMoved;                   // drag: from page → to (final index)

    public PageTabStrip()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = System.Drawing.Color.FromArgb(28, 28, 33);
        Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
    }

    public void SetPages(IEnumerable<string> names, int selected)
    {
        _pages.Clear();
        _pages.AddRange(names);
        // With no pages, Count - 1 is -1, so the inner Min gives -1 and the outer Max lifts it to
        // 0. The index stays 0 even while there are no tabs to paint.
        _selected = Math.Max(0, Math.Min(_pages.Count - 1, selected));
        Invalidate();
    }

    /// <summary>Each page's own colour tag (its tab paints in it; the selected tab is flagged by
    /// the playhead bar under it).</summary>
    public void SetColors(IEnumerable<Color> colors)
    {
        _colors.Clear();
        _colors.AddRange(colors);
        Invalidate();
    }

    /// <summary>The pages (by index) with something running, led by a small green lamp.</summary>
    public void SetPlayingPages(IEnumerable<int> pages)
    {
        var set = new HashSet<int>(pages);
        // Duplicate indices collapse in the set. An unchanged set of running pages skips the
        // repaint, so callers can push the same list often.
        if (set.SetEquals(_playing)) return;
        _playing.Clear();
        _playing.UnionWith(set);
        Invalidate();
    }

    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // This uses the same clamp as SetPages. The event fires only when the clamped index
            // actually changes, and only after the repaint is queued.
            int v = Math.Max(0, Math.Min(_pages.Count - 1, value));
            if (v == _selected) return;
            _selected = v;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private List<Rectangle> TabRects()
    {
        var rects = new List<Rectangle>();
        if (_pages.Count == 0) return rects;
        int plusW = PlusWidth;
        // The tabs may use only the space left after the "+" part and a 2-pixel margin.
        int avail = Width - plusW - 2;
        // Natural widths (text + padding), then scale the lot down evenly if they don't fit.
        var natural = _pages.Select(p => TextRenderer.MeasureText(p, Font).Width + LogicalToDeviceUnits(18)).ToList();
        int total = natural.Sum();
        // Example: three tabs with a natural width of 100 each in 200 pixels of room give a scale
        // of 0.667, so each tab is floor(66.7) = 66 wide. Flooring keeps rounding from pushing the
        // total back up.
        double scale = total > avail ? avail / (double)total : 1.0;
        int x = 0;
        foreach (var w0 in natural)
        {
            // The 24-unit minimum overrides the scale, so many pages can add up to more than the
            // available width.
            int w = Math.Max(LogicalToDeviceUnits(24), (int)Math.Round(Math.Floor(w0 * scale)));
            rects.Add(new Rectangle(x, 0, w, Height - 1));
            // Tabs are separated by a 1-pixel gap, which lets the strip's backdrop show between
            // them.
            x += w + 1;
        }
        return rects;
    }

    private Rectangle PlusRect()
    {
        var rects = TabRects();
        // The "+" part sits one gap after the last tab, or at the left edge when there are no
        // pages.
        int x = rects.Count == 0 ? 0 : rects[rects.Count - 1].Right + 1;
        return new Rectangle(x, 0, PlusWidth, Height - 1);
    }

    private int PlusWidth => LogicalToDeviceUnits(28);

    /// <summary>
    /// The return value is a tab index (0 or more) for a tab, -1 for the "+" part, and -2 for empty
    /// space. Tabs are tested first.
    /// </summary>
    private int HitTest(Point p)
    {
        var rects = TabRects();
        for (int i = 0; i < rects.Count; i++)
            if (rects[i].Contains(p)) return i;
        if (PlusRect().Contains(p)) return -1;
        return -2;
    }

    /// <summary>
    /// Uses the HitTest codes; -2 means nothing is hovered.
    /// </summary>
    private int _hover = -2;
    private int _dragFrom = -1;
    private Point _dragStart;
    private bool _dragging;
    private int _dropSlot = -1;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        int hit = HitTest(e.Location);
        // A drag is only armed for a left press on a tab, when something listens to TabMoved, and
        // when there are at least two pages to reorder.
        _dragFrom = e.Button == MouseButtons.Left && hit >= 0 && TabMoved != null && _pages.Count > 1 ? hit : -1;
        _dragStart = e.Location;
        _dragging = false;
        _dropSlot = -1;
    }

    /// <summary>Which slot the dragged tab would land in: before the tab whose left half it's
    /// over, else at the end.</summary>
    private int DropSlotAt(int x)
    {
        var rects = TabRects();
        for (int i = 0; i < rects.Count; i++)
            if (x < rects[i].Left + rects[i].Width / 2) return i;
        return rects.Count;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Drag a tab to reorder it (no drag images: the insertion bar shows where it'll go).
        if (_dragFrom >= 0 && (e.Button & MouseButtons.Left) != 0)
        {
            var drag = SystemInformation.DragSize;
            // Movement within the system drag size still counts as a click, so a slightly shaky
            // click selects the tab instead of starting a drag.
            if (!_dragging && (Math.Abs(e.X - _dragStart.X) > drag.Width || Math.Abs(e.Y - _dragStart.Y) > drag.Height))
            {
                _dragging = true;
                // Capturing the mouse keeps moves and the release coming to this control even
                // after the cursor leaves it.
                Capture = true;
                Cursor = Cursors.SizeWE;
            }
            if (_dragging)
            {
                int slot = DropSlotAt(e.X);
                if (slot != _dropSlot) { _dropSlot = slot; Invalidate(); }
                // Returning here skips hover tracking for as long as the drag lasts.
                return;
            }
        }
        int h = HitTest(e.Location);
        if (h != _hover)
        {
            _hover = h;
            // The "+" part lights up too when it's the part under the cursor.
            Cursor = h >= -1 ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = -2;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_dragging)
        {
            int from = _dragFrom, slot = _dropSlot;
            _dragging = false;
            _dragFrom = -1;
            _dropSlot = -1;
            Capture = false;
            Cursor = Cursors.Default;
            Invalidate();
            // Example: dragging tab 1 to slot 3 gives to = 2. Dropping it at slot 1 or 2 gives to
            // = 1, which equals from, so no move is raised.
            int to = slot > from ? slot - 1 : slot;     // removal shifts the slots above it down
            if (slot >= 0 && to != from) TabMoved?.Invoke(from, to);
            return;
        }
        // A release without a drag is handled as an ordinary click.
        _dragFrom = -1;
        int hit = HitTest(e.Location);
        if (e.Button == MouseButtons.Left)
        {
            if (hit == -1) AddClicked?.Invoke(this, EventArgs.Empty);
            else if (hit >= 0) SelectedIndex = hit;
        }
        else if (e.Button == MouseButtons.Right && hit >= 0)
        {
            // Selecting first means SelectedIndexChanged fires before the menu request does.
            SelectedIndex = hit;
            TabRightClicked?.Invoke(hit, PointToScreen(e.Location));
        }
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        int hit = HitTest(e.Location);
        if (e.Button == MouseButtons.Left && hit >= 0) TabDoubleClicked?.Invoke(hit);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        var rects = TabRects();
        for (int i = 0; i < rects.Count; i++)
        {
            var r = rects[i];
            bool selected = i == _selected;
            var back = selected ? Theme.RowPlayheadBack
                     : i == _hover ? System.Drawing.Color.FromArgb(48, 48, 56)
                     : System.Drawing.Color.FromArgb(38, 38, 44);
            var tag = i < _colors.Count ? _colors[i] : System.Drawing.Color.Empty;
            // A colour that is Empty or fully transparent means the page has no colour tag.
            bool tinted = tag != System.Drawing.Color.Empty && tag.A > 0;
            // Only the tag's RGB is kept. Its alpha is replaced by 255 when selected, 170 when
            // hovered and 120 otherwise.
            if (tinted) back = System.Drawing.Color.FromArgb(selected ? 255 : (i == _hover ? 170 : 120), tag);   // in the page's colour
            // A plain fill goes down first, so a translucent tint always blends over the same base
            // colour.
            using (var under = new SolidBrush(System.Drawing.Color.FromArgb(38, 38, 44)))
                g.FillRectangle(under, r);
            using var b = new SolidBrush(back);
            g.FillRectangle(b, r);
            if (selected)
            {
                // The playhead bar under the selected tab keeps flagging it, on tinted and plain
                // backgrounds alike (white on a tinted tab).
                using var bar = new SolidBrush(tinted ? System.Drawing.Color.White : Theme.Playhead);
                g.FillRectangle(bar, r.X, r.Bottom - LogicalToDeviceUnits(2), r.Width, LogicalToDeviceUnits(2));
            }
            // A small green lamp leads the title while the page has something running.
            var titleRect = r;
            if (_playing.Contains(i))
            {
                int d = LogicalToDeviceUnits(6);
                using var lamp = new SolidBrush(Theme.PlayingEdge);
                g.FillEllipse(lamp, r.X + LogicalToDeviceUnits(5), r.Y + (r.Height - d) / 2, d, d);
                // The title moves right past the lamp. Max(1, …) keeps its width positive on very
                // narrow tabs.
                titleRect = new Rectangle(r.X + d + LogicalToDeviceUnits(4), r.Y, Math.Max(1, r.Width - d - LogicalToDeviceUnits(4)), r.Height);
            }
            TextRenderer.DrawText(g, _pages[i], Font, titleRect,
                selected ? Theme.TextBright : Theme.TextDim,
                TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
        // The drop marker: a bar in the gap where the dragged tab would land.
        if (_dragging && _dropSlot >= 0 && rects.Count > 0)
        {
            // The marker goes in the gap just left of the target tab, or at the right edge of the
            // last tab for the end slot.
            int x = _dropSlot < rects.Count ? rects[_dropSlot].Left - 1 : rects[rects.Count - 1].Right;
            using var b = new SolidBrush(System.Drawing.Color.FromArgb(235, 175, 50));
            g.FillRectangle(b, x - LogicalToDeviceUnits(1), 0, LogicalToDeviceUnits(3), Height);
        }
        // The "+" part right after the last tab.
        var plus = PlusRect();
        // The "+" part lights up only when HitTest reported -1 under the cursor.
        using (var b = new SolidBrush(_hover == -1 ? System.Drawing.Color.FromArgb(48, 48, 56) : System.Drawing.Color.FromArgb(38, 38, 44)))
            g.FillRectangle(b, plus);
        using (var f = new Font(Font.FontFamily, 11f, FontStyle.Bold))
            TextRenderer.DrawText(g, "+", f, plus, Theme.TextBright, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
