using System.Reflection;

namespace PriviRen.RC;

/// <summary>The build this program is: its informational version as the build stamped it.</summary>
internal static class BuildInfo
{
    /// <summary>The entry assembly's informational version, else its version, else
    /// <paramref name="fallback"/>.</summary>
    public static string Stamp(string fallback)
    {
        Assembly? asm = Assembly.GetEntryAssembly() ?? typeof(BuildInfo).Assembly;
        string? info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info)) return info!;
        Version? v = asm.GetName().Version;
        return v != null && v != new Version(0, 0, 0, 0) ? v.ToString() : fallback;
    }
}
