using System.Collections.Concurrent;

namespace VellaVia;

/// <summary>
/// The mini waveform drawn on each cue row. We can't decode the file on the UI thread just to draw a small box, so
/// this builds the peaks once on a background thread (a few at a time), keeps them per file, and repaints whichever
/// rows are waiting for them.
/// </summary>
public static class RowPeaks
{
    private static readonly ConcurrentDictionary<string, float[]> Cache = new(StringComparer.OrdinalIgnoreCase);

    // Files still being worked out, and the rows that asked for them. One request per file is built and everyone who
    // came after hitches a ride - a list of forty cues should not be forty threads decoding the same file.
    private static readonly Dictionary<string, List<System.Windows.Forms.Control>> Waiting = new(StringComparer.OrdinalIgnoreCase);

    // Only a couple of these run at once - several at 200 MB would hold gigabytes just to draw small boxes.
    private static readonly SemaphoreSlim Gate = new(2);

    /// <summary>The finished peaks, or null until the background build for that file comes back.</summary>
    public static float[]? GetPeaks(string fileName, double durationSec, System.Windows.Forms.Control requester)
    {
        if (string.IsNullOrEmpty(fileName)) return null;
        if (Cache.TryGetValue(fileName, out var done)) return done;
        lock (Waiting)
        {
            if (Waiting.TryGetValue(fileName, out var riders))
            {
                // A row that asks again on every paint is still repainted only once.
                if (!riders.Contains(requester)) riders.Add(requester);   // already on its way - just wait
                return null;
            }
            Waiting[fileName] = new List<System.Windows.Forms.Control> { requester };
        }

        // Fine detail doesn't pay its way on a narrow row, and fewer bins is faster to build and to draw.
        var bins = (int)Math.Round(Math.Max(1500, Math.Min(20000, durationSec * 50.0)));
        // bins is durationSec × 50 clamped to 1500–20000: 10 s gives 1500, 60 s gives 3000, 600 s
        // gives 20000.
        _ = Task.Run(() =>
        {
            float[]? peaks = null;
            Gate.Wait();
            // A failed build stores an empty array, so the file is not tried again until Forget
            // drops it.
            try { peaks = WaveformPeaks.Compute(fileName, bins); }
            catch (Exception ex) { Log.Warn($"Couldn't make the row waveform for {fileName}", ex); peaks = Array.Empty<float>(); }
            finally { Gate.Release(); }

            // Cache is filled before the waiting entry is removed, so a request arriving in
            // between finds the peaks instead of starting a second build.
            Cache[fileName] = peaks!;
            // Wake the rows up only after the lock has been released.
            List<System.Windows.Forms.Control>? toWake = null;
            lock (Waiting) { if (Waiting.TryGetValue(fileName, out toWake)) Waiting.Remove(fileName); }
            if (toWake == null) return;
            foreach (var control in toWake)
            {
                // Invalidate has to run on the UI thread; the catch covers a row disposed between
                // the check and the call.
                try { if (!control.IsDisposed && control.IsHandleCreated) control.BeginInvoke((System.Windows.Forms.MethodInvoker)control.Invalidate); }
                catch { }
            }
        });
        return null;
    }

    /// <summary>Drops a file's cached peaks so the next request builds them again.</summary>
    public static void Forget(string fileName)
    {
        if (!string.IsNullOrEmpty(fileName)) Cache.TryRemove(fileName, out _);
    }
}
