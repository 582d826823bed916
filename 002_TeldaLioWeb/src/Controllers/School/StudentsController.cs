/*
 * Handles the student records API: photo and document uploads, serving stored files, student card
 * data, a status report, paged search, lookup lists, profile create and update, archive, restore,
 * hard delete, transfer and the movement log. Most actions follow the same order: a permission
 * check on the FrmStudents form through EnsureAsync or PermissionService, then a per-student scope
 * check through DeniedByScopeAsync, then input validation, and only then a call into
 * StudentService or StudentFileStore. The lookup and permission-listing actions call their
 * services directly, without these checks. The controller keeps no state between requests; the
 * current user id is read from HttpContext each time it is needed.
 */
using TeldaLio.Web.Models;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.School.Students;
using TeldaLio.Web.Resources;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

/// <summary>
/// The [controller] token makes the base path api/Students, which is the same prefix CreateStudent
/// writes into its Created location.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[RequireFeature("Students")]
public sealed class StudentsController : ControllerBase
{
    /// <summary>
    /// These services come from dependency injection and are assigned once in the constructor; they
    /// are the only state the controller holds.
    /// </summary>
    private readonly StudentService     _students;
    private readonly PermissionService  _permissions;
    private readonly UserScopeService   _userScope;
    private readonly StudentFileStore   _files;

    // ── FrmStudents permission form-name ──────────────────────
    const string FormName = "FrmStudents";

    public StudentsController(
        StudentService studentService,
        PermissionService permissions,
        UserScopeService userScope,
        StudentFileStore files)
    {
        _students = studentService; _permissions = permissions;
        _userScope = userScope; _files = files;
    }

    /// <summary>
    /// Either Add or Edit on the form is enough to upload a photo. A permission failure returns a
    /// 403 with a message body, while a scope failure returns a plain Forbid.
    /// </summary>
    [HttpPost("{id:int}/photo")]
    public async Task<IActionResult> UploadPhoto(int id, [FromForm] IFormFile photo)
    {
        var uid = CurrentUserId();
        if (!await _permissions.HasPermissionAsync(uid, FormName, ActionKeys.Add) &&
            !await _permissions.HasPermissionAsync(uid, FormName, ActionKeys.Edit))
            return StatusCode(StatusCodes.Status403Forbidden, new { message = Strings.Students.PermDenied });
        if (await DeniedByScopeAsync(id)) return Forbid();
        if (photo is null || photo.Length == 0) return BadRequest(new { message = Strings.Students.ErrPhotoRequired });
        // The file is stored first, and the path the store returns is then written onto the
        // student record, so the update runs only after SaveAsync has completed.
        var photoPath = await _files.SaveAsync(StudentFileStore.Kind.Photo, id, photo);
        await _students.UpdateStudentPhotoPathAsync(id, photoPath);
        return Ok(new { photoPath, message = Strings.Students.MsgPhotoUploaded });
    }

    /// <summary>
    /// The student id is optional here, so an attachment can be uploaded without being linked to
    /// any student.
    /// </summary>
    [HttpPost("upload-attachment")]
    public async Task<IActionResult> UploadAttachment(
        IFormFile file, [FromQuery] string docType, [FromQuery] int? studentId)
    {
        var uid = CurrentUserId();
        if (!await _permissions.HasPermissionAsync(uid, FormName, ActionKeys.Add) &&
            !await _permissions.HasPermissionAsync(uid, FormName, ActionKeys.Edit))
            return StatusCode(StatusCodes.Status403Forbidden, new { message = Strings.Students.PermDenied });
        // The scope check runs only when a studentId is supplied; an unlinked upload is checked
        // only against the form permission above it.
        if (studentId is { } sid && await DeniedByScopeAsync(sid)) return Forbid();
        // ParseDocType returns null for a docType it does not recognise, and that request is
        // rejected with 400 before the file itself is examined.
        var kind = StudentFileStore.ParseDocType(docType);
        if (kind is null) return BadRequest(new { message = Strings.Students.ErrDocKindInvalid });
        if (file is null || file.Length == 0) return BadRequest(new { message = Strings.Students.ErrFileRequired });
        var path = await _files.SaveAsync(kind.Value, studentId, file);
        // The same stored path is returned under both path and filePath.
        return Ok(new { path, filePath = path, message = Strings.Students.MsgDocUploaded });
    }

    // Read of a stored document — file access checks the record that owns it
    // instead of a blanket login.
    [HttpGet("files/{name}")]
    public async Task<IActionResult> GetFile(string name)
    {
        // The form-level View check runs before the store is searched, so a caller without View is
        // refused even for a name that does not exist.
        await EnsureAsync(ActionKeys.View);
        var found = _files.Find(name);
        if (found is null) return NotFound(new { message = Strings.Students.ErrFileNotFound });
        // The lookup returns the disk path, the content type and an optional owning student id.
        var (filePath, contentType, ownerId) = found.Value;
        // A file with no owner id skips the per-student scope check, and View permission alone is
        // enough to read it.
        if (ownerId is { } sid && await DeniedByScopeAsync(sid)) return Forbid();
        Response.Headers[Strings.Students.FileHeaderName] = Strings.Students.FileHeaderValue;
        Response.Headers.CacheControl = Strings.Students.FileCacheControl;
        // PhysicalFile serves the file straight from the resolved disk path with the content type
        // the store returned.
        return PhysicalFile(filePath, contentType);
    }

    [HttpGet("card-permissions")]
    public async Task<IActionResult> GetCardPermissions()
    {
        // No EnsureAsync runs here, so any signed-in caller can read their own permission set for
        // the student card form.
        var set = await _permissions.GetPermissionsAsync(CurrentUserId(), ModuleForms.StudentCard);
        return Ok(set);
    }

    [HttpGet("card-identity")]
    public async Task<IActionResult> GetCardIdentity(
        [FromServices] TeldaLio.Web.Services.OfficialLetterService letters,
        [FromServices] TeldaLio.Web.Services.PrintSettingsService printSettings)
    {
        // The card data combines three sources: the school letterhead, the print settings resolved
        // for this user and the student card report, and the brand assets.
        await EnsureAsync(ActionKeys.View);
        var lh = await letters.GetLetterheadAsync();
        var cs = await printSettings.ResolveAsync(CurrentUserId(), ReportCatalog.StudentCard);
        var brand = await printSettings.GetBrandAsync();
        // directorSignatureUrl is null when the brand has no asset dictionary or the dictionary
        // lacks the director signature key.
        return Ok(new
        {
            schoolName   = lh.SchoolName,
            directorName = lh.DirectorName,
            logoUrl      = lh.LogoUrl,
            directorSignatureUrl = brand.Assets is not null
                                   && brand.Assets.TryGetValue(PrintBrand.AssetDirectorSignature, out var ds)
                                   ? ds : null,
            address      = lh.Address,
            phone        = lh.Phone,
            template     = cs.TemplateVariant,
            paper        = cs.PaperSize,
        });
    }

    [HttpGet("status-report")]
    public async Task<IActionResult> GetStatusReport(
        [FromServices] TeldaLio.Web.Services.School.StudentStatusReportService reports,
        [FromQuery] string? kind, [FromQuery] int yearId,
        [FromQuery] int? classId, [FromQuery] int? sectionId, [FromQuery] string? q)
    {
        await EnsureAsync(ActionKeys.View);
        // A null grant means the user has no section restriction. The same convention appears in
        // SearchStudents, where scoped is reported only when the grant is not null.
        var grant = await _userScope.GetAllowedSectionsOrNullAsync(CurrentUserId());
        // A missing kind falls back to the whole year by class. The section grant is passed through so that the
        // report service itself limits rows, because this action has no per-student check.
        var report = await reports.GetAsync(kind ?? "class_summary", yearId, classId, sectionId, q, grant);
        return Ok(report);
    }

    // ------------------------------------------------------------------
    // Permissions
    // ------------------------------------------------------------------
    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        // Returns the caller's rights on FrmStudents so the client can enable or disable its
        // actions; no View check is made first.
        var set = await _permissions.GetPermissionsAsync(CurrentUserId(), FormName);
        return Ok(set);
    }

    [HttpGet("numbering-policy")]
    public async Task<IActionResult> GetNumberingPolicy()
    {
        // The numbering policy is read-only and needs only View on the form.
        await EnsureAsync(ActionKeys.View);
        var policy = await _students.GetNumberingPolicyAsync();
        return Ok(policy);
    }

    // ------------------------------------------------------------------
    // Search
    // ------------------------------------------------------------------
    [HttpGet]
    public async Task<IActionResult> SearchStudents(
        [FromQuery] string?   q,
        [FromQuery] int?      yearId,
        [FromQuery] int?      gradeId,
        [FromQuery] int?      classId,
        [FromQuery] int?      sectionId,
        [FromQuery] string?   status,
        [FromQuery] DateTime? enrolledFrom,
        [FromQuery] DateTime? enrolledTo,
        [FromQuery] int page   = 1,
        [FromQuery] int pageSize = 30)
    {
        await EnsureAsync(ActionKeys.View);
        // A null list leaves the search unrestricted; otherwise it holds the section ids the
        // caller may see.
        var allowedSections = await _userScope.GetAllowedSectionsOrNullAsync(CurrentUserId());
        // When a section is requested that lies outside the grant, an empty page is returned
        // instead of an error. For example, with grant {3, 5} and sectionId 7, the response has no
        // items, total 0 and scoped true.
        if (allowedSections is not null && sectionId.HasValue && !allowedSections.Contains(sectionId.Value))
            return Ok(new { items = Array.Empty<object>(), total = 0,
                            page, pageSize, scoped = true });
        // The grant is also passed to the service, so a search without a sectionId is still
        // limited to the permitted sections.
        var (items, total) = await _students.SearchStudentsAsync(
            q, yearId, gradeId, classId, sectionId, status, enrolledFrom, enrolledTo, page, pageSize,
            allowedSections);
        var uid = CurrentUserId();
        // Balances are visible if the user has View on any one of Fees, Payments or IncomeReport;
        // the || chain stops at the first permission that is granted.
        var canFees = await _permissions.HasPermissionAsync(uid, ModuleForms.Fees,         ActionKeys.View)
                   || await _permissions.HasPermissionAsync(uid, ModuleForms.Payments,     ActionKeys.View)
                   || await _permissions.HasPermissionAsync(uid, ModuleForms.IncomeReport, ActionKeys.View);
        if (!canFees)
            items = items.Select(i => i with { Balance = 0m }).ToList();
        // balanceRedacted tells the client that the zero balances are masked rather than real
        // values.
        return Ok(new { items, total, page, pageSize, scoped = allowedSections is not null, balanceRedacted = !canFees });
    }

    // ------------------------------------------------------------------
    // Lookups
    // ------------------------------------------------------------------
    [HttpGet("lookups/years")]
    public async Task<IActionResult> GetYears()
    {
        // The lookup endpoints return active rows without any form-permission or scope check.
        var rows = await _students.GetActiveYearsAsync();
        return Ok(rows);
    }

    [HttpGet("lookups/classes")]
    public async Task<IActionResult> GetClasses()
    {
        var rows = await _students.GetActiveClassesAsync();
        return Ok(rows);
    }

    [HttpGet("lookups/grades")]
    public async Task<IActionResult> GetGrades()
    {
        var rows = await _students.GetActiveGradesAsync();
        return Ok(rows);
    }

    [HttpGet("lookups/sections")]
    public async Task<IActionResult> GetSections([FromQuery] int? classId)
    {
        // A null classId is passed through unchanged to the service.
        var rows = await _students.GetActiveSectionsAsync(classId);
        return Ok(rows);
    }

    // ------------------------------------------------------------------
    // Profile
    // ------------------------------------------------------------------
    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetStudent(int id)
    {
        await EnsureAsync(ActionKeys.View);
        // The scope check runs before the profile is loaded, so a caller outside the student's
        // scope gets 403 without the record being read.
        if (await DeniedByScopeAsync(id)) return Forbid();
        var student = await _students.GetStudentProfileAsync(id);
        return student is null ? NotFound(new { message = Strings.Students.StudentNotFound }) : Ok(student);
    }

    // ------------------------------------------------------------------
    // Create
    // ------------------------------------------------------------------
    [HttpPost]
    public async Task<IActionResult> CreateStudent([FromBody] CreateStudentRequest request)
    {
        // Creating a student needs Add on the form; the fee and payment options below each need
        // their own additional permission.
        await EnsureAsync(ActionKeys.Add);
        // Assigning a fee plan / arrangement in the same step is Fees-gated.
        if ((request.FeePlanID.HasValue || !string.IsNullOrWhiteSpace(request.FeeArrangement)) &&
            !await _permissions.HasPermissionAsync(CurrentUserId(), ModuleForms.Fees, ActionKeys.Add))
            return StatusCode(StatusCodes.Status403Forbidden, new { message = Strings.Students.PermDeniedFeePlan });
        // The comparison ignores case, so any casing of the ExtraParents value also needs
        // ExtraParentPayConfig Add. This comes on top of the Fees Add check above, which any
        // non-blank arrangement already triggers.
        var extraParents = string.Equals(request.FeeArrangement, StudentFeeArrangementValues.ExtraParents, StringComparison.OrdinalIgnoreCase);
        if (extraParents && !await _permissions.HasPermissionAsync(
                CurrentUserId(), ModuleForms.ExtraParentPayConfig, ActionKeys.Add))
            return StatusCode(StatusCodes.Status403Forbidden, new { message = Strings.Students.PermDeniedExtraParents });
        // The pattern is false for null, zero and negative amounts, so only a positive initial
        // payment needs Payments Add.
        if (request.InitialPaymentAmount is > 0 && !await _permissions.HasPermissionAsync(
                CurrentUserId(), ModuleForms.Payments, ActionKeys.Add))
            return StatusCode(StatusCodes.Status403Forbidden, new { message = Strings.Students.PermDeniedInitialPayment });
        var result = await _students.CreateStudentAsync(request, CurrentUserId());
        // The response is 201 with a location built from the new StudentID and the created result
        // as the body.
        return Created($"/api/Students/{result.StudentID}", result);
    }

    // ------------------------------------------------------------------
    // Update
    // ------------------------------------------------------------------
    [HttpPut("{id:int}")]
    public async Task<IActionResult> UpdateStudent(int id, [FromBody] UpdateStudentRequest request)
    {
        await EnsureAsync(ActionKeys.Edit);
        if (await DeniedByScopeAsync(id)) return Forbid();
        // The service returns null when no student has this id, which becomes a 404.
        var student = await _students.UpdateStudentAsync(id, request, CurrentUserId());
        return student is null ? NotFound(new { message = Strings.Students.StudentNotFound }) : Ok(student);
    }

    // ------------------------------------------------------------------
    // Delete preflight
    // ------------------------------------------------------------------
    [HttpGet("{id:int}/delete-info")]
    public async Task<IActionResult> GetDeleteInfo(int id)
    {
        // This preflight is gated on the same Delete permission and scope check as ArchiveStudent
        // and HardDeleteStudent, so it shows information only to users who could go on to delete.
        await EnsureAsync(ActionKeys.Delete);
        if (await DeniedByScopeAsync(id)) return Forbid();
        var info = await _students.GetStudentDeleteInfoAsync(id);
        return Ok(info);
    }

    // ------------------------------------------------------------------
    // Delete (archive)
    // ------------------------------------------------------------------
    [HttpDelete("{id:int}")]
    public async Task<IActionResult> ArchiveStudent(int id, [FromQuery] string? reason = null)
    {
        await EnsureAsync(ActionKeys.Delete);
        if (await DeniedByScopeAsync(id)) return Forbid();
        var uid = CurrentUserId();
        // The archive reason is optional and is passed on as null when the query omits it.
        var result = await _students.ArchiveStudentAsync(id, uid, reason);
        return Ok(result);
    }

    [HttpPost("{id:int}/restore")]
    public async Task<IActionResult> RestoreStudent(int id)
    {
        // Restoring is gated on Edit rather than Delete.
        await EnsureAsync(ActionKeys.Edit);
        if (await DeniedByScopeAsync(id)) return Forbid();
        var result = await _students.RestoreStudentAsync(id);
        return Ok(result);
    }

    [HttpDelete("{id:int}/hard")]
    public async Task<IActionResult> HardDeleteStudent(int id, [FromQuery] bool deleteAccount = false)
    {
        await EnsureAsync(ActionKeys.Delete);
        if (await DeniedByScopeAsync(id)) return Forbid();
        var uid = CurrentUserId();
        // deleteAccount defaults to false and is passed through unchanged, together with the
        // acting user id.
        var result = await _students.HardDeleteStudentAsync(id, deleteAccount, uid);
        return Ok(result);
    }

    // ------------------------------------------------------------------
    // Transfer
    // ------------------------------------------------------------------
    [HttpPut("{id:int}/transfer")]
    public async Task<IActionResult> TransferStudent(int id, [FromBody] TransferStudentRequest request)
    {
        await EnsureAsync(ActionKeys.Edit);
        // The transfer needs two scope checks: the caller must reach the student's current record
        // and also the target section.
        if (await DeniedByScopeAsync(id)) return Forbid();
        // A null target SectionID skips the second check.
        if (request.SectionID is { } targetSection && !await _userScope.CanAccessSectionAsync(CurrentUserId(), targetSection))
            return Forbid();
        var ok = await _students.TransferStudentAsync(
            id, request.ClassID, request.SectionID, CurrentUserId());
        // A false result from the service becomes a 404 with the transfer-not-found message.
        return ok ? Ok(new { message = Strings.Students.StudentTransferred }) : NotFound(new { message = Strings.Students.ErrTransferNotFound });
    }

    // ------------------------------------------------------------------
    // Movement / decision log
    // ------------------------------------------------------------------
    [HttpGet("{id:int}/movements")]
    public async Task<IActionResult> GetMovements(int id)
    {
        await EnsureAsync(ActionKeys.View);
        if (await DeniedByScopeAsync(id)) return Forbid();
        var rows = await _students.GetStudentMovementsAsync(id);
        return Ok(rows);
    }

    /// <summary>
    /// This inverts CanAccessStudentAsync so callers can write if (denied) return Forbid().
    /// Forbid() goes through the authentication scheme and carries no message body, unlike the 403
    /// responses for permission failures.
    /// </summary>
    private async Task<bool> DeniedByScopeAsync(int studentId) =>
        !await _userScope.CanAccessStudentAsync(CurrentUserId(), studentId);

    /// <summary>
    /// The id is resolved from HttpContext on every call, so actions that call this several times
    /// repeat the lookup.
    /// </summary>
    private int CurrentUserId()
        => _permissions.GetUserId(HttpContext);

    /// <summary>
    /// The check always uses FrmStudents. It returns a Task with no result and callers do not test
    /// any value, so a denial can only stop the action by throwing.
    /// </summary>
    private Task EnsureAsync(string col)
        => _permissions.EnsureAsync(CurrentUserId(), FormName, col);
}
