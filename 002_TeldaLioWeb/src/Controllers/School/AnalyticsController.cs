/*
 * Serves the school dashboard data: the single GET action checks the caller's view rights on the
 * dashboard form, then asks AnalyticsService for the dashboard of the optional year.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.School;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/school/analytics")]
[RequireFeature("GeneralReports")]
public sealed class AnalyticsController : ControllerBase
{
    private const string Form = "FrmDashboard";
    private readonly AnalyticsService _analytics;
    private readonly PermissionService _permissions;

    public AnalyticsController(AnalyticsService analytics, PermissionService permissions)
    {
        _analytics = analytics;
        _permissions = permissions;
    }

    [HttpGet]
    public async Task<IActionResult> GetDashboard([FromQuery] int? yearId)
    {
        await _permissions.EnsureAsync(Uid(), Form, FormView.BtpView);
        // yearId comes from the query string and may be absent, in which case null is passed to
        // the service unchanged.
        var result = await _analytics.GetDashboardAsync(yearId);
        return Ok(result);
    }

    private int Uid() => _permissions.GetUserId(HttpContext);
}
