/*
 * Copies the editor's form values onto cues and builds the keyframe, waveform-mode and render
 * controls. ApplyValues is the single place where form fields become cue properties. OkAsync
 * applies them to the working copy `_work` and then copies that into `_cue`. RenderNow applies
 * them to a throwaway snapshot, so a render reflects unsaved edits without changing `_cue` or
 * `_work`. The render buttons and the `_rendering` flag are shared between RenderButton and
 * RenderNow, and the hint texts are refreshed from the current field values.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace VellaVia.Mac.UI;

/// <summary>
/// The cue editor. Changes are made on a working copy and only applied to the cue
/// when they are confirmed.
/// </summary>
public sealed partial class CueEditorWindow : Window
{
    /// <summary>
    /// Computes the played span from IN and OUT. An OUT of 0 or less means play to the end, and an
    /// OUT past the file's end is clamped to it. For example, a 60 s file with IN 10 and OUT 0
    /// gives end 60, so it shows "Plays" 50 s. If IN is past the end, the span is clamped to zero.
    /// </summary>
    private void UpdateLength()
    {
        // Empty cues have no file duration to measure against, so the label is left as it is.
        if (_work.IsEmpty) return;
        var total = _work.Duration.TotalSeconds;
        var start = Val(_in);
        var end = Val(_out) > 0 ? Math.Min(total, Val(_out)) : total;
        _length.Text = "Plays " + TimeText.Format(TimeSpan.FromSeconds(Math.Max(0, end - start)));
    }

    /// <summary>
    /// Post-wait only means something in the three play-next modes, so the field is disabled in the
    /// other modes.
    /// </summary>
    private void UpdatePostWaitHint()
    {
        // This is the same mode test that ApplyValues and OkAsync use. Keep the three in step.
        var relevant = SelectedMode is CueMode.AutoFollow or CueMode.LoopThenNext or CueMode.Devamp;
        var seconds = Val(_postWait);
        _postWait.IsEnabled = relevant;
        if (!relevant)
            _postWaitHint.Text = "Post-wait applies in the play-next modes (the next cue starts relative to the end of this one).";
        else if (Math.Abs(seconds) < 0.05)
            _postWaitHint.Text = "The next cue starts as this one ends.";
        else if (seconds > 0)
            _postWaitHint.Text = $"POST-WAIT: the next cue starts {seconds:0.0#} s after this one ends.";
        else
            _postWaitHint.Text = $"PRE-WAIT: the next cue starts {-seconds:0.0#} s before this one ends (they overlap).";
    }

    /// <summary>
    /// Lets the user pick a new sound file for the working copy; `_cue` is only changed later by
    /// OkAsync.
    /// </summary>
    private async Task ReplaceFileAsync()
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose the sound file",
            AllowMultiple = false,
            FileTypeFilter = new[] { AudioFiles.PickerType,
                new FilePickerFileType("All files") { Patterns = new[] { "*" } } }
        });
        // Nothing happens if the picker is cancelled or the chosen item has no local path.
        var path = picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            // The working copy's current missing flag is passed along with the new path.
            _work.AssignFile(path, _work.IsMissing);
            // The name follows the new file only when it is blank or still equals the old file's
            // base name, so a custom name survives. For example, old file "intro.wav" with name
            // "intro" becomes the new file's base name.
            if (string.IsNullOrWhiteSpace(_name.Text) || _name.Text == Path.GetFileNameWithoutExtension(_cue.FilePath ?? ""))
                _name.Text = Path.GetFileNameWithoutExtension(path);
            LoadFileText();
            UpdateLength();
        }
        catch (Exception ex)
        {
            // Any failure while assigning or refreshing is reported in a dialog instead of being
            // thrown out of the picker flow.
            await Dialogs.Tell(this, "Replace file", $"\"{Path.GetFileName(path)}\" couldn't be opened:\n{ex.Message}");
        }
    }

    private void LoadFileText() => _file.Text = _work.FilePath ?? "";

    /// <summary>
    /// Writes every form field onto `target`. It is called with `_work` from OkAsync and with a
    /// snapshot from RenderNow, so it must only read the form and write to `target`.
    /// </summary>
    private void ApplyValues(CueItem target)
    {
        // Post-wait is written only in the play-next modes; in other modes the target keeps its
        // stored value.
        var dateOnly = SelectedMode is CueMode.AutoFollow or CueMode.LoopThenNext or CueMode.Devamp;
        var name = (_name.Text ?? "").Trim();
        // A blank name leaves the existing display name in place.
        if (name.Length > 0) target.DisplayName = name;
        // Hits and containers keep their mode, loop, post-wait and go-lock values; those fields
        // are only written for ordinary cues.
        if (!_isHit && !target.IsContainer)
        {
            target.Mode = SelectedMode;
            target.LoopCount = (int)Val(_loops);
            // This runs after both Mode and LoopCount are set, so it sees the new pair.
            target.NormalizeLoop();
            target.PostWaitSec = dateOnly ? Val(_postWait) : target.PostWaitSec;
            target.GoLockSec = Val(_goLock);
        }
        if (!target.IsContainer)
        {
            if (target.IsEmpty)
            {
                // Empty cues take a length from `_emptyLen` instead of trim points.
                target.EmptyDurationSec = Val(_emptyLen);
            }
            else
            {
                var total = target.Duration.TotalSeconds;
                // IN is clamped to the range 0 to the file length.
                target.StartSec = Math.Max(0, Math.Min(total, Val(_in)));
                var end = Val(_out);
                // An OUT of 0 or less, or one within 5 ms of the end, is stored as 0, meaning play
                // to the end. Otherwise OUT is never before IN. For example, with a total of 60,
                // an OUT of 59.998 gives 0. An OUT of 5 with IN 10 gives 10.
                target.EndSec = end <= 0 || end >= total - 0.005 ? 0 : Math.Max(target.StartSec, end);
            }
            target.FadeInSec = Val(_fadeIn);
            target.FadeOutSec = Val(_fadeOut);
            target.VolumeDb = Val(_volume);
            // The pan field is in percent and is stored as a fraction, so 50 becomes 0.5.
            target.Pan = Val(_pan) / 100.0;
        }
        target.StopAllOthers = _stopAll.IsChecked == true;
        // If "stop all others" is ticked, "stop previous" is stored as off, so at most one of the
        // two is set.
        target.StopPrevious = _stopPrev.IsChecked == true && !target.StopAllOthers;
        target.StartNext = _startNext.IsChecked == true;
        // The delay is only kept when start-next is on and the cue is not a hit; otherwise it is
        // 0.
        target.StartNextDelaySec = target.StartNext && !_isHit ? Val(_startNextDelay) : 0;
        target.DuckOthers = _duck.IsChecked == true;
        target.DuckPercent = Val(_duckPct);
        target.DuckHits = _duckHits.IsChecked == true;
        target.Notes = _notes.Text ?? "";
        target.Disabled = _disabled.IsChecked == true;
        if (!_isHit)
        {
            target.TcOutOn = _tcOutOn.IsChecked == true;
            // The timecode start is replaced only when the text parses, so invalid input keeps the
            // previous value. The end may be blank, which clears it.
            if (TimecodeValue.TryParse((_tcOutStart.Text ?? "").Trim(), out _)) target.TcOutStart = _tcOutStart.Text!.Trim();
            var tcEnd = (_tcOutEnd.Text ?? "").Trim();
            if (tcEnd.Length == 0 || TimecodeValue.TryParse(tcEnd, out _)) target.TcOutEnd = tcEnd;
        }
        // Rows with a blank message or blank channels are dropped, so empty rows added in the UI
        // are not saved.
        target.Sends = _sends.Select(ReadSend).Where(s => !string.IsNullOrWhiteSpace(s.Message)).ToList();
        target.DmxSends = _dmx.Select(ReadDmx).Where(d => !string.IsNullOrWhiteSpace(d.Channels)).ToList();
        if (!target.IsContainer)
        {
            // Triggers are edited on a clone, or on a fresh object when there are none, and
            // assigned back at the end.
            var t = (target.Triggers ?? new CueTriggers()).Clone();
            // The key trigger counts as enabled only when a key code has been captured. Likewise
            // the OSC trigger needs a non-blank address.
            t.KeyEnabled = _trKey.IsChecked == true && _trKeyCode != 0;
            t.Key = _trKeyCode;
            t.KeyAction = GetAction(_trKeyAction);
            t.MidiEnabled = _trMidi.IsChecked == true;
            t.MidiNote = (int)Val(_trMidiNote);
            t.MidiChannel = (int)Val(_trMidiCh);
            t.MidiAction = GetAction(_trMidiAction);
            t.OscEnabled = _trOsc.IsChecked == true && !string.IsNullOrWhiteSpace(_trOscAddress.Text);
            t.OscAddress = (_trOscAddress.Text ?? "").Trim();
            t.OscAction = GetAction(_trOscAction);
            t.DmxEnabled = _trDmx.IsChecked == true;
            t.DmxChannel = (int)Val(_trDmxCh);
            t.DmxAction = GetAction(_trDmxAction);
            t.DmxStopOnRelease = _trDmxRelease.IsChecked == true;
            t.TimecodeEnabled = _trTc.IsChecked == true;
            t.TimecodeLoopback = _trTcLoop.IsChecked == true;
            // The trigger timecode is replaced only when it parses, so invalid text keeps the
            // stored value.
            if (TimecodeValue.TryParse((_trTcText.Text ?? "").Trim(), out _)) t.Timecode = _trTcText.Text!.Trim();
            t.TimecodeAction = GetAction(_trTcAction);
            t.ClockEnabled = _trClock.IsChecked == true;
            t.ClockTime = (_trClockText.Text ?? "").Trim();
            t.ClockAction = GetAction(_trClockAction);
            target.Triggers = t;
        }
    }

    /// <summary>
    /// Confirms the edits. When start-next is ticked in a play-next mode, the next cue would be
    /// started twice, so the user is asked first. "cancel" returns with the window still open.
    /// "untick" clears the box before ApplyValues reads it.
    /// </summary>
    private async Task OkAsync()
    {
        var dateOnly = SelectedMode is CueMode.AutoFollow or CueMode.LoopThenNext or CueMode.Devamp;
        if (!_isHit && _startNext.IsChecked == true && dateOnly && !_work.IsContainer)
        {
            // "Start the next cue as well" is meant to start the next cue, not this one too.
            var which = await Dialogs.Ask(this, "Start the next cue",
                $"\"Start the next cue as well\" starts the next cue " +
                $"{(Val(_startNextDelay) >= 0.05 ? $"{Val(_startNextDelay):0.0#} s after this one starts" : "at the same time as this one")}. This cue is also set to play next, which then starts it again when this one ends.\n\n" +
                $"To have the next cue follow this one (after the post-wait), untick \"Start the next cue as well\".",
                new[] { new Choice("untick", "Untick it", true), new Choice("keep", "Keep both"),
                    new Choice("cancel", "Cancel", false, true) });
            if (which == "cancel") return;
            if (which == "untick") _startNext.IsChecked = false;
        }
        ApplyValues(_work);
        // The show-control library usage is recorded, and settings saved, only when there is at
        // least one send.
        if ((_work.Sends?.Count ?? 0) > 0 || (_work.DmxSends?.Count ?? 0) > 0)
        {
            ShowControlLibrary.RecordUse(_work.Sends, _work.DmxSends);
            AppSettings.Current.Save();
        }
        // The grid size only applies to hits.
        if (_isHit)
        {
            _work.GridW = (int)Val(_hitW);
            _work.GridH = (int)Val(_hitH);
        }
        // The preview is stopped before the working copy is copied into `_cue`. Saved is set
        // before Close so it can be read once the window is closed.
        StopPreview(true);
        _cue.RestoreFrom(_work);
        Saved = true;
        Close();
    }

    /// <summary>The recorded keyframes, one row per point, or a line saying how many there are if there are too many to show.</summary>
    private Control KeyframesGroup()
    {
        // Missing envelopes are treated as empty. With more than MostKeyRows points, a note
        // replaces the rows and the add buttons are disabled; the `_volKeysKept` and
        // `_panKeysKept` flags remember this.
        var vol = _work.VolumeEnvelope ?? Array.Empty<EnvelopePoint>();
        var pan = _work.PanEnvelope ?? Array.Empty<EnvelopePoint>();
        _volKeysKept = vol.Length > MostKeyRows;
        _panKeysKept = pan.Length > MostKeyRows;
        if (_volKeysKept) _volKeyRows.Children.Add(KeptNote(false, vol.Length));
        else foreach (var point in vol.OrderBy(p => p.TimeSec)) AddKeyRow(false, point.TimeSec, point.Value);
        if (_panKeysKept) _panKeyRows.Children.Add(KeptNote(true, pan.Length));
        else foreach (var point in pan.OrderBy(p => p.TimeSec)) AddKeyRow(true, point.TimeSec, point.Value * 100);
        _volKeysOn.IsChecked = _work.VolumeEnvelopeOn;
        _panKeysOn.IsChecked = _work.PanEnvelopeOn;
        // The waveform only draws an envelope whose switch is on.
        _wave.VolumeKeys = _work.VolumeEnvelopeOn ? vol : null;
        _wave.PanKeys = _work.PanEnvelopeOn ? pan : null;
        _volKeysOn.IsCheckedChanged += (_, _) => SyncKeyframes();
        _panKeysOn.IsCheckedChanged += (_, _) => SyncKeyframes();
        var addVolume = new Button { Content = "+ Volume keyframe", Background = OtherBack, Foreground = Brushes.White, Padding = new Thickness(12, 4) };
        var addPan = new Button { Content = "+ Pan keyframe", Background = OtherBack, Foreground = Brushes.White, Padding = new Thickness(12, 4) };
        _keyAddButtons.Add(addVolume);
        _keyAddButtons.Add(addPan);
        addVolume.IsEnabled = !_volKeysKept;
        addPan.IsEnabled = !_panKeysKept;
        // A new keyframe goes where you're listening from, so you can line them up by ear.
        addVolume.Click += (_, _) => { AddKeyRow(false, KeyTimeNow(), Envelopes.ValueAt(_work.VolumeEnvelope, KeyTimeNow(), Val(_volume))); _volKeysOn.IsChecked = true; SyncKeyframes(); };
        addPan.Click += (_, _) => { AddKeyRow(true, KeyTimeNow(), Envelopes.ValueAt(_work.PanEnvelope, KeyTimeNow(), Val(_pan) / 100) * 100); _panKeysOn.IsChecked = true; SyncKeyframes(); };
        return Group("Keyframes", _volKeyRows, addVolume, _panKeyRows, addPan,
            Note("Times are in the file (seconds). A new keyframe goes at the preview's position (or IN). Between keyframes the level moves smoothly; the lines show on the waveform (yellow volume, blue pan)."));
    }

    /// <summary>The waveform's edit modes: trim, volume and pan keyframes, and show-control keyframes coloured to match their markers.</summary>
    private Control WaveModeRow()
    {
        // A mode's index is what SetWaveMode receives. Indexes 0 to 2 go in the top row, and 3 to
        // 5 go in the lower row coloured by marker kind, so the order of `modes` and `widths`
        // matters.
        var modes = new[] { "Trim", "Volume keyframes", "Pan keyframes", "OSC keyframes", "MIDI keyframes", "DMX keyframes" };
        var widths = new double[] { 90, 150, 130, 150, 150, 150 };
        var grows = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, MinHeight = 32 };
        var lowerRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, MinHeight = 32 };
        for (var i = 0; i < modes.Length; i++)
        {
            // A per-iteration copy is needed because the lambda would otherwise capture the shared
            // loop variable and every button would get the final index.
            var mode = i;
            var button = new Button
            {
                Content = modes[i], Foreground = Brushes.White, Padding = new Thickness(8, 0),
                FontSize = 12.5, Width = widths[i], Height = 28, MinHeight = 28,
                HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(0)
            };
            if (mode >= 3) button.Foreground = new SolidColorBrush(TrimWaveform.MarkColor(mode == 3 ? "osc" : mode == 4 ? "midi" : "dmx"));
            button.Click += (_, _) => SetWaveMode(mode);
            _waveModes.Add(button);
            (mode < 3 ? grows : lowerRow).Children.Add(button);
        }
        _volKeysOn.Margin = new Thickness(10, 0, 0, 0);
        grows.Children.Add(_volKeysOn);
        grows.Children.Add(_panKeysOn);
        var clear = new Button
        {
            Content = "Clear keys", Foreground = Brushes.White, Background = OtherBack,
            FontSize = 12.5, Height = 28, MinHeight = 28, Padding = new Thickness(16, 0), Margin = new Thickness(6, 0, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(0)
        };
        clear.Click += async (_, _) => await ClearKeysAsync();
        grows.Children.Add(clear);
        lowerRow.Children.Add(ShowControlLibraryButton());
        _waveHint.Foreground = Hint;
        // The edit and show-control hooks are connected before SetWaveMode(0) puts the waveform
        // into Trim mode.
        _wave.KeysEdited += WaveKeysEdited;
        HookShowControlKeys();
        SetWaveMode(0);
        var settings = AppSettings.Current;
        // The warning colour appears when any of the three outputs is off and the show-control-out
        // feature exists.
        var outsOff = !settings.CueOscOutEnabled || !settings.CueMidiOutEnabled || !settings.DmxOutEnabled;
        string Part(string what, bool on, string where) => $"{what} {(on ? "on" : "OFF")} ({where})";
        var outsHint = new TextBlock
        {
            FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Foreground = outsOff && Features.ShowControlOut ? new SolidColorBrush(Color.FromRgb(240, 170, 70)) : Hint,
            Text = "Keyframes and Show control messages only go out when that output is on in Settings:\n   "
                   + Part("OSC", settings.CueOscOutEnabled, "Settings → Show control") + "\n   "
                   + Part("MIDI", settings.CueMidiOutEnabled, "Settings → MIDI") + "\n   "
                   + Part("DMX", settings.DmxOutEnabled, "Settings → Art-Net DMX")
        };
        return new StackPanel { Spacing = 6, Margin = new Thickness(0, 2, 0, 4), Children = { grows, lowerRow, _waveHint, outsHint } };
    }

    /// <summary>Render (a new file with the edits in the sound) and Convert (the whole original file in another format).</summary>
    private Control RenderRow()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 6, 0, 0) };
        // Each button carries a flyout of export formats; the `convert` flag decides what
        // RenderNow is asked to do.
        _btnConvert = RenderButton(ConvertText, "Convert: the whole original file in another format, with nothing applied", true);
        _btnRender = RenderButton(RenderText,
            "Render: a new audio file of this cue as it sounds (trim, fades, volume, pan, keyframes, effects), with the changes in this window", false);
        _btnConvert.Background = OtherBack;
        row.Children.Add(_btnConvert);
        row.Children.Add(_btnRender);
        if (!Features.Export)
            row.Children.Add(new TextBlock { Text = "Render and Convert are part of VellaVia Pro.", Foreground = Hint, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    private Button RenderButton(string text, string tip, bool convert)
    {
        var button = new Button
        {
            Content = text, Foreground = Brushes.White, Background = UiTheme.RenderBlue,
            FontSize = 12, Height = 28, MinHeight = 28, MinWidth = 140, Padding = new Thickness(12, 0),
            VerticalContentAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(3),
            IsEnabled = Features.Export && !_work.IsEmpty && !_work.IsYouTube && !_work.IsMissing
        };
        ToolTip.SetTip(button, tip);
        var menu = new MenuFlyout();
        foreach (var format in VellaVia.Mac.Platform.MacCueExport.All)
        {
            var item = new MenuItem { Header = VellaVia.Mac.Platform.MacCueExport.Describe(format) };
            item.Click += async (_, _) => await RenderNow(format, convert);
            menu.Items.Add(item);
        }
        button.Flyout = menu;
        return button;
    }

    /// <summary>
    /// Renders or converts the cue as currently edited. It does nothing without an Export handler
    /// or while a render runs.
    /// </summary>
    private async Task RenderNow(VellaVia.Mac.Platform.MacExportFormat format, bool convert)
    {
        if (Export == null || _rendering) return;
        // The snapshot is the cue restored from `_work`, then given the form values and effects,
        // so unsaved edits are included and neither `_cue` nor `_work` changes.
        var snapshot = _cue.Clone();
        snapshot.RestoreFrom(_work);
        ApplyValues(snapshot);
        ApplyEffectsTo(snapshot);
        _rendering = true;
        _btnRender.IsEnabled = _btnConvert.IsEnabled = false;
        (convert ? _btnConvert : _btnRender).Content = convert ? "Converting…" : "Rendering…";
        try { await Export(this, snapshot, format, convert); }
        finally
        {
            _rendering = false;
            _btnRender.Content = RenderText;
            _btnConvert.Content = ConvertText;
            _btnRender.IsEnabled = _btnConvert.IsEnabled = Features.Export;
        }
    }
}
