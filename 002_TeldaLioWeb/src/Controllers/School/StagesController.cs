/*
 * Exposes create, read, update and delete HTTP endpoints for school stages, and is only reachable
 * when the SchoolStructure feature is on. Each action first resolves the caller's user id through
 * PermissionService and checks a permission column for the stages form, then hands the work to
 * SchoolStructureService and turns its result into an HTTP response. Listing is looser than the
 * write actions: view rights on the stages form or on any academic reader form are enough.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/structure/stages")]
[RequireFeature("SchoolStructure")]
public sealed class StagesController : ControllerBase
{
    private readonly SchoolStructureService _structureService;
    private readonly PermissionService _permissions;

    private const string FormName = "FrmSchoolStages";

    public StagesController(SchoolStructureService structureService, PermissionService permissions)
    {
        _structureService = structureService;
        _permissions = permissions;
    }

    [HttpGet]
    public async Task<IActionResult> GetStages()
    {
        // The collection expression spreads AcademicLookups.ReaderForms after FormName, so one
        // view right on any of these forms allows the listing.
        await _permissions.EnsureAnyAsync(
            CurrentUserId(),
            "CanView",
            [FormName, .. AcademicLookups.ReaderForms]);

        return Ok(await _structureService.GetStagesAsync());
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        // Returns the caller's flags for the stages form without first requiring any of them.
        PermissionSet permissions = await _permissions.GetPermissionsAsync(CurrentUserId(), FormName);
        return Ok(permissions);
    }

    [HttpPost]
    public async Task<IActionResult> CreateStage([FromBody] SaveStageRequest request)
    {
        int userId = CurrentUserId();
        await _permissions.EnsureAsync(userId, FormName, "CanAdd");
        StageListItem created = await _structureService.CreateStageAsync(request, userId);
        // The Location header is built from the StageID the service assigned, so it points at the
        // new row.
        return Created($"/api/structure/stages/{created.StageID}", created);
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> UpdateStage(int id, [FromBody] SaveStageRequest request)
    {
        int userId = CurrentUserId();
        await _permissions.EnsureAsync(userId, FormName, "CanEdit");
        StageListItem? updated = await _structureService.UpdateStageAsync(id, request, userId);
        // A null from the service means no stage has this id, which becomes a 404 with the shared
        // not-found message.
        return updated is null ? NotFound(new { message = AcademicLookups.StageNotFoundMessage }) : Ok(updated);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> DeleteStage(int id)
    {
        int userId = CurrentUserId();
        await _permissions.EnsureAsync(userId, FormName, "CanDelete");
        var result = await _structureService.DeleteStageAsync(id, userId);
        return Ok(result);
    }

    private int CurrentUserId()
        => _permissions.GetUserId(HttpContext);

    private Task EnsureAsync(string permissionColumn)
        => _permissions.EnsureAsync(CurrentUserId(), FormName, permissionColumn);
}
