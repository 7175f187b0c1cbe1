using System.Text;

namespace VellaVia;

/// <summary>
/// The log: one file a day in <see cref="Folder"/>, shared by the app and its engine (whose lines
/// carry <see cref="Tag"/>). Kept for 14 days, 5 MB a file (then a second part), 50 MB in all; a
/// message repeated straight after itself is written once. Thread-safe; never throws.
/// </summary>
public static class Log
{
    private const int KeepDays = 14;
    private const long MaxFileBytes = 5L * 1024 * 1024;
    private const long MaxTotalBytes = 50L * 1024 * 1024;
    private static readonly object Gate = new object();
    private static string _lastMessage = "";
    private static int _repeats;
    private static DateTime _cleanedDay;

    /// <summary>Put in front of every line ("[ENGINE] " in the playback engine).</summary>
    public static string Tag { get; set; } = "";

    /// <summary>The log folder, under the VellaVia application-data folder.</summary>
    public static string Folder => Path.Combine(AppSettings.Folder, "Logs");

    public static void Info(string message) => Write("INFO ", message, null);

    public static void Warn(string message, Exception? ex = null) => Write("WARN ", message, ex);

    public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    /// <summary>How many log files there are and their size in bytes.</summary>
    public static (int Count, long Bytes) FolderStats()
    {
        try
        {
            var files = LogFiles();
            return (files.Length, files.Sum(f => f.Length));
        }
        catch { return (0, 0); }
    }

    /// <summary>Deletes every log file except the one being written now; how many went and the bytes freed.</summary>
    public static (int Files, long Freed) CleanUpNow()
    {
        lock (Gate)
        {
            int files = 0;
            long freed = 0;
            try
            {
                string current = CurrentFile();
                foreach (FileInfo f in LogFiles())
                {
                    if (string.Equals(f.FullName, Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase)) continue;
                    try { long size = f.Length; f.Delete(); files++; freed += size; }
                    catch { }
                }
            }
            catch { }
            return (files, freed);
        }
    }

    private static void Write(string level, string message, Exception? ex)
    {
        try
        {
            lock (Gate)
            {
                string text = message + (ex == null ? "" : Environment.NewLine + "    " + ex);
                // A repeat of the last message is only counted; the count is written before the next one.
                if (text == _lastMessage) { _repeats++; return; }
                var sb = new StringBuilder();
                string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                if (_repeats > 0) sb.Append(stamp).Append(' ').Append(Tag).Append($"(the message before was repeated {_repeats} more time{(_repeats == 1 ? "" : "s")})").AppendLine();
                sb.Append(stamp).Append(' ').Append(level).Append(' ').Append(Tag).Append(text).AppendLine();
                _lastMessage = text;
                _repeats = 0;
                Directory.CreateDirectory(Folder);
                if (_cleanedDay != DateTime.Today) { _cleanedDay = DateTime.Today; CleanUpOld(); }
                // Shared, so the engine process can append to the same file.
                using var stream = new FileStream(CurrentFile(), FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
                stream.Write(bytes, 0, bytes.Length);
            }
        }
        catch { }
    }

    /// <summary>Today's file, or its next part once a part reaches 5 MB.</summary>
    private static string CurrentFile()
    {
        string day = DateTime.Today.ToString("yyyy-MM-dd");
        for (int part = 1; ; part++)
        {
            string path = Path.Combine(Folder, "VellaVia-" + day + (part == 1 ? "" : "-" + part) + ".log");
            if (!File.Exists(path) || new FileInfo(path).Length < MaxFileBytes || part >= 99) return path;
        }
    }

    private static FileInfo[] LogFiles() => Directory.Exists(Folder)
        ? new DirectoryInfo(Folder).GetFiles("*.log").OrderBy(f => f.LastWriteTimeUtc).ToArray()
        : new FileInfo[0];

    /// <summary>Drops files older than 14 days, then the oldest until 50 MB are left.</summary>
    private static void CleanUpOld()
    {
        var files = LogFiles().ToList();
        long total = files.Sum(f => f.Length);
        foreach (FileInfo f in files)
        {
            if (f.LastWriteTime >= DateTime.Now.AddDays(-KeepDays) && total <= MaxTotalBytes) break;
            long size = f.Length;
            try { f.Delete(); total -= size; }
            catch { }
        }
    }
}
