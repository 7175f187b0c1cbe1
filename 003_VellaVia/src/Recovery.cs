using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace VellaVia
{
    /// <summary>Crash recovery.</summary>
    public class RecoveryInfo
    {
        public string OriginalFile { get; set; } = "";
        public string ShowName { get; set; } = "";
        /// <summary>
        /// −1 when no playhead was recorded.
        /// </summary>
        public int PlayheadIndex { get; set; } = -1;
        public bool HasUnsavedChanges { get; set; }
        public DateTime SavedAt { get; set; }
        public int ProcessId { get; set; }
    }

    /// <summary>
    /// Crash recovery. While open, the app keeps a lock file; when it exits cleanly the lock is removed.
    /// The next start notices a stale lock, which means the last session did not end cleanly, and
    /// returns what was recorded about it, including whether unsaved changes were kept.
    /// </summary>
    public static class Recovery
    {
        /// <summary>
        /// Per-user local application data.
        /// </summary>
        public static string Folder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "VellaVia", "Recovery");
        private static string LockFile => Path.Combine(Folder, "session.lock");
        private static string MetaFile => Path.Combine(Folder, "recovery.json");
        public static string ShowFile => Path.Combine(Folder, "recovery.vellavia");

        /// <summary>
        /// False until BeginSession succeeds; until then Update and EndSession do nothing.
        /// </summary>
        private static bool _enabled;
        /// <summary>
        /// True from a start that found a crashed session's unsaved changes until their question is answered
        /// (Discard): until then Update and EndSession leave its notes, snapshot and lock alone, so "not now"
        /// offers them again at the next start.
        /// </summary>
        private static bool _pending;
        /// <summary>
        /// Last metadata JSON written, serialized before SavedAt is set, used to skip unchanged
        /// writes.
        /// </summary>
        private static string _lastMetaJson;

        /// <summary>
        /// Call once on startup. Returns the previous session's recovery info if that session ended uncleanly.
        /// Then writes this session's lock file.
        /// </summary>
        public static RecoveryInfo BeginSession()
        {
            RecoveryInfo previous = null;
            try
            {
                Directory.CreateDirectory(Folder);
                if (File.Exists(LockFile))
                {
                    // The lock holds the id of the process that wrote it.
                    int pid = (int)Math.Round(Vb.Val(File.ReadAllText(LockFile)));
                    // A pid of 0, this process's own pid, or a pid no longer running this app all
                    // count as a stale lock from a crash.
                    if (pid != 0 && pid != Environment.ProcessId && IsVellaViaRunning(pid))
                    {
                        // Another copy is running and holds the lock: this one runs without crash recovery.
                        Log.Warn("Another VellaVia is already running: crash recovery is off for this one.");
                        _enabled = false;
                        return null;
                    }
                    // Missing or unreadable notes still report the crash, with default fields.
                    previous = ReadInfo() ?? new RecoveryInfo();
                    // With no recorded time, the lock file's last write stands in.
                    if (previous.SavedAt == default)
                        previous.SavedAt = File.GetLastWriteTime(LockFile);
                    // Unsaved changes are reported only if the snapshot file still exists.
                    previous.HasUnsavedChanges = previous.HasUnsavedChanges && File.Exists(ShowFile);
                    _pending = previous.HasUnsavedChanges;
                    Log.Warn($"The last session ended unexpectedly (last seen {previous.SavedAt:g}).");
                }
                // Overwrites the old lock with this process's id.
                File.WriteAllText(LockFile, Environment.ProcessId.ToString());
                _enabled = true;
            }
            catch (Exception ex)
            {
                Log.Warn("Crash recovery couldn't start.", ex);
                _enabled = false;
            }
            return previous;
        }

        /// <summary>Is <paramref name="pid"/> a running VellaVia process (not just a reused pid)?</summary>
        private static bool IsVellaViaRunning(int pid)
        {
            if (pid == EngineLink.EnginePid()) return false;   // the engine process isn't another app session
            try
            {
                using var proc = Process.GetProcessById(pid);
                // A process that can't be queried counts as not running.
                return !proc.HasExited
                    && proc.ProcessName.Equals(Process.GetCurrentProcess().ProcessName, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static RecoveryInfo ReadInfo()
        {
            try
            {
                return File.Exists(MetaFile)
                    ? JsonSerializer.Deserialize<RecoveryInfo>(File.ReadAllText(MetaFile))
                    : null;
            }
            catch (Exception ex)
            {
                Log.Warn("The recovery notes couldn't be read.", ex);
                return null;
            }
        }

        /// <summary>
        /// Record the current state. If there are unsaved changes they are written out
        /// (playlist-document form) too, so they can be restored next start. Call whenever the session-relevant
        /// state changes. Output is skipped when nothing changed.
        /// </summary>
        public static void Update(string originalFile, string showName, int playheadIndex, PlaylistDocument unsaved)
        {
            if (!_enabled || _pending) return;
            try
            {
                // The snapshot is written before the notes, so notes claiming unsaved changes
                // never precede their snapshot.
                if (unsaved != null)
                    unsaved.Save(ShowFile);

                var info = new RecoveryInfo
                {
                    OriginalFile = originalFile ?? "",
                    ShowName = showName ?? "",
                    PlayheadIndex = playheadIndex,
                    HasUnsavedChanges = unsaved != null,
                    ProcessId = Environment.ProcessId
                };
                // Compared before SavedAt is set; otherwise every call would differ. With unsaved
                // changes the notes are always rewritten.
                string json = JsonSerializer.Serialize(info);
                if (unsaved == null && json == _lastMetaJson)
                    return;                       // nothing changed — skip the write
                _lastMetaJson = json;
                info.SavedAt = DateTime.Now;
                File.WriteAllText(MetaFile, JsonSerializer.Serialize(info));
                if (unsaved == null && File.Exists(ShowFile))
                    File.Delete(ShowFile);        // nothing unsaved now — drop the stale snapshot
            }
            catch (Exception ex)
            {
                Log.Warn("Autosave for crash recovery failed.", ex);
            }
        }

        /// <summary>Forget everything about a recovery snapshot (crash ignored or restored).</summary>
        public static void Discard()
        {
            _pending = false;
            try
            {
                if (File.Exists(ShowFile)) File.Delete(ShowFile);
                if (File.Exists(MetaFile)) File.Delete(MetaFile);
                // Cleared so the next Update writes the notes again.
                _lastMetaJson = null;
            }
            catch (Exception ex)
            {
                Log.Warn("Couldn't clear the recovery files.", ex);
            }
        }

        /// <summary>Clean shutdown: remove the lock file (and any recovery snapshot) so no crash is reported next start;
        /// a crashed session's changes still waiting for their answer are left, with the lock, for the next start.</summary>
        public static void EndSession()
        {
            if (!_enabled || _pending) return;
            // Snapshot and notes go first; the lock is removed last.
            Discard();
            try { if (File.Exists(LockFile)) File.Delete(LockFile); }
            catch (Exception ex) { Log.Warn("Couldn't remove the session lock.", ex); }
            _enabled = false;
        }
    }
}
