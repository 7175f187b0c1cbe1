namespace VellaVia.Mac.UI;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using System;
using System.Globalization;

/// <summary>
/// A stereo output level bar: an instant rise with a slow fall (the classic VU ballistics),
/// yellow above -3 dB and red above 0 dB. A thin tick holds each channel's recent peak for
/// a second and a half, and a red marker past each bar lights when the signal reaches full
/// scale and stays for two seconds.
/// </summary>
public sealed class LevelMeter : Control
{
	/// <summary>Floor below which nothing is drawn — silence, not -100 dB.</summary>
	public const double MinDb = -48;
	/// <summary>How far past 0 dB the scale runs; a little headroom behind the clip marker.</summary>
	public const double MaxDb = 6;

	private const double YellowDb = -3;
	private const double RedDb = 0;
	private const double FallDbPerSecond = 24;
	private const double HoldSec = 1.5;
	private const double ClipSec = 2;

	private readonly double[] _level = { MinDb, MinDb }, _hold = { MinDb, MinDb };
	private readonly double[] _holdAge = new double[2];
	private readonly double[] _clipLeft = new double[2];

	private static readonly Color GreenColor = Color.FromRgb(40, 200, 90);
	private static readonly Color YellowColor = Color.FromRgb(235, 200, 40);
	private static readonly Color RedColor = Color.FromRgb(235, 50, 50);
	private static readonly IBrush Green = new SolidColorBrush(GreenColor);
	private static readonly IBrush Yellow = new SolidColorBrush(YellowColor);
	private static readonly IBrush Red = new SolidColorBrush(RedColor);
	private static readonly IBrush GreenDim = new SolidColorBrush(Dimmed(GreenColor));
	private static readonly IBrush YellowDim = new SolidColorBrush(Dimmed(YellowColor));
	private static readonly IBrush RedDim = new SolidColorBrush(Dimmed(RedColor));
	private static readonly IBrush Trough = new SolidColorBrush(Color.FromRgb(24, 24, 28));
	private static readonly IPen Tick = new Pen(new SolidColorBrush(Color.FromRgb(22, 22, 26)));
	private static readonly IBrush LabelBrush = new SolidColorBrush(Color.FromRgb(140, 140, 152));

	public bool Horizontal { get; set; } = true;

	public LevelMeter()
	{
		Cursor = new Cursor(StandardCursorType.Hand);
		ToolTip.SetTip(this, "Output level (dBFS): yellow from -3 dB, red at 0 dB. Click to clear the peak holds.");
	}

	/// <summary>One sample of each channel's peak amplitude, taken on the UI timer.</summary>
	public void Update(float left, float right, double dt)
	{
		// dt is capped at 0.25 s, so a stalled timer drops the bar by at most 6 dB in one step; a
		// negative dt is treated as zero.
		dt = Math.Max(0, Math.Min(0.25, dt));
		float[] peaks = { left, right };
		for (int i = 0; i < 2; i++)
		{
			double db = ToDb(peaks[i]);
			// The bar rises at once and falls at 24 dB/s, never below the new reading. For
			// example, a level of -6, a dt of 0.05 and a reading of -30 give -7.2.
			_level[i] = db >= _level[i] ? db : Math.Max(db, _level[i] - FallDbPerSecond * dt);

			_holdAge[i] += dt;
			// The hold follows the smoothed level upward. After 1.5 s with no new high it jumps to
			// the current level rather than decaying.
			if (_level[i] >= _hold[i] || _holdAge[i] > HoldSec) { _hold[i] = _level[i]; _holdAge[i] = 0; }

			// A full-scale sample (amplitude 1.0 reads 0 dB) relights the lamp for 2 s, so it goes
			// dark 2 s after the last one.
			if (db >= 0) _clipLeft[i] = ClipSec;
			else _clipLeft[i] = Math.Max(0, _clipLeft[i] - dt);
		}
		InvalidateVisual();
	}

	/// <summary>Linear peak amplitude to dBFS, held within the meter's scale.</summary>
	private static double ToDb(float linear)
	{
		// This avoids Log10 of zero or a negative value; anything this quiet is below the floor
		// anyway.
		if (linear <= 1e-6f) return MinDb;
		// For example, 0.5 gives about -6.02 dB, and 2.0 gives +6.02, which is held to 6.
		return Math.Max(MinDb, Math.Min(MaxDb, 20 * Math.Log10(linear)));
	}

	/// <summary>A click drops the peak holds and the red clip lamps.</summary>
	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		base.OnPointerPressed(e);
		// Holds restart from the current level, not the floor, so a loud signal keeps its tick.
		for (int i = 0; i < 2; i++) { _hold[i] = _level[i]; _holdAge[i] = 0; _clipLeft[i] = 0; }
		InvalidateVisual();
	}

	public override void Render(DrawingContext g)
	{
		const double labelWidth = 10;
		const double clipWidth = 7;
		const double gap = 2;
		// Two rows share the height minus one gap, each at least 3 pixels.
		double rowH = Math.Max(3, (Bounds.Height - gap) / 2);
		double barW = Math.Max(10, Bounds.Width - labelWidth - clipWidth - gap);

		for (int ch = 0; ch < 2; ch++)
		{
			double y = ch * (rowH + gap);
			var bar = new Rect(labelWidth, y, barW, rowH);

			var lbl = new FormattedText(ch == 0 ? "L" : "R", CultureInfo.InvariantCulture,
				FlowDirection.LeftToRight, new Typeface(FontFamily.Default, weight: FontWeight.Bold),
				Math.Max(6, Math.Min(9, rowH + 1)), LabelBrush);
			g.DrawText(lbl, new Point((labelWidth - lbl.Width) / 2, y + (rowH - lbl.Height) / 2));

			g.FillRectangle(Trough, bar);
			Zone(g, bar, MinDb, YellowDb, GreenDim);
			Zone(g, bar, YellowDb, RedDb, YellowDim);
			Zone(g, bar, RedDb, MaxDb, RedDim);

			// The current level.
			double db = _level[ch];
			if (db > MinDb)
			{
				Zone(g, bar, MinDb, Math.Min(db, YellowDb), Green);
				if (db > YellowDb) Zone(g, bar, YellowDb, Math.Min(db, RedDb), Yellow);
				if (db > RedDb) Zone(g, bar, RedDb, db, Red);
			}

			// Faint dB ticks over the fill.
			foreach (double mark in new double[] { -40, -30, -20, -10, -6, -3, 0 })
			{
				// Rounding and adding half a pixel centres the 1-pixel line on a pixel so it is
				// not smeared across two.
				double x = Math.Round(XFor(bar, mark)) + 0.5;
				g.DrawLine(Tick, new Point(x, bar.Top), new Point(x, bar.Bottom));
			}

			// Peak hold.
			if (_hold[ch] > MinDb + 0.5)
			{
				// The tick is coloured by the zone it sits in.
				double hx = XFor(bar, _hold[ch]);
				IBrush b = _hold[ch] >= RedDb ? Red : _hold[ch] >= YellowDb ? Yellow : Green;
				// The 2-pixel tick is centred on the hold but never starts left of the bar.
				g.FillRectangle(b, new Rect(Math.Max(bar.Left, hx - 1), bar.Top, 2, bar.Height));
			}

			// Clip lamp past the end of the bar, lit for two seconds after reaching full scale.
			g.FillRectangle(_clipLeft[ch] > 0 ? Red : RedDim,
				new Rect(bar.Right + gap, y, clipWidth, rowH));
		}
	}

	/// <summary>Horizontal position of a dB reading on the logarithmic scale.</summary>
	private static double XFor(Rect bar, double db)
	{
		// Position is linear in dB across the 54 dB span: -3 dB lands at 45/54, about 83% of the
		// width.
		double frac = (Math.Max(MinDb, Math.Min(MaxDb, db)) - MinDb) / (MaxDb - MinDb);
		return bar.Left + frac * bar.Width;
	}

	/// <summary>Fill a band of the bar between two dB settings, clipped to the bar itself.</summary>
	private static void Zone(DrawingContext g, Rect bar, double fromDb, double toDb, IBrush brush)
	{
		double x0 = XFor(bar, fromDb), x1 = XFor(bar, toDb);
		// An empty or reversed band draws nothing.
		if (x1 > x0) g.FillRectangle(brush, new Rect(x0, bar.Top, x1 - x0, bar.Height));
	}

	/// <summary>
	/// This gives 22% brightness for the unlit zones; the green 40,200,90 becomes 9,44,20.
	/// </summary>
	private static Color Dimmed(Color c) => Color.FromRgb(
		(byte)Math.Round(c.R * 0.22), (byte)Math.Round(c.G * 0.22), (byte)Math.Round(c.B * 0.22));
}
