/*
 * Paints the bottom bar and turns left clicks on its parts into events. OnPaint lays the items out
 * from right to left and stores each hit area in a rectangle field; OnMouseMove and OnMouseClick
 * only test those stored rectangles. Because of this, hit-testing follows the layout of the last
 * paint, and before the first paint every area is empty, so no click can fire. Each property
 * setter calls Invalidate so the next paint shows the new value.
 */
namespace VellaVia;

/// <summary>
/// The bar along the bottom of the main window: "SHOW" and the show's name on the left (click to
/// rename); on the right the clock, the SCRIPT VIEW button, the user level (click to switch) and
/// the padlock (click to lock the console).
/// </summary>
public sealed class ShowNameBar : Control
{
    private static readonly Color Back = Color.FromArgb(28, 28, 33);
    private static readonly Color PillBack = Color.FromArgb(48, 50, 58);
    /// <summary>
    /// These hit areas are rebuilt on every paint. Until the first paint they are Rectangle.Empty,
    /// which contains no point.
    /// </summary>
    private Rectangle _name, _script, _level, _lock;
    /// <summary>
    /// This is the area last under the pointer, or Empty when the pointer is over none. The cursor
    /// is only changed when this value changes.
    /// </summary>
    private Rectangle _hot;
    private string _showName = "";
    private string _clock = "";
    private UserLevel _userLevel = UserLevel.Designer;
    private bool _locked;

    public event EventHandler? NameClicked;
    public event EventHandler? LevelClicked;
    public event EventHandler? LockClicked;
    public event EventHandler? ScriptViewClicked;

    public ShowNameBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Back;
        ForeColor = Theme.TextBright;
        Font = new Font("Segoe UI Semibold", 14f);
    }

    public string ShowName
    {
        get => _showName;
        // A null name is stored as an empty string. The setter repaints even when the value is
        // unchanged.
        set { _showName = value ?? ""; Invalidate(); }
    }

    public string ClockText
    {
        get => _clock;
        // Setting the same text again returns early, so repeated identical updates cause no
        // repaint.
        set { if (_clock == (value ?? "")) return; _clock = value ?? ""; Invalidate(); }
    }

    public UserLevel Level
    {
        get => _userLevel;
        set { _userLevel = value; Invalidate(); }
    }

    /// <summary>While the console is locked the padlock shows amber.</summary>
    public bool ConsoleLocked
    {
        get => _locked;
        set { _locked = value; Invalidate(); }
    }

    /// <summary>
    /// Converts logical pixels to device pixels at the control's DPI. For example, Px(26) at 144
    /// DPI gives 39.
    /// </summary>
    private int Px(int v) => LogicalToDeviceUnits(v);

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        using var small = new Font("Segoe UI", 8.25f, FontStyle.Bold);
        using var clockFont = new Font("Segoe UI", 13f);
        // The pills are 26 logical pixels tall and centred vertically: a 40-pixel bar gives y = 7.
        // x starts 12 pixels in from the right edge and moves left past each item.
        int pill = Px(26), y = (Height - pill) / 2, x = Width - Px(12);

        // Right to left: padlock, level, SCRIPT VIEW, clock.
        _lock = new Rectangle(x - pill, y, pill, pill);
        // The disc turns amber while the console is locked and uses the neutral pill colour
        // otherwise.
        using (var b = new SolidBrush(_locked ? Color.FromArgb(200, 140, 30) : PillBack)) g.FillEllipse(b, _lock);
        using (var p = new Pen(Color.FromArgb(170, 172, 184), Px(2)))
        {
            // The lock body and shackle are sized from the pill. With pill = 26, the body is 10.4
            // by 7.8 and starts 7.8 in from the disc's left edge; the arc above it forms the
            // shackle.
            var body = new RectangleF(_lock.X + pill * 0.3f, _lock.Y + pill * 0.46f, pill * 0.4f, pill * 0.3f);
            g.DrawArc(p, body.X + body.Width * 0.15f, _lock.Y + pill * 0.24f, body.Width * 0.7f, pill * 0.36f, 180, 180);
            g.DrawRectangle(p, body.X, body.Y, body.Width, body.Height);
        }
        x = _lock.Left - Px(10);

        string level = Access.LevelName(_userLevel);
        // The pill is the level name's width plus 24 pixels of padding, so longer names give wider
        // pills.
        int w = TextRenderer.MeasureText(level, small).Width + Px(24);
        _level = new Rectangle(x - w, y, w, pill);
        // Only the Designer level gets the blue fill.
        using (var b = new SolidBrush(_userLevel == UserLevel.Designer ? Color.FromArgb(40, 70, 130) : PillBack)) FillPill(g, b, _level);
        TextRenderer.DrawText(g, level, small, _level, Color.White, flags | TextFormatFlags.HorizontalCenter);
        x = _level.Left - Px(10);

        w = TextRenderer.MeasureText("SCRIPT VIEW", small).Width + Px(28);
        _script = new Rectangle(x - w, y, w, pill);
        using (var b = new SolidBrush(Color.FromArgb(32, 40, 48))) FillPill(g, b, _script);
        using (var p = new Pen(ToolbarIcons.Cyan, 1.5f)) DrawPill(g, p, _script);
        TextRenderer.DrawText(g, "SCRIPT VIEW", small, _script, ToolbarIcons.Cyan, flags | TextFormatFlags.HorizontalCenter);
        x = _script.Left - Px(12);

        w = TextRenderer.MeasureText(_clock, clockFont).Width;
        TextRenderer.DrawText(g, _clock, clockFont, new Rectangle(x - w, 0, w, Height), Theme.TextDim, flags);
        // The clock has no padding of its own. The show name must end 16 pixels before the clock.
        int right = x - w - Px(16);

        // Left: the caption, then the name, cut with an ellipsis before the clock.
        int left = Px(12);
        int cw = TextRenderer.MeasureText("SHOW", small).Width;
        TextRenderer.DrawText(g, "SHOW", small, new Rectangle(left, 0, cw, Height), Theme.TextDim, flags);
        left += cw + Px(12);
        // The name's width is clamped between 0 and the room left before the clock. If the clock
        // leaves no room, the width is 0, the name area is empty and clicks on it do nothing.
        // EndEllipsis trims text that is wider than the area.
        int nw = Math.Max(0, Math.Min(TextRenderer.MeasureText(_showName, Font).Width, right - left));
        _name = new Rectangle(left, 0, nw, Height);
        TextRenderer.DrawText(g, _showName, Font, _name, ForeColor, flags | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Builds a half circle of diameter r.Height at each end; CloseFigure joins them with the top
    /// and bottom edges.
    /// </summary>
    private static System.Drawing.Drawing2D.GraphicsPath Pill(Rectangle r)
    {
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddArc(r.X, r.Y, r.Height, r.Height, 90, 180);
        path.AddArc(r.Right - r.Height, r.Y, r.Height, r.Height, 270, 180);
        path.CloseFigure();
        return path;
    }

    private static void FillPill(Graphics g, Brush b, Rectangle r) { using var p = Pill(r); g.FillPath(b, p); }

    private static void DrawPill(Graphics g, Pen pen, Rectangle r) { using var p = Pill(r); g.DrawPath(pen, p); }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // The first rectangle that contains the point wins. FirstOrDefault gives Rectangle.Empty
        // when none does, and Empty sets the default cursor.
        Rectangle hot = new[] { _name, _script, _level, _lock }.FirstOrDefault(r => r.Contains(e.Location));
        if (hot == _hot) return;
        _hot = hot;
        Cursor = hot.IsEmpty ? Cursors.Default : Cursors.Hand;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Only a left click counts. The areas are tested in the order name, script, level, lock,
        // and at most one event fires.
        if (e.Button != MouseButtons.Left) return;
        if (_name.Contains(e.Location)) NameClicked?.Invoke(this, EventArgs.Empty);
        else if (_script.Contains(e.Location)) ScriptViewClicked?.Invoke(this, EventArgs.Empty);
        else if (_level.Contains(e.Location)) LevelClicked?.Invoke(this, EventArgs.Empty);
        else if (_lock.Contains(e.Location)) LockClicked?.Invoke(this, EventArgs.Empty);
    }
}
