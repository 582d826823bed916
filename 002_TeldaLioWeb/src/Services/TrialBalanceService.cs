using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// گزارش تراز آزمایشی: مانده ابتدای دوره، گردش بدهکار/بستانکار و مانده پایان دوره هر حساب،
/// با تفکیک مانده در ستون بدهکار یا بستانکار بر اساس ماهیت حساب. در حالت رول‌آپ، مبالغ هر حساب
/// به حساب والد افزوده می‌شوند.
/// </summary>
public sealed class TrialBalanceService
{
    private MelroliaConnectionFactory _db;
    public TrialBalanceService(MelroliaConnectionFactory db)
    {
        _db = db;
    }

    /// <summary>
    /// ردیف‌های تراز آزمایشی را برای بازه و فیلترهای داده‌شده برمی‌گرداند.
    /// </summary>
    /// <param name="accountType">نوع حساب برای فیلتر (اگر خالی باشد همه).</param>
    /// <param name="includeZeroBalance">اگر true باشد، حساب‌های بدون مانده و گردش هم برگردانده می‌شوند.</param>
    /// <param name="from">ابتدای بازه گزارش (اختیاری).</param>
    /// <param name="to">انتهای بازه گزارش (اختیاری، شامل همان روز).</param>
    /// <param name="costCenterId">اگر مشخص باشد، گردش‌ها بر اساس مرکز هزینه فیلتر می‌شوند.</param>
    /// <param name="rollup">اگر true باشد، مبالغ هر حساب به حساب والد آن افزوده می‌شوند.</param>
    public async Task<IReadOnlyList<TrialBalanceRow>> GetTrialBalanceAsync(
        string? accountType, bool includeZeroBalance = false, DateTime? from = null, DateTime? to = null,
        int? costCenterId = null, bool rollup = false)
    {
        await using MySqlConnection cn = _db.CreateConnection();
        await cn.OpenAsync();

        BalanceScopeInfo? scope = from.HasValue
            ? await BalanceScope.ResolveAsync(cn, from.Value)
            : null;
        // Any cost-center filter forces the stored opening to 0, because that opening field
        // carries no cost-center split; only scoped document lines can then add to the opening.
        string openingFieldSql = costCenterId.HasValue ? "0"
            : (scope?.OpeningFieldSql("ac") ?? "ac.Opening");

        // With no start date there is no prior period, so the scoped opening is 0 and all activity
        // up to the end date counts as turnover.
        string balanceSql = scope is null
            ? "0"
            : "SUM(CASE WHEN " + scope.Sql("ser") + " THEN det.DebitValue - det.CreditValue ELSE 0 END)";
        // Turnover counts only documents on or after the start date and never opening documents,
        // so amounts before the start feed the opening instead of being counted twice.
        string noOpeningDoc = "(@startDate IS NULL OR ser.DocumentDate >= @startDate) AND " + LedgerDocTypes.NotIn("ser.DocType", LedgerDocTypes.Opening);
        string debitSql = "SUM(CASE WHEN " + noOpeningDoc + " THEN det.DebitValue ELSE 0 END)";
        string creditSql = "SUM(CASE WHEN " + noOpeningDoc + " THEN det.CreditValue ELSE 0 END)";
        string gatherSql =
            "SELECT ac.AccountID AS AccountID, ae.FieldValue AS AccountCode, ae.FieldDesc AS AccountName, " +
            "       ac.ParentAccountID AS ParentAccountID, ac.AccLevel AS AccLevel, ac.AccountType AS AccountType, " +
            "       ac.DMType AS DMType, ac.IsMain AS IsMain, " +
            "       " + openingFieldSql + " AS OpeningRaw, " +
            "       " + balanceSql + " AS OpeningScoped, " +
            "       " + debitSql + " AS TotalDebit, " +
            "       " + creditSql + " AS TotalCredit " +
            "FROM ac_accounts ac " +
            "LEFT JOIN baseentitiesvalues ae ON ae.AccountEntID = ac.AccountID " +
            "LEFT JOIN ac_documentsdetails det ON det.DestSnd = ac.AccountID AND det.Valid = 1 " +
            "          AND (@costCenterId IS NULL OR det.BranchLockValue = @costCenterId) " +
            "LEFT JOIN ac_documentsheader ser ON ser.DocumentSerial = det.DocumentSerial " +
            "          AND (@endDate IS NULL OR ser.DocumentDate < @endDate) " +
            "WHERE (@accountType IS NULL OR @accountType = '' OR ac.AccountType = @accountType) " +
            "GROUP BY ac.AccountID, ae.FieldValue, ae.FieldDesc, ac.ParentAccountID, ac.AccLevel, " +
            "         ac.AccountType, ac.DMType, ac.IsMain";

        await using MySqlCommand cmd = new(gatherSql, cn);
        cmd.Parameters.AddWithValue("@accountType", string.IsNullOrWhiteSpace(accountType) ? DBNull.Value : accountType.Trim());
        cmd.Parameters.AddWithValue("@startDate", from is null ? DBNull.Value : from.Value.Date);
        // The end bound is exclusive, so adding one day makes the whole "to" day count; for
        // example, to = 10th gives DocumentDate < 11th 00:00.
        cmd.Parameters.AddWithValue("@endDate", to is null ? DBNull.Value : to.Value.Date.AddDays(1));
        cmd.Parameters.AddWithValue("@costCenterId", costCenterId.HasValue ? costCenterId.Value : DBNull.Value);
        // The start date is surely set whenever scope is non-null, since scope is only resolved
        // when "from" has a value.
        scope?.BindBefore(cmd, from!.Value);

        var raw = new List<Raw>();
        await using (MySqlDataReader reader = await cmd.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                raw.Add(new Raw(
                    AccountID: DbRows.Int(reader, "AccountID"),
                    AccountCode: DbRows.Text(reader, "AccountCode"),
                    AccountName: DbRows.Text(reader, "AccountName"),
                    ParentAccountID: reader.IsDBNull(reader.GetOrdinal("ParentAccountID")) ? null : DbRows.Int(reader, "ParentAccountID"),
                    AccLevel: DbRows.Int(reader, "AccLevel"),
                    AccountType: DbRows.Text(reader, "AccountType"),
                    DMType: DbRows.Int(reader, "DMType"),
                    IsMain: System.Convert.ToInt32(reader["IsMain"]) == 1,
                    OpeningRaw: DbRows.Decimal(reader, "OpeningRaw") + DbRows.Decimal(reader, "OpeningScoped"),
                    TotalDebit: DbRows.Decimal(reader, "TotalDebit"),
                    TotalCredit: DbRows.Decimal(reader, "TotalCredit")));
            }
        }

        // The rollup adds into this map in place, so a parent's entry grows as each child is
        // folded in.
        var balances = raw.ToDictionary(r => r.AccountID, r => (r.OpeningRaw, r.TotalDebit, r.TotalCredit));
        var rows = new List<TrialBalanceRow>();

        // مرتب‌سازی نزولی بر اساس سطح تا سطوح زیرین پیش از والدها پردازش شوند.
        IEnumerable<Raw> rollupOrder = rollup ? raw.OrderByDescending(x => x.AccLevel) : Enumerable.Empty<Raw>();
        foreach (Raw r in rollupOrder)
        {
            // An account whose parent was filtered out by account type keeps its own amounts and
            // adds to nothing, so rollup is partial under a type filter.
            if (r.ParentAccountID.HasValue && balances.ContainsKey(r.ParentAccountID.Value))
            {
                (decimal opening, decimal debit, decimal credit) child = balances[r.AccountID];
                (decimal opening, decimal debit, decimal credit) parent = balances[r.ParentAccountID.Value];
                // Children at deeper levels are summed first, so by the time a parent is added to
                // its own parent it already holds all of its descendants; this relies on AccLevel
                // rising with depth.
                balances[r.ParentAccountID.Value] = (parent.opening + child.opening, parent.debit + child.debit, parent.credit + child.credit);
            }
        }

        foreach (Raw r in raw)
        {
            (decimal opening, decimal debit, decimal credit) = balances[r.AccountID];
            // Rows hide only when opening, debit and credit are all within 0.0001, so a row with
            // turnover that nets to zero still shows.
            if (!includeZeroBalance
                && Math.Abs(opening) <= .0001m
                && Math.Abs(debit) <= .0001m
                && Math.Abs(credit) <= .0001m)
            {
                continue;
            }
            rows.Add(BuildRow(r, opening, debit, credit));
        }
        return rows;
    }

    /// <summary>یک ردیف گزارش با تفکیک مانده بدهکار/بستانکار مطابق ماهیت حساب می‌سازد.</summary>
    static TrialBalanceRow BuildRow(Raw r, decimal openingRaw, decimal totalDebit, decimal totalCredit)
    {
        // مانده‌ها نسبت به ماهیت حساب علامت‌گذاری و سپس در ستون بدهکار یا بستانکار تفکیک می‌شوند.
        int dmType = r.DMType;
        // DMType 0 reads debit as positive, and any other value flips the sign. For example, a raw
        // opening of -500 on a credit-nature account gives an opening of +500.
        decimal openingMine = dmType == 0 ? openingRaw : -openingRaw;
        // netActivity uses the same sign rule, so closingMine stays in the account's own sign.
        decimal netActivity = dmType == 0 ? totalDebit - totalCredit : totalCredit - totalDebit;
        decimal closingMine = openingMine + netActivity;

        (decimal debit, decimal credit) opening = SplitByNature(dmType, openingMine);
        (decimal debit, decimal credit) closing = SplitByNature(dmType, closingMine);
        return new TrialBalanceRow(
            r.AccountID, r.AccountCode, r.AccountName, r.AccLevel, r.AccountType, dmType, r.IsMain,
            opening.debit, opening.credit, totalDebit, totalCredit, closing.debit, closing.credit, r.ParentAccountID);
    }

    /// <summary>مبلغ خالص را در ستون بدهکار یا بستانکار بر اساس ماهیت حساب تفکیک می‌کند.</summary>
    static (decimal debit, decimal credit) SplitByNature(int dmType, decimal value)
    {
        if (dmType == 0)
        {
            // A negative balance against the account's nature moves to the opposite column as a
            // positive amount, so each column is never negative.
            return value >= 0m ? (value, 0m) : (0m, -value);
        }
        return value >= 0m ? (0m, value) : (-value, 0m);
    }

    private sealed record Raw(
        int AccountID, string AccountCode, string AccountName, int? ParentAccountID, int AccLevel,
        string AccountType, int DMType, bool IsMain,
        decimal OpeningRaw, decimal TotalDebit, decimal TotalCredit);
}
