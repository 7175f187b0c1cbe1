using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Rendering;

namespace VellaVia.Mac.UI;

/// One cue row, drawn entirely: the number on the left, then the name, flags on the
/// right, and the notes down the second, muted line. A thin bar on the left edge marks
/// the row's page group; the row tints while that cue plays.
public sealed class CueRowView : Control, ICustomHitTest {
    public const double GroupToggleWidth = 48;
    private const double Band = 42;            // the top line's height
    private const double IconsW = 96;          // Edit + Duplicate + Remove, hidden out of Designer
    private const double ModeW = 126;          // the play-mode pill: icon + label
    private const double TimeW = 64;

    public string TimeText { get; set; } = "";

    public CueRowView(CueItem cue) {
        Cue = cue;
        Height = WantedHeight();
        // The pointing hand over every row.
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    public CueItem Cue { get; }
    /// Shown number.
    public int Number { get; set; }
    /// Position in the (visible) list.
    public int Index { get; set; }
    /// The playback marker sits on this row (the cue playback resumes at).
    public bool IsPlayhead { get; set; }
    public bool IsSelected { get; set; }
    public bool IsPlaying { get; set; }
    public bool IsPaused { get; set; }
    public double Progress { get; set; }
    /// Countdown text of the current wait, shown as an amber badge while that wait runs;
    /// a "NEXT IN" countdown takes the place of the start-next badge. Null while no wait
    /// runs here.
    public string? WaitCountdown { get; set; }
    /// Downsampled magnitudes (0..1, whole file) for the waveform behind the row.
    public float[]? Peaks { get; set; }
    /// <summary>
    /// WaveformView 1 shows the waveform regardless of the app setting, 2 hides it, and any other
    /// value follows AppSettings.
    /// </summary>
    public bool ShowsWaveform => Features.RowWaveforms && !Cue.IsEmpty && !Cue.IsYouTube
                                && !Cue.IsMissing && !Cue.IsContainer
                                && (Cue.WaveformView == 1
                                    || (Cue.WaveformView != 2 && AppSettings.Current.CueWaveforms));
    /// The page group's colour for the strip at the row's left edge; null = no bar.
    public IBrush? PageColor { get; set; }
    /// 1 = drop bar on top; 2 = drop bar at the bottom; 0 = none.
    public int DropLine { get; set; }

    double WantedHeight() {
        var notes = (Cue.Notes ?? "").Trim();
        // Trimmed notes with any line break count as two lines; Render caps them at two. "a" gives
        // 42+4+16=62, and "a\nb" gives 42+4+32=78.
        int noteLines = notes.Length == 0 ? 0 : notes.Contains('\n') ? 2 : 1;
        // The bottom line is the notes, one or two lines of them.
        return Band + (noteLines == 0 ? 0 : 4 + 16 * noteLines);
    }
    public void Refresh() {
        double want = WantedHeight();
        // The half-point tolerance avoids re-setting Height to the same value.
        if (Math.Abs(Height - want) > 0.5) Height = want;
        // The key lists every input Render reads. Anything newly drawn must join it, or the row
        // will not repaint when that input changes. Progress is rounded to thousandths, so a
        // playing row repaints at most once per 0.1% of progress.
        string key = $"{Number}|{IsPlayhead}|{IsSelected}|{IsPlaying}|{IsPaused}|{Math.Round(Progress*1000)}" +
            $"|{TimeText}|{WaitCountdown}|{Cue.DisplayName}|{Cue.Disabled}|{Peaks != null && ShowsWaveform}|{Cue.Collapsed}|{Bounds.Width}|{DropLine}" +
            $"|{Cue.Mode}|{Cue.Notes}|{Access.IsDesigner}|{Cue.FileChanged}";
        if (key == _drawnKey) return;
        _drawnKey = key;
        InvalidateVisual();
    }
    string? _drawnKey;

    // A row is a rectangle — all of it hits, gaps between the drawn parts included.
    public bool HitTest(Point point) => new Rect(Bounds.Size).Contains(point);

    bool ShowsTools => Access.IsDesigner;

    public enum Zone { None, Mode, Edit, Duplicate, Remove }

    /// Which of the row's parts a click at `x` (row-local) is over: one of the icon
    /// cluster's buttons or the mode pill, while Designer is on.
    public Zone ZoneAt(double x) {
        double w = Bounds.Width;
        // Out of Designer, neither the pill nor the icon area takes a click, even though the pill
        // is still drawn.
        if (!ShowsTools) return Zone.None;
        double iconsLeft = w - IconsW;
        if (x >= iconsLeft) {
            // Each slot is 32 wide and matches DrawTools' centres at +16, +48 and +80. With w=800
            // and x=740, iconsLeft is 704 and slot is 1, so the result is Duplicate. x=w gives
            // slot 3, which still counts as Remove.
            int slot = (int)((x - iconsLeft) / 32);             // 22pt button in a 32pt slot
            if (slot == 0) return Zone.Edit; if (slot == 1) return Zone.Duplicate; return Zone.Remove;
        }
        // The span must match modeLeft in Render: 140 to 14 left of the icons. Containers draw no
        // pill, so they have no Mode zone.
        if (!Cue.IsContainer && x >= iconsLeft - 14 - ModeW && x < iconsLeft - 14) return Zone.Mode;
        return Zone.None;
    }

    /// The pill's wording.
    public static string ModeCaption(CueMode mode) => mode switch {
        CueMode.AutoFollow => "Play next", CueMode.PlayLoop => "Loop",
        CueMode.LoopThenNext => "Loop, then next", CueMode.LoopForever => "Loop forever",
        CueMode.Devamp => "Devamp", _ => "Play once" };

    public override void Render(DrawingContext g) {
        double w = Bounds.Width, h = Bounds.Height;
        var bounds = new Rect(0, 0, w, h);
        // Precedence: disabled, then missing, then playhead, then selected, then container.
        IBrush back = Cue.Disabled ? UiTheme.DisabledBack
            : Cue.IsMissing ? UiTheme.MissingBack
            : IsPlayhead ? UiTheme.RowPlayheadBack
            : IsSelected ? UiTheme.RowSelectedBack
            : Cue.IsContainer ? ContainerBack : UiTheme.RowBack;
        g.FillRectangle(back, bounds);
        // The playhead's back and outline take the place of the selection tint.
        if (IsSelected && !IsPlayhead) g.FillRectangle(RowSelected, bounds);
        DrawWaveform(g, w, h);
        // Play progress: a fill across the row and a bright edge along the bottom.
        if (IsPlaying || IsPaused) {
            g.FillRectangle(IsPaused ? UiTheme.PausedFill : UiTheme.PlayingFill,
                new Rect(0, 0, w * Math.Max(0, Math.Min(1, Progress)), h));
            g.FillRectangle(IsPaused ? UiTheme.PausedEdge : UiTheme.PlayingEdge,
                new Rect(0, h - 3, w * Math.Max(0, Math.Min(1, Progress)), 3));
        }
        // A missing cue's edge replaces the page-group bar.
        if (Cue.IsMissing) g.FillRectangle(UiTheme.MissingEdge, new Rect(0, 0, 4, h));
        else if (PageColor != null) g.FillRectangle(PageColor, new Rect(0, 0, 4, h));
        // The drop bar starts at the indent, so it shows the nesting level the drop lands at.
        if (DropLine == 1) g.FillRectangle(Amber, new Rect(nestedLeft(), 0, w, 3));
        if (DropLine == 2) g.FillRectangle(Amber, new Rect(nestedLeft(), h - 3, w, 3));
        // The playhead row gets a red outline; a selected row a thin blue one.
        if (IsPlayhead)
            g.DrawRectangle(new Pen(UiTheme.Playhead, 2, null, PenLineCap.Flat, PenLineJoin.Miter, 10),
                new Rect(1, 1, w - 2, h - 2));
        else if (IsSelected)
            g.DrawRectangle(new Pen(new SolidColorBrush(Color.FromArgb(120, 90, 170, 255), 1), 1, null, PenLineCap.Flat, PenLineJoin.Miter, 10),
                new Rect(0.5, 0.5, w - 1, h - 1));

        double indent = nestedLeft();
        var ink = Cue.Disabled ? Disabled : Cue.IsMissing ? Missing : TextBrush;
        // Half of Band (42), the top line's centre.
        double midY = 21;                       // the top line
        // Three grip lines at the left edge.
        var stop = new Pen(UiTheme.TextDim, 1.6, null, PenLineCap.Flat, PenLineJoin.Miter, 10);
        for (int i = -1; i <= 1; i++) g.DrawLine(stop, new Point(14, midY + i * 5), new Point(28, midY + i * 5));
        // The playhead mark: a filled triangle ahead of the number.
        if (IsPlayhead && !Cue.IsContainer) {
            var arrow = new StreamGeometry();
            using (var ctx = arrow.Open()) {
                ctx.BeginFigure(new Point(46 + indent, midY - 6), true);
                ctx.LineTo(new Point(55 + indent, midY));
                ctx.LineTo(new Point(46 + indent, midY + 6));
                ctx.EndFigure(true);
            }
            g.DrawGeometry(UiTheme.Playhead, null, arrow);
        }
        // A container shows its ▾/▸ in place of a number.
        var num = Text(Cue.IsContainer ? (Cue.Collapsed ? "▸" : "▾") : Number.ToString(CultureInfo.CurrentCulture), BadgeFace,
            Cue.IsContainer ? 16 : 13, IsPlayhead ? UiTheme.Playhead : Dim, 30);
        // The number is right-aligned at x=78 (plus the indent), up to 30 wide.
        g.DrawText(num, new Point(78 + indent - num.Width, midY - num.Height / 2));

        double iconsLeft = w - IconsW;
        if (ShowsTools) DrawTools(g, iconsLeft, midY);
        double modeLeft = iconsLeft - 14 - ModeW;
        // The mode pill: icon + label = the current mode, outlined, with a dropdown
        // caret while Designer is on.
        if (!Cue.IsContainer) {
            var pillRect = new Rect(modeLeft, midY - 12, ModeW, 24);
            g.FillRectangle(ShowsTools ? ModeBack : UiTheme.ToolBack, pillRect);
            g.DrawRectangle(null, new Pen(ModeEdge, 1), pillRect);
            CueModeIcons.Draw(g, Cue.Mode, new Rect(pillRect.X + 5, midY - 7, 14, 14), CueModeIcons.ColorFor(Cue.Mode));
            var caption = Text(ModeCaption(Cue.Mode), NameFace, 12, UiTheme.TextBright, 82);
            g.DrawText(caption, new Point(pillRect.X + 5 + 14 + 5, midY - caption.Height / 2));
            if (ShowsTools) {
                // The dropdown caret, on its own white cap at the pill's end.
                var cap = new Rect(pillRect.Right - 14, pillRect.Y, 14, pillRect.Height);
                g.FillRectangle(Brushes.White, cap);
                var caret = new StreamGeometry();
                using (var ctx = caret.Open()) {
                    ctx.BeginFigure(new Point(cap.X + 4, midY - 1.5), true);
                    ctx.LineTo(new Point(cap.X + 10, midY - 1.5));
                    ctx.LineTo(new Point(cap.X + 7, midY + 2));
                    ctx.EndFigure(true);
                }
                g.DrawGeometry(Brushes.Black, null, caret);
            }
        }
        var time = Text(TimeText, TimeFace, 13, IsPlaying ? UiTheme.Green : Dim, TimeW);
        time.TextAlignment = TextAlignment.Right;
        // Containers have no pill, so their time sits just left of the icon area.
        double timeRight = (Cue.IsContainer ? iconsLeft : modeLeft) - 12;
        g.DrawText(time, new Point(timeRight - TimeW, midY - time.Height / 2));

        // Behaviour flags flow right-to-left after the timing; a running wait's
        // countdown badge is drawn in amber.
        double right = timeRight - TimeW - 16;
        // Flags are laid out from the right, so Flags()' yield order is their priority: the last
        // ones are the first to drop when space runs out.
        foreach (var (text, fill) in Flags()) {
            // The match is by text, so the "NEXT IN" countdown yielded in the start-next slot is
            // painted in the waiting colour too.
            bool waitRow = text == WaitCountdown;
            // A flag with a line break is set on two smaller lines.
            var badgeLines = text.Split('\n');
            var b = Text(string.Join("\n", badgeLines), BadgeFace, badgeLines.Length > 1 ? 8.5 : 9.5,
                Brushes.White, 120, maxLines: badgeLines.Length);
            b.TextAlignment = TextAlignment.Center;
            // Badges that would reach the name are dropped rather than overlapping it.
            double fw = Math.Max(b.Width + 14, 40);
            double fh = Math.Min(32, b.Height + 5);
            right -= fw;
            // The check runs after the badge's width is taken off, so a badge whose left edge
            // would fall below x=240 is never drawn, nor is any after it.
            if (right < 240) break;
            var fr = new Rect(right, midY - fh / 2, fw, fh);
            g.DrawRectangle(waitRow ? UiTheme.BadgeWaiting : fill, null, fr, 2, 2);
            // The badge's width, so the centred text sits in its middle.
            b.MaxTextWidth = fw;
            g.DrawText(b, new Point(right, fr.Y + (fh - b.Height) / 2));
            right -= 6;
        }
        double nameLeft = 88 + indent;
        // Containers carry their name in the badge face.
        double nameWidth = Math.Max(40, right - nameLeft - 8);
        var name = Text(Cue.DisplayName ?? "", Cue.IsContainer ? BadgeFace : NameFace, 13, ink, nameWidth);
        g.DrawText(name, new Point(nameLeft, midY - name.Height / 2));

        // Second line: the user's notes, in italic, up to two lines.
        var notes = (Cue.Notes ?? "").Trim().Replace("\r", "") ;
        if (notes.Length > 0) {
            var nt = Text(notes, NotesFace, 11, Cue.IsMissing ? Brushes.White : Dim,
                Math.Max(40, w - nameLeft - 12), maxLines: 2);
            g.DrawText(nt, new Point(nameLeft, 38));
        }
    }

    // Edit / Duplicate / Remove, drawn as glyphs.
    static void DrawTools(DrawingContext g, double left, double mid) {
        const double s = 32;
        var ink = new Pen(UiTheme.TextBright, 1.5, null, PenLineCap.Round, PenLineJoin.Miter, 10);
        var dim = new Pen(UiTheme.TextDim, 1.4, null, PenLineCap.Round, PenLineJoin.Miter, 10);
        // Glyph centres fall at left+16, +48 and +80, one per 32-wide slot, matching ZoneAt.
        double x = left + s / 2;
        // Edit and Duplicate each sit on a 22pt plate.
        g.FillRectangle(UiTheme.ToolBack, new Rect(x - 11, mid - 11, 22, 22));
        g.DrawLine(ink, new Point(x - 5, mid + 5), new Point(x + 4, mid - 4));
        g.DrawLine(new Pen(UiTheme.TextBright, 3, null, PenLineCap.Flat, PenLineJoin.Miter, 10),
                   new Point(x + 2, mid - 2), new Point(x + 5, mid - 5));
        x = left + s * 1.5;
        g.FillRectangle(UiTheme.ToolBack, new Rect(x - 11, mid - 11, 22, 22));
        g.DrawRectangle(null, ink, new Rect(x - 3, mid - 3, 8, 8));
        g.DrawLine(ink, new Point(x - 6, mid + 2), new Point(x - 6, mid - 6));
        g.DrawLine(ink, new Point(x - 6, mid - 6), new Point(x + 2, mid - 6));
        // Remove has no plate and is drawn in the dim pen.
        x = left + s * 2.5;
        g.DrawLine(dim, new Point(x - 5, mid - 5), new Point(x + 5, mid + 5));
        g.DrawLine(dim, new Point(x + 5, mid - 5), new Point(x - 5, mid + 5));
    }

    // "Nested" = this cue sits under a container above: indent the whole row 18px.
    double nestedLeft() => Cue.Nested ? 18 : 0;

    // The waveform behind the row: the trimmed portion of the file, in the played
    // colour up to the play position.
    void DrawWaveform(DrawingContext g, double w, double h) {
        if (!ShowsWaveform) return;
        var peaks = Peaks;
        if (peaks == null || peaks.Length == 0 || Cue.IsEmpty) return;
        double dur = Cue.Duration.TotalSeconds;
        if (dur <= 0) return;
        // Trim points are turned into fractions of the file, clamped to 0..1, with the end kept no
        // lower than the start.
        double startCol = Math.Max(0, Math.Min(1, Cue.StartSec / dur));
        double endCol = Math.Max(startCol, Math.Min(1, Cue.EffectiveEndSec / dur));
        // Behind the text block, between the code column and the right-hand stuff.
        double x0 = 84, x1 = w - IconsW - ModeW - 40;
        double span = x1 - x0;
        // A span under 20, or a trim with no length, draws nothing.
        if (span < 20 || endCol - startCol <= 0) return;
        double mid = 21;
        // -1 puts every column left of idle rows' play position, so none are drawn as played.
        double playX = (IsPlaying || IsPaused) ? x0 + span * Math.Max(0, Math.Min(1, Progress)) : -1;
        // One bar 1.4 wide every 2 px.
        for (double px = 0; px < span; px += 2) {
            double col = startCol + (endCol - startCol) * (px / span);
            // Maps a column to its peak within the trimmed part. With 1000 peaks, startCol 0.2 and
            // endCol 0.6, the middle of the span reads peaks[400].
            int idx = (int)Math.Min(peaks.Length - 1, col * peaks.Length);
            // Peaks above 1 are capped, so a bar reaches at most 17.64 each side of 21, which
            // stays inside the 42 band. Peaks under about 0.03 are skipped.
            double lift = Math.Min(1f, peaks[idx]) * 17.64;
            if (lift < 0.5) continue;
            g.FillRectangle(x0 + px < playX ? WavePlayed : Wave,
                new Rect(x0 + px, mid - lift, 1.4, lift * 2));
        }
    }

    IEnumerable<(string Text, IBrush Fill)> Flags()
    {
        if (Cue.IsMissing) yield return ("MISSING", UiTheme.BadgeStatus);
        if (Cue.FileChanged) yield return ("FILE CHANGED", UiTheme.BadgeStatus);
        if (Cue.Disabled) yield return ("DISABLED", UiTheme.BadgeStatus);
        if (Cue.IsYouTube) yield return ("YOUTUBE", UiTheme.BadgeStatus);
        // Where this cue's sound goes, while a speaker layout is active.
        if (Speakers.ActiveLayout != SpeakerLayout.Stereo) {
            var route = Speakers.RoutingText(Cue.Routing, Speakers.ActiveLayout);
            if (route.Length > 0) yield return (route, UiTheme.BadgeOutput);
        }
        // A "NEXT IN" countdown moves to the start-next badge. When StartNext is off, that
        // countdown shows nowhere. Any other countdown takes the place of the cue's own wait flag.
        bool nextCountdown = WaitCountdown != null && WaitCountdown.StartsWith("NEXT IN", StringComparison.Ordinal);
        if (WaitCountdown != null && !nextCountdown) yield return (WaitCountdown, UiTheme.BadgeWaiting);
        else if (Cue.WaitFlag != null) yield return (Cue.WaitFlag, UiTheme.BadgeBehaviour);
        // nextCountdown implies WaitCountdown is non-null.
        if (Cue.StartNext) yield return ((nextCountdown ? WaitCountdown! : Cue.StartNextFlag), UiTheme.BadgeBehaviour);
        if (Cue.TcOutOn) yield return (Cue.IsContainer ? "TC RUN" : "TC OUT", UiTheme.BadgeTrigger);
        // STOP PREV and STOP ALL are two levels of the same word — the badge shows the
        // one that is set, stop-all winning when both are.
        if (Cue.StopAllOthers) yield return ("STOP ALL", UiTheme.BadgeBehaviour);
        else if (Cue.StopPrevious) yield return ("STOP PREV", UiTheme.BadgeBehaviour);
        if (Cue.DuckOthers) yield return ($"DUCK {Cue.DuckPercent:0}%", UiTheme.BadgeBehaviour);
        if (Cue.Effects != null && Cue.Effects.AnyInUse) yield return ("FX", UiTheme.BadgeFx);
        if ((Cue.VolumeEnvelopeOn && Cue.VolumeEnvelope is { Length: > 0 })
         || (Cue.PanEnvelopeOn && Cue.PanEnvelope is { Length: > 0 })) yield return ("KEYS", UiTheme.BadgeAudio);
        if (Cue.FadeInSec > 0 || Cue.FadeOutSec > 0) yield return ("FADE", UiTheme.BadgeAudio);
        // The kinds of trigger wired to fire this cue, one word each.
        if (Cue.Triggers is { AnyEnabled: true } trig) {
            var parts = new List<string>();
            if (trig.KeyEnabled) parts.Add("KEY");
            if (trig.MidiEnabled) parts.Add("MIDI");
            if (trig.OscEnabled) parts.Add("OSC");
            if (trig.DmxEnabled) parts.Add("DMX");
            if (trig.TimecodeEnabled) parts.Add("TC");
            if (trig.ClockEnabled) parts.Add("CLOCK");
            yield return (string.Join(" ", parts), UiTheme.BadgeTrigger);
        }
        // The pass count is shown only for the two modes that loop a set number of times.
        if (Cue.Mode == CueMode.PlayLoop || Cue.Mode == CueMode.LoopThenNext) yield return ($"×{Cue.Passes}", UiTheme.BadgeBack);
    }

    static FormattedText Text(string s, Typeface face, double size, IBrush brush, double maxWidth, int maxLines = 1)
        => new(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, size, brush)
           { MaxTextWidth = Math.Max(1, maxWidth), Trimming = TextTrimming.CharacterEllipsis,
             // More than one line wraps onto the next; the cap keeps a long text from
             // growing without bound down the row.
             MaxLineCount = maxLines };

    public static readonly IBrush RowA = new SolidColorBrush(Color.FromRgb(28, 28, 34));
    public static readonly IBrush RowB = new SolidColorBrush(Color.FromRgb(25, 25, 30));
    public static readonly IBrush RowSelected = new SolidColorBrush(Color.FromArgb(40, 90, 170, 255));
    public static readonly IBrush PlayingTint = new SolidColorBrush(Color.FromArgb(70, 46, 196, 102));
    public static readonly IBrush PausedTint = new SolidColorBrush(Color.FromArgb(70, 80, 140, 255));
    public static readonly IBrush Amber = new SolidColorBrush(Color.FromRgb(255, 178, 60));
    public static readonly IBrush TextBrush = new SolidColorBrush(Color.FromRgb(236, 236, 242));
    public static readonly IBrush Dim = new SolidColorBrush(Color.FromRgb(150, 150, 160));
    public static readonly IBrush Disabled = new SolidColorBrush(Color.FromRgb(100, 100, 108));
    public static readonly IBrush Missing = new SolidColorBrush(Color.FromRgb(255, 120, 120));
    public static readonly IBrush BadgeBack = new SolidColorBrush(Color.FromRgb(52, 52, 64));
    public static readonly IBrush BadgeWaiting = new SolidColorBrush(Color.FromRgb(150, 100, 20));
    public static readonly IBrush Green = new SolidColorBrush(Color.FromRgb(120, 230, 150));
    static readonly IBrush Wave = new SolidColorBrush(Color.FromArgb(60, 160, 170, 200));
    static readonly IBrush WavePlayed = new SolidColorBrush(Color.FromArgb(90, 120, 230, 150));
    static readonly IBrush ContainerBack = new SolidColorBrush(Color.FromRgb(50, 46, 64));
    static readonly Typeface NameFace = new(FontFamily.Default, weight: FontWeight.SemiBold);
    static readonly Typeface BadgeFace = new(FontFamily.Default, weight: FontWeight.Bold);
    static readonly Typeface TimeFace = new(new FontFamily("Menlo"), weight: FontWeight.Bold);
    // The mode pill's box and outline.
    static readonly IBrush ModeBack = new SolidColorBrush(Color.FromRgb(36, 36, 44));
    static readonly IBrush ModeEdge = new SolidColorBrush(Color.FromRgb(150, 150, 165));
    static readonly Typeface NotesFace = new(FontFamily.Default, FontStyle.Italic);
}
