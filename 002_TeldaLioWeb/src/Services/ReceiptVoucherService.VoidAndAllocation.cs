using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services.Settings;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// Global cashier receipt voucher. ONE header/many lines (cash / bank / cheque /
/// card / wire) that can allocate, partially or fully, to MANY installments of
/// the student and MANY fees at once — no installment has to be paid entirely.
/// Creating a receipt:
///   - records the fund lines,
///   - applies dated cheques to the container inbox immediately,
///   - records each installment allocation usage, recalculates those
///     installments (partial/paid) and recalculates the student,
///   - consumes open student credit first when requested (credit is useful for
///     future payments / refunds and never appears as settled until it is used),
///   - posts the voucher: DR cash/bank(s) per method (cheque NOT at face value)
///     and CR a "Student tuition fees" leaf per fee, then runs the four-level
///     operation-control validation (unbalanced → reject) and links
///     st_studentreceipts.entry_id.
/// </summary>
public sealed partial class ReceiptVoucherService
{
    // ── Concurrency / lock helpers ──────────────────────────────────────────────
    // بدون این‌ها، داشتن دو تب باز از یک رسید باعث می‌شد ثبت یک ایصال پنداری
    // یکسان دوبار اجرا شود و نتیجه بر اساس آخرین تب تعیین گردد.
    private static string StampOf(int editCount, string status) => $"{editCount}:{(status.Length == 0 ? "ACTIVE" : status)}";

    /// <summary>
    /// حذف رسید توسط فراخوانیِ عملیاتی (مثلاً لغو نام‌نویسی یک مشتری). درست مانند ابطال،
    /// اثر مالی رسید بازگردانده می‌شود.
    /// </summary>
    public async Task<ReceiptDeleteResult> DeleteAsync(int shId, int userId)
    {
        // This snapshot is read outside the transaction and is used only for the audit text. If it
        // is null, the log falls back to a message built from the id alone.
        var before = await GetByIdAsync(shId);
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // Locks the receipt row inside this transaction before anything is reversed, so two
            // concurrent deletes cannot both pass. No concurrency stamp is checked here. A receipt
            // already in VoidedStatus is rejected instead of being reversed a second time.
            var lk = await LockForChangeAsync(conn, tx, shId, null, "حذف رسید"); if (lk.Status == VoidedStatus) throw new InvalidOperationException("رسید قبلاً حذف شده است.");
            await ReverseEffectsAsync(conn, tx, shId, userId, ReverseMode.Cancel, "حذف رسید توسط فراخوانی عملیاتی (حذف از مشتریان)", DateTime.Today);
            await tx.CommitAsync();
        }
        catch { try { await tx.RollbackAsync(); } catch { } throw; }
        // This runs after the commit on the same open connection. A failure in the audit step
        // below is only written to stderr, so the delete stays committed.
        var dec = await BaseCurrency.DecimalsAsync(conn);
        try
        {
            await auditLog.LogAsync("DeleteReceipt", "Finance.Receipt", shId.ToString(), before?.Header.ShCode, null, null, "ریسیت پنداری حذف گردید",
                before is null ? $"حذف رسید (بازگردانی اثر مالی) #{shId}" :
                $"حذف رسید پنداری {before.Header.ShCode} — دانش‌آموز {before.Header.StudentName} / {before.Header.StudentCode} — مبلغ {BaseCurrency.Format(before.Header.TotalAmountBC, dec)}");
        }
        catch (Exception ex) { Console.Error.WriteLine("[rv.delete] audit: " + ex.Message); }
        return new ReceiptDeleteResult("OK", "رسید حذف گردید.");
    }

    // ── صلاحیت مرکز هزینهٔ مشتری ───────────────────────────────────────────

    /// <summary>
    /// مرکز هزینهٔ مالی مشتری؛ اگر مشتری مرکز هزینه نداشته باشد null برمی‌گردد.
    /// </summary>
    private static async Task<int?> GetStudentCostCenterAsync(DbConnection conn, DbTransaction tx, int studentId)
    {
        await using var cmd = conn.CreateCommand(
            "SELECT cost_center_id FROM fin_students WHERE sm_student = @s AND is_deleted=0 LIMIT 1", tx);
        cmd.Parameters.AddWithValue("@s", studentId);
        var v = await cmd.ExecuteScalarAsync();
        // Returns null both when the student row is missing and when cost_center_id is NULL.
        return v is null or DBNull ? null : Convert.ToInt32(v);
    }

    /// <summary>
    /// Passing existing as null makes the shared apply path act as a fresh create.
    /// </summary>
    public Task<int> CreateCoreAsync(DbConnection conn, DbTransaction tx, CreateReceiptRequest req, int userId, int? parentBatchId = null)
        => CreateAsync(conn, tx, req, userId, parentBatchId, existing: null);

    // ── کمکی اعتبار مشتری ──────────────────────────────────────────────────

    /// <summary>مانده اعتبار باز (مصرف‌نشده) مشتری = جمع remaining_amount شارژها.</summary>
    private static async Task<decimal> OpenCreditAsync(DbConnection conn, DbTransaction? tx, int studentId)
    {
        await using var cmd = conn.CreateCommand(
            "SELECT COALESCE(SUM(remaining_amount),0) FROM student_credits WHERE sm_student=@s AND is_deleted=0 AND remaining_amount>0", tx);
        cmd.Parameters.AddWithValue("@s", studentId);
        var v = await cmd.ExecuteScalarAsync();
        // COALESCE makes a student with no open credit return 0 rather than null.
        return v is null or DBNull ? 0m : Convert.ToDecimal(v);
    }

    /// <summary>مصرف FIFO اعتبار از شارژهای قدیمی، با رابطه credit_usages.</summary>
    private static async Task ConsumeCreditAsync(DbConnection conn, DbTransaction tx, int studentId, int shId, decimal amount)
    {
        int md = await BaseCurrency.DecimalsAsync(conn, tx);
        await using var cmd = conn.CreateCommand(
            "SELECT sm_student_credit, remaining_amount FROM student_credits WHERE sm_student=@s AND is_deleted=0 AND remaining_amount>0 ORDER BY credit_date, sm_student_credit FOR UPDATE", tx);
        cmd.Parameters.AddWithValue("@s", studentId);
        var credits = new List<(int Id, decimal Remaining)>();
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync()) credits.Add((Convert.ToInt32(r["sm_student_credit"]), Convert.ToDecimal(r["remaining_amount"])));
        decimal left = amount;
        foreach (var (cid, rem) in credits)
        {
            // 0.005 is the tolerance below which a leftover counts as zero, so sub-cent residue
            // does not create an extra usage row.
            if (left <= 0.005m) break;
            // Example: with credits of 40 and 100 and an amount of 70, the first credit gives 40
            // and the second gives 30.
            decimal take = Math.Min(rem, left);
            await using var use = conn.CreateCommand(
                "INSERT INTO credit_usages(sm_student_credit, int_receipt_ref, used_amount, used_at) VALUES(@cid,@sh,@amt,now())", tx);
            use.Parameters.AddWithValue("@cid", cid);
            use.Parameters.AddWithValue("@sh", shId);
            use.Parameters.AddWithValue("@amt", take);
            await use.ExecuteNonQueryAsync();
            left -= take;
        }
        // Usage rows are already inserted when this throws. Undoing them depends on the caller
        // rolling back the transaction.
        if (left > 0.005m)
            throw new InvalidOperationException($"اعتبار کافی نیست (مطلوب {BaseCurrency.Format(amount, md)}، باقی {BaseCurrency.Format(left, md)}).");
    }

    /// <summary>
    /// پیشنهاد تخصیص خودکار مبلغ به اقساط باز مشتری به ترتیب نمایش فیش‌ها — قابل
    /// دستکاری در واسط کاربر. خروجی: سطرهای تخصیص متناسب با مانده واقعی اقساط.
    /// </summary>
    private static async Task<List<ReceiptAllocationRequest>> PlanAllocationsAsync(System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction tx, int studentId, decimal amount, bool lockRows)
    {
        await using var cmd = conn.CreateCommand(
            "SELECT i.sm_student_installments, i.remaining_amount, COALESCE(f.appearance_order,100000) AS ap " +
            "FROM fin_student_installments i JOIN data_batch_items it ON it.row_id=i.data_batch_item_id " +
            "JOIN fin_fees f ON f.sm_feeterm=it.fi_fee " +
            "WHERE i.sm_student=@s AND i.is_deleted=0 AND i.remaining_amount>0 AND f.is_deleted=0 " +
            "ORDER BY ap, f.sm_fee" + (lockRows ? " FOR UPDATE" : ""),
            tx);
        cmd.Parameters.AddWithValue("@s", studentId);
        var plan = new List<ReceiptAllocationRequest>();
        decimal left = amount;
        await using var r = await cmd.ExecuteReaderAsync();
        // Installments are walked by fee appearance order (100000 when unset) and then by fee id.
        // Example: an amount of 150 over remainders of 100 and 80 yields 100 and 50.
        while (await r.ReadAsync() && left > 0.005m)
        {
            decimal rem = Convert.ToDecimal(r["remaining_amount"]);
            decimal take = Math.Min(rem, left);
            // Only the stored amount is rounded to 2 decimals; left is reduced by the unrounded
            // take.
            plan.Add(new ReceiptAllocationRequest(Convert.ToInt32(r["sm_student_installments"]), Math.Round(take, 2)));
            left -= take;
        }
        return plan;
    }

    public async Task<AllocationPreview> PreviewAllocationAsync(int studentId, decimal amount, decimal useCredit)
    {
        // The preview uses its own connection with no transaction or locks, so its figures can
        // differ from what is applied later.
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        decimal openCredit = await OpenCreditAsync(conn, tx: null, studentId);
        // The requested credit is clamped to the range 0 to openCredit. Example: requesting 500
        // against 120 of open credit uses 120.
        useCredit = Math.Max(0m, Math.Min(useCredit, openCredit));
        var rows = await GetOpenInstallmentsAsync(studentId, null);
        var alloc = new List<AllocationPreviewLine>();
        decimal useLeft = useCredit, payLeft = Math.Max(0m, amount), payUsed = 0m;
        // The preview orders installments by due date and then installment number. This is not the
        // fee appearance order used by PlanAllocationsAsync.
        foreach (var r in rows.OrderBy(x => x.DueDate).ThenBy(x => x.InstallmentNo))
        {
            decimal rem = r.RemainingAmount; if (rem <= 0.005m) continue;
            // Within each installment, credit is applied before cash. Example: remainder 100,
            // credit 30, payment 200 gives CREDIT 30 and PAYMENT 70, leaving 130 of payment.
            decimal uC = Math.Min(rem, useLeft); useLeft -= uC; rem -= uC;
            decimal uP = Math.Min(rem, payLeft); payLeft -= uP;
            if (uC > 0) alloc.Add(new AllocationPreviewLine(r.InstallmentID, r.FeeName, r.InstallmentNo, r.DueDate, r.RemainingAmount, Math.Round(uC, 2), "CREDIT"));
            if (uP > 0) alloc.Add(new AllocationPreviewLine(r.InstallmentID, r.FeeName, r.InstallmentNo, r.DueDate, r.RemainingAmount, Math.Round(uP, 2), "PAYMENT"));
            // payUsed counts credit and cash together, so it is the total settled amount.
            payUsed += uC + uP;
            if (useLeft <= 0.005m && payLeft <= 0.005m) break;
        }
        // The second value is the credit actually used, and payLeft is the cash that no open
        // installment absorbed.
        return new AllocationPreview(amount, useCredit - useLeft, Math.Round(payUsed, 2), Math.Round(payLeft, 2), openCredit, alloc);
    }

    // ── باطل کردن رسید مالی ────────────────────────────────────────────────

    /// <summary>
    /// ابطال رسید مالی: بازگردانی اثر مالی با حالت «ReverseMode.Cancel» در یک تراکنش،
    /// همراه با ثبت در گزارش ممیزی.
    /// </summary>
    public async Task VoidAsync(int shId, string reason, int userId, string? concurrencyStamp = null)
    {
        // A null reason is treated as empty. The trimmed reason must be 1 to 500 characters before
        // any database work starts.
        reason = (reason ?? "").Trim();
        if (reason.Length == 0) throw new InvalidOperationException("شرح دلیل ابطال الزامی است.");
        if (reason.Length > 500) throw new InvalidOperationException("شرح دلیل ابطال نباید بیشتر از ۵۰۰ حرف باشد.");
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // The caller's concurrencyStamp is checked while locking, so a stale tab is rejected
            // rather than voiding on outdated data.
            var st0 = await LockForChangeAsync(conn, tx, shId, concurrencyStamp, "ابطال رسید");
            // The snapshot is taken before the reversal so the audit entry records the state prior
            // to voiding.
            var before = await SnapshotAsync(conn, tx, shId);
            int dec = await BaseCurrency.DecimalsAsync(conn, tx);
            await ReverseEffectsAsync(conn, tx, shId, userId, ReverseMode.Cancel, reason, DateTime.Today);
            // The audit entry is written inside the transaction, so the void and its log commit or
            // roll back together.
            await auditLog.LogAsync(conn, tx, "VoidReceipt", "Finance.Receipt", shId.ToString(), st0.Code,
                before, new { Status = "VOIDED", Reason = reason }, "ریسیت پنداری حذف گردید",
                $"ابطال ریسیت مالی {st0.Code} — دانش‌آموز {before.StudentName} — مبلغ {BaseCurrency.Format(before.CashAmount, dec)} — دلیل: {reason}");
            await tx.CommitAsync();
            return;
        }
        catch (Exception ex) { try { await tx.RollbackAsync(); } catch { } if (ex is InvalidOperationException) await auditLog.SafeLogAsync("VoidReceiptFailed", "Finance.Receipt", shId.ToString(), null, null, null, "ریسیت پنداری حذف گردید", "ابطال ناموفق: " + ex.Message); throw; }
    }

    // ── اصل اثر مالی رسید (برای ابطال و ویرایش) ─────────────────────────

    /// <summary>
    /// بازگرداندن اثر مالی یک رسید؛ مشترک بین «ابطال/حذف» و «ویرایش رسید».
    /// Cancel → رسید باطل می‌شود؛ Edit → تخصیص‌های رسید برداشته می‌شود تا دوباره ثبت شود.
    /// در هر دو حالت اقساط بازمحاسبه و سند حسابداری رسید برگشت داده می‌شود.
    /// </summary>
    private async Task ReverseEffectsAsync(DbConnection conn, DbTransaction tx, int shId, int userId, ReverseMode mode, string reason, DateTime reversalDate)
    {
        string verb = mode == ReverseMode.Edit ? "ویرایش رسید" : "ابطال رسید";

        // اگر بازپرداخت بازگشت اضافه روی این رسید ثبت شده باشد، بازگردانی ممنوع است.
        await using (var chkRefund = conn.CreateCommand(
            "SELECT refund_sh FROM student_credit_returns WHERE is_deleted=0 AND refund_sh=@sh LIMIT 1", tx))
        {
            chkRefund.Parameters.AddWithValue("@sh", shId);
            // Convert.ToString turns a missing row into an empty string, so only an actual linked
            // refund blocks the reversal.
            var r1 = Convert.ToString(await chkRefund.ExecuteScalarAsync());
            if (!string.IsNullOrEmpty(r1))
                throw new InvalidOperationException($"{verb} ممکن نیست - این ایصال به بازپرداخت اضافه پرداخت (سفارش #{r1}) متصل است. ابتدا آن بازپرداخت را بردارید.");
        }

        await using (var chkRefund = conn.CreateCommand(
            "SELECT refund_sh FROM student_payment_refunds WHERE is_deleted=0 AND refund_sh=@sh LIMIT 1", tx))
        {
            chkRefund.Parameters.AddWithValue("@sh", shId);
            var r2 = await chkRefund.ExecuteScalarAsync();
            if (r2 != null && r2 is not DBNull)
                throw new InvalidOperationException($"این رسید به بازپرداخت #{r2} متصل است؛ {verb} ممکن نیست. ابتدا آن بازپرداخت را بردارید.");
        }

        var instIds = new List<int>();
        // Installment ids are collected before the allocations are deleted. The query has no
        // is_deleted filter, so every installment this receipt ever touched gets recalculated.
        await using (var chkRefund = conn.CreateCommand(
            "SELECT DISTINCT sm_student_installments FROM fin_student_receipts WHERE sh_file=@sh", tx))
        {
            chkRefund.Parameters.AddWithValue("@sh", shId);
            await using var ar = await chkRefund.ExecuteReaderAsync();
            while (await ar.ReadAsync()) instIds.Add(ar.GetInt32(0));
        }

        // اعتبار مرتبط با این رسید؛ اگر بخشی از آن مصرف شده باشد، بازگردانی ممنوع است.
        int? creditId = null;
        await using (var chkRefund = conn.CreateCommand(
            "SELECT c.sm_student_credit, COALESCE(SUM(u.used_amount),0), MAX(u.used_ref) FROM student_credits c LEFT JOIN credit_usages u ON u.sm_student_credit=c.sm_student_credit AND u.is_deleted=0 " +
            "WHERE c.sh_file=@sh AND c.is_deleted=0 GROUP BY c.sm_student_credit", tx))
        {
            chkRefund.Parameters.AddWithValue("@sh", shId);
            decimal used = 0; string? usedBy = null;
            await using var ar = await chkRefund.ExecuteReaderAsync();
            // The credit this receipt created is read with what other receipts have used of it.
            // Reversal is refused when more than 0.005 of it is already used.
            if (await ar.ReadAsync())
            {
                creditId = ar.GetInt32(0); used = ar.GetDecimal(1); usedBy = ar.IsDBNull(2) ? null : ar.GetString(2);
            }
            if (creditId is not null && used > 0.005m)
                throw new InvalidOperationException($"{verb} ممکن نیست - بخشی از اعتبار مشتری روی این سند مصرف شده است ({usedBy}). ابتدا مصرف‌های بعدی را قبل از بازگردانی باطل کنید.");
        }

        if (mode == ReverseMode.Cancel)
        {
            // Cancel soft-deletes the allocation rows and the credit usages and marks the payment
            // lines cancelled with reason, user and time. The payments stay as rows so the void remains traceable.
            await using var cmd = conn.CreateCommand(
                "UPDATE fin_student_receipts SET is_deleted=1 WHERE sh_file=@sh; " +
                "UPDATE credit_usages SET is_deleted=1 WHERE int_receipt_ref=@sh; " +
                "UPDATE fin_payments SET is_cancelled=1, cancellation_reason=@r, cancelled_by=@u, cancelled_at=now() WHERE sh_file=@sh", tx);
            cmd.Parameters.AddWithValue("@sh", shId);
            cmd.Parameters.AddWithValue("@u", userId);
            cmd.Parameters.AddWithValue("@r", reason);
            await cmd.ExecuteNonQueryAsync();
            if (creditId is int cid)
            {
                // In Cancel mode the linked credit is only flagged deleted and keeps its
                // remaining_amount. The Edit branch below also zeroes it.
                await using var cancel = conn.CreateCommand(
                    "UPDATE student_credits SET is_deleted=1 WHERE sm_student_credit=@cid", tx);
                cancel.Parameters.AddWithValue("@cid", cid);
                await cancel.ExecuteNonQueryAsync();
            }
        }
        else
        {
            // Edit removes only the allocations and the credit usages. Payment lines are left
            // uncancelled because the caller re-applies the receipt afterwards.
            await using var cmd = conn.CreateCommand(
                "UPDATE fin_student_receipts SET is_deleted=1 WHERE sh_file=@sh; " +
                "UPDATE credit_usages SET is_deleted=1 WHERE int_receipt_ref=@sh", tx);
            cmd.Parameters.AddWithValue("@sh", shId);
            await cmd.ExecuteNonQueryAsync();
            if (creditId is int cid)
            {
                await using var cancel = conn.CreateCommand(
                    "UPDATE student_credits SET remaining_amount=0, is_deleted=1 WHERE sm_student_credit=@cid", tx);
                cancel.Parameters.AddWithValue("@cid", cid);
                await cancel.ExecuteNonQueryAsync();
            }
        }

        // Recalculation must run after the allocation rows above are deleted. Otherwise the
        // installments would still count this receipt's payments.
        foreach (var instId in instIds)
            await StudentInstallmentAccountingService.RecalculateAsync(conn, tx, instId, userId);

        // Copies the student's total debit, credit and balance from the int_item_mounting row
        // keyed by this receipt. If no such row exists, nothing is updated.
        await using (var chkRefund = conn.CreateCommand(
            "UPDATE fin_students s JOIN int_item_mounting c ON c.sh_file=@sh SET s.total_debit=c.brdr_sdebt, s.total_credit=c.brdr_scredit, s.balance=c.sdebtor_credit " +
            "WHERE s.sm_student IN (SELECT i.sm_student FROM fin_student_installments i JOIN fin_student_receipts fr ON fr.sm_student_installments=i.sm_student_installments WHERE fr.sh_file=@sh)", tx))
        {
            chkRefund.Parameters.AddWithValue("@sh", shId);
            await chkRefund.ExecuteNonQueryAsync();
        }

        // The journal reversal comes last, so any refusal raised above leaves the ledger
        // untouched. Edit passes the reason unchanged, while Cancel prefixes a fixed reversal
        // text.
        await posting.ReverseJournalEntryAsync(
            conn, tx, "FIN_RECEIPT", shId, reversalDate, userId,
            mode == ReverseMode.Edit
                ? reason
                : "بازگشت سند اصل جهت باطل کردن رسید دریافت: " + reason);
    }

    // ── منبع اصلی حساب‌های پیش‌فرض (نقش کاربر / پیش‌فرض CF) ───────────────

    /// <summary>
    /// اعمال حساب صندوق و مرکز هزینهٔ پیش‌فرض کاربر روی درخواست رسید؛ مقادیر ذخیره‌شدهٔ
    /// رسید قبلی (در ویرایش) به سرویس پیش‌فرض‌ها داده می‌شود.
    /// </summary>
    private static async Task<CreateReceiptRequest> ApplyAccountingDefaultsAsync(
        DbConnection conn, DbTransaction tx, CreateReceiptRequest req, int userId,
        UserAccountingContext? ctx, int? storedCash, int? storedCenter)
    {
        // The user's defaults are resolved only when the caller did not pass a context.
        ctx ??= await AccountingDefaultsService.ResolveAsync(conn, tx, userId, AccountingDocKind.General, true, true);
        var cash = await AccountingDefaultsService.ApplyCashAsync(conn, tx, ctx, req.CashBoxAccountID, storedCash, true);
        var cc = await AccountingDefaultsService.ApplyCostCenterAsync(conn, tx, ctx, req.CenterID, storedCenter, false);
        // The cash result is dereferenced with ! here, while the cost center may remain null.
        return req with { CashBoxAccountID = cash!.Value, CenterID = cc };
    }
}
