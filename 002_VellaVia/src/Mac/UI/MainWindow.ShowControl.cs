/*
 * Builds what the script viewer shows and its menus, and wires the show-control inputs and
 * outputs. The viewer calls ScriptPanelInfo, ScriptMenu and SetMenu through IScriptViewApp. The
 * menu items start async dialog tasks, which act on _scriptHost and the show's _scriptFile.
 * SetUpShowControl creates the OSC, Art-Net and MIDI receivers, hooks runner, sender and timecode
 * events to window actions, and ends by calling ApplyShowControlSettings. That method starts or
 * stops each service from AppSettings.Current, gathers the problem texts, and shows them in the
 * status bar. Outgoing OSC, MIDI and DMX for cue events and keyframes are gated by
 * Features.ShowControlOut.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using VellaVia.Mac.Platform;

namespace VellaVia.Mac.UI;

public sealed partial class MainWindow : Window, IScriptViewApp
{
    /// <summary>What the script viewer shows about the show: timer, levels, what plays now and next.</summary>
    public ScriptPanel ScriptPanelInfo()
    {
        // The timer is read once, so the caption, elapsed text and running flag all come from the
        // same object.
        var timer = _show.Timer;
        var panel = new ScriptPanel
        {
            ShowName = _showName.Text ?? "",
            TimerCaption = string.IsNullOrWhiteSpace(timer.CurrentSegmentName) ? "SHOW TIMER" : timer.CurrentSegmentName.ToUpperInvariant(),
            TimerText = TimeText.Format(TimeSpan.FromSeconds(timer.ElapsedSeconds)),
            TimerRunning = timer.IsRunning,
            Backup = BackupFollowing,
            Paused = _engine.IsPaused,
            Dimmed = _master.DimActive,
            MasterDb = _master.MasterDb,
            Muted = _master.Muted,
            TransitionSec = _show.TransitionSec,
            PeakL = _scriptPeakL,
            PeakR = _scriptPeakR,
        };

        // Cue numbers shown to the viewer are 1-based list positions. For example, a next cue at
        // index 4 appears as "5  " followed by its name. When no enabled cue is found, a dash is
        // shown.
        var next = _runner.FirstEnabledFrom(_runner.Playhead);
        panel.Next = next is null ? "—" : $"{_runner.IndexOf(next) + 1}  {next.DisplayName}";

        // A cue counts as playing when the engine has a voice for it. Several playing cues are
        // joined into one line with dot separators.
        var playing = _runner.Cues.Where(c => _engine.GetVoice(c) is not null).ToList();
        panel.Now = playing.Count == 0 ? "—" : string.Join("   ·   ", playing.Select(c =>
        {
            var voice = _engine.GetVoice(c);
            // Remaining time is total length minus elapsed. For example, 90 s total and 30.5 s
            // elapsed gives 59.5 s, shown with a leading minus. An infinite length shows as 0, and
            // a negative result is clamped to 0.
            var left = voice.TotalLengthSeconds - voice.TotalElapsedSeconds;
            return $"{_runner.IndexOf(c) + 1}  {c.DisplayName}  -{TimeText.Format(TimeSpan.FromSeconds(Math.Max(0d, double.IsInfinity(left) ? 0d : left)))}";
        }));

        for (var i = 0; i < _runner.Cues.Count; i++)
        {
            var cue = _runner.Cues[i];
            var voice = _engine.GetVoice(cue);
            // A live voice takes priority over being next: a voice gives "paused" or "playing".
            // Otherwise the row is "next" only when it is the very same object as next, and empty
            // for every other cue.
            var state = voice is not null ? (voice.IsPaused ? "paused" : "playing") : ReferenceEquals(cue, next) ? "next" : "";
            // Containers get a triangle and no number. Nested cues are indented four spaces. The
            // number is i + 1, which matches the IndexOf + 1 numbering used for Now and Next.
            var label = cue.IsContainer
                ? "▾ " + cue.DisplayName
                : $"{(cue.Nested ? "    " : "")}{i + 1}   {cue.DisplayName}";
            panel.Cues.Add((cue.CueId, label, state, cue.Disabled));
        }

        // Only hits on the current hit page are listed. Each hit's active flag comes from the
        // separate hit engine.
        foreach (var hit in _runner.Hits.Where(h => h.HitPage == _hitPage))
            panel.Hits.Add((hit.CueId, hit.DisplayName, _hitEngine.GetVoice(hit) is not null, hit.HitBackColor, hit.HitTextColor));

        return panel;
    }

    /// <summary>
    /// Script menu. Item takes the label, the action and an enabled flag, and the async actions are
    /// started without being awaited.
    /// </summary>
    void IScriptViewApp.ScriptMenu()
    {
        var items = new List<Control>();
        // The relink entry appears only when the show names a script path that is no longer on
        // disk.
        if (!string.IsNullOrWhiteSpace(_scriptFile) && !File.Exists(_scriptFile))
            items.Add(Item("Find the missing script (" + Path.GetFileName(_scriptFile) + ")…", () => { _ = ChooseScriptAsync(true); }, true));
        items.Add(Item("Load a script (PDF, picture or text file)…", () => { _ = ChooseScriptAsync(false); }, true));
        items.Add(Item("Remove the script from the show", RemoveScript, !string.IsNullOrWhiteSpace(_scriptFile)));
        items.Add(new Separator());
        // Call-sheet making needs a script actually loaded in the host, and _scriptHost may be
        // null here.
        items.Add(Item("Make a call sheet (PDF)…", () => { _ = MakeCallSheetAsync(_scriptWindow); }, !string.IsNullOrEmpty(_scriptHost?.LoadedScript)));
        ShowScriptMenu(items);
    }

    void IScriptViewApp.SetMenu()
    {
        // Note-set menu. Every set action below reads the host's current set at the moment the
        // menu is built.
        var host = _scriptHost;
        var items = new List<Control>();
        var current = host.CurrentSet;
        // Most set actions stay disabled unless the loaded script exists on disk.
        var ready = !string.IsNullOrEmpty(host.LoadedScript) && File.Exists(host.LoadedScript);

        // A disabled item used as a heading. Its empty action is never reachable.
        items.Add(Item("NOTE SETS — each is its own file next to the script", () => { }, false));
        foreach (var name in host.SetNames())
        {
            var set = name;
            // Set names are compared case-insensitively here and throughout this file. The master
            // gets a star, and the current set gets a check mark.
            var master = string.Equals(set, host.MasterSet, StringComparison.OrdinalIgnoreCase) ? "     ★ master" : "";
            items.Add(Item((string.Equals(set, current, StringComparison.OrdinalIgnoreCase) ? "✓ " : "    ") + set + master,
                () => host.SwitchSet(set), true));
        }
        items.Add(new Separator());

        // "Main" can never be renamed or deleted. The master set can never be deleted, and only a
        // designer may rename it.
        var isMain = string.Equals(current, "Main", StringComparison.OrdinalIgnoreCase);
        var noRename = isMain || (host.IsMasterCurrent && !Access.IsDesigner);
        var noDelete = isMain || host.IsMasterCurrent;
        items.Add(Item("New set (empty)…", () => { _ = NewSetAsync(false); }, ready));
        items.Add(Item("Copy \"" + current + "\" as a new set…", () => { _ = NewSetAsync(true); }, ready));
        items.Add(Item("Rename \"" + current + "\"…", () => { _ = RenameSetAsync(); }, ready && !noRename));
        items.Add(Item("Delete \"" + current + "\"…", () => { _ = DeleteSetAsync(); }, ready && !noDelete));
        // Only a designer may promote a set to master, and only when the current set isn't already
        // the master.
        items.Add(Item("★ Make \"" + current + "\" the master notes", () => host.MakeMaster(current),
            ready && Access.IsDesigner && !host.IsMasterCurrent));
        items.Add(new Separator());
        items.Add(Item("Save a copy of \"" + current + "\" to a file…", () => { _ = ExportSetAsync(); }, ready));
        items.Add(Item("Load notes from a file…", () => { _ = ImportSetAsync(); }, ready));
        items.Add(Item("Show the notes files in the Finder", () =>
        {
            // When the current set's file isn't on disk, the path is opened in the Finder instead
            // of revealed. A null path does nothing.
            var file = host.CurrentSetFile();
            if (file is null) return;
            if (File.Exists(file)) RevealInFinder(file);
            else OpenInFinder(file);
        }, ready));
        items.Add(new Separator());

        // Printing is disabled while a print is already running (_printingScript).
        var print = new MenuItem
        {
            Header = "🖨  Print the script (PDF)",
            IsEnabled = ready && !_printingScript,
        };
        var printItems = new List<Control>();
        foreach (var name in host.SetNames())
        {
            var set = name;
            var isMaster = string.Equals(set, host.MasterSet, StringComparison.OrdinalIgnoreCase);
            // The first group has one entry per set: the master alone, or any other set together
            // with the master.
            printItems.Add(Item(isMaster ? "★ " + set + ": the master notes" : set + "'s notes, with the master notes",
                () => { _ = PrintScriptAsync(set, false); }, true));
        }
        printItems.Add(new Separator());
        // A null set name asks PrintScriptAsync for all sets combined.
        printItems.Add(Item("Everyone's notes combined (each tagged with its owner)", () => { _ = PrintScriptAsync(null, false); }, true));

        // The second group holds only the non-master sets, printed with the flag set to true. Its
        // separator is added only when such sets exist.
        var others = host.SetNames()
            .Where(n => !string.Equals(n, host.MasterSet, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (others.Count > 0) printItems.Add(new Separator());
        foreach (var name in others)
        {
            var set = name;
            printItems.Add(Item(ScriptPrint.Heading(host.MasterSet, set, true), () => { _ = PrintScriptAsync(set, true); }, true));
        }
        print.ItemsSource = printItems;
        items.Add(print);

        ShowScriptMenu(items);
    }

    /// <summary>The script window when it is up, otherwise this one.</summary>
    private Window ScriptOwner => _scriptWindow is null || !_scriptWindow.IsVisible ? this : _scriptWindow;

    /// <summary>
    /// Returns with no change when the answer is blank, or when its cleaned form equals the old
    /// name ignoring case. A false result from RenameSet is reported as a name clash.
    /// </summary>
    private async Task RenameSetAsync()
    {
        var owner = ScriptOwner;
        var oldName = _scriptHost.CurrentSet;
        var name = await Dialogs.AskText(owner, "Rename the notes", "New name of the set", oldName);
        if (string.IsNullOrWhiteSpace(name) ||
            string.Equals(ScriptMarks.CleanName(name), oldName, StringComparison.OrdinalIgnoreCase))
            return;
        if (!_scriptHost.RenameSet(name))
            await Dialogs.Tell(owner, "Script notes", "There's already a set called \"" + ScriptMarks.CleanName(name) + "\".");
    }

    /// <summary>
    /// Only the exact "delete" answer deletes. Cancel, or any other result, leaves the set alone.
    /// </summary>
    private async Task DeleteSetAsync()
    {
        var owner = ScriptOwner;
        var set = _scriptHost.CurrentSet;
        var answer = await Dialogs.Ask(owner, "Script notes",
            "Delete the notes \"" + set + "\"?\n\nIts highlights, pen marks, notes and cue buttons are deleted. The script and other sets stay.",
            new[] { new Choice("delete", "Delete", false, false), new Choice("cancel", "Cancel", true, true) });
        if (answer == "delete")
            _scriptHost.DeleteCurrentSet();
    }

    /// <summary>
    /// The suggested file name is "&lt;script name&gt; - &lt;set&gt;.sonusnotes". For example,
    /// Hamlet.pdf with set "Sound op" gives "Hamlet - Sound op.sonusnotes". ImportSetAsync later
    /// takes the part after the last " - " as its suggested set name.
    /// </summary>
    private async Task ExportSetAsync()
    {
        var owner = ScriptOwner;
        var script = _scriptHost.LoadedScript;
        var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save a copy of the notes",
            SuggestedFileName = Path.GetFileNameWithoutExtension(script) + " - " + _scriptHost.CurrentSet + ".sonusnotes",
            DefaultExtension = "sonusnotes",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("VellaVia script notes") { Patterns = new[] { "*.sonusnotes" } },
            },
        });
        // A cancelled picker, or a file with no local path, gives an empty path, and the method
        // stops.
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return;
        // TryWrite reports failure with false rather than throwing, and the user is told.
        if (!ScriptMarks.TryWrite(path, _scriptHost.CurrentSetJson()))
            await Dialogs.Tell(owner, "Script notes", "The notes couldn't be saved there.");
    }

    private async Task ImportSetAsync()
    {
        var owner = ScriptOwner;
        var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Load notes",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("VellaVia script notes") { Patterns = new[] { "*.sonusnotes" } },
                FilePickerFileTypes.All,
            },
        });
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return;

        string json;
        // The file must read and parse as JSON whose root has an "items" member. Any read or parse
        // error, a null root, or a missing items member all end in the same message.
        try
        {
            json = File.ReadAllText(path);
            var node = JsonNode.Parse(json);
            if (node is null || node["items"] is null)
                throw new InvalidDataException("No marks in it.");
        }
        catch
        {
            await Dialogs.Tell(owner, "Script notes", "That file isn't VellaVia script notes.");
            return;
        }

        // Strips everything up to the last " - " in the file name. "Hamlet - Sound op" becomes
        // "Sound op", and a name without a dash is kept whole.
        var suggested = Path.GetFileNameWithoutExtension(path);
        var dash = suggested.LastIndexOf(" - ", StringComparison.Ordinal);
        if (dash >= 0) suggested = suggested.Substring(dash + 3);

        var name = await Dialogs.AskText(owner, "Load notes", "Name of the set", ScriptMarks.CleanName(suggested));
        if (string.IsNullOrWhiteSpace(name)) return;

        // The cleaned name is used for the clash check, the confirmation and the import alike.
        var clean = ScriptMarks.CleanName(name);
        // Confirmation is asked only when a set of that name is listed and its marks file exists
        // for the loaded script.
        if (_scriptHost.SetNames().Any(n => string.Equals(n, clean, StringComparison.OrdinalIgnoreCase)) &&
            ScriptMarks.Exists(_scriptHost.LoadedScript, clean))
        {
            var answer = await Dialogs.Ask(owner, "Script notes",
                "Replace the notes \"" + clean + "\"?\n\nThat set already has notes.",
                new[] { new Choice("replace", "Replace", false, false), new Choice("cancel", "Cancel", true, true) });
            if (answer != "replace") return;
        }

        // ImportSet answers "master" when it refuses to overwrite the master notes. Any other
        // result gets no message here.
        if (_scriptHost.ImportSet(clean, json) == "master")
            await Dialogs.Tell(owner, "Script notes", "\"" + clean + "\" is the master notes: only a designer can replace them. Give these notes another name.");
    }

    private void ShowScriptMenu(List<Control> items)
    {
        // The menu opens over the script window's content when that window is visible. Otherwise,
        // or when the content isn't a Control, it opens over the cue list.
        var target = (_scriptWindow is not null && _scriptWindow.IsVisible ? _scriptWindow.Content as Control : _list) ?? _list;
        var menu = new ContextMenu { ItemsSource = items };
        menu.Open(target);
    }

    private async Task NewSetAsync(bool copy)
    {
        // The script window is used as owner whenever it exists, even if hidden, unlike
        // ScriptOwner.
        Window owner = _scriptWindow ?? (Window)this;
        // A copy suggests "<current> copy", and a new empty set suggests nothing.
        var name = await Dialogs.AskText(owner,
            copy ? "Copy the notes" : "New set of notes",
            "Name of the set (e.g. Stage manager, Sound op, Lights)",
            copy ? _scriptHost.CurrentSet + " copy" : "");
        if (string.IsNullOrWhiteSpace(name)) return;
        // A false result from NewSet is reported as a clash with the cleaned name.
        if (!_scriptHost.NewSet(name, copy))
            await Dialogs.Tell(owner, "Script notes", "There's already a set called \"" + ScriptMarks.CleanName(name) + "\".");
    }

    void IScriptViewApp.ScriptLoad() => _ = ChooseScriptAsync(false);

    void IScriptViewApp.ScriptRelink() => _ = ChooseScriptAsync(true);

    /// <summary>
    /// Picks a script file. When relinking, the note sets stored for the old path are carried over
    /// to the new one.
    /// </summary>
    private async Task ChooseScriptAsync(bool relink)
    {
        Window owner = _scriptWindow is null || !_scriptWindow.IsVisible ? this : _scriptWindow;
        var types = new[]
        {
            new FilePickerFileType("Scripts") { Patterns = new[] { "*.pdf", "*.png", "*.jpg", "*.jpeg", "*.gif", "*.webp", "*.txt", "*.md", "*.fountain" } },
            new FilePickerFileType("All files") { Patterns = new[] { "*" } },
        };
        var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = relink ? "Find the script" : "Load a script",
            AllowMultiple = false,
            FileTypeFilter = types,
        });
        // Only the first picked file is used. No file or no local path ends the method.
        var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (string.IsNullOrEmpty(path)) return;

        // Each set's marks are copied from the old script to the new path. A set that already has
        // marks at the new path is left untouched, and a set whose marks load as null is skipped.
        if (relink && !string.IsNullOrWhiteSpace(_scriptFile))
        {
            foreach (var set in ScriptMarks.SetNames(_scriptFile))
            {
                var marks = ScriptMarks.Load(_scriptFile, set);
                if (marks is not null && !ScriptMarks.Exists(path, set))
                    ScriptMarks.Save(path, set, marks);
            }
        }

        // A fresh load clears the hidden list, while a relink keeps it.
        if (!relink) _scriptHidden.Clear();
        _scriptFile = path;
        MarkDirty();
        // The host is told only after the new path is stored and the show is marked dirty.
        _scriptHost.ScriptChanged();
        Log.Info((relink ? "Script found again: " : "Script loaded: ") + path);
    }

    private void RemoveScript()
    {
        // Clears the script path and hidden list, marks the show changed, then notifies the host,
        // in the same order as ChooseScriptAsync.
        _scriptFile = null;
        _scriptHidden.Clear();
        MarkDirty();
        _scriptHost.ScriptChanged();
    }

    /// <summary>
    /// A small bold, dim status line that trims with an ellipsis and shows its full text as a
    /// tooltip.
    /// </summary>
    private static TextBlock NetLine(string tip)
    {
        var line = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            Foreground = CueRowView.Dim,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Height = 14,
        };
        ToolTip.SetTip(line, tip);
        return line;
    }

    private void SetUpShowControl()
    {
        // The OSC and Art-Net receivers are given the same AvaloniaDispatcher.
        var ui = new AvaloniaDispatcher();
        _oscIn = new OscServer(ui);
        _artNetIn = new ArtNetReceiver(ui);
        _midi = new MacMidi();
        // ShowCommands routes remote commands to these window actions. Changed marks the show
        // dirty after a command alters it.
        _commands = new ShowCommands(_runner, new ShowCommandHost
        {
            Changed = MarkDirty,
            SetMasterDb = db =>
            {
                // The level is set on the master first, then the fader is moved to match.
                _master.MasterDb = db;
                SetMasterFader(db);
            },
            SetDim = on =>
            {
                _master.DimActive = on;
                // The dim button's background mirrors the dim state.
                _btnDim.Background = on ? DimOn : TabBack;
            },
            SetMute = on => _master.Muted = on,
            Undo = Undo,
            Redo = Redo,
            SetTransition = sec => _show.TransitionSec = sec,
            Timecode = TimecodeCommand,
            ScriptShowing = () => ScriptShowing,
            ScriptOpen = open =>
            {
                if (open) OpenScriptView();
                else CloseScriptView();
            },
            ScriptNavigate = (action, value) => _scriptHost.Navigate(action, value),
            ScriptScroll = (what, value) => _scriptHost.ScrollCommand(what, value),
            Rehearsal = RehearsalOscCommand,
        });
        SetUpTimecodeOut();

        // The runner's start and stop hooks both go through SendCueMessages, told apart by the
        // onStop flag.
        _runner.SendStartMessages = c => SendCueMessages(c, false);
        _runner.SendStopMessages = c => SendCueMessages(c, true);
        // When the runner stops, waiting sends are cancelled.
        _runner.Stopping += () => _sender.CancelWaiting();
        _sender.MidiSend = (device, bytes) => _midi.Send(device, bytes);
        _sender.Problem += text => _status.Text = "⚠ " + text;

        // The time and text of the last message are recorded even while remote control is locked,
        // so incoming traffic stays visible. The UI is refreshed only when Handle reports that it
        // acted.
        _oscIn.MessageReceived += msg =>
        {
            _lastOscInUtc = DateTime.UtcNow;
            _lastOscText = $"{DateTime.Now:T}   {msg.Address} {string.Join(" ", msg.Args.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture)))}   from {msg.From}";
            if (RemoteLocked) return;
            if (_commands.Handle(msg)) UpdateAfterRemote();
        };
        _artNetIn.ChannelChanged += ArtNet_ChannelChanged;
        // Note-on text is always recorded. While not locked, every cue whose MIDI note trigger
        // matches this channel and note is dispatched.
        _midi.NoteOn += (channel, note, velocity) =>
        {
            _lastMidiText = $"{DateTime.Now:T}   note on   channel {channel}   note {note} ({MidiNames.NoteName(note)})   velocity {velocity}";
            if (!RemoteLocked)
                _runner.DispatchTriggers(c => TriggerRules.MidiNote(c, channel, note));
        };
        // MTC is passed on only when MTC is the chosen source and the timecode feature is on.
        _midi.MtcReceived += (tc, continuous) =>
        {
            if (AppSettings.Current.TimecodeSource == TimecodeSource.Mtc && Features.Timecode)
                _tc.Deliver(tc, continuous);
        };
        _ltcIn.FrameDecoded += tc =>
        {
            // LTC frames are always delivered as continuous.
            if (AppSettings.Current.TimecodeSource == TimecodeSource.Ltc && Features.Timecode)
                _tc.Deliver(tc, true);
        };
        // Each timecode from _tc goes to _tcWatch. It returns the triggers that have come due, or
        // null when none have.
        _tc.TimecodeReceived += (tc, continuous) =>
        {
            if (!Features.Timecode) return;
            var due = _tcWatch.Next(tc, continuous, false, false);
            if (due is not null) _runner.DispatchTriggers(due);
        };

        // Settings are applied last, after every handler is attached.
        ApplyShowControlSettings();
    }

    /// <summary>
    /// Re-applies all show-control settings. Each service is either started with its settings or
    /// stopped, so calling this again after a settings change brings everything in line.
    /// </summary>
    private void ApplyShowControlSettings()
    {
        var settings = AppSettings.Current;
        var problems = new List<string>();
        _runner.PanicFadeSec = settings.PanicFadeSec;

        if (settings.OscEnabled)
        {
            var problem = _oscIn.Start(settings.OscPort, settings.OscBindAddress);
            if (problem is not null) problems.Add(problem);
        }
        else _oscIn.Stop();

        // Art-Net input also needs the DMX feature. Without it, the receiver is stopped even when
        // enabled in settings.
        if (settings.ArtNetEnabled && Features.Dmx)
        {
            var problem = _artNetIn.Start(settings.ArtNetBindAddress, settings.ArtNetNet, settings.ArtNetSubnet, settings.ArtNetUniverse);
            if (problem is not null) problems.Add(problem);
        }
        else _artNetIn.Stop();

        // DMX output is always configured, and passing false as the enabled flag turns it off.
        var dmxProblem = _dmxOut.Configure(settings.DmxOutEnabled && Features.ShowControlOut,
            settings.DmxOutHost, settings.DmxOutNet, settings.DmxOutSubnet, settings.DmxOutUniverse);
        if (dmxProblem is not null) problems.Add(dmxProblem);

        problems.AddRange(_sender.Configure(settings.OscDestinations, settings.CueMidiOut));

        // The MTC input name counts only when MTC is the timecode source. With neither a MIDI nor
        // an MTC input, MIDI is configured empty and its problems are ignored.
        var midiInput = settings.MidiInput ?? "";
        var mtcInput = settings.TimecodeSource != TimecodeSource.Mtc ? "" : settings.MtcInput ?? "";
        if (midiInput.Length > 0 || mtcInput.Length > 0)
            problems.AddRange(_midi.Configure(midiInput, mtcInput));
        else
            _midi.Configure("", "");

        if (settings.TimecodeSource == TimecodeSource.Ltc && Features.Timecode)
        {
            var problem = _ltcIn.Start(settings.LtcInput, settings.LtcChannel);
            if (problem is not null) problems.Add(problem);
        }
        else _ltcIn.Stop();

        // The timecode hub is reset with the source label, or null for any other source.
        _tc.Reset(settings.TimecodeSource == TimecodeSource.Mtc ? "MTC"
            : settings.TimecodeSource == TimecodeSource.Ltc ? "LTC"
            : settings.TimecodeSource == TimecodeSource.Loopback ? "Loopback"
            : null);
        problems.AddRange(ConfigureTimecodeOut());
        // The trigger watch is reset along with the sources, so triggers are looked for afresh.
        _tcWatch.Reset();

        var backupProblem = ConfigureBackup();
        if (backupProblem is not null) problems.Add(backupProblem);
        var statusProblem = ConfigureStatusOut();
        if (statusProblem is not null) problems.Add(statusProblem);
        var remoteProblem = ConfigureWebRemote();
        if (remoteProblem is not null) problems.Add(remoteProblem);

        // Problems are joined with three spaces. The status text is changed only when there is at
        // least one problem.
        _controlProblems = string.Join("   ", problems);
        if (_controlProblems.Length > 0)
        {
            _status.Text = "⚠ " + _controlProblems;
            Log.Warn("Show control: " + _controlProblems, null);
        }
        UpdateNetStatus();
    }

    private void ServiceShowControlKeyframes()
    {
        // Keyframes still tick when not sending, meaning the feature is off or this machine
        // follows a backup, but with null callbacks, so nothing is sent.
        var sending = Features.ShowControlOut && !BackupFollowing;
        _scKeyframes.Tick(
            _engine.ActiveVoices.Concat(_hitEngine.ActiveVoices),
            sending ? (c, s) => _sender.SendNow(s, c.DisplayName, false) : null,
            sending ? (c, d) =>
            {
                // DMX keyframe values are applied only while DMX output is active.
                if (_dmxOut.IsActive) _dmxOut.Apply(d);
            } : null);
    }

    /// <summary>
    /// Returns an empty string on success, or a message telling the user where to turn DMX output
    /// on.
    /// </summary>
    private string TestDmxNow(CueDmx d)
    {
        if (!_dmxOut.IsActive) return "DMX output is off (Settings → Show control → DMX output).";
        _dmxOut.Apply(d);
        return "";
    }

    private void SendCueMessages(CueItem c, bool onStop)
    {
        // Nothing is sent for a null cue or when outgoing show control is off.
        if (c is null || !Features.ShowControlOut) return;
        try
        {
            // The cue's OSC/MIDI sends and its DMX sends are handled separately. DMX goes out only
            // while DMX output is active.
            if (c.Sends is not null && c.Sends.Count > 0)
                _sender.CueEvent(c.Sends, c.DisplayName, onStop);
            if (c.DmxSends is not null && c.DmxSends.Count > 0 && _dmxOut.IsActive)
                _dmxOut.CueEvent(c.DmxSends, onStop);
        }
        catch (Exception ex)
        {
            // A failure is logged with the cue name and not rethrown, so the runner's start or
            // stop call carries on.
            Log.Warn("Show control out failed for " + c.DisplayName, ex);
        }
    }
}
