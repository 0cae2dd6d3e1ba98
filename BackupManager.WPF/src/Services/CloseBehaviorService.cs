using System;
using BackupManager.Core.Interfaces;
using BackupManager.Core.Models;

namespace BackupManager.WPF.Services;

public static class CloseBehaviors
{
    public const string Ask = "Ask";
    public const string Tray = "Tray";
    public const string Exit = "Exit";

    /// <summary>
    /// Matching ignores case and returns the canonical spelling. Null, empty or unknown values all
    /// become Ask.
    /// </summary>
    public static string Normalize(string? value) =>
        string.Equals(value, Tray, StringComparison.OrdinalIgnoreCase) ? Tray
        : string.Equals(value, Exit, StringComparison.OrdinalIgnoreCase) ? Exit
        : Ask;
}

/// <summary>
/// Persists the user's "When you close the window" choice into AppSettings and keeps
/// the in-memory copy in sync (returns the App.AppSettings instance and writes both).
/// </summary>
public class CloseBehaviorService
{
    private readonly ISettingsService _settingsService;
    private readonly AppSettings _liveSettings;

    public CloseBehaviorService(ISettingsService settingsService, AppSettings liveSettings)
    {
        _settingsService = settingsService;
        _liveSettings = liveSettings;
    }

    public event Action? Changed;

    public string Get()
    {
        try
        {
            return CloseBehaviors.Normalize(_settingsService.Get().CloseBehavior);
        }
        catch
        {
            // Settings that cannot be read fall back to Ask.
            return CloseBehaviors.Ask;
        }
    }

    public void Set(string behavior)
    {
        behavior = CloseBehaviors.Normalize(behavior);
        // Don't write into _liveSettings before the store reports success: a later unrelated settings save
        // shouldn't silently persist a value that was never confirmed stored.
        var settings = _settingsService.Get();
        // When the value is already stored, only the live copy is synced: nothing is written and
        // Changed is not raised.
        if (CloseBehaviors.Normalize(settings.CloseBehavior) == behavior)
        {
            _liveSettings.CloseBehavior = behavior;
            return;
        }
        settings.CloseBehavior = behavior;
        // If Save throws, the live copy and the Changed event are both skipped.
        _settingsService.Save(settings);
        _liveSettings.CloseBehavior = behavior;
        Changed?.Invoke();
    }
}
