/*
 * Makes a PDF call sheet from the script loaded in Script View, after checking the Ultimate
 * feature, the busy flag and that the script file exists. The user picks where to save, starting
 * in the show's folder. Script View is opened if needed and asked for the call sheet data, and its
 * progress and answer callbacks are posted to the UI thread. A task completion source gathers the
 * answer, with a five minute limit. The answer is turned into entries against the current show
 * document, the PDF is written on a background thread, and the outcome is shown in a dialog.
 * _reportBusy stops a second run from starting while one is in progress.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using NAudio.Wave;

namespace VellaVia.Mac.UI;

public sealed partial class MainWindow : Window, IScriptViewApp
{
    // ---------- call sheet (Ultimate) ----------

    async Task MakeCallSheetAsync(Window owner)
    {
        // A null owner falls back to the main window, so every dialog below has a parent.
        owner ??= this;
        if (!Features.Ultimate) { await Dialogs.Tell(owner, "Call sheet", Features.LockedText("The call sheet", Edition.Ultimate)); return; }
        // While a report is being made, a second request returns without any message.
        if (_reportBusy) return;
        if (string.IsNullOrWhiteSpace(_scriptFile) || !File.Exists(_scriptFile))
        {
            await Dialogs.Tell(owner, "Call sheet", "The call sheet is made from the script in Script View (F12), with the cue buttons placed on it. " +
                "This show has no script loaded" + (string.IsNullOrWhiteSpace(_scriptFile) ? "" : " (its script file is missing)") + ".");
            return;
        }
        string title = ShowTitleForReport();
        var save = new FilePickerSaveOptions
        {
            Title = "Save the call sheet", SuggestedFileName = CallSheet.FileNameFor(title), DefaultExtension = "pdf",
            FileTypeChoices = new[] { new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } } },
        };
        if (_showPath != null)
        {
            // The folder may come back null, in which case the picker opens in its own default
            // place.
            var folder = await owner.StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(_showPath));
            save.SuggestedStartLocation = folder;
        }
        IStorageFile pick = await owner.StorageProvider.SaveFilePickerAsync(save);
        // A cancelled picker gives a null pick, and a file that is not on local disk gives a null
        // path; both end the method quietly.
        string file = pick?.TryGetLocalPath();
        if (string.IsNullOrEmpty(file)) return;

        // If Script View is still not there after trying to open it, nothing can be asked, so the
        // method stops.
        if (_scriptWindow == null || _scriptHost == null || !_scriptHost.Ready) OpenScriptView();
        if (_scriptHost == null) return;

        // Script View does the work
        _reportBusy = true;
        SetBusy("Making the call sheet…  reading the script");
        string problem = null;
        try
        {
            // Continuations run asynchronously so that TrySetResult, called inside a posted UI
            // callback, does not resume the rest of this method within that callback.
            var answer = new TaskCompletionSource<System.Text.Json.JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Progress arrives as page a of t, for example 3 of 12 giving 0.25. When t is zero or
            // less the page count is unknown, so only the text is shown.
            _scriptHost.RequestCallSheet((a, t) => Dispatcher.UIThread.Post(() =>
            {
                if (t <= 0) SetBusy("Making the call sheet…  reading the script");
                else SetBusy($"Making the call sheet…  reading the script, page {a} of {t}", a / (double)t);
            }), r => Dispatcher.UIThread.Post(() => answer.TrySetResult(r)));
            // On timeout the host's requests are cancelled. An answer arriving later only reaches
            // TrySetResult on a source nobody awaits.
            var done = await Task.WhenAny(answer.Task, Task.Delay(TimeSpan.FromMinutes(5)));
            if (done != answer.Task) { _scriptHost.CancelRequests(); problem = "Script View didn't answer. Open Script View (F12) and try again."; }
            else
            {
                var message = answer.Task.Result;
                // A string "error" property in the answer stands for a failure, and its text is
                // what the user sees.
                if (message.TryGetProperty("error", out var e) && e.ValueKind == System.Text.Json.JsonValueKind.String) problem = e.GetString();
                else
                {
                    // An unsaved show has no path, so one is made beside the PDF from the title,
                    // falling back to "Show", for BuildDocument.
                    string showPath = _showPath ?? Path.Combine(Path.GetDirectoryName(file), ShowReport.SafeName(title, "Show") + ".vellavia");
                    var doc = BuildDocument(showPath);
                    var entries = CallSheet.FromMessage(message, doc, out var notPlaced);
                    string scriptName = Path.GetFileName(_scriptFile);
                    // Writing the PDF off the UI thread keeps the window responsive while the busy
                    // message shows.
                    await Task.Run(() => PdfReport.WriteCallSheet(file, title, scriptName, entries, notPlaced));
                    Log.Info($"Call sheet made: {file}");
                }
            }
        }
        catch (Exception x) { Log.Warn("Call sheet: couldn't make " + file, x); problem = x.Message; }
        finally { _reportBusy = false; SetBusy(null); }
        // The result dialog goes over Script View when it is showing, otherwise over the window
        // that asked.
        Window parent = ScriptShowing ? _scriptWindow : owner;
        if (problem != null) await Dialogs.Tell(parent, "Call sheet", "The call sheet couldn't be made:\n" + problem);
        else await OfferToOpenAsync(parent, "Call sheet", "The call sheet is ready.", file);
    }
}
