/*
 * Exposes cost-center create, read, update and delete behind the CostCenters feature flag, passing
 * each request straight to CostCenterService. Every write first checks the current user's right on
 * the cost-center permission form through EnsureAsync. The permissions endpoint returns that
 * user's rights for the same form.
 */
using TeldaLio.Web.Constants;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Forms;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Accounting;

[ApiController]
[Route("api/[controller]")]
[RequireFeature(FeatureNames.CostCenters)]
public sealed class CostCentersController : ControllerBase
{
    private readonly CostCenterService _costCenterService;
    private readonly PermissionService _permissions;
    /// <summary>
    /// One form key is used by both the permissions lookup and every action check, so all rights in
    /// this controller come from a single form.
    /// </summary>
    private const string FormName = PermissionForms.FrmCostCenters;

    public CostCentersController(CostCenterService costCenterService, PermissionService permissions)
    {
        _costCenterService = costCenterService;
        _permissions = permissions;
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        var permissions = await _permissions.GetPermissionsAsync(CurrentUserId(), FormName);
        return Ok(permissions);
    }

    [HttpGet]
    public async Task<IActionResult> GetCostCenters([FromQuery] string? q, [FromQuery] bool? active)
    {
        var rows = await _costCenterService.GetCostCentersAsync(q, active);
        return Ok(rows);
    }

    [HttpPost]
    public async Task<IActionResult> CreateCostCenter([FromBody] SaveCostCenterRequest request)
    {
        await EnsureAsync(PermissionService.ActionCreate);
        var created = await _costCenterService.CreateCostCenterAsync(request);
        // Returns 201 with a Location path built from the new record's CenterID.
        return Created($"/api/costcenters/{created.CenterID}", created);
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> UpdateCostCenter(int id, [FromBody] SaveCostCenterRequest request)
    {
        await EnsureAsync(PermissionService.ActionEdit);
        var updated = await _costCenterService.UpdateCostCenterAsync(id, request);
        // A null from the service means no row has that id, and it is answered as 404 with a
        // Persian message.
        return updated is null ? NotFound(new { error = "رکورد یافت نشد." }) : Ok(updated);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> DeleteCostCenter(int id)
    {
        await EnsureAsync(PermissionService.ActionDelete);
        var result = await _costCenterService.DeleteCostCenterAsync(id);
        return Ok(result);
    }

    private int CurrentUserId() => _permissions.GetUserId(HttpContext);

    /// <summary>
    /// Resolves the user id on each call and passes the action column, for example ActionDelete, to
    /// the shared permission check.
    /// </summary>
    private Task EnsureAsync(string actionColumn) =>
        _permissions.EnsureAsync(CurrentUserId(), FormName, actionColumn);
}
