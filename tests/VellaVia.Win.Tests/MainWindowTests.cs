/*
 * Builds a three-cue show in a temporary folder and points both XDG variables at folders beside
 * it. It then selects the dummy audio backend, hands the show to Program.StartupFile and opens
 * MainForm. Finally it pumps the message loop until three visible cue rows appear, and checks
 * their names in order and the window title.
 */
using System.IO;
using System.Linq;
using System.Threading;
using VellaVia;

namespace VellaVia.Win.Tests;

public class MainWindowTests
{
    /// <summary>The window as Program.Main starts it, with a show given on the command line.</summary>
    [Fact]
    public void MainWindowComesUpAndShowsTheCuesOfTheShowItOpens()
    {
        string dir = Path.Combine(Path.GetTempPath(), "vellavia-wintests-" + System.Diagnostics.Process.GetCurrentProcess().Id);
        Directory.CreateDirectory(dir);
        foreach (var (variable, folder) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data") })
        {
            Directory.CreateDirectory(Path.Combine(dir, folder));
            Environment.SetEnvironmentVariable(variable, Path.Combine(dir, folder));
        }
        string show = Path.Combine(dir, "Act 1" + PlaylistDocument.FileExtension);
        var doc = new PlaylistDocument { ShowName = "Act 1" };
        foreach (string name in new[] { "Preshow music", "Door slam", "Thunder" })
            doc.Cues.Add(CueData.From(CueItem.CreateEmpty(name), show));
        doc.Save(show);

        AppSettings.Current = AppSettings.Load();
        AppSettings.Current.AudioBackend = AudioBackend.Dummy;
        AudioPlatform.Outputs = new WindowsAudioOutputs();
        Program.StartupFile = show;

        using var form = new MainForm();
        form.Show();
        var rows = Enumerable.Empty<CueRow>();
        // Polls up to 200 times with 20 ms sleeps, about four seconds, and stops once three
        // visible rows exist; if they never do, the assertion below reports it.
        for (int i = 0; i < 200 && rows.Count() < 3; i++)
        {
            Application.DoEvents();
            Thread.Sleep(20);
            rows = Descendants(form).OfType<CueRow>().Where(r => r.Visible).ToList();
        }
        Assert.Equal(new[] { "Preshow music", "Door slam", "Thunder" }, rows.Select(r => r.Cue.DisplayName));
        Assert.Contains("Act 1", form.Text);
    }

    /// <summary>
    /// Depth-first walk: each control comes before its own children.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control c) =>
        c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(Descendants(k)));
}
