/*
 * Builds the Access page of the settings window, covering the designer password, the console-lock
 * PIN with its toggle for blocking the remote, and the recovery code. Each button runs a dialog
 * flow that changes AppSettings.Current and saves it at once. After an action, ShowAccess re-reads
 * those settings to refresh the state texts, button captions and enabled states, so the page shows
 * what is stored rather than a private copy. Changing an existing PIN, or removing one, first
 * requires the current PIN through CheckCurrentPinAsync.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaPath = Avalonia.Controls.Shapes.Path;

namespace VellaVia.Mac.UI;

public sealed partial class SettingsWindow : Window
{
    // Access (password lock)
    // Console lock: a PIN, and what the ⇥ Lock button does
    /// <summary>
    /// Mirrors AppSettings.LockBlocksRemote. It is read once when the page is built and written
    /// back on every toggle.
    /// </summary>

    // This show's details
    private readonly ShowSettings _show;

    // Playback keys


    // Machine page
    private const string NoneChoice = "(none)";
    // timecode

    // OSC
    private const string AllAdapters = "All network adapters";

    // destinations

    // networked outputs
    // Tandem

    // Web remote

    private readonly List<DestRow> _dests = new();

    // pages
    private readonly List<SettingsPage> _pages = new();
    private readonly List<Border> _tabHeads = new();
    private SettingsPage _current;
    private DispatcherTimer _live;
    private int _liveTicks;

    public System.Func<System.Action<string>, Task>? TestSpeakers { get; set; }

    /// <summary>Whether the user actually changed something.</summary>
    public bool Saved { get; private set; }
    // speaker places
    private readonly List<string> _outputUids = new();
    private double _originalTestDb;

    // overview
    // defaults
    private readonly List<CueMode> _modes = new()
    { };
    // pause key
    private bool _capturingPause;

    // machine pages (live tests)

    // peak alignment

    // settings files, the new-cue default recipes
    private List<DefaultsProfile> _profiles = new();
    /// <summary>
    /// One byte per channel, 512 in all.
    /// </summary>
    private readonly byte[] _dmxLevels = new byte[512];

    // licence page

    // media page

    // updates page

    // ---------------------------------------------------------------- Access

    private SettingsPage AccessTab()
    {
        // muted gray: the system buttons stay blue
        foreach (Button b in new[] { _pwSet, _pwRemove, _codeNew, _pinSet, _pinRemove })
        {
            b.Background = OtherBack;
            b.Foreground = Brushes.White;
        }
        _pwSet.Click += async (_, _) =>
        {
            // The page is refreshed only when the flow reports that a password was set, so a
            // cancelled dialog leaves it unchanged.
            if (await AccessFlow.SetPasswordAsync(this,
                "Choose the password needed to switch from SHOW RUNNER back to DESIGNER."))
                ShowAccess();
        };
        _pwRemove.Click += async (_, _) =>
        {
            // Only the "yes" choice goes on. "Keep it" is both primary and cancel, so dismissing
            // the dialog keeps the password.
            if (await Dialogs.Ask(this, "Designer password",
                "Remove the designer password? Anyone could then switch back to DESIGNER.",
                new Choice("yes", "Remove"), new Choice("no", "Keep it", primary: true, cancel: true)) != "yes") return;
            // An empty string clears the password. Save writes it at once rather than when the
            // window closes.
            AppSettings.Current.DesignerPassword = "";
            AppSettings.Current.Save();
            ShowAccess();
        };
        _codeNew.Click += async (_, _) =>
        {
            // The flow is told whether a code already exists. The page is refreshed afterwards
            // whatever the outcome, because the state line reports the recovery code.
            await AccessFlow.IssueRecoveryCodeAsync(this, RecoveryCodes.Has(AppSettings.Current));
            ShowAccess();
        };

        // the ⇥ Lock PIN (what 🔒 at the top right asks for)
        _pinSet.Click += async (_, _) =>
        {
            // If a PIN exists, the current one must be typed before it can be changed. Setting a
            // first PIN needs no check.
            if (ConsoleLock.HasPin(AppSettings.Current) && !await CheckCurrentPinAsync()) return;
            if (await MainWindow.SetLockPinAsync(this)) ShowAccess();
        };
        _pinRemove.Click += async (_, _) =>
        {
            // Removal always demands the current PIN. ShowAccess disables this button when no PIN
            // is set.
            if (!await CheckCurrentPinAsync()) return;
            AppSettings.Current.LockPinHash = "";
            AppSettings.Current.Save();
            ShowAccess();
        };

        // The box is set before the handler is attached, so loading the stored value does not
        // trigger a save.
        _lockBlocks.IsChecked = AppSettings.Current.LockBlocksRemote;
        _lockBlocks.IsCheckedChanged += (_, _) =>
        {
            // An indeterminate (null) state is stored as false.
            AppSettings.Current.LockBlocksRemote = _lockBlocks.IsChecked ?? false;
            AppSettings.Current.Save();
        };

        var pinButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _pinSet, _pinRemove } };
        var passwordButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _pwSet, _pwRemove } };
        // This runs before the page is built, so the state texts, captions and enabled states are
        // correct on first display.
        ShowAccess();

        return Tab("Access", new Control[]
        {
            new TextBlock { Text = "DESIGNER AND SHOW RUNNER", FontSize = 11, FontWeight = FontWeight.Bold, Foreground = Hint },
            Note("DESIGNER can change everything. SHOW RUNNER is playback only: GO, PAUSE, STOP, DIM, the master, quick hits and Set as next cue. Switch with the button at the top right of the main window (or File → Lock for SHOW RUNNER, ⌘⇧L)."),
            _accessState, passwordButtons,

            new TextBlock { Text = "CONSOLE LOCK", FontSize = 11, FontWeight = FontWeight.Bold, Foreground = Hint,
                Margin = new Thickness(0, 10, 0, 0) },
            Note("🔒 at the top right (⌘⇧K, F13) locks VellaVia until a 6-digit PIN is typed: nothing can be played or changed at this Mac. Cues already playing carry on."),
            _pinState, pinButtons, _lockBlocks,

            new TextBlock { Text = "RECOVERY CODE", FontSize = 11, FontWeight = FontWeight.Bold, Foreground = Hint,
                Margin = new Thickness(0, 10, 0, 0) },
            Note("For a forgotten password or PIN: typed where the password is asked (Forgot it?). Made when a password is first set; a new one makes the old one stop working."),
            _codeNew,
        });
    }

    /// <summary>Ask for the current PIN; true only when the right one was typed.</summary>
    private async Task<bool> CheckCurrentPinAsync() =>
        await Dialogs.AskPassword(this, "Lock PIN", "Type the current lock PIN.", confirm: false,
            check: p => ConsoleLock.CheckPin(p) ? null : "That isn't the PIN.") is not null;

    /// <summary>
    /// Derives every piece of state from AppSettings.Current, so it can be called after any change
    /// and always matches what was saved.
    /// </summary>
    private void ShowAccess()
    {
        AppSettings s0 = AppSettings.Current;
        bool hasPw = Access.HasPassword(s0);
        // For example, with a password and a recovery code set, this reads "A designer password is
        // set.  ·  This Mac has a recovery code." The second part is appended whether or not a
        // password exists.
        _accessState.Text = (hasPw ? "A designer password is set." : "No designer password: anyone can switch back to DESIGNER.")
            + (RecoveryCodes.Has(s0) ? "  ·  This Mac has a recovery code." : "");
        _pwSet.Content = hasPw ? "Change the password…" : "Set a password…";
        // Remove is disabled when there is no password to remove.
        _pwRemove.IsEnabled = hasPw;

        bool hasPin = ConsoleLock.HasPin(s0);
        // Without a PIN, the text notes that locking will ask for one, which means a PIN can be
        // created from either this page or the lock itself.
        _pinState.Text = hasPin ? "A lock PIN is set." : "No lock PIN yet (locking asks for one).";
        _pinSet.Content = hasPin ? "Change the PIN…" : "Set a PIN…";
        _pinRemove.IsEnabled = hasPin;
    }
}
