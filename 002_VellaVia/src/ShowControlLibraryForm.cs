namespace VellaVia;

using System.Globalization;

/// <summary>
/// The show-control library in a window of its own. Saved (★) commands are kept by name; the
/// others are the most recently used ones, kept by themselves. Add puts in a new saved command,
/// ticking ★ keeps one, and "Clear the recent ones" drops the rest. OK hands back the edited list
/// as <see cref="Items"/>; the caller stores it.
/// </summary>
[System.ComponentModel.DesignerCategory("Code")]
public class ShowControlLibraryForm : Form
{
    static readonly string[] Kinds = { "OSC", "MIDI", "DMX" };
    readonly DataGridView _grid = new();

    /// <summary>The library as edited, after OK (rows without a message are left out).</summary>
    public List<ShowControlLibraryItem> Items { get; private set; } = new();

    public ShowControlLibraryForm(List<ShowControlLibraryItem>? items)
    {
        Text = "Show control library";
        ShowInTaskbar = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.PanelBack;
        ForeColor = Theme.TextBright;
        Font = new Font("Segoe UI", 9f);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        ClientSize = new Size(980, 520);
        MinimumSize = new Size(760, 320);

        var blurb = new Label
        {
            Dock = DockStyle.Top, Height = 66, ForeColor = Theme.TextDim, Padding = new Padding(12, 10, 12, 0),
            Text = "Commands for cues' show control keyframes and messages. ★ = saved (kept, by name). The others are the ones used lately, kept by themselves (the "
                   + ShowControlLibrary.RecentKept + " most recent); tick ★ to keep one. OSC goes to a destination from Settings → Show control; MIDI to an output (empty = the one in Settings). For DMX, the message is the channels (e.g. 1-4, 10).",
        };

        SettingsForm.StyleGrid(_grid);
        _grid.Dock = DockStyle.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "saved", HeaderText = "★", Width = 34 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "name", HeaderText = "Name", Width = 150 });
        var kind = new DataGridViewComboBoxColumn { Name = "kind", HeaderText = "Type", Width = 80, FlatStyle = FlatStyle.Flat };
        kind.Items.AddRange(Kinds);
        _grid.Columns.Add(kind);
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "target", HeaderText = "Send to", Width = 140 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "message", HeaderText = "Message / DMX channels", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "level", HeaderText = "Level", Width = 70 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "fade", HeaderText = "Fade (s)", Width = 70 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "uses", HeaderText = "Used", Width = 50, ReadOnly = true });
        _grid.DataError += (_, e) => e.ThrowException = false;
        // A tick or a pick is committed at once.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.CurrentCell is DataGridViewCheckBoxCell or DataGridViewComboBoxCell) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        foreach (var it in items ?? new List<ShowControlLibraryItem>()) AddRow(it);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, Padding = new Padding(10, 8, 10, 8) };
        var add = MakeButton("Add", 86);
        // A new command starts saved, with "/" so it isn't dropped as empty.
        add.Click += (_, _) =>
        {
            AddRow(new ShowControlLibraryItem { Saved = true, Kind = "osc", Message = "/" });
            _grid.CurrentCell = _grid.Rows[_grid.Rows.Count - 1].Cells["name"];
            _grid.BeginEdit(true);
        };
        var remove = MakeButton("Remove", 86);
        remove.Click += (_, _) =>
        {
            foreach (DataGridViewRow r in _grid.SelectedRows) _grid.Rows.Remove(r);
        };
        var clear = MakeButton("Clear the recent ones", 170);
        // The ★ as it stands now: a row just ticked survives.
        clear.Click += (_, _) =>
        {
            _grid.EndEdit();
            foreach (var r in _grid.Rows.Cast<DataGridViewRow>().Where(r => !(r.Cells["saved"].Value is true)).ToList()) _grid.Rows.Remove(r);
        };
        var cancel = MakeButton("Cancel", 86);
        cancel.DialogResult = DialogResult.Cancel;
        var ok = MakeButton("OK", 86);
        ok.BackColor = Color.FromArgb(32, 150, 72);
        ok.Click += (_, _) =>
        {
            _grid.EndEdit();
            Items = ReadRows();
            DialogResult = DialogResult.OK;
        };
        cancel.Margin = new Padding(3, 3, 3, 3);
        ok.Margin = new Padding(300, 3, 3, 3);
        buttons.Controls.AddRange(new Control[] { add, remove, clear, ok, cancel });
        CancelButton = cancel;

        Controls.Add(_grid);
        Controls.Add(blurb);
        Controls.Add(buttons);
    }

    Button MakeButton(string text, int width)
    {
        var b = new Button
        {
            Text = text, FlatStyle = FlatStyle.Flat, BackColor = Theme.ControlBack, ForeColor = Color.White,
            Size = new Size(width, 28), UseVisualStyleBackColor = false
        };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    void AddRow(ShowControlLibraryItem it)
    {
        var inv = CultureInfo.InvariantCulture;
        int i = _grid.Rows.Add(it.Saved, it.Name ?? "", it.Kind == "midi" ? Kinds[1] : it.Kind == "dmx" ? Kinds[2] : Kinds[0],
            it.Target ?? "", it.Message ?? "", Math.Max(0, Math.Min(255, it.Level)).ToString(inv),
            Math.Max(0, Math.Min(3600, it.FadeSec)).ToString("0.0#", inv), it.Uses.ToString(inv));
        _grid.Rows[i].Tag = it;
    }

    List<ShowControlLibraryItem> ReadRows()
    {
        var inv = CultureInfo.InvariantCulture;
        var result = new List<ShowControlLibraryItem>();
        foreach (DataGridViewRow r in _grid.Rows)
        {
            string Cell(string name) => Convert.ToString(r.Cells[name].Value, inv)?.Trim() ?? "";
            string message = Cell("message");
            // An empty message drops the row, saved or not.
            if (message.Length == 0) continue;
            var was = r.Tag as ShowControlLibraryItem;
            int.TryParse(Cell("level"), NumberStyles.Integer, inv, out int level);
            double.TryParse(Cell("fade"), NumberStyles.Float, inv, out double fade);
            string kind = Cell("kind");
            result.Add(new ShowControlLibraryItem
            {
                Saved = r.Cells["saved"].Value is true,
                Name = Cell("name"),
                Kind = kind == Kinds[1] ? "midi" : kind == Kinds[2] ? "dmx" : "osc",
                Target = Cell("target"),
                Message = message,
                Level = Cell("level").Length == 0 ? 255 : Math.Max(0, Math.Min(255, level)),
                FadeSec = Math.Max(0, Math.Min(3600, fade)),
                Uses = was?.Uses ?? 0,
                LastUsedUtc = was?.LastUsedUtc ?? DateTime.UtcNow,
            });
        }
        return result;
    }
}
