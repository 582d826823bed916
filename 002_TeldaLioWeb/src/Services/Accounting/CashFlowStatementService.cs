using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.Accounting;

/// <summary>One cash or bank account's movement over the period.</summary>
public sealed record CashFlowAccountRow(int AccountID, string AccountCode, string AccountName,
    decimal Opening, decimal CashIn, decimal CashOut, decimal Closing);

/// <summary>Cash flow for a period: the cash at its start, what came in and went out, and the cash at its end.</summary>
public sealed record CashFlowStatementDto(
    DateTime FromDate, DateTime ToDate, decimal OpeningCash, decimal CashIn, decimal CashOut,
    decimal NetChange, decimal ClosingCash, IReadOnlyList<CashFlowAccountRow> Accounts, string CurrencyCode);

/// <summary>
/// Cash flow statement (direct method) over the cash and bank accounts of the cash-account
/// catalog, read from the posted journal.
/// </summary>
public sealed class CashFlowStatementService
{
    private readonly MelroliaConnectionFactory _db;

    public CashFlowStatementService(MelroliaConnectionFactory db) => _db = db;

    public async Task<CashFlowStatementDto> GetAsync(DateTime from, DateTime to)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var cash = await CashAccountCatalog.ListAsync(conn);
        var rows = new List<CashFlowAccountRow>();
        if (cash.Count > 0)
        {
            await using var cmd = conn.CreateCommand($"""
                SELECT b.AccountID,
                       COALESCE(SUM(CASE WHEN h.RegHeadDate < @from THEN b.DebitBC - b.CreditBC ELSE 0 END), 0) AS Opening,
                       COALESCE(SUM(CASE WHEN h.RegHeadDate >= @from THEN b.DebitBC ELSE 0 END), 0) AS CashIn,
                       COALESCE(SUM(CASE WHEN h.RegHeadDate >= @from THEN b.CreditBC ELSE 0 END), 0) AS CashOut
                FROM RegBody b JOIN RegHead h ON h.RegHeadID = b.RegHeadID
                WHERE h.IsPosted = 1 AND b.IsVoided = 0 AND h.RegHeadDate < @toEx
                  AND b.AccountID IN ({string.Join(",", cash.Select(c => c.AccountID))})
                GROUP BY b.AccountID
                """);
            cmd.Parameters.AddWithValue("@from", from.Date);
            // The end date is inclusive: everything before the next midnight counts.
            cmd.Parameters.AddWithValue("@toEx", to.Date.AddDays(1));
            var sums = new Dictionary<int, (decimal Opening, decimal In, decimal Out)>();
            await using (var r = await cmd.ExecuteReaderAsync())
                while (await r.ReadAsync())
                    sums[DbRows.Int(r, "AccountID")] = (DbRows.Decimal(r, "Opening"), DbRows.Decimal(r, "CashIn"), DbRows.Decimal(r, "CashOut"));
            foreach (var c in cash)
            {
                var (opening, cashIn, cashOut) = sums.GetValueOrDefault(c.AccountID);
                rows.Add(new CashFlowAccountRow(c.AccountID, c.AccountCode, c.AccountName,
                    opening, cashIn, cashOut, opening + cashIn - cashOut));
            }
        }
        var open = rows.Sum(x => x.Opening);
        var totalIn = rows.Sum(x => x.CashIn);
        var totalOut = rows.Sum(x => x.CashOut);
        return new CashFlowStatementDto(from, to, open, totalIn, totalOut, totalIn - totalOut,
            open + totalIn - totalOut, rows, await CurrencyCodeAsync(conn));
    }

    /// <summary>Cash and bank balance at the end of <paramref name="asOf"/>.</summary>
    public async Task<decimal> GetCashAsOfAsync(DateTime asOf)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var cash = await CashAccountCatalog.ListAsync(conn);
        if (cash.Count == 0) return 0m;
        await using var cmd = conn.CreateCommand($"""
            SELECT COALESCE(SUM(b.DebitBC - b.CreditBC), 0)
            FROM RegBody b JOIN RegHead h ON h.RegHeadID = b.RegHeadID
            WHERE h.IsPosted = 1 AND b.IsVoided = 0 AND h.RegHeadDate < @toEx
              AND b.AccountID IN ({string.Join(",", cash.Select(c => c.AccountID))})
            """);
        cmd.Parameters.AddWithValue("@toEx", asOf.Date.AddDays(1));
        return Convert.ToDecimal(await cmd.ExecuteScalarAsync() ?? 0m);
    }

    private static async Task<string> CurrencyCodeAsync(DbConnection conn)
    {
        await using var cmd = conn.CreateCommand("SELECT CurrencyCode FROM currency WHERE IsBase = 1 LIMIT 1");
        return (await cmd.ExecuteScalarAsync())?.ToString() ?? BaseCurrency.Code;
    }
}
