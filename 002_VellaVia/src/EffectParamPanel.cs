/*
 * Builds and runs an editor for the parameters of one effect. ShowEffect disposes the previous
 * controls and lays out one row per parameter, in one column or two. It then calls RefreshValues,
 * which pulls each value through the parameter's Getter. Sliders work on a 0–1000 scale that
 * ToSlider and FromSlider map to the parameter's range, either linearly or logarithmically. Edits
 * made by the operator go out through the parameter's Setter and raise ValueChanged. The _syncing
 * flag stops the panel's own control updates from being taken for operator edits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace VellaVia
{
    /// <summary>
    /// Parameter editor for the selected effect: one label + slider + value readout per
    /// parameter, built fresh when the selection changes. Double-clicking a value readout
    /// lets the operator type an exact number.
    /// </summary>
    public class EffectParamPanel : System.Windows.Forms.Panel
    {
        /// <summary>
        /// Each row has either a Slider or a Toggle, never both, plus a ValueLabel. Every control
        /// in the row stores the row in its Tag so the handlers can find it.
        /// </summary>
        private class ParamRow
        {
            public EffectParameter Param;
            public TrackBar Slider;
            public CheckBox Toggle;
            public Label ValueLabel;
        }

        private readonly List<ParamRow> _rows = new List<ParamRow>();
        /// <summary>
        /// True while RefreshValues writes the controls, so the change events those writes raise
        /// are not sent back to the Setter.
        /// </summary>
        private bool _syncing;

        public event EventHandler ValueChanged;

        public EffectParamPanel()
        {
            this.DoubleBuffered = true;
            this.BackColor = Color.FromArgb(34, 34, 40);
        }

        public void ShowEffect(EffectSettings effect)
        {
            this.SuspendLayout();
            try
            {
                // The list is copied first because removing controls changes the collection being
                // walked. Each control is disposed so its handle and event hookups are released.
                foreach (var c in this.Controls.Cast<Control>().ToList()) { this.Controls.Remove(c); c.Dispose(); }
                _rows.Clear();
                if (effect == null) return;

                var ps = effect.Parameters;
                // Two columns for effects with many knobs (e.g. 10-band EQ).
                int columns = ps.Count > 9 ? 2 : 1;
                // Splits the parameters into columns. For example, 10 parameters give 2 columns of
                // 5, while 9 give a single column of 9.
                int perCol = (int)Math.Round(Math.Ceiling(ps.Count / (double)columns));
                // Splits the width between the columns, leaving an 8-unit gutter between them. At
                // 96 DPI, a 400-pixel panel with 2 columns gives columns of 196.
                int colWidth = (this.ClientSize.Width - LogicalToDeviceUnits(8) * (columns - 1)) / columns;
                // Row height divides the panel height among the rows of a column, kept between 20
                // and 34 logical units. For example, a height of 150 with 5 rows per column gives
                // 30.
                int rowH = Math.Min(LogicalToDeviceUnits(34), Math.Max(LogicalToDeviceUnits(20), this.ClientSize.Height / Math.Max(1, perCol)));
                int labelW = LogicalToDeviceUnits(columns == 2 ? 84 : 110);
                int valueW = LogicalToDeviceUnits(64);

                for (int i = 0; i < ps.Count; i++)
                {
                    var p = ps[i];
                    // Parameters fill the first column top to bottom before moving to the next.
                    // With perCol = 5, i = 7 goes to column 1, row 2.
                    int x0 = (i / perCol) * (colWidth + LogicalToDeviceUnits(8));
                    int y = (i % perCol) * rowH;
                    var row = new ParamRow { Param = p };

                    var lbl = new Label { Text = p.Label, AutoEllipsis = true, ForeColor = Theme.TextBright, Bounds = new Rectangle(x0, y, labelW, rowH), TextAlign = ContentAlignment.MiddleLeft };
                    this.Controls.Add(lbl);

                    if (p.IsToggle)
                    {
                        row.Toggle = new CheckBox { Text = "", Bounds = new Rectangle(x0 + labelW, y, LogicalToDeviceUnits(24), rowH), Tag = row };
                        row.Toggle.CheckedChanged += Toggle_CheckedChanged;
                        this.Controls.Add(row.Toggle);
                    }
                    else
                    {
                        // A 0–1000 range gives the slider fine steps whatever the parameter's real
                        // range. The slider is centred vertically in its row and is at least 40
                        // units wide.
                        row.Slider = new TrackBar
                        {
                            AutoSize = false,
                            Minimum = 0,
                            Maximum = 1000,
                            TickStyle = TickStyle.None,
                            SmallChange = 5,
                            LargeChange = 50,
                            TabStop = false,
                            Tag = row,
                            Bounds = new Rectangle(x0 + labelW, y + (rowH - LogicalToDeviceUnits(24)) / 2, Math.Max(LogicalToDeviceUnits(40), colWidth - labelW - valueW), LogicalToDeviceUnits(24))
                        };
                        row.Slider.ValueChanged += Slider_ValueChanged;
                        row.Slider.MouseUp += Slider_MouseUp;   // right-click resets to default
                        this.Controls.Add(row.Slider);
                    }

                    row.ValueLabel = new Label
                    {
                        ForeColor = Theme.Playhead,
                        Cursor = Cursors.Hand,
                        Tag = row,
                        UseMnemonic = false,
                        Bounds = new Rectangle(x0 + colWidth - valueW, y, valueW, rowH),
                        TextAlign = ContentAlignment.MiddleRight
                    };
                    row.ValueLabel.DoubleClick += ValueLabel_DoubleClick;
                    this.Controls.Add(row.ValueLabel);

                    _rows.Add(row);
                }
            }
            finally { this.ResumeLayout(); }
            // Filled in after layout resumes. This runs under _syncing, so setting the initial
            // positions does not write anything back.
            RefreshValues();
        }

        /// <summary>Re-read the effect's parameters (e.g. after its own dialog closed).</summary>
        public void RefreshValues()
        {
            _syncing = true;
            try
            {
                foreach (var row in _rows)
                {
                    double v = row.Param.Getter();
                    // A toggle counts as on at 0.5 or above.
                    if (row.Toggle != null) row.Toggle.Checked = v >= 0.5;
                    else row.Slider.Value = ToSlider(row.Param, v);
                    row.ValueLabel.Text = row.Param.Format(v);
                }
            }
            finally { _syncing = false; }
        }

        private static int ToSlider(EffectParameter p, double v)
        {
            double f;
            // The log mapping is used only when Min is positive. For example, with Min 20, Max
            // 20000 and a value of 632, log(31.6)/log(1000) ≈ 0.5, giving 500. Otherwise the value
            // maps linearly: 2.5 in 0–10 gives 250. A range of zero is replaced by 1e-9 so the
            // division still works.
            if (p.IsLog && p.Min > 0)
                f = Math.Log(Math.Max(p.Min, v) / p.Min) / Math.Log(p.Max / p.Min);
            else
                f = (v - p.Min) / Math.Max(1e-9, (p.Max - p.Min));
            return (int)Math.Round(Math.Max(0, Math.Min(1, f)) * 1000);
        }

        private static double FromSlider(EffectParameter p, int s)
        {
            double f = s / 1000.0;
            // Inverts ToSlider, then rounds to the parameter's Decimals. For example, 500 on the
            // 20–20000 log scale is 20·√1000 ≈ 632.46, which becomes 632 when Decimals is 0.
            double v = (p.IsLog && p.Min > 0) ? p.Min * Math.Pow(p.Max / p.Min, f) : p.Min + (p.Max - p.Min) * f;
            double scale = Math.Pow(10, p.Decimals);
            return Math.Round(v * scale) / scale;
        }

        private void SetValue(ParamRow row, double v)
        {
            row.Param.Setter(v);
            // The Setter runs first, so the readout and the slider then show what the parameter
            // actually holds.
            RefreshValues();      // re-formats the readout and resyncs the slider
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Slider_ValueChanged(object sender, EventArgs e)
        {
            if (_syncing) return;
            var row = (ParamRow)((TrackBar)sender).Tag;
            // Write the value straight through without resyncing the slider.
            double v = FromSlider(row.Param, row.Slider.Value);
            row.Param.Setter(v);
            row.ValueLabel.Text = row.Param.Format(row.Param.Getter());
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        // Right-click a slider to return that parameter to its default.
        private void Slider_MouseUp(object sender, MouseEventArgs e)
        {
            // Only the right button resets the parameter to its default. Left-button drags are
            // handled by Slider_ValueChanged.
            if (e.Button != MouseButtons.Right) return;
            var row = (ParamRow)((TrackBar)sender).Tag;
            SetValue(row, row.Param.DefaultValue);
        }

        private void Toggle_CheckedChanged(object sender, EventArgs e)
        {
            if (_syncing) return;
            var row = (ParamRow)((CheckBox)sender).Tag;
            // A toggle writes exactly 1 or 0.
            SetValue(row, row.Toggle.Checked ? 1 : 0);
        }

        private void ValueLabel_DoubleClick(object sender, EventArgs e)
        {
            var row = (ParamRow)((Label)sender).Tag;
            // Toggles have no typed entry, so double-clicking their readout does nothing.
            if (row.Param.IsToggle) return;
            double cur = row.Param.Getter();
            string input = InputDialog.Show(
                $"{row.Param.Label} ({row.Param.Min:0.##} to {row.Param.Max:0.##}{(row.Param.Unit.Length > 0 ? " " + row.Param.Unit : "")}):",
                "Set value", cur.ToString(CultureInfo.CurrentCulture));
            double v;
            // The current culture is tried first, then the invariant culture, so "1.5" is accepted
            // in locales that use a comma as the decimal mark. Text that fails both leaves the
            // parameter unchanged. A parsed value is passed to SetValue as typed.
            if (!double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out v))
                if (!double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return;
            SetValue(row, v);
        }
    }
}
