/*
 * Carries a tuition discount on one fee contract from request to approval, rejection or
 * cancellation. A request is stored as PENDING with its amount already sized against the contract.
 * Approval spreads that amount over the contract's open installments by due date, raises the
 * contract's discount total, recalculates installments and posts a balanced journal. Cancellation
 * takes the same figures back out and reverses that journal, while rejection changes only status
 * fields. Public methods open their own connection; private helpers run on the caller's connection
 * and transaction, and data readers are disposed before the next command on that connection.
 */
using System.Data.Common;
using MySqlConnector;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.School;

/// <summary>تخفیف شهریه دانش‌آموز — درخواست/تایید/رد/لغو؛ تایید ⇒ تنزیل اقساط باز قرارداد + سند تخفیف.</summary>
public sealed class StudentDiscountService
{
    /// <summary>
    /// Creates the connections that each public method opens and disposes itself.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Journal writer used to post the approval entry and to reverse it on cancellation.
    /// </summary>
    private readonly AccountingPostingService _postingService;
    /// <summary>
    /// Source tag written on every discount journal; CancelAsync reverses by this tag plus the
    /// discount ID, so posting and reversal must keep using the same value.
    /// </summary>
    private const string EntrySource = "SCH_DISCOUNT";

    public StudentDiscountService(MelroliaConnectionFactory db, AccountingPostingService postingService)
    {
        _db = db;
        _postingService = postingService;
    }

    /// <summary>
    /// Counts and pages discounts whose contract is active, newest DiscountID first; the count and
    /// the page query share one WHERE clause, so Total covers the whole filtered set rather than
    /// the page.
    /// </summary>
    public async Task<(IReadOnlyList<DiscountListItem> Rows, int Total)> SearchAsync(int? studentId, string? status, string? reason, int page = 1, int pageSize = 30)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The active-contract condition is always present, so the clause is never empty and the
        // concatenated "WHERE " is always followed by a predicate.
        var where = new List<string> { "C.IsActive = 1" };
        // A studentId that is null, zero or negative means no student filter; Bind uses the
        // identical test, so a placeholder is bound exactly when it appears in the SQL.
        if (studentId.HasValue && studentId.Value > 0) where.Add("C.StudentID = @sid");
        if (!string.IsNullOrWhiteSpace(status)) where.Add("D.Status = @st");
        if (!string.IsNullOrWhiteSpace(reason)) where.Add("D.Reason = @rs");
        var clause = string.Join(" AND ", where);
        await using (var count = conn.CreateCommand("SELECT COUNT(*) FROM SCH_StudentDiscount D JOIN SCH_FeeContract C ON D.FeeContractID = C.FeeContractID WHERE " + clause, null))
        {
            // Filters are bound separately on each command because the two commands do not share a
            // parameter collection.
            Bind(count, studentId, status, reason);
            // A null scalar falls back to 0.
            var total = Convert.ToInt32(await count.ExecuteScalarAsync() ?? 0);
            await using var cmd = conn.CreateCommand(
                "SELECT D.DiscountID, C.StudentID, CONCAT(PS.FirstName, ' ', PS.LastName) AS StudentName, PS.StudentCode, D.FeeContractID, C.FiscalYearID, Y.YearName, D.Percent, D.Amount, D.Reason, D.Notes, D.Status, D.RequestedDate, D.ApprovedDate, D.RejectReason, D.FeeInstallmentID, D.JournalID, U.FullName AS ApprovedByName " +
                "FROM SCH_StudentDiscount D JOIN SCH_FeeContract C ON D.FeeContractID = C.FeeContractID JOIN PRS_Student PS ON C.StudentID = PS.StudentID LEFT JOIN SYS_User U ON D.ApprovedByUserID = U.UserID LEFT JOIN sis_academic_years Y ON Y.AcademicYearID = C.FiscalYearID WHERE " + clause + " ORDER BY D.DiscountID DESC LIMIT @lim OFFSET @off", null);
            Bind(cmd, studentId, status, reason);
            // The LIMIT is held to 1..200, e.g. pageSize 500 becomes 200 and 0 becomes 1.
            cmd.Parameters.AddWithValue("@lim", Math.Clamp(pageSize, 1, 200));
            // Example: page 3 with pageSize 30 gives offset 60; page 1 or below gives 0 through
            // Math.Max.
            cmd.Parameters.AddWithValue("@off", Math.Max(0, (page - 1) * pageSize));
            var list = new List<DiscountListItem>();
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Kind is inferred from the stored Percent: any positive percent reads as
                // percentage kind, otherwise amount; a full exemption, stored with Percent 100, is
                // therefore listed as a percentage.
                var kind = KindOf(DbRows.Decimal(r, "Percent"), DbRows.Decimal(r, "Amount"));
                var reasonCode = DbRows.Text(r, "Reason");
                var st = DbRows.Text(r, "Status");
                // FiscalYearID, ApprovedDate and JournalID are tested with IsDBNull before
                // conversion; an unknown reason code is shown as the raw code because the label
                // lookup falls back to it.
                list.Add(new DiscountListItem(DbRows.Int(r, "DiscountID"), DbRows.Int(r, "StudentID"), DbRows.Text(r, "StudentName"), DbRows.Text(r, "StudentCode"),
                    DbRows.Int(r, "FeeContractID"), r.IsDBNull(r.GetOrdinal("FiscalYearID")) ? 0 : DbRows.Int(r, "FiscalYearID"), DbRows.Text(r, "YearName"),
                    kind, KindLabel(kind), DbRows.Decimal(r, "Percent"), DbRows.Decimal(r, "Amount"), reasonCode,
                    DiscountReasons.Labels.TryGetValue(reasonCode, out var rl) ? rl : reasonCode, DbRows.Text(r, "Notes"),
                    st, StatusLabel(st), DbRows.DateVal(r, "RequestedDate"), r.IsDBNull(r.GetOrdinal("ApprovedDate")) ? null : DbRows.DateVal(r, "ApprovedDate"),
                    DbRows.Text(r, "ApprovedByName"), r.IsDBNull(r.GetOrdinal("JournalID")) ? null : DbRows.Int(r, "JournalID"), null));
            }
            return (list, total);
        }
    }

    private static string KindOf(decimal pct, decimal amt) => pct > 0 ? DiscountKinds.Percent : DiscountKinds.Amount;
    private static string KindLabel(string kind) => kind == DiscountKinds.Percent ? "درصد" : (kind == DiscountKinds.FullExempt ? "بورس کامل" : "مبلغ");
    /// <summary>
    /// Any status other than approved, cancelled or rejected, including an unrecognized one, is
    /// labelled as awaiting approval.
    /// </summary>
    private static string StatusLabel(string st) => st == DiscountStatus.Approved ? "تایید شده" : (st == DiscountStatus.Cancelled ? "لغو شده" : (st == DiscountStatus.Rejected ? "رد شده" : "در انتظار تایید"));

    /// <summary>ثبت تخفیف جدید در حالت «در انتظار تایید». هیچ تأثیری روی بدهکاری تا تایید ندارد.</summary>
    public async Task<int> CreateAsync(SaveDiscountRequest req, int userId)
    {
        // Kind and reason codes are validated before any connection is opened.
        if (!DiscountKinds.IsKnown(req.DiscountKind)) throw new InvalidOperationException("نوع تخفیف نامعتبر است.");
        if (!DiscountReasons.IsKnown(req.Reason)) throw new InvalidOperationException("علت تخفیف نامعتبر است.");
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The transaction groups the lookups and the insert; approval later works from the
        // installments as they are then, not from the figures checked here.
        await using var tx = await conn.BeginTransactionAsync();

        // An explicit contract ID wins; otherwise the student's active contract is looked up, and
        // 0 when none exists triggers the error below.
        var contractId = req.FeeContractID ?? await ActiveContractAsync(conn, tx, req.StudentID);
        if (contractId <= 0) throw new InvalidOperationException("قرارداد شهریه برای این دانش‌آموز یافت نشد.");
        // Also refuses a contract that is inactive, belongs to another student, or has
        // ImportBatchStatus RUNNING.
        await EnsureContractOfStudentAsync(conn, tx, contractId, req.StudentID);
        // Net is the contract total minus its discount; remaining is summed over its installments
        // as total minus discount, without subtracting PaidAmount.
        var (netAmount, remaining) = await ContractTotalsAsync(conn, tx, contractId);

        // The percentage is taken of the contract net, so it can exceed the remaining balance and
        // be refused below; pct comes back as the percent stored on the row (100 for full
        // exemption, 0 for a fixed amount).
        var candidate = ComputeAmount(req, netAmount, remaining, await BaseCurrency.DecimalsAsync(conn, tx), out var pct);
        if (candidate <= 0) throw new InvalidOperationException("مبلغ تخفیف باید بزرگ‌تر از صفر باشد.");
        // Example: remaining 4,000,000 and a 50 percent request on a net of 10,000,000 gives
        // 5,000,000, which fails here with both figures formatted to the base currency's decimals.
        if (candidate > remaining) throw new InvalidOperationException("مبلغ تخفیف ( " + BaseCurrency.Format(candidate, await BaseCurrency.DecimalsAsync(conn, tx)) + " ) از بدهکاری باقی‌مانده ( " + BaseCurrency.Format(remaining, await BaseCurrency.DecimalsAsync(conn, tx)) + " ) بیشتر است.");

        // Status starts as PENDING with today's date; LAST_INSERT_ID in the same batch returns the
        // new DiscountID through ExecuteScalarAsync.
        await using var ins = conn.CreateCommand(
            "INSERT INTO SCH_StudentDiscount (StudentID, FeeContractID, Reason, Amount, Percent, Notes, Status, RequestedByUserID, RequestedDate) " +
            "VALUES (@sid, @cid, @rs, @amt, @pct, @notes, 'PENDING', @u, CURDATE()); SELECT LAST_INSERT_ID();", tx);
        ins.Parameters.AddWithValue("@sid", req.StudentID);
        ins.Parameters.AddWithValue("@cid", contractId);
        ins.Parameters.AddWithValue("@rs", req.Reason);
        ins.Parameters.AddWithValue("@amt", candidate);
        ins.Parameters.AddWithValue("@pct", pct);
        // Null notes are stored as SQL NULL rather than an empty string.
        ins.Parameters.AddWithValue("@notes", (object?)req.Notes ?? DBNull.Value);
        ins.Parameters.AddWithValue("@u", userId);
        var discountId = Convert.ToInt32(await ins.ExecuteScalarAsync());
        // Any earlier throw disposes the transaction without committing, so no row is left behind.
        await tx.CommitAsync();
        return discountId;
    }

    /// <summary>محاسبهٔ مبلغ تخفیف قابل‌اعمال برای نوع و ورودی داده‌شده.</summary>
    private static decimal ComputeAmount(SaveDiscountRequest req, decimal netAmount, decimal remaining, int decimals, out decimal pct)
    {
        // pct defaults to 0, so the fixed-amount branch reports no percentage.
        pct = 0;
        switch (req.DiscountKind)
        {
            case DiscountKinds.Percent:
                pct = req.Percent ?? 0;
                // Percent must be above 0 and at most 100; a missing percent counts as 0 and is
                // refused.
                if (pct <= 0 || pct > 100) throw new InvalidOperationException("درصد تخفیف باید بین ۱ تا ۱۰۰ باشد.");
                // Example: net 12,000,000 at 15 percent with 0 decimals gives 1,800,000; a half
                // unit rounds away from zero, so 2.5 becomes 3.
                return Math.Round(netAmount * pct / 100m, decimals, MidpointRounding.AwayFromZero);
            // Full exemption ignores req.Percent and req.Amount.
            case DiscountKinds.FullExempt:
                pct = 100;
                return remaining; // بورس کامل = تنزیل کل بدهکاری باقی‌مانده
            // Any other kind is treated as a fixed amount taken from the request.
            default:
                var amt = req.Amount ?? 0;
                // With 0 base-currency decimals, 1500.5 is refused; a missing amount becomes 0 and
                // is then refused by the caller's positive check.
                if (!BaseCurrency.FitsDecimals(amt, decimals)) throw new InvalidOperationException(decimals > 0 ? $"مبلغ تخفیف معتبر نیست (حداکثر {decimals} رقم اعشار مجاز است)." : "مبلغ تخفیف پولی باید عدد صحیح (بدون اعشار) باشد.");
                return amt;
        }
    }

    private static async Task EnsureContractOfStudentAsync(DbConnection conn, DbTransaction? tx, int contractId, int studentId)
    {
        // Only an active contract is read, so an inactive or unknown contract fails as not found;
        // RUNNING in ImportBatchStatus blocks the discount while a batch is processing the
        // contract.
        await using var cmd = conn.CreateCommand("SELECT StudentID, ImportBatchStatus FROM SCH_FeeContract WHERE FeeContractID = @id AND IsActive = 1", tx);
        cmd.Parameters.AddWithValue("@id", contractId);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) throw new InvalidOperationException("قرارداد شهریه یافت نشد.");
        if (r.GetInt32(0) != studentId) throw new InvalidOperationException("قرارداد شهریه به این دانش‌آموز تعلق ندارد.");
        if (r.GetString(1) == "RUNNING") throw new InvalidOperationException("این قرارداد در حال پردازش شهریه (انبوه/در نوبت) است و کارگزار روی آن کار می‌کند؛ تخفیف تا پایان آن قفل کن/ثبت نشود تا اعداد و سند به هم نخورند.");
    }

    /// <summary>قرارداد فعال یک دانش‌آموز (در صورتی که لینک مستقیم ارائه نشده باشد).</summary>
    private static async Task<int> ActiveContractAsync(DbConnection conn, DbTransaction? tx, int studentId)
    {
        await using var cmd = conn.CreateCommand("SELECT FeeContractID FROM SCH_FeeContract WHERE StudentID = @sid AND IsActive = 1 LIMIT 1", tx);
        cmd.Parameters.AddWithValue("@sid", studentId);
        var v = await cmd.ExecuteScalarAsync();
        // Returns 0 for no row or a NULL value, which CreateAsync treats as no contract.
        return v is null or DBNull ? 0 : Convert.ToInt32(v);
    }

    /// <summary>جمع NET قرارداد و جمع ردیف‌های تخفیف‌خورده (=TotalAmount − DiscountAmount).</summary>
    private static async Task<(decimal NetAmount, decimal Remaining)> ContractTotalsAsync(DbConnection conn, DbTransaction? tx, int contractId)
    {
        // The LEFT JOIN keeps a contract without installments, whose Remaining becomes 0 through
        // COALESCE; every installment row is summed whatever its status or IsActive flag.
        await using var cmd = conn.CreateCommand(
            "SELECT C.TotalAmount - C.DiscountAmount AS NetAmount, COALESCE(SUM(I.TotalAmount - I.DiscountAmount),0) AS Remaining " +
            "FROM SCH_FeeContract C LEFT JOIN SCH_FeeInstallment I ON C.FeeContractID = I.FeeContractID WHERE C.FeeContractID = @id GROUP BY C.FeeContractID", tx);
        cmd.Parameters.AddWithValue("@id", contractId);
        await using var r = await cmd.ExecuteReaderAsync();
        // An unknown contract yields (0, 0), which makes any discount fail the positive or
        // remaining check.
        if (!await r.ReadAsync()) return (0, 0);
        return (DbRows.Decimal(r, "NetAmount"), DbRows.Decimal(r, "Remaining"));
    }

    /// <summary>تایید تخفیف؛ تنزیل مبلغ از اقساط باز قرارداد و ثبت سند تخفیف. شناسهٔ سند (یا ۰) برمی‌گردد.</summary>
    public async Task<int> ApproveAsync(int discountId, int userId)
    {
        // Everything from the lock to the status update runs in one transaction, so a failure in
        // distribution, recalculation or posting leaves installments, contract and discount
        // unchanged.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();

        int studentId, contractId;
        decimal amount;
        string reason, status;
        string? notes;
        // FOR UPDATE holds the discount row until commit, so two concurrent approvals of one
        // discount run in turn and the second then reads APPROVED.
        await using var q = conn.CreateCommand(
            "SELECT C.StudentID, D.FeeContractID, D.Amount, D.Reason, D.Status, D.Notes " +
            "FROM SCH_StudentDiscount D JOIN SCH_FeeContract C ON D.FeeContractID = C.FeeContractID WHERE D.DiscountID = @id FOR UPDATE", tx);
        q.Parameters.AddWithValue("@id", discountId);
        // داده‌خوان را قبل از هر دستور دیگری روی همان اتصال ببند.
        await using (var r = await q.ExecuteReaderAsync())
        {
            if (!await r.ReadAsync()) throw new InvalidOperationException("ردیف تخفیف یافت نشد.");
            studentId = DbRows.Int(r, "StudentID");
            contractId = DbRows.Int(r, "FeeContractID");
            amount = DbRows.Decimal(r, "Amount");
            reason = DbRows.Text(r, "Reason");
            status = DbRows.Text(r, "Status");
            notes = DbRows.Text(r, "Notes");
        }

        // The ownership and RUNNING check runs only for pending rows; other statuses are refused a
        // few steps later.
        if (status == DiscountStatus.Pending) await EnsureContractOfStudentAsync(conn, tx, contractId, studentId);

        await using (var fy = conn.CreateCommand("SELECT FiscalYearID FROM SCH_FeeContract WHERE FeeContractID = @id", tx))
        {
            fy.Parameters.AddWithValue("@id", contractId);
            var fyId = await fy.ExecuteScalarAsync();
            // A contract without a fiscal year skips the academic-year guard; the guard is called
            // before the status checks below.
            if (fyId is not null and not DBNull) await AcademicYearGuard.EnsureOpenAsync(conn, tx, Convert.ToInt32(fyId), "تایید تخفیف");
        }

        if (status == DiscountStatus.Approved) throw new InvalidOperationException("این تخفیف قبلاً تایید و اعمال شده است.");
        if (status is DiscountStatus.Cancelled or DiscountStatus.Rejected) throw new InvalidOperationException("این تخفیف لغو شده است و قابل تایید نیست.");
        if (amount <= 0) throw new InvalidOperationException("مبلغ تخفیف باید بزرگ‌تر از صفر باشد.");

        // The stored Amount is the request; applied is what open installments could absorb and may
        // be smaller, and this figure is what is added to the contract, stored as AppliedAmount
        // and posted.
        var applied = await ApplyToInstallmentsAsync(conn, tx, discountId, contractId, amount, userId);
        if (applied <= 0) throw new InvalidOperationException("در قرارداد مبلغ باقی‌مانده قابل تخفیفی وجود ندارد (همه اقساط یا تسویه شده‌اند یا بدون مانده هستند).");

        await using (var ct = conn.CreateCommand("UPDATE SCH_FeeContract SET DiscountAmount = DiscountAmount + @delta WHERE FeeContractID = @id", tx))
        {
            ct.Parameters.AddWithValue("@delta", applied);
            ct.Parameters.AddWithValue("@id", contractId);
            await ct.ExecuteNonQueryAsync();
        }

        // Links the discount to the lowest FeeInstallmentID it was spread over, read from the rows
        // ApplyToInstallmentsAsync just inserted.
        await using (var link = conn.CreateCommand("UPDATE SCH_StudentDiscount SET FeeInstallmentID = (SELECT MIN(FeeInstallmentID) FROM SCH_FeeInstallmentDiscount WHERE DiscountID = @id) WHERE DiscountID = @id", tx))
        {
            link.Parameters.AddWithValue("@id", discountId);
            await link.ExecuteNonQueryAsync();
        }

        // Recalculates every installment of the contract after its total changed, beyond the
        // per-installment recalculation done during distribution.
        await RecalcContractAsync(conn, tx, contractId, userId);

        var postingMode = "ACCRUAL";
        await using (var pm = conn.CreateCommand("SELECT PostingMode FROM SCH_FeeContract WHERE FeeContractID = @id", tx))
        {
            pm.Parameters.AddWithValue("@id", contractId);
            // Convert.ToString turns a missing row or NULL into an empty string, which is neither
            // NONE nor DEFERRED and so posts to the sales-discount account.
            postingMode = Convert.ToString(await pm.ExecuteScalarAsync()) ?? "ACCRUAL";
        }
        // NONE, in exact case, skips posting and yields 0; DEFERRED in any case debits the
        // prepayment account instead of the sales-discount account.
        var journalId = postingMode == "NONE"
            ? 0
            : await PostDiscountEntryAsync(conn, tx, discountId, studentId, contractId, applied, reason, notes, userId, postingMode.Equals("DEFERRED", StringComparison.OrdinalIgnoreCase));

        await using (var ap = conn.CreateCommand("UPDATE SCH_StudentDiscount SET Status = 'APPROVED', AppliedAmount = @delta, JournalID = @jid, ApprovedDate = CURDATE(), ApprovedByUserID = @u WHERE DiscountID = @id", tx))
        {
            ap.Parameters.AddWithValue("@u", userId);
            ap.Parameters.AddWithValue("@delta", applied);
            // JournalID is written as NULL when no journal was posted.
            ap.Parameters.AddWithValue("@jid", journalId > 0 ? journalId : DBNull.Value);
            ap.Parameters.AddWithValue("@id", discountId);
            await ap.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
        return journalId;
    }

    /// <summary>بازمحاسبهٔ همهٔ اقساط یک قرارداد.</summary>
    private static async Task RecalcContractAsync(DbConnection conn, DbTransaction? tx, int contractId, int userId)
    {
        // IDs are gathered first because the reader must be closed before RecalculateAsync issues
        // its own commands on this connection; installments of every status are included.
        var ids = new List<int>();
        await using (var q = conn.CreateCommand("SELECT FeeInstallmentID FROM SCH_FeeInstallment WHERE FeeContractID = @id", tx))
        {
            q.Parameters.AddWithValue("@id", contractId);
            await using var r = await q.ExecuteReaderAsync();
            while (await r.ReadAsync()) ids.Add(r.GetInt32(0));
        }
        foreach (var instId in ids) await StudentInstallmentAccountingService.RecalculateAsync(conn, tx, instId, userId);
    }

    /// <summary>تنزیل مبلغ تخفیف بین اقساط باز قرارداد به ترتیب سررسید؛ هر قسط حداکثر تا مانده‌اش.</summary>
    private static async Task<decimal> ApplyToInstallmentsAsync(DbConnection conn, DbTransaction? tx, int discountId, int contractId, decimal amount, int userId)
    {
        var targets = new List<(int Id, decimal Due)>();
        // Open means active, not in the listed statuses, and with a positive due of total minus
        // discount minus paid; these rows are locked and taken by due date, ties broken by ID.
        await using (var q = conn.CreateCommand("SELECT FeeInstallmentID, (TotalAmount - DiscountAmount - PaidAmount) AS Due FROM SCH_FeeInstallment WHERE FeeContractID = @id AND Status NOT IN ('REPAID','CANCELLED','REFUNDED','PROMISED','PARTIAL') AND IsActive = 1 AND (TotalAmount - DiscountAmount - PaidAmount) > 0 ORDER BY DueDate, FeeInstallmentID FOR UPDATE", tx))
        {
            q.Parameters.AddWithValue("@id", contractId);
            await using var r = await q.ExecuteReaderAsync();
            while (await r.ReadAsync()) targets.Add((DbRows.Int(r, "FeeInstallmentID"), DbRows.Decimal(r, "Due")));
        }
        // Greedy fill: 5,000,000 over dues of 3,000,000 then 4,000,000 puts 3,000,000 on the first
        // and 2,000,000 on the second; if dues total only 2,000,000, that is returned and the rest
        // stays unapplied.
        decimal left = amount, applied = 0;
        foreach (var t in targets)
        {
            if (left <= 0) break;
            var apply = Math.Min(left, t.Due);
            if (apply <= 0) continue;
            // Each installment's discount increase and its link row go in one batch; CancelAsync
            // sums these link rows to undo the distribution.
            await using (var upd = conn.CreateCommand(
                "UPDATE SCH_FeeInstallment SET DiscountAmount = DiscountAmount + @amt WHERE FeeInstallmentID = @id; " +
                "INSERT INTO SCH_FeeInstallmentDiscount (DiscountID, FeeInstallmentID, AppliedAmount) VALUES (@did, @id, @amt);", tx))
            {
                upd.Parameters.AddWithValue("@did", discountId);
                upd.Parameters.AddWithValue("@amt", apply);
                upd.Parameters.AddWithValue("@id", t.Id);
                await upd.ExecuteNonQueryAsync();
            }
            // The touched installment is recalculated before moving to the next one.
            await StudentInstallmentAccountingService.RecalculateAsync(conn, tx, t.Id, userId);
            left -= apply;
            applied += apply;
        }
        // Returns 0 when no installment is open, which ApproveAsync turns into an error.
        return applied;
    }

    /// <summary>سند متوازن تخفیف (بدهکار: تخفیف فروش یا پیش‌دریافت، بستانکار: حساب دانش‌آموز) در همان تراکنش.</summary>
    private async Task<int> PostDiscountEntryAsync(DbConnection conn, DbTransaction? tx, int discountId, int studentId, int contractId, decimal amount, string reason, string? notes, int userId, bool deferred = false)
    {
        int debitAccount;
        // A missing rule account throws, and the approval transaction is left uncommitted.
        if (deferred)
            debitAccount = await FeeContractAccrualService.GetRuleAccountIDAsync(conn, tx, "200-پیش‌دریافت-شهریه", "02") ?? throw new InvalidOperationException("حساب پیش‌دریافت شهریه (گروه ۲۰۰، جزء ۰۲) در نقشهٔ حساب‌ها پیدا نشد.");
        else
            debitAccount = await FeeContractAccrualService.GetRuleAccountIDAsync(conn, tx, "300-تخفیفات-کاهنده-فروش", "05") ?? throw new InvalidOperationException("حساب تخفیف فروش (گروه ۳۰۰، جزء ۰۵) در نقشهٔ حساب‌ها پیدا نشد؛ نقشه را بساز.");

        await using var cmd = conn.CreateCommand("SELECT ReceivableAccountID FROM PRS_Student WHERE StudentID = @sid", tx);
        cmd.Parameters.AddWithValue("@sid", studentId);
        var acc = await cmd.ExecuteScalarAsync();
        // The credit side is the student's own receivable account; without one, approval fails
        // unless posting mode is NONE.
        if (acc is null or DBNull) throw new InvalidOperationException("حساب دریافتنی دانش‌آموز تعریف نشده است.");
        var creditAccount = Convert.ToInt32(acc);
        var baseCur = await FeeContractAccrualService.GetBaseCurrencyIdAsync(conn, tx);
        // Journal date and fiscal year come from today, not from the contract's fiscal year.
        var year = await FeeContractAccrualService.GetFiscalYearIdAsync(conn, tx, DateTime.Today) ?? throw new InvalidOperationException("سال مالی جاری یافت نشد.");
        var reasonText = DiscountReasons.Labels.TryGetValue(reason, out var labelTxt) ? labelTxt : reason;
        var desc = "تخفیف " + reasonText + " — قرارداد " + contractId + (string.IsNullOrWhiteSpace(notes) ? "" : " — " + notes);
        // Both lines carry the same amount on opposite sides, so the entry balances; the base
        // currency is used as both currencies at rate 1.
        var lines = new List<JournalLinePosting>
        {
            new() { AccountID = debitAccount, DebitBC = amount, CreditBC = 0, Notes = desc },
            new() { AccountID = creditAccount, DebitBC = 0, CreditBC = amount, Notes = desc },
        };
        // The discount ID is the reference stored with EntrySource, the pair CancelAsync passes to
        // ReverseJournalEntryAsync.
        return await _postingService.CreateJournalEntryAsync(conn, tx, discountId, EntrySource, "SCH_StudentDiscount", DateTime.Today, baseCur, baseCur,
            1m, null, desc, userId, year, lines);
    }

    /// <summary>رد تخفیف؛ هیچ تأثیر مالی ندارد، فقط وضعیت و دلیل ثبت می‌شود.</summary>
    public async Task RejectAsync(int discountId, int userId, string? reason)
    {
        // The conditional UPDATE checks and changes status in one statement, so only a PENDING row
        // can be rejected without a transaction.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var upd = conn.CreateCommand("UPDATE SCH_StudentDiscount SET Status = 'REJECTED', RejectedBy = @u, RejectedAt = NOW(), RejectReason = @r WHERE DiscountID = @id AND Status = 'PENDING'", null);
        upd.Parameters.AddWithValue("@u", userId);
        // A null reason is saved as an empty string.
        upd.Parameters.AddWithValue("@r", reason ?? "");
        upd.Parameters.AddWithValue("@id", discountId);
        // Zero affected rows covers both a missing discount and one that is no longer pending.
        if (await upd.ExecuteNonQueryAsync() == 0) throw new InvalidOperationException("ردیف تخفیف یافت نشد یا قبلاً پردازش شده است.");
    }

    /// <summary>لغو تخفیف تاییدشده: بازگردانی مبالغ تخفیف اعمال‌شده به اقساط، بازمحاسبهٔ اقساط قرارداد و برگشت سند تخفیف.</summary>
    public async Task CancelAsync(int discountId, int userId, string reason)
    {
        if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException("دلیل لغو تخفیف الزامی است.");
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();

        var journalId = 0;
        int contractId;
        decimal amount;
        string status;
        // Locks the discount row for the rest of the transaction; AppliedAmount, not Amount, is
        // read because that is what approval added to the contract.
        await using (var q = conn.CreateCommand("SELECT FeeContractID, AppliedAmount, Status, JournalID FROM SCH_StudentDiscount WHERE DiscountID = @id FOR UPDATE", tx))
        {
            q.Parameters.AddWithValue("@id", discountId);
            // روابط را در داده‌خوان بخوان و ببند.
            {
                await using var r = await q.ExecuteReaderAsync();
                if (!await r.ReadAsync()) throw new InvalidOperationException("ردیف تخفیف یافت نشد.");
                contractId = DbRows.Int(r, "FeeContractID");
                amount = DbRows.Decimal(r, "AppliedAmount");
                status = DbRows.Text(r, "Status");
                journalId = DbRows.Int(r, "JournalID");
            }
        }
        // Pending, rejected and already cancelled rows are refused, so a discount is cancelled at
        // most once.
        if (status != DiscountStatus.Approved) throw new InvalidOperationException("این تخفیف هنوز تایید نشده است و نیازی به لغو ندارد.");

        await using (var q = conn.CreateCommand("SELECT FiscalYearID FROM SCH_FeeContract WHERE FeeContractID = @id", tx))
        {
            q.Parameters.AddWithValue("@id", contractId);
            var fyDisc = await q.ExecuteScalarAsync();
            if (fyDisc is not null and not DBNull) await AcademicYearGuard.EnsureOpenAsync(conn, tx, Convert.ToInt32(fyDisc), "لغو تخفیف");
        }

        // Subtracts, per installment, this discount's link rows plus APPLIED funding applications
        // with the same DiscountID; GREATEST keeps the result non-negative. Example: 2,000,000
        // with links of 1,500,000 and funding of 300,000 leaves 200,000.
        await using (var q = conn.CreateCommand(@"
            UPDATE SCH_FeeInstallment I
            JOIN (
                SELECT FeeInstallmentID, COALESCE(SUM(AppliedAmount), 0) AS Applied
                FROM (
                    SELECT FeeInstallmentID, AppliedAmount
                    FROM SCH_FeeInstallmentDiscount
                    WHERE DiscountID = @id
                    UNION ALL
                    SELECT FeeInstallmentID, AppliedAmount
                    FROM SCH_FundingApplication
                    WHERE DiscountID = @id AND Status = 'APPLIED'
                ) x
                GROUP BY FeeInstallmentID
            ) A ON I.FeeInstallmentID = A.FeeInstallmentID
            SET I.DiscountAmount = GREATEST(0, I.DiscountAmount - A.Applied)", tx)) { q.Parameters.AddWithValue("@id", discountId); await q.ExecuteNonQueryAsync(); }

        // Every installment is recalculated after its discount has been reduced.
        await RecalcContractAsync(conn, tx, contractId, userId);

        // بازگردانی تخفیف قرارداد به اندازهٔ مبلغ تخفیف
        await using (var q = conn.CreateCommand("UPDATE SCH_FeeContract SET DiscountAmount = DiscountAmount - @delta WHERE FeeContractID = @id", tx))
        {
            // This subtracts the stored AppliedAmount, the same figure approval added to the
            // contract.
            q.Parameters.AddWithValue("@delta", amount);
            q.Parameters.AddWithValue("@id", contractId);
            await q.ExecuteNonQueryAsync();
        }
        // A discount approved under posting mode NONE has no journal to reverse.
        if (journalId > 0)
        {
            await _postingService.ReverseJournalEntryAsync(conn, tx, EntrySource, discountId, DateTime.Today, userId, "لغو تخفیف شماره " + discountId + " — " + reason);
        }

        // Cancellation reuses RejectedBy, RejectedAt and RejectReason to record who cancelled,
        // when and why.
        await using (var q = conn.CreateCommand("UPDATE SCH_StudentDiscount SET Status = 'CANCELLED', RejectedBy = @u, RejectedAt = NOW(), RejectReason = @r WHERE DiscountID = @id", tx)) { q.Parameters.AddWithValue("@u", userId); q.Parameters.AddWithValue("@r", reason); q.Parameters.AddWithValue("@id", discountId); await q.ExecuteNonQueryAsync(); }
        await tx.CommitAsync();
    }

    /// <summary>درصدهای ردیفی تخفیف خواهر/برادر از تنظیمات (جداشده با ویرگول)، یا مقدار پیش‌فرض.</summary>
    private static async Task<decimal[]> SiblingPercentsAsync(DbConnection conn, DbTransaction? tx)
    {
        // Example: "0, 10, abc, 120" keeps 0 and 10; parts are parsed with decimal.TryParse in the
        // current culture, and a missing setting or one with no valid part returns
        // DefaultSiblingPercents.
        await using var cmd = conn.CreateCommand("SELECT SettingValue FROM SYS_Setting WHERE SettingKey = 'SiblingDiscountPercents'", tx);
        var raw = (await cmd.ExecuteScalarAsync())?.ToString();
        if (string.IsNullOrWhiteSpace(raw)) return DefaultSiblingPercents;
        var list = new List<decimal>();
        foreach (var part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (decimal.TryParse(part, out var p) && p >= 0 && p <= 100) list.Add(p);
        }
        return list.Count > 0 ? list.ToArray() : DefaultSiblingPercents;
    }

    /// <summary>ردیف پیشنهادی «تخفیف خواهر/برادر».</summary>
    public sealed record SiblingCandidate(int GuardianID, string GuardianName, int StudentID, string StudentName, string StudentCode,
        int SiblingOrder, decimal Percent, decimal ContractNet, decimal SuggestedAmount, bool AlreadyHasDiscount);

    /// <summary>
    /// Indexed by sibling order: the first student of a guardian gets 0 and is not suggested, the
    /// second 10, the third 15, and the fourth and later reuse the last entry, 20.
    /// </summary>
    public static readonly decimal[] DefaultSiblingPercents = { 0m, 10m, 15m, 20m };

    /// <summary>پیشنهاد «تخفیف خواهر/برادر»: دانش‌آموزان هر سرپرست مشترک به ترتیب شماره، با درصد ردیف از تنظیمات؛ ردیف‌های بدون درصد کنار می‌روند.</summary>
    public async Task<IReadOnlyList<SiblingCandidate>> SuggestSiblingAsync(int? academicYearId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var percents = await SiblingPercentsAsync(conn, null);
        var decimals = await BaseCurrency.DecimalsAsync(conn, null);
        // A guardian qualifies with two or more distinct students over active non-special links;
        // that count ignores student status and contracts, so after the joins a guardian may
        // contribute a single row.
        await using var cmd = conn.CreateCommand("""
            SELECT G.GuardianID, CONCAT(G.FirstName, ' ', G.LastName) AS GuardianName, S.StudentID,
              CONCAT(S.FirstName, ' ', S.LastName) AS StudentName, S.StudentCode,
              COALESCE(C.TotalAmount - C.DiscountAmount, 0) AS ContractNet,
              (SELECT COUNT(*) FROM SCH_StudentDiscount D WHERE D.FeeContractID = C.FeeContractID AND D.Reason = 'SIBLING' AND D.Status IN ('PENDING','APPROVED')) AS AlreadyHasDiscount
            FROM SCH_Guardian G
            JOIN SCH_StudentGuardian SG ON SG.GuardianID = G.GuardianID AND COALESCE(SG.IsSpecial,0)=0 AND COALESCE(SG.DeActive,0)=0
            JOIN PRS_Student S ON S.StudentID = SG.StudentID AND S.DeActive = 0
            JOIN SCH_FeeContract C ON C.StudentID = S.StudentID AND C.IsActive = 1 AND (@y IS NULL OR C.FiscalYearID = @y)
            WHERE SG.GuardianID IN (SELECT GuardianID FROM SCH_StudentGuardian SG3 WHERE COALESCE(SG3.IsSpecial,0)=0 AND COALESCE(SG3.DeActive,0)=0 GROUP BY GuardianID HAVING COUNT(DISTINCT StudentID) >= 2)
            ORDER BY SG.GuardianID, S.StudentID
            """, null);
        // Null binds DBNull, so "@y IS NULL" turns the year filter off.
        cmd.Parameters.AddWithValue("@y", (object?)academicYearId ?? DBNull.Value);
        var rows = new List<(int Gid, string Gname, int Sid, string Sname, string Scode, decimal Net, bool Has)>();
        await using (var r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync()) rows.Add((DbRows.Int(r, "GuardianID"), DbRows.Text(r, "GuardianName"), DbRows.Int(r, "StudentID"), DbRows.Text(r, "StudentName"),
                DbRows.Text(r, "StudentCode"), DbRows.Decimal(r, "ContractNet"), DbRows.Int(r, "AlreadyHasDiscount") > 0));
        }
        var result = new List<SiblingCandidate>();
        // Rows arrive ordered by guardian then StudentID, so sibling order follows ascending
        // StudentID within each guardian.
        foreach (var group in rows.GroupBy(x => x.Gid))
        {
            var order = 0;
            foreach (var row in group)
            {
                order++;
                // Orders past the array length reuse its last percentage; a row with percentage 0
                // still advances order.
                var pct = percents[Math.Min(order - 1, percents.Length - 1)];
                if (pct <= 0) continue;
                // SuggestedAmount is contract net times percent, rounded like ComputeAmount, e.g.
                // 8,000,000 at 10 percent gives 800,000.
                result.Add(new SiblingCandidate(row.Gid, row.Gname, row.Sid, row.Sname, row.Scode, order, pct, row.Net,
                    Math.Round(row.Net * pct / 100m, decimals, MidpointRounding.AwayFromZero), row.Has));
            }
        }
        return result;
    }

    /// <summary>ثبت گروهی تخفیف خواهر/برادر (در انتظار تایید) برای دانش‌آموزان انتخاب‌شده‌ای که پیشنهاد دارند و هنوز تخفیف ندارند.</summary>
    public async Task<int> CreateSiblingBatchAsync(IEnumerable<int> studentIds, int userId)
    {
        // Duplicate and non-positive IDs are dropped; a null or empty list returns 0 with no
        // database work.
        var ids = (studentIds ?? Array.Empty<int>()).Distinct().Where(x => x > 0).ToList();
        if (ids.Count == 0) return 0;
        // Suggestions cover all years because null is passed.
        var candidates = await SuggestSiblingAsync(null);
        var map = new Dictionary<int, SiblingCandidate>();
        // Students with a pending or approved sibling discount are left out; a student under
        // several guardians keeps the first row, from the lowest GuardianID.
        foreach (var c in candidates.Where(c => !c.AlreadyHasDiscount)) map.TryAdd(c.StudentID, c);
        int made = 0;
        foreach (var sid in ids)
        {
            // Selected students without a suggestion are skipped silently.
            if (!map.TryGetValue(sid, out var c)) continue;
            // CreateAsync picks the student's active contract itself and commits in its own
            // connection, so each created discount stands even if a later one fails.
            try { await CreateAsync(new SaveDiscountRequest(sid, null, DiscountKinds.Percent, c.Percent, null, DiscountReasons.Sibling, $"بورس خواهر/برادر - ردیف {c.SiblingOrder} - سرپرست {c.GuardianName}", null), userId); made++; }
            catch (InvalidOperationException) { /* قرارداد یافت نشد، مبلغ نامعتبر بود یا قرارداد قفل است */ }
        }
        // Returns the number of discounts actually created.
        return made;
    }

    /// <summary>پارامترهای فیلتر را روی دستور شمارش/فهرست مشترک می‌گذارد.</summary>
    internal static void Bind(DbCommand c, int? sid, string? st, string? rs)
    {
        // These tests must match the ones in SearchAsync that add the WHERE terms, or a
        // placeholder would be bound but unused, or used but unbound.
        if (sid.HasValue && sid.Value > 0) c.Parameters.AddWithValue("@sid", sid.Value);
        if (!string.IsNullOrWhiteSpace(st)) c.Parameters.AddWithValue("@st", st);
        if (!string.IsNullOrWhiteSpace(rs)) c.Parameters.AddWithValue("@rs", rs);
    }
}
