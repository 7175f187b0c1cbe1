/*
 * Builds the settings window's layout and copies its controls back into the app's settings.
 * BuildLayout creates every page and places them in two rows of tabs above a bordered page host,
 * with Apply, OK and Cancel wired below. Save writes each control's value into
 * AppSettings.Current, calls its Save (logging a warning if that throws), then updates the open
 * show; both Ok and Apply go through it. Small helpers such as Tab, Row, Number and Note build the
 * repeated pieces of the pages, and FillChoices and Chosen map device lists that carry a none
 * entry to and from stored names. The Saved flag set by Save decides, when the window closes,
 * whether the speaker test level is put back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace VellaVia.Mac.UI
{
    /// <summary>Settings: two rows of tabs above one page, with Apply, OK and Cancel below.</summary>
    public sealed partial class SettingsWindow : Window
    {
        private void ShowWebAddresses()
        {
            // An empty port box falls back to 8080, so the list still shows addresses; an empty
            // result means no address was found and a placeholder is shown instead.
            var urls = WebRemoteServer.Addresses((int)(_webPort.Value ?? 8080));
            _webAddresses.Text = urls.Count > 0 ? string.Join("\n", urls) : "(not connected to a network)";
        }

        /// <summary>
        /// NoneChoice always goes first, so it is the choice for an empty current name. A saved
        /// name missing from the list is appended so it stays selectable: names A and B with
        /// current C gives None, A, B, C with C selected.
        /// </summary>
        private static void FillChoices(ComboBox box, List<string> names, string current)
        {
            box.Items.Add(NoneChoice);
            foreach (var name in names)
            {
                box.Items.Add(name);
            }
            if (!string.IsNullOrEmpty(current) && !names.Contains(current))
            {
                box.Items.Add(current); // a device that isn't plugged in right now
            }
            box.SelectedItem = string.IsNullOrEmpty(current) ? NoneChoice : current;
        }

        private static string Chosen(ComboBox box)
        {
            // The reverse of FillChoices: the none entry, or a selection that isn't a string,
            // saves as an empty string.
            return box.SelectedItem is string s && s != NoneChoice ? s : "";
        }

        /// <summary>
        /// One editable destination row. The row is recorded both in _dests, which Save reads, and
        /// in _destRows, which shows it; the remove button takes it out of both so the two stay in
        /// step.
        /// </summary>
        private void AddDestRow(OscDestination d)
        {
            var name = new TextBox { Text = d.Name, Width = 130, Watermark = "name" };
            var host = new TextBox { Text = d.Host, Width = 150, Watermark = "IP address or host" };
            // The range 1 to 65535 and the format "0" keep the port a whole number within the
            // valid port range.
            var port = Number(1, 65535, 1, "0");
            port.Value = d.Port;
            port.Width = 150;
            var remove = new Button { Content = "✕", Background = OtherBack, Foreground = Brushes.White };
            var test = new Button
            {
                Content = "Test",
                Background = OtherBack,
                Foreground = Brushes.White,
                Padding = new Thickness(12, 4)
            };
            ToolTip.SetTip(test, "Sends /vellavia/test to this destination");
            // The name is read when Test is clicked, not when the row is built, so edits made
            // before clicking count.
            test.Click += (_, _) => TestOscDestination((name.Text ?? "").Trim());
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            panel.Children.Add(name);
            panel.Children.Add(host);
            panel.Children.Add(port);
            panel.Children.Add(test);
            panel.Children.Add(remove);
            var row = new DestRow { Name = name, Host = host, Port = port, Panel = panel };
            remove.Click += (_, _) =>
            {
                _dests.Remove(row);
                _destRows.Children.Remove(panel);
            };
            _dests.Add(row);
            _destRows.Children.Add(panel);
        }

        private static NumericUpDown Number(decimal min, decimal max, decimal step, string format)
        {
            var n = new NumericUpDown { Minimum = min, Maximum = max, Increment = step, FormatString = format };
            n.Width = 140;
            // With clipping on, a typed value outside the range is pulled back to the nearest
            // limit instead of being kept.
            n.ClipValueToMinMax = true;
            return n;
        }

        private static TextBlock Note(string text)
        {
            return new TextBlock { Text = text, Foreground = Hint, FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        }

        // A label and the control it names, on one row.
        private static Control Row(string label, params Control[] controls)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new TextBlock { Text = label, Width = 130, VerticalAlignment = VerticalAlignment.Center, Foreground = Hint });
            foreach (var c in controls)
            {
                row.Children.Add(c);
            }
            return row;
        }

        private static SettingsPage Tab(string header, params Control[] children)
        {
            return Tab(header, false, children);
        }

        /// <summary>
        /// With wrap on, sideways scrolling is disabled so wrapped text takes the panel's width;
        /// otherwise wide rows can scroll.
        /// </summary>
        private static SettingsPage Tab(string header, bool wrap, params Control[] children)
        {
            var panel = new StackPanel { Spacing = 12, Margin = new Thickness(18, 16, 18, 16) };
            foreach (var c in children)
            {
                panel.Children.Add(c);
            }
            return new SettingsPage
            {
                Header = header,
                // Wrapped rows fit the panel width; the others scroll sideways.
                Content = new ScrollViewer
                {
                    Content = panel,
                    HorizontalScrollBarVisibility = wrap ? Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled : Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
                }
            };
        }

        /// <summary>
        /// Raised only by Apply, after saving; OK saves and closes without raising it.
        /// </summary>
        public event Action Applied;

        // OK: save and close.
        private void Ok()
        {
            Save();
            // Save has already set Saved, so the Closed handler keeps the new speaker test level.
            Close();
        }

        private void Apply()
        {
            Save();
            Applied?.Invoke();
        }

        // All the settings into AppSettings and the show. Both OK and Apply call it.
        private void Save()
        {
            var s = AppSettings.Current;
            // Each ?? supplies the value saved when its box is empty, here 1.5 seconds.
            s.PanicFadeSec = (double)(_panic.Value ?? 1.5m);
            s.ShowTimerKeepsRunningOnStop = _timerKeeps.IsChecked == true;
            s.HitClickRestarts = _hitRestarts.IsChecked == true;
            s.CueWaveforms = _rowWaves.IsChecked == true;
            s.GoSpace = _goSpace.IsChecked == true;
            s.GoEnter = _goEnter.IsChecked == true;
            s.GoNumpadEnter = _goPadEnter.IsChecked == true;
            s.GoNumpadPlus = _goPadPlus.IsChecked == true;
            // If all four Go keys are unchecked, Space is switched back on so the show can still
            // be run.
            if (!s.GoSpace && !s.GoEnter && !s.GoNumpadEnter && !s.GoNumpadPlus)
            {
                s.GoSpace = true; // someone has to be able to run the show
            }
            s.DisableEscStop = _escNoStop.IsChecked == true;
            s.ProtectedPlayback = _protectedPlayback.IsChecked == true;
            s.BackupCopies = (int)(_backupCopies.Value ?? 10);
            s.AutoSaveMinutes = (int)(_autoSaveMinutes.Value ?? 0);
            s.PlayheadKeysMode = _phJump.IsChecked == true ? 1 : 0;
            s.PlayheadJumpSec = (double)(_phJumpSec.Value ?? 5);
            s.MidiInput = Chosen(_midiIn);
            s.CueMidiOut = Chosen(_midiOut);
            s.MtcInput = Chosen(_mtcIn);
            // The list order is None, MTC, LTC, VellaVia's own timecode. Any other index, including -1, saves
            // None.
            s.TimecodeSource = _tcSource.SelectedIndex switch { 1 => TimecodeSource.Mtc, 2 => TimecodeSource.Ltc, 3 => TimecodeSource.Loopback, _ => TimecodeSource.None };
            // The combo's index is looked up in _ltcInUids, so both must list devices in the same
            // order; no selection or an index past the list saves an empty string.
            s.LtcInput = _ltcIn.SelectedIndex >= 0 && _ltcIn.SelectedIndex < _ltcInUids.Count
                ? _ltcInUids[_ltcIn.SelectedIndex] : "";
            // Only index 1 saves channel 1; anything else, including no selection, saves 0.
            s.LtcChannel = _ltcInChannel.SelectedIndex == 1 ? 1 : 0;
            // Math.Max turns -1, meaning nothing is selected, into 0, so the first entry is saved.
            s.TcOutMode = Math.Max(0, _tcOutMode.SelectedIndex);
            s.TcOutRate = Math.Max(0, _tcOutRate.SelectedIndex);
            s.TcOutMidiDevice = Chosen(_tcOutMidi);
            s.TcOutLtcDevice = _tcOutLtcDevice.SelectedIndex >= 0 && _tcOutLtcDevice.SelectedIndex < _ltcUids.Count
                ? _ltcUids[_tcOutLtcDevice.SelectedIndex] : "";
            // Unlike the input channel above, this one is stored from 1: index 0 saves 1 and every
            // other index saves 2.
            s.TcOutLtcChannel = _tcOutLtcChannel.SelectedIndex == 0 ? 1 : 2;
            s.TcOutLtcLevelDb = (double)(_tcOutLevel.Value ?? -12);
            s.TcOutLtcOffsetMs = (int)(_tcOutOffset.Value ?? 0);
            s.TcOutFollowCues = _tcOutFollow.IsChecked == true;
            // An empty note box saves -1 for both the start and stop notes.
            s.TcOutMidiStartNote = (int)(_tcOutStartNote.Value ?? -1);
            s.TcOutMidiStopNote = (int)(_tcOutStopNote.Value ?? -1);
            s.TcOutDmxChannel = (int)(_tcOutDmx.Value ?? 0);
            s.OscEnabled = _oscOn.IsChecked == true;
            s.OscPort = (int)(_oscPort.Value ?? 53000);
            s.OscBindAddress = _oscBind.SelectedItem is string b && b != AllAdapters ? b : "";
            // Rows with a blank name are dropped and the rest keep their order; a missing host
            // saves as an empty string and an empty port as 8000.
            s.OscDestinations = _dests
                .Where(d => !string.IsNullOrWhiteSpace(d.Name.Text))
                .Select(d => new OscDestination
                {
                    Name = d.Name.Text.Trim(),
                    Host = (d.Host.Text ?? "").Trim(),
                    Port = (int)(d.Port.Value ?? 8000)
                })
                .ToList();
            s.ArtNetEnabled = _artOn.IsChecked == true;
            s.ArtNetNet = (int)(_artNet.Value ?? 0);
            s.ArtNetSubnet = (int)(_artSub.Value ?? 0);
            s.ArtNetUniverse = (int)(_artUni.Value ?? 0);
            s.DmxMasterVolumeChannel = (int)(_dmxMaster.Value ?? 0);
            s.DmxTransitionChannel = (int)(_dmxTransition.Value ?? 0);
            s.DmxDimChannel = (int)(_dmxDim.Value ?? 0);
            s.DmxOutEnabled = _dmxOutOn.IsChecked == true;
            s.CueOscOutEnabled = _cueOscOn.IsChecked == true;
            s.CueMidiOutEnabled = _cueMidiOn.IsChecked == true;
            s.DmxOutHost = (_dmxOutHost.Text ?? "").Trim();
            s.DmxOutNet = (int)(_outNet.Value ?? 0);
            s.DmxOutSubnet = (int)(_outSub.Value ?? 0);
            s.DmxOutUniverse = (int)(_outUni.Value ?? 0);
            s.OscOutEnabled = _outOn.IsChecked == true;
            s.OscOutHost = string.IsNullOrWhiteSpace(_outHost.Text) ? "127.0.0.1" : _outHost.Text.Trim();
            s.OscOutPort = (int)(_outPort.Value ?? 12321);
            s.OscOutFormat = _outFormat.SelectedIndex == 1 ? OscOutputFormat.SplitAddress : OscOutputFormat.CompanionCustomVariable;
            s.OscOutPrefix = string.IsNullOrWhiteSpace(_outPrefix.Text) ? "sc" : _outPrefix.Text.Trim();
            s.OscOutRate = (int)(_outRate.Value ?? 10);
            // Index 1 saves Backup and index 2 saves Main. Any other index saves Off.
            s.BackupRole = _bkRole.SelectedIndex == 1 ? RedundancyRole.Backup : (_bkRole.SelectedIndex == 2 ? RedundancyRole.Main : RedundancyRole.Off);
            s.BackupPairName = string.IsNullOrWhiteSpace(_bkPair.Text) ? "VellaVia" : _bkPair.Text.Trim();
            // An empty box leaves the stored secret unchanged; otherwise what is stored is the
            // result of RedundancyLink.SecretFor, not the typed text.
            if (!string.IsNullOrEmpty(_bkSecret.Text))
            {
                s.BackupSecret = RedundancyLink.SecretFor(_bkSecret.Text);
            }
            s.BackupPort = (int)(_bkPort.Value ?? 53101);
            s.BackupPeer = (_bkPeer.Text ?? "").Trim();
            s.BackupTakeoverMs = (int)(_bkTakeover.Value ?? 750);
            s.BackupOffsetMs = (int)(_bkOffset.Value ?? 0);
            s.BackupSendTimecodeWhileFollowing = _bkTimecode.IsChecked == true;
            s.BackupAutoUpdateShow = _bkAutoShow.IsChecked == true;
            s.BackupSwitchKind = _bkSwitchKind.SelectedIndex == 1 ? "midi" : "osc";
            s.BackupSwitchTarget = (_bkSwitchTarget.Text ?? "").Trim();
            s.BackupSwitchMessage = (_bkSwitchMessage.Text ?? "").Trim();
            s.WebRemoteEnabled = _webOn.IsChecked == true;
            s.WebRemotePort = (int)(_webPort.Value ?? 8080);
            string pin = (_webPin.Text ?? "").Trim();
            // A PIN that fails IsValidPin is ignored and the previous one stays in place.
            if (WebRemoteServer.IsValidPin(pin))
            {
                s.WebRemotePin = pin;
            }
            SaveTools(s);
            SaveExtras(s);
            // The selected index is cast straight to SpeakerLayout, so the list must follow the
            // enum's order; without a selection or the Surround feature the layout is left alone.
            if (Features.Surround && _layout.SelectedIndex >= 0)
            {
                s.OutputLayout = (SpeakerLayout)_layout.SelectedIndex;
            }
            // A failed save is only logged: the show fields below are still updated and Saved is
            // still set.
            try
            {
                s.Save();
            }
            catch (Exception ex)
            {
                Log.Warn("Couldn't save the settings.", ex);
            }
            // These three values belong to the open show, not to AppSettings, so they are set on
            // _show after the settings save.
            _show.ShowName = (_showName.Text ?? "").Trim();
            _show.TransitionSec = (double)(_transition.Value ?? 0);
            _show.DimDb = (double)(_dim.Value ?? -10);
            // Tells the Closed handler not to restore the speaker test level. Apply followed by
            // Cancel therefore keeps the applied level.
            Saved = true;
        }

        public SettingsHost Host { get; set; }

        public string OutputUid { get; private set; }

        // Tabs on top, the chosen page in the middle, the buttons below.
        private Control BuildLayout()
        {
            // Every page is built before the tab rows because each row needs its pages; some get
            // an accent colour here.
            var s = AppSettings.Current;
            var oscOut = OscOutputPage();
            var showControl = ShowControlPage();
            showControl.Accent = UiTheme.Cyan;
            var dmx = DmxPage();
            dmx.Accent = UiTheme.Amber;
            var timecode = TimecodePage();
            timecode.Accent = UiTheme.Amber;
            var media = MediaTab();
            var tools = ToolsPage();
            var backup = BackupPage();
            backup.Accent = UiTheme.Cyan;
            var license = LicenseTab();
            var audio = AudioPage();
            var engine = EnginePage();
            var defaults = DefaultsPage();
            var access = AccessTab();
            var email = EmailTab();
            var remote = RemotePage();
            var keys = KeysPage();
            var midi = MidiPage();
            var osc = OscPage();
            // Eight pages go in the top row and nine in the bottom row.
            var topRow = new[] { oscOut, showControl, dmx, timecode, media, tools, backup, license };
            var bottomRow = new[] { audio, engine, defaults, access, email, remote, keys, midi, osc };

            var tabs = new StackPanel { Spacing = 0, Margin = new Thickness(10, 10, 10, 0) };
            tabs.Children.Add(TabRow(topRow));
            tabs.Children.Add(TabRow(bottomRow));

            var ok = new Button
            {
                Content = "OK",
                Background = UiTheme.OkGreen,
                Foreground = Brushes.White,
                Padding = new Thickness(26, 7),
                IsDefault = true,
                FontWeight = FontWeight.SemiBold
            };
            var cancel = new Button
            {
                Content = "Cancel",
                Background = UiTheme.ControlBack,
                Foreground = Brushes.White,
                Padding = new Thickness(20, 7),
                IsCancel = true
            };
            var apply = new Button
            {
                Content = "Apply",
                Background = new SolidColorBrush(Color.FromRgb(28, 110, 124)),
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White,
                Padding = new Thickness(20, 7)
            };
            ToolTip.SetTip(apply, "Save and use these settings now, and keep Settings open");
            ok.Click += (_, _) => Ok();
            cancel.Click += (_, _) => Close();
            apply.Click += (_, _) =>
            {
                Apply();
                // Fixing the width at its current size before the text changes stops the row of
                // buttons from shifting.
                apply.MinWidth = apply.Bounds.Width; // the button keeps its width while the text changes
                apply.Content = "Applied ✓";
                // After 1.5 seconds the label goes back to Apply.
                DispatcherTimer.RunOnce(() => apply.Content = "Apply", TimeSpan.FromMilliseconds(1500));
            };

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(16, 10, 16, 14)
            };
            buttons.Children.Add(apply);
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            foreach (var button in new[] { apply, ok, cancel })
            {
                button.MinWidth = 90;
                button.HorizontalContentAlignment = HorizontalAlignment.Center;
            }

            var page = new Border
            {
                Background = UiTheme.PanelBack,
                BorderBrush = TabEdge,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(10, 0, 10, 0),
                Child = _pageHost
            };

            // With LastChildFill, the page added last takes the space left between the tabs docked
            // at the top and the buttons docked at the bottom, so the order of adding matters.
            var root = new DockPanel { LastChildFill = true, Background = UiTheme.FormBack };
            DockPanel.SetDock(tabs, Dock.Top);
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(tabs);
            root.Children.Add(buttons);
            root.Children.Add(page);

            // The audio page is the one shown when the window opens.
            ShowTab(audio);
            // Kept so that closing without saving can put back the level as it was before any
            // change made here.
            _originalTestDb = s.SpeakerTestDb;
            // Runs LiveTick every 120 ms, only while the window is open: it starts on Opened and
            // stops on Closed.
            _live = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            _live.Tick += (_, _) => LiveTick();
            Opened += (_, _) => _live.Start();
            Closed += (_, _) =>
            {
                _live.Stop();
                if (!Saved)
                {
                    AppSettings.Current.SpeakerTestDb = _originalTestDb; // Cancel puts the test level back
                }
            };
            // Tunnel routing lets CaptureKey see key presses before the focused control handles
            // them.
            AddHandler<KeyEventArgs>(KeyDownEvent, CaptureKey, RoutingStrategies.Tunnel);
            return root;
        }
    }
}
