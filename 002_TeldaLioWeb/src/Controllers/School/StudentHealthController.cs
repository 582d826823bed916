/*
 * Exposes an HTTP API for student health records: one profile per student, plus clinic visits and
 * vaccinations that are listed, saved and deleted. Each action first checks a right on the
 * "FrmStudentHealth" form and then hands the work to StudentHealthService. Reads need "register",
 * deletes need "delete", and saves need "add" or "edit" depending on whether the request carries
 * an existing id.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.School;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/health")]
[RequireFeature("Students")]
public sealed class StudentHealthController : ControllerBase
{
    private readonly StudentHealthService svc;
    private readonly PermissionService permissions;
    public StudentHealthController(StudentHealthService svc, PermissionService permissions)
    { this.svc = svc; this.permissions = permissions; }
    private int Uid() => permissions.GetUserId(HttpContext);

    [HttpGet("profile/{studentId:int}")]
    public async Task<IActionResult> GetProfile(int studentId)
    {
        await permissions.EnsureAsync(Uid(), "FrmStudentHealth", "register");
        var data = await svc.GetProfileAsync(studentId);
        // A null result from the service is turned into 404 with a message. Otherwise the profile
        // data is returned as is.
        return data == null ? NotFound(new { message = "Student not found" }) : Ok(data);
    }

    [HttpPost("profile")]
    public async Task<IActionResult> SaveProfile([FromBody] SaveHealthProfileRequest req)
    {
        await permissions.EnsureAsync(Uid(), "FrmStudentHealth", "edit");
        // A profile save always needs "edit", even for a student who has no stored profile yet.
        await svc.SaveProfileAsync(req);
        return Ok(new { message = "ذخیره شد" });
    }

    [HttpGet("visits")]
    public async Task<IActionResult> GetVisits([FromQuery] int? studentId, [FromQuery] string? dateFrom, [FromQuery] string? dateTo, [FromQuery] int page = 1)
    {
        await permissions.EnsureAsync(Uid(), "FrmStudentHealth", "register");
        // Only the page number comes from the client, defaulting to 1. The date filters are passed
        // through as raw strings.
        return Ok(await svc.GetVisitsAsync(studentId, dateFrom, dateTo, page));
    }

    [HttpPost("visits")]
    public async Task<IActionResult> SaveVisit([FromBody] SaveVisitRequest req)
    {
        // An id greater than 0 means an update and needs "edit". Otherwise it is a new visit and
        // needs "add". For example, VisitID 0 needs "add", while VisitID 12 needs "edit".
        await permissions.EnsureAsync(Uid(), "FrmStudentHealth", req.VisitID > 0 ? "edit" : "add");
        int id = await svc.SaveVisitAsync(req);
        // Returns the id from the service so the client can refer to a newly created visit.
        return Ok(new { visitId = id, message = "ذخیره شد" });
    }

    [HttpDelete("visits/{id:int}")]
    public async Task<IActionResult> DeleteVisit(int id)
    {
        await permissions.EnsureAsync(Uid(), "FrmStudentHealth", "delete");
        await svc.DeleteVisitAsync(id);
        return Ok(new { message = "حذف شد" });
    }

    [HttpGet("vaccinations")]
    public async Task<IActionResult> GetVaccinations([FromQuery] int? studentId)
    {
        await permissions.EnsureAsync(Uid(), "FrmStudentHealth", "register");
        // Without studentId, null is passed to the service.
        return Ok(await svc.GetVaccinationsAsync(studentId));
    }

    [HttpPost("vaccinations")]
    public async Task<IActionResult> SaveVaccination([FromBody] SaveVaccRequest req)
    {
        // Uses the same add-or-edit rule as visits, keyed on VaccID.
        await permissions.EnsureAsync(Uid(), "FrmStudentHealth", req.VaccID > 0 ? "edit" : "add");
        int id = await svc.SaveVaccinationAsync(req);
        return Ok(new { vaccId = id, message = "ذخیره شد" });
    }

    [HttpDelete("vaccinations/{id:int}")]
    public async Task<IActionResult> DeleteVaccination(int id)
    {
        await permissions.EnsureAsync(Uid(), "FrmStudentHealth", "delete");
        await svc.DeleteVaccinationAsync(id);
        return Ok(new { message = "حذف شد" });
    }

    [HttpGet("upcoming-doses")]
    public async Task<IActionResult> GetUpcomingDoses([FromQuery] int days = 30)
    {
        await permissions.EnsureAsync(Uid(), "FrmStudentHealth", "register");
        // The look-ahead window defaults to 30 and is passed through without a bounds check.
        return Ok(await svc.GetUpcomingDosesAsync(days));
    }
}
