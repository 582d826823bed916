/*
 * Builds read-only inventory reports from the stock, document and transaction tables and maps each
 * result row into a report record. Each public method opens its own connection from the factory
 * given to the constructor, composes one SQL statement from fixed text fragments chosen by which
 * optional filters are set, binds only the values of the set filters as parameters, and reads the
 * rows into a list. No state is kept between calls apart from the factory, so the methods can be
 * called in any order. Money totals and margins are derived in C# from quantity and price columns,
 * and the movement report also carries a running balance from row to row.
 */
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.Inventory;

public sealed class InventoryReportsService
{
    /// <summary>
    /// Source of connections; each method takes a new one and disposes it when the call ends, so no
    /// connection is shared between calls.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    public InventoryReportsService(MelroliaConnectionFactory db) { _db = db; }

    /// <summary>
    /// Returns null when the item has no stock row; otherwise returns a header, an opening balance,
    /// one row per posted transaction in the date range and a closing balance, optionally narrowed
    /// to one store. The store filter applies to the opening sum and the rows but not to the header
    /// lookup.
    /// </summary>
    public async Task<ItemMovementReport?> GetItemMovementAsync(int itemUnitId, int? storeId, string? fromDate, string? toDate)
    {
        // One connection serves all three commands in turn: header, opening balance, then rows.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Get item header
        await using var hCmd = conn.CreateCommand(@"
SELECT fi.item_unit_id, fi.item_name_en, fi.item_name_fa, fi.unit_name_fa
FROM inv_fiscal_inventory fi
WHERE fi.item_unit_id=@iu LIMIT 1;");
        // The stock table carries a store id per row, so an item can have several rows; LIMIT 1
        // takes only names and the unit from whichever row comes first, never quantities.
        hCmd.Parameters.AddWithValue("@iu", itemUnitId);
        await using var hRdr = await hCmd.ExecuteReaderAsync();
        // An item with no stock row gets null rather than an empty report, even if transactions
        // exist for it.
        if (!await hRdr.ReadAsync()) return null;
        var id = DbRows.Int(hRdr, "item_unit_id");
        var itemNameEn = DbRows.Text(hRdr, "item_name_en");
        var itemName = DbRows.Text(hRdr, "item_name_fa");
        var unit = DbRows.Text(hRdr, "unit_name_fa");
        // The header reader is closed before the next command runs, because the connection stays
        // busy with a reader while it is open.
        await hRdr.CloseAsync();

        // Opening balance: sum of (in - out) before fromDate
        decimal opening = 0;
        // Without a start date there is no earlier period, so the opening stays 0 and the running
        // balance starts from zero.
        if (!string.IsNullOrWhiteSpace(fromDate))
        {
            // Only a fixed fragment is spliced into the SQL; the store id itself is bound as @s.
            var storeFilter = storeId.HasValue ? "AND dt.InventoryTurnOverStoreId=@s" : "";
            await using var oCmd = conn.CreateCommand($@"
SELECT COALESCE(SUM(CASE WHEN dt.InventoryItemHavaleTypeId=1 THEN dt.InventoryItemHavaleCount_L ELSE -dt.InventoryItemHavaleCount_L END),0) AS opening
FROM inv_fiscal_documents d
INNER JOIN inv_fiscal_document_transactions dt ON dt.retail_document_id=d.retail_document_id AND dt.RetLinkId=1
WHERE dt.InventoryItemId=@iu AND d.inventory_date_local<@f2 {storeFilter} AND d.rec_status=1 AND dt.rec_status=1;");
            oCmd.Parameters.AddWithValue("@iu", itemUnitId);
            // fromDate binds to @f2 here with a strict less-than, while the rows query binds it to
            // @f1 with greater-or-equal, so a document dated exactly fromDate is counted in the
            // rows and not in the opening sum; each document lands in exactly one of the two.
            oCmd.Parameters.AddWithValue("@f2", fromDate);
            if (storeId.HasValue) oCmd.Parameters.AddWithValue("@s", storeId.Value);
            // COALESCE in the SQL turns "no earlier transactions" into 0, so the scalar converts
            // cleanly. Example: type-1 quantities of 10 and other-type quantities of 4 before
            // fromDate give an opening of 6.
            opening = Convert.ToDecimal(await oCmd.ExecuteScalarAsync());
        }

        // Rows
        var storeFilterQ = storeId.HasValue ? "AND dt.InventoryTurnOverStoreId=@s" : "";
        // Each date bound is optional on its own; a missing end date leaves the range open up to
        // the latest document.
        var dateClause = "";
        if (!string.IsNullOrWhiteSpace(fromDate)) dateClause += " AND d.inventory_date_local>=@f1";
        if (!string.IsNullOrWhiteSpace(toDate))   dateClause += " AND d.inventory_date_local<=@f2";
        // Ordering by date and then document id fixes the order in which the running balance
        // accumulates; changing the ORDER BY changes every balance after the first row.
        await using var cmd = conn.CreateCommand($@"
SELECT d.retail_document_id, d.inventory_date_local AS doc_date, dt.InventoryItemHavaleTypeId AS type_id,
       dt.InventoryItemHavaleCount_L AS qty_in,
       dt.InventoryTurnOverStoreId AS store_id, s.InventoryTurnOverStoreName AS store_name, d.document_number,
       dt.InventoryItemPrice_L AS unit_cost, dt.InventoryItemAmount_L AS total_cost
FROM inv_fiscal_documents d
INNER JOIN inv_fiscal_document_transactions dt ON dt.retail_document_id=d.retail_document_id AND dt.RetLinkId=1
LEFT JOIN inv_fiscal_stores s ON s.InventoryTurnOverStoreId=dt.InventoryTurnOverStoreId
WHERE dt.InventoryItemId=@iu {dateClause} {storeFilterQ} AND d.rec_status=1 AND dt.rec_status=1
ORDER BY d.inventory_date_local, d.retail_document_id;");
        cmd.Parameters.AddWithValue("@iu", itemUnitId);
        if (storeId.HasValue) cmd.Parameters.AddWithValue("@s", storeId.Value);
        // Date parameters are added under the same conditions that added their clauses, keeping
        // parameter names in step with the SQL text.
        if (!string.IsNullOrWhiteSpace(fromDate)) cmd.Parameters.AddWithValue("@f1", fromDate);
        if (!string.IsNullOrWhiteSpace(toDate)) cmd.Parameters.AddWithValue("@f2", toDate);

        var rows = new List<ItemMovementRow>();
        // The running balance continues from the opening, and after the loop it is the closing
        // balance.
        var running = opening;
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // The qty_in column holds the quantity of every transaction whatever its direction;
            // the type id decides which side it goes to.
            var typeId = DbRows.Int(r, "type_id");
            var qtyIn  = DbRows.Decimal(r, "qty_in");
            decimal qtyIn2 = 0, qtyOut2 = 0;
            // Type 1 adds to the balance and any other type subtracts. Example: opening 6, then a
            // type-1 row of 5 and a type-2 row of 3 give running balances 11 and 8, with 5 in the
            // in column of the first row and 3 in the out column of the second.
            if (typeId == 1) { qtyIn2 = qtyIn; running += qtyIn; }
            else              { qtyOut2 = qtyIn; running -= qtyIn; }

            // The direction label is picked by the same type test: one label for type 1, the other
            // for every other type.
            rows.Add(new ItemMovementRow(
                DbRows.DateVal(r, "doc_date").ToString("yyyy-MM-dd"),
                typeId == 1 ? "ورود" : "خروج",
                DbRows.Text(r, "document_number"),
                qtyIn2, qtyOut2, running,
                DbRows.Decimal(r, "unit_cost"),
                DbRows.Decimal(r, "total_cost")
            ));
        }
        // The closing balance is the opening plus all ins minus all outs of the returned rows;
        // with no rows in range it equals the opening.
        return new ItemMovementReport(id, itemNameEn, itemName, unit, opening, rows, running);
    }

    /// <summary>
    /// Lists active stock rows, with a missing active flag treated as active, filtered by optional
    /// store, category and name text. When onlyBelowMin is set, only rows whose quantity is
    /// strictly below a set minimum are kept.
    /// </summary>
    public async Task<IReadOnlyList<StockCountRow>> GetStockCountAsync(int? storeId, int? categoryId, string? q, bool onlyBelowMin = false)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The list starts with the active condition, so string.Join always has at least one term
        // and the WHERE clause is never empty.
        var where = new List<string> { "COALESCE(fid.is_active,1)=1" };
        if (storeId.HasValue) where.Add("fid.InventoryTurnOverStoreId=@sid");
        if (categoryId.HasValue) where.Add("ic.fiscal_category_id=@cid");
        // The search text is bound as @q and wrapped in % by CONCAT inside the SQL, so it matches
        // anywhere in either name.
        if (!string.IsNullOrWhiteSpace(q)) where.Add("(fid.item_name_fa LIKE CONCAT('%',@q,'%') OR fid.item_name_en LIKE CONCAT('%',@q,'%'))");

        // The onlyBelowMin fragment begins with AND and follows the joined conditions; rows with
        // no minimum never match it, and a missing quantity counts as 0, so an item with no
        // quantity and a minimum of 1 is listed.
        await using var cmd = conn.CreateCommand($@"
SELECT fid.item_unit_id, fid.item_name_fa, fid.item_name_en, fid.unit_name_fa,
       fid.InventoryTurnOverStoreId AS store_id,
       s.InventoryTurnOverStoreName AS store_name,
       COALESCE(ic.category_name,'—') AS category_name,
       COALESCE(fid.InventoryItemCountInStore_L, 0) AS qty_on_hand,
       COALESCE(fid.InventoryItemLastPrice_Unit_L, 0) AS unit_cost,
       COALESCE(fid.InventoryItemCountInStore_L,0)*COALESCE(fid.InventoryItemLastPrice_Unit_L,0) AS total_cost,
       fid.InventoryItemMinCount_L AS min_stock,
       fid.InventoryItemMaxCount_L AS max_stock,
       fid.InventoryItemReorderCount_L AS reorder_qty
FROM inv_fiscal_inventory fid
LEFT JOIN inv_fiscal_stores s ON s.InventoryTurnOverStoreId=fid.InventoryTurnOverStoreId
LEFT JOIN inv_fiscal_item_category_map m ON m.inventory_item_id=fid.item_unit_id
LEFT JOIN inv_fiscal_categories ic ON ic.fiscal_category_id=m.fiscal_category_id
WHERE {string.Join(" AND ", where)}
{(onlyBelowMin ? "AND fid.InventoryItemMinCount_L IS NOT NULL AND COALESCE(fid.InventoryItemCountInStore_L,0)<fid.InventoryItemMinCount_L" : "")}
ORDER BY category_name, fid.item_name_fa;");
        if (storeId.HasValue) cmd.Parameters.AddWithValue("@sid", storeId.Value);
        if (categoryId.HasValue) cmd.Parameters.AddWithValue("@cid", categoryId.Value);
        // Whitespace-only text was skipped by the guard above; the trimmed value is what gets
        // matched.
        if (!string.IsNullOrWhiteSpace(q)) cmd.Parameters.AddWithValue("@q", q.Trim());

        var list = new List<StockCountRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Quantity and cost arrive already coalesced to 0, so the total computed below is 0
            // when either is missing. Example: 4 units at 2.5 give 10.
            var qty = DbRows.Decimal(r, "qty_on_hand");
            var cost = DbRows.Decimal(r, "unit_cost");
            list.Add(new StockCountRow(
                DbRows.Int(r, "item_unit_id"), DbRows.Text(r, "item_name_fa"), DbRows.Text(r, "item_name_en"), DbRows.Text(r, "category_name"), DbRows.Text(r, "unit_name_fa"),
                DbRows.Int(r, "store_id"), DbRows.Text(r, "store_name"),
                qty, cost, qty * cost,
                r.IsDBNull(r.GetOrdinal("min_stock")) ? null : DbRows.Decimal(r, "min_stock"),
                r.IsDBNull(r.GetOrdinal("max_stock")) ? null : DbRows.Decimal(r, "max_stock"),
                r.IsDBNull(r.GetOrdinal("reorder_qty")) ? null : DbRows.Decimal(r, "reorder_qty")
            ));
        }
        return list;
    }

    /// <summary>
    /// Lists active items with positive stock whose last posted movement in their store is at least
    /// minDays old. The last movement is the latest document date per item and store from the
    /// grouped subquery, and the database counts idle days up to today's date.
    /// </summary>
    public async Task<IReadOnlyList<SlowMovingRow>> GetSlowMovingAsync(int minDays, int? storeId, int? categoryId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var storeFilter = storeId.HasValue ? "AND fid.InventoryTurnOverStoreId=@sid" : "";
        var categoryFilter = categoryId.HasValue ? "AND ic.fiscal_category_id=@cid" : "";

        // An item with stock but no posted movements gets a null last_movement, and COALESCE gives
        // it 99999 idle days, so it passes any minDays up to that value and sorts to the top.
        // HAVING filters on the computed idle_days alias after the select list is evaluated.
        await using var cmd = conn.CreateCommand($@"
SELECT fid.item_unit_id, fid.item_name_fa, fid.item_name_en, fid.unit_name_fa,
       s.InventoryTurnOverStoreName AS store_name,
       COALESCE(ic.category_name,'—') AS category_name,
       COALESCE(fid.InventoryItemCountInStore_L, 0) AS qty_on_hand,
       COALESCE(fid.InventoryItemLastPrice_Unit_L, 0) AS unit_cost,
       lm.last_movement,
       COALESCE(DATEDIFF(CURDATE(), lm.last_movement), 99999) AS idle_days
FROM inv_fiscal_inventory fid
LEFT JOIN inv_fiscal_stores s ON s.InventoryTurnOverStoreId=fid.InventoryTurnOverStoreId
LEFT JOIN inv_fiscal_item_category_map m ON m.inventory_item_id=fid.item_unit_id
LEFT JOIN inv_fiscal_categories ic ON ic.fiscal_category_id=m.fiscal_category_id
LEFT JOIN (
    SELECT dt.InventoryItemId, dt.InventoryTurnOverStoreId, MAX(d.inventory_date_local) AS last_movement
    FROM inv_fiscal_documents d
    INNER JOIN inv_fiscal_document_transactions dt ON dt.retail_document_id=d.retail_document_id AND dt.RetLinkId=1
    WHERE d.rec_status=1 AND dt.rec_status=1
    GROUP BY dt.InventoryItemId, dt.InventoryTurnOverStoreId
) lm ON lm.InventoryItemId=fid.item_unit_id AND lm.InventoryTurnOverStoreId=fid.InventoryTurnOverStoreId
WHERE COALESCE(fid.is_active,1)=1 AND COALESCE(fid.InventoryItemCountInStore_L,0)>0 {storeFilter} {categoryFilter}
HAVING idle_days>=@days
ORDER BY idle_days DESC, fid.item_name_fa;");
        // Example: with minDays 30, an item last moved 45 days ago is kept with 45 idle days, and
        // one moved 10 days ago is dropped.
        cmd.Parameters.AddWithValue("@days", minDays);
        if (storeId.HasValue) cmd.Parameters.AddWithValue("@sid", storeId.Value);
        if (categoryId.HasValue) cmd.Parameters.AddWithValue("@cid", categoryId.Value);

        var list = new List<SlowMovingRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        // Rows arrive longest-idle first, then by name, and that order is kept.
        while (await r.ReadAsync())
        {
            // The value reported per row is quantity times the last unit cost, both coalesced to 0
            // in SQL.
            var qty = DbRows.Decimal(r, "qty_on_hand");
            var cost = DbRows.Decimal(r, "unit_cost");
            list.Add(new SlowMovingRow(
                DbRows.Int(r, "item_unit_id"), DbRows.Text(r, "item_name_fa"), DbRows.Text(r, "item_name_en"), DbRows.Text(r, "category_name"), DbRows.Text(r, "unit_name_fa"),
                DbRows.Text(r, "store_name"),
                qty,
                DbRows.Int(r, "idle_days"),
                r.IsDBNull(r.GetOrdinal("last_movement")) ? null : DbRows.DateVal(r, "last_movement").ToString("yyyy-MM-dd"),
                qty * cost
            ));
        }
        return list;
    }

    /// <summary>
    /// Lists active items that have a minimum set and whose quantity is at or below it, lowest
    /// quantity first. The test is inclusive, unlike the strict below-minimum filter of the stock
    /// count, so an item sitting exactly at its minimum appears here but not there.
    /// </summary>
    public async Task<IReadOnlyList<ReorderAlertRow>> GetReorderAlertsAsync(int? storeId, int? categoryId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var storeFilter = storeId.HasValue ? "AND fid.InventoryTurnOverStoreId=@sid" : "";
        var categoryFilter = categoryId.HasValue ? "AND ic.fiscal_category_id=@cid" : "";

        await using var cmd = conn.CreateCommand($@"
SELECT fid.item_unit_id, fid.item_name_fa, fid.item_name_en, fid.unit_name_fa,
       s.InventoryTurnOverStoreName AS store_name,
       COALESCE(ic.category_name,'—') AS category_name,
       COALESCE(fid.InventoryItemCountInStore_L, 0) AS qty_on_hand,
       fid.InventoryItemMinCount_L AS min_stock,
       fid.InventoryItemReorderCount_L AS reorder_qty
FROM inv_fiscal_inventory fid
LEFT JOIN inv_fiscal_stores s ON s.InventoryTurnOverStoreId=fid.InventoryTurnOverStoreId
LEFT JOIN inv_fiscal_item_category_map m ON m.inventory_item_id=fid.item_unit_id
LEFT JOIN inv_fiscal_categories ic ON ic.fiscal_category_id=m.fiscal_category_id
WHERE COALESCE(fid.is_active,1)=1 AND fid.InventoryItemMinCount_L IS NOT NULL
  AND COALESCE(fid.InventoryItemCountInStore_L,0)<=fid.InventoryItemMinCount_L {storeFilter} {categoryFilter}
ORDER BY qty_on_hand, fid.item_name_fa;");
        if (storeId.HasValue) cmd.Parameters.AddWithValue("@sid", storeId.Value);
        if (categoryId.HasValue) cmd.Parameters.AddWithValue("@cid", categoryId.Value);

        var list = new List<ReorderAlertRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var qty = DbRows.Decimal(r, "qty_on_hand");
            // The WHERE clause excludes null minimums, so this read always has a value.
            var minStock = DbRows.Decimal(r, "min_stock");
            // target falls back to the minimum only when reorder_qty is NULL.
            var target = r.IsDBNull(r.GetOrdinal("reorder_qty")) ? minStock : DbRows.Decimal(r, "reorder_qty");
            // Three tiers checked in order: zero or negative stock gets the first label; stock at
            // or below half the target gets the second; anything else gets the third. Example with
            // target 10: quantity 0 gives the first, 3 gives the second (3 ≤ 5), 8 gives the
            // third. Decimal division keeps halves exact, so a target of 5 uses 2.5.
            var status = qty <= 0 ? "ناموجود" : qty <= target / 2 ? "بحرانی" : "کم";
            list.Add(new ReorderAlertRow(
                DbRows.Int(r, "item_unit_id"), DbRows.Text(r, "item_name_fa"), DbRows.Text(r, "item_name_en"), DbRows.Text(r, "category_name"), DbRows.Text(r, "unit_name_fa"),
                DbRows.Text(r, "store_name"),
                qty, minStock, target, status
            ));
        }
        return list;
    }

    /// <summary>
    /// Ranks sales (type 2) per item by quantity, sales or profit.
    /// </summary>
    public async Task<IReadOnlyList<BestSellerRow>> GetTopItemsAsync(string sortBy, int topN, string? fromDate, string? toDate, int? categoryId, bool ascending = false)
    {
        // Amounts use the latest sale price and latest cost price stored on the stock row of the
        // item and store each transaction belongs to, not per-transaction amounts, so results move
        // when those prices change. The inner join on both item and store drops sales from a store
        // that has no stock row for the item.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var dateClause = "";
        if (!string.IsNullOrWhiteSpace(fromDate)) dateClause += " AND d.inventory_date_local>=@f1";
        if (!string.IsNullOrWhiteSpace(toDate))   dateClause += " AND d.inventory_date_local<=@f2";
        var categoryFilter = categoryId.HasValue ? "AND ic.fiscal_category_id=@cid" : "";
        // sortBy only selects one of three fixed column names; any other value falls back to
        // quantity sold, so caller text never reaches the ORDER BY.
        var orderColumn = sortBy switch
        {
            "sales" => "sales_amount",
            "profit" => "profit",
            _ => "qty_sold"
        };
        // Direction is one of two literals; ascending lists the weakest items first.
        var direction = ascending ? "ASC" : "DESC";

        // The row count is bound as @top for LIMIT, while the order column and direction are
        // spliced in from the fixed choices above.
        await using var cmd = conn.CreateCommand($@"
SELECT fid.item_unit_id, fid.item_name_fa, fid.item_name_en, fid.unit_name_fa,
       COALESCE(ic.category_name,'—') AS category_name,
       SUM(dt.InventoryItemHavaleCount_L) AS qty_sold,
       SUM(dt.InventoryItemHavaleCount_L*COALESCE(fid.InventoryItemSaleLastPrice_Unit_L,0)) AS sales_amount,
       SUM(dt.InventoryItemHavaleCount_L*COALESCE(fid.InventoryItemLastPrice_Unit_L,0)) AS cost_amount,
       SUM(dt.InventoryItemHavaleCount_L*(COALESCE(fid.InventoryItemSaleLastPrice_Unit_L,0)-COALESCE(fid.InventoryItemLastPrice_Unit_L,0))) AS profit
FROM inv_fiscal_documents d
INNER JOIN inv_fiscal_document_transactions dt ON dt.retail_document_id=d.retail_document_id AND dt.RetLinkId=1
INNER JOIN inv_fiscal_inventory fid ON fid.item_unit_id=dt.InventoryItemId AND fid.InventoryTurnOverStoreId=dt.InventoryTurnOverStoreId
LEFT JOIN inv_fiscal_item_category_map m ON m.inventory_item_id=fid.item_unit_id
LEFT JOIN inv_fiscal_categories ic ON ic.fiscal_category_id=m.fiscal_category_id
WHERE dt.InventoryItemHavaleTypeId=2 AND d.rec_status=1 AND dt.rec_status=1 {dateClause} {categoryFilter}
GROUP BY fid.item_unit_id, fid.item_name_fa, fid.item_name_en, fid.unit_name_fa, ic.category_name
ORDER BY {orderColumn} {direction}
LIMIT @top;");
        if (!string.IsNullOrWhiteSpace(fromDate)) cmd.Parameters.AddWithValue("@f1", fromDate);
        if (!string.IsNullOrWhiteSpace(toDate)) cmd.Parameters.AddWithValue("@f2", toDate);
        if (categoryId.HasValue) cmd.Parameters.AddWithValue("@cid", categoryId.Value);
        cmd.Parameters.AddWithValue("@top", topN);

        var list = new List<BestSellerRow>();
        // Ranks are assigned in read order starting at 1, so they follow the chosen sort column
        // and direction.
        var rank = 1;
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var sales = DbRows.Decimal(r, "sales_amount");
            var cost = DbRows.Decimal(r, "cost_amount");
            var profit = DbRows.Decimal(r, "profit");
            // Margin is profit as a percentage of sales, rounded to two places; zero sales gives 0
            // because decimal division by zero would throw. Example: profit 50 on sales 200 gives
            // 25.00.
            var margin = sales == 0 ? 0 : Math.Round(profit / sales * 100, 2);
            list.Add(new BestSellerRow(
                rank++,
                DbRows.Int(r, "item_unit_id"), DbRows.Text(r, "item_name_fa"), DbRows.Text(r, "item_name_en"), DbRows.Text(r, "category_name"), DbRows.Text(r, "unit_name_fa"),
                DbRows.Decimal(r, "qty_sold"),
                sales, cost, profit, margin
            ));
        }
        return list;
    }

    /// <summary>
    /// Same sales aggregation as GetTopItemsAsync, without a row limit, with an
    /// optional name search, always ordered by profit descending.
    /// </summary>
    public async Task<IReadOnlyList<ItemProfitRow>> GetItemProfitAsync(string? fromDate, string? toDate, int? categoryId, string? q)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var dateClause = "";
        if (!string.IsNullOrWhiteSpace(fromDate)) dateClause += " AND d.inventory_date_local>=@f1";
        if (!string.IsNullOrWhiteSpace(toDate))   dateClause += " AND d.inventory_date_local<=@f2";
        var categoryFilter = categoryId.HasValue ? "AND ic.fiscal_category_id=@cid" : "";
        // The name search is tested against stock-row names before grouping, so only matching
        // items are aggregated.
        var searchFilter = !string.IsNullOrWhiteSpace(q) ? "AND (fid.item_name_fa LIKE CONCAT('%',@q,'%') OR fid.item_name_en LIKE CONCAT('%',@q,'%'))" : "";

        await using var cmd = conn.CreateCommand($@"
SELECT fid.item_unit_id, fid.item_name_fa, fid.item_name_en, fid.unit_name_fa,
       COALESCE(ic.category_name,'—') AS category_name,
       SUM(dt.InventoryItemHavaleCount_L) AS qty_sold,
       SUM(dt.InventoryItemHavaleCount_L*COALESCE(fid.InventoryItemSaleLastPrice_Unit_L,0)) AS sales_amount,
       SUM(dt.InventoryItemHavaleCount_L*COALESCE(fid.InventoryItemLastPrice_Unit_L,0)) AS cost_amount,
       SUM(dt.InventoryItemHavaleCount_L*(COALESCE(fid.InventoryItemSaleLastPrice_Unit_L,0)-COALESCE(fid.InventoryItemLastPrice_Unit_L,0))) AS profit
FROM inv_fiscal_documents d
INNER JOIN inv_fiscal_document_transactions dt ON dt.retail_document_id=d.retail_document_id AND dt.RetLinkId=1
INNER JOIN inv_fiscal_inventory fid ON fid.item_unit_id=dt.InventoryItemId AND fid.InventoryTurnOverStoreId=dt.InventoryTurnOverStoreId
LEFT JOIN inv_fiscal_item_category_map m ON m.inventory_item_id=fid.item_unit_id
LEFT JOIN inv_fiscal_categories ic ON ic.fiscal_category_id=m.fiscal_category_id
WHERE dt.InventoryItemHavaleTypeId=2 AND d.rec_status=1 AND dt.rec_status=1 {dateClause} {categoryFilter} {searchFilter}
GROUP BY fid.item_unit_id, fid.item_name_fa, fid.item_name_en, fid.unit_name_fa, ic.category_name
ORDER BY profit DESC;");
        if (!string.IsNullOrWhiteSpace(fromDate)) cmd.Parameters.AddWithValue("@f1", fromDate);
        if (!string.IsNullOrWhiteSpace(toDate)) cmd.Parameters.AddWithValue("@f2", toDate);
        if (categoryId.HasValue) cmd.Parameters.AddWithValue("@cid", categoryId.Value);
        if (!string.IsNullOrWhiteSpace(q)) cmd.Parameters.AddWithValue("@q", q.Trim());

        var list = new List<ItemProfitRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var sales = DbRows.Decimal(r, "sales_amount");
            var profit = DbRows.Decimal(r, "profit");
            // A loss gives a negative margin. Example: profit −20 on sales 80 gives −25.00.
            var margin = sales == 0 ? 0 : Math.Round(profit / sales * 100, 2);
            list.Add(new ItemProfitRow(
                DbRows.Int(r, "item_unit_id"), DbRows.Text(r, "item_name_fa"), DbRows.Text(r, "item_name_en"), DbRows.Text(r, "category_name"), DbRows.Text(r, "unit_name_fa"),
                DbRows.Decimal(r, "qty_sold"),
                sales, DbRows.Decimal(r, "cost_amount"), profit, margin
            ));
        }
        return list;
    }

    /// <summary>
    /// Groups sales by category. Uncategorised sales fall into one group with id 0
    /// and the dash name.
    /// </summary>
    public async Task<IReadOnlyList<CategoryProfitRow>> GetCategoryProfitAsync(string? fromDate, string? toDate)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var dateClause = "";
        if (!string.IsNullOrWhiteSpace(fromDate)) dateClause += " AND d.inventory_date_local>=@f1";
        if (!string.IsNullOrWhiteSpace(toDate))   dateClause += " AND d.inventory_date_local<=@f2";

        // Plain concatenation is used here, and dateClause holds only fixed fragments. item_count
        // counts distinct items, so one item sold in several stores counts once for its category.
        await using var cmd = conn.CreateCommand(@"
SELECT COALESCE(ic.fiscal_category_id,0) AS category_id,
       COALESCE(ic.category_name,'—') AS category_name,
       COUNT(DISTINCT dt.InventoryItemId) AS item_count,
       SUM(dt.InventoryItemHavaleCount_L*COALESCE(fid.InventoryItemSaleLastPrice_Unit_L,0)) AS sales_amount,
       SUM(dt.InventoryItemHavaleCount_L*COALESCE(fid.InventoryItemLastPrice_Unit_L,0)) AS cost_amount,
       SUM(dt.InventoryItemHavaleCount_L*(COALESCE(fid.InventoryItemSaleLastPrice_Unit_L,0)-COALESCE(fid.InventoryItemLastPrice_Unit_L,0))) AS profit
FROM inv_fiscal_documents d
INNER JOIN inv_fiscal_document_transactions dt ON dt.retail_document_id=d.retail_document_id AND dt.RetLinkId=1
INNER JOIN inv_fiscal_inventory fid ON fid.item_unit_id=dt.InventoryItemId AND fid.InventoryTurnOverStoreId=dt.InventoryTurnOverStoreId
LEFT JOIN inv_fiscal_item_category_map m ON m.inventory_item_id=fid.item_unit_id
LEFT JOIN inv_fiscal_categories ic ON ic.fiscal_category_id=m.fiscal_category_id
WHERE dt.InventoryItemHavaleTypeId=2 AND d.rec_status=1 AND dt.rec_status=1" + dateClause + @"
GROUP BY ic.fiscal_category_id, ic.category_name
ORDER BY profit DESC;");
        if (!string.IsNullOrWhiteSpace(fromDate)) cmd.Parameters.AddWithValue("@f1", fromDate);
        if (!string.IsNullOrWhiteSpace(toDate)) cmd.Parameters.AddWithValue("@f2", toDate);

        var list = new List<CategoryProfitRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var sales = DbRows.Decimal(r, "sales_amount");
            var profit = DbRows.Decimal(r, "profit");
            // Same margin rule as the item reports: percent of sales to two places, 0 when sales
            // are 0.
            var margin = sales == 0 ? 0 : Math.Round(profit / sales * 100, 2);
            list.Add(new CategoryProfitRow(
                DbRows.Int(r, "category_id"), DbRows.Text(r, "category_name"), DbRows.Int(r, "item_count"),
                sales, DbRows.Decimal(r, "cost_amount"), profit, margin
            ));
        }
        return list;
    }

    /// <summary>
    /// Returns detail rows for active items with positive stock, plus a per-category summary built
    /// in memory from those same rows, so the summary totals always add up to the detail.
    /// </summary>
    public async Task<(IReadOnlyList<InventoryCostRow> Rows, IReadOnlyList<InventoryCostSummary> Summary)> GetInventoryCostAsync(int? storeId, int? categoryId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var storeFilter = storeId.HasValue ? "AND fid.InventoryTurnOverStoreId=@sid" : "";
        var categoryFilter = categoryId.HasValue ? "AND ic.fiscal_category_id=@cid" : "";

        await using var cmd = conn.CreateCommand($@"
SELECT fid.item_unit_id, fid.item_name_fa, fid.item_name_en, fid.unit_name_fa,
       s.InventoryTurnOverStoreName AS store_name,
       COALESCE(ic.category_name,'—') AS category_name,
       COALESCE(fid.InventoryItemCountInStore_L, 0) AS qty_on_hand,
       COALESCE(fid.InventoryItemLastPrice_Unit_L, 0) AS unit_cost
FROM inv_fiscal_inventory fid
LEFT JOIN inv_fiscal_stores s ON s.InventoryTurnOverStoreId=fid.InventoryTurnOverStoreId
LEFT JOIN inv_fiscal_item_category_map m ON m.inventory_item_id=fid.item_unit_id
LEFT JOIN inv_fiscal_categories ic ON ic.fiscal_category_id=m.fiscal_category_id
WHERE COALESCE(fid.is_active,1)=1 AND COALESCE(fid.InventoryItemCountInStore_L,0)>0 {storeFilter} {categoryFilter}
ORDER BY category_name, fid.item_name_fa;");
        if (storeId.HasValue) cmd.Parameters.AddWithValue("@sid", storeId.Value);
        if (categoryId.HasValue) cmd.Parameters.AddWithValue("@cid", categoryId.Value);

        var rows = new List<InventoryCostRow>();
        // The explicit block disposes the reader before the summary is built; the summary needs
        // only the list already read.
        await using (var r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
            {
                var qty = DbRows.Decimal(r, "qty_on_hand");
                var cost = DbRows.Decimal(r, "unit_cost");
                // Row value is quantity times last unit cost, both coalesced to 0 in SQL.
                rows.Add(new InventoryCostRow(
                    DbRows.Int(r, "item_unit_id"), DbRows.Text(r, "item_name_fa"), DbRows.Text(r, "item_name_en"), DbRows.Text(r, "category_name"), DbRows.Text(r, "unit_name_fa"),
                    DbRows.Text(r, "store_name"),
                    qty, cost, qty * cost
                ));
            }
        }

        // Groups by category name, so all uncategorised rows share the dash name and form one
        // group. Example: rows of 4 at 2.5 and 6 at 1 in one category give count 2, quantity 10
        // and value 16. Groups are listed by value, highest first.
        var summary = rows
            .GroupBy(x => x.CategoryName)
            .Select(g => new InventoryCostSummary(g.Key, g.Count(), g.Sum(x => x.QtyOnHand), g.Sum(x => x.TotalCost)))
            .OrderByDescending(x => x.TotalValue)
            .ToList();
        return (rows, summary);
    }

    /// <summary>
    /// Lists every active stock row across all stores, including zero or missing quantities, unlike
    /// the cost report, which needs positive stock. The optional filters narrow by item id,
    /// category and name text.
    /// </summary>
    public async Task<IReadOnlyList<StockByStoreRow>> GetStockByStoreAsync(int? itemUnitId, int? categoryId, string? q)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var where = new List<string> { "COALESCE(fid.is_active,1)=1" };
        if (itemUnitId.HasValue) where.Add("fid.item_unit_id=@iu");
        if (categoryId.HasValue) where.Add("ic.fiscal_category_id=@cid");
        if (!string.IsNullOrWhiteSpace(q)) where.Add("(fid.item_name_fa LIKE CONCAT('%',@q,'%') OR fid.item_name_en LIKE CONCAT('%',@q,'%'))");

        // The WHERE text is joined from fixed fragments only; every value is bound as a parameter
        // below. Results are ordered by item name and then store name, so one item's stores appear
        // together.
        await using var cmd = conn.CreateCommand(@"
SELECT fid.item_unit_id, fid.item_name_fa, fid.item_name_en, fid.unit_name_fa,
       s.InventoryTurnOverStoreName AS store_name,
       COALESCE(ic.category_name,'—') AS category_name,
       COALESCE(fid.InventoryItemCountInStore_L, 0) AS qty_on_hand,
       COALESCE(fid.InventoryItemLastPrice_Unit_L, 0) AS unit_cost
FROM inv_fiscal_inventory fid
LEFT JOIN inv_fiscal_stores s ON s.InventoryTurnOverStoreId=fid.InventoryTurnOverStoreId
LEFT JOIN inv_fiscal_item_category_map m ON m.inventory_item_id=fid.item_unit_id
LEFT JOIN inv_fiscal_categories ic ON ic.fiscal_category_id=m.fiscal_category_id
WHERE " + string.Join(" AND ", where) + @"
ORDER BY fid.item_name_fa, store_name;");
        if (itemUnitId.HasValue) cmd.Parameters.AddWithValue("@iu", itemUnitId.Value);
        if (categoryId.HasValue) cmd.Parameters.AddWithValue("@cid", categoryId.Value);
        if (!string.IsNullOrWhiteSpace(q)) cmd.Parameters.AddWithValue("@q", q.Trim());

        var list = new List<StockByStoreRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Row value is quantity times last unit cost; both are 0 when missing, so the value is
            // 0 too.
            var qty = DbRows.Decimal(r, "qty_on_hand");
            var cost = DbRows.Decimal(r, "unit_cost");
            list.Add(new StockByStoreRow(
                DbRows.Int(r, "item_unit_id"), DbRows.Text(r, "item_name_fa"), DbRows.Text(r, "item_name_en"), DbRows.Text(r, "unit_name_fa"), DbRows.Text(r, "category_name"),
                DbRows.Text(r, "store_name"),
                qty, cost, qty * cost
            ));
        }
        return list;
    }
}
