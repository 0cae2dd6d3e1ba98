// Stand-in for SQL Server: an ADO.NET provider (factory, connection, command) that Core's SqlServerHelper
// uses in place of SqlClient. Each server name is a folder under Root; SqlEngine carries out the statements.
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;

namespace BackupManager.SqlServerStandIn;

/// <summary>The provider; set it as Core's SqlServerHelper.Factory.</summary>
public sealed class StandInSqlFactory : DbProviderFactory
{
    public static readonly StandInSqlFactory Instance = new();

    /// <summary>Each server's databases live in a folder below this one.</summary>
    public string Root { get; set; } = Path.Combine(Path.GetTempPath(), "sqlserver-standin");

    public override DbConnection CreateConnection() => new StandInSqlConnection(this);
    public override DbCommand CreateCommand() => new StandInSqlCommand();
    public override DbParameter CreateParameter() => new StandInSqlParameter();
    public override DbConnectionStringBuilder CreateConnectionStringBuilder() => new();

    internal string ServerFolder(string server)
    {
        var name = string.Concat(server.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '\\' ? '_' : c));
        return Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
    }
}

/// <summary>A SQL Server error as the stand-in raises it (number and message as SQL Server gives them).</summary>
public sealed class StandInSqlException(string message, int number) : DbException(message, number)
{
    public int Number { get; } = number;
}

public sealed class StandInSqlConnection(StandInSqlFactory factory) : DbConnection
{
    private ConnectionState _state;
    private string? _database;

    [AllowNull] public override string ConnectionString { get; set; } = "";
    public override string Database => _database ?? (Get("Initial Catalog", "Database") is { Length: > 0 } db ? db : "master");
    public override string DataSource => Get("Data Source", "Server");
    public override string ServerVersion => "16.00.4000";
    public override ConnectionState State => _state;
    internal SqlEngine Engine => new(factory.ServerFolder(DataSource));

    public override void ChangeDatabase(string databaseName) => _database = databaseName;
    public override void Close() => _state = ConnectionState.Closed;

    public override void Open()
    {
        if (string.IsNullOrWhiteSpace(DataSource))
            throw new StandInSqlException("A network-related or instance-specific error occurred: no server name was given.", 53);
        Engine.CheckCanOpen(Database);
        _state = ConnectionState.Open;
    }

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();
    protected override DbCommand CreateDbCommand() => new StandInSqlCommand { Connection = this };

    private string Get(params string[] keys)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
        foreach (var key in keys)
            if (builder.TryGetValue(key, out var value)) return value?.ToString() ?? "";
        return "";
    }
}

public sealed class StandInSqlCommand : DbCommand
{
    private CancellationTokenSource _cancel = new();

    [AllowNull] public override string CommandText { get; set; } = "";
    public override int CommandTimeout { get; set; } = 30;
    public override CommandType CommandType { get; set; } = CommandType.Text;
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; }
    protected override DbConnection? DbConnection { get; set; }
    protected override DbParameterCollection DbParameterCollection { get; } = new StandInSqlParameters();
    protected override DbTransaction? DbTransaction { get; set; }

    public override void Cancel() => _cancel.Cancel();
    public override void Prepare() { }
    protected override DbParameter CreateDbParameter() => new StandInSqlParameter();

    public override int ExecuteNonQuery() => ExecuteNonQueryAsync(default).GetAwaiter().GetResult();
    public override object? ExecuteScalar() => ExecuteScalarAsync(default).GetAwaiter().GetResult();
    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => ExecuteDbDataReaderAsync(behavior, default).GetAwaiter().GetResult();

    public override async Task<int> ExecuteNonQueryAsync(CancellationToken ct) => (await RunAsync(ct)).Affected;

    public override async Task<object?> ExecuteScalarAsync(CancellationToken ct) =>
        (await RunAsync(ct)).Table is { Rows.Count: > 0 } t ? t.Rows[0][0] : null;

    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken ct) =>
        ((await RunAsync(ct)).Table ?? new DataTable()).CreateDataReader();

    private async Task<SqlEngine.Result> RunAsync(CancellationToken ct)
    {
        if (Connection is not StandInSqlConnection { State: ConnectionState.Open } connection)
            throw new InvalidOperationException("ExecuteNonQuery requires an open and available Connection.");
        _cancel = new CancellationTokenSource();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cancel.Token);
        var parameters = Parameters.Cast<DbParameter>().ToDictionary(p => p.ParameterName.TrimStart('@'), p => p.Value, StringComparer.OrdinalIgnoreCase);
        return await connection.Engine.ExecuteAsync(CommandText, connection.Database, parameters, linked.Token);
    }
}

public sealed class StandInSqlParameter : DbParameter
{
    public override DbType DbType { get; set; } = DbType.String;
    public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    public override bool IsNullable { get; set; }
    [AllowNull] public override string ParameterName { get; set; } = "";
    public override int Size { get; set; }
    [AllowNull] public override string SourceColumn { get; set; } = "";
    public override bool SourceColumnNullMapping { get; set; }
    public override object? Value { get; set; }
    public override void ResetDbType() => DbType = DbType.String;
}

internal sealed class StandInSqlParameters : DbParameterCollection
{
    private readonly List<DbParameter> _items = new();

    public override int Count => _items.Count;
    public override object SyncRoot => _items;
    public override int Add(object value) { _items.Add((DbParameter)value); return _items.Count - 1; }
    public override void AddRange(Array values) { foreach (var v in values) Add(v!); }
    public override void Clear() => _items.Clear();
    public override bool Contains(object value) => _items.Contains((DbParameter)value);
    public override bool Contains(string value) => IndexOf(value) >= 0;
    public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
    public override IEnumerator GetEnumerator() => _items.GetEnumerator();
    public override int IndexOf(object value) => _items.IndexOf((DbParameter)value);
    public override int IndexOf(string parameterName) => _items.FindIndex(p => string.Equals(p.ParameterName.TrimStart('@'), parameterName.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
    public override void Insert(int index, object value) => _items.Insert(index, (DbParameter)value);
    public override void Remove(object value) => _items.Remove((DbParameter)value);
    public override void RemoveAt(int index) => _items.RemoveAt(index);
    public override void RemoveAt(string parameterName) => _items.RemoveAt(IndexOf(parameterName));
    protected override DbParameter GetParameter(int index) => _items[index];
    protected override DbParameter GetParameter(string parameterName) => _items[IndexOf(parameterName)];
    protected override void SetParameter(int index, DbParameter value) => _items[index] = value;
    protected override void SetParameter(string parameterName, DbParameter value) => _items[IndexOf(parameterName)] = value;
}
