using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace VellaVia;

/// <summary>
/// The cue editor: a tabbed dialog — Audio & Effects (audio, waveform, effects, load mixing),
/// Layout (every button label on one screen), Behaviour (start/stop options), Timecode (SMPTE in
/// and out) — plus now/next/end triggers at the bottom, applied live to the cue button. Nothing is
/// stored until OK.
/// </summary>
public partial class CueEditorForm : Form
{
	/// <summary>
	/// The four Ultimate-app key-entry modes as one exclusive radio row: trim (no click keyframes)
	/// and volume (waveform clicks toggle send rows) on the left — the original editor modes,
	/// unchanged — and osc/midi/dmx keyframe modes on the right, where a waveform click adds a key
	/// of that kind at that time (ShowKeyForm). Checking one runs that mode's MarkMode; forms-halt
	/// editors keep no ultimate widgets at all.
	/// </summary>
	private void InitShowControlKeys()
	{
		// One slot on the audio-action row per mode: Trim and Volume come from the designer on the
		// left; the ultimate-only Osc/MIDI/DMX modes fill the rest of that row to the right — the
		// same row as the Render-full and Convert buttons, so the editor gains no height. The colour
		// says what a click will add there: the keyframe colour of that source (the same marker/
		// label colours the waveform and the ShowKeyForm use).
		int gap = rbModeVolume.Left - rbModeTrim.Right;
		// The three extra mode buttons sit one row below Trim, using the same gap as the
		// horizontal spacing between Trim and Volume.
		int top = rbModeTrim.Bottom + gap;
		int w = rbModeVolume.Width;

		RadioButton McModeRadio(string text, int left, int width, string tip, Color accent)
		{
			var r = new RadioButton
			{
				Appearance = Appearance.Button,
				BackColor = rbModeVolume.BackColor,
				ForeColor = accent,
				FlatStyle = FlatStyle.Flat,
				Font = rbModeVolume.Font,
				Location = new Point(left, top),
				Size = new Size(width, rbModeVolume.Height),
				Text = text,
				TextAlign = ContentAlignment.MiddleCenter,
				UseVisualStyleBackColor = false,
			};
			r.FlatAppearance.BorderSize = 0;
			// Reuses Volume's checked colour, so a selected keyframe mode looks the same as a
			// selected designer mode.
			r.FlatAppearance.CheckedBackColor = rbModeVolume.FlatAppearance.CheckedBackColor;
			tipEditor.SetToolTip(r, tip);
			r.CheckedChanged += KeyMode_CheckedChanged;
			// RadioButtons uncheck their siblings only within the same parent, so these must share
			// a parent with Trim and Volume for the row to stay exclusive.
			tabAudio.Controls.Add(r);
			return r;
		}

		// Starts at Trim's left edge on that lower row; each later button sits one width plus one
		// gap further right.
		rbModeOsc = McModeRadio("OSC keyframes", rbModeTrim.Left, w,
			"Click the waveform to send an OSC message at that point (Ultimate)", WaveformView.OscMarkColor);
		rbModeMidi = McModeRadio("MIDI keyframes", rbModeOsc.Right + gap, w,
			"Click the waveform to send a MIDI message at that point (Ultimate)", WaveformView.MidiMarkColor);
		rbModeDmx = McModeRadio("DMX keyframes", rbModeMidi.Right + gap, w,
			"Click the waveform to set DMX levels at that point (Ultimate)", WaveformView.DmxMarkColor);
		// The show control library, right after the four modes — same row.
		var libX = rbModeDmx.Right + gap * 3;
		btnScLibrary = new Button
		{
			Text = "Library…",
			BackColor = btnClearKeys.BackColor, ForeColor = btnClearKeys.ForeColor,
			FlatStyle = FlatStyle.Flat, Font = btnClearKeys.Font,
			Location = new System.Drawing.Point(libX, top),
			Size = new System.Drawing.Size(btnClearKeys.Width, rbModeVolume.Height),
			UseVisualStyleBackColor = false,
		};
		btnScLibrary.FlatAppearance.BorderSize = 0;
		tipEditor.SetToolTip(btnScLibrary, "The show control library: saved commands and the ones used lately");
		btnScLibrary.Click += (_, _) =>
		{
			// The shared pool: saving here lists the message everywhere, the MIDI player's
			// manual sends included (#19).
			using var form = new ShowControlLibraryForm(AppSettings.Current.ShowControlLibrary);
			// Cancel leaves the shared library untouched; only OK replaces the list and saves it.
			if (form.ShowDialog(this) != DialogResult.OK) return;
			ShowControlLibrary.ReplaceAll(form.Items);
			AppSettings.Current.Save();
		};
		tabAudio.Controls.Add(btnScLibrary);

		// The destination budget: the old send list's "Ultimate destinations" lived in a group box
		// at the left editor column; its content grids now hold the keyframes (the waveform's
		// live-editing drawers). A transparent label keeps that destinations-vs-limits summary next
		// to the selector — below the keyframe-mode row, above the effects put-ons row
		// (#16 softer, in-place; #16b the slimmed send list; #16c keyframes for whole ranges).
		int labelRight = btnClearKeys.Right;
		lblKeysHint.AutoSize = false;
		lblKeysHint.Location = new Point(rbModeTrim.Left, rbModeOsc.Bottom + gap);
		lblKeysHint.Size = new Size(labelRight - rbModeTrim.Left, LogicalToDeviceUnits(30));
		// The configured-outputs notice (ShowOutputSwitches), under the destinations line.
		lblScOutputs = new Label
		{
			AutoSize = false,
			Location = new Point(rbModeTrim.Left, lblKeysHint.Bottom + gap),
			Size = new Size(labelRight - rbModeTrim.Left, LogicalToDeviceUnits(62)),
			Font = lblKeysHint.Font, ForeColor = lblKeysHint.ForeColor,
			BackColor = Color.Transparent, UseMnemonic = false,
		};
		tabAudio.Controls.Add(lblScOutputs);
		// Action row: Trim and Volume stay on the left; Render full and Convert move to share
		// their row with the fourth mode — one slot each.
		btnConvert.Location = new Point(rbModeTrim.Left, lblScOutputs.Bottom + gap * 2);
		btnRenderAudio.Location = new Point(btnConvert.Right + gap * 2, btnConvert.Top);
		var workspace2 = LogicalToDeviceUnits(10);
		var bottom = btnRenderAudio.Bottom + workspace2;
		// Grows the form when the moved buttons plus a 10-unit margin overflow the tab. Example:
		// tab client height 400 and bottom 420 give need 20, so the minimum height and the height
		// both rise by 20.
		var need = bottom - tabAudio.ClientSize.Height;
		if (need > 0)
		{
			MinimumSize = new Size(MinimumSize.Width, MinimumSize.Height + need);
			Height += need;
		}
		// Runs after lblScOutputs exists; before that it would return without text.
		ShowOutputSwitches();

		wavView.ShowMarkAddRequested += AddShowKey;
		wavView.ShowMarkEditRequested += EditShowKey;
		wavView.ShowMarkMoved += MoveShowKey;
		wavView.ShowMarkDeleteRequested += DeleteShowKey;
		// In-grid reader (#19): one change/removal handler for both grids re-draws the
		// waveform markers behind every live edit — typing a delay, ticking a checkbox,
		// deleting a row.
		foreach (var g in new[] { scGrid, scDmxGrid })
		{
			// Every edit, addition or removal rebuilds all chips from both grids, code-made
			// changes included.
			g.CellValueChanged += (_, _) => RefreshShowMarks();
			g.RowsRemoved += (_, _) => RefreshShowMarks();
			g.RowsAdded += (_, _) => RefreshShowMarks();
		}
		EnableShowControlKeys();
		RefreshShowMarks();
	}

	/// <summary>
	/// Keeps the configured-outputs notice (#10, under the keyframe-mode row) current: which of the
	/// outputs keyframes and Show control send to are switched off right now, and where to switch
	/// them on — nothing leaves while its output is off, and a whole kind of keyframe (#19) simply
	/// doesn't exist while its output is off. Called when the editor opens and when either of the three
	/// “Cuelist and editor” switches (Settings → Mixer) changes.
	/// </summary>
	private void ShowOutputSwitches()
	{
		// The label exists only after InitShowControlKeys; settings changes may call this on an
		// editor without it.
		if (lblScOutputs == null) return;
		string Part(string what, bool on, string where) => $"{what} {(on ? "on" : "OFF")} ({where})";
		var s = AppSettings.Current;
		var anyOff = !s.CueOscOutEnabled || !s.CueMidiOutEnabled || !s.DmxOutEnabled;
		lblScOutputs.Text = "Keyframes and Show control messages only go out when that output is on in Settings:\r\n"
			+ $"    {Part("OSC", s.CueOscOutEnabled, "Settings → Show control")}\r\n"
			+ $"    {Part("MIDI", s.CueMidiOutEnabled, "Settings → MIDI")}\r\n"
			+ $"    {Part("DMX", s.DmxOutEnabled, "Settings → Art-Net DMX")}";
		// The warning colour appears only when an output is off and show control output is
		// licensed.
		lblScOutputs.ForeColor = anyOff && Features.ShowControlOut ? Color.FromArgb(240, 170, 70) : lblKeysHint.ForeColor;
	}

	/// <summary>
	/// The key-entry modes live on the editor's audio action row (InitShowControlKeys) while the
	/// keyframe grids stay on the Effects tab — greyed out for non-audio payloads and forms-halt
	/// editors, and the grids' marker drawing goes with them.
	/// </summary>
	private void EnableShowControlKeys()
	{
		if (rbModeOsc == null) return; // forms-halt editor — no ultimate show control
		// Keyframe modes need the feature and a cue that is neither empty nor YouTube.
		var on = Features.ShowControlOut && !_working.IsEmpty && !_working.IsYouTube;
		foreach (var r in new[] { rbModeOsc, rbModeMidi, rbModeDmx })
		{
			// A mode that becomes disabled while checked hands the selection back to Trim, so
			// clicks never add keys of a disabled kind.
			r.Enabled = on; if (!on && r.Checked) rbModeTrim.Checked = true;
		}
		// The library button edits the shared list — harmless on the forms-halt editor.
		btnScLibrary.Enabled = Features.ShowControlOut;
	}

	/// <summary>
	/// Rebuilds the waveform chips (ultimate editor, #19) from the keyframe grids — the single
	/// source of truth since the drawers went away: one mark per enabled 'at a time' row, RAW
	/// pass-throughs included (they go out untouched). Called when the editor opens, on every
	/// grid edit (live colour/move edits), and after add/edit/delete.
	/// </summary>
	private void RefreshShowMarks()
	{
		if (rbModeOsc == null) return; // forms-halt editor — no waveform, no chips
		var marks = new List<ShowControlMark>();
		foreach (DataGridViewRow row in scGrid.Rows)
		{
			if (row.IsNewRow) continue;
			// The grid's placeholder new row and rows with any other When value get no chip.
			if (Convert.ToString(row.Cells[colSendWhen.Name].Value) != WhenAt) continue; // only 'at a time' keyframes
			var s = SendFromRow(row);
			// A keyframe without a time is drawn at 0. Tag links the chip back to its row for
			// edit, move and delete.
			marks.Add(new ShowControlMark { TimeSec = s.AtSec ?? 0, Kind = s.IsMidi ? "midi" : "osc", Label = s.Message, Enabled = s.Enabled, Tag = row });
		}
		foreach (DataGridViewRow row in scDmxGrid.Rows)
		{
			if (row.IsNewRow) continue;
			if (Convert.ToString(row.Cells[colDmxWhen.Name].Value) != WhenAt) continue;
			var d = DmxFromRow(row);
			marks.Add(new ShowControlMark { TimeSec = d.AtSec ?? 0, Kind = "dmx", Label = $"{d.Channels} → {d.Level}", Enabled = d.Enabled, Tag = row });
		}
		wavView.ShowMarks = marks;
	}

	/// <summary>Fires the DMX sends the cue's current Art-Net destination (DmxIp) — the main window's
	/// full levels (stage override included), or the shared payload sender before the first run.</summary>
	private string TestDmxNow(CueDmx d)
	{
		// Prefers the owning window and falls back to any open main window.
		var main = Owner as MainForm ?? Application.OpenForms.OfType<MainForm>().FirstOrDefault();
		return main != null ? main.TestDmx(d) : "The main window isn't open.";
	}

	/// <summary>Waveform click (or right-click → add message): the add dialog for <paramref name="kind"/>
	/// at that point, then a day-known keyframe row in the matching grid.</summary>
	private void AddShowKey(string kind, double atSec)
	{
		using var form = new ShowControlKeyForm(kind, atSec, DurationSec, null, null, TestDmxNow, isEdit: false);
		if (form.ShowDialog(this) != DialogResult.OK) return;
		// DMX rows are added and then validated; sends go through WriteSendRow with no row, which
		// appends one.
		if (kind == "dmx") CheckDmxRow(AddDmxRow(form.ResultDmx));
		else WriteSendRow(null, form.ResultSend);
		RefreshShowMarks();
	}

	/// <summary>Click a keyframe chip: edit its message/level, save in place, or delete.</summary>
	private void EditShowKey(ShowControlMark mark)
	{
		// The chip may outlive its row; a row already removed from its grid has no DataGridView
		// and is ignored.
		if (mark.Tag is not DataGridViewRow row || row.DataGridView == null) return;
		var isDmx = mark.Kind == "dmx";
		using var form = new ShowControlKeyForm(mark.Kind, mark.TimeSec, DurationSec,
			isDmx ? null : SendFromRow(row), isDmx ? DmxFromRow(row) : null, TestDmxNow, isEdit: true);
		var result = form.ShowDialog(this);
		// The key form's Delete button closes with Abort; that removes the row instead of saving
		// it.
		if (result == DialogResult.Abort) { row.DataGridView.Rows.Remove(row); RefreshShowMarks(); return; } // Delete
		if (result != DialogResult.OK) return;
		if (isDmx) WriteDmxRow(row, form.ResultDmx);
		else WriteSendRow(row, form.ResultSend);
		RefreshShowMarks();
	}

	/// <summary>Drag a chip along the timeline: the keyframe's time follows.</summary>
	private void MoveShowKey(ShowControlMark mark)
	{
		if (mark.Tag is not DataGridViewRow row || row.DataGridView == null) return;
		// Clamped to 0..DurationSec and written with at most three decimals in invariant culture,
		// e.g. 12.34567 becomes "12.346" and -0.5 becomes "0".
		var sec = Math.Max(0, Math.Min(DurationSec, mark.TimeSec)).ToString("0.###", CultureInfo.InvariantCulture);
		if (mark.Kind == "dmx") row.Cells[DmxAtColumn].Value = sec;
		else row.Cells[colSendDelay.Name].Value = sec;
		RefreshShowMarks();
	}

	/// <summary>Right-click a chip → delete: drops the matching grid row.</summary>
	private void DeleteShowKey(ShowControlMark mark)
	{
		// Refreshes even when the row was already gone, so a stale chip still disappears.
		if (mark.Tag is DataGridViewRow row && row.DataGridView != null) row.DataGridView.Rows.Remove(row);
		RefreshShowMarks();
	}


	/// <summary>
	/// Show-key add/edit feedback (#19): writes one OSC/MIDI send row at a time point (delay set,
	/// When fixed to the only type the editor builds) — null row adds a new one.
	/// </summary>
	private void WriteSendRow(DataGridViewRow? row, CueSend s)
	{
		var to = TargetText(s.Kind, s.Target);
		// A combo-box cell's value must be in the column's Items, or the grid raises DataError
		// when it draws the cell, so the target is added first.
		if (!colSendTo.Items.Contains(to)) colSendTo.Items.Add(to);
		// A null row means a new key: append a row and fill it.
		if (row == null) { var i = scGrid.Rows.Add(); row = scGrid.Rows[i]; }
		row.Cells[colSendOn.Name].Value = s.Enabled;
		row.Cells[colSendWhen.Name].Value = WhenAt;
		row.Cells[colSendTo.Name].Value = to;
		row.Cells[colSendMsg.Name].Value = s.Message;
		row.Cells[colSendDelay.Name].Value = s.AtSec.GetValueOrDefault().ToString("0.###", CultureInfo.InvariantCulture);
		CheckSendRow(row);
	}

	/// <summary>Show-key edit feedback (#19): writes one DMX row at a time point.</summary>
	private void WriteDmxRow(DataGridViewRow row, CueDmx d)
	{
		var inv = CultureInfo.InvariantCulture;
		row.Cells[colDmxOn.Name].Value = d.Enabled;
		row.Cells[colDmxWhen.Name].Value = WhenAt;
		row.Cells[DmxAtColumn].Value = d.AtSec.GetValueOrDefault().ToString("0.###", inv);
		row.Cells[colDmxChannels.Name].Value = d.Channels;
		row.Cells[colDmxLevel.Name].Value = d.Level.ToString(inv);
		row.Cells[colDmxFade.Name].Value = d.FadeSec.ToString("0.##", inv);
		CheckDmxRow(row);
	}

	/// <summary>
	/// The text size of a cue's label, editable in the Layout tab: display-ratio steps (the
	/// "Standard" row is the cue row's default).
	/// </summary>
	private static readonly float[] HitTextSizes = { -1, 0, 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 32, 40, 48 };
	/// <summary>
	/// Index-parallel to HitTextSizes: -1 is Auto, 0 is Standard, 14 becomes "14 pt".
	/// </summary>
	private static readonly object[] HitTextSizeNames = HitTextSizes.Select<float, object>(v =>
		v < 0 ? "Auto (fit the width)" : v == 0 ? "Standard" : $"{v:0} pt").ToArray();

}
