namespace VellaVia;

/// <summary>Short message, question and prompt calls, drawn as Stage dialogs.</summary>
public static class Msg
{
    public static void Info(IWin32Window owner, string title, string text, MessageBoxIcon icon = MessageBoxIcon.None)
        => StageMessageBox.Show(owner, text, title, MessageBoxButtons.OK, icon);

    public static DialogResult YesNo(IWin32Window owner, string title, string text)
        => StageMessageBox.Show(owner, text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);

    /// <summary>One line of text; null when cancelled or left empty. The text prompt shows no
    /// icon, so <paramref name="icon"/> changes nothing.</summary>
    public static string? Prompt(IWin32Window owner, string title, string prompt, MessageBoxIcon icon, string current)
        => StageDialog.AskText(owner, title, prompt, current);
}
