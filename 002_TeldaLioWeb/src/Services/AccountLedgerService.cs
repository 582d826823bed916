/*
 * Builds an account ledger on one open connection: it loads the account row, resolves which
 * account ids to report on, then computes an opening balance before the start date, the period's
 * detail lines and their debit and credit totals. Lines are fetched in date and document order,
 * capped at MaxLines plus one, so an extra row marks the result as truncated; the totals are then
 * recomputed by an aggregate query over the same filter. A running balance is accumulated over the
 * returned lines from the opening, and balances are also given in the account's natural sign.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>کاردکس حساب تفصیلی — بالانس جاری + بالانس افتتاحیه + ردیف‌های دوره با بالانس تجمعی.</summary>
public sealed class AccountLedgerService
{
    /// <summary>
    /// Connection factory. GetLedgerAsync opens one connection per call and passes it to every
    /// private query, which run one after another on it.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;

    /// <summary>
    /// Cap on returned lines. The line query asks for one row more, so receiving MaxLines + 1 rows
    /// is how truncation is detected.
    /// </summary>
    public const int MaxLines = 20000;

    public AccountLedgerService(MelroliaConnectionFactory db)
    {
        _db = db;
    }

    /// <summary>
    /// Returns null when the account id has no row. from and to are inclusive DocDate bounds, and a
    /// null bound drops that clause. A null costCenterId keeps all cost centres.
    /// </summary>
    public async Task<AccountLedgerResult?> GetLedgerAsync(
        int accountId, DateTime? from, DateTime? to, int? costCenterId = null)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var accInfo = await GetAccountInfoAsync(conn, accountId);
        if (accInfo is null) return null;

        // Ids of the account's direct children, or the account alone when it has none. This list
        // drives every later query.
        var ids      = await DescendantIdsAsync(conn, accountId);
        var currCode = await GetBaseCurrencyCodeAsync(conn);

        var opening = await GetOpeningBalanceAsync(conn, ids, from, costCenterId);
        // Account codes are put on each line only when several ids are merged.
        var lines   = await GetLedgerLinesAsync(conn, ids, from, to, costCenterId, ids.Count > 1);

        // Example: 20001 rows come back, so the result is truncated. The first 20000 are kept, and
        // the totals and TotalLines, e.g. 25000, come from the aggregate query.
        var truncated = lines.Count > MaxLines;
        var totalLines = lines.Count;
        decimal periodDebit, periodCredit;
        if (truncated)
        {
            lines = lines.Take(MaxLines).ToList();
            (periodDebit, periodCredit, totalLines) = await GetPeriodTotalsAsync(conn, ids, from, to, costCenterId);
        }
        else
        {
            // When every line is present, the period totals are plain sums of the lines and no
            // second query runs.
            periodDebit  = lines.Sum(l => l.DebitAmount);
            periodCredit = lines.Sum(l => l.CreditAmount);
        }

        // Sign is +1 for DMType 0 and -1 otherwise. Raw balances are debit minus credit, and
        // natural ones flip for the other side. Example: opening -200 and a line with credit 50
        // give running -250 and, with DMType 1, natural 250.
        var sign    = accInfo.DMType == 0 ? 1m : -1m;
        var running = opening;
        var withRunning = lines.Select(l =>
        {
            // running is captured and changed by the lambda, and ToList evaluates it once in query
            // order, so each line carries the balance after itself. When truncated, the last
            // running balance covers only the kept lines and can differ from the closing balance.
            running += l.DebitAmount - l.CreditAmount;
            return l with { RunningBalance = running, RunningNatural = running * sign };
        }).ToList();

        // Closing uses the period totals rather than the last running value, so it covers all
        // period lines even when the list is truncated.
        var currentRaw = opening + periodDebit - periodCredit;
        return new AccountLedgerResult(
            accInfo, from, to,
            opening, periodDebit, periodCredit, currentRaw,
            currCode, withRunning,
            OpeningNatural: opening * sign,
            ClosingNatural: currentRaw * sign,
            Truncated: truncated, MaxLines: MaxLines, TotalLines: totalLines);
    }

    /// <summary>
    /// The left joins can match several rows; LIMIT 1 keeps the first. Returns null when no account
    /// has this id. DMSide becomes the DMType that GetLedgerAsync turns into a sign.
    /// </summary>
    private static async Task<LedgerAccountInfo?> GetAccountInfoAsync(DbConnection conn, int accountId)
    {
        await using var cmd = conn.CreateCommand("""
            SELECT a.ID, a.accMainCode, a.NameArab, ifnull(a.GroupCode,'') AS GroupCode,
                   a.DMSide, c.Name AS CurName, ifnull(cc.ID,0) AS CCID
            FROM Accounts_Main2 a
            LEFT JOIN Currency_Details c ON c.ID = a.CurrencyID
            LEFT JOIN Accounts_CostCenters cc ON cc.AccountID=a.ID AND cc.DMType=0 AND cc.State=1
            WHERE a.ID = @id
            LIMIT 1
            """);
        cmd.Parameters.AddWithValue("@id", accountId);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        return new LedgerAccountInfo(
            DbRows.Int(r, "ID"), DbRows.Text(r, "accMainCode"), DbRows.Text(r, "NameArab"),
            DbRows.Text(r, "GroupCode"), 0, null, DMType: DbRows.Int(r, "DMSide"));
    }

    /// <summary>
    /// Looks one level down only: rows whose ParentId is the id. When the account has children, the
    /// account itself is not in the list. With none, the list is just the account, so it is never
    /// empty.
    /// </summary>
    private static async Task<List<int>> DescendantIdsAsync(DbConnection conn, int accountId)
    {
        await using var cmd = conn.CreateCommand("SELECT ID FROM Accounts_Main2 WHERE ParentId = @id");
        cmd.Parameters.AddWithValue("@id", accountId);
        var ids = new List<int>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            ids.Add(Convert.ToInt32(r[0]));
        if (ids.Count == 0) ids.Add(accountId);
        return ids;
    }

    /// <summary>
    /// Comma list of ints for an SQL IN clause. Callers pass the non-empty list from
    /// DescendantIdsAsync, so the clause is never IN ().
    /// </summary>
    private static string InList(List<int> ids) => string.Join(",", ids);

    /// <summary>مانده قبل از دوره.</summary>
    private static async Task<decimal> GetOpeningBalanceAsync(
        DbConnection conn, List<int> ids, DateTime? before, int? costCenterId)
    {
        // Without a start date the lines run from the first entry, and the opening is the accounts'
        // stored opening balance (opening entries are not among the lines).
        if (before is null)
        {
            // With a cost-centre filter and no start date, the opening is zero, since the
            // stored-balance query takes no cost centre.
            if (costCenterId is not null) return 0m;
            await using var curCmd = conn.CreateCommand(
                "SELECT COALESCE(SUM(OpeningBalance), 0) FROM account WHERE AccountID IN (" + InList(ids) + ")");
            return Convert.ToDecimal(await curCmd.ExecuteScalarAsync() ?? 0m);
        }

        // scope.Sql adds the date condition on alias a, and BindBefore below binds its values for
        // the same date.
        var scope = await BalanceScope.ResolveAsync(conn, before.Value);
        var ccField = "ad.Amount";
        await using var cmd = conn.CreateCommand(
            "SELECT IFNULL(SUM(" + ccField + "),0) " +
            "FROM Accounts_AccDoc01Detail ad " +
            "INNER JOIN Accounts_AccDoc01 a ON ad.AccDoc01ID=a.ID AND ad.BranchId=a.BranchId AND ad.YearId=a.YearId " +
            "INNER JOIN Accounts_VoucherMaster vm ON vm.Id=a.DocTypeID " +
            "WHERE ad.AccountID IN (" + InList(ids) + ") AND (@__cc IS NULL OR ad.CostCenterId = @__cc) AND " + scope.Sql("a"));
        // @__cc is bound even when null; NULL keeps every cost centre.
        cmd.Parameters.AddWithValue("@__cc", costCenterId is null ? DBNull.Value : costCenterId.Value);
        scope.BindBefore(cmd, before.Value);
        var val = await cmd.ExecuteScalarAsync();
        // With no matching rows, IFNULL yields 0. The null and DBNull check also covers a missing
        // scalar.
        return val is null or DBNull ? 0m : Convert.ToDecimal(val);
    }

    /// <summary>
    /// Shared by the line query and the totals query, so both see the same rows: the ids, no
    /// opening-type documents, the optional cost centre and inclusive date bounds.
    /// </summary>
    private static string LinesWhere(List<int> ids, bool hasFrom, bool hasTo)
    {
        var s = $"WHERE ad.AccountID IN ({InList(ids)}) AND {LedgerDocTypes.NotIn("a.DocType", LedgerDocTypes.Opening)}"
            + " AND (@__cc IS NULL OR ad.CostCenterId = @__cc)";
        if (hasFrom) s += " AND a.DocDate >= @from";
        if (hasTo)   s += " AND a.DocDate <= @to";
        return s;
    }

    private static void BindLinesParams(
        DbCommand cmd, DateTime? from, DateTime? to, int? costCenterId)
    {
        // @__cc is bound even when null (no cost-centre filter). @from and @to are added
        // only when their clauses exist, keeping parameters and placeholders in step.
        cmd.Parameters.AddWithValue("@__cc", costCenterId is null ? DBNull.Value : costCenterId.Value);
        if (from.HasValue) cmd.Parameters.AddWithValue("@from", from.Value);
        if (to.HasValue)   cmd.Parameters.AddWithValue("@to", to.Value);
    }

    /// <summary>
    /// Runs only when lines are truncated. It sums Value as debit and ValueM as credit and counts
    /// every matching row, with no LIMIT.
    /// </summary>
    private static async Task<(decimal Debit, decimal Credit, int N)> GetPeriodTotalsAsync(
        DbConnection conn, List<int> ids, DateTime? from, DateTime? to, int? costCenterId)
    {
        await using var cmd = conn.CreateCommand(
            "SELECT IFNULL(SUM(ad.Value),0) AS PD, IFNULL(SUM(ad.ValueM),0) AS PC, COUNT(*) AS N " +
            "FROM Accounts_AccDoc01Detail ad INNER JOIN Accounts_AccDoc01 a ON " +
            "ad.AccDoc01ID=a.ID AND ad.BranchId=a.BranchId AND ad.YearId=a.YearId " +
            LinesWhere(ids, from.HasValue, to.HasValue));
        BindLinesParams(cmd, from, to, costCenterId);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return (0m, 0m, 0);
        return (DbRows.Decimal(r, "PD"), DbRows.Decimal(r, "PC"), Convert.ToInt32(r["N"]));
    }

    private static async Task<List<AccountLedgerLine>> GetLedgerLinesAsync(
        DbConnection conn, List<int> ids, DateTime? from, DateTime? to,
        int? costCenterId, bool withAccount)
    {
        // Rows are sorted by date, document id and detail id, which fixes the order the running
        // balance is built in. The description has CR LF turned into a space so it stays on one
        // line.
        var sql =
            "SELECT a.DocDate, a.Number, av.Name AS VName, ad.Value, ad.ValueM, ad.Amount, " +
            "IFNULL(REPLACE(IFNULL(a.Tozihat,''),'\\r\\n',' '),'') AS Tozihat, " +
            "dt.Code AS DocTypeCode, dt.Name AS DocTypeName, ifnull(ad.ForeignAmount,0) AS ForeignAmount, " +
            "ifnull(c.Code,'') AS CurName, vm.ManualAccountingNumber AS ManualNo, " +
            "ifnull(ad.CostCenterId,0) AS CostCenterId, ifnull(cca.Name,'') AS CCName, " +
            "a.ID AS DocId, a.BranchId, a.YearId, a.ReferenceID, a.IsConfirmed, " +
            "(SELECT m.accMainCode FROM Accounts_Main2 m WHERE m.ID = ad.AccountID) AS accMainCode, " +
            "bt.Name AS RType, bp.Number AS RNumber, bp.TempGroupID AS RTempGroupId, " +
            "IFNULL((SELECT GROUP_CONCAT(CONCAT(vd.Number,'|',vd.BranchId,'|',vd.YearId) SEPARATOR ',') " +
            " FROM Accounts_AccDoc01 vd WHERE vd.DocTypeId=17 AND vd.ReferenceId=a.ID),'') AS FollowStr " +
            "FROM Accounts_AccDoc01Detail ad " +
            "INNER JOIN Accounts_AccDoc01 a ON ad.AccDoc01ID=a.ID AND ad.BranchId=a.BranchId AND ad.YearId=a.YearId " +
            "LEFT JOIN Accounts_VoucherMaster vm ON vm.Id=a.DocTypeID " +
            "LEFT JOIN Currency_Details c ON c.Id=ad.CurrencyId " +
            "LEFT JOIN Cost_Centers cca ON cca.ID=ad.CostCenterId " +
            "LEFT JOIN Accounts_DocTypes dt ON dt.ID=a.DocTypeId " +
            "LEFT JOIN Accounts_AccDocType av ON av.ID=a.DocTypeId " +
            "LEFT JOIN Accounts_BankPayments bp ON bp.AccDoc01ID=a.ID AND bp.BranchId=a.BranchId AND bp.YearId=a.YearId AND bp.DocTypeId=a.DocTypeId " +
            "LEFT JOIN Accounts_BankTransaction bt ON bt.ID=bp.ResidType " +
            LinesWhere(ids, from.HasValue, to.HasValue) +
            " ORDER BY a.DocDate, ad.AccDoc01ID, ad.ID";
        // One row beyond the cap lets GetLedgerAsync see that more lines exist.
        sql += $" LIMIT {MaxLines + 1}";
        await using var cmd = conn.CreateCommand(sql);
        BindLinesParams(cmd, from, to, costCenterId);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<AccountLedgerLine>();
        while (await r.ReadAsync())
        {
            // RTempGroupId can be null through the left join to bank payments, so it is read by
            // hand as a nullable long.
            long? rtg = r.IsDBNull(r.GetOrdinal("RTempGroupId"))
                ? null : Convert.ToInt64(r["RTempGroupId"]);
            // The account code is passed only when withAccount is set. NullOrEmpty turns empty
            // text, including the empty strings the IFNULLs produce, into null.
            list.Add(new AccountLedgerLine(
                DbRows.DateVal(r, "DocDate"), DbRows.Text(r, "Number"), NullOrEmpty(r, "Tozihat"),
                DbRows.Decimal(r, "Value"), DbRows.Decimal(r, "ValueM"), 0m,
                NullOrEmpty(r, "CCName"), DbRows.Text(r, "CurName"), 0m, NullOrEmpty(r, "DocTypeName"),
                rtg, NullOrEmpty(r, "DocTypeCode"),
                withAccount ? DbRows.Text(r, "accMainCode") : null, 0m));
        }
        return list;
    }

    /// <summary>
    /// The inner IFNULL returns 1 when the setting row is missing, so the result is the stored
    /// setting as text or "1". BaseCurrency.Code is used only when the scalar itself comes back
    /// null or DBNull.
    /// </summary>
    private static async Task<string> GetBaseCurrencyCodeAsync(DbConnection conn)
    {
        await using var cmd = conn.CreateCommand(
            "SELECT IFNULL((SELECT Value FROM Public_Settings WHERE GroupName='AccountsMainInfo' AND `Key`='BaseCurrencyId'),1)");
        var v = await cmd.ExecuteScalarAsync();
        return v is null or DBNull ? BaseCurrency.Code : v.ToString()!;
    }

    /// <summary>
    /// Treats empty and null alike, so empty description, cost-centre or document-type text reaches
    /// the line as null.
    /// </summary>
    private static string? NullOrEmpty(DbDataReader r, string col)
    {
        var s = DbRows.Text(r, col);
        return string.IsNullOrEmpty(s) ? null : s;
    }
}
