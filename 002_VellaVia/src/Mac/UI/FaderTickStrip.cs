using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace VellaVia.Mac.UI;

/// <summary>
/// Small tick marks under a horizontal slider: one every <see cref="Every"/> units from
/// <see cref="Minimum"/> to <see cref="Maximum"/>, lined up with the slider's track (the track
/// stops half a thumb short of each end).
/// </summary>
public sealed class FaderTickStrip : Control
{
    /// <summary>Half the width of the slider's thumb, where the track starts and ends.</summary>
    private const double Inset = 10;
    private static readonly IPen Tick = new Pen(new SolidColorBrush(Color.FromRgb(120, 120, 132)), 1);

    public double Minimum { get; set; }
    public double Maximum { get; set; } = 100;
    /// <summary>Units between ticks; zero or less draws none.</summary>
    public double Every { get; set; } = 10;

    public override void Render(DrawingContext g)
    {
        double span = Maximum - Minimum, w = Bounds.Width - 2 * Inset, h = Bounds.Height;
        if (Every <= 0 || span <= 0 || w <= 0) return;
        // Ticks sit on whole multiples of Every, so a -60..+10 range with Every 10 marks -60, -50 … +10.
        for (double v = Math.Ceiling(Minimum / Every) * Every; v <= Maximum + 1e-9; v += Every)
        {
            double x = Math.Round(Inset + (v - Minimum) / span * w) + 0.5;
            g.DrawLine(Tick, new Point(x, 0), new Point(x, h));
        }
    }
}
