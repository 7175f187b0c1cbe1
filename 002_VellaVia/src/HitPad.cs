namespace VellaVia;

using System.ComponentModel;

/// <summary>
/// Script View's quick hits: the show's hit buttons laid out as on the main screen's grid
/// (<see cref="QuickHitGrid.Columns"/> columns), one page at a time with the page tabs above when
/// there are several. A playing hit shows its edge and progress; a disabled or missing one is
/// dimmed and doesn't fire. A click fires the hit.
/// </summary>
[DesignerCategory("Code")]
public class HitPad : Control
{
    static readonly Font NameFont = new("Segoe UI", 8.5f, FontStyle.Bold);
    static readonly Font TabFont = new("Segoe UI", 7.5f, FontStyle.Bold);

    List<string> _pages = new();
    List<ConsoleHit> _hits = new();
    string _shown = "";
    int _page;
    // Where each hit and each page tab was drawn, for the clicks.
    readonly List<(Rectangle Rect, ConsoleHit Hit)> _hitRects = new();
    readonly List<(Rectangle Rect, int Page)> _tabRects = new();

    /// <summary>A hit was clicked: its cue id.</summary>
    public event Action<string>? HitClicked;

    public HitPad()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        Cursor = Cursors.Hand;
    }

    /// <summary>The show has quick hits.</summary>
    public bool HasHits => _hits.Count > 0;

    /// <summary>The pages and the hits as the console has them now; repaints only on a change.</summary>
    public void SetHits(List<string> pages, List<ConsoleHit> hits)
    {
        pages ??= new();
        hits ??= new();
        var key = string.Join("\u0001", pages) + "\u0002" + string.Join("\u0001", hits.Select(h =>
            $"{h.Id}|{h.Name}|{h.Page}|{h.X},{h.Y},{h.W},{h.H}|{h.Back.ToArgb()}|{h.Fore.ToArgb()}|{h.Disabled}|{h.Playing}|{Math.Round(h.Progress * 500)}"));
        if (key == _shown) return;
        _shown = key;
        _pages = pages;
        _hits = hits;
        _page = Math.Max(0, Math.Min(Math.Max(pages.Count, hits.Count == 0 ? 1 : hits.Max(h => h.Page) + 1) - 1, _page));
        Invalidate();
    }

    int S(int logical) => LogicalToDeviceUnits(logical);

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        _hitRects.Clear();
        _tabRects.Clear();
        int top = 0;
        if (_pages.Count > 1)
        {
            int x = 0;
            for (int p = 0; p < _pages.Count; p++)
            {
                string name = string.IsNullOrWhiteSpace(_pages[p]) ? "Page " + (p + 1) : _pages[p];
                int tw = TextRenderer.MeasureText(g, name, TabFont, Size.Empty, TextFormatFlags.NoPrefix).Width + S(14);
                var r = new Rectangle(x, 0, tw, S(20));
                Fill(g, p == _page ? Theme.RowPlayheadBack : Theme.ControlBack, r);
                TextRenderer.DrawText(g, name, TabFont, r, p == _page ? Theme.TextBright : Theme.TextDim,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                _tabRects.Add((r, p));
                x += tw + S(4);
            }
            top = S(24);
        }
        var onPage = _hits.Where(h => h.Page == _page).ToList();
        if (onPage.Count == 0) return;
        int cols = QuickHitGrid.Columns, gap = S(4);
        int rows = Math.Max(1, onPage.Max(h => h.Y + h.H));
        double pitchX = (Width + gap) / (double)cols;
        // Cells are as tall as fits, within a sensible button height.
        double pitchY = Math.Max(S(22), Math.Min(S(52), (Height - top + gap) / (double)rows));
        foreach (var h in onPage)
        {
            var r = new Rectangle((int)(h.X * pitchX), top + (int)(h.Y * pitchY),
                Math.Max(1, (int)(Math.Min(cols - h.X, h.W) * pitchX) - gap), Math.Max(1, (int)(h.H * pitchY) - gap));
            Color back = h.Disabled ? Color.FromArgb(255, (h.Back.R + 60) / 2, (h.Back.G + 60) / 2, (h.Back.B + 60) / 2) : Color.FromArgb(255, h.Back);
            Fill(g, back, r);
            TextRenderer.DrawText(g, h.Name, NameFont, Rectangle.Inflate(r, -S(3), -S(3)),
                h.Disabled ? Theme.TextDim : Color.FromArgb(255, h.Fore),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak |
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl);
            if (h.Playing)
            {
                using (var pen = new Pen(Theme.PlayingEdge, S(2)) { Alignment = System.Drawing.Drawing2D.PenAlignment.Inset })
                    g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
                Fill(g, Theme.PlayingEdge, new Rectangle(r.X, r.Bottom - S(4), (int)(r.Width * Math.Max(0, Math.Min(1, h.Progress))), S(4)));
            }
            _hitRects.Add((r, h));
        }
    }

    static void Fill(Graphics g, Color c, Rectangle r)
    {
        using var b = new SolidBrush(c);
        g.FillRectangle(b, r);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        foreach (var (rect, page) in _tabRects)
            if (rect.Contains(e.Location)) { _page = page; Invalidate(); return; }
        foreach (var (rect, hit) in _hitRects)
            if (rect.Contains(e.Location))
            {
                if (!hit.Disabled) HitClicked?.Invoke(hit.Id);
                return;
            }
    }
}
