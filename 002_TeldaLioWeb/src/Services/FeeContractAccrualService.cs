/*
 * Posts a balanced two-line accrual journal entry for an approved fee contract, inside a
 * transaction the caller supplies. The policy read by GetRevenuePolicyAsync goes into
 * RequiresAccrualEntry, and PostAccrualAsync stops early unless that check passes.
 * PostAccrualAsync then resolves the receivable account, locks the student head row, and finds the
 * base currency and the fiscal year covering today. It hands the lines to
 * AccountingPostingService. Every query uses the same connection and transaction, and any missing
 * account, student record or fiscal year throws before anything is posted.
 */
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>
/// Posts the accrual journal entry for a fee contract when it is approved.
/// The policy is read from SGT_FeeRevenuePolicy (single row). Only the "Accrual" and
/// "PerMonth" policies post an entry at approval.
/// </summary>
public static class FeeContractAccrualService
{
    /// <summary>
    /// Returned when the policy table has no row or holds a blank value.
    /// </summary>
    public const string DefaultPolicy = "Accrual";

    /// <summary>Read the active policy from the DB. Returns "Accrual" if no policy is set.</summary>
    public static async Task<string> GetRevenuePolicyAsync(DbConnection conn, DbTransaction? tx = null)
    {
        // Picks the row with the lowest FeeRevPolID if several exist.
        await using var cmd = conn.CreateCommand(@"
SELECT Policy
FROM SGT_FeeRevenuePolicy
ORDER BY FeeRevPolID
LIMIT 1", tx);
        var val = await cmd.ExecuteScalarAsync();
        // Null and DBNull both become null, so the next line can fall back to the default.
        var policy = val == null || val == DBNull.Value ? null : Convert.ToString(val);
        // Whitespace-only values also fall back, and other values are trimmed but keep their case,
        // e.g. " perMonth " becomes "perMonth"; RequiresAccrualEntry compares ignoring case.
        return string.IsNullOrWhiteSpace(policy) ? DefaultPolicy : policy.Trim();
    }

    /// <summary>True when the approval step should post an accrual JE.</summary>
    public static bool RequiresAccrualEntry(string? policy) =>
        !string.IsNullOrWhiteSpace(policy) &&
        (policy.Equals("Accrual", StringComparison.OrdinalIgnoreCase) ||
         policy.Equals("PerMonth", StringComparison.OrdinalIgnoreCase));

    /// <summary>Post the accrual journal entry when the active revenue recognition policy requires it.</summary>
    public static async Task PostAccrualAsync(
        DbConnection conn, DbTransaction tx,
        int studentId,
        int contractId,
        decimal totalAmount,
        string? policy,
        int userId,
        string sourceDocType = "SCH_CONTRACT")
    {
        // Other policies, and totals of zero or less, return silently without posting.
        if (!RequiresAccrualEntry(policy) || totalAmount <= 0m) return;

        // The null-forgiving operator holds because RequiresAccrualEntry already rejected null or
        // blank policies.
        var isPerMonth = policy!.Equals("PerMonth", StringComparison.OrdinalIgnoreCase);
        // "PerMonth" uses rule key "ACReceivablesPerMonth" with fallback account code "1120", and
        // "Accrual" uses "ACReceivables" with "1100".
        var receivableRuleKey = isPerMonth ? "ACReceivablesPerMonth" : "ACReceivables";
        var defaultReceivableCode = isPerMonth ? "1120" : "1100";

        var arAccountId = await GetRuleAccountIDAsync(conn, tx, receivableRuleKey, defaultReceivableCode);
        // Null means neither the rule key nor the fallback account code matched.
        if (!arAccountId.HasValue)
            throw new InvalidOperationException($"Accounting rule key '{receivableRuleKey}' is missing or not assigned to an account. Set up accounting algorithms before approving fee contracts.");

        // FOR UPDATE keeps the student head row locked until the transaction ends, so concurrent
        // postings for the same student wait on each other.
        await using var studentCommand = conn.CreateCommand(@"
SELECT StudentHeadID
FROM SCH_StudentHead
WHERE StudentID = @sid
FOR UPDATE;", tx);
        studentCommand.Parameters.AddWithValue("@sid", studentId);
        var studentHeadRaw = await studentCommand.ExecuteScalarAsync();
        if (studentHeadRaw == null || studentHeadRaw == DBNull.Value)
            throw new InvalidOperationException("Student does not have a student record.");
        // This ID becomes the AccountID of the debit line below.
        var studentHeadId = Convert.ToInt32(studentHeadRaw);

        var baseCurrId = await GetBaseCurrencyIdAsync(conn, tx);
        var fiscalYearId = await GetFiscalYearIdAsync(conn, tx, DateTime.Today);
        if (!fiscalYearId.HasValue)
            throw new InvalidOperationException("No open fiscal year covers today.");
        var fy = fiscalYearId.Value;

        var desc = $"Accrual for approved contract #{contractId}";

        // Both lines carry totalAmount, so the entry balances: for 500, the student head account
        // is debited 500 and the receivable account is credited 500.
        var lines = new List<JournalLinePosting>
        {
            new()
            {
                AccountID = studentHeadId, DebitBC = totalAmount, CreditBC = 0m, Notes = desc
            },
            new()
            {
                AccountID = arAccountId.Value, DebitBC = 0m, CreditBC = totalAmount, Notes = desc
            }
        };

        var costCenterId = await DefaultCostCenterResolver.ResolveAsync(conn, tx, null, userId);

        // Base currency serves as both the document and local currency, with rate 1, so the
        // amounts post unchanged.
        await new AccountingPostingService().CreateJournalEntryAsync(
            conn, tx, contractId, sourceDocType,
            "AccrualApproval", DateTime.Today, baseCurrId, baseCurrId, 1m, costCenterId,
            $"Accrual journal entry for fee contract #{contractId}", userId, fy, lines, "Sch");
    }

    // ── shared helpers ────────────────────────────────────────────────────

    internal static async Task<int?> GetRuleAccountIDAsync(DbConnection conn, DbTransaction tx,
        string ruleKey, string defaultCode)
    {
        // A rule row whose ACID is NULL yields DBNull and falls through to the account-code
        // lookup.
        await using var command = conn.CreateCommand(@"
SELECT ACID
FROM SGT_Algorithms
WHERE AlgorithmKey = @k
ORDER BY AlgorithmID
LIMIT 1", tx);
        command.Parameters.AddWithValue("@k", ruleKey);
        var raw = await command.ExecuteScalarAsync();
        // A configured rule wins over the default code.
        if (raw != null && raw != DBNull.Value) return Convert.ToInt32(raw);

        await using var fallback = conn.CreateCommand(@"
SELECT AccountID
FROM ACC_Accounts
WHERE AccountCode = @code
LIMIT 1", tx);
        fallback.Parameters.AddWithValue("@code", defaultCode);
        raw = await fallback.ExecuteScalarAsync();
        // Null tells the caller that no account could be found.
        return raw != null && raw != DBNull.Value ? Convert.ToInt32(raw) : null;
    }

    internal static async Task<int> GetBaseCurrencyIdAsync(DbConnection conn, DbTransaction tx)
    {
        await using var cmd = conn.CreateCommand(@"
SELECT BaseCurrencyId
FROM PRF_FundHead
WHERE IsDeleted = 0
LIMIT 1", tx);
        var raw = await cmd.ExecuteScalarAsync();
        // Defaults to currency ID 1 when no undeleted fund head exists.
        return raw == null || raw == DBNull.Value ? 1 : Convert.ToInt32(raw);
    }

    internal static async Task<int?> GetFiscalYearIdAsync(DbConnection conn, DbTransaction tx, DateTime date)
    {
        await using var cmd = conn.CreateCommand(@"
SELECT FiscalYearId
FROM ACC_FiscalYears
WHERE @d BETWEEN StartDate AND EndDate
  AND IsDeleted = 0
LIMIT 1", tx);
        // Time is stripped, and BETWEEN includes both StartDate and EndDate.
        cmd.Parameters.AddWithValue("@d", date.Date);
        var raw = await cmd.ExecuteScalarAsync();
        return raw == null || raw == DBNull.Value ? null : Convert.ToInt32(raw);
    }

    /// <summary>
    /// Writes one entry line with exchange rate 1, FundAccount 0 and CreatedBy 0, using the base
    /// currency for both currency columns.
    /// </summary>
    private static async Task InsertRegLineAsync(
        DbConnection conn, DbTransaction tx, int regHeadId, int accId,
        decimal drBC, decimal crBC, int baseCurrId, int lineNo, string? notes,
        int? centerId = null)
    {
        await using var cmd = conn.CreateCommand(@"
INSERT INTO ACC_RegJEntryLines
  (CenterID, RegJEntryHeadID, LineMemo, AccountID, AmountDebit, AmountCredit, FundAccount,
   CurrencyId, LocalCurrencyId, ExchangeRate, ExchangeRateDebit, ExchangeRateCredit,
   DebitBC, CreditBC, LineNumber, CreatedDate, CreatedBy)
VALUES
  (@cid, @reg, @memo, @acc, @dr, @cr, 0,
   @cur, @base, 1, @base, @base, @drBC, @crBC, @ln, NOW(), 0);", tx);
        // Null centerId and notes are stored as database NULL.
        cmd.Parameters.AddWithValue("@cid", (object?)centerId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@reg", regHeadId);
        cmd.Parameters.AddWithValue("@acc", accId);
        cmd.Parameters.AddWithValue("@memo", (object?)notes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cur", baseCurrId);
        cmd.Parameters.AddWithValue("@base", baseCurrId);
        cmd.Parameters.AddWithValue("@drBC", drBC);
        cmd.Parameters.AddWithValue("@crBC", crBC);
        cmd.Parameters.AddWithValue("@ln", lineNo);
        await cmd.ExecuteNonQueryAsync();
    }
}
