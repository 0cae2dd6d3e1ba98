using System;
using System.Windows;
using BackupManager.Core.Interfaces;
using BackupManager.Core.Localization;
using Microsoft.Extensions.DependencyInjection;

namespace BackupManager.WPF.Services;

/// <summary>
/// Applies the window-level RTL mirroring at startup. Caveat: the window-level path is the wrong
/// approach, because Fluent Light theme implicit styles override it (their own resource
/// dictionaries merge after MainWindow.xaml's).
/// </summary>
public static class LanguageService
{
    private static bool _flowDirectionApplied = false;

    public static void Initialize(string languageCode)
    {
        Loc.SetLanguage(languageCode);
        // WPF allows OverrideMetadata only once per type and throws on a second call. Later calls
        // still switch Loc's language, but the flow direction stays as first applied, which is why
        // a language change restarts the app.
        if (_flowDirectionApplied) return;
        _flowDirectionApplied = true;
        var direction = Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // Inherits makes this default reach every element that does not set FlowDirection itself.
        FrameworkElement.FlowDirectionProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(direction,
                FrameworkPropertyMetadataOptions.Inherits |
                FrameworkPropertyMetadataOptions.AffectsParentArrange));
    }

    /// <summary>
    /// This reads Loc's current language, which can differ from the direction actually applied at
    /// startup.
    /// </summary>
    public static FlowDirection CurrentFlowDirection =>
        Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    public static MessageBoxOptions MessageBoxOptions =>
        Loc.IsRtl ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : MessageBoxOptions.None;

    /// <summary>
    /// Changes the UI language. Returns true if the app restarted (i.e. the caller
    /// should skip any other follow-up work, since we are already exiting), false if
    /// the language was already set or the choice could not be saved.
    /// </summary>
    public static bool ChangeLanguageAndRestart(string languageCode)
    {
        // The same language in any letter case returns false without saving anything.
        if (string.Equals(languageCode, Loc.CurrentLanguage, StringComparison.OrdinalIgnoreCase))
            return false;

        try
        {
            var settingsService = App.Services.GetRequiredService<ISettingsService>();
            var settings = settingsService.Get();
            settings.Language = languageCode;
            settingsService.Save(settings);
        }
        catch
        {
            return false;
        }

        return Restart();
    }

    private static bool Restart()
    {
        try
        {
            var exe = Environment.ProcessPath;
            // Without an executable path this returns false, but the new language is already saved
            // and applies on the next start.
            if (string.IsNullOrWhiteSpace(exe)) return false;

            // The new instance is launched before this one begins shutting down.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
            {
                UseShellExecute = true
            });

            // Go through App.ExitApplication(), not Application.Current.Shutdown() directly:
            // the plain Shutdown() path leaves resources the already-launched/about-to-spawn
            // new instance needs (the single-instance named pipe thread, etc.) behind — the UI
            // window disappears but the process keeps running, un-killable from Task Manager
            // (the 'poison new process -> instance count stuck at 2' bug).
            if (Application.Current is App app)
                app.ExitApplication();
            else
                Application.Current?.Shutdown();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
