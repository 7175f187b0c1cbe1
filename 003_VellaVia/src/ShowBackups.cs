using System.Globalization;
using System.IO;
using System.Linq;

namespace VellaVia;

/// <summary>
/// Rollback slots for show files, kept in a folder beside the show.
///
/// One snapshot per five minutes - a session of edits saves dozens of times,
/// and the slots are for rolling back, not for a 200-version timeline.
/// </summary>
public static class ShowBackups
{
    public const string FolderName = "Backups";

    /// <summary>The folder beside the show file.</summary>
    public static string FolderFor(string showFile) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(showFile)) ?? "", FolderName);

    /// <summary>Snapshot the file about to be overwritten (the version on disk),
    /// then prune to the newest <paramref name="keep"/> slots.</summary>
    public static void BeforeSave(string showFile, int keep)
    {
        // A keep of zero or less switches backups off.
        if (keep <= 0 || string.IsNullOrEmpty(showFile)) return;
        try
        {
            if (!File.Exists(showFile)) return;
            var folder = FolderFor(showFile);
            var baseName = Path.GetFileNameWithoutExtension(showFile);
            // while the newest slot is less than MinGap old, no new copy
            var existing = List(showFile);
            // List sorts newest first, and each slot's write time is set to when it was made, so
            // existing[0] decides the gap.
            if (existing.Count > 0 && DateTime.Now - existing[0].Modified < MinGap) return;

            Directory.CreateDirectory(folder);
            // The slot is named for when the show file was last written, down to the minute. A
            // version saved again without a change maps to the same name and isn't copied twice.
            var when = File.GetLastWriteTime(showFile);
            var file = Path.Combine(
                folder, $"{baseName} {when.ToString(Stamp, CultureInfo.InvariantCulture)}.vellavia");
            if (!File.Exists(file))      // this version may already be backed up
            {
                File.Copy(showFile, file);
                // the slot's own time is when it was made, which the gap test reads
                File.SetLastWriteTime(file, DateTime.Now);
            }

            // The folder is listed again so the new slot counts. Everything after the newest keep
            // slots is deleted.
            foreach (var (old, _) in List(showFile).Skip(keep))
            {
                try { File.Delete(old); } catch { /* locked - next save gets it */ }
            }
        }
        catch (Exception e)
        {
            // A failed backup is logged, never thrown, so the save itself goes ahead.
            Log.Warn($"Couldn't make a backup of {showFile}", e);
        }
    }

    /// <summary>The least time between two slots.</summary>
    public static readonly TimeSpan MinGap = TimeSpan.FromMinutes(5);

    // a file isn't a backup because some *.vellavia sits in the folder by
    // chance: stem plus a stamp is exactly what BeforeSave writes and prunes
    private const string Stamp = "yyyy-MM-dd HHmm";
    private static bool IsSlot(string baseName, string file)
    {
        var name = Path.GetFileNameWithoutExtension(file);
        // The stem, then the space and the 15-character stamp: exactly 16 characters more than
        // baseName.
        return name.Length == baseName.Length + 16 &&
               name.StartsWith(baseName + " ", StringComparison.OrdinalIgnoreCase) &&
               DateTime.TryParseExact(name[(baseName.Length + 1)..], Stamp,
                                      CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }

    /// <summary>Newest first.</summary>
    public static List<(string File, DateTime Modified)> List(string showFile)
    {
        // Any error while listing leaves only the slots found so far, and a missing folder gives
        // an empty list.
        var found = new List<(string, DateTime)>();
        try
        {
            var folder = FolderFor(showFile);
            if (!Directory.Exists(folder)) return found;
            var baseName = Path.GetFileNameWithoutExtension(showFile);
            foreach (var file in Directory.GetFiles(folder, "*.vellavia"))
            {
                if (!IsSlot(baseName, file)) continue;
                found.Add((file, File.GetLastWriteTime(file)));
            }
        }
        catch { }
        // Ordered by write time, which BeforeSave sets to the moment each slot was made.
        return found.OrderByDescending(x => x.Item2).ToList();
    }
}
