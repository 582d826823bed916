/*
 * Lists original invoices that a return can be drawn from, and loads one original with each line's
 * remaining returnable quantity. Both public methods first map the return type to its parent type
 * through ParentTypeOf, so a non-return type fails before any connection is opened.
 * GetReturnableAsync runs three commands in order on one connection: a header check, then the
 * quantities already returned per line, then the lines. The remaining amount is computed from the
 * second result.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// برگشت‌های سمت تو از اصل و فهرست فاکتورهای اصل برگشت‌پذیر.
/// </summary>
public sealed class InvoiceReturnLinkService
{
    /// <summary>
    /// Only a factory is kept. Each call opens and disposes its own connection, so no connection is
    /// shared between calls.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;

    public InvoiceReturnLinkService(MelroliaConnectionFactory db) => _db = db;

    /// <summary>نوع فاکتور اصلِ هر نوع برگشت (برگشت خرید ← خرید، برگشت فروش ← فروش).</summary>
    public static InvoiceType ParentTypeOf(InvoiceType returnType) => returnType switch
    {
        InvoiceType.PurchaseReturn => InvoiceType.Purchase,
        InvoiceType.SaleReturn => InvoiceType.Sale,
        _ => throw new InvalidOperationException("نوع فاکتور برگشت‌پذیر نیست.")
    };

    /// <summary>فاکتورهای اصلی که برای برگشت انتخاب می‌شوند.</summary>
    public async Task<IReadOnlyList<ReturnSourceInvoice>> GetSourcesAsync(InvoiceType returnType, int accId, string? q)
    {
        // Throws InvalidOperationException for any type other than the two return types, before
        // touching the database.
        var parentType = ParentTypeOf(returnType);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(SqlText.A("8LCwwVXNQQU8SOT1QX0hGE5OQQ1fU0U9WURKHVdOSk4AEE1bV15AOTBEUVtGFxhLQFtBUElRWRNJTU9aFhBLU1xXWlINUUBVQExNFxhGE15AR1ZBHVY4WV9IRhNZVFpWX0IMDgg5RBxeRFpNQUZPQFEZTlNVR0AeWzZDXEBRWlUZVkVXSVUeBjJTU1c9TVcfBz5DRU5WH1QaQ11VVjhFW15JDlhQXEBaG1BRQUM2","u2p4Hz3MFBj6XtDSsMgFBg=="), conn);
        // The query receives both types: the parent type to pick originals, and the return type
        // itself.
        cmd.Parameters.AddWithValue(SqlText.A("8LCwwVXNQQU8SOT1QX0hGE5OQQ1fU0U9WURKHVdOSk4AEE1bV15AJBwKDAwcQVxNSVdIWBNETh0VRU9OWlYYXEdXVkBJQhkz","u2p4Hz3MFBj6XtDSsMgF"), (int)parentType);
        cmd.Parameters.AddWithValue(SqlText.A("8LCwwVXNQQU8SOT1QX0hGE5OQQ1fU0U9WURKHVdOSk4AEE1bV15AOTBEUVtGFxhLQFtBUElRWRNJTU9aFhBLU1xXWlINUUBVQExNFxhGE15AR1ZBHVY4WV9IRhNZVFpWX0IMDgg5RBxeRFpNQUZPQFEZRENYVkw1VllgB01ZRUNLGw==","u2p4Hz3MFBj6XtDSsMgFBg=="), (int)returnType);
        cmd.Parameters.AddWithValue(SqlText.A("8LCwwVXNQQU8SOT1QX0hGE5OQQ1fU0U9WURKHVdOSk4AEE1bV15AJBAHDA8REkNPTx5eUk0Wb0pMX09XRUNvTU9aXQ==","u2p4Hz3MFBj6XtDSsMgF"), accId);
        // A null, empty or whitespace search becomes DBNull, so the query gets a real NULL rather
        // than an empty string. Any other text is trimmed first, so "  12 " is sent as "12".
        cmd.Parameters.AddWithValue(SqlText.A("8LCwwVXNQQU8SOT1QX0hGE5OQQ1fU0U9WURKHVdOSk4AEE1bV15AJBsaDAwPMVBcQ0hVSU0bTF1HWkRaSUxYTUxGWUpNWw==","u2p4Hz3MFBj6XtDSsMgF"),
            string.IsNullOrWhiteSpace(q) ? DBNull.Value : q.Trim());

        var list = new List<ReturnSourceInvoice>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(new ReturnSourceInvoice(
                DbRows.Int(r, SqlText.A("8LCwwVXNQQU/VlpWQF88VElTVVc=","2qwBoQAxH=")),
                DbRows.Text(r, SqlText.A("8LCwwVXNQQU/RkZYWBw4WUU=","2qwBoQAxH")),
                DbRows.Date(r, SqlText.A("8LCwwVXNQQU/VUBDRxY8SkVSV1s=","2qwBoQAxH")) ?? DateTime.MinValue,
                DbRows.Decimal(r, SqlText.A("8LCwwVXNQQU/TFBWU10=","2qwBoQAxH")),
                DbRows.Decimal(r, SqlText.A("8LCwwVXNQQU/RlFJTURGXFRWEVw=","2qwBoQAxH"))));
        }
        return list;
    }

    /// <summary>جزئیات یک فاکتور اصل به‌همراه مانده قابل برگشت هر بند.</summary>
    public async Task<ReturnableInvoice?> GetReturnableAsync(int parentId, InvoiceType returnType)
    {
        // Runs before the connection opens, so an unsupported return type never costs a round
        // trip.
        var parentType = ParentTypeOf(returnType);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // سربرگ
        ReturnableInvoice? result = null;
        // Each command sits in its own using block so its reader is disposed before the next
        // command runs. MySqlConnector allows only one open reader per connection.
        await using (var cmd = new MySqlCommand(SqlText.A("8LCwwVXNQQU8SVBBUlhQTBNQSlRXEEdMWEAZSVxJSRgQWllAXE5ASEFZRlcaBwoKHN6WzhITU0pMV01bSUoQVkBTWVFAFzRcQElDFxhPWlwZNDJGUEBeHhNPQVpFTVQYX0BfXFpIYF1VR1YddnxYd3ZTGE5XS190WEhYeHBOSllCYHJ2dnB1dGxcV1scVkNDVxs2DRoaDDZRVllAP19XURs4RlBAXh5RVkZaUVRIEx5AS19BHU1AXB5GRF9RTT1WR0BX","u2p4Hz3MFBj6XtDSsMgFBg=="), conn))
        {
            cmd.Parameters.AddWithValue(SqlText.A("8LCwwVXNQQU8SOT1QX0hGE5OQQ1fU0U9WURKHVdOSk4AEE1bV15AJBwKDAwcQVxNSVdIWBNETh0VRU9OWlYYXEdXVkBJQhkz","u2p4Hz3MFBj6XtDSsMgF"), parentId);
            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                // The stored type must equal the parent type. For example, a sale return pointed
                // at a purchase invoice throws with the "not a sale" message.
                if (DbRows.Int(r, SqlText.A("8LCwwVXNQQU/REBQShY7R0lCWQ==","2qwBoQAxH")) != (int)parentType)
                    throw new InvalidOperationException(parentType == InvoiceType.Sale ? "فاکتور انتخاب‌شده فروش نیست." : "فاکتور انتخاب‌شده خرید نیست.");
                // A flag value of exactly 1 marks the invoice as cancelled, and cancelled invoices
                // are refused as a return source.
                if (DbRows.Int(r, SqlText.A("8LCwwVXNQQU/WFZ3ShY4Ag==","2qwBoQAxH")) == 1)
                    throw new InvalidOperationException("فاکتور ابطال‌شده قابل برگشت نیست.");
                var docType = DbRows.Int(r, SqlText.A("8LCwwVXNQQU/WFZ3ShY5Ag==","2qwBoQAxH"));
                // Documents stored as Order or OrderReturn are refused even when the type check
                // above passed.
                if (docType == (int)InvoiceType.Order || docType == (int)InvoiceType.OrderReturn)
                    throw new InvalidOperationException("خروف بایگانی شده را نمی‌توان مبدأ برگشت قرار داد.");
                // Lines start empty here. They are filled in by the final `with` once the line
                // query has run.
                result = new ReturnableInvoice(
                    DbRows.Int(r, SqlText.A("8LCwwVXNQQU/VlpWQF88VElTVVc=","2qwBoQAxH")),
                    DbRows.Text(r, SqlText.A("8LCwwVXNQQU/RkZYWBw4WUU=","2qwBoQAxH")),
                    DbRows.Int(r, SqlText.A("8LCwwVXNQQU/REBQShY7R0lCWQ==","2qwBoQAxH")),
                    DbRows.Date(r, SqlText.A("8LCwwVXNQQU/VUBDRxY8SkVSV1s=","2qwBoQAxH")) ?? DateTime.MinValue,
                    r.IsDBNull(r.GetOrdinal(SqlText.A("8LCwwVXNQQU/WUxYVhk7QElbVg==","2qwBoQAxH"))) ? null : DbRows.Int(r, SqlText.A("8LCwwVXNQQU/WUxYVhk7QElbVg==","2qwBoQAxH")),
                    DbRows.Text(r, SqlText.A("8LCwwVXNQQU/S0BXRxZ5TU9M","2qwBoQAxH")),
                    Array.Empty<ReturnableLine>());
            }
        }
        // When no header row matches, the method returns null without running the other two
        // queries.
        if (result == null) return null;

        // برگشت‌های قبلیِ هر بند
        var already = new Dictionary<int, decimal>();
        await using (var cmd = new MySqlCommand(SqlText.A("8LCwwVXNQQU6SUxNUltGcEtNShtpXlBCQ05MYUBHSl9SRFZsX0ZlZlxfcWRyTVtafHtbdHFiT0FxWHZ14GI1cl5fb2R2YVtQWld2OVlFXHRfbUZDVHR/Z1x8XmFCYnRJX1JvWl5zblpba2dGYl5Ud2J8fmVteVJeWl1AdltTVVVCMkJGVlBXWHRORllfZnlTXH5faVt0dHpbYmovFB84WV9IMDdDREReSF5TcGFzb2FqaUBRbH9jZl5eaHZddxkxUUR9a2ZoenV5Z3ZNbUVJVl95UlNjUBh4dVdpXXZzWlB0VWM9","u2p4Hz3MFBj6XtDSsMgFBg=="), conn))
        {
            // Earlier returns are counted only for this same return type.
            cmd.Parameters.AddWithValue(SqlText.A("8LCwwVXNQQU8SOT1QX0hGE5OQQ1fU0U9WURKHVdOSk4AEE1bV15AJBwKDAwcQVxNSVdIWBNETh0VRU9OWlYYXEdXVkBJQhkz","u2p4Hz3MFBj6XtDSsMgF"), parentId);
            cmd.Parameters.AddWithValue(SqlText.A("8LCwwVXNQQU8SOT1QX0hGE5OQQ1fU0U9WURKHVdOSk4AEE1bV15AJBAHDA8REkNPTx5eUk0Wb0pMX09XRUNvTU9aXQ==","u2p4Hz3MFBj6XtDSsMgF"), (int)returnType);
            await using var r = await cmd.ExecuteReaderAsync();
            // One entry per line key. If the key repeats, the later row overwrites the earlier one
            // instead of being added to it.
            while (await r.ReadAsync())
                already[DbRows.Int(r, SqlText.A("8LCwwVXNQQU/Ukc=","2qwBoQAxH"))] = DbRows.Decimal(r, SqlText.A("8LCwwVXNQQU/WUhYSEwyQldSWG5BREs1WkM=","2qwBoQAxH"));
        }

        // بندها
        var lines = new List<ReturnableLine>();
        await using (var cmd = new MySqlCommand(SqlText.A("8LCwwVXNQQU8SVBBUlhQTBNQSlRXEEdXVxxweXx/WS1odCFsYWRAbICx8cak62hrb3JgSKazvdarm+JsbG2roN2RpmpndW1vZmpsb1BSXEBXUVoQG2VtcGBuZV0QGzdcWF14c1sTUVBaUkMZHDdAUE9OGhgQR1ZeWlxCUUcXGyQMGCMlUFJPWlNARhElExtPTFxBXVdSRBhoWFv7Wjg5TxgaURsQUk1TXFxOWhgQR1ZeWlxCUUcXGyQRRzI5Ljo+Cho=","u2p4Hz3MFBj6XtDSsMgFBg=="), conn))
        {
            cmd.Parameters.AddWithValue(SqlText.A("8LCwwVXNQQU8SOT1QX0hGE5OQQ1fU0U9WURKHVdOSk4AEE1bV15AJBwKDAwcQVxNSVdIWBNETh0VRU9OWlYYXEdXVkBJQhkz","u2p4Hz3MFBj6XtDSsMgF"), parentId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var lineId   = DbRows.Int(r, SqlText.A("8LCwwVXNQQU/Ukc=","2qwBoQAxH"));
                var qty      = DbRows.Decimal(r, SqlText.A("8LCwwVXNQQU/WUhYSEwyQldSWG5BREs1WkM=","2qwBoQAxH"));
                // A line that has never been returned counts as 0 used.
                var usedQty  = already.GetValueOrDefault(lineId, 0m);
                // A per-unit value is derived by dividing by the quantity and rounding to 7
                // places. For example, 100 / 3 gives 33.3333333. A zero quantity gives 0 instead
                // of dividing by zero.
                var unitPrice = qty == 0m ? 0m : decimal.Round(DbRows.Decimal(r, SqlText.A("8LCwwVXNQQU/TF1WXBY9SkhQU1o=","2qwBoQAxH")) / qty, 7);
                var unitFee   = qty == 0m ? 0m : decimal.Round(DbRows.Decimal(r, SqlText.A("8LCwwVXNQQU/TVxXGjg5Wk1QRA==","2qwBoQAxH")) / qty, 7);
                // The remaining amount is clamped at zero. For example, quantity 3 with 5 already
                // returned gives 0, not -2.
                lines.Add(new ReturnableLine(
                    lineId,
                    DbRows.Text(r, SqlText.A("8LCwwVXNQQU/QEdPUFdeMUJDEQ==","2qwBoQAxH")),
                    DbRows.Text(r, SqlText.A("8LCwwVXNQQU/Rg==","2qwBoQAxH")),
                    DbRows.Text(r, SqlText.A("8LCwwVXNQQU/Uw==","2qwBoQAxH")),
                    r.IsDBNull(r.GetOrdinal(SqlText.A("8LCwwVXNQQU/REdYQFVPMV1aVg==","2qwBoQAxH"))) ? null : DbRows.Int(r, SqlText.A("8LCwwVXNQQU/REdYQFVPMV1aVg==","2qwBoQAxH")),
                    qty,
                    usedQty,
                    Math.Max(0m, qty - usedQty),
                    unitPrice,
                    unitFee,
                    DbRows.Int(r, SqlText.A("8LCwwVXNQQU/XUFHRgs5Uw==","2qwBoQAxH")) == 1,
                    DbRows.Int(r, SqlText.A("8LCwwVXNQQU/UVZDURI5XkJQVQ==","2qwBoQAxH")) == 1,
                    DbRows.Int(r, SqlText.A("8LCwwVXNQQU/RUxORBRM","2qwBoQAxH")) == 1));
            }
        }

        // The header record is copied with its Lines replaced. A header whose line query returns
        // no rows still comes back, with an empty list.
        return result with { Lines = lines };
    }
}
