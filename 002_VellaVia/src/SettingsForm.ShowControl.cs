/*
 * Binds the show control, email, access and operator-tools tabs of the settings dialog to a
 * working copy of the settings, with each control's event handler writing its value into that copy
 * as the user edits. The show control tab fills an editable OSC destinations grid, a MIDI output
 * list and Art-Net fields, adds a library button and test sends, then places on/off switches for
 * cue output on three tabs. The email tab loads SMTP fields, fills them from provider presets and
 * sends a test message asynchronously. Passwords and lock PINs are not left for OK: they are saved
 * to the live settings at once and copied into both the working and the original copies, along
 * with the recovery code state, so a later OK cannot roll them back. The tools tab hands copying
 * cues and peak matching to the owning main window and shows its results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace VellaVia;

public partial class SettingsForm : Form
{
    // ===== Show control tab =====

    private void InitShowControlTab()
    {
        // Every handler below closes over this one working object, so edits land in it as they
        // happen; this method writes nothing to disk itself.
        AppSettings w = _working;
        bool ultimate = Features.ShowControlOut;

        // When the edition flag is off, the heading gets a suffix and the inputs below are locked,
        // but they are still filled and wired, so the saved values stay visible.
        if (!ultimate)
            scoLblHead.Text += "   (VellaVia Ultimate)";

        StyleGrid(scoGrid);
        foreach (Control c in new Control[] { scoGrid, scoBtnTestOsc, scoCboMidi,
                                              scoBtnTestMidi, scoChkDmxOut, scoTxtDmxHost,
                                              scoNudDmxNet, scoNudDmxSubnet, scoNudDmxUniverse })
            if (!ultimate) EditionUi.LockInput(c);

        // DMX-out: one universe as an Art-Net destination.
        scoChkDmxOut.Checked = w.DmxOutEnabled;
        // A null host shows as an empty box; the handler below trims what is typed before storing
        // it.
        scoTxtDmxHost.Text = w.DmxOutHost ?? "";
        // The numeric boxes are filled before their ValueChanged handlers are attached, so loading
        // them doesn't write back into the working settings.
        SetNudValue(scoNudDmxNet, w.DmxOutNet);
        SetNudValue(scoNudDmxSubnet, w.DmxOutSubnet);
        SetNudValue(scoNudDmxUniverse, w.DmxOutUniverse);
        scoChkDmxOut.CheckedChanged += (_, _) => w.DmxOutEnabled = scoChkDmxOut.Checked;
        scoTxtDmxHost.TextChanged += (_, _) => w.DmxOutHost = scoTxtDmxHost.Text.Trim();
        // Math.Round turns the decimal box value into a whole number for the setting.
        scoNudDmxNet.ValueChanged += (_, _) => w.DmxOutNet = (int)Math.Round(scoNudDmxNet.Value);
        scoNudDmxSubnet.ValueChanged += (_, _) => w.DmxOutSubnet = (int)Math.Round(scoNudDmxSubnet.Value);
        scoNudDmxUniverse.ValueChanged += (_, _) => w.DmxOutUniverse = (int)Math.Round(scoNudDmxUniverse.Value);

        // Destinations.
        scoGrid.Rows.Clear();
        // Each destination becomes a row of name, host and port; the port goes in as text and
        // ReadGrid parses it back.
        foreach (OscDestination d in w.OscDestinations)
            scoGrid.Rows.Add(d.Name, d.Host, d.Port.ToString());

        // MIDI output.
        scoCboMidi.Items.Clear();
        // The none entry always sits at index 0, which is what the SelectedIndexChanged handler
        // below treats as no output.
        scoCboMidi.Items.Add(NoneItem);
        foreach (string name in MidiOutPool.DeviceNames())
            scoCboMidi.Items.Add(name);
        // If the saved device isn't among those found now, it is added anyway so the selection
        // below can still point at it and isn't silently dropped.
        if (!string.IsNullOrEmpty(w.CueMidiOut) && !scoCboMidi.Items.Contains(w.CueMidiOut))
            scoCboMidi.Items.Add(w.CueMidiOut);            // unplugged, but still the chosen one
        scoCboMidi.SelectedItem = string.IsNullOrEmpty(w.CueMidiOut) ? NoneItem : w.CueMidiOut;

        scoTxtHelp.Text = ShowControlHelp;

        // Keep the working settings in step with the grid.
        void ReadGrid()
        {
            // ReadGrid rebuilds the whole destination list from the grid each time, so an edit, a
            // deletion and a new row all go through the same path.
            var list = new List<OscDestination>();
            foreach (DataGridViewRow r in scoGrid.Rows)
            {
                // The grid's blank new-row placeholder is never a destination.
                if (r.IsNewRow) continue;
                string name = Convert.ToString(r.Cells[0].Value)?.Trim() ?? "";
                string host = Convert.ToString(r.Cells[1].Value)?.Trim() ?? "";
                // A port that doesn't parse falls back to 8000 and is then clamped below: "abc"
                // gives 8000, "70000" gives 65535, "0" gives 1.
                int port = int.TryParse(Convert.ToString(r.Cells[2].Value), out int p) ? p : 8000;
                // Rows with neither a name nor a host are dropped; a row with a name but no host
                // is kept.
                if (name.Length == 0 && host.Length == 0) continue;
                if (name.Length == 0) name = host;           // an unnamed destination goes by its host
                list.Add(new OscDestination { Name = name, Host = host,
                                              Port = Math.Max(1, Math.Min(65535, port)) });
            }
            // The list is replaced, not updated in place.
            w.OscDestinations = list;
        }
        // Only a finished cell edit or a removed row refreshes the list, so a row being typed into
        // counts once its edit ends.
        scoGrid.CellEndEdit += (_, _) => ReadGrid();
        scoGrid.RowsRemoved += (_, _) => ReadGrid();
        // A new row's port starts at the same 8000 that ReadGrid uses when a port can't be read.
        scoGrid.DefaultValuesNeeded += (_, e) => e.Row.Cells[2].Value = "8000";

        // SelectedIndex <= 0 covers both the none entry (0) and no selection (-1), and both store
        // an empty string.
        scoCboMidi.SelectedIndexChanged += (_, _) =>
            w.CueMidiOut = scoCboMidi.SelectedIndex <= 0 ? "" : Convert.ToString(scoCboMidi.SelectedItem)!;

        // The library of saved commands: a button and a live count, under the test button.
        var btnLibrary = new Button
        {
            Text = "Show control library…",
            BackColor = scoBtnTestOsc.BackColor, ForeColor = scoBtnTestOsc.ForeColor,
            FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false,
            Location = new Point(scoLblDmxHead.Left, scoNudDmxNet.Bottom + LogicalToDeviceUnits(40)),
            Size = new Size(LogicalToDeviceUnits(220), scoBtnTestOsc.Height),
            Enabled = Features.ShowControlOut,         // the library is Ultimate-only
        };
        // A zero border keeps the flat button matching the test button whose colors it copies.
        btnLibrary.FlatAppearance.BorderSize = 0;
        // A null library counts as 0 in the note.
        var libraryNote = new Label
        {
            AutoSize = false, ForeColor = Theme.TextDim,
            Location = new Point(btnLibrary.Left, btnLibrary.Bottom + LogicalToDeviceUnits(6)),
            Size = new Size(LogicalToDeviceUnits(300), LogicalToDeviceUnits(60)),
            Text = $"Commands you save, and the ones used lately ({w.ShowControlLibrary?.Count ?? 0} now), " +
                   "offered when adding a show control keyframe to a cue.",
        };
        // Only an OK from the library dialog replaces the working library; on OK the note is
        // rebuilt with the new count.
        btnLibrary.Click += (_, _) =>
        {
            using var dlg = new ShowControlLibraryForm(w.ShowControlLibrary);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            w.ShowControlLibrary = dlg.Items;
            libraryNote.Text = $"Commands you save, and the ones used lately ({w.ShowControlLibrary.Count} now), " +
                               "offered when adding a show control keyframe to a cue.";
        };
        // These two controls are made here rather than in the designer, so they are added to the
        // page by hand.
        _scoPage.Controls.Add(btnLibrary);
        _scoPage.Controls.Add(libraryNote);

        scoBtnTestOsc.Click += (_, _) =>
        {
            // EndEdit commits a cell still being typed into, so ReadGrid sees it; without it the
            // test would use the list from before that edit.
            scoGrid.EndEdit();
            ReadGrid();
            // The current row is used unless it is the placeholder; otherwise the first real row.
            // Only when the grid holds just the placeholder is there nothing to test.
            DataGridViewRow? row = scoGrid.CurrentRow is { IsNewRow: false } cur ? cur
                                 : scoGrid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => !r.IsNewRow);
            if (row == null) { scoLblTest.Text = "Add a destination first."; return; }
            string target = Convert.ToString(row.Cells[0].Value)?.Trim() ?? "";
            // Falling back from name to host follows ReadGrid's rule that an unnamed destination
            // goes by its host, so the target matches a Name in the list.
            if (target.Length == 0) target = Convert.ToString(row.Cells[1].Value)?.Trim() ?? "";
            scoLblTest.Text = TestSend(new CueSend { Kind = "osc", Target = target, Message = "/vellavia/test 1" }, w);
        };
        // The MIDI test targets the chosen output name, which is empty when the none entry is
        // selected.
        scoBtnTestMidi.Click += (_, _) =>
            scoLblTest.Text = TestSend(new CueSend { Kind = "midi", Target = w.CueMidiOut, Message = "NOTE 1 60 100" }, w);

        // This must come after scoChkDmxOut is wired above, since the DMX switch made there hooks
        // that same checkbox.
        InitOutputSwitches();
    }

    /// <summary>
    /// The output switches sit above the sections they gate: OSC on Show control,
    /// MIDI and DMX over their own tabs, so neither inherits anything from OSC.
    /// </summary>
    private void InitOutputSwitches()
    {
        AppSettings w = _working;
        bool allowed = Features.ShowControlOut;

        // Coordinates are given in logical units and scaled with LogicalToDeviceUnits, like the
        // rest of the layout.
        CheckBox PlaceSwitch(TabPage page, string text, int x, int y, bool on)
        {
            var cb = new CheckBox
            {
                Text = text, AutoSize = true, ForeColor = Theme.TextBright,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Location = new Point(LogicalToDeviceUnits(x), LogicalToDeviceUnits(y)),
                Checked = on,
            };
            page.Controls.Add(cb);
            return cb;
        }
        // Explainer labels have a fixed size with AutoSize off, so long text wraps inside that
        // box.
        void PlaceExplainer(TabPage page, string text, int x, int y)
        {
            page.Controls.Add(new Label
            {
                Text = text, AutoSize = false, ForeColor = Theme.TextDim,
                Location = new Point(LogicalToDeviceUnits(x), LogicalToDeviceUnits(y)),
                Size = new Size(LogicalToDeviceUnits(700), LogicalToDeviceUnits(36)),
            });
        }

        // The OSC switch goes on the show control page; the MIDI and DMX switches go on their own
        // tabs.
        CheckBox osc = PlaceSwitch(_scoPage, "Send OSC from cues (messages and keyframes)", 180, 87, w.CueOscOutEnabled);
        osc.CheckedChanged += (_, _) => w.CueOscOutEnabled = osc.Checked;
        CheckBox midi = PlaceSwitch(tabMidi, "Send MIDI from cues (messages and keyframes)", 16, 150, w.CueMidiOutEnabled);
        PlaceExplainer(tabMidi, "Off: no cue sends MIDI, whatever its Show control tab says. The output cues use is on the Show control tab. " +
               (allowed ? "" : "(VellaVia Ultimate)"), 36, 176);
        // The DMX switch and scoChkDmxOut both show the same DmxOutEnabled setting.
        CheckBox dmx = PlaceSwitch(tabDmx, "Send DMX from cues: Art-Net output on (messages and keyframes)", 16, 250, w.DmxOutEnabled);
        PlaceExplainer(tabDmx, "Off: no cue sends DMX, whatever its Show control tab says. Where it goes (address, universe) is on the Show control tab." +
               (allowed ? "" : "  (VellaVia Ultimate)"), 36, 276);
        midi.CheckedChanged += (_, _) => w.CueMidiOutEnabled = midi.Checked;
        // The two DMX checkboxes mirror each other. Ticking one sets the other, whose handler sets
        // the first to the value it already has; CheckedChanged fires only on a real change, so
        // the exchange stops after one round.
        dmx.CheckedChanged += (_, _) => { w.DmxOutEnabled = dmx.Checked; scoChkDmxOut.Checked = dmx.Checked; };
        scoChkDmxOut.CheckedChanged += (_, _) => dmx.Checked = scoChkDmxOut.Checked;
    }

    /// <summary>One cue-output send, as a test, unless its output's switch is off.</summary>
    private string TestSend(CueSend m, AppSettings w)
    {
        // The sender is disposed when this method returns, whichever return is taken.
        using var test = new ShowControlOut();
        // Each kind has its own switch: a MIDI send checks the MIDI switch, an OSC send checks the
        // OSC switch, and nothing is sent when it is off.
        if (m.IsMidi ? !w.CueMidiOutEnabled : !w.CueOscOutEnabled)
            return "✗ " + (m.IsMidi ? "MIDI output from cues is off (Settings → MIDI)"
                                     : "OSC output from cues is off (the switch above)");
        // Configure reports problems as warnings that don't stop the send; SendNow returns an
        // empty string on success and error text otherwise.
        List<string> warnings = test.Configure(w.OscDestinations, w.CueMidiOut);
        string error = test.SendNow(m, "", true);
        if (error.Length > 0) return "✗ " + error;
        // There are three outcomes: an error, a send with warnings, or a clean send naming its
        // target, where an empty MIDI target reads as "the MIDI output".
        return warnings.Count > 0 ? "Sent, but: " + string.Join(" ", warnings)
            : "✓ Sent " + m.Message + (m.IsMidi ? " to " + (string.IsNullOrEmpty(m.Target) ? "the MIDI output"
                                       : m.Target) : " to \"" + m.Target + "\"");
    }

    /// <summary>Make a DataGridView match VellaVia's own surface colors instead of Windows'.</summary>
    internal static void StyleGrid(DataGridView grid)
    {
        Color back = Color.FromArgb(34, 34, 40), text = Color.FromArgb(235, 235, 240);
        grid.BackgroundColor = back;
        grid.BorderStyle = BorderStyle.FixedSingle;
        grid.GridColor = Color.FromArgb(60, 60, 70);
        // Header colors only take effect with visual styles off for the headers.
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(48, 48, 56);
        grid.ColumnHeadersDefaultCellStyle.ForeColor = text;
        grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        grid.DefaultCellStyle.BackColor = Color.FromArgb(44, 44, 52);
        grid.DefaultCellStyle.ForeColor = text;
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(40, 90, 110);
        grid.DefaultCellStyle.SelectionForeColor = Color.White;
        grid.RowHeadersVisible = false;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.AllowUserToResizeRows = false;
        // Adding and deleting rows are on, which the new-row checks and the RowsRemoved hook in
        // the show control tab rely on.
        grid.AllowUserToAddRows = true;
        grid.AllowUserToDeleteRows = true;
        grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
    }

    // ===== Email tab =====

    private void InitEmailTab()
    {
        AppSettings w = _working;

        // Provider presets: picking one with a server fills it in; one without leaves it as it is.
        emlCboPreset.Items.Clear();
        // Names are added in array order, so a combo index is also an index into Mailer.Presets;
        // both uses below depend on it.
        foreach (var p in Mailer.Presets)
            emlCboPreset.Items.Add(p.Name);
        emlTxtHost.Text = w.SmtpHost ?? "";
        SetNudValue(emlNudPort, w.SmtpPort);
        emlChkSsl.Checked = w.SmtpSsl;
        emlTxtUser.Text = w.SmtpUser ?? "";
        // The saved password is never shown; the placeholder only tells whether one exists.
        emlTxtPassword.PlaceholderText = string.IsNullOrEmpty(w.SmtpPassword) ? ""
                                       : "(saved — type here to change it)";
        emlTxtFrom.Text = w.EmailFromName ?? "";
        emlTxtTo.Text = w.EmailTo ?? "";

        emlTxtHost.TextChanged += (_, _) => w.SmtpHost = emlTxtHost.Text.Trim();
        emlNudPort.ValueChanged += (_, _) => w.SmtpPort = (int)Math.Round(emlNudPort.Value);
        emlChkSsl.CheckedChanged += (_, _) => w.SmtpSsl = emlChkSsl.Checked;
        emlTxtUser.TextChanged += (_, _) => w.SmtpUser = emlTxtUser.Text.Trim();
        emlTxtPassword.TextChanged += (_, _) =>
        {
            // Only typed text is stored, passed through Mailer.Protect, and it is stored again on
            // every keystroke; clearing the box leaves the saved password as it is.
            if (emlTxtPassword.Text.Length > 0)          // empty = the box was left blank; keep the saved one
                w.SmtpPassword = Mailer.Protect(emlTxtPassword.Text);
        };
        emlTxtFrom.TextChanged += (_, _) => w.EmailFromName = emlTxtFrom.Text;
        emlTxtTo.TextChanged += (_, _) => w.EmailTo = emlTxtTo.Text;

        _btnMailTest.Click += MailTest_Click;

        // Show which service this looks like, and the note that goes with it.
        int which = Array.FindIndex(Mailer.Presets, pr =>
            string.Equals(pr.Host, w.SmtpHost, StringComparison.OrdinalIgnoreCase));
        // This runs before the SelectedIndexChanged handler is attached, so showing the matching
        // preset doesn't overwrite the loaded server, port or SSL.
        emlCboPreset.SelectedIndex = which >= 0 ? which : Mailer.Presets.Length - 1;
        _lblMailNote.Text = Mailer.Presets[emlCboPreset.SelectedIndex].Note;
        emlCboPreset.SelectedIndexChanged += (_, _) =>
        {
            var p = Mailer.Presets[emlCboPreset.SelectedIndex];
            _lblMailNote.Text = p.Note;
            // A preset with an empty host changes only the note.
            if (p.Host.Length > 0)
            {
                // Setting these controls fires their own handlers, which write the preset's values
                // into the working settings.
                emlTxtHost.Text = p.Host;
                emlNudPort.Value = p.Port;
                emlChkSsl.Checked = p.Ssl;
            }
        };
    }

    /// <summary>
    /// An async void click handler: every failure of the send is caught inside, so none escapes to
    /// the caller.
    /// </summary>
    private async void MailTest_Click(object? sender, EventArgs e)
    {
        AppSettings w = _working;
        if (!Mailer.IsConfigured(w))
        {
            StageMessageBox.Show(this, "Fill in the server and the account first.", "Email",
                                 MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // With no recipient set, the test goes to the SMTP account's own address.
        string to = string.IsNullOrWhiteSpace(w.EmailTo) ? w.SmtpUser : w.EmailTo;
        // The button stays disabled while the send is running, so it can't be started twice.
        _btnMailTest.Enabled = false;
        _btnMailTest.Text = "Sending…";
        try
        {
            // After the await, execution returns to the UI thread, so the message boxes below can
            // use this form.
            await Mailer.SendAsync(w, to, "VellaVia test email",
                "This is a test from VellaVia. Show times will be sent from this account.\r\n\r\n"
                + "Sent " + DateTime.Now.ToString("f"), null, null);
            StageMessageBox.Show(this, "Test email sent to " + to + ".", "Email",
                                 MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            StageMessageBox.Show(this, "The test email couldn't be sent:\r\n" + Mailer.Explain(ex),
                                 "Email", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // The dialog may have closed while the mail was being sent, so the button is only
            // reset if it still exists.
            if (!_btnMailTest.IsDisposed)
            {
                _btnMailTest.Enabled = true;
                _btnMailTest.Text = "Send a test email";
            }
        }
    }

    /// <summary>
    /// True when the window asked for the switch to Show Runner. The caller
    /// reads it after the dialog closed.
    /// </summary>
    public bool RequestShowRunner { get; private set; }

    // ===== Access tab =====

    private void InitAccessTab()
    {
        // The flag is set first, then OK is clicked, so the dialog closes through its normal OK
        // path and the caller finds the flag set.
        accBtnLock.Click += (_, _) => { RequestShowRunner = true; btnOK.PerformClick(); };
        _btnAccSetPassword.Click += AccessSetPassword_Click;
        _btnAccRemovePassword.Click += AccessRemovePassword_Click;
        _btnLockSetPin.Click += LockSetPin_Click;
        _btnLockRemovePin.Click += LockRemovePin_Click;
        // One recovery code covers both: a forgotten designer password or lock PIN.
        var btnRecovery = new Button
        {
            Text = "New recovery code…",
            Location = new Point(_btnAccRemovePassword.Right + LogicalToDeviceUnits(10),
                                 _btnAccRemovePassword.Top),
            Size = _btnAccRemovePassword.Size,
            BackColor = _btnAccRemovePassword.BackColor,
            ForeColor = _btnAccRemovePassword.ForeColor,
            FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false,
        };
        btnRecovery.FlatAppearance.BorderSize = 0;
        tipSettings.SetToolTip(btnRecovery, "Make a new recovery code (the old one stops working). "
            + "It unlocks a forgotten designer password or lock PIN on this computer.");
        btnRecovery.Click += (_, _) =>
        {
            // Making a new recovery code asks for the current designer password when one is set.
            if (!ConfirmCurrentPassword()) return;
            // The last argument tells Issue whether a code already exists, which is then replaced.
            RecoveryCode.Issue(this, AppSettings.Current, RecoveryCode.Has(AppSettings.Current));
            // Issue changes the live settings, so the new hash is copied into the two form copies.
            SyncRecoveryHash();
        };
        _accPage.Controls.Add(btnRecovery);
        accChkLockRemote.Checked = _working.LockBlocksRemote;
        accChkLockRemote.CheckedChanged += (_, _) => _working.LockBlocksRemote = accChkLockRemote.Checked;
        ShowPasswordState();
        ShowLockPinState();
    }

    private void ShowPasswordState()
    {
        // This reads the live settings rather than the working copy, since passwords are saved the
        // moment they change.
        bool set = Access.HasPassword(AppSettings.Current);
        _lblAccPassword.Text = set
            ? "A designer password is set: it's needed to switch from SHOW RUNNER back to DESIGNER."
            : "No designer password is set, so anyone can switch from SHOW RUNNER back to DESIGNER.";
        _btnAccSetPassword.Text = set ? "Change password" : "Set password";
        _btnAccRemovePassword.Enabled = set;
    }

    /// true when the user typed the current password (always true after a
    /// recovery-code reset); false if they gave up. No password set: true
    /// without asking.
    private bool ConfirmCurrentPassword()
    {
        if (!Access.HasPassword(AppSettings.Current)) return true;
        using var dlg = new PasswordForm("Designer password",
            "Enter the current designer password.", confirm: false, recovery: true);
        // The same dialog is shown again after each wrong entry, until the right password, a
        // cancel or a recovery.
        while (true)
        {
            DialogResult r = dlg.ShowDialog(this);
            // Retry is what the dialog returns for forgot; only a used recovery code gets past it.
            if (r == DialogResult.Retry)     // Forgot: the recovery code clears it.
            {
                if (!RecoveryCode.AskAndUse(this, AppSettings.Current, "designer password"))
                    return false;
                SavePassword("");            // the code cleared it on disk; keep the settings in step
                SyncRecoveryHash();
                return true;
            }
            if (r != DialogResult.OK) return false;
            // The typed text is checked against the stored hash, never compared as plain text.
            if (Access.Verify(dlg.Password, AppSettings.Current.DesignerPassword)) return true;
            dlg.ShowProblem("That isn't the current password.");
        }
    }

    /// <summary>
    /// Move the recovery code's state into the working settings, or a later OK
    /// (which copies the whole working object back) would undo it: on disk the
    /// old code would still open the fresh password lock.
    /// </summary>
    private void SyncRecoveryHash()
    {
        _working.RecoveryCodeHash = AppSettings.Current.RecoveryCodeHash;
        _original.RecoveryCodeHash = AppSettings.Current.RecoveryCodeHash;
    }

    /// <summary>Commit the password now, as the lock-setup dialog does with its PIN.</summary>
    private void SavePassword(string hash)
    {
        // All three copies get the same value, so neither a later OK nor the original copy can
        // bring back the old one, and Save writes it to disk at once.
        AppSettings.Current.DesignerPassword = hash;
        _working.DesignerPassword = hash;
        _original.DesignerPassword = hash;
        AppSettings.Current.Save();
        ShowPasswordState();
    }

    private void AccessSetPassword_Click(object? sender, EventArgs e)
    {
        // Changing the password needs the current one first, or a recovery code.
        if (!ConfirmCurrentPassword()) return;
        using var dlg = new PasswordForm("Designer password",
            "Choose the password needed to switch from SHOW RUNNER back to DESIGNER.", confirm: true, recovery: false);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Only the hash of the new password is stored.
        SavePassword(Access.MakeHash(dlg.Password));
        // First password on this computer also settles the recovery code.
        if (RecoveryCode.Has(AppSettings.Current))
            StageMessageBox.Show(this, "Designer password saved. (The recovery code made earlier still works.)", "Designer password",
                                 MessageBoxButtons.OK, MessageBoxIcon.Information);
        else
        {
            // When this is the first password and no recovery code exists yet, one is issued now,
            // then copied into the form's settings.
            RecoveryCode.EnsureIssued(this, AppSettings.Current);
            SyncRecoveryHash();
        }
    }

    private void AccessRemovePassword_Click(object? sender, EventArgs e)
    {
        if (!ConfirmCurrentPassword()) return;
        // An empty string is how a password is removed; the recovery path clears it the same way.
        SavePassword("");
    }

    // ===== Lock PIN =====

    private void ShowLockPinState()
    {
        // As with the password, the PIN state is read from the live settings.
        bool set = ConsoleLock.HasPin(AppSettings.Current);
        _lblLockPin.Text = set
            ? "A lock PIN is set."
            : "No lock PIN is set yet (you'll be asked for one the first time you lock).";
        _btnLockSetPin.Text = set ? "Change PIN" : "Set PIN";
        _btnLockRemovePin.Enabled = set;
    }

    /// true when the user typed the current PIN (always true after a recovery-code
    /// reset); false if they gave up. No PIN set: true without asking.
    private bool ConfirmCurrentLockPin()
    {
        if (!ConsoleLock.HasPin(AppSettings.Current)) return true;
        using var dlg = new PasswordForm("Lock PIN", "Enter the current lock PIN.",
                                     confirm: false, recovery: true);
        // Loops like ConfirmCurrentPassword: a wrong PIN shows a problem and asks again.
        while (true)
        {
            DialogResult r = dlg.ShowDialog(this);
            if (r == DialogResult.Retry)
            {
                if (!RecoveryCode.AskAndUse(this, AppSettings.Current, "lock PIN"))
                    return false;
                SaveLockPin("");         // the code cleared it on disk; keep the settings in step
                SyncRecoveryHash();
                return true;
            }
            if (r != DialogResult.OK) return false;
            // The PIN check takes only the typed value; ConsoleLock reads what it compares it
            // with.
            if (ConsoleLock.CheckPin(dlg.Password)) return true;
            dlg.ShowProblem("That isn't the current PIN.");
        }
    }

    /// <summary>Commit the PIN now, as the lock-setup dialog does.</summary>
    private void SaveLockPin(string hash)
    {
        // The PIN is kept in step across all three copies and saved at once, the same way as the
        // password.
        AppSettings.Current.LockPinHash = hash;
        _working.LockPinHash = hash;
        _original.LockPinHash = hash;
        AppSettings.Current.Save();
        ShowLockPinState();
    }

    private void LockSetPin_Click(object? sender, EventArgs e)
    {
        if (!ConfirmCurrentLockPin()) return;
        // A null from the new-PIN prompt means the user backed out, and nothing changes.
        string? pin = MainForm.AskNewLockPin(this);
        if (pin == null) return;
        // The PIN is hashed by the same Access.MakeHash as the designer password.
        SaveLockPin(Access.MakeHash(pin));
        if (RecoveryCode.Has(AppSettings.Current))
            StageMessageBox.Show(this, "Lock PIN saved.", "Console lock",
                                 MessageBoxButtons.OK, MessageBoxIcon.Information);
        else
        {
            // The first PIN also issues a recovery code when none exists yet.
            RecoveryCode.EnsureIssued(this, AppSettings.Current);
            SyncRecoveryHash();
        }
    }

    private void LockRemovePin_Click(object? sender, EventArgs e)
    {
        if (!ConfirmCurrentLockPin()) return;
        SaveLockPin("");
    }

    // ===== Operator tools =====

    private MainForm? Host => Owner as MainForm;

    private void InitToolsTab()
    {
        // When the edition flag is off, the copy and peak-matching inputs are locked; Undo is also
        // held off by refresh below.
        bool ult = Features.Ultimate;       // copying cues and matching peaks are Ultimate features
        Color dimText = Color.FromArgb(140, 140, 152);
        foreach (Control c in new Control[] { tlsBtnExport, tlsBtnImport, tlsNudTarget,
                                              tlsRbAll, tlsRbSel, tlsBtnRun, tlsBtnUndo })
            if (!ult) EditionUi.LockInput(c);

        // Copy cues between shows: the main window's own export and import (.vellavias).
        tlsBtnExport.Click += (_, _) => Host?.ExportCuesFromTools();
        // Host is null when the owner isn't the main window, and then these buttons do nothing.
        tlsBtnImport.Click += (_, _) => Host?.ImportCuesFromTools();

        // refresh builds the selection text, for example 0 gives "No cues selected", 1 gives "1
        // cue selected" and 3 gives "3 cues selected", and turns Undo on only when the edition
        // allows it and the main window reports an undo is available.
        Action refresh = () =>
        {
            int n = Host?.SelectedCueCount ?? 0;
            tlsLblSel.Text = n == 0 ? "No cues selected" : $"{n} cue{(n == 1 ? "" : "s")} selected";
            tlsBtnUndo.Enabled = ult && Host?.CanUndoPeakMatch == true;
        };
        // Recounted when the user comes back to the page (about to be shown, or
        // their cue list changed), not just at startup: otherwise the counts and
        // action wording reflect whatever the show held when Settings first opened.
        _toolsPage.Enter += (_, _) => refresh();

        // Match the loudest peaks: one line per cue in the list, and Undo puts the last run back.
        tlsBtnRun.Click += async (_, _) =>
        {
            if (Host == null) return;
            // The run button is off during the run and is turned back on in finally, even if
            // matching throws.
            tlsBtnRun.Enabled = false;
            tlsList.Items.Clear();
            List<PeakMatchResult> lines;
            try
            {
                // The numeric target is passed as a double, the selection radio limits the run to
                // selected cues, and progress text only reaches the label while the dialog still
                // exists.
                lines = await Host.MatchPeaksAsync((double)tlsNudTarget.Value, tlsRbSel.Checked,
                                                   new Progress<string>(t => { if (!IsDisposed) tlsLblProgress.Text = t; }));
            }
            finally { if (!IsDisposed) tlsBtnRun.Enabled = true; }
            // If the dialog closed during the run, its results are not shown.
            if (IsDisposed) return;
            // A peak of negative infinity shows as a dash. Gains carry an explicit sign: 3 shows
            // as "+3.0 dB", -2.5 as "-2.5 dB" and 0 as "0.0 dB".
            foreach (PeakMatchResult r in lines)
                tlsList.Items.Add(new ListViewItem(new[] { r.Number.ToString(), r.Name,
                    double.IsNegativeInfinity(r.PeakDb) ? "—" : $"{r.PeakDb:0.0} dBFS",
                    $"{r.OldDb:+0.0;-0.0;0.0} dB", $"{r.NewDb:+0.0;-0.0;0.0} dB", r.Note }));
            // Refreshing after the run lets Undo turn on for the run just made.
            refresh();
        };

        tlsBtnUndo.Click += (_, _) =>
        {
            // Undo returns how many cues it restored; 0, or no main window, gives "Nothing to
            // undo."
            int n = Host?.UndoPeakMatch() ?? 0;
            tlsLblProgress.Text = n > 0 ? $"✓ Undone: {n} cue{(n == 1 ? "" : "s")} back at the volume they had." : "Nothing to undo.";
            // The listed results no longer match the cues once they are undone, so the list is
            // cleared.
            tlsList.Items.Clear();
            refresh();
        };

        // Enter only fires when the page is entered, so refresh also runs once when the dialog
        // first appears.
        this.Shown += (_, _) => refresh();

        LayoutToolsPage();
    }
}
