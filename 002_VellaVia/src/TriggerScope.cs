namespace VellaVia;

/// <summary>
/// One named group of cues, with its labels; shown as its name and item count.
/// </summary>
public sealed class TriggerScope
{
    public string Name { get; set; } = "";
    public List<CueItem> Items { get; set; } = new();
    public List<string> Labels { get; set; } = new();
    /// <summary>
    /// Shows, for example, "Intro  (3)": the name, two spaces, and the cue count.
    /// </summary>
    public override string ToString() => $"{Name}  ({Items.Count})";
}
