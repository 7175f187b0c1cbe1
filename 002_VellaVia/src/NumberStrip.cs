using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace VellaVia
{
    /// <summary>
    /// A row of numbered cells, 0 to Count-1, one of them picked: the Art-Net subnet and
    /// universe pickers of the DMX monitor.
    /// </summary>
    [DesignerCategory("Code")]
    public class NumberStrip : Control
    {
        private static readonly Color Cell = Color.FromArgb(44, 44, 52);
        private static readonly Color Picked = Color.FromArgb(40, 110, 200);
        private static readonly Color Hot = Color.FromArgb(60, 60, 72);
        private static readonly Color Digits = Color.FromArgb(200, 200, 212);
        private int _count = 16, _selected, _hover = -1;

        public event EventHandler? SelectedIndexChanged;

        public NumberStrip()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            Cursor = Cursors.Hand;
        }

        /// <summary>How many cells; the picked one is kept inside the new range.</summary>
        [DefaultValue(16)]
        public int Count
        {
            get => _count;
            set { _count = Math.Max(1, value); if (_selected >= _count) SelectedIndex = _count - 1; Invalidate(); }
        }

        /// <summary>The picked cell; setting it clamps into 0..Count-1 and raises SelectedIndexChanged on a change.</summary>
        [DefaultValue(0)]
        public int SelectedIndex
        {
            get => _selected;
            set
            {
                int v = Math.Max(0, Math.Min(_count - 1, value));
                if (v == _selected) return;
                _selected = v;
                Invalidate();
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private int CellAt(int x) => x < 0 || x >= Width ? -1 : Math.Min(_count - 1, x * _count / Math.Max(1, Width));

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            for (int i = 0; i < _count; i++)
            {
                // Cells share the width; the last one takes what the division leaves over.
                int x0 = i * Width / _count, x1 = (i + 1) * Width / _count;
                var r = new Rectangle(x0 + 1, 1, x1 - x0 - 2, Height - 2);
                using (var b = new SolidBrush(i == _selected ? Picked : i == _hover ? Hot : Cell)) e.Graphics.FillRectangle(b, r);
                TextRenderer.DrawText(e.Graphics, i.ToString(), Font, r, i == _selected ? Color.White : Digits,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int h = CellAt(e.X);
            if (h != _hover) { _hover = h; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = -1;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            int c = CellAt(e.X);
            if (e.Button == MouseButtons.Left && c >= 0) SelectedIndex = c;
        }
    }
}
