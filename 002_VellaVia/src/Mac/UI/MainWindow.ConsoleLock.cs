/*
 * Builds parts of the main window and keeps them in step with the show: the DIM label, timer and
 * transport buttons, the key hints, and the refresh of sliders, timer, laps and timecode from the
 * show, master, engine and timecode sources. It also runs the license checks at startup and in the
 * background, putting the edition into the window and telling the user through a dialog or, during
 * playback, the status line. The console lock works as a sequence: InstallLockLayer wraps the
 * window content once, LockConsoleAsync makes sure a PIN exists, ShowLock raises the overlay, and
 * TryUnlock or the recovery path ends in Unlocked. While _consoleLocked is set, LockSwallowsKey
 * keeps keys away from the console. The file also builds the row waveform submenu and holds the
 * Designer-and-Ultimate check for cue pages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using NAudio.Wave;
using VellaVia.Mac.Platform;

namespace VellaVia.Mac.UI
{
    public sealed partial class MainWindow : Window, IScriptViewApp
    {
        /// <summary>The DIM button's label: "DIM" over a small "D".</summary>
        private static Control DimContent()
        {
            // Centred vertical stack, so the small line sits under the big caption inside the
            // button.
            var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            content.Children.Add(new TextBlock
            {
                Text = "DIM",
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                Foreground = UiTheme.TextBright,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            content.Children.Add(new TextBlock
            {
                Text = "D",
                FontSize = 10,
                Foreground = UiTheme.TextDim,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            return content;
        }

        /// <summary>The timer's side buttons: an icon or a short caption.</summary>
        private static Button TimerButton(string icon, string text, Action click, string tip)
        {
            // A non-null icon gives a 34-wide icon button; otherwise the caption gets a 48-wide
            // button. For example, TimerButton(null, text, ...) gets width 48 and a TextBlock.
            Button btn = icon != null
                ? UiTheme.Flat("", UiTheme.ControlBack, 34, 26, 12, icon)
                : UiTheme.Flat(text, UiTheme.ControlBack, 48, 26, 12);
            if (icon != null)
            {
                // Exactly one icon path is drawn in cyan, larger (15 against 11) and with a
                // thicker stroke (1.6 against 1.4). Three other paths pass true as the last
                // argument to UiTheme.Icon, and every other path passes false.
                bool zeitwert = icon == "M3 6h18v12H3z M3 6l9 7 9-7";
                bool stop = icon == "M7 5l12 7-12 7z" || icon == "M6 6h12v12H6z"
                    || icon == "M7 5h3v14H7z M14 5h3v14h-3z";
                btn.Content = UiTheme.Icon(icon, zeitwert ? UiTheme.Cyan : UiTheme.TextBright,
                    zeitwert ? 15 : 11, zeitwert ? 1.6 : 1.4, stop);
            }
            else
            {
                // A caption replaces whatever content Flat gave the button with a semibold
                // TextBlock, moved down 2 px by its top margin.
                btn.Content = new TextBlock
                {
                    Text = text,
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = UiTheme.TextBright,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 2, 0, 0),
                };
            }
            // The sender and arguments are dropped; the caller's action runs on each click.
            btn.Click += (_, _) => click();
            ToolTip.SetTip(btn, tip);
            return btn;
        }

        /// <summary>The big transport buttons: icon and title, with the key hint along the bottom.</summary>
        private Button BigButton(string title, string icon, IBrush back, TextBlock hint,
            IBrush fore)
        {
            // The bottom margin of 10 keeps the icon and title clear of the hint, which sits at
            // the bottom of the same cell.
            var label = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10),
            };
            // The icon takes the same foreground as the title.
            label.Children.Add(UiTheme.Icon(icon, fore, 14, 1.2, true));
            // A null title uses the shared _pauseTitle, which UpdatePanels rewrites. An Avalonia
            // control can sit in only one parent, so only one button can be built this way.
            if (title == null)
            {
                label.Children.Add(_pauseTitle);   // PAUSE turns into RESUME while a cue is paused
            }
            else
            {
                label.Children.Add(new TextBlock
                {
                    Text = title,
                    FontSize = 17,
                    FontWeight = FontWeight.Bold,
                    Foreground = fore,
                    VerticalAlignment = VerticalAlignment.Center,
                });
            }
            // A Grid stacks the label and the hint in one cell. The hint is aligned to the bottom
            // and the label is centred.
            var content = new Grid();
            content.Children.Add(label);
            hint.VerticalAlignment = VerticalAlignment.Bottom;
            hint.Margin = new Thickness(0, 0, 0, 4);
            // A long key list is cut with an ellipsis instead of widening the button.
            hint.TextTrimming = TextTrimming.CharacterEllipsis;
            content.Children.Add(hint);
            // Focusable is false, so clicking the button doesn't take keyboard focus.
            return new Button
            {
                Content = content,
                Background = back,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                Height = 58,
                MinHeight = 0,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(7, 0),
                Padding = new Thickness(4, 0),
                CornerRadius = new CornerRadius(2),
                Focusable = false,
            };
        }

        /// <summary>The keys that GO commands cues on, on the hint line.</summary>
        private void ShowGoHint()
        {
            // Keys are listed in the order checked here. For example, with GoSpace and
            // GoNumpadPlus on, the hint reads "Space · Num +". With none on, the hint is empty.
            AppSettings s = AppSettings.Current;
            var keys = new List<string>();
            if (s.GoSpace) { keys.Add("Space"); }
            if (s.GoEnter) { keys.Add("Return"); }
            if (s.GoNumpadEnter) { keys.Add("Num Enter"); }
            if (s.GoNumpadPlus) { keys.Add("Num +"); }
            _goHint.Text = string.Join(" · ", keys);
            // The panic hint is always shown; plain Esc is listed only while it still stops cues.
            _stopHint.Text = s.DisableEscStop ? "⇧Esc = panic" : "Esc · ⇧Esc = panic";
            // KeyCode.None shows "(no key)" instead of a key name.
            _pauseHint.Text = s.PauseKey == KeyCode.None ? "(no key)" : MacKeys.Describe(s.PauseKey);
        }

        private void ShowSliderTexts()
        {
            double sec = _show.TransitionSec;
            // Anything under 0.05 s reads as CUT. For example, 0.04 gives "CUT", 1.5 gives "1.5
            // s", and a dim of -12.4 gives "-12 dB".
            _transitionText.Text = sec < 0.05 ? "CUT" : sec.ToString("0.0") + " s";
            _dimText.Text = _master.DimDb.ToString("0") + " dB";
        }

        /// <summary>
        /// Moves the transport panels, timer and timecode display to what the show says; the
        /// lap list is rebuilt only when the laps changed.
        /// </summary>
        private void UpdatePanels()
        {
            // The sliders, without bouncing back while someone is dragging one.
            _syncingSliders = true;
            try
            {
                // The tolerance of 0.05 s avoids rewriting the slider over rounding, and the
                // slider is left alone while the pointer is over it. For example, slider 2.0 and
                // show 2.03 means no change, while a show value of 12 moves the slider to 10.
                if (Math.Abs(_transitionSlider.Value - _show.TransitionSec) > 0.05
                    && !_transitionSlider.IsPointerOver)
                {
                    _transitionSlider.Value = Math.Min(10, _show.TransitionSec);
                }
                // Same for dim, with a 0.5 dB tolerance, clamped to -40..0. For example, DimDb -55
                // puts the slider at -40.
                if (Math.Abs(_dimSlider.Value - _master.DimDb) > 0.5 && !_dimSlider.IsPointerOver)
                {
                    _dimSlider.Value = Math.Max(-40, Math.Min(0, _master.DimDb));
                }
            }
            finally
            {
                // The finally clears the flag even if a slider setter throws.
                _syncingSliders = false;
            }
            // The texts always follow the show's values, even while a slider is held.
            ShowSliderTexts();
            _btnDim.Background = _master.DimActive ? UiTheme.DimOn : UiTheme.ControlBack;
            // The mute button may be absent, so it is checked for null.
            if (_btnMute != null)
            {
                _btnMute.Background = _master.Muted ? UiTheme.StopRed : UiTheme.ControlBack;
            }

            // The pause button's title.
            _pauseTitle.Text = _engine.IsPaused ? "RESUME" : "PAUSE";

            // The timer.
            ShowTimer t = _show.Timer;
            // A null segment name gives an empty caption.
            _timerCaption.Text = (t.CurrentSegmentName ?? "").ToUpperInvariant();
            _timer.Foreground = t.IsRunning ? UiTheme.TextBright : UiTheme.TextDim;
            // Total time is the finished laps plus the running segment. For example, laps of 60 s
            // and 90 s with 15 s elapsed give 165 s.
            double total = t.Laps.Sum(l => l.Duration.TotalSeconds) + t.ElapsedSeconds;
            _timerTotal.Text = PlaybackStatus.FormatHms(total);
            // The key joins each lap's name and tick count with "|". Any difference rebuilds all
            // rows; no difference keeps the existing rows.
            string lapsKey = string.Join("|", t.Laps.Select(l => l.Name + l.Duration.Ticks));
            if (lapsKey != _lapsKey)
            {
                _lapsKey = lapsKey;
                _laps.Children.Clear();
                foreach (TimerLap lap in t.Laps)
                {
                    var row = new DockPanel { Margin = new Thickness(4, 0) };
                    var time = new TextBlock
                    {
                        Text = PlaybackStatus.FormatHms(lap.Duration.TotalSeconds),
                        FontFamily = new FontFamily("Menlo"),
                        FontSize = 11,
                        Foreground = UiTheme.TextBright,
                    };
                    // The time is docked right and added first, so the name fills the rest of the
                    // row and trims with an ellipsis.
                    DockPanel.SetDock(time, Dock.Right);
                    row.Children.Add(time);
                    row.Children.Add(new TextBlock
                    {
                        Text = lap.Name,
                        FontSize = 11,
                        Foreground = UiTheme.TextDim,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    });
                    _laps.Children.Add(row);
                }
            }

            // The timecode panel: a live source's clock (see _tc) or ours running as TC OUT.
            if (_tc.SourceName != null)
            {
                // A named source wins over TC OUT. Before its first timecode it shows zeros and
                // WAITING, and it turns green only while running. For example, a source with
                // timecode that has stopped reads "NAME rate · STOPPED".
                _tcValue.Text = _tc.HasTimecode ? _tc.LastTimecode.ToString() : "00:00:00:00";
                _tcValue.Foreground = _tc.IsRunning ? UiTheme.Green : UiTheme.Amber;
                _tcState.Text = _tc.SourceName.ToUpperInvariant()
                    + (_tc.HasTimecode ? " " + _tc.LastTimecode.RateText : "") + " · "
                    + (_tc.IsRunning ? "RUNNING" : _tc.HasTimecode ? "STOPPED" : "WAITING");
            }
            else if (TcOutActive)
            {
                // Our own clock, shown only when no source is named and TC OUT is on.
                _tcValue.Text = TcOut.CurrentValue.ToString();
                _tcValue.Foreground = TcOut.Running ? UiTheme.Green : UiTheme.Amber;
                _tcState.Text = "TC OUT " + TcOut.RateText + " · "
                    + (TcOut.Running ? "RUNNING" : "STOPPED");
            }
            else
            {
                // With neither a source nor TC OUT there is nothing to show, so the panel is
                // dimmed.
                _tcValue.Text = "00:00:00:00";
                _tcValue.Foreground = UiTheme.TextDim;
                _tcState.Text = "NO TIMECODE";
            }
        }

        private async void StartupLicense()
        {
            // An expired license is reported first and ends the method, so neither the state
            // messages nor the check-in run after it.
            LicenseInfo info = Licensing.Current;
            if (info != null && info.IsExpired)
            {
                await TellLicenseAsync($"Your {Licensing.EditionName(info.Level)} license ended " +
                    $"on {info.Expires.Value:d}, so VellaVia is running as the free edition. " +
                    "Enter a new key in Settings → License to unlock it again.");
                return;
            }
            switch (Licensing.State)
            {
                case ActivationState.NoLicense:
                    // With no license, a message appears only when the saved key was rejected;
                    // otherwise the free edition starts silently.
                    if (Licensing.Problem != null)
                    {
                        await TellLicenseAsync("The saved license key wasn't accepted: " +
                            Licensing.Problem + "\nVellaVia is running as the free edition. " +
                            "Check Settings → License.");
                    }
                    break;
                case ActivationState.Unactivated:
                    // A saved key that isn't activated is always reported, with Licensing.Problem
                    // appended after a blank line.
                    await TellLicenseAsync("Your " + Licensing.EditionName(info.Level) +
                        " key is saved, but it isn't activated on this Mac, so VellaVia is " +
                        "running as the free edition.\n\n" + Licensing.Problem);
                    break;
                default:
                    // An activated key last checked less than 20 hours ago isn't checked again.
                    DateTime? last = AppSettings.Current.LicenseLastCheckUtc;
                    if (Licensing.State == ActivationState.Activated &&
                        last.HasValue && (DateTime.UtcNow - last.Value).TotalHours < 20)
                    {
                        break;
                    }
                    LicenseCheckIn();
                    break;
            }
        }

        /// <summary>
        /// Phones the server (quietly, in the background) to learn the free updates run
        /// again after a renewal. No server, or no answer, keeps the stored info — a license
        /// already here is never torn away by a server problem.
        /// </summary>
        private async void LicenseCheckIn()
        {
            // A null response returns before anything changes, so the current edition stays as it
            // is.
            ActivationResult response = await Licensing.CheckInAsync();
            if (response == null)
            {
                return;   // no server or no answer — keep what we had
            }
            // The edition is reapplied after any answer, so the window follows whatever Licensing
            // holds after the check-in.
            ApplyEdition();
            string version = BuildInfo.Version;
            // The message appears only when the server reports updates expired and the current
            // license is also expired.
            if (response.Status == ActivationState.UpdatesExpired
                && Licensing.Current.IsExpired)
            {
                await TellLicenseAsync(UpdatesExpiredMessage());
            }
        }

        private static string UpdatesExpiredMessage()
        {
            // Licensing.Problem leads the message, followed by the two ways to unlock.
            return Licensing.Problem +
                " So this version runs as the free edition.\n\nTo unlock it, renew your updates " +
                "(Settings → License → RENEW UPDATES). Or install a version released before " +
                "your free updates ended: your license keeps unlocking those.";
        }

        /// <summary>Puts the current plan (or the lack of one) into the window's sections.</summary>
        private void ApplyEdition()
        {
            // Settings, speaker layout, page tabs and row visibility are applied first. Then every
            // row is redrawn and the title is updated.
            ApplyShowControlSettings();
            ApplySpeakerLayout();
            BuildPageTabs();
            ApplyRowVisibility();
            foreach (CueRowView rowView in _rows)
            {
                rowView.InvalidateVisual();
            }
            UpdateTitle();
        }

        private async Task TellLicenseAsync(string message)
        {
            // Every message is logged. During playback or pause it goes to the status line instead
            // of a modal dialog.
            Log.Info("License: " + message);
            if (_engine.IsPlaying || _engine.IsPaused)
            {
                _status.Text = "License: " + message;
                return;
            }
            await Dialogs.Tell(this, "License", message);
        }

        /// <summary>
        /// Saves the settings, logging a warning instead of failing when the file can't be
        /// written (say, in a folder without write permission).
        /// </summary>
        private static void SaveSettingsQuietly()
        {
            // Any exception from Save becomes a logged warning, so the caller carries on.
            try { AppSettings.Current.Save(); }
            catch (Exception ex) { Log.Warn("Couldn't save the settings.", ex); }
        }

        // ─── Access: console lock and remote lock ──────────────────────────

        private bool RemoteLocked => _consoleLocked && AppSettings.Current.LockBlocksRemote;

        /// <summary>
        /// The layer that goes over the console when it's locked — set when the window is
        /// built, because what's over everything has to be the last child.
        /// </summary>
        private void InstallLockLayer()
        {
            // The existing content is taken out and Content is cleared before it is put into the
            // new Grid, since a control can have only one parent. This has to run once, after the
            // rest of the window is built.
            var original = (Control)Content;
            Content = null;

            // MaxLength 6 matches the 6-digit PIN; the bullets hide the typed digits.
            _lockPin = new TextBox
            {
                PasswordChar = '•',
                MaxLength = 6,
                Width = 220,
                FontSize = 26,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Watermark = "PIN",
            };
            _lockShow = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
            _lockProblem = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 120, 120)),
            };
            _lockShow.Foreground = CueRowView.Dim;
            _lockShow.FontSize = 14;

            var unlock = MakeButton("Unlock", new SolidColorBrush(Color.FromRgb(40, 110, 200)), 15, 220, 40);
            var unlockRecovery = new Button
            {
                Content = "Forgot it?",
                Background = Brushes.Transparent,
                Foreground = new SolidColorBrush(Color.FromRgb(80, 228, 255)),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            // The button, the recovery link and Enter in the box all lead to the same unlock
            // paths.
            unlock.Click += (_, _) => TryUnlock();
            unlockRecovery.Click += async (_, _) => await UnlockWithRecoveryAsync();
            _lockPin.KeyDown += (_, e) =>
            {
                // Enter and Return both try the PIN, and the key is marked handled so it goes no
                // further.
                if (e.Key == Key.Enter || e.Key == Key.Return)
                {
                    TryUnlock();
                    e.Handled = true;
                }
            };

            // The card, centred and sized to its contents.
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 38)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(235, 175, 50)),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(12),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new StackPanel
                {
                    Spacing = 12,
                    Margin = new Thickness(36, 28),
                    Children =
                    {
                        new TextBlock { Text = "🔒", FontSize = 46, HorizontalAlignment = HorizontalAlignment.Center },
                        new TextBlock
                        {
                            Text = "VellaVia is locked",
                            FontSize = 22,
                            FontWeight = FontWeight.Bold,
                            Foreground = Brushes.White,
                            HorizontalAlignment = HorizontalAlignment.Center,
                        },
                        _lockShow,
                        new TextBlock
                        {
                            Text = "Type the 6-digit PIN to unlock. Cues that are playing carry on.",
                            Foreground = CueRowView.Dim,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            TextWrapping = TextWrapping.Wrap,
                            MaxWidth = 320,
                            TextAlignment = TextAlignment.Center,
                        },
                        _lockPin,
                        unlock,
                        _lockProblem,
                        unlockRecovery,
                    },
                },
            };
            // A dark, mostly opaque backdrop, hidden until ShowLock.
            _lockLayer = new Grid
            {
                Background = new SolidColorBrush(Color.FromArgb(200, 8, 8, 12)),
                IsVisible = false,
            };
            _lockLayer.Children.Add(card);

            // The original content goes first and the layer last, so the layer draws on top, and
            // its background takes pointer input over the whole window.
            var stack = new Grid();   // a Grid lays its children over one another
            stack.Children.Add(original);
            stack.Children.Add(_lockLayer);
            Content = stack;
        }

        /// <summary>
        /// Locks the console: demands a PIN first when there isn't one to lock with, then
        /// puts the PIN form over the window.
        /// </summary>
        private async Task LockConsoleAsync()
        {
            // Locking again while locked only raises the form again.
            if (_consoleLocked)
            {
                ShowLock();   // the key again raises it
                return;
            }
            // Without a PIN, any answer but "set" (closing the dialog included) leaves the console
            // unlocked, and so does cancelling the PIN dialog.
            if (!ConsoleLock.HasPin(AppSettings.Current))
            {
                string ask = await Dialogs.Ask(this, "Lock VellaVia",
                    "Locking needs a 6-digit PIN to unlock again. Set one now? " +
                    "(It can be changed later in Settings → Access.)",
                    new Choice[]
                    {
                        new Choice("set", "Set PIN and lock", true, false),
                        new Choice("cancel", "Cancel", false, true),
                    });
                if (ask != "set")
                {
                    return;
                }
                if (!await SetLockPinAsync(this))
                {
                    return;
                }
            }
            // The lock is engaged in ConsoleLock first, then shown.
            ConsoleLock.Engage();
            ShowLock();
        }

        /// <summary>Asks for a 6-digit PIN; on OK it's stored as a hash, never as the PIN.</summary>
        internal static async Task<bool> SetLockPinAsync(Window owner)
        {
            // The validator returns null for a valid PIN and the error text otherwise.
            string pin = await Dialogs.AskPassword(owner,
                "Lock PIN",
                "Choose a 6-digit PIN for unlocking VellaVia.",
                true,
                false,
                p => ConsoleLock.IsValidPin(p)
                    ? null
                    : "The PIN must be exactly 6 digits (0–9).");
            // A cancelled dialog returns false and saves nothing.
            if (pin == null)
            {
                return false;
            }
            AppSettings s = AppSettings.Current;
            // The settings are written right away, so the hash is kept even if the app stops
            // later.
            s.LockPinHash = Access.MakeHash(pin);
            s.Save();
            if (!RecoveryCodes.Has(s))
            {
                // Locking by PIN is useless without a way out for when it's forgotten.
                await AccessFlow.IssueRecoveryCodeAsync(owner, false);
            }
            return true;
        }

        private void ShowLock()
        {
            // The flag is set before the layer check, so a lock that comes while the window is
            // built still swallows keys through LockSwallowsKey.
            _consoleLocked = true;
            if (_lockLayer == null)
            {
                return;   // the window is still being built
            }
            // Each showing starts with the show name and an empty PIN box and problem line.
            _lockShow.Text = _showName.Text ?? "";
            _lockProblem.Text = "";
            _lockPin.Text = "";
            _lockLayer.IsVisible = true;
            // Only a visible script window is hidden and flagged, so Unlocked shows again only a
            // window that the lock hid.
            if (_scriptWindow != null && _scriptWindow.IsVisible)
            {
                // Hidden while locked, shown again on unlock
                _scriptHiddenByLock = true;
                _scriptWindow.Hide();
            }
            // Rehearsal windows stay on screen but take no input.
            foreach (RehearsalWindow w in _rehearsals.Values)
            {
                w.IsEnabled = false;
            }
            // Activate brings the window forward, and focus goes to the PIN box so typing can
            // start at once.
            Activate();
            _lockPin.Focus();
        }

        private void TryUnlock()
        {
            // ConsoleLock decides whether the PIN is right. On failure its problem text is shown
            // and the box is cleared for another try.
            if (ConsoleLock.TryUnlock(_lockPin.Text, out string problem))
            {
                Unlocked();
                return;
            }
            _lockProblem.Text = problem;
            _lockPin.Text = "";
            _lockPin.Focus();
        }

        /// <summary>A recovery code lifts the lock and clears the lock PIN.</summary>
        private async Task UnlockWithRecoveryAsync()
        {
            // If no recovery code is accepted, the console stays locked.
            if (!await AccessFlow.UseRecoveryCodeAsync(this, "lock PIN"))
            {
                return;
            }
            // The PIN is cleared and the lock lifted before the new-PIN offer, so declining still
            // leaves the console unlocked.
            ConsoleLock.UnlockWithRecoveryCode();
            Unlocked();
            if (await Dialogs.Ask(this, "Unlocked with the recovery code",
                    "The lock PIN was cleared. Set a new one now? " +
                    "(A new recovery code is made with it.)",
                    new Choice[]
                    {
                        new Choice("set", "Set a new PIN", true, false),
                        new Choice("later", "Later (Settings → Access)", false, true),
                    }) == "set")
            {
                // The result is ignored: the console stays unlocked whether or not a new PIN is
                // set.
                await SetLockPinAsync(this);
            }
        }

        private void Unlocked()
        {
            // Undoes ShowLock step by step. It expects the lock layer to have been installed.
            _consoleLocked = false;
            _lockLayer.IsVisible = false;
            foreach (RehearsalWindow w in _rehearsals.Values)
            {
                w.IsEnabled = true;
            }
            if (_scriptHiddenByLock)
            {
                _scriptHiddenByLock = false;
                _scriptWindow?.Show();
            }
            _status.Text = "Unlocked";
        }

        /// <summary>
        /// While locked, keys are swallowed except in a text box (so the PIN can be typed),
        /// and the PIN box gets the focus back.
        /// </summary>
        private bool LockSwallowsKey(KeyEventArgs e)
        {
            // Unlocked, so false: the key goes through normal handling.
            if (!_consoleLocked)
            {
                return false;
            }
            // A key from a text box counts as swallowed for the caller, but Handled stays false,
            // so the box still receives it.
            if (e.Source is TextBox)   // text boxes keep their keys
            {
                return true;
            }
            // Any other key is marked handled, and focus goes back to the PIN box.
            e.Handled = true;
            _lockPin?.Focus();
            return true;
        }

        // ─── Waveforms in the table rows ───────────────────────────────────

        /// <summary>
        /// The row waveform submenu of a cue's context menu; it switches all selected audio
        /// cues at once.
        /// </summary>
        private MenuItem WaveformMenu(List<CueItem> sel)
        {
            // Only cues that aren't containers, empty or YouTube are changed. The distinct view
            // values among them drive the marks on the three items.
            var targets = sel.Where(c => !c.IsContainer && !c.IsEmpty && !c.IsYouTube).ToList();
            var views = targets.Select(c => c.WaveformView).Distinct().ToList();
            // The submenu is disabled when no cue qualifies or the row waveform feature is off;
            // without the feature the header also says Pro.
            var view = new MenuItem
            {
                Header = "Waveform in the row" + (Features.RowWaveforms ? "" : "  (Pro)"),
                IsEnabled = targets.Count > 0 && Features.RowWaveforms,
            };
            // View values are 1 for show, 2 for hide and 0 to follow the global setting. The third
            // item names the global setting's current value.
            view.Items.Add(Item(Mark(views, 1) + "Show", () => SetWaveformView(targets, 1), true));
            view.Items.Add(Item(Mark(views, 2) + "Hide", () => SetWaveformView(targets, 2), true));
            view.Items.Add(Item(Mark(views, 0) + "As in Settings (" +
                (AppSettings.Current.CueWaveforms ? "show" : "hide") + ")",
                () => SetWaveformView(targets, 0), true));
            return view;
        }

        /// <summary>
        /// Switches the row waveform of the given cues. The Designer only, same as
        /// everything else that writes the cues.
        /// </summary>
        private void SetWaveformView(List<CueItem> targets, int view)
        {
            // Nothing changes outside the Designer or with no targets, so no checkpoint is taken
            // and the show isn't marked dirty.
            if (!DesignerOnly() || targets.Count == 0)
            {
                return;
            }
            // The checkpoint is taken before any cue changes, and MarkDirty follows the changes.
            Checkpoint("Waveform in the row");
            foreach (CueItem cue in targets)
            {
                cue.WaveformView = view;
            }
            MarkDirty();
            // Every row is redrawn, not just the changed cues.
            foreach (CueRowView r in _rows)
            {
                r.InvalidateVisual();   // redraws the waveform, if there is one
            }
        }

        // ─── Cue pages (the Ultimate edition) ──────────────────────────────

        /// <summary>Whether the page tab strip is visible at all.</summary>
        private bool PageTabsShown => Features.Ultimate || _cuePages.Count > 1;

        /// <summary>
        /// The Ultimate edition's check in the Designer only; says what to do and stops
        /// short when the edition is below Ultimate.
        /// </summary>
        private bool UltimatePages()
        {
            // The Designer check comes first, so outside the Designer no edition message is shown.
            if (!DesignerOnly())
            {
                return false;
            }
            if (Features.Ultimate)
            {
                return true;
            }
            // Below Ultimate, the status line explains the lock and the caller gets false.
            _status.Text = Features.LockedText(
                "Cue pages",
                Edition.Ultimate);
            return false;
        }
    }
}
