/*
 * Serves university academic data: the GPA scale, course registrations and their grades and
 * withdrawals, student GPA and graduation progress, and graduation requirements. Every action
 * first checks the caller's rights on the "University" form. Reads need Entry rights, and changes
 * need Add, Data or Del rights. Two further guards use the user's scope from UserScopeService.
 * Setting up the GPA scale and graduation requirements is for admin only. Grade, withdraw and
 * delete actions are limited, for teachers, to registrations in their own teaching load. All the
 * real work is done by UniversityService.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.School;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

/// <summary>
/// v1.10.16 — الجامعي (مقبول): GPA، تسجيل المواد/الفصول، معدلات التخرج.
/// </summary>
[ApiController]
[Route("api/university")]
[RequireFeature("UniversityGPA")]  // Basic-لا — الجامعي؛ الوجود مربوط بالخدمة إمكانياتك
public sealed class UniversityController : ControllerBase
{
    private readonly UniversityService _svc;
    private readonly PermissionService _permissions;
    private readonly UserScopeService _scope;
    private const string Form = "University";

    public UniversityController(UniversityService svc, PermissionService permissions, UserScopeService scope)
    {
        _svc = svc;
        _permissions = permissions;
        _scope = scope;
    }

    private int Uid() => _permissions.GetUserId(HttpContext);

    /// <summary>v1.12.5 — حارس الدخول: بيئة التدريس لا تضبط الإعدادات الأكاديمية (للإدارة فقط).</summary>
    private async Task EnsureNotTeacherAsync(string action)
    {
        // The scope is looked up from the current user id each time the guard runs.
        var s = await _scope.GetScopeAsync(Uid());
        // Only a teacher without full access is blocked, so non-teachers and teachers with full
        // access both pass.
        if (s.IsTeacher && !s.HasFullAccess)
            throw new UnauthorizedAccessException($"{action} مسموح للإدارة فقط — بيئة التدريس للاطلاع.");
    }

    /// <summary>v1.12.5 — يفرض أن تسجيلات النقاط/السحب تقع في حمولة أستاذ البيئة (إدارة: مفتوح).</summary>
    private async Task EnsureRegsInLoadAsync(IEnumerable<int> regIds)
    {
        var s = await _scope.GetScopeAsync(Uid());
        // Non-teachers and teachers with full access return here without any registration being
        // checked.
        if (!s.IsTeacher || s.HasFullAccess) return;
        // Each distinct id is checked once, and the loop stops at the first one that fails. For
        // example, [5, 5, 9] checks 5 and then 9. A teacher scope with no StaffId fails on the
        // first id, so any non-empty list is rejected. An empty list always passes.
        foreach (var id in regIds.Distinct())
            if (s.StaffId is not int staffId || !await _svc.IsRegInTeacherLoadAsync(staffId, id))
                throw new UnauthorizedAccessException($"مخالفة نطاق البيئة: التسجيل {id} خارج حمولتك التدريسية.");
    }

    // ─── GPA Scale ─────────────────────────────────
    [HttpGet("gpa-scale")]
    public async Task<IActionResult> GetGpaScale()
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Roles.Entry);
        return Ok(await _svc.GetGpaScaleAsync());
    }

    [HttpPost("gpa-scale")]
    public async Task<IActionResult> SaveGpaScale([FromBody] List<GpaScaleRow> rows)
    {
        // The permission check runs before the scope lookup, so a user without Data rights is
        // refused before their scope is read.
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Roles.Data);
        await EnsureNotTeacherAsync("ضبط سلم المعدل");
        // An empty list gets a 400 response and nothing is saved.
        if (rows.Count == 0) return BadRequest("لا يوجد بيانات.");
        await _svc.SaveGpaScaleAsync(rows);
        return Ok(new { message = "تم حفظ سلم المعدل." });
    }

    // ─── Registrations ─────────────────────────────
    [HttpGet("registrations")]
    public async Task<IActionResult> GetRegistrations([FromQuery] int? studentId, [FromQuery] int? yearId,
        [FromQuery] int? gradeId, [FromQuery] int? sectionId, [FromQuery] int? semesterNo)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Roles.Entry);
        return Ok(await _svc.GetRegistrationsAsync(studentId, yearId, gradeId, sectionId, semesterNo));
    }

    [HttpPost("registrations")]
    public async Task<IActionResult> Register([FromBody] RegisterCourseRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Roles.Add);
        // Registering needs only Add rights and is not checked against a teaching load. The
        // caller's id is recorded as the creator.
        await _svc.RegisterCourseAsync(req.StudentId, req.SubjectId, req.YearId, req.SemesterNo, Uid());
        return Ok(new { message = "تم تسجيل المادة." });
    }

    [HttpPost("registrations/bulk")]
    public async Task<IActionResult> BulkRegister([FromBody] BulkRegisterRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Roles.Add);
        // The request is copied with CreatedBy replaced by the current user, so any CreatedBy sent
        // in the body is ignored.
        var r = req with { CreatedBy = Uid() };
        await _svc.BulkRegisterAsync(r);
        return Ok(new { message = "تمت العملية الجماعية." });
    }

    [HttpPatch("registrations/{id:int}/grade")]
    public async Task<IActionResult> SaveGrade(int id, [FromBody] SaveCourseGradeRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Roles.Data);
        // The load check runs before the save, so a teacher's grade for a registration outside
        // their load is never written.
        await EnsureRegsInLoadAsync(new[] { id });
        await _svc.SaveGradeAsync(id, req.FinalScore, Uid());
        return Ok(new { message = "تم حفظ الدرجة." });
    }

    [HttpPost("registrations/bulk-grades")]
    public async Task<IActionResult> BulkGrades([FromBody] BulkGradesRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Roles.Data);
        // Every RegID in the batch is checked before any grade is saved, so one id outside the
        // load rejects the whole batch.
        await EnsureRegsInLoadAsync(req.Grades.Select(g => g.RegID));
        // The entries are reduced to (RegID, Score) pairs, where Score may be null. The service's
        // return value is sent back as both the message figure and count.
        var n = await _svc.BulkSaveGradesAsync(req.Grades.Select(g => (g.RegID, g.Score)).ToList(), Uid());
        return Ok(new { message = $"تم حفظ {n} درجة.", count = n });
    }

    [HttpPatch("registrations/{id:int}/withdraw")]
    public async Task<IActionResult> Withdraw(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Roles.Data);
        // A withdrawal uses the same rule as grading: Data rights plus the teacher-load check.
        await EnsureRegsInLoadAsync(new[] { id });
        await _svc.WithdrawAsync(id, Uid());
        return Ok(new { message = "تم سحب المادة." });
    }

    [HttpDelete("registrations/{id:int}")]
    public async Task<IActionResult> Delete(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Roles.Del);
        // A delete needs Del rights and still passes through the teacher-load check.
        await EnsureRegsInLoadAsync(new[] { id });
        await _svc.DeleteRegistrationAsync(id);
        return Ok(new { message = "تم الحذف." });
    }

    [HttpGet("available-subjects")]
    public async Task<IActionResult> AvailableSubjects([FromQuery] int studentId,
        [FromQuery] int yearId, [FromQuery] int semesterNo = 1)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Roles.Entry);
        return Ok(await _svc.GetAvailableSubjectsAsync(studentId, yearId, semesterNo));
    }

    // ─── Graduation ────────────────────────────────
    [HttpGet("student/{id:int}/gpa")]
    public async Task<IActionResult> GetStudentGpa(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Roles.Entry);
        var r = await _svc.GetStudentGpaAsync(id);
        // A null result from the service becomes a 404 response.
        return r == null ? NotFound() : Ok(r);
    }

    [HttpGet("student/{id:int}/graduation")]
    public async Task<IActionResult> GraduationProgress(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Roles.Entry);
        var r = await _svc.GetGraduationProgressAsync(id);
        return r == null ? NotFound() : Ok(r);
    }

    [HttpGet("graduation-requirements")]
    public async Task<IActionResult> GetRequirements([FromQuery] int? stageId)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Roles.Entry);
        return Ok(await _svc.GetGradRequirementsAsync(stageId));
    }

    [HttpPost("graduation-requirements")]
    public async Task<IActionResult> SaveRequirement([FromBody] GradRequirement req)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Roles.Data);
        // Defining graduation requirements is for admin only, on top of needing Data rights.
        await EnsureNotTeacherAsync("تعريف متطلبات التخرج");
        // The id returned by the service is sent back with the message.
        var id = await _svc.SaveGradRequirementAsync(req, Uid());
        return Ok(new { id, message = "تم الحفظ." });
    }

    [HttpDelete("graduation-requirements/{id:int}")]
    public async Task<IActionResult> DeleteRequirement(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Roles.Del);
        // Deleting a requirement is for admin only, just like saving one.
        await EnsureNotTeacherAsync("حذف متطلبات التخرج");
        await _svc.DeleteGradRequirementAsync(id);
        return Ok(new { message = "تم الحذف." });
    }
}

/// <summary>
/// Body for registering one course. The creating user comes from the session, not from this body.
/// </summary>
public sealed record RegisterCourseRequest(int StudentId, int SubjectId, int YearId, int SemesterNo);
public sealed record BulkGradesRequest(IReadOnlyList<BulkGradeEntry> Grades);
/// <summary>
/// Score is nullable, so an entry may carry no score.
/// </summary>
public sealed record BulkGradeEntry(int RegID, decimal? Score);
