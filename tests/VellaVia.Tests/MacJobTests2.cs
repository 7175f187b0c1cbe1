using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using VellaVia.Mac.UI;
using static VellaVia.Tests.MacJobTests;

namespace VellaVia.Tests;

/// <summary>More of the Mac program's jobs through its main window: console lock, a fresh start, crash recovery.</summary>
public class MacJobTests2
{
    /// <summary>The dialog the window has open now (a new one each time one closes).</summary>
    private static async Task<Window> Dialog(Window window, Window? not = null)
    {
        Window? found = null;
        await Until(() => (found = window.OwnedWindows.LastOrDefault(w => w != not && w.IsVisible)) != null);
        return found ?? throw new Xunit.Sdk.XunitException("no dialog opened");
    }

    /// <summary>Starts the program's main window as the program does, on the given show file or none.</summary>
    private static MainWindow Start(string? show)
    {
        AppSettings.Current = new AppSettings { CheckUpdatesAtStartup = false };
        Licensing.Apply(AppSettings.Current.LicenseKey, AppSettings.Current.LicenseActivation);
        VellaVia.Mac.Program.SwitchOutput(null);
        VellaVia.Mac.Program.StartupFile = show;
        var window = new MainWindow();
        window.Show();
        return window;
    }

    [AvaloniaFact]
    public async Task LockedConsoleIgnoresGoKeysAndUnlocksWithThePinAndEnter()
    {
        string show = Path.Combine(TestFiles.Dir, "mac-lock2" + PlaylistDocument.FileExtension);
        var doc = new PlaylistDocument { ShowName = "mac-lock2" };
        doc.Cues.Add(CueData.From(new CueItem(TestFiles.Wav("mlock2.wav", 3)), show));
        doc.Save(show);
        var window = Start(show);
        Assert.True(await Until(() => Rows(window).Count == 1));

        Press(window, Key.F13, PhysicalKey.F13);
        var ask = await Dialog(window);
        Click(Button(ask, "Set PIN and lock"));
        var pinDialog = await Dialog(window, ask);
        foreach (var box in pinDialog.GetVisualDescendants().OfType<TextBox>()) box.Text = "123456";
        Click(Button(pinDialog, "OK"));
        Click(Button(await Dialog(window, pinDialog), "I've kept it"));   // the recovery code made with the first PIN
        var pin = window.GetVisualDescendants().OfType<TextBox>().First(t => t.Watermark as string == "PIN");
        Assert.True(await Until(() => pin.IsEffectivelyVisible && pin.IsFocused));

        Press(window, Key.Space, PhysicalKey.Space);   // a GO key, typed into the PIN box
        Press(window, Key.Return, PhysicalKey.Enter);
        await Task.Delay(300);
        Assert.False(Rows(window)[0].IsPlaying);

        pin.Text = "123456";
        Press(window, Key.Return, PhysicalKey.Enter);
        Assert.True(await Until(() => !pin.IsEffectivelyVisible));
        Press(window, Key.Space, PhysicalKey.Space);
        Assert.True(await Until(() => Rows(window)[0].IsPlaying));
        Click(Button(window, "STOP"));
        await Close(window);
    }

    [AvaloniaFact]
    public async Task ConsoleLockedWhenTheProgramEndedOpensLocked()
    {
        ConsoleLock.Engage();   // the marker a locked console leaves behind
        var window = await Open("mac-lock3", [new CueItem(TestFiles.Wav("mlock3.wav", 3))]);
        AppSettings.Current.LockPinHash = Access.MakeHash("654321");

        var pin = window.GetVisualDescendants().OfType<TextBox>().First(t => t.Watermark as string == "PIN");
        Assert.True(await Until(() => pin.IsEffectivelyVisible));
        Press(window, Key.Space, PhysicalKey.Space);
        await Task.Delay(300);
        Assert.False(Rows(window)[0].IsPlaying);

        pin.Text = "654321";
        Press(window, Key.Return, PhysicalKey.Enter);
        Assert.True(await Until(() => !pin.IsEffectivelyVisible));
        await Close(window);
    }

    [AvaloniaFact]
    public async Task CueAddedWithNoShowOpenShowsInTheList()
    {
        Directory.CreateDirectory(Recovery.Folder);
        File.Delete(Path.Combine(Recovery.Folder, "session.lock"));
        var window = Start(null);
        await Task.Delay(300);

        Click(Button(window, "Empty Cue"));
        Assert.True(await Until(() => Rows(window).Count == 1));
        Assert.Equal("Empty cue", Rows(window)[0].Cue.DisplayName);
        await Close(window);
    }

    [AvaloniaFact]
    public async Task UnsavedChangesLeftByACrashAreBroughtBackAfterNotNow()
    {
        Directory.CreateDirectory(Recovery.Folder);
        string saved = Path.Combine(TestFiles.Dir, "mac-crashed" + PlaylistDocument.FileExtension);
        new PlaylistDocument { ShowName = "Crashed" }.Save(saved);   // the show as last saved, before the lost changes
        var doc = new PlaylistDocument { ShowName = "Crashed" };
        doc.Cues.Add(CueData.From(CueItem.CreateEmpty("Kept aside"), Recovery.ShowFile));
        doc.Save(Recovery.ShowFile);
        File.WriteAllText(Path.Combine(Recovery.Folder, "recovery.json"),
            "{\"HasUnsavedChanges\":true,\"PlayheadIndex\":-1,\"OriginalFile\":" + System.Text.Json.JsonSerializer.Serialize(saved) + "}");
        File.WriteAllText(Path.Combine(Recovery.Folder, "session.lock"), "0");   // a session that never ended
        var window = Start(null);
        Click(Button(await Dialog(window), "Not now"));
        await Task.Delay(2500);   // the window's ticks, which keep its own recovery note
        await Close(window);      // a clean close

        window = Start(null);     // the next start asks again
        var ask = await Dialog(window);
        await Task.Delay(300);   // the window's ticks run while the question waits
        Click(Button(ask, "Bring back the unsaved changes"));
        Assert.True(await Until(() => Rows(window).Count == 1));
        Assert.Equal("Kept aside", Rows(window)[0].Cue.DisplayName);
        Assert.Contains("(edited)", window.Title);
        await Task.Delay(2500);   // a tick of the auto-save, which waits its minutes before saving them
        Assert.Empty(PlaylistDocument.Load(saved).Cues);
        Assert.Contains("(edited)", window.Title);
        await Close(window);
    }
}
