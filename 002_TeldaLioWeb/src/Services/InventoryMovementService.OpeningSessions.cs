/*
 * Reads opening-stock sessions from StartupSessions for a paged list and a single-session view,
 * and provides small lookups that run inside a caller's transaction. SearchOpeningSessionsAsync
 * builds one filter, runs a count query and a page query with the same filter parameters, and
 * returns the page together with the total. GetOpeningDetailsAsync reads a header row, closes that
 * reader, and then reads the session's lines on the same connection. The private helpers take an
 * open connection and transaction, and GetRuleAccountAsync resolves an account id from a rule row,
 * falling back to the rule's account code.
 */
using System.Text;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed partial class InventoryMovementService
{
    /// <summary>
    /// Pages are 1-based: page 1 maps to offset 0, and Total counts every matching session, not
    /// just the rows returned.
    /// </summary>
    public async Task<(IReadOnlyList<StockOpeningListItem> Items, int Total)> SearchOpeningSessionsAsync(
        int? storeId,
        DateTime? from,
        DateTime? to,
        int page,
        int pageSize)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        // This filter text is shared by both queries. Each clause appended here needs a matching
        // parameter added to both commands below, or that command will fail for lack of a value.
        var where = new StringBuilder("WHERE sos.IsActive = 1 AND sos.EntryType = 'افتتاحیه'");
        if (storeId is not null)
        {
            where.Append(" AND sos.StoreID = @storeId");
        }

        if (from is not null)
        {
            where.Append(" AND sos.ReceiptDate >= @from");
        }

        if (to is not null)
        {
            where.Append(" AND sos.ReceiptDate <= @to");
        }

        // Counts distinct session ids over the same filter without the joins or the paging.
        await using var cntCmd = new MySqlCommand($"""
            SELECT COUNT(DISTINCT sos.StartupSessionId)
            FROM StartupSessions sos
            {where}
            """, connection);
        if (storeId is not null)
        {
            cntCmd.Parameters.AddWithValue("@storeId", storeId);
        }
        if (from is not null)
        {
            // Only the date part is bound, so if ReceiptDate holds a time of day, the upper bound
            // keeps only rows at or before midnight of the `to` day.
            cntCmd.Parameters.AddWithValue("@from", from.Value.Date);
        }
        if (to is not null)
        {
            cntCmd.Parameters.AddWithValue("@to", to.Value.Date);
        }

        var total = Convert.ToInt32(await cntCmd.ExecuteScalarAsync());

        // The subquery sums Amount minus ApportionmentAmount per financial document, skipping rows
        // with the listed CreatedBy value, and matches the sum to the session id; COALESCE turns
        // no match into 0. Because the store join is INNER, a session whose store row is absent is
        // counted above but not listed. Newest receipt date comes first, and the session id breaks
        // ties so page boundaries stay fixed.
        await using var listCmd = new MySqlCommand($"""
            SELECT sos.StartupSessionId, ifnull(sos.ReceiptRef, '') AS ReceiptRef, sos.ReceiptDate, sos.StoreID,
                   s.NAME AS StoreName, sos.TotalQty, sos.TotalAmount, COALESCE(e.NET_PAID, 0) AS NetPaid, sos.Notes, sos.DocumentRef, sos.CreatedByName, sos.CreatedAt
            FROM StartupSessions sos
            INNER JOIN STORE s ON s.STORE_ID = sos.StoreID
            LEFT JOIN (
                SELECT FinancialDocumentId, SUM(Amount - ApportionmentAmount) AS NET_PAID
                FROM FinancialDocumentDetails
                WHERE CreatedBy <> N'سند بازگشت'
                GROUP BY FinancialDocumentId
            ) e ON e.FinancialDocumentId = sos.StartupSessionId
            {where}
            ORDER BY sos.ReceiptDate DESC, sos.StartupSessionId DESC
            LIMIT @top OFFSET @off
            """, connection);
        if (storeId is not null)
        {
            listCmd.Parameters.AddWithValue("@storeId", storeId);
        }
        if (from is not null)
        {
            listCmd.Parameters.AddWithValue("@from", from.Value.Date);
        }
        if (to is not null)
        {
            listCmd.Parameters.AddWithValue("@to", to.Value.Date);
        }

        listCmd.Parameters.AddWithValue("@top", pageSize);
        // For example, page 3 with pageSize 20 gives an offset of 40, so rows 41 to 60 are
        // returned.
        listCmd.Parameters.AddWithValue("@off", (page - 1) * pageSize);

        await using var lr = await listCmd.ExecuteReaderAsync();
        var items = new List<StockOpeningListItem>();
        while (await lr.ReadAsync())
        {
            // Notes is mapped to null when the column is NULL, so the list keeps the difference
            // between no notes and empty notes.
            items.Add(new StockOpeningListItem(
                DbRows.Int(lr, "StartupSessionId"),
                DbRows.Text(lr, "ReceiptRef"),
                lr.GetDateTime(lr.GetOrdinal("ReceiptDate")),
                DbRows.Int(lr, "StoreID"),
                DbRows.Text(lr, "StoreName"),
                DbRows.Decimal(lr, "TotalQty"),
                DbRows.Decimal(lr, "TotalAmount"),
                lr.IsDBNull(lr.GetOrdinal("Notes")) ? null : DbRows.Text(lr, "Notes"),
                DbRows.Text(lr, "CreatedByName"),
                lr.GetDateTime(lr.GetOrdinal("CreatedAt"))));
        }

        return (items, total);
    }

    /// <summary>
    /// Returns null unless an active session of the opening entry type has this id; otherwise
    /// returns the header with its active lines.
    /// </summary>
    public async Task<StockOpeningDetails?> GetOpeningDetailsAsync(int id)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        await using var hCmd = new MySqlCommand("""
            SELECT sos.StartupSessionId, ifnull(sos.ReceiptRef, '') AS ReceiptRef, sos.ReceiptDate, sos.StoreID,
                   s.NAME AS StoreName, sos.TotalQty, sos.TotalAmount, COALESCE(e.NET_PAID, 0) AS NetPaid, sos.Notes, sos.DocumentRef, sos.CreatedByName, sos.CreatedAt
            FROM StartupSessions sos
            INNER JOIN STORE s ON s.STORE_ID = sos.StoreID
            LEFT JOIN (
                SELECT FinancialDocumentId, SUM(Amount - ApportionmentAmount) AS NET_PAID
                FROM FinancialDocumentDetails
                WHERE CreatedBy <> N'سند بازگشت'
                GROUP BY FinancialDocumentId
            ) e ON e.FinancialDocumentId = sos.StartupSessionId
            WHERE sos.StartupSessionId = @id AND sos.IsActive = 1 AND sos.EntryType = 'افتتاحیه'
            LIMIT 1
            """, connection);
        hCmd.Parameters.AddWithValue("@id", id);

        await using var hr = await hCmd.ExecuteReaderAsync();
        // With no header row, the lines query is never run.
        if (!await hr.ReadAsync())
        {
            return null;
        }

        // The header is created with an empty line array because its lines can only be read after
        // this reader is closed.
        var header = new StockOpeningDetails(
            DbRows.Int(hr, "StartupSessionId"),
            DbRows.Text(hr, "ReceiptRef"),
            hr.GetDateTime(hr.GetOrdinal("ReceiptDate")),
            DbRows.Int(hr, "StoreID"),
            DbRows.Text(hr, "StoreName"),
            DbRows.Decimal(hr, "TotalQty"),
            DbRows.Decimal(hr, "TotalAmount"),
            hr.IsDBNull(hr.GetOrdinal("Notes")) ? null : DbRows.Text(hr, "Notes"),
            DbRows.Text(hr, "CreatedByName"),
            Array.Empty<StockOpeningDetailLine>());

        // MySqlConnector allows one open reader per connection, so the line command below cannot
        // run until this reader is closed.
        await hr.CloseAsync();

        // The INNER JOINs drop lines whose item unit or product row is absent, while the unit join
        // is LEFT. Lines are grouped by batch color and then sorted by product name.
        await using var lCmd = new MySqlCommand("""
            SELECT ssd.StartupSessionDetailId, ssd.ItemUnitID, p.NAMEE1 AS ProductName, ssd.BeheaviourTypeColor AS BatchTypeColor,
                   p.ItemCode, u.NAME AS UnitName, ssd.Quantity, ssd.Price, ssd.ExpirationDate, ssd.Remarks
            FROM StartupSessionDetails ssd
            INNER JOIN ITEMUNIT iu ON iu.ITEM_UNIT_ID = ssd.ItemUnitID
            INNER JOIN products p ON p.PRODUCT_ID = iu.ITEM_ID
            LEFT JOIN UNIT u ON u.UNIT_ID = iu.UNIT_ID
            WHERE ssd.StartupSessionId = @id AND ssd.IsActive = 1
            ORDER BY ssd.BeheaviourTypeColor, p.NAMEE1
            """, connection);
        lCmd.Parameters.AddWithValue("@id", id);

        await using var lr2 = await lCmd.ExecuteReaderAsync();
        var lines = new List<StockOpeningDetailLine>();
        while (await lr2.ReadAsync())
        {
            lines.Add(new StockOpeningDetailLine(
                DbRows.Int(lr2, "StartupSessionDetailId"),
                DbRows.Int(lr2, "ItemUnitID"),
                DbRows.Text(lr2, "ProductName"),
                DbRows.Text(lr2, "ItemCode"),
                DbRows.Text(lr2, "UnitName"),
                DbRows.Decimal(lr2, "Quantity"),
                DbRows.Decimal(lr2, "Price")));
        }

        // The `with` expression copies the header and replaces only its Lines.
        return header with { Lines = lines };
    }

    /// <summary>
    /// Picks the lowest customerId among active default rows of the given customerType. If there is
    /// none, it falls back to 1, through ifnull in the SQL and again through the `??`.
    /// </summary>
    private async Task<int> GetBaseCurrencyIdAsync(MySqlConnection conn, MySqlTransaction tx)
    {
        const string sql = "SELECT ifnull((SELECT customerId FROM customers WHERE customerType = 'ارز' AND IsDefault = 1 AND IsActive = 1 ORDER BY customerId LIMIT 1), 1);";
        await using var cmd = new MySqlCommand(sql, conn, tx);
        var o = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(o ?? 1);
    }

    /// <summary>
    /// Resolves the open fiscal year for the date inside the caller's transaction.
    /// </summary>
    private static Task<int> GetFiscalYearIdAsync(MySqlConnection conn, MySqlTransaction tx, DateTime date)
    {
        return FiscalYearScope.ResolveOpenAsync(conn, tx, date, "");
    }

    private static async Task<string> ItemNameAsync(MySqlConnection conn, MySqlTransaction tx, int itemUnitId)
    {
        // If no product name is found, ifnull returns the item unit id itself, so id 57 yields the
        // text "57".
        const string sql = "SELECT ifnull((SELECT NAMEE1 FROM products WHERE PRODUCT_ID = (SELECT ITEM_ID FROM ITEMUNIT WHERE ITEM_UNIT_ID = @id LIMIT 1)), @id);";
        await using var cmd = new MySqlCommand(sql, conn, tx);
        cmd.Parameters.AddWithValue("@id", itemUnitId);
        var o = await cmd.ExecuteScalarAsync();
        return o?.ToString() ?? "";
    }


    /// <summary>
    /// Tries the rule's AccountId first, then looks up its AccountCode in accounts. It throws if
    /// the rule is absent, if both values are empty, or if the code matches no account.
    /// </summary>
    private async Task<int> GetRuleAccountAsync(MySqlConnection conn, MySqlTransaction tx, string ruleKey)
    {
        await using var cmd = new MySqlCommand("SELECT AccountId, AccountCode FROM VoucherAccountRules WHERE RuleKey = @key AND IsActive = 1 LIMIT 1", conn, tx);
        cmd.Parameters.AddWithValue("@key", ruleKey);
        await using var reader = await cmd.ExecuteReaderAsync();
        if (await reader.ReadAsync())
        {
            if (!reader.IsDBNull(0))
            {
                var id = reader.GetInt32(0);
                // The reader is closed explicitly before the value is returned, in line with the
                // one-reader-per-connection rule noted above.
                await reader.CloseAsync();
                return id;
            }

            var code = DbRows.Text(reader, "AccountCode");
            // The reader must be closed here, before accCmd runs on the same connection.
            await reader.CloseAsync();
            if (!string.IsNullOrWhiteSpace(code))
            {
                await using var accCmd = new MySqlCommand("SELECT accountid FROM accounts WHERE accountCode = @code LIMIT 1", conn, tx);
                accCmd.Parameters.AddWithValue("@code", code);
                var v = await accCmd.ExecuteScalarAsync();
                if (v is not null and not DBNull)
                {
                    return Convert.ToInt32(v);
                }
            }
        }
        else
        {
            await reader.CloseAsync();
        }

        // This is reached in every case where neither the id nor the code produced an account.
        throw new InvalidOperationException("قاعده حسابداری " + ruleKey + " یافت نشد.");
    }
}
