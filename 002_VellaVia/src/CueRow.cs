/*
 * Paints one cue row from its CueItem and from the play state pushed in through SetPlayState and
 * the setters, most of which repaint only when the value changes. OnPaint lays the row out from
 * the right edge leftwards: tools, mode pill, time, stop square, then badges, and the name gets
 * what is left. A press is stored by OnMouseDown, and OnMouseUp turns the pressed point into one
 * event through ZoneAt, while OnMouseMove starts a reorder drag instead. StopRect and ZoneAt
 * repeat OnPaint's layout arithmetic, so any change to widths or gaps must be made in all three.
 * ZoneAt also reads the MISSING badge rectangle that the last paint stored.
 */
namespace VellaVia;

using System.ComponentModel;
using System.Drawing.Drawing2D;

/// <summary>
/// One row of the cue list, drawn entirely: the page strip and grip on the left, the number (a
/// container's ▸/▾), the name, the behaviour badges and the time on the right, the play-mode pill,
/// and Edit / Duplicate / Remove while the list isn't locked. The notes run along a second,
/// muted line, the waveform sits behind the name, and the row fills while its cue plays. The row
/// is also the drag data of a reorder.
/// </summary>
[DesignerCategory("Code")]
public class CueRow : UserControl
{
    // Logical widths of the right-hand parts.
    const int Band = 42, IconsW = 96, ModeW = 126, TimeW = 70, StopW = 22, NameLeft = 72;

    /// <summary>
    /// Shared by every row and never disposed per row.
    /// </summary>
    static readonly Font NumberFont = new("Segoe UI", 10f, FontStyle.Bold);
    static readonly Font ContainerFont = new("Segoe UI", 12f, FontStyle.Bold);
    static readonly Font TimeFont = new("Consolas", 10f, FontStyle.Bold);
    static readonly Font BadgeFont = new("Segoe UI", 7f, FontStyle.Bold);
    static readonly Font PillFont = new("Segoe UI", 8.5f);

    static readonly Color RowBack = Color.FromArgb(28, 28, 34);
    static readonly Color ContainerBack = Color.FromArgb(50, 46, 64);
    /// <summary>
    /// Alpha 40: a light blue wash over whatever background the row already has.
    /// </summary>
    static readonly Color SelectedTint = Color.FromArgb(40, 90, 170, 255);
    static readonly Color SelectedEdge = Color.FromArgb(120, 90, 170, 255);
    static readonly Color Amber = Color.FromArgb(255, 178, 60);
    static readonly Color Wave = Color.FromArgb(60, 160, 170, 200);
    static readonly Color WavePlayed = Color.FromArgb(90, 120, 230, 150);
    static readonly Color ModeBack = Color.FromArgb(36, 36, 44);
    static readonly Color ModeEdge = Color.FromArgb(150, 150, 165);
    static readonly Color ToolBack = Color.FromArgb(44, 44, 52);
    static readonly Color BadgeStatus = Color.FromArgb(150, 50, 50);
    static readonly Color BadgeBehaviour = Color.FromArgb(52, 52, 64);
    static readonly Color BadgeWaiting = Color.FromArgb(150, 100, 20);
    static readonly Color BadgeTrigger = Color.FromArgb(40, 90, 130);
    static readonly Color BadgeAudio = Color.FromArgb(50, 90, 60);
    static readonly Color BadgeFx = Color.FromArgb(90, 60, 120);
    static readonly Color BadgeOutput = Color.FromArgb(30, 100, 100);

    /// <summary>
    /// Where a press landed; None means a plain row click or the start of a drag.
    /// </summary>
    enum Zone { None, Toggle, Mode, Stop, Edit, Duplicate, Remove, Relink }

    /// <summary>
    /// _selectionOrder follows the SelectionOrder rule: 0 none, -1 the single selected row, n the
    /// n-th of several.
    /// </summary>
    int _number, _childCount, _selectionOrder;
    bool _locked, _playhead, _playing, _paused;
    double _progress;
    string _timeText, _tcLive = "";
    string? _wait;
    Color _pageColor = Color.Empty;
    /// <summary>
    /// The press point; the zone is decided from here rather than from where the button is
    /// released.
    /// </summary>
    Point _downAt;
    /// <summary>
    /// _down is armed by a left press and cleared by the release or by a drag starting, so one
    /// press raises at most one click event.
    /// </summary>
    bool _down, _dragging;
    // Where the badges were drawn, so a click on MISSING can ask for a relink.
    Rectangle _missingBadge;

    /// <summary>
    /// Each of the click events is raised from OnMouseUp for the matching zone; SettingsChanged
    /// follows a play-mode change from the pill menu, and DragStarting comes just before
    /// DoDragDrop.
    /// </summary>
    public event EventHandler? ToggleCollapseRequested, RowClicked, RowDoubleClicked, EditRequested,
        RemoveRequested, StopRequested, DuplicateRequested, RelinkRequested, SettingsChanged, DragStarting;
    /// <summary>A reorder drag ended, with what the drop did with it.</summary>
    public event Action<CueRow, DragDropEffects>? DragFinished;

    public CueRow(CueItem cue)
    {
        Cue = cue;
        // Containers show no time of their own.
        _timeText = cue.IsContainer ? "" : cue.IdleTimeText;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        // Without the Selectable style a click does not move keyboard focus onto the row.
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        AllowDrop = true;
        Cursor = Cursors.Hand;
        Margin = new Padding(0, 0, 0, 3);
        // The first height already includes the notes lines.
        Height = WantedHeight();
    }

    public CueItem Cue { get; }

    /// <summary>The shown number (its place in the list, counted from 1).</summary>
    public int Number { get => _number; set { if (value == _number) return; _number = value; Invalidate(); } }

    /// <summary>A container's number of cues inside it, shown after its name.</summary>
    public int ChildCount { get => _childCount; set { if (value == _childCount) return; _childCount = value; Invalidate(); } }

    /// <summary>Out of Designer: no tools, no mode menu, no drag.</summary>
    public bool Locked { get => _locked; set { if (value == _locked) return; _locked = value; Invalidate(); } }

    /// <summary>The playback marker sits on this row.</summary>
    public bool IsPlayhead { get => _playhead; set { if (value == _playhead) return; _playhead = value; Invalidate(); } }

    /// <summary>0 = not selected, -1 = the one selected row (no badge), n = picked n-th of several.</summary>
    public int SelectionOrder { get => _selectionOrder; set { if (value == _selectionOrder) return; _selectionOrder = value; Invalidate(); } }

    /// <summary>The colour of the row's cue page, or Color.Empty for no strip.</summary>
    public Color PageColor { get => _pageColor; set => _pageColor = value; }

    /// <summary>The countdown of a running wait ("POST-WAIT\n3.2 s", "NEXT IN\n…"), or null.</summary>
    public string? WaitCountdown { get => _wait; set { if (value == _wait) return; _wait = value; Invalidate(); } }

    /// <summary>The timecode this row's cue is sending now, or "".</summary>
    public string TcLiveText { get => _tcLive; set { value ??= ""; if (value == _tcLive) return; _tcLive = value; Invalidate(); } }

    /// <summary>
    /// Snapshot of the last accepted SetPlayState values, so callers can compare without touching
    /// the row.
    /// </summary>
    public bool PlayingNow => _playing;
    public bool PausedNow => _paused;
    public double ProgressNow => _progress;
    public string TimeTextNow => _timeText;

    /// <summary>The playing state as the timer sees it; repaints only on a visible change.</summary>
    public void SetPlayState(bool playing, bool paused, double progress, string timeText)
    {
        // Progress is clamped to 0..1, so 1.3 paints as a full row and -0.2 as none.
        progress = Math.Max(0, Math.Min(1, progress));
        timeText ??= "";
        // Progress moves under 0.001 are ignored: on a 60 s cue that is up to 0.06 s without a
        // repaint.
        if (playing == _playing && paused == _paused && timeText == _timeText &&
            Math.Abs(progress - _progress) < 0.001) return;
        _playing = playing; _paused = paused; _progress = progress; _timeText = timeText;
        Invalidate();
    }

    /// <summary>Re-reads the cue: the height follows its notes, and the row repaints.</summary>
    public void RefreshFromCue()
    {
        // While playing, the time text belongs to the timer; only an idle row re-reads the cue's
        // idle time.
        if (!_playing) _timeText = Cue.IsContainer ? "" : Cue.IdleTimeText;
        int h = WantedHeight();
        // Height is set only on a real change, so the parent's layout is not disturbed for
        // nothing.
        if (Height != h) Height = h;
        Invalidate();
    }

    /// <summary>
    /// Logical to device pixels: at 150 % scaling S(42) is 63.
    /// </summary>
    int S(int logical) => LogicalToDeviceUnits(logical);

    int NoteLines
    {
        get
        {
            var notes = (Cue.Notes ?? "").Trim();
            // 0 for blank notes, 2 once any line break survives the trim, else 1; longer notes
            // still count as two lines and are cut off with an ellipsis when painted.
            return notes.Length == 0 ? 0 : notes.Contains('\n') ? 2 : 1;
        }
    }

    /// <summary>
    /// At 96 DPI with one notes line: 42 + 4 + the notes font height.
    /// </summary>
    int WantedHeight() => S(Band) + (NoteLines == 0 ? 0 : S(4) + Theme.NotesFont.Height * NoteLines);

    /// <summary>
    /// WaveformView 1 forces the waveform on, 2 forces it off, any other value follows the app
    /// setting; the feature switch and a playable, present file are needed in every case.
    /// </summary>
    bool ShowsWaveform => Features.RowWaveforms && !Cue.IsEmpty && !Cue.IsYouTube && !Cue.IsMissing
                          && !Cue.IsContainer
                          && (Cue.WaveformView == 1 || (Cue.WaveformView != 2 && AppSettings.Current.CueWaveforms));

    // ---- painting ----------------------------------------------------------------------------

    protected override void OnPaint(PaintEventArgs e)
    {
        // mid is the vertical centre of the top band; icons, badges and the pill are centred on it
        // even when notes make the row taller.
        var g = e.Graphics;
        int w = Width, h = Height, band = S(Band), mid = band / 2;
        // Background priority: disabled, then missing, then playhead, then container, then plain.
        Color back = Cue.Disabled ? Theme.DisabledBack : Cue.IsMissing ? Theme.MissingBack
            : _playhead ? Theme.RowPlayheadBack : Cue.IsContainer ? ContainerBack : RowBack;
        using (var b = new SolidBrush(back)) g.FillRectangle(b, 0, 0, w, h);
        // The playhead row keeps its own colour rather than the selection wash.
        if (_selectionOrder != 0 && !_playhead) Fill(g, SelectedTint, new Rectangle(0, 0, w, h));
        // Drawn before the progress fill so the fill lies over the waveform.
        DrawWaveform(g, w, mid);
        if (_playing || _paused)
        {
            // Width 800 at progress 0.25 gives a 200-px tint with a 3-px bar along the bottom.
            int pw = (int)Math.Round(w * _progress);
            Color edge = _paused ? Theme.PausedEdge : Theme.PlayingEdge;
            Fill(g, Color.FromArgb(60, edge), new Rectangle(0, 0, pw, h));
            Fill(g, edge, new Rectangle(0, h - S(3), pw, S(3)));
        }
        // The missing edge takes the place of the page strip.
        if (Cue.IsMissing) Fill(g, Theme.MissingEdge, new Rectangle(0, 0, S(4), h));
        else if (!_pageColor.IsEmpty) Fill(g, _pageColor, new Rectangle(0, 0, S(4), h));
        // The playhead outline is drawn inset 2 px; a selected row gets a 1-px edge instead.
        if (_playhead)
            using (var pen = new Pen(Theme.Playhead, S(2)) { Alignment = PenAlignment.Inset })
                g.DrawRectangle(pen, 0, 0, w - 1, h - 1);
        else if (_selectionOrder != 0)
            using (var pen = new Pen(SelectedEdge)) g.DrawRectangle(pen, 0, 0, w - 1, h - 1);

        // Text colour follows the same disabled-before-missing priority as the background.
        Color ink = Cue.Disabled ? Theme.TextDim : Cue.IsMissing ? Color.FromArgb(255, 120, 120) : Theme.TextBright;
        // The grip: three short lines, while rows can be dragged.
        if (!_locked)
            using (var grip = new Pen(Theme.TextDim, 1.5f))
                for (int i = -1; i <= 1; i++) g.DrawLine(grip, S(10), mid + i * S(5), S(20), mid + i * S(5));
        // The several-selected badge sits on the grip.
        if (_selectionOrder > 0)
        {
            // Only positive orders get the number badge; -1 shows the wash alone.
            var badge = new Rectangle(S(6), mid - S(8), S(18), S(16));
            Fill(g, Color.FromArgb(90, 170, 255), badge);
            TextRenderer.DrawText(g, _selectionOrder.ToString(), BadgeFont, badge, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        // The playhead's triangle, then the number (a container's ▸/▾) right-aligned before the name.
        if (_playhead && !Cue.IsContainer)
            using (var pb = new SolidBrush(Theme.Playhead))
                g.FillPolygon(pb, new[] { new Point(S(26), mid - S(6)), new Point(S(34), mid), new Point(S(26), mid + S(6)) });
        // Ends at S(64), right-aligned just before the name starts at S(72).
        var numRect = new Rectangle(S(30), 0, S(34), band);
        if (Cue.IsContainer)
            TextRenderer.DrawText(g, Cue.Collapsed ? "▸" : "▾", ContainerFont, numRect, Theme.TextBright,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        else
            TextRenderer.DrawText(g, _number.ToString(), NumberFont, numRect, _playhead ? Theme.Playhead : Theme.TextDim,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);

        // A locked row reserves no tool area, so the pill and time move out to the right edge.
        int iconsLeft = w - (_locked ? 0 : S(IconsW));
        if (!_locked) DrawTools(g, iconsLeft, mid);
        // 12-px gap between the pill and the tools.
        int modeLeft = iconsLeft - S(12) - S(ModeW);
        if (!Cue.IsContainer)
        {
            var pill = new Rectangle(modeLeft, mid - S(12), S(ModeW), S(24));
            // A locked pill is darker, has no caret and so leaves only 2 px of text margin instead
            // of 16.
            Fill(g, _locked ? ToolBack : ModeBack, pill);
            using (var pen = new Pen(ModeEdge)) g.DrawRectangle(pen, pill);
            CueModeIcons.Draw(g, Cue.Mode, new Rectangle(pill.X + S(5), mid - S(7), S(14), S(14)), Theme.TextBright);
            TextRenderer.DrawText(g, CueModeNames.Caption(Cue.Mode), PillFont,
                new Rectangle(pill.X + S(24), pill.Y, pill.Width - S(24) - S(_locked ? 2 : 16), pill.Height), Theme.TextBright,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            if (!_locked)
            {
                // The dropdown caret: the pill opens the play-mode menu.
                int cx = pill.Right - S(9);
                using var caret = new SolidBrush(Theme.TextBright);
                g.FillPolygon(caret, new[] { new Point(cx - S(4), mid - S(2)), new Point(cx + S(4), mid - S(2)), new Point(cx, mid + S(3)) });
            }
        }
        // A container has no pill, so its time sits against the tools.
        int timeRight = (Cue.IsContainer ? iconsLeft : modeLeft) - S(10);
        var timeRect = new Rectangle(timeRight - S(TimeW), 0, S(TimeW), band);
        TextRenderer.DrawText(g, _timeText, TimeFont, timeRect, _playing ? Theme.TcRunning : Theme.TextDim,
            TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        // right is the running left edge as parts are placed leftwards from the time.
        int right = timeRect.Left - S(6);
        if (_playing && !Cue.IsContainer)
        {
            // The stop square beside a playing cue's time.
            right -= S(StopW);
            // Sits at timeRect.Left − 6 − StopW, the same point StopRect computes for hit testing.
            var stop = StopRect();
            Fill(g, ToolBack, stop);
            Fill(g, Theme.TextBright, Rectangle.Inflate(stop, -S(6), -S(6)));
            right -= S(6);
        }

        // Badges from the right; one that would reach the name is dropped, with all after it.
        _missingBadge = Rectangle.Empty;
        // Badges must leave at least 120 px for the name; the first one that doesn't fit ends the
        // loop, so later flags are hidden, not squeezed.
        int nameLeft = S(NameLeft);
        foreach (var (text, fill) in Flags())
        {
            bool twoLines = text.Contains('\n');
            var size = TextRenderer.MeasureText(g, text, BadgeFont, Size.Empty, TextFormatFlags.NoPrefix);
            // Width is the text plus 10, at least 36; height is the text plus 4, at most the band
            // less 8.
            int bw = Math.Max(size.Width + S(10), S(36)), bh = Math.Min(band - S(8), size.Height + S(4));
            if (right - bw < nameLeft + S(120)) break;
            right -= bw;
            var r = new Rectangle(right, mid - bh / 2, bw, bh);
            // Any badge matching the running countdown, including a NEXT IN one yielded in
            // behaviour colour, is painted in the waiting colour.
            Fill(g, text == _wait ? BadgeWaiting : fill, r);
            TextRenderer.DrawText(g, text, BadgeFont, r, Color.White, TextFormatFlags.HorizontalCenter |
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | (twoLines ? 0 : TextFormatFlags.SingleLine));
            // Stored for ZoneAt so a click on MISSING asks for a relink.
            if (text == "MISSING") _missingBadge = r;
            right -= S(5);
        }
        string name = Cue.DisplayName ?? "";
        // Singular for exactly one: "(1 cue)", otherwise "(3 cues)", "(0 cues)".
        if (Cue.IsContainer) name += _childCount == 1 ? "   (1 cue)" : $"   ({_childCount} cues)";
        // The name never shrinks below 40 px.
        TextRenderer.DrawText(g, name, Theme.RowFont, new Rectangle(nameLeft, 0, Math.Max(S(40), right - nameLeft - S(6)), band),
            ink, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);

        // The second line: the notes, up to two lines.
        var notes = (Cue.Notes ?? "").Trim().Replace("\r", "");
        // Starts 4 px above the band's bottom and wraps into the extra height WantedHeight added.
        if (notes.Length > 0)
            TextRenderer.DrawText(g, notes, Theme.NotesFont,
                new Rectangle(nameLeft, band - S(4), Math.Max(S(40), w - nameLeft - S(12)), h - band),
                Cue.IsMissing ? Color.White : Theme.TextDim,
                TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl);
    }

    /// <summary>
    /// A new brush for each fill, disposed straight after.
    /// </summary>
    static void Fill(Graphics g, Color c, Rectangle r)
    {
        using var b = new SolidBrush(c);
        g.FillRectangle(b, r);
    }

    // Edit, Duplicate and Remove, one 32-wide slot each.
    void DrawTools(Graphics g, int left, int mid)
    {
        // Three 32-px slots from left, centred at left+16, +48 and +80; IconsW 96 is exactly three
        // slots, matching ZoneAt's division by 32. Remove gets no back square and a dim cross.
        int slot = S(32), half = S(11);
        using var ink = new Pen(Theme.TextBright, 1.5f);
        using var dim = new Pen(Theme.TextDim, 1.4f);
        int x = left + slot / 2;
        Fill(g, ToolBack, new Rectangle(x - half, mid - half, half * 2, half * 2));
        g.DrawLine(ink, x - S(5), mid + S(5), x + S(4), mid - S(4));
        using (var tip = new Pen(Theme.TextBright, 3f)) g.DrawLine(tip, x + S(2), mid - S(2), x + S(5), mid - S(5));
        x += slot;
        Fill(g, ToolBack, new Rectangle(x - half, mid - half, half * 2, half * 2));
        g.DrawRectangle(ink, x - S(3), mid - S(3), S(8), S(8));
        g.DrawLine(ink, x - S(6), mid + S(2), x - S(6), mid - S(6));
        g.DrawLine(ink, x - S(6), mid - S(6), x + S(2), mid - S(6));
        x += slot;
        g.DrawLine(dim, x - S(5), mid - S(5), x + S(5), mid + S(5));
        g.DrawLine(dim, x + S(5), mid - S(5), x - S(5), mid + S(5));
    }

    // The trimmed part of the file behind the name, the played part in green.
    void DrawWaveform(Graphics g, int w, int mid)
    {
        // Peaks are sampled across the trimmed window only, not the whole file.
        if (!ShowsWaveform) return;
        double dur = Cue.Duration.TotalSeconds;
        if (dur <= 0) return;
        var peaks = RowPeaks.GetPeaks(Cue.FilePath!, dur, this);
        // No peaks yet or none at all: nothing is drawn.
        if (peaks == null || peaks.Length == 0) return;
        // Fractions of the file: a 100 s file trimmed to 10..60 s gives 0.1..0.6.
        double startCol = Math.Max(0, Math.Min(1, Cue.StartSec / dur));
        double endCol = Math.Max(startCol, Math.Min(1, Cue.EffectiveEndSec / dur));
        // The strip runs from the name to before the tool, pill and 40-px areas, with IconsW
        // subtracted even when locked.
        int x0 = S(NameLeft), span = w - S(IconsW) - S(ModeW) - S(40) - x0;
        if (span < S(20) || endCol - startCol <= 0) return;
        // -1 when idle, so no column counts as played.
        double playX = _playing || _paused ? x0 + span * _progress : -1;
        // Bars reach at most 84 % of the half band above and below mid.
        double reach = mid * 0.84;
        using var wave = new SolidBrush(Wave);
        using var played = new SolidBrush(WavePlayed);
        // Every second pixel gets a 1.4-px bar.
        for (int px = 0; px < span; px += 2)
        {
            // With span 400 and px 200 in the 0.1..0.6 window, col is 0.35; with 1000 peaks that
            // reads peaks[350].
            double col = startCol + (endCol - startCol) * px / span;
            int idx = (int)Math.Min(peaks.Length - 1, col * peaks.Length);
            // Peaks above 1 are capped to full height.
            float lift = (float)(Math.Min(1f, peaks[idx]) * reach);
            // Bars under half a pixel are skipped.
            if (lift < 0.5f) continue;
            g.FillRectangle(x0 + px < playX ? played : wave, x0 + px, mid - lift, 1.4f, lift * 2);
        }
    }

    /// <summary>
    /// Yield order is drawing order from the right: earlier flags sit next to the time, and the
    /// last ones are dropped first when space runs out.
    /// </summary>
    IEnumerable<(string Text, Color Fill)> Flags()
    {
        if (Cue.IsMissing) yield return ("MISSING", BadgeStatus);
        if (Cue.FileChanged) yield return ("FILE CHANGED", BadgeStatus);
        if (Cue.Disabled) yield return ("DISABLED", BadgeStatus);
        if (Cue.IsYouTube) yield return ("YOUTUBE", BadgeStatus);
        if (_tcLive.Length > 0) yield return ("TC " + _tcLive, BadgeTrigger);
        var route = Speakers.RoutingText(Cue.Routing, Speakers.ActiveLayout);
        if (route.Length > 0) yield return (route, BadgeOutput);
        // A "NEXT IN" countdown takes the start-next badge's place; any other countdown the wait's.
        bool nextCountdown = _wait != null && _wait.StartsWith("NEXT IN", StringComparison.Ordinal);
        if (_wait != null && !nextCountdown) yield return (_wait, BadgeWaiting);
        else if (Cue.WaitFlag != null) yield return (Cue.WaitFlag, BadgeBehaviour);
        // While counting down, the start-next badge shows the countdown text instead of the cue's
        // flag text.
        if (Cue.StartNext) yield return (nextCountdown ? _wait! : Cue.StartNextFlag!, BadgeBehaviour);
        if (Cue.TcOutOn) yield return (Cue.IsContainer ? "TC RUN" : "TC OUT", BadgeTrigger);
        // STOP ALL supersedes STOP PREV; only one is shown.
        if (Cue.StopAllOthers) yield return ("STOP ALL", BadgeBehaviour);
        else if (Cue.StopPrevious) yield return ("STOP PREV", BadgeBehaviour);
        if (Cue.DuckOthers) yield return ($"DUCK {Cue.DuckPercent:0}%", BadgeBehaviour);
        if (Cue.Effects != null && Cue.Effects.AnyInUse) yield return ("FX", BadgeFx);
        if ((Cue.VolumeEnvelopeOn && Cue.VolumeEnvelope is { Length: > 0 })
            || (Cue.PanEnvelopeOn && Cue.PanEnvelope is { Length: > 0 })) yield return ("KEYS", BadgeAudio);
        if (Cue.FadeInSec > 0 || Cue.FadeOutSec > 0) yield return ("FADE", BadgeAudio);
        // One badge for all enabled triggers, e.g. "KEY MIDI OSC".
        if (Cue.Triggers is { AnyEnabled: true } t)
        {
            var parts = new List<string>();
            if (t.KeyEnabled) parts.Add("KEY");
            if (t.MidiEnabled) parts.Add("MIDI");
            if (t.OscEnabled) parts.Add("OSC");
            if (t.DmxEnabled) parts.Add("DMX");
            if (t.TimecodeEnabled) parts.Add("TC");
            if (t.ClockEnabled) parts.Add("CLOCK");
            yield return (string.Join(" ", parts), BadgeTrigger);
        }
        // Counted play modes show their pass count, e.g. ×3.
        if (!Cue.IsContainer && CueModeNames.HasCount(Cue.Mode)) yield return ($"×{Cue.Passes}", BadgeBehaviour);
    }

    // ---- mouse ---------------------------------------------------------------------------------

    Rectangle StopRect()
    {
        // Repeats OnPaint's layout for the stop square; keep both in step.
        int iconsLeft = Width - (_locked ? 0 : S(IconsW));
        int timeRight = (Cue.IsContainer ? iconsLeft : iconsLeft - S(12) - S(ModeW)) - S(10);
        int mid = S(Band) / 2;
        return new Rectangle(timeRight - S(TimeW) - S(6) - S(StopW), mid - S(StopW) / 2, S(StopW), S(StopW));
    }

    Zone ZoneAt(Point p)
    {
        // The notes line below the band has no zones.
        if (p.Y > S(Band)) return Zone.None;
        // A container's left part, up to the name, toggles collapse.
        if (Cue.IsContainer && p.X < S(NameLeft)) return Zone.Toggle;
        // Stop is tested before the lock, so a playing cue can be stopped in a locked list.
        if (_playing && !Cue.IsContainer && StopRect().Contains(p)) return Zone.Stop;
        // Locked: everything else is a plain row click.
        if (_locked) return Zone.None;
        // Uses the rectangle from the last paint; empty when no MISSING badge was drawn.
        if (_missingBadge.Contains(p)) return Zone.Relink;
        int iconsLeft = Width - S(IconsW);
        if (p.X >= iconsLeft)
        {
            // Slot 0 is Edit, 1 Duplicate, anything further right Remove.
            int slot = (p.X - iconsLeft) / S(32);
            return slot == 0 ? Zone.Edit : slot == 1 ? Zone.Duplicate : Zone.Remove;
        }
        int modeLeft = iconsLeft - S(12) - S(ModeW);
        // The pill only; the 12-px gap before the tools is no zone.
        if (!Cue.IsContainer && p.X >= modeLeft && p.X < iconsLeft - S(12)) return Zone.Mode;
        return Zone.None;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only a left press arms a click or drag.
        if (e.Button != MouseButtons.Left) return;
        _down = true;
        _downAt = e.Location;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // A drag starts only from a press outside every zone, on an unlocked row.
        if (!_down || _locked || _dragging || ZoneAt(_downAt) != Zone.None) return;
        var drag = SystemInformation.DragSize;
        // Inside the system drag rectangle the press is still a click.
        if (Math.Abs(e.X - _downAt.X) < drag.Width && Math.Abs(e.Y - _downAt.Y) < drag.Height) return;
        // A drag carries the row itself; the list (move) or the quick hits (copy) take it.
        _dragging = true;
        // Cleared so the mouse-up after the drop raises no RowClicked.
        _down = false;
        DragStarting?.Invoke(this, EventArgs.Empty);
        DragDropEffects result = DragDropEffects.None;
        // DoDragDrop blocks until the drop ends; finally reports the result even if it throws, and
        // clears _dragging.
        try { result = DoDragDrop(this, DragDropEffects.Move | DragDropEffects.Copy); }
        finally
        {
            _dragging = false;
            DragFinished?.Invoke(this, result);
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (!_down || e.Button != MouseButtons.Left) return;
        _down = false;
        // The zone is taken from the press point, so dragging off a button and releasing still
        // triggers it.
        switch (ZoneAt(_downAt))
        {
            case Zone.Toggle: ToggleCollapseRequested?.Invoke(this, EventArgs.Empty); break;
            case Zone.Stop: StopRequested?.Invoke(this, EventArgs.Empty); break;
            case Zone.Edit: EditRequested?.Invoke(this, EventArgs.Empty); break;
            case Zone.Duplicate: DuplicateRequested?.Invoke(this, EventArgs.Empty); break;
            case Zone.Remove: RemoveRequested?.Invoke(this, EventArgs.Empty); break;
            case Zone.Relink: RelinkRequested?.Invoke(this, EventArgs.Empty); break;
            case Zone.Mode: ShowModeMenu(); break;
            default: RowClicked?.Invoke(this, EventArgs.Empty); break;
        }
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        // Only outside zones; each click of the pair has already raised its own mouse-up event.
        if (e.Button == MouseButtons.Left && ZoneAt(e.Location) == Zone.None)
            RowDoubleClicked?.Invoke(this, EventArgs.Empty);
    }

    // The pill's menu: every play mode, the current one ticked.
    void ShowModeMenu()
    {
        // One item per caption, turned into a mode with ModeAt and ticked when it is the current
        // mode.
        var menu = new ContextMenuStrip();
        var captions = CueModeNames.Captions();
        for (int i = 0; i < captions.Length; i++)
        {
            var mode = CueModeNames.ModeAt(i);
            var item = new ToolStripMenuItem((string)captions[i]) { Checked = mode == Cue.Mode };
            item.Click += (_, _) =>
            {
                // Picking the current mode changes nothing and raises no event.
                if (Cue.Mode == mode) return;
                Cue.Mode = mode;
                // A counted loop of 1 repeats nothing: counted modes start at 2.
                if (CueModeNames.HasCount(mode)) Cue.LoopCount = Math.Max(2, Cue.LoopCount);
                RefreshFromCue();
                // Refresh first so the row shows the new mode before listeners react.
                SettingsChanged?.Invoke(this, EventArgs.Empty);
            };
            menu.Items.Add(item);
        }
        // Disposal is posted, so the menu is not disposed inside its own Closed handler.
        menu.Closed += (_, _) => BeginInvoke((MethodInvoker)menu.Dispose);
        int iconsLeft = Width - S(IconsW);
        // Opens at the pill's left edge, level with its bottom: the pill spans mid ± 12.
        menu.Show(this, new Point(iconsLeft - S(12) - S(ModeW), S(Band) / 2 + S(12)));
    }
}
