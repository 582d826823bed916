/*
 * Serves kindergarten data: the skill catalog, each student's skill assessments and progress,
 * daily class activities, each student's daily notes and daily reports. Every action first checks
 * the user's permission on the "Kindergarten" form for that operation (View, Post, Add or Delete)
 * through PermissionService. Where a student or a section is involved, the action then checks the
 * user's data scope through UserScopeService before calling KindergartenService. Date strings from
 * the query or route are parsed with the invariant culture, and every failed check or parse is
 * reported by throwing an exception rather than by returning an error result.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.School;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/kindergarten")]
[RequireFeature("KindergartenModule")]
public sealed partial class KindergartenController : ControllerBase
{
    private readonly KindergartenService _svc;
    private readonly PermissionService _permissions;
    private readonly UserScopeService _scope;

    /// <summary>
    /// Form name that each action pairs with its operation name in the permission check.
    /// </summary>
    private const string Form = "Kindergarten";

    public KindergartenController(KindergartenService svc, PermissionService permissions, UserScopeService scope)
    {
        _svc = svc;
        _permissions = permissions;
        _scope = scope;
    }

    /// <summary>
    /// Reads the current user id from the HTTP context on every call, so the id recorded by the
    /// service comes from the same request that passed the checks.
    /// </summary>
    private int Uid() => _permissions.GetUserId(HttpContext);

    /// <summary>Ensures the signed-in user can access the student (data scope).</summary>
    private async Task EnsureStudentAsync(int studentId)
    {
        var uid = Uid();
        if (!await _scope.CanAccessStudentAsync(uid, studentId))
            throw new UnauthorizedAccessException("غير مصرّح الوصول إلى هذا التلميذ.");
    }

    /// <summary>Ensures the signed-in user can access the section, or every section of the class
    /// when only a class is given; a user limited to sections must name one of them.</summary>
    private async Task EnsureSectionAsync(int? sectionId, int? classId)
    {
        var uid = Uid();
        // A null allowed-sections result means the user is not limited to particular sections, so
        // no further section check runs.
        if (await _scope.GetAllowedSectionsOrNullAsync(uid) is null) return;
        // A section id takes precedence over a class id. For example, sectionId 5 with classId 2
        // checks only section 5, while classId 2 alone checks every section the service returns
        // for class 2. With neither id given, the list is empty.
        IReadOnlyList<int> ids = sectionId is not null ? [sectionId.Value]
            : classId is not null ? await _svc.GetClassSectionIdsAsync(classId.Value) : [];
        // For a user limited to sections, an empty list is refused; this covers a request with no
        // ids and a class that has no sections.
        if (ids.Count == 0)
            throw new UnauthorizedAccessException("غير مصرّح الوصول إلى هذه الشعبة.");
        foreach (var id in ids)
            if (!await _scope.CanAccessSectionAsync(uid, id))
                throw new UnauthorizedAccessException("غير مصرّح الوصول إلى هذه الشعبة.");
    }

    private static DateOnly ParseDate(string s)
    {
        // The invariant culture keeps parsing independent of the server's locale, and a string
        // that does not parse throws instead of yielding a default date.
        if (!DateOnly.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, out var d))
            throw new InvalidOperationException("تاريخ غير صالح.");
        return d;
    }

    [HttpGet("skill-categories")]
    public async Task<IActionResult> GetCategories()
    {
        await _permissions.EnsureAsync(Uid(), Form, "View");
        return Ok(await _svc.GetSkillCategoriesAsync());
    }

    [HttpGet("skills")]
    public async Task<IActionResult> GetSkills([FromQuery] int? categoryId)
    {
        await _permissions.EnsureAsync(Uid(), Form, "View");
        return Ok(await _svc.GetSkillsAsync(categoryId));
    }

    [HttpGet("student/{id:int}/skills")]
    public async Task<IActionResult> GetStudentSkills(int id, [FromQuery] string? date)
    {
        await _permissions.EnsureAsync(Uid(), Form, "View");
        await EnsureStudentAsync(id);
        // A missing or blank date passes null to the service, but any non-blank value must parse.
        var d = string.IsNullOrWhiteSpace(date) ? null : (DateOnly?)ParseDate(date);
        return Ok(await _svc.GetStudentSkillsAsync(id, d));
    }

    [HttpPost("student/{id:int}/skills")]
    public async Task<IActionResult> SaveSkill(int id, [FromBody] SaveSkillRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, "Post");
        await EnsureStudentAsync(id);
        await _svc.SaveSkillAssessmentAsync(id, req, Uid());
        return Ok(new { message = "تم حفظ التقييم." });
    }

    [HttpPost("student/{id:int}/skills/bulk")]
    public async Task<IActionResult> BulkSaveSkills(int id, [FromBody] List<SaveSkillRequest> skills)
    {
        await _permissions.EnsureAsync(Uid(), Form, "Post");
        await EnsureStudentAsync(id);
        await _svc.BulkSaveSkillsAsync(id, skills, Uid());
        return Ok(new { message = $"تم حفظ {skills.Count} تقييم." });
    }

    [HttpGet("student/{id:int}/skill-progress")]
    public async Task<IActionResult> SkillProgress(int id, [FromQuery] int? skillId)
    {
        await _permissions.EnsureAsync(Uid(), Form, "View");
        await EnsureStudentAsync(id);
        return Ok(await _svc.GetSkillProgressAsync(id, skillId));
    }

    [HttpGet("activities")]
    public async Task<IActionResult> GetActivities([FromQuery] int yearId, [FromQuery] string date, [FromQuery] int? classId, [FromQuery] int? sectionId)
    {
        await _permissions.EnsureAsync(Uid(), Form, "View");
        // Order is permission, then scope, then date parsing, so an out-of-scope request is
        // refused before its date is examined.
        await EnsureSectionAsync(sectionId, classId);
        var d = ParseDate(date);
        return Ok(await _svc.GetActivitiesAsync(yearId, d, classId, sectionId));
    }

    [HttpPost("activities")]
    public async Task<IActionResult> SaveActivity([FromBody] DailyActivity act)
    {
        await _permissions.EnsureAsync(Uid(), Form, "Add");
        // The scope check uses the section and class ids taken from the request body, and runs
        // before anything is saved.
        await EnsureSectionAsync(act.SectionID, act.ClassID);
        var id = await _svc.SaveActivityAsync(act, Uid());
        return Ok(new { id, message = "تم حفظ النشاط." });
    }

    [HttpDelete("activities/{id:int}")]
    public async Task<IActionResult> DeleteActivity(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, "Delete");
        await _svc.DeleteActivityAsync(id);
        return Ok(new { message = "تم حذف النشاط." });
    }

    [HttpGet("student/{id:int}/note")]
    public async Task<IActionResult> GetNote(int id, [FromQuery] string date)
    {
        await _permissions.EnsureAsync(Uid(), Form, "View");
        await EnsureStudentAsync(id);
        var d = ParseDate(date);
        var n = await _svc.GetStudentNoteAsync(id, d);
        return Ok(n);
    }

    [HttpPost("student/note")]
    public async Task<IActionResult> SaveNote([FromBody] SaveDailyNoteRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, "Post");
        // The student to check comes from the request body, because this route carries no student
        // id.
        await EnsureStudentAsync(req.StudentID);
        var id = await _svc.SaveStudentNoteAsync(req, Uid());
        return Ok(new { id, message = "تم حفظ الملاحظة." });
    }

    [HttpPost("student/{id:int}/note/{date}/send")]
    public async Task<IActionResult> MarkSent(int id, string date)
    {
        await _permissions.EnsureAsync(Uid(), Form, "Post");
        await EnsureStudentAsync(id);
        // The date arrives as a route segment and is parsed with the same rules as the query
        // dates.
        var d = ParseDate(date);
        await _svc.MarkSentToParentAsync(id, d);
        return Ok(new { message = "تم الإرسال للولي." });
    }

    [HttpGet("daily-report")]
    public async Task<IActionResult> GetDailyReport([FromQuery] int yearId, [FromQuery] string date, [FromQuery] int? classId, [FromQuery] int? sectionId)
    {
        await _permissions.EnsureAsync(Uid(), Form, "View");
        await EnsureSectionAsync(sectionId, classId);
        var d = ParseDate(date);
        var r = await _svc.GetDailyReportsAsync(yearId, d, classId, sectionId);
        return Ok(r);
    }
}
