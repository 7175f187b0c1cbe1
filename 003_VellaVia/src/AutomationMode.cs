namespace VellaVia
{
    /// <summary>How an effect's automation point is drawn in the Mac editor: a hard switch, or a
    /// linear, sine or random shape. The effect itself switches at the point's time.</summary>
    public enum AutomationMode { Hard, Linear, Sine, Random }
}
