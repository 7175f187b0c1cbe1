namespace VellaVia;

/// <summary>
/// The busy strip in the status bar: a turning spinner, the busy text, and a thin fill along the
/// bottom for the share done. A negative <see cref="Progress"/> shows no fill (the spinner alone).
/// </summary>
public sealed class BusyBar : Control
{
    private readonly System.Windows.Forms.Timer _spin = new() { Interval = 50 };
    private int _angle;
    private double _progress = -1;
    private string _caption = "";

    public BusyBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.FromArgb(34, 34, 40);
        ForeColor = Theme.TextBright;
        Font = new Font("Segoe UI", 9f);
        _spin.Tick += (_, _) => { _angle = (_angle + 30) % 360; Invalidate(); };
    }

    /// <summary>The text beside the spinner.</summary>
    public string Caption
    {
        get => _caption;
        set { if (_caption == (value ?? "")) return; _caption = value ?? ""; Invalidate(); }
    }

    /// <summary>0..1 is the share done (values past 1 show full); below 0 hides the fill.</summary>
    public double Progress
    {
        get => _progress;
        set { _progress = value; Invalidate(); }
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // The spinner only turns while the bar is shown.
        _spin.Enabled = Visible;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        int d = Math.Min(Height - LogicalToDeviceUnits(8), LogicalToDeviceUnits(16));
        var ring = new Rectangle(LogicalToDeviceUnits(6), (Height - d) / 2, d, d);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var track = new Pen(Color.FromArgb(60, 60, 70), LogicalToDeviceUnits(2))) g.DrawEllipse(track, ring);
        using (var arc = new Pen(ToolbarIcons.Cyan, LogicalToDeviceUnits(2))) g.DrawArc(arc, ring, _angle, 100);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        int textX = ring.Right + LogicalToDeviceUnits(8);
        TextRenderer.DrawText(g, _caption, Font, new Rectangle(textX, 0, Width - textX, Height), ForeColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        if (_progress >= 0)
        {
            int h = LogicalToDeviceUnits(3);
            using var fill = new SolidBrush(ToolbarIcons.Cyan);
            g.FillRectangle(fill, textX, Height - h, (int)((Width - textX) * Math.Min(1, _progress)), h);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _spin.Dispose();
        base.Dispose(disposing);
    }
}
