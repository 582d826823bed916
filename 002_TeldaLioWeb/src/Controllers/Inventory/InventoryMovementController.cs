/*
 * Serves the inventory movement API: stock balances, the transaction history, stock adjustments,
 * destruction documents and opening-balance sessions. Each action gets the caller's id from
 * PermissionService, awaits a permission check on one named form, and only then calls
 * InventoryMovementService. List endpoints return one page of rows with the total count and echo
 * back the paging values. When the caller lacks FinancialView on the stock balance form, balance
 * and transaction reads null out their cost fields. The create endpoints answer 201 with a
 * location that points at the matching detail route.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Inventory;

[ApiController]
[Route("api/inventory/movement")]
[RequireFeature("Inventory")]
public sealed class InventoryMovementController(
    InventoryMovementService movementService,
    PermissionService permissions) : ControllerBase
{
    /// <summary>
    /// Both fields hold the primary-constructor services for the controller's lifetime; every
    /// action goes through them.
    /// </summary>
    private readonly InventoryMovementService _movementService = movementService;
    private readonly PermissionService _permissions = permissions;
    /// <summary>
    /// Form names are the keys the permission checks look up. The balance and transaction endpoints
    /// share StockBalanceForm, so one grant covers both reads.
    /// </summary>
    private const string StockBalanceForm = "FrmStockBalance";
    private const string AdjustmentsForm = "FrmInventoryAdjustments";
    private const string DestructionForm = "FrmInventoryDestruction";
    private const string StockCountForm = "FrmStockCount";
    private const string OpeningForm = "FrmInventoryOpening";

    [HttpGet("balance")]
    public async Task<IActionResult> GetStockBalance(
        [FromQuery] int? storeId,
        [FromQuery] int? categoryId,
        [FromQuery] string? q,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 30)
    {
        // The CanView check is awaited first, and the service query is issued only after it
        // completes.
        await _permissions.EnsureAsync(CurrentUserId(), StockBalanceForm, "CanView");
        // The service returns a tuple of the current page's rows and the total count across all
        // pages.
        var (balances, totalCount) = await _movementService.GetStockBalanceAsync(storeId, categoryId, q, page, pageSize);
        // Strip cost-derived figures when the user lacks view-cost access.
        if (!await _permissions.HasPermissionAsync(CurrentUserId(), StockBalanceForm, "FinancialView"))
            balances = balances.Select(b => b with { AvgCost = null }).ToList();
        // The anonymous object's property names become the JSON keys, so the client gets the
        // totals and the requested paging together.
        return Ok(new { balances, totalCount, page, pageSize });
    }

    [HttpGet("transactions")]
    public async Task<IActionResult> GetTransactions(
        [FromQuery] int? itemUnitId,
        [FromQuery] int? storeId,
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 30)
    {
        await _permissions.EnsureAsync(CurrentUserId(), StockBalanceForm, "CanView");
        var (transactions, totalCount) = await _movementService.GetTransactionsAsync(itemUnitId, storeId, from, to, page, pageSize);
        // This follows the same FinancialView rule as balances, but two fields are cleared here,
        // Cost and TotalCostBC. The `with` expression copies every other field unchanged.
        if (!await _permissions.HasPermissionAsync(CurrentUserId(), StockBalanceForm, "FinancialView"))
            transactions = transactions.Select(t => t with { Cost = null, TotalCostBC = null }).ToList();
        return Ok(new { transactions, totalCount, page, pageSize });
    }

    [HttpPost("adjust")]
    public async Task<IActionResult> PostAdjustment([FromBody] StockAdjustmentRequest request)
    {
        await _permissions.EnsureAsync(CurrentUserId(), AdjustmentsForm, "CanAdd");
        // The service reports success as a bool, and the caller's id is passed along. True maps to
        // 200 with a message and false maps to 400 with a fixed message.
        return await _movementService.CreateAdjustmentAsync(request, CurrentUserId()) ? Ok(new { message = "ثبت شد" }) : BadRequest(new { message = "تعداد نمی‌تواند صفر باشد" });
    }

    [HttpGet("destruction/permissions")]
    public async Task<IActionResult> GetDestructionPermissions()
    {
        // No Ensure call comes first: any caller gets whatever permission set GetPermissionsAsync
        // returns for the destruction form.
        var perms = await _permissions.GetPermissionsAsync(CurrentUserId(), DestructionForm);
        return Ok(perms);
    }

    [HttpGet("destructions")]
    public async Task<IActionResult> SearchDestructions(
        [FromQuery] int? storeId,
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        [FromQuery] string? q,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 30)
    {
        await _permissions.EnsureAsync(CurrentUserId(), DestructionForm, "CanView");
        var (items, totalCount) = await _movementService.SearchDestructionsAsync(storeId, from, to, q, page, pageSize);
        return Ok(new { destructions = items, totalCount, page, pageSize });
    }

    [HttpGet("destructions/{id:int}")]
    public async Task<IActionResult> GetDestructionById(int id)
    {
        await _permissions.EnsureAsync(CurrentUserId(), DestructionForm, "CanView");
        var r = await _movementService.GetDestructionDetailsAsync(id);
        // When the service returns null for an unknown id, the answer is 404 with a message.
        // Otherwise the details object itself is the body.
        return r is null ? NotFound(new { message = "سند امحا پیدا نشد" }) : Ok(r);
    }

    [HttpPost("destruction")]
    public async Task<IActionResult> CreateDestruction([FromBody] StockDestructionRequest request)
    {
        await _permissions.EnsureAsync(CurrentUserId(), DestructionForm, "CanAdd");
        var id = await _movementService.CreateDestructionAsync(request, CurrentUserId());
        // The Location path is built from the new id to match the `destructions/{id:int}` route,
        // so id 42 gives api/inventory/movement/destructions/42. The body also carries the id.
        return Created($"api/inventory/movement/destructions/{id}", new { id });
    }

    [HttpGet("stockcount/permissions")]
    public async Task<IActionResult> GetStockCountPermissions()
    {
        // Only the permission set of the stock count form is exposed here, without a prior check.
        var perms = await _permissions.GetPermissionsAsync(CurrentUserId(), StockCountForm);
        return Ok(perms);
    }

    [HttpGet("opening/permissions")]
    public async Task<IActionResult> GetOpeningPermissions()
    {
        var perms = await _permissions.GetPermissionsAsync(CurrentUserId(), OpeningForm);
        return Ok(perms);
    }

    [HttpGet("openings")]
    public async Task<IActionResult> SearchOpenings(
        [FromQuery] int? storeId,
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 30)
    {
        await _permissions.EnsureAsync(CurrentUserId(), OpeningForm, "CanView");
        // Unlike the destruction search, the opening search takes no text filter, only store, date
        // range and paging.
        var (items, totalCount) = await _movementService.SearchOpeningSessionsAsync(storeId, from, to, page, pageSize);
        return Ok(new { openings = items, totalCount, page, pageSize });
    }

    [HttpGet("openings/{id:int}")]
    public async Task<IActionResult> GetOpeningById(int id)
    {
        await _permissions.EnsureAsync(CurrentUserId(), OpeningForm, "CanView");
        var r = await _movementService.GetOpeningDetailsAsync(id);
        return r is null ? NotFound(new { message = "سند افتتاحیه پیدا نشد" }) : Ok(r);
    }

    [HttpPost("opening")]
    public async Task<IActionResult> CreateOpening([FromBody] StockOpeningRequest request)
    {
        await _permissions.EnsureAsync(CurrentUserId(), OpeningForm, "CanAdd");
        // The id returned by PostOpeningBalancesAsync becomes both the body and the
        // `openings/{id}` location.
        var id = await _movementService.PostOpeningBalancesAsync(request, CurrentUserId());
        return Created($"api/inventory/movement/openings/{id}", new { id });
    }

    /// <summary>
    /// This is evaluated again at each use, so actions that both check and test permissions read
    /// the user id from HttpContext twice.
    /// </summary>
    private int CurrentUserId() => _permissions.GetUserId(HttpContext);
}
