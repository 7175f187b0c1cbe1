/*
 * Lays out the e-mail, remote, keys, MIDI and OSC settings pages.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace VellaVia;

public partial class SettingsForm
{
    private void InitializeComponentPart3()
    {
        ComponentResourceManager resources = new ComponentResourceManager(typeof(SettingsForm));

        // ----- E-mail -----
        emlTxtUser.Size = new(376, 24); emlTxtUser.TabIndex = 10;
        emlLblPassword.AutoSize = true; emlLblPassword.ForeColor = Color.FromArgb(235, 235, 240);
        emlLblPassword.Location = new(16, 203); emlLblPassword.Name = "emlLblPassword"; emlLblPassword.Size = new(64, 17);
        emlLblPassword.TabIndex = 11; emlLblPassword.Text = "Password"; emlLblPassword.UseMnemonic = false;
        emlTxtPassword.BackColor = Color.FromArgb(44, 44, 52); emlTxtPassword.BorderStyle = BorderStyle.FixedSingle;
        emlTxtPassword.ForeColor = emlLblPassword.ForeColor;
        emlTxtPassword.Location = new(170, 200); emlTxtPassword.Name = "emlTxtPassword"; emlTxtPassword.Size = new(376, 24);
        emlTxtPassword.TabIndex = 12; emlTxtPassword.UseSystemPasswordChar = true;
        emlLblFrom.AutoSize = true; emlLblFrom.ForeColor = emlLblPassword.ForeColor;
        emlLblFrom.Location = new(16, 239); emlLblFrom.Name = "emlLblFrom"; emlLblFrom.Size = new(98, 17);
        emlLblFrom.TabIndex = 13; emlLblFrom.Text = "Send as (name)"; emlLblFrom.UseMnemonic = false;
        emlTxtFrom.BackColor = Color.FromArgb(44, 44, 52); emlTxtFrom.BorderStyle = BorderStyle.FixedSingle;
        emlTxtFrom.ForeColor = emlLblPassword.ForeColor;
        emlTxtFrom.Location = new(170, 236); emlTxtFrom.Name = "emlTxtFrom"; emlTxtFrom.Size = new(240, 24);
        emlTxtFrom.TabIndex = 14;
        emlLblTo.AutoSize = true; emlLblTo.ForeColor = emlLblPassword.ForeColor;
        emlLblTo.Location = new(16, 275); emlLblTo.Name = "emlLblTo"; emlLblTo.Size = new(110, 17);
        emlLblTo.TabIndex = 15; emlLblTo.Text = "Send the times to"; emlLblTo.UseMnemonic = false;
        emlTxtTo.BackColor = Color.FromArgb(44, 44, 52); emlTxtTo.BorderStyle = BorderStyle.FixedSingle;
        emlTxtTo.ForeColor = emlLblPassword.ForeColor;
        emlTxtTo.Location = new(170, 272); emlTxtTo.Name = "emlTxtTo"; emlTxtTo.Size = new(560, 24);
        emlTxtTo.TabIndex = 16;
        emlLblToNote.AutoSize = true; emlLblToNote.ForeColor = Color.FromArgb(140, 140, 152);
        emlLblToNote.Location = new(740, 275); emlLblToNote.Name = "emlLblToNote"; emlLblToNote.Size = new(358, 17);
        emlLblToNote.TabIndex = 17; emlLblToNote.Text = "commas between addresses; can be changed when sending";
        emlLblToNote.UseMnemonic = false;
        _btnMailTest.BackColor = Color.FromArgb(60, 60, 70); _btnMailTest.FlatAppearance.BorderSize = 0;
        _btnMailTest.FlatStyle = FlatStyle.Flat; _btnMailTest.ForeColor = emlLblPassword.ForeColor;
        _btnMailTest.Location = new(16, 316); _btnMailTest.Name = "_btnMailTest"; _btnMailTest.Size = new(200, 32);
        _btnMailTest.TabIndex = 18; _btnMailTest.Text = "Send a test email";
        _btnMailTest.UseVisualStyleBackColor = false;
        _lblMailNote.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _lblMailNote.ForeColor = Color.FromArgb(140, 140, 152);
        _lblMailNote.Location = new(16, 362); _lblMailNote.Name = "_lblMailNote"; _lblMailNote.Size = new(1168, 70);
        _lblMailNote.TabIndex = 19; _lblMailNote.UseMnemonic = false;

        // ----- Remote -----
        _remotePage.BackColor = Color.FromArgb(34, 34, 40);
        _remotePage.Controls.Add(remLblHead); _remotePage.Controls.Add(remLblIntro);
        _remotePage.Controls.Add(remChkOn); _remotePage.Controls.Add(remLblPort);
        _remotePage.Controls.Add(remNudPort); _remotePage.Controls.Add(remLblPin);
        _remotePage.Controls.Add(remTxtPin); _remotePage.Controls.Add(remBtnNewPin);
        _remotePage.Controls.Add(remLblPinNote); _remotePage.Controls.Add(remLblOpen);
        _remotePage.Controls.Add(_lblRemoteUrls); _remotePage.Controls.Add(remLnkTest);
        _remotePage.Location = new(4, 32); _remotePage.Name = "_remotePage"; _remotePage.Size = new(1365, 657);
        _remotePage.TabIndex = 5; _remotePage.Text = "Remote";

        remLblHead.AutoSize = true; remLblHead.Font = new("Segoe UI", 10F, FontStyle.Bold);
        remLblHead.ForeColor = Color.FromArgb(235, 235, 240); remLblHead.Location = new(16, 14); remLblHead.Name = "remLblHead"; remLblHead.Size = new(414, 19);
        remLblHead.TabIndex = 0; remLblHead.Text = "Web remote: run cues and rehearsals from a phone or tablet"; remLblHead.UseMnemonic = false;
        remLblIntro.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        remLblIntro.ForeColor = Color.FromArgb(140, 140, 152); remLblIntro.Location = new(16, 40); remLblIntro.Name = "remLblIntro";
        remLblIntro.Size = new(1168, 58); remLblIntro.TabIndex = 1;
        remLblIntro.Text = resources.GetString("remLblIntro.Text");
        remLblIntro.UseMnemonic = false;

        remChkOn.AutoSize = true; remChkOn.Font = new("Segoe UI", 10F, FontStyle.Bold);
        remChkOn.ForeColor = Color.FromArgb(235, 235, 240); remChkOn.Location = new(16, 108); remChkOn.Name = "remChkOn"; remChkOn.Size = new(188, 23);
        remChkOn.TabIndex = 2; remChkOn.Text = "Turn on the web remote"; remChkOn.UseVisualStyleBackColor = true;
        remLblPort.AutoSize = true; remLblPort.ForeColor = Color.FromArgb(235, 235, 240);
        remLblPort.Location = new(16, 147); remLblPort.Name = "remLblPort"; remLblPort.Size = new(32, 17);
        remLblPort.TabIndex = 3; remLblPort.Text = "Port"; remLblPort.UseMnemonic = false;
        remNudPort.BackColor = Color.FromArgb(44, 44, 52); remNudPort.ForeColor = Color.FromArgb(235, 235, 240);
        remNudPort.Location = new(110, 144); remNudPort.Maximum = 65535; remNudPort.Minimum = 1024;
        remNudPort.Name = "remNudPort"; remNudPort.Size = new(90, 24); remNudPort.TabIndex = 4; remNudPort.Value = 8080;
        remLblPin.AutoSize = true; remLblPin.ForeColor = Color.FromArgb(235, 235, 240);
        remLblPin.Location = new(16, 183); remLblPin.Name = "remLblPin"; remLblPin.Size = new(28, 17);
        remLblPin.TabIndex = 5; remLblPin.Text = "PIN"; remLblPin.UseMnemonic = false;
        remTxtPin.BackColor = Color.FromArgb(44, 44, 52); remTxtPin.BorderStyle = BorderStyle.FixedSingle;
        remTxtPin.Font = new("Consolas", 12F, FontStyle.Bold); remTxtPin.ForeColor = Color.FromArgb(235, 235, 240);
        remTxtPin.Location = new(110, 180); remTxtPin.MaxLength = 6; remTxtPin.Name = "remTxtPin"; remTxtPin.Size = new(110, 26);
        remTxtPin.TabIndex = 6;
        remBtnNewPin.BackColor = Color.FromArgb(60, 60, 70); remBtnNewPin.FlatAppearance.BorderSize = 0;
        remBtnNewPin.FlatStyle = FlatStyle.Flat; remBtnNewPin.ForeColor = Color.FromArgb(235, 235, 240);
        remBtnNewPin.Location = new(230, 179); remBtnNewPin.Name = "remBtnNewPin"; remBtnNewPin.Size = new(90, 28);
        remBtnNewPin.TabIndex = 7; remBtnNewPin.Text = "New PIN"; remBtnNewPin.UseVisualStyleBackColor = false;
        remLblPinNote.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        remLblPinNote.ForeColor = Color.FromArgb(140, 140, 152);
        remLblPinNote.Location = new(330, 176); remLblPinNote.Name = "remLblPinNote"; remLblPinNote.Size = new(854, 40);
        remLblPinNote.TabIndex = 8;
        remLblPinNote.Text = "6 digits. Give it only to people who should run the show. A new PIN logs out every phone; on a shared phone, use the remote's log-out button (top right) or untick \"Remember on this device\".";
        remLblPinNote.UseMnemonic = false;
        remLblOpen.AutoSize = true; remLblOpen.ForeColor = Color.FromArgb(235, 235, 240);
        remLblOpen.Location = new(16, 226); remLblOpen.Name = "remLblOpen"; remLblOpen.Size = new(128, 17);
        remLblOpen.TabIndex = 9; remLblOpen.Text = "On the phone, open:"; remLblOpen.UseMnemonic = false;
        _lblRemoteUrls.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _lblRemoteUrls.Font = new("Consolas", 15F, FontStyle.Bold);
        _lblRemoteUrls.ForeColor = Color.FromArgb(80, 228, 255);
        _lblRemoteUrls.Location = new(16, 248); _lblRemoteUrls.Name = "_lblRemoteUrls"; _lblRemoteUrls.Size = new(1168, 120);
        _lblRemoteUrls.TabIndex = 10; _lblRemoteUrls.UseMnemonic = false;
        remLnkTest.ActiveLinkColor = Color.White; remLnkTest.AutoSize = true;
        remLnkTest.LinkColor = Color.FromArgb(80, 228, 255); remLnkTest.Location = new(16, 376);
        remLnkTest.Name = "remLnkTest"; remLnkTest.Size = new(216, 17); remLnkTest.TabIndex = 11;
        remLnkTest.TabStop = true; remLnkTest.Text = "Open the remote on this PC to try it";

        // ----- Keys -----
        tabKeys.AutoScroll = true; tabKeys.BackColor = Color.FromArgb(34, 34, 40);
        tabKeys.Controls.Add(grpGo); tabKeys.Controls.Add(grpPause); tabKeys.Controls.Add(grpPanic);
        tabKeys.Controls.Add(lblFixedKeys); tabKeys.Controls.Add(chkDisableEsc); tabKeys.Controls.Add(_chkDisableMute);
        tabKeys.Location = new(4, 32); tabKeys.Name = "tabKeys"; tabKeys.Size = new(1365, 657);
        tabKeys.TabIndex = 1; tabKeys.Text = "Keys";

        grpGo.Controls.Add(chkGoSpace); grpGo.Controls.Add(chkGoEnter);
        grpGo.Controls.Add(chkGoNumEnter); grpGo.Controls.Add(chkGoNumPlus); grpGo.Controls.Add(lblGoNote);
        grpGo.ForeColor = Color.FromArgb(235, 235, 240);
        grpGo.Location = new(16, 14); grpGo.Name = "grpGo"; grpGo.Size = new(594, 92);
        grpGo.TabIndex = 0; grpGo.TabStop = false; grpGo.Text = "GO keys";
        chkGoSpace.AutoSize = true; chkGoSpace.Location = new(16, 30); chkGoSpace.Name = "chkGoSpace";
        chkGoSpace.Size = new(62, 21); chkGoSpace.TabIndex = 0; chkGoSpace.Text = "Space"; chkGoSpace.UseVisualStyleBackColor = true;
        chkGoEnter.AutoSize = true; chkGoEnter.Location = new(120, 30); chkGoEnter.Name = "chkGoEnter";
        chkGoEnter.Size = new(57, 21); chkGoEnter.TabIndex = 1; chkGoEnter.Text = "Enter"; chkGoEnter.UseVisualStyleBackColor = true;
        chkGoNumEnter.AutoSize = true; chkGoNumEnter.Location = new(230, 30); chkGoNumEnter.Name = "chkGoNumEnter";
        chkGoNumEnter.Size = new(112, 21); chkGoNumEnter.TabIndex = 2; chkGoNumEnter.Text = "Numpad Enter"; chkGoNumEnter.UseVisualStyleBackColor = true;
        chkGoNumPlus.AutoSize = true; chkGoNumPlus.Location = new(380, 30); chkGoNumPlus.Name = "chkGoNumPlus";
        chkGoNumPlus.Size = new(91, 21); chkGoNumPlus.TabIndex = 3; chkGoNumPlus.Text = "Numpad +"; chkGoNumPlus.UseVisualStyleBackColor = true;
        lblGoNote.ForeColor = Color.FromArgb(140, 140, 152);
        lblGoNote.Location = new(16, 60); lblGoNote.Name = "lblGoNote"; lblGoNote.Size = new(560, 20);
        lblGoNote.TabIndex = 4; lblGoNote.Text = "Tick one or more. Every ticked key fires GO.";

        grpPause.Controls.Add(cboPauseKey); grpPause.ForeColor = grpGo.ForeColor;
        grpPause.Location = new(16, 114); grpPause.Name = "grpPause"; grpPause.Size = new(594, 66);
        grpPause.TabIndex = 1; grpPause.TabStop = false; grpPause.Text = "PAUSE / RESUME key";
        cboPauseKey.BackColor = Color.FromArgb(44, 44, 52); cboPauseKey.DropDownStyle = ComboBoxStyle.DropDownList;
        cboPauseKey.FlatStyle = FlatStyle.Flat; cboPauseKey.ForeColor = Color.FromArgb(235, 235, 240);
        cboPauseKey.Location = new(16, 26); cboPauseKey.Name = "cboPauseKey"; cboPauseKey.Size = new(200, 25);
        cboPauseKey.TabIndex = 0;

        grpPanic.Controls.Add(lblPanic); grpPanic.Controls.Add(nudPanic); grpPanic.Controls.Add(lblPanicUnit);
        grpPanic.ForeColor = grpGo.ForeColor;
        grpPanic.Location = new(16, 188); grpPanic.Name = "grpPanic"; grpPanic.Size = new(594, 66);
        grpPanic.TabIndex = 2; grpPanic.TabStop = false; grpPanic.Text = "Panic";
        lblPanic.AutoSize = true; lblPanic.Location = new(16, 30); lblPanic.Name = "lblPanic"; lblPanic.Size = new(65, 17);
        lblPanic.TabIndex = 0; lblPanic.Text = "Fade time";
        nudPanic.BackColor = Color.FromArgb(44, 44, 52); nudPanic.DecimalPlaces = 1; nudPanic.ForeColor = Color.FromArgb(235, 235, 240);
        nudPanic.Increment = 0.5m; nudPanic.Location = new(100, 26); nudPanic.Maximum = 10.0m;
        nudPanic.Minimum = 0.1m;
        nudPanic.Name = "nudPanic"; nudPanic.Size = new(80, 24); nudPanic.TabIndex = 1; nudPanic.Value = 1.5m;
        lblPanicUnit.ForeColor = Color.FromArgb(140, 140, 152); lblPanicUnit.Location = new(188, 30);
        lblPanicUnit.Name = "lblPanicUnit"; lblPanicUnit.Size = new(390, 20); lblPanicUnit.TabIndex = 2;
        lblPanicUnit.Text = "seconds (panic triggers, OSC panic and Shift+Esc)";

        lblFixedKeys.Font = new("Segoe UI", 10F, FontStyle.Regular);
        lblFixedKeys.ForeColor = Color.FromArgb(200, 200, 212);
        lblFixedKeys.Location = new(16, 332); lblFixedKeys.Name = "lblFixedKeys"; lblFixedKeys.Size = new(900, 300);
        lblFixedKeys.TabIndex = 3;
        lblFixedKeys.Text = "Fixed keys:  Esc = stop everything  ·  Shift+Esc = panic (fade everything out)  ·  D = dim  ·  F4 = Settings  ·  Scroll Lock = lock  ·  Ctrl+N / Ctrl+O / Ctrl+S = new / open / save.";
        lblFixedKeys.UseMnemonic = false;

        chkDisableEsc.AutoSize = true; chkDisableEsc.ForeColor = Color.FromArgb(235, 235, 240);
        chkDisableEsc.Location = new(16, 264); chkDisableEsc.Name = "chkDisableEsc"; chkDisableEsc.Size = new(412, 21);
        chkDisableEsc.TabIndex = 4;
        chkDisableEsc.Text = "Disable the Esc key's \"stop everything\" (Shift+Esc panic still works)";
        chkDisableEsc.UseVisualStyleBackColor = true;
        _chkDisableMute.AutoSize = true; _chkDisableMute.ForeColor = Color.FromArgb(235, 235, 240);
        _chkDisableMute.Location = new(16, 293); _chkDisableMute.Name = "_chkDisableMute"; _chkDisableMute.Size = new(460, 21);
        _chkDisableMute.TabIndex = 5;
        _chkDisableMute.Text = "Disable the MUTE button (and OSC / remote mute) — unmuting still works";
        _chkDisableMute.UseVisualStyleBackColor = true;

        // ----- MIDI -----
        tabMidi.BackColor = Color.FromArgb(34, 34, 40);
        tabMidi.Controls.Add(lblMidiIn); tabMidi.Controls.Add(cboMidiIn); tabMidi.Controls.Add(btnRefreshMidi);
        tabMidi.Controls.Add(lblMidiMonitorCaption); tabMidi.Controls.Add(lblMidiMonitor);
        tabMidi.Location = new(4, 32); tabMidi.Name = "tabMidi"; tabMidi.Size = new(1365, 657);
        tabMidi.TabIndex = 2; tabMidi.Text = "MIDI";
        lblMidiIn.AutoSize = true; lblMidiIn.Location = new(16, 22); lblMidiIn.Name = "lblMidiIn"; lblMidiIn.Size = new(156, 17);
        lblMidiIn.TabIndex = 0; lblMidiIn.Text = "MIDI input (note triggers)";
        cboMidiIn.BackColor = Color.FromArgb(44, 44, 52); cboMidiIn.DropDownStyle = ComboBoxStyle.DropDownList;
        cboMidiIn.FlatStyle = FlatStyle.Flat; cboMidiIn.ForeColor = Color.FromArgb(235, 235, 240);
        cboMidiIn.Location = new(250, 18); cboMidiIn.Name = "cboMidiIn"; cboMidiIn.Size = new(337, 25);
        cboMidiIn.TabIndex = 1;
        cboMidiIn.SelectedIndexChanged += Live_Changed;
        btnRefreshMidi.BackColor = Color.FromArgb(60, 60, 70); btnRefreshMidi.FlatAppearance.BorderSize = 0;
        btnRefreshMidi.FlatStyle = FlatStyle.Flat;
        btnRefreshMidi.Location = new(250, 56); btnRefreshMidi.Name = "btnRefreshMidi"; btnRefreshMidi.Size = new(120, 28);
        btnRefreshMidi.TabIndex = 2; btnRefreshMidi.Text = "Refresh list"; btnRefreshMidi.UseVisualStyleBackColor = false;
        btnRefreshMidi.Click += Refresh_Click;
        lblMidiMonitorCaption.AutoSize = true; lblMidiMonitorCaption.Location = new(16, 104);
        lblMidiMonitorCaption.Name = "lblMidiMonitorCaption"; lblMidiMonitorCaption.Size = new(48, 17);
        lblMidiMonitorCaption.TabIndex = 3; lblMidiMonitorCaption.Text = "Activity";
        lblMidiMonitor.AutoEllipsis = true; lblMidiMonitor.Font = new("Consolas", 10F, FontStyle.Regular);
        lblMidiMonitor.ForeColor = Color.FromArgb(90, 170, 255);
        lblMidiMonitor.Location = new(250, 104); lblMidiMonitor.Name = "lblMidiMonitor"; lblMidiMonitor.Size = new(360, 20);
        lblMidiMonitor.TabIndex = 4; lblMidiMonitor.Text = "Waiting for MIDI…"; lblMidiMonitor.UseMnemonic = false;

        // ----- OSC -----
        tabOsc.BackColor = Color.FromArgb(34, 34, 40);
        tabOsc.Controls.Add(chkOscEnabled); tabOsc.Controls.Add(lblOscPort); tabOsc.Controls.Add(nudOscPort);
        tabOsc.Controls.Add(lblOscBind); tabOsc.Controls.Add(cboOscBind); tabOsc.Controls.Add(pnlOscConnect);
        tabOsc.Controls.Add(lblOscMonitorCaption); tabOsc.Controls.Add(lblOscMonitor); tabOsc.Controls.Add(txtOscHelp);
        tabOsc.Location = new(4, 32); tabOsc.Name = "tabOsc"; tabOsc.Size = new(1365, 657);
        tabOsc.TabIndex = 4; tabOsc.Text = "OSC/Network";
        chkOscEnabled.AutoSize = true; chkOscEnabled.Location = new(16, 18); chkOscEnabled.Name = "chkOscEnabled";
        chkOscEnabled.Size = new(137, 21); chkOscEnabled.TabIndex = 0; chkOscEnabled.Text = "Receive OSC (UDP)";
        chkOscEnabled.UseVisualStyleBackColor = true;
        chkOscEnabled.CheckedChanged += Live_Changed;
        lblOscPort.AutoSize = true; lblOscPort.Location = new(16, 54); lblOscPort.Name = "lblOscPort"; lblOscPort.Size = new(32, 17);
        lblOscPort.TabIndex = 1; lblOscPort.Text = "Port";
        nudOscPort.BackColor = Color.FromArgb(44, 44, 52); nudOscPort.ForeColor = Color.FromArgb(235, 235, 240);
        nudOscPort.Location = new(250, 50); nudOscPort.Maximum = 65535; nudOscPort.Minimum = 1;
        nudOscPort.Name = "nudOscPort"; nudOscPort.Size = new(100, 24); nudOscPort.TabIndex = 2; nudOscPort.Value = 53000;
        nudOscPort.ValueChanged += Live_Changed;
        lblOscBind.AutoSize = true; lblOscBind.Location = new(16, 90); lblOscBind.Name = "lblOscBind"; lblOscBind.Size = new(60, 17);
        lblOscBind.TabIndex = 3; lblOscBind.Text = "Listen on";
        cboOscBind.BackColor = Color.FromArgb(44, 44, 52); cboOscBind.DropDownStyle = ComboBoxStyle.DropDownList;
        cboOscBind.FlatStyle = FlatStyle.Flat; cboOscBind.ForeColor = Color.FromArgb(235, 235, 240);
        cboOscBind.Location = new(250, 86); cboOscBind.Name = "cboOscBind"; cboOscBind.Size = new(360, 25);
        cboOscBind.TabIndex = 4;
        cboOscBind.SelectedIndexChanged += Live_Changed;
        pnlOscConnect.BackColor = Color.FromArgb(24, 40, 30);
        pnlOscConnect.Controls.Add(lblOscIps); pnlOscConnect.Controls.Add(txtOscConnect); pnlOscConnect.Controls.Add(btnCopyOsc);
        pnlOscConnect.Location = new(16, 120); pnlOscConnect.Name = "pnlOscConnect"; pnlOscConnect.Size = new(594, 62);
        pnlOscConnect.TabIndex = 5;
        lblOscIps.AutoEllipsis = true; lblOscIps.Font = new("Segoe UI", 8F, FontStyle.Bold);
        lblOscIps.ForeColor = Color.FromArgb(140, 160, 150);
        lblOscIps.Location = new(10, 6); lblOscIps.Name = "lblOscIps"; lblOscIps.Size = new(460, 16);
        lblOscIps.TabIndex = 0; lblOscIps.Text = "SEND OSC TO THIS PC";
        txtOscConnect.BackColor = Color.FromArgb(24, 40, 30); txtOscConnect.BorderStyle = BorderStyle.None;
        txtOscConnect.Font = new("Consolas", 13F, FontStyle.Bold); txtOscConnect.ForeColor = Color.FromArgb(60, 200, 110);
        txtOscConnect.Location = new(10, 28); txtOscConnect.Name = "txtOscConnect"; txtOscConnect.ReadOnly = true;
        txtOscConnect.Size = new(460, 21); txtOscConnect.TabIndex = 1; txtOscConnect.TabStop = false;
        btnCopyOsc.BackColor = Color.FromArgb(60, 60, 70); btnCopyOsc.FlatAppearance.BorderSize = 0;
        btnCopyOsc.FlatStyle = FlatStyle.Flat; btnCopyOsc.Location = new(484, 17); btnCopyOsc.Name = "btnCopyOsc";
        btnCopyOsc.Size = new(100, 30); btnCopyOsc.TabIndex = 2; btnCopyOsc.Text = "Copy";
        btnCopyOsc.UseVisualStyleBackColor = false;
        btnCopyOsc.Click += btnCopyOsc_Click;
        lblOscMonitorCaption.AutoSize = true; lblOscMonitorCaption.Location = new(16, 192);
        lblOscMonitorCaption.Name = "lblOscMonitorCaption"; lblOscMonitorCaption.Size = new(87, 17);
        lblOscMonitorCaption.TabIndex = 6; lblOscMonitorCaption.Text = "Last message";
        lblOscMonitor.AutoEllipsis = true; lblOscMonitor.Font = new("Consolas", 10F, FontStyle.Regular);
        lblOscMonitor.ForeColor = Color.FromArgb(90, 170, 255);
        lblOscMonitor.Location = new(250, 192); lblOscMonitor.Name = "lblOscMonitor"; lblOscMonitor.Size = new(702, 20);
        lblOscMonitor.TabIndex = 7; lblOscMonitor.Text = "—"; lblOscMonitor.UseMnemonic = false;
        txtOscHelp.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        txtOscHelp.BackColor = Color.FromArgb(28, 28, 33); txtOscHelp.BorderStyle = BorderStyle.None;
        txtOscHelp.Font = new("Consolas", 9F, FontStyle.Regular); txtOscHelp.ForeColor = Color.FromArgb(200, 200, 210);
        txtOscHelp.Location = new(16, 220); txtOscHelp.Multiline = true; txtOscHelp.Name = "txtOscHelp";
        txtOscHelp.ReadOnly = true; txtOscHelp.ScrollBars = ScrollBars.Both; txtOscHelp.Size = new(1167, 421);
        txtOscHelp.TabIndex = 8; txtOscHelp.TabStop = false; txtOscHelp.WordWrap = false;

        // ----- OSC Output -----
        tabOscOut.BackColor = Color.FromArgb(34, 34, 40);
        tabOscOut.Controls.Add(chkOscOutEnabled); tabOscOut.Controls.Add(lblOscOutHost); tabOscOut.Controls.Add(txtOscOutHost);
        tabOscOut.Controls.Add(lblOscOutPort); tabOscOut.Controls.Add(nudOscOutPort); tabOscOut.Controls.Add(lblOscOutFormat);
        tabOscOut.Controls.Add(cboOscOutFormat); tabOscOut.Controls.Add(lblOscOutPrefix); tabOscOut.Controls.Add(txtOscOutPrefix);
        tabOscOut.Controls.Add(lblOscOutRate); tabOscOut.Controls.Add(nudOscOutRate); tabOscOut.Controls.Add(btnOscOutTest);
        tabOscOut.Controls.Add(chkOscOutLive);
        tabOscOut.Controls.Add(lblOscOutStatus); tabOscOut.Controls.Add(txtOscOutHelp);
        tabOscOut.Location = new(4, 32); tabOscOut.Name = "tabOscOut"; tabOscOut.Size = new(1365, 657);
        tabOscOut.TabIndex = 5; tabOscOut.Text = "OSC Output";
        chkOscOutEnabled.AutoSize = true; chkOscOutEnabled.Location = new(16, 16); chkOscOutEnabled.Name = "chkOscOutEnabled";
        chkOscOutEnabled.Size = new(285, 21); chkOscOutEnabled.TabIndex = 0; chkOscOutEnabled.Text = "Send cue status by OSC (e.g. to Companion)";
        chkOscOutEnabled.UseVisualStyleBackColor = true;
        chkOscOutEnabled.CheckedChanged += Live_Changed;
        lblOscOutHost.AutoSize = true; lblOscOutHost.Location = new(16, 50); lblOscOutHost.Name = "lblOscOutHost"; lblOscOutHost.Size = new(202, 17);
        lblOscOutHost.TabIndex = 0; lblOscOutHost.Text = "Send to (IP, or several: IP, IP:port)";
        txtOscOutHost.BackColor = Color.FromArgb(44, 44, 52); txtOscOutHost.BorderStyle = BorderStyle.FixedSingle;
        txtOscOutHost.ForeColor = Color.FromArgb(235, 235, 240);
        txtOscOutHost.Location = new(250, 46); txtOscOutHost.Name = "txtOscOutHost"; txtOscOutHost.Size = new(520, 24);
        txtOscOutHost.TabIndex = 1;
        txtOscOutHost.Leave += Live_Changed;
        lblOscOutPort.AutoSize = true; lblOscOutPort.Location = new(16, 84); lblOscOutPort.Name = "lblOscOutPort"; lblOscOutPort.Size = new(32, 17);
        lblOscOutPort.TabIndex = 0; lblOscOutPort.Text = "Port";
        nudOscOutPort.BackColor = Color.FromArgb(44, 44, 52); nudOscOutPort.ForeColor = Color.FromArgb(235, 235, 240);
        nudOscOutPort.Location = new(250, 80); nudOscOutPort.Maximum = 65535; nudOscOutPort.Minimum = 1;
        nudOscOutPort.Name = "nudOscOutPort"; nudOscOutPort.Size = new(100, 24); nudOscOutPort.TabIndex = 2; nudOscOutPort.Value = 12321;
        nudOscOutPort.ValueChanged += Live_Changed;
        lblOscOutFormat.AutoSize = true; lblOscOutFormat.Location = new(16, 118); lblOscOutFormat.Name = "lblOscOutFormat";
        lblOscOutFormat.Size = new(49, 17); lblOscOutFormat.TabIndex = 0; lblOscOutFormat.Text = "Format";
        cboOscOutFormat.BackColor = Color.FromArgb(44, 44, 52); cboOscOutFormat.DropDownStyle = ComboBoxStyle.DropDownList;
        cboOscOutFormat.FlatStyle = FlatStyle.Flat; cboOscOutFormat.ForeColor = Color.FromArgb(235, 235, 240);
        cboOscOutFormat.Items.AddRange(new object[] { "Bitfocus Companion custom variables", "Plain OSC (/vellavia/…, typed values)" });
        cboOscOutFormat.Location = new(250, 114); cboOscOutFormat.Name = "cboOscOutFormat"; cboOscOutFormat.Size = new(360, 25);
        cboOscOutFormat.TabIndex = 3;
        cboOscOutFormat.SelectedIndexChanged += Live_Changed;
        lblOscOutPrefix.AutoSize = true; lblOscOutPrefix.Location = new(16, 152); lblOscOutPrefix.Name = "lblOscOutPrefix";
        lblOscOutPrefix.Size = new(128, 17); lblOscOutPrefix.TabIndex = 0; lblOscOutPrefix.Text = "Variable name prefix";
        txtOscOutPrefix.BackColor = Color.FromArgb(44, 44, 52); txtOscOutPrefix.BorderStyle = BorderStyle.FixedSingle;
        txtOscOutPrefix.ForeColor = Color.FromArgb(235, 235, 240);
        txtOscOutPrefix.Location = new(250, 148); txtOscOutPrefix.Name = "txtOscOutPrefix"; txtOscOutPrefix.Size = new(100, 24);
        txtOscOutPrefix.TabIndex = 4;
        txtOscOutPrefix.Leave += Live_Changed;
        txtOscOutPrefix.TextChanged += new EventHandler(txtOscOutPrefix_TextChanged);
        lblOscOutRate.AutoSize = true; lblOscOutRate.Location = new(16, 186); lblOscOutRate.Name = "lblOscOutRate";
        lblOscOutRate.Size = new(127, 17); lblOscOutRate.TabIndex = 0; lblOscOutRate.Text = "Updates per second";
        nudOscOutRate.BackColor = Color.FromArgb(44, 44, 52); nudOscOutRate.ForeColor = Color.FromArgb(235, 235, 240);
        nudOscOutRate.Location = new(250, 182); nudOscOutRate.Maximum = 30; nudOscOutRate.Minimum = 1;
        nudOscOutRate.Name = "nudOscOutRate"; nudOscOutRate.Size = new(70, 24); nudOscOutRate.TabIndex = 5; nudOscOutRate.Value = 10;
        nudOscOutRate.ValueChanged += Live_Changed;
        btnOscOutTest.BackColor = Color.FromArgb(60, 60, 70); btnOscOutTest.FlatAppearance.BorderSize = 0;
        btnOscOutTest.FlatStyle = FlatStyle.Flat; btnOscOutTest.Location = new(490, 180);
        btnOscOutTest.Name = "btnOscOutTest"; btnOscOutTest.Size = new(120, 28); btnOscOutTest.TabIndex = 6;
        btnOscOutTest.Text = "Send now"; btnOscOutTest.UseVisualStyleBackColor = false;
        btnOscOutTest.Click += btnOscOutTest_Click;
        chkOscOutLive.AutoSize = true; chkOscOutLive.Location = new(334, 184); chkOscOutLive.Name = "chkOscOutLive";
        chkOscOutLive.Size = new(121, 21); chkOscOutLive.TabIndex = 9; chkOscOutLive.Text = "Show live values";
        chkOscOutLive.UseVisualStyleBackColor = true;
        chkOscOutLive.CheckedChanged += chkOscOutLive_CheckedChanged;
        lblOscOutStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        lblOscOutStatus.AutoEllipsis = true; lblOscOutStatus.Font = new("Consolas", 9.5F, FontStyle.Regular);
        lblOscOutStatus.ForeColor = Color.FromArgb(90, 170, 255);
        lblOscOutStatus.Location = new(16, 216); lblOscOutStatus.Name = "lblOscOutStatus"; lblOscOutStatus.Size = new(1168, 20);
        lblOscOutStatus.TabIndex = 7; lblOscOutStatus.UseMnemonic = false;
        txtOscOutHelp.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        txtOscOutHelp.BackColor = Color.FromArgb(28, 28, 33); txtOscOutHelp.BorderStyle = BorderStyle.None;
        txtOscOutHelp.Font = new("Consolas", 9F, FontStyle.Regular); txtOscOutHelp.ForeColor = Color.FromArgb(200, 200, 210);
        txtOscOutHelp.Location = new(16, 242); txtOscOutHelp.Multiline = true; txtOscOutHelp.Name = "txtOscOutHelp";
        txtOscOutHelp.ReadOnly = true; txtOscOutHelp.ScrollBars = ScrollBars.Both; txtOscOutHelp.Size = new(1168, 401);
        txtOscOutHelp.TabIndex = 8; txtOscOutHelp.TabStop = false; txtOscOutHelp.WordWrap = false;

        // ----- ShowControl Output -----
        _scoPage.AutoScroll = true; _scoPage.BackColor = Color.FromArgb(34, 34, 40);
        _scoPage.Controls.Add(scoLblHead); _scoPage.Controls.Add(scoLblIntro); _scoPage.Controls.Add(scoLblDest);
        _scoPage.Controls.Add(scoGrid); _scoPage.Controls.Add(scoBtnTestOsc); _scoPage.Controls.Add(scoLblOscNote);
        _scoPage.Controls.Add(scoLblMidi); _scoPage.Controls.Add(scoCboMidi); _scoPage.Controls.Add(scoBtnTestMidi);
        _scoPage.Controls.Add(scoLblTest); _scoPage.Controls.Add(scoTxtHelp);
    }
}
