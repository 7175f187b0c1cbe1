namespace VellaVia;

/// <summary>
/// Audio files opened ahead of their GO: the next cues from the playhead and the quick hits. A voice
/// then starts on a file already open (an MP3 already scanned) instead of opening it on the press.
/// Each prepared file is handed to one voice (<see cref="Take"/>); the next Prepare opens it again.
/// </summary>
public static class PreparedSources
{
    private static readonly object Gate = new();
    private static readonly Dictionary<CueItem, (string Path, FileSource Source)> Open = new();
    private static HashSet<CueItem> _hits = new();

    /// <summary>Opens the files of these cues that aren't open yet. A file that can't be opened is left to open on play.</summary>
    public static void Prepare(IEnumerable<CueItem> cues)
    {
        foreach (var cue in cues)
        {
            string? path = cue.FilePath;
            if (cue.IsEmpty || string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
            lock (Gate) if (Open.TryGetValue(cue, out var had) && had.Path == path) continue;
            FileSource source;
            try { source = new FileSource(path); }
            catch { continue; }
            lock (Gate)
            {
                if (Open.TryGetValue(cue, out var old)) old.Source.Dispose();
                Open[cue] = (path, source);
            }
        }
    }

    /// <summary>Closes every prepared file except these cues' and the quick hits'.</summary>
    public static void KeepOnly(IEnumerable<CueItem> cues)
    {
        var keep = new HashSet<CueItem>(cues);
        lock (Gate)
        {
            keep.UnionWith(_hits);
            foreach (var cue in Open.Keys.Where(c => !keep.Contains(c)).ToList()) Forget(cue);
        }
    }

    /// <summary>The quick hits stay prepared too: these, in place of the ones set before.</summary>
    public static void SetHits(IEnumerable<CueItem> hits)
    {
        var set = new HashSet<CueItem>(hits);
        lock (Gate)
        {
            foreach (var cue in _hits.Where(c => !set.Contains(c)).ToList()) Forget(cue);
            _hits = set;
        }
        Prepare(set);
    }

    /// <summary>Closes one cue's prepared file (its file changed or went).</summary>
    public static void Forget(CueItem cue)
    {
        lock (Gate)
        {
            if (Open.TryGetValue(cue, out var had)) had.Source.Dispose();
            Open.Remove(cue);
        }
    }

    /// <summary>Closes them all (a new show).</summary>
    public static void Clear()
    {
        lock (Gate)
        {
            foreach (var had in Open.Values) had.Source.Dispose();
            Open.Clear();
            _hits.Clear();
        }
    }

    /// <summary>The cue's prepared file, now the caller's; null when none is open for its current file.</summary>
    public static FileSource? Take(CueItem cue)
    {
        lock (Gate)
        {
            if (!Open.TryGetValue(cue, out var had)) return null;
            Open.Remove(cue);
            if (had.Path == cue.FilePath) return had.Source;
            had.Source.Dispose();
            return null;
        }
    }
}
