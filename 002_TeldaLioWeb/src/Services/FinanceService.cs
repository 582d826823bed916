/*
 * Provides finance operations on connections from a connection factory: a filtered installment
 * list returned as column-name dictionaries, an edit of one installment's amount and due date, and
 * a per-student account statement. The edit validates its input, updates the installment and has
 * the installment accounting service recompute it. It then shifts the contract's net amount by the
 * difference and, when the contract's adjustment policy calls for it, posts a balancing journal
 * entry, all in one transaction, and writes the audit log only after commit. The statement reads
 * installments, receipts, open credits, refunds and invoices with separate queries on one
 * connection, then merges them by date into a running balance with totals. The static helpers take
 * an already-open connection, so the caller owns its lifetime.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services.Settings;

namespace TeldaLio.Web.Services;

/// <summary>
/// Finance domain service: installment listing and editing, and the per-student account statement.
/// All monetary writes run inside a transaction so a multi-table update cannot be left half-applied.
/// </summary>
public sealed class FinanceService
{
    public const string DutyEditDisabledMessage = "ویرایش مستقیم قسط غیرفعال است؛ برای تغییر مبلغ یا سررسید از زمان‌بندی مجدد قرارداد استفاده کنید.";

    /// <summary>
    /// Source of new connections; each public method opens its own and disposes it through await
    /// using.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Used only by UpdateInstallmentAsync, and only after its transaction has committed.
    /// </summary>
    private readonly AuditLogService _auditLog;

    public FinanceService(MelroliaConnectionFactory db, AuditLogService auditLog)
    {
        _db = db;
        _auditLog = auditLog;
    }

    /// <summary>Query student installments with optional filters.</summary>
    public async Task<IReadOnlyList<object>> GetInstallmentsAsync(string? q, string? state, int? studentId = null)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Each filter uses the "@p IS NULL OR ..." form, so a null parameter turns that filter
        // off. q matches as a substring of the student code, the student name or the installment
        // label. The LIMIT is appended from one of two fixed literals, never from input: 5000 rows
        // when one student is asked for, else the 150 rows with the latest due dates.
        var sql = @"SELECT si.InstallmentID, si.ContractID, si.StudentID, si.InstallmentLabel, si.InstallmentOrder,
                                    si.DueDate, si.BaseAmount, si.AdjustedAmount, si.DiscountAmount, si.FineAmount,
                                    si.NetDue, si.PaidAmount, si.RemainingAmount, si.InstallmentState, si.JournalEntryID, si.ReceiptID,
                                    s.StudentCode, s.FullName AS StudentName
                             FROM StudentInstallments si
                             JOIN Students s ON s.StudentID = si.StudentID
                             WHERE (@q IS NULL OR s.StudentCode LIKE CONCAT('%', @q, '%') OR s.FullName LIKE CONCAT('%', @q, '%') OR si.InstallmentLabel LIKE CONCAT('%', @q, '%'))
                                   AND (@state IS NULL OR si.InstallmentState = @state)
                                   AND (@studentId IS NULL OR si.StudentID = @studentId)
                             ORDER BY si.DueDate DESC, si.InstallmentID DESC
                             LIMIT " + (studentId is not null ? "5000" : "150");

        await using var command = conn.CreateCommand(sql);
        // A blank q becomes DBNull, which disables the search. Other values are trimmed so stray
        // spaces do not spoil the LIKE match; state is passed untrimmed.
        command.Parameters.AddWithValue("q", string.IsNullOrWhiteSpace(q) ? DBNull.Value : q.Trim());
        command.Parameters.AddWithValue("state", string.IsNullOrWhiteSpace(state) ? DBNull.Value : state);
        // The cast to object? lets ?? combine an int? with DBNull.Value.
        command.Parameters.AddWithValue("studentId", (object?)studentId ?? DBNull.Value);
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<object>();
        while (await reader.ReadAsync())
        {
            // Each row becomes a dictionary keyed by result column name, including the StudentName
            // alias. Database nulls become C# null, so callers get plain name/value objects.
            var row = new Dictionary<string, object?>();
            for (var i = 0; i < reader.FieldCount; i++)
            {
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Updates an installment amount and due date. The installment's own state is recomputed by the
    /// accounting engine, the contract is adjusted by the difference and, when the payer policy
    /// requires it, the difference is posted as a journal entry.
    /// </summary>
    public async Task<(bool Ok, string Message)> UpdateInstallmentAsync(int installmentId, decimal newAmount, DateTime newDueDate, string? notes, int userId)
    {
        // These checks run before any connection is opened. Zero and negative amounts are refused,
        // and so is a due date in 1999, while 2100-12-31 still passes.
        if (newAmount <= 0)
        {
            return (false, "مبلغ قسط باید مثبت باشد.");
        }
        if (newDueDate.Year < 2000 || newDueDate.Year > 2100)
        {
            return (false, "تاریخ سررسید نامعتبر است.");
        }

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Every read and write below passes tx. The early returns that follow all happen before
        // the first write, and they leave without committing.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // The amount is checked against the base currency's decimal count, read inside this
            // transaction; the message is different when that count is zero.
            var baseDecimals = await BaseCurrency.DecimalsAsync(conn, tx);
            if (!BaseCurrency.FitsDecimals(newAmount, baseDecimals))
            {
                return (false, baseDecimals == 0
                    ? "ارز پایه شرکت بدون اعشار است؛ مبالغ باید عدد صحیح باشند."
                    : $"ارز پایه شرکت حداکثر {baseDecimals} رقم اعشار دارد.");
            }

            // FeeContracts is LEFT JOINed so an installment without a contract is still found; its
            // contract columns then come back null and are defaulted below. IsDownPayment is
            // forced to 0 when null.
            var findCmd = conn.CreateCommand(@"SELECT si.AdjustedAmount, si.DiscountAmount, si.FineAmount, si.PaidAmount,
                                                      si.InstallmentOrder, si.DueDate, si.ContractID, si.StudentID,
                                                      si.SourceFormTag, fc.SourceFormTag AS ContractSourceFormTag,
                                                      fc.AdjustmentPolicy, IFNULL(si.IsDownPayment,0) AS IsDownPayment,
                                                      si.ScheduleID, si.InstallmentLabel, s.FullName
                                               FROM StudentInstallments si
                                               JOIN Students s ON s.StudentID = si.StudentID
                                               LEFT JOIN FeeContracts fc ON fc.ContractID = si.ContractID
                                               WHERE si.InstallmentID=@id", tx);
            findCmd.Parameters.AddWithValue("id", installmentId);
            // These defaults only matter for columns that can be null; oldPolicy stays "Student"
            // when the contract has no AdjustmentPolicy or there is no contract.
            decimal oldAmount = 0, oldDiscount = 0, oldFine = 0, oldPaid = 0;
            int oldContractId = 0, oldStudentId = 0, oldInstallmentOrder = 1, oldIsDownPayment = 0, oldScheduleId = 0;
            DateTime oldDue = DateTime.MinValue;
            string oldPolicy = "Student", oldInstallmentLabel = "", oldStudentName = "", oldSourceFormTag = "", oldContractSourceFormTag = "";
            // The reader is closed at the end of this block, before any other command is run on
            // the same connection.
            await using (var r = await findCmd.ExecuteReaderAsync())
            {
                if (!await r.ReadAsync())
                {
                    return (false, "قسط مورد نظر یافت نشد.");
                }
                oldAmount = r.GetDecimal(r.GetOrdinal("AdjustedAmount"));
                oldDiscount = r.GetDecimal(r.GetOrdinal("DiscountAmount"));
                oldFine = r.GetDecimal(r.GetOrdinal("FineAmount"));
                oldPaid = r.GetDecimal(r.GetOrdinal("PaidAmount"));
                oldInstallmentOrder = r.GetInt32(r.GetOrdinal("InstallmentOrder"));
                oldDue = r.GetDateTime(r.GetOrdinal("DueDate"));
                // A null ContractID becomes 0, which later skips both the contract update and the
                // journal entry.
                oldContractId = r.IsDBNull(r.GetOrdinal("ContractID")) ? 0 : r.GetInt32(r.GetOrdinal("ContractID"));
                oldStudentId = r.GetInt32(r.GetOrdinal("StudentID"));
                oldSourceFormTag = r.IsDBNull(r.GetOrdinal("SourceFormTag")) ? "" : r.GetString(r.GetOrdinal("SourceFormTag"));
                oldContractSourceFormTag = r.IsDBNull(r.GetOrdinal("ContractSourceFormTag")) ? "" : r.GetString(r.GetOrdinal("ContractSourceFormTag"));
                oldPolicy = r.IsDBNull(r.GetOrdinal("AdjustmentPolicy")) ? "Student" : r.GetString(r.GetOrdinal("AdjustmentPolicy"));
                oldIsDownPayment = r.GetInt32(r.GetOrdinal("IsDownPayment"));
                // ScheduleID is read through Convert, so any integer column type works; a value of
                // 0 or less skips the neighbour due-date check.
                oldScheduleId = Convert.ToInt32(r.GetValue(r.GetOrdinal("ScheduleID")));
                oldInstallmentLabel = r.GetString(r.GetOrdinal("InstallmentLabel"));
                oldStudentName = r.GetString(r.GetOrdinal("FullName"));
            }

            // An edit is refused when either the installment or its contract is tagged "Imported".
            // Down payments are refused next.
            if (oldSourceFormTag == "Imported" || oldContractSourceFormTag == "Imported")
            {
                return (false, "این قسط از منبع دیگری ایجاد شده و از این بخش قابل ویرایش نیست.");
            }
            if (oldIsDownPayment == 1)
            {
                return (false, "پیش‌پرداخت دانش‌آموز را نمی‌توان به‌صورت قسطی ویرایش کرد.");
            }

            // A moved due date must stay between the neighbouring installments of the same schedule.
            if (newDueDate.Date != oldDue.Date && oldScheduleId > 0)
            {
                // This check runs only when the date part changes and a schedule is known; a
                // change in the time of day alone never triggers it. The bounds come from the
                // schedule inside the same transaction.
                var bounds = await InstallmentDueBounds.GetAsync(conn, tx, oldScheduleId);
                var boundsProblem = InstallmentDueBounds.Check(bounds, newDueDate);
                if (boundsProblem is not null)
                {
                    return (false, boundsProblem);
                }
            }

            // The new amount must still cover what was already paid, net of discount and fine.
            var minimumAmount = oldPaid + (oldDiscount - oldFine);
            // Example: paid 300, discount 50, fine 20 gives a minimum of 330, so 330 passes and
            // 329 is refused. The 0.001 margin lets an amount a hair below the minimum through.
            // The message names the discount only when the discount is positive.
            if (newAmount < minimumAmount - 0.001m)
            {
                return (false, oldDiscount > 0
                    ? $"مبلغ جدید {BaseCurrency.Format(newAmount, baseDecimals)} کمتر از حداقل مجاز {BaseCurrency.Format(minimumAmount, baseDecimals)} (پرداخت‌شده {BaseCurrency.Format(oldPaid, baseDecimals)} + تخفیف {BaseCurrency.Format(oldDiscount, baseDecimals)}) است."
                    : $"مبلغ جدید {BaseCurrency.Format(newAmount, baseDecimals)} کمتر از مبلغ پرداخت‌شده ({BaseCurrency.Format(oldPaid, baseDecimals)}) است.");
            }

            // The difference is taken against the stored AdjustedAmount: 1000 to 1200 gives +200,
            // and 1000 to 800 gives −200. It drives the contract update and the journal entry.
            var delta = newAmount - oldAmount;

            // IFNULL keeps the existing notes when no notes are given; given notes are trimmed
            // first.
            var updateCommand = conn.CreateCommand(@"UPDATE StudentInstallments
                SET AdjustedAmount = @na
                  , DueDate = @nd
                  , Notes = IFNULL(@n, Notes)
                  , UpdatedBy = @u
                  , UpdatedAt = NOW()
                WHERE InstallmentID=@id", tx);
            updateCommand.Parameters.AddWithValue("na", newAmount);
            // Only the date part is stored, so any time on newDueDate is dropped.
            updateCommand.Parameters.AddWithValue("nd", newDueDate.Date);
            updateCommand.Parameters.AddWithValue("n", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : notes.Trim());
            updateCommand.Parameters.AddWithValue("u", userId);
            updateCommand.Parameters.AddWithValue("id", installmentId);
            // The recalculation that follows runs on the same transaction, so it sees the
            // AdjustedAmount just written.
            await updateCommand.ExecuteNonQueryAsync();

            // The installment's remaining amount and state are derived by the single accrual engine.
            await StudentInstallmentAccountingService.RecalculateAsync(conn, tx, installmentId, userId);

            // A date-only edit, or an installment without a contract, leaves the contract and
            // journal untouched.
            if (delta != 0 && oldContractId > 0)
            {
                // IFNULL treats a null contract total as zero, so +200 on a null NetAmount leaves
                // 200.
                var contractCmd = conn.CreateCommand(@"
                    UPDATE FeeContracts
                    SET NetAmount = IFNULL(NetAmount,0) + @d
                      , UpdatedBy = @u
                      , UpdatedAt = NOW()
                    WHERE ContractID=@c", tx);
                contractCmd.Parameters.AddWithValue("d", delta);
                contractCmd.Parameters.AddWithValue("u", userId);
                contractCmd.Parameters.AddWithValue("c", oldContractId);
                await contractCmd.ExecuteNonQueryAsync();

                // Whether a journal entry is needed depends only on the policy string, which is
                // the contract's AdjustmentPolicy or the "Student" default.
                if (FeeContractAccrualService.RequiresAccrualEntry(oldPolicy))
                {
                    await PostAdjustmentEntryAsync(conn, tx, oldStudentId, oldContractId, delta, oldPolicy, userId);
                }
            }

            // The audit record is written after commit and outside the transaction, so its outcome
            // cannot undo the committed edit. It stores the old and new amount and date, and a
            // summary that includes the difference.
            await tx.CommitAsync();
            await _auditLog.SafeLogAsync("StudentInstallment", "Update", installmentId.ToString(), null,
                new { AdjustedAmount = oldAmount, DueDate = oldDue.ToString("yyyy-MM-dd") },
                new { AdjustedAmount = newAmount, DueDate = newDueDate.ToString("yyyy-MM-dd"), Notes = notes },
                "Finance",
                $"ویرایش قسط #{installmentId} (ردیف {oldInstallmentOrder}): مبلغ {BaseCurrency.Format(oldAmount, baseDecimals)} → {BaseCurrency.Format(newAmount, baseDecimals)} | {oldInstallmentLabel} - {oldStudentName} | تفاوت {BaseCurrency.Format(delta, baseDecimals)}");
            return (true, "قسط بروزرسانی شد.");
        }
        catch (Exception ex)
        {
            // Any exception, including the InvalidOperationExceptions from journal posting, rolls
            // back the installment, recalculation and contract updates together. The caller gets a
            // failure tuple carrying the exception text instead of a thrown exception.
            await tx.RollbackAsync();
            return (false, "خطا در بروزرسانی قسط: " + ex.Message);
        }
    }

    /// <summary>
    /// Posts the journal entry for an installment amount change. An increase debits the student's
    /// receivable account and credits the account configured for the payer policy; a decrease posts
    /// the mirrored entry. All lookups run on the caller's connection and transaction.
    /// </summary>
    internal static async Task PostAdjustmentEntryAsync(System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction tx, int studentId, int contractId, decimal delta, string policy, int userId)
    {
        // A zero difference writes nothing; UpdateInstallmentAsync already filters it out, but
        // other callers may not.
        if (delta == 0)
        {
            return;
        }

        // The comparison ignores case. Only "Provider" selects the provider rule; "Student" and
        // any other value use the student rule.
        var isProvider = policy.Equals("Provider", StringComparison.OrdinalIgnoreCase);
        var ruleCode = isProvider ? "ProviderFeeAccrual" : "StudentFeeAccrual";
        var ruleRole = isProvider ? "ProviderRevenue" : "StudentRevenue";

        // A missing account rule throws. Inside UpdateInstallmentAsync that rolls back the whole
        // edit.
        var revenueAccountId = await FeeContractAccrualService.GetRuleAccountIDAsync(conn, tx, ruleCode, ruleRole)
            ?? throw new InvalidOperationException("No account rule is defined for '" + ruleCode + "'.");

        int receivableAccountId;
        // The receivable account comes from the student row; a missing student or a null account
        // throws.
        await using (var ruleCmd = conn.CreateCommand("SELECT ReceivableAccountID FROM Students WHERE StudentID=@studentId", tx))
        {
            ruleCmd.Parameters.AddWithValue("studentId", studentId);
            var result = await ruleCmd.ExecuteScalarAsync();
            if (result is null or DBNull)
            {
                throw new InvalidOperationException("حساب دریافتنی دانش‌آموز تعریف نشده است.");
            }
            receivableAccountId = Convert.ToInt32(result);

            // The base currency id is passed below as both the entry currency and the base
            // currency, with rate 1, so the amounts are base-currency amounts. The fiscal year is
            // looked up for today's date, not the due date, and a missing year throws.
            var currencyId = await FeeContractAccrualService.GetBaseCurrencyIdAsync(conn, tx);
            var fiscalYearId = (await FeeContractAccrualService.GetFiscalYearIdAsync(conn, tx, DateTime.Today))
                ?? throw new InvalidOperationException("No FiscalYears row exists for the posting date.");

            // Every line's note carries the contract id and the signed difference, formatted to
            // the base currency's decimals.
            var auditPolicy = string.Format("تعدیل قسط قرارداد {0} به مبلغ {1}", contractId,
                BaseCurrency.Format(delta, await BaseCurrency.DecimalsAsync(conn, tx)));

            var lines = new List<JournalLinePosting>();
            // Example: +200 posts receivable debit 200 and revenue credit 200. −200 posts revenue
            // debit 200 and receivable credit 200. Each pair balances.
            if (delta > 0)
            {
                lines.Add(new JournalLinePosting { AccountID = receivableAccountId, DebitBC = delta, CreditBC = 0, Notes = auditPolicy });
                lines.Add(new JournalLinePosting { AccountID = revenueAccountId, DebitBC = 0, CreditBC = delta, Notes = auditPolicy });
            }
            else
            {
                var amount = Math.Abs(delta);
                lines.Add(new JournalLinePosting { AccountID = revenueAccountId, DebitBC = amount, CreditBC = 0, Notes = auditPolicy });
                lines.Add(new JournalLinePosting { AccountID = receivableAccountId, DebitBC = 0, CreditBC = amount, Notes = auditPolicy });
            }

            // The cost center is resolved with no explicit hint, from the user id.
            var auditCostCenterId = await DefaultCostCenterResolver.ResolveAsync(conn, tx, null, userId);
            var postingService = new AccountingPostingService();
            // The entry is linked to the contract id under source "FeeContract", typed
            // "Adjustment", and dated today in the fiscal year found above.
            await postingService.CreateJournalEntryAsync(conn, tx, contractId, "FeeContract", "Adjustment", DateTime.Today,
                currencyId, currencyId, 1m, auditCostCenterId,
                $"تعدیل مبلغ قسط - قرارداد شماره {contractId}",
                userId, fiscalYearId, lines, "Installment");
        }
    }

    /// <summary>
    /// Returns the per-student account statement, built from installments, receipts, refunds,
    /// open credits and invoices, with a running balance.
    /// </summary>
    public async Task<StudentAccountSummary?> GetStudentAccountAsync(int studentId)
    {
        // One connection with no transaction; the statement queries run one after another on it.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // An unknown student returns null before any movement query runs.
        var info = await GetStudentInfoAsync(conn, studentId);
        if (info is null) return null;

        var instLines = await GetInstallmentLinesAsync(conn, studentId);
        var rcptLines = await GetReceiptLinesAsync(conn, studentId);
        var refundLines = await GetRefundLinesAsync(conn, studentId);
        // Open-credit receipts join the credit side alongside ordinary receipts.
        rcptLines.AddRange(await GetOpenCreditLinesAsync(conn, studentId));
        var invLines = await GetInvoiceLinesAsync(conn, studentId);
        // Invoices are split by sign. A positive total counts as a charge with the installments,
        // and a negative total as a credit with the receipts. A zero-total invoice falls into
        // neither list and does not appear.
        instLines.AddRange(invLines.Where(l => l.DebitAmount > 0));
        rcptLines.AddRange(invLines.Where(l => l.CreditAmount > 0));

        // Lines are sorted by date. On the same date installments come first, receipts second, and
        // refunds and invoices last; OrderBy keeps their read order within each rank.
        var allLines = instLines
            .Concat(rcptLines)
            .Concat(refundLines)
            .OrderBy(x => x.MovementDate)
            .ThenBy(x => x.MovementType == "Installment" ? 0 : x.MovementType == "Receipt" ? 1 : 2)
            .ToList();

        // The lambda updates the captured total, and ToList runs it once in sorted order. Example:
        // charge 1000, receipt 400, refund 100 on later dates gives 1000, 600, 700.
        var running = 0m;
        var lines = allLines
            .Select(l =>
            {
                running += l.DebitAmount - l.CreditAmount;
                return l with { RunningBalance = running };
            })
            .ToList();

        // Debit is installment lines, which include positive invoices, plus refunds. Discount and
        // fine come only from installment lines, since invoice lines carry zero for both. Each
        // line feeds one side only, so balance equals the last running balance: 1100 − 400 = 700
        // in the example above.
        var totalDebit = instLines.Sum(l => l.DebitAmount) + refundLines.Sum(l => l.DebitAmount);
        var totalDiscount = instLines.Sum(l => l.DiscountAmount);
        var totalFine = instLines.Sum(l => l.FineAmount);
        var netDebit = totalDebit;
        var totalCredit = rcptLines.Sum(l => l.CreditAmount);
        var balance = netDebit - totalCredit;
        // "N/A" is returned when the BaseCurrency table has no row.
        var baseCurrencyCode = await GetBaseCurrencyCodeAsync(conn);

        return new StudentAccountSummary(info, totalDebit, totalDiscount, totalFine, netDebit, totalCredit, balance, baseCurrencyCode, lines);
    }

    private static async Task<StudentAccountInfo?> GetStudentInfoAsync(System.Data.Common.DbConnection conn, int studentId)
    {
        // Program and payer come from the student's highest ContractID. The program name uses
        // Programs when that contract has a ProgramID, else the cost role's name. Mobile falls
        // back to the guardian's mobile.
        const string sql = @"SELECT s.StudentID, s.StudentCode, s.FullName,
                                    COALESCE(s.Mobile, s.GuardianMobile) AS Mobile,
                                    s.GuardianName,
                                    s.DefaultCurrencyCode,
                                    g.FullName AS GroupName,
                                    CASE WHEN fc.ProgramID IS NOT NULL THEN p.ProgramName ELSE r.RoleNameFa END AS ProgramName,
                                    prov.FullName AS PayerName,
                                    (SELECT Name FROM Grades WHERE GradeID = s.enrolled_grade_id) AS GradeName,
                                    (SELECT Name FROM Classes WHERE ClassID = s.enrolled_class_id) AS ClassName,
                                    (SELECT Name FROM Sections WHERE SectionID = s.enrolled_section_id) AS SectionName,
                                    (SELECT year_name FROM sch_academic_year WHERE id = s.enrolled_year_id) AS YearName
                             FROM Students s
                             LEFT JOIN StudentGroups g ON g.GroupID = s.GroupID
                             LEFT JOIN FeeContracts fc ON fc.ContractID = (SELECT MAX(ContractID) FROM FeeContracts WHERE StudentID=s.StudentID)
                             LEFT JOIN Programs p ON p.ProgramID = fc.ProgramID
                             LEFT JOIN Roles r ON r.RoleID = fc.CostRoleID
                             LEFT JOIN FundingProviders prov ON prov.ProviderID = fc.PayerProviderID
                             WHERE s.StudentID = @s";
        await using var cmd = conn.CreateCommand(sql);
        cmd.Parameters.AddWithValue("s", studentId);
        await using var r = await cmd.ExecuteReaderAsync();
        // No matching student yields null, which GetStudentAccountAsync passes on.
        if (!await r.ReadAsync()) return null;

        // Optional text fields go through NullOrEmpty, so empty columns become null.
        return new StudentAccountInfo(
            DbRows.Int(r, "StudentID"),
            DbRows.Text(r, "FullName"),
            DbRows.Text(r, "StudentCode"),
            NullOrEmpty(r, "GradeName"),
            NullOrEmpty(r, "ClassName"),
            NullOrEmpty(r, "SectionName"),
            NullOrEmpty(r, "YearName"),
            NullOrEmpty(r, "GuardianName"),
            NullOrEmpty(r, "Mobile"));
    }

    /// <summary>
    /// Every installment of the student is read, whatever its state. The debit is AdjustedAmount
    /// and the date is DueDate.
    /// </summary>
    private static async Task<List<StudentStatementLine>> GetInstallmentLinesAsync(System.Data.Common.DbConnection conn, int studentId)
    {
        const string sql = @"SELECT CONCAT('قسط ', IFNULL(si.InstallmentLabel,'')) AS Description,
                                 si.InstallmentOrder AS InstallmentOrder,
                                 si.DueDate AS DueDate,
                                 si.AdjustedAmount AS AmountBC,
                                 si.SourceFormTag AS SourceFormTag,
                                 si.InstallmentID AS SourceRecordID,
                                 si.DiscountAmount AS DiscountAmount,
                                 si.FineAmount AS FineAmount
                              FROM StudentInstallments si
                              WHERE si.StudentID=@s";
        await using var cmd = conn.CreateCommand(sql);
        cmd.Parameters.AddWithValue("s", studentId);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<StudentStatementLine>();
        while (await r.ReadAsync())
        {
            // The description appends the installment order, so order 2 adds " - 2". Status holds
            // SourceFormTag, and Reference holds the installment id as text.
            var desc = DbRows.Text(r, "Description") + " - " + DbRows.Int(r, "InstallmentOrder").ToString();
            list.Add(new StudentStatementLine(
                MovementType: "Installment",
                MovementDate: DbRows.DateVal(r, "DueDate"),
                Description: desc,
                DebitAmount: DbRows.Decimal(r, "AmountBC"),
                CreditAmount: 0m,
                RunningBalance: 0m,
                Status: DbRows.Text(r, "SourceFormTag"),
                Reference: DbRows.Text(r, "SourceRecordID"),
                DiscountAmount: DbRows.Decimal(r, "DiscountAmount"),
                FineAmount: DbRows.Decimal(r, "FineAmount")));
        }
        return list;
    }

    /// <summary>
    /// Reads receipts that are not open credits, not cancelled and not annulled;
    /// GetOpenCreditLinesAsync reads the OpenCredit=1 rows under the same state filters.
    /// </summary>
    private static async Task<List<StudentStatementLine>> GetReceiptLinesAsync(System.Data.Common.DbConnection conn, int studentId)
    {
        const string sql = @"SELECT sr.ReceiptDate AS MovementDate,
                                sr.ReferenceNumber AS ReferenceNumber,
                                sr.ReceiptAmount AS ReceiptAmount,
                                sr.ReceiptID AS ReceiptID
                              FROM StudentReceipts sr
                              WHERE sr.StudentID=@s AND IFNULL(sr.OpenCredit,0)=0
                                AND sr.ReceiptState<>'Cancelled' AND sr.Annulled=0";
        await using var cmd = conn.CreateCommand(sql);
        cmd.Parameters.AddWithValue("s", studentId);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<StudentStatementLine>();
        while (await r.ReadAsync())
        {
            var recId = DbRows.Text(r, "ReceiptID");
            var refNum = DbRows.Text(r, "ReferenceNumber");
            // The reference number is appended only when it is not empty.
            var desc = "پرداخت توسط دانش‌آموز - سند #" + recId + (string.IsNullOrEmpty(refNum) ? "" : " - " + refNum);
            list.Add(new StudentStatementLine(
                MovementType: "Receipt",
                MovementDate: DbRows.DateVal(r, "MovementDate"),
                Description: desc,
                DebitAmount: 0m,
                CreditAmount: DbRows.Decimal(r, "ReceiptAmount"),
                RunningBalance: 0m,
                Status: "sr",
                Reference: recId,
                DiscountAmount: 0m,
                FineAmount: 0m));
        }
        return list;
    }

    /// <summary>
    /// Reads every invoice of the student, with no state filter.
    /// </summary>
    private static async Task<List<StudentStatementLine>> GetInvoiceLinesAsync(System.Data.Common.DbConnection conn, int studentId)
    {
        const string sql = @"SELECT si.IssueDate AS IssueDate,
                                 si.TotalAmount AS TotalAmount,
                                 si.InvoiceNo AS InvoiceNo,
                                 si.Direction AS Direction
                              FROM SellingInvoices si
                              WHERE si.StudentID=@s";
        await using var cmd = conn.CreateCommand(sql);
        cmd.Parameters.AddWithValue("s", studentId);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<StudentStatementLine>();
        while (await r.ReadAsync())
        {
            var total = DbRows.Decimal(r, "TotalAmount");
            var invNo = DbRows.Text(r, "InvoiceNo");
            // Only a Direction of "Sales" counts as a sales invoice; any other value is labelled a
            // purchase. The sign of the total picks the side: 250 becomes a debit of 250, and −250
            // a credit of 250.
            var isSales = DbRows.Text(r, "Direction") == "Sales";
            list.Add(new StudentStatementLine(
                MovementType: isSales ? "SalesInvoice" : "PurchaseInvoice",
                MovementDate: DbRows.DateVal(r, "IssueDate"),
                Description: (isSales ? "فاکتور فروش " : "فاکتور خرید ") + invNo,
                DebitAmount: total > 0 ? total : 0m,
                CreditAmount: total < 0 ? -total : 0m,
                RunningBalance: 0m,
                Status: isSales ? "SellingInvoices" : "PurchaseInvoices",
                Reference: invNo,
                DiscountAmount: 0m,
                FineAmount: 0m));
        }
        return list;
    }

    /// <summary>
    /// Every refund of the student is read and entered as a debit, so it raises the balance.
    /// </summary>
    private static async Task<List<StudentStatementLine>> GetRefundLinesAsync(System.Data.Common.DbConnection conn, int studentId)
    {
        const string sql = @"SELECT sr.RefundDate AS MovementDate,
                                 sr.NetRefundAmount AS NetRefundAmount,
                                 sr.RefundID AS ReceiptID,
                                 sr.RefundType AS RefundType
                              FROM StudentRefunds sr
                              WHERE sr.StudentID=@s";
        await using var cmd = conn.CreateCommand(sql);
        cmd.Parameters.AddWithValue("s", studentId);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<StudentStatementLine>();
        while (await r.ReadAsync())
        {
            var refId = DbRows.Text(r, "ReceiptID");
            // "Full" gets the full-refund label; any other RefundType gets the partial label.
            var refType = DbRows.Text(r, "RefundType") == "Full" ? "کل" : "نسبی";
            list.Add(new StudentStatementLine(
                MovementType: "Refund",
                MovementDate: DbRows.DateVal(r, "MovementDate"),
                Description: "بازگشت وجه - سند #" + refId + " - " + refType,
                DebitAmount: DbRows.Decimal(r, "NetRefundAmount"),
                CreditAmount: 0m,
                RunningBalance: 0m,
                Status: "sr",
                Reference: refId,
                DiscountAmount: 0m,
                FineAmount: 0m));
        }
        return list;
    }

    /// <summary>
    /// These lines are typed "Receipt", so they share the receipt rank in the statement sort.
    /// </summary>
    private static async Task<List<StudentStatementLine>> GetOpenCreditLinesAsync(System.Data.Common.DbConnection conn, int studentId)
    {
        const string sql = @"SELECT sr.ReceiptDate AS MovementDate,
                                    sr.ReceiptAmount AS CreditAmount, sr.ReceiptID AS ReceiptID
                             FROM StudentReceipts sr
                             WHERE sr.StudentID=@s AND IFNULL(sr.OpenCredit,0)=1
                               AND sr.ReceiptState<>'Cancelled' AND sr.Annulled=0";
        await using var cmd = conn.CreateCommand(sql);
        cmd.Parameters.AddWithValue("s", studentId);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<StudentStatementLine>();
        while (await r.ReadAsync())
        {
            var recId = DbRows.Text(r, "ReceiptID");
            list.Add(new StudentStatementLine(
                MovementType: "Receipt",
                MovementDate: DbRows.DateVal(r, "MovementDate"),
                Description: "وجه در انتظار انتقال - سند #" + recId,
                DebitAmount: 0m,
                CreditAmount: DbRows.Decimal(r, "CreditAmount"),
                RunningBalance: 0m,
                Status: "sr",
                Reference: recId,
                DiscountAmount: 0m,
                FineAmount: 0m));
        }
        return list;
    }

    /// <summary>
    /// Takes the first row the database returns; no ORDER BY is applied.
    /// </summary>
    private static async Task<string> GetBaseCurrencyCodeAsync(System.Data.Common.DbConnection conn)
    {
        await using var cmd = conn.CreateCommand("SELECT Code FROM BaseCurrency LIMIT 1");
        var code = await cmd.ExecuteScalarAsync();
        return code is null or DBNull ? "N/A" : code.ToString()!;
    }

    /// <summary>
    /// Empty text becomes null, so empty optional fields reach StudentAccountInfo as null.
    /// </summary>
    private static string? NullOrEmpty(System.Data.Common.DbDataReader r, string col)
    {
        var v = DbRows.Text(r, col);
        return string.IsNullOrEmpty(v) ? null : v;
    }
}
