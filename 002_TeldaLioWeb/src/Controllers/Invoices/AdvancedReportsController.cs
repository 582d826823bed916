/*
 * Serves read-only financial reports under api/reports/advanced, and the whole controller is gated
 * by the Inventory feature. Every report action first awaits a View check for the caller on the
 * FrmAdvancedReports form, then passes its query values to AdvancedReportsService and wraps the
 * result in an HTTP response. The permissions endpoint skips that check and only returns the
 * caller's rights for the form.
 */
using Microsoft.AspNetCore.Mvc;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;

namespace TeldaLio.Web.Controllers.Invoices;

[ApiController]
[Route("api/reports/advanced")]
[RequireFeature("Inventory")]
public sealed class AdvancedReportsController : ControllerBase
{
    private readonly AdvancedReportsService _svc;
    private readonly PermissionService _permissions;
    /// <summary>
    /// Key under which every permission lookup in this controller is made, so all report actions
    /// share one set of rights.
    /// </summary>
    private const string FormName = "FrmAdvancedReports";

    public AdvancedReportsController(AdvancedReportsService svc, PermissionService permissions)
    {
        _svc = svc;
        _permissions = permissions;
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        // There is no EnsureAsync here, so any signed-in caller can read its own rights for this
        // form before calling the guarded report endpoints.
        var perms = await _permissions.GetPermissionsAsync(CurrentUserId(), FormName);
        return Ok(perms);
    }

    [HttpGet("customer-statement")]
    public async Task<IActionResult> CustomerStatement(
        [FromQuery] int accId,
        [FromQuery] DateTime from,
        [FromQuery] DateTime to)
    {
        // The check is awaited before the service call, so any failure it raises stops the action
        // before report data is read.
        await EnsureAsync(PermissionCols.View);
        var result = await _svc.GetCustomerStatementAsync(accId, from, to);
        // A null result from the service becomes a 404 with a message object; any other result is
        // returned with 200.
        return result is null ? NotFound(new { message = "حساب پیدا نشد" }) : Ok(result);
    }

    [HttpGet("supplier-statement")]
    public async Task<IActionResult> SupplierStatement(
        [FromQuery] int accId,
        [FromQuery] DateTime from,
        [FromQuery] DateTime to)
    {
        await EnsureAsync(PermissionCols.View);
        var result = await _svc.GetSupplierStatementAsync(accId, from, to);
        return result is null ? NotFound(new { message = "حساب پیدا نشد" }) : Ok(result);
    }

    [HttpGet("period-comparison")]
    public async Task<IActionResult> PeriodComparison(
        [FromQuery] DateTime p1From,
        [FromQuery] DateTime p1To,
        [FromQuery] DateTime p2From,
        [FromQuery] DateTime p2To)
    {
        await EnsureAsync(PermissionCols.View);
        var result = await _svc.GetPeriodComparisonAsync(p1From, p1To, p2From, p2To);
        return Ok(result);
    }

    [HttpGet("top-customers")]
    public async Task<IActionResult> TopCustomers(
        [FromQuery] DateTime from,
        [FromQuery] DateTime to,
        [FromQuery] int limit = 20)
    {
        await EnsureAsync(PermissionCols.View);
        // When the query omits limit, 20 is used; the value is passed to the service unchanged.
        var result = await _svc.GetTopCustomersAsync(from, to, limit);
        return Ok(result);
    }

    [HttpGet("top-suppliers")]
    public async Task<IActionResult> TopSuppliers(
        [FromQuery] DateTime from,
        [FromQuery] DateTime to,
        [FromQuery] int limit = 20)
    {
        await EnsureAsync(PermissionCols.View);
        var result = await _svc.GetTopSuppliersAsync(from, to, limit);
        return Ok(result);
    }

    [HttpGet("receivables-aging")]
    public async Task<IActionResult> ReceivablesAging([FromQuery] DateTime? asOf)
    {
        await EnsureAsync(PermissionCols.View);
        // An omitted asOf falls back to DateTime.Today, the server's local date at 00:00, so the
        // aging is computed as of the start of today.
        var result = await _svc.GetReceivablesAgingAsync(asOf ?? DateTime.Today);
        return Ok(result);
    }

    [HttpGet("payables-aging")]
    public async Task<IActionResult> PayablesAging([FromQuery] DateTime? asOf)
    {
        await EnsureAsync(PermissionCols.View);
        var result = await _svc.GetPayablesAgingAsync(asOf ?? DateTime.Today);
        return Ok(result);
    }

    private int CurrentUserId() => _permissions.GetUserId(HttpContext);
    /// <summary>
    /// The user id is read from HttpContext again on each call rather than cached in a field.
    /// </summary>
    private Task EnsureAsync(string col) => _permissions.EnsureAsync(CurrentUserId(), FormName, col);
}
