/*
 * Serves read-only inventory reports: item movement, stock count, slow-moving items, reorder
 * alerts, best and worst sellers, profit breakdowns, inventory cost and stock per store. Every
 * action first awaits a CanView check on the single reports form. Profit reports additionally
 * require ChkSeeProfit, and the inventory cost report requires FinancialView outright. Other
 * reports run for any viewer but zero out cost and value fields when FinancialView is missing. For
 * seller lists, StripSellerCostsAsync zeroes cost and profit fields separately, based on each of
 * the two permissions.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Inventory;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Inventory;

[ApiController]
[Route("api/inv-reports")]
[RequireFeature("Inventory")]
public sealed class InventoryReportsController : ControllerBase
{
    private readonly InventoryReportsService _svc;
    private readonly PermissionService _permissions;
    private const string Form = "FrmInventoryReports";

    public InventoryReportsController(InventoryReportsService svc, PermissionService permissions)
    {
        _svc = svc;
        _permissions = permissions;
    }

    /// <summary>
    /// These helpers put the three permission lookups in one place, all against the same Form key.
    /// </summary>
    private int Uid() => _permissions.GetUserId(HttpContext);
    private Task ViewAsync() => _permissions.EnsureAsync(Uid(), Form, "CanView");
    private Task<bool> CanViewCostAsync() => _permissions.HasPermissionAsync(Uid(), Form, "FinancialView");
    /// <summary>
    /// The order matters: CanView is awaited first and then ChkSeeProfit, so a profit report needs
    /// both grants.
    /// </summary>
    private async Task EnsureProfitAsync()
    {
        await ViewAsync();
        await _permissions.EnsureAsync(Uid(), Form, "ChkSeeProfit");
    }

    [HttpGet("item-movement")]
    public async Task<IActionResult> ItemMovement(
        [FromQuery] int itemUnitId,
        [FromQuery] int? storeId,
        [FromQuery] string? fromDate,
        [FromQuery] string? toDate)
    {
        await ViewAsync();
        // A missing or non-positive itemUnitId is rejected here, after the view check and before
        // the service is queried.
        if (itemUnitId <= 0)
            throw new InvalidOperationException("کالا الزامی است.");

        var result = await _svc.GetItemMovementAsync(itemUnitId, storeId, fromDate, toDate);
        // Costs are cleared by setting them to 0 rather than null, and only on the nested Rows
        // list. The outer result record is rebuilt with `with` so its other fields are kept.
        if (!await CanViewCostAsync())
            result = result with { Rows = result.Rows.Select(r => r with { UnitCost = 0, TotalCost = 0 }).ToList() };
        return Ok(result);
    }

    [HttpGet("stock-count")]
    public async Task<IActionResult> StockCount(
        [FromQuery] int? storeId,
        [FromQuery] int? categoryId,
        [FromQuery] string? q,
        [FromQuery] bool onlyBelowMin = false)
    {
        await ViewAsync();
        var result = await _svc.GetStockCountAsync(storeId, categoryId, q, onlyBelowMin);
        // Without FinancialView, both the average cost and the total stock value of each row
        // become 0.
        if (!await CanViewCostAsync())
            result = result.Select(r => r with { AvgCost = 0, TotalValue = 0 }).ToList();
        return Ok(result);
    }

    [HttpGet("slow-moving")]
    public async Task<IActionResult> SlowMoving(
        [FromQuery] int minDays = 60,
        [FromQuery] int? storeId = null,
        [FromQuery] int? categoryId = null)
    {
        await ViewAsync();
        // minDays defaults to 60 when the query omits it and is passed straight to the service.
        var result = await _svc.GetSlowMovingAsync(minDays, storeId, categoryId);
        if (!await CanViewCostAsync())
            result = result.Select(r => r with { TotalValue = 0 }).ToList();
        return Ok(result);
    }

    [HttpGet("reorder-alerts")]
    public async Task<IActionResult> ReorderAlerts(
        [FromQuery] int? storeId,
        [FromQuery] int? categoryId)
    {
        await ViewAsync();
        var result = await _svc.GetReorderAlertsAsync(storeId, categoryId);
        return Ok(result);
    }

    [HttpGet("best-sellers")]
    public async Task<IActionResult> BestSellers(
        [FromQuery] int topN = 20,
        [FromQuery] string? fromDate = null,
        [FromQuery] string? toDate = null,
        [FromQuery] int? categoryId = null)
    {
        await ViewAsync();
        // Best sellers sort descending (ascending: false) and worst sellers ascending.
        var result = await _svc.GetTopItemsAsync("qty", topN, fromDate, toDate, categoryId, ascending: false);
        return Ok(await StripSellerCostsAsync(result));
    }

    [HttpGet("worst-sellers")]
    public async Task<IActionResult> WorstSellers(
        [FromQuery] int topN = 20,
        [FromQuery] string? fromDate = null,
        [FromQuery] string? toDate = null,
        [FromQuery] int? categoryId = null)
    {
        await ViewAsync();
        var result = await _svc.GetTopItemsAsync("qty", topN, fromDate, toDate, categoryId, ascending: true);
        return Ok(await StripSellerCostsAsync(result));
    }

    [HttpGet("top-profit")]
    public async Task<IActionResult> TopProfit(
        [FromQuery] int topN = 20,
        [FromQuery] string? fromDate = null,
        [FromQuery] string? toDate = null,
        [FromQuery] int? categoryId = null)
    {
        // Results are returned as produced by the service once both the view and profit checks
        // have completed.
        await EnsureProfitAsync();
        var result = await _svc.GetTopItemsAsync("profit", topN, fromDate, toDate, categoryId, ascending: false);
        return Ok(result);
    }

    [HttpGet("item-profit")]
    public async Task<IActionResult> ItemProfit(
        [FromQuery] string? fromDate,
        [FromQuery] string? toDate,
        [FromQuery] int? categoryId,
        [FromQuery] string? q)
    {
        await EnsureProfitAsync();
        var result = await _svc.GetItemProfitAsync(fromDate, toDate, categoryId, q);
        return Ok(result);
    }

    [HttpGet("category-profit")]
    public async Task<IActionResult> CategoryProfit(
        [FromQuery] string? fromDate,
        [FromQuery] string? toDate)
    {
        await EnsureProfitAsync();
        var result = await _svc.GetCategoryProfitAsync(fromDate, toDate);
        return Ok(result);
    }

    [HttpGet("inventory-cost")]
    public async Task<IActionResult> InventoryCost(
        [FromQuery] int? storeId,
        [FromQuery] int? categoryId)
    {
        await ViewAsync();
        // Cost is not stripped here; the whole report is gated on FinancialView, awaited after the
        // view check.
        await _permissions.EnsureAsync(Uid(), Form, "FinancialView");
        var (items, byCategory) = await _svc.GetInventoryCostAsync(storeId, categoryId);
        return Ok(new { items, byCategory });
    }

    [HttpGet("stock-by-store")]
    public async Task<IActionResult> StockByStore(
        [FromQuery] int? itemUnitId,
        [FromQuery] int? categoryId,
        [FromQuery] string? q)
    {
        await ViewAsync();
        var result = await _svc.GetStockByStoreAsync(itemUnitId, categoryId, q);
        if (!await CanViewCostAsync())
            result = result.Select(r => r with { AvgCost = 0, TotalValue = 0 }).ToList();
        return Ok(result);
    }

    /// <summary>
    /// The two permissions are checked independently. For example, with cost allowed but profit
    /// denied, TotalCost is kept while GrossProfit and MarginPct become 0.
    /// </summary>
    private async Task<IReadOnlyList<BestSellerRow>> StripSellerCostsAsync(IReadOnlyList<BestSellerRow> rows)
    {
        var cost = await CanViewCostAsync();
        var profit = await _permissions.HasPermissionAsync(Uid(), Form, "ChkSeeProfit");
        // With both grants, the original list is returned as-is with no copy.
        if (cost && profit) return rows;
        return rows.Select(r => r with
        {
            TotalCost   = cost   ? r.TotalCost   : 0,
            GrossProfit = profit ? r.GrossProfit : 0,
            MarginPct   = profit ? r.MarginPct   : 0,
        }).ToList();
    }
}
