/*
 * Blocks a batch of payment lines from being written when it would push any known cash account
 * below zero. EnsureAsync first skips exempt source types, then sums each account's net flow in
 * memory. It looks up which outflowing accounts exist in cash_accounts, queries each one's ledger
 * balance on the same connection and optional transaction, and throws with the account name and
 * formatted amounts.
 */
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>
/// 付款明細「現金乾淨原則」守門：本次明細若使任一現金帳戶餘額跌破 0，即拒絕寫入。
/// </summary>
public static class CashBoxGuard
{
    /// <summary>錯誤訊息結尾之說明文字。</summary>
    private const string ViolationMessagePrefix =
        "付款明細導致現金無著；付款／預支／代轉不認成本，須先入帳收回該款項。";

    /// <summary>判斷來源單據類型是否豁免守門（沖銷、前期修訂、年度開帳等）。</summary>
    public static bool IsExempt(string? sourceDocType)
    {
        // Null becomes empty, so a missing type is never exempt; any type ending in "_reversal",
        // e.g. "payment_reversal", is exempt.
        var t = sourceDocType ?? string.Empty;
        return t.EndsWith("_reversal", StringComparison.Ordinal)
            || t is "prior_account_reversal" or "year_opening" or "void";
    }

    /// <summary>依帳戶彙總即將寫入之明細淨額（cash_in − cash_out）；淨流出的現金帳戶若其
    /// 現有餘額加上淨額小於 0，即 throw <see cref="InvalidOperationException"/>。</summary>
    /// <param name="conn">已開啟之 MySQL 連線。</param>
    /// <param name="tx">選用，與主交易共用。</param>
    /// <param name="lines">即將寫入的付款明細逐筆 (account_id, cash_in, cash_out)。</param>
    /// <param name="sourceDocType">選用，來源單據類型；屬豁免類型時直接跳過。</param>
    public static async Task EnsureAsync(DbConnection conn,
        DbTransaction? tx,
        IEnumerable<(int accountId, decimal cashIn, decimal cashOut)> lines,
        string? sourceDocType = null)
    {
        if (IsExempt(sourceDocType))
            return;

        // Only net outflows matter; e.g. lines (5, 100 in, 0 out) and (5, 0 in, 150 out) net to
        // −50 for account 5, which passes the −0.0001 filter.
        var deficits = lines
            .GroupBy(l => l.accountId)
            .Select(g => (accountId: g.Key, net: g.Sum(x => x.cashIn - x.cashOut)))
            .Where(x => x.net < -0.0001m)
            .ToList();
        if (deficits.Count == 0)
            return;

        // 帳戶編號恆為 typed int，字面值內插安全。
        var ids = string.Join(",", deficits.Select(x => x.accountId));

        var cash = new Dictionary<int, string>();
        await using (var cmd = conn.CreateCommand(
            $"SELECT id, account_name FROM cash_accounts WHERE id IN ({ids})", tx))
        await using (var rd = await cmd.ExecuteReaderAsync())
            while (await rd.ReadAsync())
                cash[rd.GetInt32(0)] = rd.IsDBNull(1) ? string.Empty : rd.GetString(1);

        // Deficit accounts with no row in cash_accounts are never balance-checked, here or in the
        // loop below.
        if (cash.Count == 0)
            return;

        foreach (var (accountId, delta) in deficits.Where(x => cash.ContainsKey(x.accountId)))
        {
            await using var cmd = conn.CreateCommand(
                "SELECT COALESCE(SUM(cash_in - cash_out), 0) FROM cash_transactions WHERE cash_account_id=@id", tx);
            cmd.Parameters.AddWithValue("@id", accountId);
            var balance = Convert.ToDecimal(await cmd.ExecuteScalarAsync() ?? 0m);
            // A half-cent tolerance absorbs rounding; e.g. balance 30 plus delta −50 gives −20,
            // which throws.
            if (balance + delta < -0.005m)
            {
                // The currency's decimal places are only fetched once a violation is found.
                var decimals = await BaseCurrency.DecimalsAsync(conn, tx);
                throw new InvalidOperationException(
                    $"付款明細導致現金帳戶「{cash[accountId]}」餘額 {BaseCurrency.Format(balance, decimals)} " +
                    $"不足支付 {BaseCurrency.Format(-delta, decimals)}，"
                    + ViolationMessagePrefix);
            }
        }
    }
}
