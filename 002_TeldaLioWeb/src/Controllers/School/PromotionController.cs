/*
 * Exposes HTTP endpoints to list promotion candidates and next-grade options, and to promote,
 * graduate or transfer students. All of them require the Students feature and a permission on the
 * FrmStudents form. Each action checks View or Create permission first, then hands the work to
 * PromotionService. The write actions pass the current user id and record an audit entry after the
 * service returns. Candidate listing also applies section scoping through UserScopeService.
 */
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.School;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/school/promotion")]
[TeldaLio.Web.Filters.RequireFeature("Students")]
public sealed class PromotionController : ControllerBase
{
    private readonly PromotionService _promotionService;
    private readonly PermissionService _permissions;
    private readonly TeldaLio.Web.Services.Settings.AuditLogService _auditLog;
    private readonly UserScopeService _scope;
    
    // Using Students permission as it's the main component
    private const string Form = "FrmStudents";

    public PromotionController(
        PromotionService promotionService,
        PermissionService permissions,
        TeldaLio.Web.Services.Settings.AuditLogService auditLog,
        UserScopeService scope)
    {
        _promotionService = promotionService;
        _permissions = permissions;
        _auditLog = auditLog;
        _scope = scope;
    }

    [HttpGet("candidates")]
    public async Task<IActionResult> GetCandidates(
        [FromQuery] int yearId,
        [FromQuery] int? gradeId,
        [FromQuery] int? classId,
        [FromQuery] int? sectionId,
        [FromQuery] int? targetYearId)
    {
        await _permissions.EnsureAsync(Uid(), Form, "View");
        
        // Scoping
        if (sectionId.HasValue)
        {
            // When a section is given, the user must have access to that section, or an
            // UnauthorizedAccessException stops the request before any query.
            var allowed = await _scope.CanAccessSectionAsync(Uid(), sectionId.Value);
            if (!allowed) throw new UnauthorizedAccessException("Access denied to this section.");
        }
        else
        {
            // With no section, a non-null allowed-section list means the user is restricted, so
            // listing a whole year or grade is refused and only a null result passes.
            var scope = await _scope.GetAllowedSectionsOrNullAsync(Uid());
            if (scope != null) throw new UnauthorizedAccessException("Global access required to list by year/grade.");
        }

        var result = await _promotionService.GetCandidatesAsync(yearId, gradeId, classId, sectionId, targetYearId);
        return Ok(result);
    }

    [HttpGet("grades")]
    public async Task<IActionResult> GetGrades([FromQuery] int currentGradeId)
    {
        await _permissions.EnsureAsync(Uid(), Form, "View");
        // Only the View permission applies here, with no section scoping.
        var result = await _promotionService.GetNextGradeOptionsAsync(currentGradeId);
        return Ok(result);
    }

    [HttpPost("execute")]
    public async Task<IActionResult> Execute([FromBody] PromotionRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, "Create");
        var result = await _promotionService.ExecutePromotionAsync(req, Uid());
        
        // This runs only once the service call has returned, so a thrown failure leaves no audit
        // entry; 30 students from year 5 to year 6 log as "Promoting 30 in year 5 to year 6".
        await _auditLog.SafeLogAsync("Promote", "School.Promotion", null, null, null, req, "Students", $"Promoting {req.StudentIDs.Count} in year {req.SourceYearID} to year {req.TargetYearID}");
        return Ok(result);
    }

    [HttpPost("graduate")]
    public async Task<IActionResult> Graduate([FromBody] GraduateRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, "Create");
        var result = await _promotionService.ExecuteGraduationAsync(req.YearId, req.StudentIDs, Uid());
        
        await _auditLog.SafeLogAsync("Graduate", "School.Promotion", null, null, null, req, "Students", $"Graduation of {req.StudentIDs.Count} in year {req.YearId}");
        return Ok(result);
    }

    [HttpPost("transfer")]
    public async Task<IActionResult> Transfer([FromBody] TransferRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, "Create");
        // The transfer call returns nothing, so the response is a fixed confirmation message.
        await _promotionService.TransferSectionAsync(req.StudentId, req.NewSectionId, req.Reason, Uid());
        
        await _auditLog.SafeLogAsync("Transfer", "School.Promotion", null, null, null, req, "Student", "Executed section transfer for a student.");
        return Ok(new { message = "Student transferred successfully." });
    }

    /// <summary>
    /// Reads the caller's user id from the HTTP context through PermissionService and is called
    /// again at each use rather than cached.
    /// </summary>
    private int Uid() => _permissions.GetUserId(HttpContext);
}

/// <summary>
/// Request bodies that the Graduate and Transfer actions bind from JSON.
/// </summary>
public sealed record GraduateRequest(int YearId, IReadOnlyList<int> StudentIDs);
public sealed record TransferRequest(int StudentId, int NewSectionId, string Reason);
