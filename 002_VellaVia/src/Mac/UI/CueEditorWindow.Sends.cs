/*
 * Builds the cue editor's OSC/MIDI and DMX send rows, reads them back, and provides the shared
 * form helpers, the file row, the make-empty action, value loading and mode-dependent enabling.
 * AddSendRow and AddDmxRow create live controls and wire every edit to RefreshShowMarks. Each adds
 * its row object to a list (_sends or _dmx) and its panel to the shared _sendRows container, and
 * its ✕ button undoes both. ReadSend and ReadDmx turn a row back into a model object: When index 1
 * means on stop and index 2 means at a time. LoadValues copies _work into every control, adding
 * one row per cloned send, then runs UpdateEnabled and the other refresh methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using NAudio.Wave;
using VellaVia.Mac.Audio;
using VellaVia.Mac.Platform;

namespace VellaVia.Mac.UI;

/// <summary>
/// The cue editor: name, mode, fades, volume, preview.
/// </summary>
public sealed partial class CueEditorWindow : Window
{
    // === OSC / MIDI sends =================================================
    // Each row: [x] OSC|MIDI · target · message · after/at · seconds ·
    // when · Test · [x]. Kept as live controls so they can be read back.

    /// <summary>One send row, kept as live controls for reading back.</summary>
    private sealed class SendRow
    {
        /// <summary>The row panel, for removing it again.</summary>
        public Panel? Panel;
        /// <summary>The enabled checkbox.</summary>
        public CheckBox On = null!;
        /// <summary>The OSC/MIDI selector.</summary>
        public ComboBox Kind = null!;
        /// <summary>The OSC host, or the MIDI port.</summary>
        public ComboBox Target = null!;
        /// <summary>The OSC message, or the MIDI note/cc/value.</summary>
        public TextBox Message = null!;
        /// <summary>The seconds box.</summary>
        public NumericUpDown Delay = null!;
        /// <summary>The label before it: after / at.</summary>
        public TextBlock DelayNote = null!;
        /// <summary>When it is sent: after the start, on stop, or at a time.</summary>
        public ComboBox When = null!;
    }

    /// <summary>
    /// One lamp-control row: on, channels, level, fade, and when.
    /// </summary>
    private sealed class DmxRow
    {
        /// <summary>The enabled checkbox.</summary>
        public CheckBox On = null!;
        /// <summary>The channel list, e.g. 1-4, 10.</summary>
        public TextBox Channels = null!;
        /// <summary>The level, 0-255, where 0 is black.</summary>
        public NumericUpDown Level = null!;
        /// <summary>The fade, in seconds.</summary>
        public NumericUpDown Fade = null!;
        /// <summary>The time it is sent at, in seconds.</summary>
        public NumericUpDown At = null!;
        /// <summary>The "at" label.</summary>
        public TextBlock AtNote = null!;
        /// <summary>When it is sent: after the start, on stop, or at a time.</summary>
        public ComboBox When = null!;
        /// <summary>The row panel, for removing it again.</summary>
        public Panel? Panel;
    }

    /// <summary>
    /// Adds an OSC/MIDI send row.
    /// </summary>
    private void AddSendRow(CueSend s)
    {
        // A null message shows as an empty box; the remaining controls are created below with the
        // Number, Note and WhenBox helpers.
        var row = new SendRow
        {
            On = new CheckBox { IsChecked = s.Enabled },
            Kind = new ComboBox { MinWidth = 76 },
            Target = new ComboBox { MinWidth = 130 },
            Message = new TextBox { Text = s.Message ?? "", Width = 210 },
        };
        row.Delay = Number(0, 36000, 0.5m, "0.0##");
        // The initial label follows the stored keyframe flag; after that, the When handler keeps
        // it in step with the selector.
        row.DelayNote = Note(s.IsKeyframe ? " at " : " after ");
        row.When = WhenBox(s.OnStop, s.IsKeyframe);

        row.Delay.Width = 140;
        row.Kind.Items.Add("OSC");
        row.Kind.Items.Add("MIDI");
        // Index 1 means MIDI here and in ReadSend, so these two places must keep the same item
        // order.
        row.Kind.SelectedIndex = s.IsMidi ? 1 : 0;
        FillTargets(row.Target, s.IsMidi, s.Target);
        // Switching kind refills the target list with no preferred entry, so an OSC host is not
        // carried over as a MIDI port or the reverse.
        row.Kind.SelectionChanged += (o, e) => FillTargets(row.Target, row.Kind.SelectedIndex == 1, "");
        // A keyframe send shows its absolute time, any other its delay, rounded to three decimals
        // (1.23456 becomes 1.235). The ! assumes a keyframe send always has AtSec set.
        row.Delay.Value = (decimal)Math.Round(s.IsKeyframe ? s.AtSec!.Value : s.DelaySec, 3);

        row.When.SelectionChanged += (o, e) =>
        {
            // Index 2 is "at a time", so the label reads " at "; indexes 0 and 1 read " after ".
            row.DelayNote.Text = row.When.SelectedIndex == 2 ? " at " : " after ";
            RefreshShowMarks();
        };
        // Any edit to kind, delay, message or the checkbox redraws the show marks, so they track
        // unsaved changes.
        row.Kind.SelectionChanged += (o, e) => RefreshShowMarks();
        row.Delay.ValueChanged += (o, e) => RefreshShowMarks();
        row.Message.TextChanged += (o, e) => RefreshShowMarks();
        row.On.IsCheckedChanged += (o, e) => RefreshShowMarks();

        var test = new Button { Content = "Test", Background = OtherBack, Foreground = Brushes.White };
        test.Click += async (o, e) =>
        {
            // TestSend is optional; when no handler is set, the button does nothing.
            if (TestSend == null) return;
            // The send is read from the current controls, so the test uses what is on screen
            // rather than the stored cue.
            var result = TestSend(ReadSend(row));
            // Only a non-empty result string is reported; an empty or null result means there is
            // nothing to show.
            if (!string.IsNullOrEmpty(result)) await Dialogs.Tell(this, "Test", result);
        };
        var remove = new Button { Content = "✕", Background = OtherBack, Foreground = Brushes.White };
        var panel = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        // This array sets the on-screen order; the " s " note is a unit label with no field behind
        // it.
        foreach (var c in new Control[] { row.On, row.Kind, row.Target, row.Message, row.DelayNote, row.Delay,
                                          Note(" s "), row.When, test, remove })
        {
            c.Margin = new Thickness(0, 0, 6, 0);
            c.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(c);
        }
        row.Panel = panel;
        // Removing takes the row out of both the list and the panel, then refreshes the marks so
        // the removed send no longer shows.
        remove.Click += (o, e) =>
        {
            _sends.Remove(row);
            _sendRows.Children.Remove(panel);
            RefreshShowMarks();
        };

        // The list and the panel container are kept in step; the list is what gets read back.
        _sends.Add(row);
        _sendRows.Children.Add(panel);
        RefreshShowMarks();
    }

    /// <summary>
    /// Builds an OSC/MIDI send from one row.
    /// </summary>
    private static CueSend ReadSend(SendRow row)
    {
        var midi = row.Kind.SelectedIndex == 1;
        var target = row.Target.SelectedItem as string ?? "";
        // The default MIDI output is stored as an empty target, not by its name.
        if (midi && target == DefaultMidiOut) target = "";
        // At a time, DelaySec is 0 and AtSec holds the seconds; otherwise AtSec is null. Example:
        // index 2 with 12.5 gives DelaySec 0 and AtSec 12.5, while index 1 with 3 gives DelaySec
        // 3, OnStop true and AtSec null.
        var at = row.When.SelectedIndex == 2;
        var seconds = (double)(row.Delay.Value ?? 0);
        return new CueSend
        {
            Enabled = row.On.IsChecked == true,
            Kind = midi ? "midi" : "osc",
            Target = target,
            Message = (row.Message.Text ?? "").Trim(),
            DelaySec = at ? 0 : seconds,
            OnStop = row.When.SelectedIndex == 1,
            AtSec = at ? seconds : null,
        };
    }

    /// <summary>
    /// Adds a DMX row.
    /// </summary>
    private void AddDmxRow(CueDmx d)
    {
        // A null channel list shows as an empty box with a format hint.
        var row = new DmxRow
        {
            On = new CheckBox { IsChecked = d.Enabled },
            Channels = new TextBox { Text = d.Channels ?? "", Width = 120, Watermark = "1-4, 10" },
        };
        // Level is a whole number from 0 to 255, fade is up to 600 seconds, and the time is capped
        // at ten hours like the send delay.
        row.Level = Number(0, 255, 1, "0");
        row.Fade = Number(0, 600, 0.5m, "0.0#");
        row.At = Number(0, 36000, 0.5m, "0.0##");
        row.AtNote = Note(" at time ");
        row.When = WhenBox(d.OnStop, d.IsKeyframe);

        row.At.Width = 140;
        // A DMX row without a stored time shows 0; the value only counts when When is at index 2.
        row.At.Value = (decimal)Math.Round(d.AtSec ?? 0, 3);

        void ToggleAt()
        {
            var at = row.When.SelectedIndex == 2;
            row.AtNote.IsVisible = at;
            row.At.IsVisible = at;
        }
        ToggleAt();
        row.When.SelectionChanged += (o, e) =>
        {
            ToggleAt();
            RefreshShowMarks();
        };
        row.At.ValueChanged += (o, e) => RefreshShowMarks();
        row.Level.ValueChanged += (o, e) => RefreshShowMarks();
        row.Channels.TextChanged += (o, e) => RefreshShowMarks();
        row.On.IsCheckedChanged += (o, e) => RefreshShowMarks();

        // Fade is rounded to two decimals, matching its "0.0#" display format.
        row.Level.Value = d.Level;
        row.Level.Width = 100;
        row.Fade.Value = (decimal)Math.Round(d.FadeSec, 2);
        row.Fade.Width = 100;

        var remove = new Button { Content = "✕", Background = OtherBack, Foreground = Brushes.White };
        var panel = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        // The time controls sit after the When selector and stay in the row even while ToggleAt
        // hides them.
        foreach (var c in new Control[] { row.On, Note("DMX "), row.Channels, Note(" at "), row.Level,
                                          Note(" fade "), row.Fade, Note(" s "), row.When, row.AtNote, row.At, remove })
        {
            c.Margin = new Thickness(0, 0, 6, 0);
            c.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(c);
        }
        row.Panel = panel;
        remove.Click += (o, e) =>
        {
            _dmx.Remove(row);
            _sendRows.Children.Remove(panel);
            RefreshShowMarks();
        };

        // DMX rows share the _sendRows container with OSC/MIDI rows but are tracked in their own
        // _dmx list.
        _dmx.Add(row);
        _sendRows.Children.Add(panel);
        RefreshShowMarks();
    }

    /// <summary>
    /// Builds a DMX send from one row.
    /// </summary>
    private static CueDmx ReadDmx(DmxRow row) => new()
    {
        Enabled = row.On.IsChecked == true,
        Channels = (row.Channels.Text ?? "").Trim(),
        Level = (int)(row.Level.Value ?? 255),
        FadeSec = (double)(row.Fade.Value ?? 0),
        OnStop = row.When.SelectedIndex == 1,
        AtSec = row.When.SelectedIndex == 2 ? (double)(row.At.Value ?? 0) : null,
    };

    /// <summary>
    /// An Action selector: START / STOP / PANIC.
    /// </summary>
    private static ComboBox ActionBox()
    {
        // The item order start, stop, panic must match the indexes used by SetAction and
        // GetAction.
        var box = new ComboBox { MinWidth = 100 };
        box.Items.Add("start"); box.Items.Add("stop"); box.Items.Add("panic");
        box.SelectedIndex = 0;
        return box;
    }

    /// <summary>
    /// Sets an Action selector.
    /// </summary>
    private static void SetAction(ComboBox box, TriggerAction action)
    {
        // Any action other than Stop or Panic, including Start, selects index 0.
        box.SelectedIndex = action switch { TriggerAction.Stop => 1, TriggerAction.Panic => 2, _ => 0 };
    }

    /// <summary>
    /// Reads an Action selector.
    /// </summary>
    private static TriggerAction GetAction(ComboBox box) => box.SelectedIndex switch
    { 1 => TriggerAction.Stop, 2 => TriggerAction.Panic, _ => TriggerAction.Start };

    /// <summary>
    /// Shows the captured key's name on its button.
    /// </summary>
    private void ShowKey()
    {
        // With no key captured (KeyCode.None), the button invites the user to set one.
        _trKeySet.Content = _trKeyCode == KeyCode.None ? "Set key…" : MacKeys.Describe(_trKeyCode);
    }

    /// <summary>
    /// A small text label.
    /// </summary>
    private static TextBlock Note(string text) => new()
    {
        Text = text, Foreground = Hint, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// A labelled form row.
    /// </summary>
    private static Control Row(string label, params Control[] controls)
    {
        // The label is docked left at a fixed width of 100, so fields in every row line up, and
        // the last child fills the rest.
        var grid = new DockPanel { LastChildFill = true };
        var lab = new TextBlock { Text = label, Width = 100, VerticalAlignment = VerticalAlignment.Center, Foreground = Hint };
        DockPanel.SetDock(lab, Dock.Left);
        grid.Children.Add(lab);

        Control content;
        // A single text box, label, stack or grid is placed directly so it can stretch. Anything
        // else, or several controls, goes into a horizontal stack spaced 8 apart.
        if (controls.Length == 1 && controls[0] is TextBox or TextBlock or StackPanel or Grid) content = controls[0];
        else
        {
            var panel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
            foreach (var c in controls) panel.Children.Add(c);
            content = panel;
        }
        grid.Children.Add(content);
        return grid;
    }

    /// <summary>
    /// Disables a control, with an explanation, when a feature is locked.
    /// </summary>
    private static Control Locked(Control c, bool allowed, string feature, Edition needed)
    {
        // An allowed feature returns the control untouched; a locked one is disabled, dimmed to
        // 45% and given a tooltip naming the edition it needs.
        if (allowed) return c;
        c.IsEnabled = false;
        c.Opacity = 0.45;
        ToolTip.SetTip(c, Features.LockedText(feature, needed));
        return c;
    }

    /// <summary>
    /// A titled group.
    /// </summary>
    private static Control Group(string title, params Control[] children)
    {
        // The title is shown in upper case above the children, and the whole group sits in a
        // rounded, tinted border.
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock
        {
            Text = title.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeight.Bold, Foreground = Hint,
        });
        foreach (var c in children) panel.Children.Add(c);
        return new Border { Background = Section, CornerRadius = new CornerRadius(4), Padding = new Thickness(10, 7), Child = panel };
    }

    /// <summary>
    /// The file, with Replace / Make empty. A container keeps neither.
    /// </summary>
    /// <returns>The row.</returns>
    private Control FileRow()
    {
        // A missing file gets "Find the file…" instead of "Replace file…"; both go through
        // ReplaceFileAsync.
        var replace = new Button
        {
            Content = _work.IsMissing ? "Find the file…" : "Replace file…",
            Background = OtherBack, Foreground = Brushes.White, Padding = new Thickness(12, 0),
            Height = 28, VerticalContentAlignment = VerticalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
        };
        replace.Click += async (o, e) => await ReplaceFileAsync();
        var empty = new Button
        {
            Content = "Make empty", Background = OtherBack, Foreground = Brushes.White, Padding = new Thickness(12, 0),
            Height = 28, VerticalContentAlignment = VerticalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
        };
        ToolTip.SetTip(empty, "Turn this into an empty cue (no sound), keeping its other settings");
        empty.Click += async (o, e) => await MakeEmptyAsync();
        // The button shows when the cue is not empty, or when its file is missing.
        empty.IsVisible = !_work.IsEmpty || _work.IsMissing;   // only for a cue with a file in hand
        var grid = new Avalonia.Controls.Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 8,
        };
        _file.VerticalAlignment = VerticalAlignment.Center;
        Avalonia.Controls.Grid.SetColumn(replace, 1);
        Avalonia.Controls.Grid.SetColumn(empty, 2);
        grid.Children.Add(_file);
        // A container shows only the file text, without the replace or make-empty buttons.
        if (!_work.IsContainer)
        {
            grid.Children.Add(replace);
            grid.Children.Add(empty);
        }
        return Row("File", grid);
    }

    /// <summary>
    /// Turns the cue into an empty one, keeping its other settings. Nothing
    /// reaches the show until OK.
    /// </summary>
    private async Task MakeEmptyAsync()
    {
        var choice = await Dialogs.Ask(this, "Make empty",
            "Turn this into an empty cue (no sound)? Its other settings stay. Nothing changes until you press OK.",
            new Choice("yes", "Make empty", primary: true),
            new Choice("no", "Cancel", cancel: true));
        // Any answer other than "yes", including closing the dialog, leaves the cue unchanged.
        if (choice != "yes") return;
        // Preview is stopped before the file is removed from the working copy.
        StopPreview(true, false);
        // The old name is taken before RemoveFile so the cue name is only replaced if it is blank
        // or still equals the file name. For "Thunder.wav", the name "Thunder" becomes "Empty cue"
        // but "Storm" is kept.
        var oldName = Path.GetFileNameWithoutExtension(_work.FilePath ?? "");
        _work.RemoveFile();
        if (string.IsNullOrWhiteSpace(_name.Text) || _name.Text == oldName) _name.Text = "Empty cue";
        _file.Text = "Empty cue (no sound). Press OK; open it again to set its length.";
        // With no file there is nothing to preview, so preview is turned off and the waveform is
        // cleared and redrawn.
        _canPreview = false;
        _btnPreview.IsEnabled = false;
        _wave.Peaks = null;
        _wave.DurationSec = 0;
        _wave.InvalidateVisual();
        UpdateLength();
    }

    /// <summary>
    /// Copies the working version into the controls.
    /// </summary>
    private void LoadValues()
    {
        _name.Text = _work.DisplayName;
        _file.Text = _work.IsContainer ? "A container (group of cues)"
            : _work.IsMissing ? "MISSING: " + (_work.MissingPath ?? _work.MissingRelativePath)
            : _work.IsEmpty ? "Empty cue (no sound)"
            : _work.FilePath;
        // A mode missing from Modes gives -1, which falls back to the first entry.
        var modeIndex = Array.FindIndex(Modes, m => m.mode == _work.Mode);
        _mode.SelectedIndex = modeIndex < 0 ? 0 : modeIndex;
        // The loop count shows at least 2, so a stored 0 or 1 appears as 2.
        _loops.Value = Math.Max(2, _work.LoopCount);
        _in.Value = (decimal)Math.Round(_work.StartSec, 3);
        // Out shows EndSec when one is set or the cue is empty; otherwise it shows the full
        // length. EndSec 0 with a 95.5 s file shows 95.5.
        _out.Value = (decimal)Math.Round(_work.EndSec > 0 || _work.IsEmpty ? _work.EndSec : _work.Duration.TotalSeconds, 3);
        _fadeIn.Value = (decimal)Math.Round(_work.FadeInSec, 3);
        _fadeOut.Value = (decimal)Math.Round(_work.FadeOutSec, 3);
        _volume.Value = (decimal)Math.Round(_work.VolumeDb, 1);
        // Pan is shown as a percentage: a stored -0.25 appears as -25.
        _pan.Value = (decimal)Math.Round(_work.Pan * 100);
        _postWait.Value = (decimal)Math.Round(_work.PostWaitSec, 3);
        _goLock.Value = (decimal)Math.Round(_work.GoLockSec, 3);
        _emptyLen.Value = (decimal)Math.Round(_work.EmptyDurationSec, 3);
        _stopAll.IsChecked = _work.StopAllOthers;
        _stopPrev.IsChecked = _work.StopPrevious;
        _startNext.IsChecked = _work.StartNext;
        _startNextDelay.Value = (decimal)Math.Round(_work.StartNextDelaySec, 3);
        _duck.IsChecked = _work.DuckOthers;
        _duckPct.Value = (decimal)Math.Round(_work.DuckPercent);
        _duckHits.IsChecked = _work.DuckHits;
        _notes.Text = _work.Notes ?? "";
        _disabled.IsChecked = _work.Disabled;
        // Triggers.
        var tr = _work.Triggers ?? new CueTriggers();
        _trKey.IsChecked = tr.KeyEnabled; _trKeyCode = tr.Key; ShowKey(); SetAction(_trKeyAction, tr.KeyAction);
        _trMidi.IsChecked = tr.MidiEnabled; _trMidiNote.Value = tr.MidiNote; _trMidiCh.Value = tr.MidiChannel;
        SetAction(_trMidiAction, tr.MidiAction);
        _trOsc.IsChecked = tr.OscEnabled; _trOscAddress.Text = tr.OscAddress ?? ""; SetAction(_trOscAction, tr.OscAction);
        // The DMX trigger channel shows at least 1.
        _trDmx.IsChecked = tr.DmxEnabled; _trDmxCh.Value = Math.Max(1, tr.DmxChannel); SetAction(_trDmxAction, tr.DmxAction);
        _trDmxRelease.IsChecked = tr.DmxStopOnRelease;
        _trTc.IsChecked = tr.TimecodeEnabled; _trTcLoop.IsChecked = tr.TimecodeLoopback;
        _tcOutOn.IsChecked = _work.TcOutOn;
        // A missing timecode start shows 01:00:00:00; a missing end stays blank.
        _tcOutStart.Text = _work.TcOutStart ?? "01:00:00:00";
        _tcOutEnd.Text = _work.TcOutEnd ?? "";
        _trTcText.Text = tr.Timecode ?? ""; SetAction(_trTcAction, tr.TimecodeAction);
        _trClock.IsChecked = tr.ClockEnabled; _trClockText.Text = tr.ClockTime ?? ""; SetAction(_trClockAction, tr.ClockAction);
        // Sends.
        foreach (var s in _work.Sends ?? new List<CueSend>()) AddSendRow(s.Clone());
        foreach (var d in _work.DmxSends ?? new List<CueDmx>()) AddDmxRow(d.Clone());

        // The grid size.
        _hitW.Value = Math.Max(1, Math.Min(4, _work.GridW));
        _hitH.Value = Math.Max(1, Math.Min(12, _work.GridH));

        // These run after every control is filled, because they read the controls' values.
        UpdateEnabled();
        TrimBoxesChanged();
        UpdateLength();
        UpdatePostWaitHint();
    }

    /// <summary>
    /// The currently selected mode.
    /// </summary>
    private CueMode SelectedMode => _mode.SelectedItem is Avalonia.Controls.ComboBoxItem item && item.Tag is CueMode m
        ? m : _work.Mode;

    /// <summary>
    /// Reads a number box as double.
    /// </summary>
    private static double Val(NumericUpDown n) => (double)(n.Value ?? 0);

    /// <summary>
    /// Enables and disables controls to suit the mode.
    /// </summary>
    private void UpdateEnabled()
    {
        // SelectedMode falls back to the stored mode when the selected item is not a tagged
        // ComboBoxItem.
        var mode = SelectedMode;
        // The loop count only applies to the two looping modes.
        _loops.IsEnabled = mode == CueMode.PlayLoop || mode == CueMode.LoopThenNext;
        // "Stop previous" is disabled while "stop all others" is checked; the delay and duck boxes
        // likewise follow their checkboxes.
        _stopPrev.IsEnabled = _stopAll.IsChecked != true;
        _startNextDelay.IsEnabled = _startNext.IsChecked == true;
        _duckPct.IsEnabled = _duck.IsChecked == true;
        _duckHits.IsEnabled = _duck.IsChecked == true;
        UpdatePostWaitHint();
    }
}
