/*
 * Serves each student's document archive: its status, the per-student folder, listing, upload and
 * download of files, and a per-student switch that turns archiving off. Every student action first
 * checks form rights on the students form, sometimes also accepting receipts rights, and then asks
 * UserScopeService whether the caller may reach that student before StudentArchiveService touches
 * anything. Where one of two rights is enough, both are tested with HasPermissionAsync, and if
 * neither holds the decision goes to EnsureAsync for a single named right.
 */
using TeldaLio.Web.Controllers.Settings;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/student-archive")]
[RequireFeature("Students")]
public sealed class StudentArchiveController : ControllerBase
{
    private readonly StudentArchiveService _archive;
    private readonly PermissionService _permissions;
    private readonly UserScopeService _userScope;
    private const string StudentsForm = "FrmStudents"; // students profile/details form
    private const string ReceiptsForm = "FrmReceipts";

    public StudentArchiveController(StudentArchiveService archive, PermissionService permissions, UserScopeService userScope)
    {
        _archive = archive;
        _permissions = permissions;
        _userScope = userScope;
    }

    /// <summary>
    /// Reads the user id from the current HttpContext on each call, so actions that call it twice
    /// resolve it twice.
    /// </summary>
    private int Uid() => _permissions.GetUserId(HttpContext);

    [HttpGet("status")]
    public async Task<IActionResult> Status()
    {
        int uid = Uid();
        if (!await _permissions.HasPermissionAsync(uid, StudentsForm, "CanView")
            && !await _permissions.HasPermissionAsync(uid, ReceiptsForm, "CanView"))
        {
            // Reached only when the caller lacks both view rights, so the result comes from
            // EnsureAsync for the students view right.
            await _permissions.EnsureAsync(uid, StudentsForm, "CanView");
        }
        return Ok(await _archive.GetStatusAsync());
    }

    [HttpPost("students/{id:int}/folder")]
    public async Task<IActionResult> EnsureFolder(int id)
    {
        int uid = Uid();
        if (!await _permissions.HasPermissionAsync(uid, StudentsForm, "CanEdit")
            && !await _permissions.HasPermissionAsync(uid, StudentsForm, "CanAdd"))
        {
            await _permissions.EnsureAsync(uid, StudentsForm, "CanEdit");
        }
        if (!await _userScope.CanAccessStudentAsync(uid, id))
        {
            return Forbid();
        }
        ArchiveFolderResult result = await _archive.EnsureFolderAsync(id);
        // Only the "Error" status becomes a 400 that carries both message and status; every other
        // status is returned with 200.
        if (result.Status == "Error")
        {
            return BadRequest(new { message = result.Message, status = result.Status });
        }

        return Ok(result);
    }

    [HttpGet("students/{id:int}/folder")]
    public async Task<IActionResult> FolderInfo(int id)
    {
        int uid = Uid();
        if (!await _permissions.HasPermissionAsync(uid, StudentsForm, "CanView")
            && !await _permissions.HasPermissionAsync(uid, ReceiptsForm, "CanView"))
        {
            await _permissions.EnsureAsync(uid, StudentsForm, "CanView");
        }
        if (!await _userScope.CanAccessStudentAsync(uid, id))
        {
            return Forbid();
        }
        StudentArchiveFolderInfo info = await _archive.GetStudentFolderInfoAsync(id);
        return Ok(info);
    }

    [HttpPost("students/{id:int}/open-folder")]
    public async Task<IActionResult> OpenFolder(int id)
    {
        await _permissions.EnsureAsync(Uid(), StudentsForm, "CanView");
        if (!await _userScope.CanAccessStudentAsync(Uid(), id))
        {
            return Forbid();
        }
        // Folders are opened only when the request comes from the server machine, since the launch
        // happens on that machine; any other caller gets a 403 with an Arabic message.
        if (!SetupController.IsServerMachine(HttpContext))
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "فتح مجلدات الأرشيف لا يدار من جلسة ويندوز." });
        }

        // The folder is created if needed before it is opened; "Error" or "Disabled" stops here
        // with the service's message.
        ArchiveFolderResult ensured = await _archive.EnsureFolderAsync(id);
        if (ensured.Status == "Error" || ensured.Status == "Disabled")
        {
            return BadRequest(new { message = ensured.Message });
        }

        StudentArchiveFolderInfo info = await _archive.GetStudentFolderInfoAsync(id);
        // Guards against a blank path or a folder missing on disk before anything is launched.
        if (string.IsNullOrWhiteSpace(info.FullPath) || !Directory.Exists(info.FullPath))
        {
            return BadRequest(new { message = "مجلد الطالب غير موجود في الأرشيف." });
        }

        if (Services.Common.UserSessionLauncher.OpenFolder(
            info.FullPath, out string? error))
        {
            return Ok(new { message = "تم فتح المجلد على جهاز الخادم.", info.FullPath });
        }

        return BadRequest(new { message = "تعذر فتح المجلد: " + error, info.FullPath });
    }

    [HttpGet("students/{id:int}/documents")]
    public async Task<IActionResult> List(int id)
    {
        await _permissions.EnsureAsync(Uid(), StudentsForm, "CanView");
        if (!await _userScope.CanAccessStudentAsync(Uid(), id))
        {
            return Forbid();
        }
        return Ok(await _archive.ListAsync(id));
    }

    /// <summary>
    /// The request body is capped at 40,000,000 bytes, about 38 MiB.
    /// </summary>
    [HttpPost("students/{id:int}/documents")]
    [RequestSizeLimit(40_000_000)]
    public async Task<IActionResult> Upload(int id, IFormFile file,
        [FromQuery] string category = "مستندات عامة",
        [FromQuery] string kind = "document",
        [FromQuery] string? sourceDocType = null,
        [FromQuery] long? sourceDocId = null,
        [FromQuery] string? fileName = null,
        [FromQuery] string? notes = null)
    {
        int uid = Uid();
        string ar = StudentArchiveService.GetArabicCategory(category);
        // Entries 0 and 5 of ArabicSubFolders, or a raw "ID" or "IDCard" category in any letter
        // case, take the ID card rule.
        if (ar == StudentArchiveService.ArabicSubFolders[0]
            || ar == StudentArchiveService.ArabicSubFolders[5]
            || string.Equals(category, "ID", StringComparison.OrdinalIgnoreCase)
            || string.Equals(category, "IDCard", StringComparison.OrdinalIgnoreCase))
        {
            // Allow ID card uploads when the user has students edit/add rights OR receipts edit/add rights.
            bool canIdCard = await _permissions.HasPermissionAsync(uid, ReceiptsForm, "CanAdd")
                || await _permissions.HasPermissionAsync(uid, ReceiptsForm, "CanEdit")
                || await _permissions.HasPermissionAsync(uid, StudentsForm, "CanEdit")
                || await _permissions.HasPermissionAsync(uid, StudentsForm, "CanAdd");
            if (!canIdCard)
            {
                // Reached only when all four rights are missing, so the result comes from
                // EnsureAsync for the receipts add right.
                await _permissions.EnsureAsync(uid, ReceiptsForm, "CanAdd");
            }
        }
        else
        {
            // Every other category needs the students edit or add right.
            bool canStudent = await _permissions.HasPermissionAsync(uid, StudentsForm, "CanEdit")
                || await _permissions.HasPermissionAsync(uid, StudentsForm, "CanAdd");
            if (!canStudent)
            {
                await _permissions.EnsureAsync(uid, StudentsForm, "CanEdit");
            }
        }
        // The scope check runs after the rights checks and before the file itself is looked at, so
        // a caller outside the student's scope gets 403 even for an empty upload.
        if (!await _userScope.CanAccessStudentAsync(uid, id))
        {
            return Forbid();
        }
        if (file is null || file.Length == 0)
        {
            return BadRequest(new { message = "لم يتم اختيار ملف." });
        }

        // The upload stream is disposed when the action returns, after SaveDocumentAsync has
        // finished with it.
        await using var stream = file.OpenReadStream();
        // A non-blank fileName query value replaces the uploaded file's own name, and the raw
        // category string is passed on, not its Arabic mapping.
        var item = await _archive.SaveDocumentAsync(id, category, kind,
            string.IsNullOrWhiteSpace(fileName) ? file.FileName : fileName,
            stream, sourceDocType, sourceDocId, Uid(), notes);
        return Ok(item);
    }

    [HttpGet("students/{id:int}/latest")]
    public async Task<IActionResult> Latest(int id)
    {
        await _permissions.EnsureAsync(Uid(), StudentsForm, "CanView");
        if (!await _userScope.CanAccessStudentAsync(Uid(), id))
        {
            return Forbid();
        }
        // Takes the first entry in the order ListAsync returns, and the value is null when the
        // student has no documents.
        var item = (await _archive.ListAsync(id)).FirstOrDefault();
        return Ok(item);
    }

    /// <summary>
    /// A null Disabled, or no body at all, means flip the current setting.
    /// </summary>
    public sealed record ToggleStudentArchiveRequest(bool? Disabled);

    [HttpPost("students/{id:int}/toggle-archive")]
    public async Task<IActionResult> ToggleStudentArchive(int id, [FromBody] ToggleStudentArchiveRequest? request)
    {
        await _permissions.EnsureAsync(Uid(), StudentsForm, "CanEdit");
        if (!await _userScope.CanAccessStudentAsync(Uid(), id))
        {
            return Forbid();
        }

        bool currentlyDisabled = await _archive.IsStudentArchiveDisabledAsync(id);
        // For example, a student whose archive is off and a request with no Disabled value gives
        // false, which turns it back on; Disabled = true keeps it off whatever the current state.
        bool targetDisabled = request?.Disabled ?? !currentlyDisabled;
        await _archive.SetStudentArchiveDisabledAsync(id, targetDisabled);

        return Ok(new
        {
            disabled = targetDisabled,
            message = targetDisabled ? "تم تعطيل الأرشيف للطالب." : "تم تفعيل الأرشيف للطالب."
        });
    }

    [HttpGet("documents/{fileId:int}")]
    public async Task<IActionResult> Download(int fileId, [FromQuery] bool download = false)
    {
        await _permissions.EnsureAsync(Uid(), StudentsForm, "CanView");
        // The file id is resolved first because the owning student, needed for the scope check, is
        // only known from the stored record.
        var resolved = await _archive.ResolveAsync(fileId);
        if (resolved is null)
        {
            return NotFound(new { message = "الملف غير موجود." });
        }
        if (!await _userScope.CanAccessStudentAsync(Uid(), resolved.Value.StudentId))
        {
            return Forbid();
        }
        // nosniff makes browsers keep the stored content type instead of guessing one from the
        // bytes.
        Response.Headers["X-Content-Type-Options"] = "nosniff";
        if (download)
        {
            // Passing a download name makes PhysicalFile send an attachment Content-Disposition,
            // so the browser saves the file.
            return PhysicalFile(resolved.Value.FullPath, resolved.Value.ContentType, resolved.Value.Name);
        }

        // For inline viewing the header is set by hand, with the name percent-encoded as UTF-8 in
        // the filename* form so Arabic names survive.
        Response.Headers["Content-Disposition"] = "inline; filename*=UTF-8''" + Uri.EscapeDataString(resolved.Value.Name);
        return PhysicalFile(resolved.Value.FullPath, resolved.Value.ContentType);
    }
}
