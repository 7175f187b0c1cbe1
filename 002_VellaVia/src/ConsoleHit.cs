namespace VellaVia;

/// <summary>One quick hit as the stage console (Script View) sees it: its page and grid cell, its
/// colours, and its play state at that moment.</summary>
public class ConsoleHit
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Page { get; set; }
    /// <summary>The grid cell: column, row, and the span in columns and rows.</summary>
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; } = 1;
    public int H { get; set; } = 1;
    public Color Back { get; set; }
    public Color Fore { get; set; }
    public bool Disabled { get; set; }
    public bool Playing { get; set; }
    /// <summary>0..1 through the hit.</summary>
    public double Progress { get; set; }
}
