using System.Drawing.Drawing2D;

namespace VellaVia;

/// <summary>
/// A Quick Hit button bound to one cue item. Clicking it anywhere
/// fires the cue (the parent handles that). In arrange mode a drag
/// MOVES it and the bottom-right grip RESIZES it, snapped to the
/// grid. A changed arrangement raises GridChanged on mouse-up.
/// </summary>
public class HitButton : Control
{
    public static readonly Color DefaultBack = Color.FromArgb(60, 60, 70);
    public static readonly Color DefaultText = Color.FromArgb(235, 235, 240);

    // Name/tag fonts are fixed. A chosen text size overrides the name font,
    // and a negative size fits the name to the button.
    static readonly Font NameFont = new("Segoe UI", 9.5f, FontStyle.Bold);
    static readonly Font TagFont = new("Segoe UI", 7f, FontStyle.Bold);
    static readonly Font NotesFont = new("Segoe UI", 8f, FontStyle.Italic);
    // One font per half-point size, created once and reused.
    static readonly Dictionary<float, Font> NameFonts = new();

    bool _playing, _paused;
    double _progress;
    bool _arrange, _preview;

    int _dragMode; // 0 none, 1 move, 2 resize
    Point _dragStart;
    /// <summary>
    /// The cell rectangle when the drag began. Moves and resizes are measured from it, not from the
    /// current cell, and a swap sends the other button back to it.
    /// </summary>
    Rectangle _startCell;
    bool _dragChanged;
    // The button a move is hovering over, and whether that would swap.
    HitButton? _swapWith;
    bool _swapHighlight;

    public event EventHandler? GridChanged;

    public HitButton(CueItem item)
    {
        Tag = item;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        Cursor = Cursors.Hand;
        AllowDrop = true;
    }

    public CueItem Item => (CueItem)Tag!;

    // The names of the tags on this cue, so a tagged cue is recognisable on
    // the Quick Hits board without tabbing back to the cue list.
    string _tags = "";
    public string Tags
    {
        get => _tags;
        // A null value is stored as an empty string, and an unchanged value skips the repaint.
        set { if (value == _tags) return; _tags = value ?? ""; Invalidate(); }
    }

    public bool IsPreview
    {
        get => _preview;
        // A preview button never fires (OnClick returns early), so it does not show the hand
        // cursor.
        set { _preview = value; Cursor = value ? Cursors.Default : Cursors.Hand; }
    }

    public bool ArrangeMode
    {
        get => _arrange;
        set { if (value == _arrange) return; _arrange = value; Cursor = value ? Cursors.SizeAll : Cursors.Hand; Invalidate(); }
    }

    public bool SwapHighlight
    {
        get => _swapHighlight;
        set { if (value == _swapHighlight) return; _swapHighlight = value; Invalidate(); }
    }

    public void SetPlayState(bool playing, bool paused, double progress)
    {
        // Progress changes under 0.002 (a fifth of a percent) skip the repaint, so frequent state
        // updates do not repaint every button each time.
        if (playing == _playing && paused == _paused &&
            Math.Abs(progress - _progress) < 0.002) return;
        // Progress is clamped to 0..1, so the bar never runs past its track.
        _playing = playing; _paused = paused; _progress = Math.Max(0, Math.Min(1, progress));
        Invalidate();
    }

    public double ProgressNow => _progress;
    public bool IsPlaying => _playing;

    public static Color BackFor(CueItem item)
    {
        if (item.IsMissing) return Theme.MissingBack;
        // A stored colour of 0 means "not set" and falls back to the default.
        var back = item.HitBackColor != 0 ? Color.FromArgb(item.HitBackColor) : DefaultBack;
        if (item.Disabled) back = Blend(back, Theme.DisabledBack, 0.65);
        // Forced opaque whatever the stored alpha byte is, so the button never paints see-through.
        return Color.FromArgb(255, back);
    }

    public static Color TextFor(CueItem item)
    {
        if (item.IsMissing) return Color.White;
        var text = item.HitTextColor != 0 ? Color.FromArgb(item.HitTextColor) : DefaultText;
        if (item.Disabled) text = Blend(text, Theme.TextDim, 0.6);
        return Color.FromArgb(255, text);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        var item = Item;
        var r = ClientRectangle;

        var back = BackFor(item);
        var text = TextFor(item);
        using (var fill = new SolidBrush(back))
            g.FillRectangle(fill, r);

        // The name comes first, the tag sits small below it and the notes
        // line below that, all above the progress bar at the bottom.
        int inset = LogicalToDeviceUnits(6);
        // At 100% scaling a 120x60 button gives content (6, 4, 108, 43). The bottom keeps inset
        // plus 7 free, so text clears the progress bar, which is 4 high and sits 6 up.
        var content = new Rectangle(inset, LogicalToDeviceUnits(4),
            Math.Max(1, r.Width - inset * 2),
            Math.Max(1, r.Height - LogicalToDeviceUnits(4) - inset - LogicalToDeviceUnits(7)));

        var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak |
                    TextFormatFlags.TextBoxControl | TextFormatFlags.EndEllipsis |
                    TextFormatFlags.NoPrefix;
        // A missing cue shows its warning in place of the tags.
        string tag = item.IsMissing ? "" : _tags;
        string notes = item.IsMissing ? "MISSING — click to relink"
            : item.FileChanged ? "FILE CHANGED outside VellaVia (right-click)"
            : item.Notes ?? "";
        var notesFlags = TextFormatFlags.HorizontalCenter | TextFormatFlags.Bottom |
                         TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl |
                         TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
        int tagH = tag.Length > 0 ? TagFont.Height : 0;
        int notesH = 0;
        if (notes.Length > 0)
        {
            int full = TextRenderer.MeasureText(g, notes, NotesFont,
                new Size(content.Width, int.MaxValue), notesFlags).Height;
            // Notes take at most two lines of the notes font, plus 2 for the gap above them.
            notesH = Math.Min(full, NotesFont.Height * 2) + LogicalToDeviceUnits(2);
        }

        // A chosen or fitted text size drops the text padding so the name
        // uses the whole box.
        bool auto = item.HitTextSize != 0;
        if (auto) flags |= TextFormatFlags.NoPadding;
        string shown = item.IsMissing || item.FileChanged ? "⚠ " + item.DisplayName : item.DisplayName;
        var font = FontForName(g, item, shown, content.Width,
            Math.Max(1, content.Height - tagH - notesH));
        var nameSize = TextRenderer.MeasureText(g, shown, font, new Size(content.Width, int.MaxValue), flags);
        // Always at least one line of the font, even when the tag and notes leave less room.
        int nameBoxH = Math.Max(font.Height, content.Height - tagH - notesH);
        // The name's box is its measured height, capped at the room there is.
        int nameH = Math.Min(nameSize.Height, Math.Min(content.Height, nameBoxH));
        int y = content.Y;
        // With a chosen or fitted size, the name and tag are centred
        // vertically in the space above the notes.
        if (auto && nameH + tagH < content.Height - notesH)
            y = content.Y + ((content.Height - notesH) - nameH - tagH) / 2;
        TextRenderer.DrawText(g, shown, font, new Rectangle(content.X, y, content.Width, nameH), text, flags);
        y += nameH;
        // The tag is drawn only if a whole tag line still fits below the name.
        if (tag.Length > 0 && content.Bottom - y >= TagFont.Height)
        {
            var tagRect = new Rectangle(content.X, y, content.Width, TagFont.Height);
            TextRenderer.DrawText(g, tag, TagFont, tagRect,
                Color.FromArgb(200, text),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.Top |
                TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            y += TagFont.Height;
        }
        if (notes.Length > 0 && content.Bottom - y >= NotesFont.Height)
        {
            // The notes box runs to the bottom of the content, and the Bottom flag pins the text
            // there.
            var notesRect = new Rectangle(content.X, y + LogicalToDeviceUnits(2), content.Width,
                content.Bottom - y - LogicalToDeviceUnits(2));
            TextRenderer.DrawText(g, notes, NotesFont, notesRect, text, notesFlags);
        }

        // Playing draws an edge (paused has its own colour) and a progress
        // bar that fills across the bottom.
        if (_playing)
        {
            Color edge = _paused ? Theme.PausedEdge : Theme.PlayingEdge;
            int thick = LogicalToDeviceUnits(3);
            int barH = LogicalToDeviceUnits(4);
            int trackInset = thick + LogicalToDeviceUnits(3);
            var track = new Rectangle(trackInset, r.Height - trackInset - barH,
                Math.Max(0, r.Width - trackInset * 2), barH);

            // Light buttons take a dark bar so it stays visible; dark
            // buttons take a light one.
            double lum = (0.299 * back.R + 0.587 * back.G + 0.114 * back.B) / 255.0;
            Color barColor = lum < 0.55 ? Blend(back, Color.White, 0.45) : Blend(back, Color.Black, 0.40);
            Color trackColor = lum < 0.55 ? Blend(back, Color.Black, 0.35) : Blend(back, Color.Black, 0.15);

            // Saved and restored so only the rounded bars are antialiased, not the edge drawn
            // after them.
            var smooth = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var th = new SolidBrush(trackColor))
            using (var tp = RoundBar(track))
                g.FillPath(th, tp);

            // A track 100 wide at progress 0.03 fills 3 px. That is drawn barH wide, a round dot,
            // so the start of play is visible.
            int filled = (int)Math.Round(track.Width * _progress);
            if (filled > 0)
            {
                using (var fh = new SolidBrush(barColor))
                using (var fp = RoundBar(new Rectangle(track.X, track.Y, Math.Max(barH, filled), barH)))
                    g.FillPath(fh, fp);
            }
            g.SmoothingMode = smooth;

            // Inset keeps the 3 px edge inside the client area instead of half clipped.
            using var pen = new Pen(edge, thick) { Alignment = PenAlignment.Inset };
            g.DrawRectangle(pen, 0, 0, r.Width - 1, r.Height - 1);
        }

        // Arrange mode: a grip in the corner shows where resizing lives.
        if (_arrange)
        {
            using (var dash = new Pen(Color.FromArgb(200, 255, 255, 255)) { DashStyle = DashStyle.Dash })
                g.DrawRectangle(dash, 1, 1, r.Width - 3, r.Height - 3);
            int gs = GripSize;
            var poly = new[]
            {
                new Point(r.Width - 2, r.Height - gs - 2),
                new Point(r.Width - 2, r.Height - 2),
                new Point(r.Width - gs - 2, r.Height - 2)
            };
            using (var grip = new SolidBrush(Color.FromArgb(220, 255, 255, 255)))
                g.FillPolygon(grip, poly);
            // The swap highlight shows only in arrange mode, the only time a move can mark one.
            if (_swapHighlight)
            {
                using var pen = new Pen(ToolbarIcons.Cyan, 3f) { Alignment = PenAlignment.Inset };
                g.DrawRectangle(pen, 0, 0, r.Width - 1, r.Height - 1);
            }
        }
    }

    // A bar is a full rounded capsule at both ends, not a rectangle.
    static GraphicsPath RoundBar(Rectangle r)
    {
        var path = new GraphicsPath();
        // The arc diameter is the smaller side, so a bar narrower than it is tall is still a
        // circle. It is at least 1 so the arc is never zero-sized.
        int d = Math.Max(1, Math.Min(r.Height, r.Width));
        path.AddArc(r.Left, r.Top, d, d, 90, 180);
        path.AddArc(r.Right - d, r.Top, d, d, 270, 180);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// t = 0 gives a and t = 1 gives b, and the result is opaque. Example: 60 toward 255 at 0.45
    /// gives 60 + 195 * 0.45 = 147.75, rounded to 148.
    /// </summary>
    static Color Blend(Color a, Color b, double t)
    {
        return Color.FromArgb(
            (int)Math.Round(a.R + (b.R - a.R) * t),
            (int)Math.Round(a.G + (b.G - a.G) * t),
            (int)Math.Round(a.B + (b.B - a.B) * t));
    }

    int GripSize => LogicalToDeviceUnits(12);

    protected override void OnClick(EventArgs e)
    {
        // In arrange mode a click ends a drag, so it must not fire the cue.
        if (_arrange || _preview) return;
        // Only a left click fires.
        if (e is MouseEventArgs me && me.Button != MouseButtons.Left) return;
        base.OnClick(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only a left-button press in arrange mode starts a drag
        if (!_arrange || e.Button != MouseButtons.Left) return;
        _dragMode = InGrip(e.Location) ? 2 : 1;
        // Screen coordinates, because the button moves under the pointer while dragging and client
        // coordinates would shift with it.
        _dragStart = Control.MousePosition;
        _startCell = new Rectangle(Item.GridX, Item.GridY, Item.GridW, Item.GridH);
        _dragChanged = false;
        // Capture keeps the mouse events coming once the pointer leaves the button.
        Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_arrange) return;

        if (_dragMode == 0)
        {
            // While hovering the pointer only changes the cursor, to show move or resize.
            Cursor = InGrip(e.Location) ? Cursors.SizeNWSE : Cursors.SizeAll;
            return;
        }

        if (Parent is not QuickHitGrid grid) return;
        var mouse = Control.MousePosition;
        // Moving more than half a pitch snaps to the next cell. At PitchX 100, a 160 px drag is
        // 1.6, rounded to 2 cells.
        int dxCells = (int)Math.Round((mouse.X - _dragStart.X) / grid.PitchX);
        int dyCells = (int)Math.Round((mouse.Y - _dragStart.Y) / grid.PitchY);

        Rectangle cell;
        if (_dragMode == 1)
        {
            // A move keeps the full width inside the 4 columns. A 2-wide button starting at column
            // 1 and dragged 3 right stops at column 2. Rows are only held at 0, since the grid
            // grows downwards.
            cell = new Rectangle(
                Math.Max(0, Math.Min(QuickHitGrid.Columns - _startCell.Width, _startCell.X + dxCells)),
                Math.Max(0, _startCell.Y + dyCells),
                _startCell.Width, _startCell.Height);
        }
        else
        {
            // A resize keeps the top-left corner. Width stays within 1..Columns - X and height
            // within 1..MaxHeight.
            cell = new Rectangle(
                _startCell.X, _startCell.Y,
                Math.Max(1, Math.Min(QuickHitGrid.Columns - _startCell.X, _startCell.Width + dxCells)),
                Math.Max(1, Math.Min(QuickHitGrid.MaxHeight, _startCell.Height + dyCells)));
        }

        if (_dragMode == 1)
        {
            // A move over another button marks it for a swap on release;
            // otherwise the button only moves into free cells.
            var over = grid.HitAt(mouse, this);
            if (!ReferenceEquals(over, _swapWith))
            {
                if (_swapWith != null) _swapWith.SwapHighlight = false;
                _swapWith = over;
                if (over != null) over.SwapHighlight = true;
            }
            if (over != null) return;
        }

        var it = Item;
        var now = new Rectangle(it.GridX, it.GridY, it.GridW, it.GridH);
        if (cell == now) return;
        // Only free cells can be taken.
        if (!grid.IsFree(it, cell)) return;

        // Only the cue's cell changes here. LayoutHits turns it into pixels.
        it.GridX = cell.X; it.GridY = cell.Y; it.GridW = cell.Width; it.GridH = cell.Height;
        _dragChanged = true;
        grid.LayoutHits();
        // Keeps the button in view when it is moved below the visible rows.
        if (_dragMode == 1) grid.ScrollControlIntoView(this);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_dragMode == 0) return;
        bool wasMove = _dragMode == 1;
        _dragMode = 0;
        Capture = false;
        if (_swapWith != null)
        {
            var other = _swapWith;
            _swapWith = null;
            other.SwapHighlight = false;
            // The other button takes _startCell, where the dragged one began, not the free cell it
            // may have moved to on the way.
            if (wasMove && Parent is QuickHitGrid grid && grid.TrySwap(this, other, _startCell))
                _dragChanged = true;
        }
        // Raised once per drag, on release, and only if a cell actually changed.
        if (_dragChanged) GridChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The hit area reaches 2 px past the grip size, matching the triangle drawn 2 px in from the
    /// corner.
    /// </summary>
    bool InGrip(Point p) =>
        p.X >= Width - GripSize - 2 && p.Y >= Height - GripSize - 2;

    static Font NameFontOfSize(float points)
    {
        // Clamped to 6..96 and rounded to half points, so 13.3 becomes 13.5. That holds the cache
        // to at most 181 fonts.
        float size = (float)(Math.Round(Math.Max(6f, Math.Min(96f, points)) * 2) / 2); // half points
        if (!NameFonts.TryGetValue(size, out var f))
            NameFonts[size] = f = new Font("Segoe UI", size, FontStyle.Bold);
        return f;
    }

    // The largest size at which the name fits the button, wrapped at words.
    // Measured once and kept, so painting stays as cheap as it was.
    string? _autoKey;
    Font? _autoFont;
    Font FontForName(Graphics g, CueItem it, string text, int width, int height)
    {
        // A positive size is used as given. Zero, or an empty name, keeps the fixed font, and a
        // negative size is fitted below.
        if (it.HitTextSize > 0) return NameFontOfSize(it.HitTextSize);
        if (it.HitTextSize == 0 || text.Length == 0) return NameFont;
        // One cached result per button. Any change of name, width or height measures again.
        string key = text + "|" + width + "|" + height;
        if (key == _autoKey && _autoFont != null) return _autoFont;

        // Fits to 92% of the width to leave a margin. A 200 px box gives 184.
        int target = Math.Max(1, (int)Math.Round(width * 0.92));
        var words = text.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        // Eight halvings of 7..96 narrow it to about 0.35 pt, finer than the half-point rounding.
        // lo only rises to sizes that fit, so if none fits the result is 7.
        float lo = 7f, hi = 96f;
        for (int i = 0; i < 8; i++)
        {
            float mid = (lo + hi) / 2f;
            if (NameFits(g, NameFontOfSize(mid), text, words, target, height)) lo = mid; else hi = mid;
        }
        _autoKey = key;
        return _autoFont = NameFontOfSize(lo);
    }

    // Each word has to fit across on its own, and the wrapped name has to
    // fit the height.
    static readonly TextFormatFlags AutoFlags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

    static bool NameFits(Graphics g, Font f, string text, string[] words, int target, int height)
    {
        foreach (var w in words)
            if (TextRenderer.MeasureText(g, w, f, Size.Empty, AutoFlags).Width > target) return false;
        var size = TextRenderer.MeasureText(g, text, f, new Size(target, int.MaxValue),
            AutoFlags | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
        return size.Height <= height;
    }
}
