/*
 * Handles a follow cue coming due by logging why the next cue starts, then firing it from the
 * source cue's row. Also holds small data holders used elsewhere by the form: a drop-placement
 * plan, a file copy job and a native rectangle. HeartbeatDot is a double-buffered transparent
 * indicator that repaints only when its filled, linked or on state changes. PeakMatchResult
 * carries one cue's old and new levels with a measured peak.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VellaVia;

public partial class MainForm
{
    private static readonly Font KeyHintFont = new Font("Segoe UI", 8f, FontStyle.Regular);

    /// <summary>
    /// WithStart means the cue's start-next delay has passed since it started; otherwise its
    /// post-wait ended. Either way the source cue's row is looked up and passed to FireFollow.
    /// </summary>
    private void OnFollowDue(PendingFollow pending)
    {
        CueItem cue = pending.Source;
        if (pending.WithStart)
            Log.Info($"\"{cue.DisplayName}\" started {cue.StartNextDelaySec:0.0#} s ago: \"Start the next cue as well\" starts the next cue.");
        else
            Log.Info("Post-wait done after \"" + cue.DisplayName + "\": the next cue starts.");
        FireFollow(FindRow(cue));
    }

    private sealed class CueDropPlan
    {
        public bool Valid;
        public CueRow Anchor;
        public CueRow BeforeRow;
        public bool Nested;
        public int BarY;
        public int BarIndent;
    }

    private sealed class CollectCopy
    {
        public string Source;
        public string Dest;
        public long Bytes;
        public bool Reuse;
    }

    /// <summary>
    /// The fields are edges in Win32 RECT order, not a position with width and height.
    /// </summary>
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}

internal sealed class HeartbeatDot : Control
{
    private bool _filled;
    private bool _linked;
    private bool _on = true;

    public HeartbeatDot()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    public void SetState(bool filled, bool linked, bool on)
    {
        // Returning early on no change avoids repainting on repeated identical calls.
        if (filled == _filled && linked == _linked && on == _on)
            return;
        _filled = filled;
        _linked = linked;
        _on = on;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The dot is half the smaller side, centred; a 20x30 control gives size 10 at x=5, y=10.
        float size = Math.Min(Width, Height) * 0.5f;
        float x = (Width - size) / 2f;
        float y = (Height - size) / 2f;
        // Unlinked is always red whatever the on state; linked shows bright green when on, dark
        // green when off.
        Color color = !_linked ? Color.FromArgb(235, 70, 70)
            : _on ? Color.FromArgb(60, 210, 110)
            : Color.FromArgb(40, 80, 55);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        if (_filled)
        {
            using (var brush = new SolidBrush(color))
                e.Graphics.FillEllipse(brush, x, y, size, size);
        }
        else
        {
            // Pen width is size/6 but at least 2, and the ellipse is inset 1 px on each side.
            using (var pen = new Pen(color, Math.Max(2f, size / 6f)))
                e.Graphics.DrawEllipse(pen, x + 1f, y + 1f, size - 2f, size - 2f);
        }
    }
}

public class PeakMatchResult
{
    public int Number { get; set; }
    public double OldDb { get; set; }
    public double NewDb { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Starts at negative infinity, below any finite level, until a peak is assigned.
    /// </summary>
    public double PeakDb { get; set; } = double.NegativeInfinity;
    public string Note { get; set; } = "";
}
