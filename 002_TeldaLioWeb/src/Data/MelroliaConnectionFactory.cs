using System.Data.Common;
using MySqlConnector;

namespace TeldaLio.Web.Data;

/// <summary>
/// Single source of truth for opening database connections.
/// Defaults the advanced tuning flags this codebase relies on
/// (user variables for sequences, command timeout for long computations)
/// while leaving the ConnectionString itself under operator control.
/// </summary>
public sealed class MelroliaConnectionFactory
{
    private readonly string _connectionString;

    public ISqlDialect Dialect { get; } = new MySqlDialect();

    public MelroliaConnectionFactory(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // DatabaseProvider is optional; MySQL is the only deployment target.
        var provider = (configuration["DatabaseProvider"] ?? "mysql").Trim().ToLowerInvariant();
        // Any value other than "mysql", after trimming and case folding, stops startup here
        // instead of failing on first use.
        if (provider != "mysql")
            throw new NotSupportedException($"TeldaLio.BackOffice requires MySQL/MariaDB, but DatabaseProvider is configured as '{provider}'.");
        _connectionString = BuildConnectionString(configuration);
    }

    public MySqlConnection CreateConnection() => new MySqlConnection(_connectionString);

    /// <summary>A new connection, already open.</summary>
    public async Task<MySqlConnection> OpenAsync()
    {
        var conn = CreateConnection(); await conn.OpenAsync(); return conn;
    }

    /// <summary>Database name resolved from the connection string.</summary>
    public string DatabaseName =>
        new MySqlConnectionStringBuilder(_connectionString).Database ?? "";

    private static string BuildConnectionString(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        var raw = configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("MissingConfiguration: ConnectionStrings:DefaultConnection must be configured.");

        // User variables are forced on regardless of the raw string, since SQL in this codebase
        // relies on them.
        var builder = new MySqlConnectionStringBuilder(raw)
        {
            AllowUserVariables = true,
        };

        // This is a substring test, so "ConnectionIdleTimeout" in the raw string also counts as
        // "ConnectionTimeout" and suppresses the 30-second default.
        if (!raw.Contains("ConnectionTimeout", StringComparison.OrdinalIgnoreCase))
        {
            builder["ConnectionTimeout"] = 30;
        }

        if (!raw.Contains("ConnectionIdleTimeout", StringComparison.OrdinalIgnoreCase))
        {
            builder["ConnectionIdleTimeout"] = 180;
        }

        // Matches only the spaced spelling; a raw "DefaultCommandTimeout" key is not detected and
        // gets overwritten with 180 seconds.
        if (!raw.Contains("Default Command Timeout", StringComparison.OrdinalIgnoreCase))
        {
            builder.DefaultCommandTimeout = 180;
        }

        return builder.ConnectionString;
    }
}
