/*
 * Covers the console with a borderless, nearly opaque window that has a centred card with a PIN
 * box. The constructor builds the card at the host's DPI and starts following the host's moves and
 * resizes. Show resets the card and shows it owned by the host. A right PIN or a used recovery
 * code goes through Lifted, which hides the window and raises Unlocked. A user close is refused,
 * and Dispose drops the host subscriptions.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace VellaVia
{
    /// <summary>
    /// The console lock's screen: a window owned by the console that covers it, with the PIN box.
    /// The right PIN (ConsoleLock.TryUnlock) or the recovery code lifts the lock and raises
    /// Unlocked. Being its own window, its typing never reaches the console's keys, which swallow
    /// everything while locked.
    /// </summary>
    [DesignerCategory("Code")]
    public class LockScreen : Form
    {
        /// <summary>
        /// Owner of this window and the source of its bounds; the move and resize handlers on it
        /// are removed in Dispose.
        /// </summary>
        private readonly Form _host;
        private readonly Panel _card;
        private readonly TextBox _pin;
        private readonly Label _show, _problem;

        /// <summary>Raised once the lock is lifted; the screen has hidden itself by then.</summary>
        public event EventHandler? Unlocked;

        public bool IsShowing => !IsDisposed && Visible;

        public LockScreen(Form host)
        {
            _host = host;
            float k;
            using (var g = host.CreateGraphics()) k = g.DpiX / 96f;
            // Layout is written for 96 DPI and scaled by k. At 144 DPI, k is 1.5 and Px(360) is
            // 540. AutoScaleMode is None so WinForms doesn't scale it a second time.
            int Px(int v) => (int)Math.Round(v * k);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(8, 8, 12);
            Opacity = 0.94;
            Text = "VellaVia is locked";

            // Adds a centred label to the card. _card is assigned before the first call, so the
            // "!" only silences the nullable warning.
            Label Line(string text, float size, FontStyle style, Color color, int top, int height)
            {
                var l = new Label
                {
                    Text = text, Font = new Font("Segoe UI", size, style), ForeColor = color, UseMnemonic = false,
                    TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(Px(3), top, Px(354), height)
                };
                _card!.Controls.Add(l);
                return l;
            }
            _card = new Panel { BackColor = Color.FromArgb(30, 30, 38), Size = new Size(Px(360), Px(380)) };
            _card.Paint += (_, e) =>
            {
                using var edge = new Pen(Color.FromArgb(235, 175, 50), 2);
                // The 2-pixel amber edge is inset by one pixel so the whole pen stroke stays
                // inside the panel.
                e.Graphics.DrawRectangle(edge, 1, 1, _card.Width - 2, _card.Height - 2);
            };
            Line("🔒", 30f, FontStyle.Regular, Color.White, Px(20), Px(56));
            Line("VellaVia is locked", 16f, FontStyle.Bold, Color.White, Px(80), Px(34));
            _show = Line("", 10f, FontStyle.Regular, Color.FromArgb(140, 140, 152), Px(116), Px(22));
            Line("Type the 6-digit PIN to unlock. Cues that are playing carry on.", 9f, FontStyle.Regular,
                 Color.FromArgb(140, 140, 152), Px(140), Px(40));
            _pin = new TextBox
            {
                UseSystemPasswordChar = true, MaxLength = 6, Font = new Font("Segoe UI", 18f), TextAlign = HorizontalAlignment.Center,
                BackColor = Color.FromArgb(44, 44, 52), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
                Bounds = new Rectangle(Px(70), Px(186), Px(220), Px(40))
            };
            var unlock = new Button
            {
                Text = "Unlock", FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(40, 110, 200), ForeColor = Color.White,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold), Bounds = new Rectangle(Px(70), Px(238), Px(220), Px(40))
            };
            unlock.FlatAppearance.BorderSize = 0;
            unlock.Click += (_, _) => TryUnlock();
            _card.Controls.Add(_pin);
            _card.Controls.Add(unlock);
            _problem = Line("", 9.5f, FontStyle.Regular, Color.FromArgb(255, 120, 120), Px(286), Px(40));
            var forgot = new LinkLabel
            {
                Text = "Forgot it?", AutoSize = true, Font = new Font("Segoe UI", 9.5f), LinkColor = Color.FromArgb(80, 228, 255), ActiveLinkColor = Color.White
            };
            // The link is centred on the card from its auto-sized width. A 70-pixel link at k = 1
            // sits at x = (360 − 70) / 2 = 145.
            forgot.Location = new Point((Px(360) - forgot.PreferredWidth) / 2, Px(334));
            forgot.LinkClicked += (_, _) => UnlockWithRecoveryCode();
            _card.Controls.Add(forgot);
            Controls.Add(_card);
            // Enter in the PIN box clicks Unlock, which runs TryUnlock.
            AcceptButton = unlock;

            // The screen stays over the console as it moves or changes size.
            _host.LocationChanged += FollowHost;
            _host.SizeChanged += FollowHost;
        }

        /// <summary>Raises the screen over the console with an empty PIN box.</summary>
        public void Show(string showName)
        {
            _show.Text = showName ?? "";
            _problem.Text = "";
            _pin.Text = "";
            // The bounds are synced before showing, so the window appears over the console rather
            // than at a stale spot.
            FollowHost(null, EventArgs.Empty);
            // Show(owner) runs only while hidden; a repeat call only clears the box, activates and
            // refocuses.
            if (!Visible) Show(_host);
            Activate();
            _pin.Focus();
        }

        private void FollowHost(object? sender, EventArgs e)
        {
            // A minimized host is skipped, so the screen keeps the host's last normal bounds.
            if (_host.WindowState != FormWindowState.Minimized) Bounds = _host.Bounds;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Keeps the card centred. A 1000×800 client with the 360×380 card puts it at (320,
            // 210).
            _card.Location = new Point((ClientSize.Width - _card.Width) / 2, (ClientSize.Height - _card.Height) / 2);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Alt+F4 on the screen doesn't lift the lock: only the PIN or the recovery code does.
            if (e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
            base.OnFormClosing(e);
        }

        private void TryUnlock()
        {
            // A wrong PIN shows ConsoleLock's reason and empties the box for another try.
            if (ConsoleLock.TryUnlock(_pin.Text, out string problem)) { Lifted(); return; }
            _problem.Text = problem;
            _pin.Text = "";
            _pin.Focus();
        }

        /// <summary>A recovery code lifts the lock and clears the forgotten PIN; a new one can be set straight away.</summary>
        private void UnlockWithRecoveryCode()
        {
            // If the recovery code isn't given or doesn't match, nothing changes and the lock
            // stays.
            if (!RecoveryCode.AskAndUse(this, AppSettings.Current, "lock PIN")) return;
            ConsoleLock.UnlockWithRecoveryCode();
            // The screen is hidden and Unlocked raised before the new-PIN question, so that
            // question opens over the console itself.
            Lifted();
            if (StageDialog.Ask(_host, "Lock PIN", "Unlocked with the recovery code",
                    "The lock PIN was cleared. Set a new one now? (A new recovery code is made with it.)", DialogTone.Info, new[]
                    {
                        new DialogChoice("set", "Set a new PIN", ChoiceStyle.Primary) { IsDefault = true },
                        new DialogChoice("later", "Later (Settings → Access)", ChoiceStyle.Cancel) { IsCancel = true },
                    }).Key != "set")
                return;
            var pin = MainForm.AskNewLockPin(_host);
            // Null means the user backed out, and the PIN stays cleared until set in Settings →
            // Access.
            if (pin == null) return;
            AppSettings.Current.LockPinHash = Access.MakeHash(pin);
            AppSettings.Current.Save();
            // Issued only after the new hash is saved.
            RecoveryCode.EnsureIssued(_host, AppSettings.Current);
        }

        private void Lifted()
        {
            // Hide, not Close, so the same window can be raised again by the next Show.
            Hide();
            Unlocked?.Invoke(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Without this the host would keep calling FollowHost on a disposed window.
                _host.LocationChanged -= FollowHost;
                _host.SizeChanged -= FollowHost;
            }
            base.Dispose(disposing);
        }
    }
}
