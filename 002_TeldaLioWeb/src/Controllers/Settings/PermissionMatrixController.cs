/*
 * Exposes the permission matrix for users and roles: the catalog of forms and columns, and reading
 * and bulk-applying one user's or one role's rows. Every endpoint first calls EnsureAsync for the
 * calling user. User endpoints check the System.UserPermissions form and role endpoints check
 * System.Roles, with View for reads and Update for writes. A write reaches the service only after
 * the request passes several steps in order. The item count must be 1–2000, then every item must
 * pass the grant guard. All items are then converted to patches and applied in one call, whose row
 * count is returned.
 */
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Settings;

/// <summary>
/// Values can be null in a request; the apply endpoints replace a null with an empty dictionary
/// before building a patch.
/// </summary>
public sealed record PermissionPatchDto(string FormName, Dictionary<string, bool?> Values);

public sealed record PermissionBulkRequest(List<PermissionPatchDto> Items);

[ApiController]
[Route("api/permission-matrix")]
public sealed class PermissionMatrixController : ControllerBase
{
    private readonly UserPermissionMatrixService m_matrix;
    private readonly UserAdminGuardService m_guard;
    private readonly PermissionService m_permissions;
    private const string Form = "System.UserPermissions";
    private const string RolesForm = "System.Roles";

    public PermissionMatrixController(
        UserPermissionMatrixService matrix,
        UserAdminGuardService guard,
        PermissionService permissions)
    {
        m_matrix = matrix;
        m_guard = guard;
        m_permissions = permissions;
    }

    /// <summary>
    /// Reads the caller's id from the current HTTP context on each call, including once per item
    /// inside the apply loops.
    /// </summary>
    private int Uid() => m_permissions.GetUserId(HttpContext);

    [HttpGet("catalog")]
    public async Task<IActionResult> GetCatalog()
    {
        await m_permissions.EnsureAsync(Uid(), Form, PermissionColumns.View);
        // Forms are returned as a map from catalog key to name, group and live flag, next to the
        // group order and the core and commercial column lists.
        return Ok(new
        {
            groups = FormCatalog.GroupOrder,
            columns = new
            {
                core = PermissionColumns.Core,
                commercial = PermissionColumns.Commercial
            },
            forms = FormCatalog.All.ToDictionary(
                kv => kv.Key,
                kv => new { name = kv.Value.Name, group = kv.Value.Group, isLive = kv.Value.IsLive })
        });
    }

    [HttpGet("users/{id:int}")]
    public async Task<IActionResult> GetMatrix(int id)
    {
        await m_permissions.EnsureAsync(Uid(), Form, PermissionColumns.View);
        var rows = await m_matrix.GetAsync(id);
        return Ok(rows);
    }

    [HttpPost("users/{id:int}")]
    public async Task<IActionResult> Apply(int id, [FromBody] PermissionBulkRequest request)
    {
        await m_permissions.EnsureAsync(Uid(), Form, PermissionColumns.Update);

        // The null-conditional also covers a missing or null body, which gets the same 400 as an
        // empty list.
        if (request?.Items == null || request.Items.Count == 0)
            return BadRequest(new { error = "هیچ تغییری ارسال نشد." });
        // A list of 2001 items is rejected here, before any guard call or change is made.
        if (request.Items.Count > 2000)
            return BadRequest(new { error = "تعداد تغییرات در هر درخواست حداکثر ۲۰۰۰ ردیف است." });

        var patches = new List<PermissionPatch>(request.Items.Count);
        foreach (var item in request.Items)
        {
            // The guard sees the item's original Values, which may be null, while the patch stores
            // an empty dictionary instead. If the guard throws for a later item, the loop stops
            // and ApplyAsync is never reached, so earlier items are not applied either.
            await m_guard.EnsureCanGrantAsync(Uid(), id, item.FormName, item.Values);
            patches.Add(new PermissionPatch(item.FormName, item.Values ?? new Dictionary<string, bool?>()));
        }

        // Apply the whole batch in one call; the returned count is echoed in the response and in
        // its message.
        var applied = await m_matrix.ApplyAsync(id, patches);
        return Ok(new { applied, message = $"{applied} ردیف به‌روزرسانی شد." });
    }

    // ───── نقش ─────

    [HttpGet("roles/{id:int}")]
    public async Task<IActionResult> GetRoleMatrix(int id)
    {
        await m_permissions.EnsureAsync(Uid(), RolesForm, PermissionColumns.View);
        var rows = await m_matrix.GetRoleAsync(id);
        return Ok(rows);
    }

    [HttpPost("roles/{id:int}")]
    public async Task<IActionResult> ApplyRole(int id, [FromBody] PermissionBulkRequest request)
    {
        await m_permissions.EnsureAsync(Uid(), RolesForm, PermissionColumns.Update);

        if (request?.Items == null || request.Items.Count == 0)
            return BadRequest(new { error = "هیچ تغییری ارسال نشد." });
        if (request.Items.Count > 2000)
            return BadRequest(new { error = "تعداد تغییرات در هر درخواست حداکثر ۲۰۰۰ ردیف است." });

        var patches = new List<PermissionPatch>(request.Items.Count);
        foreach (var item in request.Items)
        {
            // Same order as the user apply path, but checked with the role-specific guard against
            // the role id.
            await m_guard.EnsureCanGrantToRoleAsync(Uid(), id, item.FormName, item.Values);
            patches.Add(new PermissionPatch(item.FormName, item.Values ?? new Dictionary<string, bool?>()));
        }

        // The number of role permission rows the service reports as updated.
        var applied = await m_matrix.ApplyRoleAsync(id, patches);
        return Ok(new { applied, message = $"{applied} ردیف مجوز نقش به‌روزرسانی شد." });
    }
}
