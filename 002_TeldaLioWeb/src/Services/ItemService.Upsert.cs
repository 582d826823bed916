/*
 * Updates one item and its dependent rows inside a single MySQL transaction, then returns the item
 * as reloaded by GetItemByIdAsync. UpdateItemAsync first rewrites the item header, then reconciles
 * units: request units with a positive ItemUnitID are checked against stored values and updated,
 * others are inserted, and stored units missing from the request go through usage checks before
 * four per-unit commands run. unitIdMap, built during the unit pass, is what the later barcode,
 * price and store-level loops use to resolve each row's ItemUnitID, so the unit pass must come
 * first. Any exception rolls the whole transaction back and is rethrown.
 */
using System.Data;
using System.Runtime.ExceptionServices;
using TeldaLio.Web.Data;
using TeldaLio.Web.Helpers;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed partial class ItemService
{
    public async Task<ItemDetails> UpdateItemAsync(int id, ItemUpsertRequest request)
    {
        // Validation runs before a connection is opened, so a request that Validate rejects never
        // reaches the database.
        Validate(request);

        // The cast throws InvalidCastException if _ctx hands back a connection of another type.
        // Every command below is created on this connection and tx, so all of them commit or roll
        // back together.
        await using var conn = (MySqlConnection)_ctx.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();

        try
        {
            // Optional text fields become DBNull when null or whitespace and are trimmed
            // otherwise. ItemName is trimmed with no blank check. Booleans are sent as 1 or 0.
            await using (var cmd = new MySqlCommand(QueryText.ItemService.an, conn, tx))
            {
                cmd.Parameters.AddWithValue(QueryText.ItemService.ItemCode, string.IsNullOrWhiteSpace(request.ItemCode) ? DBNull.Value : request.ItemCode.Trim());
                cmd.Parameters.AddWithValue(QueryText.ItemService.ItemName, request.ItemName.Trim());
                cmd.Parameters.AddWithValue(QueryText.ItemService.ItemNameLatin, string.IsNullOrWhiteSpace(request.ItemNameLatin) ? DBNull.Value : request.ItemNameLatin.Trim());
                cmd.Parameters.AddWithValue(QueryText.ItemService.UseLatinNameAsDefault, request.UseLatinNameAsDefault ? 1 : 0);
                cmd.Parameters.AddWithValue(QueryText.ItemService.CategoryID, (object?)request.CategoryID ?? DBNull.Value);
                cmd.Parameters.AddWithValue(QueryText.ItemService.ItemType, request.ItemType);
                cmd.Parameters.AddWithValue(QueryText.ItemService.IsActive, request.IsActive ? 1 : 0);
                cmd.Parameters.AddWithValue(QueryText.ItemService.ItemImagePath, string.IsNullOrWhiteSpace(request.ItemImagePath) ? DBNull.Value : request.ItemImagePath.Trim());
                cmd.Parameters.AddWithValue(QueryText.ItemService.ItemID, id);
                await cmd.ExecuteNonQueryAsync();
            }

            // Stored unit ids are read before any unit is inserted, so the removal loop further
            // down only ever sees units that existed before this call.
            var existingUnitIds = new List<int>();
            await using (var cmd = new MySqlCommand(QueryText.ItemService.bHq, conn, tx))
            {
                cmd.Parameters.AddWithValue(QueryText.ItemService.ItemID, id);
                // The reader is disposed when this block ends. A MySQL connection can serve only
                // one open reader at a time, so the next command on conn depends on that.
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    existingUnitIds.Add(reader.GetInt32(0));
                }
            }

            // seenExistingUnitIds collects the positive ids present in the request. unitIdMap maps
            // each id used in the request to the id to write: existing ids map to themselves, and
            // placeholder ids of new units map to the id returned by their insert.
            var seenExistingUnitIds = new HashSet<int>();
            var unitIdMap = new Dictionary<int, int>();

            foreach (var unit in request.Units)
            {
                // A positive ItemUnitID marks a unit that should already exist. Zero or a negative
                // value sends the unit to the insert branch below.
                if (unit.ItemUnitID > 0)
                {
                    seenExistingUnitIds.Add(unit.ItemUnitID);
                    unitIdMap[unit.ItemUnitID] = unit.ItemUnitID;

                    // bHr is run with both the unit id and the item id. If no row comes back, bHu
                    // is thrown and the whole update is rolled back. The reader is closed when
                    // this block ends, before bHp runs on the same connection.
                    await using (var balanceCmd = new MySqlCommand(QueryText.ItemService.bHr, conn, tx))
                    {
                        balanceCmd.Parameters.AddWithValue(QueryText.ItemService.ItemUnitID, unit.ItemUnitID);
                        balanceCmd.Parameters.AddWithValue(QueryText.ItemService.ItemID, id);

                        await using var reader = await balanceCmd.ExecuteReaderAsync();
                        if (!await reader.ReadAsync())
                        {
                            throw new InvalidOperationException(QueryText.ItemService.bHu);
                        }

                        // The checks below run only when column bHv reads exactly 1. Any other
                        // value skips them, and the update then goes ahead with the request's
                        // values.
                        var allowReweight = Convert.ToInt32(reader[QueryText.ItemService.bHv]) == 1;
                        // When bHv is 1, UnitID and UnitFactory must match the stored values. The
                        // factor is compared as decimal, so stored 12 and requested 12.0 are
                        // equal. A requested 6 against a stored 12 throws bHs.
                        if (allowReweight &&
                            (Convert.ToInt32(reader[QueryText.ItemService.UnitID]) != unit.UnitID ||
                             Convert.ToDecimal(reader[QueryText.ItemService.UnitFactory]) != unit.UnitFactory))
                        {
                            throw new InvalidOperationException(QueryText.ItemService.bHs);
                        }

                        // When bHv is 1, a flag may be set in the request only if its stored
                        // column (bHw, bHx or bHy) is non-zero. For example, TrackExpiry true with
                        // bHw stored as 0 throws bHt. A flag that is false in the request never
                        // triggers this check.
                        if (allowReweight && unit.TrackExpiry && Convert.ToInt32(reader[QueryText.ItemService.bHw]) == 0 ||
                            (allowReweight && unit.RequireBatchNo && Convert.ToInt32(reader[QueryText.ItemService.bHx]) == 0) ||
                            (allowReweight && unit.RequireSerial && Convert.ToInt32(reader[QueryText.ItemService.bHy]) == 0))
                        {
                            throw new InvalidOperationException(QueryText.ItemService.bHt);
                        }
                    }

                    // The existing row is written with bHp, using the same field conversions as
                    // the insert branch. Its ItemUnitID is bound last, as the key.
                    await using (var cmd = new MySqlCommand(QueryText.ItemService.bHp, conn, tx))
                    {
                        cmd.Parameters.AddWithValue(QueryText.ItemService.UnitID, unit.UnitID);
                        cmd.Parameters.AddWithValue(QueryText.ItemService.UnitFactory, unit.UnitFactory);
                        cmd.Parameters.AddWithValue(QueryText.ItemService.Barcode, string.IsNullOrWhiteSpace(unit.Barcode) ? DBNull.Value : unit.Barcode.Trim());
                        cmd.Parameters.AddWithValue(QueryText.ItemService.Color, string.IsNullOrWhiteSpace(unit.Color) ? DBNull.Value : unit.Color.Trim());
                        cmd.Parameters.AddWithValue(QueryText.ItemService.Size, string.IsNullOrWhiteSpace(unit.Size) ? DBNull.Value : unit.Size.Trim());
                        cmd.Parameters.AddWithValue(QueryText.ItemService.SalePrice1, (object?)unit.SalePrice1 ?? DBNull.Value);
                        cmd.Parameters.AddWithValue(QueryText.ItemService.SalePrice2, (object?)unit.SalePrice2 ?? DBNull.Value);
                        cmd.Parameters.AddWithValue(QueryText.ItemService.SalePrice3, (object?)unit.SalePrice3 ?? DBNull.Value);
                        cmd.Parameters.AddWithValue(QueryText.ItemService.SalePrice4, (object?)unit.SalePrice4 ?? DBNull.Value);
                        cmd.Parameters.AddWithValue(QueryText.ItemService.PurPrice, (object?)unit.PurPrice ?? DBNull.Value);
                        cmd.Parameters.AddWithValue(QueryText.ItemService.IsDefault, unit.IsDefault ? 1 : 0);
                        cmd.Parameters.AddWithValue(QueryText.ItemService.Notes, string.IsNullOrWhiteSpace(unit.Notes) ? DBNull.Value : unit.Notes.Trim());
                        cmd.Parameters.AddWithValue(QueryText.ItemService.TrackExpiry, unit.TrackExpiry ? 1 : 0);
                        cmd.Parameters.AddWithValue(QueryText.ItemService.RequireBatchNo, unit.RequireBatchNo ? 1 : 0);
                        cmd.Parameters.AddWithValue(QueryText.ItemService.RequireSerial, unit.RequireSerial ? 1 : 0);
                        cmd.Parameters.AddWithValue(QueryText.ItemService.DefaultShelfLifeDays, (object?)unit.DefaultShelfLifeDays ?? DBNull.Value);
                        cmd.Parameters.AddWithValue(QueryText.ItemService.ItemUnitID, unit.ItemUnitID);
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // The continue keeps an existing unit out of the insert branch below.
                    continue;
                }

                // The next sequence value is taken under the same connection and transaction and
                // bound as ItemUnitID. The id stored in unitIdMap, however, is the scalar that bHj
                // returns.
                var newUnitId = await AppSequence.NextLongAsync(conn, tx, QueryText.ItemService.bdV);
                await using (var cmd = new MySqlCommand(QueryText.ItemService.bHj, conn, tx))
                {
                    cmd.Parameters.AddWithValue(QueryText.ItemService.ItemUnitID, newUnitId);
                    cmd.Parameters.AddWithValue(QueryText.ItemService.ItemID, id);
                    cmd.Parameters.AddWithValue(QueryText.ItemService.UnitID, unit.UnitID);
                    cmd.Parameters.AddWithValue(QueryText.ItemService.UnitFactory, unit.UnitFactory);
                    cmd.Parameters.AddWithValue(QueryText.ItemService.Barcode, string.IsNullOrWhiteSpace(unit.Barcode) ? DBNull.Value : unit.Barcode.Trim());
                    cmd.Parameters.AddWithValue(QueryText.ItemService.Color, string.IsNullOrWhiteSpace(unit.Color) ? DBNull.Value : unit.Color.Trim());
                    cmd.Parameters.AddWithValue(QueryText.ItemService.Size, string.IsNullOrWhiteSpace(unit.Size) ? DBNull.Value : unit.Size.Trim());
                    cmd.Parameters.AddWithValue(QueryText.ItemService.SalePrice1, (object?)unit.SalePrice1 ?? DBNull.Value);
                    cmd.Parameters.AddWithValue(QueryText.ItemService.SalePrice2, (object?)unit.SalePrice2 ?? DBNull.Value);
                    cmd.Parameters.AddWithValue(QueryText.ItemService.SalePrice3, (object?)unit.SalePrice3 ?? DBNull.Value);
                    cmd.Parameters.AddWithValue(QueryText.ItemService.SalePrice4, (object?)unit.SalePrice4 ?? DBNull.Value);
                    cmd.Parameters.AddWithValue(QueryText.ItemService.PurPrice, (object?)unit.PurPrice ?? DBNull.Value);
                    cmd.Parameters.AddWithValue(QueryText.ItemService.IsDefault, unit.IsDefault ? 1 : 0);
                    cmd.Parameters.AddWithValue(QueryText.ItemService.Notes, string.IsNullOrWhiteSpace(unit.Notes) ? DBNull.Value : unit.Notes.Trim());
                    cmd.Parameters.AddWithValue(QueryText.ItemService.TrackExpiry, unit.TrackExpiry ? 1 : 0);
                    cmd.Parameters.AddWithValue(QueryText.ItemService.RequireBatchNo, unit.RequireBatchNo ? 1 : 0);
                    cmd.Parameters.AddWithValue(QueryText.ItemService.RequireSerial, unit.RequireSerial ? 1 : 0);
                    cmd.Parameters.AddWithValue(QueryText.ItemService.DefaultShelfLifeDays, (object?)unit.DefaultShelfLifeDays ?? DBNull.Value);

                    // Convert.ToInt32 turns a null scalar into 0, so an insert that returns
                    // nothing maps the placeholder to 0. New units are keyed by their incoming
                    // non-positive ItemUnitID. If two new units share the same placeholder, for
                    // example both 0, the later insert's id wins in unitIdMap.
                    var insertedIdObj = await cmd.ExecuteScalarAsync();
                    var insertedId = Convert.ToInt32(insertedIdObj);
                    unitIdMap[unit.ItemUnitID] = insertedId;
                }
            }

            // Each stored unit that no positive ItemUnitID in the request matched goes through the
            // steps below. Units named in the request are skipped.
            foreach (var existingUnitId in existingUnitIds)
            {
                if (seenExistingUnitIds.Contains(existingUnitId))
                {
                    continue;
                }

                // If bHk returns a count above zero, bHz is thrown and nothing in the transaction
                // is kept. A null result converts to 0 and passes.
                await using (var usageCmd = new MySqlCommand(QueryText.ItemService.bHk, conn, tx))
                {
                    usageCmd.Parameters.AddWithValue(QueryText.ItemService.ItemUnitID, existingUnitId);
                    var usageCountObj = await usageCmd.ExecuteScalarAsync();
                    if (Convert.ToInt32(usageCountObj) > 0)
                    {
                        throw new InvalidOperationException(QueryText.ItemService.bHz);
                    }
                }

                // This second check runs before any of the four commands below, so a failure here
                // also happens before this unit's rows are touched.
                await EnsureUnitsUnreferencedAsync(conn, tx, QueryText.ItemService.bGd, existingUnitId, QueryText.ItemService.bHA);

                // bGe, bHb, bHc and bHd each run once for the unit id, in this order. Because they
                // share the transaction, a failure in any of them also undoes the earlier units
                // handled in this loop.
                await using (var cmd = new MySqlCommand(QueryText.ItemService.bGe, conn, tx))
                {
                    cmd.Parameters.AddWithValue(QueryText.ItemService.ItemUnitID, existingUnitId);
                    await cmd.ExecuteNonQueryAsync();
                }

                await using (var cmd = new MySqlCommand(QueryText.ItemService.bHb, conn, tx))
                {
                    cmd.Parameters.AddWithValue(QueryText.ItemService.ItemUnitID, existingUnitId);
                    await cmd.ExecuteNonQueryAsync();
                }

                await using (var cmd = new MySqlCommand(QueryText.ItemService.bHc, conn, tx))
                {
                    cmd.Parameters.AddWithValue(QueryText.ItemService.ItemUnitID, existingUnitId);
                    await cmd.ExecuteNonQueryAsync();
                }

                await using (var cmd = new MySqlCommand(QueryText.ItemService.bHd, conn, tx))
                {
                    cmd.Parameters.AddWithValue(QueryText.ItemService.ItemUnitID, existingUnitId);
                    await cmd.ExecuteNonQueryAsync();
                }
            }

            // bFW runs once for the item before the barcode loop.
            await using (var cmd = new MySqlCommand(QueryText.ItemService.bFW, conn, tx))
            {
                cmd.Parameters.AddWithValue(QueryText.ItemService.ItemID, id);
                await cmd.ExecuteNonQueryAsync();
            }

            foreach (var barcode in request.Barcodes)
            {
                // A barcode is skipped without error if its ItemUnitID is not in unitIdMap. That
                // includes ids of units removed above, ids the request never listed as units, and
                // a new-unit placeholder that was not used by any unit.
                if (!unitIdMap.TryGetValue(barcode.ItemUnitID, out var resolvedItemUnitId))
                {
                    continue;
                }

                await using var cmd = new MySqlCommand(QueryText.ItemService.bHf, conn, tx);
                cmd.Parameters.AddWithValue(QueryText.ItemService.ItemUnitID, resolvedItemUnitId);
                // Barcode.Trim() has no null or blank check, unlike Notes, which becomes DBNull
                // when blank.
                cmd.Parameters.AddWithValue(QueryText.ItemService.Barcode, barcode.Barcode.Trim());
                cmd.Parameters.AddWithValue(QueryText.ItemService.IsPrimary, barcode.IsPrimary ? 1 : 0);
                cmd.Parameters.AddWithValue(QueryText.ItemService.IsActive, barcode.IsActive ? 1 : 0);
                cmd.Parameters.AddWithValue(QueryText.ItemService.Notes, string.IsNullOrWhiteSpace(barcode.Notes) ? DBNull.Value : barcode.Notes.Trim());
                await cmd.ExecuteNonQueryAsync();
            }

            // bCC runs once for the item. Prices are then written one per row, resolved through
            // unitIdMap just like barcodes.
            await using (var cmd = new MySqlCommand(QueryText.ItemService.bCC, conn, tx))
            {
                cmd.Parameters.AddWithValue(QueryText.ItemService.ItemID, id);
                await cmd.ExecuteNonQueryAsync();
            }

            foreach (var price in request.Prices)
            {
                if (!unitIdMap.TryGetValue(price.ItemUnitID, out var resolvedItemUnitId))
                {
                    continue;
                }

                await using var cmd = new MySqlCommand(QueryText.ItemService.bHg, conn, tx);
                cmd.Parameters.AddWithValue(QueryText.ItemService.ItemUnitID, resolvedItemUnitId);
                cmd.Parameters.AddWithValue(QueryText.ItemService.CurrencyID, price.CurrencyID);
                cmd.Parameters.AddWithValue(QueryText.ItemService.PriceTier, price.PriceTier);
                cmd.Parameters.AddWithValue(QueryText.ItemService.UnitPrice, price.UnitPrice);
                // A null EffectiveFrom or EffectiveTo is sent as DBNull. Otherwise the values are
                // passed as given.
                cmd.Parameters.AddWithValue(QueryText.ItemService.EffectiveFrom, (object?)price.EffectiveFrom ?? DBNull.Value);
                cmd.Parameters.AddWithValue(QueryText.ItemService.EffectiveTo, (object?)price.EffectiveTo ?? DBNull.Value);
                cmd.Parameters.AddWithValue(QueryText.ItemService.IsDefault, price.IsDefault ? 1 : 0);
                cmd.Parameters.AddWithValue(QueryText.ItemService.Notes, string.IsNullOrWhiteSpace(price.Notes) ? DBNull.Value : price.Notes.Trim());
                await cmd.ExecuteNonQueryAsync();
            }

            // bCD runs for the item whether or not AccountSettings is supplied.
            await using (var cmd = new MySqlCommand(QueryText.ItemService.bCD, conn, tx))
            {
                cmd.Parameters.AddWithValue(QueryText.ItemService.ItemID, id);
                await cmd.ExecuteNonQueryAsync();
            }

            // When AccountSettings is null, bFZ is not executed at all for this item.
            if (request.AccountSettings is not null)
            {
                var item = request.AccountSettings;
                await using var cmd = new MySqlCommand(QueryText.ItemService.bFZ, conn, tx);
                cmd.Parameters.AddWithValue(QueryText.ItemService.ItemID, id);
                cmd.Parameters.AddWithValue(QueryText.ItemService.DefaultRevenueAccID, (object?)item.DefaultRevenueAccID ?? DBNull.Value);
                cmd.Parameters.AddWithValue(QueryText.ItemService.DefaultExpenseAccID, (object?)item.DefaultExpenseAccID ?? DBNull.Value);
                cmd.Parameters.AddWithValue(QueryText.ItemService.DefaultCostCenterID, (object?)item.DefaultCostCenterID ?? DBNull.Value);
                cmd.Parameters.AddWithValue(QueryText.ItemService.Notes, string.IsNullOrWhiteSpace(item.Notes) ? DBNull.Value : item.Notes.Trim());
                cmd.Parameters.AddWithValue(QueryText.ItemService.IsActive, item.IsActive ? 1 : 0);
                cmd.Parameters.AddWithValue(QueryText.ItemService.UseDirectExpenseOnPurchase, item.UseDirectExpenseOnPurchase ? 1 : 0);
                await cmd.ExecuteNonQueryAsync();
            }

            // bGb runs once for the item. Store levels are then written per row, and those whose
            // unit id does not resolve through unitIdMap are skipped.
            await using (var cmd = new MySqlCommand(QueryText.ItemService.bGb, conn, tx))
            {
                cmd.Parameters.AddWithValue(QueryText.ItemService.ItemID, id);
                await cmd.ExecuteNonQueryAsync();
            }

            foreach (var level in request.StoreLevels)
            {
                if (!unitIdMap.TryGetValue(level.ItemUnitID, out var resolvedItemUnitId))
                {
                    continue;
                }

                await using var cmd = new MySqlCommand(QueryText.ItemService.bGa, conn, tx);
                cmd.Parameters.AddWithValue(QueryText.ItemService.ItemUnitID, resolvedItemUnitId);
                cmd.Parameters.AddWithValue(QueryText.ItemService.StoreId, level.StoreID);
                cmd.Parameters.AddWithValue(QueryText.ItemService.MinQty, level.MinQty);
                cmd.Parameters.AddWithValue(QueryText.ItemService.MaxQty, level.MaxQty);
                cmd.Parameters.AddWithValue(QueryText.ItemService.ReorderQty, level.ReorderQty);
                await cmd.ExecuteNonQueryAsync();
            }

            // The commit happens only after every step has succeeded. GetItemByIdAsync is called
            // after the commit, outside the try's database work, to build the returned
            // ItemDetails.
            await tx.CommitAsync();
            return await GetItemByIdAsync(id);
        }
        catch (Exception ex)
        {
            // The transaction is rolled back and the exception is rethrown with throw;, which
            // keeps its original stack trace. If RollbackAsync itself throws, that exception
            // replaces the original one.
            await tx.RollbackAsync();
            throw;
        }
    }
}
