using System.Data.Common;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using BackupManager.Core.Compression;
using BackupManager.Core.Localization;
using BackupManager.Core.Models;

namespace BackupManager.Core.Sql;

public record RestoreResult(bool Success, string Message);

/// <summary>Finds the backups in a folder (also inside the engine's archives) and restores a plan on SQL Server.</summary>
public class SqlRestoreService
{
    /// <summary>Where a scan extracts archives, inside the backup folder so that the server can read them.</summary>
    public const string CacheFolderName = "_restore_cache";
    private readonly ArchiveService _archive;

    public SqlRestoreService(ArchiveService archive)
    {
        _archive = archive;
    }

    /// <summary>Reads the header of every backup in the folder (not its subfolders); archives are extracted into the cache.</summary>
    public async Task<IEnumerable<RestoreBackupFile>> ScanFolderAsync(SqlConnectionSettings db, string folder, string? archivePassword,
        IProgress<string> progress, CancellationToken ct)
    {
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(Loc.F("restore.folder_missing", folder));
        await using var connection = await new SqlServerHelper(db).OpenAsync("master", ct);
        var found = new List<RestoreBackupFile>();
        var groups = Directory.GetFiles(folder).GroupBy(ArchiveService.ArchiveOf)
            .Where(g => IsBackup(g.Key) || Regex.IsMatch(g.Key, @"\.(zip|7z)$", RegexOptions.IgnoreCase))
            .OrderBy(g => g.Count() == 1 && g.Single() == g.Key && IsBackup(g.Key) ? 0 : 1).ThenBy(g => g.Key, StringComparer.Ordinal);
        foreach (var group in groups)
        {
            var name = Path.GetFileName(group.Order(StringComparer.Ordinal).First());
            try
            {
                var backups = new[] { group.Key };
                if (group.Count() > 1 || group.Single() != group.Key || !IsBackup(group.Key))
                {
                    var output = Path.Combine(folder, CacheFolderName, Path.GetFileName(group.Key));
                    if (!Directory.Exists(output) || Directory.GetFiles(output, "*", SearchOption.AllDirectories).Length == 0)
                    {
                        progress.Report(Loc.F("restore.extracting", name));
                        try { await _archive.ExtractAsync(group.ToList(), archivePassword, output, ct); }
                        catch { if (Directory.Exists(output)) Directory.Delete(output, true); throw; }
                    }
                    backups = Directory.GetFiles(output, "*", SearchOption.AllDirectories).Where(IsBackup).ToArray();
                }
                foreach (var bak in backups)
                    if (await ReadHeaderAsync(connection, bak, name, ct) is { } file) found.Add(file);
            }
            catch (Exception ex) when (ex is DbException or IOException or UnauthorizedAccessException or CryptographicException or InvalidDataException)
            {
                progress.Report(Loc.F("restore.skipped", name, ex.Message));
            }
        }
        return found.GroupBy(f => (f.DatabaseName.ToUpperInvariant(), f.Kind, f.FirstLsn, f.LastLsn, f.FinishDate))
            .Select(g => g.First()).OrderBy(f => f.FinishDate).ToList();
    }

    /// <summary>Restores the plan's backups into <paramref name="targetDatabase"/>, first backing it up when a safety folder is given.</summary>
    public async Task<RestoreResult> RestoreAsync(SqlConnectionSettings db, RestorePlan plan, string targetDatabase, bool replaceExisting,
        string? safetyBackupFolder, IProgress<string> progress, CancellationToken ct)
    {
        if (!plan.IsValid || plan.Steps.Count == 0) return new RestoreResult(false, plan.Message);
        var sql = new SqlServerHelper(db);
        try
        {
            if (replaceExisting && safetyBackupFolder is not null)
            {
                Directory.CreateDirectory(safetyBackupFolder);
                var safety = Path.Combine(safetyBackupFolder, $"{targetDatabase}_{DateTime.Now:yyyyMMdd_HHmmss}_pre_restore.bak");
                progress.Report(Loc.F("restore.safety_backup", targetDatabase, safety));
                await sql.ExecuteAsync("master", "BACKUP DATABASE @db TO DISK = @disk WITH COPY_ONLY, INIT, NAME = @name", ct,
                    ("@db", targetDatabase), ("@disk", safety), ("@name", Path.GetFileNameWithoutExtension(safety)));
            }
            var moves = string.Equals(targetDatabase, plan.DatabaseName, StringComparison.OrdinalIgnoreCase)
                ? new List<(string, string)>() : await MovesAsync(sql, plan.Steps[0].File.FilePath, targetDatabase, ct);
            for (var i = 0; i < plan.Steps.Count; i++)
            {
                var step = plan.Steps[i];
                progress.Report(Loc.F("restore.step", i + 1, plan.Steps.Count, step.KindText, step.FileName));
                var options = new List<string> { "NORECOVERY" };
                var args = new List<(string, object?)> { ("@db", targetDatabase), ("@disk", step.File.FilePath) };
                if (i == 0)
                {
                    if (replaceExisting) options.Add("REPLACE");
                    for (var m = 0; m < moves.Count; m++)
                    {
                        options.Add($"MOVE @logical{m} TO @physical{m}");
                        args.Add(($"@logical{m}", moves[m].Item1));
                        args.Add(($"@physical{m}", moves[m].Item2));
                    }
                }
                if (step.Kind == RestoreFileKind.Log && i == plan.Steps.Count - 1 && plan.StopAt is { } stop)
                {
                    options.Add("STOPAT = @stop");
                    args.Add(("@stop", stop));
                }
                await sql.ExecuteAsync("master", $"RESTORE {(step.Kind == RestoreFileKind.Log ? "LOG" : "DATABASE")} @db FROM DISK = @disk WITH {string.Join(", ", options)}",
                    ct, args.ToArray());
            }
            progress.Report(Loc.F("restore.recovering", targetDatabase));
            await sql.ExecuteAsync("master", "RESTORE DATABASE @db WITH RECOVERY", ct, ("@db", targetDatabase));
            return new RestoreResult(true, Loc.F("restore.done", targetDatabase, plan.StopAt ?? plan.RestorableUntil));
        }
        catch (Exception ex) when (ex is DbException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return new RestoreResult(false, Loc.F("restore.failed", targetDatabase, ex.Message));
        }
    }

    /// <summary>Deletes what scans of this folder extracted.</summary>
    public static void ClearCache(string backupFolder)
    {
        var cache = Path.Combine(backupFolder, CacheFolderName);
        if (Directory.Exists(cache)) Directory.Delete(cache, true);
    }

    private static bool IsBackup(string path) => Regex.IsMatch(path, @"\.(bak|trn)$", RegexOptions.IgnoreCase);

    private static async Task<RestoreBackupFile?> ReadHeaderAsync(DbConnection connection, string bak, string name, CancellationToken ct)
    {
        await using var reader = await Reader(connection, "RESTORE HEADERONLY FROM DISK = @disk", bak, ct);
        if (!await reader.ReadAsync(ct)) return null;
        RestoreFileKind? kind = Convert.ToInt32(reader["BackupType"]) switch { 1 => RestoreFileKind.Full, 5 => RestoreFileKind.Differential, 2 => RestoreFileKind.Log, _ => null };
        return kind is null ? null : new RestoreBackupFile
        {
            FilePath = bak, FileName = name, DatabaseName = (string)reader["DatabaseName"], Kind = kind.Value,
            StartDate = (DateTime)reader["BackupStartDate"], FinishDate = (DateTime)reader["BackupFinishDate"],
            FirstLsn = Convert.ToDecimal(reader["FirstLSN"]), LastLsn = Convert.ToDecimal(reader["LastLSN"]),
            CheckpointLsn = Convert.ToDecimal(reader["CheckpointLSN"]), DifferentialBaseLsn = reader["DifferentialBaseLSN"] is DBNull ? 0 : Convert.ToDecimal(reader["DifferentialBaseLSN"]),
        };
    }

    /// <summary>New file names for a restore under another name, so the original database's files stay untouched.</summary>
    private static async Task<List<(string, string)>> MovesAsync(SqlServerHelper sql, string bak, string target, CancellationToken ct)
    {
        await using var connection = await sql.OpenAsync("master", ct);
        await using var reader = await Reader(connection, "RESTORE FILELISTONLY FROM DISK = @disk", bak, ct);
        var moves = new List<(string, string)>();
        var counts = new Dictionary<string, int>();
        while (await reader.ReadAsync(ct))
        {
            var physical = (string)reader["PhysicalName"];
            var type = (string)reader["Type"];
            var n = counts[type] = counts.GetValueOrDefault(type) + 1;
            var folder = physical[..(physical.LastIndexOfAny(new[] { '\\', '/' }) + 1)];
            moves.Add(((string)reader["LogicalName"], folder + target + (type == "L" ? "_log" : "") + (n > 1 ? "_" + n : "") + Path.GetExtension(physical)));
        }
        return moves;
    }

    private static async Task<DbDataReader> Reader(DbConnection connection, string sql, string disk, CancellationToken ct)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        var parameter = command.CreateParameter();
        (parameter.ParameterName, parameter.Value) = ("@disk", disk);
        command.Parameters.Add(parameter);
        return await command.ExecuteReaderAsync(ct);
    }
}
