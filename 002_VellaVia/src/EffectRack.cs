/*
 * Draws the effect chain as a stack of rows and turns clicks into selection and power changes.
 * SetEffects supplies the effects array and the global bypass flag, and clamps the selection into
 * range. A left click picks the row under the pointer. If the click lands near the round power
 * button, it first flips that effect's Enabled flag in the supplied array and raises PowerToggled.
 * The click then sets SelectedIndex, which raises SelectedIndexChanged only when the row changes.
 * OnPaint shows each unit's title, its on/off/bypassed state and its keyframe count.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VellaVia
{
    /// <summary>
    /// The chain of processing effects, drawn as rack units in chain order — a rotary
    /// power button, the name, and a summary line. Clicking a unit selects it; clicking
    /// its power button toggles it.
    /// </summary>
    public class EffectRack : Control
    {
        private EffectSettings[] _effects = Array.Empty<EffectSettings>();
        /// <summary>
        /// Stays at 0 when there are no effects, which is why SelectedEffect checks the bounds.
        /// </summary>
        private int _selected;
        /// <summary>
        /// Bypass only changes how rows are drawn and the state text. The Enabled flags themselves
        /// are left untouched.
        /// </summary>
        private bool _bypassAll;

        public event EventHandler SelectedIndexChanged;
        public event EventHandler PowerToggled;

        public EffectRack()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.FromArgb(28, 28, 33);
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            Cursor = Cursors.Hand;
        }

        public void SetEffects(EffectSettings[] effects, bool bypassAll)
        {
            _effects = effects ?? Array.Empty<EffectSettings>();
            _bypassAll = bypassAll;
            // For an empty array, Min gives -1 and Max then gives 0, so the index never goes
            // negative.
            _selected = Math.Max(0, Math.Min(_effects.Length - 1, _selected));
            Invalidate();
        }

        public int SelectedIndex
        {
            get { return _selected; }
            set
            {
                // Out-of-range values are clamped rather than rejected. The event fires only when
                // the clamped index actually changes.
                int v = Math.Max(0, Math.Min(_effects.Length - 1, value));
                if (v == _selected) return;
                _selected = v;
                Invalidate();
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public EffectSettings SelectedEffect
        {
            get { return _selected < _effects.Length ? _effects[_selected] : null; }
        }

        private int RowHeight
        {
            get
            {
                // Shares the height among the rows, kept between 34 and 48 logical units. For
                // example, a height of 300 with 5 effects gives 60, capped to 48. A height of 100
                // with 5 effects gives 20, raised to 34, so the rows run past the bottom.
                return Math.Max(LogicalToDeviceUnits(34), Math.Min(LogicalToDeviceUnits(48), Height / Math.Max(1, _effects.Length)));
            }
        }

        private Rectangle PowerRect(int row)
        {
            int d = LogicalToDeviceUnits(22);
            // A 22-unit square, 10 units in from the left and centred vertically in its row.
            return new Rectangle(LogicalToDeviceUnits(10), row * RowHeight + (RowHeight - d) / 2, d, d);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // Clicks below the last row are ignored.
            int row = e.Y / RowHeight;
            if (row < 0 || row >= _effects.Length) return;

            Rectangle pr = PowerRect(row);
            // Grows the hit area by 4 units on each side, from 22 to 30, so the small button is
            // easier to hit.
            pr.Inflate(LogicalToDeviceUnits(4), LogicalToDeviceUnits(4));
            if (pr.Contains(e.Location))
            {
                // Changes the EffectSettings object the caller passed in, so the caller sees the
                // new state at once. The click still falls through and selects the row.
                _effects[row].Enabled = !_effects[row].Enabled;
                Invalidate();
                PowerToggled?.Invoke(this, EventArgs.Empty);
            }
            SelectedIndex = row;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            using (Font summaryFont = new Font("Segoe UI", 8f))
            {
                for (int i = 0; i < _effects.Length; i++)
                {
                    EffectSettings fx = _effects[i];
                    Rectangle row = new Rectangle(0, i * RowHeight, Width, RowHeight - 1);

                    using (SolidBrush back = new SolidBrush(i == _selected ? Theme.RowPlayheadBack : Color.FromArgb(36, 36, 42))) g.FillRectangle(back, row);
                    if (i == _selected) using (SolidBrush bar = new SolidBrush(Theme.Playhead)) g.FillRectangle(bar, 0, row.Y, LogicalToDeviceUnits(3), row.Height);

                    Rectangle pr = PowerRect(i);
                    // A unit counts as active only when it is enabled and global bypass is off.
                    // The ring is drawn in the paused colour when an enabled unit is silenced by
                    // bypass.
                    bool sounding = (fx.Enabled && !_bypassAll);
                    using (SolidBrush bg = new SolidBrush(sounding ? Theme.PlayingEdge : Color.FromArgb(60, 60, 70))) g.FillEllipse(bg, pr);
                    using (Pen ring = new Pen((_bypassAll && fx.Enabled) ? Theme.PausedEdge : Color.FromArgb(120, 120, 130), 2f)) g.DrawEllipse(ring, pr);
                    using (Pen stem = new Pen(sounding ? Color.Black : Color.FromArgb(160, 160, 170), 2f))
                    {
                        float cx = pr.X + pr.Width / 2f, cy = pr.Y + pr.Height / 2f, rad = pr.Width * 0.27f;
                        // A 300° arc with a gap at the top, plus the vertical stem line, draws the
                        // power symbol.
                        g.DrawArc(stem, cx - rad, cy - rad, rad * 2, rad * 2, -60, 300);
                        g.DrawLine(stem, cx, cy - rad - 2, cx, cy);
                    }

                    int textX = pr.Right + LogicalToDeviceUnits(10);
                    // The title starts 10% down the row and the summary 52% down, so both lines
                    // scale with the row height.
                    TextRenderer.DrawText(g, fx.Title, Font, new Rectangle(textX, row.Y + RowHeight * 10 / 100, Width - textX - 4, LogicalToDeviceUnits(20)), fx.Enabled ? Theme.TextBright : Theme.TextDim, TextFormatFlags.EndEllipsis);
                    // Missing automation counts as zero keyframes.
                    int autos = (fx.Automation ?? Array.Empty<EffectToggle>()).Length;
                    string state = _bypassAll ? "Bypassed (A/B)" : (fx.Enabled ? "On" : "Off");
                    // For example, this gives "On · 1 keyframe" or "Off · 3 keyframes". Bypass
                    // replaces the state word whatever the effect's own flag is.
                    string summary = state + (autos > 0 ? $" · {autos} keyframe{(autos == 1 ? "" : "s")}" : "");
                    TextRenderer.DrawText(g, summary, summaryFont, new Rectangle(textX, row.Y + RowHeight * 52 / 100, Width - textX - 4, LogicalToDeviceUnits(16)), Theme.TextDim, TextFormatFlags.EndEllipsis);
                }
            }
        }

    }
}
