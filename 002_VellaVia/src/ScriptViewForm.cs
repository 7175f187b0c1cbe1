/*
 * Shows the show's script in an embedded WebView2 browser on one side and a WinForms copy of the
 * stage console on the other. The browser loads a local viewer page and talks to it through JSON
 * messages. A 100 ms timer polls IStageConsole to refresh the console widgets. Once the viewer has
 * posted "ready", the same tick also pushes the cue list and the playhead state, each only when
 * its signature string changes. Messages coming back from the viewer fire cues, save marks,
 * forward keys, open menus and complete pending print and call-sheet requests. Note sets are
 * per-script mark files handled through ScriptMarks; one set is the master, and only a designer
 * may edit it. Closing the window normally only hides it, and CloseForGood is needed to close it
 * for real.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Text.Json;
using System.Text.Json.Nodes;

using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace VellaVia;

/// <summary>Script View: the script on one side (PDF / picture / text / web page), the whole
/// console on the other.</summary>
public class ScriptViewForm : Form
{
    /// <summary>
    /// Host name used both for the folder mapping in InitBrowser and for the address it navigates
    /// to, so the two must stay the same.
    /// </summary>
    private const string ViewerHost = "script.vellavia.local";
    /// <summary>
    /// Sent as lockedReason in every set-info message, for the viewer to show when the current set
    /// is the master and the user is not a designer.
    /// </summary>
    private const string MasterLockedText = "These are the show's master notes: only a designer can change them. Choose or create your own set (🖊 Notes ▾) to add notes and cue buttons.";

    /// <summary>
    /// Every read of show state and every command from this window goes through this console.
    /// </summary>
    private readonly IStageConsole _console;
    /// <summary>
    /// Sits between script and console; PlaceSides docks it to the same side as the console panel.
    /// </summary>
    private readonly System.Windows.Forms.Splitter _splitter = new();
    /// <summary>
    /// Unusable until InitBrowser has awaited its core; the viewer page is loaded into it.
    /// </summary>
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 _web = new();
    /// <summary>
    /// Holds every console widget built in BuildConsole.
    /// </summary>
    private readonly Panel _side = new();
    /// <summary>
    /// Drives Tick every 100 ms while the window is shown; HideToMain and a real close stop it,
    /// ShowAgain restarts it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 100 };
    /// <summary>
    /// _webReady becomes true once the core is up and the folder is mapped; _viewerReady becomes
    /// true only when the page posts "ready". PostToViewer needs both.
    /// </summary>
    private bool _webReady, _viewerReady;
    /// <summary>
    /// Last cue and hit signature sent to the viewer; setting it to "" forces the next Tick to send
    /// the lists again.
    /// </summary>
    private string _cueSignature = "";
    /// <summary>
    /// Last next/playing/paused signature sent; reset to "" in the same cases as _cueSignature.
    /// </summary>
    private string _stateSignature = "";
    /// <summary>
    /// Set only by CloseForGood, so that OnFormClosing lets the window really close instead of
    /// hiding it.
    /// </summary>
    private bool _closingForGood;

    // ---- console widgets ----
    private Panel _hitsPanel = null!;
    /// <summary>
    /// Shown and hidden together with _hitsPanel in Tick.
    /// </summary>
    private Splitter _hitsSplitter = null!;
    /// <summary>
    /// Hidden until ShowScriptMenu finds a script path whose file no longer exists.
    /// </summary>
    private ToolStripMenuItem _relinkItem = null!;
    private readonly Label lblShow = new();
    private readonly Label lblClock = new();
    private readonly Button btnSwap = new();
    /// <summary>
    /// Time of the last accepted swap click, used by the 400 ms guard in the swap handler.
    /// </summary>
    private DateTime _lastSwap = DateTime.MinValue;
    /// <summary>
    /// Cue id of the row whose menu is open; every cmsCue item acts on this id.
    /// </summary>
    private string _menuCueId = "";
    private readonly Button btnExit = new();
    private readonly Label lblTimer = new();
    private readonly Label lblTimerCaption = new();
    private readonly Button btnTimerToggle = new();
    private readonly Button btnTimerLap = new();
    private readonly Button btnTimerEnd = new();
    private readonly Button btnTimerReset = new();

    /// <summary>The show timer's font size, kept so the tick can tell when the timer's layout
    /// has to be redone without measuring 10 times a second.</summary>
    private float _timerFontPt = TimerFontMax;

    // The show timer is the biggest element of the panel; this is its largest size.
    private const float TimerFontMax = 20f;
    /// <summary>
    /// Makes InitBrowser run once, whether LoadInBackground or OnShown calls it first.
    /// </summary>
    private bool _browserStarted;

    // ---- call sheet ----
    private Action<int, int>? _callSheetProgress;

    /// <summary>
    /// Non-null while a call sheet is outstanding; it is cleared before it is invoked, so it runs
    /// at most once.
    /// </summary>
    private Action<JsonElement>? _callSheetDone;
    /// <summary>
    /// Enabled in ShowScriptMenu only when a script has been sent to the viewer.
    /// </summary>
    private ToolStripMenuItem _callSheetItem = null!;
    /// <summary>
    /// False means the request is waiting and ResumeRequests posts it on the next "ready"; true
    /// means the viewer already has it.
    /// </summary>
    private bool _callSheetSent;

    // ---- printing the script ----
    private JsonObject? _printRequest;
    /// <summary>
    /// Receives the page images and an error text, or null on success; it runs either from
    /// "printDone" or with an error from ResumeRequests.
    /// </summary>
    private Action<List<byte[]>, string?>? _printDone;
    /// <summary>
    /// Collects page images from "printPage" messages in the order they arrive.
    /// </summary>
    private List<byte[]>? _printPages;
    /// <summary>
    /// True from the save dialog's OK until the print callback has run; it blocks a second print
    /// and greys the print menu.
    /// </summary>
    private bool _printing;
    /// <summary>
    /// Same meaning as _callSheetSent, but for the print request.
    /// </summary>
    private bool _printSent;

    /// <summary>
    /// Copy of the viewer's auto-scroll switch, kept up to date by "scrollState"; the faster and
    /// slower keys only work while it is true.
    /// </summary>
    private bool _autoScrollOn;

    private readonly Label lblNext = new();
    private readonly Label lblNow = new();
    private readonly CueStrip cueList = new();
    private readonly HitPad hitsPad = new();
    private readonly Button btnGo = new();
    private readonly Button btnPause = new();
    private readonly Button btnStop = new();
    private readonly Button btnPanic = new();
    private readonly Button btnDim = new();
    private readonly Button btnMute = new();
    private readonly TrackBar trkMaster = new();
    private readonly Label lblMaster = new();
    private readonly TrackBar trkXfade = new();
    private readonly Label lblXfade = new();
    private readonly LevelMeter meter = new();
    /// <summary>
    /// Opened from a cue row's menu request; its items act on _menuCueId.
    /// </summary>
    private readonly ContextMenuStrip cmsCue = new();
    /// <summary>
    /// Built once in BuildConsole; ShowScriptMenu relies on the order of its items.
    /// </summary>
    private readonly ContextMenuStrip cmsScript = new();
    /// <summary>
    /// Rebuilt from scratch each time ShowSetMenu opens it.
    /// </summary>
    private readonly ContextMenuStrip cmsSets = new();
    private readonly ToolTip tip = new();
    /// <summary>
    /// When each menu last closed, so that the click that closed a menu does not open it again at
    /// once.
    /// </summary>
    private DateTime _scriptMenuClosedAt = DateTime.MinValue;
    private DateTime _setMenuClosedAt = DateTime.MinValue;

    private static readonly Color PanelBack = Color.FromArgb(30, 30, 36);
    private static readonly Color Light = Color.FromArgb(236, 236, 242);
    private static readonly Color DimText = Color.FromArgb(140, 140, 152);
    private static readonly Color Amber = Color.FromArgb(255, 178, 60);
    /// <summary>
    /// Shared by every key hint drawn in TransportButton_Paint.
    /// </summary>
    private static readonly Font KeyHintFont = new("Segoe UI", 7f);
    /// <summary>
    /// Which mute tooltip is showing; Tick only replaces the tooltip when this flips.
    /// </summary>
    private bool _muteShownOff;

    /// <summary>
    /// Raised by HideToMain just before the window hides.
    /// </summary>
    public event EventHandler? Exited;

    /// <summary>
    /// Builds both sides and docks them. The browser itself starts later, in InitBrowser.
    /// </summary>
    public ScriptViewForm(IStageConsole console)
    {
        _console = console;
        Text = "VellaVia — SCRIPT VIEW";
        if (Program.AppIcon != null) Icon = Program.AppIcon;
        BackColor = Color.FromArgb(20, 20, 24);
        ForeColor = Light;
        Font = new Font("Segoe UI", 9.75f);
        // Sizes below are given in 96-dpi units and scaled by the form's DPI scaling.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        // Lets ProcessCmdKey see stage shortcuts before the focused child control does.
        KeyPreview = true;
        StartPosition = FormStartPosition.Manual;
        MinimumSize = new Size(900, 600);

        // ---- the two sides ----
        _web.Dock = DockStyle.Fill;
        _web.DefaultBackgroundColor = Color.FromArgb(20, 20, 24);
        _side.BackColor = PanelBack;
        // ApplySplit also never makes the console narrower than this minimum width.
        _side.MinimumSize = new Size(420, 0);
        _splitter.Width = 6;
        _splitter.BackColor = Color.FromArgb(44, 44, 52);
        // MinSize keeps 300 px for the docked console, and MinExtra keeps 300 px for the browser
        // that fills the rest.
        _splitter.MinSize = 300;
        _splitter.MinExtra = 300;

        // The widgets are built before any control is added; PlaceSides then fixes the docking
        // order.
        BuildConsole();
        Controls.Add(_web);
        Controls.Add(_splitter);
        Controls.Add(_side);
        PlaceSides();

        _tick.Tick += Tick;
        // Every drag of the splitter stores the new ratio in the settings, which are saved when
        // the window hides or closes.
        _splitter.SplitterMoved += (_, _) => SaveSplit();
    }

    private void PlaceSides()
    {
        // With the script on the left, the console docks right, and the other way round.
        var sideDock = AppSettings.Current.ScriptOnLeft ? DockStyle.Right : DockStyle.Left;
        SuspendLayout();
        _side.Dock = sideDock;
        _splitter.Dock = sideDock;
        // WinForms docks from the highest child index down, so the console and then the splitter
        // claim the edge and the browser at index 0 fills what is left.
        Controls.SetChildIndex(_web, 0);
        Controls.SetChildIndex(_splitter, 1);
        Controls.SetChildIndex(_side, 2);
        ResumeLayout(true);
    }

    /// <summary>After the sides are swapped, make the browser and the console repaint
    /// straight away.</summary>
    private void RefreshBrowserSurface()
    {
        // Posted so that it runs after the swap handler and its layout pass have finished.
        BeginInvoke((MethodInvoker)(() =>
        {
            // The form can be disposed before the posted call runs.
            if (IsDisposed) return;
            // Hiding and showing the browser, then invalidating both sides and calling Update,
            // makes both repaint at their new places at once.
            _web.Visible = false;
            _web.Visible = true;
            _web.Invalidate(true);
            _side.Invalidate(true);
            Update();
        }));
    }

    /// <summary>
    /// Puts the timer label and its four buttons in one row, choosing the largest time font up to
    /// TimerFontMax that leaves room for the buttons, and sizes the panel to fit.
    /// </summary>
    private void LayoutTimer(Panel panel)
    {
        // Turns logical 96-dpi pixels into device pixels for the panel's DPI.
        int U(int w) => panel.LogicalToDeviceUnits(w);
        int width = panel.ClientSize.Width;
        if (width <= 0) return;
        int pad = U(16);
        int y = pad + U(2);
        lblTimerCaption.SetBounds(U(12), U(2), Math.Max(10, width - U(20)), pad);
        int left = U(10);
        int gap = U(4);
        // Right edge of the space the time and the buttons may use.
        int right = width - left - U(8);
        // The time starts big and shrinks ONLY if the transport buttons would otherwise be
        // pushed off — never below a legible point. It is measured with every digit as 0, so
        // the size depends on the text's shape, not on the digits showing right now.
        string sample = new((lblTimer.Text ?? "").Select(static ch => char.IsDigit(ch) ? '0' : ch).ToArray());
        // Assigned from the screen DPI further down, before TimeFont is first called.
        float dpiScale;
        // Fonts are made at points times dpiScale, the panel DPI over the screen DC DPI. For
        // example, a panel at 144 dpi on a 96 dpi DC gives 1.5, so 20 pt becomes 30 pt.
        Font TimeFont(float points) => new("Consolas", points * dpiScale, FontStyle.Bold);
        // Uses the label's own Graphics once its handle exists, and TextRenderer's default device
        // before that.
        Size Measure(Font f)
        {
            if (!lblTimer.IsHandleCreated)
                return TextRenderer.MeasureText(sample, f, Size.Empty, TextFormatFlags.SingleLine);
            using var g = lblTimer.CreateGraphics();
            return TextRenderer.MeasureText(g, sample, f, Size.Empty, TextFormatFlags.SingleLine);
        }
        // Width of the four buttons plus three gaps, in logical pixels: 44+50+40+60+12 = 206 wide,
        // or 34+40+34+50+12 = 170 narrow.
        int ButtonsW(bool narrow) =>
            (U(narrow ? 34 : 44) + U(narrow ? 40 : 50) + U(narrow ? 34 : 40) + U(narrow ? 50 : 60)) + gap * 3;
        // Short times are measured as "0:00:00": "12:34" gives the 5-character "00:00", which is
        // replaced, so the time font does not grow and shrink when an hour digit appears.
        if (sample.Length < 7) sample = "0:00:00";
        using (var screen = Graphics.FromHwnd(IntPtr.Zero)) dpiScale = screen.DpiY > 0 ? panel.DeviceDpi / screen.DpiY : 1;
        bool narrow = false;
        float stagePt = TimerFontMax;
        int stageW;
        // Shrinks the time 1 pt at a time from 20 pt down to 11 pt, then tries narrow buttons at
        // 11 pt; if even that does not fit, it stays at 11 pt with narrow buttons.
        while (true)
        {
            // Six extra logical pixels keep the glyphs off the first button.
            using (var trial = TimeFont(stagePt)) stageW = Measure(trial).Width + U(6);
            if (stageW + ButtonsW(narrow) <= right) break;
            if (stagePt > 11f) { stagePt -= 1f; continue; }
            if (narrow) break;
            narrow = true;
        }
        int stageH;
        using (var trial = TimeFont(stagePt)) stageH = Measure(trial).Height;
        // The time row is never shorter than 34 logical pixels, so the 30-pixel buttons always
        // fit.
        int timeHeight = Math.Max(stageH + U(6), U(34));
        // Panel height is the caption strip (pad plus 2), then the time row, then 4 pixels below
        // it.
        int timerHeight = y + timeHeight + U(4);
        // A new panel height raises SizeChanged, which lays the timer out again.
        if (panel.Height != timerHeight) { panel.Height = timerHeight; return; }
        var font = TimeFont(stagePt);
        // The label's font is replaced and the old one disposed only when the size really changed;
        // otherwise the trial font is disposed, so no font is left undisposed on this path.
        if (Math.Abs(lblTimer.Font.Size - font.Size) > .01f) { var old = lblTimer.Font; lblTimer.Font = font; old?.Dispose(); }
        else font.Dispose();
        // Recorded so that Tick can spot a font change without measuring.
        _timerFontPt = lblTimer.Font.Size;
        lblTimer.SetBounds(left, y, stageW, timeHeight);
        // Buttons are 30 pixels tall and centred in the time row.
        int buttonH = U(30), buttonY = y + (timeHeight - buttonH) / 2;
        int bx = lblTimer.Right + gap;
        btnTimerToggle.SetBounds(bx, buttonY, U(narrow ? 34 : 44), buttonH); bx = btnTimerToggle.Right + gap;
        btnTimerLap.SetBounds(bx, buttonY, U(narrow ? 40 : 50), buttonH); bx = btnTimerLap.Right + gap;
        btnTimerEnd.SetBounds(bx, buttonY, U(narrow ? 34 : 40), buttonH); bx = btnTimerEnd.Right + gap;
        btnTimerReset.SetBounds(bx, buttonY, U(narrow ? 50 : 60), buttonH);
    }

    /// <summary>
    /// ScriptSplit is the script's share of the width, clamped to 30–80%, and the console gets the
    /// rest. Example: a 1600 px client less a 6 px splitter is 1594; at .65 the console gets
    /// round(1594 × .35) = 558, kept between its 420 px minimum and 1594 − 300.
    /// </summary>
    private void ApplySplit()
    {
        var ratio = Math.Max(.30, Math.Min(.80, AppSettings.Current.ScriptSplit));
        var total = Math.Max(1, ClientSize.Width - _splitter.Width);
        _side.Width = Math.Max(_side.MinimumSize.Width, Math.Min(total - 300, (int)Math.Round(total * (1 - ratio))));
    }

    /// <summary>
    /// The inverse of ApplySplit: 558 of 1594 gives 1 − .35 = .65, clamped to the same 30–80%
    /// range.
    /// </summary>
    private void SaveSplit()
    {
        var total = Math.Max(1, ClientSize.Width - _splitter.Width);
        var ratio = 1d - _side.Width / (double)total;
        AppSettings.Current.ScriptSplit = Math.Max(.30, Math.Min(.80, ratio));
    }

    /// <summary>
    /// Styles a flat, unfocusable button with a new bold font, and returns it so that a Size or
    /// SetBounds can be chained on.
    /// </summary>
    private Button MakeButton(Button b, string text, Color back, Color fore, float fontSize)
    {
        b.Text = text;
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        b.BackColor = back;
        b.ForeColor = fore;
        b.Font = new Font("Segoe UI", fontSize, FontStyle.Bold);
        b.UseVisualStyleBackColor = false;
        b.TabStop = false;
        b.Cursor = Cursors.Hand;
        return b;
    }

    private void BuildConsole()
    {
        // Fill colour shared by the header, timer and fader buttons; Tick uses the same value to
        // put DIM and MUTE back to normal.
        var btnFill = Color.FromArgb(54, 54, 64);
        // ---- header: show name, clock, swap, exit ----
        var headerPanel = new Panel
        {
            Dock = DockStyle.Top, Height = 50, BackColor = Color.FromArgb(24, 24, 30),
            Padding = new Padding(10, 6, 8, 6)
        };
        lblShow.Dock = DockStyle.Fill;
        lblShow.Font = new Font("Segoe UI Semibold", 14f);
        lblShow.ForeColor = Light;
        lblShow.TextAlign = ContentAlignment.MiddleLeft;
        lblShow.AutoEllipsis = true;
        // With mnemonics off, an '&' in a show name shows as itself.
        lblShow.UseMnemonic = false;
        // Autosizes to fit the clock and the two buttons; lblShow fills what is left and ends with
        // an ellipsis when it does not fit.
        var rightPanel = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, BackColor = headerPanel.BackColor, Padding = new Padding(0), Margin = new Padding(0) };
        lblClock.AutoSize = false;
        lblClock.Size = new Size(96, 36);
        lblClock.Font = new Font("Consolas", 14f, FontStyle.Bold);
        lblClock.ForeColor = DimText;
        lblClock.TextAlign = ContentAlignment.MiddleCenter;
        MakeButton(btnSwap, "⇄", btnFill, Light, 11f).Size = new Size(40, 34);
        MakeButton(btnExit, "EXIT SCRIPT VIEW", Color.FromArgb(70, 70, 82), Light, 9f).Size = new Size(140, 34);
        foreach (var c in new Control[] { lblClock, btnSwap, btnExit })
            c.Margin = new Padding(4, 2, 0, 0);
        rightPanel.Controls.AddRange(new Control[] { lblClock, btnSwap, btnExit });
        headerPanel.Controls.Add(lblShow);
        headerPanel.Controls.Add(rightPanel);
        tip.SetToolTip(btnSwap, "Put the script on the other side");
        tip.SetToolTip(btnExit, "Back to the main window (F12)");
        // Close goes through OnFormClosing, which hides the window unless it is closing for good.
        btnExit.Click += (_, _) => Close();
        btnSwap.Click += (_, _) =>
        {
            // A quick double click would swap straight back: ignore a second click within 400 ms.
            if ((DateTime.Now - _lastSwap).TotalMilliseconds < 400) return;
            _lastSwap = DateTime.Now;
            // The order matters: flip the setting, dock again to the new side, size the console
            // for that side, then repaint.
            AppSettings.Current.ScriptOnLeft = !AppSettings.Current.ScriptOnLeft;
            PlaceSides();
            ApplySplit();
            RefreshBrowserSurface();
        };
        // These times feed the guards in ShowScriptMenu and ShowSetMenu.
        cmsScript.Closed += (_, _) => _scriptMenuClosedAt = DateTime.Now;
        cmsSets.Closed += (_, _) => _setMenuClosedAt = DateTime.Now;
        // Item order is relied on: ShowScriptMenu changes the text of Items[0] and disables
        // Items[3], the "Remove the script" item, by index.
        cmsScript.Items.Add("Load a script (PDF, picture or text file)…", null,
            (_, _) => _console.ChooseScriptFile(this));
        cmsScript.Items.Add("Load a web page as the script…", null,
            (_, _) => _console.ChooseScriptWebPage(this));
        cmsScript.Items.Add(new ToolStripSeparator());
        cmsScript.Items.Add("Remove the script", null, (_, _) => _console.RemoveScript(this));
        // ShowScriptMenu sets whether it is visible and its wording each time the menu opens.
        _relinkItem = new ToolStripMenuItem("Find the missing script…", null,
            (_, _) => _console.RelinkScript(this))
        { Visible = false, Font = new Font(cmsScript.Font, FontStyle.Bold) };
        cmsScript.Items.Add(_relinkItem);
        // Enabled per opening in ShowScriptMenu, along with every other item.
        _callSheetItem = new ToolStripMenuItem("Make a call sheet (PDF)…", null, (_, _) => _console.MakeCallSheet(this));
        cmsScript.Items.Add(new ToolStripSeparator());
        cmsScript.Items.Add(_callSheetItem);

        // ---- show timer ----
        var timerPanel = new Panel
        {
            Dock = DockStyle.Top, Height = 58, BackColor = PanelBack,
            Padding = new Padding(12, 2, 8, 2)
        };
        // LayoutTimer replaces these bounds as soon as the panel gets its handle or changes size.
        lblTimerCaption.SetBounds(12, 4, 300, 18);
        lblTimerCaption.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
        lblTimerCaption.ForeColor = DimText;
        lblTimerCaption.UseMnemonic = false;
        lblTimer.SetBounds(10, 20, 220, 44);
        lblTimer.Font = new Font("Consolas", TimerFontMax, FontStyle.Bold);
        lblTimer.ForeColor = Light;
        MakeButton(btnTimerToggle, "⏯", btnFill, Light, 11f).SetBounds(236, 24, 44, 34);
        MakeButton(btnTimerLap, "LAP", btnFill, Light, 8.5f).SetBounds(284, 24, 50, 34);
        MakeButton(btnTimerEnd, "■", btnFill, Light, 10f).SetBounds(338, 24, 40, 34);
        MakeButton(btnTimerReset, "RESET", btnFill, Light, 8.5f).SetBounds(382, 24, 60, 34);
        tip.SetToolTip(btnTimerEnd, "End this part: file its time and stop (the next cue starts the next part)");
        btnTimerEnd.Click += (_, _) => _console.ShowTimerEnd();
        tip.SetToolTip(btnTimerToggle, "Pause / resume the show timer");
        tip.SetToolTip(btnTimerLap, "Lap: close this part (e.g. ACT 1) and start timing the next");
        btnTimerToggle.Click += (_, _) => _console.ShowTimerToggle();
        btnTimerLap.Click += (_, _) => _console.ShowTimerLap();
        btnTimerReset.Click += (_, _) => _console.ShowTimerReset();
        timerPanel.Controls.AddRange(new Control[] { lblTimerCaption, lblTimer, btnTimerToggle, btnTimerLap, btnTimerEnd, btnTimerReset });
        lblTimer.TextAlign = ContentAlignment.MiddleLeft;
        lblTimer.AutoSize = false;
        // Any size change lays the timer out again, including the height that LayoutTimer sets
        // itself.
        timerPanel.SizeChanged += (_, _) => LayoutTimer(timerPanel);
        // Needed on handle creation as well, because Measure only uses the label's Graphics once a
        // handle exists.
        timerPanel.HandleCreated += (_, _) => LayoutTimer(timerPanel);

        // ---- next cue ----
        var nextPanel = new Panel
        {
            Dock = DockStyle.Top, Height = 60, BackColor = Color.FromArgb(26, 26, 32),
            Padding = new Padding(12, 4, 12, 4)
        };
        lblNext.Dock = DockStyle.Top;
        lblNext.Height = 26;
        lblNext.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
        lblNext.ForeColor = Amber;
        lblNext.AutoEllipsis = true;
        lblNext.UseMnemonic = false;
        lblNow.Dock = DockStyle.Top;
        lblNow.Height = 24;
        lblNow.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        lblNow.ForeColor = Color.FromArgb(120, 220, 150);
        lblNow.AutoEllipsis = true;
        lblNow.UseMnemonic = false;
        nextPanel.Controls.Add(lblNext);
        nextPanel.Controls.Add(lblNow);

        // The real cue list.
        cueList.Dock = DockStyle.Fill;
        // A double-clicked or activated cue is fired and the viewer is moved to that cue's place
        // on the script, with hold set.
        cueList.CueActivated += id =>
        {
            _console.GoCue(id);
            PostToViewer(new JsonObject { ["type"] = "goto", ["id"] = id, ["hold"] = true });
        };
        // Remembers the row's cue for the menu items before showing the menu at the given point.
        cueList.CueMenuRequested += (id, at) =>
        {
            _menuCueId = id;
            cmsCue.Show(at);
        };
        // Dragging a cue onto the script places it where it is dropped.
        cueList.CueDragMove += (id, at) => CueDragOverScript(id, at, false);
        // A drop goes through the same check as a drag move, with dropped set to true.
        cueList.CueDragDrop += (id, at) => CueDragOverScript(id, at, true);
        // Hides the viewer's drag marker when a drag ends without a drop.
        cueList.CueDragCancelled += () => PostToViewer(new JsonObject { ["type"] = "dragCue", ["hide"] = true });
        // These items all act on _menuCueId, which is set when the menu opens.
        cmsCue.Items.Add("GO this cue (the list carries on from it)", null, (_, _) => _console.GoCue(_menuCueId));
        cmsCue.Items.Add("Set as next cue (once)", null, (_, _) => _console.SetNextCue(_menuCueId));
        cmsCue.Items.Add("Stop this cue", null, (_, _) => _console.StopCue(_menuCueId));
        cmsCue.Items.Add(new ToolStripSeparator());
        cmsCue.Items.Add("Show it on the script", null,
            (_, _) => PostToViewer(new JsonObject { ["type"] = "goto", ["id"] = _menuCueId }));
        cmsCue.Items.Add("Auto-scroll settings for this cue…", null,
            (_, _) => PostToViewer(new JsonObject { ["type"] = "scrollCue", ["id"] = _menuCueId }));

        // ---- quick hits (only when the show has some) ----
        var hitsPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = Math.Max(60, Math.Min(900, AppSettings.Current.ScriptHitsHeight)),
            BackColor = PanelBack,
            Padding = new Padding(8, 22, 8, 6)
        };
        _hitsPanel = hitsPanel;
        _hitsSplitter = new Splitter
        {
            Dock = DockStyle.Bottom, Height = 6, BackColor = Color.FromArgb(52, 52, 62),
            MinSize = 60, MinExtra = 90, Cursor = Cursors.HSplit
        };
        // Stored in 96-dpi units: at 144 dpi a 300 px panel is saved as round(300 × 96 / 144) =
        // 200. At or below 96 dpi it is saved as it stands.
        _hitsSplitter.SplitterMoved += (_, _) => AppSettings.Current.ScriptHitsHeight =
            (int)Math.Round(hitsPanel.Height * 96d / Math.Max(96, DeviceDpi));
        // Drawn in the 22-pixel top padding above the pad.
        var hitsLabel = new Label
        {
            Text = "QUICK HITS", Location = new Point(10, 4), AutoSize = true,
            ForeColor = DimText, Font = new Font("Segoe UI", 8f, FontStyle.Bold)
        };
        hitsPad.Dock = DockStyle.Fill;
        hitsPad.HitClicked += id => _console.FireHit(id);
        hitsPanel.Controls.Add(hitsPad);
        hitsPanel.Controls.Add(hitsLabel);

        // ---- faders + meter ----
        var faders = new Panel { Dock = DockStyle.Bottom, Height = 96, BackColor = Color.FromArgb(26, 26, 32) };
        var outputLabel = new Label
        {
            Text = "OUTPUT", Location = new Point(10, 75), AutoSize = true,
            ForeColor = DimText, Font = new Font("Segoe UI", 7.5f, FontStyle.Bold)
        };
        faders.Controls.Add(outputLabel);
        var masterLabel = new Label
        {
            Text = "MASTER", Location = new Point(10, 6), AutoSize = true,
            ForeColor = DimText, Font = new Font("Segoe UI", 7.5f, FontStyle.Bold)
        };
        var transitionLabel = new Label
        {
            Text = "TRANSITION", Location = new Point(10, 40), AutoSize = true,
            ForeColor = DimText, Font = new Font("Segoe UI", 7.5f, FontStyle.Bold)
        };
        // Both faders share the same look and do not take the Tab key.
        foreach (var t in new[] { trkMaster, trkXfade })
        {
            t.TickStyle = TickStyle.None;
            t.AutoSize = false;
            t.Height = 26;
            t.BackColor = faders.BackColor;
            t.TabStop = false;
        }
        trkMaster.SetBounds(84, 2, 220, 26);
        lblMaster.SetBounds(306, 6, 64, 20);
        trkXfade.SetBounds(84, 38, 220, 26);
        lblXfade.SetBounds(306, 42, 64, 20);
        // The marks for each fader are painted on the panel behind them through FaderTicks.Draw.
        faders.Paint += (_, pe) =>
        {
            FaderTicks.Draw(pe.Graphics, trkMaster, 10, 6, 3, 6);
            FaderTicks.Draw(pe.Graphics, trkXfade, 10, 5, 3, 6);
        };
        // Repaints once a handle exists, so that the marks appear at once.
        faders.HandleCreated += (_, _) => faders.Invalidate();
        foreach (var b in new[] { btnMute, btnDim })
        {
            b.Size = new Size(84, 28);
            b.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        }
        btnMute.Location = new Point(376, 1);
        btnDim.Location = new Point(376, 37);
        // Tenths of a second: 0 is a cut and 100 is 10.0 s, as SyncFaders shows.
        trkXfade.Minimum = 0;
        trkXfade.Maximum = 100;
        foreach (var l in new[] { lblMaster, lblXfade })
        {
            l.ForeColor = Light;
            l.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        }
        meter.SetBounds(84, 72, 212, 20);
        tip.SetToolTip(meter, "Output level, left and right. Click to clear the clip lights.");
        // SyncFaders sets Value from code, which raises ValueChanged; _syncing stops that from
        // being written back to the console.
        trkMaster.ValueChanged += (_, _) =>
        {
            if (!_syncing) _console.MasterDb = trkMaster.Value;
        };
        trkXfade.ValueChanged += (_, _) =>
        {
            if (!_syncing) _console.TransitionTenths = trkXfade.Value;
        };
        trkMaster.MouseUp += (_, e) =>
        {
            // Right-click resets to unity gain (0 dB).
            if (e.Button == MouseButtons.Right) trkMaster.Value = 0;
        };
        trkXfade.MouseUp += (_, e) =>
        {
            // Right-click resets to a hard cut.
            if (e.Button == MouseButtons.Right) trkXfade.Value = 0;
        };
        tip.SetToolTip(trkMaster, "Master volume (right-click: 0 dB)");
        tip.SetToolTip(trkXfade, "Transition time for STOP and cues that stop others (right-click: cut)");
        faders.Controls.AddRange(new Control[] { masterLabel, trkMaster, lblMaster, btnMute, transitionLabel, trkXfade, lblXfade, btnDim, meter });

        // ---- transport ----
        var transport = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 76, BackColor = Color.FromArgb(24, 24, 30),
            ColumnCount = 4, RowCount = 1, Padding = new Padding(6, 6, 6, 6)
        };
        // Column widths in the order of the loop below: STOP 22%, GO 40%, PAUSE 20%, PANIC 18%.
        foreach (var w in new[] { 22f, 40f, 20f, 18f })
            transport.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, w));
        transport.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        MakeButton(btnGo, "GO", Color.FromArgb(32, 150, 72), Color.White, 18f);
        MakeButton(btnPause, "PAUSE", Color.FromArgb(150, 104, 24), Color.White, 10f);
        MakeButton(btnStop, "STOP", Color.FromArgb(190, 50, 50), Color.White, 11f);
        MakeButton(btnPanic, "PANIC", Color.FromArgb(110, 30, 30), Color.White, 9f);
        MakeButton(btnDim, "DIM", btnFill, Light, 10f);
        MakeButton(btnMute, "MUTE", btnFill, Light, 10f);
        int column = 0;
        foreach (var b in new[] { btnStop, btnGo, btnPause, btnPanic })
        {
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(3);
            transport.Controls.Add(b, column, 0);
            column++;
        }
        tip.SetToolTip(btnPanic, "Fade everything out over the panic time (Shift+Esc)");
        foreach (var b in new[] { btnStop, btnGo, btnPause, btnPanic })
        {
            // The 14-pixel bottom padding leaves a strip for the key hint drawn by
            // TransportButton_Paint.
            b.Padding = new Padding(0, 0, 0, 14);
            b.Paint += TransportButton_Paint;
        }
        btnGo.Click += (_, _) => _console.Go();
        btnPause.Click += (_, _) => _console.TogglePause();
        btnStop.Click += (_, _) => _console.StopAll();
        btnPanic.Click += (_, _) => _console.Panic();
        btnDim.Click += (_, _) => _console.ToggleDim();
        btnMute.Click += (_, _) => _console.ToggleMute();

        // WinForms docks the last-added control first: the header ends on top with the timer and
        // next-cue panels under it, the transport sits at the very bottom with the faders, quick
        // hits and their splitter stacked above, and the cue list, added first, fills the rest.
        _side.Controls.Add(cueList);
        _side.Controls.Add(_hitsSplitter);
        _side.Controls.Add(hitsPanel);
        _side.Controls.Add(faders);
        _side.Controls.Add(transport);
        _side.Controls.Add(nextPanel);
        _side.Controls.Add(timerPanel);
        _side.Controls.Add(headerPanel);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        ApplySplit();
        // Added here rather than in the constructor. Minimized windows are skipped because their
        // client width is no use for a ratio.
        Resize += (_, _) =>
        {
            if (WindowState != FormWindowState.Minimized) ApplySplit();
        };
        // Forced, so that the master fader's range comes from the console before its value does.
        SyncFaders(true);
        // Fills the widgets at once instead of after the first 100 ms.
        Tick(null, EventArgs.Empty);
        _tick.Start();
        // Does nothing if LoadInBackground has already started the browser.
        InitBrowser();
    }

    /// <summary>Start the viewer before the window is first shown.</summary>
    public void LoadInBackground()
    {
        // Reading Handle creates the form's and the browser's window handles, so the browser can
        // start while the window is still hidden.
        _ = Handle;
        _ = _web.Handle;
        InitBrowser();
    }

    /// <summary>
    /// Any exception while starting is caught and logged below, so none escapes this async void.
    /// </summary>
    private async void InitBrowser()
    {
        if (_browserStarted) return;
        _browserStarted = true;
        try
        {
            var env = await YouTubeWeb.GetEnvironmentAsync();
            // The window can be disposed while the environment is awaited, and again after the
            // core starts.
            if (IsDisposed) return;
            await _web.EnsureCoreWebView2Async(env);
            if (IsDisposed) return;
            var core = _web.CoreWebView2;
            // The browser's own context menu, dev tools, zoom, status bar and shortcut keys are
            // turned off; the viewer page and this form handle those instead.
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            string folder = Path.Combine(AppContext.BaseDirectory, "ScriptViewer");
            // Without index.html it warns and returns before _webReady is set, so PostToViewer
            // never sends anything.
            if (!File.Exists(Path.Combine(folder, "index.html")))
            {
                Log.Warn("Script View: the ScriptViewer folder is missing next to the program: " + folder);
                StageMessageBox.Show(this, "The script viewer's files are missing:\r\n" + folder +
                    "\r\n\r\nRebuild VellaVia (the ScriptViewer folder is copied next to VellaVia.exe when it builds).",
                    "Script View", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            core.SetVirtualHostNameToFolderMapping(ViewerHost, folder, CoreWebView2HostResourceAccessKind.Allow);
            // Subscribed before navigating, so the page's "ready" cannot be missed.
            core.WebMessageReceived += Web_MessageReceived;
            _webReady = true;
            // The file's date in the address makes the browser load a changed viewer afresh.
            long stamp = File.GetLastWriteTimeUtc(Path.Combine(folder, "index.html")).Ticks;
            core.Navigate($"https://{ViewerHost}/index.html?v={stamp}");
        }
        catch (Exception ex)
        {
            Log.Error("Script View: the embedded browser couldn't start.", ex);
        }
    }

    /// <summary>
    /// Refreshes every widget from the console, then, once the viewer is ready, sends it any change
    /// in script, cues or playhead state.
    /// </summary>
    private void Tick(object? sender, EventArgs e)
    {
        if (IsDisposed) return;
        lblShow.Text = string.IsNullOrWhiteSpace(_console.ShowName) ? "Untitled show" : _console.ShowName;
        // "T" is the current culture's long time pattern.
        string now = DateTime.Now.ToString("T");
        if (lblClock.Text != now)
        {
            // The clock is only measured again when its text changes length.
            if (lblClock.Text.Length != now.Length)
                lblClock.Width = TextRenderer.MeasureText(now, lblClock.Font).Width + LogicalToDeviceUnits(10);
            lblClock.Text = now;
        }
        // The quick-hit strip only shows when the show has some.
        bool showHits = hitsPad.HasHits;
        if (_hitsPanel != null && _hitsPanel.Visible != showHits)
        {
            _hitsPanel.Visible = showHits;
            _hitsSplitter.Visible = showHits;
        }
        // The console is polled on every tick and the list and pad are handed its current cues and
        // hits.
        var cues = _console.GetCues();
        cueList.SetCues(cues);
        hitsPad.SetHits(_console.GetHitPages(), _console.GetHits());
        var next = cues.FirstOrDefault(c => c.IsNext);
        // Container cues show no number; cue 12 "Thunder" shows as "NEXT   12  Thunder".
        lblNext.Text = next == null ? "NEXT   —"
            : "NEXT   " + (next.IsContainer ? "" : next.Number + "  ") + next.Name;
        // Playing and paused cues are both listed, each with its time text, separated by a middle
        // dot.
        var running = cues.Where(c => c.Playing || c.Paused).ToList();
        lblNow.Text = running.Count == 0 ? "NOW    —"
            : "NOW    " + string.Join("   ·   ", running.Select(c => $"{c.Number}  {c.Name}  {c.TimeText}"));
        // ---- show timer on the script side too ----
        {
            var t = _console.ShowTimerText;
            // Measured before the new text is set, because LayoutTimer depends on the text's
            // length.
            bool lengthChanged = (t ?? "").Length != (lblTimer.Text ?? "").Length;
            lblTimer.Text = t;
            // LayoutTimer otherwise only runs on SizeChanged/HandleCreated: redo it when the
            // text changes length or the font in force isn't the one last laid out.
            if (lengthChanged || Math.Abs(lblTimer.Font.Size - _timerFontPt) > .01f)
                if (lblTimer.Parent is Panel tp) LayoutTimer(tp);
        }
        // The time is green while the timer runs and light otherwise.
        lblTimer.ForeColor = _console.ShowTimerRunning ? Color.FromArgb(120, 230, 150) : Light;
        lblTimerCaption.Text = string.IsNullOrWhiteSpace(_console.ShowTimerCaption) ? "SHOW TIMER" : _console.ShowTimerCaption;
        btnGo.Text = _console.GoCaption;
        var accent = _console.GoBackColor;
        // Assigned only when it differs, so that the button is not repainted ten times a second.
        if (btnGo.BackColor != accent) btnGo.BackColor = accent;
        btnPause.Text = _console.IsPaused ? "RESUME" : "PAUSE";
        btnDim.BackColor = _console.IsDimmed ? Theme.DimOn : Color.FromArgb(54, 54, 64);
        btnDim.ForeColor = _console.IsDimmed ? Color.Black : Light;
        btnDim.Text = _console.IsDimmed ? "DIMMED" : "DIM";
        btnMute.BackColor = _console.IsMuted ? Color.FromArgb(200, 40, 40) : Color.FromArgb(54, 54, 64);
        btnMute.Text = _console.IsMuted ? "MUTED" : "MUTE";
        // MUTE switched off in Settings shows here too.
        bool muteOff = AppSettings.Current.DisableMute && !_console.IsMuted;
        btnMute.ForeColor = muteOff ? Color.FromArgb(105, 105, 115) : Light;
        if (muteOff != _muteShownOff)
        {
            _muteShownOff = muteOff;
            tip.SetToolTip(btnMute, muteOff ? "MUTE is disabled in Settings → Keys" : "Mute all output");
        }
        SyncFaders(false);
        float lp = 0f, rp = 0f;
        // GetPeaks fills both levels through its ref arguments.
        _console.GetPeaks(ref lp, ref rp);
        meter.SetPeaks(lp, rp);
        if (_viewerReady)
        {
            // A change of script path, compared without regard to case, sends the whole script
            // again.
            if (!string.Equals(_loadedScript, _console.ScriptFile ?? "", StringComparison.OrdinalIgnoreCase))
                SendScript();
            var hits = _console.GetHits();
            // Built from ids, numbers and names of cues, then '#', then hit ids and names, so a
            // rename or a reorder sends the lists again.
            var sig = string.Join("|", cues.Select(c => c.Id + ":" + c.Number + ":" + c.Name))
                    + "#" + string.Join("|", hits.Select(h => h.Id + ":" + h.Name));
            if (sig != _cueSignature)
            {
                _cueSignature = sig;
                var cueArr = new JsonArray();
                foreach (var c in cues)
                    cueArr.Add(new JsonObject
                    {
                        ["id"] = c.Id, ["num"] = c.Number, ["name"] = c.Name,
                        ["container"] = c.IsContainer, ["nested"] = c.Nested
                    });
                var hitArr = new JsonArray();
                foreach (var h in hits)
                    hitArr.Add(new JsonObject { ["id"] = h.Id, ["name"] = h.Name });
                PostToViewer(new JsonObject { ["type"] = "cues", ["cues"] = cueArr, ["hits"] = hitArr });
            }
            // When the playhead or a cue's pause/resume state changes, tell the
            // viewer which cues are playing or holding.
            var playing = cues.Where(c => c.Playing).Select(c => c.Id).Concat(hits.Where(h => h.Playing).Select(h => h.Id)).ToList();
            var paused = cues.Where(c => c.Paused).Select(c => c.Id).ToList();
            var nextId = next == null ? "" : next.Id;
            // Example: next c3, with c1 and hit h2 playing and nothing paused, gives "c3#c1,h2#".
            var ss = nextId + "#" + string.Join(",", playing) + "#" + string.Join(",", paused);
            if (ss != _stateSignature)
            {
                _stateSignature = ss;
                var pArr = new JsonArray(); foreach (var p in playing) pArr.Add(p);
                var pauseArr = new JsonArray(); foreach (var p in paused) pauseArr.Add(p);
                // With no next cue, "next" is sent as JSON null.
                PostToViewer(new JsonObject { ["type"] = "state", ["next"] = next == null ? null : nextId, ["playing"] = pArr, ["paused"] = pauseArr });
            }
        }
    }

    /// <summary>
    /// True only while SyncFaders runs; the fader handlers check it so that they do not write back.
    /// </summary>
    private bool _syncing;

    /// <summary>Put the console's real values on the faders, but not while the
    /// operator is dragging one.</summary>
    private void SyncFaders(bool force)
    {
        // The finally block below always clears the flag, even if a setter throws.
        _syncing = true;
        try
        {
            // The master range is read from the console only when forced.
            if (force)
            {
                trkMaster.Minimum = _console.MasterMinDb;
                trkMaster.Maximum = _console.MasterMaxDb;
            }
            // Control.MouseButtons is the global button state, so while any mouse button is held
            // the faders keep the operator's position.
            if (force || MouseButtons == MouseButtons.None)
            {
                // The console's value is clamped into the fader's range before it is shown.
                int mv = Math.Max(trkMaster.Minimum, Math.Min(trkMaster.Maximum, _console.MasterDb));
                if (trkMaster.Value != mv) trkMaster.Value = mv;
                int tv = Math.Max(0, Math.Min(100, _console.TransitionTenths));
                if (trkXfade.Value != tv) trkXfade.Value = tv;
            }
            // The sign is always shown: 3 gives "+3 dB", −6 gives "-6 dB", and 0 gives "0 dB".
            lblMaster.Text = trkMaster.Value == 0 ? "0 dB" : $"{trkMaster.Value:+0;-0} dB";
            // Invariant culture keeps the point: 25 shows as "2.5 s", 0 as "CUT".
            lblXfade.Text = trkXfade.Value == 0 ? "CUT" : (trkXfade.Value / 10.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s";
        }
        finally { _syncing = false; }
    }

    /// <summary>
    /// Key order: viewer focus passes everything through, then Ctrl+F, then the scroll keys, then
    /// the console's keys, then the default handling.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // While the script viewer has focus it owns its own shortcuts.
        if (_web.ContainsFocus) return base.ProcessCmdKey(ref msg, keyData);
        // Ctrl+F moves focus into the viewer and opens its find box.
        if (keyData == (Keys.Control | Keys.F) && _viewerReady)
        {
            _web.Focus();
            PostToViewer(new JsonObject { ["type"] = "find" });
            return true;
        }
        if (ScrollSpeedKey(keyData)) return true;
        bool extended = (msg.LParam.ToInt64() & 0x01000000) != 0; // extended-key flag: Enter on the numpad
        // Only Enter with the extended flag counts as the numpad Enter.
        if (_console.HandleKey(keyData, keyData == Keys.Enter && extended)) return true;
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>Close Script View for real (the app is closing).</summary>
    public void CloseForGood()
    {
        _closingForGood = true;
        Close();
    }

    /// <summary>
    /// Decides between cancelling, hiding, and a real close that saves the split and the settings.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // While the console is locked, a user close is cancelled outright and the window does not
        // even hide.
        if (_console.IsLocked && e.CloseReason == CloseReason.UserClosing && !_closingForGood)
        {
            e.Cancel = true;
            return;
        }
        // Closing the window only hides it, back to the main window.
        if (!(_closingForGood || e.CloseReason is CloseReason.WindowsShutDown or CloseReason.TaskManagerClosing or CloseReason.ApplicationExitCall))
        {
            e.Cancel = true;
            HideToMain();
            return;
        }
        // Only a real close reaches here; the timer stops and the settings are saved before the
        // base handler runs.
        _tick.Stop();
        SaveSplit();
        AppSettings.Current.Save();
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Stops polling, saves the split and the settings, closes any open menus, raises Exited, then
    /// hides.
    /// </summary>
    private void HideToMain()
    {
        _tick.Stop();
        SaveSplit();
        AppSettings.Current.Save();
        // Any menu still open is closed so that it does not stay up after the window hides.
        if (cmsScript.Visible) cmsScript.Close();
        if (cmsSets.Visible) cmsSets.Close();
        if (cmsCue.Visible) cmsCue.Close();
        // TopMost is held true while Exited is raised and the window hides, then set back to its
        // earlier value.
        bool wasTopMost = TopMost;
        TopMost = true;
        Exited?.Invoke(this, EventArgs.Empty);
        Hide();
        TopMost = wasTopMost;
    }

    public void ExitToMain()
    {
        // Does nothing when the window is already hidden.
        if (Visible) HideToMain();
    }

    public void ShowAgain()
    {
        Show();
        Refresh();
        // A minimized window comes back maximized.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Maximized;
        Activate();
        // Forced, because the console's fader range or values may have changed while the window
        // was hidden.
        SyncFaders(true);
        // Clearing both signatures makes the Tick below send the cues and the state to the viewer
        // again.
        _cueSignature = ""; _stateSignature = "";
        Tick(null, EventArgs.Empty);
        _tick.Start();
        // Repaints the transport buttons so that their key hints are drawn again.
        foreach (var b in new[] { btnStop, btnGo, btnPause, btnPanic })
            b.Invalidate();
        if (_viewerReady)
        {
            // Permissions and the current note set may have changed while hidden, so the viewer is
            // told again before "shown".
            PostToViewer(new JsonObject { ["type"] = "canChange", ["value"] = _console.CanChangeScript });
            var setMsg = new JsonObject { ["type"] = "markSet", ["name"] = CurrentSet };
            AddSetInfo(setMsg);
            PostToViewer(setMsg);
            PostToViewer(new JsonObject { ["type"] = "shown" });
            _web.Focus();
        }
    }

    /// <summary>
    /// The timer, tooltip and menus are not in the Controls collection, so they are disposed here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tick.Dispose();
            tip.Dispose();
            cmsCue.Dispose();
            cmsScript.Dispose();
            cmsSets.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>[ slower / ] faster — the auto-scroll speed shortcuts, no matter where
    /// the keyboard is. Only while auto-scroll is on. Returns true if the key was one
    /// of them.</summary>
    private bool ScrollSpeedKey(Keys keyData)
    {
        // Nothing is treated as a scroll key before the viewer is ready.
        if (!_viewerReady) return false;
        // The show's PAUSE key always stays the PAUSE key.
        if (keyData == KeyCodes.ToKeys(AppSettings.Current.PauseKey)) return false;
        // NumPad0 sends "togglekey" whether or not auto-scroll is on.
        if (keyData == Keys.NumPad0) { ScrollCommand("togglekey", ""); return true; }
        // Multiply and Divide only act while auto-scroll is on; otherwise they reach the console.
        if (!_autoScrollOn) return false;
        switch (keyData)
        {
            case Keys.Multiply: ScrollCommand("faster", ""); return true;
            case Keys.Divide: ScrollCommand("slower", ""); return true;
        }
        return false;
    }

    /// <summary>Dragging a cue over the script shows where it would go; dropping it
    /// there places it. Outside the script the marker is hidden.</summary>
    private void CueDragOverScript(string cueId, Point screenPoint, bool dropped)
    {
        // Does nothing before the viewer is ready or once the browser is disposed.
        if (!_viewerReady || _web == null || _web.IsDisposed) return;
        // The screen point is turned into the browser's client coordinates, which are also the
        // coordinates sent to the viewer.
        var at = _web.PointToClient(screenPoint);
        bool over = _web.ClientRectangle.Contains(at);
        if (!dropped)
            cueList.Cursor = over && CanEditCurrent && _console.IsDesigner ? Cursors.Hand : Cursors.No;
        if (!over)
        {
            PostToViewer(new JsonObject { ["type"] = "dragCue", ["hide"] = true });
            return;
        }
        // The same message carries the cue id and position; only its type tells a hover from a
        // drop.
        PostToViewer(new JsonObject { ["type"] = dropped ? "dropCue" : "dragCue", ["id"] = cueId, ["x"] = at.X, ["y"] = at.Y });
    }

    /// <summary>The transport buttons show which key triggers them, drawn at the
    /// bottom of the button.</summary>
    private void TransportButton_Paint(object? sender, PaintEventArgs e)
    {
        // Finds which key name the button stands for and draws that key's hint in the strip kept
        // by the bottom padding.
        var b = (Button)sender!;
        var key = b == btnGo ? "go" : b == btnStop ? "stop" : b == btnPause ? "pause" : b == btnPanic ? "panic" : b == btnDim ? "dim" : "";
        var hint = _console.KeyHint(key);
        // No hint is drawn when the console gives none for that key.
        if (string.IsNullOrEmpty(hint)) return;
        Color face = b.Enabled ? b.ForeColor : Color.FromArgb(120, 120, 130), back = b.BackColor;
        // Two parts text colour to one part background: white text on the GO green (32,150,72)
        // gives (180,220,194).
        var colour = Color.FromArgb(((int)face.R * 2 + back.R) / 3,
                                    ((int)face.G * 2 + back.G) / 3,
                                    ((int)face.B * 2 + back.B) / 3);
        // The band is the bottom padding plus 4 pixels high, and sits 2 pixels above the button's
        // bottom edge.
        var ch = b.Padding.Bottom + LogicalToDeviceUnits(4);
        var band = new Rectangle(0, b.Height - ch - LogicalToDeviceUnits(2), b.Width, ch);
        TextRenderer.DrawText(e.Graphics, hint, KeyHintFont, band, colour,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }

    /// <summary>Move the viewer: the action, with its page or tab.</summary>
    public void Navigate(string action, string value)
    {
        // Only the "page" and "tab" actions carry their value; every other action is sent without
        // one.
        var msg = new JsonObject { ["type"] = "nav", ["action"] = action };
        if (action == "page") msg["page"] = value;
        if (action == "tab") msg["tab"] = value;
        PostToViewer(msg);
    }

    /// <summary>Scroll transport from the keyboard: togglekey / slower / faster.</summary>
    public void ScrollCommand(string what, string value) =>
        PostToViewer(new JsonObject { ["type"] = "nav", ["action"] = "scroll", ["what"] = what, ["value"] = value });

    /// <summary>
    /// Sends the console's hidden page numbers on their own, after a page is hidden or the pages
    /// are restored.
    /// </summary>
    private void SendHiddenPages()
    {
        var pages = new JsonArray();
        foreach (int page in _console.ScriptHiddenPages) pages.Add(page);
        PostToViewer(new JsonObject { ["type"] = "hiddenPages", ["pages"] = pages });
    }

    /// <summary>
    /// Builds the same list of hidden page numbers, to go inside the "load" message.
    /// </summary>
    private JsonArray HiddenPagesJson()
    {
        var pages = new JsonArray();
        foreach (int page in _console.ScriptHiddenPages) pages.Add(page);
        return pages;
    }

    /// <summary>The show's script changed: send it to the viewer again.</summary>
    public void ScriptChanged()
    {
        // Clearing the path also makes Tick send the script again once the viewer is ready.
        _loadedScript = null;
        if (_viewerReady) SendScript();
    }

    #region file handling

    /// <summary>
    /// Builds one "load" message. When there is no file, the file is missing, it is too big or it
    /// cannot be read, the message has kind "none" and explains why; otherwise it carries the
    /// content, the current set and its marks.
    /// </summary>
    private void SendScript()
    {
        if (!_webReady) return;
        string? file = _console.ScriptFile;
        // Recorded before the file is read, so Tick stops asking for the script again even when
        // reading fails.
        _loadedScript = file ?? "";
        var msg = new JsonObject
        {
            ["type"] = "load",
            ["canChange"] = _console.CanChangeScript,
            ["dark"] = AppSettings.Current.ScriptDarkPages,
        };
        if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
        {
            msg["kind"] = "none";
            // "missing" is true only when a path is set but the file is not there.
            msg["title"] = string.IsNullOrWhiteSpace(file) ? "No script loaded" : "The script file is missing";
            msg["missing"] = !string.IsNullOrWhiteSpace(file);
            msg["text"] = string.IsNullOrWhiteSpace(file)
                ? (_console.CanChangeScript
                    ? "Load a PDF, a picture, a text file or a web page (📄 Script ▾ above, or the button below)."
                    : "A DESIGNER can load the script (📄 Script ▾ above).")
                : file;
            PostToViewer(msg);
            return;
        }
        try
        {
            // The file goes to the viewer as base64 (a text file goes as text).
            var info = new FileInfo(file);
            // 300 MB limit: a 350 MB file gets "… is 350 MB; Script View opens files up to 300
            // MB."
            if (info.Length > 300L * 1024 * 1024)
            {
                msg["kind"] = "none"; msg["title"] = "The script file is too big";
                msg["text"] = $"{Path.GetFileName(file)} is {info.Length / (1024 * 1024)} MB; Script View opens files up to 300 MB.";
                PostToViewer(msg); return;
            }
            // "loading" is sent before the file is read, so the viewer can show its name while it
            // waits.
            PostToViewer(new JsonObject { ["type"] = "loading", ["title"] = Path.GetFileName(file) });
            var kind = ScriptKind(file);
            msg["kind"] = kind;
            msg["title"] = Path.GetFileNameWithoutExtension(file);
            // Text files are sent as plain text; everything else is sent as base64 with a MIME
            // type from ImageMime.
            if (kind == "text")
                msg["text"] = File.ReadAllText(file);
            else
            {
                msg["data"] = Convert.ToBase64String(File.ReadAllBytes(file));
                msg["mime"] = ImageMime(file);
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Script View: couldn't read the script {file}", ex);
            msg["kind"] = "none";
            msg["title"] = "The script couldn't be read";
            msg["text"] = ex.Message;
            PostToViewer(msg);
            return;
        }
        // Set info and hidden pages go in only when the file was read; the early returns above
        // send the message without them.
        AddSetInfo(msg);
        msg["hiddenPages"] = HiddenPagesJson();
        string? marksJson = ScriptMarks.Load(file, CurrentSet);
        // Unreadable saved marks are logged and sent as null rather than dropping the load.
        try { msg["marks"] = string.IsNullOrWhiteSpace(marksJson) ? null : JsonNode.Parse(marksJson); }
        catch (Exception ex) { Log.Warn("Script View: the saved marks couldn't be read; starting with none.", ex); msg["marks"] = null; }
        PostToViewer(msg);
    }


    /// <summary>'pdf' | 'image' | 'text'</summary>
    public static string ScriptKind(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".pdf" => "pdf",
        ".png" or ".jpg" or ".gif" or ".bmp" or ".jpeg" or ".webp" => "image",
        ".txt" or ".text" or ".md" or ".fountain" => "text",
        _ => "pdf"
    };

    /// <summary>
    /// PNG is the fallback type; a PDF gets its own type here.
    /// </summary>
    private static string ImageMime(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".bmp" => "image/bmp",
        ".webp" => "image/webp",
        ".pdf" => "application/pdf",
        _ => "image/png",
    };

    /// <summary>The script menu, opened from the viewer's Script button; a second click
    /// closes it.</summary>
    private void ShowScriptMenu()
    {
        // A second click on the viewer's Script button closes the open menu.
        if (cmsScript.Visible) { cmsScript.Close(); return; }
        // The click that just closed the menu must not open it again.
        if ((DateTime.Now - _scriptMenuClosedAt).TotalMilliseconds < 350) return;
        bool canChange = _console.CanChangeScript;
        // Someone who cannot change the script sees every item disabled.
        foreach (ToolStripItem item in cmsScript.Items)
            item.Enabled = canChange;
        if (canChange && string.IsNullOrWhiteSpace(_console.ScriptFile))
            cmsScript.Items[3].Enabled = false;
        bool missing = !string.IsNullOrWhiteSpace(_console.ScriptFile) && !File.Exists(_console.ScriptFile);
        // A call sheet needs a script that has been sent to the viewer.
        _callSheetItem.Enabled = !string.IsNullOrEmpty(_loadedScript);
        _relinkItem.Visible = missing;
        _relinkItem.Enabled = canChange;
        _relinkItem.Text = canChange
            ? "Find the missing script (" + Path.GetFileName(_console.ScriptFile) + ")…"
            : "The script is missing: a DESIGNER can find it";
        cmsScript.Items[0].Text = canChange ? "Load a script (PDF, picture or text file)…" : "A DESIGNER can load the script";
        cmsScript.Show(Cursor.Position);
    }

    /// <summary>Draw the script with the chosen notes into a PDF the operator saves.</summary>
    private void PrintScript(string? setName, bool ownOnly = false)
    {
        // Asks where to save, stores the print request and its callback, and posts the request now
        // or on the next "ready".
        string? script = _loadedScript;
        // One print at a time, and only for a script whose file still exists.
        if (_printing || string.IsNullOrEmpty(script) || !File.Exists(script)) return;
        // The layers and heading are worked out before the dialog and captured by the callback
        // below.
        var layers = ScriptPrint.Layers(script, MasterSet, setName, ownOnly);
        string heading = ScriptPrint.Heading(MasterSet, setName, ownOnly);
        using var dlg = new SaveFileDialog
        {
            Title = "Save the printed script", Filter = "PDF (*.pdf)|*.pdf",
            FileName = ScriptPrint.FileNameFor(script, setName, ownOnly),
            InitialDirectory = Path.GetDirectoryName(script),
            OverwritePrompt = true,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        string file = dlg.FileName;
        _printing = true;
        _printRequest = ScriptPrint.Request(layers);
        _printPages = new List<byte[]>();
        // Runs later on the UI thread, either from "printDone" with the pages or from
        // ResumeRequests with an error.
        _printDone = async (pages, printError) =>
        {
            try
            {
                if (printError is null)
                {
                    // Null pages are dropped; if none are left, that counts as an error.
                    var good = pages.Where(p => p is not null).ToList()!;
                    if (good.Count == 0) { printError = "No pages were drawn."; }
                    else await Task.Run(() => ScriptPrint.Write(script, heading, layers, good!, file));
                }
            }
            catch (Exception ex) { printError = ex.Message; }
            // Cleared on every path, before the disposed check, so a later print is never blocked.
            _printing = false;
            if (IsDisposed) return;
            if (printError is not null)
            {
                Log.Warn("Script print failed: " + printError);
                StageMessageBox.Show(this, "The script couldn't be printed:\r\n" + printError, "Print the script",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Log.Info("Script printed: " + file);
            var done = StageDialog.Ask(this, "Print the script", "The printed script is ready.", file,
                DialogTone.Info, new[]
                {
                    new DialogChoice("open", "Open it", ChoiceStyle.Primary) { IsDefault = true },
                    new DialogChoice("folder", "Show in folder", ChoiceStyle.Normal),
                    new DialogChoice("close", "Close", ChoiceStyle.Cancel) { IsCancel = true },
                });
            try
            {
                // "Open it" hands the file to the shell; "Show in folder" selects it in Explorer.
                if (done.Key == "open") Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                else if (done.Key == "folder")
                    Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + file + "\"") { UseShellExecute = true });
            }
            catch (Exception ex) { Log.Warn("Couldn't open " + file, ex); }
        };
        // Not ready means the request waits and ResumeRequests posts it after the next "ready".
        _printSent = _webReady && _viewerReady;
        if (_printSent) PostToViewer(_printRequest);
    }

    /// <summary>Forget an asked-for call sheet.</summary>
    public void CancelCallSheet() { _callSheetProgress = null; _callSheetDone = null; _callSheetSent = false; }

    /// <summary>The viewer has (re)started: send requests that were waiting for it, and
    /// fail the ones it was already working on.</summary>
    private void ResumeRequests()
    {
        // Runs on every "ready". A request not yet sent is posted now. One that was already sent
        // was lost with the old page, so its callback gets an error.
        if (_callSheetDone != null)
        {
            if (!_callSheetSent)
            {
                // The request came before the viewer was ready: send it now.
                _callSheetSent = true;
                PostToViewer(new JsonObject { ["type"] = "callsheet" });
            }
            else
            {
                var done = _callSheetDone;
                CancelCallSheet();
                // The error is built as a JsonElement with an "error" property and cloned, so it
                // outlives its JsonDocument.
                var failed = System.Text.Json.JsonDocument.Parse(@"{""error"":""Script View restarted while reading the script. Try again.""}").RootElement.Clone();
                BeginInvoke((MethodInvoker)(() => done(failed)));
            }
        }
        if (_printDone != null)
        {
            if (!_printSent) { _printSent = true; PostToViewer(_printRequest!); }
            else
            {
                var done = _printDone;
                // All print state is cleared before the callback is posted, so a new print can
                // start.
                _printDone = null; _printRequest = null; _printPages = null; _printSent = false;
                BeginInvoke((MethodInvoker)(() => done(new List<byte[]>(), "Script View restarted while drawing the pages. Try again.")));
            }
        }
    }

    /// <summary>Ask the viewer to draw the whole script for a call sheet. Nothing is
    /// sent until the viewer has said it is ready.</summary>
    public void RequestCallSheet(Action<int, int>? progress, Action<JsonElement> done)
    {
        // A new request replaces any earlier callbacks.
        _callSheetProgress = progress;
        _callSheetDone = done;
        _callSheetSent = _webReady && _viewerReady;
        // Not ready yet: sent after the next READY.
        if (_callSheetSent) PostToViewer(new JsonObject { ["type"] = "callsheet" });
    }

    #endregion

    #region note sets

    /// <summary>
    /// The chosen set comes from this machine's settings; the master comes from the console's show.
    /// </summary>
    private string CurrentSet => ScriptMarks.CleanName(AppSettings.Current.ScriptMarkSet);

    private string MasterSet => ScriptMarks.CleanName(_console.ScriptMasterSet);

    /// <summary>
    /// The comparison ignores case, as every set-name comparison here does.
    /// </summary>
    private bool IsMasterCurrent => string.Equals(CurrentSet, MasterSet, StringComparison.OrdinalIgnoreCase);

    /// <summary>The master notes are locked for everyone but a designer.</summary>
    private bool CanEditCurrent => !IsMasterCurrent || _console.IsDesigner;

    /// <summary>
    /// Adds who may edit what to a message. The master set's marks are included only when the
    /// current set is not the master and a script is loaded; otherwise "master" is null.
    /// </summary>
    private void AddSetInfo(JsonObject msg)
    {
        msg["designer"] = _console.IsDesigner;
        msg["markSet"] = CurrentSet;
        msg["isMaster"] = IsMasterCurrent;
        msg["masterName"] = MasterSet;
        msg["canEdit"] = CanEditCurrent;
        msg["lockedReason"] = MasterLockedText;
        if (IsMasterCurrent || string.IsNullOrEmpty(_loadedScript))
        {
            msg["master"] = null;
            return;
        }
        string? masterJson = ScriptMarks.Load(_loadedScript, MasterSet);
        // Unreadable master marks are logged and sent as null.
        try { msg["master"] = string.IsNullOrWhiteSpace(masterJson) ? null : JsonNode.Parse(masterJson); }
        catch (Exception ex)
        {
            Log.Warn("Script notes: the master notes couldn't be read.", ex);
            msg["master"] = null;
        }
    }

    /// <summary>A designer copies one of their own marks into the master notes.</summary>
    private void CopyToMaster(string itemJson)
    {
        // Only a designer, working in a set other than the master, on a loaded script.
        if (!_console.IsDesigner || IsMasterCurrent || string.IsNullOrEmpty(_loadedScript)) return;
        try
        {
            var item = JsonNode.Parse(itemJson);
            string? masterJson = ScriptMarks.Load(_loadedScript, MasterSet);
            JsonNode? master = string.IsNullOrWhiteSpace(masterJson) ? null : JsonNode.Parse(masterJson);
            // A missing or item-less master starts as {"version":1,"items":[]}.
            if (master == null || master["items"] == null)
                master = new JsonObject { ["version"] = 1, ["items"] = new JsonArray() };
            master["items"]!.AsArray().Add(item);
            // A failed save calls MarksNotSaved and sends nothing to the viewer.
            if (!ScriptMarks.Save(_loadedScript, MasterSet, master.ToJsonString()))
            {
                _console.MarksNotSaved();
                return;
            }
            // Sends the set info again so that the viewer shows the new master item.
            var msg = new JsonObject { ["type"] = "markSet", ["name"] = CurrentSet };
            AddSetInfo(msg);
            PostToViewer(msg);
        }
        catch (Exception ex)
        {
            Log.Warn("Script notes: couldn't copy a mark to the master notes.", ex);
        }
    }

    private void MakeMaster(string setName)
    {
        // Only a designer can change which set is the master; the view then switches to that set.
        if (!_console.IsDesigner) return;
        _console.ScriptMasterSet = ScriptMarks.CleanName(setName);
        SwitchSet(setName, false);
    }

    /// <summary>The notes menu: the sets of this script, managing them, and printing.</summary>
    private void ShowSetMenu()
    {
        // Rebuilt on every opening, so the list of sets and the enabled items are always current.
        if (cmsSets.Visible) { cmsSets.Close(); return; }
        // The click that just closed the menu must not open it again.
        if ((DateTime.Now - _setMenuClosedAt).TotalMilliseconds < 350) return;
        cmsSets.Items.Clear();
        string script = _loadedScript ?? "";
        bool hasScript = script.Length > 0 && File.Exists(script);
        string current = CurrentSet;
        // A disabled heading item at the top of the menu.
        cmsSets.Items.Add(new ToolStripMenuItem("NOTE SETS — each is its own file next to the script") { Enabled = false });
        if (hasScript)
        {
            foreach (var name in ScriptMarks.SetNames(script))
            {
                // Copied into a local that the click handler captures.
                string setName = name;
                bool isMaster = string.Equals(setName, MasterSet, StringComparison.OrdinalIgnoreCase);
                cmsSets.Items.Add(new ToolStripMenuItem(setName + (isMaster ? "     ★ master" : ""), null, (_, _) => SwitchSet(setName, true))
                {
                    Checked = string.Equals(setName, current, StringComparison.OrdinalIgnoreCase)
                });
            }
        }
        cmsSets.Items.Add(new ToolStripSeparator());
        // "Main" is never renamed or deleted.
        bool isMain = string.Equals(current, "Main", StringComparison.OrdinalIgnoreCase);
        // && binds first: no rename for Main, or for the master unless the user is a designer.
        bool noRename = isMain || IsMasterCurrent && !_console.IsDesigner;
        // The master cannot be deleted, even by a designer.
        bool noDelete = isMain || IsMasterCurrent;
        var items = new ToolStripItem[]
        {
            new ToolStripMenuItem("New set (empty)…", null, (_, _) => NewSet(false)),
            new ToolStripMenuItem("Copy \"" + current + "\" as a new set…", null, (_, _) => NewSet(true)),
            new ToolStripMenuItem("Rename \"" + current + "\"…", null, (_, _) => RenameSet()) { Enabled = !noRename },
            new ToolStripMenuItem("Delete \"" + current + "\"…", null, (_, _) => DeleteSet())
            {
                Enabled = !noDelete,
                ToolTipText = IsMasterCurrent && !isMain ? "The master notes can't be deleted" : ""
            },
            new ToolStripMenuItem("★ Make \"" + current + "\" the master notes", null, (_, _) => MakeMaster(current))
            {
                Enabled = _console.IsDesigner && !IsMasterCurrent,
                ToolTipText = "The master notes are the show's own: everyone sees them (locked); only a designer changes them"
            },
            new ToolStripSeparator(),
            new ToolStripMenuItem("Save a copy of \"" + current + "\" to a file…", null, (_, _) => ExportSet()),
            new ToolStripMenuItem("Load notes from a file…", null, (_, _) => ImportSet()),
            new ToolStripMenuItem("Show the notes files in their folder", null, (_, _) => ShowSetFolder()),
        };
        foreach (var item in items)
        {
            // Without a script file, every set action is disabled.
            if (!hasScript) item.Enabled = false;
            cmsSets.Items.Add(item);
        }
        cmsSets.Items.Add(new ToolStripSeparator());
        // Disabled while a print is running.
        var print = new ToolStripMenuItem("🖨  Print the script (PDF)") { Enabled = hasScript && !_printing };
        if (hasScript)
        {
            foreach (var name in ScriptMarks.SetNames(script))
            {
                string setName = name;
                bool isMaster = string.Equals(setName, MasterSet, StringComparison.OrdinalIgnoreCase);
                print.DropDownItems.Add(new ToolStripMenuItem(
                    isMaster ? "★ " + setName + ": the master notes" : setName + "'s notes, with the master notes",
                    null, (_, _) => PrintScript(setName)));
            }
            print.DropDownItems.Add(new ToolStripSeparator());
            // A null set name asks for every set's notes combined.
            print.DropDownItems.Add(new ToolStripMenuItem("Everyone's notes combined (each tagged with its owner)", null,
                (_, _) => PrintScript(null)));
            // Each set other than the master also gets an entry that prints only its own notes.
            var others = ScriptMarks.SetNames(script)
                .Where(n => !string.Equals(n, MasterSet, StringComparison.OrdinalIgnoreCase)).ToList();
            if (others.Count > 0) print.DropDownItems.Add(new ToolStripSeparator());
            foreach (var name in others)
            {
                string setName = name;
                print.DropDownItems.Add(new ToolStripMenuItem(ScriptPrint.Heading(MasterSet, setName, true), null,
                    (_, _) => PrintScript(setName, true)));
            }
        }
        cmsSets.Items.Add(print);
        cmsSets.Show(Cursor.Position);
    }

    /// <summary>
    /// Saves the chosen set in the settings, then sends the viewer its set info and its marks, null
    /// when they cannot be read.
    /// </summary>
    private void SwitchSet(string setName, bool offerMaster = true)
    {
        string name = ScriptMarks.CleanName(setName);
        AppSettings.Current.ScriptMarkSet = name;
        AppSettings.Current.Save();
        var msg = new JsonObject { ["type"] = "markSet", ["name"] = name };
        AddSetInfo(msg);
        string? marksJson = ScriptMarks.Load(_loadedScript, name);
        try { msg["marks"] = string.IsNullOrWhiteSpace(marksJson) ? null : JsonNode.Parse(marksJson); }
        catch (Exception ex)
        {
            Log.Warn("Script notes: the set \"" + name + "\" couldn't be read.", ex);
            msg["marks"] = null;
        }
        PostToViewer(msg);
    }

    private string? AskSetName(string title, string suggestion)
    {
        // Null when the dialog is cancelled; otherwise the name is cleaned.
        string? name = StageDialog.AskText(this, title, "Name of the set (e.g. Stage manager, Sound op, Lights)", suggestion);
        return name == null ? null : ScriptMarks.CleanName(name);
    }

    private bool SetTaken(string setName)
    {
        // Compares without regard to case and tells the user when the name is taken.
        if (ScriptMarks.SetNames(_loadedScript).Any(n => string.Equals(n, setName, StringComparison.OrdinalIgnoreCase)))
        {
            StageMessageBox.Show(this, "There's already a set called \"" + setName + "\".", "Script notes",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }
        return false;
    }

    private void NewSet(bool copyCurrent)
    {
        // A copy suggests the current name plus " copy"; a new set suggests nothing.
        string? name = AskSetName(copyCurrent ? "Copy the notes" : "New set of notes", copyCurrent ? CurrentSet + " copy" : "");
        if (name == null || SetTaken(name)) return;
        string? json = copyCurrent ? ScriptMarks.Load(_loadedScript, CurrentSet) : null;
        // A copy of the master notes leaves its tabs behind.
        if (copyCurrent && IsMasterCurrent && !string.IsNullOrWhiteSpace(json))
            json = WithoutTabs(json);
        // A new set starts as an empty document with version 1 and no items.
        ScriptMarks.Save(_loadedScript, name, json ?? "{\"version\":1,\"items\":[]}");
        SwitchSet(name, true);
    }

    /// <summary>
    /// Removes items whose type is "tab", walking backwards so that removing one does not skip the
    /// next. If the JSON cannot be parsed or read, it is returned as it was.
    /// </summary>
    private static string WithoutTabs(string json)
    {
        try
        {
            var root = JsonNode.Parse(json);
            var items = root?["items"]?.AsArray();
            if (items == null) return json;
            for (int i = items.Count - 1; i >= 0; i--)
                if (items[i]?["type"]?.GetValue<string>() == "tab")
                    items.RemoveAt(i);
            return root!.ToJsonString();
        }
        catch (Exception)
        {
            return json;
        }
    }

    private void RenameSet()
    {
        string oldName = CurrentSet;
        string? name = AskSetName("Rename the notes", oldName);
        // Cancelled, unchanged apart from case, or already taken: nothing is renamed.
        if (name == null || string.Equals(name, oldName, StringComparison.OrdinalIgnoreCase) || SetTaken(name)) return;
        string? json = ScriptMarks.Load(_loadedScript, oldName);
        bool wasMaster = IsMasterCurrent;
        // The old set is deleted only after the new name has been saved.
        if (ScriptMarks.Save(_loadedScript, name, json ?? "{\"version\":1,\"items\":[]}"))
            ScriptMarks.Delete(_loadedScript, oldName);
        // When a designer renames the master, the master name follows it.
        if (wasMaster && _console.IsDesigner) _console.ScriptMasterSet = name;
        SwitchSet(name, !wasMaster);
    }

    private void DeleteSet()
    {
        string name = CurrentSet;
        // The master and "Main" cannot be deleted; the menu item is disabled for them too.
        if (IsMasterCurrent || string.Equals(name, "Main", StringComparison.OrdinalIgnoreCase)) return;
        var answer = StageDialog.Ask(this, "Script notes", "Delete the notes \"" + name + "\"?",
            "Its highlights, pen marks, notes and cue buttons are deleted. The script and other sets stay.",
            DialogTone.Warning, new[]
            {
                new DialogChoice("delete", "Delete", ChoiceStyle.Danger),
                new DialogChoice("cancel", "Cancel", ChoiceStyle.Cancel) { IsCancel = true, IsDefault = true },
            });
        if (answer.Key != "delete") return;
        bool wasMaster = IsMasterCurrent;
        ScriptMarks.Delete(_loadedScript, name);
        if (wasMaster) _console.ScriptMasterSet = "Main";
        // After a delete, the view falls back to "Main".
        SwitchSet("Main", false);
    }

    private void ExportSet()
    {
        // The name is "<script> - <set>", which ImportSet splits back at the last " - ".
        string name = Path.GetFileNameWithoutExtension(_loadedScript) + " - " + CurrentSet;
        using var dlg = new SaveFileDialog
        {
            Title = "Save a copy of the notes",
            Filter = "VellaVia script notes (*.sonusnotes)|*.sonusnotes",
            FileName = name + ".sonusnotes",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // A set with no saved marks is written out as an empty document.
        string json = ScriptMarks.Load(_loadedScript, CurrentSet) ?? "{\"version\":1,\"items\":[]}";
        if (!ScriptMarks.TryWrite(dlg.FileName, json))
            StageMessageBox.Show(this, "The notes couldn't be saved there.", "Script notes",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void ImportSet()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Load notes",
            Filter = "VellaVia script notes (*.sonusnotes)|*.sonusnotes|All files|*.*",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        string json;
        try
        {
            json = File.ReadAllText(dlg.FileName);
            var node = JsonNode.Parse(json);
            // A file is accepted only if it parses as JSON and has an "items" property.
            if (node == null || node["items"] == null) throw new InvalidDataException("No marks in it.");
        }
        catch (Exception)
        {
            StageMessageBox.Show(this, "That file isn't VellaVia script notes.", "Script notes",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // "Script - Set.sonusnotes" suggests the set's own name.
        string suggestion = Path.GetFileNameWithoutExtension(dlg.FileName);
        // "Hamlet - Sound op" suggests "Sound op"; the last " - " is used, so a script name with a
        // dash still works.
        int dash = suggestion.LastIndexOf(" - ", StringComparison.Ordinal);
        if (dash >= 0) suggestion = suggestion.Substring(dash + 3);
        string? setName = AskSetName("Load notes", ScriptMarks.CleanName(suggestion));
        if (setName == null) return;
        // The set must both be listed and have a file before the replace question is asked.
        if (ScriptMarks.SetNames(_loadedScript).Any(n => string.Equals(n, setName, StringComparison.OrdinalIgnoreCase))
            && ScriptMarks.Exists(_loadedScript, setName))
        {
            var answer = StageDialog.Ask(this, "Script notes", "Replace the notes \"" + setName + "\"?",
                "That set already has notes.", DialogTone.Warning, new[]
                {
                    new DialogChoice("replace", "Replace", ChoiceStyle.Danger),
                    new DialogChoice("cancel", "Cancel", ChoiceStyle.Cancel) { IsCancel = true, IsDefault = true },
                });
            if (answer.Key != "replace") return;
        }
        // Checked after the replace question: a non-designer can never load over the master.
        if (string.Equals(setName, MasterSet, StringComparison.OrdinalIgnoreCase) && !_console.IsDesigner)
        {
            StageMessageBox.Show(this, "\"" + setName + "\" is the master notes: only a designer can replace them. Give these notes another name.",
                "Script notes", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!ScriptMarks.Save(_loadedScript, setName, json))
        {
            _console.MarksNotSaved();
            return;
        }
        SwitchSet(setName, true);
    }

    private void ShowSetFolder()
    {
        // Looks for the set's file beside the script, then at its other location; if neither
        // exists, the script's folder is opened.
        string file = ScriptMarks.FileBeside(_loadedScript, CurrentSet);
        if (!File.Exists(file)) file = ScriptMarks.FileFallback(_loadedScript, CurrentSet);
        try
        {
            if (File.Exists(file))
                Process.Start("explorer.exe", "/select,\"" + file + "\"");
            else
                Process.Start(new ProcessStartInfo(Path.GetDirectoryName(_loadedScript)!) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warn("Script notes: couldn't open the folder.", ex);
        }
    }

    #endregion

    #region messages

    /// <summary>
    /// The script path last sent to the viewer: "" when there is no script, null to force it to be
    /// sent again.
    /// </summary>
    private string? _loadedScript;

    /// <summary>
    /// Messages are dropped without notice until the viewer is ready, which is why call sheets and
    /// prints track whether they were sent.
    /// </summary>
    private void PostToViewer(JsonObject msg)
    {
        if (!_webReady || !_viewerReady || _web.CoreWebView2 == null) return;
        try { _web.CoreWebView2.PostWebMessageAsJson(msg.ToJsonString()); }
        catch (Exception ex) { Log.Warn("Script View: couldn't talk to the script viewer.", ex); }
    }

    /// <summary>
    /// Handles each message from the viewer by its "type". Work that opens menus or dialogs or runs
    /// callbacks is posted with BeginInvoke, so it runs after this handler returns.
    /// </summary>
    private void Web_MessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // The document is disposed on return, so any element kept for later is cloned or
            // copied as raw text first.
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var t)) return;
            switch (t.GetString())
            {
                // The order matters: mark the viewer ready, clear the signatures, send the script,
                // push the cues and state through Tick, then deal with waiting requests.
                case "ready":
                    _viewerReady = true;
                    _cueSignature = ""; _stateSignature = "";
                    SendScript();
                    Tick(null, EventArgs.Empty);
                    ResumeRequests();
                    break;

                case "printPage":
                    // Page images are added only while a print is running.
                    _printPages?.Add(ScriptPrint.Picture(root));
                    break;

                case "printDone":
                    {
                        // All print state is cleared before the callback runs; without an "error"
                        // string the print counts as successful.
                        var finished = _printDone;
                        var printPages = _printPages ?? new List<byte[]>();
                        string? printError = root.TryGetProperty("error", out var pe) && pe.ValueKind == JsonValueKind.String
                            ? pe.GetString() : null;
                        _printDone = null; _printPages = null; _printRequest = null; _printSent = false;
                        if (finished != null)
                            BeginInvoke((MethodInvoker)(() => finished(printPages, printError)));
                    }
                    break;

                case "callsheetProgress":
                    {
                        // A missing or non-integer count is taken as 0.
                        int doneCount = root.TryGetProperty("done", out var dn) && dn.TryGetInt32(out var dv) ? dv : 0;
                        int total = root.TryGetProperty("total", out var tt) && tt.TryGetInt32(out var tv) ? tv : 0;
                        var progress = _callSheetProgress;
                        if (progress != null)
                            BeginInvoke((MethodInvoker)(() => progress(doneCount, total)));
                    }
                    break;

                case "callsheet":
                    {
                        // Cloned so that the reply outlives the disposed document.
                        var reply = root.Clone();
                        var finished = _callSheetDone;
                        _callSheetDone = null; _callSheetProgress = null; _callSheetSent = false;
                        if (finished != null)
                            BeginInvoke((MethodInvoker)(() => finished(reply)));
                    }
                    break;

                case "marks":
                    // Ignored when there is no data or no script is loaded.
                    if (!root.TryGetProperty("data", out var d) || string.IsNullOrEmpty(_loadedScript)) break;
                    if (!CanEditCurrent)
                    {
                        // Nothing lands in the master notes unless a designer made it.
                        Log.Warn("Script notes: the master notes can't be changed outside DESIGNER; change ignored.");
                        break;
                    }
                    // The viewer's data is saved exactly as received.
                    if (!ScriptMarks.Save(_loadedScript, CurrentSet, d.GetRawText()))
                        _console.MarksNotSaved();
                    break;

                case "fire":
                    // Unknown actions are ignored.
                    var action = StringProp(root, "action");
                    var id = StringProp(root, "id");
                    switch (action)
                    {
                        case "cue": _console.GoCue(id); break;
                        case "hit": _console.FireHit(id); break;
                        case "go": _console.Go(); break;
                        case "stop": _console.StopAll(); break;
                        case "pause": _console.TogglePause(); break;
                        case "panic": _console.Panic(); break;
                        case "dim": _console.ToggleDim(); break;
                        case "stophits": _console.StopHits(); break;
                    }
                    break;

                case "key":
                    // A stage key pressed while the viewer has focus.
                    var keys = KeyFromCode(StringProp(root, "code"));
                    // A browser key code that KeyFromCode cannot map is dropped.
                    if (keys == Keys.None) return;
                    if (BoolProp(root, "shift")) keys |= Keys.Shift;
                    if (BoolProp(root, "ctrl")) keys |= Keys.Control;
                    if (BoolProp(root, "alt")) keys |= Keys.Alt;
                    // The scroll keys take the key first, as in ProcessCmdKey.
                    if (ScrollSpeedKey(keys)) return;
                    // NumpadEnter maps to Return, with the numpad flag set from the code.
                    _console.HandleKey(keys, StringProp(root, "code") == "NumpadEnter");
                    break;

                case "scriptMenu":
                    BeginInvoke((MethodInvoker)ShowScriptMenu);
                    break;

                case "hidePage":
                    // Designer only; the hidden page list is sent back to the viewer after the
                    // change.
                    if (_console.IsDesigner && root.TryGetProperty("page", out var hp) && hp.ValueKind == JsonValueKind.Number)
                    { _console.HideScriptPage(hp.GetInt32()); SendHiddenPages(); }
                    break;

                case "restorePages":
                    if (_console.IsDesigner)
                    { _console.RestoreScriptPages(); SendHiddenPages(); }
                    break;

                case "copyToMaster":
                    if (!root.TryGetProperty("item", out var itemElement)) break;
                    {
                        string itemJson = itemElement.GetRawText();
                        BeginInvoke((MethodInvoker)(() => CopyToMaster(itemJson)));
                    }
                    break;

                case "page":
                    // The page on screen has changed: tell the console which script page is up.
                    var page = root.TryGetProperty("page", out var pg) && pg.ValueKind == JsonValueKind.Number
                        ? pg.GetInt32() : 0;
                    // Only while Script View is up.
                    if (!Visible) break;
                    // Missing page numbers are sent as 0.
                    var pages = root.TryGetProperty("pages", out var pc) && pc.ValueKind == JsonValueKind.Number ? pc.GetInt32() : 0;
                    _console.ScriptPageShown(page, StringProp(root, "tab"), pages);
                    break;

                case "scrollState":
                    // Auto-scroll was switched on or off INSIDE the viewer: keep this
                    // window's copy of the state in step.
                    _autoScrollOn = BoolProp(root, "auto");
                    break;

                case "closeMenus":
                    // One of the viewer's own dropdowns is opening: close this window's
                    // menus so the two cannot both be up at once.
                    BeginInvoke((MethodInvoker)(() =>
                    {
                        if (cmsScript.Visible) cmsScript.Close();
                        if (cmsSets.Visible) cmsSets.Close();
                    }));
                    break;

                case "setMenu":
                    BeginInvoke((MethodInvoker)ShowSetMenu);
                    break;

                case "dark":
                    // The dark-pages choice is saved at once.
                    AppSettings.Current.ScriptDarkPages = BoolProp(root, "value");
                    AppSettings.Current.Save();
                    break;

                case "scriptLoad":
                    BeginInvoke((MethodInvoker)(() =>
                    {
                        // Permission is checked again when the posted call runs.
                        if (_console.CanChangeScript)
                            _console.ChooseScriptFile(this);
                    }));
                    break;

                case "scriptRelink":
                    BeginInvoke((MethodInvoker)(() =>
                    {
                        if (_console.CanChangeScript)
                            _console.RelinkScript(this);
                    }));
                    break;

                case "error":
                    Log.Warn("Script View: " + StringProp(root, "text"));
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Script View: a message from the script viewer couldn't be handled.", ex);
        }
    }

    /// <summary>
    /// "" when the property is missing or is not a string.
    /// </summary>
    private static string StringProp(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    /// <summary>
    /// Only a JSON true counts; a missing property or any other value is false.
    /// </summary>
    private static bool BoolProp(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>A browser key code (KeyA, Digit1, F5, Numpad0, Space…) as Keys.</summary>
    private static Keys KeyFromCode(string code)
    {
        // "KeyA" becomes Keys.A and "Digit1" becomes Keys.D1, because these names match Keys names
        // after the prefix is changed.
        if (string.IsNullOrEmpty(code)) return Keys.None;
        if (code.StartsWith("Key") && code.Length == 4)
            return (Keys)Enum.Parse(typeof(Keys), code[3..]);
        if (code.StartsWith("Digit") && code.Length == 6)
            return (Keys)Enum.Parse(typeof(Keys), "D" + code[5..]);
        // F1 to F24 already have the same names in Keys.
        if (code.StartsWith("F") && code.Length <= 3 && int.TryParse(code[1..], out var f) && f >= 1 && f <= 24)
            return (Keys)Enum.Parse(typeof(Keys), code);
        // "Numpad7" becomes Keys.NumPad7.
        if (code.StartsWith("Numpad") && code.Length == 7 && char.IsDigit(code[6]))
            return (Keys)Enum.Parse(typeof(Keys), "NumPad" + code[6]);
        // Any other code not listed here maps to Keys.None.
        return code switch
        {
            "Space" => Keys.Space, "Enter" or "NumpadEnter" => Keys.Return, "Escape" => Keys.Escape,
            "NumpadAdd" => Keys.Add, "NumpadSubtract" => Keys.Subtract, "NumpadMultiply" => Keys.Multiply,
            "NumpadDivide" => Keys.Divide, "NumpadDecimal" => Keys.Decimal, "Backspace" => Keys.Back,
            "Tab" => Keys.Tab, "Pause" => Keys.Pause, "ScrollLock" => Keys.Scroll, "Insert" => Keys.Insert,
            "Delete" => Keys.Delete, "Minus" => Keys.OemMinus, "Equal" => Keys.Oemplus, "Comma" => Keys.Oemcomma,
            "Period" => Keys.OemPeriod, "Slash" => Keys.OemQuestion, "Semicolon" => Keys.OemSemicolon,
            "Quote" => Keys.OemQuotes, "BracketLeft" => Keys.OemOpenBrackets, "BracketRight" => Keys.OemCloseBrackets,
            "Backslash" => Keys.OemPipe, "Backquote" => Keys.Oemtilde,
            _ => Keys.None,
        };
    }
    #endregion
}
