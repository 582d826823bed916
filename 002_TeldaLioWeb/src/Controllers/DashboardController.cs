/*
 * Serves the dashboard data and limits it by the caller's permissions. The caller's id comes from
 * PermissionService reading the HttpContext, and read-level checks on commercial permission keys
 * decide which parts are shown. The data comes from DashboardService and goes through
 * DashboardResponseFilter before it is returned.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers;

[ApiController]
[Route("api/dashboard")]
public sealed class DashboardController : ControllerBase
{
    private readonly DashboardService _dashboardService;
    private readonly PermissionService _perm;

    public DashboardController(DashboardService dashboardService, PermissionService permissions)
    {
        _dashboardService = dashboardService;
        _perm = permissions;
    }

    [HttpGet]
    public async Task<IActionResult> Get()
    {
        var uid        = _perm.GetUserId(HttpContext);
        // Only the ledger read permission decides this. Without it, the full payload is passed
        // through WithoutMoney instead of being returned as is.
        var canSeeMoney = await _perm.HasPermissionAsync(uid, PermissionKeys.CommercialLedger, PermissionLevel.Read);
        var full       = await _dashboardService.GetAsync();
        return Ok(canSeeMoney ? full : DashboardResponseFilter.WithoutMoney(full));
    }

    // محدود به امکان FullCommercial.
    [HttpGet("business")]
    [RequireFeature("FullCommercial")]
    public async Task<IActionResult> GetBusiness()
    {
        // This endpoint runs three separate read checks, one per screen. ForScreens then gets all
        // three flags together with the raw business data.
        var uid          = CurrentUserId();
        var canLedger    = await _perm.HasPermissionAsync(uid, PermissionKeys.CommercialLedger, PermissionLevel.Read);
        var canInvoices  = await _perm.HasPermissionAsync(uid, PermissionKeys.CommercialInvoices, PermissionLevel.Read);
        var canInventory = await _perm.HasPermissionAsync(uid, PermissionKeys.CommercialInventory, PermissionLevel.Read);

        var raw  = await _dashboardService.GetBusinessAsync();
        var data = DashboardResponseFilter.ForScreens(raw, canLedger, canInvoices, canInventory);
        return Ok(data);
    }

    private int CurrentUserId() => _perm.GetUserId(HttpContext);
}
