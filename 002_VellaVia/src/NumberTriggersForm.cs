/*
 * A modal dialog that gives a list of cues MIDI note and DMX channel triggers, numbered by each
 * cue's position in the list. The constructor builds every control and then wires each input to
 * UpdatePreview. UpdatePreview recomputes the target cues and shows the note and channel each
 * would get, without changing anything. Apply recomputes the same targets, writes to each cue's
 * Triggers, stores the number of changed cues in ChangedCount and closes with OK. Preview and
 * Apply share Targets, MidiNoteFor and DmxChannelFor, so the values shown are the values written.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace VellaVia;

/// Number a selection of triggers in order: MIDI notes and DMX channels in one go.
[System.ComponentModel.DesignerCategory("Code")]
public class NumberTriggersForm : Form
{
    /// <summary>
    /// The caller's scopes, in the same order as the items added to cboScope, so a combo index is
    /// also an index into this list.
    /// </summary>
    private readonly List<TriggerScope> _scopes;
    /// <summary>
    /// How many cues Apply actually modified; it stays 0 when the dialog is cancelled.
    /// </summary>
    public int ChangedCount { get; private set; }

    private readonly ComboBox cboScope = new();
    private readonly CheckBox chkSkipDisabled = new();

    private readonly ComboBox cboMidiMode = new();
    private readonly NumericUpDown nudMidiStart = new();
    private readonly Label lblMidiName = new();
    private readonly NumericUpDown nudMidiChannel = new();
    private readonly NumericUpDown nudMidiStep = new();
    private readonly ComboBox cboMidiAction = new();

    private readonly ComboBox cboDmxMode = new();
    private readonly NumericUpDown nudDmxStart = new();
    private readonly NumericUpDown nudDmxStep = new();
    private readonly ComboBox cboDmxAction = new();

    private readonly ListView lvPreview = new();
    private readonly Label lblWarning = new();
    private readonly Button btnApply = new();
    private readonly Button btnCancel = new();
    /// <summary>
    /// Dark background shared by the combos, number boxes and preview list.
    /// </summary>
    private static readonly Color Field = Color.FromArgb(44, 44, 52);

    // 0 leave alone, 1 number the selection in order, 2 turn the trigger off
    private const int ModeLeave = 0, ModeNumber = 1, ModeOff = 2;
    /// <summary>
    /// UpdatePreview returns at once while this is true; it is cleared only after every control has
    /// its starting value.
    /// </summary>
    private bool _loading = true;

    public NumberTriggersForm(List<TriggerScope> scopes, int selectedScope)
    {
        _scopes = scopes;
        Text = "Number triggers";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.PanelBack;
        ForeColor = Theme.TextBright;
        Font = new Font("Segoe UI", 9f);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        ClientSize = new Size(760, 520);

        string[] actions = ["Start", "Stop", "Panic (fade out)"];
        string[] modes = ["Leave as they are", "Number in order", "Turn off"];

        int y = 15, right = 360;

        // ----- scope + options -----
        AddLabel("Apply to", 16, y + 3);
        StyleCombo(cboScope, 100, y, 300);
        foreach (TriggerScope s in scopes) cboScope.Items.Add(s);
        // Clamps the requested scope into the list's range, so 5 with three scopes selects index 2
        // and -1 selects index 0.
        cboScope.SelectedIndex = Math.Max(0, Math.Min(scopes.Count - 1, selectedScope));
        chkSkipDisabled.Text = "Skip disabled cues";
        chkSkipDisabled.Location = new Point(420, y + 2);
        chkSkipDisabled.AutoSize = true;
        chkSkipDisabled.Checked = true;
        Controls.Add(chkSkipDisabled);
        var hint = new Label
        {
            Text = "Tip: Ctrl+click cues to pick them in the order you want; Shift+click selects a run of cues.",
            Location = new Point(16, 46), AutoSize = true, ForeColor = Theme.TextDim
        };
        Controls.Add(hint);

        // ----- MIDI triggers -----
        y = 80;
        AddHeading("MIDI note triggers", 16, y); y += 28;
        StyleCombo(cboMidiMode, 16, y, 160);
        cboMidiMode.Items.AddRange(modes);
        // MIDI numbering is the preselected mode; DMX below depends on the feature flag.
        cboMidiMode.SelectedIndex = ModeNumber;

        y += 34;
        AddLabel("First note", 16, y);
        // The saved start note is clamped into 0–127 by StyleNumber, so an out-of-range setting
        // cannot throw here.
        StyleNumber(nudMidiStart, 100, y, 0, 127, AppSettings.Current.NewMidiStart);
        lblMidiName.Location = new Point(176, y + 3);
        lblMidiName.AutoSize = true;
        lblMidiName.ForeColor = Theme.TextDim;
        Controls.Add(lblMidiName);
        AddLabel("Step", 220, y);
        StyleNumber(nudMidiStep, 260, y, 1, 24, 1);

        y += 32;
        AddLabel("Channel", 16, y);
        StyleNumber(nudMidiChannel, 100, y, 0, 16, AppSettings.Current.NewMidiChannel);
        AddLabel("(0 = any)", 176, y);

        y += 32;
        AddLabel("Action", 16, y);
        StyleCombo(cboMidiAction, 100, y, 150);
        cboMidiAction.Items.AddRange(actions);
        // The saved action enum becomes a combo index, and Apply casts the index back, so the
        // order Start, Stop, Panic must match TriggerAction's numeric values.
        cboMidiAction.SelectedIndex = Convert.ToInt32(AppSettings.Current.NewMidiAction);

        // ----- DMX triggers -----
        y += 50;
        AddHeading("DMX triggers", 16, y); y += 28;
        StyleCombo(cboDmxMode, 16, y, 160);
        cboDmxMode.Items.AddRange(modes);
        // Without the DMX feature the mode starts at Leave, and the controls are disabled just
        // below.
        cboDmxMode.SelectedIndex = Features.Dmx ? ModeNumber : ModeLeave;

        y += 34;
        AddLabel("First channel", 16, y);
        StyleNumber(nudDmxStart, 100, y, 1, 512, AppSettings.Current.NewDmxStart);
        AddLabel("Step", 220, y);
        StyleNumber(nudDmxStep, 260, y, 1, 64, 1);

        y += 32;
        AddLabel("Action", 16, y);
        StyleCombo(cboDmxAction, 100, y, 150);
        cboDmxAction.Items.AddRange(actions);
        cboDmxAction.SelectedIndex = Convert.ToInt32(AppSettings.Current.NewDmxAction);

        // These controls stay disabled for good, because UpdatePreview re-enables DMX inputs only
        // when Features.Dmx is true.
        if (!Features.Dmx)
        {
            foreach (Control c in new Control[] { cboDmxMode, nudDmxStart, nudDmxStep, cboDmxAction })
                c.Enabled = false;
            y += 32;
            var locked = new Label
            {
                Text = Features.LockedText("DMX triggers", Edition.Pro),
                Location = new Point(16, y), Size = new Size(320, 36),
                ForeColor = Color.FromArgb(235, 175, 50)
            };
            Controls.Add(locked);
        }

        // ----- preview -----
        lvPreview.Location = new Point(right, 80);
        lvPreview.Size = new Size(384, 380);
        lvPreview.View = View.Details;
        lvPreview.FullRowSelect = true;
        lvPreview.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        lvPreview.BackColor = Field;
        lvPreview.ForeColor = Theme.TextBright;
        lvPreview.BorderStyle = BorderStyle.FixedSingle;
        lvPreview.Columns.Add("Cue", 200);
        lvPreview.Columns.Add("MIDI", 90);
        lvPreview.Columns.Add("DMX", 70);
        Controls.Add(lvPreview);

        lblWarning.Location = new Point(16, 440);
        lblWarning.Size = new Size(330, 36);
        lblWarning.ForeColor = Color.FromArgb(235, 175, 50);
        Controls.Add(lblWarning);

        // ----- buttons -----
        btnApply.Text = "Apply";
        btnApply.Location = new Point(560, 478);
        btnApply.Size = new Size(88, 30);
        btnCancel.Text = "Cancel";
        btnCancel.Location = new Point(656, 478);
        btnCancel.Size = new Size(88, 30);
        // Cancel closes the dialog without running Apply, so no cue is touched and ChangedCount
        // stays 0.
        btnCancel.DialogResult = DialogResult.Cancel;
        foreach (Button b in new Button[] { btnApply, btnCancel })
        {
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Theme.ControlBack;
            b.ForeColor = Theme.TextBright;
            b.UseVisualStyleBackColor = false;
            Controls.Add(b);
        }
        AcceptButton = btnApply;
        CancelButton = btnCancel;
        // Apply has no preset DialogResult; it sets OK itself after writing the triggers.
        btnApply.Click += Apply;

        // ----- preview updates -----
        foreach (Control c in new Control[] { cboScope, cboMidiMode, cboMidiAction, cboDmxMode, cboDmxAction })
            ((ComboBox)c).SelectedIndexChanged += (_, _) => UpdatePreview();
        foreach (NumericUpDown n in new NumericUpDown[] { nudMidiStart, nudMidiStep, nudMidiChannel, nudDmxStart, nudDmxStep })
            n.ValueChanged += (_, _) => UpdatePreview();
        chkSkipDisabled.CheckedChanged += (_, _) => UpdatePreview();

        _loading = false;
        // Draws the first preview once all values are in place.
        UpdatePreview();
    }

    private void AddLabel(string caption, int px, int py)
    {
        Controls.Add(new Label { Text = caption, Location = new Point(px, py + 3), AutoSize = true, ForeColor = Theme.TextBright });
    }

    private void AddHeading(string caption, int px, int py)
    {
        Controls.Add(new Label
        {
            Text = caption, Location = new Point(px, py), AutoSize = true,
            ForeColor = Theme.TextBright, Font = new Font("Segoe UI", 10f, FontStyle.Bold)
        });
    }

    private void StyleCombo(ComboBox c, int px, int py, int wide)
    {
        c.Location = new Point(px, py);
        c.Width = wide;
        c.DropDownStyle = ComboBoxStyle.DropDownList;
        c.FlatStyle = FlatStyle.Flat;
        c.BackColor = Field;
        c.ForeColor = Theme.TextBright;
        Controls.Add(c);
    }

    private void StyleNumber(NumericUpDown n, int px, int py, int min, int max, int start)
    {
        n.Location = new Point(px, py);
        n.Width = 66;
        n.Minimum = min;
        n.Maximum = max;
        // Clamps the start value, because setting NumericUpDown.Value outside Minimum..Maximum
        // throws.
        n.Value = Math.Max(min, Math.Min(max, start));
        n.BackColor = Field;
        n.ForeColor = Theme.TextBright;
        n.TextAlign = HorizontalAlignment.Center;
        Controls.Add(n);
    }

    // ---------- the work ----------

    private TriggerScope CurrentScope
    {
        // With no scope selected, a fresh TriggerScope stands in for the current one.
        get { return cboScope.SelectedIndex < 0 ? new TriggerScope() : _scopes[cboScope.SelectedIndex]; }
    }

    /// The cues to touch, in selection order.
    private List<(CueItem item, string label)> Targets()
    {
        // Skipped disabled cues leave no gap in the numbering, because numbering uses each cue's
        // position in the returned list: with A, disabled B and C, a start of 60 and a step of 1,
        // A gets 60 and C gets 61.
        TriggerScope scope = CurrentScope;
        var list = new List<(CueItem, string)>();
        for (int i = 0; i < scope.Items.Count; i++)
        {
            CueItem item = scope.Items[i];
            if (chkSkipDisabled.Checked && item.Disabled) continue;
            // i still counts skipped items, so labels stay paired with Items; when Labels is
            // shorter, the cue's DisplayName is used.
            string label = i < scope.Labels.Count ? scope.Labels[i] : item.DisplayName;
            list.Add((item, label));
        }
        return list;
    }

    private int MidiNoteFor(int index)
    {
        // Start plus index times step: a start of 60 with a step of 2 gives 60, 62, 64. The result
        // may pass 127; callers check it.
        return (int)Math.Round(nudMidiStart.Value) + index * (int)Math.Round(nudMidiStep.Value);
    }

    private int DmxChannelFor(int index)
    {
        // Same formula for DMX: a start of 500 with a step of 8 gives 500, 508, 516, and the last
        // is over 512.
        return (int)Math.Round(nudDmxStart.Value) + index * (int)Math.Round(nudDmxStep.Value);
    }

    private void UpdatePreview()
    {
        if (_loading) return;
        int midiMode = cboMidiMode.SelectedIndex;
        // With DMX locked, the DMX mode counts as Leave whatever the combo shows.
        int dmxMode = Features.Dmx ? cboDmxMode.SelectedIndex : ModeLeave;
        // The note name next to the start box updates with every preview.
        lblMidiName.Text = MidiNames.NoteName((int)Math.Round(nudMidiStart.Value));

        // The number, step, channel and action inputs are only usable in Number mode.
        foreach (Control c in new Control[] { nudMidiStart, nudMidiStep, nudMidiChannel, cboMidiAction })
            c.Enabled = midiMode == ModeNumber;
        if (Features.Dmx)
            foreach (Control c in new Control[] { nudDmxStart, nudDmxStep, cboDmxAction })
                c.Enabled = dmxMode == ModeNumber;

        var targets = Targets();
        int overflow = 0;
        lvPreview.BeginUpdate();
        lvPreview.Items.Clear();
        for (int i = 0; i < targets.Count; i++)
        {
            CueTriggers t = targets[i].item.Triggers;
            string midi;
            switch (midiMode)
            {
                case ModeNumber:
                    int note = MidiNoteFor(i);
                    // An overflowing cue is shown but not counted as numbered; overflow only needs
                    // to be above zero to raise the warning.
                    if (note > 127) { midi = "too high"; overflow++; }
                    else midi = $"{note} {MidiNames.NoteName(note)}";
                    break;
                case ModeOff: midi = "off"; break;
                // Leave mode shows the cue's current trigger, or a dash when that trigger is
                // disabled.
                default: midi = t.MidiEnabled ? $"{t.MidiNote} {MidiNames.NoteName(t.MidiNote)}" : "–"; break;
            }
            string dmx;
            switch (dmxMode)
            {
                case ModeNumber:
                    int ch = DmxChannelFor(i);
                    if (ch > 512) { dmx = "too high"; overflow++; }
                    else dmx = ch.ToString();
                    break;
                case ModeOff: dmx = "off"; break;
                default: dmx = t.DmxEnabled ? t.DmxChannel.ToString() : "–"; break;
            }
            var row = new ListViewItem(targets[i].label);
            row.SubItems.Add(midi);
            row.SubItems.Add(dmx);
            // Rows are dimmed when neither mode would change anything.
            if (midiMode == ModeLeave && dmxMode == ModeLeave) row.ForeColor = Theme.TextDim;
            lvPreview.Items.Add(row);
        }
        lvPreview.EndUpdate();

        // No targets takes priority over overflow in the warning text.
        lblWarning.Text = targets.Count == 0
            ? "There are no cues to number here."
            : overflow > 0 ? "Some cues run past note 127 or DMX channel 512; those keep their current trigger." : "";
        // Apply is possible only with at least one cue and at least one mode other than Leave.
        btnApply.Enabled = targets.Count > 0 && (midiMode != ModeLeave || dmxMode != ModeLeave);
    }

    private void Apply(object? sender, EventArgs e)
    {
        int midiMode = cboMidiMode.SelectedIndex;
        // Uses the same DMX gate as the preview, so a locked DMX combo is never written.
        int dmxMode = Features.Dmx ? cboDmxMode.SelectedIndex : ModeLeave;
        // Targets are rebuilt from the current controls, giving the same list and order the
        // preview showed.
        var targets = Targets();
        int changed = 0;

        for (int i = 0; i < targets.Count; i++)
        {
            CueTriggers t = targets[i].item.Triggers;
            bool any = false;

            if (midiMode == ModeNumber)
            {
                int note = MidiNoteFor(i);
                // Cues past note 127 keep their existing MIDI trigger, matching the warning text.
                if (note <= 127)
                {
                    t.MidiEnabled = true;
                    t.MidiNote = note;
                    // Channel 0 is written as is and, per the form's label, means any channel.
                    t.MidiChannel = (int)Math.Round(nudMidiChannel.Value);
                    // The combo index is cast straight to the enum, relying on the order noted
                    // where the combo is filled.
                    t.MidiAction = (TriggerAction)cboMidiAction.SelectedIndex;
                    any = true;
                }
            }
            else if (midiMode == ModeOff && t.MidiEnabled)
            {
                // Turn off counts as a change only when the trigger was enabled before.
                t.MidiEnabled = false;
                any = true;
            }

            if (dmxMode == ModeNumber)
            {
                int ch = DmxChannelFor(i);
                // Cues past channel 512 keep their existing DMX trigger.
                if (ch <= 512)
                {
                    t.DmxEnabled = true;
                    t.DmxChannel = ch;
                    t.DmxAction = (TriggerAction)cboDmxAction.SelectedIndex;
                    any = true;
                }
            }
            else if (dmxMode == ModeOff && t.DmxEnabled)
            {
                t.DmxEnabled = false;
                any = true;
            }

            // A cue counts once even when both its MIDI and DMX triggers changed.
            if (any) changed++;
        }

        ChangedCount = changed;
        // OK tells the caller the triggers were written and ChangedCount is valid.
        DialogResult = DialogResult.OK;
        Close();
    }
}
