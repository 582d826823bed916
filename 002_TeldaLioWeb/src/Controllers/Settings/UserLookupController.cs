/*
 * Returns every row of Users as an Id and Name pair, highest UserID first, after calling
 * EnsureAuthenticated on the request context. The handler opens a connection from the factory,
 * reads all rows into a list of anonymous objects and returns the list with 200 OK.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
namespace TeldaLio.Web.Controllers.Settings;

/// Lightweight (Id,Name) user list for assignments; no role filtering by design.
[ApiController]
[Route("api/lookups/users")]
public sealed class UserLookupController : ControllerBase
{
    private readonly MelroliaConnectionFactory db;
    private readonly PermissionService permissions;
    public UserLookupController(MelroliaConnectionFactory db, PermissionService permissions)
    { this.db = db; this.permissions = permissions; }

    [HttpGet]
    public async Task<IActionResult> Get()
    {
        permissions.EnsureAuthenticated(HttpContext);
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        // IFNULL falls back to the UserID as text, so a user with a null UserName, say UserID 7,
        // is listed with the name "7".
        await using var cmd = new MySqlCommand(
            "SELECT UserID, IFNULL(UserName, CAST(UserID AS CHAR)) AS Name FROM Users ORDER BY UserID DESC", conn);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<object>();
        while (await r.ReadAsync())
            list.Add(new { Id = DbRows.Int(r, "UserID"), Name = DbRows.Text(r, "Name") });
        return Ok(list);
    }
}
