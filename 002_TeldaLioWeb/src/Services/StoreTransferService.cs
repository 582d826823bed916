/*
 * Lists, reads and records stock transfers between two stores in MySQL. SearchAsync pages transfer
 * headers with optional store, date and text filters, and GetDetailsAsync loads one header and
 * then its lines on the same connection. CreateAsync first validates the request, checks both
 * stores, locks the item units and confirms stock in the source store. It then prices every line
 * at the source store's issue cost and writes the header, the lines, and an out row and an in row
 * in transactions for each line. All of these writes share one database transaction, which is
 * rolled back and the exception rethrown if any step fails.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;
namespace TeldaLio.Web.Services;
/// <summary>Store-to-store stock transfer.</summary>
public sealed class StoreTransferService
{
    /// <summary>
    /// Every public method opens its own connection from this factory and disposes it when the
    /// method ends.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Supplies the per-unit issue cost that CreateAsync writes on each line, replacing whatever
    /// Cost the caller sent.
    /// </summary>
    private readonly InventoryCostingService _costing;
    public StoreTransferService(MelroliaConnectionFactory db, InventoryCostingService costing) { _db = db; _costing = costing; }
    /// <summary>
    /// Returns one page of transfers, newest ID first, with the total count of matching transfers.
    /// A null filter is sent as SQL NULL, so its WHERE clause is always true and drops out.
    /// </summary>
    public async Task<(IReadOnlyList<StoreTransferListItem> Items, int Total)> SearchAsync(
        int? sourceStoreId, int? destStoreId, DateTime? from, DateTime? to, string? q, int page, int pageSize)
    {
        var items = new List<StoreTransferListItem>();
        int total;
        // page is 1-based: page 3 with pageSize 20 gives offset 40, so rows 41 to 60 in
        // ID-descending order.
        int offset = (page - 1) * pageSize;
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The count joins one item per transfer, the one with the smallest line ID, so the search
        // text can match item name or code. The list query applies the same item match, so Total
        // agrees with the rows actually paged.
        await using (var countCmd = new MySqlCommand(@"
SELECT COUNT(*) FROM store_transfer st
LEFT JOIN item_unit iu ON iu.ID=(SELECT ItemUnitID FROM store_transfer_item WHERE TransferID=st.ID ORDER BY ID ASC LIMIT 1)
LEFT JOIN item i ON iu.ItemID=i.ID
WHERE (@src IS NULL OR st.SourceStoreID=@src) AND (@dst IS NULL OR st.DestStoreID=@dst)
  AND (@from IS NULL OR st.TransferDate>=@from) AND (@to IS NULL OR st.TransferDate<=@to)
  AND (@q IS NULL OR st.TransferNo LIKE CONCAT('%',@q,'%') OR i.Name LIKE CONCAT('%',@q,'%') OR i.ItemCode LIKE CONCAT('%',@q,'%'))", conn))
        {
            AddParams(countCmd, sourceStoreId, destStoreId, from, to, q);
            // Convert.ToInt32 narrows the COUNT(*) scalar to int, whatever integer type the driver
            // returns.
            total = Convert.ToInt32(await countCmd.ExecuteScalarAsync());
        }
        // Store names and the first item's name and code come from scalar subqueries rather than
        // joins, so each transfer yields exactly one row even when it has several lines.
        await using (var listCmd = new MySqlCommand(@"
SELECT st.ID, st.TransferNo, st.TransferDate, st.SourceStoreID,
  (SELECT Name FROM store WHERE ID=st.SourceStoreID) AS SourceStoreName,
  st.DestStoreID,
  (SELECT Name FROM store WHERE ID=st.DestStoreID) AS DestStoreName,
  st.TotalQty, st.TotalValue,
  (SELECT i.Name FROM store_transfer_item sti JOIN item_unit iu ON sti.ItemUnitID=iu.ID JOIN item i ON iu.ItemID=i.ID WHERE sti.TransferID=st.ID LIMIT 1) AS ItemDesc,
  (SELECT i.ItemCode FROM store_transfer_item sti JOIN item_unit iu ON sti.ItemUnitID=iu.ID JOIN item i ON iu.ItemID=i.ID WHERE sti.TransferID=st.ID LIMIT 1) AS ItemCode,
  st.CreatedAt
FROM store_transfer st
WHERE (@src IS NULL OR st.SourceStoreID=@src) AND (@dst IS NULL OR st.DestStoreID=@dst)
  AND (@from IS NULL OR st.TransferDate>=@from) AND (@to IS NULL OR st.TransferDate<=@to)
  AND (@q IS NULL OR st.TransferNo LIKE CONCAT('%',@q,'%') OR EXISTS (SELECT 1 FROM item_unit iu2 JOIN item i2 ON iu2.ItemID=i2.ID
    WHERE iu2.ID=(SELECT ItemUnitID FROM store_transfer_item WHERE TransferID=st.ID ORDER BY ID ASC LIMIT 1)
      AND (i2.Name LIKE CONCAT('%',@q,'%') OR i2.ItemCode LIKE CONCAT('%',@q,'%'))))
ORDER BY st.ID DESC LIMIT @off,@ps", conn))
        {
            AddParams(listCmd, sourceStoreId, destStoreId, from, to, q);
            listCmd.Parameters.AddWithValue("@off", offset);
            listCmd.Parameters.AddWithValue("@ps", pageSize);
            await using var r = await listCmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // ItemDesc and ItemCode are NULL when a transfer has no lines, so they are
                // null-checked. The other columns are read as non-null.
                items.Add(new StoreTransferListItem(
                    r.GetInt32("ID"), r.GetString("TransferNo"), r.GetDateTime("TransferDate"),
                    r.GetInt32("SourceStoreID"), r.GetString("SourceStoreName"),
                    r.GetInt32("DestStoreID"), r.GetString("DestStoreName"),
                    r.GetDecimal("TotalQty"), r.GetDecimal("TotalValue"),
                    r.IsDBNull(r.GetOrdinal("ItemDesc")) ? null : r.GetString("ItemDesc"),
                    r.IsDBNull(r.GetOrdinal("ItemCode")) ? null : r.GetString("ItemCode"),
                    r.GetDateTime("CreatedAt")));
            }
        }
        return (items, total);
    }
    /// <summary>
    /// Returns null when no transfer has this ID. Otherwise it returns the header with its lines in
    /// ascending line-ID order, which is insertion order.
    /// </summary>
    public async Task<StoreTransferDetails?> GetDetailsAsync(int transferId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        StoreTransferDetails? header = null;
        await using (var cmd = new MySqlCommand(@"
SELECT st.ID, st.TransferNo, st.TransferDate, st.SourceStoreID,
  (SELECT Name FROM store WHERE ID = st.SourceStoreID) AS SourceStoreName,
  st.DestStoreID,
  (SELECT Name FROM store WHERE ID = st.DestStoreID) AS DestStoreName,
  st.TotalQty, st.TotalValue, st.Notes, si.Name AS StoreIssueNo
FROM store_transfer st LEFT JOIN store_issue si ON st.StoreIssueID=si.ID
WHERE st.ID = @id", conn))
        {
            cmd.Parameters.AddWithValue("@id", transferId);
            // This reader is disposed at the end of its block, before the line query runs, because
            // a MySQL connection serves only one open reader at a time.
            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                header = new StoreTransferDetails(r.GetInt32("ID"), r.GetString("TransferNo"), r.GetDateTime("TransferDate"),
                    r.GetInt32("SourceStoreID"), r.GetString("SourceStoreName"), r.GetInt32("DestStoreID"), r.GetString("DestStoreName"),
                    r.GetDecimal("TotalQty"), r.GetDecimal("TotalValue"), r.IsDBNull(r.GetOrdinal("Notes")) ? null : r.GetString("Notes"),
                    r.IsDBNull(r.GetOrdinal("StoreIssueNo")) ? null : r.GetString("StoreIssueNo"), Array.Empty<StoreTransferDetailLine>());
        }
        // The header is built with an empty Lines array here and replaced at the end through the
        // with expression.
        if (header == null) return null;
        var lines = new List<StoreTransferDetailLine>();
        // These are inner joins, so a line whose item unit, item or base unit row is missing is
        // left out of the result.
        await using (var lineCmd = new MySqlCommand(@"
SELECT sti.ID, sti.ItemUnitID, bm.Name AS ItemDesc, i.ItemCode,
       bm.BaseUnitName AS UnitName, sti.Qty, sti.Cost, sti.Notes
FROM store_transfer_item sti
JOIN item_unit iu ON sti.ItemUnitID=iu.ID JOIN item i ON iu.ItemID=i.ID
JOIN base_unit_master bm ON i.BaseUnitID=bm.ID
WHERE sti.TransferID=@id ORDER BY sti.ID ASC", conn))
        {
            lineCmd.Parameters.AddWithValue("@id", transferId);
            await using var lr = await lineCmd.ExecuteReaderAsync();
            while (await lr.ReadAsync())
                lines.Add(new StoreTransferDetailLine(lr.GetInt32("ID"), lr.GetInt32("ItemUnitID"), lr.GetString("ItemDesc"), lr.IsDBNull(lr.GetOrdinal("ItemCode")) ? null : lr.GetString("ItemCode"), lr.GetString("UnitName"), lr.GetDecimal("Qty"), lr.GetDecimal("Cost"), lr.IsDBNull(lr.GetOrdinal("Notes")) ? null : lr.GetString("Notes")));
        }
        return header with { Lines = lines };
    }
    /// <summary>
    /// Saves a new transfer and returns its generated ID. Both checks below run before a connection
    /// is opened: a null or empty line list, or the same store as source and destination, throws
    /// InvalidOperationException.
    /// </summary>
    public async Task<int> CreateAsync(CreateStoreTransferRequest req, int userId)
    {
        if (req.Lines == null || req.Lines.Count == 0) throw new InvalidOperationException("ارسالی خالی قابل ذخیره نیست");
        if (req.SourceStoreID == req.DestStoreID) throw new InvalidOperationException("گدام مبدا و مقصد نمی‌توانند یکسان باشند");
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Every command below receives tx, and the catch rolls it back on any exception, so a
        // failure leaves no partial transfer committed.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // resolve the open fiscal year before drawing sequence numbers
            int fiscalYearId = await GetFiscalYearIdAsync(conn, tx, req.TransferDate);
            // The transfer number is drawn with the prefix "ST" for the transfer's date. The
            // movement reference comes from the "stock_movement" sequence and is stored on the
            // header.
            string transferNo = await AppSequence.NextMonthlyCodeAsync(conn, tx, "ST", req.TransferDate);
            long movementRef = await AppSequence.NextLongAsync(conn, tx, "stock_movement");
            await StockMovementGuard.EnsureStoreAsync(conn, tx, req.SourceStoreID);
            await StockMovementGuard.EnsureStoreAsync(conn, tx, req.DestStoreID);
            await StockMovementGuard.LockItemsAsync(conn, tx, req.Lines.Select(l => l.ItemUnitID));
            for (int i = 0; i < req.Lines.Count; i++)
            {
                var ln = req.Lines[i];
                await StockMovementGuard.EnsureLineAsync(conn, tx, i + 1, ln.ItemUnitID, ln.Qty, ln.Cost, false);
                await StockMovementGuard.EnsureAvailableAsync(conn, tx, i + 1, ln.ItemUnitID, req.SourceStoreID,
                    req.Lines.Take(i + 1).Where(l => l.ItemUnitID == ln.ItemUnitID).Sum(l => l.Qty));
            }
            // بهای هر سطر از گدام مبدا محاسبه و روی سطرها ثبت می‌شود
            var costed = new List<StoreTransferLine>(req.Lines.Count);
            foreach (var ln in req.Lines)
            {
                // Each line is costed on its own, in the Out direction from the source store. No
                // transaction rows for this transfer exist yet when these calls run.
                var issueCost = await _costing.ComputeMovementIssueCostAsync(
                    conn, tx, ln.ItemUnitID, req.SourceStoreID, ln.Qty, StockMovementDirection.Out);
                costed.Add(ln with { Cost = issueCost.UnitCost });
            }
            // req is rebound so that the totals and inserts below use the costed lines, not the
            // caller's costs.
            req = req with { Lines = costed };
            decimal totalQty = 0, totalValue = 0;
            // TotalQty adds raw quantities across all lines. TotalValue adds Qty × Cost: 5 at
            // 12.50 plus 2 at 3 gives 7 and 68.50.
            foreach (var ln in req.Lines) { totalQty += ln.Qty; totalValue += ln.Qty * ln.Cost; }
            // store_transfer header
            const string hSql = @"
INSERT INTO store_transfer (TransferNo,TransferDate,SourceStoreID,DestStoreID,Notes,TotalQty,TotalValue,MovementRef,CreatedBy,FiscalYearID,CreatedAt,IsApproved)
VALUES (@tn,@td,@ss,@ds,@no,@tq,@tv,@mref,@cr,@fy,NOW(),1); SELECT LAST_INSERT_ID();";
            // The INSERT sets IsApproved to 1 at once. SELECT LAST_INSERT_ID() in the same batch
            // lets ExecuteScalar return the new header ID.
            await using var hCmd = new MySqlCommand(hSql, conn, tx);
            hCmd.Parameters.AddWithValue("@tn", transferNo);
            hCmd.Parameters.AddWithValue("@td", req.TransferDate);
            hCmd.Parameters.AddWithValue("@ss", req.SourceStoreID);
            hCmd.Parameters.AddWithValue("@ds", req.DestStoreID);
            // Blank or whitespace-only notes are stored as NULL; any other notes are trimmed.
            hCmd.Parameters.AddWithValue("@no", string.IsNullOrWhiteSpace(req.Notes) ? DBNull.Value : req.Notes.Trim());
            hCmd.Parameters.AddWithValue("@tq", totalQty);
            hCmd.Parameters.AddWithValue("@tv", totalValue);
            hCmd.Parameters.AddWithValue("@cr", userId);
            hCmd.Parameters.AddWithValue("@fy", fiscalYearId);
            hCmd.Parameters.AddWithValue("@mref", movementRef);
            int transferId = Convert.ToInt32(await hCmd.ExecuteScalarAsync());
            foreach (var ln in req.Lines)
            {
                // resolve ItemID
                await using var itemCmd = new MySqlCommand("SELECT ItemID FROM item_unit WHERE ID=@id", conn, tx);
                itemCmd.Parameters.AddWithValue("@id", ln.ItemUnitID);
                // The item ID is looked up separately for each line so it can be stored beside
                // ItemUnitID on the line row.
                int itemId = Convert.ToInt32(await itemCmd.ExecuteScalarAsync());
                // store_transfer_item
                const string liSql = @"
INSERT INTO store_transfer_item (TransferID,ItemUnitID,ItemID,Qty,Cost,Notes)
VALUES (@ti,@iu,@ii,@q,@c,@no);";
                await using var lineCmd = new MySqlCommand(liSql, conn, tx);
                lineCmd.Parameters.AddWithValue("@ti", transferId);
                lineCmd.Parameters.AddWithValue("@iu", ln.ItemUnitID);
                lineCmd.Parameters.AddWithValue("@ii", itemId);
                lineCmd.Parameters.AddWithValue("@q", ln.Qty);
                lineCmd.Parameters.AddWithValue("@c", ln.Cost);
                // Unlike the header, only null line notes become NULL. Notes of "  " are trimmed
                // and stored as an empty string.
                lineCmd.Parameters.AddWithValue("@no", ln.Notes == null ? DBNull.Value : ln.Notes.Trim());
                await lineCmd.ExecuteNonQueryAsync();
                // transactions: out from source
                await InsertTransactionAsync(conn, tx, ln.ItemUnitID, req.SourceStoreID, ln.Qty, ln.Cost, 0, transferId, req.TransferDate, "انتقال بین گدام-"+transferNo, userId);
                // transactions: in to dest
                await InsertTransactionAsync(conn, tx, ln.ItemUnitID, req.DestStoreID, ln.Qty, ln.Cost, 1, transferId, req.TransferDate, "انتقال بین گدام-"+transferNo, userId);
            }
            await tx.CommitAsync();
            return transferId;
        }
        catch { await tx.RollbackAsync(); throw; }
    }
    private static async Task InsertTransactionAsync(MySqlConnection conn, MySqlTransaction tx, int itemUnitId, int storeId, decimal qty, decimal cost, int transType, int transferId, DateTime date, string notes, int userId)
    {
        const string sql = @"INSERT INTO `transactions` (ItemUnitID,StoreID,Qty,TransType,Expired,JustifyID,FactorID,TransDate,Notes,UserID,FiscalYearID,CreatedAt,IsDeleted,UnitPrice) VALUES (@iu,@sid,ABS(@q),@tt,0,@s,@tr,@td,@no,@uid,@fy,NOW(),0,@cost);";
        await using var cmd = new MySqlCommand(sql, conn, tx);
        cmd.Parameters.AddWithValue("@iu", itemUnitId);
        cmd.Parameters.AddWithValue("@sid", storeId);
        cmd.Parameters.AddWithValue("@q", qty);
        cmd.Parameters.AddWithValue("@cost", cost);
        cmd.Parameters.AddWithValue("@tt", transType);
        cmd.Parameters.AddWithValue("@s", transType == 1 ? 1 : 2);
        cmd.Parameters.AddWithValue("@tr", transferId);
        cmd.Parameters.AddWithValue("@td", date);
        cmd.Parameters.AddWithValue("@no", notes);
        cmd.Parameters.AddWithValue("@uid", userId);
        // The fiscal year is resolved again from the date for each row, through the same helper
        // CreateAsync uses for the header.
        cmd.Parameters.AddWithValue("@fy", await GetFiscalYearIdAsync(conn, tx, date));
        cmd.Parameters.AddWithValue("@fv", transferId);
        await cmd.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// The count and list queries share this helper, so both apply the same filters. q is trimmed,
    /// so " ab " searches for "ab".
    /// </summary>
    private static void AddParams(MySqlCommand cmd, int? src, int? dst, DateTime? from, DateTime? to, string? q)
    {
        cmd.Parameters.AddWithValue("@src", src == null ? DBNull.Value : src);
        cmd.Parameters.AddWithValue("@dst", dst == null ? DBNull.Value : dst);
        cmd.Parameters.AddWithValue("@from", from == null ? DBNull.Value : from);
        cmd.Parameters.AddWithValue("@to", to == null ? DBNull.Value : to);
        cmd.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(q) ? DBNull.Value : q.Trim());
    }
    /// <summary>
    /// Delegates to FiscalYearScope.ResolveOpenAsync within the caller's transaction, passing this
    /// service's fixed message.
    /// </summary>
    private static Task<int> GetFiscalYearIdAsync(MySqlConnection conn, MySqlTransaction tx, DateTime date)
        => FiscalYearScope.ResolveOpenAsync(conn, tx, date, "سال مالی برای ثبت این انتقال تعریف نشده است");
}
