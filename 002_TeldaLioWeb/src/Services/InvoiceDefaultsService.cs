using System.Data;
using System.Data.Common;
using MySqlConnector;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>
/// Server-side resolution of the three invoice defaults — store, cost center, cash box —
/// for SETUP pre-fill ONLY. Display/pre-selection, not enforcement: the user can always
/// change an invoice.
///
/// Store: the configured default when it is one of the active stores; otherwise, when there
/// is EXACTLY one active store, that one — "pre-fill when obvious"; otherwise NULL (user picks)
/// rather than an ambiguous guess.
///
/// Cost center / cash box come from the single accounting resolver
/// (<see cref="AccountingDefaultsService"/>).
/// </summary>
public sealed record InvoiceDefaults(
    int? StoreID,
    int? CostCenterID,
    int? CashBoxID,
    string CostCenterSource,
    string CashBoxSource
    , int MoneyDecimals = 0);  // company setting — a new form must not default to an integer rial amount

/// <summary>
/// Stateless apart from the connection factory, so one instance can serve many requests.
/// </summary>
public sealed class InvoiceDefaultsService
{
    private readonly MelroliaConnectionFactory db;
    public InvoiceDefaultsService(MelroliaConnectionFactory db) => this.db = db;

    /// <summary>Opens its own connection and resolves. <paramref name="isPurchase"/> selects
    /// which accounting wrapper (sale/purchase) governs CostCenter/CashAccount resolution.</summary>
    public async Task<InvoiceDefaults> ResolveAsync(int userId, bool isPurchase)
    {
        // The connection is disposed when this overload returns; the static overload never opens
        // or closes the one it is given.
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        return await ResolveAsync(conn, userId, isPurchase);
    }

    /// <summary>Invoice form pre-fill. Store is an inventory setting and is resolved here:
    /// the configured default when it is an active store, else the single active store.
    /// Money decimals belong in the same response because a client-side default cannot know
    /// the company precision.</summary>
    public static async Task<InvoiceDefaults> ResolveAsync(DbConnection conn, int userId,
        bool isPurchase)
    {
        // The accounting resolver is called with the document kind derived from isPurchase; the
        // two false flags and null are passed as they stand for a form that does not exist yet.
        var ctx = await AccountingDefaultsService.ResolveAsync(conn, null, userId,
            isPurchase ? AccountingDocKind.PurchaseInvoice : AccountingDocKind.SalesInvoice,
            false, false);
        int? setting = null;
        await using (var cmd = conn.CreateCommand(SalesInvoiceReadService.StoreDefaultSql))
            if (int.TryParse((await cmd.ExecuteScalarAsync())?.ToString(), out var s) && s > 0) setting = s;
        // Both store ids are read before deciding, so the configured default and the single-active
        // fallback are judged separately against the same active list.
        var active = await Ids(conn, SalesInvoiceReadService.OnlyActiveStoreSql);
        // Independent decision: an invalid configured default must not cost the form its
        // still-valid single-active store.
        int? store = setting is int ss && active.Contains(ss) ? ss
                     : active.Count == 1 ? active[0] : null;
        return new InvoiceDefaults(store, ctx.CostCenterID, ctx.CashAccountID,
            ctx.CostCenterSource, ctx.CashSource, await BaseCurrency.DecimalsAsync(conn, null));
    }

    /// <summary>
    /// Reads the first column of every row as an int; an empty result gives an empty list, which
    /// makes the store null.
    /// </summary>
    private static async Task<List<int>> Ids(DbConnection conn, string sql)
    {
        var list = new List<int>();
        await using var cmd = conn.CreateCommand(sql);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(Convert.ToInt32(r.GetValue(0)));
        return list;
    }
}
