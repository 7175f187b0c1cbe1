/*
 * Shows an update offer built from an UpdateCheckResult and, if the user asks, downloads the
 * offered release. The Download button runs DownloadAsync. This disables the other buttons, turns
 * Later into Cancel and reports progress to the bar. On success the form stores the installer path
 * and version and closes with OK. On cancellation or failure the buttons are restored so the user
 * can try again. The _download token source is shared between DownloadAsync, the Later button and
 * OnFormClosing. It is non-null only while a download runs, which is how those parts tell whether
 * to cancel or close.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace VellaVia
{
    /// <summary>
    /// Offers a newer version: its notes, then Download (the installer is fetched and checked by
    /// UpdateClient), Renew updates, Skip this version or Later. OK means an installer was
    /// downloaded: InstallerPath and InstallerVersion name it.
    /// </summary>
    [DesignerCategory("Code")]
    public class UpdateForm : Form
    {
        /// <summary>
        /// This is null when the result has no release to offer; Download is then disabled.
        /// </summary>
        private readonly ReleaseInfo? _release;
        private readonly Button _get, _cancel;
        private readonly Label _status;
        private readonly ProgressBar _bar;
        /// <summary>
        /// This is set at the start of DownloadAsync and cleared in its finally block.
        /// </summary>
        private CancellationTokenSource? _download;

        /// <summary>
        /// These are set only after a successful download, just before the dialog result is set to
        /// OK.
        /// </summary>
        public string? InstallerPath { get; private set; }
        public string? InstallerVersion { get; private set; }

        public UpdateForm(UpdateCheckResult result)
        {
            float k;
            // The scale comes from the form's DPI: 144 DPI gives k = 1.5, so Px(560) = 840.
            // AutoScaleMode is None, so Px does all the scaling.
            using (var g = CreateGraphics()) k = g.DpiX / 96f;
            int Px(int v) => (int)Math.Round(v * k);
            Text = "Update available";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowIcon = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(34, 34, 40);
            ForeColor = Color.FromArgb(235, 235, 240);
            Font = new Font("Segoe UI", 9.5f);
            ClientSize = new Size(Px(560), Px(420));

            // An uncovered newest version offers the newest covered one instead, when there is one.
            bool covered = result.Coverage != "not_covered";
            // Any Coverage value other than "not_covered", including null, counts as covered.
            _release = covered ? result.Latest : result.LatestCovered;
            // The headline and the skip record Latest's version even when LatestCovered is the one
            // offered.
            string version = result.Latest?.Version ?? "";
            var head = new Label
            {
                Text = $"VellaVia {version} is available (you have {BuildInfo.Version})."
                       + (string.IsNullOrWhiteSpace(result.Message) ? "" : "\r\n" + result.Message),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold), Bounds = new Rectangle(Px(16), Px(12), Px(528), Px(54)), UseMnemonic = false
            };
            // Notes are normalised to CRLF so the TextBox shows bare LF breaks. Existing CRLFs
            // become LF first, so they are not doubled.
            var notes = new TextBox
            {
                Multiline = true, ReadOnly = true, TabStop = false, ScrollBars = ScrollBars.Vertical, Text = (result.Notes ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"),
                BackColor = Color.FromArgb(28, 28, 33), ForeColor = Color.FromArgb(200, 200, 210), BorderStyle = BorderStyle.None,
                Bounds = new Rectangle(Px(16), Px(70), Px(528), Px(230))
            };
            // A Maximum of 1000 gives the bar steps of a tenth of a percent.
            _bar = new ProgressBar { Bounds = new Rectangle(Px(16), Px(310), Px(528), Px(14)), Maximum = 1000, Visible = false };
            _status = new Label { ForeColor = Color.FromArgb(140, 140, 152), Bounds = new Rectangle(Px(16), Px(328), Px(528), Px(36)), UseMnemonic = false };
            // Explains why Download will be disabled: there is either nothing to download or the
            // release is not covered.
            if (_release == null || string.IsNullOrEmpty(_release.DownloadUrl))
                _status.Text = covered ? "There's no download for it yet." : "Your license's free updates don't cover it.";
            Controls.AddRange(new Control[] { head, notes, _bar, _status });

            int x = Px(16);
            // Adds buttons left to right along one row, each at least 90 pixels wide and 8 pixels
            // apart. The order of the calls below sets their order on screen.
            Button Make(string text, bool primary, EventHandler click)
            {
                var b = new Button
                {
                    Text = text, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, Location = new Point(x, Px(374)),
                    Size = new Size(Math.Max(Px(90), TextRenderer.MeasureText(text, Font).Width + Px(24)), Px(32)),
                    BackColor = primary ? Color.FromArgb(40, 110, 200) : Color.FromArgb(60, 60, 70)
                };
                b.FlatAppearance.BorderSize = 0;
                b.Click += click;
                Controls.Add(b);
                x = b.Right + Px(8);
                return b;
            }
            // The async handler lets the form stay responsive while the download runs.
            _get = Make(_release == null ? "Download" : "Download " + _release.Version, true, async (_, _) => await DownloadAsync());
            _get.Enabled = _release != null && !string.IsNullOrEmpty(_release.DownloadUrl);
            // Renew updates appears only when the newest version is not covered.
            if (!covered) Make("Renew updates", false, (_, _) => OpenRenewPage(result.RenewUrl));
            Make("Skip this version", false, (_, _) =>
            {
                // Only the startup check honours a skip; asking by hand offers it again.
                AppSettings.Current.SkippedUpdateVersion = version;
                // The skip is saved at once. Setting DialogResult to Ignore closes the modal
                // dialog.
                AppSettings.Current.Save();
                DialogResult = DialogResult.Ignore;
            });
            // While a download runs, Later (then labelled Cancel) cancels it instead of closing.
            // As CancelButton, Escape does the same.
            _cancel = Make("Later", false, (_, _) => { if (_download != null) _download.Cancel(); else DialogResult = DialogResult.Cancel; });
            CancelButton = _cancel;
        }

        private async System.Threading.Tasks.Task DownloadAsync()
        {
            if (_release == null) return;
            _download = new CancellationTokenSource();
            // Every button except Later is disabled, which leaves Later as the only way to stop
            // the download.
            foreach (Control c in Controls) if (c is Button && c != _cancel) c.Enabled = false;
            _cancel.Text = "Cancel";
            _bar.Value = 0;
            _bar.Visible = true;
            // Progress<T> reports on this (the UI) thread; p is a fraction, 0.42 shows 42%.
            var progress = new Progress<double>(p =>
            {
                // Progress that arrives after the form is disposed is dropped.
                if (IsDisposed) return;
                // The value is clamped to the bar's range, so p = 1.05 shows 1000.
                _bar.Value = Math.Max(0, Math.Min(1000, (int)(p * 1000)));
                _status.Text = $"Downloading VellaVia {_release.Version}… {p * 100:0}%";
            });
            try
            {
                string path = await UpdateClient.DownloadAsync(_release, progress, _download.Token);
                Log.Info("Update downloaded and checked: " + path);
                InstallerPath = path;
                InstallerVersion = _release.Version;
                // A disposed form does not get a DialogResult.
                if (!IsDisposed) DialogResult = DialogResult.OK;
                return;
            }
            catch (OperationCanceledException) { if (IsDisposed) return; _status.Text = "Download cancelled."; }
            catch (Exception ex)
            {
                // Failures are logged even if the form is already gone.
                Log.Warn("Update download failed.", ex);
                if (IsDisposed) return;
                _status.Text = "The update couldn't be downloaded: " + ex.Message;
            }
            finally { _download.Dispose(); _download = null; }
            // This point is reached only after cancellation or failure on a live form. Success
            // returns earlier, and the finally block still runs.
            _bar.Visible = false;
            _cancel.Text = "Later";
            // All buttons are re-enabled, Download included, so the user can retry.
            foreach (Control c in Controls) if (c is Button) c.Enabled = true;
        }

        private void OpenRenewPage(string url)
        {
            // UseShellExecute hands the address to the default browser; failing that it's shown.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { _status.Text = "Open " + url + " in a web browser."; }
        }

        /// <summary>
        /// _download is non-null only during a download, so an idle close cancels nothing.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing mid-download stops it; nothing half-downloaded is handed on.
            _download?.Cancel();
            base.OnFormClosing(e);
        }
    }
}
