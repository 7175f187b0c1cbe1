using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace VellaVia
{
    /// <summary>
    /// Asks for the designer password or the lock PIN. With confirm it's typed twice (at least 4
    /// characters, both the same). With recovery a "Forgot it?" link closes it with
    /// DialogResult.Retry. The caller checks the answer and, when it's wrong, calls ShowProblem
    /// and shows the same form again.
    /// </summary>
    [DesignerCategory("Code")]
    public class PasswordForm : Form
    {
        private readonly TextBox _first, _second;
        private readonly Label _problem;
        private readonly bool _confirm;

        /// <summary>What was typed (after OK).</summary>
        public string Password => _first.Text;

        public PasswordForm(string title, string prompt, bool confirm = false, bool recovery = false)
        {
            _confirm = confirm;
            float k;
            using (var g = CreateGraphics()) k = g.DpiX / 96f;
            int Px(int v) => (int)Math.Round(v * k);
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowIcon = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(34, 34, 40);
            ForeColor = Color.FromArgb(235, 235, 240);
            Font = new Font("Segoe UI", 9.5f);

            var ask = new Label { Text = prompt, Location = new Point(Px(20), Px(16)), MaximumSize = new Size(Px(380), 0), AutoSize = true, UseMnemonic = false };
            Controls.Add(ask);
            int y = ask.Top + ask.GetPreferredSize(new Size(Px(380), 0)).Height + Px(10);
            TextBox Box(string? caption)
            {
                if (caption != null)
                {
                    Controls.Add(new Label { Text = caption, ForeColor = Color.FromArgb(140, 140, 152), AutoSize = true, Location = new Point(Px(20), y) });
                    y += Px(20);
                }
                var t = new TextBox
                {
                    UseSystemPasswordChar = true, Location = new Point(Px(20), y), Width = Px(380),
                    BackColor = Color.FromArgb(44, 44, 52), ForeColor = ForeColor, BorderStyle = BorderStyle.FixedSingle
                };
                Controls.Add(t);
                y = t.Bottom + Px(8);
                return t;
            }
            _first = Box(null);
            // Without confirm the second box is never shown and never read.
            _second = confirm ? Box("The same again") : new TextBox();
            _problem = new Label { ForeColor = Color.FromArgb(255, 120, 120), Location = new Point(Px(20), y), Size = new Size(Px(380), Px(36)), UseMnemonic = false };
            Controls.Add(_problem);
            y = _problem.Bottom + Px(4);

            Button Make(string text, Color back, int x, DialogResult result)
            {
                var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = Color.White, Bounds = new Rectangle(x, y, Px(92), Px(32)), DialogResult = result };
                b.FlatAppearance.BorderSize = 0;
                Controls.Add(b);
                return b;
            }
            var ok = Make("OK", Color.FromArgb(40, 110, 200), Px(208), DialogResult.None);
            var cancel = Make("Cancel", Color.FromArgb(60, 60, 70), Px(308), DialogResult.Cancel);
            ok.Click += (_, _) => Accept();
            AcceptButton = ok;
            CancelButton = cancel;
            if (recovery)
            {
                var forgot = new LinkLabel { Text = "Forgot it?", AutoSize = true, Location = new Point(Px(20), y + Px(8)), LinkColor = Color.FromArgb(80, 228, 255), ActiveLinkColor = Color.White };
                forgot.LinkClicked += (_, _) => { DialogResult = DialogResult.Retry; };
                Controls.Add(forgot);
            }
            ClientSize = new Size(Px(420), y + Px(32) + Px(16));
            // Each showing starts with the cursor in the first box.
            Shown += (_, _) => { _first.Focus(); _first.SelectAll(); };
        }

        /// <summary>Shows why the last answer wasn't taken; the boxes are cleared for the next try.</summary>
        public void ShowProblem(string text)
        {
            _problem.Text = text;
            _first.Text = _second.Text = "";
        }

        private void Accept()
        {
            // Length is checked before the match, so a short entry reports its length even when
            // the two boxes also differ. Without confirm anything typed is handed back.
            if (_confirm && _first.Text.Length < 4) { _problem.Text = "At least 4 characters."; _first.SelectAll(); _first.Focus(); return; }
            if (_confirm && _first.Text != _second.Text) { _problem.Text = "The two don't match."; _second.Text = ""; _second.Focus(); return; }
            DialogResult = DialogResult.OK;
        }
    }
}
