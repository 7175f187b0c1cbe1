using System.IO;
using System.Security.Cryptography;

namespace VellaVia;

/// <summary>Who is at the console: the designer edits the show, the show runner only plays it.</summary>
public enum UserLevel { Designer, ShowRunner }

/// <summary>The designer/show-runner level and the salted hashes of passwords, PINs and recovery codes.</summary>
public static class Access
{
    private const int Iterations = 100_000;

    /// <summary>The level in the settings (AppSettings.UserLevel).</summary>
    public static UserLevel Level => AppSettings.Current.UserLevel;
    public static bool IsDesigner => Level == UserLevel.Designer;

    public static string LevelName(UserLevel level) => level == UserLevel.Designer ? "DESIGNER" : "SHOW RUNNER";

    /// <summary>True when a designer password hash is stored.</summary>
    public static bool HasPassword(AppSettings s) => !string.IsNullOrEmpty(s?.DesignerPassword);

    /// <summary>"pbkdf2$iterations$salt$hash": PBKDF2-SHA256 with a fresh 16-byte salt.</summary>
    public static string MakeHash(string secret)
    {
        var salt = new byte[16];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
        return "pbkdf2$" + Iterations + "$" + Convert.ToBase64String(salt) + "$"
            + Convert.ToBase64String(Derive(secret, salt, Iterations));
    }

    /// <summary>True when typed is the secret the hash was made from; false for no hash or a malformed one.</summary>
    public static bool Verify(string typed, string hash)
    {
        var parts = (hash ?? "").Split('$');
        if (parts.Length != 4 || parts[0] != "pbkdf2" || !int.TryParse(parts[1], out int n) || n < 1) return false;
        try
        {
            byte[] want = Convert.FromBase64String(parts[3]);
            byte[] got = Derive(typed, Convert.FromBase64String(parts[2]), n);
            // Every byte is compared, so the time taken doesn't tell how much matched.
            int diff = want.Length ^ got.Length;
            for (int i = 0; i < Math.Min(want.Length, got.Length); i++) diff |= want[i] ^ got[i];
            return diff == 0;
        }
        catch (FormatException) { return false; }
    }

#pragma warning disable SYSLIB0060 // the static Pbkdf2 isn't on net48
    private static byte[] Derive(string secret, byte[] salt, int iterations)
    {
        using var kdf = new Rfc2898DeriveBytes(secret ?? "", salt, iterations, HashAlgorithmName.SHA256);
        return kdf.GetBytes(32);
    }
#pragma warning restore SYSLIB0060
}

/// <summary>
/// The console lock: while engaged only the 6-digit PIN (hash in AppSettings.LockPinHash) or the
/// recovery code lifts it. It's kept in a marker file, so a relaunch comes back locked.
/// </summary>
public static class ConsoleLock
{
    private static string Marker => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VellaVia", "console.locked");

    public static bool IsLocked => File.Exists(Marker);

    public static bool HasPin(AppSettings s) => !string.IsNullOrEmpty(s?.LockPinHash);

    /// <summary>Exactly 6 digits 0–9.</summary>
    public static bool IsValidPin(string pin) => pin is { Length: 6 } && pin.All(c => c >= '0' && c <= '9');

    public static bool CheckPin(string pin) => HasPin(AppSettings.Current) && Access.Verify(pin, AppSettings.Current.LockPinHash);

    public static void Engage()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Marker)!);
            File.WriteAllText(Marker, DateTime.UtcNow.ToString("o"));
        }
        catch (Exception ex) { Log.Warn("The console lock couldn't be saved; a relaunch won't be locked.", ex); }
    }

    /// <summary>Lifts the lock when pin is the lock PIN; otherwise problem says why.</summary>
    public static bool TryUnlock(string pin, out string problem)
    {
        problem = CheckPin(pin) ? "" : "That isn't the PIN.";
        if (problem.Length == 0) Release();
        return problem.Length == 0;
    }

    /// <summary>Lifts the lock after a recovery code matched, and clears the forgotten PIN.</summary>
    public static void UnlockWithRecoveryCode()
    {
        Release();
        AppSettings.Current.LockPinHash = "";
        AppSettings.Current.Save();
    }

    private static void Release()
    {
        try { File.Delete(Marker); }
        catch (Exception ex) { Log.Warn("The console lock file couldn't be removed.", ex); }
    }
}
