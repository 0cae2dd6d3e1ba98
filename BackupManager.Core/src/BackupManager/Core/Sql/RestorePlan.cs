using BackupManager.Core.Localization;

namespace BackupManager.Core.Sql;

/// <summary>A chain of backups to restore, built by <see cref="RestorePlanner"/>.</summary>
public class RestorePlan
{
    public bool IsValid { get; set; }
    /// <summary>The reason when invalid; a warning (or empty) when valid.</summary>
    public string Message { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    /// <summary>Full, then at most one differential, then logs, in chain order.</summary>
    public IReadOnlyList<RestorePlanStep> Steps { get; set; } = Array.Empty<RestorePlanStep>();
    /// <summary>The point in time to stop at; null restores to the end of the chain.</summary>
    public DateTime? StopAt { get; set; }
    /// <summary>The latest point the chain reaches.</summary>
    public DateTime RestorableUntil { get; set; }
}

/// <summary>One backup of a plan.</summary>
public class RestorePlanStep(RestoreBackupFile file)
{
    public RestoreBackupFile File { get; } = file;
    public RestoreFileKind Kind => File.Kind;
    public string KindText => Loc.T("restore.kind_" + Kind.ToString().ToLowerInvariant());
    public string FileName => File.FileName;
    public DateTime FinishDate => File.FinishDate;
}
