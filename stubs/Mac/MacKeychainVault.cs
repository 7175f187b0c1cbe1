// Stand-in for the macOS Keychain, which can't be reached here: the secret is kept in a file in
// the settings folder (AppSettings.Folder), and the settings hold only a reference to it.
using System.Text.Json;

namespace VellaVia;

/// <summary>Keeps the SMTP password out of the settings file.</summary>
public sealed class MacKeychainVault : IPasswordVault
{
    private const string Prefix = "keychain:", Account = "smtp";
    private static string FilePath => Path.Combine(AppSettings.Folder, "keychain.json");

    public string Protect(string plain)
    {
        if (string.IsNullOrEmpty(plain)) return "";
        var items = Read();
        items[Account] = plain;
        Directory.CreateDirectory(AppSettings.Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(items));
        return Prefix + Account;
    }

    public string Unprotect(string stored)
    {
        if (string.IsNullOrEmpty(stored) || !stored.StartsWith(Prefix, StringComparison.Ordinal)) return "";
        return Read().TryGetValue(stored.Substring(Prefix.Length), out var plain) ? plain : "";
    }

    private static Dictionary<string, string> Read() => File.Exists(FilePath)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
        : new();
}
