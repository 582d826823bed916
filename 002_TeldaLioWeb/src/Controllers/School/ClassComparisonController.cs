/*
 * Serves one read-only class comparison query under the "GeneralReports" feature. It requires view
 * permission on "FrmClassComparison" before asking the service for data. The year is a required
 * query value, while grade and term are optional filters, and a null result is returned as 404.
 */
using Microsoft.AspNetCore.Mvc;
using ClassComparisonService = TeldaLio.Web.Services.ClassComparisonService;
using PermissionService = TeldaLio.Web.Services.PermissionService;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/school/class-comparison")]
[Filters.RequireFeature("GeneralReports")]
public sealed class ClassComparisonController(
    ClassComparisonService svc,
    PermissionService permissions) : ControllerBase
{
    private const string FormName = "FrmClassComparison";

    [HttpGet]
    public async Task<IActionResult> Get(
        [FromQuery] int yearId,
        [FromQuery] int? gradeId,
        [FromQuery] int? termId)
    {
        await permissions.EnsureAsync(UserId(), FormName, PermissionColumns.CanView);
        var data = await svc.GetComparisonAsync(yearId, gradeId, termId);
        return data is null ? NotFound(new { message = "داده‌ای یافت نشد" }) : Ok(data);
    }

    /// <summary>
    /// Resolved after the route is bound, so it reads the current request's user.
    /// </summary>
    private int UserId() => permissions.GetUserId(HttpContext);
}
