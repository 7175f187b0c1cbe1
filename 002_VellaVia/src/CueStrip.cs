/*
 * Shows a read-only list of ConsoleCue snapshots handed in by SetCues, painting only the rows in
 * view at a fixed row height. SetCues builds a key from every shown field and ignores calls whose
 * key matches the last one, and it scrolls a newly marked next cue into view. A left press
 * remembers the row; moving past the system drag size captures the mouse and reports each move,
 * release reports the drop, and losing capture or Esc cancels. Every point handed to listeners is
 * in screen coordinates.
 */
namespace VellaVia;

using System.ComponentModel;

/// <summary>
/// Script View's cue list: one line per cue — number (a group's ▾), name, time, and its badges
/// under the name — with the next cue marked in amber and a playing cue filling green with its
/// progress. A double-click fires the cue, a right-click asks for its menu, and a drag carries the
/// cue out (to be placed on the script) with its position on screen.
/// </summary>
[DesignerCategory("Code")]
public class CueStrip : ScrollableControl
{
    /// <summary>
    /// Shared by all instances and never disposed.
    /// </summary>
    static readonly Font NameFont = new("Segoe UI", 10f, FontStyle.Bold);
    static readonly Font SmallFont = new("Segoe UI", 7.5f, FontStyle.Bold);
    static readonly Font TimeFont = new("Consolas", 9.5f, FontStyle.Bold);
    static readonly Color Back = Color.FromArgb(22, 22, 26);
    static readonly Color RowBack = Color.FromArgb(30, 30, 36);
    static readonly Color NextBack = Color.FromArgb(70, 52, 20);
    static readonly Color Amber = Color.FromArgb(255, 178, 60);

    /// <summary>
    /// Replaced wholesale by SetCues; row indexes, including a drag's, refer to this list.
    /// </summary>
    List<ConsoleCue> _cues = new();
    /// <summary>
    /// _shown is the last change key; _nextId the id of the last next cue, "" for none.
    /// </summary>
    string _shown = "", _nextId = "";
    /// <summary>
    /// -1 means no left press is pending.
    /// </summary>
    int _downIndex = -1;
    Point _downAt;
    bool _dragging;

    /// <summary>A double-click: fire this cue.</summary>
    public event Action<string>? CueActivated;
    /// <summary>A right-click: the cue's menu, at this screen point.</summary>
    public event Action<string, Point>? CueMenuRequested;
    /// <summary>A cue being dragged, at this screen point.</summary>
    public event Action<string, Point>? CueDragMove;
    /// <summary>The drag was released, at this screen point.</summary>
    public event Action<string, Point>? CueDragDrop;
    /// <summary>The drag ended without a drop (Esc, or the mouse was taken away).</summary>
    public event Action? CueDragCancelled;

    public CueStrip()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Back;
        AutoScroll = true;
    }

    int S(int logical) => LogicalToDeviceUnits(logical);
    /// <summary>
    /// Every row has the same height, so a row's index is its y offset divided by RowH.
    /// </summary>
    int RowH => S(44);

    /// <summary>The cues as the console has them now; repaints only when something shown changed.</summary>
    public void SetCues(List<ConsoleCue> cues)
    {
        // A null list is shown as empty.
        cues ??= new();
        // Progress is rounded to 1/500, so 0.5000 and 0.5008 both give 250 and cause no repaint.
        var key = string.Join("\u0001", cues.Select(c =>
            $"{c.Id}|{c.Number}|{c.Name}|{c.TimeText}|{string.Join(",", c.Flags)}|{c.IsContainer}|{c.Nested}|{c.Disabled}|" +
            $"{c.Missing}|{c.IsNext}|{c.Playing}|{c.Paused}|{Math.Round(c.Progress * 500)}|{c.PageColor.ToArgb()}"));
        if (key == _shown) return;
        _shown = key;
        _cues = cues;
        // The scroll range follows the row count; the width never scrolls.
        AutoScrollMinSize = new Size(0, cues.Count * RowH);
        // A new next cue is brought into view.
        var next = cues.FindIndex(c => c.IsNext);
        string nextId = next < 0 ? "" : cues[next].Id;
        // Only a change of next cue scrolls, so the user can scroll away from an unchanged one.
        if (nextId != _nextId)
        {
            _nextId = nextId;
            if (next >= 0)
            {
                int top = next * RowH, scroll = -AutoScrollPosition.Y;
                // Scrolls only if the row is not fully visible, then places it a third down: row
                // 20 at 44 px has top 880, so a 300-px view scrolls to 780.
                if (top < scroll || top + RowH > scroll + ClientSize.Height)
                    AutoScrollPosition = new Point(0, Math.Max(0, top - ClientSize.Height / 3));
            }
        }
        Invalidate();
    }

    protected override void OnScroll(ScrollEventArgs se)
    {
        base.OnScroll(se);
        // Rows are drawn at offsets computed from the scroll position, so the whole view is
        // repainted.
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        int w = ClientSize.Width, rowH = RowH, scroll = -AutoScrollPosition.Y;
        // Scroll 100, rows 44 px and a 300-px view give rows 2 through 9, capped at the last cue.
        int first = Math.Max(0, scroll / rowH), last = Math.Min(_cues.Count - 1, (scroll + ClientSize.Height) / rowH);
        for (int i = first; i <= last; i++)
        {
            var c = _cues[i];
            // Each row leaves a 2-px gap below.
            var r = new Rectangle(0, i * rowH - scroll, w, rowH - S(2));
            Fill(g, c.IsNext ? NextBack : c.IsContainer ? Color.FromArgb(44, 40, 56) : RowBack, r);
            if (c.Playing || c.Paused)
            {
                var edge = c.Paused ? Theme.PausedEdge : Theme.PlayingEdge;
                // Progress is clamped here too, so out-of-range values fill 0 or the whole row.
                int pw = (int)Math.Round(r.Width * Math.Max(0, Math.Min(1, c.Progress)));
                Fill(g, Color.FromArgb(60, edge), new Rectangle(r.X, r.Y, pw, r.Height));
                Fill(g, edge, new Rectangle(r.X, r.Bottom - S(3), pw, S(3)));
            }
            // The missing edge takes the page strip's place.
            if (c.Missing) Fill(g, Theme.MissingEdge, new Rectangle(r.X, r.Y, S(4), r.Height));
            else if (!c.PageColor.IsEmpty) Fill(g, c.PageColor, new Rectangle(r.X, r.Y, S(4), r.Height));
            // The next cue also gets an amber edge on the right.
            if (c.IsNext) Fill(g, Amber, new Rectangle(r.Right - S(4), r.Y, S(4), r.Height));
            // Nested cues are indented 16 px.
            int left = S(8) + (c.Nested ? S(16) : 0);
            Color ink = c.Disabled ? Theme.TextDim : c.Missing ? Color.FromArgb(255, 120, 120) : Theme.TextBright;
            var top = new Rectangle(r.X, r.Y + S(2), r.Width, S(24));
            TextRenderer.DrawText(g, c.IsContainer ? "▾" : c.Number.ToString(), NameFont,
                new Rectangle(left, top.Y, S(34), top.Height), c.IsNext ? Amber : Theme.TextDim,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            // The time is measured first so the name gets all the width left before it.
            var timeSize = TextRenderer.MeasureText(g, c.TimeText ?? "", TimeFont, Size.Empty, TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, c.TimeText ?? "", TimeFont, new Rectangle(r.Right - S(10) - timeSize.Width, top.Y, timeSize.Width, top.Height),
                c.Playing ? Theme.TcRunning : Theme.TextDim, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            int nameLeft = left + S(42);
            TextRenderer.DrawText(g, c.Name, NameFont, new Rectangle(nameLeft, top.Y, Math.Max(1, r.Right - S(16) - timeSize.Width - nameLeft), top.Height),
                ink, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            // Two-line badges are flattened to one line and joined with dots.
            var flags = string.Join("  ·  ", c.Flags.Select(f => f.Replace('\n', ' ')));
            if (flags.Length > 0)
                TextRenderer.DrawText(g, flags, SmallFont, new Rectangle(nameLeft, top.Bottom - S(2), Math.Max(1, r.Right - S(8) - nameLeft), S(16)),
                    Amber, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }
    }

    static void Fill(Graphics g, Color c, Rectangle r)
    {
        using var b = new SolidBrush(c);
        g.FillRectangle(b, r);
    }

    int IndexAt(Point p)
    {
        // AutoScrollPosition.Y is negative when scrolled, so this adds the offset: y 30 at scroll
        // 100 gives 130 / 44 = row 2.
        int i = (p.Y - AutoScrollPosition.Y) / RowH;
        // Integer division rounds toward zero, so a point just above the top could still map to a
        // row; the y ≥ 0 test excludes it.
        return p.Y >= 0 && i >= 0 && i < _cues.Count ? i : -1;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Focus lets ProcessCmdKey see Esc during a drag.
        Focus();
        int i = IndexAt(e.Location);
        if (i < 0) return;
        // The menu is asked for on the press itself, and no drag is armed.
        if (e.Button == MouseButtons.Right) { CueMenuRequested?.Invoke(_cues[i].Id, PointToScreen(e.Location)); return; }
        if (e.Button != MouseButtons.Left) return;
        _downIndex = i;
        _downAt = e.Location;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // SetCues may have shortened the list since the press.
        if (_downIndex < 0 || _downIndex >= _cues.Count) return;
        if (!_dragging)
        {
            var drag = SystemInformation.DragSize;
            if (Math.Abs(e.X - _downAt.X) < drag.Width && Math.Abs(e.Y - _downAt.Y) < drag.Height) return;
            _dragging = true;
            // Capture keeps moves arriving once the pointer leaves the strip.
            Capture = true;
        }
        CueDragMove?.Invoke(_cues[_downIndex].Id, PointToScreen(e.Location));
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Read before EndDrag clears them; EndDrag's release of capture finds _dragging already
        // false, so no cancel is raised.
        int index = _downIndex;
        bool dragged = _dragging;
        EndDrag();
        if (dragged && index >= 0 && index < _cues.Count) CueDragDrop?.Invoke(_cues[index].Id, PointToScreen(e.Location));
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        int i = IndexAt(e.Location);
        if (e.Button == MouseButtons.Left && i >= 0) CueActivated?.Invoke(_cues[i].Id);
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        // The capture taken away mid-drag (another window, Esc) drops the drag.
        if (_dragging && !Capture) { EndDrag(); CueDragCancelled?.Invoke(); }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Releasing capture runs OnMouseCaptureChanged, which ends the drag and raises the cancel.
        if (keyData == Keys.Escape && _dragging) { Capture = false; return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    void EndDrag()
    {
        bool was = _dragging;
        _dragging = false;
        _downIndex = -1;
        if (was)
        {
            Capture = false;
            Cursor = Cursors.Default;
        }
    }
}
