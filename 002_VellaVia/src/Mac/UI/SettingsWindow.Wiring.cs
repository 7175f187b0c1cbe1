/*
 * Connects the settings window's buttons to optional callbacks on TestSpeakers and Host, and runs
 * license-key activation. Each button handler returns without doing anything when its callback is
 * absent. Handlers for long-running work disable their button until the work finishes. Activation
 * first checks the typed key locally, then asks the license server, then branches on the reply
 * status. On success it also checks the returned token locally, saves it, and releases a previous
 * key when the new key differs from it.
 */
using Avalonia.Controls;

namespace VellaVia.Mac.UI;

public sealed partial class SettingsWindow : Window
{
    private void WireTestButton(Button test)
    {
        test.Click += async (_, _) =>
        {
            if (TestSpeakers == null) return;
            test.IsEnabled = false;
            // The button stays disabled for the whole await and is re-enabled in finally, so a
            // second click can't start an overlapping test; the callback receives a setter that
            // writes status text into _testText.
            try { await TestSpeakers(t => _testText.Text = t); }
            finally { test.IsEnabled = true; }
        };
    }

    private void WireCueButtons(Button exportCues, Button importCues, Button match, Button undo, Button cueReport, Button callSheet)
    {
        exportCues.Click += async (_, _) =>
        {
            if (Host?.ExportCues == null) return;
            await Host.ExportCues(this);
        };
        importCues.Click += async (_, _) =>
        {
            if (Host?.ImportCues == null) return;
            await Host.ImportCues(this);
        };
        match.Click += async (_, _) =>
        {
            if (Host?.MatchPeaks == null) return;
            match.IsEnabled = false;
            _peakResults.Text = "";
            try
            {
                // Progress<T> captures the UI context here, so reports from the host's work update
                // _peakProgress on the UI thread.
                var progress = new Progress<string>(t => _peakProgress.Text = t);
                // An empty target box falls back to -3.
                var lines = await Host.MatchPeaks((double)(_peakTarget.Value ?? -3),
                    _peakSelected.IsChecked == true, progress);
                _peakResults.Text = PeakReport(lines);
                // Undo is offered only if at least one line has a finite peak; lines whose PeakDb
                // is negative infinity don't count.
                undo.IsEnabled = lines.Any(l => !double.IsNegativeInfinity(l.PeakDb));
            }
            finally { match.IsEnabled = true; }
        };
        undo.Click += (_, _) =>
        {
            // A missing Host or UndoPeaks yields 0, which shows "Nothing to undo."; n of 1 reads
            // "cue" and 2 reads "cues".
            var n = Host?.UndoPeaks?.Invoke() ?? 0;
            _peakProgress.Text = n > 0
                ? $"Put back the volume of {n} cue{(n == 1 ? "" : "s")}." : "Nothing to undo.";
            undo.IsEnabled = false;
        };
        cueReport.Click += async (_, _) =>
        {
            if (Host?.CueReport == null) return;
            await Host.CueReport(this);
        };
        callSheet.Click += async (_, _) =>
        {
            if (Host?.CallSheet == null) return;
            await Host.CallSheet(this);
        };
    }

    private async Task ActivateLicense()
    {
        var key = await KeyToActivateAsync();
        if (key == null) return;
        SetLicenseBusy(true, "Contacting the license server…");
        LicenseReply reply;
        // The finally clears the busy state even if ActivateAsync throws; the exception then skips
        // the switch entirely.
        try { reply = await LicenseClient.ActivateAsync(key); }
        finally { SetLicenseBusy(false, null); }

        switch (reply.Status)
        {
            case "ok":
                string? why = null;
                // A missing token or a failed local check saves nothing and leaves the license
                // panel showing.
                if (reply.Token == null || Licensing.CheckActivation(key, reply.Token, out why) == null)
                {
                    ShowLicense();
                    await Dialogs.Tell(this, "License", "The license server's answer didn't work on this Mac ("
                        + (reply.Token == null ? "no activation" : "the activation didn't check out") + "). Contact support.");
                    return;
                }
                // Rolling onto a second key must release the old one — it still holds a seat.
                var previous = AppSettings.Current.LicenseKey;
                bool rolling = !string.IsNullOrWhiteSpace(AppSettings.Current.LicenseActivation);
                SaveLicense(key, reply.Token);
                var prevHash = ActivationFormat.KeyHash(previous);
                // Reactivating the same key keeps its seat; nothing is released when there was no
                // activation or KeyHash gives null. The release result is only logged, so a
                // failure doesn't stop unlocking.
                if (rolling && prevHash != null
                    && !prevHash.SequenceEqual(ActivationFormat.KeyHash(key)!))
                {
                    var released = await LicenseClient.DeactivateAsync(previous!);
                    Log.Info("Old license key released after activating a new one: "
                             + (released.IsOk ? "done" : released.Status + " " + released.Message));
                }
                await ShowUnlockedAsync();
                break;
            case "seats_full":
                ShowLicense();
                // The server named them, so the answer can name them too.
                var names = string.Join("\n", reply.Machines.Select(m =>
                    "   •  " + m.Name + (m.LastSeenUtc is { } t ? $"  (last used {t.ToLocalTime():d})" : "")));
                await Dialogs.Tell(this, "License", reply.Message + "\n\n" + names
                    + "\n\nTo use it here, deactivate VellaVia on one of them (Settings → License → Deactivate), "
                    + $"or release one in your account at {reply.ManageUrl} (handy if that computer is gone).");
                break;
            default:
                ShowLicense();
                // Network failures get connection advice and point to offline activation; other
                // statuses show the server's message alone.
                await Dialogs.Tell(this, "License", reply.NetworkError
                    ? reply.Message + "\n\nCheck this Mac's internet connection and try again. For a computer that stays offline, use Offline activation."
                    : reply.Message);
                break;
        }
    }

    private async Task<string?> KeyToActivateAsync()
    {
        var typed = (_licKey.Text ?? "").Trim();
        string? why = null;
        // When the key is invalid, Check returns null and puts the reason in why.
        if (Licensing.Check(typed, ref why) is not { } info)
        {
            await Dialogs.Tell(this, "License key", why!);
            return null;
        }

        // Expired keys are rejected before any server call; a null return makes ActivateLicense
        // stop.
        if (info.IsExpired)
        {
            await Dialogs.Tell(this, "License key", $"That key ended on {info.Expires!.Value:d}. Contact Brightwater Labs for a new one.");
            return null;
        }
        return typed;
    }

    /// <summary>A setting shown elsewhere on the page changed: redraws what shows it.</summary>
    private void Changed(string what)
    {
        // Only "layout" triggers a redraw; any other value is ignored.
        if (what == "layout") _speakerMap.InvalidateVisual();
    }
}
