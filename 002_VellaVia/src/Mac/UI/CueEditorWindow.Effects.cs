/*
 * Builds three editing sections of the cue editor: the panel for the selected effect, show-control
 * keyframe marks on the waveform, and the surround routing group. Effect controls write straight
 * into the EffectSettings at _effectIndex in _work.Effects.All; most of them then bump its Version
 * and call ShowEffectButtons, and preset and reset actions rebuild the whole panel through
 * ShowEffect. Waveform marks are rebuilt from the send and DMX rows whose When choice is index 2,
 * and waveform edits are written back into those rows before the marks are rebuilt. The surround
 * group loads the routing model into shared controls while _routeLoading is set, so guarded
 * handlers ignore changes made by loading.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace VellaVia.Mac.UI;

public sealed partial class CueEditorWindow : Window
{
    // ---------------- Effects ----------------

    private void ShowEffect()
    {
        // ShowEffect is called again after preset and reset actions, so the old controls must be
        // cleared or the new ones would stack below them.
        _effectPanel.Children.Clear();
        // _effectIndex must be a valid index into Effects.All, because an out-of-range value
        // throws here.
        var fx = _work.Effects.All[_effectIndex];
        var on = new CheckBox { Content = "On", IsChecked = fx.Enabled, FontWeight = FontWeight.Bold };
        // Toggling changes only the Enabled flag and bumps Version; the panel itself is not
        // rebuilt.
        on.IsCheckedChanged += (_, _) => { fx.Enabled = on.IsChecked == true; fx.Version++; ShowEffectButtons(); };
        // Built-in presets and the user's own ones, applied on top of the current values.
        var presets = new ComboBox { MinWidth = 200, PlaceholderText = "Presets…" };
        // Built-in presets come first and user presets follow, and combo items are added in that
        // same order, so a combo index addresses the same preset in presetList.
        var presetList = EffectPresets.BuiltIn(fx.Kind).Concat(EffectPresets.User(fx.Kind)).ToList();
        foreach (var p in presetList) presets.Items.Add(p.IsUser ? "★ " + p.Name : p.Name);
        presets.SelectionChanged += (_, _) =>
        {
            int i = presets.SelectedIndex;
            // SelectedIndex is -1 when nothing is chosen. Each rebuild creates a fresh combo with
            // no selection, so the same preset can be picked again.
            if (i < 0 || i >= presetList.Count) return;
            fx.ApplyValues(presetList[i].Values);
            // Applying a preset also switches a disabled effect on; the rebuild that follows shows
            // the new values in the sliders.
            if (!fx.Enabled) { fx.Enabled = true; ShowEffectButtons(); }
            ShowEffect();
        };
        var savePreset = new Button { Content = "Save preset…", Background = OtherBack,
            Foreground = Brushes.White, Padding = new Thickness(10, 4) };
        savePreset.Click += async (_, _) =>
        {
            string name = await Dialogs.AskText(this, "Save preset",
                "Name of the preset (available in every show, on this Mac):", "");
            // A cancelled or blank name saves nothing. The name is trimmed before saving.
            if (string.IsNullOrWhiteSpace(name)) return;
            EffectPresets.SaveUserPreset(fx.Kind, name.Trim(), fx.GetValues());
            // The rebuild lists the new preset and re-evaluates whether the delete button is
            // enabled.
            ShowEffect();
        };
        var deletePreset = new Button { Content = "Delete preset", Background = OtherBack,
            Foreground = Brushes.White, Padding = new Thickness(10, 4), IsEnabled = presetList.Any(p => p.IsUser) };
        deletePreset.Click += async (_, _) =>
        {
            var pick = presetList.Where(p => p.IsUser).ToList();
            // Only the first six user presets are offered, plus a Cancel choice whose value is
            // empty; that empty value is what the check below treats as cancel.
            var choices = pick.Take(6).Select(p => new Choice(p.Name, p.Name))
                              .Append(new Choice("", "Cancel", false, true)).ToArray();
            string answer = await Dialogs.Ask(this, "Delete preset", "Which of your presets for " + fx.Title + "?", choices);
            if (string.IsNullOrEmpty(answer)) return;
            EffectPresets.DeleteUserPreset(fx.Kind, answer);
            ShowEffect();
        };
        var reset = new Button { Content = "Reset", Background = OtherBack, Foreground =
            Brushes.White, Padding = new Thickness(10, 4) };
        // The rebuild makes the sliders and value texts show the restored defaults.
        reset.Click += (_, _) => { fx.ResetToDefaults(); ShowEffect(); };

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
        {
            on, presets, savePreset, deletePreset, reset
        }};
        // The panel is laid out as title, header row, parameter grid and then the keyframe group.
        _effectPanel.Children.Add(new TextBlock { Text = fx.Title, FontSize = 15,
            FontWeight = FontWeight.Bold, Foreground = Brushes.White });
        _effectPanel.Children.Add(header);
        // The controls in two columns.
        var grid = new UniformGrid { Columns = 2 };
        // Parameter rows fill the two columns row by row; the right margin keeps neighbouring
        // columns apart.
        foreach (var p in fx.Parameters)
        {
            var r = ParamRow(p);
            r.Margin = new Thickness(0, 0, 12, 0);
            grid.Children.Add(r);
        }
        _effectPanel.Children.Add(grid);

        // On/off keyframes for this effect.
        _effectPanel.Children.Add(Group("On / off keyframes (time in the audio file)", AutomationRows(fx)));
    }

    /// <summary>One row per keyframe of the shown effect: shape (hard / linear / sine / random), state,
    /// time. Rebuilt from the model when it is added, removed or edited.</summary>
    private Control AutomationRows(EffectSettings fx)
    {
        // The panel is created once and returned; Refresh rebuilds only its children, so the
        // container stays where the caller placed it.
        var panel = new StackPanel { Spacing = 4 };
        // Refresh is a local function over panel and fx. Handlers call it after changes so every
        // row is rebuilt from fx.Automation.
        void Refresh()
        {
            panel.Children.Clear();
            foreach (var a in fx.Automation)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                var shape = new ComboBox { Width = 110 };
                shape.Items.Add("Hard (jump)");
                shape.Items.Add("Linear (glide)");
                shape.Items.Add("Sine (swing around)");
                shape.Items.Add("Random (every N ms)");
                // Maps the mode to the item order above: Linear is 1, Sine 2, Random 3, and any
                // other mode shows as 0 (Hard). The handler below applies the reverse mapping, so
                // both must match the item order.
                shape.SelectedIndex = a.Mode == AutomationMode.Linear ? 1
                                    : a.Mode == AutomationMode.Sine ? 2
                                    : a.Mode == AutomationMode.Random ? 3 : 0;
                shape.SelectionChanged += (_, _) =>
                {
                    a.Mode = shape.SelectedIndex == 1 ? AutomationMode.Linear
                           : shape.SelectedIndex == 2 ? AutomationMode.Sine
                           : shape.SelectedIndex == 3 ? AutomationMode.Random : AutomationMode.Hard;
                    Refresh();
                    fx.Version++;
                    ShowEffectButtons();
                };
                var when = new ComboBox { Width = 80 };
                when.Items.Add("OFF");
                when.Items.Add("ON");
                // Any value of 0.5 or more shows ON, so a stored 0.7 reads as ON. Choosing an item
                // writes exactly 1 or 0.
                when.SelectedIndex = a.Value >= 0.5 ? 1 : 0;
                when.SelectionChanged += (_, _) => { a.Value = when.SelectedIndex == 1 ? 1 : 0; fx.Version++; ShowEffectButtons(); };
                var time = new NumericUpDown
                {
                    Watermark = "sec", Minimum = 0, Maximum = 86400, Increment = 0.1m, Width = 90,
                    FormatString = "0.###"
                };
                // The value is set before ValueChanged is subscribed, so loading a row does not
                // bump Version.
                time.Value = (decimal)a.TimeSec;
                time.GotFocus += (_, _) => time.Background = CueRow.Dirty;
                // A cleared field has a null Value, and it is stored as 0 seconds.
                time.ValueChanged += (_, _) => { a.TimeSec = (double)(time.Value ?? 0); fx.Version++; ShowEffectButtons(); };
                var del = new Button
                {
                    Content = "✕", Width = 30, Height = 26, Padding = new Thickness(0), MinHeight = 0,
                    VerticalContentAlignment = VerticalAlignment.Center, Background = OtherBack,
                    Foreground = Brushes.White, CornerRadius = new CornerRadius(3)
                };
                ToolTip.SetTip(del, "Delete this keyframe");
                // Removal compares by reference and assigns a new array without that keyframe
                // rather than changing the old one.
                del.Click += (_, _) => { fx.Automation = fx.Automation.Where(t => t != a).ToArray(); Refresh(); fx.Version++; ShowEffectButtons(); };
                row.Children.Add(shape);
                row.Children.Add(when);
                row.Children.Add(new TextBlock { Text = "at", Foreground = Hint, VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(time);
                row.Children.Add(new TextBlock { Text = "s", Foreground = Hint, VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(del);
                panel.Children.Add(row);
            }
            var add = new Button
            {
                Content = "+ add keyframe", Height = 28, MinHeight = 28, Padding = new Thickness(12, 0),
                FontSize = 12, Background = CueRow.Field, Foreground = Brushes.White,
                Margin = new Thickness(20, 2, 0, 0), VerticalContentAlignment = VerticalAlignment.Center,
                CornerRadius = new CornerRadius(3)
            };
            add.Click += (_, _) =>
            {
                // A new keyframe is a hard switch to ON at 0 s appended to the end; the collection
                // expression builds a new array.
                fx.Automation = [.. fx.Automation, new EffectToggle { Mode = AutomationMode.Hard, Value = 1, TimeSec = 0 }];
                Refresh();
                fx.Version++;
                ShowEffectButtons();
            };
            panel.Children.Add(add);
        }
        // Fills the rows once before the panel is returned.
        Refresh();
        return panel;
    }

    /// <summary>
    /// Builds one parameter row: the label docks left, the value text docks right, and the slider,
    /// added last, fills the middle. Toggle parameters get a checkbox instead.
    /// </summary>
    private Control ParamRow(EffectParameter prm)
    {
        var row = new DockPanel { LastChildFill = true, Height = 32 };
        var label = new TextBlock { Text = prm.Label, Width = 100, Foreground = Hint, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis };
        DockPanel.SetDock(label, Dock.Left);
        row.Children.Add(label);
        if (prm.IsToggle)
        {
            // The checkbox shows checked for values of 0.5 or more and writes back exactly 1 or 0.
            var box = new CheckBox { IsChecked = prm.Getter() >= 0.5 };
            // The effect is looked up through _effectIndex when the event fires, not captured when
            // the row is built.
            box.IsCheckedChanged += (_, _) => { prm.Setter(box.IsChecked == true ? 1 : 0); _work.Effects.All[_effectIndex].Version++; ShowEffectButtons(); };
            row.Children.Add(box);
            return row;
        }
        var value = new TextBlock { Width = 70, Foreground = Brushes.White, FontFamily = new FontFamily("Menlo"),
            FontSize = 12, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right };
        DockPanel.SetDock(value, Dock.Right);
        row.Children.Add(value);
        // The log mapping is used only when Min is positive, because the logarithm of Min / Max
        // needs a positive ratio.
        bool log = prm.IsLog && prm.Min > 0;
        // A parameter value in slider units: the inverse of the log mapping below.
        double LinearValue(double v) => log ? 1000 * Math.Log(Math.Max(prm.Min, v) / prm.Min) / Math.Log(prm.Max / prm.Min) : v;
        var slider = new Slider
        {
            Minimum = log ? 0 : prm.Min,
            Maximum = log ? 1000 : prm.Max,
            Value = LinearValue(prm.Getter()),
            Margin = new Thickness(8, 0), Height = 30, MinHeight = 0, VerticalAlignment = VerticalAlignment.Center
        };
        // The default is passed in slider units, so log parameters get it converted by the same
        // mapping.
        UiTheme.ResetTo(slider, LinearValue(prm.DefaultValue));
        // The rounding step comes from Decimals: 2 decimals gives 0.01, and 0 decimals gives 1.
        double step = Math.Pow(10, -prm.Decimals);
        value.Text = prm.Format(prm.Getter());
        slider.PropertyChanged += (_, e) =>
        {
            // PropertyChanged fires for every slider property, so only Value changes are handled.
            if (e.Property != Slider.ValueProperty) return;
            // This reverses LinearValue: slider 500 with Min 20 and Max 20000 gives 20 × 1000^0.5
            // ≈ 632.46.
            double v = log ? prm.Min * Math.Pow(prm.Max / prm.Min, slider.Value / 1000) : slider.Value;
            // The value is rounded to the step first and then clamped, so rounding can never push
            // it outside Min..Max.
            prm.Setter(Math.Max(prm.Min, Math.Min(prm.Max, Math.Round(v / step) * step)));
            var fx = _work.Effects.All[_effectIndex];
            // The text is read back through Getter, so it shows what the setter actually stored.
            value.Text = prm.Format(prm.Getter()); fx.Version++; ShowEffectButtons();
        };
        slider.DoubleTapped += (_, e) =>
        {
            if (e.Source is Border) return;
            prm.Setter(prm.DefaultValue);
            // If the slider value changes, the PropertyChanged handler also runs and writes the
            // rounded default a second time.
            slider.Value = LinearValue(prm.DefaultValue);
            value.Text = prm.Format(prm.Getter());
            _work.Effects.All[_effectIndex].Version++;
            ShowEffectButtons();
            // Marking the event handled stops the double tap from bubbling to parent controls.
            e.Handled = true;
        };
        // Double-clicking the value text performs the same reset to the default as the slider.
        value.DoubleTapped += (_, _) => { prm.Setter(prm.DefaultValue); slider.Value = LinearValue(prm.DefaultValue); value.Text = prm.Format(prm.Getter()); _work.Effects.All[_effectIndex].Version++; ShowEffectButtons(); };
        ToolTip.SetTip(row, "Double-click for the default (" + prm.Format(prm.DefaultValue) + ")");
        row.Children.Add(slider);
        return row;
    }

    // ---------------- Show control: keyframes in the waveform ----------------

    private bool CanShowControlKeys() => Features.ShowControlOut && _work != null && !_work.IsEmpty && !_work.IsYouTube;

    private Button ShowControlLibraryButton()
    {
        var browse = new Button
        {
            Content = "Library…", Foreground = Brushes.White, Background = OtherBack,
            FontSize = 12, Height = 28, MinHeight = 28, Padding = new Thickness(12, 0),
            Margin = new Thickness(12, 0, 0, 0), VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(3),
            IsEnabled = Features.ShowControlOut
        };
        ToolTip.SetTip(browse, "The show control library: saved commands and the ones used lately");
        // The library opens as a modal dialog over this window.
        browse.Click += async (_, _) => await new ShowControlLibraryWindow().ShowDialog(this);
        return browse;
    }

    private void HookShowControlKeys()
    {
        // The flag makes the waveform handlers attach only once; repeated hooking would run each
        // handler several times per event.
        if (_marksHooked) return;
        _marksHooked = true;
        _wave.MarkAddRequested += AddShowKey;
        _wave.MarkEditRequested += EditShowKey;
        _wave.MarkMoved += MoveShowKey;
        _wave.MarkDeleteRequested += DeleteShowKey;
        // Draws the marks for the rows that already exist.
        RefreshShowMarks();
    }

    private void RefreshShowMarks()
    {
        var list = new List<ShowControlMark>();
        foreach (var row in _sends)
        {
            // Only rows whose When choice is index 2 become marks; WriteSendRow and WriteDmxRow
            // also set that index. A missing time is placed at 0 s.
            if (row.When.SelectedIndex != 2) continue;
            var s = ReadSend(row);
            // The row is kept as the Tag so edit, move and delete can find it again.
            list.Add(new ShowControlMark { TimeSec = s.AtSec ?? 0, Kind = s.IsMidi ? "midi" : "osc",
                Label = s.Message, Enabled = s.Enabled, Tag = row });
        }
        foreach (var row in _dmx)
        {
            if (row.When.SelectedIndex != 2) continue;
            var d = ReadDmx(row);
            list.Add(new ShowControlMark { TimeSec = d.AtSec ?? 0, Kind = "dmx",
                Label = $"{d.Channels} → {d.Level}", Enabled = d.Enabled, Tag = row });
        }
        // The whole mark list is replaced and the waveform is redrawn.
        _wave.Marks = list;
        _wave.InvalidateVisual();
    }

    /// <summary>
    /// The floor of 0.001 keeps the upper time limit positive even when the waveform reports a zero
    /// duration.
    /// </summary>
    private double KeyMaxSec() => Math.Max(0.001, _wave.DurationSec);

    private async void AddShowKey(string kind, double atSec)
    {
        // Passing null for both existing values, with editing false, opens an empty key window.
        var win = new ShowControlKeyWindow(kind, atSec, KeyMaxSec(), null, null, TestSend, TestDmx, editing: false);
        await win.ShowDialog(this);
        // Any result other than "ok" discards the dialog; after "ok" the result for the given kind
        // is expected to be non-null.
        if (win.Result != "ok") return;
        if (kind == "dmx") AddDmxRow(win.ResultDmx!); else AddSendRow(win.ResultSend!);
        RefreshShowMarks();
    }

    private async void EditShowKey(ShowControlMark mark)
    {
        var sendRow = mark.Tag as SendRow;
        var dmxRow = mark.Tag as DmxRow;
        // Marks whose Tag is neither row type are ignored.
        if (sendRow == null && dmxRow == null) return;
        var win = new ShowControlKeyWindow(mark.Kind, mark.TimeSec, KeyMaxSec(),
            sendRow != null ? ReadSend(sendRow) : null, dmxRow != null ? ReadDmx(dmxRow) : null, TestSend, TestDmx, editing: true);
        await win.ShowDialog(this);
        // Delete reuses DeleteShowKey, which also refreshes the marks.
        if (win.Result == "delete") { DeleteShowKey(mark); return; }
        if (win.Result != "ok") return;
        if (sendRow != null) WriteSendRow(sendRow, win.ResultSend!);
        else if (dmxRow != null) WriteDmxRow(dmxRow, win.ResultDmx!);
        RefreshShowMarks();
    }

    private void MoveShowKey(ShowControlMark mark)
    {
        // The dragged time is clamped to 0..KeyMaxSec and rounded to milliseconds. For example,
        // 12.34567 becomes 12.346, and 130 with a 120 s waveform becomes 120.
        decimal t = (decimal)Math.Round(Math.Max(0, Math.Min(KeyMaxSec(), mark.TimeSec)), 3);
        // Send rows hold their time in Delay and DMX rows hold it in At; the refresh then rebuilds
        // the marks from the rows.
        if (mark.Tag is SendRow s) s.Delay.Value = t;
        else if (mark.Tag is DmxRow d) d.At.Value = t;
        RefreshShowMarks();
    }

    private void DeleteShowKey(ShowControlMark mark)
    {
        // Both row types live in the same _sendRows container, so each one is removed from its
        // list and from that container.
        if (mark.Tag is SendRow s) { _sends.Remove(s); _sendRows.Children.Remove(s.Panel); }
        else if (mark.Tag is DmxRow d) { _dmx.Remove(d); _sendRows.Children.Remove(d.Panel); }
        RefreshShowMarks();
    }

    /// <summary>
    /// Writes a key result into a send row; When is forced to index 2 so the row stays a timed key.
    /// Kind 1 means MIDI and 0 means OSC, and FillTargets is given the same kind.
    /// </summary>
    private static void WriteSendRow(SendRow row, CueSend s)
    {
        row.On.IsChecked = s.Enabled;
        row.Kind.SelectedIndex = s.IsMidi ? 1 : 0;
        FillTargets(row.Target, s.IsMidi, s.Target);
        row.Message.Text = s.Message ?? "";
        row.When.SelectedIndex = 2;
        row.Delay.Value = (decimal)Math.Round(s.AtSec ?? 0, 3);
    }

    private static void WriteDmxRow(DmxRow row, CueDmx d)
    {
        row.On.IsChecked = d.Enabled;
        row.Channels.Text = d.Channels ?? "";
        // The level is clamped to 0..255 and the fade is rounded to hundredths of a second.
        row.Level.Value = (decimal)Math.Max(0, Math.Min(255, d.Level));
        row.Fade.Value = (decimal)Math.Round(d.FadeSec, 2);
        row.When.SelectedIndex = 2;
        row.At.Value = (decimal)Math.Round(d.AtSec ?? 0, 3);
    }

    // ---------------- Surround route ----------------

    private Control SurroundGroup()
    {
        var layout = Speakers.ActiveLayout;
        // Creates routing on the cue when it is missing and stores it back. The r captured by the
        // handlers below is that same object.
        var r = (_work.Routing ??= new CueRouting());
        r.Repair();
        // Loading happens with the flag set so guarded handlers ignore it; FillRouteChannels saves
        // and restores the flag itself.
        _routeLoading = true;
        _routeMode.Items.Add("A pair of outputs (stereo)");
        _routeMode.Items.Add("One output (mono)");
        _routeMode.Items.Add("Surround panner (a place in the room)");
        // The fourth mode is offered only for files with more than two channels.
        if (_work.Channels > 2)
            _routeMode.Items.Add("As recorded (" + ChannelLayouts.FormatName(_work.Channels) + ": each channel on its speaker)");
        // The mode index is clamped to the last item present, so a stored mode beyond the offered
        // items selects the last one.
        _routeMode.SelectedIndex = Math.Min(_routeMode.Items.Count - 1, (int)r.Mode);
        _pad.Layout = layout;
        _pad.X = r.X;
        _pad.Y = r.Y;
        _pad.Width01 = r.Width;
        // Width and LFE are stored as 0..1 and shown as percent, so 0.75 shows as 75.
        _routeWidth.Value = r.Width * 100;
        _routeLfe.Value = r.LfeLevel * 100;
        _routeCenter.IsChecked = r.UseCenter;
        FillRouteChannels();
        _routeLoading = false;

        _routeMode.SelectionChanged += (_, _) =>
        {
            if (_routeLoading) return;
            // The item order matches the mode values, and -1 becomes 0. The channel is reset to 0,
            // and FillRouteChannels then replaces it with a valid choice.
            r.Mode = (RoutingMode)Math.Max(0, _routeMode.SelectedIndex);
            r.Channel = 0;
            FillRouteChannels();
        };
        _routeChannel.SelectionChanged += (_, _) =>
        {
            // Only a ComboBoxItem with an int Tag carries a channel to store.
            if (_routeLoading || _routeChannel.SelectedItem is not ComboBoxItem item || item.Tag is not int ch) return;
            r.Channel = ch;
        };
        // Pad positions are stored rounded to three decimals.
        _pad.Moved += () => { r.X = Math.Round(_pad.X, 3); r.Y = Math.Round(_pad.Y, 3); };
        _routeWidth.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty) return;
            r.Width = _routeWidth.Value / 100;
            _pad.Width01 = r.Width;
            _pad.InvalidateVisual();
        };
        _routeLfe.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty) r.LfeLevel = _routeLfe.Value / 100;
        };
        _routeCenter.IsCheckedChanged += (_, _) =>
        {
            r.UseCenter = _routeCenter.IsChecked == true;
            _pad.UseCenter = r.UseCenter;
            _pad.InvalidateVisual();
        };

        _pannerPanel.Children.Add(_pad);
        _pannerPanel.Children.Add(Row("Width", _routeWidth, Note("how far apart left and right are")));
        _pannerPanel.Children.Add(Row("LFE", _routeLfe, Note("how much goes to the sub")));
        _pannerPanel.Children.Add(_routeCenter);
        // The title uses the layout name up to its first "(".
        return Group("Surround output (" + Speakers.LayoutNames[(int)layout].Split('(')[0].Trim() + ")",
            Row("Plays on", _routeMode),
            Row("Outputs", _routeChannel),
            _pannerPanel,
            Note("Drag the dot to place the sound in the room (the stage is at the top). Volume, pan, keyframes and effects still apply first."));
    }

    private void FillRouteChannels()
    {
        var layout = Speakers.ActiveLayout;
        var r = _work.Routing;
        // The flag's previous value is restored at the end, so the call from SurroundGroup leaves
        // it set and the call from the mode handler leaves it cleared.
        bool was = _routeLoading;
        _routeLoading = true;
        _routeChannel.Items.Clear();
        // Pair mode lists the layout's pair choices with their keys as tags, and single output
        // lists every channel with 1-based labels. Other modes leave the list empty, which
        // disables it.
        if (r.Mode == RoutingMode.Pair)
            foreach (var p in Speakers.PairChoices(layout))
                _routeChannel.Items.Add(new ComboBoxItem { Content = p.Value, Tag = p.Key });
        else if (r.Mode == RoutingMode.SingleOutput)
            for (int ch = 0; ch < Speakers.ChannelCount(layout); ch++)
                _routeChannel.Items.Add(new ComboBoxItem { Content = (ch + 1) + " · " + Speakers.LongName(layout, ch), Tag = ch });
        // Finds the item whose tag equals the channel stored in the model.
        int pick = _routeChannel.Items.Cast<ComboBoxItem>().ToList().FindIndex(i => (int)i!.Tag! == r.Channel);
        _routeChannel.SelectedIndex = pick >= 0 ? pick : (_routeChannel.Items.Count > 0 ? 0 : -1);
        // If the stored channel is not offered, the first item is selected and its tag is written
        // back so the model matches the display.
        if (pick < 0 && _routeChannel.Items.Count > 0)
            r.Channel = (int)((ComboBoxItem)_routeChannel.Items[0]!).Tag!;
        _routeChannel.IsEnabled = _routeChannel.Items.Count > 0;
        // The panner controls are shown only in Panner mode.
        _pannerPanel.IsVisible = r.Mode == RoutingMode.Panner;
        _routeLoading = was;
    }
}
