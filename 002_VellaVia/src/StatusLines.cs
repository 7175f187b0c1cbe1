using System.ComponentModel;
using System.Windows.Forms;

namespace VellaVia;

/// <summary>
/// The "CURRENT / NEXT" strip under the toolbar:
///
///   CURRENT: Title Cue
///   NEXT:    Bed Music A        starts in 58s
///
/// Two fixed-width label columns so the CURRENT/NEXT names line up, and a right-aligned
/// advisory note on the first row.
/// </summary>
[DesignerCategory("Code")]
public class StatusLines : Control
{
    private static readonly Font LineFont = new("Segoe UI", 9.5f, FontStyle.Bold);
    private static readonly Font NameFont = new("Segoe UI", 9.5f, FontStyle.Regular);
    private static readonly Font NoteFont = new("Segoe UI", 9.0f, FontStyle.Regular);

    public StatusLines()
    {
        // SupportsTransparentBackColor is needed for the transparent BackColor below to be
        // accepted.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw
               | ControlStyles.SupportsTransparentBackColor, true);
        // Not selectable, so clicking the strip never takes keyboard focus.
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Color.Transparent;   // rides the toolbar strip surface, no painted seam
        TabStop = false;
    }

    private string _current = "";
    private string _nextText = "";
    private string _nextWhen = "";
    private string _note = "";
    private bool _noteIsWarning;

    /// One call per refresh; repaints only when something actually changed, so a
    /// timer can call this at any cadence.
    public void SetLines(string current, string nextText, string nextWhen,
                         string note, bool noteIsWarning)
    {
        // Nulls become "" so the change test below and the Length checks in OnPaint never see
        // null.
        current = current ?? ""; nextText = nextText ?? "";
        nextWhen = nextWhen ?? ""; note = note ?? "";
        if (current == _current && nextText == _nextText && nextWhen == _nextWhen
            && note == _note && noteIsWarning == _noteIsWarning) return;
        _current = current; _nextText = nextText; _nextWhen = nextWhen;
        _note = note; _noteIsWarning = noteIsWarning;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var rect = ClientRectangle;
        // The NEXT row takes the rest, so an odd pixel of height goes to it.
        int rowH = rect.Height / 2;
        const TextFormatFlags tf = TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis
                                 | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix
                                 | TextFormatFlags.SingleLine;

        // Fixed-width label columns so name text starts at the same x on both rows.
        int labelW = Math.Max(TextRenderer.MeasureText("CURRENT:", LineFont).Width,
                              TextRenderer.MeasureText("NEXT:", LineFont).Width) + LogicalToDeviceUnits(8);

        // Advisory note, right-aligned on the first row.
        int noteW = 0;
        if (_note.Length > 0)
        {
            // Capped at half the width so a long note ellipsizes instead of squeezing the CURRENT
            // name to nothing.
            noteW = Math.Min(rect.Width / 2,
                             TextRenderer.MeasureText(_note, NoteFont).Width + 4);
            TextRenderer.DrawText(g, _note, NoteFont,
                new Rectangle(rect.Right - noteW, 0, noteW, rowH),
                _noteIsWarning ? Theme.MissingEdge : Theme.TextDim,
                tf | TextFormatFlags.Right);
        }

        // CURRENT row.
        TextRenderer.DrawText(g, "CURRENT:", LineFont,
            new Rectangle(0, 0, labelW, rowH), Theme.PlayingEdge, tf);
        // The CURRENT name's width leaves the note's width plus a 12-unit gap. An empty name draws
        // a dim dash.
        TextRenderer.DrawText(g, _current.Length == 0 ? "—" : _current, NameFont,
            new Rectangle(labelW, 0, Math.Max(0, rect.Width - labelW - noteW - LogicalToDeviceUnits(12)), rowH),
            _current.Length == 0 ? Theme.TextDim : Theme.PlayingEdge, tf);

        // NEXT row.
        int y = rowH;
        TextRenderer.DrawText(g, "NEXT:", LineFont,
            new Rectangle(0, y, labelW, rect.Height - y), Theme.Playhead, tf);

        int whenW = 0;
        if (_nextWhen.Length > 0)
            whenW = TextRenderer.MeasureText(g, _nextWhen, LineFont,
                new Size(int.MaxValue, int.MaxValue), tf).Width;
        // Sized to the measured name (+2) but no wider than what remains, so the countdown follows
        // the name rather than the far edge. Width 400, label 60, countdown 50 gives at most
        // 400−60−50−24 = 266.
        int nameW = Math.Min(Math.Max(0, rect.Width - labelW - whenW - LogicalToDeviceUnits(24)),
                             TextRenderer.MeasureText(g, _nextText, NameFont,
                                 new Size(int.MaxValue, int.MaxValue), tf).Width + 2);

        TextRenderer.DrawText(g, _nextText, NameFont,
            new Rectangle(labelW, y, nameW, rect.Height - y), Theme.Playhead, tf);

        if (whenW > 0)   // the countdown follows the name
        {
            // The 14-unit gap sits inside the 24 reserved above.
            TextRenderer.DrawText(g, _nextWhen, LineFont,
                new Rectangle(labelW + nameW + LogicalToDeviceUnits(14), y,
                              whenW + 2, rect.Height - y),
                // MANUAL START reads as an expected state, not a countdown — dim it.
                _nextWhen == "MANUAL START" ? Theme.TextDim : Theme.Playhead, tf);
        }
    }
}
