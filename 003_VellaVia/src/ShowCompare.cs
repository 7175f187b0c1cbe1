using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VellaVia;

/// <summary>
/// Works out whether the file held here and the main copy of a show are the same, and what
/// differs when they are not — so an operator taking over a show knows whether the file they were
/// given is the one the system has been running on.
/// </summary>
public static class ShowCompare
{
    /// <summary>
    /// The settings that say where a sound file sits on the drive holding it, or how it is shown —
    /// so two computers that put the same show folder in different places do not disagree.
    /// </summary>
    private static readonly HashSet<string> Ignored = new (StringComparer.OrdinalIgnoreCase)
    { "FilePath", "RelativePath", "WaveformView", "Collapsed", "FileSize", "FileTimeUtc", "FileLengthSec" };

    /// <summary>Every setting that makes a difference, with those that say where a file is put taken
    /// out, and the file name alone kept — where a file sits is the drive it is on, which is not
    /// what makes two copies of a show different.</summary>
    private static JsonObject Normalize(SoundData d)
    {
        // A null from the serializer gives an empty object, so every entry can still be hashed and
        // compared.
        var node = JsonSerializer.SerializeToNode(d, d.GetType()) as JsonObject ?? new JsonObject();
        foreach (var key in Ignored) node.Remove(key);
        var p = string.IsNullOrWhiteSpace(d.FilePath) ? d.RelativePath : d.FilePath;
        // The full path wins over the relative one. Both kinds of slash become this computer's
        // separator before the name is taken, and case is dropped: "C:\Show\Bang.WAV" gives
        // "bang.wav" on Windows and on a Mac alike.
        node["File"] = string.IsNullOrWhiteSpace(p) ? "" :
            Path.GetFileName(p.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar)).ToLowerInvariant();
        return node;
    }

    /// <summary>A fingerprint of the cues and the quick hits, order included — what the main copy of
    /// a show is compared by, and the same here.</summary>
    public static string ContentHash(IEnumerable<CueItem> cues, IEnumerable<CueItem> hits)
    {
        var sb = new StringBuilder();
        foreach (var c in cues) sb.Append(Normalize(CueData.From(c, Path.GetFullPath("show.vellavia"))).ToJsonString()).Append('\n');
        // The bar between the lists means moving the last cue to the first quick hit changes the
        // fingerprint.
        sb.Append('|');
        foreach (var c in hits) sb.Append(Normalize(QuickHitData.From(c, Path.GetFullPath("show.vellavia"))).ToJsonString()).Append('\n');
        // Only the first 8 bytes of the SHA-256 are kept, as 16 upper-case hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())), 0, 8);
    }

    /// <summary>What makes two shows different, in words an operator can read — or nothing at all
    /// when the same file is being shown on both.</summary>
    public static List<string> Differences(PlaylistDocument mine, PlaylistDocument theirs)
    {
        var list = new List<string>();
        if ((mine.ShowName ?? "") != (theirs.ShowName ?? ""))
            list.Add($"Show name: \"{theirs.ShowName}\" on the main, \"{mine.ShowName}\" here.");

        CompareItems(list, "Cue", mine.Cues.Cast<SoundData>().ToList(), theirs.Cues.Cast<SoundData>().ToList());
        CompareItems(list, "Quick hit", mine.QuickHits.Cast<SoundData>().ToList(), theirs.QuickHits.Cast<SoundData>().ToList());

        // Only file names are compared, case ignored, so the same script kept in another folder is
        // no difference.
        var myScript = string.IsNullOrWhiteSpace(mine.ScriptFile) ? "" : Path.GetFileName(mine.ScriptFile);
        var theirScript = string.IsNullOrWhiteSpace(theirs.ScriptFile) ? "" : Path.GetFileName(theirs.ScriptFile);
        if (!string.Equals(myScript, theirScript, StringComparison.OrdinalIgnoreCase))
            list.Add($"Script: \"{(theirScript.Length == 0 ? "none" : theirScript)}\" on the main, \"{(myScript.Length == 0 ? "none" : myScript)}\" here.");

        if (!mine.QuickHitPages.SequenceEqual(theirs.QuickHitPages))
            list.Add("The quick-hit pages are different.");

        // Times within a millisecond count as equal, so a tiny floating-point difference is not
        // reported.
        if (Math.Abs(mine.TransitionSec - theirs.TransitionSec) > 0.001)
            list.Add($"Transition time: {theirs.TransitionSec:0.0} s on the main, {mine.TransitionSec:0.0} s here.");
        return list;
    }

    /// <summary>The id of a cue, or nothing for one written before ids were kept.</summary>
    private static string IdOf(SoundData d) => (d as CueData)?.CueId ?? "";

    /// <summary>Cues and quick hits match by their id.</summary>
    private static void CompareItems(List<string> list, string kind, List<SoundData> mine, List<SoundData> theirs)
    {
        var mineById = new Dictionary<string, SoundData>();
        // Entries with no id are left out; where two share an id, the later one is kept.
        foreach (var c in mine) { var id = IdOf(c); if (id.Length > 0) mineById[id] = c; }
        var theirIds = new HashSet<string>(theirs.Select(IdOf));

        for (int i = 0; i < theirs.Count; i++)
        {
            var t = theirs[i];
            // Numbered from 1 by place in the main copy. An entry there with no id never finds a
            // match, so it is always listed as missing here.
            var label = $"{kind} {i + 1} \"{t.Name}\"";
            if (!mineById.TryGetValue(IdOf(t), out var c)) { list.Add(label + ": on the main, not here."); continue; }

            var a = Normalize(c); var b = Normalize(t);
            var changed = new List<string>();
            // Keys from both sides, so a setting held on one side only is reported too.
            foreach (var key in a.Select(p => p.Key).Union(b.Select(p => p.Key)))
            {
                // Values compare as JSON text; a missing key and a JSON null both give null and
                // count as equal.
                var av = a.TryGetPropertyValue(key, out var x) ? x?.ToJsonString() : null;
                var bv = b.TryGetPropertyValue(key, out var y) ? y?.ToJsonString() : null;
                if (av != bv) changed.Add(key == "File" ? "the sound file" : Words(key));
            }
            // At most four settings are named; six changed gives the first four "and 2 more
            // different."
            if (changed.Count > 0)
                list.Add(label + ": " + string.Join(", ", changed.Take(4)) + (changed.Count > 4 ? $" and {changed.Count - 4} more" : "") + " different.");
        }
        foreach (var c in mine)
            if (!theirIds.Contains(IdOf(c))) list.Add($"{kind} \"{c.Name}\": here, not on the main.");

        // Same items but in a different order.
        var myIds = mine.Select(IdOf).Where(theirIds.Contains).ToList();
        // Only ids on both sides are kept, so an added or missing entry is not also reported as a
        // reorder.
        var theirIdsKept = theirs.Select(IdOf).Where(mineById.ContainsKey).ToList();
        if (!myIds.SequenceEqual(theirIdsKept)) list.Add($"The {kind.ToLowerInvariant()}s are in a different order.");
    }

    /// <summary>
    /// Points each sound file and the script of the other copy of a show that cannot be found here
    /// at a file of the same name on this computer: first the file this copy uses for the same
    /// cue, then any file this copy uses by that name, then the folders this copy's files are in
    /// and the show's folder with its sub-folders. Those folders are looked into once, only when
    /// needed. Returns how many files were put right; those not found are counted as still missing.
    /// </summary>
    public static int UseLocalFiles(PlaylistDocument theirs, PlaylistDocument mine, string showPath, out int stillMissing)
    {
        stillMissing = 0;
        // Where the files this copy knows are being held — first by the id of the entry the file
        // belongs to, and only then by name; where the same name holds two different files, the
        // name on its own could take the wrong one.
        var knownById = new Dictionary<string, string>();
        var knownByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var folders = new HashSet<string>(StringComparer.Ordinal);
        foreach (var d in mine.Cues.Cast<CueData>().Concat(mine.QuickHits))
        {
            // An entry without a file, or whose file is not found here, adds nothing.
            var here = d.HasFile ? PlaylistDocument.ResolvePath(d.FilePath, d.RelativePath, showPath) : null;
            if (here == null) continue;
            if (!string.IsNullOrEmpty(d.CueId)) knownById[d.CueId] = here;
            // The first file seen under a name keeps it; names compare without case.
            knownByName.TryAdd(Path.GetFileName(here), here);
            var dir = Path.GetDirectoryName(here);
            if (dir != null) folders.Add(dir);
        }
        // Built the first time a file needs looking for — a folder that has been searched is not
        // searched again for the next file.
        Dictionary<string, string>? index = null;

        int repaired = 0;
        foreach (var d in theirs.Cues.Cast<CueData>().Concat(theirs.QuickHits))
        {
            // Entries with no file, or whose file is already found here, are left alone. A path
            // written for the other kind of computer goes in as null.
            if (!d.HasFile || PlaylistDocument.ResolvePath(LocalForm(d.FilePath), d.RelativePath, showPath) != null)
                continue;
            // Read without the system's path rules, since backslashes in a Windows path are not
            // separators on a Mac.
            var name = FileNameOf(!string.IsNullOrWhiteSpace(d.FilePath) ? d.FilePath : d.RelativePath);
            string? local = null;
            // Its own file first, even where a file of the same name is wanted too: two cues whose
            // files share a name were told apart once already, and do not have to be told it again.
            if (!string.IsNullOrEmpty(d.CueId) && knownById.TryGetValue(d.CueId, out var mineById)
                && string.Equals(Path.GetFileName(mineById), name, StringComparison.OrdinalIgnoreCase))
                local = mineById;
            else if (knownByName.TryGetValue(name, out var mine1))
                local = mine1;
            else
            {
                // Built at most once, and shared with the script search below.
                index ??= IndexFolders(Path.GetDirectoryName(Path.GetFullPath(showPath))!, folders);
                index.TryGetValue(name, out local);
            }
            if (local == null) { stillMissing++; continue; }
            // Both paths are set, so the entry points at the local file whichever one is read
            // back.
            d.FilePath = local;
            d.RelativePath = PlaylistDocument.MakeRelative(local, showPath);
            repaired++;
        }
        // The script, where one is to be run and its file lives elsewhere.
        if (!string.IsNullOrWhiteSpace(theirs.ScriptFile)
            && PlaylistDocument.ResolvePath(LocalForm(theirs.ScriptFile), theirs.ScriptRelativePath, showPath) == null)
        {
            var name = FileNameOf(theirs.ScriptFile);
            string? local = null;
            // This copy's script is used only when its name matches, case ignored; if it does not
            // resolve here, the folders are searched.
            if (!string.IsNullOrWhiteSpace(mine.ScriptFile)
                && string.Equals(FileNameOf(mine.ScriptFile), name, StringComparison.OrdinalIgnoreCase))
                local = PlaylistDocument.ResolvePath(mine.ScriptFile, mine.ScriptRelativePath, showPath);
            if (local == null)
            {
                index ??= IndexFolders(Path.GetDirectoryName(Path.GetFullPath(showPath))!, folders);
                index.TryGetValue(name, out local);
            }
            // A script that is not found is left as it was and is not counted in either total.
            if (local != null) { theirs.ScriptFile = local; theirs.ScriptRelativePath = PlaylistDocument.MakeRelative(local, showPath); }
        }
        return repaired;
    }

    /// <summary>The file name of a path, whichever way it is slashed — which for a path written on
    /// another kind of computer is not the same as the ordinary way of reading one.</summary>
    private static string FileNameOf(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        var p = path.Replace('\\', '/');
        int i = p.LastIndexOf('/');
        // With no slash the whole text is the name. "D:\Cues\hit.wav" gives "hit.wav" on any
        // computer.
        return i < 0 ? p : p[(i + 1)..];
    }

    /// <summary>The path, kept only where it is written the way this computer writes one — a
    /// Windows path on a Mac, or a Mac path on Windows, gives nothing, so the file is looked for
    /// by name instead.</summary>
    private static string LocalForm(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return path;
        // && binds tighter than ||, so this matches a drive letter as in "C:\x" or a path starting
        // with two backslashes. "C:" alone does not count.
        bool windowsPath = path.Length > 2 && path[1] == ':' || path.StartsWith(@"\\");
        if (Path.DirectorySeparatorChar == '/') { if (windowsPath) return null!; }
        else if (Path.DirectorySeparatorChar == '\\' && path.StartsWith("/")) return null!;   // a path off a Mac
        return path;
    }

    /// <summary>
    /// Every file in the folders this copy's files are in, and in the show's folder with all its
    /// sub-folders, by name — at most 50,000 files from each folder.
    /// </summary>
    private static Dictionary<string, string> IndexFolders(string showFolder, IEnumerable<string> more)
    {
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only system files are skipped, so the deep search finds hidden files; the shallow search
        // keeps the default, which skips hidden files too.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System };
        void Add(string folder, bool deep)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
            // A failure part-way keeps the files already added, and the next folder is still
            // searched.
            try
            {
                int n = 0;
                foreach (var f in Directory.EnumerateFiles(folder, "*", deep ? options : new EnumerationOptions { IgnoreInaccessible = true }))
                {
                    // The first file found under a name keeps it.
                    index.TryAdd(Path.GetFileName(f), f);
                    if (++n > 50000) break;
                }
            }
            catch (Exception ex) { Log.Warn("Looking for sound files in " + folder + " failed.", ex); }
        }
        // This copy's folders go first; since the first name found wins, they beat a file of the
        // same name deeper in the show folder.
        foreach (var f in more) Add(f, false);
        Add(showFolder, true);
        return index;
    }

    /// <summary>A property name written as plain words.</summary>
    private static string Words(string key)
    {
        // "FadeInSec" becomes "fade in" and "VolumeDb" becomes "volume level"; the length checks
        // keep a bare "Sec" or "Db" whole.
        if (key.EndsWith("Sec") && key.Length > 3) key = key[..^3];
        if (key.EndsWith("Db") && key.Length > 2) key = key[..^2] + " level";
        var sb = new StringBuilder();
        for (int i = 0; i < key.Length; i++)
        {
            // A run of capitals stays one word: "MidiCC" gives "midi cc".
            if (i > 0 && char.IsUpper(key[i]) && !char.IsUpper(key[i - 1])) sb.Append(' ');
            sb.Append(char.ToLowerInvariant(key[i]));
        }
        return sb.ToString();
    }
}
