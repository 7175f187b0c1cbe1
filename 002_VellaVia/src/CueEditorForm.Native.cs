namespace VellaVia;

public partial class CueEditorForm
{
    // A cue that plays as recorded (its own multichannel layout) skips the effect chain and the pan,
    // so those controls are locked while it does.
    private void UpdateNativeState()
    {
        if (_working.IsYouTube) return;             // YouTube cues play in YouTube's own player
        // The hint text is captured on the first call so it can be restored when the cue stops
        // playing native.
        if (_fxHintText == null) _fxHintText = lblFxHint.Text;
        // A cue plays native only when the edition allows multichannel.
        bool native = ChannelLayouts.PlaysNative(_working) && Features.Multichannel;

        // lock every effect control except the hint, the preview and the render action (the hint names why)
        var keeper = new Control[] { lblFxHint, btnFxPreview, btnFxPreviewStop, lblFxPreviewTime, btnRenderFx };
        foreach (Control c in tabEffects.Controls)
            if (!keeper.Contains(c) && !EditionUi.IsBanner(c)) c.Enabled = !native && Features.Effects;
        lblFxHint.Text = native
            ? "This " + ChannelLayouts.FormatName(_working.Channels) + " cue plays as recorded (Output tab), so effects don't apply. Choose a stereo option on the Output tab to use them."
            : _fxHintText;

        trkPan.Enabled = !native;
        rbModePan.Enabled = !native;
        // Pan mode is left for trim once pan is disabled.
        if (native && rbModePan.Checked) rbModeTrim.Checked = true;
    }
}
