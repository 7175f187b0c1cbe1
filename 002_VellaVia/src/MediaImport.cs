using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NAudio.Wave;

namespace VellaVia
{
    /// <summary>Video support. Video playback is deliberately just this: the video's audio is
    /// pulled out to a local WAV right after import (once, on a background thread, reused while
    /// it's newer than the video), and every cue plays that WAV through the normal audio
    /// path. Nothing video-shaped runs while a show is on — no player, no codec, no external tool.
    ///
    /// Extraction uses ffmpeg when it's available (next to the app, on PATH, or chosen in
    /// Settings → Media). Without ffmpeg, Windows' own Media Foundation decodes the common
    /// formats (mp4/mov/m4v etc.). Either way a video with audio imports as its WAV.</summary>
    public static class MediaImport
    {
        public static readonly string[] AudioExtensions = { ".mp3", ".wav", ".m4a", ".aac", ".flac", ".wma", ".aif", ".aiff" };
        public static readonly string[] VideoExtensions = { ".mp4", ".mov", ".mkv", ".m4v", ".avi", ".wmv", ".webm" };

        public static string FileFilter
        {
            get
            {
                var audio = string.Join(";", AudioExtensions.Select(e => "*" + e));
                var video = string.Join(";", VideoExtensions.Select(e => "*" + e));
                return $"Audio and video files|{audio};{video}|Audio files|{audio}|Video files (the audio is used)|{video}|All files (*.*)|*.*";
            }
        }

        /// <summary>
        /// Extensions are compared lower-cased, so ".MP4" counts as video. A name with no extension
        /// matches neither list.
        /// </summary>
        public static bool IsAudio(string fileName) =>
            AudioExtensions.Contains(Path.GetExtension(fileName).ToLowerInvariant());

        public static bool IsVideo(string fileName) =>
            VideoExtensions.Contains(Path.GetExtension(fileName).ToLowerInvariant());

        public static bool IsSupported(string fileName) => IsAudio(fileName) || IsVideo(fileName);

        /// <summary>The file a cue should actually play: the audio itself unless it's a video,
        /// in which case its audio track extracted to a cached WAV (see <see cref="ExtractedPath"/>).
        /// Runs in the background the first time.</summary>
        public static async Task<string> PrepareAsync(string fileName)
        {
            if (!IsVideo(fileName)) return fileName;
            var target = ExtractedPath(fileName);
            // Reuse earlier extractions that are still current (same video, not modified since).
            if (File.Exists(target) && File.GetLastWriteTimeUtc(target) >= File.GetLastWriteTimeUtc(fileName))
                return target;
            await Task.Run(() => ExtractAudio(fileName, target));
            return target;
        }

        /// <summary>Where a video's extracted audio is cached: the media folder from Settings when
        /// one is set, otherwise a "VellaVia audio" folder beside the video, and out of a read-only
        /// folder the user's local app data. In the shared folders the name carries a short id of
        /// the video's full path, so videos with the same name stay distinct.</summary>
        public static string ExtractedPath(string videoFile)
        {
            var name = Path.GetFileNameWithoutExtension(videoFile);
            // The shared-folder name is the video's name plus 8 hex digits hashed from its full
            // path, so two "Intro.mp4" files in different folders don't collide.
            var keyed = name + " [" + StableId(Path.GetFullPath(videoFile)) + "].wav";
            var mediaFolder = AppSettings.Current.MediaFolder;
            if (!string.IsNullOrWhiteSpace(mediaFolder))
            {
                try
                {
                    Directory.CreateDirectory(mediaFolder);
                    return Path.Combine(mediaFolder, keyed);
                }
                catch { /* fall through to the video's own folder */ }
            }
            try
            {
                var beside = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(videoFile))!, "VellaVia audio");
                Directory.CreateDirectory(beside);
                // CreateDirectory succeeds on an existing read-only folder, so a real file write
                // is the test. Any failure falls through to local app data.
                var probe = Path.Combine(beside, ".write-test");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                // Beside the video the name carries no id but keeps the video's extension, because
                // that folder only holds audio for videos in that same folder.
                return Path.Combine(beside, Path.GetFileName(videoFile) + ".wav");
            }
            catch
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "VellaVia", "Extracted audio");
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, keyed);
            }
        }

        /// <summary>A short, run-to-run stable id for a path (32-bit FNV-1a over the lower-cased
        /// text, as 8 hex digits).</summary>
        private static string StableId(string text)
        {
            uint hash = 2166136261u;
            // Lower-casing gives paths that differ only in case the same id. unchecked lets the
            // multiply wrap modulo 2^32.
            foreach (var ch in text.ToLowerInvariant())
                hash = unchecked((hash ^ ch) * 16777619u);
            return hash.ToString("x8");
        }

        /// <summary>Extract the audio track to a WAV, written to a temp name and then moved into
        /// place, so a failure never leaves a half-written file at the target. Tries ffmpeg first
        /// when it's available; Media Foundation is the fallback.</summary>
        private static void ExtractAudio(string videoFile, string target)
        {
            var ffmpeg = FindFfmpeg();
            string? ffmpegFailure = null;
            if (ffmpeg != null)
            {
                // On success, Media Foundation is never tried. On failure, the message is kept in
                // case Media Foundation fails too.
                try { ExtractWithFfmpeg(ffmpeg, videoFile, target); return; }
                catch (Exception ex) { ffmpegFailure = ex.Message; }
            }

            // Writing to ".part" and then moving means an interrupted write never leaves a
            // truncated WAV under the target name. PrepareAsync's timestamp check would otherwise
            // accept such a file.
            var progress = target + ".part";
            try
            {
                using var source = new MediaFoundationReader(videoFile);
                WaveFileWriter.CreateWaveFile(progress, source);
                File.Move(progress, target, overwrite: true);
            }
            catch (Exception ex)
            {
                TryDelete(progress);
                if (ffmpegFailure != null)
                    throw new InvalidOperationException(ffmpegFailure);
                throw new InvalidOperationException($"Windows can't read the audio in this video ({ex.Message}).\r\nInstall ffmpeg and set it in Settings → Media, then try again.");
            }
        }

        private static void ExtractWithFfmpeg(string ffmpeg, string videoFile, string target)
        {
            var progress = target + ".part";
            var psi = new ProcessStartInfo(ffmpeg)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true
            };
            foreach (var arg in new[] { "-y", "-hide_banner", "-loglevel", "error", "-i", videoFile,
                "-vn", "-acodec", "pcm_s16le", "-f", "wav", progress })
                psi.ArgumentList.Add(arg);
            using (var proc = Process.Start(psi)!)
            {
                var stderr = proc.StandardError.ReadToEnd();
                proc.WaitForExit();
                // Exit code 0 alone isn't taken as success; the .part file must exist too.
                if (proc.ExitCode != 0 || !File.Exists(progress))
                {
                    TryDelete(progress);
                    throw new InvalidOperationException("ffmpeg couldn't extract the audio: " + (stderr ?? "").Trim());
                }
            }
            File.Move(progress, target, overwrite: true);
        }

        private static void TryDelete(string fileName)
        {
            try { if (File.Exists(fileName)) File.Delete(fileName); }
            catch { /* best effort — a leftover file in use gets cleaned on the next attempt */ }
        }

        /// <summary>Find ffmpeg: the path chosen in Settings, then next to the app, then anywhere on PATH.</summary>
        public static string? FindFfmpeg()
        {
            var chosen = AppSettings.Current.FfmpegPath;
            if (!string.IsNullOrWhiteSpace(chosen))
            {
                // The setting may name the exe itself or the folder that holds it.
                if (File.Exists(chosen)) return chosen;
                var inFolder = Path.Combine(chosen, "ffmpeg.exe");
                if (File.Exists(inFolder)) return inFolder;
            }
            var beside = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
            if (File.Exists(beside)) return beside;
            foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(Path.PathSeparator, StringSplitOptions.None))
            {
                try
                {
                    // Blank entries are skipped and surrounding quotes stripped. An entry that
                    // makes Path.Combine throw is ignored.
                    if (folder.Trim().Length == 0) continue;
                    var path = Path.Combine(folder.Trim().Trim('"'), "ffmpeg.exe");
                    if (File.Exists(path)) return path;
                }
                catch { /* malformed PATH entries are skipped */ }
            }
            return null;
        }
    }
}
