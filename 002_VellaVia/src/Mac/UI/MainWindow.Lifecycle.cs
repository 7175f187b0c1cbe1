/*
 * Holds part of the console window: shared brushes, small helper types for the output menu,
 * per-channel test noise and copy planning, the update check and download flow, the window's open
 * and close handling, context-menu target tracking and the backup-mode event handlers. Startup
 * runs in order: crash recovery offer, show loading, lock or licence, then the update check.
 * Closing waits for lock and unsaved-changes prompts before stopping engines and links. The update
 * check can run automatically or from a menu, but only one runs at a time, guarded by
 * _updateCheckRunning. The backup handlers update redundancy fields that other parts of the window
 * read.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using NAudio.Wave;

namespace VellaVia.Mac.UI
{
    /// <summary>
    /// The console window: the cue list and the quick hits.
    /// </summary>
    public sealed partial class MainWindow : Window, IScriptViewApp
    {
        /// <summary>
        /// Brushes are static, so every window shares one set created once.
        /// </summary>
        static readonly IBrush DesignerBack = new SolidColorBrush(Color.FromRgb(80, 228, 255));
        static readonly IBrush RunnerBack = new SolidColorBrush(Color.FromRgb(150, 104, 24));

        /// <summary>The backup status colours.</summary>
        static readonly IBrush BackupRed = new SolidColorBrush(Color.FromRgb(235, 70, 70));
        static readonly IBrush BackupAmber = new SolidColorBrush(Color.FromRgb(255, 178, 60));
        static readonly IBrush BackupGreen = new SolidColorBrush(Color.FromRgb(120, 230, 150));

        static readonly IBrush Back = new SolidColorBrush(Color.FromRgb(18, 18, 22));
        static readonly IBrush Bar = new SolidColorBrush(Color.FromRgb(30, 30, 37));
        static readonly IBrush PanelBack = new SolidColorBrush(Color.FromRgb(23, 23, 28));
        static readonly IBrush GoGreen = new SolidColorBrush(Color.FromRgb(40, 160, 80));
        static readonly IBrush StopRed = new SolidColorBrush(Color.FromRgb(180, 50, 50));
        static readonly IBrush PauseBlue = new SolidColorBrush(Color.FromRgb(60, 90, 170));
        static readonly IBrush PanicDark = new SolidColorBrush(Color.FromRgb(110, 30, 30));
        static readonly IBrush TabBack = new SolidColorBrush(Color.FromRgb(40, 40, 50));
        static readonly IBrush TabOn = new SolidColorBrush(Color.FromRgb(80, 80, 100));
        static readonly IBrush DimOn = new SolidColorBrush(Color.FromRgb(200, 140, 30));
        /// <summary>
        /// Nine 32-bit colour values kept as raw numbers rather than brushes.
        /// </summary>
        static readonly uint[] PageColors =
        {
            0xFFC0392B, 0xFFE67E22, 0xFFF1C40F, 0xFF27AE60, 0xFF16A085,
            0xFF2980B9, 0xFF8E44AD, 0xFFD35490, 0xFF7F8C8D,
        };

        /// <summary>The engine state colours.</summary>
        static readonly IBrush NetRunning = new SolidColorBrush(Color.FromRgb(60, 200, 110));
        static readonly IBrush NetStopped = new SolidColorBrush(Color.FromRgb(230, 170, 50));

        /// <summary>One external output, as the output menu sees it.</summary>
        sealed class OutputChoice
        {
            public string Uid = "";
            public string Text = "";
            /// <summary>
            /// Returning Text makes a list control without an item template show the readable
            /// label.
            /// </summary>
            public override string ToString() => Text;
        }

        /// <summary>Pink noise on one channel of a multichannel stream, for a set time and level.</summary>
        sealed class ChannelNoiseProvider : ISampleProvider
        {
            /// <summary>
            /// Writes pink noise into one channel of an interleaved float stream and leaves every
            /// other channel silent, stopping after a fixed number of frames.
            /// </summary>
            readonly int _channels;
            readonly int _channel;
            long _framesLeft;
            float _b0, _b1, _b2;
            readonly float _gain;
            readonly Random _random = new Random();

            public ChannelNoiseProvider(int rate, int channels, int channel, double seconds, double levelDb)
            {
                // The level is clamped to -60..0 dB, turned into a linear amplitude and scaled by
                // 0.4; for example -20 dB gives 0.1 × 0.4 = 0.04.
                _gain = (float)(Math.Pow(10, Math.Max(-60, Math.Min(0, levelDb)) / 20) * 0.4);
                _channels = channels;
                _channel = channel;
                // The duration is counted in frames, so 48000 Hz for 2 s gives 96000 frames,
                // whatever the channel count.
                _framesLeft = (long)(rate * seconds);
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, channels);
            }

            public WaveFormat WaveFormat { get; }

            public int Read(float[] buffer, int offset, int count)
            {
                // Whole frames only: with 2 channels a request for 1023 samples yields 511 frames
                // (1022 samples). Once _framesLeft reaches zero, Read returns 0, which ends the
                // stream for NAudio.
                int frames = (int)Math.Min(_framesLeft, count / _channels);
                // Only the samples being returned are zeroed, so the untouched channels of each
                // frame stay silent.
                Array.Clear(buffer, offset, frames * _channels);
                for (int i = 0; i < frames; i++)
                {
                    float white = (float)(_random.NextDouble() * 2 - 1);
                    // Three one-pole filters on the same white sample are summed with a little
                    // direct white to tilt the spectrum; their state persists across Read calls so
                    // the noise stays continuous between buffers.
                    _b0 = 0.99765f * _b0 + white * 0.099046f;
                    _b1 = 0.963f * _b1 + white * 0.2965164f;
                    _b2 = 0.57f * _b2 + white * 1.0526913f;
                    buffer[offset + i * _channels + _channel] = (_b0 + _b1 + _b2 + white * 0.1848f) * _gain;
                }
                _framesLeft -= frames;
                return frames * _channels;
            }
        }

        /// <summary>One file to copy into a show folder, or an identical copy already there to reuse.</summary>
        sealed class CollectCopy
        {
            public string Source;
            public string Dest;
            public long Bytes;
            public bool Reuse;
        }

        /// <summary>
        /// Picks a destination name in intoDir for source: first the plain name, then "stem (2)",
        /// "stem (3)" and so on. Names already claimed in this plan (taken) are skipped, so two
        /// sources with the same name never get the same destination. The loop ends only when a
        /// name is free or holds a file that counts as the same.
        /// </summary>
        static CollectCopy PlanCopy(string source, string intoDir, HashSet<string> taken)
        {
            var info = new FileInfo(source);
            string stem = Path.GetFileNameWithoutExtension(source);
            string ext = Path.GetExtension(source);
            for (int n = 1; ; n++)
            {
                string dest = Path.Combine(intoDir, (n == 1 ? stem : $"{stem} ({n})") + ext);
                if (taken.Contains(dest)) continue;
                if (!File.Exists(dest))
                {
                    taken.Add(dest);
                    return new CollectCopy { Source = source, Dest = dest, Bytes = info.Length };
                }
                var existing = new FileInfo(dest);
                // An existing file counts as the same if it is the source itself, or has the same
                // length and a write time within 2 seconds; it is then reused rather than copied.
                // A same-named file of a different size moves on to the next number, e.g. "Intro
                // (2).wav".
                if (string.Equals(Path.GetFullPath(dest), Path.GetFullPath(source), StringComparison.Ordinal)
                    || existing.Length == info.Length
                       && Math.Abs((existing.LastWriteTimeUtc - info.LastWriteTimeUtc).TotalSeconds) < 2)
                {
                    taken.Add(dest);
                    return new CollectCopy { Source = source, Dest = dest, Bytes = info.Length, Reuse = true };
                }
            }
        }

        /// <summary>
        /// Binary units; below 1 MB the integer division rounds down and at least 1 KB is shown, so
        /// 500 bytes and 1536 bytes both read "1 KB", and 1.5 × 1024 × 1024 bytes reads "1.5 MB".
        /// </summary>
        static string Bytes(long n)
        {
            if (n >= 1024L * 1024 * 1024) return $"{n / (1024.0 * 1024 * 1024):0.0} GB";
            if (n >= 1024L * 1024) return $"{n / (1024.0 * 1024):0.0} MB";
            return $"{Math.Max(1L, n / 1024)} KB";
        }

        void ShowArrangeState()
        {
            _btnArrange.Background = _arrangeHits ? UiTheme.Playhead : UiTheme.ToolBack;
            _status.Text = _arrangeHits
                ? "Arrange: drag the quick hits to move them (on another of the same size: they swap). Click Arrange again when done."
                : "";
        }

        async Task NumberTriggersAsync(List<CueItem> sel, string label = null)
        {
            if (!DesignerOnly()) return;
            // With a label, only the given selection's enabled cues are numbered, containers
            // included. Without one, a multi-cue selection is used, or else every cue on the
            // current page (all cues when pages are hidden), skipping containers and disabled
            // cues.
            var targets = label != null
                ? sel.Where(c => !c.Disabled).ToList()
                : (sel.Count > 1 ? sel : _runner.Cues.Where(c => c.CuePage == _cuePage || !CuePagesShown).ToList())
                    .Where(c => !c.IsContainer && !c.Disabled).ToList();
            if (targets.Count == 0) return;

            var win = new NumberTriggersWindow(targets.Count,
                label ?? (sel.Count > 1 ? $"the {targets.Count} selected cues" : $"the {targets.Count} cues on this page"));
            await win.ShowDialog(this);
            if (!win.Applied) return;

            // The checkpoint is taken only after the dialog was applied and before the cues
            // change, so cancelling leaves no checkpoint.
            Checkpoint("Number triggers");
            int numbered = win.ApplyTo(targets);
            MarkDirty();
            _status.Text = $"Triggers numbered on {numbered} cue{(numbered == 1 ? "" : "s")}";
        }

        // ===================== UPDATES =====================

        void StartupUpdateCheck()
        {
            var settings = AppSettings.Current;
            if (!settings.CheckUpdatesAtStartup) return;
            // Automatic checks are spaced at least 20 hours apart; the call is not awaited, so
            // startup carries on while it runs.
            if (settings.LastUpdateCheckUtc.HasValue
                && (DateTime.UtcNow - settings.LastUpdateCheckUtc.Value).TotalHours < 20) return;
            _ = CheckForUpdatesAsync(this, false);
        }

        internal async Task CheckForUpdatesAsync(Window owner, bool manual)
        {
            // A second request while one is running returns at once, even a manual one, with no
            // message.
            if (_updateCheckRunning) return;
            _updateCheckRunning = true;
            UpdateCheckResult result;
            try
            {
                result = await UpdateClient.CheckAsync();
            }
            catch (Exception ex)
            {
                Log.Warn("Update check failed.", ex);
                return;
            }
            finally
            {
                // Cleared in finally so a failed check still allows the next one; a thrown check
                // returns before the timestamp is saved.
                _updateCheckRunning = false;
            }

            var s = AppSettings.Current;
            // The time is saved even for a network error, so a failed automatic check also waits
            // the 20 hours.
            s.LastUpdateCheckUtc = DateTime.UtcNow;
            s.Save();

            if (result.NetworkError)
            {
                Log.Info("Update check: " + result.Message);
                if (manual) await Dialogs.Tell(owner, "Check for updates", result.Message);
                return;
            }
            if (!result.UpdateAvailable)
            {
                if (manual)
                    await Dialogs.Tell(owner, "Check for updates",
                        "You have the newest version of VellaVia (" + BuildInfo.Version + ").");
                return;
            }

            Log.Info($"Update available: {result.Latest.Version} ({result.Coverage}).");
            // A skipped version is hidden only from automatic checks; a manual check still offers
            // it.
            if (!manual && string.Equals(result.Latest.Version, s.SkippedUpdateVersion, StringComparison.OrdinalIgnoreCase))
                return;
            // During playback, pause or a locked console an automatic check only writes the status
            // line instead of opening a dialog.
            if (!manual && (_engine.IsPlaying || _engine.IsPaused || _consoleLocked))
            {
                _status.Text = "VellaVia " + result.Latest.Version + " is available (Settings → License → Check for updates).";
                return;
            }

            bool covered = result.Coverage != "not_covered";
            // When the newest version isn't covered, the download offered is the newest covered
            // release, which may be null; then no download choice appears.
            ReleaseInfo release = covered ? result.Latest : result.LatestCovered;
            string notesHeader = string.IsNullOrWhiteSpace(result.Notes) ? "" : "\n\nWhat's new since " + BuildInfo.Version + ":";

            var choices = new List<Choice>();
            if (release != null && !string.IsNullOrEmpty(release.DownloadUrl))
                choices.Add(new Choice("get", "Download " + release.Version, true, false));
            if (!covered)
                choices.Add(new Choice("renew", "Renew updates", false, false));
            choices.Add(new Choice("skip", "Skip this version", false, false));
            choices.Add(new Choice("later", "Later", false, true));

            string text = $"VellaVia {result.Latest.Version} is available (you have {BuildInfo.Version})."
                + (string.IsNullOrWhiteSpace(result.Message) ? "" : "\n\n" + result.Message)
                + (release != null && string.IsNullOrEmpty(release.DownloadUrl)
                    ? "\n\nThere's no Mac download for it yet: see downloads.example." : "")
                + notesHeader;

            // "later", or any other answer, falls through and does nothing.
            switch (await Dialogs.AskWithDetails(owner, "Update available", text, result.Notes, choices.ToArray()))
            {
                case "get":
                    await DownloadUpdateAsync(owner, release);
                    break;
                case "renew":
                    SettingsWindowOpenUrl(result.RenewUrl);
                    break;
                case "skip":
                    s.SkippedUpdateVersion = result.Latest.Version;
                    s.Save();
                    break;
            }
        }

        async Task DownloadUpdateAsync(Window owner, ReleaseInfo release)
        {
            // Progress is created here on the UI side and reports a fraction 0..1, so 0.42 shows
            // as "42%".
            var progress = new Progress<double>(p =>
                _status.Text = $"Downloading VellaVia {release.Version}… {p * 100:0}%");
            string dmg;
            try
            {
                // CancellationToken.None: once started, the download can't be cancelled from here.
                dmg = await UpdateClient.DownloadAsync(release, progress, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Log.Warn("Update download failed.", ex);
                _status.Text = "";
                await Dialogs.Tell(owner, "Update", "The update couldn't be downloaded:\n\n" + ex.Message);
                return;
            }
            _status.Text = "VellaVia " + release.Version + " downloaded";
            Log.Info("Update downloaded and checked: " + dmg);
            OpenInFinder(dmg);
            await Dialogs.Tell(owner, "Update",
                "VellaVia " + release.Version + " is downloaded and checked, and its disk image is open.\n\n" +
                "Quit VellaVia (save your show first), then drag VellaVia from the disk image onto Applications and replace the old one.");
        }

        static void SettingsWindowOpenUrl(string url)
        {
            try
            {
                // The URL goes to /usr/bin/open as one argument with no shell, so it isn't split
                // or reinterpreted; failures are only logged.
                var start = new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false };
                start.ArgumentList.Add(url);
                Process.Start(start);
            }
            catch (Exception ex)
            {
                Log.Warn("Couldn't open " + url, ex);
            }
        }

        // ===================== WINDOW =====================

        void OnTick(object s, EventArgs e) => Tick();

        async void OnOpened(object s, EventArgs e)
        {
            // A crash earns a recovery offer before any startup action.
            bool startingClean = Program.StartupFile == null && await OfferRecoveryAsync();
            var start = Program.StartupFile;
            if (!startingClean && start == null && !string.IsNullOrWhiteSpace(AppSettings.Current.LastPlaylist)
                && File.Exists(AppSettings.Current.LastPlaylist))
                start = AppSettings.Current.LastPlaylist;   // open the show from the last launch
            // A file given at launch takes priority over the remembered last show.
            if (!startingClean && start != null) LoadShow(start);
            if (_consoleLocked) ShowLock();
            else StartupLicense();
            StartupUpdateCheck();
        }

        async void OnClosing(object s, WindowClosingEventArgs e)
        {
            // A locked console can't be closed; the lock is shown again.
            if (_consoleLocked) { e.Cancel = true; ShowLock(); return; }
            if (_dirty && !_closeConfirmed)
            {
                // Cancel must be set before the await, because the closing event finishes at the
                // first await. On confirmation Close is called again, and _closeConfirmed lets
                // that second pass reach the teardown.
                e.Cancel = true; // keep the window until the operator decides
                if (await ConfirmDiscardAsync()) { _closeConfirmed = true; Close(); }
                return;
            }
            // The timer stops first so no tick runs while the engines, rehearsals, show control
            // and script view are shut down below.
            _tick.Stop();
            Recovery.EndSession();   // a clean close ends the recovery session
            _protected?.Quit();      // the protected engine goes down with the console
            _engine.StopAll();
            _hitEngine.StopAll();
            CloseRehearsals();
            DisposeShowControl();
            DisposeScriptView();
        }

        /// <summary>A native menu item that runs the given action when clicked.</summary>
        internal static NativeMenuItem NativeItem(string header, Action run, KeyGesture gesture = null)
        {
            var item = new NativeMenuItem(header) { Gesture = gesture };
            // The action is captured per item; sender and arguments are ignored.
            item.Click += (s, e) => run();
            return item;
        }

        // ===================== BACKUP MODE =====================

        /// <summary>A full show received from the main.</summary>
        void OnShowReceived(string name, string json) => Backup_ShowReceivedAsync(name, json);

        /// <summary>The main's show couldn't be fetched: logged, and told to the operator unless the fetch was automatic.</summary>
        void OnShowFetchFailed(string why)
        {
            Log.Warn("Backup: the main's show couldn't be fetched: " + why + ".");
            // Automatic fetches are only logged; a fetch the operator asked for also gets a
            // dialog, which isn't awaited.
            if (!_fetchAutomatic) Dialogs.Tell(this, "Backup", "The main's show couldn't be fetched: " + why + ".");
        }

        void OnBackupStatus(string text) => _status.Text = text;

        void OnCueListPointerPressed(object s, PointerPressedEventArgs e)
        {
            // A secondary click on the cue list clears the previous menu cue.
            if (UiTheme.IsSecondaryClick(e, _scroll)) _menuCue = null;
        }

        /// <summary>Finds the cue row or quick hit a context menu was opened on.</summary>
        void TrackMenuTarget(Window window, Visual source)
        {
            // Walks up from the clicked visual; the first row, hit button or scroll area reached
            // decides the target. Reaching a scroll area first means an empty spot, which clears
            // that target.
            if (window != this) return;
            for (var v = source; v != null; v = v.GetVisualParent())
            {
                // Right-clicking a row outside the selection makes it the only selection; a row
                // already selected keeps the multi-selection.
                if (v is CueRowView row) { _menuCue = row.Cue; if (!_selected.Contains(row.Cue)) SelectOnly(row.Cue); return; }
                if (v is HitButtonView hit) { _menuHit = hit.Hit; return; }
                if (v == _scroll) { _menuCue = null; return; }
                if (v == _hitScroll) { _menuHit = null; return; }
            }
        }

        /// <summary>
        /// The address and the time on the backup link's clock are stored together.
        /// </summary>
        void OnOtherMainWarning(string address) { _otherMainWarning = address; _otherMainAtMs = _backupLink.NowMs; }
        /// <summary>
        /// Each new state also resets _handoverRevertAtMs.
        /// </summary>
        void OnBackupState(RedundancyState st) { _backupState = st; _handoverRevertAtMs = -1; }

        /// <summary>The main handed over: a following, armed backup becomes the main.</summary>
        void OnMainHandedOver()
        {
            // Only a backup that is following and armed takes over; any other state ignores the
            // handover.
            if (!BackupFollowing || !_backupArmed) return;
            BecomeMain("the main handed over", sendSwitch: true);
        }

        /// <summary>
        /// Another computer became the main: a backup steps down.
        /// </summary>
        void OnOtherBecameMain(string who, string reason)
        {
            // Only the backup role reacts; a reason, when given, is appended after a colon in the
            // step-down message.
            if (BackupRole != RedundancyRole.Backup) return;
            StepDown("the other computer (" + who + ") became the main" +
                     (string.IsNullOrEmpty(reason) ? "" : ": " + reason));
        }
    }
}
