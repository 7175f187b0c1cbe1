/*
 * Edits a working copy of a cue (_working) through three tabs: audio, behaviour and triggers. The
 * audio tab keeps the trim and fade numerics, the waveform view and the faders in step with
 * _working. The _syncing flag makes the ValueChanged handlers return early while code is setting
 * controls, so values are not written back or re-clamped. Preview goes through _previewEngine, and
 * _cursorSec holds a parked playhead, with -1 meaning none. After a file change, LoadAudioTab runs
 * before LoadWaveform, and _waveVersion lets only the newest background waveform load land.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VellaVia
{
    /// <summary>
    /// The cue editor.
    /// </summary>
    public partial class CueEditorForm : Form
    {
        // ============================ AUDIO TAB =========================================

        private void LoadAudioTab()
        {
            // While this is true, the ValueChanged handlers ignore the control writes below; the
            // finally clears it even if a step throws.
            _syncing = true;
            try
            {
                bool empty = _working.IsEmpty;  // no file at all: nothing to play (yet)
                bool youtube = _working.IsYouTube;  // a YouTube web video: plays in its own window

                // The YouTube branch comes first because the flags below pair empty with youtube:
                // trim and level stay enabled for a YouTube cue even when empty is true.
                if (youtube)
                {
                    txtFile.Text = _working.YouTubeUrl;
                    txtFile.ForeColor = Theme.TextBright;
                    btnChooseFile.Text = "Choose…";
                }
                else if (_working.IsMissing)
                {
                    // Shows the absolute missing path and falls back to the relative one when that
                    // is null.
                    txtFile.Text = "MISSING: " + (_working.MissingPath ?? _working.MissingRelativePath);
                    txtFile.ForeColor = Theme.MissingEdge;
                    btnChooseFile.Text = "Relink…";
                }
                else
                {
                    txtFile.Text = empty ? "(none — empty cue)" : _working.FilePath;
                    txtFile.ForeColor = Theme.TextBright;
                    btnChooseFile.Text = "Choose…";
                }
                // The tooltip stays blank for an empty cue.
                tipEditor.SetToolTip(txtFile, empty ? "" : _working.FilePath);

                // Remove is also offered for a missing or YouTube cue, since removing is what
                // turns those into a truly empty cue.
                btnRemoveFile.Enabled = !empty || _working.IsMissing || youtube;
                tipEditor.SetToolTip(btnRemoveFile, youtube ? "Remove the YouTube link (makes this an empty cue)"
                    : "Remove the audio file (makes this an empty cue)");

                // A YouTube cue trims & levels; a truly empty cue has nothing.
                grpTrim.Enabled = !empty || youtube;
                grpLevel.Enabled = !empty || youtube;
                btnPreview.Enabled = !empty;
                btnFxPreview.Enabled = !empty;
                // Render and convert also need no render running and the Export feature.
                btnRenderAudio.Enabled = !empty && !_rendering && Features.Export;
                btnConvert.Enabled = !empty && !_rendering && Features.Export;
                btnRenderFx.Enabled = !empty && !_rendering && Features.Export;
                btnPreviewEnd.Enabled = !empty;
                btnPreviewStop.Enabled = !empty;

                // File info and the empty-length box are shown as exclusive pairs: only a truly
                // empty, non-YouTube cue gets the length box.
                lblFileInfo.Visible = !empty || youtube;
                lblEmptyLength.Visible = empty && !youtube;
                nudEmptyLength.Visible = empty && !youtube;
                // The empty length is loaded whether or not the box is visible, so it already
                // holds the cue's value.
                SetNud(nudEmptyLength, _working.EmptyDurationSec);

                if (youtube)
                {
                    // YouTube can't be drawn by us — it plays in its own window. Draw nothing.
                    wavView.Peaks = null;
                    wavView.DurationSec = 0;
                    wavView.StatusText = "YouTube video — it plays in the YouTube window. Trim it with Start and End below"
                        + (_working.YouTubeDurationSec > 0 ? "." : " (its length is known after it has played once).");

                    // Round up to centiseconds so the (centisecond-spun) numerics can hold it.
                    decimal youtubeMaxSec = (decimal)(Math.Ceiling(DurationSec * 100.0) / 100.0);
                    // The maxima are set before SetNud, so its clamp uses the new range and not
                    // the previous file's.
                    nudStart.Maximum = youtubeMaxSec;
                    nudEnd.Maximum = youtubeMaxSec;
                    SetNud(nudStart, _working.StartSec);
                    SetNud(nudEnd, _working.EndSec);
                    lblFileInfo.Text = _working.YouTubeDurationSec > 0
                        ? Theme.FormatTime(_working.Duration) + " · YouTube" : "YouTube · length not known yet";
                }
                else if (empty)
                {
                    wavView.Peaks = null;
                    wavView.DurationSec = 0;
                    wavView.StatusText = _working.IsMissing
                        ? _working.MissingFileName + " wasn't found. Click Relink… to find it."
                        : "Empty cue — no audio file. Click Choose… to assign one.";
                    lblFileInfo.Text = "";
                }
                else
                {
                    // Round up to centiseconds so the (centisecond-spun) numerics can hold it.
                    decimal maxSec = (decimal)(Math.Ceiling(DurationSec * 100.0) / 100.0);
                    // Same order as the YouTube branch: maximum first, then value. Otherwise a
                    // longer trim would be clamped to the old file's length.
                    nudStart.Maximum = maxSec;
                    nudEnd.Maximum = maxSec;
                    SetNud(nudStart, _working.StartSec);
                    SetNud(nudEnd, _working.EndSec);

                    // Duration and markers go to the view now; the peaks arrive later from
                    // LoadWaveform.
                    wavView.DurationSec = DurationSec;
                    wavView.StartSec = _working.StartSec;
                    wavView.EndSec = _working.EndSec;
                    // One channel shows "mono", two show "stereo", and anything else shows a count
                    // such as "6 ch". A rate of 44100 shows "44.1 kHz" and 48000 shows "48 kHz".
                    string chans = _working.Channels == 1 ? "mono" : _working.Channels == 2 ? "stereo"
                        : (_working.Channels + " ch");
                    lblFileInfo.Text = Theme.FormatTime(_working.Duration) + " · " + (_working.SampleRate / 1000.0).ToString("0.#") + " kHz " + chans;
                }
                SetNud(nudFadeIn, _working.FadeInSec);
                SetNud(nudFadeOut, _working.FadeOutSec);
                wavView.FadeInSec = _working.FadeInSec;
                wavView.FadeOutSec = _working.FadeOutSec;
                LoadKeyframes();

                // The faders snap to whole dB / whole centipans — round into the fader's range.
                trkVolume.Value = Clamp((int)Math.Round(_working.VolumeDb), trkVolume.Minimum, trkVolume.Maximum);
                trkPan.Value = Clamp((int)Math.Round(_working.Pan * 100.0), trkPan.Minimum, trkPan.Maximum);
                // The centre label is highlighted only when pan is exactly zero.
                lblPanCenter.ForeColor = trkPan.Value == 0 ? Theme.Playhead : Theme.TextDim;
            }
            finally
            {
                _syncing = false;
            }

            // Runs after _syncing is cleared; it reads only _working.
            UpdateAudioLabels();
        }

        /// <summary>Computes the waveform peaks in the background; a newer load makes an older one drop its result.</summary>
        private async void LoadWaveform()
        {
            // Clears the parked playhead so CursorSec falls back to the trim start for the new
            // file.
            _cursorSec = -1;
            // The version is bumped before the empty check, so a load still running for the
            // previous file is dropped even when the new cue has no file.
            _waveVersion++;
            int version = _waveVersion;
            if (_working.IsEmpty) return;

            string path = _working.FilePath;
            // Twice the view's width in bins, but never fewer than 800: a 600-pixel view asks for
            // 1200.
            int bins = Math.Max(800, wavView.Width * 2);
            wavView.Peaks = null;
            wavView.SourceFile = path;
            wavView.StatusText = "Loading waveform…";
            try
            {
                // The peaks are computed on a pool thread. The await returns to the UI thread's
                // context, so the view is touched from there.
                float[] peaks = await Task.Run(() => WaveformPeaks.Compute(path, bins));
                // A closed form, or a newer load that started meanwhile, discards this result.
                if (IsDisposed || version != _waveVersion) return;
                wavView.Peaks = peaks;
            }
            catch (Exception ex)
            {
                // Errors are reported only for the current load, so a stale failure cannot
                // overwrite a newer status.
                if (!IsDisposed && version == _waveVersion)
                    wavView.StatusText = "Couldn't draw the waveform: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns lo below the range and hi above it. If lo exceeds hi, lo wins.
        /// </summary>
        private static int Clamp(int v, int lo, int hi)
        {
            return Math.Max(lo, Math.Min(hi, v));
        }

        private static void SetNud(NumericUpDown nud, double value)
        {
            // Rounds to the box's own precision and then clamps, because NumericUpDown.Value
            // throws outside Minimum..Maximum. With 2 decimals, 3.14159 becomes 3.14.
            decimal rounded = (decimal)Math.Round(value, nud.DecimalPlaces);
            nud.Value = Math.Max(nud.Minimum, Math.Min(nud.Maximum, rounded));
        }

        private void UpdateAudioLabels()
        {
            lblVolumeDb.Text = AudioMath.FormatDb(_working.VolumeDb);
            lblPanValue.Text = AudioMath.FormatPan(_working.Pan);
            // The play length is End minus Start; it is blank only for a truly empty cue.
            lblPlayLength.Text = _working.IsEmpty && !_working.IsYouTube
                ? "" : "Plays " + WaveformView.FormatPrecise(_working.EndSec - _working.StartSec);
        }

        private async void btnChooseFile_Click(object sender, EventArgs e)
        {
            // A missing cue is relinked: the dialog is preset to the missing name and to its old
            // folder when that folder still exists.
            bool relinking = _working.IsMissing;
            if (relinking)
            {
                dlgFile.FileName = _working.MissingFileName;
                string folder = Path.GetDirectoryName(_working.MissingPath ?? "");
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                    dlgFile.InitialDirectory = folder;
            }
            if (dlgFile.ShowDialog(this) != DialogResult.OK) return;

            // Captured before AssignFile changes the cue. It is the automatic name, which is
            // compared with the name box afterwards.
            string oldAutoName = _working.IsEmpty
                ? (_working.IsYouTube ? _working.DisplayName : "Empty cue")
                : Path.GetFileNameWithoutExtension(_working.FilePath);
            string chosen = dlgFile.FileName;
            try
            {
                // Stops any preview before the file underneath it is swapped.
                _previewEngine.StopAll();
                string audioPath = chosen;
                if (MediaImport.IsVideo(chosen))
                {
                    // A video: pull its soundtrack out first.
                    wavView.StatusText = "Extracting the audio from " + Path.GetFileName(chosen) + "…";
                    // Disabled while the audio is extracted, so a second click cannot start
                    // another import; the finally re-enables it even when extraction fails.
                    btnChooseFile.Enabled = false;
                    try
                    {
                        audioPath = await MediaImport.PrepareAsync(chosen);
                    }
                    finally
                    {
                        btnChooseFile.Enabled = true;
                    }
                    // If the form closed during the await, nothing more is touched.
                    if (IsDisposed) return;
                }
                _working.AssignFile(audioPath, relinking);
                // A new file resets End to its full length. A relink keeps the existing trim
                // unless that trim region is not valid.
                if (!relinking || _working.EndSec <= _working.StartSec)
                    _working.EndSec = DurationSec;
            }
            catch (Exception ex)
            {
                // A failure in stopping, extracting or assigning shows this message and returns
                // before the name or tabs are refreshed.
                StageMessageBox.Show(this, "Couldn't open that file:\r\n" + ex.Message, "Choose file",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Rename the cue after the new file, unless the user gave it a name of their own.
            string name = txtName.Text.Trim();
            // A relink never renames the cue.
            if (!relinking)
            {
                // The compare ignores case: a name of "intro" with an old file "Intro.wav" is
                // treated as automatic and replaced.
                if (name.Length == 0 || string.Equals(name, oldAutoName, StringComparison.OrdinalIgnoreCase))
                    txtName.Text = Path.GetFileNameWithoutExtension(chosen);
            }
            // The tab is refreshed first so the trim maxima and markers match the new file before
            // the waveform load starts.
            LoadAudioTab();
            LoadWaveform();
        }

        private void btnRemoveFile_Click(object sender, EventArgs e)
        {
            // Stops playback, clears the file, then reloads the tab and waveform so every control
            // reflects the empty cue.
            _previewEngine.StopAll();
            _working.RemoveFile();
            LoadAudioTab();
            LoadWaveform();
        }

        private void nudEmptyLength_ValueChanged(object sender, EventArgs e)
        {
            // Ignored while LoadAudioTab is filling the box.
            if (_syncing) return;
            _working.EmptyDurationSec = (double)nudEmptyLength.Value;
        }

        private void wavView_MarkersChanged(object sender, EventArgs e)
        {
            // Markers dragged in the view are copied to _working and then to the numerics under
            // _syncing, so the numeric handlers do not re-clamp and push the values back.
            _working.StartSec = wavView.StartSec;
            _working.EndSec = wavView.EndSec;
            _syncing = true;
            try
            {
                SetNud(nudStart, _working.StartSec);
                SetNud(nudEnd, _working.EndSec);
            }
            finally
            {
                _syncing = false;
            }
            UpdateAudioLabels();
        }

        private void nudStart_ValueChanged(object sender, EventArgs e)
        {
            // Ignored while syncing and for a truly empty cue; a YouTube cue is still trimmed
            // here.
            if (_syncing || (_working.IsEmpty && !_working.IsYouTube)) return;
            // Keeps Start between 0 and End minus MinRegionSec, so the region never shrinks below
            // the minimum.
            _working.StartSec = Math.Max(0, Math.Min((double)nudStart.Value, _working.EndSec - MinRegionSec));
            // If clamping moved the value by more than 5 ms (half a centisecond), the box is
            // rewritten to the stored value, with _syncing set to avoid re-entering this handler.
            if (Math.Abs((double)nudStart.Value - _working.StartSec) > 0.005)
            {
                _syncing = true;
                SetNud(nudStart, _working.StartSec);
                _syncing = false;
            }
            wavView.StartSec = _working.StartSec;
            UpdateAudioLabels();
        }

        private void nudEnd_ValueChanged(object sender, EventArgs e)
        {
            if (_syncing || (_working.IsEmpty && !_working.IsYouTube)) return;
            // Keeps End at least MinRegionSec past Start, but the outer Min applies last, so
            // DurationSec caps it even then.
            _working.EndSec = Math.Min(DurationSec, Math.Max((double)nudEnd.Value, _working.StartSec + MinRegionSec));
            if (Math.Abs((double)nudEnd.Value - _working.EndSec) > 0.005)
            {
                _syncing = true;
                SetNud(nudEnd, _working.EndSec);
                _syncing = false;
            }
            wavView.EndSec = _working.EndSec;
            UpdateAudioLabels();
        }

        private void wavView_FadesChanged(object sender, EventArgs e)
        {
            // Fades dragged in the view are capped at each box's maximum, so the stored value is
            // one the box can display.
            _working.FadeInSec = Math.Min(wavView.FadeInSec, (double)nudFadeIn.Maximum);
            _working.FadeOutSec = Math.Min(wavView.FadeOutSec, (double)nudFadeOut.Maximum);
            _syncing = true;
            try
            {
                SetNud(nudFadeIn, _working.FadeInSec);
                SetNud(nudFadeOut, _working.FadeOutSec);
            }
            finally
            {
                _syncing = false;
            }
        }

        private void nudFadeIn_ValueChanged(object sender, EventArgs e)
        {
            if (_syncing) return;
            // A typed fade goes straight to _working and the view; it is not checked against the
            // trim length here.
            _working.FadeInSec = (double)nudFadeIn.Value;
            wavView.FadeInSec = _working.FadeInSec;
        }

        private void nudFadeOut_ValueChanged(object sender, EventArgs e)
        {
            if (_syncing) return;
            _working.FadeOutSec = (double)nudFadeOut.Value;
            wavView.FadeOutSec = _working.FadeOutSec;
        }

        private void btnResetTrim_Click(object sender, EventArgs e)
        {
            // Restores the full file in the model, the view and the boxes, with _syncing set so
            // the box handlers do not re-clamp.
            _working.StartSec = 0;
            _working.EndSec = DurationSec;
            wavView.StartSec = 0;
            wavView.EndSec = DurationSec;
            _syncing = true;
            try
            {
                SetNud(nudStart, 0);
                SetNud(nudEnd, DurationSec);
            }
            finally
            {
                _syncing = false;
            }
            UpdateAudioLabels();
        }

        private void trkVolume_ValueChanged(object sender, EventArgs e)
        {
            if (_syncing) return;
            // Unlike the trim and fade edits, volume is also copied to Target, and LiveChanged is
            // raised so listeners see it while editing.
            _working.VolumeDb = trkVolume.Value;
            Target.VolumeDb = trkVolume.Value;
            LiveChanged?.Invoke(this, EventArgs.Empty);
            UpdateAudioLabels();
        }

        private void trkPan_ValueChanged(object sender, EventArgs e)
        {
            if (_syncing) return;
            // Snap to centre when close to it.
            if (trkPan.Value != 0 && Math.Abs(trkPan.Value) <= 4)
            {
                trkPan.Value = 0;
                return;
            }
            // Centipans become a fraction: -50 becomes -0.5.
            _working.Pan = trkPan.Value / 100.0;
            Target.Pan = _working.Pan;
            LiveChanged?.Invoke(this, EventArgs.Empty);
            lblPanCenter.ForeColor = trkPan.Value == 0 ? Theme.Playhead : Theme.TextDim;
            UpdateAudioLabels();
        }

        private void lblVolumeDb_Click(object sender, EventArgs e)
        {
            // Setting Value runs trkVolume_ValueChanged, so the reset is stored and sent live like
            // a drag.
            trkVolume.Value = 0;
        }

        private void ResetPan(object sender, EventArgs e)
        {
            trkPan.Value = 0;
        }

        private void trkVolume_MouseUp(object sender, MouseEventArgs e)
        {
            // A right-click on the fader resets it to 0 dB through the same ValueChanged path.
            if (e.Button == MouseButtons.Right) trkVolume.Value = 0;
        }

        private void trkPan_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right) trkPan.Value = 0;
        }

        // ============================ PREVIEW ===========================================

        private void btnPreview_Click(object sender, EventArgs e)
        {
            StartPreview(CursorOffset());
        }

        /// <summary>The parked playhead, or the start of the trim when it isn't inside the trim.</summary>
        private double CursorSec
        {
            get
            {
                // A -1 cursor, or a cursor outside the trim, falls back to the trim start.
                if (_cursorSec < 0 || _cursorSec < _working.StartSec || _cursorSec > _working.EndSec)
                    return _working.StartSec;
                return _cursorSec;
            }
        }

        /// <summary>Where to start playing, measured from the trim's start; at the very end it starts over.</summary>
        private double CursorOffset()
        {
            double sec = CursorSec;
            // Within 50 ms of the end counts as the end. With a trim of 2–10 s, a cursor at 6 s
            // gives an offset of 4, and a cursor at 9.97 s gives 0 and clears the cursor.
            if (sec >= _working.EndSec - 0.05)
            {
                _cursorSec = -1;
                return 0;
            }
            return Math.Max(0, sec - _working.StartSec);
        }

        private void StopPreviewHere()
        {
            // Parks at the voice's file position before stopping, so the next play resumes there;
            // with no voice, the old cursor stays.
            Voice voice = _previewEngine.GetVoice(_working);
            if (voice != null) _cursorSec = voice.FilePositionSeconds;
            _previewEngine.StopAll();
            // -1 hides the playhead for an empty cue, as elsewhere in this file.
            wavView.PlayheadSec = _working.IsEmpty ? -1 : CursorSec;
        }

        private void WavView_SeekRequested(double sec)
        {
            if (_working.IsEmpty) return;
            // Dragging only parks the cursor; the preview is restarted only when the seek is
            // committed.
            _cursorSec = sec;
        }

        private void WavView_SeekCommitted(double sec)
        {
            if (_working.IsEmpty) return;
            _cursorSec = sec;
            // If the cue is playing, the preview restarts from the new spot; otherwise only the
            // playhead moves.
            if (_previewEngine.GetVoice(_working) != null)
            {
                StartPreview(CursorOffset());
                return;
            }
            wavView.PlayheadSec = CursorSec;
        }

        private void NudgePlayhead(int direction)
        {
            if (_working.IsEmpty) return;
            Voice voice = _previewEngine.GetVoice(_working);
            // Nudges from the live position while playing, and from the parked cursor otherwise.
            double from = voice != null ? voice.FilePositionSeconds : CursorSec;
            // The step comes from settings, based on the visible span, which is at least
            // MinRegionSec.
            double step = AppSettings.Current.PlayheadKeyStep(Math.Max(MinRegionSec, wavView.ViewTo - wavView.ViewFrom));
            // Clamped into the trim, so a nudge cannot leave Start..End.
            double to = Math.Max(_working.StartSec, Math.Min(_working.EndSec, from + direction * step));
            _cursorSec = to;
            if (voice != null)
            {
                StartPreview(CursorOffset());
                return;
            }
            wavView.PlayheadSec = CursorSec;
        }

        /// <summary>
        /// The offset is the trim length minus 5 s, floored at 0. A 2–30 s trim gives an offset of
        /// 23 and plays from 25 s; a 3-second trim plays from its start.
        /// </summary>
        private void btnPreviewEnd_Click(object sender, EventArgs e)
        {
            // The last five seconds.
            StartPreview(Math.Max(0, _working.EndSec - _working.StartSec - 5.0));
        }

        private void btnPreviewStop_Click(object sender, EventArgs e)
        {
            StopPreviewHere();
        }

        private void StartPreview(double offsetSec)
        {
            if (_working.IsEmpty) return;
            try
            {
                // A failure to start playback shows a warning instead of escaping the click
                // handler.
                _previewEngine.Fire(_working, offsetSec, 1);
            }
            catch (Exception ex)
            {
                StageMessageBox.Show(this, "Couldn't play the file:\r\n" + ex.Message, "Preview",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void tmrPreview_Tick(object sender, EventArgs e)
        {
            // The DMX level is refreshed on every tick, whether or not a preview is playing.
            UpdateDmxNow();
            Voice voice = _previewEngine.GetVoice(_working);
            bool playing = voice != null;
            btnFxPreviewStop.Enabled = playing;
            UpdateReductionMeter(playing);
            if (!playing)
            {
                // When stopped, the playhead shows the parked cursor. It is hidden for an empty
                // cue or a trim whose end is not past its start.
                wavView.PlayheadSec = _working.IsEmpty || _working.EndSec <= _working.StartSec ? -1 : CursorSec;
                lblPreviewTime.Text = "";
                lblFxPreviewTime.Text = "";
                return;
            }
            wavView.PlayheadSec = voice.FilePositionSeconds;
            lblPreviewTime.Text = WaveformView.FormatPrecise(voice.Elapsed.TotalSeconds) + " / "
                + WaveformView.FormatPrecise(voice.Length.TotalSeconds);
            // While the voice plays its effect tail, the FX label says so instead of repeating the
            // time.
            lblFxPreviewTime.Text = voice.InTail ? "effect tail…" : lblPreviewTime.Text;
        }

        private void UpdateReductionMeter(bool playing)
        {
            var compressor = fxRack.SelectedEffect as CompressorSettings;
            string text = "";
            if (compressor != null)
            {
                // Draws one bar per whole dB of reduction, capped at 20: 6.4 dB gives 6 bars.
                text = playing && compressor.Enabled && !_working.Effects.BypassAll
                    ? $"Gain reduction  {compressor.CurrentReductionDb:0.0} dB  "
                        + new string('▮', (int)Math.Round(Math.Min(20.0, Math.Round(compressor.CurrentReductionDb))))
                    : "Gain reduction shows while previewing";
            }
            // Writes only on change, because this runs on every timer tick.
            if (lblFxReduction.Text != text) lblFxReduction.Text = text;
        }

        private void btnFxPreview_Click(object sender, EventArgs e)
        {
            StartPreview(CursorOffset());
        }

        private void btnFxPreviewStop_Click(object sender, EventArgs e)
        {
            StopPreviewHere();
        }

        // ============================ BEHAVIOUR TAB =====================================

        private void LoadBehaviourTab()
        {
            chkStopAll.Checked = _working.StopAllOthers;
            chkStopPrevious.Checked = _working.StopPrevious;
            chkStartNext.Checked = _working.StartNext;
            SetNud(nudStartNextDelay, _working.StartNextDelaySec);
            UpdateStartNextDelay();
            // Removing before adding means repeated loads leave exactly one delay handler
            // attached.
            chkStartNext.CheckedChanged -= chkStartNext_DelayChanged;
            chkStartNext.CheckedChanged += chkStartNext_DelayChanged;
            // "Stop previous" is disabled while "stop all" is checked.
            chkStopPrevious.Enabled = !chkStopAll.Checked;
            chkDuck.Checked = _working.DuckOthers;
            SetNud(nudDuckPct, _working.DuckPercent);
            chkDuckHits.Checked = _working.DuckHits;
            UpdateDuckControls();
            SetNud(nudPostWait, _working.PostWaitSec);
            SetNud(nudGoLock, _working.GoLockSec);
            chkDisabled.Checked = _working.Disabled;
        }

        private void chkStartNext_DelayChanged(object sender, EventArgs e)
        {
            UpdateStartNextDelay();
        }

        /// <summary>Enables the "after … s" delay with its checkbox and lines it up to the right of it.</summary>
        private void UpdateStartNextDelay()
        {
            nudStartNextDelay.Enabled = chkStartNext.Checked;
            lblStartNextAfter.Enabled = chkStartNext.Checked;
            lblStartNextSec.Enabled = chkStartNext.Checked;

            // The gap is a sixth of the checkbox height, at least 3 pixels: a 24-pixel checkbox
            // gives 4. Each control is then centred vertically on the checkbox.
            int gap = Math.Max(3, chkStartNext.Height / 6);
            lblStartNextAfter.Left = chkStartNext.Right + gap;
            lblStartNextAfter.Top = chkStartNext.Top + (chkStartNext.Height - lblStartNextAfter.Height) / 2;
            nudStartNextDelay.Left = lblStartNextAfter.Right + gap;
            nudStartNextDelay.Top = chkStartNext.Top + (chkStartNext.Height - nudStartNextDelay.Height) / 2;
            lblStartNextSec.Left = nudStartNextDelay.Right + gap;
            lblStartNextSec.Top = lblStartNextAfter.Top;
        }

        private void chkStopAll_CheckedChanged(object sender, EventArgs e)
        {
            chkStopPrevious.Enabled = !chkStopAll.Checked;
        }

        private void Duck_Changed(object sender, EventArgs e)
        {
            UpdateDuckControls();
        }

        private void UpdateDuckControls()
        {
            nudDuckPct.Enabled = chkDuck.Checked;
            chkDuckHits.Enabled = chkDuck.Checked;
            // The label shows the duck percentage converted to dB, in brackets.
            lblDuckDb.Text = "(" + AudioMath.DuckPercentToDb((double)nudDuckPct.Value) + ")";
        }

        // ============================ TRIGGERS TAB ======================================

        private void LoadTriggersTab()
        {
            CueTriggers triggers = _working.Triggers;

            chkKey.Checked = triggers.KeyEnabled;
            _key = KeyCodes.ToKeys(triggers.Key);
            txtKey.Text = KeyMap.Describe(_key);
            // Each action combo is selected by the enum's integer value, so the combo items must
            // follow the enum order.
            cboKeyAction.SelectedIndex = Convert.ToInt32(triggers.KeyAction);
            UpdateKeyHint();

            chkMidi.Checked = triggers.MidiEnabled;
            // MIDI channel is clamped to 0..16 and the note to 0..127, so out-of-range stored
            // values cannot make NumericUpDown throw.
            nudMidiCh.Value = Clamp(triggers.MidiChannel, 0, 16);
            nudMidiNote.Value = Clamp(triggers.MidiNote, 0, 127);
            cboMidiAction.SelectedIndex = Convert.ToInt32(triggers.MidiAction);
            lblMidiNoteName.Text = MidiNames.NoteName((int)Math.Round(nudMidiNote.Value));

            chkClock.Checked = triggers.ClockEnabled;
            // A clock time that cannot be read loads as midnight.
            if (!triggers.TryGetClockTime(out TimeSpan clockTime)) clockTime = TimeSpan.Zero;
            // The picker needs a full DateTime, so today's date is combined with the time of day.
            dtpClock.Value = DateTime.Today.Add(clockTime);
            cboClockAction.SelectedIndex = Convert.ToInt32(triggers.ClockAction);

            chkTc.Checked = triggers.TimecodeEnabled;
            // A null timecode shows as all zeros.
            mtbTc.Text = triggers.Timecode ?? "00:00:00:00";
            cboTcAction.SelectedIndex = Convert.ToInt32(triggers.TimecodeAction);
            AddTimecodeStreamChoice();
            // The loopback stream is selected only when it is stored and the Ultimate feature is
            // on; otherwise the first stream is used.
            _cboTcStream.SelectedIndex = triggers.TimecodeLoopback && Features.Ultimate ? 1 : 0;

            chkOsc.Checked = triggers.OscEnabled;
            txtOscAddress.Text = triggers.OscAddress ?? "";
            cboOscAction.SelectedIndex = Convert.ToInt32(triggers.OscAction);

            chkDmx.Checked = triggers.DmxEnabled;
            // DMX channels are clamped to 1..512.
            nudDmxChannel.Value = Clamp(triggers.DmxChannel, 1, 512);
            cboDmxAction.SelectedIndex = Convert.ToInt32(triggers.DmxAction);
            chkDmxRelease.Checked = triggers.DmxStopOnRelease;
            UpdateDmxNow();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // The key box takes every key, so any of them can be assigned.
            if (ActiveControl == txtKey)
            {
                // Returning true stops the form's normal handling, so keys such as Tab, Enter and
                // Esc are assigned instead of moving focus or closing.
                CaptureKey(keyData);
                return true;
            }
            // Space plays / stops the preview, unless typing.
            if (keyData == Keys.Space && !(ActiveControl is TextBoxBase) && !_working.IsEmpty)
            {
                // Space toggles: it stops and parks the preview when anything is playing, and
                // otherwise plays from the cursor.
                if (_previewEngine.IsPlaying) StopPreviewHere();
                else StartPreview(CursorOffset());
                return true;
            }
            // Ctrl+, and Ctrl+. nudge the playhead.
            if (keyData == (Keys.Control | Keys.Oemcomma) || keyData == (Keys.Control | Keys.OemPeriod))
            {
                // Skipped in text, numeric and combo boxes, where these keys belong to the
                // control.
                if (!_working.IsEmpty && !(ActiveControl is TextBoxBase) && !(ActiveControl is NumericUpDown)
                    && !(ActiveControl is ComboBox))
                {
                    NudgePlayhead(keyData == (Keys.Control | Keys.Oemcomma) ? -1 : 1);
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void CaptureKey(Keys keyData)
        {
            // Switches on the key code with the modifiers masked off.
            switch (keyData & Keys.KeyCode)
            {
                // A modifier on its own is not a key yet.
                case Keys.None:
                case Keys.ShiftKey:
                case Keys.ControlKey:
                case Keys.Menu:
                case Keys.LWin:
                case Keys.RWin:
                    return;
                // Plain Backspace / Delete clears the key.
                case Keys.Back:
                case Keys.Delete:
                    // Backspace or Delete with a modifier, such as Ctrl+Delete, falls through and
                    // is assigned like any other key.
                    if ((keyData & Keys.Modifiers) == Keys.None)
                    {
                        _key = Keys.None;
                        txtKey.Text = "";
                        UpdateKeyHint();
                        return;
                    }
                    break;
            }
            // Stored with its modifiers. Capturing a key also ticks the key trigger on.
            _key = keyData;
            txtKey.Text = KeyMap.Describe(_key);
            chkKey.Checked = true;
            UpdateKeyHint();
        }

        private void btnKeyClear_Click(object sender, EventArgs e)
        {
            _key = Keys.None;
            txtKey.Text = "";
            chkKey.Checked = false;
            UpdateKeyHint();
        }

        private void UpdateKeyHint()
        {
            // Reserved keys are flagged, but the key is still kept.
            if (KeyMap.IsReserved(_key))
            {
                lblKeyHint.Text = "Taken";
                tipEditor.SetToolTip(lblKeyHint, "This key is used by the main screen or Script View (GO, PAUSE, Esc, D, Numpad 0, Ctrl+N/O/S). Pick another.");
                return;
            }
            lblKeyHint.Text = "";
        }

        private void txtKey_Enter(object sender, EventArgs e)
        {
            // Highlights the key box while it has focus and captures keys; leaving restores the
            // normal colour.
            txtKey.BackColor = Color.FromArgb(52, 58, 74);
        }

        private void txtKey_Leave(object sender, EventArgs e)
        {
            txtKey.BackColor = Color.FromArgb(44, 44, 52);
        }

        private void nudMidiNote_ValueChanged(object sender, EventArgs e)
        {
            lblMidiNoteName.Text = MidiNames.NoteName((int)Math.Round(nudMidiNote.Value));
        }

        private void btnMidiLearn_Click(object sender, EventArgs e)
        {
            // Learning needs an open MIDI note input.
            if (_midi == null || !_midi.IsNoteInputOpen)
            {
                StageMessageBox.Show(this, "No MIDI input is selected. Choose one in Settings → MIDI on the main screen first.",
                    "MIDI learn", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A second click cancels listening.
            _learning = !_learning;
            btnMidiLearn.Text = _learning ? "Listening…" : "Learn";
        }

        private void Midi_NoteOn(int channel, int note, int velocity)
        {
            // Only the first note after Learn is taken; learning then switches off.
            if (!_learning) return;
            _learning = false;
            btnMidiLearn.Text = "Learn";
            nudMidiCh.Value = channel;
            // Setting the note raises nudMidiNote_ValueChanged, which refreshes the note name.
            nudMidiNote.Value = note;
            chkMidi.Checked = true;
        }

        /// <summary>Shows the chosen DMX channel's live level while Art-Net is coming in.</summary>
        private void UpdateDmxNow()
        {
            if (_artNet == null) return;
            // Blank unless Art-Net is listening and has received data.
            string text = _artNet.IsListening && _artNet.HasData
                ? _artNet.Level((int)Math.Round(nudDmxChannel.Value)).ToString() : "";
            if (lblDmxNow.Text != text) lblDmxNow.Text = text;
        }

        private void nudDmxChannel_ValueChanged(object sender, EventArgs e)
        {
            UpdateDmxNow();
        }

        private void cboDmxAction_SelectedIndexChanged(object sender, EventArgs e)
        {
            // "Stop on release" is offered only when the action is Start.
            chkDmxRelease.Enabled = cboDmxAction.SelectedIndex == Convert.ToInt32(TriggerAction.Start);
        }

        private void btnDmxLearn_Click(object sender, EventArgs e)
        {
            if (_artNet == null || !_artNet.IsListening)
            {
                StageMessageBox.Show(this, "Art-Net isn't on. Turn it on in Settings → Art-Net DMX on the main screen first.",
                    "DMX learn", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A second click cancels learning.
            _dmxLearning = !_dmxLearning;
            btnDmxLearn.Text = _dmxLearning ? "Bring up…" : "Learn";
        }

        /// <summary>While learning, the first channel pushed up through half takes the trigger.</summary>
        private void ArtNet_ChannelChanged(int channel, int oldValue, int newValue)
        {
            if (!_dmxLearning) return;
            // Only an upward crossing counts: 100→200 takes the channel, while 200→255 and 150→90
            // do not.
            if (oldValue >= 128 || newValue < 128) return;
            _dmxLearning = false;
            btnDmxLearn.Text = "Learn";
            nudDmxChannel.Value = channel;
            chkDmx.Checked = true;
        }

        private bool TcListensToLoopback
        {
            // False before the stream combo exists.
            get { return _cboTcStream != null && _cboTcStream.SelectedIndex == 1; }
        }
    }
}
