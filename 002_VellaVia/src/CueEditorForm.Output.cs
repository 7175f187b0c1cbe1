/*
 * Edits the cue's output routing. LoadOutputTab fills the pair list, the single-output list and
 * the panner from the active speaker layout and the cue's CueRouting. It does this with
 * _outSyncing raised, so the change handlers write nothing back while controls are being set.
 * After loading, the mode radios, combos and width slider write straight into that CueRouting, and
 * UpdateOutputControls recomputes which controls are enabled and the value labels after loading
 * and after mode or width changes.
 */
namespace VellaVia;

public partial class CueEditorForm
{
    private void LoadOutputTab()
    {
        _outSyncing = true;
        try
        {
            var layout = Speakers.ActiveLayout;
            // A stereo output has no surround field to show, so the panner preview and the channel
            // lists use Quad instead.
            _outLayout = layout == SpeakerLayout.Stereo ? SpeakerLayout.Quad : layout;    // panner preview only

            // The routing is created here if missing; the later handlers then use it with "!".
            if (_working.Routing == null) _working.Routing = new CueRouting();
            var r = _working.Routing;

            if (_working.IsYouTube)
            {
                lblOutLayout.Text = "YouTube cues play in YouTube's own player, in stereo, so they can't be routed.";
            }
            else if (layout == SpeakerLayout.Stereo)
            {
                lblOutLayout.Text = "The output is stereo now (Settings → Audio), so this cue plays on 1/2. You can still set it up for surround here.";
                lblOutLayout.ForeColor = Theme.TcStopped;
            }
            else
            {
                lblOutLayout.Text = "Speaker layout:  " + Speakers.LayoutNames[Convert.ToInt32(layout)] + "   (Settings → Audio)";
            }

            cboOutPair.Items.Clear();
            foreach (var kv in Speakers.PairChoices(_outLayout)) cboOutPair.Items.Add(kv.Value);
            cboOutSingle.Items.Clear();
            for (int n = 0; n < Speakers.ChannelCount(_outLayout); n++) cboOutSingle.Items.Add(Speakers.LongName(_outLayout, n));
            int chCount = Speakers.ChannelCount(_outLayout);

            int pairCount = cboOutPair.Items.Count;
            // The pair index is the stored channel halved and clamped. A stored channel of 4
            // selects the third pair, and a channel past the end selects the last pair. Other
            // modes show the first pair.
            cboOutPair.SelectedIndex = r.Mode == RoutingMode.Pair ? Math.Max(0, Math.Min(pairCount - 1, r.Channel / 2)) : 0;
            // Outside single-output mode the single list sits on index 2.
            cboOutSingle.SelectedIndex = r.Mode == RoutingMode.SingleOutput ? Math.Max(0, Math.Min(chCount - 1, r.Channel)) : 2;
            rbOutPair.Checked = r.Mode == RoutingMode.Pair;
            rbOutSingle.Checked = r.Mode == RoutingMode.SingleOutput;
            rbOutPanner.Checked = r.Mode == RoutingMode.Panner;

            // "Play as recorded": only a file with more than two channels has a native layout to keep
            bool multi = !_working.IsEmpty && _working.Channels > 2;
            rbOutNative.Visible = multi;
            if (multi) rbOutNative.Text = "Play as recorded (" + ChannelLayouts.FormatName(_working.Channels) + ", " + _working.Channels + " channels)";
            rbOutNative.Checked = multi && r.Mode == RoutingMode.Native;
            // While _outSyncing is raised the pair radio's handler returns, so a stored Native
            // mode is not rewritten during load.
            if (!multi && r.Mode == RoutingMode.Native) rbOutPair.Checked = true;   // no native layout to keep: show the pair

            panOut.Layout = _outLayout;
            panOut.Routing = r;
            // Width and LFE are stored as fractions and shown ×100 on the sliders: a width of 0.75
            // gives 75.
            trkOutWidth.Value = (int)Math.Round(r.Width * 100);
            trkOutLfe.Value = (int)Math.Round(r.LfeLevel * 100);
            chkOutCenter.Checked = r.UseCenter;
            // The LFE controls are shown only if some channel of the preview layout is an LFE
            // channel.
            bool hasLfe = Enumerable.Range(0, chCount).Any(n => Speakers.IsLfe(_outLayout, n));
            trkOutLfe.Visible = lblOutLfe.Visible = lblOutLfeValue.Visible = hasLfe;
        }
        finally { _outSyncing = false; }
        UpdateOutputControls();
    }

    private void UpdateOutputControls()
    {
        var r = _working.Routing!;
        // When disabled, everything except the two labels and edition banners is greyed out, and
        // nothing else is recomputed.
        bool enabled = !_working.IsYouTube && Features.Surround;        // YouTube cues don't leave stereo
        foreach (Control c in tabOutput.Controls)
            if (c != lblOutLayout && c != lblOutHint && !EditionUi.IsBanner(c)) c.Enabled = enabled;
        if (!enabled) return;
        cboOutPair.Enabled = rbOutPair.Checked;
        cboOutSingle.Enabled = rbOutSingle.Checked;
        bool panner = rbOutPanner.Checked;
        foreach (Control c in new Control[] { panOut, lblOutWidth, trkOutWidth, lblOutWidthValue,
                                              lblOutLfe, trkOutLfe, lblOutLfeValue, chkOutCenter, btnOutFront, btnOutMiddle })
            c.Enabled = panner;

        // This runs after the per-mode enabling so that its native lock on pan has the last word.
        UpdateNativeState();    // "play as recorded" never routes, so the stereo-route controls are void
        lblOutWidthValue.Text = r.Width < 0.01 ? "mono" : $"{r.Width * 100:0} %";
        // The LFE level is shown in dB as 20·log10: 0.5 shows "-6.0 dB", and anything below 0.01
        // shows "off".
        lblOutLfeValue.Text = r.LfeLevel < 0.01 ? "off" : (20.0 * Math.Log10(r.LfeLevel)).ToString("0.0") + " dB";
        panOut.Invalidate();
    }

    private void OutMode_CheckedChanged(object? sender, EventArgs e)
    {
        // CheckedChanged also fires on the radio being unchecked; only the newly checked one acts.
        if (_outSyncing || !((RadioButton)sender!).Checked) return;
        CueRouting r = _working.Routing!;
        if (rbOutNative.Checked) { r.Mode = RoutingMode.Native; r.Channel = 0; }
        else if (rbOutPanner.Checked) r.Mode = RoutingMode.Panner;
        else if (rbOutSingle.Checked) { r.Mode = RoutingMode.SingleOutput; r.Channel = Math.Max(0, cboOutSingle.SelectedIndex); }
        else { r.Mode = RoutingMode.Pair; r.Channel = Math.Max(0, cboOutPair.SelectedIndex) * 2; }
        UpdateOutputControls();
    }

    private void cboOutPair_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Each combo writes only while its own mode is active, so it cannot overwrite another
        // mode's channel.
        if (_outSyncing || !rbOutPair.Checked) return;
        _working.Routing!.Channel = Math.Max(0, cboOutPair.SelectedIndex) * 2;
    }

    private void cboOutSingle_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (_outSyncing || !rbOutSingle.Checked) return;
        _working.Routing!.Channel = Math.Max(0, cboOutSingle.SelectedIndex);
    }

    private void trkOutWidth_Scroll(object? sender, EventArgs e)
    {
        if (_outSyncing) return;
        // A slider value of 50 stores a width of 0.5, and the label then reads "50 %".
        _working.Routing!.Width = trkOutWidth.Value / 100.0;
        UpdateOutputControls();
    }
}
