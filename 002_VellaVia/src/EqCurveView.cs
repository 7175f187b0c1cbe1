/*
 * Draws an EQ's frequency response over a log-frequency, ±18 dB grid and lets the user edit its
 * parameters by dragging handles. Assigning Effect rebuilds the handle list, each Band naming the
 * parameter keys it writes. Each paint computes the curve afresh through Response and places the
 * handles from the same parameters through HandlePoint. The mouse handlers find a handle with
 * HandleAt and write values through Set or parameter defaults. They then call Changed, which
 * repaints and raises ValuesChanged, and a drag lives in _drag from mouse down to mouse up.
 */
namespace VellaVia;

using System.ComponentModel;
using System.Drawing.Drawing2D;

/// <summary>
/// The frequency response of the selected EQ (parametric or 10-band), drawn over a log-frequency /
/// dB grid from the same filters the effect plays through. Each band has a handle: drag it to set
/// its frequency and gain (the 10-band EQ's only move up and down), wheel over a parametric band to
/// change its Q. A right-click puts the band back to its default. Every change raises ValuesChanged.
/// </summary>
[DesignerCategory("Code")]
public class EqCurveView : Control
{
    /// <summary>
    /// The curve is computed at a fixed 48 kHz rate; the grid spans 20 Hz to 20 kHz across and +18
    /// dB to -18 dB from top to bottom.
    /// </summary>
    const double MinHz = 20, MaxHz = 20000, RangeDb = 18, Fs = 48000;
    static readonly Color Grid = Color.FromArgb(44, 44, 52);
    static readonly Color Curve = Color.FromArgb(90, 170, 230);
    static readonly Color[] BandColors =
    {
        Color.FromArgb(240, 90, 80), Color.FromArgb(255, 178, 60), Color.FromArgb(80, 220, 120),
        Color.FromArgb(80, 228, 255), Color.FromArgb(190, 130, 255), Color.FromArgb(255, 120, 200), Color.FromArgb(240, 90, 80)
    };

    // One handle: the parameter keys it moves (null = fixed), and whether it shows.
    sealed record Band(string? HzKey, double FixedHz, string? DbKey, string? QKey, Color Color, Func<bool> Shown);

    EffectSettings? _effect;
    List<Band> _handles = new();
    /// <summary>
    /// The handle being dragged, or null; set by a left press on a handle and cleared on release.
    /// </summary>
    Band? _drag;

    public event EventHandler? ValuesChanged;

    public EqCurveView()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    /// <summary>The EQ shown: <see cref="ParamEqSettings"/> or <see cref="GraphicEqSettings"/>; anything else draws an empty grid.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public EffectSettings? Effect
    {
        get => _effect;
        set
        {
            _effect = value;
            _handles = new();
            if (value is ParamEqSettings p)
            {
                // The high-pass and low-pass handles have no gain key, so they sit on the 0 dB
                // line and move only sideways. They show only while their switch parameter is 0.5
                // or more.
                _handles.Add(new Band("hpHz", 0, null, null, BandColors[0], () => p.HpOn >= 0.5));
                _handles.Add(new Band("lsHz", 0, "lsDb", null, BandColors[1], () => true));
                _handles.Add(new Band("b1Hz", 0, "b1Db", "b1Q", BandColors[2], () => true));
                _handles.Add(new Band("b2Hz", 0, "b2Db", "b2Q", BandColors[3], () => true));
                _handles.Add(new Band("b3Hz", 0, "b3Db", "b3Q", BandColors[4], () => true));
                _handles.Add(new Band("hsHz", 0, "hsDb", null, BandColors[5], () => true));
                _handles.Add(new Band("lpHz", 0, null, null, BandColors[6], () => p.LpOn >= 0.5));
            }
            else if (value is GraphicEqSettings)
                for (int i = 0; i < GraphicEqSettings.BandHz.Length; i++)
                    _handles.Add(new Band(null, GraphicEqSettings.BandHz[i], "g" + i, null, BandColors[i % 5 + 1], () => true));
            Invalidate();
        }
    }

    /// <summary>
    /// A null key, no effect or an unknown key all give null, which Get, Set and the reset treat as
    /// nothing to read or write.
    /// </summary>
    EffectParameter? Param(string? key) => key == null ? null : _effect?.Parameters.FirstOrDefault(p => p.Key == key);
    double Get(string? key, double fallback) => Param(key)?.Getter() ?? fallback;

    // Log frequency across, dB up.
    float X(double hz) => (float)(Math.Log(Math.Max(MinHz, hz) / MinHz) / Math.Log(MaxHz / MinHz) * (Width - 1));
    /// <summary>
    /// Inverse of X, clamped to the edges: column 0 gives 20 Hz and the last column gives 20 kHz.
    /// On a 601-pixel width, column 300 gives 20·1000^0.5 ≈ 632 Hz, and a drag past either edge
    /// pins to the range end.
    /// </summary>
    double Hz(int x) => MinHz * Math.Pow(MaxHz / MinHz, Math.Max(0, Math.Min(1, x / (double)Math.Max(1, Width - 1))));
    /// <summary>
    /// 0 dB lands at mid-height; with height 361, +6 dB gives (18-6)/36·360 = 120. Gains beyond ±18
    /// dB are drawn at the edge, and Db below clamps the same way when reading a drag.
    /// </summary>
    float Y(double db) => (float)((RangeDb - Math.Max(-RangeDb, Math.Min(RangeDb, db))) / (2 * RangeDb) * (Height - 1));
    double Db(int y) => RangeDb - Math.Max(0, Math.Min(1, y / (double)Math.Max(1, Height - 1))) * 2 * RangeDb;

    /// <summary>The EQ's response in dB at a frequency, through the filters the effect uses.</summary>
    Func<double, double>? Response()
    {
        if (_effect is ParamEqSettings p)
        {
            var filters = new Biquad[7];
            for (int i = 0; i < 7; i++) filters[i] = new Biquad();
            // Uses the effect's own ConfigureFilters, so the drawn curve comes from the same
            // filter setup the effect plays through.
            ParamEqEffect.ConfigureFilters(p, Fs, i => filters[i]);
            // The filters run in series, so their dB responses add; the output gain is a flat
            // offset on top.
            return f => filters.Sum(b => b.ResponseDb(Fs, f)) + p.OutputDb;
        }
        if (_effect is GraphicEqSettings ge)
        {
            // A null gain array reads as every band at 0 dB, and a band with no entry in a shorter
            // array also gets 0.
            var gains = ge.Gains ?? new double[10];
            var filters = new Biquad[GraphicEqSettings.BandHz.Length];
            for (int i = 0; i < filters.Length; i++)
            {
                filters[i] = new Biquad();
                filters[i].SetPeaking(Fs, GraphicEqSettings.BandHz[i], GraphicEqEffect.BandQ, i < gains.Length ? gains[i] : 0);
            }
            return f => filters.Sum(b => b.ResponseDb(Fs, f)) + ge.OutputDb;
        }
        return null;
    }

    /// <summary>
    /// A missing frequency parameter places the handle at 1000 Hz; a handle without a gain key sits
    /// at 0 dB.
    /// </summary>
    PointF HandlePoint(Band h) => new(X(h.HzKey != null ? Get(h.HzKey, 1000) : h.FixedHz), Y(Get(h.DbKey, 0)));

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        int w = Width, h = Height;
        using (var grid = new Pen(Grid))
        {
            foreach (double hz in new[] { 50, 100, 200, 500, 1000, 2000, 5000, 10000 })
            {
                float x = X(hz);
                g.DrawLine(grid, x, 0, x, h);
                if (hz is 100 or 1000 or 10000)
                    TextRenderer.DrawText(g, hz >= 1000 ? hz / 1000 + "k" : hz.ToString(), Font, new Point((int)x + 2, h - Font.Height), ForeColor);
            }
            foreach (double db in new[] { -12, -6, 0, 6, 12 })
            {
                float y = Y(db);
                g.DrawLine(grid, 0, y, w, y);
                TextRenderer.DrawText(g, db > 0 ? "+" + db : db.ToString(), Font, new Point(2, (int)y - Font.Height / 2), ForeColor);
            }
        }
        var response = Response();
        if (response == null || _effect == null) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The curve is sampled once every two pixels, with at least two points so DrawLines has a
        // line; each x is turned back into a frequency for the response.
        var points = new PointF[Math.Max(2, w / 2)];
        for (int i = 0; i < points.Length; i++)
        {
            float x = i * (w - 1f) / (points.Length - 1);
            points[i] = new PointF(x, Y(response(Hz((int)x))));
        }
        // An effect that is never switched on shows its curve faintly.
        bool on = _effect.IsEverOn;
        using (var pen = new Pen(on ? Curve : Color.FromArgb(110, Curve), 2f)) g.DrawLines(pen, points);
        using (var zero = new Pen(Color.FromArgb(70, ForeColor))) g.DrawLine(zero, 0, Y(0), w, Y(0));
        foreach (var hd in _handles.Where(x => x.Shown()))
        {
            var p = HandlePoint(hd);
            using var b = new SolidBrush(on ? hd.Color : Color.FromArgb(120, hd.Color));
            g.FillEllipse(b, p.X - 5, p.Y - 5, 10, 10);
            if (hd == _drag) using (var ring = new Pen(Color.White)) g.DrawEllipse(ring, p.X - 7, p.Y - 7, 14, 14);
        }
        g.SmoothingMode = SmoothingMode.Default;
    }

    /// <summary>
    /// Picks the nearest shown handle by horizontal plus vertical distance, within 12 logical
    /// pixels scaled to the screen; returns null when none is that close, and hidden filter handles
    /// can't be hit.
    /// </summary>
    Band? HandleAt(Point p) => _handles.Where(x => x.Shown())
        .Select(x => (x, d: Math.Abs(HandlePoint(x).X - p.X) + Math.Abs(HandlePoint(x).Y - p.Y)))
        .Where(t => t.d <= LogicalToDeviceUnits(12)).OrderBy(t => t.d).Select(t => t.x).FirstOrDefault();

    void Set(string? key, double value)
    {
        var p = Param(key);
        if (p == null) return;
        // Rounds each value to the parameter's own decimal places before writing it.
        p.Setter(Math.Round(value, p.Decimals));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        var hit = HandleAt(e.Location);
        if (hit == null) return;
        if (e.Button == MouseButtons.Right)
        {
            // Back to the band's defaults.
            foreach (var key in new[] { hit.HzKey, hit.DbKey, hit.QKey }) { var p = Param(key); if (p != null) p.Setter(p.DefaultValue); }
            Changed();
            return;
        }
        if (e.Button != MouseButtons.Left) return;
        _drag = hit;
        // Capture keeps mouse moves coming after the pointer leaves the control, so the drag keeps
        // going until the pointer reaches the range ends.
        Capture = true;
        if (CanFocus) Focus();
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_drag == null)
        {
            Cursor = HandleAt(e.Location) != null ? Cursors.Hand : Cursors.Default;
            return;
        }
        // Each axis is written only if the handle has a key for it: filter handles move only in
        // frequency and 10-band handles only in gain. Every move raises ValuesChanged.
        if (_drag.HzKey != null) Set(_drag.HzKey, Hz(e.X));
        if (_drag.DbKey != null) Set(_drag.DbKey, Db(e.Y));
        Changed();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // A release with no drag in progress, such as after a right-click reset, does nothing.
        if (_drag == null) return;
        _drag = null;
        Capture = false;
        Invalidate();
    }

    /// <summary>The wheel over a parametric band: narrower (up) or wider (down), a quarter step at a time.</summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // During a drag the wheel acts on the dragged band, wherever the pointer is.
        var hit = _drag ?? HandleAt(e.Location);
        if (hit?.QKey == null) return;
        // Each 120-unit notch multiplies Q by 1.25: Q 1.0 becomes 1.25 after one notch up and 0.8
        // after one notch down. A missing Q reads as 1.
        Set(hit.QKey, Get(hit.QKey, 1) * Math.Pow(1.25, e.Delta / 120.0));
        Changed();
    }

    void Changed()
    {
        Invalidate();
        ValuesChanged?.Invoke(this, EventArgs.Empty);
    }
}
