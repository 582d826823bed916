/*
 * Serves the school exam API behind the Exams feature flag: exam terms, exam search and creation,
 * kind changes, deletion, reading and saving grades, and locking. Every action first checks a form
 * permission for the caller through PermissionService, then calls ExamService. Grade actions add a
 * second check from UserScopeService. Users with full access, and users who are not teachers, work
 * on the whole exam. Teachers are limited to the exams and sections in their own teaching load.
 * Locking an exam also starts a background notification that runs after the response.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/school/exams")]
[RequireFeature("Exams")]
public sealed class ExamsController : ControllerBase
{
    private readonly ExamService _examService;
    private readonly PermissionService _permissions;
    private readonly NotificationService _notifications;
    private readonly UserScopeService _scope;
    /// <summary>
    /// These are permission form keys. Reading terms succeeds with See on any of the three, so a
    /// user who can only see grades can still load the term list.
    /// </summary>
    private const string TermsForm = "School.ExamTerms";
    private const string ExamsForm = "School.Exams";
    private const string GradesForm = "School.Grades";

    public ExamsController(ExamService examService, PermissionService permissions, NotificationService notifications, UserScopeService scope)
    {
        _examService = examService;
        _permissions = permissions;
        _notifications = notifications;
        _scope = scope;
    }

    /// <summary>مدرس فقط برای امتحان‌های شعبهٔ تدریس خودش.</summary>
    private async Task EnsureExamInScopeAsync(int examId)
    {
        var scope = await _scope.GetScopeAsync(Uid);
        // Only teachers without full access are checked further; everyone else returns here with
        // no restriction.
        if (scope.HasFullAccess || !scope.IsTeacher)
            return;
        // A teacher with no StaffId is rejected the same way as a teacher whose load does not
        // include the exam.
        if (scope.StaffId is not int stId || !await _examService.IsExamInTeacherLoadAsync(stId, examId))
            throw new UnauthorizedAccessException("شما اجازه ثبت نمره این امتحان را ندارید.");
    }

    /// <summary>مدرس: شعبه‌های مورد تدریس برای این امتحان؛ در غیر این صورت null (همه شعبه‌های امتحان).</summary>
    private async Task<IReadOnlyList<int>?> TeacherSectionsAsync(int examId)
    {
        var scope = await _scope.GetScopeAsync(Uid);
        if (scope.HasFullAccess || !scope.IsTeacher)
            return null;
        // A teacher with no StaffId gets an empty list, which the next check turns into an
        // exception. So this method returns either null, meaning all sections, or a non-empty
        // list, never an empty one.
        var secs = scope.StaffId is { } sid ? await _examService.GetTeacherExamSectionsAsync(sid, examId) : Array.Empty<int>();
        if (secs.Count == 0)
            throw new UnauthorizedAccessException("شما اجازه ثبت نمره این امتحان را ندارید.");
        return secs;
    }

    [HttpGet("terms")]
    public async Task<IActionResult> GetTerms([FromQuery] int yearId)
    {
        await _permissions.EnsureAnyAsync(Uid, PermissionService.ColSee, TermsForm, ExamsForm, GradesForm);
        var terms = await _examService.GetExamTermsAsync(yearId);
        return Ok(terms);
    }

    [HttpPost("terms")]
    public async Task<IActionResult> CreateTerm([FromBody] SaveExamTermRequest req)
    {
        await _permissions.EnsureAsync(Uid, TermsForm, PermissionService.ColSave);
        var created = await _examService.CreateExamTermAsync(req, Uid);
        return Ok(created);
    }

    [HttpGet]
    public async Task<IActionResult> SearchExams([FromQuery] int? termId, [FromQuery] int? yearId, [FromQuery] int? classId, [FromQuery] int? subjectId, [FromQuery] int page = 1, [FromQuery] int pageSize = 30)
    {
        await _permissions.EnsureAnyAsync(Uid, PermissionService.ColSee, ExamsForm, GradesForm);
        var scope = await _scope.GetScopeAsync(Uid);
        // مدرس فقط امتحان‌های شعبهٔ تدریس خودش را می‌بیند؛ مدیر سایت همه را.
        int? restrictStaffId = scope.HasFullAccess || !scope.IsTeacher ? null : (scope.StaffId ?? -1);
        // A teacher with no StaffId gets -1 instead of null. The search is therefore still called
        // with a staff restriction, rather than the unrestricted null used for full-access and
        // non-teacher users.
        var (items, total) = await _examService.SearchExamsAsync(termId, yearId, classId, subjectId, page, pageSize, restrictStaffId);
        return Ok(new { items, total, page, pageSize });
    }

    [HttpPost]
    public async Task<IActionResult> CreateExam([FromBody] SaveExamRequest req)
    {
        await _permissions.EnsureAsync(Uid, ExamsForm, PermissionService.ColSave);
        var created = await _examService.CreateExamAsync(req, Uid);
        return Ok(created);
    }

    [HttpPut("{examId:int}/kind")]
    public async Task<IActionResult> ChangeKind(int examId, [FromBody] ChangeExamKindRequest req)
    {
        await _permissions.EnsureAsync(Uid, ExamsForm, PermissionService.ColEdit);
        // A missing body passes a null kind to the service instead of failing here.
        var updated = await _examService.ChangeExamKindAsync(examId, req?.ExamKind, Uid);
        return Ok(updated);
    }

    [HttpDelete("{examId:int}")]
    public async Task<IActionResult> DeleteExam(int examId)
    {
        await _permissions.EnsureAsync(Uid, ExamsForm, PermissionService.ColDel);
        await _examService.DeleteExamAsync(examId);
        return Ok(new { success = true });
    }

    [HttpGet("{examId:int}/grades")]
    public async Task<IActionResult> GetGrades(int examId)
    {
        await _permissions.EnsureAsync(Uid, GradesForm, PermissionService.ColSee);
        await EnsureExamInScopeAsync(examId);
        // This runs after the scope check, which has already rejected teachers outside the exam. A
        // null here lets the service return grades for every section.
        var sec = await TeacherSectionsAsync(examId);
        var grades = await _examService.GetExamGradesAsync(examId, sec);
        return Ok(grades);
    }

    [HttpPost("{examId:int}/grades")]
    public async Task<IActionResult> SaveGrades(int examId, [FromBody] SaveGradesRequest req)
    {
        await _permissions.EnsureAsync(Uid, GradesForm, PermissionService.ColEdit);
        await EnsureExamInScopeAsync(examId);
        var sec = await TeacherSectionsAsync(examId);
        // A request with a null Grades list saves an empty set instead of passing null on.
        var res = await _examService.SaveExamGradesAsync(examId, req.Grades ?? Array.Empty<SaveExamGradeRequest>(), Uid, sec);
        return Ok(res);
    }

    [HttpPost("{examId:int}/lock")]
    public async Task<IActionResult> LockExam(int examId, [FromBody] LockExamRequest req)
    {
        await _permissions.EnsureAsync(Uid, ExamsForm, PermissionService.ColLock);
        var updated = await _examService.LockExamAsync(examId, req.Lock, Uid);
        // اعلان خودکار «انتشار نتایج امتحان» فقط وقتی امتحان قفل (منتشر) می‌شود؛
        // ارسال ناهمگام و پس از پاسخ؛ نتیجهٔ شکست اعلان عملیات قفل را تغییر نمی‌دهد.
        if (req.Lock)
        {
            // Uid reads HttpContext, so the user id is captured during the request, before the
            // background task starts.
            var actor = Uid;
            _ = Task.Run(async () => { try { await _notifications.TriggerExamPublishedAsync(examId, actor); } catch { } });
        }
        return Ok(updated);
    }

    /// <summary>
    /// This is resolved from HttpContext on each access, so every use calls PermissionService
    /// again.
    /// </summary>
    private int Uid => _permissions.GetUserId(HttpContext);
}

public sealed record SaveGradesRequest(IReadOnlyList<SaveExamGradeRequest> Grades);
public sealed record LockExamRequest(bool Lock);
