/*
 * Records point-of-sale returns against a sale invoice or, where allowed, without one.
 * FindInvoiceAsync resolves a typed code or number to an invoice id. FindInvoiceByIdAsync loads
 * that invoice's header and lines, with the quantity still returnable per line. ReturnAsync checks
 * that the shift is open and belongs to the user, then builds the return lines: either capped and
 * priced from the source invoice, or taken as entered. It totals them, refunds the grand total as
 * one cash leg and spreads each line over the source invoice's batches. It then saves through
 * InvoiceService.SaveSaleReturnAsync and builds the receipt. Each public call opens its own
 * connection, and every private query runs on that connection.
 */
using System.Data.Common;
using System.Globalization;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using TeldaLio.Web.Models.Pos;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// Smart POS sale returns. A return is saved as a sale-return invoice whose
/// payment is a single cash refund leg on the open shift's cash box.
///
/// Return-from-invoice: the cashier picks an original invoice; the requested
/// quantities are limited to what is still returnable per item unit, priced at
/// the original average unit price and discount, and each line is allocated to
/// the original invoice's batches (<see cref="ReadOriginalBatchesAsync"/>).
///
/// Return-without-invoice: allowed only when the POS setting permits it and the
/// user holds the matching permission.
/// </summary>
public sealed class PosReturnService
{
    private readonly MelroliaConnectionFactory _db;
    private readonly InvoiceService _invoices;
    private readonly PermissionService _permissions;

    /// <summary>
    /// Used both as the form key for the without-invoice permission check and as the form name
    /// passed to the invoice save.
    /// </summary>
    private const string FormName = "FrmInvoicePos";

    public PosReturnService(MelroliaConnectionFactory db, InvoiceService invoices,
        PermissionService permissions)
    {
        _db = db;
        _invoices = invoices;
        _permissions = permissions;
    }

    /// <summary>
    /// Find a returnable sale by exact <c>InvoiceCode</c>, falling back to an
    /// exact <c>InvoiceNum</c> when the key is an integer. The first match wins.
    /// </summary>
    public async Task<PosReturnSourceDto> FindInvoiceAsync(string codeOrNumber, int storeId)
    {
        // A null or whitespace-only key becomes empty and is rejected before any connection is
        // opened.
        var key = (codeOrNumber ?? "").Trim();
        if (key.Length == 0)
            throw new InvalidOperationException("کد یا شماره فاکتور را وارد کنید.");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        int? invoiceId = null;
        // The code lookup always runs first. The number lookup runs only if no code matched and
        // the key parses as an integer, so a key like "1024" is first tried as a code and then as
        // InvoiceNum 1024.
        await using (var byCode = conn.CreateCommand(SearchByCodeSql))
        {
            byCode.AddWithValue("@Code", key);
            var v = await byCode.ExecuteScalarAsync();
            if (v is not null and not DBNull) invoiceId = Convert.ToInt32(v);
        }
        if (invoiceId is null && int.TryParse(key, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var num))
        {
            await using var byNum = conn.CreateCommand(SearchByNumSql);
            byNum.AddWithValue("@Num", num);
            var v = await byNum.ExecuteScalarAsync();
            if (v is not null and not DBNull) invoiceId = Convert.ToInt32(v);
        }
        // Both lookups filter out invoices that are voided, final, cash, in status 4 or 5, or that
        // already have a live return. Any of those ends here as "not found".
        if (invoiceId is null)
            throw new InvalidOperationException($"فاکتوری با کد/شماره «{key}» یافت نشد یا قابل مرجع نیست.");

        return await FindInvoiceByIdAsync(conn, invoiceId.Value);
    }

    /// <summary>Load one sale-return source invoice by id.</summary>
    public async Task<PosReturnSourceDto> FindInvoiceByIdAsync(int invoiceId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        return await FindInvoiceByIdAsync(conn, invoiceId);
    }

    /// <summary>Shared source loader for normal selection and return-by-reference resolution.</summary>
    private static async Task<PosReturnSourceDto> FindInvoiceByIdAsync(DbConnection conn, int invoiceId)
    {
        // The header is read inside its own using block so that its reader is disposed before
        // LinesSql runs on the same connection. MySqlConnector allows only one open reader per
        // connection.
        string code;
        DateTime date;
        int? accId;
        string accName;
        int? shiftId;
        await using (var cmd = conn.CreateCommand(SearchByIdSql))
        {
            cmd.AddWithValue("@Id", invoiceId);
            await using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync())
                throw new InvalidOperationException($"فاکتور {invoiceId} یافت نشد.");
            // Unlike the code and number searches, loading by id checks only the void flag and the
            // voucher type. An invoice that already has a return can still be loaded this way.
            if (DbRows.Int(r, "VoucherIsVoid") == 1)
                throw new InvalidOperationException("فاکتور مرجع باطل است.");
            var tid = DbRows.Int(r, "VoucherTypeID");
            if (tid is 4 or 5)
                throw new InvalidOperationException("فقط فاکتور فروش عادی قابل مرجع‌گیری است.");
            code = DbRows.Text(r, "InvoiceCode");
            date = DbRows.DateVal(r, "InvoiceDate");
            accId = r.IsDBNull(r.GetOrdinal("AccountID")) ? null : DbRows.Int(r, "AccountID");
            accName = DbRows.Text(r, "AccountName");
            shiftId = r.IsDBNull(r.GetOrdinal("PosShiftID")) ? null : (int)DbRows.Long(r, "PosShiftID");
        }

        var lines = new List<PosReturnLineDto>();
        await using (var cmd = conn.CreateCommand(LinesSql))
        {
            cmd.AddWithValue("@Id", invoiceId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Returnable is clamped at zero. For example, 5 sold and 2 returned gives 3, while
                // 2 sold and 3 returned gives 0, not -1.
                var sold = DbRows.Decimal(r, "SoldQuantity");
                var ret = DbRows.Decimal(r, "ReturnedQuantity");
                lines.Add(new PosReturnLineDto(
                    DbRows.Int(r, "ItemUnitID"),
                    DbRows.Text(r, "ItemName"),
                    DbRows.Text(r, "UnitName"),
                    sold,
                    ret,
                    Math.Max(0m, sold - ret),
                    DbRows.Decimal(r, "UnitPrice"),
                    DbRows.Decimal(r, "DiscountPerUnit"),
                    DbRows.Int(r, "ItemID")));
            }
        }

        // LinesSql joins only active, non-system items. A sale whose rows are all inactive or
        // system items ends up here with no lines and is refused.
        if (lines.Count == 0)
            throw new InvalidOperationException("فاکتور مرجع ردیف ندارد.");

        // An empty account name is turned into null, so callers can fall back to a default
        // customer name.
        return new PosReturnSourceDto(invoiceId, code, date, accId,
            accName.Length > 0 ? accName : null, shiftId, lines);
    }

    /// <summary>
    /// Perform the return: validate the shift and lines, resolve the cash
    /// refund method, save the sale-return invoice and compose the receipt DTO
    /// (same shape as a sale).
    /// </summary>
    public async Task<PosSaleResultDto> ReturnAsync(PosReturnRequest req, int userId)
    {
        if (req.Lines == null || req.Lines.Count <= 0)
            throw new InvalidOperationException("اقلام مرجع خالی است.");

        // This single timestamp is used both as the return invoice date and as the receipt time.
        var now = DateTime.Now;
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var shift = await RequireShiftAsync(conn, req.ShiftID, userId);
        var settings = await PosCatalogService.ReadSettingsAsync(conn, null);

        // Build the return lines: either from the original invoice or as entered.
        int? parentInvoiceId = null;
        int accId;
        string accountName;
        var lineRequests = new List<PosReturnLineRequest>(req.Lines.Count);

        // With a parent invoice, the request's own UnitPrice and Discount are ignored. Price and
        // discount come from the source invoice's averages.
        if (req.ParentInvoiceID is > 0)
        {
            var source = await FindInvoiceByIdAsync(conn, req.ParentInvoiceID.Value);
            parentInvoiceId = source.InvoiceID;

            // Source lines are merged per item unit. UnitPrice is the quantity-weighted average,
            // and DiscountPerUnit is the summed discount divided by the quantity sold, both
            // rounded to 7 places. For example, 2 sold at 100 and 3 at 110 average to 530 / 5 =
            // 106. Discounts of 20 and 30 over 5 units give 10 per unit. A group with nothing sold
            // gets 0 for both.
            var allowed = source.Lines.GroupBy(x => x.ItemUnitID).ToDictionary(g => g.Key, g => new
            {
                Name = g.First().Name,
                UnitName = g.First().UnitName,
                Sold = g.Sum(x => x.SoldQuantity),
                Returned = g.Sum(x => x.ReturnedQuantity),
                Returnable = g.Sum(x => x.Returnable),
                UnitPrice = g.Sum(x => x.SoldQuantity) <= 0m ? 0m : Math.Round(g.Sum(x => x.SoldQuantity * x.UnitPrice) / g.Sum(x => x.SoldQuantity), 7),
                DiscountPerUnit = g.Sum(x => x.SoldQuantity) <= 0m ? 0m : Math.Round(g.Sum(x => x.Discount) / g.Sum(x => x.SoldQuantity), 7)
            });

            // Request lines are grouped by item unit, so duplicate entries for one unit are summed
            // before the cap check. For example, 2 + 1.5 = 3.5 against 3 returnable is rejected.
            foreach (var g in req.Lines.GroupBy(l => l.ItemUnitID))
            {
                if (!allowed.TryGetValue(g.Key, out var item))
                    throw new InvalidOperationException("یک قلم بازگشت از فاکتور مرجع نیست.");
                if (g.Any(l => l.Quantity <= 0m))
                    throw new InvalidOperationException("مقدار بازگشت باید بزرگتر از صفر باشد.");
                var q = g.Sum(l => l.Quantity);
                // Epsilon tolerates rounding noise only. Up to Returnable + 0.0000001 passes, and
                // anything above it throws with the sold, returned and requested figures.
                if (q > item.Returnable + Epsilon)
                    throw new InvalidOperationException(
                        $"مرجع‌گیری «{item.Name}» بیشتر از مازاد است. مانده: {Fmt(item.Returnable)}، "
                        + $"فروخته: {Fmt(item.Sold)}، قبلاً مرجع: {Fmt(item.Returned)}، درخواست: {Fmt(q)}.");

                // The discount is scaled to the returned quantity. For example, returning 2 units
                // at 10 per unit gives a line discount of 20.
                lineRequests.Add(new PosReturnLineRequest(
                    g.Key, q, item.UnitPrice,
                    Math.Round(q * item.DiscountPerUnit, 7),
                    item.Name, item.UnitName));
            }

            // A source invoice with no account falls back to the walk-in account, and its name
            // falls back to a fixed default.
            accId = source.CustomerAccountID
                ?? await ResolveWalkInAsync(conn);
            accountName = source.CustomerName ?? "مشتری نقدی";
        }
        else
        {
            // The setting is checked before the permission, so a disabled setting rejects the
            // request even for users who hold the permission.
            if (!settings.AllowReturnWithoutInvoice)
                throw new InvalidOperationException(
                    "مرجع‌گیری بدون فاکتور اصلی در تنظیمات ابدا (POS_ALLOW_RETURN_WITHOUT_INVOICE=0) مجاز نیست.");
            if (!await _permissions.HasPermissionAsync(userId, FormName, "ALLOW_WITHOUT_INVOICE"))
                throw new UnauthorizedAccessException("مجوز بازگشت بدون فاکتور ندارید.");

            accId = req.CustomerAccountID is > 0 ? req.CustomerAccountID.Value
                : await ResolveWalkInAsync(conn);
            // The name comes from the account table. A missing account yields an empty string
            // rather than an error.
            accountName = await ScalarTextAsync(conn, AccountNameSql, ("@AccountID", accId));

            // Here lines are taken as entered, without grouping, after checks for a positive
            // quantity, non-negative price and discount, and a discount no larger than the rounded
            // quantity × price.
            foreach (var l in req.Lines)
            {
                if (l.Quantity <= 0m)
                    throw new InvalidOperationException("مقدار بازگشت باید بزرگتر از صفر باشد.");
                if (l.UnitPrice < 0m || l.Discount < 0m)
                    throw new InvalidOperationException("قیمت و تخفیف نمی‌تواند منفی باشد.");
                if (l.Discount > Math.Round(l.Quantity * l.UnitPrice, 7))
                    throw new InvalidOperationException("تخفیف ردیف از مبلغ کل ردیف بیشتر است.");
                lineRequests.Add(l);
            }
        }

        // Totals use the same 7-place rounding as the lines. For example, 2 × 106 = 212 gross
        // minus 20 discount gives a grand total of 192, which must be above zero.
        var gross = Math.Round(lineRequests.Sum(l => l.Quantity * l.UnitPrice), 7);
        var discount = Math.Round(lineRequests.Sum(l => l.Discount), 7);
        var grand = Math.Round(gross - discount, 7);
        if (grand <= 0m)
            throw new InvalidOperationException("مبلغ کل بازگشت باید بزرگتر از صفر باشد.");

        // The whole grand total is refunded in cash, even for a customer account. If no non-system
        // cash method exists, the return is refused.
        var cash = await ResolveCashMethodAsync(conn)
            ?? throw new InvalidOperationException("روش نقدی برای بازپرداخت تعریف نشده است.");

        var legs = new List<InvoiceSettlementLeg>
        {
            // Positive refund amount on the shift's cash box.
            new(cash.Id, shift.CashBoxAccountID, null, grand, decimal.Zero, true,
                cash.Kind, cash.Name, shift.CashBoxAccountID, null, null, null, null)
        };

        // Batches are read only when there is a parent invoice. Without one the map stays empty
        // and every line is saved with null batch inputs.
        var batchByItemUnit = new Dictionary<int, List<OriginalBatch>>();
        if (parentInvoiceId is { } invoiceIdForBatches && invoiceIdForBatches > 0)
            batchByItemUnit = await ReadOriginalBatchesAsync(conn, invoiceIdForBatches);

        var lines = new List<InvoiceLineRequest>(lineRequests.Count);
        foreach (var l in lineRequests)
        {
            List<InvoiceLineBatchInput>? batchInputs = null;
            if (batchByItemUnit.TryGetValue(l.ItemUnitID, out var batches) && batches.Count > 0)
            {
                batchInputs = new List<InvoiceLineBatchInput>();
                var remaining = l.Quantity;
                // Batches are filled greedily in the order BatchesSql returns them. For example, a
                // return of 5 against batches holding 3 and 4 takes 3 and then 2. Any batch left
                // unused is skipped.
                foreach (var b in batches)
                {
                    if (remaining <= Epsilon) break;
                    var qtyFromBatch = Math.Min(remaining, b.Qty);
                    batchInputs.Add(new InvoiceLineBatchInput(
                        b.BatchNo,
                        null,
                        b.ExpiryDate,
                        qtyFromBatch,
                        b.BatchID,
                        true));
                    remaining -= qtyFromBatch;
                }
                // If the original batches hold less than the returned quantity, the remainder is
                // added to the first allocated entry. For example, batches of 2 and 1 against a
                // return of 5 become 4 and 1.
                if (remaining > Epsilon && batchInputs.Count > 0)
                {
                    var last = batchInputs[0];
                    batchInputs[0] = last with { Qty = last.Qty + remaining };
                }
            }

            lines.Add(new InvoiceLineRequest(
                l.ItemUnitID,
                req.StoreID,
                l.Quantity,
                l.UnitPrice,
                l.Discount,
                null,
                batchInputs,
                null));
        }

        // The invoice is typed as a sale return and dated now. It is tied to the shift's cash box
        // and POS context, which carry the single refund leg, and to the parent invoice when there
        // is one.
        var invReq = new SaveInvoiceRequest(
            InvoiceType.SaleReturn,
            now,
            accId,
            req.StoreID,
            null, null, 0,
            shift.CashBoxAccountID,
            0m, 0m,
            req.Notes,
            lines,
            new InvoicePosContext(shift.ShiftID, shift.PosID, 1, null, legs),
            parentInvoiceId);

        var save = await _invoices.SaveSaleReturnAsync(invReq, userId, FormName);

        // Receipt lines are rebuilt from the validated requests, not read back from the saved
        // invoice. Each net amount is quantity × price − discount, rounded to 7 places.
        var savedLines = lineRequests.Select(l => new PosSavedLineDto(
            l.ItemUnitID, l.Name ?? "", l.UnitName ?? "", l.Quantity, l.UnitPrice, l.Discount,
            Math.Round(l.Quantity * l.UnitPrice - l.Discount, 7))).ToList();

        // The balance is read after the save. ScalarIntAsync converts the decimal sum to int, and
        // null becomes 0.
        var newBalance = await ScalarIntAsync(conn, BalanceSql, ("@AccID", accId));
        // The terminal hostname is looked up by store id. It is empty when no terminal is mapped.
        var hostname = await ScalarTextAsync(conn, TerminalSql, ("@StoreG", req.StoreID));

        return new PosSaleResultDto(
            save.InvoiceID, save.InvoiceCode, newBalance.GetValueOrDefault(),
            now, shift.ShiftID, shift.UserName, hostname,
            accountName,
            false,
            gross,
            discount,
            0m,
            0m,
            grand,
            grand,
            0m,
            0m,
            save.RegHeadID,
            save.RegHeadCode,
            savedLines,
            [new PosSavedPaymentDto(cash.Name, grand, 0m, null)],
            $"فاکتور بازگشت ثبت شد ({save.InvoiceCode} — {Fmt(grand)} ریال بازپرداخت)");
    }

    /// <summary>
    /// Read the original invoice's batch allocations, grouped by item unit.
    /// </summary>
    private static async Task<Dictionary<int, List<OriginalBatch>>> ReadOriginalBatchesAsync(
        DbConnection conn, int invoiceId)
    {
        // Rows arrive ordered by detail and then batch row, so each item unit's list keeps that
        // order, which the allocation in ReturnAsync relies on. Rows with zero quantity are
        // excluded by the query.
        var map = new Dictionary<int, List<OriginalBatch>>();

        await using (var cmd = conn.CreateCommand(BatchesSql))
        {
            cmd.AddWithValue("@Id", invoiceId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var itemUnitId = DbRows.Int(r, "ItemUnitID");
                if (!map.TryGetValue(itemUnitId, out var list))
                {
                    list = new List<OriginalBatch>();
                    map[itemUnitId] = list;
                }
                // The expiry date is converted to DateOnly when present. A missing expiry or batch
                // number stays null.
                var expiryDate = DbRows.Date(r, "ExpiryDate");
                list.Add(new OriginalBatch(
                    DbRows.Int(r, "StoreBatchID"),
                    r.IsDBNull(r.GetOrdinal("BatchNo")) ? null : DbRows.Text(r, "BatchNo"),
                    expiryDate.HasValue ? DateOnly.FromDateTime(expiryDate.Value) : null,
                    DbRows.Decimal(r, "Qty")));
            }
        }
        return map;
    }

    /// <summary>Load the shift and require it to be open and owned by the user.</summary>
    private static async Task<ShiftRef> RequireShiftAsync(DbConnection conn, long shiftId, int userId)
    {
        // The shift must exist, have the open status value and have been opened by this user. Each
        // failure throws a distinct message.
        await using var cmd = conn.CreateCommand(ShiftSql);
        cmd.AddWithValue("@Id", shiftId);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync())
            throw new InvalidOperationException("شیفت باز یافت نشد.");
        if (DbRows.Text(r, "Status") != VocabUi.ShiftOpen)
            throw new InvalidOperationException("شیفت بسته است؛ برای بازگشت شیفت را دوباره بگشایید.");
        if (DbRows.Int(r, "OpenedUserID") != userId)
            throw new InvalidOperationException("شیفت متعلق به کاربر دیگری است.");
        return new ShiftRef(
            DbRows.Long(r, "PosShiftID"),
            r.IsDBNull(r.GetOrdinal("PosID")) ? null : DbRows.Int(r, "PosID"),
            DbRows.Int(r, "CashBoxAccountID"),
            DbRows.Text(r, "UserName"));
    }

    /// <summary>
    /// The cash payment method used for the single refund leg, or null when
    /// none is defined.
    /// </summary>
    private static async Task<CashMethod?> ResolveCashMethodAsync(DbConnection conn)
    {
        // The query prefers the default cash method, then the lowest id. No row at all yields
        // null, and the caller turns that into an error.
        await using var cmd = conn.CreateCommand(CashMethodSql);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        return new CashMethod(DbRows.Int(r, "Id"), DbRows.Text(r, "Name"), DbRows.Text(r, "Kind"));
    }

    /// <summary>
    /// The walk-in customer is the account id stored in the POS_WALKIN_ACCOUNT_CODE setting, cast
    /// to an integer. A missing setting throws rather than saving against no account.
    /// </summary>
    private static async Task<int> ResolveWalkInAsync(DbConnection conn)
    {
        await using var cmd = conn.CreateCommand(WalkInSql);
        var v = await cmd.ExecuteScalarAsync();
        if (v is null or DBNull)
            throw new InvalidOperationException(
                "حساب مشتری نقدی پیکربندی نشده است (melrolia_settings.POS_WALKIN_ACCOUNT_CODE).");
        return Convert.ToInt32(v);
    }

    private sealed record OriginalBatch(int BatchID, string? BatchNo, DateOnly? ExpiryDate, decimal Qty);

    /// <summary>
    /// Parameters are bound by name. A null or DBNull scalar becomes null, and any other value is
    /// converted to int.
    /// </summary>
    private static async Task<int?> ScalarIntAsync(DbConnection conn, string sql,
        params (string Name, object? Value)[] ps)
    {
        await using var cmd = conn.CreateCommand(sql);
        foreach (var (name, value) in ps) cmd.AddWithValue(name, value);
        var v = await cmd.ExecuteScalarAsync();
        return v is null or DBNull ? null : Convert.ToInt32(v);
    }

    /// <summary>
    /// A null or DBNull scalar becomes an empty string, so callers never receive null.
    /// </summary>
    private static async Task<string> ScalarTextAsync(DbConnection conn, string sql,
        params (string Name, object? Value)[] ps)
    {
        await using var cmd = conn.CreateCommand(sql);
        foreach (var (name, value) in ps) cmd.AddWithValue(name, value);
        var v = await cmd.ExecuteScalarAsync();
        return v is null or DBNull ? "" : Convert.ToString(v) ?? "";
    }

    private sealed record ShiftRef(long ShiftID, int? PosID, int CashBoxAccountID, string UserName);
    private sealed record CashMethod(int Id, string Name, string Kind);

    /// <summary>
    /// Groups thousands and keeps at most one decimal digit. For example, 1234.56 prints as
    /// "1,234.6" and 3 prints as "3".
    /// </summary>
    private static string Fmt(decimal v) => v.ToString("#,0.#", CultureInfo.InvariantCulture);

    /// <summary>Quantity comparison tolerance.</summary>
    private const decimal Epsilon = 0.0000001m;

    // ---- SQL ------------------------------------------------------------

    // Exact code lookup: live, not a POS draft, and not already the parent
    // of a live return.
    private const string SearchByCodeSql = """
        SELECT h.InvoiceID
        FROM dlVoucherHead h
        WHERE h.InvoiceCode = @Code
          AND h.VoucherTypeID = 2 AND h.VoucherIsVoid = 0
          AND h.IsFinal = 0 AND h.IsCashInvoice = 0
          AND (h.StatusDetailID IS NULL OR h.StatusDetailID NOT IN (4,5))
          AND NOT EXISTS (
                SELECT 1 FROM dlVoucherHead r
                WHERE r.VoucherTypeID = 4 AND r.ParentVoucherID = h.InvoiceID
                  AND r.VoucherIsVoid = 0)
        LIMIT 1;
        """;

    // Same, by number; deterministic pick of the first match.
    private const string SearchByNumSql = """
        SELECT h.InvoiceID
        FROM dlVoucherHead h
        WHERE h.InvoiceNum = @Num
          AND h.VoucherTypeID = 2 AND h.VoucherIsVoid = 0
          AND h.IsFinal = 0 AND h.IsCashInvoice = 0
          AND (h.StatusDetailID IS NULL OR h.StatusDetailID NOT IN (4,5))
          AND NOT EXISTS (
                SELECT 1 FROM dlVoucherHead r
                WHERE r.VoucherTypeID = 4 AND r.ParentVoucherID = h.InvoiceID
                  AND r.VoucherIsVoid = 0)
        ORDER BY h.VoucherID ASC
        LIMIT 1;
        """;

    /// <summary>
    /// No status filters are applied here. Void and type checks are done in C# so that each failure
    /// gets its own message.
    /// </summary>
    private const string SearchByIdSql = """
        SELECT h.InvoiceCode, h.InvoiceDate, h.AccountID, h.VoucherIsVoid,
               h.VoucherTypeID, h.PosShiftID,
               a.Name AS AccountName
        FROM dlVoucherHead h
        LEFT JOIN dlAccount a ON a.AccountID = h.AccountID
        WHERE h.InvoiceID = @Id;
        """;

    /// <summary>
    /// DiscountPerUnit gives each row its share of d.Discount by its quantity among same-unit rows
    /// of the voucher. NULLIF yields null when those quantities sum to zero. ReturnedQuantity sums
    /// QtyOut of live 'Return783' rows for the same item unit whose head points to this voucher or
    /// whose Tag points to this row. A return row with no head counts as not void.
    /// </summary>
    private const string LinesSql = """
        SELECT d.VoucherDetailID AS StockGuardID, d.InvoiceDetailID,
               d.ItemUnitID, it.Name AS ItemName, u.UnitName AS UnitName,
               d.QtyIn AS SoldQuantity, d.UnitPrice,
               d.Discount * (d.QtyIn / NULLIF(
                    (SELECT SUM(sd.QtyIn) FROM dlVoucherDetail sd
                     WHERE sd.VoucherID = d.VoucherID AND sd.ItemUnitID = d.ItemUnitID),0)) AS DiscountPerUnit,
               it.ItemID,
               (SELECT COALESCE(SUM(ret.QtyOut),0)
                FROM dlVoucherDetail ret
                LEFT JOIN dlVoucherHead rh ON rh.InvoiceID = ret.VoucherID
                WHERE ret.CloseStatus = 'Return783'
                  AND ret.ItemUnitID = d.ItemUnitID
                  AND (
                        rh.ParentVoucherID = d.VoucherID
                        OR ret.Tag = d.VoucherDetailID
                      )
                  AND COALESCE(rh.VoucherIsVoid,0) = 0
                ) AS ReturnedQuantity
        FROM dlVoucherDetail d
        JOIN itemunit u ON u.ItemUnitID = d.ItemUnitID
        JOIN item it ON it.ItemID = u.ItemID AND it.IsActive = 1 AND it.IsSys = 0
        WHERE d.VoucherID = @Id
          AND d.ItemUnitID IS NOT NULL
        ORDER BY d.VoucherDetailID;
        """;

    /// <summary>
    /// Only batch allocations with a positive quantity are returned, ordered by sale row and then
    /// allocation id.
    /// </summary>
    private const string BatchesSql = """
        SELECT d.VoucherDetailID AS StockGuardID, d.ItemUnitID,
               ib.InvoiceBatchID, ib.BatchID AS StoreBatchID,
               ib.Qty, ib.VoucherDetailID AS LinkedDetailID, ib.BatchNo, ib.ExpiryDate
        FROM dlVoucherDetail d
        JOIN InvoiceBatch ib ON ib.VoucherDetailID = d.VoucherDetailID
        WHERE d.VoucherID = @Id
          AND ib.Qty > 0
        ORDER BY d.VoucherDetailID, ib.InvoiceBatchID;
    """;

    private const string ShiftSql = """
        SELECT PosShiftID, PosID, Status, OpenedUserID, CashBoxAccountID, UserName
        FROM pos_shifts WHERE PosShiftID = @Id;
        """;

    /// <summary>
    /// Only non-system methods of the cash kind qualify. The default one comes first, then the
    /// lowest id.
    /// </summary>
    private const string CashMethodSql = """
        SELECT ConditionPayID AS Id, ConditionName AS Name, Kind
        FROM ConditionPay
        WHERE Kind = 'نقد' AND IsSys = 0
        ORDER BY IsDefault DESC, ConditionPayID ASC
        LIMIT 1;
        """;

    private const string WalkInSql = """
        SELECT CAST(SettingValue AS SIGNED)
        FROM melrolia_settings WHERE SettingKey = 'POS_WALKIN_ACCOUNT_CODE' LIMIT 1;
        """;

    private const string AccountNameSql = """
        SELECT Name FROM dlAccount WHERE AccountID = @AccountID LIMIT 1;
        """;

    /// <summary>
    /// The balance is debit minus credit over all non-void vouchers for the account. COALESCE gives
    /// 0 when there are no rows.
    /// </summary>
    private const string BalanceSql = """
        SELECT COALESCE(SUM(dd.Debit - dd.Credit), 0) AS Balance
        FROM dlVoucherDetail dd
        JOIN dlVoucherHead hh ON hh.InvoiceID = dd.VoucherID
        WHERE hh.VoucherIsVoid = 0 AND dd.AccountID = @AccID;
        """;

    /// <summary>
    /// The store id is matched against ItemAccounting rows for the 'synStore' table to find the
    /// mapped terminal machine. Only the first match is used.
    /// </summary>
    private const string TerminalSql = """
        SELECT tm.MachineHostname
        FROM ItemAccounting ia
        JOIN terminal_machines tm ON tm.MachineID = ia.ForeignRowID
        WHERE ia.Tablename = 'synStore' AND ia.ForeignRowID = @StoreG
        LIMIT 1;
        """;
}
