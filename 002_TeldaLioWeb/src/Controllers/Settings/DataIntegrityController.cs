/*
 * Runs the server's database integrity checks behind the database-settings View permission. The
 * full endpoint returns the report with or without sample rows, as the query asks. The summary
 * endpoint always runs without samples and keeps only the headline counts plus the failed checks.
 */
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Settings;

/// <summary>Database integrity / health checks (legacy "Balance"
/// equivalent). Returns server-side computed check
/// results with optional drill-down samples.</summary>
[ApiController]
[Route("api/settings/integrity")]
public sealed class DataIntegrityController : ControllerBase
{
    private readonly DataIntegrityService integrity;
    private readonly PermissionService permissions;

    /// <summary>
    /// Same form code as the client-device screens, so one View right covers both.
    /// </summary>
    private const string FormName = "FrmDbSettings";

    public DataIntegrityController(DataIntegrityService integrity, PermissionService permissions)
    {
        this.integrity = integrity;
        this.permissions = permissions;
    }

    [HttpGet]
    public async Task<IActionResult> Run([FromQuery] bool samples = true)
    {
        await this.permissions.EnsureAsync(this.permissions.GetUserId(this.HttpContext), FormName, "View");
        IntegrityReport report = await this.integrity.RunAsync(includeSamples: samples);
        return this.Ok(report);
    }

    /// <summary>Lightweight check that always returns counts only —
    /// suitable for a dashboard widget without exposing PII samples.</summary>
    [HttpGet("summary")]
    public async Task<IActionResult> Summary()
    {
        await this.permissions.EnsureAsync(this.permissions.GetUserId(this.HttpContext), FormName, "View");
        // Each call reruns every check; nothing is cached between requests.
        var report = await this.integrity.RunAsync(includeSamples: false);
        return this.Ok(new
        {
            report.CheckedAt,
            report.Total,
            report.Failed,
            report.CriticalFailed,
            report.IsHealthy,
            checks = report.Checks
                .Where(c => !c.Passed)
                .Select(c => new { c.Code, c.Domain, c.Title, c.Count, c.Severity })
        });
    }
}
