/*
 * Exposes staff management over HTTP under api/school/staff: search, create, update and delete of
 * staff records, teacher subject assignments, QR card tokens, QR attendance punches, and photo
 * upload and serving. Each action first awaits a permission check against one of four form keys
 * for the current user. It then hands the work to StaffService or to a service injected per
 * action, such as StaffCardService, StaffFileStore or DeviceEventIngestor. The user id comes from
 * Uid() and is passed on to services that record who made a change.
 */
using Microsoft.AspNetCore.Mvc;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Devices;
using TeldaLio.Web.Services.Settings;

namespace TeldaLio.Web.Controllers.School;

/// <summary>
/// The Staff feature gate applies to every action in the class, on top of each action's own
/// permission check.
/// </summary>
[ApiController]
[RequireFeature("Staff")]
[Route("api/school/staff")]
public sealed class StaffController : ControllerBase
{
    private readonly StaffService _staffService;
    private readonly PermissionService _permissions;
    /// <summary>
    /// Permission form keys: staff records, teacher subjects, card printing and QR punching are
    /// each authorised separately.
    /// </summary>
    private const string Form = "School.Staff";
    private const string TsForm = "School.TeacherSubjects";
    private const string CardsForm = "School.StaffCards";
    private const string PunchForm = "School.StaffPunch";

    public StaffController(StaffService staffService, PermissionService permissions)
    {
        _staffService = staffService;
        _permissions = permissions;
    }

    /// <summary>جستجوی پرسنل — صفحه‌بندی روی سرور.</summary>
    [HttpGet]
    public async Task<IActionResult> Search(
        [FromQuery] string? q,
        [FromQuery] string? staffType,
        [FromQuery] string? status,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 30)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Actions.ViewAll);
        var (items, total) = await _staffService.SearchAsync(q, staffType, status, page, pageSize);
        // page and pageSize are echoed exactly as the query sent them, so the client receives its
        // own values alongside the total count.
        return Ok(new { items, total, page, pageSize });
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetById(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Actions.ViewAll);
        var item = await _staffService.GetByIdAsync(id);
        // A null lookup becomes a 404 with a message and a found record becomes a 200.
        return item is null ? NotFound(new { message = "هنرمند یافت نشد." }) : Ok(item);
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] SaveStaffRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Actions.Create);
        var item = await _staffService.CreateAsync(req, Uid());
        // The Location header is built from the StaffID the service assigns, e.g.
        // /api/school/staff/42.
        return Created($"/api/school/staff/{item.StaffID}", item);
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> Update(int id, [FromBody] SaveStaffRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Actions.Edit);
        var item = await _staffService.UpdateAsync(id, req, Uid());
        return Ok(item);
    }

    /// <summary>بررسی وابستگی قبل از حذف.</summary>
    [HttpGet("{id:int}/delete-info")]
    public async Task<IActionResult> GetDeleteInfo(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Actions.Delete);
        var info = await _staffService.GetDeleteInfoAsync(id);
        return Ok(info);
    }

    /// <summary>حذف یا غیرفعال‌سازی.</summary>
    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(
        int id,
        [FromQuery] bool deactivate = false,
        [FromQuery] bool deleteAccount = true)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Actions.Delete);
        // The service reports which ids were deleted and which were skipped. With the defaults
        // (deactivate=false, deleteAccount=true) the request asks for removal together with the
        // linked account.
        var (deleted, skipped) = await _staffService.DeleteAsync(id, deactivate, deleteAccount);
        return Ok(new { deleted, skipped });
    }

    // ═══ TeacherSubjects ═══

    [HttpGet("{staffId:int}/subjects")]
    public async Task<IActionResult> GetTeacherSubjects(int staffId)
    {
        await _permissions.EnsureAsync(Uid(), TsForm, PermissionService.Actions.ViewAll);
        var subs = await _staffService.GetTeacherSubjectsAsync(staffId);
        return Ok(subs);
    }

    [HttpPost("{staffId:int}/subjects")]
    public async Task<IActionResult> AssignSubject(int staffId, [FromBody] SaveTeacherSubjectRequest req)
    {
        await _permissions.EnsureAsync(Uid(), TsForm, PermissionService.Actions.Create);
        var item = await _staffService.AssignSubjectAsync(staffId, req, Uid());
        return Ok(item);
    }

    [HttpDelete("{staffId:int}/subjects/{tsId:int}")]
    public async Task<IActionResult> RemoveSubject(int staffId, int tsId)
    {
        await _permissions.EnsureAsync(Uid(), TsForm, PermissionService.Actions.Delete);
        var removed = await _staffService.RemoveSubjectAsync(staffId, tsId);
        return Ok(removed);
    }

    // ═══ کارت‌ها و پانچ QR ═══

    /// <summary>مجوزهای المان‌های دکمهٔ منوی «کارت‌ها و پانچ».</summary>
    [HttpGet("card-permissions")]
    public async Task<IActionResult> GetCardPermissions()
    {
        // Returns the caller's permission set for the cards form so the UI can enable or hide each
        // card and punch menu element.
        var perms = await _permissions.GetPermissionsAsync(Uid(), CardsForm);
        return Ok(perms);
    }

    /// <summary>هویت مدرسه برای نمایش کارت (نام، لوگو، مهر، نشانی، تلفن).</summary>
    [HttpGet("card-identity")]
    public async Task<IActionResult> GetCardIdentity(
        [FromServices] OfficialLetterService letters,
        [FromServices] PrintSettingsService printSettings)
    {
        await _permissions.EnsureAsync(Uid(), CardsForm, PermissionService.Actions.ViewAll);
        var lh = await letters.GetLetterheadAsync();
        var setting = await printSettings.ResolveAsync(Uid(), DocumentType.StaffCard);
        var brand = await printSettings.GetBrandAsync();
        // schoolStampUrl is null when the brand has no asset map or the map has no SchoolStamp
        // entry.
        var stamp = brand.Assets is not null && brand.Assets.TryGetValue(PrintAssetType.SchoolStamp, out var s) ? s : null;
        return Ok(new
        {
            schoolName = lh.SchoolName,
            directorName = lh.DirectorName,
            directorLogoUrl = lh.LogoUrl,
            schoolStampUrl = stamp,
            address = lh.Address,
            phone = lh.Phone,
            templateVariant = setting.TemplateVariant,
            paperSize = setting.PaperSize,
        });
    }

    /// <summary>تولید/چرخش توکن‌های QR پرسنل.</summary>
    [HttpPost("qr-tokens")]
    public async Task<IActionResult> EnsureQrTokens(
        [FromBody] StaffQrTokensRequest req,
        [FromServices] StaffCardService cards,
        [FromServices] AuditLogService audit)
    {
        // Rotating tokens changes existing cards, so it needs Edit. Fetching or creating tokens
        // without rotation needs only ViewAll.
        await _permissions.EnsureAsync(Uid(), CardsForm,
            req.Rotate ? PermissionService.Actions.Edit : PermissionService.Actions.ViewAll);
        // Non-positive ids are dropped, duplicates removed, and at most 2000 ids kept. For
        // example, [5, 5, 0, -3, 7] becomes [5, 7].
        var ids = (req.StaffIds ?? Array.Empty<int>()).Where(x => x > 0).Distinct().Take(2000).ToList();
        // The 400 is returned when nothing remains after filtering, so the card service is never
        // called with an empty list.
        if (ids.Count == 0) return BadRequest(new { message = "شناسهٔ هنرمندی ارسال نشده." });
        var tokens = await cards.EnsureTokensAsync(ids, req.Rotate);
        if (req.Rotate)
        {
            // Only rotations are audited. The entity key is the comma-joined id list, e.g. "5,7",
            // and the notes carry the count.
            await audit.SafeLogAsync("Updated", "StaffQrCodes", string.Join(",", ids),
                notes: $"qr-rotate count={ids.Count}");
        }
        // Integer keys are turned into strings so the tokens serialise as a JSON object keyed by
        // staff id.
        return Ok(new { tokens = tokens.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value) });
    }

    /// <summary>ثبت پانچ QR هنرمند — تبدیل پانچ خام به ورود/خروج حضور/غیاب.</summary>
    [HttpPost("punch")]
    public async Task<IActionResult> Punch(
        [FromBody] StaffPunchRequest req,
        [FromServices] StaffCardService cards,
        [FromServices] TeldaLio.Web.Services.Devices.DeviceEventIngestor ingestor)
    {
        await _permissions.EnsureAsync(Uid(), PunchForm, PermissionService.Actions.Create);
        // The academic year is checked before the QR code is resolved, so a missing year fails
        // without a lookup.
        if (req.AcademicYearID <= 0) return BadRequest(new { message = "سال تحصیلی مشخص نیست." });
        var staff = await cards.ResolveAsync(req.Code);
        if (staff is null) return BadRequest(new { message = "کد QR معتبر نیست یا هنرمند فعال یافت نشد." });
        // The status is compared case-insensitively with StatusActive. Any other status is refused
        // even if the code resolved.
        if (!string.Equals(staff.Status, StaffCardService.StatusActive, StringComparison.OrdinalIgnoreCase))
            return BadRequest(new { message = $"هنرمند «{staff.FullName}» فعال نیست؛ پانچ ثبت نمی‌شود." });
        var (day, punchType, message) = await ingestor.PunchQrAsync(
            staff.StaffID, staff.FullName, staff.StaffCode, staff.PhotoPath, Uid(), req.AcademicYearID);
        // When the dedup rule reports a punch that came too soon, the ingestor's message goes back
        // as a 400 instead of a result.
        if (punchType == StaffPunchDedup.TypePunchTooFast) return BadRequest(new { message });
        // CheckInAt and CheckOutAt come from the attendance day the ingestor returned after
        // applying this punch.
        return Ok(new StaffPunchResult(punchType, staff.StaffID, staff.FullName, staff.StaffCode,
            day.CheckInAt, day.CheckOutAt, message));
    }

    // ═══ فایل عکس ═══

    /// <summary>بارگذاری/جایگزینی عکس هنرمند.</summary>
    [HttpPost("{id:int}/photo")]
    [RequestSizeLimit(5 * 1024 * 1024 + 64 * 1024)]
    public async Task<IActionResult> UploadPhoto(
        int id,
        [FromForm] IFormFile? photo,
        [FromServices] StaffFileStore files,
        [FromServices] StaffCardService cards)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Actions.Edit);
        if (photo is null || photo.Length == 0) return BadRequest(new { message = "فایل عکس ارسال نشده." });
        // The store writes the file first and returns its path. That path is then saved on the
        // staff record through the card service.
        var path = await files.SavePhotoAsync(id, photo);
        await cards.UpdatePhotoPathAsync(id, path);
        return Ok(new { path, message = "عکس بارگذاری شد." });
    }

    /// <summary>سرو عکس هنرمند — سیاست نام امن در سرویس.</summary>
    [HttpGet("files/{name}")]
    public async Task<IActionResult> GetFile(string name, [FromServices] StaffFileStore files)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Actions.ViewAll);
        // Find returns null for a name it does not resolve. Otherwise it returns the physical path
        // and the content type to serve.
        var resolved = files.Find(name);
        if (resolved is null) return NotFound(new { message = "فایل عکسی یافت نشد." });
        // nosniff makes browsers keep the declared content type instead of guessing one from the
        // bytes.
        Response.Headers["X-Content-Type-Options"] = "nosniff";
        // The photo may be cached for 86400 seconds (one day), and only in the user's private
        // cache, not in shared proxies.
        Response.Headers.CacheControl = "private, max-age=86400";
        return PhysicalFile(resolved.Value.path, resolved.Value.contentType);
    }

    /// <summary>
    /// Reads the user id from the current HttpContext through the permission service. Every
    /// permission check and change attribution uses it.
    /// </summary>
    private int Uid() => _permissions.GetUserId(HttpContext);
}

/// <summary>
/// Rotate defaults to false, so a request without it only returns tokens.
/// </summary>
public sealed record StaffQrTokensRequest(int[] StaffIds, bool Rotate = false);

public sealed record StaffPunchRequest(string Code, int AcademicYearID);
