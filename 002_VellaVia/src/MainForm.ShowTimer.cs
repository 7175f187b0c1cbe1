    /*
     * Builds the stage controls and the show timer panel of the main form. The first part adds the
     * row waveform submenu and applies waveform view, play mode and start behaviour to the
     * selected cues. It also moves the transition fader into the dim panel and lays out both
     * faders with their tick marks. The second part builds the show timer panel and keeps the lap
     * list in step with the shared timer held in _show.Timer. Each lap, end, rename, delete or
     * reset action calls that timer first and then redraws the list, the total and the status
     * line.
     */
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using NAudio.Wave;

    namespace VellaVia
    {
        public partial class MainForm : Form, IStageConsole
        {
        #region Stage UI: waveform, timer notebook, edit boxes, mode menus

        // ---- Right-click the ROW: a waveform of the file in the row
        private ToolStripMenuItem BuildWaveformMenu()
        {
            // Builds the submenu that sets each row's WaveformView, where 0 follows the Settings
            // default, 1 shows the waveform and 2 hides it; every click applies to all the cues
            // the context menu targets.
            var menu = new ToolStripMenuItem("Waveform in the row");
            var showItem = new ToolStripMenuItem("Show");
            var hideItem = new ToolStripMenuItem("Hide");
            var defaultItem = new ToolStripMenuItem("As in Settings → Defaults");
            showItem.Click += (s, e) => SetWaveformViewFor(MenuTargets(MenuRow()), 1);
            hideItem.Click += (s, e) => SetWaveformViewFor(MenuTargets(MenuRow()), 2);
            defaultItem.Click += (s, e) => SetWaveformViewFor(MenuTargets(MenuRow()), 0);
            menu.DropDownItems.AddRange(new ToolStripItem[] { showItem, hideItem, new ToolStripSeparator(), defaultItem });
            menu.DropDownOpening += (s, e) =>
            {
                // A check mark appears only when every targeted cue shares one view; with mixed
                // views, for example one cue at 1 and one at 0, no item is checked.
                List<int> views = MenuTargets(MenuRow()).Select(r => r.Cue.WaveformView).Distinct().ToList();
                showItem.Checked = views.Count == 1 && views[0] == 1;
                hideItem.Checked = views.Count == 1 && views[0] == 2;
                defaultItem.Checked = views.Count == 1 && views[0] == 0;
                // The default item names the current global setting, so the user can see what 0
                // resolves to before choosing it.
                defaultItem.Text = "As in Settings → Defaults (" + (Settings.CueWaveforms ? "show" : "hide") + ")";
            };
            cmsCue.Opening += (s, e) =>
            {
                CueRow row = MenuRow();
                menu.Visible = row != null && !row.Cue.IsYouTube;  // there is no sound to draw
                // The submenu stays visible for non-designers but is disabled; the Pro tag only
                // marks the label, and the edition lock itself is enforced in SetWaveformViewFor.
                menu.Enabled = Access.IsDesigner;
                menu.Text = "Waveform in the row" + (Features.RowWaveforms ? "" : "  (Pro)");
            };
            return menu;
        }

        /// <summary>
        /// Applies one waveform view to the targets after the designer and edition checks; an empty
        /// target list does nothing and shows no lock message.
        /// </summary>
        private void SetWaveformViewFor(List<CueRow> targets, int view)
        {
            if (!DesignerOnly() || targets.Count == 0) return;
            if (!Features.RowWaveforms)
            {
                EditionUi.ShowLocked(this, "Waveforms in the cue list", Edition.Pro);
                return;
            }
            // YouTube cues are skipped, matching the submenu being hidden for them, so a mixed
            // selection changes only the file-based rows.
            foreach (CueRow row in targets.Where(t => !t.Cue.IsYouTube))
            {
                row.Cue.WaveformView = view;
                row.RefreshFromCue();
            }
            MarkDirty();
            flpPlaylist.PerformLayout();   // rows change height only on layout
            // Row heights may have changed, so the list end is updated after the layout pass has
            // run.
            UpdateListEnd();
        }

        // ---- Play mode for the chosen cues
        private void SetModeFor(List<CueRow> targets, CueMode mode)
        {
            if (!DesignerOnly() || targets.Count == 0) return;
            foreach (CueRow row in targets)
            {
                row.Cue.Mode = mode;
                if (CueModeNames.HasCount(mode))  // a loop of 1 repeats nothing — default to 2
                    row.Cue.LoopCount = Math.Max(2, row.Cue.LoopCount);
                row.RefreshFromCue();
            }
            MarkDirty();
            // The transport state is refreshed because the mode of the selected cue can change
            // what the transport shows.
            UpdateTransportState();
            // Pluralises on the target count: one cue reads "cue", three read "cues".
            FlashStatus(string.Format("Play mode set on {0} cue{1}", targets.Count, targets.Count == 1 ? "" : "s"));
        }

        // ---- Right-click a cue → "When this cue starts": back to what Settings → Defaults says ----
        private void ResetBehaviorFor(List<CueRow> targets)
        {
            if (!DesignerOnly() || targets.Count == 0) return;
            // The settings object is read once, so every target gets the same set of values.
            AppSettings s = Settings;
            foreach (CueRow row in targets)
            {
                CueItem cue = row.Cue;
                cue.StopAllOthers = s.NewStopAllOthers;
                cue.StopPrevious = s.NewStopPrevious;
                cue.StartNext = s.NewStartNext;
                cue.DuckOthers = s.NewDuckOthers;
                cue.DuckPercent = s.NewDuckPercent;
                cue.DuckHits = s.NewDuckHits;
                cue.PostWaitSec = s.NewPostWaitSec;
                cue.GoLockSec = s.NewGoLockSec;
                row.RefreshFromCue();
            }
            MarkDirty();
            UpdateTransportState();
            FlashStatus(string.Format("\"When this cue starts\" reset on {0} cue{1}",
                targets.Count, targets.Count == 1 ? "" : "s"));
        }

        // ---- Transition and dim faders share the dim panel ----
        private void ArrangeDimAndTransition()
        {
            // The separate dim caption and transition panel are hidden because their place is
            // taken inside pnlDim; btnDim stands where the dim caption was.
            lblDimCaption.Visible = false;
            pnlTransition.Visible = false;
            foreach (Control faderControl in new Control[] { lblTransitionCaption, trkTransition, lblTransitionValue })
            {
                faderControl.Dock = DockStyle.None;                  // docking would stretch them back over the whole panel
                faderControl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                // Adding a control to pnlDim takes it out of its previous parent, so the
                // transition fader now moves and paints with the dim panel.
                pnlDim.Controls.Add(faderControl);
            }
            // Captions and readouts right-aligned beside the faders.
            lblTransitionCaption.TextAlign = ContentAlignment.MiddleRight;
            lblTransitionCaption.ForeColor = Theme.TextDim;
            lblTransitionCaption.AutoSize = false;
            lblTransitionValue.TextAlign = ContentAlignment.MiddleRight;
            lblDimDb.TextAlign = ContentAlignment.MiddleRight;
            // The native ticks are turned off because DrawFaderTicks draws its own marks under
            // each fader.
            trkTransition.TickStyle = TickStyle.None;
            trkDim.TickStyle = TickStyle.None;
            // Tick marks drawn by the panel under each fader.
            pnlDim.Paint += (s, e) =>
            {
                // The transition fader gets a mark every 10 units with every fifth one long; the
                // dim fader, with majorEvery 1, gets all of its marks long.
                DrawFaderTicks(e.Graphics, trkTransition, 10, 5);
                DrawFaderTicks(e.Graphics, trkDim, 10, 1);
            };
            // The bottom padding lifts the dim button's text.
            btnDim.Padding = new Padding(0, 0, 0, LogicalToDeviceUnits(8));
            pnlDim.Resize += (s, e) => LayoutDimPanel();
            // Laid out once now, because Resize fires only when the panel's size changes later.
            LayoutDimPanel();
        }

        // Two rows at the panel's right edge: the readout, the fader to its left, and the caption
        // (or the dim button) further in.
        private void LayoutDimPanel()
        {
            // Positions are computed from the right edge inward, so widening the panel moves the
            // caption column and leaves the readouts on the right.
            int pw = pnlDim.ClientSize.Width;
            int ph = pnlDim.ClientSize.Height;
            // A panel with zero width or height has not been sized yet, so layout waits for the
            // next Resize.
            if (pw <= 0 || ph <= 0) return;
            int em = LogicalToDeviceUnits(4);                      // gap between the rows and before the caption
            // Worked at 96 DPI, where device units equal logical ones, with pw 400 and ph 70: em
            // is 4 and row is max(28, 33) = 33.
            int row = Math.Max(LogicalToDeviceUnits(28), (ph - em) / 2);   // row height
            int readoutW = LogicalToDeviceUnits(64);
            // Continuing the example, 400 − 64 − 96 = 240, which is clamped to the 80–190 range,
            // so trackW is 190.
            int trackW = Math.Min(LogicalToDeviceUnits(190), Math.Max(LogicalToDeviceUnits(80), pw - readoutW - LogicalToDeviceUnits(96)));
            int captionW = LogicalToDeviceUnits(84);
            int trackH = row - LogicalToDeviceUnits(7);
            int ruler = pw - LogicalToDeviceUnits(2);
            lblTransitionValue.SetBounds(ruler - readoutW, 0, readoutW, row);
            trkTransition.SetBounds(ruler - readoutW - trackW, 0, trackW, trackH);
            // Continuing the example, ruler is 398, the readout sits at x 334, the fader at x 144
            // and the caption at x 144 − 4 − 84 = 56.
            lblTransitionCaption.SetBounds(ruler - readoutW - trackW - em - captionW, 0, captionW, row);
            // The dim row starts one row height plus em below the top, which is y 37 in the
            // example.
            int dimTop = row + em;
            lblDimDb.SetBounds(ruler - readoutW, dimTop, readoutW, row);
            trkDim.SetBounds(ruler - readoutW - trackW, dimTop, trackW, trackH);
            btnDim.SetBounds(ruler - readoutW - trackW - em - captionW, dimTop, captionW, row);
            // The panel is repainted after the move because the ticks are drawn from the faders'
            // new bounds.
            pnlDim.Invalidate();                                   // ticks are positioned from the controls
        }

        // Tick marks at the native fader's own track geometry, read live so they stay on the
        // thumb's path at any DPI.
        private void DrawFaderTicks(Graphics g, TrackBar track, int stepValue, int majorEvery)
        {
            // Before the handle exists, the native rectangles cannot be queried, so nothing is
            // drawn.
            if (track == null || !track.Visible || !track.IsHandleCreated) return;
            NativeRect channel = new NativeRect(), thumb = new NativeRect();
            // The channel and thumb rectangles come from the trackbar itself, in the trackbar's
            // own client coordinates.
            SendRectMessage(track.Handle, TBM_GETCHANNELRECT, IntPtr.Zero, ref channel);
            SendRectMessage(track.Handle, TBM_GETTHUMBRECT, IntPtr.Zero, ref thumb);
            int thumbW = Math.Max(1, thumb.Right - thumb.Left);
            // Adding track.Left converts to pnlDim coordinates, which holds because the faders are
            // children of pnlDim.
            int travelLeft = track.Left + channel.Left + thumbW / 2;    // the thumb's center at Minimum
            // The thumb centre travels the channel width less one thumb width; the Max(1, …)
            // guards keep a degenerate rectangle or an empty range from dividing by zero.
            int travel = Math.Max(1, channel.Right - channel.Left - thumbW);
            int range = Math.Max(1, track.Maximum - track.Minimum);
            int top = track.Bottom;                                // marks hang just under the track
            using (Pen minor = new Pen(Color.FromArgb(110, 110, 124)), major = new Pen(Color.FromArgb(170, 170, 184)))
                for (int val = track.Minimum; val <= track.Maximum; val += stepValue)
                {
                    // Example: with range 0–100, travel 150 and val 30, the offset is round(150 ×
                    // 30 / 100) = 45 pixels from travelLeft.
                    int x = travelLeft + (int)Math.Round((double)(travel * (val - track.Minimum)) / range);
                    // With step 10 and majorEvery 5, marks at 0, 50 and 100 are long; if the range
                    // is not a multiple of the step, the last mark falls short of Maximum.
                    bool strong = (val - track.Minimum) % (stepValue * majorEvery) == 0;
                    // Long marks drop 5 logical pixels and short marks 3; both pens are disposed
                    // when the loop ends.
                    g.DrawLine(strong ? major : minor, x, top, x, top + LogicalToDeviceUnits(strong ? 5 : 3));
                }
        }

        #endregion

        #region Show timer: what the performer needs between cues

            // The run, its parts and the filed laps live in the shared show timer; these read
            // through to it.
            private List<TimerLap> _laps { get { return _show.Timer.Laps; } }

            /// <summary>
            /// Reads and writes go straight through to the shared timer, so nothing is cached here
            /// that could drift from it.
            /// </summary>
            private string _segmentName
            {
                get { return _show.Timer.SegmentName; }
                set { _show.Timer.SegmentName = value; }
            }
            private DateTime? _segmentStartedAt
            {
                get { return _show.Timer.SegmentStartedAt; }
                set { _show.Timer.SegmentStartedAt = value; }
            }
            private string CurrentSegmentName() { return _show.Timer.CurrentSegmentName; }

            // ------------------------------------------------------------------ timer panel build

            private void BuildShowTimer()
            {
                // The left column holds the timer's buttons, caption and time; the laps pane fills
                // the rest of pnlShowTimer.
                var timerInfo = new Panel();
                timerInfo.Dock = DockStyle.Left;
                timerInfo.Width = LogicalToDeviceUnits(146);
                Panel timerText = timerInfo;
                foreach (Control c in new Control[] { tlpShowTimerButtons, lblShowTimerCaption, lblShowTime })
                    timerText.Controls.Add(c);
                // WinForms docks back-most children first, so these z-order calls decide which
                // docked control takes its space before the others.
                lblShowTime.BringToFront();

                lblShowTimerCaption.Cursor = Cursors.Hand;
                lblShowTimerCaption.AutoEllipsis = true;
                tipMain.SetToolTip(lblShowTimerCaption, "The part being timed now. Click to name it (e.g. ACT 1).");
                lblShowTimerCaption.Click += (s, e) => RenameCurrentSegment();
                tipMain.SetToolTip(lblShowTime, "Time of the current part. It starts with the first cue; LAP files it and starts the next part.");

                // The LAP, end and report buttons, built here beside the pause and reset buttons.
                btnShowTimerLap = new Button
                {
                    Text = "LAP",
                    Dock = DockStyle.Fill,
                    Margin = btnShowTimerPause.Margin,
                    Font = new Font(btnShowTimerPause.Font, FontStyle.Bold)
                };
                // LAP gets a solid teal fill and a bold font copied from the pause button, which
                // sets it apart from its neighbours.
                btnShowTimerLap.FlatStyle = FlatStyle.Flat;
                btnShowTimerLap.BackColor = Color.FromArgb(28, 120, 128);
                btnShowTimerLap.ForeColor = Color.White;
                btnShowTimerLap.Cursor = Cursors.Hand;
                btnShowTimerLap.TabStop = false;
                btnShowTimerLap.UseVisualStyleBackColor = false;
                btnShowTimerLap.FlatAppearance.BorderSize = 0;
                tipMain.SetToolTip(btnShowTimerLap, "File the current part's time in the list and start timing the next part");
                btnShowTimerLap.Click += (s, e) => LapShowTimer();
                btnShowTimerEnd = new Button
                {
                    Text = "■",
                    Dock = DockStyle.Fill,
                    Margin = btnShowTimerPause.Margin,
                    Font = new Font("Segoe UI Symbol", 10, FontStyle.Bold)
                };
                btnShowTimerEnd.FlatStyle = FlatStyle.Flat;
                // The end button borrows the reset button's background so the two read as a pair.
                btnShowTimerEnd.BackColor = btnShowTimerReset.BackColor;
                btnShowTimerEnd.ForeColor = Color.White;
                btnShowTimerEnd.Padding = new Padding(0);
                btnShowTimerEnd.Cursor = Cursors.Hand;
                btnShowTimerEnd.TabStop = false;
                btnShowTimerEnd.UseVisualStyleBackColor = false;
                btnShowTimerEnd.FlatAppearance.BorderSize = 0;
                tipMain.SetToolTip(btnShowTimerEnd, "End this part: file its time (and when it ended) and stop. The next cue (or ▶) starts the next part.");
                btnShowTimerEnd.Click += (s, e) => EndShowTimerPart();
                btnShowTimerReport = new Button
                {
                    Text = "✉",
                    Dock = DockStyle.Fill,
                    Margin = btnShowTimerPause.Margin,
                    Font = new Font("Segoe UI Symbol", 10, FontStyle.Bold)
                };
                btnShowTimerReport.FlatStyle = FlatStyle.Flat;
                btnShowTimerReport.BackColor = btnShowTimerReset.BackColor;
                btnShowTimerReport.ForeColor = ToolbarIcons.Cyan;
                btnShowTimerReport.Padding = new Padding(0);
                btnShowTimerReport.Cursor = Cursors.Hand;
                btnShowTimerReport.TabStop = false;
                btnShowTimerReport.UseVisualStyleBackColor = false;
                btnShowTimerReport.FlatAppearance.BorderSize = 0;
                tipMain.SetToolTip(btnShowTimerReport, "Email, copy or save the show times");
                cmsTimerReport.Items.Add("Email the show times…", null, (s, e) => EmailShowTimes());
                cmsTimerReport.Items.Add("Copy the show times", null, (s, e) => CopyShowTimes());
                cmsTimerReport.Items.Add("Save the show times (CSV for Excel)…", null, (s, e) => SaveShowTimes());
                // The report button opens its menu just below itself, left-aligned with the
                // button.
                btnShowTimerReport.Click += (s, e) => cmsTimerReport.Show(btnShowTimerReport, new Point(0, btnShowTimerReport.Height));

                int iconSize = LogicalToDeviceUnits(14);
                _timerPlayIcon = ToolbarIcons.Make("play", iconSize, Color.White);
                _timerPauseIcon = ToolbarIcons.Make("pause", iconSize, Color.White);
                // The pause, reset and report buttons drop their text and show only an image; the
                // pause icon is the one shown at first.
                foreach (Button b in new[] { btnShowTimerPause, btnShowTimerReset, btnShowTimerReport })
                {
                    b.Text = "";                                   // icons only
                    b.Padding = new Padding(0);
                    b.ImageAlign = ContentAlignment.MiddleCenter;
                }
                btnShowTimerPause.Image = _timerPauseIcon;
                btnShowTimerReset.Image = ToolbarIcons.Make("reset", iconSize, Color.White);
                btnShowTimerReport.Image = ToolbarIcons.Make("mail", iconSize, ToolbarIcons.Cyan);
                tipMain.SetToolTip(btnShowTimerReset, "Reset: all the times, or just the current part");

                tlpShowTimerButtons.SuspendLayout();
                // The table is rebuilt from scratch: five columns whose percentages add to 100,
                // with LAP the widest at 28.
                tlpShowTimerButtons.Controls.Clear();
                tlpShowTimerButtons.ColumnStyles.Clear();
                tlpShowTimerButtons.ColumnCount = 5;
                foreach (float width in new float[] { 18, 28, 18, 18, 18 })
                    tlpShowTimerButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width));
                tlpShowTimerButtons.Controls.Add(btnShowTimerPause, 0, 0);
                tlpShowTimerButtons.Controls.Add(btnShowTimerLap, 1, 0);
                tlpShowTimerButtons.Controls.Add(btnShowTimerEnd, 2, 0);
                tlpShowTimerButtons.Controls.Add(btnShowTimerReset, 3, 0);
                tlpShowTimerButtons.Controls.Add(btnShowTimerReport, 4, 0);
                // Layout is suspended while the table is rebuilt and resumed once, after all five
                // buttons are placed.
                tlpShowTimerButtons.ResumeLayout(true);

                var lapPanel = new Panel();
                lapPanel.Dock = DockStyle.Fill;
                // The left padding separates the laps from the timer column.
                lapPanel.Padding = new Padding(LogicalToDeviceUnits(6), 0, 0, 0);
                Panel lapPane = lapPanel;
                var lapCaption = new Label
                {
                    Text = "LAPS",
                    Dock = DockStyle.Top,
                    Height = LogicalToDeviceUnits(16),
                    Font = lblShowTimerCaption.Font,
                    ForeColor = Theme.TextDim,
                    TextAlign = ContentAlignment.MiddleLeft
                };
                lblLapTotal = new Label
                {
                    Dock = DockStyle.Bottom,
                    Height = LogicalToDeviceUnits(18),
                    ForeColor = Theme.TextBright,
                    Font = new Font("Consolas", 9, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleRight
                };
                tipMain.SetToolTip(lblLapTotal, "All the parts added up, including the one running now");
                // The list is owner-drawn, so LapList_DrawItem paints each row from _laps and the
                // item strings only set the row count.
                lstLaps = new ListBox
                {
                    Dock = DockStyle.Fill,
                    BorderStyle = BorderStyle.None,
                    BackColor = Color.FromArgb(28, 28, 33),
                    ForeColor = Theme.TextBright,
                    DrawMode = DrawMode.OwnerDrawFixed,
                    ItemHeight = LogicalToDeviceUnits(18),
                    IntegralHeight = false,
                    Cursor = Cursors.Hand,
                    TabStop = false
                };
                tipMain.SetToolTip(lstLaps, "Click a lap to rename it · right-click to rename or delete");
                lstLaps.DrawItem += LapList_DrawItem;
                lstLaps.MouseUp += LapList_MouseUp;
                // Both menu items act on _menuLap, which LapList_MouseUp sets before it opens the
                // menu.
                cmsLap.Items.Add("Rename…", null, (s, e) => RenameLap(_menuLap));
                cmsLap.Items.Add("Delete this time", null, (s, e) => DeleteLap(_menuLap));

                lapPane.Controls.Add(lstLaps);
                lapPane.Controls.Add(lapCaption);
                lapPane.Controls.Add(lblLapTotal);
                // The fill-docked list is brought to the front so it is laid out last and takes
                // only what the caption and total leave.
                lstLaps.BringToFront();

                pnlShowTimer.Controls.Add(timerInfo);
                pnlShowTimer.Controls.Add(lapPane);
                // The same rule applies here: the laps pane fills whatever width the left timer
                // column leaves.
                lapPane.BringToFront();

                // Whether STOP leaves the show timer running. On: the timer keeps going when STOP
                // is pressed; off: STOP stops it too.
                chkTimerKeepsRunning = new CheckBox
                {
                    Text = "Keep running on STOP",
                    Dock = DockStyle.Bottom,
                    Height = LogicalToDeviceUnits(20),
                    Font = new Font("Segoe UI", 8F),
                    ForeColor = Theme.TextDim,
                    Checked = Settings.ShowTimerKeepsRunningOnStop,
                    TabStop = false,
                    Cursor = Cursors.Hand,
                    Padding = new Padding(LogicalToDeviceUnits(4), 0, 0, 0)
                };
                tipMain.SetToolTip(chkTimerKeepsRunning, "On: STOP doesn't stop the show timer (pause it by hand). " +
                    "Off: STOP stops it, and the next cue carries it on.");
                // Each toggle stores the choice, saves settings at once and sets the show's
                // inverse flag, StopTimerOnStop.
                chkTimerKeepsRunning.CheckedChanged += (s, e) =>
                {
                    Settings.ShowTimerKeepsRunningOnStop = chkTimerKeepsRunning.Checked;
                    _show.StopTimerOnStop = !chkTimerKeepsRunning.Checked;
                    Settings.Save();
                };
                // The Checked value in the initializer is set before the handler is attached, so
                // the show flag is synced by hand here.
                _show.StopTimerOnStop = !Settings.ShowTimerKeepsRunningOnStop;
                timerInfo.Controls.Add(chkTimerKeepsRunning);
                chkTimerKeepsRunning.SendToBack();
                tlpShowTimerButtons.SendToBack();
                lblShowTime.BringToFront();
                // Once the panel is built, the list is filled from the laps already held by the
                // timer.
                pnlShowTimer.Height = LogicalToDeviceUnits(170);
                RefreshLaps();
            }

            // Each lap: its name on the left, its time on the right.
            private void LapList_DrawItem(object sender, DrawItemEventArgs e)
            {
                // The index is checked against _laps rather than the list items, so a row with no
                // matching lap is left unpainted.
                if (e.Index < 0 || e.Index >= _laps.Count) return;
                TimerLap lap = _laps[e.Index];
                // Even and odd rows get two close shades, making the rows easier to follow.
                using (var back = new SolidBrush(e.Index % 2 == 0 ? Color.FromArgb(28, 28, 33) : Color.FromArgb(34, 34, 40)))
                    e.Graphics.FillRectangle(back, e.Bounds);
                string time = PlaybackStatus.FormatHms(lap.Duration.TotalSeconds);
                int timeWidth = TextRenderer.MeasureText(time, lblLapTotal.Font).Width;
                // The name area stops short of the measured time width plus a small gap, so a long
                // name is cut with an ellipsis instead of running under the time.
                Rectangle nameArea = Rectangle.FromLTRB(e.Bounds.Left + 2, e.Bounds.Top, e.Bounds.Right - timeWidth - 4, e.Bounds.Bottom);
                TextRenderer.DrawText(e.Graphics, lap.Name, lstLaps.Font, nameArea,
                    Theme.TextBright, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(e.Graphics, time, lblLapTotal.Font, e.Bounds,
                    Theme.TcStopped, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            // Clicking a part renames it; right-click for Delete.
            private void LapList_MouseUp(object sender, MouseEventArgs e)
            {
                // A click below the last item gives an index that the range check rejects, so it
                // does nothing.
                int index = lstLaps.IndexFromPoint(e.Location);
                if (index < 0 || index >= _laps.Count) return;
                if (e.Button == MouseButtons.Right)
                {
                    // The clicked index is stored because the menu item handlers run later and
                    // receive no position.
                    _menuLap = index;
                    cmsLap.Show(lstLaps, e.Location);
                }
                else if (e.Button == MouseButtons.Left)
                {
                    RenameLap(index);
                }
            }

            // Rebuilds the list from the shared timer's laps.
            private void RefreshLaps()
            {
                // Calls made before BuildShowTimer creates the list are ignored.
                if (lstLaps == null) return;
                lstLaps.BeginUpdate();
                lstLaps.Items.Clear();
                foreach (TimerLap lap in _laps)
                    lstLaps.Items.Add(lap.Name);
                lstLaps.EndUpdate();
                // The list scrolls to keep the newest lap in view; it then refreshes the time
                // display, which also covers the total.
                if (_laps.Count > 0) lstLaps.TopIndex = Math.Max(0, _laps.Count - 1);   // newest line in view
                UpdateShowTimerDisplay();
            }

            // File the current part's time and start timing the next part.
            private void LapShowTimer()
            {
                // Lap returns false before the timer has started, and in that case nothing is
                // filed and only the hint is shown.
                if (!_show.Timer.Lap())
                {
                    FlashStatus("The show timer hasn't started yet: it starts with the first cue (or ▶)");
                    return;
                }
                RefreshLaps();
                // The newly filed lap is the last one in the list, so its name and duration go
                // into the status message.
                TimerLap filed = _laps[_laps.Count - 1];
                FlashStatus(filed.Name + ": " + PlaybackStatus.FormatHms(filed.Duration.TotalSeconds) +
                    "  ·  now timing " + CurrentSegmentName());
            }

            // End the current part: file its time and stop; the next cue (or ▶) starts the next part.
            private void EndShowTimerPart()
            {
                // The name is read before EndPart, so the message names the part that ended,
                // whatever the timer reports afterwards.
                string ended = CurrentSegmentName();
                // EndPart also returns false before the timer has started, and the method then
                // only shows a hint.
                if (!_show.Timer.EndPart())
                {
                    FlashStatus("The show timer hasn't started yet: it starts with the first cue (or ▶)");
                    return;
                }
                RefreshLaps();
                UpdateShowTimerDisplay();
                TimerLap filed = _laps[_laps.Count - 1];
                FlashStatus(ended + " ended: " + PlaybackStatus.FormatHms(filed.Duration.TotalSeconds) +
                    "  ·  the next cue (or ▶) starts the next part");
            }

            /// <summary>
            /// Renames the running part; a cancelled or blank answer keeps the old name, and the
            /// answer is trimmed before it is stored.
            /// </summary>
            private void RenameCurrentSegment()
            {
                string answer = InputDialog.Show("Name of the part being timed now (e.g. ACT 1, INTERMISSION):",
                    "Show timer", CurrentSegmentName());
                if (answer == null || answer.Trim().Length == 0) return;
                _segmentName = answer.Trim();
                UpdateShowTimerDisplay();
            }

            /// <summary>
            /// Renames a filed lap in place; a repaint is enough because each row is drawn from
            /// _laps and the item strings are never shown.
            /// </summary>
            private void RenameLap(int index)
            {
                if (index < 0 || index >= _laps.Count) return;
                string answer = InputDialog.Show("Name of this part:", "Show timer", _laps[index].Name);
                if (answer == null || answer.Trim().Length == 0) return;
                _laps[index].Name = answer.Trim();
                lstLaps.Invalidate();
            }

            /// <summary>
            /// Deletes a filed lap after a confirmation whose default is No, then rebuilds the list
            /// and total.
            /// </summary>
            private void DeleteLap(int index)
            {
                if (index < 0 || index >= _laps.Count) return;
                if (StageMessageBox.Show(this,
                        string.Format("Delete \"{0}\" ({1}) from the show times?", _laps[index].Name, PlaybackStatus.FormatHms(_laps[index].Duration.TotalSeconds)),
                        "Show timer", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
                // RemoveAt acts on the timer's own lap list, because _laps returns that list.
                _laps.RemoveAt(index);
                RefreshLaps();
            }

            // Reset asks which zero is wanted — all the laps, or just the one being timed now.
            private void AskResetShowTimer()
            {
                // Asks which reset to do; Cancel is both the default and the cancel choice, so
                // Enter or Escape leaves the timer untouched.
                DialogAnswer answer = StageDialog.Ask(this, "Show timer", "Reset the show timer?",
                    string.Format("Reset ALL clears every lap ({0})", _laps.Count) + " and sets the timer back to zero." + "\r\n" +
                    string.Format("Reset CURRENT sets just \"{0}\" back to zero and keeps the laps.", CurrentSegmentName()),
                    DialogTone.Warning,
                    new DialogChoice[] {
                        new DialogChoice("all", "Reset ALL", ChoiceStyle.Danger),
                        new DialogChoice("current", "Reset CURRENT", ChoiceStyle.Normal),
                        new DialogChoice("cancel", "Cancel", ChoiceStyle.Cancel) {
                            IsCancel = true, IsDefault = true }
                    });
                // Only the keys "all" and "current" act; any other answer, including a closed
                // dialog, falls through with no change.
                if (answer.Key == "all") { ResetShowTimer(); FlashStatus("Show timer reset: all times cleared"); }
                else if (answer.Key == "current") { ResetCurrentSegment(); FlashStatus(CurrentSegmentName() + " " + "reset to zero"); }
            }

            // Back to zero for the part being timed now, leaving the filed laps and where they ended.
            private void ResetCurrentSegment()
            {
                // The timer handles the reset itself; here only the display is redrawn to show the
                // new zero.
                _show.Timer.ResetCurrent();
                UpdateShowTimerDisplay();
            }

        #endregion
        }
    }
