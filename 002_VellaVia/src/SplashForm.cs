namespace VellaVia;

/// <summary>
/// The plain splash shown while the main window is built: the logo, the version and edition, and a
/// "starting up" status line at the bottom. No border, no progress bar.
/// </summary>
public sealed class SplashForm : Form
{
    // Literal colours, so the splash looks the same whatever else is loaded.
    private static readonly Color Back = Color.FromArgb(28, 28, 33);
    private static readonly Color Cyan = Color.FromArgb(80, 228, 255);
    private static readonly Color Dim = Color.FromArgb(140, 140, 152);

    private readonly string _edition = "";
    private readonly string _licensee = "";
    private string _status = "Starting…";

    public SplashForm()
    {
        Text = "VellaVia";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        TopMost = true;
        BackColor = Back;
        DoubleBuffered = true;
        AutoScaleMode = AutoScaleMode.None;
        if (Program.AppIcon != null) Icon = Program.AppIcon;
        ClientSize = new Size(Px(640), Px(320));
        try
        {
            _edition = Licensing.EditionName();
            LicenseInfo? lic = Licensing.Current;
            // A licensee line only for a paid edition with a name.
            if (lic != null && Licensing.CurrentEdition != Edition.Free && !string.IsNullOrWhiteSpace(lic.Licensee))
                _licensee = "Licensed to " + lic.Licensee;
        }
        catch { _edition = ""; }
    }

    /// <summary>The line at the bottom left; null shows as empty.</summary>
    public string Status
    {
        get => _status;
        set
        {
            _status = value ?? "";
            // Painted at once: the message loop may not be running yet.
            if (!IsDisposed) Refresh();
        }
    }

    private int Px(int v) => (int)Math.Round(v * DeviceDpi / 96.0);

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        using (var stripe = new SolidBrush(Cyan)) g.FillRectangle(stripe, 0, 0, Width, Px(4));
        using (var edge = new Pen(Color.FromArgb(70, Cyan))) g.DrawRectangle(edge, 0, 0, Width - 1, Height - 1);

        // The logo fills a 150 px square on the left; the text column keeps its place without it.
        int top = Px(44), logo = Px(150), x = Px(36) + logo + Px(28);
        Bitmap? mark = Program.AppMark;
        if (mark != null)
        {
            float k = Math.Min((float)logo / mark.Width, (float)logo / mark.Height);
            int w = (int)(mark.Width * k), h = (int)(mark.Height * k);
            g.DrawImage(mark, Px(36) + (logo - w) / 2, top + (logo - h) / 2, w, h);
        }
        int colW = Width - x - Px(28);
        var flags = TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
        using var title = new Font("Segoe UI Semibold", 33f);
        using var line = new Font("Segoe UI", 10.5f);
        using var small = new Font("Segoe UI", 9f);
        int y = top + Px(10);
        TextRenderer.DrawText(g, "VellaVia", title, new Rectangle(x, y, colW, Px(62)), Color.White, flags);
        y += Px(68);
        TextRenderer.DrawText(g, "Version " + BuildInfo.Version + " for Windows", line, new Rectangle(x, y, colW, Px(22)), Cyan, flags);
        y += Px(28);
        TextRenderer.DrawText(g, _edition, line, new Rectangle(x, y, colW, Px(22)), Color.White, flags);
        y += Px(24);
        if (_licensee.Length > 0)
            TextRenderer.DrawText(g, _licensee, small, new Rectangle(x, y, colW, Px(20)), Dim, flags);

        // Bottom row: the status on the left, the copyright on the right.
        const string copyright = "© Harbor Lane Audio";
        int cw = TextRenderer.MeasureText(copyright, small).Width + Px(6), by = Height - Px(22) - Px(20);
        TextRenderer.DrawText(g, copyright, small, new Rectangle(Width - Px(28) - cw, by, cw, Px(20)), Dim, flags | TextFormatFlags.Right);
        TextRenderer.DrawText(g, _status, small, new Rectangle(Px(36), by, Width - Px(64) - cw - Px(12), Px(20)), Dim, flags);
    }
}
