/*
 * Handles create, read, update and delete for the Stores table over MySQL, with each public method
 * opening and disposing its own connection from the injected factory. Read methods map rows into
 * Store records through the DbRows helpers, treating an IsDefault value of 1 as true. Create and
 * update validate the request first, then run one transaction that checks the name is unique,
 * clears the existing default when the request asks to be default, and writes the row. Any failure
 * there rolls back and rethrows. Deletion is refused while any invoice still references the store.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed class StoreService
{
    /// <summary>
    /// Held for the service's lifetime; no connection is kept between calls.
    /// </summary>
    private readonly MelroliaConnectionFactory db;

    public StoreService(MelroliaConnectionFactory db)
    {
        this.db = db;
    }

    /// <summary>
    /// A blank or whitespace q returns every store; otherwise a store matches when its name or
    /// phone contains the trimmed text. For example, " 0912 " becomes "0912" and matches phone
    /// "09121234567". The default store sorts first, then the rest by name.
    /// </summary>
    public async Task<IReadOnlyList<Store>> GetStoresAsync(string? q)
    {
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var command = new MySqlCommand(
            """
            SELECT StoreId, StoreName, StoreAddress, StoreKeeperName, Phone, IsDefault
            FROM Stores
            WHERE @q IS NULL OR StoreName LIKE CONCAT('%', @q, '%') OR Phone LIKE CONCAT('%', @q, '%')
            ORDER BY IsDefault DESC, StoreName;
            """,
            connection);
        // Passing DBNull makes "@q IS NULL" true, so the WHERE clause filters nothing.
        command.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(q) ? DBNull.Value : q.Trim());
        await using var reader = await command.ExecuteReaderAsync();
        var items = new List<Store>();
        while (await reader.ReadAsync())
        {
            // Only an IsDefault of exactly 1 maps to true; any other number maps to false.
            items.Add(new Store(
                DbRows.Int(reader, "StoreId"),
                DbRows.Text(reader, "StoreName"),
                DbRows.Text(reader, "StoreAddress"),
                DbRows.Text(reader, "StoreKeeperName"),
                DbRows.Text(reader, "Phone"),
                DbRows.Int(reader, "IsDefault") == 1));
        }
        return items;
    }

    public async Task<Store?> GetStoreByIdAsync(int id)
    {
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var command = new MySqlCommand(
            "SELECT StoreId, StoreName, StoreAddress, StoreKeeperName, Phone, IsDefault FROM Stores WHERE StoreId = @id;",
            connection);
        command.Parameters.AddWithValue("@id", id);
        await using var reader = await command.ExecuteReaderAsync();
        // An unknown id yields null rather than an exception.
        if (!await reader.ReadAsync()) return null;
        return new Store(
            DbRows.Int(reader, "StoreId"),
            DbRows.Text(reader, "StoreName"),
            DbRows.Text(reader, "StoreAddress"),
            DbRows.Text(reader, "StoreKeeperName"),
            DbRows.Text(reader, "Phone"),
            DbRows.Int(reader, "IsDefault") == 1);
    }

    public async Task<Store> CreateStoreAsync(SaveStoreRequest request)
    {
        // Validation runs before any connection is opened, so a bad request never reaches the
        // database.
        Validate(request);
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            // A null excludeId makes every existing row count as a name clash.
            await EnsureUniqueNameAsync(connection, transaction, null, request.StoreName);
            // Clearing inside the same transaction means a later failed insert rolls back and
            // restores the previous default.
            if (request.IsDefault)
            {
                await ClearDefaultStoresAsync(connection, transaction);
            }

            // LAST_INSERT_ID runs in the same batch on the same connection, so ExecuteScalar
            // returns the new StoreId.
            await using var command = new MySqlCommand(
                """
                INSERT INTO Stores (StoreName, StoreAddress, StoreKeeperName, Phone, IsDefault)
                VALUES (@name, @address, @keeper, @phone, @default);
                SELECT LAST_INSERT_ID();
                """,
                connection,
                transaction);
            command.Parameters.AddWithValue("@name", request.StoreName.Trim());
            // Blank optional fields are stored as NULL, not as empty strings.
            command.Parameters.AddWithValue("@address", string.IsNullOrWhiteSpace(request.StoreAddress) ? DBNull.Value : request.StoreAddress.Trim());
            command.Parameters.AddWithValue("@keeper", string.IsNullOrWhiteSpace(request.StoreKeeperName) ? DBNull.Value : request.StoreKeeperName.Trim());
            command.Parameters.AddWithValue("@phone", string.IsNullOrWhiteSpace(request.Phone) ? DBNull.Value : request.Phone.Trim());
            command.Parameters.AddWithValue("@default", request.IsDefault ? 1 : 0);
            var id = Convert.ToInt32(await command.ExecuteScalarAsync());
            await transaction.CommitAsync();
            // The result is built from the request and the new id rather than read back from the
            // table.
            return new Store(id, request.StoreName.Trim(), request.StoreAddress, request.StoreKeeperName, request.Phone, request.IsDefault);
        }
        catch
        {
            // Rolling back before rethrowing lets the caller see the original exception, including
            // a duplicate-name error.
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Returns null when the UPDATE reports zero rows for the id.
    /// </summary>
    public async Task<Store?> UpdateStoreAsync(int id, SaveStoreRequest request)
    {
        Validate(request);
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            // Passing the store's own id lets an update keep its current name without clashing
            // with itself.
            await EnsureUniqueNameAsync(connection, transaction, id, request.StoreName);
            if (request.IsDefault)
            {
                await ClearDefaultStoresAsync(connection, transaction);
            }

            await using var command = new MySqlCommand(
                """
                UPDATE Stores SET StoreName=@name, StoreAddress=@address, StoreKeeperName=@keeper, Phone=@phone, IsDefault=@default
                WHERE StoreId=@id;
                SELECT ROW_COUNT();
                """,
                connection,
                transaction);
            command.Parameters.AddWithValue("@name", request.StoreName.Trim());
            command.Parameters.AddWithValue("@address", string.IsNullOrWhiteSpace(request.StoreAddress) ? DBNull.Value : request.StoreAddress.Trim());
            command.Parameters.AddWithValue("@keeper", string.IsNullOrWhiteSpace(request.StoreKeeperName) ? DBNull.Value : request.StoreKeeperName.Trim());
            command.Parameters.AddWithValue("@phone", string.IsNullOrWhiteSpace(request.Phone) ? DBNull.Value : request.Phone.Trim());
            command.Parameters.AddWithValue("@default", request.IsDefault ? 1 : 0);
            command.Parameters.AddWithValue("@id", id);
            // SELECT ROW_COUNT() runs in the same batch as the UPDATE, so ExecuteScalar reads that
            // statement's row count.
            var rows = Convert.ToInt32(await command.ExecuteScalarAsync());
            await transaction.CommitAsync();
            return rows == 0 ? null : new Store(id, request.StoreName.Trim(), request.StoreAddress, request.StoreKeeperName, request.Phone, request.IsDefault);
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Returns false when no row had the id. It throws before deleting if any invoice still refers
    /// to the store.
    /// </summary>
    public async Task<bool> DeleteStoreAsync(int id)
    {
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var countCommand = new MySqlCommand("SELECT COUNT(*) FROM Invoices WHERE StoreId = @id;", connection);
        countCommand.Parameters.AddWithValue("@id", id);
        if (Convert.ToInt32(await countCommand.ExecuteScalarAsync()) > 0)
        {
            throw new InvalidOperationException("این فروشگاه در فاکتورها استفاده شده است.");
        }
        await using var command = new MySqlCommand("DELETE FROM Stores WHERE StoreId = @id;", connection);
        command.Parameters.AddWithValue("@id", id);
        return await command.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>
    /// The name is required, and its trimmed length may be at most 200 characters. For example, "
    /// abc  " is checked as length 3.
    /// </summary>
    private static void Validate(SaveStoreRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.StoreName)) throw new InvalidOperationException("نام فروشگاه الزامی است.");
        if (request.StoreName.Trim().Length > 200) throw new InvalidOperationException("نام فروشگاه نباید بیشتر از ۲۰۰ نویسه باشد.");
    }

    /// <summary>
    /// Unsets the flag on every store, so the row written next in the same transaction is the one
    /// left flagged.
    /// </summary>
    private static async Task ClearDefaultStoresAsync(MySqlConnection connection, MySqlTransaction transaction)
    {
        await using var cmd = new MySqlCommand("UPDATE Stores SET IsDefault = 0 WHERE IsDefault = 1;", connection, transaction);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Matches the trimmed name exactly against StoreName. It throws when any row matches other
    /// than excludeId, and the message appends the name as passed in.
    /// </summary>
    private static async Task EnsureUniqueNameAsync(MySqlConnection connection, MySqlTransaction transaction, int? excludeId, string name)
    {
        await using var cmd = new MySqlCommand(
            """
            SELECT COUNT(*) FROM Stores
            WHERE StoreName = @name AND (@excludeId IS NULL OR StoreId <> @excludeId);
            """,
            connection,
            transaction);
        cmd.Parameters.AddWithValue("@name", name.Trim());
        cmd.Parameters.AddWithValue("@excludeId", excludeId.HasValue ? excludeId.Value : DBNull.Value);
        if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0)
        {
            throw new InvalidOperationException("فروشگاهی با این نام وجود دارد: " + name);
        }
    }
}
