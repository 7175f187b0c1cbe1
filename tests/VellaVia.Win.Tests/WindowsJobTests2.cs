using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using VellaVia;

namespace VellaVia.Win.Tests;

/// <summary>More of the Windows program's jobs (survey jobs-windows.md), through MainForm as Program.Main
/// starts it, on the "No audio (dummy)" output.</summary>
public class WindowsJobTests2 : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "vellavia-winjobs2-" + Guid.NewGuid().ToString("N"));
    private MainForm? _form;

    public WindowsJobTests2()
    {
        foreach (var (variable, folder) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data") })
        {
            Directory.CreateDirectory(Path.Combine(_dir, folder));
            Environment.SetEnvironmentVariable(variable, Path.Combine(_dir, folder));
        }
        AppSettings.Current = AppSettings.Load();
        AppSettings.Current.AudioBackend = AudioBackend.Dummy;
        AudioPlatform.Outputs = new WindowsAudioOutputs();
        Program.StartupFile = null;
        Program.LastSessionCrashed = null;
    }

    public void Dispose()
    {
        _form?.Dispose();
        Program.LastSessionCrashed = null;
        Recovery.EndSession();
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>B6: unsaved changes kept aside before a crash come back at the next start, even when the
    /// operator takes a few seconds over the "Restore unsaved changes?" question, or puts it off with Cancel
    /// and closes normally first.</summary>
    [Fact]
    public void UnsavedChangesComeBackAfterACrash()
    {
        string show = Path.Combine(_dir, "Crash" + PlaylistDocument.FileExtension);
        var doc = new PlaylistDocument { ShowName = "Crash" };
        doc.Cues.Add(CueData.From(CueItem.CreateEmpty("Intro"), show));
        doc.Save(show);
        Program.LastSessionCrashed = Recovery.BeginSession();
        Program.StartupFile = show;
        _form = new MainForm();
        _form.Show();
        Pump(() => Rows().Count == 1);
        Descendants(_form).OfType<Button>().Single(b => b.Name == "btnAddEmpty").PerformClick();
        Pump(() => File.Exists(Recovery.ShowFile));
        Assert.True(File.Exists(Recovery.ShowFile), "the unsaved changes weren't kept aside");
        _form.Dispose();                                       // a crash: the session never ends

        Program.LastSessionCrashed = Recovery.BeginSession();
        Assert.True(Program.LastSessionCrashed?.HasUnsavedChanges);
        var asked = new List<string>();
        string answer = "Cancel";
        using var timer = new System.Windows.Forms.Timer { Interval = 2500 };   // the operator reads the question
        timer.Tick += (s, e) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
            {
                asked.Add(string.Join(" ", Descendants(f).OfType<Label>().Select(l => l.Text)));
                Descendants(f).OfType<Button>().First(b => b.Text.Contains(answer)).PerformClick();
            }
        };
        timer.Start();
        _form = new MainForm();
        _form.Show();
        Pump(() => false, 2500);   // the window's ticks, which keep its own recovery note
        answer = "Yes";
        _form.Close();             // a normal close ("Close VellaVia?" Yes)
        Assert.True(_form.IsDisposed);

        Program.LastSessionCrashed = Recovery.BeginSession();
        Assert.True(Program.LastSessionCrashed?.HasUnsavedChanges, "the changes put off with Cancel weren't kept for this start");
        _form = new MainForm();
        _form.Show();
        timer.Stop();
        Assert.Contains(asked, a => a.Contains("bring back the unsaved changes"));
        Assert.Equal(new[] { "Intro", "Empty cue" }, Rows().Select(r => r.Cue.DisplayName));
        Assert.Contains("*", _form.Text);
    }

    private List<CueRow> Rows() => Descendants(_form!).OfType<CueRow>().Where(r => !r.IsDisposed).ToList();

    private static void Pump(Func<bool> done, int ms = 4000)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static IEnumerable<Control> Descendants(Control c) =>
        c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(Descendants(k)));
}
