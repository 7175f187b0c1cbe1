/*
 * Hosts YouTube playback in a WebView2 window that serves a prepared player page under a virtual
 * https host and keeps the cue-list form holding the keyboard. EnsureReadyAsync starts one shared
 * initialization task, and commands are sent through Run as JavaScript calls only after that task
 * has succeeded. The page reports back with JSON web messages, which update the cached time,
 * duration and state and raise the ended, duration, error and preload events. Play and Preload
 * record the video id before awaiting readiness and compare it afterwards, so a newer request
 * wins. A user close only hides the window; CloseForGood really closes it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace VellaVia
{
    // A video window driven by the YouTube player (WebView2 over the embedded player
    // document). Closing it hides it rather than destroying it.
    public class YouTubePlayerForm : Form
    {
        // ---- showing it ---------------------------------------------------------------------

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Win32 show commands: 4 shows the window at its last size and position without activating
        /// it, and 7 shows it minimized without activating it.
        /// </summary>
        private const int SW_SHOWNOACTIVATE = 4;
        private const int SW_SHOWMINNOACTIVE = 7;

        // The form owning the cue list surface: where keyboard focus goes back to whenever
        // the player window is activated or its browser takes the focus.
        public Form ReturnFocusTo { get; set; }

        // A player window that's shown minimized but never takes the foreground — the
        // user keeps typing in the cue list.
        public void ShowMinimizedQuietly(IWin32Window owner)
        {
            // Show runs only while the window is hidden, and ShowWithoutActivation keeps even that
            // first show from taking focus; the native call then minimizes it, still without
            // activating.
            if (!Visible) Show(owner);
            ShowWindow(Handle, SW_SHOWMINNOACTIVE);
        }

        // Arming for a video start: visible (restored if minimized), never stealing
        // keyboard focus.
        public void ShowNormalQuietly(IWin32Window owner)
        {
            if (!Visible) Show(owner);
            // A window that is already normal or maximized is left as it is; only a minimized one
            // is restored.
            if (WindowState == FormWindowState.Minimized) ShowWindow(Handle, SW_SHOWNOACTIVATE);
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // The cue list regains the keys.
            GiveFocusBack();
        }

        // Clicking the player moves the keyboard focus to the inner browser, not to this
        // form. Give it back right away so the cue list's keys keep working while a video
        // is up.
        private void webView_GotFocus(object sender, EventArgs e)
        {
            GiveFocusBack();
        }

        private void GiveFocusBack()
        {
            var target = ReturnFocusTo;
            if (target == null || target.IsDisposed) return;
            // While any mouse button is down nothing is reactivated, so a press still in progress
            // on this window, such as a drag of its frame, is not cut off by a switch of windows.
            if (MouseButtons != MouseButtons.None) return;
            // Queued rather than run inline, so the activation or focus change under way finishes
            // first. The target is checked again because it may have been disposed before the
            // queued call runs.
            BeginInvoke(new MethodInvoker(() =>
            {
                if (!target.IsDisposed) target.Activate();
            }));
        }

        /// <summary>
        /// Makes every Show display the window without activating it.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        // ---- what it's playing ---------------------------------------------------------------

        public string LoadedVideoId { get; set; }
        public double CurrentTime => _currentTime;
        public double Duration => _duration;
        public int State => _state;
        /// <summary>
        /// True only once the shared init task has finished without fault and returned true. While
        /// it is pending, failed or false, Run sends nothing.
        /// </summary>
        public bool IsReady => _init != null && _init.IsCompleted && !_init.IsFaulted && _init.Result;

        // YouTube's state: -1 unstarted, 0 ended, 1 playing, 2 paused, 3 buffering, 5 cued.
        // (-1 before the first report.)
        private int _state = -1;
        private double _currentTime, _duration;
        /// <summary>
        /// The last duration passed to DurationKnown, kept so that small changes are not raised
        /// again.
        /// </summary>
        private double _reportedDuration;

        // ---- events -------------------------------------------------------------------------

        public event EventHandler VideoEnded;
        public event Action<double> DurationKnown;
        public event Action<string> PlayerError;
        public event Action<string> PreloadReady;

        // Raised when its own ✕ / Alt-F4 hides it.
        public event EventHandler HiddenByUser;

        public YouTubePlayerForm()
        {
            InitializeComponent();
            if (Program.AppIcon != null) Icon = Program.AppIcon;
        }

        public void SetStatus(string text)
        {
            lblStatus.Text = text;
        }

        // Initializes the page host: the WebView2 environment, the embedded player document,
        // the JS bridge. Idempotent and non-blocking — callers can ignore the returned task
        // (the status line says what it's doing) or await it.
        public Task<bool> EnsureReadyAsync()
        {
            // A pending or successful task is handed back as is. One that faulted or returned
            // false is replaced, so a later call retries from the start.
            if (_init == null || (_init.IsCompleted && (_init.IsFaulted || !_init.Result)))
                _init = InitAsync();
            return _init;
        }

        private async Task<bool> InitAsync()
        {
            try
            {
                SetStatus("Starting the YouTube player…");
                // ConfigureAwait(true) keeps each continuation on the UI thread, which the webView
                // and lblStatus controls require.
                var env = await YouTubeWeb.GetEnvironmentAsync().ConfigureAwait(true);
                await webView.EnsureCoreWebView2Async(env).ConfigureAwait(true);
                var core = webView.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                var url = YouTubeWeb.PreparePlayerPage();
                // The real https origin the player embed requires — serving the same file as
                // a local page instead gets "Error 153 — video player configuration error".
                core.SetVirtualHostNameToFolderMapping("vellavia.local", YouTubeWeb.PageFolder,
                    CoreWebView2HostResourceAccessKind.Allow);
                // Removing before adding means a retry on the same core attaches the handler only
                // once, so messages are not handled twice.
                core.WebMessageReceived -= Core_WebMessageReceived;
                core.WebMessageReceived += Core_WebMessageReceived;
                // Created before Navigate so the page's "ready" message has something to complete.
                // The handler uses ?. because this stays null until the first init.
                _pageReady = new TaskCompletionSource<bool>();
                core.Navigate(url);
                // Waits up to 20 seconds (20000 ms) for "ready". On a timeout false is returned,
                // which lets the next EnsureReadyAsync try again.
                var first = await Task.WhenAny(_pageReady.Task, Task.Delay(20000)).ConfigureAwait(true);
                if (first != _pageReady.Task)
                {
                    SetStatus("The YouTube player didn't load — is this PC online?");
                    return false;
                }
                var signedIn = await YouTubeWeb.IsSignedInAsync(core).ConfigureAwait(true);
                SetStatus(signedIn ? "Ready · signed in to YouTube" : "Ready · not signed in (sign in from Settings → Media)");
                return true;
            }
            catch (WebView2RuntimeNotFoundException)
            {
                SetStatus("The Microsoft Edge WebView2 Runtime isn't installed — get it from microsoft.com/edge/webview2");
                return false;
            }
            catch (Exception ex)
            {
                SetStatus("YouTube player problem: " + ex.Message);
                return false;
            }
        }

        // ---- playing ------------------------------------------------------------------------

        public async void Play(string videoId, double startSec, double endSec, int volume)
        {
            // Resets the cached position, duration and state before awaiting, so readers see the
            // new video's start instead of the old video's figures, and a duration equal to the
            // previous video's is still reported.
            LoadedVideoId = videoId;
            _currentTime = startSec;
            _duration = 0;
            _reportedDuration = 0;
            _state = -1;
            if (!await EnsureReadyAsync().ConfigureAwait(true))
            {
                // InitAsync has already left the failure reason in the status label, so that text
                // is what the error event carries.
                PlayerError?.Invoke(lblStatus.Text);
                return;
            }
            // A Play or StopVideo made during the await has changed LoadedVideoId, so this older
            // request is dropped.
            if (LoadedVideoId != videoId) return;
            // Playing the video that was preloaded uses up the preload, so its flags are cleared.
            if (PreloadedVideoId == videoId)
            {
                PreloadedVideoId = null;
                PreloadBuffered = false;
            }
            // Volume is clamped to 0–100, so 130 sends 100 and -5 sends 0.
            Run($"cpLoad({Js(videoId)}, {Num(startSec)}, {Num(endSec)}, {Math.Max(0, Math.Min(100, volume))})");
        }

        // A video cued up ahead of its start, buffering in the page.
        public string PreloadedVideoId { get; set; }
        public bool PreloadBuffered { get; set; }

        public async void Preload(string videoId, double startSec, double endSec)
        {
            PreloadedVideoId = videoId;
            PreloadBuffered = false;
            if (!await EnsureReadyAsync().ConfigureAwait(true)) return;
            if (PreloadedVideoId != videoId) return; // changed its mind while the runtime warmed up
            Run($"cpPreload({Js(videoId)}, {Num(startSec)}, {Num(endSec)})");
        }

        public void CancelPreload()
        {
            // With nothing preloaded this returns at once and no script is sent.
            if (PreloadedVideoId == null) return;
            PreloadedVideoId = null;
            PreloadBuffered = false;
            Run("cpCancelPreload()");
        }

        public void PauseVideo() => Run("cpPause()");
        public void ResumeVideo() => Run("cpPlay()");
        public void StopVideo()
        {
            // Clearing the id also stops VideoEnded and DurationKnown for this video, because both
            // check it.
            LoadedVideoId = null;
            Run("cpStop()");
        }
        public void SetVolume(int volume) => Run($"cpVolume({Math.Max(0, Math.Min(100, volume))})");
        public void SeekTo(double seconds) => Run("cpSeek(" + Num(seconds) + ")");

        private static string Num(double value)
        {
            // Negative values become 0, and the invariant culture always gives a dot decimal for
            // the script, with at most three places: 12.34567 becomes "12.346" and -3 becomes "0".
            return Math.Max(0, value).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        // A string as a JavaScript literal, quotes and all escaped.
        private static string Js(string text)
        {
            // Null becomes an empty string. A JSON string literal is also a valid JavaScript
            // string literal.
            return JsonSerializer.Serialize(text ?? "");
        }

        private void Run(string script)
        {
            // Before readiness the command is dropped silently. The script's result is neither
            // awaited nor read.
            if (!IsReady || webView.CoreWebView2 == null) return;
            webView.ExecuteScriptAsync(script);
        }

        private void Core_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string message;
            // TryGetWebMessageAsString throws when the message was not posted as a string; such
            // messages are ignored.
            try { message = e.TryGetWebMessageAsString(); }
            catch { return; }
            if (string.IsNullOrEmpty(message)) return;
            try
            {
                using var doc = JsonDocument.Parse(message);
                var root = doc.RootElement;
                // Every message is an object with a "type" field; anything without one is ignored.
                if (!root.TryGetProperty("type", out var typeElement)) return;
                switch (typeElement.GetString())
                {
                    case "ready":
                        _pageReady?.TrySetResult(true);
                        break;
                    case "time":
                        // A missing or non-numeric field reads as 0 here, and the state is rounded
                        // to an int.
                        _currentTime = Num(root, "time");
                        _duration = Num(root, "duration");
                        _state = (int)Math.Round(Num(root, "state"));
                        ReportDuration();
                        break;
                    case "state":
                        _state = (int)Math.Round(Num(root, "state"));
                        // Math.Max keeps an already known duration when this message omits it or
                        // reports 0.
                        _duration = Math.Max(_duration, Num(root, "duration"));
                        ReportDuration();
                        // Ended fires only while a video is loaded, so a stop that cleared the id
                        // raises nothing.
                        if (_state == 0 && LoadedVideoId != null) VideoEnded?.Invoke(this, EventArgs.Empty);
                        break;
                    case "error":
                        PlayerError?.Invoke(DescribeError((int)Math.Round(Num(root, "code"))));
                        break;
                    case "preloaded":
                        var preloadedId = Text(root, "id");
                        // Only a reply for the current preload counts; one for a superseded id is
                        // ignored.
                        if (preloadedId != null && preloadedId == PreloadedVideoId)
                        {
                            PreloadBuffered = true;
                            PreloadReady?.Invoke(preloadedId);
                        }
                        break;
                    case "preloadfailed":
                        if (Text(root, "id") == PreloadedVideoId) PreloadBuffered = false;
                        break;
                }
            }
            catch (JsonException) { }
        }

        private void ReportDuration()
        {
            // Raises only while a video is loaded, with a positive duration that differs by at
            // least half a second from the last one reported. After 180.0 is reported, 180.3 is
            // skipped and 181.0 is raised.
            if (LoadedVideoId == null || _duration <= 0 || Math.Abs(_duration - _reportedDuration) < 0.5) return;
            _reportedDuration = _duration;
            DurationKnown?.Invoke(_duration);
        }

        private static string Text(JsonElement root, string name)
        {
            // Null when the field is missing or is not a string.
            return root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        private static double Num(JsonElement root, string name)
        {
            // 0 when the field is missing or is not a number.
            return root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
        }

        private static string DescribeError(int code)
        {
            // Maps the player's numeric error codes to messages; any other code is shown by
            // number.
            switch (code)
            {
                case 2: return "YouTube: that isn't a valid video link.";
                case 5: return "YouTube: the video can't be played in this player.";
                case 100: return "YouTube: the video was removed or is private.";
                case 101:
                case 150: return "YouTube: the video's owner doesn't allow it to be played in other apps.";
                case 153: return "YouTube: the player was refused (missing web origin). Try again, or check for updates.";
                default: return "YouTube error " + code + ".";
            }
        }

        // From the owning form closing — actually destroy.
        public void CloseForGood()
        {
            // The flag lets OnFormClosing pass this close through instead of hiding.
            _allowClose = true;
            Close();
        }

        private bool _allowClose;

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close request (✕ / Alt-F4) hides.
            if (!_allowClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                HiddenByUser?.Invoke(this, EventArgs.Empty);
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            // components may be null. base.Dispose runs even if disposing the components throws.
            try { if (disposing && components != null) components.Dispose(); }
            finally { base.Dispose(disposing); }
        }

        internal System.Windows.Forms.Label lblStatus;
        internal WebView2 webView;
        private IContainer components;

        /// <summary>
        /// The shared init task that EnsureReadyAsync returns and IsReady inspects.
        /// </summary>
        private Task<bool> _init;
        /// <summary>
        /// Completed by the page's "ready" message and awaited by InitAsync with a timeout.
        /// </summary>
        private TaskCompletionSource<bool> _pageReady;

        #region Windows Form Designer generated code

        /// <summary>
        /// Besides layout, this wires webView.GotFocus to hand focus back, and sets UseMnemonic off
        /// so an ampersand in a status message is shown as written.
        /// </summary>
        private void InitializeComponent()
        {
            webView = new WebView2();
            lblStatus = new Label();
            ((ISupportInitialize)webView).BeginInit();
            SuspendLayout();
            // 
            // webView
            // 
            webView.AllowExternalDrop = false;
            webView.CreationProperties = null;
            webView.DefaultBackgroundColor = Color.Black;
            webView.Dock = DockStyle.Fill;
            webView.Location = new Point(0, 0);
            webView.Name = "webView";
            webView.Size = new Size(640, 360);
            webView.TabIndex = 0;
            webView.ZoomFactor = 1D;
            webView.GotFocus += webView_GotFocus;
            // 
            // lblStatus
            // 
            lblStatus.AutoEllipsis = true;
            lblStatus.BackColor = Color.FromArgb(28, 28, 33);
            lblStatus.Dock = DockStyle.Bottom;
            lblStatus.ForeColor = Color.FromArgb(140, 140, 152);
            lblStatus.Location = new Point(0, 360);
            lblStatus.Name = "lblStatus";
            lblStatus.Padding = new Padding(6, 0, 6, 0);
            lblStatus.Size = new Size(640, 22);
            lblStatus.TabIndex = 1;
            lblStatus.Text = "Starting the YouTube player…";
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            lblStatus.UseMnemonic = false;
            // 
            // YouTubePlayerForm
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.Black;
            ClientSize = new Size(640, 382);
            Controls.Add(webView);
            Controls.Add(lblStatus);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            MinimumSize = new Size(320, 240);
            Name = "YouTubePlayerForm";
            ShowIcon = false;
            StartPosition = FormStartPosition.Manual;
            base.Text = "YouTube — VellaVia";
            ((ISupportInitialize)webView).EndInit();
            ResumeLayout(false);
        }

        #endregion
    }
}
