using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace VellaVia
{
    /// <summary>Stable per-machine identity: a SHA-256 hash of the machine ID, as 16+ binary bytes
    /// (IdBytes) or as lowercase hex (IdHex). Computed once per run.</summary>
    public static class MachineIdentity
    {
        /// <summary>
        /// Cached on first call. Callers get this same array back each time, not a copy, so it must
        /// not be written to.
        /// </summary>
        private static byte[] _id;
        public static byte[] IdBytes()
        {
            // The prefix and the trim/lowercase step are part of the hashed text. Changing either
            // gives every machine a new identity.
            if (_id == null)
                _id = SHA256.HashData(Encoding.UTF8.GetBytes(
                    ("VellaVia machine " + MachineGuid().Trim().ToLowerInvariant())));
            return _id;
        }
        /// <summary>
        /// The 32-byte SHA-256 gives 64 lowercase hex characters.
        /// </summary>
        public static string IdHex() { return Convert.ToHexString(IdBytes()).ToLowerInvariant(); }

        /// <summary>The machine's name as the operating system knows it.</summary>
        public static string ComputerName() { return Environment.MachineName; }

        // The machine ID: on Windows the registry's MachineGuid, on macOS the hardware UUID, and
        // elsewhere (or when those can't be read) this app's own stored guid.
        private static string MachineGuid()
        {
            // On macOS a failed hardware read falls back to this app's stored guid, not the
            // registry path.
            if (OperatingSystem.IsMacOS())
                return MacPlatformUuid() ?? OwnMachineId();
            if (!OperatingSystem.IsWindows())
                return OwnMachineId();                                        // no registry on Linux: own guid
            try
            {
                using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using RegistryKey key = root.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
                // A missing, non-string or blank value falls through to this app's own guid.
                if (key?.GetValue("MachineGuid") is string guid && !string.IsNullOrWhiteSpace(guid))
                    return guid;
            }
            catch (Exception ex)
            {
                Log.Warn("The Windows machine ID couldn't be read; using VellaVia's own.", ex);
            }
            return OwnMachineId();
        }

        /// On macOS ioreg's IOPlatformUUID is the machine ID — hardware-bound and identical across every
        /// account on the Mac. Null on any failure, which falls back to this app's own guid.
        private static string MacPlatformUuid()
        {
            try
            {
                var psi = new ProcessStartInfo("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice")
                { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                using var proc = Process.Start(psi);
                // Reads all output before waiting, so a full pipe can't stall the child. If there
                // is no match, the result is null.
                string txt = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit(5000);
                Match m = Regex.Match(txt, "\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"");
                if (m.Success)
                    return m.Groups[1].Value;
            }
            catch (Exception ex)
            {
                Log.Warn("The Mac's hardware ID couldn't be read; using VellaVia's own.", ex);
            }
            return null;
        }
        /// <summary>A random guid this app made and stored in a file, created on first use; the machine
        /// name if it can't be read or saved.</summary>
        private static string OwnMachineId()
        {
            // On macOS the file sits in per-user local data, so each account gets its own guid.
            // Elsewhere it sits in the machine-wide folder that all accounts share.
            string dir = Path.Combine(Environment.GetFolderPath(OperatingSystem.IsMacOS()
                    ? Environment.SpecialFolder.LocalApplicationData
                    : Environment.SpecialFolder.CommonApplicationData), "VellaVia");
            string f = Path.Combine(dir, "machine-id");
            try
            {
                // An empty or whitespace-only file counts as absent and is replaced with a new
                // guid.
                if (File.Exists(f) && File.ReadAllText(f).Trim() is { Length: > 0 } old)
                    return old;
                Directory.CreateDirectory(dir);
                string guid = Guid.NewGuid().ToString();
                File.WriteAllText(f, guid);
                return guid;
            }
            catch (Exception ex)
            {
                Log.Warn("VellaVia's machine ID couldn't be saved.", ex);
                // This name isn't stored, so the next run tries again to create the file.
                return Environment.MachineName;
            }
        }
    }
}
