/*
 * Read-only display row for one restore plan step: its position, file kind with text, file name
 * and last-step marker.
 */
using BackupManager.Core.Sql;

namespace BackupManager.WPF.ViewModels;

public sealed class RestorePlanStepItem
{
    public int Index { get; init; }
    public RestoreFileKind Kind { get; init; }
    public string KindText { get; init; } = "";
    public string FileName { get; init; } = "";
    public bool IsLast { get; init; }
    public string FinishText { get; init; } = "";
}
