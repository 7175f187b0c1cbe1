namespace VellaVia;

/// <summary>One cue as the stage console (Script View) sees it: what its list shows, and its
/// play state at that moment.</summary>
public class ConsoleCue
{
    public string Id { get; set; } = "";
    public int Number { get; set; }
    public string Name { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>The time shown on its row: the length, or what is left while it plays.</summary>
    public string TimeText { get; set; } = "";
    /// <summary>The badges under the name (MISSING, LOOP ×2, STOP ALL…).</summary>
    public List<string> Flags { get; set; } = new();
    public bool IsContainer { get; set; }
    public bool Nested { get; set; }
    public bool Disabled { get; set; }
    public bool Missing { get; set; }
    /// <summary>The cue GO fires next.</summary>
    public bool IsNext { get; set; }
    public bool Playing { get; set; }
    public bool Paused { get; set; }
    /// <summary>0..1 through the cue.</summary>
    public double Progress { get; set; }
    /// <summary>The colour of its cue page, or Color.Empty.</summary>
    public Color PageColor { get; set; } = Color.Empty;
}
