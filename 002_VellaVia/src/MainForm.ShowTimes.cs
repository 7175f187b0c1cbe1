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

    /// <summary>The show's running times: one line per part (its length, when it started and ended) and the total,
    /// then the timer's log. As text for reading, or as CSV rows for a spreadsheet.</summary>
    private string ShowTimesReport(bool csv = false)
    {
        var t = _show.Timer;
        var parts = t.Laps.Select(l => (Part: l.Name, Started: l.StartedAt, Ended: (DateTime?)l.EndedAt, Length: l.Duration)).ToList();
        // The part being timed is listed once it has counted time; a running one has no end yet.
        if (t.ElapsedSeconds > 0)
            parts.Add((t.CurrentSegmentName + (t.IsRunning ? " (still running)" : ""), t.SegmentStartedAt,
                       t.IsRunning ? null : t.LastStoppedAt(t.CurrentSegmentName), TimeSpan.FromSeconds(t.ElapsedSeconds)));
        var total = TimeSpan.FromTicks(parts.Sum(r => r.Length.Ticks));
        string Clock(DateTime? at) => at is { } d ? d.ToString("h:mm:ss tt", CultureInfo.CurrentCulture) : "";
        string Q(string cell) => "\"" + (cell ?? "").Replace("\"", "\"\"") + "\"";
        string Sec(TimeSpan ts) => ((int)Math.Round(ts.TotalSeconds)).ToString(CultureInfo.InvariantCulture);
        string title = ShowTitleForReport();
        var sb = new StringBuilder();
        if (csv)
        {
            string day = DateTime.Today.ToString("yyyy-MM-dd");
            sb.AppendLine("Show,Date,Part,Started,Ended,Length,Seconds");
            foreach (var r in parts)
                sb.AppendLine(string.Join(",", Q(title), Q(day), Q(r.Part), Q(Clock(r.Started)), Q(Clock(r.Ended)), Q(PlaybackStatus.FormatHms(r.Length.TotalSeconds)), Sec(r.Length)));
            sb.AppendLine(string.Join(",", Q(title), Q(day), Q("TOTAL"), Q(""), Q(""), Q(PlaybackStatus.FormatHms(total.TotalSeconds)), Sec(total)));
            if (t.Events.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Show,Date,Time,Event,Part,Timer");
                foreach (var ev in t.Events)
                    sb.AppendLine(string.Join(",", Q(title), Q(ev.At.ToString("yyyy-MM-dd")), Q(Clock(ev.At)), Q(ev.What), Q(ev.Part), Q(PlaybackStatus.FormatHms(ev.Reading.TotalSeconds))));
            }
            return sb.ToString();
        }
        sb.AppendLine("Show times: " + title);
        sb.AppendLine(DateTime.Now.ToString("dddd, MMMM d, yyyy  ·  h:mm tt", CultureInfo.CurrentCulture));
        sb.AppendLine();
        if (parts.Count == 0) sb.AppendLine("(No times yet.)");
        else
        {
            int w = Math.Max(6, parts.Max(r => r.Part.Length));
            sb.AppendLine("PART".PadRight(w) + "   LENGTH     STARTED       ENDED (LAP / STOP)");
            foreach (var r in parts)
                sb.AppendLine(r.Part.PadRight(w) + "   " + PlaybackStatus.FormatHms(r.Length.TotalSeconds).PadLeft(8) + "   " + Clock(r.Started).PadRight(12) + "  " + Clock(r.Ended));
            sb.AppendLine(new string('-', w + 40));
            sb.AppendLine("TOTAL".PadRight(w) + "   " + PlaybackStatus.FormatHms(total.TotalSeconds).PadLeft(8));
        }
        if (t.Events.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("TIMER LOG");
            int w = Math.Max(4, t.Events.Max(ev => ev.Part.Length));
            foreach (var ev in t.Events)
                sb.AppendLine(Clock(ev.At).PadLeft(11) + "   " + ev.What.PadRight(10) + "  " + ev.Part.PadRight(w) + "   at " + PlaybackStatus.FormatHms(ev.Reading.TotalSeconds));
        }
        sb.AppendLine();
        sb.AppendLine("Sent from VellaVia");
        return sb.ToString();
    }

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
