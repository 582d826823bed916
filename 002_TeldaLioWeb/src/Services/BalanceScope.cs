/*
 * Finds the fiscal year that contains a date and builds a BalanceScopeInfo from it. If that year
 * has an opening entry, the scope boundary is the year start. Otherwise a second query finds the
 * latest closed year that ends before the year start, and the day after its end becomes the first
 * unclosed date. Both queries run on the caller's connection and its optional transaction.
 */
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>Works out the fiscal-year scope of ledger balances as of a date.</summary>
public static class BalanceScope
{
    public static async Task<BalanceScopeInfo> ResolveAsync(
        DbConnection conn, DateTime asOf, DbTransaction? tx = null)
    {
        int? fyId = null;
        var hasOpening = false;
        DateTime fyStart;
        // When fiscal year ranges overlap, ORDER BY StartDate DESC LIMIT 1 picks the year that
        // starts latest.
        await using (var cmd = conn.CreateCommand(
            "SELECT FiscalYearID, StartDate, HasOpeningEntry FROM tblFiscalYear"
            + " WHERE @date BETWEEN StartDate AND EndDate ORDER BY StartDate DESC LIMIT 1", tx))
        {
            cmd.Parameters.AddWithValue("@date", asOf.Date);
            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                fyStart = Convert.ToDateTime(r["StartDate"]).Date;
                fyId = Convert.ToInt32(r["FiscalYearID"]);
                hasOpening = Convert.ToInt32(r["HasOpeningEntry"]) == 1;
            }
            else
            {
                // With no matching fiscal year, fyId stays null and fyStart falls back to January
                // 1 of the as-of year, so any March date maps to the first of that January.
                fyStart = new DateTime(asOf.Year, 1, 1);
            }
        }

        // Once an opening entry is posted it carries the prior balances, so the closed-year lookup
        // is skipped.
        if (hasOpening)
            return new BalanceScopeInfo(fyStart, fyId, true, fyStart);

        await using var closedCmd = conn.CreateCommand(
            "SELECT MAX(EndDate) FROM tblFiscalYear WHERE IsClosed = 1 AND EndDate < @fyStart", tx);
        closedCmd.Parameters.AddWithValue("@fyStart", fyStart);
        var lastClosedEnd = await closedCmd.ExecuteScalarAsync();
        // MAX over no rows yields NULL, which falls back to BooksBegin; a last closed year ending
        // December 31 gives the next January 1.
        var unclosedSince = lastClosedEnd == null || lastClosedEnd is DBNull
            ? BooksBegin
            : Convert.ToDateTime(lastClosedEnd).Date.AddDays(1);
        return new BalanceScopeInfo(fyStart, fyId, false, unclosedSince);
    }

    /// <summary>Earliest date used when no fiscal year has been closed.</summary>
    public static readonly DateTime BooksBegin = new DateTime(1900, 1, 1);
}
