using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using NAudio.Wave;
using VellaVia.Mac;
using System.Text.Json;
using VellaVia.Mac.Audio;

namespace VellaVia.Mac.UI;
/// <summary>
/// The "trim start/end" dialog for a media cue. Like the Windows build's, it works on
/// a copy of the cue: Apply copies the values back, Cancel changes nothing. Three
/// ways to set the window, any of them:
///
///     • type seconds in the boxes,
///     • drag the IN and OUT flags in the waveform (a click moves whichever handle
///       is nearer; a drag moves the grabbed one),
///     • an audition that plays just the selected region, and "play here" to start
///       the show at the play position.
///
/// Plus the cue's volume (0% mutes it) and a little set of easings for its fades,
/// which the show mirrors onto the mixer. Ported from Media/CueEditorWindow.cs.
/// </summary>
public sealed partial class CueEditorWindow : Window
{
    private async Task ClearKeysAsync()
    {
        // Which lane does this button clear? Volume, pan, or both.
        int mode = _wave.EditMode;
        // Only mode 1 or 2 limits the clear to one lane. Trim and the show-control modes clear
        // both lanes.
        string target = mode == 2 ? "pan" : mode == 1 ? "volume" : "volume and pan";

        // Clearing hands the cue back to the fades and pan sliders. Two clicks, so one
        // stray double click never costs a curve
        if (await Dialogs.Ask(this, "Clear keyframes", $"Delete all {target} keyframes?",
            new Choice("yes", "Delete", primary: true), new Choice("no", "Cancel", cancel: true)) != "yes")
        {
            return;
        }

        if (mode != 2)
        {
            // The kept flag is cleared together with the curve, so the note goes, the add button
            // comes back, and the SyncKeyframes below rebuilds from the now-empty rows.
            _work.VolumeEnvelope = Array.Empty<EnvelopePoint>();
            _volKeysKept = false;
            RefreshKeyRows(pan: false);
        }

        if (mode != 1)
        {
            _work.PanEnvelope = Array.Empty<EnvelopePoint>();
            _panKeysKept = false;
            RefreshKeyRows(pan: true);
        }

        // With both lists empty, this also turns each cleared curve off, because an empty list
        // can't stay on.
        SyncKeyframes();
        KeyframesButtonsEnabled();
    }

    /// <summary>The first line the strip shows for a tool.</summary>
    private static string WaveHint(int mode) => mode switch
    {
        0 => "Trim: drag IN / OUT, or click to move the nearest one.",
        1 or 2 => "Keyframes: click to add, drag to move, right-click to remove.",
        _ => ShowControlMark.KindTitle(mode == 4 ? "midi" : mode == 3 ? "osc" : "dmx")
             + " keyframes: click the waveform to add one there, click one to edit it, "
             + "drag to move, right-click (or ⌥-click) to remove. They're rows on the "
             + "Show control tab too."
    };

    /// <summary>
    /// What a click on the waveform means: the trim window, the volume curve, the
    /// pan curve or show-control keys. Switching to volume or pan seeds the
    /// curve with the cue's own when the waveform has none yet.
    /// </summary>
    private void SetWaveMode(int mode)
    {
        // Show-control modes need CanShowControlKeys, and without it the click falls back to trim
        // rather than to an inert mode.
        if (mode >= 3 && !CanShowControlKeys())
        {
            mode = 0;                  // showing is off in this session — back to trim
        }

        _wave.EditMode = mode;
        for (int i = 0; i < _waveModes.Count; i++)
        {
            _waveModes[i].Background = i == mode ? PrimaryBack : OtherBack;
            if (i >= 3)
            {
                _waveModes[i].IsEnabled = CanShowControlKeys();
            }
        }

        _waveHint.Text = WaveHint(mode);
        // Seed only when null. A non-null list already holds what the rows and waveform agree on,
        // and overwriting it would drop keys not yet synced.
        if (mode == 1 && _wave.VolumeKeys == null)
        {
            _wave.VolumeKeys = _work.VolumeEnvelope ?? Array.Empty<EnvelopePoint>();
        }

        if (mode == 2 && _wave.PanKeys == null)
        {
            _wave.PanKeys = _work.PanEnvelope ?? Array.Empty<EnvelopePoint>();
        }

        // The crosshair reads as "click to add a point" against the trim flags' sideways arrows
        _wave.Cursor = new Cursor(mode == 0 ? StandardCursorType.SizeWestEast : StandardCursorType.Cross);
        _wave.InvalidateVisual();
    }

    /// <summary>A key was added, dragged or removed on the waveform: mirror it into
    /// the editor's own list of that lane and switch its curve on (so adding a key is
    /// enough to hear it).</summary>
    private void WaveKeysEdited()
    {
        if (_wave.EditMode == 1)
        {
            _work.VolumeEnvelope = _wave.VolumeKeys ?? Array.Empty<EnvelopePoint>();
            // Set the kept flag before RefreshKeyRows and before any SyncKeyframes. Otherwise a
            // curve longer than MostKeyRows would be rebuilt from its empty row list and lost.
            _volKeysKept = _work.VolumeEnvelope.Length > MostKeyRows;
            RefreshKeyRows(pan: false);
            // Adding a key ticks On by itself, so the first key is heard without a second click.
            if (_volKeysOn.IsChecked != true && _work.VolumeEnvelope.Length > 0)
            {
                _volKeysOn.IsChecked = true;
            }

            _work.VolumeEnvelopeOn = _volKeysOn.IsChecked == true && _work.VolumeEnvelope.Length > 0;
        }
        else if (_wave.EditMode == 2)
        {
            _work.PanEnvelope = _wave.PanKeys ?? Array.Empty<EnvelopePoint>();
            _panKeysKept = _work.PanEnvelope.Length > MostKeyRows;
            RefreshKeyRows(pan: true);
            if (_panKeysOn.IsChecked != true && _work.PanEnvelope.Length > 0)
            {
                _panKeysOn.IsChecked = true;
            }

            _work.PanEnvelopeOn = _panKeysOn.IsChecked == true && _work.PanEnvelope.Length > 0;
        }

        KeyframesButtonsEnabled();
    }

    /// <summary>Rows are only sensible for a handful of keys; a cue that already has
    /// more (drawn on Windows) gets a note instead, with a way to clear them.</summary>
    private void RefreshKeyRows(bool pan)
    {
        var rows = pan ? _panKeyRows : _volKeyRows;
        var list = pan ? _panKeys : _volKeys;
        // Both the controls and the tuple list are emptied. A stale entry left in the list would
        // still feed SyncKeyframes.
        rows.Children.Clear();
        list.Clear();
        var env = (pan ? _work.PanEnvelope : _work.VolumeEnvelope) ?? Array.Empty<EnvelopePoint>();
        if (env.Length > MostKeyRows)
        {
            rows.Children.Add(KeptNote(pan, env.Length));
            return;
        }

        foreach (var point in env)
        {
            // Pan is stored as -1..1 but edited as a percentage. A stored 0.25 shows as 25, and
            // SyncKeyframes divides by 100 on the way back.
            AddKeyRow(pan, point.TimeSec, pan ? point.Value * 100 : point.Value);
        }
    }

    private Control KeptNote(bool pan, int count)
    {
        var note = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var clear = new Button { Content = "Clear them", Background = OtherBack, Foreground = Brushes.White, Padding = new Thickness(10, 2) };
        note.Children.Add(new TextBlock
        {
            Text = $"{count} keyframes (a curve drawn on Windows): kept as they are.",
            Foreground = Warm,
            VerticalAlignment = VerticalAlignment.Center
        });
        note.Children.Add(clear);
        clear.Click += (_, _) =>
        {
            if (pan) { _panKeysKept = false; _work.PanEnvelope = Array.Empty<EnvelopePoint>(); _panKeyRows.Children.Clear(); }
            else { _volKeysKept = false; _work.VolumeEnvelope = Array.Empty<EnvelopePoint>(); _volKeyRows.Children.Clear(); }

            SyncKeyframes();
            KeyframesButtonsEnabled();
        };
        return note;
    }

    /// <summary>Adding is allowed only while that lane's keys are small enough to edit.</summary>
    private void KeyframesButtonsEnabled()
    {
        // The add buttons may not be built yet. Index 0 is volume and 1 is pan.
        if (_keyAddButtons.Count == 2)
        {
            _keyAddButtons[0].IsEnabled = !_volKeysKept;
            _keyAddButtons[1].IsEnabled = !_panKeysKept;
        }
    }

    /// <summary>Where a new point goes by default: at the play position while there
    /// is one, else the window's start.</summary>
    private double KeyTimeNow() =>
        Math.Round(_wave.PlaySec >= 0 ? _wave.PlaySec : _wave.InSec, 2);

    /// <summary>One keyframe as a row: time, level, ✕. Any of these recalculates
    /// the whole curve, sorted by time as it must be.</summary>
    private void AddKeyRow(bool pan, double time, double value)
    {
        // Time runs from 0 to 86400 s (one day), shown to two decimals. Volume runs from -40 to
        // +12 dB in 0.5 steps, and pan from -100 to 100.
        var t = Number(0, 86400, 0.1m, "0.00");
        t.Width = 120;
        // A negative time is clamped to 0 so the box accepts it.
        t.Value = (decimal)Math.Round(Math.Max(0, time), 2);
        var val = pan
            ? Number(-100, 100, 1, "0")
            : Number(-40, 12, 0.5m, "0.0");
        val.Width = 120;
        val.Value = (decimal)Math.Round(value, 1);
        var del = new Button { Content = "✕", Background = OtherBack, Foreground = Brushes.White };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(new TextBlock { Text = "at", Foreground = Hint, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(t);
        row.Children.Add(new TextBlock { Text = "s", Foreground = Hint, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(val);
        row.Children.Add(new TextBlock { Text = pan ? "pan" : "dB", Foreground = Hint, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(del);
        var list = pan ? _panKeys : _volKeys;
        // The delete handler captures this exact entry, so it removes its own row even after
        // others are removed.
        var entry = (t, Value: val, Row: (Control)row);
        list.Add(entry);
        (pan ? _panKeyRows : _volKeyRows).Children.Add(row);
        t.ValueChanged += (_, _) => SyncKeyframes();
        val.ValueChanged += (_, _) => SyncKeyframes();
        del.Click += (_, _) =>
        {
            list.Remove(entry);
            (pan ? _panKeyRows : _volKeyRows).Children.Remove(row);
            SyncKeyframes();
        };
    }

    /// <summary>Writes the rows into the working cue (sorted by time) and shows them
    /// on the waveform while the curve is on or being edited there.</summary>
    private void SyncKeyframes()
    {
        // A kept lane never has rows (RefreshKeyRows shows only the note), so rebuilding it from
        // _volKeys would write an empty array over the kept curve.
        if (!_volKeysKept)
        {
            _work.VolumeEnvelope = _volKeys
                .Select(k => new EnvelopePoint((double)(k.t.Value ?? 0), (double)(k.val.Value ?? 0)))
                .OrderBy(p => p.TimeSec).ToArray();            // dB
        }

        if (!_panKeysKept)
        {
            _work.PanEnvelope = _panKeys
                .Select(k => new EnvelopePoint((double)(k.t.Value ?? 0),
                    (double)(k.val.Value ?? 0) / 100.0))        // rows are -100..100 %
                .OrderBy(p => p.TimeSec).ToArray();
        }

        // An empty list can't switch a curve on
        _work.VolumeEnvelopeOn = _volKeysOn.IsChecked == true && _work.VolumeEnvelope.Length > 0;
        _work.PanEnvelopeOn = _panKeysOn.IsChecked == true && _work.PanEnvelope.Length > 0;
        // Keys are drawn only while the curve is on or its lane is being edited. Otherwise this is
        // null, which lets SetWaveMode seed the lane again from the cue the next time it is
        // picked.
        _wave.VolumeKeys = _work.VolumeEnvelopeOn || _wave.EditMode == 1
            ? _work.VolumeEnvelope : null;
        _wave.PanKeys = _work.PanEnvelopeOn || _wave.EditMode == 2
            ? _work.PanEnvelope : null;
        _wave.InvalidateVisual();
    }
    /// <summary>Everything the dialog owns, for stamping onto one or several cues.</summary>
    private void ApplyEffectsTo(CueItem target)
    {
        target.VolumeEnvelope = Envelopes.CloneAll(_work.VolumeEnvelope);
        target.VolumeEnvelopeOn = _work.VolumeEnvelopeOn;
        target.PanEnvelope = Envelopes.CloneAll(_work.PanEnvelope);
        target.PanEnvelopeOn = _work.PanEnvelopeOn;
        target.Routing = (_work.Routing ?? new CueRouting()).Clone();
        if (!ReferenceEquals(target, _work))
        {
            // Effects is copied for every target, like the envelopes and routing just above,
            // so a later edit to one cue's rack stays on that cue.
            // Skipping _work avoids copying it onto itself.
            target.Effects = (_work.Effects ?? new CueEffects()).Clone();     // own copy per cue
        }
    }

    /// <summary>
    /// A column of effect buttons, each showing its state and whether it is
    /// keyframed. Picking one shows its sliders beside the list; the buttons list
    /// whatever the rack holds.
    /// </summary>
    private Control EffectsGroup()
    {
        _work.Effects ??= new CueEffects();
        // Repair runs before All is read for the lamps and the first-on index.
        _work.Effects.Repair();
        _bypassAll.IsChecked = _work.Effects.BypassAll;
        _bypassAll.IsCheckedChanged += (_, _) =>
        {
            _work.Effects.BypassAll = _bypassAll.IsChecked == true;
            foreach (var fx in _work.Effects.All)
            {
                // Bypass changes the output without changing any effect's own settings, so each
                // Version is bumped to force a rebuild.
                fx.Version += 1;            // ask for a rebuild, drop the cached render
            }
        };
        // Open on the first effect that is ever on, else on the first one.
        int on = Array.FindIndex(_work.Effects.All, fx => fx.IsEverOn);
        _effectIndex = on < 0 ? 0 : on;
        ShowEffectButtons();
        ShowEffect();

        _bypassAll.Content = "A/B: bypass all";
        _bypassAll.FontWeight = FontWeight.Bold;
        var buttons = new StackPanel { Spacing = 8, Width = 200 };
        buttons.Children.Add(_effectButtons);
        buttons.Children.Add(new Border { Background = OtherBack, Padding = new Thickness(10, 8), Child = _bypassAll });
        buttons.Children.Add(Note("Click an effect to change it; tick On to use it. Double-click a slider for its default. Speed changes only when rendering."));
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 14 };
        Grid.SetColumn(_effectPanel, 1);
        row.Children.Add(buttons);
        row.Children.Add(_effectPanel);
        // Without Features.Effects the group is still built, with a "(Pro)" note in its title.
        return Group("Effects" + (Features.Effects ? "" : "  (Pro)"), row);
    }

    /// <summary>The effect-button column, refreshed after On/keyframe changes.</summary>
    private void ShowEffectButtons()
    {
        _effectButtons.Children.Clear();
        var all = _work.Effects.All;
        for (int i = 0; i < all.Length; i++)
        {
            // Copy the loop variable so each click handler keeps its own index.
            int index = i;
            var fx = all[i];
            var lamp = new Border                 // the little round On/Off lamp
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                Background = fx.IsEverOn
                    ? EffectOn
                    : new SolidColorBrush(Color.FromRgb(70, 70, 80)),
                Child = new TextBlock
                {
                    Text = "⏻", FontSize = 12, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                },
                VerticalAlignment = VerticalAlignment.Center
            };
            var labels = new StackPanel();
            labels.Children.Add(new TextBlock { Text = fx.Title, FontWeight = FontWeight.Bold, Foreground = Brushes.White, FontSize = 12 });
            labels.Children.Add(new TextBlock
            {
                Text = fx.Automation?.Length > 0 ? "Keyframed" : fx.Enabled ? "On" : "Off",
                Foreground = Hint, FontSize = 11
            });
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            content.Children.Add(lamp);
            content.Children.Add(labels);
            var button = new Button
            {
                Content = content,
                Background = index == _effectIndex
                    ? new SolidColorBrush(Color.FromRgb(52, 58, 74))
                    : Brushes.Transparent,
                BorderBrush = index == _effectIndex
                    ? new SolidColorBrush(Color.FromRgb(90, 170, 255))
                    : Brushes.Transparent,
                BorderThickness = new Thickness(3, 0, 0, 0),         // the current row's colour bar
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 4), CornerRadius = new CornerRadius(0),
                Focusable = false
            };
            // The whole column is rebuilt so that the highlight and colour bar move to the clicked
            // row.
            button.Click += (_, _) => { _effectIndex = index; ShowEffectButtons(); ShowEffect(); };
            _effectButtons.Children.Add(button);
        }
    }
}
