/*
 * Serves the item list used for barcode label printing, with paging, a name-or-barcode search and
 * a category filter, plus permission and category lookups. GetItems checks view permission, counts
 * the matching items with a shared WHERE clause, reads one page of items with per-store stock
 * totals, then loads barcodes for only that page's item ids and attaches them to each row.
 * GetItems and GetCategories each open their own connection, and every permission check is keyed
 * by the form name and the current user id.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using MySqlConnector;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Inventory;

/// <summary>
/// Sheet/barcode label printing — masters FrmBarcodePrint. Items listed with the
/// barcodes attached (items may carry several), optionally
/// filtered by name / barcode / category.
/// </summary>
[ApiController]
[Route("api/inventory/barcodes")]
[RequireFeature("Inventory")]
public sealed class BarcodePrintController : ControllerBase
{
    private readonly MelroliaConnectionFactory _db;
    private readonly PermissionService _permissions;

    /// <summary>
    /// Permission key passed to every permission lookup and check in this controller.
    /// </summary>
    private const string FormName = "FrmBarcodePrint";

    public BarcodePrintController(MelroliaConnectionFactory db, PermissionService permissions)
    {
        _db = db;
        _permissions = permissions;
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        // Reports the caller's permissions for this form without requiring any particular one.
        var p = await _permissions.GetPermissionsAsync(CurrentUserId(), FormName);
        return Ok(p);
    }

    /// <summary>Item list with barcodes.</summary>
    [HttpGet("items")]
    public async Task<IActionResult> GetItems(
        [FromQuery] string? q = null, [FromQuery] int? categoryId = null,
        [FromQuery] int page = 1, [FromQuery] int pageSize = 50)
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, ActionKeys.View);

        // Out-of-range paging is corrected rather than rejected: page 0 becomes 1, and pageSize
        // 500 becomes 200 while 0 becomes 1.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 200);

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Filters: the key search matches item name OR any of its barcodes.
        const string where = @"
WHERE IFNULL(z.IsDeleted,0)=0 AND (@q IS NULL OR
      IFNULL(z.ItemName,'') LIKE @q
   OR EXISTS (SELECT 1 FROM tblItemsBarcodeMapping m JOIN tblBarcode b ON b.barID=m.barID
              WHERE m.tblItemsID=z.tblItemsID AND IFNULL(b.barNum,'') LIKE @q))
  AND (@cat IS NULL OR z.CategoryID=@cat)";

        // Total matching rows.
        long total;
        // Uses the same WHERE text and the same Bind parameters as the page query, so total counts
        // exactly the set the pages are drawn from.
        await using (var countCmd = new MySqlCommand("SELECT COUNT(*) FROM tblItemsMaster z" + where, conn))
        {
            Bind(countCmd);
            total = Convert.ToInt64(await countCmd.ExecuteScalarAsync());
        }

        // Rows are ordered by item name and paged with LIMIT/OFFSET; for example page 3 with
        // pageSize 50 binds take 50 and skip 100.
        await using var cmd = new MySqlCommand($"SELECT z.tblItemsID, IFNULL(x.ItemCode,'') AS ItemCode, IFNULL(z.ItemName,'') AS ItemName, IFNULL(z.Unit,'') AS Unit, IFNULL(z.LOWPriority,0) AS LOWPriority, CAST(z.IsSell AS CHAR) AS IsSell, IFNULL(cat.name,'') AS category, {StockColumn(1)}, {StockColumn(2)}, {StockColumn(3)}, {StockColumn(4)} FROM tblItemsMaster z LEFT OUTER JOIN tblitemaddinfo x ON x.tblItemsID=z.tblItemsID LEFT OUTER JOIN tblCategory cat ON cat.categoryID=z.CategoryID{where} ORDER BY z.ItemName LIMIT @take OFFSET @skip", conn);
        Bind(cmd);
        cmd.Parameters.AddWithValue("@take", pageSize);
        cmd.Parameters.AddWithValue("@skip", (page - 1) * pageSize);

        var list = new List<object>();
        var ids = new List<int>();
        await using (var r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
            {
                var id = r.GetInt32("tblItemsID");
                ids.Add(id);
                list.Add(new Dictionary<string, object?>
                {
                    ["id"] = r.GetInt32("tblItemsID"),
                    ["code"] = id,
                    ["itemCode"] = r.IsDBNull(r.GetOrdinal("ItemCode")) ? "" : r.GetString("ItemCode"),
                    ["name"] = r.GetString("ItemName"),
                    ["unit"] = r.GetString("Unit"),
                    ["pinnedLow"] = Convert.ToBoolean(r["LOWPriority"]),
                    ["hideSale"] = r.IsDBNull(r.GetOrdinal("IsSell")) ? "" : r.GetString("IsSell"),
                    ["category"] = r.GetString("category"),
                    ["org"] = ND("Store1"),
                    ["neighborhood"] = ND("Store2"),
                    ["customs"] = ND("Store3"),
                    ["warehouse"] = ND("Store4"),
                    ["barcodes"] = new List<string>(),
                });
            }

            // A store with no inventory rows gives a NULL sum, which is returned as null rather
            // than 0.
            decimal? ND(string col)
                => r.IsDBNull(r.GetOrdinal(col)) ? null : Convert.ToDecimal(r[col]);
        }

        // Barcodes for the returned items.
        if (ids.Count > 0)
        {
            // The IN list is built from integers read back from the database, and ordering by
            // barID keeps each item's barcodes in barID order.
            await using var bc = new MySqlCommand("SELECT m.tblItemsID, IFNULL(b.barNum,'') FROM tblItemsBarcodeMapping m JOIN tblBarcode b ON b.barID=m.barID WHERE m.tblItemsID IN (" + string.Join(',', ids) + ") ORDER BY b.barID", conn);
            await using var r = await bc.ExecuteReaderAsync();

            var byId = list.Cast<Dictionary<string, object?>>().ToDictionary(x => (int)x["code"]!);
            // Only barcode rows whose item id appears on the current page are attached; all others
            // are skipped.
            while (await r.ReadAsync())
                if (byId.TryGetValue(r.GetInt32(0), out var x))
                    ((List<string>)x["barcodes"]!).Add(r.GetString(1));
        }

        // Category filter dropdown.
        string categoryCsv = "";
        await using (var catCmd = new MySqlCommand("SELECT GROUP_CONCAT(name ORDER BY name SEPARATOR ',') FROM tblCategory", conn))
        {
            var v = await catCmd.ExecuteScalarAsync();
            // GROUP_CONCAT yields NULL when tblCategory is empty, which becomes an empty string
            // here.
            categoryCsv = v?.ToString() ?? "";
        }

        return Ok(new { total, page, pageSize, categoryCsv, items = list });

        // Must run on each command separately, because parameters belong to a single MySqlCommand.
        void Bind(MySqlCommand c)
        {
            // A blank search becomes NULL, which turns the filter off through "@q IS NULL".
            // Otherwise the value is only trimmed, so LIKE matches the whole value unless the
            // caller supplies % or _ wildcards.
            c.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(q) ? DBNull.Value : q.Trim());
            c.Parameters.AddWithValue("@cat", categoryId.HasValue ? categoryId.Value : DBNull.Value);
        }

        // A correlated subquery that sums current balances for store type n. The alias Store{n} is
        // the column that ND reads.
        static string StockColumn(int n)
            => $"(SELECT SUM(IFNULL(s.qtyCurrentBalance,0)) FROM tblInventoryItem s WHERE s.ItemID=z.tblItemsID AND s.StoreType={n}) AS Store{n}";
    }

    /// <summary>Category filter options.</summary>
    [HttpGet("categories")]
    public async Task<IActionResult> GetCategories()
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, ActionKeys.View);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Category names that are NULL come back as empty strings.
        await using var cmd = new MySqlCommand("SELECT categoryID, IFNULL(name,'') FROM tblCategory ORDER BY name", conn);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<object>();
        while (await r.ReadAsync()) list.Add(new { id = r.GetInt32(0), name = r.GetString(1) });
        return Ok(list);
    }

    /// <summary>
    /// The user id is resolved from the request context through PermissionService.
    /// </summary>
    private int CurrentUserId() => _permissions.GetUserId(HttpContext);
}
