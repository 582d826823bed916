/*
 * Reads one item's full details and deletes an item, both against MySQL through connections from
 * the injected provider. GetDetailsAsync maps one header row by column position, closes that
 * reader, then reuses the same open connection for five helper loads that fill the child
 * collections. DeleteAsync runs a reference check, a units check, five child-table deletes and the
 * item delete inside one transaction, so a thrown error rolls back every step already done.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed partial class ItemService(
    IDatabaseProvider dbProvider,
    IConfiguration configuration,
    ILogger<ItemService> logger) 
{
    /// <summary>
    /// Returns null when the query yields no row; otherwise the header plus units, barcodes,
    /// prices, account settings and store levels, each loaded by id.
    /// </summary>
    public async Task<ItemDetails?> GetDetailsAsync(int id)
    {
        await using var conn = (MySqlConnection)dbProvider.CreateConnection();
        await conn.OpenAsync();

        await using var cmd = new MySqlCommand(Sql.Item.GetDetails, conn);
        cmd.Parameters.AddWithValue("@id", id);

        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
            return null;

        // Values are read by ordinal, so each index must match the column order of
        // Sql.Item.GetDetails; only the columns wrapped in IsDBNull tolerate NULL, and a NULL
        // anywhere else makes the typed getter throw. CodeSub falls back to 0 instead of null.
        var item = new ItemDetails
        {
            Id = reader.GetInt32(0),
            Code = reader.GetInt32(1),
            CodeSub = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
            Name = reader.GetString(3),
            OldName = reader.IsDBNull(4) ? null : reader.GetString(4),
            OtherName = reader.IsDBNull(5) ? null : reader.GetString(5),
            PluralName = reader.IsDBNull(6) ? null : reader.GetString(6),
            Latin = reader.IsDBNull(7) ? null : reader.GetString(7),
            GroupId = reader.GetInt32(8),
            GroupName = reader.GetString(9),
            AccountId = reader.GetInt32(10),
            AccountName = reader.GetString(11),
            UnitId = reader.GetInt32(12),
            UnitName = reader.GetString(13),
            MainGroupUnitId = reader.GetInt32(14),
            MainGroupUnitName = reader.GetString(15),
            IncUnitId = reader.GetInt32(16),
            IncUnitName = reader.GetString(17),
            IncUnitValue = reader.GetDouble(18),
            SecondUnitId = reader.GetInt32(19),
            SecondUnitName = reader.GetString(20),
            SecondUnitValue = reader.GetDouble(21),
            ThirdUnitId = reader.GetInt32(22),
            ThirdUnitName = reader.GetString(23),
            ThirdUnitValue = reader.GetDouble(24),
            MaxSecondUnit = reader.GetDouble(25),
            MaxThirdUnit = reader.GetDouble(26),
            VatType = reader.GetInt32(27),
            VatPrc = reader.GetDouble(28),
            ForceServiceStatus = reader.GetInt32(29),
            HasPrice = reader.GetInt32(30),
            CompoundType = reader.GetInt32(31),
            Properties = reader.IsDBNull(32) ? null : reader.GetString(32),
            ItemDer = reader.GetInt32(33),
            BarcodeId = reader.GetInt32(34),
            WeightType = reader.GetInt32(35),
            PreVat = reader.IsDBNull(36) ? null : reader.GetDecimal(36),
            ScaleBarCode = reader.GetInt32(37),
            KasrAddType = reader.GetInt32(38),
            KasrAdd = reader.GetDouble(39),
            Vat_BuyPrc = reader.GetDouble(40),
            Vat_BuyType = reader.GetInt32(41),
            YadakiTypePrc = reader.GetDouble(42),
            YadakiTypeMablagh = reader.GetDouble(43),
            SpecialDescTransfer = reader.GetInt32(47)
        };

        // The reader is disposed here because MySqlConnector allows only one open data reader per
        // connection, and the helper loads below run their own commands on conn.
        await reader.DisposeAsync();

        item.Units = await _LoadUnitsAsync(conn, id);
        item.Barcodes = await _LoadBarcodesAsync(conn, id);
        item.Prices = await _LoadPricesAsync(conn, id);
        item.AccountSettings = await _LoadAccountSettingsAsync(conn, id);
        item.StoreLevels = await _LoadStoreLevelsAsync(conn, id);

        return item;
    }

    /// <summary>
    /// Returns true only when the item row itself was removed; an id with no item row still runs
    /// the child deletes and commits, then returns false.
    /// </summary>
    public async Task<bool> DeleteAsync(int id)
    {
        await using var conn = (MySqlConnection)dbProvider.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();

        try
        {
            await using var existsCmd = new MySqlCommand(Sql.Item.Exists, conn, tx);
            existsCmd.Parameters.AddWithValue("@id", id);
            // ExecuteScalarAsync returns null when no row comes back, and Convert.ToInt32(null)
            // gives 0, so an empty result does not block the delete; a result such as 3 throws
            // with the BlockedReferenced message.
            var existsVal = await existsCmd.ExecuteScalarAsync();
            if (Convert.ToInt32(existsVal) > 0)
                throw new InvalidOperationException(Sql.Item.BlockedReferenced);

            await EnsureUnitsUnreferencedAsync(conn, tx, "Global..Tbl_Units", id, Sql.Item.BlockedUnits);

            // Child rows are deleted before the item row, all on the same transaction, so they
            // commit or roll back together with it.
            await using var c1 = new MySqlCommand(Sql.Item.DeleteUnits, conn, tx);
            c1.Parameters.AddWithValue("@id", id);
            await c1.ExecuteNonQueryAsync();

            await using var c2 = new MySqlCommand(Sql.Item.DeleteBarcodes, conn, tx);
            c2.Parameters.AddWithValue("@id", id);
            await c2.ExecuteNonQueryAsync();

            await using var c3 = new MySqlCommand(Sql.Item.DeletePrices, conn, tx);
            c3.Parameters.AddWithValue("@id", id);
            await c3.ExecuteNonQueryAsync();

            await using var c4 = new MySqlCommand(Sql.Item.DeleteAccountSettings, conn, tx);
            c4.Parameters.AddWithValue("@id", id);
            await c4.ExecuteNonQueryAsync();

            await using var c5 = new MySqlCommand(Sql.Item.DeleteStoreLevels, conn, tx);
            c5.Parameters.AddWithValue("@id", id);
            await c5.ExecuteNonQueryAsync();

            await using var deleteCmd = new MySqlCommand(Sql.Item.Delete, conn, tx);
            deleteCmd.Parameters.AddWithValue("@id", id);
            var rows = await deleteCmd.ExecuteNonQueryAsync();

            await tx.CommitAsync();
            return rows > 0;
        }
        catch
        {
            // Rolls back on any exception, including the BlockedReferenced one, then rethrows so
            // the caller sees the original error.
            await tx.RollbackAsync();
            throw;
        }
    }
}
