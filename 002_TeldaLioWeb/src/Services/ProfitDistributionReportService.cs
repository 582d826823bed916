/*
 * Builds a profit distribution report for one closed fiscal year, using one MySQL connection that
 * GetAsync opens and passes to every helper. GetAsync loads the years first and picks one. It then
 * loads that year's appropriation row, the appropriation's partner lines, a settlement map for the
 * lines' accounts and the currency code, in that order, since each query needs the result of the
 * one before. Each partner line is joined with its settlement figures, and the appropriation
 * amounts also feed a waterfall. A missing year or appropriation returns an empty report with a
 * message instead.
 */
using TeldaLio.Web.Data;
using MySqlConnector;
namespace TeldaLio.Web.Services;
public sealed class ProfitDistributionReportService(MelroliaConnectionFactory db)
{
    private MelroliaConnectionFactory db = db;
    public async Task<ProfitDistributionReport> GetAsync(int? fiscalYearId = null)
    {
        await using MySqlConnection conn = db.CreateConnection();
        await conn.OpenAsync();
        List<ClosedYear> years = await GetYearsAsync(conn);
        if (years.Count == 0)
            return ProfitDistributionReport.Empty(daa.hnb.bFX());
        // With no ID given, the first year in query order is chosen; an ID not in the list gets a
        // null year below and an empty report.
        int fyId = fiscalYearId ?? years[0].FiscalYearID;
        ClosedYear? year = years.FirstOrDefault(y => y.FiscalYearID == fyId);
        if (year is null)
            return ProfitDistributionReport.Empty(daa.hnb.bFx());
        AppropriationRow? appr = await GetAppropriationAsync(conn, fyId);
        // Unlike the earlier empty results, this one still carries the year list, so a caller can
        // pick another year.
        if (appr is null)
            return ProfitDistributionReport.Empty(daa.hnb.BZL() + year.Name + daa.hnb.bFY(), years);

        List<LineRow> lines = await GetLinesAsync(conn, appr.AppropriationID);
        // The account IDs are passed as they are, nulls included; GetSettlementAsync drops nulls
        // and duplicates.
        var settled = await GetSettlementAsync(conn, lines.Select(l => l.AccountID).ToList());
        string currencyCode = await GetCurrencyCodeAsync(conn);

        var rows = lines.Select(l =>
        {
            // A line with no account, or with an account that has no settlement row, counts as
            // zero paid and zero balance.
            if (!l.AccountID.HasValue || !settled.TryGetValue(l.AccountID.Value, out var s))
                s = (0m, 0m);
            return new PartnerDistributionRow(
                l.PartnerID, l.PartnerName, l.SharePercent, l.Amount,
                l.AccountID, l.AccountCode,
                Paid: s.Debit,
                Outstanding: Math.Round(l.Amount - s.Debit, 2),
                TotalDue: s.Balance);
        }).ToList();

        return new ProfitDistributionReport(
            year.FiscalYearID, year.Name, year.StartDate, year.EndDate,
            Waterfall: BuildWaterfall(appr),
            Partners: rows,
            TaxEntryID: appr.TaxEntryID,
            ClosingEntryID: appr.ClosingEntryID,
            ReserveEntryID: appr.ReserveEntryID,
            DistributionEntryID: appr.DistributionEntryID,
            OpeningEntryID: appr.OpeningEntryID,
            NetProfitBeforeTax: appr.NetProfitBeforeTax,
            TaxRate: appr.TaxRate,
            TaxAmount: appr.TaxAmount,
            NetProfitAfterTax: appr.NetProfitAfterTax,
            LegalReserveRate: appr.LegalReserveRate,
            LegalReserveAmount: appr.LegalReserveAmount,
            DistributableProfit: appr.DistributableProfit,
            DistributedAmount: appr.DistributedAmount,
            RetainedAmount: appr.RetainedAmount,
            CurrencyCode: currencyCode,
            AvailableYears: years,
            Message: "");
    }
    /// <summary>
    /// The running totals are the stored amounts and are not recomputed here. Example: before tax
    /// 10000, tax 2000, after tax 8000, reserve 400, distributable 7600, distributed 5000, retained
    /// 2600 gives seven steps: start 10000, -2000 to 8000, subtotal 8000, -400 to 7600, subtotal
    /// 7600, -5000 to 2600, subtotal 2600. Zero deductions are left out, so there are never fewer
    /// than four steps.
    /// </summary>
    private static List<WaterfallStep> BuildWaterfall(AppropriationRow a)
    {
        var steps = new List<WaterfallStep>
        {
            new(daa.hnb.Jh(), daa.hnb.JI(), null, a.NetProfitBeforeTax, a.NetProfitBeforeTax, true, daa.hnb.Ji()),
        };
        // The tax rate and the reserve rate below use the same format and suffix.
        if (a.TaxAmount != 0m)
            steps.Add(new(daa.hnb.JJ(), daa.hnb.Jj(),
                $"{a.TaxRate.ToString(daa.hnb.gq())}{daa.hnb.JK()}", -a.TaxAmount, a.NetProfitAfterTax, false, daa.hnb.Jk()));
        steps.Add(new(daa.hnb.JL(), daa.hnb.Jl(), null, 0m, a.NetProfitAfterTax, true, daa.hnb.JM()));
        if (a.LegalReserveAmount != 0m)
            steps.Add(new(daa.hnb.Jm(), daa.hnb.JN(),
                $"{a.LegalReserveRate.ToString(daa.hnb.gq())}{daa.hnb.JK()}", -a.LegalReserveAmount, a.DistributableProfit, false, daa.hnb.Jn()));
        steps.Add(new(daa.hnb.JO(), daa.hnb.Jo(), null, 0m, a.DistributableProfit, true, daa.hnb.JP()));
        if (a.DistributedAmount != 0m)
            steps.Add(new(daa.hnb.Jp(), daa.hnb.JQ(), null, -a.DistributedAmount, a.RetainedAmount, false, daa.hnb.Jq()));
        steps.Add(new(daa.hnb.JR(), daa.hnb.Jr(), null, 0m, a.RetainedAmount, true, daa.hnb.JS()));
        return steps;
    }
    private static async Task<List<ClosedYear>> GetYearsAsync(MySqlConnection conn)
    {
        await using MySqlCommand cmd = new MySqlCommand(daa.hnb.bfb(), conn);
        await using MySqlDataReader r = await cmd.ExecuteReaderAsync();
        var list = new List<ClosedYear>();
        while (await r.ReadAsync())
            list.Add(new ClosedYear(r.GetInt32(0), r.GetString(1), r.GetDateTime(2), r.GetDateTime(3)));
        return list;
    }
    private static async Task<AppropriationRow?> GetAppropriationAsync(MySqlConnection conn, int fiscalYearId)
    {
        await using var cmd = new MySqlCommand(daa.hnb.bFw(), conn);
        cmd.Parameters.AddWithValue(daa.hnb.BYS(), fiscalYearId);
        await using MySqlDataReader r = await cmd.ExecuteReaderAsync();
        // Only the first row is used; no row means there is no appropriation for the year.
        if (!await r.ReadAsync())
            return null;
        return new AppropriationRow(
            r.GetInt32(0), r.GetDecimal(1), r.GetDecimal(2), r.GetDecimal(3),
            r.GetDecimal(4), r.GetDecimal(5), r.GetDecimal(6), r.GetDecimal(7),
            r.GetDecimal(8), r.GetDecimal(9),
            OrNull(r, 10), OrNull(r, 11), OrNull(r, 12), OrNull(r, 13), OrNull(r, 14));

        // Columns 10 to 14 hold the entry IDs; a database null becomes a null int.
        static int? OrNull(MySqlDataReader r, int i) => r.IsDBNull(i) ? null : r.GetInt32(i);
    }
    private static async Task<List<LineRow>> GetLinesAsync(MySqlConnection conn, int apprId)
    {
        await using var cmd = new MySqlCommand(daa.hnb.bFy(), conn);
        cmd.Parameters.AddWithValue(daa.hnb.ByZ(), apprId);
        await using MySqlDataReader r = await cmd.ExecuteReaderAsync();
        var list = new List<LineRow>();
        while (await r.ReadAsync())
            list.Add(new LineRow(r.GetInt32(0), r.GetString(1), r.GetDecimal(2), r.GetDecimal(3),
                r.IsDBNull(4) ? null : r.GetInt32(4),
                r.IsDBNull(5) ? null : r.GetString(5)));
        return list;
    }
    private static async Task<Dictionary<int, (decimal Debit, decimal Balance)>> GetSettlementAsync(
        MySqlConnection conn, List<int?> accountIds)
    {
        // Null and repeated IDs are removed. When no ID is left, the query is skipped and an empty
        // map is returned.
        List<int> ids = accountIds.Where(a => a.HasValue).Select(a => a!.Value).Distinct().ToList();
        var map = new Dictionary<int, (decimal, decimal)>();
        if (ids.Count == 0) return map;
        // The integer IDs are joined with a separator and placed in the command text between fixed
        // pieces, along with the shared opening-exclusion fragment.
        string list = string.Join(daa.hnb.EB(), ids);
        string sql =
            daa.hnb.bFZ() + daa.hnb.iK() + daa.hnb.bFz() + list + daa.hnb.bfA() + LedgerDocTypes.ExcludeOpeningSql + daa.hnb.bfa();
        await using var cmd = new MySqlCommand(sql, conn);
        await using MySqlDataReader r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            map[r.GetInt32(0)] = (Convert.ToDecimal(r[daa.hnb.acc()]), Convert.ToDecimal(r[daa.hnb.bfB()]));
        return map;
    }
    private static async Task<string> GetCurrencyCodeAsync(MySqlConnection conn)
    {
        await using var cmd = new MySqlCommand(daa.hnb.bbF(), conn);
        object? v = await cmd.ExecuteScalarAsync();
        // A null result, meaning no row, falls back to a default code.
        return v?.ToString() ?? daa.hnb.JY();
    }
    /// <summary>
    /// Field order matches the column positions that GetAppropriationAsync reads.
    /// </summary>
    private sealed record AppropriationRow(
        int AppropriationID,
        decimal NetProfitBeforeTax,
        decimal TaxRate,
        decimal TaxAmount,
        decimal NetProfitAfterTax,
        decimal LegalReserveRate,
        decimal LegalReserveAmount,
        decimal DistributableProfit,
        decimal DistributedAmount,
        decimal RetainedAmount,
        int? TaxEntryID,
        int? ClosingEntryID,
        int? ReserveEntryID,
        int? DistributionEntryID,
        int? OpeningEntryID);
    private sealed record LineRow(
        int PartnerID,
        string PartnerName,
        decimal SharePercent,
        decimal Amount,
        int? AccountID,
        string? AccountCode);
}
