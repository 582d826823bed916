/*
 * Defines two fee controllers that share the EducationFees feature flag. FeeItemsController lists,
 * creates, updates and deletes fee items. Before each of these it checks the caller's permission
 * column on one form through a small EnsureAsync helper. FeePlanAssignmentController previews how
 * a fee plan would split into installments for a student, then assigns the plan. Preview accepts
 * any one of three finance permissions, while assigning needs Save on the finance import form.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/school/fee-items")]
[RequireFeature("EducationFees")]
public sealed class FeeItemsController : ControllerBase
{
    private readonly FeeItemService _feeItemService;
    private readonly PermissionService _permissions;
    private const string FormName = "FrmFeeItems";

    public FeeItemsController(
        FeeItemService feeItemService,
        PermissionService permissions)
    {
        _feeItemService = feeItemService;
        _permissions = permissions;
    }

[HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        // Returns the caller's permissions on this form; unlike the other actions, no Ensure check
        // runs first.
        var perms = await _permissions.GetPermissionsAsync(UserId(), FormName);
        return Ok(perms);
    }

    [HttpGet]
    public async Task<IActionResult> GetFeeItems(
        [FromQuery] string? q,
        [FromQuery] bool? active)
    {
        await EnsureAsync(PermissionService.ColSee);
        var items = await _feeItemService.GetFeeItemsAsync(q, active);
        return Ok(items);
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] SaveFeeItemRequest request)
    {
        await EnsureAsync(PermissionService.ColSave);
        var created = await _feeItemService.CreateAsync(request, UserId());
        // Answers 201 with a location built from the new FeeItemID.
        return Created($"api/school/fee-items/{created.FeeItemID}", created);
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> Update(int id, [FromBody] SaveFeeItemRequest request)
    {
        await EnsureAsync(PermissionService.ColEdit);
        var updated = await _feeItemService.UpdateAsync(id, request, UserId());
        // A null from the service is reported as 404 with a message; any other result is returned
        // as the updated item.
        return updated is null
            ? NotFound(new { message = "آیتم پیدا نشد" })
            : Ok(updated);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id)
    {
        await EnsureAsync(PermissionService.ColDel);
        var result = await _feeItemService.DeleteAsync(id);
        // The service result is returned as it is; this action has no not-found branch.
        return Ok(result);
    }

    private int UserId() => _permissions.GetUserId(HttpContext);
    /// <summary>
    /// Binds the current user and FormName, so each action names only the permission column it
    /// needs.
    /// </summary>
    private Task EnsureAsync(string col) =>
        _permissions.EnsureAsync(UserId(), FormName, col);
}

[ApiController]
[Route("api/finance/fee-plans")]
[RequireFeature("EducationFees")]
public sealed class FeePlanAssignmentController : ControllerBase
{
    private readonly FeePlanAssignmentService _assignmentService;
    private readonly PermissionService _permissions;

    public FeePlanAssignmentController(
        FeePlanAssignmentService assignmentService,
        PermissionService permissions)
    {
        _assignmentService = assignmentService;
        _permissions = permissions;
    }

    [HttpGet("assignment/preview")]
    public async Task<IActionResult> Preview(
        [FromQuery] int studentId,
        [FromQuery] int feePlanId,
        [FromQuery] DateTime startDate)
    {
        var userId = _permissions.GetUserId(HttpContext);
        // Preview is allowed with See on finance import, or with Save or Edit on finance assign.
        // The && chain stops at the first check that passes.
        if (!await _permissions.HasPermissionAsync(userId, PermissionService.FormFinanceImport, PermissionService.ColSee)
            && !await _permissions.HasPermissionAsync(userId, PermissionService.FormFinanceAssign, PermissionService.ColSave)
            && !await _permissions.HasPermissionAsync(userId, PermissionService.FormFinanceAssign, PermissionService.ColEdit))
        {
            // Reached only when all three checks fail. It repeats the first check through
            // EnsureAsync, so the denial is produced the same way as in the other actions.
            await _permissions.EnsureAsync(userId, PermissionService.FormFinanceImport, PermissionService.ColSee);
        }

        var preview = await _assignmentService.PreviewAsync(studentId, feePlanId, startDate);
        // Installments are reshaped so each due date is sent as year-month-day text with no time
        // part.
        return Ok(new
        {
            preview.FeePlanId,
            preview.PlanName,
            preview.TotalAmount,
            preview.InstallmentCount,
            preview.DuePolicy,
            installments = preview.Installments.Select(i => new
            {
                i.InstallmentNo,
                dueDate = i.DueDate.ToString("yyyy-MM-dd"),
                i.Amount
            }).ToList()
        });
    }

    [HttpPost("assignment")]
    public async Task<IActionResult> Assign([FromBody] AssignFeePlanRequest request)
    {
        var userId = _permissions.GetUserId(HttpContext);
        // Assigning needs Save on finance import; the finance assign permissions that open the
        // preview do not count here.
        await _permissions.EnsureAsync(userId, PermissionService.FormFinanceImport, PermissionService.ColSave);

        // Unlike preview, assignment also passes an EnrollmentId and the acting user to the
        // service.
        var result = await _assignmentService.AssignAsync(
            request.StudentId,
            request.FeePlanId,
            request.EnrollmentId,
            request.StartDate,
            userId);

        return Ok(result);
    }
}
