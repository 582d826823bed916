using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// Stock queries and postings for store balances, movement history, manual adjustments and
/// write-off sheets. Every public method opens its own connection and disposes it before returning.
/// </summary>
public sealed partial class InventoryMovementService
{
    private readonly MelroliaConnectionFactory _db;
    private readonly InventoryCostingService _costing;

    public InventoryMovementService(MelroliaConnectionFactory db, InventoryCostingService costing)
    {
        _db = db;
        _costing = costing;
    }

    /// <summary>
    /// Returns one page of non-zero balances per item and store, with the total row count used for
    /// paging.
    /// </summary>
    public async Task<(IReadOnlyList<StockBalanceItem> Items, int TotalCount)> GetStockBalanceAsync(
        int? storeId,
        int? categoryId,
        string? q,
        int page,
        int pageSize)
    {
        // page is 1-based. For example, page 3 with pageSize 20 skips 40 rows. Page 0 or below
        // gives a negative offset.
        var offset = (page - 1) * pageSize;

        await using var connection = (MySqlConnection)_db.CreateConnection();
        await connection.OpenAsync();

        // Balance = SUM(qty_in) - SUM(qty_out).
        const string balanceSubquery =
            "SELECT " +
            "(CASE WHEN store_id = 1 THEN s_issue_detail_id " +
            "      WHEN store_id = 2 THEN t_issue_detail_id " +
            "      WHEN store_id = 3 THEN r_issue_detail_id " +
            "      ELSE 0 END) AS item_unit_id, " +
            "store_id, " +
            "SUM(qty_in) - SUM(qty_out) AS Balance " +
            "FROM t_issue_detail_store " +
            "WHERE (CASE WHEN store_id = 1 THEN s_issue_detail_id " +
            "            WHEN store_id = 2 THEN t_issue_detail_id " +
            "            WHEN store_id = 3 THEN r_issue_detail_id " +
            "            ELSE 0 END) > 0 " +
            "GROUP BY store_id, " +
            "(CASE WHEN store_id = 1 THEN s_issue_detail_id " +
            "      WHEN store_id = 2 THEN t_issue_detail_id " +
            "      WHEN store_id = 3 THEN r_issue_detail_id " +
            "      ELSE 0 END) " +
            "HAVING (SUM(qty_in) - SUM(qty_out)) <> 0";

        // Each null filter turns its condition into TRUE, so one SQL text covers every combination
        // of filters. The same text is reused in the count query and the page query so that both
        // apply the same filters.
        var whereClause =
            "WHERE (@storeId IS NULL OR iis.store_id = @storeId) " +
            "AND (@categoryId IS NULL OR tu.tblCategory_id = @categoryId) " +
            "AND (@q IS NULL OR tu.title LIKE CONCAT('%', @q, '%') OR c.title LIKE CONCAT('%', @q, '%') OR s.title LIKE CONCAT('%', @q, '%'))";

        // With no category or text filter, the count skips the joins and counts grouped balance
        // rows directly. The store filter is not applied in that branch.
        await using var countCmd = new MySqlCommand(
            (categoryId.HasValue || !string.IsNullOrWhiteSpace(q))
                ? "SELECT COUNT(DISTINCT iis.store_id, COALESCE(tu.tblCategory_id, -1)) " +
                  "FROM (" + balanceSubquery + ") iis " +
                  "LEFT JOIN tblitems_units tu ON tu.id = iis.item_unit_id " +
                  "LEFT JOIN tblcategories c ON c.id = tu.tblCategory_id " +
                  "LEFT JOIN tblstores s ON s.id = iis.store_id " +
                  whereClause
                : "SELECT COUNT(*) FROM (" + balanceSubquery + ") iis",
            connection);
        // A null filter is sent as DBNull so that "@x IS NULL" holds in SQL. A C# null would not
        // satisfy it.
        countCmd.Parameters.AddWithValue("@storeId", storeId.HasValue ? storeId.Value : (object)DBNull.Value);
        countCmd.Parameters.AddWithValue("@categoryId", categoryId.HasValue ? categoryId.Value : (object)DBNull.Value);
        // Whitespace-only search text counts as no filter. Other text is trimmed before the LIKE
        // match.
        countCmd.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(q) ? (object)DBNull.Value : q.Trim());

        // COUNT returns a 64-bit value, so it is converted rather than cast to int.
        var totalCount = Convert.ToInt32(await countCmd.ExecuteScalarAsync());

        // The INNER JOIN drops balance rows whose item unit no longer exists in tblitems_units.
        // The average cost comes only from the snapshot with the newest created value across the
        // whole table. An item that is absent from that snapshot gets a null average.
        var sql =
            "SELECT " +
            "  tu.id AS item_unit_id, " +
            "  tu.title AS item_name, " +
            "  COALESCE(c.title, '') AS category_name, " +
            "  iis.store_id, " +
            "  COALESCE(s.title, '') AS store_name, " +
            "  COALESCE(tu.min_qty, 0) AS min_qty, " +
            "  COALESCE(tu.tblunits_id, 0) AS tblunits_id, " +
            "  COALESCE(u.title, '') AS unit_title, " +
            "  iis.Balance AS Balance, " +
            "  madr.average_avail AS Average_Avail " +
            "FROM ( " + balanceSubquery + " ) iis " +
            "INNER JOIN tblitems_units tu ON tu.id = iis.item_unit_id " +
            "LEFT JOIN tblcategories c ON c.id = tu.tblCategory_id " +
            "LEFT JOIN tblunits u ON u.id = tu.tblunits_id " +
            "LEFT JOIN tblstores s ON s.id = iis.store_id " +
            "LEFT JOIN ( " +
            "  SELECT item_unit_id, Average_Avail FROM m_average_in_store WHERE created = (SELECT MAX(s1.created) FROM m_average_in_store s1) " +
            ") AS madr ON madr.item_unit_id = iis.item_unit_id " +
            whereClause + " " +
            "ORDER BY c.title, tu.title, s.title " +
            "LIMIT @offset, @pageSize";

        // The page query uses the same filter parameters as the count, plus the offset and page
        // size for LIMIT.
        await using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddWithValue("@storeId", storeId.HasValue ? storeId.Value : (object)DBNull.Value);
        command.Parameters.AddWithValue("@categoryId", categoryId.HasValue ? categoryId.Value : (object)DBNull.Value);
        command.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(q) ? (object)DBNull.Value : q.Trim());
        command.Parameters.AddWithValue("@offset", offset);
        command.Parameters.AddWithValue("@pageSize", pageSize);

        await using var reader = await command.ExecuteReaderAsync();
        var balances = new List<StockBalanceItem>();
        while (await reader.ReadAsync())
        {
            balances.Add(new StockBalanceItem(
                DbRows.Int(reader, "item_unit_id"),
                DbRows.Text(reader, "item_name"),
                DbRows.Text(reader, "category_name"),
                DbRows.Int(reader, "store_id"),
                DbRows.Text(reader, "store_name"),
                DbRows.Int(reader, "min_qty"),
                DbRows.Text(reader, "unit_title"),
                DbRows.Decimal(reader, "Balance"),
                reader.IsDBNull(reader.GetOrdinal("Average_Avail")) ? null : DbRows.Decimal(reader, "Average_Avail")));
        }

        return (balances, totalCount);
    }

    /// <summary>
    /// Returns one page of movement rows, newest first. The from and to bounds are inclusive and
    /// compare against m_created.
    /// </summary>
    public async Task<(IReadOnlyList<ItemTransactionDto> Items, int TotalCount)> GetTransactionsAsync(
        int? itemUnitId,
        int? storeId,
        DateTime? from,
        DateTime? to,
        int page,
        int pageSize)
    {
        var offset = (page - 1) * pageSize;

        await using var connection = (MySqlConnection)_db.CreateConnection();
        await connection.OpenAsync();

        // Null filters are neutral, as in the balance query. A to value at midnight excludes later
        // movements on that same day.
        var whereClause =
            "WHERE (@itemUnitId IS NULL OR iis.item_unit_id = @itemUnitId) " +
            "AND (@storeId IS NULL OR iis.store_id = @storeId) " +
            "AND (@from IS NULL OR iis.m_created >= @from) " +
            "AND (@to IS NULL OR iis.m_created <= @to)";

        // The count uses the same joins and WHERE as the page query, so the total matches the rows
        // being paged.
        await using var countCmd = new MySqlCommand(
            "SELECT COUNT(*) " +
            "  FROM t_issue_detail_store iis " +
            "  LEFT JOIN tblitems_units tu ON tu.id = iis.item_unit_id " +
            "  LEFT JOIN tblcategories c ON c.id = tu.tblCategory_id " +
            "  LEFT JOIN tblstores s ON s.id = iis.store_id " +
            "  LEFT JOIN tblissues i ON i.id = iis.tblissues_id " +
            "  LEFT JOIN tblstores ff ON ff.id = i.from_store_id " +
            "  LEFT JOIN tblstores tt ON tt.id = i.to_store_id " +
            "  LEFT JOIN users u1 ON u1.id = iis.created_user_id " +
            "  LEFT JOIN users u2 ON u2.id = iis.updated_user_id " +
            whereClause,
            connection);
        countCmd.Parameters.AddWithValue("@itemUnitId", itemUnitId.HasValue ? itemUnitId.Value : (object)DBNull.Value);
        countCmd.Parameters.AddWithValue("@storeId", storeId.HasValue ? storeId.Value : (object)DBNull.Value);
        countCmd.Parameters.AddWithValue("@from", from.HasValue ? from.Value : (object)DBNull.Value);
        countCmd.Parameters.AddWithValue("@to", to.HasValue ? to.Value : (object)DBNull.Value);

        var totalCount = Convert.ToInt32(await countCmd.ExecuteScalarAsync());

        // The outer SELECT lets ORDER BY use the create_date and m_created columns by name. Rows
        // without a create_date are sorted by m_created. id breaks ties so that paging stays
        // stable.
        var sql =
            "SELECT q.* FROM ( " +
            "  SELECT " +
            "  iis.*, " +
            "  tu.title AS item_name, " +
            "  COALESCE(c.title, '') AS category_name, " +
            "  COALESCE(s.title, '') AS store_name, " +
            "  i.from_store_id, i.to_store_id, i.id AS issue_id, i.raw_id, " +
            "  CASE WHEN iis.qty_in > 0 THEN 'IN' ELSE 'OUT' END AS movement_type, " +
            "  CASE WHEN iis.qty_in > 0 THEN iis.qty_in ELSE iis.qty_out END AS qty, " +
            "  iis.create_date, " +
            "  u1.title AS created_user_name, " +
            "  COALESCE(u2.title, '') AS updated_user_name " +
            "  FROM t_issue_detail_store iis " +
            "  LEFT JOIN tblitems_units tu ON tu.id = iis.item_unit_id " +
            "  LEFT JOIN tblcategories c ON c.id = tu.tblCategory_id " +
            "  LEFT JOIN tblstores s ON s.id = iis.store_id " +
            "  LEFT JOIN tblissues i ON i.id = iis.tblissues_id " +
            "  LEFT JOIN tblstores ff ON ff.id = i.from_store_id " +
            "  LEFT JOIN tblstores tt ON tt.id = i.to_store_id " +
            "  LEFT JOIN users u1 ON u1.id = iis.created_user_id " +
            "  LEFT JOIN users u2 ON u2.id = iis.updated_user_id " +
            whereClause + " " +
            ") AS q " +
            "ORDER BY COALESCE(q.create_date, q.m_created) DESC, q.id DESC " +
            "LIMIT @offset, @pageSize";

        await using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddWithValue("@itemUnitId", itemUnitId.HasValue ? itemUnitId.Value : (object)DBNull.Value);
        command.Parameters.AddWithValue("@storeId", storeId.HasValue ? storeId.Value : (object)DBNull.Value);
        command.Parameters.AddWithValue("@from", from.HasValue ? from.Value : (object)DBNull.Value);
        command.Parameters.AddWithValue("@to", to.HasValue ? to.Value : (object)DBNull.Value);
        command.Parameters.AddWithValue("@offset", offset);
        command.Parameters.AddWithValue("@pageSize", pageSize);

        await using var reader = await command.ExecuteReaderAsync();
        var list = new List<ItemTransactionDto>();
        while (await reader.ReadAsync())
        {
            list.Add(new ItemTransactionDto(
                DbRows.Int(reader, "id"),
                DbRows.Int(reader, "item_unit_id"),
                DbRows.Text(reader, "item_name"),
                DbRows.Text(reader, "category_name"),
                DbRows.Int(reader, "store_id"),
                DbRows.Text(reader, "store_name"),
                DbRows.Decimal(reader, "qty_in"),
                reader.IsDBNull(reader.GetOrdinal("qty_out")) ? null : DbRows.Decimal(reader, "qty_out"),
                reader.IsDBNull(reader.GetOrdinal("tblissues_id")) ? null : DbRows.Int(reader, "tblissues_id"),
                DbRows.Text(reader, "issue_id"),
                reader.IsDBNull(reader.GetOrdinal("price")) ? null : DbRows.Decimal(reader, "price"),
                reader.IsDBNull(reader.GetOrdinal("total_amount")) ? null : DbRows.Decimal(reader, "total_amount"),
                DbRows.Int(reader, "from_store_id"),
                DbRows.Int(reader, "to_store_id"),
                reader.IsDBNull(reader.GetOrdinal("id_ref")) ? null : DbRows.Int(reader, "id_ref"),
                DbRows.Text(reader, "raw_id"),
                DbRows.Int(reader, "movement_type_id"),
                reader.GetInt64(reader.GetOrdinal("movement_type")),
                reader.IsDBNull(reader.GetOrdinal("total_amount_manual")) ? null : DbRows.Int(reader, "total_amount_manual"),
                reader.GetDateTime(reader.GetOrdinal("trans_date")),
                DbRows.Text(reader, "create_date"),
                DbRows.Text(reader, "created_user_name")));
        }

        return (list, totalCount);
    }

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
    /// Lists write-off sheets, which are tblissues rows with stype 'destruction', filtered by
    /// source store, sana_date range and text in raw_id or user title.
    /// </summary>
    public async Task<(IReadOnlyList<StockDestructionListItem> Items, int TotalCount)> SearchDestructionsAsync(
        int? storeId,
        DateTime? from,
        DateTime? to,
        string? q,
        int page,
        int pageSize)
    {
        var offset = (page - 1) * pageSize;

        await using var connection = (MySqlConnection)_db.CreateConnection();
        await connection.OpenAsync();

        var where =
            "WHERE s.stype = 'destruction' " +
            "AND (@storeId IS NULL OR s.from_store_id = @storeId) " +
            "AND (@from IS NULL OR s.sana_date >= @from) " +
            "AND (@to IS NULL OR s.sana_date <= @to) " +
            "AND (@q IS NULL OR s.raw_id LIKE CONCAT('%', @q, '%') OR u.title LIKE CONCAT('%', @q, '%')) ";

        await using var countCmd = new MySqlCommand(
            "SELECT COUNT(*) FROM tblissues s " +
            "LEFT JOIN users u ON u.id = s.users_id " +
            where,
            connection);
        countCmd.Parameters.AddWithValue("@storeId", storeId);
        countCmd.Parameters.AddWithValue("@from", from);
        countCmd.Parameters.AddWithValue("@to", to);
        countCmd.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(q) ? DBNull.Value : q.Trim());

        // The total comes from a separate count query that uses the same WHERE text as the page
        // query.
        var total = Convert.ToInt32(await countCmd.ExecuteScalarAsync());

        // Amount columns fall back to 0 and the user name falls back to empty text, so list rows
        // always carry numbers.
        var selectSql =
            "SELECT s.id, s.raw_id, s.sana_date, s.from_store_id, sf.title AS from_store_name, " +
            "COALESCE(s.total_amount_destruction, 0) AS total_amount_destruction, " +
            "COALESCE(s.total_amount, 0) AS total_cost, " +
            "s.sts_note, COALESCE(u.title, '') AS user_name, s.m_created " +
            "FROM tblissues s " +
            "LEFT JOIN tblstores sf ON sf.id = s.from_store_id " +
            "LEFT JOIN users u ON u.id = s.users_id " +
            where + " " +
            "ORDER BY s.sana_date DESC, s.id DESC " +
            "LIMIT @offset, @pageSize";

        await using var cmd = new MySqlCommand(selectSql, connection);
        cmd.Parameters.AddWithValue("@storeId", storeId);
        cmd.Parameters.AddWithValue("@from", from);
        cmd.Parameters.AddWithValue("@to", to);
        cmd.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(q) ? DBNull.Value : q.Trim());
        cmd.Parameters.AddWithValue("@offset", offset);
        cmd.Parameters.AddWithValue("@pageSize", pageSize);

        await using var rdr = await cmd.ExecuteReaderAsync();
        var list = new List<StockDestructionListItem>();
        while (await rdr.ReadAsync())
        {
            list.Add(new StockDestructionListItem(
                DbRows.Int(rdr, "id"),
                DbRows.Text(rdr, "raw_id"),
                rdr.GetDateTime(rdr.GetOrdinal("sana_date")),
                DbRows.Int(rdr, "from_store_id"),
                DbRows.Text(rdr, "from_store_name"),
                DbRows.Decimal(rdr, "total_amount_destruction"),
                DbRows.Decimal(rdr, "total_cost"),
                rdr.IsDBNull(rdr.GetOrdinal("sts_note")) ? null : DbRows.Text(rdr, "sts_note"),
                rdr.IsDBNull(rdr.GetOrdinal("user_name")) ? null : DbRows.Text(rdr, "user_name"),
                rdr.GetDateTime(rdr.GetOrdinal("m_created"))));
        }

        return (list, total);
    }

    /// <summary>
    /// Returns null when the id does not exist or the issue is not a destruction sheet.
    /// </summary>
    public async Task<StockDestructionDetails?> GetDestructionDetailsAsync(int id)
    {
        await using var connection = (MySqlConnection)_db.CreateConnection();
        await connection.OpenAsync();

        const string headerSql =
            "SELECT s.id, s.raw_id, s.sana_date, s.from_store_id, sf.title AS from_store_name, " +
            "COALESCE(s.total_amount_destruction, 0) AS total_amount_destruction, " +
            "COALESCE(s.total_amount, 0) AS total_cost, " +
            "s.sts_note, u.title AS user_name, s.m_created " +
            "FROM tblissues s " +
            "LEFT JOIN tblstores sf ON sf.id = s.from_store_id " +
            "LEFT JOIN users u ON u.id = s.users_id " +
            "WHERE s.id = @id AND s.stype = 'destruction' LIMIT 1";
        await using var hCmd = new MySqlCommand(headerSql, connection);
        hCmd.Parameters.AddWithValue("@id", id);
        await using var hr = await hCmd.ExecuteReaderAsync();
        // A missing header ends the method before the lines are read.
        if (!await hr.ReadAsync())
            return null;

        var header = new StockDestructionDetails(
            DbRows.Int(hr, "id"),
            DbRows.Text(hr, "raw_id"),
            hr.GetDateTime(hr.GetOrdinal("sana_date")),
            DbRows.Int(hr, "from_store_id"),
            DbRows.Text(hr, "from_store_name"),
            DbRows.Decimal(hr, "total_amount_destruction"),
            DbRows.Decimal(hr, "total_cost"),
            hr.IsDBNull(hr.GetOrdinal("sts_note")) ? null : DbRows.Text(hr, "sts_note"),
            hr.IsDBNull(hr.GetOrdinal("sts_note")) ? null : DbRows.Text(hr, "sts_note"),
            hr.IsDBNull(hr.GetOrdinal("user_name")) ? null : DbRows.Text(hr, "user_name"),
            Array.Empty<StockDestructionDetailLine>());

        // The header reader has to be closed before another command runs on the same connection,
        // because MySqlConnector allows only one open reader per connection.
        await hr.CloseAsync();

        // Only outgoing rows (type 4) with a positive quantity count as destroyed lines. ORDER BY
        // id keeps the lines in the order they were entered.
        const string linesSql =
            "SELECT t.id, tu.id AS item_unit_id, tu.title AS item_name, c.title AS category_name, " +
            "t.qty_out AS qty, COALESCE(t.price, 0) AS unit_price, COALESCE(t.total_amount, 0) AS total, t.create_date AS create_date " +
            "FROM t_issue_detail_store t " +
            "LEFT JOIN tblitems_units tu ON tu.id = t.item_unit_id " +
            "LEFT JOIN tblcategories c ON c.id = tu.tblCategory_id " +
            "WHERE t.tblissues_id = @id AND COALESCE(t.movement_type_id, 0) = 4 AND COALESCE(t.qty_out, 0) > 0 " +
            "ORDER BY t.id ASC";

        await using var lCmd = new MySqlCommand(linesSql, connection);
        lCmd.Parameters.AddWithValue("@id", id);
        await using var lr = await lCmd.ExecuteReaderAsync();

        var lines = new List<StockDestructionDetailLine>();
        while (await lr.ReadAsync())
        {
            lines.Add(new StockDestructionDetailLine(
                DbRows.Int(lr, "id"),
                DbRows.Int(lr, "item_unit_id"),
                DbRows.Text(lr, "item_name"),
                lr.IsDBNull(lr.GetOrdinal("category_name")) ? null : DbRows.Text(lr, "category_name"),
                DbRows.Text(lr, "create_date"),
                DbRows.Decimal(lr, "qty"),
                DbRows.Decimal(lr, "unit_price"),
                lr.IsDBNull(lr.GetOrdinal("create_date")) ? null : DbRows.Text(lr, "create_date")));
        }

        // The header is built with an empty line array and copied here with the lines filled in.
        return header with { Lines = lines };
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
