using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using NAudio.Wave;

namespace VellaVia;

/// <summary>
/// Rehearsal window: a play console for working out IN and OUT points for this cue. Stands apart from
/// the show: none of it changes the cue, though the settings can be remembered per file. Stop button,
/// double-click to set IN, and pan control. Its own output, its
/// own stream of the file, so a rehearsal can run while the cue is live (even on the same audio device).
/// </summary>
[System.ComponentModel.DesignerCategory("Code")]
public class RehearsalForm : Form
{
    private readonly string _file;
    private readonly string _cueName;
    private readonly int _mainDevice;
    private readonly int _previewDevice;

    private RehearsalSource _source;
    private TimeStretchProvider _stretch;
    private RehearsalMixProvider _mix;
    private IPlaybackOutput _out;
    private SafeSampleProvider _safe;   // catches errors raised while the output reads
    private bool _failureShown;         // one red notice per fault, not one per interface tick
    private bool _outputEnded;           // the output went silent, gracefully or not: nothing is playing now
    private int _outDevice;
    private bool _loading = true;
    private double _lastShownPos = -1;
    private RampedLoop _ramp;            // an in-progress ramped loop, null when none
    private bool _rampLoopWas;
    private bool _rampSetting;           // the window is moving the loop/speed itself, not the user

    // UI
    private WaveformView wav = new WaveformView();
    private Label lblTitle = new Label(), lblTimes = new Label();
    private Button btnPlay = new Button(), btnStop = new Button(), btnFromIn = new Button(),
        btnLoop = new Button(), btnMarkIn = new Button(), btnMarkOut = new Button(), btnWhole = new Button();
    private TrackBar trkVolume = new TrackBar(), trkPan = new TrackBar(), trkSpeed = new TrackBar(), trkPitch = new TrackBar();
    private Label lblVolume = new Label(), lblPan = new Label(), lblSpeed = new Label(), lblPitch = new Label();
    private ComboBox cboOutput = new ComboBox();
    private CheckBox chkRemember = new CheckBox();
    private Button btnForget = new Button();
    private Button btnRamp = new Button();
    private RadioButton rbRampStep = new RadioButton(), rbRampLoops = new RadioButton();
    private NumericUpDown nudRampStep = new NumericUpDown(), nudRampLoops = new NumericUpDown();
    private Label lblRamp = new Label();
    private System.Windows.Forms.Timer tmr = new System.Windows.Forms.Timer { Interval = 30 };
    private ToolTip tips = new ToolTip();

    static readonly Color Cyan = ToolbarIcons.Cyan;
    static readonly Color Field = Color.FromArgb(44, 44, 52);        // inputs sit in this colour, raised off the panels

    double _lastIn = -1;   // so dragging the IN marker, not just any region change, is what moves the playhead

    private const int TBM_SETTIC = 0x0404;
    private const int TBM_CLEARTICS = 0x0409;

    /// <summary>Force a TrackBar to show a tick every <paramref name="every"/> units.</summary>
    static void SetExactTicks(TrackBar trk, int every)
    {
        void Apply()
        {
            // clear the default ticks, then add one every N
            SendTrackMessage(trk.Handle, TBM_CLEARTICS, IntPtr.Zero, IntPtr.Zero);
            // Ticks go from Minimum + every up to below Maximum. VOLUME (-40..12, every 6) gets
            // -34, -28, …, 8; PAN (-100..100, every 50) gets -50, 0, 50.
            for (int i = trk.Minimum + every; i < trk.Maximum; i += every)
                SendTrackMessage(trk.Handle, TBM_SETTIC, IntPtr.Zero, (IntPtr)i);
            trk.Invalidate();
        }
        // Ticks live in the native control. They are set now if the handle exists and again
        // whenever it is recreated.
        if (trk.IsHandleCreated) Apply();
        trk.HandleCreated += (_, __) => Apply();
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessageW")]
    private static extern IntPtr SendTrackMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    public RehearsalForm(string cueName, string audioFile, int mainDevice, int previewDevice)
    {
        _file = audioFile; _cueName = cueName; _mainDevice = mainDevice; _previewDevice = previewDevice;
        Text = "Rehearsal — " + cueName;
        if (Program.AppIcon != null) Icon = Program.AppIcon;
        BackColor = Theme.PanelBack; ForeColor = Theme.TextBright;
        Font = new Font("Segoe UI", 9f);
        AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96);
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1040, 568);
        MinimumSize = new Size(820, 528);
        KeyPreview = true;
        BuildUi();
    }

    void BuildUi()
    {
        lblTitle.Text = "REHEARSAL  ·  " + _cueName;
        lblTitle.Font = new Font("Segoe UI Semibold", 13f);
        lblTitle.ForeColor = Cyan;
        lblTitle.Location = new Point(16, 12); lblTitle.AutoSize = true;
        // a cue name such as "1_Lichter_an" starts with a digit plus underscore, which WinForms reads as a
        // Ctrl+1 accelerator prefix and strips from the heading. Show the file name exactly as written.
        lblTitle.UseMnemonic = false;
        Controls.Add(lblTitle);

        var note = new Label { Text = "For rehearsals only: nothing here changes the cue or the show. GO keys play/pause · I mark IN · O mark OUT · L loop · R ramped loop · , or Home to IN · . or End to OUT · < > move · double-click sets IN · Esc close", Location = new Point(18, 40), AutoSize = true, ForeColor = Theme.TextDim };
        Controls.Add(note);

        wav.Location = new Point(16, 66); wav.Size = new Size(ClientSize.Width - 32, 220);
        wav.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        wav.ShowFadeHandles = false;
        wav.EditMode = WaveEditMode.Trim;   // this editor only ever sets IN/OUT
        tips.SetToolTip(wav, "Drag the green IN and red OUT markers, or click anywhere to play from there");
        Controls.Add(wav);

        int y = 66 + 220 + 12;
        lblTimes.Location = new Point(16, y); lblTimes.Size = new Size(ClientSize.Width - 32, 22);
        lblTimes.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        lblTimes.Font = new Font("Consolas", 10.5f);
        lblTimes.UseMnemonic = false;
        Controls.Add(lblTimes);

        y += 30;
        int bx = 16;
        foreach (var (b, caption, wide, tip) in new (Button, string, int, string)[]
        {
            (btnPlay, "▶  PLAY", 120, "Play / pause (your GO keys, or the PAUSE key)"),
            (btnStop, "■  STOP", 96, "Stop and go back to IN (Esc, as on the main screen)"),
            (btnFromIn, "⏮  TO IN", 110, "Move the playhead to IN (Home or ,): PLAY starts from there. While playing, it jumps there. ( . or End: to OUT)"),
            (btnLoop, "", 120, "Loop between IN and OUT (L)"),
            (btnMarkIn, "MARK IN", 104, "Set IN where it's playing now (I)"),
            (btnMarkOut, "MARK OUT", 104, "Set OUT where it's playing now (O)"),
            (btnWhole, "WHOLE FILE", 104, "IN and OUT back to the start and end of the file"),
        })
        {
            StyleButton(b, caption, bx, y, wide, 38);
            tips.SetToolTip(b, tip);
            // A wider gap after LOOP sets the mark and region buttons apart.
            bx += wide + (b == btnLoop ? 28 : 8);
        }
        btnPlay.BackColor = Color.FromArgb(32, 150, 72);
        btnMarkIn.ForeColor = Color.FromArgb(60, 200, 110);
        btnMarkOut.ForeColor = Color.FromArgb(230, 80, 80);
        btnPlay.Click += (s, e) => TogglePlay();
        btnStop.Click += (s, e) => StopPlayback();
        btnFromIn.Click += (s, e) => MovePlayhead(wav.StartSec);
        btnLoop.Click += (s, e) => SetLoop(!_source.LoopOn);
        btnMarkIn.Click += (s, e) => MarkIn();
        btnMarkOut.Click += (s, e) => MarkOut();
        btnWhole.Click += (s, e) => SetRegion(0, _source.DurationSec);

        y += 56;
        AddSlider("VOLUME", trkVolume, lblVolume, 16, y, -40, 12, 0, 6, "Right-click (or double-click the value) for 0 dB");
        AddSlider("SPEED", trkSpeed, lblSpeed, 266, y, 50, 150, 100, 10, "Slower or faster without changing the pitch. Right-click for 100%.");
        AddSlider("PITCH", trkPitch, lblPitch, 516, y, -12, 12, 0, 1, "Higher or lower without changing the speed (semitones). Right-click for 0.");
        AddSlider("PAN", trkPan, lblPan, 766, y, -100, 100, 0, 50, "Clicks to the center as you drag past it. Right-click for center.");
        AddRightClickDefault(trkVolume, 0); AddRightClickDefault(trkSpeed, 100); AddRightClickDefault(trkPitch, 0); AddRightClickDefault(trkPan, 0);
        trkVolume.ValueChanged += (s, e) => ApplyMix();
        trkPan.ValueChanged += (s, e) =>
        {
            // with the left button held, values close to the centre snap to it
            if (MouseButtons == MouseButtons.Left && trkPan.Value != 0 && Math.Abs(trkPan.Value) <= 4)
            {
                trkPan.Value = 0;
                return;
            }
            ApplyMix();
        };
        // Order matters. A manual SPEED change during a ramp retargets it before the new speed is
        // applied, and the idle hint is refreshed only when no ramp is running.
        trkSpeed.ValueChanged += (s, e) => { if (_ramp != null && !_rampSetting) RetargetRamp(); ApplyMix(); if (_ramp == null) UpdateRampHint(); };
        trkPitch.ValueChanged += (s, e) => ApplyMix();
        lblVolume.DoubleClick += (s, e) => trkVolume.Value = 0;
        lblPan.DoubleClick += (s, e) => trkPan.Value = 0;
        lblSpeed.DoubleClick += (s, e) => trkSpeed.Value = 100;
        lblPitch.DoubleClick += (s, e) => trkPitch.Value = 0;

        // Rows: ramped loop, then Play to and Remember
        y += 74;
        BuildRampRow(y);
        y += 50;

        Controls.Add(new Label { Text = "Play to", Location = new Point(16, y + 4), AutoSize = true, ForeColor = Theme.TextDim, Anchor = AnchorStyles.Bottom | AnchorStyles.Left });
        cboOutput.Location = new Point(70, y); cboOutput.Width = 220; cboOutput.DropDownStyle = ComboBoxStyle.DropDownList;
        cboOutput.FlatStyle = FlatStyle.Flat;
        cboOutput.BackColor = Field;
        cboOutput.ForeColor = Theme.TextBright;
        cboOutput.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        // The preview is offered when there is a preview device; when it is the main device itself,
        // only if the main bus is there to share it.
        cboOutput.Items.Add("Main output (the show's)"); cboOutput.Items.Add("Preview output (headphones)");
        cboOutput.SelectedIndex = 0;
        // The device choice is offered only when a preview device exists. If that is the main
        // device itself, the main bus must be there to share it.
        cboOutput.Enabled = _previewDevice >= 0 && (_previewDevice != _mainDevice || AudioSystem.MainBus != null);
        cboOutput.SelectedIndexChanged += (s, e) => ChangeOutput();
        Controls.Add(cboOutput);

        chkRemember.Text = "Remember these settings for this file";
        chkRemember.Checked = true; chkRemember.AutoSize = true;
        chkRemember.Location = new Point(320, y + 2);
        chkRemember.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        tips.SetToolTip(chkRemember, "IN, OUT, loop, volume, pan, speed and pitch come back next time this file is rehearsed. The show is never changed.");
        Controls.Add(chkRemember);
        StyleButton(btnForget, "Forget saved settings", 590, y - 3, 170, 30);
        btnForget.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        btnForget.Font = Font;
        btnForget.Click += (s, e) => ForgetSaved();

        // Everything below the waveform that is still anchored top-left moves with the bottom edge instead.
        foreach (Control c in Controls)
        {
            // 298 is the top of the times row (66 + 220 + 12), so this catches only the controls
            // below the waveform.
            if (c.Top >= 298 && c != lblTimes && c.Anchor == (AnchorStyles.Top | AnchorStyles.Left))
                c.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        }
        wav.MarkersChanged += (s, e) => RegionFromWaveform();
        wav.PlayheadDraggable = true;
        wav.SeekRequested += sec => MovePlayhead(sec);
        // Double-click keeps OUT unless it would fall within 0.1 s of the new IN.
        wav.DoubleClickAt += sec => SetRegion(sec, Math.Max(wav.EndSec, sec + 0.1));
        tmr.Tick += (s, e) => Tick();
    }

    /// <summary>The ramped-loop row: one button, then the two ways to ask for it, each keeping its own.</summary>
    void BuildRampRow(int y)
    {
        StyleButton(btnRamp, "", 16, y, 170, 34);
        btnRamp.Click += (s, e) => ToggleRamp();
        tips.SetToolTip(btnRamp, "Loops IN to OUT, a little faster each time round, from the SPEED setting up to 100%. Plays once at 100%, then stops (R).");

        int x = 200;
        var bits = new (Control c, string text)[]
        {
            (rbRampStep, "Raise the speed by"), (nudRampStep, ""), (new Label(), "% each loop"),
            (rbRampLoops, "or reach 100% in"), (nudRampLoops, ""), (new Label(), "loops"),
        };
        foreach (var (c, text) in bits)
        {
            if (c is NumericUpDown n)
            {
                n.Width = 52;
                n.TextAlign = HorizontalAlignment.Right;
                n.BackColor = Field; n.ForeColor = Theme.TextBright;
                n.BorderStyle = BorderStyle.FixedSingle;
                n.Location = new Point(x, y + 6);
            }
            else
            {
                c.Text = text; c.ForeColor = c is Label ? Theme.TextDim : Theme.TextBright;
                c.AutoSize = true;
                c.Location = new Point(x, y + (c is Label ? 9 : 7));
                if (c is Label lbl) lbl.UseMnemonic = false;
            }
            Controls.Add(c);
            x += (c is NumericUpDown ? c.Width : c.PreferredSize.Width) + (c == rbRampStep || c == rbRampLoops ? 2 : c is Label ? 18 : 6);
        }
        nudRampStep.Minimum = 1; nudRampStep.Maximum = 50; nudRampStep.Value = 10;
        nudRampLoops.Minimum = 1; nudRampLoops.Maximum = 50; nudRampLoops.Value = 6;
        rbRampStep.Checked = true;
        tips.SetToolTip(rbRampStep, "The same increase every time round");
        tips.SetToolTip(rbRampLoops, "Works out the increase: from 40% in 6 loops is 10% a loop");
        // editing a figure is the same ask as clicking its radio
        nudRampStep.ValueChanged += (s, e) => { rbRampStep.Checked = true; UpdateRampHint(); };
        nudRampLoops.ValueChanged += (s, e) => { rbRampLoops.Checked = true; UpdateRampHint(); };
        nudRampStep.Enter += (s, e) => rbRampStep.Checked = true;
        nudRampLoops.Enter += (s, e) => rbRampLoops.Checked = true;
        // Radios in one container uncheck each other, so this single handler also fires when the
        // loops radio is chosen.
        rbRampStep.CheckedChanged += (s, e) => UpdateRampHint();

        lblRamp.AutoSize = true; lblRamp.ForeColor = Theme.TextDim;
        lblRamp.UseMnemonic = false;
        lblRamp.Location = new Point(x + 6, y + 9);
        Controls.Add(lblRamp);
        ShowRampButton();
    }

    void StyleButton(Button b, string caption, int px, int py, int wide, int high)
    {
        b.Text = caption; b.Location = new Point(px, py); b.Size = new Size(wide, high);
        b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0;
        b.BackColor = Theme.ControlBack; b.ForeColor = Theme.TextBright;
        b.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        b.UseVisualStyleBackColor = false; b.Cursor = Cursors.Hand; b.TabStop = false;
        Controls.Add(b);
    }

    /// <summary>A right-click on the trackbar puts it back to its default value.</summary>
    static void AddRightClickDefault(TrackBar trk, int defaultValue)
    {
        trk.MouseDown += (s, e) =>
        {
            if (e.Button == MouseButtons.Right) trk.Value = defaultValue;
        };
    }

    void AddSlider(string caption, TrackBar trk, Label valueLabel, int px, int py, int min, int max, int value, int ticks, string tip)
    {
        Controls.Add(new Label { Text = caption, Location = new Point(px, py), AutoSize = true, ForeColor = Theme.TextDim, Font = new Font("Segoe UI", 8f, FontStyle.Bold) });
        valueLabel.Location = new Point(px + 150, py - 2); valueLabel.Size = new Size(84, 20);
        // RIGHT-aligned, so the value lines up with the right end of its slider
        valueLabel.TextAlign = ContentAlignment.MiddleRight;
        valueLabel.ForeColor = Cyan; valueLabel.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        valueLabel.Cursor = Cursors.Hand;
        tips.SetToolTip(valueLabel, tip);
        Controls.Add(valueLabel);
        trk.Location = new Point(px - 6, py + 18); trk.Size = new Size(246, 40);
        trk.Minimum = min; trk.Maximum = max; trk.Value = value;
        trk.TickFrequency = ticks; trk.TickStyle = TickStyle.BottomRight;
        trk.LargeChange = ticks; trk.SmallChange = 1; trk.TabStop = false;
        tips.SetToolTip(trk, tip);
        Controls.Add(trk);
        SetExactTicks(trk, ticks);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Without the source nothing else can work, so the window closes after the warning.
        try { _source = new RehearsalSource(_file); }
        catch (Exception ex)
        {
            StageMessageBox.Show(this, "Couldn't open the audio for rehearsal:\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Close(); return;
        }
        _stretch = new TimeStretchProvider(_source);
        _mix = new RehearsalMixProvider(_stretch);

        var saved = RehearsalStore.Load(_file);
        wav.SourceFile = _file;
        wav.DurationSec = _source.DurationSec;
        if (saved != null)
        {
            // A saved OUT that is not after IN falls back to the end of the file.
            SetRegion(saved.InSec, saved.OutSec > saved.InSec ? saved.OutSec : _source.DurationSec);
            SetLoop(saved.LoopOn);
            // Saved values are clamped to the slider ranges, because TrackBar.Value and
            // NumericUpDown.Value throw outside Minimum..Maximum.
            trkVolume.Value = Clamp((int)Math.Round(saved.VolumeDb), trkVolume.Minimum, trkVolume.Maximum);
            trkPan.Value = Clamp((int)Math.Round(saved.Pan * 100), trkPan.Minimum, trkPan.Maximum);
            trkSpeed.Value = Clamp((int)Math.Round(saved.SpeedPct), trkSpeed.Minimum, trkSpeed.Maximum);
            trkPitch.Value = Clamp((int)Math.Round(saved.PitchSemitones), trkPitch.Minimum, trkPitch.Maximum);
            nudRampStep.Value = Clamp((int)Math.Round(saved.RampStepPct), (int)nudRampStep.Minimum, (int)nudRampStep.Maximum);
            nudRampLoops.Value = Clamp(saved.RampLoops, (int)nudRampLoops.Minimum, (int)nudRampLoops.Maximum);
            if (saved.RampByLoops) rbRampLoops.Checked = true; else rbRampStep.Checked = true;
        }
        else
        {
            SetRegion(0, _source.DurationSec);    // whole file, looping
            SetLoop(true);
        }
        btnForget.Enabled = saved != null;

        // Restoring the saved state happens while _loading is true, so PlayheadFollowsIn and
        // ApplyMix do not act on half-set values. The mix is then applied once, with everything in
        // place.
        _source.Seek(wav.StartSec);
        wav.PlayheadSec = wav.StartSec;
        _lastShownPos = wav.StartSec;
        _loading = false;
        ApplyMix();

        // The output opens paused on the main device. The timer starts only after, since Tick
        // reads _out.
        OpenOutput(_mainDevice, useMain: true);   // starts silent; PLAY brings it up
        tmr.Start();

        wav.StatusText = "Loading waveform…";
        try
        {
            // At least 800 bins, or two per pixel of the current width when that is more.
            int bins = Math.Max(800, wav.Width * 2);
            var peaks = await Task.Run(() => WaveformPeaks.Compute(_file, bins));
            // The window may have closed while the peaks were being computed.
            if (!IsDisposed) wav.Peaks = peaks;
        }
        catch (Exception ex)
        {
            if (!IsDisposed) wav.StatusText = "Couldn't draw the waveform: " + ex.Message;
        }
    }

    static int Clamp(int v, int lo, int hi)
    {
        return Math.Max(lo, Math.Min(hi, v));
    }

    /// <summary>Open (or reopen) this window's own output for the chosen device.</summary>
    void OpenOutput(int device, bool useMain)
    {
        // Read before CloseOutput drops _out, so switching device mid-play carries on playing on
        // the new device.
        bool wasPlaying = _out != null && _out.State == PlaybackState.Playing;
        CloseOutput();
        _outDevice = device;
        try
        {
            _safe = new SafeSampleProvider(_mix, "Rehearsal: " + _cueName);
            _failureShown = false;
            _outputEnded = false;
            // The 120 here is the output buffer that CurrentPosition allows for with its 0.12 s;
            // change both together. A new SafeSampleProvider wraps the mix each time, so a Failure
            // from the previous output is not carried into the new one.
            _out = AudioSystem.OpenOutput(new SilencePaddedProvider(_safe), device, useMain, 120);
            _out.Stopped += Output_Stopped;
            if (wasPlaying) _out.Play();
        }
        catch (Exception ex)
        {
            _out = null;   // never leave a disposed output holding the UI hostage
            Log.Warn("Rehearsal couldn't open its audio output.", ex);
            StageMessageBox.Show(this, "Couldn't open the audio output:\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>The output has stopped, at the end or after an error: note that nothing is playing,
    /// show any error, and bring the play button up to date.</summary>
    void Output_Stopped(Exception ex)
    {
        if (IsDisposed) return;
        // Whether the output ended cleanly or not, the next PLAY goes through ReopenIfFailed.
        _outputEnded = true;
        if (ex != null)
        {
            Log.Warn("Rehearsal output stopped.", ex);
            ShowPlaybackProblem("The audio output stopped: " + ex.Message);
        }
        UpdateButtons();
    }

    void ShowPlaybackProblem(string message)
    {
        lblTitle.Text = "REHEARSAL  ·  " + _cueName + "     ⚠ " + message + " — press PLAY to try again";
        lblTitle.ForeColor = Color.FromArgb(255, 110, 110);
    }

    void ClearPlaybackProblem()
    {
        lblTitle.Text = "REHEARSAL  ·  " + _cueName;
        lblTitle.ForeColor = Cyan;
    }

    /// <summary>Recover after a source/mixer failure instead of leaving a PAUSED button that cannot resume.</summary>
    void ReopenIfFailed()
    {
        bool failed = _safe != null && _safe.Failure != null;
        // Reopens on any of three states: there is no output, the reader raised a failure, or the
        // output reported it stopped. Without this, PLAY would call Play on a dead output.
        if (_out == null || failed || _outputEnded)
        {
            ClearPlaybackProblem();
            // Drops whatever the stretcher buffered before the failure, so the new output does not
            // start with stale audio.
            _stretch.Reset();
            // The preview is used only when chosen and a preview device exists; otherwise the main
            // output.
            bool preview = cboOutput.SelectedIndex == 1 && _previewDevice >= 0;
            OpenOutput(preview ? _previewDevice : _mainDevice, useMain: !preview);
        }
    }

    void CloseOutput()
    {
        // Unhooked before stopping, so stopping this output on purpose does not run Output_Stopped
        // and mark the new output as ended.
        if (_out != null) _out.Stopped -= Output_Stopped;
        if (_out == null) return;
        // Errors while stopping or disposing a failed device are swallowed; _out is cleared
        // whatever happens.
        try { _out.Stop(); _out.Dispose(); } catch { }
        _out = null;
    }

    void ChangeOutput()
    {
        // Setting SelectedIndex while building raises this event before any output exists.
        if (_loading) return;
        bool preview = cboOutput.SelectedIndex == 1 && _previewDevice >= 0;
        OpenOutput(preview ? _previewDevice : _mainDevice, useMain: !preview);
    }

    // ---------------- transport ----------------

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        tmr.Stop();
        if (_source != null && chkRemember.Checked)
        {
            // A ramp changes the speed and loop while it runs: what is saved is what the ramp started
            // from, otherwise closing in the middle of one would open next time already part way up
            bool loop = _ramp != null ? _rampLoopWas : _source.LoopOn;
            double spd = _ramp != null ? _ramp.StartPct : trkSpeed.Value;
            RehearsalStore.Save(_file, new RehearsalSettings
            {
                InSec = wav.StartSec, OutSec = wav.EndSec, LoopOn = loop,
                VolumeDb = trkVolume.Value, Pan = trkPan.Value / 100.0,
                SpeedPct = spd, PitchSemitones = trkPitch.Value,
                RampByLoops = rbRampLoops.Checked, RampStepPct = (double)nudRampStep.Value, RampLoops = (int)nudRampLoops.Value
            });
        }
        CloseOutput();
        _source?.Dispose();
        base.OnFormClosing(e);
    }

    void ForgetSaved()
    {
        RehearsalStore.Forget(_file);
        chkRemember.Checked = false;
        btnForget.Enabled = false;
    }

    /// <summary>
    /// A paused or stopped output, or none at all, counts as not playing.
    /// </summary>
    bool IsPlaying => _out != null && _out.State == PlaybackState.Playing;

    /// <summary>Play / pause. A finished one-shot, or a stop at OUT, starts again from IN.</summary>
    void TogglePlay()
    {
        if (_source == null) return;
        if (!IsPlaying) ReopenIfFailed();
        if (_out == null) return;
        if (IsPlaying) _out.Pause();
        else
        {
            // A resume counts as finished if the source ended, or if the output is stopped within
            // 50 ms of OUT. Either way play starts again from IN rather than from the end.
            if (_source.Ended || (_out.State == PlaybackState.Stopped && CurrentPosition() >= wav.EndSec - 0.05))
                Seek(wav.StartSec);
            _out.Play();
        }
        UpdateButtons();
    }

    /// <summary>Runs every tick while a ramp is active: each time the loop wraps the speed steps up, the
    /// loop is switched off for the final pass at 100%, and the ramp ends when that pass is over.</summary>
    void ServiceRamp()
    {
        if (_ramp == null) return;
        // Advance is given the running wrap count and returns true only when a new pass has begun.
        // The speed and loop are touched only then, not on every 30 ms tick.
        if (_ramp.Advance(_source.Wraps))
        {
            // Set so the trkSpeed handler does not treat this change as a manual retarget, and
            // SetLoop does not end the ramp.
            _rampSetting = true;
            try
            {
                trkSpeed.Value = Clamp((int)Math.Round(_ramp.SpeedPct), trkSpeed.Minimum, trkSpeed.Maximum);
                if (_ramp.Final) SetLoop(false);
            }
            finally { _rampSetting = false; }
            ShowRampProgress();
        }
        // The ramp ends only once the final, unlooped pass has played through to OUT.
        if (_ramp.Final && _source.Ended)
        {
            int pass = _ramp.Pass;
            EndRamp($"Done: {pass} passes, the last at 100%", putBack: true);
        }
    }

    /// <summary>SPEED was moved by hand while a ramp runs: take that level as where it has got to and go
    /// on from there, to 100%. The loop flag is in step with where it is between passes.</summary>
    void RetargetRamp()
    {
        _ramp.Retarget(trkSpeed.Value);
        _rampSetting = true;
        try { SetLoop(!_ramp.Final); }
        finally { _rampSetting = false; }
        ShowRampProgress();
    }

    /// <summary>Stops the ramp and puts everything back where it was. Playback is never interrupted, a
    /// user must be able to lift the ramp while it runs and be heard the whole time.</summary>
    void EndRamp(string message, bool putBack = true)
    {
        var ramp = _ramp;
        // _ramp is cleared before the speed and loop are put back. The speed handler then sees no
        // ramp and only refreshes the hint, and SetLoop does not try to end the ramp a second
        // time. The message written at the end replaces that hint.
        _ramp = null;
        if (ramp == null) return;
        // While set, trkSpeed's handler does not retarget and SetLoop does not end a ramp, so the
        // window's own changes are not taken for the user's.
        _rampSetting = true;
        try
        {
            if (putBack) trkSpeed.Value = Clamp((int)Math.Round(ramp.StartPct), trkSpeed.Minimum, trkSpeed.Maximum);
            SetLoop(_rampLoopWas);
            // Only a finished final pass leaves the source Ended. Going back to IN lets the next
            // PLAY start from there.
            if (_source.Ended) { Seek(wav.StartSec); UpdateButtons(); }   // a one-shot finished, so the loop is off
        }
        finally { _rampSetting = false; }
        // Unlocks the controls that StartRamp disabled.
        foreach (var c in new Control[] { rbRampStep, rbRampLoops, nudRampStep, nudRampLoops }) c.Enabled = true;
        ShowRampButton();
        lblRamp.ForeColor = Theme.TextDim;
        // With StartPct 60 this reads e.g. "Ramped loop stopped. Speed back to 60%."; from 100 or
        // when not put back it ends with a plain full stop.
        lblRamp.Text = message + (putBack && ramp.StartPct < 100 ? $". Speed back to {(int)Math.Round(ramp.StartPct)}%." : ".");
    }

    void ShowRampButton()
    {
        bool running = _ramp != null;
        btnRamp.Text = running ? "■  STOP RAMP" : "↗  RAMPED LOOP";
        btnRamp.BackColor = running ? Color.FromArgb(196, 120, 24) : Theme.ControlBack;
    }

    void ShowRampProgress()
    {
        if (_ramp == null) return;
        lblRamp.ForeColor = Theme.TextBright;
        lblRamp.Text = _ramp.Final
            ? $"Pass {_ramp.Pass} of {_ramp.TotalPasses}  ·  100%, last time through"
            : $"Pass {_ramp.Pass} of {_ramp.TotalPasses}  ·  {(int)Math.Round(_ramp.SpeedPct)}%  ·  +{FormatPct(_ramp.StepPct)}% a loop";
    }

    /// <summary>The figure that would be used for a ramp started now. Read from the controls rather than
    /// stored, so the two ways of asking can sit side by side without one overwriting the other.</summary>
    double RampStep()
    {
        // In the loops mode, the step is worked out from the current SPEED. The tooltip's example:
        // from 40% in 6 loops gives 10% a loop.
        if (!rbRampLoops.Checked) return (double)nudRampStep.Value;
        return RampedLoop.StepForLoops(trkSpeed.Value, (int)nudRampLoops.Value);
    }

    /// <summary>Toggles the ramped loop from the button or R.</summary>
    void ToggleRamp()
    {
        if (_ramp != null) EndRamp("Ramped loop stopped", putBack: true);
        else StartRamp();
    }

    /// <summary>Starts a ramped loop: plays IN to OUT again and again, a little faster each time round,
    /// ending at 100%. Plays once at 100% when it gets there, then stops.</summary>
    void StartRamp()
    {
        if (_source == null) return;
        // A ramp only ever goes up to 100%, so it needs a starting speed below that.
        if (trkSpeed.Value >= 100)
        {
            lblRamp.ForeColor = Color.FromArgb(240, 170, 60);
            lblRamp.Text = "Set SPEED below 100% first: the ramp goes up from there.";
            return;
        }
        // Noted before the loop is forced on, so ending the ramp can restore the user's loop
        // setting.
        _rampLoopWas = _source.LoopOn;
        _rampSetting = true;
        try
        {
            SetLoop(true);
            PlayFrom(wav.StartSec);   // from the start, so every pass is heard whole
        }
        finally { _rampSetting = false; }
        // PlayFrom can fail to open an output. The loop is then put back and no ramp is created.
        if (!IsPlaying) { SetLoop(_rampLoopWas); return; }   // nothing could play it, so nothing to ramp

        // The loops figure is passed only when that mode is chosen; 0 stands for stepping by the
        // fixed percentage. The current wrap count is handed over as the ramp's starting point.
        _ramp = new RampedLoop(trkSpeed.Value, (double)nudRampStep.Value,
            rbRampLoops.Checked ? (int)nudRampLoops.Value : 0, _source.Wraps);
        // The ramp's settings are locked while it runs; EndRamp unlocks the same four controls.
        foreach (var c in new Control[] { rbRampStep, rbRampLoops, nudRampStep, nudRampLoops }) c.Enabled = false;
        ShowRampButton();
        ShowRampProgress();
    }

    void UpdateRampHint()
    {
        if (_ramp != null || lblRamp == null) return;
        lblRamp.ForeColor = Theme.TextDim;
        int from = trkSpeed.Value;
        if (from >= 100) { lblRamp.Text = "Starts from SPEED: set it below 100%"; return; }
        double step = RampStep();
        // From 40% at 10 a loop this reads "40% → 100%: +10% a loop, …" with the pass count from
        // RampedLoop.PassesFor.
        lblRamp.Text = $"{from}% → 100%: +{FormatPct(step)}% a loop, {RampedLoop.PassesFor(from, step)} passes";
    }

    /// <summary>A percentage close to a whole number is shown without decimals, any other with one.</summary>
    static string FormatPct(double pct)
    {
        // 10.02 shows "10"; 7.5 shows "7.5"; 6.666 shows "6.7".
        return Math.Abs(pct - Math.Round(pct)) < 0.05 ? ((int)Math.Round(pct)).ToString() : pct.ToString("0.#");
    }

    void ApplyMix()
    {
        int v = trkVolume.Value;
        // The bottom of the slider (-40) shows as -∞, and the mix is sent -60 dB for it. The
        // format gives "+6 dB" and "-12 dB", and plain "0 dB" at zero.
        lblVolume.Text = v <= trkVolume.Minimum ? "-∞ dB" : $"{v:+0;-0;0} dB";
        int p = trkPan.Value;
        lblPan.Text = p == 0 ? "C" : p < 0 ? $"L {-p}" : $"R {p}";
        lblSpeed.Text = $"{trkSpeed.Value}%";
        int pit = trkPitch.Value;
        lblPitch.Text = pit == 0 ? "0 st" : $"{pit:+0;-0} st";
        // Labels update even while loading; the audio chain is only fed once loading is over.
        if (_loading || _mix == null) return;
        _mix.VolumeDb = v <= trkVolume.Minimum ? -60 : v;
        _mix.Pan = p / 100.0;
        _mix.PitchSemitones = pit;
        _stretch.Speed = trkSpeed.Value / 100.0;
        UpdateTimes();
    }

    void UpdateButtons()
    {
        bool playing = IsPlaying;
        string text = playing ? "❚❚  PAUSE" : "▶  PLAY";
        if (btnPlay.Text != text) btnPlay.Text = text;
        var want = playing ? Color.FromArgb(150, 104, 24) : Color.FromArgb(32, 150, 72);
        if (btnPlay.BackColor != want) btnPlay.BackColor = want;
    }

    /// <summary>Player position as heard. The source's position runs ahead of the speaker by what the
    /// time-stretcher holds, plus about 120 ms of output buffer (scaled by the speed) while playing,
    /// so that is taken off.</summary>
    double CurrentPosition()
    {
        if (_source == null) return 0;
        double sp = trkSpeed.Value / 100.0;
        double pos = _source.PositionSec;
        // The source has already read past what the speaker is playing: whatever the
        // time-stretcher still holds, plus about 120 ms of output buffer while playing. That 0.12
        // matches the 120 passed to AudioSystem.OpenOutput and is scaled by the speed. At 50%
        // speed with 0.3 s buffered: heard = 0.3 + 0.12 × 0.5 = 0.36, so a source position of 12.0
        // is shown as 11.64.
        double heard = _stretch.BufferedSourceSeconds + (IsPlaying ? 0.12 * sp : 0);
        double now = pos - heard;
        // If the loop wrapped within the buffered stretch, what is heard is still before the wrap.
        if (_source.Wraps > 0)
        {
            _source.LastWrap(out double wrapFrom, out double wrapTo);
            // If the loop last wrapped from 20.0 to 10.0 and the source is now at 10.2 with 0.36 s
            // heard, only 0.2 s has been read since the wrap. The speaker is therefore still 0.16
            // s before the wrap, at 19.84, not at 9.84.
            if (pos >= wrapTo && pos - wrapTo < heard) now = wrapFrom - (heard - (pos - wrapTo));
        }
        // Kept within 0..DurationSec, because subtracting the buffer just after a seek or at the
        // start can go below zero.
        return Math.Max(0, Math.Min(_source.DurationSec, now));
    }

    void Tick()
    {
        if (_source == null) return;
        // Pausing rather than stopping keeps the output open. TogglePlay sees _source.Ended and
        // goes back to IN.
        if (IsPlaying && _source.Ended) _out.Pause();   // a one-shot reached its end: PLAY starts again from IN
        // a ramped loop moves SPEED from how far through it is, not from the clock, so it has to be
        // asked here rather than keeping a timer of its own (which would drift with the speed control)
        ServiceRamp();
        // A reader failure is shown once per output. OpenOutput resets _failureShown with the new
        // SafeSampleProvider.
        if (!_failureShown && _safe != null && _safe.Failure != null)
        {
            _failureShown = true;
            if (IsPlaying) _out.Pause();
            ShowPlaybackProblem("Playback failed: " + _safe.Failure.Message);
        }
        if (IsPlaying)
        {
            _lastShownPos = CurrentPosition();
            wav.PlayheadSec = _lastShownPos;
        }
        UpdateButtons(); UpdateTimes();
    }

    /// <summary>MARK IN: set IN to wherever the playhead is now.</summary>
    void MarkIn()
    {
        if (_source == null) return;
        double newIn = IsPlaying ? CurrentPosition() : Math.Max(0, wav.PlayheadSec);
        // OUT is pushed out if needed so it stays at least 0.1 s after the new IN.
        SetRegion(newIn, Math.Max(wav.EndSec, newIn + 0.1));
    }

    /// <summary>MARK OUT: set OUT to wherever the playhead is now. While a loop is playing, it starts
    /// again from IN, so the new loop is heard straight away.</summary>
    void MarkOut()
    {
        if (_source == null) return;
        double newOut = IsPlaying ? CurrentPosition() : Math.Max(0, wav.PlayheadSec);
        // An OUT within 0.1 s of IN, or before it, is ignored rather than moving IN.
        if (newOut <= wav.StartSec + 0.1) return;
        SetRegion(wav.StartSec, newOut);
        if (IsPlaying && _source.LoopOn) PlayFrom(wav.StartSec);
    }

    void SetRegion(double inSec, double outSec)
    {
        if (_source == null) return;
        double len = _source.DurationSec;
        // IN stays at least 0.1 s before the end and OUT at least 0.1 s after IN. For a 30 s file,
        // IN 35 and OUT 10 become IN 29.9 and OUT 30.0.
        inSec = Math.Max(0, Math.Min(len - 0.1, inSec));
        outSec = Math.Max(inSec + 0.1, Math.Min(len, outSec));
        wav.StartSec = inSec; wav.EndSec = outSec;
        _source.SetRegion(inSec, outSec);
        PlayheadFollowsIn();
        UpdateTimes();
    }

    void RegionFromWaveform()
    {
        if (_source == null) return;
        _source.SetRegion(wav.StartSec, wav.EndSec);
        PlayheadFollowsIn();
        UpdateTimes();
    }

    /// <summary>When IN moves and nothing is playing, the playhead goes with it. A change that leaves IN
    /// where it was, such as moving OUT, leaves the playhead alone.</summary>
    void PlayheadFollowsIn()
    {
        // Below half a millisecond counts as IN not having moved, so an OUT-only change leaves the
        // playhead where it is.
        bool changedIn = Math.Abs(wav.StartSec - _lastIn) > 0.0005;
        _lastIn = wav.StartSec;
        // _lastIn is updated even while loading, so the restored IN is not later taken for a drag.
        if (_loading || _source == null || _stretch == null) return;   // a restored region is not a drag
        if (changedIn && !IsPlaying) Seek(wav.StartSec);
    }

    void SetLoop(bool isOn)
    {
        if (_source == null) return;
        // A manual loop change while a ramp is running would leave the two disagreeing about the speed's
        // state, so it is treated as the ramp being switched off, the loop flag like any other control
        if (_ramp != null && !_rampSetting) EndRamp("Ramped loop stopped: loop changed", putBack: true);
        _source.LoopOn = isOn;
        btnLoop.Text = isOn ? "⟲  LOOP ON" : "⟲  LOOP OFF";
        btnLoop.BackColor = isOn ? Color.FromArgb(28, 120, 128) : Theme.ControlBack;
    }

    void PlayFrom(double sec)
    {
        if (_source == null) return;
        if (!IsPlaying) ReopenIfFailed();
        if (_out == null) return;
        Seek(sec);
        // Already playing: the seek alone restarts from sec without a pause.
        if (!IsPlaying) _out.Play();
        UpdateButtons();
    }

    /// <summary>STOP: ends any ramp, pauses, and goes back to IN.</summary>
    void StopPlayback()
    {
        if (_out == null || _source == null) return;
        if (_ramp != null) EndRamp("Ramped loop stopped", putBack: true);
        _out.Pause();
        Seek(wav.StartSec);
        UpdateButtons();
    }

    void MovePlayhead(double sec)
    {
        if (_source == null) return;
        Seek(Math.Max(0, Math.Min(_source.DurationSec, sec)));
        UpdateButtons();
        UpdateTimes();
    }

    void Seek(double sec)
    {
        _source.Seek(sec);
        _stretch.Reset();
        _lastShownPos = sec;
        wav.PlayheadSec = sec;
    }

    void UpdateTimes()
    {
        if (_source == null) return;
        // Kept above zero before dividing.
        double speed = Math.Max(0.01, trkSpeed.Value / 100.0);
        double len = wav.EndSec - wav.StartSec;
        string txt = $"NOW {WaveformView.FormatPrecise(Math.Max(0, wav.PlayheadSec))}     " +
                     $"IN {WaveformView.FormatPrecise(wav.StartSec)}     " +
                     $"OUT {WaveformView.FormatPrecise(wav.EndSec)}     " +
                     $"LENGTH {WaveformView.FormatPrecise(len)}";
        // The length as heard at this speed: a 20 s region at 50% takes 40 s.
        if (trkSpeed.Value != 100) txt += $"  →  {WaveformView.FormatPrecise(len / speed)} at {trkSpeed.Value}%";
        if (lblTimes.Text != txt) lblTimes.Text = txt;
    }

    // ---------------- Companion ----------------
    // Remote control of the rehearsal. It goes through the same paths the buttons do, so keys, the
    // window and the remote all agree, and the window's own output is used, so it never touches the live cue.

    public string CueName => _cueName;

    /// <summary>Carries out one remote command; the "...by" commands change a control relative to where it is.</summary>
    public void RemoteCommand(string action, double value)
    {
        if (_source == null) return;
        switch (action)
        {
            // play and pause only toggle when needed, so a repeated remote press does not flip the
            // state back.
            case "play": if (!IsPlaying) TogglePlay(); break;
            case "pause": if (IsPlaying) TogglePlay(); break;
            case "toggle": TogglePlay(); break;
            case "stop": StopPlayback(); break;
            case "fromin": MovePlayhead(wav.StartSec); break;
            case "markin": MarkIn(); break;
            case "markout": MarkOut(); break;
            // Values of 0.5 and above switch the loop on.
            case "loop": SetLoop(value >= 0.5); break;
            case "seek": MovePlayhead(value); break;
            case "in": SetRegion(value, wav.EndSec); break;
            case "out": SetRegion(wav.StartSec, value); break;
            case "whole": SetRegion(0, _source.DurationSec); break;
            case "speed": trkSpeed.Value = Clamp((int)Math.Round(value), trkSpeed.Minimum, trkSpeed.Maximum); break;
            case "pitch": trkPitch.Value = Clamp((int)Math.Round(value), trkPitch.Minimum, trkPitch.Maximum); break;
            case "volume": trkVolume.Value = Clamp((int)Math.Round(value), trkVolume.Minimum, trkVolume.Maximum); break;
            case "pan": trkPan.Value = Clamp((int)Math.Round(value), trkPan.Minimum, trkPan.Maximum); break;
            // relative: add a step, however far away the control happens to be right now, so a push-encoder
            // or a second thumb can each be trusted not to know where the other one left it
            case "toout": MovePlayhead(wav.EndSec); break;
            case "looptoggle": SetLoop(!_source.LoopOn); break;
            case "speedby": trkSpeed.Value = Clamp(trkSpeed.Value + (int)Math.Round(value), trkSpeed.Minimum, trkSpeed.Maximum); break;
            case "pitchby": trkPitch.Value = Clamp(trkPitch.Value + (int)Math.Round(value), trkPitch.Minimum, trkPitch.Maximum); break;
            case "volumeby": trkVolume.Value = Clamp(trkVolume.Value + (int)Math.Round(value), trkVolume.Minimum, trkVolume.Maximum); break;
            case "panby": trkPan.Value = Clamp(trkPan.Value + (int)Math.Round(value), trkPan.Minimum, trkPan.Maximum); break;
            // a ramp command that does not fit the current state is ignored
            case "rampstart":
                if (_ramp != null) break;
                StartRamp(); break;
            case "rampstop":
                if (_ramp == null) break;
                EndRamp("Ramped loop stopped", putBack: true); break;
            case "ramptoggle":
                ToggleRamp(); break;
            case "rampstep":
                // The ramp figures and mode are left alone while a ramp runs, as the controls are
                // locked then too.
                if (_ramp != null) break;   // the figure the ramp was set up with is not changed under it
                nudRampStep.Value = Clamp((int)Math.Round(value), (int)nudRampStep.Minimum, (int)nudRampStep.Maximum); break;
            case "ramploops":
                if (_ramp != null) break;
                nudRampLoops.Value = Clamp((int)Math.Round(value), (int)nudRampLoops.Minimum, (int)nudRampLoops.Maximum); break;
            case "rampmode":
                if (_ramp != null) break;
                if (value >= 0.5) rbRampLoops.Checked = true; else rbRampStep.Checked = true; break;
        }
        // Refreshed after every remote command, so the buttons and times match without waiting for
        // the next tick.
        UpdateButtons(); UpdateTimes();
    }

    public Dictionary<string, object> RemoteState()
    {
        var d = new Dictionary<string, object>();
        d["name"] = _cueName;
        d["ready"] = _source != null;
        if (_source == null) return d;
        d["playing"] = IsPlaying;
        // While playing, the heard position; otherwise the playhead, never negative.
        d["pos"] = Math.Round(IsPlaying ? CurrentPosition() : Math.Max(0, wav.PlayheadSec), 2);
        d["in"] = Math.Round(wav.StartSec, 2);
        d["out"] = Math.Round(wav.EndSec, 2);
        d["dur"] = Math.Round(_source.DurationSec, 2);
        d["loop"] = _source.LoopOn;
        d["speed"] = trkSpeed.Value;
        d["pitch"] = trkPitch.Value;
        d["volume"] = trkVolume.Value;
        d["pan"] = trkPan.Value;
        return d;
    }

    void EnsureDetailPeaks()
    {
        if (_source == null) return;
        wav.RequestDetail();
    }

    /// <summary>Peaks across a time window, one maximum per output bucket. A window narrower than the
    /// whole file uses the detailed peaks when they are there. Returns an empty array when there is
    /// nothing to show.</summary>
    public float[] RemotePeaks(int count, double fromSec, double toSec, ref bool isDetail,
        ref double usedFrom, ref double usedTo)
    {
        // The out values are set before any early return, so the caller never reads stale ones.
        isDetail = false; usedFrom = usedTo = 0;
        if (_source == null) return Array.Empty<float>();
        double dur = _source.DurationSec;
        // An empty or reversed window means the whole file.
        if (toSec <= fromSec) { fromSec = 0; toSec = dur; }
        fromSec = Math.Max(0, Math.Min(dur, fromSec));
        // The window is at least 1 ms wide, so each bucket maps to a real span.
        toSec = Math.Max(fromSec + 0.001, Math.Min(dur, toSec));
        usedFrom = fromSec; usedTo = toSec;
        // A window under 98% of the file counts as zoomed in; detailed peaks are asked for and
        // used once they exist.
        bool wide = (toSec - fromSec) < dur * 0.98;
        if (wide) EnsureDetailPeaks();
        var detail = wav.DetailPeaks;
        float[] pk = (wide && detail != null) ? detail : wav.Peaks;
        // Tells the caller which set the buckets came from; detailed peaks may not be ready yet.
        isDetail = pk != null && pk == detail;
        if (pk == null || pk.Length == 0 || dur <= 0) return Array.Empty<float>();
        var o = new float[count];
        for (int i = 0; i < count; i++)
        {
            double segA = fromSec + (toSec - fromSec) * i / count, segB = fromSec + (toSec - fromSec) * (i + 1) / count;
            // Each bucket takes the peaks under its time span. For a 100 s file with 1000 peaks
            // and a 10–20 s window in 10 buckets, bucket 0 covers 10–11 s, which is peaks 100 to
            // 109.
            int lo = (int)Math.Round(Math.Floor(segA / dur * pk.Length));
            // At least one peak per bucket, so many buckets over few peaks repeat values rather
            // than showing zero.
            int hi = Math.Max(lo + 1, (int)Math.Round(Math.Ceiling(segB / dur * pk.Length)));
            lo = Math.Max(0, Math.Min(pk.Length - 1, lo)); hi = Math.Min(pk.Length, hi);
            float m = 0;
            for (int k = lo; k < hi; k++) if (pk[k] > m) m = pk[k];
            o[i] = m;
        }
        return o;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        var s = AppSettings.Current;
        // GO keys and the PAUSE alias are checked first, so if one is set to a letter it plays
        // rather than marking.
        if (MainForm.IsGoKey(ref msg, keyData)
            || (s.PauseKey != KeyCode.None && keyData == KeyCodes.ToKeys(s.PauseKey)))
        { TogglePlay(); return true; }   // the main screen's GO keys and PAUSE alias drive the rehearsal too
        if (keyData == Keys.Escape) { Close(); return true; }
        switch (keyData)
        {
            case Keys.I: MarkIn(); return true;
            case Keys.O: MarkOut(); return true;
            case Keys.L: if (_source != null) SetLoop(!_source.LoopOn); return true;
            case Keys.R: ToggleRamp(); return true;
            case Keys.Home: case Keys.Oemcomma: MovePlayhead(wav.StartSec); return true;   // , up to the IN
            case Keys.End: case Keys.OemPeriod: MovePlayhead(wav.EndSec); return true;       // . up to the OUT
            case Keys.Shift | Keys.Oemcomma: case Keys.Shift | Keys.OemPeriod:
                int dir = keyData == (Keys.Shift | Keys.Oemcomma) ? -1 : 1;
                // While playing the step starts from what is heard; otherwise it starts from the
                // playhead.
                double fromPos = IsPlaying ? CurrentPosition() : Math.Max(0, wav.PlayheadSec);
                // the configurable playhead step, taken for the visible span of the waveform
                MovePlayhead(fromPos + dir * AppSettings.Current.PlayheadKeyStep(Math.Max(0.1, wav.ViewTo - wav.ViewFrom)));
                return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
