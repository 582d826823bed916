/*
 * Serves HTTP endpoints for instalments, fee plans, student accounts and fee contracts. Each
 * action first checks a permission column on the FrmFeePlans form through PermissionService. Where
 * a student is involved, it then checks the caller's student scope through UserScopeService before
 * handing work to a service. Cancelling and rescheduling a contract find the contract's student
 * through ContractOutOfScopeAsync, change the contract through FeeContractActionsService, and then
 * write an audit entry whose text holds amounts formatted with the current money settings.
 */
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services.Settings;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/[controller]")]
public sealed class FinanceController : ControllerBase
{
    private readonly FinanceService _financeService;
    private readonly FeePlanService _feePlanService;
    private readonly PermissionService _permissions;
    private readonly UserScopeService _userScope;
    private readonly FeeContractActionsService _feeActions;
    private readonly AuditLogService _auditLog;
    private readonly MoneyFormatService _moneyFormat;
    /// <summary>
    /// Every permission check in this controller is keyed by this form name, so renaming it moves
    /// all endpoints onto a different permission row.
    /// </summary>
    private const string FormName = "FrmFeePlans";

    public FinanceController(
        FinanceService financeService,
        FeePlanService feePlanService,
        PermissionService permissions,
        UserScopeService userScope,
        FeeContractActionsService feeActions,
        AuditLogService auditLog,
        MoneyFormatService moneyFormat)
    {
        _financeService = financeService;
        _feePlanService = feePlanService;
        _permissions = permissions;
        _userScope = userScope;
        _feeActions = feeActions;
        _auditLog = auditLog;
        _moneyFormat = moneyFormat;
    }

    /// <summary>
    /// Reads the money format settings on every call and formats with their decimal count. For
    /// example, with Decimals set to 0, an amount of 1500.75 is shown with no fractional digits.
    /// </summary>
    private async Task<string> MoneyTextAsync(decimal amount)
    {
        var fi = await _moneyFormat.GetAsync();
        return BaseCurrency.Format(amount, fi.Decimals);
    }

    [HttpGet("permissions")]
    [RequireFeature("EducationFees")]
    public async Task<IActionResult> GetPermissions()
    {
        // Returns the caller's permission set for the form without enforcing any column, so a
        // client can find out which actions it may offer.
        var p = await _permissions.GetPermissionsAsync(CurrentUserId(), FormName);
        return Ok(p);
    }

    [HttpGet("installments")]
    [RequireFeature("EducationFees")]
    public async Task<IActionResult> GetInstallments(
        [FromQuery] string? q,
        [FromQuery] string? state,
        [FromQuery] int? studentId)
    {
        // Amounts are sensitive: page-level view is always required (backend
        // check, never the frontend permission state alone).
        await EnsureAsync("CanView");
        return Ok(await _financeService.GetInstallmentsAsync(q, state, studentId));
    }

    [HttpPut("installments/{id:int}")]
    [RequireFeature("EducationFees")]
    public async Task<IActionResult> UpdateInstallment(int id, [FromBody] UpdateInstallmentRequest? request)
    {
        // Editing the original amount is disabled: after the CanEdit check
        // the call always answers 409.
        await EnsureAsync("CanEdit");
        return Conflict(new { message = FinanceService.DutyEditDisabledMessage });
    }

    [HttpGet("fee-plans")]
    [RequireFeature("EducationFees")]
    public async Task<IActionResult> GetFeePlans()
    {
        await EnsureAsync("CanView");
        return Ok(await _feePlanService.GetFeePlansAsync());
    }

    [HttpPost("fee-plans")]
    [RequireFeature("EducationFees")]
    public async Task<IActionResult> CreateFeePlan([FromBody] SaveFeePlanRequest? request)
    {
        await EnsureAsync("CanAdd");
        var created = await _feePlanService.CreateFeePlanAsync(request);
        // The Location header is built from the FeePlanID of the plan the service returns.
        return Created($"/api/finance/fee-plans/{created.FeePlanID}", created);
    }

    [HttpPut("fee-plans/{id:int}")]
    [RequireFeature("EducationFees")]
    public async Task<IActionResult> UpdateFeePlan(int id, [FromBody] SaveFeePlanRequest? request)
    {
        await EnsureAsync("CanEdit");
        var item = await _feePlanService.UpdateFeePlanAsync(id, request);
        // A null result from the service means no plan has this id, so the call answers 404
        // instead of 200.
        return item is null ? NotFound(new { message = "پلن شهریه یافت نشد." }) : Ok(item);
    }

    [HttpDelete("fee-plans/{id:int}")]
    [RequireFeature("EducationFees")]
    public async Task<IActionResult> DeleteFeePlan(int id)
    {
        await EnsureAsync("CanDelete");
        return Ok(await _feePlanService.DeleteFeePlanAsync(id));
    }

    [HttpGet("student-account/{studentId:int}")]
    [RequireFeature("Students")]
    public async Task<IActionResult> GetStudentAccount(int studentId)
    {
        // Passes if the caller holds any one of the listed columns, not only CanView, so users who
        // can only edit or approve can still read the account. This endpoint is tagged with the
        // Students feature rather than EducationFees.
        await _permissions.EnsureAnyAsync(CurrentUserId(), "CanView", FormName, "CanEdit", "CanApprove");
        // Student financial detail is subject to the user's student scope.
        if (!await _userScope.CanAccessStudentAsync(CurrentUserId(), studentId))
        {
            return Forbid();
        }
        var account = await _financeService.GetStudentAccountAsync(studentId);
        return account is null ? NotFound(new { message = "حسابی برای دانش‌آموز یافت نشد." }) : Ok(account);
    }

    [HttpGet("contracts")]
    [RequireFeature("EducationFees")]
    public async Task<IActionResult> GetContracts([FromQuery] int studentId)
    {
        await EnsureAsync("CanView");
        // A studentId missing from the query binds as 0, and the scope check then decides for that
        // value.
        if (!await _userScope.CanAccessStudentAsync(CurrentUserId(), studentId))
        {
            return Forbid();
        }
        return Ok(await _feeActions.ListContractsAsync(studentId));
    }

    [HttpPost("contracts/{id:int}/cancel")]
    [RequireFeature("EducationFees")]
    public async Task<IActionResult> CancelContract(int id, [FromBody] CancelContractRequest? req)
    {
        await EnsureAsync("CanCancel");
        // The reason is checked before the contract lookup, so a blank reason answers 400 even
        // when the contract does not exist or is outside the caller's scope.
        if (string.IsNullOrWhiteSpace(req?.Reason))
        {
            return BadRequest(new { message = "دلیل لغو الزامی است." });
        }
        // A non-null gate is already the finished 404 or 403 response and is returned unchanged.
        var gate = await ContractOutOfScopeAsync(id);
        if (gate is not null)
        {
            return gate;
        }
        var result = await _feeActions.CancelContractAsync(id, req?.Reason ?? "تغییر برنامه پرداختی قرارداد", CurrentUserId());
        // The audit entry has no before-state (null) and uses the cancel result as its
        // after-state. Its message text records the student, the formatted amount and the count of
        // reversed entries.
        await _auditLog.SafeLogAsync(
            "cancel_fee_contract", "DbFeeContract", id.ToString(), $"قرارداد {id}",
            null, result, "info",
            $"لغو قرارداد {id}: {result.StudentName} — مبلغ {await MoneyTextAsync(result.Amount)} — تراکنش‌های بازگردانده‌شده {result.ReversedEntries} — دلیل: {req?.Reason}");
        return Ok(new { message = $"قرارداد {id} با موفقیت لغو شد.", result });
    }

    [HttpPost("contracts/{id:int}/reschedule")]
    [RequireFeature("EducationFees")]
    public async Task<IActionResult> RescheduleContract(int id, [FromBody] RescheduleContractRequest? req)
    {
        // Rescheduling recalculates instalments, so it requires CanEdit.
        await EnsureAsync("CanEdit");
        // Scope is checked before the body is validated, so an unknown or out-of-scope contract
        // answers 404 or 403 even when the instalment list is empty.
        var gate = await ContractOutOfScopeAsync(id);
        if (gate is not null)
        {
            return gate;
        }
        if (req is null || req.NewInstallments is null || req.NewInstallments.Count == 0)
        {
            return BadRequest(new { message = "فهرست اقساط جدید الزامی است." });
        }

        // When no reason is sent, a fixed default text is passed, and that text also ends up in
        // the saved change.
        var result = await _feeActions.RescheduleRemainingAsync(
            id, req.NewInstallments, req.Reason ?? "تغییر برنامه پرداختی قرارداد", CurrentUserId());
        // The amount is formatted once and used in both the audit text and the response message,
        // so the two always show the same figure.
        var amt = await MoneyTextAsync(result.RescheduledAmount);
        await _auditLog.SafeLogAsync(
            "reschedule_fee_contract", "DbFeeContract", id.ToString(), $"قرارداد {id}",
            null, result, "info",
            $"قرارداد {id}: زمان‌بندی مجدد مبلغ باقی‌مانده {amt} در {result.NewInstallmentsCount} قسط — دلیل: {req.Reason}");
        return Ok(new { message = $"زمان‌بندی مجدد {amt} در {result.NewInstallmentsCount} قسط ثبت شد.", result });
    }

    /// <summary>
    /// Each call reads the user id from the current HttpContext again; it is not cached between
    /// checks.
    /// </summary>
    private int CurrentUserId() => _permissions.GetUserId(HttpContext);

    private Task EnsureAsync(string permissionColumn) =>
        _permissions.EnsureAsync(CurrentUserId(), FormName, permissionColumn);

    /// <summary>
    /// Loads the contract's student and enforces user scope (404/403).
    /// </summary>
    private async Task<IActionResult?> ContractOutOfScopeAsync(int contractId)
    {
        var studentId = await _feeActions.GetContractStudentIdAsync(contractId);
        if (studentId is null)
        {
            return NotFound(new { message = "قرارداد یافت نشد." });
        }
        return await _userScope.CanAccessStudentAsync(CurrentUserId(), studentId.Value) ? null : Forbid();
    }

    public sealed record UpdateInstallmentRequest(decimal OriginalAmount, DateTime DueDate, string? Notes);
    public sealed record CancelContractRequest(string? Reason);
    /// <summary>
    /// NewInstallments must be non-null and non-empty, or RescheduleContract answers 400. Reason is
    /// optional.
    /// </summary>
    public sealed record RescheduleContractRequest(
        IReadOnlyList<FeeContractActionsService.RescheduleInstallmentItem> NewInstallments,
        string? Reason);
}
