using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaVia.Mac.UI;

[assembly: AvaloniaTestApplication(typeof(VellaVia.Tests.MacTestApp))]
// The tests share the program's statics (settings, licence, outputs), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VellaVia.Tests;

/// <summary>The Mac program's own App, on Avalonia's headless platform.</summary>
public static class MacTestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<VellaVia.Mac.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public class MacWindowTests
{
    [AvaloniaFact]
    public void MainWindowOpensAndShowsTheCuesOfTheShowItOpens()
    {
        string show = Path.Combine(TestFiles.Dir, "mac" + PlaylistDocument.FileExtension);
        var doc = new PlaylistDocument { ShowName = "Mac show" };
        foreach (string name in new[] { "Overture", "Rain", "Bows" })
            doc.Cues.Add(CueData.From(CueItem.CreateEmpty(name), show));
        doc.Save(show);
        AppSettings.Current = new AppSettings();
        Licensing.Apply(AppSettings.Current.LicenseKey, AppSettings.Current.LicenseActivation);
        VellaVia.Mac.Program.SwitchOutput(null);   // the silent stand-in bus, as the program's start makes it
        VellaVia.Mac.Program.StartupFile = show;

        var window = new MainWindow();
        window.Show();
        List<CueRowView> rows = new();
        for (int i = 0; i < 100 && rows.Count < 3; i++)
        {
            Dispatcher.UIThread.RunJobs();
            rows = window.GetVisualDescendants().OfType<CueRowView>().ToList();
        }
        Assert.Equal(new[] { "Overture", "Rain", "Bows" }, rows.Select(r => r.Cue.DisplayName));
        Assert.Contains("Mac show", window.Title);
    }
}
