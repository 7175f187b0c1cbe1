/*
 * Declares the state of the settings window's partial Form class. It holds references to the
 * settings objects and the services the form works with, plus a few monitor and flag values. It
 * also declares one control field per widget on each tab, and long help and comparison texts kept
 * as string constants. The readonly references can be assigned only while the form is being
 * constructed. The internal control fields can be reassigned later and can be reached from
 * anywhere in the assembly. The help constants use CR-LF line breaks and space-padded columns,
 * which line up only in a multiline box with a monospaced font.
 */
using System;

namespace VellaVia
{
    using System.Media;

    public partial class SettingsForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Unlike the other tab pages this field is private and not readonly. It starts null and
        /// can be replaced after construction, and only this class can reach it.
        /// </summary>
        private System.Windows.Forms.TabPage _backupPage;
        /// <summary>
        /// Placeholder list texts are compared as ordinary strings by value. Rewording one of these
        /// constants changes the text shown and any equality test made against the same constant
        /// together.
        /// </summary>
        private const string NoneItem = "(none)";
        private const string DefaultItem = "(Windows default)";
        /// <summary>
        /// This text differs from AllNetworkCards below. A value equal to one of the two constants
        /// never equals the other, so each check must use the constant that filled its own list.
        /// </summary>
        private const string AllAdapters = "All network adapters";
        /// <summary>
        /// A public const is copied into any other assembly at that assembly's compile time, so
        /// edits reach those assemblies only when they are rebuilt. The text gives its own
        /// conversions: a transition value of 0–1.0 spans 0–10 s, so 0.25 × 10 = 2.5 s. Pan is
        /// -100…100, or a float of -1.0…1.0, where 0.5 corresponds to 50. A value may be the
        /// message argument or the last path segment.
        /// </summary>
        public const string OscHelp = "CUES   (n = the cue's row number)\r\n  /cue/n                         same as /cue/n/play\r\n  /cue/n/play     (or /start)    start cue n, or resume it if it's paused\r\n  /cue/n/pause                   pause cue n\r\n  /cue/n/resume                  resume cue n if it's paused\r\n  /cue/n/stop                    stop cue n\r\n  /cue/n/restart                 start cue n again from the beginning\r\n  /cue/n/panic                   fade cue n out quickly (panic fade time, Settings → Keys)\r\n  /cue/n/disable   /enable   /toggle        switch cue n off / on (a disabled cue is skipped)\r\n  /cue/n/select                  move the playhead to cue n (doesn't play it)\r\n  /cue/n/go                      move the playhead to cue n and GO\r\n  /cue/n/volume/up   /down       cue volume, 1 dB at a time\r\n  /cue/n/volume/volume <dB>      set it, e.g. -6        (also /cue/n/volume <dB>)\r\n  /cue/n/pan/up  (or /right)   /down  (or /left)      pan, one step (of 100) right / left\r\n  /cue/n/pan/pan <-100…100>      set it; a float -1.0…1.0 works too   (also /cue/n/pan <value>)\r\n  /cue/n/surround <x> <y>        surround panner position: x -1 (left) … 1 (right), y -1 (back) … 1 (front)\r\n  /cue/n/surround/x  /y  <value>         move it one way;  /width  /lfe <0…1>   stereo width, LFE send\r\n  /cue/n/surround/front  /middle  /off   front center, middle of the room, or back to front L/R\r\n                                 (surround works when Settings → Audio is set to 5.1, 7.1 or 7.2; it moves live)\r\n\r\nQUICK HITS   (name = the button's name: spaces, case and punctuation are ignored, so \"Door Slam\" is\r\n              /quickhit/doorslam.  A number instead of a name picks the nth button.  /hit/... works too.)\r\n  /quickhit/name                 same as /quickhit/name/play\r\n  /quickhit/name/play  (or /start)        play the hit, or resume it if it's paused\r\n  /quickhit/name/pause           pause it\r\n  /quickhit/name/resume          resume it if it's paused\r\n  /quickhit/name/stop            stop it\r\n  /quickhit/name/restart         play it again from the beginning\r\n  /quickhit/name/panic           fade it out quickly\r\n  /quickhit/name/disable   /enable   /toggle\r\n  /quickhit/name/volume/up   /down   /volume <dB>\r\n  /quickhit/name/pan/up   /down   /pan <-100…100>\r\n  (Hover over a quick-hit button to see its exact address.)\r\n\r\nPLAYBACK   (the whole cue list)\r\n  /playlist/start  (or /go  /play)       GO: play the cue at the playhead (resumes instead if paused)\r\n  /playlist/stop                 STOP everything (fades over the transition time)\r\n  /playlist/pause                PAUSE everything that's playing\r\n  /playlist/resume               RESUME after a pause\r\n  /playlist/panic                fade everything out quickly (panic fade time, Settings → Keys)\r\n  /playlist/stophits             stop every quick hit (fades over the transition time; again = cut)\r\n  /playlist/restart              stop everything and put the playhead back on cue 1\r\n  /playlist/next                 move the playhead down one (enabled) cue\r\n  /playlist/previous  (or /prev) move the playhead up one (enabled) cue\r\n  /playlist/undo   /redo         undo / redo the last change to the cue list (same as Ctrl+Z / Ctrl+Y)\r\n\r\nLEVELS AND FADES\r\n  /playlist/volume/up   /down    master volume, 1 dB at a time\r\n  /playlist/volume/volume <dB>   set the master volume, e.g. -6        (also /playlist/volume <dB>)\r\n  /playlist/transition <0–1.0>   transition time: 0–10 s (0.25 = 2.5 s). STOP, PAUSE and RESUME fade over it.\r\n  /playlist/transition/up   /down              half a second at a time\r\n  /playlist/dim                  toggle DIM   ·   /playlist/dim <1|0>   ·   /playlist/dim/on   /off   /toggle\r\n  /playlist/mute                 toggle MUTE (silences the main outputs)\r\n  /playlist/mute <1|0>           1 = mute, 0 = unmute    ·   /playlist/mute/on   /off   /toggle\r\n\r\nSHOW TIMER\r\n  /playlist/timer/pause   /resume  (or /start)   /toggle   /reset        show run-time timer (reset = all times)\r\n  /playlist/timer/lap   /resetcurrent           file the current part and time the next / zero just the current part\r\n  /playlist/timer/end             END the current part: file its time (and when it ended) and stop until the next cue\r\n\r\nCUE PAGES   (Ultimate)\r\n  /playlist/page <n>             show cue page n   ·   /playlist/page/next   /previous   /<name>\r\n\r\nTIMECODE OUTPUT   (Ultimate)\r\n  /timecode/start   /stop   /toggle   /run <1|0>   /locate <HH:MM:SS:FF>\r\n\r\nSCRIPT VIEW   (Ultimate; the rest work while Script View is open)\r\n  /script/open   /close   /toggle        open Script View, back to the cue list, or whichever it isn't\r\n  /script/page/next   /previous   /first   /last   /script/page/<n>    turn the pages\r\n  /script/tab/<n|name>   (also /script/page/shortcut/<n|name>)    jump to a tab, e.g. /script/tab/act 2\r\n  /script/tab/next   /previous   /first   /last    step through the tabs (in page order)\r\n  /script/scroll/auto   /follow   /off   /toggle    scrolling: auto = steady scrolling, follow = to the next cue\r\n  /script/scroll/faster   /slower    auto-scroll speed in use, 5% a step (a cue's own, or the script's)\r\n  /script/scroll/speed <s>       one page every <s> seconds (the speed in use)\r\n\r\nREHEARSAL   (Pro; commands go to the rehearsal window used last)\r\n  /rehearsal/open <n>            open cue n in rehearsal mode   (also /rehearsal/open/<n>)\r\n  /rehearsal/open/hit/<n|name>   open a quick hit in rehearsal mode   ·   /rehearsal/close\r\n  /rehearsal/play   /pause   /toggle   /stop      play, pause, play or pause, stop (back to IN)\r\n  /rehearsal/in <sec>   /out <sec>               set IN / OUT, in seconds of the file\r\n  /rehearsal/in   /out   (no value)              mark IN / OUT where it's playing   (also /markin  /markout)\r\n  /rehearsal/whole                               IN and OUT back to the whole file\r\n  /rehearsal/toin   /toout   /seek <sec>         move the playhead to IN, to OUT, or to a time\r\n  /rehearsal/loop   on | off | toggle | <1|0>    loop between IN and OUT\r\n  /rehearsal/speed <50–150>   /speed/up   /down  speed in %, pitch kept (up / down: 5% a step)\r\n  /rehearsal/pitch <-12…12>   /volume <dB>   /pan <-100…100>    each also /up   /down\r\n  /rehearsal/ramp   start | stop | toggle | <1|0>     ramped loop: faster each loop up to 100%, then once at 100%\r\n  /rehearsal/ramp/step <%>       raise the speed by this much each loop\r\n  /rehearsal/ramp/loops <n>      or reach 100% in this many loops (works out the step)\r\n  /rehearsal/ramp/mode step | loops              which of the two the next ramp uses\r\n\r\nGOOD TO KNOW\r\n  • Addresses aren't case-sensitive, and a trailing / is fine.\r\n  • A value can be the message argument or the last part of the address:\r\n    /playlist/volume/volume -6  and  /playlist/volume/volume/-6  do the same thing.\r\n  • Custom addresses (e.g. /sfx/thunder) can be given to any cue or quick hit on its editor's Triggers tab.\r\n    They're checked first, so they can even replace a built-in address.\r\n  • To SEND what's playing (cue name, time left, percent, timecode…) to Companion or other software,\r\n    see the OSC Output tab.";
        /// <summary>
        /// The numbers in this text follow from the 0–255 DMX range. The 50% trigger point is 128,
        /// since 255 / 2 = 127.5 rounded up. 0 dB sits at DMX 219 because 219 / 255 ≈ 0.859, shown
        /// as 86%. Transition time maps 0–255 onto 0–10 s, so a level of 128 gives about 128 / 255
        /// × 10 ≈ 5.0 s. Art-Net universe 0:0:0 is the first universe on desks that count from 1.
        /// </summary>
        public const string DmxHelp = "CUE TRIGGERS\r\n  In a cue's (or quick hit's) editor → Triggers → DMX, pick a channel and an action.\r\n  It fires when the channel rises to 50% (128) or more; take it back below 50% to\r\n  re-arm it. \"Stop on release\" also stops the cue when the channel drops back.\r\n\r\nMAIN SCREEN CONTROLS  (follow the channel whenever it moves)\r\n  Master volume   0–100 % = the master fader bottom to top (0 dB ≈ 86 %, DMX 219)\r\n  DIM                  50% or more = dimmed, below 50% = not\r\n  Transition time   DMX 0–255 = 0–10 seconds (fade time for STOP, \r\n                          PAUSE/RESUME and cues stopped by another cue's start options)\r\n\r\nUNIVERSE\r\n  Art-Net universe 0:0:0 is often called Universe 1 on consoles that count from 1\r\n  (e.g. ETC Eos, grandMA). This PC answers ArtPoll, so consoles can find it.\r\n\r\nNOTES\r\n  The first packet after starting only reads the levels, so channels already up on\r\n  the desk don't fire anything when the program opens. If several consoles send this\r\n  universe, the latest packet wins (no merging).\r\n\r\nTo see what's arriving on any universe, use the DMX monitor to the right.";
        /// <summary>
        /// Plain CR-LF text with manual line breaks, so it reads correctly only in a box wide
        /// enough not to rewrap the lines.
        /// </summary>
        public const string YouTubeHelp = "Paste a YouTube link into the playlist (Ctrl+V), or drag a link from your browser onto it, to make a\r\nYouTube cue. It plays in YouTube's own player, in the YouTube window — move that window to another screen\r\nif you like. GO, STOP, PAUSE, play next, post-waits, GO lockout, transitions, master volume, DIM,\r\nducking and the cue's volume, fades and Start/End trim all apply. One YouTube video plays at a time.\r\n\r\nSigning in (YouTube account…) uses the same account for playback, so YouTube Premium plays without ads.\r\nNotes: YouTube's sound plays through Windows' default sound device (not the output chosen on the Audio tab)\r\nand isn't on the level meter; pan doesn't apply; the PC must be online; some videos' owners don't allow them\r\nto play outside YouTube. Needs the Microsoft Edge WebView2 Runtime (built into Windows 10 and 11).";
        private const string AllNetworkCards = "(All network cards)";
        /// <summary>
        /// Three AppSettings references that are fixed after construction. Being readonly stops
        /// them from being repointed, but the objects themselves can still be changed through them.
        /// </summary>
        private readonly AppSettings _settings;
        private readonly AppSettings _original;
        private readonly AppSettings _working;
        /// <summary>
        /// A delegate that takes an AppSettings and returns a List&lt;string&gt;. Calling it while
        /// it is null throws NullReferenceException. A null return would have to be handled by
        /// whatever reads the list.
        /// </summary>
        private readonly System.Func<AppSettings, System.Collections.Generic.List<string>> _apply;
        /// <summary>
        /// Service references fixed for the lifetime of the form. readonly guards only the
        /// reference, not the state of the service behind it.
        /// </summary>
        private readonly MidiService _midi;
        private readonly OscServer _osc;
        private readonly LtcReader _ltc;
        private readonly TimecodeInput _tc;
        private readonly OscSender _oscOut;
        /// <summary>
        /// A parameterless callback. Invoking it directly while it is null throws
        /// NullReferenceException.
        /// </summary>
        private readonly System.Action _sendNow;
        private readonly ArtNetReceiver _artNet;
        /// <summary>
        /// A second parameterless callback with the same null rule as _sendNow.
        /// </summary>
        private readonly System.Action _showYouTube;
        /// <summary>
        /// Until it is first assigned this holds DateTime.MinValue. Any elapsed-time test against
        /// it therefore first sees a very large gap.
        /// </summary>
        private System.DateTime _lastLiveRefresh;
        /// <summary>
        /// The array reference is fixed, but its elements stay writable. Each byte holds 0–255, the
        /// same range as a DMX slot level.
        /// </summary>
        private readonly byte[] _monLevels;
        /// <summary>
        /// Defaults to 0. It is a long rather than an int, so a running count has far more room
        /// before it overflows.
        /// </summary>
        private long _monLastPackets;
        /// <summary>
        /// Defaults to DateTime.MinValue until assigned, like _lastLiveRefresh.
        /// </summary>
        private System.DateTime _monRateAt;
        /// <summary>
        /// Defaults to 0 until assigned.
        /// </summary>
        private int _monRate;
        /// <summary>
        /// Defaults to DateTime.MinValue, so an elapsed-time comparison against it first sees a
        /// very large gap.
        /// </summary>
        private System.DateTime _monLastPoll;
        /// <summary>
        /// A bool field that starts false, as do _constructed, _liveApplied and _defLoading below.
        /// </summary>
        private bool _filling;
        /// <summary>
        /// Starts at 0.0f until assigned.
        /// </summary>
        private float _meter;
        private bool _constructed;
        private bool _liveApplied;
        private bool _defLoading;
        /// <summary>
        /// The MIDI ranges in this text are shown as users count them. Channels 1–16 are sent as
        /// 0–15 in the status byte, and programs 1–128 as 0–127 in the data byte, under the MIDI
        /// standard. Notes and controller values are 0–127, with C4 = 60. The text says velocity
        /// defaults to 127 when left out and that MSC device 127 is the all-call ID. Another
        /// instance of the same program is reached on port 53000.
        /// </summary>
        public const string ShowControlHelp = "WHAT CUES CAN SEND   (each cue's editor → Show control tab; when the cue starts or when it stops, with an optional delay)\r\n\r\nOSC   /address  arg  arg …          numbers become int or float; \"quoted text\" (or a single word) is a string\r\n        /eos/cue/1/5/fire                       ETC Eos: fire cue 5 in list 1\r\n        /gma3/cmd \"Go+ Executor 201\"            grandMA3 command line\r\n        /composition/layers/1/clips/3/connect 1     Resolume clip\r\n        /cue/3/play                             another VellaVia (port 53000)\r\n\r\nMIDI  (ch = channel 1–16)\r\n        NOTE ch note [velocity]       note on   (note 0–127 or a name, C4 = 60;  velocity 127 if left out)\r\n        NOTEOFF ch note               note off\r\n        PC ch program                 program change, 1–128\r\n        CC ch controller value        control change, 0–127\r\n        MSC GO 5 [list]               MIDI Show Control: also STOP 5, RESUME 5, LOAD 5, FIRE macro, ALL_OFF, RESET\r\n                                      add dev=1 for a device ID (127 = all-call, the default), fmt=sound / lighting / all\r\n        HEX 90 3C 7F                  raw bytes, or a whole SysEx: HEX F0 … F7\r\n\r\nThe MIDI output can be the same one as MTC timecode output: they share it. STOP and PANIC cancel messages still\r\nwaiting on a delay. Problems show in the status bar and the log.";
        /// <summary>
        /// Private, so unlike the public help texts it can be read only inside SettingsForm. The
        /// tick and dash columns are padded with spaces and line up only in a monospaced font.
        /// </summary>
        private const string EditionTable = "                                             FREE     PRO      ULTIMATE\r\n  Cue list, quick hits, pages                ✓        ✓        ✓\r\n  Keyboard, MIDI, OSC triggers and control   ✓        ✓        ✓\r\n  OSC status output (Companion)              ✓        ✓        ✓\r\n  Trim, fades, loops, volume/pan keyframes   ✓        ✓        ✓\r\n  Timecode triggers (MTC / LTC)              –        ✓        ✓\r\n  Wall-clock triggers                        –        ✓        ✓\r\n  Art-Net DMX triggers, controls, monitor    –        ✓        ✓\r\n  Effects incl. pitch & speed render         –        ✓        ✓\r\n  Rehearsal mode (loop, ramp, speed, pitch)  –        ✓        ✓\r\n  Protected playback (survives a crash)      –        ✓        ✓\r\n  Render / Convert / Export                  –        ✓        ✓\r\n  YouTube cues, video import                 –        ✓        ✓\r\n  Show control out (cues send OSC/MIDI/DMX)  –        –        ✓\r\n  Timecode output (MTC / LTC)                –        –        ✓\r\n  Script View                                –        –        ✓\r\n  Main + backup computers, in sync           –        –        ✓\r\n  Cue pages, containers, Devamp, cue tools   –        –        ✓\r\n  Surround 5.1 / 7.1 / 7.2, panner           –        –        ✓\r\n  Multichannel files played as recorded      –        –        ✓\r\n\r\n  VellaVia Free is free forever. Shows open in every edition: features a copy doesn't have are skipped\r\n  when playing (e.g. effects, surround), and nothing in the show file is changed.\r\n\r\n  A Pro or Ultimate key can be active on two computers at a time. Deactivate one to move the license.";
        /// <summary>
        /// Being readonly, the tooltip must be created in a field initializer or in a constructor
        /// body. A method called from the constructor cannot assign it.
        /// </summary>
        private readonly System.Windows.Forms.ToolTip tipSettings;
        /// <summary>
        /// The same rule applies here: assignment is allowed only in an initializer or constructor
        /// body.
        /// </summary>
        private readonly SpeakerTest _speakerTest;
        /// <summary>
        /// The designer-style container is not readonly, so it can be created after construction
        /// begins. It stays null until then.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// The control fields from here on are internal and not readonly. Any type in the same
        /// assembly can read or replace them, and each is null until it is created.
        /// </summary>
        internal System.Windows.Forms.TabControl tabs;
        internal System.Windows.Forms.TabPage tabAudio;
        internal System.Windows.Forms.Label lblOutput;
        /// <summary>
        /// Main audio output picker. Its entries can include the placeholder texts above.
        /// </summary>
        internal System.Windows.Forms.ComboBox cboOutput;
        internal System.Windows.Forms.Label lblPreviewOut;
        /// <summary>
        /// Preview output picker; it can hold the same placeholder entries as cboOutput.
        /// </summary>
        internal System.Windows.Forms.ComboBox cboPreviewOut;
        internal System.Windows.Forms.Button btnRefreshAudio;
        internal System.Windows.Forms.Label lblAudioNote;
        internal System.Windows.Forms.Label lblLayout;
        /// <summary>
        /// Channel-layout picker. The OSC help text ties surround control to 5.1, 7.1 and 7.2
        /// layouts.
        /// </summary>
        internal System.Windows.Forms.ComboBox cboLayout;
        internal System.Windows.Forms.Label lblLayoutInfo;
        internal System.Windows.Forms.Button btnTestSpeakers;
        internal System.Windows.Forms.Label lblTestChannel;
        internal System.Windows.Forms.Label lblTestLevel;
        /// <summary>
        /// A TrackBar holds only whole-number values between its Minimum and Maximum. A finer level
        /// has to be scaled into that integer range.
        /// </summary>
        internal System.Windows.Forms.TrackBar trkTestLevel;
        internal System.Windows.Forms.Label lblTestLevelValue;
        /// <summary>
        /// A custom SpeakerMapView control; what it draws is defined by that type.
        /// </summary>
        internal SpeakerMapView speakerMap;
        internal System.Windows.Forms.TabPage tabKeys;
        internal System.Windows.Forms.GroupBox grpGo;
        /// <summary>
        /// Four separate GO key checkboxes. Checkboxes are independent, so any combination of them,
        /// including none, can be ticked at once.
        /// </summary>
        internal System.Windows.Forms.CheckBox chkGoSpace;
        internal System.Windows.Forms.CheckBox chkGoEnter;
        internal System.Windows.Forms.CheckBox chkGoNumEnter;
        internal System.Windows.Forms.CheckBox chkGoNumPlus;
        internal System.Windows.Forms.Label lblGoNote;
        internal System.Windows.Forms.GroupBox grpPause;
        /// <summary>
        /// A ComboBox: its selection is a single item, or none with SelectedIndex -1.
        /// </summary>
        internal System.Windows.Forms.ComboBox cboPauseKey;
        internal System.Windows.Forms.GroupBox grpPanic;
        internal System.Windows.Forms.Label lblPanic;
        /// <summary>
        /// NumericUpDown.Value is a decimal. The control clamps it to Minimum..Maximum, so a
        /// setting outside that range cannot be shown unchanged.
        /// </summary>
        internal System.Windows.Forms.NumericUpDown nudPanic;
        internal System.Windows.Forms.Label lblPanicUnit;
        internal System.Windows.Forms.Label lblFixedKeys;
        /// <summary>
        /// Independent of the GO checkboxes above.
        /// </summary>
        internal System.Windows.Forms.CheckBox chkDisableEsc;
        internal System.Windows.Forms.TabPage tabMidi;
        internal System.Windows.Forms.Label lblMidiIn;
        internal System.Windows.Forms.ComboBox cboMidiIn;
        internal System.Windows.Forms.Button btnRefreshMidi;
        internal System.Windows.Forms.Label lblMidiMonitorCaption;
        /// <summary>
        /// A Label used as a monitor shows only text assigned to it, with no scrolling or history
        /// of its own.
        /// </summary>
        internal System.Windows.Forms.Label lblMidiMonitor;
        internal System.Windows.Forms.TabPage tabTimecode;
        internal System.Windows.Forms.Label lblTcSource;
        /// <summary>
        /// Timecode source picker. It sits alongside separate MTC and LTC input pickers below.
        /// </summary>
        internal System.Windows.Forms.ComboBox cboTcSource;
        internal System.Windows.Forms.Label lblMtcIn;
        internal System.Windows.Forms.ComboBox cboMtcIn;
        internal System.Windows.Forms.Label lblLtcIn;
        internal System.Windows.Forms.ComboBox cboLtcIn;
        internal System.Windows.Forms.Label lblLtcChannel;
        /// <summary>
        /// Separate from cboLtcIn, so both a device and a channel on it can be chosen.
        /// </summary>
        internal System.Windows.Forms.ComboBox cboLtcChannel;
        internal System.Windows.Forms.Label lblLtcLevelCaption;
        /// <summary>
        /// ProgressBar.Value is an int and must lie within Minimum..Maximum. Setting it outside
        /// that range throws ArgumentOutOfRangeException, so a measured level has to be clamped
        /// before it is shown.
        /// </summary>
        internal System.Windows.Forms.ProgressBar pbLtcLevel;
        internal System.Windows.Forms.Label lblTcMonitorCaption;
        internal System.Windows.Forms.Label lblTcMonitor;
        internal System.Windows.Forms.Button btnRefreshTc;
        internal System.Windows.Forms.Label lblTcNote;
        internal System.Windows.Forms.TabPage tabOsc;
        internal System.Windows.Forms.CheckBox chkOscEnabled;
        internal System.Windows.Forms.Label lblOscPort;
        /// <summary>
        /// A UDP port is a 16-bit number from 0 to 65535, so the usable limits of this box lie
        /// within that span.
        /// </summary>
        internal System.Windows.Forms.NumericUpDown nudOscPort;
        internal System.Windows.Forms.Label lblOscBind;
        /// <summary>
        /// Listen-address picker. The AllAdapters and AllNetworkCards constants are candidate
        /// entries for lists like this.
        /// </summary>
        internal System.Windows.Forms.ComboBox cboOscBind;
        internal System.Windows.Forms.Label lblOscIps;
        internal System.Windows.Forms.Panel pnlOscConnect;
        /// <summary>
        /// A TextBox beside a copy button. TextBox text can be selected and copied, which a Label's
        /// text cannot.
        /// </summary>
        internal System.Windows.Forms.TextBox txtOscConnect;
        internal System.Windows.Forms.Button btnCopyOsc;
        internal System.Windows.Forms.Label lblOscMonitorCaption;
        internal System.Windows.Forms.Label lblOscMonitor;
        /// <summary>
        /// A TextBox rather than a Label, so the long OscHelp text can scroll and be selected when
        /// the box is multiline.
        /// </summary>
        internal System.Windows.Forms.TextBox txtOscHelp;
        internal System.Windows.Forms.TabPage tabOscOut;
        internal System.Windows.Forms.CheckBox chkOscOutEnabled;
        internal System.Windows.Forms.Label lblOscOutHost;
        internal System.Windows.Forms.TextBox txtOscOutHost;
        internal System.Windows.Forms.Label lblOscOutPort;
        /// <summary>
        /// Same 0–65535 UDP port range as nudOscPort.
        /// </summary>
        internal System.Windows.Forms.NumericUpDown nudOscOutPort;
        internal System.Windows.Forms.Label lblOscOutFormat;
        internal System.Windows.Forms.ComboBox cboOscOutFormat;
        internal System.Windows.Forms.Label lblOscOutPrefix;
        internal System.Windows.Forms.TextBox txtOscOutPrefix;
        internal System.Windows.Forms.Label lblOscOutRate;
        /// <summary>
        /// A decimal NumericUpDown, so a rate is held as a decimal and clamped to the box's limits.
        /// </summary>
        internal System.Windows.Forms.NumericUpDown nudOscOutRate;
        internal System.Windows.Forms.Button btnOscOutTest;
        internal System.Windows.Forms.Label lblOscOutStatus;
        /// <summary>
        /// A help TextBox for the OSC output tab, chosen for the same scrolling and selection
        /// reasons as txtOscHelp.
        /// </summary>
        internal System.Windows.Forms.TextBox txtOscOutHelp;
        internal System.Windows.Forms.TabPage tabDmx;
        internal System.Windows.Forms.CheckBox chkArtNetEnabled;
        internal System.Windows.Forms.Label lblArtNetBind;
        internal System.Windows.Forms.ComboBox cboArtNetBind;
        internal System.Windows.Forms.Label lblArtNetAddr;
        /// <summary>
        /// Art-Net splits its 15-bit port address into Net (7 bits, 0–127), Sub-Net (4 bits, 0–15)
        /// and Universe (4 bits, 0–15). These three boxes follow that split, as in the 0:0:0 form
        /// used in DmxHelp. For example, 0:1:2 is port address 0 × 256 + 1 × 16 + 2 = 18.
        /// </summary>
        internal System.Windows.Forms.NumericUpDown nudArtNetNet;
        internal System.Windows.Forms.NumericUpDown nudArtNetSubnet;
        internal System.Windows.Forms.NumericUpDown nudArtNetUniverse;
        /// <summary>
        /// Under the Art-Net standard the protocol's traffic uses UDP port 6454.
        /// </summary>
        internal System.Windows.Forms.Label lblArtNetPort;
        internal System.Windows.Forms.Button btnRefreshDmx;
        internal System.Windows.Forms.Label lblDmxControls;
        internal System.Windows.Forms.Label lblDmxMaster;
        /// <summary>
        /// A DMX universe has slots numbered 1–512, so a channel number for a control has to fall
        /// within that range.
        /// </summary>
        internal System.Windows.Forms.NumericUpDown nudDmxMaster;
        internal System.Windows.Forms.Label lblDmxMasterNow;
        internal System.Windows.Forms.Label lblDmxTransition;
        /// <summary>
        /// DmxHelp describes the mapping for the channel chosen here: 0–255 becomes 0–10 seconds.
        /// </summary>
        internal System.Windows.Forms.NumericUpDown nudDmxTransition;
        internal System.Windows.Forms.Label lblDmxTransitionNow;
        internal System.Windows.Forms.Label lblDmxMonitor;
        /// <summary>
        /// Checkbox placed among the DMX fields but named for OSC output; it is independent of
        /// chkOscOutEnabled.
        /// </summary>
        internal System.Windows.Forms.CheckBox chkOscOutLive;
        internal System.Windows.Forms.Label lblMonSubnet;
        internal NumberStrip stripSubnet;
        internal System.Windows.Forms.Label lblMonUniverse;
        internal NumberStrip stripUniverse;
        internal System.Windows.Forms.Label lblMonNet;
        /// <summary>
        /// The monitor's Net box mirrors the 0–127 Net part of an Art-Net address. Sub-Net and
        /// Universe use the NumberStrip controls above it.
        /// </summary>
        internal System.Windows.Forms.NumericUpDown nudMonNet;
        internal System.Windows.Forms.Button btnMonMine;
        internal System.Windows.Forms.Label lblMonSource;
        internal System.Windows.Forms.Label lblMonRate;
        internal System.Windows.Forms.Label lblMonHover;
        /// <summary>
        /// Custom grid and history controls; their drawing and input behaviour belong to the
        /// DmxGrid and DmxHistory types.
        /// </summary>
        internal DmxGrid gridDmx;
        internal System.Windows.Forms.Label lblMonHistory;
        internal DmxHistory histDmx;
        internal System.Windows.Forms.TabPage tabYouTube;
        internal System.Windows.Forms.Label lblYtHeader;
        internal System.Windows.Forms.Label lblYtStatus;
        internal System.Windows.Forms.Button btnYtAccount;
        internal System.Windows.Forms.Button btnYtShowPlayer;
        internal System.Windows.Forms.CheckBox chkYtOnTop;
        /// <summary>
        /// Multiline help box in the same style as txtOscHelp, meant for the YouTubeHelp text.
        /// </summary>
        internal System.Windows.Forms.TextBox txtYtHelp;
        internal System.Windows.Forms.Label lblVideoHeader;
        internal System.Windows.Forms.Label lblFfmpeg;
        internal System.Windows.Forms.TextBox txtFfmpeg;
        internal System.Windows.Forms.Button btnFfmpegBrowse;
        internal System.Windows.Forms.Label lblFfmpegStatus;
        /// <summary>
        /// A file dialog returns a path only when ShowDialog reports OK. A cancelled dialog leaves
        /// FileName as it was.
        /// </summary>
        internal System.Windows.Forms.OpenFileDialog dlgFfmpeg;
        internal System.Windows.Forms.Label lblDmxDim;
        /// <summary>
        /// DmxHelp gives this channel's rule: 50% (128) or more means dimmed, and below that means
        /// not dimmed.
        /// </summary>
        internal System.Windows.Forms.NumericUpDown nudDmxDim;
        internal System.Windows.Forms.Label lblDmxDimNow;
        internal System.Windows.Forms.Label lblMediaFolder;
        internal System.Windows.Forms.TextBox txtMediaFolder;
        internal System.Windows.Forms.Button btnMediaFolderBrowse;
        internal System.Windows.Forms.Label lblMediaFolderNote;
        /// <summary>
        /// Like the file dialog, a cancelled folder dialog leaves SelectedPath unchanged.
        /// </summary>
        internal System.Windows.Forms.FolderBrowserDialog dlgMediaFolder;
        internal System.Windows.Forms.Label lblProblems;
        internal System.Windows.Forms.Label lblAbout;
        internal System.Windows.Forms.Button btnOK;
        internal System.Windows.Forms.Button btnCancel;
        /// <summary>
        /// A Windows Forms Timer raises Tick on the UI thread. Its handler can update controls
        /// directly, but a slow handler holds up the whole window.
        /// </summary>
        internal System.Windows.Forms.Timer tmrMeter;
        internal System.Windows.Forms.TabPage _enginePage;
        internal System.Windows.Forms.Label engLblHead;
        internal System.Windows.Forms.Label engLblDriver;
        /// <summary>
        /// Driver and device are two separate pickers, so the device list can differ for each
        /// driver choice.
        /// </summary>
        internal System.Windows.Forms.ComboBox engCboDriver;
        internal System.Windows.Forms.Label engLblDevice;
        internal System.Windows.Forms.ComboBox engCboDevice;
        internal System.Windows.Forms.Label engLblBuffer;
        /// <summary>
        /// A decimal NumericUpDown; a buffer size read from it has to be converted to an integer
        /// type before use.
        /// </summary>
        internal System.Windows.Forms.NumericUpDown engNudBuffer;
        internal System.Windows.Forms.Label engLblBufferNote;
        internal System.Windows.Forms.Button engBtnAsio;
        internal System.Windows.Forms.Label engLblNote;
        internal System.Windows.Forms.Label engLblNowCaption;
        internal System.Windows.Forms.Label engLblNow;
        internal System.Windows.Forms.Label engLblRecover;
        /// <summary>
        /// A LinkLabel raises LinkClicked for the click. What opens is set by that event's handler,
        /// not by the text shown.
        /// </summary>
        internal System.Windows.Forms.LinkLabel engLnkLog;
        internal System.Windows.Forms.Button engBtnCleanLogs;
        internal System.Windows.Forms.Label engLblLogStats;
        internal System.Windows.Forms.TabPage _defPage;
        internal System.Windows.Forms.Label defLblHead;
        internal System.Windows.Forms.Label defLblNote;
        internal System.Windows.Forms.Label defLblMode;
        /// <summary>
        /// Default-mode picker, with a loop count box beside it in defNudLoop.
        /// </summary>
        internal System.Windows.Forms.ComboBox defCboMode;
        internal System.Windows.Forms.NumericUpDown defNudLoop;
        internal System.Windows.Forms.Label defLblTimes;
        internal System.Windows.Forms.Label defLblLoopNote;
        internal System.Windows.Forms.Label defLblVolume;
        /// <summary>
        /// A decimal box, so a default volume entered here keeps its fraction until it is converted
        /// elsewhere.
        /// </summary>
        internal System.Windows.Forms.NumericUpDown defNudVolume;
        internal System.Windows.Forms.Label defLblFadeIn;
        internal System.Windows.Forms.NumericUpDown defNudFadeIn;
        internal System.Windows.Forms.Label defLblFadeOut;
        internal System.Windows.Forms.NumericUpDown defNudFadeOut;
        internal System.Windows.Forms.Label defLblPostWait;
        internal System.Windows.Forms.NumericUpDown defNudPostWait;
        internal System.Windows.Forms.Label defLblGoLock;
        /// <summary>
        /// Another decimal box with its own Minimum..Maximum clamp.
        /// </summary>
        internal System.Windows.Forms.NumericUpDown defNudGoLock;
        internal System.Windows.Forms.Label defLblBehavior;
        internal System.Windows.Forms.CheckBox defChkStopAll;
        internal System.Windows.Forms.CheckBox defChkStopPrevious;
        internal System.Windows.Forms.CheckBox defChkStartNext;
        internal System.Windows.Forms.CheckBox defChkDuck;
        /// <summary>
        /// Ducking amount box next to a percent label, so its value is read as a percentage.
        /// </summary>
        internal System.Windows.Forms.NumericUpDown defNudDuck;
        internal System.Windows.Forms.Label defLblPercent;
        internal System.Windows.Forms.CheckBox defChkDuckHits;
        internal System.Windows.Forms.Label defLblTriggers;
        internal System.Windows.Forms.CheckBox defChkMidi;
        internal System.Windows.Forms.Label defLblFirstNote;
        /// <summary>
        /// MIDI note numbers run 0–127. A first note near the top leaves room for only a few notes
        /// before 127.
        /// </summary>
        internal System.Windows.Forms.NumericUpDown defNudMidiStart;
        internal System.Windows.Forms.Label defLblMidiChannel;
        /// <summary>
        /// MIDI channels are shown 1–16 and go out on the wire as 0–15.
        /// </summary>
        internal System.Windows.Forms.NumericUpDown defNudMidiChannel;
        internal System.Windows.Forms.Label defLblMidiAction;
        internal System.Windows.Forms.ComboBox defCboMidiAction;
        internal System.Windows.Forms.CheckBox defChkDmx;
        internal System.Windows.Forms.Label defLblFirstChannel;
        /// <summary>
        /// DMX slots run 1–512 in a universe. A first channel near 512 leaves room for only a few
        /// following channels.
        /// </summary>
        internal System.Windows.Forms.NumericUpDown defNudDmxStart;
        internal System.Windows.Forms.Label defLblDmxAction;
        internal System.Windows.Forms.ComboBox defCboDmxAction;
        internal System.Windows.Forms.Label defLblTrigNote;
        internal System.Windows.Forms.Label defLblQuickHits;
        internal System.Windows.Forms.CheckBox defChkHitDefaults;
        internal System.Windows.Forms.Label defLblHitClick;
        internal System.Windows.Forms.ComboBox defCboHitClick;
        internal System.Windows.Forms.Label defLblCueList;
        internal System.Windows.Forms.CheckBox defChkWaves;
        internal System.Windows.Forms.Label defLblWavesNote;
        internal System.Windows.Forms.TabPage _accPage;
        internal System.Windows.Forms.Label accLblLevelHead;
        internal System.Windows.Forms.Label accLblLevelText;
        /// <summary>
        /// A single button in the access section, separate from the password and PIN set/remove
        /// pairs below.
        /// </summary>
        internal System.Windows.Forms.Button accBtnLock;
        internal System.Windows.Forms.Label accLblPassHead;
        internal System.Windows.Forms.Label _lblAccPassword;
        /// <summary>
        /// Set and remove come as a pair, so the two actions can be wired and enabled separately.
        /// </summary>
        internal System.Windows.Forms.Button _btnAccSetPassword;
        internal System.Windows.Forms.Button _btnAccRemovePassword;
        internal System.Windows.Forms.Label accLblNote;
        internal System.Windows.Forms.Label accLblLockHead;
        internal System.Windows.Forms.Label _lblLockPin;
        internal System.Windows.Forms.Button _btnLockSetPin;
        internal System.Windows.Forms.Button _btnLockRemovePin;
        /// <summary>
        /// A checkbox independent of the PIN buttons.
        /// </summary>
        internal System.Windows.Forms.CheckBox accChkLockRemote;
        internal System.Windows.Forms.Label accLblLockNote;
        internal System.Windows.Forms.TabPage _mailPage;
        internal System.Windows.Forms.Label emlLblHead;
        internal System.Windows.Forms.Label emlLblIntro;
        internal System.Windows.Forms.Label emlLblProvider;
        /// <summary>
        /// Provider preset picker placed ahead of the host, port and SSL fields it sits beside.
        /// </summary>
        internal System.Windows.Forms.ComboBox emlCboPreset;
        internal System.Windows.Forms.Label emlLblHost;
        internal System.Windows.Forms.TextBox emlTxtHost;
        internal System.Windows.Forms.Label emlLblPort;
        /// <summary>
        /// Another 0–65535 port box, this one for the mail server.
        /// </summary>
        internal System.Windows.Forms.NumericUpDown emlNudPort;
        /// <summary>
        /// A CheckBox gives only on or off, so there is no third option here for the connection
        /// type.
        /// </summary>
        internal System.Windows.Forms.CheckBox emlChkSsl;
        internal System.Windows.Forms.Label emlLblUser;
        internal System.Windows.Forms.TextBox emlTxtUser;
        internal System.Windows.Forms.Label emlLblPassword;
        /// <summary>
        /// A plain TextBox: it masks input only if PasswordChar or UseSystemPasswordChar is set on
        /// it.
        /// </summary>
        internal System.Windows.Forms.TextBox emlTxtPassword;
        internal System.Windows.Forms.Label emlLblFrom;
        internal System.Windows.Forms.TextBox emlTxtFrom;
        internal System.Windows.Forms.Label emlLblTo;
        internal System.Windows.Forms.TextBox emlTxtTo;
        internal System.Windows.Forms.Label emlLblToNote;
        internal System.Windows.Forms.Button _btnMailTest;
        internal System.Windows.Forms.Label _lblMailNote;
        internal System.Windows.Forms.TabPage _remotePage;
        internal System.Windows.Forms.Label remLblHead;
        internal System.Windows.Forms.Label remLblIntro;
        internal System.Windows.Forms.CheckBox remChkOn;
        internal System.Windows.Forms.Label remLblPort;
        /// <summary>
        /// A 0–65535 port box for the remote page.
        /// </summary>
        internal System.Windows.Forms.NumericUpDown remNudPort;
        internal System.Windows.Forms.Label remLblPin;
        internal System.Windows.Forms.TextBox remTxtPin;
        /// <summary>
        /// Sits beside the PIN text box it relates to.
        /// </summary>
        internal System.Windows.Forms.Button remBtnNewPin;
        internal System.Windows.Forms.Label remLblPinNote;
        internal System.Windows.Forms.Label remLblOpen;
        internal System.Windows.Forms.Label _lblRemoteUrls;
        /// <summary>
        /// As with engLnkLog, where this goes is set by its LinkClicked handler.
        /// </summary>
        internal System.Windows.Forms.LinkLabel remLnkTest;
        internal System.Windows.Forms.TabPage _scoPage;
        internal System.Windows.Forms.Label scoLblHead;
        internal System.Windows.Forms.Label scoLblIntro;
        internal System.Windows.Forms.Label scoLblDest;
        internal System.Windows.Forms.DataGridViewTextBoxColumn scoColName;
        internal System.Windows.Forms.DataGridViewTextBoxColumn scoColHost;
        /// <summary>
        /// DataGridViewTextBoxColumn cells hold arbitrary text. A port typed here arrives as a
        /// string or object and has to be parsed and range-checked before use.
        /// </summary>
        internal System.Windows.Forms.DataGridViewTextBoxColumn scoColPort;
        /// <summary>
        /// The grid's rows can include the new-row placeholder when adding rows is allowed. Code
        /// reading rows has to skip IsNewRow.
        /// </summary>
        internal System.Windows.Forms.DataGridView scoGrid;
        internal System.Windows.Forms.Button scoBtnTestOsc;
        internal System.Windows.Forms.Label scoLblOscNote;
        internal System.Windows.Forms.Label scoLblMidi;
        internal System.Windows.Forms.ComboBox scoCboMidi;
        internal System.Windows.Forms.Button scoBtnTestMidi;
        internal System.Windows.Forms.Label scoLblTest;
        /// <summary>
        /// Multiline help box in the same style as the others, intended for ShowControlHelp.
        /// </summary>
        internal System.Windows.Forms.TextBox scoTxtHelp;
        internal System.Windows.Forms.TabPage _toolsPage;
        internal System.Windows.Forms.Label tlsLblHead;
        internal System.Windows.Forms.Label tlsLblExportHead;
        internal System.Windows.Forms.Label tlsLblExportText;
        internal System.Windows.Forms.Button tlsBtnExport;
        internal System.Windows.Forms.Button tlsBtnImport;
        internal System.Windows.Forms.Label tlsLblSel;
        internal System.Windows.Forms.Label tlsLblMatchHead;
        internal System.Windows.Forms.Label tlsLblMatchText;
        internal System.Windows.Forms.Label tlsLblTarget;
        internal System.Windows.Forms.NumericUpDown tlsNudTarget;
        /// <summary>
        /// dBFS is measured against digital full scale, so 0 is the ceiling and target levels below
        /// it are negative.
        /// </summary>
        internal System.Windows.Forms.Label tlsLblDbfs;
        /// <summary>
        /// Two radio buttons that pick whether the run covers all cues or the selection. Windows
        /// Forms unchecks the other automatically only when both share the same parent container.
        /// </summary>
        internal System.Windows.Forms.RadioButton tlsRbAll;
        internal System.Windows.Forms.RadioButton tlsRbSel;
        internal System.Windows.Forms.Button tlsBtnRun;
        internal System.Windows.Forms.Button tlsBtnUndo;
        internal System.Windows.Forms.Label tlsLblProgress;
        internal System.Windows.Forms.ColumnHeader tlsColNum;
        internal System.Windows.Forms.ColumnHeader tlsColCue;
        internal System.Windows.Forms.ColumnHeader tlsColPeak;
        internal System.Windows.Forms.ColumnHeader tlsColBefore;
        internal System.Windows.Forms.ColumnHeader tlsColNow;
        internal System.Windows.Forms.ColumnHeader tlsColNote;
        /// <summary>
        /// A ListView shows its columns in the order the ColumnHeader objects are added. Subitem
        /// indexes must follow that order.
        /// </summary>
        internal System.Windows.Forms.ListView tlsList;
        internal System.Windows.Forms.TabPage _licPage;
        internal System.Windows.Forms.Label _lblLicEdition;
        internal System.Windows.Forms.Label _lblLicDetail;
        internal System.Windows.Forms.Label licLblKey;
        internal System.Windows.Forms.TextBox _txtLicKey;
        internal System.Windows.Forms.Button licBtnActivate;
        internal System.Windows.Forms.Button licBtnRemove;
        /// <summary>
        /// A TextBox for the EditionTable text, which lines up only in a monospaced font.
        /// </summary>
        internal System.Windows.Forms.TextBox licTxtTable;
        internal System.Windows.Forms.Label tcoLblInHead;
        internal System.Windows.Forms.Label tcoLblOutHead;
        internal System.Windows.Forms.Label tcoLblMode;
        /// <summary>
        /// Timecode output mode picker at the head of the output fields that follow.
        /// </summary>
        internal System.Windows.Forms.ComboBox tcoCboMode;
        internal System.Windows.Forms.Label tcoLblRate;
        internal System.Windows.Forms.ComboBox tcoCboRate;
        internal System.Windows.Forms.Label tcoLblMidi;
        internal System.Windows.Forms.ComboBox tcoCboMidi;
        internal System.Windows.Forms.Label tcoLblLtc;
        internal System.Windows.Forms.ComboBox tcoCboLtc;
        internal System.Windows.Forms.Label tcoLblLtcChannel;
        /// <summary>
        /// A decimal NumericUpDown; a channel number read from it has to be converted to an
        /// integer.
        /// </summary>
        internal System.Windows.Forms.NumericUpDown tcoNudLtcChannel;
        internal System.Windows.Forms.Label tcoLblLevel;
        internal System.Windows.Forms.NumericUpDown tcoNudLtcLevel;
        internal System.Windows.Forms.Label tcoLblLevelNote;
        internal System.Windows.Forms.Label tcoLblOffset;
        /// <summary>
        /// A decimal box shown with a milliseconds-early label, so its value is read in
        /// milliseconds.
        /// </summary>
        internal System.Windows.Forms.NumericUpDown tcoNudOffset;
        internal System.Windows.Forms.Label tcoLblMsEarly;
        internal System.Windows.Forms.Button tcoBtnSuggest;
        internal System.Windows.Forms.Label tcoLblOffsetHint;
        internal System.Windows.Forms.CheckBox tcoChkFollow;
        internal System.Windows.Forms.Label tcoLblRemote;
        internal System.Windows.Forms.Label tcoLblStartNote;
        /// <summary>
        /// Start and stop note boxes; MIDI notes are limited to 0–127.
        /// </summary>
        internal System.Windows.Forms.NumericUpDown tcoNudStartNote;
        internal System.Windows.Forms.Label tcoLblStopNote;
        internal System.Windows.Forms.NumericUpDown tcoNudStopNote;
        internal System.Windows.Forms.Label tcoLblNoteHint;
        internal System.Windows.Forms.Label tcoLblDmx;
        /// <summary>
        /// A DMX slot box, so its useful range is the 1–512 slots of a universe.
        /// </summary>
        internal System.Windows.Forms.NumericUpDown tcoNudDmx;
        internal System.Windows.Forms.Label tcoLblDmxHint;
        internal System.Windows.Forms.Label tcoLblOscNote;
        internal System.Windows.Forms.Label tcoLblLoopNote;
        internal System.Windows.Forms.Button tcoBtnStart;
        internal System.Windows.Forms.Button tcoBtnStop;
        /// <summary>
        /// The OSC help text gives HH:MM:SS:FF as the format for locating timecode. Text typed here
        /// has to be parsed and validated before it is used.
        /// </summary>
        internal System.Windows.Forms.TextBox tcoTxtLocate;
        internal System.Windows.Forms.Button tcoBtnLocate;
        internal System.Windows.Forms.Label tcoLblNow;
        /// <summary>
        /// Private-style naming but internal access like the other control fields.
        /// </summary>
        internal System.Windows.Forms.CheckBox _chkDisableMute;
        internal System.Windows.Forms.LinkLabel dmxLnkHelp;
        internal System.Windows.Forms.Label dmxLblMonHead;
        /// <summary>
        /// An Apply button alongside OK and Cancel.
        /// </summary>
        internal System.Windows.Forms.Button btnApply;
        internal System.Windows.Forms.Label scoLblDmxHead;
        internal System.Windows.Forms.CheckBox scoChkDmxOut;
        internal System.Windows.Forms.Label scoLblDmxHost;
        internal System.Windows.Forms.TextBox scoTxtDmxHost;
        internal System.Windows.Forms.Label scoLblDmxUniverse;
        /// <summary>
        /// Show-control DMX output uses the same Art-Net Net (0–127), Sub-Net (0–15) and Universe
        /// (0–15) split as the input boxes above.
        /// </summary>
        internal System.Windows.Forms.NumericUpDown scoNudDmxNet;
        internal System.Windows.Forms.NumericUpDown scoNudDmxSubnet;
        internal System.Windows.Forms.NumericUpDown scoNudDmxUniverse;
        internal System.Windows.Forms.Label scoLblDmxUniverseHint;
        internal System.Windows.Forms.Label scoLblDmxNote;
        internal System.Windows.Forms.Label licLblActivation;
        /// <summary>
        /// Offline activation button, separate from licBtnActivate above.
        /// </summary>
        internal System.Windows.Forms.Button licBtnOffline;
        internal System.Windows.Forms.LinkLabel licLnkManage;
        internal System.Windows.Forms.Button licBtnUpgrade;
        internal System.Windows.Forms.Label licLblUpdates;
        internal System.Windows.Forms.Button licBtnCheckUpdates;
        /// <summary>
        /// A checkbox independent of the check-now button beside it.
        /// </summary>
        internal System.Windows.Forms.CheckBox licChkUpdates;
    }
}
