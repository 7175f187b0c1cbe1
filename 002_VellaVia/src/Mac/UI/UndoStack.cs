namespace VellaVia.Mac.UI;

/// <summary>
/// The show as it stood at one moment: the cue list and the quick hits in their order, with a
/// copy of each cue's settings. The cue objects themselves are kept, so a restore puts the same
/// cues back (anything playing stays attached to its cue).
/// </summary>
public sealed class ShowSnapshot
{
    /// <summary>What the step was, e.g. "Move cues".</summary>
    public string Label { get; init; } = "";
    public List<CueItem> Cues { get; init; } = new();
    public List<CueItem> Hits { get; init; } = new();
    /// <summary>Each cue's settings as they were when the snapshot was taken.</summary>
    public Dictionary<CueItem, CueItem> Copies { get; init; } = new();

    /// <summary>Puts the lists and every cue's settings back into the runner.</summary>
    public void RestoreInto(ShowRunner runner)
    {
        foreach (var p in Copies) p.Key.RestoreFrom(p.Value);
        runner.Cues.Clear();
        runner.Cues.AddRange(Cues);
        runner.Hits.Clear();
        runner.Hits.AddRange(Hits);
        // A playhead on a cue the snapshot doesn't hold moves to the top of the list.
        if (runner.IndexOf(runner.Playhead) < 0) runner.Playhead = runner.Cues.FirstOrDefault();
    }
}

/// <summary>
/// The show's undo and redo: each edit pushes the snapshot taken just before it. Undo puts that
/// snapshot back and keeps the state it replaced for Redo. At most 50 steps are kept.
/// </summary>
public sealed class UndoStack
{
    private const int MaxSteps = 50;
    private readonly List<ShowSnapshot> _undo = new();
    private readonly Stack<ShowSnapshot> _redo = new();

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>The show in the runner as it stands now.</summary>
    public static ShowSnapshot Take(ShowRunner runner, string label)
    {
        var snap = new ShowSnapshot { Label = label, Cues = runner.Cues.ToList(), Hits = runner.Hits.ToList() };
        foreach (var c in snap.Cues.Concat(snap.Hits)) snap.Copies[c] = c.Clone();
        return snap;
    }

    /// <summary>Files the state from before an edit; a new edit drops whatever could be redone.</summary>
    public void Push(ShowSnapshot before)
    {
        _undo.Add(before);
        _redo.Clear();
        if (_undo.Count > MaxSteps) _undo.RemoveAt(0);
    }

    /// <summary>Steps back one edit; false when there is nothing to undo.</summary>
    public bool Undo(ShowRunner runner)
    {
        if (_undo.Count == 0) return false;
        var back = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        _redo.Push(Take(runner, back.Label));
        back.RestoreInto(runner);
        return true;
    }

    /// <summary>Does the last undone edit again; false when there is nothing to redo.</summary>
    public bool Redo(ShowRunner runner)
    {
        if (_redo.Count == 0) return false;
        var forward = _redo.Pop();
        _undo.Add(Take(runner, forward.Label));
        forward.RestoreInto(runner);
        return true;
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
    }
}
