/*
 * Shows and edits the working cue's effect chain. LoadEffectsTab hands the chain to the rack, and
 * each rack selection runs ShowSelectedEffect, which lays out the EQ curve and parameter panel and
 * fills the preset combo and power keyframe list for that effect. Edits are made on the
 * EffectSettings the rack reports as selected, after which the rack, curve and parameter panel are
 * refreshed or repainted. The _fxSyncing flag is raised whenever code itself sets the bypass box
 * or the preset combo, so their change handlers apply or clear nothing during those updates.
 */
namespace VellaVia;

public partial class CueEditorForm
{
    // ----- effects ---------------------------------------------------------------------------------

    // load the cue's effect chain into the rack and set up the hints
    private void LoadEffectsTab()
    {
        _working.Effects.Repair();
        fxRack.SetEffects(_working.Effects.All, _working.Effects.BypassAll);
        // Raised so that setting Checked here does not run chkBypassAll_CheckedChanged, which
        // would write the flag back and hand the chain to the rack a second time.
        _fxSyncing = true;
        chkBypassAll.Checked = _working.Effects.BypassAll;
        _fxSyncing = false;
        ShowSelectedEffect();
        // For a YouTube cue every direct child of the tab except the hint is disabled, and the
        // preview and render buttons are disabled by name as well.
        if (_working.IsYouTube)
        {
            foreach (Control c in tabEffects.Controls)
                if (c != lblFxHint) c.Enabled = false;
            btnFxPreview.Enabled = false;
            btnRenderFx.Enabled = false;
            lblFxHint.Text = "Effects don't apply to YouTube cues: their sound plays in YouTube's own player.";
        }
    }

    // show the selected rack effect, its sliders, graph and keyframes
    private void ShowSelectedEffect()
    {
        EffectSettings? fx = fxRack.SelectedEffect;
        if (fx == null) return;
        lblFxTitle.Text = fx.Title;
        bool eqHost = fx is ParamEqSettings || fx is GraphicEqSettings;     // the curve view serves both EQs
        eqCurve.Visible = eqHost;
        eqCurve.Effect = eqHost ? fx : null;
        // With an EQ the parameter panel starts 4 logical units below the curve; without one it
        // moves up to the curve's top and takes its place. Either way it stops 4 units above the
        // keyframe group, and LogicalToDeviceUnits scales those gaps for DPI.
        int curveBottom = eqHost ? eqCurve.Bottom + LogicalToDeviceUnits(4) : eqCurve.Top;
        fxParams.Bounds = new Rectangle(eqCurve.Left, curveBottom, eqCurve.Width,
                                        grpFxKeys.Top - curveBottom - LogicalToDeviceUnits(4));
        fxParams.ShowEffect(fx);
        FillPresets(fx, null);
        FillEffectKeys(fx);
        // The keyframe time limit is the duration rounded up, with a minimum of 1: a 12.3 s cue
        // allows keys up to 13 s.
        nudFxKeyTime.Maximum = (decimal)Math.Max(1, Math.Ceiling(DurationSec));
    }

    // fill the preset combo: built-ins, then the user's own ("★"), remembering the pick by name
    private void FillPresets(EffectSettings fx, string? selectName)
    {
        _fxSyncing = true;
        try
        {
            // Combo item 0 is the placeholder, so combo index k maps to _presetList[k - 1], with
            // built-ins listed before user presets.
            _presetList.Clear();
            _presetList.AddRange(EffectPresets.BuiltIn(fx.Kind));
            _presetList.AddRange(EffectPresets.User(fx.Kind));
            cboFxPreset.Items.Clear();
            cboFxPreset.Items.Add("Presets…");
            int select = 0;
            foreach (EffectPreset p in _presetList)
            {
                cboFxPreset.Items.Add(p.IsUser ? "★ " + p.Name : p.Name);
                // Only a user preset can be reselected by name, so saving "Warm" lands on "★
                // Warm". A null name or no match stays on the placeholder.
                if (selectName != null && p.IsUser && p.Name == selectName) select = cboFxPreset.Items.Count - 1;
            }
            cboFxPreset.SelectedIndex = select;
            // Deleting is offered only when the selected entry is a user preset.
            btnFxDeletePreset.Enabled = select > 0 && _presetList[select - 1].IsUser;
        }
        finally { _fxSyncing = false; }
    }

    private void cboFxPreset_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // The placeholder, or a change made by code, applies nothing and leaves delete disabled.
        if (_fxSyncing || cboFxPreset.SelectedIndex <= 0) { btnFxDeletePreset.Enabled = false; return; }
        EffectPreset p = _presetList[cboFxPreset.SelectedIndex - 1];
        // The combo can keep its items after the rack selection clears, so a pick then applies nothing.
        EffectSettings? fx = fxRack.SelectedEffect;
        if (fx == null) return;
        fx.ApplyValues(p.Values);
        fxParams.RefreshValues();
        eqCurve.Invalidate();
        btnFxDeletePreset.Enabled = p.IsUser;
    }

    private void btnFxSavePreset_Click(object? sender, EventArgs e)
    {
        EffectSettings? fx = fxRack.SelectedEffect;
        if (fx == null) return;
        string? name = InputDialog.Show("Name for this " + fx.Title + " preset:", "Save preset");
        // Cancel or a blank name saves nothing. The name is stored trimmed, and the same trimmed
        // name is used to reselect it afterwards.
        if (name == null || name.Trim().Length == 0) return;
        EffectPresets.SaveUserPreset(fx.Kind, name.Trim(), fx.GetValues());
        FillPresets(fx, name.Trim());
    }

    private void btnFxDeletePreset_Click(object? sender, EventArgs e)
    {
        EffectSettings? fx = fxRack.SelectedEffect;
        if (fx == null || cboFxPreset.SelectedIndex <= 0) return;
        EffectPreset p = _presetList[cboFxPreset.SelectedIndex - 1];
        if (!p.IsUser) return;
        // Button2 is the default, so pressing Enter answers No.
        if (StageMessageBox.Show(this, "Delete the preset \"" + p.Name + "\"?", "Delete preset",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        EffectPresets.DeleteUserPreset(fx.Kind, p.Name);
        // Refilling with no name returns the combo to the placeholder.
        FillPresets(fx, null);
    }

    private void eqCurve_ValuesChanged(object? sender, EventArgs e)
    {
        fxParams.RefreshValues();
        fxRack.Invalidate();
        // Curve edits go through the same path as slider edits, so the preset combo is reset for
        // them too.
        fxParams_ValueChanged(sender, e);
    }

    private void fxParams_ValueChanged(object? sender, EventArgs e)
    {
        eqCurve.Invalidate();
        // The reset runs under _fxSyncing so the combo's handler does not act on it.
        _fxSyncing = true;
        cboFxPreset.SelectedIndex = 0;          // an edit has diverged from any preset
        btnFxDeletePreset.Enabled = false;
        _fxSyncing = false;
    }

    private void fxRack_SelectedIndexChanged(object? sender, EventArgs e) { ShowSelectedEffect(); }

    private void fxRack_PowerToggled(object? sender, EventArgs e) { eqCurve.Invalidate(); }

    private void chkBypassAll_CheckedChanged(object? sender, EventArgs e)
    {
        if (_fxSyncing || _working == null) return;
        _working.Effects.BypassAll = chkBypassAll.Checked;
        chkBypassAll.Text = chkBypassAll.Checked ? "A/B — effects bypassed" : "A/B — bypass all";
        // The rack is handed the chain again with the new bypass flag.
        fxRack.SetEffects(_working.Effects.All, _working.Effects.BypassAll);
    }

    // ----- effect power keyframes ------------------------------------------------------------------

    private void FillEffectKeys(EffectSettings fx)
    {
        lstFxKeys.Items.Clear();
        // A null Automation is listed as having no keys, and rows follow the array's order, so row
        // n is Automation[n].
        foreach (EffectToggle t in fx.Automation ?? Array.Empty<EffectToggle>())
            lstFxKeys.Items.Add(WaveformView.FormatPrecise(t.TimeSec) + "   " + (t.IsOn ? "On" : "Off"));
        // When no state has been chosen, the first entry is selected; the add handlers treat any
        // index other than 1 as On.
        if (cboFxKeyState.SelectedIndex < 0) cboFxKeyState.SelectedIndex = 0;
        btnFxKeyRemove.Enabled = lstFxKeys.Items.Count > 0;
    }

    private void AddEffectKey(double timeSec, bool isOn)
    {
        var fx = fxRack.SelectedEffect;
        if (fx == null) return;
        // Keys within 5 ms of the new time are replaced rather than duplicated, and the result is
        // sorted by time. For example, keys at 1.000 On and 2.003 Off plus a new 2.0 On give 1.000
        // On and 2.0 On. A negative time is stored as 0.
        var list = (fx.Automation ?? Array.Empty<EffectToggle>())
            .Where(t => Math.Abs(t.TimeSec - timeSec) > 0.005)
            .Concat(new[] { new EffectToggle { TimeSec = Math.Max(0, timeSec), IsOn = isOn } })
            .OrderBy(t => t.TimeSec).ToArray();
        fx.Automation = list;
        FillEffectKeys(fx);
        fxRack.Invalidate();
    }

    private void btnFxKeyAdd_Click(object? sender, EventArgs e)
    {
        AddEffectKey((double)nudFxKeyTime.Value,
                     cboFxKeyState.SelectedIndex != 1);    // defaults to On
    }

    private void btnFxKeyPlayhead_Click(object? sender, EventArgs e)
    {
        // A negative playhead means no preview is running, so there is no moment to capture.
        if (wavView.PlayheadSec < 0)
        {
            StageMessageBox.Show(this, "Start the preview (Audio tab) first, then click this at the moment the effect should switch.",
                "Effect keyframe", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        AddEffectKey(wavView.PlayheadSec, cboFxKeyState.SelectedIndex != 1);
    }

    private void btnFxKeyRemove_Click(object? sender, EventArgs e)
    {
        var fx = fxRack.SelectedEffect;
        int i = lstFxKeys.SelectedIndex;
        if (fx == null || fx.Automation == null) return;
        // With no row selected the last key, which is the latest in time, is removed. On an empty
        // array i stays at -1 and the next check returns.
        if (i < 0) i = fx.Automation.Length - 1;
        if (i < 0 || i >= fx.Automation.Length) return;
        fx.Automation = fx.Automation.Where((_, n) => n != i).ToArray();
        FillEffectKeys(fx);
        fxRack.Invalidate();
    }
}
