namespace VellaVia;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Sign in to YouTube (Google's own sign-in page, in the same browser profile the YouTube player
/// uses, so the player plays with that account), or sign out again. <see cref="SignedIn"/> says
/// how the profile stands when the window closes. YouTube cues are a Pro feature: without it the
/// window only says so.
/// </summary>
[System.ComponentModel.DesignerCategory("Code")]
public class YouTubeAccountForm : Form
{
    const string SignInUrl = "https://accounts.google.com/ServiceLogin?service=youtube&continue=https%3A%2F%2Fwww.youtube.com%2F";
    // The browser is made only once the licence allows it.
    WebView2? _web;
    readonly Label _status = new()
    {
        Dock = DockStyle.Top, Height = 30, Padding = new Padding(10, 0, 10, 0), TextAlign = ContentAlignment.MiddleLeft,
        AutoEllipsis = true, UseMnemonic = false, BackColor = Color.FromArgb(28, 28, 33)
    };
    readonly Button _signOut = new() { Text = "Sign out", Enabled = false };

    /// <summary>The YouTube session in the player's profile: starts as Settings last knew it,
    /// then follows the browser's cookies.</summary>
    public bool SignedIn { get; private set; } = AppSettings.Current.YouTubeSignedIn;

    public YouTubeAccountForm()
    {
        Text = "YouTube account — VellaVia";
        ShowInTaskbar = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.PanelBack;
        ForeColor = Theme.TextBright;
        Font = new Font("Segoe UI", 9f);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        ClientSize = new Size(560, 700);
        MinimumSize = new Size(420, 420);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 46, Padding = new Padding(10, 8, 10, 8) };
        var close = new Button { Text = "Close", DialogResult = DialogResult.OK };
        foreach (var b in new[] { close, _signOut })
        {
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Theme.ControlBack;
            b.ForeColor = Color.White;
            b.Size = new Size(96, 28);
            b.FlatAppearance.BorderSize = 0;
            buttons.Controls.Add(b);
        }
        _signOut.Click += (_, _) => SignOut();
        CancelButton = close;
        Controls.Add(_status);
        Controls.Add(buttons);
        Shown += async (_, _) => await StartAsync();
    }

    async Task StartAsync()
    {
        if (!Features.YouTube)
        {
            _status.Text = Features.LockedText("Playing YouTube cues", Edition.Pro);
            _status.ForeColor = Theme.TextDim;
            return;
        }
        try
        {
            _status.Text = "Opening the YouTube sign-in…";
            _web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Black };
            Controls.Add(_web);
            _web.BringToFront();
            var env = await YouTubeWeb.GetEnvironmentAsync().ConfigureAwait(true);
            await _web.EnsureCoreWebView2Async(env).ConfigureAwait(true);
            var core = _web.CoreWebView2;
            // After each page the cookies say whether the sign-in went through.
            core.NavigationCompleted += async (_, _) => await ReadStateAsync();
            core.Navigate(SignInUrl);
            _signOut.Enabled = true;
        }
        catch (WebView2RuntimeNotFoundException)
        {
            _status.Text = "The Microsoft Edge WebView2 Runtime isn't installed — get it from microsoft.com/edge/webview2";
        }
        catch (Exception ex)
        {
            Log.Warn("The YouTube sign-in page couldn't open.", ex);
            _status.Text = "The sign-in page couldn't open: " + ex.Message;
        }
    }

    async Task ReadStateAsync()
    {
        if (IsDisposed || _web?.CoreWebView2 == null) return;
        try
        {
            SignedIn = await YouTubeWeb.IsSignedInAsync(_web!.CoreWebView2).ConfigureAwait(true);
            _status.Text = SignedIn ? "Signed in to YouTube — YouTube cues play with this account. Close this window when done."
                                    : "Not signed in — sign in with your Google account below.";
            _status.ForeColor = SignedIn ? Theme.TcRunning : Theme.TextBright;
        }
        catch (Exception ex) { Log.Warn("Couldn't read the YouTube sign-in state.", ex); }
    }

    // Signing out clears the profile's cookies, so the player plays signed out too.
    void SignOut()
    {
        var core = _web?.CoreWebView2;
        if (core == null) return;
        core.CookieManager.DeleteAllCookies();
        SignedIn = false;
        core.Navigate(SignInUrl);
    }
}
