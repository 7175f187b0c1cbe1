namespace VellaVia;

/// <summary>
/// The grid a Quick Hits page sits on: 4 columns, as many rows as the
/// buttons need, scrolling when there are more than fit.
///
/// It owns placement and resizing. Position lives on the cue
/// (GridX/GridY/GridW/GridH, in grid cells), and it is converted to
/// pixels at layout time rather than stored, so the arrangement comes
/// back the same at any size and on any machine.
/// </summary>
public class QuickHitGrid : Panel
{
    public const int Columns = 4;
    /// <summary>
    /// Caps both a resize and the height FindFreeSpot will place.
    /// </summary>
    public const int MaxHeight = 8; // cells

    int _page;
    bool _arrange;

    public string EmptyText { get; set; } = "Drop sound effects here";

    public QuickHitGrid()
    {
        DoubleBuffered = true;
        AutoScroll = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    public List<HitButton> Hits => Controls.OfType<HitButton>().ToList();

    public int CurrentPage
    {
        get => _page;
        // A negative page becomes 0, and changing page scrolls back to the top.
        set { _page = Math.Max(0, value); AutoScrollPosition = Point.Empty; LayoutHits(); Invalidate(); }
    }

    public bool ArrangeMode
    {
        get => _arrange;
        set
        {
            _arrange = value;
            foreach (var h in Hits) h.ArrangeMode = value;
            LayoutHits();
            Invalidate();
        }
    }

    // Pixels in, with the gap between cells. The cell height is fixed, and
    // the width fills the row.
    int Pad => LogicalToDeviceUnits(6);
    int Gap => LogicalToDeviceUnits(4);
    int CellHeight => LogicalToDeviceUnits(30);

    /// <summary>
    /// Client width 420 with Pad 6 and Gap 4 gives (420 - 12 - 12) / 4 = 99 per column, so a pitch
    /// of 103. The column width never drops below 20.
    /// </summary>
    public double PitchX => Math.Max(20, (ClientSize.Width - Pad * 2 - (Columns - 1) * Gap) / (double)Columns) + Gap;
    public double PitchY => CellHeight + Gap;

    Rectangle CellBounds(Rectangle cell)
    {
        // Round each edge once, so a 2-wide button is exactly two single cells wide.
        int x = Pad + (int)Math.Round(cell.X * PitchX);
        int right = Pad + (int)Math.Round((cell.X + cell.Width) * PitchX) - Gap;
        int y = Pad + (int)Math.Round(cell.Y * PitchY);
        int bottom = Pad + (int)Math.Round((cell.Y + cell.Height) * PitchY) - Gap;
        return new Rectangle(x, y, Math.Max(10, right - x), Math.Max(10, bottom - y));
    }

    public Point CellAt(Point clientPoint)
    {
        // AutoScrollPosition is negative when scrolled, so subtracting it gives the point in
        // content coordinates.
        int ax = clientPoint.X - AutoScrollPosition.X - Pad;
        int ay = clientPoint.Y - AutoScrollPosition.Y - Pad;
        int col = (int)Math.Round(Math.Floor(ax / PitchX));
        int row = (int)Math.Round(Math.Floor(ay / PitchY));
        return new Point(Math.Max(0, Math.Min(Columns - 1, col)), Math.Max(0, row));
    }

    /// <summary>
    /// A stored width or height below 1 still takes one cell.
    /// </summary>
    static Rectangle CellOf(CueItem item) =>
        new(item.GridX, item.GridY, Math.Max(1, item.GridW), Math.Max(1, item.GridH));

    public void LayoutHits()
    {
        // Batch the changes so the page is rearranged in one go.
        SuspendLayout();
        try
        {
        int rows = 0;
        foreach (var h in Hits)
        {
            var it = h.Item;
            if (it.HitPage != _page) continue;
            // Only the current page sets the height.
            rows = Math.Max(rows, it.GridY + Math.Max(1, it.GridH));
        }
        // In arrange mode keep a little room below the lowest button so it
        // can be dragged lower down.
        if (_arrange) rows += 3;

        // No max height: the page is as tall as it has to be, and everything
        // has to be reachable by scrolling.
        AutoScrollMinSize = new Size(0,
            Pad * 2 + (int)Math.Round(Math.Ceiling(rows * PitchY)));

        // Child bounds are in scrolled client coordinates, so every cell is shifted by the scroll
        // offset.
        var origin = AutoScrollPosition;
        foreach (var h in Hits)
        {
            bool visible = h.Item.HitPage == _page;
            if (visible)
            {
                var r = CellBounds(CellOf(h.Item));
                r.Offset(origin);
                if (h.Bounds != r) h.Bounds = r; // writing Bounds repaints
            }
            // Buttons on other pages are hidden, not removed.
            if (h.Visible != visible) h.Visible = visible;
        }
        }
        finally { ResumeLayout(performLayout: false); }
        Invalidate(); // one repaint for the whole new arrangement
    }

    // Can this cell be taken? Off the grid, or on another button of the
    // same page, means no.
    public bool IsFree(CueItem item, Rectangle cell)
    {
        // Any row from 0 down is allowed, since the grid grows as needed.
        if (cell.X < 0 || cell.Y < 0 || cell.Width < 1 || cell.Height < 1) return false;
        if (cell.Right > Columns) return false;
        foreach (var h in Hits)
        {
            var it = h.Item;
            // Only the same page counts, and the item never blocks itself.
            if (ReferenceEquals(it, item) || it.HitPage != item.HitPage) continue;
            if (CellOf(it).IntersectsWith(cell)) return false;
        }
        return true;
    }

    // The button under a screen point, for spotting a move that lands on
    // another button.
    public HitButton? HitAt(Point screenPoint, HitButton? except)
    {
        var p = PointToClient(screenPoint);
        // Only visible buttons count, which means the current page. The first match in control
        // order wins.
        return Hits.FirstOrDefault(h => !ReferenceEquals(h, except) && h.Visible && h.Bounds.Contains(p));
    }

    // Exchanges two buttons' cells, so one can take the other's place
    // regardless of size. Both have to fit afterwards; otherwise the
    // original layout is restored so nothing reads as overlapping.
    public bool TrySwap(HitButton dragged, HitButton other, Rectangle draggedStart)
    {
        var a = dragged.Item;
        var b = other.Item;
        if (a.HitPage != b.HitPage) return false;
        var aNow = new Rectangle(a.GridX, a.GridY, a.GridW, a.GridH);
        var bNow = new Rectangle(b.GridX, b.GridY, b.GridW, b.GridH);
        // Each takes the other's top-left cell, pulled left where needed so
        // a wider button stays on the grid.
        var aNew = new Rectangle(Math.Min(bNow.X, Columns - aNow.Width), bNow.Y, aNow.Width, aNow.Height);
        var bNew = new Rectangle(Math.Min(draggedStart.X, Columns - bNow.Width), draggedStart.Y, bNow.Width, bNow.Height);
        // Both cells are written before checking, because IsFree reads every other button's stored
        // cell, so each must be checked against the other's new place.
        a.GridX = aNew.X; a.GridY = aNew.Y;
        b.GridX = bNew.X; b.GridY = bNew.Y;
        if (IsFree(a, aNew) && IsFree(b, bNew))
        {
            LayoutHits();
            return true;
        }
        a.GridX = aNow.X; a.GridY = aNow.Y;
        b.GridX = bNow.X; b.GridY = bNow.Y;
        LayoutHits();
        return false;
    }

    public Point FindFreeSpot(CueItem item, int page, int w, int h)
    {
        w = Math.Max(1, Math.Min(Columns, w));
        h = Math.Max(1, Math.Min(MaxHeight, h));
        int savedPage = item.HitPage;
        // IsFree compares against item.HitPage, so the target page is set for the search and
        // restored in the finally.
        item.HitPage = page;
        try
        {
            // Scans row by row, left to right, taking the first free top-left. After 1000 rows it
            // falls back to (0, 0).
            for (int y = 0; y <= 999; y++)
                for (int x = 0; x <= Columns - w; x++)
                    if (IsFree(item, new Rectangle(x, y, w, h)))
                        return new Point(x, y);
        }
        finally { item.HitPage = savedPage; }
        return new Point(0, 0);
    }

    protected override void OnClientSizeChanged(EventArgs e)
    {
        base.OnClientSizeChanged(e);
        LayoutHits();
    }

    protected override void OnScroll(ScrollEventArgs se)
    {
        base.OnScroll(se);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        bool any = Hits.Any(h => h.Item.HitPage == _page);

        if (_arrange)
        {
            // Faint cell outlines so you can see the snap while arranging
            var origin = AutoScrollPosition;
            // One row more covers a partly shown row at the bottom.
            int rows = (int)Math.Round(Math.Ceiling((ClientSize.Height - origin.Y) / PitchY)) + 1;
            using var pen = new Pen(Color.FromArgb(70, 70, 82)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };
            for (int y = 0; y <= rows; y++)
                for (int x = 0; x < Columns; x++)
                {
                    var r = CellBounds(new Rectangle(x, y, 1, 1));
                    r.Offset(origin);
                    // Cells outside the visible area are skipped.
                    if (r.Bottom < 0 || r.Top > ClientSize.Height) continue;
                    g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
                }
        }

        if (!any)
        {
            // No prompt in arrange mode, so the cell outlines are left uncovered.
            string msg = _arrange ? "" : EmptyText;
            TextRenderer.DrawText(g, msg, Font, ClientRectangle, Theme.TextDim,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
