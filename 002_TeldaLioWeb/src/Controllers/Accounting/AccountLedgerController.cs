/*
 * Serves one account's ledger over GET. It checks the caller's view permission on the accounts
 * form, then passes the account id, the optional date range and the optional cost center straight
 * to AccountLedgerService.GetLedgerAsync, and returns the result as JSON.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Accounting;

[ApiController]
[Route("api/accounting/ledger")]
[RequireFeature("GeneralReports")]
public sealed class AccountLedgerController : ControllerBase
{
    private const string FormName = "FrmAccounts";

    private readonly AccountLedgerService _ledgerService;
    private readonly PermissionService _permissions;

    public AccountLedgerController(
        AccountLedgerService ledgerService,
        PermissionService permissions)
    {
        _ledgerService = ledgerService;
        _permissions = permissions;
    }

    [HttpGet]
    public async Task<IActionResult> GetLedger(
        [FromQuery] int accountId,
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        [FromQuery] int? costCenterId = null)
    {
        await _permissions.EnsureAsync(
            _permissions.GetUserId(HttpContext),
            FormName,
            Col.CanView);
        var result = await _ledgerService.GetLedgerAsync(accountId, from, to, costCenterId);
        // A null result from the service becomes a 404 with a fixed message; any other value is
        // returned as is.
        return result is null
            ? NotFound(new { message = "Account not found." })
            : Ok(result);
    }
}
