/*
 * Event handlers and small helper classes for the cue editor window. Most handlers only pass a
 * control change on to one of the window's refresh methods. Two key handlers share the
 * `_waitingForKey` flag: while it is set, keys go to trigger-key capture, and otherwise
 * Shift+comma or Shift+period moves the playhead. Each nested scope class keeps the owner window
 * and the controls one grid, row or parameter needs, so its methods can be attached as event
 * handlers. The effect on/off list is rebuilt in full after a row is added or removed.
 * `AudioFiles` supplies the sound-file filter for a file picker.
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
using Avalonia.Platform.Storage;
using VellaVia.Mac.Platform;

namespace VellaVia.Mac.UI;

public sealed partial class CueEditorWindow : Window
{
    private static readonly Avalonia.Media.IBrush Back = new SolidColorBrush(Color.FromRgb(24, 24, 30));
    private static readonly Avalonia.Media.IBrush Section = new SolidColorBrush(Color.FromRgb(32, 32, 40));
    private static readonly Avalonia.Media.IBrush Hint = new SolidColorBrush(Color.FromRgb(150, 150, 160));
    private static readonly Avalonia.Media.IBrush PrimaryBack = new SolidColorBrush(Color.FromRgb(40, 110, 200));
    private static readonly Avalonia.Media.IBrush OtherBack = new SolidColorBrush(Color.FromRgb(56, 56, 70));
    private static readonly Avalonia.Media.IBrush OkBtnFill = UiTheme.OkGreen, OkBtnText = Brushes.White;

    /// <summary>
    /// Pairs each CueMode with the label shown for it.
    /// </summary>
    private static readonly (CueMode mode, string text)[] Modes =
    {
        (CueMode.PlayOnce, "Play once"),
        (CueMode.AutoFollow, "Play next (start the next cue when it ends)"),
        (CueMode.PlayLoop, "Loop a number of times"),
        (CueMode.LoopThenNext, "Loop a number of times, then play next"),
        (CueMode.LoopForever, "Loop until stopped"),
        (CueMode.Devamp, "Devamp (loop until GO, then play next)"),
    };

    private static readonly Avalonia.Media.IBrush EffectOn = new SolidColorBrush(Color.FromRgb(28, 120, 128));
    private static readonly Avalonia.Media.IBrush Warm = new SolidColorBrush(Color.FromRgb(235, 175, 50));

    private void OnSelectionUpdateEnabled(object? s, SelectionChangedEventArgs e) { this.UpdateEnabled(); }
    private void OnInChanged(object? s, NumericUpDownValueChangedEventArgs e) { this.TrimBoxesChanged(); }
    private void OnOutChanged(object? s, NumericUpDownValueChangedEventArgs e) { this.TrimBoxesChanged(); }
    private void OnFadeInChanged(object? s, NumericUpDownValueChangedEventArgs e) { this.TrimBoxesChanged(); }
    private void OnFadeOutChanged(object? s, NumericUpDownValueChangedEventArgs e) { this.TrimBoxesChanged(); }
    /// <summary>
    /// Takes a plain position in seconds rather than event arguments, and only records it for later
    /// use.
    /// </summary>
    private void OnCursorMoved(double sec) { _cursorSec = sec; }
    private void OnPostWaitChanged(object? s, NumericUpDownValueChangedEventArgs e) { this.UpdatePostWaitHint(); }
    private void OnOptionToggled1(object? s, RoutedEventArgs e) { this.UpdateEnabled(); }
    private void OnOptionToggled2(object? s, RoutedEventArgs e) { this.UpdateEnabled(); }
    private void OnOptionToggled3(object? s, RoutedEventArgs e) { this.UpdateEnabled(); }
    /// <summary>
    /// Arms capture: the next non-modifier key that reaches OnTriggerKeyDown becomes the trigger
    /// key.
    /// </summary>
    private void OnTriggerKeySetClick(object? s, RoutedEventArgs e) { _waitingForKey = true; _trKeySet.Content = "Press a key…"; }
    private void OnWindowKeyDown(object? s, KeyEventArgs e)
    {
        // Shift is required. Nothing happens while a trigger key is being captured, so that key is
        // not also read as a nudge. Events another handler already took are skipped.
        if (_waitingForKey || e.Handled || !e.KeyModifiers.HasFlag(KeyModifiers.Shift)) return;
        if (e.Key != Key.OemComma && e.Key != Key.OemPeriod) return;
        // Leave these keys to text fields and combo boxes.
        if (e.Source is TextBox || e.Source is ComboBox) return;
        // Shift+comma steps back (-1) and Shift+period steps forward (+1).
        this.NudgePlayhead(e.Key == Key.OemComma ? -1 : 1);
        e.Handled = true;
    }

    private void OnTriggerKeyDown(object? s, KeyEventArgs e)
    {
        if (!_waitingForKey) return;
        // A modifier pressed alone does not end capture, so a combination such as Shift plus a
        // letter can still be recorded.
        if (e.Key == Key.LeftShift || e.Key == Key.RightShift
            || e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl
            || e.Key == Key.LeftAlt || e.Key == Key.RightAlt) return;
        _waitingForKey = false;
        // Escape alone keeps the previously assigned key.
        var code = e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None
            ? _trKeyCode
            : MacKeys.From(e.Key, e.KeyModifiers);
        // A KeyCode.None result leaves the old key in place. Capture still ends, because the flag
        // was cleared above.
        if (code != KeyCode.None) { _trKeyCode = code; _trKey.IsChecked = true; }
        ShowKey();
        e.Handled = true;
    }
    /// <summary>
    /// An OSC send starts out aimed at the first configured destination's name, or with no target
    /// when none is configured.
    /// </summary>
    private void OnAddOscClick(object? s, RoutedEventArgs e) { var first = AppSettings.Current.OscDestinations?.FirstOrDefault()?.Name ?? "";
        AddSendRow(new CueSend { Kind = "osc", Target = first, Message = "/" }); }
    private void OnAddMidiClick(object? s, RoutedEventArgs e) { AddSendRow(new CueSend { Kind = "midi", Message = "note on 1 60 127" }); }
    private void OnAddDmxClick(object? s, RoutedEventArgs e) { AddDmxRow(new CueDmx { Channels = "1", Level = 255 }); }
    private async void OnOkClick(object? s, RoutedEventArgs e) { await OkAsync(); }
    private void OnCancelClick(object? s, RoutedEventArgs e) => Close();
    private void OnWindowOpened(object? s, EventArgs e)
    {
        // Keep the window within the screen's working area.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is not null)
        {
            // The working area is in device pixels, so it is divided by the scaling to match
            // Height, with 30 held back as margin. For example, 1800 px at scaling 2 gives 900 -
            // 30 = 870. The 0.5 floor stops a zero scaling from dividing by zero.
            var available = screen.WorkingArea.Height / Math.Max(0.5, screen.Scaling) - 30;
            // Shrinks the window only when needed, and never below MinHeight, even if the window
            // then still overflows.
            if (Height > available) Height = Math.Max(MinHeight, available);
        }
        _name.Focus(); }
    /// <summary>
    /// Any running preview is stopped when the window closes.
    /// </summary>
    private void OnWindowClosed(object? s, EventArgs e) { StopPreview(true, false); }

    /// <summary>
    /// Gives the trim grid's handlers access to the editor's fields.
    /// </summary>
    private sealed class TrimGridScope
    {
        public Grid grid = null!;
        public CueEditorWindow Owner = null!;
        public void Place(Control c, int row, int col) { Grid.SetRow(c, row); Grid.SetColumn(c, col); grid.Children.Add(c); }
        public void OnResetTrimClick(object? s, RoutedEventArgs e)
        {
            // In/out default to 0 and the full length; a zero fade plays as a cut.
            Owner._in.Value = 0; Owner._out.Value = (decimal)Math.Round(Owner._work.Duration.TotalSeconds, 3);
            Owner._fadeIn.Value = 0; Owner._fadeOut.Value = 0;
        }
    }

    private sealed class LevelGridScope
    {
        public CueEditorWindow Owner = null!;
        public Grid grid = null!;
        public void OnVolumeSliderChanged(object? s, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            // Writing one control from another's handler raises further change events. The
            // `_levelSyncing` flag makes those nested calls return at once.
            if (Owner._levelSyncing) return;
            // The volume box gets the slider value rounded to a whole number.
            Owner._levelSyncing = true; Owner._volume.Value = (decimal)Math.Round(Owner._volSlider.Value); Owner._levelSyncing = false;
            Owner.ShowLevel();
        }
        public void OnPanSliderChanged(object? s, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            if (Owner._levelSyncing) return;
            // Values within 4 of centre snap to centre.
            var value = Math.Round(Owner._panSlider.Value);
            // For example, 3 and -4 become 0, while 5 stays 5.
            if (value != 0 && Math.Abs(value) <= 4) value = 0;
            // Writing the snapped value back moves the slider thumb itself onto centre. The
            // re-entrant event this raises is ignored because of the flag.
            Owner._levelSyncing = true; Owner._panSlider.Value = value; Owner._pan.Value = (decimal)value; Owner._levelSyncing = false;
            Owner.ShowLevel();
        }
        public void OnVolumeChanged(object? s, NumericUpDownValueChangedEventArgs e) { Owner.ShowLevel(); }
        public void OnPanChanged(object? s, NumericUpDownValueChangedEventArgs e) { Owner.ShowLevel(); }
        public void Place(Control c, int row, int col) { Grid.SetRow(c, row); Grid.SetColumn(c, col); grid.Children.Add(c); }
    }

    private sealed class DmxRowScope
    {
        public DmxRow row = null!;
        public CueEditorWindow Owner = null!;
        public WrapPanel panel = null!;
        public void ShowAtFields()
        {
            // The "at" time field and its note show only when the third When option (index 2) is
            // chosen.
            var at = row.When.SelectedIndex == 2; row.At.IsVisible = at; row.AtNote.IsVisible = at;
        }
        public void OnWhenChanged(object? o, SelectionChangedEventArgs e) { ShowAtFields(); Owner.RefreshShowMarks(); }
        public void OnLevelChanged(object? o, NumericUpDownValueChangedEventArgs e) { Owner.RefreshShowMarks(); }
        public void OnTimeChanged(object? o, NumericUpDownValueChangedEventArgs e) { Owner.RefreshShowMarks(); }
        public void OnChannelsChanged(object? o, TextChangedEventArgs e) { Owner.RefreshShowMarks(); }
        public void OnEnabledClick(object? o, RoutedEventArgs e) { Owner.RefreshShowMarks(); }
        /// <summary>
        /// Removing a row drops it from the row list and from the panel, then redraws the marks.
        /// </summary>
        public void OnRemoveClick(object? o, RoutedEventArgs e) { Owner._dmx.Remove(row); Owner._sendRows.Children.Remove(panel); Owner.RefreshShowMarks(); }
    }

    /// <summary>
    /// Builds editable rows for an effect's timed on/off switches, stored in `fx.Automation`.
    /// </summary>
    private sealed class AutomationScope
    {
        public StackPanel panel = null!;
        public EffectSettings fx = null!;
        public CueEditorWindow Owner = null!;
        public void Rebuild()
        {
            // Rows are rebuilt from scratch, and each row's handlers capture that row's own toggle
            // `k`.
            panel.Children.Clear();
            var list = fx.Automation ?? Array.Empty<EffectToggle>();
            for (var n = 0; n < list.Length; n++)
            {
                var k = list[n];
                // Times can range from 0 to 86400 s in 0.1 s steps, shown to two decimals.
                var time = Number(0, 86400, 0.1m, "0.00"); time.Width = 120; time.Value = (decimal)Math.Round(k.TimeSec, 2);
                var state = new ComboBox { MinWidth = 100 }; state.Items.Add("switch on"); state.Items.Add("switch off"); state.SelectedIndex = k.IsOn ? 0 : 1;
                var remove = new Button { Content = "✕", Background = OtherBack, Foreground = Avalonia.Media.Brushes.White };
                // A time edit re-sorts the list but does not rebuild the rows, so the order on
                // screen can lag behind. Every edit here increments `fx.Version`.
                time.ValueChanged += (_, _) => { k.TimeSec = (double)(time.Value ?? 0);
                    fx.Automation = fx.Automation.OrderBy(x => x.TimeSec).ToArray(); fx.Version += 1; };
                state.SelectionChanged += (_, _) => { k.IsOn = state.SelectedIndex == 0; fx.Version += 1; Owner.ShowEffectButtons(); };
                // This removes this row's own entry, wherever sorting has moved it, then
                // rebuilds so the rows line up again.
                remove.Click += (_, _) => { fx.Automation = fx.Automation.Where(x => !ReferenceEquals(x, k)).ToArray(); fx.Version += 1; this.Rebuild(); Owner.ShowEffectButtons(); };
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                row.Children.Add(new TextBlock { Text = "at", Foreground = Hint, VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(time);
                row.Children.Add(new TextBlock { Text = "s", Foreground = Hint, VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(state); row.Children.Add(remove);
                panel.Children.Add(row);
            }
            var add = new Button { Content = "+ Switch on / off here", Background = OtherBack, Foreground = Avalonia.Media.Brushes.White, Padding = new Thickness(10, 3) };
            add.Click += (_, _) =>
            {
                // The new switch takes the opposite of the effect's state at that moment, so it
                // always flips it.
                var at = Owner.KeyTimeNow(); var turn = !fx.IsOnAt(at);
                // Any existing switch within 5 ms of the new time is replaced. For example, adding
                // at 10.000 drops one at 10.003.
                fx.Automation = (fx.Automation ?? Array.Empty<EffectToggle>()).Where(x => Math.Abs(x.TimeSec - at) > 0.005)
                    .Concat(new[] { new EffectToggle { TimeSec = at, IsOn = turn } }).OrderBy(x => x.TimeSec).ToArray();
                fx.Version += 1; this.Rebuild(); Owner.ShowEffectButtons();
            };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            actions.Children.Add(add);
            actions.Children.Add(new TextBlock { Text = "at the preview's position (or IN): the effect switches during the cue", Foreground = Hint, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(actions);
        }
    }

    /// <summary>
    /// Links one effect parameter to a slider and its value label, optionally on a logarithmic
    /// scale.
    /// </summary>
    private sealed class EffectParameterScope
    {
        public EffectParameter prm = null!;
        public bool log;
        public Slider slider = null!;
        public double step;
        public TextBlock value = null!;
        /// <summary>
        /// In log mode the slider runs from 0 to 1000 across Min..Max. With Min 20 and Max 20000, a
        /// value of 632 gives log(31.6)/log(1000)·1000 ≈ 500. Values below Min map to 0. Min must
        /// be above zero.
        /// </summary>
        public double ToSlider(double v) => log ? Math.Log(Math.Max(prm.Min, v) / prm.Min) / Math.Log(prm.Max / prm.Min) * 1000 : v;
        /// <summary>
        /// This is the inverse mapping: 500 gives 20·1000^0.5 ≈ 632.
        /// </summary>
        public double FromSlider(double x) => log ? prm.Min * Math.Pow(prm.Max / prm.Min, x / 1000) : x;
        public void OnSliderPropertyChanged(object? s, Avalonia.AvaloniaPropertyChangedEventArgs e)
        {
            // Only changes to the slider's Value are acted on; other property changes are ignored.
            if (e.Property != Avalonia.Controls.Primitives.RangeBase.ValueProperty) return;
            var real = FromSlider(slider.Value);
            // Linear values snap to the step. With step 0.5, 1.26 → round(2.52) = 3 → 1.5.
            if (!log) real = Math.Round(real / step) * step;
            // The label shows what the getter returns after the setter runs, not the raw slider
            // value.
            prm.Setter(real); value.Text = prm.Format(prm.Getter());
        }
        /// <summary>
        /// Moving the slider fires the property handler, which sets the value again from the
        /// slider. For linear parameters, that rounds the default to the step.
        /// </summary>
        public void Reset() { prm.Setter(prm.DefaultValue); slider.Value = ToSlider(prm.Getter()); }
        public void OnLabelDoubleTapped(object? s, Avalonia.Input.TappedEventArgs e) { Reset(); }
        public void OnValueDoubleTapped(object? s, Avalonia.Input.TappedEventArgs e) { Reset(); }
    }

    private sealed class ToggleParameterScope
    {
        public CheckBox box = null!;
        public EffectParameterScope Parameter = null!;
        /// <summary>
        /// The parameter is stored as 1 or 0, and an indeterminate checkbox counts as 0.
        /// </summary>
        public void OnBoxClick(object? s, RoutedEventArgs e) => Parameter.prm.Setter((box.IsChecked ?? false) ? 1 : 0);
    }

    /// <summary>
    /// A simple tab strip: choosing an index swaps that page into the host and restyles every
    /// button.
    /// </summary>
    private sealed class PageTabs
    {
        public ContentControl host = null!;
        public List<(string, StackPanel)> pages = null!;
        public List<Button> buttons = null!;
        public void Show(int index)
        {
            host.Content = pages[index].Item2;
            for (var n = 0; n < buttons.Count; n++)
            {
                buttons[n].Background = n == index ? Section : Back;
                buttons[n].Foreground = n == index ? Avalonia.Media.Brushes.White : Hint;
                // The selected tab has no bottom border, so it joins the page below it.
                buttons[n].BorderThickness = new Thickness(1, 1, 1, n == index ? 0 : 1);
            }
        }
    }
    private sealed class PageTabButton
    {
        public int index;
        public PageTabs Tabs = null!;
        public void OnClick(object? s, RoutedEventArgs e) => Tabs.Show(index);
    }
}

/// <summary>
/// Sound-file extensions used as a file-picker filter.
/// </summary>
public static class AudioFiles
{
    public static readonly string[] Patterns = { "*.wav", "*.wave", "*.mp3", "*.m4a", "*.aac", "*.aif", "*.aiff", "*.caf", "*.flac", "*.mp4" };
    /// <summary>
    /// Each read builds a new picker type over the shared pattern array.
    /// </summary>
    public static FilePickerFileType PickerType => new("Sound files") { Patterns = Patterns };
}
