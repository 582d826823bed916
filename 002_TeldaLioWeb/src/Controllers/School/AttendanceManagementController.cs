/*
 * Serves the HTTP endpoints for manual attendance sessions and absence reports. Each action first
 * calls EnsureAsync for a named right on the shared form key, then limits data to the caller's
 * allowed sections through ScopeSectionsAsync, SessionInScopeAsync or a user-scope check, and only
 * then calls AttendanceManagementService. Saving a session also checks the target section, then
 * starts absence notifications in the background without waiting for them. The user id is read
 * again from the current request by Uid on each use.
 */
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

/// <summary>
/// حضوروغیاب دستی — جلسهٔ حضور روزانه توسط معلم، گزارش‌های حضور و غیاب.
/// </summary>
[ApiController]
[Route("api/school/attendance")]
[TeldaLio.Web.Filters.RequireFeature("Attendance")]
public sealed class AttendanceManagementController : ControllerBase
{
    private readonly AttendanceManagementService _attendanceService;
    private readonly PermissionService _permissions;
    private readonly UserScopeService _userScope;
    private readonly NotificationService _notifications;
    /// <summary>
    /// Form key sent with every permission check, so all actions here share one set of rights
    /// (CanView, CanEdit, CanDelete).
    /// </summary>
    private const string Form = "FrmAttendanceMgmt";

    public AttendanceManagementController(
        AttendanceManagementService attendanceService,
        PermissionService permissions,
        UserScopeService userScope,
        NotificationService notifications)
    {
        _attendanceService = attendanceService;
        _permissions = permissions;
        _userScope = userScope;
        _notifications = notifications;
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        var perms = await _permissions.GetPermissionsAsync(Uid(), Form);
        return Ok(perms);
    }

    /// <summary>لیست جلسات حضور بر اساس فیلتر.</summary>
    [HttpGet("sessions")]
    public async Task<IActionResult> SearchSessions(
        [FromQuery] int? yearId,
        [FromQuery] int? classId,
        [FromQuery] int? sectionId,
        [FromQuery] int? subjectId,
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        [FromQuery] int  page = 1,
        [FromQuery] int  pageSize = 30)
    {
        await _permissions.EnsureAsync(Uid(), Form, "CanView");
        // The result is null when the user has no limit, the full allowed list, or an empty list
        // when the requested section is outside scope. The service gets both sectionId and this
        // list.
        var scopedSections = await ScopeSectionsAsync(sectionId);
        var (items, total) = await _attendanceService.SearchSessionsAsync(
            yearId, classId, sectionId, subjectId, from, to, page, pageSize, scopedSections);
        return Ok(new { items, total, page, pageSize });
    }

    /// <summary>ردهٔ حضور یک جلسه.</summary>
    [HttpGet("sessions/{sessionId:int}/lines")]
    public async Task<IActionResult> GetSessionLines(int sessionId)
    {
        await _permissions.EnsureAsync(Uid(), Form, "CanView");
        // A session in a section the user may not see returns 403 before any lines are loaded.
        if (!await SessionInScopeAsync(sessionId)) return StatusCode(403, new { message = "عدم دسترسی به این جلسه" });
        var lines = await _attendanceService.GetSessionLinesAsync(sessionId);
        return Ok(lines);
    }

    /// <summary>حذف یک جلسه حضور.</summary>
    [HttpDelete("sessions/{sessionId:int}")]
    public async Task<IActionResult> DeleteSession(int sessionId)
    {
        await _permissions.EnsureAsync(Uid(), Form, "CanDelete");
        if (!await SessionInScopeAsync(sessionId)) return StatusCode(403, new { message = "عدم دسترسی به این جلسه" });
        var ok = await _attendanceService.DeleteSessionAsync(sessionId);
        // A false result from DeleteSessionAsync is reported as 404, not as an error.
        return ok ? Ok(new { message = "حذف شد" }) : NotFound(new { message = "جلسه پیدا نشد" });
    }

    /// <summary>دانش‌آموزان ثبت‌نام‌شده بر اساس فیلتر (پایه/کلاس/شعبه).</summary>
    [HttpGet("enrolled-students")]
    public async Task<IActionResult> GetEnrolledStudents(
        [FromQuery] int yearId,
        [FromQuery] int? classId,
        [FromQuery] int? sectionId)
    {
        await _permissions.EnsureAsync(Uid(), Form, "CanView");
        var scopedSections = await ScopeSectionsAsync(sectionId);
        var rows = await _attendanceService.GetEnrolledStudentsAsync(yearId, classId, sectionId, scopedSections);
        return Ok(rows);
    }

    /// <summary>ثبت یا به‌روزرسانی جلسه و رده حضور.</summary>
    [HttpPost("sessions")]
    public async Task<IActionResult> SaveSession([FromBody] SaveAttendanceRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, "CanEdit");
        // With a section, the user must be allowed that section. Without one, only users whose
        // allowed list is null may save. Any restricted user gets 403.
        if (req?.SectionID is int sid)
        {
            if (!await _userScope.CanAccessSectionAsync(Uid(), sid))
                return StatusCode(403, new { message = "عدم دسترسی به این شعبه" });
        }
        else if (await _userScope.GetAllowedSectionsOrNullAsync(Uid()) != null)
        {
            return StatusCode(403, new { message = "برای دسترسی به همهٔ شعبه‌ها مجوز ندارید" });
        }
        var saved = await _attendanceService.SaveAttendanceAsync(req!, Uid());

        // اعلان غیبت به اولیاء برای همه دانش‌آموزانی که تاریخ "غایب" ثبت شده
        var absentIds = req.Lines.Where(l => l.AttendanceStatus == "غایب").Select(l => l.StudentID).ToList();
        if (absentIds.Count > 0)
        {
            // yearId and uid are copied before the background task, so the loop never reads
            // HttpContext after the response has been sent.
            var yearId = req.AcademicYearID;
            var uid = Uid();
            // Fire-and-forget: the saved result is returned without waiting for notifications, and
            // the task is not tracked.
            _ = Task.Run(async () => {
                foreach (var sid in absentIds)
                {
                    // Each alert has its own try, so one failure does not stop alerts for the
                    // remaining students. Errors are dropped silently.
                    try { await _notifications.TriggerAbsenceAlertAsync(sid, yearId, uid); } catch { }
                }
            });
        }

        return Ok(saved);
    }

    /// <summary>گزارش غیبت دانش‌آموزان.</summary>
    [HttpGet("report/absences")]
    public async Task<IActionResult> GetAbsenceReport(
        [FromQuery] int yearId,
        [FromQuery] int? classId,
        [FromQuery] int? sectionId,
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to)
    {
        await _permissions.EnsureAsync(Uid(), Form, "CanView");
        var scopedSections = await ScopeSectionsAsync(sectionId);
        var rows = await _attendanceService.GetStudentAbsenceReportAsync(yearId, classId, sectionId, from, to, scopedSections);
        return Ok(rows);
    }

    /// <summary>گزارش تجمعی ماهانه غیبت تمام دانش‌آموزان برای یک سال و ماه مشخص.</summary>
    [HttpGet("monthly-report")]
    public async Task<IActionResult> GetMonthlyReport(
        [FromQuery] int yearId,
        [FromQuery] int year,
        [FromQuery] int month,
        [FromQuery] int? gradeId,
        [FromQuery] int? classId,
        [FromQuery] int? sectionId)
    {
        await _permissions.EnsureAsync(Uid(), Form, "CanView");
        var scopedSections = await ScopeSectionsAsync(sectionId);
        var report = await _attendanceService.GetMonthlyReportAsync(yearId, year, month, gradeId, classId, sectionId, scopedSections);
        return Ok(report);
    }

    /// <summary>گزارش غیبت یک دانش‌آموز.</summary>
    [HttpGet("student-report")]
    public async Task<IActionResult> GetStudentReport(
        [FromQuery] int studentId,
        [FromQuery] int? yearId,
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to)
    {
        await _permissions.EnsureAsync(Uid(), Form, "CanView");
        // Unlike the section checks, an out-of-scope student gets a bare Forbid() with no message
        // body.
        if (!await _userScope.CanAccessStudentAsync(Uid(), studentId))
            return Forbid();
        var result = await _attendanceService.GetStudentAttendanceReportAsync(studentId, yearId, from, to);
        return Ok(result);
    }

    // ---------- helpers ----------

    /// <summary>null = بدون محدودیت؛ آرایه خالی = هیچ شعبه‌ای مجاز نیست.</summary>
    private async Task<IReadOnlyList<int>?> ScopeSectionsAsync(int? requestedSection)
    {
        var allowed = await _userScope.GetAllowedSectionsOrNullAsync(Uid());
        if (allowed == null) return null;
        if (requestedSection.HasValue)
        {
            // Example: allowed [3, 5] and requested 5 returns the whole list [3, 5], not just 5.
            // Requested 7 returns an empty list, so the service matches no section.
            return allowed.Contains(requestedSection.Value) ? allowed : Array.Empty<int>();
        }
        return allowed;
    }

    private async Task<bool> SessionInScopeAsync(int sessionId)
    {
        var allowed = await _userScope.GetAllowedSectionsOrNullAsync(Uid());
        // A null allowed list means the user has no limit, so every session is in scope.
        if (allowed == null) return true;
        var sec = await _attendanceService.GetSessionSectionIdAsync(sessionId);
        // A restricted user is refused when the session has no section id, for example when
        // GetSessionSectionIdAsync finds none.
        return sec.HasValue && allowed.Contains(sec.Value);
    }

    /// <summary>
    /// Reads the id from HttpContext, so it is valid only while the request is active.
    /// </summary>
    private int Uid() => _permissions.GetUserId(HttpContext);
}
