/*
 * Manages purchase order headers in purchaseorders and their lines in purchaselines. It reads them
 * for list and detail views and moves them between status values with UPDATEs whose WHERE clause
 * names the allowed source status. SaveAsync creates or edits an open PO and rewrites its lines in
 * one transaction, deriving the header totals from the lines. ConvertToInvoiceAsync reads the PO
 * through GetAsync, then, in its own transaction, passes the lines to the invoice service's core
 * save on the same connection and marks the PO converted, so both commit or roll back together.
 */
using System.Data;
using System.Text;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// Purchase orders — a commitment to buy that never touches stock or per-item
/// value. An approved PO converts into a purchase invoice with lines carried over,
/// so the stock + finance side posts through the ONE shared path and can't diverge.
/// States: 1=open → 2=approved (locked) → 3=converted (locked);
/// open/approved → 4=cancelled. Only open POs can be edited.
/// </summary>
public sealed class PurchaseOrderService
{
    /// <summary>
    /// Connection factory. Each method takes a fresh connection from it and disposes that
    /// connection before returning.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;

    public PurchaseOrderService(MelroliaConnectionFactory db) => _db = db;

    /// <summary>
    /// Filters are appended to the WHERE text only when supplied, and their parameters are added
    /// under the same conditions, so the SQL never references an unbound parameter. The fiscal-year
    /// filter is always applied.
    /// </summary>
    public async Task<IReadOnlyList<PoListItem>> GetListAsync(int? poType, int? status, string? q, int fiscalYearId)
    {
        await using MySqlConnection conn = _db.CreateConnection();
        await conn.OpenAsync();

        string where = " WHERE P.FiscalYearID=@fy";
        if (poType.HasValue) where += " AND P.PoType=@type";
        if (status.HasValue) where += " AND P.Status=@status";
        // One @q parameter serves both LIKE tests, so a search matches either the PO code or the
        // account name.
        if (!string.IsNullOrWhiteSpace(q)) where += " AND (P.PoCode LIKE @q OR A.AccName LIKE @q)";

        await using MySqlCommand cmd = new(@"
SELECT P.PoID, P.PoCode, P.PoType, P.PoDate, P.Status, CA.LookupTitle,
       P.TotalAmount, P.ConvertedInvoiceID, IFNULL(INV.InvoiceCode,''), IFNULL(A.AccName,'')
FROM   purchaseorders P
LEFT  JOIN accounts A        ON A.AccID = P.AccID
LEFT  JOIN invoices INV      ON INV.InvoiceID = P.ConvertedInvoiceID
LEFT  JOIN comboitems CA     ON CA.ComboItemID = P.Status
" + where + " ORDER BY P.PoDate DESC, P.PoID DESC", conn);
        cmd.Parameters.AddWithValue("@fy", fiscalYearId);
        if (poType.HasValue) cmd.Parameters.AddWithValue("@type", poType.Value);
        if (status.HasValue) cmd.Parameters.AddWithValue("@status", status.Value);
        // Wrapping the value in % makes the search a substring match. A q of 12 becomes %12% and
        // matches both PO-0012 and SPO-1200.
        if (!string.IsNullOrWhiteSpace(q)) cmd.Parameters.AddWithValue("@q", $"%{q}%");
        await using MySqlDataReader r = await cmd.ExecuteReaderAsync();
        List<PoListItem> list = new();
        // Rows come newest first by date, with PoID breaking ties. A PO with no account, or one
        // not yet converted, gets empty strings from the IFNULL columns, and a NULL TotalAmount
        // becomes 0.
        while (await r.ReadAsync())
            list.Add(new PoListItem(
                r.GetInt64(0), r.GetString(1), r.GetInt32(2), r.GetDateTime(3).ToString("yyyy-MM-dd"),
                r.GetInt32(4), r.GetString(9),
                r.IsDBNull(6) ? 0m : Convert.ToDecimal(r[6]),
                r.IsDBNull(7) ? null : r.GetInt64(7), r.IsDBNull(8) ? "" : r.GetString(8), 0));
        return list;
    }

    /// <summary>
    /// Returns null when the header row is missing. The header is read with an empty line list, its
    /// reader is closed so the connection can run the line query, and the lines are then attached
    /// with a with expression.
    /// </summary>
    public async Task<PoDetail?> GetAsync(long poId)
    {
        await using MySqlConnection conn = _db.CreateConnection();
        await conn.OpenAsync();

        await using MySqlCommand headCmd = new(@"
SELECT P.PoID, P.PoCode, P.PoType, P.PoDate, P.Status, P.AccID, A.AccName, P.StoreID, S.StoreName,
       P.FiscalYearID, P.Notes, P.TotalAmount, P.TotalDiscount, P.ConvertedInvoiceID
FROM   purchaseorders P
LEFT  JOIN accounts A ON A.AccID = P.AccID
LEFT  JOIN stores   S ON S.StoreID = P.StoreID
WHERE  P.PoID=@id", conn);
        headCmd.Parameters.AddWithValue("@id", poId);
        await using MySqlDataReader rh = await headCmd.ExecuteReaderAsync();
        if (!await rh.ReadAsync()) return null;
        // Because of the LEFT JOINs, a PO whose account or store row is missing still loads, with
        // empty names. Nullable ids map to null and NULL totals map to 0.
        PoDetail head = new PoDetail(
            rh.GetInt64(0), rh.GetString(1), rh.GetInt32(2), rh.GetDateTime(3).ToString("yyyy-MM-dd"),
            rh.GetInt32(4), rh.IsDBNull(5) ? null : rh.GetInt32(5), rh.IsDBNull(6) ? "" : rh.GetString(6),
            rh.IsDBNull(7) ? null : rh.GetInt32(7), rh.IsDBNull(8) ? "" : rh.GetString(8),
            rh.IsDBNull(9) ? null : rh.GetInt32(9), rh.IsDBNull(10) ? "" : rh.GetString(10),
            rh.IsDBNull(11) ? 0m : Convert.ToDecimal(rh[11]),
            rh.IsDBNull(12) ? 0m : Convert.ToDecimal(rh[12]),
            rh.IsDBNull(13) ? null : rh.GetInt64(13),
            Array.Empty<PoLine>());
        await rh.CloseAsync();

        // The inner JOINs through itemsunits to items and units drop any line whose item-unit link
        // does not resolve. The remaining lines are ordered by PoLineID.
        await using MySqlCommand lineCmd = new(@"
SELECT L.PoLineID, L.ItemUnitID, I.ItemName, U.UnitName, L.Qty, L.UnitCost, L.Discount, L.TotalPrice, L.Notes
FROM   purchaselines L
JOIN   itemsunits IU ON IU.ItemUnitID = L.ItemUnitID
JOIN   items I       ON I.ItemID      = IU.ItemID
JOIN   units U       ON U.UnitID      = IU.UnitID
WHERE  L.PoID=@id
ORDER BY L.PoLineID", conn);
        lineCmd.Parameters.AddWithValue("@id", poId);
        await using MySqlDataReader rl = await lineCmd.ExecuteReaderAsync();
        List<PoLine> lines = new();
        while (await rl.ReadAsync())
            lines.Add(new PoLine(
                rl.GetInt64(0), rl.GetInt32(1), rl.GetString(2), rl.GetString(3),
                Convert.ToDecimal(rl[4]), Convert.ToDecimal(rl[5]), Convert.ToDecimal(rl[6]),
                Convert.ToDecimal(rl[7]), rl.IsDBNull(8) ? "" : rl.GetString(8)));
        return head with { Lines = lines };
    }

    /// <returns>The PO id on create, or the edited id when <see cref="SavePoRequest.PoID"/> is non-zero.</returns>
    public async Task<long> SaveAsync(SavePoRequest req, int createdBy)
    {
        await using MySqlConnection conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using MySqlTransaction tx = await conn.BeginTransactionAsync();

        // Header totals are recomputed from the request lines on every save. TotalAmount is the
        // gross sum of Qty × UnitCost, and TotalDiscount is the sum of line discounts. Example:
        // lines (3 × 10, discount 5) and (2 × 4, discount 0) give TotalAmount 38 and TotalDiscount
        // 5.
        decimal totalAmt = 0m, totalDisc = 0m;
        foreach (SavePoLineRequest l in req.Lines)
        {
            totalAmt += l.Qty * l.UnitCost;
            totalDisc += l.Discount;
        }

        long poId;
        if (req.PoID == 0)
        {
            string poCode = req.PoCode;
            // A blank PoCode gets a generated code; a supplied code is used as given.
            if (string.IsNullOrWhiteSpace(poCode))
            {
                string prefix = req.PoType == 2 ? "SPO-" : "PO-";
                // Per-kind serial (PO series and SPO series are independent).
                long seq = await AppSequence.NextLongAsync(conn, tx, $"PO:{req.PoType}");
                // D4 pads to at least four digits and does not truncate. PoType 2 with sequence 7
                // gives SPO-0007, and PoType 1 with 12345 gives PO-12345. Any PoType other than 2
                // gets the PO- prefix.
                poCode = prefix + seq.ToString("D4");
            }

            // New POs always start at status 1 (open), and CreatedAt is taken from the database
            // clock.
            await using MySqlCommand ins = new(@"
INSERT INTO purchaseorders(PoCode, PoType, PoDate, Status, AccID, StoreID, FiscalYearID, Notes,
                           TotalAmount, TotalDiscount, CreatedBy, CreatedAt)
VALUES(@code, @type, @date, 1, @acc, @store, @fy, @note, @amt, @disc, @u, NOW());
SELECT LAST_INSERT_ID();", conn, tx);
            ins.Parameters.AddWithValue("@code", poCode);
            ins.Parameters.AddWithValue("@type", req.PoType);
            ins.Parameters.AddWithValue("@date", req.PoDate);
            ins.Parameters.AddWithValue("@acc", req.AccID ?? (object)DBNull.Value);
            ins.Parameters.AddWithValue("@store", req.StoreID ?? (object)DBNull.Value);
            ins.Parameters.AddWithValue("@fy", req.FiscalYearID ?? (object)DBNull.Value);
            ins.Parameters.AddWithValue("@note", req.Notes ?? (object)DBNull.Value);
            ins.Parameters.AddWithValue("@amt", totalAmt);
            ins.Parameters.AddWithValue("@disc", totalDisc);
            ins.Parameters.AddWithValue("@u", createdBy);
            await ins.ExecuteNonQueryAsync();
            // poId is read from the command's LastInsertedId after the INSERT has executed.
            poId = ins.LastInsertedId;
        }
        else
        {
            // Editing keeps the stored PoCode, PoType and FiscalYearID. Only the date, account,
            // store, notes and totals change.
            poId = req.PoID;

            // Converted POs are immutable, and the document kind can't flip.
            await using (MySqlCommand stateCmd = new(
                "SELECT Status, PoType, PoCode FROM purchaseorders WHERE PoID=@id", conn, tx))
            {
                stateCmd.Parameters.AddWithValue("@id", poId);
                // The reader lives inside this using block, so it is closed before the UPDATE
                // below runs on the same connection.
                await using MySqlDataReader sr = await stateCmd.ExecuteReaderAsync();
                if (!await sr.ReadAsync()) throw new InvalidOperationException("سند مورد نظر یافت نشد.");
                // A missing row or a changed PoType throws before any write happens.
                if (sr.GetInt32(1) != req.PoType) throw new InvalidOperationException("نوع سند نمی‌تواند تغییر کند.");
                int st = sr.GetInt32(0);
                // Only status 1 passes. Statuses 2 and 3 throw with the PO code in the message,
                // and every other value, including 4, falls to default and throws.
                switch (st)
                {
                    case 2: throw new InvalidOperationException($"سند «{sr.GetString(2)}» تأیید شده و قابل ویرایش نیست.");
                    case 3: throw new InvalidOperationException($"سند «{sr.GetString(2)}» به فاکتور تبدیل شده و قابل ویرایش نیست.");
                    case 1: break;
                    default: throw new InvalidOperationException($"سند «{sr.GetString(2)}» لغو شده و قابل ویرایش نیست.");
                }
            }

            // AND Status=1 — the state check above must still hold at write time.
            await using (MySqlCommand upd = new(@"
UPDATE purchaseorders SET PoDate=@date, AccID=@acc, StoreID=@store, Notes=@note,
                          TotalAmount=@amt, TotalDiscount=@disc
WHERE PoID=@id AND PoType=@type AND Status=1", conn, tx))
            {
                upd.Parameters.AddWithValue("@date", req.PoDate);
                upd.Parameters.AddWithValue("@acc", req.AccID ?? (object)DBNull.Value);
                upd.Parameters.AddWithValue("@store", req.StoreID ?? (object)DBNull.Value);
                upd.Parameters.AddWithValue("@note", req.Notes ?? (object)DBNull.Value);
                upd.Parameters.AddWithValue("@amt", totalAmt);
                upd.Parameters.AddWithValue("@disc", totalDisc);
                upd.Parameters.AddWithValue("@id", poId);
                upd.Parameters.AddWithValue("@type", req.PoType);
                // Zero affected rows means the row no longer matched the id, type and open status
                // at write time. Throwing here leaves the transaction uncommitted, so nothing from
                // this save persists.
                if (await upd.ExecuteNonQueryAsync() == 0)
                    throw new InvalidOperationException("سند مورد نظر یافت نشد یا تغییر کرده و قابل ویرایش نیست.");
            }

            // Old lines are removed and the request lines reinserted, so an edit replaces the
            // whole line set. An empty Lines list leaves the PO with no lines.
            await using MySqlCommand bf = new("DELETE FROM purchaselines WHERE PoID=@id", conn, tx);
            bf.Parameters.Add(new MySqlParameter("@id", poId));
            await bf.ExecuteNonQueryAsync();
        }

        foreach (SavePoLineRequest l in req.Lines)
        {
            // The stored line total is net of that line's own discount, for example 3 × 10 − 5 =
            // 25.
            decimal lTotal = l.Qty * l.UnitCost - l.Discount;
            await using MySqlCommand ins = new(@"
INSERT INTO purchaselines(PoID, ItemUnitID, Qty, UnitCost, Discount, TotalPrice, Notes)
VALUES(@po, @iu, @q, @c, @d, @t, @note)", conn, tx);
            ins.Parameters.AddWithValue("@po", poId);
            ins.Parameters.AddWithValue("@iu", l.ItemUnitID);
            ins.Parameters.AddWithValue("@q", l.Qty);
            ins.Parameters.AddWithValue("@c", l.UnitCost);
            ins.Parameters.AddWithValue("@d", l.Discount);
            ins.Parameters.AddWithValue("@t", lTotal);
            ins.Parameters.AddWithValue("@note", l.Notes ?? (object)DBNull.Value);
            await ins.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
        return poId;
    }

    /// <summary>
    /// Only a type-1 PO in status 1 can move to status 2. A wrong type, a wrong state or an unknown
    /// id affects no row and throws. Within this class, status 2 is set only here, and conversion
    /// requires it.
    /// </summary>
    public async Task ApproveAsync(long poId)
    {
        await using MySqlConnection conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using MySqlCommand cmd = new(
            "UPDATE purchaseorders SET Status=2 WHERE PoID=@id AND PoType=1 AND Status=1", conn);
        cmd.Parameters.AddWithValue("@id", poId);
        if (await cmd.ExecuteNonQueryAsync() == 0)
            throw new InvalidOperationException("امکان تأیید این درخواست خرید وجود ندارد.");
    }

    /// <summary>
    /// Cancelling is allowed only from open or approved. A converted or already cancelled PO, or an
    /// unknown id, affects no row and throws.
    /// </summary>
    public async Task CancelAsync(long poId)
    {
        await using MySqlConnection conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using MySqlCommand cmd = new(
            "UPDATE purchaseorders SET Status=4 WHERE PoID=@id AND Status IN (1,2)", conn);
        cmd.Parameters.AddWithValue("@id", poId);
        if (await cmd.ExecuteNonQueryAsync() == 0)
            throw new InvalidOperationException("امکان لغو این سند وجود ندارد.");
    }

    /// <summary>
    /// Converts an approved PO into a purchase invoice. The invoice is saved
    /// through the SAME core as a manually-typed one, in one DB transaction.
    /// </summary>
    public async Task<long> ConvertToInvoiceAsync(long poId, InvoiceService invoiceSvc, int userId)
    {
        // The PO and its lines are loaded on a separate connection before the transaction starts.
        // A missing PO, or one with no account, throws before anything is written.
        PoDetail po = await GetAsync(poId) ?? throw new InvalidOperationException("سند مورد نظر یافت نشد.");
        if (po.AccID is null) throw new InvalidOperationException("برای فاکتور، طرف حساب الزامی است.");

        await using MySqlConnection conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using MySqlTransaction tx = await conn.BeginTransactionAsync();
        try
        {
            // State re-checked inside the transaction, right before we convert.
            await using (MySqlCommand stateCmd = new(
                "SELECT Status FROM purchaseorders WHERE PoID=@id", conn, tx))
            {
                stateCmd.Parameters.AddWithValue("@id", poId);
                object? st = await stateCmd.ExecuteScalarAsync();
                // A missing row yields null, which is mapped to 0, so it fails the status-2 test
                // with the not-approved error. Status 3 gets its own message.
                int status = st is null or DBNull ? 0 : Convert.ToInt32(st);
                if (status == 3) throw new InvalidOperationException("این سند قبلاً به فاکتور تبدیل شده است.");
                if (status != 2) throw new InvalidOperationException("فقط سند تأیید شده قابل تبدیل است.");
            }

            // A PO without a store becomes 0 here. Every invoice line receives that value, while
            // the invoice header receives null instead of 0.
            int storeId = po.StoreID ?? 0;
            List<InvoiceLineRequest> lines = po.Lines.Select(l => new InvoiceLineRequest(
                l.ItemUnitID, storeId, l.Qty, l.UnitCost, l.Discount, l.Notes, null, null)).ToList();

            // The invoice date is parsed back from the yyyy-MM-dd string that GetAsync produced.
            // The notes carry the PO kind and code, so a type-2 PO coded SPO-0007 gives SPO
            // SPO-0007.
            SaveInvoiceRequest req = new(
                InvoiceType.Purchase, DateTime.Parse(po.PoDate), po.AccID, storeId > 0 ? storeId : null,
                null, null, 1, null, 0m, 0m,
                (po.PoType == 2 ? "SPO" : "PO") + " " + po.PoCode, lines);

            // The invoice core receives this connection and transaction, so its writes commit or
            // roll back together with the PO status change below.
            InvoiceSaveResult result = await invoiceSvc.SavePurchaseInvoiceCoreAsync(conn, tx, req, userId);

            // Guarded by Status=2, so a PO can't be converted twice.
            await using (MySqlCommand cmd = new(
                "UPDATE purchaseorders SET ConvertedInvoiceID=@inv, Status=3 WHERE PoID=@id AND Status=2", conn, tx))
            {
                cmd.Parameters.AddWithValue("@inv", result.InvoiceID);
                cmd.Parameters.AddWithValue("@id", poId);
                // Zero rows means the status changed after the check above. Throwing sends control
                // to the catch, which rolls back the invoice just saved.
                if (await cmd.ExecuteNonQueryAsync() == 0)
                    throw new InvalidOperationException("تبدیل سند به فاکتور با خطا روبرو شد.");
            }

            await tx.CommitAsync();
            return result.InvoiceID;
        }
        catch
        {
            // Any failure, including one from the invoice core, rolls back the whole transaction
            // and rethrows the original exception unchanged.
            await tx.RollbackAsync();
            throw;
        }
    }
}
