/*
 * Edits a single cue through a clone (_working) of the target, and remembers the target's level
 * and pan so they can be put back. The constructor subscribes to whichever MIDI, Art-Net and
 * timecode services it is given. It builds a private preview AudioEngine, relabels behaviour
 * options for quick hits, and then loads each tab in a fixed order before wiring the waveform and
 * show-control tab and shrinking the window to the screen. On the Button tab, quick hits get
 * colours, grid size, text size and a live HitButton drawn from _working, while playlist cues get
 * a notes-only layout. OnLoad centres the dialog on its owner within that screen, and the waveform
 * loads only once the form has been shown.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;

namespace VellaVia
{
    /// <summary>A focused editor for a single cue. Audio, behaviour and trigger tabs are a cue's
    /// own settings. Level and pan changes preview live but are only committed when OK is pressed; if the
    /// window is closed or cancelled they are put back so they don't linger on the playlist.</summary>
    public partial class CueEditorForm : Form
    {
        private const double PreviewTailSeconds = 5.0;
        private const double MinRegionSec = 0.1;

        /// <summary>
        /// Read from Target in the constructor before anything is previewed, so these keep the
        /// values to restore if the edit is not committed.
        /// </summary>
        private double _originalVolumeDb;
        private double _originalPan;
        private bool _committed;

        public event EventHandler Applied;
        public CueItem Target { get; }

        /// <summary>
        /// Clone of Target taken in the constructor; the Button tab's handlers write into this copy
        /// rather than into Target, and the preview button is built on it.
        /// </summary>
        private readonly CueItem _working;
        /// <summary>
        /// A separate engine per editor, created with DuckRole.Preview and pointed at the device
        /// number the caller passes in.
        /// </summary>
        private readonly AudioEngine _previewEngine;
        private readonly MidiService _midi;
        private readonly TimecodeInput _tc;
        private readonly ArtNetReceiver _artNet;
        private bool _dmxLearning;
        private HitButton _hitPreview;              // the button as it will look in the bank
        private readonly bool _isQuickHit;          // Target lives in the quick hits panel, not the playlist
        private bool _syncing;
        private Keys _key;
        private bool _learning;

        /// <summary>Fired on every change, so a cue playing while this editor is open can follow straight away.</summary>
        public event EventHandler LiveChanged;
        private int _waveVersion;

        /// <summary>Drag the Pan track to ±100 to get clean hard-left / hard-right.</summary>
        private const int PanDetent = 4;

        private bool _tcStreamReady;
        private const string DmxAtColumn = "colDmxAt";
        private bool _fxSyncing;
        private string _fxHintText;
        private bool _outSyncing;
        private SpeakerLayout _outLayout;
        private const string RenderText = "⤓  Render  ▾";
        private const string ConvertText = "⇄  Convert to  ▾";
        private bool _rendering;
        private double _cursorSec = -1.0;
        private readonly List<EffectPreset> _presetList = new List<EffectPreset>();

        /// <summary>
        /// Designer container for components that are disposed along with the form.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Controls created by InitializeComponent; internal access lets other code in the same
        /// assembly reach them.
        /// </summary>
        internal System.Windows.Forms.Label lblName, lblFile, lblEmptyLength;
        internal System.Windows.Forms.NumericUpDown nudEmptyLength;
        internal System.Windows.Forms.TextBox txtName;
        internal System.Windows.Forms.Label lblStart, lblEnd, lblFadeIn, lblFadeOut, lblPlayLength;
        internal System.Windows.Forms.NumericUpDown nudStart, nudEnd, nudFadeIn, nudFadeOut;
        internal System.Windows.Forms.GroupBox grpTrim;
        internal System.Windows.Forms.TrackBar trkVolume, trkPan;
        internal System.Windows.Forms.Label lblVolume, lblVolumeDb, lblPan, lblPanValue, lblPanL, lblPanCenter, lblPanR;
        internal System.Windows.Forms.GroupBox grpLevel;
        internal System.Windows.Forms.CheckBox chkStopAll, chkStopPrevious, chkStartNext, chkDuckHits;
        internal System.Windows.Forms.Label lblStartNextAfter, lblStartNextSec;
        internal System.Windows.Forms.NumericUpDown nudStartNextDelay;
        internal System.Windows.Forms.GroupBox grpStart;
        internal System.Windows.Forms.CheckBox chkDuck;
        internal System.Windows.Forms.Label lblDuckPct, lblDuckDb;
        internal System.Windows.Forms.NumericUpDown nudDuckPct;
        internal System.Windows.Forms.GroupBox grpDuck;
        internal System.Windows.Forms.Label lblPostWait, lblGoLock, lblPostWaitHint, lblGoLockHint;
        internal System.Windows.Forms.NumericUpDown nudPostWait, nudGoLock;
        internal System.Windows.Forms.GroupBox grpTiming;
        internal System.Windows.Forms.CheckBox chkDisabled;
        internal System.Windows.Forms.GroupBox grpState;
        internal System.Windows.Forms.CheckBox chkKey;
        internal System.Windows.Forms.TextBox txtKey;
        internal System.Windows.Forms.Button btnKeyClear;
        internal System.Windows.Forms.Label lblKeyAction;
        internal System.Windows.Forms.ComboBox cboKeyAction;
        internal System.Windows.Forms.Label lblKeyHint;
        internal System.Windows.Forms.GroupBox grpKey;
        internal System.Windows.Forms.CheckBox chkMidi;
        internal System.Windows.Forms.Label lblMidiCh, lblMidiNote, lblMidiNoteName, lblMidiAction;
        internal System.Windows.Forms.NumericUpDown nudMidiCh, nudMidiNote;
        internal System.Windows.Forms.Button btnMidiLearn;
        internal System.Windows.Forms.ComboBox cboMidiAction;
        internal System.Windows.Forms.GroupBox grpMidi;
        internal System.Windows.Forms.CheckBox chkClock;
        internal System.Windows.Forms.DateTimePicker dtpClock;
        internal System.Windows.Forms.Label lblClockHint, lblClockAction;
        internal System.Windows.Forms.ComboBox cboClockAction;
        internal System.Windows.Forms.GroupBox grpClock;
        internal System.Windows.Forms.CheckBox chkTc;
        internal System.Windows.Forms.MaskedTextBox mtbTc;
        internal System.Windows.Forms.Label lblTcNow, lblTcAction;
        internal System.Windows.Forms.ComboBox cboTcAction, _cboTcStream;
        internal System.Windows.Forms.Button btnTcCapture;
        internal System.Windows.Forms.GroupBox grpTc;
        internal System.Windows.Forms.Label lblTriggerNote;
        internal System.Windows.Forms.CheckBox chkOsc;
        internal System.Windows.Forms.TextBox txtOscAddress;
        internal System.Windows.Forms.ComboBox cboOscAction;
        internal System.Windows.Forms.Label lblOscAction, lblOscBuiltIn;
        internal System.Windows.Forms.GroupBox grpOsc;
        internal System.Windows.Forms.CheckBox chkDmx, chkDmxRelease;
        internal System.Windows.Forms.NumericUpDown nudDmxChannel;
        internal System.Windows.Forms.Button btnDmxLearn;
        internal System.Windows.Forms.Label lblDmxNow, lblDmxAction;
        internal System.Windows.Forms.ComboBox cboDmxAction;
        internal System.Windows.Forms.GroupBox grpDmx;
        internal System.Windows.Forms.RadioButton rbModeTrim, rbModeVolume, rbModePan;
        internal System.Windows.Forms.CheckBox chkVolumeKeys, chkPanKeys;
        internal System.Windows.Forms.Button btnClearKeys;
        internal System.Windows.Forms.Label lblKeysHint;
        internal System.Windows.Forms.GroupBox grpHitColors;
        internal System.Windows.Forms.Label lblHitBack;
        internal ColorSwatches swatchBack;
        internal System.Windows.Forms.Button btnHitBackMore;
        internal System.Windows.Forms.Label lblHitText;
        internal ColorSwatches swatchText;
        internal System.Windows.Forms.Button btnHitTextMore;
        internal System.Windows.Forms.Button btnHitColorsDefault;
        internal System.Windows.Forms.GroupBox grpHitSize;
        internal System.Windows.Forms.Label lblHitW, lblHitH, lblHitSizeNote;
        internal System.Windows.Forms.NumericUpDown nudHitW, nudHitH;
        internal System.Windows.Forms.GroupBox grpHitNotes;
        internal System.Windows.Forms.Label lblHitTextSize;
        internal System.Windows.Forms.ComboBox cboHitTextSize;
        internal System.Windows.Forms.TextBox txtHitNotes;
        internal System.Windows.Forms.Label lblHitPreview;
        internal System.Windows.Forms.Panel pnlHitPreview;
        internal System.Windows.Forms.Label lblHitNameNote;
        internal System.Windows.Forms.ColorDialog dlgColor;
        internal System.Windows.Forms.TabControl tabs;
        internal System.Windows.Forms.TabPage tabAudio, tabBehaviour, tabTriggers, tabButton, tabEffects, tabOutput, tabShowControl;
        internal System.Windows.Forms.Label scLblHead, scLblTest;
        internal System.Windows.Forms.Button scBtnTest;
        internal System.Windows.Forms.Button scBtnRemove;
        private System.Windows.Forms.Button btnScLibrary;
        private System.Windows.Forms.Label lblScOutputs;
        internal System.Windows.Forms.Label scLblHelp, scLblRule, scLblTcHead,
            scLblTcStart, scLblTcEnd, scLblTcEndOk, scLblTcStartOk, scLblTcNote, scLblDmxHead, scLblDmxNote, scLblDmxTest;
        internal System.Windows.Forms.CheckBox scChkTcOut;
        internal System.Windows.Forms.TextBox scTxtTcStart, scTxtTcEnd;
        internal System.Windows.Forms.Button scBtnDmxTest;
        internal System.Windows.Forms.DataGridView scGrid, scDmxGrid;
        internal System.Windows.Forms.DataGridViewCheckBoxColumn colSendOn;
        internal System.Windows.Forms.DataGridViewComboBoxColumn colSendWhen;
        internal System.Windows.Forms.DataGridViewComboBoxColumn colSendTo;
        internal System.Windows.Forms.DataGridViewTextBoxColumn colSendMsg;
        internal System.Windows.Forms.DataGridViewTextBoxColumn colSendDelay;
        internal System.Windows.Forms.DataGridViewTextBoxColumn colSendCheck;
        internal System.Windows.Forms.DataGridViewCheckBoxColumn colDmxOn;
        internal System.Windows.Forms.DataGridViewComboBoxColumn colDmxWhen;
        internal System.Windows.Forms.DataGridViewTextBoxColumn colDmxChannels;
        internal System.Windows.Forms.DataGridViewTextBoxColumn colDmxLevel;
        internal System.Windows.Forms.DataGridViewTextBoxColumn colDmxFade;
        internal System.Windows.Forms.DataGridViewTextBoxColumn colDmxCheck;
        private System.Windows.Forms.RadioButton rbModeOsc, rbModeMidi, rbModeDmx;
        internal System.Windows.Forms.Label lblOutLayout;
        internal System.Windows.Forms.RadioButton rbOutPair;
        internal System.Windows.Forms.ComboBox cboOutPair;
        internal System.Windows.Forms.RadioButton rbOutSingle;
        internal System.Windows.Forms.ComboBox cboOutSingle;
        internal System.Windows.Forms.RadioButton rbOutPanner;
        internal System.Windows.Forms.RadioButton rbOutNative;
        internal SurroundPanView panOut;
        internal System.Windows.Forms.Label lblOutWidth;
        internal System.Windows.Forms.TrackBar trkOutWidth;
        internal System.Windows.Forms.Label lblOutWidthValue;
        internal System.Windows.Forms.Label lblOutLfe;
        internal System.Windows.Forms.TrackBar trkOutLfe;
        internal System.Windows.Forms.Label lblOutLfeValue;
        internal System.Windows.Forms.CheckBox chkOutCenter;
        internal System.Windows.Forms.Button btnOutFront, btnOutMiddle;
        internal System.Windows.Forms.Label lblOutHint;
        internal EffectRack fxRack;
        internal System.Windows.Forms.Label lblFxTitle;
        internal System.Windows.Forms.ComboBox cboFxPreset;
        internal System.Windows.Forms.Button btnFxSavePreset, btnFxDeletePreset;
        internal System.Windows.Forms.CheckBox chkBypassAll;
        internal System.Windows.Forms.Label lblFxHint;
        internal System.Windows.Forms.GroupBox grpFxKeys;
        internal System.Windows.Forms.Label lblFxKeyAt;
        internal System.Windows.Forms.ListBox lstFxKeys;
        internal System.Windows.Forms.NumericUpDown nudFxKeyTime;
        internal System.Windows.Forms.ComboBox cboFxKeyState;
        internal System.Windows.Forms.Button btnFxKeyAdd, btnFxKeyPlayhead, btnFxKeyRemove;
        internal EffectParamPanel fxParams;
        internal EqCurveView eqCurve;
        internal System.Windows.Forms.Button btnRenderAudio;
        internal System.Windows.Forms.Button btnRenderFx;
        internal System.Windows.Forms.Button btnConvert;
        internal System.Windows.Forms.Button btnFxPreview, btnFxPreviewStop;
        internal System.Windows.Forms.Label lblFxReduction, lblFxPreviewTime;
        internal System.Windows.Forms.ToolTip tipEditor;
        internal System.Windows.Forms.ContextMenuStrip cmsConvert, cmsExport;
        internal System.Windows.Forms.Label lblPreviewTime;
        internal WaveformView wavView;
        internal System.Windows.Forms.Button btnPreview, btnPreviewStop, btnPreviewEnd, btnResetTrim, btnRemoveFile, btnChooseFile;
        internal System.Windows.Forms.Label lblFileInfo;
        internal System.Windows.Forms.TextBox txtFile;
        internal System.Windows.Forms.OpenFileDialog dlgFile;
        internal System.Windows.Forms.Button btnOK;
        internal System.Windows.Forms.Button btnCancel;
        internal System.Windows.Forms.Timer tmrPreview;

        /// <summary>
        /// Builds the editor around a clone of target; the services may be null, and each one is
        /// only subscribed to when it is present.
        /// </summary>
        public CueEditorForm(CueItem target, MasterBus master, MidiService midi, TimecodeInput tc,
                             ArtNetReceiver artNet, bool isQuickHit, string oscBase, int previewDevice)
        {
            // Must run first: every line below reads or changes controls that only exist once this
            // has built them.
            InitializeComponent();
            swatchBack.ColorPicked += swatchBack_ColorPicked;   // attached in code so it survives regeneration
            swatchText.ColorPicked += swatchText_ColorPicked;
            if (Program.AppIcon != null) Icon = Program.AppIcon;

            Target = target;
            // From here on the edits land on the clone, so Target itself keeps its values until
            // they are copied back.
            _working = target.Clone();
            _originalVolumeDb = target.VolumeDb;
            _originalPan = target.Pan;
            // A file-backed cue, or any YouTube cue, gets a concrete end point from
            // EffectiveEndSec so the trim end shows a real time; an empty cue that isn't YouTube
            // keeps its own EndSec.
            if (_working.IsEmpty == false || _working.IsYouTube) _working.EndSec = target.EffectiveEndSec;

            _midi = midi;
            _tc = tc;
            _artNet = artNet;
            _isQuickHit = isQuickHit;
            // The preview plays on the device number given by the caller, not on the show output,
            // unless the check below finds they are the same device.
            _previewEngine = new AudioEngine(master, DuckRole.Preview) { DeviceNumber = previewDevice };
            // Sharing the show output? Then Render to file / Render to device must put the corrected
            // speaker layout on this device too — otherwise a preview and a render quietly differ.
            // A render's own target drives the render, and the device-change handler in Render()
            // restores this afterwards.
            if (previewDevice == AudioDevices.FindOutput(AppSettings.Current.OutputDevice, null, "Audio output"))
                _previewEngine.Layout = Speakers.ActiveLayout;
            // Left blank when no OSC base address is given; otherwise the base is placed in front
            // of each built-in address so the hint shows full paths.
            lblOscBuiltIn.Text = string.IsNullOrEmpty(oscBase) ? "" :
                "Built in:  " + oscBase + "/play   /pause   /stop   /restart   /panic   /disable   /enable\r\n" +
                "           " + oscBase + "/volume/up|down|<dB>   " + oscBase + "/pan/up|down|<-100…100>";

            if (isQuickHit)
            {
                Text = "Edit quick hit";
                btnRemoveFile.Visible = false;                      
                chkStopAll.Text = "Stop everything else";                              // in a quick hit this means the whole playlist too
                tipEditor.SetToolTip(chkStopAll, "All playlist cues and every other quick hit stop when this hit starts");
                chkStopPrevious.Text = "Stop the hit before this";
                tipEditor.SetToolTip(chkStopPrevious, "The quick hit before this one in the panel stops when this one starts");
                chkStartNext.Text = "Start the next hit as well";
                tipEditor.SetToolTip(chkStartNext, "The quick hit after this one in the panel starts at the same time");
                chkDuckHits.Text = "Duck other quick hits too";
                chkDisabled.Text = "Disabled — keep this hit, but ignore clicks and triggers";
                nudPostWait.Enabled = false;                          // quick hits play once and never roll on
                // Quick hits don't wait to start the next one, so the delay box and both of its
                // labels are hidden rather than disabled.
                lblStartNextAfter.Visible = nudStartNextDelay.Visible = lblStartNextSec.Visible = false;
                lblPostWaitHint.Text = "Quick hits play once and don't play next, so post-wait doesn't apply.";
            }

            // Each service is optional; a null one is skipped, so its handler is never attached.
            if (_midi != null) _midi.NoteOn += Midi_NoteOn;
            if (_artNet != null) _artNet.ChannelChanged += ArtNet_ChannelChanged;
            if (_tc != null)
            {
                _tc.TimecodeReceived += Timecode_Received;
                // Shows the last timecode at once if one has already arrived, instead of leaving
                // the label blank until the next frame.
                if (_tc.HasTimecode) lblTcNow.Text = _tc.LastTimecode.ToString();
            }

            // The tabs load in this order, and LoadButtonTab is what creates _hitPreview, so
            // handlers that check it for null do nothing until that call has run.
            txtName.Text = _working.DisplayName;
            LoadAudioTab();
            LoadBehaviourTab();
            LoadTriggersTab();
            LoadButtonTab();
            LoadEffectsTab();
            LoadOutputTab();
            BuildExportMenu();
            ApplyEditionLocks();
            // Runs after the loads and replaces the "Edit quick hit" caption set above with the
            // name-based title.
            UpdateTitle();
            // Started only after every tab has been filled, so the timer never sees half-loaded
            // controls.
            tmrPreview.Start();

            // The circle is draggable, but stays inside the region being edited — that is
            // what makes it a "set the cue's start point" control rather than a transport.
            wavView.PlayheadDraggable = true;
            wavView.PlayheadClampToRegion = true;
            // The waveform reports both a seek in progress and a finished seek, so dragging and
            // releasing can be handled separately.
            wavView.SeekRequested += WavView_SeekRequested;
            wavView.SeekCommitted += WavView_SeekCommitted;
            InitShowControlTab();
            InitShowControlKeys();
            // Comes last, after every control and tab has been laid out at its design size.
            FitToScreen();
        }

        /// <summary>A design-time size of 1462x1025 is taller than a 1366x768 laptop's work area, so the
        /// buttons at the bottom vanish below the taskbar. Cap the form to the working area and lower its
        /// minimum to match — the dialog is padded with spare room and the display scales, so a laptop
        /// simply shows the same layout a little smaller rather than burying the OK button.</summary>
        private void FitToScreen()
        {
            // Uses the screen under the mouse pointer, not the owner's screen. The window only
            // ever shrinks here, never grows, and each dimension is capped on its own.
            var area = Screen.FromPoint(Cursor.Position).WorkingArea;
            if (Width > area.Width || Height > area.Height)
            {
                // The minimum is lowered first because WinForms raises Size back up to
                // MinimumSize. For example, a 1462x1025 form on a 1366x728 work area ends up at
                // 1366x728.
                MinimumSize = new Size(Math.Min(MinimumSize.Width, area.Width),
                                       Math.Min(MinimumSize.Height, area.Height));
                Size = new Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
            }
        }

        /// <summary>
        /// Length in seconds of the working copy's Duration, so it follows edits to _working rather
        /// than to Target.
        /// </summary>
        private double DurationSec { get => _working.Duration.TotalSeconds; }

        /// <summary>
        /// Trims the name box and falls back to "(unnamed)" when it is blank. For example, "  Intro
        /// " gives "Edit — Intro" for a playlist cue and "Quick hit — Intro" for a quick hit.
        /// </summary>
        private void UpdateTitle()
        {
            string name = txtName.Text.Trim();
            Text = (_isQuickHit ? "Quick hit" : "Edit") + " — " + (name.Length > 0 ? name : "(unnamed)");
        }
        /// <summary>
        /// The name is copied into _working only while _hitPreview exists, which means only for
        /// quick hits after LoadButtonTab has run.
        /// </summary>
        private void txtName_TextChanged(object sender, EventArgs e)
        {
            UpdateTitle();
            if (_hitPreview != null)
            {
                // The preview sits in the bank, so the name the operator is typing shows up live.
                string name = txtName.Text.Trim();
                // A blank name is not written, so _working keeps its previous DisplayName and the
                // preview never draws an empty label.
                if (name.Length > 0) _working.DisplayName = name;
                _hitPreview.Invalidate();
            }
        }

        /// <summary>
        /// Fills the Button tab. Quick hits get colour, size and text-size pickers plus a preview
        /// button, and playlist cues get only the notes box, re-laid out to fill the tab.
        /// </summary>
        private void LoadButtonTab()
        {
            // Null notes show as an empty box.
            txtHitNotes.Text = _working.Notes ?? "";
            if (!_isQuickHit)
                {
                    // Playlist cues also get notes — shown beneath the name and sent over OSC as
                    // cue_notes / next_notes. Lay the group down where the button options sit.
                    tabButton.Text = "Notes";
                    grpHitColors.Visible = grpHitSize.Visible = lblHitPreview.Visible =
                        pnlHitPreview.Visible = lblHitNameNote.Visible = false;
                    grpHitNotes.Location = grpHitColors.Location;
                    grpHitNotes.Size = new Size(tabButton.ClientSize.Width - grpHitNotes.Left * 2,
                                                LogicalToDeviceUnits(200));
                    // Tall enough for the text box plus the 12 px bottom margin txtHitNotes is
                    // anchored with — otherwise it slides up under the group's title.
                    txtHitNotes.Size = new Size(grpHitNotes.ClientSize.Width - txtHitNotes.Left * 2,
                                                grpHitNotes.ClientSize.Height - txtHitNotes.Top - LogicalToDeviceUnits(12));
                    grpHitNotes.Anchor = txtHitNotes.Anchor =
                        AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
                    grpHitNotes.Text = "Notes (shown under the cue's name, and sent by OSC output as cue_notes / next_notes)";
                    // Returns before the quick-hit setup, so _hitPreview stays null for playlist
                    // cues and every preview-dependent handler does nothing for them.
                    return;
                }

            lblName.Text = "Button";                              // the Name box on this tab is the button's label
            tipEditor.SetToolTip(txtName, "The name shown at the top of the button");

            // Keeps the stored grid size between 1 and the control's maximum, since a
            // NumericUpDown rejects a Value outside its range. A stored GridW of 0 opens as 1. Any
            // ValueChanged raised here finds _hitPreview still null, so it doesn't write back.
            nudHitW.Value = Clamp(_working.GridW, 1, (int)Math.Round((double)nudHitW.Maximum));
            nudHitH.Value = Clamp(_working.GridH, 1, (int)Math.Round((double)nudHitH.Maximum));

            // The names are added in the same order as HitTextSizes, so a combo index maps
            // straight onto a size.
            cboHitTextSize.Items.Clear();
            cboHitTextSize.Items.AddRange(HitTextSizeNames);
            // The 0 / 0.5 / 0.75 / 1 / 2 choices are pinned because they're what every existing
            // button uses, but anything set elsewhere — another running copy, or a hand-edited
            // VellaVia.ini — must still open here truthfully. Add it rather than misreading it as
            // "Default", which Save would then quietly write back.
            int si = Array.IndexOf(HitTextSizes, _working.HitTextSize);
            // A stored size not in the list is mapped to the nearest positive entry, and zero is
            // never chosen. For example, with entries 0.5 and 0.75 a stored 0.6 is 0.1 and 0.15
            // away, so 0.5 is selected. First() needs at least one positive entry.
            if (si < 0)
            {
                si = Array.IndexOf(HitTextSizes, HitTextSizes
                    .Where(v => v > 0).OrderBy(v => Math.Abs(v - _working.HitTextSize)).First());
            }
            // _hitPreview is still null here, so the SelectedIndexChanged handler returns without
            // overwriting _working.HitTextSize with the mapped value.
            cboHitTextSize.SelectedIndex = si;

            // The preview is drawn from _working itself, so invalidating it after any edit
            // repaints it with the current settings.
            _hitPreview = new HitButton(_working) { IsPreview = true };
            pnlHitPreview.Controls.Add(_hitPreview);
            SizeHitPreview();
        }

        /// <summary>Fit the preview button to the slot the picker defines — at the same 58 × 30 px
        /// a bank cell uses, so what's shaded here is what the operator will get.</summary>
        private void SizeHitPreview()
        {
            // Does nothing for playlist cues, which never create the preview.
            if (_hitPreview == null) return;
            int cell = LogicalToDeviceUnits(58), rowH = LogicalToDeviceUnits(30), gap = LogicalToDeviceUnits(4);
            // N cells have N-1 gaps, so width is N*(cell+gap)-gap. At 100% scaling, 3 columns give
            // 3*62-4 = 182 px and 2 rows give 2*34-4 = 64 px. Each is capped to the panel's client
            // size minus 8 so a margin always shows.
            int w = Math.Min(pnlHitPreview.ClientSize.Width - 8, (int)Math.Round(nudHitW.Value) * (cell + gap) - gap);
            int h = Math.Min(pnlHitPreview.ClientSize.Height - 8, (int)Math.Round(nudHitH.Value) * (rowH + gap) - gap);
            // Centres the capped rectangle in the panel.
            _hitPreview.Bounds = new Rectangle((pnlHitPreview.ClientSize.Width - w) / 2,
                                               (pnlHitPreview.ClientSize.Height - h) / 2, w, h);
            _hitPreview.Invalidate();
        }

        private void cboHitTextSize_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Ignores changes made while loading (no preview yet) and a cleared selection, whose
            // index of -1 would be out of range.
            if (_hitPreview == null || cboHitTextSize.SelectedIndex < 0) return;
            _working.HitTextSize = HitTextSizes[cboHitTextSize.SelectedIndex];
            _hitPreview.Invalidate();
        }

        private void HitSize_ValueChanged(object sender, EventArgs e)
        {
            if (_hitPreview == null) return;
            // The spinners hold decimals, but the grid size is stored as whole cells.
            _working.GridW = (int)Math.Round(nudHitW.Value);
            _working.GridH = (int)Math.Round(nudHitH.Value);
            SizeHitPreview();
        }

        private void txtHitNotes_TextChanged(object sender, EventArgs e)
        {
            // The handler can fire before the constructor assigns _working, for example while
            // InitializeComponent sets the box's initial text, so a null working copy is skipped.
            if (_working == null) return;
            // Notes are saved for both kinds of cue; only the repaint below depends on there being
            // a preview.
            _working.Notes = txtHitNotes.Text;
            _hitPreview?.Invalidate();
        }

        private void swatchBack_ColorPicked(Color c)
        {
            // Stored as a packed ARGB integer, the same form the More buttons write.
            _working.HitBackColor = c.ToArgb();
            _hitPreview?.Invalidate();
        }

        private void swatchText_ColorPicked(Color c)
        {
            _working.HitTextColor = c.ToArgb();
            _hitPreview?.Invalidate();
        }

        private void btnHitBackMore_Click(object sender, EventArgs e)
        {
            // Opens on the colour HitButton currently derives for this cue, so the dialog starts
            // from what the button shows.
            dlgColor.Color = HitButton.BackFor(_working);
            if (dlgColor.ShowDialog(this) != DialogResult.OK) return;
            // Alpha is forced to 255, so the stored background is always opaque whatever the
            // dialog returns.
            _working.HitBackColor = Color.FromArgb(255, dlgColor.Color).ToArgb();
            _hitPreview?.Invalidate();
        }

        private void btnHitTextMore_Click(object sender, EventArgs e)
        {
            dlgColor.Color = HitButton.TextFor(_working);
            if (dlgColor.ShowDialog(this) != DialogResult.OK) return;
            // As with the background, the text colour is stored fully opaque.
            _working.HitTextColor = Color.FromArgb(255, dlgColor.Color).ToArgb();
            _hitPreview?.Invalidate();
        }

        private void btnHitColorsDefault_Click(object sender, EventArgs e)
        {
            // Writes 0 to both colour fields; the preview then repaints with whatever HitButton
            // derives from those values.
            _working.HitBackColor = 0;
            _working.HitTextColor = 0;
            _hitPreview?.Invalidate();
        }
        protected override void OnLoad(EventArgs e)
        {
            // It opens where the owner is, not wherever windows last remembered "Edit" was.
            // Using the owner's own location keeps it on whatever its screen's scaling is, so a
            // laptop beside a wall monitor doesn't get a dialog 1.4x bigger than the window the
            // operator is working in.
            if (Owner != null)
            {
                StartPosition = FormStartPosition.Manual;
                // Centres on the owner and then clamps to that screen's work area, applying Min
                // before Max so the left and top edges win when the form is larger than the area.
                // For example, an 800-wide owner at x=0 with a 1200-wide form gives x = -200,
                // which is clamped to wa.Left.
                var wa = Screen.FromControl(Owner).WorkingArea;
                int x = Owner.Left + (Owner.Width - Width) / 2;
                int y = Owner.Top + (Owner.Height - Height) / 2;
                Location = new Point(Math.Max(wa.Left, Math.Min(x, wa.Right - Width)),
                                     Math.Max(wa.Top, Math.Min(y, wa.Bottom - Height)));
            }
            // Called after Location is set, so the form is placed before the base load logic runs.
            base.OnLoad(e);
        }

        /// <summary>
        /// The waveform is loaded after the form first appears, not in the constructor.
        /// </summary>
        private void CueEditorForm_Shown(object sender, EventArgs e) { LoadWaveform(); }

        /// <summary>Owner-drawn tab headers: the selected tab gets a lighter fill and bright text,
        /// the others a darker fill and dimmed text.</summary>
        private void tabs_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Fills each header itself, lighter for the selected tab, and draws the page text
            // centred in the form's font.
            bool selected = e.Index == tabs.SelectedIndex;
            using (var br = new SolidBrush(selected ? Color.FromArgb(34, 34, 40) : Color.FromArgb(24, 24, 28)))
                e.Graphics.FillRectangle(br, e.Bounds);
            TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, Font, e.Bounds,
                selected ? Theme.TextBright : Theme.TextDim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Fixed choice texts for when an action fires: when the cue starts, when it stops, or at a
        /// keyframe time.
        /// </summary>
        private const string WhenStart = "When it starts";
        private const string WhenStop = "When it stops";
        private const string WhenAt = "At a time (keyframe)";

    }
}
