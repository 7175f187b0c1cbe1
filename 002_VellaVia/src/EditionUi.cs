using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace VellaVia
{
    /// <summary>Shows locked features: the control is visible but greyed out with a lock notice.</summary>
    public static class EditionUi
    {
        private static readonly Color BannerBack = Color.FromArgb(62, 48, 22);
        private static readonly Color BannerText = Color.FromArgb(240, 190, 80);

        public static void ShowLocked(IWin32Window owner, string feature, Edition needed)
        {
            StageMessageBox.Show(owner, Features.LockedText(feature, needed),
                Licensing.EditionName(needed), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>Adds a lock banner to a tab page and disables what's on it.</summary>
        public static void LockTab(TabPage page, string feature, Edition needed)
        {
            // A page that already has a banner is left as it is. A second pass would otherwise
            // wrap the holder inside another holder.
            if (page.Controls.OfType<Control>().Any(c => IsBanner(c))) return;

            int bannerH = page.LogicalToDeviceUnits(36);

            // Move the existing controls into a holder panel below the banner.
            List<Control> moving = page.Controls.Cast<Control>().ToList();
            // The holder is at least as tall as the lowest moved control, so nothing is clipped.
            // Controls keep their coordinates inside the holder, so they all shift down by
            // bannerH, and AutoScroll reaches any overflow.
            int movingBottom = moving.Count == 0 ? 0 : moving.Max(c => c.Bottom);
            Panel holder = new Panel
            {
                Tag = "edition-holder",
                Location = new Point(0, bannerH),
                Size = new Size(page.ClientSize.Width, Math.Max(page.ClientSize.Height - bannerH, movingBottom)),
                BackColor = page.BackColor
            };
            // Layout is suspended while controls move, so the page lays out once at ResumeLayout
            // rather than on every move.
            page.SuspendLayout();
            foreach (Control c in moving)
            {
                page.Controls.Remove(c);
                holder.Controls.Add(c);
            }

            Label banner = new Label
            {
                Tag = "edition-banner",
                Text = "🔒  " + Features.LockedText(feature, needed),
                Location = new Point(0, 0),
                Size = new Size(page.ClientSize.Width, bannerH - page.LogicalToDeviceUnits(4)),
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top,
                BackColor = BannerBack,
                ForeColor = BannerText,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(page.LogicalToDeviceUnits(10), 0, 0, 0),
                UseMnemonic = false
            };

            // Inputs are disabled before the holder joins the page, so they never show enabled.
            LockInputs(holder);   // what's in it is shown, but greyed
            page.Controls.Add(holder);
            page.Controls.Add(banner);
            page.AutoScroll = true;
            page.ResumeLayout(true);
        }

        /// <summary>Disables the inputs in a control, descending into containers.</summary>
        public static void LockInputs(Control root)
        {
            foreach (Control c in root.Controls)
            {
                // Labels are left alone; containers are descended into, everything else is locked.
                if (c is Label) continue;
                // Only an exact Panel is descended into. A Panel subclass is locked as one control
                // by LockInput.
                if (c is GroupBox || c is TabControl || c is TabPage || c is SplitContainer || c is SplitterPanel
                    || c.GetType() == typeof(Panel) || c is FlowLayoutPanel || c is TableLayoutPanel) LockInputs(c);
                else LockInput(c);
            }
        }

        public static void LockInput(Control c)
        {
            if (c == null || c is Label) return;
            // A plain check box or radio button stops toggling and leaves the tab order
            // instead of being disabled.
            if (c is CheckBox cb && cb.Appearance == Appearance.Normal)
            {
                // A check box or radio button with Button appearance skips this path and is
                // disabled instead.
                cb.AutoCheck = false; cb.Cursor = Cursors.Default; cb.TabStop = false; return;
            }
            if (c is RadioButton rb && rb.Appearance == Appearance.Normal)
            {
                rb.AutoCheck = false; rb.Cursor = Cursors.Default; rb.TabStop = false; return;
            }

            c.Enabled = false;

            // Register only when newly locked, so handlers don't stack up on repeat calls.
            if (Locked.TryGetValue(c, out _)) return;
            Locked.Add(c, null);
            // Keep the control disabled if something re-enables it.
            c.EnabledChanged += (o, e) => { if (c.Enabled) c.Enabled = false; };
        }

        // Controls already locked.
        private static readonly ConditionalWeakTable<Control, object> Locked = new ConditionalWeakTable<Control, object>();

        // A banner is how a page is told apart as locked.
        public static bool IsBanner(Control c) { return c.Tag is string t && t == "edition-banner"; }

        /// <summary>Disables what's in a group and names the needed edition in its caption.</summary>
        public static void LockGroup(GroupBox group, Edition needed)
        {
            LockInputs(group);
            // The edition name drops its "VellaVia " prefix. The EndsWith check stops repeat calls
            // from appending the suffix twice.
            string suffix = "  —  " + Licensing.EditionName(needed).Replace("VellaVia ", "");
            if (!group.Text.EndsWith(suffix, StringComparison.Ordinal)) group.Text = group.Text + suffix;
        }
    }
}
