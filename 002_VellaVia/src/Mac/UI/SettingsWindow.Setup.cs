/*
 * Holds the settings window's controls as fields, each created with its range, width or label, and
 * fills them when the window is constructed. The constructor sizes the window, builds the layout
 * from those same field instances, then copies values from the passed show settings (name,
 * transition, dim) and from AppSettings.Current into the controls. Along the way it clamps numbers
 * and maps stored codes to list indexes. The LTC device pickers keep a parallel list of device
 * UIDs beside their display labels. A saved device or adapter that is no longer present is
 * appended so the saved choice can still be selected. The timecode-source handler is wired after
 * the source's initial selection and then run once by hand.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using VellaVia.Mac.Audio;
using VellaVia.Mac.Platform;

namespace VellaVia.Mac.UI
{
    public sealed partial class SettingsWindow : Window
    {
        /// <summary>
        /// Access-lock controls: state text and buttons for the password, recovery code and PIN.
        /// The _pwSet and _pinSet buttons are created with no label here.
        /// </summary>
        private readonly TextBlock _accessState = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White };
        private readonly Button _pwSet = new Button { Padding = new Thickness(12, 5) };
        private readonly Button _pwRemove = new Button { Content = "Remove the password", Padding = new Thickness(12, 5) };
        private readonly Button _codeNew = new Button { Content = "Make a new recovery code…", Padding = new Thickness(12, 5) };
        private readonly TextBlock _pinState = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White };
        private readonly Button _pinSet = new Button { Padding = new Thickness(12, 5) };
        private readonly Button _pinRemove = new Button { Content = "Remove the PIN…", Padding = new Thickness(12, 5) };
        private readonly CheckBox _lockBlocks = new CheckBox { Content = "While locked, also ignore OSC, MIDI, DMX and the phone remote (timecode triggers still run)" };

        private readonly TextBox _showName = new TextBox { Width = 320 };
        private readonly NumericUpDown _transition = Number(0, 10, 0.1m, "0.0#");
        private readonly NumericUpDown _dim = Number(-60, 0, 1, "0");
        private readonly NumericUpDown _panic = Number(0, 30, 0.1m, "0.0#");
        private readonly CheckBox _timerKeeps = new CheckBox { Content = "Keep the show timer running on STOP (pause it by hand)" };
        private readonly CheckBox _hitRestarts = new CheckBox { Content = "Clicking a quick hit that's playing restarts it (off: stops it)" };
        private readonly CheckBox _rowWaves = new CheckBox { Content = "Waveforms in the cue list (each cue can choose otherwise: right-click → Waveform in the row)" };
        private readonly CheckBox _goSpace = new CheckBox { Content = "Space" };
        private readonly CheckBox _goEnter = new CheckBox { Content = "Return" };
        private readonly CheckBox _goPadEnter = new CheckBox { Content = "Keypad Enter" };
        private readonly CheckBox _goPadPlus = new CheckBox { Content = "Keypad +" };
        private readonly RadioButton _phScrub = new RadioButton { Content = "Scrub: small steps (hold the key to glide)", GroupName = "playheadKeys" };
        private readonly RadioButton _phJump = new RadioButton { Content = "Jump", GroupName = "playheadKeys" };
        /// <summary>
        /// This one is set up inline rather than through Number. ClipValueToMinMax keeps a typed
        /// value within 0.1 to 600 seconds, the same range the constructor clamps the saved jump
        /// length to.
        /// </summary>
        private readonly NumericUpDown _phJumpSec = new NumericUpDown
        {
            Minimum = 0.1m, Maximum = 600, Increment = 0.5m, FormatString = "0.0",
            Width = 120, ClipValueToMinMax = true
        };
        private readonly CheckBox _protectedPlayback = new CheckBox { Content = "Protected playback: the show plays from a separate playback engine" };
        /// <summary>
        /// Its 0 to 100 bounds match the clamp applied when loading, and the auto-save field below
        /// does the same with 0 to 120, so a stored value outside them is pulled in by the
        /// constructor.
        /// </summary>
        private readonly NumericUpDown _backupCopies = new NumericUpDown
        {
            Minimum = 0, Maximum = 100, Increment = 1, FormatString = "0",
            Width = 110, ClipValueToMinMax = true
        };
        private readonly NumericUpDown _autoSaveMinutes = new NumericUpDown
        {
            Minimum = 0, Maximum = 120, Increment = 1, FormatString = "0",
            Width = 110, ClipValueToMinMax = true
        };
        private readonly CheckBox _escNoStop = new CheckBox { Content = "Esc doesn't stop (guards against an accidental press; STOP still works)" };

        /// <summary>
        /// Device and source pickers are filled in the constructor. The LTC pickers need the UID
        /// lists declared below, because their items are display labels rather than IDs.
        /// </summary>
        private readonly ComboBox _midiIn = new ComboBox { MinWidth = 260 };
        private readonly ComboBox _midiOut = new ComboBox { MinWidth = 260 };
        private readonly ComboBox _tcSource = new ComboBox { MinWidth = 260 };
        private readonly ComboBox _layout = new ComboBox { MinWidth = 360 };
        private readonly TextBlock _testText = new TextBlock { Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
        private readonly ComboBox _mtcIn = new ComboBox { MinWidth = 260 };
        private readonly ComboBox _ltcIn = new ComboBox { MinWidth = 260 };
        private readonly ComboBox _ltcInChannel = new ComboBox { MinWidth = 120 };
        /// <summary>
        /// Holds input UIDs in the same order as the _ltcIn items, so a selected index maps
        /// straight to a UID. It can end with a saved UID whose device is not connected.
        /// </summary>
        private readonly List<string> _ltcInUids = new List<string>();

        private readonly ComboBox _tcOutMode = new ComboBox { MinWidth = 260 };
        private readonly ComboBox _tcOutRate = new ComboBox { MinWidth = 160 };
        private readonly ComboBox _tcOutMidi = new ComboBox { MinWidth = 260 };
        private readonly ComboBox _tcOutLtcDevice = new ComboBox { MinWidth = 260 };
        private readonly ComboBox _tcOutLtcChannel = new ComboBox { MinWidth = 120 };
        private readonly NumericUpDown _tcOutLevel = Number(-40, 0, 1, "0");
        private readonly NumericUpDown _tcOutOffset = Number(-500, 500, 5, "0");
        private readonly CheckBox _tcOutFollow = new CheckBox { Content = "Cues with timecode output drive the clock while they play" };
        private readonly NumericUpDown _tcOutStartNote = Number(-1, 127, 1, "0");
        private readonly NumericUpDown _tcOutStopNote = Number(-1, 127, 1, "0");
        private readonly NumericUpDown _tcOutDmx = Number(0, 512, 1, "0");
        /// <summary>
        /// The same kind of parallel list for _tcOutLtcDevice. Its first entry is an empty UID that
        /// stands for the system default output.
        /// </summary>
        private readonly List<string> _ltcUids = new List<string>();

        private readonly CheckBox _oscOn = new CheckBox { Content = "Listen for OSC" };
        private readonly NumericUpDown _oscPort = Number(1, 65535, 1, "0");
        private readonly ComboBox _oscBind = new ComboBox { MinWidth = 220 };
        private readonly StackPanel _destRows = new StackPanel { Spacing = 6 };
        private readonly CheckBox _artOn = new CheckBox { Content = "Listen for Art-Net DMX" };
        private readonly NumericUpDown _artNet = Number(0, 127, 1, "0");
        private readonly NumericUpDown _artSub = Number(0, 15, 1, "0");
        private readonly NumericUpDown _artUni = Number(0, 15, 1, "0");
        private readonly NumericUpDown _dmxMaster = Number(0, 512, 1, "0");
        private readonly NumericUpDown _dmxTransition = Number(0, 512, 1, "0");
        private readonly NumericUpDown _dmxDim = Number(0, 512, 1, "0");
        private readonly CheckBox _dmxOutOn = new CheckBox { Content = "Send DMX (cues' DMX messages)" };
        private readonly CheckBox _dmxOutOnDmxPage = new CheckBox { Content = "Send DMX from cues: Art-Net output on (messages and keyframes)" };
        private readonly CheckBox _cueOscOn = new CheckBox { Content = "Send OSC from cues (messages and keyframes)" };
        private readonly CheckBox _cueMidiOn = new CheckBox { Content = "Send MIDI from cues (messages and keyframes)" };
        private readonly TextBox _dmxOutHost = new TextBox { Width = 200, Watermark = "empty = broadcast" };
        private readonly NumericUpDown _outNet = Number(0, 127, 1, "0");
        private readonly NumericUpDown _outSub = Number(0, 15, 1, "0");
        private readonly NumericUpDown _outUni = Number(0, 15, 1, "0");
        private readonly CheckBox _outOn = new CheckBox { Content = "Send what's playing by OSC (for Companion, Stream Deck, QLab, TouchOSC…)" };
        private readonly TextBox _outHost = new TextBox { Width = 200 };
        private readonly NumericUpDown _outPort = Number(1, 65535, 1, "0");
        private readonly ComboBox _outFormat = new ComboBox { MinWidth = 300 };
        private readonly TextBox _outPrefix = new TextBox { Width = 120 };
        private readonly NumericUpDown _outRate = Number(1, 30, 1, "0");

        private readonly ComboBox _bkRole = new ComboBox { MinWidth = 300 };
        private readonly TextBox _bkPair = new TextBox { Width = 200 };
        /// <summary>
        /// Masked. The constructor leaves it blank and signals only through the watermark whether a
        /// secret is saved.
        /// </summary>
        private readonly TextBox _bkSecret = new TextBox { Width = 200, PasswordChar = '•' };
        private readonly NumericUpDown _bkPort = Number(1024, 65535, 1, "0");
        private readonly TextBox _bkPeer = new TextBox { Width = 200, Watermark = "empty = find it on the network" };
        private readonly NumericUpDown _bkTakeover = Number(200, 10000, 50, "0");
        private readonly NumericUpDown _bkOffset = Number(-500, 500, 5, "0");
        private readonly CheckBox _bkTimecode = new CheckBox { Content = "Backup sends its timecode while following (normally quiet until it takes over)" };
        private readonly CheckBox _bkAutoShow = new CheckBox { Content = "Backup: when the main's show is different, copy it here by itself (only while nothing plays)" };
        private readonly ComboBox _bkSwitchKind = new ComboBox { MinWidth = 90 };
        private readonly TextBox _bkSwitchTarget = new TextBox { Width = 140, Watermark = "destination / output" };
        private readonly TextBox _bkSwitchMessage = new TextBox { Width = 260, Watermark = "/console/input/backup" };

        private readonly CheckBox _webOn = new CheckBox { Content = "Phones and tablets can use the remote (in their web browser)" };
        private readonly NumericUpDown _webPort = Number(1024, 65535, 1, "0");
        /// <summary>
        /// MaxLength caps what can be typed as a PIN at six characters.
        /// </summary>
        private readonly TextBox _webPin = new TextBox { Width = 120, MaxLength = 6 };
        private readonly TextBlock _webAddresses = new TextBlock { FontFamily = new FontFamily("Menlo"), FontSize = 13, TextWrapping = TextWrapping.Wrap };

        private readonly ContentControl _pageHost = new ContentControl();

        private readonly ComboBox _outputDevice = new ComboBox { MinWidth = 360 };
        private readonly Slider _testLevel = UiTheme.ResetTo(
            new Slider { Minimum = -40, Maximum = 0, Width = 260, VerticalAlignment = VerticalAlignment.Center }, -20);
        private readonly TextBlock _testLevelText = new TextBlock { Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Width = 70 };
        private readonly SpeakerMap _speakerMap = new SpeakerMap();
        private readonly TextBlock _nowRunning = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _logStats = new TextBlock { Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };

        private readonly ComboBox _defMode = new ComboBox { MinWidth = 220 };
        private readonly NumericUpDown _defLoops = Number(2, 999, 1, "0");
        private readonly NumericUpDown _defFadeIn = Number(0, 60, 0.1m, "0.0#");
        private readonly NumericUpDown _defFadeOut = Number(0, 60, 0.1m, "0.0#");
        private readonly NumericUpDown _defVolume = Number(-60, 12, 0.5m, "0.0");
        private readonly NumericUpDown _defPostWait = Number(-600, 600, 0.1m, "0.0#");
        private readonly NumericUpDown _defGoLock = Number(0, 60, 0.1m, "0.0#");
        private readonly CheckBox _defStopAll = new CheckBox { Content = "Stop all others" };
        private readonly CheckBox _defStopPrev = new CheckBox { Content = "Stop the previous cue" };
        private readonly CheckBox _defStartNext = new CheckBox { Content = "Start the next cue with it" };
        private readonly CheckBox _defDuck = new CheckBox { Content = "Duck the others to" };
        private readonly NumericUpDown _defDuckPct = Number(0, 100, 5, "0");
        private readonly CheckBox _defDuckHits = new CheckBox { Content = "quick hits too" };
        private readonly CheckBox _defMidiOn = new CheckBox { Content = "Give each new cue the next MIDI note" };
        private readonly NumericUpDown _defMidiCh = Number(0, 16, 1, "0");
        private readonly NumericUpDown _defMidiStart = Number(0, 127, 1, "0");
        private readonly ComboBox _defMidiAction = ActionBox();
        private readonly CheckBox _defDmxOn = new CheckBox { Content = "Give each new cue the next DMX channel" };
        private readonly NumericUpDown _defDmxStart = Number(1, 512, 1, "0");
        private readonly ComboBox _defDmxAction = ActionBox();
        private readonly CheckBox _defForHits = new CheckBox { Content = "New quick hits get these defaults too (play mode, post-wait and GO lock are for cues only)" };

        /// <summary>
        /// The pause key starts as P and is held apart from its button, which is created with no
        /// label here.
        /// </summary>
        private KeyCode _pauseKey = KeyCode.P;
        private readonly Button _pauseKeyButton = new Button
        {
            Background = OtherBack, Foreground = Brushes.White,
            Padding = new Thickness(14, 4), MinWidth = 120
        };
        private readonly CheckBox _muteOff = new CheckBox { Content = "MUTE can't mute (the button, OSC and the remote; unmuting still works)" };

        /// <summary>
        /// Live readouts. _oscThisMac is a read-only text box rather than a text block, so its text
        /// can still be selected and copied.
        /// </summary>
        private readonly TextBlock _midiActivity = LiveLine();
        private readonly TextBlock _oscLast = LiveLine();
        private readonly TextBox _oscThisMac = new TextBox { Width = 260, IsReadOnly = true, FontFamily = new FontFamily("Menlo") };
        private readonly TextBlock _oscOutLive = LiveLine();
        private readonly TextBlock _oscOutRef = Mono("");
        private readonly TextBlock _sendTestText = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
        private readonly ComboBox _artBind = new ComboBox { MinWidth = 220 };
        private readonly DmxGrid _dmxGrid = new DmxGrid();
        private readonly TextBlock _dmxInfo = LiveLine();
        private readonly TextBlock _tcInLive = BigReadout();
        private readonly TextBlock _tcOutLive = BigReadout();
        /// <summary>
        /// The bar takes values from 0 to 1.
        /// </summary>
        private readonly ProgressBar _ltcBar = new ProgressBar
        {
            Minimum = 0, Maximum = 1, Width = 220, Height = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        /// <summary>
        /// The locate field starts at zero in hours:minutes:seconds:frames form.
        /// </summary>
        private readonly TextBox _tcLocate = new TextBox { Width = 130, Text = "00:00:00:00", FontFamily = new FontFamily("Menlo") };

        private readonly NumericUpDown _peakTarget = Number(-40, 0, 0.5m, "0.0");
        private readonly CheckBox _peakSelected = new CheckBox { Content = "Only the selected cues" };
        private readonly TextBlock _peakProgress = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _peakResults = Mono("");

        private readonly ComboBox _profileBox = new ComboBox { MinWidth = 220 };
        private readonly CheckBox _askProfile = new CheckBox { Content = "Ask which profile to use when adding files" };

        private readonly TextBlock _licEdition = new TextBlock { FontSize = 22, FontWeight = FontWeight.Bold };
        private readonly TextBlock _licDetail = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White };
        private readonly TextBlock _licActivation = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _licUpdates = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        private readonly TextBox _licKey = new TextBox { Width = 460, FontFamily = new FontFamily("Menlo"), Watermark = "SC1-…" };
        private readonly Button _licActivate = new Button { Content = "Activate", Padding = new Thickness(16, 5) };
        private readonly Button _licOffline = new Button { Content = "Offline activation…", Padding = new Thickness(12, 5) };
        private readonly Button _licRemove = new Button { Content = "Deactivate this Mac", Padding = new Thickness(12, 5) };
        private readonly Button _licUpgrade = new Button { Content = "UPGRADE LICENSE", Padding = new Thickness(12, 5) };

        private readonly TextBox _mediaFolder = new TextBox { Width = 380, Watermark = "~/Documents/VellaVia exports" };
        private readonly TextBox _ffmpeg = new TextBox { Width = 380, Watermark = "found by itself if Homebrew installed it" };

        private readonly ComboBox _mailPreset = new ComboBox { MinWidth = 220 };
        private readonly TextBox _smtpHost = new TextBox { Width = 240 };
        private readonly NumericUpDown _smtpPort = Number(1, 65535, 1, "0");
        private readonly CheckBox _smtpSsl = new CheckBox { Content = "SSL / TLS" };
        private readonly TextBox _smtpUser = new TextBox { Width = 260 };
        private readonly TextBox _smtpPassword = new TextBox { Width = 260, PasswordChar = '•' };
        private readonly TextBox _mailFrom = new TextBox { Width = 260, Watermark = "(the user name)" };
        private readonly TextBox _mailFromName = new TextBox { Width = 200 };
        private readonly TextBox _mailTo = new TextBox { Width = 380, Watermark = "stage.manager@example.com, producer@example.com" };
        private readonly TextBlock _mailNote = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Hint };
        private readonly CheckBox _updatesAtStart = new CheckBox { Content = "Check for updates when VellaVia starts (about once a day)" };

        /// <summary>
        /// Takes the show's own settings; everything else is read from AppSettings.Current below.
        /// </summary>
        public SettingsWindow(ShowSettings show)
        {
            _show = show;
            Title = "Settings";
            // Starts at 1000 × 820. The Opened handler may lower the height, but never below the
            // 520 minimum.
            Width = 1000; Height = 820; MinWidth = 760; MinHeight = 520;
            // Runs once the window is on a screen and shrinks it if the height would not fit.
            // WorkingArea is in pixels, so dividing by Scaling gives points. For example, 1200 px
            // at scaling 2 is 600 points; 820 exceeds 560, so Height becomes Math.Max(520, 560) =
            // 560. At 1800 px and scaling 2 (900 points), 820 fits and nothing changes.
            Opened += (o, e) =>
            {
                var s = Screens.ScreenFromWindow(this) ?? Screens.Primary;
                // With no screen found at all, the size stays as set.
                if (s == null) return;
                var visible = s.WorkingArea.Height / s.Scaling;   // points
                if (Height > visible - 40) Height = Math.Max(MinHeight, visible - 40);
            };
            Background = Back;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Styles.Add(UiTheme.Compact());
            // The layout is built from the field controls before any values are loaded; the
            // loading below writes into those same instances.
            Content = BuildLayout();

            var cur = AppSettings.Current;
            _showName.Text = show.ShowName ?? "";
            // Rounded to two decimals to match the 0.0# format, so 1.2345 s loads as 1.23. The dim
            // is rounded to whole dB to match its 0 format.
            _transition.Value = (decimal)Math.Round(show.TransitionSec, 2);
            _dim.Value = (decimal)Math.Round(show.DimDb);
            // Unlike transition and dim, the panic fade comes from the app-wide settings, not the
            // show.
            _panic.Value = (decimal)Math.Round(cur.PanicFadeSec, 2);
            _timerKeeps.IsChecked = cur.ShowTimerKeepsRunningOnStop;
            _hitRestarts.IsChecked = cur.HitClickRestarts;
            _rowWaves.IsChecked = cur.CueWaveforms;
            _goSpace.IsChecked = cur.GoSpace;
            _goEnter.IsChecked = cur.GoEnter;
            _goPadEnter.IsChecked = cur.GoNumpadEnter;
            _goPadPlus.IsChecked = cur.GoNumpadPlus;
            _escNoStop.IsChecked = cur.DisableEscStop;
            _protectedPlayback.IsChecked = cur.ProtectedPlayback;
            // Clamped to the control's own bounds: a stored 250 loads as 100 and a negative count
            // as 0. The auto-save minutes below are clamped the same way to 0 to 120.
            _backupCopies.Value = Math.Max(0, Math.Min(100, cur.BackupCopies));
            _autoSaveMinutes.Value = Math.Max(0, Math.Min(120, cur.AutoSaveMinutes));
            // Mode 1 means jump and any other stored value selects scrub. Both radios are set, so
            // exactly one of them is on.
            _phScrub.IsChecked = cur.PlayheadKeysMode != 1;
            _phJump.IsChecked = cur.PlayheadKeysMode == 1;
            _phJumpSec.Value = (decimal)Math.Max(0.1, Math.Min(600, cur.PlayheadJumpSec));

            FillChoices(_midiIn, MacMidi.InputNames(), cur.MidiInput);
            FillChoices(_midiOut, MacMidi.OutputNames(), cur.CueMidiOut);
            FillChoices(_mtcIn, MacMidi.InputNames(), cur.MtcInput);
            // LTC is timecode as audio: pick the input (a line from the console) and which of its
            // two channels carries the code.
            foreach (var d in MacAudioDevices.Inputs())
            {
                _ltcInUids.Add(d.Uid);
                // Devices with more than two input channels show the count in the label; a
                // 16-channel interface reads as its name followed by "(16 ch)".
                _ltcIn.Items.Add(d.InputChannels > 2 ? $"{d.Name}  ({d.InputChannels} ch)" : d.Name);
            }
            // A saved input that is not connected now is appended with a placeholder label, so it
            // can still be selected and the UID list stays aligned with the items.
            if (!string.IsNullOrEmpty(cur.LtcInput) && !_ltcInUids.Contains(cur.LtcInput))
            {
                _ltcInUids.Add(cur.LtcInput);
                _ltcIn.Items.Add("(not connected)");
            }
            // A null or empty saved UID gives -1 here unless some device reports an empty UID,
            // which leaves nothing selected.
            _ltcIn.SelectedIndex = _ltcInUids.IndexOf(cur.LtcInput ?? "");
            _ltcInChannel.Items.Add("1 (left)"); _ltcInChannel.Items.Add("2 (right)");
            // A stored 1 selects the second item (right); any other value selects the first
            // (left).
            _ltcInChannel.SelectedIndex = cur.LtcChannel == 1 ? 1 : 0;

            _tcSource.Items.Add("Off");
            _tcSource.Items.Add("MIDI timecode (MTC)");
            _tcSource.Items.Add("LTC (timecode as audio, on an input)");
            _tcSource.Items.Add("VellaVia's own timecode output");
            // Maps the enum onto the item order above; any other source value lands on Off.
            _tcSource.SelectedIndex = cur.TimecodeSource == TimecodeSource.Mtc ? 1
                                    : cur.TimecodeSource == TimecodeSource.Ltc ? 2
                                    : cur.TimecodeSource == TimecodeSource.Loopback ? 3 : 0;
            // Hooked after the initial selection, so setting it does not fire the handler. The
            // explicit call next brings the dependent inputs in line once.
            _tcSource.SelectionChanged += (o, e) => UpdateTimecodeInputs();
            UpdateTimecodeInputs();
            // Timecode output: what goes out and where; "Internal" sends nothing.
            foreach (var label in new[] { "Off", "MTC", "LTC", "MTC and LTC", "Internal (nothing sent; for triggers)" })
                _tcOutMode.Items.Add(label);
            // The stored mode and rate are indexes into these lists and are clamped to them. A
            // stored 7 selects Internal, a -1 selects Off, and a rate of 9 selects 30 fps.
            _tcOutMode.SelectedIndex = Math.Max(0, Math.Min(4, cur.TcOutMode));
            foreach (var label in new[] { "24 fps", "25 fps", "29.97 drop-frame", "30 fps" })
                _tcOutRate.Items.Add(label);
            _tcOutRate.SelectedIndex = Math.Max(0, Math.Min(3, cur.TcOutRate));
            FillChoices(_tcOutMidi, MacMidi.OutputNames(), cur.TcOutMidiDevice);
            // Index 0 pairs the default-output label with an empty UID, keeping the
            // _tcOutLtcDevice items and _ltcUids aligned.
            _tcOutLtcDevice.Items.Add("System default output"); _ltcUids.Add("");
            foreach (var d in MacAudioDevices.Outputs())
            {
                _tcOutLtcDevice.Items.Add(d.Name);
                _ltcUids.Add(d.Uid);
            }
            // A null or empty saved device matches the empty UID at index 0, so the system default
            // is chosen. Only a non-empty UID that matches no current output reaches the block
            // below.
            int outSaved = _ltcUids.IndexOf(cur.TcOutLtcDevice ?? "");
            if (outSaved < 0)
            {
                _tcOutLtcDevice.Items.Add("(not connected)");
                _ltcUids.Add(cur.TcOutLtcDevice);
                // The placeholder was just appended, so it is the last item and its index is Count
                // - 1.
                outSaved = _ltcUids.Count - 1;
            }
            _tcOutLtcDevice.SelectedIndex = outSaved;
            _tcOutLtcChannel.Items.Add("1 (left)"); _tcOutLtcChannel.Items.Add("2 (right)");
            // Here the mapping runs the other way: a stored 1 selects the first item (left), and
            // any other value selects the second (right).
            _tcOutLtcChannel.SelectedIndex = cur.TcOutLtcChannel == 1 ? 0 : 1;
            // Rounded to whole dB to suit the 0 format.
            _tcOutLevel.Value = (decimal)Math.Round(cur.TcOutLtcLevelDb);
            _tcOutOffset.Value = cur.TcOutLtcOffsetMs;
            _tcOutFollow.IsChecked = cur.TcOutFollowCues;
            _tcOutStartNote.Value = cur.TcOutMidiStartNote;
            _tcOutStopNote.Value = cur.TcOutMidiStopNote;
            _tcOutDmx.Value = cur.TcOutDmxChannel;

            _oscOn.IsChecked = cur.OscEnabled; _oscPort.Value = cur.OscPort;
            // Receiver: every adapter by default, or one adapter named by its address.
            _oscBind.Items.Add(AllAdapters);
            var addresses = OscServer.BindChoices();
            foreach (var a in addresses) _oscBind.Items.Add(a);
            // An address that is saved but not among the current choices is still added, so the
            // SelectedItem assignment below can find it.
            if (!string.IsNullOrWhiteSpace(cur.OscBindAddress) && !addresses.Contains(cur.OscBindAddress))
                _oscBind.Items.Add(cur.OscBindAddress);   // keep an unplugged adapter visible
            // A blank or whitespace-only saved address selects the all-adapters entry.
            _oscBind.SelectedItem = string.IsNullOrWhiteSpace(cur.OscBindAddress) ? AllAdapters : cur.OscBindAddress;
            // A null destination list counts as empty and gives no rows; otherwise each saved
            // destination gets one row from AddDestRow.
            foreach (var d in cur.OscDestinations ?? new List<OscDestination>())
                AddDestRow(d.Clone());
            _artOn.IsChecked = cur.ArtNetEnabled;
            _artNet.Value = cur.ArtNetNet; _artSub.Value = cur.ArtNetSubnet; _artUni.Value = cur.ArtNetUniverse;
            _dmxMaster.Value = cur.DmxMasterVolumeChannel;
            _dmxTransition.Value = cur.DmxTransitionChannel; _dmxDim.Value = cur.DmxDimChannel;
            // Two checkboxes on different pages show the same DmxOutEnabled value.
            _dmxOutOn.IsChecked = cur.DmxOutEnabled; _dmxOutOnDmxPage.IsChecked = cur.DmxOutEnabled;
            _cueOscOn.IsChecked = cur.CueOscOutEnabled; _cueMidiOn.IsChecked = cur.CueMidiOutEnabled;
            _dmxOutHost.Text = cur.DmxOutHost ?? "";
            _outNet.Value = cur.DmxOutNet; _outSub.Value = cur.DmxOutSubnet; _outUni.Value = cur.DmxOutUniverse;
            _outOn.IsChecked = cur.OscOutEnabled;
            _outHost.Text = cur.OscOutHost ?? "127.0.0.1";
            _outPort.Value = cur.OscOutPort;
            // SplitAddress selects the second format item; any other format selects the first.
            _outFormat.SelectedIndex = cur.OscOutFormat == OscOutputFormat.SplitAddress ? 1 : 0;
            _outPrefix.Text = cur.OscOutPrefix ?? "sc";
            _outRate.Value = cur.OscOutRate;

            // Redundancy: an unset pair name falls back to the shipped default.
            _bkRole.SelectedIndex = cur.BackupRole == RedundancyRole.Main ? 1
                                  : cur.BackupRole == RedundancyRole.Backup ? 2 : 0;
            _bkPair.Text = cur.BackupPairName ?? "VellaVia";
            _bkSecret.Text = "";                       // never echoed back; blank keeps it
            // The watermark is the only sign of a saved secret: it says whether one exists without
            // showing it.
            _bkSecret.Watermark = string.IsNullOrEmpty(cur.BackupSecret) ? "(none set)" : "(saved: type to change it)";
            _bkPort.Value = cur.BackupPort;
            _bkPeer.Text = cur.BackupPeer ?? "";
            _bkTakeover.Value = cur.BackupTakeoverMs;
            _bkOffset.Value = cur.BackupOffsetMs;
            _bkTimecode.IsChecked = cur.BackupSendTimecodeWhileFollowing;
            _bkAutoShow.IsChecked = cur.BackupAutoUpdateShow;
            // Only the exact string "midi" selects the second switch kind; null or any other value
            // selects the first.
            _bkSwitchKind.SelectedIndex = cur.BackupSwitchKind == "midi" ? 1 : 0;
            _bkSwitchTarget.Text = cur.BackupSwitchTarget ?? "";
            _bkSwitchMessage.Text = cur.BackupSwitchMessage ?? "";

            // Web remote: the PIN is what stands between the network and the switchboard.
            _webOn.IsChecked = cur.WebRemoteEnabled;
            _webPort.Value = cur.WebRemotePort;
            // Wide enough to show a five-digit port in full.
            foreach (var n in new[] { _oscPort, _outPort, _bkPort, _webPort }) n.Width = 170;
            // A null saved PIN is checked as an empty string. A trimmed PIN that passes IsValidPin
            // is kept; one that fails is replaced in the field by a fresh PIN from NewPin.
            _webPin.Text = WebRemoteServer.IsValidPin((cur.WebRemotePin ?? "").Trim())
                ? cur.WebRemotePin.Trim()
                : WebRemoteServer.NewPin();
            ShowWebAddresses();

            // The remaining pages are loaded from the same settings object after these basics.
            LoadExtras(cur);
            LoadProfiles(cur);
        }
    }
}
