/*
 * Builds the right-click menus for the cue list and its empty area, and carries out the edits
 * those menus trigger. The menu builders compose controls through the Sub and Item helpers, and
 * each command closure calls one of the edit methods below. Most edit methods check DesignerOnly,
 * record a Checkpoint named for the action before changing any cue, refresh the affected rows
 * through RefreshRowOf, and then call MarkDirty. Commands that act on several cues take the target
 * list from MenuTargets, and per-cue settings skip containers. ApplyDefaults paints the new-cue
 * settings onto added cues and hands out the next free MIDI note and DMX channel;
 * PickImportProfileAsync can swap in a profile's settings for an import.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;

namespace VellaVia.Mac.UI;

public sealed partial class MainWindow
{
    // -------------------------------------------------------- right-click

    private List<Control> CueMenuItems(CueItem row)
    {
        // The designer level decides how much of the menu is built; other users get only the
        // next-cue and rehearsal items, because of the early return below.
        bool designer = IsDesignerLevel;
        var targets = MenuTargets(row);
        bool multi = targets.Count > 1;
        // The suffix tells the user the command covers the selection; for example, three targets
        // give "  (3 cues)", and a single target gives no suffix.
        var suffix = multi ? $"  ({targets.Count} cues)" : "";
        var included = new List<Control>();
        if (row.FileChanged && designer) included.Add(KeepChangedFileItem(row));

        var setAsNext = Sub("SET AS NEXT CUE" + suffix, true, true);
        // This only moves the playhead without reordering, so it is enabled only for a single cue
        // that is not disabled.
        setAsNext.Items.Add(Item("Once — it plays on the next GO, then the list carries on from it",
            () => { _runner.Playhead = row; }, !row.Disabled && !multi));
        // This stays enabled for a multi-selection even when the clicked cue is disabled, because
        // SetNextPermanently drops disabled cues itself.
        if (designer) setAsNext.Items.Add(Item("Permanently — move it (or all the selected cues) to just after the cue that's playing",
            () => SetNextPermanently(row), multi || !row.Disabled));
        included.Add(setAsNext);
        included.Add(RehearsalItem(row));
        if (!designer) return included;
        included.Add(new Separator());

        included.Add(Item("Edit…", () => EditCueAsync(row), true));
        included.Add(Item("Rename…", () => RenameCueAsync(row), true));
        included.Add(Item("Duplicate to end of list", () => DuplicateToEnd(row), !row.IsContainer));
        foreach (var c in RenderConvertItems(row)) included.Add(c);

        var play = Sub("Play mode" + suffix, targets.Any(c => !c.IsContainer), false);
        foreach (var mode in new[] { CueMode.PlayOnce, CueMode.PlayLoop, CueMode.AutoFollow, CueMode.LoopForever, CueMode.LoopThenNext, CueMode.Devamp })
        {
            // This per-iteration copy of the mode is what the click handler captures.
            var chosen = mode;
            // Devamp needs the Ultimate feature; without it the entry is shown with an
            // "(Ultimate)" suffix and disabled.
            var needsUpgrade = chosen == CueMode.Devamp && !Features.Ultimate;
            var modeItem = new MenuItem
            {
                Header = CueRowView.ModeCaption(chosen) + (needsUpgrade ? "  (Ultimate)" : "")!,
                Icon = new CueModeIconView(chosen),
                IsEnabled = !needsUpgrade,
                FontWeight = multi || row.Mode != chosen ? FontWeight.Regular : FontWeight.Bold
            };
            // The whole target set is passed; SetModeFor itself skips containers and cues already
            // in that mode.
            modeItem.Click += (_, _) => SetModeFor(targets, chosen);
            play.Items.Add(modeItem);
        }
        included.Add(play);

        var behaviour = Sub("When this cue starts" + suffix, true, false);
        behaviour.Items.Add(BehaviorItem(targets, "Stop all other cues", c => c.StopAllOthers, (c, v) => c.StopAllOthers = v));
        behaviour.Items.Add(BehaviorItem(targets, "Stop the previous cue", c => c.StopPrevious, (c, v) => c.StopPrevious = v));
        behaviour.Items.Add(BehaviorItem(targets, "Start the next cue too", c => c.StartNext, (c, v) => c.StartNext = v));
        behaviour.Items.Add(new Separator());
        // Reset also restores ducking, post-wait and GO lock, which have no toggle in this
        // submenu.
        var reset = Item("Reset all to the defaults", () => ResetBehaviorFor(targets), true);
        ToolTip.SetTip(reset, "Stop others, stop previous, start next, ducking, post-wait and GO lock, as set in Settings → Defaults");
        behaviour.Items.Add(reset);
        included.Add(behaviour);

        // Quick-hits are offered only when at least one target is a non-empty, non-container,
        // non-YouTube cue.
        if (targets.Any(c => !c.IsContainer && !c.IsEmpty && !c.IsYouTube))
        {
            var hits = Item("ADD TO QUICK-HITS", () => AddToQuickHits(targets), true);
            ToolTip.SetTip(hits, "A quick-hit copy of this cue (or of every selected cue) in the next free spot on the current page");
            included.Add(hits);
        }
        included.Add(WaveformMenu(targets));
        included.Add(CueOrganizationMenu(row, targets));
        included.Add(Item(row.Disabled ? "Enable" : "Disable", () => {
            // The checkpoint label is read before the flip, so it names the action being taken.
            Checkpoint(row.Disabled ? "Enable" : "Disable");
            row.Disabled = !row.Disabled;
            // Disabling also cancels follows from this cue through _show.CancelFollowsFrom; this
            // toggle acts on the clicked cue only, not the whole target set.
            if (row.Disabled) _show.CancelFollowsFrom(row);
            RefreshRowOf(row);
            MarkDirty();
        }, true));
        included.Add(Item("Insert empty cue above", () => InsertEmptyAbove(row), true));
        included.Add(new Separator());
        // Trigger numbering works on SelectedCues() rather than on the menu targets.
        included.Add(Item("Number triggers (MIDI / DMX)…", () => NumberTriggersAsync(SelectedCues(), null), true));
        if (_selected.Count > 0) included.Add(Item("Clear selection", ClearCueSelection, true));
        included.Add(new Separator());
        included.Add(Item("Remove", () => RemoveSelectedAsync(), true));
        return included;
    }

    /// <summary>Right-click on the empty part of the list area — the Library tools.</summary>
    private List<Control> ListMenuItems()
    {
        var items = new List<Control>();
        // Non-designers get an empty list for the empty-area menu.
        if (!IsDesignerLevel) return items;
        items.Add(Item("Add audio cue(s)…", () => AddFilesAsync(), true));
        items.Add(Item("Add empty cue", AddEmptyCueAtEnd, true));
        items.Add(Item("Add container cue" + (Features.Ultimate ? "" : "  (Ultimate)"),
            () => AddEmptyContainerAsync(), Features.Ultimate));
        items.Add(Item("Paste sound files  (⌘V)", () => PasteFilesAsync(), true));
        items.Add(new Separator());
        items.Add(Item("Add quick hit(s)…", () => AddHitsAsync(), true));
        items.Add(new Separator());
        // Undo and Redo are enabled from the current state of _undo when the menu is built.
        items.Add(Item("Undo  (⌘Z)", Undo, _undo.CanUndo));
        items.Add(Item("Redo  (⇧⌘Z)", Redo, _undo.CanRedo));
        items.Add(new Separator());
        items.Add(Item("Number triggers (MIDI / DMX)…", () => NumberTriggersAsync(SelectedCues(), null), true));
        items.Add(new Separator());
        items.Add(Item("Collect media into a folder…", () => CollectMediaAsync(), true));
        return items;
    }

    /// <summary>A checkable item that flips one per-cue behaviour for the whole target set.</summary>
    private MenuItem BehaviorItem(List<CueItem> targets, string caption, System.Func<CueItem, bool> getter,
                                  System.Action<CueItem, bool> setter)
    {
        // Containers carry none of these behaviours, so only plain cues are counted and changed.
        var items = targets.Where(c => !c.IsContainer).ToList();
        int on = items.Count(getter);
        var item = new MenuItem
        {
            Header = caption + (on > 0 && on < items.Count ? "  (some)" : ""),
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = items.Count > 0 && on == items.Count,
            IsEnabled = items.Count > 0
        };
        item.Click += (_, _) =>
        {
            // The designer check is repeated at click time because the menu was built earlier.
            if (!DesignerOnly() || items.Count == 0) return;
            // Any cue that is off makes the click turn all of them on; only when every cue is
            // already on does the click turn them all off.
            bool allOn = !items.All(getter);
            Checkpoint(caption);
            foreach (var c in items) { setter(c, allOn); RefreshRowOf(c); }
            MarkDirty();
            _status.Text = $"{caption}: {(allOn ? "on" : "off")} for {items.Count} cue{(items.Count == 1 ? "" : "s")}";
        };
        return item;
    }

    /// <summary>Puts the "when this cue starts" behaviour of the target cues back to the defaults
    /// from Settings, skipping containers.</summary>
    private void ResetBehaviorFor(List<CueItem> targets)
    {
        if (!DesignerOnly() || targets.Count == 0) return;
        var s = AppSettings.Current;
        Checkpoint("Reset to the defaults");
        // Containers are skipped here as well.
        foreach (var c in targets.Where(c => !c.IsContainer))
        {
            c.StopAllOthers = s.NewStopAllOthers;
            c.StopPrevious = s.NewStopPrevious;
            c.StartNext = s.NewStartNext;
            c.DuckOthers = s.NewDuckOthers;
            c.DuckPercent = s.NewDuckPercent;
            c.DuckHits = s.NewDuckHits;
            c.PostWaitSec = s.NewPostWaitSec;
            c.GoLockSec = s.NewGoLockSec;
            RefreshRowOf(c);
        }
        MarkDirty();
        _status.Text = $"\"When this cue starts\" reset on {targets.Count} cue{(targets.Count == 1 ? "" : "s")}";
    }

    /// <summary>Sets the play mode across the target set.</summary>
    private void SetModeFor(List<CueItem> targets, CueMode mode)
    {
        if (!DesignerOnly()) return;
        // Only cues whose mode actually changes are kept, so a click on the current mode returns
        // before any checkpoint is recorded.
        var cues = targets.Where(c => !c.IsContainer && c.Mode != mode).ToList();
        if (cues.Count == 0) return;
        Checkpoint("Play mode");
        foreach (var c in cues)
        {
            c.Mode = mode;
            // NormalizeLoop runs after each mode change so the loop settings match the new mode.
            c.NormalizeLoop();
            RefreshRowOf(c);
        }
        MarkDirty();
    }

    /// <summary>
    /// Cues with no entry in _rowOf have no row to refresh and are skipped quietly.
    /// </summary>
    private void RefreshRowOf(CueItem c)
    { if (_rowOf.TryGetValue(c, out var row)) row.Refresh(); }

    private void ClearCueSelection()
    {
        _selected.Clear();
        RefreshSelection();
    }

    // -------------------------------------------------- edits shared by the menus

    private async Task RenameCueAsync(CueItem row)
    {
        if (!DesignerOnly()) return;
        var typed = await Dialogs.AskText(this, "Rename cue", "Cue name:", row.DisplayName);
        // A blank answer, a cancelled dialog or a name that is unchanged after trimming leaves the
        // cue untouched and records no checkpoint.
        if (string.IsNullOrWhiteSpace(typed) || typed.Trim() == row.DisplayName) return;
        Checkpoint("Rename");
        row.DisplayName = typed.Trim();
        RefreshRowOf(row);
        MarkDirty();
    }

    private void DuplicateToEnd(CueItem row)
    {
        if (!DesignerOnly() || row.IsContainer) return;
        // No triggers on the copy — two cues answering the same MIDI/DMX is never intended.
        var copy = row.Clone();
        // The copy gets a fresh id, formatted as 32 hex digits with no hyphens, so it is distinct
        // from the source cue.
        copy.CueId = System.Guid.NewGuid().ToString("N");
        copy.DisplayName = row.DisplayName + " (copy)";
        // Clearing Nested makes the copy a top-level cue at the end rather than a child of the
        // source's container.
        copy.Nested = false;
        copy.Triggers.DisableAll();
        Checkpoint("Duplicate");
        _runner.Insert(-1, new[] { copy });
        // The copy becomes the next cue only when no playhead is set.
        if (_runner.Playhead == null) _runner.Playhead = copy;
        SelectOnly(copy);
        MarkDirty();
    }

    private void InsertEmptyAbove(CueItem row)
    {
        if (!DesignerOnly()) return;
        var e = CueItem.CreateEmpty("Empty cue");
        // The cue gets the full non-hit defaults, and then the page of the cue it is inserted
        // above.
        ApplyDefaults(e, false);
        e.CuePage = row.CuePage;
        Checkpoint("Add empty cue");
        // Inserting at the clicked cue's own index pushes that cue down, so the new cue lands
        // directly above it.
        _runner.Insert(_runner.IndexOf(row), new[] { e });
        SelectOnly(e);
        MarkDirty();
    }

    private void AddEmptyCueAtEnd()
    {
        if (!DesignerOnly()) return;
        var e = CueItem.CreateEmpty("Empty cue");
        ApplyDefaults(e, false);
        e.CuePage = _cuePage;
        Checkpoint("Add empty cue");
        _runner.Insert(-1, new[] { e });
        SelectOnly(e);
        MarkDirty();
    }

    private async Task AddEmptyContainerAsync()
    {
        if (!DesignerOnly() || !Features.Ultimate) return;
        var name = await Dialogs.AskText(this, "Container", "Name of the container:", "Group");
        // Cancel (null) stops here, while a blank name falls back to "Group".
        if (name == null) return;
        var group = CueItem.CreateContainer(string.IsNullOrWhiteSpace(name) ? "Group" : name.Trim());
        group.CuePage = _cuePage;
        Checkpoint("Add container cue");
        _runner.Insert(-1, new[] { group });
        SelectOnly(group);
        MarkDirty();
    }

    /// <summary>Permanently move it or the selected cues to just after the cue that's playing.</summary>
    private void SetNextPermanently(CueItem row)
    {
        if (!DesignerOnly()) return;
        // Disabled cues are dropped first; items[0] later becomes the playhead.
        var items = MenuTargets(row).Where(c => !c.Disabled).ToList();
        if (items.Count == 0) { _status.Text = "That cue is disabled, so it can't be the next cue"; return; }
        // The moving set is whatever _runner.WithChildren returns for the chosen cues, and they
        // move as one block.
        var moving = _runner.WithChildren(items);

        // Land just after the last cue that's playing, past any sub-cues that follow it.
        var outside = _runner.Cues.Where(c => !moving.Contains(c)).ToList();
        var playing = outside.Where(c => _engine.GetVoice(c) != null).ToList();
        CueItem? dest;
        if (playing.Count > 0)
        {
            int i = outside.IndexOf(playing.Last()) + 1;
            while (i < outside.Count && outside[i].Nested && !playing.Last().Nested) i++;
            dest = i < outside.Count ? outside[i] : null;
        }
        else if (_runner.Playhead is { } ph && outside.Contains(ph)) dest = ph;
        else
        {
            // Otherwise the block moves before the first staying cue that came after it, which
            // leaves it roughly where it was.
            int first = _runner.IndexOf(moving[0]);
            dest = outside.FirstOrDefault(c => _runner.IndexOf(c) > first);
        }
        Checkpoint("Set as next cue");
        // With no destination, -1 is passed, which puts the block at the end.
        _runner.Move(moving, dest == null ? -1 : _runner.IndexOf(dest));
        _runner.Playhead = items[0];
        MarkDirty();
        _status.Text = items.Count == 1 ? "Cue moved and set as next: " + items[0].DisplayName
                                        : $"{items.Count} cues moved; next: {items[0].DisplayName}";
    }

    // -------------------------------------------- render / convert + containers

    private List<MenuItem> RenderConvertItems(CueItem? item)
    {
        // Rendering and converting need a real media cue, so empty, missing, container and YouTube
        // cues get both submenus disabled.
        bool applicable = item != null && !item.IsEmpty && !item.IsMissing && !item.IsContainer && !item.IsYouTube;
        var upsell = Features.Export ? "" : "  (Pro)";
        var render = Sub("Render as (with effects)" + upsell, applicable && Features.Export, false)!;
        var convert = Sub("Convert to" + upsell, applicable && Features.Export, false)!;
        foreach (var f in Platform.MacCueExport.All)
        {
            var format = f;
            // Both submenus list the same formats; the last argument to ExportAsync is false for
            // render and true for convert.
            render.Items.Add(Item(Platform.MacCueExport.Describe(f),
                () => ExportAsync(item!, false, format, false), true));
            convert.Items.Add(Item(Platform.MacCueExport.Describe(f),
                () => ExportAsync(item!, false, format, true), true));
        }
        return new List<MenuItem> { render, convert };
    }

    private MenuItem CueOrganizationMenu(CueItem row, List<CueItem> targets)
    {
        var menu = Sub("Cue Organization" + (Features.Ultimate ? "" : "  (Ultimate)"), Features.Ultimate, false)!;
        menu.Items.Add(PageMenu(targets, false));
        menu.Items.Add(PageMenu(targets, true));
        menu.Items.Add(new Separator());

        var into = Sub("Put into a container", targets.Any(c => !c.IsContainer), false)!;
        foreach (var g in _runner.Cues.Where(c => c.IsContainer).ToList())
        {
            var target = g;
            // The page name is added only when there is more than one page and the container's
            // page index is within range.
            var page = _cuePages.Count > 1 && g.CuePage >= 0 && g.CuePage < _cuePages.Count
                ? "  (" + _cuePages[g.CuePage].Name + ")" : "";
            // Each container is labelled with its 1-based position in the list.
            into.Items.Add(Item($"{_runner.IndexOf(g) + 1}   {g.DisplayName}{page}", () =>
            {
                Checkpoint("Put into a container");
                int moved = _runner.MoveIntoContainer(targets, target);
                // A count of zero is reported as containers refusing to nest.
                if (moved == 0) _status.Text = "Containers can't go inside containers";
                else _status.Text = $"{moved} cue{(moved == 1 ? "" : "s")} moved into \"{target.DisplayName}\"";
                ClearCueSelection();
                MarkDirty();
            }, true));
        }
        // The separator is added only when there are containers listed above it.
        if (_runner.Cues.Any(c => c.IsContainer)) into.Items.Add(new Separator());
        var newContainer = Item("New container…", () => GroupSelectedAsync(), true);
        newContainer.FontWeight = FontWeight.Bold;
        into.Items.Add(newContainer);
        menu.Items.Add(into);

        // Taking out is offered only when at least one target is nested.
        if (targets.Any(c => c.Nested))
            menu.Items.Add(Item("Take out of the container", () =>
            {
                Checkpoint("Take out of the container");
                _runner.TakeOutOfGroup(targets);
                MarkDirty();
            }, true));
        if (row.IsContainer)
            menu.Items.Add(Item("Ungroup (remove the container, keep its cues)", () =>
            {
                Checkpoint("Ungroup");
                _runner.Ungroup(row);
                MarkDirty();
            }, true));

        menu.Items.Add(new Separator());
        var export = Item("Export cues…", () => ExportCuesAsync(this), true);
        ToolTip.SetTip(export, "Save this cue (or every selected cue) with all its settings, to import into another show");
        menu.Items.Add(export);
        return menu;
    }

    /// <summary>Paints the user's new-cue defaults onto a cue that's about to be added.
    /// A quick-hit (<paramref name="isHit"/>) only gets them when the settings allow defaults for
    /// hits, and never the play mode, loop count, post-wait or GO lock.</summary>
    private void ApplyDefaults(CueItem item, bool isHit, AppSettings? from = null)
    {
        // A profile chosen by PickImportProfileAsync can be passed as from and overrides the
        // current settings.
        var s = from ?? AppSettings.Current;
        // Quick-hits get nothing at all unless the settings allow defaults for hits.
        if (isHit && !s.NewDefaultsForHits) return;
        if (!isHit)
        {
            item.Mode = s.NewMode;
            // The loop count is clamped to 2..999; a setting of 1 becomes 2, and 5000 becomes 999.
            item.LoopCount = System.Math.Max(2, System.Math.Min(999, s.NewLoopCount));
            item.NormalizeLoop();
            item.PostWaitSec = s.NewPostWaitSec;
            item.GoLockSec = s.NewGoLockSec;
        }
        item.FadeInSec = System.Math.Max(0.0, s.NewFadeInSec);
        item.FadeOutSec = System.Math.Max(0.0, s.NewFadeOutSec);
        // Volume is clamped to -60..12 dB, and fade times cannot go below zero.
        item.VolumeDb = System.Math.Max(-60.0, System.Math.Min(12.0, s.NewVolumeDb));
        item.StopAllOthers = s.NewStopAllOthers;
        item.StopPrevious = s.NewStopPrevious;
        item.StartNext = s.NewStartNext;
        item.DuckOthers = s.NewDuckOthers;
        item.DuckPercent = s.NewDuckPercent;
        item.DuckHits = s.NewDuckHits;

        var t = item.Triggers;
        // Quick-hits are included so new cues avoid the notes and channels hits already use.
        var existing = _runner.Cues.Concat(_runner.Hits).ToList();
        if (s.NewMidiOn)
        {
            var used = existing.Where(c => c.Triggers.MidiEnabled).Select(c => c.Triggers.MidiNote).ToList();
            t.MidiEnabled = true;
            // The MIDI channel setting is clamped to 0..16.
            t.MidiChannel = System.Math.Max(0, System.Math.Min(16, s.NewMidiChannel));
            t.MidiNote = System.Math.Max(0, System.Math.Min(127,
                used.Count == 0 ? s.NewMidiStart : System.Math.Max(s.NewMidiStart, used.Max() + 1)));
            t.MidiAction = s.NewMidiAction;
        }
        if (s.NewDmxOn && Features.Dmx)
        {
            var used = existing.Where(c => c.Triggers.DmxEnabled).Select(c => c.Triggers.DmxChannel).ToList();
            t.DmxEnabled = true;
            // DMX numbering works the same way within 1..512, and only when the Dmx feature is
            // available.
            t.DmxChannel = System.Math.Max(1, System.Math.Min(512,
                used.Count == 0 ? s.NewDmxStart : System.Math.Max(s.NewDmxStart, used.Max() + 1)));
            t.DmxAction = s.NewDmxAction;
        }
    }

    /// <summary>Asks the user to pick a new-cues defaults *profile* before an import. Returns
    /// (proceed, settings to use instead) — the second is null when nothing overrides.
    /// Doesn't ask when there are no files, the setting is off or no profiles exist.</summary>
    private async Task<(bool proceed, AppSettings? over)> PickImportProfileAsync(int fileCount)
    {
        var s = AppSettings.Current;
        // No dialog appears in these cases; the import proceeds with the unchanged current
        // settings.
        if (fileCount <= 0 || !s.AskProfileOnImport || s.DefaultsProfiles == null || s.DefaultsProfiles.Count == 0)
            return (true, null);
        var win = new ImportProfileWindow(s.DefaultsProfiles, fileCount, _lastImportProfile);
        await win.ShowDialog(this);
        // Closing the dialog without picking cancels the import.
        if (!win.Picked) return (false, null);
        // The chosen name is remembered for the next dialog, and is empty when the pick was no
        // profile.
        _lastImportProfile = win.Chosen?.Name ?? "";
        // A pick without a profile still proceeds, with no override.
        return (true, win.Chosen?.Over(s));
    }
}
