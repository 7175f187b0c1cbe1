namespace VellaVia;

using System.Diagnostics;

/// <summary>
/// Ableton-style stereo peak meter. Two segmented bars with a −48 dB .. +6 dB
/// range: green .. −3 dB, yellow to 0 dB, red above. 0 dB is full scale for our
/// float-32 signal, so anything in the red is digital clipping. A hold line
/// parks at the highest peak for a moment, then falls. A little lamp beside
/// each bar latches on for a while when that channel clips. Click to drop both
/// the hold lines and the lamps. Dimensions are all taken in device pixels so
/// it holds up at high DPI.
/// </summary>
public class LevelMeter : Control
{
    /// <summary>
    /// Range spans 54 dB; the bar maps it linearly, so −21 dB sits at the middle and 0 dB at about
    /// 89% of the width.
    /// </summary>
    public const float MinDb = -48, MaxDb = 6;
    const float YellowDb = -3, RedDb = 0;            // green → yellow → red zone edges
    const float FallDbPerSecond = 24;
    const long HoldMs = 1500;                           // hold time before the peak falls
    const long ClipMs = 2000;                           // clip lamp latch time

    static readonly Color Green = Color.FromArgb(40, 200, 90), Yellow = Color.FromArgb(235, 200, 40), Red = Color.FromArgb(235, 50, 50);
    static readonly Color TroughColor = Color.FromArgb(24, 24, 28), TickColor = Color.FromArgb(22, 22, 26);

    readonly Stopwatch _clock = Stopwatch.StartNew();
    long _lastMs;
    readonly float[] _level = new float[] { MinDb, MinDb }, _hold = new float[] { MinDb, MinDb };
    readonly long[] _holdAt = new long[2], _clipUntil = new long[2];

    public LevelMeter()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.FromArgb(34, 34, 40);
        ForeColor = Color.FromArgb(140, 140, 152);
        Font = new Font("Segoe UI", 7f, FontStyle.Bold);
        Cursor = Cursors.Hand;
    }

    /// <summary>Feed linear (0..1) peak amplitudes; call on the UI thread.</summary>
    public void SetPeaks(float left, float right)
    {
        long now = _clock.ElapsedMilliseconds;
        // Capped at 0.25 s so a long gap between calls (including the first call) drops the bar at
        // most 6 dB at once.
        float dt = Math.Min(0.25f, (now - _lastMs) / 1000f);
        _lastMs = now;
        bool changed = false;
        float[] lin = new[] { left, right };
        for (int ch = 0; ch < 2; ch++)
        {
            float db = ToDb(lin[ch]);
            // Rises instantly to a louder peak but falls at 24 dB/s, e.g. at most 2.4 dB over 100
            // ms.
            float shown = db >= _level[ch] ? db : Math.Max(db, _level[ch] - FallDbPerSecond * dt);
            // Changes under 0.05 dB don't repaint, so a steady signal doesn't redraw on every
            // call.
            if (Math.Abs(shown - _level[ch]) > 0.05f) changed = true;
            _level[ch] = shown;
            // The hold follows any new high. Once 1500 ms pass without one, it snaps to the
            // current level and its timer restarts.
            if (shown >= _hold[ch] || now - _holdAt[ch] > HoldMs)
            {
                if (Math.Abs(shown - _hold[ch]) > 0.05f) changed = true;
                _hold[ch] = shown;
                _holdAt[ch] = now;
            }
            // ToDb clamps, so this fires for linear amplitude 1.0 and above. Every clipping call
            // extends the latch to 2000 ms from now.
            if (db >= 0)
            {
                // Repaint only when the lamp was dark; repeat clips just extend the latch.
                if (_clipUntil[ch] < now) changed = true;           // clip lamp turning on
                _clipUntil[ch] = now + ClipMs;
            }
            else if (_clipUntil[ch] != 0 && _clipUntil[ch] < now)
            {
                // Reset happens on the next call after expiry, which triggers the repaint that
                // darkens the lamp.
                _clipUntil[ch] = 0;                                 // lamp latch elapsed → off
                changed = true;
            }
        }
        if (changed) Invalidate();
    }

    /// <summary>
    /// Zero, negative and tiny inputs map to the floor rather than reaching Log10. For example, 0.5
    /// gives about −6 dB and 2.0 clamps to +6.
    /// </summary>
    static float ToDb(float linear) =>
        linear <= 1e-6f ? MinDb : (float)Math.Max(MinDb, Math.Min(MaxDb, 20 * Math.Log10(linear)));

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        // Hold lines drop to the current level, not to the floor, and both lamps go dark.
        for (int ch = 0; ch < 2; ch++) { _hold[ch] = _level[ch]; _clipUntil[ch] = 0; }
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        int p = LogicalToDeviceUnits(10), clipW = LogicalToDeviceUnits(7), gap = LogicalToDeviceUnits(2);
        // Two bars share the height minus one gap; the right bar starts at barH + gap.
        int barH = Math.Max(3, (Height - gap) / 2);
        int barX = p, barW = Math.Max(10, Width - p - clipW - gap);
        long now = _clock.ElapsedMilliseconds;
        for (int ch = 0; ch < 2; ch++)
        {
            int t = ch * (barH + gap);
            var bar = new Rectangle(barX, t, barW, barH);
            TextRenderer.DrawText(g, ch == 0 ? "L" : "R", Font, new Rectangle(0, t, p, barH), ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            using (var trough = new SolidBrush(TroughColor)) g.FillRectangle(trough, bar);
            // dimmed background in each zone, so the scale reads at a glance
            DrawZone(g, bar, MinDb, YellowDb, Dimmed(Green));
            DrawZone(g, bar, YellowDb, RedDb, Dimmed(Yellow));
            DrawZone(g, bar, RedDb, MaxDb, Dimmed(Red));
            // lit segments up to the current level
            float lvl = _level[ch];
            // A level at the floor lights nothing.
            if (lvl > MinDb)
            {
                // Each lit zone is cut at its own upper edge, so the colours change at −3 dB and 0
                // dB.
                DrawZone(g, bar, MinDb, Math.Min(lvl, YellowDb), Green);
                if (lvl > YellowDb) DrawZone(g, bar, YellowDb, Math.Min(lvl, RedDb), Yellow);
                if (lvl > RedDb) DrawZone(g, bar, RedDb, lvl, Red);
            }
            // scale ticks
            using (var tick = new Pen(TickColor))
                foreach (float d in new float[] { -40, -30, -20, -10, -6, YellowDb, RedDb })
                {
                    int x = XFor(bar, d);
                    g.DrawLine(tick, x, bar.Top, x, bar.Bottom - 1);
                }
            // hold line, in the colour of the zone it parked in
            if (_hold[ch] > MinDb + 0.5f)
            {
                // Hidden while within 0.5 dB of the floor.
                int x = XFor(bar, _hold[ch]);
                using (var b = new SolidBrush(ZoneColor(_hold[ch])))
                    g.FillRectangle(b, Math.Max(bar.Left, x - 1), bar.Top, LogicalToDeviceUnits(2), bar.Height);
            }
            // clip lamp: red while this channel's clip is latched, dim otherwise
            var lamp = new Rectangle(bar.Right + gap, t, clipW, barH);
            // Compared against the paint-time clock, independent of SetPeaks clearing the latch.
            using (var b = new SolidBrush(_clipUntil[ch] > now ? Red : Dimmed(Red))) g.FillRectangle(b, lamp);
        }
    }

    static int XFor(Rectangle bar, float db)
    {
        float f = (Math.Max(MinDb, Math.Min(MaxDb, db)) - MinDb) / (MaxDb - MinDb);
        return bar.Left + (int)Math.Round(f * bar.Width);
    }

    static void DrawZone(Graphics g, Rectangle bar, float fromDb, float toDb, Color c)
    {
        int x1 = XFor(bar, fromDb), x2 = XFor(bar, toDb);
        // Skips empty or reversed spans, such as a level below the zone's start.
        if (x2 <= x1) return;
        using var b = new SolidBrush(c);
        g.FillRectangle(b, x1, bar.Top, x2 - x1, bar.Height);
    }

    /// <summary>
    /// Edges belong to the upper zone, so exactly 0 dB shows red, matching the clip test in
    /// SetPeaks.
    /// </summary>
    static Color ZoneColor(float db) => db >= RedDb ? Red : db >= YellowDb ? Yellow : Green;

    /// <summary>
    /// Opaque, at 22% of each channel; Red (235,50,50) becomes (52,11,11).
    /// </summary>
    static Color Dimmed(Color c) => Color.FromArgb((int)Math.Round(c.R * 0.22), (int)Math.Round(c.G * 0.22), (int)Math.Round(c.B * 0.22));
}
