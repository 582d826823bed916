/*
 * Handles tuition receipt vouchers: a paged, filtered search, per-day monthly totals, cash account
 * and exchange-rate lookups, single and batch creation, and row snapshot and lock helpers for
 * changes. Each public method opens its own connection from the factory. Creation always runs in
 * this order: validate the request, begin a transaction, apply accounting defaults, insert through
 * the core writer, and commit. After the commit, the stored receipt is reloaded and written to the
 * audit log. SnapshotAsync and LockForChangeAsync take the caller's open transaction and query
 * their rows within it.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services.Settings;

namespace TeldaLio.Web.Services;

/// <summary>
/// سند دریافت شهریه (SCH_RECEIPT).
/// </summary>
public sealed partial class ReceiptVoucherService
{
    /// <summary>
    /// Connection factory; every query in this service gets a fresh connection from it rather than
    /// sharing one.
    /// </summary>
    private readonly MelroliaConnectionFactory db;
    /// <summary>
    /// Receives the audit entries written after a create has committed.
    /// </summary>
    private readonly AuditLogService auditLog;
    private readonly AccountingPostingService posting;

    private const int VoucherShType = 2;
    private const int RegHeadTypeVoucher = 3;
    private const string EntrySource = "SCH_RECEIPT";
    private const string RegTypeSch = "RV";
    /// <summary>
    /// SQL fragment that is true when the fee contract of the row aliased i does not belong to a
    /// closed academic year; a null IsClosed counts as open. It only works inside a query that
    /// defines alias i.
    /// </summary>
    private const string OpenYearSql = "NOT EXISTS (SELECT 1 FROM sch_student_fee_contracts oc JOIN sch_academic_years oy ON oy.AcademicYearID = oc.AcademicYearID\n            WHERE oc.FeeContractID = i.FeeContractID AND COALESCE(oy.IsClosed,0) = 1)";

    public ReceiptVoucherService(MelroliaConnectionFactory db, AuditLogService auditLog, AccountingPostingService postingService)
    {
        this.db = db;
        this.auditLog = auditLog;
        this.posting = postingService;
    }

    // ─────────────────── search ───────────────────
    public Task<ReceiptSearchResult> SearchAsync(
        int? studentId, DateTime? from, DateTime? to, string? q,
        int page = 1, int pageSize = 30, int? userId = null)
        => SearchAsync(new ReceiptSearchFilter(studentId, from, to, q, userId, null, null, null, null, null, null, null), page, pageSize);

    /// <summary>
    /// نسخهٔ فیلترپذیر برای فهرست.
    /// </summary>
    public async Task<ReceiptSearchResult> SearchAsync(ReceiptSearchFilter f, int page = 1, int pageSize = 30)
    {
        // Bad paging input is corrected instead of rejected: page 0 becomes 1, pageSize 200
        // becomes 100, and pageSize 2 becomes 5.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 5, 100);

        await using var conn = db.CreateConnection();
        await conn.OpenAsync();

        // headWhere filters header columns of alias h. extraWhere is spliced straight after a join
        // condition, so it must be empty or begin with its own AND.
        var (headWhere, extraWhere) = BuildWhere(f);
        // With line-level filters, a header matches if one of its own lines matches or if any line
        // of another voucher in the same batch matches. A whole batch therefore shows up together.
        // Headers without a batch can only match through their own lines.
        var headExists = string.IsNullOrEmpty(extraWhere) ? string.Empty
            : $" AND (EXISTS (SELECT 1 FROM ac_shvoucherlines li WHERE li.ShID=h.ShID{extraWhere}) OR EXISTS (SELECT 1 FROM ac_shvouchers h2 JOIN ac_shvoucherlines li ON li.ShID=h2.ShID WHERE h2.BatchID=h.BatchID AND h2.BatchID IS NOT NULL{extraWhere}))";
        // The count query uses the same predicate as the page query, so the total describes the
        // filtered set before LIMIT and OFFSET.
        await using (var cntCmd = conn.CreateCommand(
            "SELECT COUNT(*) FROM " + DbTables.ShVoucher + " h WHERE " + headWhere + headExists))
        {
            // Filter parameters belong to a single command, so they are bound again for the page
            // query.
            AddWP(cntCmd, f);
            var total = Convert.ToInt32(await cntCmd.ExecuteScalarAsync() ?? 0);
            // Sorting by date and then by ShID, both descending, gives a fixed order even when
            // dates tie, so rows do not move between pages. Rows dated before year 1000 are
            // excluded.
            await using var cmd = conn.CreateCommand(
                "SELECT h.ShID, h.SHCode, h.SHDate, h.AmountDC, h.AmountBC, h.CashBoxAccID, h.CreatedBy, (h.SH_IsLocked<>0) AS IsApproved, h.SH_IncomeCenterID " +
                "FROM " + DbTables.ShVoucher + " h WHERE " + headWhere + headExists +
                " AND (YEAR(h.SHDate) >= 1000) ORDER BY h.SHDate DESC, h.ShID DESC LIMIT @limit OFFSET @offset");
            AddWP(cmd, f);
            cmd.Parameters.AddWithValue("@limit", pageSize);
            // Skips the earlier pages; page 3 with pageSize 30 gives offset 60.
            cmd.Parameters.AddWithValue("@offset", (page - 1) * pageSize);

            await using var r = await cmd.ExecuteReaderAsync();
            var items = new List<ReceiptListItem>();
            while (await r.ReadAsync())
                items.Add(ReadListItem(r));
            return new ReceiptSearchResult(items, total, page, pageSize);
        }
    }

    /// <summary>
    /// Groups the month's receipts by day and returns each day's count and AmountDC total, newest
    /// day first.
    /// </summary>
    public async Task<List<ReceiptDaySummary>> MonthlySummaryAsync(int year, int month)
    {
        // The range runs from the first of the month up to, but not including, the first of the
        // next month; month 12 rolls into the next year through AddMonths. An invalid month throws
        // from the DateTime constructor.
        var from = new DateTime(year, month, 1);
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(
            "SELECT SHDate, COUNT(*) AS Cnt, COALESCE(SUM(AmountDC),0) AS Total FROM " + DbTables.ShVoucher +
            " sh WHERE SHType=@t AND ChangeSHType=@cst AND SHDate>=@s AND SHDate<@e AND " + ReceiptScope.Active() +
            " AND (YEAR(SHDate) >= 1000) GROUP BY SHDate ORDER BY SHDate DESC");
        cmd.Parameters.AddWithValue("@t", VoucherShType);
        cmd.Parameters.AddWithValue("@cst", ACVoucherHeadType.SchoolReceipt);
        cmd.Parameters.AddWithValue("@s", from);
        cmd.Parameters.AddWithValue("@e", from.AddMonths(1));
        var list = new List<ReceiptDaySummary>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new ReceiptDaySummary(Convert.ToDateTime(r["SHDate"]).ToString("yyyy-MM-dd"), Convert.ToInt32(r["Cnt"]), Convert.ToDecimal(r["Total"])));
        return list;
    }

    // ─────────────────── lookups ───────────────────
    public async Task<IReadOnlyList<CashAccountLookup>> GetCashAccountsAsync()
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        // No transaction is passed; this is a plain read.
        return await CashAccountCatalog.ListAsync(conn, null);
    }

    /// <summary>
    /// Equal currencies short-circuit to rate 1 with source BASE. Otherwise the newest rate of the
    /// given type dated on or before the day is used, with the highest RateID breaking ties.
    /// Failing that, the currency's DefaultRate is returned tagged DEFAULT. If neither exists, the
    /// result is null.
    /// </summary>
    public async Task<ExchangeRateForReceipt?> GetExchangeRateForDateAsync(int fromCurrencyId, int baseCurrencyId, DateTime date, string rateType = "SPOT")
    {
        if (fromCurrencyId == baseCurrencyId)
            return new ExchangeRateForReceipt(1m, date, "BASE", null);

        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(
            "SELECT Rate, RateDate, Source, RateID FROM ac_exchange_rates " +
            "WHERE FromCurrencyID=@s AND ToCurrencyID=@e AND RateDate<=@d AND RateType=@rt " +
            "ORDER BY RateDate DESC, RateID DESC LIMIT 1");
        cmd.Parameters.AddWithValue("@s", fromCurrencyId);
        cmd.Parameters.AddWithValue("@e", baseCurrencyId);
        // Dropping the time part lets every rate dated that day qualify.
        cmd.Parameters.AddWithValue("@d", date.Date);
        cmd.Parameters.AddWithValue("@rt", rateType);
        await using var r = await cmd.ExecuteReaderAsync();
        if (await r.ReadAsync())
            return new ExchangeRateForReceipt(DbRows.Decimal(r, "Rate"), DbRows.DateVal(r, "RateDate"), DbRows.Text(r, "Source"), DbRows.Long(r, "RateID"));

        // The reader must be closed before another command runs on this connection.
        await r.CloseAsync();
        await using var cmd2 = conn.CreateCommand("SELECT DefaultRate FROM ac_currencies WHERE CurrencyID=@id");
        cmd2.Parameters.AddWithValue("@id", fromCurrencyId);
        var value = await cmd2.ExecuteScalarAsync();
        return value == null || value == DBNull.Value
            ? null
            : new ExchangeRateForReceipt(Convert.ToDecimal(value), date, "DEFAULT", null);
    }

    // ─────────────────── create ───────────────────
    public async Task<ReceiptFull> CreateAsync(CreateReceiptRequest req, int userId, UserAccountingContext? accounting = null)
    {
        // Validation runs before any connection opens, so an invalid request never touches the
        // database.
        Validate(req);
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        int shId;
        try
        {
            // Defaults are resolved inside the transaction, so what they read stays consistent
            // with the insert that follows.
            req = await ApplyAccountingDefaultsAsync(conn, tx, req, userId, accounting, null, null);
            shId = await CreateCoreAsync(conn, tx, req, userId, null);
            await tx.CommitAsync();
        }
        catch
        {
            // An error during rollback is swallowed so the original exception is the one rethrown.
            try { await tx.RollbackAsync(); } catch { }
            throw;
        }

        // Reloaded after commit so the caller gets the stored state; a missing row is reported as
        // an error.
        var receipt = await GetByIdAsync(shId)
            ?? throw new InvalidOperationException("سند دریافت پس از ثبت بارگذاری نشد.");
        // Decimal places for formatting the audit amount; passing null is correct because the
        // transaction has already ended.
        var decimals = await BaseCurrency.DecimalsAsync(conn, null);
        // Audit failures are ignored so a committed receipt is still returned.
        try
        {
            await auditLog.LogAsync("Create", "Receipt", shId.ToString(), receipt.Header.ShCode, null, req, "Info",
                $"دریافت مبلغ {BaseCurrency.Format(receipt.Header.TotalAmountBC, decimals)} از {receipt.Header.StudentName} ({receipt.Header.StudentCode})");
        }
        catch { }
        return receipt;
    }

    /// <summary>
    /// Accepts 1 to 50 requests and validates all of them before any database work. The batch row
    /// and every receipt are written in one transaction, so a single failure rolls back the whole
    /// batch.
    /// </summary>
    public async Task<IReadOnlyList<ReceiptFull>> CreateBatchAsync(IReadOnlyList<CreateReceiptRequest> requests, int userId, UserAccountingContext? accounting = null)
    {
        if (requests.Count == 0)
            throw new InvalidOperationException("هیچ سند دریافتی برای ثبت وجود ندارد.");
        if (requests.Count > 50)
            throw new InvalidOperationException("حداکثر ۵۰ سند دریافت در یک دسته قابل ثبت است.");
        foreach (var request in requests)
            Validate(request);

        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        var createdIds = new List<int>();
        var batchCode = string.Empty;
        var batchId = 0;
        try
        {
            var applied = new List<CreateReceiptRequest>(requests.Count);
            foreach (var request in requests)
                applied.Add(await ApplyAccountingDefaultsAsync(conn, tx, request, userId, accounting, null, null));
            requests = applied;

            // The batch row takes its date, cash box, currency and rate from the first request
            // only.
            var first = requests[0];
            batchCode = await AppSequence.NextMonthlyCodeAsync(conn, tx, "RB", first.ReceiptDate);
            // Each request counts its Amount or, when that is null, the sum of its allocations;
            // Amount 100 plus allocations 40 and 25 gives 165.
            var batchTotal = requests.Sum(r => r.Amount ?? r.Allocations.Sum(a => a.Amount));

            await using var cmdBatch = conn.CreateCommand(
                "INSERT INTO sch_receipt_batches (BatchCode, BatchDate, CashBoxAccID, CurrencyID, ExchangeRate, TotalAmount, Description, CreatedBy, CreatedAt) " +
                "VALUES (@code, @d, @cash, @cur, @rate, @total, @desc, @uid, NOW()); SELECT LAST_INSERT_ID();", tx);
            cmdBatch.Parameters.AddWithValue("@code", batchCode);
            cmdBatch.Parameters.AddWithValue("@d", first.ReceiptDate.Date);
            cmdBatch.Parameters.AddWithValue("@cash", first.CashBoxAccountID);
            cmdBatch.Parameters.AddWithValue("@cur", first.CurrencyID);
            cmdBatch.Parameters.AddWithValue("@rate", first.ExchangeRate);
            cmdBatch.Parameters.AddWithValue("@total", batchTotal);
            cmdBatch.Parameters.AddWithValue("@desc", $"دستهٔ دریافت شامل {requests.Count} سند");
            cmdBatch.Parameters.AddWithValue("@uid", userId);
            // The new batch id links each receipt created below to this batch.
            batchId = Convert.ToInt32(await cmdBatch.ExecuteScalarAsync());

            foreach (var request in requests)
                createdIds.Add(await CreateCoreAsync(conn, tx, request, userId, batchId));
            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }

        // Receipts that cannot be reloaded are skipped, so the result can be shorter than
        // createdIds.
        var results = new List<ReceiptFull>();
        foreach (var id in createdIds)
        {
            var receipt = await GetByIdAsync(id);
            if (receipt is not null)
                results.Add(receipt);
        }

        // Students are listed once each, joined with the Persian comma.
        var students = string.Join("، ", results
            .Select(r => r.Header.StudentName + " (" + r.Header.StudentCode + ")")
            .Distinct());
        // This call is not guarded, so an audit error reaches the caller even though the batch is
        // already committed.
        await auditLog.LogAsync("CreateBatch", "ReceiptBatch", batchId.ToString(), batchCode, null, null, "Info",
            $"ثبت دسته‌ای {results.Count} سند دریافت برای: {students}");
        return results;
    }

    // ─────────────────── snapshot / lock ───────────────────
    private static async Task<ReceiptSnapshot> SnapshotAsync(DbConnection conn, DbTransaction tx, int shId)
    {
        ReceiptSnapshot head;
        await using (var cmd = conn.CreateCommand(
            "SELECT h.ShID, h.SHDate AS ReceiptDate, h.AmountDC, h.CustomerID AS StudentID, h.FollowupCode, h.CreatedBy, h.ChangeSHType, " +
            "COALESCE(h.AmountBC,h.AmountDC) AS AmountBC, h.ExternalReference, h.Description, " +
            "COALESCE(h.ExchangeRate,1) AS ExchangeRate, COALESCE(h.AmountFC,h.AmountDC) AS AmountFC " +
            "FROM " + DbTables.ShVoucher + " h WHERE h.ShID=@id", tx))
        {
            cmd.Parameters.AddWithValue("@id", shId);
            await using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync())
                throw new InvalidOperationException("سند دریافت پیدا نشد.");
            var id = Convert.ToInt32(r["ShID"]);
            var date = Convert.ToDateTime(r["ReceiptDate"]).Date;
            var total = Convert.ToDecimal(r["AmountDC"]);
            var stu = r.IsDBNull(r.GetOrdinal("StudentID")) ? 0 : Convert.ToInt32(r["StudentID"]);
            var followup = Convert.ToString(r["FollowupCode"]) ?? string.Empty;
            int? createdBy = r.IsDBNull(r.GetOrdinal("CreatedBy")) ? null : Convert.ToInt32(r["CreatedBy"]);
            head = new ReceiptSnapshot(
                id, string.Empty, date, total, stu, followup, createdBy,
                Convert.ToInt32(r["ChangeSHType"]),
                Convert.ToDecimal(r["AmountBC"]),
                r.IsDBNull(r.GetOrdinal("ExternalReference")) ? null : Convert.ToString(r["ExternalReference"]),
                r.IsDBNull(r.GetOrdinal("Description")) ? null : Convert.ToString(r["Description"]),
                Convert.ToDecimal(r["ExchangeRate"]),
                Convert.ToDecimal(r["AmountFC"]),
                Array.Empty<ReceiptAllocationRequest>(),
                Array.Empty<ReceiptInvoiceAllocationRequest>(),
                null);
        }

        string name;
        // A missing row or a null name yields an empty string, because Convert.ToString maps null
        // and DBNull to empty.
        await using (var cmd = conn.CreateCommand("SELECT FullName FROM " + DbTables.Customer + " WHERE CustomerID=@sid", tx))
        {
            cmd.Parameters.AddWithValue("@sid", head.StudentID);
            name = Convert.ToString(await cmd.ExecuteScalarAsync()) ?? string.Empty;
        }

        // Installment allocations keep their insertion order through AllocationID.
        var allocs = new List<ReceiptAllocationRequest>();
        await using (var cmd = conn.CreateCommand(
            "SELECT InstallmentID, Amount FROM sch_receipt_allocations WHERE ShID=@id ORDER BY AllocationID", tx))
        {
            cmd.Parameters.AddWithValue("@id", shId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                allocs.Add(new ReceiptAllocationRequest(r.GetInt32(0), r.GetDecimal(1)));
        }

        var invs = new List<ReceiptInvoiceAllocationRequest>();
        await using (var cmd = conn.CreateCommand(
            "SELECT InvoiceID, Amount FROM sch_receipt_invoice_allocations WHERE ShID=@id ORDER BY AllocationID", tx))
        {
            cmd.Parameters.AddWithValue("@id", shId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                invs.Add(new ReceiptInvoiceAllocationRequest(r.GetInt32(0), r.GetDecimal(1)));
        }

        return head with { StudentName = name, Allocations = allocs, InvoiceAllocations = invs };
    }

    /// <summary>
    /// FOR UPDATE holds the voucher row locked until the caller's transaction ends. The method
    /// throws if the row is missing or void, or if a non-blank expected stamp differs from the
    /// current one. The verb is inserted into the void message.
    /// </summary>
    private static async Task<(string Code, string Status, DateTime Date, int? CashBoxId, int? CenterId)> LockForChangeAsync(
        DbConnection conn, DbTransaction tx, int shId, string? expectedStamp, string verb)
    {
        string code;
        string status;
        string stamp;
        DateTime date;
        int? cash;
        int? center;
        await using (var chk = conn.CreateCommand(
            "SELECT SHCode, SH_Status, SHDate AS ReceiptDate, CashBoxAccID, SH_IncomeCenterID, RowVersion " +
            "FROM " + DbTables.ShVoucher + " WHERE ShID=@id FOR UPDATE", tx))
        {
            chk.Parameters.AddWithValue("@id", shId);
            await using var r = await chk.ExecuteReaderAsync();
            if (!await r.ReadAsync())
                throw new InvalidOperationException("سند دریافت پیدا نشد.");
            code = r.GetString(0);
            status = r.GetString(1);
            date = Convert.ToDateTime(r["ReceiptDate"]).Date;
            cash = r.IsDBNull(3) ? null : Convert.ToInt32(r.GetValue(3));
            center = r.IsDBNull(4) ? null : Convert.ToInt32(r.GetValue(4));
            // The stamp combines RowVersion with the status, so a status change also invalidates
            // an old stamp.
            stamp = StampOf(Convert.ToInt32(r["RowVersion"]), status);
        }

        // The void check comes before the stamp check, so a void receipt is reported as void even
        // when the caller's stamp is stale.
        if (status == "VOID")
            throw new InvalidOperationException($"سند دریافت {code} باطل شده و قابل {verb} نیست.");

        // A blank expectedStamp skips the concurrency check entirely; the comparison is ordinal.
        if (!string.IsNullOrWhiteSpace(expectedStamp) && !string.Equals(expectedStamp, stamp, StringComparison.Ordinal))
            throw new ReceiptConcurrencyException("سند دریافت " + code + " در این فاصله توسط کاربر دیگری تغییر کرده است.");

        return (code, status, date, cash, center);
    }
}
