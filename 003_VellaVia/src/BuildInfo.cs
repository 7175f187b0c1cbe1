using System.Reflection;

namespace VellaVia;

/// <summary>This build's version, as shown to users and sent to the engine and the servers.</summary>
public static class BuildInfo
{
    /// <summary>The assembly's informational version without its "+commit" suffix, e.g. "1.4.2".</summary>
    public static string Version { get; } = ReadVersion();

    private static string ReadVersion()
    {
        Assembly asm = typeof(BuildInfo).Assembly;
        string v = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? asm.GetName().Version?.ToString() ?? "0";
        int plus = v.IndexOf('+');
        return plus >= 0 ? v.Substring(0, plus) : v;
    }
}
