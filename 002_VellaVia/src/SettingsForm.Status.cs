namespace VellaVia;

public partial class SettingsForm : Form
{
    /// <summary>Unticking a receiver turns its group off.</summary>
    private void UpdateEnabledStates() {
        // SelectedIndex is -1 when nothing is selected. Clamping to 0 makes the cast land on the
        // first source instead of an undefined enum value.
        var src = (TimecodeSource)Math.Max(0, cboTcSource.SelectedIndex);
        cboMtcIn.Enabled = src == TimecodeSource.MidiMtc;
        cboLtcIn.Enabled = src == TimecodeSource.Ltc;
        cboLtcChannel.Enabled = src == TimecodeSource.Ltc;

        nudOscPort.Enabled = chkOscEnabled.Checked;
        cboOscBind.Enabled = chkOscEnabled.Checked;

        bool outOn = chkOscOutEnabled.Checked;
        txtOscOutHost.Enabled = outOn;
        nudOscOutPort.Enabled = outOn;
        cboOscOutFormat.Enabled = outOn;
        // The prefix is only used by Named paths, so it's greyed out otherwise.
        txtOscOutPrefix.Enabled = outOn && cboOscOutFormat.SelectedIndex != (int)OscOutputFormat.SplitAddress;
        nudOscOutRate.Enabled = outOn;
        btnOscOutTest.Enabled = outOn;

        bool artOn = chkArtNetEnabled.Checked;
        cboArtNetBind.Enabled = artOn;
        nudArtNetNet.Enabled = artOn;
        nudArtNetSubnet.Enabled = artOn;
        nudArtNetUniverse.Enabled = artOn;
        int port = ArtNetReceiver.PortAddress(
            (int)Math.Round(nudArtNetNet.Value), (int)Math.Round(nudArtNetSubnet.Value),
            (int)Math.Round(nudArtNetUniverse.Value));
        // Refreshed even while Art-Net is off, so the net/subnet/universe fields always show the
        // address they make.
        lblArtNetPort.Text = $"= {ArtNetReceiver.DescribePortAddress(port)}   (port-address {port})";
    }

    /// <summary>
    /// A device setting changed. Apply it straight away and refresh the readouts, so the device
    /// can be put into Live mode without closing the window. OK only stores what is left.
    /// </summary>
    private void Live_Changed(object? sender, EventArgs e) {
        // Skips events raised while controls are being filled or the form is still being built.
        // Otherwise half-loaded values would be applied to the devices.
        if (_filling || _working == null || !_constructed) return;
        UpdateEnabledStates();
        ReadToWorking();
        // Apply has already pushed _working live, so the running state may differ from the saved
        // settings even if the user later sets every control back. This flag makes CommitSettings
        // save and apply instead of taking its "nothing changed" shortcut.
        _liveApplied = true;
        ShowProblems(_apply(_working));
        UpdateLayoutInfo();
        // The source may have changed, so the old reading is cleared. Timecode_Received overwrites
        // this when a frame arrives.
        lblTcMonitor.Text = "Waiting for timecode…";
        ShowStatus();
    }

    private void ShowProblems(List<string> problems) =>
        lblProblems.Text = string.Join("\r\n", problems);

    private void ShowStatus() {
        // Listening and ticked are not the same: a failed socket leaves this tab unable to receive.
        lblOscMonitor.Text = _osc.IsListening
            ? "Listening on " + _osc.ListeningOn + " — waiting for messages…"
            : "OSC is off";
        UpdateConnectInfo();
        UpdateOutputHelp();
        // Nothing to refresh every tick: MIDI (Midi_MessageSeen), OSC (Osc_MessageReceived)
        // and timecode (Timecode_Received) update their own labels when a message arrives.
    }

    private void UpdateOutputHelp() {
        if (chkOscOutLive.Checked) { ShowLiveValues(); return; }
        // Anything other than SplitAddress, including no selection, is treated as Named.
        OscOutputFormat fmt = cboOscOutFormat.SelectedIndex == (int)OscOutputFormat.SplitAddress
            ? OscOutputFormat.SplitAddress : OscOutputFormat.CompanionCustomVariable;
        // The cleaned prefix is passed in so the help shows the address as it will be sent.
        txtOscOutHelp.Text = PlaybackStatus.Describe(fmt, AppSettings.CleanPrefix(txtOscOutPrefix.Text));
    }

    private void txtOscOutPrefix_TextChanged(object? sender, EventArgs e) {
        if (_working != null) UpdateOutputHelp();
    }

    /// <summary>Send straight away, without waiting for the tick.</summary>
    private void btnOscOutTest_Click(object? sender, EventArgs e) {
        ReadToWorking();
        _liveApplied = true;
        ShowProblems(_apply(_working));
        // The send comes after _apply so it goes to the address just typed, not the previous one.
        _sendNow();
        ShowStatus();
    }

    /// <summary>Addresses another computer can send to.</summary>
    private void UpdateConnectInfo() {
        var ips = OscServer.ConnectTargets((int)Math.Round(nudOscPort.Value), SelectedName(cboOscBind));
        txtOscConnect.Text = ips.Count == 0
            ? "No network connection — connect this PC to a network"
            : string.Join("     ", ips);
        lblOscIps.Text = "SEND OSC TO THIS PC  (" + Environment.MachineName + ", UDP)"
                         + (chkOscEnabled.Checked ? "" : "   —   OSC IS OFF: TICK \"RECEIVE OSC\"");
        btnCopyOsc.Enabled = ips.Count > 0;
    }

    private void btnCopyOsc_Click(object? sender, EventArgs e) {
        var ips = OscServer.ConnectTargets((int)Math.Round(nudOscPort.Value), SelectedName(cboOscBind));
        if (ips.Count == 0) return;
        // Clipboard.SetText can throw when another program holds the clipboard. The copy is then
        // just skipped.
        try { Clipboard.SetText(string.Join(Environment.NewLine, ips)); btnCopyOsc.Text = "Copied ✓"; }
        catch { /* nothing to do */ }
    }

    private void Refresh_Click(object? sender, EventArgs e) {
        // The current choices are stored in _working before the lists are rebuilt.
        ReadToWorking();
        FillDeviceLists();
    }

    private void Midi_MessageSeen(string text) => lblMidiMonitor.Text = text;
    private void Osc_MessageReceived(OscMessage msg) =>
        lblOscMonitor.Text = $"{msg}   (from {msg.From})";
    private void Timecode_Received(TimecodeValue tc, bool continuous) =>
        lblTcMonitor.Text = $"{tc}   {_tc.SourceName} {tc.RateText}";

    private void tmrMeter_Tick(object? sender, EventArgs e) {
        float now = _ltc.IsRunning ? _ltc.TakePeak() : 0f;
        // Peak hold with decay: a new peak shows at once, and otherwise the bar falls to 85% each
        // tick. For example, 1.0 → 0.85 → 0.72 → 0.61.
        _meter = Math.Max(now, _meter * 0.85f);
        // Clamped because a peak above 1.0 would push past 100, and ProgressBar.Value throws
        // outside its Minimum..Maximum.
        int pct = Math.Max(0, Math.Min(100, (int)Math.Round(_meter * 100f)));
        pbLtcLevel.Value = pct;

        string t = _oscOut.IsActive
            ? $"→ {_oscOut.Destination}   ·   {_oscOut.SentCount} sent   ·   last: {_oscOut.LastSent}"
            : (chkOscOutEnabled.Checked ? "Not sending — check the address above" : "Output is off");
        // The text is only written when it differs, so the label doesn't repaint on every tick.
        if (lblOscOutStatus.Text != t) lblOscOutStatus.Text = t;

        // Only read the sender's live values while they are on screen, and at about 4/second.
        if (chkOscOutLive.Checked
            && (DateTime.Now - _lastLiveRefresh).TotalMilliseconds >= 250) {
            _lastLiveRefresh = DateTime.Now;
            ShowLiveValues();
        }

        UpdateDmxMonitor();
        // The monitor tab's grid, rate and poll only run while that tab is showing.
        if (ReferenceEquals(tabs.SelectedTab, tabDmx)) UpdateDmxMonitorTab();

        // A timecode that has stopped changing is worth saying so — otherwise a frozen display
        // is indistinguishable from a rig that is running.
        if (_tc.HasTimecode && !_tc.IsRunning && !lblTcMonitor.Text.EndsWith("(stopped)"))
            lblTcMonitor.Text += "   (stopped)";
    }

    /// <summary>The output box in live mode: the last value sent to each address.</summary>
    private void ShowLiveValues() {
        var values = _oscOut.SnapshotValues();
        var sb = new System.Text.StringBuilder();
        if (values.Count == 0) {
            sb.Append(_oscOut.IsActive
                ? "Nothing sent yet — press \"Send now\"."
                : "The output is off, so nothing is being sent.");
        } else {
            sb.AppendLine($"LIVE — the last value sent to each address ({_oscOut.Destination}):");
            sb.AppendLine();
            // The address column is the longest key plus 2, capped at 48. For example, a
            // 20-character key gives 22, while longer keys push their value along. Max is safe
            // because Count > 0 here.
            int width = Math.Min(48, values.Max(kv => kv.Key.Length) + 2);
            foreach (var kv in values) sb.AppendLine($"{kv.Key.PadRight(width)}{kv.Value}");
        }
        string text = sb.ToString();
        if (txtOscOutHelp.Text != text) txtOscOutHelp.Text = text;
    }

    private void chkOscOutLive_CheckedChanged(object? sender, EventArgs e) {
        if (chkOscOutLive.Checked) ShowLiveValues(); else UpdateOutputHelp();
    }

    private void UpdateDmxMonitor() {
        string? status = null;
        if (!_artNet.IsListening)
            status = chkArtNetEnabled.Checked ? "Not listening — see the message below" : "Art-Net is off";
        else if (_artNet.HasData && _artNet.SecondsSinceFrame < 3)
            status = $"Receiving from {_artNet.LastSource}  ·  {_artNet.FramesPerSecond} frames/s";
        else {
            int seen = _artNet.OtherUniverseSeen;
            status = "Listening on " + _artNet.ListeningOn + " — no DMX for this universe"
                     + (seen >= 0 ? "  (seeing universe " + ArtNetReceiver.DescribePortAddress(seen) + ")"
                        : _artNet.PacketCount > 0 ? "" : "  (no Art-Net at all yet)");
        }
        if (lblDmxMonitor.Text != status) lblDmxMonitor.Text = status;

        ShowChannelLevel(lblDmxMasterNow, (int)Math.Round(nudDmxMaster.Value));
        ShowChannelLevel(lblDmxTransitionNow, (int)Math.Round(nudDmxTransition.Value));
        ShowChannelLevel(lblDmxDimNow, (int)Math.Round(nudDmxDim.Value));
    }

    private void ShowChannelLevel(Label target, int channel) {
        // A channel of 0 or less means "not assigned", and the label is blank.
        string text = channel <= 0 || !_artNet.HasData ? "" : "now " + DmxMap.LevelText(_artNet.Level(channel));
        if (target.Text != text) target.Text = text;
    }

    private void ShowYouTubeStatus() {
        lblYtStatus.Text = _working.YouTubeSignedIn
            ? "Signed in to YouTube — YouTube cues play with this account."
            : "Not signed in — YouTube cues may show ads. Click YouTube account… to sign in.";
        lblYtStatus.ForeColor = _working.YouTubeSignedIn ? Theme.TcRunning : Theme.TextDim;
    }

    private void btnYtAccount_Click(object? sender, EventArgs e) {
        using var f = new YouTubeAccountForm();
        f.ShowDialog(this);
        // SignedIn is taken whatever way the dialog closed, so signing out inside it also
        // registers.
        _working.YouTubeSignedIn = f.SignedIn;
        ShowYouTubeStatus();
    }

    private void btnYtShowPlayer_Click(object? sender, EventArgs e) => _showYouTube?.Invoke();

    private void ShowFfmpegStatus() {
        string given = txtFfmpeg.Text.Trim();
        string? found = null;
        if (given.Length > 0) {
            // A typed location: the file itself, or a folder holding it.
            if (File.Exists(given)) found = given;
            else if (File.Exists(Path.Combine(given, "ffmpeg.exe"))) found = Path.Combine(given, "ffmpeg.exe");
        } else {
            found = MediaImport.FindFfmpeg();
        }
        lblFfmpegStatus.Text = found != null ? "Found: " + found
            : given.Length > 0 ? "Not found at that location."
            : "Not found (that's fine — most mp4 and mov files don't need it).";
        lblFfmpegStatus.ForeColor = found != null ? Theme.TcRunning : Theme.TextDim;
    }

    private void txtFfmpeg_TextChanged(object? sender, EventArgs e) {
        if (_working == null) return;   // the dialog is still being built
        ShowFfmpegStatus();
    }

    private void ShowMediaFolderNote() {
        string folder = txtMediaFolder.Text.Trim();
        lblMediaFolderNote.Text = folder.Length == 0
            ? "Empty: audio from a video goes in a \"VellaVia audio\" folder next to the video; exports go to Documents\\VellaVia exports."
            : "Audio from videos and exported cues are saved here. Videos already converted keep their existing audio files.";
    }

    private void txtMediaFolder_TextChanged(object? sender, EventArgs e) {
        if (_working == null) return;   // the dialog is still being built
        ShowMediaFolderNote();
    }

    private void btnMediaFolderBrowse_Click(object? sender, EventArgs e) {
        // Preset only when the folder exists, so the dialog doesn't open on a missing path.
        if (txtMediaFolder.Text.Trim().Length > 0 && Directory.Exists(txtMediaFolder.Text.Trim()))
            dlgMediaFolder.SelectedPath = txtMediaFolder.Text.Trim();
        if (dlgMediaFolder.ShowDialog(this) == DialogResult.OK)
            txtMediaFolder.Text = dlgMediaFolder.SelectedPath;
    }

    private void btnFfmpegBrowse_Click(object? sender, EventArgs e) {
        if (dlgFfmpeg.ShowDialog(this) == DialogResult.OK) txtFfmpeg.Text = dlgFfmpeg.FileName;
    }

    // ---------------------------------------------------------------- the DMX monitor tab

    /// <summary>Show <b>my</b> ArtNet-DMX-Input universe, on whatever net/subnet/universe it is.</summary>
    private void ShowMyUniverse() {
        nudMonNet.Value = (int)Math.Round(nudArtNetNet.Value);
        // The index is used as the subnet value, so the strip items must run from 0 upward in
        // order.
        stripSubnet.SelectedIndex = (int)Math.Round(nudArtNetSubnet.Value);
        stripUniverse.SelectedIndex = (int)Math.Round(nudArtNetUniverse.Value);
        // Called directly so the rate and history reset even when the values were already the same
        // and no change event fires.
        MonitorUniverseChanged(null, EventArgs.Empty);
    }

    private void btnMonMine_Click(object? sender, EventArgs e) => ShowMyUniverse();

    private void MonitorUniverseChanged(object? sender, EventArgs e) {
        // A new universe has no packets of its own — start the rate and graph again.
        _monLastPackets = -1;
        _monRate = 0;
        histDmx.Clear();
    }

    /// <summary>Picking a channel clears the history: each one's trace is its own.</summary>
    private void gridDmx_ChannelSelected(object? sender, EventArgs e) => histDmx.Clear();

    private void UpdateDmxMonitorTab() {
        // What is on screen is what can be checked: the universe being shown only.
        int shown = ArtNetReceiver.PortAddress(
            (int)Math.Round(nudMonNet.Value), stripSubnet.SelectedIndex, stripUniverse.SelectedIndex);

        long packets = 0;
        string? sender = null;
        bool got = _artNet.IsListening
                   && _artNet.MonitorSnapshot(shown, _monLevels, out packets, out sender);
        // Zeroed when nothing came for this universe, so the grid doesn't keep showing the last
        // levels received.
        if (!got) Array.Clear(_monLevels, 0, _monLevels.Length);
        gridDmx.SetLevels(_monLevels);
        // One sample each tick, of whichever channel is selected.
        histDmx.AddSample(gridDmx.Level(gridDmx.SelectedChannel));

        // Rate: the packets counted for this universe over the last second.
        DateTime now = DateTime.Now;
        // A count below the last one means the counter restarted, and no baseline means a fresh
        // universe. Either way, take a new baseline rather than show a negative or stale rate.
        if (_monLastPackets < 0 || packets < _monLastPackets) {
            _monLastPackets = packets;
            _monRateAt = now;
        } else if ((now - _monRateAt).TotalMilliseconds >= 1000) {
            // The rate is worked out only once at least a second has passed, scaled to one second.
            // For example, 88 packets over 1100 ms gives 80 packets/sec.
            _monRate = (int)Math.Round((packets - _monLastPackets)
                                       * 1000.0 / (now - _monRateAt).TotalMilliseconds);
            _monLastPackets = packets;
            _monRateAt = now;
        }

        // Ask the network once in a while, so the source node's name stays up to date.
        if (_artNet.IsListening && (now - _monLastPoll).TotalSeconds >= 3) {
            _monLastPoll = now;
            _artNet.SendPoll();
        }

        string source;
        if (!_artNet.IsListening)
            source = "Art-Net is off — turn it on in the Art-Net DMX tab";
        else if (!got)
            source = $"Source node:  —   (nothing received for universe {ArtNetReceiver.DescribePortAddress(shown)})";
        else {
            string name = _artNet.NodeName(sender);
            source = "Source node:  " + (name.Length > 0 ? name + "   " : "") + sender;
        }
        SetText(lblMonSource, source);
        SetText(lblMonRate, got ? $"Rate:  {_monRate} packets/sec" : "Rate:  0 packets/sec");

        int hover = gridDmx.HoverChannel, selected = gridDmx.SelectedChannel;
        SetText(lblMonHover, hover > 0 ? $"Channel {hover} = {DmxMap.LevelText(gridDmx.Level(hover))}" : "");
        SetText(lblMonHistory, $"History for channel {selected}:   {DmxMap.LevelText(gridDmx.Level(selected))}");
    }

    private void dmxLnkHelp_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
        => StageMessageBox.Show(this, DmxHelp, "Art-Net DMX", MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>Only write when the text changed.</summary>
    private static void SetText(Label target, string text) {
        if (target.Text != text) target.Text = text;
    }

    // ---------------------------------------------------------------- the tabs, grouped

    /// <summary>The tabs stack in this many rows.</summary>
    private const int PerRow = 2;

    /// <summary>The edition a tab needs, or null if every edition has it.</summary>
    private Edition? TabEdition(TabPage page) =>
        ReferenceEquals(page, _scoPage) || ReferenceEquals(page, _backupPage) ? Edition.Ultimate :
        ReferenceEquals(page, tabDmx) || ReferenceEquals(page, tabTimecode) ? Edition.Pro : null;

    private void ArrangeTabs() {
        int n = tabs.TabPages.Count;
        int rows = Math.Min(PerRow, n);
        // Despite the name, this is the number of tabs in each row. The width splits the client
        // area between them. For example, 9 tabs give 5 per row, and a 800 px client gives (800 -
        // 8) / 5 - 1 = 157 px, never below 80 logical units.
        int rowsNeeded = (n + PerRow - 1) / PerRow;
        int width = Math.Max(LogicalToDeviceUnits(80),
                             (tabs.ClientSize.Width - LogicalToDeviceUnits(8)) / rowsNeeded - 1);
        tabs.Multiline = true;
        tabs.ItemSize = new Size(width, tabs.ItemSize.Height);
        // The window grows by one tab height for each extra row, plus 2, so the second row doesn't
        // eat into the pages. Every call grows it again, so this must run once.
        ClientSize = new Size(ClientSize.Width, ClientSize.Height + (rows - 1) * tabs.ItemSize.Height + 2);

        // Every page scrolls on its own, so a small window never drags a page off the right edge.
        foreach (TabPage page in tabs.TabPages) page.AutoScroll = true;
    }

    /// <summary>Colour the tabs that need a higher edition, and the selected one.</summary>
    private void tabs_DrawItem(object? sender, DrawItemEventArgs e) {
        TabPage page = tabs.TabPages[e.Index];
        bool selected = e.Index == tabs.SelectedIndex;
        using (var back = new SolidBrush(selected ? Color.FromArgb(34, 34, 40) : Color.FromArgb(24, 24, 28)))
            e.Graphics.FillRectangle(back, e.Bounds);

        Edition? edition = TabEdition(page);
        Color text = selected ? Theme.TextBright : Theme.TextDim;
        if (edition != null) {
            Color c = edition == Edition.Ultimate ? UltimateColor : ProColor;
            // Tabs that aren't selected use the edition colour at three quarters strength, e.g.
            // (200,160,40) → (150,120,30). Their bar is drawn at alpha 120.
            text = selected ? c : Color.FromArgb(c.R * 3 / 4, c.G * 3 / 4, c.B * 3 / 4);
            using var bar = new SolidBrush(selected ? c : Color.FromArgb(120, c));
            e.Graphics.FillRectangle(bar, e.Bounds.Left + 6, e.Bounds.Bottom - 3,
                                     e.Bounds.Width - 12, 2);
        }
        TextRenderer.DrawText(e.Graphics, page.Text, Font, e.Bounds, text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    // ---------------------------------------------------------------- the keys tab

    private void InitKeysTab() {
        _chkDisableMute.Checked = _working.DisableMute;
        FillFixedKeys();
        AddPlayheadKeys();
    }

    /// <summary>The two playhead keys, as a group of their own so the list up top can stay tidy.</summary>
    private void AddPlayheadKeys() {
        // S converts logical units to device pixels for the current DPI.
        Func<int, int> S = LogicalToDeviceUnits;

        var grp = new GroupBox {
            Text = "PLAYHEAD KEYS   <  and  >   (Shift+,  and  Shift+.)",
            ForeColor = grpGo.ForeColor, Font = grpGo.Font,
            Location = new Point(grpGo.Right + S(20), grpGo.Top),
            Size = new Size(S(594), S(166))
        };
        var optScrub = new RadioButton { Text = "Scrub: move the playhead in small steps (hold the key to glide)",
                                         AutoSize = true, Location = new Point(S(16), S(28)),
                                         ForeColor = grpGo.ForeColor };
        var optJump = new RadioButton { Text = "Jump", AutoSize = true,
                                        Location = new Point(S(16), S(60)), ForeColor = grpGo.ForeColor };
        var nud = new NumericUpDown {
            DecimalPlaces = 1, Increment = 0.5m, Minimum = 0.1m, Maximum = 600m,
            BackColor = nudPanic.BackColor, ForeColor = nudPanic.ForeColor,
            Size = new Size(S(80), nudPanic.Height)
        };
        var lbl = new Label { Text = "seconds back or forward a press", AutoSize = true,
                              ForeColor = grpGo.ForeColor };
        var note = new Label { Text = "In the cue editor and the rehearsal window. Click or drag the "
                                      + "waveform to move the playhead too.", AutoSize = false,
                               Location = new Point(S(16), S(100)), Size = new Size(S(560), S(54)),
                               ForeColor = Theme.TextDim };
        grp.Controls.AddRange(new Control[] { optScrub, optJump, nud, lbl, note });
        tabKeys.Controls.Add(grp);

        // Beside the Jump radio, lined up with its top.
        nud.Location = new Point(optJump.Left + optJump.PreferredSize.Width + S(10), optJump.Top - S(2));
        lbl.Location = new Point(nud.Right + S(8), optJump.Top + S(1));

        // Any stored mode other than Jump shows as Scrub, so exactly one radio is always checked.
        optScrub.Checked = _working.PlayheadKeysMode != (int)PlayheadKeysMode.Jump;
        optJump.Checked = _working.PlayheadKeysMode == (int)PlayheadKeysMode.Jump;
        // NumericUpDown.Value throws outside Minimum..Maximum, so a stored value is clamped into
        // 0.1..600 first.
        nud.Value = (decimal)Math.Max(0.1, Math.Min(600, _working.PlayheadJumpSec));
        nud.Enabled = optJump.Checked;

        // This writes straight into _working, with no Read step. Switching radios raises
        // CheckedChanged on both buttons, so it runs twice, with the same result.
        EventHandler changed = (_, _) => {
            _working.PlayheadKeysMode = optJump.Checked ? (int)PlayheadKeysMode.Jump
                                                        : (int)PlayheadKeysMode.Scrub;
            _working.PlayheadJumpSec = (double)nud.Value;
            nud.Enabled = optJump.Checked;
        };
        optScrub.CheckedChanged += changed;
        optJump.CheckedChanged += changed;
        nud.ValueChanged += changed;
    }

    /// <summary>The fixed keys, with the key itself in colour.</summary>
    private void FillFixedKeys() {
        lblFixedKeys.AutoSize = false;
        lblFixedKeys.Text =
"FIXED KEYS\r\n" +
"Esc\tSTOP everything (fades over the transition time; press again to cut)\r\n" +
"Shift+Esc\tPANIC — fade everything out over the panic time above\r\n" +
"D\tDIM on / off\r\n" +
"F4\tSettings\r\n" +
"F12\tScript View, and back to the main screen (Ultimate)\r\n" +
"Scroll Lock\tLock the console\r\n" +
"Ctrl+A\tSelect all cues\r\n" +
"Ctrl+N / O / S\tNew / open / save the show   ·   Ctrl+Shift+S  save as\r\n" +
"Ctrl+Z / Ctrl+Y\tUndo / redo\r\n" +
"Ctrl+F\tFind in the script (Script View)\r\n" +
"Numpad 0\tScript scrolling on / off: Follow or Auto-scroll, whichever was chosen last (Script View)\r\n" +
"Numpad *  /\tAuto-scroll faster / slower, 5% a press (Script View, while Auto-scroll is on)";
        lblFixedKeys.Paint += PaintFixedKeys;
    }

    private void PaintFixedKeys(object? sender, PaintEventArgs e) {
        var lbl = (Label)sender!;
        // Clearing with the parent's colour paints over the label's own text drawing. The Text
        // property only serves as data here.
        e.Graphics.Clear(lbl.Parent!.BackColor);
        int lineH = TextRenderer.MeasureText("Ag", lbl.Font).Height + LogicalToDeviceUnits(3);
        // Descriptions start at 140 logical units, so a longer key runs into its text.
        int textX = LogicalToDeviceUnits(140);
        int y = 0;
        foreach (string line in lbl.Text.Split(new[] { "\r\n" }, StringSplitOptions.None)) {
            // A line with no tab is a heading. Otherwise the key goes left and the description
            // goes at textX. Anything after a second tab is not drawn.
            string[] parts = line.Split('\t');
            if (parts.Length == 1) {
                using var head = new Font(lbl.Font.FontFamily, 8.5f, FontStyle.Bold);
                TextRenderer.DrawText(e.Graphics, parts[0], head, new Point(0, y + LogicalToDeviceUnits(2)),
                                      Color.FromArgb(140, 140, 152), TextFormatFlags.NoPrefix);
            } else {
                using var key = new Font(lbl.Font, FontStyle.Bold);
                TextRenderer.DrawText(e.Graphics, parts[0], key, new Point(0, y), ToolbarIcons.Cyan,
                                      TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(e.Graphics, parts[1], lbl.Font, new Point(textX, y), lbl.ForeColor,
                                      TextFormatFlags.NoPrefix);
            }
            y += lineH;
        }
    }

    private void btnOK_Click(object? sender, EventArgs e) {
        if (!CommitSettings()) return;             // no GO key rule: leave the window open
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// A drop-down list is only as wide as its combo box, so long items are cut off.
    /// Widen each list to its longest item when it drops.
    /// </summary>
    private void WidenComboBoxes() {
        Action<Control>? fit = null;
        fit = parent => {
            foreach (Control child in parent.Controls) {
                // The handler is attached once to each combo that exists now. Combos added later
                // get none, and a second call would attach a second handler.
                if (child is ComboBox combo) combo.DropDown += (_, _) => {
                    int width = combo.Width;
                    foreach (object item in combo.Items)
                        width = Math.Max(width, TextRenderer.MeasureText(combo.GetItemText(item), combo.Font).Width
                                                + LogicalToDeviceUnits(24));
                    combo.DropDownWidth = Math.Min(width, LogicalToDeviceUnits(900));
                };
                if (child.HasChildren) fit!(child);
            }
        };
        fit(this);
    }

    /// <summary>
    /// Put everything on screen now and keep the window open, so a test can be run straight away
    /// (for example into a console's Live mode).
    /// </summary>
    private void btnApply_Click(object? sender, EventArgs e) {
        if (!CommitSettings()) return;             // a GO key must be ticked first
        btnApply.Text = "Applied ✓";
        var t = new System.Windows.Forms.Timer { Interval = 1500 };
        // The timer disposes itself on its first tick. The IsDisposed check covers the form
        // closing within the 1.5 seconds.
        t.Tick += (_, _) => { t.Dispose(); if (!btnApply.IsDisposed) btnApply.Text = "Apply"; };
        t.Start();
    }

    /// <returns>false if the settings should not be accepted yet (a GO key must be chosen).</returns>
    private bool CommitSettings() {
        // Touch the two Value properties so a direct edit that has not committed yet is read first.
        _ = nudPanic.Value + nudOscPort.Value;
        ReadToWorking();

        // Closing with every GO key off would silently lose the space-bar GO, so don't allow it.
        if (!_working.GoSpace && !_working.GoEnter && !_working.GoNumpadEnter && !_working.GoNumpadPlus) {
            tabs.SelectedTab = tabKeys;
            StageMessageBox.Show(this, "Tick at least one GO key.", "Settings",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // Nothing changed: don't rewrite the file or restart every link.
        if (!_liveApplied && _working.SameAs(_original)) return true;

        // Copy the working settings over, save them, then apply them.
        _settings.CopyFrom(_working);
        _settings.Save();

        // _settings, the saved copy, is applied, so what runs matches the file.
        var problems = _apply(_settings);
        _liveApplied = false;
        // From here on, "unchanged" is judged against what was just committed.
        _original.CopyFrom(_settings);
        // The PIN may have been adjusted — show the one in use.
        if (_settings.WebRemotePin != _working.WebRemotePin) _working.WebRemotePin = _settings.WebRemotePin;
        if (problems is { Count: > 0 }) {
            StageMessageBox.Show(this, "Settings applied.\r\n\r\n" + string.Join("\r\n\r\n", problems),
                                 "Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        return true;
    }
}
