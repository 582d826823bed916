/*
 * Reports the database installer's upgrade status to users who hold View on the backup form. It is
 * read-only: it checks permission and then returns whatever status object the installer service
 * builds.
 */
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Settings;

/// <summary>Database version upgrade endpoints: a read-only status check,
/// gated on the backup screen's view permission.</summary>
[ApiController]
[Route("api/settings/db-upgrade")]
public sealed class DatabaseUpgradeController : ControllerBase
{
    private readonly DatabaseInstallerService installer;
    private readonly PermissionService permissions;

    private const string FormName = "FrmBackup";

    public DatabaseUpgradeController(DatabaseInstallerService installer, PermissionService permissions)
    {
        this.installer = installer;
        this.permissions = permissions;
    }

    [HttpGet("status")]
    public async Task<IActionResult> GetStatus()
    {
        await this.permissions.EnsureAsync(this.Uid(), FormName, "View");
        var status = await this.installer.GetStatusAsync();
        return this.Ok(status);
    }

    /// <summary>
    /// Resolves the caller's user id from the current request, so it is valid only inside an
    /// action.
    /// </summary>
    private int Uid() => this.permissions.GetUserId(this.HttpContext);
}
