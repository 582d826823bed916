/*
 * Exposes the timetable generator over HTTP in three steps. Demand summarizes the lessons the
 * generator loads for a year, preview builds a GenerateOptions from the request and returns
 * whatever GenerateAsync produces, and apply sends a client-supplied plan to ApplyAsync. Every
 * action first checks the caller's rights on the School.Schedule form through PermissionService.
 * Preview only needs View, while apply needs Add and, when replacing, also Delete.
 */
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.School;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School
{
    /// <summary>
    /// The plan is bound from the body as is, and nothing in this controller re-runs generation, so
    /// the client sends back the lessons it wants placed.
    /// </summary>
    public sealed record ApplyScheduleRequest(int AcademicYearID, bool ReplaceExisting, List<PlacedLesson> Plan);

    [ApiController]
    [Route("api/school/schedule/generate")]
    [Filters.RequireFeature("Academics")]
    public sealed class ScheduleGeneratorController : ControllerBase
    {
        private readonly ScheduleGeneratorService _generator;
        private readonly PermissionService _permissions;
        private const string Form = "School.Schedule";

        public ScheduleGeneratorController(ScheduleGeneratorService generator, PermissionService permissions)
        {
            _generator = generator;
            _permissions = permissions;
        }

        /// <summary>
        /// Current user id, used for each permission check and passed to ApplyAsync as the acting
        /// user.
        /// </summary>
        private int Uid() => _permissions.GetUserId(HttpContext);

        [HttpGet("demand")]
        public async Task<IActionResult> Demand([FromQuery] int yearId)
        {
            await _permissions.EnsureAsync(Uid(), Form, "View");
            var (demand, warnings) = await _generator.LoadDemandAsync(yearId);
            // Each demand item counts as one lesson hour. For lessons in sections A, A and B,
            // lessons is 3, sections is 2 and bySection gives A 2 and B 1. Sections are ordered by
            // name, and teachers by hours with the busiest first.
            return Ok(new
            {
                lessons          = demand.Count,
                sections         = demand.Select(l => l.SectionID).Distinct().Count(),
                teachers         = demand.Select(l => l.StaffID).Distinct().Count(),
                subjects         = demand.Select(l => l.SubjectID).Distinct().Count(),
                bySection        = demand.GroupBy(l => new { l.SectionID, l.SectionName }).Select(g => new { g.Key.SectionID, g.Key.SectionName, hours = g.Count() }).OrderBy(x => x.SectionName),
                byTeacher        = demand.GroupBy(l => new { l.StaffID, l.StaffName }).Select(g => new { g.Key.StaffID, g.Key.StaffName, hours = g.Count() }).OrderByDescending(x => x.hours),
                warnings
            });
        }

        [HttpPost("preview")]
        public async Task<IActionResult> Preview([FromBody] GenerateScheduleRequest req)
        {
            await _permissions.EnsureAsync(Uid(), Form, "View");
            // MaxSameSubjectPerDay defaults to 2 when missing and is clamped to 1..8, so 0 becomes
            // 1 and 12 becomes 8. A per-teacher limit of zero, a negative value or none is passed
            // as null.
            var opts = new GenerateOptions(
                req.AcademicYearID,
                req.Days,
                Math.Clamp(req.MaxSameSubjectPerDay ?? 2, 1, 8),
                req.MaxPeriodsPerTeacherPerDay is > 0 ? req.MaxPeriodsPerTeacherPerDay : null,
                req.AssignRooms,
                req.ReplaceExisting);
            var result = await _generator.GenerateAsync(opts);
            return Ok(result);
        }

        [HttpPost("apply")]
        public async Task<IActionResult> Apply([FromBody] ApplyScheduleRequest req)
        {
            // The Delete check runs only when ReplaceExisting is set, on top of Add.
            await _permissions.EnsureAsync(Uid(), Form, "Add");
            if (req.ReplaceExisting)
                await _permissions.EnsureAsync(Uid(), Form, "Delete");

            // An empty or missing plan is refused with 400 before the generator is called.
            if (req.Plan is null || req.Plan.Count == 0)
                return BadRequest(new { message = "لا توجد حصص لتطبيقها — ولّد مسودة أولاً" });

            // Both counts are returned, but the message shows skipped only in the replace case.
            var (placed, skipped) = await _generator.ApplyAsync(req.AcademicYearID, req.Plan, req.ReplaceExisting, Uid());
            return Ok(new
            {
                placed, skipped,
                message = req.ReplaceExisting
                    ? $"تم استبدال الجدول بـ {placed} حصة ({skipped} تعارض)"
                    : $"تم إضافة {placed} حصة إلى الجدول"
            });
        }
    }
}
