// Stand-in for SQL Server: carries out the T-SQL statements Core sends on databases kept as JSON files
// (one per database in the server's folder) and writes backups as JSON .bak files (see BackupFile).
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BackupManager.SqlServerStandIn;

/// <summary>One row written by INSERT; its LSN and time let log restores stop at a point in time.</summary>
public record DbRow(long Lsn, DateTime Time, string Table, string Value);

/// <summary>A database file: logical name, physical path, type "D" (data) or "L" (log).</summary>
public record DbFile(string LogicalName, string PhysicalName, string Type);

/// <summary>A database as kept on disk.</summary>
public class DbState
{
    public string Name { get; set; } = "";
    /// <summary>ONLINE or RESTORING.</summary>
    public string State { get; set; } = "ONLINE";
    public long Lsn { get; set; }
    /// <summary>CheckpointLSN of the last full backup (or of the full restored): the base of differentials.</summary>
    public long DiffBaseLsn { get; set; }
    public long LogBackupLsn { get; set; }
    public bool HasFull { get; set; }
    public List<DbFile> Files { get; set; } = new();
    public List<DbRow> Rows { get; set; } = new();
}

/// <summary>
/// The .bak format: one JSON document with the header fields of RESTORE HEADERONLY (BackupType 1 full,
/// 5 differential, 2 log), the file list and the rows the backup carries.
/// </summary>
public class BackupFile
{
    public string Format { get; set; } = "StandInSqlBackup/1";
    public string DatabaseName { get; set; } = "";
    public string BackupName { get; set; } = "";
    public int BackupType { get; set; }
    public DateTime BackupStartDate { get; set; }
    public DateTime BackupFinishDate { get; set; }
    public long FirstLSN { get; set; }
    public long LastLSN { get; set; }
    public long CheckpointLSN { get; set; }
    public long DatabaseBackupLSN { get; set; }
    public long DifferentialBaseLSN { get; set; }
    public List<DbFile> Files { get; set; } = new();
    public List<DbRow> Rows { get; set; } = new();
}

internal sealed class SqlEngine(string folder)
{
    public record Result(DataTable? Table, int Affected);

    private const string V = @"(@\w+|N?'(?:[^']|'')*'|\[[^\]]+\]|[\w.]+)";
    private const RegexOptions O = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    private static readonly object Gate = new();
    private IReadOnlyDictionary<string, object?> _args = new Dictionary<string, object?>();

    public void CheckCanOpen(string database)
    {
        if (database.Equals("master", StringComparison.OrdinalIgnoreCase)) return;
        lock (Gate)
            if (Load(database) is not { State: "ONLINE" })
                throw new StandInSqlException($"Cannot open database \"{database}\" requested by the login. The login failed.", 4060);
    }

    public async Task<Result> ExecuteAsync(string sql, string database, IReadOnlyDictionary<string, object?> args, CancellationToken ct)
    {
        _args = args;
        var result = new Result(null, 0);
        foreach (var statement in Split(Regex.Replace(sql, @"^\s*GO\s*$", ";", RegexOptions.IgnoreCase | RegexOptions.Multiline)))
        {
            ct.ThrowIfCancellationRequested();
            Match m;
            if ((m = Regex.Match(statement, @"^WAITFOR\s+DELAY\s+" + V + "$", O)).Success)
                await Task.Delay(TimeSpan.Parse(Text(m, 1), CultureInfo.InvariantCulture), ct);
            else
                lock (Gate) result = Run(statement, database);
        }
        return result;
    }

    private Result Run(string s, string database)
    {
        Match m;
        if ((m = Regex.Match(s, @"^SELECT\s+(1|@@VERSION|DB_NAME\(\))$", O)).Success)
            return Scalar(m.Groups[1].Value == "1" ? 1 : m.Groups[1].Value.StartsWith('@') ? "Microsoft SQL Server (stand-in)" : database);
        if ((m = Regex.Match(s, @"^CREATE\s+DATABASE\s+" + V + "$", O)).Success)
        {
            var name = Text(m, 1);
            if (Load(name) is not null) throw Error($"Database '{name}' already exists. Choose a different database name.", 1801);
            Save(new DbState { Name = name, Files = { new(name, Path.Combine(folder, name + ".mdf"), "D"), new(name + "_log", Path.Combine(folder, name + "_log.ldf"), "L") } });
            return new Result(null, 1);
        }
        if ((m = Regex.Match(s, @"^BACKUP\s+(DATABASE|LOG)\s+" + V + @"\s+TO\s+DISK\s*=\s*" + V + @"(?:\s+WITH\s+(.*))?$", O)).Success)
            return Backup(m.Groups[1].Value.Equals("LOG", StringComparison.OrdinalIgnoreCase), Text(m, 2), Text(m, 3), Options(m.Groups[4].Value));
        if ((m = Regex.Match(s, @"^RESTORE\s+(HEADERONLY|FILELISTONLY)\s+FROM\s+DISK\s*=\s*" + V + @"(?:\s+WITH\s+.*)?$", O)).Success)
            return ReadBackup(m.Groups[1].Value.Equals("HEADERONLY", StringComparison.OrdinalIgnoreCase), Text(m, 2));
        if ((m = Regex.Match(s, @"^RESTORE\s+(DATABASE|LOG)\s+" + V + @"(?:\s+FROM\s+DISK\s*=\s*" + V + @")?(?:\s+WITH\s+(.*))?$", O)).Success)
            return Restore(m.Groups[1].Value.Equals("LOG", StringComparison.OrdinalIgnoreCase), Text(m, 2), m.Groups[3].Success ? Text(m, 3) : null, Options(m.Groups[4].Value));
        // RAISERROR always throws error 50000 here whatever its severity, unlike SQL Server, where
        // a severity of 10 or lower only sends an informational message and raises no error.
        if ((m = Regex.Match(s, @"^RAISERROR\s*\(\s*" + V + @"\s*,.*\)$", O)).Success)
            throw Error(Text(m, 1), 50000);

        var db = Load(database) ?? throw Error($"Database '{database}' does not exist.", 911);
        if (Regex.IsMatch(s, @"^SELECT\s+name\s+FROM\s+sys\.database_files\s+WHERE\s+type\s*=\s*1$", O))
            return Scalar(db.Files.First(f => f.Type == "L").LogicalName);
        // DBCC SHRINKFILE only checks that the logical file exists and changes nothing, unlike SQL
        // Server, which shrinks the file.
        if ((m = Regex.Match(s, @"^DBCC\s+SHRINKFILE\s*\(\s*" + V + @"\s*(?:,\s*\d+\s*)?\)$", O)).Success)
        {
            if (!db.Files.Any(f => f.LogicalName.Equals(Text(m, 1), StringComparison.OrdinalIgnoreCase)))
                throw Error($"Could not locate file '{Text(m, 1)}' for database '{db.Name}' in sys.database_files.", 8985);
            return new Result(null, 0);
        }
        // INSERT takes any table name without CREATE TABLE, and COUNT(*) on a table never written
        // gives 0, unlike SQL Server, which fails with error 208 for an object that does not
        // exist.
        if ((m = Regex.Match(s, @"^INSERT\s+INTO\s+" + V + @"\s+VALUES\s*\(\s*" + V + @"\s*\)$", O)).Success)
        {
            db.Rows.Add(new DbRow(++db.Lsn, DateTime.Now, Text(m, 1), Text(m, 2)));
            Save(db);
            return new Result(null, 1);
        }
        if ((m = Regex.Match(s, @"^SELECT\s+COUNT\(\*\)\s+FROM\s+" + V + "$", O)).Success)
            return Scalar(db.Rows.Count(r => r.Table.Equals(Text(m, 1), StringComparison.OrdinalIgnoreCase)));
        throw Error($"Incorrect syntax near '{s.Split(' ')[0]}' (the SQL Server stand-in does not carry out this statement).", 102);
    }

    private Result Backup(bool log, string name, string disk, Dictionary<string, string?> with)
    {
        var db = Load(name) ?? throw Error($"Database '{name}' does not exist.", 911);
        var diff = !log && with.ContainsKey("DIFFERENTIAL");
        if ((log || diff) && !db.HasFull)
            throw Error($"BACKUP {(log ? "LOG" : "DATABASE WITH DIFFERENTIAL")} cannot be performed because there is no current database backup.", log ? 4214 : 3035);
        var file = new BackupFile
        {
            DatabaseName = db.Name, BackupName = with.GetValueOrDefault("NAME") ?? "", BackupType = log ? 2 : diff ? 5 : 1,
            BackupStartDate = DateTime.Now, FirstLSN = db.LogBackupLsn, LastLSN = db.Lsn, CheckpointLSN = db.Lsn,
            DatabaseBackupLSN = db.DiffBaseLsn, DifferentialBaseLSN = diff ? db.DiffBaseLsn : 0, Files = db.Files,
            Rows = db.Rows.Where(r => r.Lsn > (log ? db.LogBackupLsn : diff ? db.DiffBaseLsn : 0)).ToList(),
        };
        file.BackupFinishDate = DateTime.Now;
        if (log) db.LogBackupLsn = db.Lsn;
        else if (!diff) (db.HasFull, db.DiffBaseLsn) = (true, db.Lsn);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(disk))!);
        // WriteAllText replaces an existing file, so each .bak holds one backup set and HEADERONLY
        // always reports Position 1, unlike SQL Server, whose default NOINIT appends a new backup
        // set to an existing media file.
        File.WriteAllText(disk, JsonSerializer.Serialize(file));
        Save(db);
        return new Result(null, -1);
    }

    private static BackupFile ReadFile(string disk)
    {
        try { return JsonSerializer.Deserialize<BackupFile>(File.ReadAllText(disk)) is { Format: "StandInSqlBackup/1" } b ? b : throw new FormatException(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw Error($"Cannot open backup device '{disk}'. Operating system error: {ex.Message}", 3201); }
        catch (Exception ex) when (ex is JsonException or FormatException)
        { throw Error($"The media family on device '{disk}' is incorrectly formed. SQL Server cannot process this media family.", 3241); }
    }

    private static Result ReadBackup(bool header, string disk)
    {
        var b = ReadFile(disk);
        var t = new DataTable();
        if (header)
        {
            foreach (var (c, type) in new[] { ("BackupName", typeof(string)), ("BackupType", typeof(int)), ("DatabaseName", typeof(string)), ("Position", typeof(int)),
                ("BackupStartDate", typeof(DateTime)), ("BackupFinishDate", typeof(DateTime)), ("FirstLSN", typeof(decimal)), ("LastLSN", typeof(decimal)),
                ("CheckpointLSN", typeof(decimal)), ("DatabaseBackupLSN", typeof(decimal)), ("DifferentialBaseLSN", typeof(decimal)) })
                t.Columns.Add(c, type);
            t.Rows.Add(b.BackupName, b.BackupType, b.DatabaseName, 1, b.BackupStartDate, b.BackupFinishDate, (decimal)b.FirstLSN, (decimal)b.LastLSN,
                (decimal)b.CheckpointLSN, (decimal)b.DatabaseBackupLSN, (decimal)b.DifferentialBaseLSN);
        }
        else
        {
            t.Columns.Add("LogicalName"); t.Columns.Add("PhysicalName"); t.Columns.Add("Type"); t.Columns.Add("FileId", typeof(int));
            foreach (var (f, i) in b.Files.Select((f, i) => (f, i))) t.Rows.Add(f.LogicalName, f.PhysicalName, f.Type, i + 1);
        }
        return new Result(t, -1);
    }

    private Result Restore(bool log, string name, string? disk, Dictionary<string, string?> with)
    {
        var db = Load(name);
        var recovery = !with.ContainsKey("NORECOVERY");
        if (disk is null)
        {
            if (db is not { State: "RESTORING" }) throw Error($"The database '{name}' is not in a restoring state; RECOVERY cannot be applied.", 3153);
            db.State = "ONLINE";
            Save(db);
            return new Result(null, -1);
        }
        var b = ReadFile(disk);
        if (log != (b.BackupType == 2))
            throw Error($"The backup set on device '{disk}' holds a {(b.BackupType == 2 ? "log" : "database")} backup; use RESTORE {(b.BackupType == 2 ? "LOG" : "DATABASE")}.", 3154);
        if (b.BackupType == 1)
        {
            if (db is { State: "ONLINE" } && !with.ContainsKey("REPLACE"))
                throw Error($"The tail of the log for the database \"{name}\" has not been backed up. Use WITH REPLACE to overwrite it.", 3159);
            var files = b.Files.ToList();
            foreach (var move in with.Where(o => o.Key.StartsWith("MOVE ")))
            {
                var logical = move.Key[5..];
                var i = files.FindIndex(f => f.LogicalName.Equals(logical, StringComparison.OrdinalIgnoreCase));
                if (i < 0) throw Error($"Logical file '{logical}' is not part of database '{b.DatabaseName}'.", 3234);
                files[i] = files[i] with { PhysicalName = move.Value! };
            }
            foreach (var other in All().Where(o => !o.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                foreach (var f in files.Where(f => other.Files.Any(x => x.PhysicalName.Equals(f.PhysicalName, StringComparison.OrdinalIgnoreCase))))
                    throw Error($"The file '{f.PhysicalName}' cannot be overwritten. It is being used by database '{other.Name}'.", 1834);
            db = new DbState { Name = name, Files = files, Rows = b.Rows.ToList(), Lsn = b.LastLSN, DiffBaseLsn = b.CheckpointLSN, LogBackupLsn = b.LastLSN, HasFull = true };
        }
        else
        {
            if (db is not { State: "RESTORING" })
                throw Error($"The database \"{name}\" is not in a restoring state: restore a full backup WITH NORECOVERY first.", 3117);
            if (b.BackupType == 5)
            {
                if (b.DifferentialBaseLSN != db.DiffBaseLsn)
                    throw Error("This differential backup cannot be restored because the database has not been restored to the correct earlier state.", 3136);
                db.Rows = db.Rows.Where(r => r.Lsn <= b.DifferentialBaseLSN).Concat(b.Rows).ToList();
                db.Lsn = db.LogBackupLsn = b.LastLSN;
            }
            else
            {
                if (b.FirstLSN > db.Lsn)
                    throw Error($"The log in this backup set begins at LSN {b.FirstLSN}, which is too recent to apply to the database. An earlier log backup that includes LSN {db.Lsn} can be restored.", 4305);
                if (b.LastLSN < db.Lsn)
                    throw Error($"The log in this backup set terminates at LSN {b.LastLSN}, which is too early to apply to the database.", 4326);
                var stopAt = with.GetValueOrDefault("STOPAT") is { } s ? ParseTime(s) : (DateTime?)null;
                var applied = b.Rows.Where(r => r.Lsn > db.Lsn && (stopAt is null || r.Time <= stopAt)).ToList();
                db.Rows.AddRange(applied);
                db.Lsn = stopAt is null || stopAt >= b.BackupFinishDate ? b.LastLSN : applied.Count > 0 ? applied[^1].Lsn : db.Lsn;
                db.LogBackupLsn = db.Lsn;
            }
        }
        db.State = recovery ? "ONLINE" : "RESTORING";
        Save(db);
        return new Result(null, -1);
    }

    private static DateTime ParseTime(string s) => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    private Dictionary<string, string?> Options(string with)
    {
        var options = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in Split(with, ','))
        {
            Match m;
            if ((m = Regex.Match(part, @"^MOVE\s+" + V + @"\s+TO\s+" + V + "$", O)).Success) options["MOVE " + Text(m, 1)] = Text(m, 2);
            else if ((m = Regex.Match(part, @"^(\w+)\s*=\s*" + V + "$", O)).Success) options[m.Groups[1].Value] = Text(m, 2);
            else options[part] = null;
        }
        return options;
    }

    private string Text(Match m, int group)
    {
        var v = m.Groups[group].Value;
        if (v.StartsWith('@'))
            return _args.TryGetValue(v[1..], out var arg) ? arg is DateTime d ? d.ToString("O", CultureInfo.InvariantCulture) : Convert.ToString(arg, CultureInfo.InvariantCulture) ?? ""
                : throw Error($"Must declare the scalar variable \"{v}\".", 137);
        if (v.StartsWith('[')) return v[1..^1];
        if (v.StartsWith("N'", StringComparison.OrdinalIgnoreCase)) v = v[1..];
        return v.StartsWith('\'') ? v[1..^1].Replace("''", "'") : v;
    }

    private static IEnumerable<string> Split(string sql, char separator = ';')
    {
        var parts = new List<string>();
        var start = 0;
        var quoted = false;
        for (var i = 0; i <= sql.Length; i++)
        {
            if (i < sql.Length && sql[i] == '\'') quoted = !quoted;
            if (i == sql.Length || (!quoted && sql[i] == separator))
            {
                var part = sql[start..i].Trim();
                if (part.Length > 0) parts.Add(part);
                start = i + 1;
            }
        }
        return parts;
    }

    private static Result Scalar(object value)
    {
        var t = new DataTable();
        t.Columns.Add("", value.GetType());
        t.Rows.Add(value);
        return new Result(t, -1);
    }

    private static StandInSqlException Error(string message, int number) => new(message, number);
    private string FileOf(string name) => Path.Combine(folder, name.ToLowerInvariant() + ".json");
    private DbState? Load(string name) => File.Exists(FileOf(name)) ? JsonSerializer.Deserialize<DbState>(File.ReadAllText(FileOf(name))) : null;
    private void Save(DbState db) => File.WriteAllText(FileOf(db.Name), JsonSerializer.Serialize(db));
    private IEnumerable<DbState> All() => Directory.GetFiles(folder, "*.json").Select(f => JsonSerializer.Deserialize<DbState>(File.ReadAllText(f))!);
}
