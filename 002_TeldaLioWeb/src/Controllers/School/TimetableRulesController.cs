/*
 * Exposes HTTP endpoints for a school year's timetable rules: stage days, subject and staff rules,
 * grade study plans, applying plans to sections, approval and validation. Every action first
 * checks the caller's right on the single School.Schedule form, then delegates to
 * TimetableRulesService. Reads check View, writes check Edit, replacing section plans adds Delete,
 * and approval checks Publish. Results come back as returned by the service or as a fixed saved
 * message.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.School;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/school/schedule/rules")]
[RequireFeature("Academics")]
public sealed class TimetableRulesController : ControllerBase
{
    /// <summary>
    /// Performs all rule reads and writes; the controller adds only permission checks and response
    /// shaping.
    /// </summary>
    private readonly TimetableRulesService _rules;
    private readonly PermissionService _permissions;

    /// <summary>
    /// Permission form key shared by every action here, so rights on this one form cover rules,
    /// study plans, approval and validation alike.
    /// </summary>
    private const string Form = "School.Schedule";

    public TimetableRulesController(TimetableRulesService rules, PermissionService permissions)
    {
        _rules = rules;
        _permissions = permissions;
    }

    /// <summary>
    /// Resolves the caller's id from the current HttpContext on each call; ApplyPlan calls it up to
    /// three times.
    /// </summary>
    private int Uid() => _permissions.GetUserId(HttpContext);

    [HttpGet]
    public async Task<IActionResult> Get([FromQuery] int yearId)
    {
        // Every action awaits its permission check before calling the service, so no rule data is
        // touched until the check completes.
        await _permissions.EnsureAsync(Uid(), Form, Ru.View);
        var rules = await _rules.GetRulesAsync(yearId);
        return Ok(rules);
    }

    [HttpPost("stage-days")]
    public async Task<IActionResult> SaveStageDays([FromBody] SaveStageDaysRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, Ru.Edit);
        await _rules.SaveStageDaysAsync(req);
        return Ok(new { message = FixedLiterals.ScheduleRuleSaved });
    }

    [HttpPost("subjects/{subjectId:int}")]
    public async Task<IActionResult> SaveSubject(int subjectId, [FromBody] SaveSubjectRuleRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, Ru.Edit);
        await _rules.SaveSubjectRuleAsync(subjectId, req);
        return Ok(new { message = FixedLiterals.ScheduleRuleSaved });
    }

    [HttpPost("staff/{staffId:int}")]
    public async Task<IActionResult> SaveStaff(int staffId, [FromBody] SaveStaffRuleRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, Ru.Edit);
        await _rules.SaveStaffRuleAsync(staffId, req);
        return Ok(new { message = FixedLiterals.ScheduleRuleSaved });
    }

    [HttpGet("study-plan/grades")]
    public async Task<IActionResult> PlanGrades([FromQuery] int yearId)
    {
        await _permissions.EnsureAsync(Uid(), Form, Ru.View);
        var grades = await _rules.GetPlanGradesAsync(yearId);
        return Ok(grades);
    }

    [HttpGet("study-plan")]
    public async Task<IActionResult> GetPlan([FromQuery] int gradeId)
    {
        await _permissions.EnsureAsync(Uid(), Form, Ru.View);
        var lines = await _rules.GetStudyPlanAsync(gradeId);
        return Ok(lines);
    }

    [HttpGet("study-plan/standard-template")]
    public async Task<IActionResult> GetStandardTemplate([FromQuery] int gradeId)
    {
        await _permissions.EnsureAsync(Uid(), Form, Ru.View);
        var lines = await _rules.GetStandardIraqiTemplateAsync(gradeId);
        return Ok(lines);
    }

    [HttpPost("study-plan/{gradeId:int}")]
    public async Task<IActionResult> SavePlan(int gradeId, [FromBody] SaveStudyPlanRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, Ru.Edit);
        await _rules.SaveStudyPlanAsync(gradeId, req);
        return Ok(new { message = FixedLiterals.ScheduleRuleSaved });
    }

    [HttpPost("study-plan/copy-from-sections")]
    public async Task<IActionResult> CopyPlans([FromQuery] int yearId)
    {
        await _permissions.EnsureAsync(Uid(), Form, Ru.Edit);
        var copied = await _rules.CopyPlansFromSectionsAsync(yearId);
        // The copied count is returned both as a number and spliced between the fixed prefix and
        // suffix, e.g. 4 copied plans give prefix, then "4", then suffix.
        return Ok(new { copied, message = $"{FixedLiterals.PlanCopiedPrefix}{copied}{FixedLiterals.PlanCopiedSuffix}" });
    }

    [HttpPost("study-plan/apply")]
    public async Task<IActionResult> ApplyPlan([FromBody] ApplyStudyPlanRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, Ru.Edit);
        // Replacing a section's existing plan needs Delete on top of Edit; without the flag only
        // Edit is checked.
        if (req.ReplaceSectionPlan)
            await _permissions.EnsureAsync(Uid(), Form, Ru.Delete);

        var result = await _rules.ApplyStudyPlanAsync(req, Uid());
        var message = $"{FixedLiterals.AppliedToSectionsPrefix}{result.Sections}{FixedLiterals.AppliedToSectionsMid}{result.Lines}{FixedLiterals.AppliedToSectionsSuffix}"
                    + (result.Unassigned > 0 ? $"{FixedLiterals.SkippedAssignmentsPrefix}{result.Unassigned}{FixedLiterals.SkippedAssignmentsSuffix}" : FixedLiterals.Empty);
        // The counts and warnings are also returned as separate fields beside the composed
        // message.
        return Ok(new { result.Sections, result.Lines, result.Unassigned, result.Warnings, message });
    }

    [HttpGet("approval")]
    public async Task<IActionResult> Approval([FromQuery] int yearId)
    {
        await _permissions.EnsureAsync(Uid(), Form, Ru.View);
        var state = await _rules.GetApprovalAsync(yearId);
        return Ok(state);
    }

    [HttpPost("approval/approve")]
    public async Task<IActionResult> Approve([FromBody] ApproveScheduleRequest req)
    {
        // Approval needs the Publish right rather than Edit.
        await _permissions.EnsureAsync(Uid(), Form, Ru.Publish);
        var state = await _rules.ApproveAsync(req, Uid());
        return Ok(state);
    }

    [HttpGet("validate")]
    public async Task<IActionResult> Validate([FromQuery] int yearId)
    {
        await _permissions.EnsureAsync(Uid(), Form, Ru.View);
        var issues = await _rules.ValidateScheduleAsync(yearId);
        // Validity and issueCount come from the full list, while the payload is capped at its
        // first 50 entries; with 73 issues the response reports 73 yet carries 50.
        return Ok(new { isValid = issues.Count == 0, issueCount = issues.Count, issues = issues.Take(50) });
    }
}
