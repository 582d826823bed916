/*
 * Posts balanced journal entries for business events and reads account balances, all on the
 * caller's connection and optional transaction, so the caller decides when the work is committed.
 * PostEntryAsync checks that debits equal credits, resolves the cost center, draws a reference
 * number and a code, inserts one head row, then inserts each line against the head's new id.
 * BookBalanceAsync, BaseCurrencyIdAsync and FiscalYearIdAsync supply the balance, currency and
 * fiscal year values that callers need.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using daa;

namespace TeldaLio.Web.Services;

// ابزار مشترک ثبت سند دفتر برای یک رویداد (فروش، هزینه، تسویه، تسویهٔ حقوق).
public static class PosLedger
{
    // ردیف سند — برابری ساختاری (record struct)
    public readonly record struct Line(int AccountId, decimal Debit, decimal Credit, string? Notes);

    // reg_head_type تراز برای تسویهٔ صندوق
    public const int CashDifferenceRegHeadType = 76;
    public const string CashDifferenceCodePrefix = "CD";

    // مانده حساب در تاریخ — با اسکوپ BalanceScope
    public static async Task<decimal> BookBalanceAsync(DbConnection conn, DbTransaction? tx,
        int accountId, DateTime asOf)
    {
        // The scope resolved for asOf decides which column is summed and adds its own filter and
        // parameters to the query, so both must come from the same scope object.
        var scope = await BalanceScope.ResolveAsync(conn, asOf, tx);
        var obCol = scope.AddOpeningBalanceField ? daa.hnb.bUd() : daa.hnb.Fg();
        var sql = $"{daa.hnb.bHI()}{obCol}{daa.hnb.bUE()}{scope.Sql(daa.hnb.ik())}{daa.hnb.bUe()}";
        await using var cmd = tx is null ? conn.CreateCommand(sql) : conn.CreateCommand(sql, tx);
        cmd.Parameters.AddWithValue(daa.hnb.Ka(), accountId);
        scope.Bind(cmd, asOf);
        var v = await cmd.ExecuteScalarAsync();
        // An account with no matching rows yields null or DBNull, which is returned as 0m instead
        // of failing the conversion.
        return v is null or DBNull ? 0m : Convert.ToDecimal(v);
    }

    // ثبت یک سند + ردیف‌ها؛ کد ماهانهٔ regHeadCode و شمارهٔ regHeadRef.
    public static async Task<(int RegHeadId, string RegHeadCode)> PostEntryAsync(
        DbConnection conn, DbTransaction? tx, int regHeadType, string codePrefix,
        string sourceDocType, long sourceDocId, DateTime date, string? headNotes,
        IReadOnlyList<Line> lines, int userId, int fiscalYearId, int baseCurrencyId, int? centerId = null)
    {
        // توازن بدهکار/بستانکار قبل از هر نوشتار
        JournalEntryValidationService.EnsurePostingBalanced(lines.Select(l => (l.Debit, l.Credit)));
        // The center is resolved once and shared by the head and every line; if it is still null,
        // it is stored as DBNull on both.
        centerId = await DefaultCostCenterResolver.ResolveAsync(conn, tx, centerId, userId);
        var regHeadRef = await AppSequence.NextLongAsync(conn, tx, daa.hnb.BxW());
        // The code comes from codePrefix and the entry date, so a cash difference entry passed the
        // "CD" prefix gets a code starting with "CD".
        var regHeadCode = await AppSequence.NextMonthlyCodeAsync(conn, tx, codePrefix, date);
        int regHeadId;
        await using (var head = conn.CreateCommand(daa.hnb.bUF(), tx))
        {
            head.Parameters.AddWithValue(daa.hnb.hG(), regHeadRef);
            head.Parameters.AddWithValue(daa.hnb.fI(), regHeadCode);
            head.Parameters.AddWithValue(daa.hnb.fV(), date);
            head.Parameters.AddWithValue(daa.hnb.dt(), regHeadType);
            head.Parameters.AddWithValue(daa.hnb.en(), headNotes);
            head.Parameters.AddWithValue(daa.hnb.BZV(), baseCurrencyId);
            head.Parameters.AddWithValue(daa.hnb.hK(), (object?)centerId ?? DBNull.Value);
            head.Parameters.AddWithValue(daa.hnb.fl(), userId);
            head.Parameters.AddWithValue(daa.hnb.BYS(), fiscalYearId);
            head.Parameters.AddWithValue(daa.hnb.bCl(), sourceDocType);
            head.Parameters.AddWithValue(daa.hnb.bqN(), sourceDocId);
            // The head insert returns the new id as a scalar, and every line insert below uses it
            // to point at this head.
            regHeadId = Convert.ToInt32(await head.ExecuteScalarAsync());
        }
        // Lines are numbered in list order starting at 1, so a three-line entry gets 1, 2 and 3.
        var lineNo = 1;
        foreach (var l in lines)
        {
            await using var line = conn.CreateCommand(daa.hnb.bUf(), tx);
            line.Parameters.AddWithValue(daa.hnb.BYA(), regHeadId);
            line.Parameters.AddWithValue(daa.hnb.IH(), l.AccountId);
            line.Parameters.AddWithValue(daa.hnb.en(), l.Notes);
            line.Parameters.AddWithValue(daa.hnb.BZV(), baseCurrencyId);
            line.Parameters.AddWithValue(daa.hnb.bMi(), l.Debit);
            line.Parameters.AddWithValue(daa.hnb.bMJ(), l.Credit);
            line.Parameters.AddWithValue(daa.hnb.uc(), lineNo++);
            line.Parameters.AddWithValue(daa.hnb.hK(), (object?)centerId ?? DBNull.Value);
            await line.ExecuteNonQueryAsync();
        }
        return (regHeadId, regHeadCode);
    }

    public static async Task<int> BaseCurrencyIdAsync(DbConnection conn, DbTransaction? tx)
    {
        // With no transaction, the command is created without one.
        await using var cmd = tx is null ? conn.CreateCommand(daa.hnb.bLt()) : conn.CreateCommand(daa.hnb.bLt(), tx);
        var v = await cmd.ExecuteScalarAsync();
        // A null result falls back to currency id 1.
        return Convert.ToInt32(v ?? 1);
    }

    /// <summary>
    /// Delegates to FiscalYearScope with a fixed extra argument and returns its result.
    /// </summary>
    public static Task<int> FiscalYearIdAsync(DbConnection conn, DbTransaction? tx, DateTime date) =>
        FiscalYearScope.ResolveOpenAsync(conn, tx, date, daa.hnb.QU());
}
