/*
 * Serves three HTTP API controllers for a school system: a per-student parent report, a payroll
 * area, and private-institute courses. Every action except PayrollController.GetPermissions first
 * has PermissionService enforce a named right (View, Add, Edit, Delete or Post) on the
 * controller's form key for the caller's user id. The action then hands the request to a service
 * and wraps the result in Ok or NotFound. RequireFeature attributes gate each controller by
 * feature name. In the payroll controller, generation and posting answer 410 Gone. Line edits,
 * unposting and run deletion first need EnsureLegacyRunAsync to accept the run.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

public sealed record TestNotifyBody(string Channel, string Recipient);

public sealed record SendRemindersBody(List<int> StudentIDs, bool? OnlyOverdue, string Channel);

// ─────────────────────────────────────────────────────────────
//  ParentReportController  —  كشف الوالدين (GeneralReports) [B.31.1]
// ─────────────────────────────────────────────────────────────
[ApiController]
[Route("api/school/parent-report")]
[RequireFeature("GeneralReports")]
public sealed class ParentReportController : ControllerBase
{
    private readonly ParentReportService _svc;
    private readonly PermissionService _permissions;
    private readonly UserScopeService _scope;
    /// <summary>
    /// The permission form key checked before a parent report is read.
    /// </summary>
    private const string FormName = "FrmParentReport";

    public ParentReportController(ParentReportService svc,
        PermissionService permissions, UserScopeService scope)
    { _svc = svc; _permissions = permissions; _scope = scope; }

    /// <summary>
    /// The steps run in a fixed order: form right, then the caller's scope over this student, then
    /// the fetch. A caller with View but no access to the student gets UnauthorizedAccessException,
    /// and the service is never called. yearId is passed through as given, null when the query
    /// omits it. A null report becomes a 404 with an error body.
    /// </summary>
    [HttpGet("{studentId:int}")]
    public async Task<IActionResult> Get(int studentId, [FromQuery] int? yearId)
    {
        await _permissions.EnsureAsync(UserId(), FormName, "View");
        if (!await _scope.CanAccessStudentAsync(UserId(), studentId))
            throw new UnauthorizedAccessException("لا تملك صلاحية الوصول إلى هذا الطالب.");
        var report = await _svc.GetReportAsync(studentId, yearId);
        return report == null ? NotFound(new { error = "الطالب غير موجود" }) : Ok(report);
    }

    /// <summary>
    /// Resolves the caller from the current HttpContext through PermissionService. Get calls it
    /// twice, and each call is a separate lookup.
    /// </summary>
    private int UserId() => _permissions.GetUserId(HttpContext);
}

// ─────────────────────────────────────────────────────────────
//  PayrollController  —  الرواتب والحضور والخصومات  [م11 / م14 / م15]
//  RETIRED (Operation 5.2): توليد الرواتب وترحيلها انتقلا إلى
//  iraqi-payroll (/api/school/iraqi-payroll)؛ الدورات القديمة للعرض فقط.
// ─────────────────────────────────────────────────────────────
[ApiController]
[Route("api/school/payroll")]
[RequireFeature("Payroll")]
public sealed class PayrollController : ControllerBase
{
    private readonly PayrollSalaryService _salaryService;
    private readonly PayrollAttendanceService _attendanceService;
    private readonly PayrollRunService _runService;
    private readonly PermissionService _permissions;
    /// <summary>
    /// One form key shared by every payroll action, so all rights below are checked against the
    /// same form.
    /// </summary>
    private const string Form = "School.Payroll";

    /// <summary>
    /// Returned as the error body of the 410 responses from GenerateRun and PostRun.
    /// </summary>
    private const string RetiredMessage =
        "محرّك الرواتب القديم متقاعد — تُولَّد الرواتب وتُرحَّل من شاشة «رواتب الخدمة العراقية» "
        + "(/api/school/iraqi-payroll). دورات المحرّك القديم تبقى للعرض والطباعة فقط.";

    public PayrollController(PayrollSalaryService salaryService,
        PayrollAttendanceService attendanceService, PayrollRunService runService,
        PermissionService permissions)
    {
        _salaryService = salaryService;
        _attendanceService = attendanceService;
        _runService = runService;
        _permissions = permissions;
    }

    private int Uid() => _permissions.GetUserId(HttpContext);

    /// <summary>
    /// Returns the caller's rights on the payroll form without requiring any right first.
    /// </summary>
    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        var perms = await _permissions.GetPermissionsAsync(Uid(), Form);
        return Ok(perms);
    }

    // ── Salary Components ─────────────────────────────────────
    [HttpGet("components")]
    public async Task<IActionResult> GetComponents()
    {
        await _permissions.EnsureAsync(Uid(), Form, "View");
        var items = await _salaryService.GetComponentsAsync();
        return Ok(items);
    }

    /// <summary>
    /// Requires Add whatever the request holds, and the reply carries only a success flag, no id.
    /// </summary>
    [HttpPost("components")]
    public async Task<IActionResult> SaveComponent([FromBody] SaveSalaryComponentRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, "Add");
        await _salaryService.SaveComponentAsync(req, Uid());
        return Ok(new { success = true });
    }

    [HttpDelete("components/{id:int}")]
    public async Task<IActionResult> DeleteComponent(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, "Delete");
        await _salaryService.DeleteComponentAsync(id);
        return Ok(new { success = true });
    }

    // ── Staff Salaries ────────────────────────────────────────
    [HttpGet("staff-salaries")]
    public async Task<IActionResult> GetStaffSalaries([FromQuery] string status = "Active")
    {
        await _permissions.EnsureAsync(Uid(), Form, "View");
        var data = await _salaryService.GetAllStaffSalariesAsync(status);
        return Ok(data);
    }

    /// <summary>
    /// Staff component changes need Edit, and so does their deletion at the next action. Salary
    /// component deletion needs Delete instead.
    /// </summary>
    [HttpPost("staff-salary-components")]
    public async Task<IActionResult> SaveStaffComponent([FromBody] SaveStaffComponentRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, "Edit");
        await _salaryService.SaveStaffComponentAsync(req, Uid());
        return Ok(new { success = true });
    }

    [HttpDelete("staff-salary-components/{id:int}")]
    public async Task<IActionResult> DeleteStaffComponent(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, "Edit");
        await _salaryService.DeleteStaffComponentAsync(id);
        return Ok(new { success = true });
    }

    // ── Attendance ────────────────────────────────────────────
    [HttpGet("staff-attendance/monthly-grid")]
    public async Task<IActionResult> GetMonthlyGrid([FromQuery] int yearId, [FromQuery] int month, [FromQuery] int year)
    {
        await _permissions.EnsureAsync(Uid(), Form, "View");
        var grid = await _attendanceService.GetMonthlyGridAsync(yearId, month, year);
        return Ok(grid);
    }

    [HttpGet("staff-attendance/month-summary")]
    public async Task<IActionResult> GetMonthSummary([FromQuery] int yearId, [FromQuery] int month, [FromQuery] int year)
    {
        await _permissions.EnsureAsync(Uid(), Form, "View");
        var summary = await _attendanceService.GetMonthSummaryAsync(yearId, month, year);
        return Ok(summary);
    }

    [HttpPost("staff-attendance")]
    public async Task<IActionResult> SaveAttendance([FromBody] SaveStaffAttendanceRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, "Add");
        await _attendanceService.SaveAttendanceAsync(req, Uid());
        return Ok(new { success = true });
    }

    /// <summary>
    /// Same Add right as the single-record save, applied once for the whole batch.
    /// </summary>
    [HttpPost("staff-attendance/bulk")]
    public async Task<IActionResult> BulkSaveAttendance([FromBody] BulkAttendanceRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, "Add");
        await _attendanceService.BulkSaveAttendanceAsync(req, Uid());
        return Ok(new { success = true });
    }

    // ── Payroll Runs (Monthly Management) ─────────────────────
    [HttpGet("runs")]
    public async Task<IActionResult> GetRuns([FromQuery] int? yearId)
    {
        // yearId is optional, and null is passed on as is.
        await _permissions.EnsureAsync(Uid(), Form, "View");
        var runs = await _runService.GetRunsAsync(yearId);
        return Ok(runs);
    }

    [HttpGet("runs/{runId:int}")]
    public async Task<IActionResult> GetRunDetails(int runId)
    {
        await _permissions.EnsureAsync(Uid(), Form, "View");
        var details = await _runService.GetRunDetailsAsync(runId);
        return Ok(details);
    }

    /// <summary>
    /// The Add check still runs before the 410. A caller lacking Add sees the permission failure
    /// rather than the retirement message.
    /// </summary>
    [HttpPost("runs/generate")]
    public async Task<IActionResult> GenerateRun([FromBody] GenerateRunRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, "Add");
        // RETIRED (Operation 5.2): generation lives in the unified Iraqi
        // Payroll engine now — /api/school/iraqi-payroll/runs/generate.
        return StatusCode(StatusCodes.Status410Gone, new { error = RetiredMessage });
    }

    /// <summary>
    /// EnsureLegacyRunAsync returns nothing that is checked here, so refusing a run must happen by
    /// throwing, and that stops the line update before it starts. Both runId and lineId reach the
    /// update, so the service can tie the line to its run.
    /// </summary>
    [HttpPatch("runs/{runId:int}/lines/{lineId:int}")]
    public async Task<IActionResult> UpdateLine(int runId, int lineId, [FromBody] UpdatePayrollLineRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, "Edit");
        // Operation 5.2: the legacy update endpoints refuse pay-stage
        // engine rows (manual adjustment is a legacy-only concept).
        await _runService.EnsureLegacyRunAsync(runId);
        await _runService.UpdatePayrollLineAsync(lineId, req, Uid(), runId);
        return Ok(new { success = true });
    }

    /// <summary>
    /// Post right and legacy-run check come before the fixed 410. For a run that
    /// EnsureLegacyRunAsync refuses, the caller gets its failure instead of the retirement message.
    /// </summary>
    [HttpPost("runs/{runId:int}/post")]
    public async Task<IActionResult> PostRun(int runId)
    {
        await _permissions.EnsureAsync(Uid(), Form, "Post");
        await _runService.EnsureLegacyRunAsync(runId);
        // RETIRED (Operation 5.2): posting runs in the unified Iraqi
        // Payroll engine now — /api/school/iraqi-payroll/runs/{id}/post.
        return StatusCode(StatusCodes.Status410Gone, new { error = RetiredMessage });
    }

    /// <summary>
    /// Unposting is guarded by the Delete right, not Post. A missing body gives req == null, and
    /// req?.Reason then passes a null reason.
    /// </summary>
    [HttpPost("runs/{runId:int}/unpost")]
    public async Task<IActionResult> UnpostRun(int runId, [FromBody] UnpostRunRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, "Delete");
        await _runService.EnsureLegacyRunAsync(runId);
        await _runService.UnpostRunAsync(runId, Uid(), req?.Reason);
        return Ok(new { success = true, message = "تم إلغاء ترحيل الرواتب وإرجاعها لحالة الفحص" });
    }

    /// <summary>
    /// Delete right first, then the legacy-run check, and only then the delete.
    /// </summary>
    [HttpDelete("runs/{runId:int}")]
    public async Task<IActionResult> DeleteRun(int runId)
    {
        await _permissions.EnsureAsync(Uid(), Form, "Delete");
        await _runService.EnsureLegacyRunAsync(runId);
        await _runService.DeleteRunAsync(runId);
        return Ok(new { success = true });
    }
}

/// <summary>
/// Reason can end up null in UnpostRun when no body is sent, because of the null-conditional access
/// there.
/// </summary>
public sealed record UnpostRunRequest(string Reason);

// ─────────────────────────────────────────────────────────────
//  PrivateInstituteController  —  معهد خاص (PrivateInstituteModule) [B.31.2]
// ─────────────────────────────────────────────────────────────
[ApiController]
[Route("api/private-institute")]
[RequireFeature("PrivateInstituteModule")]
public sealed class PrivateInstituteController : ControllerBase
{
    private readonly Services.School.PrivateInstituteService _svc;
    private readonly PermissionService _permissions;
    private const string Form = "PrivateInstitute";

    public PrivateInstituteController(Services.School.PrivateInstituteService svc, PermissionService permissions)
    { _svc = svc; _permissions = permissions; }

    /// <summary>
    /// Same caller lookup as the other controllers, through PermissionService.
    /// </summary>
    private int Uid() => _permissions.GetUserId(HttpContext);

    [HttpGet("courses")]
    public async Task<IActionResult> GetCourses([FromQuery] string? q, [FromQuery] bool activeOnly = false)
    {
        await _permissions.EnsureAsync(Uid(), Form, "View");
        var list = await _svc.GetCoursesAsync(q, activeOnly);
        return Ok(list);
    }

    [HttpPost("courses")]
    public async Task<IActionResult> SaveCourse([FromBody] Services.School.SaveCourseRequest req)
    {
        // The right depends on the id: CourseID 0 needs Add, while CourseID 7 needs Edit. The
        // returned courseId comes from the service.
        await _permissions.EnsureAsync(Uid(), Form, req.CourseID == 0 ? "Add" : "Edit");
        var id = await _svc.SaveCourseAsync(req, Uid());
        return Ok(new { courseId = id, message = "تم حفظ بيانات الدورة بنجاح" });
    }

    [HttpPost("courses/{id:int}/toggle")]
    public async Task<IActionResult> ToggleCourse(int id)
    {
        // Toggling needs only Edit. The reply has no new state, so a client must re-read the
        // course to learn it.
        await _permissions.EnsureAsync(Uid(), Form, "Edit");
        await _svc.ToggleCourseActiveAsync(id);
        return Ok(new { message = "تم تحديث حالة الدورة" });
    }

    [HttpGet("enrollments")]
    public async Task<IActionResult> GetEnrollments(
        [FromQuery] int? studentId,
        [FromQuery] int? courseId,
        [FromQuery] string? status,
        [FromQuery] string? q)
    {
        // All four filters are optional and passed through as nulls when absent.
        await _permissions.EnsureAsync(Uid(), Form, "View");
        var list = await _svc.GetEnrollmentsAsync(studentId, courseId, status, q);
        return Ok(list);
    }

    [HttpPost("enrollments")]
    public async Task<IActionResult> SaveEnrollment([FromBody] Services.School.SaveEnrollRequest req)
    {
        // Same id rule as courses: EnrollID 0 needs Add, and any other value needs Edit.
        await _permissions.EnsureAsync(Uid(), Form, req.EnrollID == 0 ? "Add" : "Edit");
        var id = await _svc.SaveEnrollmentAsync(req, Uid());
        return Ok(new { enrollId = id, message = "تم حفظ التسجيل بنجاح" });
    }

    [HttpPatch("enrollments/{id:int}/status")]
    public async Task<IActionResult> UpdateStatus(int id, [FromBody] UpdateStatusBody body)
    {
        await _permissions.EnsureAsync(Uid(), Form, "Edit");
        // Status and FinalGrade come from the body and go to the service together with the
        // caller's id.
        await _svc.UpdateEnrollStatusAsync(id, body.Status, body.FinalGrade, Uid());
        return Ok(new { message = "تم تحديث الحالة" });
    }

    [HttpGet("enrollments/{id:int}/sessions")]
    public async Task<IActionResult> GetSessions(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, "View");
        var list = await _svc.GetSessionsAsync(id);
        return Ok(list);
    }

    [HttpPost("sessions")]
    public async Task<IActionResult> SaveSession([FromBody] Services.School.SaveSessionRequest req)
    {
        // SessionID 0 needs Add, and any other id needs Edit.
        await _permissions.EnsureAsync(Uid(), Form, req.SessionID == 0 ? "Add" : "Edit");
        var id = await _svc.SaveSessionAsync(req, Uid());
        return Ok(new { sessionId = id, message = "تم حفظ الحصة" });
    }

    [HttpPost("sessions/{id:int}/pay")]
    public async Task<IActionResult> MarkPaid(int id)
    {
        // Marking a session paid is an Edit on the session, not an Add, unlike recording a
        // payment.
        await _permissions.EnsureAsync(Uid(), Form, "Edit");
        await _svc.MarkSessionPaidAsync(id, Uid());
        return Ok(new { message = "تم تحديد الحصة كمدفوعة" });
    }

    [HttpGet("enrollments/{id:int}/payments")]
    public async Task<IActionResult> GetPayments(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, "View");
        var list = await _svc.GetPaymentsAsync(id);
        return Ok(list);
    }

    /// <summary>
    /// Payments can only be added here, so the Add right is checked with no id-based switch to
    /// Edit.
    /// </summary>
    [HttpPost("payments")]
    public async Task<IActionResult> AddPayment([FromBody] Services.School.SavePaymentRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, "Add");
        var id = await _svc.AddPaymentAsync(req, Uid());
        return Ok(new { payId = id, message = "تم تسجيل الدفعة" });
    }

    [HttpGet("enrollments/{id:int}/certificate")]
    public async Task<IActionResult> GetCertificate(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, "View");
        var cert = await _svc.GetCompletionCertAsync(id);
        // A null certificate gives a bare 404 with no error body, unlike the parent report.
        return cert == null ? NotFound() : Ok(cert);
    }

    // طالب بعينه — دوراته
    [HttpGet("student/{id:int}/courses")]
    public async Task<IActionResult> StudentCourses(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, "View");
        var list = await _svc.GetStudentCoursesAsync(id);
        return Ok(list);
    }
}
