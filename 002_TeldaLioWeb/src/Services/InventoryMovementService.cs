/*
 * Serves read-only, paged views of inventory data from MySQL: per-store stock balances, individual
 * stock movements, and destruction documents with their lines. Each method opens its own
 * connection from the factory and runs a COUNT query first. It then runs a row query that applies
 * the same filter parameters, with LIMIT taken from the page arguments. Rows are mapped into model
 * records through the DbRows helpers, and nullable columns are checked with IsDBNull first. The
 * destruction details method reads a header and then its lines on one connection, so the header
 * reader must be closed before the second command runs.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed partial class InventoryMovementService
{
    /// <summary>
    /// Factory that each method calls for a fresh connection; the connection is disposed when the
    /// method returns, so no connection state is kept between calls.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    private readonly InventoryCostingService _costing;

    public InventoryMovementService(MelroliaConnectionFactory db, InventoryCostingService costing)
    {
        _db = db;
        _costing = costing;
    }

    /// <summary>
    /// Returns one page of non-zero stock balances per item unit and store, plus the total number
    /// of matching balance rows for the pager. A null storeId or categoryId, or a blank q, leaves
    /// that filter off.
    /// </summary>
    public async Task<(IReadOnlyList<StockBalanceItem> Items, int TotalCount)> GetStockBalanceAsync(
        int? storeId,
        int? categoryId,
        string? q,
        int page,
        int pageSize)
    {
        // Offset is the count of rows to skip, so page is expected to start at 1; for example page
        // 3 with pageSize 20 gives offset 40, and the query returns rows 41 to 60.
        var offset = (page - 1) * pageSize;

        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        // Balance = SUM(qty_in) - SUM(qty_out).
        const string balanceSubquery =
            "SELECT " +
            "(CASE WHEN store_id = 1 THEN s_issue_detail_id " +
            "      WHEN store_id = 2 THEN t_issue_detail_id " +
            "      WHEN store_id = 3 THEN r_issue_detail_id " +
            "      ELSE item_unit_id END) AS item_unit_id, " +
            "store_id, " +
            "SUM(qty_in) - SUM(qty_out) AS Balance " +
            "FROM t_issue_detail_store " +
            "WHERE (CASE WHEN store_id = 1 THEN s_issue_detail_id " +
            "            WHEN store_id = 2 THEN t_issue_detail_id " +
            "            WHEN store_id = 3 THEN r_issue_detail_id " +
            "            ELSE item_unit_id END) > 0 " +
            "GROUP BY store_id, " +
            "(CASE WHEN store_id = 1 THEN s_issue_detail_id " +
            "      WHEN store_id = 2 THEN t_issue_detail_id " +
            "      WHEN store_id = 3 THEN r_issue_detail_id " +
            "      ELSE item_unit_id END) " +
            "HAVING (SUM(qty_in) - SUM(qty_out)) <> 0";

        // Each condition uses "@param IS NULL OR ..." so that one SQL text serves every mix of
        // filters; binding DBNull turns a condition off. The q text matches as a substring of the
        // item, category or store title.
        var whereClause =
            "WHERE (@storeId IS NULL OR iis.store_id = @storeId) " +
            "AND (@categoryId IS NULL OR tu.tblCategory_id = @categoryId) " +
            "AND (@q IS NULL OR tu.title LIKE CONCAT('%', @q, '%') OR c.title LIKE CONCAT('%', @q, '%') OR s.title LIKE CONCAT('%', @q, '%'))";

        // With no filter, the count skips the joins and counts grouped balance rows directly.
        await using var countCmd = new MySqlCommand(
            (storeId.HasValue || categoryId.HasValue || !string.IsNullOrWhiteSpace(q))
                ? "SELECT COUNT(*) " +
                  "FROM (" + balanceSubquery + ") iis " +
                  "LEFT JOIN tblitems_units tu ON tu.id = iis.item_unit_id " +
                  "LEFT JOIN tblcategories c ON c.id = tu.tblCategory_id " +
                  "LEFT JOIN tblstores s ON s.id = iis.store_id " +
                  whereClause
                : "SELECT COUNT(*) FROM (" + balanceSubquery + ") iis",
            connection);
        // The nullable ints become DBNull when they have no value, which makes the IS NULL branch
        // of the matching filter true.
        countCmd.Parameters.AddWithValue("@storeId", storeId.HasValue ? storeId.Value : DBNull.Value);
        countCmd.Parameters.AddWithValue("@categoryId", categoryId.HasValue ? categoryId.Value : DBNull.Value);
        // A whitespace-only q is sent as NULL, so it matches everything, and other input is
        // trimmed first; "  bolt " searches for "bolt".
        countCmd.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(q) ? DBNull.Value : q.Trim());

        // ExecuteScalarAsync returns the single COUNT(*) value, which Convert turns into an int
        // for the tuple.
        var totalCount = Convert.ToInt32(await countCmd.ExecuteScalarAsync());

        // The balance subquery gives one row per store and item unit, and the joins add names,
        // unit and minimum quantity. The madr join keeps only averages from m_average_in_store
        // rows whose created value equals the latest created value in the whole table. A unit with
        // no such row gets a NULL Average_Avail. Rows are sorted by category, item, then store
        // title before LIMIT takes the page.
        var sql =
            "SELECT " +
            "  tu.id AS item_unit_id, tu.item_id, " +
            "  tu.title AS item_name, tu.code AS item_code, " +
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

        // The row command needs its own copy of every filter parameter. It adds the offset and
        // page size that the count query does not use.
        await using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddWithValue("@storeId", storeId.HasValue ? storeId.Value : DBNull.Value);
        command.Parameters.AddWithValue("@categoryId", categoryId.HasValue ? categoryId.Value : DBNull.Value);
        command.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(q) ? DBNull.Value : q.Trim());
        command.Parameters.AddWithValue("@offset", offset);
        command.Parameters.AddWithValue("@pageSize", pageSize);

        await using var reader = await command.ExecuteReaderAsync();
        var balances = new List<StockBalanceItem>();
        // A missing average is kept as null and not turned into zero, so callers can tell "no
        // average recorded" apart from an average of zero.
        while (await reader.ReadAsync())
        {
            balances.Add(new StockBalanceItem(
                DbRows.Int(reader, "item_id"),
                DbRows.Text(reader, "item_name"),
                DbRows.Text(reader, "item_code"),
                DbRows.Int(reader, "item_unit_id"),
                DbRows.Text(reader, "unit_title"),
                DbRows.Int(reader, "store_id"),
                DbRows.Text(reader, "store_name"),
                DbRows.Decimal(reader, "Balance"),
                reader.IsDBNull(reader.GetOrdinal("Average_Avail")) ? null : DbRows.Decimal(reader, "Average_Avail")));
        }

        return (balances, totalCount);
    }

    /// <summary>
    /// Returns one page of individual movement rows from t_issue_detail_store, newest first, with
    /// the total match count. The item unit, store and date range filters each turn off when null,
    /// and both date bounds are inclusive.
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

        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        // The date bounds compare against m_created, and both ends are inclusive; a to value with
        // a midnight time excludes later movements on that day.
        var whereClause =
            "WHERE (@itemUnitId IS NULL OR iis.item_unit_id = @itemUnitId) " +
            "AND (@storeId IS NULL OR iis.store_id = @storeId) " +
            "AND (@from IS NULL OR iis.m_created >= @from) " +
            "AND (@to IS NULL OR iis.m_created <= @to)";

        // The count uses the same joins and WHERE as the row query below, so the total stays
        // consistent with the pages it describes.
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
        countCmd.Parameters.AddWithValue("@itemUnitId", itemUnitId.HasValue ? itemUnitId.Value : DBNull.Value);
        countCmd.Parameters.AddWithValue("@storeId", storeId.HasValue ? storeId.Value : DBNull.Value);
        countCmd.Parameters.AddWithValue("@from", from.HasValue ? from.Value : DBNull.Value);
        countCmd.Parameters.AddWithValue("@to", to.HasValue ? to.Value : DBNull.Value);

        var totalCount = Convert.ToInt32(await countCmd.ExecuteScalarAsync());

        // The inner select labels each row IN when qty_in is positive and OUT otherwise, and qty
        // takes the matching column. A row with qty_in 0 and qty_out 5 gives OUT and 5. The outer
        // query can then sort on the selected columns. It orders by create_date, or by m_created
        // when create_date is NULL, with id descending to break ties.
        var sql =
            "SELECT q.* FROM ( " +
            "  SELECT " +
            "  iis.*, " +
            "  tu.title AS item_name, " +
            "  COALESCE(c.title, '') AS category_name, " +
            "  COALESCE(un.title, '') AS unit_title, " +
            "  COALESCE(s.title, '') AS store_name, " +
            "  i.from_store_id, i.to_store_id, i.id AS issue_id, i.raw_id, " +
            "  CASE WHEN iis.qty_in > 0 THEN 'IN' ELSE 'OUT' END AS movement_type, " +
            "  CASE WHEN iis.qty_in > 0 THEN iis.qty_in ELSE iis.qty_out END AS qty, " +
            "  u1.title AS created_user_name, " +
            "  COALESCE(u2.title, '') AS updated_user_name " +
            "  FROM t_issue_detail_store iis " +
            "  LEFT JOIN tblitems_units tu ON tu.id = iis.item_unit_id " +
            "  LEFT JOIN tblcategories c ON c.id = tu.tblCategory_id " +
            "  LEFT JOIN tblunits un ON un.id = tu.tblunits_id " +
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

        // Filter parameters are bound again for this command, plus @offset and @pageSize for the
        // LIMIT clause.
        await using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddWithValue("@itemUnitId", itemUnitId.HasValue ? itemUnitId.Value : DBNull.Value);
        command.Parameters.AddWithValue("@storeId", storeId.HasValue ? storeId.Value : DBNull.Value);
        command.Parameters.AddWithValue("@from", from.HasValue ? from.Value : DBNull.Value);
        command.Parameters.AddWithValue("@to", to.HasValue ? to.Value : DBNull.Value);
        command.Parameters.AddWithValue("@offset", offset);
        command.Parameters.AddWithValue("@pageSize", pageSize);

        await using var reader = await command.ExecuteReaderAsync();
        var list = new List<ItemTransactionDto>();
        // Columns that can be NULL, such as price, total_amount, tblissues_id and id_ref, are
        // checked before reading and passed on as null. The three literal nulls fill constructor
        // slots that this query does not provide.
        while (await reader.ReadAsync())
        {
            list.Add(new ItemTransactionDto(
                DbRows.Int(reader, "id"),
                DbRows.Int(reader, "item_unit_id"),
                DbRows.Text(reader, "item_name"),
                DbRows.Text(reader, "unit_title"),
                DbRows.Int(reader, "store_id"),
                DbRows.Text(reader, "store_name"),
                DbRows.Decimal(reader, "qty"),
                reader.IsDBNull(reader.GetOrdinal("price")) ? null : DbRows.Decimal(reader, "price"),
                null,
                null,
                null,
                reader.IsDBNull(reader.GetOrdinal("total_amount")) ? null : DbRows.Decimal(reader, "total_amount"),
                DbRows.Int(reader, "movement_type_id"),
                DbRows.Int(reader, "to_store_id"),
                reader.IsDBNull(reader.GetOrdinal("tblissues_id")) ? null : DbRows.Int(reader, "tblissues_id"),
                DbRows.Text(reader, "raw_id"),
                DbRows.Int(reader, "movement_type_id"),
                DbRows.Long(reader, "ref_type"),
                reader.IsDBNull(reader.GetOrdinal("id_ref")) ? null : DbRows.Int(reader, "id_ref"),
                reader.GetDateTime(reader.GetOrdinal("trans_date")),
                DbRows.TextOrNull(reader, "notes"),
                DbRows.Text(reader, "created_user_name")));
        }

        return (list, totalCount);
    }

    /// <summary>
    /// Lists destruction issues, which are tblissues rows whose stype is 'destruction'. They are
    /// filtered by source store, sana_date range and a text match on raw_id or user title, paged,
    /// and returned with the total count.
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

        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        // The fixed stype condition comes first, so every optional filter narrows only destruction
        // documents. The text filter searches raw_id and the title of the issuing user.
        var where =
            "WHERE s.stype = 'destruction' " +
            "AND (@storeId IS NULL OR s.from_store_id = @storeId) " +
            "AND (@from IS NULL OR s.sana_date >= @from) " +
            "AND (@to IS NULL OR s.sana_date <= @to) " +
            "AND (@q IS NULL OR s.raw_id LIKE CONCAT('%', @q, '%') OR u.title LIKE CONCAT('%', @q, '%')) ";

        // The count joins users because the WHERE clause refers to u.title. The store join is left
        // out because the count does not need the store name.
        await using var countCmd = new MySqlCommand(
            "SELECT COUNT(*) FROM tblissues s " +
            "LEFT JOIN users u ON u.id = s.users_id " +
            where,
            connection);
        countCmd.Parameters.AddWithValue("@storeId", storeId);
        countCmd.Parameters.AddWithValue("@from", from);
        countCmd.Parameters.AddWithValue("@to", to);
        countCmd.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(q) ? DBNull.Value : q.Trim());

        // The total counts every matching destruction, not only the rows on the requested page.
        var total = Convert.ToInt32(await countCmd.ExecuteScalarAsync());

        // Totals are COALESCEd to 0, so they always read as decimals, while the note stays
        // nullable. The newest sana_date comes first, and id descending orders documents that
        // share a date.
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
        // Each row becomes a list item carrying both the destruction amount and the total cost
        // columns, plus the creation timestamp.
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
    /// Loads one destruction document with its lines, or returns null when no tblissues row has
    /// this id with stype 'destruction'. The header is read first, with an empty line list, and the
    /// lines are attached at the end.
    /// </summary>
    public async Task<StockDestructionDetails?> GetDestructionDetailsAsync(int id)
    {
        await using var connection = _db.CreateConnection();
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
        // Missing ids and ids belonging to other issue types both come back as null, so callers
        // cannot tell them apart.
        if (!await hr.ReadAsync())
            return null;

        // The record starts with an empty line array because the lines come from a second query on
        // the same connection.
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

        // A MySqlConnector connection allows only one open data reader at a time, so the header
        // reader must close here or the lines command would throw.
        await hr.CloseAsync();

        // Only rows tied to this issue are read, and only those with movement_type_id 4 and a
        // positive qty_out. COALESCE maps NULL in either column to 0, which leaves such rows out.
        // The lines are ordered by id, so they keep the order they were stored in.
        const string linesSql =
            "SELECT t.id, tu.id AS item_unit_id, tu.title AS item_name, c.title AS category_name, tu.code AS item_code, " +
            "t.qty_out AS qty, COALESCE(t.price, 0) AS unit_price, COALESCE(t.total_amount, 0) AS total, t.create_date AS create_date, u.title AS unit_name, t.notes " +
            "FROM t_issue_detail_store t " +
            "LEFT JOIN tblitems_units tu ON tu.id = t.item_unit_id " +
            "LEFT JOIN tblunits u ON u.id = tu.tblunits_id " +
            "LEFT JOIN tblcategories c ON c.id = tu.tblCategory_id " +
            "WHERE t.tblissues_id = @id AND COALESCE(t.movement_type_id, 0) = 4 AND COALESCE(t.qty_out, 0) > 0 " +
            "ORDER BY t.id ASC";

        // The lines query reuses the document id as its parameter and runs on the connection that
        // the header query used.
        await using var lCmd = new MySqlCommand(linesSql, connection);
        lCmd.Parameters.AddWithValue("@id", id);
        await using var lr = await lCmd.ExecuteReaderAsync();

        var lines = new List<StockDestructionDetailLine>();
        while (await lr.ReadAsync())
        {
            // The notes column is nullable and passes through as null, while quantity and unit
            // price default to 0 in SQL when missing.
            lines.Add(new StockDestructionDetailLine(
                DbRows.Int(lr, "id"),
                DbRows.Int(lr, "item_unit_id"),
                DbRows.Text(lr, "item_name"),
                DbRows.Text(lr, "item_code"),
                DbRows.Text(lr, "unit_name"),
                DbRows.Decimal(lr, "qty"),
                DbRows.Decimal(lr, "unit_price"),
                lr.IsDBNull(lr.GetOrdinal("notes")) ? null : DbRows.Text(lr, "notes")));
        }

        // The with expression copies the header record and replaces only Lines, so every other
        // header value stays as read.
        return header with { Lines = lines };
    }
}
