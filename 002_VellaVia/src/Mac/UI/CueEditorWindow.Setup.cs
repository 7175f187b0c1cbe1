/*
 * Builds the cue editor window: the constructor creates every control first, then fills seven tab
 * pages according to the kind of cue (quick hit, container, empty, missing, YouTube or file) and
 * the licensed features, and wires the events that keep the controls in step. All edits work on
 * _work, a clone of the cue. OK runs OkAsync, and Cancel or closing the window stops any preview.
 * The order matters: fields must exist before the page code and the event handlers use them, and
 * LoadValues runs only after the whole tree is built and set as Content.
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

using VellaVia.Mac.Platform;

namespace VellaVia.Mac.UI;

/// <summary>
/// The cue editor, one tabbed window. The cue is edited on a clone; Cancel closes the window.
/// </summary>
public sealed partial class CueEditorWindow : Window
{
    /// <summary>
    /// isHit switches to quick-hit wording and leaves out Mode/Loops, the timing group, the
    /// start-next delay and timecode output. When peaks is null and the cue has a file path, the
    /// peaks are read later from the file.
    /// </summary>
    public CueEditorWindow(CueItem cue, bool isHit, MasterBus master, float[]? peaks = null)
    {
        _cue = cue;
        // _cue stays the caller's object. Every cue-kind check below (IsContainer, IsEmpty,
        // IsMissing, IsYouTube, Mode, Duration, FilePath) reads the clone.
        _work = cue.Clone();
        _isHit = isHit;
        _master = master;
        // For a cue named Intro, the title reads "Edit cue — Intro"; a quick hit reads "Edit quick
        // hit — Intro".
        Title = (isHit ? "Edit quick hit — " : "Edit cue — ") + cue.DisplayName;
        Width = 940; Height = 860;
        MinWidth = 760; MinHeight = 560;
        Background = Back;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Styles.Add(UiTheme.Compact());
        // The name box is created here but placed above the tabs near the end, and it takes focus
        // when the window opens.
        _name = new TextBox();

        // The pages, one tab each.
        var audio = Page(); var behavior = Page(); var effects = Page(); var output = Page();
        var triggers = Page(); var showControl = Page(); var notes = Page();
        _file = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Hint, FontSize = 12 };
        _mode = new ComboBox { MinWidth = 320, HorizontalContentAlignment = HorizontalAlignment.Left };
        // Loops run from 2 to 999 in whole steps.
        _loops = UiTheme.ResetTo(Number(2m, 999m, 1, "0"), 2);
        // In and Out accept 0 to 36000 seconds in 0.1 steps; unlike In, Out is not wrapped in
        // ResetTo.
        _in = UiTheme.ResetTo(Number(0m, 36000m, new decimal(0.1), "0.00"), 0);
        _out = Number(0m, 36000m, new decimal(0.1), "0.00");
        _fadeIn = UiTheme.ResetTo(Number(0m, 600m, new decimal(0.1), "0.0#"), 0);
        _fadeOut = UiTheme.ResetTo(Number(0m, 600m, new decimal(0.1), "0.0#"), 0);
        _volume = UiTheme.ResetTo(Number(-60m, 12m, new decimal(0.5), "0.0"), 0);
        _pan = UiTheme.ResetTo(Number(-100m, 100m, 5, "0"), 0);
        // Post-wait and GO lockout both allow negative values, from -3600 to 3600; the GO lockout
        // note explains the sign.
        _postWait = UiTheme.ResetTo(Number(-3600m, 3600m, new decimal(0.5), "0.0#"), 0);
        _postWaitHint = new TextBlock { Foreground = Hint, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        _goLock = UiTheme.ResetTo(Number(-3600m, 3600m, new decimal(0.5), "0.0#"), 0);
        _emptyLen = Number(0m, 36000m, new decimal(0.5), "0.0#");
        _stopAll = new CheckBox { Content = "Stop all other cues" };
        _stopPrev = new CheckBox { Content = "Stop the cue before this one" };
        _startNext = new CheckBox { Content = "Start the next cue as well, after" };
        _startNextDelay = UiTheme.ResetTo(Number(0m, 3600m, new decimal(0.5), "0.0#"), 0);
        _duck = new CheckBox { Content = "Duck other cues to" };
        // The duck level runs from 0 to 100 in steps of 5, with ResetTo given 50.
        _duckPct = UiTheme.ResetTo(Number(0m, 100m, 5, "0"), 50);
        _duckHits = new CheckBox { Content = "Duck quick hits too" };
        _notes = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 70 };
        _disabled = new CheckBox { Content = "Disabled: keep it, but GO and auto-follow pass over it" };
        _length = new TextBlock { Foreground = Hint, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        // The hit button spans 1 to 4 columns and 1 to 12 rows, matching the "of 4 columns" note
        // below.
        _hitW = UiTheme.ResetTo(Number(1m, 4m, 1, "0"), 1);
        _hitH = UiTheme.ResetTo(Number(1m, 12m, 1, "0"), 1);
        _wave = new TrimWaveform();
        _btnPreview = new Button { Content = "▶  Preview", Background = OtherBack, Foreground = Brushes.White, Padding = new Thickness(14, 5) };
        // -1 means no cursor; the wave's Seek handler overwrites it with the clicked second.
        _cursorSec = -1; // none set yet
        _trKey = new CheckBox { Content = "Key" };
        _trKeySet = new Button { Background = OtherBack, Foreground = Brushes.White, Padding = new Thickness(12, 4), MinWidth = 120 };
        _trKeyAction = ActionBox();
        _trMidi = new CheckBox { Content = "MIDI note" };
        // Note 0 to 127 and channel 0 to 16, where 0 means any channel.
        _trMidiNote = Number(0m, 127m, 1, "0"); _trMidiCh = Number(0m, 16m, 1, "0"); _trMidiAction = ActionBox();
        _trOsc = new CheckBox { Content = "OSC address" };
        _trOscAddress = new TextBox { Width = 220, Watermark = "/vellavia/thunder" }; _trOscAction = ActionBox();
        _trDmx = new CheckBox { Content = "DMX channel" };
        // DMX channels count from 1 to 512.
        _trDmxCh = Number(1m, 512m, 1, "0"); _trDmxAction = ActionBox();
        _trDmxRelease = new CheckBox { Content = "stop when it drops below half" };
        _trTc = new CheckBox { Content = "Timecode" };
        _trTcText = new TextBox { Width = 130, Watermark = "01:00:10:00" }; _trTcAction = ActionBox();
        _trClock = new CheckBox { Content = "Time of day" };
        _trClockText = new TextBox { Width = 130, Watermark = "19:30:00" }; _trClockAction = ActionBox();
        _trTcLoop = new CheckBox { Content = "from VellaVia's own timecode" };
        _tcOutOn = new CheckBox { Content = "Send timecode while this plays" };
        _tcOutStart = new TextBox { Width = 130, Watermark = "01:00:00:00" };
        _tcOutEnd = new TextBox { Width = 130, Watermark = "(none)" };
        _sendRows = new StackPanel { Spacing = 6 };
        // The send, DMX, key and wave-mode collections all start empty here.
        _sends = new();
        _dmx = new();
        _fileInfo = new TextBlock { Foreground = Hint, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        // The volume slider uses the same -60 to +12 range as the volume box.
        _volSlider = new Slider { Minimum = -60, Maximum = 12, SmallChange = 1, LargeChange = 6, TickFrequency = 6, TickPlacement = TickPlacement.BottomRight, MinWidth = 170 };
        _panSlider = new Slider { Minimum = -100, Maximum = 100, SmallChange = 1, LargeChange = 10, MinWidth = 170 };
        _volText = new TextBlock { Foreground = Brushes.White, Width = 64, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        _panText = new TextBlock { Foreground = Brushes.White, FontWeight = FontWeight.Bold, Width = 64, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        _volKeysOn = new CheckBox { Content = "Use volume keys", VerticalAlignment = VerticalAlignment.Center };
        _panKeysOn = new CheckBox { Content = "Use pan keys", VerticalAlignment = VerticalAlignment.Center };
        _volKeyRows = new StackPanel { Spacing = 4 };
        _panKeyRows = new StackPanel { Spacing = 4 };
        _volKeys = new();
        _panKeys = new();
        _waveModes = new();
        _waveHint = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        _keyAddButtons = new();
        _effectButtons = new StackPanel { Spacing = 2, Width = 200 };
        _effectPanel = new StackPanel { Spacing = 4 };
        _bypassAll = new CheckBox { Content = "Bypass all (A/B: hear the cue without its effects)" };
        _routeMode = new ComboBox { MinWidth = 260 };
        _routeChannel = new ComboBox { MinWidth = 260 };
        _pad = new SurroundPad();
        _routeWidth = UiTheme.ResetTo(new Slider { Minimum = 0, Maximum = 100, Width = 220 }, 100);
        _routeLfe = new Slider { Minimum = 0, Maximum = 100, Width = 220 };
        _routeCenter = new CheckBox { Content = "Use the center speaker (off: a phantom center from left and right)" };
        _pannerPanel = new StackPanel { Spacing = 6 };

        // ------- Audio page -------
        audio.Children.Add(FileRow());
        // Mode and Loops are offered only for plain cues that are not containers. They are built
        // in this block but added to the Behavior page.
        if (!isHit && !_work.IsContainer)
        {
            // The mode menu with icons; Devamp is locked without Ultimate. It sits on the Behavior page.
            foreach (var (mode, label) in Modes)
            {
                // A cue that is already Devamp keeps that item enabled without Ultimate, so
                // its current mode can still be shown and kept.
                var locked = mode == CueMode.Devamp && !Features.Ultimate && _work.Mode != CueMode.Devamp;
                StackPanel content = new()
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                content.Children.Add(new CueModeIconView(mode, null) { VerticalAlignment = VerticalAlignment.Center });
                content.Children.Add(new TextBlock { Text = label + (locked ? "  (Ultimate)" : ""), VerticalAlignment = VerticalAlignment.Center });
                // Tag holds the CueMode, so the selected item maps back to a mode.
                _mode.Items.Add(new ComboBoxItem
                {
                    Content = content, Tag = mode, IsEnabled = !locked,
                    HorizontalContentAlignment = HorizontalAlignment.Left
                });
            }
            // UpdateEnabled runs again whenever the mode selection changes.
            _mode.SelectionChanged += (_, _) => UpdateEnabled();
            behavior.Children.Add(Group("Play", Row("Mode", _mode),
                Row("Loops", _loops, Note("times (loop modes)"))));
        }

        // Containers get no audio, level, effects or output controls, only the file row.
        if (!_work.IsContainer)
        {
            // An empty cue that is not missing shows only a silence length and level boxes, with
            // no waveform. Missing cues fall into the waveform branch.
            if (_work.IsEmpty && !_work.IsMissing)
            {
                audio.Children.Add(Group("Empty cue",
                    Row("Length", _emptyLen, Note("seconds of silence (for timing, show control)"))));
                audio.Children.Add(Group("Level",
                    Row("Volume", _volume, Note("dB")), Row("Pan", _pan, Note("left -100 … +100 right"))));
            }
            else
            {
                // Keep the waveform in step with the In/Out/Fade In/Fade Out boxes.
                _in.ValueChanged += (_, _) => TrimBoxesChanged();
                _out.ValueChanged += (_, _) => TrimBoxesChanged();
                _fadeIn.ValueChanged += (_, _) => TrimBoxesChanged();
                _fadeOut.ValueChanged += (_, _) => TrimBoxesChanged();
                _wave.TrimChanged += WaveTrimChanged;
                _wave.Peaks = peaks;
                _wave.DurationSec = _work.Duration.TotalSeconds;
                _wave.ClickSeeks = true;
                _wave.ClampSeek = true;
                // A click only records the cursor; the committed seek is handled separately by
                // WaveSeekCommitted.
                _wave.Seek += sec => _cursorSec = sec;  // remembered (click the wave)
                _wave.SeekCommitted += WaveSeekCommitted;
                // Peaks are read only when the caller passed none and a file path is known.
                if (peaks == null && !string.IsNullOrEmpty(_work.FilePath))
                    ReadPeaks(_work.FilePath);
                // Within this constructor, _canPreview is set only on this waveform branch.
                _canPreview = true;
                ShowRestingPlayhead();
                _wave.ShowZoomBar = true;
                _wave.Height = 190;
                _wave.DetailWanted += ReadDetailPeaks;
                audio.Children.Add(_wave);
                audio.Children.Add(PreviewRow());
                // Two equal columns: the trim panel stays in the default column 0, and the level
                // panel moves to column 1.
                var cols = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 10 };
                var trim = TrimPanel();
                var level = LevelPanel();
                Grid.SetColumn(level, 1);
                cols.Children.Add(trim);
                cols.Children.Add(level);
                audio.Children.Add(cols);
                audio.Children.Add(WaveModeRow());
                audio.Children.Add(RenderRow());
            }

            // Empty and YouTube cues skip keyframes and effects. Effects are wrapped in Locked
            // with Features.Effects at the Pro edition.
            if (!_work.IsEmpty && !_work.IsYouTube)
            {
                KeyframesGroup();
                effects.Children.Add(Locked(EffectsGroup(), Features.Effects, "Effects", Edition.Pro));
            }

            // Routing controls appear only when surround is licensed and the active layout is not
            // stereo. Otherwise the text explains which of the two cases applies.
            if (Features.Surround && Speakers.ActiveLayout != SpeakerLayout.Stereo)
                output.Children.Add(SurroundGroup());
            else
                output.Children.Add(new TextBlock
                {
                    Text = Features.Surround
                        ? "The output is stereo now (Settings > Audio > Speakers), so this cue plays on 1/2. Choose a surround layout there to route it."
                        : "Surround output is part of VellaVia Ultimate. In stereo, every cue plays on outputs 1/2.",
                    Foreground = new SolidColorBrush(Color.FromRgb(235, 175, 50)), TextWrapping = TextWrapping.Wrap
                });
        }

        // ------- Behavior page -------
        if (!isHit && !_work.IsContainer)
        {
            // The hint under post-wait is refreshed on every value change.
            _postWait.ValueChanged += (_, _) => UpdatePostWaitHint();
            behavior.Children.Add(Group("Timing (seconds)",
                Row("Post-wait", _postWait, Note("s")),
                Row("", _postWaitHint),
                Row("GO lockout", _goLock, Note("s  (+ after it starts, − before it ends; 0 = off)"))));
        }
        // These handlers are attached for every cue kind, including containers, where the
        // checkboxes are never placed.
        _startNext.IsCheckedChanged += (_, _) => UpdateEnabled();
        _duck.IsCheckedChanged += (_, _) => UpdateEnabled();
        _stopAll.IsCheckedChanged += (_, _) => UpdateEnabled();
        // Only the checkbox text changes; the fields they edit stay the same for hits and cues.
        if (isHit)
        {
            // Quick-hit wording (the same checkbox fields, hit terms).
            _stopAll.Content = "Stop everything else";
            _stopPrev.Content = "Stop the hit before this one";
            _startNext.Content = "Start the next hit as well";
        }
        var after = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        after.Children.Add(_startNext);
        // The start-next delay and its note appear for cues only; a hit gets just the checkbox.
        if (!isHit)
        {
            after.Children.Add(_startNextDelay);
            after.Children.Add(Note("s  (0 = together)"));
        }
        var duckRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        duckRow.Children.Add(_duck);
        duckRow.Children.Add(_duckPct);
        duckRow.Children.Add(Note("% of their volume"));
        // Containers get neither the start group nor the duck group.
        if (!_work.IsContainer)
        {
            behavior.Children.Add(Group("When this " + (isHit ? "hit" : "cue") + " starts", _stopAll, _stopPrev, after));
            behavior.Children.Add(Group("Duck others", duckRow, _duckHits));
        }

        // ------- Triggers page -------
        _trKeySet.Click += (_, _) => { _waitingForKey = true; _trKeySet.Content = "Press a key…"; };
        // Bubbling handler: Shift+, steps the playhead by -1 and Shift+. by +1. It does nothing
        // during key capture, when the key is already handled, without Shift, or when the key came
        // from a text box or combo box.
        KeyDown += (_, e) =>
        {
            if (_waitingForKey || e.Handled || !e.KeyModifiers.HasFlag(KeyModifiers.Shift)) return;
            // Shift+, / Shift+. step the playhead, unless a text box or list has the key.
            if (e.Key != Avalonia.Input.Key.OemComma && e.Key != Avalonia.Input.Key.OemPeriod) return;
            if (e.Source is TextBox || e.Source is ComboBox) return;
            NudgePlayhead(e.Key == Avalonia.Input.Key.OemComma ? -1 : 1);
            e.Handled = true;
        };
        // Key capture runs tunnelled, before the focused element sees the key.
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (!_waitingForKey) return;
            // A modifier key alone is not bound; a bare Escape keeps the previous key.
            if (e.Key == Avalonia.Input.Key.LeftShift || e.Key == Avalonia.Input.Key.RightShift || e.Key == Avalonia.Input.Key.LeftCtrl ||
                e.Key == Avalonia.Input.Key.RightCtrl || e.Key == Avalonia.Input.Key.LeftAlt || e.Key == Avalonia.Input.Key.RightAlt ||
                e.Key == Avalonia.Input.Key.LWin || e.Key == Avalonia.Input.Key.RWin) return;
            // Capture ends on the first non-modifier key, even if that key maps to nothing.
            _waitingForKey = false;
            // A bare Escape yields the current _trKeyCode, so the binding stays as it was. A key
            // that maps to KeyCode.None changes neither the code nor the checkbox. ShowKey
            // refreshes the button, and marking the event handled keeps the key from the focused
            // control.
            var id = e.Key == Avalonia.Input.Key.Escape && e.KeyModifiers == KeyModifiers.None ? _trKeyCode : MacKeys.From(e.Key, e.KeyModifiers);
            if (id != KeyCode.None) { _trKeyCode = id; _trKey.IsChecked = true; }
            ShowKey(); e.Handled = true;
        }, RoutingStrategies.Tunnel);
        // Key, MIDI and OSC triggers are always available. DMX, timecode and time-of-day rows are
        // each wrapped in Locked by their own feature at the Pro edition.
        if (!_work.IsContainer)
        {
            triggers.Children.Add(Group("Triggers",
                Row("", _trKey, _trKeySet, _trKeyAction),
                Row("", _trMidi, _trMidiNote, Note("ch"), _trMidiCh, Note("(0 = any)"), _trMidiAction),
                Row("", _trOsc, _trOscAddress, _trOscAction),
                Locked(Row("", _trDmx, _trDmxCh, _trDmxAction, _trDmxRelease), Features.Dmx, "DMX triggers", Edition.Pro),
                Locked(Row("", _trTc, _trTcText, _trTcAction, _trTcLoop), Features.Timecode, "Timecode triggers", Edition.Pro),
                Locked(Row("", _trClock, _trClockText, _trClockAction), Features.WallClock, "Time-of-day triggers", Edition.Pro),
                Note("Triggers start (or stop) this " + (isHit ? "hit" : "cue") + " directly; they don't move the playhead. MIDI, OSC, DMX and timecode are set up in Settings.")));
        }

        // ------- Show control page -------
        var addOsc = new Button { Content = "+ OSC", Background = OtherBack, Foreground = Brushes.White, Padding = new Thickness(12, 4) };
        // "+ OSC" starts with the first saved OSC output.
        addOsc.Click += (_, _) => AddSendRow(new CueSend { Kind = "osc", Target = AppSettings.Current.OscDestinations?.FirstOrDefault()?.Name ?? "", Message = "/" });
        var addMidi = new Button { Content = "+ MIDI", Background = OtherBack, Foreground = Brushes.White, Padding = new Thickness(12, 4) };
        addMidi.Click += (_, _) => AddSendRow(new CueSend { Kind = "midi", Message = "note on 1 60 127" });
        var addDmx = new Button { Content = "+ DMX", Background = OtherBack, Foreground = Brushes.White, Padding = new Thickness(12, 4) };
        // A new DMX row starts at channel 1, level 255.
        addDmx.Click += (_, _) => AddDmxRow(new CueDmx { Channels = "1", Level = 255 });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttons.Children.Add(addOsc);
        buttons.Children.Add(addMidi);
        buttons.Children.Add(addDmx);
        // The group title gets "(Ultimate)" appended when ShowControlOut is off, and Locked is
        // also given Edition.Ultimate.
        showControl.Children.Add(Locked(Group("Show control out" + (Features.ShowControlOut ? "" : "  (Ultimate)"),
            _sendRows, buttons,
            Note("OSC: an address and values, e.g. /eos/cue/1/5/fire  or  /light/1 0.5. " +
                 "MIDI: e.g. note on 1 60 127, cc 1 7 100, pc 1 5, or hex bytes. " +
                 "DMX: channels like 1-4, 10 at a level 0–255, with a fade.")),
            Features.ShowControlOut, "Show control out", Edition.Ultimate));
        // Timecode output is offered for cues and containers but not quick hits. A container gets
        // different checkbox wording and an empty "Starts at" note.
        if (!isHit)
        {
            if (_work.IsContainer)
                _tcOutOn.Content = "GO runs the timecode from its start to its end (its cues fire from it)";
            showControl.Children.Add(Locked(Group("Timecode output" + (Features.Ultimate ? "" : "  (Ultimate)"),
                _tcOutOn,
                Row("Starts at", _tcOutStart, Note(_work.IsContainer ? "" : "(when the cue starts; it runs on as the cue plays)")),
                Row("Ends at", _tcOutEnd, Note("optional"))),
                Features.Ultimate, "Timecode output", Edition.Ultimate));
        }

        // ------- Quick-hit button group (quick hits only) -------
        if (isHit)
            behavior.Children.Add(Group("Button",
                Row("Width", _hitW, Note("of 4 columns")),
                Row("Height", _hitH, Note("rows"))));

        // ------- Notes page -------
        _notes.MinHeight = 160;
        notes.Children.Add(Group("Notes (shown under the cue's name, and sent by OSC output as cue_notes / next_notes)", _notes));
        behavior.Children.Add(Group("Cue", _disabled));

        // IsDefault and IsCancel tie OK and Cancel to the Enter and Escape keys.
        var ok = new Button { Content = "OK", Background = UiTheme.OkGreen, Foreground = Brushes.White, Width = 92, Height = 32, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(2), IsDefault = true };
        var cancel = new Button { Content = "Cancel", Background = UiTheme.ControlBack, Foreground = Brushes.White, Width = 92, Height = 32, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(2), IsCancel = true };
        // OkAsync is awaited inside an async event handler.
        ok.Click += async (_, _) => await OkAsync();
        cancel.Click += (_, _) => Close();
        // OK green, Cancel the app's dark gray, at the right.
        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(16, 8, 16, 14) };
        buttonRow.Children.Add(ok);
        buttonRow.Children.Add(cancel);

        // The button bar docks to the bottom of root, and the buttons dock right inside it.
        // LastChildFill false keeps the buttons at their own width.
        var frame = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(buttonRow, Dock.Right);
        frame.Children.Add(buttonRow);
        // Root layout: the button bar at the bottom, the name at the top, and the tab control,
        // added last, filling the rest.
        var root = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(frame, Dock.Bottom);
        root.Children.Add(frame);

        // The cue name once at the top, the tabs below it.
        var namePanel = new DockPanel { Margin = new Thickness(14, 12, 14, 8) };
        var nameLabel = new TextBlock { Text = "Name", Foreground = Hint, Width = 50, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(nameLabel, Dock.Left);
        namePanel.Children.Add(nameLabel);
        namePanel.Children.Add(_name);
        DockPanel.SetDock(namePanel, Dock.Top);
        root.Children.Add(namePanel);
        var pagesList = new List<(string Title, StackPanel Panel)>
        {
            ("Audio", audio), ("Behavior", behavior), ("Effects", effects), ("Output", output),
            ("Triggers", triggers), ("Show control", showControl), ("Notes", notes)
        };
        // Only non-empty pages become tabs. For example, a container has no Effects or Triggers
        // tab, and an empty or YouTube cue has no Effects tab. Audio, Behavior, Show control and
        // Notes always have content.
        root.Children.Add(Tabs(pagesList.Where(p => p.Panel.Children.Count > 0).ToList()));
        Content = root;
        // Values are loaded only once every control exists and sits in the tree.
        LoadValues();
        // Fit the screen: no taller than the working area less 30 points.
        Opened += (_, _) =>
        {
            // The screen holding the window is used first, then the primary screen; if neither is
            // found, the height is left alone.
            var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
            if (screen != null)
            {
                // The working area is in pixels, and dividing by scaling gives window units.
                // Math.Max keeps a zero scaling from dividing by zero. Example: 1440 px at scaling
                // 2 gives 720, so fit is 690 and the window shrinks from 860 to 690. A fit below
                // 560 is raised to MinHeight.
                var workH = screen.WorkingArea.Height / Math.Max(0.5, screen.Scaling);
                var fit = workH - 30;
                if (Height > fit) Height = Math.Max(MinHeight, fit);
            }
            _name!.Focus(); // focus the cue name
        };
        // The preview is stopped on every close, whether by OK, Cancel or the window frame.
        Closed += (_, _) => StopPreview(true, false);
    }
}
