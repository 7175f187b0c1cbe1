/*
 * Adds, duplicates, renames, disables and removes cues in the playlist panel, and drives the cue
 * context menu, the render/convert export actions and the hint painted on an empty list. Every
 * path that adds a cue follows the same order: AddRow, then RenumberRows and SizeRows, then
 * SetPlayhead only if no row holds the playhead, then scrolling to the row, MarkDirty and usually
 * UpdateTransportState. Removal goes through ConfirmRemoveRow or RemoveSelectedCues into
 * RemoveRow, which stops the cue in _engine and moves the playhead before the row is disposed.
 * Most actions return early when DesignerOnly() is false, and the context menu works on the shared
 * _selection set of rows.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace VellaVia;

public partial class MainForm : Form, IStageConsole
{
    // =====================================================================
    // Designer chrome
    // =====================================================================
    private void AddBusyBar()
    {
        // The bar starts hidden and is docked to the right inside the status label; its width is
        // 420 logical units scaled through LogicalToDeviceUnits, so it keeps its size relative to
        // the text at higher DPI.
        _busyBar = new BusyBar
        {
            Dock = DockStyle.Right,
            Width = LogicalToDeviceUnits(420),
            Visible = false
        };
        // Docked children stay inside the parent's padding, so this right padding keeps the busy
        // bar 8 scaled units in from the label's right edge.
        lblStatus.Padding = new Padding(0, 0, LogicalToDeviceUnits(8), 0);
        lblStatus.Controls.Add(_busyBar);
    }

    /// <summary>
    /// Fetches each title in turn, awaiting one URL before starting the next, so rows appear in the
    /// order given. A negative insertAt is passed to AddRow unchanged and never advanced.
    /// </summary>
    private async void AddYouTubeCues(List<string> urls, int insertAt)
    {
        if (!DesignerOnly()) return;
        if (urls.Count == 0) return;
        if (!Features.YouTube) { EditionUi.ShowLocked(this, "YouTube cues", Edition.Pro); return; }
        // The busy text pluralises on the count: 1 gives "video", 3 gives "videos".
        SetBusy($"Adding {urls.Count} YouTube video{(urls.Count == 1 ? "" : "s")}…");
        CueRow firstAdded = null;
        try
        {
            foreach (string url in urls)
            {
                string title = await YouTubeLinks.FetchTitleAsync(url);
                // The form can close while a title is being fetched; returning here stops adding,
                // and the finally block still clears the busy state.
                if (IsDisposed) return;
                var item = CueItem.CreateYouTube(url, title);
                ApplyDefaults(item, false);
                CueRow row = AddRow(item, insertAt);
                // Moves the insert position past the row just added so the next URL lands after
                // it: starting at 5, three URLs go to 5, 6 and 7.
                if (insertAt >= 0) insertAt++;
                if (firstAdded == null) firstAdded = row;
                // Renumbering and sizing after each row keeps the list correct while later titles
                // are still loading.
                RenumberRows();
                SizeRows();
            }
        }
        finally { SetBusy(null); }
        if (firstAdded != null)
        {
            // The playhead moves onto the first new row only when no row held it; the view scrolls
            // to the first added row, not the last.
            if (_playheadRow == null) SetPlayhead(firstAdded);
            flpPlaylist.ScrollControlIntoView(firstAdded);
            MarkDirty();
            UpdateTransportState();
        }
    }

    /// <summary>
    /// Tries plain text formats before the URL formats and returns the links from the first format
    /// that yields any, or an empty list. Errors while reading one format are swallowed and the
    /// next format is tried.
    /// </summary>
    private static List<string> YouTubeLinksIn(IDataObject data)
    {
        foreach (string format in new[] { DataFormats.UnicodeText, DataFormats.Text, "UniformResourceLocatorW", "UniformResourceLocator" })
        {
            try
            {
                if (!data.GetDataPresent(format)) continue;
                object raw = data.GetData(format);
                string text = raw as string;
                // Some sources supply these formats as a MemoryStream of bytes instead of a
                // string; formats ending in "W" are decoded as UTF-16 (Encoding.Unicode), the
                // others as ASCII.
                if (text == null && raw is System.IO.MemoryStream ms)
                {
                    byte[] bytes = ms.ToArray();
                    text = format.EndsWith("W") ? System.Text.Encoding.Unicode.GetString(bytes) : System.Text.Encoding.ASCII.GetString(bytes);
                }
                var links = YouTubeLinks.FindLinks(text);
                if (links.Count > 0) return links;
            }
            catch { }
        }
        return new List<string>();
    }

    // -----------------------------------------------------------------
    // Actions
    // -----------------------------------------------------------------

    private void InsertEmptyCue(int insertAt)
    {
        if (!DesignerOnly()) return;
        // "Empty cue" is also the name AssignFileToRow treats as a default it may replace with the
        // file name.
        CueItem item = CueItem.CreateEmpty("Empty cue");
        ApplyDefaults(item, false);
        CueRow row = AddRow(item, insertAt);
        RenumberRows();
        SizeRows();
        if (_playheadRow == null) SetPlayhead(row);
        flpPlaylist.ScrollControlIntoView(row);
        MarkDirty();
    }

    /// <summary>
    /// Passes -1 as the insert position; the context-menu variant passes the clicked row's child
    /// index instead.
    /// </summary>
    private void btnAddEmpty_Click(object sender, EventArgs e) => InsertEmptyCue(-1);

    private async void AssignFileToRow(CueRow row, string fileName)
    {
        if (!DesignerOnly()) return;
        if (MediaImport.IsVideo(fileName) && !Features.VideoImport)
        {
            EditionUi.ShowLocked(this, "Video import", Edition.Pro);
            return;
        }

        // The cue's editor is closed before its file changes underneath it.
        CloseEditor(row.Cue);
        // Both flags are read before AssignFile runs, since assigning the file changes the cue's
        // state.
        bool wasMissing = row.Cue.IsMissing;
        bool hadDefaultName = string.IsNullOrWhiteSpace(row.Cue.DisplayName) || row.Cue.DisplayName == "Empty cue";
        try
        {
            // Video files: the audio is extracted off the UI thread.
            if (MediaImport.IsVideo(fileName))
                SetBusy("Extracting the audio from " + Path.GetFileName(fileName) + "…");
            // PrepareAsync returns the path that is actually assigned; the busy message is only
            // shown for video files.
            string resolved = await MediaImport.PrepareAsync(fileName);
            SetBusy(null);
            // The row may have been removed while the file was being prepared.
            if (row.IsDisposed) return;
            row.Cue.AssignFile(resolved, wasMissing);
            bool? answer = null;
            // A relinked missing file keeps its existing routing, so the multichannel question is
            // only asked for a new assignment. With no earlier answer and moreFiles false, the
            // dialog shows no "do the same" checkbox.
            if (!wasMissing) HandleMultichannel(row.Cue, moreFiles: false, choice: ref answer);
        }
        catch (Exception ex)
        {
            // Cleared again here because PrepareAsync can throw before the SetBusy(null) after it
            // runs.
            SetBusy(null);
            StageMessageBox.Show(this, $"Couldn't open \"{Path.GetFileName(fileName)}\":{"\r\n"}{ex.Message}",
                "Assign file", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Only a blank or default-named cue that was not a relink takes the file name: "Empty cue"
        // given "Intro.wav" becomes "Intro".
        if (hadDefaultName && !wasMissing) row.Cue.DisplayName = Path.GetFileNameWithoutExtension(fileName);
        row.RefreshFromCue();
        MarkDirty();
        UpdateTransportState();
    }

    // -----------------------------------------------------------------
    // Multichannel audio (5.1 / 7.1): play it as recorded across the surround bus, or fold it to
    // stereo and treat it as anything else.
    // -----------------------------------------------------------------

    /// A file with more than two channels. Unless they've been asked before, ask. No-op on plain
    /// stereo and mono files.
    private void HandleMultichannel(CueItem item, bool moreFiles, ref bool? choice)
    {
        if (item == null || item.IsEmpty || item.Channels <= 2) return;
        // Without the multichannel feature, Native routing is demoted to Pair and no question is
        // asked.
        if (!Features.Multichannel) { if (item.Routing != null && item.Routing.Mode == RoutingMode.Native) item.Routing.Mode = RoutingMode.Pair; return; }
        bool multichannel;
        // choice carries one answer across a batch of files: null means ask, and once the user
        // ticks the checkbox the answer is stored so later calls reuse it. Adding three 5.1 files
        // and ticking it on the first, the other two are not asked.
        if (choice.HasValue)
        {
            multichannel = choice.Value;
        }
        else
        {
            bool applyRest = false;
            multichannel = AskMultichannel(item, moreFiles, ref applyRest);
            if (applyRest) choice = multichannel;
        }
        // Routing is created on demand. Choosing native also resets Channel to 0; downmixing only
        // changes the mode when it was Native and leaves any other mode as it was.
        item.Routing ??= new CueRouting();
        if (multichannel) { item.Routing.Mode = RoutingMode.Native; item.Routing.Channel = 0; }
        else if (item.Routing.Mode == RoutingMode.Native) item.Routing.Mode = RoutingMode.Pair;
    }

    /// Ask how a multichannel file should be played.
    private bool AskMultichannel(CueItem item, bool moreFiles, ref bool applyToRest)
    {
        string layout = ChannelLayouts.FormatName(item.Channels);
        // Defaults follow the current output: with a surround layout "as recorded" is the default,
        // with stereo output the downmix is. Downmix is also the cancel choice, so dismissing the
        // dialog downmixes.
        bool can = Speakers.ActiveLayout != SpeakerLayout.Stereo;
        var asRecorded = new DialogChoice("native", "Play as recorded (" + layout + ", multichannel)",
            ChoiceStyle.Normal)
        {
            Detail = "Each channel on its own speaker: center, LFE (sub) and surrounds. Fades, volume and "
                   + "volume keyframes apply; pan and effects don't." + (can ? "" : "\r\nYour output is stereo now, so it's folded to stereo until you pick 5.1 / 7.1 in Settings → Audio."),
            IsDefault = can,
        };
        var asStereo = new DialogChoice("downmix", "Downmix to stereo", ChoiceStyle.Normal)
        {
            Detail = "Fold every channel into stereo (center and surrounds at -3 dB, LFE left out). " +
                     "Then it's a normal cue: pan, effects, keyframes, and on a surround system the " +
                     "speaker pair or surround panner.",
            IsDefault = !can, IsCancel = true,
        };
        var answer = StageDialog.Ask(this, "Multichannel audio",
            $"\"{item.DisplayName}\" is {layout} audio ({item.Channels} channels)",
            "How should VellaVia play it? You can change this later on the cue editor's Output tab.",
            DialogTone.Question,
            new[] { asRecorded, asStereo },
            moreFiles ? "Do the same for the other multichannel files I'm adding" : null);
        // The checkbox is only offered when more files follow, so its state only counts then.
        applyToRest = moreFiles && answer.Checked;
        // Any key other than "native", cancel included, means downmix.
        return answer.Key == "native";
    }

    // -----------------------------------------------------------------
    // Duplicating and removing cues
    // -----------------------------------------------------------------

    private void DuplicateRow(CueRow row)
    {
        if (!DesignerOnly()) return;
        if (row == null || row.IsDisposed) return;
        // The clone gets a new id, "(copy)" appended to its name and every trigger disabled, and
        // it is added with -1 like the Add buttons rather than at the original's position.
        CueItem copy = row.Cue.Clone();
        // "N" formats the GUID as 32 hex digits without hyphens.
        copy.CueId = Guid.NewGuid().ToString("N");
        copy.DisplayName = row.Cue.DisplayName + " (copy)";
        copy.Triggers.DisableAll();
        CueRow added = AddRow(copy, -1);
        RenumberRows();
        SizeRows();
        if (_playheadRow == null) SetPlayhead(added);
        flpPlaylist.ScrollControlIntoView(added);
        MarkDirty();
        UpdateTransportState();
    }

    private void ConfirmRemoveRow(CueRow row)
    {
        if (!DesignerOnly()) return;
        if (row == null || row.IsDisposed) return;
        // Containers get a three-way question: keep their cues by ungrouping, remove everything,
        // or cancel, which is the default.
        if (row.Cue.IsContainer)
        {
            List<CueRow> children = ChildrenOf(row);
            // For example 1 child gives "It holds 1 cue.", 4 give "It holds 4 cues."
            string contents = children.Count != 0
                ? $"It holds {children.Count} cue{(children.Count == 1 ? "" : "s")}."
                : "It has no cues inside.";
            var answer = StageDialog.Ask(this, "Remove container",
                "Remove the container \"" + row.Cue.DisplayName + "\"?",
                contents + "  (Ctrl+Z undoes this.)",
                DialogTone.Warning,
                new[]
                {
                    new DialogChoice("keep", "Remove it, keep its cues", ChoiceStyle.Go),
                    new DialogChoice("all", "Remove it and its cues", ChoiceStyle.Danger),
                    new DialogChoice("cancel", "Cancel", ChoiceStyle.Cancel) { IsCancel = true, IsDefault = true },
                },
                null);
            if (answer.Key == "keep") { Ungroup(row); return; }
            if (answer.Key == "all")
            {
                // Children are removed without renumbering; the final RemoveRow on the container
                // renumbers the list once.
                foreach (CueRow child in children) RemoveRowNoRenumber(child);
                RemoveRow(row);
            }
            return;
        }
        // A cue with an active voice in the engine gets an extra warning; RemoveRow stops it.
        bool playing = _engine.ActiveVoices.Any(v => v.Cue == row.Cue);
        string message = $"Remove cue {row.Number}  \"{row.Cue.DisplayName}\"  from the cue list?"
                         + (playing ? "\r\n\r\nIt's playing now and will be stopped." : "")
                         + "\r\n\r\n(Ctrl+Z undoes this.)";
        // Button2 makes No the default, so pressing Enter does not remove the cue.
        if (StageMessageBox.Show(this, message, "Remove cue", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        RemoveRow(row);
    }

    /// <summary>
    /// Removal order matters: pending follows are cancelled and the cue stopped and its editor
    /// closed before the row leaves the panel. The playhead moves to the next row, or the previous
    /// one when the last row is removed, or null for the only row: with A, B, C and the playhead on
    /// C, removing C moves it to B.
    /// </summary>
    private void RemoveRow(CueRow row)
    {
        if (row.IsDisposed) return;
        CancelFollowsFrom(row);
        _engine.StopCue(row.Cue);
        CloseEditor(row.Cue);
        if (_playheadRow == row)
        {
            List<CueRow> rows = GetRows();
            int index = rows.IndexOf(row);
            CueRow next = null;
            if (index + 1 < rows.Count) next = rows[index + 1];
            else if (index > 0) next = rows[index - 1];
            _playheadRow = next;
        }
        // The row leaves the panel and the selection before it is disposed, so neither keeps a
        // disposed control.
        flpPlaylist.Controls.Remove(row);
        _selection.Remove(row);
        row.Dispose();
        // Applies the playhead chosen above, which may be null or unchanged when another row held
        // it.
        SetPlayhead(_playheadRow);
        RenumberRows();
        UpdateSelectionMarks();
        flpPlaylist.Invalidate();
        MarkDirty();
    }

    private void btnAddFiles_Click(object sender, EventArgs e)
    {
        // The files chosen are appended, since -1 is passed as the insert position.
        dlgAddAudio.Multiselect = true;
        if (dlgAddAudio.ShowDialog(this) == DialogResult.OK)
            AddFiles(dlgAddAudio.FileNames, -1);
    }

    // -----------------------------------------------------------------
    // Empty list hint
    // -----------------------------------------------------------------

    private void flpPlaylist_Paint(object sender, PaintEventArgs e)
    {
        // The hint is painted only while the panel has no controls and _listEnd is null.
        if (_listEnd != null || flpPlaylist.Controls.Count > 0) return;
        Graphics g = e.Graphics;
        Rectangle area = flpPlaylist.ClientRectangle;
        const string hint = "Drop audio or video files here, or paste / drop a YouTube link (Ctrl+V)\r\nor click  Add Files  or  Empty Cue";
        const TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;
        // The text box leaves 20 scaled units on each side; Math.Max keeps the measuring width at
        // least 1 on a very narrow panel.
        int textWidth = Math.Max(1, area.Width - LogicalToDeviceUnits(40));
        Size textSize = TextRenderer.MeasureText(g, hint, Theme.RowFont, new Size(textWidth, 0), flags);
        Bitmap mark = Program.AppMark;
        int markWidth = 0;
        int markHeight = 0;
        if (mark != null)
        {
            // The mark is the smaller of 300 scaled units and half the panel width, with height
            // from the image's aspect ratio: on a 600 px panel at 96 DPI a 400×200 image becomes
            // 300×150.
            markWidth = Math.Min(LogicalToDeviceUnits(300), (int)Math.Round(area.Width * 0.5));
            markHeight = (int)Math.Round((double)(markWidth * mark.Height) / mark.Width);
            // The mark may take at most 60% of the height left after the text; when capped, the
            // width is recomputed from the new height to keep the aspect ratio, and Math.Max stops
            // a panel shorter than the text giving a negative height.
            int maxHeight = (int)Math.Round((area.Height - textSize.Height) * 0.6);
            if (markHeight > maxHeight)
            {
                markHeight = Math.Max(0, maxHeight);
                markWidth = (int)Math.Round((double)(markHeight * mark.Width) / mark.Height);
            }
        }
        int gap = markHeight > 0 ? LogicalToDeviceUnits(28) : 0;
        // Centres the whole block of mark, gap and text vertically.
        int top = area.Top + (area.Height - markHeight - gap - textSize.Height) / 2;
        // A mark 24 scaled units tall or less is not drawn, and the text is centred on its own.
        if (markHeight > LogicalToDeviceUnits(24))
        {
            // Matrix33 scales alpha, so the mark is drawn at 26% opacity.
            var faded = new ColorMatrix { Matrix33 = 0.26f };
            using var attributes = new ImageAttributes();
            attributes.SetColorMatrix(faded);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(mark, new Rectangle(area.Left + (area.Width - markWidth) / 2, top, markWidth, markHeight),
                0, 0, mark.Width, mark.Height, GraphicsUnit.Pixel, attributes);
        }
        else
        {
            gap = 0;
            markHeight = 0;
            top = area.Top + (area.Height - textSize.Height) / 2;
        }
        // The 20-unit left offset matches the 40 units taken from the width when measuring, so the
        // text stays centred.
        TextRenderer.DrawText(g, hint, Theme.RowFont,
            new Rectangle(area.Left + LogicalToDeviceUnits(20), top + markHeight + gap, textWidth, textSize.Height),
            Theme.TextDim, flags);
    }

    // -----------------------------------------------------------------
    // Cue context menu
    // -----------------------------------------------------------------

    private CueRow MenuRow() => cmsCue.SourceControl as CueRow;

    /// <summary>
    /// The menu is cancelled unless opened from a CueRow. Right-clicking an unselected row makes it
    /// the only selection; with several selected, labels get a count suffix and no play mode is
    /// ticked. Users who are not designers see only Set Next and Rehearsal.
    /// </summary>
    private void cmsCue_Opening(object sender, CancelEventArgs e)
    {
        CueRow row = MenuRow();
        if (row == null) { e.Cancel = true; return; }
        mnuCueToggleEnabled.Text = row.Cue.Disabled ? "Enable" : "Disable";
        ShowExportLock(mnuCueExport, mnuCueConvert);
        if (!_selection.Contains(row))
        {
            _selection.Clear();
            _selection.Add(row);
            UpdateSelectionMarks();
        }
        bool several = _selection.Count > 1;
        string suffix = several ? $"  ({_selection.Count} cues)" : "";
        mnuCueMode.Text = "Play mode" + suffix;
        mnuCueBehavior.Text = "When this cue starts" + suffix;
        ShowBehaviorTicks(_selection.ToList());
        mnuCueSetNext.Text = "SET AS NEXT CUE" + suffix;
        mnuSetNextOnce.ToolTipText = several ? "Only one cue can be next. Use Permanently to move the selected cues up together." : "";
        foreach (ToolStripItem entry in mnuCueMode.DropDownItems)
        {
            if (entry is ToolStripMenuItem modeItem)
                modeItem.Checked = !several && mnuCueMode.DropDownItems.IndexOf(entry) == CueModeNames.IndexOf(row.Cue.Mode);
        }
        bool designer = Access.IsDesigner;
        foreach (ToolStripItem entry in cmsCue.Items)
            entry.Visible = designer || entry == mnuCueSetNext || entry == mnuCueRehearsal;
        mnuSetNextPermanent.Visible = designer;
        mnuSetNextOnce.Enabled = !row.Cue.Disabled && !several;
        // Permanent stays enabled for a multi-selection even when the clicked cue is disabled;
        // Once needs a single enabled cue.
        mnuSetNextPermanent.Enabled = several || !row.Cue.Disabled;
    }

    private void ShowExportLock(params ToolStripMenuItem[] items)
    {
        foreach (ToolStripMenuItem item in items)
        {
            // Without the export feature each item is disabled and its tooltip names the locked
            // feature.
            item.Enabled = Features.Export;
            item.ToolTipText = Features.Export ? "" : Features.LockedText("Render and Convert", Edition.Pro);
        }
    }

    private void mnuCueEdit_Click(object sender, EventArgs e)
    {
        CueRow row = MenuRow();
        if (row != null) OpenRowEditor(row);
    }

    /// <summary>
    /// Adds four items per ExportFormat: render and convert, each for a cue row and for a hit
    /// button. Each handler looks up the row or hit that opened the menu at click time, so one set
    /// of items serves every row; each call adds another full set.
    /// </summary>
    private void BuildExportMenus()
    {
        foreach (ExportFormat format in Enum.GetValues(typeof(ExportFormat)))
        {
            ExportFormat chosen = format;

            var cueRender = new ToolStripMenuItem(CueExport.Describe(format));
            cueRender.Click += (s, a) =>
            {
                CueRow row = MenuRow();
                if (row != null) ExportCue(row.Cue, chosen, false);
            };
            mnuCueExport.DropDownItems.Add(cueRender);

            var hitRender = new ToolStripMenuItem(CueExport.Describe(format));
            hitRender.Click += (s, a) =>
            {
                HitButton hit = MenuHit();
                if (hit != null) ExportCue(hit.Item, chosen, false);
            };
            mnuExportHit.DropDownItems.Add(hitRender);

            var cueConvert = new ToolStripMenuItem(CueExport.Describe(format));
            cueConvert.Click += (s, a) =>
            {
                CueRow row = MenuRow();
                if (row != null) ExportCue(row.Cue, chosen, true);
            };
            mnuCueConvert.DropDownItems.Add(cueConvert);

            var hitConvert = new ToolStripMenuItem(CueExport.Describe(format));
            hitConvert.Click += (s, a) =>
            {
                HitButton hit = MenuHit();
                if (hit != null) ExportCue(hit.Item, chosen, true);
            };
            mnuConvertHit.DropDownItems.Add(hitConvert);
        }
    }

    private async void ExportCue(CueItem item, ExportFormat format, bool convert = false)
    {
        if (!DesignerOnly()) return;
        if (!Features.Export) { EditionUi.ShowLocked(this, "Render and Convert", Edition.Pro); return; }
        if (item.IsEmpty)
        {
            StageMessageBox.Show(this, item.IsYouTube ? "YouTube cues can't be saved as audio files." : "This cue has no audio file.",
                convert ? "Convert" : "Render", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Convert always runs at 100%; render uses the cue's own speed, and a speed other than
        // 100% needs confirmation first. At 85% the busy text ends with " at 85% speed".
        double speedPct = convert ? 100d : CueExport.SpeedPctFor(item);
        // An item with no playlist row is treated as a hit button.
        bool isHit = FindRow(item) == null;
        if (speedPct != 100d && !CueExport.ConfirmSpeedRender(this, item, isHit)) return;
        string atSpeed = speedPct != 100d ? " at " + speedPct.ToString("0") + "% speed" : "";
        SetBusy($"{(convert ? "Converting" : "Rendering")} \"{item.DisplayName}\" to {CueExport.Describe(format)}{atSpeed}…");
        try
        {
            string output = convert
                ? await CueExport.ConvertAsync(item, format)
                : await CueExport.ExportAsync(item, format);
            SetBusy(null);
            if (IsDisposed) return;
            if (speedPct != 100d)
            {
                // Renders at a changed speed are added as new cues without asking; others are
                // added only if the user agrees.
                AddRenderedCue(item, CueExport.RenderedName(item.DisplayName, speedPct), output);
                FlashStatus($"Rendered at {speedPct:0}% speed and added: {CueExport.RenderedName(item.DisplayName, speedPct)}");
                return;
            }
            if (CueExport.AskToAdd(this, output, isHit, convert))
                AddRenderedCue(item, convert ? CueExport.ConvertedName(item.DisplayName, format) : CueExport.RenderedName(item.DisplayName, 100d), output);
        }
        catch (Exception ex)
        {
            SetBusy(null);
            StageMessageBox.Show(this, "Couldn't " + (convert ? "convert" : "render") + ":\r\n" + ex.Message,
                convert ? "Convert" : "Render", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    public void AddRenderedCue(CueItem original, string newName, string file)
    {
        // Does nothing when the form is gone or the output file does not exist.
        if (IsDisposed || !File.Exists(file)) return;
        var item = new CueItem(file) { DisplayName = newName, Notes = original.Notes ?? "" };
        CueRow originalRow = FindRow(original);
        HitButton originalHit = hitGrid.Hits.FirstOrDefault(b => b.Item == original);
        // An item that exists only as a hit button gets a hit with the same colours and grid size
        // on the same page, clamped to the pages that exist: page 5 with 3 pages goes to page 2.
        if (originalRow == null && originalHit != null)
        {
            item.HitBackColor = original.HitBackColor;
            item.HitTextColor = original.HitTextColor;
            item.GridW = original.GridW;
            item.GridH = original.GridH;
            AddHitButton(item, Math.Max(0, Math.Min(original.HitPage, _hitPages.Count - 1)));
            hitGrid.LayoutHits();
            MarkDirty();
            return;
        }
        // Otherwise the new row goes right after the original row, or -1 when the original has no
        // row.
        int insertAt = originalRow == null ? -1 : flpPlaylist.Controls.GetChildIndex(originalRow) + 1;
        CueRow row = AddRow(item, insertAt);
        RenumberRows();
        SizeRows();
        if (_playheadRow == null) SetPlayhead(row);
        flpPlaylist.ScrollControlIntoView(row);
        MarkDirty();
        UpdateTransportState();
    }

    private void mnuCueRename_Click(object sender, EventArgs e)
    {
        if (!DesignerOnly()) return;
        CueRow row = MenuRow();
        if (row == null) return;
        string name = InputDialog.Show("Cue name:", "Rename cue", row.Cue.DisplayName);
        // Cancel, a blank name or an unchanged trimmed name leaves the cue as it was.
        if (name == null || name.Trim().Length == 0 || name.Trim() == row.Cue.DisplayName) return;
        row.Cue.DisplayName = name.Trim();
        row.RefreshFromCue();
        MarkDirty();
        UpdateStatusLine();
    }

    private void mnuCueDuplicate_Click(object sender, EventArgs e) => DuplicateRow(MenuRow());

    private void mnuCueToggleEnabled_Click(object sender, EventArgs e)
    {
        if (!DesignerOnly()) return;
        CueRow row = MenuRow();
        if (row == null) return;
        row.Cue.Disabled = !row.Cue.Disabled;
        // Disabling a cue cancels follows from it; enabling it again does not restore them.
        if (row.Cue.Disabled) CancelFollowsFrom(row);
        row.RefreshFromCue();
        MarkDirty();
        UpdateTransportState();
    }

    private void mnuCueInsertEmpty_Click(object sender, EventArgs e)
    {
        if (!DesignerOnly()) return;
        CueRow row = MenuRow();
        if (row != null) InsertEmptyCue(flpPlaylist.Controls.GetChildIndex(row));
    }

    private void mnuCueRemove_Click(object sender, EventArgs e)
    {
        if (!DesignerOnly()) return;
        CueRow row = MenuRow();
        if (row == null) return;
        // BeginInvoke runs the removal later on the UI thread, after this click handler returns,
        // instead of opening dialogs from inside it.
        if (_selection.Count > 1 && _selection.Contains(row))
        {
            BeginInvoke(new MethodInvoker(RemoveSelectedCues));
            return;
        }
        BeginInvoke(new MethodInvoker(() => ConfirmRemoveRow(row)));
    }

    /// <summary>
    /// Asks about each selected cue in list order, offering Remove, Keep this one, Remove all N
    /// (only while more than one is left) and Stop as the default; at the second of four, N is 3.
    /// After "Remove all", plain cues go without asking but containers still get their own dialog.
    /// </summary>
    private void RemoveSelectedCues()
    {
        if (!DesignerOnly()) return;
        List<CueRow> rows = GetRows();
        List<CueRow> chosen = _selection.Where(r => !r.IsDisposed).OrderBy(r => rows.IndexOf(r)).ToList();
        bool removeAll = false;
        for (int i = 0; i < chosen.Count; i++)
        {
            CueRow row = chosen[i];
            // An earlier container removal can already have disposed rows further down the list.
            if (row.IsDisposed) continue;
            if (row.Cue.IsContainer || removeAll)
            {
                if (row.Cue.IsContainer) ConfirmRemoveRow(row);
                else RemoveRow(row);
                continue;
            }
            bool playing = _engine.ActiveVoices.Any(v => v.Cue == row.Cue);
            int left = chosen.Count - i;
            var choices = new List<DialogChoice>
            {
                new DialogChoice("yes", "Remove", ChoiceStyle.Danger),
                new DialogChoice("skip", "Keep this one", ChoiceStyle.Normal),
            };
            if (left > 1) choices.Add(new DialogChoice("all", $"Remove all {left}", ChoiceStyle.Danger));
            choices.Add(new DialogChoice("cancel", "Stop", ChoiceStyle.Cancel) { IsCancel = true, IsDefault = true });
            var answer = StageDialog.Ask(this, "Remove cues",
                $"Remove cue {row.Number}  \"{row.Cue.DisplayName}\"?",
                $"{i + 1} of {chosen.Count} selected." + (playing ? "  It's playing now and will be stopped." : "") + "  (Ctrl+Z undoes this.)",
                DialogTone.Question, choices.ToArray(), null);
            if (answer.Key == "cancel") break;
            if (answer.Key == "skip") continue;
            if (answer.Key == "all") removeAll = true;
            RemoveRow(row);
        }
    }

    private List<CueItem> AllCueItems()
    {
        List<CueItem> items = GetRows().Select(r => r.Cue).ToList();
        // Hit buttons contribute their Tag cast to CueItem, after the playlist rows.
        items.AddRange(GetHitButtons().Select(b => (CueItem)b.Tag));
        return items;
    }

    /// <summary>
    /// Counts missing files across playlist rows and hit buttons together.
    /// </summary>
    private int MissingCount() => AllCueItems().Count(c => c.IsMissing);
}
