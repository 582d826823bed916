/*
 * Two health endpoints, both open to anonymous callers at the attribute level. The plain one
 * returns a fixed ok status with AppInfo.Version and never touches the database. The db endpoint
 * checks for itself that the caller is signed in and is a system admin. Only then does it open a
 * MySQL connection from the factory and ask the server for its version.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;

namespace TeldaLio.Web.Controllers;

/// <summary>
/// سلامت برنامه. /api/health فقط «بالا بودن» را می‌گوید و دیتابیس را نمی‌بیند.
/// /api/health/db وضعیت پایگاه داده را جداگانه و فقط برای مدیر سیستم پاسخ می‌دهد.
/// </summary>
[AllowAnonymous]
[ApiController]
[Route("api/[controller]")]
public sealed class HealthController : ControllerBase
{
    private readonly MelroliaConnectionFactory _db;
    private readonly PermissionService _perm;

    public HealthController(MelroliaConnectionFactory db, PermissionService permissions)
    {
        _db = db;
        _perm = permissions;
    }

    [HttpGet]
    public IActionResult Get() => Ok(new { status = "ok", version = AppInfo.Version });

    [HttpGet("db")]
    public async Task<IActionResult> DbStatus()
    {
        var uid = _perm.GetUserId(HttpContext);
        // An id of zero or below counts as not signed in and gets 401. A signed-in user without
        // system admin rights gets 403. No connection is opened in either case.
        if (uid <= 0) return Unauthorized(new { error = "ابتدا وارد شوید." });
        if (!await _perm.IsSystemAdminAsync(uid)) return StatusCode(403, new { error = "نیاز به دسترسی مدیر سیستم." });
        try
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await using var cmd = new MySqlCommand("select version();", conn);
            // A null scalar result is reported as "unknown".
            var version = (await cmd.ExecuteScalarAsync())?.ToString() ?? "unknown";
            return Ok(new
            {
                status = "ok",
                state = "healthy",
                database = _db.DatabaseName,
                details = new Dictionary<string, object?>
                {
                    ["databaseReachable"] = true,
                    ["serverVersion"] = version
                }
            });
        }
        catch (Exception ex)
        {
            // Any failure while opening or querying, not just an unreachable server, returns 503
            // with the exception message.
            return StatusCode(503, new { status = "error", error = ex.Message });
        }
    }
}
