/*
 * Builds and wires the settings dialog's Tools page, its timecode-output section and its License
 * tab, and handles the surround layout text, the speaker test and closing. Most controls write
 * straight into _working as they change. License actions write AppSettings.Current, _working and
 * _original together, save at once, and push the result live through _apply. Closing without OK
 * re-applies _original when _liveApplied is set. The async activation and deactivation handlers
 * disable the license buttons while they wait and check IsDisposed after each await. A 100 ms
 * timer polls the timecode generator for the status label until the form closes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using NAudio.Midi;
using NAudio.Wave;

namespace VellaVia;

/// <summary>
/// Preferences. Cancel (or closing with the X) puts back the saved values when something
/// was applied live while the dialog was open.
/// </summary>
public partial class SettingsForm : Form
{
    // ---- Tools -----------------------------------------------------------

    private void LayoutToolsPage()
    {
        // Every block below is positioned from these: the left edge and width come from designer
        // labels, and y is a running cursor that each block moves downward.
        int left = tlsLblHead.Left;
        int width = tlsLblExportText.Width;

        var textColor = tlsLblExportText.ForeColor;
        int y = tlsLblHead.Top;
        bool ult = Features.Ultimate;
        // Extra controls are added below the designer's ones, so the page scrolls instead of
        // clipping them.
        _toolsPage.AutoScroll = true;

        // Wrap gives a label a fixed height of 42 logical units so wrapped text keeps a steady
        // height, places it at y, and moves y 4 units below it. It is reused for designer labels
        // as well as new ones.
        Label Wrap(Label lbl, string text)
        {
            lbl.Text = text;
            lbl.AutoSize = false;
            lbl.Size = new Size(width, LogicalToDeviceUnits(42));
            lbl.Location = new Point(left, y);
            lbl.ForeColor = textColor;
            _toolsPage.Controls.Add(lbl);
            y = lbl.Bottom + LogicalToDeviceUnits(4);
            return lbl;
        }
        // The blocks' own pieces, drawn like the designer's: a cyan heading that moves y below
        // itself, a hairline that leaves room above and below, and number boxes, captions and
        // buttons that the caller places (y stays where it is).
        void Section(string title)
        {
            // The heading's font, colour and position set how it looks; the next line then moves y
            // to 26 units below the heading's top.
            var head = new Label { AutoSize = true, Font = new("Segoe UI", 9.5F, FontStyle.Bold), ForeColor = tlsLblExportHead.ForeColor,
                                   Location = new(left, y), Text = title, UseMnemonic = false };
            _toolsPage.Controls.Add(head); y = head.Top + LogicalToDeviceUnits(26);
        }
        void Divider()
        {
            // A divider uses 28 logical units plus its 1-pixel line: 14 above and 14 below.
            y += LogicalToDeviceUnits(14);
            _toolsPage.Controls.Add(new Label { AutoSize = false, BackColor = Color.FromArgb(60, 60, 70), Location = new(left, y), Size = new(width, 1) });
            y += LogicalToDeviceUnits(14);
        }
        // The value is clamped into 0..max before it is assigned, so a stored value out of range
        // can't throw. For example, a stored value of 150 with max 100 shows 100.
        NumericUpDown NumberBox(int max, int value) => new()
        {
            BackColor = Color.FromArgb(44, 44, 52), ForeColor = Color.FromArgb(235, 235, 240), Minimum = 0, Maximum = max,
            Value = Math.Max(0, Math.Min(max, value)), Size = new(LogicalToDeviceUnits(70), LogicalToDeviceUnits(24))
        };
        // Caption labels take an explicit top, so callers can offset them 3 units down to line up
        // with the number box text.
        void NumberRow(string text, int x, int top) =>
            _toolsPage.Controls.Add(new Label { AutoSize = true, ForeColor = Color.FromArgb(235, 235, 240), Location = new(x, top), Text = text, UseMnemonic = false });
        // Buttons are placed at the current y but leave y alone. The caller moves y past them,
        // usually with y = button.Bottom.
        Button SmallButton(string text, int x, int w)
        {
            var b = new Button { BackColor = Color.FromArgb(60, 60, 70), FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(235, 235, 240),
                                 Location = new(x, y), Size = new(w, LogicalToDeviceUnits(32)), Text = text, UseVisualStyleBackColor = false };
            b.FlatAppearance.BorderSize = 0; _toolsPage.Controls.Add(b);
            return b;
        }

        tlsLblHead.Text = "Tools";
        // The heading keeps its designer position, and the first section starts 14 units under it.
        y = tlsLblHead.Bottom + LogicalToDeviceUnits(14);
        Section("Saving and backups");
        // Both boxes are created first so the captions can be positioned from their Right edges.
        var keep = NumberBox(100, _working.BackupCopies);
        var auto = NumberBox(120, _working.AutoSaveMinutes);
        NumberRow("Keep", left, y + LogicalToDeviceUnits(3));
        keep.Location = new Point(left + LogicalToDeviceUnits(120), y);
        _toolsPage.Controls.Add(keep);
        NumberRow("dated copies of the show in a Backups folder next to it (0 = off)", keep.Right + LogicalToDeviceUnits(10), y + LogicalToDeviceUnits(3));
        // The second row starts 32 units lower, enough to clear the 24-unit number box.
        y += LogicalToDeviceUnits(32);
        NumberRow("Auto-save every", left, y + LogicalToDeviceUnits(3));
        auto.Location = new Point(left + LogicalToDeviceUnits(120), y);
        _toolsPage.Controls.Add(auto);
        NumberRow("minutes while there are changes (0 = off)", auto.Right + LogicalToDeviceUnits(10), y + LogicalToDeviceUnits(3));
        y += LogicalToDeviceUnits(34);
        Wrap(new Label(), "A backup is the version a save replaces, made at most every 5 minutes. A show that's " +
             "never been saved isn't auto-saved. Crash recovery is always on: unsaved changes are kept " +
             "aside every 20 seconds and offered back if VellaVia closes unexpectedly.");
        // These handlers are attached after NumberBox has set the initial values, so building the
        // page doesn't write anything back into _working.
        keep.ValueChanged += (_, _) => _working.BackupCopies = (int)keep.Value;
        auto.ValueChanged += (_, _) => _working.AutoSaveMinutes = (int)auto.Value;
        Divider();

        Section("Printable reports");
        Wrap(new Label(), "The cue list report is a PDF of the whole show: every cue and quick hit with all its " +
             "settings, by page and container, enough to rebuild the show by hand. Ctrl+P makes it and " +
             "opens it to print, and Collect Media puts one in the collected folder.");
        Wrap(new Label(), "The call sheet (Ultimate) lists the cue buttons placed on the script, in order, with the " +
             "page, tab, notes, the script lines before each cue and a picture of that part of the page.");
        var btnReport = SmallButton("Generate cue list report…", left, LogicalToDeviceUnits(230));
        // Both buttons are 230 units wide. The second one starts 10 units right of the first.
        var btnCallSheet = SmallButton("Make a call sheet…" + (ult ? "" : "  (Ultimate)"),
            btnReport.Right + LogicalToDeviceUnits(10), LogicalToDeviceUnits(230));
        // Without Ultimate the call-sheet button stays visible with an edition suffix but is
        // locked.
        if (!ult) EditionUi.LockInput(btnCallSheet);
        btnReport.Click += (_, _) => Host?.GenerateReportFromTools(this);
        btnCallSheet.Click += (_, _) => Host?.MakeCallSheetFromTools(this);
        y = btnReport.Bottom;
        Divider();

        // From here on, designer controls are moved into the flow rather than new ones being
        // created, so their existing event handlers stay in place.
        tlsLblExportHead.Text = "Copy cues between shows" + (ult ? "" : "  (Ultimate)");
        tlsLblExportHead.Location = new Point(left, y);
        y = tlsLblExportHead.Top + LogicalToDeviceUnits(26);
        Wrap(tlsLblExportText, "Export saves the selected cues, with every setting, to a VellaVia cue file (.vellavias). " +
             "Import adds the cues from such a file, exported from another VellaVia show, to this " +
             "show's current cue page. (To add audio files as new cues, use Add Files or Ctrl+I.)");
        tlsBtnExport.Location = new Point(left, y);
        tlsBtnExport.Width = LogicalToDeviceUnits(230);
        tlsBtnImport.Location = new Point(tlsBtnExport.Right + LogicalToDeviceUnits(10), y);
        tlsBtnImport.Width = LogicalToDeviceUnits(300);
        tlsBtnImport.Text = "Import cues from another show…";
        // The selection label sits to the right of the buttons, 8 units down, so it lines up with
        // their text.
        tlsLblSel.Location = new Point(tlsBtnImport.Right + LogicalToDeviceUnits(14), y + LogicalToDeviceUnits(8));
        y = tlsBtnExport.Bottom;
        Divider();

        tlsLblMatchHead.Text = "Match the loudest peaks" + (ult ? "" : "  (Ultimate)");
        tlsLblMatchHead.Location = new Point(left, y);
        y = tlsLblMatchHead.Top + LogicalToDeviceUnits(26);
        Wrap(tlsLblMatchText, "Sets each cue's volume so its loudest moment reaches the target peak, so cues recorded at " +
             "different levels start out alike. It reads each file (a while for long ones), changes only the " +
             "cues' volume, and Undo puts them back.");
        // Every control in the target row is offset from this one saved y, so they share a
        // baseline. Small vertical offsets line up text with the number box and buttons.
        int matchRowY = y;
        tlsLblTarget.Location = new Point(left, matchRowY + LogicalToDeviceUnits(6));
        tlsNudTarget.Location = new Point(left + LogicalToDeviceUnits(94), matchRowY + LogicalToDeviceUnits(3));
        tlsLblDbfs.Location = new Point(tlsNudTarget.Right + LogicalToDeviceUnits(6), matchRowY + LogicalToDeviceUnits(6));
        tlsRbAll.Location = new Point(tlsLblDbfs.Right + LogicalToDeviceUnits(28), matchRowY + LogicalToDeviceUnits(5));
        tlsRbSel.Location = new Point(tlsRbAll.Right + LogicalToDeviceUnits(16), matchRowY + LogicalToDeviceUnits(5));
        // Run goes at least 500 logical units from the left edge, or 30 past the Selected radio
        // button if that is farther right, so the buttons don't move when the radio text is short.
        tlsBtnRun.Location = new Point(Math.Max(tlsRbSel.Right + LogicalToDeviceUnits(30),
                                                left + LogicalToDeviceUnits(500)), matchRowY);
        tlsBtnUndo.Location = new Point(tlsBtnRun.Right + LogicalToDeviceUnits(10), matchRowY);
        y = tlsBtnRun.Bottom + LogicalToDeviceUnits(8);

        tlsLblProgress.Location = new Point(left, y);
        y = tlsLblProgress.Bottom + LogicalToDeviceUnits(4);
        // Anchoring left and right lets the list stretch with the page width while its height
        // stays fixed at 240 units.
        tlsList.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        tlsList.SetBounds(left, y, width, LogicalToDeviceUnits(240));
        // The page must keep a real scroll range even when the window starts small.
        _toolsPage.Controls.Add(new Label { AutoSize = false, Location = new Point(left, tlsList.Bottom),
                                            Size = new Size(1, LogicalToDeviceUnits(16)) });
    }

    private void InitTimecodeOutSection()
    {
        bool ult = Features.Ultimate;
        // In editions without Ultimate, the heading gets a suffix and every input in the list
        // below is locked.
        if (!ult) tcoLblOutHead.Text += "  —  VellaVia Ultimate";

        foreach (var c in new Control[] { tcoCboMode, tcoCboRate, tcoCboMidi, tcoCboLtc, tcoNudLtcChannel,
                                        tcoNudLtcLevel, tcoNudOffset, tcoBtnSuggest, tcoChkFollow, tcoNudStartNote,
                                        tcoNudStopNote, tcoNudDmx, tcoBtnStart, tcoBtnStop, tcoTxtLocate, tcoBtnLocate })
            if (!ult) EditionUi.LockInput(c);

        // Stored indices are clamped to the list. For example, a saved 7 with 4 items selects 3,
        // and a negative value selects 0.
        tcoCboMode.SelectedIndex = Math.Max(0, Math.Min(tcoCboMode.Items.Count - 1, _working.TcOutMode));
        tcoCboRate.SelectedIndex = Math.Max(0, Math.Min(tcoCboRate.Items.Count - 1, _working.TcOutRate));

        var midiOuts = TimecodeGenerator.MidiOutNames();
        tcoCboMidi.Items.Clear();
        tcoCboMidi.Items.Add("(choose a MIDI output)");
        foreach (var n in midiOuts) tcoCboMidi.Items.Add(n);
        // The placeholder sits at index 0, so a device name missing from the list (IndexOf gives
        // -1) or a null setting ends up at 0, and a found device at n lands at n+1.
        tcoCboMidi.SelectedIndex = midiOuts.IndexOf(_working.TcOutMidiDevice ?? "") + 1;   // 0 = none chosen

        var audioOuts = AudioDevices.OutputNames();
        tcoCboLtc.Items.Clear();
        tcoCboLtc.Items.Add("Main output");
        foreach (var n in audioOuts) tcoCboLtc.Items.Add(n);
        // Index 0 is "Main output". A negative lookup result falls back to it.
        tcoCboLtc.SelectedIndex = Math.Max(0, IndexByName(tcoCboLtc, _working.TcOutLtcDevice));

        // The stored values are loaded before any ValueChanged handlers are attached below, so
        // loading doesn't write them back.
        SetNudValue(tcoNudLtcChannel, _working.TcOutLtcChannel);
        SetNudValue(tcoNudLtcLevel, _working.TcOutLtcLevelDb);
        SetNudValue(tcoNudOffset, _working.TcOutLtcOffsetMs);
        tcoChkFollow.Checked = _working.TcOutFollowCues;
        SetNudValue(tcoNudStartNote, _working.TcOutMidiStartNote);
        SetNudValue(tcoNudStopNote, _working.TcOutMidiStopNote);
        SetNudValue(tcoNudDmx, _working.TcOutDmxChannel);

        tcoCboMode.SelectedIndexChanged += (_, _) => _working.TcOutMode = tcoCboMode.SelectedIndex;
        tcoCboRate.SelectedIndexChanged += (_, _) => _working.TcOutRate = tcoCboRate.SelectedIndex;
        // Index 0 is the placeholder, so choosing it stores null instead of the placeholder text.
        tcoCboMidi.SelectedIndexChanged += (_, _) => _working.TcOutMidiDevice =
            tcoCboMidi.SelectedIndex > 0 ? tcoCboMidi.Text : null;
        // As with MIDI, index 0 ("Main output") is stored as null, and any other choice is stored
        // by its name.
        tcoCboLtc.SelectedIndexChanged += (_, _) => _working.TcOutLtcDevice =
            tcoCboLtc.SelectedIndex > 0 ? tcoCboLtc.Text : null;
        tcoNudLtcChannel.ValueChanged += (_, _) => _working.TcOutLtcChannel = (int)tcoNudLtcChannel.Value;
        tcoNudLtcLevel.ValueChanged += (_, _) => _working.TcOutLtcLevelDb = (double)tcoNudLtcLevel.Value;
        tcoNudOffset.ValueChanged += (_, _) => _working.TcOutLtcOffsetMs = (int)tcoNudOffset.Value;
        tcoChkFollow.CheckedChanged += (_, _) => _working.TcOutFollowCues = tcoChkFollow.Checked;
        tcoNudStartNote.ValueChanged += (_, _) => _working.TcOutMidiStartNote = (int)tcoNudStartNote.Value;
        tcoNudStopNote.ValueChanged += (_, _) => _working.TcOutMidiStopNote = (int)tcoNudStopNote.Value;
        tcoNudDmx.ValueChanged += (_, _) => _working.TcOutDmxChannel = (int)tcoNudDmx.Value;
        tcoBtnSuggest.Click += (_, _) => Host?.SuggestTimecodeOffsets();
        // When Host is null, the null line shows as empty text. Locate below supplies its own
        // message for that case.
        tcoBtnStart.Click += (_, _) => ShowTransportResult(Host?.StartTimecodeTransport(), false);
        tcoBtnStop.Click += (_, _) => ShowTransportResult(Host?.StopTimecodeTransport(), false);
        tcoBtnLocate.Click += (_, _) => ShowTransportResult(
            Host?.LocateTimecodeTransport(tcoTxtLocate.Text) ?? "Open a show to locate to.", false);

        // The status label is polled every 100 ms instead of being pushed by the generator. The
        // timer is stopped when the form closes.
        var tmrTc = new System.Windows.Forms.Timer { Interval = 100 };
        tmrTc.Tick += (_, _) => UpdateTimecodeOutStatus();
        tmrTc.Start();
        FormClosed += (_, _) => tmrTc.Stop();
    }

    /// <summary>The timecode being sent now, bright while it runs; dashes while the output is off.</summary>
    private void UpdateTimecodeOutStatus()
    {
        var gen = TimecodeOutput.Generator;
        // The current value is shown whenever the mode isn't Off, even when the generator isn't
        // running. Only the colour tells running from stopped.
        string text = gen.Mode == TimecodeOutMode.Off ? "--:--:--:--" : gen.CurrentValue.ToString();
        // Assigning the same text again is skipped, so a label polled ten times a second isn't
        // redrawn needlessly.
        if (tcoLblNow.Text != text) tcoLblNow.Text = text;
        tcoLblNow.ForeColor = gen.Running ? Color.FromArgb(255, 200, 80) : Color.FromArgb(140, 140, 152);
    }

    /// <summary>
    /// Created lazily by ShowTransportResult and reused for every later result.
    /// </summary>
    private Label? _tcoResult;

    /// <summary>The line a Start, Stop or Locate click answered, shown under the transport buttons.</summary>
    private void ShowTransportResult(string? line, bool isError)
    {
        // The label takes its width from tcoLblLoopNote and sits 8 units below the Start button.
        if (_tcoResult == null)
        {
            // Made on first use, beside the buttons (inside the lock holder when the tab is locked).
            _tcoResult = new Label { AutoEllipsis = true, UseMnemonic = false, Size = new Size(tcoLblLoopNote.Width, LogicalToDeviceUnits(20)),
                                     Location = new Point(tcoBtnStart.Left, tcoBtnStart.Bottom + LogicalToDeviceUnits(8)) };
            // It is added to the Start button's own parent, so it ends up wherever that button
            // lives.
            tcoBtnStart.Parent!.Controls.Add(_tcoResult);
        }
        // Every call in this file passes isError false, so results show in the muted grey.
        _tcoResult.ForeColor = isError ? Color.FromArgb(255, 120, 120) : Color.FromArgb(140, 140, 152);
        _tcoResult.Text = line ?? "";
        // The status is refreshed at once so the time display matches the action without waiting
        // for the next tick.
        UpdateTimecodeOutStatus();
    }

    private void InitLicenseTab()
    {
        licTxtTable.Text = EditionTable;
        licBtnActivate.Click += LicenseActivate_Click;
        licBtnOffline.Click += LicenseOffline_Click;
        licBtnRemove.Click += LicenseDeactivate_Click;
        // If the shell can't open the address, a message box tells the user to open the shop page
        // by hand.
        licBtnUpgrade.Click += (_, _) =>
        {
            try
            {
                Process.Start(new ProcessStartInfo(Licensing.UpgradeUrl) { UseShellExecute = true });
            }
            catch (Exception)
            {
                StageMessageBox.Show(this, "Open https://shop.example/buy.html in a web browser.", "License", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };
        licLnkManage.LinkClicked += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(Licensing.ManageUrl) { UseShellExecute = true }); }
            catch (Exception) { StageMessageBox.Show(this, $"Open {Licensing.ManageUrl} in a web browser.", "License", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        };
        // The key box shows the saved key, or is empty when there is none.
        _txtLicKey.Text = AppSettings.Current.LicenseKey ?? "";

        licChkUpdates.Checked = AppSettings.Current.CheckUpdatesAtStartup;
        // Unlike other settings, this one is written to all three copies and saved immediately, so
        // neither Cancel nor OK can undo it.
        licChkUpdates.CheckedChanged += (_, _) =>
        {
            // Live, so turning it off stops the next startup check.
            foreach (var s in new[] { AppSettings.Current, _working, _original })
                s.CheckUpdatesAtStartup = licChkUpdates.Checked;
            AppSettings.Current.Save();
        };
        // The true argument comes from the manual button, as opposed to a startup check.
        licBtnCheckUpdates.Click += (_, _) => Host?.CheckForUpdates(this, true);
        tipSettings.SetToolTip(licBtnCheckUpdates,
            "Looks for a newer version of VellaVia, and says whether it's a free update with your license.");
        // ShowLicense fills in all the status text once all handlers are attached.
        ShowLicense();
    }

    /// <summary>
    /// The settings OK/Cancel round-trips: a check while this dialog was open carries the skip
    /// and the last-check time into the working and saved copies instead of erasing them.
    /// </summary>
    internal void KeepUpdateSettings()
    {
        // Both the working and the original copies take the current values, so whichever copy is
        // applied on close keeps them.
        foreach (var s in new[] { _working, _original })
        {
            s.SkippedUpdateVersion = AppSettings.Current.SkippedUpdateVersion;
            s.LastUpdateCheckUtc = AppSettings.Current.LastUpdateCheckUtc;
        }
    }

    private void ShowLicense()
    {
        var info = Licensing.Current;
        _lblLicEdition.Text = Licensing.EditionName();
        // The edition name is green for any paid edition and light grey for the free one.
        _lblLicEdition.ForeColor = Licensing.CurrentEdition == Edition.Free
            ? Color.FromArgb(235, 235, 240) : Color.FromArgb(60, 210, 110);
        // With no license info, any recorded problem is shown instead of the default free-edition
        // text.
        if (info == null)
            _lblLicDetail.Text = Licensing.Problem ?? "No license key: the free edition. Enter a key below to unlock Pro or Ultimate.";
        else
            _lblLicDetail.Text = $"{Licensing.Summary()}  ·  issued {info.Issued:d}";

        licLblActivation.Text = Licensing.ActivationText();
        // Activated is green, Offline is amber, and the rejection, denial and expired-updates
        // states are red. Any other state is grey.
        licLblActivation.ForeColor = Licensing.State switch
        {
            ActivationState.Activated => Color.FromArgb(60, 210, 110),
            ActivationState.Offline => Color.FromArgb(235, 175, 50),
            ActivationState.Rejected or ActivationState.Denied or ActivationState.UpdatesExpired => Color.FromArgb(255, 120, 120),
            _ => Color.FromArgb(140, 140, 152)
        };
        // Remove is offered only when a key is saved, whether or not it is activated.
        licBtnRemove.Enabled = !string.IsNullOrWhiteSpace(AppSettings.Current.LicenseKey);

        licBtnUpgrade.Visible = Licensing.CanUpgrade;
        // When updates have expired, the same button reads as a renewal.
        licBtnUpgrade.Text = Licensing.State == ActivationState.UpdatesExpired
            ? "RENEW UPDATES" : "UPGRADE LICENSE";
        licLblUpdates.Text = Licensing.UpdatesText();
        licLblUpdates.ForeColor = Licensing.State == ActivationState.UpdatesExpired
            ? Color.FromArgb(235, 175, 50) : Color.FromArgb(140, 140, 152);
        tipSettings.SetToolTip(licBtnUpgrade,
            "Opens https://shop.example/buy.html in your web browser, to buy " +
            (Licensing.Current is { IsExpired: false, Level: Edition.Pro } ? "an upgrade to VellaVia Ultimate." : "VellaVia Pro or Ultimate.") +
            " Then paste the new key above and click Activate.");
        licLnkManage.Text = "Your account (your key, and the computers it's active on): " + Licensing.ManageUrl;
        // The product version is cut at the first '+', so anything appended after it is left out
        // of the About line.
        lblAbout.Text = $"{Licensing.EditionName()} {Application.ProductVersion.Split('+')[0]}  ·  developed by Northwind Audio Works  ·  © Northwind Audio Works";
    }

    /// <summary>
    /// Writes the key, the activation token (empty when deactivated) and their timestamps to
    /// every settings copy, saves the settings, makes the key live now, and refreshes the page.
    /// </summary>
    private void SaveLicense(string key, string? token)
    {
        // All three copies get the same record, so neither OK nor Cancel can bring back an older
        // key.
        foreach (var s in new[] { AppSettings.Current, _working!, _original! })
        {
            s.LicenseKey = key;
            s.LicenseActivation = token ?? "";
            // An empty or null token means the license is deactivated, so no last-check time is
            // stored.
            s.LicenseLastCheckUtc = string.IsNullOrEmpty(token) ? null : DateTime.UtcNow;
        }
        AppSettings.Current.Save();
        // Apply runs after the save, so the edition the app reports now matches what is on disk.
        Licensing.Apply(key, token);
        ShowLicense();
        _liveApplied = true;        // cancel reverts the record via _original, not by clearing the token
        // The working settings are applied live, and _liveApplied makes Cancel re-apply _original,
        // which already holds this same license.
        _apply(_working!);
    }

    private void SetLicenseBusy(bool busy, string? message = null)
    {
        licBtnActivate.Enabled = !busy;
        licBtnOffline.Enabled = !busy;
        // Remove stays disabled while busy, and afterwards it is enabled only when a key is saved.
        licBtnRemove.Enabled = !busy && !string.IsNullOrWhiteSpace(AppSettings.Current.LicenseKey);
        UseWaitCursor = busy;
        // Any message stays until something else rewrites licLblActivation, usually ShowLicense.
        if (message != null) licLblActivation.Text = message;
    }

    /// <summary>The text box's key, signature-checked locally; shows why and returns null if not.</summary>
    private string? KeyToActivate()
    {
        // Surrounding whitespace is trimmed before the signature check and before the key is used.
        var key = _txtLicKey.Text.Trim();
        string? error = null;
        // Check fills error when it returns null, and that text is what the warning shows.
        var info = Licensing.Check(key, ref error);
        if (info == null)
        {
            StageMessageBox.Show(this, error, "License key",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
        // A key that passes the signature check but has already expired is refused here, before
        // any server call.
        if (info.IsExpired)
        {
            StageMessageBox.Show(this, $"That key ended on {info.Expires!.Value:d}. Contact Northwind Audio Works for a new one.", "License key",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
        return key;
    }

    private void ShowUnlocked()
    {
        // Licensing.Current is expected to be set at this point, since this is called only after a
        // successful SaveLicense.
        StageMessageBox.Show(this,
            $"{Licensing.EditionName(Licensing.Current!.Level)} is activated on this computer" +
            (string.IsNullOrWhiteSpace(Licensing.Current.Licensee) ? "." : ", licensed to " + Licensing.Current.Licensee + ".") +
            "\r\n\r\nClose and reopen Settings and any cue editors to see everything that's now available.",
            "License key", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Activates the typed key with the license server. The answer's token is checked here before
    /// anything is saved; a key that replaces an activated one releases the old one's seat.
    /// </summary>
    private async void LicenseActivate_Click(object? sender, EventArgs e)
    {
        // A null key means KeyToActivate has already shown why, so there is nothing more to do.
        var key = KeyToActivate();
        if (key == null) return;
        SetLicenseBusy(true, "Contacting the license server…");
        LicenseReply reply;
        // The finally block re-enables the buttons and restores the cursor even if the call
        // throws.
        try { reply = await LicenseClient.ActivateAsync(key); }
        finally { SetLicenseBusy(false); }
        // The dialog may have closed during the await, and touching its controls then would fail.
        if (IsDisposed) return;
        if (reply.IsOk)
        {
            // A missing token, or one that fails the local check, saves nothing.
            if (reply.Token == null || Licensing.CheckActivation(key, reply.Token, out string why) == null)
            {
                ShowLicense();
                StageMessageBox.Show(this, "The license server's answer didn't work on this computer (" +
                    (reply.Token == null ? "no activation" : "the activation didn't check out") + "). Contact support.",
                    "License", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Read before SaveLicense overwrites them: the old key still holds a seat.
            var previous = AppSettings.Current.LicenseKey;
            // "rolling" means a previous key was actually activated here, so it may still hold a
            // seat on the server.
            bool rolling = !string.IsNullOrWhiteSpace(AppSettings.Current.LicenseActivation);
            SaveLicense(key, reply.Token);
            // The old seat is released only when the old and new keys hash differently.
            // Re-activating the same key releases nothing.
            var prevHash = ActivationFormat.KeyHash(previous);
            if (rolling && prevHash != null && !prevHash.SequenceEqual(ActivationFormat.KeyHash(key)!))
            {
                // A failed release is only logged; the new key stays saved and active.
                var released = await LicenseClient.DeactivateAsync(previous!);
                Log.Info("Old license key released after activating a new one: "
                         + (released.IsOk ? "done" : released.Status + " " + released.Message));
            }
            // The dialog may have closed during the release call.
            if (!IsDisposed) ShowUnlocked();
            return;
        }
        // On failure the page is refreshed first, so the status line no longer shows the busy
        // message.
        ShowLicense();
        // seats_full lists the machines holding seats, with last-used dates where known, and
        // explains how to free one. A network error suggests offline activation. Anything else
        // shows the server's message.
        string text = reply.Status == "seats_full"
            ? reply.Message + "\r\n\r\n" + string.Join("\r\n", reply.Machines.Select(m =>
                  "   •  " + m.Name + (m.LastSeenUtc is { } t ? $"  (last used {t.ToLocalTime():d})" : "")))
              + "\r\n\r\nTo use it here, deactivate VellaVia on one of them (Settings → License → Deactivate), "
              + $"or release one in your account at {reply.ManageUrl} (handy if that computer is gone)."
            : reply.NetworkError
                ? reply.Message + "\r\n\r\nCheck this computer's internet connection and try again. For a computer that stays offline, use Offline activation."
                : reply.Message;
        StageMessageBox.Show(this, text, "License", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void LicenseOffline_Click(object? sender, EventArgs e)
    {
        var key = KeyToActivate();
        if (key == null) return;
        // The key has already been checked locally. The dialog supplies the token, and Cancel
        // saves nothing.
        using (var dlg = new OfflineActivationForm(key))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // The token comes from the dialog and is saved without the server check used for
            // online activation.
            SaveLicense(key, dlg.ActivationToken);
        }
        // Runs after the using block has disposed the dialog.
        ShowUnlocked();
    }

    private async void LicenseDeactivate_Click(object? sender, EventArgs e)
    {
        var key = AppSettings.Current.LicenseKey;
        // With no saved key there is nothing to deactivate.
        if (string.IsNullOrWhiteSpace(key)) return;
        if (StageMessageBox.Show(this,
            "Deactivate VellaVia on this computer? It goes back to the free edition, and the license " +
            "key is free to activate on another computer.",
            "License", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        // The server is contacted only when an activation token is stored. A key with no token is
        // simply cleared locally.
        if (!string.IsNullOrWhiteSpace(AppSettings.Current.LicenseActivation))
        {
            SetLicenseBusy(true, "Contacting the license server…");
            LicenseReply reply;
            try { reply = await LicenseClient.DeactivateAsync(key); }
            finally { SetLicenseBusy(false); }
            if (IsDisposed) return;

            // Only a network error asks for confirmation. A server refusal falls through to local
            // removal without asking.
            if (reply.NetworkError)
            {
                // No server: say what that leaves behind and let the removal go ahead anyway.
                var go = StageMessageBox.Show(this,
                    reply.Message + "\r\n\r\nRemove the license from this computer anyway? Its seat stays in " +
                    "use until you release it at " + Licensing.ManageUrl + " (from any device).",
                    "License", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                // Declining restores the page text that the busy message replaced.
                if (go != DialogResult.Yes) { ShowLicense(); return; }
            }
            // Released or refused by the server: drop it locally too.
        }

        _txtLicKey.Text = "";
        // Empty key and token: SaveLicense clears the last-check time, applies the free edition,
        // and refreshes the page.
        SaveLicense("", "");
    }

    /// <summary>Locks the sections the current edition doesn't include.</summary>
    private void ApplyEditionLocks()
    {
        // The Timecode and DMX tabs are locked as whole tabs, naming Pro as the edition they need.
        if (!Features.Timecode) EditionUi.LockTab(tabTimecode, "Timecode (MTC / LTC)", Edition.Pro);
        if (!Features.Dmx) EditionUi.LockTab(tabDmx, "Art-Net DMX", Edition.Pro);
        if (!Features.YouTube)
        {
            // Every control in the list except the help text is locked, so the help stays
            // readable.
            foreach (var c in new Control[] { btnYtAccount, btnYtShowPlayer, chkYtOnTop, txtYtHelp, lblYtStatus })
                if (c != txtYtHelp) EditionUi.LockInput(c);
            lblYtHeader.Text += "   —   " + Features.LockedText("YouTube", Edition.Pro);
        }
        if (!Features.Surround)
        {
            // The layout picker and the speaker test.
            EditionUi.LockInput(cboLayout);
            EditionUi.LockInput(btnTestSpeakers);
            EditionUi.LockInput(speakerMap);
            EditionUi.LockInput(trkTestLevel);
        }
    }

    /// <summary>Says what the chosen layout needs vs what the device reports.</summary>
    private void UpdateLayoutInfo()
    {
        // Without surround, the label explains the lock and no device is queried.
        if (!Features.Surround)
        {
            lblLayoutInfo.Text = Features.LockedText("Surround output (5.1 / 7.1 / 7.2)", Edition.Ultimate);
            return;
        }
        // A result of 0 or less is taken as unknown, and then no channel-count sentence is added.
        int deviceChannels = AudioDevices.OutputChannels(AudioDevices.FindOutput(SelectedName(cboOutput)));
        // A SelectedIndex of -1 (nothing chosen) is treated as index 0.
        var layout = (SpeakerLayout)Math.Max(0, cboLayout.SelectedIndex);
        int needed = Speakers.ChannelCount(layout);
        string text = deviceChannels > 0 ? $"This output reports {deviceChannels} channel{(deviceChannels == 1 ? "" : "s")}. " : "";
        // Stereo needs no channel check. A warning appears only when the device reports a known
        // count below what the layout needs, for example 2 reported for a layout that needs more.
        if (layout == SpeakerLayout.Stereo)
            text += "Every cue plays on outputs 1/2.";
        else if (deviceChannels > 0 && deviceChannels < needed)
            text += $"{Speakers.LayoutNames[(int)layout].Split('(')[0].Trim()} needs {needed}: set the device's speaker setup in " +
                    "Windows Sound settings (or Windows will fold the surround down to fewer speakers). Test all speakers shows what you get.";
        else
            text += "Outputs: " + string.Join("  ", Enumerable.Range(0, needed).Select(i => Speakers.LongName(layout, i)));
        lblLayoutInfo.Text = text;
    }

    /// <summary>
    /// Same clamping as in UpdateLayoutInfo, so -1 maps to the first layout.
    /// </summary>
    private SpeakerLayout SelectedLayout => (SpeakerLayout)Math.Max(0, cboLayout.SelectedIndex);

    private void btnTestSpeakers_Click(object? sender, EventArgs e)
    {
        // One button both starts and stops the test. Starting passes -1 instead of a particular
        // speaker.
        if (_speakerTest.IsRunning) _speakerTest.Stop();
        else StartSpeakerTest(-1);
    }

    private void speakerMap_SpeakerClicked(int channel)
    {
        // Clicking the speaker that's sounding stops the test; any other one starts its own
        if (_speakerTest.IsRunning && speakerMap.ActiveChannel == channel) _speakerTest.Stop();
        else StartSpeakerTest(channel);
    }

    private void StartSpeakerTest(int channel)
    {
        // The level is set before Start, so the first tone uses the slider's current value.
        _speakerTest.LevelDb = (double)trkTestLevel.Value;
        // Start returns an error text instead of throwing. Null means the test began.
        string? error = _speakerTest.Start(AudioDevices.FindOutput(SelectedName(cboOutput)),
                                           SelectedLayout, new ControlDispatcher(this), channel);
        // On failure the channel label and the map highlight are cleared, so nothing appears to be
        // sounding.
        if (error != null)
        {
            lblTestChannel.Text = "";
            speakerMap.ActiveChannel = -1;
            StageMessageBox.Show(this, error, "Test speakers", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        else btnTestSpeakers.Text = "■  Stop test";
    }

    /// <summary>
    /// Both test event handlers check IsDisposed, because the test can report after the dialog has
    /// closed.
    /// </summary>
    private void SpeakerTest_ChannelChanged(int channel)
    {
        if (IsDisposed) return;
        speakerMap.ActiveChannel = channel;
        lblTestChannel.Text = "▶  " + Speakers.LongName(SelectedLayout, channel);
    }

    private void SpeakerTest_Finished(object? sender, EventArgs e)
    {
        if (IsDisposed) return;
        // Restores the button text that StartSpeakerTest changed, and clears the highlight.
        btnTestSpeakers.Text = "Test all speakers";
        lblTestChannel.Text = "";
        speakerMap.ActiveChannel = -1;
    }

    private void trkTestLevel_ValueChanged(object? sender, EventArgs e)
    {
        // The running test picks up the new level, and the value is also kept in the working
        // settings.
        _speakerTest.LevelDb = (double)trkTestLevel.Value;
        lblTestLevelValue.Text = $"{trkTestLevel.Value} dB";
        // Guarded for when _working hasn't been set yet.
        if (_working != null) _working.SpeakerTestDb = (double)trkTestLevel.Value;
    }

    private void cboLayout_ShowOnMap(object? sender, EventArgs e)
    {
        // The test is stopped because its channels belong to the old layout.
        if (_speakerTest.IsRunning) _speakerTest.Stop();
        speakerMap.Layout = SelectedLayout;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Shared event sources are unsubscribed so they stop calling into this closed dialog.
        _speakerTest.Dispose();
        tmrMeter.Stop();
        _midi.MessageSeen -= Midi_MessageSeen;
        _osc.MessageReceived -= Osc_MessageReceived;
        _tc.TimecodeReceived -= Timecode_Received;

        // Cancel (or closing with the X) puts the saved settings back when something was
        // applied live while the dialog was open.
        if (DialogResult != DialogResult.OK && _liveApplied) _apply(_original);

        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        // The finally block makes the base disposal run even if disposing the components throws.
        try { if (disposing) components?.Dispose(); }
        finally { base.Dispose(disposing); }
    }
}
