/*
 * Reads and maintains rows of the Units table through MySQL. Each public method opens its own
 * connection from the injected factory and disposes of it on return. Create and update run
 * Validate first, then EnsureUniqueNameAsync on the same open connection, and only then write.
 * Delete first refuses when any Applications row references the unit. Names are trimmed before
 * they are compared or stored, and rule violations surface as InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;

namespace TeldaLio.Web.Services;

public sealed class UnitService
{
    private readonly MelroliaConnectionFactory _db;

    public UnitService(MelroliaConnectionFactory db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<Unit>> GetUnitsAsync(string? q)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        // A null @q turns the filter off, so blank or whitespace-only search text lists every
        // unit. Otherwise the match is a substring match: for example, q " kg " is trimmed to "kg"
        // and matched as '%kg%'.
        const string sql = @"SELECT UnitID, UnitName FROM Units WHERE (@q IS NULL OR UnitName LIKE CONCAT('%', @q, '%')) ORDER BY UnitName";
        await using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(q) ? DBNull.Value : q.Trim());

        await using var reader = await command.ExecuteReaderAsync();
        var list = new List<Unit>();
        while (await reader.ReadAsync())
        {
            list.Add(new Unit(DbRows.Int(reader, "UnitID"), DbRows.Text(reader, "UnitName")));
        }
        return list;
    }

    /// <summary>
    /// Returns null when no row has the given id, rather than throwing.
    /// </summary>
    public async Task<Unit?> GetUnitByIdAsync(int id)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        const string sql = "SELECT UnitID, UnitName FROM Units WHERE UnitID = @id LIMIT 1";
        await using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddWithValue("@id", id);

        await using var reader = await command.ExecuteReaderAsync();
        if (await reader.ReadAsync())
        {
            return new Unit(DbRows.Int(reader, "UnitID"), DbRows.Text(reader, "UnitName"));
        }
        return null;
    }

    public async Task<Unit> CreateUnitAsync(SaveUnitRequest request)
    {
        Validate(request);

        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        // Passing null as excludeId makes any existing row with the same trimmed name a conflict.
        await EnsureUniqueNameAsync(connection, null, request.UnitName);

        // Both statements run in one command on one connection, so last_insert_id() yields the id
        // generated by this INSERT, and ExecuteScalarAsync reads it from the second statement's
        // result.
        const string sql = @"INSERT INTO Units (UnitName) VALUES (@UnitName); SELECT last_insert_id();";
        await using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddWithValue("@UnitName", request.UnitName.Trim());

        var newId = Convert.ToInt32(await command.ExecuteScalarAsync());
        return new Unit(newId, request.UnitName.Trim());
    }

    public async Task<Unit?> UpdateUnitAsync(int id, SaveUnitRequest request)
    {
        Validate(request);

        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        // Excluding the unit's own id lets a unit keep its current name without counting itself as
        // a duplicate.
        await EnsureUniqueNameAsync(connection, id, request.UnitName);

        const string sql = @"UPDATE Units SET UnitName = @UnitName WHERE UnitID = @id; SELECT ROW_COUNT();";
        await using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddWithValue("@UnitName", request.UnitName.Trim());
        command.Parameters.AddWithValue("@id", id);

        var rows = Convert.ToInt32(await command.ExecuteScalarAsync());
        // Null is returned whenever ROW_COUNT() reports zero rows for the UPDATE.
        if (rows == 0) return null;

        return new Unit(id, request.UnitName.Trim());
    }

    /// <summary>
    /// Returns false when no row had the id, and throws instead when the unit is still referenced.
    /// </summary>
    public async Task<bool> DeleteUnitAsync(int id)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        const string checkSql = "SELECT COUNT(*) FROM Applications WHERE UnitID = @id";
        await using var checkCmd = new MySqlCommand(checkSql, connection);
        checkCmd.Parameters.AddWithValue("@id", id);
        // Any reference count above zero blocks the delete before the DELETE statement runs.
        if (Convert.ToInt32(await checkCmd.ExecuteScalarAsync()) > 0)
        {
            throw new InvalidOperationException("این واحد در حال استفاده در پرونده‌های موجود است و قابل حذف نیست.");
        }

        const string sql = "DELETE FROM Units WHERE UnitID = @id";
        await using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddWithValue("@id", id);

        var rows = await command.ExecuteNonQueryAsync();
        return rows > 0;
    }

    /// <summary>
    /// Length is measured after trimming, so 50 characters surrounded by spaces still passes. A
    /// whitespace-only name fails the first check.
    /// </summary>
    private static void Validate(SaveUnitRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.UnitName))
        {
            throw new InvalidOperationException("نام واحد الزامی است.");
        }
        if (request.UnitName.Trim().Length > 50)
        {
            throw new InvalidOperationException("نام واحد نباید بیشتر از 50 کاراکتر باشد.");
        }
    }

    private static async Task EnsureUniqueNameAsync(MySqlConnection connection, int? excludeId, string name)
    {
        // When @excludeId is NULL the second condition is true for every row, so the count covers
        // all rows with that name.
        const string sql = "SELECT COUNT(*) FROM Units WHERE UnitName = @UnitName AND (@excludeId IS NULL OR UnitID <> @excludeId)";

        await using var cmd = new MySqlCommand(sql, connection);
        cmd.Parameters.AddWithValue("@UnitName", name.Trim());
        // Example: renaming unit 7 to a name held by unit 3 counts 1 and throws, while a name held
        // only by unit 7 counts 0.
        cmd.Parameters.AddWithValue("@excludeId", excludeId.HasValue ? excludeId.Value : DBNull.Value);

        if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0)
        {
            // The message appends the name as received, untrimmed.
            throw new InvalidOperationException("واحدی با این نام از قبل در سیستم ثبت شده است: " + name + ".");
        }
    }
}
