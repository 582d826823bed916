/*
 * Returns the signed-in user's accounting defaults for one document kind, together with the
 * choices a form needs to override them. AccountingDefaultsService supplies the user context. One
 * opened connection is then shared by the system-defaults lookup, the cash account catalog and a
 * query for active cost centers. Everything is combined into a single JSON object, with prompts
 * for whatever the context leaves unset.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Accounting;

[ApiController]
[Route("api/accounting/defaults")]
public sealed class AccountingDefaultsController : ControllerBase
{
    private readonly MelroliaConnectionFactory _db;
    private readonly PermissionService _permissions;
    private readonly AccountingDefaultsService _accountingDefaults;

    public AccountingDefaultsController(
        MelroliaConnectionFactory db,
        PermissionService permissions,
        AccountingDefaultsService accountingDefaults)
    {
        _db = db;
        _permissions = permissions;
        _accountingDefaults = accountingDefaults;
    }

    [HttpGet("me")]
    public async Task<IActionResult> Me([FromQuery] string? kind)
    {
        _permissions.EnsureAuthenticated(HttpContext);
        var userId = _permissions.GetUserId(HttpContext);

        // Matching ignores case and surrounding spaces. Null or "general" gives General, "
        // SalesInvoice " gives SalesInvoice, and any unrecognised value also falls back to
        // General.
        var docKind = (kind ?? "general").Trim().ToLowerInvariant() switch
        {
            "salesinvoice" => AccountingDocKind.SalesInvoice,
            "purchaseinvoice" => AccountingDocKind.PurchaseInvoice,
            _ => AccountingDocKind.General
        };

        var ctx = await _accountingDefaults.GetContextAsync(userId, docKind);

        // The connection, command and reader are all disposed when the method ends, in the reverse
        // order of declaration.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var system = await AccountingDefaultsService.GetSystemDefaultsAsync(conn);
        var cash = await CashAccountCatalog.ListAsync(conn);
        var centers = new List<object>();
        // Only active cost centers are listed, ordered by SortOrder and then by code. COALESCE
        // turns a missing branch name into an empty string, so GetString(3) never reads a database
        // null.
        await using var cmd = conn.CreateCommand(@"
SELECT CCID, CCCode, CCName, COALESCE(BranchName, '')
FROM cost_center
WHERE IsActive = 1
ORDER BY SortOrder, CCCode;");
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Convert.ToInt32 accepts any numeric type the provider returns for CCID.
            centers.Add(new
            {
                CostCenterID = Convert.ToInt32(r.GetValue(0)),
                CostCenterCode = r.GetString(1),
                CostCenterName = r.GetString(2),
                BranchName = r.GetString(3)
            });
        }

        // Each prompt is set only when the user context has no value for it, which tells the
        // client which selection to ask for. The system defaults and both option lists are sent
        // regardless.
        return Ok(new
        {
            CashAccountID = ctx.CashAccountID,
            CashAccountCode = ctx.CashAccountCode,
            CashAccountName = ctx.CashAccountName,
            CashSource = ctx.CashSource,
            CostCenterID = ctx.CostCenterID,
            CostCenterName = ctx.CostCenterName,
            CostCenterSource = ctx.CostCenterSource,
            CanChangeCashAccount = ctx.CanChangeCashAccount,
            CanChangeCostCenter = ctx.CanChangeCostCenter,
            CashPrompt = ctx.CashAccountID is null ? "SelectCashAccount" : null,
            CostCenterPrompt = ctx.CostCenterID is null
                ? "SelectCostCenterOrNoCostCenter"
                : null,
            SystemDefaults = new
            {
                CashAccountID = system.CashAccountID,
                CashAccountName = system.CashAccountName,
                CostCenterID = system.CostCenterID,
                CostCenterName = system.CostCenterName
            },
            CashAccounts = cash.Select(a => new
            {
                AccountID = a.AccountID,
                AccountCode = a.AccountCode,
                AccountName = a.AccountName
            }),
            CostCenters = centers
        });
    }
}
