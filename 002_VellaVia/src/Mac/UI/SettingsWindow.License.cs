/*
 * Builds the License, Media and Email tabs of the Settings window and keeps the license display in
 * step with the licensing state. LicenseTab styles and wires the license buttons, then calls
 * ShowLicense, which fills the edition, detail, activation and updates texts from Licensing; every
 * key change goes through SaveLicense, which stores the key, applies it and refreshes that
 * display. SetLicenseBusy locks the buttons while the license server is contacted. The Media and
 * Email tabs load their fields from AppSettings.Current, and SaveTools copies the edited values
 * back into a settings object. KeepOnScreen clamps the window height, and UpdateTimecodeInputs
 * enables the inputs that match the chosen timecode source.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using VellaVia.Mac;

namespace VellaVia.Mac.UI;

/// <summary>
/// The Settings window, in tabs: License, Media, Email and more.
///
/// Whenever it's taller than the screen, it's clamped to the visible area.
/// </summary>
public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Shared palette for the tabs: dark backgrounds for the window, buttons, tabs, groups and the
    /// monospaced block, with Good, Warn and Bad used by ShowLicense and EditionNote to colour
    /// status text.
    /// </summary>
    static readonly Avalonia.Media.IBrush Back = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(24, 24, 30));
    static readonly Avalonia.Media.IBrush Hint = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(150, 150, 160));
    static readonly Avalonia.Media.IBrush PrimaryBack = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(40, 110, 200));
    static readonly Avalonia.Media.IBrush OtherBack = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(56, 56, 70));
    static readonly Avalonia.Media.IBrush TabBack = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(40, 40, 48));
    static readonly Avalonia.Media.IBrush TabEdge = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(70, 70, 86));
    static readonly Avalonia.Media.IBrush GroupEdge = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(62, 62, 76));
    static readonly Avalonia.Media.IBrush MonoBack = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(18, 18, 22));
    static readonly Avalonia.Media.IBrush Good = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(60, 210, 110));
    static readonly Avalonia.Media.IBrush Warn = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(235, 175, 50));
    static readonly Avalonia.Media.IBrush Bad = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(255, 120, 120));

    SettingsPage LicenseTab()
    {
        // The four license buttons are fields; they are styled here, and only Activate gets the
        // primary colour.
        foreach (var b in new[] { _licOffline, _licRemove, _licUpgrade })
        {
            b.Background = OtherBack; b.Foreground = Avalonia.Media.Brushes.White;
        }
        _licActivate.Background = PrimaryBack; _licActivate.Foreground = Avalonia.Media.Brushes.White;
        _licActivate.Click += async (_, _) => await ActivateLicense();
        _licOffline.Click += async (_, _) => await ActivateOfflineAsync();
        _licRemove.Click += async (_, _) => await DeactivateAsync();
        _licUpgrade.Click += (_, _) => OpenUrl(Licensing.UpgradeUrl);

        var manage = new Button { Content = "Your account", Background = OtherBack, Foreground = Avalonia.Media.Brushes.White, Padding = new Thickness(12, 5) };
        manage.Click += (_, _) => OpenUrl(Licensing.ManageUrl);
        Avalonia.Controls.ToolTip.SetTip(manage, "Opens " + Licensing.ManageUrl + ": your key, and the computers it's active on.");

        // A null stored key shows as an empty box.
        _licKey.Text = AppSettings.Current.LicenseKey ?? "";
        var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(_licActivate);
        actions.Children.Add(_licOffline);
        actions.Children.Add(_licRemove);
        var shortcuts = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        shortcuts.Children.Add(_licUpgrade);
        shortcuts.Children.Add(manage);
        // Filled before the tab is returned, so the tab opens with the current edition and
        // activation state.
        ShowLicense();

        // The Replace at the end swaps the YouTube row for text of the same width (31 characters
        // each), so the ✓ columns in the monospaced table stay aligned.
        return Tab("License",
            _licEdition, _licDetail, _licActivation,
            Row("License key", _licKey),
            actions, _licUpdates, UpdatesRow(),
            shortcuts,
            Note("Free is free forever. A Pro or Ultimate key can be active on two computers at a time (Mac or Windows). Deactivate one to move the license. This Mac: " + MachineIdentity.ComputerName() + "."),
            Group("What each edition has",
                Mono(
@"                                             FREE     PRO      ULTIMATE
  Cue list, quick hits, pages                ✓        ✓        ✓
  Keyboard, MIDI, OSC triggers and control   ✓        ✓        ✓
  OSC status output (Companion)              ✓        ✓        ✓
  Trim, fades, loops, volume/pan keyframes   ✓        ✓        ✓
  Timecode triggers (MTC / LTC)              –        ✓        ✓
  Wall-clock triggers                        –        ✓        ✓
  Art-Net DMX triggers, controls, monitor    –        ✓        ✓
  Effects incl. pitch & speed render         –        ✓        ✓
  Rehearsal mode (loop, ramp, speed, pitch)  –        ✓        ✓
  Protected playback (survives a crash)      –        ✓        ✓
  Render / Convert / Export                  –        ✓        ✓
  YouTube cues, video import                 –        ✓        ✓
  Show control out (cues send OSC/MIDI/DMX)  –        –        ✓
  Timecode output (MTC / LTC)                –        –        ✓
  Script View                                –        –        ✓
  Main + backup computers, in sync           –        –        ✓
  Cue pages, containers, Devamp, cue tools   –        –        ✓
  Surround 5.1 / 7.1 / 7.2, panner           –        –        ✓
  Multichannel files played as recorded      –        –        ✓

  VellaVia Free is free forever. Shows open in every edition: features a copy doesn't have are skipped
  when playing (e.g. effects, surround), and nothing in the show file is changed.

  A Pro or Ultimate key can be active on two computers at a time. Deactivate one to move the license.".Replace("YouTube cues, video import     ", "Video import (YouTube: Windows)"))));
    }

    /// <summary>
    /// When the feature is allowed, this returns an invisible empty Panel, so callers can always
    /// place the result in a tab. MediaTab passes Features.Export, "Render and Convert" and Pro,
    /// and shows the warning only when export is locked.
    /// </summary>
    static Avalonia.Controls.Control EditionNote(bool allowed, string feature, Edition needed)
        => allowed
            ? new Avalonia.Controls.Panel { IsVisible = false }
            : (Avalonia.Controls.Control)new TextBlock
            {
                Text = "🔒 " + Features.LockedText(feature, needed) + " Its settings are kept but don't run.",
                Foreground = Warn, FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap
            };

    void ShowLicense()
    {
        var info = Licensing.Current;
        // The edition name comes from Licensing.
        _licEdition.Text = Licensing.EditionName(null);
        // White for Free, green for any paid edition.
        _licEdition.Foreground = Licensing.CurrentEdition == Edition.Free ? Avalonia.Media.Brushes.White : Good;
        // With license info, the text is the summary plus the issue date in the current culture's
        // short date format. Without it, Licensing.Problem is shown if set, otherwise the
        // free-edition hint.
        _licDetail.Text = info != null
            ? Licensing.Summary() + "  ·  issued " + info.Issued.ToString("d")
            : (Licensing.Problem ?? "No license key: the free edition. Enter a key below to unlock Pro or Ultimate.");

        _licActivation.Text = Licensing.ActivationText();
        // States not listed here, such as no activation at all, fall back to the grey hint colour.
        _licActivation.Foreground = Licensing.State switch
        {
            ActivationState.Activated => Good,
            ActivationState.Offline => Warn,
            ActivationState.UpdatesExpired or ActivationState.Rejected or ActivationState.Denied => Bad,
            _ => Hint
        };
        // An empty activation text hides the line instead of leaving a blank gap.
        _licActivation.IsVisible = _licActivation.Text.Length > 0;
        // Remove works only when a saved key isn't blank, matching the early return in
        // DeactivateAsync.
        _licRemove.IsEnabled = !string.IsNullOrWhiteSpace(AppSettings.Current.LicenseKey);
        _licUpgrade.IsVisible = Licensing.CanUpgrade;
        // The same button renews when updates have expired and upgrades otherwise.
        _licUpgrade.Content = Licensing.State == ActivationState.UpdatesExpired ? "RENEW UPDATES" : "UPGRADE LICENSE";
        _licUpdates.Text = Licensing.UpdatesText();
        _licUpdates.Foreground = Licensing.State == ActivationState.UpdatesExpired ? Warn : Hint;
    }

    /// <summary>Saves a new key and, when there is one, its activation.</summary>
    void SaveLicense(string key, string? token)
    {
        // Settings are written before Licensing.Apply, so the stored key and the running license
        // agree after each call.
        var s = AppSettings.Current;
        s.LicenseKey = key;
        s.LicenseActivation = token ?? "";
        // The last check time is set only when a token exists; deactivation passes "" and so
        // clears it to null.
        s.LicenseLastCheckUtc = string.IsNullOrEmpty(token) ? null : DateTime.UtcNow;
        // A failed save is only logged: the key is still applied for this session but may be gone
        // at the next start.
        try { s.Save(); } catch (Exception exception) { Log.Warn("Couldn't save the license.", exception); }

        Licensing.Apply(key, token);
        // Tells the window's owner the license changed.
        LicenseChanged = true;
        ShowLicense();
    }

    /// <summary>
    /// Locks the license buttons while a request runs. With a null message the activation text is
    /// left as it is.
    /// </summary>
    void SetLicenseBusy(bool busy, string? message = null)
    {
        _licActivate.IsEnabled = !busy;
        _licOffline.IsEnabled = !busy;
        // Remove is re-enabled only if a key is still stored.
        _licRemove.IsEnabled = !busy && !string.IsNullOrWhiteSpace(AppSettings.Current.LicenseKey);
        if (message != null)
        {
            _licActivation.Text = message;
            _licActivation.Foreground = Hint;
            _licActivation.IsVisible = true;
        }
    }

    Task ShowUnlockedAsync()
    {
        var info = Licensing.Current;
        // A named licensee gives ", licensed to <name>." and a blank one just ".", which ends the
        // activation sentence.
        string who = info == null || string.IsNullOrWhiteSpace(info.Licensee) ? "." : ", licensed to " + info.Licensee + ".";
        // A key that leaves the app on Free gets the activation text as its explanation instead of
        // a success message.
        return Licensing.CurrentEdition == Edition.Free
            ? Dialogs.Tell(this, "License", "The key is saved, but this version still runs as Free:\n\n" + Licensing.ActivationText())
            : Dialogs.Tell(this, "License key", Licensing.EditionName(null) + " is activated on this Mac" + who
              + "\n\nClose Settings to start using it. Reopen any cue editors to see everything that's now available.");
    }

    /// <summary>
    /// Asks first, releases the seat on the server when there is an activation, and then clears the
    /// key and token locally.
    /// </summary>
    async Task DeactivateAsync()
    {
        string key = AppSettings.Current.LicenseKey;
        if (string.IsNullOrWhiteSpace(key)) return;
        string answer = await Dialogs.Ask(this, "License",
            "Deactivate VellaVia on this Mac? It goes back to the free edition, and the license key is free to activate on another computer.",
            new[] { new Choice("yes", "Deactivate"), new Choice("no", "Cancel", true, true) });
        if (answer != "yes") return;

        // Without a stored activation token the server isn't contacted, and the key is cleared
        // straight away.
        if (!string.IsNullOrWhiteSpace(AppSettings.Current.LicenseActivation))
        {
            SetLicenseBusy(true, "Contacting the license server…");
            LicenseReply reply;
            // The finally block re-enables the buttons even if the call throws.
            try { reply = await LicenseClient.DeactivateAsync(key); }
            finally { SetLicenseBusy(false); }

            // Only a network error asks again. Any other reply continues to local removal.
            if (reply.NetworkError)
            {
                string more = await Dialogs.Ask(this, "License", reply.Message
                    + "\n\nRemove the license from this Mac anyway? Its seat stays in use until you release it at " + Licensing.ManageUrl + " (from any device).",
                    new[] { new Choice("yes", "Remove anyway"), new Choice("no", "Cancel", true, true) });
                // Cancelling restores the license display that SetLicenseBusy overwrote.
                if (more != "yes") { ShowLicense(); return; }
            }
        }

        // SaveLicense with empty key and token returns the app to Free and refreshes the tab.
        _licKey.Text = "";
        SaveLicense("", "");
    }

    static void OpenUrl(string url)
    {
        // Runs /usr/bin/open with the URL as its argument and no shell. A failure to start is
        // logged, not shown.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/usr/bin/open", url) { UseShellExecute = false }); }
        catch (Exception exception) { Log.Warn("Couldn't open " + url, exception); }
    }

    /// <summary>Wired to the "Check for updates" button.</summary>
    public Func<Window, Task>? CheckUpdatesNow { get; set; }

    /// <summary>
    /// Loads the export folder and ffmpeg path from settings; SaveTools writes them back.
    /// </summary>
    SettingsPage MediaTab()
    {
        var s = AppSettings.Current;
        _mediaFolder.Text = s.MediaFolder ?? "";
        _ffmpeg.Text = s.FfmpegPath ?? "";

        var choose = new Button { Content = "Choose…", Background = OtherBack, Foreground = Avalonia.Media.Brushes.White, Padding = new Thickness(12, 4) };
        choose.Click += async (_, _) =>
        {
            // Single-folder picker. If it is cancelled, or the folder has no local path, the text
            // box keeps its value.
            var files = await StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
            {
                Title = "Where rendered and converted files go",
                AllowMultiple = false
            });
            string? picked = files?.FirstOrDefault()?.TryGetLocalPath();
            if (!string.IsNullOrEmpty(picked)) _mediaFolder.Text = picked;
        };

        // The note below reports whether ffmpeg was found, so it reflects the system when the tab
        // is built.
        string found = VellaVia.Mac.Platform.MacCueExport.FindFfmpeg();
        return Tab("Media",
            Row("Exports to", _mediaFolder, choose),
            Note("Render and Convert (right-click a cue) save here. Empty = Documents/VellaVia exports."),
            Row("ffmpeg", _ffmpeg),
            Note("Only for MP3 (and FLAC on older macOS). " +
                (found != null ? "Found: " + found
                                : "Not found. Install it with Homebrew (brew install ffmpeg) or choose the ffmpeg program here. WAV, AIFF, M4A and Apple Lossless work without it.")),
            EditionNote(Features.Export, "Render and Convert", Edition.Pro));
    }

    SettingsPage EmailTab()
    {
        var s = AppSettings.Current;
        // Names are added in preset order, so SelectedIndex indexes Mailer.Presets directly.
        foreach (var p in Mailer.Presets) _mailPreset.Items.Add(p.Name);
        _mailPreset.SelectionChanged += (_, _) =>
        {
            int row = _mailPreset.SelectedIndex;
            // Skips -1, which means nothing is selected.
            if (row < 0 || row >= Mailer.Presets.Length) return;
            var p = Mailer.Presets[row];
            // A preset with an empty Host changes only the note and leaves the server, port and
            // SSL fields as they are.
            if (p.Host.Length > 0)
            {
                _smtpHost.Text = p.Host;
                _smtpPort.Value = p.Port;
                _smtpSsl.IsChecked = p.Ssl;
            }
            _mailNote.Text = p.Note.Replace("this PC", "this Mac");
        };

        _smtpHost.Text = s.SmtpHost ?? "";
        _smtpPort.Value = s.SmtpPort;
        _smtpSsl.IsChecked = s.SmtpSsl;
        _smtpUser.Text = s.SmtpUser ?? "";
        // The stored password is never put into the box. The watermark only says one exists when
        // it unprotects to a non-empty value.
        _smtpPassword.Watermark = string.IsNullOrEmpty(Mailer.Unprotect(s.SmtpPassword)) ? "" : "(kept in the keychain; type to change)";
        _mailFrom.Text = s.EmailFrom ?? "";
        _mailFromName.Text = s.EmailFromName ?? "VellaVia";
        _mailTo.Text = s.EmailTo ?? "";

        // Each non-empty edit is protected and written to AppSettings.Current at once, outside
        // SaveTools. Clearing the box keeps the stored password.
        _smtpPassword.TextChanged += (_, _) =>
        {
            if (_smtpPassword.Text != null && _smtpPassword.Text.Length > 0)
                AppSettings.Current.SmtpPassword = Mailer.Protect(_smtpPassword.Text);
        };

        var test = new Button { Content = "Send a test email", Background = OtherBack, Foreground = Avalonia.Media.Brushes.White, Padding = new Thickness(12, 4) };
        test.Click += async (_, _) =>
        {
            // Copies the typed fields into settings first, so the test uses what is on screen.
            SaveTools(AppSettings.Current);
            string to = (_mailTo.Text ?? "").Trim();
            if (to.Length == 0)
            {
                await Dialogs.Tell(this, "Email", "Type an address in \"Send to\" first.");
                return;
            }
            try
            {
                // Disabled during sending to block repeat clicks; finally re-enables it even after
                // an error.
                test.IsEnabled = false;
                await Mailer.SendAsync(AppSettings.Current, to, "VellaVia test email",
                    "This is a test from VellaVia on " + Environment.MachineName + ". Show times will arrive like this.");
                await Dialogs.Tell(this, "Email", "Sent to " + to + ".");
            }
            catch (Exception exception)
            {
                // The Mailer's explanation of the failure is shown with Mac wording.
                await Dialogs.Tell(this, "Email", "The email couldn't be sent:\n\n" + Mailer.Explain(exception).Replace("this PC", "this Mac"));
            }
            finally { test.IsEnabled = true; }
        };

        return Tab("Email",
            Note("The show times (right-click the show timer → Email the show times) are sent from an ordinary email account, usually a free one kept just for the show."),
            Row("Provider", _mailPreset),
            _mailNote,
            Row("Server", _smtpHost, Note("port"), _smtpPort, _smtpSsl),
            Row("User name", _smtpUser),
            Row("Password", _smtpPassword),
            Row("From", _mailFrom, Note("name"), _mailFromName),
            Row("Send to", _mailTo),
            test);
    }

    /// <summary>
    /// The checkbox starts from settings. The button runs CheckUpdatesNow and does nothing if no
    /// handler is set.
    /// </summary>
    Control UpdatesRow()
    {
        _updatesAtStart.IsChecked = AppSettings.Current.CheckUpdatesAtStartup;
        var check = new Button { Content = "Check for updates", Background = OtherBack, Foreground = Avalonia.Media.Brushes.White, Padding = new Thickness(12, 4) };
        check.Click += async (_, _) => { if (CheckUpdatesNow != null) await CheckUpdatesNow(this); };
        return new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 10,
            Children = { check, _updatesAtStart }
        };
    }

    /// <summary>
    /// Copies the Media and Email fields and the startup-update option into s, trimmed. It doesn't
    /// save to disk and doesn't touch the password.
    /// </summary>
    void SaveTools(AppSettings s)
    {
        s.MediaFolder = (_mediaFolder.Text ?? "").Trim();
        s.FfmpegPath = (_ffmpeg.Text ?? "").Trim();
        s.SmtpHost = (_smtpHost.Text ?? "").Trim();
        // An empty port box falls back to 587.
        s.SmtpPort = (int)(_smtpPort.Value ?? 587);
        s.SmtpSsl = _smtpSsl.IsChecked == true;
        s.SmtpUser = (_smtpUser.Text ?? "").Trim();
        s.EmailFrom = (_mailFrom.Text ?? "").Trim();
        // A blank sender name becomes "VellaVia", the same default EmailTab shows.
        s.EmailFromName = string.IsNullOrWhiteSpace(_mailFromName.Text) ? "VellaVia" : _mailFromName.Text.Trim();
        s.EmailTo = (_mailTo.Text ?? "").Trim();
        s.CheckUpdatesAtStartup = _updatesAtStart.IsChecked == true;
    }

    /// <summary>
    /// Groups the controls of one row: name and host text boxes, a port box and the panel holding
    /// them.
    /// </summary>
    sealed class DestRow { public TextBox Name = null!, Host = null!; public NumericUpDown Port = null!; public Control Panel = null!; }

    /// <summary>Keeps the window no taller than the visible screen.</summary>
    void KeepOnScreen(object? o, EventArgs e)
    {
        // Falls back to the primary screen, and does nothing when no screen is known.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen == null) return;
        // WorkingArea is in device pixels, so dividing by Scaling gives window units. For example,
        // 1800 px at scaling 2 gives 900 − 40 = 860, so a 1000-tall window shrinks to 860, but
        // never below MinHeight.
        double top = screen.WorkingArea.Height / screen.Scaling - 40;      // a little room above and below
        if (Height > top) Height = Math.Max(MinHeight, top);
    }

    /// <summary>Only the inputs of the chosen timecode source can be changed.</summary>
    void UpdateTimecodeInputs()
    {
        // Index 1 enables the MTC input and index 2 enables LTC and its channel; any other index,
        // such as 0, disables all three.
        _mtcIn.IsEnabled = _tcSource.SelectedIndex == 1;
        _ltcIn.IsEnabled = _tcSource.SelectedIndex == 2;
        _ltcInChannel.IsEnabled = _tcSource.SelectedIndex == 2;
    }

    /// <summary>
    /// Adapts the selection event to UpdateTimecodeInputs.
    /// </summary>
    void TimecodeSourceChanged(object? o, SelectionChangedEventArgs e) => UpdateTimecodeInputs();
}
