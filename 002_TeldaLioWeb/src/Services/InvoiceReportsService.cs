/*
 * Builds sales, purchase, per-item and aging reports from MySQL invoice tables. Each public method
 * opens its own connection from the injected factory, builds SQL and hands it with the filter to
 * BuildCommand. BuildCommand binds the date window and only those optional filters that have a
 * value. ExecuteReportAsync turns the invoice-list queries into InvoiceReportRow records. The item
 * and aging methods read their own columns inline, so every column alias in a SELECT must match
 * the name the reader later asks for.
 */
using MySqlConnector;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

public sealed class InvoiceReportsService
{
    private readonly MelroliaConnectionFactory tgc;

    public InvoiceReportsService(MelroliaConnectionFactory db)
    {
        tgc = db;
    }

    /// <summary>
    /// Lists InvoiceType 2 headers in the date window, ordered by date then ID. The LEFT JOINs with
    /// COALESCE to '' keep a header that has no account, store or user, and give GetString an empty
    /// name instead of a null.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceReportRow>> GetSalesReportAsync(InvoiceReportFilter f)
    {
        await using var conn = tgc.CreateConnection();
        await conn.OpenAsync();
        // Each optional AND clause is appended only when its filter is set. BuildCommand adds
        // @acc, @store and @pt under the same null checks, so a clause and its parameter always
        // arrive together.
        var sql = $@"SELECT ih.InvoiceID, ih.InvoiceCode, ih.InvoiceType, ih.InvoiceDate,
                   COALESCE(acc.AccName, '') AS AccName,
                   ih.TotalAmount, ih.TotalDiscount, ih.TaxAmount, ih.PaidAmount, ih.Rimining,
                   ih.InvoicePayType, COALESCE(st.StoreName, '') AS StoreName,
                   COALESCE(u.UserName, '') AS UserName
            FROM invoiceheader ih
            LEFT JOIN acc ON acc.AccID = ih.AccID
            LEFT JOIN accountingstore st ON st.StoreID = ih.StoreID
            LEFT JOIN `users` u ON u.UserID = ih.UserID
            WHERE ih.InvoiceType = 2 AND ih.InvoiceDate >= @from AND ih.InvoiceDate < @to
            {(f.AccId is not null ? " AND ih.AccID = @acc" : "")}
            {(f.StoreId is not null ? " AND ih.StoreID = @store" : "")}
            {(f.PayType is not null ? " AND ih.InvoicePayType = @pt" : "")}
            ORDER BY ih.InvoiceDate, ih.InvoiceID";
        return await ExecuteReportAsync(conn, sql, f);
    }

    /// <summary>
    /// Same query and mapping as the sales report, but for InvoiceType 1 headers.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceReportRow>> GetPurchaseReportAsync(InvoiceReportFilter f)
    {
        await using var conn = tgc.CreateConnection();
        await conn.OpenAsync();
        var sql = $@"SELECT ih.InvoiceID, ih.InvoiceCode, ih.InvoiceType, ih.InvoiceDate,
                   COALESCE(acc.AccName, '') AS AccName,
                   ih.TotalAmount, ih.TotalDiscount, ih.TaxAmount, ih.PaidAmount, ih.Rimining,
                   ih.InvoicePayType, COALESCE(st.StoreName, '') AS StoreName,
                   COALESCE(u.UserName, '') AS UserName
            FROM invoiceheader ih
            LEFT JOIN acc ON acc.AccID = ih.AccID
            LEFT JOIN accountingstore st ON st.StoreID = ih.StoreID
            LEFT JOIN `users` u ON u.UserID = ih.UserID
            WHERE ih.InvoiceType = 1 AND ih.InvoiceDate >= @from AND ih.InvoiceDate < @to
            {(f.AccId is not null ? " AND ih.AccID = @acc" : "")}
            {(f.StoreId is not null ? " AND ih.StoreID = @store" : "")}
            {(f.PayType is not null ? " AND ih.InvoicePayType = @pt" : "")}
            ORDER BY ih.InvoiceDate, ih.InvoiceID";
        return await ExecuteReportAsync(conn, sql, f);
    }

    /// <summary>
    /// Sums detail lines per item for InvoiceType 2 headers. The inner JOIN to item drops lines
    /// whose ItemID has no item row. PayType is bound by BuildCommand if set but is not part of
    /// this query, so it does not narrow the result.
    /// </summary>
    public async Task<IReadOnlyList<ItemSalesRow>> GetSalesByItemAsync(InvoiceReportFilter f)
    {
        await using var conn = tgc.CreateConnection();
        await conn.OpenAsync();
        var sql = $@"SELECT it.ItemCode, it.ItemName, COALESCE(un.UnitsName, '') AS UnitsName,
                   SUM(id.Qty) AS Qty, SUM(id.Price) AS Amount, SUM(id.Cost) AS Cost
            FROM invoicedetail id
            JOIN invoiceheader ih ON ih.InvoiceID = id.Master_id
            JOIN item it ON it.ItemID = id.ItemID
            LEFT JOIN units un ON un.UnitsID = it.UnitID
            WHERE ih.InvoiceType = 2 AND ih.InvoiceDate >= @from AND ih.InvoiceDate < @to
            {(f.StoreId is not null ? " AND ih.StoreID = @store" : "")}
            {(f.AccId is not null ? " AND ih.AccID = @acc" : "")}
            GROUP BY it.ItemCode, it.ItemName, un.UnitsName
            ORDER BY Amount DESC";
        await using var cmd = BuildCommand(conn, sql, f);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<ItemSalesRow>();
        while (await r.ReadAsync())
        {
            var amt = Convert.ToDecimal(r["Amount"]);
            // Example: Amount 200 and Cost 150 give profit 50 and a margin of 50 / 200 * 100 =
            // 25.00. An Amount of 0 yields margin 0, which skips the decimal division by zero.
            var profit = amt - Convert.ToDecimal(r["Cost"]);
            list.Add(new ItemSalesRow(
                r.GetString("ItemCode"), r.GetString("ItemName"), r.GetString("UnitsName"),
                Convert.ToDecimal(r["Qty"]), amt,
                Convert.ToDecimal(r["Cost"]), profit,
                amt != 0 ? Math.Round(profit / amt * 100, 2) : 0
            ));
        }
        return list;
    }

    /// <summary>
    /// Groups InvoiceType 1 detail lines per item. AvgPrice is the plain mean of the line UnitPrice
    /// values, not weighted by Qty, and falls back to 0 when every UnitPrice is null.
    /// </summary>
    public async Task<IReadOnlyList<ItemPurchaseRow>> GetPurchasesByItemAsync(InvoiceReportFilter f)
    {
        await using var conn = tgc.CreateConnection();
        await conn.OpenAsync();
        var sql = $@"SELECT it.ItemCode, it.ItemName, COALESCE(un.UnitsName, '') AS UnitsName,
                   SUM(id.Qty) AS Qty, SUM(id.Price) AS Amount,
                   COALESCE(AVG(id.UnitPrice), 0) AS AvgPrice
            FROM invoicedetail id
            JOIN invoiceheader ih ON ih.InvoiceID = id.Master_id
            JOIN item it ON it.ItemID = id.ItemID
            LEFT JOIN units un ON un.UnitsID = it.UnitID
            WHERE ih.InvoiceType = 1 AND ih.InvoiceDate >= @from AND ih.InvoiceDate < @to
            {(f.StoreId is not null ? " AND ih.StoreID = @store" : "")}
            {(f.AccId is not null ? " AND ih.AccID = @acc" : "")}
            GROUP BY it.ItemCode, it.ItemName, un.UnitsName
            ORDER BY Amount DESC";
        await using var cmd = BuildCommand(conn, sql, f);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<ItemPurchaseRow>();
        while (await r.ReadAsync())
            list.Add(new ItemPurchaseRow(
                r.GetString("ItemCode"), r.GetString("ItemName"), r.GetString("UnitsName"),
                Convert.ToDecimal(r["Qty"]), Convert.ToDecimal(r["Amount"]),
                Convert.ToDecimal(r["AvgPrice"])));
        return list;
    }

    public async Task<IReadOnlyList<AgingRow>> GetCustomerAgingAsync(DateTime asOf)
        => await GetAgingAsync(asOf, true);

    public async Task<IReadOnlyList<AgingRow>> GetSupplierAgingAsync(DateTime asOf)
        => await GetAgingAsync(asOf, false);

    /// <summary>
    /// Customers use InvoiceType 2 and suppliers use 1. Entries of returnType, two above that, are
    /// netted against them. Only headers with a positive Rimining dated on or before the as-of day
    /// take part, and they are grouped per account.
    /// </summary>
    private async Task<IReadOnlyList<AgingRow>> GetAgingAsync(DateTime asOf, bool isCustomer)
    {
        await using var conn = tgc.CreateConnection();
        await conn.OpenAsync();
        var invType = isCustomer ? 2 : 1;
        var returnType = invType + 2;
        // A row of invType adds its Rimining and a returnType row subtracts it. Each amount is put
        // in a bucket by its age in days from @dt. Example: an invoice 45 days old with 100 left
        // and a returnType entry 10 days old with 20 give Days0_30 = -20, Days31_60 = 100 and
        // Total = 80. SUM over the boolean comparison counts only invType rows, because MySQL
        // evaluates it as 1 or 0.
        var sql = $@"SELECT ih.AccID, COALESCE(a.AccName, ih.AccCode, '') AS AccName,
                   MAX(CASE WHEN ih.InvoiceType = {invType} THEN DATEDIFF(@dt, ih.InvoiceDate) ELSE 0 END) AS DaysOverdue,
                   SUM(ih.InvoiceType = {invType}) AS InvoiceCount,
                   SUM(CASE WHEN DATEDIFF(@dt, ih.InvoiceDate) <= 30 THEN (CASE WHEN ih.InvoiceType = {invType} THEN ih.Rimining ELSE -ih.Rimining END) ELSE 0 END) AS Days0_30,
                   SUM(CASE WHEN DATEDIFF(@dt, ih.InvoiceDate) BETWEEN 31 AND 60 THEN (CASE WHEN ih.InvoiceType = {invType} THEN ih.Rimining ELSE -ih.Rimining END) ELSE 0 END) AS Days31_60,
                   SUM(CASE WHEN DATEDIFF(@dt, ih.InvoiceDate) BETWEEN 61 AND 90 THEN (CASE WHEN ih.InvoiceType = {invType} THEN ih.Rimining ELSE -ih.Rimining END) ELSE 0 END) AS Days61_90,
                   SUM(CASE WHEN DATEDIFF(@dt, ih.InvoiceDate) BETWEEN 91 AND 120 THEN (CASE WHEN ih.InvoiceType = {invType} THEN ih.Rimining ELSE -ih.Rimining END) ELSE 0 END) AS Days91_120,
                   SUM(CASE WHEN DATEDIFF(@dt, ih.InvoiceDate) > 120 THEN (CASE WHEN ih.InvoiceType = {invType} THEN ih.Rimining ELSE -ih.Rimining END) ELSE 0 END) AS Days120Plus,
                   SUM(CASE WHEN ih.InvoiceType = {invType} THEN ih.Rimining ELSE -ih.Rimining END) AS Total
            FROM invoiceheader ih
            LEFT JOIN acc a ON a.AccID = ih.AccID
            WHERE ih.InvoiceType IN ({invType}, {returnType}) AND ih.Rimining > 0
              AND ih.InvoiceDate <= @dt
            GROUP BY ih.AccID, COALESCE(a.AccName, ih.AccCode, '')
            ORDER BY Total DESC";
        await using var cmd = new MySqlCommand(sql, conn);
        // Only the date part of asOf is bound, so DATEDIFF counts whole days from midnight of that
        // day.
        cmd.Parameters.AddWithValue("@dt", asOf.Date);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<AgingRow>();
        while (await r.ReadAsync())
            list.Add(new AgingRow(
                r.GetString("AccName"), Convert.ToInt32(r["InvoiceCount"]), Convert.ToDecimal(r["Total"]),
                Convert.ToDecimal(r["Days0_30"]), Convert.ToDecimal(r["Days31_60"]),
                Convert.ToDecimal(r["Days61_90"]), Convert.ToDecimal(r["Days91_120"]),
                Convert.ToDecimal(r["Days120Plus"])));
        return list;
    }

    /// <summary>
    /// Reads the columns by alias name. Both invoice-list queries must keep these aliases and
    /// column types, or GetInt32 and GetString fail at read time.
    /// </summary>
    private static async Task<IReadOnlyList<InvoiceReportRow>> ExecuteReportAsync(
        MySqlConnection conn, string sql, InvoiceReportFilter f)
    {
        await using var cmd = BuildCommand(conn, sql, f);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<InvoiceReportRow>();
        while (await r.ReadAsync())
            list.Add(new InvoiceReportRow(
                r.GetInt32("InvoiceID"),
                r.GetString("InvoiceCode"),
                r.GetInt32("InvoiceType"),
                r.GetDateTime("InvoiceDate"),
                r.GetString("AccName"),
                Convert.ToDecimal(r["TotalAmount"]),
                Convert.ToDecimal(r["TotalDiscount"]),
                Convert.ToDecimal(r["TaxAmount"]),
                Convert.ToDecimal(r["PaidAmount"]),
                Convert.ToDecimal(r["Rimining"]),
                r.GetInt32("InvoicePayType"),
                r.GetString("StoreName"),
                r.GetString("UserName")));
        return list;
    }

    /// <summary>
    /// Returns the command undisposed. Callers wrap it in await using, so it is disposed before the
    /// connection that was declared earlier.
    /// </summary>
    private static MySqlCommand BuildCommand(MySqlConnection conn, string sql, InvoiceReportFilter f)
    {
        var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@from", f.From.Date);
        // The upper bound is the midnight after To, used with < in the SQL. An invoice at any time
        // on the To day is therefore included, and nothing from the following day is.
        cmd.Parameters.AddWithValue("@to", f.To.Date.AddDays(1));
        if (f.AccId is not null) cmd.Parameters.AddWithValue("@acc", f.AccId.Value);
        if (f.StoreId is not null) cmd.Parameters.AddWithValue("@store", f.StoreId.Value);
        if (f.PayType is not null) cmd.Parameters.AddWithValue("@pt", f.PayType.Value);
        return cmd;
    }
}

/// <summary>
/// Date window plus optional account, store and pay-type filters. A null filter leaves that column
/// unrestricted.
/// </summary>
public sealed record InvoiceReportFilter(
    DateTime From, DateTime To, int? AccId = null, int? StoreId = null, int? PayType = null);

/// <summary>
/// One invoice header as returned by the sales and purchase reports. AccName, StoreName and
/// UserName are empty strings when the joined row is absent.
/// </summary>
public sealed record InvoiceReportRow(
    int InvoiceID, string InvoiceCode, int InvoiceType, DateTime InvoiceDate,
    string AccName, decimal TotalAmount, decimal TotalDiscount, decimal TaxAmount,
    decimal PaidAmount, decimal Rimining, int InvoicePayType, string StoreName, string UserName);
