/*
 * Serves teacher dashboard data: a teacher's own dashboard, the students of a class and a check of
 * whether the caller is a teacher. Users with View permission on Teacher.Dashboard can get the
 * same data for any staff ID they pass. A positive staffId switches an endpoint into that mode. A
 * zero, negative or missing value means the caller's own staff record, looked up from their user
 * ID.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.School;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/teacher")]
[RequireFeature("Academics")]
public sealed class TeacherDashboardController : ControllerBase
{
    private readonly TeacherDashboardService _teacherService;
    private readonly PermissionService _permissions;

    public TeacherDashboardController(
        TeacherDashboardService teacherService,
        PermissionService permissions)
    {
        _teacherService = teacherService;
        _permissions = permissions;
    }

    private int Uid() => _permissions.GetUserId(HttpContext);

    [HttpGet("dashboard")]
    public async Task<IActionResult> GetDashboard([FromQuery] int yearId, [FromQuery] int? staffId)
    {
        _permissions.EnsureAuthenticated(HttpContext);

        // Only a positive staffId selects another teacher; staffId=0 falls through to the caller's
        // own dashboard.
        if (staffId.HasValue && staffId.Value > 0)
        {
            await _permissions.EnsureAsync(Uid(), "Teacher.Dashboard", "View");
            var byStaff = await _teacherService.GetDashboardByStaffAsync(staffId.Value, yearId);
            return byStaff is null
                ? NotFound(new { message = "لم يتم العثور على لوحة المعلم." })
                : Ok(byStaff);
        }

        var own = await _teacherService.GetDashboardAsync(Uid(), yearId);
        return own is null
            ? NotFound(new { message = "لم يتم العثور على لوحة المعلم." })
            : Ok(own);
    }

    [HttpGet("teachers")]
    public async Task<IActionResult> ListTeachers()
    {
        // Listing teachers checks the permission directly, without the separate
        // EnsureAuthenticated call that the other endpoints make.
        await _permissions.EnsureAsync(Uid(), "Teacher.Dashboard", "View");
        var teachers = await _teacherService.ListTeachersAsync();
        return Ok(teachers);
    }

    [HttpGet("class-students")]
    public async Task<IActionResult> GetClassStudents(
        [FromQuery] int yearId,
        [FromQuery] int classId,
        [FromQuery] int? sectionId,
        [FromQuery] int? staffId = null)
    {
        _permissions.EnsureAuthenticated(HttpContext);
        if (staffId.HasValue && staffId.Value > 0)
            await _permissions.EnsureAsync(Uid(), "Teacher.Dashboard", "View");
        else
            staffId = await _teacherService.GetStaffIdForUserAsync(Uid());

        if (staffId is null)
            return NotFound(new { message = "لم يتم العثور على المعلم." });

        try
        {
            var students = await _teacherService.GetClassStudentsAsync(
                staffId.Value, yearId, classId, sectionId);
            return Ok(students);
        }
        catch (UnauthorizedAccessException ex)
        {
            // An UnauthorizedAccessException from the service becomes a 403 carrying its message
            // instead of a server error.
            return StatusCode(403, new { message = ex.Message });
        }
    }

    // Quick check whether the current user is a teacher
    [HttpGet("me")]
    public async Task<IActionResult> GetMe()
    {
        _permissions.EnsureAuthenticated(HttpContext);
        var staffId = await _teacherService.GetStaffIdForUserAsync(Uid());
        // isTeacher is true exactly when a staff ID was found, and staffId is null otherwise.
        return Ok(new { isTeacher = staffId.HasValue, staffId });
    }
}
