/*
 * Plain container of panel display state, as public mutable fields with no logic; callers write
 * and read them directly.
 */
using System.Collections.Generic;

namespace VellaVia.Mac.UI;

public sealed class ScriptPanel
{
    public bool TimerRunning, Backup, Paused, Dimmed, Muted;
    public double MasterDb, TransitionSec;
    public float PeakL, PeakR;
    public string ShowName = "", TimerCaption = "SHOW TIMER", TimerText = "0:00:00";
    /// <summary>
    /// Both start as a dash until a caller assigns them.
    /// </summary>
    public string Now = "—", Next = "—";
    public List<(string Num, string Name, string Time, bool Armed)> Cues = new();
    public List<(string Label, string Tag, bool On, int X, int W)> Hits = new();
}
