/*
 * Exposes search, fetch, create and cancel for student refund vouchers, all authorized against the
 * single form name "School.StudentRefunds". Each action awaits EnsureAsync with the column that
 * fits its kind before it calls StudentRefundService: View for reads, Rec for create, Del for
 * cancel. The permissions endpoint only returns the caller's rights on that form.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

/// <summary>
/// Student refund vouchers API.
/// </summary>
[ApiController]
[Route("api/school/student-refunds")]
[RequireFeature("StudentRefunds")]
public sealed class StudentRefundsController : ControllerBase
{
    private readonly StudentRefundService _refundService;
    private readonly PermissionService _permissions;
    private readonly AccountingDefaultsService _accountingDefaults;
    /// <summary>
    /// Key for every permission lookup in this controller; changing it moves all these endpoints
    /// onto a different permission set.
    /// </summary>
    private const string FormName = "School.StudentRefunds";

    public StudentRefundsController(
        StudentRefundService refundService,
        PermissionService permissions,
        AccountingDefaultsService accountingDefaults)
    {
        _refundService = refundService;
        _permissions = permissions;
        _accountingDefaults = accountingDefaults;
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        // No EnsureAsync here, so any caller who reaches the controller can read their own rights
        // for this form.
        var p = await _permissions.GetPermissionsAsync(UserId(), FormName);
        return Ok(p);
    }

    [HttpGet]
    public async Task<IActionResult> Search(
        [FromQuery] int? studentId,
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        [FromQuery] string? q,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 30)
    {
        await EnsureAsync(Col.Ac.View);
        var (items, total) = await _refundService.SearchAsync(studentId, from, to, q, page, pageSize);
        // page and pageSize are echoed back as received; this controller does no clamping.
        return Ok(new { items, total, page, pageSize });
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetById(int id)
    {
        await EnsureAsync(Col.Ac.View);
        var r = await _refundService.GetByIdAsync(id);
        return r != null ? Ok(r) : NotFound(new { message = "سند مرجوعی یافت نشد." });
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] SaveStudentRefundRequest request)
    {
        await EnsureAsync(Col.Ac.Rec);
        // Accounting defaults for the current user and the General document kind are resolved
        // first and passed to the service together with the request.
        var accountingContext = await _accountingDefaults.GetContextAsync(UserId(), AccountingDocKind.General);
        var created = await _refundService.CreateAsync(request, UserId(), accountingContext);
        // The Location header points at GetById, using the ShID from the created voucher's header.
        return Created($"/api/school/student-refunds/{created.Header.ShID}", created);
    }

    [HttpPost("{id:int}/cancel")]
    public async Task<IActionResult> Cancel(int id, [FromBody] CancelVoucherRequest request)
    {
        await EnsureAsync(Col.Ac.Del);
        // Only the reason comes from the body; the cancelling user is taken from the request
        // context.
        await _refundService.CancelAsync(id, UserId(), request.Reason);
        return Ok(new { message = "سند باطل‌سازی شد." });
    }

    private int UserId() => _permissions.GetUserId(HttpContext);
    private Task EnsureAsync(string col) => _permissions.EnsureAsync(UserId(), FormName, col);
}
