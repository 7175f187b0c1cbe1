namespace VellaVia;

/// <summary>Show files on disk: copying media into a show folder so a later collect knows the copies again.</summary>
public static class Shows
{
    /// <summary>
    /// Copies one file through a ".partial" file beside the destination, so an interrupted copy never
    /// leaves a half-file under the good name; reports (bytes copied, bytes in all) about ten times a second and at the end.
    /// </summary>
    public static void CopyWithProgress(string source, string dest, Action<long, long>? progress)
    {
        var temp = dest + ".partial";
        using (var from = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1024 * 1024))
        using (var to = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
        {
            long total = from.Length, done = 0, last = Environment.TickCount64;
            var buffer = new byte[1024 * 1024];
            int n;
            while ((n = from.Read(buffer, 0, buffer.Length)) > 0)
            {
                to.Write(buffer, 0, n);
                done += n;
                if (Environment.TickCount64 - last > 100) { progress?.Invoke(done, total); last = Environment.TickCount64; }
            }
            progress?.Invoke(done, total);
        }
        if (File.Exists(dest)) File.Delete(dest);
        File.Move(temp, dest);
    }

    /// <summary>Gives a copy its source's last write time, so a later collect finds the same size and time and reuses it.</summary>
    public static void StampLike(string source, string dest)
    {
        try { File.SetLastWriteTimeUtc(dest, File.GetLastWriteTimeUtc(source)); }
        catch (Exception ex) { Log.Warn("Couldn't set the time of " + dest, ex); }
    }
}
