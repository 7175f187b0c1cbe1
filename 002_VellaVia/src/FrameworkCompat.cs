using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace VellaVia;

/// <summary>The DPI modes of newer Windows Forms (only SystemAware is acted on here).</summary>
public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

/// <summary>
/// The few newer framework members the Windows program uses that .NET Framework 4.8 lacks and
/// Polyfill doesn't give.
/// </summary>
internal static class FrameworkCompat
{
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(Environment)
    {
        /// <summary>Milliseconds on a monotonic clock, as TickCount64 is on newer frameworks.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(Application)
    {
        /// <summary>Makes the process DPI-aware (SystemAware) before the first window is made; true when it took.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => mode != HighDpiMode.SystemAware || SetProcessDPIAware();
    }

    extension(TextBox box)
    {
        /// <summary>Grey hint text shown while the box is empty (the cue banner), sent again whenever the handle is made.</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out string? text) ? text : "";
            set
            {
                bool first = !Placeholders.TryGetValue(box, out _);
                Placeholders.Remove(box);
                Placeholders.Add(box, value ?? "");
                if (first) box.HandleCreated += (_, _) => SendCueBanner(box);
                if (box.IsHandleCreated) SendCueBanner(box);
            }
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>The folder the dialog opens on (SelectedPath on this framework).</summary>
        public string InitialDirectory
        {
            get => dialog.SelectedPath;
            set => dialog.SelectedPath = value;
        }

        /// <summary>This framework's folder dialog always shows the description inside the dialog; setting this changes nothing.</summary>
        public bool UseDescriptionForTitle
        {
            get => false;
            set { }
        }
    }

    private const int EM_SETCUEBANNER = 0x1501;

    private static void SendCueBanner(TextBox box) => SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, box.PlaceholderText);

    [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();
}

/// <summary>
/// Control.DeviceDpi and Control.LogicalToDeviceUnits for Mono, whose Windows Forms lacks them: a
/// non-Windows build points the program's calls here (MonoDpi.targets). Every control is at the
/// screen's DPI, as in the program's system-aware DPI mode.
/// </summary>
internal static class MonoDpi
{
    private static int _dpi;

    public static int get_DeviceDpi(Control control)
    {
        if (_dpi == 0)
        {
            // The screen's DPI, read once; 96 when there is no screen to ask.
            try { using Graphics g = Graphics.FromHwnd(IntPtr.Zero); _dpi = (int)Math.Round(g.DpiX); }
            catch { }
            if (_dpi <= 0) _dpi = 96;
        }
        return _dpi;
    }

    public static int LogicalToDeviceUnits(Control control, int value) => (int)Math.Round(value * get_DeviceDpi(control) / 96.0);

    public static Size LogicalToDeviceUnits(Control control, Size value)
        => new(LogicalToDeviceUnits(control, value.Width), LogicalToDeviceUnits(control, value.Height));
}
