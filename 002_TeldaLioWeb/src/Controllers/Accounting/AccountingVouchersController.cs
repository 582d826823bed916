/*
 * Provides search, read, create, update, delete and cancel for general accounting vouchers, each
 * guarded by a permission column on the Accounting.Vouchers form. Writes go to
 * AccountingVoucherService. Create and update first fetch the user's accounting context for the
 * General kind and hand it to the service. Each write is followed by an audit entry, and because
 * that entry comes after the service call, an exception from the service leaves no audit record.
 */
using TeldaLio.Web.Models;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Accounting;

[ApiController]
[Route("api/accounting/vouchers")]
[RequireFeature("GeneralVouchers")]
public sealed class AccountingVouchersController : ControllerBase
{
    /// <summary>
    /// Form key used for every permission check and audit entry in this controller.
    /// </summary>
    private const string FormName = "Accounting.Vouchers";

    private readonly AccountingVoucherService _voucherService;
    private readonly PermissionService _permissions;
    private readonly AccountingDefaultsService _accountingDefaults;
    private readonly AuditLogService _auditLog;

    public AccountingVouchersController(
        AccountingVoucherService voucherService,
        PermissionService permissions,
        AccountingDefaultsService accountingDefaults,
        AuditLogService auditLog)
    {
        _voucherService = voucherService;
        _permissions = permissions;
        _accountingDefaults = accountingDefaults;
        _auditLog = auditLog;
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        var permissions = await _permissions.GetPermissionsAsync(UserId(), FormName);
        return Ok(permissions);
    }

    [HttpGet]
    public async Task<IActionResult> Search(
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        [FromQuery] int? type,
        [FromQuery] string? status,
        [FromQuery] string? q,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 30,
        [FromQuery] int? userId = null)
    {
        await EnsureAsync(Col.CanView);
        var (items, total) = await _voucherService.SearchAsync(
            from, to, type, status, q, page, pageSize, userId);
        // Page and PageSize are echoed exactly as received, alongside the service's items and
        // total.
        return Ok(new { Items = items, Total = total, Page = page, PageSize = pageSize });
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetById(int id)
    {
        await EnsureAsync(Col.CanView);
        var voucher = await _voucherService.GetByIdAsync(id);
        return voucher is null ? NotFound(new { message = "Voucher not found." }) : Ok(voucher);
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] SaveAccountingVoucherRequest request)
    {
        await EnsureAsync(Col.CanAdd);
        // The defaults context is resolved per request for the General document kind and passed
        // into CreateAsync.
        var ctx = await _accountingDefaults.GetContextAsync(
            UserId(),
            AccountingDocKind.General);
        var result = await _voucherService.CreateAsync(request, UserId(), ctx);
        await _auditLog.SafeLogAsync(
            "AccountingVoucher",
            FormName,
            result.Header.ShID.ToString(),
            result.Header.ShCode,
            null,
            request,
            AuditLogService.ActionAdd,
            null);
        // The Location path is built from the new header's ShID, and the full result is the
        // response body.
        return Created(
            $"/api/accounting/vouchers/{result.Header.ShID}",
            result);
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> Update(
        int id,
        [FromBody] SaveAccountingVoucherRequest request)
    {
        await EnsureAsync(Col.CanEdit);
        var ctx = await _accountingDefaults.GetContextAsync(
            UserId(),
            AccountingDocKind.General);
        var result = await _voucherService.UpdateAsync(id, request, UserId(), ctx);
        // The record key is the route id, while the record code comes from the saved header.
        await _auditLog.SafeLogAsync(
            "AccountingVoucher",
            FormName,
            id.ToString(),
            result.Header.ShCode,
            null,
            request,
            AuditLogService.ActionEdit,
            null);
        return Ok(result);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id)
    {
        await EnsureAsync(Col.CanDelete);
        await _voucherService.DeleteAsync(id, UserId());
        // No record code or data is logged for a delete; only the id appears in the note.
        await _auditLog.SafeLogAsync(
            "AccountingVoucher",
            FormName,
            id.ToString(),
            null,
            null,
            null,
            AuditLogService.ActionDelete,
            $"Delete voucher ShID={id}");
        return Ok(new { message = "Deleted." });
    }

    [HttpPost("{id:int}/cancel")]
    public async Task<IActionResult> Cancel(int id, [FromBody] CancelVoucherRequest request)
    {
        // Cancellation has its own CanCancel permission and passes the body's Reason to the
        // service. The same reason is copied into the audit note, which is logged under the edit
        // action.
        await EnsureAsync(Col.CanCancel);
        await _voucherService.CancelAsync(id, UserId(), request.Reason);
        await _auditLog.SafeLogAsync(
            "AccountingVoucher",
            FormName,
            id.ToString(),
            null,
            null,
            null,
            AuditLogService.ActionEdit,
            $"Cancel voucher ShID={id} Reason={request.Reason}");
        return Ok(new { message = "Cancelled." });
    }

    /// <summary>
    /// Reads the user id from the current HttpContext on each call, so one request may read it
    /// several times.
    /// </summary>
    private int UserId() => _permissions.GetUserId(HttpContext);

    /// <summary>
    /// Binds every check to FormName, so each action only names the permission column.
    /// </summary>
    private Task EnsureAsync(string column) =>
        _permissions.EnsureAsync(UserId(), FormName, column);
}
