namespace VellaVia;

using System.ComponentModel;
using System.Drawing.Drawing2D;

/// <summary>
/// The trim editor's waveform: peaks around a centre line, the area outside the start/end markers
/// dimmed, the fades shaded. In Trim mode the green start and red end markers drag, the orange
/// handles at the top set the fades, and a click elsewhere moves the playhead (when it is
/// draggable). In Volume / Pan mode a click adds a keyframe, a drag moves one and a right-click
/// removes it. In the OSC / MIDI / DMX modes a click asks for a new show-control mark, a mark drags
/// along the timeline, a click on one edits it and a right-click deletes it. The wheel zooms around
/// the pointer (Shift+wheel pans); zoomed in, the view reads finer peaks from the file.
/// </summary>
[DesignerCategory("Code")]
public class WaveformView : Control
{
    /// <summary>Mark colours per kind: OSC cyan, MIDI purple, DMX orange.</summary>
    public static readonly Color OscMarkColor = Color.FromArgb(80, 228, 255);
    public static readonly Color MidiMarkColor = Color.FromArgb(190, 130, 255);
    public static readonly Color DmxMarkColor = Color.FromArgb(235, 175, 50);

    static readonly Color WaveIn = Color.FromArgb(90, 170, 230);
    static readonly Color WaveOut = Color.FromArgb(60, 64, 78);
    static readonly Color Outside = Color.FromArgb(120, 0, 0, 0);
    static readonly Color FadeFill = Color.FromArgb(70, 255, 178, 60);
    static readonly Color FadeHandle = Color.FromArgb(255, 160, 40);
    static readonly Color InColor = Color.FromArgb(80, 220, 120);
    static readonly Color OutColor = Color.FromArgb(240, 90, 80);
    static readonly Color VolumeColor = Color.FromArgb(255, 200, 60);
    static readonly Color PanColor = Color.FromArgb(90, 170, 255);
    static readonly Font ChipFont = new("Segoe UI", 7f, FontStyle.Bold);

    /// <summary>The markers keep at least this much between them.</summary>
    const double MinGap = 0.1;

    enum Drag { None, Start, End, FadeIn, FadeOut, Playhead, Key, Mark }

    Drag _drag;
    double _duration, _start, _end, _fadeIn, _fadeOut, _playhead = -1;
    double _viewFrom, _viewTo;          // _viewTo <= _viewFrom: the whole file
    float[]? _peaks;
    string? _sourceFile, _status;
    bool _detailAsked;
    EnvelopePoint[] _volume = Array.Empty<EnvelopePoint>(), _pan = Array.Empty<EnvelopePoint>();
    bool _volumeOn, _panOn;
    WaveEditMode _mode = WaveEditMode.Trim;
    List<ShowControlMark> _marks = new();
    EnvelopePoint? _dragKey;
    ShowControlMark? _dragMark;
    int _markFromX;
    bool _markMoved;
    // A press in a mark mode acts on release, so the dialog it opens doesn't swallow the mouse-up.
    ShowControlMark? _deleteMark;
    double _addAt = -1;

    public event EventHandler? FadesChanged, MarkersChanged, EnvelopeChanged;
    /// <summary>The playhead was clicked or dragged to a time (seconds into the file).</summary>
    public event Action<double>? SeekRequested;
    /// <summary>A playhead click or drag was released there.</summary>
    public event Action<double>? SeekCommitted;
    public event Action<double>? DoubleClickAt;
    /// <summary>A click in a mark mode on empty space: the kind ("osc", "midi", "dmx") and the time.</summary>
    public event Action<string, double>? ShowMarkAddRequested;
    public event Action<ShowControlMark>? ShowMarkEditRequested, ShowMarkDeleteRequested, ShowMarkMoved;

    public WaveformView()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Cursor = Cursors.SizeWE;
    }

    /// <summary>"m:ss.cc", hundredths truncated, minutes not wrapped: 75.678 gives "1:15.67".</summary>
    public static string FormatPrecise(double sec)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, sec));
        return $"{(int)Math.Floor(t.TotalMinutes)}:{t.Seconds:00}.{t.Milliseconds / 10:00}";
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public float[]? Peaks { get => _peaks; set { _peaks = value; Invalidate(); } }

    /// <summary>Finer peaks for a zoomed view, read once per file after <see cref="RequestDetail"/>.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public float[]? DetailPeaks { get; private set; }

    /// <summary>The file the peaks come from; the detail peaks are read from it.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? SourceFile
    {
        get => _sourceFile;
        set
        {
            if (string.Equals(value, _sourceFile, StringComparison.OrdinalIgnoreCase)) return;
            _sourceFile = value;
            DetailPeaks = null;
            _detailAsked = false;
        }
    }

    /// <summary>A different length is a different file: the zoom and the detail peaks go.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public double DurationSec
    {
        get => _duration;
        set
        {
            if (Math.Abs(value - _duration) > 0.0005)
            {
                _viewFrom = _viewTo = 0;
                DetailPeaks = null;
                _detailAsked = false;
            }
            _duration = value;
            Invalidate();
        }
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public double StartSec { get => _start; set { _start = value; Invalidate(); } }
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public double EndSec { get => _end; set { _end = value; Invalidate(); } }
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public double FadeInSec { get => _fadeIn; set { _fadeIn = value; Invalidate(); } }
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public double FadeOutSec { get => _fadeOut; set { _fadeOut = value; Invalidate(); } }

    /// <summary>The play position; below 0 hides it. A drag of the playhead owns it until released.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public double PlayheadSec
    {
        get => _playhead;
        set
        {
            if (_drag == Drag.Playhead || Math.Abs(value - _playhead) < 0.0001) return;
            _playhead = value;
            Invalidate();
        }
    }

    /// <summary>A click off the markers moves the playhead, and it can be dragged.</summary>
    public bool PlayheadDraggable { get; set; }
    /// <summary>Playhead clicks and drags stay between the start and end markers.</summary>
    public bool PlayheadClampToRegion { get; set; }
    /// <summary>The orange fade handles at the top.</summary>
    public bool ShowFadeHandles { get; set; } = true;

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public WaveEditMode EditMode
    {
        get => _mode;
        set
        {
            _mode = value;
            Cursor = value == WaveEditMode.Trim ? Cursors.SizeWE : value is WaveEditMode.Volume or WaveEditMode.Pan ? Cursors.Cross : Cursors.Hand;
            Invalidate();
        }
    }

    /// <summary>The visible span in seconds.</summary>
    public double ViewFrom => _viewTo > _viewFrom ? _viewFrom : 0;
    public double ViewTo => _viewTo > _viewFrom ? _viewTo : _duration;
    double ViewSpan => Math.Max(1e-6, ViewTo - ViewFrom);
    bool IsZoomed => _duration > 0 && ViewSpan < _duration * 0.98;

    public bool VolumeOn { get => _volumeOn; set { _volumeOn = value; Invalidate(); } }
    public bool PanOn { get => _panOn; set { _panOn = value; Invalidate(); } }
    /// <summary>Volume keys in dB (0 = the cue's own level); edits replace the array.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public EnvelopePoint[] VolumePoints { get => _volume; set { _volume = value ?? Array.Empty<EnvelopePoint>(); Invalidate(); } }
    /// <summary>Pan keys, -1 (left) .. +1 (right); edits replace the array.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public EnvelopePoint[] PanPoints { get => _pan; set { _pan = value ?? Array.Empty<EnvelopePoint>(); Invalidate(); } }

    /// <summary>The cue's show-control keyframes, drawn as chips along the timeline.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public List<ShowControlMark> ShowMarks { get => _marks; set { _marks = value ?? new(); Invalidate(); } }

    /// <summary>What the view says while it has no peaks (loading, missing file, YouTube).</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? StatusText { get => _status; set { _status = value; Invalidate(); } }

    /// <summary>Reads the detail peaks of <see cref="SourceFile"/> in the background, once per file.</summary>
    public void RequestDetail()
    {
        if (_detailAsked || DetailPeaks != null || string.IsNullOrEmpty(_sourceFile) || _duration <= 0) return;
        _detailAsked = true;
        string file = _sourceFile!;
        // About 500 bins a second (2 ms each), within 20 000 .. 1 000 000.
        int bins = (int)Math.Max(20000, Math.Min(1000000, _duration * 500));
        Task.Run(() =>
        {
            float[] peaks;
            try { peaks = WaveformPeaks.Compute(file, bins); }
            catch (Exception ex) { Log.Warn("Couldn't read the detailed waveform of " + file, ex); return; }
            try
            {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke((MethodInvoker)(() =>
                {
                    // A file changed meanwhile keeps its own request.
                    if (file != _sourceFile) return;
                    DetailPeaks = peaks;
                    Invalidate();
                }));
            }
            catch (InvalidOperationException) { }
        });
    }

    // ---- geometry ------------------------------------------------------------------------------

    int S(int logical) => LogicalToDeviceUnits(logical);
    float X(double sec) => _duration <= 0 ? 0 : (float)((sec - ViewFrom) / ViewSpan * Width);
    double Sec(int x) => Math.Max(0, Math.Min(_duration, ViewFrom + ViewSpan * Math.Max(0, Math.Min(1, x / (double)Math.Max(1, Width)))));
    int FlagSize => S(11);

    static string? MarkKind(WaveEditMode mode) =>
        mode == WaveEditMode.Osc ? "osc" : mode == WaveEditMode.Midi ? "midi" : mode == WaveEditMode.Dmx ? "dmx" : null;

    static Color MarkColor(string kind) => kind == "midi" ? MidiMarkColor : kind == "dmx" ? DmxMarkColor : OscMarkColor;

    float KeyY(double value, bool pan) => pan
        ? (float)(Height / 2.0 - Math.Max(-1, Math.Min(1, value)) * Height * 0.45)
        : (float)(Height * (1 - (value - Envelopes.VolumeMinDb) / (Envelopes.VolumeMaxDb - Envelopes.VolumeMinDb)));

    // The inverse of KeyY: volume on a 0.5 dB grid, pan in steps of 0.01.
    double KeyValue(int y, bool pan)
    {
        double h = Math.Max(1, Height);
        return pan
            ? Math.Round(Math.Max(-1, Math.Min(1, (h / 2 - y) / (h * 0.45))), 2)
            : Math.Round((Envelopes.VolumeMaxDb - Math.Max(0, Math.Min(1, y / h)) * (Envelopes.VolumeMaxDb - Envelopes.VolumeMinDb)) * 2) / 2;
    }

    bool PanMode => _mode == WaveEditMode.Pan;
    EnvelopePoint[] ActiveKeys
    {
        get => PanMode ? _pan : _volume;
        set { if (PanMode) _pan = value; else _volume = value; }
    }

    EnvelopePoint? KeyAt(Point p) => ActiveKeys.FirstOrDefault(k =>
        Math.Abs(X(k.TimeSec) - p.X) <= S(6) && Math.Abs(KeyY(k.Value, PanMode) - p.Y) <= S(6));

    ShowControlMark? MarkAt(Point p)
    {
        string? kind = MarkKind(_mode);
        if (kind == null) return null;
        return _marks.Where(m => m.Kind == kind && Math.Abs(X(m.TimeSec) - p.X) <= S(6))
            .OrderBy(m => Math.Abs(X(m.TimeSec) - p.X)).FirstOrDefault();
    }

    // ---- painting ------------------------------------------------------------------------------

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        int w = Width, h = Height;
        var src = IsZoomed && DetailPeaks != null ? DetailPeaks : _peaks;
        if (_duration <= 0 || src == null || src.Length == 0)
        {
            if (!string.IsNullOrEmpty(_status))
                TextRenderer.DrawText(g, _status, Font, ClientRectangle, ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            if (_duration <= 0) return;
        }
        float xIn = Math.Max(-2, Math.Min(w + 2, X(_start))), xOut = Math.Max(-2, Math.Min(w + 2, X(_end)));
        if (src != null && src.Length > 0)
        {
            float centre = h / 2f;
            using var inside = new SolidBrush(WaveIn);
            using var outside = new SolidBrush(WaveOut);
            for (float x = 0; x < w; x += 1.5f)
            {
                // Each column takes the loudest peak of its slice of time.
                double from = ViewFrom + x / w * ViewSpan, to = ViewFrom + (x + 1.5) / w * ViewSpan;
                int a = (int)Math.Max(0, Math.Min(src.Length - 1, from / _duration * src.Length));
                int b = (int)Math.Max(a, Math.Min(src.Length - 1, to / _duration * src.Length - 1));
                float peak = 0;
                for (int i = a; i <= b; i++) peak = Math.Max(peak, src[i]);
                float amp = Math.Min(1f, peak) * h * 0.46f;
                if (amp < 0.4f) continue;
                g.FillRectangle(x >= xIn && x <= xOut ? inside : outside, x, centre - amp, 1.1f, amp * 2);
            }
        }
        using (var dim = new SolidBrush(Outside))
        {
            g.FillRectangle(dim, 0, 0, Math.Max(0, xIn), h);
            g.FillRectangle(dim, xOut, 0, Math.Max(0, w - xOut), h);
        }
        // The fades: shaded from the start over the fade-in, and up to the end over the fade-out.
        float xFadeIn = Math.Min(w + 2, X(Math.Min(_end, _start + _fadeIn)));
        float xFadeOut = Math.Max(-2, X(Math.Max(_start, _end - _fadeOut)));
        using (var fade = new SolidBrush(FadeFill))
        using (var ramp = new Pen(FadeHandle, 1f))
        {
            if (_fadeIn > 0) { g.FillRectangle(fade, xIn, 0, Math.Max(0, xFadeIn - xIn), h); g.DrawLine(ramp, xIn, h, xFadeIn, 0); }
            if (_fadeOut > 0) { g.FillRectangle(fade, xFadeOut, 0, Math.Max(0, xOut - xFadeOut), h); g.DrawLine(ramp, xFadeOut, 0, xOut, h); }
        }
        // The markers: a bar with a flag at the top, start pointing right, end pointing left.
        int fs = FlagSize;
        using (var inB = new SolidBrush(InColor))
        using (var outB = new SolidBrush(OutColor))
        {
            g.FillRectangle(inB, xIn - 1, 0, 2.5f, h);
            g.FillPolygon(inB, new[] { new PointF(xIn, 0), new PointF(xIn + fs, fs / 2f), new PointF(xIn, fs) });
            g.FillRectangle(outB, xOut - 1.5f, 0, 2.5f, h);
            g.FillPolygon(outB, new[] { new PointF(xOut, 0), new PointF(xOut - fs, fs / 2f), new PointF(xOut, fs) });
        }
        if (ShowFadeHandles && _mode == WaveEditMode.Trim)
            using (var handle = new SolidBrush(FadeHandle))
            {
                g.FillRectangle(handle, FadeHandleRect(true));
                g.FillRectangle(handle, FadeHandleRect(false));
            }
        g.SmoothingMode = SmoothingMode.AntiAlias;
        DrawKeys(g, _volume, VolumeColor, _volumeOn || _mode == WaveEditMode.Volume, false);
        DrawKeys(g, _pan, PanColor, _panOn || _mode == WaveEditMode.Pan, true);
        DrawMarks(g, w, h);
        if (_playhead >= 0)
        {
            float px = X(_playhead);
            using var white = new SolidBrush(Color.White);
            g.FillRectangle(white, px - 0.75f, 0, 1.5f, h);
            // The circle: what a draggable playhead is taken by.
            if (PlayheadDraggable) g.FillEllipse(white, px - S(5), h - S(12), S(10), S(10));
        }
        g.SmoothingMode = SmoothingMode.Default;
        // Zoomed in: where the view sits in the whole file, along the bottom edge.
        if (IsZoomed)
            using (var bar = new SolidBrush(Color.FromArgb(160, OscMarkColor)))
                g.FillRectangle(bar, (float)(ViewFrom / _duration * w), h - S(3), Math.Max(S(3), (float)(ViewSpan / _duration * w)), S(3));
    }

    RectangleF FadeHandleRect(bool fadeIn)
    {
        int size = S(9);
        float x = fadeIn ? X(Math.Min(_end, _start + _fadeIn)) : X(Math.Max(_start, _end - _fadeOut));
        // Below the flags, so a handle at the start never sits on the marker's flag.
        return new RectangleF(x - size / 2f, FlagSize + S(3), size, size);
    }

    void DrawKeys(Graphics g, EnvelopePoint[] keys, Color color, bool on, bool pan)
    {
        if (keys.Length == 0 || _duration <= 0) return;
        // A switched-off envelope is drawn faint: it is kept, but not played.
        using var pen = new Pen(on ? color : Color.FromArgb(90, color), pan ? 1.4f : 1.6f);
        using var dot = new SolidBrush(pen.Color);
        var prev = new PointF(0, KeyY(keys[0].Value, pan));
        foreach (var k in keys)
        {
            var cur = new PointF(X(k.TimeSec), KeyY(k.Value, pan));
            g.DrawLine(pen, prev, cur);
            prev = cur;
        }
        g.DrawLine(pen, prev, new PointF(Width, prev.Y));
        if (keys.Length <= 60)
            foreach (var k in keys) g.FillEllipse(dot, X(k.TimeSec) - 3, KeyY(k.Value, pan) - 3, 6, 6);
    }

    void DrawMarks(Graphics g, int w, int h)
    {
        if (_marks.Count == 0 || _duration <= 0) return;
        string? active = MarkKind(_mode);
        // The editable kind is drawn last, on top.
        foreach (var m in _marks.OrderBy(x => x.Kind == active ? 1 : 0).ThenBy(x => x.TimeSec))
        {
            float x = X(m.TimeSec);
            bool editable = m.Kind == active;
            var kc = MarkColor(m.Kind);
            int alpha = !m.Enabled ? 70 : editable ? 235 : active == null ? 150 : 90;
            using (var pen = new Pen(Color.FromArgb(alpha, kc), editable ? 2 : 1) { DashStyle = DashStyle.Dash })
                g.DrawLine(pen, x, 0, x, h);
            string text = ShowControlMark.KindTitle(m.Kind) + (string.IsNullOrWhiteSpace(m.Label) ? "" : " " + m.Label);
            if (text.Length > 22) text = text.Substring(0, 21) + "…";
            var size = TextRenderer.MeasureText(g, text, ChipFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            int chipW = size.Width + S(8), chipH = S(14);
            // The chip flips to the left of its line at the right edge.
            var chip = new Rectangle((int)(x + chipW > w ? x - chipW : x), h - chipH - S(2), chipW, chipH);
            using (var fill = new SolidBrush(Color.FromArgb(editable ? 230 : 140, kc))) g.FillRectangle(fill, chip);
            TextRenderer.DrawText(g, text, ChipFont, chip, Color.FromArgb(20, 20, 24),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }
    }

    // ---- mouse ---------------------------------------------------------------------------------

    double SeekSec(int x)
    {
        double s = Sec(x);
        if (PlayheadClampToRegion && _end > _start) s = Math.Max(_start, Math.Min(_end, s));
        return s;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Focused, the view takes the wheel.
        if (CanFocus) Focus();
        if (_duration <= 0) return;
        bool remove = e.Button == MouseButtons.Right || (e.Button == MouseButtons.Left && ModifierKeys == Keys.Alt);
        string? kind = MarkKind(_mode);
        if (kind != null)
        {
            var hit = MarkAt(e.Location);
            if (remove) { _deleteMark = hit; return; }
            if (e.Button != MouseButtons.Left) return;
            if (hit == null) { _addAt = Math.Round(Sec(e.X), 3); return; }
            // A drag moves the mark; a plain click edits it.
            _dragMark = hit; _markFromX = e.X; _markMoved = false; _drag = Drag.Mark;
            Capture = true;
            return;
        }
        if (_mode is WaveEditMode.Volume or WaveEditMode.Pan)
        {
            var hit = KeyAt(e.Location);
            if (remove)
            {
                if (hit != null)
                {
                    ActiveKeys = ActiveKeys.Where(k => !ReferenceEquals(k, hit)).ToArray();
                    Invalidate();
                    EnvelopeChanged?.Invoke(this, EventArgs.Empty);
                }
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            if (hit == null)
            {
                // A new key at 10 ms resolution; the press goes on as its drag.
                hit = new EnvelopePoint(Math.Round(Sec(e.X), 2), KeyValue(e.Y, PanMode));
                ActiveKeys = ActiveKeys.Concat(new[] { hit }).OrderBy(k => k.TimeSec).ToArray();
                Invalidate();
                EnvelopeChanged?.Invoke(this, EventArgs.Empty);
            }
            _dragKey = hit; _drag = Drag.Key;
            Capture = true;
            return;
        }
        if (e.Button != MouseButtons.Left) return;
        if (ShowFadeHandles)
        {
            var grab = RectangleF.Inflate(FadeHandleRect(true), S(3), S(3));
            if (grab.Contains(e.Location)) { _drag = Drag.FadeIn; Capture = true; return; }
            grab = RectangleF.Inflate(FadeHandleRect(false), S(3), S(3));
            if (grab.Contains(e.Location)) { _drag = Drag.FadeOut; Capture = true; return; }
        }
        float xIn = X(_start), xOut = X(_end);
        bool onFlag = e.Y <= FlagSize + S(3);
        bool nearIn = Math.Abs(e.X - xIn) <= S(8) || (onFlag && e.X >= xIn && e.X <= xIn + FlagSize);
        bool nearOut = Math.Abs(e.X - xOut) <= S(8) || (onFlag && e.X <= xOut && e.X >= xOut - FlagSize);
        bool nearPlayhead = _playhead >= 0 && Math.Abs(e.X - X(_playhead)) <= S(10) && !onFlag;
        if (PlayheadDraggable && ((!nearIn && !nearOut) || nearPlayhead))
        {
            double sec = SeekSec(e.X);
            _playhead = sec;
            Invalidate();
            SeekRequested?.Invoke(sec);
            if (e.Clicks == 2 && DoubleClickAt != null) { DoubleClickAt(sec); return; }
            _drag = Drag.Playhead;
            Capture = true;
            return;
        }
        // The nearer marker is taken; on a tie the start.
        _drag = Math.Abs(e.X - xIn) <= Math.Abs(e.X - xOut) ? Drag.Start : Drag.End;
        Capture = true;
        MoveMarker(e.X);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        switch (_drag)
        {
            case Drag.Start: case Drag.End: MoveMarker(e.X); break;
            case Drag.FadeIn:
                _fadeIn = Math.Max(0, Math.Min(_end - _start, Math.Round(Sec(e.X) - _start, 2)));
                Invalidate();
                FadesChanged?.Invoke(this, EventArgs.Empty);
                break;
            case Drag.FadeOut:
                _fadeOut = Math.Max(0, Math.Min(_end - _start, Math.Round(_end - Sec(e.X), 2)));
                Invalidate();
                FadesChanged?.Invoke(this, EventArgs.Empty);
                break;
            case Drag.Playhead:
                double sec = SeekSec(e.X);
                if (Math.Abs(sec - _playhead) < 0.0005) return;
                _playhead = sec;
                Invalidate();
                SeekRequested?.Invoke(sec);
                break;
            case Drag.Key:
                var keys = ActiveKeys;
                int i = Array.IndexOf(keys, _dragKey);
                if (i < 0) return;
                // Keys stay in order, at least 10 ms from their neighbours.
                double minT = i > 0 ? keys[i - 1].TimeSec + 0.01 : 0;
                double maxT = i < keys.Length - 1 ? keys[i + 1].TimeSec - 0.01 : _duration;
                _dragKey!.TimeSec = Math.Round(Math.Max(minT, Math.Min(maxT, Sec(e.X))), 2);
                _dragKey.Value = KeyValue(e.Y, PanMode);
                Invalidate();
                EnvelopeChanged?.Invoke(this, EventArgs.Empty);
                break;
            case Drag.Mark:
                // A 4 px dead zone keeps a click from becoming a move.
                if (!_markMoved && Math.Abs(e.X - _markFromX) < S(4)) return;
                _markMoved = true;
                _dragMark!.TimeSec = Math.Round(Sec(e.X), 3);
                Invalidate();
                break;
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var drag = _drag;
        _drag = Drag.None;
        _dragKey = null;
        Capture = false;
        if (drag == Drag.Playhead) SeekCommitted?.Invoke(_playhead);
        else if (drag == Drag.Mark)
        {
            var mark = _dragMark!;
            _dragMark = null;
            if (_markMoved) ShowMarkMoved?.Invoke(mark); else ShowMarkEditRequested?.Invoke(mark);
        }
        else if (_deleteMark != null)
        {
            var mark = _deleteMark;
            _deleteMark = null;
            ShowMarkDeleteRequested?.Invoke(mark);
        }
        else if (_addAt >= 0 && MarkKind(_mode) is string kind)
        {
            double at = _addAt;
            _addAt = -1;
            ShowMarkAddRequested?.Invoke(kind, at);
        }
        _addAt = -1;
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        // Without a draggable playhead, a double-click in Trim mode still says where.
        if (!PlayheadDraggable && _mode == WaveEditMode.Trim && _duration > 0 && e.Button == MouseButtons.Left)
            DoubleClickAt?.Invoke(Sec(e.X));
    }

    void MoveMarker(int x)
    {
        double sec = Math.Round(Sec(x), 3);
        if (_drag == Drag.Start) _start = Math.Max(0, Math.Min(sec, _end - MinGap));
        else _end = Math.Min(_duration, Math.Max(sec, _start + MinGap));
        Invalidate();
        MarkersChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The wheel zooms around the pointer; Shift+wheel pans a tenth of the view.</summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (_duration <= 0 || _peaks == null) return;
        double ticks = Math.Max(-3, Math.Min(3, e.Delta / 120.0));
        if (ModifierKeys == Keys.Shift)
        {
            double shift = -ticks * ViewSpan * 0.1;
            SetView(ViewFrom + shift, ViewTo + shift);
            return;
        }
        double centre = Sec(e.X), factor = Math.Pow(1.3, ticks);
        double frac = (centre - ViewFrom) / ViewSpan, span = ViewSpan / factor;
        SetView(centre - frac * span, centre - frac * span + span);
    }

    /// <summary>Moves the view, kept inside the file; zoomed in, it asks for the detail peaks.</summary>
    void SetView(double fromSec, double toSec)
    {
        double span = Math.Max(0.05, Math.Min(_duration, toSec - fromSec));
        double from = Math.Max(0, Math.Min(_duration - span, fromSec));
        if (span >= _duration * 0.999) _viewFrom = _viewTo = 0;
        else
        {
            _viewFrom = from;
            _viewTo = from + span;
            RequestDetail();
        }
        Invalidate();
    }
}
