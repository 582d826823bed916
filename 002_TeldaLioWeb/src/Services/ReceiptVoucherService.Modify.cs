/*
 * Edits a stored receipt in one transaction and keeps its id and code. It checks the reason and
 * concurrency stamp, locks the row, reverses the old effects and recreates the receipt from the
 * edited values. It then stamps the modifier, compares snapshots taken before and after, and
 * writes an audit entry before committing. On any failure it rolls back, logs a blocked edit for
 * InvalidOperationException, and rethrows.
 */
using System;
using System.Data.Common;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services.Settings;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed partial class ReceiptVoucherService
{
    /// <summary>
    /// Modify an existing student receipt while preserving its voucher number.
    /// The old effects are reversed first and then applied again from the edited
    /// form values.
    /// </summary>
    public async Task<ReceiptFull?> EditAsync(int shId, EditReceiptRequest edit, int userId, UserAccountingContext ctx)
    {
        // A null reason becomes empty and is trimmed, so missing or whitespace-only reasons both
        // fail; the 500 limit counts trimmed characters.
        var reason = (edit.Reason ?? "").Trim();
        if (reason.Length == 0) throw new InvalidOperationException("برای ویرایش سند دلیل الزامی است.");
        if (reason.Length > 500) throw new InvalidOperationException("دلیل ویرایش حداکثر ۵۰۰ کاراکتر می‌تواند باشد.");
        if (string.IsNullOrWhiteSpace(edit.ConcurrencyStamp))
            throw new ReceiptConcurrencyException("این سند قبل توسط کاربر دیگری ویرایش شده است. صفحه را نوسازی کنید.");

        // The converted request is validated before any connection opens, so bad input costs no
        // database work.
        var req = edit.ToCreateRequest();
        Validate(req);
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // The lock comes first and supplies the stored date, cash box, center and code used by
            // the later steps.
            var locked = await LockForChangeAsync(conn, tx, shId, edit.ConcurrencyStamp, "گردش حساب سند ویرایشی");
            if (await ReceiptTypeAsync(conn, tx, shId) == ReceiptTypeManualLedger) throw new InvalidOperationException("این سند حسابداری دستی است و در مدیریت سند پذیرش ویرایش نمی‌شود.");
            // This snapshot is taken before reversal, so it reflects the stored receipt for the
            // student check and the audit.
            var before = await SnapshotAsync(conn, tx, shId);
            if (before.StudentID != req.StudentID) throw new InvalidOperationException("جابه‌جایی دانش‌آموز سند در این ویرایش پشتیبانی نمی‌شود. برای جلوگیری از تغییر پایه تعرفه، مقدار قبلی سند تغییر نکرده است؛ ابتدا حواله پایه مبدا/مقصد را ثبت کنید.");
            await FiscalYearScope.ResolveOpenAsync(conn, tx, locked.Date, "تاریخ سند برای ویرایش");
            req = await ApplyAccountingDefaultsAsync(conn, tx, req, userId, ctx, locked.CashBoxId, locked.CenterId);

            // Reversal must run before CreateAsync, which reuses the existing id and code instead
            // of issuing new ones.
            await ReverseEffectsAsync(conn, tx, shId, userId, ReverseMode.Edit,
                "ویرایش سند نقدی (خودکار)", locked.Date);
            await CreateAsync(conn, tx, req, userId, parentBatchId: null, existing: (shId, locked.Code));

            await using (var up = conn.CreateCommand(@"UPDATE StudentHesabs
                SET LastModifiedBy=@u, LastModifiedDate=NOW()
                WHERE SH_ID=@id", tx))
            {
                up.Parameters.AddWithValue("@u", userId);
                up.Parameters.AddWithValue("@id", shId);
                await up.ExecuteNonQueryAsync();
            }

            var after = await SnapshotAsync(conn, tx, shId);
            var lineDp = await BaseCurrency.DecimalsAsync(conn, tx);
            // An unchanged edit throws here, which rolls back the reversal and recreation already
            // done.
            if (before.SameValuesAs(after))
                throw new InvalidOperationException("در مقادیر سند یا تسویه‌ها تغییری ایجاد نشده است.");
            await auditLog.LogAsync(conn, tx, AuditLogService.ActionReceiptEdit, "po40.Sh.Crud.Edit",
                shId.ToString(), locked.Code,
                before, after with { Reason = reason },
                AuditLogService.ModuleFinance, $"سند {locked.Code} {before.StudentName} ویرایش شد؛ نقدی {BaseCurrency.Format(before.CashAmount, lineDp)} → {BaseCurrency.Format(after.CashAmount, lineDp)}؛ دلیل: {reason}");

            await tx.CommitAsync();
        }
        catch (Exception ex)
        {
            // Rollback errors are swallowed so the original exception is the one rethrown.
            try { await tx.RollbackAsync(); } catch { }
            if (ex is InvalidOperationException)
            {
                // This call takes no connection or transaction, so it is not undone by the
                // rollback.
                await auditLog.SafeLogAsync(AuditLogService.ActionReceiptEditBlocked, "po40.Sh.Crud.Edit",
                    shId.ToString(), null, null, null,
                    AuditLogService.ModuleFinance, "ویرایش سند متوقف شد؛ " + ex.Message);
            }
            throw;
        }

        // The receipt is read again after commit; a null result throws even though the edit was
        // saved.
        return await GetByIdAsync(shId) ?? throw new InvalidOperationException("سند ویرایش‌شده خوانده نشد.");
    }
}
