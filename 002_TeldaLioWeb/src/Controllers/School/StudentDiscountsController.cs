/*
 * Exposes an HTTP API for student fee discounts and moves each discount through a staged,
 * approval-based workflow. Create and ApplySiblings only stage discounts. Approve returns the
 * journal id from the service, and Cancel is reported to the client as reversing an approved
 * discount. Every action first runs a permission check against the shared form key, then calls
 * StudentDiscountService, and write actions then record an audit entry. Reads need "register",
 * staging needs "add", and approve, reject and cancel all need "confirm".
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.School;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/school/discounts")]
[Authorize]
[RequireFeature("EducationFees")]
public sealed class StudentDiscountsController : ControllerBase
{
    /// <summary>
    /// Holds the discount workflow logic. Every action in this controller delegates its real work
    /// here.
    /// </summary>
    private readonly StudentDiscountService _service;
    private readonly PermissionService _permissions;
    private readonly AuditLogService _auditLog;
    public StudentDiscountsController(StudentDiscountService service, PermissionService permissions, AuditLogService auditLog)
    { _service = service; _permissions = permissions; _auditLog = auditLog; }

    private int Uid() => _permissions.GetUserId(HttpContext);
    /// <summary>
    /// This one key is used for both the permission checks and the audit entries, so renaming it
    /// changes both at once.
    /// </summary>
    private const string Form = "FrmStudentDiscount";

    /// <summary>
    /// Returns the caller's rights on the discount form with no prior check, so a client can decide
    /// which actions to offer.
    /// </summary>
    [HttpGet("permissions")]
    public async Task<IActionResult> Permissions()
    {
        var perms = await _permissions.GetPermissionsAsync(Uid(), Form);
        return Ok(perms);
    }

    [HttpGet]
    public async Task<IActionResult> Search(
        [FromQuery] int? studentId,
        [FromQuery] string? status,
        [FromQuery] string? reason,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 30)
    {
        await _permissions.EnsureAsync(Uid(), Form, "register");
        // page and pageSize go to the service unchanged and are echoed back, so the client can
        // page through totalCount. When omitted they are 1 and 30.
        var (items, totalCount) = await _service.SearchAsync(studentId, status, reason, page, pageSize);
        return Ok(new { items, totalCount, page, pageSize });
    }

    [HttpGet("reasons")]
    public async Task<IActionResult> Reasons()
    {
        await _permissions.EnsureAsync(Uid(), Form, "register");
        // Turns each key/label pair of DiscountReasons.Labels into a small { key, label } object,
        // keeping the order the dictionary enumerates.
        return Ok(DiscountReasons.Labels.Select(kv => new { key = kv.Key, label = kv.Value }));
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] SaveDiscountRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, "add");
        var id = await _service.CreateAsync(req, Uid());
        // The audit record keeps the whole request as its new value and uses the id from the
        // service as its entity id.
        await _auditLog.SafeLogAsync(AuditEventType.Create, Form, id.ToString(), null, null, req, "Applied discount", $"Staged a discount for student {req.StudentID} — {req.DiscountKind}, {req.Reason}.");
        return Ok(new { discountId = id, message = "Discount staged — a journal will be posted once approved." });
    }

    [HttpPost("{id:int}/approve")]
    public async Task<IActionResult> Approve(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, "confirm");
        var journalId = await _service.ApproveAsync(id, Uid());
        await _auditLog.SafeLogAsync(AuditEventType.Approve, Form, id.ToString(), null, null, null, "Approved discount", $"Approved discount #{id} and posted journal #{journalId}");
        // A journal id of 0 or less is treated as "not pending". For example, 0 returns the
        // message "Discount was not pending." rather than an error.
        return Ok(new { journalId, message = journalId > 0 ? "Discount approved and journal posted." : "Discount was not pending." });
    }

    [HttpPost("{id:int}/reject")]
    public async Task<IActionResult> Reject(int id, [FromBody] ReasonBody body)
    {
        await _permissions.EnsureAsync(Uid(), Form, "confirm");
        // A missing body or reason reaches the service as null here. Cancel, by contrast, passes
        // an empty string.
        await _service.RejectAsync(id, Uid(), body?.Reason);
        await _auditLog.SafeLogAsync(AuditEventType.Reject, Form, id.ToString(), null, null, body, "Rejected discount", $"Rejected discount #{id}");
        return Ok(new { message = "Discount rejected." });
    }

    [HttpPost("{id:int}/cancel")]
    public async Task<IActionResult> Cancel(int id, [FromBody] ReasonBody body)
    {
        await _permissions.EnsureAsync(Uid(), Form, "confirm");
        await _service.CancelAsync(id, Uid(), body?.Reason ?? "");
        // The cancellation is logged with the Delete event type.
        await _auditLog.SafeLogAsync(AuditEventType.Delete, Form, id.ToString(), null, null, body, "Cancelled discount", $"Cancelled approved discount #{id}.");
        return Ok(new { message = "Discount cancelled and reversed." });
    }

    [HttpGet("siblings/suggest")]
    public async Task<IActionResult> SuggestSiblings([FromQuery] int? yearId)
    {
        await _permissions.EnsureAsync(Uid(), Form, "register");
        // yearId is optional and is passed through as null when absent.
        var hints = await _service.SuggestSiblingAsync(yearId);
        return Ok(hints);
    }

    [HttpPost("siblings/apply")]
    public async Task<IActionResult> ApplySiblings([FromBody] SiblingBatchBody body)
    {
        await _permissions.EnsureAsync(Uid(), Form, "add");
        // A missing body or missing ID list becomes an empty array, so the service never receives
        // null.
        var made = await _service.CreateSiblingBatchAsync(body?.StudentIDs ?? Array.Empty<int>(), Uid());
        // An audit entry is written only when at least one discount was staged. Its entity id is
        // the count of staged discounts, not a discount id.
        if (made > 0)
            await _auditLog.SafeLogAsync(AuditEventType.Create, Form, made.ToString(), null, null, body, "Applied sibling discount", $"Staged {made} sibling discount(s).");
        return Ok(new { staged = made, message = $"{made} sibling discount(s) staged." });
    }
}

/// <summary>
/// Optional body used by Reject and Cancel.
/// </summary>
public sealed record ReasonBody(string? Reason);
/// <summary>
/// Body for ApplySiblings. The list may be null.
/// </summary>
public sealed record SiblingBatchBody(int[]? StudentIDs);
