/*
 * Validates stock-movement lines inside an open MySQL transaction, throwing
 * InvalidOperationException with a Persian, row-numbered message on the first failed rule. Callers
 * pass the same connection and transaction to every method, so row locks taken here hold until
 * that transaction ends. Availability is the signed sum of existing movements, skipped when the
 * sell-without-stock setting is on.
 */
using System.Globalization;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public static class StockMovementGuard
{
    /// <summary>
    /// MaxCost caps both the unit price and the line total.
    /// </summary>
    public const decimal MaxQuantity = 1_000_000_000m;
    public const decimal MaxCost = 1_000_000_000_000m;

    /// <summary>
    /// In-memory range checks run before any database call. Zero quantity is always rejected;
    /// negatives pass only when allowNegativeQty is set.
    /// </summary>
    public static async Task EnsureLineAsync(MySqlConnection conn, MySqlTransaction tx, int lineNo, int itemUnitId, decimal qty, decimal cost, bool allowNegativeQty)
    {
        if (itemUnitId <= 0)
            throw new InvalidOperationException($"ردیف {lineNo}: کالا انتخاب نشده است.");

        if (qty == 0)
            throw new InvalidOperationException($"ردیف {lineNo}: مقدار نمی‌تواند صفر باشد.");

        if (!allowNegativeQty && qty < 0)
            throw new InvalidOperationException($"ردیف {lineNo}: مقدار منفی مجاز نیست.");

        if (Math.Abs(qty) > MaxQuantity)
            throw new InvalidOperationException($"ردیف {lineNo}: مقدار از سقف مجاز ({MaxQuantity:N0}) بیشتر است.");

        if (cost < 0)
            throw new InvalidOperationException($"ردیف {lineNo}: قیمت واحد نمی‌تواند منفی باشد.");

        if (cost > MaxCost)
            throw new InvalidOperationException($"ردیف {lineNo}: قیمت واحد از سقف مجاز ({MaxCost:N0}) بیشتر است.");

        // Each value can pass alone yet fail here: qty 2,000 × cost 600,000,000 = 1.2e12, which
        // exceeds 1e12.
        if (Math.Abs(qty) * cost > MaxCost)
            throw new InvalidOperationException($"ردیف {lineNo}: مبلغ خط (مقدار × قیمت) از سقف مجاز ({MaxCost:N0}) بیشتر است.");

        // FOR UPDATE locks the matched unit and item rows until the transaction ends, so their
        // active flags cannot change before this transaction's writes.
        await using var cmd = new MySqlCommand(@"
SELECT iu.is_active AS iu_active, it.is_active AS it_active
FROM item_units iu
JOIN items it ON it.id=iu.item_id
WHERE iu.id=@iu
FOR UPDATE", conn, tx);
        cmd.Parameters.AddWithValue("@iu", itemUnitId);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync())
            throw new InvalidOperationException($"ردیف {lineNo}: کالا یافت نشد.");
        // Both flags must equal 1. The message prints the item flag first, then the unit flag.
        if (Convert.ToInt32(r["iu_active"]) != 1 || Convert.ToInt32(r["it_active"]) != 1)
            throw new InvalidOperationException($"ردیف {lineNo}: کالا/واحد غیرفعال است ({r["it_active"]}/{r["iu_active"]}).");
    }

    public static async Task EnsureStoreAsync(MySqlConnection conn, MySqlTransaction tx, int storeId)
    {
        if (storeId <= 0)
            throw new InvalidOperationException("انبار انتخاب نشده است.");

        // A missing store and an inactive one both count 0 and get the same message.
        await using var cmd = new MySqlCommand("SELECT COUNT(*) FROM stores WHERE id=@s AND is_active=1", conn, tx);
        cmd.Parameters.AddWithValue("@s", storeId);
        var cnt = Convert.ToInt32(await cmd.ExecuteScalarAsync() ?? 0);
        if (cnt == 0)
            throw new InvalidOperationException("انبار غیرفعال یا حذف شده است.");
    }

    /// <summary>
    /// FOR UPDATE on item_units rows for all involved items, sorted to prevent deadlock.
    /// </summary>
    public static async Task LockItemsAsync(MySqlConnection conn, MySqlTransaction tx, IEnumerable<int> itemUnitIds)
    {
        // Non-positive ids are dropped, duplicates removed and the rest sorted ascending, so
        // concurrent callers request locks in the same order.
        var ids = itemUnitIds.Where(i => i > 0).Distinct().OrderBy(i => i).ToList();
        if (ids.Count == 0) return;
        // Invariant culture keeps each id as plain ASCII digits whatever the current culture is.
        var inList = string.Join(",", ids.Select(i => i.ToString(CultureInfo.InvariantCulture)));
        await using var cmd = new MySqlCommand($"SELECT id FROM item_units WHERE id IN ({inList}) FOR UPDATE", conn, tx);
        await using var r = await cmd.ExecuteReaderAsync();
        // The locks come from executing the query; the rows are read only to finish the reader.
        while (await r.ReadAsync()) { /* drain */ }
    }

    /// <summary>
    /// Compute net qty in stock within the same transaction.
    /// Sign convention: stock_movements.quantity is signed already (+in, -out).
    /// </summary>
    public static async Task<decimal> AvailableQtyAsync(MySqlConnection conn, MySqlTransaction tx, int itemUnitId, int storeId)
    {
        await using var cmd = new MySqlCommand(@"
SELECT COALESCE(SUM(quantity),0)
FROM stock_movements
WHERE item_unit_id=@iu AND store_id=@s", conn, tx);
        cmd.Parameters.AddWithValue("@iu", itemUnitId);
        cmd.Parameters.AddWithValue("@s", storeId);
        var v = await cmd.ExecuteScalarAsync();
        return Convert.ToDecimal(v ?? 0m);
    }

    public static async Task EnsureAvailableAsync(MySqlConnection conn, MySqlTransaction tx,
        int lineNo, int itemUnitId, int storeId, decimal qtyOut)
    {
        // Incoming or zero quantities need no stock check.
        if (qtyOut <= 0) return;
        // If system config "SellWithoutStock" is true, allow negative stock.
        if (await AllowNegativeStockAsync(conn, tx)) return;
        var avail = await AvailableQtyAsync(conn, tx, itemUnitId, storeId);
        // Example: 5 available and 7 requested throws; exactly 5 requested passes.
        if (qtyOut > avail)
            throw new InvalidOperationException(
                $"ردیف {lineNo}: موجودی کافی نیست (درخواست {qtyOut:0.####}، موجودی {avail:0.####}).");
    }

    private static async Task<bool> AllowNegativeStockAsync(MySqlConnection conn, MySqlTransaction tx)
    {
        await using var cmd = new MySqlCommand("SELECT IFNULL(value,'0') FROM system_configs WHERE `key`=@k", conn, tx);
        cmd.Parameters.AddWithValue("@k", SystemConfigKeys.SellWithoutStock);
        var v = (await cmd.ExecuteScalarAsync())?.ToString();
        // A missing key yields null and so false; other spellings such as "TRUE" also disable
        // negative stock.
        return v == "1" || v == "true" || v == "True";
    }
}
