/*
 * Serves student and class transcripts plus per-year transcript settings under the
 * School.Transcripts form. Reading transcripts and settings requires View, and saving settings
 * requires Edit. The two transcript endpoints also pass the caller through UserScopeService, so a
 * user limited to certain students or sections only gets data inside that scope. The caller's id
 * comes from a claim read by the local Uid helper, not from PermissionService.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/school/transcripts")]
[RequireFeature("Exams")]
public sealed class TranscriptController : ControllerBase
{
    private readonly TranscriptService _transcripts;
    private readonly PermissionService _permissions;
    private readonly UserScopeService _scope;

    private const string Form = "School.Transcripts";

    public TranscriptController(TranscriptService transcripts, PermissionService permissions, UserScopeService scope)
    {
        _transcripts = transcripts;
        _permissions = permissions;
        _scope = scope;
    }

    [HttpGet("{studentId:int}")]
    public async Task<IActionResult> GetStudent(
        int studentId, [FromQuery] int yearId, [FromQuery] int? termId, [FromQuery] int? maxRound)
    {
        await _permissions.EnsureAsync(Uid(), Form, Ru.View);
        // Beyond the form right, the student must fall inside the caller's scope; otherwise an
        // UnauthorizedAccessException is thrown rather than a 404.
        if (!await _scope.CanAccessStudentAsync(Uid(), studentId))
            throw new UnauthorizedAccessException(FixedLiterals.NotAllowedStudent);

        var transcript = await _transcripts.GetStudentTranscriptAsync(studentId, yearId, termId,
            maxRound is > 0 ? maxRound : null);
        if (transcript == null)
            return NotFound(new { message = FixedLiterals.StudentNotFoundTranscript });

        return Ok(transcript);
    }

    [HttpGet("class")]
    public async Task<IActionResult> GetClass(
        [FromQuery] int? classId, [FromQuery] int? sectionId, [FromQuery] int yearId,
        [FromQuery] int? termId, [FromQuery] int? gradeId)
    {
        await _permissions.EnsureAsync(Uid(), Form, Ru.View);

        // نطاق المعلم (إن وُجد) كي لا يُرى كشف فصل خارج نطاقه — المدرسة الكاملة بلا قيود
        if (!classId.HasValue && !sectionId.HasValue && !gradeId.HasValue)
            return BadRequest(new { message = FixedLiterals.ChooseClassOrSection });
        // With a section given, access to that exact section is checked. Without one, a non-null
        // allowed-section list marks a scoped user, who is refused even with a classId or gradeId.
        // A null list means no restriction, so classId 5 alone succeeds only for an unscoped user.
        if (sectionId.HasValue)
        {
            if (!await _scope.CanAccessSectionAsync(Uid(), sectionId.Value))
                throw new UnauthorizedAccessException(FixedLiterals.NotAllowedTeacherSection);
        }
        else if (await _scope.GetAllowedSectionsOrNullAsync(Uid()) != null)
        {
            throw new UnauthorizedAccessException(FixedLiterals.ChooseClassOrSectionTeacher);
        }

        var transcript = await _transcripts.GetClassTranscriptAsync(classId, sectionId, yearId, termId, gradeId);
        if (transcript == null)
            return NotFound(new { message = FixedLiterals.ClassNotFoundTranscript });

        return Ok(transcript);
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        var set = await _permissions.GetPermissionsAsync(Uid(), Form);
        return Ok(set);
    }

    [HttpGet("settings")]
    public async Task<IActionResult> GetSettings([FromQuery] int yearId)
    {
        await _permissions.EnsureAsync(Uid(), Form, Ru.View);
        var item = await _transcripts.GetSettingAsync(yearId);
        return Ok(item);
    }

    [HttpPost("settings")]
    public async Task<IActionResult> SaveSettings([FromBody] SaveTranscriptSettingRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, Ru.Edit);
        var item = await _transcripts.SaveSettingAsync(req, Uid());
        return Ok(item);
    }

    private int Uid()
    {
        // Returns 0 when the claim is missing or not an integer, so the permission and scope
        // checks then run for user id 0 instead of failing here.
        return int.TryParse(User.FindFirst(FixedLiterals.ClaimUserId)?.Value, out var id) ? id : 0;
    }
}
