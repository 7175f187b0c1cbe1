/*
 * Builds the pages of a tabbed settings window and the strip of tab heads that switches between
 * them. TabRow records every page in _pages and its head in _tabHeads, and clicking a head calls
 * ShowTab, which swaps the page content into _pageHost and restyles every head; ShowPage can only
 * find pages that TabRow has already recorded. The page builders wire their controls to the audio
 * bus, the log folder, the MIDI device lists and an in-memory list of import profiles. Capturing
 * the PAUSE key is shared between the PAUSE button, which sets _capturingPause, and CaptureKey,
 * which reads and clears it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using VellaVia.Mac.Audio;
using VellaVia.Mac.Platform;

namespace VellaVia.Mac.UI;

/// <summary>Tabbed settings, like the Windows one (Audio / Engine / Defaults / Keys / MIDI).</summary>
public sealed partial class SettingsWindow : Window
{
    // The tabs: a row of bordered heads above the page; the pages switch inside.
    private Control TabRow(SettingsPage[] pages)
    {
        var row = new Grid();
        for (var i = 0; i < pages.Length; i++)
        {
            // Each column's star weight is the header length plus 4, but never below 6, so longer
            // headers get wider tabs: "Audio" gets 9*, "MIDI" gets 8* and "Defaults" gets 12*.
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(Math.Max(6, pages[i].Header.Length + 4), GridUnitType.Star)));
            var page = pages[i];
            // The page is registered here so that ShowPage can later look it up by its header.
            _pages.Add(page);
            var label = new TextBlock { Text = page.Header, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // A page with an accent gets a coloured bar along the bottom of its tab.
            var inner = new Grid { Height = 30 };
            // The label must be the first child of the inner grid, because ShowTab restyles only
            // the first child when it is a TextBlock.
            inner.Children.Add(label);
            if (page.Accent is not null)
                inner.Children.Add(new Border { Height = 2, Background = page.Accent,
                    VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(10, 0, 10, 3) });
            // There is no bottom edge, so the head joins the page below it. The -1 right margin
            // overlaps each head with the next one, so neighbouring tabs share a single 1-pixel
            // edge instead of showing a doubled line.
            var tab = new Border
            {
                Child = inner,
                BorderBrush = TabEdge,
                BorderThickness = new Thickness(1, 1, 1, 0),
                Margin = new Thickness(0, 0, -1, 0),
                Cursor = new Cursor(StandardCursorType.Hand), // a Border doesn't glow IsPointerOver; the hand is the feedback
                Tag = page,
            };
            // The handler captures the loop-local page, not i, so each head opens its own page.
            tab.PointerPressed += (_, _) => ShowTab(page);
            Grid.SetColumn(tab, i);
            row.Children.Add(tab);
            _tabHeads.Add(tab);
        }
        return row;
    }

    private void ShowTab(SettingsPage page)
    {
        _current = page;
        _pageHost.Content = page.Content;
        foreach (var tab in _tabHeads)
        {
            // A head counts as selected when its Tag holds this exact page object; header text is
            // not compared.
            var selected = ReferenceEquals(tab.Tag, page);
            // The selected tab shares the page's background so it reads as one surface; the rest recede.
            tab.Background = selected ? UiTheme.PanelBack : TabBack;
            // Only the label, the first child, is restyled. The optional accent bar is left
            // untouched.
            if (tab.Child is Grid { Children: [TextBlock text, ..] })
            {
                text.Foreground = selected ? UiTheme.TextBright : UiTheme.TextDim;
                text.FontWeight = selected ? FontWeight.SemiBold : FontWeight.Normal;
            }
        }
        LiveTick();
    }

    /// <summary>Open the window at a particular tab.</summary>
    public void ShowPage(string header)
    {
        // Headers are matched ignoring case, and the first match wins. An unknown header changes
        // nothing and leaves the current tab showing.
        var page = _pages.FirstOrDefault(p => string.Equals(p.Header, header, StringComparison.OrdinalIgnoreCase));
        if (page is not null) ShowTab(page);
    }

    private SettingsPage AudioPage()
    {
        var s = AppSettings.Current;
        // _outputUids runs parallel to the combo items, so index n in one matches index n in the
        // other. Entry 0, the empty uid, stands for the system default.
        _outputUids.Add("");
        _outputDevice.Items.Add("System default (" + MacAudioDevices.DefaultOutputName() + ")");
        foreach (var device in MacAudioDevices.Outputs())
        {
            _outputUids.Add(device.Uid);
            // Devices with more than two outputs show their channel count, for example "Name  (8
            // ch)". Stereo devices show the name alone.
            _outputDevice.Items.Add(device.OutputChannels > 2 ? $"{device.Name}  ({device.OutputChannels} ch)" : device.Name);
        }
        // A null device uid is treated as "", which selects the system default entry.
        var current = Program.AudioBus.DeviceUid ?? "";
        if (!_outputUids.Contains(current)) // a device that's off-line keeps its place in the list
        {
            _outputUids.Add(current);
            _outputDevice.Items.Add("(not connected)");
        }
        // This IndexOf always finds the uid, because the uid was appended above whenever it was
        // missing from the list.
        _outputDevice.SelectedIndex = _outputUids.IndexOf(current);

        foreach (var name in Speakers.LayoutNames) _layout.Items.Add(name);
        // Combo position i stands for SpeakerLayout value i. This relies on the order of
        // LayoutNames, and the same cast is reversed in the handler below.
        _layout.SelectedIndex = (int)s.OutputLayout;
        _layout.IsEnabled = Features.Surround;
        _speakerMap.Layout = s.OutputLayout;
        _layout.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected. Math.Max turns that into 0, the first
            // layout value.
            _speakerMap.Layout = (SpeakerLayout)Math.Max(0, _layout.SelectedIndex);
            Changed("layout");
        };
        // The speaker map reports the index of the clicked output, and a preview tone plays on
        // that output for the layout currently shown.
        _speakerMap.Clicked += index => Program.AudioBus.PlayPreview(new DmxTestTone(), _speakerMap.Layout, index);
        // The test level (dBFS), clamped to -40..0.
        _testLevel.Value = Math.Max(-40, Math.Min(0, s.SpeakerTestDb));
        // The label is rounded to whole decibels, so -12.4 shows as "-12 dBFS".
        _testLevelText.Text = $"{_testLevel.Value:0} dBFS";
        _testLevel.ValueChanged += (_, _) =>
            _testLevelText.Text = $"{_testLevel.Value:0} dBFS";

        var testAll = Flat("Test all speakers");
        testAll.Click += (_, _) =>
        {
            var layout = (SpeakerLayout)Math.Max(0, _layout.SelectedIndex);
            var error = Program.AudioBus.TestSpeakers(layout, (float)_testLevel.Value);
            // TestSpeakers returns an error message or null. A null result shows a description of
            // the test instead, with separate wording for stereo and for the multichannel layouts.
            _testText.Text = error
                ?? (layout == SpeakerLayout.Stereo
                    ? "Playing a tone on left and one on right, each with the level and duration shown above. You should hear two distinct tones."
                    : $"Playing a tone on {Speakers.ChannelCount(layout)} outputs at once for {SpeakerTest.AllOutputsSeconds:0.#}s, each with the level and duration shown above. You should hear all of them, then the five options as a cycle (twice).");
        };
        _testText.TextWrapping = TextWrapping.Wrap;

        return Tab("Audio", Group("Output",
            Row("Output device", _outputDevice),
            Note("The same as the Output menu at the top right of the main window. System default follows System Settings → Sound. Changing it stops what's playing."),
            Row("Speaker layout", _layout),
            EditionNote(Features.Surround, "Surround output (5.1 / 7.1 / 7.2)", Edition.Ultimate),
            Note(Program.AudioBus.LayoutProblem ?? "")),
            Group("Speaker test", Row("", testAll, _testText),
                Row("Test level", _testLevel, _testLevelText),
                Note("Click a speaker to play four seconds of pink noise on it only."),
                _speakerMap),
            Note("Surround needs a device with that many outputs (an audio interface, or a multichannel device set up in Audio MIDI Setup). Outputs in order: L R C LFE Ls Rs for 5.1, as on Windows. Each cue's routing is in its editor (Surround output). Press OK after changing the layout, then test."));
    }

    private SettingsPage EnginePage()
    {
        // The Host callback is used when both Host and NowRunning exist. Otherwise the audio bus
        // describes itself.
        _nowRunning.Text = Host?.NowRunning?.Invoke() ?? Program.AudioBus.Description;
        var openLog = Flat("Open the log folder");
        openLog.Click += (_, _) =>
        {
            // The folder is created first so that opening it cannot fail just because it does not
            // exist yet. The path is quoted so that a path with spaces reaches "open" as one
            // argument. Any failure is reported in the stats line.
            try { Directory.CreateDirectory(Log.Folder); Process.Start("open", "\"" + Log.Folder + "\""); }
            catch (Exception error) { _logStats.Text = "Couldn't open it: " + error.Message; }
        };
        var cleanNow = Flat("Clean up the log folder");
        cleanNow.Click += (_, _) =>
        {
            var (deleted, freed) = Log.CleanUpNow();
            // The stats are refreshed first, to show what is left, and the deletion summary is
            // then put in front of them. An example result is "Deleted 3 old log files (120 KB).
            // 11 log files, 2.4 MB".
            ShowLogStats();
            _logStats.Text = $"Deleted {deleted} old log file{(deleted == 1 ? "" : "s")} ({Megabytes(freed)}). " + _logStats.Text;
        };
        ShowLogStats();

        var logButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        logButtons.Children.Add(openLog);
        logButtons.Children.Add(cleanNow);
        // The checkbox stays visible but cannot be changed without the feature. Its content is
        // replaced by a wrapping bold TextBlock so that the long caption fits.
        _protectedPlayback.IsEnabled = Features.ProtectedPlayback;
        _protectedPlayback.Content = new TextBlock
        {
            Text = "Play the show from a separate playback engine", TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.Bold,
        };
        return Tab("Engine", true,
            Group("Now running",
                _nowRunning,
                Note("On the Mac, VellaVia plays through Core Audio (the same as every Mac app): there is no driver to choose. For low latency and more outputs use an audio interface; for surround, a device with that many outputs.")),
            Group("Protected playback  (Pro and Ultimate)",
                _protectedPlayback,
                EditionNote(Features.ProtectedPlayback, "Protected playback", Edition.Pro),
                Note("The cues and quick hits are played by a separate program with no window (\"VellaVia Audio Engine\" in Activity Monitor). If this window closes or crashes, the sounds that are playing carry on to their end; open VellaVia again and it picks them up where they are. (Automatic follow-ons wait until VellaVia is back.) Previews and the rehearsal window play from here, as before. Changing this takes effect the next time VellaVia starts."
                    + (Host?.ProtectedRunning?.Invoke() == true ? "   ●  Running now." : ""))),
            Group("Log",
                Note("VellaVia writes what it does (cues fired, problems, network messages) to a log, one file a day, kept for 14 days."),
                Row("Folder", new Control[] { new TextBlock { Text = Log.Folder, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center } }),
                Row("", _logStats),
                logButtons));
    }

    private void ShowLogStats()
    {
        var (files, bytes) = Log.FolderStats();
        _logStats.Text = $"{files} log file{(files == 1 ? "" : "s")}, {Megabytes(bytes)}";
    }

    private static string Megabytes(long bytes)
        => bytes < 1024 * 1024 ? $"{bytes / 1024.0:0} KB" : $"{bytes / 1024.0 / 1024:0.0} MB";

    private SettingsPage DefaultsPage()
    {
        foreach (CueMode mode in Enum.GetValues<CueMode>())
        {
            // _modes runs parallel to the play-mode combo items, in enum order, so a selected
            // index maps back to its CueMode.
            _modes.Add(mode);
            _defMode.Items.Add(CueRowView.ModeCaption(mode));
        }

        var loopRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        loopRow.Children.Add(_defDuck);
        loopRow.Children.Add(_defDuckPct);
        loopRow.Children.Add(Note("%"));
        loopRow.Children.Add(_defDuckHits);

        var panicRow = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var item in new Control[] { _defStopAll, _defStopPrev, _defStartNext })
        {
            // The WrapPanel has no spacing of its own, so each checkbox gets a right and bottom
            // margin to keep it apart from the others when the row wraps.
            item.Margin = new Thickness(0, 0, 18, 6);
            panicRow.Children.Add(item);
        }

        return Tab("Defaults",
            Group("This show (saved in the show file)",
                Row("Show name", _showName), Note("Shown above the transport; empty = the file's name."),
                Row("Transition", _transition, Note("s: STOP, PAUSE and cues that stop others fade over this (also the TRANSITION slider)")),
                Row("Dim level", _dim, Note("dB: how far DIM lowers everything"))),
            Group("New cues start with",
                Row("Play mode", _defMode),
                Row("Loop count", _defLoops, Note("times, for the two Loop modes (2 or more)")),
                Row("Fade in", _defFadeIn, Note("s"), Note("   fade out"), _defFadeOut, Note("s")),
                Row("Volume", _defVolume, Note("dB")),
                Row("Post-wait", _defPostWait, Note("s (for Play next)"), Note("   GO lock"), _defGoLock, Note("s")),
                Row("Behavior", panicRow),
                Row("", loopRow)),
            Group("Numbered triggers",
                _defMidiOn,
                Row("MIDI", Note("channel"), _defMidiCh, Note("first note"), _defMidiStart, _defMidiAction),
                Note("Channel 0 = any channel. Each new cue gets the note after the highest one in use."),
                _defDmxOn,
                Row("DMX", Note("first channel"), _defDmxStart, _defDmxAction),
                EditionNote(Features.Dmx, "DMX triggers", Edition.Pro)),
            ProfilesGroup(),
            Group("Quick hits", _defForHits, _hitRestarts),
            Group("Cue list",
                _rowWaves, EditionNote(Features.RowWaveforms, "Waveforms in the cue list", Edition.Pro),
                _timerKeeps));
    }

    private Control ProfilesGroup()
    {
        var saveAs = Flat("Save as…");
        var load = Flat("Load");
        var delete = Flat("Delete");
        saveAs.Click += async (_, _) =>
        {
            // The prompt is pre-filled with the selected profile's name, so saving again under
            // that name updates the profile.
            var name = await Dialogs.AskText(this, "Save import profile",
                "A name for these defaults\n(the same name replaces that profile)",
                ChosenProfile()?.Name ?? "");
            // A cancelled or blank answer saves nothing. The name is trimmed before it is matched
            // against existing profiles.
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();

            // The profile is captured from a clone of the current settings after SaveExtras has
            // been given that clone. AppSettings.Current itself is never passed to Capture.
            var settings = AppSettings.Current.Clone();
            SaveExtras(settings);
            var profile = DefaultsProfile.Capture(settings, name);
            // A name that matches an existing one, ignoring case under the current culture,
            // replaces that profile in its place. Otherwise the new profile goes to the end. The
            // list is then refilled with the saved name selected.
            var index = _profiles.FindIndex(p => string.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase));
            if (index >= 0) _profiles[index] = profile; else _profiles.Add(profile);
            FillProfiles(name);
        };
        load.Click += (_, _) =>
        {
            var profile = ChosenProfile();
            if (profile is null) return;
            // Loading applies the profile to a clone, and LoadExtras then receives that clone.
            // Until OK or Apply, the list exists only on the page.
            var settings = AppSettings.Current.Clone();
            SaveExtras(settings);
            profile.ApplyTo(settings);
            LoadExtras(settings);
        };
        delete.Click += (_, _) =>
        {
            var profile = ChosenProfile();
            if (profile is null) return;
            _profiles.Remove(profile);
            // After a deletion the list is refilled with no name to select, so the first profile,
            // or the placeholder, becomes selected.
            FillProfiles("");
        };

        return Group("Import profiles",
            Row("Profile", _profileBox, saveAs, load, delete),
            _askProfile,
            Note("A profile keeps everything above that new cues start with: play mode, loops, fades, volume, post-wait, GO lock, behavior and triggers. Save as… stores what's on this page now; Load puts a profile back on the page (change it, then save it under the same name to update it). Profiles are saved with OK or Apply."));
    }

    private void LoadProfiles(AppSettings s)
    {
        // A null stored list is treated as empty. The page works on clones of the stored profiles.
        _profiles = (s.DefaultsProfiles ?? new()).Select(p => p.Clone()).ToList();
        _askProfile.IsChecked = s.AskProfileOnImport;
        FillProfiles("");
    }

    private DefaultsProfile? ChosenProfile()
        => _profileBox.SelectedIndex >= 0 && _profileBox.SelectedIndex < _profiles.Count
            ? _profiles[_profileBox.SelectedIndex]
            : null;

    private void FillProfiles(string select)
    {
        _profileBox.Items.Clear();
        foreach (var p in _profiles) _profileBox.Items.Add(p.Name);
        if (_profiles.Count == 0) _profileBox.Items.Add("(no profiles yet)");
        // An unknown or empty name gives -1 from FindIndex, and Math.Max turns that into the first
        // entry. For example, FillProfiles("") with three profiles selects index 0.
        _profileBox.SelectedIndex = _profiles.Count == 0 ? 0 : Math.Max(0, _profiles.FindIndex(
            p => string.Equals(p.Name, select, StringComparison.CurrentCultureIgnoreCase)));
    }

    private SettingsPage KeysPage()
    {
        var goRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24 };
        goRow.Children.Add(_goSpace);
        goRow.Children.Add(_goEnter);
        goRow.Children.Add(_goPadEnter);
        goRow.Children.Add(_goPadPlus);

        _pauseKeyButton.Click += (_, _) =>
        {
            // Clicking the button turns on capture mode. The next key that reaches CaptureKey
            // becomes the PAUSE key.
            _capturingPause = true;
            _pauseKeyButton.Content = "Press a key…";
        };
        var clearPause = Flat("No key");
        // Both quick buttons also cancel a capture in progress, so a later key press does not
        // overwrite the choice just made.
        clearPause.Click += (_, _) => { _capturingPause = false; _pauseKey = 0; ShowPauseKey(); };
        var pPause = Flat("P");
        ToolTip.SetTip(pPause, "Back to P");
        pPause.Click += (_, _) => { _capturingPause = false; _pauseKey = KeyCode.P; ShowPauseKey(); };

        var jumpRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        jumpRow.Children.Add(_phJump);
        jumpRow.Children.Add(_phJumpSec);
        jumpRow.Children.Add(Note("seconds back or forward a press"));

        return Tab("Keys",
            Group("Transport keys",
                Row("GO", goRow), Note("At least one GO key stays on."),
                Row("PAUSE", _pauseKeyButton, pPause, clearPause, Note("click, then press the key (modifiers allowed)")),
                Row("Panic fade", _panic, Note("s: ⇧Esc, OSC or a trigger fades everything out over this")),
                _escNoStop,
                _muteOff),
            Group("Playhead keys   <  and  >   (⇧,  and  ⇧.)",
                _phScrub,
                jumpRow,
                Note("In the cue editor and the rehearsal window. Click or drag the waveform to move the playhead too.")),
            Group("Fixed keys",
                Mono("Esc            STOP (fades over the transition time)\n" +
                     "⇧Esc           PANIC (fades over the panic time)\n" +
                     "D              DIM on / off\n" +
                     "↑  ↓           move the playhead\n" +
                     "Delete         remove the selected cues (DESIGNER)\n" +
                     "⌘Z  ⇧⌘Z        undo / redo\n" +
                     "⌘N  ⌘O  ⌘S     new, open, save the show\n" +
                     "⌘,             Settings\n" +
                     "A cue's own key (Cue editor → Triggers) goes first, so a cue can take any of these.")));
    }

    private void ShowPauseKey()
        => _pauseKeyButton.Content = _pauseKey == KeyCode.None ? "(no key)" : MacKeys.Describe(_pauseKey);

    private void CaptureKey(object? sender, KeyEventArgs e)
    {
        // Outside capture mode, keys pass through untouched. During a capture every key is marked
        // handled, so it triggers nothing else in the window.
        if (!_capturingPause) return;
        e.Handled = true;
        // Esc with no modifiers cancels the capture and keeps the previous key. Because of this,
        // Esc cannot itself be chosen without a modifier.
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
        {
            _capturingPause = false;
            ShowPauseKey();
            return;
        }
        // Presses of a modifier key alone are ignored, and capture stays on. This lets a
        // combination be built by holding the modifiers before pressing the main key.
        if (e.Key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;
        var code = MacKeys.From(e.Key, e.KeyModifiers);
        // Capture stays active here, so the user can simply press a different key.
        if (code == KeyCode.None) return; // a key the engine does not know: press another
        _pauseKey = code;
        _capturingPause = false;
        ShowPauseKey();
    }

    private SettingsPage MidiPage()
    {
        var refresh = Flat("Refresh");
        refresh.Click += (_, _) =>
        {
            // The note input and the MTC input both list MIDI inputs. Each box keeps its current
            // choice across the refresh by reading it before clearing and passing it back to
            // FillChoices.
            foreach (var box in new ComboBox[] { _midiIn, _mtcIn })
            {
                var current = Chosen(box);
                box.Items.Clear();
                FillChoices(box, MacMidi.InputNames(), current);
            }
            var output = Chosen(_midiOut);
            _midiOut.Items.Clear();
            FillChoices(_midiOut, MacMidi.OutputNames(), output);
        };

        return Tab("MIDI",
            Group("MIDI input",
                Row("Note input", _midiIn, refresh),
                Note("Cues and quick hits with a MIDI note trigger start (or stop) when that note arrives (Cue editor → Triggers). Devices made in Audio MIDI Setup (the IAC driver, network sessions) are listed too."),
                Row("Activity", _midiActivity)),
            Group("MIDI output from cues",
                EditionNote(Features.ShowControlOut, "Cues sending MIDI", Edition.Ultimate),
                _cueMidiOn,
                Note("Off: no cue sends MIDI (start and stop messages and keyframes), whatever its Show control tab says. The output cues use is on the Show control tab.")),
            Note("MTC input and output are on the Timecode tab."));
    }
}
