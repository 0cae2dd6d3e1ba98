using System.Reflection;
using System.Runtime.InteropServices;

namespace BackupManager.Core.Utils;

/// <summary>Version of this build, read from the Core assembly.</summary>
public static class AppVersionInfo
{
    private static readonly string Informational =
        typeof(AppVersionInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(AppVersionInfo).Assembly.GetName().Version?.ToString()
        ?? "0.0.0";

    /// <summary>Plain version, e.g. "1.4.2", without pre-release or build suffixes.</summary>
    public static string Version => Informational.Split('+')[0].Split('-')[0].Trim();

    public static string DisplayVersion => "v" + Version;

    public static string Details =>
        $"{Informational} · .NET {Environment.Version} · {RuntimeInformation.OSDescription} {RuntimeInformation.ProcessArchitecture}";
}
