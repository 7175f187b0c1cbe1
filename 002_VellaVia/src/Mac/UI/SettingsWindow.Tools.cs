/*
 * Builds the Tools, Backup and Remote pages of the settings window, copies the extra new-cue
 * defaults and device choices between the window's controls and an AppSettings object, and
 * refreshes the live readouts of whichever page is on screen. The page builders assemble shared
 * fields into layouts with the small factories at the end (Group, Flat, ActionBox). LoadExtras
 * clamps stored values into fixed ranges before showing them. SaveExtras writes them back, falling
 * back to defaults where a spinner is empty. LiveTick looks at the current page's header and polls
 * only that page's host delegates, running some of them on every second or eighth tick.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace VellaVia.Mac.UI
{
public sealed partial class SettingsWindow : Window
{
    public bool LicenseChanged { get; private set; }

    #region Tools

    /// <summary>Saving and backups, printable reports, copying cues between shows
    /// and the peak match.</summary>
    private SettingsPage ToolsPage()
    {
        var export = Flat("Export cues…");
        var importBtn = Flat("Import cues from another show…");

        var cueTools = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        cueTools.Children.Add(export);
        cueTools.Children.Add(importBtn);

        // The peak target is reset to -3 dBFS each time the page is built, whatever was typed
        // before.
        _peakTarget.Value = -3;
        // A missing Host or a missing SelectedCount delegate both count as zero selected cues.
        var selectedCount = Host?.SelectedCount?.Invoke() ?? 0;
        _peakSelected.Content = $"Only the selected cues ({selectedCount} selected)";
        // With one selected cue the box is enabled but unchecked, with two or more it starts
        // checked, and with none it is disabled and unchecked.
        _peakSelected.IsChecked = selectedCount > 1;
        _peakSelected.IsEnabled = selectedCount > 0;

        var match = new Button { Content = "Match", Background = UiTheme.OkGreen, Foreground = Brushes.White, Padding = new Avalonia.Thickness(18, 4) };
        var undo = Flat("Undo");
        // Undo starts disabled because no match has been run on this page yet.
        undo.IsEnabled = false;
        var reportBtn = new Button { Content = "Generate cue list report…", Background = UiTheme.OkGreen, Foreground = Brushes.White, Padding = new Avalonia.Thickness(18, 4) };
        // Without the Ultimate feature the label gets an "(Ultimate)" suffix and the button is
        // disabled.
        var sheetButton = Flat("Make a call sheet…" + (Features.Ultimate ? "" : "  (Ultimate)"));
        sheetButton.IsEnabled = Features.Ultimate;
        WireCueButtons(export, importBtn, match, undo, reportBtn, sheetButton);
        var reports = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        reports.Children.Add(reportBtn);
        reports.Children.Add(sheetButton);

        return Tab("Tools", true,
            Group("Saving and backups",
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock { Text = "Keep", Width = 110, VerticalAlignment = VerticalAlignment.Center },
                        _backupCopies,
                        Note("dated copies of the show in a Backups folder next to it (0 = off)")
                    }
                },
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock { Text = "Auto-save every", Width = 110, VerticalAlignment = VerticalAlignment.Center },
                        _autoSaveMinutes,
                        Note("minutes while there are changes (0 = off)")
                    }
                },
                Note("A backup is the version a save replaces, made at most every 5 minutes. A show that's never been saved isn't auto-saved. Crash recovery is always on: unsaved changes are kept aside every 20 seconds and offered back if VellaVia closes unexpectedly.")),
            Group("Printable reports", reports,
                Note("The cue list report is a PDF of the whole show: every cue and quick hit with all its settings, by page and container, enough to rebuild the show by hand. ⌘P makes it and opens it to print; Collect Media puts one in the collected folder."),
                Note("The call sheet (Ultimate) lists the cue buttons on the script in order, with the page, tab, notes, the lines before each cue and a picture of that part of the page.")),
            EditionNote(Features.Ultimate, "Cue tools", Edition.Ultimate),
            Group("Copy cues between shows",
                Note("Export saves the selected cues, with every setting, to a VellaVia cue file (.vellavias). Import adds the cues from such a file, exported from another VellaVia show, to the cue page on screen. Windows and Mac read each other's files. (To add audio files as new cues, use Add Sound Files or ⌘I.)"),
                cueTools),
            Group("Match the loudest peaks",
                Note("Reads each cue's audio (between its trims), finds its loudest moment, and sets the cue's volume so that moment lands on the target. The cues change at once: Undo here, or ⌘Z in the main window."),
                Row("Target", _peakTarget, Note("dBFS"), _peakSelected),
                Row("", match, undo),
                _peakProgress,
                _peakResults));
    }

    /// <summary>
    /// Formats the peak-match results as a fixed-width text table, one row per cue under a header
    /// row, for display in monospace.
    /// </summary>
    private static string PeakReport(List<PeakMatchLine> lines)
    {
        // An empty list gives a single sentence instead of a header with no rows.
        if (lines.Count == 0)
            return "No cues with audio to read.";
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("  #   Cue                              Peak       Volume");
        foreach (var line in lines)
        {
            // Names longer than 30 characters are cut to 29 plus an ellipsis so the column stays
            // 30 wide, e.g. a 35-character name becomes 29 characters and "…".
            var n = line.Name.Length > 30 ? line.Name.Substring(0, 29) + "…" : line.Name;
            // Negative infinity is shown as a dash, since no peak was measured. Other values are
            // right-aligned in six places with one decimal, e.g. -12.34 becomes " -12.3 dB".
            var peak = double.IsNegativeInfinity(line.PeakDb) ? "   –    " : $"{line.PeakDb,6:0.0} dB";
            // Rows whose note starts with "couldn't" or "silent" leave the volume column blank.
            // Otherwise both levels carry an explicit sign, e.g. Old -2 and New 1.5 give "-2.0 →
            // +1.5 dB", and zero prints as "0.0".
            var change = line.Note.StartsWith("couldn't") || line.Note.StartsWith("silent") ? "" : $"{line.OldDb:+0.0;-0.0;0.0} → {line.NewDb:+0.0;-0.0;0.0} dB";
            sb.AppendLine($"{line.Number,3}   {n,-30}   {peak}   {change}  {line.Note}");
        }
        // TrimEnd drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    #endregion

    #region Backup and Remote
    private SettingsPage BackupPage()
    {
        // Role items are in index order: 0 is Off, 1 is MAIN and 2 is BACKUP.
        _bkRole.Items.Add("Off"); _bkRole.Items.Add("MAIN (runs the show)"); _bkRole.Items.Add("BACKUP (follows the main, takes over if it fails)");
        _bkSwitchKind.Items.Add("OSC"); _bkSwitchKind.Items.Add("MIDI");
        // The edition note for backup systems is passed to Tab ahead of the groups, so it sits
        // above them on the page.
        return Tab("Backup", EditionNote(Features.BackupSystems, "Main and backup computers", Edition.Ultimate),
            Group("This computer",
                Row("Role", _bkRole),
                Row("Pair name", _bkPair, Note("the same on both computers")),
                Row("Password", _bkSecret),
                Row("Port", _bkPort),
                Row("Other computer", _bkPeer, Note("its IP address, if they can't find each other"))),
            Group("Following and taking over",
                Row("Take over after", _bkTakeover, Note("ms of silence from the main")),
                Row("Backup offset", _bkOffset, Note("ms later (+) or earlier (−) than the main, to match sound cards")),
                _bkTimecode,
                _bkAutoShow,
                Row("On takeover send", _bkSwitchKind, _bkSwitchTarget, _bkSwitchMessage)),
            Note("A Mac and a Windows computer can be a pair. Both need the same show (the backup can copy the main's: click its blue bar) and the same sound files."));
    }

    private SettingsPage RemotePage()
    {
        var pin = Flat("New PIN");
        // New PIN only replaces the text in the box with a fresh value from
        // WebRemoteServer.NewPin.
        pin.Click += (_, _) => _webPin.Text = WebRemoteServer.NewPin();
        // Changing the port rebuilds the listed addresses so they show the new port.
        _webPort.ValueChanged += (_, _) => ShowWebAddresses();
        return Tab("Remote",
            Group("Phone and tablet remote",
                _webOn,
                Row("Port", _webPort),
                Row("PIN", _webPin, pin),
                Note("On the phone or tablet (same network), open:"),
                _webAddresses),
            Note("The remote can GO, STOP, PAUSE, DIM, set the master, jump to cues, fire quick hits and show Script View. It can't change the show."));
    }

    #endregion

    #region Load / save of the extra controls

    /// <summary>
    /// Shows the stored new-cue defaults and related options. Each number is clamped and rounded to
    /// what its spinner shows, e.g. NewLoopCount 1 shows as 2 and NewVolumeDb 15.27 as 12.0.
    /// </summary>
    private void LoadExtras(AppSettings s)
    {
        // A stored mode that isn't in _modes falls back to the first mode.
        var m = _modes.IndexOf(s.NewMode);
        _defMode.SelectedIndex = m < 0 ? 0 : m;
        _defLoops.Value = Math.Max(2, Math.Min(999, s.NewLoopCount));
        _defFadeIn.Value = (decimal)Math.Round(Math.Max(0, s.NewFadeInSec), 2);
        _defFadeOut.Value = (decimal)Math.Round(Math.Max(0, s.NewFadeOutSec), 2);
        // Volume is limited to -60..+12 dB, post-wait to ±600 s and GO lock to 0..60 s.
        _defVolume.Value = (decimal)Math.Round(Math.Max(-60.0, Math.Min(12.0, s.NewVolumeDb)), 1);
        _defPostWait.Value = (decimal)Math.Round(Math.Max(-600.0, Math.Min(600.0, s.NewPostWaitSec)), 2);
        _defGoLock.Value = (decimal)Math.Round(Math.Max(0.0, Math.Min(60.0, s.NewGoLockSec)), 2);
        _defStopAll.IsChecked = s.NewStopAllOthers;
        _defStopPrev.IsChecked = s.NewStopPrevious;
        _defStartNext.IsChecked = s.NewStartNext;
        _defDuck.IsChecked = s.NewDuckOthers;
        _defDuckPct.Value = (decimal)Math.Round(Math.Max(0.0, Math.Min(100.0, s.NewDuckPercent)));
        _defDuckHits.IsChecked = s.NewDuckHits;
        _defMidiOn.IsChecked = s.NewMidiOn;
        // The MIDI channel is kept within 0..16, the MIDI start note within 0..127 and the DMX
        // start address within 1..512.
        _defMidiCh.Value = Math.Max(0, Math.Min(16, s.NewMidiChannel));
        _defMidiStart.Value = Math.Max(0, Math.Min(127, s.NewMidiStart));
        SetAction(_defMidiAction, s.NewMidiAction);
        _defDmxOn.IsChecked = s.NewDmxOn;
        _defDmxStart.Value = Math.Max(1, Math.Min(512, s.NewDmxStart));
        SetAction(_defDmxAction, s.NewDmxAction);
        _defForHits.IsChecked = s.NewDefaultsForHits;
        // The pause key lives in a field, not a control, so ShowPauseKey is needed to display it.
        _pauseKey = s.PauseKey;
        ShowPauseKey();
        _muteOff.IsChecked = s.DisableMute;
        ShowOscOutReference();
    }

    /// <summary>
    /// Writes the controls back into s, the reverse of LoadExtras, plus the profiles, the speaker
    /// test level, the Art-Net adapter and the output device.
    /// </summary>
    private void SaveExtras(AppSettings s)
    {
        // The mode is only written for a valid selection; otherwise s keeps whatever mode it had.
        if (_defMode.SelectedIndex >= 0 && _defMode.SelectedIndex < _modes.Count)
            s.NewMode = _modes[_defMode.SelectedIndex];
        // Empty spinners fall back to defaults: 2 loops, 50 % duck, DMX start 1 and 0 for the
        // rest.
        s.NewLoopCount = (int)(_defLoops.Value ?? 2);
        s.NewFadeInSec = (double)(_defFadeIn.Value ?? 0);
        s.NewFadeOutSec = (double)(_defFadeOut.Value ?? 0);
        s.NewVolumeDb = (double)(_defVolume.Value ?? 0);
        s.NewPostWaitSec = (double)(_defPostWait.Value ?? 0);
        s.NewGoLockSec = (double)(_defGoLock.Value ?? 0);
        s.NewStopAllOthers = _defStopAll.IsChecked == true;
        s.NewStopPrevious = _defStopPrev.IsChecked == true;
        s.NewStartNext = _defStartNext.IsChecked == true;
        s.NewDuckOthers = _defDuck.IsChecked == true;
        s.NewDuckPercent = (double)(_defDuckPct.Value ?? 50);
        s.NewDuckHits = _defDuckHits.IsChecked == true;
        s.NewMidiOn = _defMidiOn.IsChecked == true;
        s.NewMidiChannel = (int)(_defMidiCh.Value ?? 0);
        s.NewMidiStart = (int)(_defMidiStart.Value ?? 0);
        s.NewMidiAction = GetAction(_defMidiAction);
        s.NewDmxOn = _defDmxOn.IsChecked == true;
        s.NewDmxStart = (int)(_defDmxStart.Value ?? 1);
        s.NewDmxAction = GetAction(_defDmxAction);
        s.NewDefaultsForHits = _defForHits.IsChecked == true;
        // The settings get a new list of clones of the window's profiles rather than the _profiles
        // list itself.
        s.DefaultsProfiles = _profiles.Select(p => p.Clone()).ToList();
        s.AskProfileOnImport = _askProfile.IsChecked == true;
        s.PauseKey = _pauseKey;
        s.DisableMute = _muteOff.IsChecked == true;
        // The speaker test level is stored rounded to whole dB.
        s.SpeakerTestDb = Math.Round(_testLevel.Value);
        // Choosing AllAdapters, or any selection that isn't a string, stores an empty bind
        // address.
        s.ArtNetBindAddress = (_artBind.SelectedItem as string) is string b && b != AllAdapters ? b : "";
        // OutputUid is only updated when the selected index has a matching entry in _outputUids.
        if (_outputDevice.SelectedIndex >= 0 && _outputDevice.SelectedIndex < _outputUids.Count)
            OutputUid = _outputUids[_outputDevice.SelectedIndex];
    }

    #endregion

    #region Live readouts

    /// <summary>
    /// Called on a timer while the window is open. The tick counter advances even when there is no
    /// host or page, so the every-Nth-tick throttles below keep their rhythm.
    /// </summary>
    private void LiveTick()
    {
        _liveTicks++;
        // Only the page on screen is refreshed, chosen by its header text, so these strings must
        // match the page titles.
        if (Host is not { } host || _current is not { } page)
            return;
        switch (page.Header)
        {
            case "MIDI":
                var midi = host.MidiLast?.Invoke() ?? "";
                _midiActivity.Text = midi.Length > 0 ? midi : "(nothing yet)";
                break;
            case "OSC/Network":
                var osc = host.OscLast?.Invoke() ?? "";
                _oscLast.Text = osc.Length > 0 ? osc : "(nothing yet)";
                break;
            case "OSC Output":
                _oscOutLive.Text = host.OscOutInfo?.Invoke() ?? "";
                break;
            case "Timecode":
                _tcInLive.Text = host.TimecodeIn?.Invoke() ?? "";
                _tcOutLive.Text = host.TimecodeOut?.Invoke() ?? "";
                _ltcBar.Value = Math.Max(0, Math.Min(1, host.LtcLevel?.Invoke() ?? 0));
                break;
            case "Art-Net DMX":
                // DMX levels are read on every second tick.
                if (_liveTicks % 2 == 0 && host.DmxSnapshot is { } dmx)
                {
                    // The universe number packs net, sub-net and universe as net<<8 | sub<<4 |
                    // uni, e.g. 1:2:3 gives 256 + 32 + 3 = 291.
                    var universe = ((int)(_artNet.Value ?? 0) << 8) | ((int)(_artSub.Value ?? 0) << 4) | (int)(_artUni.Value ?? 0);
                    // The host delegate fills _dmxLevels in place and returns whether anything
                    // arrived, the packet count and the sender.
                    var (any, packets, from) = dmx(universe, _dmxLevels);
                    _dmxInfo.Text = any
                        ? $"Universe {_artNet.Value}:{_artSub.Value}:{_artUni.Value}   ·   {packets} packets   ·   from {from}"
                        : AppSettings.Current.ArtNetEnabled ? "Nothing received on this universe yet." : "Not listening (turn on \"Listen for Art-Net DMX\" and press OK).";
                    _dmxGrid.SetLevels(_dmxLevels);
                }
                break;
            case "Engine":
                // The engine description is refreshed only on every eighth tick. If the host has
                // no NowRunning delegate, the audio bus description is shown instead.
                if (_liveTicks % 8 == 0)
                    _nowRunning.Text = host.NowRunning?.Invoke() ?? Program.AudioBus.Description;
                break;
        }
    }

    #endregion

    #region Controls

    /// <summary>
    /// Wraps a bold cyan title and the given controls, in order, in a thin rounded border with
    /// padding.
    /// </summary>
    private static Control Group(string title, params Control[] children)
    {
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            Foreground = UiTheme.Cyan
        });
        foreach (var child in children)
            stack.Children.Add(child);
        return new Border
        {
            BorderBrush = GroupEdge,
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(3),
            Padding = new Avalonia.Thickness(14, 10, 14, 12),
            Child = stack
        };
    }

    /// <summary>
    /// A monospaced, non-wrapping block for tabular text such as PeakReport's output.
    /// </summary>
    private static TextBlock Mono(string text) => new()
    {
        Text = text,
        FontFamily = new FontFamily("Menlo"),
        FontSize = 11,
        Foreground = UiTheme.TextBright,
        Background = MonoBack,
        Padding = new Avalonia.Thickness(10, 8),
        TextWrapping = TextWrapping.NoWrap
    };

    /// <summary>
    /// A green monospaced line that wraps, used for live readouts.
    /// </summary>
    private static TextBlock LiveLine() => new()
    {
        Foreground = UiTheme.Green,
        FontFamily = new FontFamily("Menlo"),
        FontSize = 12,
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// A large bold cyan monospaced readout.
    /// </summary>
    private static TextBlock BigReadout() => new()
    {
        Foreground = UiTheme.Cyan,
        FontFamily = new FontFamily("Menlo"),
        FontSize = 18,
        FontWeight = FontWeight.Bold,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>A flat dark push button.</summary>
    private static Button Flat(string text) => new()
    {
        Content = text,
        Background = OtherBack,
        Foreground = Brushes.White,
        Padding = new Avalonia.Thickness(12, 4),
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>What a trigger does to its cue: starts, stops or panics it.</summary>
    private static ComboBox ActionBox()
    {
        // The item order must match the indices used by SetAction and GetAction: 0 starts, 1
        // stops, 2 panics.
        var box = new ComboBox { MinWidth = 110 };
        box.Items.Add("starts it");
        box.Items.Add("stops it");
        box.Items.Add("panics it");
        box.SelectedIndex = 0;
        return box;
    }

    /// <summary>
    /// Stop selects 1 and Panic 2; Start and any other value select 0.
    /// </summary>
    private static void SetAction(ComboBox box, TriggerAction action) =>
        box.SelectedIndex = action switch { TriggerAction.Stop => 1, TriggerAction.Panic => 2, _ => 0 };

    /// <summary>
    /// Any index other than 1 or 2, including -1 for no selection, reads back as Start.
    /// </summary>
    private static TriggerAction GetAction(ComboBox box) =>
        box.SelectedIndex == 1 ? TriggerAction.Stop :
        box.SelectedIndex == 2 ? TriggerAction.Panic : TriggerAction.Start;

    #endregion
}
}
