namespace VellaVia;

/// <summary>
/// The dark stage palette and the two fonts the cue list draws with, in one place, so every
/// window paints the same greys, greens and ambers.
/// </summary>
public static class Theme
{
    public static readonly Color PanelBack = Color.FromArgb(34, 34, 40);
    public static readonly Color ControlBack = Color.FromArgb(60, 60, 70);
    public static readonly Color DisabledBack = Color.FromArgb(40, 40, 46);
    public static readonly Color TextBright = Color.FromArgb(235, 235, 240);
    public static readonly Color TextDim = Color.FromArgb(140, 140, 152);
    /// <summary>The playhead's cyan, and the back of the row it sits on.</summary>
    public static readonly Color Playhead = Color.FromArgb(80, 228, 255);
    public static readonly Color RowPlayheadBack = Color.FromArgb(30, 52, 62);
    public static readonly Color PlayingEdge = Color.FromArgb(120, 230, 150);
    public static readonly Color PausedEdge = Color.FromArgb(255, 178, 60);
    public static readonly Color MissingBack = Color.FromArgb(90, 30, 30);
    public static readonly Color MissingEdge = Color.FromArgb(255, 120, 120);
    /// <summary>The DIM button: off is a plain button, on is amber.</summary>
    public static readonly Color DimOff = ControlBack;
    public static readonly Color DimOn = Color.FromArgb(200, 140, 30);
    /// <summary>GO while a cue's GO lock holds it.</summary>
    public static readonly Color GoLocked = Color.FromArgb(150, 100, 20);
    /// <summary>Status lines: green while running or online, amber while stopped or not following.</summary>
    public static readonly Color TcRunning = Color.FromArgb(60, 210, 110);
    public static readonly Color TcStopped = Color.FromArgb(235, 175, 50);

    public static readonly Font RowFont = new("Segoe UI", 9.75f);
    public static readonly Font NotesFont = new("Segoe UI", 8.25f, FontStyle.Italic);

    /// <summary>A cue time as the list shows it: 1:05, or 1:02:05 once there are hours.</summary>
    public static string FormatTime(TimeSpan t) => TimeText.Format(t);
}
