using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using NAudio.Wave;

namespace VellaVia;

public static class Program
{
    /// <summary>Optional startup document, given as a command-line argument.</summary>
    public static string? StartupFile { get; set; }

    /// <summary>Recovery data found by the last session that didn't close cleanly
    /// (null if it closed cleanly or recovery was disabled).</summary>
    public static RecoveryInfo? LastSessionCrashed { get; set; }

    /// <summary>The app icon used for the window and the taskbar.</summary>
    private static Icon? _appIcon;
    public static Icon? AppIcon
    {
        get
        {
            // The embedded icon is tried first, then the executable's associated icon. A null
            // result is attempted again on the next read.
            if (_appIcon == null)
            {
                try
                {
                    using Stream? s = typeof(Program).Assembly.GetManifestResourceStream("VellaVia.ico");
                    if (s != null) _appIcon = new Icon(s);
                }
                catch { }
                if (_appIcon == null)
                {
                    try { _appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
                }
            }
            return _appIcon;
        }
    }

    /// <summary>The standalone logo (transparent background) used for the splash.</summary>
    private static Bitmap? _appMark;
    /// <summary>
    /// Set before loading, so a missing or broken logo is tried only once.
    /// </summary>
    private static bool _appMarkTried;
    public static Bitmap? AppMark
    {
        get
        {
            if (!_appMarkTried)
            {
                _appMarkTried = true;
                try
                {
                    using Stream? s = typeof(Program).Assembly.GetManifestResourceStream("VellaViaMark.png");
                    // The bitmap is copied because a GDI+ Bitmap built from a stream needs that
                    // stream for its lifetime. The copy lets the stream be disposed.
                    if (s != null) { using Bitmap src = new(s); _appMark = new Bitmap(src); }
                }
                catch { }
            }
            return _appMark;
        }
    }

    /// <summary>Runs the high-priority playback engine in this process.</summary>
    public static void RunEngine() => EngineMain();

    /// <summary>Engine startup: audio platform, high process priority, settings and licence, then the engine host's loop.</summary>
    private static void EngineMain()
    {
        Log.Tag = "[ENGINE] ";
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Error("Playback engine: fatal error.", e.ExceptionObject as Exception);
        // Routes UI-thread exceptions to ThreadException rather than ending the process. This has
        // to be set before any control is created.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Log.Error("Playback engine: error.", e.Exception);

        AudioPlatform.Outputs = new WindowsAudioOutputs();
        AudioPlatform.OpenOtherFormat = f => new AudioFileReader(f);
        // Raising the priority can fail without the right privileges; the engine then runs at
        // normal priority.
        try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High; }
        catch { }
        System.Runtime.GCSettings.LatencyMode = System.Runtime.GCLatencyMode.SustainedLowLatency;
        AppSettings.Current = AppSettings.Load();
        try { Licensing.Apply(AppSettings.Current.LicenseKey, AppSettings.Current.LicenseActivation); }
        catch (Exception ex) { Log.Warn("Playback engine: the license couldn't be read.", ex); }
        // EngineHost ends the engine by posting ExitThread to this thread's context.
        var sync = new WindowsFormsSynchronizationContext();
        System.Threading.SynchronizationContext.SetSynchronizationContext(sync);
        var context = new ApplicationContext();
        // If the host fails to start, the method returns without a message loop and without the
        // closing Configure call.
        if (!new EngineHost(sync, ConfigureEngineAudio,
                          () => sync.Post(_ => context.ExitThread(), null)).Start())
            return;
        Application.Run(context);
        // Close the audio graph before exiting.
        try { AudioSystem.Configure(AudioBackend.Engine, "", 0, SpeakerLayout.Stereo); } catch { }
        Log.Info("Playback engine closed.");
    }

    // ---- engine audio control ----------------------
    private static string? _engineAudioOpened;

    /// <summary>Opens the audio graph from the devices and layout in settings.
    /// Returns null when the running graph already matches them.</summary>
    private static string? ConfigureEngineAudio()
    {
        AppSettings s = AppSettings.Current;
        // Without the surround feature, the saved layout is ignored and stereo is forced.
        SpeakerLayout layout = Features.Surround ? s.OutputLayout : SpeakerLayout.Stereo;
        // Nothing audio-relevant changed → keep the running graph.
        string signature = string.Join("|", s.AudioBackend, s.AudioDeviceKey, s.AudioBufferMs, layout);
        // The graph is reopened even when the signature matches if there is no main bus.
        if (signature == _engineAudioOpened && AudioSystem.MainBus != null) return null;
        // The active layout is set before the graph is built for it.
        Speakers.ActiveLayout = layout;
        string? result = AudioSystem.Configure(s.AudioBackend, s.AudioDeviceKey, s.AudioBufferMs, layout);
        // The signature is recorded whatever Configure returns. The same settings then aren't
        // reopened while a main bus exists.
        _engineAudioOpened = signature;
        return result;
    }

    [STAThread]
    public static void Main(string[] args)
    {
        // Background playback engine: launched with "--engine".
        if (args != null && Array.Exists(args, a => a == "--engine")) { EngineMain(); return; }

        // These calls must come before the first form is created, or Windows Forms throws.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += OnUiThreadException;
        AppDomain.CurrentDomain.UnhandledException += OnFatalException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        // System-aware DPI: rendered at the primary monitor's scale.
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Runs before settings are loaded, so Load reads from the moved folder.
        MoveOldDataFolders();
        // Wire Core's platform services.
        AudioPlatform.Outputs = new WindowsAudioOutputs();
        AudioPlatform.OpenOtherFormat = f => new AudioFileReader(f);
        KeyText.Describer = key => KeyMap.Describe(KeyCodes.ToKeys(key));
        try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal; }
        catch (Exception ex) { Log.Warn("The process priority couldn't be raised.", ex); }
        // Keep garbage-collection pauses short during playback.
        System.Runtime.GCSettings.LatencyMode = System.Runtime.GCLatencyMode.SustainedLowLatency;
        Log.Info($"VellaVia {typeof(Program).Assembly.GetName().Version} starting " +
                 $"({Environment.OSVersion}, {(Environment.Is64BitProcess ? "64" : "32")}-bit).");
        LastSessionCrashed = Recovery.BeginSession();
        // Only the first argument is used, and only when it names an existing file.
        if (args != null && args.Length > 0 && System.IO.File.Exists(args[0])) StartupFile = args[0];
        // Settings are loaded up front: the splash and licensing both need them.
        AppSettings.Current = AppSettings.Load();
        Mailer.Vault = new DpapiVault();
        try
        {
            // A licensing exception also lands in this catch, and startup then continues without a
            // splash.
            Licensing.Apply(AppSettings.Current.LicenseKey, AppSettings.Current.LicenseActivation);
            _splash = new SplashForm();
            _splash.Show();
            // Refresh paints at once; the message loop isn't running until Application.Run.
            _splash.Refresh();
        }
        catch (Exception ex)
        {
            // Failing to draw a splash must never fail to start the app.
            Log.Warn("The splash screen couldn't be shown.", ex);
            _splash = null;
        }
        _main = new MainForm();
        Application.Run(_main);
    }

    private static MainForm? _main;

    private static SplashForm? _splash;

    /// <summary>Updates the splash's status line (no-op once it's gone).</summary>
    public static void SplashStatus(string text)
    {
        if (_splash is not null && !_splash.IsDisposed) _splash.Status = text;
    }

    /// <summary>Closes the splash the first time the main window is shown.</summary>
    public static void CloseSplash()
    {
        SplashForm? s = _splash;
        // Cleared first, so a second call closes nothing.
        _splash = null;
        if (s is null || s.IsDisposed) return;
        try { s.Close(); s.Dispose(); }
        catch (Exception ex) { Log.Warn("The splash screen couldn't be closed.", ex); }
    }

    private static void OnUiThreadException(object? sender, ThreadExceptionEventArgs e)
    {
        // A stray exception on the UI thread shouldn't kill the whole app — log it,
        // close the splash (so it can't be stranded on screen), and carry on.
        Log.Error("Unexpected error (caught; VellaVia carried on).", e.Exception);
        CloseSplash();
        // A failure while reporting must not throw again from inside the exception handler.
        try { if (_main is not null && !_main.IsDisposed) _main.ReportUnexpectedError(e.Exception); }
        catch { }
    }

    private static void OnFatalException(object sender, UnhandledExceptionEventArgs e)
    {
        // Logging only; this handler can't stop termination.
        Log.Error("Fatal error (terminating: " + e.IsTerminating + ").", e.ExceptionObject as Exception);
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.Warn("A background task failed.", e.Exception);
        // Marked observed once logged.
        e.SetObserved();
    }

    /// <summary>Brings data left behind by earlier names under "VellaVia", so
    /// upgrading never strands the settings and licence under a stale name's path.</summary>
    private static void MoveOldDataFolders()
    {
        foreach (Environment.SpecialFolder kind in new[]
            { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
        {
            // A failure for one folder kind is ignored, so the other is still tried.
            try
            {
                string root = Environment.GetFolderPath(kind);
                string target = Path.Combine(root, "VellaVia");
                // An existing target is never merged into or overwritten.
                if (Directory.Exists(target)) continue;
                foreach (string oldName in PlaylistDocument.OldDataFolderNames)
                {
                    string old = Path.Combine(root, oldName);
                    // The first old folder found is moved; any others are left in place.
                    if (Directory.Exists(old)) { Directory.Move(old, target); break; }
                }
                // Reached only when the target didn't exist at the start, so the recovery file is
                // renamed right after a move.
                string oldRec = Path.Combine(target, "Recovery", "recovery.stagecue");
                string newRec = Path.Combine(target, "Recovery", "recovery.vellavia");
                // An existing recovery.vellavia is never overwritten.
                if (File.Exists(oldRec) && !File.Exists(newRec)) File.Move(oldRec, newRec);
            }
            catch { }
        }
    }
}
