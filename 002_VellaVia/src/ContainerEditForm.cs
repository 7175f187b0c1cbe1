/*
 * Two dialogs live here. ContainerEditForm loads a container cue's name, notes and timecode-run
 * settings from a CueItem. It re-checks the timecode fields on every edit and hands the results
 * back through read-only properties, which the caller reads after the dialog closes.
 * OfflineActivationForm takes one licence key and walks through three steps: it saves a request
 * file built from that key, opens the offline page, then loads an activation file and verifies it
 * against the same key. Only after that check passes does it set ActivationToken and close with
 * OK.
 */
using System.IO;

namespace VellaVia;

/// <summary>
/// Name, notes and the container's own timecode run.
/// </summary>
[System.ComponentModel.DesignerCategory("Code")]
public class ContainerEditForm : Form
{
    private readonly TextBox txtName = new();
    private readonly TextBox txtNotes = new();
    private readonly CheckBox chkTc = new();
    private readonly TextBox txtTcStart = new();
    private readonly TextBox txtTcEnd = new();
    private readonly Label lblTcCheck = new();

    /// <summary>
    /// A blank or whitespace-only name falls back to "Group"; any other name is trimmed.
    /// </summary>
    public string CueName => string.IsNullOrWhiteSpace(txtName.Text) ? "Group" : txtName.Text.Trim();
    public string CueNotes => txtNotes.Text.Trim();
    public bool TcRunOn => chkTc.Checked;
    /// <summary>
    /// Text that parses is re-rendered through TimecodeValue and any ';' becomes ':'. Text that
    /// doesn't parse yields "01:00:00:00". This property ignores the checkbox, so callers should
    /// consult TcRunOn.
    /// </summary>
    public string TcRunStart => TimecodeValue.TryParse(txtTcStart.Text, out var v) ? v.ToString().Replace(";", ":") : "01:00:00:00";
    /// <summary>
    /// An empty or unparsable end gives "", which the note below describes as running until STOP.
    /// </summary>
    public string TcRunEnd => TimecodeValue.TryParse(txtTcEnd.Text, out var v) ? v.ToString().Replace(";", ":") : "";

    /// <summary>
    /// The container only seeds the controls and is never written to here. Its null strings become
    /// "" or the default start time.
    /// </summary>
    public ContainerEditForm(CueItem container)
    {
        Text = "Container cue";
        if (Program.AppIcon != null) Icon = Program.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.PanelBack;
        ForeColor = Theme.TextBright;
        Font = new Font("Segoe UI", 9.75F);

        // With DPI scaling from a 96 baseline, the fixed pixel layout below is laid out for 100%
        // and scaled up on higher-DPI screens.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        ClientSize = new Size(520, 470);

        var lblName = new Label { Text = "Name", Location = new Point(16, 16), AutoSize = true, ForeColor = Theme.TextDim };
        txtName.SetBounds(16, 38, 488, 26);
        txtName.Text = container.DisplayName ?? "";
        var lblNotes = new Label { Text = "Notes (shown under the name)", Location = new Point(16, 76), AutoSize = true, ForeColor = Theme.TextDim };
        txtNotes.Multiline = true;
        txtNotes.SetBounds(16, 98, 488, 90);
        txtNotes.Text = container.Notes ?? "";
        txtNotes.ScrollBars = ScrollBars.Vertical;

        chkTc.Text = "GO runs timecode (unattended show)";
        chkTc.Location = new Point(16, 204);
        chkTc.AutoSize = true;
        chkTc.ForeColor = Theme.TextBright;
        chkTc.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold);
        chkTc.Checked = container.TcOutOn;
        var lblTcStart = new Label { Text = "From", Location = new Point(16, 240), AutoSize = true, ForeColor = Theme.TextDim };
        txtTcStart.SetBounds(70, 236, 120, 26);
        txtTcStart.Text = container.TcOutStart ?? "01:00:00:00";
        var lblTo = new Label { Text = "to", Location = new Point(204, 240), AutoSize = true, ForeColor = Theme.TextDim };
        txtTcEnd.SetBounds(232, 236, 120, 26);
        txtTcEnd.Text = container.TcOutEnd ?? "";
        lblTcCheck.SetBounds(16, 270, 488, 22);
        lblTcCheck.ForeColor = Theme.TextDim;

        var lblNote = new Label
        {
            Location = new Point(16, 296), Size = new Size(488, 112),
            ForeColor = Theme.TextDim, UseMnemonic = false,
            Text = "GO on this container jumps VellaVia's timecode output to \"From\" and runs it on its own until \"to\" (leave \"to\" empty to run until STOP). PAUSE holds it, GO / RESUME carries it on, STOP or panic stops it. Its cues fire from that timecode: give them timecode triggers that listen to \"own output (loopback)\". Timecode output must be on in Settings → Timecode (\"Internal only\" keeps it inside the computer)."
        };

        // The four text boxes share one dark style, so a new text box needs adding to this array
        // to match.
        foreach (var txt in new[] { txtName, txtNotes, txtTcStart, txtTcEnd })
        {
            txt.BackColor = Color.FromArgb(30, 30, 36);
            txt.ForeColor = Theme.TextBright;
            txt.BorderStyle = BorderStyle.FixedSingle;
        }
        txtTcStart.Font = new Font("Consolas", 11F, FontStyle.Bold);
        // Both timecode boxes use the same Font instance.
        txtTcEnd.Font = txtTcStart.Font;
        // Any edit to either time box, or toggling the checkbox, re-runs CheckRange so the enabled
        // state and the status line stay current.
        txtTcStart.TextChanged += (_, _) => CheckRange();
        txtTcEnd.TextChanged += (_, _) => CheckRange();
        chkTc.CheckedChanged += (_, _) => CheckRange();

        var ok = new Button
        {
            Text = "OK", DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(32, 150, 72), ForeColor = Color.White,
            Bounds = new Rectangle(316, 424, 90, 32)
        };
        var cancel = new Button
        {
            Text = "Cancel", DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat,
            BackColor = Theme.ControlBack, ForeColor = Theme.TextBright,
            Bounds = new Rectangle(414, 424, 90, 32)
        };
        ok.FlatAppearance.BorderSize = 0;
        cancel.FlatAppearance.BorderSize = 0;

        Controls.AddRange(new Control[]
        {
            lblName, txtName, lblNotes, txtNotes, chkTc, lblTcStart, txtTcStart, lblTo, txtTcEnd,
            lblTcCheck, lblNote, ok, cancel
        });
        // Enter triggers OK and Esc triggers Cancel.
        AcceptButton = ok;
        CancelButton = cancel;
        // This runs once after all controls are set, so the initial enable state and message match
        // the loaded container values.
        CheckRange();
    }

    /// <summary>
    /// Enables the time boxes only while the checkbox is ticked, then writes one status line, in
    /// red for errors. The start is checked before the end, so a bad "From" hides any problem with
    /// "to". It only reports: OK stays usable, and the properties fall back as described above for
    /// text that doesn't parse.
    /// </summary>
    private void CheckRange()
    {
        txtTcStart.Enabled = chkTc.Checked;
        txtTcEnd.Enabled = chkTc.Checked;
        var red = Color.FromArgb(255, 110, 110);
        if (!chkTc.Checked)
        {
            lblTcCheck.Text = "Off: GO plays the container's first cue.";
            lblTcCheck.ForeColor = Theme.TextDim;
            return;
        }
        if (!TimecodeValue.TryParse(txtTcStart.Text, out _))
        {
            lblTcCheck.Text = "✗ \"From\" must be HH:MM:SS:FF";
            lblTcCheck.ForeColor = red;
            return;
        }
        if (txtTcEnd.Text.Trim().Length == 0)
        {
            // This echoes the typed start text trimmed, not the normalised form that TcRunStart
            // returns.
            lblTcCheck.Text = "Runs from " + txtTcStart.Text.Trim() + " until STOP.";
            lblTcCheck.ForeColor = Theme.TextDim;
        }
        else if (!TimecodeValue.TryParse(txtTcEnd.Text, out _))
        {
            lblTcCheck.Text = "✗ \"to\" must be HH:MM:SS:FF, or empty";
            lblTcCheck.ForeColor = red;
        }
        else
        {
            // A result of zero or less is reported as "to" not being after "From". A positive
            // count is formatted through PlaybackStatus.FormatHms.
            var seconds = TimecodeOutput.RangeSecondsOf(txtTcStart.Text, txtTcEnd.Text);
            lblTcCheck.Text = seconds > 0
                ? $"Runs {PlaybackStatus.FormatHms(seconds)}, then the timecode stops."
                : "✗ \"to\" must be after \"From\"";
            lblTcCheck.ForeColor = seconds > 0 ? Theme.TextDim : red;
        }
    }
}

/// <summary>
/// The two files that hand an offline installation's key to another computer to answer: the page
/// behind the offline address has the other device upload the request file and give back the
/// activation file it made.
/// </summary>
public partial class OfflineActivationForm : Form
{
    /// <summary>
    /// The same key builds the request file and later verifies the loaded activation.
    /// </summary>
    private readonly string _key;
    /// <summary>
    /// Assigned only after a loaded file passes Licensing.CheckActivation, so callers should read
    /// it only when the dialog returns OK.
    /// </summary>
    public string ActivationToken { get; set; }

    public OfflineActivationForm(string key)
    {
        InitializeComponent();
        if (Program.AppIcon != null) Icon = Program.AppIcon;
        _key = key;
        // The link text is replaced at runtime with Licensing.OfflineUrl, so the text set in the
        // designer is never shown.
        lnkOffline.Text = Licensing.OfflineUrl;
    }

    private void btnSaveRequest_Click(object sender, EventArgs e)
    {
        // The suggested file name includes the computer name, which helps tell request files apart
        // when several machines are activated.
        using var save = new SaveFileDialog
        {
            Title = "Save the request file",
            FileName = "VellaVia-request-" + MachineIdentity.ComputerName() + ".vellavia-request",
            Filter = "VellaVia request file (*.vellavia-request)|*.vellavia-request"
        };
        if (save.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The catch covers both building the request text and writing it. Any failure is shown
            // in lblResult rather than thrown.
            File.WriteAllText(save.FileName, LicenseClient.OfflineRequestText(_key));
            lblResult.Text = "Request file saved. Copy it to the other device and do step 2.";
        }
        catch (Exception ex)
        {
            lblResult.Text = "The file couldn't be saved: " + ex.Message;
        }
    }

    private void lnkOffline_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        // UseShellExecute lets the shell open the address in the default browser. If that throws,
        // the address is shown for the user to type in by hand.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Licensing.OfflineUrl) { UseShellExecute = true }); }
        catch (Exception) { lblResult.Text = "Open " + Licensing.OfflineUrl + " in a web browser."; }
    }

    private void btnLoad_Click(object sender, EventArgs e)
    {
        using var open = new OpenFileDialog
        {
            Title = "Load the activation file",
            Filter = "VellaVia activation file (*.vellavia-activation)|*.vellavia-activation|All files (*.*)|*.*"
        };
        if (open.ShowDialog(this) != DialogResult.OK) return;
        string? reason = null;
        string? token = null;
        // Only read failures (IOException) are caught here. A file that reads but isn't accepted
        // comes back as a null token, with LicenseClient's reason in the out parameter.
        try { token = LicenseClient.TokenFromActivationFile(File.ReadAllText(open.FileName), out reason); }
        catch (IOException ex) { lblResult.Text = "The file couldn't be read: " + ex.Message; return; }
        // Check it fully before accepting it: a file for a different machine or a different licence
        // is refused here.
        if (token != null && Licensing.CheckActivation(_key, token!, out reason) == null)
            token = null;
        // Both rejection paths arrive here with token null. The reason shown comes from whichever
        // step refused the file, since CheckActivation overwrites the earlier one.
        if (token == null)
        {
            lblResult.ForeColor = System.Drawing.Color.FromArgb(255, 120, 120);
            lblResult.Text = reason;
            return;
        }
        // The token is stored only here, just before closing with OK, so a cancelled or failed
        // dialog leaves ActivationToken unset.
        ActivationToken = token!;
        DialogResult = DialogResult.OK;
        Close();
    }
}
