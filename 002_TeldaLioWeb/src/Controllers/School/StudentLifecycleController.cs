/*
 * Exposes HTTP endpoints that move students through their lifecycle (transfer, promote, graduate,
 * other actions) and read their lifecycle history, delegating the work to StudentLifecycleService.
 * Every endpoint first awaits a permission check against the "FrmStudents" form for the current
 * user. Two endpoints have a second path: a transfer can replace each student's fee plan, and an
 * expulsion can waive future installments. On these paths the controller passes a callback that
 * the lifecycle service invokes per student with its open connection and transaction, so the fee
 * change shares that student's transaction. Fee results are collected during those callbacks and
 * written to the audit log only after the lifecycle call returns.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

/// <summary>
/// Routed under api/student-lifecycle and gated on the "Students" feature, on top of the
/// per-endpoint permission checks.
/// </summary>
[ApiController]
[Route("api/student-lifecycle")]
[RequireFeature("Students")]
/// <summary>
/// API endpoints for Student Lifecycle operations (Transfer, Promote, Graduate, etc.)
/// </summary>
public sealed class StudentLifecycleController : ControllerBase
{
    private readonly StudentLifecycleService _lifecycleService;
    private readonly PermissionService _permissions;
    private readonly FeeContractActionsService _feeActions;
    private readonly AuditLogService _auditLog;
    /// <summary>
    /// Form key passed to every permission check in this controller, so all endpoints share one
    /// permission set.
    /// </summary>
    private const string FormName = "FrmStudents";

    /// <summary>Initializes a new instance of the <see cref="StudentLifecycleController"/> class.</summary>
    public StudentLifecycleController(StudentLifecycleService lifecycleService, PermissionService permissions,
        FeeContractActionsService feeActions, AuditLogService auditLog)
    {
        _lifecycleService = lifecycleService;
        _permissions = permissions;
        _feeActions = feeActions;
        _auditLog = auditLog;
    }

    [HttpPost("transfer")]
    public async Task<IActionResult> Transfer([FromBody] BulkTransferRequest req)
    {
        await EnsureAsync(PermissionService.PermEdit);
        if (req.StudentIDs == null || req.StudentIDs.Count == 0)
            return BadRequest(new { error = "shaagirta ayaa loo baahan yahay" });

        // Without ReplacePlan the service's own result is returned as-is; the fee-replacement path
        // below returns only the replacement list instead.
        if (!req.ReplacePlan)
        {
            var res = await _lifecycleService.TransferStudentsAsync(
                req.StudentIDs, req.ClassID, req.SectionID, UserId(), req.Remarks);
            return Ok(res);
        }

        // SR-25: admin replaces each transferred student's fee plan with the
        // destination class's plan, optionally pro-rated. One transaction per
        // student via the service's per-student hook.
        await _permissions.EnsureAsync(UserId(), FormName, PermissionService.PermEdit);
        await _permissions.EnsureAsync(UserId(), FormName, PermissionService.PermFees);
        // Rejects both a missing plan id and zero or negative values, so the Value read inside the
        // callback cannot be null.
        if (req.NewFeePlanID is null or <= 0)
            return BadRequest(new { error = "plan-ka-cusub waa loo baahan yahay" });
        var uid = UserId();
        var done = new List<FeeContractActionsService.ReplaceResult>();
        // The callback runs once per student inside the service's transaction; a null result
        // (nothing replaced) is skipped, and the shared list gathers results across all students.
        await _lifecycleService.TransferStudentsAsync(
            req.StudentIDs, req.ClassID, req.SectionID, uid, req.Remarks,
            async (conn, tx, studentId, enrollmentId) =>
            {
                var r = await FeeContractActionsService.ReplacePlanOnTransferAsync(conn, tx, studentId,
                    enrollmentId, req.NewFeePlanID.Value, req.Prorate, uid);
                if (r != null) done.Add(r);
            });
        // Audit entries are written after the service call returns, outside the per-student
        // transactions. Doubled braces in the interpolated string emit literal JSON braces;
        // amounts use the 0.## format, so 12.5 prints as 12.5 and 10.00 as 10.
        foreach (var r in done)
            await _auditLog.SafeLogAsync("FEE_PLAN_REPLACE_ON_TRANSFER", "StudentFeeContracts",
                r.ContractID.ToString(), $"nuqulka#{r.ContractID}", null, r, null,
                $"Transfer fee replace: {{\"studentId\":{r.StudentID},\"toPlan\":\"{r.NewPlanName}\",\"prorate\":{(req.Prorate ? "true" : "false")},\"waived\":{r.Waived:0.##},\"added\":{r.Added:0.##},\"installments\":{r.NewInstallments}}}");
        return Ok(new { success = true, replacements = done });
    }

    // SR-25 item 2130: destination-class standard plan + old/new/remaining per
    // student, for the transfer preview. Old fee figures are blanked for users
    // without the view permission.
    [HttpGet("transfer/fee-impact")]
    public async Task<IActionResult> TransferFeeImpact([FromQuery] string studentIds, [FromQuery] int classId)
    {
        await EnsureAsync(PermissionService.PermEdit);
        // Bad or non-positive entries are silently dropped rather than rejected, and at most 500
        // ids are kept; for example "3,abc,,-2,7" becomes [3, 7].
        var ids = (studentIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => int.TryParse(x, out var v) ? v : 0).Where(v => v > 0).Take(500).ToList();
        // An empty id list or a non-positive class returns an empty array, not an error.
        if (ids.Count == 0 || classId <= 0) return Ok(Array.Empty<object>());
        var canFees = await _permissions.HasPermissionAsync(UserId(), FormName, PermissionService.PermView);
        var rows = await _feeActions.TransferImpactAsync(ids, classId);
        // Users without the view permission receive record copies made by the with-expression,
        // with the old total, paid and remaining amounts set to 0 and the other fields kept.
        return Ok(canFees ? rows : rows.Select(r => r with { OldTotal = 0, OldPaid = 0, OldRemaining = 0 }).ToList());
    }

    [HttpPost("promote")]
    public async Task<IActionResult> Promote([FromBody] BulkPromoteRequest req)
    {
        await EnsureAsync(PermissionService.PermEdit);
        if (req.StudentIDs == null || req.StudentIDs.Count == 0)
            return BadRequest(new { error = "shaagirta ayaa loo baahan yahay" });

        var res = await _lifecycleService.PromoteStudentsAsync(req.StudentIDs, req.Request, UserId());
        return Ok(res);
    }

    [HttpPost("graduate")]
    public async Task<IActionResult> Graduate([FromBody] BulkGraduateRequest req)
    {
        await EnsureAsync(PermissionService.PermEdit);
        if (req.StudentIDs == null || req.StudentIDs.Count == 0)
            return BadRequest(new { error = "shaagirta ayaa loo baahan yahay" });

        var res = await _lifecycleService.GraduateStudentsAsync(req.StudentIDs, req.Request, UserId());
        return Ok(res);
    }

    [HttpPost("action")]
    public async Task<IActionResult> ApplyAction([FromBody] BulkActionRequest req)
    {
        await EnsureAsync(PermissionService.PermEdit);
        if (req.StudentIDs == null || req.StudentIDs.Count == 0)
            return BadRequest(new { error = "shaagirta ayaa loo baahan yahay" });

        // The waive path is taken only when the flag is set and the action is Expelled; a null
        // Request yields a null ActionType, which falls into this plain path.
        if (!req.WaiveFutureInstallments || req.Request?.ActionType != StudentLifecycleActionTypes.Expelled)
        {
            var res = await _lifecycleService.ApplyLifecycleActionAsync(req.StudentIDs, req.Request, UserId());
            return Ok(res);
        }

        // SR-34 item 2086: expel + "shaqaaji jadwalka mustaqbalka" — lifecycle + fee waive atomically per student.
        await _permissions.EnsureAsync(UserId(), FormName, PermissionService.PermEdit);
        await _permissions.EnsureAsync(UserId(), FormName, PermissionService.PermFees);
        var uid = UserId();
        var waived = new List<(int StudentId, FeeContractActionsService.WaiveResult Result)>();
        await _lifecycleService.ApplyLifecycleActionAsync(req.StudentIDs, req.Request, uid,
            async (conn, tx, studentId) =>
            {
                // Each open contract is waived as of today within the same transaction as the
                // expulsion; only waivers with a positive amount are recorded for audit and for
                // the response.
                foreach (var contractId in await FeeContractActionsService.OpenContractsAsync(conn, tx, studentId))
                {
                    var r = await FeeContractActionsService.WaiveRemainderAsync(conn, tx, contractId,
                        DateTime.Today, "Ka shaqaajinta ardayga sababta falalka/degdegga", uid);
                    if (r.Amount > 0) waived.Add((studentId, r));
                }
            });
        foreach (var (studentId, r) in waived)
            await _auditLog.SafeLogAsync("FEE_WAIVE_REMAINDER", "StudentFeeContracts",
                r.ContractId.ToString(), $"nuqulka#{r.ContractId}", null, new { student = studentId, r.Amount, r.Installments, r.Deleted }, null,
                $"Auto-waive on expel: {{\"studentId\":{studentId},\"amount\":{r.Amount:0.##},\"installments\":{r.Installments}}}");
        return Ok(new
        {
            success = true,
            waived = waived.Select(w => new { studentId = w.StudentId, contractId = w.Result.ContractId, amount = w.Result.Amount, installments = w.Result.Installments })
        });
    }

    [HttpGet("history")]
    public async Task<IActionResult> GetHistory([FromQuery] int? studentId)
    {
        // A null studentId is passed straight to the service, so how unfiltered history behaves is
        // decided there.
        await EnsureAsync(PermissionService.PermView);
        var res = await _lifecycleService.GetHistoryAsync(studentId);
        return Ok(res);
    }

    /// <summary>
    /// The user id is resolved from the current HttpContext on each call, which is why the branches
    /// cache it in uid before building callbacks.
    /// </summary>
    private int UserId() => _permissions.GetUserId(HttpContext);
    private Task EnsureAsync(string col) => _permissions.EnsureAsync(UserId(), FormName, col);
}

/// <summary>
/// Prorate defaults to true, so a replacement request that omits it is pro-rated; NewFeePlanID is
/// required only when ReplacePlan is true.
/// </summary>
public sealed record BulkTransferRequest(
    List<int> StudentIDs,
    int ClassID,
    int SectionID,
    string? Remarks = null,
    // SR-25 (item 2130): admin replaces each transferred student's fee plan
    // with the destination class's standard plan, optionally pro-rated.
    bool ReplacePlan = false,
    int? NewFeePlanID = null,
    bool Prorate = true
);

public sealed record BulkPromoteRequest(
    List<int> StudentIDs,
    PromoteStudentRequest Request
);

public sealed record BulkGraduateRequest(
    List<int> StudentIDs,
    GraduateStudentRequest Request
);
