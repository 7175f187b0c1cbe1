using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace VellaVia.Mac.UI;

/// <summary>
/// Trim-editor waveform: peaks around a centre line, the area outside the in/out points and the
/// fade in/out regions dimmed, and draggable in (green) / out (red) handles. Optionally draws
/// volume/pan keys, show-control marks, a play cursor and a zoom bar.
/// </summary>
public sealed class TrimWaveform : Control
{
    private int _dragging;                 // 0 none, 1 start, 2 end, 3 playhead
    private const int PlayDrag = 3;
    public List<ShowControlMark> Marks     // OSC/MIDI/DMX show commands, drawn in time order
    {
        get;
        set;
    } = [];

    public TrimWaveform()
    {
        Height = 120;
        Cursor = new Cursor(StandardCursorType.SizeWestEast);
    }

    public float[]? Peaks { get; set; }

    /// <summary>Changing the underlying file resets any zoom and drops the detail peaks.</summary>
    public double DurationSec
    {
        get;
        set
        {
            // The 0.5 ms tolerance keeps a re-sent, nearly equal duration from throwing away the
            // zoom. A real change resets the view and re-arms the detail-peak request.
            if (Math.Abs(value - field) > 0.0005)
            {
                _viewFrom = 0;
                _viewTo = 0;
                DetailPeaks = null;
                _detailAsked = false;
            }

            field = value;
        }
    }

    public double InSec { get; set; }
    public double OutSec { get; set; }
    public double FadeInSec { get; set; }
    public double FadeOutSec { get; set; }

    private const double BarH = 30;
    private const double TimeH = 20;

    /// <summary>The playhead normally follows the player; while the trimmer itself is dragging it
    /// owns the marker (the click positions it before any seek happens).</summary>
    public double PlaySec
    {
        get => _playSec;
        set
        {
            if (_dragging == PlayDrag) return; // scrubbing owns the cursor until released
            _playSec = value;
        }
    }

    private double _playSec = -1;      // <0 hides the line
    public bool DraggingPlayhead => _dragging == PlayDrag; // an in-flight scrub owns the marker
    public bool ClampSeek { get; set; } // keep clicks and scrubs inside the IN–OUT span
    public event Action<double>? SeekCommitted; // fires once when a scrub / click is released
    public event Action<double>? DoubleClickAt; // double-click: arm the player at this time, don't play
    private double SeekSec(double x)
    {
        // The IN–OUT clamp applies only to a valid region, OutSec > InSec.
        double s = Math.Clamp(Sec(x), 0, DurationSec);
        if (ClampSeek && OutSec > InSec)
        {
            s = Math.Clamp(s, InSec, OutSec);
        }

        return s;
    }

    public EnvelopePoint[]? VolumeKeys { get; set; }  // dB, 0 = unity
    public EnvelopePoint[]? PanKeys { get; set; }     // -1..+1
    public event Action? TrimChanged;

    /// <summary>The whole file: IN at 0, OUT at its end, no fades. The owner reads the new trim back.</summary>
    public void ResetTrim()
    {
        InSec = 0;
        OutSec = DurationSec;
        FadeInSec = FadeOutSec = 0;
        InvalidateVisual();
    }

    public bool ClickSeeks { get; set; }    // put up a play cursor: a click sets it and seeks there
    public event Action<double>? Seek;      // seconds into the file

    /// <summary>A nav bar above the plot: minus/plus zoom, fit, zoom to the
    /// IN / OUT / IN–OUT span, and a minimap of the whole file carrying the region and the viewport.</summary>
    public bool ShowZoomBar { get; set; }
    public float[]? DetailPeaks { get; set; }   // full-resolution peaks, fetched for deep zoom
    public event Action? DetailWanted;

    private double _viewFrom, _viewTo;          // visible window in seconds (_viewTo == 0 ⇒ whole file)
    private bool _detailAsked;
    private bool _mapDrag;

    /// <summary>
    /// _viewTo &lt;= _viewFrom means the whole file. That covers the (0, 0) reset as well as any
    /// inverted pair.
    /// </summary>
    private double ViewFrom => _viewTo > _viewFrom ? _viewFrom : 0;
    private double ViewTo => _viewTo > _viewFrom ? _viewTo : DurationSec;
    /// <summary>
    /// The 1e-6 floor keeps X and the zoom maths from dividing by zero while DurationSec is 0.
    /// </summary>
    private double ViewSpan => Math.Max(1e-6, ViewTo - ViewFrom);

    /// <summary>The visible span in seconds.</summary>
    public double VisibleSpan => Math.Max(0.1, ViewTo - ViewFrom);

    /// <summary>
    /// Example: on a 100 s file, a view under 98 s counts as zoomed.
    /// </summary>
    public bool IsZoomed => DurationSec > 0 && ViewSpan < DurationSec * 0.98;

    /// <summary>Show the whole file (the bar's FIT lands here).</summary>
    public void ZoomFit() => SetView(0, DurationSec);

    /// <summary>Centre the view on a specific time (the bar's IN / OUT buttons).</summary>
    public void ZoomAround(double sec)
    {
        // The current span is kept only between 0.4 s and 4 s, and never exceeds the file. A 30 s
        // view becomes 4 s; a 0.2 s view becomes 0.4 s.
        double span = Math.Min(DurationSec, Math.Max(0.4, Math.Min(ViewSpan, 4)));
        SetView(sec - span / 2, sec + span / 2);
    }

    /// <summary>Frame the IN–OUT region with a little context either side.</summary>
    public void ZoomToRegion()
    {
        // Example: a 10 s region gets 0.6 s either side. Short regions get at least 0.1 s.
        double pad = Math.Max(0.1, (OutSec - InSec) * 0.06);
        SetView(InSec - pad, OutSec + pad);
    }

    private double PlotTop => ShowZoomBar ? BarH : 0;              // the plot area's vertical start (canvas px)
    /// <summary>
    /// At least 10 px, so tiny controls still get a plot area to map into.
    /// </summary>
    private double PlotH => Math.Max(10, Bounds.Height - PlotTop - (ShowZoomBar ? TimeH : 0));

    /// <summary>Wheel zooms around the cursor; horizontal (or shift-) scrolling pans.
    /// Both go through the same <see cref="ZoomBy"/>/<see cref="SetView"/> maths.</summary>
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (DurationSec <= 0 || Peaks == null) return;
        double dx = e.Delta.X, dy = e.Delta.Y;
        // Shift turns a vertical wheel into a pan, but only when the device sent no horizontal
        // delta of its own.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) && Math.Abs(dx) < 0.0001)
        {
            dx = dy;
            dy = 0;
        }

        if (Math.Abs(dx) > Math.Abs(dy))
        {
            // Each wheel step pans 10% of the visible span.
            double shift = -dx * ViewSpan * 0.1;
            SetView(ViewFrom + shift, ViewTo + shift);
        }
        else if (Math.Abs(dy) > 0.0001)
        {
            // Steps are capped at ±3, so one fast flick zooms by at most 1.3³ ≈ 2.2×.
            double ticks = Math.Max(-3, Math.Min(3, dy));
            ZoomBy(Math.Pow(1.3, ticks), Sec(e.GetPosition(this).X));
        }

        e.Handled = true;
    }

    public void ZoomBy(double factor, double centerSec = double.NaN)
    {
        if (DurationSec <= 0) return;
        // Zoom around the play cursor when it's on screen — the useful anchor when auditioning
        // the area you just played — else the view centre.
        centerSec = double.IsNaN(centerSec)
            ? (PlaySec >= ViewFrom && PlaySec <= ViewTo ? PlaySec : (ViewFrom + ViewTo) / 2)
            : centerSec;
        // frac is where centerSec sits across the view, so it stays at the same screen position
        // after the zoom. Example: view 10–20 s, centre 12 s gives frac 0.2; factor 2 gives span 5
        // s, so the new view is 11–16 s.
        double frac = (centerSec - ViewFrom) / ViewSpan, span = ViewSpan / factor;
        SetView(centerSec - frac * span, centerSec - frac * span + span);
    }

    /// <summary>Reposition/zoom the view; clamps to the file; fetches detail peaks once.</summary>
    public void SetView(double fromSec, double toSec)
    {
        if (DurationSec <= 0) return;
        // The span is clamped to 0.05 s..DurationSec before the start is placed, so the start
        // clamp can keep the whole window inside the file. Example: 60 s file, request 55–70 s
        // gives span 15 s and start 45 s.
        double span = Math.Max(0.05, Math.Min(DurationSec, toSec - fromSec));
        double from = Math.Max(0, Math.Min(DurationSec - span, fromSec));
        // Within 0.1% of the whole file, the view falls back to the (0, 0) sentinel, so IsZoomed
        // is false and ViewFrom/ViewTo follow DurationSec.
        if (span >= DurationSec * 0.999)
        {
            _viewFrom = 0;
            _viewTo = 0;
        }
        else
        {
            _viewFrom = from;
            _viewTo = from + span;
            // DetailWanted fires at most once per file; only the DurationSec setter clears
            // _detailAsked.
            if (!_detailAsked && DetailPeaks == null)
            {
                _detailAsked = true;
                DetailWanted?.Invoke();
            }
        }

        InvalidateVisual();
    }

    // The zoom bar's controls, drawn as plain text glyphs.
    private static readonly (string Key, string Label)[] ZoomItems =
    [
        ("out", "−"), ("in", "+"), ("fit", "FIT"), ("zin", "IN"), ("zout", "OUT"), ("zreg", "IN–OUT")
    ];

    private List<(string Key, string Label, Rect Rect)> ZoomButtons()
    {
        List<(string, string, Rect)> buttons = [];
        double right = Bounds.Width - 6;
        // Buttons are laid out from the right edge inward and inserted at the front, so the list
        // keeps ZoomItems order. Each is at least BarH wide with a 4 px gap.
        for (int idx = ZoomItems.Length - 1; idx >= 0; idx--)
        {
            FormattedText label = Label(ZoomItems[idx].Label, Brushes.White, 11.5, false);
            double w = Math.Max(BarH, label.Width + 18);
            right -= w;
            buttons.Insert(0, (ZoomItems[idx].Key, ZoomItems[idx].Label, new Rect(right, 4, w, BarH - 8)));
            right -= 4;
        }

        return buttons;
    }

    /// <summary>
    /// The minimap runs from x = 6 to 10 px before the first button, and is at least 10 px wide.
    /// </summary>
    private Rect MapRect => new(6, 10, Math.Max(10, (ZoomButtons().Count > 0 ? ZoomButtons()[0].Rect.Left - 10 : Bounds.Width - 6) - 6), 10);

    private static FormattedText Label(string text, IBrush brush, double size, bool bold) =>
        new(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, bold ? FontWeight.SemiBold : FontWeight.Normal), size, brush);

    private void DrawZoomBar(DrawingContext g)
    {
        g.FillRectangle(BarBack, new Rect(0, 0, Bounds.Width, BarH));
        Rect rect = MapRect;
        g.FillRectangle(MapBack, rect);
        if (DurationSec > 0)
        {
            double px(double sec) => rect.Left + sec / DurationSec * rect.Width;
            g.FillRectangle(MapRegion, new Rect(px(InSec), rect.Top, Math.Max(2, (OutSec - InSec) / DurationSec * rect.Width), rect.Height));
            if (IsZoomed)
            {
                g.DrawRectangle(null, MapView,
                    new Rect(px(ViewFrom), rect.Top - 1, Math.Max(3, ViewSpan / DurationSec * rect.Width), rect.Height + 2));
            }

            if (PlaySec >= 0)
            {
                g.FillRectangle(PlayBrush, new Rect(px(PlaySec) - 0.5, rect.Top - 2, 1.2, rect.Height + 4));
            }
        }

        foreach ((string key, string label, Rect r) in ZoomButtons())
        {
            IBrush tint = key == "zin" ? InBrush : key == "zout" ? OutBrush : key == "zreg" ? RegionText : Brushes.White;
            g.FillRectangle(ButtonBack, r);
            FormattedText t = Label(label, tint, 11.5, false);
            g.DrawText(t, new Point(r.X + (r.Width - t.Width) / 2, r.Y + (r.Height - t.Height) / 2));
        }
    }

    private void DrawTimes(DrawingContext g)
    {
        double y = Bounds.Height - TimeH;
        FormattedText inText = Label(Precise(InSec), InBrush, 11.5, false), outText = Label(Precise(OutSec), OutBrush, 11.5, false);
        g.DrawText(inText, new Point(4, y + (TimeH - inText.Height) / 2));
        g.DrawText(outText, new Point(Bounds.Width - outText.Width - 4, y + (TimeH - outText.Height) / 2));
    }

    /// <summary>Precise stamp for the trim times — m:ss.cc format, hundredths of a second.</summary>
    private static string Precise(double sec)
    {
        // Negative times show as 0. Minutes are not wrapped at 60, and hundredths are truncated:
        // 75.678 s gives "1:15.67".
        TimeSpan t = TimeSpan.FromSeconds(Math.Max(0, sec));
        int minutes = (int)Math.Floor(t.TotalMinutes);
        return $"{minutes}:{t.Seconds:00}.{t.Milliseconds / 10:00}";
    }

    private void RunZoomButton(string key)
    {
        switch (key)
        {
            case "in": ZoomBy(2); break;
            case "out": ZoomBy(0.5); break;
            case "fit": ZoomFit(); break;
            case "zin": ZoomAround(InSec); break;
            case "zout": ZoomAround(OutSec); break;
            case "zreg": ZoomToRegion(); break;
        }
    }

    private void CenterViewOnMap(double x)
    {
        Rect rect = MapRect;
        if (DurationSec <= 0 || !IsZoomed) return;
        // The minimap spans the whole file, so x maps to seconds over DurationSec, not over the
        // view.
        double sec = (x - rect.Left) / rect.Width * DurationSec;
        SetView(sec - ViewSpan / 2, sec + ViewSpan / 2);
    }

    public override void Render(DrawingContext g)
    {
        double w = Bounds.Width;
        g.FillRectangle(Back, new Rect(Bounds.Size));
        if (ShowZoomBar)
        {
            DrawZoomBar(g);
            DrawTimes(g);
        }

        // the plot area sits under the bar, clipped so handles and flags near its edge
        // don't bleed into the bar
        using (g.PushClip(new Rect(0, PlotTop, w, PlotH)))
        using (g.PushTransform(Matrix.CreateTranslation(0, PlotTop)))
        {
            // The clip is pushed before the translation, so it is in control coordinates.
            // RenderPlot draws with y = 0 at the plot top.
            RenderPlot(g, w, PlotH);
        }
    }

    // Handle geometry: a small flag off a thin bar spanning the plot — the in flag points right,
    // the out flag left. Keep <see cref="FlagAt"/>'s hit lane in step with these.
    private const double FlagSize = 11;

    private static StreamGeometry Flag(double x, int direction) // direction: +1 = right of x, -1 = left
    {
        StreamGeometry geometry = new();
        using StreamGeometryContext c = geometry.Open();
        c.BeginFigure(new Point(x, 0), true);
        c.LineTo(new Point(x + direction * FlagSize, FlagSize * 0.5));
        c.LineTo(new Point(x, FlagSize));
        c.EndFigure(true);
        return geometry;
    }

    /// <summary>1 (in) or 2 (out) when the point is on a flag (its hit lane extends 3 px either side of the shape), else 0.</summary>
    private int FlagAt(Point p)
    {
        // p is in plot coordinates. The lane runs from 2 px above the flag to 3 px below it.
        if (p.Y < -2 || p.Y > FlagSize + 3)
        {
            return 0;
        }

        double inX = X(InSec), outX = X(OutSec);
        // The in flag is tested first, so where the two flags overlap the in handle is grabbed.
        if (p.X >= inX - 3 && p.X <= inX + FlagSize + 3)
        {
            return 1;
        }

        return p.X >= outX - FlagSize - 3 && p.X <= outX + 3 ? 2 : 0;
    }

    /// <summary>
    /// This can return values outside 0..Bounds.Width for times outside the view. Callers clamp
    /// where it matters.
    /// </summary>
    private double X(double sec) => DurationSec <= 0 ? 0 : (sec - ViewFrom) / ViewSpan * Bounds.Width;
    /// <summary>
    /// Sec clamps x to the control's width, with the width floored at 1, so the result always lies
    /// in 0..DurationSec, even for pointers outside the control.
    /// </summary>
    private double Sec(double x) => Math.Max(0, Math.Min(DurationSec, ViewFrom + ViewSpan * Math.Max(0, Math.Min(1, x / Math.Max(1, Bounds.Width)))));

    private void RenderPlot(DrawingContext g, double w, double h)
    {
        // Off-screen handles are pinned just past the edges, so the dimming and fade rectangles
        // stay bounded.
        double xIn = Math.Max(-2, Math.Min(w + 2, X(InSec))), xOut = Math.Max(-2, Math.Min(w + 2, X(OutSec)));

        // Detail peaks are used only while zoomed. At full view the overview Peaks already match
        // the width.
        float[]? src = IsZoomed && DetailPeaks != null ? DetailPeaks : Peaks;
        if (src != null && src.Length > 0)
        {
            double centre = h / 2;
            for (double x = 0; x < w; x += 1.5)
            {
                double from = ViewFrom + x / w * ViewSpan, to = ViewFrom + (x + 1.5) / w * ViewSpan;
                // Each 1.5 px column maps its time slice onto peak indices. b is never below a, so
                // every column reads at least one bin. Example: 1000 peaks over 100 s, column
                // 10.00–10.15 s, gives a = b = 100.
                int a = (int)Math.Max(0, Math.Min(src.Length - 1, from / DurationSec * src.Length));
                int b = (int)Math.Max(a, Math.Min(src.Length - 1, to / DurationSec * src.Length - 1));
                float peak = 0;
                for (int i = a; i <= b; i++)
                {
                    peak = Math.Max(peak, src[i]);
                }

                // Peaks are capped at 1 and scaled to 46% of the height, so full scale leaves a
                // margin. Columns under 0.4 px are skipped, leaving silence blank.
                double amp = Math.Min(1f, peak) * (h * 0.46);
                if (amp < 0.4)
                {
                    continue;
                }

                g.FillRectangle(x >= xIn && x <= xOut ? WaveIn : WaveOut, new Rect(x, centre - amp, 1.1, amp * 2));
            }
        }
        else
        {
            FormattedText hint = new("Reading the waveform…", System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, Typeface.Default, 12, Brushes.Gray);
            g.DrawText(hint, new Point(10, (h - hint.Height) / 2));
        }

        g.FillRectangle(Outside, new Rect(0, 0, Math.Max(0, xIn), h));
        g.FillRectangle(Outside, new Rect(xOut, 0, Math.Max(0, w - xOut), h));

        // fade regions: from the in point over the fade-in, and up to the out point over the fade-out
        if (FadeInSec > 0)
        {
            g.FillRectangle(Fade, new Rect(xIn, 0, Math.Max(0, Math.Min(w + 2, X(InSec + FadeInSec)) - xIn), h));
        }

        if (FadeOutSec > 0)
        {
            // The fade-out never starts before the in point, even when FadeOutSec exceeds the
            // region.
            double startX = Math.Max(-2, X(Math.Max(InSec, OutSec - FadeOutSec)));
            g.FillRectangle(Fade, new Rect(startX, 0, Math.Max(0, xOut - startX), h));
        }

        g.FillRectangle(InBrush, new Rect(xIn - 1, 0, 2.5, h));
        g.DrawGeometry(InBrush, null, Flag(xIn, 1));
        g.FillRectangle(OutBrush, new Rect(xOut - 1.5, 0, 2.5, h));
        g.DrawGeometry(OutBrush, null, Flag(xOut, -1));

        // volume (dB, -40..+12 over the plot height) and pan (±1) curves; the first key's value
        // holds from the start of the plot, the last key's to its end.
        DrawKeys(g, VolumeKeys, VolumePen, v => h * (1 - (v - -40) / 52));
        DrawKeys(g, PanKeys, PanPen, v => h / 2 - Math.Max(-1, Math.Min(1, v)) * h * 0.45);

        DrawMarks(g, w, h);

        if (PlaySec >= 0)
        {
            g.FillRectangle(PlayBrush, new Rect(X(PlaySec) - 0.5, 0, 1.5, h));
        }
    }

    private void DrawKeys(DrawingContext g, EnvelopePoint[]? keys, IPen pen, Func<double, double> y)
    {
        if (keys == null || keys.Length == 0 || DurationSec <= 0)
        {
            return;
        }

        // The first segment starts at x = 0 at the first key's value, so the curve holds flat
        // before it.
        Point prev = new(0, y(keys[0].Value));
        foreach (EnvelopePoint k in keys)
        {
            Point cur = new(X(k.TimeSec), y(k.Value));
            g.DrawLine(pen, prev, cur);
            prev = cur;
        }

        g.DrawLine(pen, prev, new Point(Bounds.Width, prev.Y));
        // Above 60 keys, only the line is drawn.
        if (keys.Length <= 60)
        {
            foreach (EnvelopePoint k in keys) // dots only when they're far enough apart to read as points
            {
                g.DrawEllipse(pen.Brush, null, new Point(X(k.TimeSec), y(k.Value)), 3, 3);
            }
        }
    }

    /// <summary>Edit mode 0 = trim bounds (default), 1 = volume keys, 2 = pan keys, 3/4/5 = OSC/MIDI/DMX
    /// marks. In the key modes a click adds a key (volume values land on the 0.5 dB grid), a drag
    /// moves one (its time bounded by its neighbours), and a secondary or alt-click removes the one
    /// under the pointer. Every key change raises <see cref="KeysEdited"/>.</summary>
    public int EditMode { get; set; }

    /// <summary>Mark edit modes: a primary click on empty space (below the bar) raises
    /// <see cref="MarkAddRequested"/> with the new mark's time; dragging a mark raises
    /// <see cref="MarkMoved"/>; a plain click on a mark opens the detail editor
    /// (<see cref="MarkEditRequested"/>); any secondary click or alt-click removes
    /// (<see cref="MarkDeleteRequested"/>).</summary>
    public event Action<string, double>? MarkAddRequested;      // kind, time — a primary click adds
    public event Action<ShowControlMark>? MarkEditRequested;    // a plain click on a mark → detail editor
    public event Action<ShowControlMark>? MarkMoved;            // a drag released — reposition it
    public event Action<ShowControlMark>? MarkDeleteRequested;  // secondary/alt+click removes

    private ShowControlMark? _dragMark;
    private double _dragMarkFromX;
    private bool _dragMarkMoved;

    private static string? MarkKind(int mode) => mode switch { 3 => "osc", 4 => "midi", 5 => "dmx", _ => null };

    /// <summary>Per-kind palette: OSC cyan, MIDI purple, DMX orange.</summary>
    public static Color MarkColor(string kind) => kind switch
    {
        "midi" => MidiColor,
        "dmx" => DmxColor,
        _ => OscColor
    };

    /// <summary>The mark under the pointer in the active editing mode — only the active kind is
    /// editable; the others draw faintly but stay inert.</summary>
    private ShowControlMark? MarkAt(Point p)
    {
        string? active = MarkKind(EditMode);
        if (active == null)
        {
            return null;
        }

        // Only marks of the active kind within 6 px are hit. The nearest one wins.
        return (Marks ?? []).Where(m => m.Kind == active && Math.Abs(X(m.TimeSec) - p.X) <= 6)
            .OrderBy(m => Math.Abs(X(m.TimeSec) - p.X)).FirstOrDefault();
    }

    private void DrawMarks(DrawingContext g, double w, double h)
    {
        List<ShowControlMark>? marks = Marks;
        if (marks == null || marks.Count == 0 || DurationSec <= 0)
        {
            return;
        }

        string? active = MarkKind(EditMode);
        // Inactive kinds draw first, so the editable kind lies on top. Within each group, marks
        // draw in time order.
        foreach (ShowControlMark m in marks.OrderBy(x => x.Kind == active ? 1 : 0).ThenBy(x => x.TimeSec))
        {
            double x = X(m.TimeSec);
            bool editable = m.Kind == active;
            Color kindColor = MarkColor(m.Kind);
            IPen pen = new Pen(
                new SolidColorBrush(Color.FromArgb(!m.Enabled ? (byte)70 : editable ? (byte)235 : active == null ? (byte)150 : (byte)90, kindColor.R, kindColor.G, kindColor.B), 1),
                editable ? 2 : 1, new DashStyle([3, 3], 0));
            g.DrawLine(pen, new Point(x, 0), new Point(x, h));

            string text = ShowControlMark.KindTitle(m.Kind) + (string.IsNullOrWhiteSpace(m.Label) ? "" : " " + m.Label);
            // Labels are capped at 22 characters, the ellipsis included.
            if (text.Length > 22)
            {
                text = text[..21] + "…";
            }

            // A kind-coloured chip with dark text reads on light and dark windows alike.
            FormattedText label = new(text, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold), 9.5,
                new SolidColorBrush(Color.FromRgb(20, 20, 24)));
            double chipW = label.Width + 8;
            // The chip flips to the left of its line when it would run past the right edge.
            double chipX = x + chipW > w ? x - chipW : x;
            Rect chip = new(chipX, h - 16, chipW, 14);
            g.FillRectangle(new SolidColorBrush(Color.FromArgb(editable ? (byte)230 : (byte)140, kindColor.R, kindColor.G, kindColor.B)), chip);
            g.DrawText(label, new Point(chip.X + 4, chip.Y + (chip.Height - label.Height) / 2));
        }
    }

    public event Action? KeysEdited;            // fires for any edit, including drag/remove

    private double KeyY(double value)
    {
        double ph = PlotH;
        return EditMode == 2
            ? ph / 2 - Math.Max(-1, Math.Min(1, value)) * ph * 0.45
            : ph * (1 - (value - -40) / 52);
    }

    private double KeyValue(double y)
    {
        // This is the inverse of KeyY. y is clamped to the plot, so volume stays in -40..+12 dB on
        // a 0.5 dB grid and pan stays in ±1 at 0.01 steps. Example: PlotH 100, y 25 gives -1 dB.
        double ph = Math.Max(1, PlotH);
        return EditMode == 2
            ? Math.Round(Math.Max(-1, Math.Min(1, (ph / 2 - y) / (ph * 0.45))), 2)
            : Math.Round((12 - Math.Max(0, Math.Min(1, y / ph)) * 52) * 2) / 2; // 0.5 dB grid
    }

    private EnvelopePoint[] Keys
    {
        // Every mode except 2 reads and writes VolumeKeys. The setter swaps in a new array rather
        // than editing in place.
        get => (EditMode == 2 ? PanKeys : VolumeKeys) ?? [];
        set
        {
            if (EditMode == 2)
            {
                PanKeys = value;
            }
            else
            {
                VolumeKeys = value;
            }
        }
    }

    /// <summary>
    /// This returns the first key in array order within a 6 px box, not the nearest.
    /// </summary>
    private EnvelopePoint? KeyAt(Point p) => Keys.FirstOrDefault(k =>
        Math.Abs(X(k.TimeSec) - p.X) <= 6 && Math.Abs(KeyY(k.Value) - p.Y) <= 6);

    private EnvelopePoint? _dragKey;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (DurationSec <= 0)
        {
            return;
        }

        PointerPointProperties props = e.GetCurrentPoint(this).Properties;
        Point p = e.GetPosition(this);
        // Every press on the bar is consumed, so it never reaches the plot. Only the primary
        // button acts.
        if (ShowZoomBar && p.Y < BarH)
        {
            e.Handled = true;
            if (!props.IsLeftButtonPressed)
            {
                return;
            }

            foreach ((string key, _, Rect r) in ZoomButtons())
            {
                if (r.Contains(p))
                {
                    RunZoomButton(key);
                    return;
                }
            }

            // The minimap is only 10 px tall, so its hit area is 6 px taller above and below.
            Rect map = MapRect.Inflate(new Thickness(0, 6));
            if (map.Contains(p))
            {
                _mapDrag = true;
                CenterViewOnMap(p.X);
                e.Pointer.Capture(this);
            }

            return;
        }

        // Presses on the time strip do nothing.
        if (ShowZoomBar && p.Y > Bounds.Height - TimeH)
        {
            return;
        }

        // From here on, p is in plot coordinates, to match FlagAt, KeyAt and MarkAt.
        p = new Point(p.X, p.Y - PlotTop); // below this, everything is in plot coordinates

        string? markKind = MarkKind(EditMode);
        if (markKind != null)
        {
            ShowControlMark? hit = MarkAt(p);
            e.Handled = true;
            if (UiTheme.IsSecondaryClick(e, this) ||
                (props.IsLeftButtonPressed && e.KeyModifiers.HasFlag(KeyModifiers.Alt)))
            {
                if (hit != null)
                {
                    MarkDeleteRequested?.Invoke(hit);
                }

                return;
            }

            if (!props.IsLeftButtonPressed)
            {
                return;
            }

            if (hit == null)
            {
                MarkAddRequested?.Invoke(markKind, Math.Round(Sec(p.X), 3));
                return;
            }

            _dragMark = hit; // press on an existing mark: a drag moves it, a plain click edits it
            _dragMarkFromX = p.X;
            _dragMarkMoved = false;
            e.Pointer.Capture(this);
            return;
        }

        if (EditMode == 1 || EditMode == 2)
        {
            EnvelopePoint? hit = KeyAt(p);
            if (UiTheme.IsSecondaryClick(e, this) ||
                (props.IsLeftButtonPressed && e.KeyModifiers.HasFlag(KeyModifiers.Alt)))
            {
                if (hit != null)
                {
                    // The key is removed by reference, so two keys with equal time and value are
                    // not both dropped.
                    Keys = Keys.Where(k => !ReferenceEquals(k, hit)).ToArray();
                    InvalidateVisual();
                    KeysEdited?.Invoke();
                }

                e.Handled = true;
                return;
            }

            if (!props.IsLeftButtonPressed)
            {
                return;
            }

            if (hit == null)
            {
                // A new key's time is rounded to 10 ms and the array is re-sorted. The press then
                // goes on as a drag of that key, so press-and-drag places it in one gesture.
                hit = new EnvelopePoint(Math.Round(Sec(p.X), 2), KeyValue(p.Y));
                Keys = Keys.Concat([hit]).OrderBy(k => k.TimeSec).ToArray();
                InvalidateVisual();
                KeysEdited?.Invoke();
            }

            _dragKey = hit;
            e.Pointer.Capture(this);
            return;
        }

        if (!props.IsLeftButtonPressed)
        {
            return;
        }

        double x = p.X;
        if (ClickSeeks)
        {
            // A flag grab wins. A press within 8 px of a trim line seeks only if the playhead is
            // also within 10 px. Otherwise it falls through to the trim drag below.
            int flag = FlagAt(p);
            bool nearTrim = Math.Abs(x - X(InSec)) <= 8 || Math.Abs(x - X(OutSec)) <= 8;
            bool nearPlayhead = _playSec >= 0 && Math.Abs(x - X(_playSec)) <= 10;
            if (flag != 0)
            {
                _dragging = flag;
                e.Pointer.Capture(this);
                return;
            }

            if (!nearTrim || nearPlayhead)
            {
                double sec = SeekSec(x);
                _playSec = sec;
                InvalidateVisual();
                Seek?.Invoke(sec);
                // A double-click seeks and arms but starts no scrub, so the release raises no
                // SeekCommitted.
                if (e.ClickCount == 2 && DoubleClickAt != null)
                {
                    DoubleClickAt(sec);
                    return;
                }

                // Setting PlayDrag makes the PlaySec setter ignore player updates until release.
                _dragging = PlayDrag;
                e.Pointer.Capture(this);
                return;
            }
        }

        // The nearer handle is picked; on a tie the in handle wins.
        _dragging = Math.Abs(x - X(InSec)) <= Math.Abs(x - X(OutSec)) ? 1 : 2;
        MoveTo(x);
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_mapDrag)
        {
            CenterViewOnMap(e.GetPosition(this).X);
            return;
        }

        if (_dragMark != null) // free-floating mark — no spacing constraint
        {
            double px = e.GetPosition(this).X;
            // A 4 px dead zone keeps hand jitter from turning a click on a mark into a move.
            if (!_dragMarkMoved && Math.Abs(px - _dragMarkFromX) < 4)
            {
                return; // ignore jitter so a plain click stays a click
            }

            _dragMarkMoved = true;
            _dragMark.TimeSec = Math.Round(Sec(px), 3);
            InvalidateVisual();
            return;
        }

        if (_dragKey != null)
        {
            EnvelopePoint[] keys = Keys;
            // The key is found by reference. If the array was replaced without it, the drag stops
            // moving anything.
            int i = Array.IndexOf(keys, _dragKey);
            if (i < 0)
            {
                return;
            }

            // bounded by the neighbours: keys stay strictly ordered ~10 ms apart
            double minT = i > 0 ? keys[i - 1].TimeSec + 0.01 : 0;
            double maxT = i < keys.Length - 1 ? keys[i + 1].TimeSec - 0.01 : DurationSec;
            Point pt = e.GetPosition(this);
            pt = new Point(pt.X, pt.Y - PlotTop);
            // Example: neighbours at 1.00 s and 2.00 s limit this key to 1.01–1.99 s.
            _dragKey.TimeSec = Math.Round(Math.Max(minT, Math.Min(maxT, Sec(pt.X))), 2);
            _dragKey.Value = KeyValue(pt.Y);
            InvalidateVisual();
            KeysEdited?.Invoke();
            return;
        }

        if (_dragging == PlayDrag)
        {
            // Moves under 0.5 ms raise no Seek, so the player isn't flooded with identical
            // positions.
            double sec = SeekSec(e.GetPosition(this).X);
            if (Math.Abs(sec - _playSec) < 0.0005)
            {
                return;
            }

            _playSec = sec;
            InvalidateVisual();
            Seek?.Invoke(sec);
            return;
        }

        if (_dragging == 0)
        {
            return;
        }

        MoveTo(e.GetPosition(this).X);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_mapDrag)
        {
            _mapDrag = false;
            e.Pointer.Capture(null);
            return;
        }

        if (_dragMark != null)
        {
            // a plain click (no real movement) opens the editor; a move repositions
            ShowControlMark mark = _dragMark;
            bool moved = _dragMarkMoved;
            _dragMark = null;
            e.Pointer.Capture(null);
            if (moved)
            {
                MarkMoved?.Invoke(mark);
            }
            else
            {
                MarkEditRequested?.Invoke(mark);
            }

            return;
        }

        if (_dragging == PlayDrag)
        {
            _dragging = 0;
            e.Pointer.Capture(null);
            // This fires only for scrubs started by the seek path, with the final cursor time.
            SeekCommitted?.Invoke(_playSec);
            return;
        }

        _dragging = 0;
        _dragKey = null;
        e.Pointer.Capture(null);
    }

    private void MoveTo(double x)
    {
        // The handles keep at least 10 ms between them and are then clamped to the file. Example:
        // out at 5.000 s, dragging in to 6 s leaves in at 4.990 s.
        double sec = Math.Round(Sec(x), 3);
        if (_dragging == 1)
        {
            InSec = Math.Min(sec, OutSec - 0.01);
        }
        else if (_dragging == 2)
        {
            OutSec = Math.Max(sec, InSec + 0.01);
        }

        InSec = Math.Max(0, InSec);
        OutSec = Math.Min(DurationSec, OutSec);
        InvalidateVisual();
        TrimChanged?.Invoke();
    }

    private static readonly IBrush Back = new SolidColorBrush(Color.FromRgb(16, 16, 20));
    private static readonly IBrush WaveIn = new SolidColorBrush(Color.FromRgb(90, 170, 230));
    private static readonly IBrush WaveOut = new SolidColorBrush(Color.FromRgb(60, 64, 78));
    private static readonly IBrush Outside = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0));
    private static readonly IBrush Fade = new SolidColorBrush(Color.FromArgb(70, 255, 178, 60));
    private static readonly IBrush InBrush = new SolidColorBrush(Color.FromRgb(80, 220, 120));
    private static readonly IBrush OutBrush = new SolidColorBrush(Color.FromRgb(240, 90, 80));
    private static readonly IBrush PlayBrush = Brushes.White;
    private static readonly IPen VolumePen = new Pen(new SolidColorBrush(Color.FromRgb(255, 200, 60)), 1.6);
    private static readonly IPen PanPen = new Pen(new SolidColorBrush(Color.FromRgb(90, 170, 255)), 1.4);
    private static readonly IBrush MapBack = new SolidColorBrush(Color.FromRgb(40, 40, 48));
    private static readonly IBrush MapRegion = new SolidColorBrush(Color.FromArgb(70, 90, 170, 255));
    private static readonly IPen MapView = new Pen(new SolidColorBrush(Color.FromRgb(80, 228, 255)), 2);
    private static readonly IBrush ButtonBack = new SolidColorBrush(Color.FromRgb(52, 52, 62));
    private static readonly IBrush RegionText = new SolidColorBrush(Color.FromRgb(80, 228, 255));

    /// <summary>Per-kind marker colours: OSC cyan, MIDI purple, DMX orange — exposed so any host
    /// drawing marks on its own canvas matches the show.</summary>
    public static readonly Color OscColor = Color.FromRgb(80, 228, 255);
    public static readonly Color MidiColor = Color.FromRgb(190, 130, 255);
    public static readonly Color DmxColor = Color.FromRgb(235, 175, 50);
    private static readonly IBrush BarBack = new SolidColorBrush(Color.FromRgb(28, 28, 34));
}
