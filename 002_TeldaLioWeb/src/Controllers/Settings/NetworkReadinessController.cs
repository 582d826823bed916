/*
 * Serves a GET endpoint that checks the caller's view permission on FrmDbSettings, then returns
 * the network readiness result with a 200 OK.
 */
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Settings;

[ApiController]
[Route("api/settings/network")]
public sealed class NetworkReadinessController(NetworkReadinessService network, PermissionService permissions) : ControllerBase
{
    private const string FormName = "FrmDbSettings";

    [HttpGet]
    public async Task<IActionResult> Run()
    {
        // The check is awaited first, so the readiness run starts only after it completes.
        await permissions.EnsureAsync(permissions.GetUserId(HttpContext), FormName, PermissionService.View);
        return Ok(network.Run());
    }
}
