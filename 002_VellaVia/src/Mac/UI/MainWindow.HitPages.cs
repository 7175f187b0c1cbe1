using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace VellaVia.Mac.UI;

/// <summary>
/// The main window: quick-hit pasting and page handling, and the toolbar that collapses in
/// stages as the window narrows.
/// </summary>
public sealed partial class MainWindow : Window, IScriptViewApp
{
    // ---------------- clipboard and page controls ----------------

    /// <summary>Pastes sound files copied in the Finder as quick hits (designer mode only).</summary>
    private async Task PasteHitsAsync()
    {
        if (!DesignerOnly() || Clipboard is null) return;
        try
        {
            var items = await Clipboard.GetDataAsync(DataFormats.Files) as IEnumerable<IStorageItem>;
            // Items with no local path are dropped.
            var paths = items?.Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p))
                .ToList();
            if (paths == null || paths.Count == 0)
            {
                _status.Text = "Nothing to paste: copy sound files in Finder first (⌘C).";
                return;
            }
            await AddHitPathsAsync(paths!);
        }
        catch (Exception ex) { Log.Warn("Paste failed.", ex); }
    }

    /// <summary>Toggles arranging the quick hits (designer mode only).</summary>
    private void ToggleArrangeHits()
    {
        if (!DesignerOnly()) return;
        _arrangeHits = !_arrangeHits;
        ShowArrangeState();
    }

    /// <summary>Adds a new, empty quick-hit page after asking for its name and selects it.</summary>
    private async Task<int> AddHitPageAsync()
    {
        if (!DesignerOnly()) return -1;
        var name = await Dialogs.AskText(this, "New quick-hit page", "Name of the page:",
            $"Page {_hitPages.Count + 1}");
        if (string.IsNullOrWhiteSpace(name)) return -1;
        _hitPages.Add(name!.Trim());
        _hitPage = _hitPages.Count - 1;
        MarkDirty(); BuildPageTabs(); LayoutHits();
        return _hitPage;
    }

    /// <summary>Renames a page; asks for the new name first.</summary>
    private async Task RenameHitPageAsync(int index)
    {
        if (!DesignerOnly() || index < 0 || index >= _hitPages.Count) return;
        var name = await Dialogs.AskText(this, "Rename page", "Name of the page:", _hitPages[index]);
        // An unchanged name does not mark the show dirty.
        if (string.IsNullOrWhiteSpace(name) || name!.Trim() == _hitPages[index]) return;
        _hitPages[index] = name.Trim();
        MarkDirty(); BuildPageTabs();
    }

    /// <summary>
    /// Moves a page left (-1) or right (+1), carrying its hits along, and selects it where it
    /// went so repeated clicks keep moving it the way the eye expects.
    /// </summary>
    private void MoveHitPage(int index, int direction)
    {
        if (!DesignerOnly()) return;
        var to = index + direction;
        // The first page can't move left, nor the last page right.
        if (index < 0 || to < 0 || index >= _hitPages.Count || to >= _hitPages.Count) return;
        (_hitPages[index], _hitPages[to]) = (_hitPages[to], _hitPages[index]);
        // One pass swaps the two page numbers; the else keeps a hit just moved to the target page
        // from being moved straight back.
        foreach (CueItem hit in _runner.Hits)
            if (hit.HitPage == index) hit.HitPage = to;
            else if (hit.HitPage == to) hit.HitPage = index;
        _hitPage = to;
        MarkDirty(); BuildPageTabs(); LayoutHits();
    }

    /// <summary>
    /// Deletes a page after asking (its hits are lost with it); the pages to its right move
    /// left behind it and the page now at its place, or the last one, is selected.
    /// </summary>
    private async Task DeleteHitPageAsync(int index)
    {
        // At least one page always remains, so the last page can't be deleted.
        if (!DesignerOnly() || _hitPages.Count <= 1 || index < 0 || index >= _hitPages.Count) return;
        var onPage = _runner.Hits.Where(h => h.HitPage == index).ToList();
        // An empty page is deleted without asking.
        if (onPage.Count > 0)
        {
            var choice = await Dialogs.Ask(this, "Delete page",
                $"Delete the page \"{_hitPages[index]}\" and its {onPage.Count} quick hit" +
                (onPage.Count == 1 ? "" : "s") + "?",
                new Choice("yes", "Delete", primary: true), new Choice("no", "Cancel", cancel: true));
            if (choice != "yes") return;
        }
        // Taken before anything changes, so it still holds the page and its hits.
        Checkpoint("Delete page");
        foreach (CueItem hit in onPage)
        {
            // Each hit is stopped before it leaves the list.
            _hitEngine.StopCue(hit);
            _runner.Hits.Remove(hit);
        }
        // Closes the gap left by the page. Deleting page 1 of four moves hits on pages 2 and 3 to
        // 1 and 2.
        foreach (CueItem hit in _runner.Hits)
            if (hit.HitPage > index) hit.HitPage--;
        _hitPages.RemoveAt(index);
        // Deleting the last page, for example index 2 of three, leaves two pages and selects index
        // 1.
        _hitPage = Math.Min(index, _hitPages.Count - 1);
        MarkDirty(); RebuildHits(); BuildPageTabs();
    }

    /// <summary>
    /// Picks the first collapse stage, from full to most compact, at which the toolbar's
    /// contents fit its width; the last stage is kept even if it still doesn't fit.
    /// </summary>
    private void FitToolbar()
    {
        // Before the first layout the width is zero, and every stage would fail and force stage 4.
        if (_toolbar is null || _toolbar.Bounds.Width <= 0) return;
        double width = _toolbar.Bounds.Width;
        // Unbounded space makes DesiredSize report the natural width instead of one clipped to the
        // toolbar.
        var huge = new Size(double.PositiveInfinity, double.PositiveInfinity);
        // Starts from the full stage every time, so widening the window brings the names back.
        for (int stage = 0; stage <= 4; stage++)
        {
            ApplyToolbarStage(stage);
            _toolbarTools.Measure(huge);
            _toolbarRight.Measure(huge);
            if (_toolbarTools.DesiredSize.Width + _toolbarRight.DesiredSize.Width <= width
                || stage == 4) break;
        }
    }

    /// <summary>
    /// Applies one collapse stage (0 full names, 1 icon-only tools, 2 icon-only Settings,
    /// 3 no net status, 4 no timecode field).
    /// </summary>
    private void ApplyToolbarStage(int stage)
    {
        if (stage == _toolbarStage) return;
        _toolbarStage = stage;
        bool names = stage == 0;
        foreach (var button in _toolButtons) ShowToolName(button, names);
        ShowToolName(_settingsTool, stage < 2);
        foreach (var sep in _toolSeparators)
            sep.Margin = new Thickness(names ? 8 : 3, 0);
        _toolbarTools.Spacing = names ? 6 : 4;
        _netStatus.IsVisible = stage < 3;
        _toolbarTimecode.IsVisible = stage < 4;
    }

    /// <summary>Shows/hides a tool button's text (the icon always stays).</summary>
    private static void ShowToolName(Button b, bool show)
    {
        // The second child is the text; a button with only an icon is left alone.
        if (b.Content is StackPanel sp && sp.Children.Count > 1) sp.Children[1].IsVisible = show;
        b.Padding = new Thickness(show ? 14 : 9, 0);
    }
}
