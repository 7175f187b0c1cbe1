using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VellaVia;

/// <summary>
/// Settings dialog. Edits a copy of the settings and only hands it back (via the
/// callback) when the user hits Save, so nothing is applied half-way.
/// </summary>
public partial class SettingsForm : Form
{
	/// <summary>
	/// Starts the slow device and adapter lookups in the background, then builds the controls while
	/// they run. It waits briefly for those lookups, fills every list and tab from the working
	/// copy, and only then clamps the window size, hooks the live MIDI, OSC and timecode events and
	/// starts the meter timer.
	/// </summary>
	public SettingsForm(AppSettings settings, MidiService midi, OscServer osc, LtcReader ltc, TimecodeInput tc, OscSender oscOut, ArtNetReceiver artNet, Action showYouTube, Func<AppSettings, List<string>> apply, Action sendNow)
	{
		// One byte per channel of a 512-channel DMX universe, the same span the DMX channel
		// pickers below allow.
		_monLevels = new byte[512];
		_monLastPackets = -1L;
		tipSettings = new ToolTip();
		_speakerTest = new SpeakerTest();

		// The device and adapter lookups are slow: start them while the controls are built.
		var warmUp = Task.WhenAll(
			AudioDevices.WarmUp(),
			Task.Run(() => NetworkAdapterInfo.GetAll()),
			Task.Run(() => AudioSystem.WasapiDevices()));

		// Must run before any control is touched below; the warm-up tasks keep running in the
		// meantime.
		InitializeComponent();
		// Deferred to Load so the checkbox widths are measured on the created form rather than
		// during construction.
		Load += (_, _) => FlowGoKeys();
		speakerMap.SpeakerClicked += speakerMap_SpeakerClicked;
		if (Program.AppIcon != null) Icon = Program.AppIcon;

		// _settings keeps the caller's live object and _original is a snapshot of it, while
		// _working is a separate clone that every control edits. The caller's object is not
		// touched here; changes reach it only through the apply callback.
		_settings = settings;
		_original = settings.Clone();
		_working = settings.Clone();
		_apply = apply;
		_midi = midi;
		_osc = osc;
		_ltc = ltc;
		_tc = tc;
		_oscOut = oscOut;
		_sendNow = sendNow;
		_artNet = artNet;
		_showYouTube = showYouTube;

		foreach (var name in KeyMap.PauseKeyNames) cboPauseKey.Items.Add(name);
		txtOscHelp.Text = OscHelp;
		txtYtHelp.Text = YouTubeHelp;
		lblAbout.Text = "VellaVia " + Application.ProductVersion.Split('+')[0] + "  ·  developed by Example Sound Studio  ·  © Example Sound Studio";

		// Waits at most 4 seconds for the warm-up. A timeout or a failed lookup is ignored, and
		// the lists are filled with whatever the lookups return at that point.
		try { warmUp.Wait(4000); } catch { }

		// Both fills raise _filling while they set controls, so change events caused by filling
		// can be told apart from user edits.
		FillDeviceLists();
		LoadFromWorking();
		UpdateLayoutInfo();
		_speakerTest.ChannelChanged += SpeakerTest_ChannelChanged;
		_speakerTest.Finished += SpeakerTest_Finished;
		UpdateEnabledStates();
		ShowStatus();
		ShowMyUniverse();
		ShowYouTubeStatus();
		ShowFfmpegStatus();
		ShowMediaFolderNote();
		InitKeysTab();
		InitDefaultsTab();
		InitAudioEngineTab();
		AddProtectedPlayback();
		InitAccessTab();
		InitEmailTab();
		InitRemoteTab();
		InitBackupTab();
		InitShowControlTab();
		InitToolsTab();
		InitTimecodeOutSection();
		InitLicenseTab();
		ApplyEditionLocks();
		WidenComboBoxes();
		ArrangeTabs();
		// Set only after every tab has been built, so anything that checks it sees a fully
		// populated form.
		_constructed = true;

		// Never open bigger than the screen the mouse is on.
		var area = Screen.FromPoint(Cursor.Position).WorkingArea;
		// Frame size is the outer size minus the client size. For example, with a 1920×1040
		// working area, a 16×39 frame and a 1400×1100 client, the height is capped at 1040−39 =
		// 1001 and the width stays 1400.
		int frameW = Width - ClientSize.Width;
		int frameH = Height - ClientSize.Height;
		ClientSize = new Size(Math.Min(ClientSize.Width, area.Width - frameW), Math.Min(ClientSize.Height, area.Height - frameH));

		// Live input events are hooked last, so they only ever reach controls that already exist
		// and are filled.
		_midi.MessageSeen += Midi_MessageSeen;
		_osc.MessageReceived += Osc_MessageReceived;
		_tc.TimecodeReceived += Timecode_Received;
		tmrMeter.Start();
	}

	/// <summary>
	/// Item 0 of each device list is a placeholder (default, none or all adapters); every saved
	/// name is selected after the list is built, and an unknown name falls back to that
	/// placeholder.
	/// </summary>
	void FillDeviceLists()
	{
		_filling = true;
		try
		{
			var outputs = AudioDevices.OutputNames();
			FillCombo(cboOutput, DefaultItem, outputs);
			FillCombo(cboPreviewOut, DefaultItem, outputs);
			var midiNames = MidiService.GetDeviceNames();
			FillCombo(cboMidiIn, NoneItem, midiNames);
			FillCombo(cboMtcIn, NoneItem, midiNames);
			FillCombo(cboLtcIn, NoneItem, AudioDevices.InputNames());
			FillCombo(cboOscBind, AllAdapters, OscServer.BindChoices());

			cboLayout.Items.Clear();
			cboLayout.Items.AddRange(Speakers.LayoutNames);
			// Clamps the saved layout to the list. For example, a stored value of 9 with five
			// layout names selects index 4.
			cboLayout.SelectedIndex = Math.Max(0, Math.Min(cboLayout.Items.Count - 1, (int)_working.OutputLayout));
			// The speaker map follows the combo index, which is cast directly back to the layout
			// enum.
			speakerMap.Layout = (SpeakerLayout)cboLayout.SelectedIndex;
			// Clamped and rounded into the slider's range. For example, −3.6 dB becomes −4 when
			// the minimum allows it.
			trkTestLevel.Value = (int)Math.Round(Math.Max((double)trkTestLevel.Minimum, Math.Min((double)trkTestLevel.Maximum, _working.SpeakerTestDb)));

			SelectByName(cboOutput, _working.OutputDevice);
			SelectByName(cboPreviewOut, _working.PreviewDevice);
			SelectByName(cboMidiIn, _working.MidiInput);
			SelectByName(cboMtcIn, _working.MtcInput);
			SelectByName(cboLtcIn, _working.LtcInput);
			SelectByName(cboOscBind, _working.OscBindAddress);
			FillNetworkCards();
		}
		finally
		{
			_filling = false;
		}
	}

	/// <summary>
	/// Item 0 means all cards and the rest are adapter labels. A saved address is matched by
	/// extracting the address from each label, skipping item 0.
	/// </summary>
	void FillNetworkCards()
	{
		cboArtNetBind.Items.Clear();
		cboArtNetBind.Items.Add(AllNetworkCards);
		foreach (var adapter in NetworkAdapterInfo.GetAll()) cboArtNetBind.Items.Add(adapter.Label);

		var address = _working.ArtNetBindAddress;
		if (string.IsNullOrWhiteSpace(address))
		{
			cboArtNetBind.SelectedIndex = 0;
			return;
		}
		for (int i = 1; i < cboArtNetBind.Items.Count; i++)
		{
			if (NetworkAdapterInfo.AddressFromLabel(Convert.ToString(cboArtNetBind.Items[i])) == address)
			{
				cboArtNetBind.SelectedIndex = i;
				return;
			}
		}
		// The saved card isn't there now: keep it, marked, rather than silently switching.
		cboArtNetBind.SelectedIndex = cboArtNetBind.Items.Add(address + "   (not connected)");
	}

	/// <summary>
	/// Replaces the list contents, keeping the given placeholder as item 0.
	/// </summary>
	static void FillCombo(ComboBox combo, string firstItem, List<string> names)
	{
		combo.Items.Clear();
		combo.Items.Add(firstItem);
		foreach (var name in names) combo.Items.Add(name);
	}

	/// <summary>
	/// Selects the placeholder at index 0 whenever no match is found (−1).
	/// </summary>
	static void SelectByName(ComboBox combo, string name) =>
		combo.SelectedIndex = Math.Max(0, IndexByName(combo, name));

	static int IndexByName(ComboBox combo, string name)
	{
		if (string.IsNullOrEmpty(name)) return -1;
		int exact = combo.Items.IndexOf(name);
		if (exact >= 0) return exact;
		for (int i = 0; i < combo.Items.Count; i++)
		{
			if (combo.Items[i] is string item && item.StartsWith(name.TrimEnd(), StringComparison.OrdinalIgnoreCase))
				return i;
		}
		return -1;
	}

	/// <summary>
	/// Returns null for the placeholder or for no selection, so "default" or "none" is stored as
	/// null rather than as the placeholder text.
	/// </summary>
	static string SelectedName(ComboBox combo)
	{
		if (combo.SelectedIndex <= 0) return null;
		return combo.SelectedItem as string;
	}

	/// <summary>
	/// Lays the four GO-key checkboxes out left to right at their preferred widths, with a 28-unit
	/// gap scaled to the screen's DPI. The last one is brought to the front so any overlap shows it
	/// whole.
	/// </summary>
	void FlowGoKeys()
	{
		int left = chkGoSpace.Left;
		foreach (var chk in new[] { chkGoSpace, chkGoEnter, chkGoNumEnter, chkGoNumPlus })
		{
			chk.AutoSize = true;
			chk.Left = left;
			left = chk.Left + chk.PreferredSize.Width + LogicalToDeviceUnits(28);
		}
		chkGoNumPlus.BringToFront();
	}

	/// <summary>
	/// Copies the working settings into the controls. Numbers are clamped first because assigning a
	/// NumericUpDown a value outside its Minimum–Maximum throws.
	/// </summary>
	void LoadFromWorking()
	{
		_filling = true;
		try
		{
			chkGoSpace.Checked = _working.GoSpace;
			chkDisableEsc.Checked = _working.DisableEscStop;
			// This checkbox is written only when it exists; the same guard appears when reading
			// back.
			if (_chkDisableMute != null) _chkDisableMute.Checked = _working.DisableMute;
			chkGoEnter.Checked = _working.GoEnter;
			chkGoNumEnter.Checked = _working.GoNumpadEnter;
			chkGoNumPlus.Checked = _working.GoNumpadPlus;
			// A pause key that is not among the choices selects the first choice.
			int pauseIndex = Array.IndexOf(KeyMap.PauseKeyChoices, KeyCodes.ToKeys(_working.PauseKey));
			cboPauseKey.SelectedIndex = pauseIndex >= 0 ? pauseIndex : 0;
			// For example, 0 seconds shows as 0.1 and 25 seconds shows as 10.
			nudPanic.Value = (decimal)Math.Max(0.1, Math.Min(10d, _working.PanicFadeSec));

			cboTcSource.SelectedIndex = (int)_working.TimecodeSource;
			// Only two channels are offered, so any stored value is forced to 0 or 1.
			cboLtcChannel.SelectedIndex = Math.Max(0, Math.Min(1, _working.LtcChannel));

			chkOscEnabled.Checked = _working.OscEnabled;
			nudOscPort.Value = Math.Max(1, Math.Min(65535, _working.OscPort));
			chkOscOutEnabled.Checked = _working.OscOutEnabled;
			txtOscOutHost.Text = _working.OscOutHost ?? "";
			nudOscOutPort.Value = Math.Max(1, Math.Min(65535, _working.OscOutPort));
			// SplitAddress maps to index 1; any other format shows as index 0.
			cboOscOutFormat.SelectedIndex = _working.OscOutFormat == OscOutputFormat.SplitAddress ? 1 : 0;
			txtOscOutPrefix.Text = _working.OscOutPrefix ?? "";
			nudOscOutRate.Value = Math.Max(1, Math.Min(30, _working.OscOutRate));

			chkArtNetEnabled.Checked = _working.ArtNetEnabled;
			// Art-Net addressing limits: net 0–127, subnet and universe 0–15 each.
			nudArtNetNet.Value = Math.Max(0, Math.Min(127, _working.ArtNetNet));
			nudArtNetSubnet.Value = Math.Max(0, Math.Min(15, _working.ArtNetSubnet));
			nudArtNetUniverse.Value = Math.Max(0, Math.Min(15, _working.ArtNetUniverse));
			nudDmxMaster.Value = Math.Max(0, Math.Min(512, _working.DmxMasterVolumeChannel));
			nudDmxTransition.Value = Math.Max(0, Math.Min(512, _working.DmxTransitionChannel));
			nudDmxDim.Value = Math.Max(0, Math.Min(512, _working.DmxDimChannel));

			chkYtOnTop.Checked = _working.YouTubeOnTop;
			txtFfmpeg.Text = _working.FfmpegPath ?? "";
			txtMediaFolder.Text = _working.MediaFolder ?? "";
		}
		finally
		{
			_filling = false;
		}
	}

	/// <summary>
	/// The reverse of LoadFromWorking: reads the controls back into _working. The backup tab is not
	/// read here because its controls write into _working on every change.
	/// </summary>
	void ReadToWorking()
	{
		_working.OutputDevice = SelectedName(cboOutput);
		_working.PreviewDevice = SelectedName(cboPreviewOut);
		// The layout is left unchanged when nothing is selected (−1).
		if (cboLayout.SelectedIndex >= 0) _working.OutputLayout = (SpeakerLayout)cboLayout.SelectedIndex;

		_working.GoSpace = chkGoSpace.Checked;
		_working.DisableEscStop = chkDisableEsc.Checked;
		if (_chkDisableMute != null) _working.DisableMute = _chkDisableMute.Checked;
		_working.GoEnter = chkGoEnter.Checked;
		_working.GoNumpadEnter = chkGoNumEnter.Checked;
		_working.GoNumpadPlus = chkGoNumPlus.Checked;
		// Math.Max turns a missing selection (−1) into the first pause key instead of an index
		// error.
		_working.PauseKey = KeyCodes.ToKeyCode(KeyMap.PauseKeyChoices[Math.Max(0, cboPauseKey.SelectedIndex)]);
		_working.PanicFadeSec = (double)nudPanic.Value;

		_working.MidiInput = SelectedName(cboMidiIn);
		// No selection maps to source 0.
		_working.TimecodeSource = (TimecodeSource)Math.Max(0, cboTcSource.SelectedIndex);
		_working.MtcInput = SelectedName(cboMtcIn);
		_working.LtcInput = SelectedName(cboLtcIn);
		_working.LtcChannel = Math.Max(0, cboLtcChannel.SelectedIndex);

		_working.OscEnabled = chkOscEnabled.Checked;
		_working.OscPort = (int)Math.Round(nudOscPort.Value);
		_working.OscBindAddress = SelectedName(cboOscBind);
		_working.OscOutEnabled = chkOscOutEnabled.Checked;
		_working.OscOutHost = txtOscOutHost.Text.Trim();
		_working.OscOutPort = (int)Math.Round(nudOscOutPort.Value);
		// Index 1 is SplitAddress; any other index, including −1, gives the other format.
		_working.OscOutFormat = cboOscOutFormat.SelectedIndex == 1 ? OscOutputFormat.SplitAddress : OscOutputFormat.CompanionCustomVariable;
		_working.OscOutPrefix = AppSettings.CleanPrefix(txtOscOutPrefix.Text);
		_working.OscOutRate = (int)Math.Round(nudOscOutRate.Value);

		_working.ArtNetEnabled = chkArtNetEnabled.Checked;
		// "All cards" (index 0) or no selection is stored as null, which FillNetworkCards reads
		// back as "all cards".
		_working.ArtNetBindAddress = cboArtNetBind.SelectedIndex <= 0 ? null : NetworkAdapterInfo.AddressFromLabel(Convert.ToString(cboArtNetBind.SelectedItem));
		_working.ArtNetNet = (int)Math.Round(nudArtNetNet.Value);
		_working.ArtNetSubnet = (int)Math.Round(nudArtNetSubnet.Value);
		_working.ArtNetUniverse = (int)Math.Round(nudArtNetUniverse.Value);
		_working.DmxMasterVolumeChannel = (int)Math.Round(nudDmxMaster.Value);
		_working.DmxTransitionChannel = (int)Math.Round(nudDmxTransition.Value);
		_working.DmxDimChannel = (int)Math.Round(nudDmxDim.Value);

		_working.YouTubeOnTop = chkYtOnTop.Checked;
		_working.FfmpegPath = txtFfmpeg.Text.Trim();
		_working.MediaFolder = txtMediaFolder.Text.Trim();
	}

	/// <summary>
	/// Settings → Backup: the controls for the redundant main/backup pair. They edit the
	/// shared working copy like every other section.
	/// </summary>
	void InitBackupTab()
	{
		// Every handler below captures this alias and writes each change straight into the working
		// copy.
		var s = _working;

		var tp = new TabPage("Backup");
		tp.BackColor = Color.FromArgb(34, 34, 40);
		tp.UseVisualStyleBackColor = false;
		tp.AutoScroll = true;
		// Puts the page just before the license page, or at the end if that page is not in the tab
		// control.
		int idx = tabs.TabPages.IndexOf(_licPage);
		tabs.TabPages.Insert(idx >= 0 ? idx : tabs.TabPages.Count, tp);
		_backupPage = tp;
		// When false, the title gets an edition note and every input on the page is locked at the
		// end.
		bool allowed = Features.BackupSystems;

		var title = BkLabel(tp, "Main and backup systems: a second computer plays along, ready to take over", 16, 14, bold: true);
		if (!allowed) title.Text += "  (VellaVia Ultimate)";
		var desc = BkLabel(tp,
			"Run the same show on two computers. The MAIN plays it as usual. The BACKUP plays along in step (within a few milliseconds), with its outputs on a second pair of console " +
			"inputs, and ignores its own GO, keys and triggers: the main runs everything. Its timecode output runs in step too. If the main stops answering (crashed, frozen, unplugged, powered off) or its audio device fails, the backup BECOMES THE MAIN: it carries on from exactly where the show was, timecode included, and sends the console the message below. " +
			"When the other computer comes back, it joins as the new backup by itself. Right-click the MAIN / BACKUP indicator (bottom right of the main window) to swap them on purpose. The role chosen here is just how this computer starts.",
			16, 40, false);
		desc.ForeColor = BkDimColor;
		desc.AutoSize = false;
		desc.Size = new Size(1100, 76);

		int y = 128;
		BkLabel(tp, "This computer is the", 16, y + 3, false);
		var cboRole = BkCombo(tp, 200, y, 220, "Off (no backup)", "MAIN system", "BACKUP system");
		// Clamped to the three role entries, whose order matches the role enum values 0–2.
		cboRole.SelectedIndex = Math.Max(0, Math.Min(2, (int)s.BackupRole));
		cboRole.SelectedIndexChanged += (_, _) => s.BackupRole = (RedundancyRole)cboRole.SelectedIndex;

		y += 40;
		BkLabel(tp, "Pair name", 16, y + 3, false);
		var txtPair = BkText(tp, 200, y, 220, s.BackupPairName ?? "VellaVia");
		txtPair.TextChanged += (_, _) => s.BackupPairName = txtPair.Text.Trim();
		BkLabel(tp, "Password", 450, y + 3, false);
		// The box always starts empty; only the value derived by SecretFor is stored. Clearing the
		// box leaves the saved secret unchanged because empty text is ignored.
		var txtPass = BkText(tp, 540, y, 220, "");
		txtPass.UseSystemPasswordChar = true;
		txtPass.PlaceholderText = string.IsNullOrEmpty(s.BackupSecret) ? "(none set)" : "(saved: type to change it)";
		txtPass.TextChanged += (_, _) => { if (txtPass.Text.Length > 0) s.BackupSecret = SecretFor(txtPass.Text); };
		BkLabel(tp, "The same on both computers. Only a pair with the same name and password can drive the backup.", 790, y + 3, false).ForeColor = BkDimColor;

		y += 40;
		BkLabel(tp, "Other computer's IP", 16, y + 3, false);
		var txtPeer = BkText(tp, 200, y, 220, s.BackupPeer ?? "");
		txtPeer.PlaceholderText = "(empty: find it on the network)";
		txtPeer.TextChanged += (_, _) => s.BackupPeer = txtPeer.Text.Trim();
		BkLabel(tp, "UDP port", 450, y + 3, false);
		var nudPort = BkNumber(tp, 540, y, 100, 1024, 65535, s.BackupPort);
		nudPort.ValueChanged += (_, _) => s.BackupPort = (int)nudPort.Value;
		BkLabel(tp, "Both computers on the same network. Leave the IP empty unless they're on different subnets.", 790, y + 3, false).ForeColor = BkDimColor;

		y += 56;
		BkLabel(tp, "Taking over (set this on both computers)", 16, y, bold: true);
		y += 30;
		BkLabel(tp, "Take over after", 16, y + 3, false);
		var nudTake = BkNumber(tp, 200, y, 100, 200, 10000, s.BackupTakeoverMs);
		nudTake.Increment = 50;
		nudTake.ValueChanged += (_, _) => s.BackupTakeoverMs = (int)nudTake.Value;
		BkLabel(tp, "ms with nothing heard from the main (750 is about 7 missed heartbeats). Lower = faster takeover; too low and a busy network could trigger one.", 310, y + 3, false).ForeColor = BkDimColor;

		y += 40;
		BkLabel(tp, "Play later / earlier", 16, y + 3, false);
		var nudOffset = BkNumber(tp, 200, y, 100, -500, 500, s.BackupOffsetMs);
		nudOffset.ValueChanged += (_, _) => s.BackupOffsetMs = (int)nudOffset.Value;
		BkLabel(tp, "ms. 0 when both computers use the same audio settings; + if the backup sounds early, - if late.", 310, y + 3, false).ForeColor = BkDimColor;

		y += 48;
		BkLabel(tp, "When this becomes the main", 16, y + 3, false);
		var cboKind = BkCombo(tp, 200, y, 90, "OSC", "MIDI");
		// "midi" in any case selects MIDI; anything else, including null, selects OSC.
		cboKind.SelectedIndex = string.Equals(s.BackupSwitchKind, "midi", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
		var cboTarget = BkCombo(tp, 300, y, 220);
		// Editable, so a target that is not in the current list can still be typed and kept.
		cboTarget.DropDownStyle = ComboBoxStyle.DropDown;
		// Rebuilds the target list for the chosen kind (named OSC destinations or MIDI outputs)
		// and restores the typed text afterwards, so switching the kind never erases the target.
		Action fillTargets = () =>
		{
			var current = cboTarget.Text;
			cboTarget.Items.Clear();
			if (cboKind.SelectedIndex == 0)
			{
				foreach (var d in s.OscDestinations ?? new List<OscDestination>())
					if (!string.IsNullOrWhiteSpace(d.Name)) cboTarget.Items.Add(d.Name);
			}
			else
				foreach (var n in MidiOutPool.DeviceNames()) cboTarget.Items.Add(n);
			cboTarget.Text = current;
		};
		// The saved target is set before the first fill so that fillTargets captures it and puts
		// it back.
		cboTarget.Text = s.BackupSwitchTarget ?? "";
		fillTargets();
		cboKind.SelectedIndexChanged += (_, _) => { s.BackupSwitchKind = cboKind.SelectedIndex == 1 ? "midi" : "osc"; fillTargets(); };
		cboTarget.TextChanged += (_, _) => s.BackupSwitchTarget = cboTarget.Text.Trim();
		var txtMsg = BkText(tp, 530, y, 420, s.BackupSwitchMessage ?? "");
		txtMsg.PlaceholderText = "e.g.  /ch/01/mix/on 0   or   MSC GO 1   or   PC 1 2";
		txtMsg.TextChanged += (_, _) => s.BackupSwitchMessage = txtMsg.Text.Trim();
		y += 32;
		var hint = BkLabel(tp, "Sent to switch the console to THIS computer's inputs. Where it goes: an OSC destination from Settings → Show control out (your console), or a MIDI output. Written like a cue's Show control message (see that tab for examples). To try it: right-click BACKUP on the backup's main window → Take over now.", 200, y, false);
		hint.ForeColor = BkDimColor;
		hint.AutoSize = false;
		hint.Size = new Size(950, 40);

		y += 52;
		// Checked is set before the handler is attached, so building the page writes nothing into
		// the settings.
		var chkTc = new CheckBox
		{
			Text = "Send timecode while following (each computer feeds its own timecode input). Off: the backup's timecode runs in step but stays silent until it becomes the main.",
			AutoSize = true, Location = new Point(16, y), ForeColor = BkTextColor, Font = new Font("Segoe UI", 9),
			Checked = s.BackupSendTimecodeWhileFollowing,
		};
		chkTc.CheckedChanged += (_, _) => s.BackupSendTimecodeWhileFollowing = chkTc.Checked;
		tp.Controls.Add(chkTc);

		y += 30;
		var chkSync = new CheckBox
		{
			Text = "Keep this computer's show the same as the main's: when it's different, copy it here by itself (only while nothing is playing; the old file is kept as .before-update)",
			AutoSize = true, Location = new Point(16, y), ForeColor = BkTextColor, Font = new Font("Segoe UI", 9),
			Checked = s.BackupAutoUpdateShow,
		};
		chkSync.CheckedChanged += (_, _) => s.BackupAutoUpdateShow = chkSync.Checked;
		tp.Controls.Add(chkSync);
		y += 24;
		var hBackup = BkLabel(tp, "Set on the backup. Without it: click the backup's blue bar → Compare with the main's show. The sound files themselves aren't copied: use Collect Media on the main and copy that folder to the backup.", 34, y, false);
		hBackup.ForeColor = BkDimColor;

		y += 40;
		var others = BkLabel(tp,
			"FOR IT TO BE TRUSTED:  open the same show on both computers (they check; the backup won't follow a different one, and offers to copy the main's) · use the same audio settings and buffer size on both · a wired network (Wi-Fi works, with more jitter) · the same timecode output settings (frame rate) on both · YouTube cues aren't mirrored · rehearse a takeover before the show (pull the main's network cable).",
			16, y, false);
		others.ForeColor = BkDimColor;
		others.AutoSize = false;
		others.Size = new Size(1100, 60);
		if (!allowed) EditionUi.LockInputs(tp);
	}

	/// <summary>
	/// The password is passed through RedundancyLink.SecretFor and only that result is kept.
	/// </summary>
	static string SecretFor(string password) => RedundancyLink.SecretFor(password);

	/// <summary>
	/// UseMnemonic is off so an '&amp;' in the text is shown as itself rather than turned into an
	/// access-key underline.
	/// </summary>
	Label BkLabel(Control parent, string text, int x, int y, bool bold = false)
	{
		var l = new Label
		{
			Text = text, AutoSize = true, Location = new Point(x, y), ForeColor = BkTextColor, UseMnemonic = false,
			Font = new Font("Segoe UI", bold ? 10f : 9f, bold ? FontStyle.Bold : FontStyle.Regular),
		};
		parent.Controls.Add(l);
		return l;
	}

	TextBox BkText(Control parent, int x, int y, int width, string text)
	{
		var t = new TextBox { Location = new Point(x, y), Width = width, Text = text, BackColor = BkFieldColor, ForeColor = BkTextColor, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5f) };
		parent.Controls.Add(t);
		return t;
	}

	ComboBox BkCombo(Control parent, int x, int y, int width, params object[] items)
	{
		var c = new ComboBox { Location = new Point(x, y), Width = width, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = BkFieldColor, ForeColor = BkTextColor, Font = new Font("Segoe UI", 9.5f) };
		c.Items.AddRange(items);
		parent.Controls.Add(c);
		return c;
	}

	/// <summary>
	/// The starting value is clamped because an out-of-range Value throws. For example, a saved
	/// port of 80 with a minimum of 1024 shows as 1024, but the setting changes only when the user
	/// edits the box, since ValueChanged is attached afterwards.
	/// </summary>
	NumericUpDown BkNumber(Control parent, int x, int y, int width, int min, int max, int value)
	{
		var n = new NumericUpDown { Location = new Point(x, y), Width = width, Minimum = min, Maximum = max, BackColor = BkFieldColor, ForeColor = BkTextColor, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5f) };
		n.Value = Math.Max(min, Math.Min(max, value));
		parent.Controls.Add(n);
		return n;
	}
}
