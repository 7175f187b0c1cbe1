/*
 * Shows a fixed dialog for picking which defaults new cues start with, and keeps the pick in
 * Chosen. The constructor fills the list with one row for Settings → Defaults and then one row per
 * copied profile. It preselects the row for the last-used name. DrawRow paints each row from the
 * (name, detail) pair stored in it. Ok turns the selected row back into a profile by subtracting
 * one.
 */
namespace VellaVia;

/// <summary>
/// Which defaults new cues start with: one of the remembered profiles, or Settings → Defaults as
/// it stands. The profile picked last time starts selected. OK leaves the pick in
/// <see cref="Chosen"/> (null for Settings → Defaults).
/// </summary>
[System.ComponentModel.DesignerCategory("Code")]
public class ImportProfileForm : Form
{
    readonly ListBox _list = new();
    readonly List<DefaultsProfile> _profiles;

    /// <summary>The picked profile after OK; null for Settings → Defaults.</summary>
    public DefaultsProfile? Chosen { get; private set; }

    public ImportProfileForm(IList<DefaultsProfile> profiles, int fileCount, string? lastName)
    {
        // Copied, so the list's rows keep mapping onto it: profile k is row k + 1.
        _profiles = (profiles ?? new List<DefaultsProfile>()).ToList();
        Text = "Import profile";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.PanelBack;
        ForeColor = Theme.TextBright;
        Font = new Font("Segoe UI", 9f);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        ClientSize = new Size(500, 380);

        var prompt = new Label
        {
            Dock = DockStyle.Top, Height = 40, Padding = new Padding(14, 14, 14, 0), ForeColor = Theme.TextBright,
            Text = $"Which defaults should the {(fileCount == 1 ? "new cue" : fileCount + " new cues")} start with?"
        };
        // Each row: the name in bold, what it sets dimmed below.
        _list.DrawMode = DrawMode.OwnerDrawFixed;
        // DrawRow splits this fixed 40-pixel height into a 20-pixel name half and a 20-pixel
        // detail half.
        _list.ItemHeight = 40;
        _list.BorderStyle = BorderStyle.None;
        _list.BackColor = Color.FromArgb(30, 30, 36);
        _list.Dock = DockStyle.Fill;
        // Turned off so the list fills the docked panel exactly, instead of shrinking to a whole
        // number of rows.
        _list.IntegralHeight = false;
        // Every row is a (string, string) pair, because DrawRow casts each item back to that shape
        // and would throw on anything else.
        _list.Items.Add(("Settings → Defaults (as they are)", "What's on the Defaults page now."));
        foreach (var p in _profiles) _list.Items.Add((p.Name, p.Summary()));
        _list.DrawItem += DrawRow;
        // The name match ignores case, so lastName "rehearsal" finds profile "Rehearsal" at index
        // 2, and row 3 is selected. With no match FindIndex gives -1, and row 0 is selected.
        int last = _profiles.FindIndex(p => string.Equals(p.Name, lastName, StringComparison.CurrentCultureIgnoreCase));
        _list.SelectedIndex = last >= 0 ? last + 1 : 0;
        _list.DoubleClick += (_, _) => Ok();
        var listHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 4, 14, 0) };
        listHost.Controls.Add(_list);

        // Right-to-left flow puts the first control added, Cancel, at the far right, with OK to
        // its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 48, Padding = new Padding(10, 10, 10, 8) };
        var cancel = MakeButton("Cancel");
        cancel.DialogResult = DialogResult.Cancel;
        var ok = MakeButton("OK");
        ok.BackColor = Color.FromArgb(32, 150, 72);
        ok.Click += (_, _) => Ok();
        buttons.Controls.AddRange(new Control[] { cancel, ok });
        // Enter clicks OK, which goes through Ok(). Esc uses Cancel's DialogResult, which closes
        // the dialog and leaves Chosen null.
        AcceptButton = ok;
        CancelButton = cancel;
        // The fill panel is added first, so WinForms docks it last. It gets only the space the top
        // prompt and the bottom buttons leave.
        Controls.Add(listHost);
        Controls.Add(prompt);
        Controls.Add(buttons);
    }

    static Button MakeButton(string text)
    {
        var b = new Button
        {
            Text = text, FlatStyle = FlatStyle.Flat, BackColor = Theme.ControlBack, ForeColor = Color.White,
            Size = new Size(86, 28), UseVisualStyleBackColor = false
        };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    void DrawRow(object? sender, DrawItemEventArgs e)
    {
        // The list passes index -1 when there is no item to draw.
        if (e.Index < 0) return;
        var (name, detail) = ((string, string))_list.Items[e.Index];
        bool selected = (e.State & DrawItemState.Selected) != 0;
        using (var back = new SolidBrush(selected ? Theme.RowPlayheadBack : _list.BackColor)) e.Graphics.FillRectangle(back, e.Bounds);
        var r = e.Bounds;
        using var bold = new Font(Font, FontStyle.Bold);
        // The name sits in the top half, 3 pixels down, and the detail in the bottom half.
        // EndEllipsis cuts long text with "…", and NoPrefix shows "&" as written.
        TextRenderer.DrawText(e.Graphics, name, bold, new Rectangle(r.X + 6, r.Y + 3, r.Width - 12, r.Height / 2),
            Theme.TextBright, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(e.Graphics, detail, Font, new Rectangle(r.X + 6, r.Y + r.Height / 2, r.Width - 12, r.Height / 2 - 2),
            Theme.TextDim, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    void Ok()
    {
        int i = _list.SelectedIndex;
        // Row 0 (or none) is Settings → Defaults.
        Chosen = i >= 1 && i - 1 < _profiles.Count ? _profiles[i - 1] : null;
        // Setting DialogResult closes the modal dialog with OK.
        DialogResult = DialogResult.OK;
    }
}
