/*
 * Holds one settings page: its header text, content control and accent brush.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace VellaVia.Mac.UI;

public sealed class SettingsPage
{
    public string Header = "";
    public Control Content;
    public IBrush Accent;
}
