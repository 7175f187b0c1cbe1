/*
 * Shows a modal list of defaults choices for cues being imported. The first row stands for the
 * current Defaults page, and each remembered profile follows one row below its list index. When
 * the dialog closes, Picked tells a confirmed choice apart from a cancel, and Chosen is either the
 * selected profile or null for the Defaults page.
 */
namespace VellaVia.Mac.UI;

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

/// <summary>
/// Which Properties defaults a freshly imported cue should start with — one of the
/// remembered profiles, or the Settings → Defaults page as it stands. The profile
/// picked last time starts selected.
/// </summary>
public sealed class ImportProfileWindow : Window
{
	private readonly ListBox _list = new();
	private readonly List<DefaultsProfile> _profiles;

	public bool Picked { get; private set; }
	public DefaultsProfile? Chosen { get; private set; }

	public ImportProfileWindow(IList<DefaultsProfile> profiles, int fileCount, string lastName)
	{
		// The profiles are copied into a list so that FindIndex can be used and rows can be
		// indexed against it.
		_profiles = profiles.ToList();
		Title = "Import profile";
		Width = 500;
		Height = 380;
		CanResize = false;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		ShowInTaskbar = false;
		Background = UiTheme.PanelBack;
		Styles.Add(UiTheme.Compact());

		// Row 0 is the Defaults page, so every profile's row index is its list index plus one.
		_list.Items.Add(Item("Settings → Defaults (as they are)", "What's on the Defaults page now."));
		foreach (var p in _profiles) _list.Items.Add(Item(p.Name, p.Summary()));
		int last = _profiles.FindIndex(p => string.Equals(p.Name, lastName, StringComparison.CurrentCultureIgnoreCase));
		// Matching ignores case; if lastName matches the profile at index 2, row 3 is selected,
		// and with no match row 0 is selected.
		_list.SelectedIndex = last >= 0 ? last + 1 : 0;
		_list.DoubleTapped += (_, _) => Ok();

		var ok = new Button { Content = "OK", Background = UiTheme.OkGreen,
			Foreground = Brushes.White, MinWidth = 86, IsDefault = true };
		ok.Click += (_, _) => Ok();
		var cancel = new Button { Content = "Cancel", Background = UiTheme.ControlBack,
			Foreground = Brushes.White, MinWidth = 86, IsCancel = true };
		// Cancel, Escape or the title-bar close all leave Picked false and Chosen null.
		cancel.Click += (_, _) => Close();

		var buttons = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8,
			HorizontalAlignment = HorizontalAlignment.Right,
			Margin = new Thickness(0, 10, 0, 0),
		};
		buttons.Children.Add(ok);
		buttons.Children.Add(cancel);

		var prompt = new TextBlock
		{
			Text = $"Which defaults should the {(fileCount == 1 ? "new cue" : fileCount + " new cues")} start with?",
			Foreground = UiTheme.TextBright,
			Margin = new Thickness(0, 0, 0, 10),
			TextWrapping = TextWrapping.Wrap,
		};
		var root = new DockPanel { Margin = new Thickness(16) };
		DockPanel.SetDock(prompt, Dock.Top);
		DockPanel.SetDock(buttons, Dock.Bottom);
		root.Children.Add(prompt);
		root.Children.Add(buttons);
		// The list is added last so the DockPanel gives it all the space left between the prompt
		// and the buttons.
		root.Children.Add(_list);
		Content = root;
	}

	private static Control Item(string name, string detail)
	{
		var stack = new StackPanel { Spacing = 2, Margin = new Thickness(2, 4) };
		stack.Children.Add(new TextBlock { Text = name, FontWeight = FontWeight.SemiBold, Foreground = UiTheme.TextBright });
		stack.Children.Add(new TextBlock { Text = detail, FontSize = 12, Foreground = UiTheme.TextDim, TextTrimming = TextTrimming.CharacterEllipsis });
		return stack;
	}

	private void Ok()
	{
		int i = _list.SelectedIndex;
		// Row 0, or no selection at all (index -1), gives null, which means the Defaults page.
		Chosen = i >= 1 && i - 1 < _profiles.Count ? _profiles[i - 1] : null;
		Picked = true;
		Close();
	}
}
