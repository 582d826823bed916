/*
 * Manages the chart of accounts: listing and searching, reading code settings, previewing the next
 * code under a parent, and creating, updating and deleting accounts. Checked actions use
 * permission columns on the FrmAccounts form. Deletion goes through SafeAccountDeleteService
 * rather than the tree service. Each completed write is audited as a financial-account activity. A
 * separate search serves invoice and cash forms and takes view permission on several forms.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;
using TeldaLio.Web.Services.Settings;

namespace TeldaLio.Web.Controllers.Accounting;

[ApiController]
[Route("api/[controller]")]
public sealed class AccountsController : ControllerBase
{
    private const string FormName = "FrmAccounts";

    private readonly AccountTreeService _accountTreeService;
    private readonly SafeAccountDeleteService _safeDeleteService;
    private readonly PermissionService _permissions;
    private readonly AuditLogService _auditLog;

    public AccountsController(
        AccountTreeService accountTreeService,
        SafeAccountDeleteService safeDeleteService,
        PermissionService permissions,
        AuditLogService auditLog)
    {
        _accountTreeService = accountTreeService;
        _safeDeleteService = safeDeleteService;
        _permissions = permissions;
        _auditLog = auditLog;
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        var permissions = await _permissions.GetPermissionsAsync(CurrentUserId(), FormName);
        return Ok(permissions);
    }

    [HttpGet]
    public async Task<IActionResult> GetAccounts([FromQuery] string? q, [FromQuery] string? type)
    {
        // Here the column is passed as a literal string, unlike the Col constants used in the
        // invoice search.
        await EnsureAsync("CanView");
        var accounts = await _accountTreeService.GetAccountsAsync(q, type);
        return Ok(accounts);
    }

    [HttpGet("code-settings")]
    public async Task<IActionResult> GetCodeSettings()
    {
        var settings = await _accountTreeService.GetCodeSettingsAsync();
        return Ok(settings);
    }

    [HttpGet("next-code")]
    public async Task<IActionResult> GetNextCode([FromQuery] int? parentAccountId)
    {
        // parentAccountId may be null; whatever the service returns is wrapped as { code }.
        var code = await _accountTreeService.PreviewNextAccountCodeAsync(parentAccountId);
        return Ok(new { code });
    }

    [HttpPost]
    public async Task<IActionResult> CreateAccount([FromBody] SaveAccountRequest request)
    {
        await EnsureAsync("CanAdd");
        var result = await _accountTreeService.CreateAccountAsync(request);
        await _auditLog.SafeLogAsync(
            ActivityType.FinancialAccount.ToString(),
            FormName,
            result.AccountID.ToString(),
            result.AccountCode,
            null,
            request,
            AuditLogService.ActionAdd,
            null);
        // The Location header uses /api/accounts/{id}, matching this controller's route for the
        // single-account PUT and DELETE.
        return Created($"/api/accounts/{result.AccountID}", result);
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> UpdateAccount(int id, [FromBody] SaveAccountRequest request)
    {
        await EnsureAsync("CanEdit");
        var result = await _accountTreeService.UpdateAccountAsync(id, request);
        // A null result means the account was not found. The audit entry is therefore written only
        // for an existing account, and the response becomes 404.
        if (result is not null)
        {
            await _auditLog.SafeLogAsync(
                ActivityType.FinancialAccount.ToString(),
                FormName,
                id.ToString(),
                result.AccountCode,
                null,
                request,
                AuditLogService.ActionEdit,
                null);
        }

        return result is null ? NotFound(new { message = "Account not found." }) : Ok(result);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> DeleteAccount(int id)
    {
        await EnsureAsync("CanDelete");
        // The value returned by the delete service is both stored in the audit entry and sent back
        // as the response body.
        var deleted = await _safeDeleteService.DeleteAccountAsync(id);
        await _auditLog.SafeLogAsync(
            ActivityType.FinancialAccount.ToString(),
            FormName,
            id.ToString(),
            null,
            null,
            deleted,
            AuditLogService.ActionDelete,
            $"Delete account id={id}");
        return Ok(deleted);
    }

    /// <summary>Invoice forms: search accounts.</summary>
    [HttpGet("search")]
    public async Task<IActionResult> SearchInvoiceAccounts(
        [FromQuery] string? q,
        [FromQuery] int? invoiceType,
        [FromQuery] int limit = 20)
    {
        // The check is given the view column and nine forms: the accounts form plus the cash, bank
        // and transfer forms and the basic sales and purchase invoice forms.
        await _permissions.EnsureAnyAsync(
            CurrentUserId(),
            Col.CanView,
            FormName,
            CommonForms.CashBankAccounting,
            CommonForms.CashReceipt,
            CommonForms.CashPayment,
            CommonForms.BankReceipt,
            CommonForms.BankPayment,
            CommonForms.TransferReceivePayment,
            CommonForms.SalesInvoiceBasic,
            CommonForms.PurchaseInvoiceBasic);
        // The limit is capped at 100, so limit=500 becomes 100 while 20 stays 20. Values of zero
        // or below are passed on unchanged.
        var items = await _accountTreeService.SearchInvoiceAccountsAsync(
            q,
            invoiceType,
            Math.Min(limit, 100));
        return Ok(items);
    }

    /// <summary>
    /// Reads the user id from HttpContext on every call.
    /// </summary>
    private int CurrentUserId() => _permissions.GetUserId(HttpContext);

    /// <summary>
    /// Checks one column on FrmAccounts for the current user.
    /// </summary>
    private Task EnsureAsync(string column) =>
        _permissions.EnsureAsync(CurrentUserId(), FormName, column);
}
