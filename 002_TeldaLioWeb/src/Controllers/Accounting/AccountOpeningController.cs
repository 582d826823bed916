/*
 * Exposes the opening-balance workflow. The caller reads its permissions on the opening form,
 * lists fiscal years, loads the accounts to fill for an optional fiscal year, and then posts the
 * balances. Reads require view permission and saving requires add permission. After a save, the
 * service's totals and journal entry id are written to the audit log and returned.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Accounting;

[ApiController]
[Route("api/accounting/opening")]
[RequireFeature("Accounting")]
public sealed class AccountOpeningController : ControllerBase
{
    /// <summary>
    /// Permission form key shared by every check and by the audit entry below.
    /// </summary>
    private const string Form = "FrmAccountOpening";

    private readonly AccountOpeningService _openingService;
    private readonly PermissionService _permissions;
    private readonly AuditLogService _auditLog;

    public AccountOpeningController(
        AccountOpeningService openingService,
        PermissionService permissions,
        AuditLogService auditLog)
    {
        _openingService = openingService;
        _permissions = permissions;
        _auditLog = auditLog;
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        var permissions = await _permissions.GetPermissionsAsync(CurrentUserId(), Form);
        return Ok(permissions);
    }

    [HttpGet("fiscal-years")]
    public async Task<IActionResult> GetFiscalYears()
    {
        await _permissions.EnsureAsync(CurrentUserId(), Form, Col.CanView);
        var items = await _openingService.GetFiscalYearsAsync();
        return Ok(items);
    }

    [HttpGet("accounts")]
    public async Task<IActionResult> GetAccounts([FromQuery] int? fiscalYearId = null)
    {
        await _permissions.EnsureAsync(CurrentUserId(), Form, Col.CanView);
        var items = await _openingService.GetAccountsForOpeningAsync(fiscalYearId);
        return Ok(items);
    }

    [HttpPost]
    public async Task<IActionResult> SaveOpeningBalances([FromBody] AccountOpeningRequest request)
    {
        await _permissions.EnsureAsync(CurrentUserId(), Form, Col.CanAdd);
        // The audit call runs only after SaveOpeningBalancesAsync returns, so an exception from
        // the save skips the audit entry.
        var result = await _openingService.SaveOpeningBalancesAsync(request, CurrentUserId());
        // A missing FiscalYearID gives a null record key. Totals use the #,0 format, so 1234567.6
        // is written as 1,234,568 with the current culture's group separator.
        await _auditLog.SafeLogAsync(
            ActivityType.OpeningBalance.ToString(),
            Form,
            request.FiscalYearID?.ToString(),
            null,
            null,
            request,
            AuditLogService.ActionAdd,
            $"Opening balances: {result.AccountsUpdated} accounts, Dr={result.TotalDr:#,0}, Cr={result.TotalCr:#,0}");
        // The response repeats the service's account count, debit and credit totals and journal
        // entry id next to a user-facing message built from AccountsUpdated.
        return Ok(new
        {
            msg = $"ثبت شد ({result.AccountsUpdated} حساب، سند افتتاحیه)",
            accountsUpdated = result.AccountsUpdated,
            totalDr = result.TotalDr,
            totalCr = result.TotalCr,
            journalEntryId = result.JournalEntryId
        });
    }

    private int CurrentUserId() => _permissions.GetUserId(HttpContext);
}
