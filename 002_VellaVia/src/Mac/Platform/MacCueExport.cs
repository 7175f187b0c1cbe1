using System.Diagnostics;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace VellaVia.Mac.Platform;

/// <summary>The file formats a cue can be rendered or converted to.</summary>
public enum MacExportFormat { Wav16, Wav24, Aiff, M4a, AppleLossless, Flac, Mp3 }

/// <summary>
/// Render (the cue as it plays: trim, fades, keyframes, effects and speed, through the same
/// <see cref="CueChain"/> as playback) or convert (the whole original file, untouched) a cue to a
/// new file in the exports folder. WAV and AIFF are written here; the compressed formats by
/// macOS's afconvert, or by ffmpeg where afconvert isn't there (and always for MP3).
/// </summary>
public static class MacCueExport
{
    public static IReadOnlyList<MacExportFormat> All { get; } = Enum.GetValues<MacExportFormat>();

    public static string Describe(MacExportFormat format) => format switch
    {
        MacExportFormat.Wav16 => "WAV (16-bit)",
        MacExportFormat.Wav24 => "WAV (24-bit)",
        MacExportFormat.Aiff => "AIFF (16-bit)",
        MacExportFormat.M4a => "M4A / AAC (256 kbps)",
        MacExportFormat.AppleLossless => "Apple Lossless (M4A)",
        MacExportFormat.Flac => "FLAC (lossless)",
        _ => "MP3 (320 kbps, needs ffmpeg)",
    };

    private static string Extension(MacExportFormat format) => format switch
    {
        MacExportFormat.Aiff => ".aiff",
        MacExportFormat.M4a or MacExportFormat.AppleLossless => ".m4a",
        MacExportFormat.Flac => ".flac",
        MacExportFormat.Mp3 => ".mp3",
        _ => ".wav",
    };

    /// <summary>ffmpeg: the one chosen in Settings → Media (the program or its folder), then the
    /// usual places and the PATH. Null when there's none.</summary>
    public static string? FindFfmpeg()
    {
        var chosen = AppSettings.Current.FfmpegPath;
        var places = new List<string>();
        if (!string.IsNullOrWhiteSpace(chosen)) places.AddRange(new[] { chosen, Path.Combine(chosen, "ffmpeg") });
        places.Add(Path.Combine(AppContext.BaseDirectory, "ffmpeg"));
        places.AddRange(new[] { "/opt/homebrew/bin/ffmpeg", "/usr/local/bin/ffmpeg" });
        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            places.Add(Path.Combine(folder.Trim('"'), "ffmpeg"));
        return places.FirstOrDefault(File.Exists);
    }

    /// <summary>Renders the cue from the start of its file as it plays; returns the new file.</summary>
    public static async Task<string> RenderAsync(CueItem item, MacExportFormat format)
    {
        if (!Features.Export) throw new InvalidOperationException(Features.LockedText("Render", Edition.Pro));
        if (item.IsEmpty) throw new InvalidOperationException("This cue has no audio file to export.");
        var snapshot = item.Clone();
        double speed = CueExportNames.SpeedPctFor(snapshot);
        var target = UniqueName(SafeName(CueExportNames.RenderedName(snapshot.DisplayName, speed)), Extension(format));
        await Task.Run(() => Encode(() =>
        {
            // No ducking and no peak report: the render is nobody's voice.
            var chain = CueChain.Build(snapshot, new MasterBus(), DuckRole.Preview, 0, 1, false);
            ISampleProvider output = chain.Output;
            if (speed != 100)
            {
                if (output.WaveFormat.Channels == 1) output = new MonoToStereoSampleProvider(output);
                if (output.WaveFormat.Channels != 2)
                {
                    (chain.Source as IDisposable)?.Dispose();
                    throw new InvalidOperationException("Speed can only be rendered in stereo. Set this cue's output to stereo first.");
                }
                output = new TimeStretchProvider(output) { Speed = speed / 100.0 };
            }
            return (output, chain.Source as IDisposable);
        }, format, target));
        return target;
    }

    /// <summary>Copies the cue's whole original file into the format; returns the new file.</summary>
    public static async Task<string> ConvertAsync(CueItem item, MacExportFormat format)
    {
        if (!Features.Export) throw new InvalidOperationException(Features.LockedText("Convert", Edition.Pro));
        if (item.IsEmpty) throw new InvalidOperationException("This cue has no audio file to convert.");
        var source = item.FilePath!;
        if (!File.Exists(source)) throw new FileNotFoundException("The audio file can't be found: " + source);
        var target = UniqueName(SafeName(CueExportNames.ConvertedName(item.DisplayName, Extension(format))), Extension(format));
        await Task.Run(() => Encode(() =>
        {
            var reader = new ExactAudioReader(source);
            return (reader, reader);
        }, format, target));
        return target;
    }

    private static void Encode(Func<(ISampleProvider Output, IDisposable? Source)> open, MacExportFormat format, string target)
    {
        var (output, source) = open();
        try
        {
            switch (format)
            {
                case MacExportFormat.Wav16: WaveFileWriter.CreateWaveFile16(target, output); return;
                case MacExportFormat.Wav24: WaveFileWriter.CreateWaveFile(target, new SampleToWaveProvider24(output)); return;
                case MacExportFormat.Aiff:
                    var pcm = new SampleToWaveProvider16(output);
                    using (var aiff = new AiffFileWriter(target, pcm.WaveFormat))
                    {
                        var buf = new byte[pcm.WaveFormat.AverageBytesPerSecond];
                        for (int n; (n = pcm.Read(buf, 0, buf.Length)) > 0;) aiff.Write(buf, 0, n);
                    }
                    return;
            }
            // The compressed formats are encoded from a 24-bit WAV made first.
            var temp = Path.Combine(Path.GetTempPath(), "vellavia-" + Guid.NewGuid().ToString("N") + ".wav");
            try
            {
                WaveFileWriter.CreateWaveFile(temp, new SampleToWaveProvider24(output));
                const string afconvert = "/usr/bin/afconvert";
                if (format != MacExportFormat.Mp3 && File.Exists(afconvert))
                    Run(afconvert, (format switch
                    {
                        MacExportFormat.M4a => new[] { "-f", "m4af", "-d", "aac", "-b", "256000" },
                        MacExportFormat.AppleLossless => new[] { "-f", "m4af", "-d", "alac" },
                        _ => new[] { "-f", "flac", "-d", "flac" },
                    }).Append(temp).Append(target));
                else
                    Run(FindFfmpeg() ?? throw new InvalidOperationException(Describe(format) + " needs ffmpeg. Install it (brew install ffmpeg) or choose it in Settings → Media."),
                        new[] { "-y", "-hide_banner", "-loglevel", "error", "-i", temp }.Concat(format switch
                        {
                            MacExportFormat.M4a => new[] { "-c:a", "aac", "-b:a", "256k" },
                            MacExportFormat.AppleLossless => new[] { "-c:a", "alac" },
                            MacExportFormat.Flac => new[] { "-c:a", "flac" },
                            _ => new[] { "-c:a", "libmp3lame", "-b:a", "320k" },
                        }).Append(target));
            }
            finally { try { File.Delete(temp); } catch { } }
        }
        catch
        {
            try { File.Delete(target); } catch { }
            throw;
        }
        finally { source?.Dispose(); }
    }

    /// <summary>Runs an encoder to its end; its error text becomes the exception's.</summary>
    private static void Run(string program, IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var proc = Process.Start(psi)!;
        proc.StandardOutput.ReadToEndAsync();
        var errors = proc.StandardError.ReadToEnd();
        proc.WaitForExit();
        if (proc.ExitCode != 0) throw new InvalidOperationException(Path.GetFileName(program) + " couldn't encode the file: " + errors.Trim());
    }

    /// <summary>Where exports go: the media folder from Settings, or Documents/VellaVia exports.</summary>
    private static string UniqueName(string baseName, string ext)
    {
        var folder = AppSettings.Current.MediaFolder;
        if (string.IsNullOrWhiteSpace(folder))
            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "VellaVia exports");
        Directory.CreateDirectory(folder);
        // "Song.mp3", then "Song (2).mp3", "Song (3).mp3": an earlier export is never overwritten.
        var path = Path.Combine(folder, baseName + ext);
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{baseName} ({n}){ext}");
        return path;
    }

    private static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string(name.Select(c => invalid.Contains(c) || c == ':' ? '_' : c).ToArray()).Trim();
        return clean.Length > 0 ? clean : "cue";
    }
}
