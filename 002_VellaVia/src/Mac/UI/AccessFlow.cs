using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;

namespace VellaVia.Mac.UI;

////////////////////////////////////////////////////////////////////////////////////////////////////
/// <summary>   Normal/Designer mode in the app: setting and checking the designer password and the
///             recovery code. </summary>
////////////////////////////////////////////////////////////////////////////////////////////////////

public static class AccessFlow
{
    /// <summary>   Sets the designer password (first time, or a new one). </summary>
    public static async Task<bool> SetPasswordAsync(Window owner, string prompt)
    {
        string? pw = await Dialogs.AskPassword(owner, "Designer password", prompt, confirm: true);
        // Null means the dialog was cancelled, and nothing is changed.
        if (pw is null) return false;
        var s = AppSettings.Current;
        // Only the hash is stored, never the password itself.
        s.DesignerPassword = Access.MakeHash(pw);
        s.Save();
        Log.Info("The designer password was set.");
        // A code is issued only when none is stored; changing the password otherwise keeps the
        // existing code.
        if (!RecoveryCodes.Has(s)) await IssueRecoveryCodeAsync(owner, replacing: false);
        return true;
    }

    /// <summary>   Unlocks DESIGNER with the designer password. </summary>
    public static async Task<bool> UnlockDesignerAsync(Window owner)
    {
        var s = AppSettings.Current;
        // With no password set, DESIGNER opens without any dialog.
        if (!Access.HasPassword(s)) return true;   // nothing to unlock
        string? pw = await Dialogs.AskPassword(owner, "Unlock DESIGNER",
            "Enter the designer password to unlock the show for editing.",
            confirm: false, forgotLink: true,
            check: p => Access.Verify(p, s.DesignerPassword) ? null : "That isn't the designer password.");
        if (pw is null) return false;
        // The check callback already rejected wrong passwords, so any result other than the forgot
        // marker is the right password.
        if (pw != "\u0001forgot") return true;   // the right one
        if (!await UseRecoveryCodeAsync(owner, "designer password")) return false;
        // If "Later" is chosen below, no password is left, and the next unlock asks for nothing.
        s.DesignerPassword = "";    // unlocked: the old password is gone too (one code, one use)
        s.Save();
        if (await Dialogs.Ask(owner, "Unlocked with the recovery code",
            "The old designer password is gone. Set a new one now? (A new recovery code is made " +
            "with it; the one just used no longer works.)",
            new Choice("set", "Set a new password", primary: true),
            new Choice("later", "Later (Settings → Access)", cancel: true)) == "set")
            await SetPasswordAsync(owner,
                "Choose the new password needed to switch back to DESIGNER.");
        // Returns true even when setting a new password is declined or cancelled.
        return true;
    }

    /// <summary>   "Forgot it?" flow: check this Mac's recovery code (used up afterwards). </summary>
    ///
    /// <param name="owner">    The owning window. </param>
    /// <param name="what">     What was forgotten, e.g. "designer password". </param>
    ///
    /// <returns>   True if the code matched. </returns>
    public static async Task<bool> UseRecoveryCodeAsync(Window owner, string what)
    {
        var s = AppSettings.Current;
        if (!RecoveryCodes.Has(s))
        {
            await Dialogs.Tell(owner, "Forgot the " + what,
                "There's no recovery code on this Mac (it's made when a designer password is first " +
                "set).\n\nAsk whoever looks after this Mac, or contact VellaVia support.");
            return false;
        }
        // Retries are unlimited; a blank or cancelled entry ends the flow.
        while (true)
        {
            string? code = await Dialogs.AskText(owner, "Forgot the " + what,
                "Type the recovery code (the 20 letters and digits shown when the " + what +
                " was set):", "");
            if (string.IsNullOrWhiteSpace(code)) return false;
            if (!RecoveryCodes.Verify(s, code))
            {
                if (await Dialogs.Ask(owner, "Recovery code", "That isn't this Mac's recovery code. Try again?",
                    new Choice("yes", "Try again", primary: true), new Choice("no", "Cancel", cancel: true)) != "yes")
                    return false;
                continue;
            }
            // The code is used up only after it matched.
            RecoveryCodes.UseUp(s, what);
            return true;
        }
    }

    /// <summary>   Shows a freshly made recovery code: copy, save to a file (the highest-risk case,
    ///             both forgotten at once, is exactly why this needs to reach outside this Mac), or
    ///             keep it. </summary>
    public static async Task IssueRecoveryCodeAsync(Window owner, bool replacing)
    {
        string code = RecoveryCodes.NewCode();
        // The code is stored before it is shown, so it works even if the dialog is closed without
        // copying or saving.
        RecoveryCodes.Store(AppSettings.Current, code);
        Log.Info(replacing ? "A new recovery code was made (the old one no longer works)." : "A recovery code was made.");
        string text = (replacing ? "This is the new recovery code: the old one no longer works.\n\n" : "") +
            code + "\n\nWrite it down, or save it somewhere other than this Mac. If the designer " +
            "password is ever forgotten, type this code where it's asked (\"Forgot it?\") to unlock " +
            "VellaVia on this Mac.\n\nIt's shown only now. Settings → Access can make a new one later.";
        while (true)
        {
            string choice = await Dialogs.Ask(owner, "Recovery code", text,
                new Choice("copy", "Copy"), new Choice("save", "Save to a file…"),
                new Choice("done", "I've kept it", primary: true, cancel: true));
            if (choice == "copy")
            {
                try
                {
                    var cb = TopLevel.GetTopLevel(owner)?.Clipboard;
                    if (cb is not null) await cb.SetTextAsync("VellaVia recovery code (" + Environment.MachineName + "): " + code);
                }
                catch (Exception ex) { Log.Warn("The recovery code couldn't be copied.", ex); }
                continue;   // the dialog stays open: there may be a file to keep too
            }
            // "done", or a dismissed dialog, ends the loop. After a save the dialog comes back, so
            // the user can also copy or save again.
            if (choice != "save") break;
            await SaveCodeAsync(owner, code);
        }
    }

    static async Task SaveCodeAsync(Window owner, string code)
    {
        var files = owner.StorageProvider;
        var picked = await files.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = "Save the recovery code (somewhere safe, not only on this Mac)",
            SuggestedFileName = "VellaVia recovery code - " + Environment.MachineName + ".txt",
            DefaultExtension = "txt",
        });
        // A cancelled picker writes nothing.
        if (picked is null) return;
        try
        {
            await using var stream = await picked.OpenWriteAsync();
            // The writer is declared after the stream, so it is disposed first and flushes its
            // text before the stream closes.
            using var writer = new StreamWriter(stream);
            // "g" gives the short date and time in the current culture.
            await writer.WriteAsync("VellaVia recovery code\nComputer: " + Environment.MachineName +
                "\nMade: " + DateTime.Now.ToString("g") + "\n\n" + code + "\n\n" +
                "Type it where VellaVia asks for the designer password (Forgot it?).\n");
        }
        catch (Exception ex)
        {
            // The error is only shown; the caller's dialog reopens, so saving can be tried again.
            await Dialogs.Tell(owner, "Recovery code", "The code couldn't be saved: " + ex.Message);
        }
    }
}
