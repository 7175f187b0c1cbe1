/*
 * Sends plain-text mail over SMTP with MailKit, using the AppSettings fields for host, port, TLS
 * choice, account and sender. The SMTP password is kept wrapped by the IPasswordVault placed in
 * Vault: Protect wraps it for storage, and SendAsync unwraps it through Unprotect only at sign-in.
 * Until Vault is set, both return "". Explain turns a send failure into its message plus one hint,
 * and Presets supplies host, port and TLS defaults for the settings screen.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace VellaVia;

// outgoing mail — MailKit handles implicit TLS, STARTTLS and app passwords
public static class Mailer
{
    /// <summary>
    /// Only host and user are checked. A missing password or a wrong port still passes here and
    /// fails in SendAsync.
    /// </summary>
    public static bool IsConfigured(AppSettings s) =>
        !string.IsNullOrWhiteSpace(s.SmtpHost) && !string.IsNullOrWhiteSpace(s.SmtpUser);

    // the password doesn't live in the settings file in the clear: it's wrapped for this
    // computer (Windows DPAPI / Keychain). The vault is supplied by the platform startup.
    public static IPasswordVault? Vault { get; set; }

    /// <summary>
    /// With no Vault or an empty password the stored value is "", which Unprotect later returns as
    /// "".
    /// </summary>
    public static string Protect(string password) =>
        string.IsNullOrEmpty(password) ? "" : (Vault?.Protect(password) ?? "");

    /// <summary>
    /// Any exception from the vault yields "" instead of throwing. Sign-in then fails, and Explain
    /// adds the account or password hint.
    /// </summary>
    public static string Unprotect(string stored)
    {
        if (string.IsNullOrEmpty(stored)) return "";
        try { return Vault?.Unprotect(stored) ?? ""; }
        catch { return ""; }
    }

    public static async Task SendAsync(AppSettings s, string recipients, string subject, string body,
        string? attachmentName = null, string? attachmentText = null)
    {
        // The sender address falls back to SmtpUser when EmailFrom is blank, and the display name
        // falls back to "VellaVia".
        var from = (string.IsNullOrWhiteSpace(s.EmailFrom) ? s.SmtpUser : s.EmailFrom).Trim();
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(string.IsNullOrWhiteSpace(s.EmailFromName) ? "VellaVia" : s.EmailFromName.Trim(), from));
        // Recipients split on comma or semicolon, so "a, b; c" gives three To entries.
        // MailboxAddress.Parse throws on a malformed entry, before anything is sent.
        foreach (var raw in recipients.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (raw.Trim().Length > 0) message.To.Add(MailboxAddress.Parse(raw.Trim()));
        }
        if (message.To.Count == 0) throw new InvalidOperationException("There's no address to send to.");
        message.Subject = subject;
        var b = new BodyBuilder { TextBody = body };
        // The CSV attachment is added only when both the name and the text are given.
        if (attachmentName != null && attachmentText != null)
        {
            b.Attachments.Add(attachmentName, new UTF8Encoding(true).GetBytes(attachmentText), MimeKit.ContentType.Parse("text/csv"));
        }

        message.Body = b.ToMessageBody();

        // Port 465 always uses implicit TLS, whatever SmtpSsl says. Otherwise the tick requires
        // STARTTLS: 587 ticked gives StartTls, and 25 unticked gives Auto, which lets MailKit
        // decide.
        var auto = s.SmtpPort == 465 ? SecureSocketOptions.SslOnConnect
                 : s.SmtpSsl ? SecureSocketOptions.StartTls
                 : SecureSocketOptions.Auto;

        using var client = new SmtpClient();
        // The timeout is in milliseconds, so 30 seconds, and applies to each network operation.
        client.Timeout = 30000;
        // a local mail bridge (Proton Mail Bridge's loopback SMTP) presents a self-signed
        // certificate, which is fine over loopback and nowhere else
        if (s.SmtpHost.Trim() == "127.0.0.1" || s.SmtpHost.Trim().Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            client.ServerCertificateValidationCallback = (_, _, _, _) => true;
        }
        // Connect, authenticate, send, then quit. Failures propagate to the caller, which can pass
        // them to Explain.
        await client.ConnectAsync(s.SmtpHost.Trim(), s.SmtpPort, auto);
        await client.AuthenticateAsync(s.SmtpUser.Trim(), Unprotect(s.SmtpPassword));
        await client.SendAsync(message);
        await client.DisconnectAsync(true);
    }

    // turn MailKit's failures into something a person can act on
    public static string Explain(Exception ex)
    {
        // The first matching branch adds at most one hint: sign-in, then TLS, then unreachable
        // (including any message containing "timed out"), then a refused command.
        var msg = ex.Message;
        if (ex.InnerException != null) msg += "\r\n" + ex.InnerException.Message;
        if (ex is AuthenticationException)
        {
            msg += "\r\n\r\nThe account or password wasn't accepted. Gmail needs an App password (not the normal password) — see Settings → Email.";
        }
        else if (ex is SslHandshakeException)
        {
            msg += "\r\n\r\nThe secure connection failed. Use port 587 with SSL/TLS ticked (or 465).";
        }
        else if (ex is System.Net.Sockets.SocketException ||
                 ex is TimeoutException ||
                 msg.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            msg += "\r\n\r\nThe mail server couldn't be reached. Check this computer is online, and the server and port in Settings → Email.";
        }
        else if (ex is SmtpCommandException)
        {
            msg += "\r\n\r\nThe mail server refused the message. Check the sender and recipient addresses.";
        }
        return msg;
    }

    // the fill-ins for common providers — users shouldn't have to know them
    public static readonly (string Name, string Host, int Port, bool Ssl, string Note)[] Presets =
    {
        ("Gmail", "smtp.gmail.com", 587, true,
            "Gmail: port 587 with SSL/TLS ticked. Turn on 2-Step Verification for the account, then make an App password (Google Account → Security → App passwords) and use it here — the normal password is refused."),
        ("Outlook.com / Hotmail", "smtp-mail.outlook.com", 587, true,
            "Outlook.com: use the full address as the user name. If sign-in is refused, make an app password in the Microsoft account's security settings."),
        ("Proton Mail (Bridge)", "127.0.0.1", 1025, false,
            "Proton Mail only sends through Proton Mail Bridge (paid plans) running on this PC. Use the user name and password that Bridge shows, not the Proton login. (Business plans can also use smtp.protonmail.ch, port 587, with an SMTP token.)"),
        ("Other", "", 587, true,
            "Ask your email provider for its SMTP (outgoing mail) server, port and whether it uses SSL/TLS."),
    };
}
