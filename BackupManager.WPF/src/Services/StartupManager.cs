/*
 * Registers or removes the running executable under the current user's Windows Run key, so it
 * starts at sign-in with the autostart flag. IsRegistered only checks that a string value exists
 * under the app's value name. Apply opens or creates the key, deletes the value when disabling,
 * and writes the quoted command only when it differs from what is stored.
 */
using System;
using System.IO;
using BackupManager.Core.Localization;
using Microsoft.Win32;

namespace BackupManager.WPF.Services;

public static class StartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "BackupManagerDesktop";
    public const string AutoStartArgument = "--autostart";

    private static string? ExePath
    {
        get
        {
            var path = Environment.ProcessPath;
            // Null when the process path is blank or the file no longer exists, which makes Apply
            // refuse to register it.
            return string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? null : path;
        }
    }

    public static bool IsRegistered()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        // Any string value counts as registered, even one pointing at another path.
        return key?.GetValue(ValueName) is string;
    }

    public static void Apply(bool enabled)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
                        ?? Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true)
                        ?? throw new InvalidOperationException(Loc.T("startup.registry_failed"));

        if (!enabled)
        {
            if (key.GetValue(ValueName) is not null) key.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }

        var exe = ExePath ?? throw new InvalidOperationException(Loc.T("startup.exe_not_found"));
        // Quoted path (supports spaces) + flag.
        var command = $"\"{exe}\" {AutoStartArgument}";
        // The case-insensitive compare skips a rewrite when only letter case differs, e.g.
        // "c:\app.exe" versus "C:\App.exe".
        if (!string.Equals(key.GetValue(ValueName) as string, command, StringComparison.OrdinalIgnoreCase))
        {
            key.SetValue(ValueName, command, RegistryValueKind.String);
        }
    }
}
