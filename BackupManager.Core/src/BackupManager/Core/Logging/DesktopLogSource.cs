namespace BackupManager.Core.Logging;

/// <summary>Which program wrote a log event.</summary>
public enum DesktopLogSource
{
    Desktop,
    BackupService
}
