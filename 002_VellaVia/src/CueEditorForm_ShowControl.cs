/*
 * Edits a cue's show-control data: a grid of OSC/MIDI sends, a grid of DMX words and the
 * timecode-output settings, plus the "timecode now" strip that reads either the timecode input or
 * VellaVia's own output. InitShowControlTab fills the send grid from _working and then calls
 * InitDmxOut and InitTimecodeOut. Each grid row is turned back into a model object (SendFromRow,
 * DmxFromRow) whenever a cell changes, so its check column shows that object's Problem() text.
 * ReadSendGrid and ReadDmxGrid do the same for the whole grid, and return null when an enabled row
 * is invalid. The Test buttons send one row straight away, without saving.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;


namespace VellaVia
{
    // ─────────────────────────────────────────────────────────────────
    // CueEditorForm — partial: the "Show control" tab — OSC/MIDI send
    // rows, the cue's DMX output words, timecode OUT, the grid
    // → model conversions, validation and the Test buttons; plus the
    // timecode IN strip (incl. listen-to-loopback).
    // ─────────────────────────────────────────────────────────────────
    public partial class CueEditorForm
    {
        /// <summary>
        /// Sets up the stream choice for the timecode-in strip once per form, because
        /// _tcStreamReady latches. Without the guard, a second call would add the
        /// SelectedIndexChanged and preview-timer handlers again, and ShowTcNow would then run
        /// twice per event.
        /// </summary>
        private void AddTimecodeStreamChoice()
        {
            if (_tcStreamReady) return;
            _tcStreamReady = true;
            bool ult = Features.Ultimate;
            _cboTcStream.Enabled = ult;
            _cboTcStream.Items.Clear();
            // Both entries are always added and only the second one's wording differs. In a free
            // build the combo is disabled, so it stays on index 0, the timecode input.
            _cboTcStream.Items.AddRange(new object[] { "Listen to: timecode input", ult ? "Listen to: own output (loopback)" : "Own output (Ultimate)" });
            _cboTcStream.SelectedIndex = 0;
            tipEditor.SetToolTip(_cboTcStream,
                "Timecode input = the MTC / LTC set in Settings → Timecode INPUT." + Environment.NewLine +
                "Own output (loopback) = VellaVia's own timecode output (Settings → Timecode OUTPUT), read back internally." + Environment.NewLine +
                "E.g. start a cue that sends timecode from external LTC, then fire the next cues from that cue's own timecode.");
            // The preview-timer hook on the next line is needed because Timecode_Received ignores
            // loopback. Without it, the readout would only change when the choice changes.
            _cboTcStream.SelectedIndexChanged += (sender, e) => ShowTcNow();
            // the loopback readout is refreshed by the preview timer
            tmrPreview.Tick += (sender, e) => { if (TcListensToLoopback) ShowTcNow(); };
        }

        /// <summary>"TC now" readout: the input's, or — when listening to the output loopback — VellaVia's
        /// own current output value (or "output off").</summary>
        private void ShowTcNow()
        {
            // Loopback reads the generator's current value and shows "output off" when its mode is
            // Off. The input shows its last received value, or the label is cleared if nothing has
            // arrived yet.
            if (TcListensToLoopback)
            {
                TimecodeGenerator g = TimecodeOutput.Generator;
                lblTcNow.Text = g.Mode == TimecodeOutMode.Off ? "output off" : g.CurrentValue.ToString();
            }
            else if (_tc != null && _tc.HasTimecode) lblTcNow.Text = _tc.LastTimecode.ToString();
            else lblTcNow.Text = "";
        }
        private void Timecode_Received(TimecodeValue tc, bool continuous)
        {
            // Returning here keeps incoming input values from overwriting the output value that
            // the preview timer writes in loopback mode.
            if (TcListensToLoopback) return;                     // the preview timer shows the output then
            lblTcNow.Text = tc.ToString();
        }
        // Capture: the input's last received value, or — when listening to the loopback — VellaVia's
        // own current output value.
        private void btnTcCapture_Click(object sender, EventArgs e)
        {
            // In loopback the capture is taken from the generator, so an Off output gets a hint
            // instead of a value. Capturing also ticks chkTc, so the captured time is put to use.
            if (TcListensToLoopback)
            {
                TimecodeGenerator g = TimecodeOutput.Generator;
                if (g.Mode == TimecodeOutMode.Off)
                    StageMessageBox.Show(this, "VellaVia's timecode output is off. Turn it on in Settings → Timecode OUTPUT (\"Internal only\" keeps it inside the computer).", "Timecode", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else { mtbTc.Text = g.CurrentValue.ToString().Replace(';', ':'); chkTc.Checked = true; }
                return;
            }
            // Without any received input there is nothing to capture, and mtbTc and chkTc are left
            // as they are.
            if (_tc == null || !_tc.HasTimecode)
            {
                StageMessageBox.Show(this, "No timecode has been received yet. Choose a timecode source in Settings on the main screen.", "Timecode", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Any ';' separator is turned into ':', so the text written into mtbTc is always
            // colon-separated.
            mtbTc.Text = _tc.LastTimecode.ToString().Replace(';', ':');
            chkTc.Checked = true;
        }

        // ── Timecode OUT tab — generate a timecode while the cue plays ───────────────────
        private void InitTimecodeOut()
        {
            bool isUlt = Features.Ultimate;
            // A quick hit returns before any handler is attached, so syncLength and validate never
            // run for it.
            if (_isQuickHit)
            {
                // a quick hit has no timecode output: its controls are hidden
                foreach (Control c in new Control[] { scLblTcHead, scChkTcOut, scLblTcStart, scTxtTcStart, scLblTcStartOk, scLblTcEnd, scTxtTcEnd, scLblTcEndOk, scLblTcNote })
                    c.Visible = false;
                return;
            }
            Color bad = Color.FromArgb(0xFF, 0x6E, 0x6E);
            if (!isUlt) scChkTcOut.Text += "  (VellaVia Ultimate)";
            scChkTcOut.Checked  = _working.TcOutOn;
            scChkTcOut.Enabled  = isUlt;
            // A cue with no stored start falls back to 01:00:00:00.
            scTxtTcStart.Text   = _working.TcOutStart ?? "01:00:00:00";
            scTxtTcStart.Enabled = isUlt;
            scTxtTcEnd.Text  = _working.TcOutEnd ?? "";     // empty = follow the file/trim
            scTxtTcEnd.Enabled   = isUlt;
            // playing 00:00:30:00 → running under 00:00:30:00 (the file is sent up to that value)
            Label lblStartOk = scLblTcStartOk, lblEndOk = scLblTcEndOk;
            // Rebuilds the two hint labels: each one's "playing" value and its "running" value,
            // the second computed with the file duration. With no known duration (DurationSec <=
            // 0), both labels are blank.
            Action syncLength = delegate
            {
                double dur = DurationSec;
                lblStartOk.Text = dur <= 0 ? "" : "playing " + TimecodeValue.Ok(scTxtTcStart.Text) + "  →  running " + TimecodeValue.Ok(scTxtTcStart.Text, dur);
                lblEndOk.Text = dur <= 0 ? "" : "playing " + TimecodeValue.Ok(scTxtTcEnd.Text)   + "  →  running " + TimecodeValue.Ok(scTxtTcEnd.Text, dur);
            };
            // Start is coloured red when output is on and the start text fails IsOk. End is red
            // only when it is non-empty and unparsable, because an empty end is allowed. The
            // fields are enabled only when Ultimate and the tick are both on, which overrides the
            // Ultimate-only enabling above.
            Action validate = delegate
            {
                bool ae = scChkTcOut.Checked;
                scLblTcStartOk.ForeColor = (ae && !TimecodeValue.IsOk(scTxtTcStart.Text)) ? bad : scLblTcNote.ForeColor;
                scLblTcEndOk.ForeColor   = (ae && TimecodeValue.Parse(scTxtTcEnd.Text) == null && (scTxtTcEnd.Text ?? "").Trim().Length > 0) ? bad : scLblTcNote.ForeColor;
                scTxtTcStart.Enabled = isUlt && ae; scLblTcStart.Enabled = isUlt && ae;
                scTxtTcEnd.Enabled = isUlt && ae;   scLblTcEnd.Enabled = isUlt && ae;
            };
            // Colours are recomputed only when the tick is toggled and once at the end of init.
            // Typing only refreshes the hint labels.
            scChkTcOut.CheckedChanged += delegate { validate(); };
            // keep "playing .. → running .." current while typing (no reformatting while you type!)
            scTxtTcStart.TextChanged += delegate { syncLength(); };
            scTxtTcEnd.TextChanged   += delegate { syncLength(); };
            validate();
        }

        // Show control tab — an editable grid (same look & behaviour as the Settings one): fire OSC and/or MIDI
        // messages on "when it starts", "when it starts + N seconds" and/or "when it stops". The targets are
        // dropdowns.
        private static string TargetText(string kind, string target)
        {
            // The dropdown text carries both kind and target. Any kind other than "midi", null
            // included, is shown as OSC, and an empty MIDI target stands for the MIDI output
            // chosen in Settings.
            if (string.Equals(kind, "midi", StringComparison.OrdinalIgnoreCase))
                return string.IsNullOrWhiteSpace(target) ? "MIDI → the MIDI output in Settings" : "MIDI → " + target;
            return "OSC → " + target;
        }
        private static void ParseTargetText(string text, ref string kind, ref string target)
        {
            text = text ?? "";
            // This is the inverse of TargetText. "MIDI → the MIDI output in Settings" gives kind
            // "midi" and target "". Text with neither prefix is taken whole as an OSC target.
            if (text.StartsWith("MIDI → "))
            { kind = "midi"; target = text.Substring("MIDI → ".Length); if (target == "the MIDI output in Settings") target = ""; }
            else { kind = "osc"; target = text.StartsWith("OSC → ") ? text.Substring("OSC → ".Length) : text; }
        }
        
		private void InitShowControlTab()
        {
            // The same flag gates the send grid, its buttons and the DMX grid, through InitDmxOut.
            bool isUlt = Features.ShowControlOut;
            // A free build keeps the tab (so the editor looks the same) but locks it with the Ultimate
            // suffix — same mechanics as the other locked tabs and the timecode-output controls.
            if (!isUlt) scLblHead.Text += "   (VellaVia Ultimate)";
            // A quick hit edits the same model and the same fields, under a different name.
            if (_isQuickHit) scLblHead.Text = scLblHead.Text.Replace("this cue", "this quick hit");
            // ── build the destination list (OSC names + MIDI ports + anything already in the cue) ──
            List<string> targets = new List<string>();
            // A null destination list counts as empty, and blank names are skipped.
            foreach (OscDestination d in AppSettings.Current.OscDestinations ?? new List<OscDestination>())
                if (!string.IsNullOrWhiteSpace(d.Name)) targets.Add(TargetText("osc", d.Name.Trim()));
            // This entry is always present, so targets is never empty when new rows get their
            // default.
            targets.Add(TargetText("midi", ""));                                            // the MIDI output in Settings
            foreach (string p in MidiOutPool.DeviceNames()) targets.Add(TargetText("midi", p)); // every installed output
            // Adding the cue's own targets keeps each loaded row's value among the combo's items.
            // A combo cell whose value is not in its Items raises DataError.
            foreach (CueSend s in _working.Sends ?? new List<CueSend>())                   // keep the cue's own entries even if currently unavailable
            { string t = TargetText(s.Kind, s.Target); if (!targets.Contains(t)) targets.Add(t); }

            SettingsForm.StyleGrid(scGrid);
            scGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            scGrid.Enabled = isUlt;
            colSendWhen.Items.Clear();
            colSendWhen.Items.AddRange(new object[] { WhenStart, WhenStop, WhenAt });
            colSendDelay.HeaderText = "Delay / at (s)";
            colSendDelay.ToolTipText = "When it starts / stops: how long after. At a time (keyframe): when, in seconds into the file (see the waveform's OSC / MIDI keyframes).";
            colSendTo.Items.Clear();
            colSendTo.Items.AddRange(targets.Cast<object>().ToArray());
            colSendCheck.ReadOnly = true;
            // Cell order is on, when, target, message, delay-or-at, check. Keyframes show AtSec to
            // three decimals; other rows show DelaySec to two.
            foreach (CueSend s in _working.Sends ?? new List<CueSend>())
                scGrid.Rows.Add(s.Enabled, s.IsKeyframe ? WhenAt : (s.OnStop ? WhenStop : WhenStart), TargetText(s.Kind, s.Target),
                    s.Message, (s.IsKeyframe ? s.AtSec.Value : s.DelaySec).ToString(s.IsKeyframe ? "0.###" : "0.##", CultureInfo.InvariantCulture), "");
            // Bad cell values are dropped silently instead of throwing a dialog from the grid.
            scGrid.DataError += (s, e) => e.ThrowException = false;
            scGrid.DefaultValuesNeeded += (s, e) =>
            {
                e.Row.Cells[colSendOn.Name].Value   = true;
                e.Row.Cells[colSendWhen.Name].Value = WhenStart;
                // A new row targets the first OSC destination if any exists, otherwise the
                // Settings MIDI output.
                e.Row.Cells[colSendTo.Name].Value   = targets.Count > 0 ? targets[0] : null;
                e.Row.Cells[colSendDelay.Name].Value = "0";
            };
            scGrid.CellValueChanged += (s, e) => { if (e.RowIndex >= 0) CheckSendRow(scGrid.Rows[e.RowIndex]); };
            // Committing at once makes CellValueChanged, and with it the row check, fire on the
            // tick or pick itself rather than when the cell is left.
            scGrid.CurrentCellDirtyStateChanged += (s, e) => CommitTickOrChoice(scGrid);   // tick / pick → save
            // Loaded rows get their check mark here, because they were added before the handler
            // existed.
            foreach (DataGridViewRow r in scGrid.Rows) CheckSendRow(r);
            scBtnTest.Enabled = isUlt;
            scBtnRemove.Enabled = isUlt;

            InitDmxOut(isUlt);
            InitTimecodeOut();
        }

        /// <summary>Click a check box / pick a combo entry → commit it (and save), no second click needed.</summary>
        private static void CommitTickOrChoice(DataGridView grid)
        {
            // Text cells are left alone: committing them on every keystroke would end the edit
            // mid-typing.
            if (grid.CurrentCell is DataGridViewCheckBoxCell || grid.CurrentCell is DataGridViewComboBoxCell)
                grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }

        private void scBtnRemove_Click(object sender, EventArgs e)
        {
            DataGridViewRow r = scGrid.CurrentRow;
            // The grid's uncommitted new row cannot be removed, so it is skipped.
            if (r != null && !r.IsNewRow) scGrid.Rows.Remove(r);
        }

        private void scBtnTest_Click(object sender, EventArgs e)
        {
            // EndEdit brings a cell that is still being edited into the row before it is read.
            scGrid.EndEdit();
            DataGridViewRow r = scGrid.CurrentRow;
            if (r == null || r.IsNewRow) { scLblTest.Text = "Pick a row to send."; return; }
            CueSend s = SendFromRow(r);
            // A throwaway sender is configured from the current settings and disposed after one
            // send. An empty string back means success. Unlike the DMX test, the row is not
            // validated first.
            using (ShowControlOut probe = new ShowControlOut())
            {
                probe.Configure(AppSettings.Current.OscDestinations, AppSettings.Current.CueMidiOut);
                string error = probe.SendNow(s, "", false);
                scLblTest.Text = error.Length == 0 ? "✓ Sent" : "✗ " + error;
            }
        }

        /// <summary>One grid row → one <see cref="CueSend"/> (when/delay/destination parsed back apart).</summary>
        private CueSend SendFromRow(DataGridViewRow r)
        {
            // Starts as null. ParseTargetText always sets both values.
            string kind = null, target = null;
            ParseTargetText(Convert.ToString(r.Cells[colSendTo.Name].Value), ref kind, ref target);
            double delay = 0;
            // An unreadable delay stays 0.
            double.TryParse(Convert.ToString(r.Cells[colSendDelay.Name].Value), NumberStyles.Float, CultureInfo.InvariantCulture, out delay);
            object on = r.Cells[colSendOn.Name].Value;
            string when = Convert.ToString(r.Cells[colSendWhen.Name].Value);
            bool keyframe = (when == WhenAt);
            // A keyframe keeps DelaySec 0 and clamps AtSec to 0..max(0.001, DurationSec). For
            // example, "12.5" with a 10 s file gives 10, and any value with no duration gives
            // 0.001. Other rows clamp DelaySec to 0..3600, so "5000" becomes 3600.
            return new CueSend
            {
                Enabled  = on != null && Convert.ToBoolean(on),
                OnStop   = (when == WhenStop),
                Kind     = kind,
                Target   = target,
                Message  = Convert.ToString(r.Cells[colSendMsg.Name].Value).Trim(),
                DelaySec = keyframe ? 0 : Math.Max(0, Math.Min(3600, delay)),
                AtSec    = keyframe ? (double?)Math.Max(0, Math.Min(Math.Max(0.001, DurationSec), delay)) : null
            };
        }

        private void CheckSendRow(DataGridViewRow r)
        {
            if (r == null || r.IsNewRow) return;
            // New rows have no data yet and are not checked.
            ShowRowProblem(r.Cells[colSendCheck.Name], SendFromRow(r).Problem());
        }

        private static void ShowRowProblem(DataGridViewCell cell, string problem)
        {
            string t = problem.Length == 0 ? "✓" : "✗ " + problem;
            // Writing only on change matters. Setting Value raises CellValueChanged, which calls
            // the check again, and without the comparison this would loop.
            if (!object.Equals(cell.Value, t)) cell.Value = t;
            cell.ToolTipText = problem.Length == 0 ? "OK" : problem;
            cell.Style.ForeColor = problem.Length == 0 ? Color.FromArgb(0x78, 0xDC, 0x96) : Color.FromArgb(0xFF, 0x78, 0x78);
        }

        /// <summary>
        /// Rows with an empty message are dropped, and disabled rows are kept even if they have a
        /// problem. The first enabled row with a problem gets its message cell selected and the
        /// whole read returns null, so callers must treat null as "not valid".
        /// </summary>
        private List<CueSend> ReadSendGrid()
        {
            List<CueSend> list = new List<CueSend>();
            scGrid.EndEdit();
            foreach (DataGridViewRow r in scGrid.Rows)
            {
                if (r.IsNewRow) continue;
                CueSend s = SendFromRow(r);
                if (s.Message.Length == 0) continue;      // an empty message row is just not used
                if (s.Enabled && s.Problem().Length > 0)
                { scGrid.CurrentCell = r.Cells[colSendMsg.Name]; return null; }
                list.Add(s);
            }
            return list;
        }

        // ── DMX out (the cue) ─────────────
        // The grid lives on the Show control tab.
        private void InitDmxOut(bool allowed)
        {
            SettingsForm.StyleGrid(scDmxGrid);
            scDmxGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            scDmxGrid.Enabled = allowed;
            scBtnDmxTest.Enabled = allowed;
            colDmxWhen.Items.Clear();
            colDmxWhen.Items.AddRange(new object[] { WhenStart, WhenStop, WhenAt });
            colDmxCheck.ReadOnly = true;
            // the keyframe time column is added here at run time
            if (!scDmxGrid.Columns.Contains(DmxAtColumn))
            {
                scDmxGrid.Columns.Insert(colDmxWhen.Index + 1,
                    new DataGridViewTextBoxColumn { Name = DmxAtColumn, HeaderText = "At (s)", Width = colDmxFade.Width,
                        ToolTipText = "For \"At a time (keyframe)\": seconds into the file (see the waveform's DMX keyframes)" });
            }
            if (!allowed) scLblDmxHead.Text += "   (VellaVia Ultimate)";
            // Rows are added before the handlers are attached, so filling them raises no checks.
            // The loop at the end of this method checks them instead.
            foreach (CueDmx d in _working.DmxSends ?? new List<CueDmx>()) AddDmxRow(d);
            scDmxGrid.DataError += (s, e) => e.ThrowException = false;
            scDmxGrid.DefaultValuesNeeded += (s, e) =>
            {
                e.Row.Cells[colDmxOn.Name].Value    = true;
                e.Row.Cells[colDmxWhen.Name].Value  = WhenStart;
                // New rows default to level 255 with no fade.
                e.Row.Cells[colDmxLevel.Name].Value = "255";
                e.Row.Cells[colDmxFade.Name].Value  = "0";
            };
            scDmxGrid.CellValueChanged += (s, e) => { if (e.RowIndex >= 0) CheckDmxRow(scDmxGrid.Rows[e.RowIndex]); };
            scDmxGrid.CurrentCellDirtyStateChanged += (s, e) => CommitTickOrChoice(scDmxGrid);
            foreach (DataGridViewRow r in scDmxGrid.Rows) CheckDmxRow(r);
        }

        private DataGridViewRow AddDmxRow(CueDmx d)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // The row is added empty and then filled cell by cell. Its check cell stays blank
            // until CheckDmxRow runs.
            int i = scDmxGrid.Rows.Add();
            DataGridViewRow r = scDmxGrid.Rows[i];
            r.Cells[colDmxOn.Name].Value    = d.Enabled;
            r.Cells[colDmxWhen.Name].Value  = d.IsKeyframe ? WhenAt : (d.OnStop ? WhenStop : WhenStart);
            if (scDmxGrid.Columns.Contains(DmxAtColumn))
                r.Cells[DmxAtColumn].Value = d.IsKeyframe ? d.AtSec.Value.ToString("0.###", inv) : "";
            r.Cells[colDmxChannels.Name].Value = d.Channels;
            r.Cells[colDmxLevel.Name].Value    = d.Level.ToString(inv);
            r.Cells[colDmxFade.Name].Value     = d.FadeSec.ToString("0.##", inv);
            r.Cells[colDmxCheck.Name].Value    = "";
            return r;
        }

        private CueDmx DmxFromRow(DataGridViewRow r)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            int level = 255;
            string l = Convert.ToString(r.Cells[colDmxLevel.Name].Value).Trim();
            // A percent level is scaled by 2.55 and rounded: "50%" gives 127.5, which rounds to
            // 128, and "100%" gives 255. An unreadable level becomes -1. Percentages are not
            // clamped here.
            if (l.EndsWith("%"))
            { double p = 0; level = double.TryParse(l.TrimEnd('%'), NumberStyles.Float, inv, out p) ? (int)Math.Round(p * 2.55) : -1; }
            else if (!int.TryParse(l, NumberStyles.Integer, inv, out level)) level = -1;
            // An unreadable fade is 0, and the fade is then clamped to 0..3600 s.
            double fade = 0; double.TryParse(Convert.ToString(r.Cells[colDmxFade.Name].Value), NumberStyles.Float, inv, out fade);
            double atSec = 0;
            if (scDmxGrid.Columns.Contains(DmxAtColumn))
                double.TryParse(Convert.ToString(r.Cells[DmxAtColumn].Value), NumberStyles.Float, inv, out atSec);
            object on = r.Cells[colDmxOn.Name].Value;
            string when = Convert.ToString(r.Cells[colDmxWhen.Name].Value);
            // The keyframe time is clamped the same way as in SendFromRow, and AtSec stays null
            // for start and stop rows.
            return new CueDmx
            {
                Enabled  = on != null && Convert.ToBoolean(on),
                OnStop   = (when == WhenStop),
                Channels = Convert.ToString(r.Cells[colDmxChannels.Name].Value).Trim(),
                Level    = level,
                FadeSec  = Math.Max(0, Math.Min(3600, fade)),
                AtSec    = (when == WhenAt) ? (double?)Math.Max(0, Math.Min(Math.Max(0.001, DurationSec), atSec)) : null
            };
        }

        private void CheckDmxRow(DataGridViewRow r)
        {
            if (r == null || r.IsNewRow) return;
            // This mirrors CheckSendRow and uses the same ShowRowProblem display.
            ShowRowProblem(r.Cells[colDmxCheck.Name], DmxFromRow(r).Problem());
        }

        /// <summary>The DMX grid → list of cue words (plus validation; rows that have nothing are skipped).</summary>
        private List<CueDmx> ReadDmxGrid()
        {
            List<CueDmx> list = new List<CueDmx>();
            scDmxGrid.EndEdit();
            foreach (DataGridViewRow r in scDmxGrid.Rows)
            {
                if (r.IsNewRow) continue;
                CueDmx d = DmxFromRow(r);
                // Rows with no channels are ignored. Like ReadSendGrid, an enabled invalid row
                // selects its channels cell and returns null.
                if (d.Channels.Length == 0) continue;   // nothing → not used
                if (d.Enabled && d.Problem().Length > 0)
                { scDmxGrid.CurrentCell = r.Cells[colDmxChannels.Name]; return null; }
                list.Add(d);
            }
            return list;
        }

        /// <summary>Test — send the selected row's words once right now, through the main window.</summary>
        private void scBtnDmxTest_Click(object sender, EventArgs e)
        {
            // The row is validated before sending, so a bad row only shows its problem.
            scDmxGrid.EndEdit();
            DataGridViewRow r = scDmxGrid.CurrentRow;
            if (r == null || r.IsNewRow) { scLblDmxTest.Text = "Pick a row to send."; return; }
            CueDmx d = DmxFromRow(r);
            string problem = d.Problem();
            if (problem.Length > 0) { scLblDmxTest.Text = "✗ " + problem; return; }
            // The owner is tried first, then any open MainForm. A null or empty result from
            // TestDmx counts as sent.
            MainForm mf = Owner as MainForm ?? Application.OpenForms.OfType<MainForm>().FirstOrDefault();
            string err = mf == null ? "The main window isn't open." : mf.TestDmx(d);
            scLblDmxTest.Text = string.IsNullOrEmpty(err) ? "✓ Sent (channels " + d.Channels + " → " + d.Level + ")" : "✗ " + err;
        }
    }
}
