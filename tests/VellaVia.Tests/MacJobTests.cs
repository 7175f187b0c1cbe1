/*
 * Each test saves a small show to disk, opens the program's real main window on it under the
 * headless platform, then drives it through buttons, keys, pointer input or the network, and waits
 * for the result by polling. Open, Until and Close are the shared steps: Open writes the show and
 * resets the static settings, licensing and startup file the window reads, and Close shuts the
 * window and its owned windows. Because settings, licensing and the startup file are static, each
 * test depends on Open resetting them before its window is made.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using VellaVia.Mac.UI;

namespace VellaVia.Tests;

/// <summary>The Mac program's jobs, driven through its own main window on the headless platform.</summary>
public class MacJobTests
{
    /// <summary>Starts the program's main window on a new show of the given cues and quick hits, as the program does.</summary>
    internal static async Task<MainWindow> Open(string name, CueItem[] cues, CueItem[]? hits = null, Action<AppSettings>? settings = null, string[]? pages = null)
    {
        // The show is written to a file and passed in through StartupFile, so the window loads it
        // the same way it loads any saved show. Each cue and hit is converted with this show path.
        string show = Path.Combine(TestFiles.Dir, name + PlaylistDocument.FileExtension);
        var doc = new PlaylistDocument { ShowName = name };
        foreach (var c in cues) doc.Cues.Add(CueData.From(c, show));
        foreach (var h in hits ?? []) doc.QuickHits.Add(QuickHitData.From(h, show));
        foreach (var p in pages ?? []) doc.CuePages.Add(new CuePageData { Name = p });
        doc.Save(show);
        // Settings are replaced with fresh defaults for every window, so a change saved by one
        // test, such as the Esc setting, does not carry into the next. The callback runs after the
        // reset and before licensing and the window read them, which lets a test set the OSC bind
        // address or the web remote first.
        AppSettings.Current = new AppSettings { CheckUpdatesAtStartup = false };
        settings?.Invoke(AppSettings.Current);
        Licensing.Apply(AppSettings.Current.LicenseKey, AppSettings.Current.LicenseActivation);
        VellaVia.Mac.Program.SwitchOutput(null);
        VellaVia.Mac.Program.StartupFile = show;
        var window = new MainWindow();
        window.Show();
        // The wait ends once there is one row per cue and every visible row has been laid out.
        // Rows on another cue page are hidden and never get a width, so they are excused. The
        // result of Until is ignored here, so on a timeout the window is still returned and the
        // test's own asserts fail later.
        await Until(() => Rows(window).Count == cues.Length && Rows(window).All(r => r.Bounds.Width > 0 || !r.IsVisible));
        return window;
    }

    /// <summary>Lets the UI thread run (its jobs and the window's timers) until done, for at most a few seconds.</summary>
    internal static async Task<bool> Until(Func<bool> done, double seconds = 5)
    {
        // Polls every 10 ms. Awaiting Task.Delay gives the UI thread room to run queued jobs and
        // timers. With the default 5 seconds that is roughly 500 checks.
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            // A timeout returns false instead of throwing. Callers that need the condition wrap
            // the call in Assert.True.
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            await Task.Delay(10);
        }
        return true;
    }

    /// <summary>
    /// Hidden rows are included. The list panel adds rows in runner order, so an index here matches
    /// the cue's index in the show.
    /// </summary>
    internal static List<CueRowView> Rows(Visual window) => window.GetVisualDescendants().OfType<CueRowView>().ToList();

    /// <summary>The button showing this caption.</summary>
    internal static Button Button(Visual root, string caption) => root.GetVisualDescendants().OfType<Button>()
        .First(b => b.IsEffectivelyVisible && (b.Content as string == caption
                    || b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == caption)));

    /// <summary>
    /// Raises the click directly on the button, without pointer input. MouseClick is used where the
    /// row's own pointer handlers must run.
    /// </summary>
    internal static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    internal static void Press(Window window, Key key, PhysicalKey physical)
    {
        // Both the logical key and the physical key are sent, with no modifiers, as a press
        // followed by a release.
        window.KeyPress(key, RawInputModifiers.None, physical, null);
        window.KeyRelease(key, RawInputModifiers.None, physical, null);
    }

    /// <summary>A left click at a point of a control, through the window's pointer input.</summary>
    private static void MouseClick(Window window, Visual control, Point at)
    {
        // Converts a point in the control's own coordinates into window coordinates, because the
        // window's pointer input takes positions in the window.
        var p = control.TranslatePoint(at, window)!.Value;
        window.MouseDown(p, MouseButton.Left);
        window.MouseUp(p, MouseButton.Left);
    }

    private static async Task<T> Owned<T>(Window window) where T : Window
    {
        T? found = null;
        // Waits for an owned window of type T. If none appears within the default time, the test
        // fails with the type's name.
        await Until(() => (found = window.OwnedWindows.OfType<T>().FirstOrDefault()) != null);
        return found ?? throw new Xunit.Sdk.XunitException(typeof(T).Name + " didn't open");
    }

    /// <summary>Ticks the check box whose caption starts with this text, once the page shown has it.</summary>
    private static async Task Check(Visual root, string caption)
    {
        CheckBox? box = null;
        // The page shown by ShowPage may not have its check boxes yet, so this waits for one whose
        // caption starts with the given text.
        await Until(() => (box = root.GetVisualDescendants().OfType<CheckBox>()
            .FirstOrDefault(c => (c.Content as string)?.StartsWith(caption) == true)) != null);
        box!.IsChecked = true;
    }

    private static bool Has(Visual window, string text) =>
        window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains(text) == true);

    /// <summary>Closes the window as the user would, answering "Don't save" when it asks, so nothing is left running.</summary>
    internal static async Task Close(MainWindow window)
    {
        // Owned windows are closed first, so the only window that can appear afterwards is the
        // save prompt.
        foreach (var w in window.OwnedWindows.ToList()) w.Close();
        window.Close();
        // The wait ends either when the window has closed or when it has opened an owned window,
        // which is the unsaved-changes question.
        await Until(() => !window.IsVisible || window.OwnedWindows.Count > 0, 2);
        // The "Don't save" button is looked up in whichever owned window appeared. The test then
        // requires the main window to be gone within 2 seconds.
        if (window.IsVisible) Click(Button(await Owned<Window>(window), "Don't save"));
        Assert.True(await Until(() => !window.IsVisible, 2));
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the operating system pick an unused port. Its number is read and
        // the listener stopped, so the test can give that number to the program.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [AvaloniaFact]
    public async Task GoPlaysTheNextCueAndMovesThePlayhead()
    {
        var window = await Open("mac-go", [new CueItem(TestFiles.Wav("mgo1.wav", 2)), new CueItem(TestFiles.Wav("mgo2.wav", 2))]);
        var rows = Rows(window);
        // On opening, the playhead sits on the first cue.
        Assert.True(rows[0].IsPlayhead);

        Click(Button(window, "GO"));
        Assert.True(await Until(() => rows[0].IsPlaying));
        // After GO the first cue plays, and the playhead moves to the second cue without starting
        // it.
        Assert.True(rows[1].IsPlayhead);
        Assert.False(rows[0].IsPlayhead);
        Assert.False(rows[1].IsPlaying);
        Assert.True(Has(window, "1  mgo1"));   // CURRENT
        await Close(window);
    }

    [AvaloniaFact]
    public async Task PausePausesAndResumesAndStopStopsTheCue()
    {
        var window = await Open("mac-stop", [new CueItem(TestFiles.Wav("mstop.wav", 3))]);
        var row = Rows(window)[0];

        Press(window, Key.Space, PhysicalKey.Space);   // a GO key
        Assert.True(await Until(() => row.IsPlaying));
        Click(Button(window, "PAUSE"));
        // The wait also requires the RESUME caption, so the next line can find that button.
        Assert.True(await Until(() => row.IsPaused && !row.IsPlaying && Has(window, "RESUME")));
        Click(Button(window, "RESUME"));
        Assert.True(await Until(() => row.IsPlaying));
        Click(Button(window, "STOP"));
        Assert.True(await Until(() => !row.IsPlaying && !row.IsPaused));
        await Close(window);
    }

    [AvaloniaFact]
    public async Task EmptyCueIsAddedAndUndoRedoTakeItAwayAndBack()
    {
        var window = await Open("mac-undo", [new CueItem(TestFiles.Wav("mundo.wav", 1))]);

        Click(Button(window, "Empty Cue"));
        // The new empty cue becomes the second row. The "(edited)" mark comes from the window's
        // first MarkDirty call after opening.
        Assert.True(await Until(() => Rows(window).Count == 2));
        Assert.Equal("Empty cue", Rows(window)[1].Cue.DisplayName);
        Assert.True(Rows(window)[1].Cue.IsEmpty);
        Assert.Contains("(edited)", window.Title);
        Click(Button(window, "Undo"));
        Assert.True(await Until(() => Rows(window).Count == 1));
        Click(Button(window, "Redo"));
        Assert.True(await Until(() => Rows(window).Count == 2));
        Assert.Equal("Empty cue", Rows(window)[1].Cue.DisplayName);
        await Close(window);
    }

    [AvaloniaFact]
    public async Task CuesDraggedInFromAnotherPageGoBackToTheirPageOnUndo()
    {
        var window = await Open("mac-drag", [new CueItem(TestFiles.Wav("mdrag1.wav", 1)),
            new CueItem(TestFiles.Wav("mdrag2.wav", 1)) { CuePage = 1 }], pages: ["Act 1", "Act 2"]);
        var (first, second) = (Rows(window)[0], Rows(window)[1]);
        // A plain left click at x 60 selects only the first row. It lies well left of the trailing
        // zone buttons, so the click selects instead of running a row action.
        MouseClick(window, first, new Point(60, first.Bounds.Height / 2));
        Click(Button(window, "Act 2"));
        // Switching to Act 2 hides the first row and lays out the second one.
        Assert.True(await Until(() => second.Bounds.Width > 0 && !first.IsVisible));
        var p = second.TranslatePoint(new Point(60, second.Bounds.Height / 2), window)!.Value;
        // The first row stays selected while hidden, so after this press the selection holds both
        // cues.
        window.MouseDown(p, MouseButton.Left, RawInputModifiers.Meta);   // ⌘-click adds it to the selection
        // A 20 px vertical move is past the 6 px threshold, so this starts a drag.
        window.MouseMove(p + new Point(0, 20), RawInputModifiers.LeftMouseButton);
        window.MouseUp(p + new Point(0, 20), MouseButton.Left);
        // The release moves every selected cue onto the page being shown, so the cue from Act 1
        // now belongs to page 1.
        Assert.Equal(1, first.Cue.CuePage);
        Click(Button(window, "Undo"));
        // The move's checkpoint is taken before the page numbers change, so a single undo restores
        // the first cue's own page.
        Assert.Equal(0, first.Cue.CuePage);
        await Close(window);
    }

    [AvaloniaFact]
    public async Task SavedShowOpensAgainWithTheAddedCue()
    {
        var window = await Open("mac-save", [new CueItem(TestFiles.Wav("msave.wav", 1))]);
        Click(Button(window, "Empty Cue"));
        Click(Button(window, "Save"));
        // Saving clears "(edited)" from the title.
        Assert.True(await Until(() => !window.Title!.Contains("(edited)")));
        await Close(window);

        // Opening a second window on the same file checks that the added cue was written, in its
        // place after the first cue.
        var again = new MainWindow();   // StartupFile is still the saved show
        again.Show();
        Assert.True(await Until(() => Rows(again).Count == 2));
        Assert.Equal(new[] { "msave", "Empty cue" }, Rows(again).Select(r => r.Cue.DisplayName));
        Assert.Contains("mac-save", again.Title);
        await Close(again);
    }

    [AvaloniaFact]
    public async Task CueEditorOkAppliesTheChangedNameToTheCue()
    {
        var window = await Open("mac-edit", [new CueItem(TestFiles.Wav("medit.wav", 1)) { FadeInSec = 0.3 }]);
        var row = Rows(window)[0];
        // The row's width is scanned from the right edge leftwards, and the first x inside the
        // Edit zone is taken. This finds the edit button without fixed zone widths.
        double x = Enumerable.Range(0, (int)row.Bounds.Width).Reverse().First(i => row.ZoneAt(i) == CueRowView.Zone.Edit);
        MouseClick(window, row, new Point(x, row.Bounds.Height / 2));   // the row's edit button

        var editor = await Owned<CueEditorWindow>(window);
        // The name box is found by its current text, the file's base name.
        var name = editor.GetVisualDescendants().OfType<TextBox>().First(t => t.Text == "medit");
        name.Text = "Thunder";
        Click(Button(editor, "Reset trim"));   // the whole file, with no fades
        Click(Button(editor, "OK"));
        Assert.True(await Until(() => !editor.IsVisible));
        Assert.Equal("Thunder", row.Cue.DisplayName);
        // The 0.3 s fade-in set at opening is gone after Reset trim and OK.
        Assert.Equal(0, row.Cue.FadeInSec);
        Assert.Contains("(edited)", window.Title);
        await Close(window);
    }

    [AvaloniaFact]
    public async Task CueEditorKeepsDevampLockedInTheFreeEdition()
    {
        var window = await Open("mac-devamp", [new CueItem(TestFiles.Wav("mdevamp.wav", 1))]);
        var row = Rows(window)[0];
        double x = Enumerable.Range(0, (int)row.Bounds.Width).Reverse().First(i => row.ZoneAt(i) == CueRowView.Zone.Edit);
        MouseClick(window, row, new Point(x, row.Bounds.Height / 2));

        var editor = await Owned<CueEditorWindow>(window);
        Click(Button(editor, "Behavior"));
        // Each mode item carries its CueMode in Tag. Devamp must be disabled while PlayLoop stays
        // available, the same lock the row's mode menu applies.
        var modes = editor.GetLogicalDescendants().OfType<ComboBoxItem>().Where(i => i.Tag is CueMode).ToList();
        Assert.False(modes.Single(i => (CueMode)i.Tag! == CueMode.Devamp).IsEnabled);
        Assert.True(modes.Single(i => (CueMode)i.Tag! == CueMode.PlayLoop).IsEnabled);
        editor.Close();
        await Close(window);
    }

    /// <summary>Answers the window's folder picker with one folder, as the operator picking it there would.</summary>
    public class PickedFolder : DispatchProxy
    {
        /// <summary>
        /// The folder path every proxy made from this one reports.
        /// </summary>
        private string _folder = "";

        /// <summary>
        /// DispatchProxy builds an object that implements interface T. Every call on it is routed
        /// to Invoke below, with this folder attached.
        /// </summary>
        internal static T Of<T>(string folder) where T : class
        {
            var proxy = Create<T, PickedFolder>();
            ((PickedFolder)(object)proxy)._folder = folder;
            return proxy;
        }

        /// <summary>Makes the windows opened until the scope ends pick this folder (Avalonia's own hook for a
        /// storage provider; its reference assemblies hide the locator's binding calls, so they are reached by name).</summary>
        internal static IDisposable For(string folder)
        {
            // A locator scope is entered first, so the binding made next is undone when the
            // returned scope is disposed.
            var scope = (IDisposable)typeof(AvaloniaLocator).GetMethod("EnterScope")!.Invoke(null, null)!;
            var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!;
            var binding = locator.GetType().GetMethod("Bind")!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(locator, null)!;
            // Every storage provider factory asked for inside the scope is this proxy.
            binding.GetType().GetMethod("ToConstant")!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(binding, [Of<IStorageProviderFactory>(folder)]);
            return scope;
        }

        /// <summary>
        /// Only the members named here get answers. The factory gives a provider, the provider's
        /// folder picker gives one folder, and that folder reports its Path as a Uri and its Name
        /// as the last path segment. Any other member returns null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "CreateProvider" => Of<IStorageProvider>(_folder),
            "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>([Of<IStorageFolder>(_folder)]),
            "get_Path" => new Uri(_folder),
            "get_Name" => Path.GetFileName(_folder),
            _ => null,
        };
    }

    [AvaloniaFact]
    public async Task CollectMediaWritesTheShowFolderWithItsCopies()
    {
        string into = Directory.CreateDirectory(Path.Combine(TestFiles.Dir, "collect-here")).FullName;
        // The scope is entered before Open and kept until the test ends, so the window made inside
        // it gets the picking provider.
        using var picker = PickedFolder.For(into);
        var window = await Open("mac-collect", [new CueItem(TestFiles.Wav("mcollect.wav", 1))], [new CueItem(TestFiles.Wav("mcollhit.wav", 1))]);

        Click(Button(window, "Collect Media"));
        var done = await Owned<Window>(window);
        // The two files copied are the one cue and the one quick hit.
        Assert.True(await Until(() => Has(done, "Copied:  2 files")));
        string folder = Path.Combine(into, "mac-collect");
        Assert.True(File.Exists(Path.Combine(folder, "Quick Hits", "mcollhit.wav")));
        // The collected show's cue points at its copy under Cues, not at the source file.
        Assert.Equal(Path.Combine(folder, "Cues", "mcollect.wav"), PlaylistDocument.Load(Path.Combine(folder, "mac-collect.vellavia")).Cues[0].FilePath);
        Assert.True(File.Exists(Path.Combine(folder, "Cues", "mcollect.wav")));
        Assert.Single(Directory.GetFiles(folder, "*.pdf"));   // the report
        Click(Button(done, "OK"));
        await Close(window);
    }

    [AvaloniaFact]
    public async Task QuickHitPlaysOnClickAndFadesOnTheNextClick()
    {
        // A 3-second file played once is still playing when the second click arrives.
        var hit = new CueItem(TestFiles.Wav("mhit.wav", 3)) { Mode = CueMode.PlayOnce };
        var window = await Open("mac-hit", [new CueItem(TestFiles.Wav("mhitcue.wav", 1))], [hit]);
        HitButtonView? view = null;
        // The hit grid is laid out after the rows, so this waits for a hit button with a width
        // before working out its centre.
        Assert.True(await Until(() => (view = window.GetVisualDescendants().OfType<HitButtonView>().FirstOrDefault()) is { Bounds.Width: > 0 }));
        var centre = new Point(view!.Bounds.Width / 2, view.Bounds.Height / 2);

        MouseClick(window, view, centre);
        Assert.True(await Until(() => view.IsPlaying));
        Assert.False(Rows(window)[0].IsPlaying);   // a hit leaves the cue list alone
        // A second click on a playing hit stops it, and the wait allows time for a fade.
        MouseClick(window, view, centre);
        Assert.True(await Until(() => !view.IsPlaying));
        await Close(window);
    }

    [AvaloniaFact]
    public async Task SettingsAppliedFromTheWindowChangeWhatEscDoes()
    {
        var window = await Open("mac-settings", [new CueItem(TestFiles.Wav("mset1.wav", 3)), new CueItem(TestFiles.Wav("mset2.wav", 3))]);
        Press(window, Key.Space, PhysicalKey.Space);
        Assert.True(await Until(() => Rows(window)[0].IsPlaying));
        Press(window, Key.Escape, PhysicalKey.Escape);   // stops, as it comes
        Assert.True(await Until(() => !Rows(window)[0].IsPlaying));

        Press(window, Key.F4, PhysicalKey.F4);
        var settings = await Owned<SettingsWindow>(window);
        // The Esc option sits on the Keys page, so that page is shown before the check box is
        // looked for.
        settings.ShowPage("Keys");
        await Check(settings, "Esc doesn't stop");
        Click(Button(settings, "Apply"));
        Assert.True(AppSettings.Current.DisableEscStop);
        // Apply changes both the current settings and the saved settings file.
        Assert.True(AppSettings.Load().DisableEscStop);   // and saved
        Click(Button(settings, "OK"));
        Assert.True(await Until(() => !settings.IsVisible));

        // Waits out the GO bounce window, so that the next Space counts as a fresh GO.
        await Task.Delay((int)ShowController.GoBounceMs);   // a second GO this soon counts as a bounce
        Press(window, Key.Space, PhysicalKey.Space);
        // The playhead moved on after the first GO, so this GO starts the second cue.
        Assert.True(await Until(() => Rows(window)[1].IsPlaying));
        Press(window, Key.Escape, PhysicalKey.Escape);
        // This wait is expected to time out. It only gives Esc half a second to act, and the next
        // line requires the cue still playing.
        await Until(() => !Rows(window)[1].IsPlaying, 0.5);
        Assert.True(Rows(window)[1].IsPlaying);
        Click(Button(window, "STOP"));
        Assert.True(await Until(() => !Rows(window)[1].IsPlaying));
        await Close(window);
    }

    [AvaloniaFact]
    public async Task ScriptViewShowsItsLockInTheFreeEdition()
    {
        var window = await Open("mac-lock", [new CueItem(TestFiles.Wav("mlock.wav", 1))]);
        Press(window, Key.F12, PhysicalKey.F12);
        // In the free edition F12 puts the lock text in the main window and opens no Script View
        // window.
        Assert.True(await Until(() => Has(window, "Script View is part of VellaVia Ultimate")));
        Assert.DoesNotContain(window.OwnedWindows, w => w is ScriptViewWindow);
        await Close(window);
    }

    [AvaloniaFact]
    public async Task OscTurnedOnInSettingsTakesGoFromTheNetwork()
    {
        int port = FreePort();
        // The bind address is set before the window starts, so the OSC listener enabled below uses
        // loopback.
        var window = await Open("mac-osc", [new CueItem(TestFiles.Wav("mosc.wav", 3))], settings: s => s.OscBindAddress = "127.0.0.1");
        Press(window, Key.F4, PhysicalKey.F4);
        var settings = await Owned<SettingsWindow>(window);
        settings.ShowPage("OSC/Network");
        await Check(settings, "Listen for OSC");
        // The port box is found by its current value, the default OSC port in the settings.
        settings.GetVisualDescendants().OfType<NumericUpDown>().First(n => n.Value == AppSettings.Current.OscPort).Value = port;
        Click(Button(settings, "OK"));
        Assert.True(await Until(() => !settings.IsVisible));
        Assert.Equal(port, AppSettings.Current.OscPort);

        using (var udp = new UdpClient())
        {
            // An OSC message for /playlist/go with no arguments, sent once as a UDP datagram to
            // the chosen port.
            var packet = OscWriter.Encode("/playlist/go", []);
            udp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, port));
        }
        Assert.True(await Until(() => Rows(window)[0].IsPlaying));
        await Close(window);
    }

    [AvaloniaFact]
    public async Task WebRemoteTurnedOnInSettingsAnswersWithThePinOnly()
    {
        int port = FreePort();
        var window = await Open("mac-web", [new CueItem(TestFiles.Wav("mweb.wav", 1))]);
        Press(window, Key.F4, PhysicalKey.F4);
        var settings = await Owned<SettingsWindow>(window);
        settings.ShowPage("Remote");
        await Check(settings, "Phones and tablets");
        settings.GetVisualDescendants().OfType<NumericUpDown>().First(n => n.Value == AppSettings.Current.WebRemotePort).Value = port;
        // The PIN box is found by its length limit of six characters.
        settings.GetVisualDescendants().OfType<TextBox>().First(t => t.MaxLength == 6).Text = "246810";
        Click(Button(settings, "OK"));
        Assert.True(await Until(() => !settings.IsVisible));

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        // Asks the web remote for its state with the given PIN in the X-Pin header, and returns
        // the status code and body.
        async Task<(int code, string body)> Get(string pin)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/api/state");
            request.Headers.Add("X-Pin", pin);
            using var answer = await http.SendAsync(request);   // the state is read on the UI thread meanwhile
            return ((int)answer.StatusCode, await answer.Content.ReadAsStringAsync());
        }
        var (code, body) = await Get("246810");
        Assert.Equal(200, code);
        Assert.Contains("mweb", body);
        // A wrong PIN is refused with 401.
        Assert.Equal(401, (await Get("111111")).code);
        await Close(window);
        // After the window closes, nothing is listening on the port, so the request throws.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => Get("246810"));   // closing the window stops it
    }

    [AvaloniaFact]
    public async Task WebRemotePagesRehearsalAndScriptCallsGetTheFreeEditionsLockText()
    {
        int port = FreePort();
        // Here the web remote is switched on through the settings callback before the window
        // starts, without the settings window.
        var window = await Open("mac-web-parts", [new CueItem(TestFiles.Wav("mwebp.wav", 1))],
            settings: s => { s.WebRemoteEnabled = true; s.WebRemotePort = port; s.WebRemotePin = "135791"; });
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        async Task<string> Call(string path, string? body = null)
        {
            var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, $"http://127.0.0.1:{port}/api/{path}");
            request.Headers.Add("X-Pin", "135791");
            if (body != null) request.Content = new StringContent(body);
            using var answer = await http.SendAsync(request);
            return await answer.Content.ReadAsStringAsync();
        }
        // In the free edition the state reports rehearsal and Script View as unavailable. The
        // other endpoints answer with their lock texts, and the peaks call returns an empty list.
        Assert.Contains("\"rehearsalAllowed\":false,\"script\":false", await Call("state"));
        Assert.Contains("Rehearsal mode is part of VellaVia Pro", await Call("command", "{\"rh\":\"close\"}"));
        Assert.Equal("{\"peaks\":[]}", await Call("peaks?n=300"));
        Assert.Contains("Script View needs VellaVia Ultimate", await Call("script"));
        Assert.Contains("Script View needs VellaVia Ultimate", await Call("script/fire", "{\"action\":\"cue\",\"id\":\"x\"}"));
        await Close(window);
    }
}
