/*
 * Creates the settings controls and tab pages, then continues setup in five further parts.
 */
namespace VellaVia;

/// <summary>
/// One page for all options: audio devices, behaviour defaults, fade times,
/// MIDI, and keys.
/// </summary>
public partial class SettingsForm : Form
{
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SettingsForm));
        tabs = new TabControl();
        tabAudio = new TabPage();
        lblOutput = new Label();
        cboOutput = new ComboBox();
        lblPreviewOut = new Label();
        cboPreviewOut = new ComboBox();
        btnRefreshAudio = new Button();
        lblAudioNote = new Label();
        lblLayout = new Label();
        cboLayout = new ComboBox();
        lblLayoutInfo = new Label();
        btnTestSpeakers = new Button();
        lblTestChannel = new Label();
        lblTestLevel = new Label();
        trkTestLevel = new TrackBar();
        lblTestLevelValue = new Label();
        speakerMap = new SpeakerMapView();
        _enginePage = new TabPage();
        engLblHead = new Label();
        engLblDriver = new Label();
        engCboDriver = new ComboBox();
        engLblDevice = new Label();
        engCboDevice = new ComboBox();
        engLblBuffer = new Label();
        engNudBuffer = new NumericUpDown();
        engLblBufferNote = new Label();
        engBtnAsio = new Button();
        engLblNote = new Label();
        engLblNowCaption = new Label();
        engLblNow = new Label();
        engLblRecover = new Label();
        engLnkLog = new LinkLabel();
        engBtnCleanLogs = new Button();
        engLblLogStats = new Label();
        _defPage = new TabPage();
        defLblHead = new Label();
        defLblNote = new Label();
        defLblMode = new Label();
        defCboMode = new ComboBox();
        defNudLoop = new NumericUpDown();
        defLblTimes = new Label();
        defLblLoopNote = new Label();
        defLblVolume = new Label();
        defNudVolume = new NumericUpDown();
        defLblFadeIn = new Label();
        defNudFadeIn = new NumericUpDown();
        defLblFadeOut = new Label();
        defNudFadeOut = new NumericUpDown();
        defLblPostWait = new Label();
        defNudPostWait = new NumericUpDown();
        defLblGoLock = new Label();
        defNudGoLock = new NumericUpDown();
        defLblBehavior = new Label();
        defChkStopAll = new CheckBox();
        defChkStopPrevious = new CheckBox();
        defChkStartNext = new CheckBox();
        defChkDuck = new CheckBox();
        defNudDuck = new NumericUpDown();
        defLblPercent = new Label();
        defChkDuckHits = new CheckBox();
        defLblTriggers = new Label();
        defChkMidi = new CheckBox();
        defLblFirstNote = new Label();
        defNudMidiStart = new NumericUpDown();
        defLblMidiChannel = new Label();
        defNudMidiChannel = new NumericUpDown();
        defLblMidiAction = new Label();
        defCboMidiAction = new ComboBox();
        defChkDmx = new CheckBox();
        defLblFirstChannel = new Label();
        defNudDmxStart = new NumericUpDown();
        defLblDmxAction = new Label();
        defCboDmxAction = new ComboBox();
        defLblTrigNote = new Label();
        defLblQuickHits = new Label();
        defChkHitDefaults = new CheckBox();
        defLblHitClick = new Label();
        defCboHitClick = new ComboBox();
        defLblCueList = new Label();
        defChkWaves = new CheckBox();
        defLblWavesNote = new Label();
        _accPage = new TabPage();
        accLblLevelHead = new Label();
        accLblLevelText = new Label();
        accBtnLock = new Button();
        accLblPassHead = new Label();
        _lblAccPassword = new Label();
        _btnAccSetPassword = new Button();
        _btnAccRemovePassword = new Button();
        accLblNote = new Label();
        accLblLockHead = new Label();
        _lblLockPin = new Label();
        _btnLockSetPin = new Button();
        _btnLockRemovePin = new Button();
        accChkLockRemote = new CheckBox();
        accLblLockNote = new Label();
        _mailPage = new TabPage();
        emlLblHead = new Label();
        emlLblIntro = new Label();
        emlLblProvider = new Label();
        emlCboPreset = new ComboBox();
        emlLblHost = new Label();
        emlTxtHost = new TextBox();
        emlLblPort = new Label();
        emlNudPort = new NumericUpDown();
        emlChkSsl = new CheckBox();
        emlLblUser = new Label();
        emlTxtUser = new TextBox();
        emlLblPassword = new Label();
        emlTxtPassword = new TextBox();
        emlLblFrom = new Label();
        emlTxtFrom = new TextBox();
        emlLblTo = new Label();
        emlTxtTo = new TextBox();
        emlLblToNote = new Label();
        _btnMailTest = new Button();
        _lblMailNote = new Label();
        _remotePage = new TabPage();
        remLblHead = new Label();
        remLblIntro = new Label();
        remChkOn = new CheckBox();
        remLblPort = new Label();
        remNudPort = new NumericUpDown();
        remLblPin = new Label();
        remTxtPin = new TextBox();
        remBtnNewPin = new Button();
        remLblPinNote = new Label();
        remLblOpen = new Label();
        _lblRemoteUrls = new Label();
        remLnkTest = new LinkLabel();
        tabKeys = new TabPage();
        grpGo = new GroupBox();
        chkGoSpace = new CheckBox();
        chkGoEnter = new CheckBox();
        chkGoNumEnter = new CheckBox();
        chkGoNumPlus = new CheckBox();
        lblGoNote = new Label();
        grpPause = new GroupBox();
        cboPauseKey = new ComboBox();
        grpPanic = new GroupBox();
        lblPanic = new Label();
        nudPanic = new NumericUpDown();
        lblPanicUnit = new Label();
        lblFixedKeys = new Label();
        chkDisableEsc = new CheckBox();
        _chkDisableMute = new CheckBox();
        tabMidi = new TabPage();
        lblMidiIn = new Label();
        cboMidiIn = new ComboBox();
        btnRefreshMidi = new Button();
        lblMidiMonitorCaption = new Label();
        lblMidiMonitor = new Label();
        tabOsc = new TabPage();
        chkOscEnabled = new CheckBox();
        lblOscPort = new Label();
        nudOscPort = new NumericUpDown();
        lblOscBind = new Label();
        cboOscBind = new ComboBox();
        pnlOscConnect = new Panel();
        lblOscIps = new Label();
        txtOscConnect = new TextBox();
        btnCopyOsc = new Button();
        lblOscMonitorCaption = new Label();
        lblOscMonitor = new Label();
        txtOscHelp = new TextBox();
        tabOscOut = new TabPage();
        chkOscOutEnabled = new CheckBox();
        lblOscOutHost = new Label();
        txtOscOutHost = new TextBox();
        lblOscOutPort = new Label();
        nudOscOutPort = new NumericUpDown();
        lblOscOutFormat = new Label();
        cboOscOutFormat = new ComboBox();
        lblOscOutPrefix = new Label();
        txtOscOutPrefix = new TextBox();
        lblOscOutRate = new Label();
        nudOscOutRate = new NumericUpDown();
        btnOscOutTest = new Button();
        chkOscOutLive = new CheckBox();
        lblOscOutStatus = new Label();
        txtOscOutHelp = new TextBox();
        _scoPage = new TabPage();
        scoLblHead = new Label();
        scoLblIntro = new Label();
        scoLblDest = new Label();
        scoGrid = new DataGridView();
        scoColName = new DataGridViewTextBoxColumn();
        scoColHost = new DataGridViewTextBoxColumn();
        scoColPort = new DataGridViewTextBoxColumn();
        scoBtnTestOsc = new Button();
        scoLblOscNote = new Label();
        scoLblMidi = new Label();
        scoCboMidi = new ComboBox();
        scoBtnTestMidi = new Button();
        scoLblTest = new Label();
        scoTxtHelp = new TextBox();
        scoLblDmxHead = new Label();
        scoChkDmxOut = new CheckBox();
        scoLblDmxHost = new Label();
        scoTxtDmxHost = new TextBox();
        scoLblDmxUniverse = new Label();
        scoNudDmxNet = new NumericUpDown();
        scoNudDmxSubnet = new NumericUpDown();
        scoNudDmxUniverse = new NumericUpDown();
        scoLblDmxUniverseHint = new Label();
        scoLblDmxNote = new Label();
        tabDmx = new TabPage();
        chkArtNetEnabled = new CheckBox();
        lblArtNetBind = new Label();
        cboArtNetBind = new ComboBox();
        lblArtNetAddr = new Label();
        nudArtNetNet = new NumericUpDown();
        nudArtNetSubnet = new NumericUpDown();
        nudArtNetUniverse = new NumericUpDown();
        lblArtNetPort = new Label();
        btnRefreshDmx = new Button();
        lblDmxControls = new Label();
        lblDmxMaster = new Label();
        nudDmxMaster = new NumericUpDown();
        lblDmxMasterNow = new Label();
        lblDmxTransition = new Label();
        nudDmxTransition = new NumericUpDown();
        lblDmxTransitionNow = new Label();
        lblDmxDim = new Label();
        nudDmxDim = new NumericUpDown();
        lblDmxDimNow = new Label();
        lblDmxMonitor = new Label();
        lblMonSubnet = new Label();
        stripSubnet = new NumberStrip();
        lblMonUniverse = new Label();
        stripUniverse = new NumberStrip();
        lblMonNet = new Label();
        nudMonNet = new NumericUpDown();
        btnMonMine = new Button();
        lblMonSource = new Label();
        lblMonRate = new Label();
        lblMonHover = new Label();
        gridDmx = new DmxGrid();
        lblMonHistory = new Label();
        histDmx = new DmxHistory();
        dmxLnkHelp = new LinkLabel();
        dmxLblMonHead = new Label();
        tabTimecode = new TabPage();
        lblTcSource = new Label();
        cboTcSource = new ComboBox();
        lblMtcIn = new Label();
        cboMtcIn = new ComboBox();
        lblLtcIn = new Label();
        cboLtcIn = new ComboBox();
        lblLtcChannel = new Label();
        cboLtcChannel = new ComboBox();
        lblLtcLevelCaption = new Label();
        pbLtcLevel = new ProgressBar();
        lblTcMonitorCaption = new Label();
        lblTcMonitor = new Label();
        btnRefreshTc = new Button();
        lblTcNote = new Label();
        tcoLblInHead = new Label();
        tcoLblOutHead = new Label();
        tcoLblMode = new Label();
        tcoCboMode = new ComboBox();
        tcoLblRate = new Label();
        tcoCboRate = new ComboBox();
        tcoLblMidi = new Label();
        tcoCboMidi = new ComboBox();
        tcoLblLtc = new Label();
        tcoCboLtc = new ComboBox();
        tcoLblLtcChannel = new Label();
        tcoNudLtcChannel = new NumericUpDown();
        tcoLblLevel = new Label();
        tcoNudLtcLevel = new NumericUpDown();
        tcoLblLevelNote = new Label();
        tcoLblOffset = new Label();
        tcoNudOffset = new NumericUpDown();
        tcoLblMsEarly = new Label();
        tcoBtnSuggest = new Button();
        tcoLblOffsetHint = new Label();
        tcoChkFollow = new CheckBox();
        tcoLblRemote = new Label();
        tcoLblStartNote = new Label();
        tcoNudStartNote = new NumericUpDown();
        tcoLblStopNote = new Label();
        tcoNudStopNote = new NumericUpDown();
        tcoLblNoteHint = new Label();
        tcoLblDmx = new Label();
        tcoNudDmx = new NumericUpDown();
        tcoLblDmxHint = new Label();
        tcoLblOscNote = new Label();
        tcoLblLoopNote = new Label();
        tcoBtnStart = new Button();
        tcoBtnStop = new Button();
        tcoTxtLocate = new TextBox();
        tcoBtnLocate = new Button();
        tcoLblNow = new Label();
        tabYouTube = new TabPage();
        lblYtHeader = new Label();
        lblYtStatus = new Label();
        btnYtAccount = new Button();
        btnYtShowPlayer = new Button();
        chkYtOnTop = new CheckBox();
        txtYtHelp = new TextBox();
        lblVideoHeader = new Label();
        lblFfmpeg = new Label();
        txtFfmpeg = new TextBox();
        btnFfmpegBrowse = new Button();
        lblFfmpegStatus = new Label();
        lblMediaFolder = new Label();
        txtMediaFolder = new TextBox();
        btnMediaFolderBrowse = new Button();
        lblMediaFolderNote = new Label();
        _toolsPage = new TabPage();
        tlsLblHead = new Label();
        tlsLblExportHead = new Label();
        tlsLblExportText = new Label();
        tlsBtnExport = new Button();
        tlsBtnImport = new Button();
        tlsLblSel = new Label();
        tlsLblMatchHead = new Label();
        tlsLblMatchText = new Label();
        tlsLblTarget = new Label();
        tlsNudTarget = new NumericUpDown();
        tlsLblDbfs = new Label();
        tlsRbAll = new RadioButton();
        tlsRbSel = new RadioButton();
        tlsBtnRun = new Button();
        tlsBtnUndo = new Button();
        tlsLblProgress = new Label();
        tlsList = new ListView();
        tlsColNum = new ColumnHeader();
        tlsColCue = new ColumnHeader();
        tlsColPeak = new ColumnHeader();
        tlsColBefore = new ColumnHeader();
        tlsColNow = new ColumnHeader();
        tlsColNote = new ColumnHeader();
        _licPage = new TabPage();
        _lblLicEdition = new Label();
        _lblLicDetail = new Label();
        licLblKey = new Label();
        _txtLicKey = new TextBox();
        licBtnActivate = new Button();
        licBtnRemove = new Button();
        licTxtTable = new TextBox();
        licLblUpdates = new Label();
        licBtnCheckUpdates = new Button();
        licChkUpdates = new CheckBox();
        licBtnUpgrade = new Button();
        licLblActivation = new Label();
        licBtnOffline = new Button();
        licLnkManage = new LinkLabel();
        btnApply = new Button();
        dlgFfmpeg = new OpenFileDialog();
        dlgMediaFolder = new FolderBrowserDialog();
        lblProblems = new Label();
        lblAbout = new Label();
        btnOK = new Button();
        btnCancel = new Button();
        tmrMeter = new System.Windows.Forms.Timer(components);
        tabs.SuspendLayout();
        tabAudio.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)trkTestLevel).BeginInit();
        _enginePage.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)engNudBuffer).BeginInit();
        ((System.ComponentModel.ISupportInitialize)scoNudDmxNet).BeginInit();
        ((System.ComponentModel.ISupportInitialize)scoNudDmxSubnet).BeginInit();
        ((System.ComponentModel.ISupportInitialize)scoNudDmxUniverse).BeginInit();
        _defPage.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)defNudLoop).BeginInit();
        ((System.ComponentModel.ISupportInitialize)defNudVolume).BeginInit();
        ((System.ComponentModel.ISupportInitialize)defNudFadeIn).BeginInit();
        ((System.ComponentModel.ISupportInitialize)defNudFadeOut).BeginInit();
        ((System.ComponentModel.ISupportInitialize)defNudPostWait).BeginInit();
        ((System.ComponentModel.ISupportInitialize)defNudGoLock).BeginInit();
        ((System.ComponentModel.ISupportInitialize)defNudDuck).BeginInit();
        ((System.ComponentModel.ISupportInitialize)defNudMidiStart).BeginInit();
        ((System.ComponentModel.ISupportInitialize)defNudMidiChannel).BeginInit();
        ((System.ComponentModel.ISupportInitialize)defNudDmxStart).BeginInit();
        _accPage.SuspendLayout();
        _mailPage.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)emlNudPort).BeginInit();
        _remotePage.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)remNudPort).BeginInit();
        tabKeys.SuspendLayout();
        grpGo.SuspendLayout();
        grpPause.SuspendLayout();
        grpPanic.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)nudPanic).BeginInit();
        tabMidi.SuspendLayout();
        tabOsc.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)nudOscPort).BeginInit();
        pnlOscConnect.SuspendLayout();
        tabOscOut.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)nudOscOutPort).BeginInit();
        ((System.ComponentModel.ISupportInitialize)nudOscOutRate).BeginInit();
        _scoPage.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)scoGrid).BeginInit();
        tabDmx.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)nudArtNetNet).BeginInit();
        ((System.ComponentModel.ISupportInitialize)nudArtNetSubnet).BeginInit();
        ((System.ComponentModel.ISupportInitialize)nudArtNetUniverse).BeginInit();
        ((System.ComponentModel.ISupportInitialize)nudDmxMaster).BeginInit();
        ((System.ComponentModel.ISupportInitialize)nudDmxTransition).BeginInit();
        ((System.ComponentModel.ISupportInitialize)nudDmxDim).BeginInit();
        ((System.ComponentModel.ISupportInitialize)nudMonNet).BeginInit();
        tabTimecode.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)tcoNudLtcChannel).BeginInit();
        ((System.ComponentModel.ISupportInitialize)tcoNudLtcLevel).BeginInit();
        ((System.ComponentModel.ISupportInitialize)tcoNudOffset).BeginInit();
        ((System.ComponentModel.ISupportInitialize)tcoNudStartNote).BeginInit();
        ((System.ComponentModel.ISupportInitialize)tcoNudStopNote).BeginInit();
        ((System.ComponentModel.ISupportInitialize)tcoNudDmx).BeginInit();
        tabYouTube.SuspendLayout();
        _toolsPage.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)tlsNudTarget).BeginInit();
        _licPage.SuspendLayout();
        SuspendLayout();
        // 
        // tabs
        // 
        tabs.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        tabs.Controls.Add(tabAudio);
        tabs.Controls.Add(_enginePage);
        tabs.Controls.Add(_defPage);
        tabs.Controls.Add(_accPage);
        tabs.Controls.Add(_mailPage);
        tabs.Controls.Add(_remotePage);
        tabs.Controls.Add(tabKeys);
        tabs.Controls.Add(tabMidi);
        tabs.Controls.Add(tabOsc);
        tabs.Controls.Add(tabOscOut);
        tabs.Controls.Add(_scoPage);
        tabs.Controls.Add(tabDmx);
        tabs.Controls.Add(tabTimecode);
        tabs.Controls.Add(tabYouTube);
        tabs.Controls.Add(_toolsPage);
        tabs.Controls.Add(_licPage);
        tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
        tabs.ItemSize = new Size(85, 28);
        tabs.Location = new Point(12, 12);
        tabs.Name = "tabs";
        tabs.SelectedIndex = 0;
        tabs.Size = new Size(1373, 693);
        tabs.SizeMode = TabSizeMode.Fixed;
        tabs.TabIndex = 0;
        tabs.DrawItem += tabs_DrawItem;
        // 
        // tabAudio
        // 
        tabAudio.BackColor = Color.FromArgb(34, 34, 40);
        tabAudio.Controls.Add(lblOutput);
        tabAudio.Controls.Add(cboOutput);
        tabAudio.Controls.Add(lblPreviewOut);
        tabAudio.Controls.Add(cboPreviewOut);
        tabAudio.Controls.Add(btnRefreshAudio);
        tabAudio.Controls.Add(lblAudioNote);
        tabAudio.Controls.Add(lblLayout);
        tabAudio.Controls.Add(cboLayout);
        tabAudio.Controls.Add(lblLayoutInfo);
        tabAudio.Controls.Add(btnTestSpeakers);
        tabAudio.Controls.Add(lblTestChannel);
        tabAudio.Controls.Add(lblTestLevel);
        tabAudio.Controls.Add(trkTestLevel);
        tabAudio.Controls.Add(lblTestLevelValue);
        tabAudio.Controls.Add(speakerMap);
        tabAudio.Location = new Point(4, 32);
        tabAudio.Name = "tabAudio";
        tabAudio.Size = new Size(1365, 657);
        tabAudio.TabIndex = 0;
        tabAudio.Text = "Audio";
        // 
        // lblOutput
        // 
        lblOutput.AutoSize = true;
        lblOutput.Location = new Point(16, 22);
        lblOutput.Name = "lblOutput";
        lblOutput.Size = new Size(201, 17);
        lblOutput.TabIndex = 0;
        lblOutput.Text = "Main output (cues and quick hits)";
        // 
        // cboOutput
        // 
        cboOutput.BackColor = Color.FromArgb(44, 44, 52);
        cboOutput.DropDownStyle = ComboBoxStyle.DropDownList;
        cboOutput.FlatStyle = FlatStyle.Flat;
        cboOutput.ForeColor = Color.FromArgb(235, 235, 240);
        cboOutput.Location = new Point(250, 18);
        cboOutput.Name = "cboOutput";
        cboOutput.Size = new Size(420, 25);
        cboOutput.TabIndex = 1;
        cboOutput.SelectedIndexChanged += Live_Changed;
        // 
        // lblPreviewOut
        // 
        lblPreviewOut.AutoSize = true;
        lblPreviewOut.Location = new Point(16, 60);
        lblPreviewOut.Name = "lblPreviewOut";
        lblPreviewOut.Size = new Size(134, 17);
        lblPreviewOut.TabIndex = 2;
        lblPreviewOut.Text = "Editor preview output";
        // 
        // cboPreviewOut
        // 
        cboPreviewOut.BackColor = Color.FromArgb(44, 44, 52);
        cboPreviewOut.DropDownStyle = ComboBoxStyle.DropDownList;
        cboPreviewOut.FlatStyle = FlatStyle.Flat;
        cboPreviewOut.ForeColor = Color.FromArgb(235, 235, 240);
        cboPreviewOut.Location = new Point(250, 56);
        cboPreviewOut.Name = "cboPreviewOut";
        cboPreviewOut.Size = new Size(420, 25);
        cboPreviewOut.TabIndex = 3;
        cboPreviewOut.SelectedIndexChanged += Live_Changed;
        // 
        // btnRefreshAudio
        // 
        btnRefreshAudio.BackColor = Color.FromArgb(60, 60, 70);
        btnRefreshAudio.FlatAppearance.BorderSize = 0;
        btnRefreshAudio.FlatStyle = FlatStyle.Flat;
        btnRefreshAudio.Location = new Point(250, 94);
        btnRefreshAudio.Name = "btnRefreshAudio";
        btnRefreshAudio.Size = new Size(120, 28);
        btnRefreshAudio.TabIndex = 4;
        btnRefreshAudio.Text = "Refresh lists";
        btnRefreshAudio.UseVisualStyleBackColor = false;
        btnRefreshAudio.Click += Refresh_Click;
        // 
        // lblAudioNote
        // 
        lblAudioNote.ForeColor = Color.FromArgb(140, 140, 152);
        lblAudioNote.Location = new Point(340, 266);
        lblAudioNote.Name = "lblAudioNote";
        lblAudioNote.Size = new Size(610, 290);
        lblAudioNote.TabIndex = 5;
        lblAudioNote.Text = resources.GetString("lblAudioNote.Text");
        // 
        // lblLayout
        // 
        lblLayout.AutoSize = true;
        lblLayout.Location = new Point(16, 144);
        lblLayout.Name = "lblLayout";
        lblLayout.Size = new Size(176, 17);
        lblLayout.TabIndex = 10;
        lblLayout.Text = "Speaker layout (main output)";
        // 
        // cboLayout
        // 
        cboLayout.BackColor = Color.FromArgb(60, 60, 70);
        cboLayout.DropDownStyle = ComboBoxStyle.DropDownList;
        cboLayout.FlatStyle = FlatStyle.Flat;
        cboLayout.ForeColor = Color.FromArgb(235, 235, 240);
        cboLayout.Location = new Point(250, 140);
        cboLayout.Name = "cboLayout";
        cboLayout.Size = new Size(420, 25);
        cboLayout.TabIndex = 11;
        cboLayout.SelectedIndexChanged += Live_Changed;
        cboLayout.SelectedIndexChanged += cboLayout_ShowOnMap;
        // 
        // lblLayoutInfo
        // 
        lblLayoutInfo.ForeColor = Color.FromArgb(140, 140, 152);
        lblLayoutInfo.Location = new Point(250, 172);
        lblLayoutInfo.Name = "lblLayoutInfo";
        lblLayoutInfo.Size = new Size(700, 44);
        lblLayoutInfo.TabIndex = 0;
        // 
        // btnTestSpeakers
        // 
        btnTestSpeakers.BackColor = Color.FromArgb(60, 60, 70);
        btnTestSpeakers.FlatAppearance.BorderSize = 0;
        btnTestSpeakers.FlatStyle = FlatStyle.Flat;
        btnTestSpeakers.Location = new Point(684, 138);
        btnTestSpeakers.Name = "btnTestSpeakers";
        btnTestSpeakers.Size = new Size(150, 28);
        btnTestSpeakers.TabIndex = 12;
        btnTestSpeakers.Text = "Test all speakers";
        btnTestSpeakers.UseVisualStyleBackColor = false;
        btnTestSpeakers.Click += btnTestSpeakers_Click;
        // 
        // lblTestChannel
        // 
        lblTestChannel.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold, GraphicsUnit.Point, 0);
        lblTestChannel.ForeColor = Color.FromArgb(60, 210, 110);
        lblTestChannel.Location = new Point(340, 552);
        lblTestChannel.Name = "lblTestChannel";
        lblTestChannel.Size = new Size(300, 20);
        lblTestChannel.TabIndex = 0;
        // 
        // lblTestLevel
        // 
        lblTestLevel.AutoSize = true;
        lblTestLevel.Location = new Point(16, 226);
        lblTestLevel.Name = "lblTestLevel";
        lblTestLevel.Size = new Size(110, 17);
        lblTestLevel.TabIndex = 13;
        lblTestLevel.Text = "Speaker test level";
        // 
        // trkTestLevel
        // 
        trkTestLevel.AutoSize = false;
        trkTestLevel.LargeChange = 6;
        trkTestLevel.Location = new Point(250, 220);
        trkTestLevel.Maximum = 0;
        trkTestLevel.Minimum = -60;
        trkTestLevel.Name = "trkTestLevel";
        trkTestLevel.Size = new Size(300, 32);
        trkTestLevel.TabIndex = 14;
        trkTestLevel.TickFrequency = 6;
        trkTestLevel.Value = -20;
        trkTestLevel.ValueChanged += trkTestLevel_ValueChanged;
        // 
        // lblTestLevelValue
        // 
        lblTestLevelValue.ForeColor = Color.FromArgb(140, 140, 152);
        lblTestLevelValue.Location = new Point(556, 226);
        lblTestLevelValue.Name = "lblTestLevelValue";
        lblTestLevelValue.Size = new Size(120, 20);
        lblTestLevelValue.TabIndex = 0;
        lblTestLevelValue.Text = "-20 dB";
        // 
        // speakerMap
        // 
        speakerMap.BackColor = Color.FromArgb(18, 18, 22);
        speakerMap.ForeColor = Color.FromArgb(140, 140, 152);
        speakerMap.Location = new Point(16, 266);
        speakerMap.Name = "speakerMap";
        speakerMap.Size = new Size(308, 286);
        speakerMap.TabIndex = 15;
        // 
        // _enginePage
        // 
        _enginePage.BackColor = Color.FromArgb(34, 34, 40);
        _enginePage.Controls.Add(engLblHead);
        _enginePage.Controls.Add(engLblDriver);
        _enginePage.Controls.Add(engCboDriver);
        _enginePage.Controls.Add(engLblDevice);
        _enginePage.Controls.Add(engCboDevice);
        _enginePage.Controls.Add(engLblBuffer);
        _enginePage.Controls.Add(engNudBuffer);
        _enginePage.Controls.Add(engLblBufferNote);
        _enginePage.Controls.Add(engBtnAsio);
        _enginePage.Controls.Add(engLblNote);
        _enginePage.Controls.Add(engLblNowCaption);
        _enginePage.Controls.Add(engLblNow);
        _enginePage.Controls.Add(engLblRecover);
        _enginePage.Controls.Add(engLnkLog);
        _enginePage.Controls.Add(engBtnCleanLogs);
        _enginePage.Controls.Add(engLblLogStats);
        _enginePage.Location = new Point(4, 32);
        _enginePage.Name = "_enginePage";
        _enginePage.Size = new Size(1365, 657);
        _enginePage.TabIndex = 1;
        _enginePage.Text = "Engine";
        // 
        // engLblHead
        // 
        engLblHead.AutoSize = true;
        engLblHead.Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point, 0);
        engLblHead.ForeColor = Color.FromArgb(235, 235, 240);
        engLblHead.Location = new Point(16, 14);
        engLblHead.Name = "engLblHead";
        engLblHead.Size = new Size(358, 19);
        engLblHead.TabIndex = 0;
        engLblHead.Text = "Audio engine: how VellaVia talks to the sound card";
        engLblHead.UseMnemonic = false;
        // 
        // engLblDriver
        // 
        engLblDriver.AutoSize = true;
        engLblDriver.ForeColor = Color.FromArgb(235, 235, 240);
        engLblDriver.Location = new Point(16, 52);
        engLblDriver.Name = "engLblDriver";
        engLblDriver.Size = new Size(43, 17);
        engLblDriver.TabIndex = 1;
        engLblDriver.Text = "Driver";
        engLblDriver.UseMnemonic = false;
        // 
        // engCboDriver
        // 
        engCboDriver.BackColor = Color.FromArgb(44, 44, 52);
        engCboDriver.DropDownStyle = ComboBoxStyle.DropDownList;
        engCboDriver.FlatStyle = FlatStyle.Flat;
        engCboDriver.ForeColor = Color.FromArgb(235, 235, 240);
        engCboDriver.Location = new Point(130, 48);
        engCboDriver.Name = "engCboDriver";
        engCboDriver.Size = new Size(383, 25);
        engCboDriver.TabIndex = 2;
        // 
        // engLblDevice
        // 
        engLblDevice.AutoSize = true;
        engLblDevice.ForeColor = Color.FromArgb(235, 235, 240);
        engLblDevice.Location = new Point(16, 88);
        engLblDevice.Name = "engLblDevice";
        engLblDevice.Size = new Size(46, 17);
        engLblDevice.TabIndex = 3;
        engLblDevice.Text = "Device";
        engLblDevice.UseMnemonic = false;
        // 
        // engCboDevice
        // 
        engCboDevice.BackColor = Color.FromArgb(44, 44, 52);
        engCboDevice.DropDownStyle = ComboBoxStyle.DropDownList;
        engCboDevice.FlatStyle = FlatStyle.Flat;
        engCboDevice.ForeColor = Color.FromArgb(235, 235, 240);
        engCboDevice.Location = new Point(130, 84);
        engCboDevice.Name = "engCboDevice";
        engCboDevice.Size = new Size(383, 25);
        engCboDevice.TabIndex = 4;
        // 
        // engLblBuffer
        // 
        engLblBuffer.AutoSize = true;
        engLblBuffer.ForeColor = Color.FromArgb(235, 235, 240);
        engLblBuffer.Location = new Point(16, 124);
        engLblBuffer.Name = "engLblBuffer";
        engLblBuffer.Size = new Size(42, 17);
        engLblBuffer.TabIndex = 5;
        engLblBuffer.Text = "Buffer";
        engLblBuffer.UseMnemonic = false;
        // 
        // engNudBuffer
        // 
        engNudBuffer.BackColor = Color.FromArgb(44, 44, 52);
        engNudBuffer.ForeColor = Color.FromArgb(235, 235, 240);
        engNudBuffer.Location = new Point(130, 121);
        engNudBuffer.Maximum = new decimal(new int[] { 200, 0, 0, 0 });
        engNudBuffer.Minimum = new decimal(new int[] { 3, 0, 0, 0 });
        engNudBuffer.Name = "engNudBuffer";
        engNudBuffer.Size = new Size(70, 24);
        engNudBuffer.TabIndex = 6;
        engNudBuffer.Value = new decimal(new int[] { 10, 0, 0, 0 });
        // 
        // engLblBufferNote
        // 
        engLblBufferNote.AutoSize = true;
        engLblBufferNote.ForeColor = Color.FromArgb(140, 140, 152);
        engLblBufferNote.Location = new Point(206, 124);
        engLblBufferNote.Name = "engLblBufferNote";
        engLblBufferNote.Size = new Size(307, 17);
        engLblBufferNote.TabIndex = 7;
        engLblBufferNote.Text = "ms   (smaller = less delay; raise it if you hear clicks)";
        engLblBufferNote.UseMnemonic = false;
        // 
        // engBtnAsio
        // 
        engBtnAsio.BackColor = Color.FromArgb(60, 60, 70);
        engBtnAsio.FlatAppearance.BorderSize = 0;
        engBtnAsio.FlatStyle = FlatStyle.Flat;
        engBtnAsio.ForeColor = Color.FromArgb(235, 235, 240);
        engBtnAsio.Location = new Point(528, 84);
        engBtnAsio.Name = "engBtnAsio";
        engBtnAsio.Size = new Size(170, 28);
        engBtnAsio.TabIndex = 8;
        engBtnAsio.Text = "ASIO control panel";
        engBtnAsio.UseVisualStyleBackColor = false;
        // 
        // engLblNote
        // 
        engLblNote.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        engLblNote.ForeColor = Color.FromArgb(140, 140, 152);
        engLblNote.Location = new Point(16, 162);
        engLblNote.Name = "engLblNote";
        engLblNote.Size = new Size(1168, 92);
        engLblNote.TabIndex = 9;
        engLblNote.UseMnemonic = false;
        // 
        // engLblNowCaption
        // 
        engLblNowCaption.AutoSize = true;
        engLblNowCaption.ForeColor = Color.FromArgb(235, 235, 240);
        engLblNowCaption.Location = new Point(16, 262);
        engLblNowCaption.Name = "engLblNowCaption";
        engLblNowCaption.Size = new Size(86, 17);
        engLblNowCaption.TabIndex = 10;
        engLblNowCaption.Text = "Now running:";
        engLblNowCaption.UseMnemonic = false;
        // 
        // engLblNow
        // 
        engLblNow.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        engLblNow.ForeColor = Color.FromArgb(80, 228, 255);
        engLblNow.Location = new Point(130, 262);
        engLblNow.Name = "engLblNow";
        engLblNow.Size = new Size(1054, 40);
        engLblNow.TabIndex = 11;
        engLblNow.UseMnemonic = false;
        // 
        // engLblRecover
        // 
        engLblRecover.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        engLblRecover.ForeColor = Color.FromArgb(140, 140, 152);
        engLblRecover.Location = new Point(16, 310);
        engLblRecover.Name = "engLblRecover";
        engLblRecover.Size = new Size(1168, 76);
        engLblRecover.TabIndex = 12;
        engLblRecover.Text = resources.GetString("engLblRecover.Text");
        engLblRecover.UseMnemonic = false;
        // 
        // engLnkLog
        // 
        engLnkLog.ActiveLinkColor = Color.White;
        engLnkLog.AutoSize = true;
        engLnkLog.LinkColor = Color.FromArgb(80, 228, 255);
        engLnkLog.Location = new Point(16, 392);
        engLnkLog.Name = "engLnkLog";
        engLnkLog.Size = new Size(124, 17);
        engLnkLog.TabIndex = 13;
        engLnkLog.TabStop = true;
        engLnkLog.Text = "Open the log folder";
        // 
        // engBtnCleanLogs
        // 
        engBtnCleanLogs.BackColor = Color.FromArgb(60, 60, 70);
        engBtnCleanLogs.FlatAppearance.BorderSize = 0;
        engBtnCleanLogs.FlatStyle = FlatStyle.Flat;
        engBtnCleanLogs.ForeColor = Color.FromArgb(235, 235, 240);
        engBtnCleanLogs.Location = new Point(180, 386);
        engBtnCleanLogs.Name = "engBtnCleanLogs";
        engBtnCleanLogs.Size = new Size(170, 28);
        engBtnCleanLogs.TabIndex = 14;
        engBtnCleanLogs.Text = "Clean up log folder";
        engBtnCleanLogs.UseVisualStyleBackColor = false;
        // 
        // engLblLogStats
        // 
        engLblLogStats.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        engLblLogStats.ForeColor = Color.FromArgb(140, 140, 152);
        engLblLogStats.Location = new Point(362, 392);
        engLblLogStats.Name = "engLblLogStats";
        engLblLogStats.Size = new Size(822, 40);
        engLblLogStats.TabIndex = 15;
        engLblLogStats.UseMnemonic = false;
        // 
        // _defPage
        // 
        _defPage.AutoScroll = true;
        _defPage.BackColor = Color.FromArgb(34, 34, 40);
        _defPage.Controls.Add(defLblHead);
        _defPage.Controls.Add(defLblNote);
        _defPage.Controls.Add(defLblMode);
        _defPage.Controls.Add(defCboMode);
        _defPage.Controls.Add(defNudLoop);
        _defPage.Controls.Add(defLblTimes);
        _defPage.Controls.Add(defLblLoopNote);
        _defPage.Controls.Add(defLblVolume);
        _defPage.Controls.Add(defNudVolume);
        _defPage.Controls.Add(defLblFadeIn);
        _defPage.Controls.Add(defNudFadeIn);
        _defPage.Controls.Add(defLblFadeOut);
        _defPage.Controls.Add(defNudFadeOut);
        _defPage.Controls.Add(defLblPostWait);
        _defPage.Controls.Add(defNudPostWait);
        _defPage.Controls.Add(defLblGoLock);
        _defPage.Controls.Add(defNudGoLock);
        _defPage.Controls.Add(defLblBehavior);
        _defPage.Controls.Add(defChkStopAll);
        _defPage.Controls.Add(defChkStopPrevious);
        _defPage.Controls.Add(defChkStartNext);
        _defPage.Controls.Add(defChkDuck);
        _defPage.Controls.Add(defNudDuck);
        _defPage.Controls.Add(defLblPercent);
        _defPage.Controls.Add(defChkDuckHits);
        _defPage.Controls.Add(defLblTriggers);
        _defPage.Controls.Add(defChkMidi);
        _defPage.Controls.Add(defLblFirstNote);
        _defPage.Controls.Add(defNudMidiStart);
        _defPage.Controls.Add(defLblMidiChannel);
        _defPage.Controls.Add(defNudMidiChannel);
        _defPage.Controls.Add(defLblMidiAction);
        _defPage.Controls.Add(defCboMidiAction);
        _defPage.Controls.Add(defChkDmx);
        _defPage.Controls.Add(defLblFirstChannel);
        _defPage.Controls.Add(defNudDmxStart);
        _defPage.Controls.Add(defLblDmxAction);
        _defPage.Controls.Add(defCboDmxAction);
        _defPage.Controls.Add(defLblTrigNote);
        _defPage.Controls.Add(defLblQuickHits);
        _defPage.Controls.Add(defChkHitDefaults);
        _defPage.Controls.Add(defLblHitClick);
        _defPage.Controls.Add(defCboHitClick);
        InitializeComponentPart2();
        InitializeComponentPart3();
        InitializeComponentPart4();
        InitializeComponentPart5();
        InitializeComponentPart6();
    }
}
