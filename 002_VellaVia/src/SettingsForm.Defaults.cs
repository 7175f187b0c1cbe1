/*
 * Builds four parts of the settings form: the phone remote tab, the new-cue defaults tab with its
 * named profiles panel, the audio engine tab with log tools, and a protected-playback group added
 * to the engine tab. Every control writes into the shared working copy `_working`, captured once
 * per method as `w`, so only the form's Save decides whether changes stay. Programmatic fills are
 * kept from writing back by two guards: the `_defLoading` field on the defaults tab and a local
 * `filling` flag on the engine tab. The added panels are positioned from the designer controls'
 * current bounds, so those controls must already be laid out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace VellaVia;

public partial class SettingsForm : Form
{
    /// <summary>Remote tab: turn it on and control the cues from a phone.</summary>
    private void InitRemoteTab()
    {
        // Each handler below closes over this one object, so they keep writing to the AppSettings
        // instance that `_working` held when the tab was built.
        AppSettings w = _working;
        remChkOn.Checked = w.WebRemoteEnabled;
        // These values are set before any handler is attached, so filling the controls does not
        // write back into `w`. SetNudValue clamps a saved port that is outside the box's range.
        SetNudValue(remNudPort, w.WebRemotePort);
        remTxtPin.Text = w.WebRemotePin;

        // Lists every address for the port in the box, one per line. The decimal box value is
        // rounded to an int first.
        Action showUrls = () => _lblRemoteUrls.Text =
            string.Join("\r\n", WebRemoteServer.Addresses((int)Math.Round(remNudPort.Value)));

        // Turning the remote on with an invalid PIN clicks the new-PIN button. That sets the text
        // box, and its TextChanged handler then stores the new PIN in `w`.
        remChkOn.CheckedChanged += delegate
        {
            w.WebRemoteEnabled = remChkOn.Checked;
            if (remChkOn.Checked && !WebRemoteServer.IsValidPin(remTxtPin.Text))
                remBtnNewPin.PerformClick();
        };
        // Storing the port also refreshes the address list, so the shown URLs always follow the
        // box.
        remNudPort.ValueChanged += delegate { w.WebRemotePort = (int)Math.Round(remNudPort.Value); showUrls(); };
        remTxtPin.TextChanged += delegate
        {
            // Only the digits are stored, but the box keeps what was typed. For example, "12a34"
            // is shown but saved as "1234".
            w.WebRemotePin = new string(remTxtPin.Text.Where(char.IsDigit).ToArray());
        };
        remBtnNewPin.Click += delegate { remTxtPin.Text = WebRemoteServer.NewPin(); };
        // This runs after the TextChanged handler is attached, so a PIN generated here for a
        // saved, enabled remote reaches `w.WebRemotePin` as well as the box.
        if (w.WebRemoteEnabled && !WebRemoteServer.IsValidPin(w.WebRemotePin))
            remTxtPin.Text = WebRemoteServer.NewPin();
        // Opens the local page on the current port through the shell. Any exception from starting
        // it is swallowed, so the click then does nothing.
        remLnkTest.LinkClicked += delegate
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                $"http://localhost:{(int)Math.Round(remNudPort.Value)}") { UseShellExecute = true }); }
            catch { }
        };
        // Fills the address list once at start, because ValueChanged fires only when the port
        // later changes.
        showUrls();
    }

    #region Cue defaults tab

    /// <summary>The Cue defaults tab: the settings a new cue starts with.
    /// Changes go to the working copy, so Save/Cancel decides whether they stay;
    /// the Profiles panel below (InitDefaultsProfiles) stores named sets of them.</summary>
    private void InitDefaultsTab()
    {
        AppSettings w = _working;
        _defLoading = true;               // silence the change handlers below while filling
        // The rows are rebuilt from the mode captions, so each row index matches what
        // `CueModeNames.ModeAt` returns for that index.
        defCboMode.Items.Clear();
        defCboMode.Items.AddRange(CueModeNames.Captions());
        // `_defLoading` is already true here, and FillDefaultsControls restores it to that value
        // rather than to false.
        FillDefaultsControls();

        // "Loop count" caption
        if (!_defPage.Controls.ContainsKey("defLblLoop"))
            _defPage.Controls.Add(new Label
            {
                Name = "defLblLoop", AutoSize = true, ForeColor = defLblMode.ForeColor, Font = defLblMode.Font,
                Location = new Point(defLblMode.Left, defNudLoop.Top + (defLblMode.Top - defCboMode.Top)),
                Text = "Loop count", UseMnemonic = false
            });

        // Without the DMX feature, the three DMX inputs are locked and the checkbox caption is
        // marked as Pro.
        if (!Features.Dmx)
        {
            foreach (Control c in new Control[] { defChkDmx, defNudDmxStart, defCboDmxAction })
                EditionUi.LockInput(c);
            defChkDmx.Text += "   (Pro)";
        }
        // Without row waveforms, the waveform checkbox is locked and labelled the same way.
        if (!Features.RowWaveforms)
        {
            EditionUi.LockInput(defChkWaves);
            defChkWaves.Text += "  (VellaVia Pro)";
        }

        // Every handler below first checks `_defLoading`, so filling the controls here or after a
        // profile Load never writes back into `w`.
        defCboMode.SelectedIndexChanged += delegate                  // mode is stored by NAME
        { if (!_defLoading) w.NewMode = CueModeNames.ModeAt(defCboMode.SelectedIndex); };
        // A stored count of 0 or 1 is shown as 2 by FillDefaultsControls but stays stored until
        // the user changes the box.
        defNudLoop.ValueChanged += delegate
        { if (!_defLoading) w.NewLoopCount = (int)Math.Round(defNudLoop.Value); };
        // The NumericUpDown values are decimal and are cast to double for storage.
        defNudVolume.ValueChanged += delegate { if (!_defLoading) w.NewVolumeDb = (double)defNudVolume.Value; };
        defNudFadeIn.ValueChanged += delegate { if (!_defLoading) w.NewFadeInSec = (double)defNudFadeIn.Value; };
        defNudFadeOut.ValueChanged += delegate { if (!_defLoading) w.NewFadeOutSec = (double)defNudFadeOut.Value; };
        defNudPostWait.ValueChanged += delegate { if (!_defLoading) w.NewPostWaitSec = (double)defNudPostWait.Value; };
        defNudGoLock.ValueChanged += delegate { if (!_defLoading) w.NewGoLockSec = (double)defNudGoLock.Value; };
        defChkStopAll.CheckedChanged += delegate { if (!_defLoading) w.NewStopAllOthers = defChkStopAll.Checked; };
        defChkStopPrevious.CheckedChanged += delegate { if (!_defLoading) w.NewStopPrevious = defChkStopPrevious.Checked; };
        defChkStartNext.CheckedChanged += delegate { if (!_defLoading) w.NewStartNext = defChkStartNext.Checked; };
        defChkDuck.CheckedChanged += delegate { if (!_defLoading) w.NewDuckOthers = defChkDuck.Checked; };
        defNudDuck.ValueChanged += delegate { if (!_defLoading) w.NewDuckPercent = (double)defNudDuck.Value; };
        defChkDuckHits.CheckedChanged += delegate { if (!_defLoading) w.NewDuckHits = defChkDuckHits.Checked; };
        defChkMidi.CheckedChanged += delegate { if (!_defLoading) w.NewMidiOn = defChkMidi.Checked; };
        defNudMidiStart.ValueChanged += delegate { if (!_defLoading) w.NewMidiStart = (int)Math.Round(defNudMidiStart.Value); };
        defNudMidiChannel.ValueChanged += delegate { if (!_defLoading) w.NewMidiChannel = (int)Math.Round(defNudMidiChannel.Value); };
        // The row index is cast straight to TriggerAction, so the rows must follow the enum's
        // order from value 0.
        defCboMidiAction.SelectedIndexChanged += delegate
        { if (!_defLoading) w.NewMidiAction = (TriggerAction)defCboMidiAction.SelectedIndex; };
        defChkDmx.CheckedChanged += delegate { if (!_defLoading) w.NewDmxOn = defChkDmx.Checked; };
        defNudDmxStart.ValueChanged += delegate { if (!_defLoading) w.NewDmxStart = (int)Math.Round(defNudDmxStart.Value); };
        defCboDmxAction.SelectedIndexChanged += delegate
        { if (!_defLoading) w.NewDmxAction = (TriggerAction)defCboDmxAction.SelectedIndex; };
        // This only stores the choice of whether new hits take these defaults. Nothing else on the
        // tab changes with it.
        defChkHitDefaults.CheckedChanged += delegate
        { if (!_defLoading) w.NewDefaultsForHits = defChkHitDefaults.Checked; };
        // Row 0 means a hit click restarts and row 1 means it does not; FillDefaultsControls maps
        // the flag back the same way.
        defCboHitClick.SelectedIndexChanged += delegate
        { if (!_defLoading) w.HitClickRestarts = defCboHitClick.SelectedIndex == 0; };
        defChkWaves.CheckedChanged += delegate { if (!_defLoading) w.CueWaveforms = defChkWaves.Checked; };

        // The profiles panel is built while the flag is still set, and the handlers above only go
        // live once it is cleared on the next line.
        InitDefaultsProfiles();
        _defLoading = false;
    }

    /// <summary>Show the settings in the new-cue defaults' working copy.</summary>
    private void FillDefaultsControls()
    {
        AppSettings w = _working;
        // The caller's flag value is saved and restored. During InitDefaultsTab it stays true, and
        // after a Load click it returns to false so user edits are stored again.
        bool old = _defLoading;
        _defLoading = true;
        // The mode's row is clamped into the list. An index below 0 selects row 0, and one past
        // the end selects the last row.
        defCboMode.SelectedIndex = Math.Max(0, Math.Min(defCboMode.Items.Count - 1, CueModeNames.IndexOf(w.NewMode)));
        // At least 2 is displayed. A stored 1 shows as 2 while `w.NewLoopCount` keeps 1, because
        // the handlers are silenced.
        SetNudValue(defNudLoop, Math.Max(2, w.NewLoopCount));
        SetNudValue(defNudVolume, w.NewVolumeDb);
        SetNudValue(defNudFadeIn, w.NewFadeInSec);
        SetNudValue(defNudFadeOut, w.NewFadeOutSec);
        SetNudValue(defNudPostWait, w.NewPostWaitSec);
        SetNudValue(defNudGoLock, w.NewGoLockSec);
        defChkStopAll.Checked = w.NewStopAllOthers;
        defChkStopPrevious.Checked = w.NewStopPrevious;
        defChkStartNext.Checked = w.NewStartNext;
        defChkDuck.Checked = w.NewDuckOthers;
        SetNudValue(defNudDuck, w.NewDuckPercent);
        defChkDuckHits.Checked = w.NewDuckHits;
        defChkMidi.Checked = w.NewMidiOn;
        SetNudValue(defNudMidiStart, w.NewMidiStart);
        SetNudValue(defNudMidiChannel, w.NewMidiChannel);
        // The enum is converted to int and clamped to rows 0..2. A stored value of 5 would show
        // row 2 while `w` keeps 5.
        defCboMidiAction.SelectedIndex = Math.Max(0, Math.Min(2, Convert.ToInt32(w.NewMidiAction)));
        defChkDmx.Checked = w.NewDmxOn;
        SetNudValue(defNudDmxStart, w.NewDmxStart);
        defCboDmxAction.SelectedIndex = Math.Max(0, Math.Min(2, Convert.ToInt32(w.NewDmxAction)));
        defChkHitDefaults.Checked = w.NewDefaultsForHits;
        // Reverses the mapping in the hit-click handler: true selects row 0.
        defCboHitClick.SelectedIndex = w.HitClickRestarts ? 0 : 1;
        defChkWaves.Checked = w.CueWaveforms;
        _defLoading = old;
    }

    /// <summary>The Profiles panel on the Cue defaults tab: one combo holding
    /// every saved profile, its buttons, and a 'Profiles' section that saves, loads
    /// or deletes the registry.</summary>
    private void InitDefaultsProfiles()
    {
        AppSettings w = _working;
        // Converts logical pixels to device pixels for the form's current DPI, so spacing scales
        // with display scaling.
        int S(int v) => LogicalToDeviceUnits(v);
        const int y0 = 26;
        // The panel starts below the duck checkbox, the lowest control it is placed under.
        int top = defChkDuck.Bottom + S(y0);

        var head = new Label
        {
            AutoSize = true, Text = "Import profiles", Font = defLblBehavior.Font,
            ForeColor = defLblBehavior.ForeColor, Location = new Point(defLblBehavior.Left, top), UseMnemonic = false
        };
        // DropDownList allows no free typing, so `cbo.Text` is always a row's text or empty.
        var cbo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
            BackColor = defCboMode.BackColor, ForeColor = defCboMode.ForeColor, Font = defCboMode.Font,
            Location = new Point(defChkStopAll.Left, head.Bottom + S(8)),
            Size = new Size(S(220), defCboMode.Height)
        };
        // Builds a flat button on the combo's row with the combo's height. Each button is placed
        // from the previous one's Right edge.
        Button Tile(string text, int left) => new Button
        {
            Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, UseMnemonic = false,
            BackColor = defCboMode.BackColor, ForeColor = defCboMode.ForeColor, Font = defCboMode.Font,
            Location = new Point(left, cbo.Top), Height = cbo.Height
        };
        Button saveAs = Tile("Save as…", cbo.Right + S(8));
        Button load = Tile("Load", saveAs.Right + S(6));
        Button del = Tile("Delete", load.Right + S(6));
        // Starts from the stored flag; the handler at the end of this method writes changes back.
        CheckBox ask = new()
        {
            AutoSize = true, Text = "Ask which profile to use when adding files",
            ForeColor = defChkStopAll.ForeColor, Font = defChkStopAll.Font,
            Checked = w.AskProfileOnImport, Location = new Point(defChkStopAll.Left, cbo.Bottom + S(10))
        };
        // A MaximumSize width with height 0 makes the AutoSize label wrap at 480 logical pixels
        // and grow downward.
        var note = new Label
        {
            AutoSize = true, MaximumSize = new Size(S(480), 0),
            ForeColor = Color.FromArgb(140, 140, 152), Font = defCboMode.Font,
            Location = new Point(defChkStopAll.Left, ask.Bottom + S(6)), UseMnemonic = false,
            Text = "A profile keeps everything on this tab that new cues start with: " +
                   "play mode, loops, volume, fades, post-wait, GO lock, behavior and triggers. " +
                   "Save as… stores what's on the tab now; Load puts a profile back on the tab " +
                   "(change it, then save it under the same name to update it)."
        };
        _defPage.Controls.Add(head); _defPage.Controls.Add(cbo);
        _defPage.Controls.Add(saveAs); _defPage.Controls.Add(load); _defPage.Controls.Add(del);
        _defPage.Controls.Add(ask); _defPage.Controls.Add(note);

        // Combo rows are index-aligned with DefaultsProfiles; Load and Delete rely on this. Names
        // match case-insensitively, and no match leaves nothing selected.
        void RefreshCombo(string keepName)
        {
            cbo.Items.Clear();
            foreach (var p in w.DefaultsProfiles)
                cbo.Items.Add(p.Name + "   —   " + p.Summary());
            // A null name is matched as "". When no profile matches, FindIndex gives -1.
            int i = w.DefaultsProfiles.FindIndex(p =>
                p.Name.Equals(keepName ?? "", StringComparison.OrdinalIgnoreCase));
            // -1 clears the selection, so Load and Delete then ask for a choice.
            cbo.SelectedIndex = i >= 0 ? i : -1;
        }
        // Called with "" at start, which selects no row unless a stored profile's name is itself
        // empty.
        RefreshCombo("");

        saveAs.Click += delegate
        {
            // Prefills the name from the selected row's text up to the separator, so "Stage   —
            // …" offers "Stage". A cancelled prompt (null) becomes "".
            string name = Msg.Prompt(this, "Save import profile", "Profile name:", 0,
                cbo.Text.Contains("   —   ") ? cbo.Text[..cbo.Text.IndexOf("   —   ", StringComparison.Ordinal)] : "")?.Trim() ?? "";
            // A blank or cancelled name saves nothing.
            if (name.Length == 0) return;
            // An existing name is matched case-insensitively. Saving "stage" over "Stage" keeps
            // the stored spelling and replaces that entry in place, so the list order and the
            // combo rows stay aligned.
            int i = w.DefaultsProfiles.FindIndex(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // Capture reads the current defaults from `w`, which hold what the tab shows because
            // every edit is written there.
            var prof = DefaultsProfile.Capture(w, i >= 0 ? w.DefaultsProfiles[i].Name : name);
            if (i >= 0) w.DefaultsProfiles[i] = prof;
            else w.DefaultsProfiles.Add(prof);
            // The row is reselected through the same case-insensitive match.
            RefreshCombo(name);
            Msg.Info(this, "Import profiles",
                $"Saved \"{name}\": {prof.Summary()}.",
                MessageBoxIcon.Information);
        };
        load.Click += delegate
        {
            // Without a selection there is no index into the list, so the click stops here.
            if (cbo.SelectedIndex < 0) { Msg.Info(this, "Import profiles", "Choose a profile first."); return; }
            // Works only because the combo rows are index-aligned with `DefaultsProfiles`.
            var chosen = w.DefaultsProfiles[cbo.SelectedIndex];
            // ApplyTo writes into the working copy only. FillDefaultsControls then shows those
            // values with the handlers silenced, so nothing is written twice.
            chosen.ApplyTo(w);
            FillDefaultsControls();
            Msg.Info(this, "Import profiles", $"Loaded \"{chosen.Name}\". Save applies it.");
        };
        del.Click += delegate
        {
            // The `||` short-circuits, so the list is indexed only when a row is selected, and the
            // method returns unless the user answers Yes.
            if (cbo.SelectedIndex < 0 || Msg.YesNo(this, "Import profiles",
                $"Delete the profile \"{w.DefaultsProfiles[cbo.SelectedIndex].Name}\"?") != DialogResult.Yes) return;
            // After removal the combo is rebuilt to keep the index alignment, with nothing
            // selected.
            w.DefaultsProfiles.RemoveAt(cbo.SelectedIndex);
            RefreshCombo("");
        };
        ask.CheckedChanged += delegate { w.AskProfileOnImport = ask.Checked; };
    }

    /// <summary>Puts a value in a numeric box, clamped to the box's range.</summary>
    private static void SetNudValue(NumericUpDown box, double value)
    {
        // The double is converted to decimal and clamped. For example, 70000 in a box of 1..65535
        // becomes 65535.
        box.Value = Math.Max(box.Minimum, Math.Min(box.Maximum, (decimal)value));
    }

    #endregion

    #region General tabs

    /// <summary>The Audio engine tab: driver, device and buffer for the show
    /// output, the engine's status line, and the log folder's size and clean-up.
    /// Changes go to the working copy.</summary>
    private void InitAudioEngineTab()
    {
        AppSettings w = _working;
        engCboDriver.Items.Clear();
        // Driver rows follow EngineOrder, so combo row i stands for EngineOrder[i]. Both
        // `selected` and the initial selection below rely on this.
        foreach (var b in EngineOrder) engCboDriver.Items.Add(AudioSystem.BackendName(b));
        SetNudValue(engNudBuffer, w.AudioBufferMs);
        var deviceKeys = new List<string>();      // per list row: "" = the backend's default device

        // "1 log file" or, for any other count, "N log files". The retention figures are fixed
        // wording and are not read from Log.
        Action showLogStats = () =>
        {
            var (count, bytes) = Log.FolderStats();
            engLblLogStats.Text = $"{count} log file{(count == 1 ? "" : "s")}, " +
                $"{FormatBytes(bytes)}. " +
                "Kept automatically: 14 days, " +
                "5 MB a file, 50 MB in all; " +
                "repeated errors are written once.";
        };
        showLogStats();
        engBtnCleanLogs.Click += delegate
        {
            // Cleans only when the returned key is "clean". Cancel or any other result returns.
            if (StageDialog.Ask(this, "Clean up log folder",
                "Delete the old log files?",
                "Every log file except the one being written now is deleted. Logs help find " +
                "the cause of a problem, so keep them if something went wrong recently.",
                DialogTone.Warning,
                new[]
                {
                    new DialogChoice("clean", "Delete them", ChoiceStyle.Danger),
                    new DialogChoice("cancel", "Cancel", ChoiceStyle.Cancel) { IsCancel = true, IsDefault = true }
                }).Key != "clean")
                return;
            var (files, freed) = Log.CleanUpNow();              // a click always cleans, whatever the age
            // The stats are refreshed first and the deletion summary is put in front, giving for
            // example "Deleted 3 files (2.4 MB). 1 log file, …".
            showLogStats();
            engLblLogStats.Text = $"Deleted {files} file{(files == 1 ? "" : "s")} " +
                $"({FormatBytes(freed)}). " + engLblLogStats.Text;
        };

        // The lists filled in below also fire SelectedIndexChanged while being
        // filled; this guard keeps those passes from committing a value.
        bool filling = false;
        // With no driver row selected (index -1), EngineOrder[0] is used.
        Func<AudioBackend> selected = () => EngineOrder[Math.Max(0, engCboDriver.SelectedIndex)];

        // ── Status ────────────────────────────────────────────────────────
        Action showNow = () =>
        {
            AudioOutputBus main = AudioSystem.MainBus;
            // A null main bus is described as classic WaveOut.
            engLblNow.Text = main == null
                ? "WaveOut (classic) — a Windows output for each cue, on the Audio tab's Main output."
                : main.Description;
            // The line turns red when the bus is lost, except on the Dummy backend, which stays
            // cyan.
            engLblNow.ForeColor = main != null && main.IsLost && main.Backend != AudioBackend.Dummy
                ? Color.FromArgb(255, 90, 90) : ToolbarIcons.Cyan;
            // The ASIO panel button works only on a live ASIO main bus.
            engBtnAsio.Enabled = main != null && main.Backend == AudioBackend.Asio && !main.IsLost;
        };

        // ── Devices for the chosen driver ─────────────────────────────────
        Action fillDevices = () =>
        {
            // Clearing, adding and selecting rows below all raise SelectedIndexChanged, and this
            // flag keeps the device handler from storing keys meanwhile.
            filling = true;
            engCboDevice.Items.Clear();
            deviceKeys.Clear();
            switch (selected())
            {
                case AudioBackend.WasapiShared:
                case AudioBackend.WasapiExclusive:
                    // Row 0 is the system default, with the empty key. Each device after it adds a
                    // row and its key at the same index.
                    engCboDevice.Items.Add("Windows default output");
                    deviceKeys.Add("");
                    foreach (var (key, name) in AudioSystem.WasapiDevices())
                    {
                        engCboDevice.Items.Add(name);
                        deviceKeys.Add(key);
                    }
                    break;
                case AudioBackend.Asio:
                    string[] drivers = AudioSystem.AsioDrivers();
                    // With no ASIO drivers, a single placeholder row with an empty key keeps the
                    // list from being empty.
                    if (drivers.Length == 0)
                    {
                        engCboDevice.Items.Add("No ASIO driver installed");
                        deviceKeys.Add("");
                    }
                    else
                    {
                        foreach (string driver in drivers)
                        {
                            // For ASIO the driver name is both the row text and the stored key.
                            engCboDevice.Items.Add(driver);
                            deviceKeys.Add(driver);
                        }
                    }
                    break;
                case AudioBackend.Dummy:
                    engCboDevice.Items.Add("None — the show runs silently");
                    deviceKeys.Add("");
                    break;
                // WaveOut and any other backend land here: the device is chosen on the Audio tab,
                // and the one row has an empty key.
                default:
                    engCboDevice.Items.Add("Set on the Audio tab (Main output)");
                    deviceKeys.Add("");
                    break;
            }

            // A null saved key is treated as "". For WASAPI, "" matches row 0, the Windows
            // default.
            int index = deviceKeys.IndexOf(w.AudioDeviceKey ?? "");
            if (index < 0)
            {
                // A saved key that is not on the list is kept for ASIO and WASAPI by adding a row
                // for it. Other backends fall back to row 0.
                AudioBackend pick = selected();
                if (!string.IsNullOrEmpty(w.AudioDeviceKey) &&
                    (pick == AudioBackend.Asio || pick == AudioBackend.WasapiShared || pick == AudioBackend.WasapiExclusive))
                {
                    // a saved device that isn't connected now stays on the list
                    index = engCboDevice.Items.Add(pick == AudioBackend.Asio ? w.AudioDeviceKey : "Saved device (not connected)");
                    deviceKeys.Add(w.AudioDeviceKey);
                }
                else
                    index = 0;
            }
            // This selection event is ignored while `filling` is set. The driver handler stores
            // the key itself afterwards.
            engCboDevice.SelectedIndex = index;

            AudioBackend now = selected();
            // The device list is disabled for WaveOut and Dummy, and the buffer only applies to
            // the two WASAPI modes.
            engCboDevice.Enabled = now != AudioBackend.WaveOut && now != AudioBackend.Dummy;
            engNudBuffer.Enabled = now == AudioBackend.WasapiShared || now == AudioBackend.WasapiExclusive;
            engLblBufferNote.Enabled = engNudBuffer.Enabled;
            engLblNote.Text = now switch
            {
                AudioBackend.WasapiShared =>
                    "WASAPI shared: modern Windows audio through one mixer. Lower delay than WaveOut; " +
                    "other programs can still play. Plays at the device's Windows sample rate. " +
                    "A good choice for most shows.",
                AudioBackend.WasapiExclusive =>
                    "WASAPI exclusive: VellaVia takes the device for itself (no Windows sounds, no other " +
                    "programs on it) for the lowest delay without ASIO. If it won't open, another program " +
                    "has the device, or turn on 'Allow applications to take exclusive control' in Windows " +
                    "Sound → device properties → Advanced.",
                AudioBackend.Asio =>
                    "ASIO: the pro audio interface's own driver — lowest delay. Buffer size and sample rate " +
                    "are set in the driver's control panel. Only one program can usually use an ASIO driver at a time.",
                AudioBackend.Dummy =>
                    "No audio: for programming a show on a computer without its sound system. Cues run in " +
                    "real time, silently (meters, timers, play next and triggers all work).",
                _ =>
                    "WaveOut (classic): each cue gets its own Windows output, on the Audio tab's Main output. " +
                    "Works with every sound card; about 100 ms delay. Choose WASAPI or ASIO for quicker response."
            };
            // Cleared only at the end, so the selection made above is never taken as a user
            // choice.
            filling = false;
        };

        // Setting this raises SelectedIndexChanged before the handler below is attached, so the
        // saved device key survives. A saved backend not in EngineOrder selects row 0.
        engCboDriver.SelectedIndex = Math.Max(0, Array.IndexOf(EngineOrder, w.AudioBackend));
        fillDevices();
        showNow();

        engCboDriver.SelectedIndexChanged += delegate
        {
            // Moving to another driver drops the old device key. For example, switching to ASIO
            // with drivers A and B gives no match, selects row 0 and then stores "A" below.
            if (w.AudioBackend != selected())
                w.AudioDeviceKey = "";           // another driver: its own device list
            w.AudioBackend = selected();
            fillDevices();
            // Because `filling` suppressed the device handler, the key of the row chosen by
            // fillDevices is stored here.
            if (engCboDevice.SelectedIndex >= 0 && engCboDevice.SelectedIndex < deviceKeys.Count)
                w.AudioDeviceKey = deviceKeys[engCboDevice.SelectedIndex];
        };
        engCboDevice.SelectedIndexChanged += delegate
        {
            // Skips the events raised while fillDevices rebuilds the list.
            if (filling) return;
            // The bounds check guards the lookup of the row's key.
            if (engCboDevice.SelectedIndex >= 0 && engCboDevice.SelectedIndex < deviceKeys.Count)
                w.AudioDeviceKey = deviceKeys[engCboDevice.SelectedIndex];
        };
        engNudBuffer.ValueChanged += delegate { w.AudioBufferMs = (int)Math.Round(engNudBuffer.Value); };
        engBtnAsio.Click += delegate
        {
            // Does nothing when there is no main bus. The status line is refreshed afterwards in
            // either case.
            AudioSystem.MainBus?.ShowAsioControlPanel();
            showNow();
        };
        engLnkLog.LinkClicked += delegate
        {
            try
            {
                // The folder is created first so the shell opens an existing folder. Any exception
                // is ignored.
                Directory.CreateDirectory(Log.Folder);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Log.Folder) { UseShellExecute = true });
            }
            catch { }
        };

        // Both arguments are ignored; any status event only refreshes the status line.
        Action<string, bool> onStatus = (m, p) =>
        {
            // Events that arrive before the window handle exists or after disposal are dropped.
            if (IsDisposed || !IsHandleCreated) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(delegate { if (!IsDisposed) showNow(); }));
                return;    // asynchronous: this handler can run on a playback thread
            }
            showNow();
        };
        // AudioSystem holds this handler until FormClosed removes it, so a closed form is no
        // longer called.
        AudioSystem.StatusChanged += onStatus;
        // Refreshes the status line once a second, whether or not a status event arrives.
        var nowTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        nowTimer.Tick += delegate { if (!IsDisposed) showNow(); };
        nowTimer.Start();
        FormClosed += delegate
        {
            AudioSystem.StatusChanged -= onStatus;
            nowTimer.Stop();
            nowTimer.Dispose();
        };
    }

    /// <summary>Size, in bytes, as KB / MB for the log-file line.</summary>
    private static string FormatBytes(long bytes) =>
        bytes < 1024 * 1024 ? (Math.Max(0L, bytes) / 1024.0).ToString("0") + " KB"
                            : (bytes / 1048576.0).ToString("0.0") + " MB";

    #endregion

    /// <summary>Appended to the Audio engine tab. The checkbox is a straight
    /// Settings toggle, read at the next start (like the engine settings) —
    /// flipping it in a running session only changes what "next start" does.</summary>
    private void AddProtectedPlayback()
    {
        // Converts logical pixels to device pixels for the current DPI.
        int S(int v) => LogicalToDeviceUnits(v);
        // The group starts below the log controls, whichever of them ends lower.
        int groupTop = Math.Max(engLblLogStats.Bottom, engBtnCleanLogs.Bottom) + S(28);
        // A quiet rule above the group, so it doesn't read as more audio setup.
        _enginePage.Controls.Add(new Label
        {
            AutoSize = false, BackColor = Color.FromArgb(64, 66, 78),
            Location = new Point(engLblHead.Left, groupTop - S(14)),
            Size = new Size(engLblRecover.Width, 1), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        });
        // The heading sits at the group's top, aligned with the engine tab heading.
        var head = new Label
        {
            Text = "Protected playback  (Pro and Ultimate)", AutoSize = true, UseMnemonic = false,
            Font = engLblHead.Font, ForeColor = engLblHead.ForeColor,
            Location = new Point(engLblHead.Left, groupTop)
        };
        _enginePage.Controls.Add(head);

        // Bold, in the heading's font family at the driver label's size, and it starts from the
        // working copy's flag.
        var chk = new CheckBox
        {
            Text = "Play the show from a separate playback engine",
            AutoSize = true,
            Font = new Font(engLblHead.Font.FontFamily, engLblDriver.Font.Size, FontStyle.Bold),
            ForeColor = engLblDriver.ForeColor,
            Location = new Point(engLblHead.Left, head.Bottom + S(8)),
            Checked = _working.ProtectedPlayback
        };
        // A null Host counts as not running.
        bool running = Host?.ProtectedPlaybackRunning == true;
        // The suffix is set once when the tab is built: "Running now" when the engine runs,
        // otherwise "On from the next start" if the flag is already set. Toggling the box does not
        // change it.
        var note = new Label
        {
            AutoSize = false, ForeColor = engLblRecover.ForeColor, UseMnemonic = false,
            Location = new Point(engLblHead.Left + S(22), chk.Bottom + S(4)),
            Size = new Size(engLblRecover.Width - S(22), S(96)),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Text = "The cues and quick hits are played by a separate program with no window " +
                   "(\"VellaVia Audio Engine\" in Task Manager). If this window closes or crashes, the sounds that " +
                   "are playing carry on to their end; start VellaVia again and it picks them " +
                   "up where they are. (Automatic follow-ons wait until VellaVia is back.) " +
                   "Previews and the rehearsal window play from here, as before. With ASIO or " +
                   "WASAPI exclusive, the engine has the device: previews and rehearsal then " +
                   "need a separate preview output (Settings → Audio). Changing this takes " +
                   "effect the next time VellaVia starts." +
                   (running ? "   ●  Running now." : _working.ProtectedPlayback ? "   (On from the next start.)" : "")
        };
        // Changes only the working copy; the note says it takes effect at the next start.
        chk.CheckedChanged += delegate { _working.ProtectedPlayback = chk.Checked; };
        if (!Features.ProtectedPlayback) EditionUi.LockInput(chk);   // read-only without the feature
        _enginePage.Controls.Add(chk);
        _enginePage.Controls.Add(note);
        // Lets the page scroll so the added group can be reached when the tab is short.
        _enginePage.AutoScroll = true;
    }
}
