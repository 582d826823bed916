/*
 * Serves demo-data endpoints that exist only when the host runs in Development. The status
 * endpoint calls EnsureAuthenticated, then reports whether the tools are available. Seed and clear
 * return 404 outside Development. Otherwise they check a permission on the School.DemoData form
 * and pass the caller's user id to the seed service.
 */
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace TeldaLio.Web.Controllers.Settings;

[ApiController, Route("api/settings/demo-data")]
public sealed class DemoDataController : ControllerBase
{
    private readonly DemoDataSeedService _demoService;
    private readonly PermissionService _permissions;
    private readonly IWebHostEnvironment _env;
    private const string Form = "School.DemoData";

    public DemoDataController(DemoDataSeedService demoService, PermissionService permissions, IWebHostEnvironment environment)
    {
        _demoService = demoService;
        _permissions = permissions;
        _env = environment;
    }

    private bool DevOnly => _env.IsDevelopment();

    private IActionResult NotAvailable() => NotFound(new { message = "Demo data tools are available only in the development environment." });

    [HttpGet("status")]
    public async Task<IActionResult> GetStatus()
    {
        _permissions.EnsureAuthenticated(HttpContext);
        // Outside Development, status still answers 200 with available false, unlike seed and
        // clear.
        if (!DevOnly) return Ok(new { available = false });
        var st = await _demoService.GetStatusAsync();
        return Ok(new { available = true, status = st });
    }

    [HttpPost("seed")]
    public async Task<IActionResult> Seed()
    {
        // The environment check runs before the permission check, so outside Development no
        // permission lookup happens.
        if (!DevOnly) return NotAvailable();
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.RU);
        var result = await _demoService.SeedAsync(Uid());
        return Ok(result);
    }

    [HttpPost("clear")]
    public async Task<IActionResult> Clear()
    {
        if (!DevOnly) return NotAvailable();
        // Clearing checks RD, while seeding checks RU on the same form.
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.RD);
        var result = await _demoService.ClearAsync(Uid());
        return Ok(result);
    }

    /// <summary>
    /// Seed and clear each call this twice per request.
    /// </summary>
    private int Uid() => _permissions.GetUserId(HttpContext);
}
