/*
 * Builds and wires the operator console form. The constructor creates two audio engines on one
 * shared master bus, the timecode readers and the outputs, checks the designer controls, builds
 * the menus, applies settings and starts the UI timer. ApplySettings pushes one AppSettings object
 * into audio devices, timecode input, OSC, Art-Net and the outputs, collecting each step's problem
 * text into a list that also feeds the timecode label's tooltip. The play, pause, stop and panic
 * handlers first give way to the backup when BackupBlocks is true, then act on the engine and the
 * timecode run and refresh the transport state. FireRow starts a row's cue, descends into
 * containers, moves the playhead and chains "start next" cues, while Engine_CueFinished handles a
 * voice's end: it fires end sends, stops the show timer after the last enabled cue and triggers
 * follows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace VellaVia
{
    /// <summary>
    /// The operator console: cue list, transport bar and the audio/MIDI wiring.
    /// </summary>
    public partial class MainForm : Form, IStageConsole
    {
        private readonly RedundancySync _backupSync = new RedundancySync();
        private string _roleReason = "";

        /// <summary>When the backup's audio first wasn't running (or -1 = it is).</summary>
        private double _backupAudioBadSince = -1;
        /// <summary>
        /// Millisecond timestamps for the backup link; like _backupAudioBadSince, they use -1 to
        /// mean "not yet".
        /// </summary>
        private double _backupLastSendMs = -1;
        private double _backupLastStatusMs = -1;
        private double _backupLastTickMs = -1;
        private string _backupLastSignature = "";
        private double _handoverRevertAtMs = -1;
        private double _followsBuiltAtMs = -1;
        /// <summary>When a backup was last heard running as the main system (-1 = none right now).</summary>
        private double _otherMainAtMs = -1;
        /// <summary>Backup's side: this operator's fingerprint and content.</summary>
        private string _myFingerprint = "";
        private string _myContent = "";
        private double _contentAtMs = -1, _fingerprintAtMs = -1;

        /// <summary>Id → cue for the cue list.</summary>
        private Dictionary<string, CueItem> _cuesById = new Dictionary<string, CueItem>();

        /// <summary>...and the same for the quick hits.</summary>
        private Dictionary<string, CueItem> _hitsById = new Dictionary<string, CueItem>();

        /// <summary>Until when the banner flashes.</summary>
        private double _bannerFlashUntilMs = -1;
        private readonly ContextMenuStrip cmsBackup = new ContextMenuStrip();

        /// <summary>When the backup last fetched (throttled: AutoFetch runs for every sync message).</summary>
        private double _lastAutoFetchMs = -1;
        /// <summary>
        /// Central playback controller. The constructor hands it the master bus and both engines,
        /// and the transport handlers, FireRow and Engine_CueFinished route starts, stops, follows
        /// and GO locks through it.
        /// </summary>
        private readonly ShowController _show = new ShowController();

        /// <summary>
        /// One master bus shared by both audio engines and the show controller; Engine_CueFinished
        /// removes a cue's ducker from it.
        /// </summary>
        private readonly MasterBus _master = new MasterBus();
        /// <summary>Rising edges of the timecode-loop marker.</summary>
        private readonly TimecodeTriggerWatch _tcLoopWatch = new TimecodeTriggerWatch();
        /// <summary>
        /// At most one open editor per cue, keyed by the cue object itself rather than by its id.
        /// </summary>
        private readonly Dictionary<CueItem, CueEditorForm> _editors = new Dictionary<CueItem, CueEditorForm>();
        /// <summary>
        /// Started when the form is constructed and runs for the form's lifetime.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Not readonly, because the constructor replaces it once startup work is done.
        /// </summary>
        private ClockTriggerWatch _clockWatch = new ClockTriggerWatch();
        private readonly TimecodeTriggerWatch _tcWatch = new TimecodeTriggerWatch();
        /// <summary>
        /// Problems from the last ApplySettings, joined with spaces; empty when there were none.
        /// The timecode label's tooltip shows them.
        /// </summary>
        private string _inputProblems = "";
        /// <summary>
        /// Holds -1 until ApplySettings looks up the preview output.
        /// </summary>
        private int _previewDevice = -1;
        private readonly OscSender _oscOut = new OscSender();
        private readonly ArtNetSender _dmxOut = new ArtNetSender();
        /// <summary>
        /// Cleared on every ApplySettings, together with the output reconfiguration there.
        /// </summary>
        private readonly Dictionary<string, string> _lastSentValues = new Dictionary<string, string>();
        /// <summary>
        /// Maps a button to the key note that TransportButton_Paint draws under its caption; an
        /// empty note draws nothing.
        /// </summary>
        private readonly Dictionary<Control, string> _keyHints = new Dictionary<Control, string>();
        private DateTime _lastOscInUtc = DateTime.MinValue;
        private int _ytVolume = -1;
        private readonly List<string> _hitPages = new List<string> { "Page 1" };
        private DateTime _autoSaveDue = DateTime.MaxValue;
        private readonly List<UndoState> _undo = new List<UndoState>();
        private readonly Stack<UndoState> _redo = new Stack<UndoState>();
        private readonly ShowControlKeyframes _scKeyframes = new ShowControlKeyframes();
        private readonly ContextMenuStrip cmsPlaylist = new ContextMenuStrip();
        private string _lastImportProfile = "";
        private readonly List<CueRow> _selection = new List<CueRow>();
        private string _showName = "";
        private readonly ContextMenuStrip cmsTimerReport = new ContextMenuStrip();
        private readonly ContextMenuStrip cmsLap = new ContextMenuStrip();
        private int _menuLap = -1;
        private readonly Dictionary<CueItem, RehearsalForm> _rehearsals = new Dictionary<CueItem, RehearsalForm>();
        private DateTime _shownAtUtc = DateTime.MaxValue;
        private double _fileCheckAtSec = -1;
        private double _hitsPreparedAtSec = -10;
        /// <summary>
        /// Read once at construction; OnShown uses it to park crash recovery until the console is
        /// unlocked.
        /// </summary>
        private bool _consoleLocked = ConsoleLock.IsLocked;
        private readonly ContextMenuStrip cmsHitGrid = new ContextMenuStrip();
        private string _scriptFile = "";
        private string _scriptMasterSet = "Main";
        private readonly List<int> _scriptHiddenPages = new List<int>();
        private string _scriptTabNow = "";
        private readonly ContextMenuStrip _cmsOpen = new ContextMenuStrip();

        /// <summary>Where a running timecode cue ends (-1 = none).</summary>
        private long _tcRunEndFrame = -1;

        /// <summary>The last loopback timecode frame (long.MinValue = none).</summary>
        private long _loopbackFrame = long.MinValue;
        /// <summary>The cue list's pages.</summary>
        private readonly List<CuePageData> _cuePages = new List<CuePageData> { new CuePageData { Name = "Page 1" } };

        private readonly ContextMenuStrip cmsCuePage = new ContextMenuStrip();
        public MainForm()
        {

            // Both engines sit on the same master bus with different duck roles, and they must
            // exist before the show controller is handed them below.
            _engine = new AudioEngine(_master, DuckRole.Playlist);
            _hitEngine = new AudioEngine(_master, DuckRole.QuickHit);
            _tc           = new TimecodeInput();
            _tcLoop       = new TimecodeInput();
            _showOut      = new ShowControlOut();
            _undoTimer    = new Timer { Interval = 400 };
            _show.Master = _master;
            _show.Engine = _engine;
            _show.HitEngine = _hitEngine;
            _loading      = true;              // no PagesChanged work while the tabs still don't exist
            InitializeComponent();
            pageTabs.TabDoubleClicked += pageTabs_TabDoubleClicked;
            pageTabs.TabRightClicked += pageTabs_TabRightClicked;
            // TabMoved reports a drag from one index to another, and the page is walked one slot
            // at a time. For example, from 1 to 4 calls MovePage(1, +1), MovePage(2, +1),
            // MovePage(3, +1).
            pageTabs.TabMoved += (from, to) =>
            {
                // When DesignerOnly() returns false, the drag moves no page.
                if (!DesignerOnly()) return;
                int step = to > from ? 1 : -1;
                for (int i = from; i != to; i += step) MovePage(i, step);
            };
            if (Program.AppIcon != null) Icon = Program.AppIcon;
            _loading      = false;
            // Runs right after InitializeComponent, so a designer file without the required
            // controls throws here, before any of those controls are used below.
            CheckDesignerControls();
            Licensing.Apply(AppSettings.Current.LicenseKey, AppSettings.Current.LicenseActivation);

            // The MIDI, LTC, OSC and Art-Net services are created before ApplySettings configures
            // them; OSC and Art-Net each get their own ControlDispatcher on this form.
            _midi         = new MidiService(this);
            _ltc          = new LtcReader(this);
            _osc          = new OscServer(new ControlDispatcher(this));
            _artNet       = new ArtNetReceiver(new ControlDispatcher(this));
            ApplyMasterControls(0, -10);
            UpdateDimButton();
            SetUpKeyHints();

            BuildExportMenus();
            BuildPlaylistMenu();
            BuildHitGridMenu();


            SetUpUpdates();
            SetUpPlaylistScrolling();
            SetUpCuePages();
            BuildNumberingMenus();
            AddUndoButtons();
            AddCollectButton();
            SetUpAccess();
            BuildMultiCueMenus();
            BuildUltimateMenus();
            BuildRehearsalMenus();
            BuildFileChangedMenus();
            ArrangeDimAndTransition();
            ApplyToolbarIcons();
            BuildShowTimer();
            AddBusyBar();
            AddStatusLines();
            AddBackupIndicator();
            AddHitStopControls();
            AddMuteButton();
            Voice.OutputProblem += Voice_OutputProblem;
            AudioSystem.StatusChanged += Audio_StatusChanged;
            Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;

            // Page tabs are built before ApplySettings, which refreshes the cue page tabs and
            // every row again.
            RefreshPageTabs();
            // Protected playback starts before ApplySettings, because ApplySettings checks
            // _protected to force the WaveOut backend.
            if (Settings.ProtectedPlayback && Features.ProtectedPlayback) StartProtectedPlayback();
            // The returned problem list is dropped here, but the same problems reach the timecode
            // label's tooltip through _inputProblems.
            ApplySettings(Settings);         // audio, MIDI, timecode, OSC and outputs
            // A remembered window placement must not be overridden by the start position.
            if (Settings.WindowWidth > 0) StartPosition = FormStartPosition.Manual;

            ResetUndo();                     // the loaded/restored state is undo step zero
            _clockWatch      = new ClockTriggerWatch(); // no false TOD/date triggers from startup
            // The UI timer starts only after settings are applied and undo is reset, so its first
            // tick sees the configured state.
            tmrUi.Start();
            UpdateTitle();
            UpdateTransportState();
        }

        /// <summary>MainForm's grids and strips are authored in the designer — names every one that
        /// is missing, so the form never opens half-built.</summary>
        private void CheckDesignerControls()
        {
            // Collects every missing control before throwing, so one message lists them all; if
            // none are missing, it returns without effect.
            var missing = new List<string>();
            if (hitGrid == null) missing.Add("hitGrid (QuickHitGrid)");
            if (pageTabs == null) missing.Add("pageTabs (PageTabStrip)");
            if (meterOutput == null) missing.Add("meterOutput (LevelMeter)");
            if (missing.Count == 0) return;
            throw new InvalidOperationException(
                "MainForm.Designer.cs is missing these controls: " + string.Join(", ", missing) +
                ".\r\nReplace MainForm.Designer.cs with the copy from the VellaVia download, then Build → Rebuild Solution before opening MainForm in the form designer.");
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Restore last window size if the user has used it before; otherwise
            // size to fit the primary screen.
            if (RestoreWindowPlacement()) return;
            // Fallback: clamp the size to the primary screen's working area, then centre the form
            // there. For example, a 1600×1000 form on a 1366×728 area becomes 1366×728 at the
            // area's top-left corner.
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            Size = new Size(Math.Min(Width, wa.Width), Math.Min(Height, wa.Height));
            Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Repaint everything once before the splash goes away, so the first visible frame is
            // already the operator surface.
            Refresh();
            Program.CloseSplash();
            Activate();
            if (ConsoleLock.IsLocked) ShowLockScreen();   // locked relaunch: off again only with the password
            // Prefer a playlist given on the command line; otherwise reopen the last one.
            string startFile = Program.StartupFile;
            if (string.IsNullOrEmpty(startFile)) startFile = Settings.LastPlaylist;
            // A named file that no longer exists is skipped without any load attempt.
            if (!string.IsNullOrWhiteSpace(startFile) && File.Exists(startFile))
                LoadPlaylist(startFile, null, false);
            // While the console is locked, crash recovery is parked in _recoveryAfterUnlock
            // instead of offered. Otherwise a failure while offering it is only logged, so startup
            // still reaches the license and update checks.
            if (Program.LastSessionCrashed != null)
            {
                if (_consoleLocked) _recoveryAfterUnlock = Program.LastSessionCrashed;
                else try { OfferRecovery(Program.LastSessionCrashed); }
                catch (Exception ex) { Log.Error("Crash recovery failed.", ex); }
            }
            StartupLicense();
            StartupUpdateCheck();
        }

        /// <summary>Remembers a show file for next launch and in the recent-shows list.</summary>
        private static void RememberLastPlaylist(string fileName)
        {
            List<string> recent = Settings.RecentPlaylists;
            // Skips the write when the file is already both the last playlist and first in the
            // recent list (compared case-insensitively), so reopening the same show doesn't save
            // the settings again.
            if (string.Equals(Settings.LastPlaylist, fileName, StringComparison.OrdinalIgnoreCase)
                && recent != null && recent.Count > 0
                && string.Equals(recent[0], fileName, StringComparison.OrdinalIgnoreCase))
                return;
            Settings.LastPlaylist = fileName;
            RememberRecentShow(fileName);
            Settings.Save();
        }

        private List<string> ApplySettings(AppSettings s)
        {
            // Each step adds a readable problem instead of throwing, so one bad device doesn't
            // stop the remaining inputs and outputs from being configured.
            var problems = new List<string>();

            int primary = AudioDevices.FindOutput(s.OutputDevice, problems, "Main output");
            _engine.DeviceNumber = primary;
            _hitEngine.DeviceNumber = primary;                 // the Hit path shares the operator's device
            // Without the surround feature the layout is forced to stereo. The same layout goes to
            // both engines, Speakers, the audio system and the timecode output.
            var chosenLayout = Features.Surround ? s.OutputLayout : SpeakerLayout.Stereo;
            _engine.Layout = chosenLayout;
            _hitEngine.Layout = chosenLayout;
            Speakers.ActiveLayout = chosenLayout;
            _surroundWarned = false;
            _previewDevice = AudioDevices.FindOutput(s.PreviewDevice, problems, "Preview output");

            // While anything is playing the audio engine is left alone: backend and device
            // changes take effect after STOP.
            if (AnythingRunning() && AudioSystem.MainBus != null)
            {
                if (s.AudioBackend != AudioSystem.MainBus.Backend
                    || s.AudioDeviceKey != AudioSystem.MainBus.DeviceKey)
                    problems.Add("Audio engine change will take effect after STOP (apply the settings again then).");
            }
            else
            {
                AudioBackend backend = s.AudioBackend;
                if (_protected != null && (backend == AudioBackend.WasapiShared || backend == AudioBackend.WasapiExclusive || backend == AudioBackend.Asio))
                    backend = AudioBackend.WaveOut;        // see StartProtectedPlayback()
                string audioProblem = AudioSystem.Configure(backend, s.AudioDeviceKey, s.AudioBufferMs, chosenLayout);
                if (audioProblem != null) problems.Add(audioProblem);
                _protected?.Configure();
            }
            if (AudioSystem.MainBus != null && string.IsNullOrWhiteSpace(s.PreviewDevice)) _previewDevice = -2;

            // Timecode input: MTC, LTC or loopback.
            TimecodeSource src = Features.Timecode ? s.TimecodeSource : TimecodeSource.None;
            if (src == TimecodeSource.Loopback && !Features.Ultimate)
                src = TimecodeSource.None;                    // Loopback is Ultimate-only
            // MIDI is configured for every source; it receives the MTC input only when MTC is the
            // timecode source, and null otherwise.
            problems.AddRange(_midi.Configure(s.MidiInput, src == TimecodeSource.Mtc ? s.MtcInput : null));
            if (src == TimecodeSource.Mtc && string.IsNullOrWhiteSpace(s.MtcInput))
                problems.Add("Choose an MTC input for timecode.");

            // The LTC reader runs only for the LTC source and is stopped otherwise, so switching
            // away from LTC turns it off.
            if (src == TimecodeSource.Ltc)
            {
                string ltcProblem = _ltc.Start(s.LtcInput, s.LtcChannel);
                if (ltcProblem != null) problems.Add(ltcProblem);
            }
            else _ltc.Stop();

            // _tc is reset with a label naming the active source, or with null when there is none.
            switch (src)
        {
            case TimecodeSource.Mtc:      _tc.Reset("MTC"); break;
            case TimecodeSource.Ltc:      _tc.Reset("LTC"); break;
            case TimecodeSource.Loopback: _tc.Reset("LOOPBACK"); break;
            default:                      _tc.Reset(null); break;
        }
            // Loopback: the cue list's own Send Timecode output drives the same timecode watching —
            // no MTC port needed.
            _loopbackFrame = long.MinValue;
            if (src == TimecodeSource.Loopback && s.TcOutMode == 0)
                problems.Add("Timecode input is set to loopback, but timecode output is Off. Set Send to \"Internal only\" (or MTC / LTC).");

            // Timecode cue triggers start over.
            _tcWatch.Reset();
            _tcLoopWatch.Reset();
            // The loop marker has its own reader of the loopback timecode.
            _tcLoop.Reset("LOOPBACK");

            // OSC.
            if (s.OscEnabled)
            {
                string oscProblem = _osc.Start(s.OscPort, s.OscBindAddress);
                if (oscProblem != null) problems.Add(oscProblem);
            }
            else _osc.Stop();
            // _dmxSettings and _outputSettings keep the whole settings object, not copies of
            // single values.
            _dmxSettings = s;
            UpdateTransitionCaption();
            UpdateMuteButton();

            // Timecode output.
            problems.AddRange(ConfigureTimecodeOut(s, chosenLayout, primary));
            // Every row re-reads its cue after the settings change.
            RefreshCuePageTabs();
            foreach (CueRow row in GetRows()) row.RefreshFromCue();

            if (_yt != null && !_yt.IsDisposed) _yt.TopMost = s.YouTubeOnTop;

            // Art-Net DMX input.
            if (s.ArtNetEnabled && Features.Dmx)
            {
                string dmxProblem = _artNet.Start(s.ArtNetBindAddress, s.ArtNetNet,
                    s.ArtNetSubnet, s.ArtNetUniverse);
                if (dmxProblem != null) problems.Add(dmxProblem);
            }
            else _artNet.Stop();

            // OSC / MIDI SHOW CONTROL out.
            _outputSettings = s;
            _lastSentValues.Clear();
            if (s.OscOutEnabled)
            {
                string oscOutProblem = _oscOut.Configure(s.OscOutHost, s.OscOutPort);
                if (oscOutProblem != null) problems.Add(oscOutProblem);
            }
            else _oscOut.Close();
            problems.AddRange(_showOut.Configure(s.OscDestinations, s.CueMidiOut));

            // Art-Net output is always configured, with enabled passed as false when the setting
            // or the feature is off, rather than being closed like OSC out above.
            string dmxOutProblem = _dmxOut.Configure(s.DmxOutEnabled && Features.ShowControlOut,
                s.DmxOutHost, s.DmxOutNet, s.DmxOutSubnet, s.DmxOutUniverse);
            if (dmxOutProblem != null) problems.Add(dmxOutProblem);

            // Only the problems gathered so far go into _inputProblems; web remote and backup
            // problems found below are returned but aren't part of it.
            _inputProblems = string.Join(" ", problems);
            // The tooltip ends with the OSC connect targets while listening, or with a hint on
            // where to switch OSC on.
            string oscHost = _osc.IsListening
                ? "Send OSC to: " + string.Join(",  ", OscServer.ConnectTargets(s.OscPort, s.OscBindAddress))
                : "OSC is off (Settings → OSC/Network)";
            tipMain.SetToolTip(lblTimecodeState, (_inputProblems.Length > 0 ? _inputProblems + "\r\n\r\n" : "") + oscHost);
            tipMain.SetToolTip(btnSettings, "Settings (F4): audio outputs, GO and PAUSE keys, MIDI, timecode (MTC/LTC), OSC and Art-Net DMX\r\n" + oscHost);
            UpdateTimecodeDisplay();
            UpdateKeyHints();
            UpdateTitle();
            string webProblem = ConfigureWebRemote(s);
            if (webProblem != null) problems.Add(webProblem);
            // Redundant backup pair.
            string backupProblem = ConfigureBackup(s);
            if (backupProblem != null) problems.Add(backupProblem);
            return problems;
        }

        /// <summary>Gives the transport buttons a small key line under their captions.</summary>
        private void SetUpKeyHints()
        {
            // Bottom padding reserves a strip under each caption where TransportButton_Paint draws
            // the key note; the dim button gets a narrower strip.
            foreach (Button b in new[] { btnStop, btnPlay, btnPause })
            {
                Control c = b;
                c.Padding = new Padding(0, 0, 0, 14);
                c.Paint += TransportButton_Paint;
            }
            btnDim.Padding = new Padding(0, 0, 0, 9);
            btnDim.Paint += TransportButton_Paint;
        }

        /// <summary>What each button currently responds to, as on-button key notes.</summary>
        private void UpdateKeyHints()
        {
            AppSettings s = Settings;
            var go = new List<string>();
            if (s.GoSpace) go.Add("Space");
            if (s.GoEnter) go.Add("Enter");
            if (s.GoNumpadEnter) go.Add("Num Enter");
            if (s.GoNumpadPlus) go.Add("Num +");
            // Play lists every enabled GO key; for example, Space and Enter give "Space  /
            // Enter". With none enabled the note is empty and nothing is drawn.
            _keyHints[btnPlay] = string.Join("  /  ", go);
            _keyHints[btnStop] = s.DisableEscStop ? "Shift+Esc = panic" : "Esc   ·   Shift+Esc = panic";
            // The pause key shows its name from KeyMap.PauseKeyNames when it is one of
            // KeyMap.PauseKeyChoices, KeyMap.Describe's text otherwise, and nothing for
            // KeyCode.None.
            int pkIndex = System.Array.IndexOf(KeyMap.PauseKeyChoices, KeyCodes.ToKeys(s.PauseKey));
            _keyHints[btnPause] = s.PauseKey == KeyCode.None ? ""
                : pkIndex >= 0 ? KeyMap.PauseKeyNames[pkIndex] : KeyMap.Describe(KeyCodes.ToKeys(s.PauseKey));
            _keyHints[btnDim] = "D";
            // Invalidate makes each button repaint with its new note.
            foreach (Control c in _keyHints.Keys) c.Invalidate();
        }

        private void TransportButton_Paint(object sender, PaintEventArgs e)
        {
            var b = (Button)sender;
            if (!_keyHints.TryGetValue(b, out string hint) || string.IsNullOrEmpty(hint)) return;
            // Two thirds of the way from the button face to the text colour, so the notes recede.
            Color fore = b.Enabled ? b.ForeColor : Theme.TextDim;
            Color bg = b.BackColor;
            // Each channel is (2·fore + back) / 3; for example, a white text channel of 255 on a
            // face channel of 30 gives (510 + 30) / 3 = 180.
            Color color = Color.FromArgb((Convert.ToInt32(fore.R) * 2 + bg.R) / 3,
                (Convert.ToInt32(fore.G) * 2 + bg.G) / 3, (Convert.ToInt32(fore.B) * 2 + bg.B) / 3);
            // The note's box is the bottom padding plus 4 logical units tall and sits 2 units
            // above the bottom edge, both scaled to the current DPI.
            int inset = b.Padding.Bottom + LogicalToDeviceUnits(4);
            var hintRect = new Rectangle(0, b.Height - inset - LogicalToDeviceUnits(2), b.Width, inset);
            TextRenderer.DrawText(e.Graphics, hint, KeyHintFont, hintRect, color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }

        private void ShowSettings(object sender, EventArgs e)
        {
            if (!DesignerOnly()) return;
            // ApplySettings and a status-publishing lambda are handed to the dialog as callbacks.
            using (var form = new SettingsForm(Settings, _midi, _osc, _ltc, _tc, _oscOut, _artNet,
                ShowYouTubeWindow, ApplySettings, () => PublishStatus(true)))
            {
                form.ShowDialog(this);
                // The level switch is posted with BeginInvoke, so it runs after this handler has
                // returned and the dialog has been disposed.
                if (form.RequestShowRunner && Access.IsDesigner)
                    BeginInvoke((MethodInvoker)SwitchLevel);
            }
            UpdateTitle();
            UpdateTransportState();
        }

        private void btnPlay_Click(object sender, EventArgs e) => PlayPressed();
        private void btnPause_Click(object sender, EventArgs e) => TogglePause();
        private void btnStop_Click(object sender, EventArgs e) => StopEverything();

        private void TogglePause()
        {
            if (BackupBlocks()) return;    // the backup never pauses over the main
            // A paused engine resumes and a playing one pauses, both over _transitionSec, and the
            // timecode run is held or released to match.
            if (_engine.IsPaused) { _engine.ResumeAll(_transitionSec); HoldTimecodeRun(false); }
            else if (_engine.IsPlaying) { _engine.PauseAll(_transitionSec); HoldTimecodeRun(true); }
            else if (TimecodeRunActive) HoldTimecodeRun(!TimecodeRunHeld);   // paused run: pause again resumes it
            UpdateTransportState();
        }

        private void PlayPressed()
        {
            if (BackupBlocks()) return;              // the backup follows via the heartbeat
            if (_show.GoBounced()) return;
            // Play resolves in this order: resume a paused engine, release a held timecode run,
            // release a devamp, and only then start a new cue. Each earlier case returns, so one
            // press does exactly one of these.
            if (_engine.IsPaused)
            {
                _engine.ResumeAll(_transitionSec);
                HoldTimecodeRun(false);
                UpdateTransportState();
                return;
            }
            if (TimecodeRunHeld)
            {
                HoldTimecodeRun(false);              // held timecode cue: play resumes it
                UpdateTransportState();
                return;
            }
            if (_show.ReleaseDevamp()) { FlashStatus("Devamp: finishing this pass, then the next cue"); UpdateTransportState(); return; }
            // GO may be locked for a moment.
            double goLockSec = 0; CueItem goLockedBy = null;
            // While GO is locked the press is ignored.
            if (IsGoLocked(ref goLockSec, ref goLockedBy))
            {
                return;
            }
            // Starts from the playhead row, or the first enabled row after it; with none left, the
            // playhead is cleared.
            CueRow startRow = FirstEnabledFrom(_playheadRow);
            if (startRow == null) { SetPlayhead(null); return; }
            // With cue pages shown, bring the page of the cue about to start to the front.
            if (CuePagesShown && startRow.Cue.CuePage != _cuePage) ShowCuePage(startRow.Cue.CuePage);
            FireRow(startRow, movePlayhead: true);
        }

        private void StopEverything()
        {
            if (BackupBlocks()) return;              // the backup never stops the main's sound
            // Waiting show-control sends and the timecode run are cancelled before the sound
            // stops.
            _showOut.CancelWaiting();
            CancelTimecodeRun();
            _show.StopAllSound();
            UpdateShowTimerDisplay();
            UpdateTransportState();
        }

        // Restart Playlist: stop everything and move the playhead to the first enabled cue,
        // so the next GO starts from the top.
        private void RestartPlaylist()
        {
            StopEverything();
            // The playhead goes to the first enabled row counting from the top of the list.
            SetPlayhead(FirstEnabledFrom(GetRows().FirstOrDefault()));
            UpdateTransportState();
        }

        // ---- Show timer ----------------------------------------------------

        private void PauseShowTimer(bool pause)
        {
            _show.Timer.Pause(pause);
            UpdateShowTimerDisplay();
        }

        private void StopShowTimer()
        {
            // The display is refreshed only when Stop returns true.
            if (_show.Timer.Stop()) UpdateShowTimerDisplay();
        }

        private void ResetShowTimer()
        {
            _show.Timer.Reset();
            RefreshLaps();
            UpdateShowTimerDisplay();
        }

        private void UpdateShowTimerDisplay()
        {
            string text = PlaybackStatus.FormatHms(_showTimer.Elapsed.TotalSeconds);
            // Each label property is assigned only when its value changes, avoiding needless
            // repaints.
            if (lblShowTime.Text != text) lblShowTime.Text = text;
            bool started = _showTimer.ElapsedTicks > 0;
            // The colour is running, stopped after having run, or dim when the timer has never
            // started (zero ticks).
            Color color = _showTimer.IsRunning ? Theme.TcRunning : started ? Theme.TcStopped : Theme.TextDim;
            if (lblShowTime.ForeColor != color) lblShowTime.ForeColor = color;
            string segment = CurrentSegmentName().ToUpperInvariant();
            // The caption shows PAUSED while held, otherwise STOPPED when the timer has run but
            // isn't running, otherwise just the segment name.
            string caption = _showTimerHeld ? segment + "  ·  PAUSED" : !_showTimer.IsRunning && started ? segment + "  ·  STOPPED" : segment;
            if (lblShowTimerCaption.Text != caption) lblShowTimerCaption.Text = caption;

            // The button shows what pressing it does.
            var symbol = _showTimer.IsRunning ? _timerPauseIcon : _timerPlayIcon;
            if (symbol != null && !ReferenceEquals(btnShowTimerPause.Image, symbol))
                btnShowTimerPause.Image = symbol;

            // The total includes the running lap.
            if (lblLapTotal != null)
            {
                // For example, finished laps of 60 s and 90 s with 30 s on the current lap give a
                // total of 180 s.
                double total = _laps.Sum(l => l.Duration.TotalSeconds) + _showTimer.Elapsed.TotalSeconds;
                string totalText = "TOTAL  " + PlaybackStatus.FormatHms(total);
                if (lblLapTotal.Text != totalText) lblLapTotal.Text = totalText;
            }
        }

        /// <summary>
        /// Pauses when running and resumes otherwise, matching the icon chosen in
        /// UpdateShowTimerDisplay.
        /// </summary>
        private void btnShowTimerPause_Click(object sender, EventArgs e) => PauseShowTimer(_showTimer.IsRunning);
        private void btnShowTimerReset_Click(object sender, EventArgs e) => AskResetShowTimer();

        private void PanicEverything()
        {
            if (BackupBlocks()) return;              // the backup never panics the main's sound
            _showOut.CancelWaiting();
            CancelTimecodeRun();
            // Unlike stop, panic fades over Settings.PanicFadeSec and doesn't refresh the show
            // timer display.
            _show.PanicAllSound(Settings.PanicFadeSec);
            UpdateTransportState();
        }

        private void FireRow(CueRow row, bool movePlayhead)
        {
            if (row == null || row.IsDisposed) return;
            // A disabled container starts nothing: no timecode run, no sends and no child, and
            // only moves the playhead past its last child.
            if (row.Cue.IsContainer)
            {
                List<CueRow> children = ChildrenOf(row);
                // With Ultimate and timecode out on, an enabled container plays as one timecode
                // run. If that run starts, the playhead skips past the whole group instead of
                // entering it.
                if (!row.Cue.Disabled && Features.Ultimate && row.Cue.TcOutOn && StartTimecodeRun(row.Cue))
                {
                    if (movePlayhead) SetPlayhead(NextEnabledRow(children.Count > 0 ? children[children.Count - 1] : row));
                    UpdateTransportState();
                    return;
                }
                // The container's own sends.
                if (!row.Cue.Disabled) CueSendsNow(row.Cue, onStop: false);
                // Then its first enabled child.
                CueRow firstChild = row.Cue.Disabled ? null : children.FirstOrDefault(k => !k.Cue.Disabled);
                // The first enabled child fires recursively with the same movePlayhead, so nested
                // containers are walked down to a playable cue.
                if (firstChild != null) { FireRow(firstChild, movePlayhead); return; }
                if (movePlayhead) SetPlayhead(NextEnabledRow(children.Count > 0 ? children[children.Count - 1] : row));
                return;
            }

            CueItem cue = row.Cue;
            if (cue.Disabled) { if (movePlayhead) SetPlayhead(NextEnabledRow(row)); return; }
            // Queued follows marked WithStart whose next enabled row is this row are dropped, so a
            // cue fired here isn't started again by them.
            _show.PendingFollows.RemoveAll(p => p.WithStart && NextEnabledRow(FindRow(p.Source)) == row);
            try
            {
                // With StopPrevious set, the previous enabled row's cue is handed over to be
                // stopped; the callback runs the start sends of the cue being started.
                _show.StartCue(cue, cue.StopPrevious ? PreviousEnabledRow(row)?.Cue : null, x => CueSendsNow(x, false));
                UpdateShowTimerDisplay();
            }
            catch (Exception ex)
            {
                StageMessageBox.Show(this, "Couldn't play \"" + cue.DisplayName + "\":\r\n" + ex.Message,
                    "Playback error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            CueRow next = NextEnabledRow(row);
            if (movePlayhead) SetPlayhead(next);

            // Delays of at least 0.05 s are queued in the show controller, while shorter ones fire
            // the next row at once and recursively, so a chain of such cues all start in one call.
            // For example, 0.03 s starts immediately and 0.2 s is queued.
            if (cue.StartNext && next != null && cue.StartNextDelaySec >= 0.05)
            {
                Log.Info("\"" + cue.DisplayName + "\" has \"Start the next cue as well\": the next cue starts "
                         + cue.StartNextDelaySec.ToString("0.0#") + " s after it.");
                _show.QueueStartNext(cue, cue.StartNextDelaySec);
            }
            else if (cue.StartNext && next != null)
            {
                Log.Info("\"" + cue.DisplayName + "\" has \"Start the next cue as well\": the next cue starts with it.");
                FireRow(next, movePlayhead);
            }
            UpdateTransportState();
        }

        private void FireFollow(CueRow fromRow)
        {
            if (fromRow == null || fromRow.IsDisposed) return;
            CueRow next = NextEnabledRow(fromRow);
            if (next == null) return;
            // The follow moves the playhead only when the playhead already points at that next
            // row, so a follow doesn't drag the playhead away from a row the operator chose.
            FireRow(next, FirstEnabledFrom(_playheadRow) == next);
        }

        /// <summary>Timer-driven: updates each cue row's wait countdown line.</summary>
        private void UpdateWaitCountdowns()
        {
            foreach (CueRow row in GetRows())
            {
                string text = null;

                CueItem cue = row.Cue;
                // Each row gets at most one line, chosen in priority order: a queued start-next
                // countdown, else a queued post-wait, else a pre-wait from the playing voice for a
                // negative post-wait. Null clears the line.
                PendingFollow startNext = _show.PendingStartNextAfter(cue);
                if (startNext != null)
                {
                    text = "NEXT IN\n" + WaitText(startNext.Remaining);
                }
                else if (cue.PlaysNext && !cue.IsContainer && Math.Abs(cue.PostWaitSec) >= 0.05)
                {
                    PendingFollow post = _show.PendingFollowAfter(cue);
                    if (post != null)
                    {
                        text = "POST-WAIT\n" + WaitText(post.Remaining);
                    }
                    else if (cue.PostWaitSec < 0)
                    {
                        Voice voice = _engine.GetVoice(cue);
                        if (voice != null && !voice.FollowFired && (cue.Mode == CueMode.PlayLoop || (voice.TotalPasses > 0 && voice.CurrentPass >= voice.TotalPasses)) && !voice.IsPaused)
                        {
                            // A negative post-wait counts back from the voice's end. For example,
                            // a 120 s voice at 100 s with a post-wait of -5 gives 15 s left; at 0
                            // s or less no line is shown.
                            double left = (voice.Length - voice.Elapsed).TotalSeconds + cue.PostWaitSec;
                            if (left > 0) text = "PRE-WAIT\n" + WaitText(left);
                        }
                    }
                }

                row.WaitCountdown = text;
            }
        }

        private static string WaitText(double sec)
        {
            sec = Math.Max(0, sec);
            // For example, 75.3 gives "1:15.3", 9.4 gives "9.4 s", and any negative value shows as
            // "0.0 s".
            return sec >= 60
                ? ((int)(sec / 60)) + ":" + (sec % 60).ToString("00.0")
                : sec.ToString("0.0") + " s";
        }

        private void CancelFollowsFrom(CueRow row)
        {
            if (row != null) _show.CancelFollowsFrom(row.Cue);
        }

        private void Engine_CueFinished(Voice v)
        {
            CueItem cue = v.Cue;
            CueRow row = FindRow(cue);
            // For a cue without a row in the cue list, the controller is bypassed and StillPlaying
            // is read straight from the engine.
            CueEndResult e = row != null ? _show.CueFinished(v) : new CueEndResult { StillPlaying = _engine.GetVoice(cue) != null };
            if (row != null && _show.PendingFollowAfter(cue) != null)
                Log.Info("\"" + cue.DisplayName + "\" ended: the next cue starts after its " +
                         cue.PostWaitSec.ToString("0.0#") + " s post-wait.");
            // Such a cue's ducker comes off the master bus only once no voice of it remains.
            if (row == null && !e.StillPlaying) _master.RemoveDucker(cue);

            // Sends set to fire on cue end.
            if (!e.StillPlaying) CueSendsNow(cue, true);

            // The row returns to idle only when no voice of its cue is still playing.
            if (row != null && !e.StillPlaying) row.SetPlayState(false, false, 0, IdleTimeText(cue));
            // The show timer stops when the last enabled cue ends.
            if (row != null && !e.StillPlaying && row == GetRows().LastOrDefault(r => !r.Cue.Disabled))
                StopShowTimer();
            // Follows fire only when the controller asks for one and this instance isn't a
            // following backup.
            if (e.FollowNow && !BackupFollowing) FireFollow(row);
            UpdateTransportState();
        }

        private static string IdleTimeText(CueItem cue) => cue.IdleTimeText;

        private bool IsGoLocked(ref double remaining, ref CueItem lockedBy) => _show.IsGoLocked(out remaining, out lockedBy);
    }
}
