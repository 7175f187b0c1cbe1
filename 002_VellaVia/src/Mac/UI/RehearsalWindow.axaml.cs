/*
 * Plays one audio file for rehearsal through a chain of providers: the file source, then
 * time-stretch, then mix, then a failure-catching wrapper, and finally a silence-padded platform
 * output. The constructor builds the layout. When the window opens, StartAsync builds the chain,
 * restores the settings saved for the file, opens the output and starts a 30 ms timer. Shutdown
 * saves the settings and tears everything down when the window closes. Buttons, keys, the waveform
 * and remote commands all go through the same methods, so IN/OUT stay in step between the waveform
 * and the source. A ramped loop raises SPEED each time the source wraps round the region.
 */
namespace VellaVia.Mac.UI
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Shapes;
    using Avalonia.Input;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Threading;

    /// <summary>
    /// For rehearsals only: plays a cue's audio file with its own In, Out, loop, volume,
    /// pan, speed and pitch, and changes nothing in the show. Those settings are kept for
    /// that file when the window closes, and put back the next time it is opened.
    /// </summary>
    public sealed class RehearsalWindow : Window
    {
        readonly string _file;
        readonly string _cueName;
        /// <summary>
        /// Null until StartAsync opens the file, and null again after Shutdown; most methods return
        /// early while it is null.
        /// </summary>
        RehearsalSource _source;
        TimeStretchProvider _stretch;
        RehearsalMixProvider _mix;
        /// <summary>
        /// Rebuilt on every OpenOutput; Tick and ReopenIfFailed poll its Failure to notice playback
        /// errors.
        /// </summary>
        SafeSampleProvider _safe;
        IPlaybackOutput _out;
        /// <summary>
        /// Set when the output reports it stopped, so that the next PLAY reopens the output instead
        /// of playing a dead one.
        /// </summary>
        bool _outputEnded;
        /// <summary>
        /// Makes Tick report a playback failure once per opened output; OpenOutput clears it.
        /// </summary>
        bool _failureShown;
        /// <summary>
        /// True until StartAsync has restored the saved values; while set, slider changes only
        /// update their text and do not reach the mix, the ramp hint or the playhead.
        /// </summary>
        bool _loading = true;
        /// <summary>
        /// Filled in from a background computation after the window opens; RemotePeaks reads it
        /// through a local snapshot.
        /// </summary>
        float[] _peaks;

        readonly TrimWaveform _wave = new TrimWaveform { Height = 170, ClickSeeks = true };
        readonly TextBlock _title = new TextBlock { FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Cyan, TextTrimming = TextTrimming.CharacterEllipsis };
        readonly TextBlock _times = new TextBlock { FontSize = 14, FontFamily = new FontFamily("Menlo"), Foreground = Brushes.White };
        readonly Button _play, _loop;
        const string ToInIcon = "M5 5h3v14H5z M19 5L9 12l10 7z";
        const string LoopIcon = "M4 12a8 8 0 1 0 2.5-5.8 M4 4v4h4";
        const string RampIcon = "M5 19L19 5 M10 5h9v9";
        /// <summary>
        /// What the play button shows now, so UpdateButtons can skip rebuilding the button on the
        /// many ticks where nothing changed.
        /// </summary>
        bool _playShowsPause;
        /// <summary>
        /// Volume runs from -40 to +12 dB, with the bottom shown and sent as silence; speed runs
        /// from 50 to 150 %; pitch runs ±12 semitones; pan runs -100 to 100 and is scaled to -1..1
        /// for the mix.
        /// </summary>
        readonly Slider _volume = Make(-40, 12, 0), _speed = Make(50, 150, 100), _pitch = Make(-12, 12, 0), _pan = Make(-100, 100, 0);
        readonly TextBlock _volumeText = Value(), _speedText = Value(), _pitchText = Value(), _panText = Value();
        readonly CheckBox _remember = new CheckBox { Content = "Remember these settings for this file", IsChecked = true };
        readonly Button _forget;
        readonly Button _rampButton;
        readonly RadioButton _rampByStep = new RadioButton { Content = "Raise the speed by", GroupName = "ramp", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
        readonly RadioButton _rampByLoops = new RadioButton { Content = "or reach 100% in", GroupName = "ramp", VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// The step box and the loops box both hold whole numbers from 1 to 50; StartAsync and
        /// RemoteCommand clamp to the same range.
        /// </summary>
        readonly NumericUpDown _rampStep = new NumericUpDown { Minimum = 1, Maximum = 50, Value = 10, Increment = 1, FormatString = "0", Width = 104, ClipValueToMinMax = true, VerticalAlignment = VerticalAlignment.Center };
        readonly NumericUpDown _rampLoops = new NumericUpDown { Minimum = 1, Maximum = 50, Value = 6, Increment = 1, FormatString = "0", Width = 104, ClipValueToMinMax = true, VerticalAlignment = VerticalAlignment.Center };
        readonly TextBlock _rampText = new TextBlock { Foreground = Hint, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        readonly DispatcherTimer _tick;

        /// <summary>
        /// The last known heard position, used as the position while not playing and moved by Seek.
        /// </summary>
        double _playhead;
        /// <summary>
        /// Starts at -1 so that the first IN set always counts as a move in PlayheadFollowsIn.
        /// </summary>
        double _lastIn = -1;
        /// <summary>
        /// Non-null only while a ramped loop is running.
        /// </summary>
        RampedLoop _ramp;
        /// <summary>
        /// The loop state from before the ramp forced looping on. EndRamp puts it back, and
        /// Shutdown saves it instead of the forced state.
        /// </summary>
        bool _rampLoopWas;
        /// <summary>
        /// True while the ramp code changes loop or speed itself, so that SetLoop does not treat
        /// the change as the user ending the ramp.
        /// </summary>
        bool _rampSetting;
        /// <summary>
        /// SPEED as of the last ramp check; a different value means the user moved the slider
        /// during the ramp.
        /// </summary>
        int _lastSpeed = -1;

        static readonly IBrush Back = new SolidColorBrush(Color.FromRgb(24, 24, 30));
        static readonly IBrush Hint = new SolidColorBrush(Color.FromRgb(150, 150, 160));
        static readonly IBrush Cyan = new SolidColorBrush(Color.FromRgb(80, 228, 255));
        static readonly IBrush Bad = new SolidColorBrush(Color.FromRgb(255, 110, 110));
        static readonly IBrush GreyBack = new SolidColorBrush(Color.FromRgb(56, 56, 70));
        static readonly IBrush PlayGreen = new SolidColorBrush(Color.FromRgb(32, 150, 72));
        static readonly IBrush PauseAmber = new SolidColorBrush(Color.FromRgb(150, 104, 24));
        static readonly IBrush LoopOnBack = new SolidColorBrush(Color.FromRgb(28, 120, 128));
        static readonly IBrush RampOrange = new SolidColorBrush(Color.FromRgb(196, 120, 24));
        static readonly IBrush Warn = new SolidColorBrush(Color.FromRgb(240, 170, 60));

        /// <summary>
        /// Only the layout is built here; the audio is opened later by the Opened handler, so every
        /// handler wired here must cope with a null _source.
        /// </summary>
        public RehearsalWindow(string cueName, string audioFile)
        {
            _cueName = cueName;
            _file = audioFile;
            Title = "Rehearsal · " + cueName;
            Width = 980; Height = 580; MinWidth = 720; MinHeight = 500;
            Background = Back;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            _title.Text = "REHEARSAL  ·  " + cueName;

            _play = Btn("", PlayGreen, 130, TogglePlay);
            SetIconText(_play, "M7 5l12 7-12 7z", true, "PLAY");
            var stop = Btn("", GreyBack, 100, StopPlayback);
            SetIconText(stop, "M6 6h12v12H6z", true, "STOP");
            var toIn = Btn("", GreyBack, 120, () => MovePlayhead(_wave.InSec));
            SetIconText(toIn, ToInIcon, true, "TO IN");
            ToolTip.SetTip(toIn, "Move the playhead to IN ( , or Home): PLAY starts from there. While playing, it jumps there. ( . or End: to OUT)");
            ToolTip.SetTip(_play, "Play / pause (your GO keys, or the PAUSE key)");
            ToolTip.SetTip(stop, "Stop and go back to IN (Esc, as on the main screen)");
            // With no source open, ?? true yields false, and SetLoop then returns early anyway.
            _loop = Btn("", LoopOnBack, 120, () => SetLoop(!(_source?.LoopOn ?? true)));
            SetIconText(_loop, LoopIcon, false, "LOOP ON");
            var markIn = Btn("MARK IN", new SolidColorBrush(Color.FromRgb(30, 100, 55)), 100, MarkIn);
            var markOut = Btn("MARK OUT", new SolidColorBrush(Color.FromRgb(120, 40, 36)), 100, MarkOut);
            var whole = Btn("WHOLE FILE", GreyBack, 110, () => SetRegion(0, _source?.DurationSec ?? 0));
            _forget = Btn("Forget saved", GreyBack, 110, ForgetSaved);
            ToolTip.SetTip(toIn, "Play from IN (Home)");
            ToolTip.SetTip(markIn, "IN at the playhead (I)");
            ToolTip.SetTip(markOut, "OUT at the playhead (O)");
            ToolTip.SetTip(_remember, "IN, OUT, loop, volume, pan, speed and pitch come back next time this file is rehearsed. The show is never changed.");

            var transport = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            foreach (var b in new[] { _play, stop, toIn, _loop, markIn, markOut, whole })
                transport.Children.Add(b);

            var mixGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*"), ColumnSpacing = 18 };
            AddSlider(mixGrid, 0, "VOLUME", _volume, _volumeText, 0, 6, "Double-click for 0 dB");
            AddSlider(mixGrid, 1, "SPEED", _speed, _speedText, 100, 10, "Slower or faster without changing the pitch. Double-click for 100%.");
            AddSlider(mixGrid, 2, "PITCH", _pitch, _pitchText, 0, 1, "Higher or lower without changing the speed (semitones). Double-click for 0.");
            AddSlider(mixGrid, 3, "PAN", _pan, _panText, 0, 50, "Double-click for center.");

            _rampButton = Btn("", GreyBack, 170, ToggleRamp);
            // Called before any ramp exists, so the button gets its idle icon, text and colour.
            ShowRampButton();
            ToolTip.SetTip(_rampButton, "Loops IN to OUT, a little faster each time round, from the SPEED setting up to 100%. Plays once at 100%, then stops (R).");
            ToolTip.SetTip(_rampByStep, "The same increase every time round");
            ToolTip.SetTip(_rampByLoops, "Works out the increase: from 40% in 6 loops is 10% a loop");
            var rampBoxes = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var c in new Control[] { _rampButton, _rampByStep, _rampStep, Caption("% each loop"), _rampByLoops, _rampLoops, Caption("loops") })
            {
                // The ramp button gets a wide right gap, the caption texts are spaced from both
                // neighbours, and the other controls get a small right gap.
                c.Margin = c == (Control)_rampButton ? new Thickness(0, 0, 16, 0)
                    : c is TextBlock ? new Thickness(6, 0, 18, 0) : new Thickness(0, 0, 6, 0);
                rampBoxes.Children.Add(c);
            }
            var rampRow = new StackPanel { Spacing = 8 };
            rampRow.Children.Add(rampBoxes);
            rampRow.Children.Add(_rampText);
            // Typing in a box or focusing it selects that box's mode, so the hint and the ramp
            // follow the box last touched.
            _rampStep.ValueChanged += (s, e) => { _rampByStep.IsChecked = true; UpdateRampHint(); };
            _rampLoops.ValueChanged += (s, e) => { _rampByLoops.IsChecked = true; UpdateRampHint(); };
            _rampStep.GotFocus += (s, e) => _rampByStep.IsChecked = true;
            _rampLoops.GotFocus += (s, e) => _rampByLoops.IsChecked = true;
            // The two radios share one group, so checking either one flips _rampByStep; this
            // single handler covers both.
            _rampByStep.IsCheckedChanged += (s, e) => UpdateRampHint();

            var savedRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
            savedRow.Children.Add(_remember);
            savedRow.Children.Add(_forget);

            var column = new StackPanel { Margin = new Thickness(18, 14), Spacing = 12 };
            column.Children.Add(_title);
            column.Children.Add(new TextBlock
            {
                Text = "For rehearsals only: nothing here changes the cue or the show. "
                     + "GO keys play/pause · I mark IN · O mark OUT · L loop · R ramped loop · , or Home to IN · . or End to OUT · < > move · Esc close. "
                     + "Click or drag the waveform to move the playhead, double-click it to set IN there; drag IN / OUT by their lines (by their flags when the playhead is on them).",
                Foreground = Hint, FontSize = 12, TextWrapping = TextWrapping.Wrap
            });
            column.Children.Add(_wave);
            column.Children.Add(_times);
            column.Children.Add(transport);
            column.Children.Add(mixGrid);
            column.Children.Add(rampRow);
            column.Children.Add(savedRow);
            // Scrolls when the window is short, so the mix and rehearsal rows stay reachable.
            Content = new ScrollViewer { Content = column };

            // Dragging IN or OUT has already updated the waveform, so the new region goes straight
            // to the source, without SetRegion's clamping.
            _wave.TrimChanged += () => { _source?.SetRegion(_wave.InSec, _wave.OutSec); PlayheadFollowsIn(); UpdateTimes(); };
            _wave.Seek += MovePlayhead;
            // Double-clicking sets IN there and keeps OUT unless OUT would fall within 0.1 s of
            // it. With OUT at 5 s, a double-click at 7 s gives 7.0 to 7.1 s.
            _wave.DoubleClickAt += s => SetRegion(s, Math.Max(_wave.OutSec, s + 0.1));
            foreach (var s in new[] { _volume, _speed, _pitch, _pan })
                s.PropertyChanged += (o, e) => { if (e.Property == RangeBase.ValueProperty) ApplyMix(); };

            // Tunnel routing lets the window see keys before focused children such as the number
            // boxes.
            AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel, handledEventsToo: false);

            // About 33 updates a second. The timer is created here but started only once
            // StartAsync has a source and an output.
            _tick = new DispatcherTimer(TimeSpan.FromMilliseconds(30), DispatcherPriority.Normal, (s, e) => Tick());
            Opened += async (s, e) => await StartAsync();
            // Closing runs Shutdown even when opening failed; in that case _source is null and
            // nothing is saved.
            Closing += (s, e) => Shutdown();
        }

        public string CueName { get { return _cueName; } }

        /// <summary>
        /// Snapping to ticks one unit apart keeps every slider on whole numbers, which the saved
        /// and remote values are rounded to as well.
        /// </summary>
        static Slider Make(double min, double max, double value)
        { return new Slider { Minimum = min, Maximum = max, Value = value, SmallChange = 1, LargeChange = 5, IsSnapToTickEnabled = true, TickFrequency = 1 }; }
        static TextBlock Caption(string text)
        { return new TextBlock { Text = text, Foreground = Hint, FontSize = 13, VerticalAlignment = VerticalAlignment.Center }; }
        static TextBlock Value()
        { return new TextBlock { FontFamily = new FontFamily("Menlo"), FontSize = 13, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Right }; }
        /// <summary>
        /// Replaces the button's content with an icon and bold text. Outline icons get a thicker
        /// stroke than solid ones.
        /// </summary>
        static void SetIconText(Button button, string icon, bool solid, string text)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(UiTheme.Icon(icon, Brushes.White, 13, solid ? 1.2 : 2.2, solid));
            row.Children.Add(new TextBlock { Text = text, FontWeight = FontWeight.Bold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
            button.Content = row;
            button.Padding = new Thickness(0);
        }
        static Button Btn(string text, IBrush back, double width, Action click)
        {
            // Not focusable, so clicking a button leaves keyboard focus where it was and keys keep
            // reaching OnKey.
            var b = new Button { Content = text, Background = back, Foreground = Brushes.White, FontWeight = FontWeight.Bold, Width = width, Height = 38, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, Focusable = false };
            b.Click += (s, e) => click();
            return b;
        }
        /// <summary>
        /// Stacks a caption, a right-docked value text, the slider and a tick strip, and resets the
        /// slider when it or its value text is double-tapped.
        /// </summary>
        static void AddSlider(Grid grid, int column, string caption, Slider slider, TextBlock value, double reset, double tickEvery, string tip)
        {
            var head = new DockPanel();
            DockPanel.SetDock(value, Dock.Right);
            head.Children.Add(value);
            head.Children.Add(new TextBlock { Text = caption, FontSize = 11, FontWeight = FontWeight.Bold, Foreground = Hint });
            var stack = new StackPanel { Spacing = 2 };
            stack.Children.Add(head);
            stack.Children.Add(slider);
            // The tick strip is pulled up under the slider and ignores hit tests, so clicks still
            // reach the slider.
            stack.Children.Add(new FaderTickStrip { Minimum = slider.Minimum, Maximum = slider.Maximum, Every = tickEvery, Height = 5, Margin = new Thickness(0, -9, 0, 0), IsHitTestVisible = false });
            ToolTip.SetTip(stack, tip);
            slider.DoubleTapped += (s, e) => slider.Value = reset;
            UiTheme.ResetTo(slider, reset);
            value.DoubleTapped += (s, e) => slider.Value = reset;
            Grid.SetColumn(stack, column);
            grid.Children.Add(stack);
        }

        /// <summary>
        /// Order matters. The source must exist before SetRegion and SetLoop, the values are
        /// restored while _loading is still set, and only then are they pushed to the mix and the
        /// output opened.
        /// </summary>
        async Task StartAsync()
        {
            try { _source = new RehearsalSource(_file); }
            catch (Exception e)
            {
                // The window closes itself when the file can't be opened; Shutdown then finds no
                // source and saves nothing.
                await Dialogs.Tell(this, "Rehearsal", "Couldn't open the audio for rehearsal:\n" + e.Message);
                Close(); return;
            }
            _stretch = new TimeStretchProvider(_source);
            _mix = new RehearsalMixProvider(_stretch);
            // The waveform needs the duration before SetRegion writes IN and OUT into it.
            _wave.DurationSec = _source.DurationSec;

            var saved = RehearsalStore.Load(_file);
            if (saved != null)
            {
                // A saved OUT that is not after IN falls back to the end of the file; SetRegion
                // clamps both to the file's length.
                SetRegion(saved.InSec, saved.OutSec > saved.InSec ? saved.OutSec : _source.DurationSec);
                SetLoop(saved.LoopOn);
                // Saved values are rounded and clamped to the slider ranges, so a value saved
                // outside a range comes back at its nearest end.
                _volume.Value = Clamp(Math.Round(saved.VolumeDb), _volume);
                _pan.Value = Clamp(Math.Round(saved.Pan * 100), _pan);
                _speed.Value = Clamp(Math.Round(saved.SpeedPct), _speed);
                _pitch.Value = Clamp(Math.Round(saved.PitchSemitones), _pitch);
                _rampStep.Value = (decimal)Math.Max(1, Math.Min(50, Math.Round(saved.RampStepPct)));
                _rampLoops.Value = (decimal)Math.Max(1, Math.Min(50, saved.RampLoops));
                if (saved.RampByLoops) _rampByLoops.IsChecked = true; else _rampByStep.IsChecked = true;
            }
            else
            {
                SetRegion(0, _source.DurationSec);
                SetLoop(true);
            }
            _forget.IsEnabled = saved != null;
            // PlayheadFollowsIn does nothing while _loading, so the playhead is put on the
            // restored IN here.
            Seek(_wave.InSec);

            // Clearing _loading before ApplyMix lets the restored slider values reach the mix and
            // the stretch in one go.
            _loading = false;
            ApplyMix();
            UpdateRampHint();
            OpenOutput();
            _tick.Start();

            // The waveform can take a moment on a long file; it is only a picture.
            try
            {
                // Fifty bins a second, kept between 2000 and 200000. A 180 s file gets 9000 bins,
                // and a 20 s file is raised to 2000.
                var bins = (int)Math.Max(2000, Math.Min(200000, _source.DurationSec * 50));
                // Read on a thread-pool thread. The await resumes on the UI thread, where the
                // peaks are stored and drawn.
                var peaks = await Task.Run(() => WaveformPeaks.Compute(_file, bins));
                _peaks = peaks;
                _wave.Peaks = peaks;
                _wave.InvalidateVisual();
            }
            catch (Exception e)
            {
                // On failure the waveform stays without peaks; playback and the controls work as
                // before.
                Log.Warn("Rehearsal: the waveform couldn't be read.", e);
            }
        }

        static double Clamp(double v, Slider s) { return Math.Max(s.Minimum, Math.Min(s.Maximum, v)); }

        /// <summary>
        /// Runs from the Closing event. Settings are saved only when a source was opened and
        /// "Remember" is ticked.
        /// </summary>
        void Shutdown()
        {
            _tick.Stop();
            if (_source != null && _remember.IsChecked == true)
                RehearsalStore.Save(_file, new RehearsalSettings
                {
                    InSec = _wave.InSec,
                    OutSec = _wave.OutSec,
                    LoopOn = _ramp != null ? _rampLoopWas : _source.LoopOn,
                    VolumeDb = _volume.Value,
                    Pan = _pan.Value / 100.0,
                    SpeedPct = _ramp != null ? _ramp.StartPct : _speed.Value,
                    PitchSemitones = _pitch.Value,
                    RampByLoops = _rampByLoops.IsChecked == true,
                    RampStepPct = (double)(_rampStep.Value ?? 10m),
                    RampLoops = (int)(_rampLoops.Value ?? 6m),
                });
            // The output is stopped before the source is disposed, since the source sits at the
            // bottom of the chain the output reads from.
            CloseOutput();
            _source?.Dispose();
            _source = null;
        }

        /// <summary>
        /// Always closes any previous output first, then wraps the mix in a new failure-catching
        /// provider and resets both failure flags.
        /// </summary>
        void OpenOutput()
        {
            CloseOutput();
            try
            {
                _safe = new SafeSampleProvider(_mix, "Rehearsal: " + _cueName);
                _failureShown = false;
                _outputEnded = false;
                _out = AudioPlatform.Outputs.Open(new SilencePaddedProvider(_safe), -1, true, 120);
                _out.Stopped += Output_Stopped;
            }
            catch (Exception e)
            {
                // With _out null, the next PLAY goes through ReopenIfFailed and tries to open the
                // output again.
                _out = null;
                Log.Warn("Rehearsal couldn't open its audio output.", e);
                ShowProblem("Couldn't open the audio output: " + e.Message);
            }
        }

        /// <summary>
        /// Marks the output as ended whether or not an exception came with it; only an exception is
        /// logged and shown.
        /// </summary>
        void Output_Stopped(Exception ex)
        {
            _outputEnded = true;
            if (ex != null)
            {
                Log.Warn("Rehearsal output stopped.", ex);
                ShowProblem("The audio output stopped: " + ex.Message);
            }
            UpdateButtons();
        }

        void ShowProblem(string message)
        {
            // The problem stays in the title until ClearProblem runs when PLAY reopens the output.
            _title.Text = "REHEARSAL  ·  " + _cueName + "     ⚠ " + message + " (press PLAY to try again)";
            _title.Foreground = Bad;
        }

        void ClearProblem()
        {
            _title.Text = "REHEARSAL  ·  " + _cueName;
            _title.Foreground = Cyan;
        }

        /// <summary>
        /// Reopens when there is no output, when the wrapper caught a failure, or when the output
        /// stopped. The stretch is reset first so that audio buffered before the failure is
        /// dropped.
        /// </summary>
        void ReopenIfFailed()
        {
            if (_out == null || (_safe != null && _safe.Failure != null) || _outputEnded)
            {
                ClearProblem();
                _stretch.Reset();
                OpenOutput();
            }
        }

        void CloseOutput()
        {
            if (_out == null) return;
            // Unsubscribing before Stop keeps a deliberate stop from setting _outputEnded or
            // showing a problem. Errors from Stop or Dispose are ignored.
            _out.Stopped -= Output_Stopped;
            try { _out.Stop(); _out.Dispose(); } catch { }
            _out = null;
        }

        void ForgetSaved()
        {
            // Unticking "Remember" keeps Shutdown from saving the settings straight back on close.
            RehearsalStore.Forget(_file);
            _remember.IsChecked = false;
            _forget.IsEnabled = false;
        }

        // --- Playback -----------------------------------------------------------

        bool IsPlaying { get { return _out != null && _out.State == NAudio.Wave.PlaybackState.Playing; } }

        /// <summary>
        /// Tries to reopen a failed output only when starting. Starting at OUT, or within 50 ms
        /// before it, or after the source has ended restarts from IN: with OUT at 30.00 s and the
        /// position at 29.97 s, PLAY seeks to IN.
        /// </summary>
        void TogglePlay()
        {
            if (_source == null) return;
            if (!IsPlaying) ReopenIfFailed();
            if (_out == null) return;
            if (IsPlaying) _out.Pause();
            else
            {
                if (_source.Ended || CurrentPosition() >= _wave.OutSec - 0.05) Seek(_wave.InSec);
                _out.Play();
            }
            UpdateButtons();
        }

        /// <summary>
        /// Seeks even while playing, so it jumps to the new spot, and starts the output if it was
        /// not already playing.
        /// </summary>
        void PlayFrom(double sec)
        {
            if (_source == null) return;
            if (!IsPlaying) ReopenIfFailed();
            if (_out == null) return;
            Seek(sec);
            if (!IsPlaying) _out.Play();
            UpdateButtons();
        }

        /// <summary>
        /// Pauses rather than stops, so the output stays open. A running ramp is ended first, which
        /// puts back the speed and loop from before it.
        /// </summary>
        void StopPlayback()
        {
            if (_out == null || _source == null) return;
            if (_ramp != null) EndRamp("Ramped loop stopped");
            _out.Pause();
            Seek(_wave.InSec);
            UpdateButtons();
        }

        /// <summary>
        /// Clamps to the file, not to the region, so the playhead can sit outside IN..OUT.
        /// </summary>
        void MovePlayhead(double sec)
        {
            if (_source == null) return;
            Seek(Math.Max(0, Math.Min(_source.DurationSec, sec)));
            UpdateTimes();
        }

        /// <summary>
        /// Callers make sure the source and stretch exist. Resetting the stretch drops audio
        /// buffered from the old position so it is not heard after the jump.
        /// </summary>
        void Seek(double sec)
        {
            _source.Seek(sec);
            _stretch.Reset();
            _playhead = sec;
            _wave.PlaySec = sec;
            _wave.InvalidateVisual();
        }

        /// <summary>The file position the ear is hearing now (the reader runs ahead of the ear).</summary>
        double CurrentPosition()
        {
            if (_source == null) return 0;
            if (!IsPlaying) return _playhead;
            var speed = _speed.Value / 100.0;
            var read = _source.PositionSec;
            // At 50 % speed, 120 ms of output covers only 0.06 s of the file, which is why the
            // constant is multiplied by speed.
            var lag = _stretch.BufferedSourceSeconds + 0.12 * speed;   // ~120 ms of output is queued
            var pos = read - lag;
            if (_source.Wraps > 0)
            {
                double wrapPos, wrapAt;
                _source.LastWrap(out wrapPos, out wrapAt);
                // Just after a loop wrap the ear still hears audio from before the wrap. With
                // wrapPos 20 s, wrapAt 5 s, a read position of 5.1 s and a lag of 0.32 s, the
                // result is 20 - (0.32 - 0.1) = 19.78 s rather than a time before IN.
                if (read >= wrapAt && read - wrapAt < lag) pos = wrapPos - (lag - (read - wrapAt));
            }
            return Math.Max(0, Math.Min(_source.DurationSec, pos));
        }

        /// <summary>
        /// Each tick pauses playback once the source has ended, services the ramp, reports a caught
        /// failure once, moves the drawn playhead while playing, and refreshes the button and the
        /// times.
        /// </summary>
        void Tick()
        {
            if (_source == null) return;
            if (IsPlaying && _source.Ended) _out.Pause();
            ServiceRamp();
            if (!_failureShown && _safe != null && _safe.Failure != null)
            {
                _failureShown = true;
                if (IsPlaying) _out.Pause();
                ShowProblem("Playback failed: " + _safe.Failure.Message);
            }
            if (IsPlaying)
            {
                _playhead = CurrentPosition();
                _wave.PlaySec = _playhead;
                _wave.InvalidateVisual();
            }
            UpdateButtons();
            UpdateTimes();
        }

        void MarkIn()
        {
            if (_source == null) return;
            var pos = CurrentPosition();
            // OUT is pushed to at least 0.1 s after the new IN, so marking IN past OUT still
            // leaves a valid region.
            SetRegion(pos, Math.Max(_wave.OutSec, pos + 0.1));
        }

        void MarkOut()
        {
            if (_source == null) return;
            var pos = CurrentPosition();
            // A mark within 0.1 s after IN, or before it, is ignored.
            if (pos <= _wave.InSec + 0.1) return;
            SetRegion(_wave.InSec, pos);
            // While looping, playback restarts from IN so the new loop is heard at once.
            if (IsPlaying && _source.LoopOn) PlayFrom(_wave.InSec);
        }

        /// <summary>
        /// Keeps IN at least 0.1 s before the end and OUT at least 0.1 s after IN. In a 60 s file,
        /// asking for 70 to 80 s gives 59.9 to 60 s.
        /// </summary>
        void SetRegion(double inSec, double outSec)
        {
            if (_source == null) return;
            var dur = _source.DurationSec;
            inSec = Math.Max(0, Math.Min(dur - 0.1, inSec));
            outSec = Math.Max(inSec + 0.1, Math.Min(dur, outSec));
            _wave.InSec = inSec; _wave.OutSec = outSec;
            _wave.InvalidateVisual();
            _source.SetRegion(inSec, outSec);
            PlayheadFollowsIn();
            UpdateTimes();
        }

        void PlayheadFollowsIn()
        {
            // A move of more than half a millisecond counts. _lastIn is updated even while
            // loading, so the restored IN becomes the baseline.
            var inMoved = Math.Abs(_wave.InSec - _lastIn) > 0.0005;
            _lastIn = _wave.InSec;
            if (_loading || _source == null || _stretch == null) return;   // building the window
            // While playing, moving IN leaves the playhead alone; when stopped, the playhead
            // follows IN so that PLAY starts there.
            if (inMoved && !IsPlaying) Seek(_wave.InSec);
        }

        void SetLoop(bool on)
        {
            if (_source == null) return;
            // Turning the loop off while the ramp is running means doing without the ramp:
            // it exists to count times round, which there is no longer any.
            if (_ramp != null && !_rampSetting) EndRamp("Ramped loop stopped: loop changed");
            _source.LoopOn = on;
            SetIconText(_loop, LoopIcon, false, on ? "LOOP ON" : "LOOP OFF");
            _loop.Background = on ? LoopOnBack : GreyBack;
        }

        int SpeedPct { get { return (int)Math.Round(_speed.Value); } }

        /// <summary>The step in percent: worked out from the loops, or as it is.</summary>
        double RampStep()
        {
            if (_rampByLoops.IsChecked != true)
                return (double)(_rampStep.Value ?? 10);
            return RampedLoop.StepForLoops(SpeedPct, (int)(_rampLoops.Value ?? 6));
        }

        void ToggleRamp()
        {
            if (_ramp != null) EndRamp("Ramped loop stopped");
            else StartRamp();
        }

        /// <summary>
        /// Refuses when SPEED is already 100 % or more. Otherwise it forces looping on and plays
        /// from IN. If playback still isn't running afterwards, it puts the loop state back and
        /// creates no ramp.
        /// </summary>
        void StartRamp()
        {
            if (_source == null) return;
            if (SpeedPct >= 100)
            {
                _rampText.Foreground = Warn;
                _rampText.Text = "Set SPEED below 100% first: the ramp goes up from there.";
                return;
            }
            _rampLoopWas = _source.LoopOn;
            _rampSetting = true;
            try { SetLoop(true); PlayFrom(_wave.InSec); }
            finally { _rampSetting = false; }
            if (!IsPlaying) { SetLoop(_rampLoopWas); return; }   // couldn't start
            // The ramp gets the start speed, the step box's value, the loop count (0 when stepping
            // by a fixed amount) and the source's current wrap count as its baseline.
            _ramp = new RampedLoop(SpeedPct, (double)(_rampStep.Value ?? 10),
                _rampByLoops.IsChecked == true ? (int)(_rampLoops.Value ?? 6) : 0, _source.Wraps);
            _lastSpeed = SpeedPct;
            // The step and loops boxes are locked while the ramp runs, so RampStep and the hint
            // can't drift from the running ramp.
            SetRampBoxesEnabled(false);
            ShowRampButton();
            ShowRampProgress();
        }

        /// <summary>Each time round the loop: pick up a changed SPEED, count the passes.</summary>
        void ServiceRamp()
        {
            if (_ramp == null) return;
            if (SpeedPct != _lastSpeed)
            {
                _lastSpeed = SpeedPct;
                _ramp.Retarget(SpeedPct);
                _rampSetting = true;
                try { SetLoop(!_ramp.Final); }   // the last pass plays through once and stops
                finally { _rampSetting = false; }
                ShowRampProgress();
            }
            // When the ramp reports a new pass, the slider is set to the ramp's speed, which also
            // goes through ApplyMix to the stretch. _lastSpeed is updated so the change isn't
            // taken for the user's.
            if (_ramp.Advance(_source.Wraps))
            {
                _rampSetting = true;
                try
                {
                    _speed.Value = Clamp(Math.Round(_ramp.SpeedPct), _speed);
                    _lastSpeed = SpeedPct;
                    if (_ramp.Final) SetLoop(false);
                }
                finally { _rampSetting = false; }
                ShowRampProgress();
            }
            // The final pass plays with loop off, so the source ends at OUT and the ramp finishes
            // here.
            if (_ramp.Final && _source.Ended)
                EndRamp($"Done: {_ramp.Pass} passes, the last at 100%");
        }

        /// <summary>
        /// Clears _ramp before doing anything else, so the SetLoop call below does not end the ramp
        /// a second time, and a second call returns at once.
        /// </summary>
        void EndRamp(string message, bool putBack = true)
        {
            var ramp = _ramp;
            _ramp = null;
            if (ramp == null) return;
            _rampSetting = true;
            try
            {
                if (putBack) _speed.Value = Clamp(Math.Round(ramp.StartPct), _speed);
                SetLoop(_rampLoopWas);
                if (_source != null && _source.Ended)
                {
                    // Puts the playhead back on IN so the next PLAY starts there.
                    Seek(_wave.InSec);   // the last pass left the playhead at OUT
                    UpdateButtons();
                }
            }
            finally { _rampSetting = false; }
            SetRampBoxesEnabled(true);
            ShowRampButton();
            _rampText.Foreground = Hint;
            // With a start of 40 % the message reads, for example, "Ramped loop stopped. Speed
            // back to 40%."
            _rampText.Text = message + (putBack && ramp.StartPct < 100
                ? $". Speed back to {(int)Math.Round(ramp.StartPct)}%." : ".");
        }

        void SetRampBoxesEnabled(bool on)
        {
            foreach (var c in new Control[] { _rampByStep, _rampByLoops, _rampStep, _rampLoops })
                c.IsEnabled = on;
        }

        void ShowRampButton()
        {
            var ramping = _ramp != null;
            SetIconText(_rampButton, ramping ? "M6 6h12v12H6z" : RampIcon, ramping, ramping ? "STOP RAMP" : "RAMPED LOOP");
            _rampButton.Background = ramping ? RampOrange : GreyBack;
        }

        void ShowRampProgress()
        {
            if (_ramp == null) return;
            _rampText.Foreground = Brushes.White;
            _rampText.Text = _ramp.Final
                ? $"Pass {_ramp.Pass} of {_ramp.TotalPasses}  ·  100%, last time through"
                : $"Pass {_ramp.Pass} of {_ramp.TotalPasses}  ·  {(int)Math.Round(_ramp.SpeedPct)}%  ·  +{FormatPct(_ramp.StepPct)}% a loop";
        }

        /// <summary>What the boxes work out to before it starts.</summary>
        void UpdateRampHint()
        {
            if (_ramp != null || _loading) return;   // still loading
            _rampText.Foreground = Hint;
            var from = SpeedPct;
            if (from >= 100) { _rampText.Text = "Starts from SPEED: set it below 100%"; return; }
            var step = RampStep();
            _rampText.Text = $"{from}% → 100%: +{FormatPct(step)}% a loop, {RampedLoop.PassesFor(from, step)} passes";
        }

        /// <summary>
        /// Whole numbers lose their decimals and others keep one: 10.02 gives "10", 7.5 gives "7.5"
        /// and 6.666 gives "6.7".
        /// </summary>
        static string FormatPct(double pct)
        { return Math.Abs(pct - Math.Round(pct)) < 0.05 ? ((int)Math.Round(pct)).ToString() : pct.ToString("0.#"); }

        /// <summary>
        /// The value texts are always updated; the audio is changed only once loading is over and
        /// the mix exists.
        /// </summary>
        void ApplyMix()
        {
            var db = (int)Math.Round(_volume.Value);
            // At the slider's bottom (-40) the text reads "-∞ dB" and the mix gets -60 dB.
            // Otherwise a sign is shown, as in "+6 dB", "-12 dB" or "0 dB".
            _volumeText.Text = db <= _volume.Minimum ? "-∞ dB" : (db).ToString("+0;-0;0") + " dB";
            var pan = (int)Math.Round(_pan.Value);
            // -30 shows "L 30", 25 shows "R 25" and 0 shows "C".
            _panText.Text = pan == 0 ? "C" : (pan < 0 ? "L " + (-pan) : "R " + pan);
            _speedText.Text = (int)Math.Round(_speed.Value) + "%";
            if (_ramp == null) UpdateRampHint();
            var semis = (int)Math.Round(_pitch.Value);
            _pitchText.Text = semis == 0 ? "0 st" : semis.ToString("+0;-0") + " st";
            if (_loading || _mix == null) return;
            _mix.VolumeDb = db <= _volume.Minimum ? -60 : db;
            _mix.Pan = pan / 100.0;
            _mix.PitchSemitones = semis;
            _stretch.Speed = _speed.Value / 100.0;
            UpdateTimes();
        }

        /// <summary>
        /// Called on every tick, but rebuilds the play button only when the playing state has
        /// flipped.
        /// </summary>
        void UpdateButtons()
        {
            var want = IsPlaying;
            if (_playShowsPause == want) return;
            _playShowsPause = want;
            SetIconText(_play, want ? "M7 5h3v14H7z M14 5h3v14h-3z" : "M7 5l12 7-12 7z", true, want ? "PAUSE" : "PLAY");
            _play.Background = want ? PauseAmber : PlayGreen;
        }

        /// <summary>
        /// Shows minutes and seconds with hundredths: 75.456 s gives "1:15.46".
        /// </summary>
        static string Precise(double sec)
        {
            sec = Math.Max(0, sec);
            var m = (int)(sec / 60);
            return m + ":" + (sec - m * 60).ToString("00.00");
        }

        void UpdateTimes()
        {
            if (_source == null) return;
            // The speed is kept at or above 0.01 so the length divided by speed can't divide by
            // zero.
            var speed = Math.Max(0.01, _speed.Value / 100.0);
            var length = _wave.OutSec - _wave.InSec;
            var text = "NOW " + Precise(_playhead) + "     IN " + Precise(_wave.InSec)
                     + "     OUT " + Precise(_wave.OutSec) + "     LENGTH " + Precise(length);
            // Only shown when the speed changes it: the point of the speed is that a long
            // file fits a short part of a show.
            if ((int)Math.Round(_speed.Value) != 100)
                text += "  →  " + Precise(length / speed) + " at " + (int)Math.Round(_speed.Value) + "%";
            // The text is assigned only when it changed, so the tick does not re-lay out the block
            // each time.
            if (_times.Text != text) _times.Text = text;
        }

        // --- Keys ---------------------------------------------------------------

        void OnKey(object sender, KeyEventArgs e)
        {
            var s = AppSettings.Current;
            if (s.PauseKey != KeyCode.None && VellaVia.Mac.Platform.MacKeys.From(e.Key, e.KeyModifiers) == s.PauseKey)
            {
                TogglePlay();
                e.Handled = true;
                return;
            }
            // < and > (Shift with , and .) move the playhead a short way.
            if (e.KeyModifiers == KeyModifiers.Shift && (e.Key == Key.OemComma || e.Key == Key.OemPeriod))
            {
                var direction = e.Key == Key.OemComma ? -1 : 1;
                // The step size comes from the settings, given how much of the file the waveform
                // shows.
                MovePlayhead(CurrentPosition() + direction * s.PlayheadKeyStep(_wave.VisibleSpan));
                e.Handled = true;
                return;
            }
            if (e.KeyModifiers != KeyModifiers.None) return;
            // Either Enter setting enables the Return key here; each GO key works only when its
            // setting is on.
            if ((e.Key == Key.Space && s.GoSpace)
                || (e.Key == Key.Return && (s.GoEnter || s.GoNumpadEnter))
                || (e.Key == Key.Add && s.GoNumpadPlus))
            { TogglePlay(); e.Handled = true; return; }
            switch (e.Key)
            {
                case Key.I: MarkIn(); break;
                case Key.O: MarkOut(); break;
                case Key.L: if (_source != null) SetLoop(!_source.LoopOn); break;
                case Key.R: ToggleRamp(); break;
                case Key.Home: case Key.OemComma: MovePlayhead(_wave.InSec); break;
                case Key.End: case Key.OemPeriod: MovePlayhead(_wave.OutSec); break;
                // Closing the window raises Closing, which saves the settings and shuts the audio
                // down.
                case Key.Escape: Close(); break;
                default: return;
            }
            e.Handled = true;
        }

        // --- Remote control -----------------------------------------------------

        /// <summary>Acts on a command from the phone app (<see cref="RemoteServer"/>).</summary>
        public void RemoteCommand(string action, double value)
        {
            if (_source == null) return;
            switch (action)
            {
                case "play": if (!IsPlaying) TogglePlay(); break;
                case "pause": if (IsPlaying) TogglePlay(); break;
                case "toggle": TogglePlay(); break;
                case "stop": StopPlayback(); break;
                case "fromin": MovePlayhead(_wave.InSec); break;
                case "markin": MarkIn(); break;
                case "markout": MarkOut(); break;
                case "loop": SetLoop(value >= 0.5); break;
                case "seek":
                    // Seeking while playing jumps and keeps playing; while stopped it only moves
                    // the playhead.
                    if (IsPlaying) PlayFrom(Math.Max(0, Math.Min(_source.DurationSec, value)));
                    else MovePlayhead(value);
                    break;
                // IN and OUT from the phone go through SetRegion, so they get the same clamping
                // and 0.1 s minimum gap as local edits.
                case "in": SetRegion(value, _wave.OutSec); break;
                case "out": SetRegion(_wave.InSec, value); break;
                case "whole": SetRegion(0, _source.DurationSec); break;
                case "speed": _speed.Value = Clamp(Math.Round(value), _speed); break;
                case "pitch": _pitch.Value = Clamp(Math.Round(value), _pitch); break;
                case "volume": _volume.Value = Clamp(Math.Round(value), _volume); break;
                case "pan": _pan.Value = Clamp(Math.Round(value), _pan); break;
                case "toout": MovePlayhead(_wave.OutSec); break;
                case "looptoggle": SetLoop(!_source.LoopOn); break;
                case "speedby": _speed.Value = Clamp(Math.Round(_speed.Value + value), _speed); break;
                case "pitchby": _pitch.Value = Clamp(Math.Round(_pitch.Value + value), _pitch); break;
                case "volumeby": _volume.Value = Clamp(Math.Round(_volume.Value + value), _volume); break;
                case "panby": _pan.Value = Clamp(Math.Round(_pan.Value + value), _pan); break;
                case "rampstart": if (_ramp == null) StartRamp(); break;
                case "rampstop": if (_ramp != null) EndRamp("Ramped loop stopped"); break;
                case "ramptoggle": ToggleRamp(); break;
                // Ramp settings are taken only while no ramp runs, matching the locked boxes on
                // screen.
                case "rampstep": if (_ramp == null) _rampStep.Value = (decimal)Math.Max(1, Math.Min(50, Math.Round(value))); break;
                case "ramploops": if (_ramp == null) _rampLoops.Value = (decimal)Math.Max(1, Math.Min(50, Math.Round(value))); break;
                case "rampmode": if (_ramp == null) { if (value >= 0.5) _rampByLoops.IsChecked = true; else _rampByStep.IsChecked = true; } break;
            }
            UpdateButtons();
            UpdateTimes();
        }

        /// <summary>The state the phone app is showing, read on the UI thread.</summary>
        public Dictionary<string, object> RemoteState()
        {
            var d = new Dictionary<string, object>();
            d["name"] = _cueName;
            d["ready"] = _source != null;
            if (_source == null) return d;
            d["playing"] = IsPlaying;
            d["pos"] = Math.Round(CurrentPosition(), 2);
            d["in"] = Math.Round(_wave.InSec, 2);
            d["out"] = Math.Round(_wave.OutSec, 2);
            d["dur"] = Math.Round(_source.DurationSec, 2);
            d["loop"] = _source.LoopOn;
            d["speed"] = (int)Math.Round(_speed.Value);
            d["pitch"] = (int)Math.Round(_pitch.Value);
            d["volume"] = (int)Math.Round(_volume.Value);
            d["pan"] = (int)Math.Round(_pan.Value);
            return d;
        }

        /// <summary>
        /// A waveform picture for the phone app, taken from the rehearsal's already-computed
        /// peaks: the whole file, or just the part between <paramref name="fromSec"/> and
        /// <paramref name="toSec"/>. <c>isDetail</c> is true when that part is less than the whole file.
        /// </summary>
        public float[] RemotePeaks(int count, ref double fromSec, ref double toSec, out bool isDetail)
        {
            isDetail = false;
            // Read once, so a background store of new peaks can't change the array partway through
            // the loop.
            var peaksSnapshot = _peaks;
            if (_source == null || peaksSnapshot == null || peaksSnapshot.Length == 0) return Array.Empty<float>();
            var dur = _source.DurationSec;
            if (dur <= 0) return Array.Empty<float>();
            if (toSec <= fromSec) { fromSec = 0; toSec = dur; }
            fromSec = Math.Max(0, Math.Min(dur, fromSec));
            toSec = Math.Max(fromSec + 0.001, Math.Min(dur, toSec));
            isDetail = toSec - fromSec < dur * 0.98;

            var bins = new float[count];
            for (int i = 0; i < count; i++)
            {
                var t0 = fromSec + (toSec - fromSec) * i / count;
                var t1 = fromSec + (toSec - fromSec) * (i + 1) / count;
                // With 9000 peaks for 180 s and count 300 over the whole file, each output bin
                // covers peaks 30i to 30i+30.
                var b0 = Math.Max(0, Math.Min(peaksSnapshot.Length - 1, (int)Math.Floor(t0 / dur * peaksSnapshot.Length)));
                // Each output bin reads at least one stored peak, even when zoomed in further than
                // the stored peaks resolve.
                var b1 = Math.Min(peaksSnapshot.Length, Math.Max(b0 + 1, (int)Math.Ceiling(t1 / dur * peaksSnapshot.Length)));
                float max = 0f;
                for (int j = b0; j < b1; j++) if (peaksSnapshot[j] > max) max = peaksSnapshot[j];
                bins[i] = max;
            }
            return bins;
        }
    }
}
