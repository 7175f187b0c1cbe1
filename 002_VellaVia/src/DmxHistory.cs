/*
 * Draws a scrolling trace of recent levels, each clamped to 0–255, with the latest value written
 * large in the centre. AddSample clamps each value and trims the history to fit the control's
 * width. Clear empties the history. Both request a repaint, and OnPaint rebuilds the whole picture
 * from the sample list every time, right-aligning the trace so the newest sample sits at the right
 * edge.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace VellaVia
{
    /// <summary>A scrolling 0–255 trace of a DMX level with its current value.</summary>
    public class DmxHistory : Control
    {
        /// <summary>
        /// Oldest sample first, newest last; every entry is already clamped to 0–255.
        /// </summary>
        private readonly List<int> _samples = new List<int>();

        public DmxHistory()
        {
            // Double buffering plus all-in-WM_PAINT painting stops the frequent repaints from
            // flickering, and ResizeRedraw repaints the trace when the width changes.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.FromArgb(34, 34, 40);
            Font = new Font("Segoe UI", 13f, FontStyle.Bold);
        }

        public void Clear()
        {
            _samples.Clear();
            Invalidate();
        }

        public void AddSample(int value)
        {
            _samples.Add(Math.Max(0, Math.Min(255, value)));
            // The history holds one sample per pixel column, never fewer than two. For example, a
            // 200-pixel-wide control keeps 198 samples, and older ones are dropped from the front.
            int keep = Math.Max(2, Width - 2);
            if (_samples.Count > keep) _samples.RemoveRange(0, _samples.Count - keep);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Rectangle r = new Rectangle(1, 1, Width - 3, Height - 3);
            using (Pen f = new Pen(DmxMonitorColors.GridLine)) g.DrawRectangle(f, 0, 0, Width - 1, Height - 1);

            // 255 at the top, 0 at the bottom.
            using (Font axis = new Font(Font.FontFamily, 10f, FontStyle.Bold))
            {
                TextRenderer.DrawText(g, "255", axis, new Point(6, 4), DmxMonitorColors.Text);
                TextRenderer.DrawText(g, "0", axis, new Point(6, Height - 22), DmxMonitorColors.Text);
            }

            if (_samples.Count >= 2)
            {
                Point[] pts = new Point[_samples.Count];
                // Offsets the trace so the last sample lands on r.Right. With 198 samples on a
                // 200-wide control, this starts the trace at x = 1.
                int right = r.Right - _samples.Count + 1;
                for (int i = 0; i < _samples.Count; i++)
                {
                    // Scales 0–255 onto the inner height, with 0 at r.Bottom and higher levels
                    // further up. At 128 the point sits about halfway up.
                    int y = r.Bottom - (int)Math.Round((r.Height - 1) * _samples[i] / 255.0);
                    pts[i] = new Point(right + i, y);
                }
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (Pen trace = new Pen(DmxMonitorColors.FillBright, 2f)) g.DrawLines(trace, pts);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            }

            // With no samples the readout shows 0.
            int current = _samples.Count > 0 ? _samples[_samples.Count - 1] : 0;
            TextRenderer.DrawText(g, current.ToString(), Font, r, DmxMonitorColors.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
