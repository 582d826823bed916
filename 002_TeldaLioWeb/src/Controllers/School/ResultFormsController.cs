/*
 * Serves report-card sheets, single-student and bulk views, and delivery records under
 * api/school/result-forms, behind the MoeForms feature. Each action first checks the
 * School.Transcripts form right: View for reading and Edit for saving a delivery. It then narrows
 * access through UserScopeService before calling ResultFormsService. A null allowed-section list
 * from the scope service means the user is unrestricted; otherwise sections or students are
 * checked one by one, and an UnauthorizedAccessException stops the request. A blank document type
 * falls back to DocumentTypes.Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.School;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

// فرم‌های نتیجه (کارنامه)
[ApiController]
[Route("api/school/result-forms")]
[RequireFeature("MoeForms")]
public sealed class ResultFormsController(ResultFormsService forms, PermissionService permissions, UserScopeService scope) : ControllerBase
{
    private const string Form = "School.Transcripts";

    /// <summary>
    /// Body of the bulk endpoint; YearId and Round pass through unchanged, and a blank DocumentType
    /// is replaced by the default.
    /// </summary>
    public sealed record BulkDocumentsRequest(int YearId, int Round, string DocumentType, int[] StudentIds);

    // محدودسازی دسترسی کاربر به کلاس‌ها و دانش‌آموزان مجاز
    private async Task EnsureSheetScopeAsync(int? sectionId)
    {
        var uid = permissions.GetUserId(HttpContext);
        // With a section given, only that section is checked. Without one, a user whose access is
        // limited to certain sections is refused outright, since their restriction can only be
        // applied per section. Unrestricted users pass.
        if (sectionId.HasValue)
        {
            if (!await scope.CanAccessSectionAsync(uid, sectionId.Value))
                throw new UnauthorizedAccessException("دسترسی به این کلاس مجاز نیست.");
        }
        else if (await scope.GetAllowedSectionsOrNullAsync(uid) is not null)
        {
            throw new UnauthorizedAccessException("محدودیت دسترسی شما فقط با کلاس قابل اعمال است.");
        }
    }

    private async Task EnsureStudentsScopeAsync(IEnumerable<int> studentIds)
    {
        var uid = permissions.GetUserId(HttpContext);
        // Unrestricted users skip the per-student checks. Otherwise Distinct avoids repeat lookups
        // for duplicate ids, and the first disallowed student aborts the whole request.
        if (await scope.GetAllowedSectionsOrNullAsync(uid) is null) return;
        foreach (var id in studentIds.Distinct())
            if (!await scope.CanAccessStudentAsync(uid, id))
                throw new UnauthorizedAccessException("دسترسی به یک یا چند دانش‌آموز مجاز نیست.");
    }

    // کارنامه یک کلاس/پایه همراه با مخاطبین دریافت‌کننده و وضعیت تحویل
    [HttpGet("sheet")]
    public async Task<IActionResult> Sheet([FromQuery] int yearId, [FromQuery] int? gradeId,
        [FromQuery] int? sectionId, [FromQuery] int round = 1, [FromQuery] string? documentType = null)
    {
        await permissions.EnsureAsync(permissions.GetUserId(HttpContext), Form, PermissionColumn.View);
        await EnsureSheetScopeAsync(sectionId);
        var dt = string.IsNullOrWhiteSpace(documentType) ? DocumentTypes.Result : documentType;
        var list = await forms.GetSheetsAsync(yearId, gradeId, sectionId, round, dt);
        // An empty list is reported as 404 with a message saying the current school is not set,
        // not as an empty result.
        return list.Count == 0 ? NotFound(new { message = "مدرسه جاری تنظیم نشده است." }) : Ok(new { sheets = list });
    }

    [HttpGet("student/{studentId:int}")]
    public async Task<IActionResult> Student(int studentId, [FromQuery] int yearId, [FromQuery] int round = 1, [FromQuery] string? documentType = null)
    {
        await permissions.EnsureAsync(permissions.GetUserId(HttpContext), Form, PermissionColumn.View);
        // A single id is wrapped in a collection expression so it goes through the same scope
        // check as bulk requests.
        await EnsureStudentsScopeAsync([studentId]);
        var dt = string.IsNullOrWhiteSpace(documentType) ? DocumentTypes.Result : documentType;
        var student = await forms.GetStudentAsync(studentId, yearId, dt, round);
        return student is null ? NotFound(new { message = "دانش‌آموز یافت نشد." }) : Ok(student);
    }

    // لیست گروهی کارنامه چند دانش‌آموز
    [HttpPost("bulk")]
    public async Task<IActionResult> Bulk([FromBody] BulkDocumentsRequest req)
    {
        await permissions.EnsureAsync(permissions.GetUserId(HttpContext), Form, PermissionColumn.View);
        // The property pattern rejects both a null and an empty StudentIds array with 400, before
        // any scope lookup.
        if (req.StudentIds is not { Length: > 0 })
            return BadRequest(new { message = "حداقل یک دانش‌آموز انتخاب کنید." });
        await EnsureStudentsScopeAsync(req.StudentIds);
        var dt = string.IsNullOrWhiteSpace(req.DocumentType) ? DocumentTypes.Result : req.DocumentType;
        var list = await forms.GetBulkAsync(req.StudentIds, req.YearId, dt, req.Round);
        return Ok(list);
    }

    // ثبت چاپ/گیرنده کارنامه
    [HttpPost("delivery")]
    public async Task<IActionResult> SaveDelivery([FromBody] SaveDeliveryRequest req)
    {
        var uid = permissions.GetUserId(HttpContext);
        // Saving a delivery needs Edit rather than View. The student on the request must be within
        // the user's scope before anything is written.
        await permissions.EnsureAsync(uid, Form, PermissionColumn.Edit);
        await EnsureStudentsScopeAsync([req.StudentID]);
        await forms.SaveDeliveryAsync(req, uid);
        return Ok(new { success = true });
    }
}
