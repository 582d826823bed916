/*
 * Lists postable accounts whose names match one of several Persian name keywords, ordered by
 * account code. Each row becomes a CashAccountLookup read through the DbRows helpers, on the
 * caller's connection and optional transaction.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;

namespace TeldaLio.Web.Services;

public static class CashAccountCatalog
{
    public static async Task<IReadOnlyList<CashAccountLookup>> ListAsync(
        DbConnection conn, DbTransaction? tx = null)
    {
        await using var cmd = conn.CreateCommand(
            """
            SELECT AccountID, AccountCode, AccountName
            FROM tblAccount
            WHERE IsPostable = 1
              AND (AccountName LIKE '%صندوق%' OR AccountName LIKE '%بانک%'
                   OR AccountName LIKE '%کوتاه مدت%' OR AccountName LIKE '%کوتاهمدت%')
            ORDER BY AccountCode
            """,
            tx);

        await using var r = await cmd.ExecuteReaderAsync();
        var rows = new List<CashAccountLookup>();
        // The reader is drained fully before returning, so the caller gets a materialized list
        // that is empty when no account matches.
        while (await r.ReadAsync())
        {
            rows.Add(new CashAccountLookup(
                DbRows.Int(r, "AccountID"),
                DbRows.Text(r, "AccountCode"),
                DbRows.Text(r, "AccountName")));
        }

        return rows;
    }
}
