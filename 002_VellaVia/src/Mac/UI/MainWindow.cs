/*
 * Implements the window's access-level switch between DESIGNER and SHOW RUNNER, and the redundancy
 * link that pairs this computer with a second one as main or backup. ConfigureBackup creates the
 * link once, wires its events and restarts it in the chosen role. Each ServiceBackup call then
 * either broadcasts this machine's state as main or follows the main as backup. The fingerprint,
 * id maps, last received state and promotion flags are shared by these methods, so the fingerprint
 * refresh inside ServiceBackup must run before state is built or matched. The runner consults
 * BackupFollowing before playing, which is how a following backup refuses GO.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using VellaVia.Mac.Platform;

namespace VellaVia.Mac.UI
{
    /// <summary>
    /// The show window: the cue list, the cart panel, the access level, and the
    /// redundancy link with a second computer. Built in code, not XAML.
    /// </summary>
    public sealed partial class MainWindow : Window, IScriptViewApp
    {
        // ---- access level ----
        private Button? _levelButton;
        private NativeMenuItem? _levelMenuItem;
        // ---- redundancy ----
        private RedundancyLink? _backupLink;
        /// <summary>
        /// Synchronisation helper whose state is reset each time ConfigureBackup restarts the link.
        /// </summary>
        private readonly RedundancySync _backupSync = new();
        private RedundancyState? _backupState;
        /// <summary>
        /// Set when this computer became main by promotion rather than by configuration;
        /// _promotedAtUtc records when, and both go out in every state packet to settle which of
        /// two mains steps down.
        /// </summary>
        private bool _promoted;
        private long _promotedAtUtc;
        private string? _roleReason;
        private readonly Button _backupIndicator = new() { IsVisible = false, Background = Brushes.Transparent, FontSize = 12, FontWeight = FontWeight.Bold, Focusable = false };
        private readonly Border _backupBanner = new() { IsVisible = false, Background = new SolidColorBrush(Color.FromRgb(30, 90, 170)), Padding = new Thickness(12, 6), Cursor = new Cursor(StandardCursorType.Hand) };
        private readonly TextBlock _backupBannerText = new() { Foreground = Brushes.White, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Only while armed does a handover request from the main promote this backup; losing the
        /// main or restarting the link disarms it.
        /// </summary>
        private bool _backupArmed;
        private double _backupAudioBadSince = -1;
        private double _backupLastSendMs;
        private double _backupLastStatusMs;
        private string? _backupLastSignature;
        /// <summary>
        /// Link time at which a planned handover is reverted, or -1 when none is pending; a state
        /// packet from the other side clears it.
        /// </summary>
        private double _handoverRevertAtMs = -1;
        /// <summary>
        /// The role last read from the settings, kept apart from the link's live role so a takeover
        /// survives a reconfigure that doesn't change the setting.
        /// </summary>
        private RedundancyRole _configuredRole = RedundancyRole.Off;
        /// <summary>
        /// Name of another computer that also claims to be main, and the link time it was last
        /// heard, for the warning.
        /// </summary>
        private string? _otherMainWarning;
        private double _otherMainAtMs;
        /// <summary>
        /// Cheap fingerprint of the loaded show, recomputed about once a second and compared with
        /// the main's to detect a different show.
        /// </summary>
        private string? _myFingerprint;
        /// <summary>
        /// Costlier content hash, refreshed at most every 3 seconds; -1 in _contentAtMs forces the
        /// first computation.
        /// </summary>
        private string? _myContent;
        private double _contentAtMs = -1;
        private double _fingerprintAtMs;
        /// <summary>
        /// Lookup by cue id for matching the main's state entries; null until the first fingerprint
        /// refresh.
        /// </summary>
        private Dictionary<string, CueItem>? _cuesById;
        private Dictionary<string, CueItem>? _hitsById;
        private double _bannerFlashUntilMs;
        /// <summary>
        /// True while the current show fetch was started automatically, so its failure is logged
        /// without a dialog.
        /// </summary>
        private bool _fetchAutomatic;
        private double _lastAutoFetchMs = -1;
        private string? _showSendReq;
        private string? _showSendJson;
        private string? _showSendName;

        // ---- cart panel ----
        private const int HitColumns = 4;
        private const double HitPad = 4;
        private const double HitGap = 4;
        private const double HitCellH = 30;

        // ---- show, audio and views ----
        private readonly MasterBus _master = new();
        private readonly AudioEngine _engine;
        private readonly AudioEngine _hitEngine;
        private readonly ShowController _show = new();
        private readonly ShowRunner _runner;
        private readonly List<CueRowView> _rows = new();
        private readonly List<HitButtonView> _hitViews = new();
        private readonly List<CuePageData> _cuePages = new() { new CuePageData { Name = "Page 1" } };
        private readonly List<string> _hitPages = new() { "Page 1" };
        private int _cuePage;
        private int _hitPage;
        private readonly HashSet<CueItem> _selected = new();
        private readonly Dictionary<CueItem, CueRowView> _rowOf = new();
        private CueItem? _anchor;
        private PlaylistDocument? _doc;
        private string? _showPath;
        private bool _dirty;
        private bool _closeConfirmed;
        private readonly UndoStack _undo = new();
        private HitButtonView? _hitDrag;
        private CueRowView? _pressRow;
        private Point _pressPoint;
        private bool _dragging;
        private bool _selectOnRelease;
        private int _dropIndex;
        private readonly StackPanel _list = new();
        private ScrollViewer? _scroll;
        private readonly StackPanel _cuePageTabs = new() { Orientation = Avalonia.Layout.Orientation.Horizontal };
        private readonly StackPanel _hitPageTabs = new() { Orientation = Avalonia.Layout.Orientation.Horizontal };
        private readonly Canvas _hitCanvas = new();
        private ScrollViewer? _hitScroll;
        private readonly TextBlock _showName = new();
        private readonly TextBlock _clock = new();
        private readonly TextBlock _now = new();
        private readonly TextBlock _next = new();
        private readonly TextBlock _status = new() { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        private readonly TextBlock _busyText = new() { FontSize = 11 };
        private readonly ProgressBar _busyBar = new() { Minimum = 0, Maximum = 1, Height = 4, MinHeight = 4 };
        private Control? _busyBox;
        private readonly TextBlock _timer = new();
        private readonly ComboBox _output = new();
        private readonly Slider _masterFader = new() { Minimum = -60, Maximum = 10, Width = 110 };
        private readonly TextBlock _masterText = new() { FontSize = 12 };
        private readonly LevelMeter _meter = new() { Height = 16 };
        private Button? _btnDim;
        private Button? _btnPause;
        private bool _updatingOutputs;
        private bool _settingFader;
        private readonly Avalonia.Threading.DispatcherTimer _tick;
        private readonly Stopwatch _clockWatch = Stopwatch.StartNew();
        private double _lastTickSec;
        private int _tickCount;
        private readonly Dictionary<string, float[]> _peakCache = new();
        private int _loadGeneration;
        private ContextMenu? _modeMenu;
        private float _scriptPeakL;
        private float _scriptPeakR;
        private CueItem? _menuHit;
        private const int HitMaxHeight = 8;
        private Point _hitDragStart;
        private bool _hitDragResize;
        private (int x, int y, int w, int h) _hitStartCell;
        private bool _hitDragChanged;
        private HitButtonView? _hitSwapWith;
        private CueItem? _menuCue;
        private string? _lastOscText;
        private string? _lastMidiText;
        private Dictionary<CueItem, double>? _peakUndo;
        private string? _lastImportProfile;
        private EngineClient? _protected;
        private DateTime _openedAtUtc;
        private readonly TextBlock _tcValue = new() { FontFamily = new FontFamily("Menlo"), FontSize = 16, FontWeight = FontWeight.Bold };
        private readonly TextBlock _tcState = new() { FontSize = 9, FontWeight = FontWeight.Bold, Foreground = CueRowView.Dim };
        private readonly Slider _transitionSlider = new() { Minimum = 0, Maximum = 10 };
        private readonly TextBlock _transitionText = new() { FontSize = 12 };
        private readonly Slider _dimSlider = new() { Minimum = -40, Maximum = 0, Value = MasterBus.DefaultDimDb };
        private readonly TextBlock _dimText = new() { FontSize = 12 };
        private readonly TextBlock _nextWhen = new() { FontSize = 13, Foreground = CueRowView.Amber };
        private readonly TextBlock _timerCaption = new() { Text = "SHOW TIMER", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = CueRowView.Dim };
        private readonly StackPanel _laps = new();
        private readonly TextBlock _timerTotal = new() { FontFamily = new FontFamily("Menlo"), FontSize = 12, FontWeight = FontWeight.Bold };
        private readonly CheckBox _keepRunning = new() { Content = "Keep running on STOP" };
        private readonly TextBlock _pauseHint = new() { FontSize = 10, Foreground = Brushes.Black, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        private readonly TextBlock _pauseTitle = new() { Text = "PAUSE", FontSize = 17, FontWeight = FontWeight.Bold, Foreground = Brushes.Black, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        private readonly TextBlock _goHint = new() { FontSize = 10, Foreground = Brushes.White, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        private readonly TextBlock _stopHint = new() { FontSize = 10, Foreground = Brushes.Black, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        private Button? _btnMute;
        private Button? _btnArrange;
        private bool _arrangeHits;
        private bool _syncingSliders;
        private readonly List<Control> _designerTools = new();
        private string? _lapsKey;
        private readonly List<Button> _toolButtons = new();
        private readonly List<Border> _toolSeparators = new();
        private DockPanel? _toolbar;
        private StackPanel? _toolbarTools;
        private StackPanel? _toolbarRight;
        private Control? _toolbarTimecode;
        private Button? _settingsTool;
        private int _toolbarStage;
        private bool _consoleLocked = ConsoleLock.IsLocked;
        private Grid? _lockLayer;
        private TextBox? _lockPin;
        private TextBlock? _lockProblem;
        private TextBlock? _lockShow;
        private bool _scriptHiddenByLock;
        private NativeMenu? _recentMenu;
        private DateTime _nextRecoveryNote;
        private DateTime _nextRecoveryCopy;
        private DateTime _autoSaveDue = DateTime.MaxValue;
        private RecoveryInfo? _crashed;
        private readonly Dictionary<CueItem, RehearsalWindow> _rehearsals = new();
        private RehearsalWindow? _lastRehearsal;
        private WebRemoteServer? _web;
        private bool _reportBusy;
        private bool _printingScript;
        private string? _scriptFile;
        private string? _scriptMasterSet;
        private readonly List<int> _scriptHidden = new();
        private ScriptViewHost? _scriptHost;
        private ScriptPageServer? _scriptServer;
        private ScriptViewWindow? _scriptWindow;
        private int _scriptPage;
        private string? _scriptTab;
        private OscServer? _oscIn;
        private ArtNetReceiver? _artNetIn;
        private readonly ArtNetSender _dmxOut = new();
        private readonly CueMessageSender _sender = new();
        private MacMidi? _midi;
        private readonly TimecodeInput _tc = new();
        private readonly TimecodeTriggerWatch _tcWatch = new();
        private readonly ClockTriggerWatch _clockTriggers = new();
        private readonly MacLtcInput _ltcIn = new();
        private ShowCommands? _commands;
        private DateTime _lastOscInUtc;
        private string? _controlProblems;
        private readonly StackPanel _netStatus = new() { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        private readonly TextBlock _netOscIn = NetLine("OSC in: the port VellaVia listens on for remote control (Settings → OSC)");
        private readonly TextBlock _netOscOut = NetLine("OSC out: the show status sent to Companion or a console (Settings → OSC)");
        private readonly TextBlock _netDmx = NetLine("Art-Net DMX in and out (Settings → DMX)");
        private readonly ShowControlKeyframes _scKeyframes = new();
        private readonly OscSender _statusOut = new();
        private readonly Dictionary<string, string> _lastSentStatus = new();
        private double _lastStatusSec;
        private double _lastFullStatusSec;
        private CueItem? _tcDriver;
        private CueItem? _tcRunCue;
        private long _tcRunEndFrame;
        private bool _tcRunHeld;
        private readonly TimecodeInput _tcLoop = new();
        private readonly TimecodeTriggerWatch _tcLoopWatch = new();
        private long _loopbackFrame;
        private double _fileCheckAtSec = -1;
        private bool _fileCheckRunning;
        private bool _updateCheckRunning;

        private static bool IsDesignerLevel => Access.IsDesigner;

        /// <summary>
        /// Creates the level button on first use and returns the same instance afterwards, so the
        /// Click handler is attached only once; ShowLevel paints its initial text and colours.
        /// </summary>
        private Button LevelButton()
        {
            if (_levelButton != null) return _levelButton;
            _levelButton = MakeButton("DESIGNER", DesignerBack, 12, 130, 34);
            _levelButton.Click += async (_, _) => await SwitchLevelAsync();
            ShowLevel();
            return _levelButton;
        }

        /// <summary>True in DESIGNER; otherwise says why the edit is refused.</summary>
        private bool DesignerOnly()
        {
            if (IsDesignerLevel) return true;
            _status.Text = "SHOW RUNNER: playback only. Click SHOW RUNNER at the bottom right to unlock DESIGNER for editing.";
            return false;
        }

        /// <summary>
        /// Toggles the access level. Locking from DESIGNER first offers to save unsaved edits and,
        /// if no designer password exists, offers to set one; unlocking asks AccessFlow for the
        /// password and stops on refusal.
        /// </summary>
        private async Task SwitchLevelAsync()
        {
            var settings = AppSettings.Current;
            if (IsDesignerLevel)
            {
                if (_dirty)
                {
                    var answer = await Dialogs.Ask(this, "Lock for SHOW RUNNER",
                        "Save the show before locking it for the show runner?",
                        new Choice[] { new("save", "Save, then lock", true), new("lock", "Lock without saving", false), new("cancel", "Stay in DESIGNER", false, true) });
                    if (answer == "cancel") return;
                    if (answer == "save")
                    {
                        // SaveAsync can end without saving (cancelled or failed); a still-dirty
                        // show means the lock is abandoned rather than locking unsaved edits.
                        await SaveAsync(false);
                        if (_dirty) return;
                    }
                }
                if (!Access.HasPassword(settings))
                {
                    var decision = await Dialogs.Ask(this, "Lock for SHOW RUNNER",
                        "There's no designer password yet, so anyone could unlock the show again.\n\nSet one now? (You can also set or change it in Settings → Access.)",
                        new Choice[] { new("set", "Set a password", true), new("skip", "Lock without one", false), new("cancel", "Cancel", false, true) });
                    if (decision == "cancel") return;
                    // A password setup that doesn't complete cancels the lock instead of locking
                    // without one.
                    if (decision == "set" && !await AccessFlow.SetPasswordAsync(this, "Choose the password needed to switch back to DESIGNER."))
                        return;
                }
                settings.UserLevel = UserLevel.ShowRunner;
            }
            else
            {
                if (!await AccessFlow.UnlockDesignerAsync(this)) return;
                settings.UserLevel = UserLevel.Designer;
            }
            // The level is already changed in memory, so a failed save is only logged and the UI
            // still switches.
            try { settings.Save(); }
            catch (Exception ex) { Log.Warn("Couldn't save the settings.", ex); }
            Log.Info("User level: " + Access.LevelName(settings.UserLevel));
            ShowLevel();
            _status.Text = IsDesignerLevel
                ? "DESIGNER: the show is unlocked for editing"
                : "SHOW RUNNER: playback only (GO, PAUSE, STOP, DIM, master, quick hits, Set as next cue)";
        }

        /// <summary>
        /// Brings every level-dependent part of the UI in line with the current level: button, menu
        /// item, designer-only tools, toolbar layout, row painting, arrange mode and page tabs.
        /// </summary>
        private void ShowLevel()
        {
            bool designer = IsDesignerLevel;
            if (_levelButton != null)
            {
                _levelButton.Content = designer ? "DESIGNER" : "SHOW RUNNER";
                _levelButton.Background = designer ? DesignerBack : RunnerBack;
                _levelButton.Foreground = designer ? new SolidColorBrush(Color.FromRgb(10, 36, 44)) : Brushes.White;
                ToolTip.SetTip(_levelButton, designer
                    ? "Lock the show for the show runner (playback only)"
                    : "Unlock DESIGNER for editing (asks for the designer password)");
            }
            if (_levelMenuItem != null) _levelMenuItem.Header = designer ? "Lock for SHOW RUNNER" : "Unlock DESIGNER…";
            // An unfinished row drag is dropped so it cannot complete after editing is locked.
            if (!designer) _dragging = false;
            foreach (var tool in _designerTools) tool.IsVisible = designer;
            // Resets the toolbar stage before FitToolbar lays out again, since the set of visible
            // tools just changed.
            _toolbarStage = -1;
            FitToolbar();
            foreach (var row in _rows) row.InvalidateVisual();
            // Arranging the cart panel is a designer action, so leaving DESIGNER also ends arrange
            // mode and resets its button.
            if (!designer && _arrangeHits)
            {
                _arrangeHits = false;
                if (_btnArrange != null) _btnArrange.Background = UiTheme.ToolBack;
            }
            if (_hitPageTabs != null) BuildPageTabs();
            UpdateTitle();
        }

        /// <summary>
        /// Off whenever the link doesn't exist or isn't running, whatever the settings say;
        /// otherwise the link's live role.
        /// </summary>
        private RedundancyRole BackupRole
            => _backupLink == null || !_backupLink.IsRunning ? RedundancyRole.Off : _backupLink.Role;

        private bool BackupFollowing => BackupRole == RedundancyRole.Backup;

        /// <summary>
        /// Places the backup banner and wires the indicator and the runner's block. Clicking the
        /// banner fetches the main's show when it differs, and otherwise offers a takeover.
        /// </summary>
        private void SetUpBackup(DockPanel root)
        {
            _backupBanner.Child = _backupBannerText;
            _backupBanner.PointerPressed += (_, _) => { if (BackupShowDiffers) FetchMainShow(false); else AskTakeOverAsync(); };
            DockPanel.SetDock(_backupBanner, Dock.Top);
            root.Children.Insert(1, _backupBanner); // under the toolbar, above the content

            _backupIndicator.Click += (_, _) => ShowBackupMenu();
            // The runner asks this delegate before playing, so a following backup refuses
            // playback; BlockedAttempt is posted to the UI thread because BackupBlocks changes
            // controls.
            _runner.Blocked = () => BackupFollowing;
            _runner.BlockedAttempt += () => Avalonia.Threading.Dispatcher.UIThread.Post(() => BackupBlocks());
        }

        /// <summary>
        /// A following backup does not play; it says why and how to take over.
        /// </summary>
        private bool BackupBlocks()
        {
            if (!BackupFollowing) return false;
            // Sets a deadline 1600 ms ahead on the link clock; the banner flashes until then.
            if (_backupLink != null) _bannerFlashUntilMs = _backupLink.NowMs + 1600.0; // flash the banner
            _status.Text = "BACKUP: it follows the main. Click the blue bar (or BACKUP at the top right) → Take over now, to run it here.";
            return true;
        }

        /// <summary>
        /// Builds the indicator's context menu from the live role: a backup can take over or
        /// compare shows, a main can hand over. Nothing opens when the link is off.
        /// </summary>
        private void ShowBackupMenu()
        {
            var role = BackupRole;
            if (role == RedundancyRole.Off) return;
            var items = new List<Control>();
            if (role == RedundancyRole.Backup)
            {
                items.Add(Item("Take over now (run the show here)", () => AskTakeOverAsync(), true));
                // Comparing needs a state received from the main; LastStateAtMs stays negative
                // until the first one arrives.
                items.Add(Item("Compare with the main's show…", () => FetchMainShow(false), _backupLink != null && _backupLink.LastStateAtMs >= 0.0));
            }
            else
            {
                // Enabled only if the backup was heard within the last 2000 ms; for example, last
                // heard at 10000 ms with now at 11500 ms gives 1500 < 2000, so the item is
                // enabled.
                items.Add(Item("Hand over to the backup (planned swap)", HandOver,
                    _backupLink != null && _backupLink.LastBackupAtMs >= 0.0 && _backupLink.NowMs - _backupLink.LastBackupAtMs < 2000));
            }
            items.Add(new Separator());
            items.Add(Item("Settings → Backup…", () => ShowSettingsAsync("Backup"), true));
            var menu = new ContextMenu();
            menu.ItemsSource = items;
            menu.Open(_backupIndicator);
        }

        /// <summary>
        /// Rechecks the role before and reacts only to an explicit yes, so a dialog dismissed or
        /// outlasting a role change does nothing.
        /// </summary>
        private async Task AskTakeOverAsync()
        {
            if (!BackupFollowing) return;
            var reply = await Dialogs.Ask(this, "Take over",
                "Run the show on this computer? The other computer becomes the backup and follows this one.",
                new Choice[] { new("yes", "Take over", true), new("no", "Cancel", false, true) });
            if (reply == "yes") BecomeMain("taken over by hand on this computer", true);
        }

        /// <summary>
        /// Applies the backup settings and returns the start error, or null. When the BackupSystems
        /// feature is off, the role is forced to Off.
        /// </summary>
        private string? ConfigureBackup()
        {
            var settings = AppSettings.Current;
            var wanted = Features.BackupSystems ? settings.BackupRole : RedundancyRole.Off;
            if (_backupLink == null)
            {
                // The link and its handlers are created once; later calls only stop and restart
                // it, so events are never subscribed twice.
                _backupLink = new RedundancyLink(new AvaloniaDispatcher());
                // A state packet from a main means any planned handover was taken up, so the
                // pending revert is cancelled.
                _backupLink.StateReceived += st => { _backupState = st; _handoverRevertAtMs = -1; };
                _backupLink.OtherMainHeard += a => { _otherMainWarning = a; _otherMainAtMs = _backupLink.NowMs; };
                _backupLink.MainClosed += Backup_MainClosed;
                _backupLink.HandoverReceived += () =>
                {
                    // The main asked us to take over. Only if we really are ready to go live;
                    // otherwise we let our own link timeouts decide, like nothing happened.
                    if (BackupFollowing && _backupArmed) BecomeMain("the main handed over");
                };
                _backupLink.TakeoverReceived += (who, reason) =>
                {
                    // The other computer decided to take over: it became the main, so we step down.
                    if (BackupRole != RedundancyRole.Main) return;
                    StepDown($"the other computer ({who}) became the main" + (string.IsNullOrEmpty(reason) ? "" : $": {reason}"));
                };
                // A main also hears another main's state packets.
                _backupLink.OtherMainState += Backup_OtherMainState;
                _backupLink.ShowRequested += Backup_ShowRequested;
                _backupLink.ShowReceived += (name, json) => Backup_ShowReceivedAsync(name, json);
                _backupLink.ShowRequestFailed += why =>
                {
                    Log.Warn("Backup: the main's show couldn't be fetched: " + why + ".");
                    if (!_fetchAutomatic) Dialogs.Tell(this, "Backup", "The main's show couldn't be fetched: " + why + ".");
                };
            }

            // Keeps the link's live role only while it is running and the configured role hasn't
            // changed. Example: configured Backup, taken over so now Main, settings saved again
            // still saying Backup: it restarts as Main. Changing the setting to Off or Main uses
            // the new setting.
            var role = _backupLink.IsRunning && wanted != RedundancyRole.Off && wanted == _configuredRole
                ? _backupLink.Role // keep a role taken over or handed over while running
                : wanted;
            _configuredRole = wanted;
            // Promotion belongs to the role it happened in, so any role change clears it.
            if (role != _backupLink.Role) _promoted = false; // a different job is a different beginning
            // The link is always stopped and all follow state cleared before any restart,
            // including when the new role is Off.
            _backupLink.Stop();
            _backupState = null;
            _backupArmed = false;
            _handoverRevertAtMs = -1;
            _backupSync.Reset();

            string? error = null;
            if (role != RedundancyRole.Off)
            {
                // The key is derived from the pair name and shared secret, so both computers need
                // the same two values to pair.
                var key = RedundancyLink.KeyFor(settings.BackupPairName, settings.BackupSecret);
                if (!_backupLink.Start(role, key, settings.BackupPort, settings.BackupPeer, out error))
                    Log.Warn(error!);
            }
            // Stopping or starting the link may change BackupFollowing, so the timecode mute and
            // indicator are re-evaluated here.
            ApplyTimecodeMute();
            UpdateBackupIndicator();
            return error;
        }

        /// <summary>
        /// A following backup sends no timecode unless the settings allow it.
        /// </summary>
        private void ApplyTimecodeMute()
            => TcOut.Muted = BackupFollowing && !AppSettings.Current.BackupSendTimecodeWhileFollowing;

        /// <summary>
        /// The other computer closed on purpose. The backup has nothing left to back up
        /// and must not take over a show its own operator just went home from; so it
        /// stops everything and goes back to waiting.
        /// </summary>
        private void Backup_MainClosed()
        {
            if (!BackupFollowing) return; // it was the main (or we're switching off): nothing to close either
            _backupArmed = false;
            _backupState = null;
            _show.PendingFollows.Clear();
            _engine.StopAll();
            _hitEngine.StopAll();
            if (TcOutActive) TcOut.Stop();
            Log.Info("Backup: the main was closed, so this backup stands by (no takeover).");
            _status.Text = "Backup: the main was closed (no takeover)";
        }

        /// <summary>
        /// Another computer also claims to be the main: decide which one steps down.
        /// </summary>
        private void Backup_OtherMainState(RedundancyState other, string who)
        {
            if (BackupRole != RedundancyRole.Main) return;
            bool busy = BackupBusy();
            bool someoneElsePromoted;
            if (other.Promoted || _promoted)
            {
                // The later takeover is the main: the other one wins if it was promoted
                // and we weren't, or if its promotion started after ours.
                someoneElsePromoted = other.Promoted && (!_promoted || other.PromotedAt > _promotedAtUtc);
            }
            else
            {
                // Neither was promoted, so whoever is actually playing a show is the main;
                // an idle one steps down.
                someoneElsePromoted = other.Busy && !busy;
            }
            if (someoneElsePromoted)
            {
                StepDown("joined the show running on " + who);
                return;
            }
            // Both plausible as the main right now: say so, and keep saying it while it's true.
            if (!other.Promoted && !_promoted && other.Busy == busy)
            {
                _otherMainWarning = who;
                _otherMainAtMs = _backupLink!.NowMs;
            }
        }

        /// <summary>Sounding, fading, waiting to fire, or counting timecode.</summary>
        private bool BackupBusy()
            => _engine.IsPlaying || _hitEngine.IsPlaying || _show.PendingFollows.Count > 0
               || (TcOutActive && TcOut.Running);

        /// <summary>
        /// When the link isn't running, it only hides a still-visible indicator. Otherwise it
        /// refreshes the fingerprint at most once per second, then acts on the live role and
        /// updates the indicator.
        /// </summary>
        private void ServiceBackup()
        {
            var link = _backupLink;
            if (link == null || !link.IsRunning)
            {
                if (_backupIndicator.IsVisible) UpdateBackupIndicator();
                return;
            }
            double now = link.NowMs;
            if (now - _fingerprintAtMs > 1000) RefreshFingerprint(now);

            if (link.Role == RedundancyRole.Main)
            {
                var state = BuildBackupState();
                string sig = BackupSignature(state);
                // Something changed, or the heartbeat is due.
                if (sig != _backupLastSignature || now - _backupLastSendMs >= 100)
                {
                    _backupLastSignature = sig;
                    _backupLastSendMs = now;
                    link.SendState(state);
                }
            }
            else if (link.Role == RedundancyRole.Backup)
            {
                // The follower step may promote this computer, so the role is checked again before
                // acting as a follower.
                ServiceBackupFollower(link, now);
                if (BackupFollowing)
                {
                    link.ServiceShowRequest();
                    // Unattended: pull the main's show when it differs, at most every 20 seconds.
                    if (AppSettings.Current.BackupAutoUpdateShow && BackupShowDiffers && !link.FetchingShow
                        && (_lastAutoFetchMs < 0 || now - _lastAutoFetchMs > 20000))
                    {
                        // Never while one of the two is doing something; when they are, it waits.
                        if (!BackupBusy() && _backupState is { Busy: false })
                        {
                            _lastAutoFetchMs = now;
                            FetchMainShow(true);
                        }
                    }
                    // The backup's status word goes to the main at most every 250 ms.
                    if (now - _backupLastStatusMs >= 250)
                    {
                        _backupLastStatusMs = now;
                        link.SendStatus(BackupStatusWord());
                    }
                }
            }
            UpdateBackupIndicator();
        }

        /// <summary>
        /// Snapshots the runner's cues and hits once, so the fingerprint, content hash and id maps
        /// all describe the same lists.
        /// </summary>
        private void RefreshFingerprint(double now)
        {
            _fingerprintAtMs = now;
            var cues = _runner.Cues.ToList();
            var hits = _runner.Hits.ToList();
            _myFingerprint = RedundancySync.Fingerprint(cues, hits);
            // The content hash is costlier, so only once every few seconds.
            if (_contentAtMs < 0 || now - _contentAtMs > 3000)
            {
                _contentAtMs = now;
                try { _myContent = ShowCompare.ContentHash(cues, hits); }
                catch (Exception) { }
            }

            // Items with empty ids are left out, and when ids repeat, only the first item with
            // that id is kept.
            _cuesById = cues.Where(c => !string.IsNullOrEmpty(c.CueId)).GroupBy(c => c.CueId!).ToDictionary(g => g.Key, g => g.First());
            _hitsById = hits.Where(c => !string.IsNullOrEmpty(c.CueId)).GroupBy(c => c.CueId!).ToDictionary(g => g.Key, g => g.First());
        }

        /// <summary>
        /// Match a state packet's entry to a loaded item. hit says which cart bank.
        /// Ids only: there is no path or name fallback. An entry with an id we
        /// don't have is simply not followed.
        /// </summary>
        private CueItem? FindBackupItem(string? id, bool hit = false)
        {
            if (string.IsNullOrEmpty(id)) return null;
            var map = hit ? _hitsById : _cuesById;
            return map != null && map.TryGetValue(id!, out var it) ? it : null;
        }

        /// <summary>
        /// Collects everything a backup needs to mirror this computer. Timecode frame is 0 when
        /// timecode output is inactive, and follows without a source cue are skipped.
        /// </summary>
        private RedundancyState BuildBackupState()
        {
            var timer = _show.Timer;
            var st = new RedundancyState
            {
                Show = _myFingerprint,
                Content = _myContent,
                ShowName = _showName.Text ?? "",
                AudioOk = Program.AudioBus.IsOpen,
                Playhead = _runner.Playhead?.CueId,
                MasterDb = _master.MasterDb,
                DimDb = _master.DimDb,
                DimOn = _master.DimActive,
                Muted = _master.Muted,
                TransitionSec = _show.TransitionSec,
                Promoted = _promoted,
                PromotedAt = _promotedAtUtc,
                Busy = BackupBusy(),
                TcOn = TcOutActive,
                TcRun = TcOutActive && TcOut.Running,
                TcFrame = TcOutActive ? TcOut.FrameExact : 0,
                TcRate = TcOut.RateCode,
                TcDriver = _tcDriver?.CueId,
                TcRunCue = _tcRunCue?.CueId,
                TcRunEnd = _tcRunEndFrame,
                TcHeld = _tcRunHeld,
                TimerSec = timer.ElapsedSeconds,
                TimerRun = timer.IsRunning,
                TimerHeld = timer.Held,
                TimerPart = timer.SegmentName ?? "",
            };
            foreach (var lap in timer.Laps)
                st.TimerLaps.Add(new RedundancyLap { Name = lap.Name, Sec = lap.Duration.TotalSeconds, Start = lap.StartedAt, End = lap.EndedAt });
            // Voices from both engines go into one list; the hit flag tells the backup which bank
            // each id belongs to.
            foreach (var v in _engine.ActiveVoices) st.Voices.Add(VoiceState(v, false));
            foreach (var v in _hitEngine.ActiveVoices) st.Voices.Add(VoiceState(v, true));
            foreach (var f in _show.PendingFollows)
                if (f.Source != null) st.Follows.Add(new RedundancyFollow { Id = f.Source.CueId, Rem = f.Remaining, WithStart = f.WithStart });
            return st;
        }

        /// <summary>
        /// Captures one voice's position, pass and flags under the cue's id.
        /// </summary>
        private static RedundancyVoice VoiceState(Voice v, bool hit) => new()
        {
            Id = v.Cue.CueId,
            Hit = hit,
            Pos = v.Elapsed.TotalSeconds,
            Pass = v.CurrentPass,
            Paused = v.IsPaused,
            Fading = v.Panicked,
            Devamp = v.DevampReleased,
            Follow = v.FollowFired,
        };

        /// <summary>What changes when something audible changes (not the positions ticking on).</summary>
        private static string BackupSignature(RedundancyState st)
        {
            var voices = st.Voices.Select(v =>
                v.Id + (v.Hit ? "h" : "") + v.Pass + (v.Paused ? "p" : "") + (v.Fading ? "f" : "") + (v.Devamp ? "d" : ""));
            // The clock: running, held, laps and part change this; the elapsed seconds
            // don't (only whether they are near zero), since they tick all the time.
            return string.Join(",", voices) + "|" + st.Playhead + "|" + st.Follows.Count
                + "|" + st.DimOn + st.Muted + st.MasterDb + st.AudioOk + "|"
                + st.TcRun + st.TcRunCue + st.TcHeld + st.Promoted
                + "|" + st.TimerRun + st.TimerHeld + st.TimerLaps.Count + st.TimerPart + (st.TimerSec < 0.5 ? "0" : "");
        }

        /// <summary>Ask the backup to take over, then get out of the way ourselves.</summary>
        private void HandOver()
        {
            var link = _backupLink;
            if (link == null || BackupRole != RedundancyRole.Main) return;
            link.SendHandover();
            StepDown("handed the show to the other computer");
            _handoverRevertAtMs = link.NowMs + 1500; // if it heard, its own takeover undoes this; if not, we run on
        }

        /// <summary>
        /// The checks run in order and the first match wins: no state yet, a different show
        /// fingerprint, closed audio, a changed show, and otherwise following.
        /// </summary>
        private string BackupStatusWord()
        {
            var s = _backupState;
            if (s == null || _backupLink!.LastStateAtMs < 0) return "waiting";
            if (s.Show != _myFingerprint) return "show differs";
            if (!Program.AudioBus.IsOpen) return "audio problem";
            if (BackupShowChanged) return "show changed";
            return "following";
        }

        /// <summary>The link's timings, as one bracketed sentence.</summary>
        private string BackupDetail(RedundancyLink link, double now)
        {
            // Formats an age on the link clock: now 5000 and at 3750 give "1.25 s ago", and a
            // negative time gives "never".
            string Age(double at) => at >= 0 ? $"{(now - at) / 1000.0:0.00} s ago" : "never";
            // An unknown round trip is reported as such instead of printing NaN.
            return $"[Last state from the main {Age(link.LastStateAtMs)}, last heartbeat {Age(link.LastAliveAtMs)}, round trip "
                   + (double.IsNaN(link.RttMs) ? "unknown" : $"{link.RttMs:0.0} ms")
                   + $", take over after {AppSettings.Current.BackupTakeoverMs} ms.]";
        }
    }
}
