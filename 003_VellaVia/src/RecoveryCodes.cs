using System;
using System.Linq;
using System.Security.Cryptography;

namespace VellaVia
{
    /// <summary>
    /// F10: the recovery code for a lost admin or user password. Only its hash is stored; it is
    /// created when a password is set and can be used once.
    /// </summary>
    public static class RecoveryCodes
    {
        // Visually unambiguous: no 0/O/1/I.
        private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private const int Length = 20; // 32^20 = 2^100 of keyspace

        public static bool Has(AppSettings s) => s != null && !string.IsNullOrWhiteSpace(s.RecoveryCodeHash);

        /// <summary>A fresh code, shown once, in dash-separated groups of 5.</summary>
        public static string NewCode()
        {
            // GetInt32 picks uniformly from the 32 characters.
            Span<char> raw = stackalloc char[Length];
            for (int i = 0; i < Length; i++)
                raw[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
            string code = raw.ToString();
            // 20 characters give four groups, e.g. "ABCDE-FGHJK-LMNPQ-RSTUV".
            return string.Join("-", Enumerable.Range(0, (code.Length + 4) / 5)
                .Select(i => code.Substring(i * 5, Math.Min(5, code.Length - i * 5))));
        }

        /// <summary>Strips dashes/spaces and uppercases; folds the usual misreadings back in.</summary>
        public static string Clean(string typed) => new string((typed ?? "").ToUpperInvariant()
            .Replace('0', 'O').Replace('1', 'I').Where(c => Alphabet.Contains(c)).ToArray());

        public static bool Verify(AppSettings s, string typed)
        {
            string clean = Clean(typed);
            // Dashes, spaces and lowercase are cleaned away first, so only the 20 code characters
            // are counted and hashed.
            return Has(s) && clean.Length == Length && Access.Verify(clean, s.RecoveryCodeHash);
        }

        /// <summary>Stores the hash of the code issued when a password is set.</summary>
        public static void Store(AppSettings s, string code) { s.RecoveryCodeHash = Access.MakeHash(Clean(code)); s.Save(); }

        /// <summary>
        /// After this Has returns false and every later Verify fails until a new code is stored.
        /// </summary>
        public static void UseUp(AppSettings s, string what)
        {
            // One use only: the moment it's spent, the stored hash is cleared.
            s.RecoveryCodeHash = "";
            s.Save();
            Log.Warn("The recovery code was used to unlock (" + what + ").");
        }
    }
}
