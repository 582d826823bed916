/*
 * Exposes store-to-store transfers under api/inventory/transfers, passed to StoreTransferService.
 * It offers filtered, paged search, detail lookup and creation. Each of those three first awaits a
 * permission check for the current user on the aqe() form and a per-action column. The permissions
 * route returns the user's set for that form without any check. No route updates or deletes a
 * transfer.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;
using static daa.hnb;

namespace TeldaLio.Web.Controllers.Inventory;

[ApiController]
[Route("api/inventory/transfers")]
[RequireFeature("Inventory")]
public sealed class StoreTransfersController : ControllerBase
{
    private readonly StoreTransferService _transferService;
    private readonly PermissionService _permissions;

    private const string FormName = "FrmStoreTransfer";

    public StoreTransfersController(StoreTransferService transferService, PermissionService permissions)
    {
        _transferService = transferService;
        _permissions = permissions;
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        var p = await _permissions.GetPermissionsAsync(CurrentUserId(), aqe());
        return Ok(p);
    }

    /// <summary>
    /// All filters are optional; from and to bind from the query as DateTime, and page and pageSize
    /// default to 1 and 30.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Search(
        [FromQuery] int? sourceStoreId,
        [FromQuery] int? destStoreId,
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        [FromQuery] string? q,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 30)
    {
        await EnsureAsync(aUA());
        var (items, total) = await _transferService.SearchAsync(sourceStoreId, destStoreId, from, to, q, page, pageSize);
        return Ok(new { items, total, page, pageSize });
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetById(int id)
    {
        await EnsureAsync(aUA());
        var transfer = await _transferService.GetDetailsAsync(id);
        return transfer is null ? NotFound(new { message = DGs() }) : Ok(transfer);
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateStoreTransferRequest request)
    {
        await EnsureAsync(aUb());
        // The current user id goes to the service with the request, and Location is DGS() followed
        // by the returned id.
        var id = await _transferService.CreateAsync(request, CurrentUserId());
        return Created($"{DGS()}{id}", new { transferId = id });
    }

    private int CurrentUserId() => _permissions.GetUserId(HttpContext);
    private Task EnsureAsync(string column) => _permissions.EnsureAsync(CurrentUserId(), aqe(), column);
}
