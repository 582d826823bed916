/*
 * Closes fiscal years in the ledger and can undo such a closing. A plan is built first from the
 * year's revenue (type P) and expense (type E) balances and from stored settings: tax, a capped
 * legal reserve and partner distributions. ExecuteClosingAsync then books everything in one
 * transaction, in this order: the tax voucher, the closing voucher that zeroes P and E accounts
 * into retained earnings or accumulated deficit, the reserve and distribution vouchers, and
 * optionally the next year's opening voucher. It then flags the year closed and saves an
 * appropriation record. ReopenFiscalYearAsync deletes those generated vouchers and clears the
 * flag, while GetPreviewAsync runs the same planning without writing anything.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Services.Accounting;
using TeldaLio.Web.Services.Settings;
using MySqlConnector;
using System.Text;

namespace TeldaLio.Web.Services;

public sealed class FiscalYearClosingService
{
    /// <summary>
    /// Supplies connections; each public method opens its own and disposes it in a finally block.
    /// </summary>
    private MelroliaConnectionFactory _db;
    /// <summary>
    /// Used only by reopening, after its transaction has committed.
    /// </summary>
    private AuditLogService _auditLog;
    /// <summary>
    /// Keys looked up in ledger_rules to find account ids. During planning a missing rule counts as
    /// a zero balance, but ResolveRuleAsync throws when a voucher needs the account, which rolls
    /// the closing back.
    /// </summary>
    private const string RuleRetainedEarnings = "CLS_RETAINED_EARNINGS";
    private const string RuleAccumulatedDeficit = "CLS_ACCUMULATED_DEFICIT";
    private const string RuleTaxExpense = "CLS_TAX_EXPENSE";
    private const string RuleTaxLiability = "CLS_TAX_LIABILITY";
    private const string RuleLegalReserve = "CLS_LEGAL_RESERVE";
    /// <summary>
    /// Matched with LIKE as a code prefix: the summed net credit of every account whose code starts
    /// with it is taken as paid-up capital for the legal-reserve cap.
    /// </summary>
    private const string PaidUpCapitalPrefix = "2611";

    public FiscalYearClosingService(MelroliaConnectionFactory db, AuditLogService auditLog)
    {
        this._db = db;
        this._auditLog = auditLog;
    }

    /// <summary>
    /// Rounds to two decimals with halves away from zero, so 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35; the plan's derived amounts pass through it.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    public async Task<IReadOnlyList<FiscalYearClosingSummary>> GetFiscalYearsAsync()
    {
        var conn = this._db.CreateConnection();
        try
        {
            await conn.OpenAsync();
            using MySqlCommand cmd = new MySqlCommand("SELECT FiscalYearID, Name, StartDate, EndDate, IsClosed, CASE WHEN EXISTS (SELECT 1 FROM app_sequences q WHERE q.Prefix = CONCAT('fiscalyear.closed.by.periodclose.', FiscalYearID)) THEN 1 ELSE 0 END AS ClosedByPeriodClose FROM FiscalYear ORDER BY StartDate DESC", conn);
            using var r = await cmd.ExecuteReaderAsync();
            var list = new List<FiscalYearClosingSummary>();
            while (await r.ReadAsync())
                list.Add(new(r.GetInt32(0), r.GetString(1), r.GetDateTime(2), r.GetDateTime(3), r.GetBoolean(4), Convert.ToInt32(r["ClosedByPeriodClose"]) > 0));

            return list;
        }
        finally { await conn.DisposeAsync(); }
    }

    /// <summary>
    /// Runs the closing's planning without a transaction and writes nothing.
    /// </summary>
    public async Task<FiscalYearClosingPreview> GetPreviewAsync(int fiscalYearId, YearEndOptions? options = null)
    {
        var conn = _db.CreateConnection();
        try
        {
            await conn.OpenAsync();
            var fy = await GetFiscalYearAsync(conn, null, fiscalYearId) ?? throw new InvalidOperationException("سال مالی یافت نشد.");
            var opts = options ?? await GetDefaultOptionsAsync(conn, null);
            // The tax voucher does not exist yet, so this read is pre-tax; the preview's NetProfit
            // is therefore before tax, while plan.NetProfitAfterTax carries the taxed figure.
            var lines = await GetPLBalancesAsync(conn, null, fiscalYearId, includeTaxProvision: false);  // pre-tax
            var plan = await BuildPlanAsync(conn, null, fy, lines, opts);
            return BuildPreview(fy, lines, plan, opts);
        }
        finally { await conn.DisposeAsync(); }
    }

    public async Task<YearEndOptions> GetDefaultOptionsAsync(MySqlConnection? existing = null,
        MySqlTransaction? tx = null)
    {
        // A caller-supplied connection is reused with the caller's transaction and left open;
        // otherwise one is created here and disposed in finally.
        bool own = existing == null;
        MySqlConnection conn;
        if (own) { conn = _db.CreateConnection(); await conn.OpenAsync(); }
        else conn = existing!;
        try
        {
            // Missing or unparsable settings fall back to tax off at 15 percent and reserve off at
            // 5 percent.
            var applyTax = await GetSettingBoolAsync(conn, tx, FiscalYearSettingKeys.YearEndApplyTax, false);
            var taxRate = await GetSettingDecimalAsync(conn, tx, FiscalYearSettingKeys.YearEndTaxRate, 15m);
            var applyReserve = await GetSettingBoolAsync(conn, tx, FiscalYearSettingKeys.YearEndApplyLegalReserve, false);
            var reserveRate = await GetSettingDecimalAsync(conn, tx, FiscalYearSettingKeys.YearEndLegalReserveRate, 5m);
            return new YearEndOptions(applyTax, taxRate, applyReserve, reserveRate, null, false);
        }
        finally { if (own) await conn.DisposeAsync(); }
    }

    /// <summary>
    /// Applies a fiscal closing as a single atomic transaction. When the options ask for it,
    /// the same transaction also opens the next fiscal year and books its opening entry,
    /// reusing an already existing next year so no duplicate is created.
    /// </summary>
    public async Task<FiscalYearClosingResult> ExecuteClosingAsync(int fiscalYearId, int userId, FiscalYearClosingRequest request)
    {
        var conn = _db.CreateConnection();
        FiscalYearClosingResult closeRes;
        try
        {
            await conn.OpenAsync();

            // Pre-flight checks run outside the transaction.
            var fy = await GetFiscalYearAsync(conn, null, fiscalYearId)
                     ?? throw new InvalidOperationException("سال مالی یافت نشد.");
            if (fy.IsClosed)
                throw new InvalidOperationException($"{fy.Name} قبلاً بسته شده است.");
            // Closing is allowed only from the day after EndDate: a run on EndDate or earlier
            // throws, and a run on the next day passes. Today is the server's local date.
            if (DateTime.Today <= fy.EndDate.Date)
                throw new InvalidOperationException(
                    $"{fy.Name} تنها در روز پس از پایان سال مالی ({fy.EndDate:yyyy/MM/dd}) قابل بستن است " +
                    $"(روزهای {fy.EndDate.Date.AddDays(1):yyyy/MM/dd} به بعد).");

            // Unapproved documents are counted before the transaction starts, against committed
            // data.
            await EnsureNoDraftEntriesAsync(conn, fiscalYearId, fy.Name);

            {
                // Years must close in order. Any still-open year ending before this one starts
                // blocks the closing, and the earliest such year is named in the error.
                using var earlier = new MySqlCommand(
                    "SELECT Name FROM FiscalYear WHERE EndDate < @start AND IsClosed = 0 ORDER BY StartDate LIMIT 1", conn);
                earlier.Parameters.AddWithValue("@start", fy.StartDate);
                if (await earlier.ExecuteScalarAsync() is string openName)
                    throw new InvalidOperationException($"«{openName}» هنوز بسته نشده است؛ ابتدا سال مالی قبلی را ببندید.");
            }

            // When the request yields no options, stored settings supply them.
            var opts = request.ToOptions() ?? await GetDefaultOptionsAsync(conn, null);

            // پس از موفقیت بستن سال، «ایجاد خودکار سند افتتاحیه سال بعد» در همان تراکنش اجرا می‌شود

            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                // IsClosed is read again inside the transaction with FOR UPDATE. The earlier check
                // held no lock, so two concurrent closings of one year could both pass it; the row
                // lock makes the second wait and then read 1. A missing row reads as 0.
                await using (var recheck = new MySqlCommand(
                    "SELECT IsClosed FROM FiscalYear WHERE FiscalYearID = @fid FOR UPDATE", conn, tx))
                {
                    recheck.Parameters.AddWithValue("@fid", fiscalYearId);
                    if (Convert.ToInt32(await recheck.ExecuteScalarAsync() ?? 0) == 1)
                        throw new InvalidOperationException($"{fy.Name} قبلاً بسته شده است.");
                }

                // Guard: year-end adjustments (fee earnings to release, ...) that the admin turned on
                // must be settled BEFORE the year is closed — otherwise the unreleased amounts would
                // become retained earnings (permanently wrong) and nothing afterwards would release them.
                var (pendingCount, pendingAmount) = await FeeRevenueReleaseService.PendingInPeriodAsync(conn, tx, fy.StartDate, fy.EndDate);
                // A pending count above zero throws, and the rollback below leaves nothing
                // written.
                if (pendingCount > 0)
                    throw new InvalidOperationException(
                        $"پیش از بستن «{fy.Name}» تسویه‌های سال پایان که در تنظیمات مال‌ها فعال کرده‌اید هنوز معلق مانده‌اند ({pendingCount} قلم به مبلغ جمع {pendingAmount:N0} ـ ریال). در صفحه بستن سال مالی روی «اجرا / تایید» هر کدام برای سال منتهی به {fy.EndDate:yyyy/MM/dd} کلیک کنید، سپس دوباره سال را ببندید.");

                // پاک‌سازی اسناد پایان سال از اجرای قبلی (در صورت وجود)
                await DeleteYearEndEntriesAsync(conn, tx, fiscalYearId);

                // This read runs after the earlier run's vouchers are deleted and excludes the tax
                // voucher, so the plan's tax base is the year's result before any provision.
                var pl = await GetPLBalancesAsync(conn, tx, fiscalYearId, includeTaxProvision: false);
                var plan = await BuildPlanAsync(conn, tx, fy, pl, opts);
                int? taxId = null;

                // The tax voucher must be posted before balances are re-read with
                // includeTaxProvision true, so that the closing voucher built from that read also
                // zeroes the tax expense account.
                if (plan.TaxAmount > 0)
                    taxId = await CreateTaxEntryAsync(conn, tx, fy, plan, userId);

                // خلاصه حساب‌ها پس از مالیات (معیار توازن تعهدات)
                pl = await GetPLBalancesAsync(conn, tx, fiscalYearId, includeTaxProvision: true);
                // Unlike in GetPreviewAsync, this preview is after tax, and its lines become the
                // closing voucher.
                var preview = BuildPreview(fy, pl, plan, opts);

                // With no P or E activity, no closing voucher is written and closingId stays 0,
                // which SaveAppropriationAsync stores as NULL.
                int closingId = pl.Count > 0
                    ? await CreateClosingJournalAsync(conn, tx, fy, preview, userId, request.Notes)
                    : 0;

                // The closing voucher's net must match the plan's after-tax profit within 0.02.
                // For example, 400 before tax at 15 percent gives 340 in the plan. The re-read
                // shows 340 only if the tax expense account is a P or E account; otherwise it
                // stays at 400 and the whole transaction rolls back.
                if (Math.Abs(preview.NetProfit - plan.NetProfitAfterTax) > 0.02m)
                    throw new InvalidOperationException($"صورت‌حساب بستن ({preview.NetProfit:N0}) با خلاصه پس از مالیات ({plan.NetProfitAfterTax:N0}) هم‌خوان نیست.");

                int? reserveId = null;
                // The reserve and distribution vouchers debit retained earnings, which the closing
                // voucher has just credited; all of them commit or roll back together.
                if (plan.LegalReserveAmount > 0)
                    reserveId = await CreateReserveEntryAsync(conn, tx, fy, plan, userId);

                int? distId = null;
                // Nothing is booked when the list is empty or when its total is zero.
                if (plan.Distributions.Count > 0 && plan.DistributedTotal > 0)
                    distId = await CreateDistributionEntryAsync(conn, tx, fy, plan, userId);

                int? openingId = null;
                string? openingNote = null;
                // The opening voucher is built last on the same transaction, so the balances it
                // reads include the vouchers inserted above.
                if (opts.GenerateOpeningEntry)
                    (openingId, openingNote) = await CreateOpeningEntryAsync(conn, tx, fy, userId);

                // The closed flag is set only after every voucher succeeded, and it becomes
                // visible only at commit.
                await using (var sync = new MySqlCommand(
                    "UPDATE FiscalYear SET IsClosed = 1 WHERE FiscalYearID = @id", conn, tx))
                { sync.Parameters.AddWithValue("@id", fiscalYearId); await sync.ExecuteNonQueryAsync(); }

                // Stores the plan figures together with the ids of each voucher written, for
                // reporting and for later deletion.
                await SaveAppropriationAsync(conn, tx, fy, plan, userId, request.Notes,
                    taxId, closingId, reserveId, distId, openingId);

                await tx.CommitAsync();

                // Built only after a successful commit.
                closeRes = new FiscalYearClosingResult(
                    closingId, preview.TotalRevenue, preview.TotalExpense, preview.NetProfit,
                    preview.IsProfit, BuildResultMessage(fy, plan, preview, openingNote),
                    taxId, reserveId, distId, openingId, plan);
            }
            catch (Exception ex)
            {
                // Rolls back, then rethrows through ExceptionDispatchInfo to keep the original
                // stack trace. The null! assignment only satisfies definite assignment, because
                // the compiler cannot see that Throw never returns.
                await tx.RollbackAsync();
                closeRes = null!;
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
            }
        }
        finally { await conn.DisposeAsync(); }

        // Reached only when the commit succeeded.
        return closeRes;
    }

    /// <summary>
    /// The profit or loss word is chosen by the sign of NetProfit and the amount is shown as an
    /// absolute value. The tax, reserve, distribution and opening parts are appended only when they
    /// are non-zero or present.
    /// </summary>
    private static string BuildResultMessage(FiscalYearClosingService.FiscalYearRaw fy, YearEndPlan plan, FiscalYearClosingPreview p, string? openingNote)
    {
        var verb = p.NetProfit >= 0 ? "سود" : "زیاندهی";
        var msg = $"{fy.Name} با موفقیت بسته شد. درآمد: {p.TotalRevenue:N0} ـ هزینه: {p.TotalExpense:N0} ـ {verb}: {Math.Abs(p.NetProfit):N0}";
        if (plan.TaxAmount > 0) msg += $" ـ مالیات {plan.TaxAmount:N0}";
        if (plan.LegalReserveAmount > 0) msg += $" ـ ذخیره قانونی {plan.LegalReserveAmount:N0}";
        if (plan.DistributedTotal > 0) msg += $" ـ تقسیم بین {plan.Distributions.Count} نفر {plan.DistributedTotal:N0}";
        if (!string.IsNullOrEmpty(openingNote)) msg += " " + openingNote;
        return msg;
    }

    public async Task ReopenFiscalYearAsync(int fiscalYearId, string? reason = null, int userId = 0)
    {
        // A reason of at least three characters after trimming is required, and this is checked
        // before any database work.
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 3)
            throw new InvalidOperationException("برای بازگشایی سال مالی ثبت دلیل بازگشایی الزامی است.");

        var conn = _db.CreateConnection();
        try
        {
            await conn.OpenAsync();
            var fy = await GetFiscalYearAsync(conn, null, fiscalYearId)
                     ?? throw new InvalidOperationException("سال مالی یافت نشد.");
            // Only a closed year can be reopened.
            if (!fy.IsClosed)
                throw new InvalidOperationException($"{fy.Name} بسته نیست.");

            // Guard: no posting document may be dated after the year's end.
            using (var later = new MySqlCommand(LedgerDocTypes.PostingLaterSql, conn))
            {
                // The query takes only the year's end date and returns a document code when a
                // posting document is dated after it. Any returned string blocks reopening; no row
                // lets it proceed.
                later.Parameters.AddWithValue("@end", fy.EndDate);
                if (await later.ExecuteScalarAsync() is string laterCode)
                    throw new InvalidOperationException($"سند {laterCode} با تاریخی بعد از پایان سال ثبت شده است؛ سال مالی قابل بازگشایی نیست.");
            }

            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                // Deletes this year's generated vouchers, the next year's opening voucher (found
                // by its SourceDocID) and the appropriation rows, then clears the flag; all of
                // this commits together.
                await DeleteYearEndEntriesAsync(conn, tx, fiscalYearId);
                await using var cmd = new MySqlCommand(
                    "UPDATE FiscalYear SET IsClosed = 0 WHERE FiscalYearID = @id", conn, tx);
                cmd.Parameters.AddWithValue("@id", fiscalYearId);
                await cmd.ExecuteNonQueryAsync();
                await tx.CommitAsync();
            }
            catch { await tx.RollbackAsync(); throw; }

            // The audit entry is written after the commit, so if logging throws, the year stays
            // reopened while the exception still reaches the caller.
            await _auditLog.LogAsync(AuditEvent.Create, "CloseYear", fiscalYearId.ToString(), fy.Name, null, null, AuditResults.Success,
                $"بازگشایی سال مالی {fy.Name} به دلیل: {reason.Trim()}");
        }
        finally { await conn.DisposeAsync(); }
    }

    /// <summary>
    /// Finds or creates the year that follows the latest one by EndDate, independently of any
    /// closing.
    /// </summary>
    public async Task<FiscalYearClosingSummary> OpenNextFiscalYearAsync()
    {
        var conn = this._db.CreateConnection();
        try
        {
            await conn.OpenAsync();
            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                FiscalYearRaw last;
                await using (var cmd = new MySqlCommand(
                    "SELECT FiscalYearID, Name, StartDate, EndDate, IsClosed FROM FiscalYear ORDER BY EndDate DESC LIMIT 1",
                    conn, tx))
                {
                    await using var r = await cmd.ExecuteReaderAsync();
                    // An empty FiscalYear table throws before anything is created.
                    if (!await r.ReadAsync())
                        throw new InvalidOperationException("سال مالی بعدی ایجاد شد اما هیچ سال مالی در سیستم یافت نشد.");
                    last = new FiscalYearRaw(r.GetInt32(0), r.GetString(1), r.GetDateTime(2), r.GetDateTime(3),
                        Convert.ToInt32(r["IsClosed"]) == 1);
                }
                // Refuses when the latest year's StartDate is after today, so this path never adds
                // a year after one that has not yet begun.
                if (last.StartDate.Date > DateTime.Today)
                    throw new InvalidOperationException($"راه‌اندازی خودکار سال مالی بعدی پس از بستن «{last.Name}» موفق نشد: آغاز سال جدید ({last.StartDate:yyyy/MM/dd}) در آینده است.");

                // Returns an existing year that already starts the day after the latest one
                // instead of inserting another; ClosedByPeriodClose is reported as false.
                var next = await EnsureNextFiscalYearAsync(conn, tx, last);
                await tx.CommitAsync();
                return new(next.FiscalYearID, next.Name, next.StartDate, next.EndDate, next.IsClosed, false);
            }
            catch { await tx.RollbackAsync(); throw; }
        }
        finally { await conn.DisposeAsync(); }
    }

    /// <summary>
    /// Derives tax, reserve, distributable amount and distributions from the given lines and from
    /// ledger balances. It writes nothing and runs with or without a transaction.
    /// </summary>
    private static async Task<YearEndPlan> BuildPlanAsync(MySqlConnection conn, MySqlTransaction? tx,
        FiscalYearRaw fy, List<ClosingLine> preTaxLines, YearEndOptions opts)
    {
        var warnings = new List<string>();
        // Balances are read with RegDate strictly before the day after EndDate, so entries on the
        // last day are included whatever their time.
        var asOfEx = fy.EndDate.Date.AddDays(1);

        // A line's DrAmount and CrAmount are the closing amounts, opposite to its balance.
        // Revenue's net credit is therefore DrAmount - CrAmount, and expense's net debit is
        // CrAmount - DrAmount. For example, revenue with netDebit -1000 and expense with netDebit
        // 600 give 1000 - 600 = 400 before tax.
        decimal revenueCr = preTaxLines.Where(l => l.AccountType == "P").Sum(l => l.DrAmount - l.CrAmount);
        decimal expenseDr = preTaxLines.Where(l => l.AccountType == "E").Sum(l => l.CrAmount - l.DrAmount);
        decimal beforeTax = R(revenueCr - expenseDr);

        // A negative rate is clamped to 0 and a rate above 100 throws. Tax applies only to a
        // positive result: 400 at 15 percent gives 60 and leaves 340 after tax, while a loss or
        // break-even gives 0 tax and a warning.
        decimal taxRate = opts.ApplyTax ? Math.Max(0, opts.TaxRate) : 0;
        if (taxRate > 100) throw new InvalidOperationException("نرخ مالیات نمی‌تواند بیشتر از ۱۰۰٪ باشد.");
        decimal taxAmount = opts.ApplyTax && beforeTax > 0 ? R(beforeTax * taxRate / 100) : 0;
        if (opts.ApplyTax && beforeTax <= 0)
            warnings.Add("در سال مورد نظر زیان/سربه‌سر بوده است؛ مالیاتی محاسبه نشد.");

        decimal afterTax = R(beforeTax - taxAmount);

        decimal reserveRate = opts.ApplyLegalReserve ? Math.Max(0, opts.LegalReserveRate) : 0;
        if (reserveRate > 100) throw new InvalidOperationException("نرخ ذخیره قانونی نمی‌تواند بیشتر از ۱۰۰٪ باشد.");
        // The cap percent defaults to 50. Paid-up capital and the existing reserve are credit
        // balances as of year end, excluding opening-type vouchers.
        decimal capPercent = await GetSettingDecimalAsync(conn, tx, FiscalYearSettingKeys.LegalReserveCapPercent, 50m);
        decimal paidUpCapital = await GetCreditBalanceByPrefixAsync(conn, tx, PaidUpCapitalPrefix, asOfEx);
        var legalReserveAccId = await TryResolveRuleAsync(conn, tx, RuleLegalReserve);
        decimal existingReserve = legalReserveAccId == null ? 0 : await GetCreditBalanceByAccountAsync(conn, tx, legalReserveAccId.Value, asOfEx);

        decimal reserveAmount = 0;
        decimal? capRemaining = null;
        // For example, 340 after tax at 5 percent gives 17. With capital 1,000,000 and a 50
        // percent cap the ceiling is 500,000; an existing reserve of 499,990 leaves 10, so 17 is
        // cut to 10 with a warning. If capital or the cap percent is not positive, the uncapped
        // amount stays and a warning is added.
        if (opts.ApplyLegalReserve && afterTax > 0 && reserveRate > 0)
        {
            reserveAmount = R(afterTax * reserveRate / 100);
            if (paidUpCapital > 0 && capPercent > 0)
            {
                decimal cap = R(paidUpCapital * capPercent / 100);
                capRemaining = Math.Max(0, R(cap - existingReserve));
                if (reserveAmount > capRemaining.Value)
                {
                    warnings.Add($"حداکثر قابل ذخیره‌سازی در این سال ({capRemaining.Value:N0} ـ ریال) است؛ رقم محاسبه‌شده، محدود به این سقف شد. (سقف = {capPercent:N0}٪ × سرمایه {paidUpCapital:N0} ـ ریال)");
                    reserveAmount = capRemaining.Value;
                }
            }
            else warnings.Add("سرمایه واریزشده (حساب 2611) صفر است؛ ذخیره قانونی محاسبه نشد.");
        }
        else if (opts.ApplyLegalReserve && afterTax <= 0)
            warnings.Add("سود خالص مشمول مالیات منفی بوده و ذخیره قانونی محاسبه نشد.");

        // The deficit account's net credit is negative while it carries a debit balance, so adding
        // it to retained earnings nets the two.
        decimal retainedNow, deficitAbs;
        var retainedAccId = await TryResolveRuleAsync(conn, tx, RuleRetainedEarnings);
        var deficitAccId = await TryResolveRuleAsync(conn, tx, RuleAccumulatedDeficit);
        retainedNow = retainedAccId == null ? 0 : await GetCreditBalanceByAccountAsync(conn, tx, retainedAccId.Value, asOfEx);
        deficitAbs = deficitAccId == null ? 0 : await GetCreditBalanceByAccountAsync(conn, tx, deficitAccId.Value, asOfEx);
        decimal accumulatedResult = R(retainedNow + deficitAbs);
        // The appropriable amount never goes below zero. For example, retained 100, deficit -500,
        // after-tax 340 and reserve 17 give -77, which is clamped to 0.
        decimal retainedAfter = Math.Max(0, R(accumulatedResult + afterTax - reserveAmount));
        // Warns when a debit deficit exists yet a positive amount is still appropriable.
        if (deficitAbs < 0 && retainedAfter > 0)
            warnings.Add($"زیاندهی تجمعی {Math.Abs(deficitAbs):N0} ـ ریال سر به سر کرده و مبلغی قابل اختصاص است.");

        // Distribution is measured against retainedAfter, which includes earlier retained
        // earnings, not only this year's profit.
        var dist = await BuildDistributionAsync(conn, tx, opts, retainedAfter, warnings);
        decimal distTotal = R(dist.Sum(d => d.Amount));
        // The distribution total may exceed the appropriable amount by at most 0.01.
        if (distTotal > retainedAfter + 0.01m)
            throw new InvalidOperationException($"مجموع تقسیم ({distTotal:N0}) بیشتر از مبلغ قابل اختصاص ({retainedAfter:N0}) است.");

        // The last argument is what remains in retained earnings after distribution.
        return new YearEndPlan(
            beforeTax, taxRate, taxAmount, afterTax,
            reserveRate, reserveAmount, capRemaining,
            paidUpCapital, existingReserve,
            accumulatedResult, retainedAfter, dist, distTotal,
            R(retainedAfter - distTotal), warnings);
    }

    private static async Task<List<PartnerShareLine>> BuildDistributionAsync(MySqlConnection conn, MySqlTransaction? tx,
        YearEndOptions opts, decimal distributable, List<string> warnings)
    {
        var inputs = opts.Distributions;
        // With no requested distributions, an empty list returns without a warning.
        if (inputs == null || inputs.Count == 0) return new();

        // When requests exist but nothing is appropriable, a warning is added and no shares are
        // produced.
        if (distributable <= 0)
        {
            warnings.Add("مانده قابل تقسیمی برای این سال وجود ندارد؛ تقسیم سود انجام نشد.");
            return new();
        }

        // Partners are loaded once; an input naming an unknown PartnerID throws.
        var partners = await GetPartnersAsync(conn, tx);
        var result = new List<PartnerShareLine>();
        foreach (var input in inputs)
        {
            if (!partners.TryGetValue(input.PartnerID, out var p))
                throw new InvalidOperationException($"شریک با شناسه {input.PartnerID} یافت نشد.");
            // An input percent overrides the partner's stored share, and an input amount overrides
            // the computed one; only computed amounts are rounded. Zero amounts are dropped and
            // negative ones throw.
            decimal pct = input.SharePercent ?? p.Share;
            decimal amt = input.Amount ?? R(distributable * pct / 100);
            if (amt < 0) throw new InvalidOperationException($"مبلغ تقسیم {p.Name} معتبر نیست.");
            if (amt == 0)
            {
                continue;
            }
            result.Add(new(input.PartnerID, p.Name, pct, amt, p.AccountID));
        }

        // The rounding residue is fixed only when every amount was computed and the kept
        // percentages sum to 100. For example, shares of 33.33, 33.33 and 33.34 of 100.01 give
        // 33.33, 33.33 and 33.34, which sum to 100.00. The 0.01 difference goes to the largest
        // line, making it 33.35.
        if (result.Count > 0 && inputs.All(i => i.Amount == null))
        {
            var pctSum = result.Sum(l => l.SharePercent);
            if (Math.Abs(pctSum - 100m) < 0.0001m)
            {
                var diff = R(distributable - result.Sum(l => l.Amount));
                // Only residues smaller than 1 are absorbed; larger gaps leave the amounts
                // unchanged.
                if (diff != 0 && Math.Abs(diff) < 1)
                {
                    // The largest amount is picked, and among equal amounts the first in input
                    // order, because OrderByDescending is stable.
                    int idx = result.IndexOf(result.OrderByDescending(l => l.Amount).First());
                    result[idx] = result[idx] with { Amount = R(result[idx].Amount + diff) };
                }
            }
            else warnings.Add($"مجموع درصدها {pctSum:N0}٪ است، نه ۱۰۰٪. جزء اختلاف تقسیم نشد.");
        }
        return result;
    }

    /// <summary>
    /// Maps PartnerID to name, stored share percent and account; if an id appears twice, the later
    /// row wins.
    /// </summary>
    private static async Task<Dictionary<int, PartnerRow>> GetPartnersAsync(MySqlConnection conn, MySqlTransaction? tx)
    {
        await using var cmd = new MySqlCommand("SELECT PartnerID, Name, Share, AccountID FROM partners", conn, tx);
        await using var r = await cmd.ExecuteReaderAsync();
        var map = new Dictionary<int, PartnerRow>();
        while (await r.ReadAsync())
            map[r.GetInt32(0)] = new(r.GetString(1), r.GetDecimal(2), r.IsDBNull(3) ? null : r.GetInt32(3));
        return map;
    }

    /// <summary>
    /// Debits tax expense and credits tax liability with the plan's TaxAmount, dated at year end.
    /// Its doc type is the one the pre-tax balance read leaves out.
    /// </summary>
    private static async Task<int> CreateTaxEntryAsync(MySqlConnection conn, MySqlTransaction tx,
        FiscalYearRaw fy, YearEndPlan plan, int userId)
    {
        int currId = await GetBaseCurrencyIdAsync(conn, tx);
        // Both rules must resolve, or the throw rolls back the whole closing.
        int expenseAcc = await ResolveRuleAsync(conn, tx, RuleTaxExpense, "حساب هزینه مالیات");
        int liabilityAcc = await ResolveRuleAsync(conn, tx, RuleTaxLiability, "حساب بدهی مالیات");

        int headId = await CreateHeadAsync(conn, tx, fy, userId, LedgerDocTypes.YearEndTax,
            "MHD", $"مبلغ مالیات بر سال مالی {fy.Name} با نرخ {plan.TaxRate:N0}٪ محاسبه و شناسایی شد. مبنای محاسبه: {plan.NetProfitBeforeTax:N0}");
        await InsertLineAsync(conn, tx, headId, expenseAcc, plan.TaxAmount, 0, 1, "درآمد مالیاتی محاسبه‌شده", currId);
        await InsertLineAsync(conn, tx, headId, liabilityAcc, 0, plan.TaxAmount, 2, "حساب بدهی مالیات", currId);
        return headId;
    }

    /// <summary>
    /// Moves the reserve amount out of retained earnings (debit) into the legal reserve account
    /// (credit), dated at year end.
    /// </summary>
    private static async Task<int> CreateReserveEntryAsync(MySqlConnection conn, MySqlTransaction tx,
        FiscalYearRaw fy, YearEndPlan plan, int userId)
    {
        int currId = await GetBaseCurrencyIdAsync(conn, tx);
        int retained = await ResolveRuleAsync(conn, tx, RuleRetainedEarnings, "حساب سود انباشته");
        int reserve = await ResolveRuleAsync(conn, tx, RuleLegalReserve, "حساب ذخیره قانونی");
        int headId = await CreateHeadAsync(conn, tx, fy, userId, LedgerDocTypes.YearEndReserve,
            "MHD", $"{plan.LegalReserveRate:N0}٪ از سود خالص ({plan.NetProfitAfterTax:N0} ـ ریال) به عنوان ذخیره قانونی و مطابق قانون تجارت و اساسنامه منظور شد: {fy.Name}.");
        await InsertLineAsync(conn, tx, headId, retained, plan.LegalReserveAmount, 0, 1, "کسر ذخیره قانونی از سود انباشته", currId);
        await InsertLineAsync(conn, tx, headId, reserve, 0, plan.LegalReserveAmount, 2, "تخصیص از سود انباشته به ذخیره قانونی", currId);
        return headId;
    }

    /// <summary>
    /// Debits retained earnings once for DistributedTotal, then credits each partner on lines
    /// numbered from 2. DistributedTotal is the rounded sum of the plan's line amounts.
    /// </summary>
    private static async Task<int> CreateDistributionEntryAsync(MySqlConnection conn, MySqlTransaction tx,
        FiscalYearRaw fy, YearEndPlan plan, int userId)
    {
        int currId = await GetBaseCurrencyIdAsync(conn, tx);
        int retained = await ResolveRuleAsync(conn, tx, RuleRetainedEarnings, "حساب سود انباشته");
        int headId = await CreateHeadAsync(conn, tx, fy, userId, LedgerDocTypes.YearEndDividend,
            "DIV", $"تقسیم سود {fy.Name} بین {plan.Distributions.Count} شریک؛ مجموع {plan.DistributedTotal:N0}");
        await InsertLineAsync(conn, tx, headId, retained, plan.DistributedTotal, 0, 1, "برداشت از سود انباشته بابت تقسیم سود", currId);

        int no = 2;
        foreach (var d in plan.Distributions)
        {
            // A partner without an account gets one through PartnersService on the same connection
            // and transaction.
            int accId = d.AccountID ?? await PartnersService.EnsureAccountAsync(conn, tx, d.PartnerID, d.PartnerName);
            await InsertLineAsync(conn, tx, headId, accId, 0, d.Amount, no++, $"سهم {d.PartnerName} از تقسیم سود ({d.SharePercent:N0}٪)", currId);
        }
        return headId;
    }

    /// <summary>
    /// Creates the calendar year right after <paramref name="fy"/> (its EndDate+1 day) and books
    /// the carried-forward opening of the real ledger balance sheet — "ایجاد خودکار سند افتتاحیه
    /// سال بعد".
    /// </summary>
    /// <returns>The opening voucher's id (or null when skipped) and a user-facing note.</returns>
    private static async Task<(int? Id, string Note)> CreateOpeningEntryAsync(MySqlConnection conn, MySqlTransaction tx,
        FiscalYearRaw fy, int userId)
    {
        int currId = await GetBaseCurrencyIdAsync(conn, tx);
        // A year already starting the day after EndDate is reused. If that year is closed, nothing
        // is booked and only a note is returned.
        var next = await EnsureNextFiscalYearAsync(conn, tx, fy);
        if (next.IsClosed)
            return (null, "سال مالی «" + next.Name + "» بسته است؛ سند افتتاحیه ثبت نشد.");

        // Balances are taken as of EndDate. A positive NetDebit becomes a debit line and a
        // negative one a credit line.
        var balances = await CarryForwardBalances.GetAsync(conn, tx, fy.EndDate);
        var rows = balances.Select(x => (x.AccountID, x.AccountCode, x.NetDebit)).ToList();
        if (rows.Count == 0)
            return (null, "مانده‌ای برای انتقال به سال بعد وجود نداشت؛ سند افتتاحیه ثبت نشد.");

        // For example, debits of 1,500 against credits of 1,500.01 pass, but 1,500.02 throws and
        // rolls back the whole closing.
        decimal totalDr = R(rows.Where(x => x.NetDebit > 0).Sum(x => x.NetDebit));
        decimal totalCr = R(rows.Where(x => x.NetDebit < 0).Sum(x => -x.NetDebit));
        if (Math.Abs(totalDr - totalCr) > 0.01m)
            throw new InvalidOperationException(
                $"سند افتتاحیه تراز نیست: جمع بدهکار {totalDr:N0} و جمع بستانکار {totalCr:N0}." +
                " مانده‌های ترازنامه را بررسی کنید.");

        // The header is dated at the next year's StartDate and belongs to that year. Its
        // SourceDocID holds the closed year's id, which is how DeleteYearEndEntriesAsync finds it.
        int headId = await CreateHeadAsync(conn, tx, next, userId, LedgerDocTypes.YearEndOpening,
            "OPN", $"سند افتتاحیه {next.Name} (انتقال مانده‌ها از {fy.Name})",
            next.StartDate, fy.FiscalYearID);

        int lineNo = 1;
        foreach (var row in rows)
            await InsertLineAsync(conn, tx, headId, row.AccountID,
                row.NetDebit > 0 ? row.NetDebit : 0,
                row.NetDebit < 0 ? -row.NetDebit : 0,
                lineNo++, "انتقال مانده از سال قبل", currId);

        // The reported amount is the debit total, which equals the credit total within 0.01 after
        // the check above.
        return (headId, $"سند افتتاحیه {next.Name} با {rows.Count} ردیف به مبلغ {totalDr:N0}");
    }

    private static async Task<FiscalYearRaw> EnsureNextFiscalYearAsync(MySqlConnection conn, MySqlTransaction? tx,
        FiscalYearRaw fy)
    {
        // The next year is matched only by a StartDate exactly one day after fy ends; an existing
        // match is returned whatever its length.
        var start = fy.EndDate.Date.AddDays(1);

        await using var find = new MySqlCommand(
            "SELECT FiscalYearID, Name, StartDate, EndDate, IsClosed FROM FiscalYear WHERE StartDate = @start LIMIT 1",
            conn, tx);
        find.Parameters.AddWithValue("@start", start);
        await using var r = await find.ExecuteReaderAsync();
        if (await r.ReadAsync())
            return new FiscalYearRaw(r.GetInt32(0), r.GetString(1), r.GetDateTime(2), r.GetDateTime(3), r.GetBoolean(4));

        // A new year runs from that start for one year less a day; its name uses the start's year
        // number.
        var end = start.AddYears(1).AddDays(-1);
        var name = $"سال مالی منتهی به {start.Year}";

        // The reader must be closed before another command runs, because the connection allows one
        // open reader at a time.
        await r.DisposeAsync();
        await using var ins = new MySqlCommand(
            "INSERT INTO FiscalYear (Name, StartDate, EndDate, PeriodType) VALUES (@name, @start, @end, @period); SELECT LAST_INSERT_ID();",
            conn, tx);
        ins.Parameters.AddWithValue("@name", name);
        ins.Parameters.AddWithValue("@start", start);
        ins.Parameters.AddWithValue("@end", end);
        ins.Parameters.AddWithValue("@period", FiscalYearSettingKeys.DefaultPeriodType);
        // IsClosed is not set in the insert, and the returned record reports the year as open.
        int id = Convert.ToInt32(await ins.ExecuteScalarAsync());

        return new FiscalYearRaw(id, name, start, end, false);
    }

    /// <summary>
    /// Replaces any earlier rows for the year. Distribution lines are deleted before the
    /// appropriation header, then the new header's id is put on each new line.
    /// </summary>
    private static async Task SaveAppropriationAsync(MySqlConnection conn, MySqlTransaction tx,
        FiscalYearRaw fy, YearEndPlan plan, int userId, string? notes,
        int? taxId, int closingId, int? reserveId, int? distId, int? openingId)
    {
        await using (var del = new MySqlCommand("DELETE FROM fiscal_year_profit_distribution_lines WHERE FiscalYearID = @fid", conn, tx))
        { del.Parameters.AddWithValue("@fid", fy.FiscalYearID); await del.ExecuteNonQueryAsync(); }
        await using (var del = new MySqlCommand("DELETE FROM fiscal_year_profit_appropriations WHERE FiscalYearID = @fid", conn, tx))
        { del.Parameters.AddWithValue("@fid", fy.FiscalYearID); await del.ExecuteNonQueryAsync(); }

        await using var ins = new MySqlCommand(
            "INSERT INTO fiscal_year_profit_appropriations " +
            "(FiscalYearID, NetProfitBeforeTax, TaxRate, TaxAmount, NetProfitAfterTax, " +
            "LegalReserveRate, LegalReserveAmount, DistributableProfit, DistributedAmount, " +
            "RetainedEarningsAfter, TaxEntryID, ClosingEntryID, ReserveEntryID, DistributionEntryID, OpeningEntryID, Notes, CreatedBy) " +
            "VALUES (@f, @bt, @tr, @ta, @at, @rr, @ra, @db, @dd, @ra2, @tax, @close, @rsv, @dist, @open, @notes, @uid); " +
            "SELECT LAST_INSERT_ID();", conn, tx);
        ins.Parameters.AddWithValue("@f", fy.FiscalYearID);
        ins.Parameters.AddWithValue("@bt", plan.NetProfitBeforeTax);
        ins.Parameters.AddWithValue("@tr", plan.TaxRate);
        ins.Parameters.AddWithValue("@ta", plan.TaxAmount);
        ins.Parameters.AddWithValue("@at", plan.NetProfitAfterTax);
        ins.Parameters.AddWithValue("@rr", plan.LegalReserveRate);
        ins.Parameters.AddWithValue("@ra", plan.LegalReserveAmount);
        ins.Parameters.AddWithValue("@db", plan.DistributableProfit);
        ins.Parameters.AddWithValue("@dd", plan.DistributedTotal);
        ins.Parameters.AddWithValue("@ra2", plan.RetainedAfterDistribution);
        ins.Parameters.AddWithValue("@tax", (object?)taxId ?? DBNull.Value);
        // A closingId of 0, meaning no closing voucher was written, is stored as NULL.
        ins.Parameters.AddWithValue("@close", closingId > 0 ? closingId : DBNull.Value);
        ins.Parameters.AddWithValue("@rsv", (object?)reserveId ?? DBNull.Value);
        ins.Parameters.AddWithValue("@dist", (object?)distId ?? DBNull.Value);
        ins.Parameters.AddWithValue("@open", (object?)openingId ?? DBNull.Value);
        // Blank notes are stored as NULL; other notes are trimmed.
        ins.Parameters.AddWithValue("@notes", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : notes.Trim());
        ins.Parameters.AddWithValue("@uid", userId);
        int apprId = Convert.ToInt32(await ins.ExecuteScalarAsync());

        // Each line stores the AccountID the plan had, which is null for partners whose account
        // was created during the distribution voucher.
        foreach (var line in plan.Distributions)
        {
            await using var d = new MySqlCommand(
                "INSERT INTO fiscal_year_profit_distribution_lines " +
                "(AppropriationID, FiscalYearID, PartnerID, PartnerName, SharePercent, Amount, DistributionAccountID) " +
                "VALUES (@a, @f, @p, @n, @sp, @am, @acc)", conn, tx);
            d.Parameters.AddWithValue("@a", apprId);
            d.Parameters.AddWithValue("@f", fy.FiscalYearID);
            d.Parameters.AddWithValue("@p", line.PartnerID);
            d.Parameters.AddWithValue("@n", line.PartnerName);
            d.Parameters.AddWithValue("@sp", line.SharePercent);
            d.Parameters.AddWithValue("@am", line.Amount);
            d.Parameters.AddWithValue("@acc", (object?)line.AccountID ?? DBNull.Value);
            await d.ExecuteNonQueryAsync();
        }
    }

    private static async Task<FiscalYearRaw?> GetFiscalYearAsync(MySqlConnection conn, MySqlTransaction? tx, int id)
    {
        await using var cmd = new MySqlCommand(
            "SELECT FiscalYearID, Name, StartDate, EndDate, IsClosed FROM FiscalYear WHERE FiscalYearID = @id", conn, tx);
        cmd.Parameters.AddWithValue("@id", id);
        await using var r = await cmd.ExecuteReaderAsync();
        // Returns null when the id is unknown, and callers turn that into an error.
        if (!await r.ReadAsync()) return null;
        return new FiscalYearRaw(r.GetInt32(0), r.GetString(1), r.GetDateTime(2), r.GetDateTime(3), r.GetBoolean(4));
    }

    private static async Task<List<ClosingLine>> GetPLBalancesAsync(MySqlConnection conn, MySqlTransaction? tx,
        int fiscalYearId, bool includeTaxProvision)
    {
        // Opening and closing vouchers are always left out, because the closing voucher zeroes
        // these accounts and including it would show zero. The tax voucher is also left out unless
        // includeTaxProvision is set. COALESCE makes documents without a DocType count.
        string[] skip = includeTaxProvision ? LedgerDocTypes.OpeningAndClosing : [.. LedgerDocTypes.OpeningAndClosing, LedgerDocTypes.YearEndTax];
        string sql = "SELECT a.AccountID, a.Code, a.Name, a.Type, a.DmType, " +
                     "SUM(l.DrAmount - l.CrAmount) AS NetDebit " +
                     "FROM acc_accountdoclines l " +
                     "JOIN acc_accountdoc h ON h.DocID = l.DocID " +
                     "JOIN Account a ON a.AccountID = l.AccountID " +
                     "WHERE h.FiscalYearID = @fid AND " + LedgerDocTypes.NotIn("COALESCE(h.DocType, '')", skip) +
                     " AND a.Type IN ('P', 'E') " +
                     "GROUP BY a.AccountID, a.Code, a.Name, a.Type, a.DmType";
        await using var cmd = new MySqlCommand(sql, conn, tx);
        cmd.Parameters.AddWithValue("@fid", fiscalYearId);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<ClosingLine>();
        while (await r.ReadAsync())
        {
            // DrAmount is max(0, -net) and CrAmount is max(0, net), the postings that bring the
            // account to zero. For example, netDebit -1000 gives DrAmount 1000 and CrAmount 0,
            // while netDebit 600 gives CrAmount 600.
            decimal netDebit = Convert.ToDecimal(r["NetDebit"]);
            list.Add(new ClosingLine(
                r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetString(3),
                Convert.ToInt32(r["DmType"]), netDebit,
                Math.Max(0m, -netDebit), Math.Max(0m, netDebit)));
        }
        return list;
    }

    private static FiscalYearClosingPreview BuildPreview(
        FiscalYearRaw fy, List<ClosingLine> lines, YearEndPlan plan, YearEndOptions opts)
    {
        var revenue = lines.Where(l => l.AccountType == "P").ToList();
        var expense = lines.Where(l => l.AccountType == "E").ToList();
        // The totals use the same formulas as the plan but are not rounded; IsProfit is true at
        // exactly zero.
        decimal totalRev = revenue.Sum(l => l.DrAmount) - revenue.Sum(l => l.CrAmount);
        decimal totalExp = expense.Sum(l => l.CrAmount) - expense.Sum(l => l.DrAmount);
        decimal net = totalRev - totalExp;
        return new FiscalYearClosingPreview(
            fy.FiscalYearID, fy.Name, fy.StartDate, fy.EndDate, fy.IsClosed,
            revenue.Select(ToPreviewLine).ToList(),
            expense.Select(ToPreviewLine).ToList(),
            totalRev, totalExp, net, net >= 0, plan, opts);
    }

    private static ClosingPreviewLine ToPreviewLine(ClosingLine l) =>
        new(l.AccountID, l.AccountCode, l.AccountName, l.AccountType,
            l.DmType, l.NetBalance, l.DrAmount, l.CrAmount);

    private static async Task EnsureNoDraftEntriesAsync(MySqlConnection conn, int fiscalYearId, string fyName)
    {
        // Counts the year's top-level documents (ParentDocID 0) that have no log row with status
        // 'P'; one such document blocks the closing.
        await using var cmd = new MySqlCommand(
            "SELECT COUNT(*) FROM acc_accountdoc WHERE FiscalYearID = @fid AND ParentDocID = 0 " +
            "AND NOT EXISTS (SELECT 1 FROM acc_accountdoclog l WHERE l.DocID = acc_accountdoc.DocID AND l.DocStatus = 'P')", conn);
        cmd.Parameters.AddWithValue("@fid", fiscalYearId);
        int drafts = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        if (drafts > 0)
            throw new InvalidOperationException($"هنوز {drafts} سند تأیید نشده در {fyName} وجود دارد." + " پیش از بستن سال باید همه اسناد ثبت و تأیید شوند.");
    }

    private static async Task DeleteYearEndEntriesAsync(MySqlConnection conn, MySqlTransaction tx, int fiscalYearId)
    {
        // Matches this year's generated year-end vouchers other than the opening, plus opening
        // vouchers whose SourceDocID is this year's id.
        string @where = $"ParentDocID = 0 AND ((FiscalYearID = @fid AND DocType IN {LedgerDocTypes.YearEndGeneratedSql} AND DocType <> '{LedgerDocTypes.YearEndOpening}') OR (DocType = '{LedgerDocTypes.YearEndOpening}' AND SourceDocID = @fid))";
        // Lines go first because their delete joins on the header to apply the filter; deleting
        // headers first would leave those lines unreachable.
        await using (var del1 = new MySqlCommand("DELETE l FROM acc_accountdoclines l JOIN acc_accountdoc d ON d.DocID = l.DocID WHERE " + @where, conn, tx))
        { del1.Parameters.AddWithValue("@fid", fiscalYearId); await del1.ExecuteNonQueryAsync(); }
        await using (var del2 = new MySqlCommand("DELETE FROM acc_accountdoc WHERE " + @where, conn, tx))
        { del2.Parameters.AddWithValue("@fid", fiscalYearId); await del2.ExecuteNonQueryAsync(); }
        // Appropriation rows are removed too, so a rerun or a reopening starts with none.
        await using (var del3 = new MySqlCommand("DELETE FROM fiscal_year_profit_distribution_lines WHERE FiscalYearID = @fid", conn, tx))
        { del3.Parameters.AddWithValue("@fid", fiscalYearId); await del3.ExecuteNonQueryAsync(); }
        await using (var del4 = new MySqlCommand("DELETE FROM fiscal_year_profit_appropriations WHERE FiscalYearID = @fid", conn, tx))
        { del4.Parameters.AddWithValue("@fid", fiscalYearId); await del4.ExecuteNonQueryAsync(); }
    }

    private static async Task<int> CreateClosingJournalAsync(
        MySqlConnection conn, MySqlTransaction tx, FiscalYearRaw fy,
        FiscalYearClosingPreview preview, int userId, string? notes)
    {
        int currId = await GetBaseCurrencyIdAsync(conn, tx);
        int headId = await CreateHeadAsync(conn, tx, fy, userId,
            LedgerDocTypes.YearEndClosing, "CLS",
            string.IsNullOrWhiteSpace(notes)
                ? $"بستن حساب‌های درآمد و هزینه سال مالی {fy.Name} تا تاریخ {fy.EndDate:yyyy/MM/dd}"
                : notes.Trim());

        int lineNo = 1;
        // Each P or E account gets its zeroing posting; accounts with both amounts zero are
        // skipped.
        foreach (var l in preview.RevenueLines.Concat(preview.ExpenseLines).Where(l => l.DrAmount > 0 || l.CrAmount > 0))
            await InsertLineAsync(conn, tx, headId, l.AccountID, l.DrAmount, l.CrAmount, lineNo++, "بستن حساب در پایان سال", currId);

        // The net line is written only when the net is at least 0.01. For example, revenue debit
        // 1000, expense credit 600 and tax expense credit 60 leave 340, which is credited to
        // retained earnings. A loss is debited to the accumulated deficit account instead.
        if (Math.Abs(preview.NetProfit) >= 0.01m)
        {
            bool isProfit = preview.IsProfit;
            int retainedAcc = await ResolveRuleAsync(conn, tx, isProfit ? RuleRetainedEarnings : RuleAccumulatedDeficit,
                isProfit ? "حساب سود انباشته" : "حساب زیان انباشته");
            await InsertLineAsync(conn, tx, headId, retainedAcc,
                isProfit ? 0 : Math.Abs(preview.NetProfit),
                isProfit ? preview.NetProfit : 0,
                lineNo, isProfit ? "انتقال زیان آغاز دوره به مانده سود انباشته پس از پایان فعالیت سال مالی بعد" : "انتقال زیان تجمعی به حساب زیان انباشته", currId);
        }
        return headId;
    }

    private static async Task<int> CreateHeadAsync(
        MySqlConnection conn, MySqlTransaction tx, FiscalYearRaw fy,
        int userId, string docType, string codePrefix, string notes,
        DateTime? entryDate = null, int? sourceDocId = null)
    {
        // Defaults to the year's EndDate. RegRef comes from a global sequence, and the code from a
        // monthly sequence keyed by prefix and date.
        var date = entryDate ?? fy.EndDate;
        int baseCurrId = await GetBaseCurrencyIdAsync(conn, tx);
        long regRef = await AppSequence.NextLongAsync(conn, tx, "accountdoc.RegRef");
        var code = await AppSequence.NextMonthlyCodeAsync(conn, tx, codePrefix, date);

        await using var cmd = new MySqlCommand(
            "INSERT INTO acc_accountdoc " +
            "(RegRef, DocCode, RegDate, DocDesc, CurrID, StatusID, UserID, CreateDate, " +
            "FiscalYearID, DocType, ParentDocID, SourceDocID) VALUES " +
            "(@reg, @code, @date, @notes, @curr, 1, @uid, NOW(), " +
            " @fid, @dtype, 0, @srcDoc); SELECT LAST_INSERT_ID();", conn, tx);
        cmd.Parameters.AddWithValue("@reg", regRef);
        cmd.Parameters.AddWithValue("@code", code);
        cmd.Parameters.AddWithValue("@date", date);
        cmd.Parameters.AddWithValue("@notes", notes);
        cmd.Parameters.AddWithValue("@curr", baseCurrId);
        cmd.Parameters.AddWithValue("@uid", userId);
        cmd.Parameters.AddWithValue("@fid", fy.FiscalYearID);
        cmd.Parameters.AddWithValue("@dtype", docType);
        // StatusID is 1 and ParentDocID is 0. Without an explicit source, SourceDocID is the
        // voucher's own fiscal year id.
        cmd.Parameters.AddWithValue("@srcDoc", sourceDocId ?? fy.FiscalYearID);

        object? result = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Callers pass one non-zero side per line and set LineOrder themselves.
    /// </summary>
    private static async Task InsertLineAsync(
        MySqlConnection conn, MySqlTransaction tx, int headId, int accId,
        decimal dr, decimal cr, int lineNo, string note, int currId)
    {
        await using var cmd = new MySqlCommand(
            "INSERT INTO acc_accountdoclines " +
            "(DocID, AccountID, LineDesc, CurrID, DrAmount, CrAmount, LineOrder) " +
            "VALUES (@did, @acc, @note, @curr, @dr, @cr, @lo)", conn, tx);
        cmd.Parameters.AddWithValue("@did", headId);
        cmd.Parameters.AddWithValue("@acc", accId);
        cmd.Parameters.AddWithValue("@note", note);
        cmd.Parameters.AddWithValue("@curr", currId);
        cmd.Parameters.AddWithValue("@dr", dr);
        cmd.Parameters.AddWithValue("@cr", cr);
        cmd.Parameters.AddWithValue("@lo", lineNo);
        await cmd.ExecuteNonQueryAsync();
    }

    private static async Task<int?> TryResolveRuleAsync(MySqlConnection conn, MySqlTransaction? tx, string ruleKey)
    {
        await using var cmd = new MySqlCommand(
            "SELECT AccountID FROM ledger_rules WHERE RuleKey = @key", conn, tx);
        cmd.Parameters.AddWithValue("@key", ruleKey);
        object? result = await cmd.ExecuteScalarAsync();
        // Returns null both when no rule row exists and when its AccountID is NULL.
        return result == null || result is DBNull ? null : Convert.ToInt32(result);
    }

    private static async Task<int> ResolveRuleAsync(MySqlConnection conn, MySqlTransaction? tx, string ruleKey, string label)
    {
        // Turns a missing rule into an error that names the account label and the rule key.
        int? id = await TryResolveRuleAsync(conn, tx, ruleKey);
        if (id == null)
            throw new InvalidOperationException(
                $"{label} تعریف نشده است. ابتدا از فعالیت‌های نیمه‌خودکار مانده یا فعالیت‌های قطعی، رابطه حسابداری {ruleKey} را تعریف کنید.");
        return id.Value;
    }

    private static async Task<decimal> GetCreditBalanceByAccountAsync(MySqlConnection conn,
        MySqlTransaction? tx, int accountId, DateTime asOfEx)
    {
        // Computes credit minus debit before the exclusive date, leaving out opening vouchers; no
        // rows gives 0.
        string sql = "SELECT COALESCE(SUM(l.CrAmount - l.DrAmount), 0) AS NetCredit " +
                     "FROM acc_accountdoclines l " +
                     "JOIN acc_accountdoc h ON h.DocID = l.DocID " +
                     "JOIN acc_accblock a ON a.AccBlockID = l.AccountID " +
                     "WHERE a.AccBlockID = @accId AND h.RegDate < @asOf AND " + LedgerDocTypes.NotIn("COALESCE(h.DocType, '')", LedgerDocTypes.Opening);
        await using var cmd = new MySqlCommand(sql, conn, tx);
        cmd.Parameters.AddWithValue("@accId", accountId);
        cmd.Parameters.AddWithValue("@asOf", asOfEx);
        object? result = await cmd.ExecuteScalarAsync();
        return result == null || result is DBNull ? 0 : Convert.ToDecimal(result);
    }

    private static async Task<decimal> GetCreditBalanceByPrefixAsync(MySqlConnection conn,
        MySqlTransaction? tx, string codePrefix, DateTime asOfEx)
    {
        // Like the per-account query, but summed over every account whose code begins with the
        // prefix.
        string sql = "SELECT COALESCE(SUM(l.CrAmount - l.DrAmount), 0) AS NetCredit " +
                     "FROM acc_accountdoclines l " +
                     "JOIN acc_accountdoc h ON h.DocID = l.DocID " +
                     "JOIN acc_accblock a ON a.AccBlockID = l.AccountID " +
                     "WHERE a.Code LIKE CONCAT(@code, '%') AND h.RegDate < @asOf AND " + LedgerDocTypes.NotIn("COALESCE(h.DocType, '')", LedgerDocTypes.Opening);
        await using var cmd = new MySqlCommand(sql, conn, tx);
        cmd.Parameters.AddWithValue("@code", codePrefix);
        cmd.Parameters.AddWithValue("@asOf", asOfEx);
        object? result = await cmd.ExecuteScalarAsync();
        return result == null || result is DBNull ? 0 : Convert.ToDecimal(result);
    }

    private static async Task<string?> GetSettingAsync(MySqlConnection conn, MySqlTransaction? tx, string key)
    {
        await using var cmd = new MySqlCommand(
            "SELECT SettingValue FROM app_settings WHERE SettingKey = @key", conn, tx);
        cmd.Parameters.AddWithValue("@key", key);
        object? value = await cmd.ExecuteScalarAsync();
        // Returns null when the key is missing or the value is NULL.
        return value == null || value is DBNull ? null : Convert.ToString(value);
    }

    private static async Task<decimal> GetSettingDecimalAsync(MySqlConnection conn, MySqlTransaction? tx,
        string key, decimal fallback)
    {
        string? raw = await GetSettingAsync(conn, tx, key);
        // Parsed with the invariant culture and NumberStyles.Any, so "15.5" reads as 15.5 and
        // "1,000" as 1000; anything unparsable gives the fallback.
        return decimal.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal v) ? v : fallback;
    }

    private static async Task<bool> GetSettingBoolAsync(MySqlConnection conn, MySqlTransaction? tx, string key, bool fallback)
    {
        string? raw = await GetSettingAsync(conn, tx, key);
        // A blank or missing value gives the fallback. Otherwise only the exact texts "1", "true",
        // "on" and "YES" mean true, so "True" or "yes" give false rather than the fallback.
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        string v = raw.Trim();
        return v == "1" || v == "true"
            || v == "on"
            || v == "YES";
    }

    private sealed record PartnerRow(string Name, decimal Share, int? AccountID);
    private sealed record FiscalYearRaw(int FiscalYearID, string Name, DateTime StartDate, DateTime EndDate, bool IsClosed);
    /// <summary>
    /// NetBalance is the signed net debit; DrAmount and CrAmount are the opposite-side amounts that
    /// close the account.
    /// </summary>
    private sealed record ClosingLine(
        int AccountID, string AccountCode, string AccountName,
        string AccountType, int DmType,
        decimal NetBalance, decimal DrAmount, decimal CrAmount);

    /// <summary>
    /// Every voucher header and line is booked in this currency.
    /// </summary>
    private static Task<int> GetBaseCurrencyIdAsync(MySqlConnection conn, MySqlTransaction? tx) => BaseCurrency.ResolveIdAsync(conn, tx);
}
