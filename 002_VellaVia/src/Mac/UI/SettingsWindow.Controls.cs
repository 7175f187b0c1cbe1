/*
 * Adds an offline license activation flow to the settings window, and defines two drawn controls
 * and a plain settings holder. Activation can go two ways. It can write a request file built from
 * the key. Or it can read an activation file, take a token from it and check that token against
 * the key, and only then save the license and show the unlocked state. SpeakerMap draws a speaker
 * layout as a room seen from above and rebuilds its click targets on every render, so a click can
 * only hit what was last drawn. DmxGrid keeps its own copy of 512 channel levels and redraws only
 * when SetLevels changes one.
 */
using System.Globalization;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace VellaVia.Mac.UI;

public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Returns without any dialog when no key comes back. Any answer other than "save" or "open"
    /// ends the method with nothing done.
    /// </summary>
    async Task ActivateOfflineAsync()
    {
        var key = await KeyToActivateAsync();
        if (key == null) return;
        var choice = await Dialogs.Ask(this, "Offline activation", "For a Mac that isn't on the internet:\n\n1.  Save a request file, and take it to any computer or phone that is online (a USB stick, AirDrop…).\n2.  Open " + Licensing.OfflineUrl + ", upload the request, and download the activation file.\n3.  Bring that file back here and open it.",
            new Choice("save", "Save request file…"), new Choice("open", "Open activation file…", true), new Choice("cancel", "Cancel", false, true));
        if (choice == "save")
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save the activation request",
                SuggestedFileName = MachineIdentity.ComputerName() + ".vellavia-request",
                DefaultExtension = "vellavia-request",
            });
            if (file == null) return;
            try
            {
                // The writer is disposed before the stream, so its buffered text is flushed into
                // the stream before the stream closes.
                await using (var stream = await file.OpenWriteAsync())
                using (var writer = new StreamWriter(stream))
                    await writer.WriteAsync(LicenseClient.OfflineRequestText(key));
                await Dialogs.Tell(this, "Offline activation", "Saved. Upload it at " + Licensing.OfflineUrl + ", then come back here and choose Open activation file.");
            }
            catch (Exception ex) { Log.Warn("Couldn't save the activation request.", ex); await Dialogs.Tell(this, "Offline activation", "The request file couldn't be saved: " + ex.Message); }
        }
        else if (choice == "open")
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Open the activation file",
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("VellaVia activation") { Patterns = new[] { "*.vellavia-activation", "*.json", "*.txt" } } },
            });
            // A cancelled picker gives null or an empty list, and the method then returns
            // silently.
            if (files == null || files.Count == 0) return;
            string text;
            try { await using var stream = await files[0].OpenReadAsync(); using var reader = new StreamReader(stream); text = await reader.ReadToEndAsync(); }
            catch (Exception ex) { await Dialogs.Tell(this, "Offline activation", "The file couldn't be read: " + ex.Message); return; }
            // A null token means the file held no usable token, and the reason text is shown as it
            // is.
            var token = LicenseClient.TokenFromActivationFile(text, out var reason);
            if (token == null) { await Dialogs.Tell(this, "Offline activation", reason); return; }
            // A null result means the token does not match this key. The failure text gets a hint
            // added, and the license is not saved.
            if (Licensing.CheckActivation(key, token, out var failure) == null) { await Dialogs.Tell(this, "Offline activation", failure + " Make the activation file from this Mac's request, with this key."); return; }
            SaveLicense(key, token);
            await ShowUnlockedAsync();
        }
    }
}

public sealed class SpeakerMap : Control
{
    readonly Dictionary<int, Rect> _hits = new();
    int _lit = -1;

    public SpeakerMap() { Width = 300; Height = 220; HorizontalAlignment = HorizontalAlignment.Left; Cursor = new Cursor(StandardCursorType.Hand); }

    public SpeakerLayout Layout { get; set; }
    public event Action<int> Clicked;

    /// <summary>
    /// Maps layout coordinates in -1..1, with y pointing up, to pixels inside a 22 px margin,
    /// flipping y. For a 300 by 220 control, (-1, 1) goes to (22, 22), (0, 0) to (150, 110) and (1,
    /// -1) to (278, 198).
    /// </summary>
    Point ToScreen(double x, double y)
    {
        const double pad = 22;
        return new Point(pad + (x + 1) / 2 * (Bounds.Width - 2 * pad), pad + (1 - y) / 2 * (Bounds.Height - 2 * pad));
    }

    public override void Render(DrawingContext g)
    {
        // Targets are cleared first, so channels from an earlier layout can no longer be clicked.
        _hits.Clear();
        g.FillRectangle(Room, new Rect(Bounds.Size));
        g.DrawRectangle(null, Wall, new Rect(ToScreen(-1, 1), ToScreen(1, -1)));

        var stage = Label("STAGE", 10, SpeakerBack);
        g.DrawText(stage, new Point((Bounds.Width - stage.Width) / 2, 3));

        var names = Speakers.ShortNames(Layout);
        var angles = Speakers.SpeakerAngles(Layout);
        foreach (var pair in angles)
        {
            // Angle 0 points at the stage (up). Dividing by the larger of |x| and |y| pushes the
            // point out to the room's square edge. For 30°, (0.5, 0.866) scales by 1.155 to
            // (0.577, 1), on the top wall. For 90°, it becomes (1, 0), on the right wall.
            double radians = pair.Value * Math.PI / 180;
            double x = Math.Sin(radians), y = Math.Cos(radians);
            double scale = 1 / Math.Max(Math.Abs(x), Math.Abs(y));
            DrawSpeaker(g, pair.Key, names[pair.Key], ToScreen(x * scale, y * scale));
        }

        // LFE channels get fixed spots instead of angles: the first at x -0.3, and every later one
        // at x 0.3, all at y 0.55.
        int lfe = 0;
        for (int i = 0; i < names.Length; i++)
            if (Speakers.IsLfe(Layout, i)) { DrawSpeaker(g, i, names[i], ToScreen(lfe == 0 ? -0.3 : 0.3, 0.55)); lfe++; }
    }

    void DrawSpeaker(DrawingContext g, int channel, string name, Point p)
    {
        // A 34 by 24 box centred on p. It is stored as the click target, so the last draw of a
        // channel wins.
        var rect = new Rect(p.X - 17, p.Y - 12, 34, 24);
        _hits[channel] = rect;
        g.FillRectangle(channel == _lit ? Hot : SpeakerBack, rect, 3);
        var text = Label(name, 10, Brushes.Black);
        g.DrawText(text, new Point(p.X - text.Width / 2, p.Y - text.Height / 2));
    }

    static FormattedText Label(string text, double size, IBrush brush)
        => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, size, brush);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetPosition(this);
        foreach (var pair in _hits)
        {
            // Each target is grown by 3 px on every side to make it easier to hit. The first match
            // in the dictionary takes the click.
            var grown = pair.Value.Inflate(3);
            if (!grown.Contains(point)) continue;
            _lit = pair.Key;
            InvalidateVisual();
            Clicked?.Invoke(pair.Key);
            // The channel is copied so the 4 second timer clears the highlight only if no later
            // click has lit another channel.
            int lit = pair.Key;
            DispatcherTimer.RunOnce(() => { if (_lit == lit) _lit = -1; InvalidateVisual(); }, TimeSpan.FromSeconds(4));
            return;
        }
    }

    static readonly IBrush Room = new SolidColorBrush(Color.FromRgb(20, 20, 26));
    static readonly IPen Wall = new Pen(new SolidColorBrush(Color.FromRgb(70, 70, 86)), 1);
    static readonly IBrush SpeakerBack = new SolidColorBrush(Color.FromRgb(150, 150, 165));
    static readonly IBrush Hot = new SolidColorBrush(Color.FromRgb(80, 228, 255));
}

// A 32 by 16 picture of the 512 DMX channels: a lit cell shows its level, a dark one its channel number.
public sealed class DmxGrid : Control
{
    /// <summary>
    /// 32 × 16 = 512 cells, filled row by row.
    /// </summary>
    const int Columns = 32, Rows = 16;
    static readonly Typeface Face = new("Menlo", FontStyle.Normal, FontWeight.Normal);
    static readonly IBrush Dim = new SolidColorBrush(Color.FromRgb(90, 90, 104));

    readonly byte[] _levels = new byte[512];

    public DmxGrid() { Height = 320; MinWidth = Columns * 22; }

    /// <summary>
    /// Copies at most 512 entries. A shorter array leaves the remaining channels as they were, and
    /// extra entries are ignored.
    /// </summary>
    public void SetLevels(byte[] levels)
    {
        bool changed = false;
        for (int i = 0; i < 512 && i < levels.Length; i++)
            if (_levels[i] != levels[i]) { _levels[i] = levels[i]; changed = true; }
        if (changed) InvalidateVisual();
    }

    public override void Render(DrawingContext g)
    {
        double cellW = Bounds.Width / Columns, cellH = Bounds.Height / Rows;
        g.FillRectangle(new SolidColorBrush(Color.FromRgb(18, 18, 22)), new Rect(Bounds.Size));

        for (int channel = 0; channel < 512; channel++)
        {
            // Index 40 lands in column 8, row 1.
            double x = channel % Columns * cellW, y = channel / Columns * cellH;
            byte level = _levels[channel];
            var rect = new Rect(x + 1, y + 1, cellW - 2, cellH - 2);

            // Dark grey at rest, warming to amber at full.
            double v = level / 255.0;
            // Level 128 gives v ≈ 0.502 and the colour (134, 104, 45). Full level gives (235, 175,
            // 50).
            g.FillRectangle(new SolidColorBrush(Color.FromRgb((byte)(34 + v * 201), (byte)(34 + v * 141), (byte)(40 + v * 10))), rect);

            // A lit cell shows its level and a dark cell its 1-based channel number. Text turns
            // black from level 141 (v ≈ 0.553) for contrast on the brighter amber.
            var text = new FormattedText(level > 0 ? level.ToString(CultureInfo.InvariantCulture) : (channel + 1).ToString(CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face, 8.5, level > 0 ? (v > 0.55 ? Brushes.Black : Brushes.White) : Dim);
            g.DrawText(text, new Point(x + (cellW - text.Width) / 2, y + (cellH - text.Height) / 2));
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);
        int col = (int)(p.X / (Bounds.Width / Columns)), row = (int)(p.Y / (Bounds.Height / Rows));
        // Positions outside the grid, such as on its edge or beyond, leave the tooltip unchanged.
        if (col < 0 || col >= Columns || row < 0 || row >= Rows) return;
        int channel = row * Columns + col;
        // The percentage uses integer division, so level 128 shows 12800 / 255 = 50%.
        ToolTip.SetTip(this, $"Channel {channel + 1}: {_levels[channel]}  ({_levels[channel] * 100 / 255}%)");
    }
}

/// <summary>
/// Public fields that keep these defaults until set: zero transition, empty name and -10 for DimDb.
/// </summary>
public sealed class ShowSettings
{
    public double TransitionSec;
    public string ShowName = "";
    public double DimDb = -10;
}
