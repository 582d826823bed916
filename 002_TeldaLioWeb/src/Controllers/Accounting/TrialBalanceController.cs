/*
 * Returns trial balance rows from TrialBalanceService after checking CanView on FrmTrialBalance
 * for the user taken from the current request. A separate endpoint reports that user's rights on
 * the form.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Accounting;

[ApiController]
[Route("api/accounting/[controller]")]
public sealed class TrialBalanceController : ControllerBase
{
    private readonly TrialBalanceService _trialBalanceService;
    private readonly PermissionService _permissions;
    private const string FormName = "FrmTrialBalance";

    public TrialBalanceController(TrialBalanceService trialBalanceService, PermissionService permissions)
    {
        _trialBalanceService = trialBalanceService;
        _permissions = permissions;
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        var perms = await _permissions.GetPermissionsAsync(CurrentUserId(), FormName);
        return Ok(perms);
    }

    [HttpGet]
    public async Task<IActionResult> GetTrialBalance(
        [FromQuery] string? accountType,
        [FromQuery] bool includeZeroBalance = false,
        [FromQuery] DateTime? from = null,
        [FromQuery] DateTime? to = null,
        [FromQuery] int? costCenterId = null,
        [FromQuery] bool rollup = false)
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, PermissionCols.CanView);

        // All filters go to the service as given. Omitted dates and cost center stay null, and
        // zero balances and rollup stay off unless they are requested.
        var rows = await _trialBalanceService.GetTrialBalanceAsync(accountType, includeZeroBalance, from, to, costCenterId, rollup);
        return Ok(rows);
    }

    private int CurrentUserId() => _permissions.GetUserId(HttpContext);
}
