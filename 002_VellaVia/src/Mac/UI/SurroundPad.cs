/*
 * Draws a top-down room with the current layout's loudspeakers on its walls and lets the user drag
 * a seat dot inside it. Render turns normalized coordinates into pixels through ToScreen, and
 * MoveTo reverses the same padded mapping for pointer positions, clamps the result to -1..1,
 * redraws and raises Moved. Setting Layout, Width01 or UseCenter does not trigger a redraw.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace VellaVia.Mac.UI;

/// Bird's-eye seat. X = pan left↔right, Y = depth back↔front, with the layout's
/// real loudspeakers drawn around it.
public sealed class SurroundPad : Control
{
    private static readonly IBrush Room = new SolidColorBrush(Color.FromRgb(20, 20, 26));
    private static readonly IPen Wall = new Pen(new SolidColorBrush(Color.FromRgb(70, 70, 86)));
    private static readonly IBrush Speaker = new SolidColorBrush(Color.FromRgb(150, 150, 165));
    private static readonly IBrush SpeakerOff = new SolidColorBrush(Color.FromRgb(70, 70, 80));
    private static readonly IBrush Dot = new SolidColorBrush(Color.FromRgb(80, 228, 255));
    private static readonly IBrush Side = new SolidColorBrush(Color.FromArgb(160, 80, 228, 255));

    public SpeakerLayout Layout { get; set; }
    public double X { get; set; }          // -1..+1, right positive
    public double Y { get; set; } = 1;     // -1..+1 (front positive)
    public double Width01 { get; set; } = 0.5;
    public bool UseCenter { get; set; } = true;
    public event Action Moved;

    public SurroundPad()
    {
        Width = 260;
        Height = 260;
        Cursor = new Cursor(StandardCursorType.Hand);
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
    }

    // map a normalized (x=-1..1 right+, y=-1..1 front+) position to control pixels.
    private Point ToScreen(double x, double y)
    {
        // This padding must match the one in MoveTo, or pointer positions will not line up with
        // the drawn dot.
        const double pad = 16;
        return new Point(
            pad + (x + 1) / 2 * (Bounds.Width - 2 * pad),
            pad + (1 - y) / 2 * (Bounds.Height - 2 * pad));
    }

    public override void Render(DrawingContext g)
    {
        g.FillRectangle(Room, new Rect(Bounds.Size));
        // room outline
        var frontL = ToScreen(-1, 1);
        var frontR = ToScreen(1, 1);
        g.DrawRectangle(null, Wall, new Rect(frontL, new Point(frontR.X, ToScreen(1, -1).Y)));
        var stage = new FormattedText("STAGE", System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, Typeface.Default, 10, Speaker);
        g.DrawText(stage, new Point((Bounds.Width - stage.Width) / 2, 1));

        // speakers
        var angles = Speakers.SpeakerAngles(Layout);
        var names = Speakers.ShortNames(Layout);
        foreach (var kv in angles)
        {
            double rad = kv.Value * Math.PI / 180;
            // display: azimuth 0 = front (screen top), positive = right.
            double sx = Math.Sin(rad), sy = Math.Cos(rad);
            // Pushes the unit direction out to the square outline. At 30°, sx=0.5 and sy≈0.866, so
            // scale≈1.155, which gives (0.577, 1) on the front wall.
            double scale = 1.0 / Math.Max(Math.Abs(sx), Math.Abs(sy));   // run to the boundary
            var p = ToScreen(sx * scale, sy * scale);
            // The speaker whose short name is "C" is greyed out when UseCenter is false.
            bool isCenter = names[kv.Key] == "C";
            g.FillRectangle(isCenter && !UseCenter ? SpeakerOff : Speaker,
                new Rect(p.X - 6, p.Y - 6, 12, 12));
            var label = new FormattedText(names[kv.Key], System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, Typeface.Default, 9, Brushes.Black);
            g.DrawText(label, new Point(p.X - label.Width / 2, p.Y - label.Height / 2));
        }

        // the seat + width indicator spanning the stage left→right.
        double half = Width01 * 0.5;                         // width 1.0 ⇒ full stage sweep
        g.DrawEllipse(Side, null, ToScreen(Math.Max(-1, X - half), Y), 5, 5);
        g.DrawEllipse(Side, null, ToScreen(Math.Min(1, X + half), Y), 5, 5);
        g.DrawEllipse(Dot, null, ToScreen(X, Y), 8, 8);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        MoveTo(e.GetPosition(this));
        // Capturing the pointer keeps move events arriving after it leaves the control, so a drag
        // continues.
        e.Pointer.Capture(this);
    }
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) MoveTo(e.GetPosition(this));
    }
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        e.Pointer.Capture(null);
    }

    private void MoveTo(Point p)
    {
        const double pad = 16;
        // Math.Max(1, …) keeps the divisor positive when the bounds are no larger than the
        // padding. At p.X=130 on a width of 260: 114/228*2-1 = 0.
        X = Math.Max(-1, Math.Min(1, (p.X - pad) / Math.Max(1, Bounds.Width - 2 * pad) * 2 - 1));
        // Inverted like ToScreen, so the top of the pad gives Y=+1.
        Y = Math.Max(-1, Math.Min(1, 1 - (p.Y - pad) / Math.Max(1, Bounds.Height - 2 * pad) * 2));
        InvalidateVisual();
        Moved?.Invoke();
    }
}
