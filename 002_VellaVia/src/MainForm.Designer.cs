using System.Drawing;
using System.Windows.Forms;

namespace VellaVia;

public partial class MainForm
{
    private System.ComponentModel.IContainer? components;
    private FlowLayoutPanel flpPlaylist = null!;
    private Splitter splQuickHits = null!;
    private Panel pnlQuickHits = null!;
    private Panel pnlQuickHitsHeader = null!;
    private Label lblQuickHits = null!;
    private Button btnAddHits = null!;
    private Button btnArrangeHits = null!;
    private QuickHitGrid hitGrid = null!;
    private PageTabStrip pageTabs = null!;
    private Panel pnlTransition = null!;
    private Label lblTransitionCaption = null!;
    private Label lblTransitionValue = null!;
    private TrackBar trkTransition = null!;
    private Panel pnlShowTimer = null!;
    private Label lblShowTimerCaption = null!;
    private Label lblShowTime = null!;
    private TableLayoutPanel tlpShowTimerButtons = null!;
    private Button btnShowTimerPause = null!;
    private Button btnShowTimerReset = null!;
    private FlowLayoutPanel flpTop = null!;
    private Panel pnlTopBar = null!;
    private Panel pnlTimecode = null!;
    private Button btnNew = null!;
    private Button btnOpen = null!;
    private Button btnSave = null!;
    private Button btnSaveAs = null!;
    private Label lblSeparator = null!;
    private Button btnAddFiles = null!;
    private Button btnAddEmpty = null!;
    private Label lblTimecode = null!;
    private Label lblTimecodeState = null!;
    private Label lblNetOscIn = null!;
    private Label lblNetOscOut = null!;
    private Label lblNetDmx = null!;
    private Button btnSettings = null!;
    private TableLayoutPanel tlpTransport = null!;
    private Label lblStatus = null!;
    private Panel pnlMaster = null!;
    private Label lblMasterCaption = null!;
    private TrackBar trkMaster = null!;
    private LevelMeter meterOutput = null!;
    private Label lblMasterDb = null!;
    private Panel pnlDim = null!;
    private Label lblDimCaption = null!;
    private Button btnDim = null!;
    private TrackBar trkDim = null!;
    private Label lblDimDb = null!;
    private Button btnStop = null!;
    private Button btnPlay = null!;
    private Button btnPause = null!;
    private System.Windows.Forms.Timer tmrUi = null!;
    private ContextMenuStrip cmsCue = null!;
    private ToolStripMenuItem mnuCueEdit = null!;
    private ToolStripMenuItem mnuCueDuplicate = null!;
    private ToolStripMenuItem mnuCueRename = null!;
    private ToolStripMenuItem mnuCueExport = null!;
    private ToolStripMenuItem mnuExportHit = null!;
    private ToolStripMenuItem mnuCueConvert = null!;
    private ToolStripMenuItem mnuConvertHit = null!;
    private ToolStripMenuItem mnuCueToggleEnabled = null!;
    private ToolStripMenuItem mnuCueInsertEmpty = null!;
    private ToolStripSeparator mnuCueSeparator = null!;
    private ToolStripMenuItem mnuCueRemove = null!;
    private ToolStripMenuItem mnuEditHit = null!;
    private ToolStripMenuItem mnuRelinkHit = null!;
    private OpenFileDialog dlgAddAudio = null!;
    private OpenFileDialog dlgOpenPlaylist = null!;
    private SaveFileDialog dlgSavePlaylist = null!;
    private ToolTip tipMain = null!;
    private ContextMenuStrip cmsQuickHit = null!;
    private ToolStripMenuItem mnuRemoveHit = null!;
    private ToolStripMenuItem mnuDuplicateHit = null!;
    private ToolStripMenuItem mnuMoveHitTo = null!;
    private ToolStripSeparator mnuHitSeparator = null!;
    private ContextMenuStrip cmsHitPage = null!;
    private ToolStripMenuItem mnuPageRename = null!;
    private ToolStripMenuItem mnuPageAdd = null!;
    private ToolStripMenuItem mnuPageLeft = null!;
    private ToolStripMenuItem mnuPageRight = null!;
    private ToolStripSeparator mnuPageSeparator = null!;
    private ToolStripMenuItem mnuPageDelete = null!;
    // Built in code when the window is set up (AddUndoButtons, AddCollectButton, AddMuteButton,
    // AddHitStopControls, BuildShowTimer, SetUpCuePages and the menu builders), not here.
    private Button? btnUndo;
    private Button? btnRedo;
    private Button? btnHelp;
    private Button? btnCollect;
    private Button? btnMute;
    private Button? btnStopHits;
    private Label? lblSeparatorUndo;
    private Label? lblSeparatorHelp;
    private Button? btnShowTimerLap;
    private Button? btnShowTimerEnd;
    private Button? btnShowTimerReport;
    private CheckBox? chkTimerKeepsRunning;
    private Label? lblLapTotal;
    private ListBox? lstLaps;
    private PageTabStrip? cuePageTabs;
    private ToolStripMenuItem? mnuPlPaste;
    private ToolStripMenuItem? mnuPlUndo;
    private ToolStripMenuItem? mnuPlRedo;
    private ToolStripMenuItem? mnuCueNumber;
    private ToolStripMenuItem? mnuCueClearSelection;
    private ToolStripMenuItem? mnuCueSetNext;
    private ToolStripMenuItem? mnuSetNextOnce;
    private ToolStripMenuItem? mnuSetNextPermanent;
    private ToolStripMenuItem? mnuCueMode;
    private ToolStripMenuItem? mnuCueBehavior;
    private ToolStripMenuItem? mnuCueResetBehavior;
    private ToolStripMenuItem mnuBehStopAll = null!;
    private ToolStripMenuItem mnuBehStopPrevious = null!;
    private ToolStripMenuItem mnuBehStartNext = null!;
    private ToolStripMenuItem? mnuCueRehearsal;
    private ToolStripMenuItem? mnuHitRehearsal;
    private ToolStripMenuItem? mnuStopHit;
    private ToolStripMenuItem? mnuToggleHit;
    private ToolStripMenuItem? mnuHitPaste;
    private ToolStripMenuItem? mnuHitFromCues;
    private ToolStripMenuItem? mnuHitArrange;
    private ToolStripMenuItem? mnuMoveToPage;
    private ToolStripMenuItem? mnuCopyToPage;
    private ToolStripMenuItem? mnuGroup;
    private ToolStripMenuItem? mnuUnnest;
    private ToolStripMenuItem? mnuUngroup;
    private ToolStripMenuItem? mnuExportCues;

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        flpTop = new System.Windows.Forms.FlowLayoutPanel();
        btnNew = new System.Windows.Forms.Button();
        btnOpen = new System.Windows.Forms.Button();
        btnSave = new System.Windows.Forms.Button();
        btnSaveAs = new System.Windows.Forms.Button();
        lblSeparator = new System.Windows.Forms.Label();
        btnAddFiles = new System.Windows.Forms.Button();
        btnAddEmpty = new System.Windows.Forms.Button();
        pnlTopBar = new System.Windows.Forms.Panel();
        pnlTimecode = new System.Windows.Forms.Panel();
        lblTimecode = new System.Windows.Forms.Label();
        lblTimecodeState = new System.Windows.Forms.Label();
        lblNetOscIn = new System.Windows.Forms.Label();
        lblNetOscOut = new System.Windows.Forms.Label();
        lblNetDmx = new System.Windows.Forms.Label();
        btnSettings = new System.Windows.Forms.Button();
        cmsCue = new System.Windows.Forms.ContextMenuStrip(components);
        mnuCueEdit = new System.Windows.Forms.ToolStripMenuItem();
        mnuCueDuplicate = new System.Windows.Forms.ToolStripMenuItem();
        mnuCueRename = new System.Windows.Forms.ToolStripMenuItem();
        mnuCueExport = new System.Windows.Forms.ToolStripMenuItem();
        mnuExportHit = new System.Windows.Forms.ToolStripMenuItem();
        mnuCueConvert = new System.Windows.Forms.ToolStripMenuItem();
        mnuConvertHit = new System.Windows.Forms.ToolStripMenuItem();
        mnuCueToggleEnabled = new System.Windows.Forms.ToolStripMenuItem();
        mnuCueInsertEmpty = new System.Windows.Forms.ToolStripMenuItem();
        mnuCueSeparator = new System.Windows.Forms.ToolStripSeparator();
        mnuCueRemove = new System.Windows.Forms.ToolStripMenuItem();
        flpPlaylist = new System.Windows.Forms.FlowLayoutPanel();
        splQuickHits = new System.Windows.Forms.Splitter();
        pnlQuickHits = new System.Windows.Forms.Panel();
        hitGrid = new VellaVia.QuickHitGrid();
        pageTabs = new PageTabStrip();
        btnArrangeHits = new System.Windows.Forms.Button();
        pnlQuickHitsHeader = new System.Windows.Forms.Panel();
        lblQuickHits = new System.Windows.Forms.Label();
        btnAddHits = new System.Windows.Forms.Button();
        pnlTransition = new System.Windows.Forms.Panel();
        lblTransitionCaption = new System.Windows.Forms.Label();
        lblTransitionValue = new System.Windows.Forms.Label();
        trkTransition = new System.Windows.Forms.TrackBar();
        pnlShowTimer = new System.Windows.Forms.Panel();
        lblShowTimerCaption = new System.Windows.Forms.Label();
        lblShowTime = new System.Windows.Forms.Label();
        tlpShowTimerButtons = new System.Windows.Forms.TableLayoutPanel();
        btnShowTimerPause = new System.Windows.Forms.Button();
        btnShowTimerReset = new System.Windows.Forms.Button();
        tlpTransport = new System.Windows.Forms.TableLayoutPanel();
        lblStatus = new System.Windows.Forms.Label();
        btnStop = new System.Windows.Forms.Button();
        btnPlay = new System.Windows.Forms.Button();
        btnPause = new System.Windows.Forms.Button();
        pnlMaster = new System.Windows.Forms.Panel();
        lblMasterCaption = new System.Windows.Forms.Label();
        trkMaster = new System.Windows.Forms.TrackBar();
        meterOutput = new VellaVia.LevelMeter();
        lblMasterDb = new System.Windows.Forms.Label();
        pnlDim = new System.Windows.Forms.Panel();
        lblDimCaption = new System.Windows.Forms.Label();
        btnDim = new System.Windows.Forms.Button();
        trkDim = new System.Windows.Forms.TrackBar();
        lblDimDb = new System.Windows.Forms.Label();
        mnuEditHit = new System.Windows.Forms.ToolStripMenuItem();
        mnuRelinkHit = new System.Windows.Forms.ToolStripMenuItem();
        tmrUi = new System.Windows.Forms.Timer(components);
        tipMain = new System.Windows.Forms.ToolTip(components);
        cmsQuickHit = new System.Windows.Forms.ContextMenuStrip(components);
        mnuRemoveHit = new System.Windows.Forms.ToolStripMenuItem();
        mnuDuplicateHit = new System.Windows.Forms.ToolStripMenuItem();
        mnuMoveHitTo = new System.Windows.Forms.ToolStripMenuItem();
        mnuHitSeparator = new System.Windows.Forms.ToolStripSeparator();
        cmsHitPage = new System.Windows.Forms.ContextMenuStrip(components);
        mnuPageRename = new System.Windows.Forms.ToolStripMenuItem();
        mnuPageAdd = new System.Windows.Forms.ToolStripMenuItem();
        mnuPageLeft = new System.Windows.Forms.ToolStripMenuItem();
        mnuPageRight = new System.Windows.Forms.ToolStripMenuItem();
        mnuPageSeparator = new System.Windows.Forms.ToolStripSeparator();
        mnuPageDelete = new System.Windows.Forms.ToolStripMenuItem();
        dlgAddAudio = new System.Windows.Forms.OpenFileDialog();
        dlgOpenPlaylist = new System.Windows.Forms.OpenFileDialog();
        dlgSavePlaylist = new System.Windows.Forms.SaveFileDialog();
        flpTop.SuspendLayout();
        pnlTopBar.SuspendLayout();
        pnlTimecode.SuspendLayout();
        cmsCue.SuspendLayout();
        pnlQuickHits.SuspendLayout();
        pnlQuickHitsHeader.SuspendLayout();
        pnlTransition.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)trkTransition).BeginInit();
        pnlShowTimer.SuspendLayout();
        tlpShowTimerButtons.SuspendLayout();
        tlpTransport.SuspendLayout();
        pnlMaster.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)trkMaster).BeginInit();
        pnlDim.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)trkDim).BeginInit();
        cmsQuickHit.SuspendLayout();
        cmsHitPage.SuspendLayout();
        SuspendLayout();
        // 
        // flpTop
        // 
        flpTop.BackColor = System.Drawing.Color.FromArgb(34, 34, 40);
        flpTop.Controls.Add(btnNew);
        flpTop.Controls.Add(btnOpen);
        flpTop.Controls.Add(btnSave);
        flpTop.Controls.Add(btnSaveAs);
        flpTop.Controls.Add(lblSeparator);
        flpTop.Controls.Add(btnAddFiles);
        flpTop.Controls.Add(btnAddEmpty);
        flpTop.Dock = System.Windows.Forms.DockStyle.Fill;
        flpTop.Location = new System.Drawing.Point(0, 0);
        flpTop.Name = "flpTop";
        flpTop.Padding = new System.Windows.Forms.Padding(MaxRecentShows, 10, MaxRecentShows, 0);
        flpTop.Size = new System.Drawing.Size(810, UndoLevels);
        flpTop.TabIndex = 0;
        flpTop.WrapContents = false;
        // 
        // btnNew
        // 
        btnNew.BackColor = System.Drawing.Color.FromArgb(60, 60, 70);
        btnNew.Cursor = System.Windows.Forms.Cursors.Hand;
        btnNew.FlatAppearance.BorderSize = 0;
        btnNew.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnNew.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        btnNew.Name = "btnNew";
        btnNew.Size = new System.Drawing.Size(64, 30);
        btnNew.TabIndex = 0;
        btnNew.TabStop = false;
        btnNew.Text = "New";
        tipMain.SetToolTip(btnNew, "New playlist (Ctrl+N)");
        btnNew.UseVisualStyleBackColor = false;
        btnNew.Click += btnNew_Click;
        // 
        // btnOpen
        // 
        btnOpen.BackColor = System.Drawing.Color.FromArgb(60, 60, 70);
        btnOpen.Cursor = System.Windows.Forms.Cursors.Hand;
        btnOpen.FlatAppearance.BorderSize = 0;
        btnOpen.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnOpen.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        btnOpen.Name = "btnOpen";
        btnOpen.Size = new System.Drawing.Size(76, 30);
        btnOpen.TabIndex = 1;
        btnOpen.TabStop = false;
        btnOpen.Text = "Open";
        tipMain.SetToolTip(btnOpen, "Open a show, or one of the recent shows (Ctrl+O: Open a show…)");
        btnOpen.UseVisualStyleBackColor = false;
        btnOpen.Click += btnOpen_Click;
        // 
        // btnSave
        // 
        btnSave.BackColor = System.Drawing.Color.FromArgb(60, 60, 70);
        btnSave.Cursor = System.Windows.Forms.Cursors.Hand;
        btnSave.FlatAppearance.BorderSize = 0;
        btnSave.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnSave.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        btnSave.Name = "btnSave";
        btnSave.Size = new System.Drawing.Size(64, 30);
        btnSave.TabIndex = 2;
        btnSave.TabStop = false;
        btnSave.Text = "Save";
        tipMain.SetToolTip(btnSave, "Save playlist (Ctrl+S)");
        btnSave.UseVisualStyleBackColor = false;
        btnSave.Click += btnSave_Click;
        // 
        // btnSaveAs
        // 
        btnSaveAs.BackColor = System.Drawing.Color.FromArgb(60, 60, 70);
        btnSaveAs.Cursor = System.Windows.Forms.Cursors.Hand;
        btnSaveAs.FlatAppearance.BorderSize = 0;
        btnSaveAs.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnSaveAs.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        btnSaveAs.Name = "btnSaveAs";
        btnSaveAs.Size = new System.Drawing.Size(86, 30);
        btnSaveAs.TabIndex = 3;
        btnSaveAs.TabStop = false;
        btnSaveAs.Text = "Save As";
        tipMain.SetToolTip(btnSaveAs, "Save playlist under a new name (Ctrl+Shift+S)");
        btnSaveAs.UseVisualStyleBackColor = false;
        btnSaveAs.Click += btnSaveAs_Click;
        // 
        // lblSeparator
        // 
        lblSeparator.BackColor = System.Drawing.Color.FromArgb(70, 70, 80);
        lblSeparator.Margin = new System.Windows.Forms.Padding(6, 0, MaxRecentShows, 0);
        lblSeparator.Name = "lblSeparator";
        lblSeparator.Size = new System.Drawing.Size(1, 30);
        lblSeparator.TabIndex = 4;
        // 
        // btnAddFiles
        // 
        btnAddFiles.BackColor = System.Drawing.Color.FromArgb(60, 60, 70);
        btnAddFiles.Cursor = System.Windows.Forms.Cursors.Hand;
        btnAddFiles.FlatAppearance.BorderSize = 0;
        btnAddFiles.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnAddFiles.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        btnAddFiles.Name = "btnAddFiles";
        btnAddFiles.Size = new System.Drawing.Size(116, 30);
        btnAddFiles.TabIndex = 5;
        btnAddFiles.TabStop = false;
        btnAddFiles.Text = "Add Files";
        tipMain.SetToolTip(btnAddFiles, "Add MP3 or WAV files to the end of the playlist");
        btnAddFiles.UseVisualStyleBackColor = false;
        btnAddFiles.Click += btnAddFiles_Click;
        // 
        // btnAddEmpty
        // 
        btnAddEmpty.BackColor = System.Drawing.Color.FromArgb(60, 60, 70);
        btnAddEmpty.Cursor = System.Windows.Forms.Cursors.Hand;
        btnAddEmpty.FlatAppearance.BorderSize = 0;
        btnAddEmpty.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnAddEmpty.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        btnAddEmpty.Name = "btnAddEmpty";
        btnAddEmpty.Size = new System.Drawing.Size(116, 30);
        btnAddEmpty.TabIndex = 7;
        btnAddEmpty.TabStop = false;
        btnAddEmpty.Text = "Empty Cue";
        tipMain.SetToolTip(btnAddEmpty, "Add a cue with no audio: for control actions, or to sketch the show and assign files later");
        btnAddEmpty.UseVisualStyleBackColor = false;
        btnAddEmpty.Click += btnAddEmpty_Click;
        // 
        // pnlTopBar
        // 
        pnlTopBar.BackColor = System.Drawing.Color.FromArgb(34, 34, 40);
        pnlTopBar.Controls.Add(flpTop);
        pnlTopBar.Controls.Add(pnlTimecode);
        pnlTopBar.Dock = System.Windows.Forms.DockStyle.Top;
        pnlTopBar.Location = new System.Drawing.Point(0, 0);
        pnlTopBar.Name = "pnlTopBar";
        pnlTopBar.Size = new System.Drawing.Size(1100, UndoLevels);
        pnlTopBar.TabIndex = 0;
        // 
        // pnlTimecode
        // 
        pnlTimecode.Controls.Add(lblTimecode);
        pnlTimecode.Controls.Add(lblTimecodeState);
        pnlTimecode.Controls.Add(lblNetOscIn);
        pnlTimecode.Controls.Add(lblNetOscOut);
        pnlTimecode.Controls.Add(lblNetDmx);
        pnlTimecode.Controls.Add(btnSettings);
        pnlTimecode.Dock = System.Windows.Forms.DockStyle.Right;
        pnlTimecode.Location = new System.Drawing.Point(630, 0);
        pnlTimecode.Name = "pnlTimecode";
        pnlTimecode.Size = new System.Drawing.Size(470, UndoLevels);
        pnlTimecode.TabIndex = 1;
        // 
        // lblTimecode
        // 
        lblTimecode.Cursor = System.Windows.Forms.Cursors.Hand;
        lblTimecode.Font = new System.Drawing.Font("Consolas", 16F, System.Drawing.FontStyle.Bold);
        lblTimecode.ForeColor = System.Drawing.Color.FromArgb(140, 140, 152);
        lblTimecode.Location = new System.Drawing.Point(4, 2);
        lblTimecode.Name = "lblTimecode";
        lblTimecode.Size = new System.Drawing.Size(180, 28);
        lblTimecode.TabIndex = 0;
        lblTimecode.Text = "--:--:--:--";
        lblTimecode.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        tipMain.SetToolTip(lblTimecode, "Incoming timecode (click to open Settings)");
        lblTimecode.Click += ShowSettings;
        // 
        // lblTimecodeState
        // 
        lblTimecodeState.AutoEllipsis = true;
        lblTimecodeState.Font = new System.Drawing.Font("Segoe UI", 7.5F, System.Drawing.FontStyle.Bold);
        lblTimecodeState.ForeColor = System.Drawing.Color.FromArgb(140, 140, 152);
        lblTimecodeState.Location = new System.Drawing.Point(6, 30);
        lblTimecodeState.Name = "lblTimecodeState";
        lblTimecodeState.Size = new System.Drawing.Size(180, 16);
        lblTimecodeState.TabIndex = 1;
        lblTimecodeState.Text = "NO TIMECODE INPUT";
        // 
        // lblNetOscIn
        // 
        lblNetOscIn.AutoEllipsis = true;
        lblNetOscIn.Font = new System.Drawing.Font("Segoe UI", 7.5F, System.Drawing.FontStyle.Bold);
        lblNetOscIn.ForeColor = System.Drawing.Color.FromArgb(140, 140, 152);
        lblNetOscIn.Location = new System.Drawing.Point(190, 4);
        lblNetOscIn.Name = "lblNetOscIn";
        lblNetOscIn.Size = new System.Drawing.Size(176, 14);
        lblNetOscIn.TabIndex = 3;
        lblNetOscIn.UseMnemonic = false;
        tipMain.SetToolTip(lblNetOscIn, "OSC control input (Settings → OSC). Flashes white when a message arrives.");
        // 
        // lblNetOscOut
        // 
        lblNetOscOut.AutoEllipsis = true;
        lblNetOscOut.Font = new System.Drawing.Font("Segoe UI", 7.5F, System.Drawing.FontStyle.Bold);
        lblNetOscOut.ForeColor = System.Drawing.Color.FromArgb(140, 140, 152);
        lblNetOscOut.Location = new System.Drawing.Point(190, 18);
        lblNetOscOut.Name = "lblNetOscOut";
        lblNetOscOut.Size = new System.Drawing.Size(176, 14);
        lblNetOscOut.TabIndex = 3;
        lblNetOscOut.UseMnemonic = false;
        tipMain.SetToolTip(lblNetOscOut, "OSC status output (Settings → OSC Output)");
        // 
        // lblNetDmx
        // 
        lblNetDmx.AutoEllipsis = true;
        lblNetDmx.Font = new System.Drawing.Font("Segoe UI", 7.5F, System.Drawing.FontStyle.Bold);
        lblNetDmx.ForeColor = System.Drawing.Color.FromArgb(140, 140, 152);
        lblNetDmx.Location = new System.Drawing.Point(190, 32);
        lblNetDmx.Name = "lblNetDmx";
        lblNetDmx.Size = new System.Drawing.Size(176, 14);
        lblNetDmx.TabIndex = 3;
        lblNetDmx.UseMnemonic = false;
        tipMain.SetToolTip(lblNetDmx, "Art-Net DMX input: net:subnet:universe and frames per second (Settings → Art-Net DMX)");
        // 
        // btnSettings
        // 
        btnSettings.BackColor = System.Drawing.Color.FromArgb(60, 60, 70);
        btnSettings.Cursor = System.Windows.Forms.Cursors.Hand;
        btnSettings.FlatAppearance.BorderSize = 0;
        btnSettings.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnSettings.Location = new System.Drawing.Point(372, 10);
        btnSettings.Name = "btnSettings";
        btnSettings.Size = new System.Drawing.Size(90, 30);
        btnSettings.TabIndex = 2;
        btnSettings.TabStop = false;
        btnSettings.Text = "Settings";
        tipMain.SetToolTip(btnSettings, "Audio outputs, GO and PAUSE keys, MIDI, timecode (MTC/LTC) and OSC");
        btnSettings.UseVisualStyleBackColor = false;
        btnSettings.Click += ShowSettings;
        // 
        // cmsCue
        // 
        cmsCue.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { mnuCueEdit, mnuCueRename, mnuCueDuplicate, mnuCueExport, mnuCueConvert, mnuCueToggleEnabled, mnuCueInsertEmpty, mnuCueSeparator, mnuCueRemove });
        cmsCue.Name = "cmsCue";
        cmsCue.Size = new System.Drawing.Size(220, 98);
        cmsCue.Opening += cmsCue_Opening;
        // 
        // mnuCueEdit
        // 
        mnuCueEdit.Name = "mnuCueEdit";
        mnuCueEdit.Size = new System.Drawing.Size(219, 22);
        mnuCueEdit.Text = "Edit…";
        mnuCueEdit.Click += mnuCueEdit_Click;
        // 
        // mnuCueDuplicate
        // 
        mnuCueDuplicate.Name = "mnuCueDuplicate";
        mnuCueDuplicate.Size = new System.Drawing.Size(219, 22);
        mnuCueDuplicate.Text = "Duplicate to end of list";
        mnuCueDuplicate.Click += mnuCueDuplicate_Click;
        // 
        // mnuCueRename
        // 
        mnuCueRename.Name = "mnuCueRename";
        mnuCueRename.Size = new System.Drawing.Size(219, 22);
        mnuCueRename.Text = "Rename…";
        mnuCueRename.Click += mnuCueRename_Click;
        // 
        // mnuCueExport
        // 
        mnuCueExport.Name = "mnuCueExport";
        mnuCueExport.Size = new System.Drawing.Size(219, 22);
        mnuCueExport.Text = "Render as (with effects)";
        // 
        // mnuCueConvert
        // 
        mnuCueConvert.Name = "mnuCueConvert";
        mnuCueConvert.Size = new System.Drawing.Size(219, 22);
        mnuCueConvert.Text = "Convert to";
        // 
        // mnuExportHit
        // 
        mnuExportHit.Name = "mnuExportHit";
        mnuExportHit.Size = new System.Drawing.Size(180, 22);
        mnuExportHit.Text = "Render as (with effects)";
        // 
        // mnuConvertHit
        // 
        mnuConvertHit.Name = "mnuConvertHit";
        mnuConvertHit.Size = new System.Drawing.Size(180, 22);
        mnuConvertHit.Text = "Convert to";
        // 
        // mnuCueToggleEnabled
        // 
        mnuCueToggleEnabled.Name = "mnuCueToggleEnabled";
        mnuCueToggleEnabled.Size = new System.Drawing.Size(219, 22);
        mnuCueToggleEnabled.Text = "Disable";
        mnuCueToggleEnabled.Click += mnuCueToggleEnabled_Click;
        // 
        // mnuCueInsertEmpty
        // 
        mnuCueInsertEmpty.Name = "mnuCueInsertEmpty";
        mnuCueInsertEmpty.Size = new System.Drawing.Size(219, 22);
        mnuCueInsertEmpty.Text = "Insert empty cue above";
        mnuCueInsertEmpty.Click += mnuCueInsertEmpty_Click;
        // 
        // mnuCueSeparator
        // 
        mnuCueSeparator.Name = "mnuCueSeparator";
        mnuCueSeparator.Size = new System.Drawing.Size(216, 6);
        // 
        // mnuCueRemove
        // 
        mnuCueRemove.Name = "mnuCueRemove";
        mnuCueRemove.Size = new System.Drawing.Size(219, 22);
        mnuCueRemove.Text = "Remove";
        mnuCueRemove.Click += mnuCueRemove_Click;
        // 
        // flpPlaylist
        // 
        flpPlaylist.AllowDrop = true;
        flpPlaylist.AutoScroll = true;
        flpPlaylist.BackColor = System.Drawing.Color.FromArgb(22, 22, 26);
        flpPlaylist.Dock = System.Windows.Forms.DockStyle.Fill;
        flpPlaylist.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
        flpPlaylist.Location = new System.Drawing.Point(0, UndoLevels);
        flpPlaylist.Name = "flpPlaylist";
        flpPlaylist.Padding = new System.Windows.Forms.Padding(10);
        flpPlaylist.Size = new System.Drawing.Size(746, 450);
        flpPlaylist.TabIndex = 1;
        flpPlaylist.WrapContents = false;
        flpPlaylist.ClientSizeChanged += flpPlaylist_ClientSizeChanged;
        flpPlaylist.Paint += flpPlaylist_Paint;
        flpPlaylist.DragEnter += flpPlaylist_DragOver;
        flpPlaylist.DragOver += flpPlaylist_DragOver;
        flpPlaylist.DragLeave += flpPlaylist_DragLeave;
        flpPlaylist.DragDrop += flpPlaylist_DragDrop;
        flpPlaylist.MouseDoubleClick += flpPlaylist_MouseDoubleClick;
        // 
        // splQuickHits
        // 
        splQuickHits.BackColor = System.Drawing.Color.FromArgb(UndoLevels, UndoLevels, 58);
        splQuickHits.Dock = System.Windows.Forms.DockStyle.Right;
        splQuickHits.Location = new System.Drawing.Point(746, UndoLevels);
        splQuickHits.MinExtra = 420;
        splQuickHits.MinSize = 150;
        splQuickHits.Name = "splQuickHits";
        splQuickHits.Size = new System.Drawing.Size(4, 450);
        splQuickHits.TabIndex = 2;
        splQuickHits.TabStop = false;
        // 
        // pnlQuickHits
        // 
        pnlQuickHits.BackColor = System.Drawing.Color.FromArgb(28, 28, 33);
        pnlQuickHits.Controls.Add(hitGrid);
        pnlQuickHits.Controls.Add(pnlQuickHitsHeader);
        pnlQuickHits.Controls.Add(pageTabs);
        pnlQuickHits.Controls.Add(pnlTransition);
        pnlQuickHits.Controls.Add(pnlShowTimer);
        pnlQuickHits.Dock = System.Windows.Forms.DockStyle.Right;
        pnlQuickHits.Location = new System.Drawing.Point(750, UndoLevels);
        pnlQuickHits.Name = "pnlQuickHits";
        pnlQuickHits.Size = new System.Drawing.Size(300, 450);
        pnlQuickHits.TabIndex = 3;
        // 
        // hitGrid
        // 
        hitGrid.AllowDrop = true;
        hitGrid.Dock = System.Windows.Forms.DockStyle.Fill;
        hitGrid.Location = new System.Drawing.Point(0, 40);
        hitGrid.Name = "hitGrid";
        hitGrid.Size = new System.Drawing.Size(250, 238);
        hitGrid.TabIndex = 1;
        hitGrid.DragEnter += hitGrid_DragOver;
        hitGrid.DragOver += hitGrid_DragOver;
        hitGrid.DragDrop += hitGrid_DragDrop;
        // 
        // pageTabs
        // 
        pageTabs.Dock = System.Windows.Forms.DockStyle.Bottom;
        pageTabs.Location = new System.Drawing.Point(0, 278);
        pageTabs.Name = "pageTabs";
        pageTabs.Size = new System.Drawing.Size(250, 26);
        pageTabs.TabIndex = 2;
        pageTabs.TabStop = false;
        tipMain.SetToolTip(pageTabs, "Quick-hit pages. Click + to add one; double-click to rename; right-click for more.");
        pageTabs.SelectedIndexChanged += pageTabs_SelectedIndexChanged;
        pageTabs.AddClicked += pageTabs_AddClicked;
        // 
        // btnArrangeHits
        // 
        btnArrangeHits.BackColor = System.Drawing.Color.FromArgb(60, 60, 70);
        btnArrangeHits.Cursor = System.Windows.Forms.Cursors.Hand;
        btnArrangeHits.Dock = System.Windows.Forms.DockStyle.Right;
        btnArrangeHits.FlatAppearance.BorderSize = 0;
        btnArrangeHits.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnArrangeHits.Location = new System.Drawing.Point(90, 6);
        btnArrangeHits.Margin = new System.Windows.Forms.Padding(0);
        btnArrangeHits.Name = "btnArrangeHits";
        btnArrangeHits.Size = new System.Drawing.Size(78, 28);
        btnArrangeHits.TabIndex = 2;
        btnArrangeHits.TabStop = false;
        btnArrangeHits.Text = "Arrange";
        tipMain.SetToolTip(btnArrangeHits, "Move and resize the buttons: drag to move, drag the corner to resize. Click again when done.");
        btnArrangeHits.UseVisualStyleBackColor = false;
        btnArrangeHits.Click += btnArrangeHits_Click;
        // 
        // pnlQuickHitsHeader
        // 
        pnlQuickHitsHeader.BackColor = System.Drawing.Color.FromArgb(34, 34, 40);
        pnlQuickHitsHeader.Controls.Add(lblQuickHits);
        pnlQuickHitsHeader.Controls.Add(btnAddHits);
        pnlQuickHitsHeader.Controls.Add(btnArrangeHits);
        pnlQuickHitsHeader.Dock = System.Windows.Forms.DockStyle.Top;
        pnlQuickHitsHeader.Location = new System.Drawing.Point(0, 0);
        pnlQuickHitsHeader.Name = "pnlQuickHitsHeader";
        pnlQuickHitsHeader.Padding = new System.Windows.Forms.Padding(10, 6, 8, 6);
        pnlQuickHitsHeader.Size = new System.Drawing.Size(250, 40);
        pnlQuickHitsHeader.TabIndex = 0;
        // 
        // lblQuickHits
        // 
        lblQuickHits.Dock = System.Windows.Forms.DockStyle.Fill;
        lblQuickHits.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold);
        lblQuickHits.ForeColor = System.Drawing.Color.FromArgb(140, 140, 152);
        lblQuickHits.Location = new System.Drawing.Point(10, 6);
        lblQuickHits.Name = "lblQuickHits";
        lblQuickHits.Size = new System.Drawing.Size(80, 28);
        lblQuickHits.TabIndex = 0;
        lblQuickHits.Text = "QUICK HITS";
        lblQuickHits.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // btnAddHits
        // 
        btnAddHits.BackColor = System.Drawing.Color.FromArgb(60, 60, 70);
        btnAddHits.Cursor = System.Windows.Forms.Cursors.Hand;
        btnAddHits.Dock = System.Windows.Forms.DockStyle.Right;
        btnAddHits.FlatAppearance.BorderSize = 0;
        btnAddHits.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnAddHits.Location = new System.Drawing.Point(168, 6);
        btnAddHits.Name = "btnAddHits";
        btnAddHits.Size = new System.Drawing.Size(74, 28);
        btnAddHits.TabIndex = 1;
        btnAddHits.TabStop = false;
        btnAddHits.Text = "+  Add";
        tipMain.SetToolTip(btnAddHits, "Add sound-effect buttons");
        btnAddHits.UseVisualStyleBackColor = false;
        btnAddHits.Click += btnAddHits_Click;
        // 
        // pnlTransition
        // 
        pnlTransition.BackColor = System.Drawing.Color.FromArgb(34, 34, 40);
        pnlTransition.Controls.Add(trkTransition);
        pnlTransition.Controls.Add(lblTransitionValue);
        pnlTransition.Controls.Add(lblTransitionCaption);
        pnlTransition.Dock = System.Windows.Forms.DockStyle.Bottom;
        pnlTransition.Location = new System.Drawing.Point(0, 304);
        pnlTransition.Name = "pnlTransition";
        pnlTransition.Padding = new System.Windows.Forms.Padding(6, 6, 8, 2);
        pnlTransition.Size = new System.Drawing.Size(250, 58);
        pnlTransition.TabIndex = 3;
        // 
        // lblTransitionCaption
        // 
        lblTransitionCaption.Dock = System.Windows.Forms.DockStyle.Top;
        lblTransitionCaption.Font = new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Bold);
        lblTransitionCaption.ForeColor = System.Drawing.Color.FromArgb(140, 140, 152);
        lblTransitionCaption.Location = new System.Drawing.Point(6, 6);
        lblTransitionCaption.Name = "lblTransitionCaption";
        lblTransitionCaption.Size = new System.Drawing.Size(236, 16);
        lblTransitionCaption.TabIndex = 0;
        lblTransitionCaption.Text = "TRANSITION TIME";
        lblTransitionCaption.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        // 
        // lblTransitionValue
        // 
        lblTransitionValue.Cursor = System.Windows.Forms.Cursors.Hand;
        lblTransitionValue.Dock = System.Windows.Forms.DockStyle.Right;
        lblTransitionValue.Font = new System.Drawing.Font("Consolas", 11F, System.Drawing.FontStyle.Bold);
        lblTransitionValue.ForeColor = System.Drawing.Color.FromArgb(140, 140, 152);
        lblTransitionValue.Location = new System.Drawing.Point(180, 22);
        lblTransitionValue.Name = "lblTransitionValue";
        lblTransitionValue.Size = new System.Drawing.Size(62, 34);
        lblTransitionValue.TabIndex = 2;
        lblTransitionValue.Text = "CUT";
        lblTransitionValue.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
        tipMain.SetToolTip(lblTransitionValue, "Click to set back to 0 (cut)");
        lblTransitionValue.Click += lblTransitionValue_Click;
        // 
        // trkTransition
        // 
        trkTransition.AutoSize = false;
        trkTransition.Dock = System.Windows.Forms.DockStyle.Fill;
        trkTransition.LargeChange = 5;
        trkTransition.Location = new System.Drawing.Point(6, 22);
        trkTransition.Maximum = 100;
        trkTransition.Name = "trkTransition";
        trkTransition.Size = new System.Drawing.Size(174, 34);
        trkTransition.TabIndex = 1;
        trkTransition.TabStop = false;
        trkTransition.TickFrequency = 10;
        tipMain.SetToolTip(trkTransition, "Fade time, 0–10 s, for STOP, PAUSE / RESUME and for cues stopped by another cue's \"stop all others\" or \"stop previous\". Right-click to reset to 0.");
        trkTransition.ValueChanged += trkTransition_ValueChanged;
        trkTransition.MouseUp += trkTransition_MouseUp;
        // 
        // pnlShowTimer
        // 
        pnlShowTimer.BackColor = System.Drawing.Color.FromArgb(34, 34, 40);
        pnlShowTimer.Controls.Add(lblShowTime);
        pnlShowTimer.Controls.Add(lblShowTimerCaption);
        pnlShowTimer.Controls.Add(tlpShowTimerButtons);
        pnlShowTimer.Dock = System.Windows.Forms.DockStyle.Bottom;
        pnlShowTimer.Location = new System.Drawing.Point(0, 362);
        pnlShowTimer.Name = "pnlShowTimer";
        pnlShowTimer.Padding = new System.Windows.Forms.Padding(6, 4, 6, 6);
        pnlShowTimer.Size = new System.Drawing.Size(250, 88);
        pnlShowTimer.TabIndex = 2;
        // 
        // lblShowTimerCaption
        // 
        lblShowTimerCaption.Dock = System.Windows.Forms.DockStyle.Top;
        lblShowTimerCaption.Font = new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Bold);
        lblShowTimerCaption.ForeColor = System.Drawing.Color.FromArgb(140, 140, 152);
        lblShowTimerCaption.Location = new System.Drawing.Point(6, 4);
        lblShowTimerCaption.Name = "lblShowTimerCaption";
        lblShowTimerCaption.Size = new System.Drawing.Size(238, 16);
        lblShowTimerCaption.TabIndex = 0;
        lblShowTimerCaption.Text = "SHOW RUN TIME";
        lblShowTimerCaption.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        // 
        // lblShowTime
        // 
        lblShowTime.Dock = System.Windows.Forms.DockStyle.Fill;
        lblShowTime.Font = new System.Drawing.Font("Consolas", 20F, System.Drawing.FontStyle.Bold);
        lblShowTime.ForeColor = System.Drawing.Color.FromArgb(140, 140, 152);
        lblShowTime.Location = new System.Drawing.Point(6, 20);
        lblShowTime.Name = "lblShowTime";
        lblShowTime.Size = new System.Drawing.Size(238, 38);
        lblShowTime.TabIndex = 1;
        lblShowTime.Text = "0:00:00";
        lblShowTime.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        tipMain.SetToolTip(lblShowTime, "Total run time since the first cue was started");
        // 
        // tlpShowTimerButtons
        // 
        tlpShowTimerButtons.ColumnCount = 2;
        tlpShowTimerButtons.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
        tlpShowTimerButtons.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
        tlpShowTimerButtons.Controls.Add(btnShowTimerPause, 0, 0);
        tlpShowTimerButtons.Controls.Add(btnShowTimerReset, 1, 0);
        tlpShowTimerButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
        tlpShowTimerButtons.Location = new System.Drawing.Point(6, 58);
        tlpShowTimerButtons.Margin = new System.Windows.Forms.Padding(0);
        tlpShowTimerButtons.Name = "tlpShowTimerButtons";
        tlpShowTimerButtons.RowCount = 1;
        tlpShowTimerButtons.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpShowTimerButtons.Size = new System.Drawing.Size(238, 24);
        tlpShowTimerButtons.TabIndex = 2;
        // 
        // btnShowTimerPause
        // 
        btnShowTimerPause.BackColor = System.Drawing.Color.FromArgb(60, 60, 70);
        btnShowTimerPause.Cursor = System.Windows.Forms.Cursors.Hand;
        btnShowTimerPause.Dock = System.Windows.Forms.DockStyle.Fill;
        btnShowTimerPause.FlatAppearance.BorderSize = 0;
        btnShowTimerPause.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnShowTimerPause.Font = new System.Drawing.Font("Segoe UI", 7.5F);
        btnShowTimerPause.Location = new System.Drawing.Point(3, 2);
        btnShowTimerPause.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
        btnShowTimerPause.Name = "btnShowTimerPause";
        btnShowTimerPause.Size = new System.Drawing.Size(111, 20);
        btnShowTimerPause.TabIndex = 0;
        btnShowTimerPause.TabStop = false;
        btnShowTimerPause.Text = "❚❚ Pause";
        tipMain.SetToolTip(btnShowTimerPause, "Pause or resume the show timer");
        btnShowTimerPause.UseVisualStyleBackColor = false;
        btnShowTimerPause.Click += btnShowTimerPause_Click;
        // 
        // btnShowTimerReset
        // 
        btnShowTimerReset.BackColor = System.Drawing.Color.FromArgb(60, 60, 70);
        btnShowTimerReset.Cursor = System.Windows.Forms.Cursors.Hand;
        btnShowTimerReset.Dock = System.Windows.Forms.DockStyle.Fill;
        btnShowTimerReset.FlatAppearance.BorderSize = 0;
        btnShowTimerReset.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnShowTimerReset.Font = new System.Drawing.Font("Segoe UI", 7.5F);
        btnShowTimerReset.Location = new System.Drawing.Point(120, 2);
        btnShowTimerReset.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
        btnShowTimerReset.Name = "btnShowTimerReset";
        btnShowTimerReset.Size = new System.Drawing.Size(111, 20);
        btnShowTimerReset.TabIndex = 1;
        btnShowTimerReset.TabStop = false;
        btnShowTimerReset.Text = "↺ Reset";
        tipMain.SetToolTip(btnShowTimerReset, "Reset the show timer to zero; it starts again with the next cue");
        btnShowTimerReset.UseVisualStyleBackColor = false;
        btnShowTimerReset.Click += btnShowTimerReset_Click;
        // 
        // tlpTransport
        // 
        tlpTransport.BackColor = System.Drawing.Color.FromArgb(34, 34, 40);
        tlpTransport.ColumnCount = 5;
        tlpTransport.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
        tlpTransport.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 144F));
        tlpTransport.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 254F));
        tlpTransport.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 144F));
        tlpTransport.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
        tlpTransport.Controls.Add(lblStatus, 0, 0);
        tlpTransport.Controls.Add(pnlMaster, 0, 1);
        tlpTransport.Controls.Add(btnStop, 1, 1);
        tlpTransport.Controls.Add(btnPlay, 2, 1);
        tlpTransport.Controls.Add(btnPause, 3, 1);
        tlpTransport.Controls.Add(pnlDim, 4, 1);
        tlpTransport.Dock = System.Windows.Forms.DockStyle.Bottom;
        tlpTransport.Location = new System.Drawing.Point(0, 516);
        tlpTransport.Name = "tlpTransport";
        tlpTransport.Padding = new System.Windows.Forms.Padding(8, 4, 8, 8);
        tlpTransport.RowCount = 2;
        tlpTransport.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
        tlpTransport.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpTransport.Size = new System.Drawing.Size(1100, 124);
        tlpTransport.TabIndex = 4;
        // 
        // lblStatus
        // 
        lblStatus.AutoEllipsis = true;
        tlpTransport.SetColumnSpan(lblStatus, 5);
        lblStatus.Dock = System.Windows.Forms.DockStyle.Fill;
        lblStatus.ForeColor = System.Drawing.Color.FromArgb(140, 140, 152);
        lblStatus.Margin = new System.Windows.Forms.Padding(8, 0, 8, 0);
        lblStatus.Name = "lblStatus";
        lblStatus.TabIndex = 0;
        lblStatus.Text = "Playlist empty";
        lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        lblStatus.UseMnemonic = false;
        // 
        // btnStop
        // 
        btnStop.BackColor = System.Drawing.Color.FromArgb(190, UndoLevels, UndoLevels);
        btnStop.Cursor = System.Windows.Forms.Cursors.Hand;
        btnStop.Dock = System.Windows.Forms.DockStyle.Fill;
        btnStop.FlatAppearance.BorderSize = 0;
        btnStop.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnStop.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold);
        btnStop.ForeColor = System.Drawing.Color.White;
        btnStop.Margin = new System.Windows.Forms.Padding(7, 4, 7, 4);
        btnStop.Name = "btnStop";
        btnStop.TabIndex = 1;
        btnStop.TabStop = false;
        btnStop.Text = "■  STOP";
        tipMain.SetToolTip(btnStop, "Stop everything, including quick hits (Esc). Fades out over the transition time — press again to cut.");
        btnStop.UseVisualStyleBackColor = false;
        btnStop.Click += btnStop_Click;
        // 
        // btnPlay
        // 
        btnPlay.BackColor = System.Drawing.Color.FromArgb(32, 150, 72);
        btnPlay.Cursor = System.Windows.Forms.Cursors.Hand;
        btnPlay.Dock = System.Windows.Forms.DockStyle.Fill;
        btnPlay.FlatAppearance.BorderSize = 0;
        btnPlay.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnPlay.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold);
        btnPlay.ForeColor = System.Drawing.Color.White;
        btnPlay.Margin = new System.Windows.Forms.Padding(7, 4, 7, 4);
        btnPlay.Name = "btnPlay";
        btnPlay.TabIndex = 2;
        btnPlay.TabStop = false;
        btnPlay.Text = "▶  GO";
        tipMain.SetToolTip(btnPlay, "Fire the cue at the playhead (Space)");
        btnPlay.UseVisualStyleBackColor = false;
        btnPlay.Click += btnPlay_Click;
        // 
        // btnPause
        // 
        btnPause.BackColor = System.Drawing.Color.FromArgb(200, 140, 30);
        btnPause.Cursor = System.Windows.Forms.Cursors.Hand;
        btnPause.Dock = System.Windows.Forms.DockStyle.Fill;
        btnPause.FlatAppearance.BorderSize = 0;
        btnPause.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnPause.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold);
        btnPause.ForeColor = System.Drawing.Color.White;
        btnPause.Margin = new System.Windows.Forms.Padding(7, 4, 7, 4);
        btnPause.Name = "btnPause";
        btnPause.TabIndex = 3;
        btnPause.TabStop = false;
        btnPause.Text = "❚❚  PAUSE";
        tipMain.SetToolTip(btnPause, "Pause / resume the playlist (fades over the transition time)");
        btnPause.UseVisualStyleBackColor = false;
        btnPause.Click += btnPause_Click;
        // 
        // pnlMaster
        // 
        pnlMaster.Controls.Add(lblMasterCaption);
        pnlMaster.Controls.Add(trkMaster);
        pnlMaster.Controls.Add(lblMasterDb);
        pnlMaster.Controls.Add(meterOutput);
        pnlMaster.Dock = System.Windows.Forms.DockStyle.Fill;
        pnlMaster.Margin = new System.Windows.Forms.Padding(4, 2, 4, 2);
        pnlMaster.Name = "pnlMaster";
        pnlMaster.TabIndex = 4;
        // 
        // lblMasterCaption
        // 
        lblMasterCaption.AutoSize = true;
        lblMasterCaption.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold);
        lblMasterCaption.ForeColor = System.Drawing.Color.FromArgb(140, 140, 152);
        lblMasterCaption.Location = new System.Drawing.Point(4, 2);
        lblMasterCaption.Name = "lblMasterCaption";
        lblMasterCaption.Size = new System.Drawing.Size(55, 15);
        lblMasterCaption.TabIndex = 0;
        lblMasterCaption.Text = "MASTER";
        // 
        // trkMaster
        // 
        trkMaster.AutoSize = false;
        trkMaster.LargeChange = 6;
        trkMaster.Location = new System.Drawing.Point(0, 18);
        trkMaster.Maximum = 10;
        trkMaster.Minimum = -60;
        trkMaster.Name = "trkMaster";
        trkMaster.Size = new System.Drawing.Size(146, 32);
        trkMaster.TabIndex = 1;
        trkMaster.TabStop = false;
        trkMaster.TickFrequency = 10;
        tipMain.SetToolTip(trkMaster, "Master volume for everything. Right-click to reset to 0 dB.");
        trkMaster.ValueChanged += trkMaster_ValueChanged;
        trkMaster.MouseUp += trkMaster_MouseUp;
        // 
        // meterOutput
        // 
        meterOutput.Location = new System.Drawing.Point(2, 52);
        meterOutput.Name = "meterOutput";
        meterOutput.Size = new System.Drawing.Size(212, 20);
        meterOutput.TabIndex = 4;
        meterOutput.TabStop = false;
        tipMain.SetToolTip(meterOutput, "Output level, left and right (dBFS): green below -3 dB, yellow -3 to 0 dB, red at 0 dB and over. The light at the end shows clipping. Click to clear.");
        // 
        // lblMasterDb
        // 
        lblMasterDb.Cursor = System.Windows.Forms.Cursors.Hand;
        lblMasterDb.Font = new System.Drawing.Font("Segoe UI", 10.5F, System.Drawing.FontStyle.Bold);
        lblMasterDb.Location = new System.Drawing.Point(148, 23);
        lblMasterDb.Name = "lblMasterDb";
        lblMasterDb.Size = new System.Drawing.Size(66, 22);
        lblMasterDb.TabIndex = 2;
        lblMasterDb.Text = "0 dB";
        tipMain.SetToolTip(lblMasterDb, "Click to reset to 0 dB");
        lblMasterDb.Click += lblMasterDb_Click;
        // 
        // pnlDim
        // 
        pnlDim.Controls.Add(lblDimCaption);
        pnlDim.Controls.Add(btnDim);
        pnlDim.Controls.Add(trkDim);
        pnlDim.Controls.Add(lblDimDb);
        pnlDim.Dock = System.Windows.Forms.DockStyle.Fill;
        pnlDim.Margin = new System.Windows.Forms.Padding(4, 2, 4, 2);
        pnlDim.Name = "pnlDim";
        pnlDim.Size = new System.Drawing.Size(226, 74);
        pnlDim.TabIndex = 5;
        // 
        // lblDimCaption
        // 
        lblDimCaption.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        lblDimCaption.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold);
        lblDimCaption.ForeColor = System.Drawing.Color.FromArgb(140, 140, 152);
        lblDimCaption.Location = new System.Drawing.Point(76, 2);
        lblDimCaption.Name = "lblDimCaption";
        lblDimCaption.Size = new System.Drawing.Size(146, 15);
        lblDimCaption.TabIndex = 0;
        lblDimCaption.Text = "DIM LEVEL";
        lblDimCaption.TextAlign = System.Drawing.ContentAlignment.TopRight;
        // 
        // btnDim
        // 
        btnDim.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        btnDim.BackColor = System.Drawing.Color.FromArgb(60, 60, 70);
        btnDim.Cursor = System.Windows.Forms.Cursors.Hand;
        btnDim.FlatAppearance.BorderSize = 0;
        btnDim.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnDim.Font = new System.Drawing.Font("Segoe UI", 10.5F, System.Drawing.FontStyle.Bold);
        btnDim.Location = new System.Drawing.Point(4, 20);
        btnDim.Name = "btnDim";
        btnDim.Size = new System.Drawing.Size(74, 44);
        btnDim.TabIndex = 1;
        btnDim.TabStop = false;
        btnDim.Text = "DIM";
        tipMain.SetToolTip(btnDim, "Duck everything to the dim level (D)");
        btnDim.UseVisualStyleBackColor = false;
        btnDim.Click += btnDim_Click;
        // 
        // trkDim
        // 
        trkDim.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        trkDim.AutoSize = false;
        trkDim.LargeChange = 5;
        trkDim.Location = new System.Drawing.Point(80, 26);
        trkDim.Maximum = 0;
        trkDim.Minimum = -40;
        trkDim.Name = "trkDim";
        trkDim.Size = new System.Drawing.Size(92, 32);
        trkDim.TabIndex = 2;
        trkDim.TabStop = false;
        trkDim.TickFrequency = 10;
        tipMain.SetToolTip(trkDim, "How far DIM turns everything down. Right-click to reset to -10 dB.");
        trkDim.Value = -10;
        trkDim.ValueChanged += trkDim_ValueChanged;
        trkDim.MouseUp += trkDim_MouseUp;
        // 
        // lblDimDb
        // 
        lblDimDb.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        lblDimDb.Cursor = System.Windows.Forms.Cursors.Hand;
        lblDimDb.Location = new System.Drawing.Point(172, 31);
        lblDimDb.Name = "lblDimDb";
        lblDimDb.Size = new System.Drawing.Size(52, 20);
        lblDimDb.TabIndex = 3;
        lblDimDb.Text = "-10 dB";
        lblDimDb.TextAlign = System.Drawing.ContentAlignment.TopRight;
        tipMain.SetToolTip(lblDimDb, "Click to reset to -10 dB");
        lblDimDb.Click += lblDimDb_Click;
        // 
        // tmrUi
        // 
        tmrUi.Interval = 25;
        tmrUi.Tick += tmrUi_Tick;
        // 
        // cmsQuickHit
        // 
        cmsQuickHit.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { mnuEditHit, mnuRelinkHit, mnuDuplicateHit, mnuExportHit, mnuConvertHit, mnuMoveHitTo, mnuHitSeparator, mnuRemoveHit });
        cmsQuickHit.Name = "cmsQuickHit";
        cmsQuickHit.Size = new System.Drawing.Size(181, 120);
        cmsQuickHit.Opening += cmsQuickHit_Opening;
        // 
        // mnuEditHit
        // 
        mnuEditHit.Name = "mnuEditHit";
        mnuEditHit.Size = new System.Drawing.Size(117, 22);
        mnuEditHit.Text = "Edit…";
        mnuEditHit.Click += mnuEditHit_Click;
        // 
        // mnuRelinkHit
        // 
        mnuRelinkHit.Name = "mnuRelinkHit";
        mnuRelinkHit.Size = new System.Drawing.Size(117, 22);
        mnuRelinkHit.Text = "Relink file…";
        mnuRelinkHit.Click += mnuRelinkHit_Click;
        // 
        // mnuRemoveHit
        // 
        mnuRemoveHit.Name = "mnuRemoveHit";
        mnuRemoveHit.Size = new System.Drawing.Size(117, 22);
        mnuRemoveHit.Text = "Remove";
        mnuRemoveHit.Click += mnuRemoveHit_Click;
        // 
        // mnuDuplicateHit
        // 
        mnuDuplicateHit.Name = "mnuDuplicateHit";
        mnuDuplicateHit.Size = new System.Drawing.Size(180, 22);
        mnuDuplicateHit.Text = "Duplicate";
        mnuDuplicateHit.Click += mnuDuplicateHit_Click;
        // 
        // mnuMoveHitTo
        // 
        mnuMoveHitTo.Name = "mnuMoveHitTo";
        mnuMoveHitTo.Size = new System.Drawing.Size(180, 22);
        mnuMoveHitTo.Text = "Move to page";
        // 
        // mnuHitSeparator
        // 
        mnuHitSeparator.Name = "mnuHitSeparator";
        mnuHitSeparator.Size = new System.Drawing.Size(177, 6);
        // 
        // cmsHitPage
        // 
        cmsHitPage.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { mnuPageRename, mnuPageAdd, mnuPageLeft, mnuPageRight, mnuPageSeparator, mnuPageDelete });
        cmsHitPage.Name = "cmsHitPage";
        cmsHitPage.Size = new System.Drawing.Size(181, 120);
        // 
        // mnuPageRename
        // 
        mnuPageRename.Name = "mnuPageRename";
        mnuPageRename.Size = new System.Drawing.Size(180, 22);
        mnuPageRename.Text = "Rename page…";
        mnuPageRename.Click += mnuPageRename_Click;
        // 
        // mnuPageAdd
        // 
        mnuPageAdd.Name = "mnuPageAdd";
        mnuPageAdd.Size = new System.Drawing.Size(180, 22);
        mnuPageAdd.Text = "Add page…";
        mnuPageAdd.Click += mnuPageAdd_Click;
        // 
        // mnuPageLeft
        // 
        mnuPageLeft.Name = "mnuPageLeft";
        mnuPageLeft.Size = new System.Drawing.Size(180, 22);
        mnuPageLeft.Text = "Move page left";
        mnuPageLeft.Click += mnuPageLeft_Click;
        // 
        // mnuPageRight
        // 
        mnuPageRight.Name = "mnuPageRight";
        mnuPageRight.Size = new System.Drawing.Size(180, 22);
        mnuPageRight.Text = "Move page right";
        mnuPageRight.Click += mnuPageRight_Click;
        // 
        // mnuPageSeparator
        // 
        mnuPageSeparator.Name = "mnuPageSeparator";
        mnuPageSeparator.Size = new System.Drawing.Size(177, 6);
        // 
        // mnuPageDelete
        // 
        mnuPageDelete.Name = "mnuPageDelete";
        mnuPageDelete.Size = new System.Drawing.Size(180, 22);
        mnuPageDelete.Text = "Delete page…";
        mnuPageDelete.Click += mnuPageDelete_Click;
        // 
        // dlgAddAudio
        // 
        dlgAddAudio.Filter = "Audio and video files|*.mp3;*.wav;*.m4a;*.aac;*.flac;*.wma;*.aif;*.aiff;*.mp4;*.mov;*.mkv;*.m4v;*.avi;*.wmv;*.webm|Audio files|*.mp3;*.wav;*.m4a;*.aac;*.flac;*.wma;*.aif;*.aiff|Video files (the audio is used)|*.mp4;*.mov;*.mkv;*.m4v;*.avi;*.wmv;*.webm|All files (*.*)|*.*";
        dlgAddAudio.Multiselect = true;
        dlgAddAudio.Title = "Add audio or video files";
        // 
        // dlgOpenPlaylist
        // 
        dlgOpenPlaylist.Filter = "VellaVia shows (*.vellavia; *.stagecue; *.cueplaylist)|*.vellavia;*.stagecue;*.cueplaylist|All files (*.*)|*.*";
        dlgOpenPlaylist.Title = "Open playlist";
        // 
        // dlgSavePlaylist
        // 
        dlgSavePlaylist.DefaultExt = "vellavia";
        dlgSavePlaylist.Filter = "VellaVia show (*.vellavia)|*.vellavia";
        dlgSavePlaylist.Title = "Save playlist";
        // 
        // MainForm
        // 
        AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        BackColor = System.Drawing.Color.FromArgb(22, 22, 26);
        ClientSize = new System.Drawing.Size(1480, 760);
        Controls.Add(flpPlaylist);
        Controls.Add(splQuickHits);
        Controls.Add(pnlQuickHits);
        Controls.Add(pnlTopBar);
        Controls.Add(tlpTransport);
        Font = new System.Drawing.Font("Segoe UI", 9.5F);
        ForeColor = System.Drawing.Color.FromArgb(235, 235, 240);
        MinimumSize = new System.Drawing.Size(1120, 540);
        Name = "MainForm";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        Text = AppTitle;
        flpTop.ResumeLayout(false);
        flpTop.PerformLayout();
        pnlTimecode.ResumeLayout(false);
        pnlTopBar.ResumeLayout(false);
        cmsCue.ResumeLayout(false);
        pnlQuickHits.ResumeLayout(false);
        pnlQuickHitsHeader.ResumeLayout(false);
        pnlTransition.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)trkTransition).EndInit();
        pnlShowTimer.ResumeLayout(false);
        tlpShowTimerButtons.ResumeLayout(false);
        tlpTransport.ResumeLayout(false);
        pnlMaster.ResumeLayout(false);
        pnlMaster.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)trkMaster).EndInit();
        pnlDim.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)trkDim).EndInit();
        cmsQuickHit.ResumeLayout(false);
        cmsHitPage.ResumeLayout(false);
        ResumeLayout(false);
    }
}
