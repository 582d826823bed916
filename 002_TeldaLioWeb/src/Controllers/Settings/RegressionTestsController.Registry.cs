/*
 * Part of a controller that, only in development, reports the current database name and the rows
 * of a test-listing query. It also resolves an integer id by running a chain of scalar queries on
 * one connection. The first non-null result is returned; if none gives one, a new value is read,
 * inserted and returned.
 */
using System.Data;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using MySqlConnector;

namespace TeldaLio.Web.Controllers.Settings;

public sealed partial class RegressionTestsController : ControllerBase
{
    /// <summary>
    /// The queries run in a fixed order, and each later one runs only if all earlier ones returned
    /// null or DBNull, so reordering them changes which id is returned.
    /// </summary>
    private async Task<int> ResolveRegressionTestIdAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using (var cmd = new MySqlCommand(RegressionTestDefinitions.Sql.TableExists, conn))
        {
            var value = await cmd.ExecuteScalarAsync();
            if (value != null && value != DBNull.Value) return Convert.ToInt32(value);
        }
        await using (var cmd = new MySqlCommand(RegressionTestDefinitions.Sql.ColumnExists, conn))
        {
            var value = await cmd.ExecuteScalarAsync();
            if (value != null && value != DBNull.Value) return Convert.ToInt32(value);
        }
        await using (var cmd = new MySqlCommand(RegressionTestDefinitions.Sql.FindingExists, conn))
        {
            var value = await cmd.ExecuteScalarAsync();
            if (value != null && value != DBNull.Value) return Convert.ToInt32(value);
        }
        await using (var cmd = new MySqlCommand(RegressionTestDefinitions.Sql.NextFinding, conn))
        {
            var value = await cmd.ExecuteScalarAsync() ?? throw new InvalidOperationException("Missing table system_licenses");
            var id = Convert.ToInt32(value);
            // The id read above is passed as the insert's parameter and then returned, so the
            // caller gets the same value that was written.
            await using (var insert = new MySqlCommand(RegressionTestDefinitions.Sql.InsertFinding, conn))
            {
                insert.Parameters.AddWithValue(RegressionTestDefinitions.Sql.ParamFinding, id);
                await insert.ExecuteNonQueryAsync();
                return id;
            }
        }
    }

    [HttpGet]
    public async Task<IActionResult> Get()
    {
        // Outside development this returns 404 before any permission check or database work.
        if (!_env.IsDevelopment()) return NotFound(new { error = "Not found." });
        await _permissions.EnsureSystemAdminAsync(_permissions.GetUserId(HttpContext), "settings.manage");

        var tests = new List<object>();
        var databaseName = "";
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using (var cmd = new MySqlCommand("SELECT DATABASE()", conn))
        {
            // A null result, as when no default schema is selected, becomes an empty string.
            databaseName = (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
        }

        await using (var cmd = new MySqlCommand(RegressionTestDefinitions.Sql.ListTests, conn))
        await using (var reader = await cmd.ExecuteReaderAsync())
        {
            // Columns are read by position: a NULL name or status becomes null, and column 3 gives
            // true only for 1, false for any other integer, and null for NULL.
            while (await reader.ReadAsync())
                tests.Add(new
                {
                    id = reader.GetInt32(0),
                    name = reader.IsDBNull(1) ? null : reader.GetString(1),
                    status = reader.IsDBNull(2) ? null : reader.GetString(2),
                    passed = reader.IsDBNull(3) ? (bool?)null : reader.GetInt32(3) == 1
                });
        }
        return Ok(new { database = databaseName, tests });
    }
}
