/*
 * Shows 512 channel levels as a 32 by 16 grid of cells. SetLevels copies new levels in and
 * repaints only when one differs, OnPaint colours each cell by its level and outlines the selected
 * channel, and the mouse handlers map pointer positions back to channels through ChannelAt. A left
 * click on another channel moves the selection and raises ChannelSelected; setting SelectedChannel
 * in code clamps and repaints but raises nothing.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace VellaVia
{
    /// <summary>
    /// A 32 by 16 picture of the 512 DMX channels: a lit cell shows its level, a dark one its
    /// channel number. Channels are 1-based; clicking a cell selects it.
    /// </summary>
    [DesignerCategory("Code")]
    public class DmxGrid : Control
    {
        private const int Columns = 32, Rows = 16;
        private static readonly Color Dim = Color.FromArgb(90, 90, 104);
        private static readonly Color Hot = Color.FromArgb(80, 228, 255);
        /// <summary>
        /// Indexed by channel minus one; all zero at first, so every cell shows its channel number
        /// until levels arrive.
        /// </summary>
        private readonly byte[] _levels = new byte[512];
        /// <summary>
        /// _hover uses 0 for no channel, the same value ChannelAt returns for points outside the
        /// grid.
        /// </summary>
        private int _selected = 1, _hover;

        /// <summary>Raised when a click picks another channel.</summary>
        public event EventHandler? ChannelSelected;

        public DmxGrid()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            Font = new Font("Consolas", 7f);
        }

        /// <summary>The channel (1–512) whose history is shown.</summary>
        [DefaultValue(1)]
        public int SelectedChannel
        {
            get => _selected;
            set { _selected = Math.Max(1, Math.Min(512, value)); Invalidate(); }
        }

        /// <summary>The channel under the pointer (1–512), or 0 when the pointer is elsewhere.</summary>
        [Browsable(false)]
        public int HoverChannel => _hover;

        /// <summary>The last level of a channel (1–512); 0 for anything outside.</summary>
        public int Level(int channel) => channel >= 1 && channel <= 512 ? _levels[channel - 1] : 0;

        public void SetLevels(byte[] levels)
        {
            bool changed = false;
            // Only the first 512 entries are read; a shorter array leaves the remaining channels
            // at their last levels.
            for (int i = 0; i < 512 && i < levels.Length; i++)
                if (_levels[i] != levels[i]) { _levels[i] = levels[i]; changed = true; }
            if (changed) Invalidate();
        }

        private int ChannelAt(Point p)
        {
            // Scales the point to a cell by proportion: at 640 by 160, point (100, 25) gives
            // column 5 and row 2, so channel 2*32+5+1 = 70. Math.Max keeps a zero size from
            // dividing by zero.
            int col = p.X * Columns / Math.Max(1, Width), row = p.Y * Rows / Math.Max(1, Height);
            // Negative coordinates are tested directly because integer division rounds them toward
            // zero, which would otherwise put them in column or row 0.
            return p.X < 0 || p.Y < 0 || col >= Columns || row >= Rows ? 0 : row * Columns + col + 1;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            for (int channel = 0; channel < 512; channel++)
            {
                int c = channel % Columns, r = channel / Columns;
                // Each edge comes from its own multiplication rather than a fixed cell width, so
                // the cells tile the whole control even when its size doesn't divide by 32 or 16;
                // the inset of 1 on each side leaves a gutter.
                int x0 = c * Width / Columns, y0 = r * Height / Rows;
                var rect = new Rectangle(x0 + 1, y0 + 1, (c + 1) * Width / Columns - x0 - 2, (r + 1) * Height / Rows - y0 - 2);
                byte level = _levels[channel];
                // Dark grey at rest, warming to amber at full: 0 gives (34,34,40), 255 (235,175,50).
                double v = level / 255.0;
                using (var b = new SolidBrush(Color.FromArgb((int)(34 + v * 201), (int)(34 + v * 141), (int)(40 + v * 10))))
                    g.FillRectangle(b, rect);
                if (channel + 1 == _selected)
                    using (var pen = new Pen(Hot)) g.DrawRectangle(pen, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
                // A lit cell shows its level, in black above 0.55 (level 141 and up) and in white
                // below; an unlit cell shows its 1-based channel number in Dim.
                TextRenderer.DrawText(g, level > 0 ? level.ToString() : (channel + 1).ToString(), Font, rect,
                    level > 0 ? (v > 0.55 ? Color.Black : Color.White) : Dim,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            _hover = ChannelAt(e.Location);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = 0;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            int ch = ChannelAt(e.Location);
            // Other buttons, clicks outside the grid and clicks on the channel already selected
            // change nothing, so ChannelSelected fires only when the selection moves.
            if (e.Button != MouseButtons.Left || ch == 0 || ch == _selected) return;
            SelectedChannel = ch;
            ChannelSelected?.Invoke(this, EventArgs.Empty);
        }
    }
}
