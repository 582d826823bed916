/*
 * Builds accounting reports from journal data: customer and supplier statements, a two-period
 * sales and purchase comparison, ranked top customers or suppliers, and receivables or payables
 * aging. Statements reshape a ledger fetched through the ledger service and flip its balances by
 * the account's debit or credit type. Every other report opens its own connection from the factory
 * and runs aggregate SQL built on conditional SUMs. Journal types 2, 4, 1 and 3 carry the same
 * codes that MapDocType assigns to sale, sale return, purchase and purchase return. Database NULLs
 * read through the D helpers become zero.
 */
using TeldaLio.Web.Data;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed class AdvancedReportsService
{
    /// <summary>
    /// Gives out a new connection to each report method, which opens it and disposes of it through
    /// await using.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;

    /// <summary>
    /// Supplies the ledger lines, totals and balances that the statement methods reshape.
    /// </summary>
    private readonly AccountLedgerService _ledger;

    public AdvancedReportsService(MelroliaConnectionFactory db, AccountLedgerService ledger)
    {
        _db = db;
        _ledger = ledger;
    }

    public async Task<AccountStatementResult?> GetCustomerStatementAsync(int accId, DateTime from, DateTime to)
        => await GetStatementAsync(accId, from, to, isCustomer: true);

    public async Task<AccountStatementResult?> GetSupplierStatementAsync(int accId, DateTime from, DateTime to)
        => await GetStatementAsync(accId, from, to, isCustomer: false);

    private async Task<AccountStatementResult?> GetStatementAsync(int accId, DateTime from, DateTime to, bool isCustomer)
    {
        // A null ledger becomes a null statement, so callers must handle the null.
        var ldg = await _ledger.GetLedgerAsync(accId, from, to);
        if (ldg is null) return null;

        // DMType 0 keeps ledger balances as they are, and any other value negates them. For
        // example, a ledger closing balance of -150 on an account with DMType 1 is reported as
        // 150. TotalDebit and TotalCredit are passed through unsigned.
        var sign = ldg.Account.DMType == 0 ? 1m : -1m;

        var lines = new List<StatementLine>();
        decimal totInvRet = 0m;
        foreach (var l in ldg.Lines)
        {
            // A null document type becomes an empty string, which MapDocType maps to 0.
            var dt = l.SourceDocType ?? "";
            var typeInt = MapDocType(dt);
            // TotalPaid only adds lines whose document type maps to 0 (not a sale, purchase or
            // return). For customers it adds their credit side, for suppliers their debit side.
            if (typeInt == 0 && (isCustomer ? l.CreditAmount : l.DebitAmount) > 0)
                totInvRet += isCustomer ? l.CreditAmount : l.DebitAmount;

            // A null source document id becomes 0. An empty document code falls back to the entry
            // code. NetAmount takes the debit when it is positive and otherwise the credit.
            // Payment, store and user fields are filled with zero or empty placeholders.
            lines.Add(new StatementLine(
                InvoiceID:   (int?)l.SourceDocID ?? 0,
                InvoiceCode: string.IsNullOrEmpty(l.DocCode) ? l.EntryCode : l.DocCode,
                InvoiceType:      typeInt,
                InvoiceDate:      l.TransDate.ToString("yyyy-MM-dd"),
                NetAmount:   l.DebitAmount > 0 ? l.DebitAmount : l.CreditAmount,
                Debit:  l.DebitAmount,
                Credit: l.CreditAmount,
                RunningBalance:   l.RunningBalance * sign,
                PaidAmount:     0m, Remaining: 0m, PayType: 0, StoreName: "",
                UserName:  "",
                Description: l.Description,
                SourceDocType: dt,
                EntryCode: l.EntryCode));
        }

        // A negative closing balance gives TotalRemaining 0. ClosingBalance always carries the signed
        // value.
        var closing = ldg.ClosingBalance * sign;
        return new AccountStatementResult(
            AccountID:          accId,
            AccountName:        ldg.Account.AccountName,
            IsCustomer:     isCustomer,
            FromDate:       from.ToString("yyyy-MM-dd"),
            ToDate:         to.ToString("yyyy-MM-dd"),
            OpeningBalance: ldg.OpeningBalance * sign,
            TotalDebit:       ldg.TotalDebit,
            TotalCredit:      ldg.TotalCredit,
            TotalPaid:      totInvRet,
            TotalRemaining:  closing > 0 ? closing : 0m,
            ClosingBalance: closing,
            Lines:         lines,
            Truncated:     ldg.Truncated
        );
    }

    // ── Period Comparison ─────────────────────────────────────────────

    public async Task<PeriodComparisonResult> GetPeriodComparisonAsync(
        DateTime p1From, DateTime p1To, DateTime p2From, DateTime p2To)
    {
        // This one connection runs the totals, monthly and item queries one after another. Each
        // reader is closed or disposed before the next command runs, because a MySqlConnector
        // connection allows only one open reader at a time.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // P1 and P2 totals
        const string sumSql = @"
SELECT
  COALESCE(SUM(CASE WHEN JournalType=2 AND TransDate BETWEEN @p1f AND @p1t THEN Debit  ELSE 0 END),0),
  COALESCE(SUM(CASE WHEN JournalType=4 AND TransDate BETWEEN @p1f AND @p1t THEN Credit ELSE 0 END),0),
  COALESCE(SUM(CASE WHEN JournalType=1 AND TransDate BETWEEN @p1f AND @p1t THEN Debit  ELSE 0 END),0),
  COALESCE(SUM(CASE WHEN JournalType=3 AND TransDate BETWEEN @p1f AND @p1t THEN Credit ELSE 0 END),0),
  COALESCE(SUM(CASE WHEN JournalType=2 AND TransDate BETWEEN @p2f AND @p2t THEN Debit  ELSE 0 END),0),
  COALESCE(SUM(CASE WHEN JournalType=4 AND TransDate BETWEEN @p2f AND @p2t THEN Credit ELSE 0 END),0),
  COALESCE(SUM(CASE WHEN JournalType=1 AND TransDate BETWEEN @p2f AND @p2t THEN Debit  ELSE 0 END),0),
  COALESCE(SUM(CASE WHEN JournalType=3 AND TransDate BETWEEN @p2f AND @p2t THEN Credit ELSE 0 END),0)
FROM melrolia_journal2
WHERE JournalType IN (1,2,3,4);";

        // Both periods come back in a single row of eight conditional sums, and BETWEEN includes
        // both end dates.
        await using var sumCmd = new MySqlCommand(sumSql, conn);
        AddPeriodParams(sumCmd, p1From, p1To, p2From, p2To);
        await using var sr = await sumCmd.ExecuteReaderAsync();
        // The query has no GROUP BY, so the aggregates always return exactly one row, even when
        // nothing matches.
        await sr.ReadAsync();

        // Net sales are type 2 debits minus type 4 credits, and net purchases are type 1 debits
        // minus type 3 credits. For example, sale debits of 5000 and return credits of 300 give
        // 4700. Profit for each period is sales minus purchases.
        decimal p1Sales    = D(sr,0) - D(sr,1);
        decimal p1Purch    = D(sr,2) - D(sr,3);
        decimal p2Sales    = D(sr,4) - D(sr,5);
        decimal p2Purch    = D(sr,6) - D(sr,7);
        // The reader has to be closed here, before the connection is passed to the next two
        // queries.
        await sr.CloseAsync();

        // Monthly breakdown
        var monthly = await GetMonthlyBreakdownAsync(conn, p1From, p1To);

        // Item comparison
        var items = await GetItemComparisonAsync(conn, p1From, p1To, p2From, p2To);

        return new PeriodComparisonResult(
            p1From.ToString("yyyy-MM-dd"), p1To.ToString("yyyy-MM-dd"),
            p2From.ToString("yyyy-MM-dd"), p2To.ToString("yyyy-MM-dd"),
            p1Sales, p1Purch, p1Sales - p1Purch,
            p2Sales, p2Purch, p2Sales - p2Purch,
            monthly, items
        );
    }

    /// <summary>
    /// Covers only the first period. It yields one row per year-month that has journal activity,
    /// sorted ascending, so months with no entries are absent rather than zero.
    /// </summary>
    private static async Task<IReadOnlyList<MonthlyData>> GetMonthlyBreakdownAsync(
        MySqlConnection conn, DateTime from, DateTime to)
    {
        // Month keys are "YYYY-MM" strings. Each month nets sales against sale returns, and
        // purchases against purchase returns, in the same way as the period totals.
        const string sql = @"
SELECT DATE_FORMAT(TransDate, '%Y-%m') AS ym,
  COALESCE(SUM(CASE WHEN JournalType=2 THEN Debit  ELSE 0 END),0)-
  COALESCE(SUM(CASE WHEN JournalType=4 THEN Credit ELSE 0 END),0) AS sales,
  COALESCE(SUM(CASE WHEN JournalType=1 THEN Debit  ELSE 0 END),0)-
  COALESCE(SUM(CASE WHEN JournalType=3 THEN Credit ELSE 0 END),0) AS purch
FROM melrolia_journal2
WHERE JournalType IN (1,2,3,4) AND TransDate BETWEEN @f AND @t
GROUP BY ym ORDER BY ym;";

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@f", from.Date);
        cmd.Parameters.AddWithValue("@t", to.Date);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<MonthlyData>();
        while (await r.ReadAsync())
            list.Add(new MonthlyData(r.GetString(0), D(r, 1), D(r, 2)));
        return list;
    }

    /// <summary>
    /// Joins line items to their sale headers by AccrualID and groups them by service name,
    /// skipping empty names. It returns at most 50 items, ranked by second-period sales total
    /// descending.
    /// </summary>
    private static async Task<IReadOnlyList<ItemPeriodRow>> GetItemComparisonAsync(
        MySqlConnection conn, DateTime p1From, DateTime p1To, DateTime p2From, DateTime p2To)
    {
        const string sql = @"
SELECT t.ServiceName,
  SUM(CASE WHEN j.TransDate BETWEEN @p1f AND @p1t AND j.JournalType=2 THEN t.Quantity ELSE 0 END) AS p1qty,
  SUM(CASE WHEN j.TransDate BETWEEN @p1f AND @p1t AND j.JournalType=2 THEN t.Total    ELSE 0 END) AS p1sales,
  SUM(CASE WHEN j.TransDate BETWEEN @p2f AND @p2t AND j.JournalType=2 THEN t.Quantity ELSE 0 END) AS p2qty,
  SUM(CASE WHEN j.TransDate BETWEEN @p2f AND @p2t AND j.JournalType=2 THEN t.Total    ELSE 0 END) AS p2sales
FROM melrolia_journal1 t JOIN melrolia_journal2 j ON j.AccrualID=t.AccrualID
WHERE j.JournalType=2 AND t.ServiceName<>''
  AND ((j.TransDate BETWEEN @p1f AND @p1t) OR (j.TransDate BETWEEN @p2f AND @p2t))
GROUP BY t.ServiceName
ORDER BY SUM(CASE WHEN j.TransDate BETWEEN @p2f AND @p2t THEN t.Total ELSE 0 END) DESC
LIMIT 50;";

        await using var cmd = new MySqlCommand(sql, conn);
        AddPeriodParams(cmd, p1From, p1To, p2From, p2To);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<ItemPeriodRow>();
        while (await r.ReadAsync())
            list.Add(new ItemPeriodRow(r.GetString(0), D(r,1), D(r,2), D(r,4)));
        return list;
    }

    // ── Top Customers/Suppliers ──────────────────────────────────────

    public async Task<IReadOnlyList<TopAccountRow>> GetTopCustomersAsync(DateTime from, DateTime to, int limit = 20)
        => await GetTopAccountsAsync(from, to, isCustomer: true, limit);

    public async Task<IReadOnlyList<TopAccountRow>> GetTopSuppliersAsync(DateTime from, DateTime to, int limit = 20)
        => await GetTopAccountsAsync(from, to, isCustomer: false, limit);

    private async Task<IReadOnlyList<TopAccountRow>> GetTopAccountsAsync(DateTime from, DateTime to,
        bool isCustomer, int limit)
    {
        // Only these two integer codes, chosen from the bool, are interpolated into the SQL text.
        // The date range and the limit go in as parameters.
        int mainType   = isCustomer ? 2 : 1;
        int returnType = isCustomer ? 4 : 3;

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var sql = $@"
SELECT j.AccountID, COALESCE(a.AccountName,'') AS AccName, a.AccountMasterID, a.TotalPaid, a.TotalRemaining,
  COALESCE(SUM(CASE WHEN j.JournalType={mainType}   THEN j.Debit  - j.Credit ELSE 0 END),0) AS Gross,
  COALESCE(SUM(CASE WHEN j.JournalType={mainType}   THEN j.Debit  + j.Credit ELSE 0 END),0) AS TotalDr,
  COALESCE(SUM(CASE WHEN j.JournalType<>{mainType} THEN j.Credit + j.Debit  ELSE 0 END),0) AS TotalCr,
  COALESCE(SUM(CASE WHEN j.JournalType={mainType}   THEN j.Debit  - j.Credit ELSE 0 END),0) AS NetDr
FROM melrolia_journal2 j
JOIN melrolia_account_numbered a ON a.AccountNoID=j.AccountID
WHERE j.JournalType IN ({mainType},{returnType})
  AND j.TransDate BETWEEN @from AND @to
GROUP BY j.AccountID, a.AccountName, a.AccountMasterID
ORDER BY Gross DESC
LIMIT @limit;";

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@from", from.Date);
        cmd.Parameters.AddWithValue("@to",   to.Date);
        // The default limit of 20 caps how many ranked rows come back, and ranks start at 1 in the
        // order of Gross descending.
        cmd.Parameters.AddWithValue("@limit", limit);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<TopAccountRow>();
        int rank = 1;
        while (await r.ReadAsync())
        {
            // Gross is debit-minus-credit on main-type rows. Net then subtracts TotalCr, the total
            // on return rows. For example, gross 1000 and TotalCr 200 give net 800, which is 80%.
            var gross = D(r, "Gross");
            var ret   = D(r, "TotalCr");
            var net   = gross - ret;
            list.Add(new TopAccountRow(rank++,
                r.GetInt32("AccountID"), r.GetString("AccName"),
                r.IsDBNull(r.GetOrdinal("AccountMasterID")) ? 0 : r.GetInt32("AccountMasterID"),
                gross, D(r,"TotalPaid"), D(r,"TotalRemaining"), ret, net,
                gross > 0 ? net / gross * 100m : 0m));
        }
        return list;
    }

    /// <summary>
    /// NULL becomes 0m, and any other numeric provider type is converted to decimal.
    /// </summary>
    private static decimal D(MySqlDataReader r, int ord) =>
        r.IsDBNull(ord) ? 0m : Convert.ToDecimal(r[ord]);
    /// <summary>
    /// Same rule as above, but the column is looked up by name.
    /// </summary>
    private static decimal D(MySqlDataReader r, string col) =>
        r.IsDBNull(r.GetOrdinal(col)) ? 0m : Convert.ToDecimal(r[r.GetOrdinal(col)]);

    private static void AddPeriodParams(MySqlCommand cmd, DateTime p1F, DateTime p1T, DateTime p2F, DateTime p2T)
    {
        cmd.Parameters.AddWithValue("@p1f", p1F.Date);
        cmd.Parameters.AddWithValue("@p1t", p1T.Date);
        cmd.Parameters.AddWithValue("@p2f", p2F.Date);
        cmd.Parameters.AddWithValue("@p2t", p2T.Date);
    }

    // ── Aging ─────────────────────────────────────────────────────────

    public Task<AgingReportResult> GetReceivablesAgingAsync(DateTime asOf) =>
        GetAgingAsync(asOf, isCustomer: true);
    public Task<AgingReportResult> GetPayablesAgingAsync(DateTime asOf) =>
        GetAgingAsync(asOf, isCustomer: false);

    /// <summary>
    /// Groups both main and return journal rows for each account up to asOf into age buckets by
    /// days elapsed. Accounts whose overall net balance is zero are dropped, and the rest are
    /// ordered by account name.
    /// </summary>
    private async Task<AgingReportResult> GetAgingAsync(DateTime asOf, bool isCustomer)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        int mainType   = isCustomer ? 2 : 1;
        int returnType = isCustomer ? 4 : 3;

        // DATEDIFF counts whole days from the transaction to asOf, and TransDate <= asOf keeps
        // that count from going negative. For example, an entry 45 days old falls in the 31 to 60
        // bucket. Entry ages of exactly 30, 60 and 90 days land in the lower bucket.
        const string sql = @"
SELECT
  j.AccountID,
  COALESCE(a.AccountName,'') AS AccName,
  COALESCE(a.AccountMasterID,0) AS MasterID,
  COALESCE(SUM(CASE WHEN DATEDIFF(@asOf, j.TransDate) BETWEEN 0 AND 30
                    THEN j.Debit - j.Credit ELSE 0 END),0) AS Bucket0_30,
  COALESCE(SUM(CASE WHEN DATEDIFF(@asOf, j.TransDate) BETWEEN 31 AND 60
                    THEN j.Debit - j.Credit ELSE 0 END),0) AS Bucket31_60,
  COALESCE(SUM(CASE WHEN DATEDIFF(@asOf, j.TransDate) BETWEEN 61 AND 90
                    THEN j.Debit - j.Credit ELSE 0 END),0) AS Bucket61_90,
  COALESCE(SUM(CASE WHEN DATEDIFF(@asOf, j.TransDate) > 90
                    THEN j.Debit - j.Credit ELSE 0 END),0) AS BucketOver90,
  COALESCE(SUM(j.Debit - j.Credit),0) AS TotalBalance,
  MIN(CASE WHEN s.AccountID IS NOT NULL THEN s.DMDate END) AS MinInvDate,
  MAX(CASE WHEN s.AccountID IS NOT NULL THEN s.DMDate END) AS MaxInvDate,
  MAX(CASE WHEN s.AccountID IS NOT NULL THEN s.CreditLimit END) AS CreditLimit,
  COALESCE(MAX(a.TotalPaid),0) AS TotalPaid
FROM melrolia_journal2 j
JOIN melrolia_account_numbered a ON a.AccountNoID=j.AccountID
LEFT JOIN melrolia_journal_summary s ON s.JournalID=j.ID AND s.AccountID=j.AccountID
WHERE j.JournalType IN (@mainType,@returnType)
  AND j.TransDate <= @asOf
GROUP BY j.AccountID, a.AccountName, a.AccountMasterID
HAVING COALESCE(SUM(j.Debit - j.Credit),0) <> 0
ORDER BY a.AccountName;";

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@asOf",       asOf.Date);
        cmd.Parameters.AddWithValue("@mainType",   mainType);
        cmd.Parameters.AddWithValue("@returnType", returnType);

        await using var r = await cmd.ExecuteReaderAsync();
        var rows = new List<AccountAgingRow>();
        while (await r.ReadAsync())
        {
            // Fields are read by position. NULL invoice dates become empty strings, and ordinal 11
            // supplies TotalPaid.
            rows.Add(new AccountAgingRow(
                r.GetInt32(0), r.GetString(1), r.GetInt32(2),
                D(r,3), D(r,4), D(r,5), D(r,6), D(r,7),
                r.IsDBNull(8) ? "" : r.GetDateTime(8).ToString("yyyy-MM-dd"),
                r.IsDBNull(9) ? "" : r.GetDateTime(9).ToString("yyyy-MM-dd"),
                D(r,11)));
        }

        // Report totals are the sums of the per-account rows, and every total is zero when no
        // account has a balance.
        return new AgingReportResult(asOf.ToString("yyyy-MM-dd"), isCustomer,
            rows.Sum(x => x.Bucket0_30), rows.Sum(x => x.Bucket31_60),
            rows.Sum(x => x.Bucket61_90), rows.Sum(x => x.BucketOver90),
            rows.Sum(x => x.TotalBalance), rows);
    }

    /// <summary>
    /// The match is exact and case-sensitive, and any other string, including an empty one, gives
    /// 0.
    /// </summary>
    internal static int MapDocType(string src) => src switch
    {
        "Sale"                  => 2,
        "SaleReturn"            => 4,
        "Purchase"              => 1,
        "PurchaseReturn"        => 3,
        _                       => 0
    };
}
