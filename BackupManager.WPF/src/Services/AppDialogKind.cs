namespace BackupManager.WPF.Services;

/// <summary>The look of an app dialog: its icon and colours.</summary>
public enum AppDialogKind
{
    Info,
    Success,
    Warning,
    Error,
    Question
}

/// <summary>How an update install ended.</summary>
public enum UpdateInstallStatus
{
    Installed,
    UpToDate,
    Failed
}
