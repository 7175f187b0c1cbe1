using System.IO;
using System.Windows.Forms;

namespace VellaVia;

/// <summary>
/// Puts the recovery code's dialogs (the code itself is made in Core) in front of a person:
/// it's shown once where it's made, and the two uses (the designer password and the console
/// lock's PIN, both "Forgot it?") ask for it here.
/// </summary>
public static class RecoveryCode
{
    public static bool Has(AppSettings s) => RecoveryCodes.Has(s);
    public static bool Verify(AppSettings s, string typed) => RecoveryCodes.Verify(s, typed);

    /// <summary>Makes a code on the spot if there isn't one yet, so every install has one.</summary>
    public static void EnsureIssued(IWin32Window owner, AppSettings s)
    {
        // An existing code is never replaced here.
        if (!Has(s)) Issue(owner, s, replacing: false);
    }

    /// <summary>
    /// Makes the code, stores it, and shows it: copy it, save it to a file, or write it down —
    /// once, and again when it's replaced (the old one then stops working).
    /// </summary>
    public static void Issue(IWin32Window owner, AppSettings s, bool replacing)
    {
        string code = RecoveryCodes.NewCode();
        // The code is stored before the dialog appears. The dialog's result isn't checked, so no
        // way of closing it undoes the store.
        RecoveryCodes.Store(s, code);
        Log.Info(replacing ? "A new recovery code was made (the old one no longer works)." : "A recovery code was made.");

        StageDialog.Ask(owner, "Recovery code", code,
            (replacing ? "This is the new recovery code: the old one no longer works.\r\n\r\n" : "") +
            "Write it down, or save it somewhere other than this computer. If the designer password or the " +
            "console-lock PIN is ever forgotten, type this code where it's asked (\"Forgot it?\") to unlock " +
            "VellaVia on this computer.\r\n\r\nIt's shown only now. Settings → Access can make a new one later.",
            DialogTone.Info,
            new[]
            {
                new DialogChoice("copy", "Copy", ChoiceStyle.Normal) { KeepOpen = true, OnClick = () => CopyCode(code) },
                new DialogChoice("save", "Save to a file…", ChoiceStyle.Normal) { KeepOpen = true, OnClick = () => SaveCode(owner, code) },
                new DialogChoice("done", "I've kept it", ChoiceStyle.Primary) { IsDefault = true, IsCancel = true },
            });
    }

    private static void CopyCode(string code)
    {
        // The clipboard can be held by another process and throw. A failure is only logged, and
        // the dialog stays open so the person can save or write the code down instead.
        try { Clipboard.SetText("VellaVia recovery code (" + Environment.MachineName + "): " + code); }
        catch (Exception ex) { Log.Warn("The recovery code couldn't be copied.", ex); }
    }

    private static void SaveCode(IWin32Window owner, string code)
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Save the recovery code (somewhere safe, not only on this computer)",
            FileName = "VellaVia recovery code - " + Environment.MachineName + ".txt",
            Filter = "Text|*.txt",
        };
        // Cancelling the file dialog writes nothing.
        if (dialog.ShowDialog(owner) != DialogResult.OK) return;
        try
        {
            File.WriteAllText(dialog.FileName,
                "VellaVia recovery code" + Environment.NewLine +
                "Computer: " + Environment.MachineName + Environment.NewLine +
                "Made: " + DateTime.Now.ToString("g") + Environment.NewLine + Environment.NewLine +
                code + Environment.NewLine + Environment.NewLine +
                "Type it where VellaVia asks for the designer password or the console-lock PIN (Forgot it?)." + Environment.NewLine);
        }
        catch (Exception ex)
        {
            StageMessageBox.Show(owner, "The code couldn't be saved: " + ex.Message, "Recovery code", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Asks for the computer's recovery code, uses it up if it's right, and says so if there
    /// isn't one or the typed code isn't this computer's. <paramref name="what"/> names what's
    /// being forgotten ("designer password" / "lock PIN").
    /// </summary>
    public static bool AskAndUse(IWin32Window owner, AppSettings s, string what)
    {
        if (!Has(s))
        {
            StageMessageBox.Show(owner, "There's no recovery code on this computer (it's made when a designer password or lock PIN is first set).\r\n\r\n" +
                "Ask whoever looks after this computer, or contact VellaVia support.", "Forgot the " + what, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        while (true)
        {
            string typed = StageDialog.AskText(owner, "Forgot the " + what,
                "Type the recovery code (the 20 letters and digits shown when the " + what + " was set):", "");
            // Blank or whitespace-only input ends the attempt with false, and the code stays
            // unused.
            if (string.IsNullOrWhiteSpace(typed)) return false;
            if (!Verify(s, typed))
            {
                if (StageMessageBox.Show(owner, "That isn't this computer's recovery code. Try again?", "Recovery code",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) continue;
                return false;
            }
            break;
        }
        // The code is used up only after it has verified.
        RecoveryCodes.UseUp(s, what);
        return true;
    }
}
