using System.Security.Cryptography;
using System.Text;

namespace VellaVia;

/// <summary>
/// Keeps a script's marks in their own file, next to the script.
///
/// When the folder can't take a file -- mapped drive, read-only network share -- the file
/// goes under %localappdata%, keyed by the script's full path, so the marks never stop
/// working.
/// </summary>
public static class ScriptMarks
{
    /// <summary>
    /// The name of the main set of cues -- the set made for every script.
    /// </summary>
    public const string MainSet = "Main";

    public const string Extension = ".sonusnotes";

    /// <summary>
    /// A set name made safe to put in a file name: letters and the like, at most forty.
    /// </summary>
    public static string CleanName(string name)
    {
        string clean = new string((name ?? "").Trim()
            .Where(ch => char.IsLetterOrDigit(ch) || ch == ' ' || ch == '-' || ch == '_').ToArray()).Trim();
        // Trimmed again because the cut can land on a space. A name with no kept characters, such
        // as "***", comes back as MainSet.
        if (clean.Length > 40) clean = clean[..40].Trim();
        return clean.Length == 0 ? MainSet : clean;
    }

    /// <summary>
    /// Any name that cleans to "main" (in any case), or to nothing, shares the main set's file.
    /// </summary>
    static bool IsMain(string setName) =>
        string.Equals(CleanName(setName), MainSet, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Where a set's file normally goes: <c>Holy.pptx.pptx.sonusnotes</c> for the main set,
    /// <c>Holy.pptx.pptx.Preservice.sonusnotes</c> for a named one.
    /// </summary>
    public static string FileBeside(string scriptFile, string setName) =>
        IsMain(setName) ? scriptFile + Extension : scriptFile + "." + CleanName(setName) + Extension;

    /// <summary>
    /// Where the set goes when the folder can't be written, keyed on the script's full
    /// path so two songs of the same name in different folders can't clash.
    /// </summary>
    public static string FileFallback(string scriptFile, string setName)
    {
        // The full path is lower-cased, so the same script reached with different letter case gets
        // the same key. The 24 hex characters keep the first 12 bytes of the hash.
        var key = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(Path.GetFullPath(scriptFile).ToLowerInvariant()))).Substring(0, 24);
        var name = Path.GetFileName(scriptFile) + "." + key +
                   (IsMain(setName) ? "" : "." + CleanName(setName)) + Extension;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                            "VellaVia", "Script notes", name);
    }

    /// <summary>
    /// The sets the note files beside this script (and in the fallback folder) hold, with
    /// the main set always first even when it isn't used yet.
    /// </summary>
    public static List<string> SetNames(string scriptFile)
    {
        var names = new List<string> { MainSet };
        // An empty path lists only MainSet.
        if (string.IsNullOrWhiteSpace(scriptFile)) return names;
        var baseName = Path.GetFileName(scriptFile);

        try
        {
            var folder = Path.GetDirectoryName(scriptFile)!;
            if (Directory.Exists(folder))
                foreach (var file in Directory.GetFiles(folder, baseName + ".*" + Extension))
                {
                    // Skips the script's file name and its dot; what is left before Extension is
                    // the set name.
                    var rest = Path.GetFileName(file)[(baseName.Length + 1)..];
                    rest = rest[..^Extension.Length];
                    AddName(names, rest);
                }

            // Sets saved in the fallback folder, next to the main set's fallback file.
            var fallbackFolder = Path.GetDirectoryName(FileFallback(scriptFile, MainSet))!;
            if (Directory.Exists(fallbackFolder))
            {
                // The main set's fallback name without its extension, plus a dot, is the prefix
                // every named set's fallback file starts with: script file name, key, dot.
                var stem = Path.GetFileNameWithoutExtension(FileFallback(scriptFile, MainSet)) + ".";
                foreach (var file in Directory.GetFiles(fallbackFolder, stem + "*" + Extension))
                {
                    var rest = Path.GetFileName(file)[stem.Length..];
                    rest = rest[..^Extension.Length];
                    AddName(names, rest);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Script notes: couldn't list the note sets.", ex);
        }
        return names;
    }

    /// <summary>
    /// Only a name that comes out of <see cref="CleanName"/> unchanged is listed, so the name
    /// going in is the name that came out -- anything else is left out.
    /// </summary>
    static void AddName(List<string> names, string candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return;
        var clean = CleanName(candidate);
        // A file whose name part has characters, edge spaces or a length that CleanName would
        // change is skipped. This way a listed name always leads back to the same file through
        // FileBeside or FileFallback.
        if (clean != candidate) return;
        // Names differing only in case are listed once, and MainSet stays first.
        if (!names.Any(n => string.Equals(n, clean, StringComparison.OrdinalIgnoreCase)))
            names.Add(clean);
    }

    public static bool Exists(string scriptFile, string setName) =>
        File.Exists(FileBeside(scriptFile, setName)) || File.Exists(FileFallback(scriptFile, setName));

    /// <summary>
    /// The marks saved for this set, or null when there are none. The copy written last
    /// wins when both exist.
    /// </summary>
    public static string? Load(string scriptFile, string setName)
    {
        if (string.IsNullOrWhiteSpace(scriptFile)) return null;
        // The copy written last is tried first (beside the script on a tie); if reading it throws,
        // the other copy is tried next.
        foreach (var file in new[] { FileBeside(scriptFile, setName), FileFallback(scriptFile, setName) }
                     .OrderByDescending(WrittenAt))
        {
            try
            {
                if (File.Exists(file)) return File.ReadAllText(file);
            }
            catch (Exception ex)
            {
                Log.Warn("Script notes: couldn't read " + file, ex);
            }
        }
        return null;
    }

    static DateTime WrittenAt(string file)
    {
        try { return File.GetLastWriteTimeUtc(file); }
        catch { return DateTime.MinValue; }
    }

    /// <summary>
    /// Saves the marks beside the script, or in the fallback folder when that can't be written.
    /// </summary>
    public static bool Save(string scriptFile, string setName, string json)
    {
        if (string.IsNullOrWhiteSpace(scriptFile) || json is null) return false;
        if (TryWrite(FileBeside(scriptFile, setName), json)) return true;
        // A fallback copy left by an earlier save stays in place when the write beside the script
        // works. Load reads the copy written last first.
        return TryWrite(FileFallback(scriptFile, setName), json);
    }

    /// <summary>
    /// Removes the set's file, beside the script and in the fallback folder.
    /// </summary>
    public static void Delete(string scriptFile, string setName)
    {
        // Each copy is tried on its own, so failing to delete one still removes the other.
        foreach (var file in new[] { FileBeside(scriptFile, setName), FileFallback(scriptFile, setName) })
        {
            try
            {
                if (File.Exists(file)) File.Delete(file);
            }
            catch (Exception ex)
            {
                Log.Warn("Script notes: couldn't delete " + file, ex);
            }
        }
    }

    /// <summary>
    /// Writes through a temp file, so a crash or a power cut can't leave the marks half saved.
    /// </summary>
    public static bool TryWrite(string target, string json)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The temp name ends in ".tmp", not Extension, so SetNames' search pattern doesn't
            // pick it up as a set.
            var temp = target + ".tmp";
            File.WriteAllText(temp, json, Encoding.UTF8);
            // overwrite: true replaces the old marks in a single move, instead of deleting them
            // first.
            File.Move(temp, target, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("Script notes: couldn't save " + target, ex);
            return false;
        }
    }
}
