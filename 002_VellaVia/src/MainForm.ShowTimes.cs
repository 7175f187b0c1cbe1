using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace VellaVia;

/// <summary>
/// The show timer's report (copied, saved as CSV or text, or emailed) and the end of the call sheet: the PDF made from
/// what Script View read off the script.
/// </summary>
public partial class MainForm
{
    private string ShowTitleForReport() => string.IsNullOrEmpty(DisplayShowName()) ? "Untitled show" : DisplayShowName();

    private string ShowTimesReport(bool csv = false) => _show.Timer.Report(ShowTitleForReport(), csv);

    /// <summary>A file name for the times: the show's title and today's date.</summary>
    private string TimesFileName() => SafeFileName(ShowTitleForReport(), "Show") + " times " + DateTime.Today.ToString("yyyy-MM-dd");

    private void CopyShowTimes()
    {
        try
        {
            Clipboard.SetText(ShowTimesReport());
            FlashStatus("Show times copied");
        }
        catch (Exception ex) { StageMessageBox.Show(this, "Couldn't copy: " + ex.Message, "Show timer", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>Saves the times: CSV opens in Excel, a .txt file is the text report.</summary>
    private void SaveShowTimes()
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Save the show times",
            Filter = "CSV for Excel (*.csv)|*.csv|Text (*.txt)|*.txt",
            FileName = TimesFileName() + ".csv",
            InitialDirectory = _currentFile != null ? Path.GetDirectoryName(_currentFile)! : ShowsFolder(),
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            bool asCsv = !dialog.FileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
            // With a byte-order mark, Excel reads accented names as UTF-8.
            File.WriteAllText(dialog.FileName, ShowTimesReport(asCsv), new UTF8Encoding(true));
            FlashStatus("Show times saved: " + dialog.FileName);
        }
        catch (Exception ex) { StageMessageBox.Show(this, "Couldn't save: " + ex.Message, "Show timer", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>Emails the times: the report in the message, the CSV attached. Needs Settings → Email.</summary>
    private async void EmailShowTimes()
    {
        var s = Settings;
        if (!Mailer.IsConfigured(s))
        {
            StageMessageBox.Show(this, "Email isn't set up yet. A designer can set it up in Settings → Email.\r\n\r\n" +
                "Meanwhile you can copy the times or save them as a file (the ✉ button of the show timer).",
                "Email the show times", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        string to = InputDialog.Show("Send the show times to (separate addresses with commas):", "Email the show times", s.EmailTo ?? "");
        if (string.IsNullOrWhiteSpace(to)) return;
        FlashStatus("Sending the show times…");
        try
        {
            await Mailer.SendAsync(s, to, $"Show times: {ShowTitleForReport()} ({DateTime.Today:d})", ShowTimesReport(),
                TimesFileName() + ".csv", ShowTimesReport(csv: true));
            FlashStatus("Show times emailed to " + to.Trim());
            // The address is remembered once a send has worked.
            if (s.EmailTo != to.Trim()) { s.EmailTo = to.Trim(); s.Save(); }
        }
        catch (Exception ex)
        {
            Log.Warn("Emailing the show times failed.", ex);
            if (!IsDisposed) StageMessageBox.Show(this, "The email couldn't be sent:\r\n" + Mailer.Explain(ex), "Email the show times", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Script View has answered the call sheet request: write the PDF (off this thread) and offer to open it.
    /// An answer that comes after the watchdog gave up is dropped.</summary>
    private async void FinishCallSheet(string showName, string file, JsonElement parts)
    {
        if (_callSheetToken == null) return;
        _callSheetToken = null;
        string? problem = null;
        try
        {
            if (parts.ValueKind == JsonValueKind.Object && parts.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                problem = e.GetString();
            else
            {
                string showPath = _currentFile ?? Path.Combine(Path.GetDirectoryName(file)!, SafeFileName(showName, "Show") + ".vellavia");
                var entries = CallSheet.FromMessage(parts, BuildDocument(showPath), out var notPlaced);
                string title = string.IsNullOrEmpty(showName) ? "Untitled show" : showName, script = Path.GetFileName(_scriptFile);
                await Task.Run(() => PdfReport.WriteCallSheet(file, title, script, entries, notPlaced));
                Log.Info("Call sheet made: " + file);
            }
        }
        catch (Exception ex) { Log.Warn("Call sheet: couldn't make " + file, ex); problem = ex.Message; }
        finally
        {
            _reportBusy = false;
            if (!IsDisposed) { if (_busyBar != null) _busyBar.Progress = -1; SetBusy(null); }
        }
        if (IsDisposed) return;
        if (problem != null)
            StageMessageBox.Show(ConsoleWindow(), "The call sheet couldn't be made:\r\n" + problem, "Call sheet", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        else OfferToOpen(ConsoleWindow(), "Call sheet", "The call sheet is ready.", file);
    }
}
