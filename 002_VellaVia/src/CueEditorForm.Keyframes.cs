/*
 * Binds the waveform view's volume and pan envelopes and its edit mode to the working cue.
 * LoadKeyframes copies the cue's points and on/off flags into the view and the checkboxes. Point
 * edits come back through wavView_EnvelopeChanged, and the checkboxes write their flag to both the
 * cue and the view. The mode radios choose what a click on the waveform edits and set the matching
 * hint.
 */
namespace VellaVia;

public partial class CueEditorForm
{
    private void LoadKeyframes()
    {
        wavView.VolumePoints = _working.VolumeEnvelope;
        wavView.PanPoints = _working.PanEnvelope;
        wavView.VolumeOn = _working.VolumeEnvelopeOn;
        wavView.PanOn = _working.PanEnvelopeOn;
        chkVolumeKeys.Checked = _working.VolumeEnvelopeOn;
        chkPanKeys.Checked = _working.PanEnvelopeOn;
        // An empty cue has no audio to key, so the volume and pan controls are disabled, and the
        // cue is put in trim mode if it is not already.
        bool playable = !_working.IsEmpty;
        rbModeVolume.Enabled = playable;
        rbModePan.Enabled = playable;
        chkVolumeKeys.Enabled = playable;
        chkPanKeys.Enabled = playable;
        btnClearKeys.Enabled = playable;
        EnableShowControlKeys();
        if (!playable && !rbModeTrim.Checked) rbModeTrim.Checked = true;   // nothing to key on an empty cue
    }

    private void KeyMode_CheckedChanged(object? sender, EventArgs e)
    {
        if (_working == null) return;               // startup wiring, nothing loaded yet
        // The first checked radio in this order decides the mode. The OSC, MIDI and DMX radios may
        // be null and then count as unchecked, and Trim is the fallback.
        wavView.EditMode = rbModeVolume.Checked ? WaveEditMode.Volume
                         : rbModePan.Checked ? WaveEditMode.Pan
                         : rbModeOsc != null && rbModeOsc.Checked ? WaveEditMode.Osc
                         : rbModeMidi != null && rbModeMidi.Checked ? WaveEditMode.Midi
                         : rbModeDmx != null && rbModeDmx.Checked ? WaveEditMode.Dmx
                         : WaveEditMode.Trim;
        string? showHint = wavView.EditMode == WaveEditMode.Osc ? "OSC" : wavView.EditMode == WaveEditMode.Midi ? "MIDI"
                         : wavView.EditMode == WaveEditMode.Dmx ? "DMX" : null;
        lblKeysHint.Text = showHint != null
            ? showHint + " keyframes: click the waveform to add one · drag to move · click one to edit · right-click to delete. Sent each time playback passes it (every loop pass)."
            : rbModeVolume.Checked
                ? "Volume keyframes (yellow): click to add · drag to move · right-click to delete. 0 dB = the cue's own volume."
                : rbModePan.Checked
                    ? "Pan keyframes (blue, left at the top, right at the bottom): click to add · drag to move · right-click to delete."
                    : "Drag the green/red markers to trim and the orange handles at the top to set the fades. Keyframes follow the audio, so trimming doesn't move them.";
    }

    private void wavView_EnvelopeChanged(object? sender, EventArgs e)
    {
        // The view's point arrays are copied back to the cue on every change.
        _working.VolumeEnvelope = wavView.VolumePoints;
        _working.PanEnvelope = wavView.PanPoints;
        // adding your first keyframe switches that envelope on (no separate tick needed to start)
        if (wavView.EditMode == WaveEditMode.Volume && _working.VolumeEnvelope.Length > 0 && !chkVolumeKeys.Checked)
            chkVolumeKeys.Checked = true;
        // Only the envelope being edited is switched on. Setting the box runs its handler, which
        // stores the flag on the cue and the view.
        if (wavView.EditMode == WaveEditMode.Pan && _working.PanEnvelope.Length > 0 && !chkPanKeys.Checked)
            chkPanKeys.Checked = true;
    }

    private void chkVolumeKeys_CheckedChanged(object? sender, EventArgs e)
    {
        if (_working == null) return;
        _working.VolumeEnvelopeOn = chkVolumeKeys.Checked;
        wavView.VolumeOn = chkVolumeKeys.Checked;
    }

    private void chkPanKeys_CheckedChanged(object? sender, EventArgs e)
    {
        if (_working == null) return;
        _working.PanEnvelopeOn = chkPanKeys.Checked;
        wavView.PanOn = chkPanKeys.Checked;
    }

    private void btnClearKeys_Click(object? sender, EventArgs e)
    {
        // In any mode other than volume or pan, both envelopes are cleared.
        string what = rbModePan.Checked ? "pan" : rbModeVolume.Checked ? "volume" : "volume and pan";
        if (StageMessageBox.Show(this, "Delete all " + what + " keyframes?", "Clear keyframes",
                                 MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        if (!rbModePan.Checked) _working.VolumeEnvelope = Array.Empty<EnvelopePoint>();
        if (!rbModeVolume.Checked) _working.PanEnvelope = Array.Empty<EnvelopePoint>();
        // The view is reloaded from the cue so the cleared envelopes redraw. The on/off flags are
        // left as they were.
        wavView.VolumePoints = _working.VolumeEnvelope;
        wavView.PanPoints = _working.PanEnvelope;
    }
}
