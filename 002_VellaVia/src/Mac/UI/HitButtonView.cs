/*
 * Draws one grid tile from a CueItem: its background and text colours, a centred caption with an
 * optional one-line notes strip, a shade when the cue is disabled or missing, and a progress strip
 * while it plays. The brushes are built once in the constructor. IsPlaying and Progress are plain
 * properties and do not redraw on their own. Refresh turns them and the tile size into a key and
 * invalidates only when that key changes, and Render then reads the same state to paint.
 */
namespace VellaVia.Mac.UI;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Rendering;

/// <summary>
/// One tile of the Hit-Button grid: colours from the cue (an empty spot is dark grey),
/// the loaded cue's name, small notes beneath it, a green border while it plays, and a
/// green progress strip along the bottom. Playback state is pushed in by the owner.
/// </summary>
public sealed class HitButtonView : Control, ICustomHitTest
{
	private static readonly IBrush DefaultBack = new SolidColorBrush(Color.FromRgb(56, 56, 70));
	private static readonly IBrush PlayingEdge = new SolidColorBrush(Color.FromRgb(120, 230, 150));
	private static readonly IBrush ProgressBrush = new SolidColorBrush(Color.FromArgb(200, 120, 230, 150));
	private static readonly IBrush Shade = new SolidColorBrush(Color.FromArgb(90, 0, 0, 0));
	private static readonly Typeface Face = new(FontFamily.Default, weight: FontWeight.Bold);
	private static readonly Typeface NotesFace = new(FontFamily.Default, FontStyle.Italic);

	public CueItem Hit { get; }
	public bool IsPlaying { get; set; }
	public double Progress { get; set; }

	private readonly IBrush _back;
	private readonly IBrush _text;

	public HitButtonView(CueItem hit)
	{
		Hit = hit;
		// A colour value of 0 means no colour was set, so the shared default is used. Otherwise
		// the bits are read as ARGB, and unchecked keeps a negative value's bit pattern instead of
		// failing the cast.
		_back = hit.HitBackColor == 0 ? DefaultBack
			: new SolidColorBrush(Color.FromUInt32(unchecked((uint)hit.HitBackColor)));
		_text = hit.HitTextColor == 0 ? Brushes.White
			: new SolidColorBrush(Color.FromUInt32(unchecked((uint)hit.HitTextColor)));
		Cursor = new Cursor(StandardCursorType.Hand);
	}

	/// <summary>Re-render only when something visible changed.</summary>
	public void Refresh()
	{
		// Progress is rounded to steps of 1/200, so 0.500 and 0.502 both give 100 and cause no
		// redraw, while 0.503 gives 101 and does.
		string key = $"{IsPlaying}|{Math.Round(Progress * 200)}|{Bounds.Width}|{Bounds.Height}";
		if (key != _drawnKey) { _drawnKey = key; InvalidateVisual(); }
	}
	private string? _drawnKey;

	/// <summary>
	/// Any point inside the tile's rectangle counts as a hit, including areas where nothing is
	/// painted.
	/// </summary>
	public bool HitTest(Point point) => new Rect(Bounds.Size).Contains(point);

	public override void Render(DrawingContext g)
	{
		var b = new Rect(Bounds.Size);
		g.DrawRectangle(_back, IsPlaying ? new Pen(PlayingEdge, 2) : null, b.Deflate(1), 2, 2, default);
		if (Hit.Disabled || Hit.IsMissing)
			g.DrawRectangle(Shade, null, b.Deflate(1), 2, 2, default);

		string? caption = Hit.IsMissing ? Hit.DisplayName + "\nMISSING" : Hit.DisplayName;
		// The font scales with tile height and is held between 11 and 14; a 54-pixel tile gives 54
		// / 4.5 = 12.
		double size = Math.Min(14, Math.Max(11, b.Height / 4.5));
		caption ??= "";
		var label = new FormattedText(caption, System.Globalization.CultureInfo.CurrentCulture,
			FlowDirection.LeftToRight, Face, size, _text)
		{
			MaxTextWidth = Math.Max(1, b.Width - 10),
			MaxTextHeight = Math.Max(1, b.Height - 8),
			Trimming = TextTrimming.CharacterEllipsis,
			TextAlignment = TextAlignment.Center,
		};
		// Line breaks in the notes are collapsed into single spaces so they fit one line. Notes
		// are left out for a missing cue, because its caption already carries a second line.
		string? notes = string.IsNullOrWhiteSpace(Hit.Notes) || Hit.IsMissing ? null
			: string.Join(" ", Hit.Notes.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
		FormattedText? sub = null;
		// The notes line is only drawn on tiles at least 44 pixels tall, so short tiles keep room
		// for the caption.
		if (notes != null && b.Height >= 44)
			sub = new FormattedText(notes, System.Globalization.CultureInfo.CurrentCulture,
				FlowDirection.LeftToRight, NotesFace, Math.Max(10, size - 2), _text)
			{
				MaxTextWidth = Math.Max(1, b.Width - 10),
				MaxLineCount = 1,
				Trimming = TextTrimming.CharacterEllipsis,
				TextAlignment = TextAlignment.Center,
			};
		// The caption and the notes, with a 6-pixel gap between them, are centred together as one
		// block.
		double blockH = label.Height + (sub != null ? sub.Height + 6 : 0);
		double top = (b.Height - blockH) / 2;
		g.DrawText(label, new Point(5, top));
		if (sub != null) g.DrawText(sub, new Point(5, top + label.Height + 6));

		if (IsPlaying)
			g.FillRectangle(ProgressBrush, new Rect(4, b.Height - 6, (b.Width - 8) * Math.Max(0, Math.Min(1, Progress)), 3));
	}
}
