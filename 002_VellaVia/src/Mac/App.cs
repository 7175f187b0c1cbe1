using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using VellaVia.Mac.UI;

namespace VellaVia.Mac;

////////////////////////////////////////////////////////////////////////////////////////////////////
/// <summary>   The application. </summary>
////////////////////////////////////////////////////////////////////////////////////////////////////

public sealed class App : Application
{
    /// <summary>   Loads Fluent first, then the app's own styles and resources. </summary>
    public override void Initialize()
    {
        // Style order matters: the app's styles come after Fluent so that theirs win where both
        // set the same property.
        Name = "VellaVia";
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
        Styles.Add(UiTheme.KeepButtonColors());   // the scheduled-cue border and similar colours aren't wiped out
        Styles.Add(UiTheme.FaderThumbs());        // draggable sliders on the mixer
        Resources["SliderHorizontalThumbWidth"] = 10.0;    // the mixer strips are narrow
        Resources["SliderHorizontalThumbHeight"] = 15.0;
        UiTheme.EnableRightClickReset();          // right-click a fader to return it to 0 dB
        UiTheme.EnableControlClick();             // ⌘-click a fader or pan to type an exact figure
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Open a window immediately and load everything afterwards. Do the work
            // before [MainWindow.Show] and the Mac shows the spinning “waiting” cursor for all that
            // time; here the splash is on screen at once and the app opens when it’s ready.
            var splash = new SplashWindow();
            // The splash is the lifetime's main window only until the real window replaces it.
            desktop.MainWindow = splash;

            MainWindow? main = null;
            string? pendingFile = null;   // a file double-clicked before the app finished opening

            if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime activatable)
                activatable.Activated += (_, e) =>
                {
                    if (e is FileActivatedEventArgs f)
                    {
                        // Only the first item with a local path is used. If none of the activated
                        // items has one, the activation is ignored.
                        var file = f.Files.Select(item => item.TryGetLocalPath()).FirstOrDefault(p => p is not null);
                        if (file is null) return;
                        // Until the main window exists, a later file replaces an earlier pending
                        // one, so only the last is opened.
                        if (main is not null) main.OpenFromFinder(file);
                        else pendingFile = file;
                    }
                };

            // The short delay gives the splash a chance to draw before building the main window
            // blocks the UI thread.
            splash.Opened += (_, _) => Avalonia.Threading.DispatcherTimer.RunOnce(() =>
            {
                try
                {
                    splash.Status = "Opening…";
                    // main is set before Show, so a file activated from now on goes straight to
                    // the window instead of into pendingFile.
                    main = new MainWindow();
                    // This is reassigned before the splash closes. Closing the window that is
                    // still the main window can end the desktop lifetime.
                    desktop.MainWindow = main;
                    // Close the splash only once the real window has opened: before that it's the
                    // only visible thing (the window's title bar is white while it's waking up).
                    main.Opened += (_, _) =>
                        Avalonia.Threading.DispatcherTimer.RunOnce(splash.Close, TimeSpan.FromMilliseconds(400));
                    main.Show();
                    if (pendingFile is not null) main.OpenFromFinder(pendingFile);
                }
                catch (Exception ex)
                {
                    Log.Error("The main window couldn't open.", ex);
                    // The splash is closed so it doesn't sit on screen; rethrowing keeps the
                    // failure visible rather than leaving a silent app.
                    splash.Close();
                    throw;
                }
            }, TimeSpan.FromMilliseconds(120));
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Saves the app's settings; a failure is only logged.</summary>
    public static void SaveSettings()
    {
        try { AppSettings.Current.Save(); }
        catch (Exception ex) { Log.Warn("Couldn't save the settings.", ex); }
    }

    /// <summary>Opens a window over the main window (on its own before there is one).</summary>
    public static void Show(Avalonia.Controls.Window window)
    {
        if (MainOf() is { } main) window.Show(main);
        else window.Show();
    }

    /// <summary>Adds quick hits: the main window's file picker for new hit buttons.</summary>
    public static void ShowAddHit() => MainOf()?.AddHitsAsync();

    /// <summary>Script View, the stage manager's console with its running log of the show.</summary>
    public static void ShowRunLog() => MainOf()?.OpenScriptView();

    private static MainWindow? MainOf() =>
        (Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow as MainWindow;
}
