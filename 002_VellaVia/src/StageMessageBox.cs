using System.Collections.Generic;
using System.Windows.Forms;

namespace VellaVia;

/// <summary>
/// Drop-in replacement for MessageBox.Show that routes every confirmation, warning and
/// error through StageDialog. Call sites keep the familiar shape:
///   MessageBox.Show(this, text) / MessageBox.Show(text, caption, buttons, icon) — and
/// return a DialogResult for every button set.
///
/// MessageBoxButtons → choices → DialogResult:
///   OK          → [ OK ]                → DialogResult.OK
///   OKCancel    → [ OK ][ Cancel ]      → OK / Cancel
///   YesNo       → [ Yes ][ No ]         → Yes / No
///   YesNoCancel → [ Yes ][ No ][ Cancel ] → Yes / No / Cancel
///   RetryCancel → [ Retry ][ Cancel ]   → Retry / Cancel
///   AbortRetryIgnore → [ Abort ][ Retry ][ Ignore ] → Abort / Retry / Ignore
/// MessageBoxIcon selects only the accent tone. MessageBoxDefaultButton selects which
/// choice Enter activates; Esc maps to the Cancel-like answer.
/// </summary>
public static class StageMessageBox
{
    public static DialogResult Show(IWin32Window? owner, string text)
        => Show(owner, text, "VellaVia", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);

    public static DialogResult Show(IWin32Window? owner, string text, string caption)
        => Show(owner, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);

    public static DialogResult Show(IWin32Window? owner, string text, string caption,
                                    MessageBoxButtons buttons)
        => Show(owner, text, caption, buttons, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);

    public static DialogResult Show(IWin32Window? owner, string text, string caption,
                                    MessageBoxButtons buttons, MessageBoxIcon icon)
        => Show(owner, text, caption, buttons, icon, MessageBoxDefaultButton.Button1);

    public static DialogResult Show(IWin32Window? owner, string text, string caption, MessageBoxIcon icon)
        => Show(owner, text, caption, MessageBoxButtons.OK, icon, MessageBoxDefaultButton.Button1);

    /// <summary>
    /// All shorter overloads land here. Any button set without its own case falls to the default
    /// branch and shows a single OK.
    /// </summary>
    public static DialogResult Show(IWin32Window? owner, string text, string caption,
                                    MessageBoxButtons buttons, MessageBoxIcon icon,
                                    MessageBoxDefaultButton defaultButton)
    {
        DialogTone tone = icon switch
        {
            MessageBoxIcon.Error    => DialogTone.Danger,
            MessageBoxIcon.Warning  => DialogTone.Warning,
            MessageBoxIcon.Question => DialogTone.Question,
            _                       => DialogTone.Info,
        };

        var choices = new List<DialogChoice>();
        switch (buttons)
        {
            case MessageBoxButtons.OKCancel:
                choices.Add(new DialogChoice("OK", "OK", ChoiceStyle.Primary));
                choices.Add(new DialogChoice("Cancel", "Cancel", ChoiceStyle.Cancel) { IsCancel = true });
                break;
            case MessageBoxButtons.YesNo:
                choices.Add(new DialogChoice("Yes", "Yes", ChoiceStyle.Go));
                choices.Add(new DialogChoice("No", "No", ChoiceStyle.Danger) { IsCancel = true });
                break;
            case MessageBoxButtons.YesNoCancel:
                choices.Add(new DialogChoice("Yes", "Yes", ChoiceStyle.Go));
                choices.Add(new DialogChoice("No", "No", ChoiceStyle.Danger));
                choices.Add(new DialogChoice("Cancel", "Cancel", ChoiceStyle.Cancel) { IsCancel = true });
                break;
            case MessageBoxButtons.RetryCancel:
                choices.Add(new DialogChoice("Retry", "Retry", ChoiceStyle.Primary));
                choices.Add(new DialogChoice("Cancel", "Cancel", ChoiceStyle.Cancel) { IsCancel = true });
                break;
            case MessageBoxButtons.AbortRetryIgnore:
                // Here Abort is the Esc answer, so dismissing the dialog returns
                // DialogResult.Abort, not Cancel.
                choices.Add(new DialogChoice("Abort", "Abort", ChoiceStyle.Danger) { IsCancel = true });
                choices.Add(new DialogChoice("Retry", "Retry", ChoiceStyle.Primary));
                choices.Add(new DialogChoice("Ignore", "Ignore", ChoiceStyle.Normal));
                break;
            default:
                // The lone OK is also the Esc target, so Esc on a plain message still returns OK.
                choices.Add(new DialogChoice("OK", "OK", ChoiceStyle.Primary) { IsCancel = true });
                break;
        }

        // Button1 and any other value select index 0.
        int defaultIndex = defaultButton == MessageBoxDefaultButton.Button2 ? 1
                         : defaultButton == MessageBoxDefaultButton.Button3 ? 2 : 0;
        // Clamped to the last choice, so Button3 with OKCancel makes Cancel the default rather
        // than throwing.
        choices[Math.Min(defaultIndex, choices.Count - 1)].IsDefault = true;

        // A leading paragraph becomes the headline and the rest the body; a short
        // single-line message is shown as the headline alone.
        string? headline = null;
        string body = (text ?? "").Replace("\r\n", "\n").Trim();
        int blank = body.IndexOf("\n\n", StringComparison.Ordinal);
        // The 160-character cap keeps a long opening paragraph in the body with no headline.
        if (blank > 0 && blank <= 160)
        {
            headline = body.Substring(0, blank).Trim();
            // The substring starts at the blank line; Trim drops that separator.
            body = body.Substring(blank).Trim();
        }
        else if (body.Length <= 120 && !body.Contains('\n'))
        {
            headline = body;
            body = "";
        }

        // Line breaks were normalised to \n for the split above and are restored to \r\n for
        // display.
        string? answer = StageDialog.Ask(owner, caption, headline,
            body.Replace("\n", "\r\n"), tone, choices).Key;

        // A null key or any key not listed returns Cancel.
        return answer switch
        {
            "OK"     => DialogResult.OK,
            "Cancel" => DialogResult.Cancel,
            "Yes"    => DialogResult.Yes,
            "No"     => DialogResult.No,
            "Retry"  => DialogResult.Retry,
            "Abort"  => DialogResult.Abort,
            "Ignore" => DialogResult.Ignore,
            _        => DialogResult.Cancel,
        };
    }
}
