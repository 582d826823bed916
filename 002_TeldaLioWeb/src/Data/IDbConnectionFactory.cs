using System.Dynamic;
using MySqlConnector;

namespace TeldaLio.Web.Data;

/// <summary>Opens a <see cref="DbSession"/>: an open connection with small query helpers.</summary>
public interface IDbConnectionFactory
{
    DbSession Create();
}

/// <summary>The <see cref="IDbConnectionFactory"/> over the application's connection factory.</summary>
public sealed class DbSessionFactory(MelroliaConnectionFactory db) : IDbConnectionFactory
{
    public DbSession Create()
    {
        var conn = db.CreateConnection();
        conn.Open();
        return new DbSession(conn);
    }
}

/// <summary>An open connection; rows come back as dynamic objects keyed by column name.</summary>
public sealed class DbSession(MySqlConnection connection) : IDisposable
{
    public MySqlConnection? Connection { get; } = connection;

    public async Task<List<dynamic>> QueryAsync(string sql, params (string Name, object? Value)[] args)
    {
        await using var cmd = Command(sql, args);
        await using var r = await cmd.ExecuteReaderAsync();
        var rows = new List<dynamic>();
        while (await r.ReadAsync())
        {
            IDictionary<string, object?> row = new ExpandoObject();
            for (var i = 0; i < r.FieldCount; i++) row[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    public async Task<int> ExecuteAsync(string sql, params (string Name, object? Value)[] args)
    {
        await using var cmd = Command(sql, args);
        return await cmd.ExecuteNonQueryAsync();
    }

    private MySqlCommand Command(string sql, (string Name, object? Value)[] args)
    {
        var cmd = Connection!.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        return cmd;
    }

    public void Dispose() => Connection?.Dispose();
}
