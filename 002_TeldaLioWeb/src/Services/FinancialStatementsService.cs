/*
 * Builds income statement, balance sheet and profit-and-loss reports from invoice ledger rows,
 * using one opened connection per report. Each public method reads the currency code and then
 * fetches per-account lines. GetPeriodAccountLinesAsync covers a date window and
 * GetCumulativeAccountLinesAsync covers everything up to a date. Both join accounts to their root
 * category through the shared recursive category CTE, and ReadLines turns the raw sums into signed
 * closing balances. Lines are split by root category, grouped into level-1 sections and totalled.
 * The balance sheet also adds the unclosed result from GetUnclosedResultsAsync, and the
 * comparative option repeats the queries one year back.
 */
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

public sealed class FinancialStatementsService
{
    /// <summary>
    /// Only creates connections; every report method disposes the connection it gets from here
    /// before returning.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;

    public FinancialStatementsService(MelroliaConnectionFactory db) => _db = db;

    /// <summary>Equity accounts and the sign that turns their balance into equity.</summary>
    public const string EquitySelectSql =
        "SELECT AccountID AS AccountNumber, CASE WHEN DMType = 0 THEN 1 ELSE -1 END AS BaseDirection FROM accounts WHERE AccountType = 'Q'";

    /// <summary>
    /// Revenue comes from root category 4 and expense from root category 3, both taken only from
    /// entries dated inside [from, to].
    /// </summary>
    public async Task<IncomeStatementDto> GetIncomeStatementAsync(DateTime from, DateTime to, bool comparative = false)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var currCode = await GetCurrencyCodeAsync(conn);

        // Both root categories are fetched in one query and split in memory, so the two sides come
        // from the same read.
        var lines = await GetPeriodAccountLinesAsync(conn, new[] { 3, 4 }, from, to);

        var revLines = lines.Where(l => l.RootCatID == 4).ToList();
        var expLines = lines.Where(l => l.RootCatID == 3).ToList();

        var revSections = GroupSections(revLines);
        var expSections = GroupSections(expLines);

        // ReadLines has already signed each closing balance by the account's normal side, so plain
        // sums give positive totals for ordinary revenue and expense.
        var totalRev = revLines.Sum(l => l.ClosingBalance);
        var totalExp = expLines.Sum(l => l.ClosingBalance);

        ComparativePeriodDto? comp = null;
        if (comparative)
        {
            // AddYears keeps the calendar day, so the comparative window is the same span one year
            // earlier; a Feb 29 bound moves to Feb 28.
            var prevFrom = from.AddYears(-1);
            var prevTo = to.AddYears(-1);
            var prevLines = await GetPeriodAccountLinesAsync(conn, new[] { 3, 4 }, prevFrom, prevTo);
            var prevTotRev = prevLines.Where(l => l.RootCatID == 4).Sum(l => l.ClosingBalance);
            var prevTotExp = prevLines.Where(l => l.RootCatID == 3).Sum(l => l.ClosingBalance);
            // Keyed by account id, so the caller can look up last year's amount for each current
            // line; accounts with no prior movement are absent from the dictionary.
            var prevByAccount = prevLines.GroupBy(l => l.AccountID)
                              .ToDictionary(g => g.Key, g => g.Sum(x => x.ClosingBalance));
            // The two balance-sheet slots are zero because an income statement has no asset or
            // liability totals.
            comp = new ComparativePeriodDto(
                prevFrom, prevTo, prevTotRev, prevTotExp, prevTotRev - prevTotExp,
                0m, 0m,
                prevByAccount);
        }

        return new IncomeStatementDto(from, to, revSections, expSections,
            totalRev, totalExp, totalRev - totalExp,
            currCode, comp);
    }

    /// <summary>
    /// Assets (root 1) and liabilities (root 2) are cumulative up to asOf, and the result not yet
    /// closed into equity is added to the liability side so the two sides can balance.
    /// </summary>
    public async Task<BalanceSheetDto> GetBalanceSheetAsync(DateTime asOf, bool comparative = false)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var currCode = await GetCurrencyCodeAsync(conn);

        var bsLines = await GetCumulativeAccountLinesAsync(conn, new[] { 1, 2 }, asOf);
        // Resolves its own balance scope, separate from the one GetCumulativeAccountLinesAsync
        // resolves for the same asOf.
        var (netIncome, priorResult) = await GetUnclosedResultsAsync(conn, asOf);

        var assetLines = bsLines.Where(l => l.RootCatID == 1).ToList();
        var liabLines = bsLines.Where(l => l.RootCatID == 2).ToList();

        var assetSections = GroupSections(assetLines);
        var liabSections = GroupSections(liabLines);

        var totalAssets = assetLines.Sum(l => l.ClosingBalance);
        var totalLiab = liabLines.Sum(l => l.ClosingBalance);

        ComparativePeriodDto? comp = null;
        if (comparative)
        {
            var prevAsOf = asOf.AddYears(-1);
            var prevBsLines = await GetCumulativeAccountLinesAsync(conn, new[] { 1, 2 }, prevAsOf);
            var (prevNi, prevResult) = await GetUnclosedResultsAsync(conn, prevAsOf);
            // For the comparative year the current and prior unclosed results are merged into one
            // figure, which is added to liabilities just as the current side does.
            var prevNetResult = prevNi + prevResult;
            var prevTotAssets = prevBsLines.Where(l => l.RootCatID == 1).Sum(l => l.ClosingBalance);
            var prevTotLiab = prevBsLines.Where(l => l.RootCatID == 2).Sum(l => l.ClosingBalance);
            var prevByAccount = prevBsLines.GroupBy(l => l.AccountID)
                              .ToDictionary(g => g.Key, g => g.Sum(x => x.ClosingBalance));
            comp = new ComparativePeriodDto(
                prevAsOf, prevAsOf, 0m, 0m, prevNetResult, prevTotAssets, prevTotLiab + prevNetResult,
                prevByAccount);
        }

        // The liability total includes both results; for example 1000 of liabilities with 150
        // current and 50 prior result gives 1200.
        return new BalanceSheetDto(asOf, assetSections, liabSections,
            totalAssets, totalLiab + netIncome + priorResult,
            netIncome, currCode, comp, priorResult);
    }

    /// <summary>
    /// Splits root 3 lines with IsCOGS into cost of goods and operating expenses, so each expense
    /// line lands in exactly one group. For example, revenue 1000 minus COGS 600 gives gross profit
    /// 400, and 250 of operating expenses leaves 150.
    /// </summary>
    public async Task<ProfitLossDto> GetProfitLossAsync(DateTime from, DateTime to)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var currCode = await GetCurrencyCodeAsync(conn);

        var lines = await GetPeriodAccountLinesAsync(conn, new[] { 3, 4 }, from, to);

        var revLines = lines.Where(l => l.RootCatID == 4).ToList();
        var totalRev = revLines.Sum(l => l.ClosingBalance);

        var cogsLines = lines.Where(l => l.RootCatID == 3 && IsCOGS(l.L1CatCode, l.L1CatName)).ToList();
        var totalCOGS = cogsLines.Sum(l => l.ClosingBalance);

        var grossProfit = totalRev - totalCOGS;

        var opExpLines = lines.Where(l => l.RootCatID == 3 && !IsCOGS(l.L1CatCode, l.L1CatName)).ToList();
        var totalOpExp = opExpLines.Sum(l => l.ClosingBalance);

        var netIncome = grossProfit - totalOpExp;

        // Reads invoice quantities and amounts for the same window on the same open connection.
        var inventory = await GetInventorySummaryAsync(conn, from, to);

        return new ProfitLossDto(
            from, to,
            GroupSections(revLines), totalRev,
            GroupSections(cogsLines), totalCOGS,
            grossProfit,
            GroupSections(opExpLines), totalOpExp,
            netIncome,
            inventory,
            currCode);
    }

    /// <summary>
    /// Invoice type 2 feeds the purchase columns and type 1 the sale columns. Because the query is
    /// a single aggregate with COALESCE, it returns one row with zeros even when nothing matches.
    /// </summary>
    private static async Task<InventorySummaryDto> GetInventorySummaryAsync(
        DbConnection conn, DateTime from, DateTime to)
    {
        var sql = """
            SELECT
                COALESCE(SUM(CASE WHEN fdt.invoicetype = 2 THEN fdt.amount ELSE 0 END), 0) AS PurchaseValue,
                COALESCE(SUM(CASE WHEN fdt.invoicetype = 1 THEN fdt.amount ELSE 0 END), 0) AS SaleValue,
                COALESCE(SUM(CASE WHEN fdt.invoicetype = 2 THEN fdt.value  ELSE 0 END), 0) AS PurchaseQty,
                COALESCE(SUM(CASE WHEN fdt.invoicetype = 1 THEN fdt.value  ELSE 0 END), 0) AS SaleQty,
                COUNT(DISTINCT ft.invoiceid)                                               AS InvoiceCount
            FROM factortable ft
            JOIN factordatatable fdt ON fdt.invoiceid = ft.invoiceid
            WHERE ft.date >= @from AND ft.date < @to
              AND ft.invoicestatus NOT IN (0, 21, 99)
              AND fdt.invoicetype IN (1, 2)
            """;

        // CreateCommand taking SQL text is an extension on the connection, shared by every query
        // here.
        await using var cmd = conn.CreateCommand(sql);
        cmd.Parameters.AddWithValue("@from", from.Date);
        // Adding a day to the date-only end makes the upper bound exclusive midnight of the next
        // day, so every time on the 'to' day is included.
        cmd.Parameters.AddWithValue("@to", to.Date.AddDays(1));

        await using var r = await cmd.ExecuteReaderAsync();
        // Fallback only; an aggregate without GROUP BY normally yields one row.
        if (!await r.ReadAsync())
            return new InventorySummaryDto(0, 0, 0, 0, 0);

        return new InventorySummaryDto(
            r.IsDBNull(r.GetOrdinal("PurchaseValue")) ? 0m : DbRows.Decimal(r, "PurchaseValue"),
            r.IsDBNull(r.GetOrdinal("SaleValue")) ? 0m : DbRows.Decimal(r, "SaleValue"),
            r.IsDBNull(r.GetOrdinal("PurchaseQty")) ? 0m : DbRows.Decimal(r, "PurchaseQty"),
            r.IsDBNull(r.GetOrdinal("SaleQty")) ? 0m : DbRows.Decimal(r, "SaleQty"),
            r.IsDBNull(r.GetOrdinal("InvoiceCount")) ? 0 : DbRows.Int(r, "InvoiceCount"));
    }

    // ── CTE for account→root-category hierarchy ──────────────────────────────
    private static string GetCatHierarchyCTE() => """
        WITH RECURSIVE cat_tree AS (
            SELECT catid AS leaf_id, catid AS node_id, parentid, level, _root, code
            FROM (
                SELECT catid, parentid, level, code,
                       CASE WHEN level = 0 THEN catid ELSE NULL END AS _root
                FROM   categoriestable
                WHERE  level IN (0, 1)
            ) t
            UNION ALL
            SELECT ct.leaf_id, p.catid, p.parentid, p.level,
                   COALESCE(ct._root, CASE WHEN p.level = 0 THEN p.catid END) AS _root,
                   COALESCE(ct.code, p.code)
            FROM   categoriestable p
            JOIN   cat_tree ct ON ct.parentid = p.catid AND ct.node_id != p.catid
            WHERE  p.level IN (0, 1)
              AND  ct._root IS NULL
        )
        """;

    // ── period lines (entries within [from, to)) ─────────────────────────────

    private static async Task<List<FinancialLineItem>> GetPeriodAccountLinesAsync(
        DbConnection conn, int[] rootCats, DateTime from, DateTime to)
    {
        // Safe to inline because the values are ints supplied by this class, not user text.
        var rootList = string.Join(",", rootCats);

        // Accounts join cat_tree on their own category, so only accounts filed directly under a
        // level-0 or level-1 category appear. The root join keeps only tree rows whose walk
        // reached a level-0 category. Opening and closing document types are excluded, and the
        // inner join on d drops accounts with no movement in the window.
        var sql = GetCatHierarchyCTE() + $"""
SELECT
    tf.id      AS AccountID, tf.code AS AccountCode, tf.name AS AccountName,
    CASE WHEN root.catid IN (2, 4) THEN 1 ELSE 0 END AS NormalBalance,
    root.catid AS RootCatID,
    l1.catid   AS L1CatID, l1.name AS L1CatName, l1.code AS L1CatCode,
    0          AS OpeningBalance,
    d.debit    AS TotalDebit,
    d.credit   AS TotalCredit
FROM  accountingtafsilitable tf
JOIN  cat_tree ct                 ON ct.leaf_id = tf.catid
LEFT  JOIN categoriestable l1     ON l1.catid   = ct.leaf_id AND l1.level = 1
JOIN  categoriestable root        ON root.catid = ct._root
                                 AND root.catid IN ({rootList})
JOIN (
    SELECT fdt.tafsilid AS AccountID,
           SUM(COALESCE(fdt.creditor_value, fdt.amount, 0)) AS debit,
           SUM(COALESCE(fdt.debtor_value,   0))            AS credit
    FROM   factortable ft
    JOIN   factordatatable fdt ON fdt.invoiceid = ft.invoiceid
    WHERE  ft.date >= @from AND ft.date < @to
      AND  ft.invoicestatus NOT IN (0, 21, 99)
      AND  fdt.tafsilid IS NOT NULL AND fdt.tafsilid > 0
      AND  {LedgerDocTypes.NotIn("ft.DocType", LedgerDocTypes.OpeningAndClosing)}
    GROUP BY fdt.tafsilid
) d ON d.AccountID = tf.id
""";

        await using var cmd = conn.CreateCommand(sql);
        cmd.Parameters.AddWithValue("@from", from.Date);
        cmd.Parameters.AddWithValue("@to", to.Date.AddDays(1));
        // isPeriod makes ReadLines ignore the opening balance, which this query fixes at 0.
        return await ReadLines(cmd, isPeriod: true);
    }

    // ── cumulative lines up to asOf ──────────────────────────────────────────

    private static async Task<List<FinancialLineItem>> GetCumulativeAccountLinesAsync(
        DbConnection conn, int[] rootCats, DateTime asOf)
    {
        // As in the period query, the root list is a comma-joined int list inlined into the SQL.
        var roots = string.Join(",", rootCats);

        // The scope supplies the date filter and its parameters, and decides whether the account's
        // own creditor_value counts as an opening balance.
        var scope = await BalanceScope.ResolveAsync(conn, asOf);
        var dateWhere = scope.Sql("ft");
        var openingAddSql = scope.AddOpeningBalanceField ? "o.creditor_value" : "0";

        // Unlike the period query, this one does not exclude opening and closing document types,
        // and it LEFT JOINs movements. The final WHERE then keeps accounts that have either
        // movement or a non-zero opening value.
        var sql = GetCatHierarchyCTE() + $"""
SELECT
    o.id       AS AccountID, o.code AS AccountCode, o.name AS AccountName,
    CASE WHEN root.catid IN (2, 4) THEN 1 ELSE 0 END AS NormalBalance,
    root.catid AS RootCatID,
    l1.catid   AS L1CatID, l1.name AS L1CatName, l1.code AS L1CatCode,
    ({openingAddSql}) AS OpeningBalance,
    d.debit    AS TotalDebit,
    d.credit   AS TotalCredit
FROM  accountingtafsilitable o
JOIN  cat_tree ct                 ON ct.leaf_id = o.catid
LEFT  JOIN categoriestable l1     ON l1.catid   = ct.leaf_id AND l1.level = 1
JOIN  categoriestable root        ON root.catid = ct._root
                                 AND root.catid IN ({roots})
LEFT  JOIN (
    SELECT fdt.tafsilid AS AccountID,
           SUM(COALESCE(fdt.creditor_value, fdt.amount, 0)) AS debit,
           SUM(COALESCE(fdt.debtor_value,   0))            AS credit
    FROM   factortable ft
    JOIN   factordatatable fdt ON fdt.invoiceid = ft.invoiceid
    WHERE  {dateWhere}
      AND  ft.invoicestatus NOT IN (0, 21, 99)
      AND  fdt.tafsilid IS NOT NULL AND fdt.tafsilid > 0
    GROUP BY fdt.tafsilid
) d ON d.AccountID = o.id
WHERE d.AccountID IS NOT NULL OR ({openingAddSql}) <> 0
""";

        await using var cmd = conn.CreateCommand(sql);
        // Binding must match the placeholders that scope.Sql put into dateWhere, so both come from
        // the same scope object.
        scope.Bind(cmd, asOf);
        return await ReadLines(cmd, isPeriod: false);
    }

    /// <summary>
    /// Signs every amount by the account's normal side, from root category 2 or 4 (credit-normal)
    /// or any other root (debit-normal). Period lines use only movement. Cumulative lines add the
    /// signed opening balance, so a credit-normal account with stored opening 500, debit 200 and
    /// credit 700 gives -500 + 500 = 0.
    /// </summary>
    private static async Task<List<FinancialLineItem>> ReadLines(DbCommand cmd, bool isPeriod)
    {
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<FinancialLineItem>();
        while (await r.ReadAsync())
        {
            // 0 = debit-normal account, otherwise credit-normal
            var normalBal = DbRows.Int(r, "NormalBalance");

            // Credit-normal accounts negate the stored opening value before it is added to the
            // movement.
            var opBal = normalBal == 0
                ? DbRows.Decimal(r, "OpeningBalance")
                : -DbRows.Decimal(r, "OpeningBalance");
            var dr = DbRows.Decimal(r, "TotalDebit");
            var cr = DbRows.Decimal(r, "TotalCredit");

            decimal closing;
            if (isPeriod)
            {
                // For example, a debit-normal account with debit 300 and credit 100 closes at 200;
                // a credit-normal one with the same sums closes at -200.
                closing = normalBal == 0 ? dr - cr : cr - dr;
            }
            else
            {
                var movement = normalBal == 0 ? dr - cr : cr - dr;
                closing = opBal + movement;
            }

            list.Add(new FinancialLineItem(
                DbRows.Int(r, "AccountID"),
                DbRows.Text(r, "AccountCode"),
                DbRows.Text(r, "AccountName"),
                normalBal,
                DbRows.Int(r, "RootCatID"),
                DbRows.Int(r, "L1CatID"),
                DbRows.Text(r, "L1CatName"),
                DbRows.Int(r, "L1CatCode"),
                opBal,
                dr,
                cr,
                closing));
        }
        return list;
    }

    /// <summary>The result of the open interval up to <paramref name="asOf"/>, and the
    /// result between the last closing and the fiscal year start (zero when there is
    /// no such interval).</summary>
    private static async Task<(decimal current, decimal prior)> GetUnclosedResultsAsync(
        DbConnection conn, DateTime asOf)
    {
        // If the scope has no gap before the fiscal year start, the prior result stays zero and
        // only the current year is computed.
        var scope = await BalanceScope.ResolveAsync(conn, asOf);

        // Result from the fiscal year start up to the period end.
        var current = await GetResultAsync(conn, scope.FyStart, asOf.Date.AddDays(1));

        // Result of the period [UnclosedSince, FyStart).
        var prior = scope.UnclosedSince < scope.FyStart
            ? await GetResultAsync(conn, scope.UnclosedSince, scope.FyStart)
            : 0m;

        return (current, prior);
    }

    /// <summary>Revenue − expense for an invoice-date range [from, toExclusive).</summary>
    private static async Task<decimal> GetResultAsync(
        DbConnection conn, DateTime from, DateTime toEx)
    {
        // Starts from per-account movement sums and keeps only rows whose root is 3 or 4. The LEFT
        // JOINs therefore act as inner joins through the root filter, and opening and closing
        // document types are left out as in the period query.
        var sql = GetCatHierarchyCTE() + $"""
SELECT root.catid AS RootCatID,
       CASE WHEN root.catid IN (2, 4) THEN 1 ELSE 0 END AS NormalBalance,
       d.debit    AS TotalDebit,
       d.credit   AS TotalCredit
FROM (
    SELECT fdt.tafsilid AS AccountID,
           SUM(COALESCE(fdt.creditor_value, fdt.amount, 0)) AS debit,
           SUM(COALESCE(fdt.debtor_value,   0))            AS credit
    FROM   factortable ft
    JOIN   factordatatable fdt ON fdt.invoiceid = ft.invoiceid
    WHERE  ft.date >= @from AND ft.date < @toEx
      AND  ft.invoicestatus NOT IN (0, 21, 99)
      AND  fdt.tafsilid IS NOT NULL AND fdt.tafsilid > 0
      AND  {LedgerDocTypes.NotIn("ft.DocType", LedgerDocTypes.OpeningAndClosing)}
    GROUP BY fdt.tafsilid
) d
JOIN  accountingtafsilitable tf  ON tf.id = d.AccountID
LEFT  JOIN cat_tree ct            ON ct.leaf_id = tf.catid
LEFT  JOIN categoriestable l1     ON l1.catid   = ct.leaf_id AND l1.level = 1
LEFT  JOIN categoriestable root   ON root.catid = ct._root
WHERE root.catid IN (4, 3)
""";

        await using var cmd = conn.CreateCommand(sql);
        // Unlike the line queries, these bounds are passed without truncating to the date, so
        // callers supply exact boundaries.
        cmd.Parameters.AddWithValue("@from", from);
        cmd.Parameters.AddWithValue("@toEx", toEx);
        await using var r = await cmd.ExecuteReaderAsync();

        decimal totalRev = 0, totalExp = 0;
        while (await r.ReadAsync())
        {
            var rootCatId = DbRows.Int(r, "RootCatID");
            var normalBal = DbRows.Int(r, "NormalBalance");
            var dr = DbRows.Decimal(r, "TotalDebit");
            var cr = DbRows.Decimal(r, "TotalCredit");
            // Same normal-side sign rule as ReadLines, applied per account before summing into
            // revenue or expense.
            var raw = normalBal == 0 ? dr - cr : cr - dr;
            // The WHERE clause limits roots to 3 and 4, so every non-4 row is expense.
            if (rootCatId == 4)
                totalRev += raw;
            else
                totalExp += raw;
        }

        return totalRev - totalExp;
    }

    private static async Task<string> GetCurrencyCodeAsync(DbConnection conn)
    {
        // Empty or NULL basemoney falls back to the literal default in SQL, and a missing row
        // falls back to the same default in C#.
        await using var cmd = conn.CreateCommand(
            "SELECT COALESCE(NULLIF(basemoney,''),'IRT') FROM tenant_pref WHERE id=1");
        var result = await cmd.ExecuteScalarAsync();
        return result?.ToString() ?? "IRT";
    }

    /// <summary>
    /// A level-1 category counts as cost of goods when its code is 36 or its name contains any of
    /// the fixed substrings; all other root 3 lines are operating expenses.
    /// </summary>
    private static bool IsCOGS(int l1CatCode, string l1CatName) =>
        l1CatCode == 36 ||
        l1CatName.Contains("بها") ||
        l1CatName.Contains("مستقیم") ||
        l1CatName.Contains("تولید") ||
        l1CatName.Contains("انبار");

    /// <summary>
    /// Groups lines by their level-1 category tuple, orders sections by that category's numeric
    /// code and accounts by account code (string order). Each section total is the sum of its
    /// closing balances.
    /// </summary>
    private static IReadOnlyList<IncomeStatementSection> GroupSections(IEnumerable<FinancialLineItem> lines) =>
        lines.GroupBy(l => (l.L1CatID, l.L1CatName, l.L1CatCode))
            .OrderBy(g => g.Key.L1CatCode)
            .Select(g => new IncomeStatementSection(
                g.Key.L1CatID, g.Key.L1CatName, g.Key.L1CatCode,
                g.OrderBy(l => l.AccountCode).ToList(), g.Sum(l => l.ClosingBalance)))
            .ToList();
}

/// <summary>
/// Holds the purchase and sale amounts and quantities plus the distinct invoice count for a date
/// window.
/// </summary>
public sealed record InventorySummaryDto(
    decimal PurchaseValue,
    decimal SaleValue,
    decimal PurchaseQty,
    decimal SaleQty,
    int InvoiceCount);
