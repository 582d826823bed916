/*
 * Builds a read-only consistency report that sets figures from the income statement, the balance
 * sheet (SoFP), the statement of changes in equity (SoCE), the cash-flow statement and raw journal
 * queries side by side. RunAsync first gets the three statements from the injected services, then
 * opens one connection that every private query helper shares. Each pair of figures goes through
 * Check, which turns it into a pass/fail item using a fixed tolerance. The report's counts and
 * AllPassed flag come from those items.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services.Accounting;

namespace TeldaLio.Web.Services;

/// <summary>Internal cross-statement consistency report (P&amp;L / SoCE / SoFP / TB).</summary>
public sealed record CrossCheckReport(
    DateTime FromDate,
    DateTime ToDate,
    bool AllPassed,
    int Total,
    int Failed,
    IReadOnlyList<CrossCheckItem> Items,
    string CurrencyCode);

/// <summary>
/// Recomputes and relates the financial statements and flags any mismatch
/// (it only reports; it never changes data).
/// </summary>
public sealed class StatementsCrossCheckService
{
    /// <summary>
    /// Largest absolute difference, after rounding to four places, that still counts as a pass; for
    /// example 100.005 against 100.00 passes and 100.02 against 100.00 fails.
    /// </summary>
    private const decimal Tolerance = 0.01m;

    /// <summary>
    /// Connection factory for the direct SQL checks; the other three fields are statement services
    /// whose results are compared against it.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    private readonly FinancialStatementsService _statements;
    private readonly EquityChangesService _equity;
    private readonly CashFlowStatementService _cashFlow;

    /// <summary>Constructor.</summary>
    public StatementsCrossCheckService(MelroliaConnectionFactory db,
        FinancialStatementsService statements,
        EquityChangesService equity,
        CashFlowStatementService cashFlow)
    {
        _db = db;
        _statements = statements;
        _equity = equity;
        _cashFlow = cashFlow;
    }

    /// <summary>Runs all cross-checks for the period and returns a pass/fail report.</summary>
    public async Task<CrossCheckReport> RunAsync(DateTime from, DateTime to)
    {
        // The balance sheet is taken at the period end only, while the income statement and SoCE
        // cover the whole range.
        var income = await _statements.GetIncomeStatementAsync(from, to);
        var balance = await _statements.GetBalanceSheetAsync(to);
        var soce = await _equity.GetAsync(from, to);

        // This single open connection is passed to every helper below, so it must stay open until
        // the report is built.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var items = new List<CrossCheckItem>();

        // (5) Assets = Liabilities + Equity.
        items.Add(Check("5", "Aktivlər = Öhdəliklər + Kapital", "Balans tənliyi",
            balance.TotalAssets, balance.TotalLiabilitiesEquity));

        // (1) Net income = statement net income.
        items.Add(Check("1", "Xalis mənfəət", "Peşəkar rəy: Mənfəət və zərər hesabatı",
            income.NetIncome, soce.NetIncome));

        // (2) SoCE closing = capital accounts in SoFP + net income + prior years' result.
        decimal capitalAccounts = await GetEquityInBalanceAsync(conn, to);
        // The expected SoCE closing total is the SoFP equity accounts plus the SoFP current and
        // prior-years result lines.
        items.Add(Check("2", "Kapital artımı", "Peşəkar rəy: Kapitalda dəyişikliklər haqqında hesabat",
            soce.ClosingTotal, capitalAccounts + balance.NetIncome + balance.PriorYearsResult));

        // (3) SoCE movement = sum of SoCE rows (Total column only).
        decimal movement = soce.ClosingTotal - soce.OpeningTotal;
        // Rows flagged IsSubtotal are left out so that only the Total column of detail rows is
        // added up.
        decimal rowSum = soce.Rows.Where(r => !r.IsSubtotal).Sum(r => r.Total);
        items.Add(Check("3", "Hərəkət ↔ sətirlərin cəmi",
            "Dövr ərzində kapital hərəkəti", movement, rowSum));

        // (4) Ledger debits = ledger credits up to the period end.
        var (debitTotal, creditTotal) = await GetLedgerTotalsAsync(conn, to);
        // Both totals are cumulative up to the period end, not limited to the range, so the check
        // tests overall double-entry balance.
        items.Add(Check("4", "Dövrün maliyyə hərəkəti (dövr sonu artım ↔ azalma)",
            "Peşəkar rəy: Pul vəsaitlərində dəyişikliklər", debitTotal, creditTotal));

        // (23) SoFP result lines = net income since the first unclosed date.
        DateTime unclosedSince = (await BalanceScope.ResolveAsync(conn, to)).UnclosedSince;
        // If the period starts on the first unclosed date, the income already computed is reused;
        // otherwise a second income statement from that date to the period end is fetched.
        decimal incomeSinceUnclosed = unclosedSince == from.Date
            ? income.NetIncome
            : (await _statements.GetIncomeStatementAsync(unclosedSince, to)).NetIncome;
        // Both SoFP result lines together should equal the income earned since the first unclosed
        // date.
        decimal balanceNet = balance.NetIncome + balance.PriorYearsResult;
        items.Add(Check("23", "Dövrün xalis mənfəəti ↔ SoFP xətti",
            "Xalis mənfəət xətti — Maliyyə vəziyyəti hesabatı ilə",
            balanceNet, incomeSinceUnclosed));

        // (22) Cash-flow closing cash = cash balance at period end.
        var cfStat = await _cashFlow.GetAsync(from, to);
        // The closing cash from the cash-flow statement is compared with an independently computed
        // cash balance at the same date.
        decimal cash = await _cashFlow.GetCashAsOfAsync(to);
        items.Add(Check("22", "Sayı dövr sonunda ↔ pul sənədləri (POS/AR/AP)",
            "Dövrün pul hərəkətləri və dövr sonu pul qalığı", cfStat.ClosingCash, cash));

        // (24) Year-end equity totals.
        var (convEntered, convConv) = await GetYearEndTotalsAsync(conn, from, to);
        // The left value is the first tuple element, which GetYearEndTotalsAsync reads from the
        // Conv column.
        items.Add(Check("24", "Dövr sonu başqa conv. ↔ pc kapital",
            "Konversiya qalasına malakdır tərəf ekvity xətləri (32.*)",
            convEntered, convConv));

        // (25) POS cash: payment splits vs posted journal lines.
        var (posCash, posCashConv) = await GetPosCashTotalsAsync(conn, from, to);
        // Left is the POS payment-split movement and right is the posted POS journal movement for
        // cash accounts.
        items.Add(Check("25", "POS dövrün pul hərəkətləri (splits ↔ qəbz)",
            "Kassaya daxil olan qəbzlənmiş nağd pul — bankdan ayrı hesabat",
            posCash, posCashConv));

        // (26) Opening entry vs prior-year carry-forward balances.
        var (carryEntered, carryConv) = await GetCarryForwardAsync(conn, to);
        // When there is no opening entry or fiscal year, both sides are zero, so this item passes.
        items.Add(Check("26", "Edən canlar ↔ conv. qalığı",
            "Edən canlarda ensure edilən kapital hesapları dövr başı qalığına malakdır",
            carryEntered, carryConv));

        // AllPassed is true only when no item failed, including the case where every figure is
        // zero.
        int failed = items.Count(i => !i.Passed);
        return new CrossCheckReport(from, to, failed == 0, items.Count, failed, items,
            income.CurrencyCode);
    }

    /// <summary>Year-end equity totals for the period.</summary>
    private static async Task<(decimal Conv, decimal Entered)> GetYearEndTotalsAsync(
        DbConnection conn, DateTime from, DateTime to)
    {
        // Only lines by user 'admin' dated from through to inclusive are read, and POS and
        // Conversion journals are excluded. Entered sums equity-group lines without closing
        // entries, while Conv also keeps closing entries, because the WHERE clause already limits
        // rows to 'admin'. ABS is applied to each sum.
        await using var cmd = conn.CreateCommand(@"
            SELECT ABS(SUM(CASE WHEN g.GroupCode = 'E' AND COALESCE(d.IsClosingEntry, 0) = 0
                                THEN d.Debit - d.Credit ELSE 0 END)) AS Entered,
                   ABS(SUM(CASE WHEN d.ModUserID = 'admin' AND g.GroupCode = 'E'
                                THEN d.Debit - d.Credit ELSE 0 END)) AS Conv
            FROM dj d LEFT JOIN frepc c ON c.AccountNumber = d.AccountNumber
                       LEFT JOIN frgroep g ON g.Number = c.AccountGroup
            WHERE d.JournalDescription NOT LIKE 'POS%'
              AND d.JournalDescription NOT LIKE 'Conversion%'
              AND d.ModUserID = 'admin'
              AND d.DMY >= @from AND d.DMY <= @to;");
        cmd.Parameters.AddWithValue("@from", from.Date);
        cmd.Parameters.AddWithValue("@to", to.Date);
        await using var r = await cmd.ExecuteReaderAsync();
        // An empty result is reported as two zeros rather than an error.
        if (!await r.ReadAsync()) return (0m, 0m);
        // The Conv column is returned first and Entered second; a NULL sum, when no rows match,
        // becomes zero.
        return (r["Conv"] is DBNull ? 0m : Convert.ToDecimal(r["Conv"]),
            r["Entered"] is DBNull ? 0m : Convert.ToDecimal(r["Entered"]));
    }

    /// <summary>POS cash: payment splits and posted journal movement for the period.</summary>
    private static async Task<(decimal Splits, decimal Posted)> GetPosCashTotalsAsync(
        DbConnection conn, DateTime from, DateTime to)
    {
        decimal splits;
        // The WHERE filter on the joined account drops splits whose cash desk or account has no
        // match, so only splits on type-4 accounts count.
        await using (var cmd = conn.CreateCommand(@"
            SELECT COALESCE(SUM(s.Debit - s.Credit), 0)
            FROM invoicepaymentsplits s
                 LEFT JOIN hcash h ON h.Number = s.CashNumber
                 LEFT JOIN frepc c ON c.AccountNumber = h.Repc
            WHERE c.AccountType1 = 4
              AND s.ModDate >= @from AND s.ModDate < @to;"))
        {
            cmd.Parameters.AddWithValue("@from", from.Date);
            // The exclusive upper bound of the day after to keeps every timestamp on the final day
            // inside the range.
            cmd.Parameters.AddWithValue("@to", to.Date.AddDays(1));
            var r = await cmd.ExecuteScalarAsync();
            splits = r == null || r is DBNull ? 0m : Convert.ToDecimal(r);
        }

        decimal posted;
        // The journal side uses the same account type and day-based range, limited to journals
        // whose description starts with 'POS'.
        await using (var cmd = conn.CreateCommand(@"
            SELECT COALESCE(SUM(d.Debit - d.Credit), 0)
            FROM dj d LEFT JOIN frepc c ON c.AccountNumber = d.AccountNumber
            WHERE c.AccountType1 = 4
              AND d.JournalDescription LIKE 'POS%'
              AND d.DMY >= @from AND d.DMY < @to;"))
        {
            cmd.Parameters.AddWithValue("@from", from.Date);
            cmd.Parameters.AddWithValue("@to", to.Date.AddDays(1));
            var r = await cmd.ExecuteScalarAsync();
            posted = r == null || r is DBNull ? 0m : Convert.ToDecimal(r);
        }
        // Both sums are rounded to four places before Check subtracts them.
        return (Math.Round(splits, 4), Math.Round(posted, 4));
    }

    /// <summary>Opening entry total for the fiscal year vs carry-forward balances of the prior year.</summary>
    private static async Task<(decimal Carry, decimal Entered)> GetCarryForwardAsync(
        DbConnection conn, DateTime asOf)
    {
        var scope = await BalanceScope.ResolveAsync(conn, asOf);
        // Without an opening entry there is nothing to compare, so the pair (0, 0) is returned.
        if (!scope.HasOpeningEntry || scope.FiscalYearID is null) return (0m, 0m);

        decimal carry;
        // Credit minus debit is summed over opening-entry lines with BaseKey 2 or 4 of the
        // resolved fiscal year.
        await using (var cmd = conn.CreateCommand(@"
            SELECT COALESCE(SUM(l.Credit - l.Debit), 0)
            FROM opening_entry_lines l
            WHERE l.FiscalYearID = @fy
              AND l.BaseKey IN (2, 4);"))
        {
            cmd.Parameters.AddWithValue("@fy", scope.FiscalYearID.Value);
            var r = await cmd.ExecuteScalarAsync();
            carry = r == null || r is DBNull ? 0m : Convert.ToDecimal(r);
        }

        // The comparison balance is the total debit of the carry-forward balances on the day
        // before the fiscal year starts.
        decimal entered = CarryForwardBalances.TotalDebit(
            await CarryForwardBalances.GetAsync(conn, null, scope.FyStart.AddDays(-1)));
        // Only the opening-entry side is rounded here, to two places.
        return (Math.Round(carry, 2), entered);
    }

    /// <summary>
    /// Builds one report item whose message is filled in only when the difference exceeds the
    /// tolerance.
    /// </summary>
    private static CrossCheckItem Check(string code, string title, string why,
        decimal left, decimal right)
    {
        // The difference is rounded before the tolerance test, so noise beyond four decimal places
        // is ignored.
        decimal diff = Math.Round(left - right, 4);
        bool ok = Math.Abs(diff) <= Tolerance;
        // The message shows the difference and both sides with two decimals; a passing item
        // carries null.
        return new CrossCheckItem(
            code, title, why, ok, left, right, diff,
            ok ? null : $"Fərq {diff:N2}: {left:N2} ≠ {right:N2}");
    }

    /// <summary>Equity accounts as reported in the SoFP (same scope).</summary>
    private static async Task<decimal> GetEquityInBalanceAsync(DbConnection conn, DateTime asOf)
    {
        // The scope decides which balance column is summed and supplies the parameters bound
        // below.
        var scope = await BalanceScope.ResolveAsync(conn, asOf);
        // Only one of two fixed column names is interpolated into the SQL, never caller input.
        string naFilter = scope.AddOpeningBalanceField ? "p.OpeningBalance" : "p.NisyaKod";
        // Each account's value is multiplied by its BaseDirection, so the sign follows the
        // account's normal side, and deleted accounts are excluded.
        await using var cmd = conn.CreateCommand($@"
            SELECT COALESCE(SUM({naFilter} * f.BaseDirection), 0)
            FROM ({FinancialStatementsService.EquitySelectSql}) f
            JOIN frepc p ON p.AccountNumber = f.AccountNumber
            WHERE p.Deleted = 0;");
        // Binding must happen after the command text is set, because the parameters belong to the
        // embedded equity subquery.
        scope.Bind(cmd, asOf);
        var r = await cmd.ExecuteScalarAsync();
        return r == null || r is DBNull ? 0m : Convert.ToDecimal(r);
    }

    private static async Task<bool> IsPeriodClosedAsync(DbConnection conn, DateTime from, DateTime to)
    {
        await using var cmd = conn.CreateCommand(
            "SELECT COUNT(*) FROM closed_periods WHERE StartDate = @from AND EndDate = @endEx;");
        cmd.Parameters.AddWithValue("@from", from.Date);
        // closed_periods is matched on its exclusive end, one day after to, so only a period with
        // exactly this start and end counts.
        cmd.Parameters.AddWithValue("@endEx", to.Date.AddDays(1));
        var r = await cmd.ExecuteScalarAsync();
        return r != null && r is not DBNull && Convert.ToInt32(r) > 0;
    }

    private static async Task<(decimal Debit, decimal Credit)> GetLedgerTotalsAsync(
        DbConnection conn, DateTime asOf)
    {
        // There is no lower date bound, so the sums cover the whole ledger up to and including the
        // asOf day.
        await using var cmd = conn.CreateCommand(
            "SELECT SUM(Debit) AS DebitTotal, SUM(Credit) AS CreditTotal FROM dj WHERE DMY < @next;");
        cmd.Parameters.AddWithValue("@next", asOf.Date.AddDays(1));
        await using var r = await cmd.ExecuteReaderAsync();
        // When no row is read, both totals are zero; otherwise each column is converted through
        // DbRows.Decimal.
        if (!await r.ReadAsync()) return (0m, 0m);
        return (DbRows.Decimal(r, "DebitTotal"), DbRows.Decimal(r, "CreditTotal"));
    }
}
