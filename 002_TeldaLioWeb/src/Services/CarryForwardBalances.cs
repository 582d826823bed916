using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>
/// Per-account net debit balances as of a cut-over date, read from the posted ledger with
/// opening entries left out.
/// </summary>
public static class CarryForwardBalances
{
    public sealed record Row(int AccountID, string AccountCode, string AccountName, decimal NetDebit);

    /// <summary>
    /// Returns only accounts that have ledger rows before the cut, so an account that was never
    /// posted is left out, while one whose rows net to zero comes back with 0.
    /// </summary>
    public static async Task<List<Row>> GetAsync(DbConnection conn, DbTransaction tx, DateTime asOf)
    {
        await using var cmd = conn.CreateCommand(
            "SELECT d.AccountID, a.AccountCode, a.AccountName, SUM(d.DebitAmount-d.CreditAmount) AS NetDebit"
            + " FROM tblHsbknDocumentDetail d JOIN tblHsbknDocumentHeader h ON h.DocHeaderID=d.DocHeaderID"
            + " JOIN tblAccount a ON a.AccountID=d.AccountID"
            + " WHERE h.EntryDate<@asOf AND " + LedgerDocTypes.NotIn("COALESCE(h.DocType, '')", LedgerDocTypes.Opening)
            + " GROUP BY d.AccountID, a.AccountCode, a.AccountName", tx);
        // Adding a day makes the as-of day inclusive under the strict < comparison.
        cmd.Parameters.AddWithValue("@asOf", asOf.Date.AddDays(1));
        var rows = new List<Row>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            rows.Add(new Row(Convert.ToInt32(r["AccountID"]), Convert.ToString(r["AccountCode"]) ?? "",
                Convert.ToString(r["AccountName"]) ?? "", Convert.ToDecimal(r["NetDebit"])));
        return rows;
    }

    /// <summary>Sum of the positive net debit balances, rounded to two decimals.</summary>
    public static decimal TotalDebit(IEnumerable<Row> rows)
    {
        // Credit balances are left out, so this is the debit side only, e.g. rows of 100, -40 and
        // 25.555 give 125.56.
        var total = 0m;
        foreach (var r in rows)
            if (r.NetDebit > 0) total += r.NetDebit;
        // Rounds to two places whatever the base currency's decimal count is.
        return Math.Round(total, 2);
    }
}
