/*
 * Builds borderless modal dialogs in the app's dark style and reports what the user picked. Ask
 * normalises the choices and builds a StageDialog. Its constructor stacks labels, consequence
 * buttons, an optional checkbox and a button row from the top down, tracking a running y. Ask then
 * places the dialog over the owner form or centres it on screen. A button click, Esc or Y/N stores
 * the picked choice in _result and closes the form, and Ask reads _result and the checkbox after
 * ShowDialog returns. AskText builds a simpler plain Form with a text box and OK/Cancel, and all
 * sizes are scaled from 96-DPI design values by a px helper.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace VellaVia
{
    /// <summary>
    /// The app's own dialog, drawn to match the window's depth, flat buttons and cyan accent.
    /// Unlike MessageBox it can offer choices that carry a consequence line, show a
    /// 'don't ask again' checkbox, and answers Esc and Y / N. Built and disposed per call.
    /// </summary>
    [DesignerCategory("Code")]
    public sealed class StageDialog : Form
    {
        /// <summary>
        /// Shared palette: Back fills both dialogs, Edge draws the one-pixel frame, and Cyan is the
        /// default accent and the Primary button colour.
        /// </summary>
        public static readonly Color Back = Color.FromArgb(46, 46, 54);
        public static readonly Color Edge = Color.FromArgb(84, 84, 98);
        public static readonly Color Cyan = Color.FromArgb(80, 228, 255);
        /// <summary>
        /// The list Ask passed in; ProcessCmdKey searches it for the cancel choice and for the
        /// "yes" / "no" keys.
        /// </summary>
        private readonly List<DialogChoice> _choices;
        private readonly Color _accent;
        /// <summary>
        /// Stays null when no checkText was given, and Ask then reports Checked as false.
        /// </summary>
        private CheckBox _chk;
        /// <summary>
        /// Set by a click or a key just before Close. If the form closes any other way it stays
        /// null, and Ask falls back to a default answer.
        /// </summary>
        private DialogChoice _result;
        /// <summary>
        /// Offset from the form's top-left to the cursor, in screen coordinates, while a
        /// left-button drag is in progress; null otherwise.
        /// </summary>
        private Point? _drag;

        /// <summary>
        /// Blocks until the dialog closes, then returns the chosen key and the final checkbox
        /// state.
        /// </summary>
        public static DialogAnswer Ask(IWin32Window owner, string title, string heading, string message,
                                       DialogTone tone, IEnumerable<DialogChoice> choices,
                                       string checkText = null, bool checkedAtStart = false)
        {
            var list = (choices ?? Enumerable.Empty<DialogChoice>()).ToList();
            // A null or empty choice set becomes one OK that is both default and cancel, so Enter
            // and Esc both answer "ok".
            if (list.Count == 0) list.Add(new DialogChoice("ok", "OK", ChoiceStyle.Primary) { IsDefault = true, IsCancel = true });

            using (var f = new StageDialog(title, heading, message, tone, list, checkText, checkedAtStart))
            {
                // Only a Control owner resolves to a form; any other IWin32Window, or a hidden
                // owner form, falls back to the active form.
                var parent = (owner as Control)?.FindForm();
                if (parent == null || !parent.Visible) parent = Form.ActiveForm;
                // If there is still no usable parent, the dialog opens without an owner.
                if (parent == null || parent.IsDisposed || !parent.Visible)
                {
                    // No visible owner: float centered on the screen, above everything else.
                    f.StartPosition = FormStartPosition.CenterScreen;
                    f.TopMost = true;
                    f.ShowDialog();
                }
                else
                {
                    f.StartPosition = FormStartPosition.Manual;
                    // Centres over the parent, then clamps into the screen's working area.
                    // Example: working area 0..1920, parent Left 1700 and Width 400, dialog Width
                    // 480: the centre gives 1660, Min with 1920 - 480 = 1440 gives 1440, and Max
                    // with 0 keeps it. Max is applied last, so a dialog wider than the screen
                    // keeps its left edge visible.
                    var b = parent.Bounds; var wa = Screen.FromControl(parent).WorkingArea;
                    f.Location = new Point(
                        Math.Max(wa.Left, Math.Min(wa.Right - f.Width, b.Left + (b.Width - f.Width) / 2)),
                        Math.Max(wa.Top, Math.Min(wa.Bottom - f.Height, b.Top + (b.Height - f.Height) / 2)));
                    f.ShowDialog(parent);
                }
                // With nothing in _result, the answer is the first cancel choice, otherwise the
                // last choice. The list is never empty here because of the OK default above.
                var r = f._result ?? list.FirstOrDefault(c => c.IsCancel) ?? list.Last();
                // Read inside the using block, before the form and its checkbox are disposed.
                return new DialogAnswer { Key = r.Key, Checked = f._chk != null && f._chk.Checked };
            }
        }

        /// <summary>The same question with its choices listed as arguments.</summary>
        public static DialogAnswer Ask(IWin32Window owner, string title, string heading, string message,
                                       DialogTone tone, params DialogChoice[] choices)
            => Ask(owner, title, heading, message, tone, (IEnumerable<DialogChoice>)choices);

        /// <summary>Asks for one line of text. Returns the trimmed text, or null when cancelled or empty.</summary>
        public static string AskText(IWin32Window owner, string title, string prompt, string current)
        {
            // A plain Form rather than a StageDialog: its buttons carry DialogResult directly, and
            // AcceptButton/CancelButton below give it Enter and Esc.
            using (var f = new Form
            {
                FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, BackColor = Back,
                StartPosition = FormStartPosition.CenterParent, KeyPreview = true, Text = title, AutoScaleMode = AutoScaleMode.None
            })
            {
                // Scales a 96-DPI design value by this form's DeviceDpi; at 144 DPI px(420) = 630.
                // AutoScaleMode is None, so WinForms does not scale the layout a second time.
                Func<int, int> px = v => (int)Math.Round(v * f.DeviceDpi / 96.0);
                f.ClientSize = new Size(px(420), px(170));

                var eyebrow = new Label
                {
                    Text = (title ?? "").ToUpperInvariant(), ForeColor = Theme.TextDim,
                    Font = new Font("Segoe UI", 8f, FontStyle.Bold), Location = new Point(px(20), px(16)), AutoSize = true
                };
                var ask = new Label
                {
                    Text = prompt, ForeColor = Cyan, Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                    Location = new Point(px(20), px(38)), AutoSize = true, UseMnemonic = false
                };
                var txt = new TextBox
                {
                    Text = current ?? "", Location = new Point(px(20), px(70)), Width = px(380),
                    BackColor = Color.FromArgb(30, 30, 36), ForeColor = Theme.TextBright,
                    BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 11f)
                };
                var ok = new Button
                {
                    Text = "OK", DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat, BackColor = Cyan,
                    ForeColor = Color.FromArgb(14, 36, 42), Font = new Font("Segoe UI", 9.75f, FontStyle.Bold),
                    Bounds = new Rectangle(px(208), px(118), px(92), px(34))
                };
                var cancel = new Button
                {
                    Text = "Cancel", DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(62, 62, 72), ForeColor = Theme.TextBright,
                    Font = new Font("Segoe UI", 9.75f, FontStyle.Bold),
                    Bounds = new Rectangle(px(308), px(118), px(92), px(34))
                };
                ok.FlatAppearance.BorderSize = 0;
                cancel.FlatAppearance.BorderSize = 0;

                // A long prompt wraps; push the rest down by the extra height.
                ask.MaximumSize = new Size(px(380), 0);
                // Extra height is the prompt's wrapped preferred height minus the 24 px allowed
                // for one line. Example at 96 DPI: a prompt measuring 60 px gives 36, so the text
                // box, both buttons and the client height all move or grow by 36.
                int extra = ask.GetPreferredSize(new Size(px(380), 0)).Height - px(24);
                if (extra > 0)
                {
                    txt.Top += extra;
                    ok.Top += extra;
                    cancel.Top += extra;
                    f.ClientSize = new Size(f.ClientSize.Width, f.ClientSize.Height + extra);
                }
                f.Controls.AddRange(new Control[] { eyebrow, ask, txt, ok, cancel });
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                // The form has no frame, so this draws the cyan top bar and the edge by hand; this
                // dialog has no tone.
                f.Paint += (s, e) =>
                {
                    using (var bar = new SolidBrush(Cyan))
                    using (var edge = new Pen(Edge))
                    {
                        e.Graphics.FillRectangle(bar, 0, 0, f.Width, px(4));
                        e.Graphics.DrawRectangle(edge, 0, 0, f.Width - 1, f.Height - 1);
                    }
                };
                // Focus and select-all after Shown, so typing replaces the current value at once.
                f.Shown += (s, e) => { txt.Focus(); txt.SelectAll(); };

                var parent = (owner as Control)?.FindForm();
                // Unlike Ask, a null parent stays null and the dialog opens without an owner.
                if (parent != null && !parent.Visible) parent = Form.ActiveForm;
                // Any result but OK, including Esc through the cancel button, returns null.
                if ((parent != null ? f.ShowDialog(parent) : f.ShowDialog()) != DialogResult.OK) return null;
                var text = txt.Text.Trim();
                // Whitespace-only input also counts as empty after Trim.
                return text.Length == 0 ? null : text;
            }
        }

        /// <summary>
        /// Lays everything out in one pass: each section adds its controls at y and advances it,
        /// and the final y becomes the client height. Nothing is laid out again later, so sizes
        /// follow the DPI seen at construction.
        /// </summary>
        private StageDialog(string title, string heading, string message, DialogTone tone,
                            List<DialogChoice> choices, string checkText, bool checkedAtStart)
        {
            _choices = choices;
            // Tone only changes the accent bar painted in OnPaint; the heading and the buttons
            // keep their own colours.
            _accent = tone switch { DialogTone.Warning => Color.FromArgb(235, 175, 50),
                                    DialogTone.Danger => Color.FromArgb(230, 70, 70), _ => Cyan };
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            KeyPreview = true;
            BackColor = Back;
            ForeColor = Theme.TextBright;
            Font = new Font("Segoe UI", 9.75f);
            // Layout is scaled by hand through px, so automatic scaling is off to avoid scaling
            // twice.
            AutoScaleMode = AutoScaleMode.None;
            // A blank title falls back to "VellaVia", so the eyebrow always has text.
            Text = string.IsNullOrWhiteSpace(title) ? "VellaVia" : title;
            if (Program.AppIcon != null) Icon = Program.AppIcon;
            DoubleBuffered = true;

            var dpi = DeviceDpi / 96.0; Func<int, int> px = v => (int)Math.Round(v * dpi);
            // Any choice with a Detail widens the dialog from 480 to 560 design pixels to make
            // room for consequence text.
            var hasDetail = choices.Any(c => !string.IsNullOrEmpty(c.Detail));
            int w = px(hasDetail ? 560 : 480);
            // inner is the usable width; at 96 DPI without details it is 480 - 44 = 436.
            int pad = px(22), inner = w - 2 * pad;
            int y = px(16);
            var boldFont = new Font("Segoe UI", 9.75f, FontStyle.Bold);

            // Eyebrow: small caps, quiet — it names the dialog so the body can stay human.
            var eyebrow = new Label
            {
                Text = Text.ToUpperInvariant(), ForeColor = Theme.TextDim, AutoSize = false, UseMnemonic = false,
                Font = new Font("Segoe UI", 8f, FontStyle.Bold), Location = new Point(pad, y), Size = new Size(inner, px(18))
            };
            // Labels take drag hooks too, because on this frameless form they cover most of the
            // surface that could start a move.
            Controls.Add(eyebrow); HookDrag(eyebrow); y += px(24);

            var headingFont = new Font("Segoe UI", 12f, FontStyle.Bold);
            if (!string.IsNullOrWhiteSpace(heading))
            {
                // Measured with word wrap at the inner width, so a long heading gets a label tall
                // enough for every line, plus 2 px slack.
                int hh = TextRenderer.MeasureText(heading, headingFont, new Size(inner, int.MaxValue), TextFormatFlags.WordBreak).Height;
                var hd = new Label
                {
                    Text = heading, ForeColor = Cyan, Font = headingFont, AutoSize = false, UseMnemonic = false,
                    Location = new Point(pad, y), Size = new Size(inner, hh + px(2))
                };
                Controls.Add(hd); HookDrag(hd); y += hh + px(10);
            }
            if (!string.IsNullOrWhiteSpace(message))
            {
                // The body is plain running copy — no monospace, no debug-window look.
                int mh = TextRenderer.MeasureText(message, Font, new Size(inner, int.MaxValue), TextFormatFlags.WordBreak).Height;
                var body = new Label
                {
                    Text = message, ForeColor = Theme.TextBright, AutoSize = false, UseMnemonic = false,
                    Location = new Point(pad, y), Size = new Size(inner, mh + px(2))
                };
                Controls.Add(body); HookDrag(body); y += mh + px(14);
            }
            y += px(4);

            // Detail choices become full-width buttons: the consequence sits under the
            // option it belongs to.
            Button defBtn = null;
            if (hasDetail)
            {
                // Detail choices get one full-width row each, in the given order. Text is cleared
                // so the button draws no caption of its own, and PaintLink draws the key and the
                // detail instead.
                foreach (var c in choices.Where(x => !string.IsNullOrEmpty(x.Detail)))
                {
                    // The button height is 40 px for the key row and padding, plus the detail's
                    // wrapped height, measured at the same width PaintLink draws it in (inner
                    // minus 28).
                    int dh = TextRenderer.MeasureText(c.Detail, Font, new Size(inner - px(28), int.MaxValue), TextFormatFlags.WordBreak).Height;
                    var b = MakeButton(c, new Rectangle(pad, y, inner, px(40) + dh), px);
                    var chC = c;
                    b.Text = ""; b.Paint += (s, e) => PaintLink((Button)s, chC, e, px);
                    // If several choices are marked default, the last one laid out wins, and row
                    // buttons come after detail buttons.
                    if (c.IsDefault) defBtn = b;
                    y += b.Height + px(8);
                }
                y += px(4);
            }
            if (!string.IsNullOrEmpty(checkText))
            {
                _chk = new CheckBox { Text = checkText, Checked = checkedAtStart, ForeColor = Theme.TextBright,
                    AutoSize = true, Location = new Point(pad, y), FlatStyle = FlatStyle.Flat, UseMnemonic = false };
                Controls.Add(_chk); y += px(30);
            }
            // The remaining choices live in one right-aligned row, sized by measuring their text.
            // If they don't fit, every button gets an even share of the row.
            var actions = choices.Where(x => string.IsNullOrEmpty(x.Detail)).ToList();
            if (actions.Count > 0)
            {
                y += px(4);
                int rowH = px(36);
                const int minW = 92;
                // Each width is the text width plus 32 px, never below 92. Example at 96 DPI:
                // texts of 40, 70 and 150 px give 92, 102 and 182, so the total is 376 + 20 = 396.
                // That fits in 436, and x starts at 22 + 436 - 396 = 62.
                var widths = actions.Select(c => Math.Max(px(minW),
                    TextRenderer.MeasureText(c.Text, boldFont).Width + px(32))).ToList();
                int total = widths.Sum() + px(10) * (actions.Count - 1);
                // Example: five buttons in 436 px get (436 - 40) / 5 = 79 each, below the usual 92
                // minimum.
                if (total > inner) { int share = (inner - px(10) * (actions.Count - 1)) / actions.Count; widths = actions.Select(_ => share).ToList(); total = inner; }
                int x = pad + inner - total;                                    // right-aligned
                for (int i = 0; i < actions.Count; i++)
                {
                    var b = MakeButton(actions[i], new Rectangle(x, y, widths[i], rowH), px);
                    if (actions[i].IsDefault) defBtn = b;
                    x += widths[i] + px(10);
                }
                y += rowH;
            }
            y += px(20);
            ClientSize = new Size(w, y);
            // With no default choice, the first Button added becomes the accept button: the first
            // detail button if any, otherwise the first row button.
            if (defBtn == null) defBtn = Controls.OfType<Button>().FirstOrDefault();
            if (defBtn != null) { AcceptButton = defBtn; ActiveControl = defBtn; }   // focus = Tab start point
            // The form itself also drags, so the gaps between controls can move it.
            HookDrag(this);
        }

        /// <summary>A flat button for one choice.</summary>
        private Button MakeButton(DialogChoice c, Rectangle bounds, Func<int, int> px)
        {
            Color back, fore;
            // Unknown styles fall to the neutral grey of the default branch.
            switch (c.Style)
            {
                case ChoiceStyle.Primary: back = Cyan; fore = Color.FromArgb(14, 36, 42); break;
                case ChoiceStyle.Go: back = Color.FromArgb(32, 150, 72); fore = Color.White; break;
                case ChoiceStyle.Danger: back = Color.FromArgb(190, 50, 50); fore = Color.White; break;
                case ChoiceStyle.Cancel: back = Color.FromArgb(62, 62, 72); fore = Theme.TextBright; break;
                default: back = Color.FromArgb(76, 76, 90); fore = Theme.TextBright; break;
            }
            // Detail buttons get their focus ring from PaintLink, so the Paint handler below skips
            // them to avoid drawing it twice.
            Func<bool> linked = () => !string.IsNullOrEmpty(c.Detail);
            // A consequence button's key label and wrapped consequence text are painted over it in PaintLink.
            var b = new Button { Text = c.Text, Bounds = bounds, FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = fore,
                Font = new Font("Segoe UI", 9.75f, FontStyle.Bold), UseVisualStyleBackColor = false, Cursor = Cursors.Hand, UseMnemonic = false,
                Tag = c };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = ControlPaint.Light(back, 0.15f);
            b.FlatAppearance.MouseDownBackColor = ControlPaint.Light(back, 0.35f);
            b.GotFocus += (s, e) => b.Invalidate();       // focus ring for Tab navigation
            b.LostFocus += (s, e) => b.Invalidate();
            b.Paint += (s, e) =>
            {
                if (b.Focused && !linked())
                    using (var pen = new Pen(Color.White, px(2)))
                        e.Graphics.DrawRectangle(pen, px(1), px(1), b.Width - px(3), b.Height - px(3));
            };
            // OnClick runs first, and its exception is logged and swallowed, so a failing action
            // still lets the dialog close with this choice.
            b.Click += (s, e) => { try { c.OnClick?.Invoke(); } catch (Exception ex) { Log.Warn("A dialog button's action failed.", ex); }
                if (c.KeepOpen) return;                   // test playback etc. must not end the dialog
                // A click always sets DialogResult OK, even for a cancel choice; Ask reads only
                // _result.
                _result = c; DialogResult = DialogResult.OK; Close(); };
            Controls.Add(b);
            return b;
        }

        /// <summary>A detail button: the key label in strong type on the first row, its
        /// consequence in secondary type below.</summary>
        private void PaintLink(Button b, DialogChoice c, PaintEventArgs e, Func<int, int> px)
        {
            // Fills the whole client area over the flat button's own background, so the hover
            // shade is recomputed from the cursor position at paint time.
            using (var bg = new SolidBrush(b.ClientRectangle.Contains(b.PointToClient(Cursor.Position))
                       ? ControlPaint.Light(b.BackColor, 0.15f) : b.BackColor))
                e.Graphics.FillRectangle(bg, b.ClientRectangle);
            // The key label is one line clipped with an ellipsis; NoPrefix keeps an ampersand
            // literal.
            using (var keyFont = new Font("Segoe UI", 10.5f, FontStyle.Bold))
                TextRenderer.DrawText(e.Graphics, "➜  " + c.Text, keyFont,
                    new Rectangle(px(14), px(8), b.Width - px(28), px(24)), b.ForeColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            // The detail starts 34 px down, below the key row, and fills the rest of the height
            // measured in the constructor.
            TextRenderer.DrawText(e.Graphics, c.Detail, Font,
                new Rectangle(px(14), px(34), b.Width - px(28), b.Height - px(36)),
                Color.FromArgb(215, 215, 222), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            if (b.Focused)
                using (var pen = new Pen(Color.White, px(2)))
                    e.Graphics.DrawRectangle(pen, px(1), px(1), b.Width - px(3), b.Height - px(3));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var dpi = DeviceDpi / 96.0;
            // The bar is 4 px at 96 DPI and scales with DPI, but never falls below 3 px; at 150%
            // it is 6.
            using (var bar = new SolidBrush(_accent)) e.Graphics.FillRectangle(bar, 0, 0, Width, (int)Math.Round(Math.Max(3, 4 * dpi)));
            using (var edge = new Pen(Edge)) e.Graphics.DrawRectangle(edge, 0, 0, Width - 1, Height - 1);
        }

        protected override CreateParams CreateParams
        {
            get { var cp = base.CreateParams; cp.ClassStyle |= 0x20000; return cp; }   // CS_DROPSHADOW
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Esc is caught before any control sees it. With no cancel choice it is swallowed and
            // the dialog stays open.
            if (keyData == Keys.Escape)
            {
                var cancel = _choices.FirstOrDefault(x => x.IsCancel);
                if (cancel != null) { _result = cancel; DialogResult = DialogResult.Cancel; Close(); }
                return true;
            }
            // Y / N pick the "yes" / "no" choice. Typing into a text box passes through.
            if ((keyData == Keys.Y || keyData == Keys.N) && !(ActiveControl is TextBoxBase))
            {
                // Only bare Y or N match, so Shift+Y and other modified keys fall through to base
                // handling.
                string want = keyData == Keys.Y ? "yes" : "no";
                // Keys match without regard to case. If no choice has the key, or it is KeepOpen,
                // the press goes on to normal handling.
                var c = _choices.FirstOrDefault(x => string.Equals(x.Key, want, StringComparison.OrdinalIgnoreCase));
                if (c != null && !c.KeepOpen)
                {
                    _result = c;
                    // A cancel choice picked by key reports Cancel, matching Esc.
                    DialogResult = c.IsCancel ? DialogResult.Cancel : DialogResult.OK;
                    Close(); return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void HookDrag(Control c)
        {
            // Saves the cursor's offset from the form's top-left. Example: form at (300,200) and a
            // press at screen (350,210) give (50,10), so moving the cursor to (400,260) places the
            // form at (350,250).
            c.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) _drag = new Point(Cursor.Position.X - Left, Cursor.Position.Y - Top); };
            c.MouseMove += (s, e) => { if (_drag.HasValue && e.Button == MouseButtons.Left) Location = new Point(Cursor.Position.X - _drag.Value.X, Cursor.Position.Y - _drag.Value.Y); };
            // Releasing any mouse button ends the drag.
            c.MouseUp += (s, e) => _drag = null;
        }
    }
}
