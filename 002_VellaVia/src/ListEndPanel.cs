/*
 * Paints the area below the last cue row in one of two layouts chosen by the `Empty` flag, which
 * repaints only when it actually changes. Both layouts draw `Program.AppMark`, if present, faded
 * through one colour matrix, and then draw the hint text measured for the width left over.
 */
namespace VellaVia;

using System.ComponentModel;

/// <summary>
/// The cue's padding, below the last row. Empty: a faded app mark with the
/// drop/double-click hint beneath it. With rows: a dotted border with a small
/// ghost of the mark on the left and the hint beside it.
/// </summary>
[DesignerCategory("Code")]
public class ListEndPanel : Control
{
    /// <summary>
    /// The CRLF forces a line break before any word wrapping; the doubled spaces set off the button
    /// names.
    /// </summary>
    const string Hint = "Drop audio or video files here, or paste / drop a YouTube link (Ctrl+V)\r\nor double-click here, or click  Add Files  or  Empty Cue";
    bool _empty = true;

    public ListEndPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        // Not selectable and no tab stop, so clicking the panel does not take focus.
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        Margin = new Padding(3);
    }

    public bool Empty
    {
        get => _empty;
        set { if (value == _empty) return; _empty = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Rectangle r = ClientRectangle;
        // A collapsed panel is skipped before any measuring or scaling runs on non-positive sizes.
        if (r.Width <= 0 || r.Height <= 0) return;
        Bitmap? mark = Program.AppMark;
        var fmt = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;
        // `Matrix33` scales alpha, so the mark is drawn at 26% opacity on an empty cue and 22%
        // with rows.
        var ghost = new System.Drawing.Imaging.ColorMatrix { Matrix33 = _empty ? 0.26f : 0.22f };
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

        if (_empty)
        {
            // The hint: mark, then text, block centred as a unit — mark at most
            // ~half the width / 60% of the remaining height, scaling down on small cues.
            int textW = Math.Max(1, r.Width - LogicalToDeviceUnits(40));
            Size ts = TextRenderer.MeasureText(g, Hint, Theme.RowFont, new Size(textW, 0), fmt | TextFormatFlags.HorizontalCenter);
            int markW = 0, markH = 0;
            if (mark is not null)
            {
                // Example at 96 DPI: a 400×150 panel with 40 px of text and a 2:1 mark gives
                // `markW` = 200 and `markH` = 100. The cap is round(110 × 0.6) = 66, so the mark
                // shrinks to 132×66.
                markW = Math.Min(LogicalToDeviceUnits(300), (int)Math.Round(r.Width * 0.5));
                markH = (int)Math.Round((double)markW * mark.Height / mark.Width);
                int cap = (int)Math.Round((r.Height - ts.Height) * 0.6);
                if (markH > cap) { markH = Math.Max(0, cap); markW = (int)Math.Round((double)markH * mark.Width / mark.Height); }
            }
            // A mark under 24 logical px is dropped along with its gap, so the text alone is
            // centred.
            if (markH < LogicalToDeviceUnits(24)) { markH = 0; }
            int gap = markH > 0 ? LogicalToDeviceUnits(28) : 0;
            // Centres the mark, gap and text as one block; this goes negative when the block is
            // taller than the panel.
            int top = (r.Height - markH - gap - ts.Height) / 2;
            if (markH > 0)
                using (var ia = new System.Drawing.Imaging.ImageAttributes())
                {
                    ia.SetColorMatrix(ghost);
                    g.DrawImage(mark!, new Rectangle((r.Width - markW) / 2, top, markW, markH),
                        0, 0, mark!.Width, mark.Height, GraphicsUnit.Pixel, ia);
                }
            // Starting at 20 px with width − 40 leaves 20 px margins on both sides.
            TextRenderer.DrawText(g, Hint, Theme.RowFont,
                new Rectangle(LogicalToDeviceUnits(20), top + markH + gap, textW, ts.Height), Theme.TextDim, fmt | TextFormatFlags.HorizontalCenter);
        }
        else
        {
            // watermark: border + a small ghost of the mark on the left, hint beside it
            using (var border = new Pen(Color.FromArgb(52, 52, 62)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                g.DrawRectangle(border, 0, 0, r.Width - 1, r.Height - 1);
            int markW = 0;
            if (mark is not null)
            {
                // The mark fills the height minus 18 px (9 above, 9 below), and its width follows
                // the aspect ratio.
                int markH = Math.Max(0, r.Height - LogicalToDeviceUnits(18));
                markW = (int)Math.Round((double)markH * mark.Width / mark.Height);
                using var ia = new System.Drawing.Imaging.ImageAttributes();
                ia.SetColorMatrix(ghost);
                g.DrawImage(mark, new Rectangle(LogicalToDeviceUnits(16), (r.Height - markH) / 2, markW, markH),
                    0, 0, mark.Width, mark.Height, GraphicsUnit.Pixel, ia);
            }
            // The text starts 16 px after the mark, which itself sits 16 px in; with no mark, that
            // is 32 px.
            int left = LogicalToDeviceUnits(16) + markW + LogicalToDeviceUnits(16);
            int textW = Math.Max(1, r.Width - left - LogicalToDeviceUnits(8));
            // Measured with the same font it is drawn in, so the vertical centring matches.
            int textH = TextRenderer.MeasureText(g, Hint, Theme.NotesFont, new Size(textW, 0), fmt).Height;
            TextRenderer.DrawText(g, Hint, Theme.NotesFont, new Rectangle(left, (r.Height - textH) / 2, textW, textH), Theme.TextDim, fmt);
        }
    }
}
