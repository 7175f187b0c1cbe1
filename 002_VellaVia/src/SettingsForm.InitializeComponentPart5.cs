/*
 * Sets layout, colors, ranges and event handlers for the timecode, media, tools and license tab
 * controls.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace VellaVia
{
    public partial class SettingsForm : Form
    {
        /// <summary>
        /// A set sign bit in a decimal array's last int makes the value negative: the LTC level
        /// minimum is -40 and the offset minimum is -500.
        /// </summary>
        private void InitializeComponentPart5()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(SettingsForm));
            tcoLblMidi.Size = new Size(50, 17);
            tcoLblMidi.TabIndex = 20;
            tcoLblMidi.Text = "MTC to";
            tcoLblMidi.UseMnemonic = false;
            tcoCboMidi.BackColor = Color.FromArgb(44, 44, 52);
            tcoCboMidi.DropDownStyle = ComboBoxStyle.DropDownList;
            tcoCboMidi.FlatStyle = FlatStyle.Flat;
            tcoCboMidi.ForeColor = Color.FromArgb(235, 235, 240);
            tcoCboMidi.Location = new Point(800, 116);
            tcoCboMidi.Name = "tcoCboMidi";
            tcoCboMidi.Size = new Size(300, 25);
            tcoCboMidi.TabIndex = 21;
            tcoLblLtc.AutoSize = true;
            tcoLblLtc.ForeColor = Color.FromArgb(235, 235, 240);
            tcoLblLtc.Location = new Point(650, 154);
            tcoLblLtc.Name = "tcoLblLtc";
            tcoLblLtc.Size = new Size(43, 17);
            tcoLblLtc.TabIndex = 22;
            tcoLblLtc.Text = "LTC to";
            tcoLblLtc.UseMnemonic = false;
            tcoCboLtc.BackColor = Color.FromArgb(44, 44, 52);
            tcoCboLtc.DropDownStyle = ComboBoxStyle.DropDownList;
            tcoCboLtc.FlatStyle = FlatStyle.Flat;
            tcoCboLtc.ForeColor = Color.FromArgb(235, 235, 240);
            tcoCboLtc.Location = new Point(800, 150);
            tcoCboLtc.Name = "tcoCboLtc";
            tcoCboLtc.Size = new Size(300, 25);
            tcoCboLtc.TabIndex = 23;
            tcoLblLtcChannel.AutoSize = true;
            tcoLblLtcChannel.ForeColor = Color.FromArgb(235, 235, 240);
            tcoLblLtcChannel.Location = new Point(650, 188);
            tcoLblLtcChannel.Name = "tcoLblLtcChannel";
            tcoLblLtcChannel.Size = new Size(75, 17);
            tcoLblLtcChannel.TabIndex = 24;
            tcoLblLtcChannel.Text = "LTC channel";
            tcoLblLtcChannel.UseMnemonic = false;
            tcoNudLtcChannel.BackColor = Color.FromArgb(44, 44, 52);
            tcoNudLtcChannel.ForeColor = Color.FromArgb(235, 235, 240);
            tcoNudLtcChannel.Location = new Point(800, 184);
            tcoNudLtcChannel.Maximum = new decimal(new int[] { 16, 0, 0, 0 });
            tcoNudLtcChannel.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            tcoNudLtcChannel.Name = "tcoNudLtcChannel";
            tcoNudLtcChannel.Size = new Size(60, 24);
            tcoNudLtcChannel.TabIndex = 25;
            tcoNudLtcChannel.Value = new decimal(new int[] { 1, 0, 0, 0 });
            tcoLblLevel.AutoSize = true;
            tcoLblLevel.ForeColor = Color.FromArgb(235, 235, 240);
            tcoLblLevel.Location = new Point(876, 188);
            tcoLblLevel.Name = "tcoLblLevel";
            tcoLblLevel.Size = new Size(34, 17);
            tcoLblLevel.TabIndex = 26;
            tcoLblLevel.Text = "level";
            tcoLblLevel.UseMnemonic = false;
            tcoNudLtcLevel.BackColor = Color.FromArgb(44, 44, 52);
            tcoNudLtcLevel.ForeColor = Color.FromArgb(235, 235, 240);
            tcoNudLtcLevel.Location = new Point(918, 184);
            tcoNudLtcLevel.Maximum = new decimal(new int[] { 0, 0, 0, 0 });
            tcoNudLtcLevel.Minimum = new decimal(new int[] { 40, 0, 0, -2147483648 });
            tcoNudLtcLevel.Name = "tcoNudLtcLevel";
            tcoNudLtcLevel.Size = new Size(60, 24);
            tcoNudLtcLevel.TabIndex = 27;
            tcoLblLevelNote.AutoSize = true;
            tcoLblLevelNote.ForeColor = Color.FromArgb(140, 140, 152);
            tcoLblLevelNote.Location = new Point(984, 188);
            tcoLblLevelNote.Name = "tcoLblLevelNote";
            tcoLblLevelNote.Size = new Size(246, 17);
            tcoLblLevelNote.TabIndex = 28;
            tcoLblLevelNote.Text = "dB  (use a channel nothing else plays on)";
            tcoLblLevelNote.UseMnemonic = false;
            tcoLblOffset.AutoSize = true;
            tcoLblOffset.ForeColor = Color.FromArgb(235, 235, 240);
            tcoLblOffset.Location = new Point(650, 226);
            tcoLblOffset.Name = "tcoLblOffset";
            tcoLblOffset.Size = new Size(64, 17);
            tcoLblOffset.TabIndex = 29;
            tcoLblOffset.Text = "LTC offset";
            tcoLblOffset.UseMnemonic = false;
            tcoNudOffset.BackColor = Color.FromArgb(44, 44, 52);
            tcoNudOffset.ForeColor = Color.FromArgb(235, 235, 240);
            tcoNudOffset.Location = new Point(800, 222);
            tcoNudOffset.Maximum = new decimal(new int[] { 500, 0, 0, 0 });
            tcoNudOffset.Minimum = new decimal(new int[] { 500, 0, 0, -2147483648 });
            tcoNudOffset.Name = "tcoNudOffset";
            tcoNudOffset.Size = new Size(70, 24);
            tcoNudOffset.TabIndex = 30;
            tcoLblMsEarly.AutoSize = true;
            tcoLblMsEarly.ForeColor = Color.FromArgb(235, 235, 240);
            tcoLblMsEarly.Location = new Point(876, 226);
            tcoLblMsEarly.Name = "tcoLblMsEarly";
            tcoLblMsEarly.Size = new Size(57, 17);
            tcoLblMsEarly.TabIndex = 31;
            tcoLblMsEarly.Text = "ms early";
            tcoLblMsEarly.UseMnemonic = false;
            tcoBtnSuggest.BackColor = Color.FromArgb(60, 60, 70);
            tcoBtnSuggest.FlatAppearance.BorderSize = 0;
            tcoBtnSuggest.FlatStyle = FlatStyle.Flat;
            tcoBtnSuggest.ForeColor = Color.FromArgb(235, 235, 240);
            tcoBtnSuggest.Location = new Point(940, 220);
            tcoBtnSuggest.Name = "tcoBtnSuggest";
            tcoBtnSuggest.Size = new Size(80, 28);
            tcoBtnSuggest.TabIndex = 32;
            tcoBtnSuggest.Text = "Suggest";
            tcoBtnSuggest.UseVisualStyleBackColor = false;
            tcoLblOffsetHint.AutoSize = true;
            tcoLblOffsetHint.ForeColor = Color.FromArgb(140, 140, 152);
            tcoLblOffsetHint.Location = new Point(1028, 226);
            tcoLblOffsetHint.Name = "tcoLblOffsetHint";
            tcoLblOffsetHint.Size = new Size(184, 17);
            tcoLblOffsetHint.TabIndex = 33;
            tcoLblOffsetHint.Text = "(the output's buffer; 0 = none)";
            tcoLblOffsetHint.UseMnemonic = false;
            tcoChkFollow.AutoSize = true;
            tcoChkFollow.ForeColor = Color.FromArgb(235, 235, 240);
            tcoChkFollow.Location = new Point(650, 258);
            tcoChkFollow.Name = "tcoChkFollow";
            tcoChkFollow.Size = new Size(475, 21);
            tcoChkFollow.TabIndex = 34;
            tcoChkFollow.Text = "Cues with timecode output run it (their start timecode + how far into the cue)";
            tcoChkFollow.UseVisualStyleBackColor = true;
            tcoLblRemote.AutoSize = true;
            tcoLblRemote.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
            tcoLblRemote.ForeColor = Color.FromArgb(235, 235, 240);
            tcoLblRemote.Location = new Point(650, 290);
            tcoLblRemote.Name = "tcoLblRemote";
            tcoLblRemote.Size = new Size(95, 15);
            tcoLblRemote.TabIndex = 35;
            tcoLblRemote.Text = "Remote control";
            tcoLblRemote.UseMnemonic = false;
            tcoLblStartNote.AutoSize = true;
            tcoLblStartNote.ForeColor = Color.FromArgb(235, 235, 240);
            tcoLblStartNote.Location = new Point(650, 318);
            tcoLblStartNote.Name = "tcoLblStartNote";
            tcoLblStartNote.Size = new Size(98, 17);
            tcoLblStartNote.TabIndex = 36;
            tcoLblStartNote.Text = "MIDI note: start";
            tcoLblStartNote.UseMnemonic = false;
            tcoNudStartNote.BackColor = Color.FromArgb(44, 44, 52);
            tcoNudStartNote.ForeColor = Color.FromArgb(235, 235, 240);
            tcoNudStartNote.Location = new Point(770, 314);
            tcoNudStartNote.Maximum = new decimal(new int[] { 127, 0, 0, 0 });
            tcoNudStartNote.Minimum = new decimal(new int[] { 1, 0, 0, -2147483648 });
            tcoNudStartNote.Name = "tcoNudStartNote";
            tcoNudStartNote.Size = new Size(60, 24);
            tcoNudStartNote.TabIndex = 37;
            tcoNudStartNote.Value = new decimal(new int[] { 1, 0, 0, -2147483648 });
            tcoLblStopNote.AutoSize = true;
            tcoLblStopNote.ForeColor = Color.FromArgb(235, 235, 240);
            tcoLblStopNote.Location = new Point(850, 318);
            tcoLblStopNote.Name = "tcoLblStopNote";
            tcoLblStopNote.Size = new Size(98, 17);
            tcoLblStopNote.TabIndex = 38;
            tcoLblStopNote.Text = "MIDI note: stop";
            tcoLblStopNote.UseMnemonic = false;
            tcoNudStopNote.BackColor = Color.FromArgb(44, 44, 52);
            tcoNudStopNote.ForeColor = Color.FromArgb(235, 235, 240);
            tcoNudStopNote.Location = new Point(970, 314);
            tcoNudStopNote.Maximum = new decimal(new int[] { 127, 0, 0, 0 });
            tcoNudStopNote.Minimum = new decimal(new int[] { 1, 0, 0, -2147483648 });
            tcoNudStopNote.Name = "tcoNudStopNote";
            tcoNudStopNote.Size = new Size(60, 24);
            tcoNudStopNote.TabIndex = 39;
            tcoNudStopNote.Value = new decimal(new int[] { 1, 0, 0, -2147483648 });
            tcoLblNoteHint.AutoSize = true;
            tcoLblNoteHint.ForeColor = Color.FromArgb(140, 140, 152);
            tcoLblNoteHint.Location = new Point(1050, 318);
            tcoLblNoteHint.Name = "tcoLblNoteHint";
            tcoLblNoteHint.Size = new Size(182, 17);
            tcoLblNoteHint.TabIndex = 40;
            tcoLblNoteHint.Text = "(-1 = none; on the MIDI input)";
            tcoLblNoteHint.UseMnemonic = false;
            tcoLblDmx.AutoSize = true;
            tcoLblDmx.ForeColor = Color.FromArgb(235, 235, 240);
            tcoLblDmx.Location = new Point(650, 350);
            tcoLblDmx.Name = "tcoLblDmx";
            tcoLblDmx.Size = new Size(175, 17);
            tcoLblDmx.TabIndex = 41;
            tcoLblDmx.Text = "DMX channel (runs at 50%+)";
            tcoLblDmx.UseMnemonic = false;
            tcoNudDmx.BackColor = Color.FromArgb(44, 44, 52);
            tcoNudDmx.ForeColor = Color.FromArgb(235, 235, 240);
            tcoNudDmx.Location = new Point(850, 346);
            tcoNudDmx.Maximum = new decimal(new int[] { 512, 0, 0, 0 });
            tcoNudDmx.Name = "tcoNudDmx";
            tcoNudDmx.Size = new Size(70, 24);
            tcoNudDmx.TabIndex = 42;
            tcoLblDmxHint.AutoSize = true;
            tcoLblDmxHint.ForeColor = Color.FromArgb(140, 140, 152);
            tcoLblDmxHint.Location = new Point(930, 350);
            tcoLblDmxHint.Name = "tcoLblDmxHint";
            tcoLblDmxHint.Size = new Size(69, 17);
            tcoLblDmxHint.TabIndex = 43;
            tcoLblDmxHint.Text = "(0 = none)";
            tcoLblDmxHint.UseMnemonic = false;
            tcoLblOscNote.ForeColor = Color.FromArgb(140, 140, 152);
            tcoLblOscNote.Location = new Point(650, 378);
            tcoLblOscNote.Name = "tcoLblOscNote";
            tcoLblOscNote.Size = new Size(702, 52);
            tcoLblOscNote.TabIndex = 44;
            tcoLblOscNote.Text = resources.GetString("tcoLblOscNote.Text");
            tcoLblOscNote.UseMnemonic = false;
            tcoLblLoopNote.ForeColor = Color.FromArgb(140, 140, 152);
            tcoLblLoopNote.Location = new Point(650, 436);
            tcoLblLoopNote.Name = "tcoLblLoopNote";
            tcoLblLoopNote.Size = new Size(702, 68);
            tcoLblLoopNote.TabIndex = 45;
            tcoLblLoopNote.Text = resources.GetString("tcoLblLoopNote.Text");
            tcoLblLoopNote.UseMnemonic = false;
            tcoBtnStart.BackColor = Color.FromArgb(32, 150, 72);
            tcoBtnStart.FlatAppearance.BorderSize = 0;
            tcoBtnStart.FlatStyle = FlatStyle.Flat;
            tcoBtnStart.ForeColor = Color.White;
            tcoBtnStart.Location = new Point(650, 510);
            tcoBtnStart.Name = "tcoBtnStart";
            tcoBtnStart.Size = new Size(80, 30);
            tcoBtnStart.TabIndex = 46;
            tcoBtnStart.Text = "▶ Start";
            tcoBtnStart.UseVisualStyleBackColor = false;
            tcoBtnStop.BackColor = Color.FromArgb(190, 50, 50);
            tcoBtnStop.FlatAppearance.BorderSize = 0;
            tcoBtnStop.FlatStyle = FlatStyle.Flat;
            tcoBtnStop.ForeColor = Color.White;
            tcoBtnStop.Location = new Point(736, 510);
            tcoBtnStop.Name = "tcoBtnStop";
            tcoBtnStop.Size = new Size(80, 30);
            tcoBtnStop.TabIndex = 47;
            tcoBtnStop.Text = "■ Stop";
            tcoBtnStop.UseVisualStyleBackColor = false;
            tcoTxtLocate.BackColor = Color.FromArgb(44, 44, 52);
            tcoTxtLocate.BorderStyle = BorderStyle.FixedSingle;
            tcoTxtLocate.ForeColor = Color.FromArgb(235, 235, 240);
            tcoTxtLocate.Location = new Point(830, 513);
            tcoTxtLocate.Name = "tcoTxtLocate";
            tcoTxtLocate.Size = new Size(100, 24);
            tcoTxtLocate.TabIndex = 48;
            tcoTxtLocate.Text = "01:00:00:00";
            // 
            // tcoBtnLocate
            // 
            tcoBtnLocate.BackColor = Color.FromArgb(60, 60, 70);
            tcoBtnLocate.FlatAppearance.BorderSize = 0;
            tcoBtnLocate.FlatStyle = FlatStyle.Flat;
            tcoBtnLocate.ForeColor = Color.FromArgb(235, 235, 240);
            tcoBtnLocate.Location = new Point(936, 510);
            tcoBtnLocate.Name = "tcoBtnLocate";
            tcoBtnLocate.Size = new Size(70, 30);
            tcoBtnLocate.TabIndex = 49;
            tcoBtnLocate.Text = "Locate";
            tcoBtnLocate.UseVisualStyleBackColor = false;
            tcoLblNow.AutoSize = true;
            tcoLblNow.Font = new Font("Consolas", 14F, FontStyle.Bold, GraphicsUnit.Point, 0);
            tcoLblNow.ForeColor = Color.FromArgb(255, 200, 80);
            tcoLblNow.Location = new Point(1020, 512);
            tcoLblNow.Name = "tcoLblNow";
            tcoLblNow.Size = new Size(120, 22);
            tcoLblNow.TabIndex = 50;
            tcoLblNow.Text = "--:--:--:--";
            tcoLblNow.UseMnemonic = false;
            // 
            // tabYouTube
            // 
            tabYouTube.BackColor = Color.FromArgb(34, 34, 40);
            tabYouTube.Controls.Add(lblYtHeader);
            tabYouTube.Controls.Add(lblYtStatus);
            tabYouTube.Controls.Add(btnYtAccount);
            tabYouTube.Controls.Add(btnYtShowPlayer);
            tabYouTube.Controls.Add(chkYtOnTop);
            tabYouTube.Controls.Add(txtYtHelp);
            tabYouTube.Controls.Add(lblVideoHeader);
            tabYouTube.Controls.Add(lblFfmpeg);
            tabYouTube.Controls.Add(txtFfmpeg);
            tabYouTube.Controls.Add(btnFfmpegBrowse);
            tabYouTube.Controls.Add(lblFfmpegStatus);
            tabYouTube.Controls.Add(lblMediaFolder);
            tabYouTube.Controls.Add(txtMediaFolder);
            tabYouTube.Controls.Add(btnMediaFolderBrowse);
            tabYouTube.Controls.Add(lblMediaFolderNote);
            tabYouTube.Location = new Point(4, 32);
            tabYouTube.Name = "tabYouTube";
            tabYouTube.Size = new Size(1365, 657);
            tabYouTube.TabIndex = 8;
            tabYouTube.Text = "Media";
            // 
            // lblYtHeader
            // 
            lblYtHeader.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblYtHeader.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblYtHeader.ForeColor = Color.White;
            lblYtHeader.Location = new Point(16, 14);
            lblYtHeader.Name = "lblYtHeader";
            lblYtHeader.Size = new Size(1168, 17);
            lblYtHeader.TabIndex = 0;
            lblYtHeader.Text = "YOUTUBE CUES";
            // 
            // lblYtStatus
            // 
            lblYtStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblYtStatus.AutoEllipsis = true;
            lblYtStatus.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblYtStatus.Location = new Point(16, 38);
            lblYtStatus.Name = "lblYtStatus";
            lblYtStatus.Size = new Size(1168, 20);
            lblYtStatus.TabIndex = 0;
            lblYtStatus.UseMnemonic = false;
            // 
            // btnYtAccount
            // 
            btnYtAccount.BackColor = Color.FromArgb(60, 60, 70);
            btnYtAccount.FlatAppearance.BorderSize = 0;
            btnYtAccount.FlatStyle = FlatStyle.Flat;
            btnYtAccount.Location = new Point(16, 66);
            btnYtAccount.Name = "btnYtAccount";
            btnYtAccount.Size = new Size(200, 30);
            btnYtAccount.TabIndex = 0;
            btnYtAccount.Text = "YouTube account…";
            btnYtAccount.UseVisualStyleBackColor = false;
            btnYtAccount.Click += btnYtAccount_Click;
            // 
            // btnYtShowPlayer
            // 
            btnYtShowPlayer.BackColor = Color.FromArgb(60, 60, 70);
            btnYtShowPlayer.FlatAppearance.BorderSize = 0;
            btnYtShowPlayer.FlatStyle = FlatStyle.Flat;
            btnYtShowPlayer.Location = new Point(226, 66);
            btnYtShowPlayer.Name = "btnYtShowPlayer";
            btnYtShowPlayer.Size = new Size(180, 30);
            btnYtShowPlayer.TabIndex = 1;
            btnYtShowPlayer.Text = "Show player window";
            btnYtShowPlayer.UseVisualStyleBackColor = false;
            btnYtShowPlayer.Click += btnYtShowPlayer_Click;
            // 
            // chkYtOnTop
            // 
            chkYtOnTop.AutoSize = true;
            chkYtOnTop.Location = new Point(16, 108);
            chkYtOnTop.Name = "chkYtOnTop";
            chkYtOnTop.Size = new Size(329, 21);
            chkYtOnTop.TabIndex = 2;
            chkYtOnTop.Text = "Keep the YouTube window on top of other windows";
            chkYtOnTop.UseVisualStyleBackColor = true;
            chkYtOnTop.CheckedChanged += Live_Changed;
            // 
            // txtYtHelp
            // 
            txtYtHelp.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtYtHelp.BackColor = Color.FromArgb(28, 28, 33);
            txtYtHelp.BorderStyle = BorderStyle.None;
            txtYtHelp.ForeColor = Color.FromArgb(200, 200, 210);
            txtYtHelp.Location = new Point(16, 138);
            txtYtHelp.Multiline = true;
            txtYtHelp.Name = "txtYtHelp";
            txtYtHelp.ReadOnly = true;
            txtYtHelp.Size = new Size(1168, 210);
            txtYtHelp.TabIndex = 3;
            txtYtHelp.TabStop = false;
            // 
            // lblVideoHeader
            // 
            lblVideoHeader.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblVideoHeader.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblVideoHeader.ForeColor = Color.FromArgb(140, 140, 152);
            lblVideoHeader.Location = new Point(16, 358);
            lblVideoHeader.Name = "lblVideoHeader";
            lblVideoHeader.Size = new Size(1168, 17);
            lblVideoHeader.TabIndex = 0;
            lblVideoHeader.Text = "VIDEO FILES AND EXPORTS";
            // 
            // lblFfmpeg
            // 
            lblFfmpeg.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblFfmpeg.Location = new Point(16, 380);
            lblFfmpeg.Name = "lblFfmpeg";
            lblFfmpeg.Size = new Size(1168, 17);
            lblFfmpeg.TabIndex = 0;
            lblFfmpeg.Text = "ffmpeg.exe (optional — only needed for videos whose audio Windows can't read, e.g. some .mkv or .webm files)";
            // 
            // txtFfmpeg
            // 
            txtFfmpeg.BackColor = Color.FromArgb(44, 44, 52);
            txtFfmpeg.BorderStyle = BorderStyle.FixedSingle;
            txtFfmpeg.ForeColor = Color.FromArgb(235, 235, 240);
            txtFfmpeg.Location = new Point(16, 402);
            txtFfmpeg.Name = "txtFfmpeg";
            txtFfmpeg.Size = new Size(830, 24);
            txtFfmpeg.TabIndex = 4;
            txtFfmpeg.TextChanged += txtFfmpeg_TextChanged;
            // 
            // btnFfmpegBrowse
            // 
            btnFfmpegBrowse.BackColor = Color.FromArgb(60, 60, 70);
            btnFfmpegBrowse.FlatAppearance.BorderSize = 0;
            btnFfmpegBrowse.FlatStyle = FlatStyle.Flat;
            btnFfmpegBrowse.Location = new Point(854, 400);
            btnFfmpegBrowse.Name = "btnFfmpegBrowse";
            btnFfmpegBrowse.Size = new Size(98, 28);
            btnFfmpegBrowse.TabIndex = 5;
            btnFfmpegBrowse.Text = "Browse…";
            btnFfmpegBrowse.UseVisualStyleBackColor = false;
            btnFfmpegBrowse.Click += btnFfmpegBrowse_Click;
            // 
            // lblFfmpegStatus
            // 
            lblFfmpegStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblFfmpegStatus.AutoEllipsis = true;
            lblFfmpegStatus.Font = new Font("Consolas", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblFfmpegStatus.ForeColor = Color.FromArgb(90, 170, 255);
            lblFfmpegStatus.Location = new Point(16, 430);
            lblFfmpegStatus.Name = "lblFfmpegStatus";
            lblFfmpegStatus.Size = new Size(1168, 20);
            lblFfmpegStatus.TabIndex = 0;
            lblFfmpegStatus.UseMnemonic = false;
            // 
            // lblMediaFolder
            // 
            lblMediaFolder.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblMediaFolder.Location = new Point(16, 460);
            lblMediaFolder.Name = "lblMediaFolder";
            lblMediaFolder.Size = new Size(1168, 17);
            lblMediaFolder.TabIndex = 0;
            lblMediaFolder.Text = "Folder for audio converted from video, and for exported cues";
            // 
            // txtMediaFolder
            // 
            txtMediaFolder.BackColor = Color.FromArgb(44, 44, 52);
            txtMediaFolder.BorderStyle = BorderStyle.FixedSingle;
            txtMediaFolder.ForeColor = Color.FromArgb(235, 235, 240);
            txtMediaFolder.Location = new Point(16, 482);
            txtMediaFolder.Name = "txtMediaFolder";
            txtMediaFolder.Size = new Size(830, 24);
            txtMediaFolder.TabIndex = 6;
            txtMediaFolder.TextChanged += txtMediaFolder_TextChanged;
            // 
            // btnMediaFolderBrowse
            // 
            btnMediaFolderBrowse.BackColor = Color.FromArgb(60, 60, 70);
            btnMediaFolderBrowse.FlatAppearance.BorderSize = 0;
            btnMediaFolderBrowse.FlatStyle = FlatStyle.Flat;
            btnMediaFolderBrowse.Location = new Point(854, 480);
            btnMediaFolderBrowse.Name = "btnMediaFolderBrowse";
            btnMediaFolderBrowse.Size = new Size(98, 28);
            btnMediaFolderBrowse.TabIndex = 7;
            btnMediaFolderBrowse.Text = "Browse…";
            btnMediaFolderBrowse.UseVisualStyleBackColor = false;
            btnMediaFolderBrowse.Click += btnMediaFolderBrowse_Click;
            // 
            // lblMediaFolderNote
            // 
            lblMediaFolderNote.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblMediaFolderNote.ForeColor = Color.FromArgb(140, 140, 152);
            lblMediaFolderNote.Location = new Point(16, 512);
            lblMediaFolderNote.Name = "lblMediaFolderNote";
            lblMediaFolderNote.Size = new Size(1168, 40);
            lblMediaFolderNote.TabIndex = 0;
            // 
            // _toolsPage
            // 
            _toolsPage.AutoScroll = true;
            _toolsPage.BackColor = Color.FromArgb(34, 34, 40);
            _toolsPage.Controls.Add(tlsLblHead);
            _toolsPage.Controls.Add(tlsLblExportHead);
            _toolsPage.Controls.Add(tlsLblExportText);
            _toolsPage.Controls.Add(tlsBtnExport);
            _toolsPage.Controls.Add(tlsBtnImport);
            _toolsPage.Controls.Add(tlsLblSel);
            _toolsPage.Controls.Add(tlsLblMatchHead);
            _toolsPage.Controls.Add(tlsLblMatchText);
            _toolsPage.Controls.Add(tlsLblTarget);
            _toolsPage.Controls.Add(tlsNudTarget);
            _toolsPage.Controls.Add(tlsLblDbfs);
            _toolsPage.Controls.Add(tlsRbAll);
            _toolsPage.Controls.Add(tlsRbSel);
            _toolsPage.Controls.Add(tlsBtnRun);
            _toolsPage.Controls.Add(tlsBtnUndo);
            _toolsPage.Controls.Add(tlsLblProgress);
            _toolsPage.Controls.Add(tlsList);
            _toolsPage.Location = new Point(4, 32);
            _toolsPage.Name = "_toolsPage";
            _toolsPage.Size = new Size(1365, 657);
            _toolsPage.TabIndex = 9;
            _toolsPage.Text = "Tools";
            // 
            // tlsLblHead
            // 
            tlsLblHead.AutoSize = true;
            tlsLblHead.Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point, 0);
            tlsLblHead.ForeColor = Color.FromArgb(235, 235, 240);
            tlsLblHead.Location = new Point(16, 14);
            tlsLblHead.Name = "tlsLblHead";
            tlsLblHead.Size = new Size(71, 19);
            tlsLblHead.TabIndex = 0;
            tlsLblHead.Text = "Cue tools";
            tlsLblHead.UseMnemonic = false;
            // 
            // tlsLblExportHead
            // 
            tlsLblExportHead.AutoSize = true;
            tlsLblExportHead.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold, GraphicsUnit.Point, 0);
            tlsLblExportHead.ForeColor = Color.FromArgb(80, 228, 255);
            tlsLblExportHead.Location = new Point(16, 48);
            tlsLblExportHead.Name = "tlsLblExportHead";
            tlsLblExportHead.Size = new Size(152, 17);
            tlsLblExportHead.TabIndex = 1;
            tlsLblExportHead.Text = "Export and import cues";
            tlsLblExportHead.UseMnemonic = false;
            // 
            // tlsLblExportText
            // 
            tlsLblExportText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            tlsLblExportText.ForeColor = Color.FromArgb(140, 140, 152);
            tlsLblExportText.Location = new Point(16, 70);
            tlsLblExportText.Name = "tlsLblExportText";
            tlsLblExportText.Size = new Size(1168, 40);
            tlsLblExportText.TabIndex = 2;
            tlsLblExportText.Text = resources.GetString("tlsLblExportText.Text");
            tlsLblExportText.UseMnemonic = false;
            // 
            // tlsBtnExport
            // 
            tlsBtnExport.BackColor = Color.FromArgb(28, 110, 124);
            tlsBtnExport.FlatAppearance.BorderSize = 0;
            tlsBtnExport.FlatStyle = FlatStyle.Flat;
            tlsBtnExport.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold, GraphicsUnit.Point, 0);
            tlsBtnExport.ForeColor = Color.White;
            tlsBtnExport.Location = new Point(16, 114);
            tlsBtnExport.Name = "tlsBtnExport";
            tlsBtnExport.Size = new Size(200, 32);
            tlsBtnExport.TabIndex = 3;
            tlsBtnExport.Text = "Export selected cues…";
            tlsBtnExport.UseVisualStyleBackColor = false;
            // 
            // tlsBtnImport
            // 
            tlsBtnImport.BackColor = Color.FromArgb(60, 60, 70);
            tlsBtnImport.FlatAppearance.BorderSize = 0;
            tlsBtnImport.FlatStyle = FlatStyle.Flat;
            tlsBtnImport.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold, GraphicsUnit.Point, 0);
            tlsBtnImport.ForeColor = Color.White;
            tlsBtnImport.Location = new Point(226, 114);
            tlsBtnImport.Name = "tlsBtnImport";
            tlsBtnImport.Size = new Size(160, 32);
            tlsBtnImport.TabIndex = 4;
            tlsBtnImport.Text = "Import cues…";
            tlsBtnImport.UseVisualStyleBackColor = false;
            // 
            // tlsLblSel
            // 
            tlsLblSel.AutoSize = true;
            tlsLblSel.ForeColor = Color.FromArgb(140, 140, 152);
            tlsLblSel.Location = new Point(400, 121);
            tlsLblSel.Name = "tlsLblSel";
            tlsLblSel.Size = new Size(0, 17);
            tlsLblSel.TabIndex = 5;
            tlsLblSel.UseMnemonic = false;
            // 
            // tlsLblMatchHead
            // 
            tlsLblMatchHead.AutoSize = true;
            tlsLblMatchHead.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold, GraphicsUnit.Point, 0);
            tlsLblMatchHead.ForeColor = Color.FromArgb(80, 228, 255);
            tlsLblMatchHead.Location = new Point(16, 172);
            tlsLblMatchHead.Name = "tlsLblMatchHead";
            tlsLblMatchHead.Size = new Size(159, 17);
            tlsLblMatchHead.TabIndex = 6;
            tlsLblMatchHead.Text = "Match the loudest peaks";
            tlsLblMatchHead.UseMnemonic = false;
            // 
            // tlsLblMatchText
            // 
            tlsLblMatchText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            tlsLblMatchText.ForeColor = Color.FromArgb(140, 140, 152);
            tlsLblMatchText.Location = new Point(16, 194);
            tlsLblMatchText.Name = "tlsLblMatchText";
            tlsLblMatchText.Size = new Size(1168, 74);
            tlsLblMatchText.TabIndex = 7;
            tlsLblMatchText.Text = resources.GetString("tlsLblMatchText.Text");
            tlsLblMatchText.UseMnemonic = false;
            // 
            // tlsLblTarget
            // 
            tlsLblTarget.AutoSize = true;
            tlsLblTarget.ForeColor = Color.FromArgb(235, 235, 240);
            tlsLblTarget.Location = new Point(16, 278);
            tlsLblTarget.Name = "tlsLblTarget";
            tlsLblTarget.Size = new Size(77, 17);
            tlsLblTarget.TabIndex = 8;
            tlsLblTarget.Text = "Target peak";
            tlsLblTarget.UseMnemonic = false;
            // 
            // tlsNudTarget
            // 
            tlsNudTarget.BackColor = Color.FromArgb(44, 44, 52);
            tlsNudTarget.DecimalPlaces = 1;
            tlsNudTarget.ForeColor = Color.FromArgb(235, 235, 240);
            tlsNudTarget.Increment = new decimal(new int[] { 5, 0, 0, 65536 });
            tlsNudTarget.Location = new Point(110, 275);
            tlsNudTarget.Maximum = new decimal(new int[] { 0, 0, 0, 0 });
            tlsNudTarget.Minimum = new decimal(new int[] { 30, 0, 0, -2147483648 });
            tlsNudTarget.Name = "tlsNudTarget";
            tlsNudTarget.Size = new Size(70, 24);
            tlsNudTarget.TabIndex = 9;
            tlsNudTarget.Value = new decimal(new int[] { 3, 0, 0, -2147483648 });
            // 
            // tlsLblDbfs
            // 
            tlsLblDbfs.AutoSize = true;
            tlsLblDbfs.ForeColor = Color.FromArgb(140, 140, 152);
            tlsLblDbfs.Location = new Point(186, 278);
            tlsLblDbfs.Name = "tlsLblDbfs";
            tlsLblDbfs.Size = new Size(36, 17);
            tlsLblDbfs.TabIndex = 10;
            tlsLblDbfs.Text = "dBFS";
            tlsLblDbfs.UseMnemonic = false;
            // 
            // tlsRbAll
            // 
            tlsRbAll.AutoSize = true;
            tlsRbAll.Checked = true;
            tlsRbAll.ForeColor = Color.FromArgb(235, 235, 240);
            tlsRbAll.Location = new Point(250, 276);
            tlsRbAll.Name = "tlsRbAll";
            tlsRbAll.Size = new Size(70, 21);
            tlsRbAll.TabIndex = 11;
            tlsRbAll.TabStop = true;
            tlsRbAll.Text = "All cues";
            tlsRbAll.UseVisualStyleBackColor = true;
            // 
            // tlsRbSel
            // 
            tlsRbSel.AutoSize = true;
            tlsRbSel.ForeColor = Color.FromArgb(235, 235, 240);
            tlsRbSel.Location = new Point(340, 276);
            tlsRbSel.Name = "tlsRbSel";
            tlsRbSel.Size = new Size(133, 21);
            tlsRbSel.TabIndex = 12;
            tlsRbSel.TabStop = true;
            tlsRbSel.Text = "Selected cues only";
            tlsRbSel.UseVisualStyleBackColor = true;
            // 
            // tlsBtnRun
            // 
            tlsBtnRun.BackColor = Color.FromArgb(32, 150, 72);
            tlsBtnRun.FlatAppearance.BorderSize = 0;
            tlsBtnRun.FlatStyle = FlatStyle.Flat;
            tlsBtnRun.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold, GraphicsUnit.Point, 0);
            tlsBtnRun.ForeColor = Color.White;
            tlsBtnRun.Location = new Point(520, 270);
            tlsBtnRun.Name = "tlsBtnRun";
            tlsBtnRun.Size = new Size(140, 32);
            tlsBtnRun.TabIndex = 13;
            tlsBtnRun.Text = "Match peaks";
            tlsBtnRun.UseVisualStyleBackColor = false;
            // 
            // tlsBtnUndo
            // 
            tlsBtnUndo.BackColor = Color.FromArgb(190, 50, 50);
            tlsBtnUndo.FlatAppearance.BorderSize = 0;
            tlsBtnUndo.FlatStyle = FlatStyle.Flat;
            tlsBtnUndo.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold, GraphicsUnit.Point, 0);
            tlsBtnUndo.ForeColor = Color.White;
            tlsBtnUndo.Location = new Point(670, 270);
            tlsBtnUndo.Name = "tlsBtnUndo";
            tlsBtnUndo.Size = new Size(100, 32);
            tlsBtnUndo.TabIndex = 14;
            tlsBtnUndo.Text = "Undo";
            tlsBtnUndo.UseVisualStyleBackColor = false;
            // 
            // tlsLblProgress
            // 
            tlsLblProgress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            tlsLblProgress.ForeColor = Color.FromArgb(235, 235, 240);
            tlsLblProgress.Location = new Point(16, 312);
            tlsLblProgress.Name = "tlsLblProgress";
            tlsLblProgress.Size = new Size(1168, 20);
            tlsLblProgress.TabIndex = 15;
            tlsLblProgress.UseMnemonic = false;
            // 
            // tlsList
            // 
            tlsList.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            tlsList.BackColor = Color.FromArgb(30, 30, 36);
            tlsList.BorderStyle = BorderStyle.FixedSingle;
            tlsList.Columns.AddRange(new ColumnHeader[] { tlsColNum, tlsColCue, tlsColPeak, tlsColBefore, tlsColNow, tlsColNote });
            tlsList.ForeColor = Color.FromArgb(235, 235, 240);
            tlsList.FullRowSelect = true;
            tlsList.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            tlsList.Location = new Point(16, 336);
            tlsList.Name = "tlsList";
            tlsList.Size = new Size(1168, 300);
            tlsList.TabIndex = 16;
            tlsList.UseCompatibleStateImageBehavior = false;
            tlsList.View = View.Details;
            // 
            // tlsColNum
            // 
            tlsColNum.Text = "#";
            tlsColNum.Width = 44;
            // 
            // tlsColCue
            // 
            tlsColCue.Text = "Cue";
            tlsColCue.Width = 300;
            // 
            // tlsColPeak
            // 
            tlsColPeak.Text = "Loudest peak";
            tlsColPeak.TextAlign = HorizontalAlignment.Right;
            tlsColPeak.Width = 110;
            // 
            // tlsColBefore
            // 
            tlsColBefore.Text = "Volume before";
            tlsColBefore.TextAlign = HorizontalAlignment.Right;
            tlsColBefore.Width = 110;
            // 
            // tlsColNow
            // 
            tlsColNow.Text = "Volume now";
            tlsColNow.TextAlign = HorizontalAlignment.Right;
            tlsColNow.Width = 110;
            // 
            // tlsColNote
            // 
            tlsColNote.Text = "Note";
            tlsColNote.Width = 220;
            // 
            // _licPage
            // 
            _licPage.BackColor = Color.FromArgb(34, 34, 40);
            _licPage.Controls.Add(_lblLicEdition);
            _licPage.Controls.Add(_lblLicDetail);
            _licPage.Controls.Add(licLblKey);
            _licPage.Controls.Add(_txtLicKey);
            _licPage.Controls.Add(licBtnActivate);
            _licPage.Controls.Add(licBtnRemove);
            _licPage.Controls.Add(licTxtTable);
            _licPage.Controls.Add(licLblUpdates);
            _licPage.Controls.Add(licBtnCheckUpdates);
            _licPage.Controls.Add(licChkUpdates);
            _licPage.Controls.Add(licBtnUpgrade);
            _licPage.Controls.Add(licLblActivation);
            _licPage.Controls.Add(licBtnOffline);
            _licPage.Controls.Add(licLnkManage);
            _licPage.Location = new Point(4, 32);
            _licPage.Name = "_licPage";
            _licPage.Size = new Size(1365, 657);
            _licPage.TabIndex = 10;
            _licPage.Text = "License";
            // 
            // _lblLicEdition
            // 
            _lblLicEdition.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _lblLicEdition.Font = new Font("Segoe UI", 16F, FontStyle.Bold, GraphicsUnit.Point, 0);
            _lblLicEdition.ForeColor = Color.FromArgb(235, 235, 240);
            _lblLicEdition.Location = new Point(16, 16);
            _lblLicEdition.Name = "_lblLicEdition";
            _lblLicEdition.Size = new Size(1168, 34);
            _lblLicEdition.TabIndex = 0;
            _lblLicEdition.UseMnemonic = false;
            // 
            // _lblLicDetail
            // 
            _lblLicDetail.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _lblLicDetail.ForeColor = Color.FromArgb(140, 140, 152);
            _lblLicDetail.Location = new Point(18, 52);
            _lblLicDetail.Name = "_lblLicDetail";
            _lblLicDetail.Size = new Size(1166, 22);
            _lblLicDetail.TabIndex = 1;
            _lblLicDetail.UseMnemonic = false;
            // 
            // licLblKey
            // 
            licLblKey.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            licLblKey.ForeColor = Color.FromArgb(235, 235, 240);
            licLblKey.Location = new Point(16, 120);
            licLblKey.Name = "licLblKey";
            licLblKey.Size = new Size(1168, 20);
            licLblKey.TabIndex = 2;
            licLblKey.Text = "License key (paste the whole key, starting SC1-). Activating needs the internet once; for an offline computer use Offline activation.";
            licLblKey.UseMnemonic = false;
            // 
            // _txtLicKey
            // 
            _txtLicKey.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _txtLicKey.BackColor = Color.FromArgb(28, 28, 33);
            _txtLicKey.BorderStyle = BorderStyle.FixedSingle;
            _txtLicKey.Font = new Font("Consolas", 10F, FontStyle.Regular, GraphicsUnit.Point, 0);
            _txtLicKey.ForeColor = Color.FromArgb(235, 235, 240);
            _txtLicKey.Location = new Point(16, 142);
            _txtLicKey.Multiline = true;
            _txtLicKey.Name = "_txtLicKey";
            _txtLicKey.ScrollBars = ScrollBars.Vertical;
            _txtLicKey.Size = new Size(1168, 64);
            _txtLicKey.TabIndex = 3;
            // 
            // licBtnActivate
            // 
            licBtnActivate.BackColor = Color.FromArgb(32, 150, 72);
            licBtnActivate.FlatAppearance.BorderSize = 0;
            licBtnActivate.FlatStyle = FlatStyle.Flat;
        }
    }
}
