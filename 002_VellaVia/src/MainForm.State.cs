using System.Runtime.InteropServices;

namespace VellaVia;

/// <summary>
/// MainForm's own state: the backing fields of the wrapped services, the show and list state,
/// the backup pair, the YouTube window and the timecode run, and the constants the other parts use.
/// </summary>
public partial class MainForm
{
    /// <summary>The program's name, in titles and folder names.</summary>
    private const string AppTitle = "VellaVia";
    /// <summary>How many shows the Open menu remembers.</summary>
    private const int MaxRecentShows = 12;
    /// <summary>The longest transition (fade) time; the fader's steps are tenths of it.</summary>
    private const double MaxTransitionSec = 10.0;
    /// <summary>How many undo steps are kept above the base state.</summary>
    private const int UndoLevels = 50;

    // ---- backing fields of the properties that move event subscriptions (MainForm.cs) ----
    private AudioEngine __engine = null!;
    private AudioEngine __hitEngine = null!;
    private MidiService? __midi;
    private LtcReader? __ltc;
    private OscServer? __osc;
    private ArtNetReceiver? __artNet;
    private TimecodeInput? __tc;
    private TimecodeInput? __tcLoop;
    private ShowControlOut? __showOut;
    private YouTubePlayerForm? __yt;
    private System.Windows.Forms.Timer? __undoTimer;

    // ---- the show and its list ----
    /// <summary>The show file (null = untitled).</summary>
    private string? _currentFile;
    private bool _dirty;
    /// <summary>True while a show loads or the window is built: no edit counts as a change.</summary>
    private bool _loading;
    /// <summary>True while undo or redo puts a state back.</summary>
    private bool _restoring;
    /// <summary>Cues added while set keep the page they have.</summary>
    private bool _keepItemPage;
    /// <summary>The cue page on screen.</summary>
    private int _cuePage;
    /// <summary>The row the next GO starts from (null = none).</summary>
    private CueRow? _playheadRow;
    private CueRow? _selectionAnchor;
    /// <summary>The row order when a row drag began (null = no drag).</summary>
    private List<CueRow>? _orderBeforeDrag;
    private bool _dirtyBeforeDrag;
    /// <summary>The quick-hit page the page menu was opened on.</summary>
    private int _menuPage;
    private DateTime _nextAutosave;
    private DateTime _nextRecoveryNote;
    private DateTime _lastErrorShown;
    /// <summary>Volumes before the last peak match, for its undo.</summary>
    private Dictionary<CueItem, double>? _peakUndo;
    /// <summary>The settings in force for DMX input and for the OSC status output.</summary>
    private AppSettings? _dmxSettings, _outputSettings;

    // ---- the list host: the cue pages' strip, the list, its slim scrollbar, the list end ----
    private Panel? _listHost;
    private SlimScrollBar? _listScroll;
    private ListEndPanel? _listEnd;
    private Panel? _dropBar;

    // ---- status, busy and name bars ----
    private StatusLines? _statusLines;
    private int _statusTick;
    private BusyBar? _busyBar;
    /// <summary>What VellaVia is busy with (null = not busy).</summary>
    private string? _busyText;
    private string? _collectStatus;
    private ShowNameBar? _nameBar;
    /// <summary>A status message and until when it shows.</summary>
    private string? _ytMessage;
    private DateTime _ytMessageUntil;
    private bool _surroundWarned;
    private bool _audioProblem;
    private double _lastTickSec, _lastOutputSec, _lastFullOutputSec;
    private float _lastPeakL, _lastPeakR;
    private Image? _timerPlayIcon, _timerPauseIcon;
    private ToolStripMenuItem? _mnuCueFileChanged, _mnuHitFileChanged;

    // ---- windows and services ----
    /// <summary>The playback engine process (null = this window plays the show).</summary>
    private EngineClient? _protected;
    private WebRemoteServer? _web;
    private ScriptViewForm? _scriptView;
    private int _scriptPageNow, _scriptPageCount;
    private RehearsalForm? _lastRehearsal;
    private LockScreen? _lockScreen;
    private Form? _lockHost;
    /// <summary>A crash recovery held back until the console is unlocked.</summary>
    private RecoveryInfo? _recoveryAfterUnlock;
    private bool _reportBusy;
    private object? _callSheetToken;
    private bool _fileCheckRunning;
    private bool _updateCheckRunning;
    /// <summary>A downloaded installer to run when VellaVia closes.</summary>
    private string? _pendingInstaller;

    // ---- YouTube ----
    private Voice? _ytVoice;
    private CueItem? _ytPreloadCue;
    private string? _ytPreloadKey;
    private bool _ytPaused;
    private bool _ytOpenedByUser;
    private int _ytPass;
    private Rectangle _ytBounds;

    // ---- timecode run ----
    private CueItem? _tcRunCue;
    /// <summary>The cue whose row shows the running timecode.</summary>
    private CueItem? _tcDriver;
    private bool _tcRunHeld;

    // ---- the main/backup pair ----
    private RedundancyLink? _backupLink;
    private RedundancyState? _backupState;
    private bool _backupArmed;
    /// <summary>This computer took over as the main, and when.</summary>
    private bool _promoted;
    private long _promotedAtUtc;
    private string? _otherMainWarning;
    private bool _fetchAutomatic;
    private string? _showSendReq, _showSendJson, _showSendName;
    private Label? _lblBackup;
    private HeartbeatDot? _backupDot;
    private Label? _backupBanner;

    // ---- the fader ticks read the native trackbar's geometry ----
    private const int TBM_GETTHUMBRECT = 0x0419;
    private const int TBM_GETCHANNELRECT = 0x041A;

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern IntPtr SendRectMessage(IntPtr hWnd, int msg, IntPtr wParam, ref NativeRect lParam);
}
