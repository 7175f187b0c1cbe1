/*
 * Dialog that numbers the MIDI note and DMX channel triggers of a run of cues. Each section has a
 * mode combo: number them, switch them off, or leave them. Changes to a mode, start or step
 * control call Update, which enables the matching fields and rewrites the summary line. The caller
 * checks Applied after the window closes and then calls ApplyTo with the cues in the order they
 * should be numbered. DMX is only changed when Features.Dmx is on.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace VellaVia.Mac.UI;

// Gives a run of cues MIDI notes and DMX channels in sequence, counted in list order. One window
// for both, because several cues at once is what the numbering is for
public sealed class NumberTriggersWindow : Window
{
    static readonly IBrush Back = new SolidColorBrush(Color.FromRgb(24, 24, 30));
    static readonly IBrush Hint = new SolidColorBrush(Color.FromRgb(150, 150, 160));

    readonly ComboBox _midiMode, _midiAction, _dmxMode, _dmxAction;
    readonly NumericUpDown _midiStart, _midiStep, _midiChannel, _dmxStart, _dmxStep;
    readonly TextBlock _midiName, _summary;
    /// <summary>
    /// Used only for the summary preview; ApplyTo numbers by the count of the list it is given.
    /// </summary>
    readonly int _count;

    /// <summary>
    /// Set only by the Apply button, so Cancel, Escape or closing the window leave it false.
    /// </summary>
    public bool Applied { get; private set; }

    public NumberTriggersWindow(int count, string what)
    {
        _count = count;
        Title = "Number triggers";
        Width = 600; SizeToContent = SizeToContent.Height; CanResize = false; Background = Back;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Each section needs its own combo instance, because one control can sit in only one place
        // in the tree.
        _midiMode = Modes(); _dmxMode = Modes();
        // MIDI starts on "Number them". DMX starts on index 2, "Leave them as they are", and is
        // disabled without the DMX feature.
        _midiMode.SelectedIndex = 0;
        _dmxMode.SelectedIndex = Features.Dmx ? 2 : 2;
        _dmxMode.IsEnabled = Features.Dmx;

        // Ranges: MIDI notes 0–127, step 1–12, channel 0–16, where 0 means any, as its label says.
        // DMX channels run 1–512 with a step of 1–16.
        _midiStart = Number(0, 127, 60); _midiStep = Number(1, 12, 1); _midiChannel = Number(0, 16, 0);
        _dmxStart = Number(1, 512, 1); _dmxStep = Number(1, 16, 1);
        _midiAction = Actions(); _dmxAction = Actions();
        _midiName = new TextBlock { Foreground = Hint, VerticalAlignment = VerticalAlignment.Center, Width = 50 };
        _summary = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Brushes.White };

        // Channel and action do not appear in the summary, so only these six controls refresh it.
        foreach (var c in new Control[] { _midiMode, _midiStart, _midiStep, _dmxMode, _dmxStart, _dmxStep })
            c.PropertyChanged += (s, e) => { if (e.Property.Name is "SelectedIndex" or "Value") Update(); };

        var apply = new Button { Content = "Apply", Background = new SolidColorBrush(Color.FromRgb(40, 110, 200)),
            Foreground = Brushes.White, Padding = new Thickness(20, 6), IsDefault = true };
        var cancel = new Button { Content = "Cancel", Background = new SolidColorBrush(Color.FromRgb(56, 56, 70)),
            Foreground = Brushes.White, Padding = new Thickness(16, 6), IsCancel = true };
        // IsDefault and IsCancel let Enter and Escape act as Apply and Cancel.
        apply.Click += (s, e) => { Applied = true; Close(); };
        cancel.Click += (s, e) => Close();
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            Children = { cancel, apply },
        };

        Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = $"Gives {what} MIDI notes and / or DMX channels in sequence, in list order.",
                    Foreground = Brushes.White, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                Head("MIDI NOTE TRIGGERS"),
                Row("", _midiMode),
                Row("First note", _midiStart, _midiName, Label("step"), _midiStep),
                Row("Channel", _midiChannel, Label("(0 = any)"), Label("does"), _midiAction),
                Head("DMX TRIGGERS" + (Features.Dmx ? "" : "  (Pro)")),
                Row("", _dmxMode),
                Row("First channel", _dmxStart, Label("step"), _dmxStep, Label("does"), _dmxAction),
                _summary,
                buttons,
            }
        };
        // Runs once here so the enabled state and summary match the defaults before anything is
        // touched.
        Update();
    }

    private static ComboBox Modes()
    {
        var c = new ComboBox { MinWidth = 260 };
        c.Items.Add("Number them"); c.Items.Add("Switch them off"); c.Items.Add("Leave them as they are");
        return c;
    }

    private static ComboBox Actions()
    {
        var c = new ComboBox { MinWidth = 110, SelectedIndex = 0 };
        c.Items.Add("Start"); c.Items.Add("Stop"); c.Items.Add("Panic");
        c.SelectedIndex = 0;
        return c;
    }

    /// <summary>
    /// ClipValueToMinMax keeps typed values inside the range, and "0" shows whole numbers only.
    /// </summary>
    private static NumericUpDown Number(decimal min, decimal max, decimal value) => new()
    {
        Minimum = min, Maximum = max, Value = value, Increment = 1, FormatString = "0",
        Width = 120, ClipValueToMinMax = true,
    };

    private static TextBlock Head(string text) => new()
    {
        Text = text, FontSize = 11, FontWeight = FontWeight.Bold, Foreground = Hint, Margin = new Thickness(0, 6, 0, 0),
    };
    private static TextBlock Label(string text) => new() { Text = text, Foreground = Hint, VerticalAlignment = VerticalAlignment.Center };
    private static Control Row(string label, params Control[] controls)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = label, Width = 100, Foreground = Hint, VerticalAlignment = VerticalAlignment.Center });
        foreach (var c in controls) panel.Children.Add(c);
        return panel;
    }

    /// <summary>
    /// A cleared box has a null Value and counts as the minimum; the decimal is truncated to int.
    /// </summary>
    private int Val(NumericUpDown n) => (int)(n.Value ?? n.Minimum);

    private void Update()
    {
        // Only mode 0, "Number them", enables the number fields.
        bool midi = _midiMode.SelectedIndex == 0;
        bool dmx = Features.Dmx && _dmxMode.SelectedIndex == 0;
        foreach (var c in new Control[] { _midiStart, _midiStep, _midiChannel, _midiAction })
            c.IsEnabled = midi;
        foreach (var c in new Control[] { _dmxStart, _dmxStep, _dmxAction })
            c.IsEnabled = dmx;
        _midiName.Text = MidiNames.NoteName(Val(_midiStart));

        // For example, 8 cues from note 60 with step 2 end at 60 + 7 × 2 = 74.
        int lastMidi = Val(_midiStart) + (_count - 1) * Val(_midiStep);
        int lastDmx = Val(_dmxStart) + (_count - 1) * Val(_dmxStep);
        var bits = new List<string>();
        // Values past the limit are reported here the same way ApplyTo skips them, so the preview
        // matches what will happen.
        if (midi) bits.Add($"MIDI notes {Val(_midiStart)} to {lastMidi}" + (lastMidi > 127 ? " (the ones past 127 are left as they are)" : ""));
        if (dmx) bits.Add($"DMX channels {Val(_dmxStart)} to {lastDmx}" + (lastDmx > 512 ? " (the ones past 512 are left as they are)" : ""));
        if (_midiMode.SelectedIndex == 1) bits.Add("MIDI triggers off");
        if (_dmxMode.SelectedIndex == 1 && Features.Dmx) bits.Add("DMX triggers off");
        // Reads like "8 cues: MIDI notes 60 to 74, DMX triggers off."
        _summary.Text = bits.Count == 0 ? "Nothing to change." : $"{_count} cues: " + string.Join(", ", bits) + ".";
    }

    /// <summary>
    /// Numbers cues by their index in this list: cue i gets start + i × step. A value past 127 or
    /// 512 leaves that cue's trigger untouched. Switching off counts only cues that had the trigger
    /// on. Returns how many cues changed.
    /// </summary>
    public int ApplyTo(List<CueItem> cues)
    {
        int done = 0;
        for (int i = 0; i < cues.Count; i++)
        {
            var t = cues[i].Triggers;
            bool changed = false;
            if (_midiMode.SelectedIndex == 0)
            {
                int note = Val(_midiStart) + i * Val(_midiStep);
                if (note <= 127)
                {
                    t.MidiEnabled = true; t.MidiNote = note; t.MidiChannel = Val(_midiChannel);
                    // The combo index is cast straight to TriggerAction, so the item order Start,
                    // Stop, Panic must match that enum. Math.Max turns "nothing selected" (−1)
                    // into 0.
                    t.MidiAction = (TriggerAction)Math.Max(0, _midiAction.SelectedIndex); changed = true;
                }
            }
            else if (_midiMode.SelectedIndex == 1 && t.MidiEnabled) { t.MidiEnabled = false; changed = true; }

            // DMX is left alone without the DMX feature, whatever the combo shows.
            if (Features.Dmx && _dmxMode.SelectedIndex == 0)
            {
                int ch = Val(_dmxStart) + i * Val(_dmxStep);
                if (ch <= 512)
                {
                    t.DmxEnabled = true; t.DmxChannel = ch;
                    t.DmxAction = (TriggerAction)(Math.Max(0, _dmxAction.SelectedIndex)); changed = true;
                }
            }
            else if (Features.Dmx && _dmxMode.SelectedIndex == 1 && t.DmxEnabled) { t.DmxEnabled = false; changed = true; }

            // A cue counts once even when both its MIDI and DMX triggers changed.
            if (changed) done++;
        }
        return done;
    }
}
