/*
 * Draws the shared palette as a row of squares, left to right, and raises ColorPicked with a
 * square's colour when the left button is released over it. SwatchRect is the single layout rule,
 * so painting and hit testing always agree on where each square is.
 */
using System.Drawing;
using System.Windows.Forms;

namespace VellaVia;

/// <summary>One row of small colour squares; clicking one raises ColorPicked with that swatch's
/// colour.</summary>
public class ColorSwatches : Control
{
    /// <summary>The swatch palette, shared. The order is what the picker lists.</summary>
    public static readonly Color[] Palette =
    {
        System.Drawing.Color.FromArgb(60, 60, 70), System.Drawing.Color.FromArgb(30, 30, 34),  // gray, dark
        System.Drawing.Color.FromArgb(150, 36, 36), System.Drawing.Color.FromArgb(196, 96, 24),
        System.Drawing.Color.FromArgb(200, 165, 30), System.Drawing.Color.FromArgb(40, 135, 60),
        System.Drawing.Color.FromArgb(24, 120, 120), System.Drawing.Color.FromArgb(36, 90, 175),
        System.Drawing.Color.FromArgb(80, 60, 170), System.Drawing.Color.FromArgb(130, 50, 160),
        System.Drawing.Color.FromArgb(180, 50, 115), System.Drawing.Color.FromArgb(235, 235, 240),
    };

    public event Action<Color>? ColorPicked;

    public ColorSwatches()
    {
        // ResizeRedraw matters because each square's size follows Height, so a resize must
        // repaint.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Cursor = Cursors.Hand;
    }

    private Rectangle SwatchRect(int i)
    {
        // Side is Height - 1 plus a DPI-scaled gap: with Height 25 at 96 DPI, square 2 starts at x
        // = 2 * (24 + 4) = 56 and is 24 px wide.
        int h = Height - 1, gap = LogicalToDeviceUnits(4);   // squares
        return new Rectangle(i * (h + gap), 0, h, h);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left) return;
        // A release in a gap between squares matches none and raises nothing.
        for (int i = 0; i < Palette.Length; i++)
            if (SwatchRect(i).Contains(e.Location)) { ColorPicked?.Invoke(Palette[i]); break; }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        for (int i = 0; i < Palette.Length; i++)
        {
            var r = SwatchRect(i);
            using (var b = new SolidBrush(Palette[i])) g.FillRectangle(b, r);
            using var pen = new Pen(System.Drawing.Color.FromArgb(110, 110, 120));
            // One pixel is taken off the width and height because DrawRectangle reaches one pixel
            // past them, so this keeps the outline inside the square.
            g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
        }
    }
}
