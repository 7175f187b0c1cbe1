using System.Security.Cryptography;
using System.Text;

namespace VellaVia;

/// <summary>The editions a copy runs as, lowest first: a feature needs its edition or a higher one.</summary>
public enum Edition { Free, Pro, Ultimate }

/// <summary>Where the saved key stands on this computer.</summary>
public enum ActivationState
{
    /// <summary>No key, or a key that didn't pass the local check (Problem says why).</summary>
    NoLicense,
    /// <summary>A good key that isn't activated on this computer.</summary>
    Unactivated,
    Activated,
    /// <summary>Activated, but the last check-in couldn't reach the license server.</summary>
    Offline,
    /// <summary>Activated, but the license's free updates ended before this version.</summary>
    UpdatesExpired,
    /// <summary>The license server refused the key.</summary>
    Rejected,
    /// <summary>The license server refused this computer (all seats in use).</summary>
    Denied,
}

/// <summary>What a check-in with the license server left the license in.</summary>
public sealed class ActivationResult
{
    public ActivationState Status { get; set; }
}

/// <summary>How keys are compared inside activations.</summary>
public static class ActivationFormat
{
    /// <summary>SHA-256 of the trimmed, upper-cased key; null for no key.</summary>
    public static byte[]? KeyHash(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        using var sha = SHA256.Create();
        return sha.ComputeHash(Encoding.UTF8.GetBytes(key!.Trim().ToUpperInvariant()));
    }
}

/// <summary>
/// The license this copy runs under: the saved key and its activation token, checked locally,
/// give <see cref="Current"/>, <see cref="State"/> and the edition. This build has no key to
/// check license signatures with, so every key and token is refused and the copy runs as Free.
/// </summary>
public static class Licensing
{
    private const string Unverifiable = "can't be verified: this copy of VellaVia has no key to check license signatures with.";
    private static string _key = "";

    /// <summary>The license from the saved key, when it passed the local check; otherwise null.</summary>
    public static LicenseInfo? Current { get; private set; }
    public static ActivationState State { get; private set; }
    /// <summary>Why the license doesn't unlock its edition; null when nothing is wrong or no key is saved.</summary>
    public static string? Problem { get; private set; }

    /// <summary>The license server's address (AppSettings.LicenseServerUrl); empty means no server.</summary>
    public static string ServerUrl => (AppSettings.Current?.LicenseServerUrl ?? "").Trim().TrimEnd('/');
    private static string Site => ServerUrl.Length > 0 ? ServerUrl : "https://shop.example";
    public static string ManageUrl => Site + "/account";
    public static string OfflineUrl => Site + "/offline";
    public static string UpgradeUrl => "https://shop.example/buy.html";

    /// <summary>The edition running now: Free unless a current license is activated here.</summary>
    public static Edition CurrentEdition =>
        Current is { IsExpired: false } info && State is ActivationState.Activated or ActivationState.Offline ? info.Level : Edition.Free;

    public static bool CanUpgrade => CurrentEdition != Edition.Ultimate || State == ActivationState.UpdatesExpired;

    /// <summary>"VellaVia Pro" and so on; the running edition when none is given.</summary>
    public static string EditionName(Edition? edition = null) => "VellaVia " + (edition ?? CurrentEdition);

    /// <summary>Makes a key and its activation token the live license.</summary>
    public static void Apply(string? key, string? activation)
    {
        _key = (key ?? "").Trim();
        Current = null;
        Problem = null;
        State = ActivationState.NoLicense;
        if (_key.Length == 0) return;
        string? why = null;
        var info = Check(_key, ref why);
        if (info == null) { Problem = why; Log.Info("License: " + why); return; }
        Current = info;
        State = ActivationState.Unactivated;
        if (string.IsNullOrWhiteSpace(activation))
            Problem = "Activate it in Settings → License.";
        else if (CheckActivation(_key, activation!, out var reason) == null)
            Problem = reason;
        else if (info.IsExpired)
        {
            State = ActivationState.UpdatesExpired;
            Problem = $"Your free updates ended on {info.Expires!.Value:d}.";
        }
        else
            State = ActivationState.Activated;
    }

    /// <summary>The license a key stands for, when its signature checks out; otherwise null and error says why.</summary>
    public static LicenseInfo? Check(string key, ref string? error)
    {
        error = string.IsNullOrWhiteSpace(key) ? "Enter a license key." : "That key " + Unverifiable;
        return null;
    }

    /// <summary>The license an activation token grants this computer for this key; otherwise null and reason says why.</summary>
    public static LicenseInfo? CheckActivation(string key, string token, out string reason)
    {
        reason = "The activation " + Unverifiable;
        return null;
    }

    /// <summary>
    /// Checks the saved key in with the license server. Null when there's nothing to check or no
    /// answer came; the stored license is then kept.
    /// </summary>
    public static async Task<ActivationResult?> CheckInAsync()
    {
        if (_key.Length == 0 || Current == null) return null;
        var reply = await LicenseClient.CheckAsync(_key).ConfigureAwait(false);
        if (reply.NetworkError)
        {
            if (State == ActivationState.Activated) State = ActivationState.Offline;
            return null;
        }
        var s = AppSettings.Current;
        if (reply.IsOk)
        {
            Apply(_key, reply.Token ?? s.LicenseActivation);
            if (State == ActivationState.Activated && reply.Token != null) s.LicenseActivation = reply.Token;
        }
        else
        {
            State = reply.Status == "seats_full" ? ActivationState.Denied : ActivationState.Rejected;
            Problem = reply.Message;
        }
        s.LicenseLastCheckUtc = DateTime.UtcNow;
        try { s.Save(); }
        catch (Exception ex) { Log.Warn("The license check-in couldn't be saved.", ex); }
        return new ActivationResult { Status = State };
    }

    /// <summary>Edition, licensee and end date of <see cref="Current"/>.</summary>
    public static string Summary()
    {
        if (Current is not { } info) return EditionName();
        return EditionName(info.Level)
            + (string.IsNullOrWhiteSpace(info.Licensee) ? "" : "  ·  licensed to " + info.Licensee)
            + (info.Expires is { } end ? (info.IsExpired ? $"  ·  ended {end:d}" : $"  ·  until {end:d}") : "");
    }

    /// <summary>One line on the activation; empty when no key is saved.</summary>
    public static string ActivationText()
    {
        var last = AppSettings.Current?.LicenseLastCheckUtc is { } t ? $" (last checked {t.ToLocalTime():d})" : "";
        return State switch
        {
            ActivationState.Activated => "Activated on this computer" + last + ".",
            ActivationState.Offline => "Activated on this computer; the license server couldn't be reached" + last + ".",
            ActivationState.Unactivated => "Not activated on this computer. " + Problem,
            ActivationState.NoLicense when _key.Length == 0 => "",
            ActivationState.NoLicense => "Not activated: " + Problem,
            _ => Problem ?? "",
        };
    }

    /// <summary>How long the license's free updates run.</summary>
    public static string UpdatesText() =>
        Current is not { } info ? ""
        : info.Expires is not { } end ? "Free updates with no end date."
        : info.IsExpired ? $"Free updates ended on {end:d}." : $"Free updates until {end:d}.";
}
