/*
 * Opens connections to one SQLite file and creates its tables on an instance's first Open. Open
 * turns on WAL journaling and runs every Schema statement once, guarded by a lock and a flag. The
 * static helpers bind named parameters and run a statement on a connection the caller owns.
 * JobStore and SettingsStore open a short-lived connection per call through it.
 */
using BackupManager.Core.Utils;
using Microsoft.Data.Sqlite;

namespace BackupManager.Core.Config;

/// <summary>
/// The one SQLite file that the desktop app and the service share. The schema is made on first open.
/// </summary>
public class AppDatabase
{
    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running them against an existing file changes
    /// nothing. Tables with CHECK (Id = 1) hold at most one row, and Users names are unique
    /// regardless of case.
    /// </summary>
    private static readonly string[] Schema =
    {
        "CREATE TABLE IF NOT EXISTS Settings (Id INTEGER PRIMARY KEY CHECK (Id = 1), Json TEXT NOT NULL, UpdatedUtc TEXT NOT NULL)",
        "CREATE TABLE IF NOT EXISTS License (Id INTEGER PRIMARY KEY CHECK (Id = 1), Code TEXT NOT NULL)",
        "CREATE TABLE IF NOT EXISTS Users (Id INTEGER PRIMARY KEY AUTOINCREMENT, Username TEXT NOT NULL UNIQUE COLLATE NOCASE, " +
            "DisplayName TEXT, PasswordHash TEXT NOT NULL, Role INTEGER NOT NULL, IsActive INTEGER NOT NULL, " +
            "MustChangePassword INTEGER NOT NULL, LastLoginUtc TEXT, Permissions TEXT NOT NULL)",
        "CREATE TABLE IF NOT EXISTS ActivityLog (Id INTEGER PRIMARY KEY AUTOINCREMENT, TimestampUtc TEXT NOT NULL, UserId INTEGER, " +
            "Username TEXT, Action TEXT NOT NULL, Details TEXT, Success INTEGER NOT NULL)",
        "CREATE TABLE IF NOT EXISTS Jobs (Id TEXT PRIMARY KEY, Json TEXT NOT NULL)",
        "CREATE TABLE IF NOT EXISTS History (Id INTEGER PRIMARY KEY AUTOINCREMENT, StartTicks INTEGER NOT NULL, Json TEXT NOT NULL)",
        "CREATE INDEX IF NOT EXISTS IX_History_Start ON History (StartTicks)",
        "CREATE TABLE IF NOT EXISTS Runs (RunId TEXT PRIMARY KEY, Active INTEGER NOT NULL, StartedTicks INTEGER NOT NULL, UpdatedTicks INTEGER NOT NULL, Command INTEGER, Json TEXT NOT NULL)",
        "CREATE TABLE IF NOT EXISTS BotConfig (Id INTEGER PRIMARY KEY CHECK (Id = 1), Json TEXT NOT NULL, UpdatedUtc TEXT NOT NULL)",
        "CREATE TABLE IF NOT EXISTS VmHosts (Id TEXT PRIMARY KEY, Sort INTEGER NOT NULL, Json TEXT NOT NULL)",
        "CREATE TABLE IF NOT EXISTS VmJobs (Id TEXT PRIMARY KEY, Sort INTEGER NOT NULL, Json TEXT NOT NULL)",
        "CREATE TABLE IF NOT EXISTS VmOperations (Id TEXT PRIMARY KEY, Sort INTEGER NOT NULL, Json TEXT NOT NULL)",
        "CREATE TABLE IF NOT EXISTS VmInventory (HostId TEXT NOT NULL, Id TEXT NOT NULL, Json TEXT NOT NULL, PRIMARY KEY (HostId, Id))",
        "CREATE TABLE IF NOT EXISTS VmDiscovery (Id INTEGER PRIMARY KEY CHECK (Id = 1), LastTicks INTEGER)",
    };

    /// <summary>
    /// Per instance: a second AppDatabase on the same path runs the schema again, which the IF NOT
    /// EXISTS clauses make harmless.
    /// </summary>
    private readonly object _schemaLock = new();
    private bool _schemaReady;

    public AppDatabase() : this(AppPaths.DatabaseFile) { }

    public AppDatabase(string path)
    {
        Path = path;
    }

    public string Path { get; }

    /// <summary>An open connection; the caller disposes it.</summary>
    public SqliteConnection Open()
    {
        // ReadWriteCreate creates the file when it is missing; DefaultTimeout is the command
        // timeout in seconds.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            DefaultTimeout = 30,
        }.ToString());
        connection.Open();
        // The flag is set only after every statement succeeds, so a failure leaves it false and
        // the next Open tries again.
        lock (_schemaLock)
        {
            if (!_schemaReady)
            {
                // WAL mode is kept in the database file itself and lets readers go on while a
                // writer commits, as the desktop app and the service may use the file at once.
                Execute(connection, "PRAGMA journal_mode=WAL");
                foreach (var statement in Schema) Execute(connection, statement);
                _schemaReady = true;
            }
        }
        return connection;
    }

    /// <summary>A command with its parameters bound; null values are stored as NULL.</summary>
    public static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object? Value)[] args)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        // A parameter cannot take a C# null, so null becomes DBNull.Value and is stored as NULL.
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    public static object? Scalar(SqliteConnection connection, string sql, params (string Name, object? Value)[] args)
    {
        using var command = Command(connection, sql, args);
        // The first column of the first row, or null when no row comes back.
        return command.ExecuteScalar();
    }

    public static int Execute(SqliteConnection connection, string sql, params (string Name, object? Value)[] args)
    {
        using var command = Command(connection, sql, args);
        // Returns the number of rows changed.
        return command.ExecuteNonQuery();
    }
}
