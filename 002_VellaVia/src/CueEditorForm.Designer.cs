using System;
using System.Windows.Forms;
namespace VellaVia;
partial class CueEditorForm
{
        private void trkOutLfe_Scroll(object sender, EventArgs e) { if (_outSyncing) return; _working.Routing.LfeLevel = trkOutLfe!.Value / 100.0; UpdateOutputControls(); }
        private void chkOutCenter_CheckedChanged(object sender, EventArgs e) { if (_outSyncing) return; _working.Routing.UseCenter = chkOutCenter!.Checked; UpdateOutputControls(); }
        private void panOut_PositionChanged(object sender, EventArgs e) => UpdateOutputControls();
        private void btnOutFront_Click(object sender, EventArgs e) => panOut!.SetPosition(0, 1);
        private void btnOutMiddle_Click(object sender, EventArgs e) => panOut!.SetPosition(0, 0);

    /// <summary>Fills both split-button drop-downs from the same format list.
    /// Render entries export the cue; Convert entries convert it.</summary>
    private void BuildExportMenu()
    {
        foreach (ExportFormat format in System.Enum.GetValues(typeof(ExportFormat)))
        {
            var f = format;
            var render = new ToolStripMenuItem(CueExport.Describe(format));
            render.Click += (_, _) => ExportWorking(f, convert: false);
            cmsExport!.Items.Add(render);

            var convert = new ToolStripMenuItem(CueExport.Describe(format));
            convert.Click += (_, _) => ExportWorking(f, convert: true);
            cmsConvert!.Items.Add(convert);
        }
    }

    /// <summary>Called with (filePath, displayName) when the user asks to add a
    /// render to the current playlist.</summary>
    public Action<string, string>? AddRendered { get; set; }

    private void btnRender_Click(object sender, EventArgs e)
    {
        var b = (Button)sender;
        cmsExport!.Show(b, new System.Drawing.Point(0, b.Height));
    }

    private void btnConvert_Click(object sender, EventArgs e) =>
        cmsConvert!.Show(btnConvert!, new System.Drawing.Point(0, btnConvert!.Height));

    /// <summary>One gate for all three split-buttons. While rendering, the busy
    /// button shows the action in progress - Rendering… for a Render,
    /// Converting… for a Convert - and the others read their usual label.</summary>
    private void SetRenderButtons(bool busy, bool converting = false)
    {
        _rendering = busy;
        foreach (var b in new[] { btnRenderAudio, btnRenderFx, btnConvert })
        {
            var btn = b!;
            bool isConvert = ReferenceEquals(btn, btnConvert);
            btn.Text = busy && isConvert == converting
                ? isConvert ? "Converting…" : "Rendering…"
                : isConvert ? ConvertText : RenderText;
            btn.Enabled = !busy && !_working.IsEmpty && Features.Export;
        }
        if (_working.IsYouTube) btnRenderFx!.Enabled = false;
    }

    private async void ExportWorking(ExportFormat format, bool convert)
    {
        string verb = convert ? "Convert" : "Render";
        if (_working.IsEmpty)
        {
            StageMessageBox.Show(this, _working.IsYouTube
                    ? "YouTube cues can't be saved as audio files."
                    : "This cue has no audio file.", verb);
            return;
        }
        if (_rendering) return;
        var snapshot = _working.Clone();
        string typed = txtName!.Text.Trim();
        if (typed.Length > 0) snapshot.DisplayName = typed;

        double speedPct = convert ? 100 : CueExport.SpeedPctFor(snapshot);
        if (speedPct != 100 && !CueExport.ConfirmSpeedRender(this, snapshot, _isQuickHit)) return;

        SetRenderButtons(busy: true, converting: convert);
        try
        {
            string path = convert ? await CueExport.ConvertAsync(snapshot, format)
                                  : await CueExport.ExportAsync(snapshot, format);
            if (IsDisposed) return;
            SetRenderButtons(busy: false);
            if (speedPct != 100)
            {
                // A render bakes the speed change in; it was confirmed above,
                // so it is added without asking again.
                AddRendered?.Invoke(path, CueExport.RenderedName(snapshot.DisplayName, speedPct));
            }
            else if (CueExport.AskToAdd(this, path, _isQuickHit, convert))
                AddRendered?.Invoke(path, convert
                    ? CueExport.ConvertedName(snapshot.DisplayName, format)
                    : CueExport.RenderedName(snapshot.DisplayName, 100));
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
                StageMessageBox.Show(this, $"Couldn't {verb.ToLowerInvariant()}:\r\n{ex.Message}", verb,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            if (!IsDisposed) SetRenderButtons(busy: false);
        }
    }

    private void btnCancel_Click(object sender, EventArgs e)
    {
        // The revert happens in OnFormClosed, driven by _committed.
        Close();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        if (!_committed && (Target.VolumeDb != _originalVolumeDb || Target.Pan != _originalPan))
        {
            Target.VolumeDb = _originalVolumeDb;
            Target.Pan = _originalPan;
            LiveChanged?.Invoke(this, EventArgs.Empty);
        }
        tmrPreview!.Stop();
        if (_midi != null) _midi.NoteOn -= Midi_NoteOn;
        if (_artNet != null) _artNet.ChannelChanged -= ArtNet_ChannelChanged;
        if (_tc != null) _tc.TimecodeReceived -= Timecode_Received;
        _previewEngine.Dispose();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        try
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
        }
        finally
        {
            base.Dispose(disposing);
        }
    }
}
