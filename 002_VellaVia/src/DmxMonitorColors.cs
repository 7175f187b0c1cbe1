namespace VellaVia;

/// <summary>The colours of the DMX monitor's views (the level trace and its frame and labels).</summary>
public static class DmxMonitorColors
{
    public static readonly Color FillBright = Color.FromArgb(80, 228, 255);
    public static readonly Color GridLine = Color.FromArgb(70, 70, 86);
    public static readonly Color Text = Color.FromArgb(150, 150, 165);
}
