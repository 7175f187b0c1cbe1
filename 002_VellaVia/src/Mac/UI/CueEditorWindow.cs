/*
 * Declares the state behind a window for editing a cue: controls for playback, trim, level,
 * triggers, sends, DMX, keyframes, effects and routing, plus two CueItem references, preview state
 * and bool flags that other parts of the class set. Nearly every field is readonly, so those
 * references are fixed once construction assigns them, while the preview engine, preview cue,
 * timer, convert and render buttons and the flags can change later. The host supplies behaviour
 * through three delegate properties for testing sends, testing DMX and exporting, and reads Saved
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using VellaVia.Mac.Platform;

namespace VellaVia.Mac.UI;

/// <summary>
/// Edits a cue's properties.
/// </summary>
public sealed partial class CueEditorWindow : Window
{
    /// <summary>
    /// Both CueItem fields are readonly, so each keeps the same object reference for the window's
    /// lifetime, though the objects' own members may still change.
    /// </summary>
    private readonly CueItem _cue;
    private readonly CueItem _work;
    private readonly bool _isHit;
    private readonly TextBox _name;
    private readonly TextBlock _file;
    private readonly ComboBox _mode;
    private readonly NumericUpDown _loops;
    private readonly NumericUpDown _in;
    private readonly NumericUpDown _out;
    private readonly NumericUpDown _fadeIn;
    private readonly NumericUpDown _fadeOut;
    private readonly NumericUpDown _volume;
    private readonly NumericUpDown _pan;
    private readonly NumericUpDown _postWait;
    private readonly TextBlock _postWaitHint;
    private readonly NumericUpDown _goLock;
    private readonly NumericUpDown _emptyLen;
    private readonly CheckBox _stopAll;
    private readonly CheckBox _stopPrev;
    private readonly CheckBox _startNext;
    private readonly NumericUpDown _startNextDelay;
    private readonly CheckBox _duck;
    private readonly NumericUpDown _duckPct;
    private readonly CheckBox _duckHits;
    private readonly TextBox _notes;
    private readonly CheckBox _disabled;
    private readonly TextBlock _length;
    private readonly NumericUpDown _hitW;
    private readonly NumericUpDown _hitH;
    private readonly TrimWaveform _wave;
    /// <summary>
    /// Unlike the control fields, this flag is writable, so whether preview is allowed can change
    /// while the window is open.
    /// </summary>
    private bool _canPreview;
    private readonly Button _btnPreview;
    private readonly MasterBus _master;
    /// <summary>
    /// The preview engine, the cue it plays and its timer are not readonly, so each can be created,
    /// replaced or set back to null after construction.
    /// </summary>
    private AudioEngine _preview;
    private CueItem _previewCue;
    private DispatcherTimer _previewTick;
    private double _cursorSec;
    private bool _syncingTrim;

    // Triggers
    private readonly CheckBox _trKey;
    private readonly Button _trKeySet;
    private readonly ComboBox _trKeyAction;
    private readonly CheckBox _trMidi;
    private readonly NumericUpDown _trMidiNote;
    private readonly NumericUpDown _trMidiCh;
    private readonly ComboBox _trMidiAction;
    private readonly CheckBox _trOsc;
    private readonly TextBox _trOscAddress;
    private readonly ComboBox _trOscAction;
    private readonly CheckBox _trDmx;
    private readonly NumericUpDown _trDmxCh;
    private readonly ComboBox _trDmxAction;
    private readonly CheckBox _trDmxRelease;
    private readonly CheckBox _trTc;
    private readonly TextBox _trTcText;
    private readonly ComboBox _trTcAction;
    private readonly CheckBox _trClock;
    private readonly TextBox _trClockText;
    private readonly ComboBox _trClockAction;
    private readonly CheckBox _trTcLoop;
    private readonly CheckBox _tcOutOn;
    private readonly TextBox _tcOutStart;
    private readonly TextBox _tcOutEnd;
    /// <summary>
    /// The chosen key code and the waiting flag stay writable so they can change after the window
    /// is built.
    /// </summary>
    private KeyCode _trKeyCode;
    private bool _waitingForKey;

    private readonly StackPanel _sendRows;
    private readonly List<SendRow> _sends;
    private readonly List<DmxRow> _dmx;
    private readonly TextBlock _fileInfo;
    private readonly Slider _volSlider;
    private readonly Slider _panSlider;
    private readonly TextBlock _volText;
    private readonly TextBlock _panText;
    private bool _levelSyncing;

    private const int WhenKeyframe = 2;
    private const string DefaultMidiOut = "(default output)";

    // Keyframes
    private readonly CheckBox _volKeysOn;
    private readonly CheckBox _panKeysOn;
    private readonly StackPanel _volKeyRows;
    private readonly StackPanel _panKeyRows;
    /// <summary>
    /// Each entry keeps a keyframe's time and value inputs together with the Control named row, so
    /// all three can be found from a single list item.
    /// </summary>
    private readonly List<(NumericUpDown t, NumericUpDown val, Control row)> _volKeys;
    private readonly List<(NumericUpDown t, NumericUpDown val, Control row)> _panKeys;
    private const int MostKeyRows = 30;
    private bool _volKeysKept;
    private bool _panKeysKept;

    private readonly List<Button> _waveModes;
    private readonly TextBlock _waveHint;

    private const string ConvertText = "⇄   Convert to   ▾";
    private const string RenderText = "⤓   Render   ▾";
    /// <summary>
    /// These two buttons are left writable, unlike the other controls, so they can be assigned
    /// after the readonly fields are set.
    /// </summary>
    private Button _btnRender;
    private Button _btnConvert;
    private bool _rendering;
    private readonly List<Button> _keyAddButtons;

    // Effects
    private readonly StackPanel _effectButtons;
    private readonly StackPanel _effectPanel;
    private readonly CheckBox _bypassAll;
    private int _effectIndex;
    private bool _marksHooked;

    // Routing
    private readonly ComboBox _routeMode;
    private readonly ComboBox _routeChannel;
    private readonly SurroundPad _pad;
    private readonly Slider _routeWidth;
    private readonly Slider _routeLfe;
    private readonly CheckBox _routeCenter;
    private readonly StackPanel _pannerPanel;
    private bool _routeLoading;

    /// <summary>
    /// Like the other two delegate properties, this one stays null until the host assigns it, so
    /// any caller must check for null before invoking it.
    /// </summary>
    public Func<CueSend, string> TestSend { get; set; }
    /// <summary>Sends the cue's DMX levels to the interface right now,
    /// answering with a line for the status row.</summary>
    public Func<CueDmx, string> TestDmx { get; set; }
    /// <summary>
    /// The delegate returns a Task, so the host's export can run asynchronously; it receives a
    /// window, the cue, a MacExportFormat and a bool flag.
    /// </summary>
    public Func<Window, CueItem, MacExportFormat, bool, Task> Export { get; set; }

    /// <summary>
    /// Outside code can read this but not set it, and it stays false until this class sets it.
    /// </summary>
    public bool Saved { get; private set; }
}
