/*
 * Exposes voucher review endpoints that only run when the GeneralVouchers feature is enabled. Each
 * action checks one permission column for the calling user on this form, then hands the work to
 * VoucherReviewService. Review and cancel also write an audit entry once the service call returns.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Accounting;

[ApiController]
[Route("api/accounting/voucher-review")]
[RequireFeature("GeneralVouchers")]
public sealed class VoucherReviewController(
    VoucherReviewService reviewService,
    PermissionService permissions,
    AuditLogService auditLog) : ControllerBase
{
    /// <summary>
    /// Form key for every permission lookup in this controller; changing it changes which
    /// permission rows apply.
    /// </summary>
    private const string FormName = "Accounting.VoucherReview";

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        var set = await permissions.GetPermissionsAsync(UserId(), FormName);
        return Ok(set);
    }

    [HttpGet]
    public async Task<IActionResult> Search(
        [FromQuery] DateTime? from, [FromQuery] DateTime? to,
        [FromQuery] int? type, [FromQuery] string? source, [FromQuery] string? status,
        [FromQuery] int? studentId, [FromQuery] int? accountId, [FromQuery] int? cashBoxId,
        [FromQuery] int? centerId, [FromQuery] int? filterUserId, [FromQuery] string? q,
        [FromQuery] int page = 1, [FromQuery] int pageSize = 30)
    {
        // The search starts only after the view-permission check completes.
        await EnsureAsync(PermissionColumns.CanView);
        var (items, total) = await reviewService.SearchAsync(from, to, type, source, status,
            studentId, accountId, cashBoxId, centerId, filterUserId, q, page, pageSize);
        // Echoes page and pageSize as received (defaults 1 and 30) with the total, so clients can
        // work out the page count: total 95 at pageSize 30 gives 4 pages.
        return Ok(new { items, total, page, pageSize });
    }

    [HttpPost("{id:int}/review")]
    public async Task<IActionResult> Review(int id, [FromBody] ReviewVoucherRequest request)
    {
        // Reviewing needs the edit column, not view.
        await EnsureAsync(PermissionColumns.CanEdit);
        await reviewService.ReviewAsync(id, UserId(), request.Notes);
        // Notes are appended after ": " only when they are not blank.
        await auditLog.SafeLogAsync("Review", "Accounting.VoucherReview", id.ToString(), null, null, null, "بازبینی سند", $"بازبینی سند {id}" + (string.IsNullOrWhiteSpace(request.Notes) ? "" : ": " + request.Notes));
        return Ok(new { message = "بازبینی شد." });
    }

    [HttpPost("{id:int}/cancel")]
    public async Task<IActionResult> Cancel(int id, [FromBody] CancelVoucherRequest request)
    {
        // Cancelling needs the delete column, and the audit entry records it as a "Delete" action.
        await EnsureAsync(PermissionColumns.CanDelete);
        await reviewService.CancelAsync(id, UserId(), request.Reason);
        await auditLog.SafeLogAsync("Delete", "Accounting.VoucherReview", id.ToString(), null, null, null, "ابطال سند سیستمی", "ابطال سند سیستمی: " + request.Reason);
        return Ok(new { message = "سند ابطال شد." });
    }

    /// <summary>
    /// Reads the caller's id from the current HttpContext on each call, without caching it.
    /// </summary>
    private int UserId() => permissions.GetUserId(HttpContext);
    /// <summary>
    /// Ties each permission check to this controller's form key.
    /// </summary>
    private Task EnsureAsync(string col) => permissions.EnsureAsync(UserId(), FormName, col);
}
