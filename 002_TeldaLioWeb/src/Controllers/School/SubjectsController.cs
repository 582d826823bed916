/*
 * Exposes subject management for the Academics feature: paged search and CRUD on subjects, linking
 * subjects to grades, classes and sections, and two bulk setup operations. Every action first
 * checks one permission on the School.Subjects form. Reads need view, creating or linking needs
 * insert, edits need update and removals need delete. The work is then delegated to
 * SubjectService, and writing calls receive the current user ID. Most responses pass the service
 * result straight through, while the bulk endpoints build a summary message from the counts they
 * get back.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/school/subjects")]
[RequireFeature("Academics")]
public sealed class SubjectsController : ControllerBase
{
    private readonly SubjectService _subjects;
    private readonly PermissionService _permissions;

    private const string Form = "School.Subjects";

    public SubjectsController(SubjectService subjects, PermissionService permissions)
    {
        _subjects = subjects;
        _permissions = permissions;
    }

    // ------------------------------------------------------------------
    // قائمة المواد
    // ------------------------------------------------------------------

    [HttpGet]
    public async Task<IActionResult> Search(
        [FromQuery] string? q, [FromQuery] int? stageId,
        [FromQuery] int? gradeId, [FromQuery] bool? isActive,
        [FromQuery] int page = 1, [FromQuery] int pageSize = 30)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionCatalog.ViewAction);
        // page and pageSize reach the service as received, defaulting to 1 and 30. They are echoed
        // back with the total so the client can work out the page count.
        var (items, total) = await _subjects.SearchAsync(q, stageId, gradeId, isActive, page, pageSize);
        return Ok(new { items, total, page, pageSize });
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetById(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionCatalog.ViewAction);
        var item = await _subjects.GetByIdAsync(id);
        // A null result becomes a 404 with a message rather than an empty 200.
        return item != null ? Ok(item) : NotFound(new { message = "المادة غير موجودة." });
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] SaveSubjectRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionCatalog.InsertAction);
        var created = await _subjects.CreateAsync(req, Uid());
        // Returns 201 with a Location path built from the new SubjectID.
        return Created($"/api/school/subjects/{created.SubjectID}", created);
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> Update(int id, [FromBody] SaveSubjectRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionCatalog.UpdateAction);
        var updated = await _subjects.UpdateAsync(id, req, Uid());
        return Ok(updated);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionCatalog.DeleteAction);
        var ok = await _subjects.DeleteAsync(id);
        // The service result is returned in a 200 response whatever its value, so callers read the
        // body to learn the outcome.
        return Ok(ok);
    }

    // ------------------------------------------------------------------
    // ربط المواد بالصفوف
    // ------------------------------------------------------------------

    // القراءة: صلاحية العرض فقط.
    [HttpGet("class-assignments")]
    public async Task<IActionResult> GetClassAssignments(
        [FromQuery] int yearId, [FromQuery] int? gradeId,
        [FromQuery] int? classId, [FromQuery] int? sectionId)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionCatalog.ViewAction);
        var rows = await _subjects.GetClassSubjectsAsync(yearId, gradeId, classId, sectionId);
        return Ok(rows);
    }

    [HttpPost("class-assignments/bulk")]
    public async Task<IActionResult> AssignBulk([FromBody] BulkAssignRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionCatalog.InsertAction);
        // With ReplaceSectionPlan set, delete permission is required as well as insert; without
        // the flag only insert is checked.
        if (req.ReplaceSectionPlan)
            await _permissions.EnsureAsync(Uid(), Form, PermissionCatalog.DeleteAction);

        var (created, updated, replaced) = await _subjects.AssignBulkAsync(req, Uid());
        var msg = $"تم ربط {created} وتحديث {updated}";
        // The suffix is added only when replaced is positive; with created 3, updated 2 and
        // replaced 0, the message reports just the link and update counts.
        var suffix = replaced <= 0 ? string.Empty : $" وتنظيف خطة شعبة واحدة على {replaced} صفاً";
        return Ok(new { created, updated, replaced,
                        message = msg + suffix });
    }

    [HttpPost("class-assignments")]
    public async Task<IActionResult> Assign([FromBody] SaveClassSubjectRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionCatalog.InsertAction);
        var row = await _subjects.AssignAsync(req, Uid());
        return Ok(row);
    }

    [HttpDelete("class-assignments/{assignmentId:int}")]
    public async Task<IActionResult> RemoveAssignment(int assignmentId)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionCatalog.DeleteAction);
        var ok = await _subjects.RemoveAssignmentAsync(assignmentId);
        return Ok(ok);
    }

    [HttpGet("for-scope")]
    public async Task<IActionResult> GetForScope(
        [FromQuery] int yearId, [FromQuery] int? sectionId,
        [FromQuery] int? gradeId, [FromQuery] int? classId)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionCatalog.ViewAction);
        // Arguments go in the service's order (sectionId, classId, yearId) with gradeId named,
        // which differs from the query parameter order, so positional edits here need care.
        var subjects = await _subjects.GetScopedSubjectsAsync(sectionId, classId, yearId, gradeId: gradeId);
        return Ok(subjects);
    }

    [HttpPost("seed-iraqi-curriculum")]
    public async Task<IActionResult> SeedIraqiCurriculum([FromBody] SeedCurriculumRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionCatalog.InsertAction);
        // Seeding checks only insert permission, although the result counts subjects updated as
        // well as created.
        var result = await _subjects.SeedIraqiCurriculumAsync(req, Uid());
        return Ok(new
        {
            gradesSeeded = result.GradesSeeded,
            subjectsCreatedOrUpdated = result.SubjectsCreatedOrUpdated,
            studyPlansConfigured = result.StudyPlansConfigured,
            message = $"تمت تهيئة {result.GradesSeeded} صف، وتجهيز {result.StudyPlansConfigured} خطة صفية."
        });
    }

    [HttpPost("bulk-define")]
    public async Task<IActionResult> BulkDefineAndApply([FromBody] BulkDefineSubjectsRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionCatalog.InsertAction);
        // Like seeding, this bulk path checks only insert permission; the counts of study plans
        // and section assignments it updated go into the message.
        var result = await _subjects.BulkDefineAndApplySubjectsAsync(req, Uid());
        return Ok(new
        {
            gradesProcessed = result.GradesProcessed,
            subjectsCreatedOrUpdated = result.SubjectsCreatedOrUpdated,
            studyPlansUpdated = result.StudyPlansUpdated,
            sectionAssignmentsUpdated = result.SectionAssignmentsUpdated,
            message = $"تمت معالجة {result.GradesProcessed} صف، وضبط {result.StudyPlansUpdated} خطة صفية، وتحديث {result.SectionAssignmentsUpdated} شعبة."
        });
    }

    private int Uid() => _permissions.GetUserId(HttpContext);
}
