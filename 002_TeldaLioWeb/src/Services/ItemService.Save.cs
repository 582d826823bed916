/*
 * Creates, updates and deletes an item together with its units, barcodes, multi-currency prices,
 * account defaults and per-store stock levels in MySQL. Each public method opens its own
 * connection and runs every statement inside one transaction on it. On any exception the
 * transaction is rolled back and the exception is rethrown. Create and update share one scheme:
 * each unit row gets a new ID from AppSequence, and a dictionary maps the ID the request used for
 * that unit to the stored one. Barcodes, prices and stock levels are then attached through that
 * map. Validate runs before any database work, and EnsureUnitsUnreferencedAsync blocks changes to
 * units that document lines still use.
 */
using System.Data;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed partial class ItemService
{
    /// <summary>
    /// Inserts the master row first, because its ID is needed by the unit rows and the account
    /// settings. Units go in next, and their rows must exist before the barcodes, prices and stock
    /// levels that point at them. Once all of this is committed, the item is read back through
    /// GetItemByIdAsync, so callers get the stored form rather than the request object.
    /// </summary>
    public async Task<ItemDetails> CreateItemAsync(SaveItemRequest request)
    {
        // Validation runs before the connection is opened, so a bad request throws without
        // touching the database or starting a transaction.
        Validate(request);

        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        // Every command below is bound to this transaction. A failure at any step therefore leaves
        // no partial item, units or child rows behind.
        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            // 1. INSERT item master row
            await using var insertItem = new MySqlCommand(
                """
                INSERT INTO `items`
                    (`ItemCode`, `ItemName`, `ItemNameLatin`, `UseLatinNameAsDefault`,
                     `CategoryID`, `ItemType`, `IsActive`, `ItemImagePath`)
                VALUES
                    (@itemCode, @itemName, @itemNameLatin, @useLatinNameAsDefault,
                     @categoryID, @itemType, @isActive, @itemImagePath);
                SELECT LAST_INSERT_ID();
                """,
                connection, transaction);
            // Optional text fields follow one rule: null, empty or whitespace-only values are
            // stored as SQL NULL, and anything else is trimmed. For example, "  A12 " becomes
            // "A12" and "   " becomes NULL.
            insertItem.Parameters.AddWithValue("@itemCode",             string.IsNullOrWhiteSpace(request.ItemCode)       ? DBNull.Value : request.ItemCode.Trim());
            // ItemName can be trimmed without a null guard because Validate has already rejected a
            // blank name.
            insertItem.Parameters.AddWithValue("@itemName",             request.ItemName.Trim());
            insertItem.Parameters.AddWithValue("@itemNameLatin",        string.IsNullOrWhiteSpace(request.ItemNameLatin)  ? DBNull.Value : request.ItemNameLatin.Trim());
            // Booleans are sent as 1 or 0 integers, and the same is done for every flag column in
            // this file.
            insertItem.Parameters.AddWithValue("@useLatinNameAsDefault",request.UseLatinNameAsDefault ? 1 : 0);
            insertItem.Parameters.AddWithValue("@categoryID",           request.CategoryID.HasValue      ? request.CategoryID.Value : DBNull.Value);
            insertItem.Parameters.AddWithValue("@itemType",             request.ItemType);
            insertItem.Parameters.AddWithValue("@isActive",             request.IsActive ? 1 : 0);
            insertItem.Parameters.AddWithValue("@itemImagePath",        string.IsNullOrWhiteSpace(request.ItemImagePath)  ? DBNull.Value : request.ItemImagePath.Trim());

            var itemId = Convert.ToInt32(await insertItem.ExecuteScalarAsync());

            // 2. INSERT units → collect old ItemUnitID → new ID map
            var unitIdMap = new Dictionary<int, int>();
            // unitIdMap links the ItemUnitID each request unit carries to the ID actually stored.
            // Barcodes, prices and stock levels in the request refer to units by that request-side
            // ID.
            foreach (var u in request.Units)
            {
                // Unit IDs come from an application sequence rather than from auto-increment. The
                // number is drawn through the same connection and transaction, so a rollback also
                // covers the sequence call as far as that call uses the transaction.
                var unitId = await AppSequence.NextLongAsync(connection, transaction, AppSequence.ItemUnit);
                await using var insertUnit = new MySqlCommand(
                    """
                    INSERT INTO `item_units`
                        (`ItemUnitID`, `ItemID`, `UnitID`, `UnitFactory`, `Barcode`, `Color`, `Size`,
                         `SalePrice1`, `SalePrice2`, `SalePrice3`, `SalePrice4`, `PurPrice`,
                         `IsDefault`, `Notes`,
                         `TrackExpiry`, `RequireBatchNo`, `RequireSerial`, `DefaultShelfLifeDays`)
                    VALUES
                        (@itemUnitID, @itemID, @unitID, @unitFactory, @barcode, @color, @size,
                         @salePrice1, @salePrice2, @salePrice3, @salePrice4, @purPrice,
                         @isDefault, @notes,
                         @trackExpiry, @requireBatchNo, @requireSerial, @defaultShelfLifeDays);
                    SELECT @itemUnitID;
                    """,
                    connection, transaction);
                insertUnit.Parameters.AddWithValue("@itemUnitID",            unitId);
                insertUnit.Parameters.AddWithValue("@itemID",                itemId);
                insertUnit.Parameters.AddWithValue("@unitID",                u.UnitID);
                insertUnit.Parameters.AddWithValue("@unitFactory",           u.UnitFactory);
                insertUnit.Parameters.AddWithValue("@barcode",               string.IsNullOrWhiteSpace(u.Barcode) ? DBNull.Value : u.Barcode.Trim());
                insertUnit.Parameters.AddWithValue("@color",                 string.IsNullOrWhiteSpace(u.Color)   ? DBNull.Value : u.Color.Trim());
                insertUnit.Parameters.AddWithValue("@size",                  string.IsNullOrWhiteSpace(u.Size)    ? DBNull.Value : u.Size.Trim());
                insertUnit.Parameters.AddWithValue("@salePrice1",            u.SalePrice1.HasValue ? u.SalePrice1.Value : DBNull.Value);
                insertUnit.Parameters.AddWithValue("@salePrice2",            u.SalePrice2.HasValue ? u.SalePrice2.Value : DBNull.Value);
                insertUnit.Parameters.AddWithValue("@salePrice3",            u.SalePrice3.HasValue ? u.SalePrice3.Value : DBNull.Value);
                insertUnit.Parameters.AddWithValue("@salePrice4",            u.SalePrice4.HasValue ? u.SalePrice4.Value : DBNull.Value);
                insertUnit.Parameters.AddWithValue("@purPrice",              u.PurPrice.HasValue   ? u.PurPrice.Value   : DBNull.Value);
                insertUnit.Parameters.AddWithValue("@isDefault",             u.IsDefault ? 1 : 0);
                insertUnit.Parameters.AddWithValue("@notes",                 string.IsNullOrWhiteSpace(u.Notes) ? DBNull.Value : u.Notes.Trim());
                insertUnit.Parameters.AddWithValue("@trackExpiry",           u.TrackExpiry    ? 1 : 0);
                insertUnit.Parameters.AddWithValue("@requireBatchNo",        u.RequireBatchNo ? 1 : 0);
                insertUnit.Parameters.AddWithValue("@requireSerial",         u.RequireSerial  ? 1 : 0);
                insertUnit.Parameters.AddWithValue("@defaultShelfLifeDays",  u.DefaultShelfLifeDays.HasValue ? u.DefaultShelfLifeDays.Value : DBNull.Value);

                // The trailing SELECT @itemUnitID just echoes the bound parameter. If the sequence
                // returned 5001, ExecuteScalarAsync yields 5001, and Convert.ToInt32 narrows the
                // 64-bit sequence value to an int.
                var newUnitId = Convert.ToInt32(await insertUnit.ExecuteScalarAsync());
                // The indexer overwrites existing keys. If two request units carry the same
                // ItemUnitID (for example, both 0), only the later unit's new ID stays in the map,
                // and every child row using that key attaches to it.
                unitIdMap[u.ItemUnitID] = newUnitId;
            }

            // 3. INSERT barcodes
            foreach (var b in request.Barcodes)
            {
                // A barcode whose ItemUnitID matches no request unit is skipped silently instead
                // of failing the save.
                if (!unitIdMap.TryGetValue(b.ItemUnitID, out var newUnitId)) continue;
                await using var insertBarcode = new MySqlCommand(
                    """
                    INSERT INTO `item_barcodes` (`ItemUnitID`, `Barcode`, `IsPrimary`, `IsActive`, `Notes`)
                    VALUES (@itemUnitID, @barcode, @isPrimary, @isActive, @notes)
                    """,
                    connection, transaction);
                insertBarcode.Parameters.AddWithValue("@itemUnitID", newUnitId);
                // Barcode text is trimmed and stored as given. Unlike the optional unit fields, it
                // is not turned into NULL when blank.
                insertBarcode.Parameters.AddWithValue("@barcode",    b.Barcode.Trim());
                insertBarcode.Parameters.AddWithValue("@isPrimary",  b.IsPrimary ? 1 : 0);
                insertBarcode.Parameters.AddWithValue("@isActive",   b.IsActive  ? 1 : 0);
                insertBarcode.Parameters.AddWithValue("@notes",      string.IsNullOrWhiteSpace(b.Notes) ? DBNull.Value : b.Notes.Trim());
                await insertBarcode.ExecuteNonQueryAsync();
            }

            // 4. INSERT multi-currency prices
            foreach (var p in request.Prices)
            {
                // Price rows whose unit key is not in the map are dropped silently, just like
                // barcodes.
                if (!unitIdMap.TryGetValue(p.ItemUnitID, out var newUnitId)) continue;
                await using var insertPrice = new MySqlCommand(
                    """
                    INSERT INTO `item_unit_prices`
                        (`ItemUnitID`, `CurrencyID`, `PriceTier`, `UnitPrice`,
                         `EffectiveFrom`, `EffectiveTo`, `IsDefault`, `Notes`)
                    VALUES
                        (@itemUnitID, @currencyID, @priceTier, @unitPrice,
                         @effectiveFrom, @effectiveTo, @isDefault, @notes)
                    """,
                    connection, transaction);
                insertPrice.Parameters.AddWithValue("@itemUnitID",   newUnitId);
                insertPrice.Parameters.AddWithValue("@currencyID",   p.CurrencyID);
                insertPrice.Parameters.AddWithValue("@priceTier",    p.PriceTier);
                insertPrice.Parameters.AddWithValue("@unitPrice",    p.UnitPrice);
                // A missing EffectiveFrom or EffectiveTo is stored as NULL. The dates are passed
                // through unchanged, and this method does not check their order.
                insertPrice.Parameters.AddWithValue("@effectiveFrom",p.EffectiveFrom.HasValue ? p.EffectiveFrom.Value : DBNull.Value);
                insertPrice.Parameters.AddWithValue("@effectiveTo",  p.EffectiveTo.HasValue   ? p.EffectiveTo.Value   : DBNull.Value);
                insertPrice.Parameters.AddWithValue("@isDefault",    p.IsDefault ? 1 : 0);
                insertPrice.Parameters.AddWithValue("@notes",        string.IsNullOrWhiteSpace(p.Notes) ? DBNull.Value : p.Notes.Trim());
                await insertPrice.ExecuteNonQueryAsync();
            }

            // 5. INSERT account defaults
            if (request.AccountSettings is { } acct)
            {
                await using var insertAcct = new MySqlCommand(
                    """
                    INSERT INTO `item_account_settings`
                        (`ItemID`, `DefaultRevenueAccID`, `DefaultExpenseAccID`, `DefaultCostCenterID`,
                         `Notes`, `IsActive`, `UseDirectExpenseOnPurchase`)
                    VALUES
                        (@itemID, @revenueAccID, @expenseAccID, @costCenterID,
                         @notes, @isActive, @useDirectExpense)
                    """,
                    connection, transaction);
                insertAcct.Parameters.AddWithValue("@itemID",          itemId);
                // These ID properties are compared to null rather than read through HasValue. A
                // null becomes SQL NULL, and any other value is passed as is.
                insertAcct.Parameters.AddWithValue("@revenueAccID",    acct.DefaultRevenueAccID    == null ? DBNull.Value : acct.DefaultRevenueAccID);
                insertAcct.Parameters.AddWithValue("@expenseAccID",    acct.DefaultExpenseAccID    == null ? DBNull.Value : acct.DefaultExpenseAccID);
                insertAcct.Parameters.AddWithValue("@costCenterID",    acct.DefaultCostCenterID    == null ? DBNull.Value : acct.DefaultCostCenterID);
                insertAcct.Parameters.AddWithValue("@notes",           string.IsNullOrWhiteSpace(acct.Notes) ? DBNull.Value : acct.Notes.Trim());
                insertAcct.Parameters.AddWithValue("@isActive",        acct.IsActive ? 1 : 0);
                insertAcct.Parameters.AddWithValue("@useDirectExpense",acct.UseDirectExpenseOnPurchase ? 1 : 0);
                await insertAcct.ExecuteNonQueryAsync();
            }

            // 6. INSERT store stock levels
            foreach (var sl in request.StoreLevels)
            {
                // Stock levels follow the same map lookup. MinQty, MaxQty and ReorderQty are
                // stored without range or ordering checks here.
                if (!unitIdMap.TryGetValue(sl.ItemUnitID, out var newUnitId)) continue;
                await using var insertLevel = new MySqlCommand(
                    """
                    INSERT INTO `item_stock_levels` (`ItemUnitID`, `StoreID`, `MinQty`, `MaxQty`, `ReorderQty`)
                    VALUES (@itemUnitID, @storeID, @minQty, @maxQty, @reorderQty)
                    """,
                    connection, transaction);
                insertLevel.Parameters.AddWithValue("@itemUnitID",  newUnitId);
                insertLevel.Parameters.AddWithValue("@storeID",     sl.StoreID);
                insertLevel.Parameters.AddWithValue("@minQty",      sl.MinQty);
                insertLevel.Parameters.AddWithValue("@maxQty",      sl.MaxQty);
                insertLevel.Parameters.AddWithValue("@reorderQty",  sl.ReorderQty);
                await insertLevel.ExecuteNonQueryAsync();
            }

            // The commit comes before the read-back, so GetItemByIdAsync sees committed data. The
            // null-forgiving operator asserts that the item just created is found.
            await transaction.CommitAsync();
            return (await GetItemByIdAsync(itemId))!;
        }
        catch
        {
            // Rolling back and rethrowing with a bare throw keeps the original exception and its
            // stack trace for the caller.
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Replaces an item's master row and its whole child graph. It first refuses when existing
    /// units are used by document lines, then updates the master row, then deletes all barcodes and
    /// units. Next it re-inserts units with new sequence IDs and reattaches the child rows from the
    /// request. Finally it rewrites document lines from each old request-side unit ID to its new
    /// ID. It returns null when the UPDATE of the master row affects no rows.
    /// </summary>
    public async Task<ItemDetails?> UpdateItemAsync(int id, SaveItemRequest request)
    {
        // As in create, a failed validation throws before any connection is opened.
        Validate(request);

        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            // Capture old unit IDs before cascading deletes so we can fix the document tables afterward.
            var oldUnitIds = new List<int>();
            // The current unit IDs are read before anything is deleted, because the reference
            // checks below need them. After the delete they could no longer be looked up.
            await using (var fetchOldUnits = new MySqlCommand(
                "SELECT `ItemUnitID` FROM `item_units` WHERE `ItemID` = @id", connection, transaction))
            {
                // The reader is disposed when this block ends, and that has to happen before
                // another command runs on the same connection.
                fetchOldUnits.Parameters.AddWithValue("@id", id);
                await using var reader = await fetchOldUnits.ExecuteReaderAsync();
                while (await reader.ReadAsync()) oldUnitIds.Add(reader.GetInt32(0));
            }

            // Before cascading, make sure any unit whose old ID no longer appears in the new unit list is unreferenced
            // (user could have removed/re-ordered/renumbered rows in the form).
            var referencedOldIds = request.Units.Select(u => u.ItemUnitID).Where(x => x > 0).ToHashSet();
            // Each stored unit whose ID does not appear among the positive ItemUnitIDs sent in the
            // request is checked on its own. If any inventory or sales line uses it, the helper
            // throws.
            foreach (var oldId in oldUnitIds)
            {
                // A single integer, turned into a string, serves as the IN (...) fragment here.
                // For example, unit 12 produces IN (12).
                if (!referencedOldIds.Contains(oldId))
                    await EnsureUnitsUnreferencedAsync(connection, transaction, oldId.ToString(), id, "critical-values unreferenced");
            }

            // Check docs for the specific changed/missing unit IDs before we delete them.
            if (oldUnitIds.Count > 0)
            {
                // The stored IDs are joined into a literal list, so [12, 15] becomes "12,15" and
                // yields IN (12,15). The surrounding check needs at least one ID, because an empty
                // IN () is not valid SQL.
                var idsList = string.Join(",", oldUnitIds);
                await using var refCheck = new MySqlCommand(
                    $"""
                    SELECT
                      (SELECT COUNT(*) FROM `inventory_document_lines` WHERE `ItemID` = @id AND `ItemUnitID` IN ({idsList})) +
                      (SELECT COUNT(*) FROM `sales_invoice_lines`      WHERE `ItemID` = @id AND `ItemUnitID` IN ({idsList})) +
                      (SELECT COUNT(*) FROM `purchase_invoice_lines`   WHERE `ItemID` = @id AND `ItemUnitID` IN ({idsList}))
                    """,
                    connection, transaction);
                refCheck.Parameters.AddWithValue("@id", id);
                // The counts from the three line tables are added together. Any use of any stored
                // unit of this item in those tables aborts the update with an
                // InvalidOperationException.
                if (Convert.ToInt64(await refCheck.ExecuteScalarAsync()) > 0)
                    throw new InvalidOperationException("لا يمكن تعديل إعدادات الوحدات لأن أصنافاً منها مستخدمة في مستندات مسجّلة.");
            }

            // The master row is updated only after the reference checks have passed. Its fields
            // get the same NULL and trim rules as in create.
            await using var cmd = new MySqlCommand(
                """
                UPDATE `items`
                   SET `ItemCode`              = @itemCode,
                       `ItemName`              = @itemName,
                       `ItemNameLatin`         = @itemNameLatin,
                       `UseLatinNameAsDefault` = @useLatinNameAsDefault,
                       `CategoryID`            = @categoryID,
                       `ItemType`              = @itemType,
                       `IsActive`              = @isActive,
                       `ItemImagePath`         = @itemImagePath
                 WHERE `ItemID` = @id
                """,
                connection, transaction);
            cmd.Parameters.AddWithValue("@itemCode",             string.IsNullOrWhiteSpace(request.ItemCode)      ? DBNull.Value : request.ItemCode.Trim());
            cmd.Parameters.AddWithValue("@itemName",             request.ItemName.Trim());
            cmd.Parameters.AddWithValue("@itemNameLatin",        string.IsNullOrWhiteSpace(request.ItemNameLatin) ? DBNull.Value : request.ItemNameLatin.Trim());
            cmd.Parameters.AddWithValue("@useLatinNameAsDefault",request.UseLatinNameAsDefault ? 1 : 0);
            cmd.Parameters.AddWithValue("@categoryID",           request.CategoryID.HasValue      ? request.CategoryID.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@itemType",             request.ItemType);
            cmd.Parameters.AddWithValue("@isActive",             request.IsActive ? 1 : 0);
            cmd.Parameters.AddWithValue("@itemImagePath",        string.IsNullOrWhiteSpace(request.ItemImagePath) ? DBNull.Value : request.ItemImagePath.Trim());
            cmd.Parameters.AddWithValue("@id", id);

            // When the UPDATE affects no rows, the method returns null without committing. The
            // checks above have written nothing.
            if (await cmd.ExecuteNonQueryAsync() == 0) return null;

            // Delete child rows before re-inserting — item_units uses ON DELETE CASCADE so
            // item_unit_prices and item_stock_levels follow automatically.
            await using (var deleteBarcodes = new MySqlCommand("DELETE FROM `item_barcodes` WHERE `ItemUnitID` IN (SELECT `ItemUnitID` FROM `item_units` WHERE `ItemID` = @id)", connection, transaction))
            { deleteBarcodes.Parameters.AddWithValue("@id", id); await deleteBarcodes.ExecuteNonQueryAsync(); }

            // Barcodes are deleted first, because their delete selects its rows through
            // item_units. Once the units are gone, that subquery would match nothing.
            await using (var deleteUnits = new MySqlCommand("DELETE FROM `item_units` WHERE `ItemID` = @id", connection, transaction))
            { deleteUnits.Parameters.AddWithValue("@id", id); await deleteUnits.ExecuteNonQueryAsync(); }

            // Re-insert units with fresh IDs and remap document references.
            var unitIdMap = new Dictionary<int, int>();
            // Every request unit is inserted again as a new row with an ID from the sequence, even
            // if it is unchanged. Its ItemUnitID from the request becomes a key in the new map.
            foreach (var u in request.Units)
            {
                // Each unit draws a fresh number, so a unit saved again never keeps its previous
                // stored ID.
                var unitId = await AppSequence.NextLongAsync(connection, transaction, AppSequence.ItemUnit);
                await using var insertUnit = new MySqlCommand(
                    """
                    INSERT INTO `item_units`
                        (`ItemUnitID`, `ItemID`, `UnitID`, `UnitFactory`, `Barcode`, `Color`, `Size`,
                         `SalePrice1`, `SalePrice2`, `SalePrice3`, `SalePrice4`, `PurPrice`,
                         `IsDefault`, `Notes`,
                         `TrackExpiry`, `RequireBatchNo`, `RequireSerial`, `DefaultShelfLifeDays`)
                    VALUES
                        (@itemUnitID, @itemID, @unitID, @unitFactory, @barcode, @color, @size,
                         @salePrice1, @salePrice2, @salePrice3, @salePrice4, @purPrice,
                         @isDefault, @notes,
                         @trackExpiry, @requireBatchNo, @requireSerial, @defaultShelfLifeDays);
                    SELECT @itemUnitID;
                    """,
                    connection, transaction);
                insertUnit.Parameters.AddWithValue("@itemUnitID",           unitId);
                insertUnit.Parameters.AddWithValue("@itemID",               id);
                insertUnit.Parameters.AddWithValue("@unitID",               u.UnitID);
                insertUnit.Parameters.AddWithValue("@unitFactory",          u.UnitFactory);
                insertUnit.Parameters.AddWithValue("@barcode",              string.IsNullOrWhiteSpace(u.Barcode) ? DBNull.Value : u.Barcode.Trim());
                insertUnit.Parameters.AddWithValue("@color",                string.IsNullOrWhiteSpace(u.Color)   ? DBNull.Value : u.Color.Trim());
                insertUnit.Parameters.AddWithValue("@size",                 string.IsNullOrWhiteSpace(u.Size)    ? DBNull.Value : u.Size.Trim());
                insertUnit.Parameters.AddWithValue("@salePrice1",           u.SalePrice1.HasValue ? u.SalePrice1.Value : DBNull.Value);
                insertUnit.Parameters.AddWithValue("@salePrice2",           u.SalePrice2.HasValue ? u.SalePrice2.Value : DBNull.Value);
                insertUnit.Parameters.AddWithValue("@salePrice3",           u.SalePrice3.HasValue ? u.SalePrice3.Value : DBNull.Value);
                insertUnit.Parameters.AddWithValue("@salePrice4",           u.SalePrice4.HasValue ? u.SalePrice4.Value : DBNull.Value);
                insertUnit.Parameters.AddWithValue("@purPrice",             u.PurPrice.HasValue   ? u.PurPrice.Value   : DBNull.Value);
                insertUnit.Parameters.AddWithValue("@isDefault",            u.IsDefault ? 1 : 0);
                insertUnit.Parameters.AddWithValue("@notes",                string.IsNullOrWhiteSpace(u.Notes) ? DBNull.Value : u.Notes.Trim());
                insertUnit.Parameters.AddWithValue("@trackExpiry",          u.TrackExpiry    ? 1 : 0);
                insertUnit.Parameters.AddWithValue("@requireBatchNo",       u.RequireBatchNo ? 1 : 0);
                insertUnit.Parameters.AddWithValue("@requireSerial",        u.RequireSerial  ? 1 : 0);
                insertUnit.Parameters.AddWithValue("@defaultShelfLifeDays", u.DefaultShelfLifeDays.HasValue ? u.DefaultShelfLifeDays.Value : DBNull.Value);

                // The map records request ID to new ID. For example, a unit sent as 12 and given
                // 5003 maps 12 to 5003, and the remap loop at the end relies on that entry.
                unitIdMap[u.ItemUnitID] = Convert.ToInt32(await insertUnit.ExecuteScalarAsync());
            }

            // Re-insert barcodes
            foreach (var b in request.Barcodes)
            {
                // Barcodes are attached through the new map. Entries that point at an unknown unit
                // key are skipped.
                if (!unitIdMap.TryGetValue(b.ItemUnitID, out var newUnitId)) continue;
                await using var insertBarcode = new MySqlCommand(
                    """
                    INSERT INTO `item_barcodes` (`ItemUnitID`, `Barcode`, `IsPrimary`, `IsActive`, `Notes`)
                    VALUES (@itemUnitID, @barcode, @isPrimary, @isActive, @notes)
                    """,
                    connection, transaction);
                insertBarcode.Parameters.AddWithValue("@itemUnitID", newUnitId);
                insertBarcode.Parameters.AddWithValue("@barcode",    b.Barcode.Trim());
                insertBarcode.Parameters.AddWithValue("@isPrimary",  b.IsPrimary ? 1 : 0);
                insertBarcode.Parameters.AddWithValue("@isActive",   b.IsActive  ? 1 : 0);
                insertBarcode.Parameters.AddWithValue("@notes",      string.IsNullOrWhiteSpace(b.Notes) ? DBNull.Value : b.Notes.Trim());
                await insertBarcode.ExecuteNonQueryAsync();
            }

            // Re-insert prices
            foreach (var p in request.Prices)
            {
                // Prices are re-created from the request only. Price rows that belonged to the
                // deleted units are not carried over here.
                if (!unitIdMap.TryGetValue(p.ItemUnitID, out var newUnitId)) continue;
                await using var insertPrice = new MySqlCommand(
                    """
                    INSERT INTO `item_unit_prices`
                        (`ItemUnitID`, `CurrencyID`, `PriceTier`, `UnitPrice`,
                         `EffectiveFrom`, `EffectiveTo`, `IsDefault`, `Notes`)
                    VALUES
                        (@itemUnitID, @currencyID, @priceTier, @unitPrice,
                         @effectiveFrom, @effectiveTo, @isDefault, @notes)
                    """,
                    connection, transaction);
                insertPrice.Parameters.AddWithValue("@itemUnitID",    newUnitId);
                insertPrice.Parameters.AddWithValue("@currencyID",    p.CurrencyID);
                insertPrice.Parameters.AddWithValue("@priceTier",     p.PriceTier);
                insertPrice.Parameters.AddWithValue("@unitPrice",     p.UnitPrice);
                insertPrice.Parameters.AddWithValue("@effectiveFrom", p.EffectiveFrom.HasValue ? p.EffectiveFrom.Value : DBNull.Value);
                insertPrice.Parameters.AddWithValue("@effectiveTo",   p.EffectiveTo.HasValue   ? p.EffectiveTo.Value   : DBNull.Value);
                insertPrice.Parameters.AddWithValue("@isDefault",     p.IsDefault ? 1 : 0);
                insertPrice.Parameters.AddWithValue("@notes",         string.IsNullOrWhiteSpace(p.Notes) ? DBNull.Value : p.Notes.Trim());
                await insertPrice.ExecuteNonQueryAsync();
            }

            // Re-insert account settings
            if (request.AccountSettings is { } acct)
            {
                // The account settings row is inserted with the existing item ID. No row is
                // deleted from item_account_settings before this insert.
                await using var insertAcct = new MySqlCommand(
                    """
                    INSERT INTO `item_account_settings`
                        (`ItemID`, `DefaultRevenueAccID`, `DefaultExpenseAccID`, `DefaultCostCenterID`,
                         `Notes`, `IsActive`, `UseDirectExpenseOnPurchase`)
                    VALUES
                        (@itemID, @revenueAccID, @expenseAccID, @costCenterID,
                         @notes, @isActive, @useDirectExpense)
                    """,
                    connection, transaction);
                insertAcct.Parameters.AddWithValue("@itemID",           id);
                insertAcct.Parameters.AddWithValue("@revenueAccID",     acct.DefaultRevenueAccID    == null ? DBNull.Value : acct.DefaultRevenueAccID);
                insertAcct.Parameters.AddWithValue("@expenseAccID",     acct.DefaultExpenseAccID    == null ? DBNull.Value : acct.DefaultExpenseAccID);
                insertAcct.Parameters.AddWithValue("@costCenterID",     acct.DefaultCostCenterID    == null ? DBNull.Value : acct.DefaultCostCenterID);
                insertAcct.Parameters.AddWithValue("@notes",            string.IsNullOrWhiteSpace(acct.Notes) ? DBNull.Value : acct.Notes.Trim());
                insertAcct.Parameters.AddWithValue("@isActive",         acct.IsActive ? 1 : 0);
                insertAcct.Parameters.AddWithValue("@useDirectExpense", acct.UseDirectExpenseOnPurchase ? 1 : 0);
                await insertAcct.ExecuteNonQueryAsync();
            }

            // Re-insert store levels
            foreach (var sl in request.StoreLevels)
            {
                // Stock levels are rebuilt from the request against the new unit IDs, just as in
                // create.
                if (!unitIdMap.TryGetValue(sl.ItemUnitID, out var newUnitId)) continue;
                await using var insertLevel = new MySqlCommand(
                    """
                    INSERT INTO `item_stock_levels` (`ItemUnitID`, `StoreID`, `MinQty`, `MaxQty`, `ReorderQty`)
                    VALUES (@itemUnitID, @storeID, @minQty, @maxQty, @reorderQty)
                    """,
                    connection, transaction);
                insertLevel.Parameters.AddWithValue("@itemUnitID", newUnitId);
                insertLevel.Parameters.AddWithValue("@storeID",    sl.StoreID);
                insertLevel.Parameters.AddWithValue("@minQty",     sl.MinQty);
                insertLevel.Parameters.AddWithValue("@maxQty",     sl.MaxQty);
                insertLevel.Parameters.AddWithValue("@reorderQty", sl.ReorderQty);
                await insertLevel.ExecuteNonQueryAsync();
            }

            // Fix document lines that referenced the replaced unit IDs.
            foreach (var (oldId, newId) in unitIdMap)
            {
                // Pairs whose key already equals the new ID need no rewrite. For a new unit sent
                // with key 0, any other new ID leads to UPDATE statements on document lines where
                // ItemUnitID is 0.
                if (oldId == newId) continue;
                // Each of the three line tables is rewritten from oldId to newId by its own
                // statement. These rewrites do not filter on ItemID.
                await using var updateInventoryLines = new MySqlCommand("UPDATE `inventory_document_lines` SET `ItemUnitID` = @newId WHERE `ItemUnitID` = @oldId", connection, transaction);
                updateInventoryLines.Parameters.AddWithValue("@newId", newId); updateInventoryLines.Parameters.AddWithValue("@oldId", oldId);
                await updateInventoryLines.ExecuteNonQueryAsync();

                await using var updateSales = new MySqlCommand("UPDATE `sales_invoice_lines` SET `ItemUnitID` = @newId WHERE `ItemUnitID` = @oldId", connection, transaction);
                updateSales.Parameters.AddWithValue("@newId", newId); updateSales.Parameters.AddWithValue("@oldId", oldId);
                await updateSales.ExecuteNonQueryAsync();

                await using var updatePurchases = new MySqlCommand("UPDATE `purchase_invoice_lines` SET `ItemUnitID` = @newId WHERE `ItemUnitID` = @oldId", connection, transaction);
                updatePurchases.Parameters.AddWithValue("@newId", newId); updatePurchases.Parameters.AddWithValue("@oldId", oldId);
                await updatePurchases.ExecuteNonQueryAsync();
            }

            // The commit covers the master update, the deletes, the re-inserts and the remaps
            // together, so they become visible all at once.
            await transaction.CommitAsync();
            // The result is read back after the commit. It can be null only if GetItemByIdAsync no
            // longer finds the item.
            return await GetItemByIdAsync(id);
        }
        catch
        {
            // Any failure in the checks, deletes or inserts undoes the whole update before the
            // exception reaches the caller.
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Deletes an item only when none of its units appear in inventory, sales or purchase lines.
    /// Before the master row is removed, it deletes the price-history rows of those units. It
    /// returns true when a row was deleted from items, and false when no row matched the id.
    /// </summary>
    public async Task<bool> DeleteItemAsync(int id)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            // Here the IN fragment is a subquery over all of this item's units, so the helper
            // checks all of them in one statement.
            await EnsureUnitsUnreferencedAsync(connection, transaction, "SELECT `ItemUnitID` FROM `item_units` WHERE `ItemID` = @id", id, "حذف");

            // Defensive multi-table check.
            await using var checkCmd = new MySqlCommand(
                """
                SELECT COUNT(*) FROM (
                    SELECT 1 FROM `inventory_document_lines` l JOIN `item_units` u ON u.`ItemUnitID` = l.`ItemUnitID` WHERE u.`ItemID` = @id
                    UNION ALL
                    SELECT 1 FROM `sales_invoice_lines` l JOIN `item_units` u ON u.`ItemUnitID` = l.`ItemUnitID` WHERE u.`ItemID` = @id
                    UNION ALL
                    SELECT 1 FROM `purchase_invoice_lines` l JOIN `item_units` u ON u.`ItemUnitID` = l.`ItemUnitID` WHERE u.`ItemID` = @id
                ) AS t
                """,
                connection, transaction);
            // This check joins through item_units instead of filtering on the lines' own ItemID,
            // and it also covers purchase_invoice_lines, which the helper does not check.
            checkCmd.Parameters.AddWithValue("@id", id);
            // UNION ALL keeps one row per referencing line, and the outer COUNT sums them. Any
            // count above zero blocks the delete.
            if (Convert.ToInt64(await checkCmd.ExecuteScalarAsync()) > 0)
                throw new InvalidOperationException("لا يمكن حذف الصنف لأنه مستخدم في مستندات مسجّلة.");

            // Remove price history for the item's units.
            await using var removeHistory = new MySqlCommand(
                "DELETE h FROM `item_unit_prices_history` h JOIN `item_units` u ON u.`ItemUnitID` = h.`ItemUnitID` WHERE u.`ItemID` = @id",
                connection, transaction);
            // This is MySQL's multi-table DELETE form: only rows of alias h are removed, chosen by
            // joining to the item's units.
            removeHistory.Parameters.AddWithValue("@id", id);
            var removed = await removeHistory.ExecuteNonQueryAsync();
            // The number of discarded history rows is written to the console only when at least
            // one was removed.
            if (removed > 0) Console.WriteLine($"[ItemService] Discarding {removed} price-history entries for item {id} before deletion.");

            await using var cmd = new MySqlCommand("DELETE FROM `items` WHERE `ItemID` = @id", connection, transaction);
            cmd.Parameters.AddWithValue("@id", id);
            // When the ID does not exist, affected is 0. The transaction is still committed, and
            // the statements before it have matched no rows.
            var affected = await cmd.ExecuteNonQueryAsync();
            await transaction.CommitAsync();
            // The result reflects only the items row. Rows removed from child tables do not affect
            // it.
            return affected > 0;
        }
        catch
        {
            // Exceptions thrown by the reference checks are rethrown after the rollback, so
            // callers see the InvalidOperationException messages.
            await transaction.RollbackAsync();
            throw;
        }
    }

    // Ensures none of the specified item units appear in any document table.
    // unitIdsSql is a safe pre-built SQL fragment (no user input).
    private static async Task EnsureUnitsUnreferencedAsync(MySqlConnection connection, MySqlTransaction transaction,
        string unitIdsSql, int id, string action)
    {
        // unitIdsSql is inserted as text into both IN clauses, while the item id is bound as @id.
        // Callers pass either a single integer or a SELECT over item_units. The query returns one
        // row with two counts: inventory_document_lines first, then sales_invoice_lines. Each
        // count is filtered on both ItemID and the unit set.
        await using var cmd = new MySqlCommand(
            $"""
            SELECT
              (SELECT COUNT(*) FROM (SELECT 1 FROM `inventory_document_lines` WHERE `ItemID` = @id AND `ItemUnitID` IN ({unitIdsSql})) AS i) AS InvCount,
              (SELECT COUNT(*) FROM (SELECT 1 FROM `sales_invoice_lines`      WHERE `ItemID` = @id AND `ItemUnitID` IN ({unitIdsSql})) AS s) AS SalesCount
            """,
            connection, transaction);
        cmd.Parameters.AddWithValue("@id", id);
        // Only the first row is read. Because the SELECT has no FROM, it always returns exactly
        // one row.
        await using var r = await cmd.ExecuteReaderAsync();
        if (await r.ReadAsync())
        {
            // Inventory use is tested before sales use, so a unit found in both tables reports the
            // inventory message. Each message includes the action argument.
            if (Convert.ToInt64(r.GetValue(0)) > 0) throw new InvalidOperationException($"لا يمكن {action} وحدات أصنافها مستخدمة في مستندات مخزنية.");
            if (Convert.ToInt64(r.GetValue(1)) > 0) throw new InvalidOperationException($"لا يمكن {action} وحدات أصنافها مستخدمة في فواتير مبيعات.");
        }
    }

    /// <summary>
    /// Throws InvalidOperationException at the first rule broken, so only one problem is reported
    /// per call. Unit errors name the row counting from 1. The checks cover: name present and at
    /// most 200 trimmed characters, at least one unit, each unit with a positive UnitID that is
    /// unique and a positive factor, no negative PurPrice or SalePrice1, exactly one default unit,
    /// and a positive purchase price on the default unit for stock items.
    /// </summary>
    private static void Validate(SaveItemRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ItemName))
            throw new InvalidOperationException("اسم الصنف مطلوب.");

        // The 200-character limit applies after trimming, so padding spaces do not count.
        if (request.ItemName.Trim().Length > 200)
            throw new InvalidOperationException("اسم الصنف يجب ألا يتجاوز 200 حرف.");

        // A null Units list is rejected here, before the loop below indexes into it.
        if (request.Units == null || request.Units.Count == 0)
            throw new InvalidOperationException("يجب إضافة وحدة واحدة على الأقل.");

        var seenUnits = new HashSet<int>();
        var defaultCount = 0;

        for (var i = 0; i < request.Units.Count; i++)
        {
            var u = request.Units[i];
            var rowNum = i + 1;

            if (u.UnitID <= 0)
                throw new InvalidOperationException($"سطر الوحدة {rowNum}: يجب اختيار وحدة قياس.");

            // HashSet.Add returns false for a repeat. With UnitIDs [3, 7, 3], row 3 fails as a
            // duplicate.
            if (!seenUnits.Add(u.UnitID))
                throw new InvalidOperationException($"سطر الوحدة {rowNum}: هذه الوحدة مكررة في نفس الصنف.");

            if (u.UnitFactory <= 0)
                throw new InvalidOperationException($"سطر الوحدة {rowNum}: المعامل يجب أن يكون أكبر من صفر.");

            // The property pattern "is < 0" is false for null, so a missing price passes. Only
            // PurPrice and SalePrice1 are checked for negatives here.
            if (u.PurPrice is < 0 || u.SalePrice1 is < 0)
                throw new InvalidOperationException($"سطر الوحدة {rowNum}: الأسعار لا يمكن أن تكون سالبة.");

            if (u.IsDefault) defaultCount++;
        }

        // Both default checks run after the loop, so per-row errors are reported before any
        // default-count error.
        if (defaultCount == 0)
            throw new InvalidOperationException("يجب تحديد وحدة افتراضية واحدة على الأقل.");

        if (defaultCount > 1)
            throw new InvalidOperationException("لا يمكن تحديد أكثر من وحدة افتراضية للصنف.");

        if (IsStockItem(request.ItemType))
        {
            // At this point exactly one unit is the default, so First cannot throw. The pattern
            // "null or <= 0" rejects both a missing price and a price of zero.
            var defaultUnit = request.Units.First(x => x.IsDefault);
            if (defaultUnit.PurPrice is null or <= 0)
                throw new InvalidOperationException("الصنف المخزني يجب أن يحتوي سعر شراء أو تكلفة أساسية.");
        }
    }

    /// <summary>
    /// Every ItemType except 1, 4 and 5 counts as a stock item, so any other value, unknown values
    /// included, triggers the purchase-price rule.
    /// </summary>
    private static bool IsStockItem(int itemType) => itemType is not (1 or 4 or 5);
}
