using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// The first posting forms of a stock adjustment and a write-off sheet. They read request fields
/// (Type, ItemUnitId, Qty, Price, Date, ...) that StockAdjustmentRequest and StockDestructionRequest
/// do not have, so this piece stays out of the build; CreateAdjustmentAsync and
/// CreateDestructionAsync serve the controller.
/// </summary>
public sealed partial class InventoryMovementService
{
    /// <summary>Writes the stock adjustment rows and recalculates the average cost.</summary>
    public async Task<bool> PostAdjustmentAsync(StockAdjustmentRequest request, int userId)
    {
        // Any Type other than "QtyIn" is treated as an outgoing movement.
        var isQtyIn = request.Type == "QtyIn";

        // Calculate current balance
        await using var connection = (MySqlConnection)_db.CreateConnection();
        await connection.OpenAsync();
        
        // Each SUM is wrapped in COALESCE so that an item with no rows in one direction counts as
        // 0 rather than making the whole difference NULL.
        var balanceSql = "SELECT COALESCE((SELECT SUM(qty_in) FROM t_issue_detail_store WHERE item_unit_id = @itemUnitId AND store_id = @storeId), 0) - " +
                        "COALESCE((SELECT SUM(qty_out) FROM t_issue_detail_store WHERE item_unit_id = @itemUnitId AND store_id = @storeId), 0) AS balance";
        await using var balCmd = new MySqlCommand(balanceSql, connection);
        balCmd.Parameters.AddWithValue("@itemUnitId", request.ItemUnitId);
        balCmd.Parameters.AddWithValue("@storeId", request.StoreId);
        var currentBalance = Convert.ToDecimal(await balCmd.ExecuteScalarAsync() ?? 0m);

        // An outgoing adjustment may not take the balance below zero. For example, with a balance
        // of 5, an out of 6 is refused and nothing is written. Incoming adjustments skip this
        // check.
        if (!isQtyIn && currentBalance < request.Qty)
            return false;

        // Get unit price
        await using var priceCmd = new MySqlCommand("SELECT unit_price FROM tblitems_units WHERE id = @id LIMIT 1", connection);
        priceCmd.Parameters.AddWithValue("@id", request.ItemUnitId);
        // A missing item row or a NULL price yields 0.
        var unitPrice = Convert.ToDecimal(await priceCmd.ExecuteScalarAsync() ?? 0m);
        // A request price of zero or below falls back to the item's stored unit price.
        var priceForCost = request.Price > 0 ? request.Price : unitPrice;
        // Math.Round on decimal rounds half to even. For example, a price of 0.0625 with quantity
        // 2 gives 0.125, which rounds to 0.12.
        var costTotal = Math.Round(priceForCost * request.Qty, 2);
        // The row price keeps its fraction only when the total has cents. For example, 2.5 × 4 =
        // 10.00 stores a price of 2, while 2.5 × 3 = 7.50 stores 2.5.
        var priceForRow = costTotal == decimal.Truncate(costTotal) ? decimal.Truncate(priceForCost) : priceForCost;

        const string sql = @"
-- معرفی مدیریت موجودی
INSERT INTO t_issue_detail_store
(tblissues_id, item_unit_id, price, total_amount, qty_in, qty_out, store_id, id_ref, sana_date, trans_date, movement_type_id, s_issue_detail_id, r_issue_detail_id, t_issue_detail_id, created_user_id, create_date, m_created)
VALUES (@issueId, @itemUnitId, @price, @totalAmount, @qtyIn, @qtyOut, @storeId, NULL, curdate(), @date, @movementTypeId, NULL, NULL, NULL, @createdUserId, @date, @date);

-- ثبت تاریخ و ساعت ثبت معرفی مدیریت موجودی
INSERT INTO tblissues
(tbldepartemans_id, users_id, sana_date, order_date, time, total_amount, raw_id, m_created, m_deleted, m_active, from_store_id, to_store_id)
VALUES (22, @usersId, curdate(), @date, @timeStr, @totalCost, @rawId, now(), 0, 1, @issueFromStoreId, @issueToStoreId);
";
        await using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddWithValue("@itemUnitId", request.ItemUnitId);
        command.Parameters.AddWithValue("@price", priceForRow);
        command.Parameters.AddWithValue("@totalAmount", 0);
        command.Parameters.AddWithValue("@qtyIn", isQtyIn ? request.Qty : 0);
        command.Parameters.AddWithValue("@qtyOut", isQtyIn ? 0 : request.Qty);
        command.Parameters.AddWithValue("@storeId", request.StoreId);
        command.Parameters.AddWithValue("@date", request.Date.ToDateTime(TimeOnly.MinValue));
        // Movement type 3 marks an incoming row and 4 an outgoing one. The destruction detail
        // query filters on 4.
        command.Parameters.AddWithValue("@movementTypeId", isQtyIn ? 3 : 4);
        command.Parameters.AddWithValue("@createdUserId", userId);
        // The issue id, raw id and from/to store ids are chosen by store. Store 3 has its own set
        // of values, and every other store shares one set.
        command.Parameters.AddWithValue("@issueId", request.StoreId == 3 ? 17 : (request.StoreId == 2 ? 19 : 18));
        command.Parameters.AddWithValue("@usersId", 292);
        // The time text is taken from the UTC clock as HHmmss, for example "143005".
        command.Parameters.AddWithValue("@timeStr", DateTime.UtcNow.ToString("HHmmss"));
        command.Parameters.AddWithValue("@totalCost", costTotal);
        command.Parameters.AddWithValue("@issueFromStoreId", request.StoreId == 3 ? 4 : 1);
        command.Parameters.AddWithValue("@issueToStoreId", request.StoreId == 3 ? 1 : request.StoreId);
        command.Parameters.AddWithValue("@rawId", request.StoreId == 3 ? 16 : 17);
        command.Parameters.AddWithValue("@hideId", DBNull.Value);

        // Both INSERTs run as one batch on this connection without an explicit transaction.
        await command.ExecuteNonQueryAsync();

        // The average cost is recalculated only after the rows are written, so the new movement is
        // included.
        await _costing.RecalculateAverageCostAsync(request.ItemUnitId);
        return true;
    }


    /// <summary>
    /// Writes one sheet header and one detail row per line, then returns the new issue id. It
    /// returns 0 without writing anything when there are no lines.
    /// </summary>
    public async Task<int> PostDestructionAsync(StockDestructionRequest request, int userId)
    {
        if (request.Lines is not { Count: > 0 })
            return 0;

        // Type decides whether each line adds or removes stock, and it applies to every line on
        // the sheet.
        var isQtyIn = request.Type == "QtyIn";
        
        await using var connection = (MySqlConnection)_db.CreateConnection();
        await connection.OpenAsync();

        // LAST_INSERT_ID runs in the same batch and on the same connection, so it returns this
        // header's id.
        const string insertIssueSql = @"
INSERT INTO tblissues (tbldepartemans_id, users_id, sana_date, order_date, time, total_amount, raw_id, m_created, m_deleted, m_active, from_store_id, to_store_id, to_store_id_two, stype, sts_note)
VALUES (22, @userId, @date, @date, @time, @totalAmount, @rawId, now(), 0, 1, @fromStoreId, 3, 0, 'destruction', @stsNote);
SELECT LAST_INSERT_ID();";

        await using var command = new MySqlCommand(insertIssueSql, connection);
        command.Parameters.AddWithValue("@userId", userId);
        command.Parameters.AddWithValue("@date", request.Date.ToDateTime(TimeOnly.MinValue));
        command.Parameters.AddWithValue("@time", DateTime.UtcNow.ToString("HHmmss"));
        // The sheet total is the sum of quantity × unit price over all lines. For example, 2 × 3.5
        // + 1 × 4 gives 11.
        command.Parameters.AddWithValue("@totalAmount", request.Lines.Sum(l => l.Qty * l.UnitPrice));
        command.Parameters.AddWithValue("@rawId", "DESTRUCT-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
        command.Parameters.AddWithValue("@fromStoreId", request.StoreId);
        command.Parameters.AddWithValue("@stsNote", request.Title);

        // The id is needed before any detail rows are written, because each row references it
        // twice.
        var issueId = Convert.ToInt32(await command.ExecuteScalarAsync());

        // The set removes duplicates, so an item that appears on several lines is recalculated
        // only once.
        var affectedItemIds = new HashSet<int>();
        foreach (var line in request.Lines)
        {
             const string insertDetailSql = @"
INSERT INTO t_issue_detail_store
(tblissues_id, item_unit_id, price, total_amount, qty_in, qty_out, store_id, id_ref, sana_date, trans_date, movement_type_id, s_issue_detail_id, r_issue_detail_id, t_issue_detail_id, created_user_id, create_date, m_created)
VALUES (@issueId, @itemUnitId, @price, 0, @qtyIn, @qtyOut, @fromStoreId, @issueId, @date, @date, @movementTypeId, NULL, NULL, NULL, @createdUserId, @date, @date);";
            
            await using var detailCmd = new MySqlCommand(insertDetailSql, connection);
            detailCmd.Parameters.AddWithValue("@issueId", issueId);
            detailCmd.Parameters.AddWithValue("@itemUnitId", line.ItemUnitId);
            detailCmd.Parameters.AddWithValue("@price", line.UnitPrice);
            detailCmd.Parameters.AddWithValue("@qtyIn", isQtyIn ? line.Qty : 0);
            detailCmd.Parameters.AddWithValue("@qtyOut", isQtyIn ? 0 : line.Qty);
            detailCmd.Parameters.AddWithValue("@fromStoreId", request.StoreId);
            detailCmd.Parameters.AddWithValue("@date", request.Date.ToDateTime(TimeOnly.MinValue));
            detailCmd.Parameters.AddWithValue("@movementTypeId", isQtyIn ? 3 : 4);
            detailCmd.Parameters.AddWithValue("@createdUserId", userId);

            await detailCmd.ExecuteNonQueryAsync();
            affectedItemIds.Add(line.ItemUnitId);
        }

        // Average costs are recalculated after all lines are inserted, so each item is
        // recalculated with every line from this sheet included.
        foreach (var itemId in affectedItemIds)
            await _costing.RecalculateAverageCostAsync(itemId);

        return issueId;
    }
}
