/*
 * Serves a read-only workload report for staff in a given academic year, with an optional
 * staff-type filter. It also lists the staff types for a UI filter. Both actions require ViewAll
 * on the same School.Staff form key that the staff controller uses.
 */
using Microsoft.AspNetCore.Mvc;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.School;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[RequireFeature("Staff")]
[Route("api/school/staff-load")]
public sealed class StaffLoadController : ControllerBase
{
    private readonly StaffLoadService _service;
    private readonly PermissionService _permissions;
    private const string Form = "School.Staff";

    public StaffLoadController(StaffLoadService service, PermissionService permissions)
    {
        _service = service;
        _permissions = permissions;
    }

    private int Uid() => _permissions.GetUserId(HttpContext);

    /// <summary>گزارش بار کاری پرسنل در یک سال تحصیلی.</summary>
    [HttpGet]
    public async Task<IActionResult> Get([FromQuery] int yearId, [FromQuery] string? staffType)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Actions.ViewAll);
        // yearId and staffType are passed to the service unchanged; no check is made here.
        var report = await _service.GetAsync(yearId, staffType);
        return Ok(report);
    }

    /// <summary>لیست انواع پرسنل با نام نمایشی برای فیلتر UI.</summary>
    [HttpGet("types")]
    public async Task<IActionResult> Types()
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Actions.ViewAll);
        // Each TypeNames entry is projected to a {code, name} object, so the UI receives a list of
        // pairs rather than a dictionary.
        return Ok(StaffLoadService.TypeNames.Select(kv => new { code = kv.Key, name = kv.Value }));
    }
}
