using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Forms;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NAudio.MediaFoundation;

namespace VellaVia
{
    /// <summary>Exporting a cue's audio. Export uses the whole file from the start (times relative
    /// to the file, markers included) through the same shaped engine as playback, so what's
    /// saved is what the cue plays. Convert makes a straight copy of the whole original audio
    /// file in the chosen format — the file, not just this cue's trim window.</summary>
    public static class CueExport
    {
        public const string RenderSuffix = " (Rendered)";

        public static string Extension(ExportFormat format)
        {
            switch (format)
            {
                case ExportFormat.Mp3: return ".mp3";
                case ExportFormat.M4a: return ".m4a";
                case ExportFormat.Wma: return ".wma";
                case ExportFormat.Flac: return ".flac";
                // Wav16 and Wav24 both fall through to ".wav".
                default: return ".wav";
            }
        }

        public static string Describe(ExportFormat format)
        {
            switch (format)
            {
                case ExportFormat.Wav16: return "WAV (16-bit)";
                case ExportFormat.Wav24: return "WAV (24-bit)";
                case ExportFormat.Mp3: return "MP3 (320 kbps)";
                case ExportFormat.M4a: return "M4A / AAC (256 kbps)";
                case ExportFormat.Wma: return "WMA (192 kbps)";
                // Flac is the only format left for the default case.
                default: return "FLAC (lossless, needs ffmpeg)";
            }
        }

        /// <summary>Where exports and renders go: the media folder from Settings, or Documents\VellaVia exports.</summary>
        public static string ExportFolder()
        {
            var folder = AppSettings.Current.MediaFolder;
            // A blank setting falls back to Documents. CreateDirectory does nothing when the
            // folder already exists.
            if (string.IsNullOrWhiteSpace(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "VellaVia exports");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>The cue's resolved speed as a percentage (50–200, 100 = normal) — what the cue
        /// will actually play at, after speed-pitch links and the feature lock.</summary>
        public static double SpeedPctFor(CueItem item)
        {
            var fx = item.Effects;
            if (fx == null || fx.BypassAll || fx.Speed == null || !fx.Speed.Enabled || !Features.Effects) return 100;
            // The speed is clamped to 50–200. Anything within half a percent of 100 counts as
            // normal (99.6 → 100), so there is no stretch and no "% speed" tag.
            var pct = Math.Max(50, Math.Min(200, fx.Speed.SpeedPct));
            return Math.Abs(pct - 100) < 0.5 ? 100 : pct;
        }

        /// <summary>The new button/cue's name at a rendered speed (a "(Rendered · 50% speed)"
        /// tag, so the render is recognisable later).</summary>
        public static string RenderedName(string name, double speedPct = 100)
        {
            var baseName = string.IsNullOrWhiteSpace(name) ? "Cue" : name.Trim();
            // At normal speed " (Rendered)" is added only once. Re-rendering "Intro (Rendered)"
            // keeps that name, and the file name is numbered instead.
            if (Math.Abs(speedPct - 100) < 0.5)
                return baseName.EndsWith(RenderSuffix.Trim(), StringComparison.OrdinalIgnoreCase) ? baseName : baseName + RenderSuffix;
            // Keep 200% and 50% as distinct renders of the same cue.
            if (baseName.EndsWith(RenderSuffix.Trim(), StringComparison.OrdinalIgnoreCase))
                baseName = baseName[..^RenderSuffix.Trim().Length].TrimEnd();
            // {speedPct:0} rounds, so 66.67 appears as "67% speed".
            return baseName + $" (Rendered · {speedPct:0}% speed)";
        }

        public static bool ConfirmSpeedRender(IWin32Window owner, CueItem item, bool isQuickHit)
        {
            var pct = SpeedPctFor(item);
            var where = isQuickHit
                ? "as a new quick-hit button on the same page"
                : "to the cue list right below this cue";
            // True only for the "render" choice. Cancel, or closing the dialog, returns false.
            return StageDialog.Ask(owner, "Render with speed",
                $"Render \"{item.DisplayName}\" at {pct:0}% speed?",
                $"This makes a NEW audio file, {(pct < 100 ? "slower" : "faster")} than the original ({pct:0}% speed, same pitch), " +
                $"and adds it {where} as \"{RenderedName(item.DisplayName, pct)}\".\r\n\r\nALL of this cue's trims, fades, volume, pan, keyframes and effects are built into the new file.\r\n\r\nThe original cue and its audio file aren't changed.",
                DialogTone.Info,
                new[]
                {
                    new DialogChoice("render", $"Render at {pct:0}%", ChoiceStyle.Go) { IsDefault = true },
                    new DialogChoice("cancel", "Cancel", ChoiceStyle.Cancel) { IsCancel = true }
                }).Key == "render";
        }

        /// <summary>Render a cue to a file in the chosen format that matches what it plays:
        /// keyframes, fades, volume, effects and speed, so the rendered file sounds like the cue.
        /// The source file isn't changed. Returns the exported file's path.</summary>
        public static async Task<string> ExportAsync(CueItem item, ExportFormat format)
        {
            if (!Features.Export)
                throw new InvalidOperationException(Features.LockedText("Render", Edition.Pro));
            if (item.IsEmpty) throw new InvalidOperationException("This cue has no audio file to export.");
            // The render reads only this snapshot, taken before the background task starts.
            var snapshot = item.Clone();
            var folder = ExportFolder();
            // The name uses the snapshot's resolved speed, so it matches what is rendered.
            // UniqueName appends " (2)", " (3)" and so on, so an earlier export is never
            // overwritten.
            var target = UniqueName(folder, SafeName(RenderedName(snapshot.DisplayName, SpeedPctFor(snapshot))), Extension(format));
            await Task.Run(() => Render(snapshot, format, target));
            return target;
        }

        /// <summary>Renders the cue through the chain it plays through, from the start of its
        /// file, then writes it out.</summary>
        private static void Render(CueItem item, ExportFormat format, string target)
        {
            Encode(() =>
            {
                // The cue's whole audio file from 0: its trim, markers and effects, with times
                // relative to the file.
                var parts = CueChain.Build(item, new MasterBus(), DuckRole.Preview, 0, 1, false);
                ISampleProvider output = parts.Output;
                // Speed is applied last, as a pitch-preserving stretch of the finished chain.
                var speed = SpeedPctFor(item);
                // SpeedPctFor snaps near-normal values to exactly 100, so an exact comparison is
                // enough here.
                if (speed != 100)
                {
                    // TimeStretchProvider's constructor throws for anything but two channels. Mono
                    // is upmixed; more than two channels is refused with a message the user can
                    // act on.
                    if (output.WaveFormat.Channels == 1) output = new MonoToStereoSampleProvider(output);
                    if (output.WaveFormat.Channels != 2)
                        throw new InvalidOperationException("Speed can only be rendered in stereo. Set this cue's output to stereo first.");
                    // SpeedPct is a percentage and Speed is a ratio: 150% → 1.5.
                    output = new TimeStretchProvider(output) { Speed = speed / 100.0 };
                }
                // The chain's source goes back to Encode, which disposes it once writing finishes
                // or fails.
                return (output, (IDisposable)parts.Source);
            }, format, target);
        }

        public static string ConvertedName(string name, ExportFormat format)
        {
            var baseName = string.IsNullOrWhiteSpace(name) ? "Cue" : name.Trim();
            var tag = " (" + Extension(format).TrimStart('.').ToUpperInvariant() + ")";
            return baseName.EndsWith(tag, StringComparison.OrdinalIgnoreCase) ? baseName : baseName + tag;
        }

        /// <summary>Convert a cue's ORIGINAL audio file — the whole file, not just the trimmed
        /// window — into a same-quality copy in another format, saved in the export folder. The
        /// cue itself (its own file, name and settings) is untouched; the caller can offer to add
        /// the new file as a new button of its own. Returns the converted file's path.</summary>
        public static async Task<string> ConvertAsync(CueItem item, ExportFormat format)
        {
            if (!Features.Export)
                throw new InvalidOperationException(Features.LockedText("Convert", Edition.Pro));
            if (item.IsEmpty) throw new InvalidOperationException("This cue has no audio file to convert.");
            var source = item.FilePath;
            // This check runs before anything is created in the export folder.
            if (!File.Exists(source)) throw new FileNotFoundException("The audio file can't be found: " + source);

            var folder = ExportFolder();
            var target = UniqueName(folder, SafeName(ConvertedName(item.DisplayName, format)), Extension(format));
            await Task.Run(() => Encode(() =>
            {
                // Convert skips the cue chain entirely: only the reader is used, so no trim,
                // fades, volume or effects are applied.
                var source2 = new ExactAudioReader(source);
                return ((ISampleProvider)source2, (IDisposable)source2);
            }, format, target));
            return target;
        }

        private static void Encode(Func<(ISampleProvider output, IDisposable source)> openAudio, ExportFormat format, string target)
        {
            // openAudio can run twice, here and again for the ffmpeg fallback. Each call must
            // build a new, unread chain.
            var (output, source) = openAudio();
            try
            {
                switch (format)
                {
                    case ExportFormat.Wav16:
                        // Float samples are converted to 16-bit as they are written.
                        WaveFileWriter.CreateWaveFile16(target, output);
                        break;
                    case ExportFormat.Wav24:
                        WaveFileWriter.CreateWaveFile(target, new SampleToWaveProvider24(output));
                        break;
                    case ExportFormat.Flac:
                        EncodeWithFfmpeg(output, target, "flac");
                        break;
                    default:
                        // The compressed formats are encoded by Windows Media Foundation, which
                        // only accepts the common CD/ media sample rates — resample anything else.
                        if (output.WaveFormat.SampleRate != 44100 && output.WaveFormat.SampleRate != 48000)
                            output = new WdlResamplingSampleProvider(output, 48000);
                        try
                        {
                            MediaFoundationApi.Startup();
                            // The Media Foundation encoders are fed 16-bit PCM.
                            var waveProvider = output.ToWaveProvider16();
                            switch (format)
                            {
                                case ExportFormat.Mp3: MediaFoundationEncoder.EncodeToMp3(waveProvider, target, 320000); break;
                                case ExportFormat.M4a: MediaFoundationEncoder.EncodeToAac(waveProvider, target, 256000); break;
                                default: MediaFoundationEncoder.EncodeToWma(waveProvider, target, 192000); break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Windows' encoders aren't on every PC: fall back to ffmpeg when it's available.
                            if (File.Exists(target)) File.Delete(target);
                            if (MediaImport.FindFfmpeg() == null)
                                throw new InvalidOperationException($"Windows couldn't encode {Describe(format)} ({ex.Message}). Installing ffmpeg (Settings → Media) also works.");
                            // Reopen the source fresh — the first attempt may have consumed it.
                            var (source2, disposable2) = openAudio();
                            try
                            {
                                // Codec names as ffmpeg knows them. Anything other than M4A or MP3
                                // reaching here is WMA, encoded with wmav2.
                                var codec = format == ExportFormat.M4a ? "aac" : format == ExportFormat.Mp3 ? "libmp3lame" : "wmav2";
                                // This second chain is not resampled; the 44100/48000 rule above
                                // applies only to the Media Foundation path.
                                EncodeWithFfmpeg(source2, target, codec);
                            }
                            finally { disposable2.Dispose(); }
                        }
                        break;
                }
            }
            finally { source.Dispose(); }
        }

        private static void EncodeWithFfmpeg(ISampleProvider output, string target, string codec)
        {
            string ffmpeg = MediaImport.FindFfmpeg();
            if (ffmpeg == null) throw new InvalidOperationException("This format needs ffmpeg. Set it in Settings → Media.");
            // A GUID-based temp name, so encodes running at the same time don't share an
            // intermediate file.
            var temp = Path.Combine(Path.GetTempPath(), "vellavia-" + Guid.NewGuid().ToString("N") + ".wav");
            try
            {
                // ffmpeg's input is always this 16-bit WAV, so every ffmpeg output, FLAC included,
                // starts from 16-bit audio.
                WaveFileWriter.CreateWaveFile16(temp, output);
                var psi = new ProcessStartInfo(ffmpeg)
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true
                };
                foreach (var arg in new[] { "-y", "-hide_banner", "-loglevel", "error", "-i", temp,
                    "-c:a", codec, "-b:a", "256k", target })
                    psi.ArgumentList.Add(arg);
                using var proc = Process.Start(psi)!;
                // Stderr is drained to the end before waiting, so ffmpeg can't stall on a full
                // pipe while this thread waits for it to exit.
                var stderr = proc.StandardError.ReadToEnd();
                proc.WaitForExit();
                // A non-zero exit code is reported together with ffmpeg's own error text.
                if (proc.ExitCode != 0) throw new InvalidOperationException("ffmpeg couldn't encode the file: " + stderr.Trim());
            }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { /* best effort */ } }
        }

        /// <summary>After a successful render/convert, asks whether to also add the new file as a
        /// button of its own, on the quick-hit pad or the cue list as appropriate. Returns true to
        /// add it. "Show in folder" points Explorer at the file and leaves the dialog open.</summary>
        public static bool AskToAdd(IWin32Window owner, string saved, bool isQuickHit, bool converted = false)
        {
            var where = isQuickHit ? "quick hits" : "cue list";
            // KeepOpen lets the user open Explorer and still choose Add or Don't add afterwards.
            var showFolder = new DialogChoice("show", "Show in folder", ChoiceStyle.Normal)
            {
                KeepOpen = true,
                OnClick = () => Process.Start("explorer.exe", "/select,\"" + saved + "\"")
            };
            var verb = converted ? "Convert" : "Render";
            var body = (converted ? "Converted \"" : "Rendered \"") + Path.GetFileName(saved) + "\"";
            var reset = converted
                ? "It's the whole original audio in the new format, so the new one starts with default settings."
                : "The trim, fades, keyframes and effects are already built into the file, so the new one starts with those reset.";
            return StageDialog.Ask(owner, verb, body,
                $"Saved in {Path.GetDirectoryName(saved)}\r\n\r\n" +
                $"Add it to the {where} as a new {(isQuickHit ? "button" : "cue")}? " + reset,
                DialogTone.Info,
                new[]
                {
                    showFolder,
                    new DialogChoice("skip", "Don't add", ChoiceStyle.Danger) { IsCancel = true },
                    new DialogChoice("add", "Add to the " + where, ChoiceStyle.Go) { IsDefault = true }
                }).Key == "add";
        }

        private static string SafeName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            // Every invalid file-name character becomes '_': "Act 1: Intro" → "Act 1_ Intro".
            // Null, or a name that is empty after trimming, becomes "cue".
            var clean = new string((name ?? "cue").Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
            return clean.Length > 0 ? clean : "cue";
        }

        private static string UniqueName(string folder, string baseName, string ext)
        {
            var path = Path.Combine(folder, baseName + ext);
            var n = 2;
            // Numbering starts at 2: "Song.mp3", then "Song (2).mp3", "Song (3).mp3".
            while (File.Exists(path))
            {
                path = Path.Combine(folder, $"{baseName} ({n}){ext}");
                n++;
            }
            return path;
        }
    }
}
