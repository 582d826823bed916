/*
 * Loads one item and everything attached to it from MySQL by item id, and assembles the result
 * into a single ItemDetails. The item's header row is read first, then follow-up queries load its
 * units, barcodes, unit prices, account settings and store levels. Every query binds the same id
 * parameter and runs in turn on one shared open connection, so each reader is closed or disposed
 * before the next command executes. The method returns null only when the header query yields no
 * row; otherwise child lists may be empty and account settings may be null.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed partial class ItemService
{
    /// <summary>
    /// The result is null only when the header lookup finds nothing. When the units query returns
    /// no rows, the barcode, price and store-level queries are skipped, and those lists come back
    /// empty.
    /// </summary>
    public async Task<ItemDetails?> GetItemByIdAsync(int id)
    {
        // A new connection is created for each call and disposed when the method exits, including
        // the early null return. All six commands below run on it.
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        await using var command = new MySqlCommand(ItemsSql.Details, connection);
        command.Parameters.AddWithValue(ItemsSql.ParamItemId, id);
        // Only the first header row is used; any further rows the query might return are ignored.
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
            return null;

        var itemId = DbRows.Int(reader, ItemsSql.ColId);
        var code = DbRows.Text(reader, ItemsSql.ColCode);
        var name = DbRows.Text(reader, ItemsSql.ColName);
        var nameLatin = DbRows.Text(reader, ItemsSql.ColNameLatin);
        // Flag columns are read as integers and only the value 1 counts as true. For example, 0
        // gives false, and so does 2.
        var useLatinNameAsDefault = DbRows.Int(reader, ItemsSql.ColUseLatinNameAsDefault) == 1;
        // A NULL category stays null instead of becoming 0, so "no category" and category 0
        // stay distinct.
        var categoryId = reader.IsDBNull(reader.GetOrdinal(ItemsSql.ColCategoryId))
            ? (int?)null
            : DbRows.Int(reader, ItemsSql.ColCategoryId);
        var itemType = DbRows.Int(reader, ItemsSql.ColItemType);
        var isActive = DbRows.Int(reader, ItemsSql.ColIsActive) == 1;
        var imagePath = DbRows.Text(reader, ItemsSql.ColImagePath);
        // The reader is closed explicitly because MySqlConnector allows only one open reader per
        // connection. Without this, the units query would fail while this reader is still open.
        await reader.CloseAsync();

        var units = new List<ItemUnitDto>();
        await using var unitsCommand = new MySqlCommand(ItemsSql.UnitsByItem, connection);
        unitsCommand.Parameters.AddWithValue(ItemsSql.ParamItemId, id);
        // The braces scope the reader so it is disposed before the barcode command runs, while
        // unitsCommand itself lives until the method ends.
        await using (var r = await unitsCommand.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
            {
                // Nullable price and shelf-life columns are checked with IsDBNull and stay null
                // rather than being read as numbers. The unit reference column is read directly as
                // a 64-bit integer, not through DbRows.Int. Flags follow the same equals-1 rule as
                // the header.
                units.Add(new ItemUnitDto(
                    DbRows.Int(r, ItemsSql.ColUnitId),
                    r.GetInt64(r.GetOrdinal(ItemsSql.ColUnitRef)),
                    DbRows.Int(r, ItemsSql.ColId),
                    DbRows.Int(r, ItemsSql.ColUnitUnitId),
                    DbRows.Text(r, ItemsSql.ColUnitTitle),
                    DbRows.Decimal(r, ItemsSql.ColUnitFactor),
                    DbRows.Text(r, ItemsSql.ColUnitBarcode),
                    DbRows.Text(r, ItemsSql.ColUnitColor),
                    DbRows.Text(r, ItemsSql.ColUnitSize),
                    r.IsDBNull(r.GetOrdinal(ItemsSql.ColUnitSalePrice1)) ? null : DbRows.Decimal(r, ItemsSql.ColUnitSalePrice1),
                    r.IsDBNull(r.GetOrdinal(ItemsSql.ColUnitSalePrice2)) ? null : DbRows.Decimal(r, ItemsSql.ColUnitSalePrice2),
                    r.IsDBNull(r.GetOrdinal(ItemsSql.ColUnitSalePrice3)) ? null : DbRows.Decimal(r, ItemsSql.ColUnitSalePrice3),
                    r.IsDBNull(r.GetOrdinal(ItemsSql.ColUnitSalePrice4)) ? null : DbRows.Decimal(r, ItemsSql.ColUnitSalePrice4),
                    r.IsDBNull(r.GetOrdinal(ItemsSql.ColUnitPurPrice)) ? null : DbRows.Decimal(r, ItemsSql.ColUnitPurPrice),
                    DbRows.Int(r, ItemsSql.ColUnitIsDefault) == 1,
                    DbRows.Text(r, ItemsSql.ColUnitDesc),
                    DbRows.Int(r, ItemsSql.ColUnitTrackExpiry) == 1,
                    DbRows.Int(r, ItemsSql.ColUnitRequireBatchNo) == 1,
                    DbRows.Int(r, ItemsSql.ColUnitRequireSerial) == 1,
                    r.IsDBNull(r.GetOrdinal(ItemsSql.ColUnitDefaultShelfLifeDays)) ? null : DbRows.Int(r, ItemsSql.ColUnitDefaultShelfLifeDays)));
            }
        }

        var barcodes = new List<ItemBarcodeDto>();
        // Gating on units avoids a round trip for items without units. For example, an item with
        // zero unit rows gets empty barcode, price and store-level lists without those queries
        // ever running.
        if (units.Count > 0)
        {
            await using var barcodeCommand = new MySqlCommand(ItemsSql.BarcodesByItem, connection);
            barcodeCommand.Parameters.AddWithValue(ItemsSql.ParamItemId, id);
            // Declared inside the if block, this reader is disposed when the block ends, which
            // frees the connection for the price query.
            await using var r = await barcodeCommand.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                barcodes.Add(new ItemBarcodeDto(
                    DbRows.Int(r, ItemsSql.ColBarcodeId),
                    DbRows.Int(r, ItemsSql.ColUnitId),
                    DbRows.Text(r, ItemsSql.ColUnitBarcode),
                    DbRows.Int(r, ItemsSql.ColBarcodeIsPrimary) == 1,
                    DbRows.Int(r, ItemsSql.ColIsActive) == 1,
                    DbRows.Text(r, ItemsSql.ColUnitDesc)));
            }
        }

        var unitPrices = new List<ItemUnitPriceDto>();
        if (units.Count > 0)
        {
            await using var priceCommand = new MySqlCommand(ItemsSql.UnitPricesByItem, connection);
            priceCommand.Parameters.AddWithValue(ItemsSql.ParamItemId, id);
            await using var r = await priceCommand.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // The price row id is read as a 64-bit integer. A NULL from or to date is kept as
                // null instead of being converted to a DateTime.
                unitPrices.Add(new ItemUnitPriceDto(
                    r.GetInt64(r.GetOrdinal(ItemsSql.ColUnitPriceId)),
                    DbRows.Int(r, ItemsSql.ColUnitId),
                    DbRows.Int(r, ItemsSql.ColUnitPriceCurrencyId),
                    DbRows.Text(r, ItemsSql.ColCurrencyCode),
                    DbRows.Int(r, ItemsSql.ColPriceTier),
                    DbRows.Decimal(r, ItemsSql.ColUnitPriceValue),
                    r.IsDBNull(r.GetOrdinal(ItemsSql.ColUnitPriceFromDate)) ? null : r.GetDateTime(r.GetOrdinal(ItemsSql.ColUnitPriceFromDate)),
                    r.IsDBNull(r.GetOrdinal(ItemsSql.ColUnitPriceToDate)) ? null : r.GetDateTime(r.GetOrdinal(ItemsSql.ColUnitPriceToDate)),
                    DbRows.Int(r, ItemsSql.ColUnitIsDefault) == 1,
                    DbRows.Text(r, ItemsSql.ColUnitDesc)));
            }
        }

        // Unlike the list queries, this lookup runs whether or not any units were found. Only the
        // first row is read, and accountSettings stays null when no row comes back.
        ItemAccountSettingsDto? accountSettings = null;
        await using var settingsCommand = new MySqlCommand(ItemsSql.AccountSettingsByItem, connection);
        settingsCommand.Parameters.AddWithValue(ItemsSql.ParamItemId, id);
        // The reader is scoped to this block so it is disposed before the store-level query opens
        // its own reader on the shared connection.
        await using (var r = await settingsCommand.ExecuteReaderAsync())
        {
            if (await r.ReadAsync())
            {
                // The sales account, expense account and cost center ids are kept null when their
                // columns are NULL, so a missing account cannot be confused with id 0. The
                // accompanying code and name columns are read as text either way.
                accountSettings = new ItemAccountSettingsDto(
                    DbRows.Int(r, ItemsSql.ColItemAccSetId),
                    DbRows.Int(r, ItemsSql.ColId),
                    r.IsDBNull(r.GetOrdinal(ItemsSql.ColItemAccSetSalesAccId)) ? null : DbRows.Int(r, ItemsSql.ColItemAccSetSalesAccId),
                    DbRows.Text(r, ItemsSql.ColItemAccSetSalesAccCode),
                    DbRows.Text(r, ItemsSql.ColItemAccSetSalesAccName),
                    r.IsDBNull(r.GetOrdinal(ItemsSql.ColItemAccSetExpenseAccId)) ? null : DbRows.Int(r, ItemsSql.ColItemAccSetExpenseAccId),
                    DbRows.Text(r, ItemsSql.ColItemAccSetExpenseAccCode),
                    DbRows.Text(r, ItemsSql.ColItemAccSetExpenseAccName),
                    r.IsDBNull(r.GetOrdinal(ItemsSql.ColItemAccSetCostCenterId)) ? null : DbRows.Int(r, ItemsSql.ColItemAccSetCostCenterId),
                    DbRows.Text(r, ItemsSql.ColItemAccSetCostCenterName),
                    DbRows.Text(r, ItemsSql.ColUnitDesc),
                    DbRows.Int(r, ItemsSql.ColIsActive) == 1,
                    DbRows.Int(r, ItemsSql.ColItemAccSetUseDirectExpenseOnPurchase) == 1);
            }
        }

        // This uses the same units gate as the barcode and price queries, so an item without units
        // gets an empty store-level list.
        var storeLevels = new List<ItemStoreLevelDto>();
        if (units.Count > 0)
        {
            await using var storeLevelCommand = new MySqlCommand(ItemsSql.StoreLevelsByItem, connection);
            storeLevelCommand.Parameters.AddWithValue(ItemsSql.ParamItemId, id);
            await using var r = await storeLevelCommand.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                storeLevels.Add(new ItemStoreLevelDto(
                    DbRows.Int(r, ItemsSql.ColUnitId),
                    DbRows.Int(r, ItemsSql.ColStoreLevelStoreId),
                    DbRows.Text(r, ItemsSql.ColStoreName),
                    DbRows.Decimal(r, ItemsSql.ColStoreLevelMinimumQuantity),
                    DbRows.Decimal(r, ItemsSql.ColStoreLevelMaximumQuantity),
                    DbRows.Decimal(r, ItemsSql.ColStoreLevelOrderQuantity)));
            }
        }

        // The lists built above are passed directly into the result, in the order the queries
        // returned their rows.
        return new ItemDetails(
            itemId,
            code,
            name,
            nameLatin,
            useLatinNameAsDefault,
            categoryId,
            itemType,
            isActive,
            imagePath,
            units,
            barcodes,
            unitPrices,
            accountSettings,
            storeLevels);
    }
}
