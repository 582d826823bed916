/*
 * Allocates document numbers inside the caller's MySQL transaction. Each method upserts a counter
 * row in invoice_sequences, reads it back with FOR UPDATE, takes a separate row id from
 * AppSequence.Invoices, and formats "prefix-yyyyMM-NNNNNN". Counters are split by month, type and
 * scope, and draft numbers use a fixed GLOBAL scope with the type codes 40 and 50.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public static class InvoiceNumberingService
{
    public const string GlobalScope = "GLOBAL";
    public const int QuotationSequenceType = 40;
    public const int PurchaseRequestSequenceType = 50;

    /// <summary>
    /// شماره‌ی بعدی برای نوع سند و سال مالی.
    /// همان connection+transaction باید باشند.
    /// </summary>
    public static async Task<(long InvoiceId, string InvoiceNo, long SeqNo, string ScopeKind)> NextNumberAsync(
        MySqlConnection conn, MySqlTransaction tx, int fiscalYearId, InvoiceType invoiceType, DateTime invoiceDate,
        string scopeKind = "GLOBAL", int userId = 0, int posId = 0)
    {
        // Year plus month, so 15 March 2024 gives "202403". The upsert and select both include
        // this value, so each month counts from 1 in its own row. The current culture's calendar
        // decides the digits.
        string yearCode = invoiceDate.ToString("yyyyMM");

        // GLOBAL در جدول به‌صورت 0 ذخیره می‌شود (UNIQUE key)؛ بقیه حالت‌ها با همان fiscal_year_id ذخیره می‌شوند
        bool isGlobal = string.Equals(scopeKind, "GLOBAL", StringComparison.OrdinalIgnoreCase);
        // The scope comparisons ignore case. For example, "pos" with posId 7 keeps fiscalYearId,
        // sets the user to 0 and the POS to 7. GLOBAL zeroes all three ids.
        int scopeFyId = isGlobal ? 0 : fiscalYearId;
        int scopeUserId = string.Equals(scopeKind, "USER", StringComparison.OrdinalIgnoreCase) ? userId : 0;
        int scopePosId = string.Equals(scopeKind, "POS", StringComparison.OrdinalIgnoreCase) ? posId : 0;

        // UPSERT اتمیک — ردیف این نوع/سال/حوزه وجود داشته باشد
        using var upsert = new MySqlCommand(
            @"INSERT INTO invoice_sequences (fiscal_year_id, invoice_type, scope_kind, scope_user_id, scope_pos_id, year_code, next_no)
              VALUES (@FyId, @Ty, @Scope, @UserId, @PosId, @Yc, 1)
              ON DUPLICATE KEY UPDATE next_no = next_no + 1", conn, tx);
        upsert.Parameters.AddWithValue("@FyId", scopeFyId);
        upsert.Parameters.AddWithValue("@Ty", (int)invoiceType);
        upsert.Parameters.AddWithValue("@Scope", scopeKind);
        upsert.Parameters.AddWithValue("@UserId", scopeUserId);
        upsert.Parameters.AddWithValue("@PosId", scopePosId);
        upsert.Parameters.AddWithValue("@Yc", yearCode);
        // The first call for a key inserts next_no = 1 and later calls add 1, so the value read
        // next is this call's number.
        await upsert.ExecuteNonQueryAsync();

        using var sel = new MySqlCommand(
            "SELECT next_no FROM invoice_sequences WHERE fiscal_year_id=@FyId AND invoice_type=@Ty AND scope_kind=@Scope AND scope_user_id<=>@UserId AND scope_pos_id<=>@PosId AND year_code=@Yc FOR UPDATE", conn, tx);
        sel.Parameters.AddWithValue("@FyId", scopeFyId);
        sel.Parameters.AddWithValue("@Ty", (int)invoiceType);
        sel.Parameters.AddWithValue("@Scope", scopeKind);
        sel.Parameters.AddWithValue("@UserId", scopeUserId);
        sel.Parameters.AddWithValue("@PosId", scopePosId);
        sel.Parameters.AddWithValue("@Yc", yearCode);
        // FOR UPDATE keeps the row locked until the transaction ends, so concurrent callers wait
        // instead of reading the same value. If the query returns null, the number is 1.
        long seqNo = Convert.ToInt64(await sel.ExecuteScalarAsync() ?? 1L);

        // The row id comes from an application-wide sequence and is unrelated to seqNo.
        long invoiceId = await AppSequence.NextLongAsync(conn, tx, AppSequence.Invoices);

        // D6 zero-pads, so seqNo 42 in March 2024 becomes prefix-202403-000042. Values above
        // 999999 print with more digits.
        string invoiceNo = $"{InvoiceTypeMeta.CodePrefix(invoiceType)}-{yearCode}-{seqNo:D6}";
        return (invoiceId, invoiceNo, seqNo, scopeKind);
    }

    /// <summary>
    /// شماره‌ی پیش‌فاکتور/درخواست خرید — سری جدا در invoice_sequences با حوزه‌ی GLOBAL، به تفکیک ماه.
    /// همان connection+transaction باید باشند.
    /// </summary>
    public static async Task<(long Id, string Number, long SeqNo)> NextDraftNumberAsync(MySqlConnection conn, MySqlTransaction tx, int saleMode, DateTime invoiceDate)
    {
        // Only saleMode 4 (quotation) and 5 (purchase request) have draft numbers. Any other mode
        // throws before the database is touched.
        var (invoiceType, prefix) = saleMode switch
        {
            4 => (QuotationSequenceType, "QUO"),
            5 => (PurchaseRequestSequenceType, "PRQ"),
            _ => throw new InvalidOperationException("این حالت سند (تجاری/سند حسابداری) شماره سند خام/پایانی ندارد.")
        };
        string yearCode = invoiceDate.ToString("yyyyMM");

        // The ids are fixed at 0 and the scope is GLOBAL, so each draft type has one counter per
        // month.
        using (var upsert = new MySqlCommand(
            @"INSERT INTO invoice_sequences (fiscal_year_id, invoice_type, scope_kind, scope_user_id, scope_pos_id, year_code, next_no)
              VALUES (0, @Ty, @Scope, 0, 0, @Yc, 1)
              ON DUPLICATE KEY UPDATE next_no = next_no + 1", conn, tx))
        {
            upsert.Parameters.AddWithValue("@Ty", invoiceType);
            upsert.Parameters.AddWithValue("@Scope", GlobalScope);
            upsert.Parameters.AddWithValue("@Yc", yearCode);
            await upsert.ExecuteNonQueryAsync();
        }

        long seqNo;
        using (var sel = new MySqlCommand(
            "SELECT next_no FROM invoice_sequences WHERE fiscal_year_id=0 AND invoice_type=@Ty AND scope_kind=@Scope AND scope_user_id=0 AND scope_pos_id=0 AND year_code=@Yc FOR UPDATE", conn, tx))
        {
            sel.Parameters.AddWithValue("@Ty", invoiceType);
            sel.Parameters.AddWithValue("@Scope", GlobalScope);
            sel.Parameters.AddWithValue("@Yc", yearCode);
            seqNo = Convert.ToInt64(await sel.ExecuteScalarAsync() ?? 1L);
        }

        long id = await AppSequence.NextLongAsync(conn, tx, AppSequence.Invoices);
        // For example, the first quotation in March 2024 gets "QUO-202403-000001".
        return (id, $"{prefix}-{yearCode}-{seqNo:D6}", seqNo);
    }
}
