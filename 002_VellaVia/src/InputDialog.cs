using System.Windows.Forms;

namespace VellaVia;

/// <summary>
/// Single-prompt text input drawn as a Stage modal, kept as a one-line facade:
///   var text = InputDialog.Show("What do you want to call this group?", "New group");
/// </summary>
public static class InputDialog
{
    /// <summary>
    /// Owned by whichever form is active. A null from AskText comes back as "", the same as empty
    /// input.
    /// </summary>
    public static string Show(string prompt, string title = "VellaVia", string defaultText = "")
        => StageDialog.AskText(Form.ActiveForm, title, prompt, defaultText) ?? "";
}
