/*
 * Records, lists and cancels student refund documents against fee installments. Each refund is
 * made of a header row, per-account total rows, per-installment lines and a balancing journal
 * entry. CreateAsync fills accounting defaults and checks the date, amount precision and validator
 * rules, then runs CreateCoreAsync inside one transaction and reloads the result through
 * GetByIdAsync for the audit log. CreateCoreAsync works only on the connection and transaction it
 * is given, so it can also run inside a caller's transaction. CancelAsync marks a refund
 * cancelled, recalculates its installments and reverses its journal entry, with EntrySourceRefund
 * tying headers to their entries.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services.Settings;

namespace TeldaLio.Web.Services;

public sealed class StudentRefundService
{
    /// <summary>
    /// Each public operation opens its own connection from this factory; the static helpers receive
    /// a connection and transaction instead.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    private readonly VoucherValidationService _validator;
    private readonly AccountingPostingService _postingService;
    private readonly AuditLogService _auditLog;

    /// <summary>
    /// Maps stored reason codes to display labels; readers use GetValueOrDefault, so a code with no
    /// entry is shown as the raw code itself.
    /// </summary>
    private static readonly Dictionary<string, string> ReasonLabels = new()
    {
        [StudentRefundReason.DuplicatePayment] = "پرداخت تکراری / اضافه",
        [StudentRefundReason.WrongAllocation]  = "تخصیص اشتباه",
        [StudentRefundReason.QuotaCancelled]   = "لغو بلیط",
        [StudentRefundReason.Withdrawal]       = "انصراف از کلاس",
        [StudentRefundReason.Goodwill]         = "حسن‌نیت",
        [StudentRefundReason.Other]            = "سایر",
    };

    /// <summary>
    /// Display labels for a line's treatment mode, looked up the same way, with an unknown mode
    /// falling back to the stored text.
    /// </summary>
    private static readonly Dictionary<string, string> TreatmentLabels = new()
    {
        [StudentRefundTreatment.CashBasis] = "نقدی",
        [StudentRefundTreatment.Discount]  = "تخفیف",
    };

    /// <summary>
    /// Written as SourceTable on each header and as the journal SourceType. SearchAsync and
    /// CancelAsync only see headers carrying it, and GetByIdAsync and the journal reversal find the
    /// entry through it together with ShID.
    /// </summary>
    private const string EntrySourceRefund = "SCH_STUDENT_REFUND";

    public StudentRefundService(MelroliaConnectionFactory db, VoucherValidationService validator,
        AccountingPostingService postingService, AuditLogService auditLog)
    {
        _db = db;
        _validator = validator;
        _postingService = postingService;
        _auditLog = auditLog;
    }

    /// <summary>
    /// Returns one page of refund headers, newest ShID first, plus the count of all rows matching
    /// the same filters.
    /// </summary>
    public async Task<(IReadOnlyList<StudentRefundListItem> Items, int Total)> SearchAsync(
        int? studentId, DateTime? from, DateTime? to, string? q, int page = 1, int pageSize = 30)
    {
        // Page below 1 becomes 1 and page size is held to 5..100, so page 0 with size 200 reads
        // page 1 with 100 rows.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 5, 100);

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var where = BuildWhere(studentId, from, to, q);

        // The count query joins Students because the search fragment from BuildWhere can reference
        // s.StudentCode and s.FullName. Both queries get the same fragment and parameters, so the
        // total matches the rows paged through.
        await using var countCmd = conn.CreateCommand($"SELECT COUNT(*) FROM SchoolStudentRefunds x LEFT JOIN Students s ON s.StudentID=x.StudentID WHERE x.SourceTable='{EntrySourceRefund}'" + where);
        AddParams(countCmd, studentId, from, to, q);
        var c = await countCmd.ExecuteScalarAsync();
        // A null scalar counts as a total of 0.
        int total = Convert.ToInt32(c ?? 0);

        await using var dataCmd = conn.CreateCommand(
            $@"SELECT x.ShID, x.ShNo, x.ShCode, x.RefundDate, x.StudentID,
                      s.StudentCode, s.FullName AS StudentName,
                      x.ExchangeRate, x.TotalAmountFC, x.TotalAmountBC,
                      x.CashBoxAccountID, cb.AccountName AS CashBoxName, x.CurrencyID, cu.CurrencyCode, x.Notes, u.UserName,
                      x.CostCenterID,
                      cc.CostCenterName, x.RefundReasonCode, x.RefundReasonText,
                      x.IsCancelled, x.CancelReason, x.CreatedAt, x.CreatedBy
               FROM SchoolStudentRefunds x
               LEFT JOIN Students s ON s.StudentID=x.StudentID
               LEFT JOIN CostCenters cc ON cc.CostCenterID=x.CostCenterID
               LEFT JOIN accounts cb ON cb.AccountID=x.CashBoxAccountID
               LEFT JOIN currency cu ON cu.CurrencyID=x.CurrencyID
               LEFT JOIN users u ON u.UserID=x.CreatedBy
               WHERE x.SourceTable='{EntrySourceRefund}'{where}
               ORDER BY x.ShID DESC LIMIT @p OFFSET @o");
        AddParams(dataCmd, studentId, from, to, q);
        dataCmd.Parameters.AddWithValue("@p", pageSize);
        // The offset skips earlier pages: page 3 with size 30 skips 60 rows.
        dataCmd.Parameters.AddWithValue("@o", (page - 1) * pageSize);

        await using var r = await dataCmd.ExecuteReaderAsync();
        var items = new List<StudentRefundListItem>();
        while (await r.ReadAsync())
        {
            var reasonCode = DbRows.Text(r, "RefundReasonCode");
            var totalFC = DbRows.Decimal(r, "TotalAmountFC");
            var rate = DbRows.Decimal(r, "ExchangeRate");
            // The base amount is derived from the foreign total and rate rather than read from the
            // stored TotalAmountBC column. For example, 500 at rate 0.25 gives 2000, rounded to 6
            // places; a rate of exactly 1 skips the division.
            var amountBC = rate == 1.0m ? totalFC : Math.Round(totalFC / rate, 6);
            items.Add(new StudentRefundListItem(
                DbRows.Int(r, "ShID"), DbRows.Long(r, "ShNo"), DbRows.Text(r, "ShCode"), DbRows.DateVal(r, "RefundDate"),
                DbRows.Int(r, "StudentID"),
                DbRows.Text(r, "StudentCode"), DbRows.Text(r, "StudentName"),
                totalFC, amountBC,
                DbRows.Int(r, "CashBoxAccountID"), DbRows.Text(r, "CashBoxName"),
                DbRows.Int(r, "CurrencyID"), DbRows.Text(r, "CurrencyCode"),
                rate, reasonCode,
                ReasonLabels.GetValueOrDefault(reasonCode, reasonCode),
                DbRows.Text(r, "RefundReasonText"),
                DbRows.Text(r, "Notes"), DbRows.Text(r, "IsCancelled"), DbRows.Text(r, "UserName"),
                DbRows.Text(r, "CostCenterName"), null));
        }
        return (items, total);
    }

    /// <summary>
    /// Loads one refund by ShID with its lines and its earliest journal entry, or returns null when
    /// no header row exists; this lookup does not filter on SourceTable.
    /// </summary>
    public async Task<StudentRefundFull?> GetByIdAsync(int shId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        const string hSql =
            @"SELECT x.ShID, x.ShNo, x.ShCode, x.RefundDate, x.StudentID,
                     s.StudentCode, s.FullName AS StudentName,
                     x.ExchangeRate, x.TotalAmountFC, x.TotalAmountBC,
                     x.CashBoxAccountID, cb.AccountName AS CashBoxName, x.CurrencyID, cu.CurrencyCode, x.Notes, u.UserName,
                     x.CostCenterID,
                     cc.CostCenterName, x.RefundReasonCode, x.RefundReasonText,
                     x.IsCancelled, x.CancelReason, x.CreatedAt, x.CreatedBy,
                     x.ApprovedAt, x.ApprovedBy, x.EntryNumber
              FROM SchoolStudentRefunds x
              LEFT JOIN Students s ON s.StudentID=x.StudentID
              LEFT JOIN CostCenters cc ON cc.CostCenterID=x.CostCenterID
              LEFT JOIN accounts cb ON cb.AccountID=x.CashBoxAccountID
              LEFT JOIN currency cu ON cu.CurrencyID=x.CurrencyID
              LEFT JOIN users u ON u.UserID=x.CreatedBy
              WHERE x.ShID=@id";
        await using var hCmd = conn.CreateCommand(hSql);
        hCmd.Parameters.AddWithValue("@id", shId);
        // The header, line and journal queries run one after another on one connection, so each
        // reader is closed before the next command executes.
        await using var hr = await hCmd.ExecuteReaderAsync();
        if (!await hr.ReadAsync()) return null;

        var reasonCode = DbRows.Text(hr, "RefundReasonCode");
        var totalFC2 = DbRows.Decimal(hr, "TotalAmountFC");
        var rate2 = DbRows.Decimal(hr, "ExchangeRate");
        var amountBC2 = rate2 == 1.0m ? totalFC2 : Math.Round(totalFC2 / rate2, 6);
        // Built like a search row, except that RefundReasonText is passed as null when the column
        // is NULL instead of going through DbRows.Text.
        var header = new StudentRefundListItem(
            DbRows.Int(hr, "ShID"), DbRows.Long(hr, "ShNo"), DbRows.Text(hr, "ShCode"), DbRows.DateVal(hr, "RefundDate"),
            DbRows.Int(hr, "StudentID"),
            DbRows.Text(hr, "StudentCode"), DbRows.Text(hr, "StudentName"),
            totalFC2, amountBC2,
            DbRows.Int(hr, "CashBoxAccountID"), DbRows.Text(hr, "CashBoxName"),
            DbRows.Int(hr, "CurrencyID"), DbRows.Text(hr, "CurrencyCode"),
            rate2, reasonCode,
            ReasonLabels.GetValueOrDefault(reasonCode, reasonCode),
            hr.IsDBNull(hr.GetOrdinal("RefundReasonText")) ? null : DbRows.Text(hr, "RefundReasonText"),
            DbRows.Text(hr, "Notes"), DbRows.Text(hr, "IsCancelled"), DbRows.Text(hr, "UserName"),
            DbRows.Text(hr, "CostCenterName"), null);
        await hr.CloseAsync();

        // Allocations are matched on both installment and original receipt, which supplies the
        // receipt's transaction number for lines taken from a receipt; a line without a receipt
        // finds no allocation and no number.
        const string lSql =
            @"SELECT l.SHLID, l.InstallmentID, l.OriginalReceiptID, l.OriginalAllocationID,
                     l.RefundAmount, l.TreatmentMode,
                     i.FeeTypeCode, i.InstallmentNo, i.InstallmentDate, i.InstallmentPrice,
                     ft.ElementName AS FeeTypeName, r.TransID AS ReceiptNumber
              FROM SchoolStudentRefundLines l
              LEFT JOIN SchoolInstallments i ON i.InstallmentID=l.InstallmentID
              LEFT JOIN SchoolReceiptAllocations a ON a.InstallmentID=l.InstallmentID AND a.ReceiptID=l.OriginalReceiptID
              LEFT JOIN SchoolFeeTypes ft ON ft.FeeCode=i.FeeTypeCode
              LEFT JOIN Transactions r ON r.TransID=a.ReceiptID
              WHERE l.ShID=@id
              ORDER BY l.SHLID";
        await using var lCmd = conn.CreateCommand(lSql);
        lCmd.Parameters.AddWithValue("@id", shId);
        await using var lr = await lCmd.ExecuteReaderAsync();
        var allocs = new List<StudentRefundDetail>();
        while (await lr.ReadAsync())
        {
            var treatment = DbRows.Text(lr, "TreatmentMode");
            // A NULL OriginalReceiptID stays null instead of being read as a number.
            allocs.Add(new StudentRefundDetail(
                DbRows.Int(lr, "SHLID"), DbRows.Int(lr, "InstallmentID"),
                DbRows.Text(lr, "FeeTypeName"), DbRows.Int(lr, "InstallmentNo"),
                DbRows.DateVal(lr, "InstallmentDate"), DbRows.Decimal(lr, "RefundAmount"),
                treatment,
                TreatmentLabels.GetValueOrDefault(treatment, treatment),
                lr.IsDBNull(lr.GetOrdinal("OriginalReceiptID"))
                    ? null : DbRows.Int(lr, "OriginalReceiptID"),
                DbRows.Text(lr, "ReceiptNumber")));
        }
        await lr.CloseAsync();

        // Only the earliest entry for this refund is taken; regHeadId and regHeadCode stay null
        // when none exists.
        await using var rCmd = conn.CreateCommand(
            "SELECT EntryID, EntryNumber FROM JournalEntries WHERE SourceType=@srcType AND SourceID=@srcId ORDER BY EntryID LIMIT 1");
        rCmd.Parameters.AddWithValue("@srcType", EntrySourceRefund);
        rCmd.Parameters.AddWithValue("@srcId", shId);
        await using var rr = await rCmd.ExecuteReaderAsync();
        int? regHeadId = null;
        string? regHeadCode = null;
        if (await rr.ReadAsync())
        {
            regHeadId = DbRows.Int(rr, "EntryID");
            regHeadCode = DbRows.Text(rr, "EntryNumber");
        }
        await rr.CloseAsync();

        return new StudentRefundFull(header, allocs, regHeadId, regHeadCode);
    }

    /// <summary>
    /// Throws InvalidOperationException for a future date, excess decimals or validator errors, all
    /// before a transaction is opened.
    /// </summary>
    public async Task<StudentRefundFull> CreateAsync(SaveStudentRefundRequest request, int userId,
        UserAccountingContext? ctx = null)
    {
        {
            // The inner braces dispose this connection before the later checks. When no context is
            // given, one is resolved for the user. It fills an unset cash box and cost center
            // directly on the request, and the cash box must end up with a value.
            await using var pre = _db.CreateConnection();
            await pre.OpenAsync();
            ctx ??= await AccountingDefaultsService.ResolveAsync(pre, null, userId,
                AccountingDocKind.General, true, true);
            request.CashBoxAccountID = (await AccountingDefaultsService.ApplyCashAsync(pre, null, ctx, request.CashBoxAccountID))!.Value;
            request.CostCenterID = await AccountingDefaultsService.ApplyCostCenterAsync(pre, null, ctx, request.CostCenterID);
        }

        // Only the date part is compared, so any time today is accepted and tomorrow is rejected.
        if (request.RefundDate.Date > DateTime.Today)
            throw new InvalidOperationException("تاریخ حذف نمی‌تواند در آینده باشد.");

        await using (var pre = _db.CreateConnection())
        {
            await pre.OpenAsync();
            int decimals = await BaseCurrency.DecimalsAsync(pre);
            // A null Lines list counts as empty and passes here. Each amount must fit the base
            // currency's decimal places, with a separate message when that count is 0.
            if ((request.Lines ?? new()).Any(l => !BaseCurrency.FitsDecimals(l.RefundAmount, decimals)))
                throw new InvalidOperationException(decimals > 0
                    ? $"مبلغ حذف‌بلیت باید حداکثر {decimals} رقم اعشار داشته باشد."
                    : "مبلغ حذف‌بلیت باید عدد صحیح باشد.");
        }

        var valResult = await _validator.ValidateStudentRefundAsync(request, userId);
        // All validator messages are joined into one exception text, separated by the Arabic
        // semicolon.
        if (!valResult.IsValid)
            throw new InvalidOperationException(string.Join("؛ ", valResult.Errors.Select(e => e.Message)));

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();

        try
        {
            var shId = await CreateCoreAsync(conn, tx, request, userId);
            // The commit comes before the reload, so GetByIdAsync, which opens its own connection,
            // reads the committed rows.
            await tx.CommitAsync();

            var refund = await GetByIdAsync(shId)
                ?? throw new InvalidOperationException("حذف‌بلیت ثبت‌شده یافت نشد.");
            // Passes the request object and a text built from the reloaded header, with the base
            // total formatted to the currency's decimals.
            await _auditLog.LogAsync("HND.Student_Refund", AuditEvents.Create, shId.ToString(), refund.Header.ShCode,
                null, request,
                "ثبت حذف‌بلیت دانشجو",
                $"حذف‌بلیت ــ {BaseCurrency.Format(refund.Header.TotalAmountBC, await BaseCurrency.DecimalsAsync(conn))} از {refund.Header.StudentName} ({refund.Header.StudentCode}) به دلیل {refund.Header.RefundReasonName}");
            return refund;
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Writes a full refund inside the caller's transaction and returns the new ShID. It neither
    /// commits nor rolls back, and CreateAsync's date, precision and validator checks do not run
    /// here. Any failure throws and leaves rollback to the caller.
    /// </summary>
    public async Task<int> CreateCoreAsync(DbConnection conn, DbTransaction tx,
        SaveStudentRefundRequest request, int userId)
    {
        // The refund date must fall in a fiscal year; that year's id is stored on the header and
        // passed to the journal posting.
        var fy = await VoucherValidationService.GetFiscalYearForDateAsync(conn, request.RefundDate, tx)
            ?? throw new InvalidOperationException("سال مالی مربوط به تاریخ حذف‌بلیت یافت نشد.");

        int studentAccId = await GetStudentAccountIdAsync(conn, tx, request.StudentID)
            ?? throw new InvalidOperationException("حساب تفصیلی این دانشجو تعیین نشده است.");

        // The discount account is resolved on every call. When neither setting yields one, the
        // refund fails even if no line uses Discount treatment.
        int discountAccId = await GetDiscountAccountIdAsync(conn, tx);
        int baseCurId = await GetBaseCurrencyIdAsync(conn, tx);
        bool isBase = request.CurrencyID == baseCurId;
        // When the currency is the base currency, the request's rate is ignored and 1 is used, so
        // BC and FC amounts are equal.
        decimal rate = isBase ? 1.0m : request.ExchangeRate;
        decimal totalFC = request.Lines.Sum(l => l.RefundAmount);
        decimal totalBC = isBase ? totalFC : Math.Round(totalFC / rate, 6);

        // Runs before any insert, so an over-refund throws with nothing written yet.
        await LockAndVerifyRefundableAsync(conn, tx, request);

        long newId = await AppSequence.NextLongAsync(conn, tx, "SchoolStudentRefunds");
        string newCode = await AppSequence.NextMonthlyCodeAsync(conn, tx, "HND.Student_Refund", request.RefundDate);
        // Pads the sequence number to six digits: id 42 in year Y gives SRF-Y-000042, and ids
        // longer than six digits keep all of them.
        string refNo = $"SRF-{request.RefundDate.Year}-{newId:D6}";

        const string insertHeader = @"
            INSERT INTO SchoolStudentRefunds
              (ShNo, ShCode, RefNo, RefundDate, StudentID, CurrencyID,
               ExchangeRate, BaseCurrencyID, TotalAmountFC, TotalAmountBC,
               CashBoxAccountID, CostCenterID, RefundReasonCode, RefundReasonText,
               Notes, CreatedAt, CreatedBy, FiscalYearID, SourceTable)
            VALUES
              (@newId, @newCode, @refNo, DATE(@dt), @stu, @cur,
               @rate, @baseCur, @totFC, @totBC,
               @cash, @cost, @reason, @rtext,
               @notes, NOW(), @uid, @fy, @src);
            SELECT LAST_INSERT_ID();";

        // The insert returns the auto-increment ShID through LAST_INSERT_ID; ShNo holds the
        // separate sequence number newId.
        await using var hCmd = conn.CreateCommand(insertHeader, tx);
        hCmd.Parameters.AddWithValue("@newId", newId);
        hCmd.Parameters.AddWithValue("@newCode", newCode);
        hCmd.Parameters.AddWithValue("@dt", request.RefundDate.Date);
        hCmd.Parameters.AddWithValue("@stu", request.StudentID);
        hCmd.Parameters.AddWithValue("@totFC", totalFC);
        hCmd.Parameters.AddWithValue("@totBC", totalBC);
        hCmd.Parameters.AddWithValue("@reason", request.RefundReasonCode);
        hCmd.Parameters.AddWithValue("@rtext", (object?)request.RefundReasonText ?? DBNull.Value);
        hCmd.Parameters.AddWithValue("@cur", request.CurrencyID);
        hCmd.Parameters.AddWithValue("@rate", rate);
        hCmd.Parameters.AddWithValue("@baseCur", baseCurId);
        hCmd.Parameters.AddWithValue("@cash", request.CashBoxAccountID);
        hCmd.Parameters.AddWithValue("@cost", (object?)request.CostCenterID ?? DBNull.Value);
        hCmd.Parameters.AddWithValue("@notes", (object?)request.Notes ?? DBNull.Value);
        hCmd.Parameters.AddWithValue("@src", EntrySourceRefund);
        hCmd.Parameters.AddWithValue("@refNo", refNo);
        hCmd.Parameters.AddWithValue("@uid", userId);
        hCmd.Parameters.AddWithValue("@fy", fy.FiscalYearID);
        int shId = Convert.ToInt32(await hCmd.ExecuteScalarAsync());

        var cashBasisInst = new HashSet<int>();
        // Installment ids of zero or less are left out, and duplicates are removed before the IN
        // list is built.
        var refundIds = string.Join(",", request.Lines.Select(l => l.InstallmentID).Where(id => id > 0).Distinct());
        if (refundIds.Length > 0)
        {
            // Installments that exist and are not cancelled (NULL counts as not cancelled) go into
            // cashBasisInst. Lines on cancelled or unknown installments fall through to the
            // student account.
            await using var rCheck = conn.CreateCommand(
                $"SELECT InstallmentID FROM SchoolInstallments WHERE InstallmentID IN ({refundIds}) AND COALESCE(IsCancelled,0)=0",
                tx);
            await using var rReader = await rCheck.ExecuteReaderAsync();
            while (await rReader.ReadAsync()) cashBasisInst.Add(rReader.GetInt32(0));
        }

        // The revenue rule account is only required when some line sits on a live installment.
        // Otherwise 0 is kept, which accountFor never returns because that branch needs a member
        // of cashBasisInst.
        int revenueAccId = cashBasisInst.Count > 0
            ? (await FeeContractAccrualService.GetRuleAccountIDAsync(conn, tx,
                  AccountingRuleCodes.StudentRefundRevenue, null)
              ?? throw new InvalidOperationException(
                  $"حساب «{AccountingRuleCodes.StudentRefundRevenue}» در الگوهای عمومی حسابداری تعریف نشده است."))
            : 0;

        // Chooses the debit account for each line. Discount treatment goes to the discount
        // account; any other treatment goes to the revenue account on a live installment and to
        // the student's detail account otherwise. A cash-basis line on a cancelled installment
        // therefore debits the student account.
        Func<StudentRefundAllocationRequest, int> accountFor = l =>
            l.AccountingTreatment == StudentRefundTreatment.Discount
                ? discountAccId
                : cashBasisInst.Contains(l.InstallmentID) ? revenueAccId : studentAccId;

        // Sorted distinct accounts used by the lines. The list is empty only when Lines is empty;
        // that case throws here, and the header already inserted is undone only by the caller's
        // rollback.
        var lineHeadIds = request.Lines
            .Select(accountFor)
            .Distinct()
            .OrderBy(id => id)
            .ToList();
        if (lineHeadIds.Count == 0)
            throw new InvalidOperationException("حداقل یک ردیف حذف‌بلیت لازم است.");
        string lineSnapshotWhere = string.Join(",", lineHeadIds);
        // Checks the cash box and every line account in one query. Only ids that have a row are
        // examined, and the first inactive or locked one stops the refund.
        await using var hCheck = conn.CreateCommand(
            $"SELECT AH_AccountingHeadID, IsActive, IsLocked FROM SchoolAccountingHeads WHERE AH_AccountingHeadID=@cash OR AH_AccountingHeadID IN ({lineSnapshotWhere})",
            tx);
        hCheck.Parameters.AddWithValue("@cash", request.CashBoxAccountID);
        await using (var ahReader = await hCheck.ExecuteReaderAsync())
        {
            while (await ahReader.ReadAsync())
            {
                int ahId = DbRows.Int(ahReader, "AH_AccountingHeadID");
                bool isActive = DbRows.Int(ahReader, "IsActive") == 1;
                // IsActive must be exactly 1 to pass, and IsLocked equal to 1 rejects.
                int isLocked = DbRows.Int(ahReader, "IsLocked");
                if (!isActive)
                {
                    await ahReader.CloseAsync();
                    throw new InvalidOperationException($"سرفصل حساب مرجع شماره {ahId} در زمان ثبت غیرفعال است.");
                }
                if (isLocked == 1)
                {
                    await ahReader.CloseAsync();
                    throw new InvalidOperationException($"سرفصل حساب مرجع شماره {ahId} در زمان ثبت قفل است.");
                }
            }
        }

        const string insertAccount = @"
            INSERT INTO SchoolStudentRefundAccounts
              (ShID, AccountID, CurrencyID, BaseCurrencyID, ExchangeRate, AmountFC, AmountBC, Notes)
            VALUES
              (@shId, @acc, @cur, @baseCur, @rate, @amtFC, @amtBC, @notes);";

        // Writes one account row per debit account: lines of 100 and 50 both on the student
        // account at rate 1 give a single row of 150. The base amount is rounded per group, not
        // summed from rounded lines.
        foreach (var grp in request.Lines.GroupBy(accountFor))
        {
            decimal grpFC = grp.Sum(l => l.RefundAmount);
            decimal grpBC = isBase ? grpFC : Math.Round(grpFC / rate, 6);

            await using var aCmd = conn.CreateCommand(insertAccount, tx);
            aCmd.Parameters.AddWithValue("@shId", shId);
            aCmd.Parameters.AddWithValue("@amtBC", grpBC);
            aCmd.Parameters.AddWithValue("@amtFC", grpFC);
            aCmd.Parameters.AddWithValue("@cur", request.CurrencyID);
            aCmd.Parameters.AddWithValue("@baseCur", baseCurId);
            aCmd.Parameters.AddWithValue("@rate", rate);
            aCmd.Parameters.AddWithValue("@acc", grp.Key);
            aCmd.Parameters.AddWithValue("@notes", (object?)request.Notes ?? DBNull.Value);
            await aCmd.ExecuteNonQueryAsync();
        }

        // ۲) ذخیره Lines
        const string insertLine = @"
            INSERT INTO SchoolStudentRefundLines
              (ShID, StudentID, InstallmentID, OriginalReceiptID, OriginalAllocationID,
               RefundAmount, RefundReasonCode, RefundReasonText, TreatmentMode, CreatedBy, CreatedAt)
            VALUES
              (@shId, @stu, @inst, @recpt, @alloc,
               @amt, @reason, @rtext, @treat, @uid, NOW());";

        // Lines are inserted in request order, and each installment is recalculated right after
        // its own line is written so the recalculation sees it. An installment on two lines is
        // recalculated twice.
        for (int i = 0; i < request.Lines.Count; i++)
        {
            var ln = request.Lines[i];

            await using var lCmd = conn.CreateCommand(insertLine, tx);
            lCmd.Parameters.AddWithValue("@shId", shId);
            lCmd.Parameters.AddWithValue("@stu", request.StudentID);
            lCmd.Parameters.AddWithValue("@inst", ln.InstallmentID);
            lCmd.Parameters.AddWithValue("@recpt", ln.OriginalReceiptID ?? (object)DBNull.Value);
            lCmd.Parameters.AddWithValue("@alloc", ln.OriginalAllocationID ?? (object)DBNull.Value);
            lCmd.Parameters.AddWithValue("@amt", ln.RefundAmount);
            lCmd.Parameters.AddWithValue("@reason", request.RefundReasonCode);
            lCmd.Parameters.AddWithValue("@rtext", (object?)request.RefundReasonText ?? DBNull.Value);
            lCmd.Parameters.AddWithValue("@treat", ln.AccountingTreatment);
            lCmd.Parameters.AddWithValue("@uid", userId);
            await lCmd.ExecuteNonQueryAsync();

            await StudentInstallmentAccountingService.RecalculateAsync(conn, tx, ln.InstallmentID, userId);
        }

        // Adds one debit journal line per request line, not per account group. FC amounts are set
        // only when the currency differs from the base.
        var tempLines = new List<JournalLinePosting>();
        foreach (var line in request.Lines)
        {
            decimal lineAmtFC = line.RefundAmount;
            decimal lineAmt = isBase ? lineAmtFC : Math.Round(lineAmtFC / rate, 6);

            tempLines.Add(new JournalLinePosting
            {
                AccountID = accountFor(line),
                DebitBC = lineAmt, CreditBC = 0,
                DebitFC = isBase ? null : lineAmtFC,
                CostCenterID = request.CostCenterID,
                Notes = request.Notes,
            });
        }

        // A single credit on the cash box for the whole base total balances the debits.
        tempLines.Add(new JournalLinePosting
        {
            AccountID = request.CashBoxAccountID,
            DebitBC = 0, CreditBC = totalBC,
            CreditFC = isBase ? null : totalFC,
            CostCenterID = request.CostCenterID,
            Notes = request.Notes,
        });

        // The entry is keyed by shId and EntrySourceRefund, which GetByIdAsync and
        // ReverseJournalEntryAsync use to find it.
        await _postingService.CreateJournalEntryAsync(conn, tx, shId, EntrySourceRefund,
            "SchoolStudentRefund", request.RefundDate,
            request.CurrencyID, baseCurId, rate,
            request.CostCenterID, request.Notes, userId,
            fy.FiscalYearID, tempLines);

        return shId;
    }

    /// <summary>
    /// Cancels a refund in one transaction. A refund that is already cancelled is left as is, and
    /// every other refusal throws and rolls back.
    /// </summary>
    public async Task CancelAsync(int shId, int userId, string reason)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();

        try
        {
            // Because of the SourceTable filter, a refund written under another source is reported
            // as not found.
            const string chkSql = @"
                SELECT x.ShCode, x.IsCancelled, x.FiscalYearID, s.StudentCode, s.FullName AS StudentName
                FROM SchoolStudentRefunds x
                LEFT JOIN Students s ON s.StudentID=x.StudentID
                WHERE x.ShID=@id AND x.SourceTable=@src;";
            await using var chkCmd = conn.CreateCommand(chkSql, tx);
            chkCmd.Parameters.AddWithValue("@id", shId);
            chkCmd.Parameters.AddWithValue("@src", EntrySourceRefund);
            await using var r = await chkCmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) throw new InvalidOperationException("حذف‌بلیت مورد نظر یافت نشد.");

            var status = DbRows.Text(r, "IsCancelled");
            var fyId = DbRows.Int(r, "FiscalYearID");
            string shCode = DbRows.Text(r, "ShCode");
            string studentLabel = $"{DbRows.Text(r, "StudentName")} ({DbRows.Text(r, "StudentCode")})";
            await r.CloseAsync();

            // Returning here writes nothing and skips the audit entry; the transaction is disposed
            // without a commit.
            if (status == "Y") return;

            await using var fyCmd = conn.CreateCommand("SELECT COALESCE(IsClosed,0) FROM FiscalYears WHERE FiscalYearID=@id", tx);
            fyCmd.Parameters.AddWithValue("@id", fyId);
            // A fiscal year with no row reads as 0 and is treated as open.
            int isClosed = Convert.ToInt32(await fyCmd.ExecuteScalarAsync() ?? 0);
            if (isClosed == 1) throw new InvalidOperationException("سال مالی مرتبط بسته شده است. قبل از لغو سند، سال مالی را باز کنید.");

            // A receipt allocation on an installment of this refund blocks cancellation, unless it
            // is the original allocation that a line of this refund was refunded from.
            await using var ayCmd = conn.CreateCommand("SELECT COUNT(*) FROM SchoolReceiptAllocations a WHERE a.InstallmentID IN (SELECT InstallmentID FROM SchoolStudentRefundLines WHERE ShID = @id) AND NOT EXISTS (SELECT 1 FROM SchoolStudentRefundLines l WHERE l.ShID = @id AND l.InstallmentID = a.InstallmentID AND l.OriginalReceiptID = a.ReceiptID)", tx);
            ayCmd.Parameters.AddWithValue("@id", shId);
            if (Convert.ToInt32(await ayCmd.ExecuteScalarAsync() ?? 0) > 0)
            {
                throw new InvalidOperationException("سند حذف‌بلیت به دلیل انجام تسویه حساب (تخصیص فاکتور) در چارچوب سند دیگری قابل لغو نیست. ابتدا سند تخصیص را لغو کنید.");
            }

            // The line installments are read before the status update so they can be recalculated
            // afterwards.
            const string allocSql = @"
                SELECT InstallmentID, RefundAmount, TreatmentMode
                FROM SchoolStudentRefundLines
                WHERE ShID=@id";
            await using var allocCmd = conn.CreateCommand(allocSql, tx);
            allocCmd.Parameters.AddWithValue("@id", shId);
            await using var allocReader = await allocCmd.ExecuteReaderAsync();
            var allocs = new List<(int Id, decimal Amount, string Treat)>();
            while (await allocReader.ReadAsync())
                allocs.Add((DbRows.Int(allocReader, "InstallmentID"), DbRows.Decimal(allocReader, "RefundAmount"), DbRows.Text(allocReader, "TreatmentMode")));
            await allocReader.CloseAsync();

            // The header is flagged 'Y' first, so each recalculation below runs with the refund
            // already marked cancelled.
            const string updSql = @"
                UPDATE SchoolStudentRefunds
                SET IsCancelled='Y', CancelledAt=NOW(), CancelledBy=@uid, CancelReason=@reason
                WHERE ShID=@id";
            await using var updCmd = conn.CreateCommand(updSql, tx);
            updCmd.Parameters.AddWithValue("@id", shId);
            updCmd.Parameters.AddWithValue("@uid", userId);
            updCmd.Parameters.AddWithValue("@reason", reason);
            await updCmd.ExecuteNonQueryAsync();

            foreach (var (instId, amt, treat) in allocs)
                await StudentInstallmentAccountingService.RecalculateAsync(conn, tx, instId, userId);

            // The reversal is dated today, not on the refund date, and carries the cancel reason
            // in its description.
            await _postingService.ReverseJournalEntryAsync(conn, tx, EntrySourceRefund, shId,
                DateTime.Today, userId, $"لغو حذف‌بلیت: {reason}");

            await tx.CommitAsync();
            // Logged only after the commit, so a rolled-back cancel leaves no audit entry.
            await _auditLog.LogAsync("HND.Student_Refund", AuditEvents.Cancel, shId.ToString(), shCode, null, null,
                "لغو حذف‌بلیت دانشجو", $"لغو حذف‌بلیت #{shCode} از {studentLabel} ــ علت: {reason}");
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Checks that, per installment, the sum requested across all lines does not exceed the
    /// student's refundable balance in SchoolStudentRefundable. Lines without a positive
    /// installment id are not checked.
    /// </summary>
    private static async Task LockAndVerifyRefundableAsync(DbConnection conn, DbTransaction tx,
        SaveStudentRefundRequest request)
    {
        // Amounts are summed per installment: lines of 300 and 200 on installment 7 are checked
        // together as 500.
        var perInstallment = request.Lines
            .Where(l => l.InstallmentID > 0)
            .GroupBy(l => l.InstallmentID)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.RefundAmount));
        if (perInstallment.Count == 0) return;

        var idList = string.Join(",", perInstallment.Keys.OrderBy(id => id));

        // Only rows for this student are read, so an installment of another student, or one with
        // no refundable row, is reported as not refundable.
        await using var lockCmd = conn.CreateCommand(
            $"SELECT InstallmentID, RefundableAmount FROM SchoolStudentRefundable WHERE StudentID=@stu AND InstallmentID IN ({idList})", tx);
        lockCmd.Parameters.AddWithValue("@stu", request.StudentID);
        var available = new Dictionary<int, decimal>();
        await using (var reader = await lockCmd.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
                available[DbRows.Int(reader, "InstallmentID")] = DbRows.Decimal(reader, "RefundableAmount");
        }

        foreach (var (instId, requested) in perInstallment)
        {
            if (!available.TryGetValue(instId, out var max))
                throw new InvalidOperationException($"قسط #{instId} قابل حذف نیست.");
            // A tolerance of 0.001 lets tiny rounding overruns through: 500.0005 against a balance
            // of 500 passes, while 500.002 fails.
            if (requested > max + 0.001m)
            {
                // Decimals are read only to format the error message.
                int decimals = await BaseCurrency.DecimalsAsync(conn, tx);
                throw new InvalidOperationException(
                    $"مبلغ درخواستی ({BaseCurrency.Format(requested, decimals)}) از مانده قابل حذف ({BaseCurrency.Format(max, decimals)}) قسط {instId} بیشتر است.");
            }
        }
    }

    /// <summary>
    /// Returns null both when the student row is missing and when its detail account column is
    /// NULL; the caller turns null into an error.
    /// </summary>
    private static async Task<int?> GetStudentAccountIdAsync(DbConnection conn, DbTransaction tx, int studentId)
    {
        await using var cmd = conn.CreateCommand("SELECT BGL_AccountDetails FROM Students WHERE StudentID=@id", tx);
        cmd.Parameters.AddWithValue("@id", studentId);
        var val = await cmd.ExecuteScalarAsync();
        return val is null || val is DBNull ? null : Convert.ToInt32(val);
    }

    /// <summary>
    /// Takes the account from settings row 1 first, then falls back to an active accounting head
    /// with a fixed code. Throws when neither yields a value.
    /// </summary>
    private static async Task<int> GetDiscountAccountIdAsync(DbConnection conn, DbTransaction tx)
    {
        await using var cmd = conn.CreateCommand(
            "SELECT HeadAccountID FROM SchoolOptions WHERE SchoolOptionID=1", tx);
        var val = await cmd.ExecuteScalarAsync();
        if (val is not null and not DBNull)
            return Convert.ToInt32(val);

        await using var cmdFall = conn.CreateCommand(
            "SELECT AH_AccountingHeadID FROM SchoolAccountingHeads WHERE AP_Code='1387_CAT_Person Payable' AND ID_University=1 AND IsActive=1 LIMIT 1", tx);
        var valFall = await cmdFall.ExecuteScalarAsync();
        if (valFall is not null and not DBNull)
            return Convert.ToInt32(valFall);
        throw new InvalidOperationException("سرفصل تخفیف در تنظیمات سیستم یا الگوی اشتراک تعیین نشده است.");
    }

    /// <summary>
    /// Falls back to currency id 1 when the settings row or its column is missing.
    /// </summary>
    private static async Task<int> GetBaseCurrencyIdAsync(DbConnection conn, DbTransaction tx)
    {
        await using var cmd = conn.CreateCommand(
            "SELECT SmallestCurrencyID FROM SchoolOptions WHERE SchoolOptionID=1", tx);
        var val = await cmd.ExecuteScalarAsync();
        return val is null || val is DBNull ? 1 : Convert.ToInt32(val);
    }

    /// <summary>
    /// Each fragment starts with " AND" because callers append the result after a fixed SourceTable
    /// condition. An empty string means no extra filter.
    /// </summary>
    private static string BuildWhere(int? studentId, DateTime? from, DateTime? to, string? q)
    {
        var where = new List<string>();
        if (studentId.HasValue) where.Add(" AND x.StudentID=@stu");
        if (from.HasValue) where.Add(" AND x.RefundDate>=@from");
        if (to.HasValue) where.Add(" AND x.RefundDate<=@to");
        if (!string.IsNullOrWhiteSpace(q))
            where.Add(" AND (x.ShCode LIKE @q OR s.StudentCode LIKE @q OR s.FullName LIKE @q)");
        return string.Join("", where);
    }

    /// <summary>
    /// Must add exactly the parameters whose conditions BuildWhere emitted, using the same tests,
    /// or the queries would have unbound or extra parameters.
    /// </summary>
    private static void AddParams(DbCommand cmd, int? studentId, DateTime? from, DateTime? to, string? q)
    {
        if (studentId.HasValue) cmd.Parameters.AddWithValue("@stu", studentId.Value);
        // Dates are cut to the day. Since the insert stores DATE of the refund date, a to-date
        // includes refunds on that day.
        if (from.HasValue) cmd.Parameters.AddWithValue("@from", from.Value.Date);
        if (to.HasValue) cmd.Parameters.AddWithValue("@to", to.Value.Date);
        // The search text is trimmed and wrapped in % for a contains match on refund code, student
        // code or name.
        if (!string.IsNullOrWhiteSpace(q)) cmd.Parameters.AddWithValue("@q", "%" + q.Trim() + "%");
    }
}
