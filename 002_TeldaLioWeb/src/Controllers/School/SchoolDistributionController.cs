/*
 * Serves student distribution plans: create, read, update and delete on plans, lookup lists of
 * plan types and distribution modes, eligible students for a plan, running the distribution, its
 * report and a student's history. Every call except the two lookup lists first checks the caller's
 * right on the FrmStudentDistribution form. Reads need View, create and execute need Add, update
 * needs Edit and delete needs Delete. The work itself is handed to SchoolDistributionService.
 * Create and update share SavePlanAsync and are told apart by a null or a given id.
 */
using TeldaLio.Web.Services;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School
{
    [ApiController]
    [Route("api/school/distribution")]
    [Filters.RequireFeature("Students")]
    public sealed class SchoolDistributionController : ControllerBase
    {
        private readonly SchoolDistributionService _svc;
        private readonly PermissionService _permissions;
        private const string FormName = "FrmStudentDistribution";

        public SchoolDistributionController(SchoolDistributionService svc, PermissionService permissions)
        {
            _svc = svc;
            _permissions = permissions;
        }

        /// <summary>
        /// Current user id, used for the permission checks and passed to the service as the acting
        /// user on save and execute.
        /// </summary>
        private int Uid() => _permissions.GetUserId(HttpContext);

        [HttpGet("plans")]
        public async Task<IActionResult> GetPlans([FromQuery] int? yearId, [FromQuery] bool? activeOnly)
        {
            await _permissions.EnsureAsync(Uid(), FormName, "View");
            // When activeOnly is omitted, true is passed. A missing yearId goes on as null.
            var data = await _svc.GetPlansAsync(yearId, activeOnly ?? true);
            return Ok(data);
        }

        [HttpGet("plans/{id:int}")]
        public async Task<IActionResult> GetPlan(int id)
        {
            await _permissions.EnsureAsync(Uid(), FormName, "View");
            var plan = await _svc.GetPlanAsync(id);
            // A null plan from the service becomes a 404 with an Arabic message instead of an
            // empty 200.
            return plan is null ? NotFound(new { message = "الخطة غير موجودة" }) : Ok(plan);
        }

        [HttpPost("plans")]
        public async Task<IActionResult> CreatePlan([FromBody] SaveDistributionPlanRequest req)
        {
            await _permissions.EnsureAsync(Uid(), FormName, "Add");
            // A null id makes SavePlanAsync create a plan. The returned id goes into the location
            // of the 201 response and into its body.
            var id = await _svc.SavePlanAsync(null, req, Uid());
            return Created($"/api/school/distribution/plans/{id}", new { planID = id });
        }

        [HttpPut("plans/{id:int}")]
        public async Task<IActionResult> UpdatePlan(int id, [FromBody] SaveDistributionPlanRequest req)
        {
            await _permissions.EnsureAsync(Uid(), FormName, "Edit");
            // The route id selects the plan to save. The response echoes that id rather than a
            // value from the service.
            await _svc.SavePlanAsync(id, req, Uid());
            return Ok(new { ok = true, planID = id });
        }

        [HttpDelete("plans/{id:int}")]
        public async Task<IActionResult> DeletePlan(int id)
        {
            await _permissions.EnsureAsync(Uid(), FormName, "Delete");
            await _svc.DeletePlanAsync(id);
            return Ok(new { ok = true });
        }

        [HttpGet("plan-types")]
        public IActionResult GetPlanTypes()
        {
            // No permission check runs here. Each key-value pair from the static list becomes an
            // object with code and labelAr.
            var items = SchoolDistributionService.GetPlanTypes()
                .Select(kv => new { code = kv.Key, labelAr = kv.Value });
            return Ok(items);
        }

        [HttpGet("distribution-modes")]
        public IActionResult GetDistributionModes()
        {
            // Same shape and same lack of a permission check as the plan types list.
            var items = SchoolDistributionService.GetDistributionModes()
                .Select(kv => new { code = kv.Key, labelAr = kv.Value });
            return Ok(items);
        }

        [HttpGet("plans/{id:int}/eligible-students")]
        public async Task<IActionResult> GetEligibleStudents(int id, [FromQuery] int? gradeId, [FromQuery] int? sectionId)
        {
            await _permissions.EnsureAsync(Uid(), FormName, "View");
            var students = await _svc.GetEligibleStudentsAsync(id, gradeId, sectionId);
            return Ok(students);
        }

        [HttpPost("plans/{id:int}/execute")]
        public async Task<IActionResult> Execute(int id, [FromBody] ExecuteDistributionRequest req)
        {
            // Running a distribution is checked as Add. The body's PlanID must equal the route id,
            // or the call gets a 400 before the service runs. For example, POST plans/5/execute
            // with PlanID 6 is rejected.
            await _permissions.EnsureAsync(Uid(), FormName, "Add");
            if (req.PlanID != id)
                return BadRequest(new { message = "معرّف الخطة لا يطابق الرابط" });
            var result = await _svc.ExecuteDistributionAsync(req, Uid());
            return Ok(result);
        }

        [HttpGet("plans/{id:int}/report")]
        public async Task<IActionResult> GetReport(int id,
            [FromQuery] int? gradeId, [FromQuery] int? sectionId, [FromQuery] string? status)
        {
            await _permissions.EnsureAsync(Uid(), FormName, "View");
            // All filters are optional and pass through as null when absent. How status is matched
            // is left to the service.
            var rows = await _svc.GetDistributionReportAsync(id, gradeId, sectionId, status);
            return Ok(rows);
        }

        [HttpGet("students/{studentId:int}/history")]
        public async Task<IActionResult> GetStudentHistory(int studentId, [FromQuery] int? yearId)
        {
            await _permissions.EnsureAsync(Uid(), FormName, "View");
            // A missing yearId is passed on as null.
            var history = await _svc.GetStudentHistoryAsync(studentId, yearId);
            return Ok(history);
        }
    }
}
