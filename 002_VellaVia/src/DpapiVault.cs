using System;
using System.Security.Cryptography;
using System.Text;

namespace VellaVia
{
    /// <summary>
    /// Windows: keeps a password stored with Windows DPAPI, which binds it to this
    /// Windows account on this machine — the stored text is useless anywhere else.
    /// </summary>
    public sealed class DpapiVault : IPasswordVault
    {
        /// <summary>
        /// This prefix marks text this class wrote. Unprotect returns "" for anything that lacks
        /// it.
        /// </summary>
        const string Magic = "dpapi:";

        public string Protect(string password)
        {
            // An empty password is stored as "", and Unprotect reads "" back as "", so "nothing
            // stored" round-trips.
            if (string.IsNullOrEmpty(password))
            {
                return "";
            }
            byte[] blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            return Magic + Convert.ToBase64String(blob);
        }

        public string Unprotect(string stored)
        {
            if (string.IsNullOrEmpty(stored) || !stored.StartsWith(Magic, StringComparison.Ordinal))
            {
                return ""; // not ours, or corrupt => nothing remembered
            }
            try
            {
                // Bad base64 throws FormatException. The catch below swallows it along with DPAPI
                // failures, so the result is always a string.
                byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(stored.Substring(Magic.Length)), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch
            {
                // Another account or machine produced this, or it was tampered with —
                // treat as nothing remembered rather than as an unlock.
                return "";
            }
        }
    }
}
