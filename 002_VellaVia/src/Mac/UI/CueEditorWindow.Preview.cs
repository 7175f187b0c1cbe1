/*
 * Builds the cue editor's tab strip, preview row, trim panel and level panel, and runs a preview
 * of the edited cue. Trim values travel two ways between the number boxes and the waveform.
 * TrimBoxesChanged pushes box values into the waveform, and WaveTrimChanged writes the waveform's
 * IN/OUT back into the boxes, with _syncingTrim stopping the echo. The level sliders and boxes
 * mirror each other in the same way under _levelSyncing. A preview clones the cue with the current
 * edits and fires it on a lazily created AudioEngine, at an offset counted from IN, while a 30 ms
 * timer moves the playhead until the voice ends. Waveform peaks are computed on background tasks
 * and posted back to the UI thread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VellaVia.Mac.Platform;

using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VellaVia.Mac.UI;

/// <summary>
/// The cue editor: trim and fades with the waveform, level, and a preview that plays
/// the cue as set (or any part of it).
/// </summary>
public sealed partial class CueEditorWindow : Window
{
    /// <summary>
    /// Each tab's content is a padded vertical stack; Tabs swaps these pages in and out of one
    /// host.
    /// </summary>
    private static StackPanel Page() => new StackPanel { Margin = new Thickness(10, 8), Spacing = 7 };

    /// <summary>
    /// Builds a row of equal-width buttons above a bordered, scrollable area, and a click shows
    /// that button's page. It needs at least one page, because Show(0) indexes the first entry.
    /// </summary>
    private Control Tabs(List<(string Title, StackPanel Page)> pages)
    {
        var sel = new SolidColorBrush(Color.FromRgb(200, 200, 210));
        var row = new Avalonia.Controls.Primitives.UniformGrid { Rows = 1, Margin = new Thickness(14, 0) };
        var host = new ContentControl();
        var area = new Border { BorderBrush = sel, BorderThickness = new Thickness(1), Background = Section, Margin = new Thickness(14, 0, 14, 4) };
        var scroll = new ScrollViewer { Content = host };
        area.Child = scroll;
        var buttons = new List<Button>();
        // Recolors every button so only the chosen one has the OK fill, then hosts that page.
        // Pages that are not shown stay built and keep their values.
        void Show(int i)
        {
            for (int k = 0; k < pages.Count; k++)
            {
                bool on = k == i;
                buttons[k].Background = on ? OkBtnFill : OtherBack;
                buttons[k].Foreground = on ? OkBtnText : Brushes.Black;
            }
            host.Content = pages[i].Page;
        }
        for (int k = 0; k < pages.Count; k++)
        {
            // The copy gives each click handler its own index. A for-loop variable is shared, so
            // capturing k would leave every handler holding pages.Count.
            int index = k;
            var b = new Button { Content = pages[k].Title, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, Height = 30, CornerRadius = new CornerRadius(0), BorderBrush = sel, Margin = new Thickness(0, 0, 2, 0), Focusable = false };
            b.Click += (_, _) => Show(index);
            buttons.Add(b);
            row.Children.Add(b);
        }
        // This runs only after the loop, because Show reads buttons[k] for every page.
        Show(0);
        var dock = new DockPanel();
        // The row docks at the top, and the area is added last so it fills the remaining space.
        DockPanel.SetDock(row, Dock.Top);
        dock.Children.Add(row);
        dock.Children.Add(area);
        return dock;
    }

    /// <summary>
    /// Shared style for the flat preview-row buttons; only the text and fill change.
    /// </summary>
    private Button PreviewButton(string text, IBrush back)
    {
        return new Button { Content = text, Background = back, Foreground = Brushes.White, Height = 30, MinHeight = 30, MinWidth = 100, Padding = new Thickness(16, 0), VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center, CornerRadius = new CornerRadius(0) };
    }

    /// <summary>
    /// Styles the existing _btnPreview field to match PreviewButton's look, then lays out the three
    /// buttons with the file facts.
    /// </summary>
    private Control PreviewRow()
    {
        // Audition the cue as set: trim, fade and level — from its own IN when it has
        // no cursor of its own.
        _btnPreview.Content = "▶   Preview";
        _btnPreview.Background = UiTheme.OkGreen;
        _btnPreview.Height = 30;
        _btnPreview.MinHeight = 30;
        _btnPreview.MinWidth = 100;
        _btnPreview.Padding = new Thickness(16, 0);
        _btnPreview.VerticalContentAlignment = VerticalAlignment.Center;
        _btnPreview.CornerRadius = new CornerRadius(0);
        ToolTip.SetTip(_btnPreview, "Plays the cue as set: trim, fades, level, keyframes and effects");
        // The offset is taken at click time and counts from IN, not from the start of the file.
        _btnPreview.Click += (_, _) => StartPreview(CursorOffset());
        var btnEnd = PreviewButton("▶   Last 5 s", OtherBack);
        ToolTip.SetTip(btnEnd, "Plays the last 5 seconds before OUT, to check the ending and fade out");
        // Starts 5 s before OUT, counted from IN. For example, IN 10 and OUT 40 give 25, so
        // playback begins at file second 35. A cue shorter than 5 s clamps to 0 and plays from IN.
        btnEnd.Click += (_, _) => StartPreview(Math.Max(0, _wave.OutSec - _wave.InSec - 5));
        var btnStop = PreviewButton("■   Stop", UiTheme.StopRed);
        // keepPlace moves the cursor to where the voice had reached, so the next Preview resumes
        // from that point.
        btnStop.Click += (_, _) => StopPreview(false, true);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        buttons.Children.Add(_btnPreview);
        buttons.Children.Add(btnEnd);
        buttons.Children.Add(btnStop);

        // 1 gives "mono", 2 gives "stereo", and 6 gives "6 ch".
        string chan = _work.Channels == 1 ? "mono" : _work.Channels == 2 ? "stereo" : $"{_work.Channels} ch";
        // YouTube sources show only that label. A known rate adds kHz and channels, for example
        // 44100 → "44.1 kHz" and 48000 → "48 kHz", because "0.#" drops a zero decimal. Otherwise
        // only the duration is shown.
        _fileInfo.Text = _work.IsYouTube ? "YouTube" : _work.SampleRate > 0 ? $"{TimeText.Format(_work.Duration)} · {_work.SampleRate / 1000.0:0.#} kHz {chan}" : TimeText.Format(_work.Duration);
        // Buttons left, the file's facts beside them on the right.
        var row = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(buttons, Dock.Left);
        DockPanel.SetDock(_fileInfo, Dock.Right);
        row.Children.Add(buttons);
        row.Children.Add(_fileInfo);
        return row;
    }

    private Control TrimPanel()
    {
        // A fixed label width keeps the columns aligned across rows.
        static TextBlock L(string text) => new TextBlock { Text = text, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Width = 60 };
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 10,
            RowSpacing = 8,
        };
        void Add(Control c, int r, int k)
        {
            Grid.SetRow(c, r); Grid.SetColumn(c, k);
            grid.Children.Add(c);
        }
        foreach (var n in new[] { _in, _out, _fadeIn, _fadeOut }) n.Width = 130;
        Add(L("Start"), 0, 0); Add(_in, 0, 1);
        Add(L("Fade in"), 0, 2); Add(_fadeIn, 0, 3);
        Add(L("End"), 1, 0); Add(_out, 1, 1);
        Add(L("Fade out"), 1, 2); Add(_fadeOut, 1, 3);
        // Reset returns the trim to the whole file, with no fades.
        var reset = PreviewButton("Reset trim", OtherBack);
        reset.MinWidth = 110;
        ToolTip.SetTip(reset, "The whole file: Start 0, End at its end, no fades");
        // ResetTrim moves the waveform handles, and WaveTrimChanged copies them into the IN/OUT
        // boxes. The fades are then zeroed through their boxes.
        reset.Click += (_, _) =>
        {
            _wave.ResetTrim();
            WaveTrimChanged();
            _fadeIn.Value = 0;
            _fadeOut.Value = 0;
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        row.Children.Add(reset);
        row.Children.Add(_length);
        // The reset row spans all four columns of the third grid row.
        Grid.SetColumnSpan(row, 4);
        Add(row, 2, 0);
        return Group("Trim and fades (seconds)", grid);
    }

    private Control LevelPanel()
    {
        static TextBlock L(string text) => new TextBlock { Text = text, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Width = 60 };
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 10,
            RowSpacing = 2,
        };
        // Sliders drive the boxes.
        UiTheme.ResetTo(_volSlider, 0);
        UiTheme.ResetTo(_panSlider, 0);
        // The flag breaks the loop: the slider writes the box, and the box's ValueChanged calls
        // ShowLevel, which would write the slider back. Volume rounds to 0.1 dB.
        _volSlider.ValueChanged += (_, _) =>
        {
            if (_levelSyncing) return;
            _levelSyncing = true;
            _volume.Value = (decimal)Math.Round(_volSlider.Value, 1);
            _levelSyncing = false;
            // Runs after the flag clears, so the slider snaps to the rounded box value, for
            // example 3.27 → 3.3. The slider's own echo is ignored because ShowLevel sets the flag
            // around its write.
            ShowLevel();
        };
        _panSlider.ValueChanged += (_, _) =>
        {
            if (_levelSyncing) return;
            _levelSyncing = true;
            // Pan rounds to a whole step on the box's −100..100 scale.
            _pan.Value = (decimal)Math.Round(_panSlider.Value, 0);
            _levelSyncing = false;
            ShowLevel();
        };
        // Typing in a box updates the readouts and moves the slider through ShowLevel.
        _volume.ValueChanged += (_, _) => ShowLevel();
        _pan.ValueChanged += (_, _) => ShowLevel();
        void Add(Control c, int r, int k)
        {
            Grid.SetRow(c, r); Grid.SetColumn(c, k);
            grid.Children.Add(c);
        }
        Add(L("Volume"), 0, 0); Add(_volSlider, 0, 1); Add(_volText, 0, 2);
        Add(L("Pan"), 1, 0); Add(_panSlider, 1, 1); Add(_panText, 1, 2);
        // Three equal columns put L, C and R under the left end, middle and right end of the pan
        // slider.
        var markers = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*") };
        var lbl = new TextBlock { Text = "L", Foreground = Hint, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Left };
        var ctr = new TextBlock { Text = "▲ C", Foreground = new SolidColorBrush(Color.FromRgb(90, 170, 255)), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center };
        var rgt = new TextBlock { Text = "R", Foreground = Hint, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(ctr, 1);
        Grid.SetColumn(rgt, 2);
        markers.Children.Add(lbl);
        markers.Children.Add(ctr);
        markers.Children.Add(rgt);
        // Marks under the pan slider: center and ends.
        Add(markers, 2, 1);
        ToolTip.SetTip(_volSlider, "Right-click: back to 0 dB");
        ToolTip.SetTip(_panSlider, "Right-click: back to center");
        ShowLevel();
        return Group("Level", grid);
    }

    /// <summary>
    /// The boxes are the authority. Pan is divided by 100 for FormatPan, so a box value of −50
    /// becomes −0.5, and the slider is set back to −50. The readouts always update; the sliders
    /// move only when no sync is already running.
    /// </summary>
    private void ShowLevel()
    {
        double db = Val(_volume);
        double pan = Val(_pan) / 100;
        _volText.Text = AudioMath.FormatDb(db);
        _panText.Text = AudioMath.FormatPan(pan);
        if (_levelSyncing) return;
        _levelSyncing = true;
        // Volume is clamped to the slider's own range, and pan to ±100.
        _volSlider.Value = Math.Max(_volSlider.Minimum, Math.Min(_volSlider.Maximum, db));
        _panSlider.Value = Math.Max(-100, Math.Min(100, pan * 100));
        _levelSyncing = false;
    }

    /// <summary>
    /// Asks for a finer peak set sized by length, at 200 per second of audio, clamped to
    /// 4000..2,000,000. For example, 60 s gives 12000, 10 s gives 4000, and 3 hours gives
    /// 2,000,000.
    /// </summary>
    private void ReadDetailPeaks()
    {
        string file = _work.FilePath;
        double len = _work.Duration.TotalSeconds;
        if (string.IsNullOrEmpty(file) || len <= 0) return;
        int window = (int)Math.Round(Math.Max(4000, Math.Min(2_000_000, len * 200)));
        Task.Run(() =>
        {
            try
            {
                var peaks = WaveformPeaks.Compute(file, window);
                Dispatcher.UIThread.Post(() =>
                {
                    // A result is dropped if the editor has moved to another file while it was
                    // being computed.
                    if (_work.FilePath != file) return;
                    _wave.DetailPeaks = peaks;
                    _wave.InvalidateVisual();
                });
            }
            catch (Exception ex)
            {
                Log.Warn("Fine waveform peaks failed.", ex);
            }
        });
    }

    /// <summary>
    /// A fixed coarse count of 2400 peaks, posted to the waveform on the UI thread.
    /// </summary>
    private void ReadPeaks(string file)
    {
        Task.Run(() =>
        {
            try
            {
                var peaks = WaveformPeaks.Compute(file, 2400);
                Dispatcher.UIThread.Post(() =>
                {
                    _wave.Peaks = peaks;
                    _wave.InvalidateVisual();
                });
            }
            catch (Exception ex)
            {
                Log.Warn($"Couldn't read the waveform of {file}", ex);
            }
        });
    }

    /// <summary>
    /// Box side of the trim sync. The length readout always updates, but the waveform is left alone
    /// while WaveTrimChanged is writing the boxes.
    /// </summary>
    private void TrimBoxesChanged()
    {
        UpdateLength();
        if (_syncingTrim) return;
        double len = _work.Duration.TotalSeconds;
        _wave.DurationSec = len;
        _wave.InSec = Math.Min(len, Val(_in));
        // An OUT of 0 or less means the end of the file. With a length of 120, OUT 0 → 120 and OUT
        // 150 → 120. IN is also clamped to the length.
        _wave.OutSec = Val(_out) <= 0 ? len : Math.Min(len, Val(_out));
        _wave.FadeInSec = Val(_fadeIn);
        _wave.FadeOutSec = Val(_fadeOut);
        _wave.InvalidateVisual();
        ShowRestingPlayhead();
    }

    /// <summary>
    /// Waveform side of the trim sync. The flag makes the box writes skip TrimBoxesChanged, and
    /// finally clears it even if a write throws. Values are rounded to milliseconds.
    /// </summary>
    private void WaveTrimChanged()
    {
        _syncingTrim = true;
        try
        {
            _in.Value = (decimal)Math.Round(_wave.InSec, 3);
            _out.Value = (decimal)Math.Round(_wave.OutSec, 3);
        }
        finally { _syncingTrim = false; }
        UpdateLength();
        ShowRestingPlayhead();
    }

    // MARK: - Preview

    private bool PreviewPlaying => _preview != null && _previewCue != null && _preview.GetVoice(_previewCue) != null;

    /// <summary>
    /// Falls back to IN when the cursor is unset (−1) or outside IN..OUT. For example, with IN 5
    /// and OUT 30, a cursor at 40 gives 5.
    /// </summary>
    private double CursorSec
    {
        get
        {
            if (_cursorSec < 0 || _cursorSec < _wave.InSec || _cursorSec > _wave.OutSec) return _wave.InSec;
            return _cursorSec;
        }
    }


    /// <summary>
    /// Where the preview starts: at the waveform cursor, and at IN when IN is
    /// drawn ahead of it. A cursor that has reached the end plays the cue from its own IN.
    /// </summary>
    private double CursorOffset()
    {
        // Within 50 ms of OUT counts as the end. The cursor is then cleared, so the resting
        // playhead returns to IN. Otherwise, IN 10 with the cursor at 25 gives an offset of 15.
        double c = CursorSec;
        if (c >= _wave.OutSec - 0.05)
        {
            _cursorSec = -1;
            return 0;
        }
        return Math.Max(0, c - _wave.InSec);
    }

    /// <summary>
    /// While no preview plays, the playhead shows where a preview would start — the cursor.
    /// </summary>
    private void ShowRestingPlayhead()
    {
        // Only runs while idle and not dragging, so a running preview's live position or a drag is
        // never overwritten.
        if (!_canPreview || PreviewPlaying || _wave.DraggingPlayhead) return;
        _wave.PlaySec = CursorSec;
        _wave.InvalidateVisual();
    }

    /// <summary>
    /// A committed seek restarts a running preview from the new point; otherwise it just moves the
    /// resting playhead.
    /// </summary>
    private void WaveSeekCommitted(double sec)
    {
        _cursorSec = sec;
        if (PreviewPlaying) StartPreview(CursorOffset());
        else ShowRestingPlayhead();
    }

    /// <summary>
    /// The step comes from settings and is scaled to the visible span, and the result is clamped to
    /// IN..OUT. A running preview restarts at the new point.
    /// </summary>
    private void NudgePlayhead(int direction)
    {
        if (!_canPreview) return;
        // While previewing, nudge from where the playhead actually is.
        var voice = PreviewPlaying ? _preview!.GetVoice(_previewCue!) : null;
        double current = voice != null ? voice.FilePositionSeconds : CursorSec;
        double step = AppSettings.Current.PlayheadKeyStep(_wave.VisibleSpan);
        _cursorSec = Math.Max(_wave.InSec, Math.Min(_wave.OutSec, current + direction * step));
        if (voice != null) StartPreview(CursorOffset());
        else ShowRestingPlayhead();
    }

    private void StartPreview(double offsetSec)
    {
        // A running preview stops first.
        if (PreviewPlaying) StopPreview(false);
        try
        {
            // Created on the first preview and reused until StopPreview(true) disposes it.
            _preview ??= new AudioEngine(_master, DuckRole.Preview) { DeviceNumber = -2 };
            // Current edits: a clone of the edited cue (trim, fades, level, keyframes
            // and effects), played from the cursor if there is one.
            _previewCue = _cue.Clone();
            _previewCue.RestoreFrom(_work);
            ApplyValues(_previewCue);
            ApplyEffectsTo(_previewCue);
            // Forced to play once and enabled, whatever the original cue is set to.
            _previewCue.Mode = CueMode.PlayOnce;
            _previewCue.Disabled = false;
            _preview.Fire(_previewCue, Math.Max(0, offsetSec), 1);
            // The timer is built once and restarted for each preview.
            if (_previewTick == null)
            {
                _previewTick = new DispatcherTimer(TimeSpan.FromMilliseconds(30), DispatcherPriority.Normal,
                    (_, _) => PreviewTick());
            }
            _previewTick.Start();
        }
        catch (Exception ex)
        {
            // A failure is logged and shown in a dialog, and the editor stays open.
            Log.Warn("Preview failed.", ex);
            Dialogs.Tell(this, "Preview", "The preview couldn't play:\n" + ex.Message);
        }
    }

    private void PreviewTick()
    {
        // Service runs the engine every 30 ms. The playhead follows the voice's file position, and
        // once the voice is gone it rests at the cursor, or −1 when preview is off, and the timer
        // stops itself.
        _preview?.Service();
        var voice = _preview != null && _previewCue != null ? _preview.GetVoice(_previewCue) : null;
        _wave.PlaySec = voice != null ? voice.FilePositionSeconds : (_canPreview ? CursorSec : -1);
        _wave.InvalidateVisual();
        if (voice == null) _previewTick?.Stop();
    }

    private void StopPreview(bool dispose, bool keepPlace = false)
    {
        // The position is read before StopAll, while the voice still exists. It is in file
        // seconds, the same scale as the cursor.
        if (keepPlace && PreviewPlaying) _cursorSec = _preview!.GetVoice(_previewCue!)!.FilePositionSeconds;
        _previewTick?.Stop();
        _preview?.StopAll();
        // Disposing or being unable to preview sets −1 instead of the cursor.
        _wave.PlaySec = _canPreview && !dispose ? CursorSec : -1;
        _wave.InvalidateVisual();
        if (dispose)
        {
            // The next StartPreview creates a fresh engine.
            _preview?.Dispose();
            _preview = null;
        }
    }

    // MARK: - Widgets

    private static NumericUpDown Number(decimal min, decimal max, decimal step, string format)
    {
        var box = new NumericUpDown
        {
            Minimum = min,
            Maximum = max,
            Increment = step,
            FormatString = format,
            Width = 118,
        };
        // Typed values outside Minimum..Maximum are clamped into range.
        box.ClipValueToMinMax = true;
        return box;
    }

    private static ComboBox WhenBox(bool onStop, bool keyframe)
    {
        var box = new ComboBox { MinWidth = 96 };
        box.Items.Add("on start");
        box.Items.Add("on stop");
        box.Items.Add("at (keyframe)");
        // Keyframe wins over onStop: index 2 is keyframe, 1 is on stop, and 0 is on start.
        box.SelectedIndex = keyframe ? 2 : onStop ? 1 : 0;
        return box;
    }

    private static void FillTargets(ComboBox box, bool midi, string? current)
    {
        // The list is rebuilt on each call.
        box.Items.Clear();
        // MIDI lists the default output first, then the system outputs. OSC lists the named
        // destinations from settings, dropping blank names.
        var names = midi
            ? Enumerable.Concat(new List<string> { DefaultMidiOut }, MacMidi.OutputNames()).ToList()
            : (AppSettings.Current.OscDestinations ?? new List<OscDestination>()).Select(d => d.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        // Keep a stored name even if that endpoint has gone away, so it isn't lost on save.
        string keep = midi && string.IsNullOrWhiteSpace(current) ? DefaultMidiOut : (current ?? "");
        if (keep.Length > 0 && !names.Contains(keep)) names.Add(keep);
        foreach (var n in names) box.Items.Add(n);
        // Selects the kept name. OSC with no stored name takes the first destination, or null if
        // there are none.
        box.SelectedItem = keep.Length > 0 ? keep : names.FirstOrDefault();
    }
}
