/*
 * Edits one show-control keyframe of kind osc, midi or dmx, starting either blank or from an
 * existing CueSend or CueDmx payload. The constructor builds the controls, fills the library and
 * target dropdowns, applies the incoming payload, and lays out only the rows that fit the kind.
 * Edits re-run Check, which builds a candidate payload and shows its Problem text. Test and OK
 * both do nothing while Check reports a problem. OK stores ResultSend or ResultDmx, can save the
 * payload to the library, and sets Result before closing; a window closed any other way leaves
 * Result null or "delete".
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;

namespace VellaVia.Mac.UI
{
    /// <summary>A keyframe's editor (Add / Edit). One form, three kinds — at,
    /// library, target, message; a DMX message is channels, level, fade.</summary>
    public sealed class ShowControlKeyWindow : Window
    {
        /// <summary>"ok", "delete", or null (cancelled).</summary>
        public string? Result { get; private set; }
        /// <summary>The keyframe's payload for "osc" and "midi".</summary>
        public CueSend? ResultSend { get; private set; }
        /// <summary>The keyframe's payload for "dmx".</summary>
        public CueDmx? ResultDmx { get; private set; }

        /// <summary>
        /// These two brushes colour the status line for both Check and Test: green for ready or
        /// sent, red for a problem.
        /// </summary>
        private static readonly IBrush Good = new SolidColorBrush(Color.FromRgb(120, 220, 150));
        private static readonly IBrush Bad  = new SolidColorBrush(Color.FromRgb(255, 120, 120));
        /// <summary>
        /// This placeholder is display-only: SelectTarget maps a blank MIDI target to it, and
        /// BuildSend turns it back into an empty target.
        /// </summary>
        private const string MidiDefault = "(default output)";

        /// <summary>
        /// _kind is normalised in the constructor, so the rest of the class only ever tests "osc",
        /// "midi" or "dmx".
        /// </summary>
        private readonly string _kind;
        private readonly Func<CueSend, string>? _testSend;
        private readonly Func<CueDmx, string>? _testDmx;

        private readonly NumericUpDown _at;
        private readonly CheckBox _enabled;
        private readonly ComboBox _library;
        private readonly ComboBox _target;
        private readonly TextBox _message;
        private readonly TextBox _channels;
        private readonly NumericUpDown _level, _fade;
        private readonly TextBox _saveAs;
        private readonly TextBlock _problem;
        /// <summary>
        /// After the dropdown's first placeholder entry, items appear in the same order as
        /// _offered, so dropdown index i maps to _offered[i - 1].
        /// </summary>
        private List<ShowControlLibraryItem> _offered = new List<ShowControlLibraryItem>();

        public ShowControlKeyWindow(string kind, double atSec, double maxSec,
            CueSend? send, CueDmx? dmx,
            Func<CueSend, string> testSend, Func<CueDmx, string> testDmx,
            bool editing)
        {
            // Any kind other than "midi" or "dmx" is treated as OSC; for example, "artnet" becomes
            // "osc".
            _kind = kind == "midi" || kind == "dmx" ? kind : "osc";
            _testSend = testSend;
            _testDmx = testDmx;

            string title = ShowControlMark.KindTitle(_kind);
            Title = (editing ? "Edit " : "Add ") + title + " keyframe";
            Width = 520;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Background = UiTheme.PanelBack;
            Styles.Add(UiTheme.Compact());

            // The maximum is at least 0.001, so a zero or negative maxSec still gives a range
            // above the minimum.
            _at = new NumericUpDown
            {
                Minimum = 0, Maximum = (decimal)Math.Max(0.001, maxSec),
                Increment = 0.1m, FormatString = "0.0##", Width = 170,
                ClipValueToMinMax = true
            };
            // The start time is clamped into the range and rounded to 3 decimals. For example,
            // atSec 12.5 with maxSec 10 becomes 10, atSec -2 becomes 0, and 3.14159 becomes 3.142.
            _at.Value = (decimal)Math.Round(Math.Max(0, Math.Min(Math.Max(0.001, maxSec), atSec)), 3);

            _enabled = new CheckBox { Content = "On", IsChecked = true, Foreground = UiTheme.TextBright };
            _library = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            _target = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            _message = new TextBox();
            _channels = new TextBox { Watermark = "1-4, 10" };
            _level = new NumericUpDown { Minimum = 0, Maximum = 255, Increment = 1,
                FormatString = "0", Value = 255, Width = 120, ClipValueToMinMax = true };
            _fade = new NumericUpDown { Minimum = 0, Maximum = 3600, Increment = 0.5m,
                FormatString = "0.0#", Value = 0, Width = 120, ClipValueToMinMax = true };
            _saveAs = new TextBox { Watermark = "(leave empty to not save)" };
            _problem = new TextBlock { FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

            _offered = ShowControlLibrary.Offer(_kind);
            // Index 0 is always a placeholder, which is why the handler below subtracts one and
            // ignores it. The dropdown stays disabled when the library offers nothing for this
            // kind.
            _library.Items.Add(_offered.Count == 0 ? "(nothing in the library yet)" : "(type it in below, or pick one)");
            foreach (var it in _offered) _library.Items.Add(it.Caption());
            _library.SelectedIndex = 0;
            _library.IsEnabled = _offered.Count > 0;
            // Picking a library entry copies it into the form. A DMX item's Message fills the
            // channel list, with level and fade clamped to the control ranges. OSC and MIDI items
            // fill the message and target.
            _library.SelectionChanged += (s, e) =>
            {
                int i = _library.SelectedIndex - 1;
                if (i < 0 || i >= _offered.Count) return;
                var it = _offered[i];
                if (_kind == "dmx")
                {
                    _channels.Text = it.Message;
                    _level.Value = Math.Max(0, Math.Min(255, it.Level));
                    _fade.Value = (decimal)Math.Max(0, Math.Min(3600, it.FadeSec));
                }
                else
                {
                    _message.Text = it.Message;
                    SelectTarget(it.Target);
                }
                // Only saved items prefill the "Save as" box, so pressing OK then passes that same
                // name to the library save.
                if (it.Saved) _saveAs.Text = it.Name;
                Check();
            };

            // The targets: the MIDI outputs the Mac can name, or the OSC
            // destinations already set up in Settings. A DMX message has none.
            if (_kind == "midi")
            {
                _target.Items.Add(MidiDefault);
                foreach (string name in VellaVia.Mac.Platform.MacMidi.OutputNames()) _target.Items.Add(name);
            }
            else if (_kind == "osc")
            {
                var destinations = AppSettings.Current.OscDestinations ?? new List<OscDestination>();
                foreach (var d in destinations)
                    if (!string.IsNullOrWhiteSpace(d.Name))
                        _target.Items.Add(d.Name);
            }
            // Selecting the first target gives BuildSend a name straight away; for MIDI this is
            // the default-output placeholder.
            if (_target.Items.Count > 0) _target.SelectedIndex = 0;
            _message.Watermark = _kind == "midi" ? "note on 1 60 127" : "/eos/cue/1/5/fire";

            // The incoming payload is applied after the dropdowns are filled, so SelectTarget can
            // find its target or append it. Its Enabled flag overrides the checkbox's default of
            // checked.
            if (send != null)
            {
                _enabled.IsChecked = send.Enabled;
                _message.Text = send.Message ?? "";
                SelectTarget(send.Target);
            }
            if (dmx != null)
            {
                _enabled.IsChecked = dmx.Enabled;
                _channels.Text = dmx.Channels ?? "";
                _level.Value = Math.Max(0, Math.Min(255, dmx.Level));
                _fade.Value = (decimal)Math.Max(0, Math.Min(3600, dmx.FadeSec));
            }

            var form = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowSpacing = 8, ColumnSpacing = 12 };
            int row = 0;
            // Each call appends an auto-height grid row, with the label in column 0 and the
            // control in column 1, and advances the captured row counter.
            void Row(string label, Control c)
            {
                form.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var l = new TextBlock { Text = label, Foreground = UiTheme.TextDim, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetRow(l, row); Grid.SetRow(c, row); Grid.SetColumn(c, 1);
                form.Children.Add(l); form.Children.Add(c);
                row++;
            }
            var atRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            atRow.Children.Add(_at);
            atRow.Children.Add(new TextBlock { Text = "s", Foreground = UiTheme.TextDim, VerticalAlignment = VerticalAlignment.Center });
            atRow.Children.Add(_enabled);
            Row("At", atRow);
            Row("Library", _library);
            // Only the current kind's fields are laid out. The other controls still exist, but
            // Check and the Build methods read only the ones for this kind.
            if (_kind == "dmx")
            {
                Row("Channels", _channels);
                Row("Level (0–255)", _level);
                Row("Fade (s)", _fade);
            }
            else
            {
                Row(_kind == "midi" ? "MIDI output" : "Send to", _target);
                Row("Message", _message);
            }
            Row("Save in library as", _saveAs);

            // Check re-runs on these four changes only. Edits to At, Enabled and Fade don't
            // trigger it, but OK and Test both call Check before acting.
            _message.TextChanged += (s, e) => Check();
            _channels.TextChanged += (s, e) => Check();
            _level.ValueChanged += (s, e) => Check();
            _target.SelectionChanged += (s, e) => Check();

            // IsDefault and IsCancel bind Enter to OK and Escape to Cancel. Cancel closes without
            // setting Result, so Result stays null.
            var ok = new Button { Content = "OK", Background = UiTheme.OkGreen, Foreground = Brushes.White, MinWidth = 86, IsDefault = true };
            ok.Click += (s, e) => Ok();
            var cancel = new Button { Content = "Cancel", Background = UiTheme.ControlBack, Foreground = Brushes.White, MinWidth = 86, IsCancel = true };
            cancel.Click += (s, e) => Close();
            var test = new Button { Content = "Test", Background = UiTheme.ControlBack, Foreground = Brushes.White, MinWidth = 86 };
            test.Click += (s, e) => Test();

            var actions = new DockPanel { LastChildFill = false };
            if (editing)
            {
                var delete = new Button { Content = "Delete", Background = UiTheme.StopRed, Foreground = Brushes.White, MinWidth = 86 };
                // Delete sets Result without building a payload, so ResultSend and ResultDmx stay
                // null.
                delete.Click += (s, e) => { Result = "delete"; Close(); };
                DockPanel.SetDock(delete, Dock.Left);
                actions.Children.Add(delete);
            }
            var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            right.Children.Add(test);
            right.Children.Add(ok);
            right.Children.Add(cancel);
            DockPanel.SetDock(right, Dock.Right);
            actions.Children.Add(right);

            Content = new StackPanel
            {
                Margin = new Thickness(18), Spacing = 12,
                Children = { form, _problem, actions }
            };

            // Once the window opens, focus goes to the field the user most likely types in first.
            Opened += (s, e) =>
            {
                if (_kind == "dmx") _channels.Focus();
                else _message.Focus();
            };
            // This initial Check makes the status line show the form's state as soon as the window
            // opens.
            Check();
        }

        /// <summary>Put the keyframe's target into the dropdown, named or not — a
        /// send that no longer exists shows by its name rather than being lost.</summary>
        private void SelectTarget(string? target)
        {
            // For MIDI, a blank target maps to the default-output placeholder. A named output that
            // isn't listed is appended, so a missing device still shows by name. For OSC, a blank
            // target leaves the current selection, which is the first destination. DMX has no
            // targets.
            if (_kind == "midi")
            {
                string name = string.IsNullOrWhiteSpace(target) ? MidiDefault : target!;
                if (!_target.Items.Contains(name)) _target.Items.Add(name);
                _target.SelectedItem = name;
            }
            else if (_kind == "osc" && !string.IsNullOrWhiteSpace(target))
            {
                if (!_target.Items.Contains(target)) _target.Items.Add(target);
                _target.SelectedItem = target;
            }
        }

        private CueSend BuildSend()
        {
            // If nothing is selected, the name is empty. For example, a MIDI keyframe showing
            // "(default output)" gets Target "", while any other name is stored as shown.
            string name = _target.SelectedItem as string ?? "";
            string target = _kind == "midi" && name == MidiDefault ? "" : name;
            return new CueSend
            {
                Enabled = _enabled.IsChecked ?? false,
                Kind = _kind,
                Target = target,
                Message = (_message.Text ?? "").Trim(),
                AtSec = (double)(_at.Value ?? 0)
            };
        }

        /// <summary>
        /// If a control is empty, the level falls back to 255, and the fade and start time fall
        /// back to 0.
        /// </summary>
        private CueDmx BuildDmx() => new CueDmx
        {
            Enabled = _enabled.IsChecked ?? false,
            Channels = (_channels.Text ?? "").Trim(),
            Level = (int)(_level.Value ?? 255),
            FadeSec = (double)(_fade.Value ?? 0),
            AtSec = (double)(_at.Value ?? 0)
        };

        /// <summary>The inline reason or empty; colours the line above the buttons.</summary>
        private string Check()
        {
            // DMX is validated by CueDmx.Problem. OSC with no destinations at all reports that one
            // is needed before any payload is built. Everything else uses CueSend.Problem. A null
            // problem counts as none, and the returned text lets Test and OK gate on it.
            string p = _kind == "dmx" ? BuildDmx().Problem()
                : _kind == "osc" && _target.Items.Count == 0
                    ? "add an OSC destination first (Settings → Show control)"
                    : BuildSend().Problem();
            p = p ?? "";
            _problem.Text = p.Length == 0 ? "✓ Ready" : "✗ " + p;
            _problem.Foreground = p.Length == 0 ? Good : Bad;
            return p;
        }

        private void Test()
        {
            // An empty string from a test delegate means success, and a null return also counts as
            // success. If no delegate was given, a fixed message is shown instead of sending.
            if (Check().Length > 0) return;
            string r = _kind == "dmx"
                ? (_testDmx != null ? _testDmx(BuildDmx()) ?? "" : "The main window isn't open.")
                : (_testSend != null ? _testSend(BuildSend()) ?? "" : "The main window isn't open.");
            // The test result replaces the status line until the next change re-runs Check.
            _problem.Text = r.Length == 0 ? "✓ Sent" : "✗ " + r;
            _problem.Foreground = r.Length == 0 ? Good : Bad;
        }

        private void Ok()
        {
            if (Check().Length > 0) return;
            // Only the payload matching the kind is set; the other result stays null.
            if (_kind == "dmx") ResultDmx = BuildDmx();
            else ResultSend = BuildSend();
            string name = (_saveAs.Text ?? "").Trim();
            // The payload is saved to the library only when the trimmed name is non-empty. The
            // entry is made from the payload just built, and then AppSettings.Current is saved.
            if (name.Length > 0)
            {
                if (_kind == "dmx") ShowControlLibrary.Save(ShowControlLibraryItem.From(ResultDmx), name);
                else ShowControlLibrary.Save(ShowControlLibraryItem.From(ResultSend), name);
                AppSettings.Current.Save();
            }
            // Result is set only after every step above succeeds, just before closing.
            Result = "ok";
            Close();
        }
    }
}
