using System.Data.Common;
using BackupManager.Core.Models;
using Microsoft.Data.SqlClient;

namespace BackupManager.Core.Sql;

/// <summary>Talks to one SQL Server database: connection test, backups, log shrink and job scripts.</summary>
public class SqlServerHelper
{
    private readonly SqlConnectionSettings _settings;

    public SqlServerHelper(SqlConnectionSettings settings)
    {
        _settings = settings;
    }

    /// <summary>The one point where every SQL Server connection is made; SqlClient's unless a test or try sets another.</summary>
    public static DbProviderFactory Factory { get; set; } = SqlClientFactory.Instance;

    /// <summary>An unopened connection to <paramref name="database"/> (default: the settings' database).</summary>
    public DbConnection CreateConnection(string? database = null)
    {
        var builder = Factory.CreateConnectionStringBuilder() ?? new DbConnectionStringBuilder();
        builder["Data Source"] = _settings.Server;
        builder["Initial Catalog"] = database ?? _settings.Database;
        if (_settings.IntegratedSecurity) builder["Integrated Security"] = true;
        else
        {
            builder["User ID"] = _settings.Username;
            builder["Password"] = _settings.Password;
        }
        builder["Connect Timeout"] = _settings.Timeout > 0 ? _settings.Timeout : 30;
        builder["TrustServerCertificate"] = true;
        var connection = Factory.CreateConnection()!;
        connection.ConnectionString = builder.ConnectionString;
        return connection;
    }

    public async Task<DbConnection> OpenAsync(string? database, CancellationToken ct)
    {
        var connection = CreateConnection(database);
        try { await connection.OpenAsync(ct); }
        catch { await connection.DisposeAsync(); throw; }
        return connection;
    }

    /// <summary>Opens the database and runs a test query; the detail is the error text on failure.</summary>
    public async Task<(bool ok, string detail)> TestConnectionDetailedAsync()
    {
        try
        {
            await using var connection = await OpenAsync(null, CancellationToken.None);
            await using var command = Command(connection, "SELECT 1", _settings.Timeout);
            await command.ExecuteScalarAsync();
            return (true, "");
        }
        catch (Exception ex) when (ex is DbException or InvalidOperationException or ArgumentException)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>Runs <paramref name="sql"/> with its parameters on <paramref name="database"/>; no timeout.</summary>
    public async Task<object?> ExecuteAsync(string? database, string sql, CancellationToken ct, params (string Name, object? Value)[] args)
    {
        await using var connection = await OpenAsync(database, ct);
        await using var command = Command(connection, sql, 0, args);
        return await command.ExecuteScalarAsync(ct);
    }

    /// <summary>Backs the database up to <paramref name="file"/> (overwriting it).</summary>
    public Task BackupAsync(SqlBackupType type, string file, CancellationToken ct) => ExecuteAsync("master", type switch
    {
        SqlBackupType.Full => "BACKUP DATABASE @db TO DISK = @disk WITH INIT, NAME = @name",
        SqlBackupType.Differential => "BACKUP DATABASE @db TO DISK = @disk WITH DIFFERENTIAL, INIT, NAME = @name",
        _ => "BACKUP LOG @db TO DISK = @disk WITH INIT, NAME = @name",
    }, ct, ("@db", _settings.Database), ("@disk", file), ("@name", Path.GetFileNameWithoutExtension(file)));

    /// <summary>Shrinks the database's log file.</summary>
    public async Task ShrinkLogAsync(CancellationToken ct)
    {
        var name = await ExecuteAsync(null, "SELECT name FROM sys.database_files WHERE type = 1", ct);
        await ExecuteAsync(null, "DBCC SHRINKFILE (@file, 0)", ct, ("@file", name));
    }

    /// <summary>Runs an enabled job script on the database.</summary>
    public Task RunScriptAsync(SqlScript? script, CancellationToken ct) =>
        script is { Enabled: true } && !string.IsNullOrWhiteSpace(script.CommandText) ? ExecuteAsync(null, script.CommandText, ct) : Task.CompletedTask;

    private static DbCommand Command(DbConnection connection, string sql, int timeout, params (string Name, object? Value)[] args)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = timeout;
        foreach (var (name, value) in args)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
        return command;
    }
}
