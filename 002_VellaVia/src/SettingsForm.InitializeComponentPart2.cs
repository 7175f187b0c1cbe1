/*
 * Sets layout, dark colors, numeric ranges and texts for the Defaults, Access and Email pages.
 */
using System.ComponentModel;

namespace VellaVia;

public partial class SettingsForm : Form
{
    private void InitializeComponentPart2()
    {
        ComponentResourceManager resources = new ComponentResourceManager(typeof(SettingsForm));

        // ---------------- Defaults page ----------------
        _defPage.Controls.Add(defLblCueList);
        _defPage.Controls.Add(defChkWaves);
        _defPage.Controls.Add(defLblWavesNote);
        _defPage.Location = new Point(4, 32);
        _defPage.Name = "_defPage";
        _defPage.Size = new Size(1365, 657);
        _defPage.TabIndex = 2;
        _defPage.Text = "Defaults";

        defLblHead.AutoSize = true;
        defLblHead.Font = new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Point, 0);
        defLblHead.ForeColor = Color.FromArgb(235, 235, 240);
        defLblHead.Location = new Point(16, 14);
        defLblHead.Name = "defLblHead";
        defLblHead.Size = new Size(151, 19);
        defLblHead.TabIndex = 0;
        defLblHead.Text = "New cues start with…";
        defLblHead.UseMnemonic = false;

        defLblNote.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        defLblNote.ForeColor = Color.FromArgb(140, 140, 152);
        defLblNote.Location = new Point(16, 38);
        defLblNote.Name = "defLblNote";
        defLblNote.Size = new Size(469, 39);
        defLblNote.TabIndex = 1;
        defLblNote.Text = "Applies to cues and quick hits added from now on (files, YouTube links, empty cues). Existing cues don't change.";
        defLblNote.UseMnemonic = false;

        defLblMode.AutoSize = true;
        defLblMode.ForeColor = Color.FromArgb(235, 235, 240);
        defLblMode.Location = new Point(16, 93);
        defLblMode.Name = "defLblMode";
        defLblMode.Size = new Size(69, 17);
        defLblMode.TabIndex = 2;
        defLblMode.Text = "Play mode";
        defLblMode.UseMnemonic = false;

        defCboMode.BackColor = Color.FromArgb(44, 44, 52);
        defCboMode.DropDownStyle = ComboBoxStyle.DropDownList;
        defCboMode.FlatStyle = FlatStyle.Flat;
        defCboMode.ForeColor = Color.FromArgb(235, 235, 240);
        defCboMode.Location = new Point(150, 90);
        defCboMode.Name = "defCboMode";
        defCboMode.Size = new Size(200, 25);
        defCboMode.TabIndex = 3;

        defNudLoop.BackColor = Color.FromArgb(44, 44, 52);
        defNudLoop.ForeColor = Color.FromArgb(235, 235, 240);
        defNudLoop.Location = new Point(150, 124);
        defNudLoop.Maximum = 999m;
        defNudLoop.Minimum = 2m;
        defNudLoop.Name = "defNudLoop";
        defNudLoop.Size = new Size(80, 24);
        defNudLoop.TabIndex = 4;
        defNudLoop.TextAlign = HorizontalAlignment.Center;
        defNudLoop.Value = 2m;

        defLblTimes.AutoSize = true;
        defLblTimes.ForeColor = Color.FromArgb(235, 235, 240);
        defLblTimes.Location = new Point(236, 127);
        defLblTimes.Name = "defLblTimes";
        defLblTimes.Size = new Size(39, 17);
        defLblTimes.TabIndex = 5;
        defLblTimes.Text = "times";
        defLblTimes.UseMnemonic = false;

        defLblLoopNote.AutoSize = true;
        defLblLoopNote.ForeColor = Color.FromArgb(140, 140, 152);
        defLblLoopNote.Location = new Point(282, 127);
        defLblLoopNote.Name = "defLblLoopNote";
        defLblLoopNote.Size = new Size(230, 17);
        defLblLoopNote.TabIndex = 6;
        defLblLoopNote.Text = "for the two Loop modes (2 or more)";
        defLblLoopNote.UseMnemonic = false;

        defLblVolume.AutoSize = true;
        defLblVolume.ForeColor = Color.FromArgb(235, 235, 240);
        defLblVolume.Location = new Point(16, 181);
        defLblVolume.Name = "defLblVolume";
        defLblVolume.Size = new Size(78, 17);
        defLblVolume.TabIndex = 7;
        defLblVolume.Text = "Volume (dB)";
        defLblVolume.UseMnemonic = false;

        defNudVolume.BackColor = Color.FromArgb(44, 44, 52);
        defNudVolume.DecimalPlaces = 1;
        defNudVolume.ForeColor = Color.FromArgb(235, 235, 240);
        defNudVolume.Increment = 0.1m;
        defNudVolume.Location = new Point(150, 178);
        defNudVolume.Maximum = 12m;
        defNudVolume.Minimum = -60m;
        defNudVolume.Name = "defNudVolume";
        defNudVolume.Size = new Size(80, 24);
        defNudVolume.TabIndex = 8;
        defNudVolume.TextAlign = HorizontalAlignment.Center;

        defLblFadeIn.AutoSize = true;
        defLblFadeIn.ForeColor = Color.FromArgb(235, 235, 240);
        defLblFadeIn.Location = new Point(16, 215);
        defLblFadeIn.Name = "defLblFadeIn";
        defLblFadeIn.Size = new Size(68, 17);
        defLblFadeIn.TabIndex = 9;
        defLblFadeIn.Text = "Fade in (s)";
        defLblFadeIn.UseMnemonic = false;

        defNudFadeIn.BackColor = Color.FromArgb(44, 44, 52);
        defNudFadeIn.DecimalPlaces = 2;
        defNudFadeIn.ForeColor = Color.FromArgb(235, 235, 240);
        defNudFadeIn.Increment = 0.1m;
        defNudFadeIn.Location = new Point(150, 212);
        defNudFadeIn.Maximum = 60m;
        defNudFadeIn.Name = "defNudFadeIn";
        defNudFadeIn.Size = new Size(80, 24);
        defNudFadeIn.TabIndex = 10;
        defNudFadeIn.TextAlign = HorizontalAlignment.Center;

        defLblFadeOut.AutoSize = true;
        defLblFadeOut.ForeColor = Color.FromArgb(235, 235, 240);
        defLblFadeOut.Location = new Point(250, 215);
        defLblFadeOut.Name = "defLblFadeOut";
        defLblFadeOut.Size = new Size(77, 17);
        defLblFadeOut.TabIndex = 11;
        defLblFadeOut.Text = "Fade out (s)";
        defLblFadeOut.UseMnemonic = false;

        defNudFadeOut.BackColor = Color.FromArgb(44, 44, 52);
        defNudFadeOut.DecimalPlaces = 2;
        defNudFadeOut.ForeColor = Color.FromArgb(235, 235, 240);
        defNudFadeOut.Increment = 0.1m;
        defNudFadeOut.Location = new Point(356, 212);
        defNudFadeOut.Maximum = 60m;
        defNudFadeOut.Name = "defNudFadeOut";
        defNudFadeOut.Size = new Size(80, 24);
        defNudFadeOut.TabIndex = 12;
        defNudFadeOut.TextAlign = HorizontalAlignment.Center;

        defLblPostWait.AutoSize = true;
        defLblPostWait.ForeColor = Color.FromArgb(235, 235, 240);
        defLblPostWait.Location = new Point(16, 249);
        defLblPostWait.Name = "defLblPostWait";
        defLblPostWait.Size = new Size(79, 17);
        defLblPostWait.TabIndex = 13;
        defLblPostWait.Text = "Post-wait (s)";
        defLblPostWait.UseMnemonic = false;

        defNudPostWait.BackColor = Color.FromArgb(44, 44, 52);
        defNudPostWait.DecimalPlaces = 1;
        defNudPostWait.ForeColor = Color.FromArgb(235, 235, 240);
        defNudPostWait.Increment = 0.1m;
        defNudPostWait.Location = new Point(150, 246);
        defNudPostWait.Maximum = 600m;
        defNudPostWait.Minimum = -600m;
        defNudPostWait.Name = "defNudPostWait";
        defNudPostWait.Size = new Size(80, 24);
        defNudPostWait.TabIndex = 14;
        defNudPostWait.TextAlign = HorizontalAlignment.Center;

        defLblGoLock.AutoSize = true;
        defLblGoLock.ForeColor = Color.FromArgb(235, 235, 240);
        defLblGoLock.Location = new Point(250, 249);
        defLblGoLock.Name = "defLblGoLock";
        defLblGoLock.Size = new Size(72, 17);
        defLblGoLock.TabIndex = 15;
        defLblGoLock.Text = "GO lock (s)";
        defLblGoLock.UseMnemonic = false;

        defNudGoLock.BackColor = Color.FromArgb(44, 44, 52);
        defNudGoLock.DecimalPlaces = 1;
        defNudGoLock.ForeColor = Color.FromArgb(235, 235, 240);
        defNudGoLock.Increment = 0.1m;
        defNudGoLock.Location = new Point(356, 246);
        defNudGoLock.Maximum = 600m;
        defNudGoLock.Minimum = -600m;
        defNudGoLock.Name = "defNudGoLock";
        defNudGoLock.Size = new Size(80, 24);
        defNudGoLock.TabIndex = 16;
        defNudGoLock.TextAlign = HorizontalAlignment.Center;

        defLblBehavior.AutoSize = true;
        defLblBehavior.Font = new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Point, 0);
        defLblBehavior.ForeColor = Color.FromArgb(235, 235, 240);
        defLblBehavior.Location = new Point(13, 298);
        defLblBehavior.Name = "defLblBehavior";
        defLblBehavior.Size = new Size(69, 19);
        defLblBehavior.TabIndex = 17;
        defLblBehavior.Text = "Behavior";
        defLblBehavior.UseMnemonic = false;

        defChkStopAll.AutoSize = true;
        defChkStopAll.ForeColor = Color.FromArgb(235, 235, 240);
        defChkStopAll.Location = new Point(16, 322);
        defChkStopAll.Name = "defChkStopAll";
        defChkStopAll.Size = new Size(217, 21);
        defChkStopAll.TabIndex = 18;
        defChkStopAll.Text = "Stop all other cues when it starts";
        defChkStopAll.UseVisualStyleBackColor = true;

        defChkStopPrevious.AutoSize = true;
        defChkStopPrevious.ForeColor = Color.FromArgb(235, 235, 240);
        defChkStopPrevious.Location = new Point(16, 348);
        defChkStopPrevious.Name = "defChkStopPrevious";
        defChkStopPrevious.Size = new Size(235, 21);
        defChkStopPrevious.TabIndex = 19;
        defChkStopPrevious.Text = "Stop the previous cue when it starts";
        defChkStopPrevious.UseVisualStyleBackColor = true;

        defChkStartNext.AutoSize = true;
        defChkStartNext.ForeColor = Color.FromArgb(235, 235, 240);
        defChkStartNext.Location = new Point(16, 374);
        defChkStartNext.Name = "defChkStartNext";
        defChkStartNext.Size = new Size(171, 21);
        defChkStartNext.TabIndex = 20;
        defChkStartNext.Text = "Start the next cue as well";
        defChkStartNext.UseVisualStyleBackColor = true;

        defChkDuck.AutoSize = true;
        defChkDuck.ForeColor = Color.FromArgb(235, 235, 240);
        defChkDuck.Location = new Point(16, 400);
        defChkDuck.Name = "defChkDuck";
        defChkDuck.Size = new Size(138, 21);
        defChkDuck.TabIndex = 21;
        defChkDuck.Text = "Duck other cues by";
        defChkDuck.UseVisualStyleBackColor = true;

        defNudDuck.BackColor = Color.FromArgb(44, 44, 52);
        defNudDuck.ForeColor = Color.FromArgb(235, 235, 240);
        defNudDuck.Location = new Point(180, 398);
        defNudDuck.Name = "defNudDuck";
        defNudDuck.Size = new Size(80, 24);
        defNudDuck.TabIndex = 22;
        defNudDuck.TextAlign = HorizontalAlignment.Center;

        defLblPercent.AutoSize = true;
        defLblPercent.ForeColor = Color.FromArgb(235, 235, 240);
        defLblPercent.Location = new Point(264, 401);
        defLblPercent.Name = "defLblPercent";
        defLblPercent.Size = new Size(19, 17);
        defLblPercent.TabIndex = 23;
        defLblPercent.Text = "%";
        defLblPercent.UseMnemonic = false;

        defChkDuckHits.AutoSize = true;
        defChkDuckHits.ForeColor = Color.FromArgb(235, 235, 240);
        defChkDuckHits.Location = new Point(300, 400);
        defChkDuckHits.Name = "defChkDuckHits";
        defChkDuckHits.Size = new Size(145, 21);
        defChkDuckHits.TabIndex = 24;
        defChkDuckHits.Text = "Duck Quick Hits also";
        defChkDuckHits.UseVisualStyleBackColor = true;

        defLblTriggers.AutoSize = true;
        defLblTriggers.Font = new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Point, 0);
        defLblTriggers.ForeColor = Color.FromArgb(235, 235, 240);
        defLblTriggers.Location = new Point(522, 19);
        defLblTriggers.Name = "defLblTriggers";
        defLblTriggers.Size = new Size(64, 19);
        defLblTriggers.TabIndex = 25;
        defLblTriggers.Text = "Triggers";
        defLblTriggers.UseMnemonic = false;

        defChkMidi.AutoSize = true;
        defChkMidi.ForeColor = Color.FromArgb(235, 235, 240);
        defChkMidi.Location = new Point(526, 44);
        defChkMidi.Name = "defChkMidi";
        defChkMidi.Size = new Size(246, 21);
        defChkMidi.TabIndex = 26;
        defChkMidi.Text = "MIDI note trigger, numbered in order";
        defChkMidi.UseVisualStyleBackColor = true;

        defLblFirstNote.AutoSize = true;
        defLblFirstNote.ForeColor = Color.FromArgb(235, 235, 240);
        defLblFirstNote.Location = new Point(546, 75);
        defLblFirstNote.Name = "defLblFirstNote";
        defLblFirstNote.Size = new Size(60, 17);
        defLblFirstNote.TabIndex = 27;
        defLblFirstNote.Text = "first note";
        defLblFirstNote.UseMnemonic = false;

        defNudMidiStart.BackColor = Color.FromArgb(44, 44, 52);
        defNudMidiStart.ForeColor = Color.FromArgb(235, 235, 240);
        defNudMidiStart.Location = new Point(646, 72);
        defNudMidiStart.Maximum = 127m;
        defNudMidiStart.Name = "defNudMidiStart";
        defNudMidiStart.Size = new Size(80, 24);
        defNudMidiStart.TabIndex = 28;
        defNudMidiStart.TextAlign = HorizontalAlignment.Center;

        defLblMidiChannel.AutoSize = true;
        defLblMidiChannel.ForeColor = Color.FromArgb(235, 235, 240);
        defLblMidiChannel.Location = new Point(740, 75);
        defLblMidiChannel.Name = "defLblMidiChannel";
        defLblMidiChannel.Size = new Size(52, 17);
        defLblMidiChannel.TabIndex = 29;
        defLblMidiChannel.Text = "channel";
        defLblMidiChannel.UseMnemonic = false;

        defNudMidiChannel.BackColor = Color.FromArgb(44, 44, 52);
        defNudMidiChannel.ForeColor = Color.FromArgb(235, 235, 240);
        defNudMidiChannel.Location = new Point(806, 72);
        defNudMidiChannel.Maximum = 16m;
        defNudMidiChannel.Name = "defNudMidiChannel";
        defNudMidiChannel.Size = new Size(80, 24);
        defNudMidiChannel.TabIndex = 30;
        defNudMidiChannel.TextAlign = HorizontalAlignment.Center;

        defLblMidiAction.AutoSize = true;
        defLblMidiAction.ForeColor = Color.FromArgb(235, 235, 240);
        defLblMidiAction.Location = new Point(546, 107);
        defLblMidiAction.Name = "defLblMidiAction";
        defLblMidiAction.Size = new Size(43, 17);
        defLblMidiAction.TabIndex = 31;
        defLblMidiAction.Text = "action";
        defLblMidiAction.UseMnemonic = false;

        defCboMidiAction.BackColor = Color.FromArgb(44, 44, 52);
        defCboMidiAction.DropDownStyle = ComboBoxStyle.DropDownList;
        defCboMidiAction.FlatStyle = FlatStyle.Flat;
        defCboMidiAction.ForeColor = Color.FromArgb(235, 235, 240);
        defCboMidiAction.Items.AddRange(new object[] { "Start", "Stop", "Panic (fade out)" });
        defCboMidiAction.Location = new Point(646, 104);
        defCboMidiAction.Name = "defCboMidiAction";
        defCboMidiAction.Size = new Size(150, 25);
        defCboMidiAction.TabIndex = 32;

        defChkDmx.AutoSize = true;
        defChkDmx.ForeColor = Color.FromArgb(235, 235, 240);
        defChkDmx.Location = new Point(526, 138);
        defChkDmx.Name = "defChkDmx";
        defChkDmx.Size = new Size(218, 21);
        defChkDmx.TabIndex = 33;
        defChkDmx.Text = "DMX trigger, numbered in order";
        defChkDmx.UseVisualStyleBackColor = true;

        defLblFirstChannel.AutoSize = true;
        defLblFirstChannel.ForeColor = Color.FromArgb(235, 235, 240);
        defLblFirstChannel.Location = new Point(546, 169);
        defLblFirstChannel.Name = "defLblFirstChannel";
        defLblFirstChannel.Size = new Size(78, 17);
        defLblFirstChannel.TabIndex = 34;
        defLblFirstChannel.Text = "first channel";
        defLblFirstChannel.UseMnemonic = false;

        defNudDmxStart.BackColor = Color.FromArgb(44, 44, 52);
        defNudDmxStart.ForeColor = Color.FromArgb(235, 235, 240);
        defNudDmxStart.Location = new Point(646, 166);
        defNudDmxStart.Maximum = 512m;
        defNudDmxStart.Minimum = 1m;
        defNudDmxStart.Name = "defNudDmxStart";
        defNudDmxStart.Size = new Size(80, 24);
        defNudDmxStart.TabIndex = 35;
        defNudDmxStart.TextAlign = HorizontalAlignment.Center;
        defNudDmxStart.Value = 1m;

        defLblDmxAction.AutoSize = true;
        defLblDmxAction.ForeColor = Color.FromArgb(235, 235, 240);
        defLblDmxAction.Location = new Point(546, 201);
        defLblDmxAction.Name = "defLblDmxAction";
        defLblDmxAction.Size = new Size(43, 17);
        defLblDmxAction.TabIndex = 36;
        defLblDmxAction.Text = "action";
        defLblDmxAction.UseMnemonic = false;

        defCboDmxAction.BackColor = Color.FromArgb(44, 44, 52);
        defCboDmxAction.DropDownStyle = ComboBoxStyle.DropDownList;
        defCboDmxAction.FlatStyle = FlatStyle.Flat;
        defCboDmxAction.ForeColor = Color.FromArgb(235, 235, 240);
        defCboDmxAction.Items.AddRange(new object[] { "Start", "Stop", "Panic (fade out)" });
        defCboDmxAction.Location = new Point(646, 198);
        defCboDmxAction.Name = "defCboDmxAction";
        defCboDmxAction.Size = new Size(150, 25);
        defCboDmxAction.TabIndex = 37;

        defLblTrigNote.ForeColor = Color.FromArgb(140, 140, 152);
        defLblTrigNote.Location = new Point(526, 232);
        defLblTrigNote.Name = "defLblTrigNote";
        defLblTrigNote.Size = new Size(430, 60);
        defLblTrigNote.TabIndex = 38;
        defLblTrigNote.Text = resources.GetString("defLblTrigNote.Text");
        defLblTrigNote.UseMnemonic = false;

        defLblQuickHits.AutoSize = true;
        defLblQuickHits.Font = new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Point, 0);
        defLblQuickHits.ForeColor = Color.FromArgb(235, 235, 240);
        defLblQuickHits.Location = new Point(523, 308);
        defLblQuickHits.Name = "defLblQuickHits";
        defLblQuickHits.Size = new Size(77, 19);
        defLblQuickHits.TabIndex = 39;
        defLblQuickHits.Text = "Quick Hits";
        defLblQuickHits.UseMnemonic = false;

        defChkHitDefaults.AutoSize = true;
        defChkHitDefaults.ForeColor = Color.FromArgb(235, 235, 240);
        defChkHitDefaults.Location = new Point(526, 336);
        defChkHitDefaults.Name = "defChkHitDefaults";
        defChkHitDefaults.Size = new Size(402, 21);
        defChkHitDefaults.TabIndex = 40;
        defChkHitDefaults.Text = "Use these defaults for new quick hits too (they always play once)";
        defChkHitDefaults.UseVisualStyleBackColor = true;

        defLblHitClick.AutoSize = true;
        defLblHitClick.ForeColor = Color.FromArgb(235, 235, 240);
        defLblHitClick.Location = new Point(526, 365);
        defLblHitClick.Name = "defLblHitClick";
        defLblHitClick.Size = new Size(196, 17);
        defLblHitClick.TabIndex = 41;
        defLblHitClick.Text = "Clicking a quick hit that's playing";
        defLblHitClick.UseMnemonic = false;

        defCboHitClick.BackColor = Color.FromArgb(44, 44, 52);
        defCboHitClick.DropDownStyle = ComboBoxStyle.DropDownList;
        defCboHitClick.FlatStyle = FlatStyle.Flat;
        defCboHitClick.ForeColor = Color.FromArgb(235, 235, 240);
        defCboHitClick.Items.AddRange(new object[] { "Restarts it from the top", "Stops it (fades out)" });
        defCboHitClick.Location = new Point(742, 362);
        defCboHitClick.Name = "defCboHitClick";
        defCboHitClick.Size = new Size(200, 25);
        defCboHitClick.TabIndex = 42;

        defLblCueList.AutoSize = true;
        defLblCueList.Font = new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Point, 0);
        defLblCueList.ForeColor = Color.FromArgb(235, 235, 240);
        defLblCueList.Location = new Point(526, 406);
        defLblCueList.Name = "defLblCueList";
        defLblCueList.Size = new Size(60, 19);
        defLblCueList.TabIndex = 43;
        defLblCueList.Text = "Cue List";
        defLblCueList.UseMnemonic = false;

        defChkWaves.AutoSize = true;
        defChkWaves.ForeColor = Color.FromArgb(235, 235, 240);
        defChkWaves.Location = new Point(526, 436);
        defChkWaves.Name = "defChkWaves";
        defChkWaves.Size = new Size(240, 21);
        defChkWaves.TabIndex = 44;
        defChkWaves.Text = "Show each cue's waveform in its row";
        defChkWaves.UseVisualStyleBackColor = true;

        defLblWavesNote.AutoSize = true;
        defLblWavesNote.ForeColor = Color.FromArgb(140, 140, 152);
        defLblWavesNote.Location = new Point(544, 463);
        defLblWavesNote.Name = "defLblWavesNote";
        defLblWavesNote.Size = new Size(375, 17);
        defLblWavesNote.TabIndex = 45;
        defLblWavesNote.Text = "Each cue can be set apart: right-click it → Waveform in the row.";
        defLblWavesNote.UseMnemonic = false;

        // ---------------- Access page ----------------
        _accPage.AutoScroll = true;
        _accPage.BackColor = Color.FromArgb(34, 34, 40);
        _accPage.Controls.Add(accLblLevelHead);
        _accPage.Controls.Add(accLblLevelText);
        _accPage.Controls.Add(accBtnLock);
        _accPage.Controls.Add(accLblPassHead);
        _accPage.Controls.Add(_lblAccPassword);
        _accPage.Controls.Add(_btnAccSetPassword);
        _accPage.Controls.Add(_btnAccRemovePassword);
        _accPage.Controls.Add(accLblNote);
        _accPage.Controls.Add(accLblLockHead);
        _accPage.Controls.Add(_lblLockPin);
        _accPage.Controls.Add(_btnLockSetPin);
        _accPage.Controls.Add(_btnLockRemovePin);
        _accPage.Controls.Add(accChkLockRemote);
        _accPage.Controls.Add(accLblLockNote);
        _accPage.Location = new Point(4, 32);
        _accPage.Name = "_accPage";
        _accPage.Size = new Size(1365, 657);
        _accPage.TabIndex = 3;
        _accPage.Text = "Access";

        accLblLevelHead.AutoSize = true;
        accLblLevelHead.Font = new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Point, 0);
        accLblLevelHead.ForeColor = Color.FromArgb(235, 235, 240);
        accLblLevelHead.Location = new Point(16, 14);
        accLblLevelHead.Name = "accLblLevelHead";
        accLblLevelHead.Size = new Size(75, 19);
        accLblLevelHead.TabIndex = 0;
        accLblLevelHead.Text = "User level";
        accLblLevelHead.UseMnemonic = false;

        accLblLevelText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        accLblLevelText.ForeColor = Color.FromArgb(235, 235, 240);
        accLblLevelText.Location = new Point(16, 42);
        accLblLevelText.Name = "accLblLevelText";
        accLblLevelText.Size = new Size(1168, 129);
        accLblLevelText.TabIndex = 1;
        accLblLevelText.Text = resources.GetString("accLblLevelText.Text");
        accLblLevelText.UseMnemonic = false;

        accBtnLock.BackColor = Color.FromArgb(28, 120, 128);
        accBtnLock.FlatAppearance.BorderSize = 0;
        accBtnLock.FlatStyle = FlatStyle.Flat;
        accBtnLock.ForeColor = Color.White;
        accBtnLock.Location = new Point(17, 176);
        accBtnLock.Name = "accBtnLock";
        accBtnLock.Size = new Size(240, 34);
        accBtnLock.TabIndex = 2;
        accBtnLock.Text = "Lock for SHOW RUNNER now";
        accBtnLock.UseVisualStyleBackColor = false;

        accLblPassHead.AutoSize = true;
        accLblPassHead.Font = new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Point, 0);
        accLblPassHead.ForeColor = Color.FromArgb(235, 235, 240);
        accLblPassHead.Location = new Point(16, 226);
        accLblPassHead.Name = "accLblPassHead";
        accLblPassHead.Size = new Size(136, 19);
        accLblPassHead.TabIndex = 3;
        accLblPassHead.Text = "Designer password";
        accLblPassHead.UseMnemonic = false;

        _lblAccPassword.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _lblAccPassword.ForeColor = Color.FromArgb(140, 140, 152);
        _lblAccPassword.Location = new Point(16, 254);
        _lblAccPassword.Name = "_lblAccPassword";
        _lblAccPassword.Size = new Size(1168, 40);
        _lblAccPassword.TabIndex = 4;
        _lblAccPassword.UseMnemonic = false;

        _btnAccSetPassword.BackColor = Color.FromArgb(60, 60, 70);
        _btnAccSetPassword.FlatAppearance.BorderSize = 0;
        _btnAccSetPassword.FlatStyle = FlatStyle.Flat;
        _btnAccSetPassword.ForeColor = Color.FromArgb(235, 235, 240);
        _btnAccSetPassword.Location = new Point(16, 298);
        _btnAccSetPassword.Name = "_btnAccSetPassword";
        _btnAccSetPassword.Size = new Size(200, 32);
        _btnAccSetPassword.TabIndex = 5;
        _btnAccSetPassword.Text = "Set password";
        _btnAccSetPassword.UseVisualStyleBackColor = false;

        _btnAccRemovePassword.BackColor = Color.FromArgb(60, 60, 70);
        _btnAccRemovePassword.FlatAppearance.BorderSize = 0;
        _btnAccRemovePassword.FlatStyle = FlatStyle.Flat;
        _btnAccRemovePassword.ForeColor = Color.FromArgb(235, 235, 240);
        _btnAccRemovePassword.Location = new Point(226, 298);
        _btnAccRemovePassword.Name = "_btnAccRemovePassword";
        _btnAccRemovePassword.Size = new Size(200, 32);
        _btnAccRemovePassword.TabIndex = 6;
        _btnAccRemovePassword.Text = "Remove password";
        _btnAccRemovePassword.UseVisualStyleBackColor = false;

        accLblNote.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        accLblNote.ForeColor = Color.FromArgb(140, 140, 152);
        accLblNote.Location = new Point(16, 346);
        accLblNote.Name = "accLblNote";
        accLblNote.Size = new Size(1168, 60);
        accLblNote.TabIndex = 7;
        accLblNote.Text = resources.GetString("accLblNote.Text");
        accLblNote.UseMnemonic = false;

        accLblLockHead.AutoSize = true;
        accLblLockHead.Font = new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Point, 0);
        accLblLockHead.ForeColor = Color.FromArgb(235, 235, 240);
        accLblLockHead.Location = new Point(16, 420);
        accLblLockHead.Name = "accLblLockHead";
        accLblLockHead.Size = new Size(94, 19);
        accLblLockHead.TabIndex = 8;
        accLblLockHead.Text = "Console lock";
        accLblLockHead.UseMnemonic = false;

        _lblLockPin.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _lblLockPin.ForeColor = Color.FromArgb(140, 140, 152);
        _lblLockPin.Location = new Point(16, 446);
        _lblLockPin.Name = "_lblLockPin";
        _lblLockPin.Size = new Size(1168, 40);
        _lblLockPin.TabIndex = 9;
        _lblLockPin.UseMnemonic = false;

        _btnLockSetPin.BackColor = Color.FromArgb(60, 60, 70);
        _btnLockSetPin.FlatAppearance.BorderSize = 0;
        _btnLockSetPin.FlatStyle = FlatStyle.Flat;
        _btnLockSetPin.ForeColor = Color.FromArgb(235, 235, 240);
        _btnLockSetPin.Location = new Point(16, 490);
        _btnLockSetPin.Name = "_btnLockSetPin";
        _btnLockSetPin.Size = new Size(200, 32);
        _btnLockSetPin.TabIndex = 10;
        _btnLockSetPin.Text = "Set PIN";
        _btnLockSetPin.UseVisualStyleBackColor = false;

        _btnLockRemovePin.BackColor = Color.FromArgb(60, 60, 70);
        _btnLockRemovePin.FlatAppearance.BorderSize = 0;
        _btnLockRemovePin.FlatStyle = FlatStyle.Flat;
        _btnLockRemovePin.ForeColor = Color.FromArgb(235, 235, 240);
        _btnLockRemovePin.Location = new Point(226, 490);
        _btnLockRemovePin.Name = "_btnLockRemovePin";
        _btnLockRemovePin.Size = new Size(200, 32);
        _btnLockRemovePin.TabIndex = 11;
        _btnLockRemovePin.Text = "Remove PIN";
        _btnLockRemovePin.UseVisualStyleBackColor = false;

        accChkLockRemote.AutoSize = true;
        accChkLockRemote.ForeColor = Color.FromArgb(235, 235, 240);
        accChkLockRemote.Location = new Point(16, 534);
        accChkLockRemote.Name = "accChkLockRemote";
        accChkLockRemote.Size = new Size(591, 21);
        accChkLockRemote.TabIndex = 12;
        accChkLockRemote.Text = "While locked, also ignore OSC, MIDI, DMX and the web remote (timecode triggers keep running)";
        accChkLockRemote.UseVisualStyleBackColor = true;

        accLblLockNote.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        accLblLockNote.ForeColor = Color.FromArgb(140, 140, 152);
        accLblLockNote.Location = new Point(16, 564);
        accLblLockNote.Name = "accLblLockNote";
        accLblLockNote.Size = new Size(1168, 60);
        accLblLockNote.TabIndex = 13;
        accLblLockNote.Text = resources.GetString("accLblLockNote.Text");
        accLblLockNote.UseMnemonic = false;

        // ---------------- Email page ----------------
        _mailPage.BackColor = Color.FromArgb(34, 34, 40);
        _mailPage.Controls.Add(emlLblHead);
        _mailPage.Controls.Add(emlLblIntro);
        _mailPage.Controls.Add(emlLblProvider);
        _mailPage.Controls.Add(emlCboPreset);
        _mailPage.Controls.Add(emlLblHost);
        _mailPage.Controls.Add(emlTxtHost);
        _mailPage.Controls.Add(emlLblPort);
        _mailPage.Controls.Add(emlNudPort);
        _mailPage.Controls.Add(emlChkSsl);
        _mailPage.Controls.Add(emlLblUser);
        _mailPage.Controls.Add(emlTxtUser);
        _mailPage.Controls.Add(emlLblPassword);
        _mailPage.Controls.Add(emlTxtPassword);
        _mailPage.Controls.Add(emlLblFrom);
        _mailPage.Controls.Add(emlTxtFrom);
        _mailPage.Controls.Add(emlLblTo);
        _mailPage.Controls.Add(emlTxtTo);
        _mailPage.Controls.Add(emlLblToNote);
        _mailPage.Controls.Add(_btnMailTest);
        _mailPage.Controls.Add(_lblMailNote);
        _mailPage.Location = new Point(4, 32);
        _mailPage.Name = "_mailPage";
        _mailPage.Size = new Size(1365, 657);
        _mailPage.TabIndex = 4;
        _mailPage.Text = "Email";

        emlLblHead.AutoSize = true;
        emlLblHead.Font = new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Point, 0);
        emlLblHead.ForeColor = Color.FromArgb(235, 235, 240);
        emlLblHead.Location = new Point(16, 14);
        emlLblHead.Name = "emlLblHead";
        emlLblHead.Size = new Size(148, 19);
        emlLblHead.TabIndex = 0;
        emlLblHead.Text = "Email the show times";
        emlLblHead.UseMnemonic = false;

        emlLblIntro.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        emlLblIntro.ForeColor = Color.FromArgb(140, 140, 152);
        emlLblIntro.Location = new Point(16, 40);
        emlLblIntro.Name = "emlLblIntro";
        emlLblIntro.Size = new Size(1168, 40);
        emlLblIntro.TabIndex = 1;
        emlLblIntro.Text = "The show timer's ✉ menu emails the times (DESIGNER and SHOW RUNNER). VellaVia sends through an email account you set up here — a free Gmail account kept just for the show PC works well.";
        emlLblIntro.UseMnemonic = false;

        emlLblProvider.AutoSize = true;
        emlLblProvider.ForeColor = Color.FromArgb(235, 235, 240);
        emlLblProvider.Location = new Point(16, 95);
        emlLblProvider.Name = "emlLblProvider";
        emlLblProvider.Size = new Size(57, 17);
        emlLblProvider.TabIndex = 2;
        emlLblProvider.Text = "Provider";
        emlLblProvider.UseMnemonic = false;

        emlCboPreset.BackColor = Color.FromArgb(44, 44, 52);
        emlCboPreset.DropDownStyle = ComboBoxStyle.DropDownList;
        emlCboPreset.FlatStyle = FlatStyle.Flat;
        emlCboPreset.ForeColor = Color.FromArgb(235, 235, 240);
        emlCboPreset.Location = new Point(170, 92);
        emlCboPreset.Name = "emlCboPreset";
        emlCboPreset.Size = new Size(240, 25);
        emlCboPreset.TabIndex = 3;

        emlLblHost.AutoSize = true;
        emlLblHost.ForeColor = Color.FromArgb(235, 235, 240);
        emlLblHost.Location = new Point(16, 131);
        emlLblHost.Name = "emlLblHost";
        emlLblHost.Size = new Size(148, 17);
        emlLblHost.TabIndex = 4;
        emlLblHost.Text = "Outgoing (SMTP) server";
        emlLblHost.UseMnemonic = false;

        emlTxtHost.BackColor = Color.FromArgb(44, 44, 52);
        emlTxtHost.BorderStyle = BorderStyle.FixedSingle;
        emlTxtHost.ForeColor = Color.FromArgb(235, 235, 240);
        emlTxtHost.Location = new Point(170, 128);
        emlTxtHost.Name = "emlTxtHost";
        emlTxtHost.Size = new Size(240, 24);
        emlTxtHost.TabIndex = 5;

        emlLblPort.AutoSize = true;
        emlLblPort.ForeColor = Color.FromArgb(235, 235, 240);
        emlLblPort.Location = new Point(426, 131);
        emlLblPort.Name = "emlLblPort";
        emlLblPort.Size = new Size(32, 17);
        emlLblPort.TabIndex = 6;
        emlLblPort.Text = "Port";
        emlLblPort.UseMnemonic = false;

        emlNudPort.BackColor = Color.FromArgb(44, 44, 52);
        emlNudPort.ForeColor = Color.FromArgb(235, 235, 240);
        emlNudPort.Location = new Point(466, 128);
        emlNudPort.Maximum = 65535m;
        emlNudPort.Minimum = 1m;
        emlNudPort.Name = "emlNudPort";
        emlNudPort.Size = new Size(80, 24);
        emlNudPort.TabIndex = 7;
        emlNudPort.Value = 587m;

        emlChkSsl.AutoSize = true;
        emlChkSsl.ForeColor = Color.FromArgb(235, 235, 240);
        emlChkSsl.Location = new Point(566, 130);
        emlChkSsl.Name = "emlChkSsl";
        emlChkSsl.Size = new Size(80, 21);
        emlChkSsl.TabIndex = 8;
        emlChkSsl.Text = "SSL / TLS";
        emlChkSsl.UseVisualStyleBackColor = true;

        emlLblUser.AutoSize = true;
        emlLblUser.ForeColor = Color.FromArgb(235, 235, 240);
        emlLblUser.Location = new Point(16, 167);
        emlLblUser.Name = "emlLblUser";
        emlLblUser.Size = new Size(148, 17);
        emlLblUser.TabIndex = 9;
        emlLblUser.Text = "Account (email address)";
        emlLblUser.UseMnemonic = false;

        emlTxtUser.BackColor = Color.FromArgb(44, 44, 52);
        emlTxtUser.BorderStyle = BorderStyle.FixedSingle;
        emlTxtUser.ForeColor = Color.FromArgb(235, 235, 240);
        emlTxtUser.Location = new Point(170, 164);
        emlTxtUser.Name = "emlTxtUser";
    }
}
