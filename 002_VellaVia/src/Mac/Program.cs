using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using NAudio.Wave;
using VellaVia.Mac.Platform;
using VellaVia.Mac.UI;

namespace VellaVia.Mac;

////////////////////////////////////////////////////////////////////////////////////////////////////
/// <summary>   A program. </summary>
////////////////////////////////////////////////////////////////////////////////////////////////////

public static class Program
{
    /// <summary>
    /// Null until Main or the engine's ConfigureAudio assigns it. Read it only after one of them
    /// has run.
    /// </summary>
    public static Audio.MacAudioBus AudioBus { get; private set; } = null!;

    /// <summary>   A file dragged onto the app before its window exists; the splash coming away takes
    ///             it. </summary>
    public static string? StartupFile { get; set; }

    /// <summary>   Main entry point. </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // The same executable is also the playback engine.
        if (args is not null && args.Contains("--engine")) { EngineMain(); return; }

        // Catch what our own event handlers don't: a crash that closes the process silently is
        // exactly the failure that can't normally be looked at afterwards.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Log.Error("Unhandled error (VellaVia is closing).", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Warn("A background task failed.", e.Exception);
            // Marking it observed keeps the failure from being escalated; the log entry is the
            // only trace of it.
            e.SetObserved();
        };
        // Don't let the CLR pack the heap tight after every little allocation: on the
        // AUHAL render threads that's a needless chance for the garbage collector to
        // interfere with live audio, and it does nothing for this app's object counts.
        GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
        Log.Info($"VellaVia {BuildInfo.Version} for Mac starting ({Environment.OSVersion}, {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}).");

        // A file dragged onto the app's icon before the window is up arrives as an argument.
        if (args is { Length: > 0 } && File.Exists(args[0])) StartupFile = args[0];
        // Console output, not Debug: Debug.WriteLine vanishes in a Release build.
        Console.WriteLine($"VellaVia {BuildInfo.Version} · Logs: {Log.Folder}");
        // This must come before the output bus is built: OutputChannels reads AppSettings.Current.
        AppSettings.Current = AppSettings.Load();
        Mailer.Vault = new MacKeychainVault();
        // A bad license is only logged, and startup continues.
        try { Licensing.Apply(AppSettings.Current.LicenseKey, AppSettings.Current.LicenseActivation); }
        catch (Exception ex) { Log.Warn("The license couldn't be read.", ex); }

        AudioBus = new Audio.MacAudioBus(AppSettings.Current.MacOutputDevice, OutputChannels());
        AudioPlatform.Outputs = new Audio.MacAudioOutputs(AudioBus);
        // Every compressed format macOS can decode opens here too (AAC/.m4a, and whatever the codec
        // packs add): the shared engines never name Core Audio.
        AudioPlatform.OpenOtherFormat = fileName => new Audio.MacAudioFileReader(fileName);
        KeyText.Describer = MacKeys.Describe;      // hotkey rims show “⌥⌘I” rather than the Windows key names

        try
        {
            // This blocks until the desktop lifetime ends. The finally block runs even if it
            // throws.
            global::Avalonia.ClassicDesktopStyleApplicationLifetimeExtensions
                  .StartWithClassicDesktopLifetime(BuildAvaloniaApp(), args ?? Array.Empty<string>());
        }
        finally
        {
            // Close the Core Audio device before the process exits so the audio hardware is
            // released cleanly (no hang, no leaked handles in the system).
            AudioBus.Dispose();
            Log.Info("VellaVia closed.");
        }
    }

    /// <summary>   Runs this process as the playback engine. </summary>
    static void EngineMain()
    {
        // This process now speaks for the designer: its log lines say so, and a crash is a crash
        // of the playback engine (the designer keeps its own log of the same event).
        Log.Tag = "[ENGINE] ";
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Log.Error("Playback engine: fatal error.", e.ExceptionObject as Exception);
        GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;   // no collections on the render threads
        AppSettings.Current = AppSettings.Load();

        try { Licensing.Apply(AppSettings.Current.LicenseKey, AppSettings.Current.LicenseActivation); }
        catch (Exception ex) { Log.Warn("Playback engine: the license couldn't be read.", ex); }
        AudioPlatform.OpenOtherFormat = fileName => new Audio.MacAudioFileReader(fileName);

        // Re-point the bus at the designer's chosen device (the engine keeps the shared bus across
        // sheets, and a hand-back can come with a different one). Same setup as Main, and the
        // failure text goes back to the designer exactly as a local one would have.
        string? ConfigureAudio()
        {
            // A null device becomes "", so an unset choice compares equal to a bus built for "".
            string uid = AppSettings.Current.MacOutputDevice ?? "";
            int channels = OutputChannels();
            // Unchanged device and channel count: the bus is kept, so playback isn't interrupted.
            // Null means no problem to report.
            if (AudioBus is not null && AudioBus.DeviceUid == uid && AudioBus.RequestedChannels == channels)
                return null;                        // already as the designer asked
            // The new bus is built and published before the old one is disposed, so Outputs never
            // points at a disposed bus.
            var previous = AudioBus;
            AudioBus = new Audio.MacAudioBus(uid, channels);
            AudioPlatform.Outputs = new Audio.MacAudioOutputs(AudioBus);   // meters and backends see the new bus
            Speakers.ActiveLayout = OutputLayout();
            previous?.Dispose();
            // Any non-null string is the failure text handed back to the designer.
            if (!AudioBus.IsOpen) return "No audio device: " + AudioBus.Description;
            return AudioBus.LayoutProblem;
        }

        var loop = new EngineLoop();                  // the engine's own thread becomes the UI thread
        // loop.Stop is the callback that ends the session and makes Run return.
        var host = new EngineHost(loop, ConfigureAudio, loop.Stop);
        // This is set before Start, so work awaited on this thread resumes through the loop rather
        // than the thread pool.
        SynchronizationContext.SetSynchronizationContext(loop);
        if (!host.Start()) return;                    // no designer: close quietly (the log says which)
        loop.Run();                                   // blocks here until the session ends for any reason

        // "?." is needed because AudioBus stays null if the designer never asked for audio.
        AudioBus?.Dispose();
        Log.Info("Playback engine closed.");
    }

    /// <summary>   Channels of the Mac output bus: stereo while surround is locked away or simply turned off. </summary>
    public static int OutputChannels() => Speakers.ChannelCount(OutputLayout());

    /// <summary>   The layout the output bus renders: stereo while the feature is locked away or switched off — the app then behaves exactly as before. </summary>
    public static SpeakerLayout OutputLayout() =>
        Features.Surround ? AppSettings.Current.OutputLayout : SpeakerLayout.Stereo;

    // ---- Mac-only switches (Settings → Mac section) ---------------------------

    /// <summary>   Point the output bus at another device at once: rendering pauses for the
    ///             instant the bus is rebuilt. </summary>
    public static void SwitchOutput(string? deviceUid)
    {
        // Same order as ConfigureAudio: publish the new bus first, then dispose the old one.
        var previous = AudioBus;
        AudioBus = new Audio.MacAudioBus(deviceUid, OutputChannels());
        AudioPlatform.Outputs = new Audio.MacAudioOutputs(AudioBus);
        previous?.Dispose();
        // The device switch stays in effect even if saving fails; only the stored choice is lost.
        AppSettings.Current.MacOutputDevice = deviceUid ?? "";
        try { AppSettings.Current.Save(); }
        catch (Exception ex) { Log.Warn("Couldn't save the output device.", ex); }
    }

    /// <summary>   Builds the Avalonia application. </summary>
    ///
    /// <returns>   The AppBuilder. </returns>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .LogToTrace();
}
