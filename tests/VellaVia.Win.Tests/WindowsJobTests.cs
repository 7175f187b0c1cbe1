/*
 * Drives each user job through MainForm as the running program would. Every test gets its own
 * temporary folder holding WAVs, show files and settings folders. It starts the form with Start
 * and acts through buttons, keys, context menus or protected handlers reached by reflection. Since
 * loading and playing happen on the message loop, steps are followed by Pump. Answering watches
 * for modal dialogs from a UI timer so a blocking call can finish. Dispose closes the opened
 * menus, the form and the folder.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using NAudio.Wave;
using VellaVia;

// Windows Forms windows, the settings file and the audio system are one per process: the test classes
// take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VellaVia.Win.Tests;

/// <summary>The Windows program's jobs (survey jobs-windows.md), each through MainForm's own buttons, keys and
/// menus, on the "No audio (dummy)" output, as the free edition.</summary>
public class WindowsJobTests : IDisposable
{
    /// <summary>
    /// A Guid makes the folder differ for every instance, and xUnit builds a new instance for each
    /// test, so tests never share files or settings.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "vellavia-winjobs-" + Guid.NewGuid().ToString("N"));
    private MainForm? _form;
    /// <summary>
    /// Context menus opened during a test, closed in Dispose so none stays open afterwards.
    /// </summary>
    private readonly List<ToolStripDropDown> _menus = new();

    public WindowsJobTests()
    {
        // Set before AppSettings.Load below, so anything Load takes from these variables already
        // points under _dir.
        foreach (var (variable, folder) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data") })
        {
            Directory.CreateDirectory(Path.Combine(_dir, folder));
            Environment.SetEnvironmentVariable(variable, Path.Combine(_dir, folder));
        }
        AppSettings.Current = AppSettings.Load();
        AppSettings.Current.AudioBackend = AudioBackend.Dummy;
        AppSettings.Current.MediaFolder = Path.Combine(_dir, "exports");
        AudioPlatform.Outputs = new WindowsAudioOutputs();
        // Cleared so a show handed over by another test in the same process is not opened.
        Program.StartupFile = null;
    }

    public void Dispose()
    {
        foreach (var menu in _menus) menu.Close();
        _form?.Dispose();
        // Deletion errors are ignored, so a file still in use cannot fail a test whose assertions
        // passed.
        try { Directory.Delete(_dir, true); } catch { }
    }

    // ---- the jobs ----------------------------------------------------------------------------

    [Fact]
    public void GoKeyPlaysTheNextCueAndMovesThePlayhead()
    {
        var rows = Start(Show("Go", "Intro", "Scene"));
        Press(Keys.Space);                                     // the console's GO key, through ProcessCmdKey
        Pump(() => rows[0].ProgressNow > 0);
        Assert.True(rows[0].PlayingNow, "GO didn't start the first cue");
        Assert.True(rows[0].ProgressNow > 0, "the first cue's voice doesn't advance");
        Assert.False(rows[1].PlayingNow);
        Assert.True(rows[1].IsPlayhead, "the playhead didn't move on to the next cue");
    }

    [Fact]
    public void StopButtonStopsThePlayingCue()
    {
        var rows = Start(Show("Stop", "Intro", "Scene"));
        Click("btnPlay");
        Pump(() => rows[0].PlayingNow);
        Assert.True(rows[0].PlayingNow);
        Click("btnStop");
        Pump(() => !rows[0].PlayingNow);
        Assert.False(rows[0].PlayingNow, "STOP left the cue playing");
    }

    [Fact]
    public void FilesDroppedOnTheListBecomeCues()
    {
        Start(null);
        string wav = Wav("Thunder.wav");
        var list = Descendants(_form!).OfType<FlowLayoutPanel>().Single(c => c.Name == "flpPlaylist");
        var data = new DataObject(DataFormats.FileDrop, new[] { wav });
        // DragEventArgs takes screen coordinates, so a point 5 px above the list's bottom edge is
        // converted to them.
        var below = list.PointToScreen(new Point(10, list.Height - 5));
        var seen = Answering(() => Raise(list, "OnDragDrop", new DragEventArgs(data, 0, below.X, below.Y, DragDropEffects.Copy, DragDropEffects.Copy)));
        Pump(() => Rows().Count == 1);
        Assert.Empty(seen);
        var row = Assert.Single(Rows());
        Assert.Equal("Thunder", row.Cue.DisplayName);
        Assert.Equal(wav, row.Cue.FilePath);
        Assert.True(row.IsPlayhead, "the first imported cue isn't the playhead");
        Assert.Contains("*", _form!.Text);
    }

    [Fact]
    public void SavedShowOpensAgainWithTheNewCue()
    {
        string show = Show("Save", "Intro");
        Start(show);
        Click("btnAddEmpty");
        Pump(() => Rows().Count == 2);
        Assert.Contains("*", _form!.Text);
        Click("btnSave");
        // Checked straight after the click without pumping, so the save must clear the modified
        // mark synchronously.
        Assert.DoesNotContain("*", _form.Text);
        // The first window goes before Start builds a second one that reads the show back from
        // disk.
        _form.Dispose();

        Start(show);
        Pump(() => Rows().Count == 2);
        Assert.Equal(new[] { "Intro", "Empty cue" }, Rows().Select(r => r.Cue.DisplayName));
    }

    [Fact]
    public void UndoTakesBackAnAddedCueAndRedoPutsItBack()
    {
        Start(Show("Undo", "Intro"));
        Click("btnAddEmpty");
        Pump(() => Rows().Count == 2);
        Assert.Equal(2, Rows().Count);
        ClickText("Undo");
        Pump(() => Rows().Count == 1);
        Assert.Equal(new[] { "Intro" }, Rows().Select(r => r.Cue.DisplayName));
        ClickText("Redo");
        Pump(() => Rows().Count == 2);
        Assert.Equal(2, Rows().Count);
    }

    [Fact]
    public void CueEditorOkAppliesTheNewName()
    {
        var rows = Start(Show("Edit", "Intro"));
        MenuItem(rows[0], "Edit").PerformClick();
        CueEditorForm? editor = null;
        // The editor is looked up among open forms, since it is not inside MainForm's control
        // tree; the assignment in the lambda keeps the found form.
        Pump(() => (editor = Application.OpenForms.OfType<CueEditorForm>().FirstOrDefault()) != null);
        Assert.NotNull(editor);
        Descendants(editor!).OfType<TextBox>().Single(t => t.Name == "txtName").Text = "Overture";
        // Clicked under Answering, so any error dialog is recorded and closed instead of blocking.
        var seen = Answering(() => Descendants(editor!).OfType<Button>().Single(b => b.Name == "btnOK").PerformClick());
        Assert.Empty(seen);
        Assert.Equal("Overture", rows[0].Cue.DisplayName);
        Assert.True(editor!.IsDisposed || !editor.Visible, "OK left the editor open");
        Assert.Contains("*", _form!.Text);
    }

    [Fact]
    public void QuickHitAddedFromACuePlaysWhenClicked()
    {
        var rows = Start(Show("Hits", "Door slam"));
        MenuItem(rows[0], "ADD TO QUICK-HITS").PerformClick();
        var hit = Assert.Single(Descendants(_form!).OfType<HitButton>());
        Assert.Equal("Door slam", hit.Item.DisplayName);
        Raise(hit, "OnClick", EventArgs.Empty);               // HitButton is a Control: no PerformClick
        Pump(() => hit.ProgressNow > 0);
        Assert.True(hit.IsPlaying, "the clicked quick hit isn't playing");
        Assert.True(hit.ProgressNow > 0, "the quick hit's voice doesn't advance");
        Assert.False(rows[0].PlayingNow, "the hit played the cue instead of its own copy");
    }

    [Fact]
    public void SettingsOkWritesTheChangedSetting()
    {
        Start(null);
        // The settings dialog is modal, so Click blocks until this handler, run from Answering's
        // timer, sets the panic fade and presses OK; returning true records only the type name.
        var seen = Answering(() => Click("btnSettings"), f =>
        {
            if (!(f is SettingsForm s)) return false;
            Descendants(s).OfType<NumericUpDown>().Single(n => n.Name == "nudPanic").Value = 4.5m;
            Descendants(s).OfType<Button>().Single(b => b.Name == "btnOK").PerformClick();
            return true;
        });
        Assert.Equal(new[] { "SettingsForm" }, seen);
        Assert.Equal(4.5, AppSettings.Current.PanicFadeSec);
        // Loading afresh checks the value reached storage, not only the in-memory settings.
        Assert.Equal(4.5, AppSettings.Load().PanicFadeSec);
    }

    [Fact]
    public void ExportToWavIsLockedOnTheFreeEdition()
    {
        var rows = Start(Show("Export", "Intro"));
        var render = MenuItem(rows[0], "Render as");
        Assert.False(render.Enabled);
        Assert.Contains("part of VellaVia Pro", render.ToolTipText);
        // GetResult rethrows the task's own exception, so Assert.Throws sees it directly.
        var refused = Assert.Throws<InvalidOperationException>(() => CueExport.ExportAsync(rows[0].Cue, ExportFormat.Wav16).GetAwaiter().GetResult());
        Assert.Contains("part of VellaVia Pro", refused.Message);
        string folder = AppSettings.Current.MediaFolder;
        Assert.False(Directory.Exists(folder) && Directory.EnumerateFiles(folder).Any(), "a locked export wrote a file");
    }

    [Fact]
    public void ShowTimerLapFilesThePartAndTheReportListsIt()
    {
        var rows = Start(Show("Timer", "Intro"));
        Click("btnPlay");                                      // the show timer starts with the first cue
        Pump(() => rows[0].ProgressNow > 0);
        Thread.Sleep(50);
        ClickText("LAP");
        // The laps list is found as the list box whose parent also holds a label reading LAPS.
        var laps = Descendants(_form!).OfType<ListBox>().Single(l => l.Parent!.Controls.OfType<Label>().Any(c => c.Text == "LAPS"));
        string lap = (string)Assert.Single(laps.Items);
        var lapButton = ClickText("LAP", click: false);
        // The report button is column 4, row 0 of the table holding the LAP button.
        var report = (Button)((TableLayoutPanel)lapButton.Parent!).GetControlFromPosition(4, 0);
        report.PerformClick();                                 // opens the report menu under the button
        Application.DoEvents();
        // The menu sits in a private field, read by reflection, because it is not among the form's
        // child controls.
        var menu = (ContextMenuStrip)typeof(MainForm).GetField("cmsTimerReport", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(_form);
        Assert.True(menu.Visible, "the report button didn't open its menu");
        _menus.Add(menu);
        Clipboard.Clear();
        menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Copy the show times").PerformClick();
        string text = Clipboard.GetText();
        Assert.Contains("Show times: Timer", text);
        Assert.Contains(lap, text);
        Assert.Contains("TOTAL", text);
    }

    [Fact]
    public void ScriptViewKeyShowsTheUltimateLock()
    {
        Start(null);
        var seen = Answering(() => Press(Keys.F12));
        Assert.Contains(seen, s => s.Contains("Script View is part of VellaVia Ultimate."));
        Assert.Empty(Application.OpenForms.OfType<ScriptViewForm>());
    }

    // ---- helpers -----------------------------------------------------------------------------

    /// <summary>A show file with a WAV cue for each name, as the program saves one.</summary>
    private string Show(string name, params string[] cues)
    {
        string show = Path.Combine(_dir, name + PlaylistDocument.FileExtension);
        var doc = new PlaylistDocument { ShowName = name };
        foreach (string cue in cues)
        {
            var item = new CueItem(Wav(cue + ".wav"));
            doc.Cues.Add(CueData.From(item, show));
        }
        doc.Save(show);
        return show;
    }

    /// <summary>A ten-second 440 Hz tone: long enough that no cue ends by itself while a test runs.</summary>
    private string Wav(string name)
    {
        string path = Path.Combine(_dir, name);
        using var writer = new WaveFileWriter(path, new WaveFormat(44100, 16, 2));
        var samples = new float[44100 * 2 * 10];
        // i / 2 is integer division, so samples 0 and 1, 2 and 3, and so on share a frame index
        // and both channels get the same value; 44100 × 2 × 10 = 882,000 samples make ten seconds.
        for (int i = 0; i < samples.Length; i++) samples[i] = 0.2f * (float)Math.Sin(i / 2 * 2 * Math.PI * 440 / 44100);
        writer.WriteSamples(samples, 0, samples.Length);
        return path;
    }

    /// <summary>The main window as Program.Main starts it, with the show given on the command line.</summary>
    private List<CueRow> Start(string? show)
    {
        // The expected row count comes from reading the file back, 0 without a show.
        int expected = show == null ? 0 : PlaylistDocument.Load(show).Cues.Count;
        Program.StartupFile = show;
        _form = new MainForm();
        _form.Show();
        // Pumps until the row count matches and, with a show, the title carries the file name
        // without extension; a timeout falls through to the assertion below.
        Pump(() => Rows().Count == expected && (show == null || _form.Text.Contains(Path.GetFileNameWithoutExtension(show))));
        Assert.Equal(expected, Rows().Count);
        return Rows();
    }

    /// <summary>
    /// Disposed rows are skipped so removed cues no longer count.
    /// </summary>
    private List<CueRow> Rows() => Descendants(_form!).OfType<CueRow>().Where(r => !r.IsDisposed).ToList();

    private void Click(string name) => Descendants(_form!).OfType<Button>().Single(b => b.Name == name).PerformClick();

    private Button ClickText(string text, bool click = true)
    {
        var button = Descendants(_form!).OfType<Button>().Single(b => b.Text.Trim() == text);
        if (click) button.PerformClick();
        return button;
    }

    /// <summary>A key as the form's own key handling gets it (ProcessCmdKey through PreProcessMessage).</summary>
    private void Press(Keys key)
    {
        // Sent through PreProcessMessage so the form's command-key handling sees it first;
        // DoEvents then lets the resulting work run.
        var msg = Message.Create(_form!.Handle, 0x100, (IntPtr)(int)key, IntPtr.Zero);
        _form.PreProcessMessage(ref msg);
        Application.DoEvents();
    }

    /// <summary>An item of a row's right-click menu, opened as the right click opens it.</summary>
    private ToolStripMenuItem MenuItem(CueRow row, string text)
    {
        var at = row.PointToScreen(new Point(5, 5));
        // lParam packs the screen point with Y in the high 16 bits and X in the low: (300, 200)
        // becomes (200 << 16) | 300.
        var msg = Message.Create(row.Handle, 0x7B, row.Handle, (IntPtr)((at.Y << 16) | at.X));   // WM_CONTEXTMENU
        var args = new object[] { msg };
        // WndProc is protected, so reflection delivers the message as Windows would.
        typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(row, args);
        Application.DoEvents();
        Assert.Same(row, row.ContextMenuStrip!.SourceControl);
        _menus.Add(row.ContextMenuStrip);
        // Items match by prefix, so "Edit" or "Render as" need not give the whole caption; the
        // first match wins.
        return row.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(text));
    }

    /// <summary>Runs an action that may open modal dialogs: each one is handed to handle, or else its texts are
    /// noted and it is closed. Returns what was seen.</summary>
    private List<string> Answering(Action act, Func<Form, bool>? handle = null)
    {
        var seen = new List<string>();
        var handled = new HashSet<Form>();
        // A Windows Forms timer ticks on the UI thread, and a modal dialog runs its own message
        // loop, so ticks still arrive while act is blocked in ShowDialog.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            // The list is copied first because closing a form changes OpenForms; the handled set
            // keeps a form from being taken twice.
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && !handled.Contains(f)).ToList())
            {
                handled.Add(f);
                if (handle != null && handle(f)) { seen.Add(f.GetType().Name); continue; }
                seen.Add(string.Join(" | ", Descendants(f).OfType<Label>().Select(l => l.Text).Where(t => t.Length > 0)));
                f.Close();
            }
        };
        timer.Start();
        act();
        // Never done, so it pumps the full 300 ms to catch dialogs opened after act returns.
        Pump(() => false, 300);
        timer.Stop();
        return seen;
    }

    /// <summary>
    /// Finds the protected On… method taking exactly the argument's type, such as
    /// OnDragDrop(DragEventArgs), and calls it as the event source would.
    /// </summary>
    private static void Raise(Control control, string method, EventArgs e) =>
        control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null)!
            .Invoke(control, new object[] { e });

    private static void Pump(Func<bool> done, int ms = 3000)
    {
        var clock = Stopwatch.StartNew();
        // Ends when done holds or after ms milliseconds, 3000 by default; it never fails by
        // itself, leaving that to the caller's assertions.
        while (!done() && clock.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static IEnumerable<Control> Descendants(Control c) =>
        c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(Descendants(k)));
}
