using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using NAudio.Wave;
using VellaVia.Mac.Audio;
using VellaVia.Mac.Platform;

namespace VellaVia.Mac.UI;

/// <summary>
/// The main operator window.
/// </summary>
public sealed partial class MainWindow : Window, IScriptViewApp
{
    /// <summary>True while protected playback is on and its engine is running: the cues (and
    /// anything fired from this window) play there, so they carry on if this window is closed.</summary>
    public bool ProtectedPlaybackRunning => _protected != null && _protected.Connected;

    /// <summary>Starts protected playback: the playback engine is launched from this program,
    /// and from then on every sound played here is played there instead.  Failing that, the
    /// window warns and carries on playing the show itself.</summary>
    private void StartProtectedPlayback()
    {
        var program = Environment.ProcessPath;
        _protected = string.IsNullOrEmpty(program) ? null : EngineClient.Start(program);
        if (_protected == null)
        {
            Log.Warn("Protected playback is on, but the playback engine couldn't start: this window plays the show.");
            // The warning is put on the status line once the window has opened.
            Opened += (_, _) => _status.Text = "Protected playback couldn't start its engine: VellaVia is playing the show itself (see the log)";
            return;
        }
        // The local engines get silent outputs so they go on tracking voices without sounding,
        // while the playback engine makes the sound. Playing in both would double every sound.
        var silent = new SilentOutputs();
        _engine.Outputs = silent;
        _hitEngine.Outputs = silent;
        _engine.Mirror = _protected;
        _engine.MirrorName = "cues";
        _hitEngine.Mirror = _protected;
        _hitEngine.MirrorName = "hits";
        _protected.Problem += text => _status.Text = "Playback engine: " + text;
        _protected.Reconnected += () => _status.Text =
            "The playback engine restarted and carried on with the sounds that were playing";
        // This records the time that ServiceEngineReattach measures its 1.5 s delay from.
        Opened += (_, _) => _openedAtUtc = DateTime.UtcNow;
        Log.Info("Protected playback on: the show plays from the playback engine.");
    }

    /// <summary>Once, a second and a half after this window opens and while it's visible and active:
    /// picks up the sounds the playback engine still has playing.</summary>
    private void ServiceEngineReattach()
    {
        // A null list means there is nothing to pick up yet. It is not cleared, so a later call
        // can still find it.
        var pending = _protected.PendingVoices;
        if (pending == null) return;
        // The list stays pending until the window is visible, active and at least 1.5 s past
        // opening. Only then is it cleared, so the pickup happens once.
        if (!IsVisible || !IsActive || DateTime.UtcNow - _openedAtUtc < TimeSpan.FromSeconds(1.5)) return;
        _protected.ClearPending();
        // An empty list was still cleared, but it leaves the status line alone.
        if (pending.Count == 0) return;
        int picked = 0, stray = 0;
        foreach (var v in pending)
        {
            // The engine names "cues" and "hits" must match the MirrorName values set in
            // StartProtectedPlayback, or hits would be looked up among the cues.
            bool isHit = v.Engine == "hits";
            var engine = isHit ? _hitEngine : _engine;
            var cue = (isHit ? _runner.Hits : _runner.Cues).FirstOrDefault(c => c.CueId == v.CueId);
            if (cue == null) { stray++; continue; }
            // A cue that already has a local voice was started from this window, so it is left as
            // it is.
            if (engine.GetVoice(cue) != null) continue;   // already being played from this side
            try
            {
                // Re-firing here must not be mirrored: the engine is already playing this sound,
                // and mirroring would start it a second time.
                using (engine.WithoutMirror())
                {
                    // The engine reports Elapsed and Pass, so the local voice resumes at the same
                    // point instead of restarting the cue.
                    engine.Fire(cue, v.Elapsed, v.Pass);
                    var voice = engine.GetVoice(cue);
                    if (voice != null)
                    {
                        if (v.Released) voice.ReleaseDevamp();
                        if (v.Paused) voice.Pause(0);
                        if (v.Panicked) voice.Panic(1.0);
                    }
                }
                // The ducker is added again for a picked-up cue, so other sounds duck again.
                if (cue.DuckOthers) _master.AddDucker(cue);
                picked++;
            }
            catch (Exception ex) { Log.Warn("Protected playback: \"" + cue.DisplayName + "\" couldn't be picked up.", ex); }
        }
        Log.Info($"Protected playback: picked up {picked} sound{(picked == 1 ? "" : "s")} still playing in the engine" +
                 $"{(stray > 0 ? $"; {stray} not in this show" : "")}.");
        if (picked > 0 || stray > 0)
            _status.Text = stray > 0
                ? $"Picked up {picked}; {stray} sound{(stray == 1 ? " is" : "s are")} still playing that aren't in this show (STOP stops them)"
                : $"Picked up {picked} sound{(picked == 1 ? "" : "s")} still playing from before";
    }

    /// <summary>The cards the Settings page shows about what's coming in.</summary>
    private SettingsHost MakeSettingsHost() => new()
    {
        OscLast = () => _lastOscText,
        MidiLast = () => _lastMidiText,
        TimecodeIn = () => _tc.SourceName == null ? "No timecode   (no input chosen)"
                         : !_tc.HasTimecode ? "No timecode   (waiting)"
                         : $"{_tc.LastTimecode}   ({(_tc.IsRunning ? "running" : "stopped")})",
        TimecodeOut = () => TcOutActive ? TcOut.CurrentValue.ToString() : "00:00:00:00",
        LtcLevel = () => _ltcIn.IsRunning ? _ltcIn.TakePeak() : 0f,
        OscOutInfo = () => _statusOut.IsActive ? $"→ {_statusOut.Destination}   ·   {_statusOut.SentCount} sent   ·   last: {_statusOut.LastSent}" : "Not sending",
        NowRunning = () => Program.AudioBus.Description,
        TimecodeRun = run => { if (run) TcOut.Start(); else TcOut.Stop(); },
        TimecodeLocate = text => TimecodeCommand("locate", text),
        // Art-Net in (when it's receiving): the levels last sent on a port.
        DmxSnapshot = (port, levels) => _artNetIn != null && _artNetIn.IsListening
            ? (_artNetIn.MonitorSnapshot(port, levels, out long s, out string src), s, src)
            : (false, 0L, ""),
        // The File menu for the show file behind the main window.
        ExportCues = owner => ExportCuesAsync(owner),
        ImportCues = owner => ImportCuesAsync(owner),
        CueReport = owner => GenerateReportAsync(owner, false),
        // Protected playback's on and working: the engine still plays, even after this window closes.
        ProtectedRunning = () => ProtectedPlaybackRunning,
        // The cue-list tools offered on the Settings page.
        CallSheet = owner => MakeCallSheetAsync(owner),
        MatchPeaks = (target, selectedOnly, progress) => MatchPeaksAsync(target, selectedOnly, progress),
        UndoPeaks = () => UndoPeakMatch(),
        SelectedCount = () => _selected.Count,
        TestSpeaker = ch => { TestOneSpeakerAsync(ch); },
        // Test sends, aimed at given hardware on this Mac.
        TestSend = (destinations, midiOut, send) =>
        {
            // The sender is disposed after this one test send.
            using var sender = new CueMessageSender { MidiSend = (device, bytes) => _midi.Send(device, bytes) };
            var tried = sender.Configure(destinations, midiOut);
            var tested = sender.SendNow(send, "Settings test", true);
            // An empty string means nothing was sent. Otherwise it lists the destinations tried,
            // then the result.
            return tested.Length == 0 ? "" : string.Join(" ", tried.Append(tested));
        },
    };

    /// <summary>Saves the selected cues (with what's inside them) to a cues file.</summary>
    private async Task ExportCuesAsync(Window owner)
    {
        if (!Features.Ultimate)
        {
            await Dialogs.Tell(owner, "Export cues", Features.LockedText("Cue export", Edition.Ultimate));
            return;
        }
        // Child cues of the selected containers are exported too.
        var cues = _runner.WithChildren(SelectedCues());
        if (cues.Count == 0)
        {
            await Dialogs.Tell(owner, "Export cues", "Select the cues to export first (click, ⌘-click or ⇧-click in the cue list).");
            return;
        }
        string name = cues.Count == 1 ? cues[0].DisplayName : ShowTitleForReport() + " cues";
        // Characters that aren't allowed in a file name, and ':', become '_'. For example, "Act 1:
        // Storm" becomes "Act 1_ Storm.vellavias".
        var saved = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export cues",
            SuggestedFileName = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ':' ? '_' : c).ToArray()) + ".vellavias",
            DefaultExtension = "vellavias",
        });
        string path = saved?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            var exchange = new CueExchangeFile { ExportedFrom = ShowTitleForReport() };
            foreach (var cue in cues) exchange.Cues.Add(CueData.From(cue, path));
            exchange.Save(path);
            Log.Info($"Exported {cues.Count} cues to {path}");
            _status.Text = $"{cues.Count} cue{(cues.Count == 1 ? "" : "s")} exported";
        }
        catch (Exception ex)
        {
            await Dialogs.Tell(owner, "Export cues", "Couldn't export the cues:\n" + ex.Message);
        }
    }

    /// <summary>Reads a cues file and adds its cues to the current cue page.</summary>
    private async Task ImportCuesAsync(Window owner)
    {
        if (!Features.Ultimate)
        {
            await Dialogs.Tell(owner, "Import cues", Features.LockedText("Cue import", Edition.Ultimate));
            return;
        }
        if (!DesignerOnly()) return;
        var picked = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import cues",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("VellaVia cues") { Patterns = new[] { "*.vellavias", "*.stagecues" } } },
        });
        string path = picked?.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return;
        CueExchangeFile exchange;
        try
        {
            exchange = CueExchangeFile.Load(path);
        }
        catch (Exception ex)
        {
            await Dialogs.Tell(owner, "Import cues", "Couldn't read that file:\n" + ex.Message);
            return;
        }
        // The checkpoint is taken after the file has been read, so a file that can't be read
        // leaves no undo step.
        Checkpoint("Import cues");
        var imported = new List<CueItem>();
        foreach (var data in exchange.Cues)
        {
            var cue = PlaylistDocument.LoadItem((SoundData)data, path);
            // Each imported cue gets a new CueId so it can't share one with a cue already in the
            // show. Voices and engine pickup are matched by CueId.
            cue.CueId = Guid.NewGuid().ToString("N");
            cue.CuePage = _cuePage;
            imported.Add(cue);
        }
        _runner.Cues.AddRange(imported);
        // The new cues were added at the end, so the list is sorted by page again.
        _runner.SortByPage(_cuePages.Count);
        MarkDirty();
        LoadWaveforms();
        int missing = imported.Count(c => c.IsMissing);
        Log.Info($"Imported {imported.Count} cues from {path}");
        await Dialogs.Tell(owner, "Import cues",
            $"{imported.Count} cue{(imported.Count == 1 ? "" : "s")} imported onto \"{PageName(_cuePage)}\"" +
            (missing <= 0 ? "." : $".\n\n{missing} audio file{(missing == 1 ? " wasn't" : "s weren't")} found: they're shown in red (edit them to find the file)."));
    }

    /// <summary>Sets each cue's volume so its loudest peak lands on the target level, remembering the old volumes for undo.</summary>
    private async Task<List<PeakMatchLine>> MatchPeaksAsync(double targetDb, bool selectedOnly, IProgress<string> progress)
    {
        var results = new List<PeakMatchLine>();
        if (!Features.Ultimate || !Access.IsDesigner) return results;
        // With "selected only" and nothing selected, every cue is matched.
        var cues = (selectedOnly && _selected.Count > 0 ? SelectedCues() : _runner.Cues.ToList())
            .Where(c => !c.IsEmpty && !c.IsYouTube && !c.IsContainer && !c.IsMissing).ToList();
        var undo = new Dictionary<CueItem, double>();
        // The undo checkpoint is made only when there is something to change.
        if (cues.Count > 0) Checkpoint("Match peaks");
        for (int i = 0; i < cues.Count; i++)
        {
            var cue = cues[i];
            progress?.Report($"Reading {i + 1} of {cues.Count}: {cue.DisplayName}");
            int number = _runner.IndexOf(cue) + 1;
            double peak;
            try
            {
                string filePath = cue.FilePath;
                double from = cue.StartSec;
                double to = cue.EffectiveEndSec;
                // The peak is read off the UI thread, using values taken from the cue beforehand.
                peak = await Task.Run(() => AudioAnalysis.PeakDb(filePath, from, to));
            }
            catch (Exception ex)
            {
                results.Add(new PeakMatchLine { Number = number, Name = cue.DisplayName, Note = "couldn't read: " + ex.Message });
                continue;
            }
            var line = new PeakMatchLine { Number = number, Name = cue.DisplayName, PeakDb = peak, OldDb = cue.VolumeDb };
            // A silent file has a peak of negative infinity, and no gain could reach the target.
            // Its volume is kept and it stays out of the undo list.
            if (double.IsNegativeInfinity(peak))
            {
                line.NewDb = cue.VolumeDb;
                line.Note = "silent: not changed";
            }
            else
            {
                // The new volume replaces the old one and is not added to it. For example, a
                // target of -1 dBFS with a peak of -13 gives +12 dB whatever the cue was set to.
                double wanted = targetDb - peak;
                // The gain is clamped to -60..+12 dB. A peak of -20 with a target of -1 wants +19,
                // gets +12 and is noted as "limited".
                double gain = Math.Max(-60, Math.Min(12, wanted));
                line.NewDb = Math.Round(gain, 1);
                // The 0.05 dB tolerance allows for rounding to one decimal, so only a real clamp
                // adds the note.
                if (Math.Abs(gain - wanted) > 0.05)
                    line.Note = $"limited to {line.NewDb:+0.0;-0.0} dB (wanted {wanted:+0.0;-0.0})";
                undo[cue] = cue.VolumeDb;
                cue.VolumeDb = line.NewDb;
            }
            results.Add(line);
        }
        if (undo.Count > 0)
        {
            // This replaces any earlier undo list, so only the last peak match can be put back.
            _peakUndo = undo;
            MarkDirty();
            Log.Info($"Matched loudest peaks to {targetDb:0.0} dBFS on {undo.Count} cues");
        }
        progress?.Report($"Done: {undo.Count} cue{(undo.Count == 1 ? "" : "s")} adjusted.");
        return results;
    }

    /// <summary>Puts back the volumes the last peak match changed; returns how many cues it restored.</summary>
    private int UndoPeakMatch()
    {
        if (_peakUndo == null) return 0;
        Checkpoint("Undo match peaks");
        foreach (var pair in _peakUndo) pair.Key.VolumeDb = pair.Value;
        int count = _peakUndo.Count;
        // The list is cleared once used, so a second call returns 0 and changes nothing.
        _peakUndo = null;
        MarkDirty();
        return count;
    }

    /// <summary>Plays four seconds of noise on one output channel.</summary>
    private async Task TestOneSpeakerAsync(int channel)
    {
        var bus = Program.AudioBus;
        // A channel outside the current bus is ignored.
        if (channel < 0 || channel >= bus.Channels) return;
        var output = AudioPlatform.Outputs.Open(
            new ChannelNoiseProvider(bus.SampleRate, bus.Channels, channel, 4, AppSettings.Current.SpeakerTestDb), -1, true, 100);
        output.Play();
        // The wait is 200 ms longer than the 4 s of noise, so the noise ends before the output is
        // stopped.
        await Task.Delay(4200);
        output.Stop();
        output.Dispose();
    }

    /// <summary>Filled when the right-click menu opens, for what was clicked.</summary>
    private void FillHitMenu(Avalonia.Controls.ContextMenu menu, System.ComponentModel.CancelEventArgs e)
    {
        // The remembered hit is used only if it is still in the list, and it is cleared so a later
        // right-click on the grid doesn't get a stale hit.
        var hit = _menuHit != null && _runner.Hits.Contains(_menuHit) ? _menuHit : null;
        _menuHit = null;
        var items = hit != null ? HitMenuItems(hit) : HitGridMenuItems();
        // Cancelling stops an empty menu from opening, for example when someone below Designer
        // right-clicks the grid.
        if (items.Count == 0) { e.Cancel = true; return; }
        menu.ItemsSource = items;
    }

    /// <summary>Right-clicking a quick-hit button: stop it, rehearse it, edit/move/disable/remove it if you're a Designer.</summary>
    private System.Collections.Generic.List<Avalonia.Controls.Control> HitMenuItems(CueItem hit)
    {
        bool designer = IsDesignerLevel;
        var items = new System.Collections.Generic.List<Avalonia.Controls.Control>();
        if (hit.FileChanged && designer) items.Add(KeepChangedFileItem(hit));
        // Stopping works for anyone.
        if (_hitEngine.GetVoice(hit) != null)
            items.Add(Item("Stop (fades over the transition time)", () => StopHit(hit)));
        items.Add(RehearsalItem(hit));
        if (!designer) return items;
        items.Add(Item("Edit…", () => EditHitAsync(hit)));
        if (hit.IsMissing) items.Add(Item("Relink file…", () => RelinkHitAsync(hit)));
        items.Add(Item("Duplicate", () => DuplicateHit(hit)));
        // Rendering and converting a quick hit go through the same export as cues.
        bool canRender = !hit.IsEmpty && !hit.IsMissing && !hit.IsYouTube;
        string proTag = Features.Export ? "" : "  (Pro)";
        var render = Sub("Render as (with effects)" + proTag, canRender && Features.Export);
        var convert = Sub("Convert to" + proTag, canRender && Features.Export);
        foreach (var f in MacCueExport.All)
        {
            var format = f;
            render.Items.Add(Item(MacCueExport.Describe(format), () => ExportAsync(hit, true, format, false, null, null)));
            convert.Items.Add(Item(MacCueExport.Describe(format), () => ExportAsync(hit, true, format, true, null, null)));
        }
        items.Add(render);
        items.Add(convert);
        var move = Sub("Move to page", true);
        // The page index is copied per pass so each menu item moves the hit to its own page.
        for (int pg = 0; pg < _hitPages.Count; pg++)
            if (pg != hit.HitPage)
            { int page = pg; move.Items.Add(Item(_hitPages[pg], () => MoveHitToPage(hit, page))); }
        // The separator appears only when other pages are listed above "New page…".
        if (move.Items.Count > 0) move.Items.Add(new Separator());
        move.Items.Add(Item("New page…", async () =>
        {
            int page = await AddHitPageAsync();
            // A negative page means no page was added.
            if (page >= 0) MoveHitToPage(hit, page);
        }));
        items.Add(move);
        items.Add(Item(hit.Disabled ? "Enable" : "Disable", () =>
        {
            // The level is checked again when clicked, since it may have changed since the menu
            // opened.
            if (!DesignerOnly()) return;
            Checkpoint(hit.Disabled ? "Enable quick hit" : "Disable quick hit");
            hit.Disabled = !hit.Disabled;
            // A hit that is being disabled is stopped so it doesn't keep playing.
            if (hit.Disabled) StopHit(hit);
            MarkDirty(); RebuildHits();
        }));
        items.Add(new Separator());
        items.Add(Item("Remove", () => RemoveHitAsync(hit)));
        return items;
    }

    /// <summary>Right-clicking the quick-hit grid: add a hit here, paste, add the selected cue, page options — if you're a Designer.</summary>
    private System.Collections.Generic.List<Avalonia.Controls.Control> HitGridMenuItems()
    {
        var items = new System.Collections.Generic.List<Avalonia.Controls.Control>();
        if (!IsDesignerLevel) return items;
        items.Add(Item("Add quick hit(s)…", () => AddHitsAsync()));
        items.Add(Item("Paste audio files", () => PasteHitsAsync()));
        items.Add(Item("Add the selected cue(s) as quick hits", () => AddToQuickHits(SelectedCues()),
            SelectedCues().Any(c => !c.IsContainer && !c.IsEmpty && !c.IsYouTube)));
        items.Add(new Separator());
        items.Add(Item("New page", () => AddHitPageAsync()));
        var arrange = new Avalonia.Controls.MenuItem { Header = "Arrange buttons", ToggleType = Avalonia.Controls.MenuItemToggleType.CheckBox, IsChecked = _arrangeHits };
        arrange.Click += (_, _) => ToggleArrangeHits();
        items.Add(arrange);
        return items;
    }

    /// <summary>Right-clicking a page tab: rename, add, reorder, delete, number.</summary>
    private Avalonia.Controls.ContextMenu HitPageMenu(int index)
    {
        var menu = new Avalonia.Controls.ContextMenu { Placement = Avalonia.Controls.PlacementMode.Pointer };
        // Items are built each time the menu opens, so the level check and the move and delete
        // limits follow the current pages.
        menu.Opening += (_, e) =>
        {
            if (!IsDesignerLevel) { e.Cancel = true; return; }
            menu.ItemsSource = new System.Collections.Generic.List<Avalonia.Controls.Control>
            {
                Item("Rename page…", () => RenameHitPageAsync(index)),
                Item("Add page…", () => AddHitPageAsync()),
                Item("Move page left", () => MoveHitPage(index, -1), index > 0),
                Item("Move page right", () => MoveHitPage(index, 1), index < _hitPages.Count - 1),
                new Separator(),
                Item("Delete page…", () => DeleteHitPageAsync(index), _hitPages.Count > 1),
                new Separator(),
                Item("Number triggers on this page…", () => NumberTriggersAsync(
                    _runner.Hits.Where(h => h.HitPage == index).OrderBy(h => h.GridY).ThenBy(h => h.GridX).ToList(),
                    "the quick hits on \"" + _hitPages[index] + "\"")),
            };
        };
        return menu;
    }

    /// <summary>Stops a quick hit, with the transition time's fade if there is one.</summary>
    private void StopHit(CueItem hit)
    {
        if (_hitEngine.GetVoice(hit) == null) return;
        // A transition time of zero or less stops the hit at once.
        if (_show.TransitionSec > 0) _hitEngine.FadeOutCue(hit, _show.TransitionSec);
        else _hitEngine.StopCue(hit);
    }

    /// <summary>Picks a new file for a quick hit whose file has been moved or deleted.</summary>
    private async Task RelinkHitAsync(CueItem hit)
    {
        if (!DesignerOnly()) return;
        var picked = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Find the sound file for \"" + hit.DisplayName + "\"",
            AllowMultiple = false,
            FileTypeFilter = new[] { AudioFiles.PickerType, new Avalonia.Platform.Storage.FilePickerFileType("All files") { Patterns = new[] { "*" } } },
        });
        string path = picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            Checkpoint("Relink file");
            hit.AssignFile(path, keepTrim: true);
            MarkDirty(); RebuildHits();
        }
        catch (Exception ex)
        {
            await Dialogs.Tell(this, "Relink file", "\"" + Path.GetFileName(path) + "\" couldn't be opened:\n" + ex.Message);
        }
    }

    /// <summary>Makes a copy of a quick hit, named "... (copy)", in a free spot on its page: the copy's triggers are disabled, so it doesn't trigger until they're switched on.</summary>
    private void DuplicateHit(CueItem hit)
    {
        if (!DesignerOnly()) return;
        var copy = hit.Clone();
        copy.CueId = Guid.NewGuid().ToString("N");
        copy.DisplayName = hit.DisplayName + " (copy)";
        // The copy's triggers are off so one trigger doesn't fire both the original and the copy.
        copy.Triggers.DisableAll();
        Checkpoint("Duplicate quick hit");
        _runner.Hits.Add(copy);
        PlaceInFreeSpot(copy, hit.HitPage);
        MarkDirty(); RebuildHits();
    }

    /// <summary>Moves a quick hit to another page, keeping its size and finding it a free spot there.</summary>
    private void MoveHitToPage(CueItem hit, int page)
    {
        // An out-of-range page is ignored before any checkpoint is made.
        if (!DesignerOnly() || page < 0 || page >= _hitPages.Count) return;
        Checkpoint("Move quick hit");
        PlaceInFreeSpot(hit, page);
        MarkDirty(); RebuildHits();
    }

    /// <summary>Puts a quick hit (keeping its size) at the first free spot on a page, scanning top-left to bottom-right.</summary>
    private void PlaceInFreeSpot(CueItem hit, int page)
    {
        // The page is set before the scan so HitFits checks against the target page.
        hit.HitPage = page;
        // The grid is 4 columns wide. Width is held to 1..4 and height to at least 1, and 0 or
        // less gives 2. For example, GridW 6 becomes 4 and GridW 0 becomes 2.
        int w = Math.Max(1, Math.Min(HitColumns, hit.GridW <= 0 ? 2 : hit.GridW));
        int h = Math.Max(1, hit.GridH <= 0 ? 2 : hit.GridH);
        hit.GridW = w; hit.GridH = h;
        // Rows are scanned top to bottom, up to 1000. If no spot fits, the hit is on the new page
        // but keeps its old GridX and GridY.
        for (int y = 0; y < 1000; y++)
            for (int x = 0; x + w <= HitColumns; x++)
                if (HitFits(hit, x, y)) { hit.GridX = x; hit.GridY = y; return; }
    }
}
